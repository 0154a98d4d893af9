// Stand-in for the game's world: day and time (EnvMan), biomes and ground height (Heightmap,
// WorldGenerator over a plain region map the host lays out), zones and sea level (ZoneSystem),
// and the game's text table (Localization).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1200L;
    public double m_totalSeconds;
    public float m_smoothDayFraction;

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

    public float GetDayFraction() => m_smoothDayFraction;
    public int GetDay() => GetDay(ZNet.instance ? ZNet.instance.GetTimeSeconds() : m_totalSeconds);
    public int GetDay(double time) => (int)(time / m_dayLengthSec);
    public int GetCurrentDay() => GetDay();
    public bool IsDay() => m_smoothDayFraction >= 0.25f && m_smoothDayFraction <= 0.75f;
    public bool IsNight() => !IsDay();
    public bool IsDaylight() => IsDay();
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64,
        Ocean = 256, Mistlands = 512, All = 895
    }
}

public class WorldGenerator
{
    // A rectangle of the world with its biome and ground height.
    public class Region
    {
        public Rect Area;
        public Heightmap.Biome Biome;
        public float Height;
    }

    private static WorldGenerator m_instance;
    public static WorldGenerator instance => m_instance ?? (m_instance = new WorldGenerator());

    // Later regions win; elsewhere the world is meadows at 32 m.
    public static readonly List<Region> Regions = new List<Region>();
    public static Heightmap.Biome DefaultBiome = Heightmap.Biome.Meadows;
    public static float DefaultHeight = 32f;

    private static Region At(float x, float z) => Regions.LastOrDefault(r => r.Area.Contains(new Vector2(x, z)));

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => At(wx, wy)?.Biome ?? DefaultBiome;
    public float GetHeight(float wx, float wy) => At(wx, wy)?.Height ?? DefaultHeight;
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

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance.GetHeight(p.x, p.z);
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return true;
    }

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));
    public static Vector3 GetZonePos(Vector2i id) => new Vector3(id.x * 64f, 0f, id.y * 64f);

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
