/*
 * Tests of the content the plug-in registers: build pieces in the hammer's table, recipes,
 * creature drops, trader offers, status effects, terrain ops and prefabs in the scene. They also
 * show how generated per-piece entries, the content-module toggles and the presence of the
 * companion plug-in change what gets registered. ReloadObjectDB replaces the database with a new
 * one holding the same items, so registration runs again. Tests therefore change a toggle, flag or
 * plug-in list, reload, assert, then undo the change and reload in finally so the shared host is
 * left as it started.
 */
using System.IO;
using System.Linq;
using Artisan_Mastery;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Shares the same host as the config tests, so the shared state has to be put back.
    /// </summary>
    [Collection("Host")]
    public class ContentTests
    {
        /// <summary>
        /// Thirteen pieces that stay in the hammer only while the companion plug-in is listed.
        /// </summary>
        private static readonly string[] CompanionPieces =
        {
            "PieceHolderSpiritTotem_DO", "PieceHolderSpiritMushroom_DO", "PieceHolderSpiritDeath_DO", "PieceHolderSpiritFrost_DO",
            "PieceHolderSpiritFire_DO", "PieceHolderSpiritStone_DO", "PieceHolderSpiritWind_DO", "PieceHolderSpiritLight_DO",
            "PieceHolderSpiritStorm_DO", "PieceHolderSpiritBlood_DO", "PieceTotemTikiWise_DO", "PieceTotemTikiMocking_DO", "PieceTotemTikiFierce_DO",
        };

        /// <summary>
        /// An empty plug-in with the companion's identity, used only to give its PluginInfo a live
        /// Instance.
        /// </summary>
        [BepInEx.BepInPlugin("Solrirex.Magic_Supremacy", "Magic_Supremacy", "1.0.0")]
        private class Companion : BepInEx.BaseUnityPlugin
        {
        }

        private readonly HostFixture _host;

        public ContentTests(HostFixture host)
        {
            _host = host;
        }

        /// <summary>
        /// The hammer item's shared data holds the build piece table.
        /// </summary>
        private static PieceTable Hammer => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

        /// <summary>
        /// Returns null when no recipe makes the item. Recipes with no item are skipped.
        /// </summary>
        private static Recipe RecipeFor(string item) => ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.name == item);

        private static CraftingStation Station(string name) => ZNetScene.instance.GetPrefab(name).GetComponent<CraftingStation>();

        /// <summary>Loads the world's object database again, as the game does when a world starts.</summary>
        private static ObjectDB ReloadObjectDB()
        {
            ObjectDB old = ObjectDB.instance;
            var go = new GameObject("ObjectDB");
            // The object starts inactive so the new database's Awake runs only after the items are
            // copied in, when it is activated.
            go.SetActive(false);
            go.AddComponent<ObjectDB>().m_items.AddRange(old.m_items);
            go.SetActive(true);
            // The old database is destroyed only at the end of the frame. The return value reads
            // the instance the new one set.
            Object.Destroy(old.gameObject);
            return ObjectDB.instance;
        }

        /// <summary>
        /// The cast throws if the entry is not a Toggle.
        /// </summary>
        private ConfigEntry<Artisan_MasteryPlugin.Toggle> Entry(string section, string key) =>
            (ConfigEntry<Artisan_MasteryPlugin.Toggle>)_host.Host.Plugin.Config.First(e => e.Key.Section == section && e.Key.Key == key).Value;

        [Fact]
        public void BuildPiecesAreInTheHammerWithRequirementsCategoryAndStation()
        {
            GameObject workshop = ZNetScene.instance.GetPrefab("ArtisanWorkshop_DO");
            Assert.NotNull(workshop);
            // 87 pieces, less the 13 companion pieces taken out while the companion is absent.
            Assert.Equal(74, Hammer.m_pieces.Count(p => p.name.EndsWith("_DO")));
            // Each hammer piece is the very prefab the scene holds under that name, not a copy.
            Assert.All(Hammer.m_pieces, p => Assert.Same(p, ZNetScene.instance.GetPrefab(p.name)));
            Assert.Contains(ZNetScene.instance.GetPrefab("ShipGalleon_DO"), Hammer.m_pieces);

            Piece piece = workshop.GetComponent<Piece>();
            // Each requirement is shown as name:amount:recover.
            Assert.Equal(new[] { "Bronze:6:True", "Wood:20:True", "BronzeNails:40:True" },
                piece.m_resources.Select(r => $"{r.m_resItem.name}:{r.m_amount}:{r.m_recover}"));
            // The requirement points at the database's own Bronze component.
            Assert.Same(ObjectDB.instance.GetItemPrefab("Bronze").GetComponent<ItemDrop>(), piece.m_resources[0].m_resItem);
            Assert.Same(Station("piece_workbench"), piece.m_craftingStation);
            Assert.Contains("Distant Origins", Hammer.m_categoryLabels);
            // The naval workbench shares the workshop's category, needs no station and takes the
            // ship helm as a material. The crane sits in another category.
            Piece naval = ZNetScene.instance.GetPrefab("NavalWorkbench_DO").GetComponent<Piece>();
            Assert.Equal(piece.m_category, naval.m_category);
            Assert.Null(naval.m_craftingStation);
            Assert.Contains(naval.m_resources, r => r.m_resItem.name == "ShipHelm_DO");
            Assert.NotEqual(piece.m_category, ZNetScene.instance.GetPrefab("CraneCargo_DO").GetComponent<Piece>().m_category);

            // DimEitr_DO is the companion plug-in's item: logged and skipped, the piece keeps the rest.
            Assert.Equal(new[] { "RoundLog", "BronzeNails" },
                ZNetScene.instance.GetPrefab("PieceBookcaseArcaneLargeD1_DO").GetComponent<Piece>().m_resources.Select(r => r.m_resItem.name));
            // The skipped requirement is reported in the disk log.
            Assert.Contains("Required item DimEitr_DO for PieceBookcaseArcaneLargeD1_DO not found", File.ReadAllText(Path.Combine(BepInEx.Paths.BepInExRootPath, "LogOutput.log")));
        }

        [Fact]
        public void GeneratedConfigsAreBoundAndUsedOnlyWhenOn()
        {
            ConfigFile config = _host.Host.Plugin.Config;
            // "Enable Generated Configs = Off" (the default) at start: no piece entry.
            Assert.Equal(Artisan_MasteryPlugin.Toggle.Off, Entry("General", "Enable Generated Configs").Value);
            // No piece has a "Crafting Costs" entry while generated configs are off.
            Assert.DoesNotContain(config, e => e.Key.Key == "Crafting Costs");

            // With On, Awake hands the flag to PieceManager; the next database load binds and uses the entries.
            const string hookahCosts = "Bronze:1:True,FineWood:2:True,Crystal:2:True,Coal:3:True";
            ConfigEntry<string> costs = null;
            // The companion plug-in loaded before this one: the entries still go to this plug-in's config.
            var loaded = Chainloader.PluginInfos.ToList();
            Chainloader.PluginInfos.Clear();
            Chainloader.PluginInfos["Solrirex.Magic_Supremacy"] = new BepInEx.PluginInfo { Instance = new GameObject("Companion").AddComponent<Companion>() };
            foreach (var p in loaded) Chainloader.PluginInfos.Add(p.Key, p.Value);
            PieceManager.BuildPiece.ConfigurationEnabled = true;
            try
            {
                ReloadObjectDB();
                // The generated entry's section is the prefab name, and its value starts as the
                // piece's current costs.
                costs = (ConfigEntry<string>)config.First(e => e.Key.Section == "PieceHookah_DO" && e.Key.Key == "Crafting Costs").Value;
                Assert.Equal(hookahCosts, costs.Value);
                // "Stone:7:false" becomes one requirement of seven stone without recovery, printed
                // as "Stone:7:False" because the flag is a bool.
                costs.Value = "Stone:7:false";
                ReloadObjectDB();
                Piece hookah = ZNetScene.instance.GetPrefab("PieceHookah_DO").GetComponent<Piece>();
                Assert.Equal("Stone:7:False", string.Join(",", hookah.m_resources.Select(r => $"{r.m_resItem.name}:{r.m_amount}:{r.m_recover}")));
            }
            finally
            {
                // The costs are put back only if the entry was bound.
                if (costs != null) costs.Value = hookahCosts;
                Object.Destroy(Chainloader.PluginInfos["Solrirex.Magic_Supremacy"].Instance.gameObject);
                Chainloader.PluginInfos.Remove("Solrirex.Magic_Supremacy");
                // The static flag is cleared before the last reload, so the database is rebuilt
                // without generated configs.
                PieceManager.BuildPiece.ConfigurationEnabled = false;
                ReloadObjectDB();
            }
        }

        [Fact]
        public void ItemsHaveRecipesDropsTradesAndPrefabs()
        {
            Assert.Equal(83, ObjectDB.instance.m_items.Count(i => i.name.EndsWith("_DO")));

            Recipe syringe = RecipeFor("SyringePlagueHeal_DO");
            Assert.Same(Station("DoctorDesk_DO"), syringe.m_craftingStation);
            // One craft yields three syringes.
            Assert.Equal(3, syringe.m_amount);
            Assert.Equal(new[] { "FittingsIron_DO:1", "Guck:1", "MushroomYellow:1", "GreydwarfEye:2" },
                syringe.m_resources.Select(r => $"{r.m_resItem.name}:{r.m_amount}"));
            Recipe pickaxe = RecipeFor("PickaxeDualMinerBronze_DO");
            Assert.Same(Station("ArtisanWorkshop_DO"), pickaxe.m_craftingStation);
            // Shown as name:amount:amountPerLevel. Bronze costs 12 at first and 6 more per upgrade
            // level, and the fittings add nothing per level.
            Assert.Equal(new[] { "Bronze:12:6", "RoundLog:6:3", "FittingsBronze_DO:10:0" },
                pickaxe.m_resources.Select(r => $"{r.m_resItem.name}:{r.m_amount}:{r.m_amountPerLevel}"));
            Assert.Same(Station("NavalWorkbench_DO"), RecipeFor("ToolSignalBoarding_DO").m_craftingStation);
            // The parrot has no recipe. It comes from the trader.
            Assert.Null(RecipeFor("ShipParrot_DO"));

            // The serpent's drop list holds exactly one entry: the rope, at a 0.5 chance, 1 to 4
            // pieces.
            CharacterDrop.Drop rope = ZNetScene.instance.GetPrefab("Serpent").GetComponent<CharacterDrop>().m_drops.Single();
            Assert.Equal(("ShipRope_DO", 0.5f, 1, 4), (rope.m_prefab.name, rope.m_chance, rope.m_amountMin, rope.m_amountMax));
            Assert.Equal("ShipHelm_DO", ZNetScene.instance.GetPrefab("gd_king").GetComponent<CharacterDrop>().m_drops.Single().m_prefab.name);

            Trader haldor = ZNetScene.instance.GetPrefab("Haldor").GetComponent<Trader>();
            // Nothing is offered until the global key is set, then the two offers appear in this
            // order with these prices.
            Assert.Empty(haldor.GetAvailableItems());
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            Assert.Equal(new[] { "ShipRope_DO:40", "ShipParrot_DO:250" }, haldor.GetAvailableItems().Select(t => $"{t.m_prefab.name}:{t.m_price}"));

            // Every object of the bundle but the two terrain ops: 83 items, 87 pieces and 106 registered prefabs.
            var prefabs = ItemManager.PrefabManager.RegisterAssetBundle("artisan_mastery").LoadAllAssets<GameObject>().Where(g => !g.GetComponent<TerrainOp>()).ToList();
            // 83 + 87 + 106 = 276 objects, each found in the scene as the same instance.
            Assert.Equal(83 + 87 + 106, prefabs.Count);
            Assert.All(prefabs, g => Assert.Same(g, ZNetScene.instance.GetPrefab(g.name)));
            // Both a piece and an item are queued for shader replacement.
            Assert.True(PieceManager.MaterialReplacer.ObjectsForShaderReplace.ContainsKey(ZNetScene.instance.GetPrefab("ArtisanWorkshop_DO")));
            Assert.True(PieceManager.MaterialReplacer.ObjectsForShaderReplace.ContainsKey(ObjectDB.instance.GetItemPrefab("ToolSignalBoarding_DO")));
        }

        [Fact]
        public void StatusEffectsAndTerrainOpsAreInObjectDB()
        {
            ObjectDB db = ObjectDB.instance;
            foreach (string se in new[] { "SE_ShipAleBarrel_DO", "SE_PlagueHeal_DO", "SE_Condition_MinerArmor_Pickaxe_DO", "SE_Condition_SailorArmor_Near_Ship_DO", "SE_Condition_PlagueArmor_HP_Low_DO" })
                Assert.Single(db.m_StatusEffects, s => s.name == se);
            Assert.Equal(new[] { "digg_explosion_DO", "digg_pickaxe_DO" }, db.m_terrainOps.Select(o => o.name));

            // A copied database gets the terrain ops again.
            db.m_terrainOps.Clear();
            db.m_terrainOpsByHash.Clear();
            db.CopyOtherDB(db);
            Assert.Equal(2, db.m_terrainOps.Count);
            // The op at index 1 is also registered under the stable hash of its name.
            Assert.Same(db.m_terrainOps[1], db.m_terrainOpsByHash["digg_pickaxe_DO".GetStableHashCode()]);
        }

        [Fact]
        public void ContentModulesRemoveDisabledContent()
        {
            var sync = (ServerSync.ConfigSync)HarmonyLib.AccessTools.Field(typeof(Artisan_Mastery.Artisan_MasteryPlugin), "ConfigSync").GetValue(null);
            // The six module toggles are synced, in this order.
            Assert.Equal(new[] { "Ships", "Gear", "Utility Pieces", "Decor Pieces", "Artisan Workshop", "Crafting Materials" },
                sync.AllConfigs.Select(c => c.BaseConfig.Definition).Where(d => d.Section == "Content Modules").Select(d => d.Key));
            // Counts before any change, compared at the end.
            int pieces = Hammer.m_pieces.Count, recipes = ObjectDB.instance.m_recipes.Count;
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            Trader haldor = ZNetScene.instance.GetPrefab("Haldor").GetComponent<Trader>();
            // A probe creature with one plug-in item and one game item, to see which drop is
            // filtered.
            var creature = new GameObject("DropProbe").AddComponent<CharacterDrop>();
            foreach (string item in new[] { "ShipRope_DO", "Wood" })
                creature.m_drops.Add(new CharacterDrop.Drop { m_prefab = ObjectDB.instance.GetItemPrefab(item) });
            // Spawns a wreck and collects the default loot names of all its containers, inactive
            // ones included, then destroys it through the scene.
            string[] WreckLoot()
            {
                GameObject wreck = Object.Instantiate(ZNetScene.instance.GetPrefab("ShipwreckFloatingShipFull_DO"));
                string[] loot = wreck.GetComponentsInChildren<Container>(true).SelectMany(c => c.m_defaultItems.m_drops).Select(d => d.m_item.name).ToArray();
                ZNetScene.instance.Destroy(wreck);
                return loot;
            }

            // Turning off Ships and Gear must remove their pieces, recipes, offers and drops on
            // the next reload.
            Entry("Content Modules", "Ships").Value = Artisan_MasteryPlugin.Toggle.Off;
            Entry("Content Modules", "Gear").Value = Artisan_MasteryPlugin.Toggle.Off;
            try
            {
                ReloadObjectDB();
                Assert.DoesNotContain(Hammer.m_pieces, p => p.name is "ShipGalleon_DO" or "NavalWorkbench_DO" or "DoctorDesk_DO");
                Assert.Contains(Hammer.m_pieces, p => p.name == "ArtisanWorkshop_DO");
                foreach (string item in new[] { "ShipRope_DO", "CannonballBomb_DO", "ArmorMinerCape_DO", "PickaxeDualMinerBronze_DO", "BombPlague_DO" })
                    Assert.Null(RecipeFor(item));
                // Materials from modules still on keep their recipes.
                Assert.NotNull(RecipeFor("WoodResined_DO"));
                Assert.Empty(haldor.GetAvailableItems());
                // Only the game's own item survives the filter.
                Assert.Equal(new[] { "Wood" }, creature.GenerateDropList().Select(d => d.Key.name));
                // A player's machine that owns a wreck rolls the art's own loot, filtered as on the server.
                DropTable art = ZNetScene.instance.GetPrefab("ShipwreckFloatingShipFull_DO").transform.Find("Container_1").GetComponent<Container>().m_defaultItems;
                // The rope is added to the prefab's own loot table. The next line makes this
                // machine a client.
                art.m_drops.Add(new DropTable.DropData { m_item = ObjectDB.instance.GetItemPrefab("ShipRope_DO") });
                ZNet.instance.m_isServer = false;
                try { Assert.DoesNotContain("ShipRope_DO", WreckLoot()); }
                finally { ZNet.instance.m_isServer = true; art.m_drops.RemoveAt(art.m_drops.Count - 1); }
                string[] loot = WreckLoot();
                Assert.Contains("FineWood", loot);
                // The wreck still has loot, but nothing named like ship or draught items.
                Assert.DoesNotContain(loot, n => n.StartsWith("Ship") || n.StartsWith("Draught"));
            }
            finally
            {
                Entry("Content Modules", "Ships").Value = Artisan_MasteryPlugin.Toggle.On;
                Entry("Content Modules", "Gear").Value = Artisan_MasteryPlugin.Toggle.On;
                ReloadObjectDB();
            }

            // All On: nothing is removed.
            Assert.Equal((pieces, recipes), (Hammer.m_pieces.Count, ObjectDB.instance.m_recipes.Count));
            Assert.Equal(2, haldor.GetAvailableItems().Count);
            // Both probe drops are kept once the Ships module is back on.
            Assert.Equal(2, creature.GenerateDropList().Count);
            Assert.Contains("ShipRope_DO", WreckLoot());
            // The probe is destroyed only at the end of the test, after its drops are checked with
            // the modules back on.
            Object.Destroy(creature.gameObject);
        }

        [Fact]
        public void CompanionPiecesStayOnlyWithTheCompanionPlugin()
        {
            Assert.DoesNotContain(Hammer.m_pieces, p => CompanionPieces.Contains(p.name));
            // Only the key matters here: an empty PluginInfo is enough to keep the companion
            // pieces.
            Chainloader.PluginInfos["Solrirex.Magic_Supremacy"] = new BepInEx.PluginInfo();
            try
            {
                ReloadObjectDB();
                Assert.Equal(13, Hammer.m_pieces.Count(p => CompanionPieces.Contains(p.name)));
            }
            finally
            {
                Chainloader.PluginInfos.Remove("Solrirex.Magic_Supremacy");
                // Reloading without the companion removes its pieces again.
                ReloadObjectDB();
            }
            Assert.DoesNotContain(Hammer.m_pieces, p => CompanionPieces.Contains(p.name));
        }
    }
}
