using System.Collections.Generic;
using NaturalForces.Core;
using UnityEngine;

namespace NaturalForces.Hazards
{
    /// <summary>
    /// Server-side director. While a storm event with a lightning profile is active, it rolls
    /// every frame and for every player whether a strike or a wind gust happens. Each request
    /// goes with a random seed to that player's client, which resolves it (StrikeResolver).
    ///
    /// INTENSITY PROFILE (see LightningProfile):
    ///  - intensify: towards the end, a few strikes in the distance, in the storm direction.
    ///  - peak: the storm arrives. From 30 % of the phase on, a growing share of strikes
    ///    targets the player. Whether such a strike actually hits is decided on the client,
    ///    after warnings and exposure.
    ///  - fading: the strikes move off behind the player.
    /// </summary>
    public static class LightningDirector
    {
        /// <summary>
        /// RPC name the director sends requests under; the client handler reads the same field
        /// order that SendRequest writes.
        /// </summary>
        public const string RpcHazardRequest = "NF_HazardReq";

        public const int KindStrike = 0;
        public const int KindGust = 1;

        /// <summary>
        /// Reused every tick and cleared first, so no list is allocated per frame.
        /// </summary>
        private static readonly List<long> _targets = new List<long>();

        /// <summary>Server only; runs once per frame.</summary>
        public static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            EventState state = EventDirector.Current;
            LightningProfile profile = state.IsActive ? state.Definition?.Lightning : null;
            if (profile == null) return;

            double now = EventDirector.Now;
            double dayLength = EventDirector.DayLengthSec;
            LightningProfile.Rates rates = profile.For(state.Phase, state.PhaseProgress(now, dayLength),
                Plugin.LightningAmount.Value);
            // Nothing to roll this frame, so target collection is skipped too.
            if (rates.StrikesPerMinute <= 0f && rates.GustsPerMinute <= 0f) return;

            float dt = Time.deltaTime;
            CollectTargets();

            foreach (long peer in _targets)
            {
                // Per-frame chance from a rate: rate/60 * dt. At 60 strikes/min and 60 fps that is
                // 1/60 per frame, about one strike per second per player. At most one strike per
                // player per frame.
                if (Random.value < rates.StrikesPerMinute / 60f * dt)
                {
                    // The server decides only whether a strike is aimed at the player; the client
                    // decides whether it hits.
                    bool targeted = Random.value < rates.TargetedShare;
                    SendRequest(peer, KindStrike, targeted, rates.FrontDistance, rates.Spread);
                }
                if (Random.value < rates.GustsPerMinute / 60f * dt)
                {
                    // For gusts the two floats are the min and max search radius around the
                    // player, here 20 to 80 m.
                    SendRequest(peer, KindGust, false, 20f, 80f);
                }
            }
        }

        private static void CollectTargets()
        {
            _targets.Clear();
            // A listen-server host has no peer entry, so its own routed id is added. Peers without
            // a character yet are skipped.
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
                _targets.Add(ZRoutedRpc.instance.m_id);
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && peer.m_characterID != ZDOID.None)
                    _targets.Add(peer.m_uid);
            }
        }

        private static void SendRequest(long peer, int kind, bool targeted, float a, float b)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(kind);
            pkg.Write(targeted);
            pkg.Write(a);
            pkg.Write(b);
            // The client takes all its randomness for this request from one System.Random built on
            // this seed.
            pkg.Write(Random.Range(int.MinValue, int.MaxValue)); // seed for the client dice roll
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcHazardRequest, pkg);
        }

        /// <summary>
        /// Console command "nf strike" [me|near|hit|far|gust]. It sends a test event to the
        /// sender.
        /// </summary>
        public static string DebugStrike(long sender, string[] args)
        {
            if (ZRoutedRpc.instance == null) return "Keine Verbindung.";
            string mode = args.Length >= 2 ? args[1].ToLowerInvariant() : "me";
            switch (mode)
            {
                case "gust":
                    SendRequest(sender, KindGust, false, 15f, 50f);
                    return "Sturmböe ausgelöst.";
                case "near":
                    SendRequest(sender, KindStrike, false, 0f, 35f);
                    return "Blitz in deiner Nähe ausgelöst.";
                case "hit":
                    // front < 0 on a targeted strike makes the client hit directly, skipping
                    // warnings and exposure.
                    SendRequest(sender, KindStrike, true, -1f, 0f);
                    return "Direkter Treffer auf dich ausgelöst (ohne Warnungen)!";
                case "far":
                    SendRequest(sender, KindStrike, false, 700f, 150f);
                    return "Blitz am Horizont (aus der Sturmrichtung) ausgelöst.";
                default:
                    // Targeted with front 0 goes through the normal warning and exposure rules.
                    SendRequest(sender, KindStrike, true, 0f, 0f);
                    return "Gezielter Blitz ausgelöst – erst Warnungen daneben, Treffer erst nach "
                        + "längerer Zeit im Freien während eines Sturms ('nf strike hit' trifft sofort).";
            }
        }
    }
}
