/*
 * Sets up the plugin and holds its shared state for portal preloading. Awake binds the
 * configuration, registers four traversal settings for server sync and applies every Harmony patch
 * in the assembly; after that, Update calls PreloadScheduler.Tick at most every 0.2 seconds and
 * FixedUpdate drives item and creature traversal. A reference-counted destination registry maps
 * positions to zone-ring radii and mirrors them into a flat array that is replaced on each change.
 * Harmony patches add a preview component to each real portal, preload a destination a while after
 * a portal tag is set, and protect zones around the local player's landing spot after a teleport.
 * A world-unload patch empties all of this static state, so nothing carries over into the next
 * world.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using UnityEngine;

namespace PortalPreload
{
    /// <summary>
    /// The <see cref="PortalPreloadPlugin"/> class represents the PortalPreload plugin for the game.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class PortalPreloadPlugin : BaseUnityPlugin
    {
        internal const string ModName = "PortalPreload";
        internal const string ModVersion = "1.2.1";
        internal const string Author = "Renberex";
        /// <summary>
        /// ModGUID joins Author and ModName with a dot and is used as the plugin id, the Harmony id
        /// and the ConfigSync name, so changing any part of it changes all three at once.
        /// </summary>
        private const string ModGUID = Author + "." + ModName;
        private static string ConfigFileName = ModGUID + ".cfg";
        /// <summary>
        /// Builds the config path from the BepInEx config folder and the platform's directory
        /// separator.
        /// </summary>
        private static string ConfigFileFullPath = BepInEx.Paths.ConfigPath + System.IO.Path.DirectorySeparatorChar + ConfigFileName;
        public static readonly ManualLogSource PortalPreloadLogger =
            BepInEx.Logging.Logger.CreateLogSource(ModName);

        /// <summary>
        /// MinimumRequiredVersion equals CurrentVersion, so ConfigSync expects peers to carry
        /// exactly the same version string.
        /// </summary>
        private static readonly ConfigSync ConfigSync = new(ModGUID)
        {
            DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion
        };

        // The general section.
        internal static ConfigEntry<Toggle> EnablePreloading = null!;
        /// <summary>
        /// These entries are assigned in Awake; the null-forgiving initialisers mean any read
        /// before Awake runs hits a null reference.
        /// </summary>
        internal static ConfigEntry<Toggle> EnableFasterTeleport = null!;
        internal static ConfigEntry<int> MaxPreloadedPortals = null!;
        internal static ConfigEntry<float> PreloadRadius = null!;
        internal static ConfigEntry<int> MaxZoneRadius = null!;

        // The Preview section.
        internal static ConfigEntry<Toggle> EnablePreview = null!;
        /// <summary>
        /// Preview entries are bound in Awake and read by the preview code; ranges are enforced by
        /// their AcceptableValueRange descriptions.
        /// </summary>
        internal static ConfigEntry<float> PreviewDistance = null!;
        internal static ConfigEntry<int> MaxVisiblePreviews = null!;
        internal static ConfigEntry<int> ExtraRendersPerFrame = null!;
        internal static ConfigEntry<int> IdleRefreshRate = null!;
        internal static ConfigEntry<int> PreviewMaxResolution = null!;
        internal static ConfigEntry<float> PreviewResolutionScale = null!;
        internal static ConfigEntry<Toggle> SmoothFiltering = null!;
        internal static ConfigEntry<int> AdaptiveTargetFps = null!;
        internal static ConfigEntry<float> DrawDistance = null!;
        internal static ConfigEntry<float> PreviewShadowDistance = null!;
        internal static ConfigEntry<Toggle> PreviewGrass = null!;
        internal static ConfigEntry<Toggle> PreviewDestinationWeather = null!;
        internal static ConfigEntry<Toggle> HideVanillaSwirl = null!;
        internal static ConfigEntry<ViewStyle> PreviewStyle = null!;
        internal static ConfigEntry<float> ViewEffectStrength = null!;
        internal static ConfigEntry<RevealStyle> Reveal = null!;
        /// <summary>
        /// The four Traversal entries are the only ones handed to ConfigSync, so only they follow
        /// the server's values.
        /// </summary>
        internal static ConfigEntry<Toggle> ProjectilesThroughPortals = null!;
        internal static ConfigEntry<Toggle> ItemsThroughPortals = null!;
        internal static ConfigEntry<CreatureTraversal> CreaturesThroughPortals = null!;
        internal static ConfigEntry<Toggle> DestinationSpawning = null!;

        // Optional TargetPortal compatibility.
        internal static ConfigEntry<Toggle> TargetPortalMapPreview = null!;

        /// <summary>
        ///     Zones that must not be unloaded while we are preloading.
        /// </summary>
        internal static HashSet<Vector2s> ProtectedZones = new();

        /// <summary>
        ///     Radius around a destination that must be kept loaded, in metres.
        /// </summary>
        internal const float ObjectLoadRadius = 40f;

        // Distance tiers for hysteretic radius calculation.
        internal const float CloseDistance = 5f;
        /// <summary>
        /// CloseDistance and MediumDistance are the thresholds in GetZoneRadiusForDistance;
        /// FarDistance is only used here as the default PreloadRadius.
        /// </summary>
        internal const float MediumDistance = 10f;
        internal const float FarDistance = 15f;

        /// <summary>Are we in the middle of a deliberate player teleport?</summary>
        internal static bool IsPlayerTeleporting = false;

        // ---------------------------------------------------------------
        //  Destination registry – single source of truth with reference
        //  counting, hysteresis-aware radius assignment, and a cached
        //  array for zero-allocation hot-path access.
        // ---------------------------------------------------------------

        /// <summary>Lightweight struct cached in a flat array for zero-GC iteration.</summary>
        internal struct DestinationEntry
        {
            /// <summary>
            /// Copied from the _destRadii key, so it is exactly the position the destination was
            /// registered with.
            /// </summary>
            public Vector3 Position;
            /// <summary>
            /// ZoneSystem.GetZone of Position at rebuild time, or Vector2s.zero if no ZoneSystem
            /// existed then.
            /// </summary>
            public Vector2s Zone;
            /// <summary>
            /// Ring radius from _destRadii; 1, 2 and 3 mean 3x3, 5x5 and 7x7 zones.
            /// </summary>
            public int ZoneRadius;

            /// <summary>
            ///     First scheduler pass this destination takes part in.
            /// </summary>
            public int NextScanFrame;
        }

        /// <summary>Flat cache rebuilt on every mutation.</summary>
        internal static DestinationEntry[] CachedDestinations = System.Array.Empty<DestinationEntry>();

        /// <summary>Full radius map: position → current zone ring radius.</summary>
        private static readonly Dictionary<Vector3, int> _destRadii = new();

        /// <summary>Reference counts for dedup: position → number of active sources.</summary>
        private static readonly Dictionary<Vector3, int> _destRefCounts = new();

        // ---------------------------------------------------------------
        //  Computes the zone radius for a given distance tier.
        //  Closer destinations get wider rings.
        // ---------------------------------------------------------------
        internal static int GetZoneRadiusForDistance(float distance)
        {
            // A boundary distance falls into the closer tier because the tests use <=. For
            // example, 5.0 gives 3, 7 gives 2, and 12 gives 1.
            if (distance <= CloseDistance) return 3;      // 7x7 = 49 zones
            if (distance <= MediumDistance) return 2;      // 5x5 = 25 zones
            return 1;                                       // 3x3 = 9 zones
        }

        // ---------------------------------------------------------------
        //  Adds a destination with reference counting.
        // ---------------------------------------------------------------
        internal static void AddDestination(Vector3 pos, int zoneRadius)
        {
            // Dictionary keys match only on equal Vector3 values, so a position off by a fraction
            // of a metre becomes a separate entry with its own count; HasDestinationNear is the
            // tolerant lookup.
            if (_destRefCounts.TryGetValue(pos, out int count))
            {
                // The radius can only grow on repeat adds. With sources adding radius 1 and then 3
                // for the same position, the count becomes 2 and the radius 3.
                _destRefCounts[pos] = count + 1;
                // Keep the largest radius if multiple sources disagree.
                if (zoneRadius > _destRadii[pos])
                    _destRadii[pos] = zoneRadius;
            }
            else
            {
                // The first source sets both maps, so _destRefCounts and _destRadii always hold
                // the same keys.
                _destRefCounts[pos] = 1;
                _destRadii[pos] = zoneRadius;
            }
            // The flat array is rebuilt even when only the count changed, which replaces
            // CachedDestinations with a new array on every call.
            RebuildCachedDestinations();
        }

        // ---------------------------------------------------------------
        //  Updates an existing destination's radius.
        // ---------------------------------------------------------------
        internal static void UpdateDestinationRadius(Vector3 pos, int zoneRadius)
        {
            // Unknown positions are ignored, so this never registers a destination; only
            // AddDestination creates entries.
            if (!_destRadii.ContainsKey(pos)) return;
            // Skipping an unchanged radius avoids rebuilding the array, which is what makes this
            // cheap to call every tick.
            if (_destRadii[pos] == zoneRadius) return; // no change, skip
            // This overwrites the radius for all sources at once and may shrink it below what an
            // earlier AddDestination asked for.
            _destRadii[pos] = zoneRadius;
            RebuildCachedDestinations();
        }

        // ---------------------------------------------------------------
        //  Removes a destination reference. Only fully removes when the
        //  ref count hits zero.
        // ---------------------------------------------------------------
        internal static void RemoveDestination(Vector3 pos)
        {
            // Removing a position that was never added, or was already fully removed, does
            // nothing.
            if (!_destRefCounts.TryGetValue(pos, out int count)) return;
            // At a count of 1 the entry leaves both maps together, keeping their keys in step.
            if (count <= 1)
            {
                _destRefCounts.Remove(pos);
                _destRadii.Remove(pos);
            }
            else
            {
                // When other sources remain, the radius is left as is, so a larger radius added by
                // a departed source stays in effect.
                _destRefCounts[pos] = count - 1;
            }
            RebuildCachedDestinations();
        }

        // ---------------------------------------------------------------
        //  Checks whether a destination exists near a position (±tolerance
        //  metres).
        // ---------------------------------------------------------------
        internal static bool HasDestinationNear(Vector3 pos, float tolerance = 10f)
        {
            // Comparing squared lengths avoids a square root per entry; the default 10 m tolerance
            // gives 100.
            float tolSq = tolerance * tolerance;
            for (int i = 0; i < CachedDestinations.Length; i++)
            {
                // The comparison is strict, so a destination exactly tolerance metres away does
                // not count as near.
                if ((CachedDestinations[i].Position - pos).sqrMagnitude < tolSq)
                    return true;
            }
            return false;
        }

        /// <summary>True if at least one destination is registered.</summary>
        internal static bool HasDestinations => CachedDestinations.Length != 0;

        // ---------------------------------------------------------------
        //  Rebuilds the flat cache from the dictionary. Called on every
        //  mutation so that callers can iterate a simple array.
        // ---------------------------------------------------------------
        private static void RebuildCachedDestinations()
        {
            // An empty registry reuses the shared empty array instead of allocating a new one.
            if (_destRadii.Count == 0)
            {
                CachedDestinations = System.Array.Empty<DestinationEntry>();
                return;
            }

            // The array is filled in dictionary order, so entry order carries no meaning.
            // NextScanFrame is left at 0 in every new entry, so any value a caller set resets
            // after each mutation.
            var arr = new DestinationEntry[_destRadii.Count];
            int i = 0;
            foreach (var kvp in _destRadii)
            {
                arr[i++] = new DestinationEntry
                {
                    Position = kvp.Key,
                    Zone = ZoneSystem.instance != null
                        ? ZoneSystem.GetZone(kvp.Key)
                        : Vector2s.zero,
                    ZoneRadius = kvp.Value
                };
            }
            // The finished array is swapped in with one assignment; code already iterating the
            // previous array keeps reading that array unchanged.
            CachedDestinations = arr;
        }

        /// <summary>Clears everything. Called on world destroy.</summary>
        internal static void ClearAllDestinations()
        {
            // Both maps and the cache are emptied without a rebuild, so no zone lookup happens
            // during world teardown.
            _destRadii.Clear();
            _destRefCounts.Clear();
            CachedDestinations = System.Array.Empty<DestinationEntry>();
        }

        /// <summary>
        /// Runs once when BepInEx loads the plugin. It binds every config entry before patching, so
        /// patched code never sees unset entries.
        /// </summary>
        public void Awake()
        {
            // Section and key strings are what the .cfg file stores; renaming them makes saved
            // user values fall back to the defaults.
            EnablePreloading = Config.Bind("General", "EnablePreloading", Toggle.On,
                "If on, the mod preloads portal destinations.");
            EnableFasterTeleport = Config.Bind("General", "EnableFasterTeleport", Toggle.On,
                "If on, the teleportation is faster.");
            MaxPreloadedPortals = Config.Bind("Preloading", "MaxPreloadedPortals", 2,
                new ConfigDescription(
                    "How many portal destinations can be loaded at once. The portals you are closest to and looking at win. Keeps big portal rooms from loading every destination together.",
                    new AcceptableValueRange<int>(1, 8)));
            PreloadRadius = Config.Bind("Preloading", "PreloadRadius", FarDistance,
                new ConfigDescription(
                    "How close you need to be to a portal, in metres, before its destination starts loading.",
                    new AcceptableValueRange<float>(5f, ObjectLoadRadius)));
            // The range 1 to 3 matches the radii that GetZoneRadiusForDistance can return.
            MaxZoneRadius = Config.Bind("Preloading", "MaxZoneRadius", 2,
                new ConfigDescription(
                    "Largest ring of zones loaded around a destination. 1 = 3x3 zones, 2 = 5x5, 3 = 7x7.",
                    new AcceptableValueRange<int>(1, 3)));

            EnablePreview = Config.Bind("Preview", "EnablePreview", Toggle.On,
                "If on, portals show a live view of their destination.");
            PreviewDistance = Config.Bind("Preview", "PreviewDistance", 12f,
                new ConfigDescription(
                    "How close you need to be to a portal, in metres, to see through it.",
                    new AcceptableValueRange<float>(3f, ObjectLoadRadius)));
            MaxVisiblePreviews = Config.Bind("Preview", "MaxVisiblePreviews", 4,
                new ConfigDescription(
                    "Most portals showing a view at the same time. The nearest ones win.",
                    new AcceptableValueRange<int>(1, 16)));
            ExtraRendersPerFrame = Config.Bind("Preview", "ExtraRendersPerFrame", 1,
                new ConfigDescription(
                    "The nearest portal updates every frame. This many of the others update per frame on top of that, taking turns.",
                    new AcceptableValueRange<int>(0, 8)));
            IdleRefreshRate = Config.Bind("Preview", "IdleRefreshRate", 20,
                new ConfigDescription(
                    "Updates per second while your view of a portal isn't moving, for creatures, fire and water on the far side. 0 = only update when you move.",
                    new AcceptableValueRange<int>(0, 144)));
            // The file key is MaxResolution while the field is PreviewMaxResolution; the key is
            // what persists.
            PreviewMaxResolution = Config.Bind("Preview", "MaxResolution", 1536,
                new ConfigDescription(
                    "Largest texture a portal view renders at, in pixels. Views are sized to how big the portal is on your screen, this caps it.",
                    new AcceptableValueRange<int>(256, 4096)));
            PreviewResolutionScale = Config.Bind("Preview", "ResolutionScale", 1f,
                new ConfigDescription(
                    "View resolution relative to the portal's size on your screen. 1 = pixel for pixel. Above 1 renders extra detail and shrinks it down (supersampling), which gets rid of grain and jagged edges at a cost. 1.5 is a good sharp setting.",
                    new AcceptableValueRange<float>(0.25f, 2f)));
            // A value of 0 turns the adaptive behaviour off, as the description states.
            AdaptiveTargetFps = Config.Bind("Preview", "AdaptiveTargetFPS", 50,
                new ConfigDescription(
                    "While views are showing and the game runs below this frame rate, views lower their resolution (down to 40%) and update less, then sharpen back up once it recovers. 0 = off, always full quality.",
                    new AcceptableValueRange<int>(0, 240)));
            SmoothFiltering = Config.Bind("Preview", "SmoothFiltering", Toggle.On,
                "If on, views are filtered like a normal game texture (mipmaps, trilinear, anisotropic). Smoother, and needed for ResolutionScale above 1 to look its best.");
            DrawDistance = Config.Bind("Preview", "DrawDistance", 400f,
                new ConfigDescription(
                    "How far the view draws on the far side, in metres.",
                    new AcceptableValueRange<float>(50f, 2000f)));
            PreviewShadowDistance = Config.Bind("Preview", "ShadowDistance", ObjectLoadRadius,
                new ConfigDescription(
                    "How far past the portal the view draws shadows, in metres. Shadows are the most expensive part of a view. 0 turns them off.",
                    new AcceptableValueRange<float>(0f, 150f)));
            PreviewGrass = Config.Bind("Preview", "Grass", Toggle.On,
                "If on, grass is grown around the far side of the nearest portal view. The game normally only grows it around you.");
            HideVanillaSwirl = Config.Bind("Preview", "HideVanillaSwirl", Toggle.On,
                "If on, the dark swirl and blue flames of the vanilla portal effect are hidden while a view is showing. The sparks, runes, glow and sound stay.");
            PreviewStyle = Config.Bind("Preview", "Style", ViewStyle.Clear,
                "How the view looks. Clear = the plain live render. Wavy = ripples rolling across it like water. CrystalBall = the middle magnified like a glass orb, with a dark glassy rim. Ethereal = a slow warm-air drift with a misty blue edge. Shield = a rippling force field bubble over it, using the game's own ForceField material.");
            Reveal = Config.Bind("Preview", "Reveal", RevealStyle.Iris,
                "How a view opens when you walk up to a portal. Fade = fades in. Iris = opens from the middle out. Spiral = opens from the middle with a swirling edge.");
            ViewEffectStrength = Config.Bind("Preview", "StyleStrength", 1f,
                new ConfigDescription(
                    "How strongly the style bends the view. 1 = default.",
                    new AcceptableValueRange<float>(0f, 3f)));
            // The handler is attached after Bind, so it fires only on later changes, not for the
            // value loaded from the file.
            ViewEffectStrength.SettingChanged += (_, _) => PortalPreview.ApplyLensStrength();
            PreviewDestinationWeather = Config.Bind("Preview", "DestinationWeather", Toggle.On,
                "If on, views are lit with the weather, fog and light of the destination's biome instead of yours.");

            ProjectilesThroughPortals = Config.Bind("Traversal", "Projectiles", Toggle.On,
                "If on, arrows, bolts, spears and spells fly through a portal whose destination is loaded and come out the other side with the same speed and direction. Synced from the server.");
            // After registration, ConfigSync manages this entry, so the value in effect follows
            // the server's copy.
            ConfigSync.AddConfigEntry(ProjectilesThroughPortals);
            ItemsThroughPortals = Config.Bind("Traversal", "Items", Toggle.On,
                "If on, dropped or thrown items that go into a portal whose destination is loaded come out the other side still moving. Items the portal would not let you carry (ore and the like) just fall through the frame like normal. Synced from the server.");
            ConfigSync.AddConfigEntry(ItemsThroughPortals);
            CreaturesThroughPortals = Config.Bind("Traversal", "Creatures", CreatureTraversal.NotHostile,
                "Which creatures walk through a portal whose destination is loaded. Off = none. Tames = only tamed ones. NotHostile = tames, wild animals like deer, and anything that won't attack you (Dvergr). All = everything, monsters included. Bosses and anything being ridden never go through. Synced from the server.");
            ConfigSync.AddConfigEntry(CreaturesThroughPortals);
            DestinationSpawning = Config.Bind("Traversal", "SpawnAtDestination", Toggle.On,
                "If on, creatures spawn around a portal's loaded destination as if you were standing at it, so there is something alive on the other side. Off = the far side only has what was already there. Synced from the server.");
            ConfigSync.AddConfigEntry(DestinationSpawning);

            TargetPortalMapPreview = Config.Bind("TargetPortal", "MapPreview", Toggle.On,
                "Only matters with TargetPortal installed. If on, resting the mouse on a portal on the destination map loads it and shows a live view of it next to the cursor, and the jump is near instant once it has loaded. Portals always remember where you last went from them and show that view.");

            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // PatchAll applies every HarmonyPatch-attributed class in this assembly, including the
            // nested patch classes below.
            _harmony.PatchAll(assembly);
        }

        /// <summary>
        /// Counts down in Update; it starts at 0, so the first frame ticks straight away.
        /// </summary>
        private float _preloadTimer;

        /// <summary>
        /// Runs on the physics step, so item and creature traversal step at the fixed timestep
        /// rather than the frame rate.
        /// </summary>
        private void FixedUpdate()
        {
            PortalItems.FixedUpdate();
            PortalCreatures.FixedUpdate();
        }

        private void Update()
        {
            // Check for new destinations every 0.2 seconds instead of every frame
            _preloadTimer -= Time.deltaTime;
            // The timer is reset to 0.2 rather than incremented, so a long frame still yields just
            // one tick and any overshoot is dropped.
            if (_preloadTimer > 0f) return;
            _preloadTimer = 0.2f;

            PreloadScheduler.Tick();
        }

        /// <summary>
        /// Order goes from most to least restrictive; the description of the Creatures setting
        /// explains each value.
        /// </summary>
        public enum CreatureTraversal
        {
            Off, Tames, NotHostile, All
        }

        public enum RevealStyle
        {
            Fade, Iris, Spiral
        }

        /// <summary>
        /// Off is 0, so default(Toggle) reads as Off.
        /// </summary>
        public enum Toggle
        {
            On = 1,
            Off = 0
        }

        public enum ViewStyle
        {
            Clear, Wavy, CrystalBall, Ethereal, Shield
        }

        /// <summary>
        /// A field initialiser runs when the component is constructed, so the instance exists
        /// before Awake calls PatchAll.
        /// </summary>
        private readonly Harmony _harmony = new(ModGUID);

        /// <summary>
        ///     Starts preloading terrain chunks around a portal destination.
        /// </summary>
        /// <remarks>
        ///     Only runs when <see cref="EnablePreloading"/> is On.
        /// </remarks>
        public static void PreloadPortalDestination(Vector3 destinationPos)
        {
            // This returns before touching ProtectedZones, so turning preloading off leaves
            // earlier protected zones in place.
            if (EnablePreloading.Value == Toggle.Off)
            {
                PortalPreloadLogger.LogDebug("Preloading disabled by config.");
                return;
            }

            PortalPreloadLogger.LogInfo($"Preloading destination at {destinationPos}");
            var centerZone = ZoneSystem.GetZone(destinationPos);
            // A fixed ring of 5, independent of MaxZoneRadius, protects (2·5+1)² = 121 zones. For
            // a centre zone (10,-3), x runs 5..15 and y runs -8..2.
            int generateRadius = 5; // Generates a 11x11 grid of zones around the destination

            for (int dx = -generateRadius; dx <= generateRadius; dx++)
            {
                for (int dz = -generateRadius; dz <= generateRadius; dz++)
                {
                    var zone = new Vector2s(centerZone.x + dx, centerZone.y + dz);
                    // ProtectedZones is a set, so overlapping preloads add each zone once and keep
                    // no per-portal count.
                    ProtectedZones.Add(zone);
                }
            }
        }

        /// <summary>
        ///     When a portal's tag is set, preload its destination.
        /// </summary>
        [HarmonyPatch(typeof(TeleportWorld), "RPC_SetTag")]
        public static class TeleportWorld_RPC_SetTag_Patch
        {
            private static void Postfix(TeleportWorld __instance)
            {
                // The coroutine runs on the portal's own MonoBehaviour, so it stops if that portal
                // object is destroyed first.
                __instance.StartCoroutine(DelayedPreload(__instance));
            }

            private static IEnumerator DelayedPreload(TeleportWorld portal)
            {
                // Each yield null waits one frame, giving roughly 100 frames before the connection
                // is read.
                for (var i = 0; i < 100; i++)
                    yield return null; // Wait a while to give ZDO data a bit more time to get going

                // Both checks must pass; a portal with a tag but no found partner preloads
                // nothing.
                if (portal.HaveTarget() && portal.TargetFound())
                {
                    // Look up the remote portal's position directly from the ZDO
                    var nview = portal.m_nview;
                    if (nview == null) yield break;
                    var zdo = nview.GetZDO();
                    if (zdo == null) yield break;

                    // ZDOID.None means no portal connection is stored, and in that case nothing is
                    // preloaded.
                    var targetID = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                    if (targetID != ZDOID.None)
                    {
                        // Returns null when the partner's ZDO is not known locally, which also
                        // ends the preload silently.
                        var targetZDO = ZDOMan.instance.GetZDO(targetID);
                        if (targetZDO != null)
                        {
                            var targetPos = targetZDO.GetPosition();
                            PortalPreloadPlugin.PortalPreloadLogger.LogInfo($"RPC_SetTag patch: remote portal at {targetPos} found. Preloading...");
                            PreloadPortalDestination(targetPos);
                        }
                    }
                }
            }
        }

        /// <summary>
        ///     Adds a preview component to every world portal. Placement ghosts are skipped.
        /// </summary>
        [HarmonyPatch(typeof(TeleportWorld), "Awake")]
        public static class TeleportWorld_Awake_Patch
        {
            private static void Postfix(TeleportWorld __instance)
            {
                // Ghosts are the translucent building previews; giving them a PortalPreview would
                // render views for objects that are not real portals.
                if (Player.IsPlacementGhost(__instance.gameObject))
                    return;

                // The existence check keeps a repeated Awake from stacking a second preview on the
                // same object.
                if (__instance.GetComponent<PortalPreview>() == null)
                {
                    __instance.gameObject.AddComponent<PortalPreview>();
                    PortalPreloadPlugin.PortalPreloadLogger.LogInfo("Added PortalPreview component to TeleportWorld.");
                }
            }
        }

        /// <summary>
        ///     Registers RPC handlers after the game Start is complete.
        /// </summary>
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static class RegisterRPCGameStartPatch
        {
            private static void Postfix(Game __instance)
            {
                // The RPC name must match the one senders use. Registering after Game.Start
                // ensures ZRoutedRpc.instance exists.
                ZRoutedRpc.instance.Register<ZPackage>("PortalPreload_Destinations",
                    new System.Action<long, ZPackage>(ServerDestinationSync.RPC_Destinations));
            }
        }

        /// <summary>
        ///     Resets all static state when the world is unloaded (returning to main menu etc.).
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnDestroy))]
        private static class ZNetSceneOnDestroyCleanupPatch
        {
            private static void Postfix()
            {
                // Clear the refcount-based destination registry
                ClearAllDestinations();
                // These clears touch only static state, so each world starts with no protected
                // zones, views, schedules or synced destinations.
                ProtectedZones.Clear();
                IsPlayerTeleporting = false;
                PortalViews.Clear();
                PreloadScheduler.Clear();
                ServerDestinationSync.Clear();
                FasterTeleporting.Reset();
                PortalItems.Clear();
                PortalCreatures.Clear();
                TargetPortalCompat.Clear();
                PortalPreloadLogger.LogDebug("World unloading - cleared all static state");
            }
        }

        /// <summary>
        ///     Flags that the local player has started a teleport.
        ///     Only applies to the playing player's own teleports.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
        private static class PlayerTeleportToPatch
        {
            /// <summary>
            /// __result is TeleportTo's return value, so refused teleports leave the flag unset.
            /// </summary>
            private static void Postfix(Player __instance, bool __result)
            {
                // Only flag if the teleport actually happened and it's the local player
                if (__result && __instance == Player.m_localPlayer)
                {
                    // PlayerUpdateTeleportPatch watches this flag to detect the end of the
                    // teleport; it is cleared there or on world unload.
                    IsPlayerTeleporting = true;
                    PortalPreloadLogger.LogDebug("Player started teleporting - protecting zones");
                }
            }
        }

        /// <summary>
        ///     When teleportation completes, keep a temporary wider safety ring around the
        ///     landing zone with a reference-counted destination (automatically cleans up).
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.UpdateTeleport))]
        private static class PlayerUpdateTeleportPatch
        {
            /// <summary>
            /// UpdateTeleport runs every frame, so this postfix acts only on the first frame after
            /// the local player's own flagged teleport ends.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer)
                    return;

                if (!IsPlayerTeleporting)
                    return;

                // While the game still reports the teleport in progress, the flag stays set and
                // the next frame checks again.
                if (__instance.IsTeleporting())
                    return;

                // The flag is cleared before the work below, so the landing ring and safety
                // destination are added once per teleport.
                IsPlayerTeleporting = false;
                PortalPreloadLogger.LogDebug("Player finished teleporting");

                // Ensure the landing zone and surroundings are protected
                Vector3 landingPos = __instance.transform.position;
                Vector2s landingZone = ZoneSystem.GetZone(landingPos);

                // This 5x5 ring is narrower than the 7x7 destination added next; the registry
                // radius and ProtectedZones are separate mechanisms.
                for (int dx = -2; dx <= 2; dx++)
                    for (int dz = -2; dz <= 2; dz++)
                        ProtectedZones.Add(new Vector2s(landingZone.x + dx, landingZone.y + dz));

                // Register a safety destination contribution at the landing position
                // with a large zone radius (7x7).
                AddDestination(landingPos, 3);

                // Automatic cleanup
                __instance.StartCoroutine(DelayedZoneCleanup(landingPos, landingZone));
            }

            /// <summary>
            /// Runs on the player object. After 5 seconds it drops one reference from the landing
            /// destination, and any other source at the same exact position keeps it alive.
            /// </summary>
            private static IEnumerator DelayedZoneCleanup(Vector3 landingPos, Vector2s landingZone)
            {
                yield return new WaitForSeconds(5f);

                // Release the reference-counted destination
                RemoveDestination(landingPos);

                // Clean up protected zones if player moved away
                if (Player.m_localPlayer != null)
                {
                    // Distance is measured per axis in zones, so a zone is released when either
                    // its x or its y differs by more than 3.
                    var playerZone = ZoneSystem.GetZone(Player.m_localPlayer.transform.position);
                    for (int dx = -2; dx <= 2; dx++)
                    {
                        for (int dz = -2; dz <= 2; dz++)
                        {
                            // Example: landing zone (0,0) with the player now at (4,0). Columns
                            // x=-2..0 are 4 to 6 away and are removed (15 zones); columns x=1 and
                            // 2 are 3 and 2 away and are kept (10 zones).
                            var z = new Vector2s(landingZone.x + dx, landingZone.y + dz);
                            // Only release if player is more than 3 zones away
                            if (Mathf.Abs(playerZone.x - z.x) > 3 || Mathf.Abs(playerZone.y - z.y) > 3)
                                ProtectedZones.Remove(z);
                        }
                    }
                }

                // If the local player is gone, no zones are released and they remain until the
                // world unload clears the set.
                PortalPreloadLogger.LogDebug("Cleaned up post-teleport zone protection");
            }
        }
    }

    /// <summary>
    /// These helpers read a Toggle config value as a bool, as in EnablePreview.Value.IsOn().
    /// </summary>
    public static class ToggleExtensions
    {
        /// <summary>
        /// True only for On; because the enum is compared by value, any undefined number counts as
        /// neither on nor off.
        /// </summary>
        public static bool IsOn(this PortalPreloadPlugin.Toggle toggle) =>
            toggle == PortalPreloadPlugin.Toggle.On;

        public static bool IsOff(this PortalPreloadPlugin.Toggle toggle) =>
            toggle == PortalPreloadPlugin.Toggle.Off;
    }
}
