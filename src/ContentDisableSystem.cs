/*
 * Removes content that belongs to switched-off modules from the game's databases and from lists
 * built at runtime. RegisterGroups binds one config toggle per module and turns each into a
 * ContentGroup, which holds a predicate and the item and piece prefab names it covers. Harmony
 * postfixes on ObjectDB Awake and CopyOtherDB strip matching pieces from the piece tables and
 * matching recipes. The Trader and CharacterDrop postfixes filter the lists those methods return,
 * and a Container prefix filters shipwreck default loot before it is generated. A second,
 * conditional table hides names while a given BepInEx plugin is not loaded, and every check uses
 * whatever groups are registered at the moment a patch runs.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Artisan_Mastery;

internal static class ContentDisableSystem
{
    private const bool DebugLogging = false;
    /// <summary>
    /// BepInEx plugin GUID used as a key in ConditionalPieces; the pieces listed under it count as
    /// disabled whenever the chainloader has no plugin with this GUID.
    /// </summary>
    private const string MagicSupremacyGuid = "Solrirex.Magic_Supremacy";

    /// <summary>
    /// One switchable module: a predicate that is read on every lookup, plus ordinal sets of the
    /// item and piece prefab names it owns.
    /// </summary>
    private sealed class ContentGroup
    {
        internal readonly Func<bool> Enabled;
        internal readonly HashSet<string> Items;
        internal readonly HashSet<string> Pieces;

        internal ContentGroup(Func<bool>? enabled, IEnumerable<string>? items, IEnumerable<string>? pieces)
        {
            // A null predicate means the group is always enabled, so such a group never removes
            // anything.
            Enabled = enabled ?? (() => true);
            // Ordinal comparison means a prefab name must match exactly, including case; duplicate
            // names collapse into one entry.
            Items = new HashSet<string>(items ?? Array.Empty<string>(), StringComparer.Ordinal);
            Pieces = new HashSet<string>(pieces ?? Array.Empty<string>(), StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Keyed by group ID. Registering the same ID again replaces the earlier group instead of
    /// merging with it.
    /// </summary>
    private static readonly Dictionary<string, ContentGroup> Groups = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a plugin GUID to the item names that are disabled while that plugin is absent;
    /// IsItemDisabled consults it after the groups.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> ConditionalItems = new(StringComparer.Ordinal);

    /// <summary>
    /// Maps a plugin GUID to the piece names that are disabled while that plugin is absent;
    /// RegisterGroups fills the Magic Supremacy entry.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> ConditionalPieces = new(StringComparer.Ordinal);

    /// <summary>
    /// Throws on a null, empty or whitespace ID. The predicate is stored as a delegate rather than
    /// evaluated, so the result can change with config between checks.
    /// </summary>
    internal static void RegisterGroup(
        string groupId,
        Func<bool> enabled,
        IEnumerable<string>? items = null,
        IEnumerable<string>? pieces = null
    )
    {
        if (string.IsNullOrWhiteSpace(groupId))
        {
            throw new ArgumentException("Content group ID cannot be empty.", nameof(groupId));
        }

        Groups[groupId] = new ContentGroup(enabled, items, pieces);
    }

    /// <summary>
    /// The bind delegate is called as (section, key, default, description) and returns the
    /// ConfigEntry. Each lambda below captures its entry and reads Value at check time, not at
    /// registration. Removals are never undone by this class, which is why the descriptions ask for
    /// a restart.
    /// </summary>
    internal static void RegisterGroups(Func<
        string,
        string,
        Artisan_MasteryPlugin.Toggle,
        string,
        ConfigEntry<Artisan_MasteryPlugin.Toggle>
    > bind)
    {
        ConfigEntry<Artisan_MasteryPlugin.Toggle> shipsEnabled = bind(
            "Content Modules",
            "Ships",
            Artisan_MasteryPlugin.Toggle.On,
            "Enable or disable ship-related content, including ships, dedicated crafting stations, upgrades, equipment and supplies. Requires game restart."
        );
        ConfigEntry<Artisan_MasteryPlugin.Toggle> gearEnabled = bind(
            "Content Modules",
            "Gear",
            Artisan_MasteryPlugin.Toggle.On,
            "Enable or disable gear-related content, including armor, tools and dedicated crafting stations. Requires game restart."
        );
        ConfigEntry<Artisan_MasteryPlugin.Toggle> utilityEnabled = bind(
            "Content Modules",
            "Utility Pieces",
            Artisan_MasteryPlugin.Toggle.On,
            "Enable or disable utility build pieces. Requires game restart."
        );
        ConfigEntry<Artisan_MasteryPlugin.Toggle> decorEnabled = bind(
            "Content Modules",
            "Decor Pieces",
            Artisan_MasteryPlugin.Toggle.On,
            "Enable or disable decor build pieces. Requires game restart."
        );
        ConfigEntry<Artisan_MasteryPlugin.Toggle> workshopEnabled = bind(
            "Content Modules",
            "Artisan Workshop",
            Artisan_MasteryPlugin.Toggle.On,
            "Enable or disable the Artisan Workshop crafting station. Requires game restart."
        );
        ConfigEntry<Artisan_MasteryPlugin.Toggle> craftingMaterialsEnabled = bind(
            "Content Modules",
            "Crafting Materials",
            Artisan_MasteryPlugin.Toggle.On,
            "Enable or disable crafting materials. Requires game restart."
        );

        // Example: with Ships set to Off, the recipe producing "ShipRope_DO" is dropped, and
        // "NavalWorkbench_DO" leaves every piece table that is found.
        RegisterGroup(
            "Ships",
            () => shipsEnabled.Value == Artisan_MasteryPlugin.Toggle.On,
            ShipItems,
            ShipPieces
        );
        RegisterGroup(
            "Gear",
            () => gearEnabled.Value == Artisan_MasteryPlugin.Toggle.On,
            GearItems,
            GearPieces
        );
        RegisterGroup(
            "Utility Pieces",
            () => utilityEnabled.Value == Artisan_MasteryPlugin.Toggle.On,
            pieces: UtilityPieces
        );
        RegisterGroup(
            "Decor Pieces",
            () => decorEnabled.Value == Artisan_MasteryPlugin.Toggle.On,
            pieces: DecorPieces
        );
        // The workshop group carries only a piece and the materials group only items, so each
        // touches just one of the two lookups.
        RegisterGroup(
            "Artisan Workshop",
            () => workshopEnabled.Value == Artisan_MasteryPlugin.Toggle.On,
            pieces: new[] { "ArtisanWorkshop_DO" }
        );
        RegisterGroup(
            "Crafting Materials",
            () => craftingMaterialsEnabled.Value == Artisan_MasteryPlugin.Toggle.On,
            items: new[] { "WoodResined_DO", "WoodTarred_DO" }
        );

        // All of these names are also in DecorPieces, so a spirit holder or tiki totem is hidden
        // if either Decor Pieces is Off or the Magic Supremacy plugin is not loaded.
        ConditionalPieces[MagicSupremacyGuid] = new HashSet<string>(
            MagicSupremacyPieces,
            StringComparer.Ordinal
        );
    }

    /// <summary>
    /// Declared after RegisterGroups, but static field initializers run before any static method of
    /// the class, so RegisterGroups always sees filled sets.
    /// </summary>
    private static readonly HashSet<string> ShipPieces = new(StringComparer.Ordinal)
    {
        "NavalWorkbench_DO",
        "ShipGalleon_DO",
    };

    private static readonly HashSet<string> ShipItems = new(StringComparer.Ordinal)
    {
        "ShipRope_DO",
        "ShipParrot_DO",
        "ShipHelm_DO",
        "ShipRepairKitSmall_DO",
        "ShipRepairKitMedium_DO",
        "ShipRepairKitLarge_DO",
        "ToolSignalBoarding_DO",
        "DraughtShipHull_DO",
        "DraughtShipSail_DO",
        "DraughtShipCannon_DO",
        "DraughtShipNest_DO",
        "DraughtShipLantern_DO",
        "DraughtShipBrazier_DO",
        "DraughtShipBell_DO",
        "DraughtShipBarrel_DO",
        "DraughtShipAnvil_DO",
        "DraughtShipCartography_DO",
        "DraughtShipAnchor_DO",
        "DraughtShipSeating_DO",
        "DraughtShipQuarters_DO",
        "DraughtShipBoarding_DO",
        "DraughtShipMist_DO",
        "DraughtShipRepair_DO",
        "UpgradeShipGalleonHull_DO",
        "UpgradeShipGalleonSail_DO",
        "UpgradeShipGalleonCannon_DO",
        "UpgradeShipGalleonNest_DO",
        "UpgradeShipGalleonLantern_DO",
        "UpgradeShipGalleonBrazier_DO",
        "UpgradeShipGalleonBell_DO",
        "UpgradeShipGalleonBarrel_DO",
        "UpgradeShipGalleonAnvil_DO",
        "UpgradeShipGalleonCartography_DO",
        "UpgradeShipGalleonAnchor_DO",
        "UpgradeShipGalleonSeating_DO",
        "UpgradeShipGalleonQuarters_DO",
        "UpgradeShipGalleonBoarding_DO",
        "UpgradeShipGalleonMist_DO",
        "UpgradeShipGalleonRepair_DO",
        "CannonballStone_DO",
        "CannonballIron_DO",
        "CannonballBlackmetal_DO",
        "CannonballGrausten_DO",
        "CannonballBomb_DO",
    };

    private static readonly HashSet<string> GearPieces = new(StringComparer.Ordinal)
    {
        "DoctorDesk_DO",
    };

    private static readonly HashSet<string> GearItems = new(StringComparer.Ordinal)
    {
        "ArmorMinerChest_DO",
        "ArmorMinerLegs_DO",
        "ArmorMinerHelmet_DO",
        "ArmorMinerCape_DO",
        "ArmorMinerBelt_DO",
        "PickaxeDualMinerBronze_DO",
        "PickaxeDualMinerIron_DO",
        "PickaxeDualMinerBlackmetal_DO",
        "PickaxeDualMinerFlametal_DO",
        "BombMinerDynamite_DO",
        "ArmorPlagueChest_DO",
        "ArmorPlagueLegs_DO",
        "ArmorPlagueHelmet_DO",
        "ArmorPlagueCape_DO",
        "ArmorPlagueBelt_DO",
        "SyringePlagueHeal_DO",
        "BombPlague_DO",
        "ArmorSailorChest_DO",
        "ArmorSailorLegs_DO",
        "ArmorSailorHelmet_DO",
        "ArmorSailorCape_DO",
        "ArmorSailorBelt_DO",
        "ArmorSailorTrinket_DO",
    };

    private static readonly HashSet<string> UtilityPieces = new(StringComparer.Ordinal)
    {
        "CraneCargo_DO",
        "CartCargo_DO",
    };

    private static readonly HashSet<string> DecorPieces = new(StringComparer.Ordinal)
    {
        "PieceThroneToilet_DO",
        "PieceHookah_DO",
        "PieceBedPersian_DO",
        "PieceDrumTaiko_DO",
        "PieceScreenFolding_DO",
        "PieceShowcaseHunterSmallV1_DO",
        "PieceShowcaseHunterSmallV2_DO",
        "PieceShowcaseHunterMediumV1_DO",
        "PieceShowcaseHunterLargeV1_DO",
        "PieceShowcaseHunterLargeV2_DO",
        "PieceShowcaseHunterGiantV1_DO",
        "PieceShowcaseHunterGiantV2_DO",
        "PieceArmorStandWood_DO",
        "PieceArmorStandCorewood_DO",
        "PieceArmorStandCopper_DO",
        "PieceArmorStandTar_DO",
        "PieceArmorStandMarble_DO",
        "PieceItemStandWood_DO",
        "PieceItemStandCorewood_DO",
        "PieceItemStandCopper_DO",
        "PieceItemStandTar_DO",
        "PieceItemStandMarble_DO",
        "PieceCarpetPersianFloorV1_DO",
        "PieceCarpetPersianFloorV2_DO",
        "PieceCarpetPersianFloorV3_DO",
        "PieceCarpetPersianFloorV4_DO",
        "PieceCarpetPersianWallV1_DO",
        "PieceCarpetPersianWallV2_DO",
        "PieceCarpetPersianWallV3_DO",
        "PieceCarpetPersianWallV4_DO",
        "PieceCarpetFly_DO",
        "PieceBookcaseArcaneLargeV1_DO",
        "PieceBookcaseArcaneLargeV2_DO",
        "PieceBookcaseArcaneMediumV1_DO",
        "PieceBookcaseArcaneMediumV2_DO",
        "PieceBookcaseArcaneMediumA1_DO",
        "PieceBookcaseArcaneMediumA2_DO",
        "PieceBookcaseArcaneSmallV1_DO",
        "PieceBookcaseArcaneSmallV2_DO",
        "PieceBookcaseArcaneLargeD1_DO",
        "PieceBookcaseArcaneLargeD2_DO",
        "PieceBookcaseArcaneMediumD1_DO",
        "PieceBookcaseArcaneMediumD2_DO",
        "PieceBookcaseArcaneSmallD1_DO",
        "PieceBookcaseArcaneSmallD2_DO",
        "PieceBookcaseArcaneCornerV1_DO",
        "PieceBookcaseArcaneCornerV2_DO",
        "PieceBookcaseArcaneCornerV3_DO",
        "PieceBookcaseArcaneCornerV4_DO",
        "PieceBookcaseArcaneCornerA1_DO",
        "PieceBookcaseArcaneCornerA2_DO",
        "PieceBookcaseArcaneLadderV1_DO",
        "PieceChestVoid_DO",
        "PieceHolderSpiritTotem_DO",
        "PieceHolderSpiritMushroom_DO",
        "PieceHolderSpiritDeath_DO",
        "PieceHolderSpiritFrost_DO",
        "PieceHolderSpiritFire_DO",
        "PieceHolderSpiritStone_DO",
        "PieceHolderSpiritWind_DO",
        "PieceHolderSpiritLight_DO",
        "PieceHolderSpiritStorm_DO",
        "PieceHolderSpiritBlood_DO",
        "PieceTileArcaneFloorV1_DO",
        "PieceTileArcaneFloorV2_DO",
        "PieceTileArcaneFloorV3_DO",
        "PieceTileArcaneFloorV4_DO",
        "PieceTileArcaneFloorV5_DO",
        "PieceTileArcaneWallV1_DO",
        "PieceTileArcaneWallV2_DO",
        "PieceTileArcaneWallV3_DO",
        "PieceTileArcaneWallV4_DO",
        "PieceTileArcaneWallV5_DO",
        "PieceTileArcaneWallA1_DO",
        "PieceTileArcaneWallA2_DO",
        "PieceTileArcaneWallA3_DO",
        "PieceTileArcaneWallA4_DO",
        "PieceTileArcaneWallA5_DO",
        "PieceTotemTikiWise_DO",
        "PieceTotemTikiMocking_DO",
        "PieceTotemTikiFierce_DO",
    };

    /// <summary>
    /// Each of these 13 names also appears in DecorPieces; this set only adds the plugin-presence
    /// condition on top.
    /// </summary>
    private static readonly HashSet<string> MagicSupremacyPieces = new(StringComparer.Ordinal)
    {
        "PieceHolderSpiritTotem_DO",
        "PieceHolderSpiritMushroom_DO",
        "PieceHolderSpiritDeath_DO",
        "PieceHolderSpiritFrost_DO",
        "PieceHolderSpiritFire_DO",
        "PieceHolderSpiritStone_DO",
        "PieceHolderSpiritWind_DO",
        "PieceHolderSpiritLight_DO",
        "PieceHolderSpiritStorm_DO",
        "PieceHolderSpiritBlood_DO",
        "PieceTotemTikiWise_DO",
        "PieceTotemTikiMocking_DO",
        "PieceTotemTikiFierce_DO",
    };

    /// <summary>
    /// Returns false for a null or empty name, so unnamed entries are kept. Otherwise it returns
    /// true if any disabled group lists the name, and falls back to the conditional item rules.
    /// Predicates run once per group per lookup, so one RemoveAll over n recipes can call them up
    /// to n times per group.
    /// </summary>
    private static bool IsItemDisabled(string? prefabName)
    {
        if (string.IsNullOrEmpty(prefabName))
        {
            return false;
        }

        foreach (ContentGroup group in Groups.Values)
        {
            if (!group.Enabled() && group.Items.Contains(prefabName!))
            {
                return true;
            }
        }

        return IsConditionallyDisabled(prefabName!, ConditionalItems);
    }

    /// <summary>
    /// Mirrors IsItemDisabled but checks the groups' Pieces sets and the conditional piece rules.
    /// </summary>
    private static bool IsPieceDisabled(string? prefabName)
    {
        if (string.IsNullOrEmpty(prefabName))
        {
            return false;
        }

        foreach (ContentGroup group in Groups.Values)
        {
            if (!group.Enabled() && group.Pieces.Contains(prefabName!))
            {
                return true;
            }
        }

        return IsConditionallyDisabled(prefabName!, ConditionalPieces);
    }

    /// <summary>
    /// A name is disabled when it is listed under a GUID that is missing from
    /// Chainloader.PluginInfos. Example: "PieceChestVoid_DO" is in no conditional set, so this
    /// returns false for it regardless of which plugins are loaded.
    /// </summary>
    private static bool IsConditionallyDisabled(
        string prefabName,
        Dictionary<string, HashSet<string>> rules
    )
    {
        foreach (KeyValuePair<string, HashSet<string>> group in rules)
        {
            if (
                group.Value.Contains(prefabName)
                && !BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(group.Key)
            )
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Shared by the Awake and CopyOtherDB postfixes. A second pass over lists that are already
    /// filtered removes nothing.
    /// </summary>
    private static void ApplyObjectDBRestrictions(ObjectDB db)
    {
        if (db == null)
        {
            return;
        }

        ApplyPieceRestrictions(db);
        ApplyRecipeRestrictions(db);
    }

    /// <summary>
    /// Piece tables are reached through the build tools in m_items (their m_buildPieces). The
    /// HashSet filters a table shared by several tools only once.
    /// </summary>
    private static void ApplyPieceRestrictions(ObjectDB db)
    {
        HashSet<PieceTable> pieceTables = new();

        foreach (GameObject prefab in db.m_items)
        {
            if (prefab == null)
            {
                continue;
            }

            ItemDrop item = prefab.GetComponent<ItemDrop>();
            if (item == null || item.m_itemData?.m_shared == null)
            {
                continue;
            }

            PieceTable pieceTable = item.m_itemData.m_shared.m_buildPieces;
            if (pieceTable != null)
            {
                _ = pieceTables.Add(pieceTable);
            }
        }

        int removed = 0;
        foreach (PieceTable pieceTable in pieceTables)
        {
            // The null check keeps null entries in place; only named prefabs that test as disabled
            // are removed.
            removed += pieceTable.m_pieces.RemoveAll(prefab =>
                prefab != null && IsPieceDisabled(Utils.GetPrefabName(prefab))
            );
        }

        Log($"Removed {removed} disabled piece entries");
    }

    /// <summary>
    /// Only recipes whose output item is disabled are removed; a recipe that uses a disabled item
    /// as an ingredient stays.
    /// </summary>
    private static void ApplyRecipeRestrictions(ObjectDB db)
    {
        int removed = db.m_recipes.RemoveAll(recipe =>
            recipe != null && recipe.m_item != null && IsItemDisabled(Utils.GetPrefabName(recipe.m_item.gameObject))
        );

        Log($"Removed {removed} disabled recipes");
    }

    /// <summary>
    /// RemoveAll edits the list object itself, so any other holder of the same reference sees the
    /// removal too.
    /// </summary>
    private static void FilterTraderItems(List<Trader.TradeItem> items)
    {
        if (items == null)
        {
            return;
        }

        _ = items.RemoveAll(entry =>
            entry != null && entry.m_prefab != null && IsItemDisabled(Utils.GetPrefabName(entry.m_prefab.gameObject))
        );
    }

    /// <summary>
    /// Each entry is a prefab with a count. A disabled prefab loses its whole entry, whatever the
    /// count.
    /// </summary>
    private static void FilterCharacterDrops(
        List<KeyValuePair<GameObject, int>> drops
    )
    {
        if (drops == null)
        {
            return;
        }

        _ = drops.RemoveAll(entry => entry.Key != null && IsItemDisabled(Utils.GetPrefabName(entry.Key)));
    }

    /// <summary>
    /// Priority.Last puts this prefix after other prefixes on AddDefaultItems, yet still ahead of
    /// the original method that rolls loot from m_defaultItems.
    /// </summary>
    [HarmonyPatch(typeof(Container), "AddDefaultItems")]
    private static class ShipwreckContainerAddDefaultItemsPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Container __instance)
        {
            FilterShipwreckLoot(__instance);
        }
    }

    /// <summary>
    /// Filters drop entries from the container's default loot table, but only for containers whose
    /// owning object is listed in WaterContainerConfig.TargetPrefabs.
    /// </summary>
    private static void FilterShipwreckLoot(Container container)
    {
        // Runs only for the owner of the container's network object, which generates the loot,
        // whether that is the server or a player's machine.
        if (container == null)
        {
            return;
        }

        // An explicit m_rootObjectOverride wins; otherwise the nearest ZNetView up the hierarchy
        // is taken as the owning object.
        ZNetView owner = container.m_rootObjectOverride != null
            ? container.m_rootObjectOverride
            : container.GetComponentInParent<ZNetView>();

        if (owner == null || !owner.IsValid() || !owner.IsOwner())
        {
            return;
        }

        // The owning object's prefab name decides the filter; containers outside TargetPrefabs
        // keep their full loot table.
        string prefabName = Utils.GetPrefabName(owner.gameObject.name);
        if (!WaterContainerConfig.TargetPrefabs.Contains(prefabName))
        {
            return;
        }

        DropTable drops = container.m_defaultItems;
        if (drops?.m_drops == null)
        {
            return;
        }

        // Changes m_defaultItems of this container, so the roll that follows can no longer pick
        // the removed entries.
        int removedCount = drops.m_drops.RemoveAll(drop =>
            drop.m_item != null && IsItemDisabled(Utils.GetPrefabName(drop.m_item))
        );

        if (removedCount > 0)
        {
            Log($"Filtered {removedCount} disabled shipwreck loot entries from {prefabName}");
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private static class ObjectDBAwakePatch
    {
        /// <summary>
        /// HarmonyAfter orders this postfix after those helpers' postfixes on the same method, so
        /// anything they put into the database is already there when filtering runs.
        /// </summary>
        [HarmonyAfter("org.bepinex.helpers.PieceManager", "org.bepinex.helpers.ItemManager")]
        [HarmonyPostfix]
        private static void Postfix(ObjectDB __instance)
        {
            ApplyObjectDBRestrictions(__instance);
        }
    }

    /// <summary>
    /// Runs the same filtering after CopyOtherDB, so entries that the copy brings into this
    /// database are handled as well.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    private static class ObjectDBCopyOtherDBPatch
    {
        [HarmonyAfter("org.bepinex.helpers.PieceManager", "org.bepinex.helpers.ItemManager")]
        [HarmonyPostfix]
        private static void Postfix(ObjectDB __instance)
        {
            ApplyObjectDBRestrictions(__instance);
        }
    }

    /// <summary>
    /// Filters the list that GetAvailableItems returns, so disabled items are not offered by
    /// traders.
    /// </summary>
    [HarmonyPatch(typeof(Trader), "GetAvailableItems")]
    private static class TraderGetAvailableItemsPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ref List<Trader.TradeItem> __result)
        {
            FilterTraderItems(__result);
        }
    }

    /// <summary>
    /// Filters the generated drop list, so disabled items do not drop from characters.
    /// </summary>
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    private static class CharacterDropGenerateDropListPatch
    {
        [HarmonyPostfix]
        private static void Postfix(
            ref List<KeyValuePair<GameObject, int>> __result
        )
        {
            FilterCharacterDrops(__result);
        }
    }

    /// <summary>
    /// Has an empty body, so every Log call in this class produces no output.
    /// </summary>
    private static void Log(string message)
    {
    }
}
