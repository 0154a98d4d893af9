// Stand-in for the Seasonality plugin (RustyMods.Seasonality): the season follows the world's day,
// four seasons of ten days each from spring (Configs.m_season). In a world it puts FrozenZones on
// every water volume and a FrozenWaterLOD on the far water ("WaterPlane"); when winter comes and
// water freezing is on they freeze, and they thaw when winter ends.
using BepInEx;
using UnityEngine;

namespace Seasonality
{
    public enum Season { Spring, Summer, Fall, Winter }
    public enum Toggle { On, Off }

    public static class Configs
    {
        public static Season m_season = Season.Spring;
        public static Toggle m_waterFreezes = Toggle.On;

        internal static bool Freezes => m_season == Season.Winter && m_waterFreezes != Toggle.Off;
    }

    [BepInPlugin("RustyMods.Seasonality", "Seasonality", "3.0.0")]
    public class SeasonalityPlugin : BaseUnityPlugin
    {
        private const int DaysInSeason = 10;
        private ZNet m_world;

        private void Update()
        {
            if (!ZNet.instance || !EnvMan.instance) return;
            var season = (Season)(EnvMan.instance.GetDay() / DaysInSeason % 4);
            bool changed = season != Configs.m_season;
            Configs.m_season = season;
            if (m_world != ZNet.instance)
            {
                m_world = ZNet.instance;
                foreach (var water in WaterVolume.Instances)
                {
                    var zone = water.gameObject.AddComponent<FrozenZones>();
                    zone.m_waterVolume = water;
                    if (Configs.Freezes) zone.FreezeWater();
                }
                var far = GameObject.Find("WaterPlane");
                if (far) far.AddComponent<FrozenWaterLOD>();
            }
            if (!changed) return;
            foreach (var zone in FindObjectsOfType<FrozenZones>())
                if (Configs.Freezes) zone.FreezeWater(); else zone.ThawWater();
            foreach (var lod in FindObjectsOfType<FrozenWaterLOD>())
                if (Configs.Freezes) lod.Freeze(); else lod.Thaw();
        }
    }

    public class FrozenZones : MonoBehaviour
    {
        public WaterVolume m_waterVolume;
        public bool m_frozen;

        public void FreezeWater() => m_frozen = true;
        public void ThawWater() => m_frozen = false;
    }

    // The far water: frozen flat, and back where it was when it thaws.
    public class FrozenWaterLOD : MonoBehaviour
    {
        public Vector3 m_originalPos;
        public bool m_frozen;

        private void Awake() => SetInitialValues();

        public void SetInitialValues()
        {
            m_originalPos = transform.position;
            m_frozen = Configs.Freezes;
        }

        public void Freeze() => m_frozen = true;

        public void Thaw()
        {
            m_frozen = false;
            transform.position = m_originalPos;
        }
    }
}
