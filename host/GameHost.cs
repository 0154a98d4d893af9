// The loader's and the game's part: loads the plugins through the chainloader stand-in, raises the
// game's moments (main menu, world), builds a small world as a listen server with the local player,
// ticks the frame loop and runs console lines as the game's console does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    public class HostOptions
    {
        // A plugin stand-in or a game prefab left out ("--without DynamicStoragePiles", "--without Tin").
        public HashSet<string> Without = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public string Root = Path.Combine(AppContext.BaseDirectory, "game");

        public static HostOptions Parse(string[] args)
        {
            var o = new HostOptions();
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--without") o.Without.Add(args[++i]);
                else if (args[i] == "--root") o.Root = Path.GetFullPath(args[++i]);
            }
            return o;
        }
    }

    public static class GameHost
    {
        // The plugins of this project, then the other plugins they reach (stand-ins, optional).
        public static readonly string[] Plugins = { "ExtraPiles", "Tides", "NaturalForces", "PortalPreload" };
        public static readonly string[] OptionalPlugins = { "DynamicStoragePiles", "Seasons", "Seasonality", "FarLands", "StarLevelSystem", "TargetPortal" };

        public static HostOptions Options { get; private set; }
        public static GameObject World { get; private set; }
        private static GameObject s_menu;

        public static void Start(HostOptions options)
        {
            Options = options;
            BepInEx.Paths.SetExecutablePath(Path.Combine(options.Root, "valheim.x86_64"));
            Content.Create(options.Without);
            NaturalWorld.Create(options.Without);
            WorldMap.Lay();
            PortalWorld.Create();
            var console = new GameObject("Console");
            console.AddComponent<global::Console>();
            Verbs.Register();
            TidesWorld.Register();

            var names = new[] { "Jotunn" }.Concat(OptionalPlugins.Where(p => !options.Without.Contains(p))).Concat(Plugins);
            Chainloader.Start(names.Select(Load).ToList());

            MainMenu();
            FrameLoop.Step();
            EnterWorld();
            FrameLoop.Run(1f);
        }

        private static Assembly Load(string name)
        {
            string file = Path.Combine(AppContext.BaseDirectory, "plugins", name + ".dll");
            return File.Exists(file) ? Assembly.LoadFrom(file) : Assembly.Load(new AssemblyName(name));
        }

        public static void MainMenu()
        {
            s_menu = new GameObject("FejdStartup");
            s_menu.AddComponent<FejdStartup>();
        }

        // Loading a world: the game's main objects wake (ZNet as a listen server, ZNetScene,
        // ObjectDB, ZoneSystem, EnvMan), then the local player spawns with the hammer in hand.
        public static void EnterWorld()
        {
            if (s_menu) Object.DestroyImmediate(s_menu);
            World = new GameObject("_GameMain");
            World.SetActive(false);
            World.AddComponent<ZNet>();
            World.AddComponent<ZNetScene>().m_prefabs = Content.NetPrefabs.ToList();
            World.AddComponent<ObjectDB>().m_items = Content.Items.ToList();
            World.AddComponent<ZoneSystem>();
            World.AddComponent<EnvMan>();
            World.SetActive(true);
            TidesWorld.Create(World.transform);

            var body = new GameObject("Player");
            body.AddComponent<CapsuleCollider>().height = 1.8f;
            var player = body.AddComponent<Player>();
            player.transform.position = WorldMap.Spawn;
            player.SetLocalPlayer();
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer");
            player.SetPlaceMode(hammer ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null);
            NaturalWorld.Enter(World);
            PortalWorld.Enter();
            // The player spawns once the game has started.
            FrameLoop.Step();
            player.OnSpawned(false);
        }

        public static void LeaveWorld()
        {
            if (Player.m_localPlayer) Object.DestroyImmediate(Player.m_localPlayer.gameObject);
            foreach (var spawned in Verbs.Spawned) if (spawned) Object.DestroyImmediate(spawned);
            if (World) Object.DestroyImmediate(World);
            MainMenu();
            FrameLoop.Step();
        }

        /// <summary>Runs one console line, then one frame; returns what the console printed.</summary>
        public static List<string> Run(string line)
        {
            var buffer = global::Console.instance.m_chatBuffer;
            int before = buffer.Count;
            global::Console.instance.TryRunCommand(line);
            FrameLoop.Step();
            return buffer.Skip(before).ToList();
        }
    }
}
