/*
 * Builds rig GameObjects from the baked data that Media.Model returns: a bone hierarchy at rest
 * pose, inactive skin holders with skinned meshes for each skin of the family, and legacy clips
 * with per-bone curves. A template is made once per family, kept inactive across scene loads, and
 * cloned by Instantiate. Materials are cached per texture name and shared by every mesh using that
 * texture, which is how ApplyTint recolours them all at once. PropMesh builds unskinned meshes
 * from the same data with the same materials.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

// Builds the skinned rigs from the baked model data: vertices, weights and bind poses are
// copied through, one legacy clip per baked clip. Models sharing a bone skeleton share one
// template.
namespace ShikamaruMod {
    public static class Rigs {
        /// <summary>
        /// The index is the family number used by CharVisual.SkinFamily and RigRoots.
        /// </summary>
        public static readonly string[] Families = { "S2", "S1" };

        /// <summary>
        /// One inactive template per family, built on its first Instantiate.
        /// </summary>
        private static readonly Dictionary<string, GameObject> templates = new Dictionary<string, GameObject>();
        /// <summary>
        /// Keyed by texture name; every null name shares one key.
        /// </summary>
        private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();

        // Value written to the material's _RampInfo; negative leaves it unset.
        public static float Ramp = 1f;

        // Colour of every material but the eye artwork.
        public static Color Tint = new Color(1f, 0.92f, 0.8f);

        // Scale of the eye meshes' UVs around the iris centre.
        public static float PupilScale = 0.47f;

        // Centre of the iris in the eye texture's UVs.
        public static readonly Vector2 IrisCentre = new Vector2(0.48828125f, 0.53125f);

        private static Vector3 V(float[] a) { return new Vector3(a[0], a[1], a[2]); }
        /// <summary>
        /// Components are read in x, y, z, w order.
        /// </summary>
        private static Quaternion Q(float[] a) {
            return new Quaternion(a[0], a[1], a[2], a[3]);
        }

        /// <summary>
        /// Cached per texture name, so later changes to Ramp never reach an existing material, and
        /// Tint reaches one only through ApplyTint. Falls back to the Standard shader when the
        /// game's deferred standard shader is not found. Culling is turned off so both faces draw,
        /// and each property is set only where the shader has it.
        /// </summary>
        public static Material Mat(string texture) {
            string key = texture ?? "";
            Material m;
            if (materials.TryGetValue(key, out m)) return m;
            m = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ??
                             Shader.Find("Standard"));
            bool eyeArtwork = texture != null && texture.StartsWith("Shikamaru_eye");
            m.color = eyeArtwork ? new Color(0.88f, 0.84f, 0.78f) : Tint;
            if (m.HasProperty("_Cull")) m.SetInt("_Cull", (int)CullMode.Off);
            if (m.HasProperty("_SpecularStrength")) m.SetFloat("_SpecularStrength", 0.06f);
            // A negative Ramp leaves the property at the shader's default.
            if (Ramp >= 0f && m.HasProperty("_RampInfo")) m.SetFloat("_RampInfo", Ramp);
            Texture2D tex = Media.Texture(texture);
            // Without a texture from Media, the material keeps only its colour.
            if (tex) m.mainTexture = tex;
            return materials[key] = m;
        }

        // Recolours every cached material but the eye artwork.
        public static void ApplyTint(Color c) {
            // Tint also applies to materials made later.
            Tint = c;
            // Destroyed materials and the eye artwork are skipped.
            foreach (KeyValuePair<string, Material> p in materials)
                if (p.Value && !p.Key.StartsWith("Shikamaru_eye")) p.Value.color = c;
        }

        // A rig clone of a model family, parented under the given transform.
        public static GameObject Instantiate(string family, Transform parent) {
            GameObject template;
            // Built once per family and kept inactive, so its clones start inactive and carry the
            // same bones, skin holders and clips.
            if (!templates.TryGetValue(family, out template)) {
                template = Make(family);
                template.SetActive(false);
                Object.DontDestroyOnLoad(template);
                templates[family] = template;
            }
            GameObject go = Object.Instantiate(template, parent, false);
            go.name = "ShikamaruRig_" + family;
            return go;
        }

        /// <summary>
        /// Creates bones from data.bones in order at their rest pose, where a parent index below 0
        /// means the root. Each skin of this family whose model is present gets an inactive holder
        /// with its meshes, skinned to this family's bones, so those meshes' bone indices must
        /// follow this family's bone order. Clips are built last, after the bind poses were taken
        /// from the rest pose.
        /// </summary>
        private static GameObject Make(string family) {
            ModelData data = Media.Model(family);
            GameObject root = new GameObject("ShikamaruRig_" + family);
            Animation anim = root.AddComponent<Animation>();
            anim.cullingType = AnimationCullingType.AlwaysAnimate;

            // All bone objects exist before parenting, so a parent index may point anywhere in the
            // array.
            Transform[] bones = data.bones.Select(b => new GameObject(b.name).transform).ToArray();
            for (int i = 0; i < bones.Length; i++) {
                BoneData b = data.bones[i];
                bones[i].SetParent(b.parent < 0 ? root.transform : bones[b.parent], false);
                bones[i].localPosition = V(b.rest.p);
                bones[i].localRotation = Q(b.rest.q);
                bones[i].localScale = V(b.rest.s);
            }

            // Each skin of this family gets a hidden child holding its meshes.
            for (int k = 0; k < CharVisual.SkinIds.Length; k++) {
                // Skins of the other family are skipped.
                if (Families[CharVisual.SkinFamily[k]] != family) continue;
                string model = CharVisual.SkinModel[k];
                if (!Media.HasModel(model)) continue;
                // Named "Skin" plus the skin number, the name CharVisual looks up.
                GameObject holder = new GameObject("Skin" + k);
                holder.transform.SetParent(root.transform, false);
                holder.SetActive(false);
                foreach (MeshData d in Media.Model(model).meshes)
                    BuildMesh(d, holder.transform, bones, root.transform);
            }

            BuildClips(data, anim, bones);
            return root;
        }

        /// <summary>
        /// Makes one legacy 30 fps clip per baked clip, with ten curves per bone: three position,
        /// four rotation and three scale channels. Curves are bound by the bone's path from the
        /// root, built by walking the parent chain, so a bone under two ancestors gets a path of
        /// three names joined by slashes.
        /// </summary>
        private static void BuildClips(ModelData data, Animation anim, Transform[] bones) {
            string[] paths = new string[bones.Length];
            for (int i = 0; i < bones.Length; i++) {
                string p = data.bones[i].name;
                int par = data.bones[i].parent;
                while (par >= 0) { p = data.bones[par].name + "/" + p; par = data.bones[par].parent; }
                paths[i] = p;
            }

            foreach (ClipData clip in data.clips) {
                AnimationClip ac = new AnimationClip {
                    legacy = true,
                    frameRate = 30f,
                    wrapMode = clip.loop ? WrapMode.Loop : WrapMode.ClampForever
                };
                // Frames are spread evenly over the duration: 31 frames over 1 s gives a step of
                // 1/30 s, and a single frame uses 1/30 s.
                float step = clip.frames.Length > 1 ? clip.duration / (clip.frames.Length - 1) : 1f / 30f;

                for (int i = 0; i < bones.Length; i++)
                    for (int comp = 0; comp < 10; comp++) {
                        Keyframe[] keys = new Keyframe[clip.frames.Length];
                        bool constant = true;
                        float first = 0f;
                        for (int f = 0; f < keys.Length; f++) {
                            PoseData p = clip.frames[f].bones[i];
                            float v = comp < 3 ? p.p[comp]
                                : comp < 7 ? p.q[comp - 3]
                                : p.s[comp - 7];
                            keys[f] = new Keyframe(f * step, v);
                            if (f == 0) first = v; else if (v != first) constant = false;
                        }
                        // A channel that never changes collapses to two keys, at 0 and at the
                        // clip's duration.
                        if (constant && keys.Length > 2)
                            keys = new[] { keys[0], new Keyframe(clip.duration, first) };
                        // Tangents are the slopes to the neighbouring keys, giving straight-line
                        // motion between frames; the ends are flat, and the 1e-4 floor guards
                        // against zero time gaps.
                        for (int k = 0; k < keys.Length; k++) {
                            keys[k].inTangent = k > 0
                                ? (keys[k].value - keys[k - 1].value) /
                                  Mathf.Max(1e-4f, keys[k].time - keys[k - 1].time) : 0f;
                            keys[k].outTangent = k + 1 < keys.Length
                                ? (keys[k + 1].value - keys[k].value) /
                                  Mathf.Max(1e-4f, keys[k + 1].time - keys[k].time) : 0f;
                        }
                        string prop = comp < 3 ? "localPosition." + "xyz"[comp]
                            : comp < 7 ? "localRotation." + "xyzw"[comp - 3]
                            : "localScale." + "xyz"[comp - 7];
                        ac.SetCurve(paths[i], typeof(Transform), prop, new AnimationCurve(keys));
                    }

                // Flips quaternion signs between keys so rotations interpolate the short way.
                ac.EnsureQuaternionContinuity();
                // Added under the baked clip's name, which is the name CharVisual plays.
                anim.AddClip(ac, clip.name);
            }
        }

        // A static, unskinned mesh of one model (index clamped), with its material.
        public static Mesh PropMesh(string model, int index, out Material mat) {
            // Builds an unskinned copy of one mesh. The index is clamped, so 5 with three meshes
            // picks the last and a negative index the first; 32-bit indices allow more than 65535
            // vertices.
            ModelData data = Media.Model(model);
            MeshData d = data.meshes[Mathf.Clamp(index, 0, data.meshes.Length - 1)];
            // Vertex data is flat: three floats per position and normal, two per UV.
            int count = d.v.Length / 3;
            Mesh mesh = new Mesh { name = "Shikamaru_" + d.name, indexFormat = IndexFormat.UInt32 };
            Vector3[] v = new Vector3[count], n = new Vector3[count];
            Vector2[] uv = new Vector2[count];
            for (int k = 0; k < count; k++) {
                v[k] = new Vector3(d.v[k * 3], d.v[k * 3 + 1], d.v[k * 3 + 2]);
                n[k] = new Vector3(d.n[k * 3], d.n[k * 3 + 1], d.n[k * 3 + 2]);
                uv[k] = new Vector2(d.uv[k * 2], d.uv[k * 2 + 1]);
            }
            mesh.vertices = v;
            mesh.normals = n;
            mesh.uv = uv;
            mesh.triangles = d.tri;
            mesh.RecalculateBounds();
            mat = Mat(d.texture);
            return mesh;
        }

        private static void BuildMesh(MeshData d, Transform parent, Transform[] bones,
                                      Transform root) {
            // Builds one skinned mesh under the skin holder. It copies positions, normals, UVs and
            // four bone influences per vertex, and takes bind poses from the bones' current
            // transforms relative to the root. Those transforms are still the rest poses because
            // no clip has played yet.
            GameObject go = new GameObject(d.name);
            go.transform.SetParent(parent, false);
            SkinnedMeshRenderer smr = go.AddComponent<SkinnedMeshRenderer>();

            Mesh mesh = new Mesh { name = "Shikamaru_" + d.name, indexFormat = IndexFormat.UInt32 };
            int count = d.v.Length / 3;
            Vector3[] v = new Vector3[count], n = new Vector3[count];
            Vector2[] uv = new Vector2[count];
            BoneWeight[] bw = new BoneWeight[count];
            // Eye meshes get their UVs scaled around the iris centre and the eye artwork.
            bool iris = d.name.Contains("eye_l_") || d.name.Contains("eye_r_");
            for (int k = 0; k < count; k++) {
                v[k] = new Vector3(d.v[k * 3], d.v[k * 3 + 1], d.v[k * 3 + 2]);
                n[k] = new Vector3(d.n[k * 3], d.n[k * 3 + 1], d.n[k * 3 + 2]);
                uv[k] = new Vector2(d.uv[k * 2], d.uv[k * 2 + 1]);
                // Scales eye UVs toward the iris centre: a UV at the centre stays put, and one 0.1
                // away ends up 0.047 away.
                if (iris) uv[k] = IrisCentre + (uv[k] - IrisCentre) * PupilScale;
                bw[k] = new BoneWeight {
                    boneIndex0 = d.bi[k * 4], boneIndex1 = d.bi[k * 4 + 1],
                    boneIndex2 = d.bi[k * 4 + 2], boneIndex3 = d.bi[k * 4 + 3],
                    weight0 = d.bw[k * 4], weight1 = d.bw[k * 4 + 1],
                    weight2 = d.bw[k * 4 + 2], weight3 = d.bw[k * 4 + 3]
                };
            }
            mesh.vertices = v;
            mesh.normals = n;
            mesh.uv = uv;
            mesh.triangles = d.tri;
            mesh.boneWeights = bw;
            // Each bind pose maps root space into the bone's space, so the vertex data is taken as
            // relative to the root.
            mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * root.localToWorldMatrix)
                                  .ToArray();
            mesh.RecalculateBounds();

            smr.sharedMesh = mesh;
            smr.bones = bones;
            // The first bone is the root bone.
            smr.rootBone = bones[0];
            // Skinning keeps updating while offscreen.
            smr.updateWhenOffscreen = true;
            // Fixed, generous local bounds keep the renderer from being culled.
            smr.localBounds = new Bounds(Vector3.up, Vector3.one * 6f);
            // Eye meshes take the eye artwork texture whatever their own texture is.
            smr.sharedMaterial = Mat(iris ? "Shikamaru_eye.png" : d.texture);
        }
    }
}
