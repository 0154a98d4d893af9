// Stand-in for Unity's Debug, Application, Resources and LayerMask: log messages go to
// Application.logMessageReceived (the loader stand-in forwards them to its log).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13, WindowsServer = 46, LinuxServer = 47 }

    public static class Debug
    {
        public static bool isDebugBuild => false;
        public static void Log(object message) => Application.Emit(message, LogType.Log);
        public static void Log(object message, Object context) => Log(message);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarning(object message) => Application.Emit(message, LogType.Warning);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogError(object message) => Application.Emit(message, LogType.Error);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void LogException(Exception e) => Application.Emit(e, LogType.Exception);
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f) { }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        public static bool isPlaying => true;
        public static bool isBatchMode { get; set; }
        public static bool isFocused => true;
        public static string version => "0.221.4";
        public static string unityVersion => "2022.3.50f1";
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string dataPath => System.IO.Path.Combine(AppContext.BaseDirectory, "valheim_Data");
        public static string persistentDataPath => System.IO.Path.Combine(AppContext.BaseDirectory, "persistent");
        public static string streamingAssetsPath => System.IO.Path.Combine(dataPath, "StreamingAssets");
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Does nothing here; in Unity it closes the player.
        /// </summary>
        public static void Quit() { }

        internal static void Emit(object message, LogType type)
        {
            string text = message?.ToString() ?? "Null";
            // The stack trace is always empty here, while Unity normally passes the caller's stack
            // trace.
            if (logMessageReceived != null) logMessageReceived(text, "", type);
            else System.Console.Error.WriteLine("[" + type + "] " + text);
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_live.Values.OfType<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.s_live.Values.Where(type.IsInstanceOfType).ToArray();
        /// <summary>
        /// Always null here; Unity loads the asset at that path from a Resources folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
        /// <summary>
        /// Completes at once and unloads nothing; in Unity it frees unreferenced assets over later
        /// frames.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Complete(); return op; }
    }

    public struct LayerMask
    {
        private static readonly List<string> s_layers = new List<string>
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain",
            "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox",
            "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv",
            "vehicle", "", "", "smoke"
        };

        private int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : s_layers.IndexOf(layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < s_layers.Count ? s_layers[layer] : "";
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }
}
