// Stand-in for BepInEx 5's plug-in side: BaseUnityPlugin, the plug-in attributes, PluginInfo and
// Paths. Info is known before Awake (the chainloader hands it over at construction).
using System;
using System.Collections.Generic;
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
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public Version MinimumVersion { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID; this.Flags = Flags; MinimumVersion = new Version(0, 0);
        }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            MinimumVersion = Version.Parse(MinimumDependencyVersion);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public IEnumerable<BepInProcess> Processes { get; internal set; }
        public string Location { get; internal set; }
        public string TypeName { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    // Folders the loader uses; the host may set them before loading plug-ins.
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
        public static string PluginPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins");
        public static string ExecutablePath { get; set; } = Environment.ProcessPath;
        public static string ProcessName => Path.GetFileNameWithoutExtension(ExecutablePath ?? "host");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = Bootstrap.Chainloader.MetadataOf(GetType());
            if (meta == null) throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin]");
            // The chainloader's PluginInfo for this type, or a fresh one when made by hand.
            Info = Bootstrap.Chainloader.TakePending(GetType()) ?? Bootstrap.Chainloader.InfoFor(GetType(), GetType().Assembly.Location);
            Info.Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}
