/*
 * Keeps a list of terrain-operation prefabs loaded from an asset bundle and adds their TerrainOp
 * components to ObjectDB after both Awake and CopyOtherDB. Initialize must run before those
 * patches fire, because Apply only walks prefabs that are already in the list.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Artisan_Mastery
{
    public static class TerrainOpRegistry
    {
        public static void Initialize(AssetBundle bundle)
        {
            Register(bundle, "digg_explosion_DO");
            Register(bundle, "digg_pickaxe_DO");
        }
        
        /// <summary>
        /// A prefab missing from the bundle, or one without a TerrainOp component, is logged as an
        /// error and left out. The Contains check keeps repeated Initialize calls from listing a
        /// prefab twice.
        /// </summary>
        private static void Register(AssetBundle bundle, string prefabName)
        {
            GameObject prefab = bundle.LoadAsset<GameObject>(prefabName);
            if (prefab == null)
            {
                Artisan_MasteryPlugin.Artisan_MasteryLogger.LogError(
                    "[TerrainOpRegistry] Prefab not found in AssetBundle: " + prefabName);
                return;
            }

            if (prefab.GetComponent<TerrainOp>() == null)
            {
                Artisan_MasteryPlugin.Artisan_MasteryLogger.LogError(
                    "[TerrainOpRegistry] TerrainOp component not found on prefab: " + prefabName);
                return;
            }

            if (!TerrainOpPrefabs.Contains(prefab))
            {
                TerrainOpPrefabs.Add(prefab);
            }
        }
        
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDBAwakePatch
        {
            private static void Postfix(ObjectDB __instance) => Apply(__instance);
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class ObjectDBCopyOtherDBPatch
        {
            private static void Postfix(ObjectDB __instance) => Apply(__instance);
        }

        /// <summary>
        /// Running this more than once keeps a single list entry per op and rewrites the hash
        /// entry, so Awake followed by CopyOtherDB does not create duplicates.
        /// </summary>
        private static void Apply(ObjectDB db)
        {
            if (db == null) return;

            foreach (var prefab in TerrainOpPrefabs)
            {
                if (prefab == null) continue;

                var op = prefab.GetComponent<TerrainOp>();
                if (op == null) continue;

                if (!db.m_terrainOps.Contains(op))
                {
                    db.m_terrainOps.Add(op);
                }

                // The key is the stable hash of the prefab's name, for example "digg_pickaxe_DO".
                // Assigning by index replaces any op already stored under the same hash.
                int hash = prefab.name.GetStableHashCode();
                db.m_terrainOpsByHash[hash] = op;
            }
        }

        private static class DevLog { public const bool Enabled = false; }

        private static readonly List<GameObject> TerrainOpPrefabs = new List<GameObject>();
    }
}
