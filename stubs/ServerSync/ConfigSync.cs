// Stand-in for the ServerSync library (no registry serves it): ConfigSync makes the server's values
// of the entries added to it win on clients. The server sends them, with the peer's admin flag, to
// each peer that joins and to every peer when one changes; a client takes them on and puts a local
// change back to the server's value.
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace ServerSync
{
    public class ConfigSync
    {
        private static readonly List<ConfigSync> s_all = new List<ConfigSync>();
        private static Harmony s_harmony;

        public readonly string Name;
        public string DisplayName;
        /// <summary>
        /// CurrentVersion and MinimumRequiredVersion are never read in this stub. ServerSync
        /// compares them when a peer connects and turns away a peer whose version does not fit.
        /// </summary>
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public bool IsAdmin { get; private set; }
        public bool InitialSyncDone { get; private set; }
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigEntryBase, string> m_serverValues = new Dictionary<ConfigEntryBase, string>();

        public ConfigSync(string name)
        {
            Name = name;
            s_all.Add(this);
            if (s_harmony != null) return;
            s_harmony = new Harmony("ServerSync");
            s_harmony.Patch(AccessTools.Method(typeof(ZNet), "Awake"), postfix: new HarmonyMethod(typeof(ConfigSync), nameof(RegisterRPCs)));
            s_harmony.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.AddPeer)), postfix: new HarmonyMethod(typeof(ConfigSync), nameof(PeerJoined)));
        }

        public ConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> entry)
        {
            m_entries.Add(entry);
            entry.SettingChanged += (_, _) => Changed(entry);
            return entry;
        }

        private static void RegisterRPCs()
        {
            foreach (var sync in s_all) ZRoutedRpc.instance.Register<ZPackage>(sync.Name + " ConfigSync", sync.RPC_ConfigSync);
        }

        private static void PeerJoined(ZNetPeer __result)
        {
            if (!ZNet.instance.IsServer()) return;
            foreach (var sync in s_all) sync.SendTo(__result);
        }

        private void Changed(ConfigEntryBase entry)
        {
            if (!ZNet.instance) return;
            if (ZNet.instance.IsServer())
                foreach (var peer in ZNet.instance.GetPeers()) SendTo(peer);
            else if (m_serverValues.TryGetValue(entry, out var value) && entry.GetSerializedValue() != value)
                entry.SetSerializedValue(value);
        }

        private void SendTo(ZNetPeer peer)
        {
            var pkg = new ZPackage();
            pkg.Write(ZNet.instance.IsAdmin(peer.m_socket.GetHostName()));
            pkg.Write(m_entries.Count);
            foreach (var e in m_entries)
            {
                pkg.Write(e.Definition.Section);
                pkg.Write(e.Definition.Key);
                pkg.Write(e.GetSerializedValue());
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, Name + " ConfigSync", pkg);
        }

        private void RPC_ConfigSync(long sender, ZPackage pkg)
        {
            if (ZNet.instance.IsServer()) return;
            IsAdmin = pkg.ReadBool();
            for (int i = pkg.ReadInt(); i > 0; i--)
            {
                string section = pkg.ReadString(), key = pkg.ReadString(), value = pkg.ReadString();
                var entry = m_entries.Find(e => e.Definition.Section == section && e.Definition.Key == key);
                if (entry == null) continue;
                m_serverValues[entry] = value;
                entry.SetSerializedValue(value);
            }
            InitialSyncDone = true;
        }
    }
}
