/*
 * Tests the galleon's upgrade table and the parts it drives, each by spawning a fresh galleon at
 * the player and interacting with its children by path. Install gives the item and then uses the
 * table, which consumes it. The tests then read the ZDO flags, child visibility, ship tuning, HUD
 * messages and NPC chat lines. Config changes go through the plug-in's own entries and are
 * switched back in finally blocks, because Dispose restores no config. Dispose destroys the ships
 * and the effects they spawned, and empties the inventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Artisan_Mastery;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Shares the host fixture with the other test classes, and xUnit runs tests in the same
    /// collection one after another.
    /// </summary>
    [Collection("Host")]
    public class GalleonUpgradeTests : IDisposable
    {
        private const string Hull = "UpgradeShipGalleonHull_DO";
        private const string Sail = "UpgradeShipGalleonSail_DO";

        private readonly HostFixture _host;
        private readonly List<GameObject> _ships = new();

        public GalleonUpgradeTests(HostFixture host)
        {
            _host = host;
        }

        private static Player Player => Player.m_localPlayer;
        private static GameObject Prefab => ZNetScene.instance.GetPrefab("ShipGalleon_DO");
        /// <summary>
        /// Uses Last, so it throws if no message was ever shown.
        /// </summary>
        private static string LastMessage => MessageHud.instance.m_shownMessages.Last();

        private GameObject Spawn()
        {
            GameObject ship = UnityEngine.Object.Instantiate(Prefab, Player.transform.position, Quaternion.identity);
            _ships.Add(ship);
            return ship;
        }

        /// <summary>The area is unloaded and loaded again: the instance goes, the ZDO stays and a new instance takes it.</summary>
        private GameObject Reload(GameObject ship)
        {
            // The ZDO is taken before the instance is destroyed.
            ZDO zdo = Zdo(ship);
            UnityEngine.Object.Destroy(ship);
            _ships.Remove(ship);
            // With these statics set, the next ZNetView to wake adopts the existing ZDO instead of
            // making a new one. The flag is cleared right after, so later spawns get fresh ZDOs.
            ZNetView.m_useInitZDO = true;
            ZNetView.m_initZDO = zdo;
            GameObject again = Spawn();
            ZNetView.m_useInitZDO = false;
            return again;
        }

        private static ZDO Zdo(GameObject ship) => ship.GetComponent<ZNetView>().GetZDO();

        private static T At<T>(GameObject ship, string path) => ship.transform.Find(path).GetComponent<T>();

        private static bool Shown(GameObject ship, string path) => ship.transform.Find(path).gameObject.activeSelf;

        private static void Give(string item, int stack = 1) => Player.GetInventory().AddItem(item, stack, 1, 0, 0L, "");

        /// <summary>
        /// Sums stack sizes across entries. It expects every item to have a drop prefab.
        /// </summary>
        private static int Count(string item) => Player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == item).Sum(i => i.m_stack);

        private static void Install(GameObject ship, string item)
        {
            Give(item);
            // The table must accept the interaction. Tests then check that the item was consumed.
            Assert.True(At<ShipUpgradeTable>(ship, "Interactive/UpgradeTable").Interact(Player, false, false));
        }

        /// <summary>
        /// Collects the chat lines spoken by this particular GameObject, in the order they were
        /// said.
        /// </summary>
        private static List<string> Said(GameObject talker) =>
            Chat.instance.m_npcTexts.Where(t => t.m_talker == talker).Select(t => t.m_text).ToList();

        /// <summary>Sets the .cfg entry the way a configuration manager does; the plug-in's change handlers apply it.</summary>
        private void SetConfig(string key, string value) =>
            _host.Host.Plugin.Config.First(p => p.Key.Key == key).Value.SetSerializedValue(value);

        public void Dispose()
        {
            foreach (GameObject ship in _ships.Where(s => s != null)) ZNetScene.instance.Destroy(ship);
            // The install and remove effects the table spawned.
            foreach (ZNetView fx in UnityEngine.Object.FindObjectsOfType<ZNetView>().Where(v => v.name.Contains("ship_galleon_"))) ZNetScene.instance.Destroy(fx.gameObject);
            // Also removes refunds and filler stones, so every test starts with an empty
            // inventory.
            Player.GetInventory().RemoveAll();
        }

        [Fact]
        public void TableInstallsTheHeldUpgradeAndAppliesItsEffects()
        {
            GameObject ship = Spawn();
            ZDO zdo = Zdo(ship);
            Ship s = ship.GetComponent<Ship>();
            var table = At<ShipUpgradeTable>(ship, "Interactive/UpgradeTable");
            // The base factors are captured before the sail is installed, so its multipliers can
            // be checked.
            float sailForce = s.m_sailForceFactor, stear = s.m_stearForce, stearVel = s.m_stearVelForceFactor;

            // Using the table without an upgrade item still returns true but only shows the
            // missing message.
            Assert.True(table.Interact(Player, false, false));
            Assert.Equal("$upgrade_ship_missing_DO", LastMessage);
            Assert.False(Shown(ship, "Upgrades/Hull"));

            Install(ship, Hull);
            Assert.True(zdo.GetBool("upgrade_hull"));
            Assert.Equal(0, Count(Hull));
            Assert.True(Shown(ship, "Upgrades/Hull"));
            Assert.Equal("$upgrade_ship_installed_hull_DO", LastMessage);
            // The hull adds 1000 to the prefab's maximum health and makes the ship ready for
            // Ashlands.
            Assert.Equal(Prefab.GetComponent<WearNTear>().m_health + 1000f, ship.GetComponent<WearNTear>().m_health);
            Assert.True(s.m_ashlandsReady);
            Assert.Equal("ShipGalleonArmorAshlandsDO", At<Renderer>(ship, "Ship/x_Armor").sharedMaterials[0].name);

            Install(ship, Sail);
            // Sail multipliers: 1.30 on sail force, 1.15 on both steering values, compared to 5
            // decimals.
            Assert.Equal(sailForce * 1.30f, s.m_sailForceFactor, 5);
            Assert.Equal(stear * 1.15f, s.m_stearForce, 5);
            Assert.Equal(stearVel * 1.15f, s.m_stearVelForceFactor, 5);

            // Installing the cannon swaps the closed shutters for the open ones.
            Assert.True(Shown(ship, "Upgrades/Shutters/ShuttersClosed"));
            Install(ship, "UpgradeShipGalleonCannon_DO");
            Assert.True(Shown(ship, "Upgrades/Shutters/ShuttersOpen"));
            Assert.False(Shown(ship, "Upgrades/Shutters/ShuttersClosed"));

            Install(ship, Hull);
            Assert.Equal("$upgrade_ship_alreadyinstalled_DO", LastMessage);
            // A duplicate install is refused and the item stays in the inventory.
            Assert.Equal(1, Count(Hull));
        }

        [Fact]
        public void SailColourButtonsRecolourTheSailOnlyOnceItIsInstalled()
        {
            GameObject ship = Spawn();
            ZDO zdo = Zdo(ship);
            var red = At<ShipSailColorButton>(ship, "Upgrades/Sail/Colors/Red");

            // Before the sail is installed the colour button stores no colour and the sails keep
            // their base material.
            red.Interact(Player, false, false);
            Assert.Equal("", zdo.GetString("upgrade_sail_color"));
            Assert.All(Art.GalleonSails, p => Assert.Equal("SailBase", At<Renderer>(ship, p).sharedMaterials[0].name));

            Install(ship, Sail);
            Assert.True(red.Interact(Player, false, false));
            Assert.Equal("Red", zdo.GetString("upgrade_sail_color"));
            Assert.All(Art.GalleonSails, p => Assert.Equal("ShipGalleonSailRedDO", At<Renderer>(ship, p).sharedMaterials[0].name));
        }

        [Fact]
        public void RemoveButtonClearsEveryUpgradeAndRefundsTheItems()
        {
            GameObject ship = Spawn();
            ZDO zdo = Zdo(ship);
            Install(ship, Hull);
            Install(ship, Sail);
            At<ShipSailColorButton>(ship, "Upgrades/Sail/Colors/Red").Interact(Player, false, false);
            // A nonzero state is set so that removal can be seen to reset it to 0.
            zdo.Set(ZDOVars.s_state, 1);

            Assert.True(At<ShipUpgradeRemoveButton>(ship, "Interactive/UpgradeTable/Remove").Interact(Player, false, false));
            Assert.All(ShipUpgradeTable.GetUpgradeKeyInfos(), i => Assert.False(zdo.GetBool(i.ZdoKey), i.ZdoKey));
            Assert.Equal("White", zdo.GetString("upgrade_sail_color"));
            Assert.Equal(0, zdo.GetInt(ZDOVars.s_state));
            Assert.Equal(1, Count(Hull));
            Assert.Equal(1, Count(Sail));
            // Only the two installed items are refunded.
            Assert.Equal(2, Player.GetInventory().NrOfItems());
            Assert.Equal("$upgrade_ship_remove_success_DO", LastMessage);
            Assert.False(Shown(ship, "Upgrades/Hull"));
        }

        [Fact]
        public void RemoveButtonRefusesWithAFullInventoryAndWhenSwitchedOff()
        {
            GameObject ship = Spawn();
            ZDO zdo = Zdo(ship);
            var remove = At<ShipUpgradeRemoveButton>(ship, "Interactive/UpgradeTable/Remove");
            Install(ship, Hull);
            Install(ship, Sail);
            // A large stone stack is added so the refund has no room.
            Give("Stone", 50 * 32);

            Assert.True(remove.Interact(Player, false, false));
            Assert.Equal("$upgrade_ship_remove_no_space_DO", LastMessage);
            // The failed removal leaves the upgrades installed.
            Assert.True(zdo.GetBool("upgrade_hull"));

            Player.GetInventory().RemoveAll();
            SetConfig("Enable Upgrade Removal", "Off");
            try
            {
                Assert.False(remove.gameObject.activeSelf);
                // With removal off, the button is hidden, yet Interact still returns true, shows
                // the disabled message and refunds nothing.
                Assert.True(remove.Interact(Player, false, false));
                Assert.Equal("$upgrade_ship_remove_disabled_DO", LastMessage);
                Assert.True(zdo.GetBool("upgrade_hull"));
                Assert.Equal(0, Player.GetInventory().NrOfItems());
            }
            finally
            {
                SetConfig("Enable Upgrade Removal", "On");
            }
            // Turning the option back On shows the button again.
            Assert.True(remove.gameObject.activeSelf);
        }

        [Fact]
        public void ResetCommandClearsAllSixteenUpgradesOnLoadedShips()
        {
            GameObject ship = Spawn();
            ZDO zdo = Zdo(ship);
            List<ShipUpgradeTable.UpgradeKeyInfo> upgrades = ShipUpgradeTable.GetUpgradeKeyInfos();
            // Every upgrade the table knows is installed through the table.
            foreach (ShipUpgradeTable.UpgradeKeyInfo upgrade in upgrades) Install(ship, upgrade.ItemPrefabName);
            Assert.All(upgrades, i => Assert.True(zdo.GetBool(i.ZdoKey), i.ZdoKey));
            Assert.All(Art.GalleonUpgrades, n => Assert.True(Shown(ship, "Upgrades/" + n), n));

            _host.Host.RunCommand("ship_upgrades_reset");

            Assert.Equal(16, upgrades.Count);
            Assert.All(upgrades, i => Assert.False(zdo.GetBool(i.ZdoKey), i.ZdoKey));
            Assert.All(Art.GalleonUpgrades, n => Assert.False(Shown(ship, "Upgrades/" + n), n));
            // The reset also reverses the hull's effects: health returns to the prefab value and
            // Ashlands readiness is cleared.
            Assert.Equal(Prefab.GetComponent<WearNTear>().m_health, ship.GetComponent<WearNTear>().m_health);
            Assert.False(ship.GetComponent<Ship>().m_ashlandsReady);
        }

        [Fact]
        public void PropsButtonRemovesAndRestoresPropsAndTheStateSurvivesAReload()
        {
            GameObject ship = Spawn();
            var button = At<ShipRemovePropsButton>(ship, "Interactive/UpgradeTable/RemoveProps");
            Assert.Equal("$ship_galleon_props_remove_hover_name_DO", button.GetHoverName());

            Assert.True(button.Interact(Player, false, false));
            Assert.False(Shown(ship, "Props"));
            Assert.Equal("$ship_galleon_props_restore_hover_name_DO", button.GetHoverName());

            // The hidden props state lives in the ZDO, so it survives the reload. The button is
            // fetched again from the new instance.
            ship = Reload(ship);
            Assert.False(Shown(ship, "Props"));
            button = At<ShipRemovePropsButton>(ship, "Interactive/UpgradeTable/RemoveProps");
            Assert.True(button.Interact(Player, false, false));
            Assert.True(Shown(ship, "Props"));
            Assert.Equal("$ship_galleon_props_remove_hover_name_DO", button.GetHoverName());
        }

        [Fact]
        public void ParrotSpeaksTheGalleonCycleAndIsHiddenWhenSwitchedOff()
        {
            GameObject ship = Spawn();
            GameObject parrot = ship.transform.Find("Interactive/UpgradeTable/Parrot").gameObject;
            Install(ship, Hull);
            // Steps until the parrot has said seven lines, with at most 1000 steps.
            for (int i = 0; i < 1000 && Said(parrot).Count < 7; i++) _host.Host.Step();

            var expected = Enumerable.Range(1, 6).Select(n => "$parrot_general_text_" + n + "_DO").Append("$parrot_upgrade_hull_installed_text_DO");
            // The order is not fixed, so both lists are sorted: the six general lines plus the
            // hull line.
            Assert.Equal(expected.OrderBy(t => t), Said(parrot).Take(7).OrderBy(t => t));

            // A night parrot (inverted 0.2 to 0.8) is silent at noon and speaks at night.
            RandomSpeak speak = parrot.GetComponent<RandomSpeak>();
            (speak.m_invertTod, speak.m_minTOD, speak.m_maxTOD) = (true, 0.2f, 0.8f);
            int said = Said(parrot).Count;
            // The day fraction of 0.5, which the finally restores, lies inside 0.2–0.8. The
            // inverted parrot stays silent there.
            _host.Host.Step(200);
            Assert.Equal(said, Said(parrot).Count);
            // 0.9 lies outside the inverted range, so the parrot speaks.
            EnvMan.instance.m_dayFraction = 0.9f;
            try { _host.Host.Step(200); }
            finally { EnvMan.instance.m_dayFraction = 0.5f; }
            Assert.True(Said(parrot).Count > said);

            SetConfig("Enable Ship Parrot", "Off");
            try
            {
                Assert.False(parrot.activeSelf);
                // Turning the option off also hides the parrot on the prefab, not just on the
                // spawned ship.
                Assert.False(Prefab.transform.Find("Interactive/UpgradeTable/Parrot").gameObject.activeSelf);
            }
            finally
            {
                SetConfig("Enable Ship Parrot", "On");
            }
            Assert.True(parrot.activeSelf);
        }

        [Fact]
        public void AnnouncerReportsInstallsAndColoursUnlessSwitchedOff()
        {
            GameObject ship = Spawn();
            GameObject announcer = ship.transform.Find("Interactive/UpgradeTable/Announcer").gameObject;
            Install(ship, Sail);
            Assert.Equal("$parrot_upgrade_sail_installed_text_DO", Said(announcer).Last());
            At<ShipSailColorButton>(ship, "Upgrades/Sail/Colors/Red").Interact(Player, false, false);
            Assert.Equal("$parrot_sail_color_red_text_DO", Said(announcer).Last());

            SetConfig("Enable Ship Announcer", "Off");
            try
            {
                int before = Said(announcer).Count;
                Install(ship, Hull);
                At<ShipSailColorButton>(ship, "Upgrades/Sail/Colors/Blue").Interact(Player, false, false);
                Assert.True(Zdo(ship).GetBool("upgrade_hull"));
                // With the announcer off, the install and colour change still happen, but no new
                // line is spoken.
                Assert.Equal(before, Said(announcer).Count);
            }
            finally
            {
                SetConfig("Enable Ship Announcer", "On");
            }
        }

        [Fact]
        public void SailsFoldWithTheSpeedSetting()
        {
            GameObject ship = Spawn();
            Ship s = ship.GetComponent<Ship>();
            Transform sail = ship.transform.Find(Art.GalleonSails[0]);
            Cloth cloth = sail.GetComponent<Cloth>();

            // A new ship has not been set to move. After 60 steps its sails are folded to 0.1
            // height and their cloth is off.
            _host.Host.Step(60);
            Assert.Equal(0.1f, sail.localScale.y, 3);
            Assert.False(cloth.enabled);

            s.ApplyControlls(Ship.Speed.Half);
            _host.Host.Step(40);
            Assert.Equal(0.5f, sail.localScale.y, 3);
            // Unfolding replaces the Cloth component: the old one is destroyed and the new one is
            // enabled with a nonzero acceleration.
            Cloth fresh = sail.GetComponent<Cloth>();
            Assert.True(cloth == null);
            Assert.True(fresh.enabled);
            Assert.NotEqual(Vector3.zero, fresh.externalAcceleration);

            s.ApplyControlls(Ship.Speed.Full);
            _host.Host.Step(60);
            // Full speed unfolds the sail to its whole height of 1.
            Assert.Equal(1f, sail.localScale.y, 3);
        }
    }
}
