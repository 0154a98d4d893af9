// The small fixed world's map: biomes and ground heights by area, sea level 30 m. The player
// spawns in the meadows at the origin.
using UnityEngine;

namespace Host
{
    public static class WorldMap
    {
        public static readonly Vector3 Spawn = new Vector3(0f, 32f, 0f);

        public static void Lay()
        {
            WorldGenerator.Regions.Clear();
            Add(Heightmap.Biome.Ocean, -1000f, -1000f, 940f, 2000f, 10f);     // sea west of x = -60
            Add(Heightmap.Biome.Swamp, 40f, -50f, 100f, 100f, 29.6f);         // swamp, 0.4 m under the sea level
            Add(Heightmap.Biome.Swamp, 90f, -10f, 20f, 20f, 29f);             // a pond in the swamp, 1 m deep
            Add(Heightmap.Biome.Mountain, -1000f, 300f, 2000f, 700f, 120f);   // mountains north of z = 300
        }

        private static void Add(Heightmap.Biome biome, float x, float z, float width, float depth, float height) =>
            WorldGenerator.Regions.Add(new WorldGenerator.Region { Area = new Rect(x, z, width, depth), Biome = biome, Height = height });
    }
}
