// The game console's own verbs that let a person do what a player does in this world.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    internal static class Verbs
    {
        internal static readonly List<GameObject> Spawned = new List<GameObject>();

        internal static void Register()
        {
            new Terminal.ConsoleCommand("help", "lists the console commands", args =>
            {
                foreach (var c in Terminal.commands.Values.OrderBy(c => c.Command)) args.Context.AddString(c.Command + " - " + c.Description);
            });
            new Terminal.ConsoleCommand("wait", "[seconds] - lets game time pass", args =>
            {
                float seconds = args.TryParameterFloat(1, 1f);
                FrameLoop.Run(seconds);
                args.Context.AddString("waited " + seconds.ToString(CultureInfo.InvariantCulture) + " s");
            });
            new Terminal.ConsoleCommand("pieces", "lists the pieces the player can build with the tool in hand", args =>
            {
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
                Spawned.Add(Object.Instantiate(prefab, t.position + t.forward * 2f, Quaternion.identity));
                args.Context.AddString("spawned " + prefab.name);
            });
            new Terminal.ConsoleCommand("store", "[item] [amount] - puts items into the nearest container and shows how full it looks", args =>
            {
                var item = args.Length > 1 && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(args[1]) : null;
                var container = Player.m_localPlayer ? Object.FindObjectsOfType<Container>()
                    .OrderBy(c => Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position)).FirstOrDefault() : null;
                if (!item || !container) { args.Context.AddString(!item ? "no such item" : "no container nearby"); return; }
                var data = item.GetComponent<ItemDrop>().m_itemData.Clone();
                data.m_dropPrefab = item;
                data.m_stack = args.TryParameterInt(2, 1);
                bool stored = container.GetInventory().AddItem(data);
                var inv = container.GetInventory();
                var stacks = container.GetComponentsInChildren<DynamicStoragePiles.VisualStack>(true).SelectMany(v => v.stackMeshes).ToList();
                args.Context.AddString((stored ? "stored " : "refused ") + data.m_stack + " " + item.name + " in " + Utils.GetPrefabName(container.gameObject) +
                    ": " + inv.NrOfItems() + "/" + (inv.GetWidth() * inv.GetHeight()) + " slots used, " +
                    stacks.Count(s => s.gameObject.activeSelf) + "/" + stacks.Count + " stack meshes shown");
            });
        }
    }
}
