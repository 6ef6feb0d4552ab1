/*
 * Tests the plug-in's shipwreck spawning, loot, cleanup and config bindings on the shared booted
 * host. The constructor moves the local player to a fixed sea point, marks the server dedicated,
 * gives the first water volume a trigger collider on the Water layer, and sets every wreck kind's
 * spawn chance to zero, so each test turns on only the kinds it needs through Set. Set keeps each
 * entry's first value in _saved; Dispose restores those values, removes loaded and unloaded
 * wrecks, undoes the water and height changes, and returns the player. Tests advance game time in
 * one-second steps and then check ZDO fields, pins and containers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>
    /// The shipwreck jobs (J39, J40) on a dedicated server, where the ground is the world generator's
    /// height and the water is the water volume's level; the local player stands over the sea.
    /// </summary>
    [Collection("Host")]
    public class ShipwreckTests : IDisposable
    {
        /// <summary>
        /// Prefab names of the three kinds the tests turn on; each is also a key of Sections.
        /// </summary>
        private const string Full = "ShipwreckFloatingShipFull_DO";
        private const string Front = "ShipwreckFloatingShipFront_DO";
        private const string CrateSmall = "ShipwreckFloatingCrateSmall_DO";

        /// <summary>
        /// Maps each wreck prefab name to its config section. The keys are the kinds Wrecks and
        /// Dispose look for, and the values are the six section headers the config file must
        /// contain.
        /// </summary>
        private static readonly Dictionary<string, string> Sections = new()
        {
            [Full] = "Shipwreck - Ship Full",
            [Front] = "Shipwreck - Ship Forepart",
            ["ShipwreckFloatingShipBack_DO"] = "Shipwreck - Ship Afterpart",
            ["ShipwreckFloatingCrateLarge_DO"] = "Shipwreck - Crate Large",
            ["ShipwreckFloatingCrateMedium_DO"] = "Shipwreck - Crate Medium",
            [CrateSmall] = "Shipwreck - Crate Small",
        };

        /// <summary>
        /// The player's spot during every test. Its x and z are the centre for the spawn-distance
        /// check and the lagoon height function, and its y matches the water level of 30.
        /// </summary>
        private static readonly Vector3 Sea = new(4000f, 30f, 4000f);

        private readonly HostFixture _host;
        /// <summary>
        /// Keyed by entry, so a second Set of the same entry keeps the value from before the test.
        /// </summary>
        private readonly Dictionary<ConfigEntryBase, object> _saved = new();
        /// <summary>
        /// Player position, collider and original layer saved here so Dispose can undo the
        /// constructor's changes.
        /// </summary>
        private readonly Vector3 _playerPos;
        private readonly Collider _waterCollider;
        private readonly int _waterLayer;

        public ShipwreckTests(HostFixture host)
        {
            _host = host;
            // xUnit builds a new instance for each test, so this save and the setup below run
            // before every test.
            _playerPos = _host.Host.Player.transform.position;
            _host.Host.Player.transform.position = Sea;
            ZNet.instance.m_dedicated = true;
            // The sea: water at the volume's level (30), ground at the world's base height (0).
            WaterVolume water = WaterVolume.Instances[0];
            // The collider and the layer change are both undone in Dispose.
            _waterCollider = water.gameObject.AddComponent<Collider>();
            _waterCollider.isTrigger = true;
            _waterLayer = water.gameObject.layer;
            water.gameObject.layer = LayerMask.NameToLayer("Water");
            // With every chance at zero, no wreck appears unless a test raises its own kind's
            // chance.
            foreach (string kind in Sections.Keys) Set(kind, "Spawn Chance", 0f);
        }

        public void Dispose()
        {
            // Destroying through Destructible rather than Object.Destroy goes through the wreck's
            // own destroy path, as the tests do.
            foreach (GameObject wreck in Wrecks(null)) wreck.GetComponent<Destructible>().Destroy(null);
            var unloaded = new List<ZDO>();
            int index = 0;
            // Also collects ZDOs of wrecks whose objects are not loaded, such as the one
            // PurgeRemovesOldUnseenWrecks leaves, so they do not carry into the next test.
            foreach (string kind in Sections.Keys) ZDOMan.instance.GetAllZDOsWithPrefabIterative(kind, unloaded, ref index);
            unloaded.ForEach(ZDOMan.instance.DestroyZDO);
            foreach (var pair in _saved) pair.Key.BoxedValue = pair.Value;
            // Clears any height override a test installed.
            WorldGenerator.instance.m_heightFunction = null;
            _waterCollider.gameObject.layer = _waterLayer;
            Object.Destroy(_waterCollider);
            ZNet.instance.m_dedicated = false;
            _host.Host.Player.transform.position = _playerPos;
            // Object.Destroy takes effect at the end of a frame, so these steps let the destroys
            // and restored settings settle before the next test.
            _host.Host.Step(2);
        }

        /// <summary>
        /// First throws when no entry has that section and key, so a misspelled key fails the test
        /// at once.
        /// </summary>
        private ConfigEntryBase Entry(string section, string key) =>
            _host.Host.Plugin.Config.First(e => e.Key.Section == section && e.Key.Key == key).Value;

        /// <summary>Sets an entry of the kind's section (or of the named section), to be restored after the test.</summary>
        private void Set(string kindOrSection, string key, object value)
        {
            // A kind name is translated through Sections; any other string, such as "Shipwreck -
            // Global", is used as the section itself.
            ConfigEntryBase entry = Entry(Sections.TryGetValue(kindOrSection, out string s) ? s : kindOrSection, key);
            if (!_saved.ContainsKey(entry)) _saved[entry] = entry.BoxedValue;
            entry.BoxedValue = value;
        }

        /// <summary>
        /// A null kind matches every kind in Sections; names are compared through
        /// Utils.GetPrefabName, so instance suffixes on spawned copies do not matter.
        /// </summary>
        private static List<GameObject> Wrecks(string kind) =>
            Object.FindObjectsOfType<ZNetView>().Select(v => v.gameObject)
                .Where(g => kind == null ? Sections.ContainsKey(Utils.GetPrefabName(g.name)) : Utils.GetPrefabName(g.name) == kind).ToList();

        /// <summary>Steps one-second frames until a wreck of the kind is in the world, or the time is up.</summary>
        private GameObject StepUntilSpawned(string kind, int seconds = 900)
        {
            // Stops as soon as one wreck exists; with the default 900 one-second steps, a kind
            // that never spawns costs fifteen game minutes and the method returns null.
            for (int i = 0; i < seconds && Wrecks(kind).Count == 0; i++) _host.Host.Step(1f);
            return Wrecks(kind).FirstOrDefault();
        }

        private static ZDO Zdo(GameObject wreck) => wreck.GetComponent<ZNetView>().GetZDO();

        /// <summary>
        /// Whole seconds of network time, the unit the spawn-time and destroy-at ZDO fields are
        /// compared in.
        /// </summary>
        private static long NowSeconds() => ZNet.instance.GetTime().Ticks / TimeSpan.TicksPerSecond;

        private static Container ActiveContainer(GameObject wreck, string path) => wreck.transform.Find(path).GetComponent<Container>();

        [Fact]
        public void ShipwreckSectionsAreBoundAndSynced()
        {
            string cfg = System.IO.File.ReadAllText(_host.ConfigPath);
            Assert.Contains("[Shipwreck - Global]", cfg);
            // Carriage returns are stripped so the header-then-newline check passes with either
            // line ending.
            foreach (string section in Sections.Values) Assert.Contains("[" + section + "]\n", cfg.Replace("\r", ""));

            // The sync object is read from a static field of the plug-in class by reflection.
            var sync = (ServerSync.ConfigSync)HarmonyLib.AccessTools.Field(typeof(Artisan_Mastery.Artisan_MasteryPlugin), "ConfigSync").GetValue(null);
            var synced = sync.AllConfigs.Select(c => c.BaseConfig).ToHashSet();
            var entries = _host.Host.Plugin.Config.Where(e => e.Key.Section.StartsWith("Shipwreck - ")).Select(e => e.Value).ToList();
            // One global entry plus thirteen per kind: 1 + 6 × 13 = 79 entries under "Shipwreck -
            // " sections.
            Assert.Equal(1 + 6 * 13, entries.Count);
            Assert.All(entries, e => Assert.Contains(e, synced));
        }

        [Fact]
        public void SpawnsNearPlayerOnDeepWaterWithVariantSizeAndPin()
        {
            Set(Full, "Spawn Chance", 1f);
            GameObject wreck = StepUntilSpawned(Full);
            Assert.NotNull(wreck);
            // One more second after the spawn before checking the container and pin.
            _host.Host.Step(1f);

            Vector3 pos = wreck.transform.position;
            float distance = Vector2.Distance(new Vector2(pos.x, pos.z), new Vector2(Sea.x, Sea.z));
            // Horizontal distance only; the wreck must land between 60 and 160 m from the sea
            // point.
            Assert.InRange(distance, 60f, 160f);
            // Water level 30 plus 0.05, compared to three decimals.
            Assert.Equal(30.05f, pos.y, 3);
            // Spawn time must fall within the last three seconds of network time.
            Assert.InRange(Zdo(wreck).GetLong("HH_Shipwreck_SpawnTime"), NowSeconds() - 3, NowSeconds());

            int variant = Zdo(wreck).GetInt("wc_container_variant", -1);
            var active = new[] { "Container_1", "Container_2", "Container_3" }.Where(n => wreck.transform.Find(n).gameObject.activeSelf).ToList();
            // Exactly one of the three holds is active and it is the one the stored variant picks;
            // for example variant 0 leaves only Container_1 active. A missing variant reads -1 and
            // gives Container_0, which fails.
            Assert.Equal(new[] { "Container_" + (variant + 1) }, active);
            Inventory inventory = ActiveContainer(wreck, active[0]).GetInventory();
            Assert.Equal((6, 3), (inventory.GetWidth(), inventory.GetHeight()));

            // Exactly one pin must carry this icon name, otherwise Single fails.
            Minimap.PinData pin = Assert.Single(Minimap.instance.GetPins(), p => p.m_icon != null && p.m_icon.name == "PinShipwreckShip_DO");
            Assert.Equal(pos, pin.m_pos);
            wreck.transform.position = pos + new Vector3(10f, 0f, 0f);
            // Six one-second steps give the pin time to follow the moved wreck.
            _host.Host.Step(6, 1f);
            Assert.Equal(wreck.transform.position, pin.m_pos);
            wreck.GetComponent<Destructible>().Destroy(null);
            _host.Host.Step(1f);
            // Destroying the wreck must remove its pin from the map.
            Assert.DoesNotContain(pin, Minimap.instance.GetPins());
        }

        [Fact]
        public void NoSpawnOnShallowWaterNearShoreOrWhenDisabled()
        {
            Set(Full, "Spawn Chance", 1f);
            // Shallow: half a metre of water everywhere; the full ship needs 6.
            WorldGenerator.instance.m_heightFunction = (x, z) => 29.5f;
            // Nothing spawns here, so each call runs its full 900 steps before returning null.
            Assert.Null(StepUntilSpawned(Full));
            // Near shore: a lagoon 150 m wide around the player; the full ship needs 100 m of sea around it.
            WorldGenerator.instance.m_heightFunction = (x, z) => new Vector2(x - Sea.x, z - Sea.z).magnitude > 150f ? 40f : 0f;
            // Ground is 0 within 150 m of the sea point and 40 beyond, above the water at 30, so
            // the sea around the player is too narrow for the full ship.
            Assert.Null(StepUntilSpawned(Full));
            WorldGenerator.instance.m_heightFunction = null;
            // With the height override cleared and chance still 1, only the global switch stops
            // the spawn.
            Set("Shipwreck - Global", "Enabled", false);
            Assert.Null(StepUntilSpawned(Full));
        }

        [Fact]
        public void MaxInWorldHoldsUntilDestroyedMarksKilled()
        {
            Set(Front, "Spawn Chance", 1f);
            GameObject first = StepUntilSpawned(Front);
            Assert.NotNull(first);
            // After 700 more seconds at full chance there is still one forepart, so the in-world
            // limit blocks further spawns.
            _host.Host.Step(700, 1f);
            Assert.Single(Wrecks(Front));

            ZDO zdo = Zdo(first);
            first.GetComponent<Destructible>().Destroy(null);
            // Read before any step, so the killed mark is written during Destroy itself.
            Assert.Equal(1, zdo.GetInt("HH_Shipwreck_Killed"));
            _host.Host.Step(1f);
            Assert.Empty(Wrecks(Front));
            // Once the first is gone, a new one may spawn within 700 seconds.
            Assert.NotNull(StepUntilSpawned(Front, 700));
        }

        [Fact]
        public void LootComesFromTheLootTableNotThePrefabTable()
        {
            Set(Front, "Spawn Chance", 1f);
            Set(Front, "Container Loot Min", 2);
            Set(Front, "Container Loot Max", 3);
            // Two one-line loot entries, separated by a newline as the config stores them.
            Set(Front, "Loot Table", "Ruby,1,1,1\nChain,1,1,1");
            GameObject wood = ObjectDB.instance.GetItemPrefab("Wood");
            Container[] own = ZNetScene.instance.GetPrefab(Front).GetComponentsInChildren<Container>(true);
            // Wood with weight 1000 is added to the prefab's own tables, so if those tables were
            // used Wood would almost surely show up; the asserts below allow only Ruby and Chain.
            foreach (Container c in own) c.m_defaultItems.m_drops.Add(new DropTable.DropData { m_item = wood, m_stackMin = 1, m_stackMax = 1, m_weight = 1000f });
            try
            {
                GameObject wreck = StepUntilSpawned(Front);
                Assert.NotNull(wreck);
                List<ItemDrop.ItemData> items = ActiveContainer(wreck, "Container").GetInventory().GetAllItems();
                Assert.NotEmpty(items);
                Assert.All(items, i => Assert.Contains(i.m_dropPrefab.name, new[] { "Ruby", "Chain" }));
                // Total stack count must lie within the configured minimum and maximum, 2 to 3.
                Assert.InRange(items.Sum(i => i.m_stack), 2, 3);
            }
            finally
            {
                // The prefab is shared with later tests, so the added Wood is removed even when an
                // assert fails.
                foreach (Container c in own) c.m_defaultItems.m_drops.RemoveAll(d => d.m_item == wood);
            }
        }

        [Fact]
        public void EmptiedOrClosedEmptyWrecksAreKilledAndRemovedAfterTheirDelay()
        {
            Set(Front, "Spawn Chance", 1f);
            Set(CrateSmall, "Spawn Chance", 1f);
            GameObject ship = StepUntilSpawned(Front);
            GameObject crate = StepUntilSpawned(CrateSmall);
            Assert.NotNull(ship);
            Assert.NotNull(crate);

            // Closing the emptied ship marks it killed at once and removes it after 60 s.
            Container hold = ActiveContainer(ship, "Container");
            // Opens the hold as the player, so hiding the inventory below counts as closing it.
            Assert.True(hold.Interact(_host.Host.Player, false, false));
            hold.GetInventory().RemoveAll();
            InventoryGui.instance.Hide();
            Assert.Equal(1, Zdo(ship).GetInt("HH_Shipwreck_Killed"));
            // The removal time is set to sixty seconds after closing.
            Assert.Equal(NowSeconds() + 60, Zdo(ship).GetLong("HH_Shipwreck_DestroyAt"));
            _host.Host.Step(50, 1f);
            // A destroyed Unity object compares equal to null, so these checks show whether the
            // wreck still exists: present at 50 s, gone after 65 s.
            Assert.True(ship != null);
            _host.Host.Step(15, 1f);
            Assert.True(ship == null);

            // A crate emptied without closing is found by the watcher and removed at once.
            ZDO crateZdo = Zdo(crate);
            crate.GetComponent<Container>().GetInventory().RemoveAll();
            // Six seconds give the watcher a chance to notice the emptied crate.
            _host.Host.Step(6, 1f);
            Assert.Equal(1, crateZdo.GetInt("HH_Shipwreck_Killed"));
            Assert.True(crate == null);
        }

        [Fact]
        public void PurgeRemovesOldUnseenWrecks()
        {
            Set(CrateSmall, "Spawn Chance", 1f);
            GameObject crate = StepUntilSpawned(CrateSmall);
            Assert.NotNull(crate);
            // Back to zero so no new crate spawns during the long wait.
            Set(CrateSmall, "Spawn Chance", 0f);
            ZDOID uid = Zdo(crate).m_uid;
            // The player sails away and the crate's zone unloads: its ZDO stays in the world.
            Object.Destroy(crate);
            _host.Host.Step(1f);
            Assert.NotNull(ZDOMan.instance.GetZDO(uid));

            // Seventeen game minutes of steps, after which the purge has removed the ZDO.
            _host.Host.Step(17 * 60, 1f);
            Assert.Null(ZDOMan.instance.GetZDO(uid));
        }

        [Fact]
        public void LootTableDrawerKeepsValidLinesOnly()
        {
            var entry = (ConfigEntry<string>)Entry(Sections[CrateSmall], "Loot Table");
            // The drawer is found by reflection: the tag is matched by its type name and its
            // CustomDrawer field read as a delegate.
            object attributes = entry.Description.Tags.Single(t => t.GetType().Name == "ConfigurationManagerAttributes");
            var drawer = (Action<ConfigEntryBase>)attributes.GetType().GetField("CustomDrawer").GetValue(attributes);
            // Mixes CRLF and LF endings, a blank line, lines starting with '#' and '//', and a
            // padded line with a fifth field.
            Set(CrateSmall, "Loot Table", "Ruby,1,2,3\r\n\n# note\n// old\n  Chain , 1 , 1 , 5 , extra\r\n");
            drawer(entry);
            // The drawer rewrites the value: comment and blank lines dropped, spaces trimmed, the
            // extra field cut, lines joined with "\n".
            Assert.Equal("Ruby,1,2,3\nChain,1,1,5", entry.Value);
        }
    }
}
