/*
 * Adds an anchor to ships that carry an Upgrades/Anchor hierarchy, and the anchor state is read
 * from the ship's network object to decide whether the ship is braked. When the AnchorToggle door
 * has no network view of its own, a Door.Awake prefix takes over its setup: it points the door at
 * the ship's view and registers the door's use RPC there. Door.SetState and Ship.CustomFixedUpdate
 * patches share a per-ship AnchorRuntime cache, and its door, visual and up/down references are
 * filled lazily. On each fixed step with the anchor down, every client switches the up/down
 * models, and only the owner zeroes thrust and rudder and eases velocity toward zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Artisan_Mastery
{
    [HarmonyPatch]
    public static class ShipAnchor
    {
        // -------------------------
        // Config-ish constants
        // -------------------------
        private const string AnchorTogglePath = "Upgrades/Anchor/AnchorToggle";
        /// <summary>
        /// Relative to the ship root; AnchorUp and AnchorDown must be direct children of this
        /// object.
        /// </summary>
        private const string AnchorVisualPath = "Upgrades/Anchor/AnchorVisual";
        private const string AnchorUpName = "AnchorUp";
        private const string AnchorDownName = "AnchorDown";
        /// <summary>
        /// Only the transform name; IsAnchorToggleDoor tests it before building the full path.
        /// </summary>
        private const string AnchorToggleObjectName = "AnchorToggle";
        /// <summary>
        /// Written to both m_speed and the ZDO forward value while the anchor holds the ship.
        /// </summary>
        private const int ShipSpeed_Stop = 0;

        // Brake behavior: smoothly free brake (seconds) - applied when an AnchorRuntime does not specify a value
        public static float AnchorBrakeSeconds = 3.0f;

        // Stop small residual velocities
        public static float StopEpsilon = 0.05f;

        /// <summary>
        /// Gates every Log call in this class; with it off nothing is written.
        /// </summary>
        public static bool DebugLogs = false;

        // -------------------------
        // Runtime cache
        // -------------------------
        private static readonly Dictionary<int, AnchorRuntime> RuntimeByShipId = new(64);

        /// <summary>
        /// Per-ship state, created once per instance id by GetOrCreateRuntime; EnsureAnchorRefs
        /// fills the reference fields later.
        /// </summary>
        private sealed class AnchorRuntime
        {
            public Ship Ship;
            public Transform ShipRoot;
            public int ShipId;
            public ZNetView ShipNView;
            public Door AnchorDoor;
            public Transform AnchorVisual;
            public GameObject AnchorUpObj;
            public GameObject AnchorDownObj;
            /// <summary>
            /// True only when the view, door, visual and both model objects were all found; the
            /// brake skips ships where it is false.
            /// </summary>
            public bool HasAnchorSetup;
            /// <summary>
            /// Last anchor state seen here; the SetState postfix uses it to decide when to log a
            /// change.
            /// </summary>
            public bool LastAnchorDown;
            /// <summary>
            /// Copied from AnchorBrakeSeconds when the runtime is created, so later edits to the
            /// static reach only ships seen afterwards, or any whose value is zero or less.
            /// </summary>
            public float BrakeSeconds;
        }

        // -------------------------
        // ZDOVars cache
        // -------------------------
        private static bool VarsReady;
        /// <summary>
        /// Key ids read once from ZDOVars by EnsureZDOVars; each stays 0 if its field can't be
        /// read.
        /// </summary>
        private static int ZDOVar_s_state;    // AnchorDown bool
        private static int ZDOVar_s_forward;  // zero when anchor down
        private static int ZDOVar_s_rudder;   // zero when anchor down

        // -------------------------
        // Door bridge reflection cache
        // -------------------------
        private static bool DoorReflectionReady;
        /// <summary>
        /// Filled once by EnsureDoorReflection; a member that isn't found stays null, and the
        /// helpers below then do nothing.
        /// </summary>
        private static FieldInfo Door_m_nview_FI;
        private static FieldInfo Door_m_animator_FI;
        private static MethodInfo Door_UpdateState_MI;
        private static MethodInfo Door_RPC_UseDoor_MI;
        private static MethodInfo Door_SetState_MI;
        /// <summary>
        /// The generic Register(string, handler) overload, closed over bool when the UseDoor RPC is
        /// registered.
        /// </summary>
        private static MethodInfo ZNetView_Register_Generic_MI;

        // Fast private field accessors (AccessTools.FieldRefAccess)
        // These avoid reflection allocations per call.
        private static readonly AccessTools.FieldRef<Ship, ZNetView> Ship_m_nview =
                AccessTools.FieldRefAccess<Ship, ZNetView>("m_nview");

        private static readonly AccessTools.FieldRef<Ship, Rigidbody> Ship_m_body =
                AccessTools.FieldRefAccess<Ship, Rigidbody>("m_body");

        /// <summary>
        /// Assigning through the returned ref writes the ship's own private field, which is how the
        /// brake zeroes throttle and rudder.
        /// </summary>
        private static readonly AccessTools.FieldRef<Ship, int> Ship_m_speed =
                AccessTools.FieldRefAccess<Ship, int>("m_speed");

        private static readonly AccessTools.FieldRef<Ship, float> Ship_m_rudderValue =
                AccessTools.FieldRefAccess<Ship, float>("m_rudderValue");

        // -------------------------
        // Door.Awake bridge: run on ship ZNetView instead of missing Door.ZNetView
        //
        // 重要：某些客戶端 / ZDO 初始化情況下，Ship 本體有 ZNetView，
        //       但 AnchorToggle 這顆 Door 本身沒有 ZNetView。
        //       若此時讓原生 Door.Awake 先跑，Door.UpdateState 會因為
        //       m_nview.IsValid() == false 而在 Awake 中直接噴 NRE。
        //
        // 因此這裡改成：
        // - 若是我們判定的 AnchorToggle Door，直接接手整個 Door 初始化
        // - 一律改用父層 Ship 的 ZNetView
        // - 原生 Door.Awake 在這種情況下直接 Skip
        // -------------------------
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Door), "Awake")]
        private static bool Door_Awake_BridgeParentNView_Prefix(Door __instance)
        {
            // Fills the ZDO key and Door member caches on the first door that wakes, whichever
            // door that is.
            EnsureZDOVars();
            EnsureDoorReflection();

            if (__instance == null)
            {
                return true;
            }

            // Other doors, and toggle doors that carry their own view, go through the original
            // Awake untouched.
            if (!IsAnchorToggleDoor(__instance))
            {
                return true;
            }

            // Door 自己若本來就有 ZNetView，就讓原生流程走，不需要接手
            if (__instance.GetComponent<ZNetView>() != null)
            {
                return true;
            }

            // The door has no view itself, so this finds the nearest ancestor's view, normally the
            // ship's.
            ZNetView parentNView = __instance.GetComponentInParent<ZNetView>();
            if (parentNView == null)
            {
                if (DebugLogs)
                {
                    Log("Door bridge Prefix failed: parent ZNetView not found for " + GetTransformPath(__instance.transform));
                }
                return true;
            }

            if (parentNView.GetZDO() == null)
            {
                if (DebugLogs)
                {
                    Log("Door bridge Prefix failed: parent ZDO is null for " + GetTransformPath(__instance.transform));
                }
                return true;
            }

            try
            {
                // 手動完成 Door.Awake 本來該做的初始化，避免再碰 Door.ZNetView
                SetDoorNView(__instance, parentNView);

                // Keeps an animator that is already assigned; otherwise takes the first one among
                // the door's children, which may be null.
                if (GetDoorAnimator(__instance) == null)
                {
                    Animator a = __instance.GetComponentInChildren<Animator>();
                    SetDoorAnimator(__instance, a);
                }

                // A failed registration is logged and swallowed, so the door still initializes
                // without the UseDoor handler.
                TryRegisterUseDoorRpc(parentNView, __instance);

                if (Door_UpdateState_MI != null)
                {
                    // Runs once now, inside Awake, rather than waiting for the repeating invoke.
                    Door_UpdateState_MI.Invoke(__instance, null);
                }

                // Cancelling first leaves exactly one repeating UpdateState every 0.2 s, even if
                // one was already scheduled.
                __instance.CancelInvoke("UpdateState");
                __instance.InvokeRepeating("UpdateState", 0f, 0.2f);

                if (DebugLogs)
                {
                    Log("Door bridge Prefix OK: AnchorToggle Door initialized using parent ship ZNetView");
                }
            }
            catch (Exception e)
            {
                if (DebugLogs)
                {
                    Log("Door bridge Prefix failed: " + e.GetType().Name + " " + e.Message);
                }

                // On any exception the original Awake runs, and fields already set above stay in
                // place.
                return true;
            }

            return false; // Skip original Door.Awake
        }
        // -------------------------
        // Door.SetState postfix: broadcast visual on actual state change (hotkey path)
        // -------------------------
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Door), "SetState")]
        private static void Door_SetState_Postfix(Door __instance, int state)
        {
            EnsureZDOVars();

            if (!IsAnchorToggleDoor(__instance))
                return;

            Ship ship = __instance.GetComponentInParent<Ship>();
            if (ship == null) return;

            AnchorRuntime rt = GetOrCreateRuntime(ship);
            if (rt == null) return;

            // Any non-zero state counts as down; for example, 1 and -1 both lower the anchor.
            bool anchorDown = state != 0;

            // Resolves the refs first so the visual can switch even before the fixed-update patch
            // has run for this ship.
            EnsureAnchorRefs(rt);
            // The visual follows every SetState call; LastAnchorDown below only drives the log.
            ApplyAnchorVisual(rt, anchorDown);

            if (rt.LastAnchorDown != anchorDown)
            {
                rt.LastAnchorDown = anchorDown;

                // Only log via debug flag
                if (DebugLogs)
                    Log($"Anchor state changed via Door.SetState: ship={ship.name} shipId={rt.ShipId} anchorDown={anchorDown}");
            }
        }

        // -------------------------
        // Ship.CustomFixedUpdate prefix: post brake
        // -------------------------
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
        private static void Ship_CustomFixedUpdate_Prefix(Ship __instance, float fixedDeltaTime)
        {
            EnsureZDOVars();

            // Runs on every fixed step of every ship, so lookups go through the cached runtime.
            AnchorRuntime rt = GetOrCreateRuntime(__instance);
            if (rt == null) return;

            EnsureAnchorRefs(rt);
            // Ships without the full anchor hierarchy are left entirely to the original update.
            if (!rt.HasAnchorSetup) return;

            // The state comes from the ship ZDO rather than from the door, so every client reads
            // it the same way.
            bool anchorDown = GetAnchorDownFromShipZdo(rt);
            if (!anchorDown)
            {
                rt.LastAnchorDown = false;
                return; // do not apply brake when anchor is up
            }

            // Visuals are set before the owner check so non-owning clients also show the lowered
            // anchor.
            ApplyAnchorVisual(rt, true);

            // Apply brake only on the ZDO owner (prevent double braking)
            ZNetView nview = rt.ShipNView;
            if (nview != null && !nview.IsOwner())
                return;

            Rigidbody body = Ship_m_body(__instance);
            if (body == null) return;

            // Clear power immediately (do not depend on vanilla to stop the ship)
            Ship_m_speed(__instance) = ShipSpeed_Stop;
            Ship_m_rudderValue(__instance) = 0f;

            // Writes the same zero throttle and rudder into the ship ZDO, not only into the local
            // fields.
            if (nview != null)
            {
                ZDO zdo = nview.GetZDO();
                if (zdo != null)
                {
                    zdo.Set(ZDOVar_s_forward, ShipSpeed_Stop, false);
                    zdo.Set(ZDOVar_s_rudder, 0f);
                }
            }

            // Use runtime brake seconds, fall back to global if not set
            float brakeSeconds = rt.BrakeSeconds > 0 ? rt.BrakeSeconds : AnchorBrakeSeconds;

            float deltaTime = fixedDeltaTime;
            // Only linear velocity is damped; angular velocity is not touched here.
            Vector3 currentVelocity = body.linearVelocity;

            // Snap to zero if nearly stopped
            float speed = currentVelocity.magnitude;
            // Example: at 10 m/s with a 3 s brake time, speed falls below 0.05 after about 3 ×
            // ln(200) ≈ 15.9 s and then snaps to zero.
            if (speed <= StopEpsilon)
            {
                if (currentVelocity != Vector3.zero)
                    body.linearVelocity = Vector3.zero;

                rt.LastAnchorDown = true;
                return;
            }

            // Exponential smoothing toward zero
            float seconds = Mathf.Max(0.05f, brakeSeconds);
            // With dt 0.02 and 3 s, t ≈ 0.0066, so each step keeps about 99.34% of the velocity;
            // after 3 s about 37% (e^-1) remains, whatever the step size. The 0.05 floor above
            // keeps the divisor from reaching zero.
            float t = 1f - Mathf.Exp(-deltaTime / seconds);

            body.linearVelocity = Vector3.Lerp(currentVelocity, Vector3.zero, t);

            rt.LastAnchorDown = true;
        }

        // -------------------------
        // Helpers: ZDOVars
        // -------------------------
        private static void EnsureZDOVars()
        {
            if (VarsReady) return;

            Type t = typeof(ZDOVars);
            ZDOVar_s_state = ReadStaticInt(t, "s_state");
            ZDOVar_s_forward = ReadStaticInt(t, "s_forward");
            ZDOVar_s_rudder = ReadStaticInt(t, "s_rudder");

            // Set even if some reads returned 0, so the lookup is never retried.
            VarsReady = true;

            if (DebugLogs)
                Log($"ZDOVars ready: s_state={ZDOVar_s_state} s_forward={ZDOVar_s_forward} s_rudder={ZDOVar_s_rudder}");
        }

        /// <summary>
        /// Reads a static field by name and returns 0 when the field is absent or not an int, so
        /// callers get 0 instead of an exception.
        /// </summary>
        private static int ReadStaticInt(Type type, string fieldName)
        {
            FieldInfo fi = AccessTools.Field(type, fieldName);
            if (fi == null) return 0;

            object v = fi.GetValue(null);
            if (v is int i) return i;
            return 0;
        }

        // -------------------------
        // Helpers: Door reflection (for self-made Door.Awake init)
        // -------------------------
        private static void EnsureDoorReflection()
        {
            if (DoorReflectionReady)
            {
                return;
            }

            // Private members looked up by name; any that don't exist stay null.
            Door_m_nview_FI = AccessTools.Field(typeof(Door), "m_nview");
            Door_m_animator_FI = AccessTools.Field(typeof(Door), "m_animator");
            Door_UpdateState_MI = AccessTools.Method(typeof(Door), "UpdateState");
            Door_RPC_UseDoor_MI = AccessTools.Method(typeof(Door), "RPC_UseDoor");
            Door_SetState_MI = AccessTools.Method(typeof(Door), "SetState");

            // Scans instance methods for the open generic Register with one type parameter and two
            // parameters, the first a string; the first match wins.
            MethodInfo[] methods = typeof(ZNetView).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (MethodInfo mi in methods)
            {
                if (!string.Equals(mi.Name, "Register", StringComparison.Ordinal))
                {
                    continue;
                }

                if (!mi.IsGenericMethodDefinition)
                {
                    continue;
                }

                Type[] ga = mi.GetGenericArguments();
                if (ga == null || ga.Length != 1)
                {
                    continue;
                }

                ParameterInfo[] ps = mi.GetParameters();
                if (ps == null || ps.Length != 2)
                {
                    continue;
                }

                if (ps[0].ParameterType != typeof(string))
                {
                    continue;
                }

                ZNetView_Register_Generic_MI = mi;
                break;
            }

            // Marked ready whether or not the Register overload was found, so the scan runs only
            // once.
            DoorReflectionReady = true;
        }

        /// <summary>
        /// Reads the door's private m_nview; returns null when the door or the field is missing.
        /// </summary>
        private static ZNetView GetDoorNView(Door door)
        {
            if (door == null || Door_m_nview_FI == null)
            {
                return null;
            }
            return Door_m_nview_FI.GetValue(door) as ZNetView;
        }

        /// <summary>
        /// Assigns the view the door will use; the Awake bridge passes the ship's view here.
        /// </summary>
        private static void SetDoorNView(Door door, ZNetView nview)
        {
            if (door == null || Door_m_nview_FI == null)
            {
                return;
            }
            Door_m_nview_FI.SetValue(door, nview);
        }

        private static Animator GetDoorAnimator(Door door)
        {
            if (door == null || Door_m_animator_FI == null)
            {
                return null;
            }
            return Door_m_animator_FI.GetValue(door) as Animator;
        }

        private static void SetDoorAnimator(Door door, Animator animator)
        {
            if (door == null || Door_m_animator_FI == null)
            {
                return;
            }
            Door_m_animator_FI.SetValue(door, animator);
        }

        /// <summary>
        /// Binds RPC_UseDoor to this door instance as an Action&lt;long, bool&gt; and registers it
        /// under "UseDoor" on the ship's view.
        /// </summary>
        private static void TryRegisterUseDoorRpc(ZNetView shipNView, Door doorInstance)
        {
            if (shipNView == null || doorInstance == null)
            {
                return;
            }

            if (Door_RPC_UseDoor_MI == null || ZNetView_Register_Generic_MI == null)
            {
                if (DebugLogs)
                {
                    Log("Door bridge: cannot register UseDoor RPC (methods not found)");
                }
                return;
            }

            try
            {
                // CreateDelegate throws if RPC_UseDoor's signature doesn't match (long, bool); the
                // catch below logs and swallows that.
                Action<long, bool> act = (Action<long, bool>)Delegate.CreateDelegate(
                    typeof(Action<long, bool>),
                    doorInstance,
                    Door_RPC_UseDoor_MI
                );

                // Closes Register over bool to match the delegate's second parameter.
                MethodInfo genericReg = ZNetView_Register_Generic_MI.MakeGenericMethod(new Type[] { typeof(bool) });
                genericReg.Invoke(shipNView, new object[] { "UseDoor", act });

                if (DebugLogs)
                {
                    Log("Door bridge: UseDoor RPC registered on ship ZNetView");
                }
            }
            catch (Exception e)
            {
                if (DebugLogs)
                {
                    Log("Door bridge RPC register failed: " + e.GetType().Name + " " + e.Message);
                }
            }
        }

        // -------------------------
        // Helpers: refs and identity
        // -------------------------
        private static bool IsAnchorToggleDoor(Door door)
        {
            if (door == null) return false;

            Transform t = door.transform;
            if (t == null) return false;

            // A cheap name test runs before the parent chain is walked to build the path string.
            if (!string.Equals(t.name, AnchorToggleObjectName, StringComparison.Ordinal))
                return false;

            // Verify it's the "real" AnchorToggle under Upgrades/Anchor
            // We don't have a ship root here, so use path suffix check.
            string path = GetTransformPath(t);
            if (string.IsNullOrEmpty(path))
                return false;

            // Must end with .../Upgrades/Anchor/AnchorToggle
            string expectedSuffix = "/" + AnchorTogglePath;
            // The leading slash forces a whole-segment match: Root/Upgrades/Anchor/AnchorToggle
            // passes, but MyUpgrades/Anchor/AnchorToggle, or a bare Upgrades/Anchor/AnchorToggle
            // with no ancestor, does not.
            if (!path.EndsWith(expectedSuffix, StringComparison.Ordinal))
                return false;

            return true;
        }

        private static AnchorRuntime GetOrCreateRuntime(Ship ship)
        {
            if (ship == null) return null;

            // Unity's per-object instance id, so each ship instance gets its own entry.
            int shipId = ship.GetInstanceID();
            // Cached hits return here; the pruning below runs only when a new ship is added.
            if (RuntimeByShipId.TryGetValue(shipId, out AnchorRuntime rt))
                return rt;

            // Create new. Entries of ships that have since been unloaded or destroyed are dropped
            // first, so the cache holds only live ships.
            foreach (int deadId in RuntimeByShipId.Where(p => p.Value.Ship == null).Select(p => p.Key).ToList())
                RuntimeByShipId.Remove(deadId);

            // May be null at this point; EnsureAnchorRefs retries while it is.
            ZNetView nview = Ship_m_nview(ship);

            rt = new AnchorRuntime
            {
                Ship = ship,
                ShipRoot = ship.transform,
                ShipId = shipId,
                ShipNView = nview,
                BrakeSeconds = AnchorBrakeSeconds,

                HasAnchorSetup = false,
                LastAnchorDown = false
            };

            RuntimeByShipId[shipId] = rt;

            if (DebugLogs)
                Log($"Anchor runtime created: ship={ship.name} shipId={shipId}");

            return rt;
        }

        private static void EnsureAnchorRefs(AnchorRuntime rt)
        {
            if (rt == null) return;
            // Fast path: nothing to do once setup is complete and the door, visual and view still
            // exist, since destroyed Unity objects compare equal to null.
            if (rt.HasAnchorSetup && rt.AnchorDoor != null && rt.AnchorVisual != null && rt.ShipNView != null)
                return;

            // A ship without the hierarchy never reaches HasAnchorSetup, so this lookup repeats on
            // every call for that ship.
            Transform root = rt.ShipRoot;
            if (root == null) return;

            if (rt.ShipNView == null)
                rt.ShipNView = Ship_m_nview(rt.Ship);

            // AnchorToggle Door
            Transform toggleT = FindChildByPath(root, AnchorTogglePath);
            // GetComponent gives null when the toggle carries no Door, which leaves setup
            // incomplete.
            if (toggleT != null)
                rt.AnchorDoor = toggleT.GetComponent<Door>();

            // AnchorVisual + objects
            rt.AnchorVisual = FindChildByPath(root, AnchorVisualPath);
            if (rt.AnchorVisual != null)
            {
                // Transform.Find with a plain name looks only at direct children of AnchorVisual.
                Transform upT = rt.AnchorVisual.Find(AnchorUpName);
                Transform downT = rt.AnchorVisual.Find(AnchorDownName);

                rt.AnchorUpObj = upT != null ? upT.gameObject : null;
                rt.AnchorDownObj = downT != null ? downT.gameObject : null;
            }

            rt.HasAnchorSetup =
                rt.ShipNView != null &&
                rt.AnchorDoor != null &&
                rt.AnchorVisual != null &&
                rt.AnchorUpObj != null &&
                rt.AnchorDownObj != null;

            if (DebugLogs)
            {
                if (rt.HasAnchorSetup)
                    Log($"Anchor refs ready: ship={rt.Ship.name} shipId={rt.ShipId}");
                else
                    Log($"Anchor refs missing: ship={rt.Ship.name} shipId={rt.ShipId} expected {AnchorTogglePath} and {AnchorVisualPath}/{AnchorUpName}+{AnchorDownName}");
            }
        }

        // -------------------------
        // Anchor state logic
        // -------------------------
        private static bool GetAnchorDownFromShipZdo(AnchorRuntime rt)
        {
            // A missing view or ZDO reads as anchor up, so the brake does nothing.
            if (rt == null || rt.ShipNView == null)
                return false;

            ZDO zdo = rt.ShipNView.GetZDO();
            if (zdo == null)
                return false;

            // Defaults to 0, so a ship whose state was never written counts as raised.
            int v = zdo.GetInt(ZDOVar_s_state, 0);
            return v != 0;
        }

        private static void ApplyAnchorVisual(AnchorRuntime rt, bool anchorDown)
        {
            if (rt == null) return;

            if (rt.AnchorUpObj == null || rt.AnchorDownObj == null)
                return;

            bool upActive = rt.AnchorUpObj.activeSelf;
            bool downActive = rt.AnchorDownObj.activeSelf;

            // Only change visuals when needed, to save cost
            if ((upActive == !anchorDown) && (downActive == anchorDown))
                return;

            // Exactly one model is active afterwards: AnchorUp when raised, AnchorDown when
            // lowered.
            rt.AnchorUpObj.SetActive(!anchorDown);
            rt.AnchorDownObj.SetActive(anchorDown);
        }
        // -------------------------
        // Path helpers (NO name index suffixes)
        // -------------------------
        private static Transform FindChildByPath(Transform root, string path)
        {
            if (root == null || string.IsNullOrEmpty(path)) return null;

            // Walks one segment at a time and skips empty segments from leading, trailing or
            // doubled slashes, so a path made only of slashes returns root itself.
            string[] parts = path.Split('/');
            Transform cur = root;

            for (int i = 0; i < parts.Length; i++)
            {
                string name = parts[i];
                if (string.IsNullOrEmpty(name)) continue;

                Transform next = cur.Find(name);
                // A single missing segment fails the whole lookup.
                if (next == null) return null;

                cur = next;
            }

            return cur;
        }

        private static string GetTransformPath(Transform t)
        {
            if (t == null) return "<null>";

            // Prepends each ancestor's name; for example, AnchorToggle under Anchor under Upgrades
            // under Root gives Root/Upgrades/Anchor/AnchorToggle.
            string p = t.name;
            Transform cur = t.parent;

            while (cur != null)
            {
                p = cur.name + "/" + p;
                cur = cur.parent;
            }

            return p;
        }

        // -------------------------
        // Logging
        // -------------------------
        private static void Log(string msg)
        {
            // Unity console output, tagged so these lines can be filtered.
            Debug.Log("[ShipAnchor] " + msg);
        }
    }
}
