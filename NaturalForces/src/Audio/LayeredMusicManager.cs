/*
 * Each frame Tick works out which event, phase and progress to score, either from a debug preview
 * or from EventDirector. It then makes sure every music layer has a looping AudioSource, gives
 * each voice a target volume and fades the voices toward their targets. It also computes the gain
 * for the game's own music. All voices live in one shared list keyed by event id and layer object.
 * Layers of the same event and phase are started together on the DSP clock. Voices of an event
 * that is no longer running are destroyed once they have faded to zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NaturalForces.Core;
using UnityEngine;

namespace NaturalForces.Audio;

/// <summary>
/// Mischt den eigenen Event-Score live mit der Vanilla-Musik: mehrere Ebenen laufen synchron
/// mit je eigener Lautstärke, die aus der Phase des Events und ihrem Fortschritt berechnet wird.
/// </summary>
public static class LayeredMusicManager
{
    /// <summary>
    /// One sounding layer. Volume is the linear fade position from 0 to 1 and moves toward Target
    /// every tick; the source's real volume is a smoothstep of it.
    /// </summary>
    private class Voice
    {
        public string EventId;
        public MusicLayerClip Layer;
        public AudioSource Source;
        public float Volume;
        public float Target;
    }

    private static readonly List<Voice> _voices = new();
    /// <summary>
    /// A preview ramps its progress from 0 to 1 over this time, so 15 seconds after StartPreview
    /// the progress is 0.5.
    /// </summary>
    private const float PreviewRampSeconds = 30f;

    /// <summary>
    /// Starts at full volume and glides by at most 0.5 per second toward the ducked floor computed
    /// in Tick.
    /// </summary>
    private static float _vanillaGain = 1f;
    public static float VanillaGain => _vanillaGain;

    // Dedicated Server spielt keine Musik: dort gibt es normalerweise keinen Grafikdevice.
    private static bool IsHeadless =>
        SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
        || (ZNet.instance != null && ZNet.instance.IsDedicated());

    /// <summary>
    /// While set, the preview replaces the EventDirector state in Tick. Calling it again restarts
    /// the 30-second ramp.
    /// </summary>
    public static void StartPreview(string eventId, EventPhase phase)
    {
        _previewEvent = eventId;
        _previewPhase = phase;
        _previewStart = Time.unscaledTime;
    }

    public static void StopPreview() => _previewEvent = null;

    private static GameObject _root;
    private static string _previewEvent;
    private static EventPhase _previewPhase;
    private static float _previewStart;
    /// <summary>
    /// Set during every Tick. Comparing it with the previous tick's value catches the moment the
    /// champion appears.
    /// </summary>
    private static bool _waitingForChampion;
    private static bool _wasWaitingForChampion;
    private static float _fastFadeUntil;

    /// <summary>
    /// The list is emptied after the sources are destroyed. The next Tick rebuilds voices through
    /// EnsureVoices if an event is still sounding.
    /// </summary>
    public static void DropAllVoices()
    {
        foreach (var v in _voices)
        {
            if (v.Source != null) UnityEngine.Object.Destroy(v.Source);
        }
        _voices.Clear();
    }

    public static void Tick()
    {
        if (IsHeadless) return;
        float dt = Time.unscaledDeltaTime;

        if (_previewEvent != null && ZNet.instance == null)
        {
            // Debug-Vorschau ohne Welt spielt nicht hinter dem Hauptmenü weiter.
            StopPreview();
        }

        // Welchen Event, welche Phase und welchen Fortschritt hören wir gerade?
        string eventId = null;
        EventPhase phase = EventPhase.None;
        float progress = 0f;
        // With no event, this default of 60 seconds only caps the crossfade length further down.
        double phaseSeconds = 60;

        if (_previewEvent != null)
        {
            eventId = _previewEvent;
            phase = _previewPhase;
            progress = Mathf.Clamp01((Time.unscaledTime - _previewStart) / PreviewRampSeconds);
            // An Omens preview maps its ramp onto the range from OmensMusicStart to 1, so the
            // music starts at once. For example, with a start of 0.4, after 15 seconds the
            // progress is 0.7.
            if (phase == EventPhase.Omens)
                progress = Mathf.Lerp(Plugin.OmensMusicStart.Value, 1f, progress);
            phaseSeconds = 60;
        }
        else
        {
            var state = EventDirector.Current;
            var def = state.Definition;
            if (state.IsActive && def != null)
            {
                double now = EventDirector.Now;
                double day = EventDirector.DayLengthSec;
                eventId = state.EventId;
                phase = state.Phase;
                progress = state.PhaseProgress(now, day);
                // Dividing by Speed shortens the phase in seconds, which lowers the crossfade cap
                // for faster events.
                phaseSeconds = state.PhaseSeconds(phase, day) / state.Speed;
            }
        }

        // GetLayers returns null while clips are still loading. In that case no voices are added
        // and every existing voice fades toward zero.
        var layers = eventId != null ? MusicLibrary.GetLayers(eventId) : null;
        if (layers != null) EnsureVoices(eventId, layers);

        // Targets are cleared each tick, so only the voices that AssignTargets chooses this tick
        // keep sounding; the rest fade out.
        foreach (var v in _voices)
            v.Target = 0f;

        _waitingForChampion = false;
        if (layers != null && layers.Count > 0)
            AssignTargets(eventId, layers, phase, progress);

        // When the wait for the champion ends, the main-phase music fades in within 1 second for
        // the next 4 seconds.
        if (_wasWaitingForChampion && !_waitingForChampion)
            _fastFadeUntil = Time.unscaledTime + 4f;
        _wasWaitingForChampion = _waitingForChampion;

        // The crossfade length is held between 0.3 seconds and a quarter of the phase length. For
        // example, a setting of 8 with a 20-second phase gives 5 seconds.
        float fade = Mathf.Clamp(Plugin.CrossfadeSeconds.Value, 0.3f, Mathf.Max(0.3f, (float)phaseSeconds * 0.25f));
        if (Time.unscaledTime < _fastFadeUntil) fade = 1f;

        UpdateVoices(dt, fade);

        // An event without layers leaves the game's music as it is.
        float vanillaTarget = layers?.Count == 0 ? 1f : _previewEvent != null ? 0f : VanillaGainForPhase(phase, progress);
        // The duck strength scales how far the game's music drops. With a strength of 0.6 and a
        // target of 0, the floor is 0.4.
        float vanillaFloor = 1f - Plugin.VanillaDuckStrength.Value * (1f - vanillaTarget);
        // Vanilla-Lautstärke gleitet langsam zum Zielwert.
        _vanillaGain = Mathf.MoveTowards(_vanillaGain, vanillaFloor, dt / 2f);
    }

    /// <summary>
    /// During Omens the game's music fades out smoothly between progress 0 and OmensVanillaFadeOut.
    /// With that setting at 0.5 and a progress of 0.25 the gain is 0.5. During Recovery it comes
    /// back between RecoveryVanillaReturn and 1, and every other active phase silences it.
    /// </summary>
    private static float VanillaGainForPhase(EventPhase phase, float progress)
    {
        switch (phase)
        {
            case EventPhase.None:
                return 1f;
            case EventPhase.Omens:
                return 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, Plugin.OmensVanillaFadeOut.Value, progress));
            case EventPhase.Recovery:
                return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(Plugin.RecoveryVanillaReturn.Value, 1f, progress));
            default:
                return 0f;
        }
    }

    private static void EnsureVoices(string eventId, List<MusicLayerClip> layers)
    {
        if (_root == null)
        {
            _root = new GameObject("NaturalForces_Music");
            // The root survives scene loads, so the sources added to it keep playing.
            UnityEngine.Object.DontDestroyOnLoad(_root);
        }
        // A voice for every layer that has none, also beside voices of this event still fading out.
        foreach (var layer in layers.Where(l => !_voices.Any(v => v.EventId == eventId && v.Layer == l)))
        {
            var src = _root.AddComponent<AudioSource>();
            src.clip = layer.Clip;
            src.loop = true;
            src.playOnAwake = false;
            src.spatialBlend = 0f;
            src.priority = 0;
            src.bypassReverbZones = true;
            // New sources start silent and stopped; UpdateVoices schedules their playback.
            src.volume = 0f;
            _voices.Add(new Voice { EventId = eventId, Layer = layer, Source = src });
        }
    }

    // --- Mischen ---

    private static bool HasPhase(List<MusicLayerClip> layers, EventPhase p) =>
        layers.Any(l => l.Phase == p);

    // Hat dieses Event einen Blutmond-Champion, der noch nicht erschienen ist?
    private static bool WaitingForChampion(string eventId)
    {
        // A preview never waits for the champion.
        if (_previewEvent != null || !Plugin.BloodMoonChampion.Value) return false;
        var state = EventDirector.Current;
        if (state.EventId != eventId || state.ChampionArrived) return false;
        return state.Definition?.BloodMoon != null;
    }

    /// <summary>
    /// overall scales all chosen layers together, while inPhase staggers when each layer enters.
    /// </summary>
    private static void AssignTargets(string eventId, List<MusicLayerClip> layers, EventPhase phase, float progress)
    {
        EventPhase musicPhase = EventPhase.None;
        bool wholePhase = false;
        float overall = 1f;
        float inPhase = progress;

        switch (phase)
        {
            case EventPhase.Omens:
                musicPhase = HasPhase(layers, EventPhase.Omens) ? EventPhase.Omens : EventPhase.None;
                inPhase = Mathf.InverseLerp(Plugin.OmensMusicStart.Value, 1f, progress);
                // Before OmensMusicStart, overall is 0, so the method returns without giving any
                // voice a target.
                overall = progress < Plugin.OmensMusicStart.Value ? 0f : Mathf.SmoothStep(0f, 1f, inPhase);
                break;

            case EventPhase.Intensify:
            case EventPhase.Peak:
                // Solange der Blutmond-Champion noch nicht erschienen ist, bleibt die Musik der Hauptphase aus.
                _waitingForChampion = phase == EventPhase.Peak && WaitingForChampion(eventId);
                musicPhase = _waitingForChampion ? EventPhase.Intensify : phase;
                // Without layers for the wanted phase, the loop steps down to lower EventPhase
                // values until one has layers. If none does, the return below ends the method.
                while (musicPhase >= EventPhase.Omens && !HasPhase(layers, musicPhase))
                    musicPhase--;
                wholePhase = musicPhase != phase; // bei Fallback auf Bedrohung oder Omens die ganze Zeit
                break;

            case EventPhase.Fading:
                if (HasPhase(layers, EventPhase.Fading))
                {
                    musicPhase = EventPhase.Fading;
                }
                else
                {
                    musicPhase = EventPhase.Peak; // letzter Rest der Hauptphase schwillt ab
                    while (musicPhase >= EventPhase.Omens && !HasPhase(layers, musicPhase))
                        musicPhase--;
                    wholePhase = true;
                    // Without Fading layers, the fallback music drops linearly with the phase
                    // progress.
                    overall = 1f - progress;
                }
                break;

            case EventPhase.Recovery:
                if (HasPhase(layers, EventPhase.Recovery))
                {
                    musicPhase = EventPhase.Recovery;
                    float returnEnd = Plugin.RecoveryVanillaReturn.Value;
                    // Recovery music stays at full volume until half of RecoveryVanillaReturn,
                    // then falls to silence at that value. With 0.6, it is full at 0.3, half at
                    // 0.45 and silent at 0.6.
                    overall = 1f - Mathf.InverseLerp(returnEnd * 0.5f, returnEnd, progress);
                }
                break;
        }

        if (musicPhase < EventPhase.Omens || overall <= 0f) return;

        var voices = _voices.Where(v => v.EventId == eventId && v.Layer.Phase == musicPhase).ToList();
        int n = voices.Count;
        for (int i = 0; i < n; i++)
        {
            // Voices enter one after another in the order they were created. Voice i joins once
            // inPhase reaches 0.5·i/(n−1); with three voices that is at 0, 0.25 and 0.5.
            bool active = wholePhase || n == 1 || inPhase >= 0.5f * i / (n - 1);
            voices[i].Target = active ? Mathf.Clamp01(overall) : 0f;
        }
    }

    private static void UpdateVoices(float dt, float fadeSeconds)
    {
        // Sending sources through the game's music mixer group makes the game's own music settings
        // apply to them as well.
        var vanillaGroup = MusicMan.instance != null ? MusicMan.instance.m_musicMixer : null;
        float musicVolume = Plugin.EventMusicVolume.Value * MusicMan.m_masterMusicVolume;

        // Neue Ebenen einer Event/Phasen-Kombination gemeinsam starten, damit sie synchron bleiben.
        foreach (var group in _voices.GroupBy(v => v.EventId + "|" + (int)v.Layer.Phase))
        {
            bool anyTarget = group.Any(v => v.Target > 0f);
            bool anyStopped = group.Any(v => v.Source != null && !v.Source.isPlaying);
            // A group starts when one of its sources does not play (a new layer beside a playing one
            // restarts them all). They are rewound and scheduled on the DSP clock 0.1 seconds ahead,
            // so all layers stay sample-aligned.
            if (anyTarget && anyStopped)
            {
                double start = AudioSettings.dspTime + 0.1;
                foreach (var v in group)
                {
                    if (v.Source == null) continue;
                    v.Source.timeSamples = 0;
                    v.Source.PlayScheduled(start);
                }
            }
        }

        // A full fade from 0 to 1 takes fadeSeconds. With dt 0.02 and a fade of 5 seconds, each
        // step is 0.004.
        float step = dt / fadeSeconds;
        // The list is walked backwards because entries are removed during the loop.
        for (int i = _voices.Count - 1; i >= 0; i--)
        {
            var v = _voices[i];
            if (v.Source == null)
            {
                _voices.RemoveAt(i);
                continue;
            }
            v.Volume = Mathf.MoveTowards(v.Volume, v.Target, step);
            if (vanillaGroup != null && v.Source.outputAudioMixerGroup != vanillaGroup)
                v.Source.outputAudioMixerGroup = vanillaGroup;
            v.Source.volume = Mathf.SmoothStep(0f, 1f, v.Volume) * musicVolume;

            // A source stops only when its whole event and phase group is silent. A later restart
            // then goes through the scheduled start above and realigns every layer.
            if (v.Volume <= 0f && v.Target <= 0f && v.Source.isPlaying
                && !_voices.Any(o => o.EventId == v.EventId && o.Layer.Phase == v.Layer.Phase
                                     && (o.Target > 0f || o.Volume > 0f)))
            {
                v.Source.Stop();
            }

            // Ebenen eines abgelaufenen Events verschwinden irgendwann ganz.
            bool running = v.EventId == (_previewEvent ?? (EventDirector.Current.IsActive ? EventDirector.Current.EventId : null));
            if (!running && v.Volume <= 0f)
            {
                UnityEngine.Object.Destroy(v.Source);
                _voices.RemoveAt(i);
            }
        }
    }

    // --- Statusbericht ---

    public static string FormatStatus()
    {
        // The report shows one line per voice, giving its current and target percentage and
        // marking sources that are not playing.
        var sb = new System.Text.StringBuilder();
        if (IsHeadless)
            return "Musik: Dedicated Server – keine Wiedergabe.";

        sb.AppendLine(_previewEvent != null
            ? $"Musik-Vorschau: {_previewEvent} Phase {_previewPhase.Letter()} (nur bei dir) – beenden mit 'nf music off'"
            : "Musik folgt dem Event-Zustand.");
        sb.AppendLine($"Vanilla-Musik: {_vanillaGain * 100f:0}%   Event-Musik-Lautstärke: {Plugin.EventMusicVolume.Value * 100f:0}%");
        if (_voices.Count == 0)
            sb.Append("Keine Event-Schichten aktiv.");
        foreach (var v in _voices)
        {
            sb.AppendLine($"  {v.EventId}/{v.Layer.Name}{(v.Layer.IsPlaceholder ? " (Platzhalter)" : "")}: "
                          + $"{v.Volume * 100f:0}% → {v.Target * 100f:0}%"
                          + (v.Source != null && v.Source.isPlaying ? "" : "  [gestoppt]"));
        }
        return sb.ToString().TrimEnd();
    }

}
