// A plain stand-in for Valheim: the interface (the console Terminal, Localization, the Hud and its
// messages and nameplates, the store), the game's input and cursor wrappers, camera, sound and Utils.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

// The console: a registry of commands by name, a typed line run through it, and what it printed.
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public readonly List<string> m_chatBuffer = new List<string>();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            Args = line.Split(' ');
        }
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, ConsoleOptionsFetcher optionsFetcher = null, bool onlyAdmin = false)
        {
            Command = command;
            Description = description;
            m_action = action;
            commands[command.ToLower()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    void Awake() => InitTerminal();

    // Where the game registers its own commands, which this stand-in has none of; a mod adds its own
    // in a postfix.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal() { }

    public void AddString(string text) => m_chatBuffer.Add(text);

    public void TryRunCommand(string text)
    {
        string[] args = text.Split(' ');
        if (commands.TryGetValue(args[0].ToLower(), out ConsoleCommand command)) command.RunAction(new ConsoleEventArgs(text, this));
        else AddString("Unknown command " + args[0]);
    }
}

// Turns $tokens in a text into this language's words.
public class Localization
{
    static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m => Translate(m.Groups[1].Value));

    public string Translate(string word) => m_translations.TryGetValue(word, out string text) ? text : "[" + word + "]";
}

// The messages shown over the game, for four seconds each; printed too.
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    readonly List<(MessageType type, string text, float until)> m_shown = new List<(MessageType, string, float)>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        System.Console.WriteLine("[" + type + "] " + text);
        m_shown.Add((type, text, Time.time + 4f));
    }

    void OnGUI()
    {
        m_shown.RemoveAll(m => m.until < Time.time);
        float left = 20f, centre = Screen.height / 2f - 120f;
        foreach (var m in m_shown)
        {
            if (m.type == MessageType.Center) { GUI.Label(new Rect(Screen.width / 2f - 300f, centre, 600f, 30f), m.text); centre += 30f; }
            else { GUI.Label(new Rect(20f, left, 500f, 24f), m.text); left += 24f; }
        }
    }
}

// The crosshair: the hover text of what the local player looks at (its first Hoverable).
public class Hud : MonoBehaviour
{
    void OnGUI()
    {
        GameObject hover = Player.m_localPlayer == null ? null : Player.m_localPlayer.GetHoverObject();
        if (hover == null) return;
        string text = hover.GetComponentInParent<Hoverable>()?.GetHoverText();
        if (!string.IsNullOrEmpty(text)) GUI.Label(new Rect(Screen.width / 2f - 200f, Screen.height / 2f + 30f, 400f, 60f), text);
    }
}

// The nameplates over characters, by character. The stand-in draws none, so the table stays empty.
public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
    }

    public static EnemyHud instance;
    public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
}

// A trader's wares: what, how many, for how many coins.
public class Trader : MonoBehaviour
{
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
    }

    public string m_name = "";
    public List<TradeItem> m_items = new List<TradeItem>();
}

// The store window: the trader's wares listed while it is open; Escape closes it.
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    Trader m_trader;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_trader != null;
    public void Show(Trader trader) => m_trader = trader;
    public void Hide() => m_trader = null;

    void Update()
    {
        if (IsVisible() && ZInput.GetKeyDown(KeyCode.Escape)) Hide();
    }

    void OnGUI()
    {
        if (m_trader == null) return;
        var loc = Localization.instance;
        float x = Screen.width / 2f - 250f, y = 150f;
        GUI.Box(new Rect(x, y, 500f, 60f + 26f * m_trader.m_items.Count), loc.Localize(m_trader.m_name));
        foreach (Trader.TradeItem item in m_trader.m_items)
        {
            y += 26f;
            string name = item.m_prefab == null ? "?" : loc.Localize(item.m_prefab.m_itemData.m_shared.m_name);
            GUI.Label(new Rect(x + 10f, y, 480f, 24f), name + " x" + item.m_stack + "  " + item.m_price + " " + loc.Localize("$item_coins"));
        }
        Inventory pack = Player.m_localPlayer == null ? null : Player.m_localPlayer.GetInventory();
        if (pack != null) GUI.Label(new Rect(x + 10f, y + 30f, 480f, 24f), loc.Localize("$item_coins: ") + pack.CountItems("$item_coins"));
    }
}

// The game's input, by key or by named button.
public static class ZInput
{
    /// <summary>
    /// Only Use is bound here, to E, so any other button name reads as never pressed. The game
    /// binds every control it has.
    /// </summary>
    static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode> { { "Use", KeyCode.E } };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

// The game's cursor wrapper.
public static class ZCursor
{
    public static CursorLockMode LockState
    {
        get => Cursor.lockState;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => Cursor.lockState = value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetVisible(bool visible) => Cursor.visible = visible;
}

// Follows the player from behind (the scroll wheel sets how far), looking at the ground two metres
// ahead of them where they aim, and holds the cursor while the game has the mouse.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        var controller = player.GetComponent<PlayerController>();
        if (controller != null && controller.TakeInput(true)) m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel(), 1f, 8f);
        transform.position = player.transform.position + Vector3.up * 2f - player.transform.forward * m_distance;
        transform.LookAt(player.transform.position + player.transform.forward * 2f);
        bool free = StoreGui.IsVisible();
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        ZCursor.SetVisible(free);
    }
}

public class AudioMan : MonoBehaviour
{
    /// <summary>
    /// Nothing here ever sets this, so it stays null unless assigned from outside. The game's is
    /// set when its AudioMan wakes.
    /// </summary>
    public static AudioMan instance;
    public UnityEngine.Audio.AudioMixerGroup m_guiMixer;
}

public static class Utils
{
    // The prefab's name: the object's name up to "(Clone)" or a space.
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int end = name.IndexOfAny(new[] { '(', ' ' });
        return end >= 0 ? name.Substring(0, end) : name;
    }

    public static Vector3 ColorToVec3(Color color) => new Vector3(color.r, color.g, color.b);
}
