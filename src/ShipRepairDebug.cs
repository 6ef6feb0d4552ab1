/*
 * Gives the galleon prefab an emergency repair point and a slow passive regeneration of health. A
 * Harmony postfix on ZNetScene.Awake finds the prefab, adds a configured ShipRepairRoot to it, and
 * puts a ShipRepairInteract on the Upgrades/Repair child and on every collider beneath it, each
 * linked back to that root. A player's press checks cooldown and health, takes the first matching
 * repair kit from the inventory, and sends that kit's profile index by RPC to the ship's ZDO
 * owner. The owner re-checks the threshold, writes the new health into the ship's ZDO and
 * broadcasts it to all peers. Its Update loop also adds passive health while the repair upgrade is
 * installed.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Artisan_Mastery
{
    internal static class ShipRepairDebug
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
    /// Runs after every ZNetScene.Awake. It edits the registered prefab rather than spawned ships,
    /// so each ship instantiated afterwards carries the added components and their field values.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class ShipRepairPatch
    {
        private const string ShipPrefabName = "ShipGalleon_DO";
        private const string RepairChildPath = "Upgrades/Repair";

        /// <summary>
        /// Set only after a successful patch. A missing prefab or child is tried again on the next
        /// ZNetScene.Awake, but a success is not repeated for the rest of the process.
        /// </summary>
        private static bool _applied;

        private static void Postfix(ZNetScene __instance)
        {
            if (_applied) return;

            // Any exception is logged and swallowed so it cannot interrupt ZNetScene.Awake, and
            // _applied stays false in that case.
            try
            {
                GameObject shipPrefab = FindPrefab(__instance, ShipPrefabName);

                if (!shipPrefab)
                {
                    ShipRepairDebug.Log("[ShipRepair] ShipGalleon_DO prefab not found");
                    return;
                }

                Transform repairRoot = shipPrefab.transform.Find(RepairChildPath);

                if (!repairRoot)
                {
                    ShipRepairDebug.Log("[ShipRepair] Upgrades/Repair not found under ShipGalleon_DO prefab");
                    return;
                }

                // Reuses an existing ShipRepairRoot so the prefab never ends up with a second
                // copy.
                ShipRepairRoot root = shipPrefab.GetComponent<ShipRepairRoot>();

                if (!root)
                {
                    root = shipPrefab.AddComponent<ShipRepairRoot>();
                }

                // Overwrites the root's keys and timing values, so the numbers in ConfigureRoot,
                // not the ShipRepairRoot field defaults, are what spawned ships use.
                ConfigureRoot(root);

                // The count covers only newly added components; existing ones are relinked to the
                // root without being counted.
                int attached = AttachInteractComponents(repairRoot, root);

                _applied = true;
                ShipRepairDebug.Log("[ShipRepair] Attached ShipRepairInteract components: " + attached);
            }
            catch (Exception ex)
            {
                ShipRepairDebug.Log("[ShipRepair] Patch error: " + ex);
            }
        }

        /// <summary>
        /// These values replace the ShipRepairRoot field defaults. The passive regen here is 1
        /// health every 2 seconds (30 per minute), instead of 4 every 10 seconds.
        /// </summary>
        private static void ConfigureRoot(ShipRepairRoot root)
        {
            root.ParentPrefabName = ShipPrefabName;

            root.RepairChildPath = RepairChildPath;

            root.RepairUpgradeZdoKey = "upgrade_repair";

            root.HoverNameKey = "$ship_galleon_repair_hover_name_DO";
            root.HoverTextKey = "$ship_galleon_repair_hover_text_DO";
            root.HealthTextKey = "$ship_galleon_repair_health_DO";

            root.NotNeededMessageKey = "$ship_galleon_repair_not_needed_DO";
            root.MissingKitMessageKey = "$ship_galleon_repair_missing_kit_DO";
            root.RepairedMessageKey = "$ship_galleon_repair_repaired_DO";

            // EmergencyRepairThreshold 0.5 means kits work only below half health. For example,
            // 1400 of 3000 (about 0.47) qualifies, but exactly 1500 of 3000 (0.5) does not.
            root.CooldownSeconds = 1.2f;
            root.EmergencyRepairThreshold = 0.5f;

            root.PassiveRegenInterval = 2f;
            root.PassiveRegenAmount = 1f;
            // With a reserve of 1000, passive regen on a 3000-health ship stops at 2000. On a ship
            // with 1000 or less max health the cap is clamped to 1.
            root.PassiveRegenMissingHealthReserve = 1000f;

            root.RepairFxPrefabName = "fx_ship_galleon_kit_repair_DO";

            // Adds the three default kits only when the list is empty, so profiles already set on
            // the prefab are kept.
            root.EnsureDefaultRepairKitProfiles();
        }

        private static int AttachInteractComponents(Transform repairRoot, ShipRepairRoot root)
        {
            int attached = 0;

            // Root carving interactor.
            ShipRepairInteract rootInteract =
                repairRoot.gameObject.GetComponent<ShipRepairInteract>();

            if (!rootInteract)
            {
                rootInteract = repairRoot.gameObject.AddComponent<ShipRepairInteract>();
                attached++;
            }

            // Root is assigned even on an existing component, so every interactor points at this
            // prefab's root. When a ship is instantiated, Unity remaps such references to the
            // clone's own root.
            rootInteract.Root = root;

            // Child colliders, e.g. door/trapdoor/deck collider if present.
            Collider[] colliders =
                repairRoot.GetComponentsInChildren<Collider>(true);

            foreach (Collider col in colliders)
            {
                if (!col) continue;

                ShipRepairInteract interact =
                    col.gameObject.GetComponent<ShipRepairInteract>();

                if (!interact)
                {
                    interact = col.gameObject.AddComponent<ShipRepairInteract>();
                    attached++;
                }

                interact.Root = root;
            }

            return attached;
        }

        /// <summary>
        /// Linear search of the registered prefabs by exact name. It returns null for a missing
        /// scene, list or name, and the first match if names repeat.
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
    /// Serializable so Unity stores the profile list set on the prefab with each instantiated copy.
    /// </summary>
    [Serializable]
    public class RepairKitProfile
    {
        public string KitPrefabName;
        public float RepairAmount;

        public RepairKitProfile(string kitPrefabName, float repairAmount)
        {
            KitPrefabName = kitPrefabName;
            RepairAmount = repairAmount;
        }
    }

    /// <summary>
    /// Lives on the ship root and owns the repair rules. It reads health from the ship's ZDO,
    /// receives repair requests over RPC and runs passive regen, but only the ZDO owner ever writes
    /// health.
    /// </summary>
    public class ShipRepairRoot : MonoBehaviour
    {
        public string ParentPrefabName = "ShipGalleon_DO";

        public string RepairChildPath = "Upgrades/Repair";

        public string RepairUpgradeZdoKey = "upgrade_repair";

        public string HoverNameKey = "$ship_galleon_repair_hover_name_DO";
        public string HoverTextKey = "$ship_galleon_repair_hover_text_DO";
        public string HealthTextKey = "$ship_galleon_repair_health_DO";

        public string NotNeededMessageKey = "$ship_galleon_repair_not_needed_DO";
        public string MissingKitMessageKey = "$ship_galleon_repair_missing_kit_DO";
        public string RepairedMessageKey = "$ship_galleon_repair_repaired_DO";

        public float CooldownSeconds = 1.2f;
        public float EmergencyRepairThreshold = 0.5f;

        public float PassiveRegenInterval = 10f;
        public float PassiveRegenAmount = 4f;

        public float PassiveRegenMissingHealthReserve = 1000f;

        public string RepairFxPrefabName = "fx_ship_galleon_kit_repair_DO";

        /// <summary>
        /// Order matters: a profile's index is what travels in the repair RPC, and interactors use
        /// the first profile whose kit the player carries.
        /// </summary>
        public List<RepairKitProfile> RepairKitProfiles = new List<RepairKitProfile>();

        /// <summary>
        /// Each non-empty key is localized and appended as its own line under the hover text.
        /// </summary>
        public List<string> ExtraHoverTextKeys = new List<string>();

        private const string RpcRepair = "RPC_ShipRepair_Repair";

        // Same pattern used by Valheim's own ship code.
        private const string RpcHealthChanged = "RPC_HealthChanged";

        private ZNetView _shipNview;
        private WearNTear _wearNTear;

        /// <summary>
        /// Time.time value at which the next passive regen tick may run.
        /// </summary>
        private float _nextPassiveRegenTime;

        /// <summary>
        /// The view must be valid and WearNTear present before the RPC is registered. If either
        /// check fails, Awake returns early and repair requests to this instance go unhandled,
        /// while Update keeps running.
        /// </summary>
        private void Awake()
        {
            EnsureDefaultRepairKitProfiles();

            _shipNview = GetComponent<ZNetView>();
            _wearNTear = GetComponent<WearNTear>();

            if (!_shipNview || !_shipNview.IsValid())
            {
                ShipRepairDebug.Log("[ShipRepair] ShipRepairRoot: ZNetView missing or invalid on ship root");
                return;
            }

            if (!_wearNTear)
            {
                ShipRepairDebug.Log("[ShipRepair] ShipRepairRoot: WearNTear missing on ship root");
                return;
            }

            // Registered on every peer's copy, but RPC_Repair acts only on the peer that owns the
            // ZDO.
            _shipNview.Register<int>(RpcRepair, RPC_Repair);

            // The first passive tick waits a full interval after spawn.
            _nextPassiveRegenTime = Time.time + PassiveRegenInterval;

            ShipRepairDebug.Log("[ShipRepair] ShipRepairRoot ready. RepairKitProfiles=" + RepairKitProfiles.Count);
        }

        private void Update()
        {
            // A zero or negative amount or interval turns passive regen off entirely.
            if (PassiveRegenAmount <= 0f || PassiveRegenInterval <= 0f)
            {
                return;
            }

            if (Time.time < _nextPassiveRegenTime)
            {
                return;
            }

            // The next tick is scheduled before regen is tried and at least 1 second ahead. A tick
            // that bails out early therefore waits a full interval instead of retrying every
            // frame.
            _nextPassiveRegenTime = Time.time + Mathf.Max(1f, PassiveRegenInterval);

            TryPassiveRegen();
        }

        public void EnsureDefaultRepairKitProfiles()
        {
            if (RepairKitProfiles == null)
            {
                RepairKitProfiles = new List<RepairKitProfile>();
            }

            if (RepairKitProfiles.Count > 0)
            {
                return;
            }

            RepairKitProfiles.Add(new RepairKitProfile("ShipRepairKitSmall_DO", 500f));
            RepairKitProfiles.Add(new RepairKitProfile("ShipRepairKitMedium_DO", 1000f));
            RepairKitProfiles.Add(new RepairKitProfile("ShipRepairKitLarge_DO", 2000f));
        }

        /// <summary>
        /// Reads max health from WearNTear and current health from the ZDO, which defaults to max
        /// when nothing is stored yet. On failure it returns false with healthPercent 1, which
        /// reads as full health. Example: m_health 3000 and a stored 1200 give 1200, 3000 and 0.4.
        /// </summary>
        public bool TryGetHealth(out float currentHealth, out float maxHealth, out float healthPercent)
        {
            currentHealth = 0f;
            maxHealth = 0f;
            healthPercent = 1f;

            if (!_shipNview || !_shipNview.IsValid())
            {
                return false;
            }

            // Do not rely only on Awake caching: the component may not have
            // been found yet when Awake ran.
            if (!_wearNTear)
            {
                _wearNTear = GetComponent<WearNTear>();

                if (!_wearNTear)
                {
                    return false;
                }
            }

            ZDO zdo = _shipNview.GetZDO();

            if (zdo == null)
            {
                return false;
            }

            // Max is at least 1, so the division below never divides by zero.
            maxHealth = Mathf.Max(1f, _wearNTear.m_health);
            currentHealth = Mathf.Clamp(zdo.GetFloat(ZDOVars.s_health, maxHealth), 0f, maxHealth);
            healthPercent = Mathf.Clamp01(currentHealth / maxHealth);

            return true;
        }

        /// <summary>
        /// Returns false when health cannot be read, so an unreadable ship never allows a kit to be
        /// spent.
        /// </summary>
        public bool CanUseEmergencyRepair()
        {
            if (!TryGetHealth(out float hp, out float maxHp, out float percent))
            {
                return false;
            }

            return percent < EmergencyRepairThreshold;
        }

        /// <summary>
        /// Sends only the profile index. InvokeRPC without a target goes to the ZDO owner, which
        /// decides whether the repair happens.
        /// </summary>
        public void RequestRepair(int repairKitProfileIndex)
        {
            if (!_shipNview || !_shipNview.IsValid())
            {
                return;
            }

            _shipNview.InvokeRPC(RpcRepair, repairKitProfileIndex);
        }

        /// <summary>
        /// Runs only on the ZDO owner, so exactly one peer advances health per tick; the others see
        /// the broadcast.
        /// </summary>
        private void TryPassiveRegen()
        {
            if (!_shipNview || !_shipNview.IsValid() || !_shipNview.IsOwner())
            {
                return;
            }

            ZDO zdo = _shipNview.GetZDO();

            if (zdo == null)
            {
                return;
            }

            // Regen requires the repair upgrade; IsRepairUpgradeInstalled decides whether it is
            // there.
            if (!IsRepairUpgradeInstalled(zdo))
            {
                return;
            }

            if (!_wearNTear)
            {
                _wearNTear = GetComponent<WearNTear>();

                if (!_wearNTear)
                {
                    return;
                }
            }

            float maxHealth = Mathf.Max(1f, _wearNTear.m_health);

            // Passive regen intentionally stops short of full health.
            // Example: 1000 max health, reserve 500 means passive regen stops at 500.
            float passiveRegenCap = Mathf.Max(1f, maxHealth - Mathf.Max(0f, PassiveRegenMissingHealthReserve));

            float currentHealth = Mathf.Clamp(zdo.GetFloat(ZDOVars.s_health, maxHealth), 0f, maxHealth);

            // A ship at or above the cap, for example after a kit repair, is left alone, so
            // passive regen never lowers health.
            if (currentHealth >= passiveRegenCap)
            {
                return;
            }

            // Example with max 3000, cap 2000 and amount 1: health 1999.5 becomes min(2000.5,
            // 2000) = 2000. The check above then stops further ticks.
            float newHealth = Mathf.Min(currentHealth + Mathf.Max(0f, PassiveRegenAmount), passiveRegenCap);

            // Absolute final safety in case the ship max health changes while the game is running.
            newHealth = Mathf.Min(newHealth, maxHealth);

            if (newHealth <= currentHealth)
            {
                return;
            }

            // The ZDO holds the stored health. The RPC to ZNetView.Everybody passes the new value
            // to every peer's handler for that name, this one included.
            zdo.Set(ZDOVars.s_health, newHealth);
            _shipNview.InvokeRPC(ZNetView.Everybody, RpcHealthChanged, newHealth);

            ShipRepairDebug.Log(
                "[ShipRepair] Passive regen: " +
                currentHealth +
                " -> " +
                newHealth +
                " / " +
                maxHealth +
                " cap=" +
                passiveRegenCap
            );
        }

        /// <summary>
        /// A set ZDO flag wins. Otherwise the repair child counts as installed when it is active in
        /// the hierarchy, and a missing child counts as not installed.
        /// </summary>
        private bool IsRepairUpgradeInstalled(ZDO zdo)
        {
            if (zdo != null && !string.IsNullOrEmpty(RepairUpgradeZdoKey))
            {
                if (zdo.GetBool(RepairUpgradeZdoKey, false))
                {
                    return true;
                }
            }

            // Fallback: useful if RepairChildPath points to a mesh that is toggled by the upgrade.
            Transform candidate = transform.Find(RepairChildPath);
            return candidate && candidate.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Owner-side handler for repair requests. It restores default profiles if needed, resolves
        /// the index, re-reads health, and applies the kit amount capped at max health.
        /// </summary>
        private void RPC_Repair(long sender, int repairKitProfileIndex)
        {
            if (!_shipNview || !_shipNview.IsValid() || !_shipNview.IsOwner())
            {
                return;
            }

            EnsureDefaultRepairKitProfiles();

            // An out-of-range index, such as one from a peer with a different profile list, yields
            // null and the request is dropped.
            RepairKitProfile profile = GetRepairKitProfile(repairKitProfileIndex);

            if (profile == null)
            {
                ShipRepairDebug.Log("[ShipRepair] Server: repair kit profile missing. index=" + repairKitProfileIndex);
                return;
            }

            if (!_wearNTear)
            {
                _wearNTear = GetComponent<WearNTear>();
            }

            if (!_wearNTear)
            {
                ShipRepairDebug.Log("[ShipRepair] Server: WearNTear missing");
                return;
            }

            ZDO zdo = _shipNview.GetZDO();

            if (zdo == null)
            {
                ShipRepairDebug.Log("[ShipRepair] Server: ZDO missing");
                return;
            }

            float maxHealth = Mathf.Max(1f, _wearNTear.m_health);
            float currentHealth = Mathf.Clamp(zdo.GetFloat(ZDOVars.s_health, maxHealth), 0f, maxHealth);
            float percent = Mathf.Clamp01(currentHealth / maxHealth);

            // Server-side emergency guard.
            // Even if a client tries to spend a kit above the threshold, reject it here.
            if (percent >= EmergencyRepairThreshold)
            {
                ShipRepairDebug.Log(
                    "[ShipRepair] Server: repair rejected, ship health is above threshold. hp=" +
                    currentHealth +
                    "/" +
                    maxHealth
                );

                return;
            }

            // A negative kit amount is treated as zero and rejected below.
            float repairAmount = Mathf.Max(0f, profile.RepairAmount);

            if (repairAmount <= 0f)
            {
                ShipRepairDebug.Log("[ShipRepair] Server: invalid repair amount for " + profile.KitPrefabName);
                return;
            }

            // Example: with max 3000 and current 1000, the medium kit (1000) gives 2000, and the
            // large kit (2000) gives min(3000, 3000) = 3000.
            float newHealth = Mathf.Min(currentHealth + repairAmount, maxHealth);

            // At max health nothing changes, so there is no broadcast and no effect.
            if (newHealth <= currentHealth)
            {
                return;
            }

            zdo.Set(ZDOVars.s_health, newHealth);
            _shipNview.InvokeRPC(ZNetView.Everybody, RpcHealthChanged, newHealth);

            // The effect spawns only after a real health change, and only from the owner.
            SpawnRepairFx();

            ShipRepairDebug.Log(
                "[ShipRepair] Server: repaired ship. kit=" +
                profile.KitPrefabName +
                " amount=" +
                repairAmount +
                " hp=" +
                currentHealth +
                " -> " +
                newHealth
            );
        }

        /// <summary>
        /// Returns null for a null list or any index outside 0 to Count-1, including the -1 that
        /// means no kit was found.
        /// </summary>
        private RepairKitProfile GetRepairKitProfile(int index)
        {
            if (RepairKitProfiles == null || index < 0 || index >= RepairKitProfiles.Count)
            {
                return null;
            }

            return RepairKitProfiles[index];
        }

        /// <summary>
        /// Spawns the effect through ZNetScene at the repair child's position and rotation, or at
        /// the ship root if that child is missing. An unknown prefab is logged and skipped.
        /// </summary>
        private void SpawnRepairFx()
        {
            if (string.IsNullOrEmpty(RepairFxPrefabName) || ZNetScene.instance == null)
            {
                return;
            }

            GameObject fx = ZNetScene.instance.GetPrefab(RepairFxPrefabName);

            if (!fx)
            {
                ShipRepairDebug.Log("[ShipRepair] Repair FX prefab not found: " + RepairFxPrefabName);
                return;
            }

            Transform repairCarving = transform.Find(RepairChildPath);
            Vector3 pos = repairCarving ? repairCarving.position : transform.position;
            Quaternion rot = repairCarving ? repairCarving.rotation : transform.rotation;

            ZNetScene.instance.SpawnObject(pos, rot, fx);
        }
    }

    /// <summary>
    /// Hover and interact handler placed on the repair child and its colliders. It holds no ship
    /// state and leaves all health logic to Root.
    /// </summary>
    public class ShipRepairInteract : MonoBehaviour, Hoverable, Interactable
    {
        public ShipRepairRoot Root;

        /// <summary>
        /// Kept per component, so the root interactor and each collider interactor have separate
        /// cooldowns.
        /// </summary>
        private float _nextUseTime;

        public string GetHoverName()
        {
            if (Root == null)
            {
                return string.Empty;
            }

            return Localization.instance.Localize(Root.HoverNameKey);
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            if (Root == null)
            {
                return string.Empty;
            }

            // The use-key placeholder and HoverTextKey are joined first and then localized
            // together in one call.
            string text = Localization.instance.Localize(
                "[<color=yellow><b>" +
                GetUseKeyText() +
                "</b></color>] " +
                Root.HoverTextKey
            );

            // The health line appears only when the root can read health. Both values are rounded
            // up, so 1499.2 shows as 1500.
            if (Root.TryGetHealth(out float hp, out float maxHp, out float percent))
            {
                text += "\n" + Localization.instance.Localize(Root.HealthTextKey) +
                        ": " +
                        Mathf.CeilToInt(hp) +
                        " / " +
                        Mathf.CeilToInt(maxHp);
            }

            text += BuildExtraHoverLines();

            return text;
        }

        /// <summary>
        /// Held presses return false. Every other path returns true, including the early exits, so
        /// the press counts as handled.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold)
            {
                return false;
            }

            if (Root == null || user == null)
            {
                return true;
            }

            Root.EnsureDefaultRepairKitProfiles();

            if (Time.time < _nextUseTime)
            {
                return true;
            }

            // The cooldown starts before the health and kit checks, so the not-needed and
            // missing-kit messages are rate limited too, at least 0.05 seconds apart.
            _nextUseTime = Time.time + Mathf.Max(0.05f, Root.CooldownSeconds);

            if (!Root.CanUseEmergencyRepair())
            {
                user.Message(
                    MessageHud.MessageType.Center,
                    Root.NotNeededMessageKey,
                    0,
                    null
                );

                return true;
            }

            Inventory inventory = user.GetInventory();

            if (inventory == null)
            {
                return true;
            }

            // Profiles are scanned in list order, so with the defaults a small kit is spent before
            // a medium or large one whenever several are carried.
            ItemDrop.ItemData kit = TryFindFirstMatchingRepairKit(
                inventory,
                Root.RepairKitProfiles,
                out int repairKitProfileIndex
            );

            if (kit == null)
            {
                user.Message(
                    MessageHud.MessageType.Center,
                    Root.MissingKitMessageKey,
                    0,
                    null
                );

                ShipRepairDebug.Log("[ShipRepair] Missing repair kit");

                return true;
            }

            // Removing the kit and showing the message happen on this client; the owner makes the
            // health change from the profile index.
            inventory.RemoveItem(kit, 1);

            user.Message(
                MessageHud.MessageType.Center,
                Root.RepairedMessageKey,
                0,
                null
            );

            Root.RequestRepair(repairKitProfileIndex);

            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        /// <summary>
        /// Returns the placeholder itself, not its translation, because the caller localizes the
        /// whole hover string. Only when $KEY_Use has no translation, so Localize returns it
        /// unchanged, does it fall back to a literal E.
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

        private string BuildExtraHoverLines()
        {
            if (Root == null || Root.ExtraHoverTextKeys == null || Root.ExtraHoverTextKeys.Count == 0)
            {
                return string.Empty;
            }

            string result = string.Empty;

            for (int i = 0; i < Root.ExtraHoverTextKeys.Count; i++)
            {
                string key = Root.ExtraHoverTextKeys[i];

                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                result += "\n" + Localization.instance.Localize(key);
            }

            return result;
        }

        /// <summary>
        /// Returns the first inventory item that matches any profile, with profileIndex set to that
        /// profile's position. It returns null and -1 when nothing matches, and skips null or
        /// unnamed profiles.
        /// </summary>
        private static ItemDrop.ItemData TryFindFirstMatchingRepairKit(
            Inventory inventory,
            List<RepairKitProfile> profiles,
            out int profileIndex
        )
        {
            profileIndex = -1;

            if (inventory == null || profiles == null || profiles.Count == 0)
            {
                return null;
            }

            for (int i = 0; i < profiles.Count; i++)
            {
                RepairKitProfile profile = profiles[i];

                if (profile == null || string.IsNullOrEmpty(profile.KitPrefabName))
                {
                    continue;
                }

                ItemDrop.ItemData kit = FindItemByPrefabName(inventory, profile.KitPrefabName);

                if (kit != null)
                {
                    profileIndex = i;
                    return kit;
                }
            }

            return null;
        }

        /// <summary>
        /// Matches on the drop prefab's raw name first, then on the name from Utils.GetPrefabName,
        /// so either form can equal prefabName. Items without a drop prefab are skipped.
        /// </summary>
        private static ItemDrop.ItemData FindItemByPrefabName(Inventory inventory, string prefabName)
        {
            if (inventory == null || string.IsNullOrEmpty(prefabName))
            {
                return null;
            }

            List<ItemDrop.ItemData> items = inventory.GetAllItems();

            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];

                if (item == null || item.m_dropPrefab == null)
                {
                    continue;
                }

                if (item.m_dropPrefab.name == prefabName)
                {
                    return item;
                }

                string actualPrefabName = Utils.GetPrefabName(item.m_dropPrefab);

                if (actualPrefabName == prefabName)
                {
                    return item;
                }
            }

            return null;
        }
    }
}
