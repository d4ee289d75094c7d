// Stand-in for BepInEx 5 (the plug-in loader): plug-in attributes, BaseUnityPlugin, Paths, a
// chainloader that loads plug-ins by their attributes, and console log sources. Not BepInEx's code;
// written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, string MinimumVersion) { this.DependencyGUID = DependencyGUID; this.MinimumVersion = new Version(MinimumVersion); }
        public string DependencyGUID { get; }
        public Version MinimumVersion { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
        public string IncompatibilityGUID { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// Settable in this stub and defaulting to a folder under the working directory; in BepInEx
        /// the loader sets it from its own root folder and plug-ins can only read it.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        internal Type Type;
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Instance = this, Type = GetType() };
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource log = Logger.CreateLogSource("BepInEx");
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads the plug-ins of the given assemblies in dependency order. <paramref name="installed"/>
        /// are other plug-ins' GUIDs that count as installed without being loaded here.</summary>
        public static void Start(IEnumerable<Assembly> assemblies, IEnumerable<string> installed)
        {
            ManagerObject = new GameObject("BepInEx_Manager");
            var known = new HashSet<string>(installed);
            foreach (var guid in known) PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };
            var pending = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(t => new PluginInfo { Metadata = t.GetCustomAttribute<BepInPlugin>(), Type = t }).ToList();
            known.UnionWith(pending.Select(p => p.Metadata.GUID));
            while (pending.Count > 0)
            {
                var next = pending.FirstOrDefault(p => p.Type.GetCustomAttributes<BepInDependency>().All(d => !pending.Any(o => o.Metadata.GUID == d.DependencyGUID))) ?? pending[0];
                pending.Remove(next);
                var incompatible = next.Type.GetCustomAttributes<BepInIncompatibility>().Select(i => i.IncompatibilityGUID).Where(known.Contains).ToArray();
                if (incompatible.Length > 0) { log.LogError($"Could not load [{next}] because it is incompatible with: {string.Join(", ", incompatible)}"); continue; }
                var missing = next.Type.GetCustomAttributes<BepInDependency>()
                    .Where(d => !PluginInfos.TryGetValue(d.DependencyGUID, out var dep) || dep.Metadata.Version < d.MinimumVersion).ToArray();
                if (missing.Length > 0) { log.LogError($"Could not load [{next}] because it has missing dependencies: {string.Join(", ", missing.Select(d => d.DependencyGUID + " (v" + d.MinimumVersion + " or newer)"))}"); continue; }
                log.LogInfo($"Loading [{next}]");
                PluginInfos[next.Metadata.GUID] = next;
                next.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(next.Type);
            }
            log.LogInfo("Chainloader startup complete");
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        /// <summary>
        /// Only creates the source; BepInEx also adds it to Logger.Sources so that its messages
        /// reach the registered log listeners.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>
        /// Writes straight to the console; in BepInEx a log source raises its LogEvent and the
        /// listeners write the message out.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
