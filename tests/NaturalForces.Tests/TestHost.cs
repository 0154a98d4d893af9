// One host per test assembly, started as the README's start command starts it; the year planner
// starts nothing on its own unless a test lets it.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Host;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NaturalForces.Tests
{
    internal static class TestHost
    {
        public static readonly List<string> Log = new List<string>();

        static TestHost()
        {
            Logger.Listeners.Add(new Capture());
            GameHost.Start(new HostOptions { Root = Path.Combine(Path.GetTempPath(), "naturalforces-tests-" + Path.GetRandomFileName()) });
            Plugin.ScheduleEnabled.Value = false;
        }

        public static List<string> Run(string line) => GameHost.Run(line);
        public static string Nf(string line) => string.Join("\n", GameHost.Run("nf " + line));

        // A quiet world: no event, no raid, no creatures; the player healthy at the spawn.
        public static void Reset()
        {
            Run("nf stop");
            Run("nf music off");
            Run("stopevent");
            foreach (var c in Character.GetAllCharacters().ToList()) if (!c.IsPlayer()) Object.DestroyImmediate(c.gameObject);
            Player.m_localPlayer.m_health = 100f;
            Player.m_localPlayer.AttachStop();
            Run("goto 0 0");
        }

        public static List<Character> Horde() =>
            Character.GetAllCharacters().Where(c => !c.IsPlayer() && c.m_nview.GetZDO().GetBool("nf_bm_spawn")).ToList();

        // A separate start of the host with its flags and console input; returns everything it printed.
        public static string RunHost(string input, params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false };
            psi.ArgumentList.Add(typeof(GameHost).Assembly.Location);
            foreach (var a in args) psi.ArgumentList.Add(a);
            psi.ArgumentList.Add("--root");
            psi.ArgumentList.Add(Path.Combine(Path.GetTempPath(), "naturalforces-tests-" + Path.GetRandomFileName()));
            using var p = Process.Start(psi);
            p.StandardInput.Write(input);
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        private class Capture : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs e) { lock (Log) Log.Add(e.Data?.ToString()); }
            public void Dispose() { }
        }
    }
}
