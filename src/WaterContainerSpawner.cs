/*
 * Spawns floating shipwreck pieces and crates on the server near player or peer positions, and
 * later removes them once they are emptied, destroyed or left unseen too long. Each
 * ZoneSystem.Update postfix tick refreshes the definitions from config, stamps last-seen times,
 * destroys loaded objects whose scheduled purge is due, and advances an empty-container watcher
 * and a TTL purge that both walk world ZDOs across several ticks; only then does it count down
 * per-definition timers and try to spawn. Spawned objects carry persistent ZDO keys (killed flag,
 * spawn time, last-seen time, destroy-at time) that every cleanup path reads and writes, and a
 * cached per-prefab world count that spawning checks against MaxInWorld and that kill marking
 * lowers. Harmony patches on ZNetView, Container, Destructible and InventoryGui attach map pins
 * and a registry component to loaded instances, pick one container variant, replace loot tables
 * and mark emptied or destroyed containers as killed.
 */
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Artisan_Mastery
{
    // =========================
    // Server-side WaterContainer spawner (shipwreck series)
    // defs + world counts + scheduled purge
    // =========================
    [HarmonyPatch]
    public static class WaterContainerSpawner
    {
        // -------------------------
        // Definitions
        // -------------------------
        private class WaterContainerDef
        {
            /// <summary>
            /// Prefab name, matched case-insensitively through DefByPrefab against
            /// Utils.GetPrefabName of each awakening object, and also the key into WorldCounts,
            /// AppliedPrefabTuning and the config lookups.
            /// </summary>
            public string Prefab;
            /// <summary>
            /// Seconds between spawn checks for this definition; RefreshDefsFromConfig clamps a
            /// configured value to at least 1, and the timer code applies the same floor again.
            /// </summary>
            public float CheckInterval;
            /// <summary>
            /// Probability from 0 to 1 that a spawn call proceeds; TrySpawnAtPosition rolls
            /// Random.value once per call and fails when the roll is above this value, so 1 always
            /// passes and 0 passes only on a roll of exactly 0.
            /// </summary>
            public float SpawnChance;
            /// <summary>
            /// Cap on non-killed instances of this prefab as counted in WorldCounts; a spawn call
            /// is refused once the cached count reaches it, and config can lower it no further than
            /// 1.
            /// </summary>
            public int MaxInWorld;
            /// <summary>
            /// Ring around an origin: GetCandidatePoint takes a random direction and a distance
            /// drawn uniformly between MinDistance and MaxDistance, so with 40 and 120 a candidate
            /// lands 40 to 120 m away horizontally.
            /// </summary>
            public float MinDistance;
            public float MaxDistance;
            /// <summary>
            /// Depth is the water surface height minus the ground height under the candidate; a
            /// value equal to either bound passes, since only depth below the minimum or above the
            /// maximum is rejected.
            /// </summary>
            public float MinWaterDepth;      // min depth below water surface at spawn XZ
            public float MaxWaterDepth;      // max depth below water surface
            /// <summary>
            /// When positive, IsFarEnoughFromShore samples eight points at this horizontal radius
            /// around the ground point and each of them must be under water; zero skips the ring
            /// entirely.
            /// </summary>
            public float MinDistanceToShore; // keep away from land (0=disable)
            /// <summary>
            /// Candidate points tried per TrySpawnAtPosition call; RefreshDefsFromConfig does not
            /// touch this field, and a value of zero or less still gives one attempt.
            /// </summary>
            public int MaxSpawnAttempts;

            // Seconds between marking killed and purge
            public float DestroyDelay;

            // Pin settings (shared sprite: PinShipwreckShip_DO/ PinShipwreckCrate_DO)
            public string PinSprite;
            /// <summary>
            /// Label shown beside the map pin; a null value becomes an empty string when
            /// AttachPinComponent copies it onto the pin component.
            /// </summary>
            public string PinText;
            /// <summary>
            /// Copied to the pin component and from there onto Minimap.PinData.m_animate and
            /// m_doubleSize when the pin is created.
            /// </summary>
            public bool PinAnimate;
            public bool PinDoubleSize;
        }

        /// <summary>
        /// Seconds left until each definition's next spawn check, indexed in parallel with Defs;
        /// null until the first tick that has origins, and rebuilt whenever its length no longer
        /// matches Defs.
        /// </summary>
        private static float[] WorldChecks;
        /// <summary>
        /// Time.time of the last timer step; zero means the next tick with origins only arms timers
        /// and loads counts instead of spawning.
        /// </summary>
        private static float LastWorldUpdate;
        /// <summary>
        /// Example: with interval 20 and a 65 second gap, a timer at 3 drops to -62, two catch-up
        /// checks raise it to -22, and it is then clamped to 1 instead of firing further checks.
        /// </summary>
        private const int MaxCatchupChecksPerTick_PerDef = 2; // prevent post-purge burst loops

        // -------------------------
        // Persistent ZDO keys
        // -------------------------
        private const string ZdoKey_Killed = "HH_Shipwreck_Killed";
        /// <summary>
        /// Keys stored on each object's ZDO; they persist with the world, which is why
        /// ResetRuntimeState_Server leaves them alone. SpawnTime and LastSeenTime hold whole
        /// seconds from GetNowSeconds and feed the TTL purge.
        /// </summary>
        private const string ZdoKey_SpawnTime = "HH_Shipwreck_SpawnTime";
        /// <summary>
        /// Rewritten on each seen-update pass while any origin is within
        /// Shipwreck_SeenRadius_Meters of the loaded object; the TTL purge needs this value to be
        /// at least the grace period old.
        /// </summary>
        private const string ZdoKey_LastSeenTime = "HH_Shipwreck_LastSeenTime";
        /// <summary>
        /// Second at or after which a killed object may be removed; every reader treats zero or
        /// less as due at once.
        /// </summary>
        private const string ZdoKey_DestroyAt = "HH_Shipwreck_DestroyAt";

        // -------------------------
        // TTL / seen / purge timing
        // -------------------------
        private const float Shipwreck_SeenRadius_Meters = 120f;
        /// <summary>
        /// UpdateLastSeenForLoadedShipwrecks does its work at most once per this many seconds of
        /// Time.time.
        /// </summary>
        private const float Shipwreck_SeenUpdateInterval_Seconds = 12f;
        /// <summary>
        /// TTL rule: an unkilled object is removed once it is at least 15 minutes old (900 s) and
        /// no origin has come within range for at least 2 minutes (120 s).
        /// </summary>
        private const float Shipwreck_TTL_Minutes = 15f;
        private const float Shipwreck_Grace_Minutes = 2f;
        /// <summary>
        /// Gap between the starts of TTL purge passes; a pass already in progress keeps advancing
        /// every tick. Also caps the first-timer jitter in EnsureWorldChecksInitialized.
        /// </summary>
        private const float Shipwreck_TtlScanInterval_Seconds = 30f;
        /// <summary>
        /// Next Time.time at which the seen update and a purge pass may start; the reset zeroes
        /// both so they run on the first tick.
        /// </summary>
        private static float NextSeenUpdateTime;
        private static float NextTtlScanTime;
        /// <summary>
        /// Loaded killed objects are checked for a due DestroyAt every 3 seconds.
        /// </summary>
        private const float Shipwreck_DestroyScanInterval_Seconds = 3f;
        private static float NextDestroyScanTime;
        /// <summary>
        /// Purge pass state carried between ticks: PurgeInProgress keeps the pass alive,
        /// PurgePrefabIndex picks the Defs entry being collected, and PurgeSectorIndex is the
        /// resume cursor passed by ref to the iterative ZDO collector.
        /// </summary>
        private static bool PurgeInProgress;
        private static int PurgePrefabIndex;
        private static int PurgeSectorIndex;
        /// <summary>
        /// Spawn timers that run out within this many seconds of ServerWorldEnterTime are rearmed
        /// with a full interval instead of spawning.
        /// </summary>
        private const float ServerStartupGrace_Seconds = 10f;
        private static bool ServerGraceLogged;
        /// <summary>
        /// TrySpawnWithFallbackOrigins tries at most three distinct origins per call, drawing
        /// random indices up to 16 times per origin before scanning the list in order.
        /// </summary>
        private const int OriginMaxAttempts = 3;
        private const int OriginPickGuard = 16;
        private const int OriginWaterProbeAttempts = 4;
        /// <summary>
        /// World counts are rebuilt from all ZDOs at the first timer step and then every 120
        /// seconds; in between they change only by the increment on spawn and the decrement on kill
        /// marking.
        /// </summary>
        private const float WorldCountRescanInterval_Seconds = 120f;
        private static float NextWorldCountRescanTime;
        private static bool WorldCountCacheInitialized;
        /// <summary>
        /// Call counter for SweepRegistryInvalidEntriesIfNeeded, which sweeps only on every tenth
        /// call.
        /// </summary>
        private static int LoadedRegistryInvalidSweeps;
        private static float _dedNextHeartbeatTime;
        private static float _dedNextNoWaterLogTime;
        private const float DedNoWaterLogInterval_Seconds = 15f;
        /// <summary>
        /// Ground lookups on a dedicated server that used, and that failed, the world generator
        /// height; reset with the rest of the runtime state.
        /// </summary>
        private static int _dedWorldGenUses;
        private static int _dedWorldGenFails;
        private static float _dedNextWorldGenSummaryTime;
        private const float DedWorldGenSummaryInterval_Seconds = 60f;
        /// <summary>
        /// Reused scratch list of registry keys to remove, needed because LoadedShipwrecks cannot
        /// be changed while it is being enumerated.
        /// </summary>
        private static List<ZDOID> _registrySweepKeys;

        /// <summary>
        /// Built-in definitions for three ship pieces and three crate sizes. RefreshDefsFromConfig
        /// overwrites their interval, chance, cap, distance, depth and shore fields from config on
        /// every tick, while DestroyDelay, MaxSpawnAttempts and the pin settings stay as written
        /// here. Array order fixes the order in which the purge and watcher passes walk prefabs.
        /// </summary>
        private static readonly WaterContainerDef[] Defs = new WaterContainerDef[]
        {
            // Shipwreck pieces (map pins)
            new WaterContainerDef
            {
                // Ship pieces spawn farther out (40 to 120 m), must keep 2 m from shore and linger
                // 60 s after being emptied; the crates below use 20 to 60 m, skip the shore ring
                // and are removed as soon as they are emptied.
                Prefab = "ShipwreckFloatingShipFull_DO",
                CheckInterval = 20f,
                SpawnChance = 1f,
                MaxInWorld = 2,
                MinDistance = 40f,
                MaxDistance = 120f,
                MinWaterDepth = 0.6f,
                MaxWaterDepth = 50f,
                MinDistanceToShore = 2f,
                MaxSpawnAttempts = 10,

                // bit longer so players can nab them
                DestroyDelay = 60f,

                PinSprite = "PinShipwreckShip_DO",
                PinText = "Shipwrecked Ship",
                PinAnimate = false,
                PinDoubleSize = true
            },
            new WaterContainerDef
            {
                Prefab = "ShipwreckFloatingShipFront_DO",
                CheckInterval = 20f,
                SpawnChance = 1f,
                MaxInWorld = 2,
                MinDistance = 40f,
                MaxDistance = 120f,
                MinWaterDepth = 0.6f,
                MaxWaterDepth = 50f,
                MinDistanceToShore = 2f,
                MaxSpawnAttempts = 10,

                DestroyDelay = 60f,

                PinSprite = "PinShipwreckShip_DO",
                PinText = "Shipwrecked Ship",
                PinAnimate = false,
                PinDoubleSize = true
            },
            new WaterContainerDef
            {
                Prefab = "ShipwreckFloatingShipBack_DO",
                CheckInterval = 20f,
                SpawnChance = 1f,
                MaxInWorld = 2,
                MinDistance = 40f,
                MaxDistance = 120f,
                MinWaterDepth = 0.6f,
                MaxWaterDepth = 50f,
                MinDistanceToShore = 2f,
                MaxSpawnAttempts = 10,

                DestroyDelay = 60f,

                PinSprite = "PinShipwreckShip_DO",
                PinText = "Shipwrecked Ship",
                PinAnimate = false,
                PinDoubleSize = true
            },

            // Crates (map pins too)
            new WaterContainerDef
            {
                Prefab = "ShipwreckFloatingCrateLarge_DO",
                CheckInterval = 20f,
                SpawnChance = 1f,
                MaxInWorld = 2,
                MinDistance = 20f,
                MaxDistance = 60f,
                MinWaterDepth = 0.6f,
                MaxWaterDepth = 50f,
                MinDistanceToShore = 0f,
                MaxSpawnAttempts = 10,

                // crates: immediate purge once emptied
                DestroyDelay = 0f,

                PinSprite = "PinShipwreckCrate_DO",
                PinText = "Jetsam Crate",
                PinAnimate = false,
                PinDoubleSize = true
            },
            new WaterContainerDef
            {
                Prefab = "ShipwreckFloatingCrateMedium_DO",
                CheckInterval = 20f,
                SpawnChance = 1f,
                MaxInWorld = 2,
                MinDistance = 20f,
                MaxDistance = 60f,
                MinWaterDepth = 0.6f,
                MaxWaterDepth = 50f,
                MinDistanceToShore = 0f,
                MaxSpawnAttempts = 10,

                DestroyDelay = 0f,

                PinSprite = "PinShipwreckCrate_DO",
                PinText = "Jetsam Crate",
                PinAnimate = false,
                PinDoubleSize = true
            },
            new WaterContainerDef
            {
                Prefab = "ShipwreckFloatingCrateSmall_DO",
                CheckInterval = 20f,
                SpawnChance = 1f,
                MaxInWorld = 2,
                MinDistance = 20f,
                MaxDistance = 60f,
                MinWaterDepth = 0.6f,
                MaxWaterDepth = 50f,
                MinDistanceToShore = 0f,
                MaxSpawnAttempts = 10,

                DestroyDelay = 0f,

                PinSprite = "PinShipwreckCrate_DO",
                PinText = "Jetsam Crate",
                PinAnimate = false,
                PinDoubleSize = true
            }
        };

        // -------------------------
        // logging
        // -------------------------
        private static void Log(string msg)
        {
            // Returns at once, as do the other log helpers below, so calls to them write nothing.
            return;
        }


        private static void LogTimers(string msg)
        {
            return;
        }


        private static void LogSpawn(string msg)
        {
            return;
        }



        private static void LogDestroy(string msg)
        {
            return;
        }


        private static void LogReset(string msg)
        {
            return;
        }

        private static void LogPerf(string msg)
        {
            return;
        }

        private static void LogDed(string msg)
        {
            return; // silence dedicated-only diagnostics
        }

        private static void LogWatcher(string msg)
        {
            return;
        }

        private static void LogWatcherVerbose(string msg)
        {
            return;
        }


        // -------------------------
        // registry (per GameObject)
        // -------------------------
        private static void RegisterLoadedShipwreck(ZDOID uid, ZNetView nv, string prefab)
        {
            // A null view is ignored; registering the same ZDOID again replaces the stored view.
            if (nv == null) return;
            LoadedShipwrecks[uid] = nv;
        }

        private static void UnregisterLoadedShipwreck(ZDOID uid)
        {
            // Called from the registry component's OnDestroy; removing an id that is not present
            // changes nothing.
            LoadedShipwrecks.Remove(uid);
        }

        private static void EnsureRegistryComponent(GameObject go)
        {
            if (go == null) return;
            // Adds the registry component at most once per GameObject; on an active object Unity
            // runs the new component's Awake inside AddComponent, and that Awake does the
            // registration.
            if (go.GetComponent<WaterContainerRegistryComponent>() != null) return;
            go.AddComponent<WaterContainerRegistryComponent>();
        }
        
          /// <summary>
          /// Refills OriginPositions, the shared list that spawning and the seen update measure
          /// against. Player transforms are used whenever the player list is non-empty; only a null
          /// or empty list falls back to each connected peer's m_refPos read through reflection, so
          /// a list holding only null players gives no origins and no fallback.
          /// </summary>
          private static void BuildOriginPositions(List<Player> players)
    {
        OriginPositions.Clear();
        if (players != null && players.Count > 0)
        {
            for (int i = 0; i < players.Count; ++i)
            {
                Player p = players[i];
                if (p == null) continue;
                Vector3 op = p.transform.position;
                OriginPositions.Add(op);
            }
            return;
        }

        // Optional fallback: connected peers reference positions
        if (ZNet.instance == null) return;

        List<ZNetPeer> peers = null;
        // A failure in GetPeers is swallowed and leaves no origins for this tick.
        try { peers = ZNet.instance.GetPeers(); } catch { }
        if (peers == null || peers.Count == 0) return;

        for (int i = 0; i < peers.Count; ++i)
        {
            ZNetPeer peer = peers[i];
            if (peer == null) continue;

            Vector3 refPos = Vector3.zero;
            try
            {
                // The field handle is resolved once in a static initializer and may be null, in
                // which case the peer adds nothing.
                if (ZNetPeer_m_refPos_Field != null)
                {
                    object v = ZNetPeer_m_refPos_Field.GetValue(peer);
                    if (v is Vector3)
                    {
                        Vector3 tmp = (Vector3)v;
                        refPos = tmp;
                    }
                }
            }
            catch { }

            // A zero vector is treated as an unset reference position and skipped, which also
            // drops a peer standing exactly at the world origin.
            if (refPos == Vector3.zero) continue;

            OriginPositions.Add(refPos);
        }
    }

    private static void LogDedicatedStateIfNeeded(List<Player> players)
    {
        return;
    }

    private static void LogNoWaterDetailThrottled(string tag, Vector3 origin, WaterContainerDef def, Vector3 candidate,
 WaterFail wf, WaterDiag wd, float groundY, float waterY, float depth, ShoreFail sf)
    {
        return;
    }


    /// <summary>
    /// Tries to make the server own an object before it is changed or removed. Returns false
    /// off-server and true at once when the view is already owned; otherwise it claims the view
    /// and, if that fails or no valid view was passed, sets the ZDO owner to this session. True
    /// means the view or the ZDO ended up owned, so callers that need the view owned check
    /// nv.IsOwner again afterwards.
    /// </summary>
    private static bool EnsureServerOwnership(ZNetView nv, ZDO zdo, string reason)
        {
            // Only meaningful on server
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return false;

            bool ok = false;

            // Prefer ZNetView ownership (required for RPC-based removal to take effect reliably)
            try
            {
                if (nv != null && nv.IsValid())
                {
                    if (nv.IsOwner())
                    {
                        return true;
                    }

                    // Exceptions from ClaimOwnership are ignored and ownership is read again right
                    // after.
                    try { nv.ClaimOwnership(); } catch { }
                    if (nv.IsOwner()) ok = true;
                }
            }
            catch { }

            // Fallback: force ZDO ownership to server session (some paths can rely on ZDO owner state)
            try
            {
                // Reached when there is no valid view or when claiming the view did not make it
                // owned.
                if (!ok && zdo is not null)
                {
                    if (!zdo.IsOwner())
                    {
                        try { zdo.SetOwner(ZDOMan.GetSessionID()); } catch { }
                    }
                    if (zdo.IsOwner()) ok = true;
                }
            }
            catch { }

            return ok;
        }
// -------------------------
        // Reset hooks (instance reset only; do NOT clear persistent ZDO keys)
        // -------------------------
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "Awake")]
        static void ZNet_Awake_Postfix(ZNet __instance)
        {
            // Clears per-session static state when ZNet awakes on a server, so values from an
            // earlier world in the same process do not carry into the new one; persistent ZDO keys
            // stay as stored. Exceptions are swallowed so a failure here cannot interrupt ZNet
            // startup.
            try
            {
                if (ZNet.instance == null) return;
                if (!ZNet.instance.IsServer()) return;
                ResetRuntimeState_Server("ZNet.Awake");
            }
            catch { }
        }

        static void ResetRuntimeState_Server(string reason)
        {
            // A null WorldChecks and zero LastWorldUpdate make the next tick with origins rebuild
            // timers and counts and skip spawning on that tick.
            WorldChecks = null;
            LastWorldUpdate = 0f;

            // Clearing the initialized flag forces a full ZDO rescan of world counts at the next
            // timer initialization.
            WorldCounts.Clear();
            WorldCountCacheInitialized = false;
            NextWorldCountRescanTime = 0f;

            // Views registered in the previous session are dropped; objects in the new world
            // register again as their ZNetView awakes.
            LoadedShipwrecks.Clear();
            LoadedRegistryInvalidSweeps = 0;

            NextSeenUpdateTime = 0f;
            NextTtlScanTime = 0f;
            NextDestroyScanTime = 0f;

            // Abandons any watcher pass in progress and makes the next one due immediately.
            _zdoWatcherPrefabIndex = 0;
            _zdoWatcherSectorIndex = 0;
            _zdoWatcherZdos.Clear();
            _zdoWatcherInProgress = false;
            _zdoWatcherNextRunTime = 0f;

            // Items decode cache
            _itemsCache.Clear();
            _itemsCacheNextCleanupTime = 0f;
            _dedWorldGenUses = 0;
            _dedWorldGenFails = 0;
            _dedNextWorldGenSummaryTime = 0f;


            // Abandons a half-collected purge pass so its sector cursor and partial list are not
            // reused against a new world.
            PurgeInProgress = false;
            PurgePrefabIndex = 0;
            PurgeSectorIndex = 0;
            PurgeZdos.Clear();

            // Starts the spawn startup grace window from now.
            ServerWorldEnterTime = Time.time;
            ServerGraceLogged = false;

            OriginPositions.Clear();
            _dedLastPlayers = -999;
            _dedLastPeers = -999;
            _dedLastOriginPos = -999;
            _dedNextHeartbeatTime = 0f;
            _dedNextNoWaterLogTime = 0f;

            LogReset($"server RuntimeState RESET reason={reason} time={ServerWorldEnterTime:0.00} session={ZDOMan.GetSessionID()}");
        }

        // -------------------------
        // PATCH 1: World timer tick
        // -------------------------
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZoneSystem), "Update")]
        private static void ZoneSystem_Update_Postfix(ZoneSystem __instance)
        {
            // Main server tick, run after every ZoneSystem.Update. Cleanup runs before spawning so
            // killed objects and counts are settled first, and each step throttles itself on its
            // own Time.time schedule, so most ticks do little work.
            if (!WaterContainerConfig.IsEnabled())
                return;

            // Clients, and servers without the scene, ZDO manager or object database loaded yet,
            // do nothing here.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (ZNetScene.instance == null || ZDOMan.instance == null || ObjectDB.instance == null) return;

            // ServerWorldEnterTime starts at -1 and is normally set by the reset; this covers a
            // tick that arrives before any reset ran.
            if (ServerWorldEnterTime < 0f) ServerWorldEnterTime = Time.time;
            float sinceEnter = Time.time - ServerWorldEnterTime;
            bool graceActive = sinceEnter < ServerStartupGrace_Seconds;

            if (graceActive && !ServerGraceLogged)
            {
                ServerGraceLogged = true;
                LogTimers($"server StartupGrace ACTIVE seconds={ServerStartupGrace_Seconds:0.0} sinceEnter={sinceEnter:0.00}");
            }

            // DefByPrefab is filled once; RefreshDefsFromConfig then copies current config values
            // into Defs on every tick, so config changes apply without a restart.
            BuildDefCache();
            RefreshDefsFromConfig();
            // Order matters: last-seen stamps are written before the TTL purge reads them, and
            // loaded killed objects are handled by the destroy scan and watcher, since the purge
            // skips any ZDO whose instance is loaded.
            UpdateLastSeenForLoadedShipwrecks();
            ProcessScheduledDestroyForLoadedShipwrecks();
            TryRunZdoEmptyWatcher_Server();

            // Purge expired persistent shipwrecks (TTL / killed flag)
            TryPurgeExpiredOrKilledShipwreckZDOs();

            // Origins are rebuilt every tick; with none, the method returns before LastWorldUpdate
            // moves, so dt keeps growing until an origin appears and the catch-up cap then absorbs
            // the gap.
            List<Player> players = Player.GetAllPlayers();
            BuildOriginPositions(players);
            LogDedicatedStateIfNeeded(players);

            // Dedicated: whenever spots exist, spawn near those spots even if no player context is usable.
            if (OriginPositions.Count == 0) return;

            float now = Time.time;

            // First tick with origins arms the timers and loads counts, then returns without
            // spawning so the next dt is measured from here.
            if (LastWorldUpdate <= 0f)
            {
                LastWorldUpdate = now;
                EnsureWorldChecksInitialized();
                EnsureWorldCounts_Cached(initial: true); // load from ZDO once (cheap at server/world start)
                LogTimers($"server WorldTimers INIT sinceEnter={sinceEnter:0.00} note=FirstWorldTick");
                return;
            }

            // Timers move in steps of at least 5 seconds; a shorter gap returns and keeps
            // accumulating against the same LastWorldUpdate.
            float dt = now - LastWorldUpdate;
            if (dt < 5f) return;
            LastWorldUpdate = now;

            EnsureWorldChecksInitialized();
            EnsureWorldCounts_Cached(initial: false); // event-driven + interval cached rescan

            for (int i = 0; i < Defs.Length; i++)
            {
                WaterContainerDef def = Defs[i];
                if (def == null) continue;

                float before = WorldChecks[i];
                // Each timer counts down by the real elapsed time. Example: with interval 20 and
                // dt 6, a timer at 4 becomes -2, one spawn check runs and the timer becomes 18.
                WorldChecks[i] -= dt;

                if (WorldChecks[i] > 0f) continue;

                // During startup grace an expired timer is rearmed with a full interval, so the
                // first spawn for that definition comes one interval after grace would have let it
                // fire.
                if (graceActive)
                {
                    float interval = Mathf.Max(1f, def.CheckInterval);
                    WorldChecks[i] = interval;
                    LogTimers($"server WorldTimer BLOCKED_BY_GRACE prefab={def.Prefab} setNext={WorldChecks[i]:0.00}");
                    continue;
                }

                // If we overslept while grace/server hiccup, catch up a few checks (capped)
                int catchup = 0;
                float interval2 = Mathf.Max(1f, def.CheckInterval);

                // Each pass runs one spawn call and adds one interval, at most twice per
                // definition per tick; a failed spawn still uses up its interval.
                while (WorldChecks[i] <= 0f && catchup < MaxCatchupChecksPerTick_PerDef)
                {
                    TrySpawnWithFallbackOrigins(OriginPositions, def, sinceEnter, catchup);
                    WorldChecks[i] += interval2;
                    catchup++;
                }

                // Still overdue after the capped catch-up: the timer is clamped to 1 second, since
                // interval2 is at least 1, dropping the remaining backlog instead of spawning it
                // over later ticks.
                if (WorldChecks[i] <= 0f)
                {
                    // Post-purge burst safety: if multiple entries are stale (e.g. after death-world ZDO purge),
                    // cap remaining catch-up to avoid a long same-tick spawn/log burst.
                    WorldChecks[i] = Mathf.Min(1f, interval2);
                    LogTimers($"server WorldTimer STILL_OVERDUE prefab={def.Prefab} cappedNext={WorldChecks[i]:0.00} interval={interval2:0.0}");
                }
                else
                {
                    LogTimers($"server WorldTimer ADVANCED prefab={def.Prefab} nextIn={WorldChecks[i]:0.00} interval={interval2:0.0} catchupUsed={catchup}");
                }
            }
        }

        private static void EnsureWorldChecksInitialized()
        {
            // Timers are rebuilt only when missing or when Defs changed length. Each starts at its
            // interval plus a random jitter of up to a tenth of that interval, capped at 30 s, so
            // with interval 20 the first check lands between 20 and 22 seconds after creation.
            if (WorldChecks != null && WorldChecks.Length == Defs.Length) return;

            WorldChecks = new float[Defs.Length];
            for (int i = 0; i < WorldChecks.Length; i++)
            {
                WaterContainerDef def = Defs[i];
                // A null definition gets 60 seconds here; the spawn loop skips null definitions.
                float baseInt = def != null ? Mathf.Max(1f, def.CheckInterval) : 60f;

                // jitter first-tick so multiple defs don't fire together
                float jitterMax = Mathf.Min(Shipwreck_TtlScanInterval_Seconds, baseInt * 0.1f);
                WorldChecks[i] = baseInt + Random.Range(0f, jitterMax);
            }

            LogTimers($"server WorldChecks CREATED count={WorldChecks.Length}");
        }

        private static string GetPlayerUidSafe(Player p)
        {
            // Returns the player's ZDO id as text, or a short marker naming the first lookup that
            // failed, and catches any exception.
            try
            {
                if (p == null) return "null";
                ZNetView nv = p.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) return "invalid";
                ZDO z = nv.GetZDO();
                if (z == null) return "nozdo";
                return z.m_uid.ToString();
            }
            catch { }
            return "err";
        }

        private static bool IsValidOriginPlayer(Player p)
        {
            // Accepts a player only when it has a valid ZNetView that returns a ZDO.
            if (p == null) return false;

            // In our server/world enter scenario, invalid/no-ZDO players can poison origin context.
            ZNetView nv = p.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return false;

            ZDO z = nv.GetZDO();
            if (z == null) return false;

            return true;
        }

        // Valid-water probe at player origin context.
        // Returns true as soon as a valid spawn point is found.
        private static bool OriginHasNearbyWater(Player origin, WaterContainerDef def)
        {
            // Samples up to four random candidate points around the player and returns true on the
            // first that passes the full water test. After each failure the same candidate is
            // probed again with diagnostic outputs so a representative reason can be kept.
            if (origin == null || def == null) return false;

            const int attempts = 4;
            Vector3 rep = origin.transform.position;

            WaterFail repFail = WaterFail.None;
            ShoreFail repShoreFail = ShoreFail.None;
            WaterDiag repDiag = new WaterDiag { VolumesTotal=-99, VolumesActive=-99, VolumesWithCollider=-99 };
            float repGroundY = 0f, repWaterY = 0f, repDepth = 0f;

            for (int i = 0; i < attempts; i++)
            {
                // Ring point between MinDistance and MaxDistance around the player; each attempt
                // draws a new one.
                Vector3 candidate = GetCandidatePoint(origin.transform.position, def.MinDistance, def.MaxDistance);

                // Return true on ANY success.
                if (TryGetWaterSpawnPoint(candidate, def, out _)) return true;

                // Keep more relevant failure for throttled pre-spawn logging.
                TryGetWaterSpawnPoint(candidate, def, out _,
                    out WaterFail fail, out WaterDiag diag,
                    out float gy, out float wy, out float dep,
                    out ShoreFail sfail);

                // The kept reason is replaced when none is kept yet, when a raycast miss arrives
                // and the kept one is not a raycast miss, or when a water-volume failure arrives
                // and the kept one is not a volume failure.
                if (repFail == WaterFail.None ||
                    (fail == WaterFail.RaycastNoHit && repFail != WaterFail.RaycastNoHit) ||
                    ((fail == WaterFail.WaterVolumesListEmpty || fail == WaterFail.NoActiveWaterVolume) &&
                     repFail != WaterFail.WaterVolumesListEmpty && repFail != WaterFail.NoActiveWaterVolume))
                {
                    repFail = fail;
                    repShoreFail = sfail;
                    repDiag = diag;
                    repGroundY = gy;
                    repWaterY = wy;
                    repDepth = dep;
                }
            }

            return false;
        }

        private static bool OriginHasNearbyWaterPos(Vector3 origin, WaterContainerDef def)
        {
            // Position-based form used by TrySpawnWithFallbackOrigins: true as soon as one of four
            // random candidates around the origin passes TryGetWaterSpawnPoint. A true result only
            // shows that water exists near the origin; TrySpawnAtPosition then draws its own fresh
            // candidates.
            if (def == null) return false;

            const int attempts = 4;
            WaterFail repFail = WaterFail.None;
            ShoreFail repShoreFail = ShoreFail.None;
            WaterDiag repDiag = new WaterDiag { VolumesTotal=-99, VolumesActive=-99, VolumesWithCollider=-99 };
            float repGroundY = 0f, repWaterY = 0f, repDepth = 0f;
            Vector3 rep = origin;

            for (int i = 0; i < attempts; i++)
            {
                Vector3 candidate = GetCandidatePoint(origin, def.MinDistance, def.MaxDistance);
                if (TryGetWaterSpawnPoint(candidate, def, out _)) return true;

                // The second probe of the same candidate collects failure details;
                // TryGetWaterSpawnPoint draws no random numbers, so it fails the same way as the
                // first probe.
                TryGetWaterSpawnPoint(candidate, def, out _, out WaterFail fail, out WaterDiag diag, out float gy, out float wy, out float dep, out ShoreFail sfail);

                // Same replacement rule as the player-based probe, also keeping the candidate
                // position for the rejection report.
                if (repFail == WaterFail.None ||
                    (fail == WaterFail.RaycastNoHit && repFail != WaterFail.RaycastNoHit) ||
                    ((fail == WaterFail.WaterVolumesListEmpty || fail == WaterFail.NoActiveWaterVolume) &&
                     repFail != WaterFail.WaterVolumesListEmpty && repFail != WaterFail.NoActiveWaterVolume))
                {
                    repFail = fail;
                    repShoreFail = sfail;
                    repDiag = diag;
                    repGroundY = gy;
                    repWaterY = wy;
                    repDepth = dep;
                    rep = candidate;
                }
            }

            // Reports the kept sample before the origin is rejected.
            LogNoWaterDetailThrottled("DED ORIGIN_REJECT", origin, def, rep, repFail, repDiag, repGroundY, repWaterY, repDepth, repShoreFail);
            return false;
        }

        // Origin-based spawning: tries up to OriginMaxAttempts distinct origins per call.
        private static bool TrySpawnWithFallbackOrigins(List<Vector3> origins, WaterContainerDef def, float sinceEnter, int catchup)
        {
            // Picks up to three distinct, non-zero origins in turn; an origin without water nearby
            // is skipped, and the first origin where TrySpawnAtPosition succeeds ends the call
            // with true. Example: with a single origin, round one picks index 0; if that spawn
            // fails, round two finds only the used index in 16 random draws and in the ordered
            // scan, and the call returns false.
            if (origins == null || origins.Count == 0 || def == null) return false;

            int sendCount = 0;
            // Indices already tried in this call; -1 marks an empty slot and never equals a real
            // index.
            int origin1 = -1;
            int origin2 = -1;
            int origin3 = -1;

            for (int s = 0; s < OriginMaxAttempts; s++)
            {
                // unique selection
                int pickIdx = -1;
                Vector3 picked = Vector3.zero;

                int guard = 0;
                // Random draws skip used indices and zero positions; the guard stops after 16
                // draws even if none qualified.
                while (pickIdx < 0 && guard < OriginPickGuard)
                {
                    guard++;
                    int idx = Random.Range(0, origins.Count);
                    if (idx == origin1 || idx == origin2 || idx == origin3) continue;

                    Vector3 pos = origins[idx];
                    if (pos == Vector3.zero) continue;

                    pickIdx = idx;
                    picked = pos;
                }

                // Ordered scan so a usable origin is still found when the random draws kept
                // landing on used ones.
                if (pickIdx < 0)
                {
                    for (int idx = 0; idx < origins.Count; idx++)
                    {
                        if (idx == origin1 || idx == origin2 || idx == origin3) continue;

                        Vector3 pos = origins[idx];
                        if (pos == Vector3.zero) continue;

                        pickIdx = idx;
                        picked = pos;
                        break;
                    }
                }

                // Every remaining origin is used or zero, so the call ends with false even if
                // earlier origins were only rejected for lack of water.
                if (pickIdx < 0) return false;

                // Stores the pick in the slot for this round; sendCount always equals the round
                // index s here, because every round that reaches this point records exactly one
                // pick.
                if (sendCount == 0) origin1 = pickIdx;
                else if (sendCount == 1) origin2 = pickIdx;
                else if (sendCount == 2) origin3 = pickIdx;

                sendCount++;

                if (!OriginHasNearbyWaterPos(picked, def))
                {
                    LogSpawn($"server TrySpawn ORIGIN_REJECT noWater originPos=({picked.x:0.0},{picked.y:0.0},{picked.z:0.0}) prefab={def.Prefab} sinceEnter={sinceEnter:0.00} catchup={catchup} originAttempt={s + 1}/{OriginMaxAttempts}");
                    continue;
                }

                LogSpawn($"server TrySpawn CALL originPos=({picked.x:0.0},{picked.y:0.0},{picked.z:0.0}) prefab={def.Prefab} sinceEnter={sinceEnter:0.00} catchup={catchup} originAttempt={s + 1}/{OriginMaxAttempts}");

                // A failed spawn here (chance roll, world cap or every candidate rejected) moves
                // on to the next origin, so one timer expiry can roll the spawn chance up to three
                // times.
                if (TrySpawnAtPosition(picked, def))
                    return true;
            }

            return false;
        }

        // -------------------------
        // PATCH 2: Tag objects on spawn/load (for registry + pin tag application)
        // -------------------------
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNetView), "Awake")]
        private static void ZNetView_Awake_Postfix(ZNetView __instance)
        {
            // Runs after every ZNetView Awake on any peer and acts only on objects whose prefab
            // name, taken through Utils.GetPrefabName, has a definition.
            if (__instance == null) return;
            GameObject go = __instance.gameObject;
            if (go == null) return;

            // Objects can awake before the first server tick, so the definition cache is filled
            // here as well.
            BuildDefCache();
            string prefab = Utils.GetPrefabName(go.name);
            if (!DefByPrefab.TryGetValue(prefab, out WaterContainerDef def))
                return;

            // Pin attach
            AttachPinComponent(go, def);

            // Registry tag
            EnsureRegistryComponent(go);

            // Pin and registry components are attached even to killed instances; the registry is
            // what lets the scheduled destroy scan find a killed object that is kept until its
            // DestroyAt.
            ZDO zdo = null;
            try { zdo = __instance.GetZDO(); } catch { }

            if (zdo is not null)
            {
                int killed = 0;
                long destroyAt = 0L;

                try { killed = zdo.GetInt(ZdoKey_Killed, 0); } catch { }
                try { destroyAt = zdo.GetLong(ZdoKey_DestroyAt, 0L); } catch { }

                // A killed object that loads on the server is destroyed at once if its DestroyAt
                // is unset or past; otherwise it stays until
                // ProcessScheduledDestroyForLoadedShipwrecks finds it due. Killed objects skip the
                // spawn-time and variant steps below on every peer.
                if (killed == 1)
                {
                    // Killed objects are only destroyed on the server once their purge time is due.
                    if (ZNet.instance != null && ZNet.instance.IsServer())
                    {
                        long now = GetNowSeconds();
                        if (destroyAt <= 0L || now >= destroyAt)
                        {
                            DestroyKilledObjectWithFx(__instance, prefab, "ZNetView.Awake killed=1 dueNow");
                            return;
                        }
                        else
                        {
                            LogDestroy($"server KilledObject KEEP_UNTIL prefab={prefab} uid={zdo.m_uid} now={now} destroyAt={destroyAt}");
                        }
                    }
                    return;
                }

                // init spawnTime once (helps TTL/purge logic elsewhere)
                try
                {
                    // Backfills SpawnTime for objects that never had one so the TTL age has a
                    // start; an existing value is not replaced here.
                    long now = GetNowSeconds();
                    long st = zdo.GetLong(ZdoKey_SpawnTime, 0L);
                    if (st <= 0L) zdo.Set(ZdoKey_SpawnTime, now);
                }
                catch { }
            }

            // ---- Variant selection ----
            //  - Pick ONE container variant (persisted in ZDO) and disable the others.
            if (WaterContainerConfig.TryGet(prefab, out WaterContainerConfig.WaterSpawnConfig _cfg))
            {
                // Variant selection runs on every load; when the choice is persisted in the ZDO
                // the same child is selected again each time.
                TryActivateContainerVariant(go, _cfg);
                EnsureAtLeastOneContainerEnabled(go, _cfg);
            }
        }

        // -------------------------
        // Destruction
        //  - Prefer Destructible.Destroy() so FX/effects play.
        // -------------------------
        private static void DestroyKilledObjectWithFx(ZNetView nv, string prefabName, string reason)
        {
            // Removes a killed object on the server, preferring the Destructible path so
            // destruction effects play. Destructible.Destroy also triggers
            // Destructible_Destroy_Prefix, whose mark step returns early for a ZDO that is already
            // killed, so the world count is not lowered twice.
            if (nv == null || !nv.IsValid()) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            // Ensure we are the owner before trying Destructible.Destroy (prevents non-owner removal in DS)
            ZDO z = null;
            try { z = nv.GetZDO(); } catch { }

            // Ownership is requested and then checked on the view itself, because
            // EnsureServerOwnership can report success having taken only the ZDO.
            if (!nv.IsOwner()) EnsureServerOwnership(nv, z, "DestroyKilledObject(" + reason + ")");

            if (!nv.IsOwner())
            {
                LogDestroy($"server KilledObject SKIP_NOT_OWNER prefab={prefabName} reason={reason}");
                return;
            }

            GameObject go = nv.gameObject;
            if (go == null) return;

            Destructible d = null;
            try
            {
                d = go.GetComponent<Destructible>();
                // Looks on the root first, then through all children including inactive ones.
                if (d == null) d = go.GetComponentInChildren<Destructible>(true);
            }
            catch { }

            // With a Destructible the method returns right after d.Destroy; without one, the ZDO
            // is destroyed directly and ZNetScene.Destroy is also attempted on the live object.
            if (d != null)
            {
                LogDestroy($"server KilledObject DESTROY_WITH_FX prefab={prefabName} reason={reason}");
                d.Destroy(null); // triggers SetupDestructionEffects() naturally
                return;
            }

            // Fallback: if no Destructible found, delete the ZDO directly (NetScene queue will remove live instance)
            if (z is not null)
                ForceDestroyZDO_AndEnqueue(z, "KilledObjectNoDestructible(" + reason + ")");

            // Also try NetScene.Destroy as an additional belt-and-suspenders.
            try { ZNetScene.instance.Destroy(go); } catch { }

            LogDestroy($"server KilledObject FALLBACK_DESTROY prefab={prefabName} reason={reason}");
        }

        // -------------------------
        // Pin component attach
        // -------------------------
        private static void AttachPinComponent(GameObject go, WaterContainerDef def)
        {
            // Adds or reuses one pin component per object and overwrites its settings from the
            // definition on every load; a definition with no PinSprite gets no pin component at
            // all.
            if (go == null || def == null) return;
            if (string.IsNullOrEmpty(def.PinSprite)) return;

            WaterContainerPinComponent comp = go.GetComponent<WaterContainerPinComponent>();
            if (comp == null) comp = go.AddComponent<WaterContainerPinComponent>();

            comp.PinSprite = def.PinSprite;
            comp.PinText = def.PinText ?? "";
            comp.PinAnimate = def.PinAnimate;
            comp.PinDoubleSize = def.PinDoubleSize;
        }

        // -------------------------
        // Spawn logic (origin-based spawning)
        // -------------------------
        private static bool TrySpawnAtPosition(Vector3 origin, WaterContainerDef def)
        {
            // Tries to place one instance of the definition's prefab near origin. The gates run in
            // order: one chance roll, the cached world cap and the prefab lookup, each ending the
            // call with false; then up to MaxSpawnAttempts candidate points are checked for water,
            // depth, shore and overlap, and the first that passes is instantiated and stamped with
            // persistent spawn data. At most one object is created per call.
            if (def == null) return false;

            // At least one attempt; MaxSpawnAttempts 10 gives ten independent candidates.
            int attempts = Mathf.Max(1, def.MaxSpawnAttempts);

            int success = 0;
            int chanceFail = 0;
            int maxInWorldFail = 0;
            int missingPrefabFail = 0;
            int overlapFail = 0;
            int instantiateNullFail = 0;

            int raycastFail = 0;
            int worldGenNoHeight = 0;
            int wvListEmptyFail = 0;
            int wvNoActiveFail = 0;
            int belowGroundFail = 0;
            int depthShallow = 0;
            int depthDeep = 0;
            int shoreFail = 0;
            int tooCloseShore = 0;

            int wvTotalForSummary = -1;
            int wvActiveForSummary = -1;
            int wvColForSummary = -1;

            // Fails when the roll is above SpawnChance; written as a negated test, it also fails
            // when SpawnChance is NaN.
            float chanceRoll = Random.value;
            if (!(chanceRoll <= def.SpawnChance))
            {
                chanceFail++;
                LogSpawn($"server TrySpawn FAIL chance prefab={def.Prefab} rnd={chanceRoll:0.000} chance={def.SpawnChance:0.000}");
                LogSpawn($"server TrySpawn SUMMARY prefab={def.Prefab} attempts={attempts} success={success} chanceFail={chanceFail}");
                return false;
            }

            // A prefab with no entry in WorldCounts is not capped; the global rescan writes an
            // entry for every definition, but the loaded-only fallback adds entries only for
            // prefabs it finds loaded.
            if (WorldCounts.TryGetValue(def.Prefab, out int worldCount) && worldCount >= def.MaxInWorld)
            {
                maxInWorldFail++;
                LogSpawn($"server TrySpawn FAIL maxInWorld prefab={def.Prefab} count={worldCount} max={def.MaxInWorld}");
                LogSpawn($"server TrySpawn SUMMARY prefab={def.Prefab} attempts={attempts} success={success} maxInWorldFail={maxInWorldFail}");
                return false;
            }

            // This is the scene's registered prefab, shared by every instance created from it
            // later, so the container tuning applied to it next carries over to all of them.
            GameObject prefabObj = ZNetScene.instance.GetPrefab(def.Prefab);
            if (prefabObj == null)
            {
                missingPrefabFail++;
                LogSpawn($"server TrySpawn FAIL missingPrefab prefab={def.Prefab}");
                LogSpawn($"server TrySpawn SUMMARY prefab={def.Prefab} attempts={attempts} success={success} missingPrefabFail={missingPrefabFail}");
                return false;
            }

            // Apply container tuning from config onto the prefab before Instantiate
            ApplyContainerConfigToPrefab(def, prefabObj);

            
            // Summary counters (authoritative, dedicated)
            bool wvDedHeader = false;
            // Per-call flags so each failure category reports only its first sample in this call.
            bool wvDedWC = false;
            bool wvDedVolumes = false;
            bool wvDedBG = false;
            bool wvDedDepth = false;
            bool wvDedShore = false;
            // quick diag of WaterVolume list (before choosing a candidate)
            wvTotalForSummary = -1;
            wvActiveForSummary = -1;
            wvColForSummary = -1;
            // Snapshot of the water volume list for the summary: total, active, and with a
            // collider; -1 means the list is null and -2 means reading it threw.
            try
            {
                var list = WaterVolume.Instances;
                if (list == null)
                {
                    wvTotalForSummary = -1;
                    wvActiveForSummary = -1;
                    wvColForSummary = -1;
                }
                else
                {
                    wvTotalForSummary = list.Count;
                    int a = 0, c = 0;
                    for (int i = 0; i < list.Count; i++)
                    {
                        WaterVolume v = list[i];
                        if (v == null) continue;
                        if (v.isActiveAndEnabled) a++;
                        try { if (v.GetComponent<Collider>() != null) c++; } catch { }
                    }
                    wvActiveForSummary = a;
                    wvColForSummary = c;
                }
            }
            catch { wvTotalForSummary = -2; wvActiveForSummary = -2; wvColForSummary = -2; }


            for (int i = 0; i < attempts; i++)
            {
                // Each attempt draws an independent candidate; nothing learned from one failure
                // steers the next.
                Vector3 candidate = GetCandidatePoint(origin, def.MinDistance, def.MaxDistance);

                // water + shore sanity
                if (!TryGetWaterSpawnPoint(candidate, def, out Vector3 spawnPos,
                        out WaterFail fail, out WaterDiag diag,
                        out float dbgGroundY, out float dbgWaterY, out float dbgDepth,
                        out ShoreFail shoreFailInner))
                {
                    // Tallies the failure reason for the summary line.
                    if (fail == WaterFail.RaycastNoHit) raycastFail++;
                    else if (fail == WaterFail.WorldGenNoHeight) worldGenNoHeight++;
                    else if (fail == WaterFail.WaterVolumesListEmpty) wvListEmptyFail++;
                    else if (fail == WaterFail.NoActiveWaterVolume) wvNoActiveFail++;
                    else if (fail == WaterFail.WaterBelowGround) belowGroundFail++;
                    else if (fail == WaterFail.DepthTooShallow) depthShallow++;
                    else if (fail == WaterFail.DepthTooDeep) depthDeep++;
                    else if (fail == WaterFail.ShoreCheckFailed) shoreFail++;
                    else if (fail == WaterFail.TooCloseToShore) tooCloseShore++;

                    // dedicated: capture one sample per reason (throttled by per-instance dedup flags)
                    if (fail == WaterFail.RaycastNoHit)
                    {
                        if (!wvDedHeader)
                        {
                            wvDedHeader = true;
                            LogSpawn($"server TrySpawn WATER_SAMPLE RaycastNoHit prefab={def.Prefab} candidate=({candidate.x:0.0},{candidate.y:0.0},{candidate.z:0.0}) solidMask={SolidMask}");
                        }
                    }
                    else if (fail == WaterFail.WorldGenNoHeight)
                    {
                        if (!wvDedWC)
                        {
                            wvDedWC = true;
                            LogSpawn($"server TrySpawn WATER_SAMPLE WorldGenNoHeight prefab={def.Prefab} candidate=({candidate.x:0.0},{candidate.y:0.0},{candidate.z:0.0})");
                        }
                    }
                    else if ((fail == WaterFail.WaterVolumesListEmpty || fail == WaterFail.NoActiveWaterVolume))
                    {
                        if (!wvDedVolumes)
                        {
                            wvDedVolumes = true;
                            LogSpawn($"server TrySpawn WATER_SAMPLE WaterVolumes prefab={def.Prefab} volumesTotal={diag.VolumesTotal} active={diag.VolumesActive} withCollider={diag.VolumesWithCollider}");
                        }
                    }
                    else if (fail == WaterFail.WaterBelowGround)
                    {
                        if (!wvDedBG)
                        {
                            wvDedBG = true;
                            LogSpawn($"server TrySpawn WATER_SAMPLE BelowGround prefab={def.Prefab} groundY={dbgGroundY:0.00} waterY={dbgWaterY:0.00} depth={dbgDepth:0.00}");
                        }
                    }
                    else if ((fail == WaterFail.DepthTooShallow || fail == WaterFail.DepthTooDeep))
                    {
                        if (!wvDedDepth)
                        {
                            wvDedDepth = true;
                            LogSpawn($"server TrySpawn WATER_SAMPLE Depth prefab={def.Prefab} depth={dbgDepth:0.00} min={def.MinWaterDepth:0.00} max={def.MaxWaterDepth:0.00} groundY={dbgGroundY:0.00} waterY={dbgWaterY:0.00}");
                        }
                    }
                    else if ((fail == WaterFail.ShoreCheckFailed || fail == WaterFail.TooCloseToShore))
                    {
                        if (!wvDedShore)
                        {
                            wvDedShore = true;
                            LogSpawn($"server TrySpawn WATER_SAMPLE Shore prefab={def.Prefab} minDistToShore={def.MinDistanceToShore:0.00} shoreFail={shoreFailInner}");
                        }
                    }

                    LogSpawn($"server TrySpawn attempt={i + 1} FAIL waterPoint prefab={def.Prefab} fail={fail} candidate=({candidate.x:0.0},{candidate.y:0.0},{candidate.z:0.0})");
                    continue;
                }

                // overlap check relative to body
                if (IsBodyOverlapping(spawnPos))
                {
                    // A collider on a SolidMask layer inside the small capsule above the water
                    // point rejects the candidate.
                    overlapFail++;
                    LogSpawn($"server TrySpawn attempt={i + 1} FAIL overlap prefab={def.Prefab} pos=({spawnPos.x:0.0},{spawnPos.y:0.0},{spawnPos.z:0.0})");
                    continue;
                }

                // On an active prefab, Unity runs Awake during Instantiate, so
                // ZNetView_Awake_Postfix has already attached the pin and registry components,
                // backfilled SpawnTime and picked a variant by the time this returns.
                GameObject spawned = Object.Instantiate(prefabObj, spawnPos, Quaternion.identity);
                if (spawned == null)
                {
                    instantiateNullFail++;
                    LogSpawn($"server TrySpawn attempt={i + 1} FAIL instantiateNull prefab={def.Prefab}");
                    continue;
                }

                                // Container variant selection (server authoritative; persisted in ZDO)
                if (WaterContainerConfig.TryGet(def.Prefab, out WaterContainerConfig.WaterSpawnConfig _cfgSpawn))
                {
                    // Repeats the variant step; when persistence is on it reads the choice stored
                    // during Awake, so no new roll happens.
                    TryActivateContainerVariant(spawned, _cfgSpawn);
                    EnsureAtLeastOneContainerEnabled(spawned, _cfgSpawn);
                }

// Ensure registry component exists immediately (Awake may lag a frame depending on spawn path)
                EnsureRegistryComponent(spawned);

                // Init spawn-time data
                ZDO zdo = null;
                ZNetView nv = null;

                try
                {
                    nv = spawned.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid())
                        zdo = nv.GetZDO();
                }
                catch { }

                try
                {
                    if (zdo != null)
                    {
// Ownership is requested before the four key writes, and the writes are attempted whatever the
// result.
EnsureServerOwnership(nv, zdo, "SpawnInitZdo");
// Fresh spawn and seen times, a cleared killed flag and a zero DestroyAt start the TTL clock now,
// so an object no origin ever comes near is purged about 15 minutes later.
long now = GetNowSeconds();
                        zdo.Set(ZdoKey_SpawnTime, now);
                        zdo.Set(ZdoKey_LastSeenTime, now);
                        zdo.Set(ZdoKey_Killed, 0);
                        zdo.Set(ZdoKey_DestroyAt, 0L);
                    }
                }
                catch { }

                string uidStr = zdo != null ? zdo.m_uid.ToString() : "null";

                LogSpawn($"server TrySpawn SUCCESS prefab={def.Prefab} uid={uidStr} pos=({spawnPos.x:0.0},{spawnPos.y:0.0},{spawnPos.z:0.0}) attempt={i + 1}");
                success++;
                // The new object is counted at once so the cap holds between the two-minute
                // rescans; the next rescan replaces this figure with the count taken from ZDOs.
                WorldCounts[def.Prefab] = WorldCounts.TryGetValue(def.Prefab, out int wc) ? wc + 1 : 1;

LogSpawn($"server TrySpawn SUMMARY prefab={def.Prefab} volumesTotal={wvTotalForSummary} active={wvActiveForSummary} withCollider={wvColForSummary} " +
         $"attempts={attempts} success={success} " +
         $"rayNoHit={raycastFail} worldGenNoHeight={worldGenNoHeight} wvListEmpty={wvListEmptyFail} wvNoActive={wvNoActiveFail} belowGround={belowGroundFail} " +
         $"minDepth={depthShallow} maxDepth={depthDeep} shoreFail={shoreFail} tooClose={tooCloseShore} overlap={overlapFail} instNull={instantiateNullFail}");
                return true;
            }
// Reached only when every candidate failed.
LogSpawn($"server TrySpawn SUMMARY prefab={def.Prefab} volumesTotal={wvTotalForSummary} active={wvActiveForSummary} withCollider={wvColForSummary} " +
         $"attempts={attempts} success={success} " +
         $"rayNoHit={raycastFail} worldGenNoHeight={worldGenNoHeight} wvListEmpty={wvListEmptyFail} wvNoActive={wvNoActiveFail} belowGround={belowGroundFail} " +
         $"minDepth={depthShallow} maxDepth={depthDeep} shoreFail={shoreFail} tooClose={tooCloseShore} overlap={overlapFail} instNull={instantiateNullFail}");
            LogSpawn($"server TrySpawn FAIL exhaustedAttempts prefab={def.Prefab} attempts={def.MaxSpawnAttempts}");

            return false;
        }

        // -------------------------
        // Config hooks
        // -------------------------
        private static void RefreshDefsFromConfig()
        {
            // Runs every tick and overwrites the shared definitions with clamped config values for
            // prefabs that have config: interval at least 1, chance within 0..1, cap at least 1,
            // and each maximum raised to at least its minimum. Example: MinDistance -5 and
            // MaxDistance 3 become 0 and 3; MinWaterDepth 2 with MaxWaterDepth 1 become 2 and 2.
            foreach (WaterContainerDef def in Defs)
            {
                if (def == null) continue;

                if (!WaterContainerConfig.TryGet(def.Prefab, out var cfg))
                    continue;

                def.CheckInterval = Mathf.Max(1f, cfg.CheckInterval.Value);
                def.SpawnChance = Mathf.Clamp01(cfg.SpawnChance.Value);
                def.MaxInWorld = Mathf.Max(1, cfg.MaxInWorld.Value);
                def.MinDistance = Mathf.Max(0f, cfg.MinDistance.Value);
                def.MaxDistance = Mathf.Max(def.MinDistance, cfg.MaxDistance.Value);

                def.MinWaterDepth = Mathf.Max(0f, cfg.MinWaterDepth.Value);
                def.MaxWaterDepth = Mathf.Max(def.MinWaterDepth, cfg.MaxWaterDepth.Value);
                def.MinDistanceToShore = Mathf.Max(0f, cfg.MinDistanceToShore.Value);
            }
        }

        // -------------------------
        // Container tuning (server-applied to prefab before spawn)
        // -------------------------
        private static readonly Dictionary<string, PrefabContainerTuning> AppliedPrefabTuning = new Dictionary<string, PrefabContainerTuning>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Snapshot of the tuning last written to a prefab, stored in AppliedPrefabTuning under the
        /// prefab name so ApplyContainerConfigToPrefab can skip rewriting unchanged values.
        /// </summary>
        private struct PrefabContainerTuning
        {
            public int Width;
            public int Height;
            public int LootMin;
            public int LootMax;
            public string ContainerPath;

            /// <summary>
            /// Field-by-field comparison with the path matched case-insensitively and null treated
            /// as empty; a plain method, not an override of object.Equals.
            /// </summary>
            public bool Equals(PrefabContainerTuning other)
            {
                return Width == other.Width
                       && Height == other.Height
                       && LootMin == other.LootMin
                       && LootMax == other.LootMax
                       && string.Equals(ContainerPath ?? "", other.ContainerPath ?? "", StringComparison.OrdinalIgnoreCase);
            }
        }

        private static void ApplyContainerConfigToPrefab(WaterContainerDef def, GameObject prefab)
        {
            // Writes the configured size and loot amounts onto the Container components of the
            // shared prefab before it is instantiated. In variant mode every listed variant child
            // is tuned and the active one is picked per instance later; otherwise one container is
            // found by child path. Nothing is written when the same values were already applied to
            // this prefab, so a config change takes effect at the next spawn.
            if (def == null || prefab == null) return;
            if (!WaterContainerConfig.TryGet(def.Prefab, out var cfg)) return;

            string path = cfg.ContainerChildPath ?? "";

            // Multi-variant mode: apply tuning to every variant container; the active variant is chosen per spawned instance.
            if (cfg.UseContainerVariants && cfg.ContainerVariantNames != null && cfg.ContainerVariantNames.Length > 0)
            {
                // Width and height at least 1, loot minimum at least 0, loot maximum at least the
                // configured minimum; ContainerPath holds a fixed marker so that switching between
                // variant and single mode never compares equal.
                PrefabContainerTuning t = new PrefabContainerTuning
                {
                    Width = Mathf.Max(1, cfg.ContainerWidth.Value),
                    Height = Mathf.Max(1, cfg.ContainerHeight.Value),
                    LootMin = Mathf.Max(0, cfg.ContainerLootMin.Value),
                    LootMax = Mathf.Max(cfg.ContainerLootMin.Value, cfg.ContainerLootMax.Value),
                    ContainerPath = "(variants)"
                };

                // Same values as the last write for this prefab, so there is nothing to do.
                if (AppliedPrefabTuning.TryGetValue(def.Prefab, out PrefabContainerTuning prev) && prev.Equals(t))
                    return;

                foreach (string vName in cfg.ContainerVariantNames)
                {
                    if (string.IsNullOrWhiteSpace(vName)) continue;

                    // A variant is looked up directly under the root first, then under
                    // ContainerChildPath; a name that matches neither is skipped without a report.
                    Transform vt = prefab.transform.Find(vName);
                    if (vt == null && !string.IsNullOrEmpty(path))
                        vt = prefab.transform.Find(path + "/" + vName);

                    if (vt == null) continue;

                    Container vc = vt.GetComponent<Container>();
                    // The Container may sit on the variant itself or on any descendant, inactive
                    // ones included.
                    if (vc == null) vc = vt.GetComponentInChildren<Container>(true);
                    if (vc == null) continue;

                    vc.m_width = t.Width;
                    vc.m_height = t.Height;

                    if (vc.m_defaultItems != null)
                    {
                        vc.m_defaultItems.m_dropMin = t.LootMin;
                        vc.m_defaultItems.m_dropMax = t.LootMax;
                    }

                    // Keep container active even if it becomes empty
                    vc.m_autoDestroyEmpty = false;
                    // Clears any root override on the prefab; Container_Awake_Patch sets one per
                    // instance for containers that have no ZNetView of their own.
                    vc.m_rootObjectOverride = null;
                }

                // Recorded only after the writes, so a later call with the same values returns
                // early.
                AppliedPrefabTuning[def.Prefab] = t;
                return;
            }

            // Single-container mode: the tuning snapshot includes the resolved path, so changing
            // the path in config causes a rewrite.
            Container c = FindContainerOnPrefab(prefab, path);
            if (c == null) return;

            PrefabContainerTuning t2 = new PrefabContainerTuning
            {
                Width = Mathf.Max(1, cfg.ContainerWidth.Value),
                Height = Mathf.Max(1, cfg.ContainerHeight.Value),
                LootMin = Mathf.Max(0, cfg.ContainerLootMin.Value),
                LootMax = Mathf.Max(cfg.ContainerLootMin.Value, cfg.ContainerLootMax.Value),
                ContainerPath = path
            };

            if (AppliedPrefabTuning.TryGetValue(def.Prefab, out PrefabContainerTuning prev2) && prev2.Equals(t2))
                return;

            c.m_width = t2.Width;
            c.m_height = t2.Height;

            if (c.m_defaultItems != null)
            {
                c.m_defaultItems.m_dropMin = t2.LootMin;
                c.m_defaultItems.m_dropMax = t2.LootMax;
            }

            // Keep container active even if it becomes empty
            c.m_autoDestroyEmpty = false;
            c.m_rootObjectOverride = null;

            // Remembers the written values for the early-return check on the next spawn.
            AppliedPrefabTuning[def.Prefab] = t2;
        }

        private static Container FindContainerOnPrefab(GameObject prefab, string childPath)
        {
            // With no path: the root Container, else the first in any child. With a path that
            // resolves: the Container on it or a descendant. A path that does not resolve, or
            // whose object holds none, falls back to the first Container anywhere under the
            // prefab.
            if (prefab == null) return null;

            // If the config doesn't specify a path, try root then search
            if (string.IsNullOrEmpty(childPath))
                return prefab.GetComponent<Container>() ?? prefab.GetComponentInChildren<Container>(true);

            Transform t = prefab.transform.Find(childPath);
            if (t != null)
            {
                Container c = t.GetComponent<Container>();
                if (c != null) return c;
                c = t.GetComponentInChildren<Container>(true);
                if (c != null) return c;
            }

            // Fallback: search entire prefab
            return prefab.GetComponentInChildren<Container>(true);
        }

        // Activates one container variant on a spawned instance and disables the rest.
        // Persisted per-instance in ZDO so the active variant stays stable across reloads.
        private static void TryActivateContainerVariant(GameObject root, WaterContainerConfig.WaterSpawnConfig cfg)
        {
            // Chooses one index into ContainerVariantNames and sets the matching child active and
            // the other listed children inactive. A stored choice is reused only if it is in
            // range; otherwise a new random index is drawn and, when persistence is on and the ZDO
            // exists, written back. Example: three names and a stored value of 5 give a fresh pick
            // from 0 to 2.
            if (root == null) return;
            if (cfg == null) return;
            if (!cfg.UseContainerVariants) return;

            string[] names = cfg.ContainerVariantNames;
            if (names == null || names.Length == 0) return;

            // Falls back to a built-in key name when the configured key is blank.
            string zdoKey = string.IsNullOrWhiteSpace(cfg.ContainerVariantZdoKey) ? "wc_container_variant" : cfg.ContainerVariantZdoKey;

            // Read persisted choice (if any)
            ZNetView nv = root.GetComponent<ZNetView>();
            ZDO zdo = (nv != null) ? nv.GetZDO() : null;
            int chosen = -1;

            if (cfg.PersistContainerVariantInZdo && zdo != null)
                chosen = zdo.GetInt(zdoKey, -1);

            // A stored -1 default or an index beyond the current list length triggers a new pick,
            // so shortening the variant list in config reselects for affected objects.
            if (chosen < 0 || chosen >= names.Length)
            {
                // Without persistence each load draws again, so the visible variant can differ
                // between reloads and between peers.
                chosen = UnityEngine.Random.Range(0, names.Length);
                if (cfg.PersistContainerVariantInZdo && zdo != null)
                    zdo.Set(zdoKey, chosen);
            }

            for (int i = 0; i < names.Length; i++)
            {
                string vName = names[i];
                // A blank name at the chosen index leaves no listed variant active;
                // EnsureAtLeastOneContainerEnabled then turns on the first one that resolves.
                if (string.IsNullOrWhiteSpace(vName)) continue;

                Transform vt = root.transform.Find(vName);
                if (vt == null && !string.IsNullOrEmpty(cfg.ContainerChildPath))
                    vt = root.transform.Find(cfg.ContainerChildPath + "/" + vName);

                if (vt == null) continue;

                bool shouldBeActive = (i == chosen);
                var go = vt.gameObject;
                // SetActive is called only when the state actually differs.
                if (go.activeSelf != shouldBeActive)
                    go.SetActive(shouldBeActive);
            }
        }

        // Safety net: if no variant ended up active, enable the first one that exists.
        private static void EnsureAtLeastOneContainerEnabled(GameObject root, WaterContainerConfig.WaterSpawnConfig cfg)
        {
            // Counts a variant as enabled only when it is active in the hierarchy, so an inactive
            // parent makes every variant look disabled. When none is enabled, the first name that
            // resolves to a child is activated and the method stops.
            if (root == null || cfg == null) return;
            if (!cfg.UseContainerVariants || cfg.ContainerVariantNames == null || cfg.ContainerVariantNames.Length == 0) return;

            string[] names = cfg.ContainerVariantNames;

            bool anyActive = false;
            for (int i = 0; i < names.Length; i++)
            {
                string vName = names[i];
                if (string.IsNullOrWhiteSpace(vName)) continue;

                Transform vt = root.transform.Find(vName);
                if (vt == null && !string.IsNullOrEmpty(cfg.ContainerChildPath))
                    vt = root.transform.Find(cfg.ContainerChildPath + "/" + vName);

                if (vt != null && vt.gameObject.activeInHierarchy)
                {
                    anyActive = true;
                    break;
                }
            }

            if (anyActive) return;

            for (int i = 0; i < names.Length; i++)
            {
                string vName = names[i];
                if (string.IsNullOrWhiteSpace(vName)) continue;

                Transform vt = root.transform.Find(vName);
                if (vt == null && !string.IsNullOrEmpty(cfg.ContainerChildPath))
                    vt = root.transform.Find(cfg.ContainerChildPath + "/" + vName);

                if (vt != null)
                {
                    vt.gameObject.SetActive(true);
                    return;
                }
            }
        }

        // -------------------------
        // Ground / water probing
        // -------------------------
        private static void MaybeLogWorldGenSummary()
        {
            return;
        }

        private static bool IsDedicatedServer()
        {
            // False when ZNet is missing or the query throws.
            try
            {
                if (ZNet.instance == null) return false;
                return ZNet.instance.IsDedicated();
            }
            catch { }
            return false;
        }

        private static bool TryGetGroundPoint(Vector3 candidate, out Vector3 groundPoint, out WaterFail fail)
        {
            // Finds the ground under a candidate. On a dedicated server the world generator height
            // is tried first and a raycast second; elsewhere only the raycast is used. The ray
            // starts 200 m above the candidate and reaches 500 m down against SolidMask, ignoring
            // triggers, so it covers ground from 200 m above to 300 m below the candidate.
            groundPoint = candidate;
            fail = WaterFail.None;

            if (IsDedicatedServer())
            {
                // Dedicated: terrain colliders may not be loaded, so prefer the world generator height.
                _dedWorldGenUses++;
                if (TryGetWorldGeneratorHeight(candidate.x, candidate.z, out float genY))
                {
                    groundPoint = new Vector3(candidate.x, genY, candidate.z);
                    MaybeLogWorldGenSummary();
                    return true;
                }

                // The generator failure is counted before the raycast fallback, whose outcome then
                // replaces the failure reason.
                _dedWorldGenFails++;
                MaybeLogWorldGenSummary();
                fail = WaterFail.WorldGenNoHeight;

                if (Physics.Raycast(candidate + Vector3.up * 200f, Vector3.down, out RaycastHit dedHit, 500f, SolidMask, QueryTriggerInteraction.Ignore))
                {
                    groundPoint = dedHit.point;
                    fail = WaterFail.None;
                    return true;
                }

                fail = WaterFail.RaycastNoHit;
                return false;
            }

            if (!Physics.Raycast(candidate + Vector3.up * 200f, Vector3.down, out RaycastHit hit, 500f, SolidMask, QueryTriggerInteraction.Ignore))
            {
                fail = WaterFail.RaycastNoHit;
                return false;
            }

            groundPoint = hit.point;
            return true;
        }

        private static bool TryGetWorldGeneratorHeight(float x, float z, out float y)
        {
            // Height from WorldGenerator.GetHeight at x and z, rejecting NaN and infinity; false
            // when there is no generator instance or the call throws. The color output is
            // discarded.
            y = 0f;
            try
            {
                if (WorldGenerator.instance == null) return false;

                float h = WorldGenerator.instance.GetHeight(x, z, out Color _);
                if (float.IsNaN(h) || float.IsInfinity(h)) return false;

                y = h;
                return true;
            }
            catch { }
            return false;
        }

        private static bool TryGetWaterSpawnPoint(Vector3 candidate, WaterContainerDef def, out Vector3 spawnPos)
        {
            // Convenience overload that discards all diagnostic outputs.
            return TryGetWaterSpawnPoint(candidate, def, out spawnPos, out _, out _, out _, out _, out _, out _);
        }

        private static bool TryGetWaterSpawnPoint(Vector3 candidate, WaterContainerDef def, out Vector3 spawnPos,
            out WaterFail fail, out WaterDiag diag, out float dbgGroundY, out float dbgWaterY, out float dbgDepth, out ShoreFail shoreFail)
        {
            // Validates a candidate and returns a point just above the water surface. Steps:
            // ground height, surface height of the nearest water volume, water more than 0.02 m
            // above ground, depth within the definition's bounds, then the optional shore ring.
            // Example: ground 27.0 and water 30.0 give depth 3.0, inside 0.6 to 50, so the spawn
            // point is at y 30.05 over the ground's x and z.
            spawnPos = candidate;
            fail = WaterFail.None;
            shoreFail = ShoreFail.None;
            // Diagnostics stay at -1 when the water step never runs, for example after a ground
            // failure.
            diag = new WaterDiag { VolumesTotal = -1, VolumesActive = -1, VolumesWithCollider = -1 };
            dbgGroundY = 0f;
            dbgWaterY = 0f;
            dbgDepth = 0f;

            if (!TryGetGroundPoint(candidate, out Vector3 ground, out WaterFail groundFail))
            {
                fail = groundFail;
                return false;
            }

            dbgGroundY = ground.y;

            if (!TryGetWaterSurfaceY(ground, out float waterY, out WaterFail waterFail, out WaterDiag waterDiag))
            {
                fail = waterFail;
                diag = waterDiag;
                return false;
            }

            diag = waterDiag;
            dbgWaterY = waterY;

            // Water at or below 0.02 m above ground counts as dry land or the waterline; the
            // reported depth may be zero or negative.
            if (waterY <= ground.y + 0.02f)
            {
                dbgDepth = waterY - ground.y;
                fail = WaterFail.WaterBelowGround;
                return false;
            }

            float depth = waterY - ground.y;
            dbgDepth = depth;

            if (depth < def.MinWaterDepth)
            {
                fail = WaterFail.DepthTooShallow;
                return false;
            }

            if (depth > def.MaxWaterDepth)
            {
                fail = WaterFail.DepthTooDeep;
                return false;
            }

            // The shore ring is centered on the ground point, which shares x and z with the final
            // spawn point.
            if (def.MinDistanceToShore > 0f && !IsFarEnoughFromShore(ground, def.MinDistanceToShore, out ShoreFail sf))
            {
                shoreFail = sf;
                // Only an explicit TooClose result maps to TooCloseToShore; every other shore
                // failure is reported as ShoreCheckFailed.
                fail = sf == ShoreFail.TooClose ? WaterFail.TooCloseToShore : WaterFail.ShoreCheckFailed;
                return false;
            }

            // Placed 0.05 m above the surface height at the ground point's x and z.
            spawnPos = new Vector3(ground.x, waterY + 0.05f, ground.z);
            return true;
        }

        private static bool TryGetWaterSurfaceY(Vector3 point, out float waterY, out WaterFail fail, out WaterDiag diag)
        {
            // Picks the active WaterVolume with a collider whose Collider.ClosestPoint is nearest
            // to the point and asks it for the surface height there. The scan stops early when a
            // collider contains or touches the point (squared distance at most 1e-6), because no
            // other can be nearer, so the diagnostic counts then cover only the volumes scanned up
            // to that stop.
            waterY = 0f;
            fail = WaterFail.None;
            diag = new WaterDiag { VolumesTotal = -1, VolumesActive = -1, VolumesWithCollider = -1 };

            int total = -1;
            int active = 0;
            int withCollider = 0;

            try
            {
                if (WaterVolume.Instances == null)
                {
                    diag.VolumesTotal = -1;
                    diag.VolumesActive = -1;
                    diag.VolumesWithCollider = -1;
                    fail = WaterFail.WaterVolumesListEmpty;
                    return false;
                }

                // Null list, empty list and an exception all report WaterVolumesListEmpty; the
                // diagnostics tell them apart as -1, 0 and -2.
                total = WaterVolume.Instances.Count;
                if (total == 0)
                {
                    diag.VolumesTotal = 0;
                    diag.VolumesActive = 0;
                    diag.VolumesWithCollider = 0;
                    fail = WaterFail.WaterVolumesListEmpty;
                    return false;
                }
            }
            catch
            {
                diag.VolumesTotal = -2;
                diag.VolumesActive = -2;
                diag.VolumesWithCollider = -2;
                fail = WaterFail.WaterVolumesListEmpty;
                return false;
            }

            // Nearest active water volume with a collider
            WaterVolume best = null;
            float bestSq = float.MaxValue;

            for (int i = 0; i < WaterVolume.Instances.Count; i++)
            {
                WaterVolume v = WaterVolume.Instances[i];
                if (v == null) continue;

                bool isActive = false;
                try { isActive = v.isActiveAndEnabled; } catch { }
                if (isActive) active++;

                Collider col = null;
                try { col = v.GetComponent<Collider>(); } catch { }
                if (col != null) withCollider++;

                // Inactive volumes and volumes without a collider are counted but cannot be
                // chosen.
                if (!isActive || col == null) continue;

                float sq = (col.ClosestPoint(point) - point).sqrMagnitude;
                if (sq < bestSq)
                {
                    bestSq = sq;
                    best = v;
                    if (bestSq <= 1e-06f) break;
                }
            }

            diag.VolumesTotal = total;
            diag.VolumesActive = active;
            diag.VolumesWithCollider = withCollider;

            // Volumes exist but none is both active and has a collider.
            if (best == null)
            {
                fail = WaterFail.NoActiveWaterVolume;
                return false;
            }

            waterY = best.GetWaterSurface(point, 1f);
            return true;
        }

        // Samples 8 points on a ring around the ground point; each must be under water.
        private static bool IsFarEnoughFromShore(Vector3 groundPoint, float minDistanceToShore, out ShoreFail fail)
        {
            // Eight probes sit at the radius in 45 degree steps around the ground point; each gets
            // its ground from the world generator on a dedicated server or from a raycast
            // otherwise. The first probe with no ground, no usable water volume, or water not more
            // than 0.1 m above its ground fails the whole check. With MinDistanceToShore 2 the
            // probes are 2 m out; a radius below 0.1 is raised to 0.1.
            fail = ShoreFail.None;

            float radius = Mathf.Max(0.1f, minDistanceToShore);
            bool dedicated = IsDedicatedServer();

            for (int i = 0; i < 8; i++)
            {
                float angle = Mathf.PI * 2f * (i / 8f);
                Vector3 probe = groundPoint + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);

                Vector3 probeGround;
                if (dedicated)
                {
                    if (!TryGetWorldGeneratorHeight(probe.x, probe.z, out float genY))
                    {
                        fail = ShoreFail.WorldGenNoHeight;
                        return false;
                    }
                    probeGround = new Vector3(probe.x, genY, probe.z);
                }
                else
                {
                    if (!Physics.Raycast(probe + Vector3.up * 200f, Vector3.down, out RaycastHit hit, 500f, SolidMask, QueryTriggerInteraction.Ignore))
                    {
                        fail = ShoreFail.RaycastNoHit;
                        return false;
                    }
                    probeGround = hit.point;
                }

                if (!TryGetWaterSurfaceY(probeGround, out float waterY, out WaterFail wf, out WaterDiag _))
                {
                    // Water-volume failures map onto shore reasons; any other reason is reported
                    // as NoWaterVolumes.
                    if (wf == WaterFail.WaterVolumesListEmpty) fail = ShoreFail.NoWaterVolumes;
                    else if (wf == WaterFail.NoActiveWaterVolume) fail = ShoreFail.NoActiveWaterVolume;
                    else fail = ShoreFail.NoWaterVolumes;
                    return false;
                }

                // The probe threshold of 0.1 m is stricter than the 0.02 m used for the spawn
                // point itself.
                if (waterY <= probeGround.y + 0.1f)
                {
                    fail = ShoreFail.WaterBelowGround;
                    return false;
                }
            }

            return true;
        }

        private static Vector3 GetCandidatePoint(Vector3 origin, float minDist, float maxDist)
        {
            // Direction from a random point in the unit circle, normalized, times a distance
            // uniform in [minDist, maxDist]. The point sits 2 m above the origin's height; later
            // steps use only x and z, since the ground is found by vertical probing. Example:
            // origin (100, 30, 50), direction (0.6, 0.8) and distance 50 give (130, 32, 90).
            Vector2 offset = Random.insideUnitCircle.normalized * Random.Range(minDist, maxDist);
            return new Vector3(origin.x + offset.x, origin.y + 2f, origin.z + offset.y);
        }

        private static bool IsBodyOverlapping(Vector3 basePos)
        {
            // Capsule from 0.25 m to 1.05 m above the point with radius 0.2, tested against
            // SolidMask with triggers ignored; with the point 0.05 m above water, it spans about
            // 0.3 to 1.1 m above the surface.
            Vector3 bottom = basePos + Vector3.up * 0.25f;
            Vector3 top = basePos + Vector3.up * 1.05f;
            float radius = 0.2f;
            return Physics.CheckCapsule(bottom, top, radius, SolidMask, QueryTriggerInteraction.Ignore);
        }

        private static void BuildDefCache()
        {
            // Fills DefByPrefab from Defs only while it is empty, so it runs once per process and
            // the reset does not clear it; entries point at the same definition objects that
            // RefreshDefsFromConfig updates. A repeated Prefab name would replace the earlier
            // entry.
            if (DefByPrefab.Count > 0) return;

            foreach (WaterContainerDef def in Defs)
            {
                if (def == null || string.IsNullOrEmpty(def.Prefab)) continue;
                DefByPrefab[def.Prefab] = def;
            }
        }

        private static long GetNowSeconds()
        {
            // Whole seconds from ZNet's clock, falling back to the system UTC clock when ZNet is
            // missing, throws, or reports a non-positive value. All persistent ZDO times use this
            // scale, so a DestroyDelay of 60 sets DestroyAt to now plus 60.
            try
            {
                if (ZNet.instance != null)
                {
                    DateTime t = ZNet.instance.GetTime();
                    long s = t.Ticks / TimeSpan.TicksPerSecond;
                    if (s > 0L) return s;
                }
            }
            catch { }
            return DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;
        }

        // -------------------------
        // World counts (cached, rescanned on interval)
        // -------------------------
        private static void EnsureWorldCounts_Cached(bool initial)
        {
            // The first call, initial or not, does a full rescan and schedules the next one 120 s
            // later. After that, calls flagged initial do nothing, and other calls rescan only
            // once the schedule is due.
            float now = Time.time;

            if (!WorldCountCacheInitialized)
            {
                RescanWorldCounts_GlobalZdo("init");
                WorldCountCacheInitialized = true;
                NextWorldCountRescanTime = now + WorldCountRescanInterval_Seconds;
                return;
            }

            if (initial) return;
            if (now < NextWorldCountRescanTime) return;

            RescanWorldCounts_GlobalZdo("timer");
            NextWorldCountRescanTime = now + WorldCountRescanInterval_Seconds;
        }

        private static void RescanWorldCounts_GlobalZdo(string reason)
        {
            // Rebuilds WorldCounts from every ZDO of each definition's prefab, counting those
            // without the killed flag. Unlike the purge and watcher, each prefab is collected
            // completely within this call, looping the iterative collector until it reports
            // completion or 10000 iterations pass. Counts are cleared first, so without ZDOMan
            // they stay empty and spawning is uncapped until the next scan.
            WorldCounts.Clear();
            if (ZDOMan.instance == null) return;

            int prefabsScanned = 0;
            int scannedZdos = 0;

            for (int i = 0; i < Defs.Length; i++)
            {
                WaterContainerDef def = Defs[i];
                if (def == null || string.IsNullOrEmpty(def.Prefab)) continue;

                int sectorIndex = 0;
                // The scan has a list of its own, so a purge walk still in progress across ticks
                // keeps what it has collected in PurgeZdos.
                WorldCountZdos.Clear();
                bool complete = false;
                int guard = 0;

                try
                {
                    for (; !complete && guard < 10000; guard++)
                        complete = ZDOMan.instance.GetAllZDOsWithPrefabIterative(def.Prefab, WorldCountZdos, ref sectorIndex);
                }
                catch
                {
                    // On the first exception the whole rescan is abandoned and replaced by a count
                    // over loaded objects only, which can be lower than the world total.
                    EnsureWorldCounts_LoadedFallback();
                    WorldCountZdos.Clear();
                    LogPerf("WorldCounts RESCAN_FALLBACK reason=" + reason + " note=iterativeFailed");
                    return;
                }

                int alive = 0;
                for (int j = 0; j < WorldCountZdos.Count; j++)
                {
                    ZDO zdo = WorldCountZdos[j];
                    if (zdo is null) continue;

                    int killed = 0;
                    try { killed = zdo.GetInt(ZdoKey_Killed, 0); } catch { }
                    // Any killed value other than 1 counts as alive.
                    if (killed != 1) alive++;
                }

                WorldCounts[def.Prefab] = alive;
                prefabsScanned++;
                scannedZdos += WorldCountZdos.Count;
            }

            WorldCountZdos.Clear();
            LogPerf($"WorldCounts RESCAN_OK reason={reason} interval={WorldCountRescanInterval_Seconds:0} prefabs={prefabsScanned} scannedZdos={scannedZdos}");
        }

        private static void EnsureWorldCounts_LoadedFallback()
        {
            // Counts non-killed registered objects per prefab from LoadedShipwrecks; a prefab with
            // none loaded gets no entry, and TrySpawnAtPosition then applies no cap to it.
            WorldCounts.Clear();

            foreach (KeyValuePair<ZDOID, ZNetView> kv in LoadedShipwrecks)
            {
                ZNetView nv = kv.Value;
                if (nv == null || !nv.IsValid()) continue;

                string prefab = Utils.GetPrefabName(nv.gameObject.name);
                if (!DefByPrefab.ContainsKey(prefab)) continue;

                ZDO zdo = null;
                try { zdo = nv.GetZDO(); } catch { }

                if (zdo is not null)
                {
                    int killed = 0;
                    try { killed = zdo.GetInt(ZdoKey_Killed, 0); } catch { }
                    if (killed == 1) continue;
                }

                WorldCounts[prefab] = WorldCounts.TryGetValue(prefab, out int cur) ? cur + 1 : 1;
            }
        }

        // -------------------------
        // Loaded registry maintenance
        // -------------------------
        private static void SweepRegistryInvalidEntriesIfNeeded()
        {
            // Does its work on every tenth call, removing registry entries whose view is null or
            // invalid. The seen update (every 12 s) and the destroy scan (every 3 s) both call it
            // while objects are registered, so a sweep happens roughly every 24 seconds.
            LoadedRegistryInvalidSweeps++;
            if (LoadedRegistryInvalidSweeps < 10) return;
            LoadedRegistryInvalidSweeps = 0;

            if (LoadedShipwrecks.Count == 0) return;

            // Keys are gathered first and removed after the loop, because a Dictionary cannot be
            // changed while it is being enumerated.
            if (_registrySweepKeys == null) _registrySweepKeys = new List<ZDOID>(128);
            _registrySweepKeys.Clear();

            foreach (KeyValuePair<ZDOID, ZNetView> kv in LoadedShipwrecks)
            {
                ZNetView nv = kv.Value;
                if (nv == null || !nv.IsValid())
                    _registrySweepKeys.Add(kv.Key);
            }

            for (int i = 0; i < _registrySweepKeys.Count; i++)
                LoadedShipwrecks.Remove(_registrySweepKeys[i]);

            if (_registrySweepKeys.Count > 0)
                LogPerf($"registry SWEEP removed={_registrySweepKeys.Count} remaining={LoadedShipwrecks.Count}");
        }

        private static void UpdateLastSeenForLoadedShipwrecks()
        {
            // Every 12 s, sets LastSeenTime to now on each loaded, non-killed, defined object
            // within 120 m (squared 14400) of any origin, using full 3D distance. This keeps
            // objects near players from expiring, while the TTL purge separately skips loaded
            // instances. It also rebuilds OriginPositions, which the main tick rebuilds again
            // afterwards.
            float now = Time.time;
            if (now < NextSeenUpdateTime) return;
            // Scheduled before the early returns, so an empty registry or a tick without origins
            // still waits a full interval.
            NextSeenUpdateTime = now + Shipwreck_SeenUpdateInterval_Seconds;

            if (LoadedShipwrecks.Count == 0) return;

            BuildOriginPositions(Player.GetAllPlayers());
            if (OriginPositions.Count == 0) return;

            float seenRadiusSq = Shipwreck_SeenRadius_Meters * Shipwreck_SeenRadius_Meters;
            long nowS = GetNowSeconds();

            SweepRegistryInvalidEntriesIfNeeded();

            foreach (KeyValuePair<ZDOID, ZNetView> kv in LoadedShipwrecks)
            {
                ZNetView nv = kv.Value;
                // Invalid views are skipped here and removed by the periodic sweep.
                if (nv == null || !nv.IsValid()) continue;

                string prefab = Utils.GetPrefabName(nv.gameObject.name);
                if (!DefByPrefab.ContainsKey(prefab)) continue;

                ZDO zdo = null;
                try { zdo = nv.GetZDO(); } catch { }

                if (zdo is not null)
                {
                    int killed = 0;
                    try { killed = zdo.GetInt(ZdoKey_Killed, 0); } catch { }
                    if (killed == 1) continue;
                }

                Vector3 pos = nv.transform.position;
                bool seen = false;
                for (int i = 0; i < OriginPositions.Count; i++)
                {
                    if ((OriginPositions[i] - pos).sqrMagnitude <= seenRadiusSq)
                    {
                        seen = true;
                        break;
                    }
                }

                // Objects out of range keep their old stamp, so unseen time grows from the last
                // pass that found an origin nearby.
                if (seen)
                {
                    try { if (zdo is not null) zdo.Set(ZdoKey_LastSeenTime, nowS); } catch { }
                }
            }

            LogPerf($"SeenUpdate tick interval={Shipwreck_SeenUpdateInterval_Seconds:0.0} loaded={LoadedShipwrecks.Count} origins={OriginPositions.Count}");
        }

        private static void ProcessScheduledDestroyForLoadedShipwrecks()
        {
            // Every 3 s, destroys loaded killed objects whose DestroyAt has passed, treating an
            // unset value as due now. Objects the server cannot own are skipped and retried at the
            // next scan. Example: a ship piece emptied at second 1000 with DestroyDelay 60 gets
            // DestroyAt 1060 and is removed by the first scan at or after 1060.
            float now = Time.time;
            if (now < NextDestroyScanTime) return;
            NextDestroyScanTime = now + Shipwreck_DestroyScanInterval_Seconds;

            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (LoadedShipwrecks.Count == 0) return;

            long nowS = GetNowSeconds();

            SweepRegistryInvalidEntriesIfNeeded();

            foreach (KeyValuePair<ZDOID, ZNetView> kv in LoadedShipwrecks)
            {
                ZNetView nv = kv.Value;
                if (nv == null || !nv.IsValid()) continue;

                string prefab = Utils.GetPrefabName(nv.gameObject.name);
                if (!DefByPrefab.ContainsKey(prefab)) continue;

                ZDO zdo = null;
                try { zdo = nv.GetZDO(); } catch { }
                // Without a ZDO nothing can be read, so the object is left alone.
                if (zdo is null) continue;

                int killed = 0;
                long destroyAt = 0L;
                try { killed = zdo.GetInt(ZdoKey_Killed, 0); } catch { }
                if (killed != 1) continue;

                try { destroyAt = zdo.GetLong(ZdoKey_DestroyAt, 0L); } catch { }
                // A zero or negative DestroyAt becomes now, which is always due.
                if (destroyAt <= 0L) destroyAt = nowS;
                if (nowS < destroyAt) continue;

                // Ownership is requested first and then checked on the view, since the FX destroy
                // path requires the view owned.
                if (!nv.IsOwner()) EnsureServerOwnership(nv, zdo, "ScheduledDestroy");

                if (!nv.IsOwner())
                {
                    LogDestroy($"server ScheduledDestroy SKIP_NOT_OWNER prefab={prefab} uid={zdo.m_uid} now={nowS} destroyAt={destroyAt}");
                    continue;
                }

                // DestroyAt is restamped to now just before the destroy call.
                try { zdo.Set(ZdoKey_DestroyAt, nowS); } catch { }
                DestroyKilledObjectWithFx(nv, prefab, "ScheduledDestroy due");
            }

            LogPerf($"DestroyScan tick interval={Shipwreck_DestroyScanInterval_Seconds:0.0} loaded={LoadedShipwrecks.Count}");
        }

        // --------------------------------------------------------------------
        // Empty inventory watcher (server authoritative)
        //  - Some servers rarely get a Container close event; this guarantees cleanup for "already emptied" boxes.
        // --------------------------------------------------------------------
        private const float Shipwreck_ZdoEmptyWatcherInterval_Seconds = 5f;

        /// <summary>
        /// Watcher pass state kept across ticks: next start time, whether a pass is mid-way, which
        /// definition is being collected, the collector's sector cursor, and the ZDOs gathered so
        /// far for that definition.
        /// </summary>
        private static float _zdoWatcherNextRunTime;
        private static bool _zdoWatcherInProgress;
        private static int _zdoWatcherPrefabIndex;
        private static int _zdoWatcherSectorIndex;
        private static readonly List<ZDO> _zdoWatcherZdos = new List<ZDO>(256);

        // ZDO var hashes
        private static int _hashInUse = 0;
        /// <summary>
        /// Hash keys for the in-use marker and the stored item data on a ZDO, filled lazily by
        /// EnsureZdoVarHashes; zero means not resolved yet.
        /// </summary>
        private static int _hashItems = 0;

        // ItemsCache (items fingerprint) to avoid repeated decode
        private struct ItemsCacheEntry
        {
            /// <summary>
            /// Fingerprint of a container's stored item bytes (length and QuickHash) together with
            /// the decode result, so an unchanged ZDO is not decoded again; LastTouchTime drives
            /// eviction.
            /// </summary>
            public int ItemsLen;
            public int QuickHash;
            public bool IsEmpty;
            public int DecodedCount;
            public float LastTouchTime;
        }

        /// <summary>
        /// Keyed by ZDO id; entries are removed when an object is marked killed or its ZDO
        /// destroyed, and otherwise by CleanupItemsCacheIfNeeded.
        /// </summary>
        private static readonly Dictionary<ZDOID, ItemsCacheEntry> _itemsCache = new Dictionary<ZDOID, ItemsCacheEntry>(512);
        private static float _itemsCacheNextCleanupTime;
        private const float ItemsCacheCleanupInterval_Seconds = 60f;
        /// <summary>
        /// Entries untouched for 12 minutes are evicted; above 4096 entries the cleanup shortens
        /// that window to 252 s and then trims up to 512 more.
        /// </summary>
        private const float ItemsCacheKeepSeconds = 60f * 12f; // 720s
        private const int ItemsCacheMaxSize = 4096;
        private static List<ZDOID> _itemsCacheKeysTmp;

        private static void CleanupItemsCacheIfNeeded()
        {
            // Runs at most once a minute. Evicts entries older than the keep window, then, if
            // still above 4096, removes up to 512 entries in dictionary enumeration order
            // regardless of age. Example: 5000 entries with 200 stale leave 4800, then 512 more
            // go, leaving 4288; the next minute trims again.
            float now = Time.time;
            if (now < _itemsCacheNextCleanupTime) return;
            _itemsCacheNextCleanupTime = now + ItemsCacheCleanupInterval_Seconds;

            if (_itemsCache.Count == 0) return;

            // shorter keep window when over capacity
            float keep = _itemsCache.Count > ItemsCacheMaxSize ? 252f : ItemsCacheKeepSeconds;

            if (_itemsCacheKeysTmp == null) _itemsCacheKeysTmp = new List<ZDOID>(256);
            _itemsCacheKeysTmp.Clear();

            // Stale keys are collected first and removed after enumeration ends.
            foreach (KeyValuePair<ZDOID, ItemsCacheEntry> kv in _itemsCache)
            {
                if (now - kv.Value.LastTouchTime > keep)
                    _itemsCacheKeysTmp.Add(kv.Key);
            }

            for (int i = 0; i < _itemsCacheKeysTmp.Count; i++)
                _itemsCache.Remove(_itemsCacheKeysTmp[i]);

            // The second trim picks entries by enumeration order, not by age.
            if (_itemsCache.Count > ItemsCacheMaxSize)
            {
                _itemsCacheKeysTmp.Clear();
                int toRemove = Mathf.Min(_itemsCache.Count - ItemsCacheMaxSize, 512);

                foreach (KeyValuePair<ZDOID, ItemsCacheEntry> kv in _itemsCache)
                {
                    _itemsCacheKeysTmp.Add(kv.Key);
                    if (_itemsCacheKeysTmp.Count >= toRemove) break;
                }

                for (int i = 0; i < _itemsCacheKeysTmp.Count; i++)
                    _itemsCache.Remove(_itemsCacheKeysTmp[i]);
            }
        }

        private static void EnsureZdoVarHashes()
        {
            // Each hash is resolved once: first from the static fields of ZDOVars through
            // reflection, accepting only non-zero ints, then by hashing the plain names with
            // GetStableHashCode for any still zero. The early return needs both set, so a zero
            // result is retried on the next call.
            if (_hashInUse != 0 && _hashItems != 0) return;

            // Try reflecting Valheim's hashed var names first.
            try
            {
                var fInUse = AccessTools.Field(typeof(ZDOVars), "s_inUse");
                if (fInUse != null)
                {
                    object v = fInUse.GetValue(null);
                    if (v is int hi && hi != 0) _hashInUse = hi;
                }
            }
            catch { }

            try
            {
                var fItems = AccessTools.Field(typeof(ZDOVars), "s_items");
                if (fItems != null)
                {
                    object v = fItems.GetValue(null);
                    if (v is int hi && hi != 0) _hashItems = hi;
                }
            }
            catch { }

            // Fallback: compute hashes from names.
            if (_hashInUse == 0)
            {
                try { _hashInUse = "InUse".GetStableHashCode(); }
                catch { _hashInUse = 0; }
            }

            if (_hashItems == 0)
            {
                try { _hashItems = "items".GetStableHashCode(); }
                catch { _hashItems = 0; }
            }
        }

        private static void TryRunZdoEmptyWatcher_Server()
        {
            // Finds emptied containers across all world ZDOs, unloaded ones included, so cleanup
            // does not depend on a close event. A pass starts every 5 s; each tick advances the
            // collector for the current definition and, once that prefab's ZDOs are complete,
            // handles them and moves on, so a pass takes at least one tick per definition. Each
            // unkilled ZDO not marked in use whose stored items decode as empty is marked killed
            // with DestroyAt now plus the definition's DestroyDelay, and destroyed at once when
            // that delay is zero.
            if (!WaterContainerConfig.IsEnabled())
                return;

            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (ZDOMan.instance == null) return;

            float now = Time.time;

            if (!_zdoWatcherInProgress)
            {
                // While a pass is in progress it advances on every tick regardless of the
                // schedule.
                if (now < _zdoWatcherNextRunTime) return;
            }

            CleanupItemsCacheIfNeeded();
            EnsureZdoVarHashes();
            BuildDefCache();

            if (!_zdoWatcherInProgress)
            {
                // The next start is scheduled from the moment this pass began, so a pass that
                // lasts longer than 5 s is followed by a new one on the first tick after it
                // finishes.
                _zdoWatcherInProgress = true;
                _zdoWatcherPrefabIndex = 0;
                _zdoWatcherSectorIndex = 0;
                _zdoWatcherZdos.Clear();

                // Schedule next run (absolute) so it doesn't drift.
                _zdoWatcherNextRunTime = now + Shipwreck_ZdoEmptyWatcherInterval_Seconds;
            }

            string rootPrefab = null;
            // Skips null or unnamed definitions to find the next prefab; reaching the end with
            // none ends the pass.
            while (_zdoWatcherPrefabIndex < Defs.Length)
            {
                WaterContainerDef def = Defs[_zdoWatcherPrefabIndex];
                if (def != null && !string.IsNullOrEmpty(def.Prefab))
                {
                    rootPrefab = def.Prefab;
                    break;
                }
                _zdoWatcherPrefabIndex++;
            }

            if (string.IsNullOrEmpty(rootPrefab))
            {
                _zdoWatcherInProgress = false;
                return;
            }

            bool complete = false;
            try
            {
                // Appends to _zdoWatcherZdos and advances the sector cursor; false means more
                // sectors remain and collection resumes next tick.
                complete = ZDOMan.instance.GetAllZDOsWithPrefabIterative(rootPrefab, _zdoWatcherZdos, ref _zdoWatcherSectorIndex);
            }
            catch
            {
                // If engine changes break this helper, fail safe.
                _zdoWatcherInProgress = false;
                _zdoWatcherZdos.Clear();
                return;
            }

            // The list is processed only when the whole prefab has been collected.
            if (!complete) return;

            int totalZdos = 0;
            int alreadyKilled = 0;
            int heldItems = 0;
            int notEmpty = 0;
            int noOwner = 0;
            int immediateDestroy = 0;
            int markOnly = 0;

            long nowS = GetNowSeconds();
            // DestroyDelay comes from the shared definition: ship pieces wait 60 s, while crates,
            // at 0, are destroyed in this same pass.
            bool hasDef = DefByPrefab.TryGetValue(rootPrefab, out var defForDelay);

            for (int i = 0; i < _zdoWatcherZdos.Count; i++)
            {
                ZDO zdo = _zdoWatcherZdos[i];
                if (zdo is null) continue;
                totalZdos++;

                int killedFlag = 0;
                try { killedFlag = zdo.GetInt(ZdoKey_Killed, 0); } catch { killedFlag = 0; }
                // Already killed ZDOs are left to the scheduled destroy scan and the purge.
                if (killedFlag == 1) { alreadyKilled++; continue; }

                // In-use marker
                int isInUse = 0;
                try
                {
                    // A non-zero value under the in-use hash skips the ZDO for this pass; it is
                    // checked again on a later pass.
                    if (_hashInUse != 0) isInUse = zdo.GetInt(_hashInUse, 0);
                }
                catch { isInUse = 0; }

                if (isInUse != 0)
                {
                    heldItems++;
                    continue;
                }

                // Decode items from ZDO directly. Works for loot & non-loot containers.
                if (!ZdoInventoryIsEmptyDecoded_Cached(rootPrefab, zdo, out int decodedCount, out int itemsLen, out string itemsPreview))
                {
                    notEmpty++;
                    continue;
                }

                // Compute purge delay per def.DestroyDelay
                long purgeAt = 0L;
                // The delay is rounded up to whole seconds: 0.2 becomes 1 and 60 stays 60; zero or
                // negative means immediate.
                if (hasDef && defForDelay != null && defForDelay.DestroyDelay > 0f)
                    purgeAt = (long)Mathf.CeilToInt(defForDelay.DestroyDelay);

                long destroyAtS = nowS + purgeAt;

                // Called without a view, so ownership is taken on the ZDO itself; a ZDO the server
                // cannot own is skipped and retried next pass.
                if (!EnsureServerOwnership(null, zdo, "ZdoEmptyWatcherMark"))
                {
                    noOwner++;
                    continue;
                }

                // Marks killed and lowers the world count; it returns false only for an
                // already-killed ZDO, which the earlier check has excluded.
                bool changed = TryMarkKilled_AndDecrementCountIfNeeded(zdo, rootPrefab, destroyAtS, "ZdoEmptyWatcher");
                if (changed) markOnly++;

                // Immediate destroy only if def.DestroyDelay <= 0
                if (purgeAt <= 0L)
                {
                    GameObject loaded = null;
                    // A loaded instance goes through the FX path so destruction effects play;
                    // DestroyKilledObjectWithFx needs the view owned.
                    try { loaded = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo.m_uid) : null; } catch { loaded = null; }

                    if (loaded != null)
                    {
                        ZNetView nv = null;
                        try { nv = loaded.GetComponent<ZNetView>(); } catch { nv = null; }

                        if (nv != null && nv.IsValid())
                        {
                            EnsureServerOwnership(nv, zdo, "ZdoEmptyWatcherImmediateFx");
                            if (nv.IsOwner())
                            {
                                DestroyKilledObjectWithFx(nv, rootPrefab, "ZdoEmptyWatcher delay=0 loaded");
                                immediateDestroy++;
                                continue;
                            }
                            // Counted as lacking an owner, then control falls through to the
                            // direct ZDO destroy below.
                            noOwner++;
                        }
                    }

                    // Not loaded (or couldn't resolve): ensure ZDO owner + enqueue destroy (FX may not play if never loaded)
                    bool ok = false;
                    try
                    {
                        // Direct ZDO destroy for instances that are not loaded or could not be
                        // resolved; destruction effects need a live object, so none play here.
                        if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                        ok = zdo.IsOwner();
                    }
                    catch { ok = false; }

                    if (ok)
                    {
                        ForceDestroyZDO_AndEnqueue(zdo, "ZdoEmptyWatcher delay=0 notLoaded");
                        immediateDestroy++;
                    }
                    else noOwner++;
                }
            }

            // Finished with this prefab: advance to the next definition and reset the cursor and
            // list; after the last definition the pass ends.
            _zdoWatcherPrefabIndex++;
            _zdoWatcherSectorIndex = 0;
            _zdoWatcherZdos.Clear();

            if (_zdoWatcherPrefabIndex >= Defs.Length)
            {
                _zdoWatcherInProgress = false;
            }
        }

        private static int ComputeQuickHash(byte[] data)
        {
            // Cheap fingerprint: starts at 17, mixes in the length, then up to 16 bytes from the
            // front and up to 16 from the back, each step multiplying by 31 with wrapping
            // arithmetic. Bytes between the first and last 16 do not affect the result; the length
            // stored beside the hash is checked too.
            if (data == null || data.Length == 0) return 0;

            // Cheap non-crypto hash: mix length + first/last bytes.
            // Enough to invalidate cache if contents differ.
            unchecked
            {
                int h = 17;
                int len = data.Length;
                h = (h * 31) + len;

                int take = Mathf.Min(16, len);
                for (int i = 0; i < take; i++)
                    h = (h * 31) + data[i];

                // Back bytes come only from what the front loop left, so no byte is read twice:
                // length 20 gives 16 front and 4 back, and length 10 gives 10 front and none from
                // the back.
                int take2 = Mathf.Min(16, len - take);
                for (int i = 0; i < take2; i++)
                    h = (h * 31) + data[len - 1 - i];

                return h;
            }
        }

        private static bool ZdoInventoryIsEmptyDecoded_Cached(string rootPrefabName, ZDO zdo, out int decodedCount, out int itemsLen, out string itemsPreview)
        {
            // Decides emptiness from the stored item bytes without a loaded Container. Missing or
            // zero-length data counts as empty. Otherwise a cache hit needs equal length and
            // QuickHash; on a miss the bytes are loaded into a temporary Inventory sized from
            // config, 4 by 2 without config, and NrOfItems decides. Every outcome is cached, and a
            // decode exception is cached and returned as not empty.
            decodedCount = -1;
            itemsLen = -1;
            itemsPreview = "";

            if (zdo is null) return false;

            EnsureZdoVarHashes();

            byte[] dataRaw = null;
            try
            {
                if (_hashItems != 0) dataRaw = zdo.GetByteArray(_hashItems, null);
            }
            catch { dataRaw = null; }

            itemsLen = dataRaw != null ? dataRaw.Length : 0;

            // Empty if no stored items data.
            if (dataRaw == null || dataRaw.Length == 0)
            {
                // An empty result is cached as well, which refreshes its LastTouchTime each pass.
                decodedCount = 0;

                // cache small result too
                var emptyKey = zdo.m_uid;
                var emptyEntry = new ItemsCacheEntry
                {
                    ItemsLen = 0,
                    QuickHash = 0,
                    IsEmpty = true,
                    DecodedCount = 0,
                    LastTouchTime = Time.time
                };
                _itemsCache[emptyKey] = emptyEntry;

                return true;
            }

            // Cache key is the ZDOID; we also keep len+hash to detect changes.
            int qh = ComputeQuickHash(dataRaw);

            // A changed length or hash means the contents changed, so the entry is decoded again
            // and replaced.
            if (_itemsCache.TryGetValue(zdo.m_uid, out var cached))
            {
                if (cached.ItemsLen == itemsLen && cached.QuickHash == qh)
                {
                    // A hit refreshes LastTouchTime so containers the watcher keeps seeing stay
                    // cached.
                    cached.LastTouchTime = Time.time;
                    _itemsCache[zdo.m_uid] = cached;

                    decodedCount = cached.DecodedCount;
                    return cached.IsEmpty;
                }
            }

            // Decode into a temporary inventory.
            try
            {
                int w = 4, h = 2;
                if (WaterContainerConfig.TryGet(rootPrefabName, out var cfg))
                {
                    try { w = Mathf.Max(1, cfg.ContainerWidth.Value); } catch { }
                    try { h = Mathf.Max(1, cfg.ContainerHeight.Value); } catch { }
                }

                // The temporary inventory takes its size from current config; it is only read for
                // its item count and is not attached to any object.
                Inventory inventory = new Inventory("HH_tmp", null, w, h);
                var pkg = new ZPackage(dataRaw);
                inventory.Load(pkg);

                int decoded;
                try { decoded = inventory.NrOfItems(); } catch { decoded = 0; }

                decodedCount = decoded;
                // Empty means zero decoded items; an exception from NrOfItems counts as zero.
                bool isEmpty = (decoded == 0);

                var entry = new ItemsCacheEntry
                {
                    ItemsLen = itemsLen,
                    QuickHash = qh,
                    IsEmpty = isEmpty,
                    DecodedCount = decoded,
                    LastTouchTime = Time.time
                };
                _itemsCache[zdo.m_uid] = entry;

                return isEmpty;
            }
            catch
            {
                // Decode fail should be treated as "not provably empty" to avoid nuking real loot.
                decodedCount = -2;

                var entry = new ItemsCacheEntry
                {
                    ItemsLen = itemsLen,
                    QuickHash = qh,
                    IsEmpty = false,
                    DecodedCount = decodedCount,
                    LastTouchTime = Time.time
                };
                _itemsCache[zdo.m_uid] = entry;

                return false;
            }
        }

        private static bool TryMarkKilled_AndDecrementCountIfNeeded(ZDO zdo, string prefab, long destroyAtS, string reason, ZNetView nvMaybe = null)
        {
            // Sets the killed flag and DestroyAt once per ZDO and lowers the prefab's world count
            // by one, not below zero. A ZDO already marked returns false with nothing changed, so
            // repeated calls from the close hook, watcher, TTL purge and Destructible prefix lower
            // the count only once.
            if (zdo is null || string.IsNullOrEmpty(prefab)) return false;

            int killed = 0;
            // A failed read leaves killed at 0, so the object is treated as not yet marked.
            try { killed = zdo.GetInt(ZdoKey_Killed, 0); } catch { }

            // Already marked killed: do NOT decrement again

if (killed == 1) return false;

// Ensure server ownership BEFORE mutating ZDO state
EnsureServerOwnership(nvMaybe, zdo, "MarkKilled(" + reason + ")");

            // Mark killed and persist scheduled purge time
            try { zdo.Set(ZdoKey_Killed, 1); zdo.Set(ZdoKey_DestroyAt, destroyAtS); } catch { }

            // Decrement count at mark time
            if (WorldCounts.TryGetValue(prefab, out int cur))
            {
                // A count of 0 stays 0, and a prefab with no entry is left without one.
                int next = Mathf.Max(0, cur - 1);
                WorldCounts[prefab] = next;
                LogPerf($"WorldCounts DEC prefab={prefab} {cur}->{next} reason={reason} uid={zdo.m_uid}");
            }

            // Remove cached items fingerprint to avoid leaks
            _itemsCache.Remove(zdo.m_uid);

            return true;
        }

        private static void TryPurgeExpiredOrKilledShipwreckZDOs()
        {
            // Pass over all world ZDOs of each definition's prefab, started every 30 s and resumed
            // each tick like the watcher. Killed ZDOs whose DestroyAt is due are destroyed
            // directly; unkilled ones past the TTL and grace are marked and destroyed. ZDOs whose
            // instance FindInstance reports loaded are not destroyed here and are left to the
            // loaded paths, so this mainly clears objects in unloaded areas.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (ZDOMan.instance == null) return;

            float now = Time.time;

            if (!PurgeInProgress)
            {
                if (now < NextTtlScanTime) return;

                NextTtlScanTime = now + Shipwreck_TtlScanInterval_Seconds;

                PurgeInProgress = true;
                PurgePrefabIndex = 0;
                PurgeSectorIndex = 0;
                PurgeZdos.Clear();
            }

            string rootPrefab = null;
            while (PurgePrefabIndex < Defs.Length)
            {
                WaterContainerDef def = Defs[PurgePrefabIndex];
                if (def != null && !string.IsNullOrEmpty(def.Prefab))
                {
                    rootPrefab = def.Prefab;
                    break;
                }
                PurgePrefabIndex++;
            }

            if (string.IsNullOrEmpty(rootPrefab))
            {
                PurgeInProgress = false;
                return;
            }

            bool complete2 = false;
            // Uses the same resumable collector as the watcher but with its own list and cursor,
            // so the two passes do not disturb each other.
            try { complete2 = ZDOMan.instance.GetAllZDOsWithPrefabIterative(rootPrefab, PurgeZdos, ref PurgeSectorIndex); }
            catch
            {
                // If engine changes break this helper, fail safe.
                PurgeInProgress = false;
                return;
            }

            // The list is processed only when the whole prefab has been collected.
            if (!complete2) return;

            long nowS = GetNowSeconds();
            // 15 minutes gives 900 s of age, and 2 minutes gives 120 s since last seen.
            long ttlSeconds = (long)Mathf.RoundToInt((float)Shipwreck_TTL_Minutes * 60f);
            long graceSeconds = (long)Mathf.RoundToInt((float)Shipwreck_Grace_Minutes * 60f);

            for (int i = 0; i < PurgeZdos.Count; i++)
            {
                ZDO zdo = PurgeZdos[i];
                if (zdo is null) continue;

                int killed = 0;
                long destroyAt = 0L;

                try { killed = zdo.GetInt(ZdoKey_Killed, 0); } catch { }

                if (killed == 1)
                {
                    try { destroyAt = zdo.GetLong(ZdoKey_DestroyAt, 0L); } catch { }

                    // Due when DestroyAt is unset or past; a future DestroyAt is left for a later
                    // pass.
                    if (destroyAt <= 0L || nowS >= destroyAt)
                    {
                        // Never purge ZDOs that are still loaded; the loaded path handles them
                        GameObject live2 = null;
                        try { live2 = ZNetScene.instance.FindInstance(zdo.m_uid); } catch { live2 = null; }
                        if (live2 != null) continue;

                        ForceDestroyZDO_AndEnqueue(zdo, "TTL killed=1 due");
                    }
                    continue;
                }

                long spawnTime = 0L;
                long lastSeenTime = 0L;

                try
                {
                    spawnTime = zdo.GetLong(ZdoKey_SpawnTime, 0L);
                    lastSeenTime = zdo.GetLong(ZdoKey_LastSeenTime, 0L);
                }
                catch { continue; }

                // Missing timestamps are backfilled with now and the ZDO is spared this pass, so
                // its TTL counts from here.
                if (spawnTime <= 0L)
                {
                    try { zdo.Set(ZdoKey_SpawnTime, nowS); } catch { }
                    try { zdo.Set(ZdoKey_LastSeenTime, nowS); } catch { }
                    continue;
                }

                if (lastSeenTime <= 0L)
                {
                    try { zdo.Set(ZdoKey_LastSeenTime, nowS); } catch { }
                    continue;
                }

                // Example: spawned at 1000, last seen at 1300, now 1950: age 950 is at least 900
                // and unseen 650 is at least 120, so it is purged; had it been seen at 1900,
                // unseen would be 50 and it would stay.
                long ageS = nowS - spawnTime;
                long unseenS = nowS - lastSeenTime;

                if (ageS >= ttlSeconds && unseenS >= graceSeconds)
                {
                    GameObject live = null;
                    try { live = ZNetScene.instance.FindInstance(zdo.m_uid); } catch { live = null; }
                    if (live != null) continue;

                    // Marking first lowers the world count before the ZDO disappears.
                    TryMarkKilled_AndDecrementCountIfNeeded(zdo, rootPrefab, nowS, "TTL expired");
                    ForceDestroyZDO_AndEnqueue(zdo, "TTL expired");
                }
            }

            // Advance to the next definition; after the last one the pass ends until the next 30
            // second start.
            PurgePrefabIndex++;
            PurgeSectorIndex = 0;
            PurgeZdos.Clear();

            if (PurgePrefabIndex >= Defs.Length)
            {
                PurgeInProgress = false;
            }
        }

        private static void ForceDestroyZDO_AndEnqueue(ZDO zdo, string reason)
        {
            // Takes ZDO ownership for this session if needed and calls ZDOMan.DestroyZDO only when
            // owned; the items cache entry is dropped either way.
            if (zdo is null) return;
            if (ZDOMan.instance == null) return;

            try { if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID()); } catch { }

            try
            {
                if (zdo.IsOwner())
                {
                    ZDOMan.instance.DestroyZDO(zdo);
                    LogDestroy($"server Enqueued DestroyZDO reason={reason} uid={zdo.m_uid}");
                }
                else
                {
                    LogDestroy($"server DestroyZDO NOT_OWNER reason={reason} uid={zdo.m_uid}");
                }
            }
            catch { }

            _itemsCache.Remove(zdo.m_uid);
        }

        // Replaces the container's default drops with the configured loot table.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Container), "AddDefaultItems")]
        static void Container_AddDefaultItems_Prefix(Container __instance)
        {
            // Runs before the container adds its default items, only on the server that owns the
            // root view, and swaps the drop list for entries parsed from the configured loot table
            // of a target prefab. Each non-blank line not starting with # or // is read as
            // prefab,stackMin,stackMax,weight; lines with fewer fields, numbers that do not parse,
            // or an unknown item prefab are skipped. Example: Wood,5,20,1.5 becomes a drop of 5 to
            // 20 Wood with weight 1.5.
            if (__instance == null) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            // Child containers reach the root view through m_rootObjectOverride, set in
            // Container_Awake_Patch; otherwise the nearest ZNetView up the hierarchy is used.
            ZNetView rootNv = __instance.m_rootObjectOverride != null ? __instance.m_rootObjectOverride : __instance.GetComponentInParent<ZNetView>();
            if (rootNv == null || !rootNv.IsValid() || !rootNv.IsOwner()) return;

            ObjectDB odb = ObjectDB.instance;
            if (odb == null) return;

            string rootPrefab = Utils.GetPrefabName(rootNv.gameObject.name);
            if (!WaterContainerConfig.TargetPrefabs.Contains(rootPrefab)) return;

            if (!WaterContainerConfig.TryGet(rootPrefab, out WaterContainerConfig.WaterSpawnConfig cfg)) return;
            DropTable dt = __instance.m_defaultItems;
            if (dt == null) return;

            string lootText = cfg.LootTable?.Value ?? string.Empty;
            // A blank loot table leaves the prefab's own drops untouched.
            if (string.IsNullOrWhiteSpace(lootText)) return;

            string[] lines = lootText.Split(new[] {'\r', '\n'}, StringSplitOptions.RemoveEmptyEntries);
            if (dt.m_drops == null) dt.m_drops = new List<DropTable.DropData>();
            // Existing drops are cleared before parsing, so a table whose lines all fail to parse
            // leaves the container with no drops.
            dt.m_drops.Clear();

            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#") || line.StartsWith("//")) continue;

                // Fields beyond the fourth are ignored.
                string[] parts = line.Split(',');
                if (parts.Length < 4) continue;

                string prefabName = parts[0].Trim();
                if (!int.TryParse(parts[1].Trim(), out int stackMin)) continue;
                if (!int.TryParse(parts[2].Trim(), out int stackMax)) continue;
                // Invariant culture makes a decimal point parse the same on any system locale.
                if (!float.TryParse(parts[3].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float weight)) continue;

                GameObject itemPrefab = odb.GetItemPrefab(prefabName);
                if (itemPrefab == null) continue;

                // Minimum raised to at least 1, maximum to at least the parsed minimum, weight to
                // at least 0.
                DropTable.DropData drop = new DropTable.DropData
                {
                    m_item = itemPrefab,
                    m_stackMin = Mathf.Max(1, stackMin),
                    m_stackMax = Mathf.Max(stackMin, stackMax),
                    m_weight = Mathf.Max(0f, weight),
                    m_dontScale = false
                };

                dt.m_drops.Add(drop);
            }
}

        // =========================
        // Registry component (tracks loaded instances)
        // =========================
        private class WaterContainerRegistryComponent : MonoBehaviour
        {
            /// <summary>
            /// Kept so OnDestroy can unregister the same id that Awake registered; Uid stays
            /// default when Awake returned early, and OnDestroy then does nothing.
            /// </summary>
            private ZNetView NView;
            private ZDOID Uid;
            private string Prefab;

            private void Awake()
            {
                // Registers this object's ZDO id and view in LoadedShipwrecks when the prefab has
                // a definition; invalid views or missing ZDOs are not registered, and exceptions
                // are swallowed.
                try
                {
                    NView = GetComponent<ZNetView>();
                    if (NView == null || !NView.IsValid()) return;

                    Prefab = Utils.GetPrefabName(gameObject.name);
                    if (!DefByPrefab.ContainsKey(Prefab)) return;

                    ZDO zdo = null;
                    try { zdo = NView.GetZDO(); } catch { }
                    if (zdo is null) return;

                    Uid = zdo.m_uid;
                    RegisterLoadedShipwreck(Uid, NView, Prefab);
                }
                catch { }
            }

            private void OnDestroy()
            {
                // Removes the registry entry when the object is destroyed, such as on unload.
                try
                {
                    if (Uid != default(ZDOID))
                        UnregisterLoadedShipwreck(Uid);
                }
                catch { }
            }
        }

        // =========================
        // Pin component (Minimap.PinData)
        // =========================
        private class WaterContainerPinComponent : MonoBehaviour
        {
            /// <summary>
            /// Set by AttachPinComponent right after AddComponent, before the first Update reads
            /// them.
            /// </summary>
            public string PinSprite;
            public string PinText;
            public bool PinAnimate;
            public bool PinDoubleSize;

            /// <summary>
            /// The live minimap pin, or null until one is created; m_save is set false on creation,
            /// so the pin is not kept with saved map data.
            /// </summary>
            private Minimap.PinData Pin;

            private const float PinUpdateInterval_Seconds = 5f;
            private float NextPinUpdateTime;

            private void Update()
            {
                // Each frame: if the feature is disabled, removes the pin and destroys this
                // component; without a pin it retries creation every frame; with a pin it moves it
                // to the object's position every 5 s, so the map can lag movement by up to 5 s.
                if (!WaterContainerConfig.IsEnabled())
                {
                    if (Pin != null && Minimap.instance != null)
                    {
                        Minimap.instance.RemovePin(Pin);
                        Pin = null;
                    }
                    Destroy(this);
                    return;
                }

                float now = Time.time;

                if (Pin != null)
                {
                    if (now < NextPinUpdateTime) return;
                    NextPinUpdateTime = now + PinUpdateInterval_Seconds;
                    Pin.m_pos = transform.position;
                    return;
                }

                TryCreatePin();
            }

            private void TryCreatePin()
            {
                // Needs a non-empty sprite name, a minimap, and a non-null sprite registered under
                // that name in PinSprites; any missing piece returns, and the next frame tries
                // again.
                if (string.IsNullOrEmpty(PinSprite)) return;
                if (Minimap.instance == null) return;
                if (PinSprites == null) return;

                if (!PinSprites.TryGetValue(PinSprite, out Sprite sprite) || sprite == null) return;

                Vector3 pos = transform.position;

                // Created with PinType.None and the label, then given the custom icon and display
                // flags.
                Minimap.PinData newPin = Minimap.instance.AddPin(
                    pos,
                    Minimap.PinType.None,
                    PinText ?? "",
                    false,
                    false,
                    0L,
                    default
                );

                newPin.m_icon = sprite;
                newPin.m_animate = PinAnimate;
                newPin.m_doubleSize = PinDoubleSize;
                newPin.m_save = false;

                Pin = newPin;
                NextPinUpdateTime = Time.time + PinUpdateInterval_Seconds;
            }

            private void OnDestroy()
            {
                // Removes the pin when the object is destroyed so it does not outlive the object.
                if (Pin != null && Minimap.instance != null)
                    Minimap.instance.RemovePin(Pin);
            }
        }

        /// <summary>
        /// Sprites looked up case-insensitively by the definitions' PinSprite names; until a
        /// matching entry exists, pin components keep retrying.
        /// </summary>
        public static Dictionary<string, Sprite> PinSprites = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        // =========================
        // Registry/cache
        // =========================
        private static readonly Dictionary<string, WaterContainerDef> DefByPrefab =
            new Dictionary<string, WaterContainerDef>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Cached count of non-killed objects per prefab: rebuilt by rescans, raised on spawn and
        /// lowered on kill marking.
        /// </summary>
        private static readonly Dictionary<string, int> WorldCounts =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reflection handle used by Container_Awake_Patch to give child containers the parent's
        /// view.
        /// </summary>
        private static readonly FieldInfo Container_m_nview_Field =
            AccessTools.Field(typeof(Container), "m_nview");

        /// <summary>
        /// Separate collection lists for the purge pass, which spans several ticks, and the count
        /// rescan, which completes within one call.
        /// </summary>
        private static readonly System.Collections.Generic.List<ZDO> PurgeZdos =
            new System.Collections.Generic.List<ZDO>(256);

        private static readonly System.Collections.Generic.List<ZDO> WorldCountZdos =
            new System.Collections.Generic.List<ZDO>(256);

        /// <summary>
        /// Layers treated as solid by the ground raycasts and the overlap capsule.
        /// </summary>
        private static readonly int SolidMask =
            LayerMask.GetMask("Default", "static_solid", "piece", "piece_nonsolid", "vehicle", "terrain");

        // -------------------------
        // Server startup grace (CheckInterval-based spawns only)
        // World enters -> timers start -> player context may be temporarily invalid.
        // During grace we don't attempt spawns; the existing catch-up logic resumes after grace.
        // -------------------------
        private static float ServerWorldEnterTime = -1f;

        /// <summary>
        /// Loaded defined objects by ZDO id, maintained by the registry component's Awake and
        /// OnDestroy and swept of invalid views periodically.
        /// </summary>
        private static readonly Dictionary<ZDOID, ZNetView> LoadedShipwrecks =
            new Dictionary<ZDOID, ZNetView>(256);

        /// <summary>
        /// Player or peer positions rebuilt each tick, used as spawn centers and for the seen
        /// radius.
        /// </summary>
        private static readonly List<Vector3> OriginPositions = new List<Vector3>(32);

        /// <summary>
        /// Reflection handle for the peer reference position, used when there are no Player
        /// objects.
        /// </summary>
        private static readonly FieldInfo ZNetPeer_m_refPos_Field =
            AccessTools.Field(typeof(ZNetPeer), "m_refPos");

        private static int _dedLastPlayers = -999;
        private static int _dedLastPeers = -999;
        private static int _dedLastOriginPos = -999;

        private static void HandleContainerClosed(Container container)
        {
            // Server handling of a closed container: if its inventory is now empty and the root
            // prefab is a target with a definition, the object is marked killed with DestroyAt now
            // plus the rounded-up DestroyDelay, and destroyed at once when that delay is zero.
            // Example: a crate (delay 0) is destroyed on close, while a ship piece (delay 60)
            // stays and the destroy scan removes it a minute later.
            if (container == null) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            BuildDefCache();

            // Resolves the root view the same way as the loot prefix: the override set for child
            // containers, otherwise the nearest parent view.
            ZNetView nv = container.m_rootObjectOverride != null ? container.m_rootObjectOverride : container.GetComponentInParent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;

            string prefab = Utils.GetPrefabName(nv.gameObject.name);
            if (!WaterContainerConfig.TargetPrefabs.Contains(prefab)) return;
            if (!DefByPrefab.TryGetValue(prefab, out WaterContainerDef def)) return;

            Inventory inv = container.GetInventory();
            // A container with any item left is ignored here; the watcher marks it later once it
            // is empty.
            if (inv is null || inv.NrOfItems() != 0) return;

            ZDO zdo = null;
            try { zdo = nv.GetZDO(); } catch { }
            if (zdo is null) return;

            // Delay rounding matches the watcher, so both paths compute the same DestroyAt for the
            // same moment.
            long nowS2 = GetNowSeconds();
            long purgeAt2 = 0L;
            if (def.DestroyDelay > 0f) purgeAt2 = (long)Mathf.CeilToInt(def.DestroyDelay);
            long destroyAtS2 = nowS2 + purgeAt2;

            bool changed = TryMarkKilled_AndDecrementCountIfNeeded(zdo, prefab, destroyAtS2, "ContainerEmpty", nv);

            LogDestroy($"server ContainerEmpty MARK_KILLED prefab={prefab} uid={zdo.m_uid} delay={def.DestroyDelay:0.00} destroyAt={destroyAtS2} now={nowS2} changed={changed}");

            // Immediate destroy only if delay==0
            if (purgeAt2 <= 0L)
            {
                // Immediate destroy happens only when the server owns the view; otherwise the
                // scheduled destroy scan or the watcher handles it later.
                EnsureServerOwnership(nv, zdo, "ContainerEmptyImmediate");
                if (nv.IsOwner())
                {
                    DestroyKilledObjectWithFx(nv, prefab, "ContainerEmpty delay=0");
                }
            }
        }

        // =========================
        // Harmony patches
        // =========================

        // -------------------------
        // PATCH: Destructible.Destroy (prefix) - mark + count decrement (server only)
        // -------------------------
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Destructible), "Destroy")]
        private static void Destructible_Destroy_Prefix(Destructible __instance, HitData hit)
        {
            // Runs before a target prefab's Destructible is destroyed on the server and marks its
            // ZDO killed with DestroyAt 0, lowering the world count once. When
            // DestroyKilledObjectWithFx triggered the call, the ZDO is already killed and nothing
            // changes.
            if (__instance == null) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            ZNetView nv = null;
            try { nv = __instance.GetComponent<ZNetView>(); } catch { }
            if (nv == null || !nv.IsValid()) return;

            GameObject go = nv.gameObject;
            if (go == null) return;

            // Target prefabs come from the config list, not from DefByPrefab.
            string prefab = Utils.GetPrefabName(go.name);
            if (!WaterContainerConfig.TargetPrefabs.Contains(prefab)) return;

            ZDO zdo = null;
            try { zdo = nv.GetZDO(); } catch { }
            if (zdo == null) return;

            string hitType = (hit != null) ? hit.m_hitType.ToString() : "null";
            LogDestroy($"server Destructible.Destroy PREFIX prefab={prefab} uid={zdo.m_uid} nvIsOwner={nv.IsOwner()} zdoIsOwner={zdo.IsOwner()} hit={hitType}");

            // mark+count happen at destroy time
            TryMarkKilled_AndDecrementCountIfNeeded(zdo, prefab, 0L, "Destructible.Destroy", nv);
        }

        // -------------------------
        // PATCH: InventoryGui.Hide (if container closes while GUI open)
        // -------------------------
        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        static class InventoryGui_Hide_Patch
        {
            static void Prefix(InventoryGui __instance, out Container __state)
            {
                // Captures the open container before Hide runs; Harmony passes this __state value
                // on to Postfix.
                __state = __instance != null ? __instance.m_currentContainer : null;
            }

            static void Postfix(Container __state)
            {
                // Close handling runs only when a container was open; HandleContainerClosed itself
                // returns on clients.
                if (__state == null) return;
                HandleContainerClosed(__state);
            }
        }

        // -------------------------
        // PATCH: Container.Awake - root override for child containers of target prefabs
        // -------------------------
        [HarmonyPatch(typeof(Container), "Awake")]
        static class Container_Awake_Patch
        {
            static void Prefix(Container __instance)
            {
                // For containers of target prefabs that have no ZNetView of their own, points
                // m_rootObjectOverride and, through reflection, m_nview at the parent's view
                // before Container.Awake runs, so the container works through the parent's view.
                // Values already set are kept.
                if (__instance == null) return;

                // Only parented inventories need the root override; containers with their own ZNetView are left alone.
                if (__instance.GetComponent<ZNetView>() != null) return;

                // The parent's view must be valid; otherwise the container is left as it is.
                ZNetView parentNv = __instance.GetComponentInParent<ZNetView>();
                if (parentNv == null || !parentNv.IsValid()) return;

                string prefab = null;
                try { prefab = Utils.GetPrefabName(parentNv.gameObject.name); } catch { prefab = null; }
                if (string.IsNullOrEmpty(prefab)) return;

                if (!WaterContainerConfig.TargetPrefabs.Contains(prefab)) return;

                if (__instance.m_rootObjectOverride == null)
                    __instance.m_rootObjectOverride = parentNv;

                // The field handle may be null if reflection found no such field, and then only
                // the override is set.
                if (Container_m_nview_Field != null)
                {
                    ZNetView existing = Container_m_nview_Field.GetValue(__instance) as ZNetView;
                    if (existing == null)
                        Container_m_nview_Field.SetValue(__instance, parentNv);
                }
            }
        }

        // -------------------------
        // Dev Logging (editable)
        // -------------------------
        private static class DevLog
        {
            public const bool Enabled = false;
            public const bool SpawnTimers = true;
            public const bool SpawnAttempts = true;
            public const bool Destruction = true;
            public const bool StateReset = true;
            public const bool Perf = true;
            public const bool Dedicated = true;
            public const bool ZdoEmptyWatcher = false;
            public const bool ZdoEmptyWatcherVerbose = false;
        }

        // -------------------------
        // Probe failure reasons / diagnostics
        // -------------------------
        private enum ShoreFail
        {
            /// <summary>
            /// Reasons IsFarEnoughFromShore reports for the first failing probe; None means all
            /// eight probes passed or the check did not run.
            /// </summary>
            None = 0,
            RaycastNoHit = 1,
            WorldGenNoHeight = 2,
            NoWaterVolumes = 3,
            NoActiveWaterVolume = 4,
            WaterBelowGround = 5,
            TooClose = 6,
        }

        private struct WaterDiag
        {
            /// <summary>
            /// Water volume counts seen by TryGetWaterSurfaceY: total, active, and with a collider
            /// whether active or not; -1 means not counted and -2 means reading the list threw.
            /// </summary>
            public int VolumesTotal;
            public int VolumesActive;
            public int VolumesWithCollider;
        }

        private enum WaterFail
        {
            /// <summary>
            /// Reasons TryGetWaterSpawnPoint rejects a candidate, listed in the order its checks
            /// run: ground lookup, water volumes, water above ground, depth bounds, shore ring.
            /// </summary>
            None = 0,
            RaycastNoHit = 1,
            WorldGenNoHeight = 2,
            WaterVolumesListEmpty = 3,
            NoActiveWaterVolume = 4,
            WaterBelowGround = 5,
            DepthTooShallow = 6,
            DepthTooDeep = 7,
            ShoreCheckFailed = 8,
            TooCloseToShore = 9,
        }
    }
}
