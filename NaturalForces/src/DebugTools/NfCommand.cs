/*
 * Defines the client's console command nf. Music previews, reloading sounds and listing
 * environments run on this machine and print right away. Every other subcommand is sent to the
 * server unchanged, which is possible only once a world's routed RPC exists. Status additionally
 * prints this client's own atmosphere, lightning, hail and music state next to the server's
 * answer.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using NaturalForces.Atmosphere;
using NaturalForces.Audio;
using NaturalForces.Core;
using NaturalForces.Hazards;
using NaturalForces.Net;

namespace NaturalForces.DebugTools
{
    /// <summary>
    /// The console command 'nf'. What changes the event goes to the server (admins only, checked
    /// there) and its answer comes back as "[NF] …"; music, sounds and the weather list are this
    /// player's own.
    /// </summary>
    internal class NfCommand : ConsoleCommand
    {
        public override string Name => "nf";

        public override string Help => "Naturgewalten: list, start <id>, stop, phase <A–E>, speed <x>, pause, resume, status, plan, bm, strike, music, reload, env";

        /// <summary>
        /// The subcommands offered for completion; they are the local ones and the server ones
        /// together.
        /// </summary>
        public override List<string> CommandOptionList() => new List<string>
            { "list", "start", "stop", "phase", "speed", "pause", "resume", "status", "plan", "bm", "strike", "music", "reload", "env" };

        public override void Run(string[] args)
        {
            string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            switch (sub)
            {
                case "music":
                    // Off is checked first, so an event that has the id off cannot be previewed.
                    if (args.Length >= 2 && args[1].ToLowerInvariant() == "off")
                    {
                        LayeredMusicManager.StopPreview();
                        Print("Musik-Vorschau beendet.");
                    }
                    else if (args.Length >= 3 && EventRegistry.TryGet(args[1], out EventDefinition def) && EventPhaseExt.TryParse(args[2], out EventPhase phase))
                    {
                        LayeredMusicManager.StartPreview(def.Id, phase);
                        Print($"Musik-Vorschau: {def.Id} Phase {phase.Letter()} – Schichten: {MusicLibrary.Describe(def.Id)}");
                    }
                    else Print("Benutzung: nf music <id> <A–E> | nf music off");
                    return;
                case "reload":
                    // Voices hold the clips that ReloadAll destroys, so they are dropped with them.
                    MusicLibrary.ReloadAll();
                    LayeredMusicManager.DropAllVoices();
                    SoundBank.Reload();
                    Print("Musik und Soundeffekte werden neu geladen.");
                    return;
                case "env":
                    Print(AtmosphereController.ListEnvironments());
                    return;
            }
            // Without routed RPC there is no server to send to, so the server verbs stop here.
            if (ZRoutedRpc.instance == null)
            {
                Print("Erst eine Welt betreten.");
                return;
            }
            // The whole argument array goes to the server, which checks it and parses it again.
            NetSync.SendCommandToServer(args);
            if (sub == "status")
            {
                Print(AtmosphereController.FormatStatus());
                Print(StrikeResolver.FormatStatus() + $"   Hagel: {HailController.Intensity * 100f:0}%");
                Print(LayeredMusicManager.FormatStatus());
            }
        }

        private static void Print(string text)
        {
            // Output is dropped silently when no console exists.
            if (Console.instance != null) Console.instance.Print(text);
        }
    }
}
