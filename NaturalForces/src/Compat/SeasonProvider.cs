/*
 * Builds a SeasonInfo snapshot of the current position in the in-game year. When the Seasons
 * plugin is loaded, the data is read from it by reflection; otherwise it is computed from the
 * world day and the configured season length. Initialize resolves the plugin's type, field and
 * methods once and must run before Get. Any missing member or thrown exception sets a failure flag
 * that nothing here clears, so every later query uses the internal calendar. Get also falls back
 * for a single call when the plugin's state is null or reports non-positive values.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace NaturalForces.Compat;

/// <summary>
/// A default instance has Valid false and every count zero, which is how an unavailable calendar is
/// reported.
/// </summary>
public struct SeasonInfo
{
	public bool Valid;

	public bool FromSeasonsMod;

	/// <summary>
	/// Set by an integer cast from the source's season index, so NfSeason must follow the same
	/// order.
	/// </summary>
	public NfSeason Season;

	public int DayInSeason;

	public int DaysInSeason;

	/// <summary>1-based day of the year.</summary>
	public int DayOfYear;

	public int YearLength;

	/// <summary>
	/// Zero-based count of years; display text shows it plus one.
	/// </summary>
	public int YearIndex;

	public int WorldDay;

	/// <summary>
	/// Returns 0 on day 1. For example, day 31 of a 120-day year gives 30/120 = 0.25. A zero
	/// YearLength, as in a default instance, returns 0 instead of dividing.
	/// </summary>
	public float YearProgress => (YearLength <= 0) ? 0f : ((float)(DayOfYear - 1) / YearLength);
}

/// <summary>
/// Reads the current season/day from the optional "Seasons" mod via reflection – no hard
/// dependency. If the mod is absent (or its private API changed), an internal calendar from the
/// config provides the same data.
/// </summary>
public static class SeasonProvider
{
	public const string SeasonsGuid = "shudnal.Seasons";

	/// <summary>
	/// Static field on the plugin's main type; it is read with a null target on every query, so
	/// each call sees the live state object.
	/// </summary>
	private static FieldInfo _stateField;

	private static MethodInfo _getCurrentSeason;

	private static MethodInfo _getCurrentDay;

	private static MethodInfo _getDaysInSeason;

	private static MethodInfo _getYearLength;

	private static MethodInfo _getWorldDay;

	private static Type _seasonEnum;

	/// <summary>
	/// Once set, Get and TryGetSeasonBounds skip reflection entirely and use the fallback or the
	/// given bounds.
	/// </summary>
	private static bool _reflectionFailed;

	public static bool SeasonsInstalled { get; private set; }

	public static void Initialize()
	{
		SeasonsInstalled = Chainloader.PluginInfos.TryGetValue(SeasonsGuid, out var pluginInfo);
		if (!SeasonsInstalled)
		{
			return;
		}
		try
		{
			Assembly assembly = pluginInfo.Instance.GetType().Assembly;
			Type seasonsType = assembly.GetType("Seasons.Seasons");
			Type stateType = assembly.GetType("Seasons.SeasonState");
			// The nested enum is needed twice: to select the GetDaysInSeason overload and to box
			// season indexes when invoking it.
			_seasonEnum = ((seasonsType != null) ? seasonsType.GetNestedType("Season", BindingFlags.NonPublic | BindingFlags.Public) : null);
			_stateField = ((seasonsType != null) ? seasonsType.GetField("seasonState", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public) : null);
			_getCurrentSeason = stateType?.GetMethod("GetCurrentSeason", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
			_getCurrentDay = stateType?.GetMethod("GetCurrentDay", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
			_getYearLength = stateType?.GetMethod("GetYearLengthInDays", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
			_getWorldDay = stateType?.GetMethod("GetCurrentWorldDay", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
			// GetDaysInSeason takes the enum as its parameter, so it can only be resolved when the
			// enum exists; otherwise it stays null and the check below marks failure.
			if (_seasonEnum != null)
			{
				_getDaysInSeason = stateType?.GetMethod("GetDaysInSeason", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[1] { _seasonEnum }, null);
			}
			// All six handles are required, because a partial set would throw later inside Get;
			// marking failure here logs one warning up front.
			if (_stateField == null || _getCurrentSeason == null || _getCurrentDay == null || _getDaysInSeason == null || _getYearLength == null || _getWorldDay == null)
			{
				_reflectionFailed = true;
				Plugin.Log.LogWarning("Seasons gefunden, aber die erwarteten Methoden fehlen (andere Version?). Nutze Fallback-Kalender.");
			}
		}
		catch (Exception ex)
		{
			_reflectionFailed = true;
			Plugin.Log.LogWarning("Seasons-Anbindung fehlgeschlagen, nutze Fallback-Kalender: " + ex.Message);
		}
	}

	public static SeasonInfo Get()
	{
		if (SeasonsInstalled && !_reflectionFailed)
		{
			try
			{
				SeasonInfo fromSeasons = GetFromSeasons();
				if (fromSeasons.Valid)
				{
					return fromSeasons;
				}
			}
			catch (Exception ex)
			{
				// A throwing call disables the plugin path permanently, so a broken API produces
				// one warning instead of one per query.
				_reflectionFailed = true;
				Plugin.Log.LogWarning("Fehler beim Abfragen von Seasons, nutze ab jetzt Fallback: " + ex.Message);
			}
		}
		return GetFallback();
	}

	private static SeasonInfo GetFromSeasons()
	{
		object state = _stateField.GetValue(null);
		if (state == null)
		{
			return default(SeasonInfo);
		}
		// Convert.ToInt32 turns the boxed enum result into its index; the int casts below expect
		// the other methods to return int.
		int seasonIndex = Convert.ToInt32(_getCurrentSeason.Invoke(state, null));
		int dayInSeason = (int)_getCurrentDay.Invoke(state, null);
		int yearLength = (int)_getYearLength.Invoke(state, null);
		int worldDay = (int)_getWorldDay.Invoke(state, null);
		// A state that is not initialized yet can report zero; returning default makes Get use the
		// fallback for this call only.
		if (dayInSeason <= 0 || yearLength <= 0)
		{
			return default(SeasonInfo);
		}
		// Adds up the lengths of all earlier seasons to turn day-in-season into day-of-year. With
		// 10-day seasons, index 2 and day 3 give 20 + 3 = 23.
		int daysBefore = 0;
		for (int i = 0; i < seasonIndex; i++)
		{
			daysBefore += (int)_getDaysInSeason.Invoke(state, new object[1] { Enum.ToObject(_seasonEnum, i) });
		}
		int daysInSeason = (int)_getDaysInSeason.Invoke(state, new object[1] { Enum.ToObject(_seasonEnum, seasonIndex) });
		// Clamped into 1..yearLength so later window and progress math stays in range.
		int dayOfYear = Math.Max(1, Math.Min(yearLength, daysBefore + dayInSeason));
		// Counts the full years before today. World day 95, day of year 15 and a 40-day year give
		// (95 - 15) / 40 = 2. Rounding absorbs a small offset, and Max keeps the result from going
		// negative.
		int yearIndex = Math.Max(0, (int)Math.Round((double)(worldDay - dayOfYear) / yearLength));
		return new SeasonInfo
		{
			Valid = true,
			FromSeasonsMod = true,
			Season = (NfSeason)seasonIndex,
			DayInSeason = dayInSeason,
			DaysInSeason = daysInSeason,
			DayOfYear = dayOfYear,
			YearLength = yearLength,
			YearIndex = yearIndex,
			WorldDay = worldDay
		};
	}

	private static SeasonInfo GetFallback()
	{
		// The setting is clamped to at least 1 so the divisions below cannot divide by zero; the
		// fallback year is always four equal seasons.
		int daysPerSeason = Math.Max(1, Plugin.FallbackDaysPerSeason.Value);
		int yearLength = daysPerSeason * 4;
		// Without EnvMan the calendar reads day 1, and Valid below is false.
		int worldDay = ((EnvMan.instance == null) ? 1 : Math.Max(1, EnvMan.instance.GetDay()));
		// Example with 10 days per season (a 40-day year): world day 45 gives day of year 44 % 40
		// + 1 = 5, season index 0, day in season 5 and year index 1.
		int dayOfYear = (worldDay - 1) % yearLength + 1;
		int seasonIndex = (dayOfYear - 1) / daysPerSeason;
		return new SeasonInfo
		{
			Valid = EnvMan.instance != null,
			FromSeasonsMod = false,
			Season = (NfSeason)seasonIndex,
			DayInSeason = (dayOfYear - 1) % daysPerSeason + 1,
			DaysInSeason = daysPerSeason,
			DayOfYear = dayOfYear,
			YearLength = yearLength,
			YearIndex = (worldDay - 1) / yearLength,
			WorldDay = worldDay
		};
	}

	/// <summary>Day-of-year bounds of a season via Seasons (otherwise the given bounds stay unchanged).</summary>
	public static void TryGetSeasonBounds(NfSeason season, ref int start, ref int end)
	{
		if (SeasonsInstalled && !_reflectionFailed)
		{
			// Any failure, or a null state, leaves start and end exactly as the caller passed
			// them; exceptions are swallowed here without setting the failure flag.
			try
			{
				object state = _stateField.GetValue(null);
				if (state != null)
				{
					// Days of the year are 1-based, so the first season starts at 1 and each
					// earlier season shifts the start by its length. With 10-day seasons, index 2
					// spans 21 to 30.
					int first = 1;
					for (int i = 0; i < (int)season; i++)
					{
						first += (int)_getDaysInSeason.Invoke(state, new object[1] { Enum.ToObject(_seasonEnum, i) });
					}
					int days = (int)_getDaysInSeason.Invoke(state, new object[1] { Enum.ToObject(_seasonEnum, (int)season) });
					start = first;
					end = first + days - 1;
				}
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Values outside the four known seasons fall back to the enum's own name.
	/// </summary>
	public static string GermanName(this NfSeason s)
	{
		return s switch
		{
			NfSeason.Spring => "Frühling", 
			NfSeason.Summer => "Sommer", 
			NfSeason.Fall => "Herbst", 
			NfSeason.Winter => "Winter", 
			_ => s.ToString(), 
		};
	}

	public static string FormatStatus()
	{
		SeasonInfo seasonInfo = Get();
		if (!seasonInfo.Valid)
		{
			return "Jahreszeit: noch nicht verfügbar (Welt lädt?).";
		}
		// The fallback label repeats the raw setting, not the clamped value used in the
		// calculation.
		string text = (seasonInfo.FromSeasonsMod ? "Seasons-Mod" : $"Fallback ({Plugin.FallbackDaysPerSeason.Value} Tage/Jahreszeit)");
		return "Quelle: " + text + "\n" + $"Jahr {seasonInfo.YearIndex + 1}, {seasonInfo.Season.GermanName()} Tag {seasonInfo.DayInSeason}/{seasonInfo.DaysInSeason}\n" + $"Jahrestag {seasonInfo.DayOfYear}/{seasonInfo.YearLength}  ({seasonInfo.YearProgress * 100f:0}% des Jahres)   Welttag {seasonInfo.WorldDay}";
	}
}
