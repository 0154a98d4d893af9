/*
 * Keeps a few portal destinations loaded ahead of use, with a client half and a server half. On
 * the client, Tick ranks the destinations of nearby previewed portals by distance, camera facing
 * and whether they are already loaded. It keeps up to MaxPreloadedPortals of them in _active,
 * grows each zone radius one ring at a time, and sends the whole set to the server whenever it
 * changes. On the server, ServerDestinationSync stores each peer's zones from that message and
 * adds the objects in those zones to the peer's sync list. It also stops the game's
 * sector-invalidation handler for objects inside them. Ramping only advances while Tick keeps
 * being called, and an empty send clears the peer's state on the server.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PortalPreload;

internal static class PreloadScheduler
{
    /// <summary>
    /// One destination being preloaded. Position is the key for the plugin's destination calls,
    /// Radius is the ring count actually requested, and Keep is scratch state rewritten in every
    /// Tick.
    /// </summary>
    private sealed class Preload
    {
        public ZDOID Remote;
        public Vector3 Position;
        public int Radius;
        public float NextRamp;
        public float Started;
        public bool Keep;
    }

    private struct Candidate
    {
        public ZDOID Remote;
        public Vector3 Position;
        public float Distance;
        public float Score;
    }

    private const float RampInterval = 0.4f; // one zone ring per interval, ~2.5 rings/s
    private const float MinHold = 3f;        // a fresh zone pushed out of the top ranks lingers this long

    private static readonly List<Preload> _active = new();
    private static readonly List<Candidate> _candidates = new();
    private static readonly List<Vector3> _sendPositions = new();
    private static readonly List<int> _sendRadii = new();
    private static bool _dirty;

    /// <summary>
    /// Ascending, so after sorting the best (lowest) score sits at index 0.
    /// </summary>
    private static readonly System.Comparison<Candidate> ByScore = (a, b) => a.Score.CompareTo(b.Score);

    internal static void Tick()
    {
        var player = Player.m_localPlayer;
        if (player == null || ZDOMan.instance == null || ZoneSystem.instance == null)
        {
            return;
        }

        if (PortalPreloadPlugin.IsPlayerTeleporting)
        {
            return; // portal travel owns the pose for those frames
        }

        // Switching preloading off stops every active destination and sends an empty set to the
        // server.
        if (PortalPreloadPlugin.EnablePreloading.Value.IsOff())
        {
            RemoveAll();
            return;
        }

        var cam = Utils.GetMainCamera();
        var playerPos = player.transform.position;
        var maxRadius = PortalPreloadPlugin.PreloadRadius.Value;
        _candidates.Clear();

        var all = PortalPreview.All;
        for (var i = 0; i < all.Count; i++)
        {
            var p = all[i];
            if (p == null || p.Portal == null)
            {
                continue;
            }

            var dist = Vector3.Distance(playerPos, p.Portal.transform.position);
            if (dist > maxRadius)
            {
                continue;
            }

            var remote = p.RemoteId;
            if (remote == ZDOID.None)
            {
                continue;
            }

            var zdo = ZDOMan.instance.GetZDO(remote);
            if (zdo == null)
            {
                continue;
            }

            // Lower score wins: ahead of the camera beats behind, sticky beats fresh.
            var score = dist;
            // An alignment of 0.2 or below doubles the score, and 0.8 or above leaves it
            // unchanged. For example, distance 10 at alignment 0.5 gives 10 × 1.5 = 15, and 11.25
            // once the destination is already active.
            if (cam != null)
            {
                var align = Vector3.Dot(cam.transform.forward, (p.Portal.transform.position - cam.transform.position).normalized);
                score *= Mathf.Lerp(2f, 1f, Mathf.InverseLerp(0.2f, 0.8f, align));
            }

            if (IndexOf(remote) >= 0)
            {
                score *= 0.75f;
            }

            // Several previews can lead to one remote; only the lowest score for that remote is
            // kept.
            var existing = CandidateIndex(remote);
            if (existing < 0)
            {
                _candidates.Add(new Candidate { Remote = remote, Position = zdo.GetPosition(), Distance = dist, Score = score });
            }
            else if (score < _candidates[existing].Score)
            {
                _candidates[existing] = new Candidate { Remote = remote, Position = zdo.GetPosition(), Distance = dist, Score = score };
            }
        }

        _candidates.Sort(ByScore);
        // The candidate list can hold more entries than the cap, so only this prefix is acted on
        // below.
        var desired = Mathf.Min(_candidates.Count, PortalPreloadPlugin.MaxPreloadedPortals.Value);
        var now = Time.time;

        // Mark zones still earning their keep; freshly started candidates are held a moment.
        for (var i = 0; i < _active.Count; i++)
        {
            // A destination younger than MinHold survives if it is still a candidate at any rank.
            // Older ones survive only by ranking inside the top desired in the next loop.
            _active[i].Keep = now - _active[i].Started < MinHold && CandidateIndex(_active[i].Remote) >= 0;
        }

        for (var i = 0; i < desired; i++)
        {
            var idx = IndexOf(_candidates[i].Remote);
            if (idx >= 0)
            {
                _active[idx].Keep = true;
            }
        }

        // Walks backwards so RemoveAt does not shift entries that have not been checked yet.
        for (var i = _active.Count - 1; i >= 0; i--)
        {
            if (_active[i].Keep)
            {
                continue;
            }

            Stop(_active[i]);
            _active.RemoveAt(i);
            _dirty = true;
        }

        for (var i = 0; i < desired; i++)
        {
            var c = _candidates[i];
            var target = Mathf.Min(PortalPreloadPlugin.GetZoneRadiusForDistance(c.Distance), PortalPreloadPlugin.MaxZoneRadius.Value);
            var idx = IndexOf(c.Remote);

            if (idx < 0)
            {
                // Held entries can still fill every slot, so a new top candidate waits until one
                // frees up.
                if (_active.Count >= PortalPreloadPlugin.MaxPreloadedPortals.Value)
                {
                    continue;
                }

                // Starts at one ring, or at target if that is below one, and grows from there.
                // Target 3 becomes 2 after 0.4 s and 3 after 0.8 s, provided Tick runs at those
                // times.
                var pre = new Preload { Remote = c.Remote, Position = c.Position, Radius = Mathf.Min(1, target), NextRamp = now + RampInterval, Started = now };
                _active.Add(pre);
                PortalPreloadPlugin.AddDestination(pre.Position, pre.Radius);
                PortalPreloadPlugin.PortalPreloadLogger.LogDebug($"Preloading destination at {c.Position}");
                _dirty = true;
                continue;
            }

            var current = _active[idx];
            // Until NextRamp passes, this falls through to the trim check, which does nothing
            // while Radius is below target.
            if (current.Radius < target && now >= current.NextRamp)
            {
                current.Radius += 1; // grow out, never snap
                current.NextRamp = now + RampInterval;
                PortalPreloadPlugin.UpdateDestinationRadius(current.Position, current.Radius);
                _dirty = true;
                continue;
            }

            if (current.Radius > target) // trim snaps: server cost only goes down
            {
                current.Radius = target;
                PortalPreloadPlugin.UpdateDestinationRadius(current.Position, current.Radius);
                _dirty = true;
            }
        }

        SendIfDirty();
    }

    /// <summary>
    /// Sends the whole active set rather than a change, because the server replaces a peer's zones
    /// on every message.
    /// </summary>
    private static void SendIfDirty()
    {
        if (!_dirty)
        {
            return;
        }

        // The flag clears before sending, so a send that Send declines (no network, or running as
        // server) is not retried until the next change.
        _dirty = false;
        _sendPositions.Clear();
        _sendRadii.Clear();
        for (var i = 0; i < _active.Count; i++)
        {
            _sendPositions.Add(_active[i].Position);
            _sendRadii.Add(_active[i].Radius);
        }

        ServerDestinationSync.Send(_sendPositions, _sendRadii);
    }

    private static void Stop(Preload pre)
    {
        PortalPreloadPlugin.RemoveDestination(pre.Position);
        PortalPreloadPlugin.PortalPreloadLogger.LogDebug($"Stopped preloading {pre.Position}");
    }

    /// <summary>
    /// The send that follows carries a count of 0, which makes the server drop this peer's entry.
    /// </summary>
    private static void RemoveAll()
    {
        if (_active.Count == 0)
        {
            return;
        }

        for (var i = 0; i < _active.Count; i++)
        {
            Stop(_active[i]);
        }

        _active.Clear();
        _dirty = true;
        SendIfDirty();
    }

    private static int IndexOf(ZDOID remote)
    {
        for (var i = 0; i < _active.Count; i++)
        {
            if (_active[i].Remote == remote)
            {
                return i;
            }
        }

        return -1;
    }

    private static int CandidateIndex(ZDOID remote)
    {
        for (var i = 0; i < _candidates.Count; i++)
        {
            if (_candidates[i].Remote == remote)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Forgets local state without calling Stop or sending anything.
    /// </summary>
    internal static void Clear()
    {
        _active.Clear();
        _candidates.Clear();
        _dirty = false;
    }
}

[HarmonyPatch]
internal static class ServerDestinationSync
{
    internal const string RpcName = "PortalPreload_Destinations";
    /// <summary>
    /// Bounds the work per peer on both ends: the client writes at most this many, and the server
    /// clamps the count it reads.
    /// </summary>
    private const int MaxDestinationsPerPeer = 8;
    private const int MaxRadius = 3;

    private sealed class PeerState
    {
        public readonly List<Vector2s> Zones = new();
        public readonly List<int> Radii = new();
        public float NextScan;
    }

    private static readonly Dictionary<long, PeerState> _peers = new();
    private static readonly HashSet<ZoneSystem.SectorIndex> _visited = new();
    private static readonly HashSet<ZDOID> _queued = new();
    private static readonly List<ZDO> _temp = new();

    internal static void Send(List<Vector3> positions, List<int> radii)
    {
        if (ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
        {
            return;
        }

        var pkg = new ZPackage();
        // Entries past the eighth are dropped. _active keeps insertion order, so the eight oldest
        // are the ones sent.
        var count = Mathf.Min(positions.Count, MaxDestinationsPerPeer);
        pkg.Write(count);
        for (var i = 0; i < count; i++)
        {
            pkg.Write(positions[i]);
            pkg.Write(radii[i]);
        }

        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RpcName, pkg);
    }

    internal static void RPC_Destinations(long sender, ZPackage pkg)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }

        // The count is clamped before it drives the read loop. Zero means the client has nothing
        // preloaded, so its entry is removed.
        var count = Mathf.Clamp(pkg.ReadInt(), 0, MaxDestinationsPerPeer);
        if (count == 0)
        {
            _peers.Remove(sender);
            return;
        }

        if (!_peers.TryGetValue(sender, out var state))
        {
            _peers[sender] = state = new PeerState();
        }

        state.Zones.Clear();
        state.Radii.Clear();
        for (var i = 0; i < count; i++)
        {
            state.Zones.Add(ZoneSystem.GetZone(pkg.ReadVector3()));
            // Clamping radii to 1..MaxRadius bounds each destination's scan in CreateSyncList to
            // at most 7×7 zones.
            state.Radii.Add(Mathf.Clamp(pkg.ReadInt(), 1, MaxRadius));
        }

        // Forces a scan on the next sync-list build for this peer.
        state.NextScan = 0f;
    }

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.CreateSyncList))]
    [HarmonyPostfix]
    private static void CreateSyncList(ZDOMan __instance, ZDOMan.ZDOPeer peer, List<ZDO> toSync)
    {
        // Runs only on the server and only for peers that have sent destinations. The game's own
        // sync list is left as built.
        if (_peers.Count == 0 || !ZNet.instance.IsServer() || !_peers.TryGetValue(peer.m_peer.m_uid, out var state))
        {
            return;
        }

        var now = Time.time;
        if (now < state.NextScan)
        {
            return;
        }

        // Overlaps across zones share one visited set, so each ZDO is examined once.
        _queued.Clear();
        // Seeded with every object already queued, so the scan never appends a ZDO twice.
        for (var i = 0; i < toSync.Count; i++)
        {
            _queued.Add(toSync[i].m_uid);
        }

        _visited.Clear();
        var added = 0;
        for (var z = 0; z < state.Zones.Count; z++)
        {
            var center = state.Zones[z];
            var amount = state.Radii[z];
            // Visits square rings at Chebyshev distance r, innermost first. Radius 2 covers 1 + 8
            // + 16 = 25 zones.
            for (var r = 0; r <= amount; r++)
            {
                for (var y = -r; y <= r; y++)
                {
                    for (var x = -r; x <= r; x++)
                    {
                        if (Mathf.Max(Mathf.Abs(x), Mathf.Abs(y)) != r)
                        {
                            continue;
                        }

                        _temp.Clear();
                        __instance.FindObjects(new Vector2s(center.x + x, center.y + y), _temp, _visited);
                        for (var i = 0; i < _temp.Count; i++)
                        {
                            var zdo = _temp[i];
                            // ShouldSend decides per object whether the peer needs it, and
                            // _queued.Add rejects objects already in toSync.
                            if (peer.ShouldSend(zdo) && _queued.Add(zdo.m_uid))
                            {
                                toSync.Add(zdo);
                                added++;
                            }
                        }
                    }
                }
            }
        }

        // While a pass finds new objects, the scan repeats on the next call. After a pass that
        // adds nothing, it waits half a second.
        state.NextScan = now + (added > 0 ? 0f : 0.5f);
    }

    [HarmonyPatch(typeof(ZDOMan.ZDOPeer), nameof(ZDOMan.ZDOPeer.ZDOSectorInvalidated))]
    [HarmonyPrefix]
    private static bool ZDOSectorInvalidated(ZDOMan.ZDOPeer __instance, ZDO zdo)
    {
        // Returning false skips the game's handler for any ZDO whose sector lies in the same
        // square the scan covers for one of the peer's zones. Other ZDOs, and peers with no state,
        // run it as usual.
        if (_peers.Count == 0 || !_peers.TryGetValue(__instance.m_peer.m_uid, out var state))
        {
            return true;
        }

        var sector = zdo.GetSector();
        for (var i = 0; i < state.Zones.Count; i++)
        {
            var zone = state.Zones[i];
            var radius = state.Radii[i];
            if (sector.x >= zone.x - radius && sector.x <= zone.x + radius &&
                sector.y >= zone.y - radius && sector.y <= zone.y + radius)
            {
                return false;
            }
        }

        return true;
    }

    // Drop the state of peers that leave.
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.RemovePeer))]
    [HarmonyPostfix]
    private static void RemovePeer(ZNetPeer netPeer)
    {
        if (netPeer != null)
        {
            _peers.Remove(netPeer.m_uid);
        }
    }

    /// <summary>
    /// Hands out the stored lists themselves, so a later message from that peer changes what the
    /// caller holds.
    /// </summary>
    internal static bool TryGetPeer(long uid, out List<Vector2s> zones, out List<int> radii)
    {
        zones = null;
        radii = null;
        if (!_peers.TryGetValue(uid, out var state))
        {
            return false;
        }

        zones = state.Zones;
        radii = state.Radii;
        return true;
    }

    internal static void Clear()
    {
        // Forgets every peer's zones, so later sync lists and sector invalidations fall back to
        // the game's own handling.
        _peers.Clear();
    }
}
