// Stand-in for the game's object database: ZDOs (position, sector, owner, values, connections),
// ZDOMan (objects by id and by sector, the peers and their sync lists, ownership hand-over, portal
// links, the world's save) and ZNetView (a scene object's ZDO). Zones and sectors are both 64 m squares (Vector2s).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public static readonly Vector2s zero = new Vector2s(0, 0);
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public static bool operator ==(Vector2s a, Vector2s b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2s a, Vector2s b) => !(a == b);
    public bool Equals(Vector2s o) => this == o;
    public override bool Equals(object o) => o is Vector2s v && this == v;
    public override int GetHashCode() => x * 397 ^ y;
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static class ZDOExtraData
{
    public enum ConnectionType : byte { None, Portal, SyncTransform, Spawned }
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_spawnPoint = "spawnpoint".GetStableHashCode();
}

public class ZDO
{
    public enum ObjectType : sbyte { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    public bool Persistent = true;
    public bool Distant;
    public ObjectType Type;
    public uint DataRevision;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private Vector2s m_sector;
    private int m_prefab;
    private long m_owner;
    /// <summary>
    /// Values of every type share one dictionary keyed by hash, so writing another type at a hash
    /// replaces the old value, and a typed get then returns the default. For example, Set(h, 1)
    /// followed by GetFloat(h) gives 0. The game keeps a separate store per value type, so an int
    /// and a float under one hash both remain.
    /// </summary>
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    public ZDO(ZDOID id, Vector3 position, int prefab)
    {
        m_uid = id;
        m_position = position;
        m_sector = ZoneSystem.GetZone(position);
        m_prefab = prefab;
    }

    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public Vector2s GetSector() => m_sector;
    public void SetRotation(Quaternion rot) { m_rotation = rot; DataRevision++; }

    public void SetPosition(Vector3 pos)
    {
        if (pos == m_position) return;
        m_position = pos;
        DataRevision++;
        var sector = ZoneSystem.GetZone(pos);
        if (sector == m_sector) return;
        ZDOMan.instance?.MoveSector(this, m_sector, sector);
        m_sector = sector;
        ZDOMan.instance?.ZDOSectorInvalidated(this);
    }

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => ZDOMan.instance != null && m_owner == ZDOMan.instance.m_sessionID;
    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        // An owner change raises DataRevision here, so ShouldSend resends the object to every
        // peer. The game counts owner changes in a revision of their own.
        DataRevision++;
    }

    private void Put(int hash, object value) { m_values[hash] = value; DataRevision++; }
    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out var v) && v is T t ? t : defaultValue;

    public void Set(int hash, int value) => Put(hash, value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(string name, bool value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Put(name.GetStableHashCode(), value);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public void Set(int hash, string value) => Put(hash, value);
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(string name, int value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Put(name.GetStableHashCode(), value);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.TryGetValue(type, out var id) ? id : ZDOID.None;
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (target == ZDOID.None) m_connections.Remove(type); else m_connections[type] = target;
        DataRevision++;
    }
}

public class ZDOMan
{
    private static ZDOMan s_instance;
    public static ZDOMan instance => s_instance;

    public long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<Vector2s, List<ZDO>> m_objectsBySector = new Dictionary<Vector2s, List<ZDO>>();
    private readonly List<ZDOPeer> m_peers = new List<ZDOPeer>();
    public readonly HashSet<ZoneSystem.SectorIndex> m_visitedSectorIndices = new HashSet<ZoneSystem.SectorIndex>();
    private readonly List<ZDO> m_tempToSync = new List<ZDO>();
    private readonly List<ZDO> m_tempNearObjects = new List<ZDO>();
    private float m_releaseTimer;

    // What one remote peer has been sent (object id and the data revision it got), and the objects
    // it is told to drop with the next send.
    public class ZDOPeer
    {
        public ZNetPeer m_peer;
        public readonly Dictionary<ZDOID, uint> m_zdos = new Dictionary<ZDOID, uint>();
        public readonly HashSet<ZDOID> m_invalidSector = new HashSet<ZDOID>();

        public bool ShouldSend(ZDO zdo) => !m_zdos.TryGetValue(zdo.m_uid, out uint rev) || zdo.DataRevision > rev;

        // An object of another owner that moved out of this peer's area is dropped by the client.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ZDOSectorInvalidated(ZDO zdo)
        {
            if (zdo.GetOwner() == m_peer.m_uid || !m_zdos.ContainsKey(zdo.m_uid) || ZNetScene.instance.InActiveArea(zdo.GetPosition(), m_peer.m_refPos)) return;
            m_zdos.Remove(zdo.m_uid);
            m_invalidSector.Add(zdo.m_uid);
        }
    }

    // The world's save: the persistent objects of network prefabs keep their ids from the session
    // that left the world to the one that loads it again, owner-less until a machine near them takes them.
    private static readonly List<ZDO> s_worldSave = new List<ZDO>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        s_instance = this;
        foreach (var zdo in s_worldSave)
        {
            zdo.SetOwner(0L);
            m_objectsByID[zdo.m_uid] = zdo;
            MoveSector(zdo, null, zdo.GetSector());
        }
    }

    public void ShutDown()
    {
        if (s_instance != this) return;
        s_worldSave.Clear();
        s_worldSave.AddRange(m_objectsByID.Values.Where(z => z.Persistent && ZNetScene.instance && ZNetScene.instance.HasPrefab(z.GetPrefab())));
        s_instance = null;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position, prefabHash);
        zdo.SetOwner(m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        MoveSector(zdo, null, zdo.GetSector());
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    internal void MoveSector(ZDO zdo, Vector2s? from, Vector2s to)
    {
        if (from.HasValue && m_objectsBySector.TryGetValue(from.Value, out var old)) old.Remove(zdo);
        if (!m_objectsBySector.TryGetValue(to, out var list)) m_objectsBySector[to] = list = new List<ZDO>();
        list.Add(zdo);
    }

    public void DestroyZDO(ZDO zdo) => HandleDestroyedZDO(zdo.m_uid);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleDestroyedZDO(ZDOID uid)
    {
        if (!m_objectsByID.TryGetValue(uid, out var zdo)) return;
        m_objectsByID.Remove(uid);
        m_objectsBySector[zdo.GetSector()].Remove(zdo);
        foreach (var peer in m_peers) peer.m_zdos.Remove(uid);
    }

    // The objects of one sector, once per visited set.
    public void FindObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> visited)
    {
        if (visited != null && !visited.Add(new ZoneSystem.SectorIndex(sector))) return;
        if (m_objectsBySector.TryGetValue(sector, out var list)) objects.AddRange(list);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindDistantObjects(Vector2s sector, List<ZDO> objects)
    {
        if (m_objectsBySector.TryGetValue(sector, out var list)) objects.AddRange(list.Where(z => z.Distant));
    }

    // The objects within area sectors of sector, and the distant ones of the ring beyond it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindSectorObjects(Vector2s sector, int area, int distantArea, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        m_visitedSectorIndices.Clear();
        for (int y = -distantArea; y <= distantArea; y++)
            for (int x = -distantArea; x <= distantArea; x++)
            {
                var s = new Vector2s(sector.x + x, sector.y + y);
                if (Mathf.Abs(x) <= area && Mathf.Abs(y) <= area) FindObjects(s, sectorObjects, m_visitedSectorIndices);
                else if (distantSectorObjects != null) FindDistantObjects(s, distantSectorObjects);
            }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInPeerActiveArea(Vector3 point, long uid)
    {
        if (uid == m_sessionID) return ZNetScene.instance.InActiveArea(point, ZNet.instance.GetReferencePosition());
        var peer = ZNet.instance.GetPeer(uid);
        return peer != null && ZNetScene.instance.InActiveArea(point, peer.m_refPos);
    }

    // Every two seconds: the owner-less or far-owned persistent objects around each machine go to it,
    // its own ones outside its area are given up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        m_tempNearObjects.Clear();
        FindSectorObjects(ZoneSystem.GetZone(refPosition), ZoneSystem.instance.m_activeArea, 0, m_tempNearObjects, null);
        foreach (var zdo in m_tempNearObjects)
        {
            if (!zdo.Persistent) continue;
            if (zdo.GetOwner() == uid) { if (!ZNetScene.instance.InActiveArea(zdo.GetPosition(), refPosition)) zdo.SetOwner(0L); }
            else if (!zdo.HasOwner() || !IsInPeerActiveArea(zdo.GetPosition(), zdo.GetOwner())) zdo.SetOwner(uid);
        }
    }

    public void AddPeer(ZNetPeer netPeer) => m_peers.Add(new ZDOPeer { m_peer = netPeer });
    public ZDOPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_peer.m_uid == uid);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePeer(ZNetPeer netPeer) => m_peers.RemoveAll(p => p.m_peer == netPeer);

    public void ZDOSectorInvalidated(ZDO zdo)
    {
        foreach (var peer in m_peers.ToArray()) peer.ZDOSectorInvalidated(zdo);
    }

    // The objects a peer needs: those around it it has not got in their latest revision.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateSyncList(ZDOPeer peer, List<ZDO> toSync)
    {
        var near = new List<ZDO>();
        var distant = new List<ZDO>();
        FindSectorObjects(ZoneSystem.GetZone(peer.m_peer.m_refPos), ZoneSystem.instance.m_activeArea, ZoneSystem.instance.m_activeDistantArea, near, distant);
        toSync.AddRange(near.Concat(distant).Where(peer.ShouldSend));
    }

    public void Update(float dt)
    {
        foreach (var peer in m_peers)
        {
            m_tempToSync.Clear();
            CreateSyncList(peer, m_tempToSync);
            foreach (var zdo in m_tempToSync) peer.m_zdos[zdo.m_uid] = zdo.DataRevision;
            peer.m_invalidSector.Clear();
        }
        if ((m_releaseTimer += dt) < 2f || !ZNet.instance || !ZoneSystem.instance) return;
        m_releaseTimer = 0f;
        ReleaseNearbyZDOS(ZNet.instance.GetReferencePosition(), m_sessionID);
        foreach (var peer in m_peers) ReleaseNearbyZDOS(peer.m_peer.m_refPos, peer.m_peer.m_uid);
    }

    // The portals of the world by prefab.
    public Dictionary<int, List<ZDO>> GetPortals()
    {
        var portals = new Dictionary<int, List<ZDO>>();
        foreach (var zdo in m_objectsByID.Values)
        {
            var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            if (!prefab || !prefab.GetComponent<TeleportWorld>()) continue;
            if (!portals.TryGetValue(zdo.GetPrefab(), out var list)) portals[zdo.GetPrefab()] = list = new List<ZDO>();
            list.Add(zdo);
        }
        return portals;
    }
}

// A scene object's link to its ZDO: the ZDO it was created for, or a new one. An object destroyed
// in play takes its ZDO with it; one unloaded by ZNetScene leaves it to come back.
public class ZNetView : MonoBehaviour
{
    public static ZDO m_initZDO;
    internal bool m_unloaded;
    public bool m_persistent = true;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    private ZDO m_zdo;
    private readonly Dictionary<string, Action<long, string>> m_functions = new Dictionary<string, Action<long, string>>();

    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = m_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        if (m_initZDO == null)
        {
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.Type = m_type;
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance) ZNetScene.instance.m_instances[m_zdo] = this;
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance && ZNetScene.instance.m_instances.TryGetValue(m_zdo, out var v) && v == this) ZNetScene.instance.m_instances.Remove(m_zdo);
        if (!m_unloaded && m_zdo != null && m_zdo.IsValid()) ZDOMan.instance.DestroyZDO(m_zdo);
        m_zdo = null;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void Register(string name, Action<long, string> f) => m_functions[name] = f;
    // The owner's handler runs; in this one-process world that is here.
    public void InvokeRPC(string method, string parameter)
    {
        if (m_functions.TryGetValue(method, out var f)) f(ZDOMan.instance.m_sessionID, parameter);
    }
}
