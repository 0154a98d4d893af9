/*
 * Shortens the teleport when the destination is a protected zone or lies within 10 units of a
 * cached destination. The TeleportTo postfix makes that decision and advances the timer. The
 * UpdateTeleport prefix then places the player and finishes as soon as the area is ready and a
 * floor is found. After 5 s it hands control back to the normal teleport code. Reset clears the
 * stored state.
 */
using HarmonyLib;
using UnityEngine;

namespace PortalPreload;

[HarmonyPatch]
internal static class FasterTeleporting
{
    private static bool _destinationPreloaded = false;
    private static Vector3 _teleportDestination = Vector3.zero;

    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    [HarmonyPostfix]
    private static void TeleportTo_Postfix(Player __instance, Vector3 pos, bool __result)
    {
        if (!__result || __instance != Player.m_localPlayer) return;
        if (!PortalPreloadPlugin.EnableFasterTeleport.Value.IsOn()) return;

        _teleportDestination = pos;
        Vector2s destZone = ZoneSystem.GetZone(pos);
        _destinationPreloaded = PortalPreloadPlugin.ProtectedZones.Contains(destZone) || PortalPreloadPlugin.HasDestinationNear(pos, 10f);

        if (_destinationPreloaded)
        {
            // Starting at 2.1 is already past the 0.5 wait in the prefix, so the player is moved
            // on the first update. About 2.9 s more remain before the 5 s timeout.
            __instance.m_teleportTimer = 2.1f;
            PortalPreloadPlugin.PortalPreloadLogger.LogDebug($"Destination {destZone} is preloaded - fast teleport enabled");
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdateTeleport))]
    [HarmonyPrefix]
    private static bool UpdateTeleport_Prefix(Player __instance, float dt)
    {
        if (__instance != Player.m_localPlayer) return true;
        if (!PortalPreloadPlugin.EnableFasterTeleport.Value.IsOn()) return true;
        if (!__instance.m_teleporting || !_destinationPreloaded) return true;

        // The cooldown is zeroed on every frame of the fast path.
        __instance.m_teleportCooldown = 0f;
        __instance.m_teleportTimer += dt;

        // Returning false skips the normal update while the timer is still under 0.5.
        if (__instance.m_teleportTimer <= 0.5f) return false;

        Vector3 lookDir = __instance.m_teleportTargetRot * Vector3.forward;
        __instance.transform.position = __instance.m_teleportTargetPos;
        __instance.transform.rotation = __instance.m_teleportTargetRot;
        __instance.m_body.linearVelocity = Vector3.zero;
        __instance.m_maxAirAltitude = __instance.transform.position.y;
        __instance.SetLookDir(lookDir, 0f);

        // Without a zone system, the normal update also runs this frame after the placement above.
        if (ZoneSystem.instance == null) return true;

        // On success the teleport state and preload flag are cleared, and the normal update is
        // skipped.
        if (ZNetScene.instance.IsAreaReady(__instance.m_teleportTargetPos) && ZoneSystem.instance.FindFloor(__instance.m_teleportTargetPos, out float _))
        {
            float totalTime = __instance.m_teleportTimer;
            __instance.m_teleportTimer = 0f;
            __instance.m_teleporting = false;
            __instance.ResetCloth();
            _destinationPreloaded = false;

            PortalPreloadPlugin.PortalPreloadLogger.LogDebug($"Fast teleport completed in {totalTime:F2}s");
            return false;
        }

        // On timeout only the flag is cleared, and the timer keeps its value. The normal update
        // runs from this frame on.
        if (__instance.m_teleportTimer > 5f)
        {
            _destinationPreloaded = false;
            PortalPreloadPlugin.PortalPreloadLogger.LogDebug("Fast teleport timeout - falling back to vanilla");
            return true;
        }

        return false;
    }

    internal static void Reset()
    {
        _destinationPreloaded = false;
        _teleportDestination = Vector3.zero;
    }
}
