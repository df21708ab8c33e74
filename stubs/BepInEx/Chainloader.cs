// Stand-in for BepInEx 5's BepInEx.Bootstrap.Chainloader: loads a plug-in assembly by path, finds
// its [BepInPlugin] classes and adds each as a component of one manager GameObject, which runs
// Awake with Info already set.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static GameObject manager;

        private static readonly ManualLogSource log = Logger.CreateLogSource("BepInEx");
        private static readonly Dictionary<Type, PluginInfo> pending = new Dictionary<Type, PluginInfo>();

        internal static PluginInfo TakePending(Type t) { pending.Remove(t, out var i); return i; }

        // Host entry: load the dll at `path` (reusing it if an assembly of that name is already
        // loaded) and start its plug-ins.
        public static void LoadPlugins(string path)
        {
            path = Path.GetFullPath(path);
            string name = AssemblyName.GetAssemblyName(path).Name;
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                ?? Assembly.LoadFrom(path);
            if (!manager)
            {
                manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
            }
            foreach (var t in asm.GetTypes().Where(t => t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
            {
                var meta = t.GetCustomAttribute<BepInPlugin>();
                if (meta == null) continue;
                var info = new PluginInfo { Metadata = meta, Location = path };
                log.LogInfo("Starting " + info);
                pending[t] = info;
                try { manager.AddComponent(t); }
                catch (Exception e) { log.LogError(info + " did not start: " + e); }
                finally { pending.Remove(t); }
            }
            log.LogMessage("All plug-ins started");
        }
    }
}
