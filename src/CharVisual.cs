/*
 * Drives the visible character. Build strips the game model's own renderers, turns off its
 * Animators, and hangs one rig copy per present model family under a presentation pivot. It then
 * wires renderer infos, SkinDefs, the ChildLocator and panel framing. FollowSkin and SelectFamily
 * keep the shown skin child and rig family in step with the ModelSkinController, and rebuild every
 * per-bone array when the family changes. Each LateUpdate places and turns the pivot from the body
 * or its wall-run contact, picks a legacy Animation clip from the action, air phase or flat speed,
 * and then edits the sampled pose with run calming, air levelling and the gesture overlay, in that
 * order.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ShikamaruMod
{
    // Bones are resolved by name and cached per rig family; the cache is cleared whenever the visible family changes.
    // Runs after default-order scripts so the pose it writes is final for the frame.
    [DefaultExecutionOrder(1000)]
    public sealed class CharVisual : MonoBehaviour
    {
        // Remote clients have no body motor; velocity and grounding come from the remote-motion helper.
        ShikamaruRemoteMotion motion;
        /// <summary>
        /// Resolved on first use; the Unity truthiness test also makes a destroyed helper be
        /// fetched again.
        /// </summary>
        ShikamaruRemoteMotion Motion { get { return motion ? motion : (motion = ShikamaruRemoteMotion.For(body)); } }
        // Last jump serial seen; a change is treated as a jump edge.
        int seenJumpSerial;

        /// <summary>
        /// Name of the clip this component last started, or null after a family switch or
        /// EndAction; PlayLoop compares against it to decide whether to crossfade, and AirStep uses
        /// it to notice that another clip has taken over.
        /// </summary>
        public string Current { get { return current; } }
        public bool isDisplay;
        public CharacterBody body;
        public Transform Presentation;
        /// <summary>
        /// Indexed by family number, matching Rigs.Families and SkinFamily; a slot stays null when
        /// that family's model is absent, and every loop over it skips nulls.
        /// </summary>
        public Transform[] RigRoots = new Transform[2];
        /// <summary>
        /// Stays -1 until SelectFamily runs; RunCalm and Plant recompute their family-keyed data
        /// whenever this differs from the family they were built for.
        /// </summary>
        [NonSerialized] public int Family = -1;
        public Transform Rig;
        WallRun wall;
        /// <summary>
        /// Eases between 0 and 1 at 8 per second toward the wall-run state; its smoothstep weights
        /// how far the pivot is pulled to wallPos, so the wall pose fades in and out over about an
        /// eighth of a second.
        /// </summary>
        float wallBlend;
        // Wall-run contact: presentation position held off the wall plane, rotation facing the travel direction.
        Vector3 wallPos;
        /// <summary>
        /// Signed distance of the body core from the wall plane along its normal, low-pass filtered
        /// while running.
        /// </summary>
        float wallDist;
        /// <summary>
        /// False on the first wall-run frame so the distance snaps to its current value instead of
        /// easing from a stale one; cleared whenever the run stops.
        /// </summary>
        bool wallDistKnown;
        Quaternion wallRot = Quaternion.identity;
        public Animation Anim;
        public ActionPlay Action;
        public Gesture Gest;
        /// <summary>
        /// Once true, LateUpdate returns at its top and this component writes no more pose; it is
        /// set when the body's health component reports not alive.
        /// </summary>
        public bool Dying;
        string current;
        Transform[] bones;
        readonly Dictionary<string, Transform> boneCache = new Dictionary<string, Transform>();
        /// <summary>
        /// Returns the bone named Prefix + suffix. A cached hit is returned only while that
        /// transform still exists; otherwise bones is scanned linearly and the result cached, null
        /// included, so a bone the rig lacks is scanned for again on every call. bones is filled
        /// lazily from Rig with inactive children included, so Rig must be set before the first
        /// call.
        /// </summary>
        public Transform Bone(string suffix)
        {
            Transform cached;
            if (boneCache.TryGetValue(suffix, out cached) && cached) return cached;
            if (bones == null) bones = Rig.GetComponentsInChildren<Transform>(true);
            var want = Prefix + suffix;
            cached = null;
            foreach (var t in bones) if (t.name == want) { cached = t; break; }
            boneCache[suffix] = cached;
            return cached;
        }
        // Family-mapped names; cached per family right after SelectFamily rebuilds bones[].
        public Transform HandR { get { return Bone("r hand"); } }
        public Transform HandL { get { return Bone("l hand"); } }
        bool[] upper;   // bones under the spine, which take the full gesture weight
        /// <summary>
        /// Parallel to bones: the pose left by the base clip and the run and air passes this frame,
        /// saved by ApplyGesture so each bone can blend from it toward the gesture sample.
        /// </summary>
        Vector3[] cachePos;
        Quaternion[] cacheRot;
        /// <summary>
        /// Share of the gesture, from 0 to 1, that the legs take; eased in ApplyGesture at LegsIn
        /// or LegsOut per second, and also scales how far Steady drags the thighs.
        /// </summary>
        float legWeight;
        /// <summary>
        /// Yaw offset in degrees currently applied on top of the body's facing.
        /// </summary>
        float yawNow;

        /// <summary>
        /// Every bone lookup, in Bone and in Build's head search, matches this string followed by a
        /// suffix.
        /// </summary>
        public const string Prefix = "sik00t0 ";
        /// <summary>
        /// The Skin arrays, SkinModel and SkinFamily are parallel and indexed by skin number;
        /// SkinFamily gives the RigRoots and Rigs.Families index, and SkinModel names the model
        /// whose meshes form that skin's child.
        /// </summary>
        public static readonly string[] SkinIds = { "ShikamaruSkinJonin", "ShikamaruSkinGenin" };
        public static readonly string[] SkinTokens = { "SHIKAMARU_SKIN_JONIN", "SHIKAMARU_SKIN_GENIN" };
        public static readonly string[] SkinIcons = { "skin_jonin", "skin_genin" };
        public static readonly string[] SkinModel = { "S2", "S1" };
        public static readonly int[] SkinFamily = { 0, 1 };
        // Skins whose model is present, in panel order.
        public static int[] SkinOrder {
            // A new array is built on each read. Because absent skins are dropped, a
            // ModelSkinController index is a position in this list, not a skin number: with only
            // S1 present the list is {1}, so index 0 shows skin 1.
            get { return new[] { 0, 1 }.Where(s => Media.HasModel(SkinModel[s])).ToArray(); }
        }
        public static bool IsKid(int skin) { return skin == 1; }
        public bool Genin { get { return Family == 1; } }
        public static SkinDef[] SharedSkins;        // built once for the body; display panels reuse the same instances
        public static ItemDisplayRuleSet NoRules;
        int shownSkin = -1;
        /// <summary>
        /// Reports skin 0 until FollowSkin has chosen one.
        /// </summary>
        public int ShownSkin { get { return shownSkin >= 0 ? shownSkin : 0; } }

        /// <summary>
        /// Builds one SkinDef's activations. For each existing rig root, the root itself is
        /// switched on only for this skin's family, and each Skin child found under it only for
        /// this skin's index. For skin 0 that gives family 0 root on, family 1 root off, and Skin0
        /// on and Skin1 off wherever they are present.
        /// </summary>
        static SkinDef.GameObjectActivation[] SkinActivations(CharVisual v, int s)
        {
            // Two rig copies are siblings; each picks its own skin child and rig family.
            var list = new List<SkinDef.GameObjectActivation>();
            for (int fam = 0; fam < 2; fam++)
            {
                var root = v.RigRoots[fam];
                if (!root) continue;
                list.Add(new SkinDef.GameObjectActivation { gameObject = root.gameObject, shouldActivate = fam == SkinFamily[s] });
                for (int j = 0; j < SkinIds.Length; j++)
                {
                    var sk = root.Find("Skin" + j);
                    if (sk) list.Add(new SkinDef.GameObjectActivation { gameObject = sk.gameObject, shouldActivate = j == s });
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Maps the controller's current index to a skin, using skin 0 when there is no controller,
        /// the index is negative or it runs past SkinOrder's end. Nothing changes when that skin is
        /// already shown and a rig is selected. Otherwise the Skin children are toggled in both rig
        /// roots, calling SetActive only where the state differs, and SelectFamily switches the
        /// rig.
        /// </summary>
        void FollowSkin()
        {
            var controller = GetComponent<ModelSkinController>();
            int idx = controller ? controller.currentSkinIndex : 0;
            if (idx < 0) idx = 0;
            var order = SkinOrder;
            int s = idx < order.Length ? order[idx] : 0;
            // The Rig test lets the first call through even when shownSkin already matches.
            if (s == shownSkin && Rig) return;
            shownSkin = s;
            for (int fam = 0; fam < 2; fam++)
            {
                var root = RigRoots[fam];
                if (!root) continue;
                for (int j = 0; j < SkinIds.Length; j++)
                {
                    var sk = root.Find("Skin" + j);
                    if (sk && sk.gameObject.activeSelf != (j == s)) sk.gameObject.SetActive(j == s);
                }
            }
            SelectFamily(SkinFamily[s]);
            if (Plugin.Log != null) Plugin.Log.LogInfo("SHIKAMARU_SKIN show index=" + idx + " skin=" + SkinIds[s] + " rig=" + Rigs.Families[SkinFamily[s]] + " display=" + isDisplay);
        }

        // Switch which rig copy is visible and refresh every per-rig cache (bones, upper, legs, cache arrays,
        // Anim, child locator transforms), then start the idle or lobby clip.
        void SelectFamily(int f)
        {
            // Skips only when the family is unchanged and every per-rig cache already exists.
            if (f == Family && Rig != null && bones != null && upper != null) return;
            Family = f;
            for (int i = 0; i < 2; i++)
            {
                var r = RigRoots[i];
                // Only the selected family's root stays active; SetActive is called only where the
                // state differs.
                if (r && r.gameObject.activeSelf != (i == f)) r.gameObject.SetActive(i == f);
            }
            Rig = RigRoots[f];
            Anim = Rig.GetComponent<Animation>();
            // bones defines the index space of upper, legs, cachePos, cacheRot, the gesture
            // snapshot and the plant pose, so all of them are rebuilt here or checked against its
            // length later.
            bones = Rig.GetComponentsInChildren<Transform>(true);
            // Cleared so names resolve in the new rig instead of returning the previous rig's
            // transforms.
            boneCache.Clear();
            var spine = Bone("spine");
            var tl0 = Bone("l thigh"); var tr0 = Bone("r thigh");
            // IsChildOf counts a transform as its own child, so the spine itself is marked upper;
            // with no spine bone nothing is.
            upper = bones.Select(t => spine && t.IsChildOf(spine)).ToArray();
            // Marks both thigh subtrees, the thighs included; a missing thigh bone marks nothing
            // on its side.
            legs = bones.Select(t => (tl0 && t.IsChildOf(tl0)) || (tr0 && t.IsChildOf(tr0))).ToArray();
            cachePos = new Vector3[bones.Length];
            cacheRot = new Quaternion[bones.Length];
            // Clearing current makes the next PlayLoop crossfade even to the same clip name; the
            // action and air phase are dropped because they were driving the previous rig's
            // Animation.
            current = null; Action = null; air = AirSt.None;
            RemapChildLocator(gameObject);
            if (isDisplay || !body)
            {
                // The Animation indexer gives null for a missing clip, so a rig without the intro
                // clip goes straight to the looping idle.
                if (Anim[LobbyIntro]) LobbyPose(LobbyIntro);
                else PlayLoop(LobbyIdle, 1f);
            }
            else PlayLoop("nut0", 1f);
        }

        public static CharVisual Find(CharacterBody b)
        {
            // Null when the body, its model locator or its model transform is missing.
            if (!b || !b.modelLocator || !b.modelLocator.modelTransform) return null;
            return b.modelLocator.modelTransform.GetComponent<CharVisual>();
        }

        /// <summary>
        /// Sets up a game model once: it removes the model's renderers, disables its Animators,
        /// adds this component and a presentation pivot, instantiates the rigs and selects the
        /// first skin's family. When a CharacterModel is present it builds renderer infos and
        /// SkinDefs. The body's model, as opposed to a display copy, also gets panel framing.
        /// </summary>
        public static CharVisual Build(GameObject model, bool display)
        {
            // The game model's own renderers are destroyed and its Animators disabled, so they no
            // longer draw or animate; the rig copies take their place.
            foreach (var r in model.GetComponentsInChildren<Renderer>(true)) UnityEngine.Object.DestroyImmediate(r);
            foreach (var a in model.GetComponentsInChildren<Animator>(true)) a.enabled = false;

            var v = model.AddComponent<CharVisual>();
            v.isDisplay = display;
            // LateUpdate moves and turns this pivot every frame, independently of the model
            // transform itself.
            v.Presentation = new GameObject("Shikamaru presentation pivot").transform; v.Presentation.SetParent(model.transform, false);
            for (int i = 0; i < 2; i++)
            {
                // A family whose model is absent leaves its RigRoots slot null.
                if (!Media.HasModel(Rigs.Families[i])) continue;
                var go = Rigs.Instantiate(Rigs.Families[i], v.Presentation);
                // Kept inactive; SelectFamily activates only the chosen one.
                go.SetActive(false);
                v.RigRoots[i] = go.transform;
                HullOutline.Add(go, "_kao_0", HullOutline.FaceWidth);
                HullOutline.Add(go, "_kao_1", HullOutline.FaceWidth);
            }
            // The first present skin's family is shown first; its rig exists at this point.
            int first = SkinOrder[0];
            v.SelectFamily(SkinFamily[first]);
            // Rigs.Make creates Skin children inactive, so the first skin's child is switched on
            // here; the null-conditional skips a missing child.
            v.RigRoots[SkinFamily[first]].Find("Skin" + first)?.gameObject.SetActive(true);

            // Display copies get a small point light in front of each rig's head for the lobby panel.
            if (display)
            {
                // Each rig root gets its own light, so whichever family is active has one.
                foreach (var rigRoot in v.RigRoots)
                {
                    if (!rigRoot) continue;
                    var head = rigRoot.GetComponentsInChildren<Transform>(true)
                        .FirstOrDefault(b => b.name == Prefix + "head");
                    if (!head) continue;
                    var lightGo = new GameObject("Shikamaru lobby face light");
                    lightGo.transform.SetParent(head, false);
                    // Set after parenting, so the offset in front of the model is taken in world
                    // space once and then rides along with the head.
                    lightGo.transform.position = head.position + model.transform.forward * 0.55f + Vector3.up * 0.08f;
                    var light = lightGo.AddComponent<Light>();
                    light.type = LightType.Point;
                    light.range = 1.3f;
                    light.intensity = 1f;
                    light.color = new Color(1f, 0.92f, 0.8f);
                    light.shadows = LightShadows.None;
                }
            }

            var charModel = model.GetComponent<CharacterModel>();
            if (charModel)
            {
                // Renderer infos cover every renderer under the pivot, inactive rigs included,
                // each with its shared material and shadows on; the same list goes into every
                // SkinDef.
                var infos = Enumerable.Select(v.Presentation.GetComponentsInChildren<Renderer>(true), r =>
                    new CharacterModel.RendererInfo { renderer = r, defaultMaterial = r.sharedMaterial,
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On, ignoreOverlays = false }).ToList();
                charModel.baseRendererInfos = infos.ToArray();

                // Display panels reuse the SkinDef set built for the body, so skin indices resolve to the same skins.
                SkinDef[] skins;
                // A display built while SharedSkins is still null builds its own set below and
                // does not store it.
                if (display && SharedSkins != null) skins = SharedSkins;
                else
                {
                    var list = new List<SkinDef>();
                    foreach (var i in SkinOrder)
                    {
                        var sk = ScriptableObject.CreateInstance<SkinDef>();
                        sk.name = SkinIds[i];
                        sk.nameToken = SkinTokens[i];
                        sk.icon = Media.Icon(SkinIcons[i]);
                        sk.rootObject = model;
                        sk.baseSkins = new SkinDef[0];
                        sk.rendererInfos = infos.ToArray();
                        // Each SkinDef activates its rig family and its Skin child in both rig copies.
                        sk.gameObjectActivations = SkinActivations(v, i);
                        sk.meshReplacements = new SkinDef.MeshReplacement[0];
                        sk.projectileGhostReplacements = new SkinDef.ProjectileGhostReplacement[0];
                        sk.minionSkinReplacements = new SkinDef.MinionSkinReplacement[0];

                        // Through reflection, if the game assembly has a SkinDefParams type with a
                        // FromSkinDef method, its result is written into SkinDef's skinDefParams
                        // field; if the type, method or field is missing, this step does nothing.
                        var paramsType = typeof(SkinDef).Assembly.GetType("RoR2.SkinDefParams");
                        var fromSkinDef = paramsType?.GetMethod("FromSkinDef", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                        if (fromSkinDef != null) typeof(SkinDef).GetField("skinDefParams")?.SetValue(sk, fromSkinDef.Invoke(null, new object[] { sk }));
                        list.Add(sk);
                    }
                    skins = list.ToArray();
                    // Only the body's build stores its set for later display copies.
                    if (!display) SharedSkins = skins;
                }
                var ctrl = model.GetComponent<ModelSkinController>() ?? model.AddComponent<ModelSkinController>();
                // Controller skin indices are therefore positions in SkinOrder, which is what
                // FollowSkin maps them through.
                ctrl.skins = skins;
            }

            v.RemapChildLocator(model);

            if (!display)
            {
                // Panel framing for the body's model: a focus point at the torso and a camera position in
                // front of it, in model-local units.
                var pp = model.GetComponent<ModelPanelParameters>() ?? model.AddComponent<ModelPanelParameters>();
                // Focus and camera are child transforms of the model, so the framing follows its
                // position and rotation.
                var focus = new GameObject("ShikamaruPanelFocus").transform;
                focus.SetParent(model.transform, false);
                focus.localPosition = new Vector3(0f, 0.95f, 0f);
                var cam = new GameObject("ShikamaruPanelCamera").transform;
                cam.SetParent(model.transform, false);
                cam.localPosition = new Vector3(-1.1f, 1.2f, 3.8f);
                pp.focusPointTransform = focus;
                pp.cameraPositionTransform = cam;
                // Panel zoom stays between 2 and 6 units from the focus.
                pp.minDistance = 2f;
                pp.maxDistance = 6f;
                pp.modelRotation = Quaternion.identity;
            }
            return v;
        }

        // Item displays are suppressed: a copy of Commando's rule set with every display-rule group emptied,
        // so no item model spawns on this character.
        public static void InstallRules()
        {
            // Any exception while loading or copying is caught and logged as a warning.
            try
            {
                var cmdGo = RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
                // Returns without creating NoRules when the Commando prefab or its rule set is not
                // found.
                var rules = cmdGo ? cmdGo.GetComponent<ModelLocator>().modelTransform.GetComponent<CharacterModel>().itemDisplayRuleSet : null;
                if (!rules) return;
                var rt = typeof(ItemDisplayRuleSet);
                const System.Reflection.BindingFlags F = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
                NoRules = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
                NoRules.name = "idrsShikamaruNone";
                // Only these three runtime group arrays are copied, each found by reflection among
                // both public and non-public instance fields.
                foreach (var nm in new[] { "runtimeItemRuleGroups", "runtimeEquipmentRuleGroups", "runtimeKeyItemRuleGroups" })
                {
                    var f = rt.GetField(nm, F);
                    if (f == null) continue;
                    // A missing field, or one not holding a DisplayRuleGroup array, is skipped.
                    if (!(f.GetValue(rules) is DisplayRuleGroup[] groups)) continue;
                    // Same length as Commando's array, so every index that exists there exists
                    // here, each holding a group with no rules.
                    var empty = new DisplayRuleGroup[groups.Length];
                    for (int j = 0; j < groups.Length; j++) empty[j] = new DisplayRuleGroup { rules = new ItemDisplayRule[0] };
                    f.SetValue(NoRules, empty);
                }
                // Models built before this ran are repointed to the empty rule set.
                foreach (var root in new[] { Plugin.Body, Plugin.Display })
                    if (root) foreach (var cm in root.GetComponentsInChildren<CharacterModel>(true)) cm.itemDisplayRuleSet = NoRules;
                Plugin.Log.LogInfo("SHIKAMARU_ITEMS no-display rule set installed");
            }
            catch (Exception e) { Plugin.Log.LogWarning("SHIKAMARU_ITEMS " + e.Message); }
        }

        // Point the ChildLocator's standard child names at this family's bones; per model instance, never shared.
        void RemapChildLocator(GameObject model)
        {
            // Works in two passes: pairs whose name is in the table get this family's bone, then
            // table names the locator lacks are appended. A bone the rig lacks leaves an existing
            // pair's transform as it was and appends nothing. Several names share one bone; HandR,
            // MuzzleRight and GunR all point at the right hand.
            var loc = model.GetComponent<ChildLocator>();
            if (!loc) return;
            var want = new Dictionary<string, string> {
                { "Head", "head" }, { "Chest", "spine1" }, { "Pelvis", "pelvis" },
                { "HandR", "r hand" }, { "HandL", "l hand" },
                { "MuzzleRight", "r hand" }, { "MuzzleLeft", "l hand" },
                { "Stomach", "spine" }, { "FootR", "r foot" }, { "FootL", "l foot" },
                { "ThighR", "r thigh" }, { "ThighL", "l thigh" }, { "UpperArmR", "r upperarm" },
                { "UpperArmL", "l upperarm" }, { "LowerArmR", "r forearm" }, { "LowerArmL", "l forearm" },
                { "CalfR", "r calf" }, { "CalfL", "l calf" }, { "GunR", "r hand" }, { "GunL", "l hand" },
                { "Neck", "neck" }, { "Base", "trall" }, { "LeftJet", "spine1" } };
            var pairs = loc.transformPairs;
            // Without a pair array nothing is remapped or appended.
            if (pairs == null) return;
            for (int i = 0; i < pairs.Length; i++)
                if (want.TryGetValue(pairs[i].name, out var suffix))
                {
                    var t = Bone(suffix); if (t) pairs[i].transform = t;
                }
            // Names the locator did not have at all are appended.
            var list = pairs.ToList();
            foreach (var kv in want)
                if (!list.Any(p => p.name == kv.Key))
                {
                    var t = Bone(kv.Value); if (t) list.Add(new ChildLocator.NameTransformPair { name = kv.Key, transform = t });
                }
            // Stored back as a new array that includes the appended pairs.
            loc.transformPairs = list.ToArray();
        }

        /// <summary>
        /// The body comes from the CharacterModel, and display copies have none. FollowSkin may
        /// already start a clip through SelectFamily; PlayLoop below only crossfades when the clip
        /// differs from current, while LobbyPose restarts its clip.
        /// </summary>
        void Start()
        {
            var cm = GetComponent<CharacterModel>();
            body = cm ? cm.body : null;
            FollowSkin();
            if (isDisplay)
            {
                if (Anim[LobbyIntro]) LobbyPose(LobbyIntro);
                else PlayLoop(LobbyIdle, 1f);
            }
            else PlayLoop("nut0", 1f);
        }

        /// <summary>
        /// Air phase name and a count of fall-loop starts, both readable from outside.
        /// </summary>
        public string AirPhase { get { return air.ToString(); } }
        public int FallEntries;

        /// <summary>
        /// None leaves the clip to locomotion; Up and Up2 are the first and second jump rises, and
        /// Fall is the looping fall clip.
        /// </summary>
        enum AirSt { None, Up, Up2, Fall }
        AirSt air = AirSt.None;
        /// <summary>
        /// Lowest vertical speed seen while airborne; reset on the ground and compared with
        /// HardLandVy on landing.
        /// </summary>
        float airMin;
        /// <summary>
        /// Time until which the landing clip keeps the rig.
        /// </summary>
        float landUntil;
        /// <summary>
        /// Last frame's vertical speed, used to spot sudden upward steps, and the time the body
        /// left the ground.
        /// </summary>
        float prevVy, takeoffAt;
        /// <summary>
        /// Set by a second jump so the fall that follows uses dow1 when the rig has it.
        /// </summary>
        bool fall2;
        /// <summary>
        /// Starts true, so a body first seen airborne counts as lifting off.
        /// </summary>
        bool groundedBefore = true;

        /// <summary>
        /// The lobby intro plays once and then the idle loop takes over; LobbyYaw is the display
        /// pivot's fixed yaw in degrees.
        /// </summary>
        public static string LobbyIntro = "charsel10", LobbyIdle = "charsel11";
        public static float LobbyYaw = -12f;

        // Jump clips play frames UpStartF..UpEndF (30 fps) over UpTime seconds; dow0/dow1 are the fall loops.
        const string LandClip = "lan0";          // hard-landing clip, plays once
        /// <summary>
        /// The rise playback speed is (end − start) / 30 / time: (20 − 3) / 30 / 0.42 ≈ 1.35, so
        /// frames 3 to 20 take 0.42 s.
        /// </summary>
        public static float UpStartF = 3f, UpEndF = 20f, UpTime = 0.42f;
        public static float Up2StartF = 3f, Up2EndF = 20f, Up2Time = 0.4f;
        /// <summary>
        /// dow1 is used only after a second jump and only when the rig has that clip.
        /// </summary>
        string FallClip { get { return fall2 && Anim["dow1"] ? "dow1" : "dow0"; } }
        /// <summary>
        /// A jump is recognised above CrestVy + 2 = 4 m/s upward, falling below −CrestVy past the
        /// apex frame starts the fall, and a landing counts as hard when airMin went below −9 m/s.
        /// </summary>
        public static float FallBlend = 0.25f, WalkOffBlend = 0.2f, CrestVy = 2f, HardLandVy = -9f;

        // False when not in the air (caller runs its usual locomotion pick); true while a jump/fall/land
        // owns the clip this frame.
        bool AirStep(bool ground, Vector3 vel, float flat, bool jumpEdge)
        {
            float vy = vel.y;
            // The edges are found and groundedBefore updated before the jmp0 check, so grounding
            // stays tracked even on a rig without jump clips.
            bool landed = ground && !groundedBefore, liftedOff = !ground && groundedBefore;
            groundedBefore = ground;
            var up = Anim["jmp0"];
            // Without jmp0 no air handling runs and locomotion always picks the clip.
            if (!up) return false;

            if (!ground)
            {
                // Tracks the hardest downward speed of this airborne stretch.
                airMin = Mathf.Min(airMin, vy);
                // Our own clip stopped (something else owns the rig now): drop the phase.
                if ((air == AirSt.Up && current != "jmp0") || (air == AirSt.Up2 && current != "jmp1")
                    || (air == AirSt.Fall && current != FallClip)) air = AirSt.None;
                // The takeoff time and the second-jump flag reset on each lift-off.
                if (liftedOff) { takeoffAt = Time.time; fall2 = false; }
                // A jump is either a jump-serial change more than 0.15 s after lift-off, or upward
                // speed above 4 m/s on the lift-off frame or after a one-frame rise of more than 4
                // m/s; for example, vy going from −3 to 12 in one frame counts.
                bool jump = ground == false && ((jumpEdge && Time.time - takeoffAt > 0.15f)
                    || (vy > CrestVy + 2f && (liftedOff || vy - prevVy > 4f))); // sudden upward velocity step
                // A jump while already in an air phase, past the lift-off frame, plays jmp1 as the
                // second rise when the rig has it.
                if (jump && air != AirSt.None && !liftedOff && Anim["jmp1"]) // second jump in the air
                { fall2 = true; StartUp(Anim["jmp1"], Up2StartF, Up2EndF, Up2Time, AirSt.Up2); }
                else if (jump || (air == AirSt.None && vy > CrestVy + 2f)) StartUp(up, UpStartF, UpEndF, UpTime, AirSt.Up);
                else if (air == AirSt.None) StartFall(WalkOffBlend); // walked off a ledge
                else if ((air == AirSt.Up || air == AirSt.Up2))
                {
                    var a = Anim[current];
                    // Clip time at which the rise is over: 20 / 30 ≈ 0.67 s for Up; within 0.02 s
                    // of it the fall starts.
                    float endT = (air == AirSt.Up ? UpEndF : Up2EndF) / 30f;
                    if (a && a.time >= endT - 0.02f) StartFall(FallBlend); // rise played out
                    else if ((air == AirSt.Up || air == AirSt.Up2) && vy < -CrestVy
                        && a && a.time > (air == AirSt.Up ? UpStartF + 6f : Up2StartF + 5f) / 30f)
                        StartFall(FallBlend); // past the apex
                }
                prevVy = vy;
                // Airborne frames always keep the clip choice here.
                return true;
            }

            // Landing edge: after a fall faster than HardLandVy, lan0 plays once; with horizontal speed
            // the landing hold is cut short.
            prevVy = vy;
            // A hard landing needs an air phase and a fall faster than HardLandVy; for example,
            // airMin −12 against the default −9 plays it.
            if (landed && air != AirSt.None && airMin < HardLandVy
                && Anim[LandClip])
            {
                var ln = Anim[LandClip];
                ln.wrapMode = WrapMode.ClampForever; ln.speed = 1f;
                Anim.CrossFade(LandClip, 0.08f);
                ln.time = 3f / 45f;
                current = LandClip;
                // The landing hold lasts 0.1 s when moving faster than 1.5 m/s, otherwise 0.34 s.
                landUntil = Time.time + (flat > 1.5f ? 0.1f : 0.34f);
            }
            // Any grounded frame ends the air phase and resets airMin.
            if (landed || ground) { air = AirSt.None; airMin = 0f; }
            if (Time.time < landUntil && current == LandClip)
            {
                // If the body starts moving during the hold, what remains is cut to 0.1 s.
                if (flat > 1.5f && landUntil - Time.time > 0.1f) landUntil = Time.time + 0.1f;
                return true;
            }
            // Grounded with no landing hold, so the caller picks the locomotion clip.
            return false;
        }
        /// <summary>
        /// Plays frames f0 to f1 once over the given seconds, after which ClampForever holds the
        /// last pose; the start time is written after CrossFade. It sets current and the air phase
        /// so AirStep can tell the clip is still its own.
        /// </summary>
        void StartUp(AnimationState a, float f0, float f1, float time, AirSt st)
        {
            a.wrapMode = WrapMode.ClampForever; a.speed = (f1 - f0) / 30f / time;
            Anim.CrossFade(a.name, 0.08f); a.time = f0 / 30f;
            current = a.name; air = st;
        }
        /// <summary>
        /// Does nothing when the fall clip is missing, leaving the air phase unchanged; otherwise
        /// it loops the clip at normal speed and counts the entry.
        /// </summary>
        void StartFall(float blend)
        {
            var f = Anim[FallClip];
            if (!f) return;
            f.wrapMode = WrapMode.Loop; f.speed = 1f;
            Anim.CrossFade(FallClip, blend);
            current = FallClip; air = AirSt.Fall; FallEntries++;
        }

        /// <summary>
        /// A missing clip is ignored and current is kept. Speed is written on every call, but a
        /// crossfade happens only when the clip changes: 0.2 s into nut0, 0.3 s into the lobby
        /// idle, 0.14 s otherwise.
        /// </summary>
        void PlayLoop(string clip, float speed)
        {
            var a = Anim[clip];
            if (!a) return;
            a.speed = speed;
            if (current != clip) { Anim.CrossFade(clip, clip == "nut0" ? 0.2f : (clip == LobbyIdle ? 0.3f : 0.14f)); current = clip; }
        }

        // Plays the action's frame window startF..endF stretched over its duration.
        public void PlayAction(ActionPlay a)
        {
            // A missing clip logs a warning and leaves the current action running.
            var clip = Anim[a.clip];
            if (!clip) { Plugin.Log.LogWarning("SHIKAMARU_VISUAL missing clip " + a.clip); return; }
            a.started = Time.time;
            Action = a;
            clip.wrapMode = WrapMode.ClampForever;
            clip.time = a.startF / 30f;
            // For example, frames 10 to 40 over 0.5 s give (40 − 10) / 30 / 0.5 = 2; the 0.01 s
            // floor keeps a zero duration from dividing by zero.
            clip.speed = (a.endF - a.startF) / 30f / Mathf.Max(0.01f, a.duration);
            Anim.CrossFade(a.clip, 0.08f);
            current = a.clip;
            // The start time is set again after CrossFade.
            Anim[a.clip].time = a.startF / 30f;
        }

        public void EndAction(ActionPlay a)
        {
            // Ends only the action that is still current, so ending an earlier action does
            // nothing; clearing current makes the next locomotion clip crossfade in.
            if (Action == a) { Action = null; current = null; }
        }

        // A new gesture over one already applied snapshots the pose on screen and blends from it over crossFade.
        Vector3[] snapPos;
        Quaternion[] snapRot;
        /// <summary>
        /// snapLen starts at 0, which ApplyGesture reads as no snapshot blend.
        /// </summary>
        float snapFrom = -9f, snapLen;
        /// <summary>
        /// True only after ApplyGesture finished applying a gesture in the last LateUpdate.
        /// </summary>
        bool gestApplied;
        public void PlayGesture(Gesture g, float crossFade = 0.1f)
        {
            // When replacing a gesture that was applied last frame, the pose on screen is saved,
            // the snapshot blend lasts crossFade seconds, and the new gesture's own fade-in is set
            // to zero, so the transition comes from the snapshot alone.
            if (Gest != null && gestApplied && bones != null)
            {
                // The snapshot arrays are resized to the current bone count; ApplyGesture uses
                // them only while the lengths still match.
                if (snapPos == null || snapPos.Length != bones.Length) { snapPos = new Vector3[bones.Length]; snapRot = new Quaternion[bones.Length]; }
                for (int i = 0; i < bones.Length; i++) { snapPos[i] = bones[i].localPosition; snapRot[i] = bones[i].localRotation; }
                snapFrom = Time.time; snapLen = crossFade;
                g.fadeIn = 0f;
            }
            g.started = Time.time; Gest = g;
        }
        public void EndGesture(Gesture g, float fade = 0.12f)
        {
            // Only the current gesture is affected, and only ever shortened: its duration becomes
            // at most now + fade, over which it fades out.
            if (Gest == g) { g.duration = Mathf.Min(g.duration, g.Age + fade); g.fadeOut = fade; }
        }
        /// <summary>
        /// Plays the clip once from its start; lobbyPoseUntil marks its end so LateUpdate can hand
        /// over to the idle loop.
        /// </summary>
        public void LobbyPose(string clip)
        {
            var a = Anim[clip]; if (!a) return;
            a.wrapMode = WrapMode.ClampForever; a.speed = 1f;
            Anim.CrossFade(clip, 0.1f); a.time = 0f; current = clip;
            lobbyPoseUntil = Time.time + a.length;
        }
        // Remote-motion grounding when available, else the local CharacterMotor's.
        public bool Grounded { get { return body && Motion ? Motion.Grounded : (body && body.characterMotor && body.characterMotor.isGrounded); } }
        /// <summary>
        /// Starts at 0, so in the lobby any clip other than the intro or the idle gives way to the
        /// idle at once.
        /// </summary>
        float lobbyPoseUntil;
        Quaternion presRot;
        /// <summary>
        /// presRot is the smoothed pivot rotation; presRotSet seeds it from the pivot's own
        /// rotation on the first body frame.
        /// </summary>
        bool presRotSet;
        // QA-only: when non-null, LateUpdate samples this clip at QaFrame after its normal logic.
        [NonSerialized] public string QaClip;
        /// <summary>
        /// Negative by default and read only while QaClip is set.
        /// </summary>
        [NonSerialized] public float QaFrame = -1f;

        /// <summary>
        /// The order each frame is: skin check, then the lobby branch or the death check, pivot
        /// rotation and position, clip choice, an optional QA sample, and finally run calming, air
        /// levelling and the gesture overlay. Each pass edits the pose the previous one left, so
        /// reordering them changes what the gesture blends from.
        /// </summary>
        void LateUpdate()
        {
            if (Dying) return;
            FollowSkin();            // game panels may assign a skin after Start
            if (isDisplay || !body)
            {
                // Lobby: the intro clip hands over to the idle loop near its end.
                if (current == LobbyIntro && Time.time > lobbyPoseUntil - 0.12f) PlayLoop(LobbyIdle, 1f);
                else if (current != LobbyIntro && current != LobbyIdle && Time.time > lobbyPoseUntil) PlayLoop(LobbyIdle, 1f);
                // The display pivot's yaw is rewritten every frame.
                if (isDisplay && Presentation) Presentation.localRotation = Quaternion.Euler(0f, LobbyYaw, 0f);
                return;
            }
            // Once the body is dead, this component stops for good.
            if (!body.healthComponent.alive) { Dying = true; return; }
            // Target is the action's yaw offset, or zero; it is turned toward at up to 900° per
            // second, which is 15° per frame at 60 fps.
            float want = Action != null ? Action.yaw : 0f;
            // Turn toward the action's yaw offset at up to 900 °/s.
            yawNow = Mathf.MoveTowardsAngle(yawNow, want, Time.deltaTime * 900f);
            // Falls back to the body object's rotation when it has no CharacterDirection.
            var fwd = body.characterDirection ? Util.QuaternionSafeLookRotation(body.characterDirection.forward) : body.gameObject.transform.rotation;

            // WallRun is looked up until found and then kept.
            if (!wall) wall = body.GetComponent<WallRun>();
            bool run = wall && wall.ViewRunning;
            wallBlend = Mathf.MoveTowards(wallBlend, run ? 1f : 0f, Time.deltaTime * 8f);
            if (run)
            {
                // Forward runs along the travel direction with the wall normal as up, so the
                // figure stands out from the wall.
                wallRot = Quaternion.LookRotation(wall.ViewTravel, wall.ViewNormal);
                var n = wall.ViewNormal; var cp = body.corePosition;
                // Smoothed signed distance of the core off the wall plane.
                wallDist = !wallDistKnown ? Vector3.Dot(cp - wall.ViewContact, n) : Mathf.Lerp(wallDist, Vector3.Dot(cp - wall.ViewContact, n), 1f - Mathf.Exp(-Time.deltaTime * 20f));
                wallDistKnown = true;
                // cp − n · wallDist puts the point on the wall plane, and adding 0.06 along the
                // normal leaves it just off the wall.
                wallPos = cp - n * wallDist + n * 0.06f;
            }
            else wallDistKnown = false;
            // Off the wall, the target is the body's facing plus the yaw offset.
            var target = run ? wallRot : fwd * Quaternion.AngleAxis(yawNow, Vector3.up);
            if (!presRotSet) { presRot = Presentation.rotation; presRotSet = true; }
            // Exponential smoothing that does not depend on frame rate: at 60 fps with rate 20,
            // each frame closes 1 − e^(−1/3) ≈ 28% of the gap.
            presRot = Quaternion.Slerp(presRot, target, 1f - Mathf.Exp(-Time.deltaTime * (run ? 18f : 20f)));
            Presentation.rotation = presRot;
            // Keep the presentation's feet at the body's foot position.
            var parent = body.modelLocator ? body.modelLocator.modelParentTransform : null;
            // The pivot keeps the feet's offset from the model parent, applied from this model's
            // position, or sits at the feet when there is no parent.
            Presentation.position = parent ? transform.position + (body.footPosition - parent.position) : body.footPosition;
            if (wallBlend > 0f)
                Presentation.position = Vector3.Lerp(Presentation.position, wallPos, wallBlend * wallBlend * (3f - 2f * wallBlend));

            bool jumpEdge = false;
            // A change in the helper's jump serial marks one jump edge, consumed here.
            if (Motion != null && Motion.JumpSerial != seenJumpSerial) { seenJumpSerial = Motion.JumpSerial; jumpEdge = true; }
            // An action that does not hold its end is dropped once its duration has passed.
            if (Action != null && !Action.holdEnd && Action.Age >= Action.duration) Action = null;
            // A held action past its duration sways between loopA and loopB frames over loopPeriod.
            if (Action != null && Action.loopPeriod > 0f && Action.Age >= Action.duration && current == Action.clip)
            {
                // Speed zero freezes playback, so the time set below is what is shown.
                var ha = Anim[Action.clip];
                // For example, with loopA 10, loopB 14 and loopPeriod 2, the cosine ease gives
                // frame 10 at the end of the duration, frame 14 one second later and frame 10
                // again after two.
                float ht = (Action.Age - Action.duration) / Action.loopPeriod;
                if (ha) { ha.speed = 0f; ha.time = Mathf.Lerp(Action.loopA, Action.loopB, 0.5f - 0.5f * Mathf.Cos(ht * Mathf.PI * 2f)) / 30f; }
            }
            // These flags choose which of the run-calming and air-levelling passes eases in this
            // frame.
            bool runSmooth = false, airSmooth = false;
            if (Action == null)
            {
                // Velocity comes only from the remote-motion helper; without one it is zero and
                // the idle loop plays.
                var mv = Motion != null ? Motion.Velocity : Vector3.zero;
                var flat = new Vector2(mv.x, mv.z).magnitude;
                if (run)
                {
                    air = AirSt.None; groundedBefore = true; // leaving a wall run is not a landing
                    // Standing on the wall plays the idle loop. Otherwise run1 plays at the speed
                    // along the wall divided by RunRef, for example 9 / 7.6 ≈ 1.18, clamped to
                    // 0.6–1.7.
                    if (wall.ViewStanding) PlayLoop("nut0", 1f);
                    else { runSmooth = true; PlayLoop("run1", Mathf.Clamp(Vector3.ProjectOnPlane(mv, wall.ViewNormal).magnitude / RunRef, 0.6f, 1.7f)); }
                }
                else if (AirStep(Grounded, mv, flat, jumpEdge)) { airSmooth = !Grounded; }
                else if (flat > WalkBelow || (flat > 1f && !Anim["wlk0"]))
                {
                    // For example, 7 m/s of flat speed gives 7 / 7.6 ≈ 0.92, clamped to
                    // RunMin–RunMax.
                    runSmooth = true; PlayLoop("run1", Mathf.Clamp(flat / RunRef, RunMin, RunMax));
                }
                else if (flat > 0.6f) PlayLoop("wlk0", Mathf.Clamp(flat / WalkRef, 0.8f, WalkMax));
                else PlayLoop("nut0", 1f);
            }
            // While a QA clip is set, it is sampled over the rig with the rig root restored, and
            // the post passes are skipped.
            if (QaClip != null)
            {
                var qc = Anim.GetClip(QaClip);
                if (qc)
                {
                    var posA = Rig.localPosition; var rotA = Rig.localRotation;
                    qc.SampleAnimation(Rig.gameObject, QaFrame / 30f);
                    Rig.localPosition = posA; Rig.localRotation = rotA;
                }
                return;
            }
            // The weights move at 7 per second, so a pass takes about 0.14 s to come fully in or
            // out.
            runW = Mathf.MoveTowards(runW, runSmooth ? 1f : 0f, Time.deltaTime * 7f);
            airW = Mathf.MoveTowards(airW, airSmooth ? 1f : 0f, Time.deltaTime * 7f);
            // ApplyGesture caches the pose after these two passes, so a gesture blends from the
            // calmed, levelled pose.
            RunCalm(runW);
            UprightAir(airW);
            ApplyGesture();
        }

        // run1's sway is partly removed relative to presentation up: the pelvis keeps part of its bob and
        // wag, spine1 and head a fraction of theirs, and the thighs keep their rotation so the stride is unchanged.
        float runW;      // eased weight of the run calming pass
        /// <summary>
        /// Family the run-mean seed belongs to; -1 forces the first seed.
        /// </summary>
        int cSeedFamily = -1;
        bool cSeeded;
        /// <summary>
        /// run1 plays at flat speed / RunRef and wlk0 at flat speed / WalkRef, each clamped by its
        /// min and max.
        /// </summary>
        public static float RunRef = 7.6f, RunMin = 0.6f, RunMax = 1.75f;
        public static float WalkRef = 1.15f, WalkMax = 2.2f;
        public static float WalkBelow = 2.4f; // flat speed above which run1 replaces wlk0
        /// <summary>
        /// Fractions of the pelvis bob, the pelvis and spine1 wag, and the head motion that RunCalm
        /// keeps.
        /// </summary>
        public static float BounceKeep = 0.45f, WagKeep = 0.35f, HeadKeep = 0.12f;
        // Mean run1 pelvis height and pelvis/spine1/head rotations relative to the presentation.
        float cSeedH;
        Quaternion cSeedQ, cSeedQ1, cSeedHead;
        public static float AirUprightK = 1f; // fraction of the air levelling; 0 is an exact no-op
        /// <summary>
        /// Samples run1 at 14 even times over its length, holding the rig root in place each time,
        /// and averages the pelvis height and the pelvis, spine1 and head rotations in presentation
        /// space; afterwards every bone is restored. cSeedFamily is set first, so when run1 or a
        /// bone is missing the seed is not retried until the family changes.
        /// </summary>
        void SeedRunMean()
        {
            cSeedFamily = Family;
            cSeeded = false;
            var clip = Anim ? Anim.GetClip("run1") : null;
            var pel = Bone("pelvis"); var mid = Bone("spine1"); var hd = Bone("head");
            if (!clip || !pel || !mid || !hd) return;
            // Sampling overwrites the bones, so the current pose is saved first.
            var posA = new Vector3[bones.Length]; var rotA = new Quaternion[bones.Length];
            for (int i = 0; i < bones.Length; i++) { posA[i] = bones[i].localPosition; rotA[i] = bones[i].localRotation; }
            var rp = Rig.localPosition; var rr = Rig.localRotation;
            var qp = new List<Quaternion>(); var qs = new List<Quaternion>(); var q2 = new List<Quaternion>();
            float h = 0f;
            var inv = Quaternion.Inverse(Presentation.rotation);
            const int N = 14;
            for (int i = 0; i < N; i++)
            {
                clip.SampleAnimation(Rig.gameObject, clip.length * i / N);
                Rig.localPosition = rp; Rig.localRotation = rr;
                // Dividing each sample by N makes the sum the mean height.
                h += Presentation.InverseTransformPoint(pel.position).y / N;
                qp.Add(inv * pel.rotation);
                qs.Add(inv * mid.rotation);
                q2.Add(inv * hd.rotation);
            }
            cSeedH = h; cSeedQ = QMean(qp); cSeedQ1 = QMean(qs); cSeedHead = QMean(q2);
            cSeeded = true;
            for (int i = 0; i < bones.Length; i++) { bones[i].localPosition = posA[i]; bones[i].localRotation = rotA[i]; }
        }
        /// <summary>
        /// Running average by slerp: the sample at position i gets weight 1/(i + 1), so the second
        /// counts half and the third a third, giving an equal-weight mean for nearby rotations.
        /// Each sample is flipped into the same hemisphere as the running result first. The list
        /// must not be empty.
        /// </summary>
        static Quaternion QMean(List<Quaternion> qs)
        {
            var r = qs[0];
            for (int i = 1; i < qs.Count; i++)
            {
                var q = qs[i];
                if (Quaternion.Dot(r, q) < 0f) q = new Quaternion(-q.x, -q.y, -q.z, -q.w);
                r = Quaternion.Slerp(r, q, 1f / (i + 1));
            }
            return r;
        }
        /// <summary>
        /// Skips below weight 0.01 and while no seed exists. The thighs' world rotations are saved
        /// first and put back after the pelvis and spine1 move, so the stride is untouched.
        /// </summary>
        void RunCalm(float w)
        {
            if (w <= 0.01f || !Presentation) return;
            if (cSeedFamily != Family) SeedRunMean();
            if (!cSeeded) return;
            var pel = Bone("pelvis"); var mid = Bone("spine1"); var hd = Bone("head");
            var tl = Bone("l thigh"); var tr = Bone("r thigh");
            if (!pel || !mid || !hd || !tl || !tr) return;
            var fL = tl.rotation; var fR = tr.rotation;
            // pelvis, with its vertical bob reduced in the presentation frame of reference
            var presP = Presentation.InverseTransformPoint(pel.position);
            var pr = Presentation.rotation;
            // Lowers the pelvis by the part of its height above the mean that is not kept: at 0.1
            // above with BounceKeep 0.45 and w 1, it moves down 0.055.
            pel.position -= Presentation.up * ((presP.y - cSeedH) * (1f - BounceKeep) * w);
            var qPel = Quaternion.Inverse(pr) * pel.rotation;
            // The inner slerp keeps WagKeep of the pelvis's deviation from its mean rotation; the
            // outer slerp fades that correction in by w.
            pel.rotation = pr * Quaternion.Slerp(qPel, Quaternion.Slerp(cSeedQ, qPel, WagKeep), w);
            var q = Quaternion.Inverse(pr) * mid.rotation;
            mid.rotation = pr * Quaternion.Slerp(q, Quaternion.Slerp(cSeedQ1, q, WagKeep), w);
            tl.rotation = fL; tr.rotation = fR;
            var q2 = Quaternion.Inverse(pr) * hd.rotation;
            // The head keeps only HeadKeep of its deviation.
            hd.rotation = pr * Quaternion.Slerp(q2, Quaternion.Slerp(cSeedHead, q2, HeadKeep), w);
        }
        float airW;
        // Steady: SteadyRoll of the spine's roll is removed, pitch past SteadyPitchMax is cut to SteadyPitchKeep,
        // and the spine is shifted back under the head by SteadyShift.
        public static float SteadyRoll = 0.8f, SteadyPitchMax = 24f, SteadyPitchKeep = 0.35f, SteadyShift = 0.75f;
        /// <summary>
        /// Per-second rates at which legWeight rises and falls.
        /// </summary>
        public static float LegsIn = 14f, LegsOut = 7f;
        /// <summary>
        /// Seconds of remaining play a committed gesture is cut to once the body moves.
        /// </summary>
        public static float TailYield = 0.14f;
        /// <summary>
        /// When on, lower-body bones never take the full upper weight, and the spine gets the extra
        /// correction in ApplyGesture.
        /// </summary>
        public static bool AttackSpineFix = true;
        /// <summary>
        /// Straightens spine and spine1 against the pivot axes by weight k. Lv measures where each
        /// bone points toward its child: roll in the plane across the forward axis is reduced by
        /// SteadyRoll and ignored beyond 110°, and pitch past SteadyPitchMax keeps SteadyPitchKeep
        /// of the excess and is ignored past 150°. For example, 40° of pitch at k 1 has a 16°
        /// excess, cut by 10.4° to leave 29.6°. The head rotation is then half restored and the
        /// spine shifted sideways.
        /// </summary>
        void Steady(float k)
        {
            if (k <= 0.001f || !Presentation) return;
            var b0 = Bone("spine"); var b1 = Bone("spine1"); var h = Bone("head");
            var thL = Bone("l thigh"); var thR = Bone("r thigh"); var pel = Bone("pelvis");
            if (!b0 || !b1 || !h || !thL || !thR || !pel) return;
            // R is the pivot's right axis, up crossed with forward.
            var F = Presentation.forward; var U = Presentation.up; var R = Vector3.Cross(U, F);
            void Lv(Transform b, Transform tip)
            {
                var dx = Vector3.ProjectOnPlane(tip.position - b.position, F);
                if (dx.sqrMagnitude > 1e-6f) { float ang = Vector3.SignedAngle(dx, U, F); if (Mathf.Abs(ang) < 110f) b.rotation = Quaternion.AngleAxis(ang * SteadyRoll * k, F) * b.rotation; }
                var dr = Vector3.ProjectOnPlane(tip.position - b.position, R);
                if (dr.sqrMagnitude > 1e-6f) { float ang = Vector3.SignedAngle(U, dr, R); float over = Mathf.Max(0f, ang - SteadyPitchMax); if (over > 0f && ang < 150f) b.rotation = Quaternion.AngleAxis(-over * (1f - SteadyPitchKeep) * k, R) * b.rotation; }
            }
            // Thigh poses are saved before the spine edits move them.
            var posL = thL.position; var posR = thR.position; var rotL = thL.rotation; var rotR = thR.rotation;
            var qH = h.rotation;
            Lv(b0, b1);
            Lv(b1, h);
            h.rotation = Quaternion.Slerp(h.rotation, qH, 0.5f * k);
            // The sideways shift opposes the head's offset along R: a 0.1 head offset with
            // SteadyShift 0.75 and k 1 moves the spine 0.075 back.
            var shift = -R * (Vector3.Dot(h.position - Presentation.position, R) * SteadyShift * k);
            b0.position += shift;
            // Thighs follow the shift only as far as the gesture owns the legs.
            thL.SetPositionAndRotation(Vector3.Lerp(posL, posL + shift, legWeight), rotL);
            thR.SetPositionAndRotation(Vector3.Lerp(posR, posR + shift, legWeight), rotR);
        }
        /// <summary>
        /// Levels roll while airborne, by AirUprightK times w. Level turns a joint about the
        /// forward axis until its child direction is upright, and skips beyond 60°. LevelPair turns
        /// a joint until the line from its left to its right bone lies along the right axis,
        /// clamped to 70°.
        /// </summary>
        void UprightAir(float w)
        {
            if (AirUprightK <= 0f || w <= 0.01f || !Presentation) return;
            var b0 = Bone("spine"); var b1 = Bone("spine1"); var hd = Bone("head");
            var tl = Bone("l thigh"); var tr = Bone("r thigh"); var pel = Bone("pelvis");
            if (!b0 || !b1 || !hd || !tl || !tr || !pel) return;
            var F = Presentation.forward; var U = Presentation.up; var R = Vector3.Cross(U, F);
            void Level(Transform j, Vector3 tip)
            {
                var d = Vector3.ProjectOnPlane(tip - j.position, F);
                if (d.sqrMagnitude < 1e-6f) return;
                float a = Vector3.SignedAngle(d, U, F);
                if (Mathf.Abs(a) > 60f) return;
                j.rotation = Quaternion.AngleAxis(a * AirUprightK * w, F) * j.rotation;
            }
            void LevelPair(Transform j, Transform l, Transform r)
            {
                if (!l || !r) return;
                var d = Vector3.ProjectOnPlane(r.position - l.position, F);
                if (d.sqrMagnitude < 1e-6f) return;
                float a = Vector3.SignedAngle(d, R, F);
                j.rotation = Quaternion.AngleAxis(Mathf.Clamp(a, -70f, 70f) * AirUprightK * w, F) * j.rotation;
            }
            // Roll is levelled bottom-up; the thighs keep their rotation.
            var qL = tl.rotation; var qR = tr.rotation;
            LevelPair(pel, tl, tr);   // pelvis: level the line between the thighs
            Level(b0, b1.position);   // spine toward spine1
            // A missing upper-arm bone makes this pair step do nothing.
            LevelPair(b1, Bone("l upperarm"), Bone("r upperarm")); // level the line between the upper arms
            Level(b1, hd.position);
            tl.rotation = qL; tr.rotation = qR;
        }

        /// <summary>
        /// Parallel to bones: the thigh subtrees, used by the AttackSpineFix weighting and by
        /// Plant.
        /// </summary>
        bool[] legs;
        /// <summary>
        /// Eased weight of the planted-feet pass.
        /// </summary>
        float plantW;
        /// <summary>
        /// Overlays the current gesture unless an action owns the rig. It expires the gesture,
        /// computes its fade weight, saves the base pose, samples the gesture clip at its frame
        /// over the rig, and blends each bone back toward the base by the share of the gesture it
        /// takes. The spine and thigh correction, Steady, Plant, the post callback and the snapshot
        /// crossfade then run in that order. gestApplied ends true only after a full pass.
        /// </summary>
        void ApplyGesture()
        {
            gestApplied = false;
            var g = Gest;
            if (g == null || Action != null) return;
            float age = g.Age;
            // Expired gestures, and gestures whose clip is missing, are dropped.
            if (age >= g.duration) { Gest = null; return; }
            var clip = Anim.GetClip(g.clip);
            if (!clip) { Gest = null; return; }

            bool grounded = Grounded;
            float speed2 = body && Motion != null ? new Vector2(Motion.Velocity.x, Motion.Velocity.z).sqrMagnitude : 0f;
            // A committed gesture past its play point is cut to a short tail once the body is moving.
            if (g.commit && age > g.Play && speed2 > 4f && g.duration - age > TailYield)
            { g.duration = age + TailYield; g.fadeOut = TailYield; }
            // The fade-in ramp raised to fadePow, times the fade-out ramp: with fadeIn 0.06 at age
            // 0.03 the first is 0.5, and with duration 1 and fadeOut 0.12 at age 0.94 the second
            // is 0.5.
            float smooth = Mathf.Pow(Mathf.Clamp01(age / Mathf.Max(0.0001f, g.fadeIn)), g.fadePow) * Mathf.Clamp01((g.duration - age) / Mathf.Max(0.0001f, g.fadeOut));
            // Standing means grounded and below about 1.1 m/s, the square root of 1.2.
            bool standing = grounded && speed2 < 1.2f;
            // && binds tighter than ||, so the legs join for a committed gesture on the ground,
            // when standing still with fullBodyWhenStill, or inside the legsFrom–legsUntil window
            // unless airLegs is set and the body is grounded.
            bool legsIn = g.commit && grounded || (g.fullBodyWhenStill && standing)
                || (age >= g.legsFrom && age < g.legsUntil && !(g.airLegs && grounded));
            // At LegsIn 14 the legs come in over about 0.07 s; at LegsOut 7 they leave over about
            // 0.14 s.
            legWeight = Mathf.MoveTowards(legWeight, legsIn ? 1 : 0, Time.deltaTime * (legsIn ? LegsIn : LegsOut));
            for (int i = 0; i < bones.Length; i++) { cachePos[i] = bones[i].localPosition; cacheRot[i] = bones[i].localRotation; }
            var trS = Bone("spine"); var thL = Bone("l thigh"); var thR = Bone("r thigh");
            bool guard = trS && thL && thR;
            // Thigh world poses before the sample, used for blending back by legWeight.
            var pL = guard ? thL.position : Vector3.zero; var pR = guard ? thR.position : Vector3.zero;
            var qL = guard ? thL.rotation : Quaternion.identity; var qR = guard ? thR.rotation : Quaternion.identity;
            var posA = Rig.localPosition; var rotA = Rig.localRotation;
            // The gesture clip is sampled over the whole rig, and the rig root's local transform
            // is put back.
            clip.SampleAnimation(Rig.gameObject, g.Frame / 30f);
            Rig.localPosition = posA; Rig.localRotation = rotA;
            // The gesture's spine rotation relative to the rig.
            var yaw = guard ? Quaternion.Inverse(Rig.rotation) * trS.rotation : Quaternion.identity;

            // The rig root is never blended.
            for (int i = 0; i < bones.Length; i++) if (bones[i] != Rig)
            {
                // Upper bones take the full fade weight, except lower-body bones when
                // AttackSpineFix is on; all other bones are scaled by legWeight. At 0.999 or more
                // the sampled pose is left as is.
                float k = (upper[i] && !(AttackSpineFix && legs[i])) ? smooth : smooth * legWeight;
                if (k >= 0.999f) continue;
                bones[i].localPosition = Vector3.Lerp(cachePos[i], bones[i].localPosition, k);
                bones[i].localRotation = Quaternion.Slerp(cacheRot[i], bones[i].localRotation, k);
            }
            if (guard && AttackSpineFix)
            {
                // With the legs not owned, the spine is turned further toward the sampled
                // rig-relative spine rotation, by smooth times (1 − legWeight).
                float sp = smooth * (1f - legWeight);
                if (sp > 0.001f) trS.rotation = Quaternion.Slerp(trS.rotation, Rig.rotation * yaw, sp);
                float wt = legWeight;
                // Thighs blend from their pre-sample world pose by legWeight, so at weight 0 they
                // stay where the base animation put them.
                thL.SetPositionAndRotation(Vector3.Lerp(pL, thL.position, wt), Quaternion.Slerp(qL, thL.rotation, wt));
                thR.SetPositionAndRotation(Vector3.Lerp(pR, thR.position, wt), Quaternion.Slerp(qR, thR.rotation, wt));
            }
            if (g.steady > 0f) Steady(g.steady * smooth);
            // The plant weight aims at 1 only while the gesture asks for it, the body is standing
            // and the base clip is nut0; it moves at 14 per second while plant and standing both
            // hold, and at 8 otherwise.
            plantW = Mathf.MoveTowards(plantW, g.plant && standing && current == "nut0" ? 1f : 0f, Time.deltaTime * (g.plant && standing ? 14f : 8f));
            if (plantW > 0f && guard) Plant(plantW * smooth, thL, thR);
            // A post callback that throws is logged once and removed.
            if (g.post != null) try { g.post(this, smooth); } catch (Exception e) { Plugin.Log.LogWarning("SHIKAMARU_VISUAL post " + e.Message); g.post = null; }
            // Fraction of the snapshot crossfade elapsed; snapLen 0 reads as finished.
            float fade = snapLen > 0f ? (Time.time - snapFrom) / snapLen : 1f;
            if (fade < 1f && snapPos != null && snapPos.Length == bones.Length)
            {
                // s falls from 1 to 0 along a smoothstep; at fade 0.5 the pose is half snapshot.
                float s = 1f - fade * fade * (3f - 2f * fade);
                for (int i = 0; i < bones.Length; i++) if (bones[i] != Rig)
                { bones[i].localPosition = Vector3.Lerp(bones[i].localPosition, snapPos[i], s); bones[i].localRotation = Quaternion.Slerp(bones[i].localRotation, snapRot[i], s); }
            }
            gestApplied = true;
        }
        // Standing still: ease thighs and legs toward the nut0 pose whose higher foot is lowest.
        int plantFamily = -1;
        /// <summary>
        /// Thigh positions and rotations of the plant pose in pivot space; plL holds every bone's
        /// local rotation at that sample.
        /// </summary>
        Vector3[] plP = new Vector3[2];
        Quaternion[] plR = new Quaternion[2];
        Quaternion[] plL;
        /// <summary>
        /// Once per family, samples nut0 at 36 times and keeps the sample whose higher foot is
        /// lowest in the pivot's frame. It saves that sample's thigh poses in pivot space and every
        /// bone's local rotation, then restores the live pose. Each call then pulls the thighs
        /// toward the saved pose and the other leg bones toward their saved rotations by k. Without
        /// nut0 or the foot bones nothing happens until the family changes.
        /// </summary>
        void Plant(float k, Transform tl, Transform tr)
        {
            if (plantFamily != Family)
            {
                plantFamily = Family;
                plL = null;
                var clip = Anim ? Anim.GetClip("nut0") : null;
                var ltf = Bone("l foot"); var rtf = Bone("r foot");
                if (!clip || !ltf || !rtf) return;
                var posA = new Vector3[bones.Length]; var rotA = new Quaternion[bones.Length];
                for (int i = 0; i < bones.Length; i++) { posA[i] = bones[i].localPosition; rotA[i] = bones[i].localRotation; }
                var rp = Rig.localPosition; var rr = Rig.localRotation;
                const int N = 36;
                float best = 1e9f;
                for (int i = 0; i < N; i++)
                {
                    clip.SampleAnimation(Rig.gameObject, clip.length * i / N);
                    Rig.localPosition = rp; Rig.localRotation = rr;
                    float f = Mathf.Max(Presentation.InverseTransformPoint(ltf.position).y,
                                        Presentation.InverseTransformPoint(rtf.position).y);
                    // A sample must be more than 1 mm lower to replace the best, so near-ties keep
                    // the earlier one.
                    if (f > best - 1e-3f) continue;
                    best = f;
                    var q = Quaternion.Inverse(Presentation.rotation);
                    plP[0] = Presentation.InverseTransformPoint(tl.position); plP[1] = Presentation.InverseTransformPoint(tr.position);
                    plR[0] = q * tl.rotation; plR[1] = q * tr.rotation;
                    plL = new Quaternion[bones.Length];
                    for (int j = 0; j < bones.Length; j++) plL[j] = bones[j].localRotation;
                }
                for (int i = 0; i < bones.Length; i++) { bones[i].localPosition = posA[i]; bones[i].localRotation = rotA[i]; }
                Rig.localPosition = rp; Rig.localRotation = rr;
            }
            if (plL == null) return;
            tl.SetPositionAndRotation(Vector3.Lerp(tl.position, Presentation.TransformPoint(plP[0]), k), Quaternion.Slerp(tl.rotation, Presentation.rotation * plR[0], k));
            tr.SetPositionAndRotation(Vector3.Lerp(tr.position, Presentation.TransformPoint(plP[1]), k), Quaternion.Slerp(tr.rotation, Presentation.rotation * plR[1], k));
            for (int i = 0; i < bones.Length; i++)
                if (legs[i] && bones[i] != tl && bones[i] != tr)
                    bones[i].localRotation = Quaternion.Slerp(bones[i].localRotation, plL[i], k);
        }

        /// <summary>
        /// Returns the world position of spine1, else the body's core, else one unit above this
        /// object.
        /// </summary>
        public Vector3 Chest()
        {
            var s1 = Bone("spine1");
            if (!s1) return body ? body.corePosition : transform.position + Vector3.up;
            return s1.position;
        }
    }
}
