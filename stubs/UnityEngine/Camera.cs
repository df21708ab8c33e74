// Stand-in for Unity's UnityEngine.Camera, Light and RenderSettings. Lights are data
// holders; the camera's aspect is the screen's (Screen.width/height of the core part,
// 1920x1080). Nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        static readonly List<Camera> live = new List<Camera>();

        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;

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

        public float aspect => (float)Screen.width / Screen.height;

        public override string ToString() => "Camera fov=" + fieldOfView.ToString("0.#") + " near=" + nearClipPlane.ToString("0.##")
            + " pitch=" + Mathf.DeltaAngle(0f, transform.eulerAngles.x).ToString("0.#") + " yaw=" + transform.eulerAngles.y.ToString("0.#");
    }

    public enum LightType { Directional = 1, Point = 2 }
    public enum LightShadows { None = 0 }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = new Color(1f, 1f, 1f, 1f);
        public float intensity = 1f;
        public float range = 10f;
        public LightShadows shadows = LightShadows.None;
        public int cullingMask = -1;

        public override string ToString() => "Light " + type + " color=" + color + " intensity=" + intensity.ToString("0.###")
            + " range=" + range.ToString("0.###") + " shadows=" + shadows
            + " enabled=" + enabled;
    }

    public static class RenderSettings
    {
        /// <summary>The scene's sun; the host sets it when it builds a stage.</summary>
        public static Light sun { get; set; }
    }
}
