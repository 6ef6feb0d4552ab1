using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Artisan_Mastery
{
    /// <summary>
    /// Ship sails fold controller:
    /// Prioritize exact paths for the Sails folder and its sail nodes (y_Parus),
    /// but keep a fallback in case the internal model hierarchy changes after an update.
    /// Sail nodes are matched by the name "Sail_" followed only by digits.
    /// </summary>
    public static class MultipleSailObjects
    {
        // Debug output switch - entirely silenced by default to prevent console flooding during gameplay
        private const bool Verbose = false;

        /// Get full path from root bone to this transform
        private static string GetPath(Transform tr)
        {
            // Builds a slash-joined path from the scene root down, e.g. "Ship/Sails/Sail_2". A
            // null transform yields "<null>".
            if (tr == null) return "<null>";
            var path = tr.name;
            var p = tr.parent;
            while (p != null)
            {
                path = p.name + "/" + path;
                p = p.parent;
            }
            return path;
        }

        // Strict numeric sail bone name: "Sail_" followed by one or more digits and nothing else.
        private static bool IsSailNumberedName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            if (!name.StartsWith("Sail_", StringComparison.OrdinalIgnoreCase)) return false;
            // "Sail_" alone is five characters, so a name of length 5 or less has no digit part
            // and is rejected.
            if (name.Length <= 5) return false; // at least one number

            // The following must be purely digits, no other suffixes allowed to prevent Sail_1_Cloth etc. from being mistaken for standalone sails.
            for (int i = 5; i < name.Length; i++)
            {
                if (!char.IsDigit(name[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the first path that resolves, so argument order is priority order. Null or empty
        /// entries are skipped, and null is returned when none match.
        /// </summary>
        private static Transform TryFindByPaths(Transform root, params string[] paths)
        {
            if (root == null || paths == null) return null;

            for (int i = 0; i < paths.Length; i++)
            {
                var p = paths[i];
                if (string.IsNullOrEmpty(p)) continue;

                var t = root.Find(p);
                if (t != null) return t;
            }
            return null;
        }

        /// Try to find the sails directory, compatible with the "Sails", "Ship/Sails" and "Ship/Ship/Sails" levels after updates
        private static Transform FindSailsRoot(Transform shipRoot)
        {
            if (shipRoot == null) return null;

            // Prioritize paths with different case/with an extra Ship layer
            var direct = TryFindByPaths(shipRoot,
                "Sails",
                "Ship/Sails",
                "ship/Sails",
                "Ship/Ship/Sails",
                "ship/Ship/Sails",
                "Ship/ship/Sails",
                "ship/ship/Sails"
            );

            // An exact path match always wins over the heuristic scans below.
            if (direct != null) return direct;

            // Fallback: scan child levels - first find any child with Sail_N named sail objects; its parent is basically the sails folder
            Transform candidate = null;
            int candidateScore = 0;

            // Passing true includes inactive children, so sails disabled at Awake are still
            // counted.
            var all = shipRoot.GetComponentsInChildren<Transform>(true);

            for (int i = 0; i < all.Length; i++)
            {
                var t = all[i];
                if (t == null) continue;
                if (!IsSailNumberedName(t.name)) continue;

                var parent = t.parent;
                if (parent == null) continue;

                // Parent catches grouping scores; Sails folder usually contains multiple sail objects
                if (candidate == null)
                {
                    // Only the parent of the first Sail_N found becomes the candidate. Sail_N
                    // nodes under any other parent never raise the score. For example, Sails
                    // holding Sail_1 and Sail_2 scores 2.
                    candidate = parent;
                    candidateScore = 1;
                }
                else if (parent == candidate)
                {
                    candidateScore++;
                }
            }

            // A single numbered child is not enough to accept its parent as the sails folder.
            if (candidate != null && candidateScore >= 2)
                return candidate;

            // Further roll back: locate any children named "Sails" (case insensitive) in the entire Ship hierarchy
            for (int i = 0; i < all.Length; i++)
            {
                var t = all[i];
                if (t == null) continue;
                if (t.name.Equals("Sails", StringComparison.OrdinalIgnoreCase))
                    return t;
            }

            return null;
        }

        /// Find the first direct child whose name starts with the given prefix (case insensitive)
        private static Transform FindChildStartsWith(Transform parent, string prefix)
        {
            if (parent == null) return null;
            if (string.IsNullOrEmpty(prefix)) return null;

            for (int i = 0; i < parent.childCount; i++)
            {
                var c = parent.GetChild(i);
                if (c == null) continue;

                if (c.name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return c;
            }

            return null;
        }

        // The sails of each vessel: each instance ID has its own list, no cross ship pollution
        private static readonly Dictionary<int, List<SailData>> ExtraSailsByShipId = new();
        // Records that this ship ID has no sails structure, preventing every frame UpdateSailSize from scanning
        private static readonly HashSet<int> FailedShipIds = new();

        /// Data for a single sail
        private class SailData
        {
            public Transform SailRoot;  // Service container Sail_N
            public Transform ScaleTarget;  // The y_Parus node against which the scale is actually applied
            public Cloth Cloth;  // Found on the scale target or below it
            public GlobalWind Wind;  // Same game object as Cloth

            public bool WasInPosition;
            public float BaseScaleY;

            // Debug data
            public float LastFactor;
            public string DebugPath;
        }

        /// Builds the sail list of a ship once, subsequent UpdateSailSize calls follow this list
        private static void TryBuildSails(Ship ship, string reason)
        {
            if (ship == null) return;

            // Both caches are keyed by instance ID. OnDisable clears the entries for a ship.
            int key = ship.GetInstanceID();

            // This ship ID has already determined that it has no sails structure and is not scanned repeatedly within the same lifecycle.
            if (FailedShipIds.Contains(key)) return;

            try
            {
                var shipRoot = ship.transform;
                var sailsRoot = FindSailsRoot(shipRoot);

                if (sailsRoot == null)
                {
                    ExtraSailsByShipId.Remove(key);
                    FailedShipIds.Add(key);
                    return;
                }

                var list = new List<SailData>();
                var visitedRoots = new HashSet<int>();

                for (int i = 0; i < sailsRoot.childCount; i++)
                {
                    var sailRoot = sailsRoot.GetChild(i);
                    if (sailRoot == null) continue;

                    // Only children named "Sail_" followed by digits are accepted
                    if (!IsSailNumberedName(sailRoot.name)) continue;

                    int rootId = sailRoot.gameObject.GetInstanceID();
                    // Each Sail_N game object is added at most once, even if it shows up twice.
                    if (!visitedRoots.Add(rootId)) continue;

                    // Use the y_Parus child if present, otherwise scale the Sail_N node itself
                    var ySail = FindChildStartsWith(sailRoot, "y_Parus");
                    if (ySail == null) ySail = sailRoot;

                    var cloth = ySail.GetComponentInChildren<Cloth>(true);
                    // A sail without a Cloth is skipped, so it is never scaled by this controller.
                    if (cloth == null) continue;

                    var wind = cloth.gameObject.GetComponent<GlobalWind>();

                    // If the prefab is built up with the local Y axis scaled down to 0.0001, or an external mod has modified the prefab, then:
                    // We avoid writing zero baseline and corrupting the folding logic here, falling back to normal
                    float b = ySail.localScale.y;
                    // A near-zero prefab scale, e.g. 0.00005, becomes a baseline of 1. Otherwise
                    // every fold target would collapse to almost zero.
                    if (b <= 0.0001f) b = 1f;

                    var data = new SailData
                    {
                        SailRoot = sailRoot,
                        ScaleTarget = ySail,
                        Cloth = cloth,
                        Wind = wind,
                        WasInPosition = false,
                        BaseScaleY = b,
                        LastFactor = -999f,
                        DebugPath = null
                    };

                    list.Add(data);
                }

                if (list.Count > 0)
                {
                    ExtraSailsByShipId[key] = list;
                    // Set only when at least one sail was found; from then on this list drives the
                    // folding.
                    ship.m_hasSail = false;
                }
                else
                {
                    ExtraSailsByShipId.Remove(key);
                    // Cloth component is not found as a normal condition, do not put in FailedShipIds, wait for the next possible assembly of the next frame
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("[MultipleSailObjects] TryBuildSails failed: " + ex);
                ExtraSailsByShipId.Remove(key);
                // After an exception the ship is not rescanned until the next Awake or OnDisable
                // clears the mark.
                FailedShipIds.Add(key);
            }
        }

        private static void ApplyFold(Ship ship, float dt)
        {
            if (ship == null) return;

            int key = ship.GetInstanceID();

            // The same ship instance is normally this set each frame. Only if it is missing or the reference fails will it be rebuilt.
            if (!ExtraSailsByShipId.TryGetValue(key, out var extraSails) || extraSails == null || extraSails.Count == 0)
            {
                // Lazy rebuild covers ships whose sails were not ready at Awake.
                TryBuildSails(ship, "lazy-rescan(UpdateSailSize)");
                if (!ExtraSailsByShipId.TryGetValue(key, out extraSails) || extraSails == null || extraSails.Count == 0)
                    return;
            }

            // The sail size factor is taken from the speed setting

            var speedSetting = ship.GetSpeedSetting();
            const float minSail = 0.1f;
            const float mediumSail = 0.5f;
            const float fullSail = 1f;

            // Stop gives 0.1, Half gives 0.5 and Full gives 1. Slow, Back and any other value fall
            // back to 0.1.
            float factor =
                speedSetting == Ship.Speed.Stop ? minSail :
                speedSetting == Ship.Speed.Half ? mediumSail :
                speedSetting == Ship.Speed.Full ? fullSail :
                minSail;

            for (int i = 0; i < extraSails.Count; i++)
            {
                var sail = extraSails[i];
                if (sail == null || sail.ScaleTarget == null) continue;

                var tr = sail.ScaleTarget;

                float target = sail.BaseScaleY * factor;
                var v = tr.localScale;

                const float eps = 0.01f;
                // The tolerance is at least 0.01 and grows to 1% of the base. For example, a base
                // of 3 gives 0.03.
                float epsLocal = Mathf.Max(eps, sail.BaseScaleY * 0.01f);

                bool inPosition = Utils.Abs(v.y - target) < epsLocal;

                if (!inPosition)
                {
                    // Use dt * BaseScaleY, maintain original fold speed equivalent to original y_Parus value 1,
                    // Otherwise a node with a larger base scale would fold up more slowly
                    float maxStep = Mathf.Max(dt, dt * sail.BaseScaleY);
                    v.y = Mathf.MoveTowards(v.y, target, maxStep);
                    tr.localScale = v;
                    // Re-checked after the move so the cloth can switch in the same frame the sail
                    // arrives.
                    inPosition = Utils.Abs(tr.localScale.y - target) < epsLocal;
                }

                if (sail.Cloth != null)
                {
                    switch (speedSetting)
                    {
                        case Ship.Speed.Slow:
                        case Ship.Speed.Back:
                        case Ship.Speed.Stop:
                            // The cloth is disabled only once the sail has fully reached its
                            // folded size.
                            if (inPosition && sail.Cloth.enabled)
                                sail.Cloth.enabled = false;
                            break;

                        case Ship.Speed.Full:
                        case Ship.Speed.Half:
                            if (inPosition)
                            {
                                // The cloth is recreated only on the frame the sail first reaches
                                // position, not on every frame after.
                                if (!sail.WasInPosition)
                                {
                                    // Use the Cloth component of the actual mount, do not use the original ship.m_sailCloth
                                    Utils.RecreateComponent(ref sail.Cloth);

                                    if (sail.Wind != null && sail.Cloth != null)
                                    {
                                        // The wind must be pointed at the new component because
                                        // RecreateComponent replaces the reference.
                                        sail.Wind.UpdateClothReference(sail.Cloth);
                                    }
                                }
                            }
                            else
                            {
                                // The cloth stays enabled while the sail is still unfolding.
                                sail.Cloth.enabled = true;
                            }
                            break;
                    }
                }

                // Stored for next frame's arrival check.
                sail.WasInPosition = inPosition;
            }
        }

        [HarmonyPatch]
        private static class Ship_Awake_Patch
        {
            private static MethodBase TargetMethod()
            {
                // Looked up by name so a non-public Awake can still be patched.
                return AccessTools.Method(typeof(Ship), "Awake");
            }

            private static void Postfix(Ship __instance)
            {
                if (__instance == null) return;
                int key = __instance.GetInstanceID();

                // Each new ship instance represents the boot reset prefab state, removing the stale record of an ID that had previously failed to find a path
                FailedShipIds.Remove(key);

                TryBuildSails(__instance, "Awake");
            }
        }

        [HarmonyPatch]
        private static class Ship_OnDisable_Patch
        {
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(Ship), "OnDisable");
            }

            private static void Postfix(Ship __instance)
            {
                if (__instance == null) return;

                // At this point the ship has either been returned to the pool or destroyed and will be rebuilt on the next Awake
                int key = __instance.GetInstanceID();
                // Both entries are cleared so a re-enabled instance with the same ID scans again.
                ExtraSailsByShipId.Remove(key);
                FailedShipIds.Remove(key);
            }
        }

        [HarmonyPatch]
        private static class Ship_UpdateSailSize_Patch
        {
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(Ship), "UpdateSailSize", new Type[] { typeof(float) });
            }

            private static void Postfix(Ship __instance, float dt)
            {
                // Runs after the game's own sail sizing on every call.
                ApplyFold(__instance, dt);
            }
        }
    }
}
