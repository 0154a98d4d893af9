// The world's parts that NaturalForces acts on: the ground as a collider, weather
// environments per biome, the sun, clouds and sky, a hut with a roof and a bed, trees, creatures
// for the blood moon, the camera, music and ambient sound, raids; and the console's verbs to sleep
// and to start and end raids.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using Object = UnityEngine.Object;

namespace Host
{
    public static class NaturalWorld
    {
        /// <summary>
        /// The hut's centre; its height matches the trees' placement height.
        /// </summary>
        public static readonly Vector3 Hut = new Vector3(12f, 32f, 0f);
        /// <summary>
        /// Names and factions of the creatures the blood moon can spawn.
        /// </summary>
        private static readonly (string Name, Character.Faction Faction)[] Creatures =
        {
            ("Greydwarf", Character.Faction.ForestMonsters), ("Greydwarf_Elite", Character.Faction.ForestMonsters), ("Skeleton", Character.Faction.Undead),
            ("Bat", Character.Faction.Undead), ("Draugr", Character.Faction.Undead), ("Abomination", Character.Faction.Undead),
            ("Wolf", Character.Faction.MountainMonsters), ("StoneGolem", Character.Faction.MountainMonsters), ("Boar", Character.Faction.AnimalsVeg),
        };

        // Blood-moon creatures and the trees' log, as network prefabs; the game's music and ambient sound.
        public static void Create(HashSet<string> without)
        {
            // An inactive root keeps these network prefabs from waking until they are
            // instantiated.
            var root = new GameObject("_NaturalPrefabs");
            root.SetActive(false);
            // Excluded creature names are skipped. The beech log below has no such check and is
            // always built.
            foreach (var (name, faction) in Creatures.Where(c => !without.Contains(c.Name)))
            {
                var go = Part(name, root.transform, Vector3.zero, "character");
                go.AddComponent<ZNetView>();
                go.AddComponent<BaseAI>();
                var c = go.AddComponent<Character>();
                c.m_name = name;
                c.m_faction = faction;
                go.AddComponent<Rigidbody>().useGravity = false;
                var col = go.AddComponent<CapsuleCollider>();
                // The capsule is raised by one metre so it stands on the ground rather than
                // centred on it.
                col.center = Vector3.up;
                Content.NetPrefabs.Add(go);
            }
            var log = Part("Beech_log", root.transform, Vector3.zero, "Default");
            log.AddComponent<ZNetView>();
            log.AddComponent<TreeLog>();
            // Direction 2 lays the capsule along z, the length of a fallen log.
            log.AddComponent<CapsuleCollider>().direction = 2;
            Content.NetPrefabs.Add(log);

            var music = new GameObject("_Music");
            music.AddComponent<AudioMan>().m_ambientMixer = new AudioMixerGroup { name = "Ambient" };
            var mm = music.AddComponent<MusicMan>();
            mm.m_musicSource = music.AddComponent<AudioSource>();
            mm.m_musicMixer = new AudioMixerGroup { name = "Music" };
            foreach (var name in new[] { "menu", "morning", "boss_eikthyr" })
                mm.m_music.Add(new MusicMan.NamedMusic { m_name = name, m_clips = new[] { AudioClip.Create(name, 44100 * 4, 2, 44100, false) } });
            // Morning is playing from the start, so music changes have a current track to leave.
            mm.TriggerMusic("morning");
        }

        // Called once the world's main objects are awake.
        public static void Enter(GameObject world)
        {
            var ground = Part("Terrain", world.transform, Vector3.zero, "terrain");
            // The collider reads its height from the world generator, so the ground follows the
            // generated terrain.
            ground.AddComponent<TerrainCollider>().heightAt = WorldGenerator.instance.GetHeight;
            world.AddComponent<RandEventSystem>();
            Weather(world.transform);

            var player = Player.m_localPlayer;
            player.gameObject.layer = LayerMask.NameToLayer("character");
            player.gameObject.AddComponent<ZNetView>();
            // The view is taken from the component just added, so the player's network view is set
            // before anything asks for it.
            player.m_nview = player.GetComponent<ZNetView>();
            player.gameObject.AddComponent<VisEquipment>();
            player.GetComponent<CapsuleCollider>().center = Vector3.up * 0.9f;
            // The head sits 1.8 m up and carries the main camera, so the view moves with the
            // player.
            player.m_head = Part("Head", player.transform, Vector3.up * 1.8f, "character").transform;
            var cam = Part("Main Camera", player.m_head, Vector3.zero, "Default");
            cam.tag = "MainCamera";
            cam.AddComponent<Camera>().farClipPlane = 5000f;
            cam.AddComponent<GameCamera>();

            // A hut east of the spawn: a roof on four posts over a bed.
            var roof = Part("piece_roof", world.transform, Hut + Vector3.up * 3f, "piece");
            roof.AddComponent<BoxCollider>().size = new Vector3(6f, 0.3f, 6f);
            roof.AddComponent<ZNetView>();
            roof.AddComponent<WearNTear>().m_health = 1000f;
            foreach (var (x, z) in new[] { (-2.8f, -2.8f), (2.8f, -2.8f), (-2.8f, 2.8f), (2.8f, 2.8f) })
            {
                // Each post is centred 1.5 m up and is 3 m tall, so it reaches from the ground to
                // the roof. At ±2.8 it stands just inside the roof's edge.
                var post = Part("wood_pole", world.transform, Hut + new Vector3(x, 1.5f, z), "piece");
                post.AddComponent<BoxCollider>().size = new Vector3(0.2f, 3f, 0.2f);
                post.AddComponent<ZNetView>();
                post.AddComponent<WearNTear>().m_health = 200f;
            }
            // The bed sits under the roof, so the hut counts as shelter for it.
            Part("bed", world.transform, Hut + Vector3.up * 0.3f, "piece").AddComponent<Bed>();

            // Trees north-west of the spawn.
            foreach (var p in new[] { new Vector3(-20f, 32f, 15f), new Vector3(-24f, 32f, 22f), new Vector3(-14f, 32f, 26f) }) Tree(p);
        }

        // A beech that falls into a log.
        public static TreeBase Tree(Vector3 position)
        {
            // Trees are parented to the world object, which must exist before this is called.
            var tree = Part("Beech1", GameHost.World.transform, position, "static_solid");
            var col = tree.AddComponent<CapsuleCollider>();
            col.height = 10f;
            // A 10 m capsule centred 5 m up reaches from the ground to the crown.
            col.center = Vector3.up * 5f;
            tree.AddComponent<ZNetView>();
            var t = tree.AddComponent<TreeBase>();
            t.m_health = 60f;
            // The log prefab is looked up by name, so Beech_log must already be registered in the
            // scene.
            t.m_trunkPrefab = ZNetScene.instance.GetPrefab("Beech_log");
            return t;
        }

        private static GameObject Part(string name, Transform parent, Vector3 position, string layer)
        {
            // The layer is looked up by name, so the name must be one of the project's layers.
            var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            return go;
        }

        // The game's environments (name, wet, day fog, wind max, particles) and each biome's weighted choice.
        private static void Weather(Transform world)
        {
            var env = EnvMan.instance;
            var rain = Particles("Rain", world);
            var snow = Particles("Snow", world);
            // Night fog is twice the day fog, the minimum wind is 30 % of the maximum, and wet
            // environments get denser clouds (0.9 instead of 0.3).
            foreach (var (name, wet, fog, wind, ps) in new[]
                {
                    ("Clear", false, 0.001f, 0.5f, null), ("Misty", false, 0.02f, 0.4f, null), ("Rain", true, 0.008f, 0.7f, rain),
                    ("LightRain", true, 0.004f, 0.5f, rain), ("ThunderStorm", true, 0.015f, 1f, rain), ("Snow", false, 0.006f, 0.6f, snow),
                    ("SnowStorm", false, 0.02f, 1f, snow), ("Mistlands_clear", false, 0.006f, 0.4f, null), ("Mistlands_rain", true, 0.01f, 0.6f, rain),
                    ("Mistlands_thunder", true, 0.015f, 1f, rain),
                })
                env.m_environments.Add(new EnvSetup { m_name = name, m_isWet = wet, m_fogDensityDay = fog, m_fogDensityNight = fog * 2f, m_windMin = wind * 0.3f,
                    m_windMax = wind, m_fogColorDay = new Color(0.6f, 0.65f, 0.7f), m_ambColorDay = new Color(0.7f, 0.7f, 0.75f), m_ambColorNight = new Color(0.15f, 0.15f, 0.2f),
                    m_lightIntensityNight = 0.1f, m_cloudOpacity = wet ? 0.9f : 0.3f, m_psystems = ps });
            // Repeating a name is how the weighting is written here: Clear is four of Meadows' six
            // entries. GetEnv needs the environments added above, so this must come after them.
            foreach (var (biome, names) in new[]
                {
                    (Heightmap.Biome.Meadows, "Clear Clear Clear Clear Misty Rain"), (Heightmap.Biome.Swamp, "Rain LightRain Misty"),
                    (Heightmap.Biome.Mountain, "Snow SnowStorm Clear"), (Heightmap.Biome.Ocean, "Clear Clear Rain ThunderStorm"),
                })
                env.m_biomes.Add(new BiomeEnvSetup { m_biome = biome, m_environments = names.Split(' ').Select(n => new EnvEntry { m_environment = n, m_env = env.GetEnv(n) }).ToList() });
            var sun = Part("Sun", world, Vector3.up * 100f, "Default").AddComponent<Light>();
            sun.type = LightType.Directional;
            env.m_dirLight = sun;
            env.m_clouds = Part("Clouds", world, Vector3.up * 500f, "skybox").AddComponent<MeshRenderer>();
            env.m_clouds.sharedMaterial = new Material(Shader.Find("Custom/Clouds"));
            RenderSettings.skybox = new Material(Shader.Find("Custom/SkyboxProcedural"));
            // The sky tint, horizon and moon colours start out white.
            foreach (var prop in new[] { "_SkyTint", "_HorizonColor", "_MoonColor" }) RenderSettings.skybox.SetColor(prop, Color.white);
        }

        private static GameObject Particles(string name, Transform world)
        {
            var go = Part(name, world, Vector3.zero, "effect");
            var ps = go.AddComponent<ParticleSystem>();
            // The system is built inactive at 500 particles a second; the environments that list
            // it take care of it.
            ps.emission.rateOverTime = 500f;
            go.SetActive(false);
            return go;
        }

        internal static void RegisterVerbs()
        {
            new Terminal.ConsoleCommand("sleep", "- lies down in the nearest bed", args =>
            {
                var p = Player.m_localPlayer;
                // The nearest bed by straight distance. Without a bed, or when lying down fails,
                // the answer says so.
                var bed = Object.FindObjectsOfType<Bed>().OrderBy(b => Vector3.Distance(b.transform.position, p.transform.position)).FirstOrDefault();
                args.Context.AddString(bed && bed.Interact(p, false, false) ? "in bed" : "could not lie down");
            });
            new Terminal.ConsoleCommand("event", "[name] - starts a raid at the player", args =>
            {
                // The raid starts at the player, defaults to army_eikthyr when no name is given,
                // and forces the Misty environment.
                RandEventSystem.instance.SetRandomEvent(new RandomEvent { m_name = args.Length > 1 ? args[1] : "army_eikthyr", m_forceEnvironment = "Misty" },
                    Player.m_localPlayer.transform.position);
                // The answer reads the running raid back, so a raid that did not start shows none.
                args.Context.AddString("raid: " + (RandEventSystem.instance.GetCurrentRandomEvent()?.m_name ?? "none"));
            });
            new Terminal.ConsoleCommand("stopevent", "- ends the running raid", args =>
            {
                RandEventSystem.instance.ResetRandomEvent();
                args.Context.AddString("raid: none");
            });
        }
    }
}
