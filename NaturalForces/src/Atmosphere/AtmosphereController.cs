/*
 * Drives the event atmosphere each time Tick runs. Tick reads the current event from
 * EventDirector, eases a shared Weight toward the event's scaled intensity and picks a vanilla
 * weather name that fits the local player's biome and season. It publishes these as static
 * properties and passes the profile and weight on to SuperMoon and RainBoost. It also lengthens
 * the vanilla weather blend time while event weather is wanted, and restores the skybox tint once
 * Weight reaches zero. AddFlash raises Flash and Tick lets it decay, so Tick has to keep running
 * for a flash to fade.
 */
using System;
using System.Linq;
using System.Text;
using NaturalForces.Core;
using UnityEngine;

namespace NaturalForces.Atmosphere
{
    public static class AtmosphereController
    {
        public static AtmosphereProfile? Profile { get; private set; }

        /// <summary>0..1, wie stark das Event auf die Atmosphäre wirkt (rampt ein/aus).</summary>
        public static float Weight { get; private set; }

        public static Vector3 StormFrom { get; private set; } = Vector3.forward;

        /// <summary>Vanilla-Umgebung, die gerade verlangt wird (oder null = Vanilla-Wetter).</summary>
        public static string? DesiredEnv { get; private set; }

        /// <summary>0..1 Blitz-Helligkeit, zerfällt eigenständig.</summary>
        public static float Flash { get; private set; }

        private static EnvMan? _transitionOwner;
        /// <summary>
        /// -1 means no original duration is stored; any value of zero or above is the vanilla
        /// duration that will be written back.
        /// </summary>
        private static float _originalTransition = -1f;

        public static void Tick()
        {
            EventState es = EventDirector.Current;
            EventDefinition def = es.Definition;
            // An inactive event yields no profile, so the target stays 0 and Weight ramps down.
            AtmosphereProfile profile = es.IsActive ? def?.Atmosphere! : null!;

            float target = 0f;
            string? desiredEnv = null;
            if (profile != null)
            {
                double now = EventDirector.Now;
                double dayLen = EventDirector.DayLengthSec;
                // Intensity is scaled by the configured strength and clamped; for example,
                // intensity 0.8 at strength 1.5 gives 1.2, which is clamped to 1.
                target = Mathf.Clamp01(es.Intensity(now, dayLen) * Plugin.AtmosphereStrength.Value);
                desiredEnv = AdaptEnvToSurroundings(profile.EnvFor(es.Phase, es.PhaseProgress(now, dayLen)));
                // The angle in degrees becomes a horizontal unit vector: 0° gives (0, 0, 1) and
                // 90° gives (1, 0, 0).
                float ar = es.StormAngle * Mathf.Deg2Rad;
                StormFrom = new Vector3(Mathf.Sin(ar), 0f, Mathf.Cos(ar));
                Profile = profile;
            }

            // Weight moves a quarter unit per unscaled second, so a full ramp between 0 and 1
            // takes four seconds, even when the game's time scale changes.
            Weight = Mathf.MoveTowards(Weight, target, Time.unscaledDeltaTime / 4f);
            // After the event ends, Profile is kept until Weight has fully faded, so SuperMoon and
            // RainBoost can fade out with it.
            if (Weight <= 0f && profile == null)
            {
                Profile = null;
            }

            DesiredEnv = desiredEnv;
            // Flash decays at five units per scaled second, so a full flash of 1 is gone after 0.2
            // s and freezes while game time is stopped.
            Flash = Mathf.MoveTowards(Flash, 0f, Time.deltaTime * 5f);

            if (Weight <= 0f)
            {
                SkyboxTint.Restore();
            }

            SuperMoon.Tick(Profile, Weight);
            UpdateTransitionDuration(desiredEnv != null);
            // The rain factor blends from 1 toward config × profile by Weight; config 2, profile
            // 1.5 and weight 0.5 give lerp(1, 3, 0.5) = 2.
            RainBoost.Update(Profile != null ? Mathf.Lerp(1f, Plugin.RainBoost.Value * Profile.RainBoost, Weight) : 1f);
        }

        public static void AddFlash(float strength)
        {
            if (Profile == null)
            {
                return;
            }

            // A weaker new flash never dims a brighter one still fading, and without a profile a
            // flash is ignored.
            Flash = Mathf.Clamp01(Mathf.Max(Flash, strength));
        }

        /// <summary>
        /// Setzt die Überblendzeit des Vanilla-Wetters auf Event-Länge, damit der Wechsel
        /// (und damit der gesamte Vanilla-Nebel/Sonnen-Rampenübergang) auch ohne permanentes
        /// Überschreiben weich aufeinander zulaufen kann.
        /// </summary>
        private static void UpdateTransitionDuration(bool eventWeatherActive)
        {
            EnvMan env = EnvMan.instance;
            // A different EnvMan instance means the stored original belongs to the old one, so it
            // is dropped rather than written into the new instance.
            if (env != _transitionOwner)
            {
                _transitionOwner = env;
                _originalTransition = -1f;
            }

            if (env == null)
            {
                return;
            }

            if (eventWeatherActive || Weight > 0f)
            {
                // The original is read only on the first active call; later calls would otherwise
                // read back the already lengthened value.
                if (_originalTransition < 0f)
                {
                    _originalTransition = env.m_transitionDuration;
                }

                // Max keeps the vanilla duration when it is already longer than the configured
                // one.
                env.m_transitionDuration = Mathf.Max(_originalTransition, Plugin.WeatherTransitionSeconds.Value);
            }
            else if (_originalTransition >= 0f)
            {
                // Once event weather and Weight are both gone, the vanilla duration is put back
                // and the stored value is cleared.
                env.m_transitionDuration = _originalTransition;
                _originalTransition = -1f;
            }
        }

        /// <summary>
        /// Passt die für die Atmosphäre gewünschte Vanilla-Umgebung an das an, wo der Spieler gerade steht:
        /// in den Bergen, im tiefen Norden oder im Winter wird Regen zu Schnee und Gewitter zu Schneesturm.
        /// In den Mistlands werden die dortigen Varianten verwendet, soweit ein passendes Wetter existiert.
        /// In den Ashlands gibt es kein Event-Wetter.
        /// </summary>
        private static string? AdaptEnvToSurroundings(string? env)
        {
            if (env == null)
            {
                return null;
            }

            Player player = Player.m_localPlayer;
            // Without a local player Meadows is assumed, so only winter can turn on the snow
            // mapping.
            Heightmap.Biome biome = player != null ? player.GetCurrentBiome() : Heightmap.Biome.Meadows;
            if (biome == Heightmap.Biome.AshLands)
            {
                return null; // in den Ashlands bleibt das Vanilla-Wetter
            }

            bool mountain = biome == Heightmap.Biome.Mountain || biome == Heightmap.Biome.DeepNorth;
            if (!mountain)
            {
                Compat.SeasonInfo season = Compat.SeasonProvider.Get();
                // Winter counts like mountains everywhere except the Mistlands, and only when the
                // season provider reports a valid season.
                mountain = biome != Heightmap.Biome.Mistlands && season.Valid && season.Season == Compat.NfSeason.Winter;
            }

            string mappedEnv = env;
            if (mountain)
            {
                if (env == "Rain" || env == "LightRain")
                {
                    mappedEnv = "Snow";
                }
                else if (env == "ThunderStorm")
                {
                    mappedEnv = "SnowStorm";
                }
            }
            else if (biome == Heightmap.Biome.Mistlands)
            {
                if (env == "Clear")
                {
                    mappedEnv = "Mistlands_clear";
                }

                if (env == "Rain" || env == "LightRain")
                {
                    mappedEnv = "Mistlands_rain";
                }
                else if (env == "ThunderStorm")
                {
                    mappedEnv = "Mistlands_thunder";
                }
            }

            // A mapped name is returned only if EnvMan knows it; if "Mistlands_thunder" is
            // missing, "ThunderStorm" is tried, and if that is missing too, null leaves the
            // vanilla weather. Without an EnvMan the name is returned unchecked.
            if (EnvMan.instance != null)
            {
                if (EnvMan.instance.GetEnv(mappedEnv) != null)
                {
                    return mappedEnv;
                }

                // angepasste Variante fehlt: Original verwenden, sonst keines
                return EnvMan.instance.GetEnv(env) != null ? env : null;
            }

            return mappedEnv;
        }

        /// <summary>
        /// Indoors this returns false; with no local player it returns true.
        /// </summary>
        public static bool AppliesToLocalPlayer() =>
            Player.m_localPlayer == null || !Player.m_localPlayer.InInterior();

        public static string FormatStatus()
        {
            StringBuilder sb = new StringBuilder();
            EnvMan env = EnvMan.instance;
            sb.AppendLine($"Atmosphäre: {Weight * 100f:0}%   Wunsch-Wetter: {DesiredEnv ?? "(Vanilla)"}");
            if (env != null)
            {
                sb.AppendLine($"Aktuelles Wetter: {env.GetCurrentEnvironment()?.m_name ?? "?"}   Überblendung: {env.m_transitionDuration:0.#} s");
                sb.AppendLine($"Nebel: {RenderSettings.fogDensity:0.0000}   Wind: {env.GetWindIntensity():0.00}   Sturm aus: {EventDirector.DirectionName(EventDirector.Current.StormAngle)}   Regen x{RainBoost.CurrentFactor:0.0}");
            }

            // TrimEnd drops the newline added by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        public static string ListEnvironments()
        {
            EnvMan env = EnvMan.instance;
            return env == null ? "Erst eine Welt betreten." :
                "Wetter-Umgebungen: " + string.Join(", ", env.m_environments.Select(e => e.m_name));
        }
    }
}
