// Stand-in for Unity's UnityEngine.Camera, Light and RenderSettings. Lights are data
// holders; the camera does real perspective maths for the projection helpers over
// the screen whose size the host sets (Screen.width/height of the core part, default 1920x1080). Nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        static readonly List<Camera> live = new List<Camera>();

        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public int cullingMask = -1;
        /// <summary>Normalised viewport on the screen.</summary>
        public Rect rect = new Rect(0f, 0f, 1f, 1f);
        [SerializeField] float m_Aspect = -1f;

        void OnEnable() { if (!live.Contains(this)) { live.Add(this); } }
        void OnDisable() { live.Remove(this); }

        /// <summary>First enabled camera tagged MainCamera, or null.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in live) { if (c && c.isActiveAndEnabled && c.gameObject.tag == "MainCamera") { return c; } }
                return null;
            }
        }

        public int pixelWidth => Mathf.Max(1, Mathf.RoundToInt(rect.width * Screen.width));
        public int pixelHeight => Mathf.Max(1, Mathf.RoundToInt(rect.height * Screen.height));
        public float aspect { get => m_Aspect > 0f ? m_Aspect : (float)pixelWidth / pixelHeight; set => m_Aspect = value; }

        public override string ToString() => "Camera fov=" + fieldOfView.ToString("0.#") + " near=" + nearClipPlane.ToString("0.##")
            + " pitch=" + Mathf.DeltaAngle(0f, transform.eulerAngles.x).ToString("0.#") + " yaw=" + transform.eulerAngles.y.ToString("0.#");

        // Half extents of the view at distance 1.
        float HalfH => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        float HalfW => HalfH * aspect;

        /// <summary>x,y in 0..1 across the view, z = distance in front of the camera along its forward.</summary>
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 q = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float d = q.z;
            if (Mathf.Abs(d) < 1e-6f) { d = 1e-6f; }
            return new Vector3(0.5f + 0.5f * q.x / (d * HalfW), 0.5f + 0.5f * q.y / (d * HalfH), q.z);
        }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = new Color(1f, 1f, 1f, 1f);
        public float intensity = 1f;
        public float range = 10f;
        public float spotAngle = 30f;
        public LightShadows shadows = LightShadows.None;
        public int cullingMask = -1;

        public override string ToString() => "Light " + type + " color=" + color + " intensity=" + intensity.ToString("0.###")
            + " range=" + range.ToString("0.###") + (type == LightType.Spot ? " spot=" + spotAngle : "") + " shadows=" + shadows
            + " enabled=" + enabled;
    }

    public static class RenderSettings
    {
        /// <summary>The scene's sun; the host sets it when it builds a stage.</summary>
        public static Light sun { get; set; }
    }
}
