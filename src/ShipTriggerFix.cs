/*
 * Counts, per galleon and per player, how many of the ship's trigger colliders the player is
 * inside, and lets Ship.OnTriggerEnter and OnTriggerExit run only on the first enter and the final
 * exit. Harmony prefixes return false to skip the vanilla method for the calls in between. The
 * counts live in one static dictionary keyed by Ship, then by Player, and are dropped when the
 * ship is disabled or destroyed, so the ship starts again from zero.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Artisan_Mastery
{

    [HarmonyPatch]
    public static class ShipTriggerFix
    {
       
        private const bool EnableShipTriggerFix = true;

        // Debug flags
        private const bool EnableDebugLogs = false;

        private const string LogPrefix = "[Artisan_Mastery:ShipTriggerFix]";
        private const float DuplicateLogCooldown = 1.5f;

        /// <summary>
        /// Matched against the prefab name taken from the instance name, so spawned copies of
        /// ShipGalleon_DO qualify.
        /// </summary>
        private static readonly HashSet<string> TargetShipPrefabNames = new HashSet<string>
        {
            "ShipGalleon_DO"
        };

        /// <summary>
        /// A ship's entry is created on a player's first enter and removed when its last player's
        /// count reaches zero, or by ClearShip.
        /// </summary>
        private static readonly Dictionary<Ship, Dictionary<Player, PlayerTriggerState>> ShipPlayerStates =
            new Dictionary<Ship, Dictionary<Player, PlayerTriggerState>>();

        private sealed class PlayerTriggerState
        {
            /// <summary>
            /// Number of this ship's triggers the player is currently inside; an entry exists only
            /// while this is at least 1.
            /// </summary>
            public int ActiveTriggerCount;
            public float LastLogTime;
        }

        public static bool IsTargetShip(Ship ship)
        {
            if (ship == null)
                return false;

            string prefabName = Utils.GetPrefabName(ship.gameObject.name);
            return TargetShipPrefabNames.Contains(prefabName);
        }

        private static Player GetPlayerFromCollider(Collider collider)
        {
            if (collider == null)
                return null;

            // Only a Player on the collider's own GameObject counts; any other collider passes
            // straight to vanilla.
            return collider.GetComponent<Player>();
        }

        private static Dictionary<Player, PlayerTriggerState> GetOrCreateShipState(Ship ship)
        {
            if (!ShipPlayerStates.TryGetValue(ship, out var stateByPlayer))
            {
                stateByPlayer = new Dictionary<Player, PlayerTriggerState>();
                ShipPlayerStates[ship] = stateByPlayer;
            }

            return stateByPlayer;
        }

        private static void Log(string message)
        {
      
        }

        private static void LogDuplicateLimited(PlayerTriggerState state, string message)
        {
         
        }

        private static string GetPlayerLabel(Player player)
        {
            if (player == null)
                return "null";

            return player.GetPlayerName() + " id=" + player.GetPlayerID() + " owner=" + player.GetOwner();
        }

        private static string GetShipLabel(Ship ship)
        {
            if (ship == null)
                return "null";

            return Utils.GetPrefabName(ship.gameObject.name);
        }

        public static void ClearShip(Ship ship)
        {
            if (ship == null)
                return;

            if (ShipPlayerStates.Remove(ship))
                Log("Cleared tracking for ship=" + GetShipLabel(ship));
        }

        [HarmonyPatch(typeof(Ship), "OnTriggerEnter")]
        private static class Ship_OnTriggerEnter_Patch
        {
            /// <summary>
            /// Example with two overlapping triggers: enter gives count 1 and vanilla runs; enter
            /// gives count 2 and it is skipped; exit gives count 1 and it is skipped; exit gives
            /// count 0, vanilla runs and the entry is removed.
            /// </summary>
            private static bool Prefix(Ship __instance, Collider collider)
            {
                if (!IsTargetShip(__instance))
                    return true;

                Player player = GetPlayerFromCollider(collider);
                if (player == null)
                    return true;

                var playerStates = GetOrCreateShipState(__instance);

                if (!playerStates.TryGetValue(player, out var state))
                {
                    state = new PlayerTriggerState
                    {
                        ActiveTriggerCount = 1,
                        LastLogTime = Time.time
                    };
                    playerStates[player] = state;

                    Log("ENTER FIRST -> allow vanilla | ship=" + GetShipLabel(__instance) +
                        " | player=" + GetPlayerLabel(player) +
                        " | triggerCount=1");

                    return true;
                }

                state.ActiveTriggerCount++;

                LogDuplicateLimited(
                    state,
                    "ENTER DUPLICATE -> block vanilla | ship=" + GetShipLabel(__instance) +
                    " | player=" + GetPlayerLabel(player) +
                    " | triggerCount=" + state.ActiveTriggerCount);

                return false;
            }
        }

        [HarmonyPatch(typeof(Ship), "OnTriggerExit")]
        private static class Ship_OnTriggerExit_Patch
        {
            private static bool Prefix(Ship __instance, Collider collider)
            {
                if (!IsTargetShip(__instance))
                    return true;

                Player player = GetPlayerFromCollider(collider);
                if (player == null)
                    return true;

                // An exit with no recorded enter, such as one after ClearShip, is passed to
                // vanilla unchanged.
                if (!ShipPlayerStates.TryGetValue(__instance, out var playerStates))
                {
                    Log("EXIT UNKNOWN SHIP STATE -> allow vanilla | ship=" + GetShipLabel(__instance) +
                        " | player=" + GetPlayerLabel(player));
                    return true;
                }

                if (!playerStates.TryGetValue(player, out var state))
                {
                    Log("EXIT UNKNOWN PLAYER STATE -> allow vanilla | ship=" + GetShipLabel(__instance) +
                        " | player=" + GetPlayerLabel(player));
                    return true;
                }

                state.ActiveTriggerCount--;

                if (state.ActiveTriggerCount > 0)
                {
                    LogDuplicateLimited(
                        state,
                        "EXIT PARTIAL -> block vanilla | ship=" + GetShipLabel(__instance) +
                        " | player=" + GetPlayerLabel(player) +
                        " | triggerCount=" + state.ActiveTriggerCount);

                    return false;
                }

                playerStates.Remove(player);

                // Removing the empty per-ship map keeps the outer dictionary limited to ships that
                // still have players inside.
                if (playerStates.Count == 0)
                    ShipPlayerStates.Remove(__instance);

                Log("EXIT FINAL -> allow vanilla | ship=" + GetShipLabel(__instance) +
                    " | player=" + GetPlayerLabel(player) +
                    " | triggerCount=0");

                return true;
            }
        }

        [HarmonyPatch(typeof(Ship), "OnDisable")]
        private static class Ship_OnDisable_Patch
        {
            /// <summary>
            /// Clearing on disable keeps stale counts from blocking the first enter after the ship
            /// is enabled again.
            /// </summary>
            private static void Postfix(Ship __instance)
            {
                if (!IsTargetShip(__instance))
                    return;

                ClearShip(__instance);
            }
        }

        [HarmonyPatch(typeof(Ship), "OnDestroyed")]
        private static class Ship_OnDestroyed_Patch
        {
            /// <summary>
            /// As a prefix, this clears the counts before the vanilla destroy handler runs.
            /// </summary>
            private static void Prefix(Ship __instance)
            {
                if (!IsTargetShip(__instance))
                    return;

                ClearShip(__instance);
            }
        }
    }
}
