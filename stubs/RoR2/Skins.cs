// Stand-in for the game's skins: SkinDef (renderer materials and object activations recorded
// against rootObject, applied to any copy of it) and ModelSkinController.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class SkinDef : ScriptableObject
    {
        [Serializable]
        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        [Serializable]
        public struct MeshReplacement { }

        [Serializable]
        public struct ProjectileGhostReplacement { }

        [Serializable]
        public struct MinionSkinReplacement { }

        public SkinDef[] baseSkins = new SkinDef[0];
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
        public ProjectileGhostReplacement[] projectileGhostReplacements = new ProjectileGhostReplacement[0];
        public MinionSkinReplacement[] minionSkinReplacements = new MinionSkinReplacement[0];

        /// <summary>
        /// Applies the base skins, then this one, to modelObject (rootObject itself or a copy):
        /// each recorded object is found at the same path under modelObject.
        /// </summary>
        public void Apply(GameObject modelObject)
        {
            if (!modelObject) return;
            if (baseSkins != null) foreach (SkinDef b in baseSkins) if (b) b.Apply(modelObject);

            foreach (var info in rendererInfos ?? new CharacterModel.RendererInfo[0])
            {
                Renderer r = Resolve(info.renderer, modelObject);
                if (!r) continue;
                r.sharedMaterial = info.defaultMaterial;
                r.shadowCastingMode = info.defaultShadowCastingMode;
            }

            foreach (var a in gameObjectActivations ?? new GameObjectActivation[0])
            {
                Transform t = a.gameObject ? ResolveTransform(a.gameObject.transform, modelObject) : null;
                if (t && t.gameObject.activeSelf != a.shouldActivate) t.gameObject.SetActive(a.shouldActivate);
            }
        }

        T Resolve<T>(T c, GameObject modelObject) where T : Component
        {
            if (!c) return null;
            Transform t = ResolveTransform(c.transform, modelObject);
            return t ? t.GetComponent<T>() : null;
        }

        /// <summary>The transform at t's path below rootObject, found below modelObject.</summary>
        Transform ResolveTransform(Transform t, GameObject modelObject)
        {
            if (!rootObject || modelObject == rootObject) return t;
            var path = new List<Transform>();
            Transform root = rootObject.transform;
            for (Transform p = t; p && p != root; p = p.parent) path.Add(p);
            // Not below rootObject: the object is used as it is.
            if (path.Count > 0 && path[path.Count - 1].parent != root) return t;
            Transform at = modelObject.transform;
            for (int i = path.Count - 1; i >= 0 && at; i--) at = Child(at, path[i]);
            return at;
        }

        // The child with the same name, preferring the same sibling index.
        static Transform Child(Transform parent, Transform like)
        {
            int idx = like.GetSiblingIndex();
            if (idx < parent.childCount && parent.GetChild(idx).name == like.name) return parent.GetChild(idx);
            for (int i = 0; i < parent.childCount; i++) if (parent.GetChild(i).name == like.name) return parent.GetChild(i);
            return null;
        }
    }

    /// <summary>On a model: its skins and the one applied.</summary>
    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        [NonSerialized] public int currentSkinIndex = -1;

        public event Action<int> onSkinApplied;

        void Start()
        {
            // A model whose skin no loadout chose shows the first skin.
            if (currentSkinIndex < 0 && skins != null && skins.Length > 0) ApplySkin(0);
        }

        public void ApplySkin(int skinIndex)
        {
            if (skins == null || skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex]) return;
            skins[skinIndex].Apply(gameObject);
            currentSkinIndex = skinIndex;
            onSkinApplied?.Invoke(skinIndex);
        }
    }
}
