/*
 * Patches ZNetScene.Awake so that, once per scene instance, the galleon prefab's mark button gets
 * a NavigationMarkController configured from a single NavigationMarkBinding, and the ship root
 * gets a NavigationMarkShipDestroyWatcher; ships spawned from the prefab then carry both. The
 * controller is the Hoverable/Interactable the player uses. It toggles tracking in
 * NavigationMarkTracker for its own ship, plays an on or off effect on every peer through a
 * per-target RPC, and shows a sibling Indicator object while its ship is tracked. Tracking state
 * is read from the tracker rather than stored here, so the hover text, the indicator and the
 * toggle all follow NavigationMarkTracker.IsTrackingThisShip.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Artisan_Mastery
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class NavigationMarkPatch
    {
        /// <summary>
        /// Last scene this postfix configured, compared by reference: repeat calls on the same
        /// ZNetScene are skipped, while a new scene instance is configured again.
        /// </summary>
        private static ZNetScene _appliedScene;

        /// <summary>
        /// Settings for the one patched target. ApplyBinding copies each value onto the controller,
        /// and the prefab name and path also build the RPC name.
        /// </summary>
        private static readonly NavigationMarkBinding Binding = new NavigationMarkBinding(
            parentPrefabName: "ShipGalleon_DO",
            targetPath: "Upgrades/Mark/Button",

            pinSpriteName: "PinNavigationMark_DO",
            hoverName: "$ship_galleon_mark_hover_name_DO",
            hoverTextEnable: "$ship_galleon_mark_enable_DO",
            hoverTextDisable: "$ship_galleon_mark_disable_DO",

            enableFxPrefabName: "sfx_ship_galleon_mark_on_DO",
            disableFxPrefabName: "sfx_ship_galleon_mark_off_DO",

            cooldownSeconds: 0.35f,
            localPinUpdateInterval: 1f,
            remoteRequestInterval: 5f,
            minLocalPinMoveDistance: 2f
        );

        /// <summary>
        /// Keys use ordinal case-insensitive matching, so "PinNavigationMark_DO" and
        /// "pinnavigationmark_do" address the same sprite.
        /// </summary>
        public static Dictionary<string, Sprite> PinSprites = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Runs after ZNetScene.Awake, once m_prefabs is filled, so the prefab edits below reach
        /// every ship spawned from then on.
        /// </summary>
        static void Postfix(ZNetScene __instance)
        {
            if (__instance == null)
                return;

            // Already configured for this scene instance (e.g., reconnect/world reload)
            if (_appliedScene == __instance)
                return;

            // Recorded before applying, so a missing prefab or path still marks this scene as
            // done, and it is not searched again.
            _appliedScene = __instance;

            // Apply binding(s)
            ApplyBinding(__instance, Binding);

            // Runtime should exist after prefabs are applied
            NavigationMarkTracker.EnsureRuntime();
        }

        /// <summary>
        /// Edits the registered prefab object itself and returns with no change if the prefab or
        /// path is missing. A second call reuses the existing controller and watcher and only
        /// rewrites the settings.
        /// </summary>
        private static void ApplyBinding(ZNetScene scene, NavigationMarkBinding b)
        {
            GameObject parentPrefab = FindPrefab(scene, b.ParentPrefabName);
            if (!parentPrefab) return;

            // Transform.Find walks the slash-separated path down from the prefab root, here
            // Upgrades, then Mark, then Button.
            Transform t = parentPrefab.transform.Find(b.TargetPath);
            if (!t) return;

            GameObject markRoot = t.gameObject;

            // Ensure controller
            var ctrl = markRoot.GetComponent<NavigationMarkController>();
            // Adding only when absent keeps a single controller on the button even if this runs
            // for several scenes.
            if (!ctrl)
                ctrl = markRoot.AddComponent<NavigationMarkController>();

            // Populate controller from binding
            ctrl.PinSpriteName = b.PinSpriteName;
            ctrl.HoverName = b.HoverName;
            ctrl.HoverTextEnable = b.HoverTextEnable;
            ctrl.HoverTextDisable = b.HoverTextDisable;
            ctrl.EnableFxPrefabName = b.EnableFxPrefabName;
            ctrl.DisableFxPrefabName = b.DisableFxPrefabName;
            ctrl.CooldownSeconds = b.CooldownSeconds;
            ctrl.LocalPinUpdateInterval = b.LocalPinUpdateInterval;
            ctrl.RemoteRequestInterval = b.RemoteRequestInterval;
            ctrl.MinLocalPinMoveDistance = b.MinLocalPinMoveDistance;
            // For the galleon binding this yields
            // RPC_NavigationMark_PlayFx_ShipGalleon_DO_Upgrades_Mark_Button.
            ctrl.RpcName = BuildRpcName(b.ParentPrefabName, b.TargetPath);

            // The watcher sits on the prefab root, where it looks for ZNetView and WearNTear on
            // the same object.
            if (!parentPrefab.GetComponent<NavigationMarkShipDestroyWatcher>())
                parentPrefab.AddComponent<NavigationMarkShipDestroyWatcher>();
        }

        // Must be stable per target so RegisterRPC only happens once per prefab instance
        private static string BuildRpcName(string parentPrefabName, string targetPath)
        {
            // Joins the name and path with an underscore, then turns slashes, backslashes, spaces,
            // dots, parentheses and square brackets into underscores, giving one flat token per
            // target.
            string key = (parentPrefabName + "_" + targetPath)
                .Replace("/", "_")
                .Replace("\\", "_")
                .Replace(" ", "_")
                .Replace(".", "_")
                .Replace("(", "_")
                .Replace(")", "_")
                .Replace("[", "_")
                .Replace("]", "_");

            return "RPC_NavigationMark_PlayFx_" + key;
        }
        /// <summary>
        /// Linear scan by exact, case-sensitive GameObject name. The first match wins, and null
        /// means no match or no prefab list.
        /// </summary>
        private static GameObject FindPrefab(ZNetScene scene, string name)
        {
            if (scene == null || scene.m_prefabs == null)
                return null;

            var list = scene.m_prefabs;
            for (int i = 0; i < list.Count; i++)
            {
                GameObject go = list[i];
                if (go && go.name == name)
                    return go;
            }

            return null;
        }
    }
    // Holds which prefab + target path to patch, and the minimal per-target settings.
    internal class NavigationMarkBinding
    {
        public string ParentPrefabName;     // e.g. "ShipGalleon_DO"
        public string TargetPath;           // e.g. "Upgrades/Mark/Button"

        public string PinSpriteName;
        public string HoverName;
        public string HoverTextEnable;
        public string HoverTextDisable;

        public string EnableFxPrefabName;
        public string DisableFxPrefabName;

        public float CooldownSeconds;
        public float LocalPinUpdateInterval;
        public float RemoteRequestInterval;
        public float MinLocalPinMoveDistance;

        public NavigationMarkBinding(
            string parentPrefabName,
            string targetPath,
            string pinSpriteName,
            string hoverName,
            string hoverTextEnable,
            string hoverTextDisable,
            string enableFxPrefabName,
            string disableFxPrefabName,
            float cooldownSeconds,
            float localPinUpdateInterval,
            float remoteRequestInterval,
            float minLocalPinMoveDistance)
        {
            ParentPrefabName = parentPrefabName;
            TargetPath = targetPath;

            PinSpriteName = pinSpriteName;
            HoverName = hoverName;
            HoverTextEnable = hoverTextEnable;
            HoverTextDisable = hoverTextDisable;

            EnableFxPrefabName = enableFxPrefabName;
            DisableFxPrefabName = disableFxPrefabName;

            CooldownSeconds = cooldownSeconds;
            LocalPinUpdateInterval = localPinUpdateInterval;
            RemoteRequestInterval = remoteRequestInterval;
            MinLocalPinMoveDistance = minLocalPinMoveDistance;
        }
    }

    /// <summary>
    /// Lives on the mark button, holds the per-target settings that ApplyBinding copies in, and
    /// caches its ship, network view and indicator lazily.
    /// </summary>
    public class NavigationMarkController : MonoBehaviour, Hoverable, Interactable
    {
        public string RpcName;

        public string PinSpriteName;
        public string HoverName;
        public string HoverTextEnable;
        public string HoverTextDisable;
        public string EnableFxPrefabName;
        public string DisableFxPrefabName;
        /// <summary>
        /// These defaults match the binding values, and ApplyBinding overwrites them on the
        /// prefab's copy.
        /// </summary>
        public float CooldownSeconds = 0.35f;

        public float LocalPinUpdateInterval = 1f;
        public float RemoteRequestInterval = 5f;
        public float MinLocalPinMoveDistance = 2f;

        /// <summary>
        /// Looked up under the button's parent, so with the galleon path the indicator is
        /// Upgrades/Mark/Indicator, a sibling of the button.
        /// </summary>
        private const string IndicatorPathFromMarkRoot = "Indicator";
        private const float IndicatorSyncInterval = 0.5f;

        private GameObject _indicator;
        private float _nextIndicatorSyncTime;

        private Ship _ship;
        private ZNetView _nview;
        private float _nextUseTime;
        /// <summary>
        /// Becomes true only once a Ship and a valid ZNetView are both found; until then,
        /// EnsureRefs repeats its searches on every call.
        /// </summary>
        private bool _refsReady;

        private void Awake()
        {
            EnsureRefs();

            // The handler is registered only if the view is already valid in Awake; any exception
            // from Register is caught and ignored.
            if (_nview && _nview.IsValid() && !string.IsNullOrEmpty(RpcName))
            {
                try { _nview.Register<string>(RpcName, RPC_PlayFx); }
                catch { }
            }

            NavigationMarkTracker.EnsureRuntime();
        }

        private void OnEnable()
        {
            EnsureRefs();
            NavigationMarkTracker.EnsureRuntime();
            SyncIndicator();
        }

        private void OnDisable()
        {
            EnsureRefs();

            // Tracking stops here only while the ship object is still active, so hiding the button
            // on a live ship ends tracking, but deactivating the whole ship leaves tracking alone.
            if (_ship && _ship.gameObject.activeInHierarchy && _nview && _nview.IsValid())
            {
                NavigationMarkTracker.StopTrackingIfThisShip(_nview, clearPersistence: true);
            }

            // Hidden directly here because Update, which normally syncs the indicator, does not
            // run while the component is disabled.
            if (_indicator && _indicator.activeSelf)
                _indicator.SetActive(false);

        }

        private void Update()
        {
            // Throttles indicator syncing to once per IndicatorSyncInterval; for example, a sync
            // at 10.2 s schedules the next one for 10.7 s.
            if (Time.time < _nextIndicatorSyncTime)
                return;

            _nextIndicatorSyncTime = Time.time + IndicatorSyncInterval;
            SyncIndicator();
        }

        /// <summary>
        /// Searches upward from the button for Ship and ZNetView, so both must be on the button or
        /// on an ancestor. Once _refsReady is true, every later call returns at once, which also
        /// ends any retry for a missing indicator.
        /// </summary>
        private void EnsureRefs()
        {
            if (_refsReady)
                return;

            if (!_ship)
                _ship = GetComponentInParent<Ship>();

            if (!_nview)
                _nview = GetComponentInParent<ZNetView>();

            if (!_indicator)
            {
                Transform markRoot = transform.parent;
                if (markRoot)
                {
                    Transform indicatorT = markRoot.Find(IndicatorPathFromMarkRoot);
                    if (indicatorT)
                        _indicator = indicatorT.gameObject;
                }
            }

            // Checking IsValid here means a view that is not yet valid does not count as ready.
            _refsReady = (_ship != null && _nview != null && _nview.IsValid());
        }

        private void SyncIndicator()
        {
            EnsureRefs();
            if (!_indicator)
                return;

            // The indicator reflects tracker state, so a change from any source shows up within
            // about half a second.
            bool shouldShow = _nview && _nview.IsValid() && NavigationMarkTracker.IsTrackingThisShip(_nview);

            if (_indicator.activeSelf != shouldShow)
                _indicator.SetActive(shouldShow);
        }

        public float GetHoverOffset() => 0f;

        public string GetHoverName()
        {
            return Localize(HoverName);
        }

        public string GetHoverText()
        {
            EnsureRefs();

            // Shows the disable text while this ship is tracked and the enable text otherwise.
            bool active = _nview && _nview.IsValid() && NavigationMarkTracker.IsTrackingThisShip(_nview);
            string key = active ? HoverTextDisable : HoverTextEnable;

            // If localization returns "$KEY_Use" unchanged, the token has no translation, and the
            // prompt falls back to a literal E.
            if (Localize("$KEY_Use") != "$KEY_Use")
                return Localize("[<color=yellow><b>$KEY_Use</b></color>] " + key);

            return Localize("[<color=yellow><b>E</b></color>] " + key);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held use is ignored; every other press reports as handled, even when it is refused
            // below.
            if (hold)
                return false;

            EnsureRefs();
            if (!_refsReady || !_ship || !_nview || !_nview.IsValid())
                return true;

            if (Time.time < _nextUseTime)
                return true;

            // The 0.05 s floor means a CooldownSeconds of 0 still spaces uses apart, while 0.35
            // allows one toggle every 0.35 s.
            _nextUseTime = Time.time + Mathf.Max(0.05f, CooldownSeconds);

            // A tracked ship is released with its persistence cleared; otherwise tracking starts
            // for this ship with the per-target pin sprite and intervals.
            if (NavigationMarkTracker.IsTrackingThisShip(_nview))
            {
                NavigationMarkTracker.StopTracking(clearPersistence: true);
                PlayFxNetworked(DisableFxPrefabName);
            }
            else
            {
                NavigationMarkTracker.StartTracking(
                    _ship,
                    _nview,
                    PinSpriteName,
                    LocalPinUpdateInterval,
                    RemoteRequestInterval,
                    MinLocalPinMoveDistance);

                PlayFxNetworked(EnableFxPrefabName);
            }

            // Synced at once so the indicator does not wait for the next throttled Update.
            SyncIndicator();
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        /// <summary>
        /// Sends the effect name to ZNetView.Everybody, so RPC_PlayFx plays it on each peer that
        /// receives it. It falls back to a local play only when there is no valid view or RpcName.
        /// </summary>
        private void PlayFxNetworked(string fxPrefabName)
        {
            if (string.IsNullOrEmpty(fxPrefabName))
                return;

            if (_nview && _nview.IsValid() && !string.IsNullOrEmpty(RpcName))
            {
                _nview.InvokeRPC(ZNetView.Everybody, RpcName, fxPrefabName);
                return;
            }

            PlayFxLocal(fxPrefabName);
        }

        private void RPC_PlayFx(long sender, string fxPrefabName)
        {
            PlayFxLocal(fxPrefabName);
        }

        private void PlayFxLocal(string fxPrefabName)
        {
            if (string.IsNullOrEmpty(fxPrefabName))
                return;

            // Effect prefabs are looked up by name in ZNetScene and spawned at the button's
            // position and rotation; an unknown name does nothing.
            GameObject prefab = (ZNetScene.instance != null) ? ZNetScene.instance.GetPrefab(fxPrefabName) : null;
            if (!prefab)
                return;

            UnityEngine.Object.Instantiate(prefab, transform.position, transform.rotation);
        }

        /// <summary>
        /// A null text becomes an empty string, and without a Localization instance the text comes
        /// back untranslated.
        /// </summary>
        private static string Localize(string text)
        {
            if (Localization.instance == null)
                return text ?? "";
            return Localization.instance.Localize(text ?? "");
        }
    }
}
