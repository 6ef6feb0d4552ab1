using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

namespace Artisan_Mastery
{
    // ---------- FIX: AUDIO MIXER ROUTING ----------
    // AudioSources on the managed prefabs point at mixer groups that are not part of the runtime
    // master mixer, so their sound does not reach the player as intended.
    //
    // Fix sequence (each source, on ZNetScene.Awake):
    //   1. Scale the volume by GlobalVolumeMultiplier, exactly once per source (per-source flag so a
    //      source is never boosted twice).
    //   2. Repoint the source to the runtime AudioMan master mixer's group with the same name.
    //      Fallback: if the named group isn't found in the runtime mixer, leave the source alone.
    public static class AudioMixerRoutingFix
    {
        // Global handle for the fix as a whole. Keep at 1 unless you need to pull the entire thing.
        private const float GlobalVolumeMultiplier = 1f;

        // Prefab roots whose child AudioSources need patching.
        // Anything not in this list is left untouched - other mods' assets are skipped.
        private static readonly string[] ManagedPrefabs =
        {
            "ShipGalleon_DO", "CartCargo_DO", "PieceThroneToilet_DO",

            // Cosmetic SFX
            "sfx_arrow_hit_AM_DO", "sfx_axe_hit_AM_DO", "sfx_axe_swing_AM_DO",
            "sfx_bomb_throw_AM_DO", "sfx_build_hammer_default_AM_DO", "sfx_build_hammer_metal_AM_DO",
            "sfx_build_hammer_stone_AM_DO", "sfx_build_hammer_wood_AM_DO",
            "sfx_cannonball_basic_reload_DO", "sfx_cart_hit", "sfx_cart_hit_AM_DO",
            "sfx_chest_close_AM_DO", "sfx_chest_galleon_close_DO", "sfx_chest_galleon_open_DO",
            "sfx_chest_open_AM_DO", "sfx_darkwood_door_close", "sfx_darkwood_door_close_AM_DO",
            "sfx_darkwood_door_open", "sfx_darkwood_door_open_AM_DO",
            "sfx_gui_craftitem_forge_AM_DO", "sfx_gui_craftitem_forge_end_AM_DO",
            "sfx_gui_repairitem_forge_AM_DO", "sfx_knife_swing_AM_DO",
            "sfx_metal_blocked_AM_DO", "sfx_metal_blocked_overlay_AM_DO", "sfx_miner_set_DO",
            "sfx_parrot_speak_DO", "sfx_pickable_pick", "sfx_pickable_pick_AM_DO",
            "sfx_piece_crane_operate_DO", "sfx_plague_bomb_throw_DO", "sfx_plague_glass_break_DO",
            "sfx_plague_set_DO", "sfx_rock_destroyed_AM_DO", "sfx_rock_hit_AM_DO",
            "sfx_sailor_set_DO", "sfx_ship_destroyed_AM_DO", "sfx_ship_galleon_anvil_repair_DO",
            "sfx_ship_galleon_bell_DO", "sfx_ship_galleon_color_change_DO",
            "sfx_ship_galleon_mark_off_DO", "sfx_ship_galleon_mark_on_DO", "sfx_ship_galleon_remove_DO",
            "sfx_ship_galleon_spyglass_DO", "sfx_ship_waterimpact_AM_DO",
            "sfx_ship_winch_close_DO", "sfx_ship_winch_open_DO", "sfx_spear_throw_AM_DO",
            "sfx_tree_hit_AM_DO", "sfx_wood_blocked_AM_DO", "sfx_wood_destroyed_AM_DO",

            // VFX + AOE SFX + projectile
            "fx_block_camshake_AM_DO", "fx_boarding_deploy_DO", "fx_boarding_retrieve_DO",
            "fx_boarding_sign_start_DO", "fx_cannonball_basic_hit_DO", "fx_cannonball_basic_hit_water_DO",
            "fx_cannonball_basic_shot_DO", "fx_carpet_fly_destruction", "fx_carpet_persian_destruction",
            "fx_crystal_destruction_AM_DO", "fx_float_hitwater", "fx_hit_camshake_AM_DO",
            "fx_hit_camshake_knife_AM_DO", "fx_ship_galleon_kit_repair_DO",
            "fx_ship_galleon_upgrade_DO", "fx_ship_hit_DO", "fx_swing_camshake_AM_DO",
            "aoe_cannonball_bomb_DO", "aoe_miner_dynamite_DO", "aoe_plague_bomb_heal_DO",
            "aoe_plague_bomb_poison_DO", "aoe_ship_galleon_barrel_DO",
            "vfx_watersplash_longship_DO", "projectile_miner_dynamite_DO"
        };

        // Per-source state so we never boost a source twice.
        private static readonly HashSet<int> VolumeProcessedSources = new HashSet<int>();
        /// <summary>
        /// Cache of runtime mixer groups by exact name, holding only successful lookups. It is
        /// cleared at the start of every Apply, so a mixer swapped between scene loads is never
        /// served stale groups.
        /// </summary>
        private static readonly Dictionary<string, AudioMixerGroup> RuntimeGroupCache = new Dictionary<string, AudioMixerGroup>();

        private static void Apply(ZNetScene scene)
        {
            if (scene == null) return;
            if (AudioMan.instance == null || AudioMan.instance.m_masterMixer == null)
            {
                Debug.LogWarning("[AM:AudioMixerRoutingFix] AudioMan or runtime Master Mixer is not available.");
                return;
            }

            AudioMixer runtimeMixer = AudioMan.instance.m_masterMixer;
            // Clearing the cache here ties every cached group to the runtime mixer captured just
            // above.
            RuntimeGroupCache.Clear();

            int prefabs = 0, missingPrefabs = 0, processed = 0, repointed = 0, correctAlready = 0, missingGroups = 0, sourcesVolumeChanged = 0;
            // A prefab name the scene does not know is counted as missing and skipped, so an entry
            // for an absent prefab does no harm.
            foreach (string name in ManagedPrefabs)
            {
                GameObject root = scene.GetPrefab(name);
                if (root == null) { missingPrefabs++; continue; }
                prefabs++;

                // Passing true also collects sources on inactive children, which would otherwise
                // stay on the bundled mixer.
                foreach (AudioSource src in root.GetComponentsInChildren<AudioSource>(true))
                {
                    if (src == null) continue;
                    processed++;
                    int id = src.GetInstanceID();
                    // HashSet.Add returns false for an instance ID already seen, so a prefab
                    // processed again on a later ZNetScene.Awake keeps its volume instead of
                    // compounding it. With a multiplier of 2, two passes would otherwise give 4x.
                    if (VolumeProcessedSources.Add(id))
                    {
                        // When a ZSFX component is present its min/max range is scaled rather than
                        // src.volume, since that range is what feeds the source's volume.
                        ZSFX zsfx = src.GetComponent<ZSFX>();
                        if (zsfx != null)
                        {
                            float oldMin = zsfx.m_minVol;
                            float oldMax = zsfx.m_maxVol;
                            zsfx.m_minVol *= GlobalVolumeMultiplier;
                            zsfx.m_maxVol *= GlobalVolumeMultiplier;
                            sourcesVolumeChanged++;
                        }
                        else
                        {
                            float old = src.volume;
                            src.volume *= GlobalVolumeMultiplier;
                            sourcesVolumeChanged++;
                        }
                    }

                    AudioMixerGroup current = src.outputAudioMixerGroup;
                    // A source with no mixer group is neither counted nor rerouted; it keeps
                    // playing through Unity's default output.
                    if (current == null) continue;
                    // The source already uses the runtime mixer, so there is nothing to repoint.
                    if (current.audioMixer == runtimeMixer) { correctAlready++; continue; }

                    // Only the group name links the bundled group to its runtime counterpart, so a
                    // renamed group on either side stops matching and the source is left as it
                    // was.
                    string name2 = current.name;
                    AudioMixerGroup runtimeGroup = FindRuntimeGroup(runtimeMixer, name2);
                    if (runtimeGroup == null) { missingGroups++; continue; }

                    src.outputAudioMixerGroup = runtimeGroup;
                    repointed++;
                }
            }
        }

        // Resolve a named group through the runtime master mixer. Only exact-name matches count;
        // if none found, return null and the caller leaves the source as-is.
        private static AudioMixerGroup FindRuntimeGroup(AudioMixer runtimeMixer, string groupName)
        {
            if (string.IsNullOrEmpty(groupName)) return null;
            if (RuntimeGroupCache.TryGetValue(groupName, out AudioMixerGroup cached)) return cached;
            // FindMatchingGroups does path-style matching and can return several groups, so the
            // loop below keeps only the first one whose name is an exact match.
            AudioMixerGroup[] matches = runtimeMixer.FindMatchingGroups(groupName);
            AudioMixerGroup best = null;
            foreach (AudioMixerGroup g in matches)
            {
                if (g == null) continue;
                if (g.name == groupName) { best = g; break; }
            }
            // Misses are not cached, so a missing name is searched again each time it comes up
            // during a pass.
            if (best != null) RuntimeGroupCache[groupName] = best;
            return best;
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake_Patch
        {
            /// <summary>
            /// Runs after ZNetScene.Awake, when GetPrefab can resolve the registered prefabs.
            /// </summary>
            private static void Postfix(ZNetScene __instance)
            {
                Apply(__instance);
            }
        }

        // Verbose logging toggles. Currently disabled.
        private static class DevLog
        {
            public const bool Enabled = false;
            public const bool Details = false;
        }
    }
}
