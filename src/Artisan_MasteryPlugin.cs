/*
 * Registers the mod with BepInEx and, inside Awake, builds everything it adds: server-synced
 * settings, live toggles pushed into the ship-upgrade, parrot, announcer and cannon subsystems,
 * one asset bundle, and from that bundle the materials, effect prefabs, build pieces and craftable
 * items with their costs. Static fields hold the shared state, such as the config entries, the pin
 * sprite table and the startup-only generated-config flag. Harmony patches are applied only after
 * all registration. A file watcher then re-reads the config file and re-applies the live toggles
 * whenever the file changes on disk.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using System.Linq;
using System;
using JetBrains.Annotations;
using ServerSync;
using LocalizationManager;
using ItemManager;
using PieceManager;

namespace Artisan_Mastery
{
    /// <summary>
    /// The attribute takes the GUID, name and version constants below. ConfigFileName is derived
    /// from the same GUID, so changing the GUID also points the config file and the file watcher at
    /// a different file name.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class Artisan_MasteryPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// ModName names the plugin, the ServerSync display name, the log source and the entry
        /// passed to ConfigVersionManager.Initialize.
        /// </summary>
        internal const string ModName = "Artisan_Mastery";
        /// <summary>
        /// Used as both CurrentVersion and MinimumRequiredVersion of ConfigSync, so raising it also
        /// raises the minimum version that ServerSync's version check demands of a peer.
        /// </summary>
        internal const string ModVersion = "1.0.2";
        internal const string Author = "Solrirex";
        /// <summary>
        /// Built by joining the author constant and the mod name with a dot. This one string keys
        /// the BepInEx plugin, the Harmony instance, the ServerSync channel and the config file
        /// name.
        /// </summary>
        private const string ModGUID = Author + "." + ModName;
        /// <summary>
        /// Matches the file BepInEx creates for this plugin's Config, which is named after the
        /// GUID. The watcher filter in SetupWatcher and the existence check in ReadConfigValues
        /// both depend on this name.
        /// </summary>
        private static string ConfigFileName = ModGUID + ".cfg";
        /// <summary>
        /// Absolute path made from BepInEx's config folder and the file name. ReadConfigValues
        /// checks that it exists before reloading, so events for a deleted or half-renamed file are
        /// skipped.
        /// </summary>
        private static string ConfigFileFullPath = BepInEx.Paths.ConfigPath + Path.DirectorySeparatorChar + ConfigFileName;
        /// <summary>
        /// A single Harmony instance keyed by the GUID. PatchAll at the end of Awake applies every
        /// patch class in this assembly through it.
        /// </summary>
        private readonly Harmony _harmony = new(ModGUID);
        internal static string ConnectionError = "";
        /// <summary>
        /// Created in the static initializer, so static helpers such as RefreshRemoveButtonsInScene
        /// can log even before Awake has finished.
        /// </summary>
        public static readonly ManualLogSource Artisan_MasteryLogger = BepInEx.Logging.Logger.CreateLogSource(ModName);

        /// <summary>
        /// Filled from the asset bundle in Awake and keyed by sprite asset name, compared
        /// case-insensitively. Two sprites named "PinA" and "pina" would land in the same slot, and
        /// the one loaded later wins.
        /// </summary>
        public static readonly Dictionary<string, Sprite> PinSprites =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Used for config entries in place of bool. Every check in this class compares against
        /// Toggle.On, so the 1 and 0 values only matter where a value is cast to or from int.
        /// </summary>
        public enum Toggle { On = 1, Off = 0 }

        /// <summary>
        /// Copied once from its config entry during Awake, and no change event ever updates it.
        /// Toggling the entry in the middle of a session therefore has no effect until the next
        /// start.
        /// </summary>
        internal static bool EnableGeneratedConfigs = false;

        /// <summary>
        /// Bound with Config.Bind directly instead of through the config helper, so it is never
        /// registered with ConfigSync. Each machine keeps its own value, and no sync marker is
        /// appended to its description.
        /// </summary>
        private ConfigEntry<Toggle> _enableGeneratedConfigs = null!;

        /// <summary>
        /// The single ServerSync channel for this mod. Every entry made by the config helper is
        /// added to it, and the lock entry registered in Awake controls whether clients may edit
        /// the synced values.
        /// </summary>
        private static readonly ConfigSync ConfigSync = new(ModGUID)
        { DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion };
        /// <summary>
        /// Marked null! because it is only assigned in Awake, before any other entry is bound.
        /// </summary>
        private static ConfigEntry<Toggle> _serverConfigLocked = null!;
        private static ConfigEntry<Toggle> _recipeIsActiveConfig = null!;
        /// <summary>
        /// Read lazily by the delegate handed to CannonFireConfig, so each call sees the current
        /// value. That is why this entry needs no SettingChanged handler.
        /// </summary>
        private static ConfigEntry<Toggle> _cannonUseOwner = null!;
        /// <summary>
        /// Drives ShipUpgradeRemoveButton.RemoveFeatureEnabled and the active state of every remove
        /// button. RefreshRemoveButtonsInScene reads it directly, so it must be bound before that
        /// method first runs.
        /// </summary>
        private static ConfigEntry<Toggle> _enableUpgradeRemoval = null!;
        /// <summary>
        /// Mirrored into RandomSpeakShip by setter calls in three places: at bind time, in its
        /// SettingChanged handler, and after a file reload.
        /// </summary>
        private static ConfigEntry<Toggle> _enableShipParrot = null!;
        /// <summary>
        /// Kept in step with RandomSpeakShip the same way as the parrot entry, through a separate
        /// setter.
        /// </summary>
        private static ConfigEntry<Toggle> _enableShipAnnouncer = null!;

        internal class ConfigurationManagerAttributes
        {
            [UsedImplicitly] public int? Order;
            [UsedImplicitly] public bool? Browsable;
            [UsedImplicitly] public string? Category;
            [UsedImplicitly] public Action<ConfigEntryBase>? CustomDrawer;
        }

        /// <summary>
        /// Loads a material from the bundle by asset name and registers it with ShipUpgradeTable
        /// under that same name. The string passed in is therefore also the key stored in
        /// ShipUpgradeTable.
        /// </summary>
        private static void LoadAndRegisterMaterial(AssetBundle bundle, string matName)
        {
            Material mat = bundle.LoadAsset<Material>(matName);
            // LoadAsset gives null when the bundle has no asset of that name and type. Unity's
            // overloaded == also treats a destroyed object as null.
            if (mat == null)
            {
                // Logged through Unity's Debug.LogError with a [ShipUpgrades] tag, not through the
                // plugin logger. After the return, the remaining material loads in Awake still
                // run.
                Debug.LogError("[ShipUpgrades] Failed to load material: " + matName);
                return;
            }

            ShipUpgradeTable.RegisterMaterial(matName, mat);
        }

        /// <summary>
        /// Unity calls this once when the plugin component wakes. The order of steps matters:
        /// entries are bound before their values are pushed into subsystems, the bundle is loaded
        /// before anything is taken from it, and Harmony patches are applied last, after every
        /// prefab, piece and item has been declared.
        /// </summary>
        public void Awake()
        {
            // Called first, ahead of config binding and bundle loading, so whatever it clears is
            // handled before those steps run.
            OldFilesCleanup.Run();

            // Installed before the asset bundle and any prefab are loaded further down.
            ShaderLogFilter.Install(); 

            // Translations are loaded through LocalizationManager before any item or piece is
            // created below.
            Localizer.Load();

            // Created through the config helper, so the lock flag is itself a synced entry and
            // carries the server marker in its description.
            _serverConfigLocked = config("General", "Lock Configuration", Toggle.On,
                "If on, the configuration is locked and can be changed by server admins only.");
            // Registers the entry as ServerSync's locking entry. ServerSync reads it to decide
            // whether clients other than admins may change synced values.
            ConfigSync.AddLockingConfigEntry(_serverConfigLocked);

            _enableGeneratedConfigs = Config.Bind("General", "Enable Generated Configs", Toggle.Off,
                "Enables generated configuration entries for items and build pieces. Disabled by default to reduce game startup time and simplify updates. Enable if you want to customize item or build piece settings. Requires game restart.");
            // A one-time snapshot. The field comment explains why later edits do nothing until
            // restart.
            EnableGeneratedConfigs = _enableGeneratedConfigs.Value == Toggle.On;
            // Created through the config helper, so a server's value reaches connected clients
            // through ServerSync.
            _enableUpgradeRemoval = config(
                "Ship - Upgrades",
                "Enable Upgrade Removal",
                Toggle.On,
                "If on, the remove button is available and upgrades can be refunded.");

            // Pushed once right after binding, so the button class sees the stored value before
            // any upgrade table UI exists.
            ShipUpgradeRemoveButton.RemoveFeatureEnabled =
                _enableUpgradeRemoval.Value == Toggle.On;

            // At startup this walks whatever ShipUpgradeRemoveButton objects Unity already has
            // loaded, inactive ones included, and aligns their active state with the setting.
            RefreshRemoveButtonsInScene();

            // Fires whenever the entry's value changes, including values received through
            // ServerSync. Both the static flag and the live button objects are updated, so the
            // refund button appears or disappears without a restart.
            _enableUpgradeRemoval.SettingChanged += (_, __) =>
            {
                ShipUpgradeRemoveButton.RemoveFeatureEnabled =
                    _enableUpgradeRemoval.Value == Toggle.On;

                RefreshRemoveButtonsInScene();
            };

            // Defaults to On, like the announcer and removal toggles. Only the cannon owner entry
            // defaults to Off.
            _enableShipParrot = config(
                "Ship - Upgrades",
                "Enable Ship Parrot",
                Toggle.On,
                "If on, the ship’s Parrot near the Upgrade Table provides background comments and guidance.");
            // The parrot and the announcer are independent switches on RandomSpeakShip. This
            // setter also runs again in ReadConfigValues after a file reload, so all three call
            // sites must agree if its signature changes.
            RandomSpeakShip.SetParrotEnabled(_enableShipParrot.Value == Toggle.On);
            // Keeps RandomSpeakShip in step with value changes during the session, including those
            // pushed by the server.
            _enableShipParrot.SettingChanged += (_, __) =>
            {
                RandomSpeakShip.SetParrotEnabled(_enableShipParrot.Value == Toggle.On);
            };

            _enableShipAnnouncer = config(
                "Ship - Upgrades",
                "Enable Ship Announcer",
                Toggle.On,
                "If on, the ship's Announcer reports installed upgrades and sail color changes.");
            // Applied at bind time, then by the handler below and by ReadConfigValues after a file
            // reload.
            RandomSpeakShip.SetAnnouncerEnabled(_enableShipAnnouncer.Value == Toggle.On);
            _enableShipAnnouncer.SettingChanged += (_, __) =>
            {
                RandomSpeakShip.SetAnnouncerEnabled(_enableShipAnnouncer.Value == Toggle.On);
            };

            // Unlike the other ship toggles, this one defaults to Off.
            _cannonUseOwner = config(
                "Ship - Upgrades",
                "Enable Cannon Owner",
                Toggle.Off,
                "If on, cannon projectiles will use the interacting player as owner. Useful for PvP, aggro and proper attacker attribution.");

            // Passes a delegate instead of a value, so CannonFireConfig reads the entry each time
            // it calls the hook and always sees the latest setting.
            CannonFireConfig.SetUseOwnerHook(() => _cannonUseOwner.Value == Toggle.On);

            // The lambda forwards to this class's config helper. Every group entry that
            // ContentDisableSystem creates is therefore bound in this plugin's file, registered
            // with ConfigSync and given the sync marker.
            ContentDisableSystem.RegisterGroups((group, name, value, description) => config(group, name, value, description));
            // Hands over the config file and the sync channel, so WaterContainerConfig binds its
            // own entries on them. The log line after it is only reached if Init returned without
            // throwing.
            WaterContainerConfig.Init(Config, ConfigSync);
            Artisan_MasteryLogger.LogInfo("[WaterContainers] Config bound (WaterContainerConfig.Init done).");

            // Every later asset lookup in Awake goes through this one bundle handle. It must be
            // loaded before TerrainOpRegistry, the sprite scan, the materials and the prefab
            // registrations.
            var bundle = PrefabManager.RegisterAssetBundle("artisan_mastery", "assets");
            // Receives the bundle right after it is loaded, before any prefab or piece is
            // registered from it.
            TerrainOpRegistry.Initialize(bundle);

            // Load pin sprites from source bundle
            var spriteAssets = bundle.LoadAllAssets<Sprite>();
            // Uses indexer assignment instead of Add, so sprites whose names differ only in case
            // overwrite each other instead of throwing. The logged count is the number of distinct
            // names under that comparison.
            foreach (var s in spriteAssets)
            {
                var n = s.name;
                PinSprites[n] = s;
            }
            Artisan_MasteryLogger.LogInfo($"Loaded pin sprites: {PinSprites.Count}");

            // Both consumers are given the table only after it has been filled from the bundle.
            WaterContainerSpawner.PinSprites = PinSprites;
            NavigationMarkPatch.PinSprites = PinSprites;

            // Allow config prefab scanning globally
            PieceManager.BuildPiece.ConfigurationEnabled = EnableGeneratedConfigs;

            // Receives the name, the version, the config file and a callback. The callback is
            // ApplyAllConfigValuesAfterReset, which only writes a log line.
            ConfigVersionManager.Initialize(
                ModName,
                ModVersion,
                Config,
                ApplyAllConfigValuesAfterReset
            );

            // ------------------ Ship Upgrades ------------------
            LoadAndRegisterMaterial(bundle, "ShipGalleonArmorAshlandsDO");
            // Each name is both the bundle asset name and the key ShipUpgradeTable stores the
            // material under. A name that is missing from the bundle is logged and skipped without
            // stopping the rest.
            LoadAndRegisterMaterial(bundle, "ShipGalleonSailBlackDO");
            LoadAndRegisterMaterial(bundle, "ShipGalleonSailRedDO");
            LoadAndRegisterMaterial(bundle, "ShipGalleonSailBlueDO");
            LoadAndRegisterMaterial(bundle, "ShipGalleonSailPurpleDO");
            LoadAndRegisterMaterial(bundle, "ShipGalleonSailOrangeDO");

            // ------------------ Particles/SFX ------------------
            PrefabManager.RegisterPrefab(bundle, "fx_block_camshake_AM_DO");
            // Each string must exactly match an asset name in the bundle for the registration to
            // find it. Renaming an asset means renaming it here too.
            PrefabManager.RegisterPrefab(bundle, "fx_crystal_destruction_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "fx_hit_camshake_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "fx_hit_camshake_knife_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "fx_swing_camshake_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_arrow_hit_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_axe_hit_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_axe_swing_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_bomb_throw_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_build_hammer_default_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_build_hammer_metal_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_build_hammer_stone_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_build_hammer_wood_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_cart_hit_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_chest_close_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_chest_open_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_darkwood_door_close_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_darkwood_door_open_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_gui_craftitem_forge_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_gui_craftitem_forge_end_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_gui_repairitem_forge_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_knife_swing_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_metal_blocked_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_metal_blocked_overlay_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_pickable_pick_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_rock_destroyed_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_rock_hit_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_ship_destroyed_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_ship_waterimpact_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_spear_throw_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_tree_hit_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_wood_blocked_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_wood_destroyed_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "vfx_blocked_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "vfx_clubhit_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "vfx_Damaged_VikingShip_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "vfx_HitSparks_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "vfx_Place_chest_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "vfx_Place_throne02_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "vfx_Place_VikingShip_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "vfx_Place_wood_pole_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "vfx_Place_workbench_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "vfx_RockDestroyed_AM_DO");
            PrefabManager.RegisterPrefab(bundle, "vfx_SawDust_AM_DO");
            // From here the names drop the _AM_ part that the effect and sound prefabs above
            // carry, and end in only _DO.
            PrefabManager.RegisterPrefab(bundle, "projectile_plague_bomb_DO");
            PrefabManager.RegisterPrefab(bundle, "aoe_plague_bomb_heal_DO");
            PrefabManager.RegisterPrefab(bundle, "aoe_plague_bomb_poison_DO");
            PrefabManager.RegisterPrefab(bundle, "vfx_plague_bomb_heal_swirl_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_plague_bomb_throw_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_plague_glass_break_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_plague_set_DO");
            PrefabManager.RegisterPrefab(bundle, "projectile_miner_dynamite_DO");
            PrefabManager.RegisterPrefab(bundle, "aoe_miner_dynamite_DO");
            PrefabManager.RegisterPrefab(bundle, "vfx_place_digg_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_miner_set_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_sailor_set_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_piece_crane_operate_DO");
            PrefabManager.RegisterPrefab(bundle, "vfx_cart_place_DO");
            PrefabManager.RegisterPrefab(bundle, "vfx_cart_destroy_DO");
            PrefabManager.RegisterPrefab(bundle, "fx_ship_hit_DO");
            PrefabManager.RegisterPrefab(bundle, "ShipContainerHiddenSmall_DO");
            PrefabManager.RegisterPrefab(bundle, "ShipContainerHiddenMedium_DO");
            PrefabManager.RegisterPrefab(bundle, "ShipContainerHiddenLarge_DO");
            PrefabManager.RegisterPrefab(bundle, "CargoCrate_DO");
            PrefabManager.RegisterPrefab(bundle, "vfx_ship_galleon_destroy_DO");
            PrefabManager.RegisterPrefab(bundle, "vfx_waterImpact_galleon_DO");
            PrefabManager.RegisterPrefab(bundle, "vfx_watersplash_longship_DO");
            PrefabManager.RegisterPrefab(bundle, "fx_ship_galleon_upgrade_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_ship_galleon_remove_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_ship_galleon_bell_DO");
            PrefabManager.RegisterPrefab(bundle, "projectile_cannonball_stone_DO");
            PrefabManager.RegisterPrefab(bundle, "projectile_cannonball_iron_DO");
            PrefabManager.RegisterPrefab(bundle, "projectile_cannonball_blackmetal_DO");
            PrefabManager.RegisterPrefab(bundle, "projectile_cannonball_grausten_DO");
            PrefabManager.RegisterPrefab(bundle, "projectile_cannonball_bomb_DO");
            PrefabManager.RegisterPrefab(bundle, "aoe_cannonball_bomb_DO");
            PrefabManager.RegisterPrefab(bundle, "fx_cannonball_basic_shot_DO");
            PrefabManager.RegisterPrefab(bundle, "fx_cannonball_basic_hit_DO");
            PrefabManager.RegisterPrefab(bundle, "fx_cannonball_basic_hit_water_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_cannonball_basic_reload_DO");
            PrefabManager.RegisterPrefab(bundle, "aoe_ship_galleon_barrel_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_ship_galleon_anvil_repair_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_ship_winch_open_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_ship_winch_close_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_ship_galleon_color_change_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_ship_galleon_mark_on_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_ship_galleon_mark_off_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_parrot_speak_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_chest_galleon_open_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_chest_galleon_close_DO");
            PrefabManager.RegisterPrefab(bundle, "fx_boarding_deploy_DO");
            PrefabManager.RegisterPrefab(bundle, "fx_boarding_retrieve_DO");
            PrefabManager.RegisterPrefab(bundle, "fx_boarding_sign_start_DO");
            PrefabManager.RegisterPrefab(bundle, "fx_ship_galleon_kit_repair_DO");
            PrefabManager.RegisterPrefab(bundle, "sfx_ship_galleon_spyglass_DO");
            PrefabManager.RegisterPrefab(bundle, "vfx_shipwreck_full_destroy_DO");
            PrefabManager.RegisterPrefab(bundle, "vfx_shipwreck_front_destroy_DO");
            PrefabManager.RegisterPrefab(bundle, "vfx_shipwreck_back_destroy_DO");
            // These last two registrations in the block carry no _DO suffix at all, so they must
            // match their bundle assets exactly as written.
            PrefabManager.RegisterPrefab(bundle, "fx_carpet_fly_destruction");
            PrefabManager.RegisterPrefab(bundle, "fx_carpet_persian_destruction");


            // Registered with the same call as the effect prefabs above, one after another.
            PrefabManager.RegisterPrefab(bundle, "ShipwreckFloatingShipFull_DO");
            PrefabManager.RegisterPrefab(bundle, "ShipwreckFloatingShipFront_DO");
            PrefabManager.RegisterPrefab(bundle, "ShipwreckFloatingShipBack_DO");
            PrefabManager.RegisterPrefab(bundle, "ShipwreckFloatingCrateLarge_DO");
            PrefabManager.RegisterPrefab(bundle, "ShipwreckFloatingCrateMedium_DO");
            PrefabManager.RegisterPrefab(bundle, "ShipwreckFloatingCrateSmall_DO");

            // ------------------ Workshop Table ------------------
            var wta = new BuildPiece("artisan_mastery", "ArtisanWorkshop_DO");
            // The third argument is PieceManager's recover flag. Passing true means these costs
            // are returned when the piece is deconstructed, and every piece in Awake passes true.
            wta.RequiredItems.Add("Bronze", 6, true);
            wta.RequiredItems.Add("Wood", 20, true);
            wta.RequiredItems.Add("BronzeNails", 40, true);
            // Each category string creates a custom build-menu tab. The pieces here are split
            // across three tabs: the plain one, Utility and Decor.
            wta.Category.Set("Distant Origins");
            // Only this table, the crane and the cart set a crafting station. The other pieces
            // leave whatever the library assigns by default.
            wta.Crafting.Set(PieceManager.CraftingTable.Workbench);

            // Queued with MaterialReplacer using UseUnityShader. Every piece and item prefab
            // created in Awake gets this same call right after its setup.
            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                wta.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // ------------------ Naval Workbench ------------------
            var nwtd = new BuildPiece("artisan_mastery", "NavalWorkbench_DO");
            // ShipHelm_DO is this mod's own item, registered further down with a drop chance of 1
            // from gd_king, so building the naval workbench depends on that drop.
            nwtd.RequiredItems.Add("Iron", 8, true);
            nwtd.RequiredItems.Add("ElderBark", 20, true);
            nwtd.RequiredItems.Add("IronNails", 40, true);
            nwtd.RequiredItems.Add("ShipHelm_DO", 1, true);
            // No Crafting.Set call, unlike the workshop table.
            nwtd.Category.Set("Distant Origins");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                nwtd.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // ------------------ Doctor Desk ------------------
            var dd = new BuildPiece("artisan_mastery", "DoctorDesk_DO");
            // Guck is also used by both recipes crafted at this desk, the syringe and the plague
            // bomb.
            dd.RequiredItems.Add("Iron", 6, true);
            dd.RequiredItems.Add("RoundLog", 20, true);
            dd.RequiredItems.Add("IronNails", 20, true);
            dd.RequiredItems.Add("Guck", 2, true);
            dd.Category.Set("Distant Origins");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                dd.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // ------------------ Workshop Crane ------------------
            var wc = new BuildPiece("artisan_mastery", "CraneCargo_DO");
            // WoodResined_DO is crafted ten at a time from 10 Wood and 10 Resin. The 40 needed
            // here therefore take four crafts, costing 40 Wood and 40 Resin in total.
            wc.RequiredItems.Add("WoodResined_DO", 40, true);
            wc.RequiredItems.Add("Iron", 8, true);
            wc.RequiredItems.Add("IronNails", 40, true);
            wc.RequiredItems.Add("ShipRope_DO", 5, true);
            // The crane and the cart share the Utility tab with the galleon.
            wc.Category.Set("Distant Origins Utility");
            wc.Crafting.Set(PieceManager.CraftingTable.Workbench);

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                wc.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // ------------------ Workshop Cart ------------------
            var wl = new BuildPiece("artisan_mastery", "CartCargo_DO");
            // 15 resined wood needs two crafts of 10, which leaves 5 spare.
            wl.RequiredItems.Add("WoodResined_DO", 15, true);
            wl.RequiredItems.Add("Iron", 2, true);
            wl.RequiredItems.Add("IronNails", 20, true);
            wl.Category.Set("Distant Origins Utility");
            wl.Crafting.Set(PieceManager.CraftingTable.Workbench);

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                wl.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // ------------------ Decorations ------------------
            var hpdo1 = new BuildPiece("artisan_mastery", "PieceThroneToilet_DO");
            // From here the decoration pieces all go into the Decor tab with no crafting station
            // set. Only their costs differ.
            hpdo1.RequiredItems.Add("Wood", 12, true);
            hpdo1.RequiredItems.Add("Iron", 1, true);
            hpdo1.RequiredItems.Add("BronzeNails", 20, true);
            hpdo1.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                hpdo1.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // The hookah mixes four different materials, all in small amounts.
            var hpdo2 = new BuildPiece("artisan_mastery", "PieceHookah_DO");
            hpdo2.RequiredItems.Add("Bronze", 1, true);
            hpdo2.RequiredItems.Add("FineWood", 2, true);
            hpdo2.RequiredItems.Add("Crystal", 2, true);
            hpdo2.RequiredItems.Add("Coal", 3, true);
            hpdo2.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                hpdo2.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // Its 40 FineWood is the largest single cost among the decor pieces.
            var hpdo3 = new BuildPiece("artisan_mastery", "PieceBedPersian_DO");
            hpdo3.RequiredItems.Add("FineWood", 40, true);
            hpdo3.RequiredItems.Add("LinenThread", 3, true);
            hpdo3.RequiredItems.Add("LoxPelt", 6, true);
            hpdo3.RequiredItems.Add("JuteRed", 6, true);
            hpdo3.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                hpdo3.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // The drum and the folding screen below both use DeerHide, 2 each.
            var hpdo4 = new BuildPiece("artisan_mastery", "PieceDrumTaiko_DO");
            hpdo4.RequiredItems.Add("FineWood", 10, true);
            hpdo4.RequiredItems.Add("Bronze", 1, true);
            hpdo4.RequiredItems.Add("DeerHide", 2, true);
            hpdo4.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                hpdo4.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var hpdo5 = new BuildPiece("artisan_mastery", "PieceScreenFolding_DO");
            hpdo5.RequiredItems.Add("FineWood", 6, true);
            hpdo5.RequiredItems.Add("DeerHide", 2, true);
            hpdo5.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                hpdo5.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // The showcase costs scale with size, given as RoundLog/Crystal/IronNails. Small is
            // 6/3/5 and 5/4/5, medium is 10/6/10, large is 15/8/15 and 20/6/15, and giant is
            // 25/10/20 and 25/8/20.
            var hpdo6 = new BuildPiece("artisan_mastery", "PieceShowcaseHunterSmallV1_DO");
            hpdo6.RequiredItems.Add("RoundLog", 6, true);
            hpdo6.RequiredItems.Add("Crystal", 3, true);
            hpdo6.RequiredItems.Add("IronNails", 5, true);
            hpdo6.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                hpdo6.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var hpdo7 = new BuildPiece("artisan_mastery", "PieceShowcaseHunterSmallV2_DO");
            hpdo7.RequiredItems.Add("RoundLog", 5, true);
            hpdo7.RequiredItems.Add("Crystal", 4, true);
            hpdo7.RequiredItems.Add("IronNails", 5, true);
            hpdo7.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                hpdo7.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var hpdo8 = new BuildPiece("artisan_mastery", "PieceShowcaseHunterMediumV1_DO");
            hpdo8.RequiredItems.Add("RoundLog", 10, true);
            hpdo8.RequiredItems.Add("Crystal", 6, true);
            hpdo8.RequiredItems.Add("IronNails", 10, true);
            hpdo8.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                hpdo8.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var hpdo9 = new BuildPiece("artisan_mastery", "PieceShowcaseHunterLargeV1_DO");
            hpdo9.RequiredItems.Add("RoundLog", 15, true);
            hpdo9.RequiredItems.Add("Crystal", 8, true);
            hpdo9.RequiredItems.Add("IronNails", 15, true);
            hpdo9.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                hpdo9.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var hpdoa = new BuildPiece("artisan_mastery", "PieceShowcaseHunterLargeV2_DO");
            hpdoa.RequiredItems.Add("RoundLog", 20, true);
            hpdoa.RequiredItems.Add("Crystal", 6, true);
            hpdoa.RequiredItems.Add("IronNails", 15, true);
            hpdoa.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                hpdoa.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var hpdob = new BuildPiece("artisan_mastery", "PieceShowcaseHunterGiantV1_DO");
            hpdob.RequiredItems.Add("RoundLog", 25, true);
            hpdob.RequiredItems.Add("Crystal", 10, true);
            hpdob.RequiredItems.Add("IronNails", 20, true);
            hpdob.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                hpdob.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var hpdoc = new BuildPiece("artisan_mastery", "PieceShowcaseHunterGiantV2_DO");
            hpdoc.RequiredItems.Add("RoundLog", 25, true);
            hpdoc.RequiredItems.Add("Crystal", 8, true);
            hpdoc.RequiredItems.Add("IronNails", 20, true);
            hpdoc.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                hpdoc.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // Armor stands and item stands pair up by material, and each item stand costs less
            // than its armor stand. For wood, the armor stand takes 15 Wood and 5 nails while the
            // item stand takes 5 Wood and 2 nails.
            var adod1 = new BuildPiece("artisan_mastery", "PieceArmorStandWood_DO");
            adod1.RequiredItems.Add("Wood", 15, true);
            adod1.RequiredItems.Add("BronzeNails", 5, true);
            adod1.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adod1.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adod2 = new BuildPiece("artisan_mastery", "PieceArmorStandCorewood_DO");
            adod2.RequiredItems.Add("RoundLog", 10, true);
            adod2.RequiredItems.Add("BronzeNails", 5, true);
            adod2.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adod2.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adod3 = new BuildPiece("artisan_mastery", "PieceArmorStandCopper_DO");
            adod3.RequiredItems.Add("Copper", 2, true);
            adod3.RequiredItems.Add("Resin", 4, true);
            adod3.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adod3.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // The tar stands are the only stands that need three materials: FineWood, Tar and
            // IronNails.
            var adod4 = new BuildPiece("artisan_mastery", "PieceArmorStandTar_DO");
            adod4.RequiredItems.Add("FineWood", 6, true);
            adod4.RequiredItems.Add("Tar", 2, true);
            adod4.RequiredItems.Add("IronNails", 5, true);
            adod4.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adod4.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // The marble stands use a single material and no nails: 5 BlackMarble for the armor
            // stand and 2 for the item stand.
            var adod5 = new BuildPiece("artisan_mastery", "PieceArmorStandMarble_DO");
            adod5.RequiredItems.Add("BlackMarble", 5, true);
            adod5.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adod5.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adod6 = new BuildPiece("artisan_mastery", "PieceItemStandWood_DO");
            adod6.RequiredItems.Add("Wood", 5, true);
            adod6.RequiredItems.Add("BronzeNails", 2, true);
            adod6.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adod6.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adod7 = new BuildPiece("artisan_mastery", "PieceItemStandCorewood_DO");
            adod7.RequiredItems.Add("RoundLog", 3, true);
            adod7.RequiredItems.Add("BronzeNails", 2, true);
            adod7.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adod7.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adod8 = new BuildPiece("artisan_mastery", "PieceItemStandCopper_DO");
            adod8.RequiredItems.Add("Copper", 1, true);
            adod8.RequiredItems.Add("Resin", 2, true);
            adod8.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adod8.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adod9 = new BuildPiece("artisan_mastery", "PieceItemStandTar_DO");
            adod9.RequiredItems.Add("FineWood", 2, true);
            adod9.RequiredItems.Add("Tar", 1, true);
            adod9.RequiredItems.Add("IronNails", 2, true);
            adod9.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adod9.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adoda = new BuildPiece("artisan_mastery", "PieceItemStandMarble_DO");
            adoda.RequiredItems.Add("BlackMarble", 2, true);
            adoda.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoda.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // All eight Persian carpets, four floor and four wall, cost the same 4 JuteRed.
            var adodb = new BuildPiece("artisan_mastery", "PieceCarpetPersianFloorV1_DO");
            adodb.RequiredItems.Add("JuteRed", 4, true);
            adodb.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adodb.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adodc = new BuildPiece("artisan_mastery", "PieceCarpetPersianFloorV2_DO");
            adodc.RequiredItems.Add("JuteRed", 4, true);
            adodc.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adodc.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adodd = new BuildPiece("artisan_mastery", "PieceCarpetPersianFloorV3_DO");
            adodd.RequiredItems.Add("JuteRed", 4, true);
            adodd.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adodd.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adode = new BuildPiece("artisan_mastery", "PieceCarpetPersianFloorV4_DO");
            adode.RequiredItems.Add("JuteRed", 4, true);
            adode.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adode.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adodf = new BuildPiece("artisan_mastery", "PieceCarpetPersianWallV1_DO");
            adodf.RequiredItems.Add("JuteRed", 4, true);
            adodf.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adodf.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adodg = new BuildPiece("artisan_mastery", "PieceCarpetPersianWallV2_DO");
            adodg.RequiredItems.Add("JuteRed", 4, true);
            adodg.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adodg.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adodh = new BuildPiece("artisan_mastery", "PieceCarpetPersianWallV3_DO");
            adodh.RequiredItems.Add("JuteRed", 4, true);
            adodh.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adodh.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adodi = new BuildPiece("artisan_mastery", "PieceCarpetPersianWallV4_DO");
            adodi.RequiredItems.Add("JuteRed", 4, true);
            adodi.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adodi.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // The flying carpet splits its four jute evenly, 2 red and 2 blue.
            var adodj = new BuildPiece("artisan_mastery", "PieceCarpetFly_DO");
            adodj.RequiredItems.Add("JuteRed", 2, true);
            adodj.RequiredItems.Add("JuteBlue", 2, true);
            adodj.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adodj.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // The bookcases use fixed size tiers of RoundLog/BronzeNails: large 30/20, medium
            // 20/10 and small 10/5. Every V, A and D variant in a tier shares that base cost.
            var adodk = new BuildPiece("artisan_mastery", "PieceBookcaseArcaneLargeV1_DO");
            adodk.RequiredItems.Add("RoundLog", 30, true);
            adodk.RequiredItems.Add("BronzeNails", 20, true);
            adodk.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adodk.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adodl = new BuildPiece("artisan_mastery", "PieceBookcaseArcaneLargeV2_DO");
            adodl.RequiredItems.Add("RoundLog", 30, true);
            adodl.RequiredItems.Add("BronzeNails", 20, true);
            adodl.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adodl.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adodm = new BuildPiece("artisan_mastery", "PieceBookcaseArcaneMediumV1_DO");
            adodm.RequiredItems.Add("RoundLog", 20, true);
            adodm.RequiredItems.Add("BronzeNails", 10, true);
            adodm.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adodm.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adodn = new BuildPiece("artisan_mastery", "PieceBookcaseArcaneMediumV2_DO");
            adodn.RequiredItems.Add("RoundLog", 20, true);
            adodn.RequiredItems.Add("BronzeNails", 10, true);
            adodn.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adodn.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adodo = new BuildPiece("artisan_mastery", "PieceBookcaseArcaneMediumA1_DO");
            adodo.RequiredItems.Add("RoundLog", 20, true);
            adodo.RequiredItems.Add("BronzeNails", 10, true);
            adodo.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adodo.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adodp = new BuildPiece("artisan_mastery", "PieceBookcaseArcaneMediumA2_DO");
            adodp.RequiredItems.Add("RoundLog", 20, true);
            adodp.RequiredItems.Add("BronzeNails", 10, true);
            adodp.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adodp.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adodq = new BuildPiece("artisan_mastery", "PieceBookcaseArcaneSmallV1_DO");
            adodq.RequiredItems.Add("RoundLog", 10, true);
            adodq.RequiredItems.Add("BronzeNails", 5, true);
            adodq.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adodq.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adodr = new BuildPiece("artisan_mastery", "PieceBookcaseArcaneSmallV2_DO");
            adodr.RequiredItems.Add("RoundLog", 10, true);
            adodr.RequiredItems.Add("BronzeNails", 5, true);
            adodr.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adodr.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // The D variants add exactly one DimEitr_DO on top of their tier's base cost.
            var adods = new BuildPiece("artisan_mastery", "PieceBookcaseArcaneLargeD1_DO");
            adods.RequiredItems.Add("RoundLog", 30, true);
            adods.RequiredItems.Add("BronzeNails", 20, true);
            adods.RequiredItems.Add("DimEitr_DO", 1, true);
            adods.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adods.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adodt = new BuildPiece("artisan_mastery", "PieceBookcaseArcaneLargeD2_DO");
            adodt.RequiredItems.Add("RoundLog", 30, true);
            adodt.RequiredItems.Add("BronzeNails", 20, true);
            adodt.RequiredItems.Add("DimEitr_DO", 1, true);
            adodt.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adodt.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adodu = new BuildPiece("artisan_mastery", "PieceBookcaseArcaneMediumD1_DO");
            adodu.RequiredItems.Add("RoundLog", 20, true);
            adodu.RequiredItems.Add("BronzeNails", 10, true);
            adodu.RequiredItems.Add("DimEitr_DO", 1, true);
            adodu.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adodu.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adodv = new BuildPiece("artisan_mastery", "PieceBookcaseArcaneMediumD2_DO");
            adodv.RequiredItems.Add("RoundLog", 20, true);
            adodv.RequiredItems.Add("BronzeNails", 10, true);
            adodv.RequiredItems.Add("DimEitr_DO", 1, true);
            adodv.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adodv.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adodw = new BuildPiece("artisan_mastery", "PieceBookcaseArcaneSmallD1_DO");
            adodw.RequiredItems.Add("RoundLog", 10, true);
            adodw.RequiredItems.Add("BronzeNails", 5, true);
            adodw.RequiredItems.Add("DimEitr_DO", 1, true);
            adodw.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adodw.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adodx = new BuildPiece("artisan_mastery", "PieceBookcaseArcaneSmallD2_DO");
            adodx.RequiredItems.Add("RoundLog", 10, true);
            adodx.RequiredItems.Add("BronzeNails", 5, true);
            adodx.RequiredItems.Add("DimEitr_DO", 1, true);
            adodx.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adodx.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // The four corner pieces, the two A corners and the ladder are the cheapest bookcase
            // parts, at 4 RoundLog and no nails.
            var adody = new BuildPiece("artisan_mastery", "PieceBookcaseArcaneCornerV1_DO");
            adody.RequiredItems.Add("RoundLog", 4, true);
            adody.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adody.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adodz = new BuildPiece("artisan_mastery", "PieceBookcaseArcaneCornerV2_DO");
            adodz.RequiredItems.Add("RoundLog", 4, true);
            adodz.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adodz.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adoea = new BuildPiece("artisan_mastery", "PieceBookcaseArcaneCornerV3_DO");
            adoea.RequiredItems.Add("RoundLog", 4, true);
            adoea.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoea.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adoeb = new BuildPiece("artisan_mastery", "PieceBookcaseArcaneCornerV4_DO");
            adoeb.RequiredItems.Add("RoundLog", 4, true);
            adoeb.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoeb.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adoec = new BuildPiece("artisan_mastery", "PieceBookcaseArcaneCornerA1_DO");
            adoec.RequiredItems.Add("RoundLog", 4, true);
            adoec.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoec.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adoed = new BuildPiece("artisan_mastery", "PieceBookcaseArcaneCornerA2_DO");
            adoed.RequiredItems.Add("RoundLog", 4, true);
            adoed.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoed.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adoee = new BuildPiece("artisan_mastery", "PieceBookcaseArcaneLadderV1_DO");
            adoee.RequiredItems.Add("RoundLog", 4, true);
            adoee.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoee.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // The void chest is the only piece here that needs BlackCore. It also needs
            // YggdrasilWood, Crystal and Bronze.
            var adoef = new BuildPiece("artisan_mastery", "PieceChestVoid_DO");
            adoef.RequiredItems.Add("BlackCore", 1, true);
            adoef.RequiredItems.Add("Crystal", 3, true);
            adoef.RequiredItems.Add("Bronze", 4, true);
            adoef.RequiredItems.Add("YggdrasilWood", 10, true);
            adoef.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoef.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // Each spirit holder consumes one matching Spirit*_DO item plus one metal bar. The bar
            // is Bronze for totem and mushroom, Iron for death, wind and light, Silver for frost,
            // BlackMetal for fire and stone, and FlametalNew for storm and blood.
            var adoeg = new BuildPiece("artisan_mastery", "PieceHolderSpiritTotem_DO");
            adoeg.RequiredItems.Add("SpiritTotem_DO", 1, true);
            adoeg.RequiredItems.Add("Bronze", 1, true);
            adoeg.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoeg.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adoeh = new BuildPiece("artisan_mastery", "PieceHolderSpiritMushroom_DO");
            adoeh.RequiredItems.Add("SpiritMushroom_DO", 1, true);
            adoeh.RequiredItems.Add("Bronze", 1, true);
            adoeh.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoeh.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adoei = new BuildPiece("artisan_mastery", "PieceHolderSpiritDeath_DO");
            adoei.RequiredItems.Add("SpiritDeath_DO", 1, true);
            adoei.RequiredItems.Add("Iron", 1, true);
            adoei.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoei.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adoej = new BuildPiece("artisan_mastery", "PieceHolderSpiritFrost_DO");
            adoej.RequiredItems.Add("SpiritFrost_DO", 1, true);
            adoej.RequiredItems.Add("Silver", 1, true);
            adoej.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoej.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adoek = new BuildPiece("artisan_mastery", "PieceHolderSpiritFire_DO");
            adoek.RequiredItems.Add("SpiritFire_DO", 1, true);
            adoek.RequiredItems.Add("BlackMetal", 1, true);
            adoek.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoek.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adoel = new BuildPiece("artisan_mastery", "PieceHolderSpiritStone_DO");
            adoel.RequiredItems.Add("SpiritStone_DO", 1, true);
            adoel.RequiredItems.Add("BlackMetal", 1, true);
            adoel.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoel.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adoem = new BuildPiece("artisan_mastery", "PieceHolderSpiritWind_DO");
            adoem.RequiredItems.Add("SpiritWind_DO", 1, true);
            adoem.RequiredItems.Add("Iron", 1, true);
            adoem.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoem.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adoen = new BuildPiece("artisan_mastery", "PieceHolderSpiritLight_DO");
            adoen.RequiredItems.Add("SpiritLight_DO", 1, true);
            adoen.RequiredItems.Add("Iron", 1, true);
            adoen.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoen.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adoeo = new BuildPiece("artisan_mastery", "PieceHolderSpiritStorm_DO");
            adoeo.RequiredItems.Add("SpiritStorm_DO", 1, true);
            adoeo.RequiredItems.Add("FlametalNew", 1, true);
            adoeo.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoeo.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adoep = new BuildPiece("artisan_mastery", "PieceHolderSpiritBlood_DO");
            adoep.RequiredItems.Add("SpiritBlood_DO", 1, true);
            adoep.RequiredItems.Add("FlametalNew", 1, true);
            adoep.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoep.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // All five floor tiles and all ten wall tiles, the V and A series together, cost the
            // same 1 Crystal and 2 Wood.
            var adoeq = new BuildPiece("artisan_mastery", "PieceTileArcaneFloorV1_DO");
            adoeq.RequiredItems.Add("Crystal", 1, true);
            adoeq.RequiredItems.Add("Wood", 2, true);
            adoeq.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoeq.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adoer = new BuildPiece("artisan_mastery", "PieceTileArcaneFloorV2_DO");
            adoer.RequiredItems.Add("Crystal", 1, true);
            adoer.RequiredItems.Add("Wood", 2, true);
            adoer.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoer.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adoes = new BuildPiece("artisan_mastery", "PieceTileArcaneFloorV3_DO");
            adoes.RequiredItems.Add("Crystal", 1, true);
            adoes.RequiredItems.Add("Wood", 2, true);
            adoes.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoes.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adoet = new BuildPiece("artisan_mastery", "PieceTileArcaneFloorV4_DO");
            adoet.RequiredItems.Add("Crystal", 1, true);
            adoet.RequiredItems.Add("Wood", 2, true);
            adoet.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoet.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adoeu = new BuildPiece("artisan_mastery", "PieceTileArcaneFloorV5_DO");
            adoeu.RequiredItems.Add("Crystal", 1, true);
            adoeu.RequiredItems.Add("Wood", 2, true);
            adoeu.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoeu.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adoev = new BuildPiece("artisan_mastery", "PieceTileArcaneWallV1_DO");
            adoev.RequiredItems.Add("Crystal", 1, true);
            adoev.RequiredItems.Add("Wood", 2, true);
            adoev.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoev.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adoew = new BuildPiece("artisan_mastery", "PieceTileArcaneWallV2_DO");
            adoew.RequiredItems.Add("Crystal", 1, true);
            adoew.RequiredItems.Add("Wood", 2, true);
            adoew.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoew.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adoex = new BuildPiece("artisan_mastery", "PieceTileArcaneWallV3_DO");
            adoex.RequiredItems.Add("Crystal", 1, true);
            adoex.RequiredItems.Add("Wood", 2, true);
            adoex.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoex.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adoey = new BuildPiece("artisan_mastery", "PieceTileArcaneWallV4_DO");
            adoey.RequiredItems.Add("Crystal", 1, true);
            adoey.RequiredItems.Add("Wood", 2, true);
            adoey.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoey.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adoez = new BuildPiece("artisan_mastery", "PieceTileArcaneWallV5_DO");
            adoez.RequiredItems.Add("Crystal", 1, true);
            adoez.RequiredItems.Add("Wood", 2, true);
            adoez.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoez.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adofa = new BuildPiece("artisan_mastery", "PieceTileArcaneWallA1_DO");
            adofa.RequiredItems.Add("Crystal", 1, true);
            adofa.RequiredItems.Add("Wood", 2, true);
            adofa.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adofa.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adofb = new BuildPiece("artisan_mastery", "PieceTileArcaneWallA2_DO");
            adofb.RequiredItems.Add("Crystal", 1, true);
            adofb.RequiredItems.Add("Wood", 2, true);
            adofb.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adofb.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adofc = new BuildPiece("artisan_mastery", "PieceTileArcaneWallA3_DO");
            adofc.RequiredItems.Add("Crystal", 1, true);
            adofc.RequiredItems.Add("Wood", 2, true);
            adofc.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adofc.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adofd = new BuildPiece("artisan_mastery", "PieceTileArcaneWallA4_DO");
            adofd.RequiredItems.Add("Crystal", 1, true);
            adofd.RequiredItems.Add("Wood", 2, true);
            adofd.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adofd.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adofe = new BuildPiece("artisan_mastery", "PieceTileArcaneWallA5_DO");
            adofe.RequiredItems.Add("Crystal", 1, true);
            adofe.RequiredItems.Add("Wood", 2, true);
            adofe.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adofe.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // The three tiki totems share one cost: a SpiritTotem_DO, the same item the totem
            // holder consumes, plus 12 RoundLog.
            var adofg = new BuildPiece("artisan_mastery", "PieceTotemTikiWise_DO");
            adofg.RequiredItems.Add("SpiritTotem_DO", 1, true);
            adofg.RequiredItems.Add("RoundLog", 12, true);
            adofg.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adofg.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adofh = new BuildPiece("artisan_mastery", "PieceTotemTikiMocking_DO");
            adofh.RequiredItems.Add("SpiritTotem_DO", 1, true);
            adofh.RequiredItems.Add("RoundLog", 12, true);
            adofh.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adofh.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adofi = new BuildPiece("artisan_mastery", "PieceTotemTikiFierce_DO");
            adofi.RequiredItems.Add("SpiritTotem_DO", 1, true);
            adofi.RequiredItems.Add("RoundLog", 12, true);
            adofi.Category.Set("Distant Origins Decor");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adofi.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // ------------------ Fittings ------------------
            var pcd1 = new ItemManager.Item("artisan_mastery", "FittingsBronze_DO");
            // In ItemManager, Crafting.Add names the station and its minimum level. Here that is
            // level 1 of the workshop table built above.
            pcd1.Crafting.Add("ArtisanWorkshop_DO", 1);
            pcd1.RequiredItems.Add("Bronze", 1);
            // One bar yields five fittings. A recipe below that asks for 20 FittingsBronze_DO
            // therefore costs 4 Bronze in four crafts.
            pcd1.CraftAmount = 5;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                pcd1.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var pcd2 = new ItemManager.Item("artisan_mastery", "FittingsIron_DO");
            pcd2.Crafting.Add("ArtisanWorkshop_DO", 1);
            // Iron fittings are the most used fittings: the plague, sailor and repair recipes ask
            // for 20 to 30 of them, which is 4 to 6 crafts.
            pcd2.RequiredItems.Add("Iron", 1);
            pcd2.CraftAmount = 5;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                pcd2.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var pcd3 = new ItemManager.Item("artisan_mastery", "FittingsSilver_DO");
            pcd3.Crafting.Add("ArtisanWorkshop_DO", 1);
            pcd3.RequiredItems.Add("Silver", 1);
            pcd3.CraftAmount = 5;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                pcd3.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var pcd4 = new ItemManager.Item("artisan_mastery", "FittingsBlackmetal_DO");
            pcd4.Crafting.Add("ArtisanWorkshop_DO", 1);
            pcd4.RequiredItems.Add("BlackMetal", 1);
            pcd4.CraftAmount = 5;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                pcd4.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var pcd5 = new ItemManager.Item("artisan_mastery", "FittingsFlametal_DO");
            pcd5.Crafting.Add("ArtisanWorkshop_DO", 1);
            // The flametal fittings go into the flametal dual pickaxe, where 15 of them take three
            // crafts.
            pcd5.RequiredItems.Add("FlametalNew", 1);
            pcd5.CraftAmount = 5;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                pcd5.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // ------------------ Leather Materials ------------------
            var cdd1 = new ItemManager.Item("artisan_mastery", "LeatherResined_DO");
            // Each leather takes one hide plus a treatment and yields two, so it costs half a hide
            // per leather. LeatherCharred_DO is the exception: 4 AskHide yield 4 leather, one hide
            // each.
            cdd1.Crafting.Add("ArtisanWorkshop_DO", 1);
            cdd1.RequiredItems.Add("DeerHide", 1);
            cdd1.RequiredItems.Add("Resin", 3);
            cdd1.CraftAmount = 2;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                cdd1.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var cdd2 = new ItemManager.Item("artisan_mastery", "LeatherGreased_DO");
            cdd2.Crafting.Add("ArtisanWorkshop_DO", 1);
            cdd2.RequiredItems.Add("TrollHide", 1);
            cdd2.RequiredItems.Add("RawMeat", 1);
            cdd2.CraftAmount = 2;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                cdd2.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var cdd3 = new ItemManager.Item("artisan_mastery", "LeatherFrosted_DO");
            cdd3.Crafting.Add("ArtisanWorkshop_DO", 1);
            cdd3.RequiredItems.Add("WolfPelt", 1);
            cdd3.RequiredItems.Add("FreezeGland", 1);
            cdd3.CraftAmount = 2;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                cdd3.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var cdd4 = new ItemManager.Item("artisan_mastery", "LeatherTarred_DO");
            cdd4.Crafting.Add("ArtisanWorkshop_DO", 1);
            cdd4.RequiredItems.Add("LoxPelt", 1);
            cdd4.RequiredItems.Add("Tar", 1);
            cdd4.CraftAmount = 2;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                cdd4.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var cdd5 = new ItemManager.Item("artisan_mastery", "LeatherSapped_DO");
            cdd5.Crafting.Add("ArtisanWorkshop_DO", 1);
            cdd5.RequiredItems.Add("ScaleHide", 1);
            cdd5.RequiredItems.Add("Sap", 2);
            cdd5.CraftAmount = 2;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                cdd5.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var cdd6 = new ItemManager.Item("artisan_mastery", "LeatherCharred_DO");
            cdd6.Crafting.Add("ArtisanWorkshop_DO", 1);
            // This is the only leather recipe with a hide count above one and a yield above two.
            cdd6.RequiredItems.Add("AskHide", 4);
            cdd6.RequiredItems.Add("CharcoalResin", 1);
            cdd6.CraftAmount = 4;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                cdd6.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // ------------------ Other Structures Materials ------------------
            var cdd7 = new ItemManager.Item("artisan_mastery", "WoodResined_DO");
            cdd7.Crafting.Add("ArtisanWorkshop_DO", 1);
            // Ten per craft, one Wood and one Resin per unit. The galleon alone needs 100, which
            // is ten crafts costing 100 Wood and 100 Resin.
            cdd7.RequiredItems.Add("Wood", 10);
            cdd7.RequiredItems.Add("Resin", 10);
            cdd7.CraftAmount = 10;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                cdd7.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var cdd8 = new ItemManager.Item("artisan_mastery", "WoodTarred_DO");
            cdd8.Crafting.Add("ArtisanWorkshop_DO", 1);
            cdd8.RequiredItems.Add("FineWood", 1);
            cdd8.RequiredItems.Add("Tar", 1);
            // One per craft. The hull upgrade's 30 WoodTarred_DO is therefore 30 separate crafts
            // costing 30 FineWood and 30 Tar.
            cdd8.CraftAmount = 1;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                cdd8.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // ------------------ Workshop Ship Rope ------------------
            var wt = new Item("artisan_mastery", "ShipRope_DO");
            // No recipe is set, so the rope comes from two sources: a Serpent drop with chance 0.5
            // of 1 to 4 ropes, and the trade set up below.
            wt.DropsFrom.Add("Serpent", 0.5f, 1, 4, true);
            wt.Trade.Trader = ItemManager.Trader.Haldor;
            wt.Trade.Price = 40;
            // The trade listing is conditioned on this global key string. The parrot below uses
            // the same key.
            wt.Trade.RequiredGlobalKey = "defeated_eikthyr";
            wt.CraftAmount = 1;

            // ------------------ Materials ------------------
            var pcdo1 = new Item("artisan_mastery", "GemstoneCelestine_DO");

            // Registered with no recipe, drop or trade set up in this method.
            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                pcdo1.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var pcdo2 = new Item("artisan_mastery", "GemstoneCryolite_DO");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                pcdo2.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var ccg4 = new Item("artisan_mastery", "CoarseThread_DO");
            // Two threads per craft from 1 Thistle, 2 Dandelion and 2 Resin. The sailor chest's 12
            // thread takes six crafts.
            ccg4.Crafting.Add("ArtisanWorkshop_DO", 1);
            ccg4.RequiredItems.Add("Thistle", 1);
            ccg4.RequiredItems.Add("Dandelion", 2);
            ccg4.RequiredItems.Add("Resin", 2);
            ccg4.CraftAmount = 2;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                ccg4.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // ------------------ Ships ------------------
            var bld31 = new BuildPiece("artisan_mastery", "ShipGalleon_DO");
            // Needs ShipParrot_DO, which is set up here only as a Haldor trade for 250, so every
            // galleon built consumes one bought parrot. With the recover flag set, the costs come
            // back on deconstruction.
            bld31.RequiredItems.Add("IronNails", 200, true);
            bld31.RequiredItems.Add("WoodResined_DO", 100, true);
            bld31.RequiredItems.Add("ShipRope_DO", 12, true);
            bld31.RequiredItems.Add("ShipParrot_DO", 1, true);
            // The galleon has no crafting station set.
            bld31.Category.Set("Distant Origins Utility");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                bld31.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // ------------------ Ship Material Pieces ------------------
            var bm0 = new Item("artisan_mastery", "DraughtShipHull_DO");

            // All sixteen draughts are registered with no recipe. Each of the sixteen upgrade
            // recipes below consumes exactly one matching draught, pairing DraughtShipX_DO with
            // UpgradeShipGalleonX_DO.
            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                bm0.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var bm1 = new Item("artisan_mastery", "DraughtShipSail_DO");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                bm1.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var bm2 = new Item("artisan_mastery", "DraughtShipCannon_DO");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                bm2.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var bm3 = new Item("artisan_mastery", "DraughtShipNest_DO");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                bm3.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var bm4 = new Item("artisan_mastery", "DraughtShipLantern_DO");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                bm4.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var bm5 = new Item("artisan_mastery", "DraughtShipBrazier_DO");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                bm5.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var bm6 = new Item("artisan_mastery", "DraughtShipBell_DO");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                bm6.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var bm7 = new Item("artisan_mastery", "DraughtShipBarrel_DO");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                bm7.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var bm8 = new Item("artisan_mastery", "DraughtShipAnvil_DO");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                bm8.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var bm9 = new Item("artisan_mastery", "DraughtShipCartography_DO");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                bm9.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var bma = new Item("artisan_mastery", "DraughtShipAnchor_DO");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                bma.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var bmb = new Item("artisan_mastery", "DraughtShipSeating_DO");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                bmb.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var bmc = new Item("artisan_mastery", "DraughtShipQuarters_DO");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                bmc.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var bmd = new Item("artisan_mastery", "DraughtShipBoarding_DO");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                bmd.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var bme = new Item("artisan_mastery", "DraughtShipMist_DO");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                bme.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var bmf = new Item("artisan_mastery", "DraughtShipRepair_DO");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                bmf.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // ------------------ Ship Pieces ------------------
            var shmo4 = new Item("artisan_mastery", "UpgradeShipGalleonHull_DO");
            // Every upgrade is crafted at level 1 of the naval workbench, which itself needs
            // ShipHelm_DO to build.
            shmo4.Crafting.Add("NavalWorkbench_DO", 1);
            shmo4.RequiredItems.Add("DraughtShipHull_DO", 1);
            // Besides the 30 CeramicPlate, the 30 WoodTarred_DO mean 30 extra workshop crafts at
            // one tarred wood each.
            shmo4.RequiredItems.Add("CeramicPlate", 30);
            shmo4.RequiredItems.Add("WoodTarred_DO", 30);
            shmo4.RequiredItems.Add("IronNails", 60);

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                shmo4.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var shmo6 = new Item("artisan_mastery", "UpgradeShipGalleonSail_DO");
            shmo6.Crafting.Add("NavalWorkbench_DO", 1);
            shmo6.RequiredItems.Add("DraughtShipSail_DO", 1);
            shmo6.RequiredItems.Add("LinenThread", 40);
            shmo6.RequiredItems.Add("JuteRed", 12);
            // Together with the 12 ropes of the galleon itself, the sail makes 18 ropes.
            shmo6.RequiredItems.Add("ShipRope_DO", 6);

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                shmo6.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var shmo8 = new Item("artisan_mastery", "UpgradeShipGalleonCannon_DO");
            shmo8.Crafting.Add("NavalWorkbench_DO", 1);
            shmo8.RequiredItems.Add("DraughtShipCannon_DO", 1);
            shmo8.RequiredItems.Add("Iron", 32);
            shmo8.RequiredItems.Add("WoodResined_DO", 32);
            shmo8.RequiredItems.Add("Chain", 8);

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                shmo8.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var shmoa = new Item("artisan_mastery", "UpgradeShipGalleonNest_DO");
            shmoa.Crafting.Add("NavalWorkbench_DO", 1);
            shmoa.RequiredItems.Add("DraughtShipNest_DO", 1);
            shmoa.RequiredItems.Add("WoodTarred_DO", 15);
            shmoa.RequiredItems.Add("BronzeNails", 40);
            shmoa.RequiredItems.Add("ShipRope_DO", 4);

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                shmoa.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var shmoe = new Item("artisan_mastery", "UpgradeShipGalleonLantern_DO");
            shmoe.Crafting.Add("NavalWorkbench_DO", 1);
            shmoe.RequiredItems.Add("DraughtShipLantern_DO", 1);
            shmoe.RequiredItems.Add("Lantern", 6);
            // 20 FittingsBronze_DO is four fitting crafts, 4 Bronze in total.
            shmoe.RequiredItems.Add("FittingsBronze_DO", 20);

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                shmoe.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var shmof = new Item("artisan_mastery", "UpgradeShipGalleonBrazier_DO");
            shmof.Crafting.Add("NavalWorkbench_DO", 1);
            shmof.RequiredItems.Add("DraughtShipBrazier_DO", 1);
            shmof.RequiredItems.Add("Iron", 3);
            shmof.RequiredItems.Add("Bronze", 6);
            shmof.RequiredItems.Add("Resin", 9);

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                shmof.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var shmog = new Item("artisan_mastery", "UpgradeShipGalleonBell_DO");
            shmog.Crafting.Add("NavalWorkbench_DO", 1);
            shmog.RequiredItems.Add("DraughtShipBell_DO", 1);
            shmog.RequiredItems.Add("Iron", 3);
            shmog.RequiredItems.Add("IronNails", 10);
            shmog.RequiredItems.Add("ShipRope_DO", 1);

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                shmog.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var shmoh = new Item("artisan_mastery", "UpgradeShipGalleonBarrel_DO");
            shmoh.Crafting.Add("NavalWorkbench_DO", 1);
            shmoh.RequiredItems.Add("DraughtShipBarrel_DO", 1);
            shmoh.RequiredItems.Add("WoodResined_DO", 10);
            shmoh.RequiredItems.Add("BarrelRings", 6);
            shmoh.RequiredItems.Add("Barley", 20);

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                shmoh.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var shmoi = new Item("artisan_mastery", "UpgradeShipGalleonAnvil_DO");
            shmoi.Crafting.Add("NavalWorkbench_DO", 1);
            shmoi.RequiredItems.Add("DraughtShipAnvil_DO", 1);
            shmoi.RequiredItems.Add("Iron", 8);
            shmoi.RequiredItems.Add("RoundLog", 12);
            // 2 LeatherResined_DO is exactly one leather craft: 1 DeerHide and 3 Resin.
            shmoi.RequiredItems.Add("LeatherResined_DO", 2);

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                shmoi.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var shmoj = new Item("artisan_mastery", "UpgradeShipGalleonCartography_DO");
            shmoj.Crafting.Add("NavalWorkbench_DO", 1);
            shmoj.RequiredItems.Add("DraughtShipCartography_DO", 1);
            shmoj.RequiredItems.Add("WoodResined_DO", 10);
            shmoj.RequiredItems.Add("Coal", 4);
            shmoj.RequiredItems.Add("Feathers", 1);

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                shmoj.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var shmok = new Item("artisan_mastery", "UpgradeShipGalleonAnchor_DO");
            shmok.Crafting.Add("NavalWorkbench_DO", 1);
            shmok.RequiredItems.Add("DraughtShipAnchor_DO", 1);
            shmok.RequiredItems.Add("Iron", 16);
            // 10 FittingsIron_DO is two crafts, 2 Iron. Adding the 16 Iron listed directly gives
            // 18 Iron overall.
            shmok.RequiredItems.Add("FittingsIron_DO", 10);
            shmok.RequiredItems.Add("ShipRope_DO", 3);

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                shmok.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var shmol = new Item("artisan_mastery", "UpgradeShipGalleonSeating_DO");
            shmol.Crafting.Add("NavalWorkbench_DO", 1);
            shmol.RequiredItems.Add("DraughtShipSeating_DO", 1);
            shmol.RequiredItems.Add("WoodResined_DO", 12);
            shmol.RequiredItems.Add("Iron", 4);
            shmol.RequiredItems.Add("BronzeNails", 20);

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                shmol.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var shmom = new Item("artisan_mastery", "UpgradeShipGalleonQuarters_DO");
            shmom.Crafting.Add("NavalWorkbench_DO", 1);
            shmom.RequiredItems.Add("DraughtShipQuarters_DO", 1);
            shmom.RequiredItems.Add("WoodTarred_DO", 12);
            shmom.RequiredItems.Add("BlackMetal", 6);
            shmom.RequiredItems.Add("LinenThread", 10);

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                shmom.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var shmon = new Item("artisan_mastery", "UpgradeShipGalleonBoarding_DO");
            shmon.Crafting.Add("NavalWorkbench_DO", 1);
            shmon.RequiredItems.Add("DraughtShipBoarding_DO", 1);
            shmon.RequiredItems.Add("WoodResined_DO", 6);
            shmon.RequiredItems.Add("Bronze", 4);
            shmon.RequiredItems.Add("ShipRope_DO", 2);

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                shmon.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var shmoo = new Item("artisan_mastery", "UpgradeShipGalleonMist_DO");
            shmoo.Crafting.Add("NavalWorkbench_DO", 1);
            shmoo.RequiredItems.Add("DraughtShipMist_DO", 1);
            shmoo.RequiredItems.Add("LinenThread", 10);
            shmoo.RequiredItems.Add("BlackMetal", 6);
            shmoo.RequiredItems.Add("Wisp", 3);

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                shmoo.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var shmop = new Item("artisan_mastery", "UpgradeShipGalleonRepair_DO");
            shmop.Crafting.Add("NavalWorkbench_DO", 1);
            shmop.RequiredItems.Add("DraughtShipRepair_DO", 1);
            shmop.RequiredItems.Add("FineWood", 40);
            // 30 FittingsIron_DO is six crafts, 6 Iron. The 120 BronzeNails are the largest single
            // count among the upgrade recipes.
            shmop.RequiredItems.Add("FittingsIron_DO", 30);
            shmop.RequiredItems.Add("BronzeNails", 120);

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                shmop.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var shmoq = new Item("artisan_mastery", "ShipParrot_DO");
            // This trade is the parrot's only source set up in Awake, and the galleon build
            // requires one.
            shmoq.Trade.Trader = ItemManager.Trader.Haldor;
            shmoq.Trade.Price = 250;
            shmoq.Trade.RequiredGlobalKey = "defeated_eikthyr";
            shmoq.CraftAmount = 1;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                shmoq.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var shmok1 = new Item("artisan_mastery", "ShipHelm_DO");
            // The chance is 1 and the amount is fixed at 1 to 1, so each drop roll yields exactly
            // one helm.
            shmok1.DropsFrom.Add("gd_king", 1f, 1, 1, true);

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                shmok1.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // The three repair kit sizes are registered with no recipe, drop or trade set up in
            // this method.
            var shmo0 = new Item("artisan_mastery", "ShipRepairKitSmall_DO");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                shmo0.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var shmo1 = new Item("artisan_mastery", "ShipRepairKitMedium_DO");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                shmo1.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var shmo2 = new Item("artisan_mastery", "ShipRepairKitLarge_DO");

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                shmo2.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var shmo9 = new Item("artisan_mastery", "CannonballStone_DO");
            shmo9.Crafting.Add("NavalWorkbench_DO", 1);
            shmo9.RequiredItems.Add("Stone", 25);
            // Cannonballs are made in batches of 50. Here 25 Stone give 50 balls, half a stone
            // each.
            shmo9.CraftAmount = 50;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                shmo9.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var shmoai = new Item("artisan_mastery", "CannonballIron_DO");
            shmoai.Crafting.Add("NavalWorkbench_DO", 1);
            shmoai.RequiredItems.Add("Iron", 2);
            shmoai.RequiredItems.Add("Coal", 10);
            // 2 Iron and 10 Coal per 50 balls. The blackmetal version below uses the same batch
            // size with 3 bars.
            shmoai.CraftAmount = 50;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                shmoai.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var shmoak = new Item("artisan_mastery", "CannonballBlackmetal_DO");
            shmoak.Crafting.Add("NavalWorkbench_DO", 1);
            shmoak.RequiredItems.Add("BlackMetal", 3);
            shmoak.RequiredItems.Add("Coal", 10);
            shmoak.CraftAmount = 50;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                shmoak.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var shmoal = new Item("artisan_mastery", "CannonballGrausten_DO");
            shmoal.Crafting.Add("NavalWorkbench_DO", 1);
            shmoal.RequiredItems.Add("Grausten", 50);
            // 50 Grausten give 50 balls, exactly one stone per ball.
            shmoal.CraftAmount = 50;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                shmoal.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var shmoam = new Item("artisan_mastery", "CannonballBomb_DO");
            shmoam.Crafting.Add("NavalWorkbench_DO", 1);
            shmoam.RequiredItems.Add("Iron", 1);
            shmoam.RequiredItems.Add("SurtlingCore", 5);
            shmoam.RequiredItems.Add("Tar", 3);
            shmoam.RequiredItems.Add("Coal", 40);
            // Only 10 per craft, and each craft uses 5 SurtlingCore, so every bomb ball costs half
            // a core.
            shmoam.CraftAmount = 10;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                shmoam.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // ------------------ Armors ------------------
            var adoo1 = new ItemManager.Item("artisan_mastery", "ArmorMinerChest_DO");
            adoo1.Crafting.Add("ArtisanWorkshop_DO", 1);
            adoo1.RequiredItems.Add("Bronze", 6);
            adoo1.RequiredItems.Add("LeatherResined_DO", 3);
            adoo1.RequiredItems.Add("FittingsBronze_DO", 10);
            // For the chest, 10 FittingsBronze_DO is 2 Bronze. 3 LeatherResined_DO takes two
            // crafts with one left over. 4 CoarseThread_DO takes two crafts.
            adoo1.RequiredItems.Add("CoarseThread_DO", 4);
            // RequiredUpgradeItems is the per-level upgrade cost that ItemManager sets alongside
            // the base recipe. Items that set none, such as the belts and the trinket, get no
            // upgrade cost from this method.
            adoo1.RequiredUpgradeItems.Add("Bronze", 2);
            adoo1.RequiredUpgradeItems.Add("LeatherResined_DO", 1);
            adoo1.CraftAmount = 1;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoo1.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adoo2 = new ItemManager.Item("artisan_mastery", "ArmorMinerLegs_DO");
            adoo2.Crafting.Add("ArtisanWorkshop_DO", 1);
            adoo2.RequiredItems.Add("Bronze", 6);
            adoo2.RequiredItems.Add("LeatherResined_DO", 3);
            adoo2.RequiredItems.Add("FittingsBronze_DO", 10);
            adoo2.RequiredItems.Add("CoarseThread_DO", 4);
            adoo2.RequiredUpgradeItems.Add("Bronze", 2);
            adoo2.RequiredUpgradeItems.Add("LeatherResined_DO", 1);
            adoo2.CraftAmount = 1;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoo2.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adoo3 = new ItemManager.Item("artisan_mastery", "ArmorMinerHelmet_DO");
            adoo3.Crafting.Add("ArtisanWorkshop_DO", 1);
            adoo3.RequiredItems.Add("Bronze", 6);
            adoo3.RequiredItems.Add("LeatherResined_DO", 3);
            adoo3.RequiredItems.Add("FittingsBronze_DO", 10);
            adoo3.RequiredItems.Add("Resin", 6);
            adoo3.RequiredUpgradeItems.Add("Bronze", 2);
            adoo3.RequiredUpgradeItems.Add("LeatherResined_DO", 1);
            adoo3.CraftAmount = 1;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoo3.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adoo4 = new ItemManager.Item("artisan_mastery", "ArmorMinerCape_DO");
            adoo4.Crafting.Add("ArtisanWorkshop_DO", 1);
            adoo4.RequiredItems.Add("Bronze", 6);
            adoo4.RequiredItems.Add("WoodResined_DO", 15);
            adoo4.RequiredItems.Add("FittingsBronze_DO", 15);
            adoo4.RequiredItems.Add("Resin", 8);
            adoo4.RequiredUpgradeItems.Add("Bronze", 2);
            adoo4.RequiredUpgradeItems.Add("WoodResined_DO", 5);
            adoo4.CraftAmount = 1;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoo4.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adoo7 = new ItemManager.Item("artisan_mastery", "ArmorMinerBelt_DO");
            adoo7.Crafting.Add("ArtisanWorkshop_DO", 1);
            // Consumes a whole crafted PickaxeDualMinerBronze_DO. The belt's full cost therefore
            // includes that pickaxe's 12 Bronze, 6 RoundLog and 10 bronze fittings.
            adoo7.RequiredItems.Add("PickaxeDualMinerBronze_DO", 1);
            adoo7.RequiredItems.Add("LeatherResined_DO", 4);
            adoo7.RequiredItems.Add("FittingsBronze_DO", 20);
            adoo7.RequiredItems.Add("CoarseThread_DO", 4);
            adoo7.CraftAmount = 1;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoo7.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adol1 = new ItemManager.Item("artisan_mastery", "ArmorPlagueChest_DO");
            adol1.Crafting.Add("ArtisanWorkshop_DO", 1);
            // 12 LeatherGreased_DO is six crafts, costing 6 TrollHide and 6 RawMeat. 25
            // FittingsIron_DO is exactly five crafts.
            adol1.RequiredItems.Add("LeatherGreased_DO", 12);
            adol1.RequiredItems.Add("FittingsIron_DO", 25);
            adol1.RequiredItems.Add("CoarseThread_DO", 6);
            adol1.RequiredUpgradeItems.Add("LeatherGreased_DO", 4);
            adol1.RequiredUpgradeItems.Add("CoarseThread_DO", 2);
            adol1.CraftAmount = 1;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adol1.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adol2 = new ItemManager.Item("artisan_mastery", "ArmorPlagueLegs_DO");
            adol2.Crafting.Add("ArtisanWorkshop_DO", 1);
            adol2.RequiredItems.Add("LeatherGreased_DO", 12);
            adol2.RequiredItems.Add("FittingsIron_DO", 25);
            adol2.RequiredItems.Add("CoarseThread_DO", 6);
            adol2.RequiredUpgradeItems.Add("LeatherGreased_DO", 4);
            adol2.RequiredUpgradeItems.Add("CoarseThread_DO", 2);
            adol2.CraftAmount = 1;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adol2.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adol3 = new ItemManager.Item("artisan_mastery", "ArmorPlagueHelmet_DO");
            adol3.Crafting.Add("ArtisanWorkshop_DO", 1);
            adol3.RequiredItems.Add("LeatherGreased_DO", 12);
            adol3.RequiredItems.Add("FittingsIron_DO", 25);
            // The helmet swaps thread for 2 Ruby, and its upgrade asks for iron fittings instead
            // of thread.
            adol3.RequiredItems.Add("Ruby", 2);
            adol3.RequiredUpgradeItems.Add("LeatherGreased_DO", 4);
            adol3.RequiredUpgradeItems.Add("FittingsIron_DO", 8);
            adol3.CraftAmount = 1;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adol3.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adol4 = new ItemManager.Item("artisan_mastery", "ArmorPlagueCape_DO");
            adol4.Crafting.Add("ArtisanWorkshop_DO", 1);
            adol4.RequiredItems.Add("LeatherGreased_DO", 12);
            adol4.RequiredItems.Add("LeatherScraps", 10);
            adol4.RequiredItems.Add("CoarseThread_DO", 3);
            adol4.RequiredUpgradeItems.Add("LeatherGreased_DO", 4);
            adol4.RequiredUpgradeItems.Add("CoarseThread_DO", 1);
            adol4.CraftAmount = 1;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adol4.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adol5 = new ItemManager.Item("artisan_mastery", "ArmorPlagueBelt_DO");
            adol5.Crafting.Add("ArtisanWorkshop_DO", 1);
            // The plague belt has no upgrade cost. It needs 13 MeadPoisonResist plus 20
            // MushroomYellow on top of leather and fittings.
            adol5.RequiredItems.Add("MeadPoisonResist", 13);
            adol5.RequiredItems.Add("MushroomYellow", 20);
            adol5.RequiredItems.Add("LeatherGreased_DO", 6);
            adol5.RequiredItems.Add("FittingsIron_DO", 30);
            adol5.CraftAmount = 1;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adol5.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var hpd1 = new ItemManager.Item("artisan_mastery", "ArmorSailorChest_DO");
            hpd1.Crafting.Add("ArtisanWorkshop_DO", 1);
            // The sailor chest and helmet share a cost, while the legs trade 3 thread for 3 more
            // leather. The upgrade rows differ in the same way.
            hpd1.RequiredItems.Add("LeatherGreased_DO", 6);
            hpd1.RequiredItems.Add("FittingsIron_DO", 20);
            hpd1.RequiredItems.Add("CoarseThread_DO", 12);
            hpd1.RequiredUpgradeItems.Add("LeatherGreased_DO", 2);
            hpd1.RequiredUpgradeItems.Add("CoarseThread_DO", 4);
            hpd1.CraftAmount = 1;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                hpd1.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var hpd2 = new ItemManager.Item("artisan_mastery", "ArmorSailorLegs_DO");
            hpd2.Crafting.Add("ArtisanWorkshop_DO", 1);
            hpd2.RequiredItems.Add("LeatherGreased_DO", 9);
            hpd2.RequiredItems.Add("FittingsIron_DO", 20);
            hpd2.RequiredItems.Add("CoarseThread_DO", 9);
            hpd2.RequiredUpgradeItems.Add("LeatherGreased_DO", 3);
            hpd2.RequiredUpgradeItems.Add("CoarseThread_DO", 4);
            hpd2.CraftAmount = 1;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                hpd2.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var hpd3 = new ItemManager.Item("artisan_mastery", "ArmorSailorHelmet_DO");
            hpd3.Crafting.Add("ArtisanWorkshop_DO", 1);
            hpd3.RequiredItems.Add("LeatherGreased_DO", 6);
            hpd3.RequiredItems.Add("FittingsIron_DO", 20);
            hpd3.RequiredItems.Add("CoarseThread_DO", 12);
            hpd3.RequiredUpgradeItems.Add("LeatherGreased_DO", 2);
            hpd3.RequiredUpgradeItems.Add("CoarseThread_DO", 4);
            hpd3.CraftAmount = 1;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                hpd3.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var hpd4 = new ItemManager.Item("artisan_mastery", "ArmorSailorCape_DO");
            hpd4.Crafting.Add("ArtisanWorkshop_DO", 1);
            hpd4.RequiredItems.Add("LeatherGreased_DO", 12);
            hpd4.RequiredItems.Add("FittingsIron_DO", 25);
            hpd4.RequiredItems.Add("CoarseThread_DO", 6);
            hpd4.RequiredUpgradeItems.Add("LeatherGreased_DO", 4);
            hpd4.RequiredUpgradeItems.Add("CoarseThread_DO", 2);
            hpd4.CraftAmount = 1;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                hpd4.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var hpd5 = new ItemManager.Item("artisan_mastery", "ArmorSailorBelt_DO");
            hpd5.Crafting.Add("ArtisanWorkshop_DO", 1);
            // Like the plague belt, the sailor belt sets no upgrade cost. It adds 2 TrophyLeech to
            // the usual leather, fittings and thread.
            hpd5.RequiredItems.Add("TrophyLeech", 2);
            hpd5.RequiredItems.Add("LeatherGreased_DO", 10);
            hpd5.RequiredItems.Add("FittingsIron_DO", 30);
            hpd5.RequiredItems.Add("CoarseThread_DO", 8);
            hpd5.CraftAmount = 1;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                hpd5.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var hpd7 = new ItemManager.Item("artisan_mastery", "ArmorSailorTrinket_DO");
            hpd7.Crafting.Add("ArtisanWorkshop_DO", 1);
            // The trinket consumes a whole SilverNecklace along with the serpent trophy.
            hpd7.RequiredItems.Add("TrophySerpent", 1);
            hpd7.RequiredItems.Add("CoarseThread_DO", 10);
            hpd7.RequiredItems.Add("SilverNecklace", 1);
            hpd7.RequiredItems.Add("FittingsIron_DO", 20);
            hpd7.CraftAmount = 1;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                hpd7.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // ------------------ Dual Miner Pickaxe ------------------
            var adoo5 = new Item("artisan_mastery", "PickaxeDualMinerBronze_DO");
            adoo5.Crafting.Add("ArtisanWorkshop_DO", 1);
            // For every dual pickaxe, the upgrade cost is exactly half of the base metal and wood:
            // Bronze 12 becomes 6 and RoundLog 6 becomes 3. The iron, blackmetal and flametal
            // versions halve the same way, and fittings never appear in the upgrade cost.
            adoo5.RequiredItems.Add("Bronze", 12);
            adoo5.RequiredItems.Add("RoundLog", 6);
            adoo5.RequiredItems.Add("FittingsBronze_DO", 10);
            adoo5.RequiredUpgradeItems.Add("Bronze", 6);
            adoo5.RequiredUpgradeItems.Add("RoundLog", 3);
            adoo5.CraftAmount = 1;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoo5.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adoo6 = new Item("artisan_mastery", "PickaxeDualMinerIron_DO");
            adoo6.Crafting.Add("ArtisanWorkshop_DO", 1);
            adoo6.RequiredItems.Add("Iron", 24);
            adoo6.RequiredItems.Add("FineWood", 6);
            adoo6.RequiredItems.Add("FittingsIron_DO", 15);
            adoo6.RequiredUpgradeItems.Add("Iron", 12);
            adoo6.RequiredUpgradeItems.Add("FineWood", 3);
            adoo6.CraftAmount = 1;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoo6.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adoo8 = new Item("artisan_mastery", "PickaxeDualMinerBlackmetal_DO");
            adoo8.Crafting.Add("ArtisanWorkshop_DO", 1);
            adoo8.RequiredItems.Add("BlackMetal", 32);
            adoo8.RequiredItems.Add("YggdrasilWood", 6);
            // Only this pickaxe uses FittingsBlackmetal_DO. Its 20 fittings take four crafts, 4
            // BlackMetal.
            adoo8.RequiredItems.Add("FittingsBlackmetal_DO", 20);
            adoo8.RequiredUpgradeItems.Add("BlackMetal", 16);
            adoo8.RequiredUpgradeItems.Add("YggdrasilWood", 3);
            adoo8.CraftAmount = 1;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoo8.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var adoo9 = new Item("artisan_mastery", "PickaxeDualMinerFlametal_DO");
            adoo9.Crafting.Add("ArtisanWorkshop_DO", 1);
            adoo9.RequiredItems.Add("FlametalNew", 16);
            adoo9.RequiredItems.Add("Blackwood", 20);
            adoo9.RequiredItems.Add("FittingsFlametal_DO", 15);
            adoo9.RequiredUpgradeItems.Add("FlametalNew", 8);
            adoo9.RequiredUpgradeItems.Add("Blackwood", 10);
            adoo9.CraftAmount = 1;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                adoo9.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // ------------------ 1x Consume ------------------
            var hpd8 = new Item("artisan_mastery", "BombMinerDynamite_DO");
            hpd8.Crafting.Add("ArtisanWorkshop_DO", 1);
            // One stick per craft. Each stick costs a whole SurtlingCore, twice what a bomb
            // cannonball costs.
            hpd8.RequiredItems.Add("SurtlingCore", 1);
            hpd8.RequiredItems.Add("Coal", 20);
            hpd8.RequiredItems.Add("Flint", 3);
            hpd8.CraftAmount = 1;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                hpd8.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var hpd11 = new Item("artisan_mastery", "SyringePlagueHeal_DO");
            // Crafted at DoctorDesk_DO instead of the workshop. At 3 per craft, one
            // FittingsIron_DO covers three syringes.
            hpd11.Crafting.Add("DoctorDesk_DO", 1);
            hpd11.RequiredItems.Add("FittingsIron_DO", 1);
            hpd11.RequiredItems.Add("Guck", 1);
            hpd11.RequiredItems.Add("MushroomYellow", 1);
            hpd11.RequiredItems.Add("GreydwarfEye", 2);
            hpd11.CraftAmount = 3;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                hpd11.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var hpd12 = new Item("artisan_mastery", "BombPlague_DO");
            // Also crafted at the desk, and 10 per craft, so each bomb costs a fifth of the listed
            // ingredients.
            hpd12.Crafting.Add("DoctorDesk_DO", 1);
            hpd12.RequiredItems.Add("Guck", 2);
            hpd12.RequiredItems.Add("Ooze", 3);
            hpd12.RequiredItems.Add("MushroomYellow", 3);
            hpd12.RequiredItems.Add("Thistle", 2);
            hpd12.CraftAmount = 10;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                hpd12.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            var hpd13 = new Item("artisan_mastery", "ToolSignalBoarding_DO");
            // The only consumable crafted at the naval workbench instead of the workshop or the
            // desk.
            hpd13.Crafting.Add("NavalWorkbench_DO", 1);
            hpd13.RequiredItems.Add("Iron", 3);
            hpd13.RequiredItems.Add("RoundLog", 6);
            hpd13.RequiredItems.Add("Resin", 10);
            hpd13.CraftAmount = 1;

            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
                hpd13.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            // ------------------ Ship Upgrade Console ------------------
            ShipUpgradeConsole.Register();

            // PatchAll with the executing assembly picks up every Harmony patch class compiled
            // into this mod. It runs after every prefab, piece and item above has been declared.
            var assembly = Assembly.GetExecutingAssembly();
            _harmony.PatchAll(assembly);
            // Started last, so edits to the file on disk are only picked up once Awake has
            // finished all setup.
            SetupWatcher();
        }

        /// <summary>
        /// Writes the current entry values back to the config file when the plugin object is
        /// destroyed.
        /// </summary>
        private void OnDestroy()
        {
            Config.Save();
        }

        /// <summary>
        /// Watches this plugin's config file and sends changed, created and renamed events to one
        /// handler.
        /// </summary>
        private void SetupWatcher()
        {
            // Watches the BepInEx config folder, filtered to this plugin's file name only.
            FileSystemWatcher watcher = new(BepInEx.Paths.ConfigPath, ConfigFileName);
            watcher.Changed += ReadConfigValues;
            watcher.Created += ReadConfigValues;
            watcher.Renamed += ReadConfigValues;
            // With subdirectories on, a file of the same name in a subfolder also raises events.
            // ReadConfigValues still reloads the top-level file, so such an event only causes an
            // extra reload.
            watcher.IncludeSubdirectories = true;
            // Routes the callbacks through BepInEx's ThreadingHelper, so the reload and the Unity
            // object calls in RefreshRemoveButtonsInScene run on the main thread instead of the
            // watcher's worker thread.
            watcher.SynchronizingObject = BepInEx.ThreadingHelper.SynchronizingObject;
            // Raising is turned on only after all handlers and options are set.
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Treats changed, created and renamed events the same way and never inspects the event
        /// arguments.
        /// </summary>
        private void ReadConfigValues(object sender, FileSystemEventArgs e)
        {
            // Skips events where the file is gone, as can happen while an editor replaces it by
            // deleting and renaming.
            if (!File.Exists(ConfigFileFullPath)) return;
            try
            {
                Artisan_MasteryLogger.LogDebug("ReadConfigValues called");
                // Reads the file back into every entry bound on this plugin's Config.
                Config.Reload();

                // After the reload, the remove flag, the button states and the parrot and
                // announcer switches are re-applied from the entries, the same calls Awake makes
                // at bind time. The cannon owner needs nothing here because its hook reads the
                // entry live.
                ShipUpgradeRemoveButton.RemoveFeatureEnabled =
                    _enableUpgradeRemoval.Value == Toggle.On;
                RefreshRemoveButtonsInScene();

                RandomSpeakShip.SetParrotEnabled(_enableShipParrot.Value == Toggle.On);
                RandomSpeakShip.SetAnnouncerEnabled(_enableShipAnnouncer.Value == Toggle.On);
            }
            catch
            {
                // Any exception from the reload or the re-apply steps lands here. Only fixed text
                // is logged, not the exception itself.
                Artisan_MasteryLogger.LogError($"There was an issue loading your {ConfigFileName}");
                Artisan_MasteryLogger.LogError("Please check your config entries for spelling and format!");
            }
        }

        /// <summary>
        /// Aligns the active state of each loaded ShipUpgradeRemoveButton's GameObject with the
        /// setting. FindObjectsOfTypeAll includes inactive objects, which is what lets this turn
        /// hidden buttons back on, and it can also return prefab instances, which get the same
        /// treatment.
        /// </summary>
        private static void RefreshRemoveButtonsInScene()
        {
            // Read once, so every button in this pass gets the same value.
            bool on = _enableUpgradeRemoval.Value == Toggle.On;

            try
            {
                var all = Resources.FindObjectsOfTypeAll<ShipUpgradeRemoveButton>();
                if (all == null) return;

                foreach (var b in all)
                {
                    // Unity's overloaded null check also skips destroyed objects that are still in
                    // the returned array.
                    if (b == null) continue;
                    var go = b.gameObject;
                    if (go == null) continue;

                    // SetActive is only called on a mismatch, so a repeated refresh with an
                    // unchanged setting touches nothing.
                    if (go.activeSelf != on) go.SetActive(on);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings and swallowed, so a failed refresh cannot abort
                // Awake, a SettingChanged handler or a file reload.
                Artisan_MasteryLogger.LogWarning($"[ShipUpgrades] RefreshRemoveButtonsInScene failed: {ex}");
            }
        }

        /// <summary>
        /// Passed to ConfigVersionManager as the callback to run after a config reset. It only
        /// writes a log line.
        /// </summary>
        private void ApplyAllConfigValuesAfterReset()
        {
            Artisan_MasteryLogger.LogInfo("[ConfigVersionManager] Config reset applied.");
        }

        /// <summary>
        /// Every synced setting goes through here. It appends a sync marker to the description,
        /// binds the entry in this plugin's file and registers it with ConfigSync. For example, "If
        /// on, ..." becomes "If on, ... [Synced with Server]".
        /// </summary>
        private ConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description, bool synchronizedSetting = true)
        {
            // Acceptable values and tags are copied from the incoming description, so a range
            // given by the caller still applies after the text is extended.
            ConfigDescription extendedDescription =
                new(
                    description.Description +
                    (synchronizedSetting ? " [Synced with Server]" : " [Not Synced with Server]"),
                    description.AcceptableValues, description.Tags);
            ConfigEntry<T> configEntry = Config.Bind(group, name, value, extendedDescription);

            // Even entries with synchronizedSetting false are added to ConfigSync. The flag set
            // next tells ServerSync whether the server's value overrides the local one.
            SyncedConfigEntry<T> syncedConfigEntry = ConfigSync.AddConfigEntry(configEntry);
            syncedConfigEntry.SynchronizedConfig = synchronizedSetting;

            return configEntry;
        }

        /// <summary>
        /// Overload for plain string descriptions. It wraps the text in a ConfigDescription with no
        /// value range or tags and delegates to the main helper.
        /// </summary>
        private ConfigEntry<T> config<T>(string group, string name, T value, string description, bool synchronizedSetting = true)
        {
            return config(group, name, value, new ConfigDescription(description), synchronizedSetting);
        }
    }
}
