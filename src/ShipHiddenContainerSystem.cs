/*
 * Adds access points for storage to a ship prefab the first time a ZNetScene awakes. A static
 * table of six definitions links each visual container path on the ship to a hidden prefab name, a
 * link key and a display name. Setup gives the ship prefab a root component that holds the whole
 * table, plus an access point on each visual child. An access point that awakes unconfigured finds
 * its definition from its own object name. Using an access point passes its definition, the user
 * and its transform to the root found up the hierarchy.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Artisan_Mastery
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ShipHiddenContainer_ZNetScene_Awake_Patch
    {
        /// <summary>
        /// Static flag, so only the first ZNetScene.Awake in the process runs setup, and later
        /// Awake calls leave the prefab alone.
        /// </summary>
        private static bool _applied;

        private static void Postfix(ZNetScene __instance)
        {
            if (_applied)
                return;

            // The flag is set before the call, so setup is not retried after it returns early or
            // throws.
            _applied = true;
            ShipHiddenContainerSystem.ApplyToPrefab(__instance);
        }
    }

    internal static class ShipHiddenContainerSystem
    {
        /// <summary>
        /// Setup finds the ship prefab by this name through ZNetScene.GetPrefab. If the lookup
        /// fails, no components are added.
        /// </summary>
        private const string ShipPrefabName = "ShipGalleon_DO";

        // Вручную не включать.
        // Оставлено только если потом понадобится возвращать диагностику временно.
        private const bool EnableLogs = false;
        private const bool EnableVerboseLogs = false;

        /// <summary>
        /// Measured in seconds and compared with Time.time in CanLog.
        /// </summary>
        private const float DefaultLogCooldown = 3f;
        /// <summary>
        /// Keyed by "area::antiSpamKey" and holding the Time.time of the last log that was allowed
        /// for that key.
        /// </summary>
        private static readonly Dictionary<string, float> LastLogTimes = new Dictionary<string, float>();

        /// <summary>
        /// Each visual container has one definition. Slot is the key for TryGetDefBySlot, and the
        /// last segment of VisualPath is matched against object names by TryGetDefByVisualName.
        /// </summary>
        internal readonly struct StorageDef
        {
            public readonly int Slot;
            public readonly string VisualPath;
            public readonly string HiddenPrefabName;
            public readonly string LinkKey;
            public readonly string DisplayName;

            public StorageDef(int slot, string visualPath, string hiddenPrefabName, string linkKey, string displayName)
            {
                Slot = slot;
                VisualPath = visualPath;
                HiddenPrefabName = hiddenPrefabName;
                LinkKey = linkKey;
                DisplayName = displayName;
            }
        }

        /// <summary>
        /// Slots 1 to 6 are unique and so are the link keys, but each hidden prefab name is shared
        /// by two slots. Lookups scan in this order and return the first match.
        /// </summary>
        private static readonly StorageDef[] StorageDefs =
        {
            new StorageDef(1, "Interactive/Containers/ContainerLarge_1",  "ShipContainerHiddenLarge_DO",  "galleon_container_large_1",  "$piece_chestwood"),
            new StorageDef(2, "Interactive/Containers/ContainerLarge_2",  "ShipContainerHiddenLarge_DO",  "galleon_container_large_2",  "$piece_chestwood"),
            new StorageDef(3, "Interactive/Containers/ContainerMedium_1", "ShipContainerHiddenMedium_DO", "galleon_container_medium_1", "$piece_chestwood"),
            new StorageDef(4, "Interactive/Containers/ContainerMedium_2", "ShipContainerHiddenMedium_DO", "galleon_container_medium_2", "$piece_chestwood"),
            new StorageDef(5, "Interactive/Containers/ContainerSmall_1",  "ShipContainerHiddenSmall_DO",  "galleon_container_small_1",  "$piece_chestwood"),
            new StorageDef(6, "Interactive/Containers/ContainerSmall_2",  "ShipContainerHiddenSmall_DO",  "galleon_container_small_2",  "$piece_chestwood")
        };

        /// <summary>
        /// Returns the array itself rather than a copy, so replacing an element changes what every
        /// lookup here sees.
        /// </summary>
        internal static StorageDef[] GetStorageDefs()
        {
            return StorageDefs;
        }

        /// <summary>
        /// Linear scan. For example, slot 3 yields ContainerMedium_1, while slot 0 or 7 returns
        /// false with a default def whose strings are null.
        /// </summary>
        internal static bool TryGetDefBySlot(int slot, out StorageDef def)
        {
            for (int i = 0; i < StorageDefs.Length; i++)
            {
                if (StorageDefs[i].Slot == slot)
                {
                    def = StorageDefs[i];
                    return true;
                }
            }

            def = default;
            return false;
        }

        /// <summary>
        /// Exact, case-sensitive comparison. "ShipContainerHiddenSmall_DO" gives true, and null or
        /// empty gives false.
        /// </summary>
        internal static bool IsHiddenContainerPrefabName(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
                return false;

            for (int i = 0; i < StorageDefs.Length; i++)
            {
                if (prefabName == StorageDefs[i].HiddenPrefabName)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The root is added and configured before the access points. Components that already exist
        /// are reused, so a repeated call adds no duplicates, and a missing visual path skips only
        /// that slot.
        /// </summary>
        internal static void ApplyToPrefab(ZNetScene scene)
        {
            if (scene == null)
            {
                LogError("Setup", "ZNetScene is null");
                return;
            }

            GameObject shipPrefab = scene.GetPrefab(ShipPrefabName);
            if (shipPrefab == null)
            {
                LogError("Setup", $"Ship prefab not found: {ShipPrefabName}");
                return;
            }

            ShipHiddenContainerRoot root = shipPrefab.GetComponent<ShipHiddenContainerRoot>();
            if (root == null)
            {
                root = shipPrefab.AddComponent<ShipHiddenContainerRoot>();
                Log("Setup", $"Added ShipHiddenContainerRoot to {ShipPrefabName}");
            }

            root.Configure(StorageDefs);

            foreach (StorageDef def in StorageDefs)
            {
                // The path is relative to the prefab root, so it depends on the child hierarchy
                // keeping these exact names.
                Transform visualTransform = shipPrefab.transform.Find(def.VisualPath);
                if (visualTransform == null)
                {
                    LogError("Setup", $"Visual container not found | slot={def.Slot} | path={def.VisualPath}");
                    continue;
                }

                ShipHiddenContainerAccessPoint accessPoint = visualTransform.GetComponent<ShipHiddenContainerAccessPoint>();
                if (accessPoint == null)
                {
                    accessPoint = visualTransform.gameObject.AddComponent<ShipHiddenContainerAccessPoint>();
                    Log("Setup", $"Added access point | slot={def.Slot} | path={def.VisualPath}");
                }

                // Sets _configured, so any Awake that runs later on this component skips its
                // lookup by name.
                accessPoint.Configure(def);
            }

            Log("Setup", "Ship hidden container setup completed");
        }

        /// <summary>
        /// Compares visualName with the text after the last '/', so
        /// "Interactive/Containers/ContainerSmall_2" matches "ContainerSmall_2". A path with no
        /// slash gives LastIndexOf -1, and the whole path is then compared.
        /// </summary>
        internal static bool TryGetDefByVisualName(string visualName, out StorageDef def)
        {
            for (int i = 0; i < StorageDefs.Length; i++)
            {
                string defVisualName = StorageDefs[i].VisualPath.Substring(StorageDefs[i].VisualPath.LastIndexOf('/') + 1);
                if (visualName == defVisualName)
                {
                    def = StorageDefs[i];
                    return true;
                }
            }

            def = default;
            return false;
        }

        /// <summary>
        /// Calls return early unless EnableLogs is set, and after that CanLog throttles by key.
        /// </summary>
        internal static void Log(string area, string message, string antiSpamKey = null, float cooldown = DefaultLogCooldown)
        {
            if (!EnableLogs)
                return;

            if (!CanLog(area, antiSpamKey, cooldown))
                return;
        }

        /// <summary>
        /// Forwards to Log, so EnableVerboseLogs and EnableLogs must both be set.
        /// </summary>
        internal static void LogVerbose(string area, string message, string antiSpamKey = null, float cooldown = DefaultLogCooldown)
        {
            if (!EnableVerboseLogs)
                return;

            Log(area, message, antiSpamKey, cooldown);
        }

        /// <summary>
        /// Passes through Log, so it obeys the same flag and cooldown as ordinary messages.
        /// </summary>
        internal static void LogError(string area, string message, string antiSpamKey = null, float cooldown = DefaultLogCooldown)
        {
            if (!EnableLogs)
                return;

            Log(area, message, antiSpamKey, cooldown);
        }

        /// <summary>
        /// A null or empty key is never throttled. With key "x" and cooldown 3, a call at 10.0
        /// stores 10.0, a call at 12.5 is refused because 2.5 &lt; 3, and a call at 13.0 is allowed
        /// and stores 13.0. Refused calls do not reset the window.
        /// </summary>
        private static bool CanLog(string area, string antiSpamKey, float cooldown)
        {
            if (string.IsNullOrEmpty(antiSpamKey))
                return true;

            string key = $"{area}::{antiSpamKey}";
            float now = Time.time;

            if (LastLogTimes.TryGetValue(key, out float lastTime) && now - lastTime < cooldown)
                return false;

            LastLogTimes[key] = now;
            return true;
        }
    }

    /// <summary>
    /// Sits on a visual container on the ship and supplies hover text and use handling for the
    /// game's hover and interaction interfaces.
    /// </summary>
    internal sealed class ShipHiddenContainerAccessPoint : MonoBehaviour, Hoverable, Interactable
    {
        private ShipHiddenContainerSystem.StorageDef _def;
        /// <summary>
        /// Tells a real definition apart from the default struct held before Configure.
        /// </summary>
        private bool _configured;

        /// <summary>
        /// Private fields are not carried over to instantiated copies, so a copy of the ship finds
        /// its definition again from this object's name.
        /// </summary>
        private void Awake()
        {
            if (_configured)
                return;

            if (ShipHiddenContainerSystem.TryGetDefByVisualName(transform.name, out ShipHiddenContainerSystem.StorageDef def))
            {
                Configure(def);
                ShipHiddenContainerSystem.LogVerbose(
                    "Setup",
                    $"Access point auto-configured | object={name} | slot={def.Slot}",
                    name,
                    3f
                );
            }
            else
            {
                ShipHiddenContainerSystem.LogError(
                    "Setup",
                    $"Failed to auto-configure access point | object={name}",
                    name,
                    3f
                );
            }
        }

        public void Configure(ShipHiddenContainerSystem.StorageDef def)
        {
            _def = def;
            _configured = true;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverName()
        {
            // Shown when no definition could be found for this object.
            if (!_configured)
                return "Ship Container";

            return Localization.instance.Localize(_def.DisplayName);
        }

        public string GetHoverText()
        {
            // GetHoverName is already localized. The whole string is localized again to resolve
            // the $KEY_Use and $piece_container_open tokens.
            string hoverText = GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
            return Localization.instance.Localize(hoverText);
        }

        public bool Interact(Humanoid character, bool hold, bool alt)
        {
            // Holding the key does nothing. A single press returns true below even when it fails,
            // so the press is reported as consumed.
            if (hold)
                return false;

            if (!_configured)
            {
                ShipHiddenContainerSystem.LogError(
                    "Interact",
                    "Access point is not configured",
                    gameObject.name
                );
                return true;
            }

            // GetComponentInParent looks at this object first and then its ancestors, where setup
            // put the root on the ship prefab.
            ShipHiddenContainerRoot root = GetComponentInParent<ShipHiddenContainerRoot>();
            if (root == null)
            {
                ShipHiddenContainerSystem.LogError(
                    "Interact",
                    $"Root component not found | slot={_def.Slot}",
                    gameObject.name
                );
                return true;
            }

            root.OpenStorage(_def, character, transform);
            return true;
        }

        /// <summary>
        /// No item can be used on this access point.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
