/*
 * On each ObjectDB Awake, a Harmony postfix adds a fixed list of status effects to the database's
 * status effect list. It first records the stable hashes of the names already in that list. For
 * each listed name that is missing, it looks in the ObjectDB itself, then in an asset bundle
 * registered through ItemManager, then among all loaded StatusEffect objects, and appends the
 * first match. A name found nowhere is skipped with a warning, so one missing asset does not stop
 * the others from being registered.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Artisan_Mastery
{
    [HarmonyPatch]
    public static class StatusEffectRegister
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("StatusEffectRegister");

        private const bool EnableLogs = false;

        /// <summary>
        /// Each name is looked up by its stable hash in the ObjectDB, by name in the bundle, and by
        /// case-insensitive name among loaded objects.
        /// </summary>
        private static readonly List<string> SE_NAMES = new List<string>
        {
            "SE_ShipAleBarrel_DO",
            "SE_PlagueHeal_DO",
            "SE_Condition_MinerArmor_Pickaxe_DO",
            "SE_Condition_SailorArmor_Near_Ship_DO",
            "SE_Condition_PlagueArmor_HP_Low_DO"
        };

        private const string ASSET_BUNDLE_NAME = "artisan_mastery";

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        public static void ObjectDB_Awake_Postfix(ObjectDB __instance)
        {
            if (__instance == null) return;

            // collect hashes of status effects already in ObjectDB
            var existingHashes = new HashSet<int>();
            // A null list leaves the hash set empty, so every listed name goes on to the lookup
            // steps.
            if (__instance.m_StatusEffects != null)
            {
                for (int i = 0; i < __instance.m_StatusEffects.Count; i++)
                {
                    var se = __instance.m_StatusEffects[i];
                    if (se) existingHashes.Add(se.name.GetStableHashCode());
                }
            }

            AssetBundle bundle = null;
            try
            {
                // If this throws, bundle stays null, which only turns off step B; steps A and C
                // still run.
                bundle = ItemManager.PrefabManager.RegisterAssetBundle(ASSET_BUNDLE_NAME, "assets");
            }
            catch (Exception ex)
            {
                LogWarning($"[SERegister] Failed to register/get bundle '{ASSET_BUNDLE_NAME}': {ex}");
            }

            int added = 0, skipped = 0;

            // register
            for (int i = 0; i < SE_NAMES.Count; i++)
            {
                var seName = SE_NAMES[i];
                int hash = seName.GetStableHashCode();

                // An effect whose name hash is already present counts as skipped and is not added
                // a second time.
                if (existingHashes.Contains(hash)) { skipped++; continue; }

                StatusEffect seRef = null;

                // A) get from ObjectDB by hash
                try { seRef = __instance.GetStatusEffect(hash); } catch (Exception) { }

                // B) from bundle
                if (!seRef && bundle != null)
                {
                    try { seRef = bundle.LoadAsset<StatusEffect>(seName); }
                    catch (Exception ex) { LogWarning($"[SERegister] Load '{seName}' from bundle '{ASSET_BUNDLE_NAME}' failed: {ex}"); }
                }

                // C) from Resources
                if (!seRef)
                {
                    try
                    {
                        var all = Resources.FindObjectsOfTypeAll<StatusEffect>();
                        for (int j = 0; j < all.Length; j++)
                        {
                            var cand = all[j];
                            // The first loaded object whose name matches ignoring case wins; for
                            // example, an object named "se_plagueheal_do" would satisfy
                            // "SE_PlagueHeal_DO".
                            if (cand && string.Equals(cand.name, seName, StringComparison.OrdinalIgnoreCase))
                            {
                                seRef = cand; break;
                            }
                        }
                    }
                    catch (Exception ex) { LogWarning($"[SERegister] Resources scan failed for '{seName}': {ex}"); }
                }

                if (!seRef) { LogWarning($"[SERegister] Not found: '{seName}' (ObjectDB + bundle + resources)."); continue; }

                __instance.m_StatusEffects.Add(seRef);
                // Recording the hash means a name listed twice in SE_NAMES is skipped on its
                // second occurrence instead of being added again.
                existingHashes.Add(hash);
                added++;
                LogInfo($"[SERegister] Registered SE '{seName}' into ObjectDB.");
            }

            LogInfo($"[SERegister] Done. Added={added}, Skipped={skipped}, TotalInDB={(__instance.m_StatusEffects?.Count ?? 0)}.");
        }

        // ---- logging ----
        private static void LogInfo(string message)
        {
        }

        private static void LogWarning(string message)
        {
        }
    }
}
