/*
 * A Harmony prefix on structure damage that leaves all hits unchanged except those tagged with
 * StrikeResolver.DamageMarker. For a tagged hit, the damage is scaled down so the piece's health
 * stays at or above the configured fraction of its maximum.
 */
using HarmonyLib;
using NaturalForces.Hazards;

namespace NaturalForces.Patches
{
    /// <summary>
    /// Natural strikes must not pick a structure apart. Other hazards
    /// keep their full authentic damage.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
    internal static class WearNTear_RPC_Damage_Patch
    {
        static bool Prefix(WearNTear __instance, HitData hit)
        {
            if (hit == null || hit.m_statusEffectHash != StrikeResolver.DamageMarker)
                return true;

            // Cleared before the owner check, so the original method always sees the hash as zero,
            // whether or not this machine owns the piece.
            hit.m_statusEffectHash = 0; // clear the marker

            var nview = __instance.m_nview;
            // Only the owner holds the authoritative health, so other machines let the hit pass
            // unchanged.
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
                return true;

            // Example: max health 1000 and a setting of 0.25 give a floor of 250. At a current
            // health of 400, 150 damage is allowed.
            float health = nview.GetZDO().GetFloat(ZDOVars.s_health, __instance.m_health);
            float floor = __instance.m_health * Plugin.MinStructureHealth.Value;
            float allowed = health - floor;
            // When health is at or near the floor, the original method is skipped and the hit is
            // dropped entirely.
            if (allowed <= 0.5f)
                return false;

            var applied = hit.Clone();
            // The resistance check runs on a clone, so the hit passed to the original method still
            // carries unresisted damage. Scaling that by allowed/total (300 resisted damage →
            // factor 0.5) lands the result at about the allowed amount.
            applied.ApplyResistance(__instance.m_damages, out _);
            float total = applied.GetTotalDamage();
            if (total > allowed && total > 0f)
                hit.m_damage.Modify(allowed / total); // effects keep their intensity
            return true;
        }
    }
}
