using HarmonyLib;
using UnityEngine;

namespace Artisan_Mastery
{
    /// <summary>
    /// Injector on Ship Awake: dynamically adds the ShipUpgradeTable script to Interactive/UpgradeTable
    /// and the ShipUpgradeRemoveButton script to Interactive/UpgradeTable/Remove of the ship.
    /// </summary>
    [HarmonyPatch(typeof(Ship), "Awake")]
    public static class ShipUpgradeInjector
    {
        private const string UpgradeTablePath = "Interactive/UpgradeTable";
        private const string RemoveButtonPath = "Interactive/UpgradeTable/Remove";

        /// <summary>
        /// This runs on every Awake, and the presence checks stop duplicate components from being
        /// added.
        /// </summary>
        private static void Postfix(Ship __instance)
        {
            if (__instance == null) return;

            Transform upgradeRoot = __instance.transform.Find(UpgradeTablePath);
            if (upgradeRoot == null) return;

            if (upgradeRoot.GetComponent<ShipUpgradeTable>() == null)
            {
                upgradeRoot.gameObject.AddComponent<ShipUpgradeTable>();
                DevLog.Log("[ShipUpgradeInjector] ShipUpgradeTable injected");
            }

            // A ship without a Remove node still gets the table, just without the button.
            Transform removeButtonRoot = __instance.transform.Find(RemoveButtonPath);
            if (removeButtonRoot != null)
            {
                if (removeButtonRoot.GetComponent<ShipUpgradeRemoveButton>() == null)
                {
                    removeButtonRoot.gameObject.AddComponent<ShipUpgradeRemoveButton>();
                    DevLog.Log("[ShipUpgradeInjector] ShipUpgradeRemoveButton injected");
                }

                // Master switch takes effect immediately on startup: Hide Remove button directly in Ship hierarchy when toggle is closed
                removeButtonRoot.gameObject.SetActive(ShipUpgradeRemoveButton.RemoveFeatureEnabled);
            }
        }
    }
}
