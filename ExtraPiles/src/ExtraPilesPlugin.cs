/*
 * Builds extra DynamicStoragePiles containers at startup for bars, stone-like chunks and the swamp
 * bark log, by cloning the mod's stone pile and rebuilding its visual stacks from each item's own
 * meshes. Build runs once when vanilla prefabs are available. For each item, Make gathers the
 * item's renderable parts and their combined bounds, asks a layout for local placements, fills
 * every VisualStack of the clone with one copy of the parts per placement, and registers the clone
 * through AddCompatPiece, which it finds by reflection. For the bark log, the mesh is first split
 * into outer and hollow faces, and the hollow direction found there orients the plank layout. On
 * the registration callbacks, vanilla stacks of the same items are disabled and their icons
 * cached, and a coroutine a few frames later copies vanilla icons onto the DSP and extra piles.
 */
using BepInEx;
using DynamicStoragePiles;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Jotunn.Managers;

namespace ExtraPiles
{
    /// <summary>
    /// Adds more dynamic piles from DynamicStoragePiles:
    ///   - all refined bars (copper, tin, bronze, iron, silver, blackmetal, flametalnew)
    ///   - other stack items (flint, obsidian, crystal)
    ///   - split planks ("Stoss") from the swamp tree bark
    /// Each pile is cloned from the stone pile; its stack models are built from the
    /// item's own model and placed by a layout per kind.
    /// </summary>
    [BepInPlugin("belrofen.DynamicStoragePiles.ExtraPiles", "DynamicStoragePiles ExtraPiles", "1.0.0")]
    [BepInDependency("com.maxsch.valheim.DynamicStoragePiles")]
    public class ExtraPilesPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Clone source for every extra pile; if this prefab is missing, Make skips each item.
        /// </summary>
        private const string BasePile = "MS_container_stone_pile";

        /// <summary>
        /// Item prefab names; each is looked up with GetPrefab and also forms the clone's prefab
        /// name "MS_container_&lt;id&gt;_pile".
        /// </summary>
        private static readonly string[] Bars = { "Copper", "Tin", "Bronze", "Iron", "Silver", "BlackMetal", "FlametalNew" };
        private static readonly string[] Chunks = { "Flint", "Obsidian", "Crystal" };
        private const string Bark = "ElderBark";

        /// <summary>
        /// Kept because the static callbacks need a MonoBehaviour to start the icon coroutine.
        /// </summary>
        private static ExtraPilesPlugin s_instance;
        // real pile prefab -> item name of the new extra pile, filled in Build()
        private static readonly Dictionary<string, string> s_ourPiles = new Dictionary<string, string>();
        // DSP pile prefab -> vanilla pile of the same item (hidden stacks), used to fix the icon after PatchIcons ran
        private static readonly Dictionary<string, string> s_dspToVanilla = new Dictionary<string, string>()
        {
            { "MS_container_wood_stack", "wood_stack" },
            { "MS_container_finewood_stack", "wood_fine_stack" },
            { "MS_container_corewood_stack", "wood_core_stack" },
            { "MS_container_yggdrasil_wood_stack", "wood_yggdrasil_stack" },
            { "MS_container_blackwood_stack", "blackwood_stack" },
            { "MS_container_stone_pile", "stone_pile" },
            { "MS_container_coal_pile", "coal_pile" },
            { "MS_container_blackmarble_pile", "blackmarble_pile" },
            { "MS_container_grausten_pile", "grausten_pile" },
            { "MS_container_skull_pile", "skull_pile" },
            { "MS_container_bone_stack", "bone_stack" },
            { "MS_container_coin_pile", "treasure_stack" }
        };
        /// <summary>
        /// Keyed by item prefab name; HideVanillaStacks stores the first icon it sees per item, and
        /// FixIconsLater reads it.
        /// </summary>
        private static readonly Dictionary<string, Sprite> s_vanillaStackIcon = new Dictionary<string, Sprite>();

        /// <summary>
        /// One renderable piece of the source item, with its pose relative to the item root, so it
        /// can be parented unchanged under each stack placement.
        /// </summary>
        class Part
        {
            public Mesh Mesh;
            public Material[] Materials;
            public Vector3 Pos;
            public Quaternion Rot;
            public Vector3 Scale;
            public string Name;
        }

        /// <summary>
        /// Chosen per item group in Build and mapped to PlankLayout, BarLayout or MoundLayout in
        /// Make.
        /// </summary>
        private enum Kind { Bars, Mound, Planks }

        /// <summary>
        /// Local pose of one stack copy under a VisualStack; the layouts fold -Rot*centre into Pos
        /// so the parts' bounds centre lands on the intended point.
        /// </summary>
        private struct Placement
        {
            public Vector3 Pos;
            public Quaternion Rot;
        }

        // Direction from the log-axis centre towards the hollow, in mesh-local axes
        private static Vector3 s_hollowLocal;

        /// <summary>
        /// Both registration events use the same handler, so hiding and the icon fix may run more
        /// than once; HideVanillaStacks skips pieces already disabled and icons already cached.
        /// </summary>
        private void Awake()
        {
            s_instance = this;
            PrefabManager.OnVanillaPrefabsAvailable += Build;
            Jotunn.Managers.PieceManager.OnPiecesRegistered += OnPiecesRegistered;
            PrefabManager.OnPrefabsRegistered += OnPiecesRegistered; // fix the icon after PatchIcons ran
        }

        /// <summary>
        /// Splits a model into the outer log and the inner (hollow, rotten) faces,
        /// based on the face normals along its shortest axis.
        /// </summary>
        private static Mesh SplitInnerOuter(Mesh src)
        {
            // Vertex data can only be read on the CPU when isReadable; returning null makes Make
            // fall back to tinting all materials.
            if (!src || !src.isReadable)
            {
                Debug.LogWarning("[ExtraPiles] Uralte Rinde: model is not readable, cannot split inside/outside - using green tint");
                return null;
            }

            Vector3[] v = src.vertices;
            Vector3[] n = src.normals;
            if (v == null || v.Length == 0) return null;
            Bounds b = src.bounds;

            // mid holds the bounds centre, so positions are measured from the middle of the model.
            Vector3 mid = b.center, ext = b.size;
            // Picks the shortest bounds extent as the axis; ties keep the lower index because of
            // the strict less-than. Example: size (2, 0.5, 1) gives axis 1, since 1 is not below
            // 0.5.
            int axis = 0;
            if (ext.y < Get(ext, axis)) axis = 1;
            if (ext.z < Get(ext, axis)) axis = 2;
            // r1 and r2 are the two remaining axes, which span the cross-section.
            int r1 = (axis + 1) % 3, r2 = (axis + 2) % 3;

            double lateralMean = 0;
            double[] lateral = new double[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                // Each offset is divided by the full size on that axis, so a vertex at the edge
                // gives 0.5; Max keeps a flat extent from dividing by zero. Example: offset 0.5 of
                // size 1 on r1 and 0 on r2 gives lateral 0.5.
                float a = (Get(v[i], r1) - Get(mid, r1)) / Math.Max(Get(ext, r1), 1e-5f);
                float c2 = (Get(v[i], r2) - Get(mid, r2)) / Math.Max(Get(ext, r2), 1e-5f);
                lateral[i] = Math.Sqrt(a * a + c2 * c2);
                lateralMean += lateral[i];
            }
            lateralMean /= v.Length;

            // "hollow" side = the side where the lateral distance grows along the axis
            double cov = 0;
            // Unnormalised covariance between position along the axis and lateral distance; only
            // its sign is used.
            for (int i = 0; i < v.Length; i++)
                cov += (Get(v[i], axis) - Get(mid, axis)) * (lateral[i] - lateralMean);

            // A covariance of exactly zero counts as the positive side.
            float sign = cov >= 0 ? 1f : -1f; // towards the larger end values
            Vector3 hollow = axis == 0 ? new Vector3(sign, 0, 0)
                          : axis == 1 ? new Vector3(0, sign, 0)
                                      : new Vector3(0, 0, sign);
            // Stored statically so Make can turn it into pile space after the call; each call
            // overwrites it.
            s_hollowLocal = hollow;

            // classify faces: inward if the normal points towards the hollow side
            List<int> outer = new List<int>();
            List<int> inner = new List<int>();
            for (int sm = 0; sm < src.subMeshCount; sm++)
            {
                int[] t = src.GetTriangles(sm);
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    // Face direction comes from the summed vertex normals when there is one normal
                    // per vertex; otherwise it comes from the edge cross product, whose sign
                    // follows the winding order.
                    Vector3 geo = (n != null && n.Length == v.Length)
                        ? n[t[i]] + n[t[i + 1]] + n[t[i + 2]]
                        : Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]);
                    float len = (float)Math.Sqrt(geo.x * geo.x + geo.y * geo.y + geo.z * geo.z);
                    // A face is inner when its unit direction along the axis, toward the hollow
                    // side, exceeds 0.35, i.e. it lies within about 69.5 degrees of that side;
                    // zero-length faces go to the outer group.
                    bool isInner = len > 0 && (Get(geo, axis) / len) * sign > 0.35f;
                    (isInner ? inner : outer).Add(t[i]); (isInner ? inner : outer).Add(t[i + 1]); (isInner ? inner : outer).Add(t[i + 2]);
                }
            }
            // If all faces fall in one group, a split would change nothing, so the tint fallback
            // is used.
            if (outer.Count == 0 || inner.Count == 0)
            {
                Debug.LogWarning("[ExtraPiles] Uralte Rinde: could not find inside/outside faces - using green tint");
                return null;
            }

            // Reuses the source vertices and copies only the attributes whose length matches the
            // vertex count. Submesh 0 (outer) and submesh 1 (inner) pair with the two-entry
            // material array Make assigns.
            Mesh m = new Mesh();
            m.name = src.name + "_mossy";
            m.vertices = v;
            if (n != null && n.Length == v.Length) m.normals = n;
            if (src.uv != null && src.uv.Length == v.Length) m.uv = src.uv;
            if (src.uv2 != null && src.uv2.Length == v.Length) m.uv2 = src.uv2;
            if (src.tangents != null && src.tangents.Length == v.Length) m.tangents = src.tangents;
            if (src.colors != null && src.colors.Length == v.Length) m.colors = src.colors;
            m.subMeshCount = 2;
            m.SetTriangles(outer.ToArray(), 0);
            m.SetTriangles(inner.ToArray(), 1);
            // Make reads these bounds for the BoxCollider size of each part.
            m.RecalculateBounds();
            Debug.Log("[ExtraPiles] Uralte Rinde: split model into " + (outer.Count / 3) + " outside and " + (inner.Count / 3) + " inside faces");
            return m;
        }

        // hollow direction in pile-root space, used to turn the planks hollow side up
        private static Vector3 s_hollowUnit;

        /// <summary>
        /// 0, 1 and 2 select x, y and z; any other index returns z.
        /// </summary>
        private static float Get(Vector3 v, int i) { return i == 0 ? v.x : i == 1 ? v.y : v.z; }

        // looks for the swamp tree bark material; falls back to a mossy tinted copy of the original
        private static Material MossyBark(Material[] original)
        {
            // Tries the candidate prefabs in order and returns the first material, on any renderer
            // including inactive ones, whose shader is named "Custom/Piece"; every material
            // checked is logged.
            foreach (string src in new[] { "SwampTree1_log", "SwampTree1_Stub", "swamptree1_log" })
            {
                var refPrefab = PrefabManager.Instance.GetPrefab(src);
                if (!refPrefab) continue;
                foreach (var mr in refPrefab.GetComponentsInChildren<MeshRenderer>(true))
                    if (mr.sharedMaterials != null)
                        foreach (var m2 in mr.sharedMaterials)
                            if (m2 && m2.shader)
                            {
                                Debug.Log("[ExtraPiles] candidate bark material from " + src + ": " + m2.name + " | " + m2.shader.name + " | " + (m2.mainTexture ? m2.mainTexture.name : "-"));
                                if (m2.shader.name == "Custom/Piece")
                                {
                                    Debug.Log("[ExtraPiles] Uralte Rinde uses material " + m2.name + " from " + src);
                                    return m2;
                                }
                            }
            }
            // Fallback: a copy of the first original material with a green tint. Null only when
            // there is no usable original, and then Make leaves the materials unchanged.
            if (original != null && original.Length > 0 && original[0])
            {
                Material m = new Material(original[0]);
                m.name = original[0].name + "_mossy";
                m.color = new Color(0.40f, 0.62f, 0.25f, 1f);
                Debug.Log("[ExtraPiles] Uralte Rinde: no swamp tree material found, using mossy tint");
                return m;
            }
            return null;
        }

        /// <summary>
        /// Set on the first Build call so repeated event firings create nothing twice.
        /// </summary>
        private static bool s_done;

        // only LOD0 of the real log models; the LOD copies would otherwise end up inside the pile
        private static bool IsLowerLod(string n)
        {
            // Only the first "LOD" in the name is checked. Examples: "log_LOD1" returns true and
            // is skipped, "log_LOD0" returns false, and "LODGroup" returns false because 'G' is no
            // digit.
            int i = n.IndexOf("LOD", StringComparison.OrdinalIgnoreCase);
            return i >= 0 && i + 3 < n.Length && char.IsDigit(n[i + 3]) && n[i + 3] != '0';
        }

        private static void Build()
        {
            if (s_done) return;
            s_done = true;

            // Resolved by assembly-qualified name; ?. carries a null through, so a missing type,
            // Instance property or method all end in the warning. The method must take exactly
            // (GameObject, string, int, bool).
            var dspType = Type.GetType("DynamicStoragePiles.DynamicStoragePiles, DynamicStoragePiles");
            var inst = dspType?.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null);
            var add = dspType?.GetMethod("AddCompatPiece", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                new[] { typeof(GameObject), typeof(string), typeof(int), typeof(bool) }, null);
            if (inst == null || add == null)
            {
                Debug.LogWarning("[ExtraPiles] DynamicStoragePiles not found, no extra piles created");
                return;
            }

            int created = 0;
            // Make returns true only after registration succeeds. The int passed is 3 for bars and
            // 10 for the others, and the suffix is appended to the display name.
            foreach (var item in Bars) created += Make(item, Kind.Bars, 3, "-Stapel", inst, add) ? 1 : 0;
            foreach (var item in Chunks) created += Make(item, Kind.Mound, 10, "-Haufen", inst, add) ? 1 : 0;
            created += Make(Bark, Kind.Planks, 10, "-Stoß", inst, add) ? 1 : 0;

            Debug.Log("[ExtraPiles] created " + created + " dynamic piles");
        }

        private static bool Make(string id, Kind kind, int cost, string suffix, object instance, MethodInfo add)
        {
            try
            {
                var basePile = PrefabManager.Instance.GetPrefab(BasePile);
                var source = PrefabManager.Instance.GetPrefab(id);
                if (!basePile || !source)
                {
                    Debug.LogWarning("[ExtraPiles] skipped " + id + ": prefab not found");
                    return false;
                }

                // 1) collect the renderable parts of the source, relative to the pile root
                var parts = new List<Part>();
                var root = source.transform;
                // Part poses are expressed in root space: the position via InverseTransformPoint,
                // the rotation relative to the root, and the scale divided by the root's lossy
                // scale.
                var invRootRot = Quaternion.Inverse(root.rotation);
                // Start at the opposite extremes so the first part sets the box; the result is the
                // union of all parts' boxes in root space.
                Vector3 mn = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 mx = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                foreach (var mf in source.GetComponentsInChildren<MeshFilter>(true))
                {
                    var mr = mf.GetComponent<MeshRenderer>();
                    // Skips parts with no mesh, no renderer or a disabled renderer, an inactive
                    // own GameObject (activeSelf ignores parents), or a lower LOD name.
                    if (!mf.sharedMesh || !mr || !mr.enabled || !mf.gameObject.activeSelf || IsLowerLod(mf.gameObject.name)) continue;
                    var p = new Part
                    {
                        Mesh = mf.sharedMesh,
                        Materials = mr.sharedMaterials,
                        Pos = root.InverseTransformPoint(mf.transform.position),
                        Rot = invRootRot * mf.transform.rotation,
                        Scale = Div(mf.transform.lossyScale, root.lossyScale),
                        Name = mf.gameObject.name
                    };
                    parts.Add(p);
                    // Centre of the mesh bounds moved into root space; RotatedExtents then gives
                    // the half size of that rotated box aligned to the axes.
                    Vector3 center = p.Pos + p.Rot * Vector3.Scale(p.Mesh.bounds.center, p.Scale);
                    Vector3 extents = RotatedExtents(p.Rot, Vector3.Scale(p.Mesh.bounds.extents, p.Scale));
                    mn = Vector3.Min(mn, center - extents);
                    mx = Vector3.Max(mx, center + extents);
                }
                if (parts.Count == 0)
                {
                    Debug.LogWarning("[ExtraPiles] skipped " + id + ": no model");
                    return false;
                }

                // the swamp log is split into bark and rotten inner faces: the outside keeps the
                // original material, the rotten hollow gets the mossy bark material
                if (id == Bark)
                {
                    // The first part's first material becomes the outer material for every split
                    // part.
                    var barkMat0 = parts[0].Materials != null && parts[0].Materials.Length > 0 ? parts[0].Materials[0] : null;
                    var barkMat = MossyBark(parts[0].Materials);
                    foreach (var p in parts)
                    {
                        // A split is tried only when both materials exist, and each part is split
                        // separately.
                        Mesh split = barkMat0 && barkMat ? SplitInnerOuter(p.Mesh) : null;
                        if (split)
                        {
                            p.Mesh = split;
                            p.Materials = new Material[] { barkMat0, barkMat };
                            // Maps the hollow direction by the part's rotation and scale, without
                            // normalising. With several split parts the last one wins; with none,
                            // s_hollowUnit stays zero and PlankLayout never flips.
                            s_hollowUnit = p.Rot * Vector3.Scale(s_hollowLocal, p.Scale);
                        }
                        else if (barkMat) // fallback: tint everything mossy
                        {
                            Material[] mats = new Material[p.Materials.Length];
                            for (int i = 0; i < mats.Length; i++) mats[i] = barkMat;
                            p.Materials = mats;
                        }
                    }
                }

                // Centre and half extents of the combined bounds drive every layout.
                Vector3 centre = (mn + mx) * 0.5f, ext = (mx - mn) * 0.5f;
                var layout = kind == Kind.Planks ? PlankLayout(ext, centre)
                           : kind == Kind.Bars ? BarLayout(ext, centre)
                           : MoundLayout(ext, centre, id);

                // 2) clone the stone pile and replace its stack models with our layout
                var itemDrop = source.GetComponent<ItemDrop>();
                // Uses the item's shared m_name when an ItemDrop exists, otherwise the prefab id,
                // plus the suffix.
                string name = (itemDrop ? itemDrop.m_itemData.m_shared.m_name : id) + suffix;
                Sprite icon = itemDrop && itemDrop.m_itemData.m_shared.m_icons != null && itemDrop.m_itemData.m_shared.m_icons.Length > 0
                    ? itemDrop.m_itemData.m_shared.m_icons[0] : null;

                // This prefab name must match the key stored in s_ourPiles and looked up again in
                // FixIconsLater.
                var pile = PrefabManager.Instance.CreateClonedPrefab("MS_container_" + id + "_pile", basePile);
                pile.GetComponent<Piece>().m_name = name;
                if (icon) pile.GetComponent<Piece>().m_icon = icon;
                pile.GetComponent<Container>().m_name = name;
                foreach (var vs in pile.GetComponentsInChildren<DynamicStoragePiles.VisualStack>(true))
                {
                    var t = vs.transform;
                    // Reads the layer from an existing child before deleting it, so new objects
                    // share the original stack layer; uses the pile's layer when there are no
                    // children.
                    int layer = t.childCount > 0 ? t.GetChild(0).gameObject.layer : pile.layer;
                    // Deleting from the last index keeps the indices valid. DestroyImmediate
                    // removes each child at once, whereas Destroy would defer the removal.
                    for (int i = t.childCount - 1; i >= 0; i--)
                        UnityEngine.Object.DestroyImmediate(t.GetChild(i).gameObject);

                    var meshRoots = new List<Transform>();
                    for (int k = 0; k < layout.Count; k++)
                    {
                        // Named per placement, for example "Copper_00" to "Copper_15" for the 16
                        // bar placements.
                        var go = new GameObject(id + "_" + k.ToString("00"));
                        go.layer = layer;
                        go.transform.SetParent(t, false);
                        go.transform.localPosition = layout[k].Pos;
                        go.transform.localRotation = layout[k].Rot;

                        foreach (var p in parts)
                        {
                            var piece = new GameObject(p.Name) { layer = layer };
                            piece.transform.SetParent(go.transform, false);
                            piece.transform.localPosition = p.Pos;
                            piece.transform.localRotation = p.Rot;
                            piece.transform.localScale = p.Scale;
                            piece.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
                            piece.AddComponent<MeshRenderer>().sharedMaterials = p.Materials;
                            // One box per part, sized from the mesh's local bounds, so it follows
                            // the part's transform.
                            var col = piece.AddComponent<BoxCollider>();
                            col.center = p.Mesh.bounds.center;
                            col.size = p.Mesh.bounds.size;
                        }
                        meshRoots.Add(go.transform);
                    }
                    // The VisualStack gets one root per placement, in layout order.
                    vs.stackMeshes = meshRoots;
                }

                // 3) register the new pile and remember which item it belongs to
                add.Invoke(instance, new object[] { pile, id, cost, false });
                s_ourPiles["MS_container_" + id + "_pile"] = id;

                Debug.Log("[ExtraPiles] created pile for " + id + " (" + layout.Count + " pieces, model parts: " + string.Join(", ", parts.ConvertAll(p => p.Name)) + ")");
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ExtraPiles] failed to create pile for " + id + ": " + e);
                return false;
            }
        }

        /// <summary>
        /// Shared handler for both registration events; Awake wires it up.
        /// </summary>
        private static void OnPiecesRegistered()
        {
            HideVanillaStacks();
            // The coroutine needs a live MonoBehaviour, so it is skipped before Awake runs.
            if (s_instance) s_instance.StartCoroutine(FixIconsLater());
        }

        // Vanilla stacks made of one of our items (a single resource, at least 20) are
        // hidden from the build menu; their icons are kept for the extra piles. The pile
        // icons are reassigned by DSP's PatchIcons, so they are fixed once more a few
        // frames later.
        private static void HideVanillaStacks()
        {
            // Does nothing until ZNetScene exists; a later event call covers that.
            if (!ZNetScene.instance) return;
            // Item prefab names of the piles Make registered; empty if Build created none.
            var ourItems = new HashSet<string>(s_ourPiles.Values);
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                // Skips our own piles and any "MS_" prefab.
                if (!prefab || s_ourPiles.ContainsKey(prefab.name) || prefab.name.StartsWith("MS_")) continue;
                var piece = prefab.GetComponent<Piece>();
                if (!piece || piece.m_resources == null || piece.m_resources.Length != 1) continue;
                var req = piece.m_resources[0];
                // Example: a stack needing 50 of one item qualifies, while one needing 10 does
                // not.
                if (req == null || !req.m_resItem || req.m_amount < 20) continue;
                string itemName = req.m_resItem.gameObject.name;
                if (!ourItems.Contains(itemName)) continue;
                // The icon is cached even when the piece is already disabled, and the first icon
                // per item is kept.
                if (piece.m_icon && !s_vanillaStackIcon.ContainsKey(itemName)) s_vanillaStackIcon[itemName] = piece.m_icon;
                // Already disabled pieces are skipped, so each hide is logged only once.
                if (!piece.m_enabled) continue;
                piece.m_enabled = false;
                Debug.Log("[ExtraPiles] hid vanilla stack " + prefab.name + " (" + req.m_amount + "x " + itemName + ")");
            }
        }

        private static IEnumerator FixIconsLater()
        {
            // Each yield null resumes on the next frame, so this waits five frames before
            // overwriting icons.
            for (int i = 0; i < 5; i++) yield return null;
            if (!ZNetScene.instance) yield break;
            // First restores the vanilla icons onto DSP's own piles; pairs with a missing prefab
            // or icon are skipped.
            foreach (var kv in s_dspToVanilla)
            {
                var dspPrefab = ZNetScene.instance.GetPrefab(kv.Key);
                var vanillaPrefab = ZNetScene.instance.GetPrefab(kv.Value);
                var dspPiece = dspPrefab ? dspPrefab.GetComponent<Piece>() : null;
                var vanillaPiece = vanillaPrefab ? vanillaPrefab.GetComponent<Piece>() : null;
                if (dspPiece && vanillaPiece && vanillaPiece.m_icon)
                    dspPiece.m_icon = vanillaPiece.m_icon;
            }
            // Then gives each extra pile its item's cached vanilla stack icon; without one, it
            // keeps the item icon set in Make.
            foreach (var kv in s_ourPiles)
            {
                var pile = ZNetScene.instance.GetPrefab(kv.Key);
                var piece = pile ? pile.GetComponent<Piece>() : null;
                Sprite sprite;
                if (piece && s_vanillaStackIcon.TryGetValue(kv.Value, out sprite) && sprite)
                    piece.m_icon = sprite;
            }
            // Refreshes the local player's piece list by reflection so the new icons and hidden
            // pieces show; it is skipped when there is no local player.
            if (Player.m_localPlayer) typeof(Player).GetMethod("UpdateAvailablePiecesList", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(Player.m_localPlayer, null);
        }

        private static List<Placement> PlankLayout(Vector3 ext, Vector3 centre)
        {
            // After Align, the length runs along x, the width along z and the height along y.
            Quaternion q = Align(ext, out float length, out float width, out float height);
            // A 180 degree turn about x keeps the length on x and puts the hollow side up; with a
            // zero hollow vector the y component is 0 and nothing flips.
            if ((q * s_hollowUnit).y < 0) q = Quaternion.Euler(180f, 0f, 0f) * q;
            var layout = new List<Placement>();
            // Six layers of three planks give 18 placements.
            for (int layer = 0; layer < 6; layer++)
            {
                // Layer centres with a 0.01 gap. Example: height 0.2 gives 0.1 for layer 0 and
                // 0.31 for layer 1.
                float at = layer * (height + 0.01f) + height * 0.5f;
                for (int col = 0; col < 3; col++)
                {
                    // Columns sit at -1, 0 and +1 pitches along z, and odd layers shift by 15% of
                    // the pitch. Example: width 0.3 gives pitch 0.31, columns -0.31, 0 and 0.31,
                    // plus 0.0465 on odd layers.
                    float across = (col - 1) * (width + 0.01f) + (layer % 2 == 0 ? 0f : (width + 0.01f) * 0.15f);
                    // Subtracting q*centre places the rotated bounds centre exactly at (0, at,
                    // across).
                    layout.Add(new Placement { Pos = new Vector3(0, at, across) - q * centre, Rot = q });
                }
            }
            return layout;
        }

        private static Quaternion Align(Vector3 ext, out float length, out float width, out float height)
        {
            // Sorts the three half extents into longest, middle and shortest, then builds a
            // rotation that maps the middle axis to z and the shortest to y, which leaves the
            // longest on x.
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            float[] d = { ext.x, ext.y, ext.z };
            int longest = 0, shortest = 0;
            for (int i = 1; i < 3; i++)
            {
                if (d[i] > d[longest]) longest = i;
                if (d[i] < d[shortest]) shortest = i;
            }
            // Equal extents give the same index for both; moving the shortest on keeps the three
            // indices distinct. Example: (1,1,1) gives longest 0, shortest 1 and middle 2.
            if (longest == shortest) shortest = (longest + 1) % 3;
            int middle = 3 - longest - shortest;
            // Full sizes are twice the half extents.
            length = d[longest] * 2; width = d[middle] * 2; height = d[shortest] * 2;
            return Quaternion.Inverse(Quaternion.LookRotation(axes[middle], axes[shortest]));
        }

        // every second layer is turned 90 degrees (log cabin), rows run along the bar
        private static List<Placement> BarLayout(Vector3 ext, Vector3 centre)
        {
            // Eight layers of two rows give 16 bars.
            Quaternion q = Align(ext, out float length, out float width, out float height);
            var layout = new List<Placement>();
            for (int layer = 0; layer < 8; layer++)
            {
                // Odd layers turn 90 degrees about y on top of the alignment.
                Quaternion r = (layer % 2 == 0 ? Quaternion.identity : Quaternion.Euler(0, 90, 0)) * q;
                float at = layer * (height + 0.005f) + height * 0.5f;
                for (int row = 0; row < 2; row++)
                {
                    // Rows sit half a width plus 0.005 to each side of centre, leaving a 0.01 gap.
                    // Example: width 0.2 gives ±0.105.
                    float across = (row == 0 ? -1 : 1) * (width * 0.5f + 0.005f);
                    // On odd layers the rows move to the x axis, because the bars there are
                    // turned.
                    Vector3 posOwn = layer % 2 == 0 ? new Vector3(0, at, across) : new Vector3(across, at, 0);
                    layout.Add(new Placement { Pos = posOwn - r * centre, Rot = r });
                }
            }
            return layout;
        }

        private static List<Placement> MoundLayout(Vector3 ext, Vector3 centre, string id)
        {
            // The pitch is 75% of the larger horizontal size and the step 70% of the height, so
            // neighbours overlap into a mound.
            float pitch = Math.Max(ext.x, ext.z) * 2f * 0.75f;
            float step = ext.y * 2f * 0.7f;
            // Seeded from StableHash(id), so a given item gets the same mound layout on every run.
            var rng = new System.Random(StableHash(id));
            var layout = new List<Placement>();
            int layer = 0;
            // Layers of 3x3, 2x2 and 1x1 give 14 pieces.
            for (int n = 3; n >= 1; n--, layer++)
            {
                // Centres each grid. Example: n 3 and pitch 0.3 give start -0.3 and positions
                // -0.3, 0 and 0.3.
                float start = -(n - 1) * pitch * 0.5f;
                for (int a = 0; a < n; a++)
                    for (int c = 0; c < n; c++)
                    {
                        // Random yaw, plus jitter of up to ±10% of the pitch on x and z.
                        Quaternion r = Quaternion.Euler(0, (float)(rng.NextDouble() * 360), 0);
                        float dx = (float)(rng.NextDouble() - 0.5) * pitch * 0.2f;
                        float dz = (float)(rng.NextDouble() - 0.5) * pitch * 0.2f;
                        // Adding ext.y lifts the bottom layer so its centre is half a height above
                        // the origin.
                        Vector3 posOwn = new Vector3(start + a * pitch + dx, layer * step + ext.y, start + c * pitch + dz);
                        layout.Add(new Placement { Pos = posOwn - r * centre, Rot = r });
                    }
            }
            return layout;
        }

        /// <summary>
        /// Half size of a rotated box aligned to the axes, found by summing the absolute components
        /// of the three rotated half axes. Example: 90 degrees about y turns (1, 0.5, 2) into (2,
        /// 0.5, 1).
        /// </summary>
        private static Vector3 RotatedExtents(Quaternion q, Vector3 e)
        {
            Vector3 ex = q * new Vector3(e.x, 0, 0), ey = q * new Vector3(0, e.y, 0), ez = q * new Vector3(0, 0, e.z);
            return new Vector3(
                Math.Abs(ex.x) + Math.Abs(ey.x) + Math.Abs(ez.x),
                Math.Abs(ex.y) + Math.Abs(ey.y) + Math.Abs(ez.y),
                Math.Abs(ex.z) + Math.Abs(ey.z) + Math.Abs(ez.z));
        }

        /// <summary>
        /// Divides per component; a zero divisor leaves that component unchanged.
        /// </summary>
        private static Vector3 Div(Vector3 a, Vector3 b) { return new Vector3(b.x != 0 ? a.x / b.x : a.x, b.y != 0 ? a.y / b.y : a.y, b.z != 0 ? a.z / b.z : a.z); }
        /// <summary>
        /// Deterministic hash that wraps on overflow. Example: "Tin" gives 23*31+84=797,
        /// 797*31+105=24812 and 24812*31+110=769282.
        /// </summary>
        private static int StableHash(string s) { unchecked { int h = 23; foreach (char c in s) h = h * 31 + c; return h; } }
    }
}
