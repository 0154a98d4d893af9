// Stand-in for the StarLevelSystem plugin: creature levels, modifiers and size through its static
// API (the methods NaturalForces calls by reflection).
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace StarLevelSystem
{
    [BepInPlugin("StarLevelSystem", "StarLevelSystem", "1.0.0")]
    public class StarLevelSystem : BaseUnityPlugin
    {
        internal static BepInEx.Logging.ManualLogSource Log;
        private void Awake() => Log = Logger;
    }
}

namespace StarLevelSystem.modules
{
    public static class APIReciever
    {
        private class Creature
        {
            public bool Managed;
            public float Size = 1f;
            public readonly List<string> Modifiers = new List<string>();
        }

        private static readonly Dictionary<Character, Creature> s_creatures = new Dictionary<Character, Creature>();
        private static Creature Of(Character c) => s_creatures.TryGetValue(c, out var d) ? d : s_creatures[c] = new Creature();

        public static bool UpdateCreatureLevel(Character character, int level)
        {
            character.SetLevel(level);
            return true;
        }

        public static void SetCreatureSpawnManaged(Character character, bool managed) => Of(character).Managed = managed;

        // At most one of each modifier; the type is 0 major, 1 minor, 2 boss.
        public static bool AddModifierToCreature(Character character, string modifier, int type, bool update)
        {
            var c = Of(character);
            if (c.Modifiers.Contains(modifier)) return false;
            c.Modifiers.Add(modifier);
            StarLevelSystem.Log?.LogInfo("Modifikator " + modifier + " (" + type + ") für " + character.name + " (" + c.Modifiers.Count + ")");
            return true;
        }

        // Attribute 4 is the size.
        public static bool UpdateCreatureBaseAttributes(Character character, int attribute, float value)
        {
            if (attribute != 4) return false;
            Of(character).Size = value;
            return true;
        }

        public static void ApplyUpdatesToCreature(Character character) => character.transform.localScale = Vector3.one * Of(character).Size;
    }
}
