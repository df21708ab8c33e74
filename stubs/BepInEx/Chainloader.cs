// Stand-in for BepInEx 5's BepInEx.Bootstrap.Chainloader: loads a plug-in assembly by path, finds
// its [BepInPlugin] classes and adds each as a component of one manager GameObject, which runs
// Awake with Info already set. Dependencies are listed, not enforced (the libraries are stand-ins).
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
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        private static readonly ManualLogSource log = Logger.CreateLogSource("BepInEx");
        private static readonly Dictionary<Type, PluginInfo> pending = new Dictionary<Type, PluginInfo>();

        internal static BepInPlugin MetadataOf(Type t) => t.GetCustomAttribute<BepInPlugin>();

        internal static PluginInfo InfoFor(Type t, string location) => new PluginInfo
        {
            Metadata = MetadataOf(t),
            Dependencies = t.GetCustomAttributes<BepInDependency>().ToList(),
            Processes = t.GetCustomAttributes<BepInProcess>().ToList(),
            Location = location,
            TypeName = t.FullName,
        };

        internal static PluginInfo TakePending(Type t)
        {
            if (!pending.TryGetValue(t, out var i)) return null;
            pending.Remove(t);
            return i;
        }

        // Host entry: load the dll at `path` (reusing it if an assembly of that name is already
        // loaded) and start its plug-ins.
        public static List<PluginInfo> LoadPlugins(string path)
        {
            path = Path.GetFullPath(path);
            string name = AssemblyName.GetAssemblyName(path).Name;
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                ?? Assembly.LoadFrom(path);
            return LoadPlugins(asm, path);
        }

        public static List<PluginInfo> LoadPlugins(Assembly asm, string location)
        {
            var started = new List<PluginInfo>();
            if (!ManagerObject)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            var types = asm.GetTypes().Where(t => t.IsClass && !t.IsAbstract
                && typeof(BaseUnityPlugin).IsAssignableFrom(t) && MetadataOf(t) != null);
            foreach (var t in types)
            {
                var info = InfoFor(t, location);
                if (PluginInfos.ContainsKey(info.Metadata.GUID))
                {
                    log.LogWarning("Skipping [" + info + "] because a plugin with GUID " + info.Metadata.GUID + " is already loaded");
                    continue;
                }
                log.LogInfo("Loading [" + info + "]");
                PluginInfos[info.Metadata.GUID] = info;
                pending[t] = info;
                try { ManagerObject.AddComponent(t); }
                catch (Exception e)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    log.LogError("Error loading [" + info + "] : " + e);
                    continue;
                }
                finally { pending.Remove(t); }
                started.Add(info);
            }
            log.LogMessage("Chainloader startup complete");
            return started;
        }
    }
}
