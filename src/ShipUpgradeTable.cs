/*
 * Turns a table on a ship into the place where upgrade items are installed. Each installed upgrade
 * is stored as a bool in the ship's ZDO, and the ship's look and stats are rebuilt from that data.
 * Interact sends an install request to the ship's owner, whose handler sets the flag, tells every
 * peer to reapply and acks the requester, which then removes one item from its own inventory.
 * ApplyAllUpgrades is the one place that turns ZDO state into child objects, reflected Ship
 * fields, hull health, renderer materials, sail cloth color and switched objects, starting from
 * base values cached in Awake so cleared flags revert. A short watchdog coroutine re-runs that
 * apply whenever the ZDO's upgrade state changes while it settles.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace Artisan_Mastery
{
    /// <summary>
    /// Hoverable and Interactable let the player's hover text and use key reach this component. It
    /// finds its ship through the nearest parent ZNetView, so it only works when placed under a
    /// networked ship object.
    /// </summary>
    public class ShipUpgradeTable : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Max health that the hull bonus is added to. Awake replaces the 4000 default with the
        /// WearNTear's own m_health before the first apply, so the literal only matters when no
        /// WearNTear is found; ApplyHullHealthBonus also re-reads it if it is zero or below.
        /// </summary>
        private float baseShipHealth = 4000f;

        /// <summary>
        /// Message tokens passed unlocalized to Player.Message, both locally in Interact and across
        /// the network in install acks.
        /// </summary>
        private const string MsgAlreadyInstalled = "$upgrade_ship_alreadyinstalled_DO";
        private const string MsgMissingUpgrade = "$upgrade_ship_missing_DO";

        /// <summary>
        /// Hover tokens for the table itself; each sail color button gets its own tokens from
        /// SailColorDefinitions.
        /// </summary>
        private const string HoverNameKey = "$ship_galleon_upgrade_hover_name_DO";
        private const string HoverTextKey = "$ship_galleon_upgrade_hover_text_DO";

        /// <summary>
        /// ZDO keys used directly, outside the definition list. The color key holds a ColorId
        /// string, and an empty value is read as White wherever it is used. The hull key is the
        /// same one the hull entry in UpgradeDefinitions sets, so the health bonus follows that
        /// flag.
        /// </summary>
        private const string ZdoKeySailInstalled = "upgrade_sail";
        private const string ZdoKeySailColor = "upgrade_sail_color";
        private const string ZdoKeyHullInstalled = "upgrade_hull";
        /// <summary>
        /// Added to the base when the hull flag is set; a 4000 base gives a 5000 max.
        /// </summary>
        private const float HullUpgradeHealthBonus = 1000f;

        /// <summary>
        /// Not registered here; ApplyHullHealthBonus broadcasts it to every peer with the clamped
        /// current health.
        /// </summary>
        private const string RpcHealthChanged = "RPC_HealthChanged";

        /// <summary>
        /// Registered on the ship's ZNetView in RegisterUpgradeRPC. Set-color and install requests
        /// are acted on only by the ZDO owner, the reapply and FX calls are broadcast to everybody,
        /// and the ack goes back only to the requesting peer.
        /// </summary>
        private const string RpcSetSailColor = "RPC_SetSailColor_DO";
        private const string RpcReapplyUpgrades = "RPC_ReapplyUpgrades_DO";
        private const string RpcReapplySailClothOnly = "RPC_ReapplySailClothOnly_DO";
        private const string RpcPlaySailColorFX = "RPC_PlaySailColorFX_DO";

        /// <summary>
        /// Prefab names for the color-change effect, resolved by PlayPrefabFX, which returns at
        /// once for a null or empty name.
        /// </summary>
        private const string SailColorChangeVFX = "sfx_ship_galleon_color_change_DO";
        private const string SailColorChangeSFX = null;

        private const string RpcRequestInstallUpgrade = "RPC_RequestInstallUpgrade_DO";
        private const string RpcAckInstallUpgrade = "RPC_AckInstallUpgrade_DO";

        /// <summary>
        /// Child path under the ship root whose direct children are the color buttons, each found
        /// by ButtonNameInColorsRoot.
        /// </summary>
        private const string SailColorsRootPath = "Upgrades/Sail/Colors";

        /// <summary>
        /// Renderers whose material slot 0 is sail cloth. Awake records each one's slot-0 material
        /// as the base (white) cloth, and ApplySailCloth swaps that same slot on all of them. A
        /// path that cannot be found is warned about during caching and skipped without a message
        /// afterwards.
        /// </summary>
        private static readonly string[] ClothRendererPaths = new string[]
        {
            "Ship/Sails/Sail_0/y_ParusMidLow",
            "Ship/Sails/Sail_1/y_ParusMidMid",
            "Ship/Sails/Sail_2/y_ParusMidTop",
            "Ship/Sails/Sail_3/y_ParusFrontLow",
            "Ship/Sails/Sail_4/y_ParusFrontTop",

            "Ship/SailStatic/y_FlagBack",
            "Ship/SailStatic/y_FlagFront",
            "Ship/SailStatic/y_FlagMid",
            "Ship/SailStatic/y_ParusTriangleFront",
            "Ship/SailStatic/y_ParusTriangleMid",

            "Ship/Mast/y_MoveParus",
            "Upgrades/Sail/DisplaySailFront",
            "Upgrades/Sail/DisplaySailMid",
            "Upgrades/Sail/DisplaySailBack",
            "Upgrades/Quarters/x_FurnitureFlag",
            "Upgrades/Mark/Indicator/x_FurnitureTableShipSails"
        };

        /// <summary>
        /// Only this slot is read and written on cloth renderers; other slots keep their materials.
        /// </summary>
        private const int ClothMaterialSlot = 0;

        /// <summary>
        /// Shared by every table instance. Materials are registered once by key and looked up by
        /// the MaterialKey of overrides and sail colors; keys compare ordinally, so case must match
        /// exactly.
        /// </summary>
        private static readonly Dictionary<string, Material> RegisteredMaterials =
            new Dictionary<string, Material>(StringComparer.Ordinal);

        /// <summary>
        /// Found from the parent ZNetView in Awake. The apply methods check them for null because a
        /// table with no ship leaves them unset.
        /// </summary>
        private ZNetView shipNView;
        private Ship ship;
        private WearNTear shipWearNTear;

        /// <summary>
        /// Child GameObject per upgrade ZDO key, cached in Awake so toggling does not repeat
        /// Transform.Find.
        /// </summary>
        private readonly Dictionary<string, GameObject> upgradeObjectsByZdoKey =
            new Dictionary<string, GameObject>();

        /// <summary>
        /// Original material of each renderer slot that some override touches, keyed by
        /// BuildRendererKey, for example "Ship/x_Armor||0". Restored before overrides are
        /// reapplied.
        /// </summary>
        private readonly Dictionary<string, Material> baseMaterialByRendererPathSlot =
            new Dictionary<string, Material>();

        /// <summary>
        /// Slot-0 cloth material per path in ClothRendererPaths as it was in Awake; this is what
        /// counts as the white sail.
        /// </summary>
        private readonly Dictionary<string, Material> baseClothMaterialByRendererPath =
            new Dictionary<string, Material>();

        /// <summary>
        /// Ship field values read by reflection in Awake, before any effect is applied. Effects are
        /// computed from these, so reapplying never compounds.
        /// </summary>
        private readonly Dictionary<string, float> baseShipFloat =
            new Dictionary<string, float>();

        private readonly Dictionary<string, bool> baseShipBool =
            new Dictionary<string, bool>();

        /// <summary>
        /// Adds or replaces a material in the shared registry, so a later call with the same key
        /// wins. Lookups happen at apply time, so existing tables pick up a newly registered
        /// material on their next apply.
        /// </summary>
        public static void RegisterMaterial(string key, Material material)
        {
            // A null material or empty key is rejected with a warning and leaves the registry
            // unchanged.
            if (string.IsNullOrEmpty(key) || material == null)
            {
                DevLog.Warn("[ShipUpgradeTable] RegisterMaterial called with invalid arguments");
                return;
            }

            RegisteredMaterials[key] = material;
            DevLog.Log("[ShipUpgradeTable] Registered material: " + key);
        }

        /// <summary>
        /// Every installable upgrade. Order matters: Interact installs the first uninstalled entry
        /// the player carries an item for, and every apply pass walks this list in order, so if two
        /// entries touched the same ship field or renderer slot, the later one would win. ZdoKey is
        /// the stored flag, the key of the cached child object and the key sent in install
        /// requests.
        /// </summary>
        private static readonly List<UpgradeDefinition> UpgradeDefinitions = new List<UpgradeDefinition>
        {
            new UpgradeDefinition
            {
                ItemPrefabName = "UpgradeShipGalleonLantern_DO",
                ZdoKey = "upgrade_lantern",
                ChildPathToEnable = "Upgrades/Lantern",
                InstalledMessage = "$upgrade_ship_installed_lantern_DO",
                InstallVFX = "fx_ship_galleon_upgrade_DO",
                InstallSFX = null,
                MaterialOverrides = null,
                ShipBoolEffects = null,
                ShipFloatMultiplierEffects = null
            },
            new UpgradeDefinition
            {
                ItemPrefabName = "UpgradeShipGalleonCannon_DO",
                ZdoKey = "upgrade_cannon",
                ChildPathToEnable = "Upgrades/Cannon",
                InstalledMessage = "$upgrade_ship_installed_cannon_DO",
                InstallVFX = "fx_ship_galleon_upgrade_DO",
                InstallSFX = null,
                MaterialOverrides = null,
                ShipBoolEffects = null,
                ShipFloatMultiplierEffects = null
            },
            new UpgradeDefinition
            {
                ItemPrefabName = "UpgradeShipGalleonNest_DO",
                ZdoKey = "upgrade_nest",
                ChildPathToEnable = "Upgrades/Nest",
                InstalledMessage = "$upgrade_ship_installed_nest_DO",
                InstallVFX = "fx_ship_galleon_upgrade_DO",
                InstallSFX = null,
                MaterialOverrides = null,
                ShipBoolEffects = null,
                ShipFloatMultiplierEffects = null
            },
            new UpgradeDefinition
            {
                ItemPrefabName = "UpgradeShipGalleonBell_DO",
                ZdoKey = "upgrade_bell",
                ChildPathToEnable = "Upgrades/Bell",
                InstalledMessage = "$upgrade_ship_installed_bell_DO",
                InstallVFX = "fx_ship_galleon_upgrade_DO",
                InstallSFX = null,
                MaterialOverrides = null,
                ShipBoolEffects = null,
                ShipFloatMultiplierEffects = null
            },
            new UpgradeDefinition
            {
                ItemPrefabName = "UpgradeShipGalleonBrazier_DO",
                ZdoKey = "upgrade_brazier",
                ChildPathToEnable = "Upgrades/Brazier",
                InstalledMessage = "$upgrade_ship_installed_brazier_DO",
                InstallVFX = "fx_ship_galleon_upgrade_DO",
                InstallSFX = null,
                MaterialOverrides = null,
                ShipBoolEffects = null,
                ShipFloatMultiplierEffects = null
            },
            new UpgradeDefinition
            {
                ItemPrefabName = "UpgradeShipGalleonHull_DO",
                ZdoKey = ZdoKeyHullInstalled,
                ChildPathToEnable = "Upgrades/Hull",
                InstalledMessage = "$upgrade_ship_installed_hull_DO",
                InstallVFX = "fx_ship_galleon_upgrade_DO",
                InstallSFX = null,
                MaterialOverrides = new List<MaterialOverrideEffect>
                {
                    new MaterialOverrideEffect
                    {
                        // While the hull flag is set, slot 0 of the armor renderer takes a
                        // registered material; the original is captured in Awake and put back when
                        // the flag is clear.
                        RendererPath = "Ship/x_Armor",
                        MaterialSlotIndex = 0,
                        MaterialKey = "ShipGalleonArmorAshlandsDO"
                    }
                },
                ShipBoolEffects = new List<ShipBoolEffect>
                {
                    new ShipBoolEffect { FieldName = "m_ashlandsReady", ValueWhenInstalled = true }
                },
                ShipFloatMultiplierEffects = null
            },
            new UpgradeDefinition
            {
                ItemPrefabName = "UpgradeShipGalleonSail_DO",
                ZdoKey = ZdoKeySailInstalled,
                ChildPathToEnable = "Upgrades/Sail",
                InstalledMessage = "$upgrade_ship_installed_sail_DO",
                InstallVFX = "fx_ship_galleon_upgrade_DO",
                InstallSFX = null,
                MaterialOverrides = null,
                ShipBoolEffects = null,
                ShipFloatMultiplierEffects = new List<ShipFloatMultiplierEffect>
                {
                    new ShipFloatMultiplierEffect { FieldName = "m_sailForceFactor", MultiplierWhenInstalled = 1.30f },
                    new ShipFloatMultiplierEffect { FieldName = "m_stearForce", MultiplierWhenInstalled = 1.15f },
                    new ShipFloatMultiplierEffect { FieldName = "m_stearVelForceFactor", MultiplierWhenInstalled = 1.15f }
                }
            },
            new UpgradeDefinition
            {
                ItemPrefabName = "UpgradeShipGalleonBarrel_DO",
                ZdoKey = "upgrade_barrel",
                ChildPathToEnable = "Upgrades/Barrel",
                InstalledMessage = "$upgrade_ship_installed_barrel_DO",
                InstallVFX = "fx_ship_galleon_upgrade_DO",
                InstallSFX = null,
                MaterialOverrides = null,
                ShipBoolEffects = null,
                ShipFloatMultiplierEffects = null
            },
            new UpgradeDefinition
            {
                ItemPrefabName = "UpgradeShipGalleonAnvil_DO",
                ZdoKey = "upgrade_anvil",
                ChildPathToEnable = "Upgrades/Anvil",
                InstalledMessage = "$upgrade_ship_installed_anvil_DO",
                InstallVFX = "fx_ship_galleon_upgrade_DO",
                InstallSFX = null,
                MaterialOverrides = null,
                ShipBoolEffects = null,
                ShipFloatMultiplierEffects = null
            },
            new UpgradeDefinition
            {
                ItemPrefabName = "UpgradeShipGalleonCartography_DO",
                ZdoKey = "upgrade_mark",
                ChildPathToEnable = "Upgrades/Mark",
                InstalledMessage = "$upgrade_ship_installed_mark_DO",
                InstallVFX = "fx_ship_galleon_upgrade_DO",
                InstallSFX = null,
                MaterialOverrides = null,
                ShipBoolEffects = null,
                ShipFloatMultiplierEffects = null
            },
            new UpgradeDefinition
            {
                ItemPrefabName = "UpgradeShipGalleonAnchor_DO",
                ZdoKey = "upgrade_anchor",
                ChildPathToEnable = "Upgrades/Anchor",
                InstalledMessage = "$upgrade_ship_installed_anchor_DO",
                InstallVFX = "fx_ship_galleon_upgrade_DO",
                InstallSFX = null,
                MaterialOverrides = null,
                ShipBoolEffects = null,
                ShipFloatMultiplierEffects = null
            },
            new UpgradeDefinition
            {
                ItemPrefabName = "UpgradeShipGalleonSeating_DO",
                ZdoKey = "upgrade_seating",
                ChildPathToEnable = "Upgrades/Seating",
                InstalledMessage = "$upgrade_ship_installed_seating_DO",
                InstallVFX = "fx_ship_galleon_upgrade_DO",
                InstallSFX = null,
                MaterialOverrides = null,
                ShipBoolEffects = null,
                ShipFloatMultiplierEffects = null
            },
            new UpgradeDefinition
            {
                ItemPrefabName = "UpgradeShipGalleonQuarters_DO",
                ZdoKey = "upgrade_quarters",
                ChildPathToEnable = "Upgrades/Quarters",
                InstalledMessage = "$upgrade_ship_installed_quarters_DO",
                InstallVFX = "fx_ship_galleon_upgrade_DO",
                InstallSFX = null,
                MaterialOverrides = null,
                ShipBoolEffects = null,
                ShipFloatMultiplierEffects = null
            },
            new UpgradeDefinition
            {
                ItemPrefabName = "UpgradeShipGalleonBoarding_DO",
                ZdoKey = "upgrade_boarding",
                ChildPathToEnable = "Upgrades/Boarding",
                InstalledMessage = "$upgrade_ship_installed_boarding_DO",
                InstallVFX = "fx_ship_galleon_upgrade_DO",
                InstallSFX = null,
                MaterialOverrides = null,
                ShipBoolEffects = null,
                ShipFloatMultiplierEffects = null
            },
            new UpgradeDefinition
            {
                ItemPrefabName = "UpgradeShipGalleonMist_DO",
                ZdoKey = "upgrade_mist",
                ChildPathToEnable = "Upgrades/Mist",
                InstalledMessage = "$upgrade_ship_installed_mist_DO",
                InstallVFX = "fx_ship_galleon_upgrade_DO",
                InstallSFX = null,
                MaterialOverrides = null,
                ShipBoolEffects = null,
                ShipFloatMultiplierEffects = null
            },
            new UpgradeDefinition
            {
                ItemPrefabName = "UpgradeShipGalleonRepair_DO",
                ZdoKey = "upgrade_repair",
                ChildPathToEnable = "Upgrades/Repair",
                InstalledMessage = "$upgrade_ship_installed_repair_DO",
                InstallVFX = "fx_ship_galleon_upgrade_DO",
                InstallSFX = null,
                MaterialOverrides = null,
                ShipBoolEffects = null,
                ShipFloatMultiplierEffects = null
            }
        };

        /// <summary>
        /// Extra objects shown or hidden from one ZDO flag. With the cannon flag set and Invert
        /// false, ShuttersOpen is activated and ShuttersClosed deactivated; with the flag clear it
        /// is the reverse. An entry applies only to a ship whose prefab name equals ShipPrefabName,
        /// or to any ship when that is empty.
        /// </summary>
        private static readonly List<SwitchDefinition> SwitchDefinitions = new List<SwitchDefinition>
        {
            new SwitchDefinition
            {
                ShipPrefabName = "ShipGalleon_DO",
                ZdoKey = "upgrade_cannon",
                OnPaths  = new[] { "Upgrades/Shutters/ShuttersOpen" },
                OffPaths = new[] { "Upgrades/Shutters/ShuttersClosed" },
                Invert = false
            }
        };

        /// <summary>
        /// Colors offered by the sail buttons. White has no MaterialKey and maps to the cached base
        /// cloth. The others need a registered material and fall back to the base cloth when it is
        /// missing. ColorId is the value stored in the ZDO and is matched case-insensitively.
        /// </summary>
        private static readonly List<SailColorDefinition> SailColorDefinitions = new List<SailColorDefinition>
        {
            new SailColorDefinition
            {
                ColorId = "White",
                ButtonNameInColorsRoot = "White",
                MaterialKey = null,
                HoverNameKey = "$ship_galleon_sail_color_hover_name_white_DO",
                HoverTextKey = "$ship_galleon_sail_color_hover_text_white_DO"
            },
            new SailColorDefinition
            {
                ColorId = "Black",
                ButtonNameInColorsRoot = "Black",
                MaterialKey = "ShipGalleonSailBlackDO",
                HoverNameKey = "$ship_galleon_sail_color_hover_name_black_DO",
                HoverTextKey = "$ship_galleon_sail_color_hover_text_black_DO"
            },
            new SailColorDefinition
            {
                ColorId = "Red",
                ButtonNameInColorsRoot = "Red",
                MaterialKey = "ShipGalleonSailRedDO",
                HoverNameKey = "$ship_galleon_sail_color_hover_name_red_DO",
                HoverTextKey = "$ship_galleon_sail_color_hover_text_red_DO"
            },
            new SailColorDefinition
            {
                ColorId = "Blue",
                ButtonNameInColorsRoot = "Blue",
                MaterialKey = "ShipGalleonSailBlueDO",
                HoverNameKey = "$ship_galleon_sail_color_hover_name_blue_DO",
                HoverTextKey = "$ship_galleon_sail_color_hover_text_blue_DO"
            },
            new SailColorDefinition
            {
                ColorId = "Purple",
                ButtonNameInColorsRoot = "Purple",
                MaterialKey = "ShipGalleonSailPurpleDO",
                HoverNameKey = "$ship_galleon_sail_color_hover_name_purple_DO",
                HoverTextKey = "$ship_galleon_sail_color_hover_text_purple_DO"
            },
            new SailColorDefinition
            {
                ColorId = "Orange",
                ButtonNameInColorsRoot = "Orange",
                MaterialKey = "ShipGalleonSailOrangeDO",
                HoverNameKey = "$ship_galleon_sail_color_hover_name_orange_DO",
                HoverTextKey = "$ship_galleon_sail_color_hover_text_orange_DO"
            }
        };

        /// <summary>
        /// Runs at the end of every full apply. Paths are set from the current flag on each call,
        /// so they follow both an install and any later clearing of the flag.
        /// </summary>
        private void ApplySwitchDefinitions(ZDO zdo)
        {
            if (shipNView == null || zdo == null)
                return;

            // Read once per call, since it depends only on the ship object's name.
            string shipPrefabName = GetShipPrefabName();

            for (int i = 0; i < SwitchDefinitions.Count; i++)
            {
                SwitchDefinition def = SwitchDefinitions[i];
                if (def == null || string.IsNullOrEmpty(def.ZdoKey))
                    continue;
                if (!IsSwitchForThisShip(def.ShipPrefabName, shipPrefabName))
                    continue;

                bool installed = zdo.GetBool(def.ZdoKey, false);
                // Invert makes the OnPaths show while the flag is clear instead of set.
                if (def.Invert)
                    installed = !installed;

                ApplySwitchPaths(def.OnPaths, installed);
                ApplySwitchPaths(def.OffPaths, !installed);
            }
        }

        /// <summary>
        /// An empty requirement matches every ship; otherwise the names must be equal, case
        /// included.
        /// </summary>
        private bool IsSwitchForThisShip(string requiredShipPrefabName, string actualShipPrefabName)
        {
            if (string.IsNullOrEmpty(requiredShipPrefabName))
                return true;

            return string.Equals(requiredShipPrefabName, actualShipPrefabName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Runtime instances carry a "(Clone)" suffix. Everything from it onward is cut and
        /// whitespace is trimmed, so "ShipGalleon_DO(Clone)" becomes "ShipGalleon_DO". Returns an
        /// empty string when there is no ship view.
        /// </summary>
        private string GetShipPrefabName()
        {
            string goName = shipNView != null ? shipNView.gameObject.name : "";
            if (string.IsNullOrEmpty(goName))
                return "";

            int cloneIdx = goName.IndexOf("(Clone)", StringComparison.Ordinal);
            if (cloneIdx >= 0)
                goName = goName.Substring(0, cloneIdx);

            return goName.Trim();
        }

        /// <summary>
        /// Paths are relative to the ship root, not to this table. SetActive is called only when
        /// the state differs, so repeated applies leave objects that are already right untouched.
        /// </summary>
        private void ApplySwitchPaths(string[] paths, bool shouldBeActive)
        {
            if (shipNView == null || paths == null || paths.Length == 0)
                return;

            Transform root = shipNView.transform;

            for (int i = 0; i < paths.Length; i++)
            {
                string path = paths[i];
                if (string.IsNullOrEmpty(path))
                    continue;

                // A missing path is warned about again on every apply that reaches it.
                Transform t = root.Find(path);
                if (t == null)
                {
                    DevLog.Warn("[ShipUpgradeTable] Switch path not found: " + path);
                    continue;
                }

                GameObject go = t.gameObject;
                if (go.activeSelf != shouldBeActive)
                    go.SetActive(shouldBeActive);
            }
        }

        /// <summary>
        /// Public pairing of an upgrade's item name and ZDO key, so other code can see the upgrade
        /// set without the private definition type.
        /// </summary>
        public struct UpgradeKeyInfo
        {
            public string ItemPrefabName;
            public string ZdoKey;
        }

        /// <summary>
        /// Builds a new list on each call, in UpgradeDefinitions order; callers can change it
        /// without affecting the definitions.
        /// </summary>
        public static List<UpgradeKeyInfo> GetUpgradeKeyInfos()
        {
            List<UpgradeKeyInfo> list = new List<UpgradeKeyInfo>();

            foreach (UpgradeDefinition def in UpgradeDefinitions)
            {
                list.Add(new UpgradeKeyInfo
                {
                    ItemPrefabName = def.ItemPrefabName,
                    ZdoKey = def.ZdoKey
                });
            }
            return list;
        }

        /// <summary>
        /// int.MinValue marks that nothing has been applied yet, so the first watchdog tick treats
        /// the real state as a change.
        /// </summary>
        private int lastUpgradeStateHash = int.MinValue;
        /// <summary>
        /// Non-null while a watchdog runs; TryStartUpgradeWatchdog uses it to avoid starting a
        /// second one. It is cleared when the routine ends or the component is disabled.
        /// </summary>
        private Coroutine upgradeWatchdogRoutine;
        /// <summary>
        /// One yield instruction reused for every wait, created on the first start.
        /// </summary>
        private WaitForSeconds upgradeWatchdogWait;

        /// <summary>
        /// The watchdog polls every 0.5 s for at most 12 s, which is 24 polls, and stops earlier
        /// once the state has stayed the same for four polls in a row.
        /// </summary>
        private const float UpgradeWatchdogMaxSeconds = 12f;
        private const float UpgradeWatchdogInterval = 0.5f;

        /// <summary>
        /// Awake, Start and OnEnable all try to start the watchdog. The running-routine guard turns
        /// the extra calls into no-ops.
        /// </summary>
        private void Start()
        {
            TryStartUpgradeWatchdog("Start");
        }

        private void OnEnable()
        {
            TryStartUpgradeWatchdog("OnEnable");
        }

        /// <summary>
        /// Stops the watchdog and clears its handle. Without clearing it, the non-null handle would
        /// block the next OnEnable from starting a new run.
        /// </summary>
        private void OnDisable()
        {
            if (upgradeWatchdogRoutine != null)
            {
                StopCoroutine(upgradeWatchdogRoutine);
                upgradeWatchdogRoutine = null;
            }
        }

        /// <summary>
        /// Needs shipNView from Awake, and an active, enabled component because StartCoroutine
        /// needs one.
        /// </summary>
        private void TryStartUpgradeWatchdog(string reason)
        {
            if (shipNView == null)
                return;

            if (!isActiveAndEnabled)
                return;

            if (upgradeWatchdogRoutine != null)
                return;

            if (upgradeWatchdogWait == null)
                upgradeWatchdogWait = new WaitForSeconds(UpgradeWatchdogInterval);

            // Resetting the hash makes the new run apply on its first tick, even when the state
            // matches what an earlier run last saw.
            lastUpgradeStateHash = int.MinValue;

            upgradeWatchdogRoutine = StartCoroutine(UpgradeWatchdogRoutine(reason));
        }

        /// <summary>
        /// Polls the ZDO and runs ApplyAllUpgrades whenever the upgrade hash changes, covering ZDO
        /// data that arrives or changes after Awake. With no further change it stops four ticks
        /// after the last apply: it applies at elapsed 0, is stable at 0.5, 1.0, 1.5 and 2.0, and
        /// breaks at 2.0 when stableTicks reaches 4.
        /// </summary>
        private IEnumerator UpgradeWatchdogRoutine(string reason)
        {
            float elapsed = 0f;
            int stableTicks = 0;

            DevLog.Log("[ShipUpgradeTable] UpgradeWatchdog START reason=" + reason);

            while (elapsed < UpgradeWatchdogMaxSeconds)
            {
                // Breaking still reaches the last lines, which clear the handle so a later start
                // is possible.
                if (shipNView == null)
                    break;

                // A missing ZDO still uses up time, so a ZDO that never appears ends the run at 12
                // s without any apply.
                ZDO zdo = shipNView.GetZDO();
                if (zdo == null)
                {
                    yield return upgradeWatchdogWait;
                    elapsed += UpgradeWatchdogInterval;
                    continue;
                }

                // Any change, including a flag turning off, resets the stable count and reapplies.
                int hash = ComputeUpgradeStateHash(zdo);

                if (hash != lastUpgradeStateHash)
                {
                    lastUpgradeStateHash = hash;
                    stableTicks = 0;

                    ApplyAllUpgrades();

                    DevLog.Log("[ShipUpgradeTable] UpgradeWatchdog APPLY elapsed=" + elapsed.ToString("0.0") + " hash=" + hash.ToString());
                }
                else
                {
                    stableTicks++;
                    // Four unchanged polls, two seconds, count as settled.
                    if (stableTicks >= 4)
                    {
                        DevLog.Log("[ShipUpgradeTable] UpgradeWatchdog STOP early (stable) elapsed=" + elapsed.ToString("0.0") + " ticks=" + stableTicks.ToString());
                        break;
                    }
                }

                yield return upgradeWatchdogWait;
                elapsed += UpgradeWatchdogInterval;
            }

            DevLog.Log("[ShipUpgradeTable] UpgradeWatchdog STOP elapsed=" + elapsed.ToString("0.0"));
            upgradeWatchdogRoutine = null;
        }

        /// <summary>
        /// Folds every upgrade flag and the sail color into one int. Starting from 17, each flag in
        /// list order does h = h*31 + (1 if set, else 0), and the color's string hash is folded in
        /// the same way last. The unchecked block keeps the multiplications wrapping instead of
        /// throwing under checked builds.
        /// </summary>
        private int ComputeUpgradeStateHash(ZDO zdo)
        {
            unchecked
            {
                int h = 17;

                for (int i = 0; i < UpgradeDefinitions.Count; i++)
                {
                    UpgradeDefinition def = UpgradeDefinitions[i];
                    if (def == null || string.IsNullOrEmpty(def.ZdoKey))
                        continue;

                    bool installed = zdo.GetBool(def.ZdoKey, false);
                    h = (h * 31) + (installed ? 1 : 0);
                }

                // An unset color and an explicit "White" give the same hash, matching how
                // ApplySailCloth treats them.
                string c = zdo.GetString(ZdoKeySailColor, "");
                if (string.IsNullOrEmpty(c))
                    c = "White";

                h = (h * 31) + c.GetHashCode();

                return h;
            }
        }

        /// <summary>
        /// Order matters. Components and base values are cached before this component changes
        /// anything, so the recorded bases are the ship's own values. RPC handlers are registered
        /// before the first apply so that later requests find them. A table without a parent
        /// ZNetView logs an error and does nothing else.
        /// </summary>
        private void Awake()
        {
            shipNView = GetComponentInParent<ZNetView>();
            if (shipNView == null)
            {
                DevLog.Error("[ShipUpgradeTable] Ship ZNetView not found");
                return;
            }

            ship = shipNView.GetComponent<Ship>();
            shipWearNTear = shipNView.GetComponent<WearNTear>();
            // The prefab's configured health becomes the base the hull bonus is added to.
            if (shipWearNTear != null)
                baseShipHealth = shipWearNTear.m_health;

            CacheUpgradeObjects();
            CacheBaseShipValues();
            CacheBaseMaterials();
            CacheBaseClothMaterials();
            RegisterUpgradeRPC();
            InjectSailColorButtons();
            // First apply from whatever ZDO data exists now; the watchdog started next repeats it
            // if that data changes shortly after.
            ApplyAllUpgrades();

            TryStartUpgradeWatchdog("Awake");
        }

        /// <summary>
        /// If the use-key token localizes to something other than itself, that binding is shown;
        /// otherwise a literal E is used. The whole string goes through Localize, so the hover text
        /// token is translated too.
        /// </summary>
        public string GetHoverText()
        {
            if (Localization.instance.Localize("$KEY_Use") != "$KEY_Use")
                return Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + HoverTextKey);

            return Localization.instance.Localize("[<color=yellow><b>E</b></color>] " + HoverTextKey);
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverName()
        {
            return Localization.instance.Localize(HoverNameKey);
        }

        /// <summary>
        /// Installs at most one upgrade per press. The first pass only sets the two flags used to
        /// choose a message. The second pass sends an install request for the first uninstalled
        /// upgrade, in list order, whose item the player carries. The item is not taken here:
        /// RPC_AckInstallUpgrade removes it on this client once the owner confirms, so a rejected
        /// request leaves the item in place.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Returning false on hold keeps a held key from repeating installs.
            if (hold || shipNView == null)
                return false;

            ZDO zdo = shipNView.GetZDO();
            if (zdo == null)
                return false;

            Player player = user as Player;
            if (player == null)
                return false;

            Inventory inv = player.GetInventory();
            if (inv == null)
                return false;

            // Visible means the player carries the item, whether or not its upgrade is installed.
            bool hasAnyVisibleUpgradeItem = false;
            bool hasAnyNotInstalledItem = false;

            foreach (UpgradeDefinition def in UpgradeDefinitions)
            {
                ItemDrop.ItemData item = FindUpgradeItem(inv, def.ItemPrefabName);
                if (item == null)
                    continue;

                hasAnyVisibleUpgradeItem = true;

                if (!zdo.GetBool(def.ZdoKey, false))
                    hasAnyNotInstalledItem = true;
            }

            foreach (UpgradeDefinition def in UpgradeDefinitions)
            {
                if (zdo.GetBool(def.ZdoKey, false))
                    continue;

                if (FindUpgradeItem(inv, def.ItemPrefabName) != null)
                {
                    // Without a target peer, ZNetView.InvokeRPC sends to the ZDO's current owner,
                    // which may be this client.
                    shipNView.InvokeRPC(RpcRequestInstallUpgrade, def.ZdoKey, def.ItemPrefabName);
                    return true;
                }
            }

            // Reached only when no carried item is for an uninstalled upgrade. If the player
            // carries at least one upgrade item, all of them are installed; if none, the missing
            // message shows. The press counts as handled in both cases.
            if (hasAnyVisibleUpgradeItem && !hasAnyNotInstalledItem)
            {
                player.Message(MessageHud.MessageType.Center, MsgAlreadyInstalled, 0, null);
                return true;
            }

            player.Message(MessageHud.MessageType.Center, MsgMissingUpgrade, 0, null);
            return true;
        }

        /// <summary>
        /// Items used on the table directly are refused; installs go through Interact, which scans
        /// the whole inventory.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        /// <summary>
        /// Rebuilds the ship from ZDO flags alone, so repeated calls give the same result.
        /// Definitions without a child path skip only the toggle step; their other effects still
        /// apply in the passes below. Each pass resets its own base values before applying
        /// installed upgrades.
        /// </summary>
        private void ApplyAllUpgrades()
        {
            if (shipNView == null)
                return;

            ZDO zdo = shipNView.GetZDO();
            if (zdo == null)
                return;

            foreach (UpgradeDefinition def in UpgradeDefinitions)
            {
                if (def == null)
                    continue;

                if (string.IsNullOrEmpty(def.ChildPathToEnable))
                    continue;

                // A child follows its flag both ways, so a flag cleared in the ZDO hides the
                // object again.
                if (zdo.GetBool(def.ZdoKey, false))
                    EnableChild(def.ZdoKey, def.ChildPathToEnable);
                else
                    DisableChild(def.ZdoKey, def.ChildPathToEnable);
            }

            // These passes read only the ZDO and cached bases, so their order among themselves
            // does not affect the result.
            ApplyShipBools(zdo);
            ApplyShipFloatMultipliers(zdo);
            ApplyHullHealthBonus(zdo);
            ApplyMaterialOverrides(zdo);
            ApplySailCloth(zdo);

            // Runs last, after the upgrade children have been set active or inactive.
            ApplySwitchDefinitions(zdo);
        }

        /// <summary>
        /// Public entry that lets other code force the same rebuild.
        /// </summary>
        public void ForceReapplyAllUpgrades()
        {
            ApplyAllUpgrades();
        }

        /// <summary>
        /// Restores every cached base bool, then sets ValueWhenInstalled for each installed
        /// upgrade. Clearing the hull flag therefore returns m_ashlandsReady to its Awake value on
        /// the next apply.
        /// </summary>
        private void ApplyShipBools(ZDO zdo)
        {
            if (ship == null)
                return;

            foreach (KeyValuePair<string, bool> kv in baseShipBool)
                SetShipBoolField(ship, kv.Key, kv.Value);

            foreach (UpgradeDefinition def in UpgradeDefinitions)
            {
                if (!zdo.GetBool(def.ZdoKey, false))
                    continue;

                if (def.ShipBoolEffects == null)
                    continue;

                foreach (ShipBoolEffect eff in def.ShipBoolEffects)
                    SetShipBoolField(ship, eff.FieldName, eff.ValueWhenInstalled);
            }
        }
        
        /// <summary>
        /// Each multiplier scales the cached base, not the current value, so repeated applies do
        /// not stack. For example, a base of 0.5 under the sail's 1.30 gives 0.65 on every apply.
        /// If two installed upgrades scaled the same field, the later entry's result would replace
        /// the earlier one rather than multiply it.
        /// </summary>
        private void ApplyShipFloatMultipliers(ZDO zdo)
        {
            if (ship == null)
                return;

            foreach (KeyValuePair<string, float> kv in baseShipFloat)
                SetShipFloatField(ship, kv.Key, kv.Value);

            foreach (UpgradeDefinition def in UpgradeDefinitions)
            {
                if (!zdo.GetBool(def.ZdoKey, false))
                    continue;

                if (def.ShipFloatMultiplierEffects == null)
                    continue;

                foreach (ShipFloatMultiplierEffect eff in def.ShipFloatMultiplierEffects)
                {
                    // Takes the cached base, or reads and caches the live value when none was
                    // cached.
                    float baseVal = GetBaseShipFloat(eff.FieldName);
                    float newVal = baseVal * eff.MultiplierWhenInstalled;
                    SetShipFloatField(ship, eff.FieldName, newVal);
                }
            }
        }

        /// <summary>
        /// Max health is the base, plus 1000 with the hull flag. The stored current health is
        /// clamped to that max: removing the hull drops 4800 to 4000, while installing it raises
        /// only the max and leaves current health as it was. A missing health value defaults to the
        /// new max. The health RPC is broadcast only when a value actually changed, so the
        /// watchdog's repeat applies send nothing.
        /// </summary>
        private void ApplyHullHealthBonus(ZDO zdo)
        {
            if (shipNView == null || zdo == null)
                return;

            // Fetched again in case Awake found no WearNTear.
            if (shipWearNTear == null)
                shipWearNTear = shipNView.GetComponent<WearNTear>();

            if (shipWearNTear == null)
                return;

            // A zero or negative base would make the bonus meaningless, so the component's current
            // value is taken instead.
            if (baseShipHealth <= 0f)
                baseShipHealth = shipWearNTear.m_health;

            bool hullInstalled = zdo.GetBool(ZdoKeyHullInstalled, false);
            float intendedMaxHealth = hullInstalled
                ? baseShipHealth + HullUpgradeHealthBonus
                : baseShipHealth;

            // Approximately tolerates float noise, so an unchanged max is not reported as a change
            // on every apply.
            bool maxHealthChanged = !Mathf.Approximately(shipWearNTear.m_health, intendedMaxHealth);
            if (maxHealthChanged)
                shipWearNTear.m_health = intendedMaxHealth;

            // The current health comes from the ZDO, since that is the networked value.
            float currentHealth = zdo.GetFloat(ZDOVars.s_health, intendedMaxHealth);
            float clampedHealth = Mathf.Min(currentHealth, intendedMaxHealth);
            bool currentHealthChanged = !Mathf.Approximately(currentHealth, clampedHealth);

            if (currentHealthChanged)
                zdo.Set(ZDOVars.s_health, clampedHealth);

            // Every peer, including this one, receives the clamped value.
            if (maxHealthChanged || currentHealthChanged)
                shipNView.InvokeRPC(ZNetView.Everybody, RpcHealthChanged, clampedHealth);

            DevLog.Log("[ShipUpgradeTable] Hull HP bonus applied. installed=" + hullInstalled
                + " maxHp=" + intendedMaxHealth
                + " currentHp=" + clampedHealth
                + " maxChanged=" + maxHealthChanged
                + " currentChanged=" + currentHealthChanged);
        }

        /// <summary>
        /// Two passes. First every cached base material goes back to its renderer slot, then
        /// overrides for installed upgrades are applied on top. The reset is what undoes an
        /// override when its flag is cleared. Missing renderers or unregistered materials are
        /// logged and skipped, leaving the base in place.
        /// </summary>
        private void ApplyMaterialOverrides(ZDO zdo)
        {
            foreach (KeyValuePair<string, Material> kv in baseMaterialByRendererPathSlot)
            {
                RendererKeyParsed parsed;
                // Keys come only from BuildRendererKey, so a failed parse means the path itself
                // contained the separator.
                if (!ParseRendererKey(kv.Key, out parsed))
                    continue;

                Renderer r = FindRendererByPath(parsed.RendererPath);
                if (r == null)
                    continue;

                ApplyMaterialToRendererSlot(r, parsed.MaterialSlotIndex, kv.Value);
            }

            // Applied in list order, so a later override on the same slot replaces an earlier one.
            foreach (UpgradeDefinition def in UpgradeDefinitions)
            {
                if (!zdo.GetBool(def.ZdoKey, false))
                    continue;

                if (def.MaterialOverrides == null)
                    continue;

                foreach (MaterialOverrideEffect o in def.MaterialOverrides)
                {
                    Renderer r = FindRendererByPath(o.RendererPath);
                    if (r == null)
                    {
                        DevLog.Warn("[ShipUpgradeTable] Renderer not found: " + o.RendererPath);
                        continue;
                    }

                    // Looked up on every apply, so a material registered after Awake is still
                    // picked up.
                    Material mat = GetRegisteredMaterial(o.MaterialKey);
                    if (mat == null)
                    {
                        DevLog.Warn("[ShipUpgradeTable] Material not registered or not found: " + o.MaterialKey);
                        continue;
                    }

                    ApplyMaterialToRendererSlot(r, o.MaterialSlotIndex, mat);
                }
            }
        }

        /// <summary>
        /// Returns null for an empty key or one never registered; callers treat null as keeping the
        /// current material.
        /// </summary>
        private Material GetRegisteredMaterial(string key)
        {
            if (string.IsNullOrEmpty(key))
                return null;

            Material m;
            if (RegisteredMaterials.TryGetValue(key, out m))
                return m;

            return null;
        }

        /// <summary>
        /// Cleared first so a repeat call rebuilds from the current hierarchy. Only children that
        /// are found get cached; the rest are looked up again at apply time in EnableChild and
        /// DisableChild.
        /// </summary>
        private void CacheUpgradeObjects()
        {
            upgradeObjectsByZdoKey.Clear();

            foreach (UpgradeDefinition def in UpgradeDefinitions)
            {
                if (string.IsNullOrEmpty(def.ChildPathToEnable))
                    continue;

                Transform t = shipNView.transform.Find(def.ChildPathToEnable);
                if (t != null)
                {
                    upgradeObjectsByZdoKey[def.ZdoKey] = t.gameObject;
                    DevLog.Log("[ShipUpgradeTable] Cached child for " + def.ZdoKey + ": " + def.ChildPathToEnable);
                }
                else
                {
                    DevLog.Warn("[ShipUpgradeTable] Child not found for " + def.ZdoKey + ": " + def.ChildPathToEnable);
                }
            }
        }

        /// <summary>
        /// Records the current value of each effect field on Ship before any upgrade touches it.
        /// The first definition naming a field decides when it is read; later duplicates are
        /// skipped, so each field has one base. Fields that do not exist or have another type are
        /// left out, and the setters ignore them too.
        /// </summary>
        private void CacheBaseShipValues()
        {
            baseShipFloat.Clear();
            baseShipBool.Clear();

            if (ship == null)
                return;

            foreach (UpgradeDefinition def in UpgradeDefinitions)
            {
                if (def.ShipBoolEffects != null)
                {
                    foreach (ShipBoolEffect eff in def.ShipBoolEffects)
                    {
                        if (string.IsNullOrEmpty(eff.FieldName))
                            continue;
                        // A field already recorded keeps its first value.
                        if (baseShipBool.ContainsKey(eff.FieldName))
                            continue;

                        bool current;
                        if (TryGetShipBoolField(ship, eff.FieldName, out current))
                            baseShipBool[eff.FieldName] = current;
                    }
                }

                if (def.ShipFloatMultiplierEffects != null)
                {
                    foreach (ShipFloatMultiplierEffect eff in def.ShipFloatMultiplierEffects)
                    {
                        if (string.IsNullOrEmpty(eff.FieldName))
                            continue;
                        if (baseShipFloat.ContainsKey(eff.FieldName))
                            continue;

                        float current;
                        if (TryGetShipFloatField(ship, eff.FieldName, out current))
                            baseShipFloat[eff.FieldName] = current;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the cached base when there is one. Otherwise the live field value at that moment
        /// becomes the base and is cached; a field that cannot be read yields 0.
        /// </summary>
        private float GetBaseShipFloat(string fieldName)
        {
            float v;
            if (baseShipFloat.TryGetValue(fieldName, out v))
                return v;

            if (TryGetShipFloatField(ship, fieldName, out v))
            {
                baseShipFloat[fieldName] = v;
                return v;
            }

            return 0f;
        }

        /// <summary>
        /// Captures the original material of every renderer slot any override targets, once per
        /// slot even when several upgrades share it. Slots whose renderer or material is missing
        /// get no entry, so ApplyMaterialOverrides will not reset them.
        /// </summary>
        private void CacheBaseMaterials()
        {
            baseMaterialByRendererPathSlot.Clear();

            foreach (UpgradeDefinition def in UpgradeDefinitions)
            {
                if (def.MaterialOverrides == null)
                    continue;

                foreach (MaterialOverrideEffect o in def.MaterialOverrides)
                {
                    if (string.IsNullOrEmpty(o.RendererPath))
                        continue;

                    string k = BuildRendererKey(o.RendererPath, o.MaterialSlotIndex);
                    if (baseMaterialByRendererPathSlot.ContainsKey(k))
                        continue;

                    Renderer r = FindRendererByPath(o.RendererPath);
                    if (r == null)
                        continue;

                    Material baseMat = GetRendererMaterialSlot(r, o.MaterialSlotIndex);
                    if (baseMat == null)
                        continue;

                    baseMaterialByRendererPathSlot[k] = baseMat;
                }
            }
        }

        /// <summary>
        /// Stores slot 0 of each cloth renderer as the base cloth. This runs in Awake before
        /// ApplyAllUpgrades, so what is stored is the material present before this component
        /// applies any color.
        /// </summary>
        private void CacheBaseClothMaterials()
        {
            baseClothMaterialByRendererPath.Clear();

            for (int i = 0; i < ClothRendererPaths.Length; i++)
            {
                string path = ClothRendererPaths[i];

                Renderer r = FindRendererByPath(path);
                if (r == null)
                {
                    DevLog.Warn("[ShipUpgradeTable] Cloth renderer not found: " + path);
                    continue;
                }

                Material baseMat = GetRendererMaterialSlot(r, ClothMaterialSlot);
                if (baseMat == null)
                {
                    DevLog.Warn("[ShipUpgradeTable] Cloth base material missing (slot 0): " + path);
                    continue;
                }

                baseClothMaterialByRendererPath[path] = baseMat;
            }
        }

        /// <summary>
        /// Picks one material for all cloth renderers. The base cloth is used when the sail is not
        /// installed, the color is empty or White, the id matches no definition, the definition has
        /// no material key, or its material was never registered. For example, an installed sail
        /// with "red" matches the Red entry case-insensitively and gets the ShipGalleonSailRedDO
        /// material on slot 0 of every cloth renderer found.
        /// </summary>
        private void ApplySailCloth(ZDO zdo)
        {
            if (zdo == null)
                return;

            // Without the sail upgrade any stored color is ignored, and the base cloth is shown.
            bool installed = zdo.GetBool(ZdoKeySailInstalled, false);
            if (!installed)
            {
                ApplyBaseClothToAll();
                return;
            }

            // The stored id may differ in case from the definition's ColorId, since matching
            // ignores case.
            string colorId = zdo.GetString(ZdoKeySailColor, "");
            if (string.IsNullOrEmpty(colorId) ||
                string.Equals(colorId, "White", StringComparison.OrdinalIgnoreCase))
            {
                ApplyBaseClothToAll();
                return;
            }

            SailColorDefinition def = null;
            for (int i = 0; i < SailColorDefinitions.Count; i++)
            {
                SailColorDefinition d = SailColorDefinitions[i];
                if (d == null || string.IsNullOrEmpty(d.ColorId))
                    continue;

                if (string.Equals(d.ColorId, colorId, StringComparison.OrdinalIgnoreCase))
                {
                    def = d;
                    break;
                }
            }

            if (def == null)
            {
                DevLog.Warn("[ShipUpgradeTable] Unknown sail cloth colorId: " + colorId + " (fallback to White/base)");
                ApplyBaseClothToAll();
                return;
            }

            // A definition without a material key also means base cloth.
            if (string.Equals(def.ColorId, "White", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(def.MaterialKey))
            {
                ApplyBaseClothToAll();
                return;
            }

            Material mat = GetRegisteredMaterial(def.MaterialKey);
            if (mat == null)
            {
                DevLog.Warn("[ShipUpgradeTable] Sail cloth material not registered: " + def.MaterialKey + " (fallback to White/base)");
                ApplyBaseClothToAll();
                return;
            }

            for (int i = 0; i < ClothRendererPaths.Length; i++)
            {
                string path = ClothRendererPaths[i];

                Renderer r = FindRendererByPath(path);
                if (r == null)
                    continue;

                ApplyMaterialToRendererSlot(r, ClothMaterialSlot, mat);
            }
        }

        /// <summary>
        /// Restores each cloth renderer from the Awake snapshot; paths that had no snapshot are
        /// left unchanged.
        /// </summary>
        private void ApplyBaseClothToAll()
        {
            for (int i = 0; i < ClothRendererPaths.Length; i++)
            {
                string path = ClothRendererPaths[i];

                Material baseMat;
                if (!baseClothMaterialByRendererPath.TryGetValue(path, out baseMat) || baseMat == null)
                    continue;

                Renderer r = FindRendererByPath(path);
                if (r == null)
                    continue;

                ApplyMaterialToRendererSlot(r, ClothMaterialSlot, baseMat);
            }
        }

        /// <summary>
        /// The typed Register overloads fix the arguments callers must send: one string for a
        /// color, two strings for an install request, and an int plus three strings for an ack. The
        /// calls without a type take no arguments beyond the sender.
        /// </summary>
        private void RegisterUpgradeRPC()
        {
            if (shipNView == null)
                return;

            shipNView.Register<string>(RpcSetSailColor, RPC_SetSailColor);
            shipNView.Register(RpcReapplyUpgrades, RPC_ReapplyUpgrades);
            shipNView.Register(RpcReapplySailClothOnly, RPC_ReapplySailClothOnly);
            shipNView.Register(RpcPlaySailColorFX, RPC_PlaySailColorFX);
            shipNView.Register<string, string>(RpcRequestInstallUpgrade, RPC_RequestInstallUpgrade);
            shipNView.Register<int, string, string, string>(RpcAckInstallUpgrade, RPC_AckInstallUpgrade);
        }

        /// <summary>
        /// Other peers ignore the request; only the ZDO owner applies it, and only when the sail is
        /// installed. An empty or unknown id becomes White, and a known one is stored as sent.
        /// After the ZDO is written, every peer is told to reapply the cloth and play the effect,
        /// so clients update without waiting for a watchdog.
        /// </summary>
        private void RPC_SetSailColor(long sender, string colorId)
        {
            if (shipNView == null)
                return;

            ZDO zdo = shipNView.GetZDO();
            if (zdo == null)
                return;

            if (!shipNView.IsOwner())
                return;

            // A color request for a ship without the sail upgrade is dropped silently.
            if (!zdo.GetBool(ZdoKeySailInstalled, false))
                return;

            if (string.IsNullOrEmpty(colorId))
                colorId = "White";

            // Only ids listed in SailColorDefinitions are stored.
            bool allowed = false;
            for (int i = 0; i < SailColorDefinitions.Count; i++)
            {
                SailColorDefinition d = SailColorDefinitions[i];
                if (d == null || string.IsNullOrEmpty(d.ColorId))
                    continue;

                if (string.Equals(d.ColorId, colorId, StringComparison.OrdinalIgnoreCase))
                {
                    allowed = true;
                    break;
                }
            }

            if (!allowed)
                colorId = "White";

            shipNView.ClaimOwnership();
            zdo.Set(ZdoKeySailColor, colorId);

            shipNView.InvokeRPC(ZNetView.Everybody, RpcReapplySailClothOnly);
            shipNView.InvokeRPC(ZNetView.Everybody, RpcPlaySailColorFX);
        }

        /// <summary>
        /// Runs on every peer after an install. The immediate apply uses whatever ZDO data this
        /// peer has; restarting the watchdog catches the new flag if it arrives a little later.
        /// </summary>
        private void RPC_ReapplyUpgrades(long sender)
        {
            ForceReapplyAllUpgrades();
            TryStartUpgradeWatchdog("RPC_ReapplyUpgrades");
        }

        /// <summary>
        /// Lighter than a full reapply: a color switch changes only cloth materials.
        /// </summary>
        private void RPC_ReapplySailClothOnly(long sender)
        {
            if (shipNView == null)
                return;

            ZDO zdo = shipNView.GetZDO();
            if (zdo == null)
                return;

            ApplySailCloth(zdo);
        }

        /// <summary>
        /// Each receiving peer spawns its own local copy of the effect at this table's position.
        /// </summary>
        private void RPC_PlaySailColorFX(long sender)
        {
            PlayPrefabFX(SailColorChangeVFX);
            PlayPrefabFX(SailColorChangeSFX);
        }

        /// <summary>
        /// Wires each color button under the Colors root to this table. Buttons are matched by
        /// direct child name, and a missing one is skipped. Collider problems are only logged here,
        /// not changed.
        /// </summary>
        private void InjectSailColorButtons()
        {
            if (shipNView == null)
                return;

            // Transform.Find also finds inactive children, so buttons are wired even while the
            // sail object is hidden.
            Transform root = shipNView.transform.Find(SailColorsRootPath);
            if (root == null)
            {
                DevLog.Warn("[ShipUpgradeTable] Colors root not found: " + SailColorsRootPath);
                return;
            }

            DevLog.Log("[ShipUpgradeTable] Colors root found: " + SailColorsRootPath);

            for (int i = 0; i < SailColorDefinitions.Count; i++)
            {
                SailColorDefinition d = SailColorDefinitions[i];
                if (d == null || string.IsNullOrEmpty(d.ButtonNameInColorsRoot))
                    continue;

                Transform btn = root.Find(d.ButtonNameInColorsRoot);
                if (btn == null)
                {
                    DevLog.Warn("[ShipUpgradeTable] Sail color button not found: " + SailColorsRootPath + "/" + d.ButtonNameInColorsRoot);
                    continue;
                }

                // Logged because a button without a solid collider may not receive hover or
                // interaction.
                Collider col = btn.GetComponent<Collider>();
                if (col == null)
                    DevLog.Warn("[ShipUpgradeTable] Sail color button has NO collider: " + SailColorsRootPath + "/" + d.ButtonNameInColorsRoot);
                else if (col.isTrigger)
                    DevLog.Warn("[ShipUpgradeTable] Sail color button collider isTrigger=true (may break hover): " + SailColorsRootPath + "/" + d.ButtonNameInColorsRoot);

                // An existing component is reused, so running this again re-initialises the button
                // instead of adding a second one.
                ShipSailColorButton injected = btn.GetComponent<ShipSailColorButton>();
                if (injected == null)
                {
                    injected = btn.gameObject.AddComponent<ShipSailColorButton>();
                    DevLog.Log("[ShipUpgradeTable] ShipSailColorButton injected: " + d.ButtonNameInColorsRoot);
                }

                // Each button gets the ship's view, this table and its own color id and hover
                // tokens.
                injected.Init(shipNView, this, d.ColorId, d.HoverNameKey, d.HoverTextKey);
            }
        }

        /// <summary>
        /// Owner-side check of an install. The key must name a definition whose item name matches
        /// the one sent, and its flag must still be clear; any failure acks the sender with ok=0
        /// and a message key, so the sender keeps its item. On success the flag is written, every
        /// peer reapplies, the sender is acked with ok=1 so it removes the item, and the install
        /// effect plays on this owner's machine only.
        /// </summary>
        private void RPC_RequestInstallUpgrade(long sender, string zdoKey, string itemPrefabName)
        {
            if (shipNView == null)
                return;

            if (!shipNView.IsOwner())
                return;

            ZDO zdo = shipNView.GetZDO();
            if (zdo == null)
                return;

            // Empty arguments get the missing-upgrade reply and change nothing.
            if (string.IsNullOrEmpty(zdoKey) || string.IsNullOrEmpty(itemPrefabName))
            {
                shipNView.InvokeRPC(sender, RpcAckInstallUpgrade,
                    0,
                    MsgMissingUpgrade,
                    "",
                    "");
                return;
            }

            // The definition is matched by ZDO key with an exact, case-sensitive comparison.
            UpgradeDefinition match = null;
            for (int i = 0; i < UpgradeDefinitions.Count; i++)
            {
                UpgradeDefinition d = UpgradeDefinitions[i];
                if (d == null) continue;

                if (d.ZdoKey == zdoKey)
                {
                    match = d;
                    break;
                }
            }

            if (match == null || match.ItemPrefabName != itemPrefabName)
            {
                shipNView.InvokeRPC(sender, RpcAckInstallUpgrade,
                    0,
                    MsgMissingUpgrade,
                    "",
                    "");
                return;
            }

            // Checked here because two clients can each send a request for the same upgrade before
            // either sees the flag; only the first one installs, and later ones get the
            // already-installed reply.
            if (zdo.GetBool(match.ZdoKey, false))
            {
                shipNView.InvokeRPC(sender, RpcAckInstallUpgrade,
                    0,
                    MsgAlreadyInstalled,
                    "",
                    "");
                return;
            }

            shipNView.ClaimOwnership();
            zdo.Set(match.ZdoKey, true);

            // The flag is written before the broadcast, so each peer's reapply and its watchdog
            // see it once the ZDO reaches them.
            shipNView.InvokeRPC(ZNetView.Everybody, RpcReapplyUpgrades);

            shipNView.InvokeRPC(sender, RpcAckInstallUpgrade,
                1,
                match.InstalledMessage,
                match.ZdoKey,
                match.ItemPrefabName);

            // PlayPrefabFX spawns locally, so other peers do not see this install effect.
            PlayPrefabFX(match.InstallVFX);
            PlayPrefabFX(match.InstallSFX);

            DevLog.Log("[ShipUpgradeTable] Installed upgrade by RPC: " + match.ZdoKey + " (sender=" + sender.ToString() + ")");
        }

        /// <summary>
        /// Runs on the requesting client. With ok=1, one matching item is removed from the local
        /// player's inventory; a failure removes nothing. The message key, if any, is shown in
        /// either case.
        /// </summary>
        private void RPC_AckInstallUpgrade(long sender, int ok, string msgKey, string installedZdoKey, string itemPrefabName)
        {
            Player p = Player.m_localPlayer;
            if (p == null)
                return;

            // Only the exact value 1 counts as success.
            if (ok == 1)
            {
                Inventory inv = p.GetInventory();
                if (inv != null && !string.IsNullOrEmpty(itemPrefabName))
                {
                    ItemDrop.ItemData item = FindUpgradeItem(inv, itemPrefabName);
                    if (item != null)
                        inv.RemoveItem(item, 1);
                }
            }

            if (!string.IsNullOrEmpty(msgKey))
                p.Message(MessageHud.MessageType.Center, msgKey, 0, null);
        }

        /// <summary>
        /// Matches an item by the exact name of its drop prefab and returns the first match in
        /// GetAllItems order, or null when none matches. Items without a drop prefab are skipped.
        /// </summary>
        private ItemDrop.ItemData FindUpgradeItem(Inventory inv, string prefabName)
        {
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null || item.m_dropPrefab == null)
                    continue;

                if (item.m_dropPrefab.name == prefabName)
                    return item;
            }

            return null;
        }

        /// <summary>
        /// Uses the cached child when there is one; otherwise looks the path up on every call.
        /// </summary>
        private void EnableChild(string zdoKey, string childPath)
        {
            GameObject cached;
            if (upgradeObjectsByZdoKey.TryGetValue(zdoKey, out cached))
            {
                if (!cached.activeSelf)
                    cached.SetActive(true);
                return;
            }

            Transform t = shipNView.transform.Find(childPath);
            if (t != null && !t.gameObject.activeSelf)
                t.gameObject.SetActive(true);
        }

        private void DisableChild(string zdoKey, string childPath)
        {
            GameObject cached;
            if (upgradeObjectsByZdoKey.TryGetValue(zdoKey, out cached))
            {
                if (cached != null && cached.activeSelf)
                    cached.SetActive(false);
                return;
            }

            Transform t = shipNView != null ? shipNView.transform.Find(childPath) : null;
            if (t != null && t.gameObject.activeSelf)
                t.gameObject.SetActive(false);
        }

        /// <summary>
        /// Looks up an instance field by exact name, public or not, on every call; returns null
        /// when none exists.
        /// </summary>
        private static FieldInfo GetShipField(string fieldName)
        {
            return typeof(Ship).GetField(
                fieldName,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
            );
        }

        /// <summary>
        /// The four accessors share one rule: a null ship, a missing field or a field of another
        /// exact type makes them do nothing, with the getters returning false and a default value.
        /// A misspelled FieldName therefore has no effect and raises no error.
        /// </summary>
        private static bool TryGetShipBoolField(Ship s, string fieldName, out bool value)
        {
            value = false;
            if (s == null)
                return false;

            FieldInfo f = GetShipField(fieldName);
            if (f == null || f.FieldType != typeof(bool))
                return false;

            value = (bool)f.GetValue(s);
            return true;
        }

        private static bool TryGetShipFloatField(Ship s, string fieldName, out float value)
        {
            value = 0f;
            if (s == null)
                return false;

            FieldInfo f = GetShipField(fieldName);
            if (f == null || f.FieldType != typeof(float))
                return false;

            value = (float)f.GetValue(s);
            return true;
        }

        private static void SetShipBoolField(Ship s, string fieldName, bool value)
        {
            if (s == null)
                return;

            FieldInfo f = GetShipField(fieldName);
            if (f == null || f.FieldType != typeof(bool))
                return;

            f.SetValue(s, value);
        }

        private static void SetShipFloatField(Ship s, string fieldName, float value)
        {
            if (s == null)
                return;

            FieldInfo f = GetShipField(fieldName);
            if (f == null || f.FieldType != typeof(float))
                return;

            f.SetValue(s, value);
        }

        /// <summary>
        /// Paths are relative to the ship root. Returns null when the path or a Renderer on it is
        /// missing.
        /// </summary>
        private Renderer FindRendererByPath(string rendererPath)
        {
            if (shipNView == null)
                return null;

            Transform t = shipNView.transform.Find(rendererPath);
            if (t == null)
                return null;

            return t.GetComponent<Renderer>();
        }

        /// <summary>
        /// Returns null for a renderer with no materials or a slot outside its material array.
        /// </summary>
        private Material GetRendererMaterialSlot(Renderer r, int slot)
        {
            if (r == null)
                return null;

            Material[] mats = r.sharedMaterials;
            if (mats == null || mats.Length == 0)
                return null;

            if (slot < 0 || slot >= mats.Length)
                return null;

            return mats[slot];
        }

        /// <summary>
        /// sharedMaterials returns an array, so the slot is changed in that array and the whole
        /// array is assigned back. Out-of-range slots and null materials are ignored. Working on
        /// shared materials swaps the asset itself instead of creating per-renderer material
        /// instances.
        /// </summary>
        private void ApplyMaterialToRendererSlot(Renderer r, int slot, Material mat)
        {
            if (r == null || mat == null)
                return;

            Material[] mats = r.sharedMaterials;
            if (mats == null || mats.Length == 0)
                return;

            if (slot < 0 || slot >= mats.Length)
                return;

            mats[slot] = mat;
            r.sharedMaterials = mats;
        }

        /// <summary>
        /// Joins path and slot with "||" so one dictionary key names both, for example
        /// "Ship/x_Armor||0".
        /// </summary>
        private string BuildRendererKey(string rendererPath, int slot)
        {
            return rendererPath + "||" + slot.ToString();
        }

        private struct RendererKeyParsed
        {
            public string RendererPath;
            public int MaterialSlotIndex;
        }

        /// <summary>
        /// Reverses BuildRendererKey. The key must split into exactly two parts, and the second
        /// must parse as an integer; otherwise it returns false.
        /// </summary>
        private bool ParseRendererKey(string key, out RendererKeyParsed parsed)
        {
            parsed = new RendererKeyParsed();
            if (string.IsNullOrEmpty(key))
                return false;

            // A path that itself contains "||" splits into more than two parts and is rejected.
            string[] parts = key.Split(new[] { "||" }, StringSplitOptions.None);
            if (parts.Length != 2)
                return false;

            int idx;
            if (!int.TryParse(parts[1], out idx))
                return false;

            parsed.RendererPath = parts[0];
            parsed.MaterialSlotIndex = idx;
            return true;
        }

        /// <summary>
        /// Looks the name up as a network prefab first, then as an item prefab. A name found in
        /// neither is logged and nothing spawns.
        /// </summary>
        private void PlayPrefabFX(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
                return;

            GameObject prefab = null;

            if (ZNetScene.instance != null)
                prefab = ZNetScene.instance.GetPrefab(prefabName);

            if (prefab == null)
                prefab = (ObjectDB.instance != null) ? ObjectDB.instance.GetItemPrefab(prefabName) : null;

            if (prefab == null)
            {
                DevLog.Warn("[ShipUpgradeTable] FX prefab not found: " + prefabName);
                return;
            }

            // A plain local Instantiate at this table's position with no rotation, so no other
            // peer sees the effect.
            UnityEngine.Object.Instantiate(prefab, transform.position, Quaternion.identity);
        }

        /// <summary>
        /// Data for one upgrade, read by the apply passes, Interact and the install RPC. A null
        /// effect list means the upgrade has no effect of that kind.
        /// </summary>
        private class UpgradeDefinition
        {
            public string ItemPrefabName;
            public string ZdoKey;
            public string InstalledMessage;

            public string InstallVFX;
            public string InstallSFX;

            public string ChildPathToEnable;

            public List<MaterialOverrideEffect> MaterialOverrides;
            public List<ShipBoolEffect> ShipBoolEffects;
            public List<ShipFloatMultiplierEffect> ShipFloatMultiplierEffects;
        }

        private class MaterialOverrideEffect
        {
            public string RendererPath;
            public int MaterialSlotIndex;
            public string MaterialKey;
        }

        private class ShipBoolEffect
        {
            public string FieldName;
            public bool ValueWhenInstalled;
        }

        private class ShipFloatMultiplierEffect
        {
            public string FieldName;
            public float MultiplierWhenInstalled;
        }

        /// <summary>
        /// One ZDO flag driving two sets of paths: OnPaths follow the flag and OffPaths its
        /// opposite, with Invert flipping both.
        /// </summary>
        private class SwitchDefinition
        {
            public string ShipPrefabName;

            public string ZdoKey;

            public string[] OnPaths;
            public string[] OffPaths;

            public bool Invert;
        }

        /// <summary>
        /// ColorId is stored in the ZDO; ButtonNameInColorsRoot locates the button; MaterialKey is
        /// looked up in the shared registry.
        /// </summary>
        private class SailColorDefinition
        {
            public string ColorId;
            public string ButtonNameInColorsRoot;

            public string MaterialKey;

            public string HoverNameKey;
            public string HoverTextKey;
        }

        /// <summary>
        /// Breadth-first search by exact name, starting with parent itself, so the shallowest match
        /// wins; returns null when nothing matches.
        /// </summary>
        private static Transform FindDeepChild(Transform parent, string name)
        {
            if (parent == null || string.IsNullOrEmpty(name))
                return null;

            Queue<Transform> q = new Queue<Transform>();
            q.Enqueue(parent);

            while (q.Count > 0)
            {
                Transform t = q.Dequeue();
                if (t == null)
                    continue;

                if (string.Equals(t.name, name, StringComparison.Ordinal))
                    return t;

                for (int i = 0; i < t.childCount; i++)
                    q.Enqueue(t.GetChild(i));
            }

            return null;
        }

        /// <summary>
        /// Builds a slash-separated path from the top-most ancestor down to t, stopping after 64
        /// ancestors. A null transform gives "&lt;null&gt;".
        /// </summary>
        private static string GetTransformPath(Transform t)
        {
            if (t == null)
                return "<null>";

            string path = t.name;
            Transform p = t.parent;

            int guard = 0;
            // The counter bounds the walk to 64 parents.
            while (p != null && guard < 64)
            {
                path = p.name + "/" + path;
                p = p.parent;
                guard++;
            }

            return path;
        }

        /// <summary>
        /// Gives a GameObject the piece layer when that layer exists and makes sure it has an
        /// enabled, non-trigger collider. A new BoxCollider is sized from the first renderer found
        /// on the object or its children. Without a renderer, a 0.3 cube is used.
        /// </summary>
        private static void EnsureUsableInteractCollider(GameObject go)
        {
            if (go == null)
                return;

            // NameToLayer returns -1 when no layer has that name; the object's layer is then left
            // as it is.
            int pieceLayer = LayerMask.NameToLayer("piece");
            if (pieceLayer >= 0)
                go.layer = pieceLayer;

            Collider col = go.GetComponent<Collider>();
            if (col == null)
            {
                Renderer r = go.GetComponentInChildren<Renderer>();

                BoxCollider bc = go.AddComponent<BoxCollider>();

                if (r != null)
                {
                    // World-space bounds are turned into local values: the center through
                    // InverseTransformPoint, the size by dividing by lossyScale.
                    Bounds wb = r.bounds;
                    Vector3 localCenter = go.transform.InverseTransformPoint(wb.center);
                    bc.center = localCenter;

                    Vector3 worldSize = wb.size;
                    // The 0.0001 floor keeps a zero scale axis from causing a division by zero.
                    Vector3 localSize = new Vector3(
                        worldSize.x / Mathf.Max(0.0001f, go.transform.lossyScale.x),
                        worldSize.y / Mathf.Max(0.0001f, go.transform.lossyScale.y),
                        worldSize.z / Mathf.Max(0.0001f, go.transform.lossyScale.z)
                    );

                    // Enlarged by 20%: bounds 0.5 wide at scale 2 give 0.25 local, then 0.3.
                    bc.size = localSize * 1.2f;
                }
                else
                {
                    bc.size = new Vector3(0.3f, 0.3f, 0.3f);
                }

                bc.isTrigger = false;

                DevLog.Log("[ShipUpgradeTable] Added BoxCollider for color button: " + go.name);
            }
            else
            {
                // An existing trigger collider is made solid.
                if (col.isTrigger)
                {
                    col.isTrigger = false;
                    DevLog.Log("[ShipUpgradeTable] Fixed trigger collider (set isTrigger=false) for: " + go.name);
                }
            }

            // Read again because the branch above may have added the collider.
            Collider c2 = go.GetComponent<Collider>();
            if (c2 != null && !c2.enabled)
                c2.enabled = true;
        }
    }
}
