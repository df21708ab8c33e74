// Stand-in for Unity's UI (UnityEngine.Canvas, CanvasGroup, RenderMode; UnityEngine.UI Graphic,
// Image, CanvasScaler; UnityEngine.EventSystems.UIBehaviour): data holders that keep what is set. The scaler computes the canvas scale
// from Screen's size; a root overlay canvas sizes its RectTransform to the screen. Nothing is drawn.
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, WorldSpace = 2 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder;

        /// <summary>From a CanvasScaler on the same object when there is one, else 1.</summary>
        public float scaleFactor
        {
            get { CanvasScaler s = GetComponent<CanvasScaler>(); return s && s.enabled ? s.ComputeScale() : 1f; }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t; t = t.parent) { Canvas c = t.GetComponent<Canvas>(); if (c) { root = c; } }
                return root;
            }
        }
        public bool isRootCanvas => rootCanvas == this;

        void OnEnable() => FitScreen();
        void LateUpdate() => FitScreen();

        /// <summary>A root overlay canvas covers the screen in canvas units (screen pixels / scale).</summary>
        void FitScreen()
        {
            if (renderMode == RenderMode.WorldSpace || !isRootCanvas || !(transform is RectTransform rt)) { return; }
            float k = Mathf.Max(1e-4f, scaleFactor);
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(Screen.width / k, Screen.height / k);
            rt.localScale = new Vector3(k, k, k);
            rt.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }

        public override string ToString() => "Canvas " + renderMode + " order=" + sortingOrder + " scale=" + scaleFactor.ToString("0.###") + " enabled=" + enabled;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true, blocksRaycasts = true, ignoreParentGroups;

        /// <summary>Alpha times the alphas of enclosing groups up to one that ignores its parents.</summary>
        public static float EffectiveAlpha(Transform t)
        {
            float a = 1f;
            for (; t; t = t.parent)
            {
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) { continue; }
                    a *= g.alpha;
                    if (g.ignoreParentGroups) { return a; }
                }
            }
            return a;
        }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : EventSystems.UIBehaviour
    {
        [SerializeField] protected Color m_Color = new Color(1f, 1f, 1f, 1f);
        [SerializeField] bool m_RaycastTarget = true;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public RectTransform rectTransform => transform as RectTransform ?? GetComponent<RectTransform>();
        /// <summary>Colour alpha times the enclosing CanvasGroups' alpha (what would show).</summary>
        public float visibleAlpha => m_Color.a * CanvasGroup.EffectiveAlpha(transform);

        public override string ToString() => GetType().Name + " color=" + m_Color + " enabled=" + enabled
            + (rectTransform ? " size=" + rectTransform.sizeDelta + " anchored=" + rectTransform.anchoredPosition : "")
            + (visibleAlpha != m_Color.a ? " shown=" + visibleAlpha.ToString("0.###") : "");
    }

    public class Image : Graphic
    {
        public enum Type { Simple = 0, Filled = 3 }
        public enum FillMethod { Radial360 = 4 }
        public enum Origin360 { Top = 2 }

        [SerializeField] Sprite m_Sprite;
        [SerializeField] Type m_Type;
        [SerializeField] FillMethod m_FillMethod = FillMethod.Radial360;
        [SerializeField] int m_FillOrigin;
        [SerializeField] float m_FillAmount = 1f;
        [SerializeField] bool m_FillClockwise = true, m_PreserveAspect;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Type type { get => m_Type; set => m_Type = value; }
        public FillMethod fillMethod { get => m_FillMethod; set => m_FillMethod = value; }
        public int fillOrigin { get => m_FillOrigin; set => m_FillOrigin = value; }
        /// <summary>Clamped to 0..1, as in Unity.</summary>
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        public bool fillClockwise { get => m_FillClockwise; set => m_FillClockwise = value; }
        public bool preserveAspect { get => m_PreserveAspect; set => m_PreserveAspect = value; }

        public override string ToString() => base.ToString() + " sprite=" + (m_Sprite ? m_Sprite.name + "(" + m_Sprite.rect.width + "x" + m_Sprite.rect.height + ")" : "none")
            + " type=" + m_Type + (m_Type == Type.Filled ? " fill=" + m_FillAmount.ToString("0.###") + " " + m_FillMethod + " origin=" + m_FillOrigin + (m_FillClockwise ? " cw" : " ccw") : "");
    }

    public class CanvasScaler : EventSystems.UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1 }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public float matchWidthOrHeight;
        public float scaleFactor = 1f;

        /// <summary>The canvas scale for the current Screen size under this scaler's mode.</summary>
        public float ComputeScale()
        {
            if (uiScaleMode == ScaleMode.ConstantPixelSize) { return scaleFactor; }
            float w = Screen.width / Mathf.Max(1f, referenceResolution.x), h = Screen.height / Mathf.Max(1f, referenceResolution.y);
            // Log-space blend of the two ratios (matching width or height), as Unity does.
            float lw = (float)System.Math.Log(w, 2), lh = (float)System.Math.Log(h, 2);
            return (float)System.Math.Pow(2, Mathf.Lerp(lw, lh, matchWidthOrHeight));
        }
    }
}
