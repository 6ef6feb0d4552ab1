// Stand-in for the game's world objects: ships, wear and tear, doors, ladders, carts, containers,
// destructibles, wind cloth, talking props, water and terrain heights (values the world was given),
// the environment and the audio manager.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Ship : MonoBehaviour
{
    public enum Speed { Stop = 0, Back = 1, Slow = 2, Half = 3, Full = 4 }

    public static List<Ship> Instances { get; } = new();

    public BoxCollider m_floatCollider;
    public bool m_hasSail = true;
    public bool m_ashlandsReady;
    public float m_sailForceFactor = 0.1f;
    public float m_stearForce = 0.5f;
    public float m_stearVelForceFactor = 0.1f;

    private ZNetView m_nview;
    private Rigidbody m_body;
    private int m_speed;
    private float m_rudderValue;
    private readonly List<Player> m_players = new();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        WearNTear wnt = GetComponent<WearNTear>();
        if (wnt != null) wnt.m_onDestroyed += OnDestroyed;
    }

    private void OnEnable() => Instances.Add(this);

    private void OnDisable() => Instances.Remove(this);

    public Speed GetSpeedSetting() => (Speed)m_speed;

    /// <summary>The helm: sets the speed setting.</summary>
    public void ApplyControlls(Speed speed)
    {
        m_speed = (int)speed;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_forward, m_speed);
    }

    public List<Player> GetPlayers() => m_players;

    private void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    private void CustomFixedUpdate(float fixedDeltaTime)
    {
        UpdateSailSize(fixedDeltaTime);
        if (m_body != null && !m_body.isKinematic)
        {
            // This stub sets the velocity straight toward a fixed target along the ship's forward
            // axis, picked by the speed setting alone. The game's ship moves through buoyancy and
            // sail and rudder forces instead.
            float speed = GetSpeedSetting() switch { Speed.Back => -1f, Speed.Slow => 1f, Speed.Half => 3f, Speed.Full => 6f, _ => 0f };
            m_body.linearVelocity = Vector3.MoveTowards(m_body.linearVelocity, transform.forward * speed, m_sailForceFactor * 10f * fixedDeltaTime);
            transform.position += m_body.linearVelocity * fixedDeltaTime;
        }
        if (m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_forward, m_speed);
            m_nview.GetZDO().Set(ZDOVars.s_rudder, m_rudderValue);
        }
    }

    /// <summary>
    /// This method is empty in the stub, so the sail never changes. The game's ship scales its sail
    /// to match the speed setting.
    /// </summary>
    private void UpdateSailSize(float dt) { }

    private void OnTriggerEnter(Collider collider)
    {
        Player player = collider.GetComponent<Player>();
        if (player == null) return;
        m_players.Add(player);
    }

    private void OnTriggerExit(Collider collider)
    {
        Player player = collider.GetComponent<Player>();
        if (player == null) return;
        m_players.Remove(player);
    }

    private void OnDestroyed() { }
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public Action m_onDestroyed;

    private ZNetView m_nview;
    private float m_healthPercentage = 1f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<float>("RPC_HealthChanged", RPC_HealthChanged);
    }

    /// <summary>Shows the new health on every machine.</summary>
    private void RPC_HealthChanged(long peer, float health) => m_healthPercentage = Mathf.Clamp01(health / m_health);

    public float GetHealthPercentage() => m_healthPercentage;
}

public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";

    private ZNetView m_nview;
    private Animator m_animator;
    private int m_shownState;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_animator = GetComponentInChildren<Animator>();
        m_nview.Register<bool>("UseDoor", RPC_UseDoor);
        InvokeRepeating("UpdateState", 0f, 0.2f);
    }

    public string GetHoverText() => Localization.instance.Localize(m_name);

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        bool forward = Vector3.Dot(transform.forward, character.transform.position - transform.position) < 0f;
        m_nview.InvokeRPC("UseDoor", forward);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void UpdateState()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        // Here SetState only stores the value in a field, so no door animation plays. The game's
        // door also passes the state to its animator.
        SetState(m_nview.GetZDO().GetInt(ZDOVars.s_state));
    }

    private void RPC_UseDoor(long uid, bool forward)
    {
        if (!m_nview.IsOwner()) return;
        int state = m_nview.GetZDO().GetInt(ZDOVars.s_state);
        m_nview.GetZDO().Set(ZDOVars.s_state, state == 0 ? (forward ? 1 : -1) : 0);
        UpdateState();
    }

    /// <summary>Shows the open or closed state.</summary>
    private void SetState(int state) => m_shownState = state;
}

public class Ladder : MonoBehaviour, Interactable, Hoverable
{
    public Transform m_targetPos;
    public float m_useDistance = 2f;

    public string GetHoverText() => Localization.instance.Localize("$piece_use");

    public string GetHoverName() => name;

    /// <summary>Climbs: a character within use distance of the ladder is moved to its target.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_targetPos == null) return false;
        if (Vector3.Distance(character.transform.position, transform.position) >= m_useDistance) return false;
        character.transform.position = m_targetPos.position;
        character.transform.rotation = m_targetPos.rotation;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Vagon : MonoBehaviour
{
    public Container m_container;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_container == null) m_container = GetComponentInChildren<Container>();
    }

    private void OnDestroy() { }

    /// <summary>A cart is in use while someone pulls it.</summary>
    public bool InUse() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) != 0;
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public DropTable m_defaultItems = new();
    public bool m_autoDestroyEmpty;
    public ZNetView m_rootObjectOverride;

    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_loading;

    private void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (m_nview == null || m_nview.GetZDO() == null) return;
        Load();
        if (m_nview.IsOwner() && !m_nview.GetZDO().GetBool("addedDefaultItems"))
        {
            AddDefaultItems();
            m_nview.GetZDO().Set("addedDefaultItems", true);
        }
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => InventoryGui.instance != null && InventoryGui.instance.m_currentContainer == this;

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // This stub opens the container with no checks. The game's container can refuse, for
        // example when the container is private and not owned by the user, or when it is already
        // in use.
        if (hold || InventoryGui.instance == null) return false;
        InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void AddDefaultItems()
    {
        foreach (ItemDrop.ItemData item in m_defaultItems.GetDropListItems()) m_inventory.AddItem(item);
    }

    private void Load()
    {
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_items, null);
        if (data == null) return;
        m_loading = true;
        m_inventory.Load(new ZPackage(data));
        m_loading = false;
    }

    /// <summary>Saves the items into the ZDO, and removes an emptied container that wants it.</summary>
    private void OnContainerChanged()
    {
        if (m_loading || m_nview == null || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
        if (m_autoDestroyEmpty && m_inventory.NrOfItems() == 0 && m_nview.IsOwner()) m_nview.Destroy();
    }
}

public class Destructible : MonoBehaviour
{
    public float m_health = 10f;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Damage(HitData hit)
    {
        // This stub subtracts the raw total damage straight from health. It applies no damage
        // modifiers, tool tier or hit effects, all of which the game's destructible takes into
        // account.
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) Destroy(hit);
    }

    public void Destroy(HitData hit = null)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
        else Destroy(gameObject);
    }
}

public class GlobalWind : MonoBehaviour
{
    public float m_multiplier = 1f;
    public float m_clothRandomAccelerationFactor = 0.5f;
    public bool m_checkPlayerShelter;

    private Cloth m_cloth;
    private Player m_player;

    private void Start()
    {
        m_cloth = GetComponent<Cloth>();
        m_player = GetComponentInParent<Player>();
        InvokeRepeating("UpdateWind", 0f, 0.1f);
    }

    public void UpdateClothReference(Cloth cloth) => m_cloth = cloth;

    /// <summary>Blows the cloth along the world's wind, unless its player is sheltered.</summary>
    private void UpdateWind()
    {
        if (m_cloth == null || EnvMan.instance == null) return;
        Vector3 wind = EnvMan.instance.GetWindForce() * m_multiplier;
        if (m_checkPlayerShelter && m_player != null && m_player.InShelter()) wind = Vector3.zero;
        m_cloth.externalAcceleration = wind;
        m_cloth.randomAcceleration = wind * m_clothRandomAccelerationFactor;
    }
}

/// <summary>
/// This class is empty in the stub, unlike the game's item stand, which holds and shows an item.
/// Here only its presence counts, through the parent check in RandomSpeak.
/// </summary>
public class ItemStand : MonoBehaviour { }

public class RandomSpeak : MonoBehaviour
{
    public float m_interval = 5f;
    public float m_chance = 0.5f;
    public float m_triggerDistance = 5f;
    public float m_cullDistance = 10f;
    public float m_ttl = 10f;
    public Vector3 m_offset = new(0f, 2f, 0f);
    public EffectList m_speakEffects = new();
    public bool m_useLargeDialog;
    public bool m_onlyOnItemStand;
    public bool m_invertTod;
    public float m_minTOD;
    public float m_maxTOD = 1f;
    public string m_topic = "";
    public string[] m_texts = Array.Empty<string>();

    private void Start()
    {
        InvokeRepeating("Speak", UnityEngine.Random.Range(0f, m_interval), m_interval);
    }

    /// <summary>Says one of its texts when a player is near, at the right time of day, by chance.</summary>
    private void Speak()
    {
        if (UnityEngine.Random.value > m_chance || m_texts.Length == 0) return;
        if (m_onlyOnItemStand && GetComponentInParent<ItemStand>() == null) return;
        if (EnvMan.instance != null)
        {
            float day = EnvMan.instance.GetDayFraction();
            bool inside = day >= m_minTOD && day <= m_maxTOD;
            if (inside == m_invertTod) return;
        }
        if (Player.m_localPlayer == null || Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) > m_triggerDistance) return;
        m_speakEffects.Create(transform.position, transform.rotation);
        string text = m_texts[UnityEngine.Random.Range(0, m_texts.Length)];
        Chat.instance?.SetNpcText(gameObject, m_offset, m_cullDistance, m_ttl, m_topic, text, m_useLargeDialog);
    }
}

public class ZSFX : MonoBehaviour
{
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
}

public class WaterVolume : MonoBehaviour
{
    public static List<WaterVolume> Instances { get; } = new();

    /// <summary>The water level the world gives this volume.</summary>
    public float m_waterLevel = 30f;

    private void Awake() => Instances.Add(this);

    private void OnDestroy() => Instances.Remove(this);

    /// <summary>
    /// The point and wave factor are ignored here, so every point gets the same flat level. The
    /// game's water volume adds waves at the point.
    /// </summary>
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f) => m_waterLevel;
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

/// <summary>The terrain height the world was given: a base height, and a height function if the world sets one.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance { get; set; }

    public float m_baseHeight;
    public Func<float, float, float> m_heightFunction;

    public float GetHeight(float wx, float wy, out Color mask)
    {
        // The mask is always black in this stub. The game's generator fills the mask in from the
        // terrain at that point.
        mask = Color.black;
        return m_heightFunction != null ? m_heightFunction(wx, wy) : m_baseHeight;
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance { get; private set; }

    /// <summary>The world's state, set by the host.</summary>
    public float m_dayFraction = 0.5f;
    public Vector3 m_windDir = Vector3.forward;
    public float m_windIntensity = 0.5f;

    private void Awake() => instance = this;

    public float GetDayFraction() => m_dayFraction;
    public float GetWindIntensity() => m_windIntensity;
    public Vector3 GetWindForce() => m_windDir.normalized * m_windIntensity;
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance { get; private set; }

    public AudioMixer m_masterMixer;

    private void Awake() => instance = this;
}
