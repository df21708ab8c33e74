// Stand-in for the game's model components: ModelLocator, CharacterModel, ChildLocator,
// ModelPanelParameters and the item display rule set a CharacterModel carries.
using System;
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

        public CharacterBody body;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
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

    [Serializable]
    public struct ItemDisplayRule { }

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
