/*
 * Drives the storm mod through console commands and simulated frames, then checks its sky,
 * weather, sounds, music, lightning and hail. Each test starts from the state the constructor
 * leaves. It starts an event, moves it to a phase with Nf, advances time with Run, and reads the
 * live game objects, render settings and status text. Sounds and bolts are found by object name or
 * type. Watch collects the ones created while a step runs, and Voice reads one layer's line from
 * the music manager's status. A test that changes a plugin setting puts it back in finally,
 * because later tests expect the defaults.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NaturalForces.Atmosphere;
using NaturalForces.Audio;
using NaturalForces.Core;
using NaturalForces.Hazards;
using UnityEngine;
using Xunit;
using static TestHost;

namespace NaturalForces.Tests
{
    // Sky and weather, sound banks, music, lightning, distant thunder and hail.
    public class FxTests
    {
        public FxTests()
        {
            // xUnit builds a new instance of the class for every test, so this reset runs before
            // each one.
            Reset();
            Plugin.LightningAmount.Value = 0f; // no strikes but the ones a test sends
            Run("wait 5");                     // the last event's sky and sound are gone
        }

        private static string Env => EnvMan.instance.GetCurrentEnvironment().m_name;
        private static Player Me => Player.m_localPlayer;
        /// <summary>
        /// Matches the exact object name "NF_Sfx_" plus the bank, so the banks' sources are told
        /// apart only by that name.
        /// </summary>
        private static IEnumerable<AudioSource> Sounds(string bank) => Object.FindObjectsOfType<AudioSource>().Where(s => s.gameObject.name == "NF_Sfx_" + bank);
        private static string Voice(string layer)
        {
            // Status lines are keyed as event id slash layer. A line matches when the name is
            // followed by a colon or by " (", the form placeholder layers take, e.g.
            // "test/C_4_tension (Platzhalter): 0% → 0%". The result is null when the layer has no
            // line.
            string name = EventDirector.Current.EventId + "/" + layer;
            return LayeredMusicManager.FormatStatus().Split('\n').FirstOrDefault(l => l.Contains(name + ":") || l.Contains(name + " ("))?.Trim();
        }
        /// <summary>
        /// Treats both colors as one four-component vector, so the combined difference must stay
        /// under 0.001; the message shows both.
        /// </summary>
        private static void Near(Color a, Color b) => Assert.True(((Vector4)a - (Vector4)b).magnitude < 1e-3f, a + " " + b);

        // Counts what appears in the frames a test runs.
        private static HashSet<int> Watch(System.Func<IEnumerable<Object>> what, System.Action run)
        {
            // Ids of the objects present before the run are removed at the end, so only objects
            // created during it are returned.
            var before = what().Select(o => o.GetInstanceID()).ToList();
            var seen = new HashSet<int>();
            // Runs before every frame, so an object created and destroyed within the run is still
            // counted by its id.
            void Look() { foreach (var o in what()) seen.Add(o.GetInstanceID()); }
            FrameLoop.BeforeFrame += Look;
            // One more look after the run catches objects from its last frame. The finally unhooks
            // the handler even when run throws.
            try { run(); Look(); }
            finally { FrameLoop.BeforeFrame -= Look; }
            seen.ExceptWith(before);
            return seen;
        }

        [Fact]
        public void Atmosphere_EachPhaseBringsItsWeatherAdaptedToBiomeAndSeason()
        {
            Nf("start superstorm");
            Nf("phase B");                 // 240 s: rain from 0.3, thunderstorm from 0.85
            // 80 s into the 240 s phase is 0.33 of it, past the 0.3 where rain begins. DesiredEnv
            // is what the mod asks for, Env what the game shows.
            Run("skiptime 80");
            Assert.Equal(("Rain", "Rain"), (AtmosphereController.DesiredEnv, Env));
            Assert.Equal(30f, EnvMan.instance.m_transitionDuration);
            // 80 + 130 = 210 s is 0.875 of the phase, past 0.85.
            Run("skiptime 130");
            Assert.Equal("ThunderStorm", Env);
            // At z = 400 the same phase shows as SnowStorm instead.
            Run("goto 0 400");
            Run("wait 0.1");
            Assert.Equal("SnowStorm", Env);
            Run("goto 0 0");
            Nf("phase D");                 // 120 s: rain from 0.6
            // 80 s of the 120 s phase is 0.67, past 0.6.
            Run("skiptime 80");
            Assert.Equal("Rain", Env);
            Nf("phase E");                 // the game's own weather from 0.3
            Run("skiptime 80");
            // Null means the mod no longer asks for a weather of its own.
            Assert.Null(AtmosphereController.DesiredEnv);
            Nf("stop");
            // Advances time in up to 40 steps of 1200 s until the season provider reports winter.
            // The same phase then brings Snow instead of Rain.
            for (int day = 0; day < 40 && Compat.SeasonProvider.Get().Season != Compat.NfSeason.Winter; day++) Run("skiptime 1200");
            Nf("start superstorm");
            Nf("phase B");
            Run("skiptime 80");
            Assert.Equal("Snow", Env);
            Nf("stop");
            Run("wait 5");
            // After the event the transition time is back to 2 s, down from the 30 s held during
            // it.
            Assert.Equal(2f, EnvMan.instance.m_transitionDuration);
        }

        [Fact]
        public void Atmosphere_FogLightWindAndRainFollowTheStormAndReturnAfter()
        {
            // Setting the storm's side to east makes the direction checks below predictable; the
            // finally restores "Random".
            Plugin.StormFrom.Value = "E";
            try
            {
                Run("tod 0.5");
                Nf("start superstorm");
                Nf("phase C");
                Run("skiptime 90");
                Run("wait 15");   // the wind turns over a few seconds, from any side
                Assert.Equal(1f, AtmosphereController.Weight);
                // From the east means StormFrom points along +x, and the wind then blows toward
                // -x.
                Assert.True((AtmosphereController.StormFrom - Vector3.right).magnitude < 1e-4f);
                Assert.Equal(0.05f, RenderSettings.fogDensity, 1e-4f);   // FarLands no longer thins it
                Near(new Color(0.08f, 0.09f, 0.10f), RenderSettings.fogColor);
                var env = EnvMan.instance.GetCurrentEnvironment();
                // Sunlight is 8% of the current environment's day intensity, to within 0.01.
                Assert.Equal(env.m_lightIntensityDay * 0.08f, EnvMan.instance.m_dirLight.intensity, 0.01f);
                Assert.Equal(1f, EnvMan.instance.m_clouds.material.GetFloat(EnvMan.s_opacity));
                Assert.True(Vector3.Dot(EnvMan.instance.GetWindDir(), Vector3.left) > 0.9f);
                Assert.True(EnvMan.instance.GetWindIntensity() > 0.8f);
                var rain = env.m_psystems.GetComponent<ParticleSystem>();
                // During the peak the rain emits at a multiplier of 2000 with room for 4000
                // particles. After stop it drops to 500 and 1000.
                Assert.Equal((2000f, 4000), (rain.emission.rateOverTimeMultiplier, rain.main.maxParticles));
                Assert.Contains("Atmosphäre: 100%   Wunsch-Wetter: ThunderStorm", Nf("status"));
                Nf("stop");
                Run("wait 5");
                Assert.Equal((0f, 500f, 1000), (AtmosphereController.Weight, rain.emission.rateOverTimeMultiplier, rain.main.maxParticles));
                Assert.True(RenderSettings.fogDensity < 0.01f);
                Assert.Contains("Wetter-Umgebungen: Clear, Misty, Rain, LightRain, ThunderStorm, Snow", Nf("env"));
            }
            finally { Plugin.StormFrom.Value = "Random"; }
        }

        [Fact]
        public void Atmosphere_TheBloodMoonNightHasARedSkyAndAGiantMoon()
        {
            Plugin.BloodMoonChampion.Value = false;
            try
            {
                Run("tod 0");
                Nf("start bloodmoon");
                Nf("phase C");
                Run("skiptime 180");
                Run("wait 5");
                var sky = RenderSettings.skybox;
                // The tint is three quarters of the way from white to deep red: red 1 − 0.75·0.1 =
                // 0.925, green 1 − 0.75·0.92 = 0.31, blue 1 − 0.75·0.9 = 0.325.
                Near(Color.Lerp(Color.white, new Color(0.9f, 0.08f, 0.1f), 0.75f), sky.GetColor("_SkyTint"));
                Near(new Color(1f, 0.02f, 0.06f), sky.GetColor("_MoonColor"));
                var moon = GameObject.Find("NF_SuperMoon");
                Assert.True(moon.transform.Find("disc").gameObject.activeSelf);
                // The moon object sits more than 1000 m up with its disc shown.
                Assert.True(moon.transform.position.y > 1000f);
                Nf("stop");
                // Nine seconds after stop the moon object is destroyed, and the same skybox
                // material read above has its tint back at white.
                Run("wait 9");
                Assert.Null(GameObject.Find("NF_SuperMoon"));
                Assert.Equal(Color.white, sky.GetColor("_SkyTint"));
            }
            finally { Plugin.BloodMoonChampion.Value = true; }
        }

        [Fact]
        public void SoundBanks_LoadAtStartReloadAndAMissingFolderIsSilent()
        {
            // The test setup has one clip in each of these banks, and the log line lists every
            // bank with its count.
            Assert.Contains(Log, l => l.StartsWith("Soundeffekte geladen: ") && l.Contains("thunder (1)") && l.Contains("hail_roof (1)") && l.Contains("gust (1)"));
            // The only clip in lightning_crack is named "blank", so any random draw from that bank
            // returns it.
            Assert.Equal("blank", SoundBank.Random("lightning_crack").name);
            string gust = Path.Combine(SoundBank.SfxRoot, "gust"), away = gust + ".away";
            // With the folder moved aside, a reload leaves the gust bank empty, so Random returns
            // null, while the other banks still load.
            Directory.Move(gust, away);
            try
            {
                Assert.Equal("Musik und Soundeffekte werden neu geladen.", Nf("reload"));
                Assert.Null(SoundBank.Random("gust"));
                Assert.NotNull(SoundBank.Random("thunder"));
            }
            finally
            {
                // Moved back and reloaded in finally so later tests have the gust bank, which the
                // last assertion confirms.
                Directory.Move(away, gust);
                Nf("reload");
            }
            Assert.NotNull(SoundBank.Random("gust"));
        }

        [Fact]
        public void Music_LayersEnterByPhaseAndTheGamesMusicIsDucked()
        {
            Nf("start test");
            Run("wait 0.5");
            var vanilla = MusicMan.instance.m_musicSource;
            // Half a second in, the game's own music is still at full volume.
            Assert.Equal(1f, vanilla.volume, 0.02f);
            Nf("phase C");
            Run("wait 2");
            Assert.EndsWith("→ 100%", Voice("C_1_drone_dark"));
            // The tension layer starts with its group but holds 0% until 30 s later.
            Assert.Equal("test/C_4_tension (Platzhalter): 0% → 0%", Voice("C_4_tension")); // started with its group, silent
            // With duck strength 1 the game's music falls to zero.
            Assert.Equal(0f, vanilla.volume, 0.01f);
            Run("skiptime 30");
            Run("wait 1");
            Assert.EndsWith("→ 100%", Voice("C_4_tension"));
            Nf("phase D");
            Run("skiptime 30");
            // Phase D lowers the dark drone's target to half.
            Assert.EndsWith("→ 50%", Voice("C_1_drone_dark"));
            Nf("stop");
            Run("wait 3");
            Assert.Equal(1f, vanilla.volume);

            // A strength of 0.5 halves the game's volume instead of silencing it; the finally
            // restores 1.
            Plugin.VanillaDuckStrength.Value = 0.5f;
            try
            {
                Nf("start test");
                Nf("phase B");
                Run("wait 3");
                Assert.Equal(0.5f, vanilla.volume, 0.01f);
            }
            finally { Plugin.VanillaDuckStrength.Value = 1f; }
        }

        [Fact]
        public void Music_AnEventStartedAgainWhileItsMusicFadesGetsAllItsLayers()
        {
            Nf("start test");
            Nf("phase C");
            Run("wait 2");
            // Stop begins the music fade. Starting the same event again within it must still bring
            // up its first layers.
            Nf("stop");
            Nf("start test");
            Run("wait 0.1");
            Assert.NotNull(Voice("A_drone"));
            // A new layer beside one still playing starts with it.
            Nf("phase C");
            Run("wait 1");
            // The wind layer's status line must not carry the stopped marker, so it joined the
            // layer still playing beside it.
            Assert.DoesNotContain("gestoppt", Voice("C_2_wind"));
        }

        [Fact]
        public void Music_AnEventWithoutMusicLeavesTheGamesMusic()
        {
            // With placeholder music off and reloaded, firestorm has no layers, so the game's
            // music stays at full volume.
            Plugin.PlaceholderMusic.Value = false;
            try
            {
                Nf("reload");
                Nf("start firestorm");
                Nf("phase C");
                Run("wait 3");
                Assert.Equal(1f, MusicMan.instance.m_musicSource.volume);
            }
            finally
            {
                Plugin.PlaceholderMusic.Value = true;
                // Reloading after the setting is restored brings the placeholder layers back for
                // later tests.
                Nf("reload");
            }
        }

        [Fact]
        public void Music_FilesOfAnEventOrItsPlaceholderFolderComeFirstAndPreviewPlaysThem()
        {
            // Creates an event folder and a placeholder folder, fills them with copies of the
            // single blank thunder clip, and deletes both in finally.
            string music = MusicLibrary.MusicRoot, own = Path.Combine(music, "firestorm"), ph = Path.Combine(music, "_placeholder", "eerienight");
            Directory.CreateDirectory(own);
            Directory.CreateDirectory(ph);
            string blank = Directory.GetFiles(Path.Combine(SoundBank.SfxRoot, "thunder")).Single();
            File.Copy(blank, Path.Combine(own, "A_wind.wav"));
            // Cstorm.wav has no underscore after its phase letter, so it is logged as ignored.
            File.Copy(blank, Path.Combine(own, "Cstorm.wav"));
            File.Copy(blank, Path.Combine(ph, "B_low.wav"));
            try
            {
                Nf("reload");
                // The first call starts the preview. The same command a frame later is checked for
                // its answer, which lists the loaded layers by phase.
                Nf("music firestorm A");
                Run("wait 0.1");
                Assert.Equal("Musik-Vorschau: firestorm Phase A – Schichten: A:A_wind", Nf("music firestorm A"));
                Assert.Contains("Musikdatei ignoriert (Name muss mit A_ bis E_ beginnen): " + Path.Combine(own, "Cstorm.wav"), Log);
                Run("wait 2");
                Assert.StartsWith("firestorm/A_wind:", Voice("A_wind"));
                Assert.Equal("Musik-Vorschau beendet.", Nf("music off"));
                Nf("music eerienight B");
                Run("wait 0.1");
                // The layer from the placeholder folder is marked with a trailing asterisk.
                Assert.Equal("Musik-Vorschau: eerienight Phase B – Schichten: B:B_low*", Nf("music eerienight B"));
                Nf("music off");
                // An unknown event id gets the usage text.
                Assert.Equal("Benutzung: nf music <id> <A–E> | nf music off", Nf("music nope A"));
            }
            finally
            {
                Directory.Delete(own, true);
                Directory.Delete(ph, true);
                Nf("reload");
            }
        }

        [Fact]
        public void Music_TheBloodMoonsBossMusicWaitsForTheChampion()
        {
            Nf("start bloodmoon");
            Nf("phase C");
            Run("wait 1");
            // The dark drone is at full while the boss layer still targets 0%; the whole status
            // goes into the assertion message.
            Assert.True(Voice("B_1_drone_dark").EndsWith("→ 100%"), LayeredMusicManager.FormatStatus());
            Assert.Contains("→ 0%", Voice("vanilla_boss_eikthyr"));
            Run("wait 3");
            // Within four seconds the champion has arrived and the boss layer has reached 100%.
            Assert.True(EventDirector.Current.ChampionArrived);
            Assert.Equal("bloodmoon/vanilla_boss_eikthyr (Platzhalter): 100% → 100%", Voice("vanilla_boss_eikthyr"));
        }

        [Fact]
        public void Lightning_TheServerSendsStrikesAtTheProfilesRateAndTheyFlashTheSky()
        {
            // The constructor set lightning to 0; 1 lets the server send the profile's strikes.
            Plugin.LightningAmount.Value = 1f;
            Nf("start superstorm");
            Nf("phase C");
            Run("skiptime 90");       // Peak at 0.5: 60 a minute
            float flash = 0f;
            // Keeps the brightest flash seen in any frame of the wait.
            void Look() => flash = Mathf.Max(flash, AtmosphereController.Flash);
            FrameLoop.BeforeFrame += Look;
            HashSet<int> bolts;
            try { bolts = Watch(() => Object.FindObjectsOfType<LightningBolt>(), () => Run("wait 20")); }
            finally { FrameLoop.BeforeFrame -= Look; }
            // At 60 a minute, 20 s gives about 20 strikes; 8 to 40 spans half to double that.
            Assert.InRange(bolts.Count, 8, 40);
            Assert.True(flash > 0.1f);
        }

        [Fact]
        public void Lightning_NearMissesAndStElmosFireComeBeforeAHit()
        {
            Nf("start superstorm");
            Nf("phase C");
            // The first three strikes at the player are warnings: no damage, and all three are
            // counted.
            for (int i = 0; i < 3; i++) Nf("strike me");
            Assert.Equal(100f, Me.GetHealth());
            Assert.Contains("3/3 Warnungen", StrikeResolver.FormatStatus());
            // After 15.5 s the St Elmo's fire object is on the player, and a strike still does no
            // harm.
            Run("wait 15.5");
            Assert.NotNull(Me.transform.Find("NF_ElmsFire"));
            Nf("strike me");
            Assert.Equal(100f, Me.GetHealth());
            Run("wait 5.5");
            // 5.5 s later a strike hits for 29.5 to 40 health. The status shows 1/3 warnings, and
            // the fire is gone a frame later.
            Nf("strike me");
            Assert.InRange(Me.GetHealth(), 60f, 70.5f);
            Assert.Contains("1/3 Warnungen", StrikeResolver.FormatStatus());
            Run("wait 0.1");
            Assert.Null(Me.transform.Find("NF_ElmsFire"));
        }

        [Fact]
        public void Lightning_DamageFallsOffResistanceCountsARoofShieldsAndTreesFall()
        {
            Nf("strike hit");
            // An unresisted hit takes 32.5 to 40 health.
            Assert.InRange(Me.GetHealth(), 60f, 67.5f);
            Me.m_health = 100f;
            Me.m_damageModifiers.m_lightning = HitData.DamageModifier.Resistant;
            try
            {
                Nf("strike hit");
                // Resistant halves that range: 16.25 to 20.
                Assert.InRange(Me.GetHealth(), 80f, 83.75f);
            }
            finally { Me.m_damageModifiers.m_lightning = HitData.DamageModifier.Normal; }
            Me.m_health = 100f;
            // At (12, 0) the player is under a roof, and the strike takes nothing.
            Run("goto 12 0");
            Nf("strike hit");
            Assert.Equal(100f, Me.GetHealth());

            // With a fell chance of 1 the struck tree is felled; the finally restores 0.7.
            Plugin.LightningTreeFellChance.Value = 1f;
            try
            {
                var tree = Host.NaturalWorld.Tree(new Vector3(-40f, 32f, -20f));
                Run("goto -42 -20");
                var logs = Watch(() => Object.FindObjectsOfType<TreeLog>(), () => Nf("strike hit"));
                // A destroyed Unity object converts to false, so the tree is gone and exactly one
                // new log appeared.
                Assert.False(tree);
                Assert.Single(logs);
            }
            finally { Plugin.LightningTreeFellChance.Value = 0.7f; }
        }

        [Fact]
        public void Lightning_BoltCrackAndThunderAfterTheSoundsTravel()
        {
            Nf("strike near");
            Assert.NotEmpty(Object.FindObjectsOfType<LightningBolt>());
            Assert.NotEmpty(Sounds("lightning_crack"));
            Assert.True(GameCamera.instance.m_shakeIntensity > 0f);
            Run("wait 1");
            // Watch separates the thunder source made by the far strike from any left over from
            // the near one.
            var far = Watch(() => Sounds("thunder"), () => Assert.StartsWith("[NF] Blitz am Horizont", Nf("strike far")));
            var thunder = Sounds("thunder").Single(s => far.Contains(s.GetInstanceID()));
            // Sound travels at 343 m/s, so thunder 686 m off waits 2 s plus the 0.15 s offset
            // before it advances.
            float delay = Vector3.Distance(thunder.transform.position, Camera.main.transform.position) / 343f + 0.15f;
            Assert.True(thunder.isPlaying);
            // The source already counts as playing, but its time stays at 0 through the delay.
            Assert.Equal(0f, thunder.time);
            Run("wait " + (delay + 0.1f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            Assert.True(thunder.time > 0f);
            // The far strike creates no crack sound.
            Assert.DoesNotContain(Sounds("lightning_crack"), s => far.Contains(s.GetInstanceID()));
        }

        [Fact]
        public void Lightning_AGustFellsATreeDownwind()
        {
            Run("goto 0 -150");
            // Eight trees on a 30 m circle around the player, 45° apart: i = 2 gives (30, 32,
            // −150).
            var ring = Enumerable.Range(0, 8).Select(i => Host.NaturalWorld.Tree(new Vector3(30f * Mathf.Sin(i * Mathf.PI / 4f), 32f, -150f + 30f * Mathf.Cos(i * Mathf.PI / 4f)))).ToList();
            var logs = Watch(() => Object.FindObjectsOfType<TreeLog>(), () =>
            {
                // Gusts are sent up to 20 times, stopping as soon as any tree of the ring falls.
                for (int i = 0; i < 20 && ring.All(t => t); i++) Assert.Equal("[NF] Sturmböe ausgelöst.", Nf("strike gust"));
            });
            // Exactly one tree fell. Its log lies along the wind's horizontal direction within
            // about 8°, since cos 8° ≈ 0.99.
            Assert.Equal(7, ring.Count(t => t));
            var log = Object.FindObjectsOfType<TreeLog>().Single(l => logs.Contains(l.GetInstanceID()));
            var wind = EnvMan.instance.GetWindDir();
            Assert.True(Vector3.Dot(log.transform.forward, new Vector3(wind.x, 0f, wind.z).normalized) > 0.99f);
            Assert.NotEmpty(Sounds("gust"));
        }

        [Fact]
        public void DistantThunder_RollsFromTheStormsSideAndNoneEarlyInTheOmens()
        {
            Nf("start superstorm");
            // The first 60 s of the event bring no thunder at all.
            Assert.Empty(Watch(() => Sounds("thunder"), () => Run("wait 60")));
            Nf("phase B");
            var rolls = Watch(() => Sounds("thunder"), () => Run("wait 120"));
            // Two minutes of phase B bring at least one roll and at most 30.
            Assert.InRange(rolls.Count, 1, 30);
            var from = AtmosphereController.StormFrom;
            foreach (var s in Sounds("thunder").Where(s => rolls.Contains(s.GetInstanceID())))
            {
                var d = s.transform.position - Camera.main.transform.position;
                // Every roll comes from within 35° of the storm's direction, measured flat from
                // the camera.
                Assert.True(Vector3.Angle(new Vector3(d.x, 0f, d.z), from) <= 35.1f);
            }
            // Distant thunder creates no bolts.
            Assert.Empty(Object.FindObjectsOfType<LightningBolt>());
        }

        [Fact]
        public void Hail_HurtsInTheOpenNotUnderARoofWhereItsSoundChanges()
        {
            Nf("start superstorm");
            Nf("phase C");
            Run("skiptime 90");
            Run("wait 4");
            // Hail is at full intensity. The first loop is the open-air sound at 0.9, the second
            // the roof sound, silent.
            Assert.Equal(1f, HailController.Intensity);
            var loops = GameObject.Find("NF_Hail").GetComponents<AudioSource>();
            Assert.Equal((0.9f, 0f), (loops[0].volume, loops[1].volume));
            float health = Me.GetHealth();
            Run("wait 5");
            // Five seconds in the open cost about 15 health, 3 a second, give or take 3.1.
            Assert.Equal(health - 15f, Me.GetHealth(), 3.1f);
            Assert.Contains("Hagel: 100%", Nf("status"));
            // Under the roof, a second passes before health is read; the next five seconds take
            // nothing, the loops swap and the open one stops.
            Run("goto 12 0");
            Run("wait 1");
            health = Me.GetHealth();
            Run("wait 5");
            Assert.Equal(health, Me.GetHealth());
            Assert.Equal((0f, 1f), (loops[0].volume, loops[1].volume));
            Assert.False(loops[0].isPlaying);
        }
    }
}
