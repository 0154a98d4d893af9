// Stand-in for the Seasons plugin (shudnal.Seasons): a calendar that follows the world's day, four
// seasons of ten days each from spring, held in the static seasonState (season, day, lengths); in winter the water
// surfaces freeze over its first three days and stay frozen to its end.
using BepInEx;
using UnityEngine;

namespace Seasons
{
    [BepInPlugin("shudnal.Seasons", "Seasons", "1.0.0")]
    public class Seasons : BaseUnityPlugin
    {
        public enum Season { Spring, Summer, Fall, Winter }

        public static SeasonState seasonState;

        private void Awake() => seasonState = new SeasonState();
    }

    public class SeasonState
    {
        private const int DaysInSeason = 10;
        private const float DaysToFreeze = 3f;

        private static float WorldDay => EnvMan.instance ? EnvMan.instance.GetDay() + EnvMan.instance.GetDayFraction() : 0f;

        private Seasons.Season GetCurrentSeason() => (Seasons.Season)((int)(WorldDay / DaysInSeason) % 4);
        private int GetCurrentDay() => (int)(WorldDay % DaysInSeason) + 1;
        private int GetDaysInSeason(Seasons.Season season) => DaysInSeason;
        private int GetYearLengthInDays() => 4 * DaysInSeason;
        private int GetCurrentWorldDay() => (int)WorldDay;

        // 0 = open water, 1 = frozen.
        public float GetWaterSurfaceFreezeStatus() =>
            GetCurrentSeason() == Seasons.Season.Winter ? Mathf.Clamp01(WorldDay % DaysInSeason / DaysToFreeze) : 0f;
    }
}
