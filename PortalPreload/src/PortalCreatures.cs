/*
 * Moves creatures through linked portal previews during the physics step. FixedUpdate sweeps a
 * sphere around each preview's opening for character-layer colliders. It filters each character by
 * ownership and Allowed, then asks PortalTraversal.FindCrossing whether the creature's predicted
 * movement for this step crosses an opening. On a crossing, Traverse places the body at the exit,
 * turns its velocity and look direction by the entry-to-exit rotation, and re-anchors its AI. The
 * hit buffer and the handled set are static scratch state, reused every step and emptied by Clear.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PortalPreload;

/// <summary>
/// Creatures walk through portals the way projectiles do. Runs once per physics step for every preview,
/// with one OverlapSphere per portal.
/// </summary>
internal static class PortalCreatures
{
    /// <summary>
    /// Upper bound on the radius passed to FindCrossing, so a creature whose GetRadius is 2 is
    /// tested as 0.5 wide.
    /// </summary>
    private const float MaxRadius = 0.5f;
    /// <summary>
    /// Built lazily on the first step that gets past the early return; zero means not built yet.
    /// </summary>
    private static int _mask;
    /// <summary>
    /// Reused buffer for OverlapSphereNonAlloc: at most 64 colliders per preview are seen in one
    /// step, and further hits are not returned.
    /// </summary>
    private static readonly Collider[] _hits = new Collider[64];
    /// <summary>
    /// Characters already handled this step, so a creature with several colliders, or near two
    /// previews, is checked and moved at most once.
    /// </summary>
    private static readonly HashSet<Character> _done = new();

    internal static void FixedUpdate()
    {
        var previews = PortalPreview.All;
        if (PortalPreloadPlugin.CreaturesThroughPortals.Value == PortalPreloadPlugin.CreatureTraversal.Off || previews.Count == 0) return;
        if (_mask == 0) _mask = LayerMask.GetMask("character", "character_net", "character_noenv", "character_ghost");
        float delta = Time.fixedDeltaTime;
        _done.Clear();
        for (int i = 0; i < previews.Count; i++)
        {
            var p = previews[i];
            if (p == null || p.Opening == null || p.FindRemote() == null) continue;
            // The search reaches 3 units beyond the larger half-extent, so an opening with
            // half-width 1.5 and half-height 2.5 is searched 5.5 units around its center.
            int found = Physics.OverlapSphereNonAlloc(p.Opening.position, Mathf.Max(p.HalfWidth, p.HalfHeight) + 3f, _hits, _mask, QueryTriggerInteraction.Ignore);
            for (int h = 0; h < found; h++)
            {
                var rb = _hits[h].attachedRigidbody;
                if (rb == null || !rb.TryGetComponent(out Character c) || !_done.Add(c)) continue;
                var nview = c.m_nview;
                // Only the instance that owns the creature's network view moves it.
                if (nview == null || !nview.IsValid() || !nview.IsOwner() || !Allowed(c)) continue;
                float radius = Mathf.Min(MaxRadius, c.GetRadius());
                var from = c.GetCenterPoint();
                // The tested segment runs from the center point to where this step's velocity
                // would carry it, so a creature standing still gives a zero-length segment.
                if (!PortalTraversal.FindCrossing(from, from + rb.linearVelocity * delta, radius, out var entry, out var exit, out _)) continue;
                Traverse(c, rb, entry, exit, radius);
            }
        }
    }

    internal static void Clear()
    {
        _done.Clear();
        System.Array.Clear(_hits, 0, _hits.Length);
    }

    /// <summary>
    /// Players, bosses and dead creatures never go through. Everything else follows the setting.
    /// </summary>
    private static bool Allowed(Character c)
    {
        if (c.IsPlayer() || c.IsBoss() || c.IsDead()) return false;
        // A mount with a rider stays where it is.
        if (c.TryGetComponent(out Tameable tameable) && tameable.HaveRider()) return false;
        switch (PortalPreloadPlugin.CreaturesThroughPortals.Value)
        {
            case PortalPreloadPlugin.CreatureTraversal.All: return true;
            case PortalPreloadPlugin.CreatureTraversal.Tames: return c.IsTamed();
            case PortalPreloadPlugin.CreatureTraversal.NotHostile:
                // NotHostile lets tames and animal-AI creatures through, and otherwise only
                // creatures that are not enemies of the local player; with no local player it
                // refuses.
                if (c.IsTamed() || c.GetBaseAI() is AnimalAI) return true;
                return Player.m_localPlayer != null && !BaseAI.IsEnemy(c, Player.m_localPlayer);
            default: return false;
        }
    }

    private static void Traverse(Character c, Rigidbody body, PortalPreview entry, PortalPreview exit, float radius)
    {
        var turn = PortalTraversal.Rotation(entry, exit);
        var transform = c.transform;
        // Keep the sideways offset in the opening and the height relative to the portal.
        var local = Quaternion.Inverse(entry.EntryRotation) * (transform.position - entry.Opening.position);
        // Only the sideways offset is carried over, and the depth is replaced by radius plus
        // ExitGap, so the creature lands out from the exit opening.
        var position = PortalTraversal.ExitPoint(exit, new Vector2(local.x, 0f), radius + PortalTraversal.ExitGap);
        // Height is kept relative to the portal objects: a creature 0.3 above the entry portal
        // ends up 0.3 above the exit portal.
        position.y = exit.Portal.transform.position.y + (transform.position.y - entry.Portal.transform.position.y);
        // Facing is flattened onto the horizontal plane, and if the turned forward is nearly
        // vertical the old rotation is kept instead of calling LookRotation on a near-zero vector.
        var forward = Vector3.ProjectOnPlane(turn * transform.forward, Vector3.up);
        var rotation = forward.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(forward) : transform.rotation;
        // The rigidbody and the transform are both set, so the physics body and the object agree
        // right away.
        body.position = position;
        body.rotation = rotation;
        transform.SetPositionAndRotation(position, rotation);
        body.linearVelocity = turn * body.linearVelocity;
        c.m_currentVel = turn * c.m_currentVel;
        c.SetLookDir(turn * c.GetLookDir(), 0f);
        // The AI rebuilds its walking direction from where it was standing; point it at the new place too.
        var ai = c.GetBaseAI();
        if (ai != null)
        {
            ai.m_path.Clear();
            ai.ResetRandomMovement();
            // The new spawn point is written to the AI field and to the networked ZDO, so both
            // hold the exit position.
            ai.m_spawnPoint = position;
            ai.m_nview.GetZDO().Set(ZDOVars.s_spawnPoint, position);
            // If a patrol point exists, SetPatrolPoint is called again after the move.
            if (ai.GetPatrolPoint(out _)) ai.SetPatrolPoint();
        }
        PortalPreloadPlugin.PortalPreloadLogger.LogDebug($"{c.m_name} went through a portal, {entry.Opening.position} -> {exit.Opening.position}");
    }
}
