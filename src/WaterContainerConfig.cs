/*
 * Declares the server-synced settings for drifting shipwreck and crate spawns and exposes them by
 * prefab name. Init must run first: it stores the BepInEx config file and the ServerSync instance,
 * binds a global enable switch, then binds one block of entries per floating prefab through
 * CreateWaterContainer. Each block is registered with ConfigSync and stored in WaterConfigs, and
 * its name is added to TargetPrefabs; both collections ignore case. TryGet and IsEnabled read from
 * them. Loot tables are stored as multi-line text with one ItemPrefab,StackMin,StackMax,Weight
 * record per line, and DrawLootTable edits them in the configuration manager.
 */
using BepInEx;
using BepInEx.Configuration;
using ServerSync;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Artisan_Mastery
{
    internal static class WaterContainerConfig
    {
        /// <summary>
        /// Both are assigned by Init and used by every Bind and AddConfigEntry call. They stay null
        /// until Init runs.
        /// </summary>
        private static ConfigFile _config;
        private static ConfigSync _configSync;

        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// A compile-time false, so DebugLogsEnabled always returns false.
        /// </summary>
        private const bool DebugLogs = false;

        /// <summary>
        /// Default loot text for the full ship. Example: the line Coins,20,200,24 reads as prefab
        /// Coins, a stack of 20 to 200, weight 24. Blank lines only group the entries visually.
        /// </summary>
        private const string DefaultLoot_ShipwreckShipFull =
@"DraughtShipHull_DO,1,1,9
DraughtShipSail_DO,1,1,4
DraughtShipCannon_DO,1,1,4
DraughtShipNest_DO,1,1,9
DraughtShipLantern_DO,1,1,9
DraughtShipBrazier_DO,1,1,9
DraughtShipBell_DO,1,1,12
DraughtShipBarrel_DO,1,1,9
DraughtShipAnvil_DO,1,1,9
DraughtShipCartography_DO,1,1,9
DraughtShipAnchor_DO,1,1,9
DraughtShipSeating_DO,1,1,12
DraughtShipQuarters_DO,1,1,9
DraughtShipBoarding_DO,1,1,10
DraughtShipMist_DO,1,1,8
DraughtShipRepair_DO,1,1,9

Coins,20,200,24
Ruby,1,2,24
AmberPearl,1,3,24
SilverNecklace,1,3,24
Amber,1,4,24

Chain,1,4,30
FishingBait,6,20,30
FineWood,6,20,30
Feathers,5,10,30
Feathers,5,10,30
ShipRope_DO,2,4,30
BarrelRings,1,2,22

ShipRepairKitLarge_DO,1,1,10
ShipRepairKitMedium_DO,1,1,14
ShipRepairKitSmall_DO,1,1,18
";

        /// <summary>
        /// Compared with the full ship, the forepart default has a smaller coin range (10 to 120),
        /// a rope stack starting at 1, and lower repair kit weights.
        /// </summary>
        private const string DefaultLoot_ShipwreckShipForepart =
@"DraughtShipHull_DO,1,1,9
DraughtShipSail_DO,1,1,4
DraughtShipCannon_DO,1,1,4
DraughtShipNest_DO,1,1,9
DraughtShipLantern_DO,1,1,9
DraughtShipBrazier_DO,1,1,9
DraughtShipBell_DO,1,1,12
DraughtShipBarrel_DO,1,1,9
DraughtShipAnvil_DO,1,1,9
DraughtShipCartography_DO,1,1,9
DraughtShipAnchor_DO,1,1,9
DraughtShipSeating_DO,1,1,12
DraughtShipQuarters_DO,1,1,9
DraughtShipBoarding_DO,1,1,10
DraughtShipMist_DO,1,1,8
DraughtShipRepair_DO,1,1,9

Coins,10,120,24
Ruby,1,2,24
AmberPearl,1,3,24
SilverNecklace,1,3,24
Amber,1,4,24

Chain,1,4,30
FishingBait,6,20,30
FineWood,6,20,30
Feathers,5,10,30
ShipRope_DO,1,4,30
BarrelRings,1,2,22

ShipRepairKitLarge_DO,1,1,8
ShipRepairKitMedium_DO,1,1,12
ShipRepairKitSmall_DO,1,1,16
";


        /// <summary>
        /// Matches the forepart default except for Chain, whose weight here is 24 instead of 30.
        /// </summary>
        private const string DefaultLoot_ShipwreckShipAfterpart =
@"DraughtShipHull_DO,1,1,9
DraughtShipSail_DO,1,1,4
DraughtShipCannon_DO,1,1,4
DraughtShipNest_DO,1,1,9
DraughtShipLantern_DO,1,1,9
DraughtShipBrazier_DO,1,1,9
DraughtShipBell_DO,1,1,12
DraughtShipBarrel_DO,1,1,9
DraughtShipAnvil_DO,1,1,9
DraughtShipCartography_DO,1,1,9
DraughtShipAnchor_DO,1,1,9
DraughtShipSeating_DO,1,1,12
DraughtShipQuarters_DO,1,1,9
DraughtShipBoarding_DO,1,1,10
DraughtShipMist_DO,1,1,8
DraughtShipRepair_DO,1,1,9

Coins,10,120,24
Ruby,1,2,24
AmberPearl,1,3,24
SilverNecklace,1,3,24
Amber,1,4,24

Chain,1,4,24
FishingBait,6,20,30
FineWood,6,20,30
Feathers,5,10,30
ShipRope_DO,1,4,30
BarrelRings,1,2,22

ShipRepairKitLarge_DO,1,1,8
ShipRepairKitMedium_DO,1,1,12
ShipRepairKitSmall_DO,1,1,16
";

        /// <summary>
        /// The large crate drops no large repair kits, only medium and small ones. The medium and
        /// small crate tables that follow keep only small kits and add SurtlingCore.
        /// </summary>
        private const string DefaultLoot_CrateLarge =
@"DraughtShipHull_DO,1,1,4
DraughtShipSail_DO,1,1,4
DraughtShipCannon_DO,1,1,4
DraughtShipNest_DO,1,1,9
DraughtShipLantern_DO,1,1,9
DraughtShipBrazier_DO,1,1,9
DraughtShipBell_DO,1,1,14
DraughtShipBarrel_DO,1,1,9
DraughtShipAnvil_DO,1,1,9
DraughtShipCartography_DO,1,1,9
DraughtShipAnchor_DO,1,1,9
DraughtShipSeating_DO,1,1,14
DraughtShipQuarters_DO,1,1,9
DraughtShipBoarding_DO,1,1,11
DraughtShipMist_DO,1,1,8
DraughtShipRepair_DO,1,1,8

Coins,10,100,22
Ruby,1,1,22
AmberPearl,1,2,22
SilverNecklace,1,2,22
Amber,1,4,22

Chain,1,4,24
FishingBait,6,16,30
FineWood,6,18,30
Feathers,5,10,30
ShipRope_DO,1,4,30
BarrelRings,1,2,22

ShipRepairKitMedium_DO,1,1,8
ShipRepairKitSmall_DO,1,1,12
";

        /// <summary>
        /// The medium crate differs from the small one only in larger Coins, Chain and ShipRope
        /// ranges and a higher Chain weight.
        /// </summary>
        private const string DefaultLoot_CrateMedium =
@"DraughtShipHull_DO,1,1,2
DraughtShipSail_DO,1,1,4
DraughtShipCannon_DO,1,1,4
DraughtShipNest_DO,1,1,9
DraughtShipLantern_DO,1,1,9
DraughtShipBrazier_DO,1,1,9
DraughtShipBell_DO,1,1,14
DraughtShipBarrel_DO,1,1,9
DraughtShipAnvil_DO,1,1,9
DraughtShipCartography_DO,1,1,9
DraughtShipAnchor_DO,1,1,9
DraughtShipSeating_DO,1,1,14
DraughtShipQuarters_DO,1,1,9
DraughtShipBoarding_DO,1,1,11
DraughtShipMist_DO,1,1,8
DraughtShipRepair_DO,1,1,8

Coins,1,60,22
Ruby,1,1,22
AmberPearl,1,2,22
SilverNecklace,1,2,22
Amber,1,2,22

Chain,1,3,24
FishingBait,6,12,30
FineWood,6,12,30
Feathers,4,10,30
SurtlingCore,1,2,30
ShipRope_DO,1,3,26
BarrelRings,1,2,22

ShipRepairKitSmall_DO,1,1,8
";

        private const string DefaultLoot_CrateSmall =
@"DraughtShipHull_DO,1,1,2
DraughtShipSail_DO,1,1,4
DraughtShipCannon_DO,1,1,4
DraughtShipNest_DO,1,1,9
DraughtShipLantern_DO,1,1,9
DraughtShipBrazier_DO,1,1,9
DraughtShipBell_DO,1,1,14
DraughtShipBarrel_DO,1,1,9
DraughtShipAnvil_DO,1,1,9
DraughtShipCartography_DO,1,1,9
DraughtShipAnchor_DO,1,1,9
DraughtShipSeating_DO,1,1,14
DraughtShipQuarters_DO,1,1,9
DraughtShipBoarding_DO,1,1,11
DraughtShipMist_DO,1,1,8
DraughtShipRepair_DO,1,1,8

Coins,1,40,22
Ruby,1,1,22
AmberPearl,1,2,22
SilverNecklace,1,2,22
Amber,1,2,22

Chain,1,2,20
FishingBait,6,12,30
FineWood,6,12,30
Feathers,4,10,30
SurtlingCore,1,2,30
ShipRope_DO,1,2,26
BarrelRings,1,2,22

ShipRepairKitSmall_DO,1,1,8
";

        /// <summary>
        /// Keyed by prefab name, ignoring case. CreateWaterContainer fills it and TryGet reads it.
        /// </summary>
        internal static readonly Dictionary<string, WaterSpawnConfig> WaterConfigs =
            new Dictionary<string, WaterSpawnConfig>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds the same names as the WaterConfigs keys, as a set for quick membership checks.
        /// </summary>
        internal static readonly HashSet<string> TargetPrefabs =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns false before Init, because the entry is still null at that point.
        /// </summary>
        internal static bool IsEnabled() => _enabled != null && _enabled.Value;
        internal static bool DebugLogsEnabled() => DebugLogs;

        /// <summary>
        /// Returns false with cfg null for a null or empty name. Otherwise it does a
        /// case-insensitive lookup.
        /// </summary>
        internal static bool TryGet(string prefabName, out WaterSpawnConfig cfg)
        {
            cfg = null;
            if (string.IsNullOrEmpty(prefabName))
                return false;

            return WaterConfigs.TryGetValue(prefabName, out cfg);
        }

        internal static void Init(ConfigFile config, ConfigSync configSync)
        {
            _config = config;
            _configSync = configSync;

            // The global switch is bound first. Both steps need _config and _configSync, which are
            // assigned just above.
            CreateGlobalConfig();
            CreateShipwreckConfigs();
        }

        private static void CreateGlobalConfig()
        {
            _enabled = Bind("Shipwreck - Global", "Enabled", true,
                "Enable or disable the drifting shipwrecks and crates spawner.", 100);
            // Registered with ConfigSync in the same way as every per-prefab entry.
            _configSync.AddConfigEntry(_enabled);
        }

        private static void CreateShipwreckConfigs()
        {
            // Each call binds one config section. The section name, not the prefab name, is what
            // groups these keys in the config file.
            CreateWaterContainer(
                "ShipwreckFloatingShipFull_DO",
                "Shipwreck - Ship Full",
                checkInterval: 780f,
                spawnChance: 0.10f,
                maxInWorld: 1,
                minDistance: 60f,
                maxDistance: 160f,
                minWaterDepth: 6f,
                maxWaterDepth: 100f,
                minDistanceToShore: 100f,
                containerChildPath: "Container",
                containerWidth: 6,
                containerHeight: 3,
                lootMin: 4,
                lootMax: 6,
                defaultLoot: DefaultLoot_ShipwreckShipFull);

            // Container variants for ship full: Container_1, Container_2 or Container_3.
            if (WaterConfigs.TryGetValue("ShipwreckFloatingShipFull_DO", out WaterSpawnConfig shipFullCfg))
            {
                shipFullCfg.UseContainerVariants = true;
                shipFullCfg.ContainerVariantNames = new[] { "Container_1", "Container_2", "Container_3" };
                shipFullCfg.PersistContainerVariantInZdo = true;
                // The ZDO key that stores the chosen variant when persistence is on.
                shipFullCfg.ContainerVariantZdoKey = "wc_container_variant";
            }

            CreateWaterContainer(
                "ShipwreckFloatingShipFront_DO",
                "Shipwreck - Ship Forepart",
                checkInterval: 600f,
                spawnChance: 0.11f,
                maxInWorld: 1,
                minDistance: 60f,
                maxDistance: 150f,
                minWaterDepth: 3f,
                maxWaterDepth: 50f,
                minDistanceToShore: 50f,
                containerChildPath: "Container",
                containerWidth: 3,
                containerHeight: 3,
                lootMin: 3,
                lootMax: 4,
                defaultLoot: DefaultLoot_ShipwreckShipForepart);

            CreateWaterContainer(
                "ShipwreckFloatingShipBack_DO",
                "Shipwreck - Ship Afterpart",
                checkInterval: 600f,
                spawnChance: 0.11f,
                maxInWorld: 1,
                minDistance: 60f,
                maxDistance: 150f,
                minWaterDepth: 3f,
                maxWaterDepth: 50f,
                minDistanceToShore: 50f,
                containerChildPath: "Container",
                containerWidth: 3,
                containerHeight: 3,
                lootMin: 3,
                lootMax: 4,
                defaultLoot: DefaultLoot_ShipwreckShipAfterpart);

            // Crates pass an empty child path, unlike the ships, which name a Container child.
            CreateWaterContainer(
                "ShipwreckFloatingCrateLarge_DO",
                "Shipwreck - Crate Large",
                checkInterval: 600f,
                spawnChance: 0.11f,
                maxInWorld: 2,
                minDistance: 40f,
                maxDistance: 120f,
                minWaterDepth: 2f,
                maxWaterDepth: 50f,
                minDistanceToShore: 20f,
                containerChildPath: "",
                containerWidth: 3,
                containerHeight: 3,
                lootMin: 2,
                lootMax: 4,
                defaultLoot: DefaultLoot_CrateLarge);

            CreateWaterContainer(
                "ShipwreckFloatingCrateMedium_DO",
                "Shipwreck - Crate Medium",
                checkInterval: 480f,
                spawnChance: 0.12f,
                maxInWorld: 2,
                minDistance: 40f,
                maxDistance: 120f,
                minWaterDepth: 0.6f,
                maxWaterDepth: 50f,
                minDistanceToShore: 0.1f,
                containerChildPath: "",
                containerWidth: 2,
                containerHeight: 2,
                lootMin: 1,
                lootMax: 3,
                defaultLoot: DefaultLoot_CrateMedium);

            // The smallest crate has a 1 by 1 container with exactly one loot roll, because min
            // and max are both 1, and a minimum water depth of zero.
            CreateWaterContainer(
                "ShipwreckFloatingCrateSmall_DO",
                "Shipwreck - Crate Small",
                checkInterval: 420f,
                spawnChance: 0.14f,
                maxInWorld: 3,
                minDistance: 40f,
                maxDistance: 120f,
                minWaterDepth: 0f,
                maxWaterDepth: 50f,
                minDistanceToShore: 0.1f,
                containerChildPath: "",
                containerWidth: 1,
                containerHeight: 1,
                lootMin: 1,
                lootMax: 1,
                defaultLoot: DefaultLoot_CrateSmall);
        }

        private static void CreateWaterContainer(
            string prefabName,
            string sectionName,
            float checkInterval,
            float spawnChance,
            int maxInWorld,
            float minDistance,
            float maxDistance,
            float minWaterDepth,
            float maxWaterDepth,
            float minDistanceToShore,
            string containerChildPath,
            int containerWidth,
            int containerHeight,
            int lootMin,
            int lootMax,
            string defaultLoot)
        {
            // Each tunable becomes a ConfigEntry under sectionName. The final int passed to Bind
            // is the configuration manager Order: it falls from 80 to 19 in declaration order, and
            // the loot table uses 10. ContainerChildPath is a plain string, with null turned into
            // empty, so it is neither user-editable nor synced. The loot table calls _config.Bind
            // directly because it also needs the custom drawer. Going by the descriptions, if
            // every check succeeds independently, a 0.10 chance every 780 s averages one spawn per
            // 7800 s while the world cap is not reached.
            var cfg = new WaterSpawnConfig
            {
                CheckInterval = Bind(sectionName, "Spawn Check Interval", checkInterval,
                    "Seconds between spawn checks.\nApplied after the next spawn check or after game restart.", 80),

                SpawnChance = Bind(sectionName, "Spawn Chance", spawnChance,
                    "Chance to spawn on each spawn check.", 70),

                MaxInWorld = Bind(sectionName, "Spawn Max In World", maxInWorld,
                    "Maximum number of this shipwreck prefab that can exist in the world at the same time.", 60),

                MinDistance = Bind(sectionName, "Spawn Min Distance", minDistance,
                    "Minimum distance from the player where this shipwreck can spawn.", 50),

                MaxDistance = Bind(sectionName, "Spawn Max Distance", maxDistance,
                    "Maximum distance from the player where this shipwreck can spawn.", 40),

                MinWaterDepth = Bind(sectionName, "Min Water Depth", minWaterDepth,
                    "Minimum required water depth at spawn point.", 35),

                MaxWaterDepth = Bind(sectionName, "Max Water Depth", maxWaterDepth,
                    "Maximum allowed water depth at spawn point.", 34),

                MinDistanceToShore = Bind(sectionName, "Min Distance To Shore", minDistanceToShore,
                    "Minimum required distance from shore at spawn point.\nSet 0 to disable this restriction.", 33),

                ContainerChildPath = containerChildPath ?? "",

                ContainerWidth = Bind(sectionName, "Container Width", containerWidth,
                    "Container inventory width.\nApplied only to newly spawned objects.", 22),

                ContainerHeight = Bind(sectionName, "Container Height", containerHeight,
                    "Container inventory height.\nApplied only to newly spawned objects.", 21),

                ContainerLootMin = Bind(sectionName, "Container Loot Min", lootMin,
                    "Container default drop count min.\nApplied only to newly spawned objects.", 20),

                ContainerLootMax = Bind(sectionName, "Container Loot Max", lootMax,
                    "Container default drop count max.\nApplied only to newly spawned objects.", 19),

                LootTable = _config.Bind(sectionName, "Loot Table", defaultLoot,
                    new ConfigDescription("Format per line:\nItemPrefab,StackMin,StackMax,Weight", null,
                        new Artisan_MasteryPlugin.ConfigurationManagerAttributes
                        {
                            Order = 10,
                            CustomDrawer = DrawLootTable
                        }))
            };

            // All thirteen bound entries are registered here. ContainerChildPath is not a config
            // entry, so it is not registered.
            _configSync.AddConfigEntry(cfg.CheckInterval);
            _configSync.AddConfigEntry(cfg.SpawnChance);
            _configSync.AddConfigEntry(cfg.MaxInWorld);
            _configSync.AddConfigEntry(cfg.MinDistance);
            _configSync.AddConfigEntry(cfg.MaxDistance);
            _configSync.AddConfigEntry(cfg.MinWaterDepth);
            _configSync.AddConfigEntry(cfg.MaxWaterDepth);
            _configSync.AddConfigEntry(cfg.MinDistanceToShore);
            _configSync.AddConfigEntry(cfg.ContainerWidth);
            _configSync.AddConfigEntry(cfg.ContainerHeight);
            _configSync.AddConfigEntry(cfg.ContainerLootMin);
            _configSync.AddConfigEntry(cfg.ContainerLootMax);
            _configSync.AddConfigEntry(cfg.LootTable);

            // Assigning through the indexer replaces any earlier config for the same name, and the
            // set ignores a repeated name.
            WaterConfigs[prefabName] = cfg;
            TargetPrefabs.Add(prefabName);
        }

        /// <summary>
        /// Wraps ConfigFile.Bind with a description and a configuration manager Order. It is used
        /// for every entry except the loot table, which also needs a custom drawer.
        /// </summary>
        private static ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description, int order)
        {
            return _config.Bind(section, key, defaultValue, new ConfigDescription(
                description,
                null,
                new Artisan_MasteryPlugin.ConfigurationManagerAttributes { Order = order }));
        }

        private static void DrawLootTable(ConfigEntryBase entry)
        {
            // Splits on newline and trims each line, which also removes a trailing carriage
            // return. Blank lines and lines starting with # or // are filtered out here, so they
            // are gone once the value is written back below.
            var lines = (entry.BoxedValue as string ?? "")
                .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim())
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .Where(l => !l.StartsWith("#"))
                .Where(l => !l.StartsWith("//"))
                .ToList();

            GUILayout.BeginVertical();

            // Header row. Its widths match the text fields below so the columns line up, and the
            // 22-pixel space matches the X button.
            GUILayout.BeginHorizontal();
            GUILayout.Label("Prefab", GUILayout.Width(200));
            GUILayout.Label("Min", GUILayout.Width(36));
            GUILayout.Label("Max", GUILayout.Width(36));
            GUILayout.Label("Weight", GUILayout.Width(44));
            GUILayout.Space(22);
            GUILayout.EndHorizontal();

            for (int i = 0; i < lines.Count; i++)
            {
                var parts = lines[i].Split(',');
                // Lines with fewer than four comma-separated fields are not drawn. They stay in
                // the list and are written back unchanged.
                if (parts.Length < 4)
                    continue;

                GUILayout.BeginHorizontal();

                // Each field is an immediate-mode text box. Its return value is this frame's text,
                // including any edit.
                parts[0] = GUILayout.TextField(parts[0], GUILayout.Width(200));
                parts[1] = GUILayout.TextField(parts[1], GUILayout.Width(36));
                parts[2] = GUILayout.TextField(parts[2], GUILayout.Width(36));
                parts[3] = GUILayout.TextField(parts[3], GUILayout.Width(44));

                if (GUILayout.Button("X", GUILayout.Width(22)))
                {
                    // After a removal the index steps back, so the loop next visits the line that
                    // moved into slot i.
                    lines.RemoveAt(i);
                    i--;
                }
                else
                {
                    // Rebuilds the line from the first four trimmed fields, so any extra fields
                    // are dropped. Example: the line Coins , 1,2,3,9 becomes Coins,1,2,3.
                    lines[i] = string.Join(",", new[]
                    {
                        parts[0].Trim(),
                        parts[1].Trim(),
                        parts[2].Trim(),
                        parts[3].Trim()
                    });
                }

                GUILayout.EndHorizontal();
            }

            // Appends a placeholder line for the user to edit in place.
            if (GUILayout.Button("+ Add Entry", GUILayout.Width(120)))
                lines.Add("ItemPrefab,1,1,1");

            // The value is reassigned on every draw call, joined with newlines. This normalizes
            // the text even when nothing was edited.
            entry.BoxedValue = string.Join("\n", lines);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Settings bundle for one prefab. The ConfigEntry members hold the bound, synced entries.
        /// The variant fields are plain values set in code after creation and default to false and
        /// null.
        /// </summary>
        internal class WaterSpawnConfig
        {
            public ConfigEntry<float> CheckInterval;
            public ConfigEntry<float> SpawnChance;
            public ConfigEntry<int> MaxInWorld;
            public ConfigEntry<float> MinDistance;
            public ConfigEntry<float> MaxDistance;
            public ConfigEntry<float> MinWaterDepth;
            public ConfigEntry<float> MaxWaterDepth;
            public ConfigEntry<float> MinDistanceToShore;
            public string ContainerChildPath;
            public bool UseContainerVariants;
            public string[] ContainerVariantNames;
            public bool PersistContainerVariantInZdo;
            public string ContainerVariantZdoKey;
            public ConfigEntry<int> ContainerWidth;
            public ConfigEntry<int> ContainerHeight;
            public ConfigEntry<int> ContainerLootMin;
            public ConfigEntry<int> ContainerLootMax;
            public ConfigEntry<string> LootTable;
            /// <summary>
            /// A compile-time constant, not a config entry, so users cannot change it.
            /// </summary>
            public const bool AutoDestroyWhenEmpty = true;
        }
    }
}
