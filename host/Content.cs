// The game's content the plugins look up by name, as blank placeholders: item prefabs (a simple
// mesh and an empty icon each), the hammer with its piece table, the vanilla stack pieces (one of
// 30 Silver) and a swamp tree log. They live under an inactive root, as prefabs do.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Host
{
    public static class Content
    {
        /// <summary>
        /// Every item prefab. Items are also added to NetPrefabs.
        /// </summary>
        public static readonly List<GameObject> Items = new List<GameObject>();
        /// <summary>
        /// Network prefabs: the items, the piece table, the stacks and the swamp log. NaturalWorld
        /// adds its creatures and the beech log here too.
        /// </summary>
        public static readonly List<GameObject> NetPrefabs = new List<GameObject>();
        private static Transform s_root;
        /// <summary>
        /// Names to leave out. Prefab returns null for them, so every caller has to check the
        /// result.
        /// </summary>
        private static HashSet<string> s_without;

        private static readonly string[] Bars = { "Copper", "Tin", "Bronze", "Iron", "Silver", "BlackMetal", "FlametalNew" };
        private static readonly string[] Chunks = { "Flint", "Obsidian", "Crystal" };
        private static readonly string[] Materials = { "Wood", "FineWood", "RoundLog", "YggdrasilWood", "Blackwood", "Stone", "Coal", "BlackMarble", "Grausten", "TrophySkeleton", "BoneFragments", "Coins" };
        /// <summary>
        /// Each row pairs a stack piece's prefab name with the item it costs.
        /// </summary>
        private static readonly string[,] Stacks =
        {
            { "wood_stack", "Wood" }, { "wood_fine_stack", "FineWood" }, { "wood_core_stack", "RoundLog" }, { "wood_yggdrasil_stack", "YggdrasilWood" },
            { "blackwood_stack", "Blackwood" }, { "stone_pile", "Stone" }, { "coal_pile", "Coal" }, { "blackmarble_pile", "BlackMarble" },
            { "grausten_pile", "Grausten" }, { "skull_pile", "TrophySkeleton" }, { "bone_stack", "BoneFragments" }, { "treasure_stack", "Coins" },
            { "silver_stack", "Silver" }
        };

        /// <summary>
        /// The exclusion set must be stored before any Prefab call, because Prefab reads it.
        /// </summary>
        public static void Create(HashSet<string> without)
        {
            s_without = without;
            var root = new GameObject("_Prefabs");
            // Children of an inactive root stay inactive, so their components do not wake until a
            // copy is instantiated.
            root.SetActive(false);
            s_root = root.transform;

            // Only the primitive's shared mesh is taken; every item model shares that one mesh.
            var cube = GameObject.CreatePrimitive(PrimitiveType.Cube).GetComponent<MeshFilter>().sharedMesh;
            foreach (var id in Bars) Item(id, 50, cube, new Vector3(0.3f, 0.08f, 0.12f));
            foreach (var id in Chunks) Item(id, 50, cube, new Vector3(0.2f, 0.15f, 0.18f));
            foreach (var id in Materials) Item(id, 50, cube, new Vector3(0.4f, 0.2f, 0.2f));
            // The bark lies as on the ground, hollow side down.
            Item("ElderBark", 50, BarkMesh(), Vector3.one).transform.GetChild(0).localRotation = Quaternion.Euler(180f, 0f, 0f);

            var table = Prefab("_HammerPieceTable", NetPrefabs).AddComponent<PieceTable>();
            var hammer = Item("Hammer", 1, cube, new Vector3(0.1f, 0.5f, 0.1f));
            hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
            for (int i = 0; i < Stacks.GetLength(0); i++)
            {
                var stack = Prefab(Stacks[i, 0], NetPrefabs);
                // Excluded stacks are neither built nor added to the table.
                if (!stack) continue;
                var piece = stack.AddComponent<Piece>();
                piece.m_name = "$piece_" + Stacks[i, 0];
                piece.m_icon = Icon(Stacks[i, 0]);
                // The cost item is found by name among the items already built. If that item was
                // excluded, the requirement has no item.
                var item = Items.FirstOrDefault(x => x.name == Stacks[i, 1]);
                // Silver stacks cost 30 and all other stacks 50.
                piece.m_resources = new[] { new Piece.Requirement { m_resItem = item ? item.GetComponent<ItemDrop>() : null, m_amount = Stacks[i, 1] == "Silver" ? 30 : 50 } };
                table.m_pieces.Add(stack);
            }

            var log = Prefab("SwampTree1_log", NetPrefabs);
            // The log gets a model only; its material uses a different shader than the items.
            if (log) Model(log, cube, new Vector3(0.6f, 4f, 0.6f), new Material(Shader.Find("Custom/Piece")) { name = "swamptree1_bark" });
        }

        private static GameObject Prefab(string name, List<GameObject> list)
        {
            if (s_without.Contains(name)) return null;
            var go = new GameObject(name);
            go.transform.SetParent(s_root, false);
            list.Add(go);
            return go;
        }

        /// <summary>
        /// An item is registered in Items and NetPrefabs, its drop prefab points back to itself,
        /// and its name token is the lower-case id, so FineWood becomes $item_finewood.
        /// </summary>
        private static GameObject Item(string id, int maxStack, Mesh mesh, Vector3 scale)
        {
            var go = Prefab(id, Items);
            if (!go) return null;
            NetPrefabs.Add(go);
            var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$item_" + id.ToLowerInvariant();
            shared.m_icons = new[] { Icon(id) };
            shared.m_maxStackSize = maxStack;
            go.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = go;
            Model(go, mesh, scale, new Material(Shader.Find("Custom/Creature")) { name = id.ToLowerInvariant() });
            return go;
        }

        /// <summary>
        /// The scale sits on the model child, so the owner keeps a unit scale and unit rotation.
        /// </summary>
        private static void Model(GameObject owner, Mesh mesh, Vector3 scale, Material material)
        {
            var model = new GameObject("model");
            model.transform.SetParent(owner.transform, false);
            model.transform.localScale = scale;
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        /// <summary>
        /// Each icon gets its own blank 1×1 texture.
        /// </summary>
        private static Sprite Icon(string name)
        {
            var icon = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
            icon.name = name + "_icon";
            return icon;
        }

        // A bark slab: a half pipe along x, open upwards, with an outer and an inner face.
        private static Mesh BarkMesh()
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var t = new List<int>();
            const int segments = 8;
            // Outer layer with a 0.2 radius and outward normals, then an inner layer with a 0.15
            // radius and normals flipped by side = -1.
            foreach (var (radius, side) in new[] { (0.2f, 1f), (0.15f, -1f) })
            {
                int start = v.Count;
                for (int s = 0; s <= segments; s++)
                {
                    // The angle runs from 0 to π in 8 steps. The normal (0, -sin a, cos a) goes
                    // from +z through -y to -z, so the curve hangs below the x axis and is open
                    // upward.
                    float a = Mathf.PI * s / segments;
                    var normal = new Vector3(0, -Mathf.Sin(a), Mathf.Cos(a));
                    // Two vertices per angle, at the slab's ends x = -0.5 and x = 0.5. That gives
                    // 9 × 2 = 18 vertices per layer and 36 in all.
                    foreach (var x in new[] { -0.5f, 0.5f })
                    {
                        v.Add(new Vector3(x, 0, 0) + normal * radius);
                        n.Add(normal * side);
                    }
                }
                for (int s = 0; s < segments; s++)
                {
                    // Vertices are stored in pairs, so i and i + 1 are this angle's two ends and i
                    // + 2 and i + 3 the next angle's. The two triangles close the quad between
                    // them, 32 triangles over both layers.
                    int i = start + s * 2;
                    t.AddRange(new[] { i, i + 2, i + 1, i + 1, i + 2, i + 3 });
                }
            }
            var mesh = new Mesh { name = "elderbark", vertices = v.ToArray(), normals = n.ToArray() };
            mesh.triangles = t.ToArray();
            return mesh;
        }
    }
}
