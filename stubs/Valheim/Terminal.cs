// Stand-in for the game's console: Terminal with its registered commands and Console.instance.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate object ConsoleEventFailable(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    // Every line the console shows, oldest first.
    public List<string> m_chatBuffer = new List<string>();

    public class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
        public string[] Args { get; }
        public string FullLine { get; }
        public Terminal Context { get; }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
        public int TryParameterInt(int i, int defaultValue = 1) => Args.Length > i && int.TryParse(Args[i], out int v) ? v : defaultValue;
        public float TryParameterFloat(int i, float defaultValue = 1f) =>
            Args.Length > i && float.TryParse(Args[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : defaultValue;
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat, IsNetwork, OnlyServer, IsSecret;
        private readonly ConsoleEvent m_action;
        private readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null)
        {
            Command = command.ToLower();
            Description = description;
            m_action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            m_tabOptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        public List<string> GetTabOptions() => m_tabOptionsFetcher?.Invoke();

        public object RunAction(ConsoleEventArgs args)
        {
            m_action(args);
            return true;
        }
    }

    /// <summary>
    /// skipAllowedCheck is ignored and nothing is checked before a command runs, so every
    /// registered command runs, cheat, network and server-only ones alike. The game's console
    /// instead refuses a cheat command while cheats are off.
    /// </summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLower(), out var command))
        {
            try { command.RunAction(args); }
            catch (Exception e) { AddString("Error running " + args[0] + ": " + e.Message); Debug.LogException(e); }
        }
        else if (!silentFail) AddString("Unknown command " + args[0]);
    }

    public void AddString(string text) => m_chatBuffer.Add(text);
}

public class Console : Terminal
{
    private static Console m_instance;
    public static Console instance => m_instance;

    private void Awake() => m_instance = this;
    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    public void Print(string text) => AddString(text);
}

public class FejdStartup : MonoBehaviour
{
    private static FejdStartup m_instance;
    public static FejdStartup instance => m_instance;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Awake() => m_instance = this;
    private void OnDestroy() { if (m_instance == this) m_instance = null; }
}
