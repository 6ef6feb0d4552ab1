// Working replacement for the ItemManager helper library, written from the plug-in's calls. It
// loads the embedded asset bundle, puts registered prefabs into ZNetScene, and on ObjectDB.Awake
// and CopyOtherDB adds the items with their recipes, creature drops and trader offers. Names it
// cannot resolve are reported in the log and skipped.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ItemManager
{
    public enum Trader { None, Haldor, Hildir }

    internal static class Hooks
    {
        public const string HarmonyId = "org.bepinex.helpers.ItemManager";
        private static bool s_patched;

        internal static readonly BepInEx.Logging.ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("ItemManager");

        public static void Ensure()
        {
            if (s_patched) return;
            s_patched = true;
            var harmony = new Harmony(HarmonyId);
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), prefix: new HarmonyMethod(typeof(Hooks), nameof(ZNetSceneAwakePrefix)));
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: new HarmonyMethod(typeof(Hooks), nameof(ObjectDBPostfix)));
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), "CopyOtherDB"), postfix: new HarmonyMethod(typeof(Hooks), nameof(ObjectDBPostfix)));
        }

        private static void ZNetSceneAwakePrefix(ZNetScene __instance)
        {
            foreach (GameObject prefab in PrefabManager.Prefabs)
                if (!__instance.m_prefabs.Contains(prefab)) __instance.m_prefabs.Add(prefab);
        }

        private static void ObjectDBPostfix(ObjectDB __instance)
        {
            foreach (Item item in Item.Registered)
                if (!__instance.m_items.Contains(item.Prefab)) __instance.m_items.Add(item.Prefab);
            foreach (Item item in Item.Registered) item.Apply(__instance);
        }

        /// <summary>A prefab of the game or of a loaded bundle, found by name.</summary>
        public static T FindPrefabComponent<T>(string name) where T : Component
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            T c = go != null ? go.GetComponent<T>() : null;
            return c ?? Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(x => x.gameObject.name == name);
        }
    }

    public static class PrefabManager
    {
        private static readonly Dictionary<string, AssetBundle> s_bundles = new();

        internal static readonly List<GameObject> Prefabs = new();

        /// <summary>Loads the bundle embedded in the plug-in as "&lt;folder&gt;.&lt;file&gt;".</summary>
        public static AssetBundle RegisterAssetBundle(string assetBundleFileName, string folderName = "assets")
        {
            Hooks.Ensure();
            if (s_bundles.TryGetValue(assetBundleFileName, out AssetBundle cached)) return cached;
            string suffix = "." + folderName + "." + assetBundleFileName;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic) continue;
                string resource = assembly.GetManifestResourceNames().FirstOrDefault(r => r.EndsWith(suffix, StringComparison.Ordinal));
                if (resource == null) continue;
                using var stream = assembly.GetManifestResourceStream(resource);
                return s_bundles[assetBundleFileName] = AssetBundle.LoadFromStream(stream);
            }
            throw new InvalidOperationException("Asset bundle not embedded: " + folderName + "/" + assetBundleFileName);
        }

        public static GameObject RegisterPrefab(AssetBundle assets, string prefabName)
        {
            GameObject prefab = assets.LoadAsset<GameObject>(prefabName);
            if (prefab == null)
            {
                Hooks.Log.LogWarning($"Prefab {prefabName} not found in the asset bundle; skipped.");
                return null;
            }
            if (!Prefabs.Contains(prefab)) Prefabs.Add(prefab);
            return prefab;
        }
    }

    public class CraftingStationList
    {
        internal readonly List<(string Station, int Level)> Stations = new();

        public void Add(string customStation, int level) => Stations.Add((customStation, level));
    }

    public class RequiredResourceList
    {
        internal readonly List<(string Item, int Amount)> Requirements = new();

        public void Add(string itemName, int amount) => Requirements.Add((itemName, amount));
    }

    public class DropTargets
    {
        internal readonly List<(string Creature, float Chance, int Min, int Max, bool LevelMultiplier)> Drops = new();

        public void Add(string creatureName, float chance, int min = 1, int? max = null, bool levelMultiplier = true) =>
            Drops.Add((creatureName, chance, min, max ?? min, levelMultiplier));
    }

    public class Trade
    {
        public Trader Trader = Trader.None;
        public uint Price;
        public uint Stack = 1;
        public string RequiredGlobalKey;
    }

    /// <summary>
    /// Unlike the library's Item, this one binds no config entries. Recipes, drops and trader
    /// offers come only from the field values as they stand when ObjectDB loads.
    /// </summary>
    public class Item
    {
        internal static readonly List<Item> Registered = new();

        public readonly GameObject Prefab;
        public readonly CraftingStationList Crafting = new();
        public readonly RequiredResourceList RequiredItems = new();
        public readonly RequiredResourceList RequiredUpgradeItems = new();
        public readonly DropTargets DropsFrom = new();
        public readonly Trade Trade = new();
        public int CraftAmount = 1;

        public Item(string assetBundleFileName, string prefabName, string folderName = "assets")
        {
            Prefab = PrefabManager.RegisterPrefab(PrefabManager.RegisterAssetBundle(assetBundleFileName, folderName), prefabName);
            if (Prefab != null) Registered.Add(this);
        }

        internal void Apply(ObjectDB db)
        {
            ItemDrop drop = Prefab.GetComponent<ItemDrop>();
            if (drop == null)
            {
                Hooks.Log.LogWarning($"Item {Prefab.name} has no ItemDrop; skipped.");
                return;
            }
            drop.m_itemData.m_dropPrefab = Prefab;
            AddRecipes(db, drop);
            AddDrops();
            AddTrade(drop);
        }

        private void AddRecipes(ObjectDB db, ItemDrop drop)
        {
            var resources = new List<Piece.Requirement>();
            foreach ((string name, int amount) in RequiredItems.Requirements)
            {
                ItemDrop res = Resolve(db, name);
                if (res != null) resources.Add(new Piece.Requirement { m_resItem = res, m_amount = amount, m_amountPerLevel = 0 });
            }
            foreach ((string name, int amount) in RequiredUpgradeItems.Requirements)
            {
                ItemDrop res = Resolve(db, name);
                if (res == null) continue;
                Piece.Requirement existing = resources.FirstOrDefault(r => r.m_resItem == res);
                if (existing != null) existing.m_amountPerLevel = amount;
                else resources.Add(new Piece.Requirement { m_resItem = res, m_amount = 0, m_amountPerLevel = amount });
            }
            // An item gets a recipe at each station Crafting.Add names; one with no station gets none.
            var stations = Crafting.Stations;
            for (int i = 0; i < stations.Count; i++)
            {
                (string stationName, int level) = stations[i];
                CraftingStation station = Hooks.FindPrefabComponent<CraftingStation>(stationName);
                if (station == null) Hooks.Log.LogWarning($"Crafting station {stationName} for {Prefab.name} not found; the recipe has none.");
                string recipeName = "Recipe_" + Prefab.name + (i > 0 ? "_" + i : "");
                db.m_recipes.RemoveAll(r => r != null && r.name == recipeName);
                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = recipeName;
                recipe.m_item = drop;
                recipe.m_amount = CraftAmount;
                recipe.m_craftingStation = station;
                recipe.m_minStationLevel = level;
                recipe.m_resources = resources.ToArray();
                db.m_recipes.Add(recipe);
            }
        }

        private ItemDrop Resolve(ObjectDB db, string name)
        {
            GameObject go = db.GetItemPrefab(name);
            ItemDrop res = go != null ? go.GetComponent<ItemDrop>() : null;
            if (res == null) Hooks.Log.LogWarning($"Required item {name} for {Prefab.name} not found; skipped.");
            return res;
        }

        private void AddDrops()
        {
            foreach (var d in DropsFrom.Drops)
            {
                CharacterDrop creature = Hooks.FindPrefabComponent<CharacterDrop>(d.Creature);
                if (creature == null)
                {
                    Hooks.Log.LogWarning($"Creature {d.Creature} for the drop of {Prefab.name} not found; skipped.");
                    continue;
                }
                creature.m_drops.RemoveAll(x => x.m_prefab == Prefab);
                creature.m_drops.Add(new CharacterDrop.Drop { m_prefab = Prefab, m_chance = d.Chance, m_amountMin = d.Min, m_amountMax = d.Max, m_levelMultiplier = d.LevelMultiplier });
            }
        }

        private void AddTrade(ItemDrop drop)
        {
            if (Trade.Trader == Trader.None) return;
            global::Trader trader = Hooks.FindPrefabComponent<global::Trader>(Trade.Trader.ToString());
            if (trader == null)
            {
                Hooks.Log.LogWarning($"Trader {Trade.Trader} for {Prefab.name} not found; skipped.");
                return;
            }
            trader.m_items.RemoveAll(t => t.m_prefab == drop);
            trader.m_items.Add(new global::Trader.TradeItem { m_prefab = drop, m_price = (int)Trade.Price, m_stack = (int)Trade.Stack, m_requiredGlobalKey = Trade.RequiredGlobalKey ?? "" });
        }
    }
}
