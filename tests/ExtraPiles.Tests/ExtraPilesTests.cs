/*
 * Checks what the pile plugin builds inside a shared test host. The constructor makes sure the
 * host is running, and most facts then inspect the prefabs, icons, log lines and command output
 * made once at start-up. One fact starts a separate host process with prefabs removed. Another
 * clears the plugin's private done flag and calls its private Build method through reflection.
 * Pile finds the generated prefabs by the naming pattern the plugin uses.
 */
using System.Linq;
using System.Reflection;
using DynamicStoragePiles;
using ExtraPiles;
using Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ExtraPiles.Tests
{
    public class ExtraPilesTests
    {
        /// <summary>
        /// xUnit creates a new instance for every fact, so this runs before each of them.
        /// </summary>
        public ExtraPilesTests() => TestHost.Ensure();

        /// <summary>
        /// Builds the generated prefab name; for example, "Copper" becomes
        /// MS_container_Copper_pile.
        /// </summary>
        private static GameObject Pile(string id) => ZNetScene.instance.GetPrefab("MS_container_" + id + "_pile");

        [Fact]
        public void ElevenPilesAreClonedFromTheStonePileAndJoinTheHammer()
        {
            // The logged count of eleven matches the eleven ids checked in the loop below.
            Assert.Contains("[ExtraPiles] created 11 dynamic piles", TestHost.Log);
            var copper = Pile("Copper").GetComponent<Piece>();
            // The piece and its container carry the same name: a localisation token with a German
            // suffix chosen per material, Stapel for bars, Haufen for flint and Stoß for bark.
            Assert.Equal("$item_copper-Stapel", copper.m_name);
            Assert.Equal("$item_copper-Stapel", copper.GetComponent<Container>().m_name);
            Assert.Equal("Copper_icon", copper.m_icon.name);
            // Single throws if there is more than one requirement, so Copper costs exactly 3
            // Copper, while Flint and ElderBark each cost 10.
            Assert.Equal((3, "Copper"), (copper.m_resources.Single().m_amount, copper.m_resources.Single().m_resItem.name));
            Assert.Equal(("$item_flint-Haufen", 10), (Pile("Flint").GetComponent<Piece>().m_name, Pile("Flint").GetComponent<Piece>().m_resources[0].m_amount));
            Assert.Equal(("$item_elderbark-Stoß", 10), (Pile("ElderBark").GetComponent<Piece>().m_name, Pile("ElderBark").GetComponent<Piece>().m_resources[0].m_amount));
            // Each line of the pieces command starts with a prefab name followed by a space, so
            // the trailing space in the match stops one id from matching a longer name.
            var pieces = GameHost.Run("pieces");
            foreach (var id in new[] { "Copper", "Tin", "Bronze", "Iron", "Silver", "BlackMetal", "FlametalNew", "Flint", "Obsidian", "Crystal", "ElderBark" })
                Assert.Contains(pieces, l => l.StartsWith("MS_container_" + id + "_pile "));
        }

        [Fact]
        public void MissingPrefabsSkipOnePileOrTheSwampMaterial()
        {
            // In that host a missing Tin prefab costs one pile, 10 instead of 11, while a missing
            // swamp log only swaps the bark material for a tint.
            string output = TestHost.RunHost("", "--without", "Tin", "--without", "SwampTree1_log");
            Assert.Contains("[ExtraPiles] skipped Tin: prefab not found", output);
            Assert.Contains("[ExtraPiles] created 10 dynamic piles", output);
            Assert.Contains("[ExtraPiles] Uralte Rinde: no swamp tree material found, using mossy tint", output);
        }

        [Fact]
        public void WithoutTheDynamicStoragePilesInstanceNoPileIsBuilt()
        {
            // Instance is saved and put back in finally, so later facts still see the storage-pile
            // plugin even if Build throws.
            var instance = typeof(DynamicStoragePiles.DynamicStoragePiles).GetProperty("Instance");
            var saved = instance.GetValue(null);
            int before = ZNetScene.instance.m_prefabs.Count;
            try
            {
                instance.SetValue(null, null);
                // Clearing s_done lets Build run again, although it already ran at start-up.
                typeof(ExtraPilesPlugin).GetField("s_done", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
                typeof(ExtraPilesPlugin).GetMethod("Build", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            }
            finally { instance.SetValue(null, saved); }
            Assert.Contains("[ExtraPiles] DynamicStoragePiles not found, no extra piles created", TestHost.Log);
            // An unchanged prefab count shows that Build returned before registering anything.
            Assert.Equal(before, ZNetScene.instance.m_prefabs.Count);
        }

        [Fact]
        public void StackIsBuiltFromTheItemModelAndShowsMoreWhenFilled()
        {
            // The spawned copy is found through the "(Clone)" suffix that Unity adds to instances.
            GameHost.Run("spawn MS_container_Iron_pile");
            var pile = Object.FindObjectsOfType<Container>().Single(c => c.name == "MS_container_Iron_pile(Clone)");
            var stack = pile.GetComponentInChildren<VisualStack>(true);
            // Iron gets 16 stack slots, named Iron_00 to Iron_15 by the two-digit format.
            Assert.Equal(16, stack.transform.childCount);
            Assert.Equal(Enumerable.Range(0, 16).Select(i => "Iron_" + i.ToString("00")), stack.stackMeshes.Select(t => t.name));
            var part = stack.stackMeshes[0].GetChild(0);
            // Same compares references, so the part must use the item prefab's own mesh object.
            Assert.Same(ObjectDB.instance.GetItemPrefab("Iron").GetComponentInChildren<MeshFilter>(true).sharedMesh, part.GetComponent<MeshFilter>().sharedMesh);
            Assert.NotNull(part.GetComponent<BoxCollider>());
            // Bars 0.3 x 0.08 x 0.12: two rows at z = ±0.065 on the bottom layer, the next layer turned 90°.
            Assert.Equal(new Vector3(0, 0.04f, -0.065f), stack.stackMeshes[0].localPosition);
            Assert.Equal(new Vector3(0, 0.04f, 0.065f), stack.stackMeshes[1].localPosition);
            Assert.Equal(90f, stack.stackMeshes[2].localEulerAngles.y, 3);

            // 50 Iron show two meshes; after 250 more the reply reports six of ten slots and ten
            // of sixteen meshes.
            GameHost.Run("store Iron 50");
            Assert.Equal(2, stack.stackMeshes.Count(t => t.gameObject.activeSelf));
            Assert.Contains("stored 250 Iron in MS_container_Iron_pile: 6/10 slots used, 10/16 stack meshes shown", GameHost.Run("store Iron 250"));
        }

        [Fact]
        public void ElderBarkIsSplitIntoBarkAndHollowAndLiesHollowSideUp()
        {
            // Read from the prefab itself, so no pile has to be spawned.
            var stack = Pile("ElderBark").GetComponentInChildren<VisualStack>(true);
            Assert.Equal(18, stack.stackMeshes.Count);
            var part = stack.stackMeshes[0].GetChild(0);
            var mesh = part.GetComponent<MeshFilter>().sharedMesh;
            // The split mesh has one submesh per material: the item's own and the swamp tree bark.
            Assert.Equal(("elderbark_mossy", 2), (mesh.name, mesh.subMeshCount));
            Assert.Equal(new[] { "elderbark", "swamptree1_bark" }, part.GetComponent<MeshRenderer>().sharedMaterials.Select(m => m.name));
            // The root rotation times the part's rotation must keep the model's up axis within
            // about 8° of world up (cos > 0.99) for all 18 pieces.
            Assert.All(stack.stackMeshes, root => Assert.True((root.localRotation * root.GetChild(0).localRotation * Vector3.up).y > 0.99f));
        }

        [Fact]
        public void AnUnreadableModelIsNotSplit()
        {
            // The copy is then made unreadable, because UploadMeshData(true) discards its CPU-side
            // data.
            var mesh = Object.Instantiate(ObjectDB.instance.GetItemPrefab("ElderBark").GetComponentInChildren<MeshFilter>(true).sharedMesh);
            mesh.UploadMeshData(true);
            // The private method gets the mesh through reflection and must return null.
            Assert.Null(typeof(ExtraPilesPlugin).GetMethod("SplitInnerOuter", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { mesh }));
            Assert.Contains(TestHost.Log, l => l.StartsWith("[ExtraPiles] Uralte Rinde: model is not readable"));
        }

        [Fact]
        public void StacksOfAPileItemAreHiddenAndLendTheirIcon()
        {
            // silver_stack needs 30 Silver, so it is disabled, logged and left out of the pieces
            // list.
            var big = ZNetScene.instance.GetPrefab("silver_stack").GetComponent<Piece>();
            Assert.False(big.m_enabled);
            Assert.Contains("[ExtraPiles] hid vanilla stack silver_stack (30x Silver)", TestHost.Log);
            Assert.DoesNotContain(GameHost.Run("pieces"), l => l.StartsWith("silver_stack "));
            // The Silver pile takes over the hidden stack's icon object, while the stone pile
            // keeps its own icon.
            Assert.Same(big.m_icon, Pile("Silver").GetComponent<Piece>().m_icon);
            Assert.Equal("stone_pile_icon", ZNetScene.instance.GetPrefab("MS_container_stone_pile").GetComponent<Piece>().m_icon.name);

            // A stack of fewer than 20 stays.
            var small = new GameObject("silver_small").AddComponent<Piece>();
            // Placed beside the vanilla stack; it needs only 10 Silver.
            small.transform.SetParent(big.transform.parent, false);
            small.m_resources = new[] { new Piece.Requirement { m_resItem = big.m_resources[0].m_resItem, m_amount = 10 } };
            // Registering it as a net prefab means leaving and re-entering the world runs the
            // hiding pass over it too.
            Content.NetPrefabs.Add(small.gameObject);
            GameHost.LeaveWorld();
            GameHost.EnterWorld();
            Assert.True(small.m_enabled);
        }
    }
}
