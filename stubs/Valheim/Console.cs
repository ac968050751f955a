// Stand-in for the game: the terminal with its console commands, the console, chat, pause menu, HUD and on-screen messages.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>A text window that runs typed lines as commands. The command table is shared by every terminal.</summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    /// <summary>Every registered command by its lower-case name.</summary>
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    /// <summary>The window; shown while active.</summary>
    public RectTransform m_chatWindow;

    public class ConsoleEventArgs
    {
        /// <summary>The words of the line, the command's name first.</summary>
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }
    }

    /// <summary>A command; constructing one registers it under its name.</summary>
    public class ConsoleCommand
    {
        public string Description;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Description = description;
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action?.Invoke(args);
    }

    protected virtual void Awake()
    {
        GameObject window = new GameObject("ChatWindow", typeof(RectTransform));
        window.transform.SetParent(transform, false);
        window.SetActive(false);
        m_chatWindow = (RectTransform)window.transform;
        InitTerminal();
    }

    /// <summary>The game's own commands. Run by every terminal's Awake; the host runs it again after loading plug-ins.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        new ConsoleCommand("help", "help - lists the commands", args =>
        {
            List<string> names = new List<string>(commands.Keys);
            names.Sort(StringComparer.Ordinal);
            foreach (string name in names)
            {
                args.Context.AddString(commands[name].Description);
            }
        });
        new ConsoleCommand("spawn", "spawn <prefab> [count] - a creature in front of you, or an item into your inventory", args =>
        {
            if (args.Args.Length < 2)
            {
                args.Context.AddString("spawn <prefab> [count]");
                return;
            }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args.Args[1]) : null;
            Player player = Player.m_localPlayer;
            if (prefab == null || player == null)
            {
                args.Context.AddString("Missing object " + args.Args[1]);
                return;
            }
            int count = args.Args.Length > 2 && int.TryParse(args.Args[2], out int n) ? Math.Max(1, n) : 1;
            if (prefab.GetComponent<ItemDrop>() != null)
            {
                args.Context.AddString(player.GetInventory().AddItem(prefab, count) != null
                    ? $"Spawned {prefab.name} x{count} into the inventory" : "Inventory full");
                return;
            }
            Transform t = player.transform;
            for (int i = 0; i < count; i++)
            {
                Vector3 at = t.position + t.forward * 3f + t.right * (i - (count - 1) * 0.5f) * 1.5f;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float h))
                {
                    at.y = h;
                }
                UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-t.forward));
            }
            args.Context.AddString($"Spawned {prefab.name} x{count}");
        });
    }

    /// <summary>Runs a typed line: its first word names the command.</summary>
    public void TryRunCommand(string text)
    {
        text = text.Trim();
        if (text.Length == 0)
        {
            return;
        }
        AddString("> " + text);
        ConsoleEventArgs args = new ConsoleEventArgs(text, this);
        if (!commands.TryGetValue(args.Args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            AddString("Unknown command: " + args.Args[0]);
            return;
        }
        try
        {
            command.RunAction(args);
        }
        catch (Exception e)
        {
            AddString("Command failed: " + e);
        }
    }

    /// <summary>Writes a line to the terminal; the host sees it on standard output.</summary>
    public void AddString(string text)
    {
        System.Console.WriteLine(text);
    }
}

/// <summary>The console (F5 opens and closes it).</summary>
public class Console : Terminal
{
    public static Console instance;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.F5))
        {
            m_chatWindow.gameObject.SetActive(!m_chatWindow.gameObject.activeSelf);
        }
    }

    public static bool IsVisible() => instance != null && instance.m_chatWindow != null && instance.m_chatWindow.gameObject.activeInHierarchy;
}

/// <summary>The chat: Enter starts typing, Enter or Escape ends it.</summary>
public class Chat : Terminal
{
    public static Chat instance;
    private bool m_focus;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (Input.GetKeyDown(KeyCode.Return))
        {
            m_focus = !m_focus;
        }
        else if (m_focus && Input.GetKeyDown(KeyCode.Escape))
        {
            m_focus = false;
        }
        m_chatWindow.gameObject.SetActive(m_focus);
    }

    public bool HasFocus() => m_focus;

    /// <summary>No creature talks here, so there is no text above a head to clear.</summary>
    public void ClearNpcText(GameObject talker) { }
}

/// <summary>The pause menu: Escape opens and closes it.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_root;

    private void Awake()
    {
        instance = this;
        m_root = new GameObject("MenuRoot");
        m_root.transform.SetParent(transform, false);
        m_root.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape) && !(Chat.instance != null && Chat.instance.HasFocus()))
        {
            m_root.SetActive(!m_root.activeSelf);
            System.Console.WriteLine(m_root.activeSelf ? "[menu] open" : "[menu] closed");
        }
    }

    public static bool IsVisible() => instance != null && instance.m_root != null && instance.m_root.activeSelf;
}

/// <summary>The HUD's parts, as the game lays them out; what is not set stays null.</summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public CanvasGroup m_loadingScreen;
    public GameObject m_loadingProgress;
    public GameObject m_sleepingProgress;
    public GameObject m_teleportingProgress;
    public Image m_crosshair;
    public Image m_crosshairBow;
    public GameObject m_shipHudRoot;
    public Image m_shipWindIcon;
    public GameObject m_shipWindIndicatorRoot;
    public Image m_shipRudderIcon;
    public GameObject m_fullSail;
    public GameObject m_halfSail;
    public GameObject m_rudderSlow;

    private void Awake()
    {
        instance = this;
        if (m_rootObject == null)
        {
            m_rootObject = new GameObject("hudroot");
            m_rootObject.transform.SetParent(transform, false);
        }
        if (m_loadingScreen == null)
        {
            // The loading screen, as the game's HUD has it: a canvas group on its own canvas over the three progress panels, hidden.
            GameObject load = new GameObject("LoadingBlack", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            load.transform.SetParent(transform, false);
            m_loadingScreen = load.AddComponent<CanvasGroup>();
            (m_loadingProgress = new GameObject("LoadingProgress")).transform.SetParent(load.transform, false);
            (m_sleepingProgress = new GameObject("SleepingProgress")).transform.SetParent(load.transform, false);
            (m_teleportingProgress = new GameObject("TeleportingProgress")).transform.SetParent(load.transform, false);
            load.SetActive(false);
        }
    }
}

/// <summary>The sleep screen's text; m_dreamField shows the dream.</summary>
public class SleepText : MonoBehaviour
{
    public TMP_Text m_dreamField;
}

/// <summary>Messages shown to the player; each is written to standard output as "[message] text".</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    private void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string line = Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        System.Console.WriteLine((type == MessageType.Center ? "[message] " : "[message:topleft] ") + line);
    }
}

/// <summary>The game's input layer; src/ looks for its mouse delta by reflection and reads the raw axes when there is none.</summary>
public class ZInput
{
}

/// <summary>The player's mouse settings.</summary>
public class PlayerController : MonoBehaviour
{
    public static float m_mouseSens = 1f;
    public static bool m_invertMouse;
}
