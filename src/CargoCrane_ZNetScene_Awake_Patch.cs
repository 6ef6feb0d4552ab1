/*
 * Hands the scene to CargoCraneSystem.ApplyToPrefab after the first ZNetScene Awake only; the
 * static flag skips every later Awake.
 */
#nullable enable
using HarmonyLib;

namespace Artisan_Mastery;

[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class CargoCrane_ZNetScene_Awake_Patch
{
    private static bool _applied;

    private static void Postfix(ZNetScene __instance)
    {
        if (_applied)
        {
            return;
        }

        _applied = true;

        CargoCraneSystem.ApplyToPrefab(__instance);
    }
}
