// Stand-in for the game's model components: ModelLocator, CharacterModel, ChildLocator,
// ModelPanelParameters and the item display rule set a CharacterModel carries.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    /// <summary>
    /// On a body: where its model is. Here the model stays a child of the body: modelBaseTransform
    /// (the "ModelBase" child, at the feet) holds modelTransform, and modelParentTransform is the
    /// model's resting parent (that model base), so model minus parent is how far the model drifts.
    /// </summary>
    public class ModelLocator : MonoBehaviour
    {
        [SerializeField] Transform _modelTransform;
        public Transform modelBaseTransform;
        public Transform modelParentTransform;

        public event Action<Transform> onModelChanged;

        public Transform modelTransform
        {
            get => _modelTransform;
            set
            {
                if (_modelTransform == value) return;
                _modelTransform = value;
                onModelChanged?.Invoke(value);
            }
        }

        void Awake()
        {
            if (!modelParentTransform) modelParentTransform = transform;
        }
    }

    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }

        [Serializable]
        public struct LightInfo
        {
            public Light light;
            public Color defaultColor;
            public LightInfo(Light light) { this.light = light; defaultColor = light ? light.color : Color.white; }
        }

        public enum VisibilityLevel { Invisible, Cloaked, Revealed, Visible }

        public CharacterBody body;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public bool autoPopulateLightInfos = true;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public LightInfo[] baseLightInfos = new LightInfo[0];
        [NonSerialized] public int invisibilityCount;

        public VisibilityLevel visibility => invisibilityCount > 0 ? VisibilityLevel.Invisible : VisibilityLevel.Visible;

        void Awake()
        {
            if (autoPopulateLightInfos && (baseLightInfos == null || baseLightInfos.Length == 0))
            {
                var lights = GetComponentsInChildren<Light>(true);
                baseLightInfos = new LightInfo[lights.Length];
                for (int i = 0; i < lights.Length; i++) baseLightInfos[i] = new LightInfo(lights[i]);
            }
        }
    }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        public NameTransformPair[] transformPairs = new NameTransformPair[0];

        public int Count => transformPairs.Length;

        public int FindChildIndex(string childName)
        {
            for (int i = 0; i < transformPairs.Length; i++) if (transformPairs[i].name == childName) return i;
            return -1;
        }

        public Transform FindChild(string childName) => FindChild(FindChildIndex(childName));
        public Transform FindChild(int childIndex) => childIndex >= 0 && childIndex < transformPairs.Length ? transformPairs[childIndex].transform : null;
    }

    /// <summary>Framing of a model in the character select panel.</summary>
    public class ModelPanelParameters : MonoBehaviour
    {
        public Transform focusPointTransform;
        public Transform cameraPositionTransform;
        public Quaternion modelRotation = Quaternion.identity;
        public float minDistance = 1.5f;
        public float maxDistance = 10f;
    }

    public enum ItemDisplayRuleType { ParentedPrefab, LimbMask }

    [Serializable]
    public struct ItemDisplayRule
    {
        public ItemDisplayRuleType ruleType;
        public string childName;
        public Vector3 localPos;
        public Vector3 localScale;
    }

    [Serializable]
    public struct DisplayRuleGroup
    {
        public ItemDisplayRule[] rules;
    }

    /// <summary>What item models a character shows, one rule group per item (and per equipment).</summary>
    public class ItemDisplayRuleSet : ScriptableObject
    {
        public DisplayRuleGroup[] runtimeItemRuleGroups = new DisplayRuleGroup[0];
        public DisplayRuleGroup[] runtimeEquipmentRuleGroups = new DisplayRuleGroup[0];

    }
}
