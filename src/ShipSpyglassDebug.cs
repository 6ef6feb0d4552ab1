/*
 * Adds a map-revealing spyglass to two named child objects of the galleon prefab. A Harmony
 * postfix on ZNetScene.Awake walks a static list of SpyglassDefinition entries, finds each parent
 * prefab and child path, and puts a ShipSpyglassInteract on that child and on every collider below
 * it, copying the definition's settings into each. On interaction, the component applies its own
 * cooldown and explores the minimap around its own position through a reflected Minimap.Explore
 * call. Only on success does it spawn the use effect and show the revealed message. The reflected
 * method is looked up once and shared by all instances.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Artisan_Mastery
{
    internal static class ShipSpyglassDebug
    {
        public const bool Enabled = false;

        /// <summary>
        /// Log does nothing with its message, so the diagnostics in this file have no effect at run
        /// time.
        /// </summary>
        public static void Log(string message)
        {

        }
    }

    /// <summary>
    /// Plain settings record. The patch copies it field by field into each interactor, so later
    /// changes to a definition do not reach components already configured.
    /// </summary>
    [Serializable]
    public class SpyglassDefinition
    {
        public string ParentPrefabName = "ShipGalleon_DO";

        // Example:
        // "Upgrades/Nest/SpyglassFront"
        // "Upgrades/Nest/SpyglassMid"
        public string SpyglassChildPath = "";

        public string HoverNameKey = "$ship_galleon_spyglass_hover_name_DO";
        public string HoverTextKey = "$ship_galleon_spyglass_hover_text_DO";
        public string RevealedMessageKey = "$ship_galleon_spyglass_revealed_DO";

        public float RevealRadius = 350f;
        public float CooldownSeconds = 5f;

        public bool SaveMapAfterReveal = true;

        public string UseFxPrefabName = "sfx_ship_galleon_spyglass_DO";
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class ShipSpyglassPatch
    {
        /// <summary>
        /// Both entries set SaveMapAfterReveal to false, overriding the class default of true, and
        /// keep the hover and message keys at the class defaults.
        /// </summary>
        private static readonly List<SpyglassDefinition> Definitions =
            new List<SpyglassDefinition>
            {
                new SpyglassDefinition
                {
                    ParentPrefabName = "ShipGalleon_DO",
                    SpyglassChildPath = "Upgrades/Nest/SpyglassFront",
                    RevealRadius = 350f,
                    CooldownSeconds = 5f,
                    SaveMapAfterReveal = false,
                    UseFxPrefabName = "sfx_ship_galleon_spyglass_DO"
                },
                new SpyglassDefinition
                {
                    ParentPrefabName = "ShipGalleon_DO",
                    SpyglassChildPath = "Upgrades/Nest/SpyglassMid",
                    RevealRadius = 350f,
                    CooldownSeconds = 5f,
                    SaveMapAfterReveal = false,
                    UseFxPrefabName = "sfx_ship_galleon_spyglass_DO"
                }
            };

        /// <summary>
        /// Set after the loop whether or not any definition matched, so a missing parent or child
        /// is not retried on a later ZNetScene.Awake. Only an exception leaves it false.
        /// </summary>
        private static bool _applied;

        private static void Postfix(ZNetScene __instance)
        {
            if (_applied) return;

            try
            {
                int attached = 0;

                for (int i = 0; i < Definitions.Count; i++)
                {
                    SpyglassDefinition definition = Definitions[i];
                    if (definition == null) continue;

                    // Each definition is resolved on its own, so one missing child does not stop
                    // the others.
                    GameObject parentPrefab = FindPrefab(__instance, definition.ParentPrefabName);

                    if (!parentPrefab)
                    {
                        ShipSpyglassDebug.Log("Parent prefab not found: " + definition.ParentPrefabName);
                        continue;
                    }

                    Transform spyglassRoot = parentPrefab.transform.Find(definition.SpyglassChildPath);

                    if (!spyglassRoot)
                    {
                        ShipSpyglassDebug.Log(
                            "Spyglass child not found: " +
                            definition.ParentPrefabName + "/" +
                            definition.SpyglassChildPath
                        );

                        continue;
                    }

                    attached += AttachInteractComponents(spyglassRoot, definition);
                }

                _applied = true;
                ShipSpyglassDebug.Log("Attached ShipSpyglassInteract components: " + attached);
            }
            catch (Exception ex)
            {
                ShipSpyglassDebug.Log("Patch error: " + ex);
            }
        }

        /// <summary>
        /// Same attach pattern as the repair patch: the child gets a component, then every collider
        /// under it, inactive ones included. Existing components are reconfigured, but only new
        /// ones are counted.
        /// </summary>
        private static int AttachInteractComponents(Transform spyglassRoot, SpyglassDefinition definition)
        {
            int attached = 0;

            ShipSpyglassInteract rootInteract =
                spyglassRoot.gameObject.GetComponent<ShipSpyglassInteract>();

            if (!rootInteract)
            {
                rootInteract = spyglassRoot.gameObject.AddComponent<ShipSpyglassInteract>();
                attached++;
            }

            rootInteract.Configure(definition);

            Collider[] colliders =
                spyglassRoot.GetComponentsInChildren<Collider>(true);

            foreach (Collider col in colliders)
            {
                if (!col) continue;

                ShipSpyglassInteract interact =
                    col.gameObject.GetComponent<ShipSpyglassInteract>();

                if (!interact)
                {
                    interact = col.gameObject.AddComponent<ShipSpyglassInteract>();
                    attached++;
                }

                interact.Configure(definition);
            }

            return attached;
        }

        /// <summary>
        /// Exact-name linear search that returns null for a missing scene, list or name.
        /// </summary>
        private static GameObject FindPrefab(ZNetScene scene, string name)
        {
            if (!scene || scene.m_prefabs == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            List<GameObject> prefabs = scene.m_prefabs;

            for (int i = 0; i < prefabs.Count; i++)
            {
                GameObject prefab = prefabs[i];

                if (prefab && prefab.name == name)
                {
                    return prefab;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Each instance keeps its own copy of the settings and its own cooldown timer. The field
    /// defaults apply only if Configure is never called.
    /// </summary>
    public class ShipSpyglassInteract : MonoBehaviour, Hoverable, Interactable
    {
        [Header("Spyglass")]
        public string HoverNameKey = "$ship_galleon_spyglass_hover_name_DO";
        public string HoverTextKey = "$ship_galleon_spyglass_hover_text_DO";
        public string RevealedMessageKey = "$ship_galleon_spyglass_revealed_DO";

        public float RevealRadius = 250f;
        public float CooldownSeconds = 5f;

        public bool SaveMapAfterReveal = true;

        public string UseFxPrefabName = "";

        private float _nextUseTime;
        /// <summary>
        /// Shared cache of the reflected method. The searched flag makes a failed lookup return
        /// null on later calls without searching again.
        /// </summary>
        private static MethodInfo _exploreMethod;
        private static bool _exploreMethodSearched;

        /// <summary>
        /// A null definition leaves the current values untouched.
        /// </summary>
        public void Configure(SpyglassDefinition definition)
        {
            if (definition == null)
            {
                return;
            }

            HoverNameKey = definition.HoverNameKey;
            HoverTextKey = definition.HoverTextKey;
            RevealedMessageKey = definition.RevealedMessageKey;

            RevealRadius = definition.RevealRadius;
            CooldownSeconds = definition.CooldownSeconds;

            SaveMapAfterReveal = definition.SaveMapAfterReveal;
            UseFxPrefabName = definition.UseFxPrefabName;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverName()
        {
            return Localization.instance.Localize(HoverNameKey);
        }

        public string GetHoverText()
        {
            return Localization.instance.Localize(
                "[<color=yellow><b>" +
                GetUseKeyText() +
                "</b></color>] " +
                HoverTextKey
            );
        }

        /// <summary>
        /// Held presses return false and all other paths return true. The cooldown is set before
        /// the reveal, so a failed reveal still waits out CooldownSeconds (5 seconds in the
        /// definitions).
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold)
            {
                return false;
            }

            if (user == null)
            {
                return true;
            }

            if (Time.time < _nextUseTime)
            {
                return true;
            }

            _nextUseTime = Time.time + Mathf.Max(0.05f, CooldownSeconds);

            // The reveal centres on this component's transform, which is the spyglass child or a
            // collider under it, not the player.
            if (RevealMap(transform.position))
            {
                SpawnUseFx(transform.position, transform.rotation);

                if (!string.IsNullOrEmpty(RevealedMessageKey))
                {
                    user.Message(
                        MessageHud.MessageType.Center,
                        RevealedMessageKey,
                        0,
                        null
                    );
                }
            }

            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        /// <summary>
        /// Returns true only when Explore was invoked without throwing. A missing minimap, a
        /// missing method or an exception returns false, which suppresses the effect and message.
        /// </summary>
        private bool RevealMap(Vector3 position)
        {
            if (Minimap.instance == null)
            {
                ShipSpyglassDebug.Log("RevealMap failed: Minimap.instance is null");
                return false;
            }

            MethodInfo explore = GetExploreMethod();

            if (explore == null)
            {
                ShipSpyglassDebug.Log("RevealMap failed: Minimap.Explore(Vector3, float) not found");
                return false;
            }

            // The radius is at least 1; with the definitions above it is 350.
            float radius = Mathf.Max(1f, RevealRadius);

            try
            {
                // Invoke wraps an exception thrown inside Explore, and the catch below handles it
                // like any other failure.
                explore.Invoke(Minimap.instance, new object[] { position, radius });

                if (SaveMapAfterReveal)
                {
                    Minimap.instance.SaveMapData();
                }

                ShipSpyglassDebug.Log(
                    "RevealMap success: radius=" + radius +
                    " position=" + position
                );

                return true;
            }
            catch (Exception ex)
            {
                ShipSpyglassDebug.Log("RevealMap exception: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Spawns the effect at the given position and rotation through ZNetScene. An empty name, a
        /// missing scene or an unknown prefab skips it.
        /// </summary>
        private void SpawnUseFx(Vector3 position, Quaternion rotation)
        {
            if (string.IsNullOrEmpty(UseFxPrefabName))
            {
                return;
            }

            if (ZNetScene.instance == null)
            {
                return;
            }

            GameObject fx = ZNetScene.instance.GetPrefab(UseFxPrefabName);

            if (!fx)
            {
                ShipSpyglassDebug.Log("FX prefab not found: " + UseFxPrefabName);
                return;
            }

            ZNetScene.instance.SpawnObject(position, rotation, fx);
        }

        /// <summary>
        /// AccessTools.Method also searches non-public members and matches the (Vector3, float)
        /// signature. The result, found or null, is cached after the first call.
        /// </summary>
        private static MethodInfo GetExploreMethod()
        {
            if (_exploreMethodSearched)
            {
                return _exploreMethod;
            }

            _exploreMethodSearched = true;

            _exploreMethod = AccessTools.Method(
                typeof(Minimap),
                "Explore",
                new Type[] { typeof(Vector3), typeof(float) }
            );

            return _exploreMethod;
        }

        /// <summary>
        /// Works as in the repair interactor: it returns the placeholder for the caller's Localize
        /// call, or E when $KEY_Use has no translation.
        /// </summary>
        private static string GetUseKeyText()
        {
            string useKey = Localization.instance.Localize("$KEY_Use");

            if (useKey == "$KEY_Use")
            {
                return "E";
            }

            return "$KEY_Use";
        }
    }
}
