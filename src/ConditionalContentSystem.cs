/*
 * Removes build pieces and item recipes tied to an optional mod from the game's object database
 * when that mod is not loaded. Harmony postfixes on ObjectDB.Awake and ObjectDB.CopyOtherDB both
 * call Apply. Apply first strips pieces from every build table reachable through item prefabs,
 * then strips recipes when any conditional items are listed. Each dependency is checked by its
 * plugin GUID against BepInEx's loaded plugins, and entries for a loaded dependency are left in
 * place.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

internal static class ConditionalContentSystem
{
    private const bool DebugLogging = false;
    private const string MagicSupremacyGuid = "Solrirex.Magic_Supremacy";

    /// <summary>
    /// Keyed by dependency plugin GUID. Each set holds prefab names, compared ordinally, that are
    /// removed from every build table when that GUID is not loaded.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> ConditionalPieces =
        new Dictionary<string, HashSet<string>>
        {
            [MagicSupremacyGuid] = new HashSet<string>(StringComparer.Ordinal)
            {
                "PieceHolderSpiritTotem_DO",
                "PieceHolderSpiritMushroom_DO",
                "PieceHolderSpiritDeath_DO",
                "PieceHolderSpiritFrost_DO",
                "PieceHolderSpiritFire_DO",
                "PieceHolderSpiritStone_DO",
                "PieceHolderSpiritLight_DO",
                "PieceHolderSpiritWind_DO",
                "PieceHolderSpiritStorm_DO",
                "PieceHolderSpiritBlood_DO",
                "PieceTotemTikiWise_DO",
                "PieceTotemTikiMocking_DO",
                "PieceTotemTikiFierce_DO"
            }
        };

    /// <summary>
    /// Same shape as ConditionalPieces, but matched against the prefab name of a recipe's output
    /// item. While it is empty, Apply skips the recipe pass entirely.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> ConditionalItems =
        new Dictionary<string, HashSet<string>>
        {
        };

    private static void Apply(ObjectDB objectDB)
    {
        if (objectDB == null) return;

        ApplyPieceRestrictions(objectDB);

        if (ConditionalItems.Count > 0)
            ApplyItemRestrictions(objectDB);
    }

    private static void ApplyPieceRestrictions(ObjectDB objectDB)
    {
        if (ConditionalPieces.Count == 0) return;

        foreach (KeyValuePair<string, HashSet<string>> pair in ConditionalPieces)
        {
            string dependencyModGuid = pair.Key;

            // A loaded dependency keeps all its entries, so removal happens only for missing
            // GUIDs.
            if (IsModInstalled(dependencyModGuid))
            {
                Log($"Dependency found: {dependencyModGuid}. Conditional pieces remain available.");
                continue;
            }

            HashSet<string> blockedPieces = pair.Value;
            if (blockedPieces.Count == 0) continue;

            int removed = 0;
            // Counts from each table are summed. Null piece entries are never removed because the
            // predicate returns false for them.
            foreach (PieceTable table in GetPieceTables(objectDB))
                removed += table.m_pieces.RemoveAll(piecePrefab =>
                    piecePrefab != null && blockedPieces.Contains(Utils.GetPrefabName(piecePrefab)));

            Log($"Dependency not found: {dependencyModGuid}. Removed {removed} conditional piece entries from build tables.");
        }
    }

    private static IEnumerable<PieceTable> GetPieceTables(ObjectDB objectDB)
    {
        // A set, so a table shared by several tools is visited once and its removals are not
        // counted twice.
        HashSet<PieceTable> tables = new HashSet<PieceTable>();

        foreach (GameObject itemPrefab in objectDB.m_items)
        {
            if (itemPrefab == null) continue;

            ItemDrop itemDrop = itemPrefab.GetComponent<ItemDrop>();
            if (itemDrop == null) continue;

            // Items that are not build tools leave this null and are skipped.
            PieceTable buildPieces = itemDrop.m_itemData.m_shared.m_buildPieces;
            if (buildPieces != null)
                tables.Add(buildPieces);
        }

        return tables;
    }

    private static void ApplyItemRestrictions(ObjectDB objectDB)
    {
        foreach (KeyValuePair<string, HashSet<string>> pair in ConditionalItems)
        {
            string dependencyModGuid = pair.Key;

            if (IsModInstalled(dependencyModGuid))
            {
                Log($"Dependency found: {dependencyModGuid}. Conditional item recipes remain available.");
                continue;
            }

            HashSet<string> blockedItems = pair.Value;
            if (blockedItems.Count == 0) continue;

            // Matches on the recipe's output item prefab name. Recipes with no output item are
            // kept.
            int removed = objectDB.m_recipes.RemoveAll(recipe =>
            {
                if (recipe == null || recipe.m_item == null) return false;
                string itemPrefabName = Utils.GetPrefabName(recipe.m_item.gameObject);
                return blockedItems.Contains(itemPrefabName);
            });

            Log($"Dependency not found: {dependencyModGuid}. Removed {removed} conditional item recipes.");
        }
    }

    private static bool IsModInstalled(string modGuid)
    {
        // True only when the chainloader registered a plugin under exactly this GUID.
        return Chainloader.PluginInfos.ContainsKey(modGuid);
    }

    private static void Log(string message)
    {
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private static class ObjectDBAwakePatch
    {
        /// <summary>
        /// Orders this postfix after those helpers' postfixes on the same method, so pieces and
        /// items they add are already present to be filtered.
        /// </summary>
        [HarmonyAfter("org.bepinex.helpers.PieceManager", "org.bepinex.helpers.ItemManager")]
        [HarmonyPostfix]
        private static void Postfix(ObjectDB __instance)
        {
            Apply(__instance);
        }
    }

    /// <summary>
    /// Runs Apply again after CopyOtherDB, so tables and recipes filled by the copy are filtered
    /// too.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    private static class ObjectDBCopyOtherDBPatch
    {
        [HarmonyAfter("org.bepinex.helpers.PieceManager", "org.bepinex.helpers.ItemManager")]
        [HarmonyPostfix]
        private static void Postfix(ObjectDB __instance)
        {
            Apply(__instance);
        }
    }
}
