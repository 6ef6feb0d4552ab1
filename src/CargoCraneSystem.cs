/*
 * Sets up the cargo crane prefab once the network scene exists and holds the constants and lookup
 * tables that the crane logic uses. ApplyToPrefab finds the crane prefab in ZNetScene, attaches
 * CargoCrane to its Button child, checks the expected child objects, and sizes the chest child to
 * 8x4 against the root ZNetView. Supported ships and carts are matched by exact prefab name.
 * GetPrefabName gives the name used for those matches. Harmony patches on Vagon Awake and
 * OnDestroy keep a static set of live carts, exposed through CargoCraneVehicleRegistry.Instances.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Artisan_Mastery
{
    internal static class CargoCraneSystem
    {
        internal const string CranePrefabName = "CraneCargo_DO";

        /// <summary>
        /// Child names below are resolved with Transform.Find relative to the crane root, so they
        /// must match the prefab hierarchy exactly.
        /// </summary>
        internal const string ButtonPath = "Button";
        internal const string ShipSearchCenterPath = "ShipSearchCenter";
        internal const float ShipSearchRadius = 18f;

        internal const string VehicleSearchCenterPath = "VehicleSearchCenter";

        internal const string CraneStoragePath = "piece_chest";
        internal const string FXPointPath = "FXPoint";

        /// <summary>
        /// Applied to the chest Container in ApplyToPrefab, giving 8 * 4 = 32 slots.
        /// </summary>
        internal const int CraneStorageWidth = 8;
        internal const int CraneStorageHeight = 4;

        internal const float VehicleSearchRadius = 12f;
        internal const float HoverScanInterval = 0.75f;
        internal const float BusySeconds = 0.75f;

        internal const string TransferFXPrefabName = "sfx_piece_crane_operate_DO";

        /// <summary>
        /// Keys beginning with "$" are localization tokens, resolved through the game's
        /// localization rather than shown literally.
        /// </summary>
        internal const string HoverNameKey = "$piece_crane_cargo_hover_name_DO";
        internal const string HoverUnloadCartKey = "$piece_crane_cargo_hover_unload_cart_DO";
        internal const string HoverLoadCartKey = "$piece_crane_cargo_hover_load_cart_DO";
        internal const string HoverUnloadStorageKey = "$piece_crane_cargo_hover_unload_storage_DO";
        internal const string HoverLoadStorageKey = "$piece_crane_cargo_hover_load_storage_DO";

        internal const string MsgNoShip = "$piece_crane_cargo_no_ship_DO";
        internal const string MsgShipNotCertified = "$piece_crane_cargo_ship_not_certified_DO";
        internal const string MsgNoShipCargo = "$piece_crane_cargo_no_ship_cargo_DO";
        internal const string MsgNoCraneStorage = "$piece_crane_cargo_no_crane_storage_DO";
        internal const string MsgNoCargo = "$piece_crane_cargo_no_cargo_DO";
        internal const string MsgNoSpace = "$piece_crane_cargo_no_space_DO";
        internal const string MsgTransferCompleted = "$piece_crane_cargo_transfer_completed_DO";
        internal const string MsgTransferPartial = "$piece_crane_cargo_transfer_partial_DO";
        internal const string MsgBusy = "$piece_crane_cargo_busy_DO";

        /// <summary>
        /// Edits the registered prefab itself, so instances spawned afterwards inherit the added
        /// component and container settings. It stops early only when the scene, the prefab or the
        /// root ZNetView is missing. A missing Button, search centre or chest is logged and setup
        /// continues with the other parts. Calling it again does not add a second CargoCrane,
        /// because an existing one is checked for first.
        /// </summary>
        internal static void ApplyToPrefab(ZNetScene scene)
        {
            if (scene == null)
            {
                CargoCraneDevLog.Error("Setup", "ZNetScene is null");
                return;
            }

            GameObject craneRoot = scene.GetPrefab(CranePrefabName);
            if (craneRoot == null)
            {
                CargoCraneDevLog.Error("Setup", "Cargo crane prefab not found: " + CranePrefabName);
                return;
            }

            // The root ZNetView is required before anything else, because the chest container is
            // later pointed at it.
            ZNetView rootView = craneRoot.GetComponent<ZNetView>();
            if (rootView == null)
            {
                CargoCraneDevLog.Error("Setup", "Cargo crane root has no ZNetView: " + CranePrefabName);
                return;
            }

            Transform button = craneRoot.transform.Find(ButtonPath);
            if (button == null)
            {
                CargoCraneDevLog.Error("Setup", "Button child not found: " + ButtonPath);
            }
            else
            {
                // The existence check keeps a repeated call from attaching a second CargoCrane to
                // the same Button.
                if (button.GetComponent<CargoCrane>() == null)
                {
                    button.gameObject.AddComponent<CargoCrane>();
                    CargoCraneDevLog.Log("Setup", "CargoCrane component added to Button");
                }

                Collider buttonCollider = button.GetComponent<Collider>();
                if (buttonCollider == null)
                {
                    CargoCraneDevLog.Error("Setup", "Button has no Collider. Hover/interact will not work.");
                }
                else if (buttonCollider.isTrigger)
                {
                    CargoCraneDevLog.Error("Setup", "Button Collider is trigger. Use non-trigger collider for stable hover/interact.");
                }
            }

            if (craneRoot.transform.Find(ShipSearchCenterPath) == null)
            {
                CargoCraneDevLog.Error("Setup", "ShipSearchCenter child not found: " + ShipSearchCenterPath);
            }

            Transform craneStorage = craneRoot.transform.Find(CraneStoragePath);
            if (craneStorage == null)
            {
                CargoCraneDevLog.Error("Setup", "Crane storage child not found: " + CraneStoragePath);
            }
            else
            {
                Container container = craneStorage.GetComponent<Container>();
                if (container == null)
                {
                    CargoCraneDevLog.Error("Setup", "Crane storage has no Container component: " + CraneStoragePath);
                }
                else
                {
                    // The inventory size is written on the prefab, so it overrides whatever size
                    // the chest prefab was authored with.
                    container.m_width = CraneStorageWidth;
                    container.m_height = CraneStorageHeight;
                    // Routes the chest child to the crane root's ZNetView, so the container uses
                    // the crane's networked object rather than needing one of its own.
                    container.m_rootObjectOverride = rootView;

                    CargoCraneDevLog.Log("Setup", "Crane storage configured as 8x4 with root ZNetView override");
                }
            }

            if (craneRoot.transform.Find(VehicleSearchCenterPath) == null)
            {
                CargoCraneDevLog.Error("Setup", "VehicleSearchCenter child not found: " + VehicleSearchCenterPath);
            }

            CargoCraneDevLog.Log("Setup", "Cargo crane prefab setup completed");
        }

        #region shared definitions

        /// <summary>
        /// Each entry pairs a ship prefab name with the child path of its cargo container. All four
        /// currently use the same "piece_chest" path as the crane's own storage. Names are compared
        /// exactly, so list order only matters if a name were repeated.
        /// </summary>
        private static readonly List<SupportedShipDef> SupportedShips = new List<SupportedShipDef>
        {
            new SupportedShipDef("ShipGalleon_DO", CraneStoragePath),
            new SupportedShipDef("VikingShip_Ashlands", CraneStoragePath),
            new SupportedShipDef("VikingShip", CraneStoragePath),
            new SupportedShipDef("Karve", CraneStoragePath)
        };

        private static readonly List<SupportedVehicleDef> SupportedVehicles = new List<SupportedVehicleDef>
        {
            new SupportedVehicleDef("Cart"),
            new SupportedVehicleDef("CartCargo_DO")
        };

        internal sealed class SupportedShipDef
        {
            public readonly string PrefabName;
            public readonly string CargoContainerPath;

            public SupportedShipDef(string prefabName, string cargoContainerPath)
            {
                PrefabName = prefabName;
                CargoContainerPath = cargoContainerPath;
            }
        }

        internal sealed class SupportedVehicleDef
        {
            public readonly string PrefabName;

            public SupportedVehicleDef(string prefabName)
            {
                PrefabName = prefabName;
            }
        }

        /// <summary>
        /// Linear ordinal search, which is case-sensitive: "Karve" finds its definition but "karve"
        /// returns null. Null or empty input also returns null.
        /// </summary>
        internal static SupportedShipDef FindSupportedShipDef(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return null;
            }

            for (int i = 0; i < SupportedShips.Count; i++)
            {
                SupportedShipDef def = SupportedShips[i];
                if (def != null && string.Equals(def.PrefabName, prefabName, StringComparison.Ordinal))
                {
                    return def;
                }
            }

            return null;
        }

        /// <summary>
        /// Same exact, case-sensitive matching as FindSupportedShipDef, reduced to a yes/no answer.
        /// For example, "Cart" is true but "Cart(Clone)" is false unless it is first cleaned.
        /// </summary>
        internal static bool IsSupportedVehiclePrefab(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return false;
            }

            for (int i = 0; i < SupportedVehicles.Count; i++)
            {
                SupportedVehicleDef def = SupportedVehicles[i];
                if (def != null && string.Equals(def.PrefabName, prefabName, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Prefers the prefab hash stored in the ZDO, resolved through ZNetScene, which gives the
        /// registered prefab name however the instance is named. It falls back to the cleaned
        /// GameObject name when the view is null or invalid, there is no ZDO or ZNetScene, or the
        /// hash is unknown. With no fallback object, it returns an empty string.
        /// </summary>
        internal static string GetPrefabName(ZNetView nview, GameObject fallback)
        {
            if (nview != null && nview.IsValid() && ZNetScene.instance != null)
            {
                ZDO zdo = nview.GetZDO();
                if (zdo != null)
                {
                    int prefab = zdo.GetPrefab();
                    GameObject prefabObject = ZNetScene.instance.GetPrefab(prefab);
                    if (prefabObject != null)
                    {
                        return prefabObject.name;
                    }
                }
            }

            if (fallback == null)
            {
                return "";
            }

            return CleanCloneName(fallback.name);
        }

        /// <summary>
        /// Cuts at the first "(Clone)" and trims the rest. For example, "Karve(Clone)" becomes
        /// "Karve", and "Cart (Clone)" becomes "Cart " and then "Cart". Any text after the marker
        /// is dropped too.
        /// </summary>
        internal static string CleanCloneName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "";
            }

            int idx = name.IndexOf("(Clone)", StringComparison.Ordinal);
            if (idx >= 0)
            {
                name = name.Substring(0, idx);
            }

            return name.Trim();
        }

        #endregion
    }

    /// <summary>
    /// A HashSet keeps each cart at most once. Instances hands out the live set rather than a copy,
    /// so callers must not register or unregister carts while enumerating it, or the enumerator
    /// throws.
    /// </summary>
    internal static class CargoCraneVehicleRegistry
    {
        private static readonly HashSet<Vagon> RegisteredVehicles = new HashSet<Vagon>();

        internal static IEnumerable<Vagon> Instances => RegisteredVehicles;

        /// <summary>
        /// Carts without a valid ZNetView and ZDO at Awake are skipped, so they never appear in
        /// Instances.
        /// </summary>
        internal static void Register(Vagon vagon)
        {
            if (vagon == null)
            {
                return;
            }

            ZNetView nview = vagon.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || nview.GetZDO() == null)
            {
                return;
            }

            if (RegisteredVehicles.Add(vagon))
            {
                CargoCraneDevLog.LogVerbose(
                    "VehicleRegistry",
                    "Registered vehicle | object=" + vagon.gameObject.name + " | total=" + RegisteredVehicles.Count,
                    "register_" + vagon.GetInstanceID(),
                    1f);
            }
        }

        internal static void Unregister(Vagon vagon)
        {
            // The `is null` test checks only for a real null reference and bypasses Unity's
            // overloaded equality. An already destroyed object is therefore still passed to Remove
            // and cleared from the set.
            if (vagon is null)
            {
                return;
            }

            if (RegisteredVehicles.Remove(vagon))
            {
                CargoCraneDevLog.LogVerbose("VehicleRegistry", "Vehicle unregistered | total=" + RegisteredVehicles.Count, "vehicle_unregistered", 1f);
            }
        }
    }

    /// <summary>
    /// A postfix runs after the game's own Awake, so the cart's ZNetView has been set up by the
    /// time Register checks it.
    /// </summary>
    [HarmonyPatch(typeof(Vagon), "Awake")]
    internal static class CargoCrane_Vagon_Awake_Patch
    {
        private static void Postfix(Vagon __instance)
        {
            CargoCraneVehicleRegistry.Register(__instance);
        }
    }

    /// <summary>
    /// A prefix runs before the game's OnDestroy, so the cart leaves the registry before its own
    /// teardown. Carts that Register skipped are simply not found by Remove.
    /// </summary>
    [HarmonyPatch(typeof(Vagon), "OnDestroy")]
    internal static class CargoCrane_Vagon_OnDestroy_Patch
    {
        private static void Prefix(Vagon __instance)
        {
            CargoCraneVehicleRegistry.Unregister(__instance);
        }
    }

    internal static class CargoCraneDevLog
    {
        public const bool Enabled = false;
        public const bool Verbose = false;

        /// <summary>
        /// Maps "area::key" to the Time.time of the last message that was allowed through for that
        /// key.
        /// </summary>
        private static readonly Dictionary<string, float> LastLogTimes = new Dictionary<string, float>();
        private const float DefaultCooldown = 3f;

        public static void Log(string area, string message, string antiSpamKey = null, float cooldown = 3f)
        {
        }

        public static void LogVerbose(string area, string message, string antiSpamKey = null, float cooldown = 3f)
        {
        }

        public static void Error(string area, string message, string antiSpamKey = null, float cooldown = 3f)
        {
        }

        /// <summary>
        /// Without a key, every message passes. With a key, a message is rejected if fewer than
        /// cooldown seconds have passed since the last accepted one. A rejection leaves the stored
        /// time unchanged, so suppressed calls do not extend the window. For example, with cooldown
        /// 3 and last 10.0, a call at 12.5 returns false and a call at 13.0 returns true and stores
        /// 13.0.
        /// </summary>
        private static bool CanLog(string area, string antiSpamKey, float cooldown)
        {
            if (string.IsNullOrEmpty(antiSpamKey))
            {
                return true;
            }

            string fullKey = area + "::" + antiSpamKey;
            float now = Time.time;

            if (LastLogTimes.TryGetValue(fullKey, out float last) && now - last < cooldown)
            {
                return false;
            }

            LastLogTimes[fullKey] = now;
            return true;
        }
    }
}
