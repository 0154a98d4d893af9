/*
 * Plans one automatic event for each in-game year, picks an earliest day inside one of the event's
 * preferred seasons, and starts it once the day, the pause, the players, the raid, the daytime and
 * the weather all allow it. Tick drives everything on the server. It loads the per-world plan from
 * a text file when the world changes, resumes an event saved as running, re-plans when the year
 * index changes and tries a start every five seconds. OnStateChanged records event ends and the
 * serialized active state. Every plan change is written straight back to the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NaturalForces.Compat;
using NaturalForces.Patches;
using UnityEngine;

namespace NaturalForces.Core;

/// <summary>
/// Plans at most one natural event per year and starts it at a suitable daytime in nice weather.
/// </summary>
public static class YearPlanner
{
	/// <summary>
	/// Persisted per-world state; Save writes each field and Load parses it, so a new field needs
	/// both.
	/// </summary>
	private class Plan
	{
		/// <summary>
		/// -1 never matches a real year index, so a fresh plan is rolled on the first valid tick.
		/// </summary>
		public int Year = -1;

		public string EventId = "";

		/// <summary>
		/// 1-based day of the year from which starts are attempted.
		/// </summary>
		public int EarliestDay;

		public bool Done;

		/// <summary>
		/// World day on which every check before the weather check first passed; -1 means the wait
		/// has not started. It drives the patience limit for nice weather.
		/// </summary>
		public int WaitingSinceWorldDay = -1;

		/// <summary>
		/// The large negative default makes the minimum-pause check pass immediately.
		/// </summary>
		public int LastAutoEndWorldDay = -100000;

		/// <summary>
		/// Base64 of the running event's serialized state, or empty when no event runs; it is used
		/// to resume after a restart.
		/// </summary>
		public string ActiveState = "";

		public bool ActiveIsAuto;
	}

	private static Plan _plan;

	/// <summary>
	/// Identifies the world _plan belongs to and names its file.
	/// </summary>
	private static string _worldKey;

	private static float _timer;

	/// <summary>
	/// Keeps the static handler from being attached to StateChanged more than once.
	/// </summary>
	private static bool _subscribed;

	/// <summary>
	/// Reason for the last skipped start, shown by Status.
	/// </summary>
	private static string _lastBlocker = "";

	private static readonly System.Random _rng = new System.Random();

	public static void Tick()
	{
		if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNet.World == null)
		{
			// Outside a server world the plan is dropped, so loading another world reads that
			// world's file again.
			if (_plan != null)
			{
				_plan = null;
				_worldKey = null;
			}
			return;
		}
		if (!_subscribed)
		{
			EventDirector.StateChanged += OnStateChanged;
			_subscribed = true;
		}
		string worldKey = WorldKey();
		// On a world change, the plan is loaded and any saved active event is resumed before
		// planning continues.
		if (_plan == null || _worldKey != worldKey)
		{
			_worldKey = worldKey;
			_plan = Load();
			RestoreActiveEvent();
		}
		// Unscaled time keeps the five-second cadence independent of Time.timeScale.
		_timer += Time.unscaledDeltaTime;
		if (_timer < 5f)
		{
			return;
		}
		_timer = 0f;
		if (!Plugin.ScheduleEnabled.Value)
		{
			_lastBlocker = "automatische Events sind in der Config aus";
			return;
		}
		SeasonInfo info = SeasonProvider.Get();
		if (!info.Valid)
		{
			_lastBlocker = "Jahreszeit noch nicht verfügbar";
		}
		else
		{
			// A new year index, or the -1 of a fresh plan, rolls a new plan. Because Save stores
			// the year, this happens once per year even across restarts.
			if (_plan.Year != info.YearIndex)
			{
				MakePlan(info);
			}
			TryStart(info);
		}
	}

	private static void MakePlan(SeasonInfo info, bool reroll = false)
	{
		_plan.Year = info.YearIndex;
		_plan.Done = false;
		_plan.WaitingSinceWorldDay = -1;
		_plan.EventId = "";
		List<EventDefinition> autoEvents = (from e in EventRegistry.All
			where e.AutoSchedule
			select e).ToList();
		if (autoEvents.Count == 0)
		{
			_plan.Done = true;
			Save();
			return;
		}
		// A reroll skips the yearly chance, so a manual re-plan always yields an event while one
		// can still fit.
		if (!reroll && _rng.NextDouble() > Plugin.YearlyEventChance.Value)
		{
			_plan.Done = true;
			Plugin.Log.LogInfo($"Jahr {info.YearIndex + 1}: kein Naturereignis (Zufall).");
			Save();
			return;
		}
		// Leaves at least two days between planning and the earliest start; planning on day 40
		// allows day 42 at the earliest.
		int earliestAllowed = info.DayOfYear + 2;
		// Pairs each auto event with its remaining season windows and keeps only the events that
		// still have one.
		List<(EventDefinition, List<(int, int)>)> withWindows = (from x in autoEvents.Select((EventDefinition d) => (d: d, windows: RemainingWindows(info, d, earliestAllowed)))
			where x.windows.Count > 0
			select x).ToList();
		if (withWindows.Count > 0)
		{
			(EventDefinition, List<(int, int)>) choice = withWindows[_rng.Next(withWindows.Count)];
			EventDefinition def = choice.Item1;
			(int, int) window = choice.Item2[_rng.Next(choice.Item2.Count)];
			// The upper bound of Random.Next is exclusive, hence the +1 so the window's last day
			// can be picked.
			_plan.EarliestDay = _rng.Next(window.Item1, window.Item2 + 1);
			_plan.EventId = def.Id;
		}
		else if (earliestAllowed <= info.YearLength)
		{
			// No preferred season remains this year, so any auto event is placed anywhere from the
			// earliest allowed day to the end of the year.
			EventDefinition eventDefinition = autoEvents[_rng.Next(autoEvents.Count)];
			_plan.EarliestDay = _rng.Next(earliestAllowed, info.YearLength + 1);
			_plan.EventId = eventDefinition.Id;
		}
		else
		{
			// Too late in the year for any start. An id is recorded for Status, but Done keeps
			// TryStart from running it.
			EventDefinition eventDefinition = autoEvents[_rng.Next(autoEvents.Count)];
			_plan.EventId = eventDefinition.Id;
			_plan.Done = true;
		}
		Plugin.Log.LogInfo((!_plan.Done) ? $"Jahr {info.YearIndex + 1}: '{_plan.EventId}' frühestens an Jahrestag {_plan.EarliestDay} ({DescribeDay(info, _plan.EarliestDay)})." : $"Jahr {info.YearIndex + 1}: kein Termin mehr frei.");
		Save();
	}

	/// <summary>
	/// Example with a 120-day quarter split and the season at index 1: bounds 31..60 shrink to
	/// 32..59. With earliest set to 45, the window becomes 45..59.
	/// </summary>
	private static List<(int, int)> RemainingWindows(SeasonInfo info, EventDefinition def, int earliest)
	{
		// An event without preferred seasons may run in any of the four.
		List<NfSeason> seasons = ((def.PreferredSeasons.Count <= 0) ? new List<NfSeason>
		{
			NfSeason.Spring,
			NfSeason.Summer,
			NfSeason.Fall,
			NfSeason.Winter
		} : def.PreferredSeasons.ToList());
		List<(int, int)> windows = new List<(int, int)>();
		foreach (NfSeason season in seasons)
		{
			SeasonBounds(info, season, out var start, out var end);
			// Dropping the first and last day keeps the planned day off season boundaries.
			start = Math.Max(start + 1, earliest);
			end--;
			if (start <= end && start <= info.YearLength)
			{
				windows.Add((start, Math.Min(end, info.YearLength)));
			}
		}
		return windows;
	}

	private static void SeasonBounds(SeasonInfo info, NfSeason season, out int start, out int end)
	{
		// The last season absorbs the remainder: a 130-day year gives quarters of 32 days, and
		// index 3 spans 97..130. Plugin data replaces these bounds when available.
		int quarter = Math.Max(1, info.YearLength / 4);
		int index = (int)season;
		start = index * quarter + 1;
		end = ((index != 3) ? ((index + 1) * quarter) : info.YearLength);
		if (info.FromSeasonsMod)
		{
			SeasonProvider.TryGetSeasonBounds(season, ref start, ref end);
		}
	}

	private static string DescribeDay(SeasonInfo info, int dayOfYear)
	{
		foreach (NfSeason season in Enum.GetValues(typeof(NfSeason)))
		{
			SeasonBounds(info, season, out var start, out var end);
			if (dayOfYear >= start && dayOfYear <= end)
			{
				return $"{season.GermanName()} Tag {dayOfYear - start + 1}";
			}
		}
		return "?";
	}

	/// <summary>
	/// Each failed check records its reason in _lastBlocker and returns. Only when all checks pass
	/// is the plan marked done and saved before the event starts, so a reload does not start it
	/// again.
	/// </summary>
	private static void TryStart(SeasonInfo info)
	{
		if (_plan.Done)
		{
			_lastBlocker = "dieses Jahr schon erledigt";
			return;
		}
		if (EventDirector.Current.IsActive)
		{
			_lastBlocker = "es läuft gerade ein Event";
			return;
		}
		if (!EventRegistry.TryGet(_plan.EventId, out var def))
		{
			_lastBlocker = "kein Event geplant";
			return;
		}
		if (info.DayOfYear < _plan.EarliestDay)
		{
			_lastBlocker = $"Termin noch nicht erreicht (heute Tag {info.DayOfYear}, frühestens Tag {_plan.EarliestDay})";
			return;
		}
		// Compares world days rather than days of the year, so the pause carries across year
		// boundaries.
		int daysSinceAutoEnd = info.WorldDay - _plan.LastAutoEndWorldDay;
		if (daysSinceAutoEnd < Plugin.MinDaysBetweenEvents.Value)
		{
			_lastBlocker = $"Pause seit dem letzten Event ({daysSinceAutoEnd}/{Plugin.MinDaysBetweenEvents.Value} Tage)";
			return;
		}
		List<Vector3> positions = PlayerPositions();
		if (positions.Count == 0)
		{
			_lastBlocker = "kein Spieler in der Welt";
			return;
		}
		if (Plugin.BlockRaidsDuringEvent.Value && RaidControl.RaidRunning)
		{
			_lastBlocker = "warte, bis der Raid '" + RaidControl.CurrentRaidName + "' vorbei ist";
			return;
		}
		float dayFraction = ((EnvMan.instance == null) ? 0.3f : EnvMan.instance.GetDayFraction());
		bool daylight = EnvMan.IsDaylight() || EnvMan.IsDay();
		// An event's own start window overrides the configured one when set.
		float startMin = def.StartTimeMin ?? Plugin.StartDayFractionMin.Value;
		float startMax = def.StartTimeMax ?? Plugin.StartDayFractionMax.Value;
		if (!daylight || dayFraction < startMin || dayFraction > startMax)
		{
			_lastBlocker = $"warte auf die passende helle Tageszeit (jetzt {dayFraction:0.00}, Start zwischen {startMin:0.00} und {startMax:0.00})";
			return;
		}
		// Starts the patience count on the first tick where only the weather is left; saving it
		// keeps restarts from resetting the count.
		if (_plan.WaitingSinceWorldDay < 0)
		{
			_plan.WaitingSinceWorldDay = info.WorldDay;
			Save();
		}
		// Once the patience days have passed, any weather is accepted. Waiting since day 50 with a
		// patience of 3 allows a start from day 53.
		bool patienceOver = info.WorldDay - _plan.WaitingSinceWorldDay >= Plugin.NiceWeatherPatienceDays.Value;
		if (Plugin.RequireNiceWeather.Value && !patienceOver)
		{
			// Every player position must have nice weather; one bad spot blocks the start.
			foreach (Vector3 pos in positions)
			{
				string env = VanillaEnvironmentAt(pos, out var nice);
				if (!nice)
				{
					_lastBlocker = "warte auf schönes Wetter (gerade: " + env + ")";
					return;
				}
			}
		}
		Plugin.Log.LogInfo($"Automatischer Start: '{def.Id}' (Jahr {info.YearIndex + 1}, {DescribeDay(info, info.DayOfYear)}).");
		_plan.Done = true;
		_plan.ActiveIsAuto = true;
		Save();
		EventDirector.StartAuto(def);
		_lastBlocker = "gestartet";
	}

	/// <summary>
	/// A non-dedicated host adds its own player directly. Remote players come from peers that have
	/// a character, at their reference position.
	/// </summary>
	private static List<Vector3> PlayerPositions()
	{
		List<Vector3> list = new List<Vector3>();
		if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
		{
			list.Add(Player.m_localPlayer.transform.position);
		}
		foreach (ZNetPeer peer in ZNet.instance.GetPeers())
		{
			if (peer != null && peer.m_characterID != ZDOID.None)
			{
				list.Add(peer.m_refPos);
			}
		}
		return list;
	}

	/// <summary>
	/// Selects an environment for the position's biome with UnityEngine.Random seeded by the
	/// current environment period (game seconds divided by the environment duration). The previous
	/// Random state is restored afterwards, so other users of the generator see no change.
	/// </summary>
	private static string VanillaEnvironmentAt(Vector3 pos, out bool nice)
	{
		nice = true;
		EnvMan instance = EnvMan.instance;
		if (instance == null || WorldGenerator.instance == null)
		{
			return "?";
		}
		BiomeSector biomeSector = WorldGenerator.instance.GetBiomeSector(pos, registerBiomeSector: false);
		long timeSeconds = (long)ZNet.instance.GetTimeSeconds();
		// Max keeps a zero duration from dividing by zero.
		long period = timeSeconds / Math.Max(1L, instance.m_environmentDuration);
		UnityEngine.Random.State state = UnityEngine.Random.state;
		UnityEngine.Random.InitState((int)period);
		EnvSetup envSetup = null;
		List<EnvEntry> availableEnvironments = instance.GetAvailableEnvironments(biomeSector);
		if (availableEnvironments != null && availableEnvironments.Count > 0)
		{
			envSetup = instance.SelectWeightedEnvironment(new List<EnvEntry>(availableEnvironments));
		}
		UnityEngine.Random.state = state;
		if (envSetup == null)
		{
			return "?";
		}
		string name = envSetup.m_name ?? "";
		string lowerName = name.ToLowerInvariant();
		// Nice means dry, nearly fog-free by day, a maximum wind below 0.85, and none of the
		// listed words in the name. When no environment can be determined, the result stays nice.
		nice = !envSetup.m_isWet && envSetup.m_fogDensityDay < 0.01f && envSetup.m_windMax < 0.85f && !lowerName.Contains("storm") && !lowerName.Contains("thunder") && !lowerName.Contains("rain") && !lowerName.Contains("mist") && !lowerName.Contains("snow") && !lowerName.Contains("dark");
		return name;
	}

	private static void OnStateChanged(EventState old, EventState next)
	{
		if (_plan == null || ZNet.instance == null || !ZNet.instance.IsServer())
		{
			return;
		}
		// The end of an automatic event stamps the world day for the pause check; without valid
		// season data the previous stamp is kept.
		if (old.IsActive && !next.IsActive && _plan.ActiveIsAuto)
		{
			SeasonInfo seasonInfo = SeasonProvider.Get();
			_plan.LastAutoEndWorldDay = ((seasonInfo.Valid ? seasonInfo.WorldDay : _plan.LastAutoEndWorldDay));
			_plan.ActiveIsAuto = false;
		}
		// Each change while an event is active stores its full state, so RestoreActiveEvent can
		// resume the same phase after a restart.
		if (next.IsActive)
		{
			ZPackage zPackage = new ZPackage();
			next.Write(zPackage);
			_plan.ActiveState = zPackage.GetBase64();
		}
		else
		{
			_plan.ActiveState = "";
			_plan.ActiveIsAuto = false;
		}
		Save();
	}

	private static void RestoreActiveEvent()
	{
		// Nothing is restored if no state was saved or an event is already running.
		if (string.IsNullOrEmpty(_plan.ActiveState) || EventDirector.Current.IsActive)
		{
			return;
		}
		try
		{
			EventState eventState = EventState.Read(new ZPackage(_plan.ActiveState));
			if (eventState != null && eventState.IsActive && eventState.Definition != null)
			{
				Plugin.Log.LogInfo($"Laufendes Event '{eventState.EventId}' (Phase {eventState.Phase.Letter()}) wird nach dem Neustart fortgesetzt.");
				EventDirector.Restore(eventState);
			}
		}
		catch (Exception ex)
		{
			Plugin.Log.LogWarning("Gespeichertes Event konnte nicht fortgesetzt werden: " + ex.Message);
		}
	}

	public static string Command(string[] args)
	{
		if (_plan == null)
		{
			return "Planer noch nicht bereit (Welt lädt?).";
		}
		SeasonInfo info = SeasonProvider.Get();
		// args[1] selects the subcommand; anything unknown or missing shows the status.
		string sub = ((args.Length < 2) ? "" : args[1].ToLowerInvariant());
		switch (sub)
		{
		case "reroll":
			if (!info.Valid)
			{
				return "Jahreszeit noch nicht verfügbar.";
			}
			MakePlan(info, reroll: true);
			return "Neu geplant.\n" + Status(info);
		case "now":
			if (!info.Valid)
			{
				return "Jahreszeit noch nicht verfügbar.";
			}
			if (string.IsNullOrEmpty(_plan.EventId))
			{
				MakePlan(info, reroll: true);
			}
			// Makes today the earliest day and clears the wait and the pause. Setting _timer to 5
			// makes the next Tick try a start at once, but daytime, raid and weather checks still
			// apply.
			_plan.Done = false;
			_plan.EarliestDay = info.DayOfYear;
			_plan.WaitingSinceWorldDay = -1;
			_plan.LastAutoEndWorldDay = -100000;
			Save();
			_timer = 5f;
			return "Termin auf heute gesetzt – startet, sobald Morgen + schönes Wetter passen.\n" + Status(info);
		case "force":
		{
			// Starts the planned event immediately and skips every TryStart check.
			if (string.IsNullOrEmpty(_plan.EventId) || !EventRegistry.TryGet(_plan.EventId, out var def))
			{
				return "Kein Event geplant ('nf plan reroll').";
			}
			_plan.Done = true;
			_plan.ActiveIsAuto = true;
			Save();
			EventDirector.StartAuto(def);
			return "'" + def.Id + "' sofort als automatisches Jahres-Event gestartet.";
		}
		default:
			return Status(info);
		}
	}

	private static string Status(SeasonInfo info)
	{
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		stringBuilder.AppendLine($"Jahresplaner ({(Plugin.ScheduleEnabled.Value ? "an" : "AUS")}): Jahr {_plan.Year + 1}");
		if (string.IsNullOrEmpty(_plan.EventId))
		{
			stringBuilder.AppendLine("Geplant: nichts");
		}
		else
		{
			stringBuilder.AppendLine($"Geplant: {_plan.EventId}, frühestens Jahrestag {_plan.EarliestDay}{(info.Valid ? (" (" + DescribeDay(info, _plan.EarliestDay) + ")") : "")}");
		}
		stringBuilder.AppendLine("Erledigt: " + (_plan.Done ? "ja" : "nein") + "   Heute: " + (info.Valid ? $"Jahrestag {info.DayOfYear}/{info.YearLength}" : "?"));
		stringBuilder.Append("Status: " + _lastBlocker);
		return stringBuilder.ToString();
	}

	private static string WorldKey()
	{
		// Characters not allowed in file names become underscores. Appending the world UID gives
		// worlds with the same name separate files.
		string name = ZNet.instance.GetWorldName() ?? "world";
		foreach (char invalid in Path.GetInvalidFileNameChars())
		{
			name = name.Replace(invalid, '_');
		}
		return $"{name}_{ZNet.instance.GetWorldUID()}";
	}

	private static string FilePath => Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "NaturalForces"), _worldKey + ".txt");

	/// <summary>
	/// Writes key=value lines in invariant culture; a write error is logged and leaves the
	/// in-memory plan unchanged.
	/// </summary>
	private static void Save()
	{
		if (_plan == null || _worldKey == null)
		{
			return;
		}
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
			CultureInfo invariantCulture = CultureInfo.InvariantCulture;
			File.WriteAllLines(FilePath, new string[]
			{
				"# Natural Forces – Jahresplan dieser Welt (wird automatisch geschrieben)",
				"year=" + _plan.Year.ToString(invariantCulture),
				"event=" + _plan.EventId,
				"earliestDay=" + _plan.EarliestDay.ToString(invariantCulture),
				$"done={(_plan.Done ? 1 : 0)}",
				"waitingSince=" + _plan.WaitingSinceWorldDay.ToString(invariantCulture),
				"lastAutoEnd=" + _plan.LastAutoEndWorldDay.ToString(invariantCulture),
				$"activeIsAuto={(_plan.ActiveIsAuto ? 1 : 0)}",
				"activeState=" + _plan.ActiveState
			});
		}
		catch (Exception ex)
		{
			Plugin.Log.LogWarning("Jahresplan konnte nicht gespeichert werden: " + ex.Message);
		}
	}

	/// <summary>
	/// Comments, lines without a key before '=' and unknown keys are skipped. Missing keys keep the
	/// Plan defaults, and a number that fails to parse sets its field to 0. A read error is logged,
	/// and the plan parsed so far is returned.
	/// </summary>
	private static Plan Load()
	{
		Plan plan = new Plan();
		try
		{
			if (!File.Exists(FilePath))
			{
				return plan;
			}
			CultureInfo invariantCulture = CultureInfo.InvariantCulture;
			foreach (string line in File.ReadAllLines(FilePath))
			{
				int separator = line.IndexOf('=');
				if (line.StartsWith("#") || separator <= 0)
				{
					continue;
				}
				string key = line.Substring(0, separator).Trim();
				string value = line.Substring(separator + 1).Trim();
				switch (key)
				{
				case "year":
					int.TryParse(value, NumberStyles.Integer, invariantCulture, out plan.Year);
					break;
				case "event":
					plan.EventId = value;
					break;
				case "earliestDay":
					int.TryParse(value, NumberStyles.Integer, invariantCulture, out plan.EarliestDay);
					break;
				case "done":
					plan.Done = value == "1";
					break;
				case "waitingSince":
					int.TryParse(value, NumberStyles.Integer, invariantCulture, out plan.WaitingSinceWorldDay);
					break;
				case "lastAutoEnd":
					int.TryParse(value, NumberStyles.Integer, invariantCulture, out plan.LastAutoEndWorldDay);
					break;
				case "activeIsAuto":
					plan.ActiveIsAuto = value == "1";
					break;
				case "activeState":
					plan.ActiveState = value;
					break;
				}
			}
			Plugin.Log.LogInfo($"Jahresplan geladen: Jahr {plan.Year + 1}, Event '{plan.EventId}', frühestens Tag {plan.EarliestDay}, erledigt: {plan.Done}.");
		}
		catch (Exception ex)
		{
			Plugin.Log.LogWarning("Jahresplan konnte nicht gelesen werden: " + ex.Message);
		}
		return plan;
	}
}
