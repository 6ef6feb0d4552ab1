/*
 * Attaches RepairAllTable components to child objects of network prefabs right after ZNetScene
 * wakes, using a fixed list of bindings. Each binding names a parent prefab, a child path and the
 * settings to copy onto the new component. The Harmony postfix walks the list once per process.
 * ApplyBinding finds the prefab and the child, skips objects that already carry the component, and
 * derives the RPC names from the parent name and path. Because of that, every peer built from the
 * same list registers the same names.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Artisan_Mastery
{
    /// <summary>
    /// Data record for one attachment. Apart from the two lookup keys, its fields map one to one
    /// onto RepairAllTable settings.
    /// </summary>
    internal class RepairAllBinding
    {
        public string ParentPrefabName;
        public string TargetPath;
        public string SuccessFxPrefabName;
        public string FailFxPrefabName;
        public string HoverName;
        public string HoverText;
        public float CooldownSeconds;

        public RepairAllBinding(string parentPrefabName, string targetPath, string successFxPrefabName, string failFxPrefabName, string hoverName, string hoverText, float cooldownSeconds)
        {
            ParentPrefabName = parentPrefabName;
            TargetPath = targetPath;
            SuccessFxPrefabName = successFxPrefabName;
            FailFxPrefabName = failFxPrefabName;
            HoverName = hoverName;
            HoverText = hoverText;
            CooldownSeconds = cooldownSeconds;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class RepairAllTablePatch
    {
        /// <summary>
        /// Set before the bindings run. Any later ZNetScene.Awake in the same process therefore
        /// adds nothing, even if a binding did not find its target.
        /// </summary>
        private static bool _applied;

        /// <summary>
        /// The empty fail effect name means a failed repair still sends its RPC, but PlayLocalFx
        /// finds nothing to spawn.
        /// </summary>
        private static readonly List<RepairAllBinding> Bindings = new List<RepairAllBinding>
        {
            new RepairAllBinding(
                parentPrefabName: "ShipGalleon_DO",
                targetPath: "Upgrades/Anvil/x_FurnitureAnvil",
                successFxPrefabName: "sfx_ship_galleon_anvil_repair_DO",
                failFxPrefabName: "",
                hoverName: "$ship_galleon_repair_all_hover_text_DO",
                hoverText: "$ship_galleon_repair_all_hover_text_DO",
                cooldownSeconds: 1f
            )
        };

        private static void Postfix(ZNetScene __instance)
        {
            if (_applied)
                return;

            _applied = true;

            foreach (var binding in Bindings)
                ApplyBinding(__instance, binding);
        }

        private static void ApplyBinding(ZNetScene scene, RepairAllBinding b)
        {
            var parent = FindPrefab(scene, b.ParentPrefabName);
            if (!parent)
                return;

            // An empty path attaches the component to the parent prefab itself. Transform.Find
            // follows slash-separated child names.
            var target = string.IsNullOrEmpty(b.TargetPath)
                ? parent.transform
                : parent.transform.Find(b.TargetPath);

            if (!target)
                return;

            var targetGo = target.gameObject;

            // Prevents a second component from being added if the same target is reached again.
            if (targetGo.GetComponent<RepairAllTable>() != null)
                return;

            var comp = targetGo.AddComponent<RepairAllTable>();
            comp.SuccessFxPrefabName = b.SuccessFxPrefabName;
            comp.FailFxPrefabName = b.FailFxPrefabName;
            comp.HoverName = b.HoverName;
            comp.HoverText = b.HoverText;
            comp.CooldownSeconds = b.CooldownSeconds;
            // Example: ShipGalleon_DO with Upgrades/Anvil/x_FurnitureAnvil and Success gives
            // RPC_RepairAllTable_ShipGalleon_DO_Upgrades_Anvil_x_FurnitureAnvil_Success.
            comp.RpcSuccessFx = BuildRpcName(b.ParentPrefabName, b.TargetPath, "Success");
            comp.RpcFailFx = BuildRpcName(b.ParentPrefabName, b.TargetPath, "Fail");
        }

        private static string BuildRpcName(string parentPrefabName, string targetPath, string suffix)
        {
            // Slashes, backslashes, spaces, dots, parentheses and brackets all become underscores.
            // Every other character passes through unchanged.
            string safe = (parentPrefabName + "_" + targetPath + "_" + suffix)
                .Replace("/", "_")
                .Replace("\\", "_")
                .Replace(" ", "_")
                .Replace(".", "_")
                .Replace("(", "_")
                .Replace(")", "_")
                .Replace("[", "_")
                .Replace("]", "_");

            return "RPC_RepairAllTable_" + safe;
        }

        private static GameObject FindPrefab(ZNetScene scene, string name)
        {
            if (scene == null || scene.m_prefabs == null)
                return null;

            // Linear scan with an exact, case-sensitive name match. Null or destroyed entries are
            // skipped, and the first match wins.
            foreach (var go in scene.m_prefabs)
            {
                if (go && go.name == name)
                    return go;
            }

            return null;
        }
    }
}
