/*
 * Keeps hidden storage containers for a ship as separate networked objects and ties them to the
 * ship's ZDO. A client asks for a slot through OpenStorage. The ship owner resolves or creates the
 * storage in GetOrCreateStorageAuthority, force-sends its ZDO and replies with the storage ZDOID.
 * The client's OpenStorageWhenReady coroutine waits for the instance, opens it and makes it the
 * active container. Links run both ways: the ship ZDO stores each storage ZDOID under the slot's
 * link key, and each storage ZDO stores the ship ZDOID, a generated stable ship id and its slot,
 * so a storage can be found again by scanning all ZDOs when the direct link fails. Update keeps
 * the open container at its anchor, and on the owner it pulls drifting storages back; when the
 * ship is destroyed, the owner spills each storage into cargo crates or loose items and destroys
 * its ZDO.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Artisan_Mastery;

/// <summary>
/// Component on the ship root. Awake falls back to ShipHiddenContainerSystem.GetStorageDefs only
/// when Configure has not already supplied a non-empty array, and a later Configure call replaces
/// whatever Awake chose, because the follow and cleanup passes read _defs each time they run.
/// </summary>
internal sealed class ShipHiddenContainerRoot : MonoBehaviour
{
    /// <summary>
    /// Names of the two RPCs registered on the ship's ZNetView. A request and its response only
    /// meet when every peer registers and invokes the same strings.
    /// </summary>
    private const string RpcRequestOpenHiddenContainer = "HH_RequestOpenHiddenContainer";
    private const string RpcOpenHiddenContainerResponse = "HH_OpenHiddenContainerResponse";

    /// <summary>
    /// Reflection handle to ZDOMan's private m_objectsByID dictionary, which EnumerateAllZDOs reads
    /// to scan every ZDO the manager holds. If the field is not found the handle is null, the scan
    /// yields nothing, and stable-id recovery and stable-id cleanup find no storages.
    /// </summary>
    private static readonly FieldInfo ZDOManObjectsByIdField =
        AccessTools.Field(typeof(ZDOMan), "m_objectsByID");

    /// <summary>
    /// ZDO keys. The stable ship id is stored on the ship ZDO. The parent stable id, parent ship
    /// ZDOID and slot are stored on each storage ZDO and form the back-link that
    /// ResolveExistingStorage and FindStorageZDOByStableLink match against.
    /// </summary>
    private const string ShipStableIdKey = "galleon_container_ship_stable_id";
    private const string ParentShipStableIdKey = "galleon_parent_ship_stable_id";
    private const string ParentShipKey = "galleon_parent_ship";
    private const string ContainerSlotKey = "galleon_container_slot";

    /// <summary>
    /// Active-follow throttling: the storage ZDO position is rewritten at most every 0.75 s, unless
    /// the ZDO lags the anchor by more than 1.5 m. Every anchor position is lifted 0.15 m by
    /// GetAnchorPosition.
    /// </summary>
    private const float FollowZdoUpdateInterval = 0.75f;
    private const float FollowZdoDistanceThreshold = 1.5f;
    private const float SpawnOffsetY = 0.15f;
    /// <summary>
    /// Passive follow runs at most once a second on the ship owner and only moves a linked storage
    /// ZDO when it is 6 m or more from its anchor.
    /// </summary>
    private const float LinkedStoragePassiveFollowInterval = 1.0f;
    private const float LinkedStoragePassiveMoveThreshold = 6.0f;

    /// <summary>
    /// The client looks for the storage instance up to 30 times, waiting 0.15 s after each miss, so
    /// it gives up after about 4.5 s.
    /// </summary>
    private const float OpenResponseRetryInterval = 0.15f;
    private const int OpenResponseMaxRetries = 30;

    /// <summary>
    /// Prefab spawned to hold the contents of a storage when its ship is destroyed. Past 64 crates
    /// for one storage, the remaining items are dropped loose.
    /// </summary>
    private const string DestroyedLootPrefabName = "CargoCrate_DO";
    private const int MaxLootCratesPerStorage = 64;

    /// <summary>
    /// Ship components are cached in Awake. Methods that use them check for null and for a valid
    /// ZNetView first.
    /// </summary>
    private ZNetView _shipNView;
    private WearNTear _wearNTear;
    /// <summary>
    /// Starts empty. Configure turns a null argument into an empty array.
    /// </summary>
    private ShipHiddenContainerSystem.StorageDef[] _defs = Array.Empty<ShipHiddenContainerSystem.StorageDef>();

    /// <summary>
    /// The container this peer opened last and now follows. OpenStorageWhenReady sets all four
    /// fields together and ClearActiveFollow clears them together, with -1 meaning no slot.
    /// </summary>
    private Container _activeContainer;
    private ZNetView _activeStorageNView;
    private Transform _activeAnchor;
    private int _activeSlot = -1;

    /// <summary>
    /// Next time the active storage's ZDO position may be written. It is reset to 0 so the first
    /// follow write after an open is allowed at once. _nextPassiveFollowTime gates the owner's
    /// once-a-second pass.
    /// </summary>
    private float _nextZdoPositionUpdateTime;
    private float _nextPassiveFollowTime;

    /// <summary>
    /// Who asked to open a slot and where, kept so that the response handler opens the container
    /// for the same user and anchor.
    /// </summary>
    private sealed class PendingOpen
    {
        public Humanoid User;
        public Transform Anchor;
        public float RequestTime;
    }

    /// <summary>
    /// Keyed by slot, so a second request for the same slot replaces the first. An entry is removed
    /// only after a successful open, so after a failed or timed-out open it stays until the next
    /// request for that slot.
    /// </summary>
    private readonly Dictionary<int, PendingOpen> _pendingOpens = new();

    public void Configure(ShipHiddenContainerSystem.StorageDef[] defs)
    {
        _defs = defs ?? Array.Empty<ShipHiddenContainerSystem.StorageDef>();
    }

    private void Awake()
    {
        _shipNView = GetComponent<ZNetView>();
        _wearNTear = GetComponent<WearNTear>();

        if (_defs == null || _defs.Length == 0)
            _defs = ShipHiddenContainerSystem.GetStorageDefs();

        // RPCs are registered here so that they exist before any request can arrive. RegisterRpc
        // logs and skips registration when the ship has no ZNetView.
        RegisterRpc();

        if (_wearNTear != null)
        {
            // Destruction triggers OnShipDestroyed, which spills and destroys the linked storages
            // on the ship owner. OnDestroy removes this handler again.
            _wearNTear.m_onDestroyed += OnShipDestroyed;
            ShipHiddenContainerSystem.LogVerbose(
                "Setup",
                "Subscribed to WearNTear destruction | ship=" + gameObject.name,
                gameObject.name,
                3f);
        }
        else
        {
            ShipHiddenContainerSystem.LogError(
                "Setup",
                "WearNTear not found on ship | ship=" + gameObject.name,
                gameObject.name,
                3f);
        }
    }

    private void Start()
    {
        // The stable id is assigned in Start, after Awake, so the ship ZNetView is already set up.
        // Only the ship's owner assigns it, so another peer never takes the ship over.
        if (_shipNView != null && _shipNView.IsValid() && _shipNView.IsOwner())
            EnsureShipStableId();
    }

    private void OnDestroy()
    {
        // Removing the handler keeps WearNTear from calling into this component after it is gone.
        if (_wearNTear != null)
            _wearNTear.m_onDestroyed -= OnShipDestroyed;
    }

    private void Update()
    {
        // Both follow passes run every frame. Each returns early when there is nothing to follow
        // or when its timer has not expired.
        UpdateActiveStorageFollow();
        UpdateLinkedStoragesPassiveFollow();
    }

    private void RegisterRpc()
    {
        if (_shipNView == null)
        {
            ShipHiddenContainerSystem.LogError(
                "RPC",
                "Cannot register RPC because ship ZNetView is null | ship=" + gameObject.name,
                gameObject.name,
                3f);
            return;
        }

        // Request arguments are the slot and the player id. The sending peer's id arrives as the
        // handler's first parameter, and the handler replies to that peer.
        _shipNView.Register<int, long>(
            RpcRequestOpenHiddenContainer,
            RPC_RequestOpenHiddenContainer);

        // Response arguments are the slot, the storage ZDOID and a success flag.
        _shipNView.Register<int, ZDOID, bool>(
            RpcOpenHiddenContainerResponse,
            RPC_OpenHiddenContainerResponse);

        ShipHiddenContainerSystem.Log(
            "RPC",
            $"Registered hidden container RPCs | ship={gameObject.name} | request={RpcRequestOpenHiddenContainer} | response={RpcOpenHiddenContainerResponse} | isServer={IsServer()}",
            $"rpc_registered_{GetInstanceID()}",
            1f);
    }

    /// <summary>
    /// Client entry point. Rejects a null user or anchor and an invalid ship view, records the
    /// pending open, then handles the request in place when this peer owns the ship, or sends it
    /// over RPC otherwise.
    /// </summary>
    public void OpenStorage(
        ShipHiddenContainerSystem.StorageDef def,
        Humanoid user,
        Transform anchor)
    {
        if (user == null)
        {
            ShipHiddenContainerSystem.LogError(
                "Open",
                $"User is null | slot={def.Slot}",
                $"user_null_{def.Slot}",
                3f);
            return;
        }

        if (anchor == null)
        {
            ShipHiddenContainerSystem.LogError(
                "Open",
                $"Anchor is null | slot={def.Slot}",
                $"anchor_null_{def.Slot}",
                3f);
            return;
        }

        if (_shipNView == null || !_shipNView.IsValid())
        {
            ShipHiddenContainerSystem.LogError(
                "Open",
                $"Ship ZNetView invalid | slot={def.Slot}",
                $"ship_invalid_{def.Slot}",
                3f);
            return;
        }

        // The player id is only logged by the handler. The local peer id is the target that the
        // response is sent to.
        long playerID = Game.instance.GetPlayerProfile().GetPlayerID();
        long requesterPeerId = ZNet.GetUID();

        // Stored before the request goes out, so the response coroutine can find the user and
        // anchor even when the reply comes back at once.
        _pendingOpens[def.Slot] = new PendingOpen
        {
            User = user,
            Anchor = anchor,
            RequestTime = Time.time
        };

        ShipHiddenContainerSystem.Log(
            "OpenRequest",
            $"Client requested hidden container | slot={def.Slot} | playerID={playerID} | localPeer={requesterPeerId} | shipOwner={GetShipOwnerSafe()} | isOwner={_shipNView.IsOwner()} | isServer={IsServer()}",
            $"open_request_{def.Slot}",
            1f);

        // When this peer owns the ship, the handler runs directly with the local peer id as
        // requester, so the response is addressed to this same peer.
        if (_shipNView.IsOwner())
        {
            RPC_RequestOpenHiddenContainer(requesterPeerId, def.Slot, playerID);
            return;
        }

        // Without a target peer, the call goes to the peer that owns the ship's ZDO, which is the
        // only peer that accepts the request.
        _shipNView.InvokeRPC(
            RpcRequestOpenHiddenContainer,
            def.Slot,
            playerID);
    }

    /// <summary>
    /// Runs on the ship owner. Each failure path replies with ZDOID.None and false, so the client
    /// shows its can't-open message instead of waiting. On success it moves the storage to the
    /// anchor, force-sends the storage and ship ZDOs to the requester and replies with the storage
    /// ZDOID.
    /// </summary>
    private void RPC_RequestOpenHiddenContainer(
        long requesterPeerId,
        int slot,
        long playerID)
    {
        // Holds ship ownership, not server status. Server status is logged separately through
        // IsServer().
        bool isServer = _shipNView != null &&
                        _shipNView.IsValid() &&
                        _shipNView.IsOwner();

        ShipHiddenContainerSystem.Log(
            "RPC-Request",
            $"Received request | slot={slot} | requesterPeer={requesterPeerId} | playerID={playerID} | isOwner={isServer} | isServer={IsServer()} | shipOwner={GetShipOwnerSafe()}",
            $"rpc_request_{slot}_{requesterPeerId}",
            1f);

        // A peer that does not own the ship refuses instead of creating storage, because only the
        // owner writes the ship-to-storage links.
        if (!isServer)
        {
            ShipHiddenContainerSystem.LogError(
                "RPC-Request",
                $"Request received on non-owner. Refusing non-authority storage creation | slot={slot} | requesterPeer={requesterPeerId}",
                $"request_non_owner_{slot}_{requesterPeerId}",
                1f);

            _shipNView.InvokeRPC(
                requesterPeerId,
                RpcOpenHiddenContainerResponse,
                slot,
                ZDOID.None,
                false);
            return;
        }

        if (!ShipHiddenContainerSystem.TryGetDefBySlot(
                slot,
                out ShipHiddenContainerSystem.StorageDef def))
        {
            ShipHiddenContainerSystem.LogError(
                "RPC-Request",
                $"Unknown storage slot | slot={slot}",
                $"unknown_slot_{slot}",
                1f);

            _shipNView.InvokeRPC(
                requesterPeerId,
                RpcOpenHiddenContainerResponse,
                slot,
                ZDOID.None,
                false);
            return;
        }

        // The anchor comes from this peer's own ship hierarchy through the def's visual path, not
        // from the requesting client.
        Transform anchor = transform.Find(def.VisualPath);
        if (anchor == null)
        {
            ShipHiddenContainerSystem.LogError(
                "RPC-Request",
                $"Authority anchor not found | slot={slot} | path={def.VisualPath}",
                $"server_anchor_missing_{slot}",
                1f);

            _shipNView.InvokeRPC(
                requesterPeerId,
                RpcOpenHiddenContainerResponse,
                slot,
                ZDOID.None,
                false);
            return;
        }

        Container storageContainer = GetOrCreateStorageAuthority(def, anchor, out ZNetView storageNView);
        if (storageContainer == null || storageNView == null || !storageNView.IsValid())
        {
            ShipHiddenContainerSystem.LogError(
                "RPC-Request",
                $"Authority failed to resolve/create storage | slot={slot}",
                $"server_resolve_failed_{slot}",
                1f);

            _shipNView.InvokeRPC(
                requesterPeerId,
                RpcOpenHiddenContainerResponse,
                slot,
                ZDOID.None,
                false);
            return;
        }

        ZDO storageZdo = storageNView.GetZDO();
        if (storageZdo == null)
        {
            ShipHiddenContainerSystem.LogError(
                "RPC-Request",
                $"Storage ZDO is null after server resolve | slot={slot}",
                $"server_storage_zdo_null_{slot}",
                1f);

            _shipNView.InvokeRPC(
                requesterPeerId,
                RpcOpenHiddenContainerResponse,
                slot,
                ZDOID.None,
                false);
            return;
        }

        // Forced write, so the storage ZDO sits at the anchor before it is sent. The write still
        // only happens if this peer owns the storage ZDO.
        MoveStorageToAnchor(storageNView, anchor, true, true);

        // Force-sending both ZDOs to the requester gives that peer the storage data before the
        // response asks it to open the storage.
        ZDOMan.instance.ForceSendZDO(requesterPeerId, storageZdo.m_uid);

        ZDO shipZdo = GetShipZDO();
        if (shipZdo != null)
            ZDOMan.instance.ForceSendZDO(requesterPeerId, shipZdo.m_uid);

        ShipHiddenContainerSystem.Log(
            "RPC-Response",
            $"Authority resolved storage | slot={slot} | storage={storageZdo.m_uid} | requesterPeer={requesterPeerId} | prefab={def.HiddenPrefabName}",
            $"server_resolved_{slot}_{requesterPeerId}",
            1f);

        _shipNView.InvokeRPC(
            requesterPeerId,
            RpcOpenHiddenContainerResponse,
            slot,
            storageZdo.m_uid,
            true);
    }

    private void RPC_OpenHiddenContainerResponse(
        long senderPeerId,
        int slot,
        ZDOID storageId,
        bool success)
    {
        ShipHiddenContainerSystem.Log(
            "RPC-Response",
            $"Client received response | slot={slot} | storage={storageId} | success={success} | senderPeer={senderPeerId} | isServer={IsServer()}",
            $"client_response_{slot}_{success}",
            1f);

        // A failure reply or a none id shows the game's can't-open message and leaves the pending
        // entry in place.
        if (!success || storageId.IsNone())
        {
            Player.m_localPlayer?.Message(
                MessageHud.MessageType.Center,
                "$msg_cantopen");
            return;
        }

        // The slot is checked again on this peer, because the def supplies the prefab and visual
        // path that the coroutine needs.
        if (!ShipHiddenContainerSystem.TryGetDefBySlot(
                slot,
                out ShipHiddenContainerSystem.StorageDef def))
        {
            ShipHiddenContainerSystem.LogError(
                "RPC-Response",
                $"Client received response for unknown slot | slot={slot}",
                $"client_unknown_slot_{slot}",
                1f);
            return;
        }

        // Opening runs in a coroutine because the storage ZDO or instance may not exist on this
        // peer yet.
        StartCoroutine(OpenStorageWhenReady(def, storageId));
    }

    /// <summary>
    /// Polls for the storage instance, then opens it through Container.Interact and makes it the
    /// active follow target. When no pending entry exists for the slot, it falls back to the local
    /// player and the def's visual path on this ship.
    /// </summary>
    private IEnumerator OpenStorageWhenReady(
        ShipHiddenContainerSystem.StorageDef def,
        ZDOID storageId)
    {
        _pendingOpens.TryGetValue(def.Slot, out PendingOpen pending);

        Humanoid user = pending?.User != null ? pending.User : Player.m_localPlayer;
        Transform anchor = pending?.Anchor != null
            ? pending.Anchor
            : transform.Find(def.VisualPath);

        if (user == null)
        {
            ShipHiddenContainerSystem.LogError(
                "ClientOpen",
                $"Local user is null | slot={def.Slot} | storage={storageId}",
                $"client_user_null_{def.Slot}",
                1f);
            yield break;
        }

        if (anchor == null)
        {
            ShipHiddenContainerSystem.LogError(
                "ClientOpen",
                $"Client anchor is null | slot={def.Slot} | storage={storageId}",
                $"client_anchor_null_{def.Slot}",
                1f);
            yield break;
        }

        // Attempts 1 to 3 only look for an existing scene instance. From attempt 4 on, about 0.45
        // s after the first try, a ZDO that has arrived is instantiated locally without writing
        // its position, since this peer may not own it.
        for (int attempt = 1; attempt <= OpenResponseMaxRetries; attempt++)
        {
            GameObject storageObject = ZNetScene.instance.FindInstance(storageId);

            if (storageObject == null)
            {
                ZDO storageZdo = ZDOMan.instance.GetZDO(storageId);

                if (storageZdo != null && attempt >= 4)
                    storageObject = InstantiateExistingStorage(def, storageZdo, anchor, false);
            }

            if (storageObject != null)
            {
                ZNetView storageNView = storageObject.GetComponent<ZNetView>();
                Container storageContainer = storageObject.GetComponent<Container>();

                if (storageNView != null && storageNView.IsValid() && storageContainer != null)
                {
                    // Moves only the local transform. The client does not write the storage ZDO
                    // position here.
                    MoveStorageToAnchor(storageNView, anchor, false, false);

                    ShipHiddenContainerSystem.Log(
                        "ClientOpen",
                        $"Opening server-created storage | slot={def.Slot} | storage={storageId} | attempt={attempt}",
                        $"client_open_success_{def.Slot}",
                        1f);

                    // A false result ends the coroutine without setting the active follow, so
                    // nothing will track this storage.
                    bool interacted = storageContainer.Interact(user, false, false);
                    if (!interacted)
                    {
                        ShipHiddenContainerSystem.LogError(
                            "ClientOpen",
                            $"Container.Interact returned false | slot={def.Slot} | storage={storageId}",
                            $"client_interact_false_{def.Slot}",
                            1f);
                        yield break;
                    }

                    // Only a successful interact starts following. Update then keeps this
                    // container at the anchor while the container GUI stays open.
                    _activeContainer = storageContainer;
                    _activeStorageNView = storageNView;
                    _activeAnchor = anchor;
                    _activeSlot = def.Slot;
                    _nextZdoPositionUpdateTime = 0f;

                    _pendingOpens.Remove(def.Slot);
                    yield break;
                }
            }

            yield return new WaitForSeconds(OpenResponseRetryInterval);
        }

        ShipHiddenContainerSystem.LogError(
            "ClientOpen",
            $"Timed out waiting for storage instance | slot={def.Slot} | storage={storageId}",
            $"client_open_timeout_{def.Slot}",
            1f);

        Player.m_localPlayer?.Message(
            MessageHud.MessageType.Center,
            "$msg_cantopen");
    }

    /// <summary>
    /// Owner-only resolution in three steps: the ZDOID stored under the slot's link key, then a
    /// scan for a storage whose back-link names this ship's stable id and slot, and only then a new
    /// storage. If a link exists but its storage is missing and recovery fails, null is returned
    /// instead of a new empty storage. A link that points to a ZDO that is not a hidden container
    /// is cleared and replaced with a fresh storage.
    /// </summary>
    private Container GetOrCreateStorageAuthority(
        ShipHiddenContainerSystem.StorageDef def,
        Transform anchor,
        out ZNetView storageNView)
    {
        storageNView = null;

        if (_shipNView == null || !_shipNView.IsValid() || !_shipNView.IsOwner())
        {
            ShipHiddenContainerSystem.LogError(
                "Resolve",
                $"GetOrCreateStorageAuthority called on non-owner | slot={def.Slot}",
                $"server_only_violation_{def.Slot}",
                1f);
            return null;
        }

        ZDO shipZdo = GetShipZDO();
        if (shipZdo == null)
        {
            ShipHiddenContainerSystem.LogError(
                "Resolve",
                $"Ship ZDO is null | slot={def.Slot}",
                $"ship_zdo_null_{def.Slot}",
                3f);
            return null;
        }

        // The stable id is created here if missing, before any lookup or back-link needs it.
        string stableShipId = EnsureShipStableId(shipZdo);
        ZDOID liveLink = shipZdo.GetZDOID(def.LinkKey);

        if (!liveLink.IsNone())
        {
            Container existing = ResolveExistingStorage(def, liveLink, anchor, stableShipId, out storageNView);
            if (existing != null && storageNView != null)
                return existing;

            ShipHiddenContainerSystem.LogError(
                "Resolve",
                $"Stored live ZDOID link failed, trying stable recovery | slot={def.Slot} | oldId={liveLink}",
                $"live_link_failed_{def.Slot}",
                3f);
        }

        Container recovered = ResolveStorageByStableLink(def, stableShipId, anchor, out storageNView);
        if (recovered != null && storageNView != null)
        {
            // Recovery rewrites the ship's link to the found ZDOID and refreshes the back-link, so
            // the next request resolves through the direct link.
            LinkShipToStorage(def, storageNView);
            EnsureStorageBackLink(def, storageNView, stableShipId);

            ShipHiddenContainerSystem.Log(
                "Resolve",
                $"Recovered storage by stable link | slot={def.Slot} | storage={storageNView.GetZDO().m_uid} | stableId={stableShipId}",
                $"stable_recovered_{def.Slot}",
                1f);

            return recovered;
        }

        // Reached only when both the direct link and the stable-id scan failed.
        if (!liveLink.IsNone())
        {
            ZDO stale = ZDOMan.instance.GetZDO(liveLink);
            // A null result means the linked ZDO is gone, and that case falls through to the
            // refusal below instead of creating storage.
            if (stale != null && !IsHiddenContainerZDO(stale))
            {
                ShipHiddenContainerSystem.LogError(
                    "Resolve",
                    $"Linked ZDO exists but is not a hidden container. Clearing corrupted link and creating fresh storage | slot={def.Slot} | oldId={liveLink}",
                    $"clear_corrupted_link_{def.Slot}",
                    10f);

                shipZdo.RemoveZDOID(def.LinkKey);
                return CreateStorageAuthority(def, anchor, stableShipId, out storageNView);
            }

            ShipHiddenContainerSystem.LogError(
                "Resolve",
                $"Linked storage is missing and stable recovery failed. Refusing to create a new empty storage | slot={def.Slot} | oldId={liveLink}",
                $"missing_link_refuse_create_{def.Slot}",
                10f);

            storageNView = null;
            return null;
        }

        // No link at all, which is the first open of this slot, so a new storage is created.
        return CreateStorageAuthority(def, anchor, stableShipId, out storageNView);
    }

    /// <summary>
    /// Checks a candidate storage ZDO before using it: it must be a hidden-container prefab, and
    /// any back-link already on it must name this ship's stable id and this slot. An empty stable
    /// id or a slot of -1 on the storage is accepted and then overwritten by EnsureStorageBackLink.
    /// The instance is taken from the scene or built from the ZDO, and both links are refreshed on
    /// success.
    /// </summary>
    private Container ResolveExistingStorage(
        ShipHiddenContainerSystem.StorageDef def,
        ZDOID storageId,
        Transform anchor,
        string stableShipId,
        out ZNetView storageNView)
    {
        storageNView = null;

        ZDO storageZdo = ZDOMan.instance.GetZDO(storageId);

        if (storageZdo == null)
        {
            ShipHiddenContainerSystem.LogError(
                "Resolve",
                $"Storage ZDO not found | slot={def.Slot} | id={storageId}",
                $"zdo_missing_{def.Slot}",
                3f);
            return null;
        }

        if (!IsHiddenContainerZDO(storageZdo))
        {
            ShipHiddenContainerSystem.LogError(
                "Resolve",
                $"Linked ZDO is not a hidden container | slot={def.Slot} | id={storageId}",
                $"wrong_prefab_{def.Slot}",
                3f);
            return null;
        }

        string parentStableId = storageZdo.GetString(ParentShipStableIdKey, "");
        int linkedSlot = storageZdo.GetInt(ContainerSlotKey, -1);

        // Example: a storage stamped with another ship's stable id is rejected, while a storage
        // with no stable id yet passes this check.
        if (!string.IsNullOrEmpty(parentStableId) && parentStableId != stableShipId)
        {
            ShipHiddenContainerSystem.LogError(
                "Resolve",
                $"Linked storage stable id mismatch | slot={def.Slot} | id={storageId} | expected={stableShipId} | actual={parentStableId}",
                $"stable_mismatch_{def.Slot}",
                3f);
            return null;
        }

        // Example: a storage stamped with slot 2 is rejected for slot 1, while a slot of -1 means
        // unstamped and passes.
        if (linkedSlot != -1 && linkedSlot != def.Slot)
        {
            ShipHiddenContainerSystem.LogError(
                "Resolve",
                $"Linked storage slot mismatch | expected={def.Slot} | actual={linkedSlot} | id={storageId}",
                $"slot_mismatch_{def.Slot}",
                3f);
            return null;
        }

        GameObject storageObject = ZNetScene.instance.FindInstance(storageId);

        if (storageObject == null)
        {
            ShipHiddenContainerSystem.LogVerbose(
                "Resolve",
                $"Storage instance not found, instantiating existing ZDO | slot={def.Slot} | id={storageId}",
                $"instance_missing_{def.Slot}",
                3f);

            // True lets this owner-side path take ownership of the ZDO and write the anchor
            // position into it.
            storageObject = InstantiateExistingStorage(def, storageZdo, anchor, true);
        }

        if (storageObject == null)
        {
            ShipHiddenContainerSystem.LogError(
                "Resolve",
                $"Failed to instantiate existing storage | slot={def.Slot} | id={storageId}",
                $"instantiate_existing_failed_{def.Slot}",
                3f);
            return null;
        }

        storageNView = storageObject.GetComponent<ZNetView>();
        if (storageNView == null || !storageNView.IsValid())
        {
            ShipHiddenContainerSystem.LogError(
                "Resolve",
                $"Storage ZNetView invalid | slot={def.Slot} | id={storageId}",
                $"storage_nview_invalid_{def.Slot}",
                3f);
            return null;
        }

        Container container = storageObject.GetComponent<Container>();
        if (container == null)
        {
            ShipHiddenContainerSystem.LogError(
                "Resolve",
                $"Container component missing on storage | slot={def.Slot} | prefab={def.HiddenPrefabName}",
                $"container_missing_{def.Slot}",
                3f);
            return null;
        }

        // Links are rewritten on every successful resolve, so a storage that was missing its
        // back-link gets it here.
        LinkShipToStorage(def, storageNView);
        EnsureStorageBackLink(def, storageNView, stableShipId);

        return container;
    }

    private Container ResolveStorageByStableLink(
        ShipHiddenContainerSystem.StorageDef def,
        string stableShipId,
        Transform anchor,
        out ZNetView storageNView)
    {
        storageNView = null;

        // An empty stable id means there was no ship ZDO to read or create one on, so there is
        // nothing to match.
        if (string.IsNullOrEmpty(stableShipId))
            return null;

        // Full scan of every ZDO held by ZDOMan, so its cost grows with the number of ZDOs.
        ZDO storageZdo = FindStorageZDOByStableLink(stableShipId, def.Slot);
        if (storageZdo == null)
            return null;

        // Goes through ResolveExistingStorage, so the found ZDO gets the same prefab, stable-id
        // and slot checks and the same instance handling.
        return ResolveExistingStorage(def, storageZdo.m_uid, anchor, stableShipId, out storageNView);
    }

    /// <summary>
    /// Builds a local GameObject for a ZDO that already exists. The ZDO is handed to ZNetView
    /// through m_useInitZDO and m_initZDO, so the new instance binds to it instead of creating a
    /// new ZDO. The prefab named by the ZDO's own hash is used first, and the def's hidden prefab
    /// is the fallback.
    /// </summary>
    private GameObject InstantiateExistingStorage(
        ShipHiddenContainerSystem.StorageDef def,
        ZDO storageZdo,
        Transform anchor,
        bool writeZdoPosition)
    {
        string prefabName = GetPrefabName(storageZdo);

        GameObject prefab = null;
        if (!string.IsNullOrEmpty(prefabName))
            prefab = ZNetScene.instance.GetPrefab(prefabName);

        if (prefab == null)
            prefab = ZNetScene.instance.GetPrefab(def.HiddenPrefabName);

        if (prefab == null)
        {
            ShipHiddenContainerSystem.LogError(
                "Resolve",
                $"Hidden storage prefab not registered | slot={def.Slot} | prefab={def.HiddenPrefabName}",
                $"prefab_missing_{def.Slot}",
                3f);
            return null;
        }

        Vector3 anchorPosition = GetAnchorPosition(anchor);
        Quaternion rotation = Quaternion.identity;

        try
        {
            // Only the owner-side callers pass true. They take ownership and move the ZDO before
            // instantiating, while the client path leaves the synced ZDO untouched.
            if (writeZdoPosition)
            {
                EnsureZdoOwner(storageZdo);
                storageZdo.SetPosition(anchorPosition);
            }

            ZNetView.m_useInitZDO = true;
            ZNetView.m_initZDO = storageZdo;

            GameObject instance = UnityEngine.Object.Instantiate(prefab, anchorPosition, rotation);

            // A ZNetView that binds the init ZDO clears m_initZDO. A value still left here means
            // nothing took it, so it is cleared to keep it away from the next instantiation.
            if (ZNetView.m_initZDO != null)
            {
                ShipHiddenContainerSystem.LogError(
                    "Resolve",
                    $"Existing ZDO was not consumed by instantiated prefab | slot={def.Slot} | prefab={prefab.name}",
                    $"init_zdo_not_used_{def.Slot}",
                    3f);
                ZNetView.m_initZDO = null;
            }

            return instance;
        }
        catch (Exception ex)
        {
            ShipHiddenContainerSystem.LogError(
                "Resolve",
                $"Exception while instantiating existing storage | slot={def.Slot} | {ex}",
                $"instantiate_exception_{def.Slot}",
                3f);
            return null;
        }
        finally
        {
            // Reset in finally, so later instantiations create their own ZDOs even after an
            // exception.
            ZNetView.m_useInitZDO = false;
        }
    }

    /// <summary>
    /// Owner-only. Instantiates the hidden prefab at the anchor, which gives the object a new ZDO,
    /// checks that it has a valid ZNetView and a Container, then writes both links. A failure after
    /// instantiation removes the new object, so no unlinked storage is left behind.
    /// </summary>
    private Container CreateStorageAuthority(
        ShipHiddenContainerSystem.StorageDef def,
        Transform anchor,
        string stableShipId,
        out ZNetView storageNView)
    {
        storageNView = null;

        if (_shipNView == null || !_shipNView.IsValid() || !_shipNView.IsOwner())
        {
            ShipHiddenContainerSystem.LogError(
                "Create",
                $"CreateStorageAuthority called on non-owner | slot={def.Slot}",
                $"create_non_server_{def.Slot}",
                1f);
            return null;
        }

        GameObject prefab = ZNetScene.instance.GetPrefab(def.HiddenPrefabName);

        if (prefab == null)
        {
            ShipHiddenContainerSystem.LogError(
                "Create",
                $"Hidden storage prefab not registered | slot={def.Slot} | prefab={def.HiddenPrefabName}",
                $"prefab_missing_create_{def.Slot}",
                3f);
            return null;
        }

        Vector3 anchorPosition = GetAnchorPosition(anchor);
        Quaternion rotation = Quaternion.identity;

        GameObject instance;
        try
        {
            instance = UnityEngine.Object.Instantiate(prefab, anchorPosition, rotation);
        }
        catch (Exception ex)
        {
            ShipHiddenContainerSystem.LogError(
                "Create",
                $"Instantiate failed | slot={def.Slot} | prefab={def.HiddenPrefabName} | {ex}",
                $"instantiate_failed_{def.Slot}",
                3f);
            return null;
        }

        storageNView = instance.GetComponent<ZNetView>();
        if (storageNView == null || !storageNView.IsValid())
        {
            ShipHiddenContainerSystem.LogError(
                "Create",
                $"Created storage has invalid ZNetView | slot={def.Slot} | prefab={def.HiddenPrefabName}",
                $"created_nview_invalid_{def.Slot}",
                3f);

            // With no valid ZNetView there is no networked object to remove, so only the Unity
            // object is destroyed.
            UnityEngine.Object.Destroy(instance);
            storageNView = null;
            return null;
        }

        Container container = instance.GetComponent<Container>();
        if (container == null)
        {
            ShipHiddenContainerSystem.LogError(
                "Create",
                $"Created storage has no Container | slot={def.Slot} | prefab={def.HiddenPrefabName}",
                $"created_container_missing_{def.Slot}",
                3f);

            // With a valid view, ZNetView.Destroy is used so that the networked side is removed
            // together with the object.
            storageNView.Destroy();
            storageNView = null;
            return null;
        }

        ZDO shipZdo = GetShipZDO();
        ZDO storageZdo = storageNView.GetZDO();

        if (shipZdo == null || storageZdo == null)
        {
            ShipHiddenContainerSystem.LogError(
                "Create",
                $"ZDO link failed because ship/storage ZDO is null | slot={def.Slot}",
                $"zdo_link_null_{def.Slot}",
                3f);

            storageNView.Destroy();
            storageNView = null;
            return null;
        }

        LinkShipToStorage(def, storageNView);
        EnsureStorageBackLink(def, storageNView, stableShipId);

        ShipHiddenContainerSystem.Log(
            "Create",
            $"Authority created hidden storage | slot={def.Slot} | prefab={def.HiddenPrefabName} | storage={storageZdo.m_uid} | stableId={stableShipId}",
            $"created_{def.Slot}",
            1f);

        return container;
    }

    /// <summary>
    /// Writes the storage ZDOID under the slot's link key on the ship ZDO, taking ownership of the
    /// ship ZDO first. Does nothing when either ZDO is missing.
    /// </summary>
    private void LinkShipToStorage(
        ShipHiddenContainerSystem.StorageDef def,
        ZNetView storageNView)
    {
        ZDO shipZdo = GetShipZDO();
        ZDO storageZdo = storageNView != null && storageNView.IsValid()
            ? storageNView.GetZDO()
            : null;

        if (shipZdo != null && storageZdo != null)
        {
            EnsureZdoOwner(shipZdo);
            shipZdo.Set(def.LinkKey, storageZdo.m_uid);
        }
    }

    /// <summary>
    /// Stamps the storage ZDO with the parent ship ZDOID, the stable ship id and the slot. These
    /// values are what the stable-link scan and ResolveExistingStorage match on later.
    /// </summary>
    private void EnsureStorageBackLink(
        ShipHiddenContainerSystem.StorageDef def,
        ZNetView storageNView,
        string stableShipId)
    {
        if (_shipNView == null || !_shipNView.IsValid())
            return;

        if (storageNView == null || !storageNView.IsValid())
            return;

        ZDO shipZdo = GetShipZDO();
        ZDO storageZdo = storageNView.GetZDO();

        if (shipZdo == null || storageZdo == null)
            return;

        // A caller that passed an empty stable id gets one read or generated here, so the
        // back-link never stores an id that differs from the ship's own.
        if (string.IsNullOrEmpty(stableShipId))
            stableShipId = EnsureShipStableId(shipZdo);

        // Ownership is taken before the three writes.
        EnsureZdoOwner(storageZdo);

        storageZdo.Set(ParentShipKey, shipZdo.m_uid);
        storageZdo.Set(ParentShipStableIdKey, stableShipId);
        storageZdo.Set(ContainerSlotKey, def.Slot);
    }

    /// <summary>
    /// Overload used by Start. It reads the ship ZDO itself and ignores the result.
    /// </summary>
    private string EnsureShipStableId()
    {
        ZDO shipZdo = GetShipZDO();
        return EnsureShipStableId(shipZdo);
    }

    /// <summary>
    /// Returns the stored id, or generates one once as a 32-hex-digit GUID in format N, taking
    /// ownership of the ship ZDO to write it. Returns an empty id when there is no ship ZDO.
    /// </summary>
    private string EnsureShipStableId(ZDO shipZdo)
    {
        if (shipZdo == null)
            return "";

        string stableId = shipZdo.GetString(ShipStableIdKey, "");
        if (!string.IsNullOrEmpty(stableId))
            return stableId;

        EnsureZdoOwner(shipZdo);

        stableId = Guid.NewGuid().ToString("N");
        shipZdo.Set(ShipStableIdKey, stableId);

        ShipHiddenContainerSystem.Log(
            "Setup",
            $"Created stable ship container id | ship={shipZdo.m_uid} | stableId={stableId}",
            $"stable_id_{shipZdo.m_uid}",
            1f);

        return stableId;
    }

    /// <summary>
    /// Claims the ZDO for this session when it is not already the owner, so the Set and SetPosition
    /// calls that follow are made by the owner.
    /// </summary>
    private static void EnsureZdoOwner(ZDO zdo)
    {
        if (zdo == null)
            return;

        if (!zdo.IsOwner())
            zdo.SetOwner(ZDOMan.GetSessionID());
    }

    /// <summary>
    /// Null when the ship view is missing or invalid. Each caller in this class checks for null.
    /// </summary>
    private ZDO GetShipZDO()
    {
        if (_shipNView == null || !_shipNView.IsValid())
            return null;

        return _shipNView.GetZDO();
    }

    /// <summary>
    /// Returns the first valid hidden-container ZDO whose stored stable id and slot both match. The
    /// order follows the dictionary, so if two storages carry the same back-link, which one is
    /// found is not fixed.
    /// </summary>
    private ZDO FindStorageZDOByStableLink(string stableShipId, int slot)
    {
        foreach (ZDO zdo in EnumerateAllZDOs())
        {
            if (zdo == null || !zdo.IsValid())
                continue;

            if (!IsHiddenContainerZDO(zdo))
                continue;

            string candidateStableId = zdo.GetString(ParentShipStableIdKey, "");
            int candidateSlot = zdo.GetInt(ContainerSlotKey, -1);

            if (candidateStableId == stableShipId && candidateSlot == slot)
                return zdo;
        }

        return null;
    }

    /// <summary>
    /// The reflected read sits in a try/catch. Any failure, or a value that is not the expected
    /// dictionary type, ends the enumeration with no items.
    /// </summary>
    private IEnumerable<ZDO> EnumerateAllZDOs()
    {
        Dictionary<ZDOID, ZDO> objectsById = null;

        try
        {
            objectsById = ZDOManObjectsByIdField?.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>;
        }
        catch
        {
            objectsById = null;
        }

        if (objectsById == null)
            yield break;

        foreach (var kvp in objectsById)
        {
            if (kvp.Value != null)
                yield return kvp.Value;
        }
    }

    /// <summary>
    /// Matches on the prefab name resolved from the ZDO's prefab hash, so a ZDO whose hash has no
    /// registered prefab never counts as a hidden container.
    /// </summary>
    private bool IsHiddenContainerZDO(ZDO zdo)
    {
        return ShipHiddenContainerSystem.IsHiddenContainerPrefabName(GetPrefabName(zdo));
    }

    /// <summary>
    /// Returns an empty name when the scene is not ready or the prefab hash is unknown.
    /// </summary>
    private string GetPrefabName(ZDO zdo)
    {
        if (zdo == null || ZNetScene.instance == null)
            return "";

        GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
        return prefab != null ? prefab.name : "";
    }

    /// <summary>
    /// Keeps the opened container at its anchor every frame while the container GUI is open. A
    /// closed GUI or an invalid storage view ends following. The ZDO position is written only when
    /// this peer owns the storage ZDO, and other peers move just the local transform.
    /// </summary>
    private void UpdateActiveStorageFollow()
    {
        if (_activeContainer == null ||
            _activeStorageNView == null ||
            _activeAnchor == null)
        {
            return;
        }

        if (!_activeStorageNView.IsValid())
        {
            ClearActiveFollow("storage invalid");
            return;
        }

        InventoryGui gui = InventoryGui.instance;
        // IsContainerOpen checks whether any container is open, not this one specifically.
        if (gui == null || !gui.IsContainerOpen())
        {
            ClearActiveFollow("gui closed");
            return;
        }

        ZDO storageZdo = _activeStorageNView.GetZDO();
        bool ownerWrite = storageZdo != null && storageZdo.IsOwner();
        MoveStorageToAnchor(_activeStorageNView, _activeAnchor, false, ownerWrite);
    }

    /// <summary>
    /// Owner-only, at most once a second. For each def with a link, it compares the storage ZDO
    /// position with its anchor and snaps it only after a drift of 6 m or more, using ZDO data
    /// alone with no instance needed. Example: a ship moving 10 m/s drifts about 10 m between
    /// passes, so each pass snaps its storages to the anchor.
    /// </summary>
    private void UpdateLinkedStoragesPassiveFollow()
    {
        if (_shipNView == null || !_shipNView.IsValid() || !_shipNView.IsOwner())
            return;

        if (Time.time < _nextPassiveFollowTime)
            return;

        // The timer advances before the ship ZDO check, so a missing ZDO is also retried only once
        // a second.
        _nextPassiveFollowTime = Time.time + LinkedStoragePassiveFollowInterval;

        ZDO shipZdo = GetShipZDO();
        if (shipZdo == null)
            return;

        foreach (ShipHiddenContainerSystem.StorageDef def in _defs)
        {
            ZDOID linkId = shipZdo.GetZDOID(def.LinkKey);
            if (linkId.IsNone())
                continue;

            ZDO storageZdo = ZDOMan.instance.GetZDO(linkId);
            if (storageZdo == null || !IsHiddenContainerZDO(storageZdo))
                continue;

            Transform anchor = transform.Find(def.VisualPath);
            if (anchor == null)
                continue;

            Vector3 desired = GetAnchorPosition(anchor);
            float distance = Vector3.Distance(storageZdo.GetPosition(), desired);

            if (distance < LinkedStoragePassiveMoveThreshold)
                continue;

            // Unlike MoveStorageToAnchor, this pass takes ownership of a storage ZDO it does not
            // own before moving it.
            if (!storageZdo.IsOwner())
                storageZdo.SetOwner(ZDOMan.GetSessionID());

            storageZdo.SetPosition(desired);

            ShipHiddenContainerSystem.LogVerbose(
                "PassiveFollow",
                $"Moved linked storage | slot={def.Slot} | id={linkId} | distance={distance:0.0}m | pos={desired}",
                $"passive_follow_{def.Slot}",
                5f);
        }
    }

    /// <summary>
    /// Always moves the local transform. A ZDO write also needs allowZdoWrite, ZDO ownership, and
    /// one of: forceZdoUpdate, the 0.75 s timer expired, or a lag over 1.5 m. Example: 0.3 s after
    /// the last write, with the ZDO 2 m behind, the distance test triggers a write and the timer
    /// restarts.
    /// </summary>
    private void MoveStorageToAnchor(
        ZNetView storageNView,
        Transform anchor,
        bool forceZdoUpdate,
        bool allowZdoWrite)
    {
        if (storageNView == null || !storageNView.IsValid() || anchor == null)
            return;

        Vector3 pos = GetAnchorPosition(anchor);

        storageNView.transform.position = pos;

        if (!allowZdoWrite)
            return;

        ZDO storageZdo = storageNView.GetZDO();
        if (storageZdo == null)
            return;

        bool shouldWrite = forceZdoUpdate || Time.time >= _nextZdoPositionUpdateTime;

        if (!shouldWrite)
        {
            float distance = Vector3.Distance(storageZdo.GetPosition(), pos);
            if (distance > FollowZdoDistanceThreshold)
                shouldWrite = true;
        }

        if (!shouldWrite)
            return;

        // Non-owners never take ownership here. They keep the local transform move only.
        if (!storageZdo.IsOwner())
            return;

        storageZdo.SetPosition(pos);
        // One timer is shared by all calls, including the forced write in the request handler.
        _nextZdoPositionUpdateTime = Time.time + FollowZdoUpdateInterval;

        ShipHiddenContainerSystem.LogVerbose(
            "Follow",
            $"Updated storage position | slot={_activeSlot} | pos={pos}",
            $"follow_{_activeSlot}",
            1f);
    }

    /// <summary>
    /// Example: an anchor at (10, 2, 5) gives (10, 2.15, 5). A null anchor gives the world origin.
    /// </summary>
    private static Vector3 GetAnchorPosition(Transform anchor)
    {
        if (anchor == null)
            return Vector3.zero;

        return anchor.position + Vector3.up * SpawnOffsetY;
    }

    /// <summary>
    /// Resets all four active-follow fields and the write timer, so the next open starts clean.
    /// </summary>
    private void ClearActiveFollow(string reason)
    {
        ShipHiddenContainerSystem.LogVerbose(
            "Follow",
            $"Stopped follow | slot={_activeSlot} | reason={reason}",
            $"stop_follow_{_activeSlot}",
            1f);

        _activeContainer = null;
        _activeStorageNView = null;
        _activeAnchor = null;
        _activeSlot = -1;
        _nextZdoPositionUpdateTime = 0f;
    }

    /// <summary>
    /// Only the ship owner cleans up, so storage contents are dropped once rather than on every
    /// peer that sees the ship break.
    /// </summary>
    private void OnShipDestroyed()
    {
        if (_shipNView == null || !_shipNView.IsValid())
        {
            ShipHiddenContainerSystem.LogError(
                "Cleanup",
                "Ship destroyed but ZNetView invalid | ship=" + gameObject.name,
                gameObject.name,
                3f);
            return;
        }

        if (!_shipNView.IsOwner())
        {
            ShipHiddenContainerSystem.LogVerbose(
                "Cleanup",
                "Ship destroyed on non-owner, skipping cleanup | ship=" + gameObject.name,
                gameObject.name,
                3f);
            return;
        }

        CleanupStorages();
    }

    private void CleanupStorages()
    {
        ZDO shipZdo = GetShipZDO();
        if (shipZdo == null)
        {
            ShipHiddenContainerSystem.LogError(
                "Cleanup",
                "Ship ZDO is null during cleanup | ship=" + gameObject.name,
                gameObject.name,
                3f);
            return;
        }

        // Reads the stable id without creating one, so a ship that never got an id is cleaned up
        // through its direct links only.
        string stableShipId = shipZdo.GetString(ShipStableIdKey, "");

        foreach (ShipHiddenContainerSystem.StorageDef def in _defs)
            CleanupStorage(shipZdo, stableShipId, def);

        // Follow is cleared after cleanup so that Update stops touching storages that were just
        // destroyed.
        ClearActiveFollow("ship destroyed");

        ShipHiddenContainerSystem.Log(
            "Cleanup",
            "Storage cleanup completed | ship=" + gameObject.name,
            gameObject.name,
            1f);
    }

    /// <summary>
    /// Moves the storage's items into cargo crates at the storage position, one crate at a time
    /// until the storage is empty. If a crate has no Container, a crate takes nothing, or 64 crates
    /// have been used, the rest is dropped as loose items.
    /// </summary>
    private void DropStorageItemsToCargoCrates(
        ZDO storageZdo,
        ShipHiddenContainerSystem.StorageDef def)
    {
        if (storageZdo == null)
            return;

        GameObject prefab = ZNetScene.instance.GetPrefab(DestroyedLootPrefabName);

        if (prefab == null)
        {
            ShipHiddenContainerSystem.LogError(
                "LootDrop",
                $"Loot prefab not found | prefab={DestroyedLootPrefabName} | slot={def.Slot}",
                $"loot_prefab_missing_{def.Slot}",
                3f);
            return;
        }

        GameObject storageObject = ZNetScene.instance.FindInstance(storageZdo.m_uid);

        if (storageObject == null)
        {
            ShipHiddenContainerSystem.LogVerbose(
                "LootDrop",
                $"Storage instance not found, instantiating before loot drop | slot={def.Slot} | id={storageZdo.m_uid}",
                $"storage_instance_missing_{def.Slot}",
                3f);

            // Passing the ship transform as anchor puts a rebuilt storage at the ship root plus
            // 0.15 m, and that point then becomes the drop center.
            storageObject = InstantiateExistingStorage(def, storageZdo, transform, true);
        }

        if (storageObject == null)
        {
            ShipHiddenContainerSystem.LogError(
                "LootDrop",
                $"Storage instance could not be resolved, cannot drop contents | slot={def.Slot} | id={storageZdo.m_uid}",
                $"storage_instance_resolve_failed_{def.Slot}",
                3f);
            return;
        }

        Container storageContainer = storageObject.GetComponent<Container>();
        if (storageContainer == null)
        {
            ShipHiddenContainerSystem.LogError(
                "LootDrop",
                $"Storage Container component missing | slot={def.Slot} | id={storageZdo.m_uid}",
                $"storage_container_missing_{def.Slot}",
                3f);
            return;
        }

        Inventory storageInventory = storageContainer.GetInventory();

        if (storageInventory == null || storageInventory.NrOfItems() <= 0)
        {
            ShipHiddenContainerSystem.LogVerbose(
                "LootDrop",
                $"Storage empty, no cargo crate needed | slot={def.Slot}",
                $"storage_empty_{def.Slot}",
                3f);
            return;
        }

        // Drop crates from the storage object position, not the ship root.
        Vector3 dropCenter = storageObject.transform.position;

        int cratesSpawned = 0;

        // Example: if a crate takes 16 of 40 items, 24 remain and a second crate follows. The loop
        // ends when the count reaches 0 or the crate limit is hit.
        while (storageInventory.NrOfItems() > 0 && cratesSpawned < MaxLootCratesPerStorage)
        {
            int itemsBefore = storageInventory.NrOfItems();

            // Each crate is placed 0.5 m up plus a random offset of up to 1 m, so crates do not
            // spawn on the same point.
            Vector3 dropPosition = dropCenter +
                                   Vector3.up * 0.5f +
                                   UnityEngine.Random.insideUnitSphere * 1.0f;

            Quaternion rotation = Quaternion.Euler(0f,
                UnityEngine.Random.Range(0, 360),
                0f);

            GameObject cargoCrate = UnityEngine.Object.Instantiate(prefab, dropPosition, rotation);

            Container cargoContainer = cargoCrate.GetComponent<Container>();
            if (cargoContainer == null)
            {
                ShipHiddenContainerSystem.LogError(
                    "LootDrop",
                    "Loot prefab has no Container component | prefab=" + DestroyedLootPrefabName,
                    "loot_no_container",
                    3f);

                UnityEngine.Object.Destroy(cargoCrate);
                DropRemainingItemsLoose(storageInventory, dropCenter, def);
                return;
            }

            // MoveAll transfers ItemData references from storageInventory into the
            // crate inventory. It does NOT clone or destroy items.
            cargoContainer.GetInventory().MoveAll(storageInventory);
            cratesSpawned++;

            int itemsAfter = storageInventory.NrOfItems();

            // An item count that did not drop means the crate took nothing. Looping again would
            // only spawn more empty crates up to the limit.
            if (itemsAfter >= itemsBefore)
            {
                ShipHiddenContainerSystem.LogError(
                    "LootDrop",
                    $"Cargo crate failed to accept items, dropping remaining items loose | slot={def.Slot} | remaining={itemsAfter}",
                    $"crate_no_progress_{def.Slot}",
                    3f);

                DropRemainingItemsLoose(storageInventory, dropCenter, def);
                return;
            }
        }

        if (storageInventory.NrOfItems() > 0)
        {
            ShipHiddenContainerSystem.LogError(
                "LootDrop",
                $"Max crate safety limit reached, dropping remaining items loose | slot={def.Slot} | remaining={storageInventory.NrOfItems()}",
                $"crate_limit_{def.Slot}",
                3f);

            DropRemainingItemsLoose(storageInventory, dropCenter, def);
            return;
        }

        ShipHiddenContainerSystem.Log(
            "LootDrop",
            $"Dropped hidden storage contents into cargo crates | slot={def.Slot} | crates={cratesSpawned}",
            $"loot_dropped_{def.Slot}",
            1f);
    }

    /// <summary>
    /// Spawns each remaining item as a world drop within 0.5 m of a point 0.5 m above the center,
    /// then empties the hidden inventory.
    /// </summary>
    private void DropRemainingItemsLoose(
        Inventory storageInventory,
        Vector3 dropCenter,
        ShipHiddenContainerSystem.StorageDef def)
    {
        if (storageInventory == null)
            return;

        // Capture ItemData references BEFORE RemoveAll().
        List<ItemDrop.ItemData> remainingItems =
            new List<ItemDrop.ItemData>(storageInventory.GetAllItems());

        foreach (ItemDrop.ItemData item in remainingItems)
        {
            if (item == null)
                continue;

            Vector3 dropPosition = dropCenter +
                                   Vector3.up * 0.5f +
                                   UnityEngine.Random.insideUnitSphere * 0.5f;

            Quaternion rotation = Quaternion.Euler(0f,
                UnityEngine.Random.Range(0, 360),
                0f);

            ItemDrop.DropItem(item, 0, dropPosition, rotation);
        }

        // RemoveAll only removes the item references from the hidden inventory.
        // The actual ItemData objects were dropped above.
        storageInventory.RemoveAll();

        ShipHiddenContainerSystem.Log(
            "LootDrop",
            $"Dropped remaining hidden storage items loose | slot={def.Slot} | count={remainingItems.Count}",
            $"loose_drop_{def.Slot}",
            1f);
    }

    /// <summary>
    /// Collects the linked ZDOID and the stable-id match into a set, so a storage found both ways
    /// is handled once, and a storage whose direct link was lost is still cleaned up. Each found
    /// ZDO is claimed, emptied into crates and destroyed. The ship's link key is removed on every
    /// path.
    /// </summary>
    private void CleanupStorage(
        ZDO shipZdo,
        string stableShipId,
        ShipHiddenContainerSystem.StorageDef def)
    {
        HashSet<ZDOID> idsToDestroy = new HashSet<ZDOID>();

        ZDOID linkId = shipZdo.GetZDOID(def.LinkKey);
        if (!linkId.IsNone())
            idsToDestroy.Add(linkId);

        if (!string.IsNullOrEmpty(stableShipId))
        {
            ZDO fallback = FindStorageZDOByStableLink(stableShipId, def.Slot);
            if (fallback != null)
                idsToDestroy.Add(fallback.m_uid);
        }

        if (idsToDestroy.Count == 0)
        {
            ShipHiddenContainerSystem.LogVerbose(
                "Cleanup",
                $"No storage link | slot={def.Slot}",
                $"cleanup_no_link_{def.Slot}",
                3f);

            shipZdo.RemoveZDOID(def.LinkKey);
            return;
        }

        foreach (ZDOID id in idsToDestroy)
        {
            ZDO storageZdo = ZDOMan.instance.GetZDO(id);

            if (storageZdo == null)
            {
                ShipHiddenContainerSystem.LogError(
                    "Cleanup",
                    $"Linked storage ZDO missing | slot={def.Slot} | id={id}",
                    $"cleanup_missing_zdo_{def.Slot}",
                    3f);
                continue;
            }

            // Ownership is taken before the storage's contents are dropped and its ZDO destroyed.
            EnsureZdoOwner(storageZdo);

            // Items are dropped before DestroyZDO, because afterwards the storage's data is gone.
            DropStorageItemsToCargoCrates(storageZdo, def);

            ZDOMan.instance.DestroyZDO(storageZdo);

            ShipHiddenContainerSystem.Log(
                "Cleanup",
                $"Destroyed linked storage | slot={def.Slot} | id={id}",
                $"cleanup_destroyed_{def.Slot}_{id}",
                1f);
        }

        shipZdo.RemoveZDOID(def.LinkKey);
    }

    /// <summary>
    /// Used only in log messages.
    /// </summary>
    private static bool IsServer()
    {
        return ZNet.instance != null && ZNet.instance.IsServer();
    }

    /// <summary>
    /// Owner id for log messages only. Any failure or missing ZDO reads as 0.
    /// </summary>
    private long GetShipOwnerSafe()
    {
        try
        {
            ZDO shipZdo = GetShipZDO();
            return shipZdo != null ? shipZdo.GetOwner() : 0L;
        }
        catch
        {
            return 0L;
        }
    }
}
