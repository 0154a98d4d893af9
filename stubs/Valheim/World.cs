// Stand-in for the game's world: day, time, weather, light and wind (EnvMan), biomes and ground height (Heightmap,
// WorldGenerator over a plain region map the host lays out), zones that load around the reference
// position and sea level (ZoneSystem), and the game's text table (Localization).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public float m_fogDensityDay = 0.001f, m_fogDensityNight = 0.002f, m_fogDensityMorning = 0.001f, m_fogDensityEvening = 0.001f;
    public Color m_fogColorDay = Color.gray, m_fogColorNight = Color.black, m_fogColorMorning = Color.gray, m_fogColorEvening = Color.gray;
    public Color m_fogColorSunDay = Color.gray, m_fogColorSunNight = Color.black, m_fogColorSunMorning = Color.gray, m_fogColorSunEvening = Color.gray;
    public Color m_ambColorDay = Color.gray, m_ambColorNight = Color.black;
    public Color m_sunColorDay = Color.white, m_sunColorNight = Color.black, m_sunColorMorning = Color.white, m_sunColorEvening = Color.white;
    public float m_sunAngle = 60f;
    public float m_lightIntensityDay = 1.2f, m_lightIntensityNight;
    public float m_rainCloudAlpha, m_cloudOpacityDay = 1f, m_cloudOpacityEvening = 1f, m_cloudOpacityMorning = 1f, m_cloudOpacityNight = 1f;
    public float m_auroraIntensityDay, m_auroraIntensityEvening, m_auroraIntensityMorning, m_auroraIntensityNight;
    public float m_windMin, m_windMax = 0.5f;
    public float m_cloudOpacity = 0.3f;
    public GameObject m_psystems;
}

public class EnvEntry
{
    public string m_environment = "";
    public EnvSetup m_env;
    public float m_weight = 1f;
    public bool m_ashlandsOverride, m_deepnorthOverride;
}

public class BiomeEnvSetup
{
    public Heightmap.Biome m_biome;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}

// The biome at a point and the alternative biomes laid over it.
public struct BiomeSector
{
    public Heightmap.Biome m_biome;
    public List<AltBiome> AltBiomes;
}

public class AltBiome
{
    public string m_forceEnvironment = "";
}

public enum GlobalKeys { TeleportAll = 30 }

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public static readonly int s_opacity = Shader.PropertyToID("_CloudOpacity");
    public static readonly int s_sunFogColor = Shader.PropertyToID("_SunFogColor");
    public static readonly int s_sunColor = Shader.PropertyToID("_SunColor");
    public static readonly int s_ambientColor = Shader.PropertyToID("_AmbientColor");
    public static readonly int s_skyboxSunDir = Shader.PropertyToID("_SkyboxSunDir");
    public static readonly int s_sunDir = Shader.PropertyToID("_SunDir"), s_wet = Shader.PropertyToID("_Wet"),
        s_auroraIntensity = Shader.PropertyToID("_AuroraIntensity"), s_rain = Shader.PropertyToID("_Rain");

    public long m_dayLengthSec = 1200L;
    public double m_totalSeconds;
    public float m_smoothDayFraction;

    // The weather: environments by name, each biome's weighted list, one pick per period.
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();
    public long m_environmentDuration = 666L;
    public float m_transitionDuration = 2f;
    public string m_debugEnv = "";
    public bool m_debugWind;
    public Light m_dirLight;
    public MeshRenderer m_clouds;
    public float m_sunHorizonTransitionH = 0.08f, m_sunHorizonTransitionL = 0.02f;
    public Color m_sunFogColor = Color.gray;
    public GameObject[] m_currentPSystems;
    private EnvSetup m_currentEnv, m_prevEnv;
    private float m_transitionTimer;
    private Vector3 m_windDir = Vector3.forward;
    private float m_wind;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { if (instance == this) instance = null; }

    // The day follows the world's time, one clock for server and clients.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (!ZNet.instance) return;
        m_totalSeconds = ZNet.instance.GetTimeSeconds();
        m_smoothDayFraction = (float)(m_totalSeconds % m_dayLengthSec / m_dayLengthSec);
    }

    // The environment is the override (debug or raid) or the biome's pick of this period; it
    // blends in over the transition time.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!ZNet.instance) return;
        Vector3 pos = Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
        string forced = GetEnvironmentOverride();
        long period = (long)m_totalSeconds / Math.Max(1L, m_environmentDuration);
        var state = UnityEngine.Random.state;
        UnityEngine.Random.InitState((int)period);
        var list = GetAvailableEnvironments(WorldGenerator.instance.GetBiomeSector(pos, registerBiomeSector: false));
        EnvSetup env = !string.IsNullOrEmpty(forced) ? GetEnv(forced) : list != null && list.Count > 0 ? SelectWeightedEnvironment(list) : null;
        float angle = UnityEngine.Random.Range(0f, 360f), wind = env != null ? UnityEngine.Random.Range(env.m_windMin, env.m_windMax) : 0f;
        UnityEngine.Random.state = state;
        if (env == null) return;
        if (env != m_currentEnv)
        {
            m_prevEnv = m_currentEnv ?? env;
            m_currentEnv = env;
            m_transitionTimer = 0f;
            foreach (var ps in m_currentPSystems ?? new GameObject[0]) if (ps) ps.SetActive(false);
            m_currentPSystems = env.m_psystems ? new[] { env.m_psystems } : new GameObject[0];
            if (env.m_psystems) env.m_psystems.SetActive(true);
        }
        m_transitionTimer += Time.deltaTime;
        float f = m_smoothDayFraction, day = Mathf.Clamp01(Mathf.Sin((f - 0.25f) * 2f * Mathf.PI) * 4f + 0.5f);
        SetTargetWind(Quaternion.Euler(0f, angle, 0f) * Vector3.forward, wind);
        SetEnv(env, day, 1f - day, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private string GetEnvironmentOverride()
    {
        if (!string.IsNullOrEmpty(m_debugEnv)) return m_debugEnv;
        return RandEventSystem.instance ? RandEventSystem.instance.GetEnvOverride() : null;
    }

    // Lights the scene: fog, ambient, sun and clouds of the environment at this time of day,
    // blended from the previous one; the sun stands by the day fraction.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetEnv(EnvSetup env, float dayInt, float nightInt, float dt)
    {
        float t = Mathf.Clamp01(m_transitionTimer / Mathf.Max(0.01f, m_transitionDuration));
        EnvSetup a = m_prevEnv ?? env;
        float Fog(EnvSetup e) => e.m_fogDensityDay * dayInt + e.m_fogDensityNight * nightInt;
        Color Col(Color d, Color n) => d * dayInt + n * nightInt;
        RenderSettings.fogDensity = Mathf.Lerp(Fog(a), Fog(env), t);
        RenderSettings.fogColor = Color.Lerp(Col(a.m_fogColorDay, a.m_fogColorNight), Col(env.m_fogColorDay, env.m_fogColorNight), t);
        RenderSettings.ambientLight = Color.Lerp(Col(a.m_ambColorDay, a.m_ambColorNight), Col(env.m_ambColorDay, env.m_ambColorNight), t);
        m_sunFogColor = RenderSettings.fogColor;
        float angle = (m_smoothDayFraction - 0.25f) * 2f * Mathf.PI;
        Shader.SetGlobalVector(s_skyboxSunDir, (Vector4)new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0.2f).normalized);
        if (m_dirLight)
        {
            m_dirLight.color = Color.Lerp(a.m_sunColorDay, env.m_sunColorDay, t);
            m_dirLight.intensity = Mathf.Lerp(a.m_lightIntensityDay, env.m_lightIntensityDay, t) * dayInt + env.m_lightIntensityNight * nightInt;
        }
        if (m_clouds) m_clouds.material.SetFloat(s_opacity, Mathf.Lerp(a.m_cloudOpacity, env.m_cloudOpacity, t));
        Shader.SetGlobalColor(s_sunFogColor, m_sunFogColor);
        if (m_dirLight) Shader.SetGlobalColor(s_sunColor, m_dirLight.color * m_dirLight.intensity);
        Shader.SetGlobalColor(s_ambientColor, RenderSettings.ambientLight);
    }

    // The wind turns and grows toward its target over a few seconds.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetTargetWind(Vector3 dir, float intensity)
    {
        if (m_debugWind) return;
        float k = Mathf.Clamp01(Time.deltaTime / 5f);
        m_windDir = Vector3.Slerp(m_windDir, dir, k).normalized;
        m_wind = Mathf.Lerp(m_wind, intensity, k);
    }

    public EnvSetup GetEnv(string name) => m_environments.FirstOrDefault(e => e.m_name == name);
    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
    public Vector3 GetWindDir() => m_windDir;
    public float GetWindIntensity() => m_wind;
    public Vector3 GetWindForce() => m_windDir * m_wind;

    public List<EnvEntry> GetAvailableEnvironments(BiomeSector sector) => m_biomes.FirstOrDefault(b => b.m_biome == sector.m_biome)?.m_environments;

    public EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments)
    {
        float roll = UnityEngine.Random.Range(0f, environments.Sum(e => e.m_weight));
        foreach (var e in environments)
        {
            roll -= e.m_weight;
            if (roll <= 0f) return e.m_env;
        }
        return environments.Last().m_env;
    }

    public float GetDayFraction() => m_smoothDayFraction;
    public int GetDay() => GetDay(ZNet.instance ? ZNet.instance.GetTimeSeconds() : m_totalSeconds);
    public int GetDay(double time) => (int)(time / m_dayLengthSec);
    public int GetCurrentDay() => GetDay();
    public static bool IsDay() => instance && instance.m_smoothDayFraction >= 0.25f && instance.m_smoothDayFraction <= 0.75f;
    public static bool IsNight() => !IsDay();
    public static bool IsDaylight() => IsDay();
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64,
        Ocean = 256, Mistlands = 512, All = 895
    }

    // Terrain is never rebuilt here, so nothing is ever queued.
    public static bool HaveQueuedRebuild(Vector3 point, float radius) => false;
}

public class WorldGenerator
{
    // A rectangle of the world with its biome and ground height.
    public class Region
    {
        public Rect Area;
        public Heightmap.Biome Biome;
        public float Height;
        public List<AltBiome> AltBiomes = new List<AltBiome>();
    }

    private static WorldGenerator m_instance;
    public static WorldGenerator instance => m_instance ?? (m_instance = new WorldGenerator());

    // Later regions win; elsewhere the world is meadows at 32 m.
    public static readonly List<Region> Regions = new List<Region>();
    public static Heightmap.Biome DefaultBiome = Heightmap.Biome.Meadows;
    public static float DefaultHeight = 32f;

    private static Region At(float x, float z) => Regions.LastOrDefault(r => r.Area.Contains(new Vector2(x, z)));

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);
    /// <summary>
    /// oceanLevel and waterAlwaysOcean are ignored, and the biome is only the last region's or the
    /// default one. The game instead works the biome out from its world noise and height, and gives
    /// ocean where the ground lies low.
    /// </summary>
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => At(wx, wy)?.Biome ?? DefaultBiome;
    public float GetHeight(float wx, float wy) => At(wx, wy)?.Height ?? DefaultHeight;
    public BiomeSector GetBiomeSector(Vector3 point, bool registerBiomeSector) =>
        new BiomeSector { m_biome = GetBiome(point), AltBiomes = At(point.x, point.z)?.AltBiomes ?? new List<AltBiome>() };
    public static bool IsAshlands(float x, float y) => instance.GetBiome(x, y) == Heightmap.Biome.AshLands;
    public static bool IsDeepnorth(float x, float y) => instance.GetBiome(x, y) == Heightmap.Biome.DeepNorth;
}

public class ZoneSystem : MonoBehaviour
{
    private static ZoneSystem m_instance;
    public static ZoneSystem instance => m_instance;

    public float m_zoneSize = 64f;
    public float m_waterLevel = 30f;
    public HashSet<string> m_globalKeys = new HashSet<string>();
    // Zones within this many zones of the reference position are loaded; distant objects reach one ring further.
    public int m_activeArea = 1;
    public int m_activeDistantArea = 2;
    // Made once in each loaded zone (its spawn system).
    public GameObject m_zoneCtrlPrefab;
    public readonly Dictionary<Vector2s, ZoneData> m_zones = new Dictionary<Vector2s, ZoneData>();

    public class ZoneData
    {
        public GameObject m_root;
    }

    public struct SectorIndex : IEquatable<SectorIndex>
    {
        public readonly Vector2s m_sector;
        public SectorIndex(Vector2s sector) { m_sector = sector; }
        public bool Equals(SectorIndex o) => m_sector == o.m_sector;
        public override bool Equals(object o) => o is SectorIndex s && Equals(s);
        public override int GetHashCode() => m_sector.GetHashCode();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    // Loads one missing zone around the reference position a frame and unloads those out of the active area.
    private void Update()
    {
        if (!ZNet.instance || !ZNetScene.instance) return;
        var refPos = ZNet.instance.GetReferencePosition();
        CreateLocalZones(refPos);
        foreach (var zone in m_zones.Keys.ToList())
        {
            if (ZNetScene.instance.InActiveArea(GetZonePos(zone), refPos)) continue;
            if (m_zones[zone].m_root) Destroy(m_zones[zone].m_root);
            m_zones.Remove(zone);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CreateLocalZones(Vector3 refPoint)
    {
        var center = GetZone(refPoint);
        if (PokeLocalZone(center)) return true;
        for (int y = -m_activeArea; y <= m_activeArea; y++)
            for (int x = -m_activeArea; x <= m_activeArea; x++)
                if (PokeLocalZone(new Vector2s(center.x + x, center.y + y))) return true;
        return false;
    }

    // Loads the zone if it is not: true when it did.
    public bool PokeLocalZone(Vector2s zoneID)
    {
        if (m_zones.ContainsKey(zoneID)) return false;
        m_zones[zoneID] = new ZoneData { m_root = m_zoneCtrlPrefab ? Instantiate(m_zoneCtrlPrefab, GetZonePos(zoneID), Quaternion.identity) : null };
        return true;
    }

    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));
    public bool IsZoneLoaded(Vector2s zoneID) => m_zones.ContainsKey(zoneID);
    public bool IsZoneReadyForType(Vector2s zoneID, ZDO.ObjectType type) => IsZoneLoaded(zoneID);

    // The ground under a point, found only where its zone is loaded.
    public bool FindFloor(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return IsZoneLoaded(p);
    }

    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance.GetHeight(p.x, p.z);
    /// <summary>
    /// This always returns true, with the height read from the region map. In the game this
    /// overload casts a ray down onto the terrain and returns false where it hits none.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return true;
    }

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));
    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * 64f, 0f, id.y * 64f);

    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
}

public class Localization
{
    private static Localization m_instance;
    public static Localization instance => m_instance ?? (m_instance = new Localization());

    private string m_language = "English";
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;
    public void AddWord(string key, string text) => m_translations[key] = text;
    public string Translate(string word) => m_translations.TryGetValue(word, out var t) ? t : "[" + word + "]";

    // Replaces each $token with its text; unknown tokens show in brackets, as in the game.
    public string Localize(string text) =>
        text == null ? "" : Regex.Replace(text, @"\$([\w\-]+?)(?=[\s\-.,:;!?()\[\]]|$)", m => Translate(m.Groups[1].Value));
}
