/*
 * BepInEx entry point that sets up the mod and drives it every frame. Awake binds the
 * configuration, registers the default events, initializes season detection, adds the console
 * command and applies the Harmony patches plus FarLands compatibility. Sounds load only when not
 * headless. Update ticks every subsystem in a fixed order, and OnDestroy removes the patches
 * again. Config entries are public statics that other classes read through their Value; entries
 * built with ServerSide are marked admin-only, the others stay per player.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using NaturalForces.Atmosphere;
using NaturalForces.Audio;
using NaturalForces.BloodMoon;
using NaturalForces.Compat;
using NaturalForces.Core;
using NaturalForces.DebugTools;
using NaturalForces.Hazards;
using NaturalForces.Net;
using UnityEngine;

namespace NaturalForces
{
	/// <summary>
	/// Jotunn is a hard dependency; the three soft dependencies only affect load order when
	/// present. NetworkCompatibility requires every player to have the mod, with versions matching
	/// at minor level.
	/// </summary>
	[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
	[BepInDependency(Jotunn.Main.ModGuid)]
	[BepInDependency("shudnal.Seasons", BepInDependency.DependencyFlags.SoftDependency)]
	[BepInDependency("com.naexn.Tides", BepInDependency.DependencyFlags.SoftDependency)]
	[BepInDependency("ru.ivest.farlands", BepInDependency.DependencyFlags.SoftDependency)]
	[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
	[SynchronizationMode(AdminOnlyStrictness.Always)]
	public class Plugin : BaseUnityPlugin
	{
		/// <summary>
		/// Also serves as the Harmony id, so unpatching only removes this plugin's patches.
		/// </summary>
		public const string PluginGuid = "brirevio.NaturalForces";
		public const string PluginName = "Natural Forces";
		public const string PluginVersion = "0.2.0";

		/// <summary>
		/// Assigned in Awake, so it is null before the plugin has loaded.
		/// </summary>
		internal static Plugin Instance { get; private set; }
		internal static ManualLogSource Log { get; private set; }

		// ---------------------------------------------------------------- Wetter/Zeit
		internal static ConfigEntry<float> EventLengthDays;
		/// <summary>
		/// Only used without the Seasons mod: a year is four times this value, so 10 gives 40 days.
		/// </summary>
		internal static ConfigEntry<int> FallbackDaysPerSeason;
		internal static ConfigEntry<bool> ScheduleEnabled;
		internal static ConfigEntry<float> YearlyEventChance;
		internal static ConfigEntry<int> MinDaysBetweenEvents;
		internal static ConfigEntry<bool> RequireNiceWeather;
		internal static ConfigEntry<int> NiceWeatherPatienceDays;
		/// <summary>
		/// The field names differ from the config keys EarliestStartTime and LatestStartTime; their
		/// ranges overlap and nothing here keeps Min at or below Max.
		/// </summary>
		internal static ConfigEntry<float> StartDayFractionMin;
		internal static ConfigEntry<float> StartDayFractionMax;
		internal static ConfigEntry<bool> BlockRaidsDuringEvent;
		/// <summary>
		/// Holds "Random" or one of eight compass abbreviations, enforced by the value list at bind
		/// time.
		/// </summary>
		internal static ConfigEntry<string> StormFrom;

		// ---------------------------------------------------------------- Blitz & Hagel
		internal static ConfigEntry<float> LightningAmount;
		internal static ConfigEntry<float> LightningRadius;
		internal static ConfigEntry<float> LightningCharacterDamage;
		internal static ConfigEntry<float> LightningStructureDamage;
		internal static ConfigEntry<float> LightningTreeFellChance;
		internal static ConfigEntry<float> MinStructureHealth;
		/// <summary>
		/// Warnings are stacked: near misses, then unprotected exposure seconds, then the St.
		/// Elmo's fire seconds, before a targeted strike may hit.
		/// </summary>
		internal static ConfigEntry<int> NearMissesBeforeHit;
		internal static ConfigEntry<float> ExposureBeforeHit;
		internal static ConfigEntry<float> ElmoSecondsBeforeHit;
		internal static ConfigEntry<float> HailAmount;
		internal static ConfigEntry<float> HailDamagePerSecond;

		// ---------------------------------------------------------------- Blutmond
		internal static ConfigEntry<bool> BlockBedsDuringBloodMoon;
		/// <summary>
		/// The blood moon keys differ from the field names, e.g. HordesPerMinute,
		/// MaxHordeMobsPerPlayer, MinSpecialStars and MaxSpecialStars.
		/// </summary>
		internal static ConfigEntry<float> BloodMoonSpawnsPerMinute;
		internal static ConfigEntry<int> BloodMoonMaxMobsPerPlayer;
		internal static ConfigEntry<int> BloodMoonExtraStars;
		internal static ConfigEntry<int> BloodMoonMaxLevel;
		/// <summary>
		/// Min and Max both allow 1 to 6 independently; nothing in binding keeps Min at or below
		/// Max.
		/// </summary>
		internal static ConfigEntry<int> BloodMoonMinModifiers;
		internal static ConfigEntry<int> BloodMoonMaxModifiers;
		internal static ConfigEntry<float> BloodMoonHordeSize;
		internal static ConfigEntry<bool> BloodMoonChampion;
		internal static ConfigEntry<int> ChampionExtraStars;
		internal static ConfigEntry<float> ChampionSize;
		internal static ConfigEntry<int> ChampionModifiers;
		internal static ConfigEntry<string> BloodMoonModifiers;

		// ---------------------------------------------------------------- Atmosphäre/Audio
		internal static ConfigEntry<bool> LogStateChanges;
		/// <summary>
		/// This and every entry bound after it use a plain description, so each player sets them
		/// locally.
		/// </summary>
		internal static ConfigEntry<float> AtmosphereStrength;
		internal static ConfigEntry<float> WeatherTransitionSeconds;
		internal static ConfigEntry<float> RainBoost;
		/// <summary>
		/// Read by the SetEnv patch and eased in by atmosphere weight, so it has full effect only
		/// at full weight.
		/// </summary>
		internal static ConfigEntry<float> BloodMoonBrightness;
		internal static ConfigEntry<float> SfxVolume;
		internal static ConfigEntry<float> EventMusicVolume;
		internal static ConfigEntry<float> CrossfadeSeconds;
		internal static ConfigEntry<float> VanillaDuckStrength;
		internal static ConfigEntry<bool> PlaceholderMusic;
		internal static ConfigEntry<float> OmensVanillaFadeOut;
		internal static ConfigEntry<float> OmensMusicStart;
		internal static ConfigEntry<float> RecoveryVanillaReturn;

		/// <summary>
		/// Config is bound before patching because the patches read entries such as
		/// BlockRaidsDuringEvent.Value, which would still be null otherwise.
		/// </summary>
		private void Awake()
		{
			Instance = this;
			Log = Logger;

			BindConfig();
			EventRegistry.RegisterDefaults();
			SeasonProvider.Initialize();

			CommandManager.Instance.AddConsoleCommand(new NfCommand());

			// The Harmony instance is kept in a field so FarLandsCompat can add patches to it and
			// OnDestroy can remove them.
			_harmony = new Harmony(PluginGuid);
			// PatchAll applies every [HarmonyPatch] class in this assembly, including the vanilla
			// patches.
			_harmony.PatchAll(typeof(Plugin).Assembly);
			FarLandsCompat.Apply(_harmony);

			// Sound loading is skipped when FxUtil reports headless mode.
			if (!FxUtil.Headless)
			{
				SoundBank.EnsureLoaded();
			}

			Log.LogInfo("Natural Forces " + PluginVersion + " geladen. Seasons: " +
				(SeasonProvider.SeasonsInstalled ? "gefunden" : "nicht installiert (Fallback)"));
		}

		private void Update()
		{
			// Ticks run in this fixed order each frame, so a tick that reads state written by an
			// earlier one sees this frame's value; reordering can shift effects by a frame.
			NetSync.Tick();
			EventDirector.Tick();
			YearPlanner.Tick();
			LayeredMusicManager.Tick();
			AtmosphereController.Tick();
			LightningDirector.Tick();
			DistantThunder.Tick();
			StrikeResolver.Tick();
			HailController.Tick();
			BloodMoonController.Tick();
		}

		private void OnDestroy()
		{
			// The null check covers an Awake that failed before the Harmony instance was created.
			_harmony?.UnpatchSelf();
		}

		// Liefert eine ServerSide-Konfigurationsbeschreibung.
		private static ConfigDescription ServerSide(string text, AcceptableValueBase range = null)
		{
			// Appends the server note to the description and sets IsAdminOnly, the flag Jotunn
			// uses to sync entries from the server and lock them for non-admins.
			return new ConfigDescription(text + " [Server: wird an alle Spieler übertragen]", range, new ConfigurationManagerAttributes { IsAdminOnly = true });
		}

		/// <summary>
		/// Each Bind uses section and key as the name in the config file; renaming either orphans
		/// saved values and falls back to the default. Range and list validators correct
		/// out-of-range values.
		/// </summary>
		private void BindConfig()
		{
			// The whole event, phases A through E, lasts this many in-game days, from 0.1 to 5.
			EventLengthDays = Config.Bind("General", "EventLengthDays", 1f, ServerSide("Gesamtdauer eines Events (alle Phasen A–E) in Ingame-Tagen.",
				new AcceptableValueRange<float>(0.1f, 5f)));
			FallbackDaysPerSeason = Config.Bind("General", "FallbackDaysPerSeason", 10, ServerSide("Nur ohne Seasons-Mod: Tage pro Jahreszeit (Jahr = 4 x Wert).",
				new AcceptableValueRange<int>(1, 100)));

			ScheduleEnabled = Config.Bind("Schedule", "Enabled", true, ServerSide("Events automatisch starten (höchstens eines pro Seasons-Jahr)."));
			// At 1 every year gets an event; at 0 automatic events never start, though
			// ScheduleEnabled may still be true.
			YearlyEventChance = Config.Bind("Schedule", "YearlyEventChance", 1f, ServerSide("Wahrscheinlichkeit, dass es in einem Jahr überhaupt ein Event gibt (1 = jedes Jahr).",
				new AcceptableValueRange<float>(0f, 1f)));
			MinDaysBetweenEvents = Config.Bind("Schedule", "MinDaysBetweenEvents", 10, ServerSide("Mindestabstand in Ingame-Tagen zwischen zwei automatischen Events.",
				new AcceptableValueRange<int>(0, 500)));
			RequireNiceWeather = Config.Bind("Schedule", "RequireNiceWeather", true, ServerSide("Nur an einem schönen Tag starten (kein Regen, Gewitter, Nebel, Schnee bei den Spielern)."));
			// After this many days of waiting for nice weather the event starts anyway; 0 means no
			// waiting.
			NiceWeatherPatienceDays = Config.Bind("Schedule", "NiceWeatherPatienceDays", 3, ServerSide("So viele Tage wird auf schönes Wetter gewartet, danach startet das Event trotzdem.",
				new AcceptableValueRange<int>(0, 50)));
			// 0.25 is sunrise and 0.5 noon; the default window starts between 0.30 and 0.45 of the
			// day.
			StartDayFractionMin = Config.Bind("Schedule", "EarliestStartTime", 0.30f,
				ServerSide("Frühester Start am Tag (0 = Mitternacht, 0.25 = Sonnenaufgang, 0.30 = schon hell, 0.5 = Mittag). Zusätzlich muss Tageslicht sein.",
					new AcceptableValueRange<float>(0.25f, 0.7f)));
			StartDayFractionMax = Config.Bind("Schedule", "LatestStartTime", 0.45f, ServerSide("Spätester Start am Tag (damit sich der Sturm über den Tag aufbaut).",
				new AcceptableValueRange<float>(0.25f, 0.75f)));
			BlockRaidsDuringEvent = Config.Bind("Schedule", "BlockRaidsDuringEvent", true, ServerSide("Kein Raid während einer Naturgewalt; ein automatisches Event wartet, bis ein laufender Raid vorbei ist."));
			StormFrom = Config.Bind("Hazards", "StormFrom", "Random", ServerSide("Himmelsrichtung, aus der der Sturm aufzieht (Donner, Blitze, Wind).",
				new AcceptableValueList<string>("Random", "N", "NE", "E", "SE", "S", "SW", "W", "NW")));
			// At 1 the main phase reaches about 60 strikes per minute per player; 0 disables
			// strikes.
			LightningAmount = Config.Bind("Hazards", "LightningAmount", 1f, ServerSide("Multiplikator für die Anzahl der Blitze (1 = Hauptphase bis ~60 pro Minute und Spieler).",
				new AcceptableValueRange<float>(0f, 5f)));
			LightningRadius = Config.Bind("Hazards", "LightningRadius", 4f, ServerSide("Wirkungsradius eines Einschlags in Metern.",
				new AcceptableValueRange<float>(1f, 15f)));
			LightningCharacterDamage = Config.Bind("Hazards", "LightningCharacterDamage", 40f, ServerSide("Blitzschaden an Spielern/Kreaturen im Zentrum (nimmt nach außen ab; Blitzresistenz zählt). Unter einem Dach: kein Schaden.",
				new AcceptableValueRange<float>(0f, 1000f)));
			LightningStructureDamage = Config.Bind("Hazards", "LightningStructureDamage", 120f, ServerSide("Schaden an getroffenen Bauteilen.",
				new AcceptableValueRange<float>(0f, 2000f)));
			LightningTreeFellChance = Config.Bind("Hazards", "LightningTreeFellChance", 0.7f, ServerSide("Wahrscheinlichkeit, dass ein getroffener Baum umstürzt.",
				new AcceptableValueRange<float>(0f, 1f)));
			// Caps structure damage so a piece keeps at least this share of its durability; 0.25
			// leaves a quarter.
			MinStructureHealth = Config.Bind("Hazards", "MinStructureHealth", 0.25f, ServerSide("Gebäude werden nie zerstört: so viel Haltbarkeit (Anteil) bleibt mindestens übrig.",
				new AcceptableValueRange<float>(0.01f, 1f)));
			NearMissesBeforeHit = Config.Bind("Hazards", "NearMissesBeforeHit", 3, ServerSide("Gezielte Blitze schlagen erst so oft knapp neben dem Spieler ein (Warnung), bevor einer trifft.",
				new AcceptableValueRange<int>(0, 20)));
			ExposureBeforeHit = Config.Bind("Hazards", "ExposureBeforeHit", 15f, ServerSide("Erst wer so viele Sekunden ungeschützt im Sturm steht, kann direkt getroffen werden.",
				new AcceptableValueRange<float>(0f, 300f)));
			ElmoSecondsBeforeHit = Config.Bind("Hazards", "ElmoSecondsBeforeHit", 5f, ServerSide("So lange knistert das Elmsfeuer am Spieler, bevor ein Blitz treffen kann (letzte Warnung).",
				new AcceptableValueRange<float>(0f, 60f)));
			HailAmount = Config.Bind("Hazards", "HailAmount", 1f, ServerSide("Stärke des Hagels (0 = kein Hagel).",
				new AcceptableValueRange<float>(0f, 2f)));
			HailDamagePerSecond = Config.Bind("Hazards", "HailDamagePerSecond", 3f, ServerSide("Hagelschaden pro Sekunde für Spieler im Freien (unter einem Dach: keiner).",
				new AcceptableValueRange<float>(0f, 50f)));

			BlockBedsDuringBloodMoon = Config.Bind("BloodMoon", "BlockBeds", true, ServerSide("Während des Blutmonds (Dämmerung bis Morgengrauen) kann niemand schlafen."));
			// Groups have 1 to 3 enemies; at 2 per minute a player faces up to six extra enemies a
			// minute, limited by MaxHordeMobsPerPlayer.
			BloodMoonSpawnsPerMinute = Config.Bind("BloodMoon", "HordesPerMinute", 2f, ServerSide("Zusätzliche Gegnergruppen (1–3 Gegner) pro Minute und Spieler in der Blutmond-Nacht.",
				new AcceptableValueRange<float>(0f, 20f)));
			BloodMoonMaxMobsPerPlayer = Config.Bind("BloodMoon", "MaxHordeMobsPerPlayer", 8, ServerSide("Höchstens so viele Blutmond-Gegner gleichzeitig in der Nähe eines Spielers.",
				new AcceptableValueRange<int>(0, 50)));
			BloodMoonExtraStars = Config.Bind("BloodMoon", "ExtraStars", 1, ServerSide("Zusätzliche Sterne für feindliche Gegner in der Blutmond-Nacht (danach wieder entfernt).",
				new AcceptableValueRange<int>(0, 10)));
			// Level 1 means no stars, so ExtraStars raise the level up to this cap.
			BloodMoonMaxLevel = Config.Bind("BloodMoon", "MaxLevel", 10, ServerSide("Höchste Stufe durch den Blutmond (Stufe 1 = 0 Sterne). Mit StarLevelSystem nicht über dessen MaxLevel setzen.",
				new AcceptableValueRange<int>(1, 200)));
			BloodMoonMinModifiers = Config.Bind("BloodMoon", "MinSpecialStars", 1, ServerSide("Nur mit StarLevelSystem: so viele Spezialsterne (Modifikatoren) hat JEDER Horden-Gegner mindestens.",
				new AcceptableValueRange<int>(1, 6)));
			BloodMoonMaxModifiers = Config.Bind("BloodMoon", "MaxSpecialStars", 3, ServerSide("Nur mit StarLevelSystem: höchstens so viele Spezialsterne pro Horden-Gegner.",
				new AcceptableValueRange<int>(1, 6)));
			BloodMoonHordeSize = Config.Bind("BloodMoon", "HordeSize", 1.8f, ServerSide("Größe der Horden-Gegner (1 = normal). Mit StarLevelSystem für alle sichtbar; SLS begrenzt mit MaximumCreatureScale.",
				new AcceptableValueRange<float>(1f, 5f)));
			BloodMoonChampion = Config.Bind("BloodMoon", "Champion", true, ServerSide("Zu Beginn der Blutmond-Hauptphase: 3 Blitze kündigen EINEN riesigen Champion an, mit ihm setzt die Bossmusik ein."));
			// The champion's level is 1 plus this value, capped by MaxLevel: 8 gives level 9,
			// inside the default cap of 10.
			ChampionExtraStars = Config.Bind("BloodMoon", "ChampionExtraStars", 8, ServerSide("Sterne des Champions (Stufe = 1 + Wert, begrenzt durch MaxLevel).",
				new AcceptableValueRange<int>(0, 100)));
			ChampionSize = Config.Bind("BloodMoon", "ChampionSize", 3.0f, ServerSide("Größe des Champions (1 = normal).",
				new AcceptableValueRange<float>(1f, 5f)));
			ChampionModifiers = Config.Bind("BloodMoon", "ChampionSpecialStars", 3, ServerSide("Nur mit StarLevelSystem: Spezialsterne des Champions.",
				new AcceptableValueRange<int>(1, 6)));
			// A comma-separated list of Name:Tier pairs, tiers being Major, Minor or Boss.
			BloodMoonModifiers = Config.Bind("BloodMoon", "Modifiers",
				"Fire:Major,Frost:Major,Poison:Major,Lightning:Major,ElementalChaos:Major,Splitter:Major,SoulEater:Major,Alert:Minor,StaminaDrain:Minor",
				ServerSide("Nur mit StarLevelSystem: Modifikatoren für Blutmond-Gegner (Name:Major/Minor/Boss). Dürfen in der Modifiers.yaml abgeschaltet sein – so entstehen Kombinationen, die sonst nie spawnen."));

			AtmosphereStrength = Config.Bind("Atmosphere", "Strength", 1f, new ConfigDescription(
				"Wie stark Himmel, Licht, Nebel und Wind verändert werden (0 = gar nicht, 1 = normal).", new AcceptableValueRange<float>(0f, 1.5f)));
			// Length of weather cross-fades during an event, from 1 to 300 seconds.
			WeatherTransitionSeconds = Config.Bind("Atmosphere", "WeatherTransitionSeconds", 30f, new ConfigDescription(
				"Während eines Events: Dauer der Wetter-Überblendung (z. B. zu Regen/Gewitter) in Sekunden.", new AcceptableValueRange<float>(1f, 300f)));
			// Precipitation multiplier during storms, where 1 leaves vanilla density.
			RainBoost = Config.Bind("Atmosphere", "RainBoost", 4f, new ConfigDescription(
				"Wie viel dichter Regen/Schnee während eines Sturms fällt (1 = Vanilla).", new AcceptableValueRange<float>(1f, 8f)));
			BloodMoonBrightness = Config.Bind("Atmosphere", "BloodMoonBrightness", 1f, new ConfigDescription(
				"Helligkeit in der Blutmond-Nacht (1 = Standard, 1.5 = heller, 0.6 = dunkler). Nur für dich.", new AcceptableValueRange<float>(0.3f, 3f)));

			SfxVolume = Config.Bind("Audio", "SfxVolume", 1f, new ConfigDescription(
				"Lautstärke von Donner, Blitzknall, Böen, Hagel und Elmsfeuer.", new AcceptableValueRange<float>(0f, 2f)));
			EventMusicVolume = Config.Bind("Music", "EventMusicVolume", 0.8f, new ConfigDescription(
				"Lautstärke der Event-Musik (zusätzlich zum Musikregler im Spiel).", new AcceptableValueRange<float>(0f, 1f)));
			CrossfadeSeconds = Config.Bind("Music", "CrossfadeSeconds", 20f, new ConfigDescription(
				"Dauer der Überblendungen zwischen Phasen in Sekunden (wird bei Zeitraffer automatisch kürzer).", new AcceptableValueRange<float>(0.5f, 120f)));
			// At 1 vanilla music is fully faded out during an event; at 0 it stays at normal
			// volume.
			VanillaDuckStrength = Config.Bind("Music", "VanillaDuckStrength", 1f, new ConfigDescription(
				"Wie stark die Valheim-Musik während eines Events ausgeblendet wird (1 = ganz aus, 0 = bleibt an).", new AcceptableValueRange<float>(0f, 1f)));
			// This overload takes a plain description with no range or admin flag.
			PlaceholderMusic = Config.Bind("Music", "PlaceholderMusic", true, "Platzhalter-Klänge abspielen, wenn für ein Event noch keine eigene Musik vorhanden ist.");
			// Fractions of phase A: vanilla music fades out until 0.15 of the phase, and event
			// music starts at 0.4, leaving silence between.
			OmensVanillaFadeOut = Config.Bind("Music", "OmensVanillaFadeOut", 0.15f, new ConfigDescription(
				"Phase A: bis zu diesem Anteil der Phase blendet die Valheim-Musik aus.", new AcceptableValueRange<float>(0.01f, 0.9f)));
			OmensMusicStart = Config.Bind("Music", "OmensMusicStart", 0.4f, new ConfigDescription(
				"Phase A: ab diesem Anteil der Phase setzt die Event-Musik langsam ein (davor Stille).", new AcceptableValueRange<float>(0f, 0.95f)));
			// In phase E vanilla music returns from this fraction of the phase on, with silence
			// before it.
			RecoveryVanillaReturn = Config.Bind("Music", "RecoveryVanillaReturn", 0.5f, new ConfigDescription(
				"Phase E: ab diesem Anteil der Phase kehrt die Valheim-Musik langsam zurück (davor Stille).", new AcceptableValueRange<float>(0f, 0.95f)));
			LogStateChanges = Config.Bind("Debug", "LogStateChanges", true, "Phasenwechsel und Event-Starts ins BepInEx-Log schreiben.");
		}

		/// <summary>
		/// Stays null until Awake reaches patching.
		/// </summary>
		private Harmony _harmony;
	}
}
