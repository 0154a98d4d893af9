// Stand-in for the game's ZNetScene (the network prefab registry, and the scene objects of the ZDOs
// in the active area around the reference position) and the string hash the game uses.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;
    public static ZNetScene instance => s_instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        s_instance = this;
        foreach (var p in m_prefabs) if (p) m_namedPrefabs[p.name.GetStableHashCode()] = p;
        foreach (var p in m_nonNetViewPrefabs) if (p) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        foreach (var nview in m_instances.Values) Unload(nview);
        if (s_instance == this) s_instance = null;
    }

    private static void Unload(ZNetView nview)
    {
        if (!nview) return;
        nview.m_unloaded = true;
        Object.Destroy(nview.gameObject);
    }

    private void Update()
    {
        if (ZNet.instance && ZDOMan.instance != null && ZoneSystem.instance) CreateDestroyObjects();
    }

    // Creates the objects of the ZDOs around the reference position, keeps the ZDOs of the owned
    // ones where their objects are, and destroys the objects that left the active area (those made
    // from a prefab, which can come back).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateDestroyObjects()
    {
        var zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        ZDOMan.instance.FindSectorObjects(zone, ZoneSystem.instance.m_activeArea, ZoneSystem.instance.m_activeDistantArea, m_tempCurrentObjects, m_tempCurrentDistantObjects);
        foreach (var zdo in m_tempCurrentObjects.Concat(m_tempCurrentDistantObjects))
            if (!m_instances.ContainsKey(zdo) && zdo.IsValid() && HasPrefab(zdo.GetPrefab()) && ZoneSystem.instance.IsZoneReadyForType(zdo.GetSector(), zdo.Type))
                CreateObject(zdo);
        foreach (var pair in m_instances.ToList())
        {
            if (!pair.Value) { m_instances.Remove(pair.Key); continue; }
            if (pair.Key.IsOwner()) pair.Key.SetPosition(pair.Value.transform.position);
            if (!pair.Key.IsValid() || (HasPrefab(pair.Key.GetPrefab()) && OutsideActiveArea(pair.Value.transform.position, zone))) Unload(pair.Value);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InActiveArea(Vector3 point, Vector3 refPoint)
    {
        Vector2s zone = ZoneSystem.GetZone(point), center = ZoneSystem.GetZone(refPoint);
        int area = ZoneSystem.instance.m_activeArea;
        return Mathf.Abs(zone.x - center.x) <= area && Mathf.Abs(zone.y - center.y) <= area;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OutsideActiveArea(Vector3 point, Vector2s refCenterZone)
    {
        var center = ZoneSystem.GetZonePos(refCenterZone);
        float half = (ZoneSystem.instance.m_activeArea + 0.5f) * ZoneSystem.instance.m_zoneSize;
        return Mathf.Abs(point.x - center.x) > half || Mathf.Abs(point.z - center.z) > half;
    }

    public bool HasPrefab(int hash) => m_namedPrefabs.ContainsKey(hash);

    public GameObject CreateObject(ZDO zdo)
    {
        ZNetView.m_initZDO = zdo;
        try { return Instantiate(GetPrefab(zdo.GetPrefab()), zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.m_initZDO = null; }
    }

    // The area is ready once its zone is loaded and every object of that zone exists.
    public bool IsAreaReady(Vector3 point)
    {
        var zone = ZoneSystem.GetZone(point);
        if (!ZoneSystem.instance.IsZoneLoaded(zone)) return false;
        var objects = new List<ZDO>();
        ZDOMan.instance.FindObjects(zone, objects, null);
        return objects.All(z => m_instances.ContainsKey(z) || !HasPrefab(z.GetPrefab()));
    }

    // Removes a networked object from the world: its ZDO goes with it.
    public void Destroy(GameObject go)
    {
        var nview = go.GetComponent<ZNetView>();
        if (nview && nview.GetZDO() != null) ZDOMan.instance.DestroyZDO(nview.GetZDO());
        Object.Destroy(go);
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) ? p : null;
    public int GetPrefabHash(GameObject prefab) => prefab.name.GetStableHashCode();
}

public static class StringExtensionMethods
{
    // The game's hash of a name, the same on every machine and run.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
    public static float DistanceXZ(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
    public static float LerpStep(float l, float h, float v) => Mathf.Clamp01((v - l) / (h - l));

    // A prefab's name: the object's name without the "(Clone)" Unity adds to copies.
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }
}
