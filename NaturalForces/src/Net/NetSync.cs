/*
 * All of the mod's RPC handlers are registered on each new ZRoutedRpc instance, and a connected
 * client asks the server for the event state every three seconds until the first state arrives.
 * The server answers a sync request with the state to that peer only, broadcasts state changes to
 * everyone, and runs console commands for admins. The command result text is returned to the
 * caller's console. Every request uses one wire format: a kind string, a count, then that many
 * strings.
 */
using NaturalForces.Core;
using NaturalForces.Hazards;
using UnityEngine;

namespace NaturalForces.Net
{
    /// <summary>
    /// Event state is server-authoritative: the server owns the timing
    /// (so dedicated servers and modded clients alike see one storm),
    /// clients apply the replicated state. Small packages only.
    /// </summary>
    internal static class NetSync
    {
        private const string RpcState = "NF_State";
        private const string RpcRequest = "NF_Request";
        private const string RpcReply = "NF_Reply";

        private const string SyncRequest = "sync";

        /// <summary>
        /// Compared by reference, so a new ZRoutedRpc instance (a new session) triggers
        /// registration again.
        /// </summary>
        private static ZRoutedRpc _registeredOn;     // per world session
        private static bool _hasInitialState;
        /// <summary>
        /// Starts far in the past so the first request goes out without waiting.
        /// </summary>
        private static float _lastRequestTime = -999f;

        /// <summary>Registers the handlers once per session and asks the server for its state.</summary>
        public static void Tick()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;

            if (!ReferenceEquals(rpc, _registeredOn))
            {
                rpc.Register<ZPackage>(RpcState, OnState);
                rpc.Register<ZPackage>(RpcRequest, OnRequest);
                rpc.Register<ZPackage>(RpcReply, OnReply);
                rpc.Register<ZPackage>("NF_HazardReq", StrikeResolver.OnHazardRequest);
                rpc.Register<ZPackage>("NF_StrikeFx", StrikeResolver.OnStrikeFx);
                rpc.Register<ZPackage>("NF_Elmo", ElmoFx.OnElmo);
                rpc.Register<ZPackage>("NF_BloodSpawnReq", BloodMoon.BloodMoonController.OnSpawnRequest);
                rpc.Register<ZPackage>("NF_ChampionArrived", BloodMoon.BloodMoonController.OnChampionArrived);
                _registeredOn = rpc;
                // Cleared so a client in the new session asks for the state again.
                _hasInitialState = false;
            }

            // once connected, ask the server for the current state
            if (ZNet.instance != null && !ZNet.instance.IsServer()
                && ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected
                && !_hasInitialState
                && Time.unscaledTime - _lastRequestTime > 3f)
            {
                _lastRequestTime = Time.unscaledTime;
                ZPackage pkg = new ZPackage();
                pkg.Write(SyncRequest);
                // An empty argument list, so the package matches the format OnRequest reads.
                pkg.Write(0);
                rpc.InvokeRoutedRPC(RpcRequest, pkg);
            }
        }

        /// <summary>
        /// Forces registration and a new state request on the next Tick.
        /// </summary>
        public static void Reset()
        {
            _registeredOn = null;
            _hasInitialState = false;
            _lastRequestTime = -999f;
        }

        /// <summary>Server pushes a state change to everyone (incl. itself for symmetry).</summary>
        public static void BroadcastState(EventState state)
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            ZPackage pkg = new ZPackage();
            state.Write(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcState, pkg);
        }

        private static void SendStateTo(long peer, EventState state)
        {
            ZPackage pkg = new ZPackage();
            state.Write(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcState, pkg);
        }

        /// <summary>Client asks the server to run a <c>nf_*</c> command (admins only).</summary>
        public static void SendCommandToServer(string[] args)
        {
            // Sent untargeted, like the sync request; the server's answer comes back through
            // OnReply.
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write("cmd");
            pkg.Write(args.Length);
            foreach (string arg in args) pkg.Write(arg);
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcRequest, pkg);
        }

        // ===== handlers =====

        private static void OnState(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()) return; // server is authoritative
            EventState state = EventState.Read(pkg);
            if (state == null) return;
            // Stops the periodic requests in Tick.
            _hasInitialState = true;
            EventDirector.ApplyRemoteState(state);
        }

        private static void OnRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            string kind = pkg.ReadString();
            int count = pkg.ReadInt();
            // every string carries at least one length byte, so the count cannot exceed what is left
            if (count < 0 || count > pkg.Size() - pkg.GetPos()) return;
            string[] args = new string[count];
            for (int i = 0; i < count; i++) args[i] = pkg.ReadString();

            // The arguments are read before this check, even though a sync request ignores them.
            if (kind == SyncRequest)
            {
                SendStateTo(sender, EventDirector.Current);
                return;
            }

            if (kind == "cmd")
            {
                // Only admins reach ExecuteServerCommand; other callers get a refusal text. Either
                // way, a reply goes back to the sender only.
                string result = IsAdmin(sender)
                    ? EventDirector.ExecuteServerCommand(args, sender)
                    : "Keine Berechtigung: nur Admins (adminlist.txt) dürfen Events steuern.";

                ZPackage reply = new ZPackage();
                reply.Write(result);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcReply, reply);
            }
        }

        private static void OnReply(long sender, ZPackage pkg)
        {
            string text = pkg.ReadString();
            if (Console.instance != null)
                Console.instance.Print("[NF] " + text);
        }

        private static bool IsAdmin(long sender)
        {
            // Requests that come from the server's own routed id are always allowed.
            if (sender == ZRoutedRpc.instance.m_id) return true; // server itself
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            // Admin status is checked on the peer socket's host name through ZNet.IsAdmin. An
            // unknown peer or a missing socket counts as not admin.
            return peer?.m_socket != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
        }
    }
}
