/*
 * Turns chosen child objects of ship prefabs into usable props that play an effect for every
 * player. A Harmony postfix on ZNetScene.Awake runs once, finds each binding's parent prefab and
 * child path, and adds an OnInteractFx component filled with the effect name, hover keys, cooldown
 * and an RPC name built from prefab and path. At runtime that component registers its RPC on the
 * nearest ZNetView up the hierarchy. Using it broadcasts the RPC, and each receiving client spawns
 * the effect prefab at the child's position.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace Artisan_Mastery
{
    // One binding = one interactable path in a prefab that should later play an fx.
    // Example path: "Upgrades/Bell/x_Bell"
    internal class Binding
    {
        public string ParentPrefabName;
        public string TargetPath;       // child path inside parent prefab
        public string FxPrefabName;     // fx prefab to instantiate later
        public string HoverName;        // localization key
        public string HoverText;        // localization key
        public float CooldownSeconds;

        public Binding(
            string parentPrefabName,
            string targetPath,
            string fxPrefabName,
            string hoverName,
            string hoverText,
            float cooldownSeconds)
        {
            ParentPrefabName = parentPrefabName;
            TargetPath = targetPath;
            FxPrefabName = fxPrefabName;
            HoverName = hoverName;
            HoverText = hoverText;
            CooldownSeconds = cooldownSeconds;
        }
    }

    // Harmony patch:
    // find prefab, find child path, add OnInteractFx, fill fields, done.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class OnInteractFxPatch
    {
        /// <summary>
        /// Set before the loop so the bindings are applied once per process; the added components
        /// stay on the prefab objects, so later ZNetScene.Awake calls have nothing to redo.
        /// </summary>
        private static bool _applied = false;

        // add all future proxy targets here
        private static readonly List<Binding> Bindings = new List<Binding>
        {
            new Binding(
                "ShipGalleon_DO",
                "Upgrades/Bell/x_Bell",
                "sfx_ship_galleon_bell_DO",
                "$ship_galleon_bell_hover_name_DO",
                "$ship_galleon_bell_hover_text_DO",
                0.2f),
            new Binding(
                "ShipGalleon_DO",
                "Upgrades/Barrel/x_FurnitureBarrelWineTop",
                "aoe_ship_galleon_barrel_DO",
                "$ship_galleon_barrel_hover_name_DO",
                "$ship_galleon_barrel_hover_text_DO",
                1.3f),
            new Binding(
                "ShipGalleon_DO",
                "Upgrades/Barrel/x_FurnitureBarrelWineLow",
                "aoe_ship_galleon_barrel_DO",
                "$ship_galleon_barrel_hover_name_DO",
                "$ship_galleon_barrel_hover_text_DO",
                1.3f)
        };

        private static void Postfix(ZNetScene __instance)
        {
            if (_applied) return;
            _applied = true;

            for (int i = 0; i < Bindings.Count; i++)
                ApplyBinding(__instance, Bindings[i]);
        }

        private static void ApplyBinding(ZNetScene scene, Binding b)
        {
            // A missing parent prefab or child path is skipped without any log.
            GameObject prefab = FindPrefab(scene, b.ParentPrefabName);
            if (!prefab) return;

            Transform target = prefab.transform.Find(b.TargetPath);
            if (!target) return;

            GameObject go = target.gameObject;
            if (go.GetComponent<OnInteractFx>()) return; // already patched elsewhere/restored

            // Unity copies serialized public fields when a prefab is instantiated, so spawned
            // ships get these values on their children.
            OnInteractFx fx = go.AddComponent<OnInteractFx>();

            fx.FxPrefabName = b.FxPrefabName;
            fx.HoverName = b.HoverName;
            fx.HoverText = b.HoverText;
            fx.CooldownSeconds = b.CooldownSeconds;
            // The name depends on both prefab and path, so the two barrel children, which share
            // the ship's ZNetView, register different RPCs instead of one name.
            fx.RpcName = BuildRpcName(b.ParentPrefabName, b.TargetPath);
        }

        private static string BuildRpcName(string parentPrefabName, string targetPath)
        {
            // For "ShipGalleon_DO" and "Upgrades/Bell/x_Bell" the key becomes
            // "ShipGalleon_DO_Upgrades_Bell_x_Bell", giving
            // "RPC_OnInteractFx_Play_ShipGalleon_DO_Upgrades_Bell_x_Bell"; slashes, backslashes,
            // spaces, dots, parentheses and square brackets all turn into underscores.
            string key = (parentPrefabName + "_" + targetPath)
                .Replace("/", "_")
                .Replace("\\", "_")
                .Replace(" ", "_")
                .Replace(".", "_")
                .Replace("(", "_")
                .Replace(")", "_")
                .Replace("[", "_")
                .Replace("]", "_");

            return "RPC_OnInteractFx_Play_" + key;
        }

        private static GameObject FindPrefab(ZNetScene scene, string name)
        {
            // Same exact-name linear scan as the cannon patch: null when the scene or its list is
            // missing, otherwise the first match, skipping null entries.
            if (scene == null || scene.m_prefabs == null) return null;

            List<GameObject> prefabs = scene.m_prefabs;
            for (int i = 0; i < prefabs.Count; i++)
            {
                GameObject go = prefabs[i];
                if (go && go.name == name) return go;
            }

            return null;
        }
    }

    // Runtime proxy: hover on child -> use -> all clients instantiate fx at this child transform.
    public class OnInteractFx : MonoBehaviour, Hoverable, Interactable
    {
        public string RpcName;
        public string FxPrefabName;
        public string HoverName;
        public string HoverText;

        /// <summary>
        /// The patch overwrites this with each binding's value; Interact still enforces a floor of
        /// 0.05 seconds.
        /// </summary>
        public float CooldownSeconds = 0.2f;

        private ZNetView _nview;
        /// <summary>
        /// Local Time.time at which the next use is accepted; kept per component on each client and
        /// not shared over the network.
        /// </summary>
        private float _nextUseTime;

        private void Awake()
        {
            // Searches this object and then its parents, so a child deep inside the ship uses the
            // ship's network view.
            _nview = GetComponentInParent<ZNetView>();

            if (_nview && _nview.IsValid() &&
                !string.IsNullOrEmpty(RpcName))
            {
                try
                {
                    // Any exception from registering is swallowed so Awake still completes; in
                    // that case this component adds no handler of its own.
                    _nview.Register<long>(RpcName, RPC_Play);
                }
                catch (System.Exception)
                {
                    // probably already registered
                }
            }
        }

        // world text pos above this object
        public float GetHoverOffset() => 0f;

        // top line text
        public string GetHoverName()
        {
            return Localization.instance.Localize(HoverName);
        }

        // bottom line text
        public string GetHoverText()
        {

            // If "$KEY_Use" localizes to something other than itself, the bound key text is shown,
            // otherwise a literal E; the whole string goes through Localize so the HoverText key
            // is resolved too.
            if (Localization.instance.Localize("$KEY_Use") != "$KEY_Use")
                return Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + HoverText);
            else
                return Localization.instance.Localize("[<color=yellow><b>E</b></color>] " + HoverText);
        }

        // local player uses this child -> ask everyone to play fx here
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the use key does nothing and returns false; a press during cooldown returns
            // true but plays nothing.
            if (hold) return false;
            if (Time.time < _nextUseTime) return true;

            // With CooldownSeconds 1.3 used at time 10, the next use is accepted at 11.3; a value
            // of 0 becomes 0.05.
            _nextUseTime = Time.time + Mathf.Max(0.05f, CooldownSeconds);

            // With a valid view and an RPC name, the effect plays on every client, this one
            // included, through RPC_Play; otherwise it plays only here.
            if (_nview && _nview.IsValid() && !string.IsNullOrEmpty(RpcName))
                _nview.InvokeRPC(ZNetView.Everybody, RpcName, new object[] { 0L });
            else
                PlayLocal();

            return true;
        }

        // no item-use on this proxy
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        // on every client: instantiate fx prefab at this child transform
        private void RPC_Play(long sender, long a)
        {
            // The second long is the 0L sent by Interact and is not used.
            PlayLocal();
        }

        private void PlayLocal()
        {
            if (string.IsNullOrEmpty(FxPrefabName)) return;

            // Looked up by name at play time; with no ZNetScene or no such prefab, nothing is
            // spawned.
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(FxPrefabName)
                : null;

            if (!prefab) return;

            // Spawned unparented at this child's world position and rotation, so it does not
            // follow the ship afterwards.
            Object.Instantiate(prefab, transform.position, transform.rotation);
        }
    }
}
