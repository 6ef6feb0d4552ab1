/*
 * Applies per-prefab tweaks for ships listed by name, with two independent patch sets. A
 * GameCamera.LateUpdate postfix sets the maximum boat camera distance to a configured value while
 * the local player steers a listed ship. It puts back the value captured on its first run
 * otherwise. ShipNetworkTuning replaces ZSyncTransform.ClientSync for listed ships on machines
 * that don't own the ship. Position is extrapolated from the ZDO velocity for a capped time, then
 * eased toward or snapped to that target. Rotation, body velocity and scale are then applied from
 * the ZDO. Ships not listed, or objects without a Ship component, run the original method
 * unchanged.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Artisan_Mastery
{
    public static class ShipHelmCameraZoomConfig
    {
        public const bool EnableLogs = false;

        /// <summary>
        /// Keys are compared ordinally with the object name minus its "(Clone)" suffix. Each value
        /// is written to m_maxDistanceBoat while that ship is controlled.
        /// </summary>
        public static readonly Dictionary<string, float> ShipCameraDistances =
            new Dictionary<string, float>(StringComparer.Ordinal)
            {
                // Prefab name, distance při řízení
                { "ShipGalleon_DO", 30f }
            };
    }

    /// <summary>
    /// Nastaví max boat distance pro kameru při řízení konkrétní lodě.
    /// Nepřejímá Speed ani Sensitivity – ponechává vanilla chování.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    public static class ShipHelmCameraZoom_GameCamera_LateUpdate_Patch
    {
        /// <summary>
        /// Static, so the first GameCamera seen with a local player provides the one saved value
        /// that every later restore uses.
        /// </summary>
        private static bool _initialized = false;
        private static float _originalBoatDistance = -1f;

        private static void Postfix(GameCamera __instance)
        {
            if (__instance == null)
                return;

            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            // Vanilla rozsah – uložíme jednou
            if (!_initialized)
            {
                // Captured before this postfix ever writes the field.
                _originalBoatDistance = __instance.m_maxDistanceBoat;
                _initialized = true;
            }

            // Null when the player is not steering. The distance is then put back.
            Ship currentShip = player.GetControlledShip();

            if (currentShip == null)
            {
                RestoreOriginal(__instance);
                return;
            }

            string shipPrefab = GetPrefabName(currentShip.gameObject);
            if (string.IsNullOrEmpty(shipPrefab))
            {
                RestoreOriginal(__instance);
                return;
            }

            if (ShipHelmCameraZoomConfig.ShipCameraDistances.TryGetValue(shipPrefab, out float targetDistance))
            {
                // Skips the write when the value already matches within float tolerance.
                if (!Mathf.Approximately(__instance.m_maxDistanceBoat, targetDistance))
                {
                    __instance.m_maxDistanceBoat = targetDistance;
                }
            }
            else
            {
                RestoreOriginal(__instance);
            }
        }

        private static void RestoreOriginal(GameCamera cam)
        {
            // Before the first capture there is nothing to restore.
            if (!_initialized)
                return;

            if (!Mathf.Approximately(cam.m_maxDistanceBoat, _originalBoatDistance))
            {
                cam.m_maxDistanceBoat = _originalBoatDistance;
            }
        }

        /// <summary>
        /// Cuts the name at "(Clone)". For example, "ShipGalleon_DO(Clone)" becomes
        /// "ShipGalleon_DO". A name without the suffix is returned as is.
        /// </summary>
        private static string GetPrefabName(GameObject go)
        {
            if (go == null)
                return null;

            string name = go.name;
            int cloneIndex = name.IndexOf("(Clone)");
            if (cloneIndex >= 0)
                name = name.Substring(0, cloneIndex);

            return name;
        }
    }

    /// <summary>
    /// Jednoduché, stabilní zlepšení pozice lodě pro konkrétní ship prefaby.
    /// Řeší hlavně galeonu, protože je dlouho vidět po cestě a má dlouhý corpus.
    /// </summary>
    public static class ShipNetworkTuning
    {
        /// <summary>
        /// As a constant false, Log returns before building or printing any message.
        /// </summary>
        private const bool DebugLogs = false; // nastav true jen při debugu

        // Potřebné pro podání horní konfiguraci uvnitř funkce
        private sealed class ShipSyncConfig
        {
            public string PrefabName;
            public float SnapThreshold;
            public float PredictionCap; // ! bacha, moc high hodnota zvýrazní před lodí efekty předbíhání - ghost né? ( u mne 1 super )
        }

        // Sem dej jen konkrétní prefaby, které chceš mít smooth.
        private static readonly List<ShipSyncConfig> ShipConfigs = new List<ShipSyncConfig>
        {
            new ShipSyncConfig
            {
                // Matched ordinally against the trimmed, clone-stripped name. The first matching
                // entry is used.
                PrefabName     = "ShipGalleon_DO",
                SnapThreshold = 10.0f,
                PredictionCap = 1.0f,
            }
        };

        private static void Log(string msg)
        {
            if (!DebugLogs) return;
            Debug.Log("[ShipNetworkTuning] " + msg);
        }

        // Originální private pole z ZSyncTransform
        private static readonly AccessTools.FieldRef<ZSyncTransform, ZNetView> F_m_nview =
            AccessTools.FieldRefAccess<ZSyncTransform, ZNetView>("m_nview");

        /// <summary>
        /// By-reference accessors to ZSyncTransform's private state, built once. The replacement
        /// reads its flags through them and updates its frame stamp, data revision, prediction
        /// timer and temp flag in place.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZSyncTransform, Rigidbody> F_m_body =
            AccessTools.FieldRefAccess<ZSyncTransform, Rigidbody>("m_body");

        private static readonly AccessTools.FieldRef<ZSyncTransform, bool> F_m_syncPosition =
            AccessTools.FieldRefAccess<ZSyncTransform, bool>("m_syncPosition");

        private static readonly AccessTools.FieldRef<ZSyncTransform, bool> F_m_syncRotation =
            AccessTools.FieldRefAccess<ZSyncTransform, bool>("m_syncRotation");

        private static readonly AccessTools.FieldRef<ZSyncTransform, bool> F_m_syncScale =
            AccessTools.FieldRefAccess<ZSyncTransform, bool>("m_syncScale");

        private static readonly AccessTools.FieldRef<ZSyncTransform, bool> F_m_syncBodyVelocity =
            AccessTools.FieldRefAccess<ZSyncTransform, bool>("m_syncBodyVelocity");

        private static readonly AccessTools.FieldRef<ZSyncTransform, bool> F_m_characterParentSync =
            AccessTools.FieldRefAccess<ZSyncTransform, bool>("m_characterParentSync");

        private static readonly AccessTools.FieldRef<ZSyncTransform, bool> F_m_isKinematicBody =
            AccessTools.FieldRefAccess<ZSyncTransform, bool>("m_isKinematicBody");

        private static readonly AccessTools.FieldRef<ZSyncTransform, int> F_m_lastUpdateFrame =
            AccessTools.FieldRefAccess<ZSyncTransform, int>("m_lastUpdateFrame");

        private static readonly AccessTools.FieldRef<ZSyncTransform, bool> F_m_haveTempRelPos =
            AccessTools.FieldRefAccess<ZSyncTransform, bool>("m_haveTempRelPos");

        private static readonly AccessTools.FieldRef<ZSyncTransform, Vector3> F_m_tempRelPos =
            AccessTools.FieldRefAccess<ZSyncTransform, Vector3>("m_tempRelPos");

        private static readonly AccessTools.FieldRef<ZSyncTransform, float> F_m_targetPosTimer =
            AccessTools.FieldRefAccess<ZSyncTransform, float>("m_targetPosTimer");

        private static readonly AccessTools.FieldRef<ZSyncTransform, uint> F_m_posRevision =
            AccessTools.FieldRefAccess<ZSyncTransform, uint>("m_posRevision");

        /// <summary>
        /// Returns an empty string for null or empty input. Otherwise it cuts at "(Clone)" and
        /// trims. For example, "ShipGalleon_DO(Clone)" becomes "ShipGalleon_DO".
        /// </summary>
        private static string NormalizePrefabName(string objectName)
        {
            if (string.IsNullOrEmpty(objectName))
                return string.Empty;

            string name = objectName;

            // "(Clone)" suffix - bere jen prefix "ShipGalleon", ne "ShipGalleon(Clone)"
            int cloneIndex = name.IndexOf("(Clone)", StringComparison.Ordinal);
            if (cloneIndex >= 0)
                name = name.Substring(0, cloneIndex);

            return name.Trim();
        }

        /// <summary>
        /// Requires a Ship component on the same GameObject as the sync component. It then scans
        /// the config list linearly by name.
        /// </summary>
        private static bool TryGetConfig(
            ZSyncTransform sync,
            out ShipSyncConfig config,
            out Ship ship)
        {
            config = null;
            ship = null;

            if (sync == null)
                return false;

            ship = sync.GetComponent<Ship>();
            if (ship == null)
                return false;

            string prefab = NormalizePrefabName(ship.gameObject.name);

            for (int i = 0; i < ShipConfigs.Count; i++)
            {
                ShipSyncConfig c = ShipConfigs[i];
                if (string.Equals(c.PrefabName, prefab, StringComparison.Ordinal))
                {
                    config = c;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Moves the transform toward the ZDO position plus a velocity extrapolation. It leaves the
        /// transform untouched when character parent sync is on and the ZDO has an owner.
        /// </summary>
        private static void ApplyCustomShipPositionSync(
            ZSyncTransform sync,
            ZDO zdo,
            Rigidbody body,
            float dt,
            ShipSyncConfig config,
            out bool usedLocalRotation)
        {
            usedLocalRotation = false;

            // nechaváme child syncing právě tak jako vanilla kód má v ClientSync
            if (F_m_characterParentSync.Invoke(sync) && zdo.HasOwner())
            {
                return;
            }

            // Clears the temp relative position flag on every call that gets past the early
            // return.
            F_m_haveTempRelPos.Invoke(sync) = false;

            // basic target = na owneru "server", na non-owneru "client"
            Vector3 targetPos = zdo.GetPosition();

            // Pokud position zprávu set, reset predikce , 
            if (zdo.DataRevision != F_m_posRevision.Invoke(sync))
            {
                // New data means a fresh position, so extrapolation restarts from zero time.
                F_m_posRevision.Invoke(sync) = zdo.DataRevision;
                F_m_targetPosTimer.Invoke(sync) = 0f;
            }

            // Predikce dopředu na základě vaniilla velocity ZDO
            if (zdo.HasOwner())
            {
                // The timer grows by dt and is clamped. For example, with velocity (5,0,0) and the
                // timer at 0.4, the target is 2 m ahead. With a cap of 1.0 it is never more than 5
                // m ahead.
                float targetPosTimer = F_m_targetPosTimer.Invoke(sync) + dt;

                // jen malý cap
                targetPosTimer = Mathf.Min(targetPosTimer, config.PredictionCap);
                F_m_targetPosTimer.Invoke(sync) = targetPosTimer;

                Vector3 vel = zdo.GetVec3(ZDOVars.s_velHash, Vector3.zero);
                targetPos += vel * targetPosTimer;
            }

            Vector3 currentPos = sync.transform.position;
            float dist = Vector3.Distance(currentPos, targetPos);

            // Gaps of 1 mm or less are left alone.
            if (dist <= 0.001f)
                return;

            // Each call closes 20% of the gap, not scaled by dt. For example, a 5 m gap becomes 4
            // m. At 10 or more the position jumps straight to the target.
            if (dist < config.SnapThreshold)
            {
                sync.transform.position = Vector3.Lerp(
                    currentPos,
                    targetPos,
                    0.2f
                );
            }
            else
            {
                // Tvrdý snap při velké odchylce
                sync.transform.position = targetPos;

                Log(
                    "Hard snap applied to " + sync.gameObject.name +
                    " | dist=" + dist.ToString("0.000") +
                    " | threshold=" + config.SnapThreshold.ToString("0.000")
                );
            }

            if (body != null)
            {
                // Pushes the changed transform to the physics engine at once, so colliders and the
                // body match the new position before the next physics query.
                Physics.SyncTransforms();
            }
        }

        [HarmonyPatch]
        private static class ZSyncTransform_ClientSync_Patch
        {
            /// <summary>
            /// Looks up the private ClientSync method by name for Harmony.
            /// </summary>
            private static System.Reflection.MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(ZSyncTransform), "ClientSync");
            }

            /// <summary>
            /// Returning true runs the original ClientSync and false skips it. Unlisted ships,
            /// invalid views and a missing ZDO fall through to the original.
            /// </summary>
            private static bool Prefix(ZSyncTransform __instance, float dt)
            {
                if (!TryGetConfig(__instance, out ShipSyncConfig config, out Ship ship))
                    return true;

                ZNetView nview = F_m_nview.Invoke(__instance);
                if (nview == null || !nview.IsValid())
                    return true;

                ZDO zdo = nview.GetZDO();
                if (zdo == null)
                    return true;

                // Jen non-owner někdy, jako vanilla ClientSync
                if (zdo.IsOwner())
                    return false;

                int frame = Time.frameCount;
                // The frame stamp stops a second call in the same frame from applying the position
                // ease or rotation slerp twice.
                if (F_m_lastUpdateFrame.Invoke(__instance) == frame)
                    return false;

                F_m_lastUpdateFrame.Invoke(__instance) = frame;

                // Kinematic bodies are passed to the original, but only after the frame stamp has
                // been set.
                if (F_m_isKinematicBody.Invoke(__instance))
                    return true;

                Rigidbody body = F_m_body.Invoke(__instance);
                bool usedLocalRotation = false;

                if (F_m_syncPosition.Invoke(__instance))
                {
                    ApplyCustomShipPositionSync(
                        __instance,
                        zdo,
                        body,
                        dt,
                        config,
                        out usedLocalRotation
                    );
                }
                // Rotates halfway toward the target per call. For example, a 10° gap becomes 5°.
                if (F_m_syncRotation.Invoke(__instance) && !usedLocalRotation)
                {
                    Quaternion targetRot = zdo.GetRotation();
                    if (Quaternion.Angle(__instance.transform.rotation, targetRot) > 0.001f)
                    {
                        __instance.transform.rotation = Quaternion.Slerp(
                            __instance.transform.rotation,
                            targetRot,
                            0.5f // Rotation mám rád jemně nesnapit!
                        );
                    }
                }

                if (body != null)
                {
                    // Gravity is switched off on every custom pass.
                    body.useGravity = false;

                    // Copies linear and angular velocity from the ZDO when velocity sync is on and
                    // an owner exists. If both are at or below 0.01 the body is put to sleep.
                    // Without velocity sync, an awake body is zeroed and put to sleep.
                    if (F_m_syncBodyVelocity.Invoke(__instance) && nview.HasOwner())
                    {
                        Vector3 bodyVel = zdo.GetVec3(ZDOVars.s_bodyVelHash, Vector3.zero);
                        Vector3 bodyAVel = zdo.GetVec3(ZDOVars.s_bodyAVelHash, Vector3.zero);

                        if (bodyVel.magnitude > 0.01f || bodyAVel.magnitude > 0.01f)
                        {
                            body.linearVelocity = bodyVel;
                            body.angularVelocity = bodyAVel;
                        }
                        else
                        {
                            body.Sleep();
                        }
                    }
                    else if (!body.IsSleeping())
                    {
                        body.linearVelocity = Vector3.zero;
                        body.angularVelocity = Vector3.zero;
                        body.Sleep();
                    }
                }

                if (F_m_syncScale.Invoke(__instance))
                {
                    // A non-zero vector scale wins. Otherwise the uniform scalar is used, with the
                    // current x as its default, so a missing key leaves the scale unchanged.
                    Vector3 scale = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
                    if (scale != Vector3.zero)
                    {
                        __instance.transform.localScale = scale;
                    }
                    else
                    {
                        float scaleScalar = zdo.GetFloat(
                            ZDOVars.s_scaleScalarHash,
                            __instance.transform.localScale.x
                        );

                        if (!__instance.transform.localScale.x.Equals(scaleScalar))
                        {
                            __instance.transform.localScale = new Vector3(
                                scaleScalar,
                                scaleScalar,
                                scaleScalar
                            );
                        }
                    }
                }

                // Compiled in but silent while DebugLogs is false.
                Log(
                    "Custom sync for " + ship.gameObject.name +
                    " | snap=" + config.SnapThreshold.ToString("0.###") +
                    " | predictCap=" + config.PredictionCap.ToString("0.###")
                );

                // skip originální ZSyncTransform.ClientSync
                return false;
            }
        }
    }
}
