/*
 * Tests a tides plugin inside a test host that steps frames, runs console commands and can start
 * separate host runs with season plugins left out. Each test sets world time with At, which steps
 * one frame so the water plane, water volumes and vegetation take that moment's tide. Results are
 * read from object positions, from console and log text, and from the private instance matrices of
 * the vegetation renderers. Tests that change the config or the world put things back in finally
 * blocks, so the next test starts from the Default preset at spawn.
 */
using System.Linq;
using System.Reflection;
using Host;
using Tides.Compatibility;
using Tides.Core;
using Tides.Systems;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tides.Tests
{
    /// <summary>
    /// Tests share one host and its state, so each test undoes what it changes before returning.
    /// </summary>
    public class TidesTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so the host is ensured before every test.
        /// </summary>
        public TidesTests() => TestHost.Ensure();

        /// <summary>
        /// One tide cycle measured in days, that is 12.42 hours out of 24.
        /// </summary>
        private const float Period = 12.42f / 24f;

        // The tide the plugin computes for a world day (day + fraction) at the default amplitude.
        private static float Tide(float day) => Mathf.Sin(day / Period * Mathf.PI * 2f) * 1.4f;

        // Sets the world's time, then runs one frame: the tide of that frame is at this day.
        private static void At(float day)
        {
            // Net time is in seconds at 1200 seconds a day, so day 3.234375 becomes 3881.25 s.
            ZNet.instance.SetNetTime(day * 1200.0);
            FrameLoop.Step();
        }

        private static float Y(string name) => GameObject.Find(name).transform.position.y;

        /// <summary>
        /// Single throws unless exactly one renderer uses the material; m13 of each returned matrix
        /// is that instance's world Y.
        /// </summary>
        private static Matrix4x4[] Plants(string material) => (Matrix4x4[])typeof(InstanceRenderer)
            .GetField("m_instances", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(InstanceRenderer.Instances.Single(r => r.m_material.name == material));

        private static (float, float, float, string) Config() =>
            (TideSystem.TideAmplitude, TideSystem.OceanBaseY, TidesConfig.TideSpeedMultiplier.Value, TidesConfig.TidePresetButtons.Value);

        private static void DefaultConfig()
        {
            // Going through Custom makes Default a real change even when it is already set, so its
            // preset values are applied again.
            TidesConfig.TidePresetButtons.Value = "Custom";
            TidesConfig.TidePresetButtons.Value = "Default";
        }

        [Fact]
        public void Tides_PrintsOffsetBaseAndAmplitude_WithDiagnosticsAlsoLogsConfigAndTime()
        {
            At(3.234375f);
            // At day 3.234375 the phase is 3.234375 / 0.5175 = 6.25 cycles, sin is 1, and the
            // offset is the full 1.4 m.
            Assert.Equal(new[] { "[Tides Info] current tides offset = 1.40m, base ocean level=30m, max tide amplitude=1.4m" }, GameHost.Run("tides"));
            try
            {
                GameHost.Run("tides_diag t");
                GameHost.Run("tides");
                Assert.Contains("[Config Values] base ocean level=30m, amp=1.4m", TestHost.Log);
                // 3.234375 × 1200 = 3881.25 s, which is day 3 at a fraction of 0.234.
                Assert.Contains(TestHost.Log, l => l.StartsWith("[Time] current day=3, m_totalSeconds=3881.") && l.Contains("m_dayLengthSec=1200, m_smoothDayFraction=0.234"));
            }
            finally { Diagnostics.MasterSwitchOff(); }
        }

        [Fact]
        public void TidesDiag_SetsTheChosenFlag_OffClearsAll_NoWordShowsUsage_UnknownWordDoesNothing()
        {
            // A word is accepted by its first letters ("T", "swamp", "v"), case-insensitively, and
            // "0" works as off.
            Assert.Equal(new[] { "Usage: tides_diag off|tides|swampmovement|vegetation" }, GameHost.Run("tides_diag"));
            Assert.Equal(new[] { "Logging enabled. Tides diagnostics ON." }, GameHost.Run("tides_diag T"));
            Assert.Equal(new[] { "Logging enabled. Swamp movement diagnostics ON." }, GameHost.Run("tides_diag swamp"));
            Assert.Equal(new[] { "Logging enabled. Vegetation diagnostics ON." }, GameHost.Run("tides_diag v"));
            // An unknown word prints nothing and leaves every flag as it was, which the next
            // assert relies on.
            Assert.Empty(GameHost.Run("tides_diag xyz"));
            Assert.True(Diagnostics.DebugTidesEnabled && Diagnostics.DebugSwampMovementEnabled && Diagnostics.DebugVegetationEnabled);
            Assert.Equal(new[] { "Logging disabled. All diagnostics OFF." }, GameHost.Run("tides_diag 0"));
            Assert.False(Diagnostics.DebugTidesEnabled || Diagnostics.DebugSwampMovementEnabled || Diagnostics.DebugVegetationEnabled);
        }

        [Fact]
        public void DebugCommands_RaiseEveryInstanceOfTheirPlantBy2Metres_RefusedInTheMainMenu()
        {
            // Instance 1 of the cattails is read before and after, so the test shows that the
            // command moved it.
            float cattail = Plants("vass")[1].m13;
            Assert.Equal(new[] { "tides_debug_cattail command response." }, GameHost.Run("tides_debug_cattail"));
            Assert.Equal(cattail + 2f, Plants("vass")[1].m13, 4);

            // The lilies' +2 m lasts until the next frame puts them back on the tide.
            float lily = Plants("clutter_waterlilies")[2].m13;
            // Runs through the console itself, so the reply is read from the chat buffer instead
            // of being returned.
            global::Console.instance.TryRunCommand("tides_debug_lily");
            Assert.Equal(lily + 2f, Plants("clutter_waterlilies")[2].m13, 4);
            Assert.Equal("tides_debug_lily command response.", global::Console.instance.m_chatBuffer.Last());

            GameHost.LeaveWorld();
            // Outside a world the command is refused, and re-entering in finally restores the
            // world for later tests.
            try { Assert.Equal(new[] { "tides_debug_lily runs only in a loaded world" }, GameHost.Run("tides_debug_lily")); }
            finally { GameHost.EnterWorld(); }
        }

        [Fact]
        public void EnteringAWorld_ClearsTheDiagnosticsOnItsFirstFrame()
        {
            GameHost.Run("tides_diag v");
            GameHost.LeaveWorld();
            // Leaving the world alone keeps the flag set; only the first frame of the new world
            // clears it.
            Assert.True(Diagnostics.DebugVegetationEnabled);
            GameHost.EnterWorld();   // runs the world's first frame
            Assert.False(Diagnostics.DebugVegetationEnabled);
        }

        [Fact]
        public void Tide_EveryFrameMovesThePlaneAndTheWaterVolumes()
        {
            At(3.234375f);
            Assert.Equal(31.4f, Y("WaterPlane"), 3);
            // Each water volume and its surface renderer both move to the plane's height.
            Assert.All(WaterVolume.Instances, w => Assert.Equal((31.4f, 31.4f), (w.transform.position.y, w.m_waterSurface.transform.position.y), new Near()));
            At(3.5f);
            Assert.Equal(30f + Tide(3.5f), Y("WaterPlane"), 3);
        }

        [Fact]
        public void Tide_LeavesOtherLiquidsAlone_AndAmplitudeZeroStopsIt()
        {
            var lava = new GameObject("lava");
            lava.SetActive(false);
            var volume = lava.AddComponent<WaterVolume>();
            volume.m_collider = lava.AddComponent<BoxCollider>();
            volume.m_waterSurface = lava.AddComponent<MeshRenderer>();
            // A volume is told apart from water only by its material, so this one must stay where
            // it is.
            volume.m_waterSurface.sharedMaterial = new Material(Shader.Find("Custom/Lava")) { name = "lava" };
            lava.SetActive(true);
            try
            {
                At(3.234375f);
                // The lava stays at 0 while the plane rises to 31.4 in the same frame.
                Assert.Equal((0f, 31.4f), (lava.transform.position.y, Y("WaterPlane")), new Near());
                GameHost.Run("config Tide Amplitude 0");
                At(3.5f);
                // With amplitude 0 the plane keeps the height the last tide gave it, 31.4, and
                // does not go back to the base of 30.
                Assert.Equal(31.4f, Y("WaterPlane"), 3);
            }
            finally
            {
                Object.DestroyImmediate(lava);
                DefaultConfig();
            }
        }

        [Fact]
        public void Config_ChangesApplyAtOnceAndMarkCustom_PresetButtonsSetTheirValues_Clamped_AdminOnly()
        {
            try
            {
                // Any manual change switches the preset to Custom, and the line shows the preset
                // buttons next to the value.
                Assert.Contains("com.bridanor.Tides.cfg General.Presets = Custom [Default] [Realistic] [Visuals]", GameHost.Run("config Tide Speed Multiplier 2"));
                // Speed multiplier 2 halves the cycle, from 0.5175 to 0.25875 days.
                Assert.Equal(Period / 2f, TideSystem.TidePeriodDays, 5);
                GameHost.Run("config click Realistic");
                Assert.Equal((0.75f, 29.3f, 1f, "Realistic"), Config());
                GameHost.Run("config click Visuals");
                Assert.Equal((2.1f, 28.1f, 1f, "Visuals"), Config());
                GameHost.Run("config click Default");
                Assert.Equal((1.4f, 30f, 1f, "Default"), Config());
                GameHost.Run("config Tide Amplitude 9");
                // Amplitude 9 is clamped to its maximum of 3 and marks the preset as Custom.
                Assert.Equal((3f, 30f, 1f, "Custom"), Config());
                // Setting the preset entry directly works like clicking its button.
                GameHost.Run("config Presets Default");
                Assert.Equal((1.4f, 30f, 1f, "Default"), Config());
                Assert.StartsWith("Maximum tide amplitude in meters.", TidesConfig.TideAmplitude.Description.Description);
                Assert.True(TidesConfig.TideAmplitude.Description.Tags.OfType<Jotunn.Utils.ConfigurationManagerAttributes>().Single().IsAdminOnly);
            }
            finally { DefaultConfig(); }
        }

        [Fact]
        public void Config_TextsAreCzechWhenThatLanguageIsSelected()
        {
            Localization.instance.SetLanguage("Czech");
            try
            {
                // The texts are built again for the new language, and finally builds them again in
                // English.
                TidesConfig.SetupLocalizations();
                Assert.StartsWith("Maximální Rozsah přílivu", Localization.instance.Localize("$tides_amplitude_desc"));
                Assert.Contains("com.bridanor.Tides.cfg General.Presets = Default [Výchozí] [Realistické] [Vizuály]", GameHost.Run("config"));
            }
            finally
            {
                Localization.instance.SetLanguage("English");
                TidesConfig.SetupLocalizations();
            }
        }

        [Fact]
        public void Vegetation_LiliesFollowTheTideWithinTheirLimits_CattailsAreLoweredByDepthOnce()
        {
            // The world's renderers were enabled empty and filled afterwards, as the game's clutter is.
            At(Period * 4.75f);
            var low = Plants("clutter_waterlilies");
            // At 4.75 cycles sin is -1, so the water is at 28.6; lily 2 follows it while lilies 0
            // and 1 stop at their lower limits.
            Assert.Equal((29.8f, 29.2f, 28.6f), (low[0].m13, low[1].m13, low[2].m13), new Near());
            // Cattails do not follow the tide: instance 0 sits at 29.6 and instance 1 is lowered
            // by a depth-scaled amount.
            Assert.Equal((29.6f, 29f - 0.55f / 0.95f * 1.1f), (Plants("vass")[0].m13, Plants("vass")[1].m13), new Near());

            // At 6.25 cycles the tide is at its high of 31.4; the lilies rise within their range
            // and the cattails do not move.
            At(Period * 6.25f);
            Assert.All(Plants("clutter_waterlilies").Take(3), m => Assert.InRange(m.m13, 30.4f, 31.4f));
            Assert.Equal((29.6f, 29f - 0.55f / 0.95f * 1.1f), (Plants("vass")[0].m13, Plants("vass")[1].m13), new Near());
        }

        [Fact]
        public void Swamp_WadingIsSlowedByTheDepthBelowTheBaseLevel()
        {
            // Four whole cycles put the tide at 0, so the water stands at the base level.
            At(Period * 4f);
            try
            {
                GameHost.Run("goto 60 0");
                // At this swamp spot the ground is below the base level, so one second of walking
                // covers 3.60 m.
                Assert.StartsWith("walked 3.60 m in 1.00 s (3.60 m/s)", GameHost.Run("walk 1").Single());
            }
            finally { GameHost.Run("goto 0 0"); }
        }

        [Fact]
        public void Swamp_NoSlowdownOutsideTheSwampOrWhereTheGroundIsAboveTheBaseLevel()
        {
            var player = Player.m_localPlayer;
            try
            {
                player.transform.position = new Vector3(-100f, 10f, 0f);
                // Far outside the swamp the speed passed in comes back unchanged.
                Assert.Equal(4f, SwampMovementSystem.ComputeSwampVariant(player, 4f));
                player.transform.position = new Vector3(60f, 29.6f, 0f);
                // Raising the base to 29.7 puts the 29.6 m ground just below the base.
                GameHost.Run("config Base Ocean Level 29.7");
                Assert.Equal(4f, SwampMovementSystem.ComputeSwampVariant(player, 4f));
            }
            finally
            {
                DefaultConfig();
                GameHost.Run("goto 0 0");
            }
        }

        // Day 31.5 is mid-winter for both season plugins; day 41.5 is spring again.
        private const string Winter = "skiptime 35000\ntod 0.5\ntides\nwater\n";

        [Fact]
        public void WithoutSeasonPlugins_TheTideRunsUnmodifiedInWinter()
        {
            // Both season plugins are left out, so winter does not change the tide.
            string output = TestHost.RunHost(Winter, "--without", "Seasons", "--without", "Seasonality");
            Assert.Contains($"WaterPlane y={30f + Tide(31.5f):0.00}", output);
        }

        [Fact]
        public void Seasons_AFreezeScalesTheTideAndMovesTheBaseTowards30()
        {
            // Seasons' water is half frozen on day 31.5: the tide is halved, the base 28 moves to 29.
            string output = TestHost.RunHost("config Base Ocean Level 28\n" + Winter, "--without", "Seasonality");
            // A half-frozen sea halves the tide, and the reported offset is exactly this halved
            // value.
            float offset = Tide(31.5f) * 0.5f;
            Assert.Contains($"[Tides Info] current tides offset = {offset:F2}m, base ocean level=28m, max tide amplitude=1.4m", output);
            Assert.Contains($"WaterPlane y={29f + offset:0.00}", output);
            Assert.Contains($"WaterVolume_swamp y={29f + offset:0.00} surface y={29f + offset:0.00}", output);
        }

        [Fact]
        public void Seasonality_FrozenWaterSitsAt30_ThawingBringsTheTideBack()
        {
            string output = TestHost.RunHost(Winter + "skiptime 11000\ntod 0.5\nwater\n", "--without", "Seasons");
            Assert.Contains("[Tides] Successfully bound Seasonality compatibility hooks.", output);
            // Frozen water is held at 30 whatever the tide would be.
            Assert.Contains("WaterVolume_sea y=30.00 surface y=30.00", output);
            Assert.Contains("WaterPlane y=30.00", output);
            // The later skiptime brings day 41.5, when the thaw has returned the normal tide.
            Assert.Contains($"WaterPlane y={30f + Tide(41.5f):0.00}", output);
        }

        private class Near : System.Collections.Generic.IEqualityComparer<(float, float)>, System.Collections.Generic.IEqualityComparer<(float, float, float)>
        {
            /// <summary>
            /// Tolerance is 1 mm, enough for float rounding in positions and matrices.
            /// </summary>
            private static bool Eq(float a, float b) => Mathf.Abs(a - b) < 1e-3f;
            public bool Equals((float, float) a, (float, float) b) => Eq(a.Item1, b.Item1) && Eq(a.Item2, b.Item2);
            public bool Equals((float, float, float) a, (float, float, float) b) => Eq(a.Item1, b.Item1) && Eq(a.Item2, b.Item2) && Eq(a.Item3, b.Item3);
            /// <summary>
            /// A constant hash puts every tuple in one bucket, so comparisons always fall through
            /// to Equals and its tolerance.
            /// </summary>
            public int GetHashCode((float, float) o) => 0;
            public int GetHashCode((float, float, float) o) => 0;
        }
    }
}
