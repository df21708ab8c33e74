// Stand-in for Unity's UnityEngine.SceneManagement (Scene, SceneManager) and UnityEngine.Events.UnityAction:
// one active scene at a time; LoadScene destroys what DontDestroyOnLoad did not keep and fires
// activeSceneChanged.
namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int m_Handle;
        internal string m_Name;
        internal int m_BuildIndex;

        public string name => m_Name ?? "";
        public int buildIndex => m_Handle == 0 ? -1 : m_BuildIndex;
        /// <summary>The active scene and the DontDestroyOnLoad scene are loaded.</summary>
        public bool isLoaded => m_Handle == -1 || (m_Handle != 0 && m_Handle == SceneManager.GetActiveScene().m_Handle);
    }

    public static class SceneManager
    {
        static int s_NextHandle;
        static Scene s_Active;
        internal static readonly Scene DontDestroyOnLoadScene = new Scene { m_Handle = -1, m_Name = "DontDestroyOnLoad", m_BuildIndex = -1 };

        public static event Events.UnityAction<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene()
        {
            if (s_Active.m_Handle == 0) s_Active = new Scene { m_Handle = ++s_NextHandle, m_Name = "title", m_BuildIndex = 0 };
            return s_Active;
        }

        /// <summary>Host side: replaces the active scene, destroying its objects (except DontDestroyOnLoad
        /// ones), then fires activeSceneChanged.</summary>
        public static void LoadScene(string sceneName)
        {
            Scene old = GetActiveScene();
            foreach (var go in Host.Roots()) if (!go.m_DontDestroyOnLoad) Host.DestroyNow(go);
            s_Active = new Scene { m_Handle = ++s_NextHandle, m_Name = sceneName, m_BuildIndex = old.m_BuildIndex + 1 };
            activeSceneChanged?.Invoke(old, s_Active);
        }
    }
}
