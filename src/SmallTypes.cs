using System;
using System.Collections.Generic;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Rendering;

namespace ShikamaruMod
{
    /// <summary>
    /// The voice language as a loadout slot: a GenericSkill on the body whose family holds a
    /// Japanese variant (first, the default) and an English one. The chosen variant picks the
    /// V_ or VE_ voice events.
    /// </summary>
    public static class VoiceLoadout
    {
        // Values are the variant indices in the family.
        public enum Lang { Japanese = 0, English = 1 }

        private static SkillFamily family;
        private static SkillDef english;

        public static void Register(GameObject body, string tokenPrefix, Sprite jp, Sprite en,
            Action<SkillFamily> addFamily, Action<SkillDef> addSkill)
        {
            SkillDef japanese = Variant(tokenPrefix, "JP", "Japanese Voice", "Speaks with the original Japanese voice.", jp);
            english = Variant(tokenPrefix, "EN", "English Voice", "Speaks with the English voice.", en);
            addSkill(japanese);
            addSkill(english);

            // Built the way SkillSetup.Assign builds the skill families.
            family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = "ShikamaruFamilyVoice";
            family.variants = new[]
            {
                new SkillFamily.Variant { skillDef = japanese, viewableNode = new ViewablesCatalog.Node(japanese.skillName, false) },
                new SkillFamily.Variant { skillDef = english, viewableNode = new ViewablesCatalog.Node(english.skillName, false) }
            };
            var slot = body.AddComponent<GenericSkill>();
            slot.skillName = "Voice";
            typeof(GenericSkill).GetField("_skillFamily", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(slot, family);
            addFamily(family);
        }

        // A variant that never runs: it only marks the choice, so it idles on its own machine
        // without cost or cooldown.
        private static SkillDef Variant(string prefix, string code, string title, string description, Sprite icon)
        {
            var d = ScriptableObject.CreateInstance<SkillDef>();
            d.name = d.skillName = prefix + "_VOICE_" + code;
            d.skillNameToken = d.skillName;
            d.skillDescriptionToken = d.skillName + "_DESC";
            d.icon = icon;
            d.activationState = new SerializableEntityStateType(typeof(Idle));
            d.activationStateMachineName = "Weapon";
            d.baseRechargeInterval = 0f;
            d.baseMaxStock = 1;
            d.requiredStock = 0;
            d.stockToConsume = 0;
            d.isCombatSkill = false;
            d.cancelSprintingOnActivation = false;
            LanguageAPI.Add(d.skillNameToken, title);
            LanguageAPI.Add(d.skillDescriptionToken, description);
            return d;
        }

        // The language the body's voice slot holds; Japanese when it has none.
        public static Lang Get(CharacterBody body)
        {
            if (!body || !english) return Lang.Japanese;
            foreach (var s in body.GetComponents<GenericSkill>())
                if (s.skillFamily == family) return s.skillDef == english ? Lang.English : Lang.Japanese;
            return Lang.Japanese;
        }

        // The language chosen in a loadout for the body: the voice slot's variant index.
        public static Lang Get(Loadout loadout, BodyIndex bodyIndex)
        {
            if (loadout == null || !family) return Lang.Japanese;
            GameObject prefab = BodyCatalog.GetBodyPrefab(bodyIndex);
            if (!prefab) return Lang.Japanese;
            // The loadout numbers a body's skill slots in the order of its GenericSkills.
            GenericSkill[] slots = prefab.GetComponents<GenericSkill>();
            for (int i = 0; i < slots.Length; i++)
                if (slots[i].skillFamily == family)
                    return loadout.bodyLoadoutManager.GetSkillVariant(bodyIndex, i) == 1u ? Lang.English : Lang.Japanese;
            return Lang.Japanese;
        }
    }

    // What casts the shade at a point. Values above 0 are all shade.
    public enum ShadeKind { None = 0, Sun, Ambient, Zone }

    // One enemy for Shadow Sewing: its object, where the cords aim, its size, and whether it is
    // held by Shadow Possession.
    public struct SewTarget
    {
        public GameObject go;
        public Vector3 p;
        public float r;
        public bool held;
    }

    // Flags of one Sewing packet: First marks the first packet of a cast (sound and opening
    // burst), Holding that one of its targets is possessed. Sent as a byte.
    [Flags]
    public enum SewMode : byte { First = 1, Holding = 2 }

    /// <summary>
    /// Ink outlines for skinned meshes: a copy of the mesh pushed out along its normals with its
    /// triangles turned inside out, drawn in ink on the same bones. Only the shell's far side
    /// draws, so it shows as a rim around the mesh's silhouette.
    /// </summary>
    public static class HullOutline
    {
        // Shell thickness for the face meshes, in the mesh's own units (metres in the model pack:
        // the face is about 0.2 wide), so 2.5 mm.
        public static float FaceWidth = 0.0025f;

        private const string Suffix = " outline";
        private static readonly Dictionary<Mesh, Dictionary<float, Mesh>> shells = new Dictionary<Mesh, Dictionary<float, Mesh>>();
        private static Material mat;

        private static Material Mat
        {
            get
            {
                if (!mat)
                {
                    mat = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"))
                    {
                        name = "ShikamaruOutline",
                        color = new Color(0.02f, 0.018f, 0.03f)
                    };
                    // Back faces culled: with the turned triangles that hides the near side.
                    mat.SetInt("_Cull", (int)CullMode.Back);
                    mat.SetFloat("_SpecularStrength", 0f);
                }
                return mat;
            }
        }

        /// <summary>
        /// Gives every skinned mesh under rig whose name holds meshNamePart (inactive ones
        /// included) an outline shell as a child, once. The shell shares the mesh's bones, so it
        /// follows the pose, and its object's active state follows the mesh's.
        /// </summary>
        public static void Add(GameObject rig, string meshNamePart, float width)
        {
            if (!rig) return;
            foreach (var smr in rig.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (!smr.sharedMesh || !smr.name.Contains(meshNamePart) || smr.name.EndsWith(Suffix)) continue;
                if (smr.transform.Find(smr.name + Suffix)) continue;
                var go = new GameObject(smr.name + Suffix);
                go.transform.SetParent(smr.transform, false);
                var shell = go.AddComponent<SkinnedMeshRenderer>();
                shell.sharedMesh = Shell(smr.sharedMesh, width);
                shell.bones = smr.bones;
                shell.rootBone = smr.rootBone;
                shell.updateWhenOffscreen = true;
                shell.localBounds = smr.localBounds;
                shell.sharedMaterial = Mat;
                shell.shadowCastingMode = ShadowCastingMode.Off;
                shell.receiveShadows = false;
            }
        }

        // The inverted hull of m, made once per mesh and width (rig clones share their meshes).
        private static Mesh Shell(Mesh m, float width)
        {
            if (!shells.TryGetValue(m, out var byWidth)) shells[m] = byWidth = new Dictionary<float, Mesh>();
            if (byWidth.TryGetValue(width, out var done) && done) return done;
            Vector3[] v = m.vertices, n = m.normals;
            bool hasNormals = n != null && n.Length == v.Length;
            var pushed = new Vector3[v.Length];
            var flipped = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 nrm = hasNormals ? n[i] : Vector3.zero;
                pushed[i] = v[i] + nrm * width;
                flipped[i] = -nrm;
            }
            int[] t = m.triangles;
            // Swapping two corners of each triangle reverses its winding.
            for (int i = 0; i + 2 < t.Length; i += 3) { int k = t[i + 1]; t[i + 1] = t[i + 2]; t[i + 2] = k; }
            var s = new Mesh { name = m.name + Suffix, indexFormat = m.indexFormat };
            s.vertices = pushed;
            s.normals = flipped;
            s.triangles = t;
            s.boneWeights = m.boneWeights;
            s.bindposes = m.bindposes;
            s.RecalculateBounds();
            return byWidth[width] = s;
        }
    }
}
