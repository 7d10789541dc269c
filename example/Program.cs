// The host's part: does what BepInEx and the game do around the plugin, over the stand-ins in stubs/.
// Each argument is what the player or the server does next; after each, one line shows what the player sees.
using System;
using System.Collections.Generic;
using System.Linq;
using ServerQuickConnect;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class Host
{
    /// <summary>
    /// Replaced by each OpenMenu; Do, Screen and the tests act on whichever menu and ZNet were
    /// built last.
    /// </summary>
    public static FejdStartup Menu;
    public static ZNet Net;
    /// <summary>
    /// The object the plugin lives on; while it exists and is not destroyed it converts to true,
    /// which is what limits StartPlugin to a single start.
    /// </summary>
    private static GameObject _bepInEx;

    /// <summary>
    /// Looked up afresh from the current menu on every use, so after OpenMenu it points into the
    /// new tree rather than the destroyed one.
    /// </summary>
    public static Transform Entries => Menu.m_menuList.transform.Find("MenuEntries");

    /// <summary>
    /// Prints the screen once before any word, then echoes each word with "&gt; " and prints the
    /// screen after it; with the arguments "click ok", three screens appear.
    /// </summary>
    public static void Main(string[] args)
    {
        StartPlugin();
        OpenMenu();
        Console.WriteLine(Screen());
        foreach (string word in args)
        {
            Console.WriteLine("> " + word);
            Do(word);
            Console.WriteLine(Screen());
        }
    }

    /// <summary>Starts the plugin once, as BepInEx does.</summary>
    public static void StartPlugin()
    {
        if (_bepInEx)
            return;
        _bepInEx = new GameObject("BepInEx_Manager");
        // AddComponent runs the plugin's Awake at once, so config is bound and patches are applied
        // before any menu exists.
        _bepInEx.AddComponent<ServerQuickConnectPlugin>();
    }

    /// <summary>Loads the main menu in place of any loaded before.</summary>
    public static void OpenMenu()
    {
        // The old root then counts as false. The new FejdStartup's Awake points
        // FejdStartup.m_instance at the new menu, while ZNet's static host and status carry over
        // unchanged.
        if (Menu)
            UnityEngine.Object.Destroy(Menu.gameObject);
        var root = new GameObject("Menu");
        Net = root.AddComponent<ZNet>();
        Menu = root.AddComponent<FejdStartup>();
        // Builds Menu/MenuList/MenuEntries/Start game/Text, the path that Entries, ShownEntries
        // and Screen read.
        Menu.m_menuList = Child(root, "MenuList");
        GameObject startGame = Child(Child(Menu.m_menuList, "MenuEntries"), "Start game");
        // This listener is the only thing that prints "normal game", which a test uses to tell
        // whether a press reached the original entry's handler.
        startGame.AddComponent<Button>().onClick.AddListener(() => Console.WriteLine("The game would start a normal game."));
        TMP_Text text = Child(startGame, "Text").AddComponent<TMP_Text>();
        text.text = "Start game";
        // White, the colour a test expects the first entry to keep when the configured colour is
        // empty or does not parse.
        text.color = new Color(1, 1, 1, 1);
        // Called only after the tree is complete, so whatever runs with SetupGui finds MenuEntries
        // and the Start game template with its Text.
        Menu.SetupGui();
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.parent = parent.transform;
        return child;
    }

    /// <summary>
    /// Keeps sibling order and only entries that are themselves active; an entry that is present
    /// but hidden is neither listed nor clicked.
    /// </summary>
    private static IEnumerable<GameObject> ShownEntries() =>
        Enumerable.Range(0, Entries.childCount).Select(i => Entries.GetChild(i).gameObject).Where(e => e.activeSelf);

    public static void Do(string word)
    {
        switch (word)
        {
            case "click":
                // Presses the first shown entry only. With no shown entry or no Button, the null
                // converts to false; a non-interactable button is ignored, like a greyed-out one.
                Button button = ShownEntries().FirstOrDefault()?.GetComponent<Button>();
                if (button && button.interactable)
                    button.onClick.Invoke();
                break;
            case "ok":
                // Runs the top popup's callback without popping it here; with no popup, nothing
                // happens.
                UnifiedPopup.Shown.FirstOrDefault()?.m_okCallback();
                break;
            case "character": Menu.OnCharacterStart(); break;
            case "back": Menu.OnSelelectCharacterBack(); break;
            case "handshake": Net.RPC_ClientHandshake(); break;
            case "connected":
                // The status is set before RPC_PeerInfo so that anything reacting to peer info
                // already sees Connected.
                ZNet.m_connectionStatus = ZNet.ConnectionStatus.Connected;
                Net.RPC_PeerInfo();
                break;
            case "error": Net.RPC_Error(); break;
            case "connecterror": Menu.ShowConnectError(); break;
            // A peer marked as the server; OtherPeerOrNotConnectedKeepsJoin passes an unmarked one
            // instead.
            case "disconnect": Net.Disconnect(new ZNetPeer { m_server = true }); break;
            case "shutdown": Net.Shutdown(); break;
            case "menu": Menu.SetupGui(); break;
            default:
                // For example, "language=Portuguese_Brazilian" selects Portuguese_Brazilian, and
                // OnLanguageChange is then called so the menu can react.
                if (word.StartsWith("language="))
                {
                    Localization.instance.SetLanguage(word.Substring("language=".Length));
                    Menu.OnLanguageChange();
                }
                else
                    Console.WriteLine("Words: click ok character back handshake connected error connecterror " +
                        "disconnect shutdown menu language=NAME");
                break;
        }
    }

    /// <summary>
    /// Gives one line such as: menu: [Quick connect] [Start game]; quick connect: shown, clickable;
    /// popup: none; password: none; server host: none.
    /// </summary>
    public static string Screen()
    {
        // Each shown entry must have a child named Text carrying a TMP_Text, as the template has.
        IEnumerable<string> entries = ShownEntries().Select(e => "[" + e.transform.Find("Text").GetComponent<TMP_Text>().text + "]");
        Transform quick = Entries.Find("RD_QuickConnectButton");
        // The state is absent when MenuEntries has no direct child named RD_QuickConnectButton and
        // hidden when that child is inactive; otherwise the Button's interactable flag decides it.
        string button = !quick ? "absent" : !quick.gameObject.activeSelf ? "hidden"
            : quick.GetComponent<Button>().interactable ? "shown, clickable" : "shown, unclickable";
        // A Stack enumerates from the last pushed popup, so the topmost popup is the one
        // described.
        WarningPopup popup = UnifiedPopup.Shown.FirstOrDefault();
        return "menu: " + string.Join(" ", entries) + "; quick connect: " + button +
            "; popup: " + (popup == null ? "none" : popup.m_header + " \"" + popup.m_text + "\"") +
            "; password: " + (FejdStartup.ServerPassword ?? "none") + "; server host: " + (ZNet.m_serverHost ?? "none");
    }
}
