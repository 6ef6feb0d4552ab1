using UnityEngine;

namespace Artisan_Mastery
{
    // =============================================================
    // DevLog shim — no-ops that silence DevLog.Log/Warn/Error calls
    // scattered across the cannon scripts. Toggle `Enabled` to make
    // these print again during development.
    // =============================================================
    internal static class DevLog
    {
        /// <summary>
        /// Because this is a const false, every call returns immediately and nothing is logged.
        /// </summary>
        public const bool Enabled = false;
        public static void Log(string msg) { if (!Enabled) return; UnityEngine.Debug.Log("[CannonMod] " + msg); }
        public static void Warn(string msg) { if (!Enabled) return; UnityEngine.Debug.LogWarning("[CannonMod] " + msg); }
        public static void Error(string msg) { if (!Enabled) return; UnityEngine.Debug.LogError("[CannonMod] " + msg); }
    }
}
