// Stand-in for the game's interface: minimap pins and exploration, shown messages, NPC chat
// texts, the console and its commands, the inventory screen, popups, the main menu, the camera,
// input (state the host sets), localization and small utilities. They keep what they are given.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Keeps what the code asks the interface to show (pins, explored cells, messages, NPC texts,
/// console lines and popups) in lists a test can read, and reads input from sets the host fills.
/// Runtime.FrameEnded clears the one-frame presses and mouse movement.
/// </summary>
public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0 = 0, Icon1 = 1, Icon2 = 2, Icon3 = 3, Death = 4, Bed = 5, Icon4 = 6, Shout = 7, None = 8, Boss = 9, Player = 10 }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public bool m_save;
        public bool m_checked;
        public bool m_animate;
        public bool m_doubleSize;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
    }

    private const float ExploreCellSize = 16f;

    private readonly List<PinData> m_pins = new();
    private readonly HashSet<(int, int)> m_explored = new();
    private bool m_pinUpdateRequired;
    private bool m_open;

    public static Minimap instance { get; private set; }

    private void Awake() => instance = this;

    public static bool IsOpen() => instance != null && instance.m_open;

    public List<PinData> GetPins() => m_pins;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (m_pins.Remove(pin)) m_pinUpdateRequired = true;
    }

    /// <summary>Marks the map cells within the radius as explored; true if any was new.</summary>
    private bool Explore(Vector3 p, float radius)
    {
        bool any = false;
        int r = Mathf.CeilToInt(radius / ExploreCellSize);
        int cx = Mathf.FloorToInt(p.x / ExploreCellSize), cz = Mathf.FloorToInt(p.z / ExploreCellSize);
        for (int x = cx - r; x <= cx + r; x++)
            for (int z = cz - r; z <= cz + r; z++)
            {
                var center = new Vector3((x + 0.5f) * ExploreCellSize, p.y, (z + 0.5f) * ExploreCellSize);
                if (Vector3.Distance(center, p) <= radius && m_explored.Add((x, z))) any = true;
            }
        return any;
    }

    public bool IsExplored(Vector3 p) => m_explored.Contains((Mathf.FloorToInt(p.x / ExploreCellSize), Mathf.FloorToInt(p.z / ExploreCellSize)));

    /// <summary>
    /// Writes nothing in this stub, whereas the game saves the explored map and pins with the
    /// player's data.
    /// </summary>
    public void SaveMapData() { }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance { get; private set; }

    /// <summary>Every message shown, oldest first.</summary>
    public readonly List<string> m_shownMessages = new();

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        // Only records and logs the localized text; the type, amount and icon are ignored and
        // nothing appears on screen.
        string shown = Localization.instance.Localize(text);
        m_shownMessages.Add(shown);
        Debug.Log("[MessageHud] " + shown);
    }
}

public class Terminal : MonoBehaviour
{
    public class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public string[] Args { get; }
        public string FullLine { get; }
        public Terminal Context { get; }
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        public readonly string Command;
        public readonly string Description;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            // isCheat is ignored in this stub, so a command runs whether or not cheats are
            // enabled, unlike the game, which refuses cheat commands while cheats are off.
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new();

    /// <summary>Lines the console printed.</summary>
    public readonly List<string> m_output = new();

    public void AddString(string text)
    {
        m_output.Add(text);
        Debug.Log("[Console] " + text);
    }

    /// <summary>Runs a typed line: its first word names the command.</summary>
    public bool TryRunCommand(string text)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Args.Length == 0 || !commands.TryGetValue(args.Args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            AddString("Unknown command: " + text);
            return false;
        }
        command.RunAction(args);
        return true;
    }
}

public class Console : Terminal
{
    public static Console instance { get; private set; }

    private bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Chat : Terminal
{
    public class NpcText
    {
        public GameObject m_talker;
        public string m_topic;
        public string m_text;
    }

    public static Chat instance { get; private set; }

    public readonly List<NpcText> m_npcTexts = new();

    private void Awake() => instance = this;

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        // Only the talker, topic and text are kept; offset, cull distance, time to live and size
        // are ignored and nothing is drawn.
        m_npcTexts.Add(new NpcText { m_talker = talker, m_topic = topic, m_text = text });
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }

    public Container m_currentContainer;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_currentContainer != null;

    public bool IsContainerOpen() => m_currentContainer != null;

    public void Show(Container container) => m_currentContainer = container;

    public void Hide() => m_currentContainer = null;
}

public static class Menu
{
    /// <summary>
    /// Always false in this stub, so the menu never counts as open or blocks input as it does in
    /// the game.
    /// </summary>
    public static bool IsVisible() => false;
}

public static class StoreGui
{
    /// <summary>
    /// Always false in this stub; the store never counts as open.
    /// </summary>
    public static bool IsVisible() => false;
}

public static class TextInput
{
    /// <summary>
    /// Always false in this stub; a text input dialog never counts as open.
    /// </summary>
    public static bool IsVisible() => false;
}

public class PopupBase { }

public delegate void PopupButtonCallback();

public class YesNoPopup : PopupBase
{
    public readonly string header;
    public readonly string text;
    public readonly PopupButtonCallback yesCallback;
    public readonly PopupButtonCallback noCallback;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool localizeHeader = true, bool localizeText = true)
    {
        this.header = localizeHeader ? Localization.instance.Localize(header) : header;
        this.text = localizeText ? Localization.instance.Localize(text) : text;
        this.yesCallback = yesCallback;
        this.noCallback = noCallback;
    }
}

/// <summary>The game's one popup window: a header, a body and two buttons.</summary>
public class UnifiedPopup : MonoBehaviour
{
    private static UnifiedPopup instance;

    private readonly Stack<PopupBase> popupStack = new();
    private UnityEngine.UI.Button buttonLeft;
    private UnityEngine.UI.Button buttonRight;
    private TMPro.TextMeshProUGUI headerText;
    private TMPro.TextMeshProUGUI bodyText;
    private TMPro.TMP_Text buttonLeftText;
    private TMPro.TMP_Text buttonRightText;

    private void Awake()
    {
        instance = this;
        buttonLeft = Part<UnityEngine.UI.Button>("ButtonLeft");
        buttonRight = Part<UnityEngine.UI.Button>("ButtonRight");
        headerText = Part<TMPro.TextMeshProUGUI>("Header");
        bodyText = Part<TMPro.TextMeshProUGUI>("Body");
        buttonLeftText = Part<TMPro.TextMeshProUGUI>("ButtonLeft/Text");
        buttonRightText = Part<TMPro.TextMeshProUGUI>("ButtonRight/Text");
        gameObject.SetActive(false);
    }

    private T Part<T>(string path) where T : Component
    {
        Transform t = transform.Find(path);
        if (t == null)
        {
            string[] names = path.Split('/');
            Transform parent = transform;
            foreach (string n in names)
            {
                Transform child = parent.Find(n) ?? new GameObject(n).transform;
                child.SetParent(parent, false);
                parent = child;
            }
            t = parent;
        }
        return t.GetComponent<T>() ?? t.gameObject.AddComponent<T>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsAvailable() => instance != null;

    public static bool IsVisible() => instance != null && instance.popupStack.Count > 0;

    public static void Push(PopupBase popup)
    {
        instance.popupStack.Push(popup);
        instance.Show(popup);
    }

    public static void Pop()
    {
        if (instance == null || instance.popupStack.Count == 0) return;
        instance.popupStack.Pop();
        if (instance.popupStack.Count > 0) instance.Show(instance.popupStack.Peek());
        else instance.gameObject.SetActive(false);
    }

    private void Show(PopupBase popup)
    {
        gameObject.SetActive(true);
        if (popup is not YesNoPopup yesNo) return;
        headerText.text = yesNo.header;
        bodyText.text = yesNo.text;
        buttonLeftText.text = Localization.instance.Localize("$menu_yes");
        buttonRightText.text = Localization.instance.Localize("$menu_no");
        buttonLeft.onClick.RemoveAllListeners();
        buttonLeft.onClick.AddListener(() => yesNo.yesCallback());
        buttonRight.onClick.RemoveAllListeners();
        buttonRight.onClick.AddListener(() => yesNo.noCallback());
    }
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance { get; private set; }

    private void Awake() => instance = this;

    private void Update() { }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }

    public float m_maxDistance = 8f;
    public float m_maxDistanceBoat = 6f;

    private float m_distance = 4f;
    private float m_minDistance = 1f;
    private Vector3 m_fpsOffset = new(0f, 0.1f, 0.18f);
    private Vector3 m_playerPos;
    private Vector3 m_currentBaseOffset;
    private Vector3 m_offsetBaseVel;
    private Vector3 m_playerVel;

    private void Awake()
    {
        instance = this;
        if (GetComponent<Camera>() == null) gameObject.AddComponent<Camera>();
    }

    /// <summary>Follows the local player: behind the head at the zoom distance, limited on a boat.</summary>
    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        float max = player.GetControlledShip() != null ? m_maxDistanceBoat : m_maxDistance;
        m_distance = Mathf.Clamp(m_distance, m_minDistance, max);
        Vector3 head = player.GetHeadPoint();
        m_playerVel = (head - m_playerPos) / Mathf.Max(Time.deltaTime, 1e-4f);
        m_playerPos = head;
        transform.position = m_distance <= 0f ? head + m_fpsOffset : head - player.GetLookDir() * m_distance + m_currentBaseOffset;
        transform.rotation = Quaternion.LookRotation(player.GetLookDir());
    }
}

/// <summary>Button, key and mouse state that the host sets; a press lasts one frame.</summary>
public static class ZInput
{
    public static readonly HashSet<string> HeldButtons = new();
    public static readonly HashSet<string> PressedButtons = new();
    public static readonly HashSet<KeyCode> PressedKeys = new();
    public static Vector2 MouseDelta;

    static ZInput()
    {
        Runtime.FrameEnded += () =>
        {
            PressedButtons.Clear();
            PressedKeys.Clear();
            MouseDelta = Vector2.zero;
        };
    }

    public static bool GetButton(string name) => HeldButtons.Contains(name) || PressedButtons.Contains(name);
    public static bool GetButtonDown(string name) => PressedButtons.Contains(name);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => PressedKeys.Contains(key);
    public static Vector2 GetMouseDelta() => MouseDelta;
}

/// <summary>Replaces known $tokens with their text; an unknown token stays as it is.</summary>
public class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_translations = new();

    public static Localization instance => s_instance ??= new Localization();

    public void AddWord(string key, string text) => m_translations[key] = text;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        var sb = new System.Text.StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] != '$')
            {
                sb.Append(text[i++]);
                continue;
            }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string key = text.Substring(i + 1, end - i - 1);
            sb.Append(m_translations.TryGetValue(key, out string word) ? word : text.Substring(i, end - i));
            i = end;
        }
        return sb.ToString();
    }
}

public static class Utils
{
    /// <summary>The prefab's name: the object's name without "(Clone)" and what follows.</summary>
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf('(');
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static float Abs(float v) => v < 0f ? -v : v;

    public static float DistanceSqr(Vector3 v0, Vector3 v1) => (v1 - v0).sqrMagnitude;

    /// <summary>Replaces a component with a new one of the same type on the same object.</summary>
    public static void RecreateComponent<T>(ref T component) where T : Component
    {
        GameObject go = component.gameObject;
        UnityEngine.Object.DestroyImmediate(component);
        component = go.AddComponent<T>();
    }
}
