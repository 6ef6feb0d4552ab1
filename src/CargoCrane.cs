/*
 * Lets a player move cargo between a nearby ship's certified cargo container and either a nearby
 * cart or the crane's own chest. Interact picks unload or load from the Alt state and sends a
 * request RPC, and only the peer that owns the crane acts on it. That peer finds the nearest ship
 * within 18 units and the nearest usable cart within 12, then moves items with Inventory.MoveAll.
 * Unloading fills the cart first and puts the rest in the chest; loading takes from the cart if it
 * holds items, otherwise from the chest. After a transfer that moved items, the owner force-sends
 * the changed objects to the requester, tells every peer to play an effect, and answers the
 * requester with a message key.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Artisan_Mastery
{
    public sealed class CargoCrane : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// RPC names registered in RegisterRPC and used for sending; sender and receiver must use
        /// the same strings, so renaming one breaks the call on every peer.
        /// </summary>
        private const string RpcRequestCargoTransfer = "RPC_RequestCargoTransfer_DO";
        private const string RpcAckCargoTransfer = "RPC_AckCargoTransfer_DO";
        private const string RpcPlayTransferFX = "RPC_PlayCargoCraneTransferFX_DO";

        /// <summary>
        /// Network view found on this object or a parent. Every RPC goes through it, and a null or
        /// invalid view turns Interact, the request handler and Ack into no-ops.
        /// </summary>
        private ZNetView _craneNView;
        private Transform _craneRoot;
        /// <summary>
        /// Point the ship scan measures from. Awake sets it to the crane root when no child with
        /// that name exists, so it is only null when Awake stopped early.
        /// </summary>
        private Transform _shipSearchCenter;
        private Transform _vehicleSearchCenter;
        /// <summary>
        /// Chest found under the crane root. It may still be null after Awake, and
        /// ResolveCraneStorage looks it up again on each transfer until it is found.
        /// </summary>
        private Container _craneStorage;

        /// <summary>
        /// Hover cache: GetHoverText can run every frame, so the cart scan result is kept and
        /// refreshed at most once per 0.75 seconds of Time.time.
        /// </summary>
        private float _nextHoverVehicleScanTime;
        private Vagon _cachedHoverVehicle;
        private bool _cachedHoverHasUsableVehicle;
        /// <summary>
        /// Registry entries found unusable during a cart scan. They are collected here and
        /// unregistered only after the foreach ends, so the registry is not changed while it is
        /// being walked.
        /// </summary>
        private readonly List<Vagon> _invalidVehicleBuffer = new List<Vagon>();

        /// <summary>
        /// Owner-side Time.time before which new requests get the busy reply. It is set once a
        /// request is accepted, whether or not that transfer succeeds.
        /// </summary>
        private float _busyUntil;

        /// <summary>
        /// Separates a ship whose prefab is not in the supported list (NotCertified) from a
        /// supported ship whose cargo container cannot be reached (NotFound), so the player gets a
        /// different message for each.
        /// </summary>
        private enum CargoResolveStatus
        {
            Ok,
            NotFound,
            NotCertified
        }

        private enum TransferMode
        {
            UnloadShip,
            LoadShip
        }

        /// <summary>
        /// One side of a transfer. Container is used for the open-by-someone check, Inventory for
        /// counting and moving items, and RootNView for claiming ownership and force-sending state.
        /// DebugName only appears in log text.
        /// </summary>
        private sealed class CargoEndpoint
        {
            public string DebugName;
            public Container Container;
            public Inventory Inventory;
            public ZNetView RootNView;
        }

        /// <summary>
        /// Outcome sent back to the requester. Involved lists the endpoints whose network state is
        /// pushed to the requester after a move that changed item counts.
        /// </summary>
        private sealed class CargoTransferResult
        {
            public bool Success;
            public bool Partial;
            public int MovedItems;
            public string MessageKey;
            public List<CargoEndpoint> Involved = new List<CargoEndpoint>();

            public static CargoTransferResult Fail(string messageKey)
            {
                return new CargoTransferResult
                {
                    Success = false,
                    Partial = false,
                    MovedItems = 0,
                    MessageKey = messageKey
                };
            }

            public static CargoTransferResult SuccessResult(string messageKey, int movedItems, bool partial)
            {
                return new CargoTransferResult
                {
                    Success = true,
                    Partial = partial,
                    MovedItems = movedItems,
                    MessageKey = messageKey
                };
            }

            /// <summary>
            /// Merges a step result into a running total. Success only turns true when the step
            /// moved items, counts add up, Partial is sticky, and the last non-empty key wins.
            /// Example: a total of Fail(no_space) plus a step that moved 20 with a partial key
            /// gives Success=true, MovedItems=20 and the partial key.
            /// </summary>
            public void Add(CargoTransferResult other)
            {
                if (other == null) return;

                if (other.MovedItems > 0) Success = true;
                MovedItems += other.MovedItems;
                if (other.Partial) Partial = true;
                if (!string.IsNullOrEmpty(other.MessageKey)) MessageKey = other.MessageKey;

                if (other.Involved != null)
                {
                    for (int i = 0; i < other.Involved.Count; i++)
                        AddInvolved(other.Involved[i]);
                }
            }

            /// <summary>
            /// Contains compares references here, because CargoEndpoint does not override equality,
            /// so the same endpoint object is listed once even when several steps report it.
            /// </summary>
            public void AddInvolved(CargoEndpoint endpoint)
            {
                if (endpoint == null) return;
                if (!Involved.Contains(endpoint)) Involved.Add(endpoint);
            }
        }

        /// <summary>
        /// Caches the crane's network view, the two search centers and the chest, then registers
        /// the RPC handlers. If no network view is found it returns before registering, and the
        /// crane then ignores every interaction.
        /// </summary>
        private void Awake()
        {
            // GetComponentInParent searches this object first and then its parents, so the
            // component can sit on a child of the networked crane.
            _craneNView = GetComponentInParent<ZNetView>();
            if (_craneNView == null)
            {
                CargoCraneDevLog.Error("Setup", "Crane ZNetView not found from Button", null, 3f);
                return;
            }

            _craneRoot = _craneNView.transform;

            Transform shipCenter = _craneRoot.Find("ShipSearchCenter");
            _shipSearchCenter = shipCenter != null ? shipCenter : _craneRoot;

            Transform vehicleCenter = _craneRoot.Find("VehicleSearchCenter");
            _vehicleSearchCenter = vehicleCenter != null ? vehicleCenter : _craneRoot;

            // The chest may not be found this early; a missing chest here is not an error, because
            // ResolveCraneStorage looks for it again.
            Transform storageRoot = _craneRoot.Find("piece_chest");
            if (storageRoot != null)
            {
                _craneStorage = storageRoot.GetComponent<Container>();
            }

            RegisterRPC();

            CargoCraneDevLog.Log("Setup", "CargoCrane Awake completed | root=" + _craneRoot.name, null, 3f);
        }

        /// <summary>
        /// Handlers must be registered on every peer: the requester receives the ack, the owner
        /// receives the request, and all peers receive the effect call.
        /// </summary>
        private void RegisterRPC()
        {
            if (_craneNView == null) return;

            // The type parameters must match the values passed to InvokeRPC: the request sends one
            // int (the mode), and the ack sends int ok, string key, int moved and int partial.
            _craneNView.Register<int>(RpcRequestCargoTransfer, RPC_RequestCargoTransfer);
            _craneNView.Register<int, string, int, int>(RpcAckCargoTransfer, RPC_AckCargoTransfer);
            _craneNView.Register(RpcPlayTransferFX, RPC_PlayTransferFX);
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverName()
        {
            return Localization.instance.Localize("$piece_crane_cargo_hover_name_DO");
        }

        public string GetHoverText()
        {
            // Picks the wording from the cached cart scan: with a cart nearby the lines describe
            // cart transfers, otherwise chest transfers. The scan runs on the hovering peer, so
            // the owner's scan at transfer time can still find a different cart or none.
            bool hasVehicle = HasCachedUsableVehicleForHover();

            string normal = hasVehicle
                ? "$piece_crane_cargo_hover_unload_cart_DO"
                : "$piece_crane_cargo_hover_unload_storage_DO";

            string alt = hasVehicle
                ? "$piece_crane_cargo_hover_load_cart_DO"
                : "$piece_crane_cargo_hover_load_storage_DO";

            // If localizing the use-key token returns the token unchanged, there is no translation
            // for it, and a literal E is shown instead.
            string key = Localization.instance.Localize("$KEY_Use") != "$KEY_Use" ? "$KEY_Use" : "E";

            string raw =
                "[<color=yellow><b>" + key + "</b></color>] " + normal + "\n" +
                "[<color=yellow><b>Alt + " + key + "</b></color>] " + alt;

            // The combined string is localized once, so the $ tokens in both lines and the key
            // label are replaced in a single pass.
            return Localization.instance.Localize(raw);
        }

        /// <summary>
        /// Sends a transfer request and reports the press as handled; the transfer itself runs on
        /// the crane's owner. Held presses, calls from anything that is not a Player, and a crane
        /// without a valid network view return false.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold) return false;

            if (_craneNView == null || !_craneNView.IsValid())
            {
                CargoCraneDevLog.Error("Interact", "Crane ZNetView invalid", "invalid_nview", 3f);
                return false;
            }

            Player player = user as Player;
            if (player == null) return false;

            // The Alt keys are also read directly from the keyboard, so holding either Alt key
            // selects loading even when the alt argument is false.
            bool keyAlt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            TransferMode mode = (alt || keyAlt) ? TransferMode.LoadShip : TransferMode.UnloadShip;

            CargoCraneDevLog.Log("Interact",
                "Request transfer | mode=" + mode +
                " | altArg=" + alt +
                " | leftAlt=" + Input.GetKey(KeyCode.LeftAlt) +
                " | rightAlt=" + Input.GetKey(KeyCode.RightAlt) +
                " | player=" + player.GetPlayerName(),
                "request_" + mode,
                1f);

            // The mode travels as an int, and the handler maps any value other than LoadShip to
            // UnloadShip.
            _craneNView.InvokeRPC(RpcRequestCargoTransfer, (int)mode);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        /// <summary>
        /// Owner-side handler. It gates requests on ownership and the busy window, runs the
        /// transfer, syncs state and effects when items moved, and always acks the sender once a
        /// request passes those gates.
        /// </summary>
        private void RPC_RequestCargoTransfer(long sender, int modeInt)
        {
            if (_craneNView == null || !_craneNView.IsValid()) return;

            // Only the owner runs the transfer, so one peer decides what moves. Non-owners drop
            // the request without replying, so the requester gets no message in that case.
            if (!_craneNView.IsOwner())
            {
                CargoCraneDevLog.LogVerbose("RPC", "Request ignored on non-owner crane", null, 3f);
                return;
            }

            TransferMode mode = modeInt == (int)TransferMode.LoadShip
                ? TransferMode.LoadShip
                : TransferMode.UnloadShip;

            // Requests within 0.75 seconds of the last accepted one get a busy ack and change
            // nothing. Example: accepted at Time.time 10.0, so _busyUntil is 10.75 and a request
            // at 10.5 is rejected.
            if (Time.time < _busyUntil)
            {
                Ack(sender, false, "$piece_crane_cargo_busy_DO", 0, false);
                CargoCraneDevLog.Log("RPC", "Request rejected: crane busy", "busy", 1f);
                return;
            }

            // The window is set before the transfer runs, so a transfer that fails or throws still
            // blocks the next request until it ends.
            _busyUntil = Time.time + 0.75f;

            CargoTransferResult result;
            // The catch turns any exception from the transfer into a failed result, so the
            // requester still gets an ack.
            try
            {
                result = ExecuteTransfer(mode);
            }
            catch (System.Exception e)
            {
                CargoCraneDevLog.Error("Transfer", "Unhandled exception: " + e, "exception", 1f);
                result = CargoTransferResult.Fail("$piece_crane_cargo_busy_DO");
            }

            if (result.MovedItems > 0)
            {
                // The sender receives the changed ship, cart and crane objects right away, before
                // the ack and effect calls that follow.
                ForceSendInvolvedZDOs(sender, result);
                _craneNView.InvokeRPC(ZNetView.Everybody, RpcPlayTransferFX);
            }

            Ack(sender, result.Success, result.MessageKey, result.MovedItems, result.Partial);

            CargoCraneDevLog.Log("Transfer", "Transfer result | mode=" + mode +
                " | success=" + result.Success +
                " | moved=" + result.MovedItems +
                " | partial=" + result.Partial +
                " | msg=" + result.MessageKey,
                "result",
                1f);
        }

        /// <summary>
        /// Checks run in a fixed order that decides which message the player sees: no ship, then
        /// not certified, then no cargo container, then no crane chest. The cart is optional, so a
        /// failed cart lookup only leaves vehicleEndpoint null.
        /// </summary>
        private CargoTransferResult ExecuteTransfer(TransferMode mode)
        {
            if (_craneNView == null || !_craneNView.IsValid())
                return CargoTransferResult.Fail("$piece_crane_cargo_busy_DO");

            Ship ship = FindNearestShip();
            if (ship == null)
            {
                CargoCraneDevLog.Log("ScanShip", "No ship in loading zone", "no_ship", 1f);
                return CargoTransferResult.Fail("$piece_crane_cargo_no_ship_DO");
            }

            CargoEndpoint shipEndpoint;
            CargoResolveStatus shipStatus = ResolveShipCargo(ship, out shipEndpoint);

            if (shipStatus == CargoResolveStatus.NotCertified)
            {
                return CargoTransferResult.Fail("$piece_crane_cargo_ship_not_certified_DO");
            }

            if (shipStatus != CargoResolveStatus.Ok || shipEndpoint == null)
            {
                return CargoTransferResult.Fail("$piece_crane_cargo_no_ship_cargo_DO");
            }

            CargoEndpoint craneEndpoint;
            if (!ResolveCraneStorage(out craneEndpoint))
            {
                return CargoTransferResult.Fail("$piece_crane_cargo_no_crane_storage_DO");
            }

            CargoEndpoint vehicleEndpoint;
            FindNearestUsableVehicleEndpoint(out vehicleEndpoint);

            if (mode == TransferMode.UnloadShip)
            {
                return ExecuteUnload(shipEndpoint, vehicleEndpoint, craneEndpoint);
            }

            return ExecuteLoad(shipEndpoint, vehicleEndpoint, craneEndpoint);
        }

        /// <summary>
        /// Empties the ship in two steps: first into the cart, then whatever is left into the crane
        /// chest. The result is built from the ship's count before and after both steps, not from
        /// the step totals.
        /// </summary>
        private CargoTransferResult ExecuteUnload(CargoEndpoint ship, CargoEndpoint vehicle, CargoEndpoint crane)
        {
            if (ship == null || ship.Inventory == null)
                return CargoTransferResult.Fail("$piece_crane_cargo_no_ship_cargo_DO");

            // An empty hold fails with no_cargo before any ownership is claimed or anything moves.
            if (ship.Inventory.NrOfItemsIncludingStacks() <= 0)
                return CargoTransferResult.Fail("$piece_crane_cargo_no_cargo_DO");

            // The ship check uses IsInUse on its container, so the player gets a busy message
            // while someone has that container open.
            if (IsContainerBusy(ship.Container))
                return CargoTransferResult.Fail("$piece_crane_cargo_busy_DO");

            int before = ship.Inventory.NrOfItemsIncludingStacks();
            // Running total of the steps. Its moved count decides whether an open crane chest
            // fails the request or is skipped. Its own message and endpoints are not returned,
            // because the final result is rebuilt below.
            CargoTransferResult total = CargoTransferResult.Fail("$piece_crane_cargo_no_space_DO");

            // 1) Ship -> vehicle primeiro.
            // Carro/cart pode receber itens mesmo estando dentro do raio da grua.
            if (vehicle != null && vehicle.Inventory != null && !IsContainerBusy(vehicle.Container))
            {
                // Ownership of both network objects is claimed before their inventories change.
                ClaimEndpointOwnership(ship);
                ClaimEndpointOwnership(vehicle);

                CargoTransferResult first = MoveCargo(ship, vehicle);
                total.Add(first);

                CargoCraneDevLog.Log("Transfer",
                    "Unload step ship -> vehicle | moved=" + first.MovedItems +
                    " | sourceRemaining=" + ship.Inventory.NrOfItemsIncludingStacks(),
                    "unload_vehicle",
                    1f);
            }

            // 2) Se ainda sobrou algo no navio, usa a caixa da grua.
            // An open chest is skipped once the cart step has moved something, so that part stands.
            if (ship.Inventory.NrOfItemsIncludingStacks() > 0 && crane != null && crane.Inventory != null &&
                !(total.MovedItems > 0 && IsContainerBusy(crane.Container)))
            {
                // If the chest is open and the cart step moved nothing, the result is a busy
                // failure.
                if (IsContainerBusy(crane.Container))
                    return CargoTransferResult.Fail("$piece_crane_cargo_busy_DO");

                ClaimEndpointOwnership(ship);
                ClaimEndpointOwnership(crane);

                CargoTransferResult second = MoveCargo(ship, crane);
                total.Add(second);

                CargoCraneDevLog.Log("Transfer",
                    "Unload step ship -> crane | moved=" + second.MovedItems +
                    " | sourceRemaining=" + ship.Inventory.NrOfItemsIncludingStacks(),
                    "unload_crane",
                    1f);
            }

            // Worked example: the ship holds 30, the cart takes 20 and the chest takes 6, so after
            // is 4, moved is 26, and the result is partial with the partial message.
            int after = ship.Inventory.NrOfItemsIncludingStacks();
            int moved = before - after;

            if (moved <= 0)
                return CargoTransferResult.Fail("$piece_crane_cargo_no_space_DO");

            // Partial here means the ship still holds items, so the cart and the chest together
            // lacked room for everything.
            bool partial = after > 0;

            CargoTransferResult final = CargoTransferResult.SuccessResult(
                partial ? "$piece_crane_cargo_transfer_partial_DO" : "$piece_crane_cargo_transfer_completed_DO",
                moved,
                partial);

            // The crane endpoint is added even when the chest step did not run, so its state is
            // also force-sent to the requester; AddInvolved skips a null vehicle by itself.
            final.AddInvolved(ship);
            if (vehicle != null) final.AddInvolved(vehicle);
            final.AddInvolved(crane);

            return final;
        }

        /// <summary>
        /// Moves cargo onto the ship from a single source: the cart if it holds items, otherwise
        /// the crane chest. One request never takes from both sources.
        /// </summary>
        private CargoTransferResult ExecuteLoad(CargoEndpoint ship, CargoEndpoint vehicle, CargoEndpoint crane)
        {
            if (ship == null || ship.Inventory == null)
                return CargoTransferResult.Fail("$piece_crane_cargo_no_ship_cargo_DO");

            if (IsContainerBusy(ship.Container))
                return CargoTransferResult.Fail("$piece_crane_cargo_busy_DO");

            // The source is picked by content only. Example: if the cart is empty and the chest
            // holds 12, the chest is the source; if the cart holds items but is open, the busy
            // check below fails even when the chest holds items.
            CargoEndpoint source = null;

            if (vehicle != null && vehicle.Inventory != null && vehicle.Inventory.NrOfItemsIncludingStacks() > 0)
                source = vehicle;
            else if (crane != null && crane.Inventory != null && crane.Inventory.NrOfItemsIncludingStacks() > 0)
                source = crane;

            if (source == null || source.Inventory == null)
                return CargoTransferResult.Fail("$piece_crane_cargo_no_cargo_DO");

            if (IsContainerBusy(source.Container))
                return CargoTransferResult.Fail("$piece_crane_cargo_busy_DO");

            // Moved items are measured from the source's count, so the step result from MoveCargo
            // is not needed here.
            int before = source.Inventory.NrOfItemsIncludingStacks();

            ClaimEndpointOwnership(source);
            ClaimEndpointOwnership(ship);

            MoveCargo(source, ship);

            int after = source.Inventory.NrOfItemsIncludingStacks();
            int moved = before - after;

            if (moved <= 0)
                return CargoTransferResult.Fail("$piece_crane_cargo_no_space_DO");

            // Partial means the source still holds items after the move, which happens when the
            // ship's cargo ran out of room.
            bool partial = after > 0;

            CargoTransferResult result = CargoTransferResult.SuccessResult(
                partial ? "$piece_crane_cargo_transfer_partial_DO" : "$piece_crane_cargo_transfer_completed_DO",
                moved,
                partial);

            result.AddInvolved(source);
            result.AddInvolved(ship);

            CargoCraneDevLog.Log("Transfer",
                "Load step " + source.DebugName + " -> ship | moved=" + moved +
                " | sourceRemaining=" + after,
                "load",
                1f);

            return result;
        }

        /// <summary>
        /// Moves everything that fits from source to target and measures success by the drop in the
        /// source count. Example: source 50 before, 10 left after MoveAll, so moved is 40 and
        /// partial is true.
        /// </summary>
        private CargoTransferResult MoveCargo(CargoEndpoint source, CargoEndpoint target)
        {
            if (source == null || target == null || source.Inventory == null || target.Inventory == null)
                return CargoTransferResult.Fail("$piece_crane_cargo_busy_DO");

            // Moving an inventory into itself would change nothing and could not report a real
            // count, so it fails instead.
            if (source.Inventory == target.Inventory)
                return CargoTransferResult.Fail("$piece_crane_cargo_busy_DO");

            int before = source.Inventory.NrOfItemsIncludingStacks();
            if (before <= 0)
                return CargoTransferResult.Fail("$piece_crane_cargo_no_cargo_DO");

            // MoveAll is called on the target with the source as argument. Anything that does not
            // fit stays in the source, which is what the count after this call measures.
            target.Inventory.MoveAll(source.Inventory);

            int after = source.Inventory.NrOfItemsIncludingStacks();
            int moved = before - after;

            if (moved <= 0)
                return CargoTransferResult.Fail("$piece_crane_cargo_no_space_DO");

            bool partial = after > 0;

            CargoTransferResult result = CargoTransferResult.SuccessResult(
                partial ? "$piece_crane_cargo_transfer_partial_DO" : "$piece_crane_cargo_transfer_completed_DO",
                moved,
                partial);

            result.AddInvolved(source);
            result.AddInvolved(target);

            return result;
        }

        /// <summary>
        /// Builds the ship endpoint by looking up the ship's prefab name in the supported-ship
        /// definitions and following that definition's child path to the cargo Container. Each
        /// missing link returns NotFound; only a missing definition returns NotCertified.
        /// </summary>
        private CargoResolveStatus ResolveShipCargo(Ship ship, out CargoEndpoint endpoint)
        {
            endpoint = null;

            if (ship == null) return CargoResolveStatus.NotFound;

            ZNetView shipNView = ship.GetComponent<ZNetView>();
            if (shipNView == null || !shipNView.IsValid())
            {
                CargoCraneDevLog.Error("ResolveCargo", "Ship ZNetView invalid | ship=" + ship.name, "ship_nview_invalid", 3f);
                return CargoResolveStatus.NotFound;
            }

            string shipPrefab = CargoCraneSystem.GetPrefabName(shipNView, ship.gameObject);
            CargoCraneSystem.SupportedShipDef def = CargoCraneSystem.FindSupportedShipDef(shipPrefab);

            if (def == null)
            {
                CargoCraneDevLog.Log("ResolveCargo", "Ship not certified | prefab=" + shipPrefab, "not_certified_" + shipPrefab, 2f);
                return CargoResolveStatus.NotCertified;
            }

            // Transform.Find takes a path relative to the ship root, so the definition's path must
            // match the ship prefab's hierarchy exactly.
            Transform containerTr = ship.transform.Find(def.CargoContainerPath);
            if (containerTr == null)
            {
                CargoCraneDevLog.Error("ResolveCargo", "Ship cargo path not found | ship=" + shipPrefab + " | path=" + def.CargoContainerPath, "cargo_path_" + shipPrefab, 2f);
                return CargoResolveStatus.NotFound;
            }

            Container container = containerTr.GetComponent<Container>();
            if (container == null)
            {
                CargoCraneDevLog.Error("ResolveCargo", "Ship cargo Container missing | ship=" + shipPrefab + " | path=" + def.CargoContainerPath, "cargo_container_" + shipPrefab, 2f);
                return CargoResolveStatus.NotFound;
            }

            Inventory inventory = container.GetInventory();
            if (inventory == null)
            {
                CargoCraneDevLog.Error("ResolveCargo", "Ship cargo Inventory null | ship=" + shipPrefab, "cargo_inventory_" + shipPrefab, 2f);
                return CargoResolveStatus.NotFound;
            }

            endpoint = new CargoEndpoint
            {
                DebugName = "Ship:" + shipPrefab,
                Container = container,
                Inventory = inventory,
                RootNView = shipNView
            };

            return CargoResolveStatus.Ok;
        }

        /// <summary>
        /// Returns the crane chest as an endpoint. It retries the piece_chest lookup when Awake did
        /// not find it, and it uses the crane's own network view for ownership and sync.
        /// </summary>
        private bool ResolveCraneStorage(out CargoEndpoint endpoint)
        {
            endpoint = null;

            if (_craneStorage == null)
            {
                Transform storageRoot = _craneRoot != null ? _craneRoot.Find("piece_chest") : null;
                if (storageRoot != null)
                {
                    _craneStorage = storageRoot.GetComponent<Container>();
                }
            }

            if (_craneStorage == null)
            {
                CargoCraneDevLog.Error("ResolveCargo", "Crane storage Container missing", "crane_storage_missing", 2f);
                return false;
            }

            Inventory inv = _craneStorage.GetInventory();
            if (inv == null)
            {
                CargoCraneDevLog.Error("ResolveCargo", "Crane storage Inventory null", "crane_storage_inventory_null", 2f);
                return false;
            }

            endpoint = new CargoEndpoint
            {
                DebugName = "CraneStorage",
                Container = _craneStorage,
                Inventory = inv,
                RootNView = _craneNView
            };

            return true;
        }

        /// <summary>
        /// Scans every ship instance and returns the one nearest to the search center within 18
        /// units, or null. The counters only feed the log lines.
        /// </summary>
        private Ship FindNearestShip()
        {
            if (_shipSearchCenter == null)
            {
                CargoCraneDevLog.Error("ScanShip", "ShipSearchCenter is null", "ship_search_center_null", 2f);
                return null;
            }

            Vector3 center = _shipSearchCenter.position;
            // Squared distances avoid square roots in the loop: 18 units becomes 324. Example: a
            // closest point 10 units along x and 10 along z gives 200, which is inside.
            float radiusSqr = 18f * 18f;

            Ship nearest = null;
            float nearestSqr = float.MaxValue;

            int activeShips = 0;
            int validShips = 0;
            int shipsInsideRadius = 0;

            for (int i = 0; i < Ship.Instances.Count; i++)
            {
                // activeShips counts every non-null entry, including inactive ones that are
                // skipped on the next line.
                Ship ship = Ship.Instances[i] as Ship;
                if (ship == null) continue;

                activeShips++;

                if (!ship.gameObject.activeInHierarchy) continue;

                ZNetView shipNView = ship.GetComponent<ZNetView>();
                if (shipNView == null || !shipNView.IsValid())
                {
                    CargoCraneDevLog.LogVerbose("ScanShip", "Skipped ship with invalid ZNetView | ship=" + ship.gameObject.name, "invalid_ship_nview_" + ship.GetInstanceID(), 2f);
                    continue;
                }

                validShips++;

                float distSqr;

                // Distance is taken to the closest point on the ship's float collider, so a long
                // hull counts as near when any part of it reaches the radius. Without a usable
                // collider, the ship root position is used instead.
                BoxCollider collider = ship.m_floatCollider;
                if (collider != null && collider.enabled && collider.gameObject.activeInHierarchy)
                {
                    Vector3 closest = collider.ClosestPoint(center);
                    distSqr = (closest - center).sqrMagnitude;
                }
                else
                {
                    distSqr = (ship.transform.position - center).sqrMagnitude;
                    CargoCraneDevLog.LogVerbose("ScanShip", "Ship has no usable float collider; using root position | ship=" + ship.gameObject.name, "ship_float_fallback_" + ship.GetInstanceID(), 2f);
                }

                CargoCraneDevLog.LogVerbose("ScanShip",
                    "Ship candidate | ship=" + ship.gameObject.name +
                    " | distance=" + Mathf.Sqrt(distSqr).ToString("0.00") +
                    " | radius=" + Mathf.Sqrt(radiusSqr).ToString("0.00"),
                    "ship_candidate_" + ship.GetInstanceID(),
                    1f);

                if (distSqr > radiusSqr) continue;
                shipsInsideRadius++;

                // A strict less-than keeps the first ship seen when two are the same distance
                // away.
                if (distSqr < nearestSqr)
                {
                    nearestSqr = distSqr;
                    nearest = ship;
                }
            }

            if (nearest != null)
            {
                CargoCraneDevLog.LogVerbose("ScanShip",
                    "Nearest ship found | ship=" + nearest.gameObject.name +
                    " | distance=" + Mathf.Sqrt(nearestSqr).ToString("0.00") +
                    " | activeShips=" + activeShips +
                    " | validShips=" + validShips +
                    " | shipsInsideRadius=" + shipsInsideRadius,
                    "nearest_ship",
                    1f);
            }
            else
            {
                CargoCraneDevLog.Log("ScanShip",
                    "No ship found | center=" + center +
                    " | radius=" + Mathf.Sqrt(radiusSqr).ToString("0.00") +
                    " | activeShips=" + activeShips +
                    " | validShips=" + validShips +
                    " | shipsInsideRadius=" + shipsInsideRadius,
                    "no_ship_diagnostics",
                    1f);
            }

            return nearest;
        }

        /// <summary>
        /// Wraps the nearest usable cart in an endpoint. The scan has already checked the
        /// container, inventory and network view, and they are checked again here before the
        /// endpoint is built.
        /// </summary>
        private bool FindNearestUsableVehicleEndpoint(out CargoEndpoint endpoint)
        {
            endpoint = null;

            Vagon vehicle = FindNearestUsableVehicle();
            if (vehicle == null) return false;

            Container container = vehicle.m_container;
            if (container == null)
            {
                CargoCraneDevLog.Error("ScanVehicle", "Vagon has no m_container | vagon=" + vehicle.name, "vehicle_no_container", 2f);
                return false;
            }

            Inventory inv = container.GetInventory();
            if (inv == null)
            {
                CargoCraneDevLog.Error("ScanVehicle", "Vagon container Inventory null | vagon=" + vehicle.name, "vehicle_inventory_null", 2f);
                return false;
            }

            ZNetView vehicleNView = vehicle.GetComponent<ZNetView>();
            if (vehicleNView == null || !vehicleNView.IsValid())
            {
                CargoCraneDevLog.Error("ScanVehicle", "Vagon ZNetView invalid | vagon=" + vehicle.name, "vehicle_nview_invalid", 2f);
                return false;
            }

            string prefab = CargoCraneSystem.GetPrefabName(vehicleNView, vehicle.gameObject);

            endpoint = new CargoEndpoint
            {
                DebugName = "Vehicle:" + prefab,
                Container = container,
                Inventory = inv,
                RootNView = vehicleNView
            };

            return true;
        }

        /// <summary>
        /// Walks the cart registry and returns the nearest usable, supported cart within 12 units
        /// of its search center, or null. Destroyed or invalid entries are removed from the
        /// registry on the way.
        /// </summary>
        private Vagon FindNearestUsableVehicle()
        {
            if (_vehicleSearchCenter == null)
            {
                CargoCraneDevLog.Error("ScanVehicle", "VehicleSearchCenter is null", "vehicle_search_center_null", 2f);
                return null;
            }

            Vector3 center = _vehicleSearchCenter.position;
            // 12 units squared is 144, and distances are measured to the cart root position, not
            // to a collider.
            float radiusSqr = 12f * 12f;

            Vagon nearest = null;
            float nearestSqr = float.MaxValue;

            int registeredVehicles = 0;
            int validVehicles = 0;
            int supportedVehicles = 0;
            int vehiclesInsideRadius = 0;

            _invalidVehicleBuffer.Clear();

            foreach (Vagon vehicle in CargoCraneVehicleRegistry.Instances)
            {
                registeredVehicles++;

                // Unity's overloaded equality makes destroyed objects compare equal to null, so
                // dead registry entries land here and are unregistered after the loop.
                if (vehicle == null)
                {
                    _invalidVehicleBuffer.Add(vehicle);
                    continue;
                }

                // Inactive carts are skipped but stay registered, unlike carts with an invalid
                // network view.
                if (!vehicle.gameObject.activeInHierarchy) continue;

                ZNetView vehicleNView = vehicle.GetComponent<ZNetView>();
                if (vehicleNView == null || !vehicleNView.IsValid() || vehicleNView.GetZDO() == null)
                {
                    _invalidVehicleBuffer.Add(vehicle);
                    CargoCraneDevLog.LogVerbose("ScanVehicle", "Skipped vehicle with invalid ZNetView | vehicle=" + vehicle.gameObject.name, "invalid_vehicle_nview_" + vehicle.GetInstanceID(), 2f);
                    continue;
                }

                validVehicles++;

                string prefab = CargoCraneSystem.GetPrefabName(vehicleNView, vehicle.gameObject);

                if (!CargoCraneSystem.IsSupportedVehiclePrefab(prefab))
                {
                    continue;
                }

                supportedVehicles++;

                if (vehicle.m_container == null || vehicle.m_container.GetInventory() == null)
                {
                    CargoCraneDevLog.LogVerbose("ScanVehicle", "Supported vehicle has no usable container | prefab=" + prefab, "vehicle_container_missing_" + vehicle.GetInstanceID(), 2f);
                    continue;
                }

                // A cart for which InUse returns true is never chosen, so the crane will not fill
                // or empty it.
                if (vehicle.InUse())
                {
                    CargoCraneDevLog.LogVerbose("ScanVehicle", "Vehicle skipped because in use | prefab=" + prefab, "vehicle_in_use_" + vehicle.GetInstanceID(), 2f);
                    continue;
                }

                float distSqr = (vehicle.transform.position - center).sqrMagnitude;

                CargoCraneDevLog.LogVerbose("ScanVehicle",
                    "Vehicle candidate | vehicle=" + vehicle.gameObject.name +
                    " | prefab=" + prefab +
                    " | distance=" + Mathf.Sqrt(distSqr).ToString("0.00") +
                    " | radius=" + Mathf.Sqrt(radiusSqr).ToString("0.00"),
                    "vehicle_candidate_" + vehicle.GetInstanceID(),
                    1f);

                if (distSqr > radiusSqr) continue;
                vehiclesInsideRadius++;

                // The first cart in range is always taken. After that, a nearer cart wins, and for
                // distances that Mathf.Approximately treats as equal, the lower instance ID wins,
                // so the choice does not depend on the registry's order.
                if (nearest == null || distSqr < nearestSqr || (Mathf.Approximately(distSqr, nearestSqr) && vehicle.GetInstanceID() < nearest.GetInstanceID()))
                {
                    nearestSqr = distSqr;
                    nearest = vehicle;
                }
            }

            // Removal happens only after the foreach has finished.
            for (int i = 0; i < _invalidVehicleBuffer.Count; i++)
            {
                CargoCraneVehicleRegistry.Unregister(_invalidVehicleBuffer[i]);
            }
            _invalidVehicleBuffer.Clear();

            if (nearest != null)
            {
                CargoCraneDevLog.LogVerbose("ScanVehicle",
                    "Nearest vehicle found | vehicle=" + nearest.gameObject.name +
                    " | distance=" + Mathf.Sqrt(nearestSqr).ToString("0.00") +
                    " | registeredVehicles=" + registeredVehicles +
                    " | validVehicles=" + validVehicles +
                    " | supportedVehicles=" + supportedVehicles +
                    " | vehiclesInsideRadius=" + vehiclesInsideRadius,
                    "nearest_vehicle",
                    1f);
            }
            else
            {
                CargoCraneDevLog.LogVerbose("ScanVehicle",
                    "No usable vehicle found | center=" + center +
                    " | radius=" + Mathf.Sqrt(radiusSqr).ToString("0.00") +
                    " | registeredVehicles=" + registeredVehicles +
                    " | validVehicles=" + validVehicles +
                    " | supportedVehicles=" + supportedVehicles +
                    " | vehiclesInsideRadius=" + vehiclesInsideRadius,
                    "no_vehicle_diagnostics",
                    1f);
            }

            return nearest;
        }

        /// <summary>
        /// Reruns the cart scan at most once per 0.75 seconds and otherwise returns the last
        /// answer, so the hover text can be up to that long out of date.
        /// </summary>
        private bool HasCachedUsableVehicleForHover()
        {
            if (Time.time < _nextHoverVehicleScanTime)
            {
                return _cachedHoverHasUsableVehicle;
            }

            _nextHoverVehicleScanTime = Time.time + 0.75f;
            _cachedHoverVehicle = FindNearestUsableVehicle();
            _cachedHoverHasUsableVehicle = _cachedHoverVehicle != null;

            return _cachedHoverHasUsableVehicle;
        }

        /// <summary>
        /// A null container counts as not busy, so an endpoint without a Container skips the open
        /// check.
        /// </summary>
        private static bool IsContainerBusy(Container container)
        {
            return container != null && container.IsInUse();
        }

        /// <summary>
        /// Claims ownership of an endpoint's network object when this peer does not hold it yet;
        /// invalid or missing views are ignored.
        /// </summary>
        private static void ClaimEndpointOwnership(CargoEndpoint endpoint)
        {
            if (endpoint == null || endpoint.RootNView == null || !endpoint.RootNView.IsValid()) return;

            if (!endpoint.RootNView.IsOwner())
            {
                endpoint.RootNView.ClaimOwnership();
            }
        }

        /// <summary>
        /// Pushes each involved endpoint's network object to the requesting peer, so that peer gets
        /// the new inventories.
        /// </summary>
        private void ForceSendInvolvedZDOs(long sender, CargoTransferResult result)
        {
            if (result == null || result.Involved == null || ZDOMan.instance == null) return;

            for (int i = 0; i < result.Involved.Count; i++)
            {
                CargoEndpoint endpoint = result.Involved[i];
                if (endpoint == null || endpoint.RootNView == null || !endpoint.RootNView.IsValid()) continue;

                ZDO zdo = endpoint.RootNView.GetZDO();
                if (zdo == null) continue;

                ZDOMan.instance.ForceSendZDO(sender, zdo.m_uid);
            }
        }

        /// <summary>
        /// The RPC carries plain values: the bools become 1 or 0 and a null key becomes an empty
        /// string, which the receiver treats as no message.
        /// </summary>
        private void Ack(long sender, bool ok, string msgKey, int movedItems, bool partial)
        {
            if (_craneNView == null || !_craneNView.IsValid()) return;

            // Sent only to the requesting peer, not to everyone.
            _craneNView.InvokeRPC(
                sender,
                RpcAckCargoTransfer,
                ok ? 1 : 0,
                msgKey != null ? msgKey : "",
                movedItems,
                partial ? 1 : 0);
        }

        /// <summary>
        /// Requester-side handler. It shows the key as a centered message to the local player; the
        /// ok flag and the counts only reach the log.
        /// </summary>
        private void RPC_AckCargoTransfer(long sender, int ok, string msgKey, int movedItems, int partial)
        {
            Player local = Player.m_localPlayer;
            if (local == null) return;

            if (!string.IsNullOrEmpty(msgKey))
            {
                local.Message(MessageHud.MessageType.Center, msgKey);
            }

            CargoCraneDevLog.Log("RPC", "Ack received | ok=" + ok + " | msg=" + msgKey + " | moved=" + movedItems + " | partial=" + partial, "ack", 1f);
        }

        /// <summary>
        /// Runs on every peer, because the owner sends it to Everybody after a transfer that moved
        /// items.
        /// </summary>
        private void RPC_PlayTransferFX(long sender)
        {
            PlayTransferFX();
        }

        /// <summary>
        /// Spawns the crane effect locally. The prefab is looked up in the networked scene prefabs
        /// first, then among ObjectDB item prefabs, and it is placed at the FXPoint child when one
        /// exists.
        /// </summary>
        private void PlayTransferFX()
        {
            if (string.IsNullOrEmpty("sfx_piece_crane_operate_DO")) return;

            GameObject fxPrefab = null;

            if (ZNetScene.instance != null)
            {
                fxPrefab = ZNetScene.instance.GetPrefab("sfx_piece_crane_operate_DO");
            }

            if (fxPrefab == null && ObjectDB.instance != null)
            {
                fxPrefab = ObjectDB.instance.GetItemPrefab("sfx_piece_crane_operate_DO");
            }

            if (fxPrefab == null)
            {
                CargoCraneDevLog.Error("FX", "Transfer FX prefab not found: sfx_piece_crane_operate_DO", "fx_missing", 2f);
                return;
            }

            Vector3 pos = transform.position;
            Quaternion rot = transform.rotation;

            // Without an FXPoint child, the effect spawns at this component's own transform.
            if (_craneRoot != null)
            {
                Transform fxPoint = _craneRoot.Find("FXPoint");
                if (fxPoint != null)
                {
                    pos = fxPoint.position;
                    rot = fxPoint.rotation;
                }
            }

            // Unity's Instantiate makes a local object, so each peer spawns its own copy when it
            // receives the effect RPC.
            Instantiate(fxPrefab, pos, rot);
            CargoCraneDevLog.LogVerbose("FX", "Transfer FX spawned", "fx_spawned", 1f);
        }
    }
}
