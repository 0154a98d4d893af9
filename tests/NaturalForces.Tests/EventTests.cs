/*
 * Drives the event plugin in the same in-process game host. Reset runs before every fact; facts
 * then issue nf commands through Nf, advance game time with Run("wait …") or Run("skiptime …"),
 * and read back EventDirector.Current, the shared log, the config file and the plan file. Network
 * facts add a peer, feed packages into ZRoutedRpc.Receive and read what that peer received.
 * Because the host and its state are shared by all facts, every change to config values, the admin
 * list, the server flag or peers is undone in finally. The German messages are compared verbatim.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Host;
using NaturalForces.Compat;
using NaturalForces.Core;
using NaturalForces.Hazards;
using UnityEngine;
using Xunit;
using static TestHost;

namespace NaturalForces.Tests
{
    // The start, the event's life and the nf command, sync, catalogue, planner, calendar, blood moon, patches.
    public class EventTests
    {
        /// <summary>
        /// Reset runs before each fact, so each one starts with no running event.
        /// </summary>
        public EventTests() => Reset();

        /// <summary>
        /// Reads Current anew on every use, so it also shows a state that was replaced by a client
        /// update.
        /// </summary>
        private static EventState Now => EventDirector.Current;
        /// <summary>
        /// The fraction of the current phase that has elapsed, taken from the host clock and the
        /// day length.
        /// </summary>
        private static float Progress => Now.PhaseProgress(EventDirector.Now, EventDirector.DayLengthSec);

        /// <summary>
        /// Writes the kind, then the argument count, then each argument; Request("cmd", "stop")
        /// writes "cmd", 1, "stop".
        /// </summary>
        private static ZPackage Request(string kind, params string[] args)
        {
            var pkg = new ZPackage();
            pkg.Write(kind);
            pkg.Write(args.Length);
            foreach (var a in args) pkg.Write(a);
            return pkg;
        }

        /// <summary>
        /// Returns the latest package the peer got on that RPC; Last throws if none arrived.
        /// </summary>
        private static ZPackage Last(ZNetPeer peer, string method) => peer.m_received.Last(r => r.Key == method).Value.ReadPackage();

        [Fact]
        public void Start_WritesTheConfigRegistersNfAppliesThePatchesAndLogs()
        {
            // The load line also reports whether the seasons plugin was found.
            Assert.Contains("Natural Forces 0.2.0 geladen. Seasons: gefunden", Log);
            string cfg = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "brirevio.NaturalForces.cfg"));
            foreach (var section in new[] { "[General]", "[Schedule]", "[Hazards]", "[BloodMoon]", "[Atmosphere]", "[Audio]", "[Music]", "[Debug]" })
                Assert.Contains(section, cfg);
            Assert.Contains("EarliestStartTime = 0.3", cfg);
            Assert.True(Terminal.commands.ContainsKey("nf"));
            // Only methods with a patch owned by this plugin's GUID are counted, sorted so that
            // patch order does not matter.
            var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid))
                .Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n);
            Assert.Equal(new[] { "Bed.CheckEnemies", "EnvMan.GetEnvironmentOverride", "EnvMan.SetEnv", "EnvMan.SetTargetWind", "MusicMan.UpdateMusic",
                "RandEventSystem.SetRandomEvent", "Visibility.Of", "WearNTear.RPC_Damage" }, patched);
        }

        [Fact]
        public void Start_WithoutTheOptionalPluginsTheCalendarFallsBackAndLevelsStayVanilla()
        {
            // Runs a separate host without the three optional plugins; its script prints the
            // status, spawns a horde of 2 and waits 3 seconds.
            string output = RunHost("nf status\nnf bm spawn 2\nwait 3\n", "--without", "Seasons", "--without", "FarLands", "--without", "StarLevelSystem");
            Assert.Contains("Seasons: nicht installiert (Fallback)", output);
            // The fallback calendar uses 10 days per season and begins at year 1, spring, day 1.
            Assert.Contains("Quelle: Fallback (10 Tage/Jahreszeit)", output);
            Assert.Contains("Jahr 1, Frühling Tag 1/10", output);
            Assert.DoesNotContain("FarLands-Anbindung", output);
            Assert.Contains("Blutmond-Horde (2)", output);
            Assert.DoesNotContain("StarLevelSystem gefunden", output);
            // Without the level plugin, neither a found line nor modifier lines appear.
            Assert.DoesNotContain("Modifikator", output);
        }

        [Fact]
        public void Event_RunsThroughItsPhasesAndEndsByItself()
        {
            Assert.StartsWith("[NF] 'test' (Testevent (kurz)) gestartet: Phase A", Nf("start test"));
            // For a 1200 s day the test event's omens last 60 s, so 61 s reach Intensify, 180 s
            // more pass Fading into Recovery, and 60 s more end it.
            Assert.Equal((EventPhase.Omens, 60.0), (Now.Phase, System.Math.Round(Now.PhaseSeconds(EventPhase.Omens, 1200), 3)));
            Run("skiptime 61");
            Assert.Equal(EventPhase.Intensify, Now.Phase);
            Run("skiptime 180");
            Assert.Equal(EventPhase.Recovery, Now.Phase);
            Assert.Contains("Event 'test': Phase D (Fading).", Log);
            Run("skiptime 60");
            Assert.False(Now.IsActive);
            Assert.Contains("Event 'test' beendet.", Log);
        }

        [Fact]
        public void Command_PhaseSpeedPauseResumeStatusListStopAndUsage()
        {
            Nf("start test");
            // Phase letters ignore case, and a jump starts the new phase at 0%.
            Assert.Contains("Phase C (Peak) 0%", Nf("phase c"));
            Run("wait 3");
            float before = Progress;
            Nf("speed 10");
            Assert.Equal(10f, Now.Speed);
            // The expected jump is 10 × 0.02 / 60 ≈ 0.0033, a 0.02 step at speed 10 over a 60 s
            // phase.
            Assert.Equal(before + 10f * 0.02f / 60f, Progress, 1e-4f);
            Run("wait 1");
            // One more second at speed 10 adds about 10/60 ≈ 0.167, hence the range 0.15 to 0.19.
            Assert.InRange(Progress - before, 0.15f, 0.19f);
            Assert.Contains("PAUSIERT", Nf("pause"));
            float paused = Progress;
            Run("wait 2");
            // While paused, Progress does not move at all, so an exact comparison holds.
            Assert.Equal(paused, Progress);
            Nf("resume");
            Run("wait 1");
            Assert.True(Progress > paused);
            string status = Nf("status");
            Assert.Contains("Event: test (Testevent (kurz))   Phase C (Peak)", status);
            Assert.Contains("Quelle: Seasons-Mod", status);
            Assert.Contains("Blitzgefahr:", status);
            string list = Nf("list");
            foreach (var id in new[] { "bloodmoon", "eerienight", "firestorm", "odinswrath", "stormsurge", "superstorm (Supersturm, auto)", "test" })
                Assert.Contains(id, list);
            // An unknown id, a bad phase letter, a non-numeric speed, an unknown subcommand and
            // empty input all produce the usage text.
            foreach (var wrong in new[] { "start nope", "phase F", "speed fast", "bogus", "" })
                Assert.StartsWith("[NF] Benutzung: nf list | start <id>", Nf(wrong));
            Assert.Equal("[NF] 'test' beendet.", Nf("stop"));
            // Once stopped, commands that need an event report that none is running.
            Assert.Equal("[NF] Es läuft kein Event.", Nf("phase C"));
        }

        [Fact]
        public void Command_OnlyAdminsControlEventsAndTheSenderGetsTheReply()
        {
            var peer = ZNet.instance.AddPeer("10.0.0.7", "Bob");
            try
            {
                Nf("start test");
                // A peer that is not an admin gets a refusal, and the event keeps running.
                ZRoutedRpc.instance.Receive(peer.m_uid, "NF_Request", Request("cmd", "stop"));
                Assert.StartsWith("Keine Berechtigung: nur Admins", Last(peer, "NF_Reply").ReadString());
                Assert.True(Now.IsActive);
                // With the peer's address on the admin list, the same request stops the event; the
                // reply goes to that peer without the console's "[NF]" prefix.
                ZNet.instance.m_adminList.Add("10.0.0.7");
                ZRoutedRpc.instance.Receive(peer.m_uid, "NF_Request", Request("cmd", "stop"));
                Assert.Equal("'test' beendet.", Last(peer, "NF_Reply").ReadString());
                Assert.False(Now.IsActive);
            }
            finally
            {
                ZNet.instance.m_adminList.Remove("10.0.0.7");
                ZNet.instance.Disconnect(peer);
            }
        }

        [Fact]
        public void Sync_AJoiningClientGetsTheStateEveryChangeGoesToAllAndAnotherVersionIsRefused()
        {
            var peer = ZNet.instance.AddPeer("10.0.0.8", "Cid");
            try
            {
                Nf("start superstorm");
                // A sync request answers the asking peer with the current id, phase and seed.
                ZRoutedRpc.instance.Receive(peer.m_uid, "NF_Request", Request("sync"));
                var state = EventState.Read(Last(peer, "NF_State"));
                Assert.Equal(("superstorm", EventPhase.Omens, Now.Seed), (state.EventId, state.Phase, state.Seed));
                // A phase change on the server sends the new state to the peer unasked.
                Nf("phase D");
                Assert.Equal(EventPhase.Fading, EventState.Read(Last(peer, "NF_State")).Phase);

                // This process as a client: the server's states arrive.
                ZNet.instance.m_isServer = false;
                // A package that starts with version 4 is refused with a log line and leaves the
                // local state unchanged.
                var old = new ZPackage();
                old.Write(4);
                ZRoutedRpc.instance.Receive(peer.m_uid, "NF_State", old);
                Assert.Contains("Event-Zustand mit unbekannter Version 4 empfangen – Server und Client haben unterschiedliche Mod-Versionen?", Log);
                Assert.Equal(EventPhase.Fading, Now.Phase);
                // A well-formed state written by EventState.Write replaces the local state.
                var sent = new EventState { EventId = "bloodmoon", Phase = EventPhase.Peak, PhaseStartTime = EventDirector.Now, Seed = 7, Revision = 1 };
                var pkg = new ZPackage();
                sent.Write(pkg);
                ZRoutedRpc.instance.Receive(peer.m_uid, "NF_State", pkg);
                Assert.Equal(("bloodmoon", EventPhase.Peak, 7), (Now.EventId, Now.Phase, Now.Seed));
            }
            finally
            {
                ZNet.instance.m_isServer = true;
                ZNet.instance.Disconnect(peer);
            }
        }

        [Fact]
        public void Catalogue_SevenEventsWithCaseFreeIdsAndPhaseShares()
        {
            // Ids are kept lower case and sorted, and lookup ignores case, so "SuperStorm" starts
            // superstorm.
            Assert.Equal(new[] { "bloodmoon", "eerienight", "firestorm", "odinswrath", "stormsurge", "superstorm", "test" }, EventRegistry.All.Select(d => d.Id));
            Nf("start SuperStorm");
            Assert.Equal("superstorm", Now.EventId);
            var def = Now.Definition;
            // At speed 1 the five phase lengths add up to exactly one 1200 s day: 420 + 240 + 180
            // + 120 + 240.
            Assert.Equal(new[] { 420.0, 240, 180, 120, 240 }, new[] { EventPhase.Omens, EventPhase.Intensify, EventPhase.Peak, EventPhase.Fading, EventPhase.Recovery }
                .Select(p => System.Math.Round(def.PhaseSeconds(p, 1200, 1f), 3)));
            // Blood moon may start between 0.43 and 0.5 of the day, and its Peak uses the vanilla
            // boss_eikthyr music.
            Assert.Equal((0.43f, 0.5f, "boss_eikthyr"), EventRegistry.TryGet("BloodMoon", out var moon) ? (moon.StartTimeMin.Value, moon.StartTimeMax.Value, moon.PeakVanillaMusic) : default);
            // Only these two events are picked by the planner.
            Assert.Equal(new[] { "bloodmoon", "superstorm" }, EventRegistry.All.Where(d => d.AutoSchedule).Select(d => d.Id));
        }

        [Fact]
        public void Calendar_FollowsTheSeasonsPlugin()
        {
            var info = Compat.SeasonProvider.Get();
            Assert.True(info.FromSeasonsMod);
            // 12000 s is ten 1200 s days in a 40-day year; day 35 becomes (35 + 10 − 1) % 40 + 1 =
            // 5.
            Run("skiptime 12000");
            var later = Compat.SeasonProvider.Get();
            Assert.Equal((info.DayOfYear + 10 - 1) % 40 + 1, later.DayOfYear);
            // Each season spans 10 days, so the season index is (day − 1) / 10.
            Assert.Equal((Compat.NfSeason)((later.DayOfYear - 1) / 10), later.Season);
            Assert.Contains($"{later.Season.GermanName()} Tag {later.DayInSeason}/10", Nf("status"));
        }

        [Fact]
        public void Planner_StartsThePlannedEventInItsDaytimeAndKeepsThePlanFile()
        {
            Plugin.ScheduleEnabled.Value = true;
            // The weather check is turned off, so only the time of day matters; 0.44 lies inside
            // the blood moon window of 0.43 to 0.5.
            Plugin.RequireNiceWeather.Value = false;
            try
            {
                Run("tod 0.44");
                Assert.Contains("Termin auf heute gesetzt", Nf("plan now"));
                Run("wait 1");
                Assert.Contains(Log, l => l.StartsWith("Automatischer Start: '" + Now.EventId + "'"));
                Assert.Contains(Now.EventId, new[] { "superstorm", "bloodmoon" });
                // Exactly one plan file exists; it records that the plan is done, that the running
                // event is automatic, and the running state.
                string file = Directory.GetFiles(Path.Combine(BepInEx.Paths.ConfigPath, "NaturalForces")).Single();
                string plan = File.ReadAllText(file);
                Assert.Contains("done=1", plan);
                Assert.Contains("activeIsAuto=1", plan);
                Assert.Matches("activeState=.+", plan);
                Assert.Contains("Erledigt: ja", Nf("plan"));
                int day = Compat.SeasonProvider.Get().WorldDay;
                // Stopping empties activeState, clears the auto flag and stores today's world day
                // as lastAutoEnd.
                Nf("stop");
                plan = File.ReadAllText(file);
                Assert.Contains("activeIsAuto=0", plan);
                Assert.Contains("lastAutoEnd=" + day, plan);
                // Removing carriage returns and appending a newline lets an empty activeState
                // match even on the last line.
                Assert.Contains("activeState=\n", plan.Replace("\r", "") + "\n");
                Assert.Contains("' sofort als automatisches Jahres-Event gestartet.", Nf("plan force"));
                Assert.True(Now.IsActive);
            }
            finally
            {
                Plugin.ScheduleEnabled.Value = false;
                Plugin.RequireNiceWeather.Value = true;
            }
        }

        [Fact]
        public void Planner_WaitsForDaylightNoRaidAndNiceWeatherOrPatience()
        {
            Plugin.ScheduleEnabled.Value = true;
            try
            {
                // 0.9 lies outside the daytime window, so the planner waits and shows the current
                // time.
                Run("tod 0.9");
                Nf("plan now");
                Run("wait 1");
                Assert.Contains("Status: warte auf die passende helle Tageszeit (jetzt 0.90", Nf("plan"));
                Run("tod 0.44");
                // A running raid blocks the start until stopevent ends it.
                Run("event army_eikthyr");
                Nf("plan now");
                Run("wait 1");
                Assert.Contains("Status: warte, bis der Raid 'army_eikthyr' vorbei ist", Nf("plan"));
                Run("stopevent");
                // At this spot the weather is rain, light rain or mist, which holds the start
                // while the weather check is on.
                Run("goto 80 0");
                Nf("plan now");
                Run("wait 1");
                Assert.Matches("Status: warte auf schönes Wetter \\(gerade: (Rain|LightRain|Misty)\\)", Nf("plan"));
                Assert.False(Now.IsActive);
                // After another 3600 s, back at daytime, the event starts despite the weather.
                Run("skiptime 3600");
                Run("tod 0.44");
                Run("wait 6");
                Assert.True(Now.IsActive);
            }
            finally { Plugin.ScheduleEnabled.Value = false; }
        }

        [Fact]
        public void Planner_ResumesARunningEventAfterARestartAndKeepsThePauseBetweenEvents()
        {
            Nf("start superstorm");
            Nf("phase C");
            // Leaving the world clears the current event; entering again resumes it with the same
            // phase and phase start time.
            double start = Now.PhaseStartTime;
            GameHost.LeaveWorld();
            Assert.False(Now.IsActive);
            GameHost.EnterWorld();
            Run("wait 1");
            Assert.Contains("Laufendes Event 'superstorm' (Phase C) wird nach dem Neustart fortgesetzt.", Log);
            Assert.Equal((EventPhase.Peak, start), (Now.Phase, Now.PhaseStartTime));
            Nf("stop");

            var info = Compat.SeasonProvider.Get();
            string file = Directory.GetFiles(Path.Combine(BepInEx.Paths.ConfigPath, "NaturalForces")).Single();
            // Plans superstorm from day 1 of this year, not done yet, with the last automatic
            // event ended two world days ago, so the planner waits out a pause shown as 2/10.
            File.WriteAllLines(file, new[] { "year=" + info.YearIndex, "event=superstorm", "earliestDay=1", "done=0", "lastAutoEnd=" + (info.WorldDay - 2) });
            Plugin.ScheduleEnabled.Value = true;
            try
            {
                GameHost.LeaveWorld();
                GameHost.EnterWorld();
                Run("wait 6");
                Assert.Contains("Status: Pause seit dem letzten Event (2/10 Tage)", Nf("plan"));
            }
            finally { Plugin.ScheduleEnabled.Value = false; }
        }

        [Fact]
        public void BloodMoon_NoSleepingFromDuskToDawn()
        {
            Nf("start bloodmoon");
            // In the omen phase the bed still works; from phase B the bed check reports enemies
            // and the player is thrown out, and in phase E sleeping works again.
            Assert.Equal(new[] { "in bed" }, Run("sleep"));
            var kicked = Run("nf phase B");
            Assert.Contains("[Center] [msg_bedenemiesnearby]", kicked);
            Assert.False(Player.m_localPlayer.InBed());
            Assert.Equal(new[] { "[Center] [msg_bedenemiesnearby]", "could not lie down" }, Run("sleep"));
            Nf("phase E");
            Assert.Equal(new[] { "in bed" }, Run("sleep"));
        }

        [Fact]
        public void BloodMoon_HordesComeInPeakWithStarsAndSizeAndModifiersThroughStarLevelSystem()
        {
            // Twenty spawns a minute fills a horde within 20 s; with the champion off, only normal
            // mobs appear.
            Plugin.BloodMoonSpawnsPerMinute.Value = 20f;
            Plugin.BloodMoonChampion.Value = false;
            try
            {
                Nf("start bloodmoon");
                Nf("phase C");
                int modifiers = Log.Count(l => l.StartsWith("Modifikator "));
                Run("wait 20");
                var horde = Horde();
                Assert.InRange(horde.Count, 2, 8);
                foreach (var mob in horde)
                {
                    // Spawn points are 28 to 45 m from the player on the ground plane; every mob
                    // is level 2 or 3 and hunts the player.
                    var d = mob.GetComponent<BaseAI>().m_spawnPoint - Player.m_localPlayer.transform.position;
                    Assert.InRange(new Vector2(d.x, d.z).magnitude, 28f, 45f);
                    Assert.InRange(mob.GetLevel(), 2, 3);
                    Assert.True(mob.GetComponent<BaseAI>().m_huntPlayer);
                }
                Assert.Contains(horde, mob => mob.transform.localScale == Vector3.one * 1.8f);
                // Modifier lines must number at least one per enlarged mob and at most three per
                // mob.
                Assert.InRange(Log.Count(l => l.StartsWith("Modifikator ")) - modifiers, horde.Count(m => m.transform.localScale.x > 1f), 3 * horde.Count);
            }
            finally
            {
                Plugin.BloodMoonSpawnsPerMinute.Value = 2f;
                Plugin.BloodMoonChampion.Value = true;
            }
        }

        [Fact]
        public void BloodMoon_TheChampionIsAnnouncedByThreeStrikesAtTheStartOfPeak()
        {
            // Bolts that already existed are left out; Count runs before every frame so that
            // short-lived bolts are caught, and it is unhooked in finally.
            var before = Object.FindObjectsOfType<LightningBolt>().Select(b => b.GetInstanceID()).ToList();
            var bolts = new System.Collections.Generic.HashSet<int>();
            void Count() { foreach (var b in Object.FindObjectsOfType<LightningBolt>()) bolts.Add(b.GetInstanceID()); }
            FrameLoop.BeforeFrame += Count;
            try
            {
                Nf("start bloodmoon");
                Nf("phase C");
                Run("wait 5");
            }
            finally { FrameLoop.BeforeFrame -= Count; }
            Assert.Equal(3, bolts.Except(before).Count());
            Assert.Contains("Blutmond-Champion: Greydwarf_Elite, Stufe 9.", Log);
            Assert.True(Now.ChampionArrived);
            // Exactly one horde mob is the champion: level 9 at three times the normal scale.
            Assert.Single(Horde(), c => c.GetLevel() == 9 && c.transform.localScale == Vector3.one * 3f);
        }

        [Fact]
        public void BloodMoon_StarsAreGivenInPeakAndTakenBackAfter()
        {
            Plugin.BloodMoonChampion.Value = false;
            try
            {
                Nf("start bloodmoon");
                Nf("phase C");
                Run("spawn Greydwarf");
                var greydwarf = Character.GetAllCharacters().Single(c => c.name.StartsWith("Greydwarf"));
                Run("wait 7");
                // A mob already present gains a level during Peak and loses it again within 2.5 s
                // of Fading.
                Assert.Equal(2, greydwarf.GetLevel());
                Nf("phase D");
                Run("wait 2.5");
                Assert.Equal(1, greydwarf.GetLevel());
            }
            finally { Plugin.BloodMoonChampion.Value = true; }
        }

        [Fact]
        public void BloodMoon_TheHordeHuntsThePlayerAndLeavesAfterTheMoonOnceNoPlayerIsNear()
        {
            // A non-numeric count falls back to 3, and bm alone prints its own usage.
            Assert.Contains("Blutmond-Horde (3)", Nf("bm spawn abc"));
            Assert.Equal("[NF] Benutzung: nf bm spawn [Anzahl] | nf bm champion", Nf("bm"));

            // Reset again, because the horde spawned above is still in the world.
            Reset();
            Plugin.BloodMoonChampion.Value = false;
            try
            {
                Nf("start bloodmoon");
                Nf("phase B");
                Nf("bm spawn 1");
                var mob = Horde().Single();
                int level = mob.GetLevel();
                Run("wait 3");
                Nf("phase C");
                Run("wait 8");
                // A mob spawned in phase B keeps its level through Peak and has closed in on the
                // player.
                Assert.Equal(level, mob.GetLevel());
                Assert.True(Vector3.Distance(mob.transform.position, Player.m_localPlayer.transform.position) < 4f);
                var zdo = mob.m_nview.GetZDO();
                Run("goto 300 -100");                // out of range when the moon ends
                Nf("stop");
                Run("wait 3");
                Run("goto 90 0");                    // loaded again, no player near
                Run("wait 5");
                // With no player near after the reload, the mob's ZDO is destroyed, not just
                // unloaded.
                Assert.Null(ZDOMan.instance.GetZDO(zdo.m_uid));
            }
            finally { Plugin.BloodMoonChampion.Value = true; }
        }

        [Fact]
        public void Patches_NoRaidDuringAnEventAndAManualStartEndsOne()
        {
            // Starting an event ends the running raid, and a raid asked for later is suppressed.
            Assert.Equal(new[] { "raid: army_eikthyr" }, Run("event army_eikthyr"));
            Nf("start test");
            Assert.Contains("Laufender Raid 'army_eikthyr' wird für die Naturgewalt beendet.", Log);
            Assert.Equal(new[] { "raid: none" }, Run("event army_theelder"));
            Assert.Contains("Raid 'army_theelder' unterdrückt – es läuft gerade 'test'.", Log);
        }

        [Fact]
        public void Patches_LightningNeverTakesABuildingBelowMinStructureHealth()
        {
            var roof = Object.FindObjectsOfType<WearNTear>().Single(w => w.name == "piece_roof");
            Plugin.LightningStructureDamage.Value = 2000f;
            try
            {
                Run("goto 12 0");
                Nf("strike hit");
                // Even at 2000 damage a strike leaves the roof at 250, and a second hit takes no
                // more; the player stays at 100 health.
                Assert.Equal(250f, roof.GetHealth(), 0.01f);
                Nf("strike hit");
                Assert.Equal(250f, roof.GetHealth(), 0.01f);
                Assert.Equal(100f, Player.m_localPlayer.GetHealth());
            }
            finally
            {
                Plugin.LightningStructureDamage.Value = 120f;
                // Puts the roof's health back to 1000 for later facts.
                roof.m_nview.GetZDO().Set(ZDOVars.s_health, 1000f);
            }
        }
    }

}
