// Replacement for Jotunn's attributes: NetworkCompatibility (what peers must have) and the
// ConfigurationManagerAttributes a config entry carries as a tag.
using System;
using BepInEx.Configuration;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }

    public enum AdminOnlyStrictness { IfOnServer, Always }

    // Admin-only config entries are synced from the server; Always locks them on every client.
    [AttributeUsage(AttributeTargets.Class)]
    public class SynchronizationModeAttribute : Attribute
    {
        public SynchronizationModeAttribute(AdminOnlyStrictness enforceAdminOnly) { EnforceAdminOnly = enforceAdminOnly; }
        public AdminOnlyStrictness EnforceAdminOnly { get; }
    }

    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
        public int? Order;
        public Action<ConfigEntryBase> CustomDrawer;
        public bool? Browsable;
        public string Category;
        public string Description;
        public string DispName;
        public bool? ReadOnly;
        public bool? IsAdvanced;
    }
}
