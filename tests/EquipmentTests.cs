/*
 * Exercises the galleon's equipment by spawning a ship with chosen upgrade flags already set in
 * its ZDO, then calling the parts' Interact methods or feeding ZInput as a player would. After
 * each step of the shared host simulation, the tests check transforms, inventory, ZDO values and
 * HUD messages. Every test works on the one local player and the host's world, so the helpers
 * record what they create or change: objects, added components, items and first-seen config
 * values. Dispose undoes all of it and puts the player back before the next test in the
 * collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Artisan_Mastery;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>The galleon's equipment (J20–J28), used as a player would.</summary>
    [Collection("Host")]
    public class EquipmentTests : IDisposable
    {
        /// <summary>
        /// Private field on Character, read and written by reference. Teleport tests raise it to
        /// 100 first and then check that it was lowered to the landing height, which shows that no
        /// fall distance was carried over.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, float> MaxAirAltitude = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");

        private readonly HostFixture _host;
        /// <summary>
        /// The same Player instance serves every test in the collection, so anything a test changes
        /// on it has to be undone in Dispose.
        /// </summary>
        private readonly Player _player = Player.m_localPlayer;
        private readonly Vector3 _playerStart;
        private readonly List<GameObject> _spawned = new();
        private readonly List<Component> _spawnedParts = new();
        private readonly List<ItemDrop.ItemData> _items = new();
        /// <summary>
        /// Holds the serialized value each config entry had before its first SetConfig call in this
        /// test, so that Dispose can restore it.
        /// </summary>
        private readonly Dictionary<BepInEx.Configuration.ConfigEntryBase, string> _config = new();

        public EquipmentTests(HostFixture host)
        {
            _host = host;
            // Taken in the constructor, before any test moves the player, so that Dispose can
            // return the player here.
            _playerStart = _player.transform.position;
        }

        public void Dispose()
        {
            // Aim mode is stopped first in case a test ended while still aiming, as
            // CannonCooldownOwnerOptionAndMissingAmmo would if its Escape check failed.
            CannonAimController.StopAimMode("test end");
            // The Where skips entries that Unity already treats as destroyed.
            foreach (GameObject go in _spawned.Where(g => g != null)) ZNetScene.instance.Destroy(go);
            // Parts added to objects that already existed are removed with plain Object.Destroy,
            // leaving the objects they were added to in place.
            foreach (Component part in _spawnedParts) Object.Destroy(part);
            foreach (ItemDrop.ItemData item in _items) _player.GetInventory().RemoveItem(item);
            // The signal-tool test equips an item, so the right-hand slot is cleared by reflection
            // and no longer refers to an item that was just removed.
            AccessTools.Field(typeof(Humanoid), "m_rightItem").SetValue(_player, null);
            foreach (var pair in _config) pair.Key.SetSerializedValue(pair.Value);
            // Removes the height override that Shoreline installs.
            WorldGenerator.instance.m_heightFunction = null;
            _player.transform.position = _playerStart;
            _player.SetLookDir(Vector3.forward);
            // Two steps let the deferred destroys and restored values settle before the next test
            // starts.
            _host.Host.Step(2);
        }

        private GameObject Spawn(Vector3 position, params string[] upgrades)
        {
            GameObject ship = Object.Instantiate(ZNetScene.instance.GetPrefab("ShipGalleon_DO"), position, Quaternion.identity);
            _spawned.Add(ship);
            // Each upgrade name is written as a true bool in the ship's ZDO. The 30 steps that
            // follow let the ship act on these flags before the caller looks up children under
            // Upgrades/.
            foreach (string upgrade in upgrades) ship.GetComponent<ZNetView>().GetZDO().Set(upgrade, true);
            _host.Host.Step(30);
            return ship;
        }

        private ItemDrop.ItemData Give(string prefab)
        {
            // The item is added with a stack of 1, quality 1, variant 0 and no crafter. It is
            // tracked so that Dispose can take it back out.
            ItemDrop.ItemData item = _player.GetInventory().AddItem(prefab, 1, 1, 0, 0L, "");
            _items.Add(item);
            return item;
        }

        /// <summary>
        /// Counts inventory entries, not stack sizes. Items with no drop prefab are skipped, such
        /// as the ones the anvil test builds by hand.
        /// </summary>
        private int Count(string prefab) => _player.GetInventory().GetAllItems().Count(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);

        private void SetConfig(string key, string value)
        {
            var entry = _host.Host.Plugin.Config.First(p => p.Key.Key == key).Value;
            // Only the first change to an entry records its value, so a second SetConfig in the
            // same test cannot overwrite the original.
            if (!_config.ContainsKey(entry)) _config[entry] = entry.GetSerializedValue();
            entry.SetSerializedValue(value);
        }

        private List<GameObject> Clones(string prefab)
        {
            // Matches Unity's "(Clone)" name suffix on networked objects. Every match is also
            // queued for destruction in Dispose.
            List<GameObject> found = Object.FindObjectsOfType<ZNetView>().Select(v => v.gameObject).Where(g => g.name == prefab + "(Clone)").ToList();
            _spawned.AddRange(found);
            return found;
        }

        private void Press(string button)
        {
            // The button is added, then one step runs so the press is handled within that frame.
            ZInput.PressedButtons.Add(button);
            _host.Host.Step(1);
        }

        /// <summary>The sea (level 30, its volume on the Water layer) with land from 15 m off the left of a galleon at x 2000.</summary>
        private void Shoreline()
        {
            // Takes the first registered water volume.
            GameObject water = WaterVolume.Instances[0].gameObject;
            water.layer = LayerMask.NameToLayer("Water");
            // A collider is added only when none exists, and it is recorded so Dispose can remove
            // it.
            if (water.GetComponent<Collider>() == null) _spawnedParts.Add(water.AddComponent<Collider>());
            // Height 31 lies 1 above the sea at 30, and 0 lies below it. With the ship at x 2000,
            // only its left side, toward lower x, faces land.
            WorldGenerator.instance.m_heightFunction = (x, z) => x < 1985f ? 31f : 0f;
        }

        private static string LastMessage => MessageHud.instance.m_shownMessages.LastOrDefault();

        /// <summary>
        /// Passes when the two points lie closer than the tolerance, which is 0.01 m unless given.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f) =>
            Assert.True((expected - actual).magnitude < tolerance, $"expected {expected.x},{expected.y},{expected.z} got {actual.x},{actual.y},{actual.z}");

        [Fact]
        public void CannonAimsWithinLimitsFiresAlongTheAimAndShowsCooldown()
        {
            // Each test spawns its ship at its own position. The left bottom cannon is used
            // because its limits are the ones asserted below.
            Transform cannon = Spawn(new Vector3(0f, 30f, 500f), "upgrade_cannon").transform.Find("Upgrades/Cannon/CannonLeftBot_1");
            Give("CannonballStone_DO");
            Give("CannonballStone_DO");
            SetConfig("Enable Cannon Owner", "On");

            Assert.True(cannon.GetComponent<CannonFireInteract>().Interact(_player, false, false));
            Assert.True(CannonAimController.Active);
            // The mouse delta is far beyond the limits, so the asserts below show clamping: yaw
            // stops at 20 and pitch at -10.
            ZInput.MouseDelta = new Vector2(500f, -500f);
            _host.Host.Step(1);
            // Bottom cannons: yaw at most 20, pitch at least -10.
            Assert.True(cannon.Find("BasePivot").localRotation == Quaternion.Euler(0f, 20f, 0f));
            Assert.True(cannon.Find("BasePivot/BarrelPivot").localRotation == Quaternion.Euler(0f, 0f, -10f));
            Near(cannon.Find("AimPoint").position, GameCamera.instance.transform.position);
            // The aim is captured before firing so that it can be compared with the direction of
            // the shot's velocity.
            Vector3 aim = GameCamera.instance.transform.forward;

            Press("Attack");
            Assert.Equal(1, Count("CannonballStone_DO"));
            Projectile shot = Assert.Single(Clones("projectile_cannonball_stone_DO")).GetComponent<Projectile>();
            Assert.True(Vector3.Distance(shot.transform.position, cannon.Find("Muzzle").position) < 0.5f);
            // The shot must fly within 0.5 degrees of the camera's forward direction, at a speed
            // of 60.
            Assert.True(Vector3.Angle(aim, shot.m_vel) < 0.5f && Mathf.Abs(shot.m_vel.magnitude - 60f) < 0.01f);
            Assert.Same(_player, shot.m_owner);
            Assert.Single(Clones("fx_cannonball_basic_shot_DO"));
            Assert.True(cannon.Find("Cooldown").gameObject.activeSelf);

            Vector3 before = shot.transform.position;
            _host.Host.Step(1);
            // One step moves the shot by its velocity times 0.02, so a host step here is 0.02 s.
            // At 60 m/s that is 1.2 m per step.
            Near(before + shot.m_vel * 0.02f, shot.transform.position);
            // Roughly 156 steps after the shot, about 3.1 s, the cooldown marker is expected to be
            // hidden.
            _host.Host.Step(155);
            Assert.False(cannon.Find("Cooldown").gameObject.activeSelf);

            // Use leaves aim mode, and both pivots return to their rest rotation.
            Press("Use");
            Assert.False(CannonAimController.Active);
            Assert.True(cannon.Find("BasePivot").localRotation == Quaternion.identity);
            Assert.True(cannon.Find("BasePivot/BarrelPivot").localRotation == Quaternion.identity);
        }

        [Fact]
        public void CannonCooldownOwnerOptionAndMissingAmmo()
        {
            Transform cannon = Spawn(new Vector3(0f, 30f, 600f), "upgrade_cannon").transform.Find("Upgrades/Cannon/CannonLeftBot_1");
            Give("CannonballStone_DO");
            Give("CannonballStone_DO");
            // With the option Off, the projectile is expected to have no owner.
            SetConfig("Enable Cannon Owner", "Off");
            cannon.GetComponent<CannonFireInteract>().Interact(_player, false, false);
            _host.Host.Step(1);

            Press("Attack");
            Assert.Null(Assert.Single(Clones("projectile_cannonball_stone_DO")).GetComponent<Projectile>().m_owner);
            // A second shot during the cooldown fires nothing. One ball stays in the inventory and
            // there is still a single projectile.
            Press("Attack");
            Assert.Equal(1, Count("CannonballStone_DO"));
            Assert.Single(Clones("projectile_cannonball_stone_DO"));

            // 160 steps, 3.2 s, take the cannon past its cooldown, so the next failure comes only
            // from the missing ammo.
            _host.Host.Step(160);
            _player.GetInventory().RemoveItem(_player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "CannonballStone_DO"));
            Press("Attack");
            Assert.Equal("$msg_missingrequirement", LastMessage);
            Assert.Single(Clones("projectile_cannonball_stone_DO"));

            // Escape also leaves aim mode, not only Use.
            ZInput.PressedKeys.Add(KeyCode.Escape);
            _host.Host.Step(1);
            Assert.False(CannonAimController.Active);
        }

        [Fact]
        public void RepairKitMendsHullBelowHalfAndUpgradeRegenerates()
        {
            GameObject ship = Spawn(new Vector3(0f, 30f, 700f), "upgrade_repair");
            // The maximum is 3000 and the stored health is 1000, which is below half.
            ship.GetComponent<WearNTear>().m_health = 3000f;
            ZDO zdo = ship.GetComponent<ZNetView>().GetZDO();
            zdo.Set(ZDOVars.s_health, 1000f);
            ShipRepairInteract repair = ship.transform.Find("Upgrades/Repair").GetComponent<ShipRepairInteract>();

            repair.Interact(_player, false, false);
            Assert.Equal("$ship_galleon_repair_missing_kit_DO", LastMessage);

            Give("ShipRepairKitSmall_DO");
            // Health is read only after these steps because regeneration may raise it meanwhile.
            // The +500 is therefore measured from the value just before the kit is used.
            _host.Host.Step(65);
            float health = zdo.GetFloat(ZDOVars.s_health);
            repair.Interact(_player, false, false);
            Assert.Equal("$ship_galleon_repair_repaired_DO", LastMessage);
            Assert.Equal(health + 500f, zdo.GetFloat(ZDOVars.s_health));
            Assert.Equal(0, Count("ShipRepairKitSmall_DO"));

            Give("ShipRepairKitSmall_DO");
            _host.Host.Step(65);
            repair.Interact(_player, false, false);
            // Health is now at least 1000 + 500 = 1500, half of 3000, so the kit is refused and
            // stays in the inventory.
            Assert.Equal("$ship_galleon_repair_not_needed_DO", LastMessage);
            Assert.Equal(1, Count("ShipRepairKitSmall_DO"));

            // Regeneration: 1 every 2 s, up to the maximum less the 1000 reserve.
            zdo.Set(ZDOVars.s_health, 1998.5f);
            // 110 steps are 2.2 s, enough for one point of regeneration: 1998.5 becomes 1999.5,
            // capped at 3000 - 1000 = 2000.
            _host.Host.Step(110);
            Assert.InRange(zdo.GetFloat(ZDOVars.s_health), 1999.5f, 2000f);
            // Another 6 s must not raise health past the 2000 cap.
            _host.Host.Step(300);
            Assert.Equal(2000f, zdo.GetFloat(ZDOVars.s_health));
            // The WearNTear percentage reflects the ZDO health: 2000 of 3000.
            Assert.Equal(2000f / 3000f, ship.GetComponent<WearNTear>().GetHealthPercentage(), 4);
        }

        [Fact]
        public void SpyglassRevealsTheMapAroundTheShipOncePerCooldown()
        {
            GameObject ship = Spawn(new Vector3(5000f, 30f, 5000f), "upgrade_nest");
            ShipSpyglassInteract spyglass = ship.transform.Find("Upgrades/Nest/SpyglassFront").GetComponent<ShipSpyglassInteract>();
            int shown = MessageHud.instance.m_shownMessages.Count;

            spyglass.Interact(_player, false, false);
            // The revealed radius lies between 330 and 380 m around the ship.
            Assert.True(Minimap.instance.IsExplored(ship.transform.position + Vector3.right * 330f));
            Assert.False(Minimap.instance.IsExplored(ship.transform.position + Vector3.right * 380f));
            Assert.Equal("$ship_galleon_spyglass_revealed_DO", LastMessage);

            ship.transform.position += Vector3.forward * 2000f;
            // A second use within the cooldown reveals nothing, even after moving 2000 m. The
            // message count grows by just the first message.
            spyglass.Interact(_player, false, false);
            Assert.False(Minimap.instance.IsExplored(ship.transform.position));
            Assert.Equal(shown + 1, MessageHud.instance.m_shownMessages.Count);
        }

        [Fact]
        public void BellAndWineBarrelsPlayTheirEffectsThroughTheShip()
        {
            GameObject ship = Spawn(new Vector3(0f, 30f, 800f), "upgrade_bell", "upgrade_barrel");
            Transform bell = ship.transform.Find("Upgrades/Bell/x_Bell");
            bell.GetComponent<OnInteractFx>().Interact(_player, false, false);
            ship.transform.Find("Upgrades/Barrel/x_FurnitureBarrelWineTop").GetComponent<OnInteractFx>().Interact(_player, false, false);
            ship.transform.Find("Upgrades/Barrel/x_FurnitureBarrelWineLow").GetComponent<OnInteractFx>().Interact(_player, false, false);

            Near(bell.position, Assert.Single(Clones("sfx_ship_galleon_bell_DO")).transform.position);
            // One area effect per wine barrel that was used, two in total.
            Assert.Equal(2, Clones("aoe_ship_galleon_barrel_DO").Count);
        }

        [Fact]
        public void AnvilRepairsEveryWornRepairableItem()
        {
            RepairAllTable anvil = Spawn(new Vector3(0f, 30f, 900f), "upgrade_anvil").transform.Find("Upgrades/Anvil/x_FurnitureAnvil").GetComponent<RepairAllTable>();
            Inventory inventory = _player.GetInventory();
            ItemDrop.ItemData Worn(bool repairable)
            {
                // The hand-built item has no drop prefab, quality 2 and 10 of 200 durability. Only
                // its repairable flag varies between calls.
                inventory.AddItem(new ItemDrop.ItemData { m_quality = 2, m_durability = 10f, m_shared = new ItemDrop.ItemData.SharedData { m_useDurability = true, m_maxDurability = 200f, m_canBeReparied = repairable } });
                _items.Add(inventory.GetAllItems().Last());
                return _items.Last();
            }
            ItemDrop.ItemData sword = Worn(true), relic = Worn(false);

            anvil.Interact(_player, false, false);
            // The result is 250, not 200, so the repair fills to the quality-scaled maximum rather
            // than the bare m_maxDurability.
            Assert.Equal(250f, sword.m_durability);
            Assert.Equal(10f, relic.m_durability);
            Assert.Equal("$repair_all_done_DO", LastMessage);

            // After 55 steps, 1.1 s, every repairable item is already whole, so the anvil reports
            // that it had nothing to do.
            _host.Host.Step(55);
            anvil.Interact(_player, false, false);
            Assert.Equal("$repair_all_nothing_DO", LastMessage);
        }

        [Fact]
        public void AnchorDoorOnTheShipViewDropsTheAnchorAndBrakes()
        {
            GameObject ship = Spawn(new Vector3(0f, 30f, 1000f), "upgrade_anchor");
            Ship hull = ship.GetComponent<Ship>();
            Door toggle = ship.transform.Find("Upgrades/Anchor/AnchorToggle").GetComponent<Door>();
            Transform visual = ship.transform.Find("Upgrades/Anchor/AnchorVisual");
            ZDO zdo = ship.GetComponent<ZNetView>().GetZDO();
            // The ship is set moving at full speed with a turned rudder, so that braking has
            // speed, velocity and rudder to undo.
            hull.ApplyControlls(Ship.Speed.Full);
            ship.GetComponent<Rigidbody>().linearVelocity = Vector3.forward * 5f;
            AccessTools.FieldRefAccess<Ship, float>("m_rudderValue")(hull) = 0.5f;

            // The toggle has no ZNetView of its own, so its open state lives in the ship's ZDO
            // under s_state.
            Assert.Null(toggle.GetComponent<ZNetView>());
            Assert.True(toggle.Interact(_player, false, false));
            Assert.NotEqual(0, zdo.GetInt(ZDOVars.s_state));
            Assert.True(visual.Find("AnchorDown").gameObject.activeSelf);
            Assert.False(visual.Find("AnchorUp").gameObject.activeSelf);

            // 250 steps, 5 s, should be enough to stop the ship, centre the rudder and bring its
            // velocity to at most 0.05.
            _host.Host.Step(250);
            Assert.Equal(Ship.Speed.Stop, hull.GetSpeedSetting());
            Assert.Equal(0f, zdo.GetFloat(ZDOVars.s_rudder));
            Assert.True(ship.GetComponent<Rigidbody>().linearVelocity.magnitude <= 0.05f);

            toggle.Interact(_player, false, false);
            Assert.Equal(0, zdo.GetInt(ZDOVars.s_state));
            Assert.True(visual.Find("AnchorUp").gameObject.activeSelf);
            // Once the anchor is raised, full speed is accepted again and the ship moves within 20
            // steps.
            hull.ApplyControlls(Ship.Speed.Full);
            _host.Host.Step(20);
            Assert.Equal(Ship.Speed.Full, hull.GetSpeedSetting());
            Assert.True(ship.GetComponent<Rigidbody>().linearVelocity.magnitude > 0.1f);
        }

        [Fact]
        public void BoardingRopeDeploysAshoreTeleportsAndRetrievesWhenTheShipMoves()
        {
            GameObject ship = Spawn(new Vector3(2000f, 30f, 0f), "upgrade_boarding");
            Shoreline();
            Transform left = ship.transform.Find("Upgrades/Boarding/Left");
            Transform shoreButton = left.Find("ShoreTeleportButton");
            ZDO zdo = ship.GetComponent<ZNetView>().GetZDO();

            // The right side faces only water under Shoreline, so it reports that there is no
            // shore.
            ship.transform.Find("Upgrades/Boarding/Right/Control").GetComponent<ShipBoardingRope.ShipBoardingController>().Interact(_player, false, false);
            Assert.Equal("$ship_galleon_boarding_no_shore_DO", LastMessage);

            left.Find("Control").GetComponent<ShipBoardingRope.ShipBoardingController>().Interact(_player, false, false);
            Assert.Equal(1, zdo.GetInt("DO_boarding_left_active"));
            Vector3 shore = zdo.GetVec3("DO_boarding_left_shore_pos", Vector3.zero);
            // The shore point lies on the land, which starts below x 1985, at about the raised
            // ground height.
            Assert.True(shore.x < 1985f && Mathf.Abs(shore.y - 31.08f) < 0.01f);
            Near(ship.transform.position, zdo.GetVec3("DO_boarding_left_ship_deploy_pos", Vector3.zero));
            // The shore-side button is detached from the ship and placed at the shore point, so it
            // stays on land.
            Assert.Null(shoreButton.parent);
            Near(shore, shoreButton.position);
            LineRenderer rope = left.Find("RopeVisual").GetComponent<LineRenderer>();
            Assert.True(rope.gameObject.activeSelf);
            Near(left.Find("Control/RopeStart").position, rope.GetPosition(0));
            Near(shore, rope.GetPosition(1));

            _player.transform.position = left.Find("ShipTeleportButton").position;
            MaxAirAltitude(_player) = 100f;
            Assert.True(left.Find("ShipTeleportButton").GetComponent<ShipBoardingRope.ShipBoardingTeleportButton>().Interact(_player, false, false));
            Near(shore, _player.transform.position);
            Assert.Equal(shore.y, MaxAirAltitude(_player));
            Assert.True(shoreButton.GetComponent<ShipBoardingRope.ShipBoardingTeleportButton>().Interact(_player, false, false));
            Near(left.Find("ShipTeleportPoint").position, _player.transform.position);

            ship.GetComponent<Ship>().ApplyControlls(Ship.Speed.Full);
            // 30 steps at full speed move the ship away from the recorded deploy position, which
            // retracts the rope, reattaches the shore button to the left side and hides it.
            _host.Host.Step(30);
            Assert.Equal(0, zdo.GetInt("DO_boarding_left_active"));
            Assert.Same(left, shoreButton.parent);
            Assert.False(shoreButton.gameObject.activeSelf);
            left.Find("Control").GetComponent<ShipBoardingRope.ShipBoardingController>().Interact(_player, false, false);
            // Deploying again while the ship moves is refused.
            Assert.Equal("$ship_galleon_boarding_ship_moving_DO", LastMessage);
        }

        [Fact]
        public void SignalToolDeploysTheNearerSideOfAStoppedGalleon()
        {
            GameObject ship = Spawn(new Vector3(2000f, 30f, 100f), "upgrade_boarding");
            Shoreline();
            ZDO zdo = ship.GetComponent<ZNetView>().GetZDO();
            // The player stands on land at x 1980, beside the ship's left side, so the left rope
            // is the nearer one.
            _player.transform.position = new Vector3(1980f, 31f, 100f);
            _player.SetLookDir(Vector3.left);
            _player.EquipItem(Give("ToolSignalBoarding_DO"));

            Press("Attack");
            // The private trigger handler is invoked after the press. The asserts below depend on
            // it having run.
            AccessTools.Method(typeof(Humanoid), "OnAttackTrigger").Invoke(_player, null);

            Assert.Equal(1, zdo.GetInt("DO_boarding_left_active"));
            Assert.Equal(0, zdo.GetInt("DO_boarding_right_active"));
            // The shore point keeps the ship's z of 100.
            Near(new Vector3(1978.8f, 31.08f, 100f), zdo.GetVec3("DO_boarding_left_shore_pos", Vector3.zero));
        }

        [Fact]
        public void LadderTeleportLeavesNoFallDistance()
        {
            var ladder = new GameObject("ladder").AddComponent<Ladder>();
            _spawned.Add(ladder.gameObject);
            ladder.transform.position = new Vector3(0f, 30f, 1100f);
            ladder.m_targetPos = Art.Child(ladder.gameObject, "Target").transform;
            // The target sits 6 above the ladder at y 30, so it is at y 36 in world space.
            ladder.m_targetPos.localPosition = new Vector3(0f, 6f, 1f);
            _player.transform.position = ladder.transform.position + Vector3.right;
            MaxAirAltitude(_player) = 100f;
            _player.GetComponent<Rigidbody>().linearVelocity = Vector3.down * 8f;

            Assert.True(ladder.Interact(_player, false, false));
            Near(ladder.m_targetPos.position, _player.transform.position);
            // The air altitude equals the landing height, 36, and the downward velocity is
            // cleared, so no fall is counted.
            Assert.Equal(36f, MaxAirAltitude(_player));
            Assert.Equal(Vector3.zero, _player.GetComponent<Rigidbody>().linearVelocity);
        }

        [Fact]
        public void ShipTriggerRunsEnterOnceAndExitOnTheLastExit()
        {
            Ship ship = Spawn(new Vector3(0f, 30f, 1200f)).GetComponent<Ship>();
            Collider body = _player.GetComponent<Collider>();
            // Calls the ship's private trigger messages by reflection, passing the player's
            // collider.
            void Call(string message) => AccessTools.Method(typeof(Ship), message).Invoke(ship, new object[] { body });

            Call("OnTriggerEnter");
            // Two enters count the player once, and only the second exit removes them, so the ship
            // tracks how many times the player has entered.
            Call("OnTriggerEnter");
            Assert.Single(ship.GetPlayers());
            Call("OnTriggerExit");
            Assert.Single(ship.GetPlayers());
            Call("OnTriggerExit");
            Assert.Empty(ship.GetPlayers());
        }
    }
}
