/*
 * Postfix on Ship Awake that acts only on ShipGalleon_DO ships. It adds a
 * ShipRemovePropsController if the ship lacks one and attaches ShipRemovePropsButton to the child
 * at Interactive/UpgradeTable/RemoveProps. It then calls ApplyState.
 */
#nullable enable
using System;
using HarmonyLib;
using UnityEngine;

namespace Artisan_Mastery;

[HarmonyPatch(typeof(Ship), "Awake")]
public static class ShipRemovePropsInjector
{
    private const string ShipPrefabName = "ShipGalleon_DO";
    private const string RemoveButtonPath = "Interactive/UpgradeTable/RemoveProps";

    private static void Postfix(Ship __instance)
    {
        if (__instance == null)
        {
            return;
        }

        if (!string.Equals(Utils.GetPrefabName(__instance.gameObject.name), ShipPrefabName, StringComparison.Ordinal))
        {
            return;
        }

        // Reusing an existing controller keeps a ship that already carries one from getting a
        // second.
        ShipRemovePropsController controller = __instance.GetComponent<ShipRemovePropsController>();
        if (controller == null)
        {
            controller = __instance.gameObject.AddComponent<ShipRemovePropsController>();
            DevLog.Log("[ShipRemoveProps] Controller injected into ShipGalleon_DO");
        }

        Transform button = __instance.transform.Find(RemoveButtonPath);
        // Without the button the controller still applies its state; only the toggle interaction
        // is missing.
        if (button == null)
        {
            DevLog.Warn("[ShipRemoveProps] RemoveProps button not found at Interactive/UpgradeTable/RemoveProps");
            controller.ApplyState();
            return;
        }

        // The controller is added first, so the button's Awake, which runs on AddComponent for an
        // active object and searches its parents, can find it.
        if (button.GetComponent<ShipRemovePropsButton>() == null)
        {
            button.gameObject.AddComponent<ShipRemovePropsButton>();
            DevLog.Log("[ShipRemoveProps] RemoveProps button component injected");
        }

        controller.ApplyState();
    }
}
