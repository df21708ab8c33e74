// Stand-in for TextMesh Pro (TMPro): text components as data holders that keep what is set
// (nothing is laid out or drawn). Colour and raycastTarget come from UnityEngine.UI.Graphic.
using System;
using UnityEngine;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1 }

    public enum TextAlignmentOptions { TopLeft }

    public enum TextOverflowModes { Overflow }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : UnityEngine.UI.Graphic
    {
        private string m_text = "";

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public bool enableWordWrapping { get; set; } = true;

        public override string ToString() => base.ToString() + " text=\"" + text + "\"";
    }

    public class TextMeshProUGUI : TMP_Text { }
}
