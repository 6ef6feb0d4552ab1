/*
 * Tests the plug-in's status-effect behaviour on the shared host: conditional effects that armour
 * effects grant and remove, extra attack blocks in item tooltips, and a weapon whose hits reach
 * only friendly targets. Helpers build bare effects, clone items from ObjectDB prefabs, rebuild
 * ObjectDB with extra effects, spawn networked components and perform a swing. Each test changes
 * the local player or the shared ObjectDB and undoes those changes in finally, so later tests in
 * the collection see the original state.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("Host")]
    public class StatusEffectTests
    {
        private readonly HostFixture _host;

        public StatusEffectTests(HostFixture host)
        {
            _host = host;
        }

        /// <summary>
        /// Status effects are looked up by this stable hash of their name.
        /// </summary>
        private static int Hash(string name) => name.GetStableHashCode();

        private static T NewEffect<T>(string name) where T : StatusEffect
        {
            T se = ScriptableObject.CreateInstance<T>();
            se.name = name;
            // For example "SE_TotemSlow_DO" gives "$se_totemslow_do", the text the staff tooltip
            // test expects.
            se.m_name = "$" + name.ToLowerInvariant();
            return se;
        }

        private static ItemDrop.ItemData NewItem(string prefab)
        {
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            // A clone, so equipping or changing it leaves the prefab's item data alone; the drop
            // prefab is set so code can tell the item by its prefab name.
            ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = go;
            return item;
        }

        /// <summary>
        /// Loads the world's object database anew, as entering a world does, with the armour's
        /// effects that the game data would hold.
        /// </summary>
        private static void LoadObjectDBWith(params StatusEffect[] effects)
        {
            ObjectDB old = ObjectDB.instance;
            var go = new GameObject("ObjectDB");
            // Components added to an inactive object run Awake only at SetActive(true), so the new
            // database wakes with its lists already filled.
            go.SetActive(false);
            ObjectDB db = go.AddComponent<ObjectDB>();
            db.m_items.AddRange(old.m_items);
            db.m_StatusEffects.AddRange(old.m_StatusEffects.Concat(effects));
            go.SetActive(true);
            // Only the new database remains after the old one is destroyed.
            Object.Destroy(old.gameObject);
        }

        [Fact]
        public void ConditionalEffectsFollowWeaponShipAndHealthAndDeathReleasesThem()
        {
            LoadObjectDBWith(NewEffect<SE_Stats>("SE_MinerArmor_DO"), NewEffect<StatusEffect>("SE_SailorArmor_DO"), NewEffect<SE_Stats>("SE_PlagueArmor_DO"));
            Player player = Player.m_localPlayer;
            SEMan seman = player.GetSEMan();
            Vector3 home = player.transform.position;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            // Effects the player had before the test, so finally removes only the ones added here.
            StatusEffect[] had = seman.GetStatusEffects().ToArray();
            player.transform.position = new Vector3(-500f, 0f, 500f);
            // A ship piece of the game's, 40 m away.
            var ship = new GameObject("Karve");
            // Kept inactive until all three components are added, so their Awake runs together.
            ship.SetActive(false);
            ship.AddComponent<ZNetView>();
            ship.AddComponent<Piece>();
            ship.AddComponent<Ship>();
            ship.transform.position = player.transform.position + new Vector3(40f, 0f, 0f);
            ship.SetActive(true);
            int miner = Hash("SE_Condition_MinerArmor_Pickaxe_DO"), sailor = Hash("SE_Condition_SailorArmor_Near_Ship_DO"), plague = Hash("SE_Condition_PlagueArmor_HP_Low_DO");
            try
            {
                foreach (string armour in new[] { "SE_MinerArmor_DO", "SE_SailorArmor_DO", "SE_PlagueArmor_DO" })
                    seman.AddStatusEffect(Hash(armour));
                player.EquipItem(NewItem("PickaxeDualMinerBronze_DO"));
                player.SetHealth(30f);
                _host.Host.Step(50);
                // Pickaxe equipped, ship 40 m away and health 30: only the miner condition is
                // granted.
                Assert.True(seman.HaveStatusEffect(miner));
                Assert.False(seman.HaveStatusEffect(sailor));
                Assert.False(seman.HaveStatusEffect(plague));

                player.EquipItem(NewItem("SyringePlagueHeal_DO"));
                // Syringe equipped, ship moved to 20 m and health lowered to 20: miner is dropped,
                // sailor and plague are granted.
                ship.transform.position = player.transform.position + new Vector3(20f, 0f, 0f);
                player.SetHealth(20f);
                _host.Host.Step(50);
                Assert.False(seman.HaveStatusEffect(miner));
                Assert.True(seman.HaveStatusEffect(sailor));
                Assert.True(seman.HaveStatusEffect(plague));

                player.EquipItem(NewItem("PickaxeDualMinerBronze_DO"));
                _host.Host.Step(20);
                Assert.True(seman.HaveStatusEffect(miner));
                // 1000 damage kills the player, and death must release all three conditions.
                player.Damage(new HitData { m_damage = 1000f });
                Assert.True(player.IsDead());
                _host.Host.Step(50);
                Assert.False(seman.HaveStatusEffect(miner) || seman.HaveStatusEffect(sailor) || seman.HaveStatusEffect(plague));

                // The required effects' tooltips tell the condition and the granted effect.
                string minerTip = ObjectDB.instance.GetStatusEffect(Hash("SE_MinerArmor_DO")).GetTooltipString();
                // Tooltips use localization tokens, so the asserts match tokens rather than
                // translated text.
                Assert.Contains("$equipped_DO:", minerTip);
                Assert.Contains("$pickaxe_DO", minerTip);
                Assert.Contains("$se_miner_pickaxe_DO", minerTip);
                Assert.Contains("$ship_DO", ObjectDB.instance.GetStatusEffect(Hash("SE_SailorArmor_DO")).GetTooltipString());
                Assert.Contains("25% $health_DO", ObjectDB.instance.GetStatusEffect(Hash("SE_PlagueArmor_DO")).GetTooltipString());
            }
            finally
            {
                // Removes every effect the test added, including the armour effects and any
                // still-granted conditions.
                foreach (StatusEffect se in seman.GetStatusEffects().Except(had).ToArray()) seman.RemoveStatusEffect(se.NameHash());
                player.SetHealth(player.GetMaxHealth());
                if (weapon != null) player.EquipItem(weapon);
                player.transform.position = home;
                Object.Destroy(ship);
            }
        }

        [Fact]
        public void ExtraTooltipAddsAttackBlocksOnlyToListedItemsWithTheirEffects()
        {
            SE_Stats slow = NewEffect<SE_Stats>("SE_TotemSlow_DO"), buff = NewEffect<SE_Stats>("SE_TotemBuff_DO");
            slow.m_tooltip = "$se_totem_slow_tooltip_DO";
            buff.m_healthRegenMultiplier = 1.5f;
            // Added straight to the shared ObjectDB and removed in finally.
            ObjectDB.instance.m_StatusEffects.AddRange(new StatusEffect[] { slow, buff });
            var staff = new GameObject("StaffTotemcallerTotemDO");
            // Listed too, but its effect is not in ObjectDB.
            var boomerang = new GameObject("StaffTotemcallerBoomerangDO");
            try
            {
                string Tooltip(GameObject go)
                {
                    // A fresh ItemDrop on the named object, so the tooltip code sees an item whose
                    // prefab name is one of the listed names.
                    ItemDrop.ItemData item = go.AddComponent<ItemDrop>().m_itemData;
                    item.m_dropPrefab = go;
                    item.m_shared.m_description = "$item_staff_DO";
                    return ItemDrop.ItemData.GetTooltip(item, 2, false, 0f);
                }

                string tip = Tooltip(staff);
                // The tooltip starts with the description, then the main attack block: coloured
                // header, effect name, effect tooltip.
                Assert.StartsWith("$item_staff_DO\n\n<color=#FFC654>$main_attack_DO</color>\n<color=orange>$se_totemslow_do</color>\n$se_totem_slow_tooltip_DO", tip);
                // It ends with the secondary attack block, where a regen multiplier of 1.5 shows
                // as +50%.
                Assert.EndsWith("\n\n<color=#FFC654>$secondary_attack_DO</color>\n<color=orange>$se_totembuff_do</color>\n\n$se_healthregen: +50%", tip);
                // Building the tooltip at quality 2 sets the buff's level to 2.
                Assert.Equal(2, buff.m_level);
                // The boomerang is listed, but its effect is absent from ObjectDB, so only the
                // description is left.
                Assert.Equal("$item_staff_DO", Tooltip(boomerang));
                // The syringe's tooltip at quality 1 is expected to be empty.
                Assert.Equal("", ItemDrop.ItemData.GetTooltip(NewItem("SyringePlagueHeal_DO"), 1, false, 0f));
            }
            finally
            {
                ObjectDB.instance.m_StatusEffects.Remove(slow);
                ObjectDB.instance.m_StatusEffects.Remove(buff);
                Object.Destroy(staff);
                Object.Destroy(boomerang);
            }
        }

        private static T Spawn<T>(Vector3 position) where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            go.transform.position = position;
            go.AddComponent<ZNetView>();
            return go.AddComponent<T>();
        }

        /// <summary>The local player swings the weapon: the attack button starts it, the animation's trigger lands it.</summary>
        private void Swing(Player player, ItemDrop.ItemData weapon)
        {
            player.EquipItem(weapon);
            // The pressed button starts the attack on the next step; invoking OnAttackTrigger by
            // reflection lands the hit without waiting for an animation.
            ZInput.PressedButtons.Add("Attack");
            _host.Host.Step();
            AccessTools.Method(typeof(Humanoid), "OnAttackTrigger").Invoke(player, null);
        }

        [Fact]
        public void SyringeHitsFriendsOnlyAndOtherWeaponsKeepTheFilter()
        {
            Player player = Player.m_localPlayer;
            Vector3 home = player.transform.position;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            player.transform.position = new Vector3(500f, 0f, -500f);
            Vector3 front = player.transform.position + player.transform.forward;
            // Friend to the left, tame to the right, enemy ahead and a rock with a collider and
            // 100 health in the middle, all close in front of the player.
            Player friend = Spawn<Player>(front + Vector3.left * 0.5f);
            Character tame = Spawn<Character>(front + Vector3.right * 0.5f);
            tame.SetTamed(true);
            Character enemy = Spawn<Character>(front + Vector3.forward * 0.5f);
            Destructible rock = Spawn<Destructible>(front);
            rock.gameObject.AddComponent<BoxCollider>();
            rock.m_health = 100f;
            try
            {
                Swing(player, NewItem("SyringePlagueHeal_DO"));
                // The syringe takes 10 from the friend and the tame and leaves the enemy and the
                // rock at 100.
                Assert.Equal(new[] { 90f, 90f, 100f, 100f }, new[] { friend.GetHealth(), tame.GetHealth(), enemy.GetHealth(), rock.m_health });

                Swing(player, NewItem("PickaxeDualMinerBronze_DO"));
                // The pickaxe hits all four: the enemy and the rock drop from 100 to 90, and the
                // friend and the tame, already at 90, are unchanged.
                Assert.Equal(new[] { 90f, 90f, 90f, 90f }, new[] { friend.GetHealth(), tame.GetHealth(), enemy.GetHealth(), rock.m_health });
            }
            finally
            {
                if (weapon != null) player.EquipItem(weapon);
                player.transform.position = home;
                foreach (Component c in new Component[] { friend, tame, enemy, rock }) Object.Destroy(c.gameObject);
            }
        }
    }
}
