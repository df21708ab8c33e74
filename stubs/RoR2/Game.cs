// Stand-in for the game's application and session objects: RoR2Application (load event),
// Run, Stage, SceneDef, PauseManager, PreGameController, FadeToBlackManager.
using System;
using UnityEngine;

namespace RoR2
{
    public class RoR2Application : MonoBehaviour
    {
        public static Action onLoad;
        public static bool loadFinished { get; private set; }

        /// <summary>Host entry: marks the game loaded and invokes onLoad once.</summary>
        public static void FireOnLoad()
        {
            if (loadFinished) return;
            loadFinished = true;
            onLoad?.Invoke();
        }
    }

    public class SceneDef : ScriptableObject
    {
        public string cachedName;
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public float fixedTime;

        void OnEnable() { instance = this; }
        void FixedUpdate() { fixedTime += Time.fixedDeltaTime; }

        void OnDisable()
        {
            if (instance == this) instance = null;
        }

        /// <summary>Host entry: creates the run object (the stage is made separately).</summary>
        public static Run Begin()
        {
            var go = new GameObject("Run");
            return go.AddComponent<Run>();
        }
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }
        public SceneDef sceneDef;
        public static event Action<Stage> onStageStartGlobal;

        void OnEnable() { instance = this; }

        void Start()
        {
            onStageStartGlobal?.Invoke(this);
        }

        void OnDisable()
        {
            if (instance == this) instance = null;
        }

        /// <summary>Host entry: a Stage object for the named scene; its start event fires on the next frame.</summary>
        public static Stage Begin(string sceneName)
        {
            var def = ScriptableObject.CreateInstance<SceneDef>();
            def.name = def.cachedName = sceneName;
            var go = new GameObject("Stage");
            var s = go.AddComponent<Stage>();
            s.sceneDef = def;
            return s;
        }
    }

    public static class PauseManager
    {
        public static bool isPaused;
    }

    /// <summary>The character select lobby; exists only while the lobby is open.</summary>
    public class PreGameController : MonoBehaviour
    {
        public static PreGameController instance { get; private set; }

        /// <summary>Host entry: opens the lobby (destroy its GameObject to close it).</summary>
        public static PreGameController Begin() => new GameObject("PreGameController").AddComponent<PreGameController>();

        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
    }

    /// <summary>The screen fade: 0 is clear, 1 is black; the screen never fades here.</summary>
    public static class FadeToBlackManager
    {
        public static float GetFadeAmount() => 0f;
    }
}
