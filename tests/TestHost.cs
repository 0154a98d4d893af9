// One host per test assembly, started as the README's start command starts it; shared by the test projects.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BepInEx.Logging;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static partial class TestHost
{
    public static readonly List<string> Log = new List<string>();

    static TestHost()
    {
        Logger.Listeners.Add(new Capture());
        // The same random draws in every run, so a result does not depend on the run.
        UnityEngine.Random.InitState(20261215);
        GameHost.Start(new HostOptions { Root = NewRoot() });
        Started();
    }

    // What a test assembly sets once its host has started.
    static partial void Started();

    public static void Ensure() { }

    // A separate start of the host with its flags and console lines; returns everything it printed.
    public static string RunHost(string input, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false };
        psi.ArgumentList.Add(typeof(GameHost).Assembly.Location);
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.ArgumentList.Add("--root");
        psi.ArgumentList.Add(NewRoot());
        using var p = Process.Start(psi);
        p.StandardInput.Write(input);
        p.StandardInput.Close();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    private static string NewRoot() => Path.Combine(Path.GetTempPath(), typeof(TestHost).Assembly.GetName().Name + "-" + Path.GetRandomFileName());

    private class Capture : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs e) { lock (Log) Log.Add(e.Data?.ToString()); }
        public void Dispose() { }
    }
}
