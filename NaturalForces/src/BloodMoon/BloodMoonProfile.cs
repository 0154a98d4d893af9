/*
 * Holds per-biome horde tables with relative weights and ordered champion candidate lists. It also
 * holds the phase rules that BloodMoonController asks for about beds, star bonus and spawn rate.
 * Each instance builds its own tables, so the controller's fallback new BloodMoonProfile() yields
 * these defaults.
 */
using System.Collections.Generic;
using NaturalForces.Core;

namespace NaturalForces.BloodMoon;

/// <summary>
/// Der Blutmond: Spawn-Tabellen und Champions pro Biom, dazu die Phasen, in denen Betten gesperrt sind,
/// Gegner Zusatzsterne bekommen und Horden erscheinen.
/// </summary>
public class BloodMoonProfile
{
    /// <summary>
    /// Weights are relative within one biome: in the Black Forest, Troll holds 0.4 of a 10.4 total,
    /// about 3.8% of draws.
    /// </summary>
    public readonly Dictionary<Heightmap.Biome, List<KeyValuePair<string, float>>> Spawns = new()
    {
        [Heightmap.Biome.Meadows] = L(("Greydwarf", 4), ("Skeleton", 3), ("Greydwarf_Elite", 1f), ("Bat", 1.5f)),
        [Heightmap.Biome.BlackForest] = L(("Greydwarf_Elite", 3), ("Greydwarf_Shaman", 2), ("Skeleton", 3), ("Skeleton_Poison", 1), ("Troll", 0.4f), ("Bat", 1)),
        [Heightmap.Biome.Swamp] = L(("Draugr", 4), ("Draugr_Elite", 1.5f), ("Wraith", 1), ("Skeleton_Poison", 1), ("Bat", 1)),
        [Heightmap.Biome.Mountain] = L(("Wolf", 4), ("Fenring", 2), ("Ulv", 1.5f), ("Bat", 1)),
        [Heightmap.Biome.Plains] = L(("Goblin", 4), ("GoblinArcher", 2), ("GoblinShaman", 1), ("GoblinBrute", 0.4f), ("Deathsquito", 0.5f)),
        [Heightmap.Biome.Mistlands] = L(("Seeker", 4), ("SeekerBrute", 0.4f), ("Tick", 1)),
        [Heightmap.Biome.AshLands] = L(("Charred_Melee", 4), ("Charred_Archer", 2), ("Charred_Mage", 1)),
        [Heightmap.Biome.DeepNorth] = L(("Wolf", 4), ("Fenring", 2)),
    };

    /// <summary>
    /// Order matters: SummonChampion takes the first name whose prefab exists, so later names only
    /// serve when earlier ones are missing.
    /// </summary>
    public readonly Dictionary<Heightmap.Biome, string[]> Champions = new()
    {
        [Heightmap.Biome.Meadows] = ["Greydwarf_Elite"],
        [Heightmap.Biome.BlackForest] = ["Troll"],
        [Heightmap.Biome.Swamp] = ["Abomination", "Draugr_Elite"],
        [Heightmap.Biome.Mountain] = ["StoneGolem", "Fenring"],
        [Heightmap.Biome.Plains] = ["GoblinBrute"],
        [Heightmap.Biome.Mistlands] = ["SeekerBrute", "Seeker"],
        [Heightmap.Biome.AshLands] = ["Morgen", "Charred_Melee"],
        [Heightmap.Biome.DeepNorth] = ["Fenring", "Wolf"],
    };

    /// <summary>
    /// Beds stay blocked from Intensify through Fading, while the star bonus applies at Peak only.
    /// </summary>
    public bool BlocksBeds(EventPhase phase) => phase == EventPhase.Intensify || phase == EventPhase.Peak || phase == EventPhase.Fading;
    public bool StarBonusActive(EventPhase phase) => phase == EventPhase.Peak;

    /// <summary>Spawnrate: am Gipfel laut Konfiguration, gegen Ende des Anrückens schwach, sonst keine.</summary>
    public float SpawnsPerMinute(EventPhase phase, float progress) => phase switch
    {
        EventPhase.Intensify when progress > 0.6f => 0.5f,
        EventPhase.Peak => Plugin.BloodMoonSpawnsPerMinute.Value,
        _ => 0f,
    };

    /// <summary>
    /// Converts the tuples into the key/value list PickPrefab expects; integer weights in the
    /// tables widen to float.
    /// </summary>
    private static List<KeyValuePair<string, float>> L(params (string n, float w)[] items)
    { var l = new List<KeyValuePair<string, float>>(); foreach (var (n, w) in items) l.Add(new KeyValuePair<string, float>(n, w)); return l; }
}
