// Stand-in for the game's screens and managers (see README.md): Hud (mount panel, piece health), GuiBar, MessageHud
// (messages kept and printed), Terminal/Console (commands, devcommands), Chat, Menu, TextInput, InventoryGui,
// GameCamera, AudioMan, MusicMan, EnvMan, ClutterSystem and Localization. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using Object = UnityEngine.Object;

// A bar on the HUD: keeps its value (0..1) and scales its bar part to it.
public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    private float m_value = 1f;

    public void SetValue(float value)
    {
        m_value = Mathf.Clamp01(value);
        if (m_bar != null) m_bar.localScale = new Vector3(m_value, 1f, 1f);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public GameObject m_mountPanel;
    public Image m_mountIcon;
    public TextMeshProUGUI m_mountNameText;
    public TextMeshProUGUI m_mountHealthText;
    public TextMeshProUGUI m_mountStaminaText;
    public GuiBar m_mountHealthBarFast;
    public GuiBar m_mountHealthBarSlow;
    public GuiBar m_mountStaminaBar;
    public RectTransform m_pieceHealthRoot;
    public GuiBar m_pieceHealthBar;
    public TextMeshProUGUI m_hoverName;

    // Builds the parts the HUD shows: the mount panel and the piece health bar, both hidden at first.
    private void Awake()
    {
        instance = this;
        m_rootObject = Part("hudroot", transform).gameObject;
        m_mountPanel = Part("MountPanel", m_rootObject.transform).gameObject;
        m_mountIcon = Part("MountIcon", m_mountPanel.transform).gameObject.AddComponent<Image>();
        m_mountNameText = Text("MountName", m_mountPanel.transform);
        m_mountHealthText = Text("MountHealthText", m_mountPanel.transform);
        m_mountStaminaText = Text("MountStaminaText", m_mountPanel.transform);
        m_mountHealthBarFast = Bar("MountHealthBarFast", m_mountPanel.transform);
        m_mountHealthBarSlow = Bar("MountHealthBarSlow", m_mountPanel.transform);
        m_mountStaminaBar = Bar("MountStaminaBar", m_mountPanel.transform);
        m_mountPanel.SetActive(false);
        GameObject pieceHealth = new GameObject("PieceHealthRoot", typeof(RectTransform));
        pieceHealth.transform.SetParent(m_rootObject.transform, false);
        m_pieceHealthRoot = pieceHealth.GetComponent<RectTransform>() ?? pieceHealth.AddComponent<RectTransform>();
        m_pieceHealthBar = Bar("PieceHealthBar", m_pieceHealthRoot);
        pieceHealth.SetActive(false);
        m_hoverName = Text("HoverName", m_rootObject.transform);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private static Transform Part(string name, Transform parent)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent, false);
        return t;
    }

    private static TextMeshProUGUI Text(string name, Transform parent) => Part(name, parent).gameObject.AddComponent<TextMeshProUGUI>();

    private static GuiBar Bar(string name, Transform parent)
    {
        GuiBar bar = Part(name, parent).gameObject.AddComponent<GuiBar>();
        GameObject fill = new GameObject("bar", typeof(RectTransform));
        fill.transform.SetParent(bar.transform, false);
        bar.m_bar = fill.GetComponent<RectTransform>() ?? fill.AddComponent<RectTransform>();
        return bar;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        float dt = Time.deltaTime;
        UpdateCrosshair(player);
        UpdateMount(player, dt);
    }

    // The hover name and, in place mode, the health bar of the piece the player aims at.
    private void UpdateCrosshair(Player player)
    {
        GameObject hover = player != null ? player.GetHoverObject() : null;
        Hoverable hoverable = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = hoverable != null ? Localization.instance.Localize(hoverable.GetHoverText()) : "";
        Piece piece = player != null ? player.GetHoveringPiece() : null;
        WearNTear wear = piece != null ? piece.GetComponent<WearNTear>() : null;
        m_pieceHealthRoot.gameObject.SetActive(wear != null);
        if (wear != null) m_pieceHealthBar.SetValue(wear.GetHealthPercentage());
    }

    // The mount panel shows while the player steers something: its name and health (a creature's, or a piece's).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMount(Player player, float dt)
    {
        IDoodadController controller = player != null ? player.GetDoodadController() : null;
        Component controlled = controller != null && controller.IsValid() ? controller.GetControlledComponent() : null;
        if (controlled == null)
        {
            m_mountPanel.SetActive(false);
            return;
        }
        m_mountPanel.SetActive(true);
        Character character = controlled.GetComponentInParent<Character>();
        Hoverable hoverable = controlled as Hoverable ?? controlled.GetComponentInParent<Hoverable>();
        WearNTear wear = controlled.GetComponentInParent<WearNTear>();
        string name = character != null ? character.GetHoverName() : hoverable != null ? hoverable.GetHoverName() : controlled.gameObject.name;
        float health = character != null ? character.GetHealthPercentage() : wear != null ? wear.GetHealthPercentage() : 1f;
        m_mountNameText.text = Localization.instance.Localize(name);
        m_mountHealthBarFast.SetValue(health);
        m_mountHealthBarSlow.SetValue(health);
        m_mountHealthText.text = character != null ? Mathf.CeilToInt(character.GetHealth()).ToString() : Mathf.CeilToInt(health * 100f) + "%";
        // The stamina bar is pinned full, its text emptied and the icon cleared on every update,
        // whereas the game's HUD fills these from the steered mount.
        m_mountStaminaBar.SetValue(1f);
        m_mountStaminaText.text = "";
        if (m_mountIcon != null) m_mountIcon.overrideSprite = null;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    // Stand-in only: every message shown, in order (the text localized).
    public static readonly List<(MessageType type, string text)> Shown = new List<(MessageType type, string text)>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool notifyMessage = false, bool addToLog = true)
    {
        text = Localization.instance.Localize(text ?? "");
        if (amount > 1) text += " x" + amount;
        Shown.Add((type, text));
        System.Console.Out.WriteLine("[" + type + "] " + text);
    }
}

// The typed-command side of the console and chat: a registry of commands and the line runner.
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public static bool m_cheat;
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    static Terminal()
    {
        new ConsoleCommand("devcommands", "enables cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context?.AddString("Dev commands: " + m_cheat);
        });
        new ConsoleCommand("help", "shows the commands", args =>
        {
            foreach (ConsoleCommand c in commands.Values.OrderBy(c => c.Command))
                if (!c.IsSecret) args.Context?.AddString(c.Command + " - " + c.Description);
        });
    }

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsSecret;
        private readonly ConsoleEvent m_action;

        /// <summary>
        /// Only the command name, description and the cheat and secret flags are kept. The network,
        /// server-only, admin, dev-build, remote and tab-option arguments are accepted and dropped,
        /// so none of those limits or completions apply here as they do in the game's terminal.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null,
            bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
            : this(command, description, isCheat, isNetwork, onlyServer, isSecret, allowInDevBuild, remoteCommand, onlyAdmin)
        {
            m_action = action;
        }

        private ConsoleCommand(string command, string description, bool isCheat, bool isNetwork, bool onlyServer, bool isSecret,
            bool allowInDevBuild, bool remoteCommand, bool onlyAdmin)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            IsCheat = isCheat;
            IsSecret = isSecret;
            commands[Command] = this;
        }

        public object RunAction(ConsoleEventArgs args)
        {
            m_action?.Invoke(args);
            return true;
        }

        public bool IsValid(Terminal context, bool skipAllowedCheck = false) => !IsCheat || m_cheat || skipAllowedCheck;
    }

    public virtual void AddString(string text)
    {
    }

    protected virtual bool AcceptsInput() => true;

    // Runs a typed line as the console does (public here so a host can type): only while the console is enabled; the
    // line is echoed with "> ", the first word picks the command, a cheat command needs devcommands first.
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        text = (text ?? "").Trim();
        if (text.Length == 0 || !AcceptsInput()) return;
        AddString("> " + text);
        ConsoleEventArgs args = new ConsoleEventArgs(text, this);
        string name = args.Args[0].ToLowerInvariant();
        if (!commands.TryGetValue(name, out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command: " + name);
            return;
        }
        if (!command.IsValid(this, skipAllowedCheck))
        {
            if (!silentFail) AddString("'" + name + "' is a cheat: type devcommands first");
            return;
        }
        try
        {
            object result = command.RunAction(args);
            if (result is string failure && !silentFail) AddString(failure);
        }
        catch (Exception e)
        {
            AddString("Command '" + name + "' failed: " + (e.InnerException ?? e).Message);
        }
    }
}

public class Console : Terminal
{
    public static Console instance;

    // Stand-in only: every line the console printed, in order.
    public static readonly List<string> Printed = new List<string>();

    private static readonly bool s_enabledByCommandLine = Environment.GetCommandLineArgs().Contains("-console");
    private bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The game opens its console only when started with -console.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsConsoleEnabled()
    {
        return s_enabledByCommandLine;
    }

    /// <summary>
    /// m_visible is never set in this stub, so this stays false even while lines are being run; the
    /// game reports true while its console is open.
    /// </summary>
    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Print(string text) => AddString(text);

    public override void AddString(string text)
    {
        Printed.Add(text);
        System.Console.Out.WriteLine(text);
    }

    // A closed console takes no lines: without -console (or the plug-in's patch) typed lines are dropped.
    protected override bool AcceptsInput()
    {
        if (IsConsoleEnabled()) return true;
        System.Console.Out.WriteLine("(the console is disabled: the game opens it only when started with -console)");
        return false;
    }
}

public class Chat : Terminal
{
    public static Chat instance;
    private bool m_focused;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// m_focused is never set, so the chat never has focus here, unlike the game's chat, which
    /// holds focus while the player types a message.
    /// </summary>
    public bool HasFocus() => m_focused;}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show() => m_visible = true;

    public void Hide() => m_visible = false;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private bool m_visible;

    private void Awake() => instance = this;

    /// <summary>
    /// Nothing here sets m_visible, so this is always false, while the game reports true while a
    /// text-input dialog is open.
    /// </summary>
    public static bool IsVisible() => instance != null && instance.m_visible;
}

// The inventory window. Showing a container opens it (marks it in use) until Hide, E, Escape, Tab or walking away.
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public float m_autoCloseDistance = 4f;
    private Container m_currentContainer;
    private bool m_visible;
    private int m_shownFrame = -1;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public bool IsContainerOpen() => m_currentContainer != null;

    public Container GetCurrentContainer() => m_currentContainer;

    public void Show(Container container, int activeGroup = 1)
    {
        if (m_currentContainer != null && m_currentContainer != container) CloseContainer();
        m_visible = true;
        m_shownFrame = Time.frameCount;
        if (container == null) return;
        m_currentContainer = container;
        container.SetInUse(true);
    }

    public void Hide()
    {
        CloseContainer();
        m_visible = false;
    }

    private void CloseContainer()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
    }

    private void Update()
    {
        if (!m_visible) return;
        if (!ReferenceEquals(m_currentContainer, null) && m_currentContainer == null)
        {
            Hide();
            return;
        }
        Player player = Player.m_localPlayer;
        if (m_currentContainer != null && player != null
            && Vector3.Distance(m_currentContainer.transform.position, player.transform.position) > m_autoCloseDistance)
        {
            Hide();
            return;
        }
        if (Time.frameCount != m_shownFrame
            && (ZInput.GetKeyDown(KeyCode.E) || ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetKeyDown(KeyCode.Tab)))
            Hide();
    }
}

// The camera: follows the local player 3 m behind the eye along the look direction.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 3f;
    private Camera m_camera;
    private bool m_mouseCapture = true;

    private void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>() ?? gameObject.AddComponent<Camera>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Vector3 dir = player.GetLookDir();
        if (dir.sqrMagnitude < 1e-6f) dir = player.transform.forward;
        dir.Normalize();
        Vector3 eye = player.GetEyePoint();
        transform.SetPositionAndRotation(eye - dir * m_distance, Quaternion.LookRotation(dir));
    }
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixer m_masterMixer;

    private void Awake()
    {
        instance = this;
        if (m_masterMixer == null) m_masterMixer = new AudioMixer("Master", "Master", "Music", "SFX", "GUI", "Ambient", "Vo");
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

// The game's music player: its source (idle here, there are no songs) goes to the mixer's Music group.
public class MusicMan : MonoBehaviour
{
    public static MusicMan instance;
    public static float m_masterMusicVolume = 1f;
    public AudioMixerGroup m_musicMixer;
    private AudioSource m_musicSource;

    private void Awake()
    {
        instance = this;
        if (m_musicMixer == null && AudioMan.instance != null && AudioMan.instance.m_masterMixer != null)
            m_musicMixer = AudioMan.instance.m_masterMixer.FindMatchingGroups("Music").FirstOrDefault();
        m_musicSource = gameObject.AddComponent<AudioSource>();
        m_musicSource.loop = true;
        m_musicSource.playOnAwake = false;
        m_musicSource.outputAudioMixerGroup = m_musicMixer;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

// Time of day and weather: keeps the debug time and the forced environment that were set.
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    private string m_forceEnv = "";

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// The name is only stored, with "" for null. Unlike the game, the weather does not change.
    /// </summary>
    public void SetForceEnvironment(string env) => m_forceEnv = env ?? "";}

// Grass: there is none; the amount scale is kept and ClearAll counts how often the patches were thrown away.
public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    public float m_amountScale = 1f;
    private int m_clears;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ClearAll() => m_clears++;}

// Texts: "$token" words are replaced from a small table; unknown tokens stay as they are.
public class Localization
{
    private static Localization s_instance;
    private static readonly Regex s_token = new Regex(@"\$[A-Za-z0-9_]+");
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        { "KEY_Use", "E" }, { "KEY_AltPlace", "Shift" }, { "piece_toofar", "Too far" }, { "msg_inuse", "In use" },
        { "msg_cantuseon", "Can't use that on this" }, { "msg_cantopen", "You can't open this" }, { "se_burning_name", "Burning" },
        { "inventory_pickup", "Pick up" }, { "piece_container_open", "Open" }, { "piece_container_empty", "Empty" },
        { "item_wood", "Wood" }, { "item_stone", "Stone" }, { "item_coal", "Coal" }, { "item_iron", "Iron" }, { "item_silver", "Silver" },
        { "item_chain", "Chain" }, { "item_bonefragments", "Bone fragments" }, { "item_surtlingcore", "Surtling core" },
        { "item_greydwarfeye", "Greydwarf eye" }, { "item_guck", "Guck" }, { "item_leatherscraps", "Leather scraps" },
        { "item_hammer", "Hammer" }, { "item_helmet_leather", "Leather helmet" }, { "item_trophy_skeleton", "Skeleton trophy" },
        { "item_trophy_draugr", "Draugr trophy" }, { "item_trophy_wraith", "Wraith trophy" }, { "enemy_boar", "Boar" },
        { "enemy_deer", "Deer" }, { "enemy_greyling", "Greyling" }, { "piece_chestwood", "Chest" }, { "piece_firepit", "Campfire" },
        { "piece_forge", "Forge" }, { "piece_workbench", "Workbench" }, { "piece_woodwall", "Wood wall" },
        { "piece_irongrate", "Iron grate" }, { "ship_cargo", "Cargo" },
    };

    public static Localization instance => s_instance ??= new Localization();

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return s_token.Replace(text, m => m_words.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
    }
}
