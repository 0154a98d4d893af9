/*
 * Keeps one world event as a single shared state and moves it along on the server. Start gives the
 * event a seed and a storm direction, Tick moves it through its phases against the world clock and
 * ends it after Recovery, and the console commands can stop it, jump to a phase, change its speed
 * or pause it. Every server change clones the old state first and then goes through Commit, which
 * raises the revision, broadcasts the new state and announces it. Clients only take over the
 * server's state through ApplyRemoteState and announce it, without broadcasting or counting up.
 * StateChanged listeners get the old state and the new one.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using NaturalForces.BloodMoon;
using NaturalForces.Compat;
using NaturalForces.Hazards;
using NaturalForces.Net;
using NaturalForces.Patches;
using UnityEngine;

namespace NaturalForces.Core
{
    /// <summary>
    /// The life of an event: the server starts it, moves it through the phases A–E by their
    /// lengths and ends it; every change goes to all players (NetSync) and to StateChanged.
    /// Clients take the server's state as it arrives.
    /// </summary>
    public static class EventDirector
    {
        /// <summary>Compass labels of the storm's origin, 45° apart; 0° is north (+Z).</summary>
        private static readonly string[] Directions = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };

        /// <summary>
        /// Start, End, Restore and ApplyRemoteState replace this object as a whole, while Tick,
        /// SetChampionArrived and the console commands change it in place. That is why those
        /// mutating paths clone it before they touch it.
        /// </summary>
        private static EventState _current = new EventState();

        /// <summary>The running event, or an inactive state; never null.</summary>
        public static EventState Current => _current;

        /// <summary>The world's time, one clock for server and clients.</summary>
        public static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

        /// <summary>
        /// The length of a day in world seconds. It falls back to 1200 when there is no EnvMan or
        /// when its value is zero or negative, so phase lengths never come out as zero.
        /// </summary>
        public static double DayLengthSec => EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0 ? EnvMan.instance.m_dayLengthSec : 1200.0;

        /// <summary>Raised with a copy of the old state and the new one.</summary>
        public static event Action<EventState, EventState> StateChanged;

        /// <summary>
        /// Only the server moves the phase on. Clients follow through the broadcast, and a paused
        /// or inactive event stays where it is.
        /// </summary>
        public static void Tick()
        {
            // Leaving the world ends the event here; the plan file keeps it for the next start.
            if (ZNet.instance == null)
            {
                // The state is replaced without Commit, so nothing is broadcast and StateChanged
                // is not raised.
                if (_current.IsActive) _current = new EventState();
                return;
            }
            if (!ZNet.instance.IsServer() || !_current.IsActive || _current.Paused) return;
            // An active state whose definition cannot be resolved has no phase lengths to go by,
            // so it is ended instead.
            if (_current.Definition == null)
            {
                End();
                return;
            }
            // A loop, so that a time jump (sleep, wait) moves through every phase it passed.
            double now = Now, day = DayLengthSec;
            // Each pass compares the scaled time spent in the current phase with that phase's
            // length for the current day length.
            while (_current.IsActive && _current.ScaledElapsed(now) >= _current.PhaseSeconds(_current.Phase, day))
            {
                // One clone and one Commit per passed phase, so listeners see every step and a
                // jump over two phases gives two broadcasts.
                EventState old = _current.Clone();
                // Recovery is the last phase, so running past its end ends the event instead of
                // counting Phase past it.
                if (_current.Phase == EventPhase.Recovery)
                {
                    End();
                    return;
                }
                // The start moves forward by the phase's length divided by Speed, not to now. For
                // example, a 600 s phase at speed 2 moves the start by 300 s, so time already past
                // the boundary counts toward the next phase.
                _current.PhaseStartTime += _current.PhaseSeconds(_current.Phase, day) / _current.Speed;
                _current.Phase++;
                Commit(old);
            }
        }

        /// <summary>
        /// The public way to start an event. Unlike the console's start, it does not end a running
        /// raid first.
        /// </summary>
        public static void StartAuto(EventDefinition def) => Start(def);

        /// <summary>
        /// Replaces any running event without ending it first. Listeners see the old event as the
        /// previous state.
        /// </summary>
        private static void Start(EventDefinition def)
        {
            EventState old = _current.Clone();
            int seed;
            // Random.Range with int bounds excludes the maximum, and the loop keeps drawing until
            // the seed is not 0.
            do seed = UnityEngine.Random.Range(int.MinValue, int.MaxValue); while (seed == 0);
            // The configured compass label is looked up among Directions. For example, "SE" has
            // index 3 and gives 135°, and a value that is not in the list gives -1, so a random
            // angle is drawn instead.
            int dir = Array.IndexOf(Directions, Plugin.StormFrom.Value);
            _current = new EventState
            {
                EventId = def.Id,
                Phase = EventPhase.Omens,
                PhaseStartTime = Now,
                Speed = 1f,
                LengthDays = Plugin.EventLengthDays.Value,
                Seed = seed,
                StormAngle = dir >= 0 ? dir * 45f : UnityEngine.Random.Range(0f, 360f),
                Revision = old.Revision,
            };
            Commit(old);
        }

        private static void End()
        {
            EventState old = _current.Clone();
            // An inactive state that keeps the revision, so that the end still counts up from the
            // last number.
            _current = new EventState { Revision = old.Revision };
            Commit(old);
        }

        /// <summary>Server: takes over a saved state as it is (its times are world time).</summary>
        public static void Restore(EventState state)
        {
            EventState old = _current.Clone();
            // Taking the higher revision keeps a restored state from counting below what clients
            // have already seen; Commit then adds one to it.
            state.Revision = Math.Max(state.Revision, old.Revision);
            _current = state;
            Commit(old);
        }

        /// <summary>Client: the server's state replaces the local one.</summary>
        public static void ApplyRemoteState(EventState state)
        {
            // The replaced object itself is passed on as the old state, without a clone, and the
            // server's revision is kept as it came.
            EventState old = _current;
            _current = state;
            Announce(old);
        }

        public static void SetChampionArrived()
        {
            // Only the server sets the flag, only while an event runs, and only once per event, so
            // repeated calls send nothing.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !_current.IsActive || _current.ChampionArrived) return;
            EventState old = _current.Clone();
            _current.ChampionArrived = true;
            Commit(old);
        }

        public static string DirectionName(float angleDeg)
        {
            // Repeat brings any angle into 0–360, the division and rounding pick the nearest 45°
            // step, and % 8 turns step 8 back into N. For example, 350° gives 7.78, which rounds
            // to 8 and becomes 0, N; -100° becomes 260°, which gives 5.78, rounds to 6 and names
            // W.
            int i = Mathf.RoundToInt(Mathf.Repeat(angleDeg, 360f) / 45f) % 8;
            return Directions[i];
        }

        private static void Commit(EventState old)
        {
            // The revision always counts from the state before the change, even when _current is a
            // new object.
            _current.Revision = old.Revision + 1;
            // The state is broadcast before the local announcement, so local listeners act after
            // the players have been sent the change.
            NetSync.BroadcastState(_current);
            Announce(old);
        }

        private static void Announce(EventState old)
        {
            // Only a change of event or of phase is logged; speed, pause and champion changes are
            // not.
            if (Plugin.LogStateChanges.Value && (old.EventId != _current.EventId || old.Phase != _current.Phase))
            {
                Plugin.Log.LogInfo(_current.IsActive
                    ? $"Event '{_current.EventId}': Phase {_current.Phase.Letter()} ({_current.Phase})."
                    : $"Event '{old.EventId}' beendet.");
            }
            StateChanged?.Invoke(old, _current);
        }

        // ---------- console (server side of 'nf') ----------

        private const string Usage = "Benutzung: nf list | start <id> | stop | phase <A–E> | speed <x> | pause | resume | status"
            + " | plan [reroll|now|force] | bm spawn [Anzahl] | bm champion | strike [me|near|hit|far|gust]"
            + " | music <id> <A–E> | music off | reload | env";

        /// <summary>
        /// The subcommand is matched in lower case, while its argument keeps its case for the id
        /// and number parsing. The sender is passed only to the blood moon and strike commands.
        /// </summary>
        public static string ExecuteServerCommand(string[] args, long sender)
        {
            string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            string arg = args.Length > 1 ? args[1] : "";
            double now = Now;
            switch (sub)
            {
                // These three get the full argument array and build their own answers.
                case "plan": return YearPlanner.Command(args);
                case "bm": return BloodMoonController.DebugCommand(sender, args);
                case "strike": return LightningDirector.DebugStrike(sender, args);
                case "list":
                    return "Events: " + string.Join(", ", EventRegistry.All.Select(d => d.Id + " (" + d.Name + (d.AutoSchedule ? ", auto" : "") + ")"));
                case "status": return Status();
                // An unknown or missing id gives the usage text. A known one restarts even while
                // another event runs.
                case "start":
                    if (!EventRegistry.TryGet(arg, out EventDefinition def)) return Usage;
                    if (Plugin.BlockRaidsDuringEvent.Value) RaidControl.EndRunningRaid();
                    Start(def);
                    return $"'{def.Id}' ({def.Name}) gestartet: Phase A, Sturm aus {DirectionName(_current.StormAngle)}.";
            }
            // Any other word gets the usage text; the remaining verbs all need a running event.
            if (sub != "stop" && sub != "phase" && sub != "speed" && sub != "pause" && sub != "resume") return Usage;
            if (!_current.IsActive) return "Es läuft kein Event.";
            // One clone serves all the verbs below. Stop returns before the shared Commit because
            // End commits by itself.
            EventState old = _current.Clone();
            switch (sub)
            {
                case "stop":
                    End();
                    return $"'{old.EventId}' beendet.";
                case "phase":
                    if (!EventPhaseExt.TryParse(arg, out EventPhase phase)) return Usage;
                    _current.Phase = phase;
                    // The chosen phase starts over from now, whichever phase was running.
                    _current.RestartPhase(now);
                    break;
                case "speed":
                    // The invariant culture makes "1.5" parse the same way on every system locale.
                    if (!float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float speed)) return Usage;
                    _current.SetSpeedKeepingProgress(speed, now);
                    break;
                default:
                    // The default branch only ever sees pause or resume, since the check above
                    // lets no other word through.
                    _current.SetPaused(sub == "pause", now);
                    break;
            }
            Commit(old);
            return Status();
        }

        private static string Status()
        {
            var sb = new StringBuilder();
            EventState s = _current;
            if (!s.IsActive) sb.AppendLine("Kein Event aktiv.");
            else
            {
                double now = Now, day = DayLengthSec;
                // The remaining scaled seconds divided by Speed give world seconds. For example, a
                // 600 s phase with 450 scaled seconds spent at speed 3 leaves 50 s; the printed
                // value is clamped at 0.
                double left = (s.PhaseSeconds(s.Phase, day) - s.ScaledElapsed(now)) / s.Speed;
                sb.AppendLine($"Event: {s.EventId} ({s.Definition?.Name})   Phase {s.Phase.Letter()} ({s.Phase}) {s.PhaseProgress(now, day) * 100f:0}%"
                    + $"   Intensität {s.Intensity(now, day) * 100f:0}%   Tempo x{s.Speed:0.##}{(s.Paused ? "   PAUSIERT" : "")}");
                sb.AppendLine($"Sturm aus {DirectionName(s.StormAngle)}   Phase endet in {Math.Max(0, left):0} s");
            }
            sb.Append(SeasonProvider.FormatStatus());
            return sb.ToString();
        }
    }
}
