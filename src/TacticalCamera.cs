/*
 * Drives a camera mode for the local player's body. Set turns it on or off, and Apply picks a
 * ground point ahead of the view, or the shadow node of a possessable target under the crosshair,
 * then adds a blending camera-params override. A hook on CameraTargetParams.Update then calls
 * After each frame, which steers pitch toward that point through the recoil fields and rescales
 * the boom. Instances that still write a bias sit in the shared static active list, which the hook
 * walks. During a wall run, an x-ray fade stretches the rig's occlusion raycast and moves the near
 * clip plane forward, and LateUpdate also moves the near plane in while the mode is on.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using R2API;
using RoR2;
using UnityEngine;
using HG;
using RoR2.CameraModes;
using System.Reflection;

namespace ShikamaruMod
{
    public sealed class TacticalCamera : MonoBehaviour
    {
        /// <summary>
        /// Wall-run boom multipliers: WallBoom applies with ground right under the feet, and
        /// WallBoomHigh applies from 8 m of drop, or when no ground is found within 14 m.
        /// </summary>
        public static float WallBoom = 0.8f;
        public static float WallBoomHigh = 0.6f;
        /// <summary>
        /// WallClear and WallOut bound how far back Eff lets the camera sit against a wall, and
        /// WallCutFront is the gap Cut leaves before the wall or feet.
        /// </summary>
        public static float WallClear = 0.16f;
        public static float WallOut = 0.55f;
        /// <summary>
        /// Per-second rates for xray: at 4.5 a full fade-in takes about 0.22 s.
        /// </summary>
        public static float WallInRate = 4.5f, WallOutRate = 3.5f;
        public static float WallCutFront = 0.3f;
        public static float CutNear = 7f, CutShare = 0.55f;
        /// <summary>
        /// View-plane directions for LateUpdate's near-plane probes: the centre, four corners, the
        /// bottom-edge middle and both side-edge middles, later scaled by the half-FOV tangents.
        /// </summary>
        private static readonly Vector3[] cutRays =
        {
            new Vector3(0f, 0f, 0f),
            new Vector3(1f, 1f, 0f), new Vector3(-1f, 1f, 0f), new Vector3(1f, -1f, 0f), new Vector3(-1f, -1f, 0f),
            new Vector3(0f, -1f, 0f), new Vector3(1f, 0f, 0f), new Vector3(-1f, 0f, 0f),
        };
        /// <summary>
        /// Up and Back form the override boom (0, Up, -Back) before the near factor is applied.
        /// </summary>
        public static float Up = 7.5f, Back = 17f, Fov = 70f;
        public static float BlendIn = 0.34f, BlendOut = 0.3f;
        /// <summary>
        /// After blend-in, the biased pitch is kept between these limits.
        /// </summary>
        public static float MinPitch = 9f, MaxPitch = 56f;
        public static float FarRange = 24f;
        public static float FootLift = 0.3f;
        public static float FarBoom = 1.4f, FarFrom = 10f, FarTo = 26f;
        /// <summary>
        /// PressMaxPitch is the pitch Apply sizes the boom for and the usual cap on the solved
        /// pitch, and NearMin is the smallest boom fraction.
        /// </summary>
        public static float PressMaxPitch = 40f, NearMin = 0.46f, NearFrom = 24f, NearTo = 37f;
        public static float HoldAfter = 0.08f;
        /// <summary>
        /// Degrees of yaw or pitch the player may move from the starting view before the hold
        /// counts as broken.
        /// </summary>
        public static float HoldLook = 1.3f;
        /// <summary>
        /// Instances still writing a pitch bias; only these get After calls from the hook.
        /// </summary>
        private static readonly List<TacticalCamera> active = new List<TacticalCamera>();
        private float near = 1f, wallScale = 0.75f;

        /// <summary>
        /// View yaw taken at apply, checked each frame to detect the player turning away.
        /// </summary>
        private float yaw0;
        private bool broke;
        private bool wallSolid;
        private float lastBias;
        private float wallOn;
        private CharacterBody body;
        private CameraTargetParams ctp;
        private CameraTargetParams.CameraParamsOverrideHandle handle;
        private bool on;
        /// <summary>
        /// True from Apply(true) until the ease-out finishes; while true, After owns recoil.y.
        /// </summary>
        private bool writing;
        /// <summary>
        /// Pitch offset in degrees, written into recoil.y and smoothed toward goal.
        /// </summary>
        private float bias;
        private float goal;
        private float t0;
        private float pitch0;
        private float outFrom;
        private float outT0;
        private Vector3 g0;
        private static bool hooked;
        private WallRun wall;
        /// <summary>
        /// Weight passed to Eff; at 0 Eff returns its input unchanged.
        /// </summary>
        private float wallK;
        private bool xArmed;
        private bool cutAdded;
        /// <summary>
        /// 0 to 1 fade of the wall x-ray; xLost counts seconds since the wall view last ran.
        /// </summary>
        private float xray;
        private float xLost;
        private static bool rayHook;
        private Camera cutCam;
        /// <summary>
        /// cut0 is the camera's own near clip when adopted, and Uncut restores it.
        /// </summary>
        private float cut0;
        private float cutNow;

        public float Bias => bias;

        /// <summary>
        /// Gives FarBoom below FarFrom pitch and 1 above FarTo; e.g. pitch 18 gives InverseLerp
        /// 0.5, SmoothStep 0.5, so 1.2.
        /// </summary>
        private static float FarScale(float pitch)
        {
            return Mathf.Lerp(FarBoom, 1f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(FarFrom, FarTo, pitch)));
        }

        private float BoomScale(float pitch)
        {
            // The boom multiplier combines wall shrink, FarScale and a 1/near term that undoes the near
            // scaling at low pitch. With near 0.5 and pitch at or below NearFrom, this gives x2,
            // which restores the full Up/Back boom.
            return Mathf.Lerp(1f, wallScale, wallOn) * FarScale(pitch) * Mathf.Lerp(1f / near, 1f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(NearFrom, NearTo, pitch)));
        }

        public static bool Held(CharacterBody b, out Vector3 g)
        {
            var t = b ? b.GetComponent<TacticalCamera>() : null;
            g = Vector3.zero;
            // The point taken at apply stands while the camera blends in and HoldAfter past it; later, or once released, the cursor leads.
            if (!t || !t.on || t.broke || Time.time - t.t0 > BlendIn + HoldAfter) return false;
            g = t.g0;
            return true;
        }

        private static FieldInfo distF, rawF;
        private static bool distTried;

        /// <summary>
        /// Each frame of blend-in, After calls this to write 1000 into the camera mode's per-rig
        /// currentCameraDistance, reached by reflection.
        /// </summary>
        private void FollowBlend(CameraRigController rig)
        {
            try
            {
                if (!rig || rig.cameraMode == null) return;
                // Reflection lookup runs once; distF is taken from the first matching entry's type
                // and then reused.
                if (!distTried)
                {
                    distTried = true;
                    rawF = typeof(CameraModeBase).GetField("camToRawInstanceData", BindingFlags.NonPublic | BindingFlags.Instance);
                }
                if (rawF == null) return;
                var map = rawF.GetValue(rig.cameraMode) as System.Collections.IDictionary;
                if (map == null) return;
                foreach (System.Collections.DictionaryEntry entry in map)
                {
                    // Entries are keyed per rig, so only this rig's instance data is touched.
                    if (((UnityObjectWrapperKey<CameraRigController>)entry.Key).value != rig) continue;
                    if (distF == null) distF = entry.Value.GetType().GetField("currentCameraDistance");
                    if (distF == null) break;
                    distF.SetValue(entry.Value, 1000f);
                    break;
                }
            }
            catch (Exception e)
            {
                // Clearing rawF makes every later call return early, so a failure logs once.
                rawF = null;
                Plugin.Log.LogWarning("SHIKAMARU_CAM boom follow off: " + e.Message);
            }
        }

        /// <summary>
        /// Only bodies this client has authority over and that a player controls get the component,
        /// which is created on first use.
        /// </summary>
        public static void Set(CharacterBody b, bool want)
        {
            if (!b || !b.hasEffectiveAuthority || !b.isPlayerControlled) return;
            var t = b.GetComponent<TacticalCamera>() ?? b.gameObject.AddComponent<TacticalCamera>();
            t.Apply(want);
        }

        /// <summary>
        /// Arms the wall x-ray without the tactical view, only while the wall run's view is active.
        /// </summary>
        public static void WallHold(CharacterBody b)
        {
            if (!b || !b.hasEffectiveAuthority || !b.isPlayerControlled) return;
            var run = b.GetComponent<WallRun>();
            if (!run || !run.ViewRunning) return;
            var t = b.GetComponent<TacticalCamera>() ?? b.gameObject.AddComponent<TacticalCamera>();
            if (!t.body) t.body = b;
            if (!t.ctp) t.ctp = b.GetComponent<CameraTargetParams>();
            t.xArmed = true;
            RayHook();
            // cutAdded keeps Cut registered with LateDraw once until OnDisable clears it.
            if (!t.cutAdded)
            {
                t.cutAdded = true;
                LateDraw.Add(t, t.Cut);
            }
        }

        public static bool IsOn(CharacterBody b)
        {
            var t = b ? b.GetComponent<TacticalCamera>() : null;
            return t && t.on;
        }

        /// <summary>
        /// First rig following b that has a scene camera, or null.
        /// </summary>
        public static CameraRigController Rig(CharacterBody b)
        {
            if (b)
            {
                foreach (var rig in CameraRigController.readOnlyInstancesList)
                {
                    if (rig && rig.targetBody == b && rig.sceneCam) return rig;
                }
            }
            return null;
        }

        /// <summary>
        /// Maps Unity's 0–360 euler x to signed degrees, e.g. 350 becomes -10, so looking up is
        /// negative.
        /// </summary>
        private static float Pitch(Quaternion q)
        {
            float x = q.eulerAngles.x;
            return x > 180f ? x - 360f : x;
        }

        private static void Hook()
        {
            if (hooked) return;
            hooked = true;
            On.RoR2.CameraTargetParams.Update += (orig, self) =>
            {
                orig(self);
                // Walks backwards because After may remove its own entry, which leaves lower
                // indices in place; destroyed entries are dropped here.
                for (int i = active.Count - 1; i >= 0; i--)
                {
                    var t = active[i];
                    if (!t) active.RemoveAt(i);
                    else if (t.ctp == self) t.After();
                }
            };
        }

        private void Apply(bool want)
        {
            // Repeated calls with the same state do nothing.
            if (want == on) return;
            if (!body) body = GetComponent<CharacterBody>();
            if (!ctp) ctp = GetComponent<CameraTargetParams>();
            if (!ctp || !ctp.cameraParams) return;
            if (want)
            {
                var rig = Rig(body);
                if (!rig) return;
                Hook();
                var state = rig.currentCameraState;
                var fwd = state.rotation * Vector3.forward;
                var foot = body.footPosition;
                // If a previous bias is still easing out, it is subtracted so pitch0 is the
                // player's own pitch.
                pitch0 = Pitch(state.rotation) - (writing ? bias : 0f);
                yaw0 = state.rotation.eulerAngles.y;
                broke = false;
                var pivot = Pivot();
                // Moves the ray start forward along the view to the pivot's depth (never behind
                // the camera), so objects between camera and body do not catch it.
                var from = state.position + fwd * Mathf.Max(0f, Vector3.Dot(pivot - state.position, fwd));
                var flat = new Vector3(fwd.x, 0f, fwd.z);
                // When looking straight up or down the flattened forward vanishes, so the body's
                // facing is used.
                flat = flat.sqrMagnitude > 0.0001f ? flat.normalized : body.transform.forward;
                if (Physics.Raycast(from, fwd, out RaycastHit hit, 300f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    g0 = hit.point;
                else
                    g0 = foot + flat * FarRange;
                var crossHurt = rig.lastCrosshairHurtBox;
                var aimed = crossHurt && crossHurt.healthComponent ? crossHurt.healthComponent.body : null;
                // A possessable body under the crosshair with a shadow node overrides the ray
                // point with that node's foot.
                if (aimed && Possession.CanPossess(body, aimed) && ShadowEnvironment.NodeOf(aimed, out ShadowNode node))
                    g0 = node.foot;
                var reach = g0 - foot;
                reach.y = 0f;
                // Caps horizontal reach and scales height with it: a point 48 m out and 4 m up
                // becomes 24 m out and 2 m up.
                if (reach.magnitude > FarRange)
                    g0 = foot + reach.normalized * FarRange + Vector3.up * (g0.y - foot.y) * (FarRange / reach.magnitude);
                // Drops the point onto the ground below it, searching from 6 m above.
                if (Physics.Raycast(g0 + Vector3.up * 6f, Vector3.down, out RaycastHit ground, 40f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    g0 = ground.point;
                var data = ctp.cameraParams.data;
                var pivotBase = ctp.cameraPivotTransform ? ctp.cameraPivotTransform.position : ctp.transform.position;
                var toGoal = g0 - foot;
                float rise = toGoal.y - FootLift;
                toGoal.y = 0f;
                float press = PressMaxPitch * Mathf.Deg2Rad;
                float height = Up * Mathf.Sqrt((1f + PressMaxPitch / 90f) * 0.5f);
                // The numerator matches Solve's target term at PressMaxPitch, so near is the boom
                // fraction that reaches the point at that pitch. Up 7.5 gives height ≈6.37; a flat
                // point 5 m out with rise -0.3 gives (3.21-0.23)/6.37 ≈ 0.47, while 15 m gives
                // 1.48, clamped to 1.
                near = Mathf.Clamp((toGoal.magnitude * Mathf.Sin(press) + rise * Mathf.Cos(press)) / height, NearMin, 1f);
                data.idealLocalCameraPos.value = new Vector3(0f, Up, -Back) * near;
                data.idealLocalCameraPos.alpha = 1f;
                // Puts the pivot FootLift above the feet instead of at the pivot transform's
                // height.
                data.pivotVerticalOffset.value = foot.y + FootLift - pivotBase.y;
                data.pivotVerticalOffset.alpha = 1f;
                data.fov.value = Fov;
                data.fov.alpha = 1f;
                // The override blends in over BlendIn; After reads its progress back as share.
                handle = ctp.AddParamsOverride(new CameraTargetParams.CameraParamsOverrideRequest { cameraParamsData = data, priority = 1f }, BlendIn);
                on = true;
                t0 = Time.time;
                var run = GetComponent<WallRun>();
                if (run && run.ViewRunning)
                {
                    xArmed = true;
                    RayHook();
                    if (!cutAdded)
                    {
                        cutAdded = true;
                        LateDraw.Add(this, Cut);
                    }
                }
                wallSolid = run && run.ViewRunning && Physics.SphereCast(body.corePosition, 0.2f, -run.ViewNormal, out RaycastHit wallHit, 1.8f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                wallOn = xArmed ? 1f : 0f;
                if (wallOn > 0f)
                {
                    // Height over ground picks the wall shrink: 4 m of drop gives Lerp(0.8, 0.6,
                    // 0.5) = 0.7.
                    wallScale = Physics.Raycast(foot + Vector3.up * 0.3f, Vector3.down, out RaycastHit below, 14f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                        ? Mathf.Lerp(WallBoom, WallBoomHigh, below.distance / 8f)
                        : WallBoomHigh;
                }
                // Re-applying during an ease-out keeps the current bias as the starting goal, so
                // pitch does not jump; first use registers with active.
                goal = writing ? bias : 0f;
                if (!writing)
                {
                    bias = 0f;
                    writing = true;
                    active.Add(this);
                }
            }
            else
            {
                // Bias is not dropped here; After eases it from outFrom to 0 over BlendOut.
                ctp.RemoveParamsOverride(handle, BlendOut);
                on = false;
                outFrom = bias;
                outT0 = Time.time;
            }
        }

        private Vector3 Pivot()
        {
            return (ctp.cameraPivotTransform ? ctp.cameraPivotTransform.position : ctp.transform.position)
                + Vector3.up * ctp.currentCameraParamsData.pivotVerticalOffset.value;
        }

        /// <summary>
        /// Shrinks the boom by wallScale and, when the view yaw faces along the wall normal, limits
        /// how far back the boom reaches in a pitch-rotated, pitch-scaled frame, then maps it back.
        /// </summary>
        private Vector3 Eff(Vector3 L, float pitch, float yaw, float k)
        {
            if (k <= 0f || !wall) return L;
            L *= Mathf.Lerp(1f, wallScale, k);
            var normal = wall.ViewNormal;
            normal.y = 0f;
            if (normal.sqrMagnitude < 0.01f) return L;
            normal.Normalize();
            float facing = Vector3.Dot(normal, Quaternion.Euler(0f, yaw, 0f) * Vector3.forward);
            if (facing <= 0.01f) return L;
            float scale = Mathf.Sqrt(Mathf.Clamp((1f + pitch / 90f) * 0.5f, 0.05f, 1f));
            var tilt = Quaternion.Euler(pitch, 0f, 0f);
            var local = tilt * L * scale;
            float back = -local.z;
            // Facing near 0.08 allows up to WallClear/facing behind the pivot; at 0.4 and above
            // the limit is -WallOut.
            float limit = Mathf.Lerp(WallClear / facing, -WallOut, Mathf.InverseLerp(0.08f, 0.4f, facing));
            if (back > limit) local.z = -Mathf.Lerp(back, limit, k);
            return Quaternion.Inverse(tilt) * local / scale;
        }

        /// <summary>
        /// Bisects pitch in [-40, 80] over 22 steps for the pitch where dist·sin + rise·cos equals
        /// the boom height scaled by sqrt((1+pitch/90)/2); this assumes the excess grows with
        /// pitch.
        /// </summary>
        private float Solve(Vector3 g, Vector3 p, Vector3 L, float w, float yaw)
        {
            var to = g - p;
            float rise = to.y;
            to.y = 0f;
            // Horizontal distance is floored at 0.5 so a point right below the pivot still gives a
            // finite pitch.
            float dist = Mathf.Max(to.magnitude, 0.5f);
            float lo = -40f;
            float hi = 80f;
            for (int i = 0; i < 22; i++)
            {
                float mid = (lo + hi) * 0.5f;
                float rad = mid * Mathf.Deg2Rad;
                // The boom is blended toward BoomScale by the override's share w, the same scaling
                // After applies afterwards.
                float excess = dist * Mathf.Sin(rad) + rise * Mathf.Cos(rad)
                    - Eff(L * (1f + (BoomScale(mid) - 1f) * w), mid, yaw, wallK).y * Mathf.Sqrt(Mathf.Clamp01((1f + mid / 90f) * 0.5f));
                if (excess > 0f) hi = mid;
                else lo = mid;
            }
            return (lo + hi) * 0.5f;
        }

        /// <summary>
        /// Runs right after CameraTargetParams.Update for this body, so its recoil and boom edits
        /// land on this frame's values.
        /// </summary>
        private void After()
        {
            if (!ctp)
            {
                active.Remove(this);
                return;
            }
            var rig = Rig(body);
            // With no rig, FarTo is used, where FarScale is 1.
            float pitch = rig ? Pitch(rig.currentCameraState.rotation) : FarTo;
            float y = ctp.currentCameraParamsData.idealLocalCameraPos.value.y;
            // Fraction of the override's boom already blended in; 0 leaves the boom alone.
            float share = Up > 0.01f ? Mathf.Clamp01(y / (Up * near)) : 0f;
            var local = ctp.currentCameraParamsData.idealLocalCameraPos.value;
            float yaw = rig ? rig.currentCameraState.rotation.eulerAngles.y : 0f;
            if (!wall) wall = GetComponent<WallRun>();
            // Wall weight reaches 1 or 0 in a quarter second.
            wallOn = Mathf.MoveTowards(wallOn, wall && wall.ViewRunning && xArmed ? 1f : 0f, Time.deltaTime * 4f);
            wallK = 0f;
            if (on)
            {
                float since = Time.time - t0;
                if (since < BlendIn + 0.12f) FollowBlend(rig);
                if (rig && !broke)
                {
                    var rot = rig.currentCameraState.rotation;
                    // Yaw is checked at once, but pitch only after 0.05 s, and the last bias is
                    // removed so the camera's own motion does not count as the player looking.
                    if (Mathf.Abs(Mathf.DeltaAngle(rot.eulerAngles.y, yaw0)) > HoldLook
                        || since > 0.05f && Mathf.Abs(Pitch(rot) - lastBias - pitch0) > HoldLook)
                        broke = true;
                }
                if (since < BlendIn + 0.04f)
                {
                    // During blend-in, the solved pitch is clamped to a floor rising from -40 to
                    // MinPitch and to a cap of PressMaxPitch, or 50 when near is pinned at
                    // NearMin; subtracting pitch0 turns it into a bias.
                    goal = Mathf.Clamp(Solve(g0, Pivot(), local, share, yaw),
                        Mathf.Lerp(-40f, MinPitch, Mathf.Clamp01(since / BlendIn)),
                        Mathf.Max(PressMaxPitch, near <= NearMin + 0.01f ? 50f : PressMaxPitch)) - pitch0;
                }
                else if (rig)
                {
                    // Afterwards only overshoot is corrected: pitch 60 shifts goal down by 4.
                    if (pitch < MinPitch) goal += MinPitch - pitch;
                    else if (pitch > MaxPitch) goal -= pitch - MaxPitch;
                }
                lastBias = bias;
                // Frame-rate-independent smoothing: at 60 fps each frame moves about 49% of the
                // way.
                bias = Mathf.Lerp(bias, goal, 1f - Mathf.Exp(-Time.deltaTime * 40f));
            }
            else
            {
                // Halfway through BlendOut, SmoothStep gives 0.5, so half of outFrom is left.
                float k = Mathf.Clamp01((Time.time - outT0) / Mathf.Max(0.01f, BlendOut));
                bias = outFrom * (1f - Mathf.SmoothStep(0f, 1f, k));
                if (k >= 1f)
                {
                    bias = 0f;
                    writing = false;
                    active.Remove(this);
                }
            }
            // Zeroing both velocities stops the recoil spring from moving the written bias.
            ctp.recoil.y = bias;
            ctp.targetRecoil.y = bias;
            ctp.recoilVelocity.y = 0f;
            ctp.targetRecoilVelocity.y = 0f;
            if (share > 0f)
            {
                ref var data = ref ctp.currentCameraParamsData;
                data.idealLocalCameraPos.value *= 1f + (BoomScale(pitch) - 1f) * share;
                if (wallK > 0f) data.idealLocalCameraPos.value = Eff(data.idealLocalCameraPos.value, pitch, yaw, wallK);
            }
        }

        /// <summary>
        /// Installed once; while xray is above zero, the occlusion distance goes toward max,
        /// reaching it at xray 1.
        /// </summary>
        private static void RayHook()
        {
            if (rayHook) return;
            rayHook = true;
            On.RoR2.CameraRigController.Raycast += (orig, self, ray, max, cushion) =>
            {
                float dist = orig(self, ray, max, cushion);
                var t = self && self.targetBody ? self.targetBody.GetComponent<TacticalCamera>() : null;
                if (!t || !(t.xray > 0f)) return dist;
                return Mathf.Lerp(dist, max, Mathf.SmoothStep(0f, 1f, t.xray));
            };
        }

        /// <summary>
        /// Disarms after 0.12 s without wall view, then fades xray.
        /// </summary>
        private void Xray(float dt)
        {
            if (!wall) wall = GetComponent<WallRun>();
            if (wall && wall.ViewRunning) xLost = 0f;
            else xLost += dt;
            if (xArmed && xLost > 0.12f) xArmed = false;
            xray = Mathf.MoveTowards(xray, xArmed ? 1f : 0f, dt * (xArmed ? WallInRate : WallOutRate));
        }

        /// <summary>
        /// Moves the near plane to just before the feet or wall contact, whichever is nearer.
        /// </summary>
        private void Cut()
        {
            if (xray <= 0f || !body || !cutCam) return;
            var tr = cutCam.transform;
            var pos = tr.position;
            var fwd = tr.forward;
            float front = Vector3.Dot(body.footPosition - pos, fwd);
            if (wall && wall.ViewRunning) front = Mathf.Min(front, Vector3.Dot(wall.ViewContact - pos, fwd));
            var toCore = body.corePosition - pos;
            float dist = toCore.magnitude;
            // Skips when that depth is under 1 m, or when no world geometry blocks the
            // core-to-camera line and none sits within 0.4 m of the camera.
            if (front < 1f
                || !Physics.Raycast(body.corePosition, -toCore / Mathf.Max(0.01f, dist), dist - 0.05f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                && !Physics.CheckSphere(pos, 0.4f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                return;
            cutCam.nearClipPlane = Mathf.Max(cut0, Mathf.Lerp(cutCam.nearClipPlane, front - WallCutFront, xray));
        }

        /// <summary>
        /// Adopts the rig camera only while a bias is written or x-ray is fading; switching cameras
        /// restores the old camera's near plane first.
        /// </summary>
        private void LateUpdate()
        {
            Xray(Time.deltaTime);
            var rig = (writing || xray > 0f) && body ? Rig(body) : null;
            var cam = rig ? rig.sceneCam : null;
            if (cam != cutCam)
            {
                Uncut();
                cutCam = cam;
                if (cam)
                {
                    cut0 = cam.nearClipPlane;
                    cutNow = cut0;
                }
            }
            if (!cutCam) return;
            var tr = cutCam.transform;
            var pos = tr.position;
            var fwd = tr.forward;
            float clip = cut0;
            if (on)
            {
                // Limits the near plane to CutShare of the body's depth and CutNear: a core 10 m
                // ahead gives min(7, 5.5) = 5.5.
                clip = Mathf.Min(CutNear, CutShare * Vector3.Dot(body.corePosition - pos, fwd));
                float tanY = Mathf.Tan(cutCam.fieldOfView * 0.5f * Mathf.Deg2Rad);
                float tanX = tanY * cutCam.aspect;
                foreach (var r in cutRays)
                {
                    var dir = (fwd + tr.right * (r.x * tanX) + tr.up * (r.y * tanY)).normalized;
                    // A probe hit pulls the plane to 85% of the hit's forward depth.
                    if (Physics.Raycast(pos, dir, out RaycastHit hit, clip * 2.4f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        clip = Mathf.Min(clip, 0.85f * hit.distance * Vector3.Dot(dir, fwd));
                }
            }
            clip = Mathf.Max(cut0, clip);
            // The near plane drops at once but grows back at 30 units per second.
            cutNow = clip < cutNow ? clip : Mathf.MoveTowards(cutNow, clip, Time.deltaTime * 30f);
            cutCam.nearClipPlane = cutNow;
        }

        private void Uncut()
        {
            if (cutCam) cutCam.nearClipPlane = cut0;
            cutCam = null;
        }

        private void Update()
        {
            // Leaves the view when the body dies, starting the ease-out.
            if (on && body && body.healthComponent && !body.healthComponent.alive) Apply(false);
        }

        /// <summary>
        /// Removes the override without blending and zeroes the bias, since After stops running for
        /// this instance.
        /// </summary>
        private void OnDisable()
        {
            Uncut();
            xray = 0f;
            xArmed = cutAdded = false;
            LateDraw.Remove(this);
            if (on && ctp)
            {
                ctp.RemoveParamsOverride(handle, 0f);
                on = false;
            }
            if (writing)
            {
                writing = false;
                active.Remove(this);
                bias = 0f;
                if (ctp)
                {
                    ctp.recoil.y = 0f;
                    ctp.targetRecoil.y = 0f;
                }
            }
        }
    }
}
