// The console verbs for moving about, portals and what goes through them; each reports what a
// player would see.
using System.Globalization;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    internal static class PortalVerbs
    {
        /// <summary>
        /// The local player, read anew on each use.
        /// </summary>
        private static Player P => Player.m_localPlayer;
        /// <summary>
        /// Invariant formatting with one decimal, so the output does not depend on the system
        /// locale.
        /// </summary>
        private static string Fmt(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.#}, {1:0.#}, {2:0.#})", v.x, v.y, v.z);

        internal static void Register()
        {
            new Terminal.ConsoleCommand("turn", "[degrees] - turns the player to the right (180 by default)", args =>
            {
                // Rotates the look direction about the vertical axis by the given degrees.
                // Positive values turn to the right, 180 by default.
                P.SetLookDir(Quaternion.Euler(0f, args.TryParameterFloat(1, 180f), 0f) * P.GetLookDir(), 0f);
                args.Context.AddString("facing " + Fmt(P.GetLookDir()));
            });
            new Terminal.ConsoleCommand("tag", "[text] - sets the tag of the portal the player stands at", args =>
            {
                // Takes the first portal found within 10 m, which is not necessarily the nearest
                // one.
                var portal = Object.FindObjectsOfType<TeleportWorld>().FirstOrDefault(t => Vector3.Distance(t.transform.position, P.transform.position) < 10f);
                if (!portal) { args.Context.AddString("no portal here"); return; }
                // The tag is the whole line after the first space, with its inner spaces kept;
                // without an argument it is cleared.
                portal.SetText(args.Length > 1 ? args.FullLine.Substring(args.FullLine.IndexOf(' ') + 1) : "");
                args.Context.AddString("portal tag set to '" + portal.GetText() + "'");
            });
            new Terminal.ConsoleCommand("portals", "lists the portals: their link, the far side loaded, their view", args =>
            {
                // Every portal the ZDO manager knows, whether or not it is loaded here.
                foreach (var zdo in ZDOMan.instance.GetPortals().Values.SelectMany(l => l)) args.Context.AddString(Describe(zdo));
            });
            new Terminal.ConsoleCommand("drop", "[item] [speed] - throws an item forward; shows where it is 1 s later", args =>
            {
                var prefab = args.Length > 1 ? ObjectDB.instance.GetItemPrefab(args[1]) : null;
                if (!prefab) { args.Context.AddString("no such item"); return; }
                float speed = args.TryParameterFloat(2, 6f);
                // The item appears half a metre ahead of the eye and 0.3 m lower, so it does not
                // start inside the player.
                var item = Object.Instantiate(prefab, P.m_eye.position + P.GetLookDir() * 0.5f - Vector3.up * 0.3f, Quaternion.identity);
                item.GetComponent<Rigidbody>().linearVelocity = P.GetLookDir() * speed;
                // One second of frames runs before the position is read, so the answer shows where
                // the throw has got to.
                FrameLoop.Run(1f);
                args.Context.AddString(prefab.name + " thrown at " + speed.ToString(CultureInfo.InvariantCulture) + " m/s is at " + Fmt(item.transform.position) + ", moving " + Fmt(item.GetComponent<Rigidbody>().linearVelocity));
            });
            new Terminal.ConsoleCommand("shoot", "[speed] - shoots an arrow forward; shows where it is 0.5 s later", args =>
            {
                float speed = args.TryParameterFloat(1, 40f);
                var arrow = Object.Instantiate(ZNetScene.instance.GetPrefab("arrow_wood"), P.m_eye.position, Quaternion.LookRotation(P.GetLookDir())).GetComponent<Projectile>();
                arrow.Setup(P, P.GetLookDir() * speed);
                FrameLoop.Run(0.5f);
                // The arrow may have been destroyed by a hit within the half second; Unity's null
                // check then gives arrow is gone.
                args.Context.AddString(arrow ? "arrow is at " + Fmt(arrow.transform.position) + ", flying " + Fmt(arrow.m_vel) : "arrow is gone");
            });
            new Terminal.ConsoleCommand("tame", "tames the creatures near the player", args =>
            {
                // Every tameable within 10 m is tamed, and the count says how many.
                var tames = Object.FindObjectsOfType<Tameable>().Where(t => Vector3.Distance(t.transform.position, P.transform.position) < 10f).ToList();
                foreach (var t in tames) t.Tame();
                args.Context.AddString(tames.Count + " creatures tamed");
            });
            new Terminal.ConsoleCommand("follow", "the nearest tame follows the player, or stays (as using it does)", args =>
            {
                var tame = Object.FindObjectsOfType<Tameable>().Where(t => t.GetComponent<Character>().IsTamed())
                    .OrderBy(t => Vector3.Distance(t.transform.position, P.transform.position)).FirstOrDefault();
                if (!tame) { args.Context.AddString("no tame here"); return; }
                // Command switches between following and staying, so the answer reads the follow
                // state afterwards.
                tame.Command(P);
                args.Context.AddString(tame.GetComponent<Character>().m_name + (tame.GetComponent<BaseAI>().m_follow ? " follows" : " stays"));
            });
            new Terminal.ConsoleCommand("map", "opens or closes the large map", args =>
            {
                Minimap.instance.SetMapMode(Minimap.instance.m_mode == Minimap.MapMode.Large ? Minimap.MapMode.Small : Minimap.MapMode.Large);
                args.Context.AddString("map " + Minimap.instance.m_mode);
            });
            new Terminal.ConsoleCommand("hover", "[x] [z] - rests the mouse on the large map at that world point for 0.5 s", args =>
            {
                // World metres per screen pixel. The point is placed from the screen's centre, so
                // with m_largeZoom 0.1 the scale is 2 and x = 100 lands 50 px right of centre.
                float scale = Minimap.instance.m_largeZoom * 20f;
                Input.mousePosition = new Vector3(args.TryParameterFloat(1, 0f) / scale + Screen.width / 2f, args.TryParameterFloat(2, 0f) / scale + Screen.height / 2f, 0f);
                FrameLoop.Run(0.5f);
                // The portal card is looked for by its object name under the large map, and is
                // reported only while it is active.
                var card = Minimap.instance.m_largeRoot.transform.Find("PortalPreload TargetPreview");
                args.Context.AddString(card && card.gameObject.activeSelf
                    ? "card '" + card.GetComponentInChildren<TMPro.TextMeshProUGUI>().text + "' showing " + View(card.GetComponentInChildren<UnityEngine.UI.RawImage>().texture)
                    : "no card");
            });
            new Terminal.ConsoleCommand("click", "clicks the large map where the mouse rests", args =>
            {
                Minimap.instance.OnMapLeftClick();
                // A click that started a teleport is run to its end; otherwise only the map mode
                // is reported.
                args.Context.AddString(P.IsTeleporting() ? Landed() : "map " + Minimap.instance.m_mode);
            });
        }

        // Runs the frames of a teleport that has started and tells where and how fast it ended.
        internal static string Landed()
        {
            float t = 0f;
            // Steps whole frames while the teleport lasts, but never beyond 12 s, so a teleport
            // that never finishes still returns. The time counts the frames stepped.
            for (; P.IsTeleporting() && t < 12f; t += FrameLoop.FrameSeconds) FrameLoop.Step();
            return "teleported to " + Fmt(P.transform.position) + " in " + t.ToString("0.00", CultureInfo.InvariantCulture) + " s";
        }

        private static string View(Texture texture) => texture ? "a " + texture.width + "x" + texture.height + " view" : "no view";

        // A portal: its link, whether its far side is loaded, and its view.
        private static string Describe(ZDO zdo)
        {
            string text = "portal '" + zdo.GetString(ZDOVars.s_tag) + "' at " + Fmt(zdo.GetPosition());
            // The linked portal's ZDO; when the portal has no link, only the tag and position are
            // reported.
            var target = ZDOMan.instance.GetZDO(zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
            if (target != null)
            {
                // Objects instantiated here that lie within 40 m of the far portal.
                var near = ZNetScene.instance.m_instances.Keys.Count(z => Vector3.Distance(z.GetPosition(), target.GetPosition()) < 40f);
                var all = new System.Collections.Generic.List<ZDO>();
                // The sector offsets i % 3 - 1 and i / 3 - 1 cover the 3×3 sectors around the
                // target: i = 0 gives (-1, -1), 4 the sector itself and 8 gives (1, 1).
                for (int i = 0; i < 9; i++) ZDOMan.instance.FindObjects(new Vector2s(target.GetSector().x + i % 3 - 1, target.GetSector().y + i / 3 - 1), all, null);
                // The report gives loaded objects over known objects within the same 40 m, showing
                // how much of the far side is there.
                text += " linked to " + Fmt(target.GetPosition()) + ": far side " + (ZoneSystem.instance.IsZoneLoaded(target.GetPosition()) ? "loaded" : "not loaded") +
                        ", " + near + "/" + all.Count(z => Vector3.Distance(z.GetPosition(), target.GetPosition()) < 40f) + " objects there";
            }
            // A portal that is not instantiated here has no view to report.
            if (!ZNetScene.instance.m_instances.TryGetValue(zdo, out var nview)) return text + ", not here";
            // Inactive children are included, so a hidden preview plane is still found.
            var plane = nview.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(r => r.name == "PortalPreviewPlane");
            return text + (plane ? (plane.enabled ? ", view shown: " : ", view hidden: ") + View(plane.sharedMaterial.mainTexture) : ", no view");
        }
    }
}
