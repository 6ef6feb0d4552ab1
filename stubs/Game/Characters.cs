// Stand-in for the game's characters: Character, Humanoid and Player with position, health,
// inventory, equipped weapon, status effects and look direction; the player controller; attacks,
// hits and projectiles; the player profile.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players = 0, AnimalsVeg = 1, ForestMonsters = 2, Undead = 3, Demon = 4, MountainMonsters = 5, SeaMonsters = 6, PlainsMonsters = 7, Boss = 8 }

    private static readonly List<Character> s_characters = new();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 100f;

    protected ZNetView m_nview;
    protected SEMan m_seman;
    private Rigidbody m_body;
    private Vector3 m_moveDir;
    private float m_lastGroundTouch;
    private float m_maxAirAltitude = -10000f;
    private Vector3 m_lookDir = Vector3.forward;
    private bool m_pvp;
    private bool m_tamed;
    private float m_currentHealth;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_seman = new SEMan(this);
        m_currentHealth = m_health;
        m_maxAirAltitude = transform.position.y;
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in s_characters)
            if (c != null && c.isActiveAndEnabled && Vector3.Distance(c.transform.position, point) < radius) characters.Add(c);
    }
    public virtual bool IsPlayer() => false;
    public Faction GetFaction() => m_faction;
    public string GetHoverName() => Localization.instance.Localize(m_name);
    public bool IsPVPEnabled() => m_pvp;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;
    public SEMan GetSEMan() => m_seman;
    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;

    public float GetHealth() => m_currentHealth;
    public float GetMaxHealth() => m_health;
    public void SetHealth(float health) => m_currentHealth = Mathf.Clamp(health, 0f, m_health);
    public float GetHealthPercentage() => m_health > 0f ? m_currentHealth / m_health : 0f;
    public bool IsDead() => m_currentHealth <= 0f;

    public Vector3 GetLookDir() => m_lookDir;
    /// <summary>
    /// transitionTime is ignored and the direction is set at once; the game turns toward it over
    /// that time.
    /// </summary>
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) => m_lookDir = dir.normalized;

    public void FaceLookDirection()
    {
        var flat = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (flat.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(flat);
    }

    /// <summary>Players without PvP take no damage from other players, unless the hit ignores PvP.</summary>
    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        Character attacker = hit.GetAttacker();
        if (attacker != null && attacker.IsPlayer() && IsPlayer() && !IsPVPEnabled() && !hit.m_ignorePVP) return;
        // The raw damage is subtracted here and now; in the game the hit goes as an RPC to the
        // owner, and armor and resistances apply first.
        m_currentHealth -= hit.GetTotalDamage();
        if (hit.m_statusEffectHash != 0) m_seman.AddStatusEffect(hit.m_statusEffectHash, true);
        if (m_currentHealth <= 0f) OnDeath();
    }

    protected virtual void OnDeath()
    {
        // Only health is zeroed; the object stays and nothing drops, unlike the game's death
        // handling.
        m_currentHealth = 0f;
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_ammoItem;
    private Attack m_currentAttack;

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;

    /// <summary>Holds the item in the right hand (or as ammo when it is ammunition).</summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        // Ammo is chosen here by a skill type of None; the game decides by the item type and
        // unequips what the slot held.
        if (item.m_shared.m_skillType == Skills.SkillType.None) m_ammoItem = item;
        else m_rightItem = item;
        item.m_equipped = true;
        return true;
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    protected bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        m_currentAttack = new Attack(this, weapon);
        return true;
    }

    /// <summary>The animation event of the swing: the attack hits now.</summary>
    private void OnAttackTrigger()
    {
        m_currentAttack?.OnAttackTrigger();
        m_currentAttack = null;
    }
}

public class Player : Humanoid
{
    [Serializable]
    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
    }

    private static readonly List<Player> s_players = new();

    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = new();
    public Transform m_eye;

    private long m_playerID;
    private string m_playerName = "Stranger";
    private readonly List<Food> m_foods = new();
    private bool m_attack;
    private bool m_secondaryAttack;

    /// <summary>State the world or a test sets: where the player is and what it is doing.</summary>
    public Ship m_controlledShip;
    public bool m_inShelter;
    public Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;
    public float m_maxEitr;
    public float m_eitr;
    public float m_maxStamina = 100f;
    public float m_stamina = 100f;
    public bool m_inBed, m_inCutscene, m_attached, m_blocking, m_encumbered, m_knockedBack, m_running, m_sitting, m_sneaking, m_swimming, m_teleporting, m_wallRunning;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetPlayer(long playerID) => s_players.FirstOrDefault(p => p.GetPlayerID() == playerID);

    public override bool IsPlayer() => true;

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public List<Food> GetFoods() => m_foods;

    /// <summary>Skill levels the world or a test gives the player.</summary>
    public readonly Dictionary<Skills.SkillType, float> m_skillLevels = new();

    public float GetSkillLevel(Skills.SkillType skill) => m_skillLevels.TryGetValue(skill, out float level) ? level : 0f;
    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;
    public float GetMaxEitr() => m_maxEitr;
    public float GetEitrPercentage() => m_maxEitr > 0f ? m_eitr / m_maxEitr : 0f;
    public float GetStaminaPercentage() => m_maxStamina > 0f ? m_stamina / m_maxStamina : 0f;
    public Ship GetControlledShip() => m_controlledShip;
    public bool InShelter() => m_inShelter;
    public bool InBed() => m_inBed;
    public bool InCutscene() => m_inCutscene;
    public bool IsAttached() => m_attached;
    public bool IsBlocking() => m_blocking;
    public bool IsEncumbered() => m_encumbered;
    public bool IsKnockedBack() => m_knockedBack;
    public bool IsRunning() => m_running;
    public bool IsSitting() => m_sitting;
    public bool IsSneaking() => m_sneaking;
    public bool IsSwimming() => m_swimming;
    public bool IsTeleporting() => m_teleporting;
    public bool IsWallRunning() => m_wallRunning;

    public Vector3 GetHeadPoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.8f;

    public GameObject GetVisual()
    {
        Transform visual = transform.Find("Visual");
        return visual != null ? visual.gameObject : gameObject;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        // Only the attack flags are kept; movement, blocking, jumping and running are ignored.
        m_attack = attack;
        m_secondaryAttack = secondaryAttack;
    }

    /// <summary>Called by the game once the player has spawned in the world.</summary>
    public void OnSpawned()
    {
        m_localPlayer = this;
    }

    private void Update()
    {
        PlayerAttackInput(Time.deltaTime);
    }

    private void FixedUpdate() { }

    private void PlayerAttackInput(float dt)
    {
        if (!m_attack && !m_secondaryAttack) return;
        bool secondary = m_secondaryAttack;
        m_attack = m_secondaryAttack = false;
        StartAttack(null, secondary);
    }

    protected override void OnDeath()
    {
        base.OnDeath();
    }
}

public class PlayerController : MonoBehaviour
{
    private static float s_takeInputDelay;

    private Player m_character;

    private void Awake()
    {
        m_character = GetComponent<Player>();
    }

    public static void SetTakeInputDelay(float delay) => s_takeInputDelay = delay;

    /// <summary>Turns the held buttons into the player's controls.</summary>
    private void FixedUpdate()
    {
        if (m_character == null || Player.m_localPlayer != m_character) return;
        if (s_takeInputDelay > 0f)
        {
            s_takeInputDelay -= Time.fixedDeltaTime;
            return;
        }
        // Movement is always zero here; the game reads it from the movement axes.
        m_character.SetControls(Vector3.zero, ZInput.GetButton("Attack"), ZInput.GetButton("Attack"), ZInput.GetButton("SecondaryAttack"), false,
            ZInput.GetButton("Block"), false, ZInput.GetButton("Jump"), false, ZInput.GetButton("Run"), false);
    }

    private void LateUpdate() { }
}

public class PlayerProfile
{
    private readonly long m_playerID;

    public PlayerProfile(long playerID)
    {
        m_playerID = playerID;
    }

    public long GetPlayerID() => m_playerID;
}

public class Game : MonoBehaviour
{
    public static Game instance { get; private set; }

    private PlayerProfile m_playerProfile;

    private void Awake()
    {
        instance = this;
        // The profile carries only the session ID as player ID; the game loads the profile from
        // the player's save.
        m_playerProfile = new PlayerProfile(ZDOMan.GetSessionID());
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class BaseAI : MonoBehaviour
{
    /// <summary>Different factions are enemies, except tamed creatures and players.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = a.GetFaction(), fb = b.GetFaction();
        if (a.IsTamed() && (fb == Character.Faction.Players || b.IsTamed())) return false;
        if (b.IsTamed() && fa == Character.Faction.Players) return false;
        return fa != fb;
    }
}

public class Tameable : MonoBehaviour
{
    public float m_unsummonDistance;
}

public class HitData
{
    public enum HitType { Undefined = 0, EnemyHit = 1, PlayerHit = 2 }

    public float m_damage;
    public HitType m_hitType;
    public bool m_ignorePVP;
    public int m_statusEffectHash;
    public Vector3 m_point;
    public ZDOID m_attacker = ZDOID.None;

    /// <summary>
    /// The single damage value is returned; the game sums its several damage types.
    /// </summary>
    public float GetTotalDamage() => m_damage;

    public void SetAttacker(Character attacker)
    {
        ZNetView view = attacker != null ? attacker.GetComponent<ZNetView>() : null;
        m_attacker = view != null && view.GetZDO() != null ? view.GetZDO().m_uid : ZDOID.None;
    }

    public Character GetAttacker()
    {
        GameObject go = m_attacker.IsNone() || ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }
}

/// <summary>One swing of a melee weapon: finds the characters and objects in reach and hits them.</summary>
public class Attack
{
    public float m_attackRange = 2f;

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;

    public Attack(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
    }

    public void OnAttackTrigger() => DoMeleeAttack();

    private void DoMeleeAttack()
    {
        var hits = new List<GameObject>();
        var inRange = new List<Character>();
        Vector3 center = m_character.transform.position + m_character.transform.forward * (m_attackRange * 0.5f);
        Character.GetCharactersInRange(center, m_attackRange, inRange);
        foreach (Character target in inRange)
        {
            if (target == m_character) continue;
            // Friendly fire: players and tames are hit only by an attacker with PvP on.
            if (!BaseAI.IsEnemy(m_character, target) && !m_character.IsPVPEnabled()) continue;
            AddHitPoint(hits, target.gameObject, target.transform.position);
        }
        // Objects in reach that are no character (rocks, trees) are hit too.
        var colliders = new Collider[64];
        int count = Physics.OverlapSphereNonAlloc(center, m_attackRange, colliders, Physics.AllLayers, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
            if (colliders[i].GetComponentInParent<Character>() == null) AddHitPoint(hits, colliders[i].gameObject, colliders[i].ClosestPoint(center));
        foreach (GameObject go in hits)
        {
            // Every hit here does a flat 10 damage and counts as a player hit; the game takes
            // damage from the weapon, scales it by skill and limits hits to the attack's angle.
            var hit = new HitData { m_damage = 10f, m_point = go.transform.position, m_hitType = HitData.HitType.PlayerHit, m_statusEffectHash = m_weapon.m_shared.m_attackStatusEffect != null ? m_weapon.m_shared.m_attackStatusEffect.NameHash() : 0 };
            hit.SetAttacker(m_character);
            Character target = go.GetComponent<Character>();
            Destructible destructible = go.GetComponent<Destructible>();
            if (target != null) target.Damage(hit);
            else if (destructible != null) destructible.Damage(hit);
        }
    }

    private void AddHitPoint(List<GameObject> hits, GameObject go, Vector3 point)
    {
        if (!hits.Contains(go)) hits.Add(go);
    }
}

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

public class Projectile : MonoBehaviour, IProjectile
{
    public Character m_owner;
    public Vector3 m_vel;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
    }

    private void FixedUpdate()
    {
        // The projectile moves in a straight line; the game's projectiles also fall under gravity.
        transform.position += m_vel * Time.fixedDeltaTime;
    }
}
