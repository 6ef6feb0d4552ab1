/*
 * Hooks the game through Harmony so that aim mode takes over input and camera only while
 * CannonAimController.Active is true. The camera postfix lets the controller place the camera
 * after the game's own update. The FixedUpdate prefix replaces normal player control with zeroed
 * controls and the aim update. The LateUpdate and attack input prefixes skip the game's methods
 * entirely.
 */
using HarmonyLib;
using UnityEngine;

namespace Artisan_Mastery
{
    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    public static class CannonAimGameCameraPatch
    {
        private static void Postfix(GameCamera __instance)
        {
            CannonAimController.CameraLateUpdate(__instance);
        }
    }

    [HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
    public static class CannonAimPlayerControllerFixedUpdatePatch
    {
        /// <summary>
        /// Reads PlayerController's private m_character field to reach the player being controlled.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerController, Player>
            CharacterRef = AccessTools.FieldRefAccess<PlayerController, Player>("m_character");

        private static bool Prefix(PlayerController __instance)
        {
            if (!CannonAimController.Active)
            {
                return true;
            }

            CannonAimController.SuppressPlayerControls(CharacterRef(__instance));
            CannonAimController.ManualUpdate();
            // Returning false makes Harmony skip the original FixedUpdate for this tick.
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerController), "LateUpdate")]
    public static class CannonAimPlayerControllerLateUpdatePatch
    {
        private static bool Prefix()
        {
            return !CannonAimController.Active;
        }
    }

    [HarmonyPatch(typeof(Player), "PlayerAttackInput")]
    public static class CannonAimPlayerAttackInputPatch
    {
        private static bool Prefix()
        {
            return !CannonAimController.Active;
        }
    }
}
