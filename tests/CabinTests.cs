using System;
using System.Linq;
using Artisan_Mastery;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>Navigation mark, hidden containers, cargo crane, and the galleon's cabin, zoom, sync, flag, sound and data jobs.</summary>
    [Collection("Host")]
    public class CabinTests
    {
        /// <summary>
        /// The Host collection shares this fixture and the local player across tests and runs them
        /// one at a time, so every test undoes its changes in its finally block.
        /// </summary>
        private readonly HostFixture _host;
        private readonly Player _player = Player.m_localPlayer;

        public CabinTests(HostFixture host)
        {
            _host = host;
        }

        /// <summary>Spawns a loaded prefab; with <paramref name="saved"/>, from a ZDO holding saved values, as a loaded world does.</summary>
        private static GameObject Spawn(string prefab, Vector3 pos, Action<ZDO> saved = null)
        {
            GameObject source = ZNetScene.instance.GetPrefab(prefab);
            if (saved == null) return Object.Instantiate(source, pos, Quaternion.identity);
            ZDO zdo = ZDOMan.instance.CreateNewZDO(pos, prefab.GetStableHashCode());
            saved(zdo);
            // The init ZDO is static state taken by the next ZNetView to wake. Clearing it in
            // finally, even when Instantiate throws, keeps later spawns on fresh ZDOs.
            ZNetView.m_useInitZDO = true;
            ZNetView.m_initZDO = zdo;
            try { return Object.Instantiate(source, pos, Quaternion.identity); }
            finally { ZNetView.m_useInitZDO = false; }
        }

        private static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();

        /// <summary>
        /// One centimetre of tolerance for float drift in positions.
        /// </summary>
        private static bool Near(Vector3 a, Vector3 b) => Vector3.Distance(a, b) < 0.01f;

        /// <summary>
        /// Pins without an icon are skipped before the name test; only navigation-mark pins count.
        /// </summary>
        private static Minimap.PinData[] MarkPins() =>
            Minimap.instance.GetPins().Where(p => p.m_icon != null && p.m_icon.name == "PinNavigationMark_DO").ToArray();

        private static string LastMessage => MessageHud.instance.m_shownMessages.Last();

        /// <summary>
        /// Steps run as whole 0.1 s frames, rounded up, so a step lasts at least as long as asked.
        /// For example, 0.25 s runs 3 frames, which is 0.3 s of game time.
        /// </summary>
        private void Step(float seconds) => _host.Host.Step(Mathf.CeilToInt(seconds / 0.1f), 0.1f);

        [Fact]
        public void MarkButtonTracksTheShipOnTheMapUntilUsedAgainOrDestroyed()
        {
            // Spawned from a saved ZDO with the mark upgrade already fitted, as after a world
            // load.
            GameObject ship = Spawn("ShipGalleon_DO", new Vector3(300f, 30f, 300f), z => z.Set("upgrade_mark", true));
            try
            {
                Step(0.2f);
                ZDO zdo = Zdo(ship);
                Assert.True(zdo.GetBool("navigation_mark_active"));
                var button = ship.transform.Find("Upgrades/Mark/Button").GetComponent<NavigationMarkController>();
                GameObject indicator = ship.transform.Find("Upgrades/Mark/Indicator").gameObject;

                Assert.True(button.Interact(_player, false, false));
                Minimap.PinData pin = Assert.Single(MarkPins());
                Assert.True(Near(ship.transform.position, pin.m_pos));
                Assert.True(indicator.activeSelf);
                Assert.Equal("1", _player.m_customData["navigation_mark_active"]);
                Assert.Equal(NavigationMarkTracker.GetShipId(zdo), _player.m_customData["navigation_mark_ship_id"]);

                ship.transform.position += new Vector3(20f, 0f, 0f);
                // Gives the tracker time to move the pin after the 20 m shift.
                Step(1.5f);
                Assert.True(Near(ship.transform.position, pin.m_pos));

                Assert.True(button.Interact(_player, false, false));
                Assert.Empty(MarkPins());
                Assert.False(indicator.activeSelf);
                Assert.False(_player.m_customData.ContainsKey("navigation_mark_active"));

                Step(0.5f);
                button.Interact(_player, false, false);
                Assert.Single(MarkPins());
                // Someone else clears the mark on the loaded ship: tracking ends here too.
                zdo.Set("navigation_mark_active", false);
                Step(2.5f);
                Assert.Empty(MarkPins());
                Assert.False(_player.m_customData.ContainsKey("navigation_mark_ship_id"));
                button.Interact(_player, false, false);
                Assert.Single(MarkPins());
                // The hull breaks: WearNTear tells its listeners, then the ship is removed.
                ship.GetComponent<WearNTear>().m_onDestroyed();
                ZNetScene.instance.Destroy(ship);
                Step(0.2f);
                Assert.Empty(MarkPins());
                Assert.False(_player.m_customData.ContainsKey("navigation_mark_ship_id"));
                // Destroying the ship must also clear the flag on the ZDO still held here.
                Assert.False(zdo.GetBool("navigation_mark_active"));
            }
            finally
            {
                // Unity's null check is false for a destroyed object, so this skips a ship the
                // test already destroyed.
                if (ship) ZNetScene.instance.Destroy(ship);
            }
        }

        [Fact]
        public void SavedMarkOfAnUnloadedShipFollowsTheServersAnswer()
        {
            // A fresh 32-digit id for each run, so no other mark matches it.
            string id = Guid.NewGuid().ToString("N");
            var where = new Vector3(900f, 30f, -900f);
            // Only a ZDO is made, with no instance, so the ship counts as unloaded and the pin can
            // only come from the saved position.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(where, "ShipGalleon_DO".GetStableHashCode());
            zdo.Set("navigation_mark_ship_id", id);
            zdo.Set("navigation_mark_active", true);
            // The player's saved state points at that ship, as if it was marked in an earlier
            // session.
            _player.m_customData["navigation_mark_active"] = "1";
            _player.m_customData["navigation_mark_ship_id"] = id;
            try
            {
                Step(0.2f);
                Assert.True(Near(where, Assert.Single(MarkPins()).m_pos));

                // Someone cleared the mark on the ship: the next answer ends tracking here too.
                zdo.Set("navigation_mark_active", false);
                Step(6f);
                Assert.Empty(MarkPins());
                Assert.False(_player.m_customData.ContainsKey("navigation_mark_ship_id"));
            }
            finally
            {
                ZDOMan.instance.DestroyZDO(zdo);
                // Ends tracking so the mark does not carry into the next test.
                NavigationMarkTracker.StopTracking(true);
            }
        }

        [Fact]
        public void HiddenChestsKeepTheirItemsAndDropThemInCratesWhenTheShipIsDestroyed()
        {
            GameObject ship = Spawn("ShipGalleon_DO", new Vector3(400f, 30f, 400f));
            Container[] crates = Array.Empty<Container>();
            try
            {
                Step(0.2f);
                ZDO shipZdo = Zdo(ship);
                // Each galleon gets a stable id on its ZDO, and its hidden storages copy it as
                // their parent id.
                string stableId = shipZdo.GetString("galleon_container_ship_stable_id");
                Assert.NotEmpty(stableId);
                var chest = ship.transform.Find("Interactive/Containers/ContainerLarge_1").GetComponent<Interactable>();

                Assert.True(chest.Interact(_player, false, false));
                Container storage = InventoryGui.instance.m_currentContainer;
                // Using a chest opens a separate hidden storage object, linked from the ship's ZDO
                // by its ZDOID.
                Assert.Equal("ShipContainerHiddenLarge_DO", Utils.GetPrefabName(storage.gameObject));
                ZDOID storageId = Zdo(storage.gameObject).m_uid;
                Assert.Equal(storageId, shipZdo.GetZDOID("galleon_container_large_1"));
                Assert.Equal(stableId, Zdo(storage.gameObject).GetString("galleon_parent_ship_stable_id"));
                storage.GetInventory().AddItem("Wood", 10, 1, 0, 0L, "");
                InventoryGui.instance.Hide();

                // The storage's zone unloads; its ZDO stays and the next use loads it again.
                Object.Destroy(storage.gameObject);
                Step(0.1f);
                Assert.True(chest.Interact(_player, false, false));
                Assert.NotSame(storage, InventoryGui.instance.m_currentContainer);
                Assert.Equal(10, InventoryGui.instance.m_currentContainer.GetInventory().CountItems("$item_wood"));
                Assert.Equal(stableId, shipZdo.GetString("galleon_container_ship_stable_id"));
                InventoryGui.instance.Hide();

                // A link to storage that is gone is not replaced by a new empty one.
                shipZdo.Set("galleon_container_small_1", new ZDOID(777L, 777u));
                ship.transform.Find("Interactive/Containers/ContainerSmall_1").GetComponent<Interactable>().Interact(_player, false, false);
                Assert.Equal("$msg_cantopen", LastMessage);
                Assert.False(InventoryGui.instance.IsContainerOpen());

                // Breaking the ship deletes the storage ZDO and moves its items into cargo crates.
                // The items may spread over several crates, so the sum over all of them must still
                // be 10 wood.
                ship.GetComponent<WearNTear>().m_onDestroyed();
                ZNetScene.instance.Destroy(ship);
                Assert.Null(ZDOMan.instance.GetZDO(storageId));
                crates = Object.FindObjectsOfType<Container>().Where(c => Utils.GetPrefabName(c.gameObject) == "CargoCrate_DO").ToArray();
                Assert.Equal(10, crates.Sum(c => c.GetInventory().CountItems("$item_wood")));
            }
            finally
            {
                foreach (Container crate in crates) ZNetScene.instance.Destroy(crate.gameObject);
                if (ship) ZNetScene.instance.Destroy(ship);
            }
        }

        [Fact]
        public void CraneUnloadsShipIntoCartThenChestAndLoadsChestIntoShip()
        {
            GameObject crane = Spawn("CraneCargo_DO", new Vector3(500f, 30f, 500f));
            GameObject ship = Spawn("ShipGalleon_DO", new Vector3(510f, 30f, 500f));
            GameObject cart = Spawn("CartCargo_DO", new Vector3(495f, 30f, 500f));
            try
            {
                Step(0.2f);
                var button = crane.transform.Find("Button").GetComponent<CargoCrane>();
                Inventory hold = ship.transform.Find("piece_chest").GetComponent<Container>().GetInventory();
                Inventory chest = crane.transform.Find("piece_chest").GetComponent<Container>().GetInventory();
                Inventory cartBox = cart.GetComponent<Vagon>().m_container.GetInventory();
                // Unloading must empty all 200 wood from the hold, split as 100 to the cart and
                // 100 to the crane's chest.
                cartBox.AddItem("Stone", 200, 1, 0, 0L, "");
                hold.AddItem("Wood", 200, 1, 0, 0L, "");
                // With a cart in reach, the hover offers unloading into the cart.
                Assert.Contains("$piece_crane_cargo_hover_unload_cart_DO", button.GetHoverText());

                Assert.True(button.Interact(_player, false, false));
                Assert.Equal("$piece_crane_cargo_transfer_completed_DO", LastMessage);
                Assert.Equal(0, hold.CountItems("$item_wood"));
                Assert.Equal(100, cartBox.CountItems("$item_wood"));
                Assert.Equal(100, chest.CountItems("$item_wood"));

                ZNetScene.instance.Destroy(cart);
                // Once the cart is gone and 1 s has passed, the hover offers loading from storage
                // instead.
                Step(1f);
                Assert.Contains("$piece_crane_cargo_hover_load_storage_DO", button.GetHoverText());
                // The third argument, true, is the alternate use, which loads the chest back into
                // the ship.
                Assert.True(button.Interact(_player, false, true));
                Assert.Equal("$piece_crane_cargo_transfer_completed_DO", LastMessage);
                Assert.Equal(100, hold.CountItems("$item_wood"));
                Assert.Equal(0, chest.NrOfItems());
            }
            finally
            {
                ZNetScene.instance.Destroy(crane);
                ZNetScene.instance.Destroy(ship);
                if (cart) ZNetScene.instance.Destroy(cart);
            }
        }

        [Fact]
        public void CraneRepliesNoShipNotCertifiedNoCargoAndNoSpace()
        {
            var at = new Vector3(600f, 30f, 600f);
            GameObject crane = Spawn("CraneCargo_DO", at);
            var raft = new GameObject("Raft");
            GameObject ship = null;
            try
            {
                Step(0.2f);
                var button = crane.transform.Find("Button").GetComponent<CargoCrane>();
                // No ship is in range yet.
                button.Interact(_player, false, false);
                Assert.Equal("$piece_crane_cargo_no_ship_DO", LastMessage);

                raft.transform.position = at + new Vector3(5f, 0f, 0f);
                raft.AddComponent<ZNetView>();
                // A bare Ship with a ZNetView but none of the galleon's parts gets the
                // not-certified reply.
                raft.AddComponent<Ship>();
                Step(1f);
                button.Interact(_player, false, false);
                Assert.Equal("$piece_crane_cargo_ship_not_certified_DO", LastMessage);
                ZNetScene.instance.Destroy(raft);

                ship = Spawn("ShipGalleon_DO", at + new Vector3(5f, 0f, 0f));
                Step(1f);
                button.Interact(_player, false, false);
                Assert.Equal("$piece_crane_cargo_no_cargo_DO", LastMessage);

                // With 32 × 50 = 1600 stone in the crane's chest, the ten wood get the no-space
                // reply.
                crane.transform.Find("piece_chest").GetComponent<Container>().GetInventory().AddItem("Stone", 32 * 50, 1, 0, 0L, "");
                ship.transform.Find("piece_chest").GetComponent<Container>().GetInventory().AddItem("Wood", 10, 1, 0, 0L, "");
                Step(1f);
                button.Interact(_player, false, false);
                Assert.Equal("$piece_crane_cargo_no_space_DO", LastMessage);
            }
            finally
            {
                ZNetScene.instance.Destroy(crane);
                if (raft) ZNetScene.instance.Destroy(raft);
                if (ship) ZNetScene.instance.Destroy(ship);
            }
        }

        /// <summary>
        /// Private GameCamera fields, read and written through Harmony field refs.
        /// </summary>
        private static readonly AccessTools.FieldRef<GameCamera, float> CamDistance = AccessTools.FieldRefAccess<GameCamera, float>("m_distance");
        private static readonly AccessTools.FieldRef<GameCamera, float> CamMinDistance = AccessTools.FieldRefAccess<GameCamera, float>("m_minDistance");

        [Fact]
        public void CabinTurnsTheCameraFirstPersonAndACrashIsRepairedOnTheNextStart()
        {
            GameCamera cam = GameCamera.instance;
            Camera lens = cam.GetComponent<Camera>();
            // Values set before entering, which both leaving and the restart must bring back.
            CamDistance(cam) = 5.5f;
            lens.nearClipPlane = 0.25f;
            var body = Art.Ensure<SkinnedMeshRenderer>(Art.Child(_player.gameObject, "Visual"));
            GameObject ship = Spawn("ShipGalleon_DO", new Vector3(700f, 30f, 700f));
            GameCamera restarted = null;
            try
            {
                Step(0.2f);
                // 3.6 below the ship's origin counts as inside the cabin.
                _player.transform.position = ship.transform.position + new Vector3(0f, -3.6f, 0f);
                Step(0.1f);
                Assert.Equal(-0.01f, CamDistance(cam));
                Assert.Equal(-1f, CamMinDistance(cam));
                Assert.Equal(0.1f, lens.nearClipPlane);
                Assert.False(body.enabled);

                _player.transform.position = Vector3.zero;
                Step(0.1f);
                Assert.Equal(5.5f, CamDistance(cam));
                Assert.Equal(0.25f, lens.nearClipPlane);
                Assert.True(body.enabled);

                // The game crashes while inside; on the next start the camera gets its values back.
                _player.transform.position = ship.transform.position + new Vector3(0f, -3.6f, 0f);
                Step(0.1f);
                // Reloading the prefs and building a new GameCamera act as a restart after a crash
                // while the first-person values were live.
                PlayerPrefs.Reload();
                restarted = new GameObject("GameCamera").AddComponent<GameCamera>();
                Assert.Equal(5.5f, CamDistance(restarted));
                // The minimum distance comes back as 1, not the -1 set inside.
                Assert.Equal(1f, CamMinDistance(restarted));
                Assert.Equal(0.25f, restarted.GetComponent<Camera>().nearClipPlane);
                // The saved in-cabin flag is cleared on that start.
                Assert.Equal(0, PlayerPrefs.GetInt("DO_CamToggle_Active", 0));
            }
            finally
            {
                _player.transform.position = Vector3.zero;
                if (restarted != null) Object.Destroy(restarted.gameObject);
                // Makes the first camera GameCamera.instance again for the tests that follow.
                AccessTools.Property(typeof(GameCamera), "instance").SetValue(null, cam);
                Step(0.1f);
                ZNetScene.instance.Destroy(ship);
                Object.Destroy(body.gameObject);
                CamDistance(cam) = 4f;
            }
        }

        [Fact]
        public void WatermasksShowOnlyWhileThePlayerIsInTheCabin()
        {
            GameObject ship = Spawn("ShipGalleon_DO", new Vector3(800f, 30f, 800f));
            try
            {
                Step(0.2f);
                Renderer mask = ship.transform.Find("Hull/Watermask_Cabin").GetComponent<Renderer>();
                Assert.False(mask.enabled);

                _player.transform.position = ship.transform.position + new Vector3(0f, -3.6f, 0f);
                Step(0.3f);
                Assert.True(mask.enabled);

                _player.transform.position = Vector3.zero;
                Step(0.3f);
                Assert.False(mask.enabled);
            }
            finally
            {
                _player.transform.position = Vector3.zero;
                ZNetScene.instance.Destroy(ship);
            }
        }

        [Fact]
        public void SteeringAGalleonWidensTheBoatCameraUntilLeavingTheHelm()
        {
            float original = GameCamera.instance.m_maxDistanceBoat;
            GameObject ship = Spawn("ShipGalleon_DO", new Vector3(850f, 30f, 850f));
            try
            {
                _player.m_controlledShip = ship.GetComponent<Ship>();
                Step(0.1f);
                // The limit is 30 while a galleon is steered, and the earlier value returns once
                // the helm is left.
                Assert.Equal(30f, GameCamera.instance.m_maxDistanceBoat);

                _player.m_controlledShip = null;
                Step(0.1f);
                Assert.Equal(original, GameCamera.instance.m_maxDistanceBoat);
            }
            finally
            {
                _player.m_controlledShip = null;
                ZNetScene.instance.Destroy(ship);
            }
        }

        [Fact]
        public void GalleonOwnedElsewhereGlidesAFifthTowardsItsZdoAndSnapsFromTenMetres()
        {
            var start = new Vector3(950f, 30f, 950f);
            GameObject ship = Spawn("ShipGalleon_DO", start);
            try
            {
                Step(0.2f);
                ZDO zdo = Zdo(ship);
                // Another session owns the ZDO, so this peer follows the ZDO rather than driving
                // the ship.
                zdo.SetOwner(ZDOMan.GetSessionID() + 1);
                zdo.SetPosition(start + new Vector3(5f, 0f, 0f));
                // In one 0.02 s step, a 5 m gap closes by a fifth, which is 1 m.
                _host.Host.Step(0.02f);
                Assert.True(Near(start + new Vector3(1f, 0f, 0f), ship.transform.position));

                // A 30 m gap is past the 10 m snap distance, so the ship jumps straight there.
                zdo.SetPosition(start + new Vector3(30f, 0f, 0f));
                _host.Host.Step(0.02f);
                Assert.True(Near(start + new Vector3(30f, 0f, 0f), ship.transform.position));
            }
            finally
            {
                ZNetScene.instance.Destroy(ship);
            }
        }

        private static readonly AccessTools.FieldRef<GlobalWind, Player> WindPlayer = AccessTools.FieldRefAccess<GlobalWind, Player>("m_player");

        [Fact]
        public void GalleonFlagBlowsAlongTheShipAndRestsWhileThePlayerIsSheltered()
        {
            GameObject ship = Spawn("ShipGalleon_DO", new Vector3(1000f, 30f, 1000f));
            // Turned 90° about y, so forward is +x and the wind must follow the ship rather than
            // the world.
            ship.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            try
            {
                Step(0.2f);
                Cloth cloth = ship.transform.Find("SailStatic/y_FlagBack").GetComponent<Cloth>();
                float wind = EnvMan.instance.GetWindIntensity();
                Assert.True(Near(ship.transform.forward * wind, cloth.externalAcceleration));

                GlobalWind gw = cloth.GetComponent<GlobalWind>();
                gw.m_checkPlayerShelter = true;
                // Sets the private player field so the shelter check has a player to test.
                WindPlayer(gw) = _player;
                _player.m_inShelter = true;
                Step(0.2f);
                Assert.Equal(Vector3.zero, cloth.externalAcceleration);
            }
            finally
            {
                _player.m_inShelter = false;
                ZNetScene.instance.Destroy(ship);
            }
        }

        [Fact]
        public void ListedPrefabsSoundThroughTheRuntimeMixer()
        {
            var mixer = AudioMan.instance.m_masterMixer;
            // Read from the registered prefabs, whose groups AddCabin set from a bundle mixer.
            AudioSource creak = ZNetScene.instance.GetPrefab("ShipGalleon_DO").transform.Find("Sfx/Creak").GetComponent<AudioSource>();
            AudioSource wheels = ZNetScene.instance.GetPrefab("CartCargo_DO").transform.Find("Wheels").GetComponent<AudioSource>();
            // The groups must be the same objects, not just share names.
            Assert.Same(mixer.Groups.Single(g => g.name == "SFX"), creak.outputAudioMixerGroup);
            Assert.Same(mixer.Groups.Single(g => g.name == "Ambient"), wheels.outputAudioMixerGroup);
        }

        [Fact]
        public void LoadingAGalleonDropsLegacyDataOfHalfAKilobyteOrMore()
        {
            // 512 bytes, half a kilobyte, is dropped; 511 is one byte under and is kept.
            GameObject big = Spawn("ShipGalleon_DO", new Vector3(1100f, 30f, 1100f), z => z.Set(ZDOVars.s_data, new byte[512]));
            GameObject small = Spawn("ShipGalleon_DO", new Vector3(1150f, 30f, 1100f), z => z.Set(ZDOVars.s_data, new byte[511]));
            try
            {
                Assert.Empty(Zdo(big).GetByteArray(ZDOVars.s_data));
                Assert.Equal(511, Zdo(small).GetByteArray(ZDOVars.s_data).Length);
            }
            finally
            {
                ZNetScene.instance.Destroy(big);
                ZNetScene.instance.Destroy(small);
            }
        }
    }
}
