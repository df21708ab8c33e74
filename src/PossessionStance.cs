using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;

namespace ShikamaruMod;

// Secondary stance: while the key is held, a shadow trace steers from the feet toward the aimed goal and asks to possess every
// body it touches. The goal is where the cursor meets the world, pulled toward a body the cursor recently passed over.
public sealed class PossessionStance : EntityStates.BaseSkillState
{
    // --- Tuning ---
    public static float SealFrame    = 15f;   // last frame of the seal gesture
    public static float AimDisagree  = 6f;    // deg between the aim direction and the camera crosshair beyond which the camera ray is dropped
    public static float SteerRange   = 55f;   // cap on how far from the feet the goal is placed
    public static float FarAim       = 40f;   // goal distance when the aim ray hits nothing at all
    public static float TurnRate     = 620f;
    public static float ArriveGain   = 9f;
    public static float StopRadius   = 0.12f;
    public static float SnapTurn     = 2.4f;
    public static float TouchReach   = 0.5f;  // a body within this of the head is touched
    public static float BodyReach    = 0.15f; // how close the trace body must pass a node to touch it
    public static float RetouchSeconds = 0.5f;// per-body ask debounce
    public static float RefreshAfter = 2f;    // a held body is not asked again until this much of its link has run down
    public static float EmptyHold    = 1f;
    public static float MinTime      = 0.08f; // a shorter tap does not end the stance on release
    public static float TimeDrain    = 1.2f;  // length spent per second regardless of travel
    public static float ShadeDrain   = 0.45f;
    public static float DarkDrain    = 0.8f;
    public static float ZoneRefreshTravel = 5f;  // travel needed since the last refresh before entering shade refreshes again
    public static float ZoneSpread   = 14f;   // touch spread inside a zone
    public static float DarkSpread   = 4.5f;  // touch spread in dark cover
    public static float DarkFraction = 0.7f;  // shade counts as dark when this much of the sun is blocked
    public static float DistinctFraction = 0.4f; // between this and DarkFraction the spread blends from ZoneSpread to DarkSpread
    public static float HoverPad     = 0.3f;  // base slack (m) added to the body's radius for the hover score
    public static float HoverPadFar  = 0.012f;// extra slack per metre down the ray
    public static float SweptTime    = 0.9f;  // a caught body keeps raising the goal for this long, so a flick through clips it
    public static float ClimbCost    = 0.6f;
    public static float GoalJump     = 1.2f;  // a goal this far from the held one is a new reading, not noise
    public static float GoalHold     = 0.07f; // and needs to last this long before the goal steers
    public static float GoalAngle    = 0.7f;  // deg; a wider swing of the cursor is a new reading even without a jump
    public static float WallTouch    = 1.6f;  // touch allowance while crawling on a wall

    // Bonus branching: each secondary stock beyond the first sends forks toward the nearest free nodes when a fresh body or zone is reached.
    public static float ForkRange   = 20f; // fork reach; grows per stock beyond ForkMax
    public static float ForkOver    = 0.15f; // reach and width increment per stock beyond ForkMax
    public static float ForkWideMax = 1.45f; // branch width cap
    public static float ForkRangeMax=60f;  // branch reach cap, m
    public static int ForkMax       = 6;   // branches per fork

    /// <summary>
    /// Shared scratch list, cleared on each fork and sorted by distance.
    /// </summary>
    static readonly List<KeyValuePair<float, RoR2.CharacterBody>> cand = new();

    ShadowTendril tendril;
    Gesture gest;
    Possession pos;
    Vector3 heading;
    uint castSound;
    float send, envNext, bodyNext, spread;
    float emptyAt = -1f, sinceZone = 99f;
    float drain = 1f;
    bool wasShade, moved1;
    int locked;
    Ray cursor;
    float headTrace;

    // Goal hysteresis: the held goal, its normal, and a candidate that has to last GoalHold before it replaces it.
    float candAt;
    Vector3 stableGoal;
    Vector3 stableN;
    Vector3 candGoal;
    Vector3 stableDir;
    bool goalSet;
    ShadowSteer steer;

    // The spine is streamed as it grows: each packet carries the points from `sent` on, plus the head.
    int sent = 1;

    readonly List<Vector3> outbox = new List<Vector3>();
    readonly List<Vector3> outN = new List<Vector3>();
    Vector3 goalN = Vector3.up;

    // Bodies already asked, with when, so one body straddling many step points is not asked on every step.
    readonly Dictionary<RoR2.CharacterBody, float> asked = new();

    // Bodies the cursor passed over recently; the oldest one pulls the goal.
    readonly List<KeyValuePair<RoR2.CharacterBody, float>> swept = new();

    /// <summary>
    /// 1e9 means no cut is pending. Anything under 1e8 is sent and then reset.
    /// </summary>
    float cutArc = 1e9f;        // arc reported by ShadowSteer.Step as steer.cut, sent on the next packet

    /// <summary>
    /// Zero without a trace. Max is floored at 1 to avoid dividing by zero.
    /// </summary>
    public float Length01 => tendril ? Mathf.Clamp01(tendril.Remaining / Mathf.Max(1f, tendril.Max)) : 0f;

    public override void OnEnter()
    {
        base.OnEnter();
        pos = Possession.For(characterBody);
        StartAimMode(0.5f);

        var vis = CharVisual.Find(characterBody);
        if (vis)
        {
            var clip = vis.Genin ? "spl1_atk" : "skl1_s";
            // Held until the key comes up.
            gest = vis.Genin
                ? new Gesture { clip = clip, startF = 0f, endF = 8f, playSeconds = 0.3f, duration = 999f, fadeIn = 0.1f, fadeOut = 0.18f }
                : new Gesture { clip = clip, startF = 6f, endF = SealFrame, playSeconds = 0.2f, duration = 999f, fadeIn = 0.08f, fadeOut = 0.2f };
            vis.PlayGesture(gest, 0.08f);
        }

        castSound = Snd.Sfx("ShadowCast", gameObject);
        Lines.Say(characterBody, "Cast", 1, 6f, 0.6f);
        tendril = ShadowTendril.For(pos);
        tendril.ForkLock = b =>
            {
                // Only bodies not held and not asked within RetouchSeconds. The recorded time
                // stops Touch from asking them again.
                if (pos.Find(b) == null && !Asked(b))
                {
                    asked[b] = Time.time;
                    locked++;
                    pos.RequestLock(b, tendril.ForkHead(b));
                    Combat.Trace?.Invoke("M2_FORKLOCK " + b.name + " rt=" + Time.realtimeSinceStartup.ToString("0.000"));
                }
            };

        if (isAuthority)
        {
            var p = GetComponent<ShadowPassive>();
            var len = Tuning.TendrilLength.Value * (p ? p.ReachMultiplier : 1f);
            TacticalCamera.Set(characterBody, true);
            tendril.Begin(characterBody.footPosition, len);
            pos.SendTendril(new TendrilPacket { kind = 0, points = new[] { characterBody.footPosition } });
            var fwd = (TacticalCamera.Held(characterBody, out var held) ? held : GoalPoint()) - tendril.Head;
            fwd.y = 0f;
            // Needs more than 0.1 m of horizontal offset, else it falls back to the facing.
            heading = fwd.sqrMagnitude > 0.01f ? fwd.normalized : characterDirection ? characterDirection.forward : transform.forward;
            // Steer the first frame so the trace is already placed on the entry tick.
            Steer(Time.fixedDeltaTime);
        }

        Combat.Trace?.Invoke("M2_ENTER rt=" + Time.realtimeSinceStartup.ToString("0.000") + " authority=" + isAuthority);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        // Steering, drain and exit run only on the authority. Others follow the streamed packets.
        if (!isAuthority) return;

        StartAimMode(0.5f);
        characterBody.isSprinting = false;

        long perf = ShadowPerf.Begin();
        Steer(Time.fixedDeltaTime);
        ShadowPerf.End(perf, 2);
        if (tendril.Remaining <= 0f)
        {
            // Records the first tick at empty and clears on any refill. So starved needs EmptyHold
            // seconds of continuous empty.
            if (emptyAt < 0f) emptyAt = fixedAge;
        }
        else { emptyAt = -1f; }

        bool keyUp = !IsKeyDownAuthority() && fixedAge > MinTime;
        bool jump = inputBank && inputBank.jump.justPressed;
        bool starved = emptyAt >= 0f && fixedAge - emptyAt > EmptyHold;
        if (keyUp || jump || starved)
        {
            Combat.Trace?.Invoke("M2_EXIT " + (jump ? "jump" : keyUp ? "release" : "empty") + " rt=" + Time.realtimeSinceStartup.ToString("0.000") + " age=" + fixedAge.ToString("0.00") + " left=" + tendril.Remaining.ToString("0.0"));
            // The release cue plays only on a plain key release, not on a jump or running empty.
            if (keyUp && !jump && pos) pos.RequestReleaseCue();
            outer.SetNextStateToMain();
        }
    }

    // --- Steering ---

    // Where the cursor meets the world, clamped to SteerRange, lifted onto a roof past a blocking wall and dropped to the ground below.
    Vector3 GoalPoint()
    {
        var foot = characterBody.footPosition;
        var rig = TacticalCamera.Rig(characterBody);
        int mask = RoR2.LayerIndex.world.mask;
        // The camera ray is dropped when it disagrees with the aim by more than AimDisagree.
        if (rig && inputBank && Vector3.Angle(inputBank.aimDirection, rig.crosshairWorldPosition - inputBank.aimOrigin) > AimDisagree) rig = null;

        Ray ray;
        if (rig)
        {
            var cam = rig.sceneCam.transform;
            var fwd = cam.forward;
            // Starts the ray 1 m short of the feet's depth along the camera axis, never behind the
            // camera, so geometry between camera and character is skipped. Example: feet 12 m
            // ahead along forward put the origin 11 m ahead.
            ray = new Ray(cam.position + fwd * Mathf.Max(0f, Vector3.Dot(foot - cam.position, fwd) - 1f), fwd);
        }
        else ray = GetAimRay();
        cursor = ray;

        var flat = new Vector3(ray.direction.x, 0f, ray.direction.z);
        // Straight up or down aim has no horizontal part, so it falls back to the body's forward.
        flat = flat.sqrMagnitude > 0.0001f ? flat.normalized : transform.forward;
        goalN = Vector3.up;

        Vector3 goal;
        if (Physics.Raycast(ray, out var hit, 260f, mask, QueryTriggerInteraction.Ignore))
        {
            goal = hit.point;
            var off = goal - foot;
            off.y = 0f;
            // A crawlable face (steep, but not a ceiling past -0.5) in range both across and up is
            // taken as the goal with its own normal.
            if (hit.normal.y < SurfaceWalker.CrawlBelow && hit.normal.y > -0.5f && off.magnitude <= SteerRange && Mathf.Abs(goal.y - foot.y) <= SteerRange)
            {
                goalN = hit.normal;
                return goal;
            }
            // Other steep hits are pushed 0.7 m off the face before the drop to ground.
            if (hit.normal.y < 0.4f) goal += hit.normal * 0.7f;
        }
        else goal = foot + flat * FarAim;

        var toGoal = goal - foot;
        toGoal.y = 0f;
        float dist = toGoal.magnitude;
        // Clamps only horizontal distance and keeps the height offset. Example: a hit 80 m out is
        // placed 55 m out on the same bearing.
        if (dist > SteerRange) goal = foot + toGoal / dist * SteerRange + Vector3.up * (goal.y - foot.y);

        // The roof lift is tried only when the aim is not pointing down. The dist check keeps
        // toGoal / dist from dividing by near zero.
        if (dist > 0.5f && ray.direction.y > -0.05f
            && Physics.Raycast(foot + Vector3.up * 1.5f, toGoal / dist, out var wallHit, Mathf.Min(dist, SteerRange), mask, QueryTriggerInteraction.Ignore)
            && wallHit.normal.y < SurfaceWalker.CrawlBelow)
        {
            var above = wallHit.point + toGoal / dist * 3f;
            // Height the aim ray reaches 4 m past the goal distance, using its slope (rise per
            // horizontal metre, with horizontal floored at 0.2 so slope caps at 5). Example:
            // direction y 0.2, horizontal 0.98, dist 20 gives about 0.204 × 24 ≈ 4.9 m above the
            // ray origin.
            float top = Mathf.Max(goal.y, ray.origin.y + ray.direction.y / Mathf.Max(0.2f, new Vector2(ray.direction.x, ray.direction.z).magnitude) * (dist + 4f));
            above.y = top + 2f;
            // A roof counts only if it lies more than 1 m above the feet.
            if (Physics.Raycast(above, Vector3.down, out var roof, 80f, mask, QueryTriggerInteraction.Ignore) && roof.point.y > foot.y + 1f) return roof.point;
        }

        // With no ground within the 60 m drop, the goal stays unchanged.
        if (Physics.Raycast(goal + Vector3.up * 2.5f, Vector3.down, out var ground, 60f, mask, QueryTriggerInteraction.Ignore)) goal = ground.point;
        return goal;
    }

    // The possessable body nearest the cursor ray, scored against its own size plus slack; null when none scores under 1.
    RoR2.CharacterBody Hover(float worldDist)
    {
        RoR2.CharacterBody best = null;
        float bestScore = 1f;
        foreach (var b in RoR2.CharacterBody.readOnlyInstancesList)
        {
            if (!b || b == characterBody || !Possession.CanPossess(characterBody, b)) continue;
            var core = b.corePosition;
            if ((core - characterBody.corePosition).sqrMagnitude > SteerRange * SteerRange) continue;
            float half = Mathf.Max(0.5f, core.y - b.footPosition.y);
            float along = Vector3.Dot(core - cursor.origin, cursor.direction);
            var near = core;
            // Two passes find the point on the body's vertical core segment nearest the ray: clamp
            // the ray's height to the segment, then re-project.
            for (int k = 0; k < 2; k++)
            {
                near.y = Mathf.Clamp(cursor.GetPoint(along).y, core.y - half, core.y + half);
                along = Vector3.Dot(near - cursor.origin, cursor.direction);
            }
            // Skips bodies behind the ray start, or more than 2 m past the world hit.
            if (along < 0.5f || along > worldDist + 2f) continue;
            // Miss distance over the body's size plus slack. Example: radius 1 at 30 m down the
            // ray gives 1 + 0.3 + 0.36 = 1.66, so a miss under 1.66 m scores below 1.
            float score = Vector3.Distance(cursor.GetPoint(along), near) / (Mathf.Max(b.radius, 0.5f) + HoverPad + HoverPadFar * along);
            if (score < bestScore)
            {
                bestScore = score;
                best = b;
            }
        }
        return best;
    }

    Vector3 Swept(Vector3 goal)
    {
        float worldDist = Physics.Raycast(cursor, out var hit, 260f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? hit.distance : 260f;
        var hover = Hover(worldDist);
        // Holds at most 5 bodies, with no duplicates and none already held or asked.
        if (hover && pos.Find(hover) == null && !Asked(hover) && swept.Count < 5 && !swept.Exists(x => x.Key == hover))
            swept.Add(new(hover, Time.time));
        // Drops bodies that expired, died, got held or asked, or can no longer be possessed.
        swept.RemoveAll(x => !x.Key || Time.time - x.Value > SweptTime || pos.Find(x.Key) != null || Asked(x.Key) || !Possession.CanPossess(characterBody, x.Key));

        var target = swept.Count > 0 ? swept[0].Key : hover;
        if (!target || !ShadowEnvironment.NodeOf(target, out var nd)) return goal;
        var off = nd.foot - tendril.Head;
        goalN = Vector3.up;
        off.y = 0f;
        // A body already held and away from the head does not pull the goal.
        if (swept.Count != 0 || pos.Find(target) == null || off.magnitude <= 3f) return nd.foot;
        return goal;
    }

    void Steady(ref Vector3 goal, ref Vector3 n)
    {
        var dir = cursor.direction;
        // The first reading, small drifts under GoalJump and a cursor swing wider than GoalAngle
        // are taken at once. Only a jump of GoalJump or more with a steady cursor has to persist.
        if (!goalSet || Vector3.Angle(dir, stableDir) > GoalAngle || (goal - stableGoal).sqrMagnitude < GoalJump * GoalJump)
        {
            stableGoal = goal;
            stableN = n;
            stableDir = dir;
            goalSet = true;
            candAt = -1f;
            return;
        }
        // A new candidate starts the clock, and a candidate that itself jumps restarts it.
        if (candAt < 0f || (goal - candGoal).sqrMagnitude > GoalJump * GoalJump)
        {
            candGoal = goal;
            candAt = Time.time;
        }
        if (Time.time - candAt >= GoalHold)
        {
            stableGoal = goal;
            stableN = n;
            candAt = -1f;
            return;
        }
        // Until the candidate has lasted GoalHold, the held goal and normal stand.
        goal = stableGoal;
        n = stableN;
    }

    void Steer(float dt)
    {
        Vector3 heldGoal;
        bool held = TacticalCamera.Held(characterBody, out heldGoal);
        Vector3 goal = held ? heldGoal : GoalPoint();
        if (held)
        {
            // A held camera point has no cursor to sweep or steady.
            swept.Clear();
            goalN = Vector3.up;
            goalSet = false;
        }
        else
        {
            goal = Swept(goal);
            Steady(ref goal, ref goalN);
        }
        tendril.Goal = goal;
        tendril.GoalN = goalN;
        var walk = tendril.Walk;
        // The trace's heading is state kept on the steer, not derived from where the line happens to end.
        steer ??= new ShadowSteer { walk = walk, path = tendril.path, heading = heading };
        steer.keep = tendril.ForkArc;
        float move = 0f, pay = 0f;
        if (tendril.Remaining > 0f)
        {
            // The budget is the length affordable at the current drain, and pay is scaled back by
            // drain below. Example: 9 left at drain 0.45 allows 20 of travel.
            move = steer.Step(goal, goalN, dt, tendril.Remaining / Mathf.Max(0.05f, drain), out pay);
            heading = steer.heading;
            if (steer.cut < cutArc)
            {
                cutArc = steer.cut;
            }
            // Keeps the send cursor inside the spine if it shrank.
            if (sent > tendril.Count) sent = tendril.Count;
            if (move > 0f && !moved1) { moved1 = true; Combat.Trace?.Invoke("M2_MOVE rt=" + Time.realtimeSinceStartup.ToString("0.000")); }
        }
        if (Combat.Trace != null && Time.time >= headTrace)
        {
            headTrace = Time.time + 0.2f;
            Combat.Trace("M2_HEAD p=" + tendril.Head.ToString("F1") + " n=" + walk.n.ToString("F2") + " crawl=" + walk.Crawl
                + " goal=" + goal.ToString("F1") + " goalN.y=" + goalN.y.ToString("0.00")
                + " total=" + tendril.Total.ToString("0.0") + " since=" + steer.since.ToString("0.0")
                + " settled=" + steer.settled + " left=" + tendril.Remaining.ToString("0.0") + " loops=" + ShadowSteer.LoopCount);
        }
        // TimeDrain is charged even with no travel, so a parked trace still runs out, 1.2 per
        // second. Clamped at zero so emptyAt can start.
        tendril.Remaining = Mathf.Max(0f, tendril.Remaining - pay * drain - TimeDrain * dt);
        sinceZone += move;
        tendril.HeadSpeed = steer.back ? 0f : move / Mathf.Max(dt, 0.0001f);
        tendril.HeadStepAt = Time.time;

        send -= dt;
        if (send <= 0f)
        {
            send = 0.07f;
            // The cut packet goes out before this tick's points packet. It carries the smallest
            // arc reported since the last send.
            if (cutArc < 1e8f)
            {
                pos.SendTendril(new TendrilPacket { kind = 4, reach = cutArc, points = new Vector3[0] });
                cutArc = 1e9f;
            }

            outbox.Clear();
            outN.Clear();
            // At most 79 spine points plus the head go per packet. Older unsent points beyond that
            // are skipped, not queued.
            if (tendril.Count - sent > 79) sent = tendril.Count - 79;
            for (; sent < tendril.Count; sent++) { outbox.Add(tendril.Point(sent)); outN.Add(tendril.PointN(sent)); }
            // The head is always appended, so a packet with no new points still moves the head.
            outbox.Add(tendril.Head);
            outN.Add(tendril.HeadN);
            pos.SendTendril(new TendrilPacket { kind = 1, left = tendril.Remaining, points = outbox.ToArray(), normals = outN.ToArray() });
        }

        // --- Environment and body touch ---

        Vector3 head = tendril.Head;
        bool renew = false;

        if (Time.time >= envNext)
        {
            envNext = Time.time + 0.1f;
            var shade = ShadowEnvironment.At(head);
            var inShade = shade != ShadeKind.None;
            // Shade fraction is sampled only outside zones, within 11 m.
            float shadeFrac = inShade && shade != ShadeKind.Zone ? ShadowEnvironment.ShadeFraction(head, 11f) : 0f;
            bool cover = inShade && shade != ShadeKind.Zone && (shadeFrac >= DarkFraction || (shade == ShadeKind.Ambient && ShadowEnvironment.SunIsVirtual));

            drain = !inShade ? 1f : cover ? DarkDrain : ShadeDrain;
            spread = !inShade ? 0f : shade == ShadeKind.Zone ? ZoneSpread
                : cover ? DarkSpread
                : Mathf.Lerp(ZoneSpread, DarkSpread, Mathf.InverseLerp(DistinctFraction, DarkFraction, shadeFrac));
            // Refreshes only on entering plain shade, not dark cover, and only after
            // ZoneRefreshTravel since the last refresh. sinceZone starts at 99, so the first entry
            // qualifies.
            if (inShade && !cover && !wasShade && sinceZone >= ZoneRefreshTravel)
            {
                tendril.Refresh();
                sinceZone = 0f;
                Fork(head, "zone");
                Combat.Trace?.Invoke("M2_ZONE refresh kind=" + shade + " frac=" + shadeFrac.ToString("0.00"));
            }
            wasShade = inShade;
            // No shade spread while crawling a wall.
            if (inShade && !walk.Crawl)
            {
                // Every body near and sharing the shade is asked.
                foreach (var nd in ShadowEnvironment.NodesNear(characterBody, head, spread))
                {
                    if (!Asked(nd.body) && ShadowEnvironment.Shared(head, nd.center, spread)) renew |= Touch(nd.body, "shade");
                }
            }
        }

        // --- Body ---

        foreach (var nd in ShadowEnvironment.NodesNear(characterBody, head, TouchReach))
        {
            // Head touches run every tick. The shade and body checks run every 0.1 s.
            if (nd.Touches(head, TouchReach, walk.Crawl ? WallTouch : 4f)) renew |= Touch(nd.body, "head");
        }
        if (Time.time >= bodyNext && tendril.Count > 2)
        {
            bodyNext = Time.time + 0.1f;
            var mid = tendril.Centre(out float reach);
            foreach (var nd in ShadowEnvironment.NodesNear(characterBody, mid, reach + 2f))
            {
                if (!Asked(nd.body) && tendril.Covers(nd, BodyReach)) renew |= Touch(nd.body, "body");
            }
        }

        if (renew)
        {
            // A freshly caught body refreshes the trace.
            tendril.Refresh();
            sinceZone = 0f;
        }
    }

    // --- Forks ---

    void Fork(Vector3 at, string why, RoR2.CharacterBody caught = null)
    {
        if (!Tuning.Forks.Value || !skillLocator || !skillLocator.secondary) return;
        // Each max stock beyond one is a bonus. Example: maxStock 9 gives bonus 8, so 6 forks,
        // over 2, reach 20 × 1.3 = 26 and width 1.3.
        var bonus = Mathf.Max(0, skillLocator.secondary.maxStock - 1);
        if (bonus == 0) return;

        var maxFork = Mathf.Min(bonus, ForkMax);
        // Stock beyond ForkMax widens and lengthens the branches instead of adding more.
        int over = Mathf.Max(0, bonus - ForkMax);
        float reach = Mathf.Min(ForkRangeMax, ForkRange * (1f + ForkOver * over));
        float wide = Mathf.Min(ForkWideMax, 1f + ForkOver * over);
        cand.Clear();
        foreach (var bb in RoR2.CharacterBody.readOnlyInstancesList)
        {
            if (!bb || bb == caught || !Possession.CanPossess(characterBody, bb) || pos.Find(bb) != null || Asked(bb) || tendril.ForkHunts(bb)) continue;
            // Cheap prefilter before looking up a node.
            float pre = (bb.footPosition - at).sqrMagnitude;
            // The 25 m slack lets a body whose feet are just out of reach through to the exact
            // node distance check.
            if (pre > (reach + 25f) * (reach + 25f)) continue;
            if (!ShadowEnvironment.NodeOf(bb, out var nd)) continue;
            var dist = (nd.foot - at).magnitude;
            if (dist <= reach) cand.Add(new(dist, bb));
        }
        if (cand.Count == 0) { Combat.Trace?.Invoke($"M2_FORK {why} bonus={bonus} targets=0"); return; }
        cand.Sort((x, y) => x.Key.CompareTo(y.Key));
        maxFork = Mathf.Min(maxFork, cand.Count);
        var ids = new List<NetworkInstanceId>(maxFork);
        for (int i = 0; i < maxFork; i++)
        {
            // A body without a NetworkIdentity still forks locally but sends no id, so ids can be
            // shorter than the fork count.
            if (cand[i].Value.TryGetComponent<NetworkIdentity>(out var fid)) ids.Add(fid.netId);
            tendril.AddFork(at, cand[i].Value, reach, wide);
        }
        pos.SendTendril(new TendrilPacket { kind = 3, points = new[] { at }, ids = ids.ToArray(), reach = reach, wide = wide });
        Combat.Trace?.Invoke($"M2_FORK {why} bonus={bonus} forks={maxFork} range={reach:0} wide={wide:0.00} alive={tendril.ForkCount} rt={Time.realtimeSinceStartup.ToString("0.000")}");
    }

    bool Asked(RoR2.CharacterBody b) => asked.TryGetValue(b, out var t) && Time.time - t < RetouchSeconds;

    bool Touch(RoR2.CharacterBody b, string how)
    {
        if (Asked(b)) return false;
        var link = pos.Find(b);
        asked[b] = Time.time;
        // A held body is asked again only once its link has run down by RefreshAfter. Example:
        // with PossessSeconds 10, only at 8 or less left. The ask time is still recorded.
        if (link != null && link.Left > Tuning.PossessSeconds.Value - RefreshAfter) return false;
        // Only a body not yet held counts as fresh, and only fresh catches refresh the trace and
        // fork.
        bool fresh = link == null;
        pos.RequestLock(b, tendril.Head);
        if (fresh)
        {
            locked++;
            // A body touched by the trace body forks from where the path passes it; otherwise from the head.
            Fork(how == "body" && ShadowEnvironment.NodeOf(b, out var node) ? tendril.OnPath(node.foot) : tendril.Head, how, b);
        }
        Combat.Trace?.Invoke($"M2_TOUCH {b.name} via={how} fresh={fresh} rt={Time.realtimeSinceStartup.ToString("0.000")}");
        // Speaks once, when the count reaches exactly 3 here. ForkLock locks also add to the
        // count.
        if (fresh && locked == 3) Lines.Say(characterBody, "MultiLock", 1, 10f, 1f);
        return fresh;
    }

    public override void OnExit()
    {
        var vis = CharVisual.Find(characterBody);
        if (vis && gest != null) vis.EndGesture(gest, 0.16f);
        if (castSound != 0) AkSoundEngine.StopPlayingID(castSound, 220);
        if (isAuthority)
        {
            if (tendril) tendril.End();
            if (pos) pos.SendTendril(new TendrilPacket { kind = 2 });
            TacticalCamera.Set(characterBody, false);
            // A stance that released before the trace had reached anything cost nothing: give the charge back.
            if (activatorSkillSlot && activatorSkillSlot.stock < 1 && locked == 0 && fixedAge < 0.3f)
                activatorSkillSlot.stock += 1;
        }
        base.OnExit();
    }

    public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.Skill;
}
