/*
 * Attaches cannon-firing components to a ship prefab when the networked prefab registry wakes up.
 * A Harmony postfix on ZNetScene.Awake walks a list of host definitions. For each one it finds the
 * host prefab by name, adds or reuses a CannonFireRoot on it and fills that root with tuning
 * values. It then adds or reuses a CannonFireInteract on each named cannon child and points it
 * back at the shared root. The components go onto the prefab objects themselves, so objects
 * instantiated from those prefabs later carry them too. Debug output passes through a category
 * filter and a per-key time throttle.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Artisan_Mastery
{
    /// <summary>
    /// Every flag here is a compile-time constant, and Enabled is checked first, so with Enabled
    /// false each Log and LogThrottled call returns at once without touching the throttle table.
    /// </summary>
    internal static class CannonFireDebug
    {
        public const bool Enabled = false;
        public const bool Setup = true;
        public const bool Aim = true;
        public const bool Input = true;
        public const bool Camera = true;
        public const bool Fire = true;
        public const bool Ammo = true;
        public const bool Rpc = true;
        public const bool Cooldown = true;
        public const bool Projectile = true;

        /// <summary>
        /// Maps a throttle key to the Time.time before which that key stays silent; entries are
        /// never removed, so each distinct key stays in the table.
        /// </summary>
        private static readonly Dictionary<string, float> Throttle = new Dictionary<string, float>();

        public static void Log(string category, string message)
        {
            if (!Enabled) return;

            // Matching is exact and case-sensitive: "RPC" is enabled through the Rpc flag, while
            // "Rpc" or any category not listed matches nothing and the message is dropped.
            bool enabled =
                (category == "Setup" && Setup) ||
                (category == "Aim" && Aim) ||
                (category == "Input" && Input) ||
                (category == "Camera" && Camera) ||
                (category == "Fire" && Fire) ||
                (category == "Ammo" && Ammo) ||
                (category == "RPC" && Rpc) ||
                (category == "Cooldown" && Cooldown) ||
                (category == "Projectile" && Projectile);

            if (!enabled) return;

            UnityEngine.Debug.Log("[CannonFireDebug][" + category + "] " + message);
        }

        public static void LogThrottled(string key, string category, string message, float interval)
        {
            if (!Enabled) return;

            float now = Time.time;
            float next;
            // With interval 5, a call at time 10 logs and stores 15; a call at 12 finds 12 < 15
            // and returns; a call at 15 logs again and stores 20.
            if (Throttle.TryGetValue(key, out next) && now < next) return;

            // Intervals below 0.1, including zero or negative ones, are raised to 0.1 seconds, so
            // one key logs at most about ten times a second.
            Throttle[key] = now + Mathf.Max(0.1f, interval);
            Log(category, message);
        }

    }

    public static class CannonFireConfig
    {
        public static Func<bool> UseOwnerGetter;

        /// <summary>
        /// The field starts null; each call overwrites it, so a later hook replaces an earlier one
        /// and passing null clears it.
        /// </summary>
        public static void SetUseOwnerHook(Func<bool> useOwnerGetter)
        {
            UseOwnerGetter = useOwnerGetter;
        }
    }

    /// <summary>
    /// Plain data pairing an ammo item prefab name with the projectile and firing-effect prefab
    /// names and a speed and pitch; Serializable lets Unity store it inside a component's
    /// serialized fields.
    /// </summary>
    [Serializable]
    public class AmmoProfile
    {
        public string AmmoItemPrefabName;
        public string ProjectilePrefabName;
        public string FireFxPrefabName;

        public float Speed;
        public float PitchDegrees;

        public AmmoProfile(
            string ammoItemPrefabName,
            string projectilePrefabName,
            string fireFxPrefabName,
            float speed,
            float pitchDegrees)
        {
            AmmoItemPrefabName = ammoItemPrefabName;
            ProjectilePrefabName = projectilePrefabName;
            FireFxPrefabName = fireFxPrefabName;
            Speed = speed;
            PitchDegrees = pitchDegrees;
        }
    }

    /// <summary>
    /// Describes one host: CannonRootPath is looked up under the host prefab and each CannonNames
    /// entry under that root, with an empty path or name standing for the transform it would be
    /// looked up from.
    /// </summary>
    internal sealed class CannonHostDefinition
    {
        public string HostPrefabName;
        public string CannonRootPath;
        public string[] CannonNames;

        public CannonHostDefinition(string hostPrefabName, string cannonRootPath, string[] cannonNames)
        {
            HostPrefabName = hostPrefabName;
            CannonRootPath = cannonRootPath;
            CannonNames = cannonNames;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class CannonFirePatch
    {
        /// <summary>
        /// Set before any work, so the setup runs once per process even if ZNetScene.Awake runs
        /// again; the changes persist on the prefab objects, so there is nothing to redo.
        /// </summary>
        private static bool _applied;

        /// <summary>
        /// Sixteen cannon child names, four for each pairing of Left/Right with Bot/Top, all
        /// resolved under the host's cannon root.
        /// </summary>
        private static readonly string[] GalleonCannonNames = new[]
        {
            "CannonLeftBot_1",
            "CannonLeftBot_2",
            "CannonLeftBot_3",
            "CannonLeftBot_4",
            "CannonLeftTop_1",
            "CannonLeftTop_2",
            "CannonLeftTop_3",
            "CannonLeftTop_4",
            "CannonRightBot_1",
            "CannonRightBot_2",
            "CannonRightBot_3",
            "CannonRightBot_4",
            "CannonRightTop_1",
            "CannonRightTop_2",
            "CannonRightTop_3",
            "CannonRightTop_4"
        };

        private static readonly List<CannonHostDefinition> HostDefinitions = new List<CannonHostDefinition>
        {
            new CannonHostDefinition(
                "ShipGalleon_DO",
                "Upgrades/Cannon",
                GalleonCannonNames
            )
        };

        private static void Postfix(ZNetScene __instance)
        {
            if (_applied) return;
            _applied = true;

            // The try wraps the whole loop, so an exception from one definition also skips the
            // ones after it, and because _applied is already true the setup is not retried.
            try
            {
                for (int i = 0; i < HostDefinitions.Count; i++)
                    ApplyHostDefinition(__instance, HostDefinitions[i]);
            }
            catch (Exception e)
            {
                CannonFireDebug.Log("Setup", "Patch error: " + e);
            }
        }

        private static void ApplyHostDefinition(ZNetScene scene, CannonHostDefinition definition)
        {
            // A null definition or an empty host name is skipped without any log.
            if (definition == null || string.IsNullOrEmpty(definition.HostPrefabName)) return;

            GameObject hostPrefab = FindPrefab(scene, definition.HostPrefabName);
            if (!hostPrefab)
            {
                // Keyed by host name, so repeated misses for the same host log at most once every
                // 5 seconds.
                CannonFireDebug.LogThrottled(
                    "missing_host_" + definition.HostPrefabName,
                    "Setup",
                    "Host prefab not found: " + definition.HostPrefabName,
                    5f);
                return;
            }

            // The host must carry a ZNetView; without one the method returns before any component
            // is added.
            if (!hostPrefab.GetComponent<ZNetView>())
            {
                CannonFireDebug.Log("Setup", "Host prefab has no ZNetView: " + definition.HostPrefabName);
                return;
            }

            // Reusing an existing CannonFireRoot keeps the host at one root; the fields below are
            // written either way, so these values replace whatever it held.
            CannonFireRoot root = hostPrefab.GetComponent<CannonFireRoot>();
            if (!root) root = hostPrefab.AddComponent<CannonFireRoot>();

            root.HostPrefabName = definition.HostPrefabName;
            root.CannonRootPath = definition.CannonRootPath;
            root.MuzzleChildName = "Muzzle";
            root.AimPointChildName = "AimPoint";
            root.CooldownChildName = "Cooldown";
            root.BasePivotChildName = "BasePivot";
            root.BarrelPivotChildPath = "BasePivot/BarrelPivot";

            root.EnableVisualYaw = true;
            root.EnableVisualPitch = true;
            root.VisualYawMultiplier = 1f;
            root.VisualPitchMultiplier = 1f;

            root.HoverNameKey = "$ship_galleon_cannon_hover_name_DO";
            root.HoverTextKey = "$ship_galleon_cannon_hover_text_DO";
            root.HoverTextAimModeKey = "$ship_galleon_cannon_hover_aim_text_DO";

            root.CooldownSeconds = 3f;
            // The two sides use opposite X signs, +1 for left and -1 for right, with Z at 0.
            root.DefaultDirXLeftSide = 1f;
            root.DefaultDirXRightSide = -1f;
            root.DefaultDirZ = 0f;
            root.DefaultSpeed = 80f;
            root.DefaultPitchDegrees = 0.2f;
            root.SpawnForwardOffset = 0.35f;

            // Top and bottom cannons get separate limits; bottom allows the wider yaw range (-20
            // to 20 against -12 to 12), while top allows the higher upward pitch (18 against 8).
            root.TopAimYawMin = -12f;
            root.TopAimYawMax = 12f;
            root.TopAimPitchMin = -3f;
            root.TopAimPitchMax = 18f;

            root.BottomAimYawMin = -20f;
            root.BottomAimYawMax = 20f;
            root.BottomAimPitchMin = -10f;
            root.BottomAimPitchMax = 8f;

            root.TopAimMouseSensitivity = 0.24f;
            root.BottomAimMouseSensitivity = 0.28f;
            root.TopAimCameraLocalOffset = new Vector3(0f, 0f, 0f);
            root.BottomAimCameraLocalOffset = new Vector3(0f, 0f, 0f);

            root.DefaultAmmoItemPrefabName = "CannonballIron_DO";
            root.DefaultProjectilePrefabName = "projectile_cannonball_iron_DO";
            root.DefaultFireFxPrefabName = "fx_cannonball_basic_shot_DO";
            root.ReloadSfxPrefabName = "sfx_cannonball_basic_reload_DO";
            // Called after the four default prefab names above are assigned, so those names are
            // already on the root when it runs.
            root.EnsureDefaultAmmoProfiles();

            // An empty CannonRootPath makes the host itself the cannon root; otherwise
            // Transform.Find resolves a slash-separated path relative to the host.
            Transform hostRoot = string.IsNullOrEmpty(definition.CannonRootPath)
                ? hostPrefab.transform
                : hostPrefab.transform.Find(definition.CannonRootPath);

            // If the root path is missing, the CannonFireRoot added above stays on the host but no
            // cannon gets an interact component.
            if (!hostRoot)
            {
                CannonFireDebug.Log(
                    "Setup",
                    "Cannon root not found: " + definition.HostPrefabName + "/" + definition.CannonRootPath);
                return;
            }

            int count = 0;
            for (int i = 0; i < definition.CannonNames.Length; i++)
            {
                string cannonName = definition.CannonNames[i];
                Transform cannon = string.IsNullOrEmpty(cannonName)
                    ? hostRoot
                    : hostRoot.Find(cannonName);

                // A missing cannon is logged and skipped, so count ends as the number found; with
                // two of the 16 Galleon names missing, the final log reads cannons=14/16.
                if (!cannon)
                {
                    CannonFireDebug.Log(
                        "Setup",
                        "Cannon not found: " + definition.HostPrefabName + "/" +
                        definition.CannonRootPath + "/" + cannonName);
                    continue;
                }

                CannonFireInteract interact = cannon.gameObject.GetComponent<CannonFireInteract>();
                if (!interact) interact = cannon.gameObject.AddComponent<CannonFireInteract>();

                // Every cannon of a host points to the same root, so they all share the settings
                // written above.
                interact.Root = root;
                // An empty entry, which selected the root transform itself, falls back to that
                // transform's own name.
                interact.CannonName = string.IsNullOrEmpty(cannonName) ? cannon.name : cannonName;
                count++;
            }

            CannonFireDebug.Log(
                "Setup",
                "Host ready: " + definition.HostPrefabName +
                " cannons=" + count + "/" + definition.CannonNames.Length);
        }

        /// <summary>
        /// Linear scan of the scene's prefab list comparing names exactly; the first match wins,
        /// and null or destroyed entries fail the implicit bool check and are skipped.
        /// </summary>
        private static GameObject FindPrefab(ZNetScene scene, string name)
        {
            if (!scene || scene.m_prefabs == null) return null;

            List<GameObject> prefabs = scene.m_prefabs;
            for (int i = 0; i < prefabs.Count; i++)
            {
                GameObject go = prefabs[i];
                if (go && go.name == name) return go;
            }

            return null;
        }
    }
}
