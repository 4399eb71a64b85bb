// Replacement of the modding library (Jotunn): Main, the network compatibility attribute and the configuration manager attributes.
using System;
using BepInEx;

namespace Jotunn
{
    // A plain library here, not a loaded plug-in: the attribute only lets the loader stand-in see that a plug-in
    // referencing this assembly has its dependency on the library.
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.0.0";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced = 0,
        VersionCheckOnly = 1,
        EveryoneMustHaveMod = 2,
        ClientMustHaveMod = 3,
        ServerMustHaveMod = 4,
        OnlySyncWhenInstalled = 5,
    }

    public enum VersionStrictness
    {
        None = 0,
        Major = 1,
        Minor = 2,
        Patch = 3,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; set; }
        public VersionStrictness EnforceSameVersion { get; set; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}

// Tags for a settings entry, read by a configuration manager (global namespace, as the library ships it).
public sealed class ConfigurationManagerAttributes
{
    public bool IsAdminOnly;
}
