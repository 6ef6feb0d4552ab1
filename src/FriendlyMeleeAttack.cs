/*
 * Lets the melee weapons in FriendlyMeleeWeapons hit only characters that are not enemies, while
 * excluding the attacker, PvP opponents and every non-character object. A Harmony prefix on
 * Attack.DoMeleeAttack records the attack, its attacker and the attacker's PvP flag in
 * thread-static fields. A transpiler makes the IsPVPEnabled calls in DoMeleeAttack go through
 * GetPvpForMeleeFilter. During the attack, an AddHitPoint prefix drops refused targets and a
 * Character.Damage prefix sets m_ignorePVP on allowed hits, and a finalizer then clears the state
 * even after an exception.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Artisan_Mastery
{
    internal static class FriendlyMeleeAttack
    {
        /// <summary>
        /// The prefix, transpiler and finalizer all attach to DoMeleeAttack, so the recorded state
        /// spans exactly one call of that method.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
        private static class Attack_DoMeleeAttack_Patch
        {
            /// <summary>
            /// Only listed weapons set the state. For any other weapon the fields stay empty, every
            /// other patch here returns early, and vanilla behavior is kept.
            /// </summary>
            private static void Prefix(Attack __instance,Character ___m_character,ItemDrop.ItemData ___m_weapon)
            {
                FriendlyMeleeAttack.LogInitialization();

                if (!FriendlyMeleeAttack.IsFriendlyMeleeWeapon(___m_weapon))
                    return;

                // Captured once, at the start of the attack, and passed to IsAllowedTarget for the
                // rest of it.
                bool attackerOriginalPvp =
                    (___m_character != null) && ___m_character.IsPVPEnabled();

                FriendlyMeleeAttack._activeAttack = __instance;
                FriendlyMeleeAttack._activeAttacker = ___m_character;
                FriendlyMeleeAttack._activeAttackerOriginalPvp = attackerOriginalPvp;

                // m_dropPrefab cannot be null here, because IsFriendlyMeleeWeapon already returned
                // true.
                FriendlyMeleeAttack.Log(
                    "Attack started | weapon=" + ___m_weapon.m_dropPrefab.name +
                    " | attacker=" + FriendlyMeleeAttack.GetCharacterName(___m_character) +
                    " | attackerPVP=" + attackerOriginalPvp
                );
            }

            /// <summary>
            /// Rewrites every call to Character.IsPVPEnabled in DoMeleeAttack, whether call or
            /// callvirt, into a static call to GetPvpForMeleeFilter. The Character already on the
            /// stack becomes that method's single argument, so the stack layout is unchanged.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                MethodInfo original =
                    AccessTools.Method(
                        typeof(Character),
                        nameof(Character.IsPVPEnabled)
                    );

                MethodInfo replacement =
                    AccessTools.Method(
                        typeof(FriendlyMeleeAttack),
                        nameof(FriendlyMeleeAttack.GetPvpForMeleeFilter)
                    );

                int replaced = 0;

                foreach (CodeInstruction instruction in instructions)
                {
                    if (instruction.Calls(original))
                    {
                        // The opcode becomes call because the replacement is static and takes the
                        // instance as an ordinary argument.
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = replacement;
                        replaced++;
                    }

                    yield return instruction;
                }

                // Runs only after Harmony has enumerated every instruction, so the count is final.
                // A count of zero means DoMeleeAttack was left unchanged.
                FriendlyMeleeAttack.Log(
                    "DoMeleeAttack transpiler applied | " +
                    "IsPVPEnabled replacements=" + replaced
                );
            }

            /// <summary>
            /// Runs after DoMeleeAttack whether it returned or threw, and returning __exception
            /// passes any exception on unchanged. Clearing the fields stops later AddHitPoint or
            /// Damage calls from being treated as part of a finished attack.
            /// </summary>
            private static System.Exception Finalizer(System.Exception __exception)
            {
                if (FriendlyMeleeAttack._activeAttack != null)
                {
                    FriendlyMeleeAttack.Log(
                        "Attack finished | attacker=" +
                        FriendlyMeleeAttack.GetCharacterName(
                            FriendlyMeleeAttack._activeAttacker
                        )
                    );
                }

                FriendlyMeleeAttack._activeAttack = null;
                FriendlyMeleeAttack._activeAttacker = null;
                FriendlyMeleeAttack._activeAttackerOriginalPvp = false;

                return __exception;
            }
        }

        [HarmonyPatch(typeof(Attack), "AddHitPoint")]
        private static class Attack_AddHitPoint_Patch
        {
            /// <summary>
            /// Returning false skips vanilla AddHitPoint, so the object is not added as a hit for
            /// this attack. Attacks other than the recorded one pass through untouched.
            /// </summary>
            private static bool Prefix(Attack __instance,GameObject go)
            {
                if (!FriendlyMeleeAttack.IsActiveAttack(__instance))
                    return true;

                if (go == null)
                {
                    FriendlyMeleeAttack.Log(
                        "Target BLOCKED | object=null | reason=NoGameObject"
                    );

                    return false;
                }

                // For a friendly weapon, any object without a Character component is dropped, so
                // these weapons never register hits on scenery.
                Character target = go.GetComponent<Character>();

                if (target == null)
                {
                    FriendlyMeleeAttack.Log(
                        "Target BLOCKED | object=" + go.name +
                        " | reason=NotCharacter"
                    );

                    return false;
                }

                // This value and targetIsEnemy only feed the log line, and the decision comes from
                // IsAllowedTarget.
                bool targetIsOpponentPlayer =
                    target.IsPlayer() &&
                    target.IsPVPEnabled();

                bool targetIsEnemy =
                    BaseAI.IsEnemy(
                        FriendlyMeleeAttack._activeAttacker,
                        target
                    );

                string reason;

                bool allowed =
                    FriendlyMeleeAttack.IsAllowedTarget(
                        FriendlyMeleeAttack._activeAttacker,
                        target,
                        FriendlyMeleeAttack._activeAttackerOriginalPvp,
                        out reason
                    );

                FriendlyMeleeAttack.Log(
                    "Target detected | target=" +
                    FriendlyMeleeAttack.GetCharacterName(target) +
                    " | player=" + target.IsPlayer() +
                    " | tamed=" + target.IsTamed() +
                    " | enemy=" + targetIsEnemy +
                    " | attackerPVP=" +
                    FriendlyMeleeAttack._activeAttackerOriginalPvp +
                    " | targetPVP=" + targetIsOpponentPlayer
                );

                if (!allowed)
                {
                    FriendlyMeleeAttack.Log(
                        "Target BLOCKED | target=" +
                        FriendlyMeleeAttack.GetCharacterName(target) +
                        " | reason=" + reason
                    );

                    return false;
                }

                FriendlyMeleeAttack.Log(
                    "Target ALLOWED | target=" +
                    FriendlyMeleeAttack.GetCharacterName(target) +
                    " | reason=" + reason
                );

                return true;
            }
        }

        [HarmonyPatch(typeof(Character), "Damage", new System.Type[] { typeof(HitData) })]
        private static class Character_Damage_Patch
        {
            // A second check at the moment damage is applied, limited to hits whose attacker is
            // the recorded one during an active friendly attack.
            private static void Prefix(Character __instance,HitData hit)
            {
                if (FriendlyMeleeAttack._activeAttack == null)
                    return;

                if (FriendlyMeleeAttack._activeAttacker == null)
                    return;

                if (hit == null)
                    return;

                Character attacker = hit.GetAttacker();

                if (attacker != FriendlyMeleeAttack._activeAttacker)
                    return;

                string reason;

                bool allowed =
                    FriendlyMeleeAttack.IsAllowedTarget(
                        attacker,
                        __instance,
                        FriendlyMeleeAttack._activeAttackerOriginalPvp,
                        out reason
                    );

                // A refused target keeps its HitData unchanged, so the rest of Damage handles it
                // as it would any other hit.
                if (!allowed)
                {
                    FriendlyMeleeAttack.Log(
                        "Damage safeguard BLOCKED | target=" +
                        FriendlyMeleeAttack.GetCharacterName(__instance) +
                        " | reason=" + reason
                    );

                    return;
                }

                // Set only for allowed targets, on the HitData that the rest of Damage then
                // processes.
                hit.m_ignorePVP = true;

                FriendlyMeleeAttack.Log(
                    "Hit prepared | target=" +
                    FriendlyMeleeAttack.GetCharacterName(__instance) +
                    " | statusEffectHash=" + hit.m_statusEffectHash +
                    " | damage=" + hit.GetTotalDamage() +
                    " | ignorePVP=" + hit.m_ignorePVP
                );
            }
        }

        private const bool EnableLogs = false;

        /// <summary>
        /// Compared with the raw m_dropPrefab.name without normalization, so an entry must match
        /// the prefab's object name exactly.
        /// </summary>
        private static readonly HashSet<string> FriendlyMeleeWeapons =
            new HashSet<string>
            {
                "SyringePlagueHeal_DO"
            };

        /// <summary>
        /// ThreadStatic gives each thread its own copy starting at null or false, and these fields
        /// have no initializers. Calls on other threads therefore never see this attack's state.
        /// </summary>
        [System.ThreadStatic]
        private static Attack _activeAttack;

        [System.ThreadStatic]
        private static Character _activeAttacker;

        [System.ThreadStatic]
        private static bool _activeAttackerOriginalPvp;

        /// <summary>
        /// Not thread-static, and it only gates the one-time initialization log.
        /// </summary>
        private static bool _initializationLogged;

        private static void Log(string message)
        {
            if (!EnableLogs)
                return;
        }

        /// <summary>
        /// Runs on the first DoMeleeAttack of any weapon and reports the registered weapon names
        /// once.
        /// </summary>
        private static void LogInitialization()
        {
            if (_initializationLogged)
                return;

            _initializationLogged = true;

            Log(
                "System initialized | registeredWeapons=" +
                FriendlyMeleeWeapons.Count
            );

            foreach (string weaponPrefab in FriendlyMeleeWeapons)
            {
                Log(
                    "Registered weapon | prefab=" +
                    weaponPrefab
                );
            }
        }

        private static bool IsFriendlyMeleeWeapon(ItemDrop.ItemData weapon)
        {
            if (weapon?.m_dropPrefab == null)
                return false;

            return FriendlyMeleeWeapons.Contains(
                weapon.m_dropPrefab.name
            );
        }

        /// <summary>
        /// True only for the same Attack instance recorded by the prefix, and only while an
        /// attacker is set.
        /// </summary>
        private static bool IsActiveAttack(Attack attack)
        {
            if (_activeAttack == null)
                return false;

            if (attack != _activeAttack)
                return false;

            return _activeAttacker != null;
        }

        /// <summary>
        /// The checks run in this order, and the first failure sets the reason: null attacker, null
        /// target, self, two players with both PvP flags on, then BaseAI.IsEnemy. Only a target
        /// that passes all of them is "Friendly". For example, an attacker with PvP off hitting a
        /// PvP-enabled player passes the player check and is then decided by IsEnemy.
        /// </summary>
        private static bool IsAllowedTarget(
            Character attacker,
            Character target,
            bool attackerOriginalPvp,
            out string reason
        )
        {
            if (attacker == null)
            {
                reason = "NoAttacker";
                return false;
            }

            if (target == null)
            {
                reason = "NoTarget";
                return false;
            }

            if (attacker == target)
            {
                reason = "Self";
                return false;
            }

            // Applies only when both sides are players, so a tamed creature goes straight to the
            // enemy test. The attacker's flag is the value captured at the start of the attack.
            if (attacker.IsPlayer() && target.IsPlayer())
            {
                bool targetPvp = target.IsPVPEnabled();

                if (attackerOriginalPvp && targetPvp)
                {
                    reason = "PvPOpponent";
                    return false;
                }
            }

            if (BaseAI.IsEnemy(attacker, target))
            {
                reason = "Enemy";
                return false;
            }

            reason = "Friendly";
            return true;
        }

        /// <summary>
        /// Prefers the hover name, falls back to the GameObject name, and returns "null" for no
        /// character.
        /// </summary>
        private static string GetCharacterName(Character character)
        {
            if (character == null)
                return "null";

            string hoverName = character.GetHoverName();

            if (!string.IsNullOrEmpty(hoverName))
                return hoverName;

            return character.name;
        }

        /// <summary>
        /// Stands in for IsPVPEnabled inside DoMeleeAttack. It reports true for the recorded
        /// attacker during its attack, and the real flag for any other character or when no attack
        /// is active.
        /// </summary>
        private static bool GetPvpForMeleeFilter(Character character)
        {
            if (
                _activeAttack != null &&
                _activeAttacker != null &&
                character == _activeAttacker
            )
            {
                Log(
                    "Vanilla friendly filter BYPASSED | " +
                    "attacker=" +
                    GetCharacterName(character)
                );

                return true;
            }

            return character.IsPVPEnabled();
        }
    }
}
