// Working replacement for the ServerSync helper library, written from the plug-in's calls. It
// keeps which config entries are synced, which entry locks them and the version the server asks
// for. This process is the server, so it is the source of truth for every synced value.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace ServerSync
{
    public abstract class OwnConfigEntryBase
    {
        public abstract ConfigEntryBase BaseConfig { get; }
        public bool SynchronizedConfig = true;
    }

    public class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public readonly ConfigEntry<T> SourceConfig;

        public SyncedConfigEntry(ConfigEntry<T> sourceConfig)
        {
            SourceConfig = sourceConfig;
        }

        public override ConfigEntryBase BaseConfig => SourceConfig;
    }

    public class ConfigSync
    {
        private readonly List<OwnConfigEntryBase> allConfigs = new();
        private OwnConfigEntryBase lockedConfig;

        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;

        public ConfigSync(string name)
        {
            Name = name;
        }

        public IEnumerable<OwnConfigEntryBase> AllConfigs => allConfigs;

        public OwnConfigEntryBase LockingConfig => lockedConfig;

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            if (allConfigs.FirstOrDefault(c => c.BaseConfig == configEntry) is SyncedConfigEntry<T> existing) return existing;
            var synced = new SyncedConfigEntry<T>(configEntry);
            allConfigs.Add(synced);
            return synced;
        }

        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig)
        {
            SyncedConfigEntry<T> entry = AddConfigEntry(lockingConfig);
            lockedConfig = entry;
            return entry;
        }
    }
}
