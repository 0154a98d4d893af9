/*
 * Tests the portal preload plugin on a running host. Zones around a linked portal's far side are
 * loaded and kept live, and the server streams them to clients and hands them over. The preview
 * camera renders the far side onto the near portal, and items, projectiles and creatures either
 * pass through or are refused. Tests reach private plugin state by reflection on type and field
 * names and change config with With, which always restores the old value. They advance the game
 * with FrameLoop steps and GameHost commands, and most assertions are measured from the spawn
 * position and look direction the constructor sets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace PortalPreload.Tests
{
    public class PortalPreloadTests
    {
        /// <summary>
        /// Compares float pairs to within 0.001 each. The constant hash code leaves every decision
        /// to Equals.
        /// </summary>
        private class Near2 : IEqualityComparer<(float, float)>
        {
            public bool Equals((float, float) a, (float, float) b) => Mathf.Abs(a.Item1 - b.Item1) < 1e-3f && Mathf.Abs(a.Item2 - b.Item2) < 1e-3f;
            public int GetHashCode((float, float) o) => 0;
        }

        /// <summary>
        /// Broad enough to read the plugin's private static fields.
        /// </summary>
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        private static Player P => Player.m_localPlayer;
        private static readonly Vector3 Near = PortalWorld.NearPortal, Far = PortalWorld.FarPortal;
        /// <summary>
        /// The far portal's zone; Loaded counts zone offsets from it.
        /// </summary>
        private static readonly Vector2s FarZone = ZoneSystem.GetZone(PortalWorld.FarPortal);

        // Each test starts at the spawn, facing the near portal, with its far side preloaded.
        public PortalPreloadTests()
        {
            TestHost.Ensure();
            GameHost.Run("goto 0 0");
            P.SetLookDir(Vector3.forward, 0f);
            // Two seconds let preloading and the preview settle before a test reads them.
            FrameLoop.Run(2f);
        }

        private static object Field(string type, string name, object target = null) =>
            typeof(PortalPreloadPlugin).Assembly.GetType("PortalPreload." + type).GetField(name, All).GetValue(target);
        private static IList Destinations => (IList)Field("PortalPreloadPlugin", "CachedDestinations");
        private static HashSet<Vector2s> Protected => (HashSet<Vector2s>)Field("PortalPreloadPlugin", "ProtectedZones");
        /// <summary>
        /// Reads a live config entry of the running plugin by section and key.
        /// </summary>
        private static ConfigEntryBase Cfg(string section, string key) => Chainloader.PluginInfos["Renberex.PortalPreload"].Instance.Config[section, key];
        private static bool Loaded(int dx, int dy) => ZoneSystem.instance.IsZoneLoaded(new Vector2s(FarZone.x + dx, FarZone.y + dy));
        /// <summary>
        /// Single throws unless exactly one portal sits at exactly that position.
        /// </summary>
        private static ZDO PortalAt(Vector3 pos) => ZDOMan.instance.GetPortals().Values.SelectMany(l => l).Single(z => z.GetPosition() == pos);
        /// <summary>
        /// The first component within half a metre, or null.
        /// </summary>
        private static T At<T>(Vector3 pos) where T : Component => Object.FindObjectsOfType<T>().FirstOrDefault(c => Vector3.Distance(c.transform.position, pos) < 0.5f);
        private static PortalPreview Preview(Vector3 pos) => At<PortalPreview>(pos);
        /// <summary>
        /// Includes inactive children, so a hidden plane is still found.
        /// </summary>
        private static MeshRenderer Plane(Vector3 pos) => Preview(pos).GetComponentsInChildren<MeshRenderer>(true).Single(r => r.name == "PortalPreviewPlane");

        private static void With(string section, string key, object value, Action body)
        {
            var entry = Cfg(section, key);
            // The finally restores the old value even when an assertion in body fails.
            var old = entry.BoxedValue;
            entry.BoxedValue = value;
            try { body(); }
            finally { entry.BoxedValue = old; }
        }

        private static float Land()
        {
            float t = 0f;
            // Steps frames while the player is teleporting, up to about 12 s, and returns the time
            // spent; 0 when no teleport is running.
            for (; P.IsTeleporting() && t < 12f; t += FrameLoop.FrameSeconds) FrameLoop.Step();
            return t;
        }

        // ---- one test a job ----

        [Fact]
        public void Destinations_TheFarSideOfANearPortalIsPreloadedAndLeavingStopsIt()
        {
            // 8 m from the portal: ring 2 (MaxZoneRadius 2), the far portal and its trees are there.
            Assert.True(Loaded(0, 0) && Loaded(2, -2) && Loaded(-2, 2));
            // Ring 3 lies outside the radius.
            Assert.False(Loaded(3, 0));
            // Six network objects within 40 m of the far portal have live instances.
            Assert.Equal(6, ZNetScene.instance.m_instances.Keys.Count(z => Vector3.Distance(z.GetPosition(), Far) < 40f));
            GameHost.Run("goto 0 -30");
            FrameLoop.Run(0.5f);
            // Moving 30 m away drops the destination and unloads the far zone.
            Assert.Empty(Destinations);
            Assert.False(Loaded(0, 0));
        }

        [Fact]
        public void ServerStreaming_AClientsDestinationsAreSyncedKeptAndForgottenWhenItLeaves()
        {
            // As a client: the destinations go to the server.
            var server = ZNet.instance.AddPeer("Steam_9", "Server");
            // Acting as a client of a server peer, so the plugin sends its destinations instead of
            // serving them.
            server.m_server = true;
            ZNet.instance.m_isServer = false;
            try
            {
                // Off for 0.3 s, then on for 0.3 s. The first package sent holds 0 destinations;
                // the second holds one entry, the far position between two ints of 1.
                With("General", "EnablePreloading", PortalPreloadPlugin.Toggle.Off, () => FrameLoop.Run(0.3f));
                FrameLoop.Run(0.3f);
            }
            finally
            {
                ZNet.instance.m_isServer = true;
                ZNet.instance.Disconnect(server);
            }
            var sent = server.m_received.Where(r => r.Key == "PortalPreload_Destinations").Select(r => r.Value.ReadPackage()).ToList();
            Assert.Equal(0, sent[0].ReadInt());
            Assert.Equal((1, Far, 1), (sent[1].ReadInt(), sent[1].ReadVector3(), sent[1].ReadInt()));

            // As the server, not preloading itself: a client far from the portal asks for it.
            var client = ZNet.instance.AddPeer("Steam_2", "Friend");
            // The client's reference point is far from the far portal, so only its request can
            // bring those objects to it.
            client.m_refPos = new Vector3(300f, 32f, 100f);
            try
            {
                With("General", "EnablePreloading", PortalPreloadPlugin.Toggle.Off, () =>
                {
                    var synced = ZDOMan.instance.GetPeer(client.m_uid);
                    FrameLoop.Run(0.3f);
                    Assert.DoesNotContain(PortalAt(Far).m_uid, synced.m_zdos.Keys);
                    var pkg = new ZPackage();
                    pkg.Write(1);
                    pkg.Write(Far);
                    pkg.Write(1);
                    // Feeds a package in the layout read back above through the routed RPC, as if
                    // the client had sent it.
                    ZRoutedRpc.instance.Receive(client.m_uid, "PortalPreload_Destinations", pkg);
                    FrameLoop.Step();
                    Assert.Contains(PortalAt(Far).m_uid, synced.m_zdos.Keys);
                    // A tree moving within the square stays with the client; one leaving it is dropped.
                    var objects = new List<ZDO>();
                    ZDOMan.instance.FindObjects(FarZone, objects, null);
                    var tree = objects.First(z => z.GetPrefab() == "Oak1".GetStableHashCode());
                    var at = tree.GetPosition();
                    // A tree moved 64 m stays in the client's set; moved 256 m it is marked
                    // invalid for the client; then it is put back.
                    tree.SetPosition(at + new Vector3(64f, 0f, 0f));
                    Assert.Contains(tree.m_uid, synced.m_zdos.Keys);
                    tree.SetPosition(at + new Vector3(256f, 0f, 0f));
                    Assert.Contains(tree.m_uid, synced.m_invalidSector);
                    tree.SetPosition(at);
                });
            }
            finally { ZNet.instance.Disconnect(client); }
            // Disconnecting removes the client from the sync's peer table.
            Assert.Empty((IDictionary)Field("ServerDestinationSync", "_peers"));
        }

        [Fact]
        public void KeepingZonesLive_DestinationObjectsCountAsActiveAndAreCreated()
        {
            var far = PortalAt(Far);
            // A point 100 m beyond the far portal counts as active for the player standing at the
            // spawn.
            Assert.True(ZNetScene.instance.InActiveArea(Far + new Vector3(100f, 0f, 100f), P.transform.position));
            Assert.False(ZNetScene.instance.OutsideActiveArea(Far, ZoneSystem.GetZone(P.transform.position)));
            // The far portal's object is instantiated and has a preview.
            Assert.True(ZNetScene.instance.m_instances.ContainsKey(far));
            Assert.NotNull(Preview(Far));
        }

        [Fact]
        public void KeepingZonesLive_AnObjectInACornerZoneStaysUntilTheDestinationIsReleased()
        {
            // Zone (11, -4): a corner of the radius-2 square around the far portal's zone (9, -6), 214 m away.
            var oak = ZDOMan.instance.CreateNewZDO(new Vector3(730f, 32f, -230f), "Oak1".GetStableHashCode());
            // Marked Solid, then one step creates its instance; GetValueOrDefault gives null if
            // none was made.
            oak.Type = ZDO.ObjectType.Solid;
            FrameLoop.Step();
            var tree = ZNetScene.instance.m_instances.GetValueOrDefault(oak);
            FrameLoop.Run(0.5f);
            // Unity's bool conversion is true while the tree lives and false once moving off
            // releases the destination and destroys it.
            Assert.True(tree);
            GameHost.Run("goto 0 -30");
            FrameLoop.Run(0.5f);
            Assert.False(tree);
            // The ZDO is removed so later tests see the world unchanged.
            ZDOMan.instance.DestroyZDO(oak);
        }

        [Fact]
        public void Ownership_AClientsDestinationObjectsGoToIt()
        {
            var client = ZNet.instance.AddPeer("Steam_3", "Friend");
            client.m_refPos = new Vector3(300f, 32f, 100f);
            try
            {
                With("General", "EnablePreloading", PortalPreloadPlugin.Toggle.Off, () =>
                {
                    FrameLoop.Run(0.3f);
                    var pkg = new ZPackage();
                    pkg.Write(1);
                    pkg.Write(Far);
                    pkg.Write(1);
                    ZRoutedRpc.instance.Receive(client.m_uid, "PortalPreload_Destinations", pkg);
                    FrameLoop.Run(2.1f);
                    // After 2.1 s the requesting client owns the far portal, and that spot counts
                    // as the client's active area.
                    Assert.Equal(client.m_uid, PortalAt(Far).GetOwner());
                    Assert.True(ZDOMan.instance.IsInPeerActiveArea(Far, client.m_uid));
                });
            }
            finally { ZNet.instance.Disconnect(client); }
        }

        [Fact]
        public void Spawning_AnEmptyDestinationZoneSpawnsAroundThePortal()
        {
            Func<Character> deer = () => Character.GetAllCharacters().FirstOrDefault(c => c.m_name == "Deer" && Utils.DistanceXZ(c.transform.position, Far) < 100f);
            // Steps at most 500 frames until a deer appears within 100 m of the far portal; it is
            // expected 40 to 80 m out.
            for (int i = 0; i < 500 && !deer(); i++) FrameLoop.Step();
            Assert.InRange(Utils.DistanceXZ(deer().transform.position, Far), 40f, 80f);
        }

        [Fact]
        public void TagSet_SettingTheTagOfALinkedPortalProtectsTheFarZones()
        {
            // The set is static plugin state shared between tests, so it is cleared before and
            // after.
            Protected.Clear();
            GameHost.Run("tag home");
            FrameLoop.Run(2.1f);
            // 121 zones form an 11 by 11 square, radius 5 around the far zone, and (+5, −5) is one
            // of its corners.
            Assert.Equal(121, Protected.Count);
            Assert.Contains(new Vector2s(FarZone.x + 5, FarZone.y - 5), Protected);
            Protected.Clear();
        }

        [Fact]
        public void FasterTeleport_APreloadedDestinationIsReachedAtOnceAndItsLandingKeptFor5s()
        {
            // One metre east of and above the far portal, facing +x.
            var exit = Far + Vector3.right + Vector3.up;
            Assert.True(P.TeleportTo(exit, Quaternion.Euler(0f, 90f, 0f), true));
            // Landing takes 0.02 s to three decimals and puts the player exactly at the exit.
            Assert.Equal(0.02f, Land(), 3);
            Assert.True(Vector3.Distance(exit, P.transform.position) < 0.01f);
            // The landing is kept as a destination of zone radius 3. After 5.1 s only one
            // destination is left.
            Assert.Contains(Destinations.Cast<object>(), d => (int)d.GetType().GetField("ZoneRadius").GetValue(d) == 3);
            FrameLoop.Run(5.1f);
            Assert.Single(Destinations);
        }

        [Fact]
        public void Preview_TheNearPortalShowsItsFarSide()
        {
            var plane = Plane(Near);
            var rt = (RenderTexture)plane.sharedMaterial.mainTexture;
            Assert.True(plane.enabled);
            // At default settings the texture is 384 square, and the portal's black fill is hidden
            // while the view shows.
            Assert.Equal((384, 384), (rt.width, rt.height));
            Assert.False(Preview(Near).GetComponentsInChildren<Renderer>(true).Single(r => r.name == "Black_suck").enabled);
            var cam = GameObject.Find("PortalPreviewCamera").GetComponent<Camera>();
            // The preview camera renders into the same texture the plane shows.
            Assert.Same(rt, cam.targetTexture);
            // The view's eye stands as far before the far portal as the player's before the near one.
            Assert.Equal(Vector3.Distance(Camera.main.transform.position, plane.transform.position),
                Vector3.Distance(cam.transform.position, Plane(Far).transform.position), 3);
        }

        [Fact]
        public void Traversal_AThrownItemComesOutOfTheFarPortalTurned()
        {
            GameHost.Run("goto 0 5");
            // Dropping 8 Wood 5 m in front throws it through the near portal; it must come out
            // within 10 m of the far one.
            var output = GameHost.Run("drop Wood 8").Single();
            var wood = Object.FindObjectsOfType<ItemDrop>().Single(i => i.name == "Wood(Clone)");
            Assert.True(Utils.DistanceXZ(wood.transform.position, Far) < 10f, output);
            var v = wood.GetComponent<Rigidbody>().linearVelocity;
            // The velocity is 8 along x and 0 along z, each to within 0.001; y is not compared.
            Assert.Equal((8f, 0f), (v.x, v.z), new Near2());
            // Destroyed so later item lookups find only their own drop.
            ZNetScene.instance.Destroy(wood.gameObject);
        }

        [Fact]
        public void TargetPortal_ThePortalRemembersWhereThePlayerWentAndItsMapCardShowsTheHoveredPin()
        {
            var far = PortalAt(Far);
            try
            {
                // The two portals get different tags, so the trip and later preloading rest on the
                // target the plugin remembers.
                GameHost.Run("tag near");
                far.Set(ZDOVars.s_tag, "far");
                FrameLoop.Run(1.1f);
                // Walking into the near portal opens the target map instead of teleporting.
                GameHost.Run("walk 3");
                Assert.True(global::TargetPortal.Map.Teleporting);
                // Hovering the far pin at map point (600, −400) shows its card.
                Assert.Contains(GameHost.Run("hover 600 -400"), l => l.StartsWith("card 'far' showing a "));
                GameHost.Run("click");
                Assert.True(Utils.DistanceXZ(P.transform.position, Far) < 2f);
                var key = "PortalPreload Targets " + ZNet.instance.GetWorldUID();
                // The player's custom data, keyed by world id, holds two ';'-separated parts after
                // the trip.
                Assert.Equal(2, P.m_customData[key].Split(';').Length);
                GameHost.Run("goto 0 0");
                P.SetLookDir(Vector3.forward, 0f);
                // Back at the spawn and facing the near portal, the remembered far side is loaded
                // again within 5.5 s.
                FrameLoop.Run(5.5f);
                Assert.True(Loaded(0, 0));
                // The world loaded again keeps its portals' ids, so the remembered destination is still preloaded.
                GameHost.Run("logout");
                GameHost.Run("login");
                FrameLoop.Run(3f);
                Assert.True(Loaded(0, 0));
                // A private portal of someone else is not previewed.
                far.Set("TargetPortal PortalMode", 1);
                far.Set("TargetPortal PortalOwnerId", "123");
                // In private mode with another owner's id, the far side is no longer loaded after
                // 1.5 s.
                FrameLoop.Run(1.5f);
                Assert.False(Loaded(0, 0));
            }
            finally
            {
                // Restores public mode, the shared "home" tag on both portals, and the link the
                // other tests rely on.
                far.Set("TargetPortal PortalMode", 0);
                far.Set(ZDOVars.s_tag, "home");
                GameHost.Run("tag home");
                Game.ConnectPortals();
            }
        }

        [Fact]
        public void TargetPortal_WithoutItAPortalTeleportsAtOnce()
        {
            // Runs a second host without TargetPortal and feeds it a walk; the portal then
            // teleports at once, in 0.02 s.
            string output = TestHost.RunHost("walk 3\n", "--without", "TargetPortal");
            Assert.DoesNotContain("TargetPortal found", output);
            Assert.Contains("walked into a portal: teleported to (601, 33, -400) in 0.02 s", output);
        }

        [Fact]
        public void LeavingTheWorld_ClearsAllState()
        {
            GameHost.Run("tag home");
            FrameLoop.Run(2.1f);
            GameHost.Run("logout");
            // One step after logout every kind of plugin state is gone: destinations, protected
            // zones, the preview camera and all live previews.
            FrameLoop.Step();
            Assert.Empty(Destinations);
            Assert.Empty(Protected);
            Assert.Null(GameObject.Find("PortalPreviewCamera"));
            Assert.DoesNotContain(Object.FindObjectsOfType<PortalPreview>(), p => p);
            // Logs back in so the next test starts inside the world.
            GameHost.Run("login");
        }

        // ---- the rules the jobs rest on ----

        [Fact]
        public void Destinations_TheBestRankedPortalsWinAndLookingMatters()
        {
            // A second linked pair tagged "side": its near portal is 10 m left of the spawn, its
            // far one at (300, −700).
            var pair = new[] { ZDOMan.instance.CreateNewZDO(new Vector3(-10f, 32f, 0f), "portal_wood".GetStableHashCode()), ZDOMan.instance.CreateNewZDO(new Vector3(300f, 32f, -700f), "portal_wood".GetStableHashCode()) };
            foreach (var z in pair) { z.Type = ZDO.ObjectType.Solid; z.Set(ZDOVars.s_tag, "side"); }
            Game.ConnectPortals();
            try
            {
                // With room for one portal, the one looked at wins. Facing forward keeps the
                // original far side, and turning left for 4 s switches to the side pair's.
                With("Preloading", "MaxPreloadedPortals", 1, () =>
                {
                    FrameLoop.Run(1f);
                    Assert.True(Loaded(0, 0));
                    Assert.False(ZoneSystem.instance.IsZoneLoaded(new Vector3(300f, 32f, -700f)));
                    P.SetLookDir(Vector3.left, 0f);
                    FrameLoop.Run(4f);
                    Assert.False(Loaded(0, 0));
                    Assert.True(ZoneSystem.instance.IsZoneLoaded(new Vector3(300f, 32f, -700f)));
                });
                // Turning preloading off empties the destinations within 0.3 s.
                With("General", "EnablePreloading", PortalPreloadPlugin.Toggle.Off, () =>
                {
                    FrameLoop.Run(0.3f);
                    Assert.Empty(Destinations);
                });
            }
            finally { foreach (var z in pair) if (ZNetScene.instance.m_instances.TryGetValue(z, out var v)) ZNetScene.instance.Destroy(v.gameObject); else ZDOMan.instance.DestroyZDO(z); }
        }

        [Fact]
        public void Traversal_ProjectilesAndTamesGoThroughRefusedItemsAndHostileCreaturesDoNot()
        {
            GameHost.Run("goto 0 4");
            var shot = GameHost.Run("shoot 40").Single();
            // The last projectile ends up within 20 m of the far portal.
            Assert.True(Utils.DistanceXZ(Object.FindObjectsOfType<Projectile>().Last().transform.position, Far) < 20f, shot);
            GameHost.Run("drop Copper 8");
            var copper = Object.FindObjectsOfType<ItemDrop>().Single(i => i.name == "Copper(Clone)");
            // The refused copper stays within 10 m of the near portal, with z beyond the near
            // portal's.
            Assert.True(copper.transform.position.z > Near.z && Utils.DistanceXZ(copper.transform.position, Near) < 10f);
            ZNetScene.instance.Destroy(copper.gameObject);

            // A tame following the player behind the portal goes through, however long after it spawned; a wild wolf does not.
            foreach (bool tamed in new[] { true, false })
            {
                GameHost.Run("goto 0 0");
                GameHost.Run("spawn Wolf");
                var wolf = Character.GetAllCharacters().Single(c => c.m_name == "Wolf");
                try
                {
                    // Each wolf follows the player for 3 s, then the player steps 12 m forward
                    // through the portal. After 4 s only the tame one is near the far portal.
                    wolf.SetTamed(tamed);
                    wolf.GetBaseAI().m_follow = P.gameObject;
                    FrameLoop.Run(3f);
                    GameHost.Run("goto 0 12");
                    FrameLoop.Run(4f);
                    Assert.Equal(tamed, Utils.DistanceXZ(wolf.transform.position, Far) < 10f);
                    // The tame's spawn point moves to the far side: the far portal's x plus 0.45,
                    // equal when rounded to one decimal.
                    if (tamed) Assert.Equal(Far.x + 0.45f, wolf.GetBaseAI().m_spawnPoint.x, 1);
                }
                finally { ZNetScene.instance.Destroy(wolf.gameObject); }
            }
        }

        [Fact]
        public void ServerSync_TheServersTraversalValuesWinOnAClient()
        {
            var items = Cfg("Traversal", "Items");
            var server = ZNet.instance.AddPeer("Steam_8", "Server");
            server.m_server = true;
            ZNet.instance.m_isServer = false;
            try
            {
                var pkg = new ZPackage();
                // Package layout: a bool, the entry count, then section, key and value for each
                // entry.
                pkg.Write(false);
                pkg.Write(1);
                pkg.Write("Traversal");
                pkg.Write("Items");
                pkg.Write("Off");
                ZRoutedRpc.instance.Receive(server.m_uid, "Renberex.PortalPreload ConfigSync", pkg);
                Assert.Equal(PortalPreloadPlugin.Toggle.Off, items.BoxedValue);
                // A local change is overridden at once, so the server's Off still reads back.
                items.BoxedValue = PortalPreloadPlugin.Toggle.On;
                Assert.Equal(PortalPreloadPlugin.Toggle.Off, items.BoxedValue);
            }
            finally
            {
                ZNet.instance.m_isServer = true;
                ZNet.instance.Disconnect(server);
                // Restored to On once the server peer is gone.
                items.BoxedValue = PortalPreloadPlugin.Toggle.On;
            }
        }

        [Fact]
        public void Preview_SizeFollowsResolutionSettingsAndFrameRateAndIsFreedWhenHidden()
        {
            int Size() => ((RenderTexture)Plane(Near).sharedMaterial.mainTexture).width;
            // Scale 2 doubles the 384 default to 768, a maximum of 256 caps it, and a 100 fps
            // target also brings it to 256.
            With("Preview", "ResolutionScale", 2f, () => { FrameLoop.Run(0.2f); Assert.Equal(768, Size()); });
            With("Preview", "MaxResolution", 256, () => { FrameLoop.Run(0.2f); Assert.Equal(256, Size()); });
            With("Preview", "AdaptiveTargetFPS", 100, () => { FrameLoop.Run(1.5f); Assert.Equal(256, Size()); });
            // 0 turns the adaptive quality off: full size again.
            With("Preview", "AdaptiveTargetFPS", 0, () => FrameLoop.Run(0.2f));
            // 0.2 s after the adaptive target has been restored, the size is back at the full 384.
            FrameLoop.Run(0.2f);
            Assert.Equal(384, Size());
            GameHost.Run("turn");
            // Turned away for 5.2 s, the plane is hidden, its texture is freed and the black fill
            // shows again.
            FrameLoop.Run(5.2f);
            Assert.False(Plane(Near).enabled);
            Assert.Null(Plane(Near).sharedMaterial.mainTexture);
            Assert.True(Preview(Near).GetComponentsInChildren<Renderer>(true).Single(r => r.name == "Black_suck").enabled);
        }

        [Fact]
        public void Preview_StylesRevealsAndTheDestinationsGrassAndWeather()
        {
            var mesh = Plane(Near).GetComponent<MeshFilter>().sharedMesh;
            var baseUv = mesh.uv;
            // The wavy style moves the UVs, and the base UVs return one frame after it ends.
            With("Preview", "Style", PortalPreloadPlugin.ViewStyle.Wavy, () => { FrameLoop.Step(); Assert.NotEqual(baseUv, mesh.uv); });
            FrameLoop.Step();
            Assert.Equal(baseUv, mesh.uv);
            // The shield style adds a lens renderer beneath the plane.
            With("Preview", "Style", PortalPreloadPlugin.ViewStyle.Shield, () => { FrameLoop.Step(); Assert.True(Plane(Near).GetComponentsInChildren<MeshRenderer>().Any(r => r.name == "PortalPreviewLens")); });
            With("Preview", "Reveal", PortalPreloadPlugin.RevealStyle.Fade, () =>
            {
                // Turning away and back restarts the fade reveal.
                GameHost.Run("turn");
                GameHost.Run("turn");
                FrameLoop.Step();
                // Two frames shown: 4 x 0.02 each.
                Assert.Equal(0.16f, Plane(Near).sharedMaterial.color.a, 3);
            });
            // Grass patches are built around the far portal, and the environment chosen for its
            // position is Misty.
            Assert.Contains(ClutterSystem.instance.m_patches.Values, p => Utils.DistanceXZ(p.center, Far) < 10f);
            // Invoked by reflection as a static method with the far position.
            var env = typeof(PortalPreloadPlugin).Assembly.GetType("PortalPreload.DestinationEnvironment").GetMethod("For", All);
            Assert.Equal("Misty", ((EnvSetup)env.Invoke(null, new object[] { Far })).m_name);
        }
    }
}
