// Stand-in for the game's effect system: EffectDef/EffectCatalog (from the content packs),
// EffectData, EffectComponent, EffectManager (spawns an effect prefab with its data),
// VFXAttributes and DestroyOnTimer.
using System;
using UnityEngine;

namespace RoR2
{
    public class EffectDef
    {
        public GameObject prefab;

        public EffectDef(GameObject prefab) { this.prefab = prefab; }
    }

    public static class EffectCatalog
    {
        static EffectDef[] defs = new EffectDef[0];

        internal static void SetEntries(EffectDef[] list) { defs = list; }

        public static EffectIndex FindEffectIndexFromPrefab(GameObject prefab)
        {
            for (int i = 0; i < defs.Length; i++) if (defs[i].prefab == prefab) return (EffectIndex)i;
            return EffectIndex.Invalid;
        }
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public GameObject rootObject;
        public float genericFloat;

        public EffectData Clone() => (EffectData)MemberwiseClone();
    }

    /// <summary>On an effect prefab: receives its EffectData when spawned and places itself by it.</summary>
    public class EffectComponent : MonoBehaviour
    {
        [NonSerialized] public EffectData effectData;
        public bool positionAtReferencedTransform;
        public bool parentToReferencedTransform;
        public bool applyScale;

        void Start()
        {
            if (effectData == null) return;
            Transform refT = effectData.rootObject ? effectData.rootObject.transform : null;
            if (refT)
            {
                if (positionAtReferencedTransform)
                {
                    transform.position = refT.position;
                    transform.rotation = refT.rotation;
                }
                if (parentToReferencedTransform) transform.SetParent(refT, true);
            }
            if (applyScale)
            {
                float s = effectData.scale;
                transform.localScale = new Vector3(s, s, s);
            }
        }
    }

    public class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority { Medium, Always }
        public enum VFXIntensity { Low }

        public VFXPriority vfxPriority;
        public VFXIntensity vfxIntensity;
    }

    /// <summary>Destroys its GameObject once it has lived duration seconds.</summary>
    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration;
        [NonSerialized] float age;

        void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= duration) Destroy(gameObject);
        }
    }

    public static class EffectManager
    {
        public static event Action<GameObject, EffectData> onEffectSpawned;

        /// <summary>
        /// Instantiates the prefab at the data's origin and rotation, hands it a copy of the data
        /// and parents it to the data's rootObject when the effect asks for that. With one process
        /// being server and client, transmit spawns it once, as the local copy.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            if (EffectCatalog.FindEffectIndexFromPrefab(effectPrefab) == EffectIndex.Invalid)
            {
                Debug.LogError("EffectManager: " + effectPrefab.name + " is not a registered effect");
                return;
            }
            GameObject go = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            EffectComponent ec = go.GetComponent<EffectComponent>();
            if (ec) ec.effectData = effectData.Clone();
            else if (effectData.scale != 1f) go.transform.localScale = Vector3.one * effectData.scale;
            onEffectSpawned?.Invoke(go, effectData);
        }
    }
}
