// Stand-in for the game's items, inventories, recipes, pieces, drops, traders and status effects.
// The game carries no content here: the host or a test creates the items and pieces it needs.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Simplified in-memory versions of item, inventory, recipe, building-piece, drop, trader and
/// status-effect classes. Item data is cloned from prefabs in the ObjectDB singleton, which each
/// ObjectDB sets to itself on Awake; inventory loading and adding by name, drop handling and SEMan
/// look up prefabs or effect templates there by name or stable hash. Inventory keeps a flat list
/// with grid positions, stacks items of equal name and quality, and runs m_onChanged on each
/// change, ignoring both Changed arguments. Several members never read some arguments, such as the
/// status-effect calls' resetTime, stacks and quiet and EffectList.Create's parent, scale and
/// variant.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_canBeReparied = true;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public PieceTable m_buildPieces;
            public StatusEffect m_attackStatusEffect;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public Vector2i m_gridPos;
        public bool m_equipped;
        public SharedData m_shared = new();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            return copy;
        }

        public float GetMaxDurability() => m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;

        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool appending = false)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(item.m_shared.m_description);
            if (item.m_shared.m_useDurability)
                sb.Append("\n$item_durability: ").Append(Mathf.RoundToInt(item.m_durability)).Append('/').Append(Mathf.RoundToInt(item.GetMaxDurability()));
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            if (item.m_shared.m_maxStackSize > 1) sb.Append("\n$item_stack: ").Append(stack);
            return sb.ToString();
        }
    }

    public ItemData m_itemData = new();

    private void Awake()
    {
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(Utils.GetPrefabName(gameObject.name));
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }
}

public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

/// <summary>A grid of items that stacks, counts, moves and saves them.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    private readonly string m_name;
    private readonly Sprite m_bkg;
    private readonly int m_width;
    private readonly int m_height;

    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int NrOfItems() => m_inventory.Count;

    public int NrOfItemsIncludingStacks() => m_inventory.Sum(i => i.m_stack);

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    private Vector2i? FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return new Vector2i(x, y);
        return null;
    }

    /// <summary>Fills matching stacks first, then empty slots; false if anything is left over.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => SameItem(i, item)))
        {
            int room = stack.m_shared.m_maxStackSize - stack.m_stack;
            int moved = Math.Min(room, left);
            stack.m_stack += moved;
            left -= moved;
            if (left == 0) break;
        }
        while (left > 0)
        {
            Vector2i slot = FindEmptySlot().Value;
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = Math.Min(left, Math.Max(1, item.m_shared.m_maxStackSize));
            copy.m_gridPos = slot;
            left -= copy.m_stack;
            m_inventory.Add(copy);
        }
        Changed();
        return true;
    }

    /// <summary>Creates the named item from ObjectDB and adds it.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        return AddItem(item) ? m_inventory.LastOrDefault(i => SameItem(i, item)) : null;
    }

    private static bool SameItem(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;

    public bool CanAddItem(ItemDrop.ItemData item)
    {
        int room = m_inventory.Where(i => SameItem(i, item)).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);
        room += GetEmptySlots() * Math.Max(1, item.m_shared.m_maxStackSize);
        return room >= item.m_stack;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    /// <summary>Moves every item that fits from the other inventory into this one.</summary>
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
            if (AddItem(item)) fromInventory.RemoveItem(item);
        Changed();
    }

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
        }
    }

    /// <summary>Reads what Save wrote; items whose prefab ObjectDB lacks are skipped.</summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            int quality = pkg.ReadInt();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            if (prefab == null) continue;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_quality = quality;
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        Changed();
    }

    public void Changed(bool updateWeight = true, bool updateTotals = true) => m_onChanged?.Invoke();
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, All = 100 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    private static readonly List<Piece> s_allPieces = new();

    public string m_name = "";
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = Array.Empty<Requirement>();
    public bool m_enabled = true;

    private void Awake() => s_allPieces.Add(this);

    private void OnDestroy() => s_allPieces.Remove(this);

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
            if (piece != null && piece.isActiveAndEnabled && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
    public List<string> m_categoryLabels = new();
}

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }

    public List<DropData> m_drops = new();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    /// <summary>Rolls the table: a weighted pick per drop, each with a stack in its range.</summary>
    public List<ItemDrop.ItemData> GetDropListItems()
    {
        var result = new List<ItemDrop.ItemData>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return result;
        var pool = new List<DropData>(m_drops);
        int count = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int n = 0; n < count && pool.Count > 0; n++)
        {
            float total = pool.Sum(d => d.m_weight);
            float roll = UnityEngine.Random.Range(0f, total);
            DropData pick = pool[pool.Count - 1];
            foreach (DropData d in pool)
            {
                roll -= d.m_weight;
                if (roll <= 0f) { pick = d; break; }
            }
            if (m_oneOfEach) pool.Remove(pick);
            if (pick.m_item == null) continue;
            ItemDrop.ItemData item = pick.m_item.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = pick.m_item;
            item.m_stack = Math.Min(UnityEngine.Random.Range(pick.m_stackMin, pick.m_stackMax + 1), Math.Max(1, item.m_shared.m_maxStackSize));
            result.Add(item);
        }
        return result;
    }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new();

    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var result = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance) continue;
            result.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1)));
        }
        return result;
    }
}

public class Trader : MonoBehaviour
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
    }

    public List<TradeItem> m_items = new();

    /// <summary>Items whose global key is unset, or set in the world.</summary>
    public List<TradeItem> GetAvailableItems() =>
        m_items.Where(i => string.IsNullOrEmpty(i.m_requiredGlobalKey) || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(i.m_requiredGlobalKey)).ToList();
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public float m_ttl;
    public Sprite m_icon;
    [NonSerialized] public Character m_character;
    [NonSerialized] public int m_level;

    public int NameHash() => name.GetStableHashCode();

    public virtual string GetTooltipString() => m_tooltip;

    public virtual void SetLevel(int itemLevel, float skillLevel) => m_level = itemLevel;
}

public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;

    public override string GetTooltipString()
    {
        string text = base.GetTooltipString();
        if (m_healthRegenMultiplier != 1f) text += $"\n$se_healthregen: {(m_healthRegenMultiplier - 1f) * 100f:+0;-0}%";
        if (m_staminaRegenMultiplier != 1f) text += $"\n$se_staminaregen: {(m_staminaRegenMultiplier - 1f) * 100f:+0;-0}%";
        return text;
    }
}

/// <summary>A character's active status effects, made from ObjectDB's templates.</summary>
public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new();

    public SEMan(Character character)
    {
        m_character = character;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int stacks = -1)
    {
        StatusEffect existing = m_statusEffects.FirstOrDefault(s => s.NameHash() == nameHash);
        if (existing != null) return existing;
        StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (template == null) return null;
        StatusEffect se = UnityEngine.Object.Instantiate(template);
        se.name = template.name;
        se.m_character = m_character;
        se.SetLevel(itemLevel, skillLevel);
        m_statusEffects.Add(se);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) =>
        m_statusEffects.RemoveAll(s => s.NameHash() == nameHash) > 0;

    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Any(s => s.NameHash() == nameHash);
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14 }
}

public class TerrainOp : MonoBehaviour { }

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
            if (effect.m_enabled && effect.m_prefab != null)
                created.Add(UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot));
        return created.ToArray();
    }
}

public class ObjectDB : MonoBehaviour
{
    public List<StatusEffect> m_StatusEffects = new();
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    public List<TerrainOp> m_terrainOps = new();
    public Dictionary<int, TerrainOp> m_terrainOpsByHash = new();

    public static ObjectDB instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    /// <summary>The main menu's database copies the world's; the game calls this when a world loads.</summary>
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);

    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i != null && i.name.GetStableHashCode() == hash);

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s != null && s.NameHash() == nameHash);
}
