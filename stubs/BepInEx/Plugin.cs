// Stand-in for BepInEx 5's plug-in side: BaseUnityPlugin, the plug-in attributes, PluginInfo and
// Paths. Info is known before Awake (the chainloader hands it over at construction).
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = Version;
        }
    }

    // Names a plug-in the mod needs; listed only, not checked here.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    // The folder of the settings files.
    public static class Paths
    {
        public static string ConfigPath { get; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            // The chainloader's PluginInfo for this type.
            Info = Bootstrap.Chainloader.TakePending(GetType());
            Logger = BepInEx.Logging.Logger.CreateLogSource(Info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), false);
        }
    }
}
