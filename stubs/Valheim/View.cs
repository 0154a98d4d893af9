// Stand-in for the game's view of the world: Minimap (small or large map on an overlay canvas, pins, screen to world) and ClutterSystem (grass
// patches of instances around a centre, dropped when unused for 2 s).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public class PinData
    {
        public string m_name;
        public Vector3 m_pos;
    }

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public float m_removeRadius = 128f;
    public float m_largeZoom = 0.1f;
    public GameObject m_largeRoot;
    public readonly List<PinData> m_pins = new List<PinData>();

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_largeRoot) m_largeRoot.SetActive(m_mode == MapMode.Large);
    }

    public void SetMapMode(MapMode mode) => m_mode = mode;

    public PinData AddPin(Vector3 pos, string name)
    {
        var pin = new PinData { m_pos = pos, m_name = name };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    // A click on the large map; the map itself does nothing with it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick() { }

    // The large map is centred on the world's origin, 20 m a pixel at zoom 1.
    public Vector3 ScreenToWorldPoint(Vector3 mousePos) =>
        new Vector3(mousePos.x - Screen.width / 2f, 0f, mousePos.y - Screen.height / 2f) * (m_largeZoom * 20f);
}

public class ClutterSystem : MonoBehaviour
{
    public class PatchData
    {
        public Vector3 center;
        public List<GameObject> m_objects = new List<GameObject>();
        public float m_timer;
    }

    public static ClutterSystem instance;
    public int m_quality = 2;
    public float m_distance = 40f;
    public float m_grassPatchSize = 10f;
    public Mesh m_grassMesh;
    public Material m_grassMaterial;
    public Dictionary<Vector2i, PatchData> m_patches = new Dictionary<Vector2i, PatchData>();

    private void Awake() => instance = this;

    private void Update()
    {
        if (Player.m_localPlayer) UpdateGrass(Time.deltaTime, false, Player.m_localPlayer.transform.position);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGrass(float dt, bool rebuildAll, Vector3 center)
    {
        if (m_quality == 0) return;
        GeneratePatches(rebuildAll, center);
        foreach (var pair in m_patches.ToList())
        {
            if ((pair.Value.m_timer += dt) < 2f) continue;
            foreach (var go in pair.Value.m_objects) Destroy(go);
            m_patches.Remove(pair.Key);
        }
    }

    // The patches within the grass distance of center, made where missing and marked as used.
    public void GeneratePatches(bool rebuildAll, Vector3 center)
    {
        int n = Mathf.CeilToInt(m_distance / m_grassPatchSize);
        var cell = new Vector2i(Mathf.RoundToInt(center.x / m_grassPatchSize), Mathf.RoundToInt(center.z / m_grassPatchSize));
        for (int y = -n; y <= n; y++)
            for (int x = -n; x <= n; x++)
            {
                var key = new Vector2i(cell.x + x, cell.y + y);
                var pos = new Vector3(key.x * m_grassPatchSize, 0f, key.y * m_grassPatchSize);
                if (Utils.DistanceXZ(pos, center) > m_distance) continue;
                if (!m_patches.TryGetValue(key, out var patch) || rebuildAll)
                {
                    pos.y = ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(pos) : 0f;
                    m_patches[key] = patch = new PatchData { center = pos };
                    var go = new GameObject("grass_patch");
                    go.transform.SetParent(transform, false);
                    go.transform.position = pos;
                    var r = go.AddComponent<InstanceRenderer>();
                    r.m_mesh = m_grassMesh;
                    r.m_material = m_grassMaterial;
                    // Each new patch gets exactly 16 instances on a fixed 4 by 4 grid 2.5 m apart,
                    // with no rotation or scaling and no regard to biome or slope. The game's
                    // clutter system instead scatters each clutter kind at random spots where its
                    // biome and tilt limits allow.
                    for (int i = 0; i < 16; i++) r.AddInstance(pos + new Vector3(i % 4 * 2.5f - 3.75f, 0f, i / 4 * 2.5f - 3.75f), Quaternion.identity, 1f);
                    patch.m_objects.Add(go);
                }
                patch.m_timer = 0f;
            }
    }
}
