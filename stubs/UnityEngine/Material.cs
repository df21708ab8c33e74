// Stand-in for Unity's UnityEngine.Shader, Material and MaterialPropertyBlock: data holders.
// A material keeps its colours, floats, textures and keywords by property name; nothing is
// drawn. The game's shaders are not available, so Shader.Find hands back a named shader object
// for any name (the same object for the same name).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();

        public static Shader Find(string name)
        {
            if (name == null) { return null; }
            if (!byName.TryGetValue(name, out Shader s) || !s) { byName[name] = s = new Shader { name = name }; }
            return s;
        }
    }

    /// <summary>Named colour/float/texture values, shared by Material and MaterialPropertyBlock.</summary>
    [Serializable]
    public class PropertySheet
    {
        public Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public Dictionary<string, float> floats = new Dictionary<string, float>();
        public Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public bool Has(string n) => colors.ContainsKey(n) || floats.ContainsKey(n) || textures.ContainsKey(n);

        public void CopyFrom(PropertySheet o)
        {
            colors = new Dictionary<string, Color>(o.colors);
            floats = new Dictionary<string, float>(o.floats);
            textures = new Dictionary<string, Texture>(o.textures);
        }

        public Color GetColor(string n) => colors.TryGetValue(n, out Color c) ? c : new Color(0f, 0f, 0f, 0f);
        public Texture GetTexture(string n) => textures.TryGetValue(n, out Texture t) ? t : null;

        public override string ToString()
        {
            var parts = new List<string>();
            foreach (var p in colors) { parts.Add(p.Key + "=" + p.Value); }
            foreach (var p in floats) { parts.Add(p.Key + "=" + p.Value); }
            foreach (var p in textures) { parts.Add(p.Key + "=" + (p.Value ? p.Value.name : "null")); }
            return string.Join(" ", parts);
        }
    }

    public class Material : Object
    {
        [SerializeField] Shader m_Shader;
        [SerializeField] int m_RenderQueue = -1;
        [SerializeField] List<string> m_Keywords = new List<string>();
        public PropertySheet values = new PropertySheet();

        public Material(Shader shader) { m_Shader = shader; name = shader ? shader.name : ""; }

        /// <summary>Copy: same shader, values, keywords and queue.</summary>
        public Material(Material source)
        {
            m_Shader = source.m_Shader;
            m_RenderQueue = source.m_RenderQueue;
            m_Keywords = new List<string>(source.m_Keywords);
            values.CopyFrom(source.values);
            name = source.name;
        }

        public Shader shader => m_Shader;
        /// <summary>-1 means "the shader's queue" (2000 for every shader here), as in Unity.</summary>
        public int renderQueue
        {
            get => m_RenderQueue >= 0 ? m_RenderQueue : 2000;
            set => m_RenderQueue = value;
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        /// <summary>True when the material holds a value for the property.</summary>
        public bool HasProperty(string n) => values.Has(n);

        public void SetColor(string n, Color c) { values.colors[n] = c; }
        public Color GetColor(string n) => values.GetColor(n);
        public void SetFloat(string n, float f) { values.floats[n] = f; }
        public void SetInt(string n, int i) => SetFloat(n, i);
        public void SetTexture(string n, Texture t) { values.textures[n] = t; }
        public Texture GetTexture(string n) => values.GetTexture(n);

        public void EnableKeyword(string k) { if (!m_Keywords.Contains(k)) { m_Keywords.Add(k); } }
        public void DisableKeyword(string k) { m_Keywords.Remove(k); }

        public override string ToString() => name + " (" + (m_Shader ? m_Shader.name : "no shader") + ", queue " + renderQueue + ")";
    }

    /// <summary>Per-renderer overrides; Renderer.SetPropertyBlock copies them into the renderer.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal PropertySheet values = new PropertySheet();

        public void SetColor(string n, Color c) { values.colors[n] = c; }
        public void SetFloat(string n, float f) { values.floats[n] = f; }
        public override string ToString() => values.ToString();
    }
}
