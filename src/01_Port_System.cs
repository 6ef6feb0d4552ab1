/*
 * Keeps one chosen ship marked on the local minimap with a pin that follows it, and clears
 * oversized legacy map data from owned ships of one prefab as their network views wake.
 * StartTracking stamps a persistent id and an active flag on the ship's ZDO and saves the choice
 * in the local player's custom data. Repeated Update calls then restore that choice after a
 * reload, move the pin from the loaded ship when it is present, and otherwise ask the server by
 * routed RPC for the ship's ZDO position. Clearing the ZDO flag on any peer ends tracking here on
 * the next resolve or server reply. ShaderLogFilter wraps the BepInEx console and disk listeners
 * so that two specific Unity shader warnings are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq; 
using System.Globalization;
using UnityEngine;
using HarmonyLib;
using BepInEx.Logging;

namespace Artisan_Mastery
{
    /// <summary>
    /// All state is static, so at most one ship is tracked at a time; starting a new track first
    /// tears down the old one.
    /// </summary>
    public static class NavigationMarkTracker
    {


        /// <summary>
        /// These two keys live on the ship's ZDO, so every peer and the server that load that ZDO
        /// read the same id and active flag.
        /// </summary>
        public const string ZdoKeyNavigationMarkShipId = "navigation_mark_ship_id";
        public const string ZdoKeyNavigationMarkActive = "navigation_mark_active";

        /// <summary>
        /// Both the client scan of loaded ships and the server ZDO scan consider only objects of
        /// this prefab.
        /// </summary>
        private const string ParentPrefabName = "ShipGalleon_DO";
        private const string DefaultPinSpriteName = "PinNavigationMark_DO";

        /// <summary>
        /// These defaults apply when tracking is restored from custom data, because the intervals a
        /// caller passed to StartTracking are not persisted.
        /// </summary>
        private const float DefaultLocalPinUpdateInterval = 1.0f;
        private const float DefaultRemoteRequestInterval = 5.0f;
        private const float DefaultMinLocalPinMoveDistance = 2.0f;
        /// <summary>
        /// Update looks for the tracked ship among loaded objects at most once per this many
        /// seconds.
        /// </summary>
        private const float ResolveLoadedShipInterval = 2.0f;
        /// <summary>
        /// After a full server scan for an id, that id is not scanned again for this many seconds
        /// unless its cached ZDOID still resolves.
        /// </summary>
        private const float ServerShipScanCooldown = 10.0f;

        /// <summary>
        /// Both handlers are registered on every peer; the request goes to the server and the
        /// response goes back only to the requesting peer.
        /// </summary>
        private const string RpcRequestShipState = "RPC_ArtisanMastery_NavigationMark_RequestShipState";
        private const string RpcResponseShipState = "RPC_ArtisanMastery_NavigationMark_ResponseShipState";

        /// <summary>
        /// These keys live in the local player's m_customData as strings, a separate store from the
        /// ZDO keys even where the text matches; the active value is "1" while a track is saved.
        /// </summary>
        private const string CustomDataActive = "navigation_mark_active";
        private const string CustomDataShipId = "navigation_mark_ship_id";
        private const string CustomDataLastX = "navigation_mark_last_x";
        private const string CustomDataLastY = "navigation_mark_last_y";
        private const string CustomDataLastZ = "navigation_mark_last_z";
        private const string CustomDataPinSprite = "navigation_mark_pin_sprite";

        /// <summary>
        /// Set only while the tracked ship is loaded near this client; when they are null the pin
        /// is fed from server replies instead.
        /// </summary>
        private static Ship _trackedShip;
        private static ZNetView _trackedNView;

        /// <summary>
        /// The pin is created with m_save off, so it is rebuilt from custom data rather than from
        /// saved map pins.
        /// </summary>
        private static Minimap.PinData _pin;

        /// <summary>
        /// These deadlines are compared against Time.time; zero means the step runs on the next
        /// Update.
        /// </summary>
        private static float _nextLocalUpdateTime;
        private static float _nextRemoteRequestTime;
        private static float _nextResolveTime;

        /// <summary>
        /// Last position given to the pin, used both for the minimum-move check and to recreate the
        /// pin where it was.
        /// </summary>
        private static Vector3 _lastPinPosition;

        private static bool _trackingActive;

        private static NavigationMarkRuntime _runtime;
        /// <summary>
        /// Registration is tied to the ZRoutedRpc instance it was made on, so a new instance after
        /// reconnecting triggers registration again.
        /// </summary>
        private static bool _rpcsRegistered;
        private static ZRoutedRpc _registeredRpcInstance;
        private static string _trackedShipId = "";
        private static string _pinSpriteName = "PinNavigationMark_DO";

        private static float _localPinUpdateInterval = 1.0f;
        private static float _remoteRequestInterval = 5.0f;
        private static float _minLocalPinMoveDistance = 2.0f;

        /// <summary>
        /// Server-side cache from ship id to ZDOID, checked before any full scan and dropped when
        /// the ZDO no longer carries that id.
        /// </summary>
        private static readonly Dictionary<string, ZDOID> ServerShipIdToZdoIdCache =
            new Dictionary<string, ZDOID>(StringComparer.Ordinal);

        private static readonly Dictionary<string, float> ServerShipIdScanCooldowns =
            new Dictionary<string, float>(StringComparer.Ordinal);

        /// <summary>
        /// Reused for every server scan and cleared first, so results from one scan never leak into
        /// the next.
        /// </summary>
        private static readonly List<ZDO> ServerScanBuffer = new List<ZDO>(64);

        /// <summary>
        /// Field accessor for Minimap's private m_pinUpdateRequired, which is set after a pin
        /// changes so the minimap redraws its pins.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, bool> MinimapPinUpdateRequired =
            AccessTools.FieldRefAccess<Minimap, bool>("m_pinUpdateRequired");

        private static class DevLog
        {
            public const bool Enabled = false;
        }

        /// <summary>
        /// Reads only; returns an empty string when the ZDO has no id, unlike EnsureShipId, which
        /// creates one.
        /// </summary>
        public static string GetShipId(ZDO zdo)
        {
            return GetString(zdo, ZdoKeyNavigationMarkShipId, "");
        }

        /// <summary>
        /// Ends tracking only on an exact ordinal match with the tracked id; an empty id on either
        /// side never matches.
        /// </summary>
        public static void StopTrackingIfShipId(string shipId, bool clearPersistence)
        {
            if (string.IsNullOrEmpty(shipId)) return;
            if (string.IsNullOrEmpty(_trackedShipId)) return;
            if (!string.Equals(shipId, _trackedShipId, StringComparison.Ordinal)) return;

            StopTracking(clearPersistence);
        }

        public static void DevLogMessage(string category, string msg)
        {
            Log(category, msg);
        }

        private static void Log(string category, string msg)
        {
        }

        /// <summary>
        /// Creates a single scene-persistent GameObject holding NavigationMarkRuntime; later calls
        /// do nothing once it exists.
        /// </summary>
        public static void EnsureRuntime()
        {
            if (_runtime != null) return; 

            GameObject go = new GameObject("Artisan_Mastery_NavigationMarkRuntime");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _runtime = go.AddComponent<NavigationMarkRuntime>();
        }

        /// <summary>
        /// Returns the stored id, or writes a new 32-hex-digit GUID ("N" format) to the ZDO and
        /// returns that. Because the check methods call this too, merely inspecting a ship can
        /// stamp an id onto its ZDO.
        /// </summary>
        public static string EnsureShipId(ZDO zdo)
        {
            if (zdo == null) return "";

            string existing = GetString(zdo, ZdoKeyNavigationMarkShipId, "");
            if (!string.IsNullOrEmpty(existing))
                return existing;

            string created = Guid.NewGuid().ToString("N");
            zdo.Set(ZdoKeyNavigationMarkShipId, created);

            Log("ShipId", "Created shipId=" + created + " zdo=" + zdo.m_uid);
            return created;
        }

        /// <summary>
        /// Compares the ZDO's id, created if absent, with the tracked id; false whenever nothing is
        /// tracked or the view has no ZDO.
        /// </summary>
        public static bool IsTrackingThisShip(ZNetView nview)
        {
            if (nview == null || !nview.IsValid()) return false;
            if (string.IsNullOrEmpty(_trackedShipId)) return false;

            ZDO zdo = GetZdoSafe(nview);
            if (zdo == null) return false;

            string shipId = EnsureShipId(zdo);
            return string.Equals(shipId, _trackedShipId, StringComparison.Ordinal);
        }

        /// <summary>
        /// StopTracking(true) runs before validation, so a call with an invalid ship still clears
        /// any previous track and its saved data. Clamping keeps the timers sane: an interval of
        /// 0.05 becomes 0.1, a request interval of 0.5 becomes 1, and a negative distance becomes
        /// 0, which turns the move threshold off.
        /// </summary>
        public static void StartTracking(Ship ship, ZNetView nview, string pinSpriteName,
            float localPinUpdateInterval, float remoteRequestInterval, float minLocalPinMoveDistance)
        {
            StopTracking(true);

            if (ship == null || nview == null || !nview.IsValid())
                return;

            ZDO zdo = GetZdoSafe(nview);
            if (zdo == null)
                return;

            string shipId = EnsureShipId(zdo);
            if (string.IsNullOrEmpty(shipId))
                return;

            // The flag written here is what the resolve scan and the server reply check; clearing
            // it on any peer ends tracking on this client.
            zdo.Set(ZdoKeyNavigationMarkActive, true);

            EnsureRuntime();

            _trackingActive = true;
            _trackedShip = ship;
            _trackedNView = nview;
            _trackedShipId = shipId;

            _pinSpriteName = string.IsNullOrEmpty(pinSpriteName) ? DefaultPinSpriteName : pinSpriteName;
            _localPinUpdateInterval = Mathf.Max(0.1f, localPinUpdateInterval);
            _remoteRequestInterval = Mathf.Max(1.0f, remoteRequestInterval);
            _minLocalPinMoveDistance = Mathf.Max(0f, minLocalPinMoveDistance);

            Vector3 shipPos = ship.transform.position;

            CreatePin(shipPos);
            SavePersistentTracking(_trackedShipId, shipPos, _pinSpriteName);

            _lastPinPosition = shipPos;
            // Resolve and request deadlines start at zero so the first Update checks at once,
            // while the local move waits one full interval after the pin was just placed.
            _nextLocalUpdateTime = Time.time + _localPinUpdateInterval;
            _nextRemoteRequestTime = 0f;
            _nextResolveTime = 0f;

            Log("Lifecycle", "StartTracking shipId=" + _trackedShipId + " pos=" + FormatPos(shipPos));
        }

        public static void StopTrackingIfThisShip(ZNetView nview, bool clearPersistence)
        {
            if (nview == null || !nview.IsValid())
                return;

            if (!IsTrackingThisShip(nview))
                return;

            StopTracking(clearPersistence);
        }

        /// <summary>
        /// The ZDO active flag is left as it is. With clearPersistence false the custom data
        /// survives, so TryRestoreFromPlayerCustomData can bring the track back later.
        /// </summary>
        public static void StopTracking(bool clearPersistence)
        {
            RemovePin();

            _trackingActive = false;
            _trackedShip = null;
            _trackedNView = null;
            _trackedShipId = "";
            _pinSpriteName = DefaultPinSpriteName;
            _nextLocalUpdateTime = 0f;
            _nextRemoteRequestTime = 0f;
            _nextResolveTime = 0f;
            _lastPinPosition = Vector3.zero;

            if (clearPersistence)
            {
                ClearPersistentTracking();
            }

            Log("Lifecycle", "StopTracking clearPersistence=" + clearPersistence);
        }

        /// <summary>
        /// Steps run in a fixed order: register RPCs, drop the pin if the player or network is
        /// gone, restore a saved track, make sure the pin exists, periodically resolve a loaded
        /// ship, then move the pin locally or ask the server.
        /// </summary>
        public static void Update()
        {
            TryRegisterRpcs();

            // Persistence is kept here, so returning to the world restores the same track from
            // custom data.
            if (Player.m_localPlayer == null || ZNet.instance == null || ZNetScene.instance == null)
            {
                if (_trackingActive || _pin != null)
                {
                    StopTracking(false);
                }
                return;
            }

            if (!_trackingActive)
            {
                TryRestoreFromPlayerCustomData();
            }

            if (!_trackingActive)
                return;

            EnsurePinExists();

            // The pin stays null while the minimap or the sprite is missing; the rest of the
            // update waits until CreatePin succeeds on a later call.
            if (_pin == null)
                return;

            if (Time.time >= _nextResolveTime)
            {
                _nextResolveTime = Time.time + ResolveLoadedShipInterval;
                TryResolveLoadedShip();
            }

            // A loaded ship is the preferred source; remote requests go out only while the ship is
            // not present locally.
            if (HasLiveTrackedShip())
            {
                UpdatePinFromLocalShip();
                return;
            }

            RequestRemoteShipStateIfNeeded();
        }

        /// <summary>
        /// Requires a live component, an active GameObject and a ZDO whose id still equals the
        /// tracked id.
        /// </summary>
        private static bool HasLiveTrackedShip()
        {
            if (_trackedShip == null)
                return false;

            if (_trackedNView == null || !_trackedNView.IsValid())
                return false;

            if (!_trackedShip.gameObject.activeInHierarchy)
                return false;

            ZDO zdo = GetZdoSafe(_trackedNView);
            if (zdo == null)
                return false;

            string shipId = EnsureShipId(zdo);
            return !string.IsNullOrEmpty(_trackedShipId) &&
                   string.Equals(shipId, _trackedShipId, StringComparison.Ordinal);
        }

        /// <summary>
        /// The timer advances even when the move is skipped. With a 1 s interval and a 2 m
        /// threshold, a ship that has moved 1.5 m since the last pin is ignored and checked again a
        /// second later; at 2.5 m the pin moves and its position is saved.
        /// </summary>
        private static void UpdatePinFromLocalShip()
        {
            if (Time.time < _nextLocalUpdateTime)
                return;

            _nextLocalUpdateTime = Time.time + _localPinUpdateInterval;

            if (_trackedShip == null)
                return;

            Vector3 position = _trackedShip.transform.position;

            if (_minLocalPinMoveDistance > 0f &&
                Vector3.Distance(_lastPinPosition, position) < _minLocalPinMoveDistance)
            {
                return;
            }

            SetPinPosition(position, true);
        }

        /// <summary>
        /// Linear search over every Ship in the scene that stops at the first one of the right
        /// prefab whose id matches; if that ship's flag is off, tracking ends and the saved data is
        /// cleared.
        /// </summary>
        private static void TryResolveLoadedShip()
        {
            if (string.IsNullOrEmpty(_trackedShipId))
                return;

            // A live ship's flag is read again too, so a mark that another player cleared ends
            // tracking while the ship stays loaded.
            if (HasLiveTrackedShip())
            {
                if (!GetZdoSafe(_trackedNView).GetBool(ZdoKeyNavigationMarkActive, false))
                    StopTracking(true);
                return;
            }

            // This scene-wide search runs no more often than ResolveLoadedShipInterval because
            // Update gates the call.
            Ship[] ships = UnityEngine.Object.FindObjectsOfType<Ship>();
            if (ships == null || ships.Length == 0)
                return;

            for (int i = 0; i < ships.Length; i++)
            {
                Ship ship = ships[i];
                if (!ship)
                    continue;

                // Compares the prefab part of the object name so that instantiated copies still
                // match.
                if (!string.Equals(Utils.GetPrefabName(ship.gameObject.name), ParentPrefabName, StringComparison.Ordinal))
                    continue;

                ZNetView nview = ship.GetComponent<ZNetView>();
                if (!nview || !nview.IsValid())
                    continue;

                ZDO zdo = GetZdoSafe(nview);
                if (zdo == null)
                    continue;

                string shipId = EnsureShipId(zdo);
                if (!string.Equals(shipId, _trackedShipId, StringComparison.Ordinal))
                    continue;

                bool markActive = zdo.GetBool(ZdoKeyNavigationMarkActive, false);
                if (!markActive)
                {
                    Log("Resolve", "Loaded tracked ship has navigation_mark_active=false, clearing tracking");
                    StopTracking(true);
                    return;
                }

                _trackedShip = ship;
                _trackedNView = nview;

                // Jumps the pin to the ship straight away instead of waiting for the next local
                // update interval.
                SetPinPosition(ship.transform.position, true);

                Log("Resolve", "Resolved loaded ship shipId=" + _trackedShipId);
                return;
            }
        }

        /// <summary>
        /// Runs on every Update and is cheap once registered; a thrown exception leaves
        /// _rpcsRegistered unchanged, so registration is tried again on the next call.
        /// </summary>
        private static void TryRegisterRpcs()
        {
            if (ZRoutedRpc.instance == null)
                return;

            if (_rpcsRegistered && _registeredRpcInstance == ZRoutedRpc.instance)
                return;

            try
            {
                ZRoutedRpc.instance.Register<string>(RpcRequestShipState, RPC_RequestShipState);
                ZRoutedRpc.instance.Register<string, bool, bool, Vector3>(RpcResponseShipState, RPC_ResponseShipState);

                _registeredRpcInstance = ZRoutedRpc.instance;
                _rpcsRegistered = true;

                Log("Rpc", "Routed RPCs registered");
            }
            catch (Exception ex)
            {
                Log("Rpc", "Routed RPC register failed/skipped: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// The deadline is advanced before the remaining checks, so a skipped or failed request
        /// still waits a full interval before the next try.
        /// </summary>
        private static void RequestRemoteShipStateIfNeeded()
        {

            if (!_trackingActive)
                return;

            if (Time.time < _nextRemoteRequestTime)
                return;

            _nextRemoteRequestTime = Time.time + _remoteRequestInterval;

            if (!_trackingActive)
                return;

            if (string.IsNullOrEmpty(_trackedShipId))
                return;

            if (ZRoutedRpc.instance == null)
                return;

            try
            {
                // Sent without a target peer, which ZRoutedRpc addresses to the server; the
                // handler returns at once on any peer that is not the server.
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcRequestShipState, _trackedShipId);
                Log("Rpc", "Request ship state shipId=" + _trackedShipId);
            }
            catch (Exception ex)
            {
                Log("Rpc", "Request failed: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Server side: looks up the ZDO by ship id and replies to the sender alone. When the ship
        /// is not found the reply carries found false and a zero position, and a null id is sent
        /// back as an empty string.
        /// </summary>
        private static void RPC_RequestShipState(long senderPeerId, string shipId)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            bool found = false;
            bool markActive = false;
            Vector3 position = Vector3.zero;

            if (!string.IsNullOrEmpty(shipId))
            {
                if (TryFindServerShipZdo(shipId, out ZDO zdo))
                {
                    found = true;
                    markActive = zdo.GetBool(ZdoKeyNavigationMarkActive, false);
                    position = zdo.GetPosition();
                }
            }

            try
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    senderPeerId,
                    RpcResponseShipState,
                    shipId ?? "",
                    found,
                    markActive,
                    position);

                Log("Rpc", "Response sent to=" + senderPeerId +
                    " found=" + found +
                    " markActive=" + markActive +
                    " pos=" + FormatPos(position) +
                    " shipId=" + shipId);
            }
            catch (Exception ex)
            {
                Log("Rpc", "Response failed: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// A reply for another id, such as a late answer after switching ships, is ignored. A
        /// not-found reply keeps the last pin, an inactive mark clears the track, and otherwise the
        /// pin moves with no minimum-distance check and its position is saved.
        /// </summary>
        private static void RPC_ResponseShipState(long senderPeerId, string shipId, bool found, bool markActive, Vector3 position)
        {
            if (!_trackingActive)
                return;

            if (string.IsNullOrEmpty(_trackedShipId))
                return;

            if (!string.Equals(shipId, _trackedShipId, StringComparison.Ordinal))
                return;

            if (!found)
            {
                Log("Rpc", "Response found=false, keeping last known pin");
                return;
            }

            if (!markActive)
            {
                Log("Rpc", "Response markActive=false, clearing tracking");
                StopTracking(true);
                return;
            }

            SetPinPosition(position, true);

            Log("Rpc", "Response applied pos=" + FormatPos(position) + " shipId=" + shipId);
        }

        /// <summary>
        /// Checks the cache first and confirms that the cached ZDO still holds this id. On a miss
        /// it applies the per-id cooldown and then scans every ZDO of the prefab. For example, an
        /// id missed at t=100 returns false with no scan at t=105 and is scanned again at t=110.
        /// </summary>
        private static bool TryFindServerShipZdo(string shipId, out ZDO zdo)
        {
            zdo = null;

            if (string.IsNullOrEmpty(shipId))
                return false;

            if (ZDOMan.instance == null)
                return false;

            if (ServerShipIdToZdoIdCache.TryGetValue(shipId, out ZDOID cachedZdoId))
            {
                ZDO cached = ZDOMan.instance.GetZDO(cachedZdoId);
                if (cached != null && string.Equals(GetString(cached, ZdoKeyNavigationMarkShipId, ""), shipId, StringComparison.Ordinal))
                {
                    zdo = cached;
                    return true;
                }

                ServerShipIdToZdoIdCache.Remove(shipId);
            }

            if (ServerShipIdScanCooldowns.TryGetValue(shipId, out float cooldownUntil))
            {
                if (Time.time < cooldownUntil)
                    return false;
            }

            // The cooldown is set before scanning, so successful scans also start it; later
            // lookups for a found id normally hit the cache instead.
            ServerShipIdScanCooldowns[shipId] = Time.time + ServerShipScanCooldown;

            ServerScanBuffer.Clear();

            int nextIndex = 0;
            bool done = false;
            // The iterative call returns true once every matching ZDO has been gathered, and
            // looping here finishes the whole scan within one call.
            while (!done)
            {
                done = ZDOMan.instance.GetAllZDOsWithPrefabIterative(ParentPrefabName, ServerScanBuffer, ref nextIndex);
            }

            for (int i = 0; i < ServerScanBuffer.Count; i++)
            {
                ZDO candidate = ServerScanBuffer[i];
                if (candidate == null || !candidate.IsValid())
                    continue;

                string candidateShipId = GetString(candidate, ZdoKeyNavigationMarkShipId, "");
                if (!string.Equals(candidateShipId, shipId, StringComparison.Ordinal))
                    continue;

                ServerShipIdToZdoIdCache[shipId] = candidate.m_uid;
                zdo = candidate;

                Log("ServerScan", "Resolved shipId=" + shipId + " zdo=" + candidate.m_uid);
                return true;
            }

            Log("ServerScan", "ShipId not found: " + shipId);
            return false;
        }

        /// <summary>
        /// Rebuilds the pin at the last known position, for example after the minimap instance was
        /// unavailable when tracking began.
        /// </summary>
        private static void EnsurePinExists()
        {
            if (_pin != null)
                return;

            CreatePin(_lastPinPosition);
        }

        /// <summary>
        /// Without a minimap or a resolvable sprite no pin is made and _pin stays null, so Update
        /// retries on later calls. The pin has no name and no pin type, is not saved with the map,
        /// and is drawn double size.
        /// </summary>
        private static void CreatePin(Vector3 position)
        {
            if (Minimap.instance == null)
                return;

            Sprite sprite = GetPinSprite(_pinSpriteName);
            if (sprite == null)
                return;

            _pin = Minimap.instance.AddPin(position, Minimap.PinType.None, "", false, false, 0L, default(Splatform.PlatformUserID));
            if (_pin == null)
                return;

            _pin.m_icon = sprite;
            _pin.m_save = false;
            _pin.m_animate = false;
            _pin.m_doubleSize = true;
            _pin.m_pos = position;
            _lastPinPosition = position;

            MarkMinimapPinsDirty();

            Log("Pin", "Create pin pos=" + FormatPos(position));
        }

        /// <summary>
        /// _pin is cleared even when there is no minimap to remove it from, so a later CreatePin
        /// starts fresh.
        /// </summary>
        private static void RemovePin()
        {
            if (_pin != null && Minimap.instance != null)
            {
                Minimap.instance.RemovePin(_pin);
            }

            _pin = null;
        }

        /// <summary>
        /// Creates the pin when needed, so remote replies can place it before any local pin exists.
        /// Saving the position only takes effect while a saved track exists.
        /// </summary>
        private static void SetPinPosition(Vector3 position, bool savePersistentPosition)
        {
            if (_pin == null)
            {
                CreatePin(position);
            }

            if (_pin == null)
                return;

            _pin.m_pos = position;
            _lastPinPosition = position;

            if (savePersistentPosition)
            {
                SavePersistentLastPosition(position);
            }

            MarkMinimapPinsDirty();
        }

        /// <summary>
        /// Any exception from the field accessor is swallowed, so a failed redraw request never
        /// interrupts pin movement.
        /// </summary>
        private static void MarkMinimapPinsDirty()
        {
            try
            {
                if (Minimap.instance != null)
                {
                    MinimapPinUpdateRequired(Minimap.instance) = true;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks in NavigationMarkPatch.PinSprites first and then in the plugin's map; a null
        /// result blocks pin creation entirely.
        /// </summary>
        private static Sprite GetPinSprite(string spriteName)
        {
            if (string.IsNullOrEmpty(spriteName))
                return null;


    if (NavigationMarkPatch.PinSprites != null &&
        NavigationMarkPatch.PinSprites.TryGetValue(spriteName, out Sprite spriteFromMap) &&
        spriteFromMap != null)
    {
        return spriteFromMap;
    }

            if (Artisan_MasteryPlugin.PinSprites != null)
            {
                if (Artisan_MasteryPlugin.PinSprites.TryGetValue(spriteName, out Sprite sprite) && sprite != null)
                    return sprite;
            }

            return null;
        }

        /// <summary>
        /// Restores only when the active value is exactly "1" and a non-empty id is stored. Each
        /// missing or unparsable coordinate becomes 0, so a saved x and z with no y gives (x, 0,
        /// z). Zeroed deadlines let the same Update go on to resolve a loaded ship and request
        /// server state at once.
        /// </summary>
        private static void TryRestoreFromPlayerCustomData()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            if (player.m_customData == null)
                return;

            if (!player.m_customData.TryGetValue(CustomDataActive, out string activeValue))
                return;

            if (activeValue != "1")
                return;

            if (!player.m_customData.TryGetValue(CustomDataShipId, out string shipId))
                return;

            if (string.IsNullOrEmpty(shipId))
                return;

            Vector3 lastPosition = Vector3.zero;

            if (!TryReadFloat(player.m_customData, CustomDataLastX, out lastPosition.x))
                lastPosition.x = 0f;
            if (!TryReadFloat(player.m_customData, CustomDataLastY, out lastPosition.y))
                lastPosition.y = 0f;
            if (!TryReadFloat(player.m_customData, CustomDataLastZ, out lastPosition.z))
                lastPosition.z = 0f;

            if (player.m_customData.TryGetValue(CustomDataPinSprite, out string savedSprite) &&
                !string.IsNullOrEmpty(savedSprite))
            {
                _pinSpriteName = savedSprite;
            }
            else
            {
                _pinSpriteName = DefaultPinSpriteName;
            }

            // Ship references are cleared because only the id is known; TryResolveLoadedShip fills
            // them in when the ship is loaded.
            _trackedShipId = shipId;
            _trackingActive = true;

            _pin = null;
            _trackedShip = null;
            _trackedNView = null;

            _localPinUpdateInterval = DefaultLocalPinUpdateInterval;
            _remoteRequestInterval = DefaultRemoteRequestInterval;
            _minLocalPinMoveDistance = DefaultMinLocalPinMoveDistance;

            _lastPinPosition = lastPosition;
            _nextLocalUpdateTime = 0f;
            _nextRemoteRequestTime = 0f;
            _nextResolveTime = 0f;

            EnsureRuntime();
            CreatePin(lastPosition);

            Log("Persistence", "Restored tracking shipId=" + _trackedShipId + " pos=" + FormatPos(lastPosition));
        }

        /// <summary>
        /// Writes the full track, and the sprite name falls back to the default so a later restore
        /// always finds a usable name.
        /// </summary>
        private static void SavePersistentTracking(string shipId, Vector3 position, string pinSpriteName)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.m_customData == null)
                return;

            player.m_customData[CustomDataActive] = "1";
            player.m_customData[CustomDataShipId] = shipId;
            player.m_customData[CustomDataPinSprite] = string.IsNullOrEmpty(pinSpriteName) ? DefaultPinSpriteName : pinSpriteName;

            WritePosition(player.m_customData, position);

            Log("Persistence", "Saved tracking shipId=" + shipId + " pos=" + FormatPos(position));
        }

        /// <summary>
        /// Writes only while the active key exists, so positions from late updates or replies are
        /// not written back after ClearPersistentTracking.
        /// </summary>
        private static void SavePersistentLastPosition(Vector3 position)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.m_customData == null)
                return;

            if (!player.m_customData.ContainsKey(CustomDataActive))
                return;

            WritePosition(player.m_customData, position);
        }

        private static void ClearPersistentTracking()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.m_customData == null)
                return;

            player.m_customData.Remove(CustomDataActive);
            player.m_customData.Remove(CustomDataShipId);
            player.m_customData.Remove(CustomDataLastX);
            player.m_customData.Remove(CustomDataLastY);
            player.m_customData.Remove(CustomDataLastZ);
            player.m_customData.Remove(CustomDataPinSprite);

            player.m_customData.Remove("navigation_mark_user_id");
            player.m_customData.Remove("navigation_mark_id");

            Log("Persistence", "Cleared tracking custom data");
        }

        /// <summary>
        /// Invariant culture keeps the decimal point fixed, so 12.5 is stored as "12.5" and
        /// TryReadFloat parses it the same way under any locale.
        /// </summary>
        private static void WritePosition(Dictionary<string, string> data, Vector3 position)
        {
            data[CustomDataLastX] = position.x.ToString(CultureInfo.InvariantCulture);
            data[CustomDataLastY] = position.y.ToString(CultureInfo.InvariantCulture);
            data[CustomDataLastZ] = position.z.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reports false and leaves value at 0 when the dictionary or key is missing or the text
        /// does not parse.
        /// </summary>
        private static bool TryReadFloat(Dictionary<string, string> data, string key, out float value)
        {
            value = 0f;

            if (data == null)
                return false;

            if (!data.TryGetValue(key, out string raw))
                return false;

            return float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Returns null instead of throwing when the view is invalid or GetZDO fails.
        /// </summary>
        private static ZDO GetZdoSafe(ZNetView nview)
        {
            if (nview == null || !nview.IsValid())
                return null;

            try
            {
                return nview.GetZDO();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries the default-value GetString overload and then the out-parameter overload; if both
        /// throw, the default is returned.
        /// </summary>
        private static string GetString(ZDO zdo, string key, string defaultValue)
        {
            if (zdo == null)
                return defaultValue;

            try
            {
                return zdo.GetString(key, defaultValue);
            }
            catch
            {
                try
                {
                    return zdo.GetString(key, out string value) ? value : defaultValue;
                }
                catch
                {
                    return defaultValue;
                }
            }
        }

        /// <summary>
        /// One decimal per axis, so (12.345, 0, -7.06) prints as "(12.3,0.0,-7.1)".
        /// </summary>
        private static string FormatPos(Vector3 pos)
        {
            return "(" + pos.x.ToString("0.0", CultureInfo.InvariantCulture) + "," +
                pos.y.ToString("0.0", CultureInfo.InvariantCulture) + "," +
                pos.z.ToString("0.0", CultureInfo.InvariantCulture) + ")";
        }
    }

    /// <summary>
    /// Postfix on ZNetView.Awake that, on the owning peer only, replaces the s_data byte array of
    /// ships of one prefab with an empty array once it reaches MinLegacyMapDataBytes. A 300-byte
    /// array is kept; a 4096-byte one is emptied and logged.
    /// </summary>
    [HarmonyPatch]
    public static class ShipDataCleanup
    {
        private const bool Enabled = true;

        private const string TargetShipPrefab = "ShipGalleon_DO";

        /// <summary>
        /// Arrays shorter than this are left untouched; only data at or above this size is treated
        /// as the legacy blob.
        /// </summary>
        private const int MinLegacyMapDataBytes = 512;
        private const bool DebugLogs = true;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNetView), "Awake")]
        private static void ZNetView_Awake_Postfix(ZNetView __instance)
        {
            if (__instance == null || !__instance.IsValid())
                return;

            GameObject go = __instance.gameObject;
            if (go == null)
                return;

            string prefabName = NormalizePrefabName(go.name);
            if (prefabName != TargetShipPrefab)
                return;

            ZDO zdo = __instance.GetZDO();
            if (zdo == null)
                return;

            // Never force-claim ownership.
            if (!__instance.IsOwner())
                return;

            byte[] mapData = zdo.GetByteArray(ZDOVars.s_data, null);
            if (mapData == null || mapData.Length == 0)
                return;

            if (mapData.Length < MinLegacyMapDataBytes)
                return;

            // This only clears the extra legacy ship s_data blob.
            zdo.Set(ZDOVars.s_data, Array.Empty<byte>());

            Debug.Log(
                $"[ShipDataCleanup] Cleared legacy map s_data from {TargetShipPrefab}. " +
                $"Old size: {mapData.Length} bytes. " +
                $"ZDO: {zdo.m_uid}");
        }

        /// <summary>
        /// Cuts at the first "(Clone)" and trims, so "ShipGalleon_DO(Clone)" becomes
        /// "ShipGalleon_DO"; null or empty input gives an empty string.
        /// </summary>
        private static string NormalizePrefabName(string objectName)
        {
            if (string.IsNullOrEmpty(objectName))
                return string.Empty;

            const string clone = "(Clone)";
            int index = objectName.IndexOf(clone, StringComparison.Ordinal);
            if (index >= 0)
            {
                objectName = objectName.Substring(0, index);
            }

            return objectName.Trim();
        }
    }

    /// <summary>
    /// Replaces the BepInEx console and disk listeners with wrappers that drop Unity-sourced
    /// messages about missing binary shader data for two named shaders.
    /// </summary>
    internal static class ShaderLogFilter
    {
        private static bool _installed;

        private const string UnitySourceName = "Unity Log";
        private const string ShaderNeedle = "Failed to find expected binary shader data in '";
        private const string ShadowBlobShader = "Custom/ShadowBlob";
        private const string WaterMaskShader = "Custom/WaterMask";

        /// <summary>
        /// _installed is set before any work, so a failed install is not retried. The listener list
        /// is copied first because the loop removes from and adds to the live collection; wrappers
        /// land at the end of it.
        /// </summary>
        public static void Install()
        {
            if (_installed) return;
            _installed = true;

            try
            {
                var listeners = new List<ILogListener>(BepInEx.Logging.Logger.Listeners);
                for (int i = 0; i < listeners.Count; i++)
                {
                    var l = listeners[i];
                    if (l == null) continue;

                    // Wrap only console/disk listeners.
                    var typeName = l.GetType().FullName ?? string.Empty;

                    bool isConsole = typeName.Equals("BepInEx.Logging.ConsoleLogListener", StringComparison.Ordinal);
                    bool isDisk = typeName.Equals("BepInEx.Logging.DiskLogListener", StringComparison.Ordinal);

                    if (!isConsole && !isDisk) continue;

                    BepInEx.Logging.Logger.Listeners.Remove(l);
                    BepInEx.Logging.Logger.Listeners.Add(new FilteringLogListener(l, ShouldBlock));
                }
            }
            catch
            {
                // Never crash the plugin because log filtering had an issue.
            }
        }

        /// <summary>
        /// Blocks only messages from the Unity log source that contain both the shader-data text
        /// and one of the two shader names. Message text comes from Data, falling back to the whole
        /// event's string form.
        /// </summary>
        private static bool ShouldBlock(LogEventArgs e)
        {
            if (e == null) return false;

            var src = e.Source;
            if (src == null) return false;

            if (!string.Equals(src.SourceName, UnitySourceName, StringComparison.Ordinal))
                return false;

            string msg = null;
            var data = e.Data;
            if (data != null) msg = data.ToString();

            if (string.IsNullOrEmpty(msg))
                msg = e.ToString();

            if (string.IsNullOrEmpty(msg))
                return false;

            if (msg.IndexOf(ShaderNeedle, StringComparison.Ordinal) < 0)
                return false;

            if (msg.IndexOf(ShadowBlobShader, StringComparison.Ordinal) >= 0) return true;
            if (msg.IndexOf(WaterMaskShader, StringComparison.Ordinal) >= 0) return true;

            return false;
        }

        /// <summary>
        /// Forwards each event to the wrapped listener unless the filter returns true; disposing
        /// the wrapper disposes the wrapped listener.
        /// </summary>
        private sealed class FilteringLogListener : ILogListener, IDisposable
        {
            private readonly ILogListener _inner;
            private readonly Func<LogEventArgs, bool> _filter;

            public FilteringLogListener(ILogListener inner, Func<LogEventArgs, bool> filter)
            {
                _inner = inner;
                _filter = filter;
            }

            public void LogEvent(object sender, LogEventArgs eventArgs)
            {
                if (_filter != null && _filter(eventArgs))
                    return;

                _inner.LogEvent(sender, eventArgs);
            }

            public void Dispose()
            {
                ((IDisposable)_inner).Dispose();
            }
        }
    }
}
