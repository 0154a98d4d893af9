// Stand-in for BepInEx's chainloader: finds the BepInPlugin classes in the given assemblies,
// orders them by their dependencies, creates each on the manager GameObject (Awake runs) and
// fills PluginInfos. Unity's log is forwarded to the BepInEx log as "Unity Log".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();
        public static GameObject ManagerObject { get; private set; }
        private static readonly ManualLogSource s_log = Logger.CreateLogSource("BepInEx");
        private static readonly ManualLogSource s_unityLog = Logger.CreateLogSource("Unity Log");

        public static void Initialize()
        {
            Application.logMessageReceived -= UnityLog;
            Application.logMessageReceived += UnityLog;
        }

        private static void UnityLog(string condition, string stackTrace, LogType type)
        {
            LogLevel level = type == LogType.Warning ? LogLevel.Warning : type == LogType.Log ? LogLevel.Info : LogLevel.Error;
            s_unityLog.Log(level, condition);
        }

        public static void Start(IEnumerable<Assembly> assemblies)
        {
            Initialize();
            var found = new List<PluginInfo>();
            foreach (var asm in assemblies)
                foreach (var type in asm.GetTypes())
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    found.Add(new PluginInfo
                    {
                        Metadata = meta,
                        Type = type,
                        Location = asm.Location,
                        Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray()
                    });
                }
            s_log.LogInfo(found.Count + " plugins to load");

            ManagerObject = ManagerObject ? ManagerObject : new GameObject("BepInEx_Manager");
            // Duplicate GUIDs make ToDictionary throw here and end Start. BepInEx instead keeps
            // the highest version of a duplicated GUID and skips the others.
            var byGuid = found.ToDictionary(p => p.Metadata.GUID);
            var loaded = new HashSet<string>();
            foreach (var info in Order(found.OrderBy(p => p.Metadata.GUID).ToList(), byGuid))
            {
                // Only the presence of a dependency is checked. BepInEx also refuses a hard
                // dependency loaded below its MinimumVersion and honours BepInIncompatibility and
                // BepInProcess, none of which this stub does.
                var missing = info.Dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !loaded.Contains(d.DependencyGUID)).ToList();
                if (missing.Count > 0)
                {
                    s_log.LogError("Could not load [" + info + "] because it has missing dependencies: " + string.Join(", ", missing.Select(d => d.DependencyGUID)));
                    continue;
                }
                s_log.LogInfo("Loading [" + info + "]");
                PluginInfos[info.Metadata.GUID] = info;
                try
                {
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(info.Type);
                    Plugins.Add(info.Instance);
                    loaded.Add(info.Metadata.GUID);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    s_log.LogError("Error loading [" + info + "]: " + (e.InnerException ?? e));
                }
            }
            s_log.LogInfo("Chainloader startup complete");
        }

        // Dependencies first; otherwise in GUID order.
        private static IEnumerable<PluginInfo> Order(List<PluginInfo> plugins, Dictionary<string, PluginInfo> byGuid)
        {
            var done = new HashSet<string>();
            var result = new List<PluginInfo>();
            void Visit(PluginInfo p, HashSet<string> path)
            {
                if (done.Contains(p.Metadata.GUID) || !path.Add(p.Metadata.GUID)) return;
                foreach (var d in p.Dependencies)
                    if (byGuid.TryGetValue(d.DependencyGUID, out var dep)) Visit(dep, path);
                done.Add(p.Metadata.GUID);
                result.Add(p);
            }
            foreach (var p in plugins) Visit(p, new HashSet<string>());
            return result;
        }
    }
}
