using UnityEngine;

namespace Tests
{
    public static partial class Art
    {
        /// <summary>The miner pickaxe is a pickaxe, and the granted conditional effect has its text.</summary>
        public static void AddStatusEffects(AssetBundle bundle)
        {
            bundle.LoadAsset<GameObject>("PickaxeDualMinerBronze_DO").GetComponent<ItemDrop>().m_itemData.m_shared.m_skillType = Skills.SkillType.Pickaxes;
            bundle.LoadAsset<StatusEffect>("SE_Condition_MinerArmor_Pickaxe_DO").m_tooltip = "$se_miner_pickaxe_DO";
        }
    }
}
