/*
 * Adds deployable boarding ropes to one ship prefab and lets players teleport between the ship and
 * the shore along them. A postfix on ZNetScene.Awake finds the galleon prefab and puts a
 * controller on each side's Control node and a teleport component on each of that side's two
 * buttons. A controller deploys or retrieves its side by writing an active flag, a shore position
 * and the ship's position into the ship's ZDO under per-side hashed keys. Every client polls that
 * ZDO and shows or hides the rope line, the ship button and a shore button that is moved out into
 * the world. Only the ZDO owner writes state; other peers try to claim ownership first and
 * otherwise send an RPC. A hand-held signal tool can also deploy a rope from nearby galleons to a
 * ground point just in front of the player.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Artisan_Mastery
{
    /// <summary>
    /// A bare HarmonyPatch on the class lets Harmony scan it for patch methods; each method names
    /// its own target type and method through its attributes.
    /// </summary>
    [HarmonyPatch]
    public static class ShipBoardingRope
    {
        // ============================================================
        // Static references
        // ============================================================

        private const string ParentPrefabName = "ShipGalleon_DO";
        /// <summary>
        /// Compared, with ordinal matching, against the drop prefab name of the weapon the local
        /// player is holding once the clone suffix is stripped.
        /// </summary>
        private const string BoardingSignalToolPrefabName = "ToolSignalBoarding_DO";

        /// <summary>
        /// These two effect prefabs are looked up by name in ZNetScene when a side is deployed or
        /// retrieved; if one is not registered, only a throttled log is written and no effect
        /// appears.
        /// </summary>
        private const string BoardingDeployFxPrefabName = "fx_boarding_deploy_DO";
        private const string BoardingRetrieveFxPrefabName = "fx_boarding_retrieve_DO";

        private const string BoardingRootPath = "Upgrades/Boarding";
        /// <summary>
        /// These paths are relative to the ship root and are used both during prefab setup and at
        /// runtime through FindChildByPath; GetController appends "/Control" to reach the
        /// controller.
        /// </summary>
        private const string LeftRootPath = "Upgrades/Boarding/Left";
        private const string RightRootPath = "Upgrades/Boarding/Right";

        /// <summary>
        /// These are direct children of each side root: Control holds the controller and its
        /// RopeStart child, and RopeVisual holds the LineRenderer that draws the rope.
        /// </summary>
        private const string ControlName = "Control";
        private const string RopeStartName = "RopeStart";
        private const string RopeVisualName = "RopeVisual";

        /// <summary>
        /// ShipTeleportPoint is a direct child of the side root, so it rides with the ship;
        /// ShoreTeleportPoint is a child of the shore button, so it moves with that button when the
        /// button is detached into the world.
        /// </summary>
        private const string ShipTeleportButtonName = "ShipTeleportButton";
        private const string ShipTeleportPointName = "ShipTeleportPoint";

        private const string ShoreTeleportButtonName = "ShoreTeleportButton";
        private const string ShoreTeleportPointName = "ShoreTeleportPoint";
        /// <summary>
        /// An optional child of the shore button; when it is present the rope is drawn to it, and
        /// otherwise the rope ends at the stored shore position.
        /// </summary>
        private const string ShoreRopeEndName = "RopeEnd";

        /// <summary>
        /// Minimum number of seconds between accepted controller interactions; a second press
        /// within this window is swallowed.
        /// </summary>
        private const float UseCooldown = 0.35f;
        /// <summary>
        /// A button only accepts a use, and only shows its action in the hover text, when the
        /// character stands strictly closer than this to the button's own transform.
        /// </summary>
        private const float TeleportUseDistance = 2.5f;
        /// <summary>
        /// CheckMovement compares horizontal distance only: a ship that drifts 12 m from where it
        /// was deployed is auto-retrieved, while one that drifts exactly 10 m is not.
        /// </summary>
        private const float ShipMovedRetrieveDistance = 10f;
        /// <summary>
        /// Depth is the water surface Y minus the ground Y, so a negative value means the ground is
        /// above the water; a candidate is rejected only when the depth exceeds 0.35 m.
        /// </summary>
        private const float MaxAllowedWaterDepth = 0.35f;

        /// <summary>
        /// Maps a throttle key to the Time.time of its last emitted log. The dictionary is static,
        /// so it is shared by every controller and button; keys include the side, and the direction
        /// where relevant, so the two sides do not suppress each other.
        /// </summary>
        private static readonly Dictionary<string, float> Throttle = new Dictionary<string, float>();

        /// <summary>
        /// Harmony field references give read and write access to private Character fields.
        /// Assigning through the returned ref writes the field on the given instance, which the
        /// teleport code uses to overwrite the fall-tracking values and the rigidbody.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, float> MaxAirAltitudeRef =
            AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");

        private static readonly AccessTools.FieldRef<Character, float> LastGroundTouchRef =
            AccessTools.FieldRefAccess<Character, float>("m_lastGroundTouch");

        private static readonly AccessTools.FieldRef<Character, Rigidbody> BodyRef =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");

        /// <summary>
        /// Zeroed after a teleport so the character does not keep walking in the input direction it
        /// had before the jump.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Vector3> MoveDirRef =
            AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");
        private const float DirXLeftSide = -1f;  // sol kenar ship local -X
        private const float DirXRightSide = 1f;  // sağ kenar ship local +X

        /// <summary>
        /// Outward distances in metres from RopeStart, in ascending order. The outer search loop
        /// walks this list, so nearer rings are always tried first. The spacing widens from 1 m up
        /// to 8–10 m steps, for 21 rings in total.
        /// </summary>
        private static readonly float[] SearchDistances =
        {
            3f, 4f, 5f, 6f, 7f, 8f,
            10f, 12f, 14f, 16f,
            20f, 24f, 32f, 40f, 48f, 56f, 64f, 72f, 80f,
            90f, 100f
        };

        /// <summary>
        /// Yaw offsets in degrees around world up, applied to the outward side direction and
        /// alternating left and right. Every entry has a cosine of at least cos 75° ≈ 0.259, which
        /// passes the 0.15 dot filter, so all seven are probed on each ring, for up to 147 probes.
        /// </summary>
        private static readonly float[] SearchAngles =
        {
            0f,
            -25f, 25f,
            -50f, 50f,
            -75f, 75f
        };

        /// <summary>
        /// Galleons whose pivot is farther than this from the player are not considered by the
        /// signal tool.
        /// </summary>
        private const float BoardingSignalRadius = 150f;
        /// <summary>
        /// The signal point is placed this far ahead of the player along the flattened look
        /// direction.
        /// </summary>
        private const float BoardingSignalPointForwardOffset = 1.2f;
        /// <summary>
        /// Largest horizontal distance allowed from a side's RopeStart to the signal point.
        /// </summary>
        private const float BoardingSignalMaxRopeDistance = 150f;
        /// <summary>
        /// The flattened direction to the target must have at least this dot product with the
        /// outward side direction, which keeps it within about 81° of it. The shore search also
        /// reuses this value as its weight per degree of angle.
        /// </summary>
        private const float BoardingSignalMinSideDot = 0.15f;

        private const BoardingSignalCastMode SignalCastMode = BoardingSignalCastMode.AttackTrigger;

        /// <summary>
        /// Set before the prefab lookup, so a missing prefab is not searched for again on later
        /// ZNetScene.Awake calls.
        /// </summary>
        private static bool _applied;

        /// <summary>
        /// Layers that count as ground for the downward probes; trigger colliders are also filtered
        /// out separately in the loops.
        /// </summary>
        private static readonly int GroundMask = LayerMask.GetMask(
            "terrain",
            "static_solid",
            "Default",
            "piece"
        );

        /// <summary>
        /// ZDO keys built with GetStableHashCode so every peer computes the same integers. Each
        /// side has three keys: the active flag as an int, the shore position and the ship position
        /// at deploy time. Both controllers of a ship resolve the same ZNetView from their parents,
        /// so they write these keys into one shared ZDO.
        /// </summary>
        private static readonly int LeftActiveHash =
            "DO_boarding_left_active".GetStableHashCode();

        private static readonly int LeftShorePosHash =
            "DO_boarding_left_shore_pos".GetStableHashCode();

        private static readonly int LeftShipDeployPosHash =
            "DO_boarding_left_ship_deploy_pos".GetStableHashCode();

        private static readonly int RightActiveHash =
            "DO_boarding_right_active".GetStableHashCode();

        private static readonly int RightShorePosHash =
            "DO_boarding_right_shore_pos".GetStableHashCode();

        private static readonly int RightShipDeployPosHash =
            "DO_boarding_right_ship_deploy_pos".GetStableHashCode();

        /// <summary>
        /// Besides choosing the set of keys, Side decides the sign only in GetSideDirection's
        /// fallback, where Left means local −X.
        /// </summary>
        public enum BoardingSide
        {
            Left,
            Right
        }

        private enum BoardingSignalCastMode
        {
            AttackStart,
            AttackTrigger,
            InstantNoAnimation
        }

        private static class DevLog
        {
            public const bool Enabled = false;
            public const bool Setup = true;
            public const bool Interact = true;
            public const bool Ownership = true;
            public const bool Search = true;
            public const bool State = true;
            public const bool Teleport = true;
            public const bool Movement = true;
            public const bool Signal = true;
        }

        // ============================================================
        // Patches
        // ============================================================

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        private static void ZNetScene_Awake_Postfix(ZNetScene __instance)
        {
            if (_applied)
                return;

            _applied = true;

            // A linear scan of the scene's prefab list by exact GameObject name.
            GameObject shipPrefab = FindPrefab(__instance, ParentPrefabName);
            if (!shipPrefab)
            {
                Log("Setup", "Ship prefab not found: " + ParentPrefabName);
                return;
            }

            // Each side is set up on its own, so a missing Left hierarchy does not stop the Right
            // side from being set up.
            SetupSide(shipPrefab, BoardingSide.Left, LeftRootPath);
            SetupSide(shipPrefab, BoardingSide.Right, RightRootPath);
        }

        /// <summary>
        /// Adds or reuses the components on the prefab itself. Unity serializes their public Side,
        /// SideRootPath and Direction fields, so every ship instantiated later carries these
        /// values. If Control is missing, the function returns before either button is touched.
        /// </summary>
        private static void SetupSide(GameObject shipPrefab, BoardingSide side, string sideRootPath)
        {
            Transform sideRoot = FindChildByPath(shipPrefab.transform, sideRootPath);
            if (!sideRoot)
            {
                Log("Setup", "Missing side root: " + sideRootPath);
                return;
            }

            // Transform.Find with a plain name searches direct children only, so the Control node
            // and both buttons must sit directly under the side root.
            Transform control = sideRoot.Find(ControlName);
            Transform shipBtn = sideRoot.Find(ShipTeleportButtonName);
            Transform shoreBtn = sideRoot.Find(ShoreTeleportButtonName);

            if (!control)
            {
                Log("Setup", "Missing Control: " + sideRootPath + "/Control");
                return;
            }

            var controller = control.gameObject.GetComponent<ShipBoardingController>();
            if (!controller)
                controller = control.gameObject.AddComponent<ShipBoardingController>();

            controller.Side = side;
            controller.SideRootPath = sideRootPath;

            if (shipBtn)
            {
                var teleport = shipBtn.gameObject.GetComponent<ShipBoardingTeleportButton>();
                if (!teleport)
                    teleport = shipBtn.gameObject.AddComponent<ShipBoardingTeleportButton>();

                teleport.Side = side;
                teleport.SideRootPath = sideRootPath;
                // The ship-side button takes the player ashore. Direction is only used when no
                // forced target has been set, and for the hover label.
                teleport.Direction = TeleportDirection.ShipToShore;
            }
            else
            {
                Log("Setup", "Missing ShipTeleportButton: " + sideRootPath + "/" + ShipTeleportButtonName);
            }

            if (shoreBtn)
            {
                var teleport = shoreBtn.gameObject.GetComponent<ShipBoardingTeleportButton>();
                if (!teleport)
                    teleport = shoreBtn.gameObject.AddComponent<ShipBoardingTeleportButton>();

                teleport.Side = side;
                teleport.SideRootPath = sideRootPath;
                // The shore-side button brings the player back to the ship's teleport point.
                teleport.Direction = TeleportDirection.ShoreToShip;
            }
            else
            {
                Log("Setup", "Missing ShoreTeleportButton: " + sideRootPath + "/" + ShoreTeleportButtonName);
            }

            Log("Setup", "Setup OK side=" + side + " root=" + sideRootPath);
        }

        // ============================================================
        // Prefab helpers
        // ============================================================

        private static GameObject FindPrefab(ZNetScene scene, string name)
        {
            // Returns null for a missing scene or prefab list, and also when nothing matches.
            if (scene == null || scene.m_prefabs == null)
                return null;

            List<GameObject> prefabs = scene.m_prefabs;

            // The first entry whose name matches exactly wins; destroyed or null entries are
            // skipped.
            for (int i = 0; i < prefabs.Count; i++)
            {
                GameObject go = prefabs[i];
                if (!go)
                    continue;

                if (go.name == name)
                    return go;
            }

            return null;
        }

        /// <summary>
        /// Walks the path one segment at a time with Transform.Find. For "Upgrades/Boarding/Left"
        /// that is three direct-child lookups. Empty segments are skipped, so "/a//b" acts like
        /// "a/b". Any missing segment, a null root or an empty path gives null.
        /// </summary>
        private static Transform FindChildByPath(Transform root, string path)
        {
            if (root == null || string.IsNullOrEmpty(path))
                return null;

            string[] parts = path.Split('/');
            Transform current = root;

            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                if (string.IsNullOrEmpty(part))
                    continue;

                Transform next = current.Find(part);
                if (!next)
                    return null;

                current = next;
            }

            return current;
        }

        // ============================================================
        // UI / teleport helpers
        // ============================================================

        private static string Localize(string text)
        {
            // Returns the raw $-token unchanged when no Localization instance exists yet.
            if (Localization.instance == null)
                return text;

            return Localization.instance.Localize(text);
        }

        /// <summary>
        /// Shows a center-screen message; a null user, as on the RPC path, shows nothing.
        /// </summary>
        private static void Message(Humanoid user, string key)
        {
            if (user == null)
                return;

            user.Message(MessageHud.MessageType.Center, Localize(key));
        }

        /// <summary>
        /// Sets the character's highest air altitude to its current Y and its last ground touch to
        /// now, so the fall after the jump counts from the new height. It also clears rigidbody
        /// linear and angular velocity. Any exception is caught and logged by type name only.
        /// </summary>
        private static void ResetFallStateAfterTeleport(Humanoid human)
        {
            if (human == null)
                return;

            Character c = human as Character;
            if (c == null)
                return;

            try
            {
                float y = c.transform.position.y;

                MaxAirAltitudeRef(c) = y;
                LastGroundTouchRef(c) = Time.time;

                Rigidbody body = BodyRef(c);
                if (body)
                {
                    body.velocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }

                // Only the local player's reset is logged.
                if (human == Player.m_localPlayer)
                    Log("Teleport", "Fall state reset after boarding teleport y=" + y.ToString("0.00"));
            }
            catch (System.Exception ex)
            {
                Log("Teleport", "Fall state reset failed: " + ex.GetType().Name);
            }
        }

        // ============================================================
        // Logging / dedicated safety
        // ============================================================

        private static bool SafeIsDedicated()
        {
            // Reports false when ZNet is missing or the call throws, so uncertain cases take the
            // client code paths.
            try
            {
                return ZNet.instance != null && ZNet.instance.IsDedicated();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The category is matched by exact string; a category not listed in the checks is always
        /// logged once Enabled is true.
        /// </summary>
        private static void Log(string category, string message)
        {
#pragma warning disable CS0162
            if (!DevLog.Enabled)
                return;

            if (category == "Setup" && !DevLog.Setup) return;
            if (category == "Interact" && !DevLog.Interact) return;
            if (category == "Ownership" && !DevLog.Ownership) return;
            if (category == "Search" && !DevLog.Search) return;
            if (category == "State" && !DevLog.State) return;
            if (category == "Teleport" && !DevLog.Teleport) return;
            if (category == "Movement" && !DevLog.Movement) return;
            if (category == "Signal" && !DevLog.Signal) return;

            Debug.Log("[ShipBoardingRope][" + category + "] " + message);
#pragma warning restore CS0162
        }

        /// <summary>
        /// Logs at most once per key per interval. With the default 3 s, calls at t = 10, 11 and
        /// 13.5 log at 10 and 13.5. The timestamp is only updated when a message actually passes,
        /// and nothing is recorded while logging is disabled.
        /// </summary>
        private static void LogThrottled(string key, string category, string message, float interval = 3f)
        {
#pragma warning disable CS0162
            if (!DevLog.Enabled)
                return;

            float now = Time.time;

            if (Throttle.TryGetValue(key, out float lastTime) && now - lastTime < interval)
                return;

            Throttle[key] = now;
            Log(category, message);
#pragma warning restore CS0162
        }

        /// <summary>
        /// Formats each component with the given format, for example (1.24, 0, −3) becomes
        /// "(1.2,0.0,-3.0)" with "0.0".
        /// </summary>
        private static string F(Vector3 v, string format = "0.0")
        {
            return "(" + v.x.ToString(format) + "," + v.y.ToString(format) + "," + v.z.ToString(format) + ")";
        }

        /// <summary>
        /// Any value other than Left maps to the Right keys.
        /// </summary>
        private static int GetActiveHash(BoardingSide side)
        {
            return side == BoardingSide.Left ? LeftActiveHash : RightActiveHash;
        }

        private static int GetShorePosHash(BoardingSide side)
        {
            return side == BoardingSide.Left ? LeftShorePosHash : RightShorePosHash;
        }

        private static int GetShipDeployPosHash(BoardingSide side)
        {
            return side == BoardingSide.Left ? LeftShipDeployPosHash : RightShipDeployPosHash;
        }

        private static BoardingSide GetOtherSide(BoardingSide side)
        {
            return side == BoardingSide.Left ? BoardingSide.Right : BoardingSide.Left;
        }

        /// <summary>
        /// The outward direction comes from the sign of RopeStart's local X in ship space, not from
        /// Side; Side is only used when RopeStart lies within 0.1 m of the centerline. For example,
        /// local x = −2.3 gives the ship's −right axis in world space. The result is then flattened
        /// and normalized. It is zero for null inputs or when the axis is near vertical, for
        /// instance if the ship is rolled 90°.
        /// </summary>
        private static Vector3 GetSideDirection(Ship ship, Transform ropeStart, BoardingSide side)
        {
            if (ship == null || ropeStart == null)
                return Vector3.zero;

            Vector3 ropeStartLocal = ship.transform.InverseTransformPoint(ropeStart.position);

            float sideX = Mathf.Sign(ropeStartLocal.x);
            if (Mathf.Abs(ropeStartLocal.x) < 0.1f)
                sideX = side == BoardingSide.Left ? -1f : 1f;

            Vector3 sideDirLocal = new Vector3(sideX, 0f, 0f);

            Vector3 sideDir = ship.transform.TransformDirection(sideDirLocal);
            sideDir.y = 0f;

            if (sideDir.sqrMagnitude < 0.0001f)
                return Vector3.zero;

            return sideDir.normalized;
        }

        // ============================================================
        // BoardingSignal tool usage
        // ============================================================

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static void Humanoid_StartAttack_BoardingSignal_Postfix(Humanoid __instance, bool secondaryAttack, bool __result)
        {
        }

        /// <summary>
        /// Strips the clone suffix from the drop prefab's name and compares it, with ordinal
        /// matching, against the tool prefab name; a null item or null drop prefab gives false.
        /// </summary>
        private static bool IsBoardingSignalTool(ItemDrop.ItemData item)
        {
            if (item == null)
                return false;

            if (item.m_dropPrefab == null)
                return false;

            string prefabName = Utils.GetPrefabName(item.m_dropPrefab.name);

            return string.Equals(prefabName, BoardingSignalToolPrefabName, System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Computes one ground point in front of the player, then tries every loaded galleon within
        /// 150 m. Each ship decides on its own, so several ships can deploy to the same point. The
        /// failure message appears when no point is found, when no ships are loaded, or when none
        /// of the ships deploy.
        /// </summary>
        private static void TryUseBoardingSignal(Player player)
        {
            if (player == null)
                return;

            Vector3 signalPoint;
            string pointFail;

            if (!TryGetSignalPoint(player, out signalPoint, out pointFail))
            {
                Log("Signal", "Signal failed: pointFail=" + pointFail);
                player.Message(MessageHud.MessageType.Center, Localize("$ship_galleon_boarding_no_shore_DO"));
                return;
            }

            // Returns only active, loaded Ship components, so ships outside the loaded area are
            // never considered.
            Ship[] ships = UnityEngine.Object.FindObjectsOfType<Ship>();

            if (ships == null || ships.Length == 0)
            {
                Log("Signal", "Signal failed: no ships loaded");
                player.Message(MessageHud.MessageType.Center, Localize("$ship_galleon_boarding_signal_no_ship_DO"));
                return;
            }

            int galleonsChecked = 0;
            int galleonsDeployed = 0;

            for (int i = 0; i < ships.Length; i++)
            {
                Ship ship = ships[i];
                if (!ship)
                    continue;

                // Other ship types are skipped by their prefab name, with the clone suffix
                // stripped first.
                string prefabName = Utils.GetPrefabName(ship.gameObject.name);
                if (!string.Equals(prefabName, ParentPrefabName, System.StringComparison.Ordinal))
                    continue;

                // The range check uses the ship's pivot, not its rope starts.
                float shipDist = Vector3.Distance(player.transform.position, ship.transform.position);
                if (shipDist > BoardingSignalRadius)
                    continue;

                galleonsChecked++;

                bool deployed = TryDeploySignalToShip(ship, signalPoint, player, shipDist);

                if (deployed)
                    galleonsDeployed++;
            }

            Log("Signal", "Signal result point=" + F(signalPoint) +
                " galleonsInRange=" + galleonsChecked +
                " deploySuccess=" + galleonsDeployed);

            if (galleonsDeployed <= 0)
                player.Message(MessageHud.MessageType.Center, Localize("$ship_galleon_boarding_no_shore_DO"));
        }

        /// <summary>
        /// Scores both sides with CanDeploySignalPoint and deploys the side with the lower score;
        /// on a tie the left side wins. For example, if left scores 42.5 and right fails as
        /// WrongSide, left is chosen. TryDeployToSignalPoint then runs the same checks again before
        /// writing.
        /// </summary>
        private static bool TryDeploySignalToShip(Ship ship, Vector3 signalPoint, Humanoid user, float shipDistance)
        {
            if (!ship)
                return false;

            ShipBoardingController leftController = GetController(ship, BoardingSide.Left);
            ShipBoardingController rightController = GetController(ship, BoardingSide.Right);

            float leftScore = float.MaxValue;
            float rightScore = float.MaxValue;

            // These labels only appear in the log line when a controller is missing; otherwise
            // CanDeploySignalPoint overwrites them.
            string leftFail = leftController == null ? "NoLeftController" : "Unknown";
            string rightFail = rightController == null ? "NoRightController" : "Unknown";

            bool leftOk = false;
            bool rightOk = false;

            if (leftController != null)
                leftOk = leftController.CanDeploySignalPoint(signalPoint, out leftScore, out leftFail);

            if (rightController != null)
                rightOk = rightController.CanDeploySignalPoint(signalPoint, out rightScore, out rightFail);

            Log("Signal", "Ship candidate distance=" + shipDistance.ToString("0.0") +
                " leftOk=" + leftOk + " leftScore=" + leftScore.ToString("0.00") + " leftFail=" + leftFail +
                " rightOk=" + rightOk + " rightScore=" + rightScore.ToString("0.00") + " rightFail=" + rightFail);

            ShipBoardingController chosen = null;

            if (leftOk && rightOk)
                chosen = leftScore <= rightScore ? leftController : rightController;
            else if (leftOk)
                chosen = leftController;
            else if (rightOk)
                chosen = rightController;

            if (chosen == null)
                return false;

            return chosen.TryDeployToSignalPoint(signalPoint, user, "BoardingSignal");
        }

        /// <summary>
        /// Finds the controller at runtime through the fixed side path; it returns null if the node
        /// or the component is absent.
        /// </summary>
        private static ShipBoardingController GetController(Ship ship, BoardingSide side)
        {
            if (!ship)
                return null;

            string path = side == BoardingSide.Left
                ? LeftRootPath + "/" + ControlName
                : RightRootPath + "/" + ControlName;

            Transform control = FindChildByPath(ship.transform, path);
            if (!control)
                return null;

            return control.GetComponent<ShipBoardingController>();
        }

        /// <summary>
        /// Flattens the look direction, falling back to transform.forward when the player looks
        /// straight up or down. It then steps 1.2 m ahead and finds ground there, using colliders
        /// first and WorldGenerator height second, and lifts the result 0.08 m. For example, a
        /// player at (100,30,50) facing +Z gives a candidate at (100,30,51.2), probed by a ray from
        /// y = 230.
        /// </summary>
        private static bool TryGetSignalPoint(Player player, out Vector3 signalPoint, out string failReason)
        {
            signalPoint = Vector3.zero;
            failReason = "Unknown";

            if (player == null)
            {
                failReason = "NoPlayer";
                return false;
            }

            Vector3 look = player.GetLookDir();
            look.y = 0f;

            if (look.sqrMagnitude < 0.0001f)
                look = player.transform.forward;

            look.y = 0f;

            if (look.sqrMagnitude < 0.0001f)
            {
                failReason = "InvalidLookDir";
                return false;
            }

            look.Normalize();

            Vector3 candidate = player.transform.position + look * BoardingSignalPointForwardOffset;

            Vector3 ground;
            if (TryProjectSignalPointToGround(candidate, out ground))
            {
                // The 0.08 m lift matches the shore search, so both ways of deploying store points
                // slightly above the surface.
                signalPoint = ground + Vector3.up * 0.08f;

                Log("Signal", "Signal point OK point=" + F(signalPoint));
                return true;
            }

            float worldHeight;
            if (TryGetWorldGeneratorHeightStatic(candidate.x, candidate.z, out worldHeight))
            {
                signalPoint = new Vector3(candidate.x, worldHeight + 0.08f, candidate.z);

                Log("Signal", "Signal point OK via WorldGenerator point=" + F(signalPoint));
                return true;
            }

            failReason = "NoGround";
            return false;
        }

        /// <summary>
        /// Casts 500 m down from 200 m above the point and keeps the nearest non-trigger hit that
        /// is not under any Ship; every ship is skipped here, not only one. On failure, ground
        /// keeps the input point.
        /// </summary>
        private static bool TryProjectSignalPointToGround(Vector3 point, out Vector3 ground)
        {
            ground = point;

            RaycastHit[] hits = Physics.RaycastAll(
                point + Vector3.up * 200f,
                Vector3.down,
                500f,
                GroundMask,
                QueryTriggerInteraction.Ignore
            );

            if (hits == null || hits.Length == 0)
                return false;

            // RaycastAll returns hits in no guaranteed order, so they are sorted nearest-first
            // before the first acceptable hit is taken.
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit hit = hits[i];

                if (hit.collider == null || hit.collider.isTrigger)
                    continue;

                Ship ownShip = hit.collider.GetComponentInParent<Ship>();
                if (ownShip != null)
                    continue;

                ground = hit.point;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns false when there is no generator, when the height is NaN or infinite, or when
        /// the call throws; the biome output is discarded.
        /// </summary>
        private static bool TryGetWorldGeneratorHeightStatic(float x, float z, out float y)
        {
            y = 0f;

            try
            {
                if (WorldGenerator.instance == null)
                    return false;

                Color biome;
                float h = WorldGenerator.instance.GetHeight(x, z, out biome);

                if (float.IsNaN(h) || float.IsInfinity(h))
                    return false;

                y = h;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs after a humanoid's attack trigger fires. Only the local player holding the signal
        /// tool continues, so the signal is evaluated once, on the client that swung the tool.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
        [HarmonyPostfix]
        private static void Humanoid_OnAttackTrigger_BoardingSignal_Postfix(Humanoid __instance)
        {
            if (__instance == null)
                return;

            // Remote players and other humanoids are ignored because the cast yields null or a
            // different player.
            Player player = __instance as Player;

            if (player == null || player != Player.m_localPlayer)
                return;

            ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();

            if (!IsBoardingSignalTool(weapon))
                return;

            TryUseBoardingSignal(player);
        }

        /// <summary>
        /// Lives on a side's Control node. It is the interactable that deploys and retrieves that
        /// side, the owner-side writer of its ZDO keys, and the poller that mirrors those keys into
        /// visuals on every client.
        /// </summary>
        public class ShipBoardingController : MonoBehaviour, Hoverable, Interactable
        {
            /// <summary>
            /// Copied from the prefab setup. If SideRootPath is null, FindChildByPath returns null
            /// and the references never become ready.
            /// </summary>
            public BoardingSide Side;
            public string SideRootPath;

            private Ship _ship;
            private ZNetView _nview;

            private Transform _sideRoot;
            private Transform _ropeStart;
            private GameObject _ropeVisualObj;
            private LineRenderer _line;

            private GameObject _shipTeleportButtonObj;
            private Transform _shipTeleportPoint;

            private GameObject _shoreTeleportButtonObj;
            private Transform _shoreTeleportPoint;

            /// <summary>
            /// Time.time before which further interactions are ignored; it is set on each accepted
            /// press.
            /// </summary>
            private float _nextUseTime;
            /// <summary>
            /// These three fields only detect changes for the State log; they do not affect any
            /// visuals.
            /// </summary>
            private bool _hasAppliedState;
            private bool _lastAppliedActive;
            private Vector3 _lastAppliedShorePos;
            /// <summary>
            /// Built from Side, so the two controllers sharing one ZNetView register distinct RPC
            /// names.
            /// </summary>
            private string _toggleRpcName;
            /// <summary>
            /// Once true, EnsureRefs returns at once and the cached transforms are reused without
            /// searching again.
            /// </summary>
            private bool _refsReady;
            /// <summary>
            /// Starts at uint.MaxValue so the first UpdateState almost always applies the state,
            /// unless the revision happens to equal that value.
            /// </summary>
            private uint _lastDataRevision = uint.MaxValue;

            /// <summary>
            /// Redraws the rope every frame after the ship has moved, so the ship-side end follows
            /// RopeStart; it is skipped on a dedicated server.
            /// </summary>
            private void LateUpdate()
            {
                if (SafeIsDedicated())
                    return;

                RefreshLine();
            }

            private void OnDisable()
            {
                TryForceRetrieveOnUpgradeDisabled();
            }

            /// <summary>
            /// While deployed, the shore button is unparented and would outlive the ship, so it is
            /// destroyed here. When parented, it goes away with the ship's hierarchy.
            /// </summary>
            private void OnDestroy()
            {
                if (_shoreTeleportButtonObj && _shoreTeleportButtonObj.transform.parent == null)
                    Destroy(_shoreTeleportButtonObj);
            }

            /// <summary>
            /// Acts only while the ship itself is still active in the hierarchy, so deactivating
            /// the whole ship does not clear state here. It also requires a valid view, ownership
            /// and an active side. It writes zeros straight to the ZDO and hides the local objects
            /// without spawning the retrieve effect.
            /// </summary>
            private void TryForceRetrieveOnUpgradeDisabled()
            {
                // Upgrade/root parent kapanınca ship veya component pasif oluyor.
                // Bu durumda aktif teleport/rope state'ini temizliyoruz.

                if (!_ship)
                    _ship = GetComponentInParent<Ship>();

                if (!_nview)
                    _nview = GetComponentInParent<ZNetView>();

                if (!_ship || !_ship.gameObject.activeInHierarchy)
                    return;

                if (!_nview || !_nview.IsValid())
                    return;

                if (!_nview.IsOwner())
                    return;

                ZDO z = _nview.GetZDO();
                if (z == null)
                    return;

                if (z.GetInt(GetActiveHash(Side), 0) == 0)
                    return;

                z.Set(GetActiveHash(Side), 0);
                z.Set(GetShorePosHash(Side), Vector3.zero);
                z.Set(GetShipDeployPosHash(Side), Vector3.zero);

                if (_ropeVisualObj)
                    _ropeVisualObj.SetActive(false);

                if (_shipTeleportButtonObj)
                    _shipTeleportButtonObj.SetActive(false);

                if (_shoreTeleportButtonObj)
                    _shoreTeleportButtonObj.SetActive(false);

                Log("State", "Force retrieve on Boarding disabled side=" + Side);
            }

            /// <summary>
            /// Registers the toggle RPC only when the view is valid. It then polls the ZDO every
            /// 0.2 s starting after 0.1 s, and checks movement every 0.5 s starting after 0.5 s.
            /// </summary>
            private void Awake()
            {
                _ship = GetComponentInParent<Ship>();
                _nview = GetComponentInParent<ZNetView>();

                // Depends on Side, which for spawned ships comes from the serialized value set
                // during prefab setup.
                _toggleRpcName = "RPC_ShipBoardingRope_Toggle_" + Side;

                if (_nview && _nview.IsValid())
                {
                    try
                    {
                        _nview.Register<long>(_toggleRpcName, RPC_Toggle);
                    }
                    catch (System.Exception ex)
                    {
                        Log("Setup", "RPC register failed side=" + Side + " error=" + ex.GetType().Name);
                    }
                }

                EnsureRefs();

                InvokeRepeating(nameof(UpdateState), 0.1f, 0.2f);
                InvokeRepeating(nameof(CheckMovement), 0.5f, 0.5f);
            }

            /// <summary>
            /// Resolves the side's parts lazily and is called from most entry points until all ten
            /// references are found. Parts found on earlier calls stay cached, but the ready flag
            /// needs every one of them. Once ready, it points the ship button at the shore point
            /// and the shore button at the ship point.
            /// </summary>
            private void EnsureRefs()
            {
                if (_refsReady)
                    return;

                if (!_ship)
                    _ship = GetComponentInParent<Ship>();

                if (!_nview)
                    _nview = GetComponentInParent<ZNetView>();

                // If the ship is not found, the top of the transform hierarchy is used as the root
                // for the path lookup.
                Transform root = _ship ? _ship.transform : transform.root;

                if (!root)
                    return;

                _sideRoot = FindChildByPath(root, SideRootPath);

                if (!_sideRoot)
                {
                    LogThrottled("missing_side_" + Side, "Setup", "Missing side root: " + SideRootPath, 3f);
                    return;
                }

                Transform control = _sideRoot.Find(ControlName);
                if (control)
                    _ropeStart = control.Find(RopeStartName);

                Transform ropeVisual = _sideRoot.Find(RopeVisualName);
                if (ropeVisual)
                {
                    _ropeVisualObj = ropeVisual.gameObject;
                    _line = ropeVisual.GetComponent<LineRenderer>();
                }

                Transform shipBtn = _sideRoot.Find(ShipTeleportButtonName);
                if (shipBtn)
                    _shipTeleportButtonObj = shipBtn.gameObject;

                Transform shipPoint = _sideRoot.Find(ShipTeleportPointName);
                if (shipPoint)
                    _shipTeleportPoint = shipPoint;

                Transform shoreBtn = _sideRoot.Find(ShoreTeleportButtonName);
                if (shoreBtn)
                {
                    _shoreTeleportButtonObj = shoreBtn.gameObject;

                    // The shore point is searched under the shore button, not under the side root,
                    // so it follows the button when the button is detached.
                    Transform shorePoint = shoreBtn.Find(ShoreTeleportPointName);
                    if (shorePoint)
                        _shoreTeleportPoint = shorePoint;
                }

                _refsReady =
                    _ship != null &&
                    _nview != null &&
                    _sideRoot != null &&
                    _ropeStart != null &&
                    _ropeVisualObj != null &&
                    _line != null &&
                    _shipTeleportButtonObj != null &&
                    _shipTeleportPoint != null &&
                    _shoreTeleportButtonObj != null &&
                    _shoreTeleportPoint != null;

                if (_refsReady)
                {
                    // Ship-side button no longer teleports to a ship-side interact marker.
                    // Both buttons must aim at the same world shore target; otherwise the first
                    // Ship→Shore interact can still use the old ship-side point.
                    var shipSideButton = _shipTeleportButtonObj.GetComponent<ShipBoardingTeleportButton>();
                    if (shipSideButton != null)
                        shipSideButton.SetForcedTarget(_shoreTeleportPoint);

                    var shoreSideButton = _shoreTeleportButtonObj.GetComponent<ShipBoardingTeleportButton>();
                    if (shoreSideButton != null)
                        shoreSideButton.SetForcedTarget(_shipTeleportPoint);
                }

                if (_refsReady)
                    Log("Setup", "Refs ready side=" + Side);
                else
                    LogThrottled("refs_missing_" + Side, "Setup",
                        "Refs missing side=" + Side +
                        " ship=" + (_ship != null) +
                        " nview=" + (_nview != null) +
                        " ropeStart=" + (_ropeStart != null) +
                        " ropeVisual=" + (_ropeVisualObj != null) +
                        " line=" + (_line != null) +
                        " shipBtn=" + (_shipTeleportButtonObj != null) +
                        " shipPoint=" + (_shipTeleportPoint != null) +
                        " shoreBtn=" + (_shoreTeleportButtonObj != null) +
                        " shorePoint=" + (_shoreTeleportPoint != null),
                        5f);
            }

            // ============================================================
            // Interact / hover UI
            // ============================================================

            public string GetHoverName()
            {
                return Localize("$ship_galleon_boarding_hover_name_DO");
            }

            public float GetHoverOffset()
            {
                return 0f;
            }

            /// <summary>
            /// Shows Retrieve or Deploy from the shared active flag. If the $KEY_Use token comes
            /// back unlocalized, a literal E is shown instead.
            /// </summary>
            public string GetHoverText()
            {
                EnsureRefs();

                string action = IsActive()
                    ? "$ship_galleon_boarding_retrieve_DO"
                    : "$ship_galleon_boarding_deploy_DO";

                string key = Localize("$KEY_Use");
                if (key == "$KEY_Use")
                    return Localize("[<color=yellow><b>E</b></color>] " + action);

                return Localize("[<color=yellow><b>$KEY_Use</b></color>] " + action);
            }

            /// <summary>
            /// A held press is declined with false. Every other path returns true, so the game
            /// treats the press as used, even when it is blocked. Before deploying, the local
            /// client checks the speed setting and runs a preview search so it can report failure
            /// at once. After that the press goes to the owner: directly if this client owns the
            /// ZDO, after a successful claim otherwise, or else through the RPC.
            /// </summary>
            public bool Interact(Humanoid user, bool hold, bool alt)
            {
                if (hold)
                    return false;

                EnsureRefs();

                if (!_refsReady || !_nview || !_nview.IsValid())
                {
                    LogThrottled("interact_no_refs_" + Side, "Interact",
                        "Blocked: refs/nview not ready side=" + Side, 3f);
                    return true;
                }

                // With the 0.35 s cooldown, a press at t = 5.0 sets the next allowed time to 5.35,
                // so a press at 5.2 is ignored.
                if (Time.time < _nextUseTime)
                    return true;

                _nextUseTime = Time.time + UseCooldown;

                bool active = IsActive();
                Log("Interact", "Interact side=" + Side + " active=" + active);

                if (!active)
                {
                    if (_ship && _ship.GetSpeedSetting() != Ship.Speed.Stop)
                    {
                        Message(user, "$ship_galleon_boarding_ship_moving_DO");
                        Log("Interact", "Deploy blocked: ship moving side=" + Side);
                        return true;
                    }

                    // The previewed point is thrown away; the owner runs its own search in
                    // ToggleAsOwner and stores that result.
                    Vector3 dummy;
                    string failReason;

                    if (!TryFindShorePoint(out dummy, out failReason))
                    {
                        Message(user, "$ship_galleon_boarding_no_shore_DO");
                        Log("Search", "Local preview failed side=" + Side + " reason=" + failReason);
                        return true;
                    }
                }

                if (_nview.IsOwner())
                {
                    ToggleAsOwner(user);
                }
                else
                {
                    TryClaimOwnership("Interact");

                    if (_nview.IsOwner())
                    {
                        ToggleAsOwner(user);
                    }
                    else
                    {
                        try
                        {
                            // The long argument is not read by RPC_Toggle; the owner performs the
                            // toggle with no user, so no messages reach the sender.
                            _nview.InvokeRPC(_toggleRpcName, 0L);
                            Log("Ownership", "Sent toggle RPC to owner side=" + Side);
                        }
                        catch (System.Exception ex)
                        {
                            Log("Ownership", "Toggle RPC failed side=" + Side + " error=" + ex.GetType().Name);
                        }
                    }
                }

                return true;
            }

            public bool UseItem(Humanoid user, ItemDrop.ItemData item)
            {
                return false;
            }

            // ============================================================
            // Ownership / sync
            // ============================================================

            private void RPC_Toggle(long sender, long _)
            {
                // The sender and the argument are ignored. A peer that is not the owner does
                // nothing, so an RPC that reaches a non-owner is silently dropped.
                if (!_nview || !_nview.IsValid())
                    return;

                if (!_nview.IsOwner())
                    return;

                ToggleAsOwner(null);
            }

            /// <summary>
            /// An active side is retrieved with no further checks. An inactive side needs a stopped
            /// ship and a successful shore search, and deploying it clears the other side first, so
            /// at most one side per ship is deployed at a time.
            /// </summary>
            private void ToggleAsOwner(Humanoid user)
            {
                if (!_nview || !_nview.IsValid())
                    return;

                if (!_nview.IsOwner())
                    return;

                if (IsActive())
                {
                    SetActiveAsOwner(false, Vector3.zero, Vector3.zero, "ManualRetrieve");
                    return;
                }

                if (_ship && _ship.GetSpeedSetting() != Ship.Speed.Stop)
                {
                    if (user != null)
                        Message(user, "$ship_galleon_boarding_ship_moving_DO");

                    Log("Interact", "Owner deploy blocked: ship moving side=" + Side);
                    return;
                }

                Vector3 shorePos;
                string failReason;

                if (!TryFindShorePoint(out shorePos, out failReason))
                {
                    if (user != null)
                        Message(user, "$ship_galleon_boarding_no_shore_DO");

                    Log("Search", "Owner search failed side=" + Side + " reason=" + failReason);
                    return;
                }

                // Records where the ship stood at deploy time; CheckMovement measures drift from
                // this point.
                Vector3 shipPos = _ship ? _ship.transform.position : transform.position;

                // The other side's keys are cleared before this side is written. Only this side's
                // visuals are applied at once; the other controller sees the change on its next
                // revision poll.
                SetOtherSideInactiveAsOwner();
                SetActiveAsOwner(true, shorePos, shipPos, "Deploy");
            }

            /// <summary>
            /// Requests ownership and reports the ownership state right after the request; any
            /// exception is logged and the state is still returned.
            /// </summary>
            private bool TryClaimOwnership(string reason)
            {
                if (!_nview || !_nview.IsValid())
                    return false;

                if (_nview.IsOwner())
                    return true;

                try
                {
                    _nview.ClaimOwnership();
                }
                catch (System.Exception ex)
                {
                    Log("Ownership", "ClaimOwnership exception side=" + Side + " reason=" + reason + " error=" + ex.GetType().Name);
                }

                bool owns = _nview.IsOwner();

                if (owns)
                    Log("Ownership", "ClaimOwnership OK side=" + Side + " reason=" + reason);
                else
                    LogThrottled("claim_failed_" + Side, "Ownership",
                        "ClaimOwnership FAILED side=" + Side + " reason=" + reason, 3f);

                return owns;
            }

            // ============================================================
            // Signal support
            // ============================================================

            public bool CanDeploySignalPoint(Vector3 signalPoint, out float score, out string failReason)
            {
                // Score and failReason are always assigned, so callers can log them even on
                // failure.
                score = float.MaxValue;
                failReason = "Unknown";

                EnsureRefs();

                if (!_refsReady || !_ship || !_ropeStart || !_nview || !_nview.IsValid())
                {
                    failReason = "RefsNotReady";
                    return false;
                }

                if (_ship.GetSpeedSetting() != Ship.Speed.Stop)
                {
                    failReason = "ShipMoving";
                    return false;
                }

                Vector3 sideDir = GetSideDirection(_ship, _ropeStart, Side);
                if (sideDir.sqrMagnitude < 0.0001f)
                {
                    failReason = "InvalidSideDirection";
                    return false;
                }

                // The distance and angle tests use a flattened vector from RopeStart, so height
                // differences do not count.
                Vector3 toSignal = signalPoint - _ropeStart.position;
                toSignal.y = 0f;

                float dist = toSignal.magnitude;
                if (dist <= 0.1f)
                {
                    failReason = "SignalTooClose";
                    return false;
                }

                if (dist > BoardingSignalMaxRopeDistance)
                {
                    failReason = "SignalTooFar distance=" + dist.ToString("0.0");
                    return false;
                }

                float dot = Vector3.Dot(toSignal.normalized, sideDir);

                if (dot < BoardingSignalMinSideDot)
                {
                    failReason = "WrongSide dot=" + dot.ToString("0.00");
                    return false;
                }

                // When no water volume is found, the depth stays 0 and the depth check is skipped.
                float waterDepth = 0f;
                if (TryGetWaterDepth(signalPoint, out waterDepth))
                {
                    if (waterDepth > MaxAllowedWaterDepth)
                    {
                        failReason = "TooWet depth=" + waterDepth.ToString("0.00");
                        return false;
                    }
                }

                // Lower is better. For example, distance 20, dot 0.9 and depth −1 give 20 + 0.1·30
                // + 0 = 23, because a negative depth is clamped to zero before it is weighted.
                score =
                    dist +
                    (1f - dot) * 30f +
                    Mathf.Max(0f, waterDepth) * 100f;

                failReason = "OK";
                return true;
            }

            /// <summary>
            /// Unlike a manual deploy, no shore search runs: the signal point itself becomes the
            /// stored shore position, after the same checks pass again and ownership is held or
            /// claimed.
            /// </summary>
            public bool TryDeployToSignalPoint(Vector3 signalPoint, Humanoid user, string reason)
            {
                EnsureRefs();

                if (!_refsReady || !_nview || !_nview.IsValid())
                    return false;

                float score;
                string failReason;

                if (!CanDeploySignalPoint(signalPoint, out score, out failReason))
                {
                    Log("Signal", "Side rejected side=" + Side + " reason=" + failReason);
                    return false;
                }

                if (!_nview.IsOwner())
                    TryClaimOwnership(reason);

                if (!_nview.IsOwner())
                {
                    LogThrottled("signal_claim_failed_" + Side, "Signal",
                        "Deploy failed: cannot claim ownership side=" + Side, 3f);
                    return false;
                }

                Vector3 shipPos = _ship ? _ship.transform.position : transform.position;

                SetOtherSideInactiveAsOwner();
                SetActiveAsOwner(true, signalPoint, shipPos, reason);

                Log("Signal", "Deploy OK side=" + Side + " score=" + score.ToString("0.00") + " point=" + F(signalPoint));
                return true;
            }

            /// <summary>
            /// Reads the shared flag and returns false whenever the view or its ZDO is unavailable.
            /// </summary>
            private bool IsActive()
            {
                if (!_nview || !_nview.IsValid())
                    return false;

                ZDO z = _nview.GetZDO();
                if (z == null)
                    return false;

                return z.GetInt(GetActiveHash(Side), 0) != 0;
            }

            /// <summary>
            /// Writes all three keys, with zeros when retrieving, then spawns the matching effect
            /// at RopeStart. It applies the new state locally at once instead of waiting for the
            /// next poll.
            /// </summary>
            private void SetActiveAsOwner(bool active, Vector3 shorePos, Vector3 shipDeployPos, string reason)
            {
                if (!_nview || !_nview.IsValid() || !_nview.IsOwner())
                    return;

                ZDO z = _nview.GetZDO();
                if (z == null)
                    return;

                z.Set(GetActiveHash(Side), active ? 1 : 0);
                z.Set(GetShorePosHash(Side), active ? shorePos : Vector3.zero);
                z.Set(GetShipDeployPosHash(Side), active ? shipDeployPos : Vector3.zero);
                if (active)
                    SpawnDeployFx();
                else
                    SpawnRetrieveFx();

                Log("State", "SetActive side=" + Side +
                    " active=" + active +
                    " reason=" + reason +
                    " shore=" + F(shorePos));

                ApplyStateFromZdo();
            }

            /// <summary>
            /// Spawns the deploy effect through ZNetScene.SpawnObject at RopeStart's position and
            /// rotation; a missing RopeStart, scene or prefab means no effect.
            /// </summary>
            private void SpawnDeployFx()
            {
                if (!_ropeStart)
                    return;

                if (string.IsNullOrEmpty(BoardingDeployFxPrefabName))
                    return;

                if (ZNetScene.instance == null)
                    return;

                GameObject fx = ZNetScene.instance.GetPrefab(BoardingDeployFxPrefabName);

                if (!fx)
                {
                    LogThrottled("missing_deploy_fx", "State",
                        "Deploy FX prefab not found: " + BoardingDeployFxPrefabName, 5f);
                    return;
                }

                ZNetScene.instance.SpawnObject(_ropeStart.position, _ropeStart.rotation, fx);
            }

            /// <summary>
            /// Mirrors SpawnDeployFx with the retrieve prefab, at the same RopeStart pose.
            /// </summary>
            private void SpawnRetrieveFx()
            {
                if (!_ropeStart)
                    return;

                if (string.IsNullOrEmpty(BoardingRetrieveFxPrefabName))
                    return;

                if (ZNetScene.instance == null)
                    return;

                GameObject fx = ZNetScene.instance.GetPrefab(BoardingRetrieveFxPrefabName);

                if (!fx)
                {
                    LogThrottled("missing_retrieve_fx", "State",
                        "Retrieve FX prefab not found: " + BoardingRetrieveFxPrefabName, 5f);
                    return;
                }

                ZNetScene.instance.SpawnObject(_ropeStart.position, _ropeStart.rotation, fx);
            }

            /// <summary>
            /// Clears the opposite side's three keys on the shared ZDO without any effect, so a
            /// switch of sides plays only the new side's deploy effect.
            /// </summary>
            private void SetOtherSideInactiveAsOwner()
            {
                if (!_nview || !_nview.IsValid() || !_nview.IsOwner())
                    return;

                ZDO z = _nview.GetZDO();
                if (z == null)
                    return;

                BoardingSide other = GetOtherSide(Side);

                z.Set(GetActiveHash(other), 0);
                z.Set(GetShorePosHash(other), Vector3.zero);
                z.Set(GetShipDeployPosHash(other), Vector3.zero);

                Log("State", "Other side disabled by deploy side=" + Side + " other=" + other);
            }

            // ============================================================
            // State update
            // ============================================================

            private void UpdateState()
            {
                // Runs every 0.2 s. The ZDO's data revision changes on any write to that ZDO,
                // including unrelated ship data, so ApplyStateFromZdo must tolerate being applied
                // repeatedly with the same values.
                EnsureRefs();

                if (!_refsReady || !_nview || !_nview.IsValid())
                    return;

                ZDO z = _nview.GetZDO();
                if (z == null)
                    return;

                uint rev = z.DataRevision;

                if (_lastDataRevision == rev)
                    return;

                _lastDataRevision = rev;

                ApplyStateFromZdo();
            }

            /// <summary>
            /// Mirrors the stored flag into the rope object and both buttons. When active, the
            /// shore button is unparented with its world pose kept and moved to the stored
            /// position. When inactive, it is hidden and parented back under the side root, again
            /// keeping its world pose.
            /// </summary>
            private void ApplyStateFromZdo()
            {
                EnsureRefs();

                if (!_refsReady || !_nview || !_nview.IsValid())
                    return;

                ZDO z = _nview.GetZDO();
                if (z == null)
                    return;

                bool active = z.GetInt(GetActiveHash(Side), 0) != 0;
                Vector3 shorePos = z.GetVec3(GetShorePosHash(Side), Vector3.zero);

                if (_ropeVisualObj.activeSelf != active)
                    _ropeVisualObj.SetActive(active);

                if (_shipTeleportButtonObj.activeSelf != active)
                    _shipTeleportButtonObj.SetActive(active);

                if (active)
                {
                    // Deployed edilen shore button ship'ten bağımsız dünyada kalmalı.
                    if (_shoreTeleportButtonObj.transform.parent != null)
                        _shoreTeleportButtonObj.transform.SetParent(null, true);

                    // Only the position is set; the detached button keeps the world rotation it
                    // had when it was unparented.
                    _shoreTeleportButtonObj.transform.position = shorePos;

                    if (!_shoreTeleportButtonObj.activeSelf)
                        _shoreTeleportButtonObj.SetActive(true);

                    RefreshLine();
                }
                else
                {
                    if (_shoreTeleportButtonObj.activeSelf)
                        _shoreTeleportButtonObj.SetActive(false);

                    if (_shoreTeleportButtonObj.transform.parent != _sideRoot)
                        _shoreTeleportButtonObj.transform.SetParent(_sideRoot, true);
                }

                // Logs only on the first apply, when the flag flips, or when the shore position
                // moves more than 0.05 m.
                if (!_hasAppliedState || _lastAppliedActive != active || Vector3.Distance(_lastAppliedShorePos, shorePos) > 0.05f)
                {
                    _hasAppliedState = true;
                    _lastAppliedActive = active;
                    _lastAppliedShorePos = shorePos;

                    Log("State", "ApplyState CHANGED side=" + Side +
                        " active=" + active +
                        " shore=" + F(shorePos));
                }
            }

            /// <summary>
            /// Draws a two-point world-space line from RopeStart to RopeEnd, or to the stored shore
            /// position. It does nothing when the side is inactive or the stored position is
            /// exactly zero; in that case ApplyStateFromZdo has hidden the whole rope object.
            /// </summary>
            private void RefreshLine()
            {
                if (!_refsReady || !_line || !_nview || !_nview.IsValid())
                    return;

                ZDO z = _nview.GetZDO();
                if (z == null)
                    return;

                if (z.GetInt(GetActiveHash(Side), 0) == 0)
                    return;

                Vector3 shorePos = z.GetVec3(GetShorePosHash(Side), Vector3.zero);
                if (shorePos == Vector3.zero)
                    return;

                Transform ropeEnd = _shoreTeleportButtonObj
                    ? _shoreTeleportButtonObj.transform.Find(ShoreRopeEndName)
                    : null;

                // Falls back to the stored shore position when the shore button has no RopeEnd
                // child.
                Vector3 endPos = ropeEnd ? ropeEnd.position : shorePos;

                // Rope SHIP RopeStart -> SHORE RopeEnd arasında gerçekten uzama alsın diye
                // world-space noktalar kullanıyoruz.
                _line.useWorldSpace = true;
                _line.positionCount = 2;
                _line.SetPosition(0, _ropeStart.position);
                _line.SetPosition(1, endPos);
                _line.enabled = true;
            }

            /// <summary>
            /// Runs on the owner only. An active side is retrieved as soon as the speed setting
            /// leaves Stop, or when the ship's horizontal drift from its deploy position exceeds 10
            /// m. A missing deploy-position key defaults to the current position, which gives zero
            /// drift.
            /// </summary>
            private void CheckMovement()
            {
                if (!_refsReady || !_ship || !_nview || !_nview.IsValid())
                    return;

                if (!_nview.IsOwner())
                    return;

                ZDO z = _nview.GetZDO();
                if (z == null)
                    return;

                if (z.GetInt(GetActiveHash(Side), 0) == 0)
                    return;

                if (_ship.GetSpeedSetting() != Ship.Speed.Stop)
                {
                    SetActiveAsOwner(false, Vector3.zero, Vector3.zero, "AutoRetrieveSpeedSetting");
                    Log("Movement", "Auto retrieve side=" + Side + " reason=SpeedSetting");
                    return;
                }

                Vector3 current = _ship.transform.position;
                Vector3 deployedAt = z.GetVec3(GetShipDeployPosHash(Side), current);

                current.y = 0f;
                deployedAt.y = 0f;

                // For example, deployed at x = 0, z = 0 and now at x = 8, z = 7: √113 ≈ 10.63 m,
                // which exceeds 10 and triggers a retrieve.
                float dist = Vector3.Distance(current, deployedAt);

                if (dist > ShipMovedRetrieveDistance)
                {
                    SetActiveAsOwner(false, Vector3.zero, Vector3.zero, "AutoRetrieveShipMoved");
                    Log("Movement", "Auto retrieve side=" + Side + " reason=ShipMoved distance=" + dist.ToString("0.00"));
                }
            }

            // ============================================================
            // Search / depth / ground
            // ============================================================

            private bool TryFindShorePoint(out Vector3 shorePoint, out string failReason)
            {
                // Runs one search pass outward from RopeStart along the side direction; the pass
                // label only appears in logs.
                shorePoint = Vector3.zero;
                failReason = "Unknown";

                EnsureRefs();

                if (!_refsReady || !_ship || !_ropeStart)
                {
                    failReason = "RefsNotReady";
                    return false;
                }

                Vector3 origin = _ropeStart.position;
                Vector3 sideDir = GetSideDirection(_ship, _ropeStart, Side);

                Vector3 ropeStartLocal = _ship.transform.InverseTransformPoint(_ropeStart.position);

                Log("Search", "Search start side=" + Side +
                    " localRopeStart=" + F(ropeStartLocal, "0.00") +
                    " sideDir=" + F(sideDir, "0.00"));

                if (sideDir.sqrMagnitude < 0.0001f)
                {
                    failReason = "InvalidSideDirection";
                    return false;
                }

                return TryFindShorePointInDirection(origin, sideDir, "primary", out shorePoint, out failReason);
            }

            private bool TryFindShorePointInDirection(
                Vector3 origin,
                Vector3 sideDir,
                string passName,
                out Vector3 shorePoint,
                out string failReason)
            {
                // Probes the rings from near to far. It returns at once on the first candidate
                // that is nearly dry (depth ≤ 0.05) and within 24 m. Otherwise it keeps the
                // best-scoring candidate that is not too wet. failReason only holds the most
                // recent rejection.
                shorePoint = Vector3.zero;
                failReason = "Unknown";

                int totalChecked = 0;
                int groundHits = 0;
                int dryHits = 0;
                int wetHits = 0;

                bool hasBest = false;

                Vector3 bestGround = Vector3.zero;
                float bestScore = float.MaxValue;
                float bestDepth = 9999f;
                float bestDistance = 0f;
                float bestAngle = 0f;

                for (int d = 0; d < SearchDistances.Length; d++)
                {
                    float distance = SearchDistances[d];

                    for (int a = 0; a < SearchAngles.Length; a++)
                    {
                        float angle = SearchAngles[a];

                        Vector3 dir = Quaternion.AngleAxis(angle, Vector3.up) * sideDir;
                        dir.y = 0f;

                        if (dir.sqrMagnitude < 0.0001f)
                            continue;

                        dir.Normalize();

                        // Ship her yönde otomatik olarak dışarı sayılmaz.
                        if (Vector3.Dot(dir, sideDir) < BoardingSignalMinSideDot)
                            continue;

                        // The candidate sits at RopeStart height; the ground probe replaces its Y.
                        Vector3 candidate = origin + dir * distance;

                        totalChecked++;

                        Vector3 ground;
                        string groundFail;

                        if (!TryGetGroundPoint(candidate, out ground, out groundFail))
                        {
                            failReason = groundFail;
                            continue;
                        }

                        groundHits++;

                        float depth = 0f;

                        if (TryGetWaterDepth(ground, out depth))
                        {
                            if (depth > MaxAllowedWaterDepth)
                            {
                                wetHits++;
                                failReason = "TooWet depth=" + depth.ToString("0.00");
                                continue;
                            }
                        }

                        dryHits++;

                        // Score example: 10 m at 0° with depth 0.3 gives 30 + 10 + 0 = 40. At 12 m
                        // and 25° with the same depth it gives 30 + 12 + 3.75 = 45.75, so the
                        // first stays best. A later 14 m probe at −25° with depth 0.02 returns at
                        // once.
                        float score = 0f;

                        // İlk kural: kuru zemin her zaman ıslak/geçici water üstünden daha iyi.
                        score += Mathf.Max(0f, depth) * 100f;

                        // İkinci kural: daha yakın yer daha iyi.
                        score += distance * 1.0f;

                        // Üçüncü kural: daha çok perpendicular/cephe yönü daha iyi.
                        score += Mathf.Abs(angle) * BoardingSignalMinSideDot;

                        if (!hasBest || score < bestScore)
                        {
                            hasBest = true;
                            bestGround = ground;
                            bestScore = score;
                            bestDepth = depth;
                            bestDistance = distance;
                            bestAngle = angle;
                        }

                        // Yakın ve gerçekten kuru bulduysak günlük teleport amacı için yeterli.
                        if (depth <= 0.05f && distance <= 24f)
                        {
                            // The found point is stored 0.08 m above the ground.
                            shorePoint = ground + Vector3.up * 0.08f;

                            Log("Search", "Search success IMMEDIATE pass=" + passName +
                                " side=" + Side +
                                " distance=" + distance.ToString("0.0") +
                                " angle=" + angle.ToString("0.0") +
                                " depth=" + depth.ToString("0.00") +
                                " checked=" + totalChecked +
                                " point=" + F(shorePoint));

                            return true;
                        }
                    }
                }

                // Reached only when no candidate met the immediate rule; the lowest score seen
                // wins.
                if (hasBest)
                {
                    shorePoint = bestGround + Vector3.up * 0.08f;

                    Log("Search", "Search success BEST pass=" + passName +
                        " side=" + Side +
                        " distance=" + bestDistance.ToString("0.0") +
                        " angle=" + bestAngle.ToString("0.0") +
                        " depth=" + bestDepth.ToString("0.00") +
                        " checked=" + totalChecked +
                        " groundHits=" + groundHits +
                        " dryHits=" + dryHits +
                        " wetHits=" + wetHits +
                        " point=" + F(shorePoint));

                    return true;
                }

                Log("Search", "Search failed pass=" + passName +
                    " side=" + Side +
                    " checked=" + totalChecked +
                    " groundHits=" + groundHits +
                    " dryHits=" + dryHits +
                    " wetHits=" + wetHits +
                    " lastReason=" + failReason);

                return false;
            }

            /// <summary>
            /// Returns false when no water surface is found. On success, a positive depth means the
            /// ground lies under water.
            /// </summary>
            private bool TryGetWaterDepth(Vector3 ground, out float waterDepth)
            {
                waterDepth = 0f;

                float waterY;
                if (!TryGetWaterSurfaceY(ground, out waterY))
                    return false;

                waterDepth = waterY - ground.y;
                return true;
            }

            /// <summary>
            /// On a dedicated server, WorldGenerator height is tried first, but a collider hit
            /// still replaces it when the ray finds one. On clients, colliders come first and the
            /// generator is the fallback. On failure, groundPoint keeps the candidate and fail
            /// names the path taken.
            /// </summary>
            private bool TryGetGroundPoint(Vector3 candidate, out Vector3 groundPoint, out string fail)
            {
                groundPoint = candidate;
                fail = "None";

                if (SafeIsDedicated())
                {
                    // Dedicated: önce WorldGenerator; tüm collider'ları tarayan Unity raycast son fallback.
                    float worldHeight;
                    if (TryGetWorldGeneratorHeight(candidate.x, candidate.z, out worldHeight))
                    {
                        groundPoint = new Vector3(candidate.x, worldHeight, candidate.z);

                        Vector3 raycastPoint;
                        if (TryRaycastGroundBelow(candidate + Vector3.up * 200f, 500f, out raycastPoint))
                            groundPoint = raycastPoint;

                        return true;
                    }

                    Vector3 worldPoint;
                    if (TryRaycastGroundBelow(candidate + Vector3.up * 200f, 500f, out worldPoint))
                    {
                        groundPoint = worldPoint;
                        return true;
                    }

                    fail = "DedicatedNoGround";
                    return false;
                }

                // Local/single player'da önce gerçek collider ground; yoksa WorldGenerator fallback.
                Vector3 raw;
                if (TryRaycastGroundBelow(candidate + Vector3.up * 200f, 500f, out raw))
                {
                    groundPoint = raw;
                    return true;
                }

                float y;
                if (TryGetWorldGeneratorHeight(candidate.x, candidate.z, out y))
                {
                    groundPoint = new Vector3(candidate.x, y, candidate.z);
                    return true;
                }

                fail = "LocalNoGround";
                return false;
            }

            /// <summary>
            /// Unlike TryProjectSignalPointToGround, only this controller's own ship is skipped, so
            /// another ship's collider counts as ground here. On failure, ground keeps the origin.
            /// </summary>
            private bool TryRaycastGroundBelow(Vector3 origin, float maxDist, out Vector3 ground)
            {
                ground = origin;

                RaycastHit[] hits = Physics.RaycastAll(
                    origin,
                    Vector3.down,
                    maxDist,
                    GroundMask,
                    QueryTriggerInteraction.Ignore
                );

                if (hits == null || hits.Length == 0)
                    return false;

                System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

                for (int i = 0; i < hits.Length; i++)
                {
                    RaycastHit hit = hits[i];

                    if (hit.collider == null || hit.collider.isTrigger)
                        continue;

                    // Kendi ship collider'ına çarpan hit'i ignore et.
                    if (IsOwnShipCollider(hit.collider))
                        continue;

                    ground = hit.point;
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Treats a collider as part of this ship when the ship root is an ancestor of the
            /// collider, or of its attached rigidbody, or when the nearest ZNetView above the
            /// collider is the ship's own view.
            /// </summary>
            private bool IsOwnShipCollider(Collider col)
            {
                if (col == null || _ship == null)
                    return false;

                Transform shipRoot = _ship.transform;
                Transform t = col.transform;

                while (t != null)
                {
                    if (t == shipRoot)
                        return true;

                    t = t.parent;
                }

                if (col.attachedRigidbody != null)
                {
                    t = col.attachedRigidbody.transform;
                    while (t != null)
                    {
                        if (t == shipRoot)
                            return true;

                        t = t.parent;
                    }
                }

                ZNetView colNview = col.GetComponentInParent<ZNetView>();
                ZNetView myNview = _ship.GetComponent<ZNetView>();
                if (colNview != null && myNview != null && colNview == myNview)
                    return true;

                return false;
            }

            /// <summary>
            /// The same generator query as TryGetWorldGeneratorHeightStatic, with the same false
            /// results on a missing generator, a NaN or infinite height, or an exception.
            /// </summary>
            private bool TryGetWorldGeneratorHeight(float x, float z, out float y)
            {
                y = 0f;

                try
                {
                    if (WorldGenerator.instance == null)
                        return false;

                    Color biome;
                    float h = WorldGenerator.instance.GetHeight(x, z, out biome);

                    if (float.IsNaN(h) || float.IsInfinity(h))
                        return false;

                    y = h;
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Picks the WaterVolume whose collider is nearest to the point, using ClosestPoint and
            /// squared distance; it stops early when the point lies inside a collider. The surface
            /// height is then read from that volume.
            /// </summary>
            private bool TryGetWaterSurfaceY(Vector3 point, out float waterY)
            {
                waterY = 0f;

                var instances = WaterVolume.Instances;
                if (instances == null || instances.Count == 0)
                    return false;

                WaterVolume closest = null;
                float closestDist = float.MaxValue;

                for (int i = 0; i < instances.Count; i++)
                {
                    WaterVolume volume = instances[i];
                    if (volume == null)
                        continue;

                    Collider col = null;

                    try
                    {
                        col = volume.GetComponent<Collider>();
                    }
                    catch
                    {
                        col = null;
                    }

                    if (col == null)
                        continue;

                    Vector3 close = col.ClosestPoint(point);
                    float d = (close - point).sqrMagnitude;

                    if (d < closestDist)
                    {
                        closestDist = d;
                        closest = volume;

                        if (closestDist <= 0.000001f)
                            break;
                    }
                }

                if (closest == null)
                    return false;

                try
                {
                    waterY = closest.GetWaterSurface(point, 1f);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Only chooses the fallback target and the hover label when no forced target has been set.
        /// </summary>
        public enum TeleportDirection
        {
            ShipToShore,
            ShoreToShip
        }

        /// <summary>
        /// Placed on both teleport buttons of a side; using one moves the character to its target
        /// point, faces it along that point's forward and resets its fall state.
        /// </summary>
        public class ShipBoardingTeleportButton : MonoBehaviour, Hoverable, Interactable
        {
            public BoardingSide Side;
            public string SideRootPath;
            public TeleportDirection Direction;

            private Transform _targetPoint;
            private bool _refsReady;

            private Transform _forcedTarget;

            /// <summary>
            /// A non-null target overrides any searched target from then on. Passing null clears
            /// the override and marks the button not ready, so EnsureRefs searches again.
            /// </summary>
            public void SetForcedTarget(Transform target)
            {
                _forcedTarget = target;
                _targetPoint = target;
                _refsReady = target != null;
            }

            private void Awake()
            {
                EnsureRefs();
            }

            private void OnEnable()
            {
                EnsureRefs();
            }

            /// <summary>
            /// A forced target wins on every call. Without one, the target is searched for once by
            /// direction: the shore point under the shore button, or the ship teleport point under
            /// the side root.
            /// </summary>
            private void EnsureRefs()
            {
                if (_forcedTarget)
                {
                    _targetPoint = _forcedTarget;
                    _refsReady = true;
                    return;
                }

                if (_refsReady)
                    return;

                Ship ship = GetComponentInParent<Ship>();
                Transform root = ship ? ship.transform : transform.root;

                if (!root)
                    return;

                Transform sideRoot = FindChildByPath(root, SideRootPath);
                if (!sideRoot)
                    return;

                if (Direction == TeleportDirection.ShipToShore)
                {
                    Transform shoreBtn = sideRoot.Find(ShoreTeleportButtonName);
                    if (shoreBtn)
                        _targetPoint = shoreBtn.Find(ShoreTeleportPointName);
                }
                else
                {
                    _targetPoint = sideRoot.Find(ShipTeleportPointName);
                }

                _refsReady = _targetPoint != null;

                if (!_refsReady)
                    LogThrottled("teleport_refs_missing_" + Side + "_" + Direction, "Setup",
                        "Teleport target missing side=" + Side + " dir=" + Direction, 5f);
            }

            public string GetHoverName()
            {
                return Localize("$ship_galleon_boarding_hover_name_DO");
            }

            public float GetHoverOffset()
            {
                return 0f;
            }

            /// <summary>
            /// Shows a grey too-far label when the local player is 2.5 m or more from the button.
            /// </summary>
            public string GetHoverText()
            {
                Player p = Player.m_localPlayer;

                if (!InUseDistance(p))
                    return Localize("<color=#888888>$piece_toofar</color>");

                string action = Direction == TeleportDirection.ShipToShore
                    ? "$ship_galleon_boarding_go_ashore_DO"
                    : "$ship_galleon_boarding_return_ship_DO";

                string key = Localize("$KEY_Use");
                if (key == "$KEY_Use")
                    return Localize("[<color=yellow><b>E</b></color>] " + action);

                return Localize("[<color=yellow><b>$KEY_Use</b></color>] " + action);
            }

            /// <summary>
            /// Returns false when the character is out of range, so the press is not consumed. The
            /// character is placed directly on the target. A Player then gets a two-frame facing
            /// coroutine, while other characters get their rotation set and physics transforms
            /// synced at once.
            /// </summary>
            public bool Interact(Humanoid character, bool hold, bool alt)
            {
                if (hold)
                    return false;

                EnsureRefs();

                if (!_refsReady || !_targetPoint)
                {
                    LogThrottled("teleport_no_target_" + Side + "_" + Direction, "Teleport",
                        "Blocked: no target side=" + Side + " dir=" + Direction, 3f);
                    return true;
                }

                if (!InUseDistance(character))
                    return false;

                // The target's flattened forward becomes the facing; if it points straight up or
                // down, the character's own forward is used instead.
                Vector3 lookDir = _targetPoint.forward;
                lookDir.y = 0f;

                if (lookDir.sqrMagnitude < 0.0001f)
                    lookDir = character.transform.forward;

                lookDir.y = 0f;
                lookDir.Normalize();

                // The transform is moved directly; the rigidbody velocity that might carry the
                // character onward is cleared afterwards in ResetFallStateAfterTeleport.
                character.transform.position = _targetPoint.position;

                Character c = character as Character;
                if (c != null)
                {
                    c.SetLookDir(lookDir, 0f);
                    MoveDirRef(c) = Vector3.zero;
                }

                Player p = character as Player;
                if (p != null)
                {
                    // Client-side facing; dedicated server fake cursor çizmez.
                    p.FaceLookDirection();
                    StartCoroutine(ForceFacingAfterTeleport(p, lookDir));
                }
                else
                {
                    character.transform.rotation = Quaternion.LookRotation(lookDir, Vector3.up);
                    Physics.SyncTransforms();
                }

                ResetFallStateAfterTeleport(character);
                // Physics / fall state'i forceler de aynı kare içinde nötrlüyoruz.
                ResetFallStateAfterTeleport(character);

                Log("Teleport", "Teleport OK side=" + Side + " dir=" + Direction);
                return true;
            }

            public bool UseItem(Humanoid user, ItemDrop.ItemData item)
            {
                return false;
            }

            /// <summary>
            /// Measured to the button's own transform, not to the teleport target.
            /// </summary>
            private bool InUseDistance(Humanoid human)
            {
                if (human == null)
                    return false;

                return Vector3.Distance(human.transform.position, transform.position) < TeleportUseDistance;
            }

            /// <summary>
            /// Runs on the button that was used. It sets the look direction, clears the move
            /// direction and faces the player, first in the frame it starts and then once more
            /// after one yield. A flat or zero direction ends it at once.
            /// </summary>
            private System.Collections.IEnumerator ForceFacingAfterTeleport(Player player, Vector3 lookDir)
            {
                if (player == null)
                    yield break;

                lookDir.y = 0f;

                if (lookDir.sqrMagnitude < 0.0001f)
                    yield break;

                lookDir.Normalize();

                for (int i = 0; i < 2; i++)
                {
                    player.SetLookDir(lookDir, 0f);

                    MoveDirRef(player) = Vector3.zero;

                    // Sadece client-side facing; dedicated fake cursor yok.
                    player.FaceLookDirection();

                    yield return null;
                }
            }
        }
    }
}
