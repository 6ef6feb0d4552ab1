/*
 * Adds a console command that resets upgrades on each active Ship in the calling client's scene.
 * For each ship with a network view and a ZDO, it writes sixteen upgrade flags to false and
 * broadcasts a reapply RPC to everyone. It then deactivates the matching children under Upgrades
 * on its local copy and finally logs how many ships it reset.
 */
using UnityEngine;

namespace Artisan_Mastery
{
    public static class ShipUpgradeConsole
    {
        public static void Register()
        {
            // The handler runs when the command is entered; the created command object is not
            // stored here.
            new Terminal.ConsoleCommand("ship_upgrades_reset", "Resets all ship upgrades on all ships",
                (Terminal.ConsoleEventArgs args) =>
                {
                    int count = 0;
                    // FindObjectsOfType returns only active Ship components in the loaded scene,
                    // so ships outside this client's loaded area are not reset.
                    Ship[] ships = Object.FindObjectsOfType<Ship>();

                    foreach (Ship ship in ships)
                    {
                        ZNetView nv = ship.GetComponent<ZNetView>();
                        // Ships lacking a ZNetView or a ZDO are skipped and not counted.
                        if (nv == null) continue;

                        ZDO zdo = nv.GetZDO();
                        if (zdo == null) continue;

                        // Clear ALL base upgrade ZDOs (Lantern, Cannon, Brazier, Hull, Sail, Nest, Bell, Barrel)

                        zdo.Set("upgrade_lantern", false);
                        // Each call writes false rather than removing the key, so a cleared
                        // upgrade reads back as false.
                        zdo.Set("upgrade_cannon", false);
                        zdo.Set("upgrade_brazier", false);
                        zdo.Set("upgrade_hull", false);
                        zdo.Set("upgrade_sail", false);
                        zdo.Set("upgrade_nest", false);
                        zdo.Set("upgrade_bell", false);
                        zdo.Set("upgrade_barrel", false);

                        // Clear extra upgrade ZDOs (Anvil, Mark, Anchor, Seating, Quarters, Boarding, Mist, Repair)


                        zdo.Set("upgrade_anvil", false);
                        zdo.Set("upgrade_mark", false);
                        zdo.Set("upgrade_anchor", false);
                        zdo.Set("upgrade_seating", false);
                        zdo.Set("upgrade_quarters", false);
                        zdo.Set("upgrade_boarding", false);
                        zdo.Set("upgrade_mist", false);
                        zdo.Set("upgrade_repair", false);
                        // Sent only after all sixteen flags are written, so the broadcast goes out
                        // once the cleared values are in the ZDO; ZNetView.Everybody includes this
                        // client.
                        nv.InvokeRPC(ZNetView.Everybody, "RPC_ReapplyUpgrades_DO");
                        

                        // Hide all child objects

                        // IMPORTANT: These names must match what children the ship uses
                        DisableUpgrade(ship.transform, "Upgrades/Lantern");
                        // Deactivation here touches only the copy on the client running the
                        // command; a path missing on a ship is ignored by DisableUpgrade.
                        DisableUpgrade(ship.transform, "Upgrades/Cannon");
                        DisableUpgrade(ship.transform, "Upgrades/Brazier");
                        DisableUpgrade(ship.transform, "Upgrades/Hull");
                        DisableUpgrade(ship.transform, "Upgrades/Sail");
                        DisableUpgrade(ship.transform, "Upgrades/Nest");
                        DisableUpgrade(ship.transform, "Upgrades/Bell");
                        DisableUpgrade(ship.transform, "Upgrades/Barrel");
                        DisableUpgrade(ship.transform, "Upgrades/Anvil");
                        DisableUpgrade(ship.transform, "Upgrades/Mark");
                        DisableUpgrade(ship.transform, "Upgrades/Anchor");
                        DisableUpgrade(ship.transform, "Upgrades/Seating");
                        DisableUpgrade(ship.transform, "Upgrades/Quarters");
                        DisableUpgrade(ship.transform, "Upgrades/Boarding");
                        DisableUpgrade(ship.transform, "Upgrades/Mist");
                        DisableUpgrade(ship.transform, "Upgrades/Repair");
                                              

                        // Counts ships whose ZDO was reached, not ships that actually had an
                        // upgrade set.
                        count++;
                    }

                    Debug.Log($"[ShipUpgrades] Reset upgrades on {count} ship(s)");
                });
        }

        // Safe local helper used above


        private static void DisableUpgrade(Transform shipRoot, string path)
        {
            // Find takes a path relative to the ship root; a missing path or an already inactive
            // object leaves things as they are.
            Transform t = shipRoot.Find(path);
            if (t != null && t.gameObject.activeSelf)
            {
                t.gameObject.SetActive(false);
            }
        }
    }
}
