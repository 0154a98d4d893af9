/*
 * Harmony patches on Projectile carry projectiles across linked portals. The FixedUpdate prefix
 * tests the segment the projectile will travel this step before the original method runs. The
 * Setup postfix tests the segment from the owner to where the projectile spawned. Both hand a
 * crossing to Traverse, which moves and turns the projectile and makes a point at the exit its new
 * start point. Only the network owner acts, and projectiles that have already hit or are nearly
 * still are left alone.
 */
using HarmonyLib;
using UnityEngine;

namespace PortalPreload;

/// <summary>
/// Projectiles pass through linked portals too.
/// </summary>
[HarmonyPatch]
internal static class PortalProjectiles
{
    /// <summary>
    /// As a prefix, the crossing is handled before the original FixedUpdate steps the projectile,
    /// and the high priority orders it ahead of lower-priority prefixes.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.FixedUpdate))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.High)]
    private static void FixedUpdate(Projectile __instance)
    {
        if (PortalPreloadPlugin.ProjectilesThroughPortals.Value.IsOff() || __instance.m_didHit) return;
        var nview = __instance.m_nview;
        if (!nview || !nview.IsValid() || !nview.IsOwner()) return;
        var velocity = __instance.m_vel;
        // Projectiles slower than 0.01 units per second (squared 0.0001) are not tested.
        if (velocity.sqrMagnitude < 0.0001f) return;
        var before = __instance.transform.position;
        if (PortalTraversal.FindCrossing(before, before + velocity * Time.fixedDeltaTime, __instance.m_rayRadius,
            out var entry, out var exit, out var local))
            Traverse(__instance, entry, exit, local);
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    [HarmonyPostfix]
    private static void Setup(Projectile __instance, Character owner)
    {
        // A projectile spawned on the far side of a portal from its owner goes through it right away.
        if (PortalPreloadPlugin.ProjectilesThroughPortals.Value.IsOff() || !owner) return;
        var nview = __instance.m_nview;
        if (!nview || !nview.IsValid() || !nview.IsOwner()) return;
        var from = owner.GetCenterPoint();
        // The owner's center is moved to the projectile's height, so the tested segment runs level
        // from the owner to the spawn point.
        from.y = __instance.transform.position.y;
        if (!PortalTraversal.FindCrossing(from, __instance.transform.position, __instance.m_rayRadius,
            out var entry, out var exit, out var local)) return;
        Traverse(__instance, entry, exit, local);
        // Shield state is worked out again from the position after the move.
        __instance.m_hasLeftShields = !ShieldGenerator.IsInsideShield(__instance.transform.position);
    }

    private static void Traverse(Projectile proj, PortalPreview entry, PortalPreview exit, Vector2 local)
    {
        var turn = PortalTraversal.Rotation(entry, exit);
        var transform = proj.transform;
        // The projectile is moved to its current position mapped through the portals by Point, and
        // its rotation is turned by the same entry-to-exit rotation as its velocity.
        transform.SetPositionAndRotation(PortalTraversal.Point(entry, exit, transform.position), turn * transform.rotation);
        proj.m_vel = turn * proj.m_vel;
        // The exit becomes the projectile's start point.
        proj.m_startPoint = PortalTraversal.ExitPoint(exit, local, PortalTraversal.ExitGap);
        proj.m_haveStartPoint = true;
        PortalTraversal.ClearTrails(proj);
        PortalPreloadPlugin.PortalPreloadLogger.LogDebug($"Projectile {proj.name} went through a portal, {entry.Opening.position} -> {exit.Opening.position}");
    }
}
