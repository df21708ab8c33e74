// Stand-in for the game's RoR2.SceneCamera: sits on the rig's scene camera and announces, once
// per frame after LateUpdate (where Unity would cull and render), that the camera is about to draw.
using System;
using UnityEngine;

namespace RoR2
{
    public class SceneCamera : MonoBehaviour
    {
        public delegate void SceneCameraDelegate(SceneCamera sceneCamera);

        public static event SceneCameraDelegate onSceneCameraPreCull;
        public static event SceneCameraDelegate onSceneCameraPreRender;
        public static event SceneCameraDelegate onSceneCameraPostRender;

        [NonSerialized] Action tick;

        public Camera camera => GetComponent<Camera>();

        void OnEnable()
        {
            tick = Draw;
            Host.EndOfFrame += tick;
        }

        void OnDisable() { Host.EndOfFrame -= tick; }

        void Draw()
        {
            if (!this || !isActiveAndEnabled) return;
            Camera c = camera;
            if (c && !c.enabled) return;
            onSceneCameraPreCull?.Invoke(this);
            onSceneCameraPreRender?.Invoke(this);
            onSceneCameraPostRender?.Invoke(this);
        }
    }
}
