/*
 * Harmony patches that make areas around destination zones count as a peer's active area and
 * reassign object ownership there. They also let spawners in a local destination zone run as if
 * the local player stood there. When nearby objects are released for a peer, the postfix gathers
 * objects in that peer's destination zones and hands persistent ones to the peer. It skips objects
 * the peer already owns and those whose existing owner's active area, widened by the
 * IsInPeerActiveArea patch, still covers them. For spawning, GetPlayersInZone marks the spawner as
 * faked, and the UpdateSpawnList and FindBaseSpawnPoint prefixes act on that mark. The
 * UpdateSpawning finalizer clears it.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PortalPreload;

[HarmonyPatch]
internal static class DestinationOwnership
{
    /// <summary>
    /// True only while ReleaseNearbyZDOS runs. The finalizer resets it even when the method throws.
    /// </summary>
    internal static bool Releasing;

    /// <summary>
    /// The spawner currently running with the local player added, and the destination position its
    /// spawn points are placed around.
    /// </summary>
    private static SpawnSystem? _faking;
    private static Vector3 _fakeCenter;
    /// <summary>
    /// Shared buffers, cleared at the start of each release so nothing carries over between peers.
    /// </summary>
    private static readonly List<ZDO> _objects = new();
    private static readonly HashSet<ZoneSystem.SectorIndex> _visited = new();

    [HarmonyPatch(typeof(ZDOMan), "ReleaseNearbyZDOS")]
    [HarmonyPrefix]
    private static void ReleaseNearbyZDOSPrefix() => Releasing = true;

    [HarmonyPatch(typeof(ZDOMan), "ReleaseNearbyZDOS")]
    [HarmonyFinalizer]
    private static void ReleaseNearbyZDOSFinalizer() => Releasing = false;

    [HarmonyPatch(typeof(ZDOMan), "ReleaseNearbyZDOS")]
    [HarmonyPostfix]
    private static void ReleaseNearbyZDOS(ZDOMan __instance, long uid)
    {
        _objects.Clear();
        _visited.Clear();

        // The own session uses the locally cached destinations. Other peers use their synced
        // lists, and a peer with no synced data collects nothing.
        if (uid == __instance.m_sessionID)
        {
            foreach (PortalPreloadPlugin.DestinationEntry d in PortalPreloadPlugin.CachedDestinations)
                Collect(__instance, d.Zone, d.ZoneRadius);
        }
        else if (ServerDestinationSync.TryGetPeer(uid, out List<Vector2s>? zones, out List<int>? radii))
        {
            for (int i = 0; i < zones.Count; ++i) Collect(__instance, zones[i], radii[i]);
        }

        for (int i = 0; i < _objects.Count; ++i)
        {
            ZDO zdo = _objects[i];
            // Non-persistent objects and those the peer already owns are left alone.
            if (!zdo.Persistent || zdo.GetOwner() == uid) continue;
            // An owned object stays with its owner while that owner's active area covers it. That
            // check includes destination zones through the IsInPeerActiveArea patch.
            if (zdo.HasOwner() && __instance.IsInPeerActiveArea(zdo.GetPosition(), zdo.GetOwner())) continue;
            zdo.SetOwner(uid);
        }

        _objects.Clear();
    }

    /// <summary>
    /// Scans a square of (2r+1)² zones around the centre: radius 1 covers 9 zones, radius 0 only
    /// the centre.
    /// </summary>
    private static void Collect(ZDOMan man, Vector2s center, int radius)
    {
        for (int y = -radius; y <= radius; ++y)
            for (int x = -radius; x <= radius; ++x)
                man.FindObjects(new Vector2s(center.x + x, center.y + y), _objects, _visited);
    }

    [HarmonyPatch(typeof(ZDOMan), "IsInPeerActiveArea")]
    [HarmonyPostfix]
    private static void IsInPeerActiveArea(ZDOMan __instance, Vector3 point, long uid, ref bool __result)
    {
        // Only turns a false result into true, and never for the own session.
        if (__result || uid == __instance.m_sessionID) return;
        if (!ServerDestinationSync.TryGetPeer(uid, out List<Vector2s>? zones, out List<int>? radii)) return;

        Vector2s zone = ZoneSystem.GetZone(point);
        for (int i = 0; i < zones.Count; ++i)
        {
            Vector2s c = zones[i];
            int r = radii[i];
            // Square test per destination: a centre of (10,4) with radius 2 accepts x 8–12 and y
            // 2–6, so zone (13,5) is rejected.
            if (zone.x < c.x - r || zone.x > c.x + r || zone.y < c.y - r || zone.y > c.y + r) continue;
            __result = true;
            break;
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), "GetPlayersInZone")]
    [HarmonyPostfix]
    private static void GetPlayersInZone(SpawnSystem __instance, List<Player> players)
    {
        // Cleared on every call so a mark from another spawner never carries over.
        _faking = null;
        // Real players present, the option off or no local player leave the list untouched.
        if (players.Count > 0 || PortalPreloadPlugin.DestinationSpawning.Value.IsOff() || Player.m_localPlayer == null) return;

        Vector2s zone = ZoneSystem.GetZone(__instance.transform.position);
        foreach (PortalPreloadPlugin.DestinationEntry d in PortalPreloadPlugin.CachedDestinations)
        {
            if (d.Zone != zone) continue;
            players.Add(Player.m_localPlayer);
            _faking = __instance;
            _fakeCenter = d.Position;
            break;
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
    [HarmonyPrefix]
    private static bool UpdateSpawnList(SpawnSystem __instance, bool eventSpawners) => !eventSpawners || _faking != __instance;

    [HarmonyPatch(typeof(SpawnSystem), "FindBaseSpawnPoint")]
    [HarmonyPrefix]
    private static bool FindBaseSpawnPoint(SpawnSystem __instance, SpawnSystem.SpawnData spawn, out Vector3 spawnCenter, out Player? targetPlayer, ref bool __result)
    {
        spawnCenter = Vector3.zero;
        targetPlayer = null;
        if (_faking != __instance) return true;

        // A radius of zero or less falls back to 40 and 80. Up to 20 random points on the ring are
        // tried.
        float min = spawn.m_spawnRadiusMin > 0f ? spawn.m_spawnRadiusMin : 40f;
        float max = spawn.m_spawnRadiusMax > 0f ? spawn.m_spawnRadiusMax : 80f;
        __result = false;
        for (int i = 0; i < 20; ++i)
        {
            Vector3 candidate = _fakeCenter + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)
                                * Vector3.forward * UnityEngine.Random.Range(min, max);
            if (!__instance.IsSpawnPointGood(spawn, ref candidate)) continue;
            spawnCenter = candidate;
            __result = true;
            break;
        }

        // While faking, the original always is skipped. On failure the result is false with a zero
        // centre and no target player.
        return false;
    }

    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawning")]
    [HarmonyFinalizer]
    private static void UpdateSpawningFinalizer() => _faking = null;
}
