// Stand-in for the DynamicStoragePiles plugin: its twelve piles (a Piece, a Container and a
// VisualStack child with stack meshes each), AddCompatPiece for other plugins' piles, and the
// rule that a pile's container takes only its own item.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace DynamicStoragePiles
{
    [BepInPlugin(ModGuid, "DynamicStoragePiles", "0.6.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class DynamicStoragePiles : BaseUnityPlugin
    {
        public const string ModGuid = "com.maxsch.valheim.DynamicStoragePiles";

        public static DynamicStoragePiles Instance { get; private set; }

        // pile prefab -> the item its container takes
        private static readonly Dictionary<string, string> s_allowedItem = new Dictionary<string, string>();
        private static readonly ConditionalWeakTable<Inventory, string> s_pileOf = new ConditionalWeakTable<Inventory, string>();

        private static readonly string[,] Piles =
        {
            { "MS_container_wood_stack", "Wood" }, { "MS_container_finewood_stack", "FineWood" },
            { "MS_container_corewood_stack", "RoundLog" }, { "MS_container_yggdrasil_wood_stack", "YggdrasilWood" },
            { "MS_container_blackwood_stack", "Blackwood" }, { "MS_container_stone_pile", "Stone" },
            { "MS_container_coal_pile", "Coal" }, { "MS_container_blackmarble_pile", "BlackMarble" },
            { "MS_container_grausten_pile", "Grausten" }, { "MS_container_skull_pile", "TrophySkeleton" },
            { "MS_container_bone_stack", "BoneFragments" }, { "MS_container_coin_pile", "Coins" }
        };

        private void Awake()
        {
            Instance = this;
            PrefabManager.OnVanillaPrefabsAvailable += AddPiles;
            new Harmony(ModGuid).PatchAll(typeof(DynamicStoragePiles).Assembly);
        }

        private void AddPiles()
        {
            for (int i = 0; i < Piles.GetLength(0); i++)
                AddCompatPiece(CreatePile(Piles[i, 0]), Piles[i, 1], 5, true);
        }

        // A pile of ten cube layers over a 5x2 container; the art is a blank placeholder.
        private static GameObject CreatePile(string name)
        {
            var pile = PrefabManager.Instance.CreateEmptyPrefab(name);
            var piece = pile.AddComponent<Piece>();
            piece.m_name = "$" + name;
            piece.m_icon = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
            piece.m_icon.name = name + "_icon";
            var container = pile.AddComponent<Container>();
            container.m_name = piece.m_name;
            container.m_width = 5;
            container.m_height = 2;
            var stack = new GameObject("VisualStack");
            stack.transform.SetParent(pile.transform, false);
            var visual = stack.AddComponent<VisualStack>();
            for (int i = 0; i < 10; i++)
            {
                var layer = GameObject.CreatePrimitive(PrimitiveType.Cube);
                layer.name = "stack_" + i;
                layer.transform.SetParent(stack.transform, false);
                layer.transform.localPosition = new Vector3(0, 0.1f * i + 0.05f, 0);
                layer.transform.localScale = new Vector3(1f, 0.1f, 1f);
                visual.stackMeshes.Add(layer.transform);
            }
            return pile;
        }

        public void AddCompatPiece(GameObject prefab, string craftItem, int amount, bool addGraphics)
        {
            s_allowedItem[prefab.name] = craftItem;
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, true, new PieceConfig
            {
                PieceTable = "Hammer",
                Category = "Misc",
                Requirements = new[] { new RequirementConfig(craftItem, amount, 0, true) }
            }));
        }

        [HarmonyPatch]
        private static class Patches
        {
            [HarmonyPatch(typeof(Container), "Awake"), HarmonyPostfix]
            private static void RememberPile(Container __instance, Inventory ___m_inventory)
            {
                string prefab = Utils.GetPrefabName(__instance.gameObject);
                if (s_allowedItem.ContainsKey(prefab)) s_pileOf.Add(___m_inventory, prefab);
            }

            [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem)), HarmonyPrefix]
            private static bool OnlyPileItem(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!s_pileOf.TryGetValue(__instance, out var pile) || item.m_dropPrefab && item.m_dropPrefab.name == s_allowedItem[pile]) return true;
                __result = false;
                return false;
            }
        }
    }

    public class VisualStack : MonoBehaviour
    {
        public List<Transform> stackMeshes = new List<Transform>();
        private Container m_container;

        private void Start()
        {
            m_container = GetComponentInParent<Container>();
            if (!m_container) return;
            m_container.GetInventory().m_onChanged += UpdateVisuals;
            UpdateVisuals();
        }

        private void UpdateVisuals() => SetVisualsActive(m_container.GetInventory().SlotsUsedPercentage());

        // Shows the first ceil(fill * count) meshes, at least one.
        public void SetVisualsActive(float fillPercentage)
        {
            int shown = Mathf.Max(1, Mathf.CeilToInt(fillPercentage / 100f * stackMeshes.Count));
            for (int i = 0; i < stackMeshes.Count; i++)
                if (stackMeshes[i]) stackMeshes[i].gameObject.SetActive(i < shown);
        }
    }
}
