/*
 * Appends an extra tooltip block for the staffs and bows listed in the Defs table, matched by item
 * prefab name. A Harmony postfix on ItemDrop.ItemData.GetTooltip resolves that name and collects
 * the matching defs. It reads the local player's level in the item's skill, then renders the
 * Main-slot defs and then the Secondary-slot defs into one StringBuilder, which is appended to the
 * vanilla text in a single step. An entry renders as localized text, as colored parts joined on
 * one line, or as a leveled ObjectDB status effect's name and tooltip. Exceptions are caught and
 * logged.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Text;

namespace Artisan_Mastery
{
    /*
     * Extra Tooltip
     * ------------------------
     * Responsibilities:
     * - Add dynamic tooltip blocks for Do-series custom staffs
     * - Compose tooltip sections for linked SE_*_DO StatusEffects
     * - Build the entire custom tooltip as one atomic block
     * - Append that custom tooltip once in the final stage
     *
     * Design notes:
     * - Primary secondary StatusEffects can be linked by direct StatusEffect reference
     * - Extra or custom tooltip parts can be composed from multiple tooltip entries
     * - Supported tooltip entry types:
     *   - direct localized lines
     *   - inline multi-part lines
     *   - full vanilla status-effect tooltips
     * - Each def describes one weapon and which attack slot it belongs to
     * - Main line must only appear in Primary section
     * - Secondary line must only appear in Secondary section
     * - Secondary tutorial content must not appear in Primary section
     * - Duplicate tooltips for Primary + Secondary status effect pairs must not occur
     */

    public static class ExtraTooltip
    {
        /// <summary>
        /// The explicit type list selects the GetTooltip overload by signature, and Harmony binds
        /// the postfix parameters to its arguments by name.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[]
        {
            typeof(ItemDrop.ItemData),
            typeof(int),
            typeof(bool),
            typeof(float),
            typeof(int),
            typeof(bool)
        })]
        private static class ItemData_GetTooltip_ExtraTooltipPatch
        {
            // Runs after vanilla GetTooltip has filled __result, so the extra block is always
            // placed below the vanilla text. qualityLevel is passed down so status-effect tooltips
            // are leveled for the quality being shown.
            private static void Postfix(ItemDrop.ItemData item,int qualityLevel,bool crafting,float worldLevel,int stackOverride,bool appending,ref string __result)
            {
                try
                {
                    // Items without shared data have no skill type to read, so they keep the plain
                    // tooltip.
                    if (item == null || item.m_shared == null)
                        return;

                    // An empty name means neither the drop prefab nor the ObjectDB fallback
                    // resolved, so nothing in Defs can match.
                    string itemPrefabName = GetItemPrefabName(item);

                    if (string.IsNullOrEmpty(itemPrefabName))
                        return;

                    // Matching defs keep their table order, and that order becomes the order of
                    // blocks inside each slot section.
                    List<TooltipLinkDef> itemDefs = GetDefsForItem(itemPrefabName);

                    if (itemDefs.Count == 0)
                        return;

                    // Stays 0 when there is no local player, so status effects are then leveled
                    // with skill 0.
                    float skillLevel = 0f;

                    if (Player.m_localPlayer != null)
                        skillLevel = Player.m_localPlayer.GetSkillLevel(item.m_shared.m_skillType);

                    StringBuilder tooltipAddonSb = new StringBuilder();

                    // Main is rendered before Secondary, so the main section is always on top.
                    // Each call writes its header only if at least one of its defs produces text.
                    AppendEntriesForSlot(tooltipAddonSb,itemDefs,TooltipAttackSlot.Main,qualityLevel,skillLevel);
                    AppendEntriesForSlot(tooltipAddonSb,itemDefs,TooltipAttackSlot.Secondary,qualityLevel,skillLevel);

                    // The builder is empty when every def produced nothing, for example when all
                    // linked status effects are missing from ObjectDB. The vanilla tooltip is then
                    // left untouched instead of gaining a trailing gap.
                    if (tooltipAddonSb.Length <= 0)
                    {
                        DLog("Tooltip skipped for " + itemPrefabName + ": no valid extra tooltip was generated.");
                        return;
                    }

                    // The blank line separates the block from the vanilla text. TrimEnd drops
                    // trailing whitespace or newlines left by the last entry, such as the end of a
                    // status-effect tooltip string.
                    __result = __result + "\n\n" + tooltipAddonSb.ToString().TrimEnd();

                    DLog("Extra tooltip added for " + itemPrefabName + ".");
                }
                catch (Exception ex)
                {
                    // An exception thrown before the append leaves __result as the vanilla text,
                    // and catching it keeps this addon from breaking tooltip display.
                    DLog("ERROR while adding extra tooltip: " + ex);
                }
            }
        }

        private static class DevLog
        {
            public const bool Enabled = false;
        }

        /// <summary>
        /// Selects the section a def is drawn in: the main-attack header for Main and the
        /// secondary-attack header for Secondary.
        /// </summary>
        public enum TooltipAttackSlot
        {
            Main,
            Secondary
        }

        /// <summary>
        /// One block of tooltip content for one item prefab and one attack slot. Several defs may
        /// share an item and slot, and they are then separated by a blank line.
        /// </summary>
        private class TooltipLinkDef
        {
            public readonly string ItemPrefabName;
            public readonly TooltipAttackSlot AttackSlot;
            public readonly List<TooltipEntry> Entries;

            /// <summary>
            /// Shorthand for a block that is just one status-effect tooltip, stored as a single
            /// TooltipSELine entry.
            /// </summary>
            public TooltipLinkDef(string itemPrefabName,TooltipAttackSlot attackSlot,string statusEffectPrefabName)
            {
                ItemPrefabName = itemPrefabName;
                AttackSlot = attackSlot;

                Entries = new List<TooltipEntry>
                {
                    new TooltipSELine(statusEffectPrefabName)
                };
            }

            /// <summary>
            /// Entries render in the given order, each on its own line. An empty array gives a def
            /// that BuildDefTooltip turns into an empty string.
            /// </summary>
            public TooltipLinkDef(string itemPrefabName,TooltipAttackSlot attackSlot,params TooltipEntry[] entries)
            {
                ItemPrefabName = itemPrefabName;
                AttackSlot = attackSlot;
                Entries = new List<TooltipEntry>(entries);
            }
        }

        /// <summary>
        /// Each entry renders to a string for the given item, quality and skill level. A null or
        /// empty result tells BuildDefTooltip to drop the entry without adding a line break.
        /// </summary>
        private abstract class TooltipEntry
        {
            public abstract string Build(string itemPrefabName,int qualityLevel,float skillLevel);
        }

        private class TooltipSELine : TooltipEntry
        {
            private readonly string StatusEffectPrefabName;

            public TooltipSELine(string statusEffectPrefabName)
            {
                StatusEffectPrefabName = statusEffectPrefabName;
            }

            /// <summary>
            /// Looks the status effect up on every build, so it reflects what ObjectDB holds when
            /// the tooltip is shown. A missing effect or an empty tooltip returns "", and the entry
            /// is omitted.
            /// </summary>
            public override string Build(string itemPrefabName,int qualityLevel,float skillLevel)
            {
                StatusEffect statusEffect = FindStatusEffect(StatusEffectPrefabName);

                if (statusEffect == null)
                {
                    DLog("StatusEffect not found: " + StatusEffectPrefabName + " for item " + itemPrefabName + ".");
                    return "";
                }

                string tooltip = BuildVanillaStatusEffectTooltip(statusEffect,qualityLevel,skillLevel);

                if (string.IsNullOrEmpty(tooltip))
                {
                    DLog("Tooltip skipped for " + itemPrefabName + ": empty tooltip from " + StatusEffectPrefabName + ".");
                    return "";
                }

                return tooltip;
            }
        }

        /// <summary>
        /// A leading "$" marks a localization key, and any other text is shown literally. Defs use
        /// a single space (" ") as a spacer line, because Localize and Colorize both return it
        /// unchanged and BuildDefTooltip keeps it as a near-blank line.
        /// </summary>
        private class TooltipTextLine : TooltipEntry
        {
            private readonly string TextKeyOrText;
            private readonly string Color;

            public TooltipTextLine(string textKeyOrText,string color = null)
            {
                TextKeyOrText = textKeyOrText;
                Color = color;
            }

            public override string Build(string itemPrefabName,int qualityLevel,float skillLevel)
            {
                string text = Localize(TextKeyOrText);
                return Colorize(text,Color);
            }
        }

        /// <summary>
        /// Joins its parts with no separator so they share one line, which lets each part carry its
        /// own color.
        /// </summary>
        private class TooltipInlineLine : TooltipEntry
        {
            private readonly List<TooltipInlinePart> Parts;

            public TooltipInlineLine(params TooltipInlinePart[] parts)
            {
                Parts = new List<TooltipInlinePart>(parts);
            }

            /// <summary>
            /// Null parts are skipped. If every part renders empty, the result is "" and
            /// BuildDefTooltip drops the line.
            /// </summary>
            public override string Build(string itemPrefabName,int qualityLevel,float skillLevel)
            {
                StringBuilder sb = new StringBuilder();

                foreach (TooltipInlinePart part in Parts)
                {
                    if (part == null)
                        continue;

                    sb.Append(part.Build());
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// One fragment of an inline line, localized and colored on its own.
        /// </summary>
        private class TooltipInlinePart
        {
            private readonly string TextKeyOrText;
            private readonly string Color;

            public TooltipInlinePart(string textKeyOrText,string color = null)
            {
                TextKeyOrText = textKeyOrText;
                Color = color;
            }

            public string Build()
            {
                string text = Localize(TextKeyOrText);
                return Colorize(text,Color);
            }
        }

        /// <summary>
        /// Maps item prefab names to tooltip blocks, and GetDefsForItem keeps this order. An item
        /// listed only with Secondary defs never shows a main-attack header.
        /// </summary>
        private static readonly List<TooltipLinkDef> Defs = new List<TooltipLinkDef>
        {
            // Totemcaller (Totem)
            new TooltipLinkDef(
                "StaffTotemcallerTotemDO",
                TooltipAttackSlot.Main,
                "SE_TotemSlow_DO"
            ),
            new TooltipLinkDef(
                "StaffTotemcallerTotemDO",
                TooltipAttackSlot.Secondary,
                "SE_TotemBuff_DO"
            ),

            // Totemcaller (Boomerang Totem)
            new TooltipLinkDef(
                "StaffTotemcallerBoomerangDO",
                TooltipAttackSlot.Secondary,
                "SE_TotemcallerOrbit_DO"
            ),

            // Mushroomcaller (Toadstool Mushroom)
            new TooltipLinkDef(
                "StaffMushroomcallerMushroomDO",
                TooltipAttackSlot.Main,
                new TooltipTextLine("$aoe_trap_damage_DO"),
                new TooltipTextLine(" "),
                new TooltipSELine("SE_MushroomcallerSlow_DO")
            ),
            new TooltipLinkDef(
                "StaffMushroomcallerMushroomDO",
                TooltipAttackSlot.Secondary,
                new TooltipTextLine("$aoe_area_light_DO")
            ),

            // Deathcaller (Death Ray)
            new TooltipLinkDef(
                "StaffDeathcallerBlasterDO",
                TooltipAttackSlot.Secondary,
                "SE_DeathcallerDebuff_DO"
            ),

            // Frostcaller (Icicle Arrow)
            new TooltipLinkDef(
                "BowFrostcallerIceDO",
                TooltipAttackSlot.Secondary,
                new TooltipTextLine("$aoe_trap_damage_DO"),
                new TooltipTextLine("$aoe_area_debuff_DO"),
                new TooltipTextLine(" "),
                new TooltipSELine("SE_FrostcallerAura_DO")
            ),

            // Frostcaller (Ice Shotgun)
            new TooltipLinkDef(
                "StaffFrostcallerShotgunDO",
                TooltipAttackSlot.Secondary,
                new TooltipTextLine("$aoe_area_spawn_DO"),
                new TooltipTextLine("$aoe_area_obstacle_DO")
            ),

            // Firecaller (Flame Ring)
            new TooltipLinkDef(
                "StaffFirecallerRingDO",
                TooltipAttackSlot.Secondary,
                "SE_FirecallerOrbit_DO"
            ),

            // Stonecaller (Stone Burst)
            new TooltipLinkDef(
                "StaffStonecallerBurstDO",
                TooltipAttackSlot.Secondary,
                new TooltipTextLine("$aoe_area_obstacle_DO")
            ),

            // Windcaller (Wind Shield + Petal Shield)
            new TooltipLinkDef(
                "StaffWindcallerBuffDO",
                TooltipAttackSlot.Main,
                "SE_WindcallerShield_DO"
            ),
            new TooltipLinkDef(
                "StaffWindcallerBuffDO",
                TooltipAttackSlot.Secondary,
                "SE_WindcallerPetal_DO"
            ),

            // Lightcaller (Healing Trap)
            new TooltipLinkDef(
                "StaffLightcallerHealDO",
                TooltipAttackSlot.Main,
                new TooltipTextLine("$aoe_trap_heal_DO"),
                new TooltipInlineLine(
                    new TooltipInlinePart("$heal_DO"),
                    new TooltipInlinePart(": "),
                    new TooltipInlinePart("40","orange")
                )
            ),

            // Lightcaller (Healing Orb)
            new TooltipLinkDef(
                "StaffLightcallerHealDO",
                TooltipAttackSlot.Secondary,
                "SE_LightcallerHeal_DO"
            ),

            // Lightcaller (Healing Star)
            new TooltipLinkDef(
                "StaffLightcallerSphereDO",
                TooltipAttackSlot.Secondary,
                new TooltipTextLine("$aoe_area_light_DO"),
                new TooltipTextLine("$aoe_area_damage_DO")
            ),

            // Stormcaller (Shocker Cloud)
            new TooltipLinkDef(
                "StaffStormcallerSphereDO",
                TooltipAttackSlot.Secondary,
                new TooltipTextLine("$aoe_trap_damage_DO")
            ),

            // Stormcaller (Power Shocker)
            new TooltipLinkDef(
                "StaffStormcallerShockerDO",
                TooltipAttackSlot.Secondary,
                "SE_StormcallerOrbit_DO"
            ),

            // Bloodcaller (Syringe + Shotgun)
            new TooltipLinkDef(
                "StaffBloodcallerHealDO",
                TooltipAttackSlot.Main,
                "SE_BloodcallerHeal_DO"
            ),
            new TooltipLinkDef(
                "StaffBloodcallerHealDO",
                TooltipAttackSlot.Secondary,
                "SE_BloodBuff_DO"
            ),
            new TooltipLinkDef(
                "StaffBloodcallerShotgunDO",
                TooltipAttackSlot.Secondary,
                new TooltipTextLine("$aoe_area_damage_DO"),
                new TooltipTextLine(" "),
                new TooltipTextLine("$aoe_area_debuff_DO"),
                new TooltipTextLine(" "),
                new TooltipSELine("SE_BloodDebuff_DO")
            )
        };

        /// <summary>
        /// Writes one slot's section into the shared builder. The header goes in front of the first
        /// def that renders non-empty, later defs of the same slot follow after a blank line, and a
        /// slot whose defs all render empty adds nothing, header included.
        /// </summary>
        private static void AppendEntriesForSlot(StringBuilder sb,List<TooltipLinkDef> itemDefs,TooltipAttackSlot slot,int qualityLevel,float skillLevel)
        {
            bool insertedHeader = false;
            foreach (TooltipLinkDef def in itemDefs)
            {
                if (def.AttackSlot != slot)
                    continue;

                string defTooltip = BuildDefTooltip(def,qualityLevel,skillLevel);

                if (string.IsNullOrEmpty(defTooltip))
                    continue;

                // The header is deferred until real content exists, so an empty slot never leaves
                // a header with nothing under it.
                if (!insertedHeader)
                {
                    // Separates this section only from earlier content. For the first section the
                    // builder is empty, so no leading break is written, and the caller supplies
                    // its own "\n\n".
                    if (sb.Length > 0)
                        sb.Append("\n\n");

                    sb.Append(GetAttackHeader(slot));
                    sb.Append("\n");
                    insertedHeader = true;
                }
                else
                {
                    sb.Append("\n\n");
                }

                // For StaffLightcallerHealDO the builder ends up holding the main header, the
                // trap-heal text, and the heal label plus ": " and an orange "40". After a blank
                // line it holds the secondary header, then the orange SE_LightcallerHeal_DO name
                // and its tooltip.
                sb.Append(defTooltip);
            }
        }

        /// <summary>
        /// Joins a def's entries with single "\n" breaks. Null or empty entries are skipped
        /// entirely, so a missing status effect leaves no blank line, while a " " spacer entry
        /// does. A null def or a def without entries returns "".
        /// </summary>
        private static string BuildDefTooltip(TooltipLinkDef def,int qualityLevel,float skillLevel)
        {
            if (def == null || def.Entries == null || def.Entries.Count == 0)
                return "";

            StringBuilder sb = new StringBuilder();

            foreach (TooltipEntry entry in def.Entries)
            {
                if (entry == null)
                    continue;

                string entryTooltip = entry.Build(def.ItemPrefabName,qualityLevel,skillLevel);

                if (string.IsNullOrEmpty(entryTooltip))
                    continue;

                // A break goes before every entry except the first, so the block has no leading or
                // trailing newline.
                if (sb.Length > 0)
                    sb.Append("\n");

                sb.Append(entryTooltip);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Renders the effect name in orange on its own line, followed by the effect's own tooltip
        /// string.
        /// </summary>
        private static string BuildVanillaStatusEffectTooltip(StatusEffect statusEffect,int qualityLevel,float skillLevel)
        {
            if (statusEffect == null)
                return "";

            // Levels the very instance taken from ObjectDB's list, and it must come before
            // GetTooltipString so that call sees the quality and skill passed in.
            statusEffect.SetLevel(qualityLevel,skillLevel);

            return "<color=orange>" + statusEffect.m_name + "</color>\n" +
                   statusEffect.GetTooltipString();
        }

        private static readonly string MainAttackHeaderColor = "#FFC654";
        private static readonly string SecondaryAttackHeaderColor = "#FFC654";
        private static readonly string VanillaSENameColor = "orange";

        private static readonly string HealValueColor = "#C8FF6A";

        /// <summary>
        /// Localization keys for the two section headers, resolved through Localize whenever a
        /// header is rendered.
        /// </summary>
        private static readonly string MainAttackKey = "$main_attack_DO";
        private static readonly string SecondaryAttackKey = "$secondary_attack_DO";

        /// <summary>
        /// Builds the colored, localized header for a slot. Only an out-of-range enum value reaches
        /// the empty default branch.
        /// </summary>
        private static string GetAttackHeader(TooltipAttackSlot slot)
        {
            switch (slot)
            {
                case TooltipAttackSlot.Main:
                    return Colorize(Localize(MainAttackKey),MainAttackHeaderColor);

                case TooltipAttackSlot.Secondary:
                    return Colorize(Localize(SecondaryAttackKey),SecondaryAttackHeaderColor);

                default:
                    return "";
            }
        }

        /// <summary>
        /// Wraps text in a Unity rich-text color tag, so ("40", "orange") gives
        /// "&lt;color=orange&gt;40&lt;/color&gt;". Empty text gives "" even with a color, and a
        /// null or empty color returns the text unwrapped.
        /// </summary>
        private static string Colorize(string text,string color)
        {
            if (string.IsNullOrEmpty(text))
                return "";

            if (string.IsNullOrEmpty(color))
                return text;

            return "<color=" + color + ">" + text + "</color>";
        }

        /// <summary>
        /// Only strings starting with "$" go through the game's localization, so literals such as
        /// ": " or "40" pass through unchanged. Before Localization.instance exists, the key itself
        /// is returned.
        /// </summary>
        private static string Localize(string keyOrText)
        {
            if (string.IsNullOrEmpty(keyOrText))
                return "";

            if (Localization.instance == null)
                return keyOrText;

            if (keyOrText.StartsWith("$"))
                return Localization.instance.Localize(keyOrText);

            return keyOrText;
        }

        /// <summary>
        /// Linear scan using exact, case-sensitive equality on the prefab name. It always returns a
        /// new list, which is empty when nothing matches.
        /// </summary>
        private static List<TooltipLinkDef> GetDefsForItem(string itemPrefabName)
        {
            List<TooltipLinkDef> result = new List<TooltipLinkDef>();

            foreach (TooltipLinkDef def in Defs)
            {
                if (def.ItemPrefabName == itemPrefabName)
                    result.Add(def);
            }

            return result;
        }

        /// <summary>
        /// Returns the first status effect whose object name matches, either as stored or after
        /// Utils.GetPrefabName. Null list entries are skipped, and it returns null when ObjectDB is
        /// not ready or nothing matches.
        /// </summary>
        private static StatusEffect FindStatusEffect(string statusEffectPrefabName)
        {
            if (ObjectDB.instance == null)
                return null;

            foreach (StatusEffect se in ObjectDB.instance.m_StatusEffects)
            {
                if (se == null)
                    continue;

                if (se.name == statusEffectPrefabName)
                    return se;

                if (Utils.GetPrefabName(se.name) == statusEffectPrefabName)
                    return se;
            }

            return null;
        }

        /// <summary>
        /// Prefers the drop prefab; otherwise falls back to the item prefab whose shared data has
        /// the same m_shared.m_name. Returns empty when neither resolves, which skips the tooltip.
        /// </summary>
        private static string GetItemPrefabName(ItemDrop.ItemData item)
        {
            if (item == null)
                return "";

            // The drop prefab's object name is passed through Utils.GetPrefabName so it can match
            // the plain names used in Defs.
            if (item.m_dropPrefab != null)
                return Utils.GetPrefabName(item.m_dropPrefab.name);

            if (item.m_shared != null && !string.IsNullOrEmpty(item.m_shared.m_name))
            {
                // The null-conditional chain skips prefabs without an ItemDrop or item data. If
                // ObjectDB is not loaded, there is no fallback and the method returns empty.
                UnityEngine.GameObject prefab = ObjectDB.instance != null
                    ? ObjectDB.instance.m_items.Find(p => p != null && p.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name == item.m_shared.m_name)
                    : null;

                if (prefab != null)
                    return Utils.GetPrefabName(prefab.name);
            }

            return "";
        }

        private static void DLog(string message)
        {
            return;
        }
    }
}
