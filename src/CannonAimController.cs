/*
 * Runs one global cannon aiming session. StartAimMode captures the cannon's transforms and pivot
 * rest poses. ManualUpdate, run on each control tick, turns mouse motion into clamped yaw and
 * pitch and handles exit and fire input. CameraLateUpdate puts the game camera on the cannon and
 * turns the pivot meshes to match. All state is static, so only one cannon can be aimed at a time,
 * and StopAimMode restores the pivots and the camera near clip before it clears everything.
 */
using UnityEngine;

namespace Artisan_Mastery
{
    public static class CannonAimController
    {
        /// <summary>
        /// True between a successful StartAimMode and the next StopAimMode; the Harmony patches
        /// read it to decide whether the game's own player input and camera code run.
        /// </summary>
        public static bool Active { get; private set; }
        public static CannonFireInteract ActiveInteract { get; private set; }

        private static CannonFireRoot _root;
        private static Player _player;
        private static string _cannonName;
        private static Transform _cannonTransform;
        private static Transform _aimPoint;
        private static Transform _muzzle;
        private static Transform _basePivot;
        private static Transform _barrelPivot;
        /// <summary>
        /// Rest poses captured at start; visual yaw and pitch are applied on top of these, and
        /// ResetVisualPivots writes them back.
        /// </summary>
        private static Quaternion _basePivotDefaultLocalRotation;
        private static Quaternion _barrelPivotDefaultLocalRotation;
        /// <summary>
        /// Accumulated aim offsets that start at zero on each start and stop and are clamped every
        /// update by the root's limits.
        /// </summary>
        private static float _yaw;
        private static float _pitch;

        /// <summary>
        /// Set on start so the Use and Attack presses that opened aim mode are not read as exit or
        /// fire; each flag clears once its buttons are seen released.
        /// </summary>
        private static bool _skipNextUseInput;
        private static bool _skipNextAttackInput;
        /// <summary>
        /// Guards the saved value so that repeated ApplyCannonNearClip calls keep the camera's
        /// value from before aim mode instead of overwriting it with 0.08.
        /// </summary>
        private static bool _cameraNearClipSaved;
        private static float _savedCameraNearClipPlane;
        private const float CannonAimNearClipPlane = 0.08f;

        public static void StartAimMode(
            CannonFireInteract interact,
            CannonFireRoot root,
            Player player,
            string cannonName,
            Transform cannonTransform,
            Transform aimPoint,
            Transform muzzle)
        {
            // Any missing reference aborts before StopAimMode, so a session that is already
            // running continues untouched.
            if (interact == null || root == null || player == null || cannonTransform == null || aimPoint == null || muzzle == null)
            {
                CannonFireDebug.Log("Aim", "StartAimMode failed because one or more references are null");
                return;
            }

            // Ends any current session first so the previous cannon's pivots and the camera near
            // clip are restored before their fields are overwritten.
            StopAimMode("Start new aim mode");

            ActiveInteract = interact;
            _root = root;
            _player = player;
            _cannonName = cannonName;
            _cannonTransform = cannonTransform;
            _aimPoint = aimPoint;
            _muzzle = muzzle;
            _basePivot = null;
            _barrelPivot = null;
            // Pivots are optional: with an empty name Find is not called, and with no matching
            // child it returns null, so UpdateVisualPivots skips that axis.
            if (!string.IsNullOrEmpty(_root.BasePivotChildName))
            {
                _basePivot = _cannonTransform.Find(_root.BasePivotChildName);
            }
            if (!string.IsNullOrEmpty(_root.BarrelPivotChildPath))
            {
                _barrelPivot = _cannonTransform.Find(_root.BarrelPivotChildPath);
            }
            // Unity's bool conversion on Transform also treats destroyed objects as missing, so no
            // rest pose is read from them.
            if (_basePivot)
            {
                _basePivotDefaultLocalRotation = _basePivot.localRotation;
            }

            if (_barrelPivot)
            {
                _barrelPivotDefaultLocalRotation = _barrelPivot.localRotation;
            }
            _yaw = 0f;
            _pitch = 0f;

            _skipNextUseInput = true;
            _skipNextAttackInput = true;
            Active = true;
            ApplyCannonNearClip();
            PlayerController.SetTakeInputDelay(0.1f);
        }

        public static void StopAimMode(string reason)
        {
            // With no session there is nothing to clean up, so the call StartAimMode makes on
            // first use changes nothing.
            if (!Active && ActiveInteract == null)
            {
                return;
            }

            // Pivot rest poses must be written back before the pivot references are cleared below,
            // otherwise the cannon mesh would stay turned.
            ResetVisualPivots();
            RestoreCannonNearClip();
            Active = false;
            ActiveInteract = null;
            _root = null;
            _player = null;
            _cannonName = null;
            _cannonTransform = null;
            _aimPoint = null;
            _muzzle = null;
            _basePivot = null;
            _barrelPivot = null;
            _basePivotDefaultLocalRotation = Quaternion.identity;
            _barrelPivotDefaultLocalRotation = Quaternion.identity;
            _yaw = 0f;
            _pitch = 0f;
            _skipNextUseInput = false;
            _skipNextAttackInput = false;
            PlayerController.SetTakeInputDelay(0.1f);
        }

        public static void ManualUpdate()
        {
            if (!Active)
            {
                return;
            }

            // A destroyed or cleared reference ends the session instead of letting the code below
            // dereference it.
            if (_root == null || _player == null || _cannonTransform == null || _aimPoint == null || ActiveInteract == null)
            {
                StopAimMode("Missing reference");
                return;
            }

            if (_player.IsDead() || _player.InCutscene() || _player.IsTeleporting())
            {
                StopAimMode("Player state blocked");
                return;
            }

            // While any menu or overlay is open the aim freezes: no mouse motion, exit or fire is
            // read, but the session stays active.
            if (Menu.IsVisible() || Console.IsVisible() || TextInput.IsVisible() || InventoryGui.IsVisible() || StoreGui.IsVisible() || Minimap.IsOpen())
            {
                return;
            }

            Vector2 mouse = ZInput.GetMouseDelta();
            // Sensitivity is floored at 0.001 so a zero or negative setting cannot stop or invert
            // aiming; for example, mouse.x 5 with sensitivity 2 adds 10 to yaw.
            float sens = Mathf.Max(0.001f, _root.GetAimMouseSensitivity(_cannonName));
            _yaw += mouse.x * sens;
            _pitch += mouse.y * sens;

            _root.GetAimLimits(_cannonName, out float yawMin, out float yawMax, out float pitchMin, out float pitchMax);
            // Clamping after each addition keeps the stored angle at the limit, so reversing the
            // mouse responds at once; for example, yaw 14 plus 10 with yawMax 15 becomes 15.
            _yaw = Mathf.Clamp(_yaw, yawMin, yawMax);
            _pitch = Mathf.Clamp(_pitch, pitchMin, pitchMax);

            if (mouse.sqrMagnitude > 0.001f)
            {
                CannonFireDebug.LogThrottled(
                    "aim_input_" + _cannonName,
                    "Input",
                    "Aim cannon=" + _cannonName +
                    " yaw=" + _yaw.ToString("0.00") +
                    " pitch=" + _pitch.ToString("0.00"),
                    0.5f);
            }

            // Skip the click that started aim mode.
            // This prevents the exit/fire input from being consumed immediately after entering Aim Mode.
            if (_skipNextUseInput)
            {
                // The exit check stays off until both Use buttons have been released once; the
                // flag clears on that update, and a press on a later update exits.
                if (!ZInput.GetButton("Use") && !ZInput.GetButton("JoyUse"))
                {
                    _skipNextUseInput = false;
                }
            }
            else if (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse") || ZInput.GetKeyDown(KeyCode.Escape))
            {
                StopAimMode("Exit input");
                return;
            }

            if (_skipNextAttackInput)
            {
                // When the held Attack button is released the flag clears and this update returns,
                // so a shot needs a fresh press on a later update.
                if (!ZInput.GetButton("Attack") && !ZInput.GetButton("JoyAttack"))
                {
                    _skipNextAttackInput = false;
                    return;
                }
            }
            else if (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyAttack"))
            {
                // Passes the current clamped yaw and pitch to the interact object for the shot.
                ActiveInteract.TryFireFromAim(_player, _yaw, _pitch);
            }
        }

        /// <summary>
        /// Called from the Harmony postfix after GameCamera's own LateUpdate, so the pose set here
        /// overrides the game's camera for that frame.
        /// </summary>
        public static void CameraLateUpdate(GameCamera camera)
        {
            if (!Active)
            {
                return;
            }

            if (camera == null || _root == null || _cannonTransform == null || _aimPoint == null)
            {
                return;
            }
            // Reapplied every frame; the saved flag keeps the value from before aim mode from
            // being lost.
            ApplyCannonNearClip();

            Quaternion worldRot = _root.ComputeAimRotation(_cannonTransform, _cannonName, _pitch, _yaw);
            // Offset x and z are applied along the aim's right and forward axes and y along world
            // up; for example, (0, 0.5, -1) puts the camera half a unit above and one unit behind
            // the aim point along the aim direction.
            Vector3 offset = _root.GetAimCameraLocalOffset(_cannonName);

            // The camera position uses the same cannon broadside direction as the aim yaw.
            // Otherwise yaw changes the look direction but the camera can still sit off axis.
            camera.transform.position =
                _aimPoint.position +
                worldRot * Vector3.right * offset.x +
                Vector3.up * offset.y +
                worldRot * Vector3.forward * offset.z;
            // The camera looks exactly along the aim rotation that ComputeAimRotation gives for
            // the current yaw and pitch.
            camera.transform.rotation = worldRot;
            // The pivot meshes turn in the same frame, so the cannon model follows the camera's
            // yaw and pitch.
            UpdateVisualPivots();
            CannonFireDebug.LogThrottled(
                "camera_" + _cannonName,
                "Camera",
                "Camera override cannon=" + _cannonName +
                " pos=" + Vec(_aimPoint.position) +
                " yaw=" + _yaw.ToString("0.00") +
                " pitch=" + _pitch.ToString("0.00"),
                1.0f);
        }

        /// <summary>
        /// Stores the camera's near clip once per session, then forces 0.08; it does nothing when
        /// the game camera or its Camera component is missing.
        /// </summary>
        private static void ApplyCannonNearClip()
        {
            GameCamera gameCamera = GameCamera.instance;
            if (gameCamera == null)
            {
                return;
            }

            Camera cam = gameCamera.GetComponent<Camera>();
            if (cam == null)
            {
                return;
            }

            if (!_cameraNearClipSaved)
            {
                _savedCameraNearClipPlane = cam.nearClipPlane;
                _cameraNearClipSaved = true;
            }

            cam.nearClipPlane = CannonAimNearClipPlane;
        }

        /// <summary>
        /// Writes the saved near clip back and always clears the flag, even with no camera, so the
        /// next session captures a fresh value.
        /// </summary>
        private static void RestoreCannonNearClip()
        {
            GameCamera gameCamera = GameCamera.instance;
            if (gameCamera == null)
            {
                _cameraNearClipSaved = false;
                return;
            }

            Camera cam = gameCamera.GetComponent<Camera>();
            if (cam == null)
            {
                _cameraNearClipSaved = false;
                return;
            }

            if (_cameraNearClipSaved)
            {
                cam.nearClipPlane = _savedCameraNearClipPlane;
            }

            _cameraNearClipSaved = false;
        }
        /// <summary>
        /// Rotations are composed after the rest pose, so yaw turns the base around its own local Y
        /// and pitch turns the barrel around its local Z; for example, yaw 10 with multiplier 0.5
        /// turns the base 5 degrees.
        /// </summary>
        private static void UpdateVisualPivots()
        {
            if (!Active || _root == null)
            {
                return;
            }

            if (_root.EnableVisualYaw && _basePivot)
            {
                float yaw = _yaw * _root.VisualYawMultiplier;
                _basePivot.localRotation =
                    _basePivotDefaultLocalRotation *
                    Quaternion.Euler(0f, yaw, 0f);
            }

            if (_root.EnableVisualPitch && _barrelPivot)
            {
                float pitch = _pitch * _root.VisualPitchMultiplier;
                _barrelPivot.localRotation =
                    _barrelPivotDefaultLocalRotation *
                    Quaternion.Euler(0f, 0f, pitch);
            }
        }

        private static void ResetVisualPivots()
        {
            if (_basePivot)
            {
                _basePivot.localRotation = _basePivotDefaultLocalRotation;
            }

            if (_barrelPivot)
            {
                _barrelPivot.localRotation = _barrelPivotDefaultLocalRotation;
            }
        }
        /// <summary>
        /// Zeroes movement and clears every action flag on the player; it runs on each fixed update
        /// while aiming, in place of normal input.
        /// </summary>
        public static void SuppressPlayerControls(Player player)
        {
            if (player == null)
            {
                return;
            }

            player.SetControls(
                Vector3.zero,
                false, false, false, false, false, false, false, false, false, false, false);
        }

        private static string Vec(Vector3 v)
        {
            return "(" + v.x.ToString("0.00") + "," + v.y.ToString("0.00") + "," + v.z.ToString("0.00") + ")";
        }
    }
}
