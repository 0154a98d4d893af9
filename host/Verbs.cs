// The game console's own verbs that let a person do what a player does in this world.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    internal static class Verbs
    {
        /// <summary>
        /// Holds every object the spawn verb instantiates, in creation order.
        /// </summary>
        internal static readonly List<GameObject> Spawned = new List<GameObject>();

        /// <summary>
        /// Two decimals in the invariant culture, so 1.5f prints as "1.50" whatever the machine's
        /// locale.
        /// </summary>
        private static string F(float v) => v.ToString("0.00", CultureInfo.InvariantCulture);
        private static string Now() => "day " + EnvMan.instance.GetDay() + ", time of day " + F(EnvMan.instance.GetDayFraction());
        /// <summary>
        /// One-line summary of the player: position, biome at that position, whether InShelter
        /// reports a roof, and health.
        /// </summary>
        private static string Pos() => "player at " + Player.m_localPlayer.transform.position.ToString() + " in " +
            WorldGenerator.instance.GetBiome(Player.m_localPlayer.transform.position) + (Player.m_localPlayer.InShelter() ? ", under a roof" : ", in the open") +
            ", health " + F(Player.m_localPlayer.GetHealth());

        internal static void Register()
        {
            NaturalWorld.RegisterVerbs();
            PortalVerbs.Register();
            // Lists Terminal.commands sorted by name, so it also shows the verbs registered by
            // NaturalWorld and PortalVerbs above.
            new Terminal.ConsoleCommand("help", "lists the console commands", args =>
            {
                foreach (var c in Terminal.commands.Values.OrderBy(c => c.Command)) args.Context.AddString(c.Command + " - " + c.Description);
            });
            new Terminal.ConsoleCommand("wait", "[seconds] - lets game time pass", args =>
            {
                // Defaults to 1 s when no argument is given.
                float seconds = args.TryParameterFloat(1, 1f);
                FrameLoop.Run(seconds);
                args.Context.AddString("waited " + seconds.ToString(CultureInfo.InvariantCulture) + " s");
            });
            new Terminal.ConsoleCommand("skiptime", "[seconds] - lets game time jump ahead (default a day)", args =>
            {
                // Jumps network time forward by the argument, or by one full day length when none
                // is given. One Step then lets the game react before Now() is read.
                ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + args.TryParameterFloat(1, EnvMan.instance.m_dayLengthSec));
                FrameLoop.Step();
                args.Context.AddString(Now());
            });
            new Terminal.ConsoleCommand("tod", "[fraction] - moves the time on to that time of day (0 midnight, 0.5 noon)", args =>
            {
                double day = EnvMan.instance.m_dayLengthSec, now = ZNet.instance.GetTimeSeconds();
                // Finds the start of the current day and adds the wrapped fraction. With a 1800 s
                // day, now at 4000 and fraction 0.25, the start is 3600 and the target is 3600 +
                // 450 = 4050. Mathf.Repeat turns 1.25 into 0.25 and −0.25 into 0.75.
                double at = Math.Floor(now / day) * day + Mathf.Repeat(args.TryParameterFloat(1, 0.5f), 1f) * day;
                // A target earlier than now moves to the next day, so time never goes back. With
                // fraction 0.1 the target 3780 becomes 5580, while a target equal to now is kept.
                ZNet.instance.SetNetTime(at < now ? at + day : at);
                FrameLoop.Step();
                args.Context.AddString(Now());
            });
            new Terminal.ConsoleCommand("goto", "[x] [z] - moves the player to that place, on the ground", args =>
            {
                // Missing coordinates default to 0. The height is then taken from the ground at
                // that x and z.
                var p = new Vector3(args.TryParameterFloat(1, 0f), 0f, args.TryParameterFloat(2, 0f));
                p.y = ZoneSystem.instance.GetGroundHeight(p);
                Player.m_localPlayer.transform.position = p;
                args.Context.AddString(Pos());
            });
            new Terminal.ConsoleCommand("pos", "shows where the player is", args => args.Context.AddString(Pos()));
            new Terminal.ConsoleCommand("logout", "leaves the world for the main menu", args => GameHost.LeaveWorld());
            // Does nothing while a ZNet instance exists, so it acts only from the main menu.
            new Terminal.ConsoleCommand("login", "loads the world again from the main menu", args => { if (!ZNet.instance) GameHost.EnterWorld(); });
            new Terminal.ConsoleCommand("walk", "[seconds] - the player runs straight ahead for that long", args =>
            {
                var player = Player.m_localPlayer;
                float seconds = args.TryParameterFloat(1, 1f);
                Vector3 start = player.transform.position;
                player.m_moveDir = player.transform.forward;
                // Steps seconds ÷ FrameSeconds frames, rounded but never fewer than one. The loop
                // stops early once the player starts teleporting.
                for (int i = Mathf.Max(1, Mathf.RoundToInt(seconds / FrameLoop.FrameSeconds)); i > 0 && !player.IsTeleporting(); i--) FrameLoop.Step();
                // Clears the direction so the player stops instead of running on.
                player.m_moveDir = Vector3.zero;
                if (player.IsTeleporting()) { args.Context.AddString("walked into a portal: " + PortalVerbs.Landed()); return; }
                float metres = Vector3.Distance(start, player.transform.position);
                // Speed uses the requested seconds, not the frames actually stepped. With 0 s one
                // step still runs and the float division yields Infinity or NaN.
                args.Context.AddString("walked " + F(metres) + " m in " + F(seconds) + " s (" + F(metres / seconds) + " m/s), " + Pos());
            });
            new Terminal.ConsoleCommand("config", "[key] [value] | click [button] - the configuration manager: lists, sets or clicks", args =>
            {
                // Gathers every entry from every loaded plugin's config file.
                var entries = BepInEx.Bootstrap.Chainloader.Plugins.SelectMany(p => p.Config.Keys.Select(k => p.Config[k])).ToList();
                // For "config click <label>", the remaining words are joined into the button
                // label. Listing then follows, as for every form of the verb.
                if (args.Length > 2 && args[1] == "click")
                {
                    GUILayout.Click(string.Join(" ", args.Args.Skip(2)));
                }
                else if (args.Length > 2)
                {
                    // Everything between the verb and the last word is the key. "config Max Stack
                    // 5" gives key "Max Stack" and value "5". The section is ignored, and the
                    // first case-insensitive match across plugins wins.
                    string key = string.Join(" ", args.Args.Skip(1).Take(args.Length - 2));
                    var entry = entries.FirstOrDefault(e => e.Definition.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
                    if (entry == null) { args.Context.AddString("no such setting " + key); return; }
                    // A value that fails to parse leaves the setting unchanged.
                    entry.SetSerializedValue(args[args.Length - 1]);
                }
                foreach (var e in entries)
                {
                    // Cleared for each entry so that the bracketed buttons on a line come only
                    // from that entry's custom drawers.
                    GUILayout.Drawn.Clear();
                    foreach (var drawer in e.Description.Tags.OfType<Jotunn.Utils.ConfigurationManagerAttributes>()) drawer.CustomDrawer?.Invoke(e);
                    args.Context.AddString(System.IO.Path.GetFileName(e.ConfigFile.ConfigFilePath) + " " + e.Definition + " = " + e.GetSerializedValue() +
                        string.Concat(GUILayout.Drawn.Select(b => " [" + b + "]")));
                }
            });
            new Terminal.ConsoleCommand("pieces", "lists the pieces the player can build with the tool in hand", args =>
            {
                // Null when there is no local player or GetBuildPieces returns null.
                var pieces = Player.m_localPlayer ? Player.m_localPlayer.GetBuildPieces() : null;
                if (pieces == null) { args.Context.AddString("no build tool in hand"); return; }
                foreach (var p in pieces)
                    args.Context.AddString(Utils.GetPrefabName(p.gameObject) + " \"" + p.m_name + "\" icon " + (p.m_icon ? p.m_icon.name : "-") +
                        " cost " + string.Join(", ", p.m_resources.Select(r => r.m_amount + " " + (r.m_resItem ? r.m_resItem.name : "?"))));
                args.Context.AddString(pieces.Count + " pieces");
            });
            new Terminal.ConsoleCommand("spawn", "[prefab] - places the prefab 2 m in front of the player", args =>
            {
                var prefab = args.Length > 1 && ZNetScene.instance ? ZNetScene.instance.GetPrefab(args[1]) : null;
                if (!prefab || !Player.m_localPlayer) { args.Context.AddString("no such prefab"); return; }
                var t = Player.m_localPlayer.transform;
                // Placed 2 m along the player's forward direction with no rotation.
                Spawned.Add(Object.Instantiate(prefab, t.position + t.forward * 2f, Quaternion.identity));
                args.Context.AddString("spawned " + prefab.name);
            });
            new Terminal.ConsoleCommand("store", "[item] [amount] - puts items into the nearest container and shows how full it looks", args =>
            {
                var item = args.Length > 1 && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(args[1]) : null;
                // Picks the closest of all Container objects in the scene, at any distance.
                var container = Player.m_localPlayer ? Object.FindObjectsOfType<Container>()
                    .OrderBy(c => Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position)).FirstOrDefault() : null;
                if (!item || !container) { args.Context.AddString(!item ? "no such item" : "no container nearby"); return; }
                // Works on a clone so the template's item data is not changed. The stack defaults
                // to 1.
                var data = item.GetComponent<ItemDrop>().m_itemData.Clone();
                data.m_dropPrefab = item;
                data.m_stack = args.TryParameterInt(2, 1);
                bool stored = container.GetInventory().AddItem(data);
                var inv = container.GetInventory();
                // Includes inactive children so that hidden stack meshes are counted as well as
                // shown ones.
                var stacks = container.GetComponentsInChildren<DynamicStoragePiles.VisualStack>(true).SelectMany(v => v.stackMeshes).ToList();
                // Slot total is width × height, so a 5 × 4 inventory reads as "/20".
                args.Context.AddString((stored ? "stored " : "refused ") + data.m_stack + " " + item.name + " in " + Utils.GetPrefabName(container.gameObject) +
                    ": " + inv.NrOfItems() + "/" + (inv.GetWidth() * inv.GetHeight()) + " slots used, " +
                    stacks.Count(s => s.gameObject.activeSelf) + "/" + stacks.Count + " stack meshes shown");
            });
        }
    }
}
