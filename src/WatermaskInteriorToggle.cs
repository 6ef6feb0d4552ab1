/*
 * Makes the Watermask-named renderers on a listed ship prefab visible only while the local player
 * is inside a trigger volume. A ZNetScene.Awake postfix adds WatermaskInteriorToggle to that
 * prefab once, so instances spawned from it carry the component. On initialization the toggle
 * gathers the renderers, hides them, and attaches a WatermaskInteriorTrigger to the
 * WatermaskTrigger child. The trigger reports the local player's enters and exits, the toggle
 * counts them, and Update applies the resulting visibility after a short delay.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Artisan_Mastery
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class WatermaskInteriorToggle_ZNetScene_Awake_Patch
    {
        private static readonly string[] TargetShipPrefabNames = new[]
        {
            "ShipGalleon_DO"
        };

        /// <summary>
        /// The GetComponent check keeps a repeated ZNetScene.Awake from stacking a second component
        /// on the same prefab; prefabs that aren't found are skipped.
        /// </summary>
        private static void Postfix(ZNetScene __instance)
        {
            if (__instance == null)
            {
                return;
            }

            for (int i = 0; i < TargetShipPrefabNames.Length; i++)
            {
                string prefabName = TargetShipPrefabNames[i];
                if (string.IsNullOrWhiteSpace(prefabName))
                {
                    continue;
                }

                GameObject prefab = __instance.GetPrefab(prefabName);
                if (prefab == null)
                {
                    continue;
                }

                if (prefab.GetComponent<WatermaskInteriorToggle>() != null)
                {
                    // already added
                    continue;
                }

                prefab.AddComponent<WatermaskInteriorToggle>();
            }
        }
    }

    public class WatermaskInteriorToggle : MonoBehaviour
    {
        private const string WatermaskNamePrefix = "Watermask";
        private const string TriggerChildName = "WatermaskTrigger";
        private readonly List<Renderer> _watermaskRenderers = new List<Renderer>(64);
        private Transform _triggerTransform;
        private bool _initialized;
        /// <summary>
        /// Local-player enters minus exits, floored at 0; above 0 means inside.
        /// </summary>
        private int _insideCount;
        /// <summary>
        /// _targetEnabled is the wanted visibility and _appliedEnabled the last one written; Update
        /// closes the gap once _nextApplyTime passes.
        /// </summary>
        private bool _targetEnabled;
        private bool _appliedEnabled;
        private float _nextApplyTime;

        private const float ApplyDelaySeconds = 0.15f;

        private void Awake()
        {
            InitializeIfNeeded();
        }

        private void Start()
        {
            // Awake and Start both call this; the _initialized flag makes the second call return
            // at once.
            InitializeIfNeeded();
        }

        private void InitializeIfNeeded()
        {
            if (_initialized)
            {
                return;
            }

            // Found first because the renderer scan excludes the trigger and everything under it.
            _triggerTransform = transform.Find(TriggerChildName);
            CollectWatermaskRenderers();

            // Forced, so every collected renderer starts hidden whatever its prefab setting.
            ApplyEnabled(false, true);
            _targetEnabled = false;
            _appliedEnabled = false;

            HookTriggerIfPresent();

            _initialized = true;
        }

        private void Update()
        {
            if (!_initialized)
            {
                return;
            }

            // A local player who died or logged out inside never sends an exit, so the count
            // starts over once there is no local player.
            if (_insideCount > 0 && Player.m_localPlayer == null)
            {
                _insideCount = 0;
                _targetEnabled = false;
            }

            // Example: entering at time 10 schedules the change for 10.15. Leaving at 10.1 flips
            // the target back and moves the time to 10.25, where target and applied already match,
            // so the renderers never flicker.
            if (Time.time < _nextApplyTime)
            {
                return;
            }

            if (_targetEnabled == _appliedEnabled)
            {
                return;
            }

            ApplyEnabled(_targetEnabled, false);
            _appliedEnabled = _targetEnabled;
        }

        private void CollectWatermaskRenderers()
        {
            _watermaskRenderers.Clear();

            // Passing true includes inactive children, so hidden Watermask objects are collected
            // too.
            Transform[] all = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Transform t = all[i];
                if (t == null)
                {
                    continue;
                }

                string n = t.name ?? string.Empty;
                // Case-insensitive prefix match, so watermask_hull also qualifies.
                if (!n.StartsWith(WatermaskNamePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (string.Equals(n, TriggerChildName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Exclude anything under the trigger (in case trigger is named similarly, or nested stuff)
                if (_triggerTransform != null && t.IsChildOf(_triggerTransform))
                {
                    continue;
                }

                // Only a Renderer on the matching object itself counts, not one on its children.
                Renderer r = t.GetComponent<Renderer>();
                if (r == null)
                {
                    continue;
                }

                _watermaskRenderers.Add(r);
            }
        }

        private void HookTriggerIfPresent()
        {
            if (_triggerTransform == null)
            {
                return;
            }

            // Without a BoxCollider on the trigger nothing is hooked, and the renderers stay
            // hidden.
            BoxCollider bc = _triggerTransform.GetComponent<BoxCollider>();
            if (bc == null)
            {
                return;
            }

            if (!bc.isTrigger)
            {
                bc.isTrigger = true;
            }

            Rigidbody rb = _triggerTransform.GetComponent<Rigidbody>();
            if (rb == null)
            {
                rb = _triggerTransform.gameObject.AddComponent<Rigidbody>();
            }

            // Kinematic and gravity-free, so the simulation does not move the added body.
            rb.isKinematic = true;
            rb.useGravity = false;

            WatermaskInteriorTrigger t = _triggerTransform.GetComponent<WatermaskInteriorTrigger>();
            if (t == null)
            {
                t = _triggerTransform.gameObject.AddComponent<WatermaskInteriorTrigger>();
            }

            // Until Init runs, the trigger ignores all events.
            t.Init(this);
        }

        internal void NotifyInsideChanged(bool inside)
        {
            if (inside)
            {
                // A count rather than a flag: with two player colliders inside, one exit leaves it
                // at 1 and the interior stays shown.
                _insideCount += 1;
            }
            else
            {
                _insideCount -= 1;
                if (_insideCount < 0)
                {
                    _insideCount = 0;
                }
            }

            bool want = _insideCount > 0;
            if (want != _targetEnabled)
            {
                _targetEnabled = want;
                // The delay restarts only when the wanted state flips.
                _nextApplyTime = Time.time + ApplyDelaySeconds;
            }
        }

        private void ApplyEnabled(bool enabled, bool force)
        {
            for (int i = 0; i < _watermaskRenderers.Count; i++)
            {
                Renderer r = _watermaskRenderers[i];
                if (r == null)
                {
                    continue;
                }

                // Unforced calls write only to renderers whose state differs.
                if (!force && r.enabled == enabled)
                {
                    continue;
                }

                r.enabled = enabled;
            }
        }
    }

    public class WatermaskInteriorTrigger : MonoBehaviour
    {
        private WatermaskInteriorToggle _toggle;

        public void Init(WatermaskInteriorToggle toggle)
        {
            _toggle = toggle;
        }

        private void OnTriggerEnter(Collider other)
        {
            if (_toggle == null)
            {
                return;
            }

            // Searched in parents, so any child collider of the player counts.
            Player p = other.GetComponentInParent<Player>();
            if (p == null)
            {
                return;
            }

            // Only local player should drive the local visual toggle
            if (Player.m_localPlayer == null)
            {
                return;
            }

            // Other players crossing the volume don't change this client's view.
            if (p != Player.m_localPlayer)
            {
                return;
            }

            _toggle.NotifyInsideChanged(true);
        }

        private void OnTriggerExit(Collider other)
        {
            if (_toggle == null)
            {
                return;
            }

            Player p = other.GetComponentInParent<Player>();
            if (p == null)
            {
                return;
            }

            if (Player.m_localPlayer == null)
            {
                return;
            }

            if (p != Player.m_localPlayer)
            {
                return;
            }

            // Exit applies the same filters as enter, so enters and exits stay paired in the
            // count.
            _toggle.NotifyInsideChanged(false);
        }
    }
}
