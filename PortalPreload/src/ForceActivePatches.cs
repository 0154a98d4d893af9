using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PortalPreload;

/// <summary>
/// Keeps the zones around each pre-loaded destination alive: they count as inside the active area,
/// their objects are gathered and created, and their zones are generated.
/// </summary>
[HarmonyPatch]
public class ForceActivePatches
{
    /// <summary>
    /// The cap spreads object creation over frames.
    /// </summary>
    const int MaxCreatesPerFrame = 30;
    const int RescanFrames = 30;
    /// <summary>
    /// Only objects within 40 m of a destination are created.
    /// </summary>
    const float CreateRangeSqr = PortalPreloadPlugin.ObjectLoadRadius * PortalPreloadPlugin.ObjectLoadRadius;

    static readonly HashSet<ZoneSystem.SectorIndex> _visitedSectors = new();
    static readonly List<ZDO> _zdosToCreate = new();

    /// <summary>
    /// The square in zones around a destination. One at zone (10,5) with radius 1 covers zones 9
    /// to 11 by 4 to 6.
    /// </summary>
    static bool InSquare(ref PortalPreloadPlugin.DestinationEntry d, Vector2s zone) =>
        zone.x >= d.Zone.x - d.ZoneRadius && zone.x <= d.Zone.x + d.ZoneRadius && zone.y >= d.Zone.y - d.ZoneRadius && zone.y <= d.Zone.y + d.ZoneRadius;

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.InActiveArea), typeof(Vector3), typeof(Vector3)), HarmonyPostfix]
    static void InActiveArea(Vector3 point, ref bool __result)
    {
        // This only widens the active area and never turns a true result false.
        if (__result) return;
        var destinations = PortalPreloadPlugin.CachedDestinations;
        if (destinations.Length == 0) return;

        var zone = ZoneSystem.GetZone(point);
        for (var i = 0; i < destinations.Length; i++)
        {
            if (!InSquare(ref destinations[i], zone)) continue;
            __result = true;
            return;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OutsideActiveArea), typeof(Vector3), typeof(Vector2s)), HarmonyPostfix]
    static void OutsideActiveArea(Vector3 point, ref bool __result)
    {
        if (!__result) return;
        var destinations = PortalPreloadPlugin.CachedDestinations;
        if (destinations.Length == 0) return;

        // The same square in zones as in InActiveArea, so an object created there is kept.
        var zone = ZoneSystem.GetZone(point);
        for (var i = 0; i < destinations.Length; i++)
        {
            if (!InSquare(ref destinations[i], zone)) continue;
            __result = false;
            return;
        }
    }

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.FindSectorObjects)), HarmonyPostfix]
    static void FindSectorObjects(ZDOMan __instance, Vector2s sector, List<ZDO> sectorObjects)
    {
        var destinations = PortalPreloadPlugin.CachedDestinations;
        if (destinations.Length == 0 || DestinationOwnership.Releasing) return;
        var zones = ZoneSystem.instance;
        if (zones == null || ZNet.instance == null) return;

        // Added once per pass, with the reference position's own sector
        if (sector != ZoneSystem.GetZone(ZNet.instance.GetReferencePosition())) return;

        for (var i = 0; i < destinations.Length; i++)
        {
            ref var d = ref destinations[i];
            // Passing the pass's visited set keeps a zone already gathered, or shared by two
            // destinations, from being added twice.
            for (var y = -d.ZoneRadius; y <= d.ZoneRadius; y++)
            {
                for (var x = -d.ZoneRadius; x <= d.ZoneRadius; x++)
                {
                    var zone = new Vector2s(d.Zone.x + x, d.Zone.y + y);
                    // Only zones already present in m_zones are gathered.
                    if (zones.m_zones.ContainsKey(zone))
                        __instance.FindObjects(zone, sectorObjects, __instance.m_visitedSectorIndices);
                }
            }
        }
    }

    // The destinations' sectors are already sent in full, not as distant objects
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.FindDistantObjects)), HarmonyPrefix]
    static bool FindDistantObjects(Vector2s sector)
    {
        var destinations = PortalPreloadPlugin.CachedDestinations;
        if (destinations.Length == 0) return true;

        for (var i = 0; i < destinations.Length; i++)
        {
            if (InSquare(ref destinations[i], sector))
                return false;
        }
        return true;
    }

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.CreateLocalZones)), HarmonyPostfix]
    static void CreateLocalZones(ZoneSystem __instance, ref bool __result)
    {
        var destinations = PortalPreloadPlugin.CachedDestinations;
        // This runs only when the original created nothing in this call, so zones near the player
        // come first. At most one zone is poked per call.
        if (destinations.Length == 0 || __result) return;

        for (var i = 0; i < destinations.Length; i++)
        {
            ref var d = ref destinations[i];
            // The destination's own zone first, then the ones around it
            if (__instance.PokeLocalZone(d.Zone))
            {
                __result = true;
                return;
            }
            for (var y = d.Zone.y - d.ZoneRadius; y <= d.Zone.y + d.ZoneRadius; y++)
            {
                for (var x = d.Zone.x - d.ZoneRadius; x <= d.Zone.x + d.ZoneRadius; x++)
                {
                    var zone = new Vector2s(x, y);
                    // The destination's own zone was already tried above.
                    if (zone == d.Zone || !__instance.PokeLocalZone(zone)) continue;
                    __result = true;
                    return;
                }
            }
        }
    }

    // Creates the objects near each destination a few at a time; a destination where nothing was
    // left to create is looked at again only after a while.
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateDestroyObjects)), HarmonyPostfix]
    static void CreateDestroyObjects_ForceCreateNearDestinations(ZNetScene __instance)
    {
        var destinations = PortalPreloadPlugin.CachedDestinations;
        if (destinations.Length == 0 || ZDOMan.instance == null) return;

        var created = 0;
        var frame = Time.frameCount;
        for (var i = 0; i < destinations.Length && created < MaxCreatesPerFrame; i++)
        {
            ref var d = ref destinations[i];
            // d is taken by ref so the NextScanFrame write below is stored in the shared array.
            if (frame < d.NextScanFrame) continue;
            // One visited set per destination: a zone shared by overlapping destinations is
            // gathered for each, since its objects may be within range of only one of them.
            _visitedSectors.Clear();

            var before = created;
            for (var y = -d.ZoneRadius; y <= d.ZoneRadius && created < MaxCreatesPerFrame; y++)
            {
                for (var x = -d.ZoneRadius; x <= d.ZoneRadius && created < MaxCreatesPerFrame; x++)
                {
                    var zone = new Vector2s(d.Zone.x + x, d.Zone.y + y);
                    if (!ZoneSystem.instance.m_zones.ContainsKey(zone)) continue;

                    _zdosToCreate.Clear();
                    ZDOMan.instance.FindObjects(zone, _zdosToCreate, _visitedSectors);
                    for (var j = 0; j < _zdosToCreate.Count && created < MaxCreatesPerFrame; j++)
                    {
                        var zdo = _zdosToCreate[j];
                        if (__instance.m_instances.ContainsKey(zdo) || !zdo.IsValid() || zdo.Type > ZDO.ObjectType.Solid
                            || !__instance.HasPrefab(zdo.GetPrefab()) || !ZoneSystem.instance.IsZoneReadyForType(zone, zdo.Type))
                            continue;
                        if ((zdo.GetPosition() - d.Position).sqrMagnitude > CreateRangeSqr) continue;

                        try
                        {
                            // An object that throws is not counted toward the cap.
                            __instance.CreateObject(zdo);
                            created++;
                        }
                        catch
                        {
                            // one broken object doesn't stop the rest
                        }
                    }
                }
            }

            // Only a destination that yielded nothing waits: at frame 100 its next scan is frame
            // 130. One cut short by the cap is scanned again next frame.
            if (created == before) d.NextScanFrame = frame + RescanFrames;
        }
    }
}
