using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NaturalForces.Core;
using UnityEngine;
using UnityEngine.Networking;

namespace NaturalForces.Audio;

/// <summary>
/// IsPlaceholder marks placeholder files, generated tones and the vanilla peak clip. IsVanilla
/// marks a clip taken from the game, which ReloadAll never destroys.
/// </summary>
public class MusicLayerClip
{
    public string Name;
    public EventPhase Phase;
    public AudioClip Clip;
    public bool IsPlaceholder;
    public bool IsVanilla;
}

/// <summary>
/// Event-Musik aus dem Ordner music/{event-id}/ neben der Plugin-Datei.
/// Jeder Dateiname beginnt mit einem Phasenbuchstaben: A_wind.ogg, D_taiko.ogg, E_rage.ogg.
/// Mehrere Dateien je Phase sind erlaubt; sie setzen im Verlauf der Phase nacheinander ein.
/// Fehlen Dateien, werden Platzhalter-Dateien oder erzeugte Test-Töne genutzt, sonst bleibt es bei der Vanilla-Musik.
/// </summary>
public static class MusicLibrary
{
    public const string PlaceholderFolder = "_placeholder";

    public static string MusicRoot => Path.Combine(
        Path.GetDirectoryName(Plugin.Instance.Info.Location) ?? "", "music");

    /// <summary>
    /// A phase letter A to E in either case, optionally followed by an underscore, hyphen or space
    /// and any name. "B" alone matches, but "Bwind" does not.
    /// </summary>
    private static readonly Regex FileNamePattern = new(
        @"^([A-Ea-e])(?:[_\- ](.*))?$", RegexOptions.Compiled);

    private enum LoadState { Loading, Ready }
    private class EventMusic
    {
        public LoadState State;
        public readonly List<MusicLayerClip> Layers = new();
    }

    /// <summary>
    /// An entry is added on the first request and stays Loading until its coroutine finishes.
    /// </summary>
    private static readonly Dictionary<string, EventMusic> _cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null for an empty id and while loading, and the first call starts the load. Callers
    /// poll again each tick. A ready list may be empty.
    /// </summary>
    public static List<MusicLayerClip> GetLayers(string eventId)
    {
        if (string.IsNullOrEmpty(eventId)) return null;
        if (_cache.TryGetValue(eventId, out var music))
            return music.State == LoadState.Ready ? music.Layers : null;

        music = new EventMusic { State = LoadState.Loading };
        _cache[eventId] = music;
        Plugin.Instance.StartCoroutine(LoadEvent(eventId, music, _generation));
        return null;
    }

    private static int _generation;

    public static void ReloadAll()
    {
        // Loads already running see a different generation. They stop adding clips and never mark
        // their discarded entry Ready.
        _generation++;
        foreach (var m in _cache.Values)
        {
            foreach (var layer in m.Layers)
            {
                // Eigen erzeugte Clips nicht jedes Mal neu bauen.
                if (Owned(layer))
                    UnityEngine.Object.Destroy(layer.Clip);
            }
        }
        _cache.Clear();
    }

    /// <summary>A clip loaded from a file: neither the game's nor a generated tone, which are reused.</summary>
    private static bool Owned(MusicLayerClip layer) =>
        layer.Clip != null && !layer.IsVanilla && !layer.Clip.name.StartsWith("nf_ph_");

    public static string Describe(string eventId)
    {
        if (!_cache.TryGetValue(eventId ?? "", out var m)) return "nicht geladen";
        if (m.State == LoadState.Loading) return "lädt …";
        if (m.Layers.Count == 0) return "keine Musik";
        return string.Join(", ", m.Layers.Select(l => $"{l.Phase.Letter()}:{l.Name}{(l.IsPlaceholder ? "*" : "")}"));
    }

    private static List<string> FindAudioFiles(string dir)
    {
        if (!Directory.Exists(dir)) return new List<string>();
        // The file-name order decides the order in which layers of a phase enter. The sort is by
        // string, so D_10 comes before D_2.
        return Directory.GetFiles(dir)
            .Where(f => f.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase)
                     || f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static IEnumerator LoadEvent(string eventId, EventMusic music, int generation)
    {
        string dir = Path.Combine(MusicRoot, eventId);
        // Ohne eigene Dateien werden, falls erlaubt, die Platzhalter-Dateien des Events genutzt.
        var files = FindAudioFiles(dir);
        bool usingPlaceholderFiles = false;
        // The placeholder folder is used only when the event folder has no audio file at all.
        if (files.Count == 0 && Plugin.PlaceholderMusic.Value)
        {
            string ph = Path.Combine(Path.Combine(MusicRoot, PlaceholderFolder), eventId);
            files = FindAudioFiles(ph);
            usingPlaceholderFiles = files.Count > 0;
            if (usingPlaceholderFiles) dir = ph;
        }

        foreach (var path in files)
        {
            string stem = Path.GetFileNameWithoutExtension(path);
            var m = FileNamePattern.Match(stem);
            if (!m.Success || !EventPhaseExt.TryParse(m.Groups[1].Value, out var phase))
            {
                Plugin.Log.LogWarning($"Musikdatei ignoriert (Name muss mit A_ bis E_ beginnen): {path}");
                continue;
            }

            AudioClip clip = null;
            yield return LoadClip(path, c => clip = c);
            // Checked after each clip, since a reload may have happened while it loaded; the clip
            // is then freed, as ReloadAll freed the ones already added.
            if (generation != _generation) { if (clip != null) UnityEngine.Object.Destroy(clip); yield break; }
            if (clip == null) continue;
            clip.name = eventId + "/" + stem;
            music.Layers.Add(new MusicLayerClip { Name = stem, Phase = phase, Clip = clip,
                IsPlaceholder = usingPlaceholderFiles });
        }

        // Keine Datei geladen und Platzhalter erlaubt: erzeugte Test-Töne für bekannte Events.
        if (music.Layers.Count == 0 && Plugin.PlaceholderMusic.Value
            && EventRegistry.TryGet(eventId, out _))
        {
            music.Layers.AddRange(PlaceholderMusic.CreateLayers());
            Plugin.Log.LogInfo($"Keine Musik für '{eventId}' gefunden – nutze erzeugte Test-Töne.");
        }
        else
        {
            Plugin.Log.LogInfo($"Musik für '{eventId}': {music.Layers.Count} Schicht(en) aus {dir}{(usingPlaceholderFiles ? " (Platzhalter)" : "")}.");
        }

        ApplyVanillaPeakMusic(eventId, music);

        if (generation == _generation)
            music.State = LoadState.Ready;
    }

    // --- Vanilla-Musik in der Hauptphase ---
    // Wird nur genutzt, wenn kein eigenes Peak-Sample vorliegt. Den Clip einmal beim Laden der
    // Event-Musik auflösen und merken, statt ihn jeden Tick in MusicMan zu suchen.
    private static void ApplyVanillaPeakMusic(string eventId, EventMusic music)
    {
        if (!EventRegistry.TryGet(eventId, out var def)
            || string.IsNullOrEmpty(def.PeakVanillaMusic)) return;
        // A real Peak file wins. Placeholder Peak layers get replaced below.
        if (music.Layers.Any(l => l.Phase == EventPhase.Peak && !l.IsPlaceholder)) return;

        var mm = MusicMan.instance;
        if (mm == null || mm.m_music == null) return;
        string key = def.PeakVanillaMusic.ToLowerInvariant();
        // Exact name first, then a substring match without "boss_". For example, "boss_x" matches
        // any name containing "x".
        var named = mm.m_music.FirstOrDefault(m => m != null && m.m_name != null && m.m_name.ToLowerInvariant() == key)
                    ?? mm.m_music.FirstOrDefault(m => m != null && m.m_name != null && m.m_name.ToLowerInvariant().Contains(key.Replace("boss_", "")));
        var clip = named?.m_clips?.FirstOrDefault(c => c != null);
        if (clip == null)
        {
            Plugin.Log.LogWarning($"Vanilla-Musik '{def.PeakVanillaMusic}' nicht gefunden. Vorhanden: "
                + string.Join(", ", mm.m_music.Where(m => m != null).Select(m => m.m_name)));
            return;
        }
        // Peak clips loaded from placeholder files are freed; the generated tones are kept for reuse.
        foreach (var l in music.Layers)
            if (l.Phase == EventPhase.Peak && Owned(l)) UnityEngine.Object.Destroy(l.Clip);
        music.Layers.RemoveAll(l => l.Phase == EventPhase.Peak);
        music.Layers.Add(new MusicLayerClip
        {
            Name = "vanilla_" + named.m_name,
            Phase = EventPhase.Peak,
            Clip = clip,
            IsPlaceholder = true,
            IsVanilla = true
        });
        Plugin.Log.LogInfo($"Hauptphase von '{eventId}' spielt Vanilla-Musik '{named.m_name}'.");
    }

    internal static IEnumerator LoadClip(string path, Action<AudioClip> done)
    {
        var type = path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)
            ? AudioType.WAV : AudioType.OGGVORBIS;
        // Das absolute URI haelt Leer- und Sonderzeichen im Pfad ebenso wie Laufwerksbuchstaben korrekt.
        using var req = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, type);
        if (req.downloadHandler is DownloadHandlerAudioClip handler)
        {
            // The whole file is loaded before GetContent and kept compressed in memory.
            handler.streamAudio = false;
            handler.compressed = true;
        }
        yield return req.SendWebRequest();
        if (req.result != UnityWebRequest.Result.Success)
        {
            Plugin.Log.LogWarning($"Musikdatei konnte nicht geladen werden: {path} ({req.error})");
            // done is called exactly once on every path, with null on failure.
            done(null);
            yield break;
        }
        var clip = DownloadHandlerAudioClip.GetContent(req);
        // Clips of 0.1 seconds or shorter are rejected.
        if (clip == null || clip.length <= 0.1f)
        {
            Plugin.Log.LogWarning($"Musikdatei leer oder ungültig: {path}");
            done(null);
            yield break;
        }
        done(clip);
    }
}
