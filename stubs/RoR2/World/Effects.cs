// Stand-in for the game's effect system: EffectDef/EffectCatalog (from the content packs),
// EffectData, EffectComponent, EffectManager (spawns an effect prefab with its data),
// VFXAttributes and DestroyOnTimer.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class EffectDef
    {
        public GameObject prefab;
        public EffectIndex index = EffectIndex.Invalid;

        public EffectDef() { }
        public EffectDef(GameObject prefab) { this.prefab = prefab; }
        public EffectComponent prefabEffectComponent => prefab ? prefab.GetComponent<EffectComponent>() : null;
    }

    public static class EffectCatalog
    {
        static EffectDef[] defs = new EffectDef[0];

        internal static void SetEntries(EffectDef[] list)
        {
            defs = list;
            for (int i = 0; i < list.Length; i++)
            {
                list[i].index = (EffectIndex)i;
                EffectComponent c = list[i].prefabEffectComponent;
                if (c) c.effectIndex = (EffectIndex)i;
            }
        }

        public static EffectDef GetEffectDef(EffectIndex i) => (int)i >= 0 && (int)i < defs.Length ? defs[(int)i] : null;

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
        public Color32 color = new Color32(255, 255, 255, 255);
        public GameObject rootObject;
        public int modelChildIndex = -1;
        public float genericFloat;
        public Vector3 start;

        public EffectData() { }
        public EffectData(Vector3 origin) { this.origin = origin; }

        public EffectData Clone() => (EffectData)MemberwiseClone();
    }

    /// <summary>On an effect prefab: receives its EffectData when spawned and places itself by it.</summary>
    public class EffectComponent : MonoBehaviour
    {
        [NonSerialized] public EffectData effectData;
        [NonSerialized] public EffectIndex effectIndex = EffectIndex.Invalid;
        public bool positionAtReferencedTransform;
        public bool parentToReferencedTransform;
        public bool applyScale;
        public bool disregardZScale;
        public string soundName;

        void Start()
        {
            if (effectData == null) return;
            Transform refT = null;
            if (effectData.rootObject)
            {
                refT = effectData.rootObject.transform;
                if (effectData.modelChildIndex >= 0)
                {
                    var ml = effectData.rootObject.GetComponent<ModelLocator>();
                    var loc = ml && ml.modelTransform ? ml.modelTransform.GetComponent<ChildLocator>() : null;
                    Transform c = loc ? loc.FindChild(effectData.modelChildIndex) : null;
                    if (c) refT = c;
                }
            }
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
                transform.localScale = new Vector3(s, s, disregardZScale ? transform.localScale.z : s);
            }
            if (!string.IsNullOrEmpty(soundName)) AkSoundEngine.PostEvent(soundName, gameObject);
        }
    }

    public class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority { Low, Medium, Always }
        public enum VFXIntensity { Low, Medium, High }

        public VFXPriority vfxPriority;
        public VFXIntensity vfxIntensity;
        public Light[] optionalLights;
    }

    /// <summary>Destroys its GameObject once it has lived duration seconds.</summary>
    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration;
        public bool resetAgeOnDisable;
        [NonSerialized] float age;

        void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= duration) Destroy(gameObject);
        }

        void OnDisable() { if (resetAgeOnDisable) age = 0f; }
    }

    public static class EffectManager
    {
        /// <summary>Every effect spawned, newest last (the host may read or clear it).</summary>
        public static readonly List<GameObject> spawned = new List<GameObject>();
        public static event Action<GameObject, EffectData> onEffectSpawned;

        public static void SpawnEffect(EffectIndex effectIndex, EffectData effectData, bool transmit)
        {
            EffectDef def = EffectCatalog.GetEffectDef(effectIndex);
            if (def != null && def.prefab) SpawnEffect(def.prefab, effectData, transmit);
        }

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
                Debug.LogError("EffectManager.SpawnEffect: unable to find the effect index of " + effectPrefab.name);
                return;
            }
            GameObject go = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            EffectComponent ec = go.GetComponent<EffectComponent>();
            if (ec) ec.effectData = effectData.Clone();
            else if (effectData.scale != 1f) go.transform.localScale = Vector3.one * effectData.scale;
            spawned.Add(go);
            if (spawned.Count > 256) spawned.RemoveAt(0);
            onEffectSpawned?.Invoke(go, effectData);
        }
    }
}
