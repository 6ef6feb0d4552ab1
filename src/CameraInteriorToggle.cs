/*
 * Adds a camera override to the listed ship prefab and keeps it working across frames and crashes.
 * A ZNetScene postfix puts a CameraInteriorToggle on the prefab. Each instance collects its child
 * trigger boxes and, in LateUpdate, checks whether the local player's eye point is inside any of
 * them. On entering, it saves the camera's distance, min distance, fps offset and near clip to
 * fields and to PlayerPrefs, then forces near-first-person values, hides the player's renderers
 * and cancels camera smoothing every frame. On leaving, it restores the saved values and clears
 * the PlayerPrefs flag. A GameCamera.Awake postfix restores leftover PlayerPrefs values after a
 * crash, and a LateUpdate postfix reapplies the near clip while the shared flag is set.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Artisan_Mastery
{
    /// <summary>
    /// Attach as TOP-LEVEL component on ship PREFAB root.
    /// Triggers are CHILD GameObjects named "CameraTrigger*" (auto-hook by prefix).
    /// Each trigger: BoxCollider(IsTrigger=ON) + kinematic Rigidbody + CameraInteriorTrigger child-helper.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class CameraInteriorToggle_ZNetScene_Awake_Patch
    {
        /// <summary>
        /// Prefab names looked up in ZNetScene. Blank entries are skipped.
        /// </summary>
        private static readonly string[] TargetShipPrefabNames = new[]
        {
            "ShipGalleon_DO",
        };

        /// <summary>
        /// Runs after ZNetScene.Awake, so the prefabs are already registered. Because the component
        /// is added to the prefab itself, instances created from it carry the component too.
        /// </summary>
        private static void Postfix(ZNetScene __instance)
        {
            if (__instance == null)
                return;

            for (int i = 0; i < TargetShipPrefabNames.Length; i++)
            {
                string prefabName = TargetShipPrefabNames[i];
                if (string.IsNullOrWhiteSpace(prefabName))
                    continue;

                // A name with no registered prefab returns null and is skipped.
                GameObject prefab = __instance.GetPrefab(prefabName);
                if (prefab == null)
                    continue;

                // Already has the component, skip
                if (prefab.GetComponent<CameraInteriorToggle>() != null)
                    continue;

                prefab.AddComponent<CameraInteriorToggle>();
            }
        }
    }


    // === SAFETY: recover from crash while camera was shoved into the ship ===

    /// <summary>
    /// Safety valve for crashes:
    /// When Exit() wasn't executed due to a crash, the camera values saved in PlayerPrefs are still marked active.
    /// This restores distance/minDistance/fpsOffset/nearClip from PlayerPrefs on next GameCamera.Awake.
    /// </summary>
    internal static class CameraInteriorToggleSafety
    {
        /// <summary>
        /// A value of 1 means the forced camera values are in effect and the saved values under the
        /// keys below still wait to be restored.
        /// </summary>
        private const string KeyActive = "DO_CamToggle_Active";
        private const string KeySavedDistance = "DO_CamToggle_SavedDistance";
        private const string KeySavedMinDistance = "DO_CamToggle_SavedMinDistance";

        // Vector3: x y z
        private const string KeySavedFpsX = "DO_CamToggle_SavedFpsX";
        private const string KeySavedFpsY = "DO_CamToggle_SavedFpsY";
        private const string KeySavedFpsZ = "DO_CamToggle_SavedFpsZ";

        private const string KeySavedNearClip = "DO_CamToggle_SavedNearClip";

        /// <summary>
        /// Called by Enter only when it first captures the original values. Save() flushes at once,
        /// so the values survive even if the process dies before Exit runs.
        /// </summary>
        public static void MarkActive(float savedDistance, float savedMinDistance, Vector3 savedFpsOffset, float savedNearClip)
        {
            PlayerPrefs.SetInt(KeyActive, 1);
            PlayerPrefs.SetFloat(KeySavedDistance, savedDistance);
            PlayerPrefs.SetFloat(KeySavedMinDistance, savedMinDistance);

            PlayerPrefs.SetFloat(KeySavedFpsX, savedFpsOffset.x);
            PlayerPrefs.SetFloat(KeySavedFpsY, savedFpsOffset.y);
            PlayerPrefs.SetFloat(KeySavedFpsZ, savedFpsOffset.z);

            PlayerPrefs.SetFloat(KeySavedNearClip, savedNearClip);

            PlayerPrefs.Save();
        }

        /// <summary>
        /// Writes and saves only when the flag is set, so an Exit with nothing pending costs no
        /// disk write.
        /// </summary>
        public static void ClearActive()
        {
            if (PlayerPrefs.GetInt(KeyActive, 0) != 0)
            {
                PlayerPrefs.SetInt(KeyActive, 0);
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Returns false when no restore is pending. Otherwise it reads each saved value, falling
        /// back to 2, 0.5, a zero vector and 0.5 for any missing key. It writes them into the
        /// camera, clears the flag and returns true.
        /// </summary>
        public static bool TryRestoreIfStuck(GameCamera cam)
        {
            if (PlayerPrefs.GetInt(KeyActive, 0) == 0)
                return false;

            float savedDistance = PlayerPrefs.GetFloat(KeySavedDistance, 2.0f);
            float savedMinDistance = PlayerPrefs.GetFloat(KeySavedMinDistance, 0.5f);

            Vector3 savedFpsOffset = new Vector3(
                PlayerPrefs.GetFloat(KeySavedFpsX, 0f),
                PlayerPrefs.GetFloat(KeySavedFpsY, 0f),
                PlayerPrefs.GetFloat(KeySavedFpsZ, 0f));

            float savedNearClip = PlayerPrefs.GetFloat(KeySavedNearClip, 0.5f);

            // The same order Exit uses: min distance first, then distance, offset and near clip.
            CameraInteriorToggle.SetMinDistance(cam, savedMinDistance);
            CameraInteriorToggle.SetDistance(cam, savedDistance);
            CameraInteriorToggle.SetFpsOffset(cam, savedFpsOffset);
            CameraInteriorToggle.SetNearClipPlane(cam, savedNearClip);

            // konec: jednou obnov a zapomeň
            PlayerPrefs.SetInt(KeyActive, 0);
            PlayerPrefs.Save();

            return true;
        }
    }

    [HarmonyPatch(typeof(GameCamera), "Awake")]
    public static class CameraInteriorToggle_GameCamera_Awake_Patch
    {
        /// <summary>
        /// Runs when a GameCamera is created, which is before any toggle can Enter again in the new
        /// session. The return value is ignored.
        /// </summary>
        private static void Postfix(GameCamera __instance)
        {
            if (__instance == null)
                return;

            CameraInteriorToggleSafety.TryRestoreIfStuck(__instance);
        }
    }

    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    public static class CameraInteriorToggle_GameCamera_LateUpdate_Patch
    {
        private static void Postfix(GameCamera __instance)
        {
            if (__instance == null)
                return;

            // Does nothing unless some toggle has set the shared flag in Enter.
            CameraInteriorToggle.ApplyNearClipIfInteriorActive(__instance);
        }
    }


    /// <summary>
    /// One instance per ship object. It owns that ship's trigger list, its enter/exit state and the
    /// camera values it saved. The renderer state table and the interior flag are static and shared
    /// by all instances.
    /// </summary>
    public class CameraInteriorToggle : MonoBehaviour
    {
        private const string TriggerChildPrefix = "CameraTrigger";
        private const string TriggerLayerName = "Ignore Raycast";

        /// <summary>
        /// Values written into GameCamera's private fields while the player is inside. Both
        /// distances are below zero, and the fps offset lowers the view by 0.1 on Y.
        /// </summary>
        private const float ForcedDistance = -0.01f;
        private const float ForcedMinDistance = -1f;
        private const float ForcedNearClipPlane = 0.1f;

        private static readonly Vector3 ForcedFpsOffset = new Vector3(0f, -0.1f, 0f);

        private const float InsideEpsilonSqr = 0.0001f; // ~1cm

        /// <summary>
        /// Filled only in Awake. The starting capacity of 8 is only a size hint.
        /// </summary>
        private readonly List<BoxCollider> _boxes = new List<BoxCollider>(8);

        /// <summary>
        /// Count of trigger enters minus exits reported through NotifyInsideChanged. LateUpdate
        /// overwrites it with 1 or 0 whenever its geometric test forces a transition.
        /// </summary>
        private int _insideCount;
        private bool _active;

        /// <summary>
        /// Guards the saved values so they are captured once per enter/exit cycle. Without it, a
        /// second Enter would save the forced values as the originals.
        /// </summary>
        private bool _saved;
        private float _savedDistance;
        private float _savedMinDistance;
        private Vector3 _savedFpsOffset;
        private float _savedNearClipPlane;

        private GameCamera _camera;

        /// <summary>
        /// Keyed by renderer and holding its enabled state from before the first hide. Restoring
        /// sets each one back and empties the table.
        /// </summary>
        private static readonly Dictionary<Renderer, bool> HiddenRendererStates = new Dictionary<Renderer, bool>();

        /// <summary>
        /// By-reference accessors to private GameCamera fields, built once. Invoke(cam) can be read
        /// or assigned.
        /// </summary>
        private static readonly AccessTools.FieldRef<GameCamera, float> DistanceRef =
            AccessTools.FieldRefAccess<GameCamera, float>("m_distance");

        private static readonly AccessTools.FieldRef<GameCamera, float> MinDistanceRef =
            AccessTools.FieldRefAccess<GameCamera, float>("m_minDistance");

        private static readonly AccessTools.FieldRef<GameCamera, Vector3> FpsOffsetRef =
            AccessTools.FieldRefAccess<GameCamera, Vector3>("m_fpsOffset");

        private static readonly AccessTools.FieldRef<GameCamera, Vector3> PlayerPosRef =
            AccessTools.FieldRefAccess<GameCamera, Vector3>("m_playerPos");

        private static readonly AccessTools.FieldRef<GameCamera, Vector3> CurrentBaseOffsetRef =
            AccessTools.FieldRefAccess<GameCamera, Vector3>("m_currentBaseOffset");

        private static readonly AccessTools.FieldRef<GameCamera, Vector3> OffsetBaseVelRef =
            AccessTools.FieldRefAccess<GameCamera, Vector3>("m_offsetBaseVel");

        private static readonly AccessTools.FieldRef<GameCamera, Vector3> PlayerVelRef =
            AccessTools.FieldRefAccess<GameCamera, Vector3>("m_playerVel");

        // GLOBÁLNÍ flag: jakákoliv interiérová zóna je aktuálně v efektu.
        // Používá se pro nucené přetvrzení nearClipu na LateUpdate (i mimo LOD).
        private static bool s_anyInteriorActive;

        /// <summary>
        /// Triggers are hooked once. Children added later are not picked up.
        /// </summary>
        private void Awake()
        {
            HookAllTriggersByPrefix();
        }

        /// <summary>
        /// Reconciles state every frame from geometry, in addition to the trigger callbacks. It
        /// returns early with no local player or no hooked boxes.
        /// </summary>
        private void LateUpdate()
        {
            Player lp = Player.m_localPlayer;
            if (lp == null)
                return;

            if (_boxes.Count == 0)
                return;

            bool inside = IsLocalPlayerInsideAny(lp);

            // Force-enter override: cokoliv, co zastavilo letect na inside detekci, stejně nutí ON
            if (!_active && inside)
            {
                // The count is set to 1 so it matches the forced state, and a later
                // NotifyInsideChanged(false) then brings it to 0.
                _insideCount = 1;
                Enter();
            }

            // ON → OFF
            if (_active && !inside)
            {
                _insideCount = 0;
                Exit();
                // Returns right after restoring, so the tick below never reapplies forced values
                // on the exit frame.
                return;
            }

            // Also covers an Enter that failed because no GameCamera existed yet. It is retried
            // next frame.
            if (!_active)
                return;

            // TICK (držení v efektu)
            if (_camera == null)
                _camera = GameCamera.instance;

            if (_camera == null)
                return;

            // Hiding again each tick records and disables any renderer under the visual that was
            // not seen before. Renderers already recorded keep their first state.
            SetLocalPlayerRenderersHidden(true);

            // Rewritten every frame so the forced values persist while active. Smoothing is
            // snapped last, after the offsets are in place.
            SetMinDistance(_camera, ForcedMinDistance);
            SetDistance(_camera, ForcedDistance);
            SetFpsOffset(_camera, ForcedFpsOffset);

            SetNearClipPlane(_camera, ForcedNearClipPlane);
            SnapVanillaCameraSmoothing(_camera, lp);
        }

        /// <summary>
        /// Disabling or destroying the ship while the player is inside restores the camera and the
        /// player's visibility.
        /// </summary>
        private void OnDisable()
        {
            ForceExit();
        }

        private void OnDestroy()
        {
            ForceExit();
        }

        /// <summary>
        /// Looks only at direct children of this object. A child qualifies if its name starts with
        /// the prefix and it has a BoxCollider. Each one is made a trigger, moved to the named
        /// layer, given a kinematic gravity-free Rigidbody and a helper bound to this toggle, then
        /// added to _boxes.
        /// </summary>
        private void HookAllTriggersByPrefix()
        {
            _boxes.Clear();

            // NameToLayer returns -1 when the layer does not exist. The child's layer is then left
            // unchanged.
            int triggerLayer = LayerMask.NameToLayer(TriggerLayerName);

            Transform t = transform;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform child = t.GetChild(i);
                if (child == null)
                    continue;

                string name = child.name ?? string.Empty;
                if (!name.StartsWith(TriggerChildPrefix))
                    continue;

                BoxCollider box = child.GetComponent<BoxCollider>();
                if (box == null)
                    continue;

                box.isTrigger = true;

                // Explicitně nastav layer dle názvu (ignoruj isTrigger min miny)
                if (triggerLayer != -1)
                    child.gameObject.layer = triggerLayer;

                // Unity sends trigger messages only if a Rigidbody is involved. Kinematic with no
                // gravity keeps physics from moving the child.
                Rigidbody rb = child.GetComponent<Rigidbody>();
                if (rb == null)
                    rb = child.gameObject.AddComponent<Rigidbody>();

                rb.isKinematic = true;
                rb.useGravity = false;

                CameraInteriorTrigger helper = child.GetComponent<CameraInteriorTrigger>();
                if (helper == null)
                    helper = child.gameObject.AddComponent<CameraInteriorTrigger>();

                helper.Init(this);
                _boxes.Add(box);
            }
        }

        /// <summary>
        /// Uses the eye transform when present, otherwise the player root. The test checks for
        /// overlap with any box, not whether the player entered through a trigger.
        /// </summary>
        private bool IsLocalPlayerInsideAny(Player lp)
        {
            Vector3 p = (lp.m_eye != null) ? lp.m_eye.position : lp.transform.position;

            for (int i = 0; i < _boxes.Count; i++)
            {
                BoxCollider box = _boxes[i];
                if (box == null)
                    continue;

                // ClosestPoint returns the point itself when it lies inside the collider, so the
                // gap is zero. For example, an eye 2 m outside gives sqrMagnitude 4, which is
                // above 0.0001, so it counts as not inside. Comparing squared values avoids a
                // square root.
                Vector3 closest = box.ClosestPoint(p);
                Vector3 delta = closest - p;

                if (delta.sqrMagnitude <= InsideEpsilonSqr)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Called with true or false as the player's collider enters or leaves a trigger. With
        /// overlapping boxes, a second enter makes the count 2 and changes nothing. Only the step
        /// to 1 enters, and only the drop to 0 exits. The count never goes below 0.
        /// </summary>
        internal void NotifyInsideChanged(bool inside)
        {
            if (inside) _insideCount++;
            else _insideCount = Mathf.Max(0, _insideCount - 1);

            if (_insideCount == 1 && !_active) Enter();
            if (_insideCount == 0 && _active) Exit();
        }

        private void Enter()
        {
            // Without a GameCamera it returns before setting _active, so nothing is changed or
            // saved.
            _camera = GameCamera.instance;
            if (_camera == null)
                return;

            // Saves to fields and to PlayerPrefs before overriding anything, so the crash restore
            // gets the real originals and not the forced values.
            if (!_saved)
            {
                _savedDistance = GetDistance(_camera);
                _savedMinDistance = GetMinDistance(_camera);
                _savedFpsOffset = GetFpsOffset(_camera);
                _savedNearClipPlane = GetNearClipPlane(_camera);
                _saved = true;

                // Safety: pokud teď hra spadne, příští start si tohle vezme a vrátí NEAR/MIN/FPSOFFSET.
                CameraInteriorToggleSafety.MarkActive(_savedDistance, _savedMinDistance, _savedFpsOffset, _savedNearClipPlane);
            }

            SetLocalPlayerRenderersHidden(true);

            SetMinDistance(_camera, ForcedMinDistance);
            SetDistance(_camera, ForcedDistance);
            SetFpsOffset(_camera, ForcedFpsOffset);
            SetNearClipPlane(_camera, ForcedNearClipPlane);

            // FORCE snap immediately: prevents vanilla lerp back out
            Player lp = Player.m_localPlayer;
            if (lp != null)
                SnapVanillaCameraSmoothing(_camera, lp);

            // Setting _active last means LateUpdate's tick runs only after a successful Enter.
            s_anyInteriorActive = true;
            _active = true;
        }

        /// <summary>
        /// Restores the saved values only if Enter captured them. Renderers are restored and the
        /// flags cleared either way.
        /// </summary>
        private void Exit()
        {
            if (_camera == null)
                _camera = GameCamera.instance;

            // First restore distance etc.
            if (_camera != null && _saved)
            {
                SetMinDistance(_camera, _savedMinDistance);
                SetDistance(_camera, _savedDistance);
                SetFpsOffset(_camera, _savedFpsOffset);
                SetNearClipPlane(_camera, _savedNearClipPlane);
            }

            // Then restore renderer visibility (FORCE restore, don't rely on _active)
            SetLocalPlayerRenderersHidden(false);

            _active = false;
            _saved = false;

            // Clears the shared flag, so the LateUpdate patch stops forcing the near clip.
            s_anyInteriorActive = false;

            CameraInteriorToggleSafety.ClearActive();
        }

        /// <summary>
        /// Restores visibility even when inactive, because a hide may have run without a matching
        /// restore.
        /// </summary>
        private void ForceExit()
        {
            _insideCount = 0;

            if (_active)
            {
                Exit();
                return;
            }

            // Even if not active, force-restore visibility to avoid "stuck renderer off"
            SetLocalPlayerRenderersHidden(false);
        }

        /// <summary>
        /// Sets the camera's player position and base offset to their current values and zeroes
        /// both velocities, so the next vanilla update starts from there instead of easing in from
        /// the last third-person state.
        /// </summary>
        private static void SnapVanillaCameraSmoothing(GameCamera cam, Player lp)
        {
            if (cam == null || lp == null)
                return;

            Vector3 immediateBaseOffset = GetImmediateCameraBaseOffset(lp);

            // This is the important part: make the camera stop lerping toward third-person offsets next frame
            PlayerPosRef.Invoke(cam) = lp.transform.position;
            CurrentBaseOffsetRef.Invoke(cam) = immediateBaseOffset;

            // Kill smoothing state so vanilla doesn't keep gliding
            OffsetBaseVelRef.Invoke(cam) = Vector3.zero;
            PlayerVelRef.Invoke(cam) = Vector3.zero;
        }

        /// <summary>
        /// Offset from the player root to the view point. In bed it is the head point. When
        /// attached or sitting it is the head point plus 0.3 up. Otherwise it is the eye, and 1.6
        /// up as a last fallback. For example, an eye at y 101.7 with the root at 100 gives (0,
        /// 1.7, 0).
        /// </summary>
        private static Vector3 GetImmediateCameraBaseOffset(Player player)
        {
            if (player == null)
                return Vector3.zero;

            if (player.InBed())
                return player.GetHeadPoint() - player.transform.position;

            if (player.IsAttached() || player.IsSitting())
                return player.GetHeadPoint() + Vector3.up * 0.3f - player.transform.position;

            if (player.m_eye != null)
                return player.m_eye.position - player.transform.position;

            return Vector3.up * 1.6f;
        }

        /// <summary>
        /// The true argument to GetComponentsInChildren includes inactive children, so their
        /// renderers are recorded and disabled too. Unhiding restores every recorded renderer,
        /// including ones no longer under this visual, then empties the table.
        /// </summary>
        private static void SetLocalPlayerRenderersHidden(bool hidden)
        {
            Player lp = Player.m_localPlayer;
            if (lp == null)
                return;

            GameObject visual = lp.GetVisual();
            if (visual == null)
                return;

            Renderer[] rends = visual.GetComponentsInChildren<Renderer>(true);

            if (hidden)
            {
                for (int i = 0; i < rends.Length; i++)
                {
                    Renderer r = rends[i];
                    if (r == null) continue;

                    // Only the first state is kept. Hiding every frame would otherwise record
                    // false and leave the renderer disabled when restored.
                    if (!HiddenRendererStates.ContainsKey(r))
                        HiddenRendererStates[r] = r.enabled;

                    r.enabled = false;
                }
                return;
            }

            foreach (KeyValuePair<Renderer, bool> kv in HiddenRendererStates)
            {
                // Destroyed renderers compare equal to null and are skipped.
                if (kv.Key != null)
                    kv.Key.enabled = kv.Value;
            }

            HiddenRendererStates.Clear();
        }

        public static float GetDistance(GameCamera cam)
        {
            return DistanceRef.Invoke(cam);
        }

        public static float GetMinDistance(GameCamera cam)
        {
            return MinDistanceRef.Invoke(cam);
        }

        public static Vector3 GetFpsOffset(GameCamera cam)
        {
            return FpsOffsetRef.Invoke(cam);
        }

        public static void SetDistance(GameCamera cam, float value)
        {
            DistanceRef.Invoke(cam) = value;
        }

        public static void SetMinDistance(GameCamera cam, float value)
        {
            MinDistanceRef.Invoke(cam) = value;
        }

        public static void SetFpsOffset(GameCamera cam, Vector3 value)
        {
            FpsOffsetRef.Invoke(cam) = value;
        }

        /// <summary>
        /// Returns 0.5 when there is no camera or no Unity Camera on it. That is the same default
        /// the crash restore uses for a missing near clip.
        /// </summary>
        public static float GetNearClipPlane(GameCamera cam)
        {
            Camera unityCam = (cam != null) ? cam.GetComponent<Camera>() : null;
            return (unityCam != null) ? unityCam.nearClipPlane : 0.5f;
        }

        public static void SetNearClipPlane(GameCamera cam, float value)
        {
            Camera unityCam = (cam != null) ? cam.GetComponent<Camera>() : null;
            if (unityCam != null)
                unityCam.nearClipPlane = value;
        }

        // Nucené (re)použití v LateUpdate, aby si LOD nenatahoval zpátky vanilla 0.5.
        public static void ApplyNearClipIfInteriorActive(GameCamera cam)
        {
            // When the flag is clear the near clip is left alone, so vanilla values apply.
            if (!s_anyInteriorActive)
                return;

            SetNearClipPlane(cam, ForcedNearClipPlane);
        }
    }
}
