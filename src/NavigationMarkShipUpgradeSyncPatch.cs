using HarmonyLib;
using UnityEngine;

namespace Artisan_Mastery
{
    /// <summary>
    /// Copies the game's mark upgrade flag into the ship's "navigation_mark_active" value every
    /// time upgrades are applied.
    /// </summary>
    [HarmonyPatch(typeof(ShipUpgradeTable), "ApplyAllUpgrades")]
    public static class NavigationMarkShipUpgradeSyncPatch
    {
        private const string UpgradeMarkKey = "upgrade_mark";

        private static void Postfix(ShipUpgradeTable __instance)
        {
            if (__instance == null)
                return;

            ZNetView nview = __instance.GetComponentInParent<ZNetView>();
            if (!nview || !nview.IsValid())
                return;

            ZDO z = GetZdoSafe(nview);
            if (z == null)
                return;

            // Ensure ship ID exists for this ship
            string shipId = NavigationMarkTracker.EnsureShipId(z);

            // Vanilla value is the source of truth for the Mark upgrade
            bool markUpgraded = z.GetBool(UpgradeMarkKey, false);

            // Ship-scoped state used by Mark button + beacon
            z.Set("navigation_mark_active", markUpgraded);

            // Dev log
            NavigationMarkTracker.DevLogMessage(
                "UpgradeSync",
                "shipId=" + shipId + " navigation_mark_active=" + markUpgraded);
        }

        private static ZDO GetZdoSafe(ZNetView nview)
        {
            try { return nview.GetZDO(); }
            catch { return null; }
        }
    }
}
