/*
 * Decides whether this client may use a TargetPortal portal by reading the portal's mode and owner
 * from its ZDO and checking them against TargetPortal's config and the Groups and Guilds APIs, all
 * located by reflection in Init. Init must run before CanUse. Anything Init can't find stays null:
 * a missing toggle counts as non-public portals being allowed, and a missing admin, group or guild
 * helper denies that mode. CanUse caches each answer per portal for one second, and any exception
 * while checking makes the portal unusable.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PortalPreload;

/// <summary>
/// Whether this client can use a non-public TargetPortal portal, mirroring TargetPortal's own checks.
/// The toggle and the group and guild helpers are all reached by reflection.
/// </summary>
static class TargetPortalAccess
{
    /// <summary>
    /// Mode values as stored under "TargetPortal PortalMode"; any mode not named here falls to
    /// false in Check.
    /// </summary>
    const int Public = 0, Group = 2, Admin = 3, Guild = 4;
    const float CacheSeconds = 1f;

    static object _allowNonPublic, _configSync;
    static PropertyInfo _allowValue, _isAdmin, _initialSync;
    static string _myId;

    static MethodInfo _groupsLoaded, _groupPlayers, _groupRef;
    static MethodInfo _guildsLoaded, _ownGuild;
    static FieldInfo _guildMembers;
    static Type _guildRefType;

    static bool _warned;
    /// <summary>
    /// Per portal id, the last answer and the Time.time at which it expires.
    /// </summary>
    static readonly Dictionary<ZDOID, (bool CanUse, float Until)> _cache = new();

    internal static void Init(Assembly asm)
    {
        // Resets everything so answers from an earlier game don't carry over.
        _cache.Clear();
        _warned = false;
        _myId = null;

        var config = asm.GetType("TargetPortal.TargetPortal");
        _allowNonPublic = config == null ? null : AccessTools.Field(config, "allowNonPublicPortals")?.GetValue(null);
        _configSync = config == null ? null : AccessTools.Field(config, "configSync")?.GetValue(null);
        _allowValue = _allowNonPublic == null ? null : AccessTools.Property(_allowNonPublic.GetType(), "Value");
        _isAdmin = _configSync == null ? null : AccessTools.Property(_configSync.GetType(), "IsAdmin");
        _initialSync = _configSync == null ? null : AccessTools.Property(_configSync.GetType(), "InitialSyncDone");

        var groups = asm.GetType("Groups.API");
        var groupRef = asm.GetType("Groups.PlayerReference");
        _groupsLoaded = groups == null ? null : AccessTools.Method(groups, "IsLoaded");
        _groupPlayers = groups == null ? null : AccessTools.Method(groups, "GroupPlayers");
        _groupRef = groupRef == null ? null : AccessTools.Method(groupRef, "fromPlayerInfo");

        var guilds = asm.GetType("Guilds.API");
        _guildRefType = asm.GetType("Guilds.PlayerReference");
        _guildsLoaded = guilds == null ? null : AccessTools.Method(guilds, "IsLoaded");
        _ownGuild = guilds == null ? null : AccessTools.Method(guilds, "GetOwnGuild");
        _guildMembers = AccessTools.Field(asm.GetType("Guilds.Guild"), "Members");
    }

    // The host always has every portal; a client once TargetPortal's initial config sync is done
    internal static bool ServerSendsAllPortals() =>
        (ZNet.instance != null && ZNet.instance.IsServer()) || (_initialSync != null && (bool)_initialSync.GetValue(_configSync));

    // Forgets the cached answers and the local id
    internal static void Clear()
    {
        _cache.Clear();
        _myId = null;
    }

    internal static bool CanUse(ZDO zdo)
    {
        var now = Time.time;
        // Example: a check at time 10.0 is kept until 11.0, so a call at 10.5 reuses it and a call
        // at 11.0 checks again.
        if (_cache.TryGetValue(zdo.m_uid, out var hit) && now < hit.Until) return hit.CanUse;
        var canUse = Check(zdo);
        _cache[zdo.m_uid] = (canUse, now + CacheSeconds);
        return canUse;
    }

    static bool Check(ZDO zdo)
    {
        try
        {
            // With non-public portals switched off, every portal behaves as public.
            if (!NonPublicAllowed()) return true;
            var mode = zdo.GetInt("TargetPortal PortalMode", Public);
            if (mode == Public) return true;
            var owner = zdo.GetString("TargetPortal PortalOwnerId", "");
            // Computed once, with the "Steam_" prefix removed to match the stored owner id; Clear
            // and Init reset it.
            _myId ??= UserInfo.GetLocalUser().UserId.ToString().Replace("Steam_", "");
            if (owner == _myId) return true;
            return mode switch
            {
                Admin => _isAdmin != null && (bool)_isAdmin.GetValue(_configSync),
                Group => InGroup(owner),
                Guild => InGuild(owner, zdo.GetString("TargetPortal PortalOwnerName", "")),
                _     => false,
            };
        }
        catch (Exception e)
        {
            // Only the first failure is logged; later ones stay quiet until Init resets the flag.
            if (!_warned)
                PortalPreloadPlugin.PortalPreloadLogger.LogWarning(
                    "Couldn't check a TargetPortal portal's mode, treating non-public ones as owner only: " + e.Message);
            _warned = true;
            return false;
        }
    }

    /// <summary>
    /// The toggle is converted to its number, so Off (0) is the only value that disables non-public
    /// modes.
    /// </summary>
    static bool NonPublicAllowed() => _allowValue == null || Convert.ToInt32(_allowValue.GetValue(_allowNonPublic)) != 0;

    // TargetPortal's own check: the owner, found among the connected players, is in my group
    static bool InGroup(string owner)
    {
        if (_groupsLoaded == null || _groupPlayers == null || _groupRef == null) return false;
        if (!(bool)_groupsLoaded.Invoke(null, null)) return false;
        var players = ZNet.instance.m_players;
        for (var i = 0; i < players.Count; ++i)
        {
            // The owner must be a connected player; if the owner is offline, the loop ends without
            // a match and access is denied.
            if (players[i].m_userInfo.m_id.ToString().Replace("Steam_", "") != owner) continue;
            var ownerRef = _groupRef.Invoke(null, new object[] { players[i] });
            // Contains compares PlayerReference struct values, so both id and name must match a
            // group entry.
            return _groupPlayers.Invoke(null, null) is System.Collections.IList list && list.Contains(ownerRef);
        }
        return false;
    }

    static bool InGuild(string owner, string ownerName)
    {
        if (_guildsLoaded == null || _ownGuild == null || _guildMembers == null || _guildRefType == null) return false;
        if (!(bool)_guildsLoaded.Invoke(null, null)) return false;
        var guild = _ownGuild.Invoke(null, null);
        if (guild == null || _guildMembers.GetValue(guild) is not System.Collections.IDictionary members) return false;
        var refType = _guildRefType;
        var probe = Activator.CreateInstance(refType);
        // The probe must match the member key exactly, so a bare owner id such as "123" gets its
        // "Steam_" prefix back as "Steam_123", while ids already containing an underscore are used
        // as they are.
        AccessTools.Field(refType, "id").SetValue(probe, owner.Contains("_") ? owner : "Steam_" + owner);
        AccessTools.Field(refType, "name").SetValue(probe, ownerName);
        return members.Contains(probe);
    }
}
