using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Artisan_Mastery
{
    /// <summary>
    /// Interactable button that removes all upgrades
    ///
    /// Design logic:
    /// 1) The client checks that the refunded items fit into the inventory and then sends a request RPC.
    /// 2) The ship owner clears all upgrade flags, raises the anchor, resets the sail color and broadcasts a re-apply.
    /// 3) The requester receives an acknowledgement RPC and adds the refunded items to its inventory.
    /// 4) Effect search searches ZNetScene.instance first, and ObjectDB.instance as backup.
    /// </summary>
    public class ShipUpgradeRemoveButton : MonoBehaviour, Hoverable, Interactable
    {
        // ====== Localization keys ======
        private const string RemoveHoverNameKey = "$ship_galleon_remove_hover_name_DO";
        private const string RemoveHoverTextKey = "$ship_galleon_remove_hover_text_DO";

        private const string MsgRemoveNone = "$upgrade_ship_remove_none_DO";
        private const string MsgRemoveNoSpace = "$upgrade_ship_remove_no_space_DO";
        private const string MsgRemoveSuccess = "$upgrade_ship_remove_success_DO";

        // ====== Eyecandy ======
        private const string RemoveVFX = "sfx_ship_galleon_remove_DO";
        /// <summary>
        /// A null name is skipped by PlayPrefabFX, so no sound plays.
        /// </summary>
        private const string RemoveSFX = null;

        private const string MsgRemoveDisabled = "$upgrade_ship_remove_disabled_DO";

        /// <summary>
        /// This is static, so one switch is shared by every button on every ship.
        /// </summary>
        public static bool RemoveFeatureEnabled = true;
        private ShipUpgradeTable table;
        private ZNetView shipNView;

        // RPC names - Do not repeat registration between this button and the Reapply button. Maintain the _DO suffix throughout.
        private const string RpcRequestRemoveUpgrades = "RPC_RequestRemoveUpgrades_DO";
        private const string RpcAckRemoveUpgrades = "RPC_AckRemoveUpgrades_DO";

        /// <summary>
        /// Switches the remove feature on or off at runtime and shows or hides all existing remove buttons.
        /// </summary>
        public static void ApplyConfigRuntime(bool enabled)
        {
            RemoveFeatureEnabled = enabled;

            try
            {
                // FindObjectsOfTypeAll also returns inactive objects, which are needed to show
                // buttons that were hidden.
                ShipUpgradeRemoveButton[] btns = Resources.FindObjectsOfTypeAll<ShipUpgradeRemoveButton>();
                if (btns == null) return;

                for (int i = 0; i < btns.Length; i++)
                {
                    ShipUpgradeRemoveButton b = btns[i];
                    if (b == null) continue;

                    GameObject go = b.gameObject;
                    if (go == null) continue;

                    if (go.activeSelf != enabled) go.SetActive(enabled);
                }

                DevLog.Log("[ShipUpgradeRemoveButton] ApplyConfigRuntime enabled=" + enabled.ToString() + " count=" + btns.Length.ToString());
            }
            catch (Exception ex)
            {
                DevLog.Warn("[ShipUpgradeRemoveButton] ApplyConfigRuntime failed: " + ex);
            }
        }

        // ================================================================
        // Lifetime
        // ================================================================
        private void Awake()
        {
            table = GetComponentInParent<ShipUpgradeTable>();
            // The RPCs are registered on the ship's view, so their names must not clash with other
            // components on that view.
            shipNView = GetComponentInParent<ZNetView>();

            if (shipNView != null)
            {
                // Client -> owner request
                shipNView.Register(RpcRequestRemoveUpgrades, new Action<long>(RPC_RequestRemoveUpgrades));

                // Owner -> client acknowledgement to restore inventory, explicitly specify the parameter type to prevent overload ambiguity
                shipNView.Register<int, string, string>(RpcAckRemoveUpgrades, RPC_AckRemoveUpgrades);
            }
        }

        // ================================================================
        // Anchor: ZDOVars hashes resolved once by reflection and cached
        // ================================================================

        private static bool AnchorVarsReady = false;
        private static int ZDOVar_s_state = 0;
        private static int ZDOVar_s_forward = 0;
        private static int ZDOVar_s_rudder = 0;

        private static void EnsureAnchorVars()
        {
            // The fields are resolved only once. A lookup that failed stays 0 and is not retried.
            if (AnchorVarsReady) return;

            // Resolve the hashes by field name; a missing field leaves 0.
            var f_state = AccessTools.Field(typeof(ZDOVars), "s_state");
            var f_forward = AccessTools.Field(typeof(ZDOVars), "s_forward");
            var f_rudder = AccessTools.Field(typeof(ZDOVars), "s_rudder");

            ZDOVar_s_state = (f_state != null) ? (int)f_state.GetValue(null) : 0;
            ZDOVar_s_forward = (f_forward != null) ? (int)f_forward.GetValue(null) : 0;
            ZDOVar_s_rudder = (f_rudder != null) ? (int)f_rudder.GetValue(null) : 0;

            AnchorVarsReady = true;
        }

        private static void ForceAnchorUpOnShip(ZNetView shipNView)
        {
            if (shipNView == null) return;
            EnsureAnchorVars();

            // A value of 0 means a hash was not resolved, so nothing is written.
            if (ZDOVar_s_state == 0 || ZDOVar_s_forward == 0 || ZDOVar_s_rudder == 0)
            {
                DevLog.Warn("[ShipUpgradeRemoveButton] Anchor ZDOVars hashes not resolved. Skip ForceAnchorUpOnShip.");
                return;
            }

            // Ownership is claimed before the ZDO writes below.
            shipNView.ClaimOwnership();
            ZDO z = shipNView.GetZDO();
            if (z == null) return;

            // Reset the anchor state only when it is set
            if (z.GetInt(ZDOVar_s_state, 0) != 0) z.Set(ZDOVar_s_state, 0);

            // Reset Rudder + Direction to prevent drift and rotation after the anchor is raised
            z.Set(ZDOVar_s_forward, 0);
            // Forward is written as an int and rudder as a float.
            z.Set(ZDOVar_s_rudder, 0f);
        }

        // ================================================================
        // RPC: Owner Authoritative Removal
        // ================================================================
        private void RPC_RequestRemoveUpgrades(long sender)
        {
            if (shipNView == null || table == null) return;

            // Only the owner of the ship executes the removal
            if (!shipNView.IsOwner()) return;

            if (!RemoveFeatureEnabled)
            {
                // ok=0 carries only a message and no refund list.
                shipNView.InvokeRPC(sender, RpcAckRemoveUpgrades, 0, MsgRemoveDisabled, "");
                return;
            }

            // Validate again on the owner, reject the request if there is nothing to remove
            ZDO z = shipNView.GetZDO();
            if (z == null)
            {
                shipNView.InvokeRPC(sender, RpcAckRemoveUpgrades, 0, MsgRemoveNone, "");
                return;
            }

            List<ShipUpgradeTable.UpgradeKeyInfo> all = ShipUpgradeTable.GetUpgradeKeyInfos();
            List<string> refunds = new List<string>();

            foreach (ShipUpgradeTable.UpgradeKeyInfo info in all)
            {
                // One refund item is added for each upgrade flag that is set.
                if (!z.GetBool(info.ZdoKey, false)) continue;
                refunds.Add(info.ItemPrefabName);
            }

            if (refunds.Count == 0)
            {
                shipNView.InvokeRPC(sender, RpcAckRemoveUpgrades, 0, MsgRemoveNone, "");
                return;
            }

            shipNView.ClaimOwnership();
            ForceAnchorUpOnShip(shipNView);

            // Clear every upgrade flag
            foreach (ShipUpgradeTable.UpgradeKeyInfo info in all)
            {
                // Every known key is written false, including keys that were never set.
                z.Set(info.ZdoKey, false);
            }

            // Restore sail color to default
            z.Set("upgrade_sail_color", "White");

            // Broadcast the re-apply so every client refreshes the upgrade state
            shipNView.InvokeRPC(ZNetView.Everybody, "RPC_ReapplyUpgrades_DO");

            // The list is comma-joined, e.g. "ItemA,ItemA,ItemB", and split again on the receiving
            // side.
            string refundCsv = string.Join(",", refunds.ToArray());
            shipNView.InvokeRPC(sender, RpcAckRemoveUpgrades, 1, MsgRemoveSuccess, refundCsv);

            PlayPrefabFX(RemoveVFX);
            PlayPrefabFX(RemoveSFX);

            DevLog.Log("[ShipUpgradeRemoveButton] Removed upgrades by RPC sender=" + sender.ToString() + " refunds=" + refundCsv);
        }

        private void RPC_AckRemoveUpgrades(long sender, int ok, string msgKey, string refundCsv)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;

            // Acknowledgements are only sent by the ship owner
            ZDO z = (shipNView != null) ? shipNView.GetZDO() : null;
            // Acknowledgements from anyone other than the current ZDO owner are ignored.
            if (z == null || z.GetOwner() != sender) return;

            if (ok == 1)
            {
                Inventory inv = p.GetInventory();
                if (inv != null && !string.IsNullOrEmpty(refundCsv))
                {
                    // RemoveEmptyEntries drops gaps such as those in "A,,B".
                    string[] ids = refundCsv.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < ids.Length; i++)
                    {
                        if (!GiveItem(inv, ids[i]))
                        {
                            DevLog.Warn("[ShipUpgradeRemoveButton] Refund add failed (client): " + ids[i]);
                            p.Message(MessageHud.MessageType.Center, MsgRemoveNoSpace);
                            // The flags are already cleared, so a refund that does not fit is
                            // dropped at the player's feet rather than lost.
                            GameObject drop = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(ids[i]) : null;
                            if (drop != null)
                                UnityEngine.Object.Instantiate(drop, p.transform.position + Vector3.up, Quaternion.identity);
                        }
                    }
                }
            }

            // The message is shown for both success and rejection.
            if (!string.IsNullOrEmpty(msgKey))
                p.Message(MessageHud.MessageType.Center, msgKey);
        }

        // ================================================================
        // Hoverable
        // ================================================================
        public float GetHoverOffset() => 0f;

        public string GetHoverName()
        {
            if (!RemoveFeatureEnabled) return "";
            return Localization.instance.Localize(RemoveHoverNameKey);
        }

        public string GetHoverText()
        {
            if (!RemoveFeatureEnabled) return "";
            string useKey = Localization.instance.Localize("$KEY_Use");
            // If Localize returns the key unchanged, there is no binding text, so "E" is shown
            // instead.
            if (useKey != "$KEY_Use")
                return Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + RemoveHoverTextKey);
            return Localization.instance.Localize("[<color=yellow><b>E</b></color>] " + RemoveHoverTextKey);
        }

        // ================================================================
        // Interactable
        // ================================================================
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held press is ignored so that one press sends one request.
            if (hold) return false;

            Player p = user as Player;
            if (p == null) return false;

            if (!RemoveFeatureEnabled)
            {
                p.Message(MessageHud.MessageType.Center, MsgRemoveDisabled);
                // Returning true consumes the interaction even though nothing is removed.
                return true;
            }

            if (table == null || shipNView == null) return false;

            ZDO z = shipNView.GetZDO();
            if (z == null)
            {
                p.Message(MessageHud.MessageType.Center, MsgRemoveNone);
                return true;
            }

            Inventory inv = p.GetInventory();
            if (inv == null) return false;

            List<ShipUpgradeTable.UpgradeKeyInfo> all = ShipUpgradeTable.GetUpgradeKeyInfos();
            List<string> refunds = new List<string>();

            // Collect the items to refund for every active upgrade
            foreach (ShipUpgradeTable.UpgradeKeyInfo info in all)
            {
                if (!z.GetBool(info.ZdoKey, false)) continue;
                refunds.Add(info.ItemPrefabName);
            }

            if (refunds.Count == 0)
            {
                p.Message(MessageHud.MessageType.Center, MsgRemoveNone);
                return true;
            }

            // Check inventory space
            if (!CanFitRefunds(inv, refunds))
            {
                p.Message(MessageHud.MessageType.Center, MsgRemoveNoSpace);
                return true;
            }

            // Send the removal request to the owner
            shipNView.InvokeRPC(RpcRequestRemoveUpgrades);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        // ================================================================
        // Item Helpers
        // ================================================================
        private bool GiveItem(Inventory inv, string prefabName)
        {
            // Look up the item prefab in ObjectDB.
            if (ObjectDB.instance == null) return false;
            GameObject go = ObjectDB.instance.GetItemPrefab(prefabName);
            if (go == null) return false;

            ItemDrop id = go.GetComponent<ItemDrop>();
            if (id == null) return false;

            // The prefab data is cloned so it is not changed. Each refund entry adds exactly one
            // item.
            ItemDrop.ItemData clone = id.m_itemData.Clone();
            clone.m_dropPrefab = go;
            clone.m_stack = 1;

            return inv.AddItem(clone);
        }

        // Follow the real space + stacking logic to avoid non-stackable items getting stuck when refunded.
        private bool CanFitRefunds(Inventory inv, List<string> prefabNames)
        {
            if (inv == null) return false;

            // The number of items needed for the aggregate prefab
            Dictionary<string, int> needed = new Dictionary<string, int>();
            // For example, [A, A, B] becomes A:2 and B:1.
            foreach (string name in prefabNames)
            {
                int n;
                if (!needed.TryGetValue(name, out n)) n = 0;
                needed[name] = n + 1;
            }

            // Record the free stack capacity per prefab in a single pass over the inventory
            Dictionary<string, int> capacity = new Dictionary<string, int>();
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (it == null) continue;
                if (it.m_dropPrefab == null) continue;

                string key = it.m_dropPrefab.name;

                // Only stacks of prefabs that are being refunded are counted.
                if (!needed.ContainsKey(key)) continue;

                int maxStack = (it.m_shared != null) ? it.m_shared.m_maxStackSize : 1;
                if (maxStack <= 0) maxStack = 1;

                // Free room in partial stacks is summed per prefab.
                int free = maxStack - it.m_stack;
                if (free <= 0) continue;

                int cur;
                if (!capacity.TryGetValue(key, out cur)) cur = 0;
                capacity[key] = cur + free;
            }

            int extraSlots = 0;
            int emptySlots = inv.GetEmptySlots();

            // Subtract spare capacity, calculate how much additional slots each prefab needs, and sum them up at the end
            foreach (KeyValuePair<string, int> kvp in needed)
            {
                string name = kvp.Key;
                int remaining = kvp.Value;

                int cap;
                if (capacity.TryGetValue(name, out cap))
                {
                    int d = Math.Min(remaining, cap);
                    remaining -= d;
                }

                if (remaining <= 0) continue;

                int max = GetMaxStackFromPrefab(name);
                if (max <= 0) max = 1;

                // For example, 5 remaining with a stack size of 2 needs 2 full slots plus 1
                // partial slot, so 3 slots.
                int full = remaining / max;
                int part = remaining % max;

                extraSlots += full;
                if (part > 0) extraSlots += 1;
            }

            // Slots are counted per prefab, then the total is compared with the empty slots.
            return extraSlots <= emptySlots;
        }

        // Effect search looks in ZNetScene.instance first, ObjectDB as backup.
        private void PlayPrefabFX(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return;

            GameObject prefab = null;
            if (ZNetScene.instance != null)
                prefab = ZNetScene.instance.GetPrefab(prefabName);

            if (prefab == null)
                prefab = (ObjectDB.instance != null) ? ObjectDB.instance.GetItemPrefab(prefabName) : null;

            if (prefab == null)
            {
                DevLog.Warn("[ShipUpgradeRemoveButton] FX prefab not found: " + prefabName);
                return;
            }

            // The effect spawns at the table, or at the button if there is no table.
            Vector3 pos = (table != null) ? table.transform.position : transform.position;
            UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
        }

        private int GetMaxStackFromPrefab(string prefabName)
        {
            if (ObjectDB.instance == null) return 1;
            GameObject go = ObjectDB.instance.GetItemPrefab(prefabName);
            if (go == null) return 1;

            ItemDrop id = go.GetComponent<ItemDrop>();
            if (id == null || id.m_itemData == null || id.m_itemData.m_shared == null) return 1;
            int max = id.m_itemData.m_shared.m_maxStackSize;
            // A non-positive stack size is treated as 1, which keeps the division and remainder
            // above valid.
            if (max <= 0) max = 1;
            return max;
        }
    }
}
