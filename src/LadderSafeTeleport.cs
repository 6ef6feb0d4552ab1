using HarmonyLib;
using UnityEngine;

namespace Artisan_Mastery
{
    /// <summary>
    /// Prevents fall damage / hard landings after a ladder teleport.
    ///
    /// - Prefix: detects a ladder teleport (not held, target set, character within use distance).
    /// - Postfix: resets the fall starting altitude to the current height, marks the character as
    ///   just grounded, and zeroes the rigidbody velocities.
    /// </summary>
    [HarmonyPatch(typeof(Ladder), nameof(Ladder.Interact))]
    public static class LadderSafeTeleport
    {
        public static bool DebugLogs = false;

        // m_maxAirAltitude lives on Character (not on Humanoid in most builds).
        private static readonly AccessTools.FieldRef<Character, float> MaxAirAltitudeRef =
            AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");

        // These exist on Character as well.
        private static readonly AccessTools.FieldRef<Character, float> LastGroundTouchRef =
            AccessTools.FieldRefAccess<Character, float>("m_lastGroundTouch");

        private static readonly AccessTools.FieldRef<Character, Rigidbody> BodyRef =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");

        private static void Prefix(Ladder __instance, Humanoid character, bool hold, bool alt, ref bool __state)
        {
            // Harmony hands this flag from Prefix to Postfix; false means the Postfix does
            // nothing.
            __state = false;

            // Held interactions are skipped, so only a single press can count as a teleport.
            if (hold) return;
            if (!__instance) return;
            if (!character) return;
            // A ladder without a target position has no teleport to guard against.
            if (!__instance.m_targetPos) return;

            // Only handle the vanilla "ladder TP" path.
            if (Vector3.Distance(character.transform.position, __instance.transform.position) >= __instance.m_useDistance)
                return;
            
            // Returning void lets the original Interact always run; this only records that a reset
            // should follow.
            __state = true;
        }
    
        private static void Postfix(Ladder __instance, Humanoid character, bool hold, bool alt, bool __state)
        {
            // Recomputing the distance here would measure from the new position, so the flag from
            // Prefix decides.
            if (!__state) return;
            if (!character) return;

            Character c = character as Character;
            if (!c) return;

            try
            {
                // The height after the move becomes the fall start, so the next landing sees zero
                // drop.
                float yNow = c.transform.position.y;

                // Kill the fall-start altitude so UpdateGroundContact() can't instantly convert a "fall"
                // into damage on the next ground touch.
                MaxAirAltitudeRef(c) = yNow;

                // Mark as recently grounded to protect fall detection windows.
                LastGroundTouchRef(c) = Time.time;

                // Zero velocities so no momentum is carried over from the teleport.
                var body = BodyRef(c);
                // The body reference may be unset, so velocities are cleared only when one exists.
                if (body)
                {
                    body.velocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }

                if (DebugLogs && character == Player.m_localPlayer)
                {
                    Debug.Log($"[LadderSafeTeleport] Reset fall state after ladder teleport. yNow={yNow:F2} ladder={__instance.name}");
                }
            }
            catch (System.Exception e)
            {
                // Failures are logged and swallowed so the ladder use still finishes.
                Debug.LogWarning($"[LadderSafeTeleport] Failed to reset fall state: {e}");
            }
        }
    }
}
