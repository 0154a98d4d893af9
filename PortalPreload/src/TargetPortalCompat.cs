using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UIManager;
using UnityEngine;
using UnityEngine.UI;

namespace PortalPreload;

/// <summary>
/// Knows whether TargetPortal is loaded and lets it ride along with the pre-loads:
/// <list type="bullet">
///   <item>
///     Remembers which portal was last reached from each one, so the target of a portal is already
///     known without a trip to the world map. The portal itself is read off the player's trigger
///     while the world map is open.
///   </item>
///   <item>
///     While the world map is open from a portal, previews the hovered TargetPortal pin on the entered
///     portal and shows a card with that preview beside the cursor. TargetPortal's map state is read
///     by reflection: TargetPortal.Map.Teleporting and TargetPortal.Map.activePins.
///   </item>
/// </list>
/// </summary>
[HarmonyPatch]
static class TargetPortalCompat
{
    const string Guid = "org.bepinex.plugins.targetportal";
    /// <summary>
    /// The cursor has to rest on one pin this long before its preview starts. Sweeping across
    /// several pins then doesn't restart the preview at each one.
    /// </summary>
    const float HoverDelay = 0.25f;
    /// <summary>
    /// Until every portal has arrived, a missing ZDO may just not have been sent yet. Pruning
    /// therefore waits, and also needs ServerSendsAllPortals.
    /// </summary>
    const float PruneDelay = 30f;

    internal static bool Active;
    static FieldInfo _teleporting;
    static Dictionary<Minimap.PinData, ZDO> _pins;
    /// <summary>
    /// Links are stored in both directions, from each portal to the one it led to.
    /// </summary>
    static readonly Dictionary<ZDOID, ZDOID> _remembered = new();
    static readonly List<ZDOID> _stale = new();

    // The portal the local player entered with the world map open
    static TeleportWorld _entered;

    // The pin hovered on the world map and how long it's been the one
    static ZDOID _hover, _pending;
    static float _pendingSince;
    
    // The card showing it
    static RectTransform _card;
    static Canvas _canvas;
    static RawImage _view;
    static TextMeshProUGUI _label;
    static string _labelTag;
    static bool _labelReady;

    // -- finding TargetPortal ------------------------------------------------

    [HarmonyPatch(typeof(Game), nameof(Game.Start)), HarmonyPostfix]
    static void GameStart()
    {
        _remembered.Clear();
        _entered = null;
        _hover = _pending = ZDOID.None;
        // Active stays true even when the map fields are missing. Destinations are still
        // remembered, and MinimapUpdate turns only the hover preview off.
        Active = Chainloader.PluginInfos.ContainsKey(Guid);
        if (!Active) return;
        
        var asm = Chainloader.PluginInfos[Guid].Instance.GetType().Assembly;
        TargetPortalAccess.Init(asm);
        var map = asm.GetType("TargetPortal.Map");
        _teleporting = (map == null ? null : AccessTools.Field(map, "Teleporting"));
        // This holds TargetPortal's own dictionary, so later pin changes show here. A different
        // type makes "as" yield null, which turns previews off.
        _pins = (map == null ? null : AccessTools.Field(map, "activePins")?.GetValue(null)) as Dictionary<Minimap.PinData, ZDO>;
        if (_teleporting == null || _pins == null)
        {
            PortalPreloadPlugin.PortalPreloadLogger.LogWarning(
                "TargetPortal found but its map internals changed, hover previews are off");
            return;
        }

        PortalPreloadPlugin.PortalPreloadLogger.LogInfo(
            "TargetPortal found, portals remember their last destination and the map previews them");
    }

    // -- which portal the map preview should show ----------------------------

    /// <summary>
    /// What <paramref name="p"/> should preview, in order: the pin hovered on an open world map, the pin
    /// TargetPortal already linked (<paramref name="linked"/>), and failing that the last one teleported
    /// to, if it still exists and this client may use it.
    /// <paramref name="self"/> is the portal's own id.
    /// </summary>
    internal static ZDOID TargetFor(PortalPreview p, ZDOID self, ZDOID linked)
    {
        if (_hover != ZDOID.None && _entered != null && p.Portal == _entered) return _hover;
        if (linked != ZDOID.None) return linked;
        // A remembered target counts only while it exists on this client and TargetPortalAccess
        // allows it.
        if (!_remembered.TryGetValue(self, out var remembered)) return ZDOID.None;
        var z = ZDOMan.instance.GetZDO(remembered);
        if (z == null || !TargetPortalAccess.CanUse(z)) return ZDOID.None;
        return remembered;
    }

    /// <summary>Whether <paramref name="p"/> is the entered portal while a pin is hovered on the map.</summary>
    internal static bool WantsCenteredView(PortalPreview p) =>
        _hover != ZDOID.None && _entered != null && p.Portal == _entered;

    // -- remembering which destination each portal goes to -------------------

    [HarmonyPatch(typeof(TeleportWorldTrigger), nameof(TeleportWorldTrigger.OnTriggerEnter)), HarmonyPostfix]
    static void TriggerEnter(TeleportWorldTrigger __instance, Collider colliderIn)
    {
        // Only a portal the local player walked into, and only while the world map is open.
        if (Active && Player.m_localPlayer != null && colliderIn.GetComponent<Player>() == Player.m_localPlayer
                   && Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large)
            _entered = __instance.m_teleportWorld;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo)), HarmonyPostfix]
    static void TeleportTo(Player __instance, Vector3 pos, bool __result)
    {
        if (!Active || !__result || __instance != Player.m_localPlayer || _entered == null || _entered.m_nview == null) return;
        
        var z = _entered.m_nview.GetZDO();
        // Any successful teleport uses up the entered portal, recorded or not.
        _entered = null;
        _hover = _pending = ZDOID.None;
        // The player must still be within 8 m of the entered portal. A teleport from anywhere else
        // is not recorded.
        if (z == null || Vector3.Distance(__instance.transform.position, z.GetPosition()) > 8f) return; // not one we walked into

        // The landing point is taken to be within 4 m of the destination portal. The source portal
        // is skipped so it can't match itself.
        var dest = PortalNear(pos, z.m_uid);
        if (dest == null) return;
        _remembered[z.m_uid] = dest.m_uid;
        // The reverse link lets the destination preview the way back.
        _remembered[dest.m_uid] = z.m_uid;
        Save();
    }

    /// <summary>
    /// The network portal closest to <paramref name="pos"/> within 4 m, <paramref name="skip"/> excepted.
    /// </summary>
    static ZDO PortalNear(Vector3 pos, ZDOID skip)
    {
        ZDO best = null;
        // Compared squared, 16. A portal exactly 4 m away is not taken, and a tie keeps the first
        // one found.
        float bestSqr = 4f * 4f;
        foreach (var zdos in ZDOMan.instance.GetPortals().Values)
        {
            for (int i = 0; i < zdos.Count; i++)
            {
                var z = zdos[i];
                if (z.m_uid == skip) continue;
                float sqr = (z.GetPosition() - pos).sqrMagnitude;
                if (sqr >= bestSqr) continue;
                bestSqr = sqr;
                best = z;
            }
        }
        return best;
    }

    /// <summary>
    /// Kept in the player's custom data under the world UID, so each character has its own links
    /// per world.
    /// </summary>
    static string Key => $"PortalPreload Targets {ZNet.instance.GetWorldUID()}";

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned)), HarmonyPostfix]
    static void OnSpawned(Player __instance)
    {
        if (!Active || __instance != Player.m_localPlayer) return;

        // Cleared even without saved data, so the previous world's links don't carry over.
        _remembered.Clear();
        if (!__instance.m_customData.TryGetValue(Key, out var data)) return;
        
        // Format "user:id>user:id;…", for example "12:5>12:9;12:9>12:5". Malformed pairs are
        // skipped silently.
        foreach (var pair in data.Split(';'))
        {
            var ids = pair.Split('>');
            if (ids.Length == 2 && TryParse(ids[0], out var a) && TryParse(ids[1], out var b))
                _remembered[a] = b;
        }

        if (_remembered.Count > 0)
            __instance.StartCoroutine(PruneLater());
    }
    
    static IEnumerator PruneLater()
    {
        yield return new WaitForSeconds(PruneDelay);
        if (ZDOMan.instance == null || !TargetPortalAccess.ServerSendsAllPortals()) yield break;

        // Keys are collected first because the dictionary can't be changed while it is enumerated.
        _stale.Clear();
        foreach (var pair in _remembered)
        {
            if (ZDOMan.instance.GetZDO(pair.Key) == null || ZDOMan.instance.GetZDO(pair.Value) == null)
                _stale.Add(pair.Key);
        }
        if (_stale.Count == 0) yield break;

        for (int i = 0; i < _stale.Count; i++)
            _remembered.Remove(_stale[i]);
        PortalPreloadPlugin.PortalPreloadLogger.LogDebug(
            $"Dropped {_stale.Count} remembered TargetPortal links to portals that are gone");
        Save();
    }

    // A destroyed portal's pairs are dropped as it goes, not just at login.
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.HandleDestroyedZDO)), HarmonyPrefix]
    static void HandleDestroyedZDO(ZDOID uid)
    {
        // As a prefix this runs before the ZDO is removed.
        if (!Active || _remembered.Count == 0) return;

        _stale.Clear();
        foreach (var pair in _remembered)
        {
            // Both directions of a link go, since either side may be the destroyed portal.
            if (pair.Key == uid || pair.Value == uid) _stale.Add(pair.Key);
        }
        if (_stale.Count == 0) return;

        for (int i = 0; i < _stale.Count; i++)
            _remembered.Remove(_stale[i]);
        Save();
    }

    static void Save()
    {
        var player = Player.m_localPlayer;
        // Without a local player nothing is written. The links stay in memory until the next Save.
        if (player == null) return;

        // Keyed by world so one save's destinations never points into another's streams.
        var sb = new StringBuilder();
        foreach (var pair in _remembered)
        {
            if (sb.Length > 0) sb.Append(';');
            sb.Append(pair.Key.UserID).Append(':').Append(pair.Key.ID)
              .Append('>').Append(pair.Value.UserID).Append(':').Append(pair.Value.ID);
        }
        player.m_customData[Key] = sb.ToString();
    }

    static bool TryParse(string s, out ZDOID id)
    {
        id = ZDOID.None;
        var p = s.Split(':');
        // ZDOID parts are a long user and a uint id. On failure id stays None.
        if (p.Length != 2 || !long.TryParse(p[0], out var user) || !uint.TryParse(p[1], out var num)) return false;
        id = new ZDOID(user, num);
        return true;
    }

    // -- hovering a portal on the world map ----------------------------------

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Update)), HarmonyPostfix]
    static void MinimapUpdate(Minimap __instance)
    {
        if (!Active) return;

        // The map counts as opened from a portal only while one was entered, the map is large and
        // TargetPortal's Teleporting flag is set, when that field is known. Closing the map
        // forgets the entered portal.
        var open = _entered != null && __instance.m_mode == Minimap.MapMode.Large
                   && (_teleporting == null || (bool)_teleporting.GetValue(null));
        if (!open) _entered = null;

        if (!open || _pins == null || _teleporting == null || ToggleExtensions.IsOff(PortalPreloadPlugin.TargetPortalMapPreview.Value))
        {
            _hover = _pending = ZDOID.None;
            HideCard();
            return;
        }

        var hovered = HoveredPin(__instance);
        var now = hovered == null ? ZDOID.None : hovered.m_uid;
        // A change of pin restarts the timer. The pin becomes _hover after HoverDelay on the same
        // pin.
        if (now != _pending)
        {
            _pending = now;
            _pendingSince = Time.time;
        }
        else if (now != ZDOID.None && now != _hover && Time.time - _pendingSince >= HoverDelay)
        {
            _hover = now;
            // Clearing HasFrame keeps the card on "(loading)" until the preview has rendered the
            // new target.
            if (_entered.TryGetComponent<PortalPreview>(out var preview)) preview.HasFrame = false; // a new feed
        }

        UpdateCard(__instance, hovered);
    }

    /// <summary>The TargetPortal pin under the cursor on the world map, other than the portal we've entered.</summary>
    static ZDO HoveredPin(Minimap map)
    {
        var cursor = map.ScreenToWorldPoint(Input.mousePosition);
        // The pick radius grows with the map zoom, so pins stay equally easy to hover at any zoom.
        float radius = map.m_removeRadius * (map.m_largeZoom * 2f);
        float best = radius * radius;
        var self = _entered != null && _entered.m_nview != null ? _entered.m_nview.GetZDO() : null;
        ZDO hit = null;
        foreach (var pair in _pins)
        {
            // The entered portal's own pin is never offered as a target.
            if (pair.Value == self) continue;
            float dx = pair.Key.m_pos.x - cursor.x, dz = pair.Key.m_pos.z - cursor.z;
            if (dx * dx + dz * dz >= best) continue;
            best = dx * dx + dz * dz;
            hit = pair.Value;
        }
        return hit;
    }

    static void UpdateCard(Minimap map, ZDO hovered)
    {
        // Nothing hovered, or not hovered long enough yet
        if (hovered == null || hovered.m_uid != _hover) { HideCard(); return; }
        if (_card == null) BuildCard(map);
        if (!_card.gameObject.activeSelf) _card.gameObject.SetActive(true);
        
        // The entered portal's own preview, once it shows the hovered portal
        var local = _entered != null ? _entered.GetComponent<PortalPreview>() : null;
        var remote = local != null ? local.FindRemote() : null;
        // The preview is shown only once the entered portal's view targets the hovered pin and has
        // rendered a frame. Until then the card is a dark translucent square.
        var ready = local != null && remote != null && remote.Id == _hover
                    && local.HasFrame && local.Rt != null;
        _view.texture = ready ? local.Rt : null;
        _view.color = ready ? Color.white : new Color(0f, 0f, 0f, 0.8f);

        var tag = hovered.GetString(ZDOVars.s_tag);
        // The label is rewritten only when its text changes, not every frame.
        if (tag != _labelTag || ready != _labelReady)
        {
            _labelTag = tag;
            _labelReady = ready;
            _label.text = ready ? tag : tag + " <size=70%>(loading)</size>";
        }
        
        var rect = (RectTransform)_card.parent;
        // A screen-space overlay canvas needs a null camera for this conversion; other render
        // modes need the canvas camera.
        var cam = _canvas != null && _canvas.renderMode != RenderMode.ScreenSpaceOverlay ? _canvas.worldCamera : null;
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, Input.mousePosition, cam, out var pt))
            _card.localPosition = pt + new Vector2(24f, 24f);
    }

    static void BuildCard(Minimap map)
    {
        // The card is 272 wide, a 248 view plus 12 either side. It is 304 tall: 12 above the view,
        // 248 for the view, and 44 below for the 32 tall label 10 from the bottom.
        var card = UIFactory.Panel("PortalPreload TargetPreview", map.m_largeRoot.transform, new Vector2(272f, 304f), true);
        _card = (RectTransform)card.transform;
        _card.pivot = Vector2.zero; // anchored at the cursor, growing up and to the right
        // Nothing on the card catches pointer events, so it doesn't block hovering or clicking the
        // map beneath.
        card.GetComponent<Image>().raycastTarget = false;

        var go = new GameObject("View", typeof(RectTransform), typeof(RawImage));
        var view = (RectTransform)go.transform;
        view.SetParent(_card, false);
        view.anchorMin = view.anchorMax = new Vector2(0.5f, 1f);
        view.pivot = new Vector2(0.5f, 1f);
        view.anchoredPosition = new Vector2(0f, -12f);
        view.sizeDelta = new Vector2(248f, 248f);
        _view = go.GetComponent<RawImage>();
        _view.raycastTarget = false;

        _label = UIFactory.TmpText("Label", _card, "", TextRole.Title, 20, TextAlignmentOptions.Center);
        var label = _label.rectTransform;
        label.anchorMin = new Vector2(0f, 0f);
        label.anchorMax = new Vector2(1f, 0f);  // stretch across the panel at its bottom
        label.pivot = new Vector2(0.5f, 0f);
        label.anchoredPosition = new Vector2(0f, 10f);
        // With stretched anchors, -24 insets the label 12 on each side.
        label.sizeDelta = new Vector2(-24f, 32f);
        _label.raycastTarget = false;

        _card.SetAsLastSibling(); // the last sibling draws on top of the other pins
        _canvas = _card.GetComponentInParent<Canvas>();
        // A null tag forces the first label write.
        _labelTag = null;
    }

    static void HideCard()
    {
        if (_card != null && _card.gameObject.activeSelf) _card.gameObject.SetActive(false);
    }

    /// <summary>Forgets the remembered links, the hover state and the cached access checks.</summary>
    internal static void Clear()
    {
        _remembered.Clear();
        _entered = null;
        _hover = _pending = ZDOID.None;
        _labelTag = null;
        TargetPortalAccess.Clear();
    }
}
