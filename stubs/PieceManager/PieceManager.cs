// Working replacement for the PieceManager helper library, written from the plug-in's calls. It
// puts the build pieces into ZNetScene and, on ObjectDB.Awake and CopyOtherDB, into the hammer's
// piece table with their requirements, category and station. With ConfigurationEnabled it binds
// each piece's settings in the plug-in's config and uses them. Unknown names are logged and skipped.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PieceManager
{
    public enum CraftingTable { None, Workbench, Forge, Stonecutter, ArtisanTable, BlackForge, GaldrTable }

    public class RequiredResourcesList
    {
        internal readonly List<(string Item, int Amount, bool Recover)> Requirements = new();

        public void Add(string item, int amount, bool recover) => Requirements.Add((item, amount, recover));
    }

    public class BuildingPieceCategory
    {
        internal string Custom;

        public void Set(string customCategory) => Custom = customCategory;
    }

    public class CraftingStationList
    {
        internal CraftingTable Table = CraftingTable.None;

        public void Set(CraftingTable table) => Table = table;
    }

    public class BuildPiece
    {
        private const string HarmonyId = "org.bepinex.helpers.PieceManager";
        private static bool s_patched;
        private static readonly List<BuildPiece> s_registered = new();
        private static readonly Dictionary<string, Piece.PieceCategory> s_customCategories = new();
        private static readonly BepInEx.Logging.ManualLogSource s_log = BepInEx.Logging.Logger.CreateLogSource("PieceManager");

        public static bool ConfigurationEnabled = true;

        public readonly GameObject Prefab;
        public readonly RequiredResourcesList RequiredItems = new();
        public readonly BuildingPieceCategory Category = new();
        public readonly CraftingStationList Crafting = new();

        private ConfigEntry<string> m_costsConfig;
        private ConfigEntry<string> m_categoryConfig;
        private readonly Assembly m_owner;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public BuildPiece(string assetBundleFileName, string prefabName, string folderName = "assets")
        {
            m_owner = Assembly.GetCallingAssembly();
            EnsurePatched();
            Prefab = ItemManager.PrefabManager.RegisterAssetBundle(assetBundleFileName, folderName).LoadAsset<GameObject>(prefabName);
            if (Prefab == null)
            {
                s_log.LogWarning($"Piece {prefabName} not found in the asset bundle; skipped.");
                return;
            }
            s_registered.Add(this);
        }

        private static void EnsurePatched()
        {
            if (s_patched) return;
            s_patched = true;
            var harmony = new Harmony(HarmonyId);
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), prefix: new HarmonyMethod(typeof(BuildPiece), nameof(ZNetSceneAwakePrefix)));
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: new HarmonyMethod(typeof(BuildPiece), nameof(ObjectDBPostfix)));
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), "CopyOtherDB"), postfix: new HarmonyMethod(typeof(BuildPiece), nameof(ObjectDBPostfix)));
        }

        private static void ZNetSceneAwakePrefix(ZNetScene __instance)
        {
            foreach (BuildPiece piece in s_registered)
                if (!__instance.m_prefabs.Contains(piece.Prefab)) __instance.m_prefabs.Add(piece.Prefab);
        }

        private static void ObjectDBPostfix(ObjectDB __instance)
        {
            GameObject hammer = __instance.GetItemPrefab("Hammer");
            PieceTable table = hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            if (table == null)
            {
                s_log.LogWarning("The hammer's piece table was not found; pieces are not added.");
                return;
            }
            foreach (BuildPiece piece in s_registered)
            {
                if (ConfigurationEnabled) piece.BindConfig();
                piece.Apply(__instance, table);
            }
        }

        /// <summary>Binds "Crafting Costs" (item:amount:recover, comma separated) and "Build Table Category" once, in the registering plug-in's config.</summary>
        private void BindConfig()
        {
            if (m_costsConfig != null) return;
            BaseUnityPlugin plugin = BepInEx.Bootstrap.Chainloader.PluginInfos.Values.Select(p => p.Instance).FirstOrDefault(p => p != null && p.GetType().Assembly == m_owner);
            if (plugin == null) return;
            string section = Prefab.name;
            m_costsConfig = plugin.Config.Bind(section, "Crafting Costs",
                string.Join(",", RequiredItems.Requirements.Select(r => $"{r.Item}:{r.Amount}:{r.Recover}")),
                new ConfigDescription("Item costs to build the piece (item:amount:recover, comma separated)."));
            m_categoryConfig = plugin.Config.Bind(section, "Build Table Category", Category.Custom ?? "",
                new ConfigDescription("The build table category the piece is in."));
        }

        private IEnumerable<(string Item, int Amount, bool Recover)> Costs()
        {
            if (m_costsConfig == null) return RequiredItems.Requirements;
            var costs = new List<(string, int, bool)>();
            foreach (string entry in m_costsConfig.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Split(':');
                if (parts.Length < 2 || !int.TryParse(parts[1], out int amount))
                {
                    s_log.LogWarning($"Malformed cost \"{entry}\" for {Prefab.name}; skipped.");
                    continue;
                }
                costs.Add((parts[0].Trim(), amount, parts.Length < 3 || !bool.TryParse(parts[2], out bool recover) || recover));
            }
            return costs;
        }

        private void Apply(ObjectDB db, PieceTable table)
        {
            Piece piece = Prefab.GetComponent<Piece>();
            if (piece == null)
            {
                s_log.LogWarning($"Piece {Prefab.name} has no Piece component; skipped.");
                return;
            }
            var resources = new List<Piece.Requirement>();
            foreach ((string name, int amount, bool recover) in Costs())
            {
                GameObject item = db.GetItemPrefab(name);
                if (item == null || item.GetComponent<ItemDrop>() == null)
                {
                    s_log.LogWarning($"Required item {name} for {Prefab.name} not found; skipped.");
                    continue;
                }
                resources.Add(new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = amount, m_recover = recover });
            }
            piece.m_resources = resources.ToArray();

            string category = m_categoryConfig != null ? m_categoryConfig.Value : Category.Custom;
            if (!string.IsNullOrEmpty(category))
            {
                if (!s_customCategories.TryGetValue(category, out Piece.PieceCategory value))
                    s_customCategories[category] = value = (Piece.PieceCategory)((int)Piece.PieceCategory.All + 1 + s_customCategories.Count);
                piece.m_category = value;
                if (!table.m_categoryLabels.Contains(category)) table.m_categoryLabels.Add(category);
            }

            if (Crafting.Table != CraftingTable.None)
            {
                string stationName = "piece_" + Crafting.Table.ToString().ToLowerInvariant();
                piece.m_craftingStation = ItemManager.Hooks.FindPrefabComponent<CraftingStation>(stationName);
                if (piece.m_craftingStation == null) s_log.LogWarning($"Crafting station {stationName} for {Prefab.name} not found.");
            }

            if (!table.m_pieces.Contains(Prefab)) table.m_pieces.Add(Prefab);
        }
    }

    public static class MaterialReplacer
    {
        public enum ShaderType { PieceShader, VegetationShader, RockShader, RugShader, GrassShader, CustomCreature, UseUnityShader }

        /// <summary>The objects whose materials get the game's shaders once the game has loaded them.</summary>
        public static readonly Dictionary<GameObject, ShaderType> ObjectsForShaderReplace = new();

        /// <summary>
        /// This stub only records the object and its shader type, and nothing in it swaps any
        /// shaders. The library replaces these materials' shaders with the game's once the game has
        /// loaded them.
        /// </summary>
        public static void RegisterGameObjectForShaderSwap(GameObject go, ShaderType type)
        {
            if (go != null) ObjectsForShaderReplace[go] = type;
        }
    }
}

