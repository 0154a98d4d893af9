/*
 * Keeps a single process-wide table of event definitions, keyed by id with case ignored.
 * RegisterDefaults fills it with seven built-in events, each built by chaining configuration calls
 * on a new EventDefinition. Every storm event calls StormProfile and so gets its own freshly built
 * atmosphere profile instead of a shared instance. Register replaces rather than adds, so running
 * RegisterDefaults twice, or registering a definition later under a built-in id, leaves one entry
 * per id with the last one winning. EventState resolves its EventId through TryGet each time its
 * Definition is read, so later registrations are picked up by existing states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NaturalForces.Atmosphere;
using NaturalForces.BloodMoon;
using NaturalForces.Compat;
using NaturalForces.Hazards;
using UnityEngine;

namespace NaturalForces.Core
{
    /// <summary>
    /// Registry for event definitions (built-ins and later external ones).
    /// </summary>
    public static class EventRegistry
    {
        /// <summary>
        /// Ordinal, case-insensitive keys make "Superstorm" and "superstorm" the same entry. The
        /// comparison does not depend on the current culture, so lookups of ids like "odinswrath"
        /// behave the same on every machine. Because of this comparer, two ids that differ only in
        /// case can never both be present.
        /// </summary>
        private static readonly Dictionary<string, EventDefinition> _events =
            new Dictionary<string, EventDefinition>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Sorting uses the default string comparer, not the dictionary's key comparer, so the
        /// order is stable and independent of insertion order. The query is lazy: each enumeration
        /// reads the dictionary as it is at that moment, so definitions registered after All was
        /// obtained still appear.
        /// </summary>
        public static IEnumerable<EventDefinition> All => _events.Values.OrderBy(e => e.Id);

        /// <summary>
        /// The indexer assignment overwrites an existing entry with the same case-insensitive id
        /// instead of throwing as Add would. For example, registering a custom "SuperStorm" after
        /// RegisterDefaults replaces the built-in "superstorm". A null def fails when its Id is
        /// read, and a null Id is rejected by the dictionary.
        /// </summary>
        public static void Register(EventDefinition def) => _events[def.Id] = def;

        /// <summary>
        /// A null id is mapped to an empty string because Dictionary throws on a null key. Lookup
        /// then fails normally unless something was registered under that id. EventState.Definition
        /// relies on this to return null for a blank or unknown EventId, which makes PhaseSeconds
        /// fall back to 1 and PhaseProgress return 0.
        /// </summary>
        public static bool TryGet(string id, out EventDefinition def) =>
            _events.TryGetValue(id ?? "", out def);

        // ---------- registration of built-ins ----------

        // The atmosphere profiles are intentionally mild: they must combine well with
        // BiomeManager, Serene Climate, WindSystem and Seasons and not disturb them.
        public static void RegisterDefaults()
        {
            // 0) Short test event – for trying things out (# naturalforces start test 1 fixed).
            Register(new EventDefinition("test", "Testevent (kurz)",
                    wOmens: 0.2f, wIntensify: 0.2f, wPeak: 0.2f, wFading: 0.2f, wRecovery: 0.2f)
                .Fixed(0.25f)
                .WithAtmosphere(StormProfile())
                .WithLightning(new LightningProfile())
                .WithHail(new HailProfile()));

            // 1) Superstorm – the flagship, lightning included.
            Register(new EventDefinition("superstorm", "Supersturm",
                    wOmens: 0.35f, wIntensify: 0.2f, wPeak: 0.15f, wFading: 0.1f, wRecovery: 0.2f)
                .Seasons(NfSeason.Spring, NfSeason.Fall)
                .WithAtmosphere(StormProfile())
                .WithLightning(new LightningProfile())
                .WithHail(new HailProfile())
                .Auto());

            // 2) Odin's Wrath – violet, overcast, thunderstorm.
            Register(new EventDefinition("odinswrath", "Odin's Wrath",
                    wOmens: 0.4f, wIntensify: 0.2f, wPeak: 0.1f, wFading: 0.1f, wRecovery: 0.2f)
                .Seasons(NfSeason.Winter)
                .WithAtmosphere(new AtmosphereProfile
                {
                    FogColor          = new Color(0.20f, 0.17f, 0.30f),
                    FogDensity        = 0.015f,
                    AmbientTint       = new Color(0.75f, 0.70f, 1.00f),
                    AmbientBrightness = 0.5f,
                    SunTint           = new Color(0.6f, 0.55f, 1.0f),
                    SunBrightness     = 0.30f,
                    CloudCover        = 1.0f,
                    Wind              = 0.85f,
                }
                .Env(EventPhase.Intensify, 0.6f, "ThunderStorm")
                .Env(EventPhase.Recovery, 0.2f)));

            // 3) Great Blood Moon
            Register(new EventDefinition("bloodmoon", "Großer Blutmond",
                    wOmens: 0.3f, wIntensify: 0.15f, wPeak: 0.3f, wFading: 0.1f, wRecovery: 0.15f)
                .Seasons(NfSeason.Fall)
                .StartWindow(0.43f, 0.50f)
                .WithAtmosphere(new AtmosphereProfile
                {
                    FogColor              = new Color(0.62f, 0.14f, 0.10f),
                    FogDensity            = 0.006f,
                    AmbientTint           = new Color(1f, 0.6f, 0.55f),
                    AmbientBrightness     = 1.5f,
                    AmbientTarget         = new Color(0.62f, 0.22f, 0.18f), // overrides the nighttime ambient
                    AmbientTargetStrength = 0.7f,
                    SunTint               = new Color(1f, 0.4f, 0.32f),
                    SunBrightness         = 3.0f,
                    UseBloodMoonBrightness = true,
                    SkyColor        = new Color(0.9f, 0.08f, 0.1f),
                    MoonColor       = new Color(1f, 0.02f, 0.06f),
                    SuperMoon       = true,
                    SuperMoonDegrees = 9f,
                    SuperMoonColor  = new Color(1f, 0.2f, 0.12f),
                    CloudCover        = 0f,
                    RainBoost         = 0f,
                    Wind              = 0.25f,
                    WindDirectionTakeover = 1.0f,
                }
                .Env(EventPhase.Intensify, 0f, "Clear")
                .Env(EventPhase.Recovery, 0f))
                .WithBloodMoon(new BloodMoonProfile())
                .PeakMusic("boss_eikthyr")
                .Auto());

            // 4) Eerie night – dense night fog, cold, no wind
            Register(new EventDefinition("eerienight", "Gruselnacht",
                    wOmens: 0.3f, wIntensify: 0.15f, wPeak: 0.3f, wFading: 0.1f, wRecovery: 0.15f)
                .Seasons(NfSeason.Fall, NfSeason.Winter)
                .WithAtmosphere(new AtmosphereProfile
                {
                    FogColor          = new Color(0.10f, 0.11f, 0.12f),
                    FogDensity        = 0.040f,
                    AmbientTint       = new Color(0.85f, 0.9f, 1.0f),
                    AmbientBrightness = 0.4f,
                    SunTint           = new Color(0.8f, 0.85f, 1.0f),
                    SunBrightness     = 0.35f,
                    CloudCover        = 0.8f,
                    Wind              = 0.10f,
                    WindDirectionTakeover = 1.0f,
                }));

            // 5) Fire storm – oranged, warm, scorching wind.
            Register(new EventDefinition("firestorm", "Feuersturm",
                    wOmens: 0.3f, wIntensify: 0.2f, wPeak: 0.15f, wFading: 0.1f, wRecovery: 0.25f)
                .Seasons(NfSeason.Summer)
                .WithAtmosphere(new AtmosphereProfile
                {
                    FogColor          = new Color(0.55f, 0.28f, 0.10f),
                    FogDensity        = 0.012f,
                    AmbientTint       = new Color(1f, 0.7f, 0.45f),
                    AmbientBrightness = 0.8f,
                    SunTint           = new Color(1f, 0.55f, 0.25f),
                    SunBrightness     = 0.7f,
                    CloudCover        = 0.7f,
                    Wind              = 0.95f,
                }));

            // 6) Supersturm with tidal surge (experimental).
            Register(new EventDefinition("stormsurge", "Supersturm mit Sturmflut",
                    wOmens: 0.35f, wIntensify: 0.2f, wPeak: 0.15f, wFading: 0.1f, wRecovery: 0.2f)
                .Seasons(NfSeason.Spring, NfSeason.Fall)
                .WithAtmosphere(StormProfile())
                .WithLightning(new LightningProfile()));
        }

        /// <summary>Atmosphere profile shared by the storm events.</summary>
        private static AtmosphereProfile StormProfile() => new AtmosphereProfile
        {
            FogColor          = new Color(0.08f, 0.09f, 0.10f),
            FogDensity        = 0.05f,
            AmbientTint       = new Color(0.8f, 0.88f, 0.95f),
            AmbientBrightness = 0.15f,
            SunTint           = new Color(0.6f, 0.65f, 0.7f),
            SunBrightness     = 0.08f,
            CloudCover        = 1.0f,
            Wind              = 1.0f,
            WindDirectionTakeover = 0.25f, // blend the storm direction over the native one
            RainBoost         = 1.0f,
        }
        .Env(EventPhase.Intensify, 0.3f, "Rain")
        .Env(EventPhase.Intensify, 0.85f, "ThunderStorm")
        .Env(EventPhase.Fading, 0.6f, "Rain")
        .Env(EventPhase.Recovery, 0.3f);
    }
}
