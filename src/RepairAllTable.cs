/*
 * Turns a game object into a station that, when used, restores every repairable, worn item in the
 * user's inventory to full durability, with a cooldown kept per instance. Interact drives the
 * flow: it rejects hold events, checks the cooldown, calls RepairInventory, shows a center-screen
 * message, then plays a success or fail effect through PlayFxEverybody. Effects go out as network
 * RPCs when a valid ZNetView is found and play locally otherwise. Awake reads the RPC name fields,
 * so they must be set before Awake runs on an instance.
 */
using System;
using UnityEngine;

namespace Artisan_Mastery
{
    public class RepairAllTable : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Seconds between uses. Interact clamps this to at least 0.1, so a value of 0 or below
        /// still gives a 0.1 s gap.
        /// </summary>
        public float CooldownSeconds = 1f;
        /// <summary>
        /// RPC names registered in Awake and invoked by PlayFxEverybody. An empty name turns off
        /// that effect path entirely, both networked and local.
        /// </summary>
        public string RpcSuccessFx;
        public string RpcFailFx;
        /// <summary>
        /// Prefab names looked up in ZNetScene when an effect plays. An empty or unknown name
        /// spawns nothing.
        /// </summary>
        public string SuccessFxPrefabName;
        public string FailFxPrefabName;
        public string HoverName;
        public string HoverText;

        private ZNetView _nview;
        /// <summary>
        /// Time.time after which the next use is accepted. It is held per component and is not
        /// shared over the network.
        /// </summary>
        private float _nextUseTime = 0f;

        private void Awake()
        {
            // The search goes upward from this object, so the table can sit on a child of the
            // networked object.
            _nview = GetComponentInParent<ZNetView>();

            if (_nview != null && _nview.IsValid())
            {
                // Any exception from registering is swallowed. That effect is then left without a
                // handler, and the rest of Awake continues.
                try
                {
                    if (!string.IsNullOrEmpty(RpcSuccessFx))
                        _nview.Register<long>(RpcSuccessFx, RPC_PlaySuccessFx);

                    if (!string.IsNullOrEmpty(RpcFailFx))
                        _nview.Register<long>(RpcFailFx, RPC_PlayFailFx);
                }
                catch (Exception)
                {
                }
            }
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverName()
        {
            return Localization.instance.Localize(HoverName);
        }

        public string GetHoverText()
        {
            // If localizing the key gives something other than the raw key, that text is shown.
            // Otherwise a literal E is used.
            if (Localization.instance.Localize("$KEY_Use") != "$KEY_Use")
                return Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + HoverText);
            else
                return Localization.instance.Localize("[<color=yellow><b>E</b></color>] " + HoverText);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Hold events are refused so that holding the key does not repeat the repair.
            if (hold)
                return false;

            // During the cooldown the use counts as handled but does nothing.
            if (Time.time < _nextUseTime)
                return true;

            // The cooldown starts before the repair, so it applies to both outcomes. Example: at
            // Time.time 10 with CooldownSeconds 1, the next use is accepted from 11.
            _nextUseTime = Time.time + Mathf.Max(0.1f, CooldownSeconds);

            if (RepairInventory(user))
            {
                user.Message(MessageHud.MessageType.Center, "$repair_all_done_DO");
                PlayFxEverybody(RpcSuccessFx);
            }
            else
            {
                user.Message(MessageHud.MessageType.Center, "$repair_all_nothing_DO");
                PlayFxEverybody(RpcFailFx);
            }

            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        /// <summary>
        /// Returns true only if at least one item changed. A null user or a null inventory counts
        /// as nothing repaired.
        /// </summary>
        private bool RepairInventory(Humanoid user)
        {
            if (user == null)
                return false;

            Inventory inventory = user.GetInventory();
            if (inventory == null)
                return false;

            bool repairedAny = false;

            foreach (var item in inventory.GetAllItems())
            {
                if (item == null)
                    continue;

                // Items that do not use durability, are marked not repairable, or are already at
                // or above their maximum are skipped.
                if (!item.m_shared.m_useDurability)
                    continue;

                if (!item.m_shared.m_canBeReparied)
                    continue;

                float max = item.GetMaxDurability();

                if (item.m_durability >= max)
                    continue;

                item.m_durability = max;
                repairedAny = true;
            }

            // Changed is called once after the loop, not once per item, and only when something
            // was repaired.
            if (repairedAny)
                inventory.Changed(false, false);

            return repairedAny;
        }

        private void PlayFxEverybody(string rpcName)
        {
            if (string.IsNullOrEmpty(rpcName))
                return;

            // With a valid view the RPC goes to every peer, this one included, and the registered
            // handler spawns the effect on each. The 0L argument carries no value the handlers
            // read.
            if (_nview != null && _nview.IsValid())
            {
                _nview.InvokeRPC(ZNetView.Everybody, rpcName, 0L);
                return;
            }

            // Without a valid view the effect plays only here. The prefab is chosen by comparing
            // the RPC name with RpcSuccessFx.
            PlayLocalFx(rpcName == RpcSuccessFx ? SuccessFxPrefabName : FailFxPrefabName);
        }

        private void RPC_PlaySuccessFx(long sender, long a)
        {
            PlayLocalFx(SuccessFxPrefabName);
        }

        private void RPC_PlayFailFx(long sender, long a)
        {
            PlayLocalFx(FailFxPrefabName);
        }

        private void PlayLocalFx(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
                return;

            // The effect spawns at this object's position and rotation. A missing scene or a
            // missing prefab is skipped silently.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (!prefab)
                return;

            UnityEngine.Object.Instantiate(prefab, transform.position, transform.rotation);
        }
    }
}
