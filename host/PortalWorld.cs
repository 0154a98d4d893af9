// The portal part of the world: the wood portal, creatures, an arrow, a tree, the zones' spawn
// system as prefabs and the game's ForceField material; items that can be thrown (metals refused
// by portals); a linked pair of portals (one 8 m in front of the player facing it, one far away
// facing east, trees beside it); the player's eye, body and profile data; the map and the grass.
using System.Collections.Generic;
using UnityEngine;

namespace Host
{
    public static class PortalWorld
    {
        /// <summary>
        /// Enter places this portal turned 180° about y, so its forward axis points along −z, back
        /// toward the origin.
        /// </summary>
        public static readonly Vector3 NearPortal = new Vector3(0f, 32f, 8f);
        /// <summary>
        /// Centre of the 320 m black-forest square that Create adds. That square spans x 440 to 760
        /// and z −560 to −240, and Enter rings five oaks 12 m around this point.
        /// </summary>
        public static readonly Vector3 FarPortal = new Vector3(600f, 32f, -400f);
        /// <summary>
        /// Matched against item prefab names by exact, case-sensitive string equality through
        /// Array.IndexOf. Any item named here gets m_teleportable false, and every other item gets
        /// true.
        /// </summary>
        private static readonly string[] Metals = { "Copper", "Tin", "Bronze", "Iron", "Silver", "BlackMetal", "FlametalNew" };
        // The player's profile: its custom data outlives a world.
        private static readonly Dictionary<string, string> s_customData = new Dictionary<string, string>();
        /// <summary>
        /// Inactive parent of every template built here. Because the templates' hierarchy is
        /// inactive, components added to them do not wake, while copies instantiated without this
        /// parent start active.
        /// </summary>
        private static Transform s_root;
        /// <summary>
        /// One cube mesh, shared by every Part and used by the clutter system as its grass mesh.
        /// Part reads it, so it must be set before the first Part call.
        /// </summary>
        private static Mesh s_cube;
        /// <summary>
        /// Zone-control template that carries the deer SpawnSystem. Create builds it and Enter
        /// hands it to the world's ZoneSystem, so Create has to run before Enter.
        /// </summary>
        private static GameObject s_zoneCtrl;
        /// <summary>
        /// Static, so it survives logout. A later login sees it set and skips placing the portals
        /// and trees a second time.
        /// </summary>
        private static bool s_placed;

        /// <summary>
        /// Builds the templates once and registers them through Prefab. Enter depends on the
        /// s_zoneCtrl and s_cube values set here.
        /// </summary>
        public static void Create()
        {
            // A black forest (misty, with deer) around the far portal.
            WorldGenerator.Regions.Add(new WorldGenerator.Region { Area = new Rect(FarPortal.x - 160f, FarPortal.z - 160f, 320f, 320f), Biome = Heightmap.Biome.BlackForest, Height = 32f });
            s_root = new GameObject("_PortalPrefabs").transform;
            s_root.gameObject.SetActive(false);
            s_cube = GameObject.CreatePrimitive(PrimitiveType.Cube).GetComponent<MeshFilter>().sharedMesh;
            // Each item from Content is given what a dropped item uses here: the item layer, a
            // ZNetView, a Rigidbody and a 0.3 × 0.2 × 0.3 m box collider.
            foreach (var item in Content.Items)
            {
                item.layer = LayerMask.NameToLayer("item");
                item.AddComponent<ZNetView>();
                item.AddComponent<Rigidbody>();
                item.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.2f, 0.3f);
                item.GetComponent<ItemDrop>().m_itemData.m_shared.m_teleportable = System.Array.IndexOf(Metals, item.name) < 0;
            }

            // Portal template of the Solid type. Its TeleportWorld gets both its model and its
            // found-target effect as child objects.
            var portal = Prefab("portal_wood", ZDO.ObjectType.Solid);
            var tw = portal.AddComponent<TeleportWorld>();
            tw.m_model = new GameObject("New");
            tw.m_model.transform.SetParent(portal.transform, false);
            Part(tw.m_model, "frame", new Vector3(0f, 1.5f, 0f), new Vector3(3.2f, 3.2f, 0.3f));
            tw.m_target_found = new GameObject("_target_found");
            tw.m_target_found.transform.SetParent(portal.transform, false);
            // Cubes flattened to 0.05 m deep act as panels. The 2.8 m flames panel is slightly
            // wider than the 2.6 m Black_suck panel, and both sit 1.31 m up inside the 3.2 m
            // frame.
            Part(tw.m_target_found, "Black_suck", new Vector3(0f, 1.31f, 0f), new Vector3(2.6f, 2.6f, 0.05f));
            Part(tw.m_target_found, "blue flames", new Vector3(0f, 1.31f, 0f), new Vector3(2.8f, 2.8f, 0.05f));
            new GameObject("Point light", typeof(Light)).transform.SetParent(portal.transform, false);
            var trigger = new GameObject("TeleportTrigger");
            trigger.transform.SetParent(portal.transform, false);
            var box = trigger.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.center = new Vector3(0f, 1.3f, 0f);
            // The trigger box is 2.4 m wide and 2.6 m tall, centred 1.3 m up, so it lies within
            // the frame. The trigger is pointed at this portal's own TeleportWorld.
            box.size = new Vector3(2.4f, 2.6f, 0.6f);
            trigger.AddComponent<TeleportWorldTrigger>().m_teleportWorld = tw;

            // AddComponent returns the MonsterAI, so .gameObject leads back to the wolf before
            // Tameable is added.
            Creature("Wolf", Character.Faction.ForestMonsters).AddComponent<MonsterAI>().gameObject.AddComponent<Tameable>();
            Creature("Deer", Character.Faction.AnimalsVeg).AddComponent<AnimalAI>();
            var arrow = Prefab("arrow_wood", ZDO.ObjectType.Default);
            arrow.GetComponent<ZNetView>().m_persistent = false;
            arrow.AddComponent<Projectile>().m_rayRadius = 0.05f;
            new GameObject("trail", typeof(TrailRenderer)).transform.SetParent(arrow.transform, false);
            // The trunk is 10 m tall and centred 5 m up, so its base sits at the tree's origin (5
            // − 10/2 = 0).
            Part(Prefab("Oak1", ZDO.ObjectType.Solid), "oak", new Vector3(0f, 5f, 0f), new Vector3(0.8f, 10f, 0.8f));

            var forceField = new Material(Shader.Find("Custom/Distortion")) { name = "ForceField" };
            forceField.SetFloat("_RefractionIntensity", 0.5f);
            s_zoneCtrl = new GameObject("_ZoneCtrl");
            s_zoneCtrl.transform.SetParent(s_root, false);
            // Spawns at most 2 deer in black forest, 40 to 80 m out. The template is looked up by
            // name, so Creature("Deer") has to run first; otherwise List.Find gives null for
            // m_prefab.
            s_zoneCtrl.AddComponent<SpawnSystem>().m_spawners.Add(new SpawnSystem.SpawnData
            {
                m_prefab = Content.NetPrefabs.Find(p => p.name == "Deer"), m_biome = Heightmap.Biome.BlackForest, m_maxSpawned = 2, m_spawnRadiusMin = 40f, m_spawnRadiusMax = 80f
            });
        }

        /// <summary>
        /// Every network template goes under the inactive root and gets a ZNetView of the given
        /// type. It is then added to Content.NetPrefabs, which is where the spawner lookup and
        /// Place find it.
        /// </summary>
        private static GameObject Prefab(string name, ZDO.ObjectType type)
        {
            var go = new GameObject(name);
            go.transform.SetParent(s_root, false);
            go.AddComponent<ZNetView>().m_type = type;
            Content.NetPrefabs.Add(go);
            return go;
        }

        /// <summary>
        /// Visual-only child, positioned and scaled in the owner's local space. No collider is
        /// added.
        /// </summary>
        private static GameObject Part(GameObject owner, string name, Vector3 position, Vector3 scale)
        {
            var part = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            part.transform.SetParent(owner.transform, false);
            part.transform.localPosition = position;
            part.transform.localScale = scale;
            part.GetComponent<MeshFilter>().sharedMesh = s_cube;
            return part;
        }

        /// <summary>
        /// Gravity is off on the body. The 1.2 m capsule, centred 0.6 m up, spans from the origin
        /// to 1.2 m above it.
        /// </summary>
        private static GameObject Creature(string name, Character.Faction faction)
        {
            var go = Prefab(name, ZDO.ObjectType.Default);
            go.layer = LayerMask.NameToLayer("character");
            var character = go.AddComponent<Character>();
            character.m_name = name;
            character.m_faction = faction;
            go.AddComponent<Rigidbody>().useGravity = false;
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 0.6f, 0f);
            capsule.radius = 0.4f;
            capsule.height = 1.2f;
            return go;
        }

        // Called as the world loads, after the local player is made.
        public static void Enter()
        {
            var world = GameHost.World;
            world.AddComponent<Game>();
            // This is null if Create has not run.
            world.GetComponent<ZoneSystem>().m_zoneCtrlPrefab = s_zoneCtrl;
            var env = world.GetComponent<EnvMan>();
            // Gives black forest a single environment, Misty, fetched from EnvMan by name. It runs
            // on every Enter.
            env.m_biomes.Add(new BiomeEnvSetup { m_biome = Heightmap.Biome.BlackForest, m_environments = { new EnvEntry { m_environment = "Misty", m_env = env.GetEnv("Misty") } } });
            var canvas = new GameObject("Minimap", typeof(RectTransform), typeof(Canvas), typeof(Minimap));
            canvas.transform.SetParent(world.transform, false);
            // The canvas is placed at the screen centre in pixels, for example (960, 540, 0) on a
            // 1920 × 1080 screen.
            canvas.transform.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
            var large = new GameObject("large", typeof(RectTransform));
            large.transform.SetParent(canvas.transform, false);
            canvas.GetComponent<Minimap>().m_largeRoot = large;
            var clutter = new GameObject("_Clutter", typeof(ClutterSystem)).GetComponent<ClutterSystem>();
            clutter.transform.SetParent(world.transform, false);
            clutter.m_grassMesh = s_cube;
            clutter.m_grassMaterial = new Material(Shader.Find("Custom/Grass"));

            // Runs on each load against the newly made local player. Assigning the static
            // dictionary by reference is what lets custom data carry over between worlds.
            var player = Player.m_localPlayer;
            player.m_name = "Player";
            player.m_faction = Character.Faction.Players;
            player.m_body = player.gameObject.AddComponent<Rigidbody>();
            player.m_body.useGravity = false;
            player.m_eye = new GameObject("EyePos").transform;
            player.m_eye.SetParent(player.transform, false);
            player.m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
            player.m_customData = s_customData;

            // The world's own objects are made once; each later login loads them with the world.
            if (s_placed) return;
            s_placed = true;
            // Both portal ZDOs get the same tag. ConnectPortals is called only after both exist.
            Place("portal_wood", NearPortal, Quaternion.Euler(0f, 180f, 0f)).Set(ZDOVars.s_tag, "home");
            // A 90° yaw turns forward (0, 0, 1) into (1, 0, 0), so this portal faces east.
            Place("portal_wood", FarPortal, Quaternion.Euler(0f, 90f, 0f)).Set(ZDOVars.s_tag, "home");
            // Places five oaks 72° apart on a 12 m circle. At i = 0 the offset is (0, 0, 12),
            // putting a tree at (600, 32, −388); at i = 1 it is about (11.41, 0, 3.71).
            for (int i = 0; i < 5; i++) Place("Oak1", FarPortal + Quaternion.Euler(0f, 72f * i, 0f) * new Vector3(0f, 0f, 12f), Quaternion.identity);
            Game.ConnectPortals();
        }

        /// <summary>
        /// Writes a ZDO directly instead of instantiating anything. The prefab hash comes from the
        /// name's stable hash, and the ZDO type is copied from the template's ZNetView, so the name
        /// has to be registered in ZNetScene.
        /// </summary>
        private static ZDO Place(string prefab, Vector3 position, Quaternion rotation)
        {
            var zdo = ZDOMan.instance.CreateNewZDO(position, prefab.GetStableHashCode());
            zdo.SetRotation(rotation);
            zdo.Type = ZNetScene.instance.GetPrefab(prefab).GetComponent<ZNetView>().m_type;
            return zdo;
        }
    }
}
