/*
 * Moves loose item drops through linked portal previews each physics step. FixedUpdate sweeps a
 * sphere around each opening on the item layer and skips kinematic bodies, items it does not own,
 * and items already handled. It sizes each item from its collider bounds and asks FindCrossing
 * whether this step's motion crosses an opening. An item that crosses and passes CanTeleport is
 * placed at the exit, with its rotation and both velocities turned by the portal rotation. The
 * scratch buffers are static and shared across steps until Clear.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PortalPreload;

/// <summary>
/// Items on the ground and thrown ones go through the same way, with the same rules the base game uses for a portal:
/// only teleportable items, and all of them once the portal or the world allows everything. One overlap per
/// portal instead of one check per item.
/// </summary>
internal static class PortalItems
{
    /// <summary>
    /// Cap on the item radius: a box 1.2 wide (extent 0.6) is tested as 0.3.
    /// </summary>
    private const float MaxRadius = 0.3f;
    private static int _itemMask;
    private static readonly Collider[] _hits = new Collider[64];
    private static readonly HashSet<ItemDrop> _done = new();

    internal static void FixedUpdate()
    {
        var previews = PortalPreview.All;
        if (PortalPreloadPlugin.ItemsThroughPortals.Value.IsOff() || previews.Count == 0) return;
        if (_itemMask == 0) _itemMask = LayerMask.GetMask("item");
        float delta = Time.fixedDeltaTime;
        _done.Clear();
        for (int i = 0; i < previews.Count; i++)
        {
            var p = previews[i];
            if (p == null || p.Opening == null || p.FindRemote() == null) continue;
            // The reach is 2 beyond the larger half-extent, one unit less than the creature
            // search.
            int found = Physics.OverlapSphereNonAlloc(p.Opening.position, Mathf.Max(p.HalfWidth, p.HalfHeight) + 2f, _hits, _itemMask, QueryTriggerInteraction.Ignore);
            for (int h = 0; h < found; h++)
            {
                var collider = _hits[h];
                var rb = collider.attachedRigidbody;
                // Kinematic bodies are skipped, as are items already reached this step through
                // another collider or preview.
                if (rb == null || rb.isKinematic || !rb.TryGetComponent(out ItemDrop item) || !_done.Add(item)) continue;
                var nview = item.m_nview;
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) continue;
                var b = collider.bounds.extents;
                // The radius is the largest bounds extent, capped: extents (0.1, 0.05, 0.2) give
                // 0.2.
                float radius = Mathf.Min(MaxRadius, Mathf.Max(b.x, Mathf.Max(b.y, b.z)));
                var at = rb.position;
                if (!PortalTraversal.FindCrossing(at, at + rb.linearVelocity * delta, radius, out var entry, out var exit, out var local)) continue;
                // The teleport rule is checked only after a crossing is found, and against the
                // entry portal.
                if (!CanTeleport(item, entry)) continue;
                Traverse(item, rb, entry, exit, local, radius);
            }
        }
    }

    internal static void Clear()
    {
        _done.Clear();
        System.Array.Clear(_hits, 0, _hits.Length);
    }

    /// <summary>
    /// Any one of three passes: the item's shared data marks it teleportable, the entry portal
    /// allows all items, or the world's TeleportAll global key is set.
    /// </summary>
    private static bool CanTeleport(ItemDrop item, PortalPreview entry) =>
        item.m_itemData.m_shared.m_teleportable ||
        entry.Portal.m_allowAllItems ||
        ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll);

    private static void Traverse(ItemDrop item, Rigidbody body, PortalPreview entry, PortalPreview exit, Vector2 local, float radius)
    {
        var turn = PortalTraversal.Rotation(entry, exit);
        // The exit point uses the crossing offset from FindCrossing, pushed out by the item radius
        // plus ExitGap.
        var position = PortalTraversal.ExitPoint(exit, local, radius + PortalTraversal.ExitGap);
        var rotation = turn * body.rotation;
        body.position = position;
        body.rotation = rotation;
        item.transform.SetPositionAndRotation(position, rotation);
        body.linearVelocity = turn * body.linearVelocity;
        body.angularVelocity = turn * body.angularVelocity;
        PortalTraversal.ClearTrails(item);
        PortalPreloadPlugin.PortalPreloadLogger.LogDebug($"Item {item.name} went through a portal, {entry.Opening.position} -> {exit.Opening.position}");
    }
}
