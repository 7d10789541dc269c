/*
 * Drives the plugin through the example host with xUnit, using one new menu per test and a single
 * plugin start for the whole run. The static constructor moves into a new temporary folder, seeds
 * the config file with port 2457 and starts the plugin, recording the file and the port right
 * after binding. Each instance constructor then resets every config entry and the game's static
 * password, server host, connection status, popups and language before opening a new menu. Tests
 * act through Host.Do words and check the line Host.Screen renders. Parallel runs are turned off
 * because all of this state is static and shared.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;
using static ServerQuickConnect.ServerQuickConnectPlugin;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test opens a new menu in the example's host; the plugin starts once, in a new game folder.</summary>
public class QuickConnectTests
{
    /// <summary>
    /// Captured once, before any instance constructor overwrites the port with 2456 and rewrites
    /// the file.
    /// </summary>
    private static readonly string ConfigAtStart;
    private static readonly int PortAtStart;
    /// <summary>
    /// What #FFD700 parses to: FF gives 1, D7 gives 215/255, 00 gives 0, and six digits get an
    /// alpha of FF, so 1.
    /// </summary>
    private static readonly Color Gold = new Color(1, 215 / 255f, 0, 1);
    private readonly StringWriter _console = new StringWriter();

    static QuickConnectTests()
    {
        // A new folder, so the relative BepInEx/config path resolves there and no file from an
        // earlier run is read.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        string path = Path.Combine("BepInEx", "config", GUID + ".cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Only Port is given, so Bind reads 2457 for it while the other keys take their defaults
        // and get written out by the save.
        File.WriteAllText(path, "[QuickConnect]\nPort = 2457\n");
        Host.StartPlugin();
        ConfigAtStart = File.ReadAllText(path);
        PortAtStart = CE_QuickConnect_Port.Value;
    }

    public QuickConnectTests()
    {
        Console.SetOut(_console);
        // Each set rewrites the config file; together these form the baseline that every test
        // changes from.
        CE_QuickConnect_Enabled.Value = true;
        CE_QuickConnect_IP.Value = "127.0.0.1";
        CE_QuickConnect_Port.Value = 2456;
        CE_QuickConnect_Password.Value = "secret";
        CE_QuickConnect_ButtonText.Value = "Quick connect";
        CE_QuickConnect_ButtonColor.Value = "#FFD700";
        // A password from before any join, so "password: earlier" on screen shows it was put back
        // after a join ended.
        FejdStartup.ServerPassword = "earlier";
        ZNet.m_serverHost = null;
        ZNet.m_connectionStatus = ZNet.ConnectionStatus.None;
        UnifiedPopup.Shown.Clear();
        Localization.instance.SetLanguage("English");
        Host.OpenMenu();
    }

    /// <summary>
    /// Reads the first child of MenuEntries whether shown or not; the tests expect the quick
    /// connect entry to be placed there.
    /// </summary>
    private static TMP_Text FirstEntryText => Host.Entries.GetChild(0).Find("Text").GetComponent<TMP_Text>();

    private static void Sees(string text) => Assert.Contains(text, Host.Screen());

    [Fact]
    public void StartBindsConfigAndPatches()
    {
        Assert.Equal(2457, PortAtStart);
        // Empty values come out as "IP = " because the save writes key, " = " and value, with a
        // newline after each line.
        foreach (string line in new[] { "Enabled = True", "IP = ", "Port = 2457", "Password = ", "ButtonText = Quick connect", "ButtonColor = " })
            Assert.Contains(line + Environment.NewLine, ConfigAtStart);
        Assert.Equal(10, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(GUID)));
    }

    [Fact]
    public void ButtonClonedFirstAndReusedWithoutStacking()
    {
        // A click that fails at once shows each handler that runs, before and after the menu is set up again.
        CE_QuickConnect_IP.Value = "";
        Host.Do("click");
        Host.Do("ok");
        Host.Do("menu");
        Host.Do("click");
        // After a second SetupGui, exactly one quick connect entry still precedes Start game, so
        // the entry was reused rather than added again.
        Sees("menu: [Quick connect] [Start game]; quick connect: shown, clickable;");
        Assert.Equal(Gold, FirstEntryText.color);
        // Two clicks and one ok leave one popup, so each click pushed one and the ok removed one.
        Assert.Single(UnifiedPopup.Shown);
        // The press reached only the quick connect handler and never the cloned template's
        // listener.
        Assert.DoesNotContain("normal game", _console.ToString());
    }

    [Theory]
    [InlineData("")]
    [InlineData("gold")]
    public void BadColourKeepsTemplates(string colour)
    {
        CE_QuickConnect_ButtonColor.Value = colour;
        Host.OpenMenu();
        Assert.Equal(new Color(1, 1, 1, 1), FirstEntryText.color);
    }

    [Fact]
    public void DisabledShowsNoButton()
    {
        CE_QuickConnect_Enabled.Value = false;
        Host.OpenMenu();
        // Absent rather than hidden: with the setting off when the menu is set up, no entry is
        // made.
        Sees("menu: [Start game]; quick connect: absent;");
    }

    [Theory]
    [InlineData("secret", "password: secret;")]
    [InlineData("", "password: none;")]
    public void ClickQueuesJoin(string password, string seen)
    {
        CE_QuickConnect_Password.Value = password;
        Host.Do("click");
        Assert.Equal("127.0.0.1:2456", Host.Menu.m_queuedJoinServer.ToString());
        // After a click the button stays unclickable, and an empty configured password leaves
        // ServerPassword null, shown as none.
        Sees("shown, unclickable; popup: none; " + seen);
    }

    [Theory]
    [InlineData("", 2456)]
    [InlineData("127.0.0.1", 70000)]
    public void BadAddressWarns(string ip, int port)
    {
        CE_QuickConnect_IP.Value = ip;
        CE_QuickConnect_Port.Value = port;
        Host.Do("click");
        Sees("popup: $error_failedconnect \"Check the configured server address and port.\"; password: earlier;");
        // No join was queued, since ServerJoinData.None gives a null string; the password stays at
        // its baseline.
        Assert.Null(Host.Menu.m_queuedJoinServer.ToString());
    }

    /// <summary>
    /// As a Harmony prefix, returning false skips the original method.
    /// </summary>
    private static bool Skip() => false;

    private static void Throw() => throw new InvalidOperationException("test");

    [Theory]
    [InlineData("ProceedJoinRequest", nameof(Skip), "popup: none")]
    [InlineData("ProceedJoinRequest", nameof(Throw), "Could not start the connection. Check the log.")]
    [InlineData("JoinServer", nameof(Skip), "popup: none")]
    [InlineData("JoinServer", nameof(Throw), "popup: none")]
    public void FailedJoinEnds(string method, string prefix, string popup)
    {
        var harmony = new Harmony("tests");
        harmony.Patch(AccessTools.Method(typeof(FejdStartup), method), new HarmonyMethod(typeof(QuickConnectTests), prefix));
        try
        {
            Host.Do("click");
            Exception thrown = Record.Exception(() => Host.Do("character"));
            // Only a failure inside JoinServer reaches the caller of "character"; a throw in
            // ProceedJoinRequest comes back as a popup instead.
            Assert.Equal(method == "JoinServer" && prefix == nameof(Throw), thrown is InvalidOperationException);
            // In all four cases the join ends: the button is clickable again and the earlier
            // password is back.
            Sees("shown, clickable");
            Sees(popup);
            Sees("password: earlier;");
        }
        finally
        {
            // Removes only the "tests" owner's patches, so the plugin's own patches stay for later
            // tests.
            harmony.UnpatchAll("tests");
        }
    }

    [Fact]
    public void ConnectedEndsJoin()
    {
        Host.Do("click");
        Host.Do("character");
        Host.Do("handshake");
        // The handshake alone keeps the join open; JoinServer has already set the server host to
        // the queued address.
        Sees("shown, unclickable; popup: none; password: earlier; server host: 127.0.0.1:2456");
        Host.Do("connected");
        Sees("shown, clickable");
    }

    [Theory]
    [InlineData("back")]
    [InlineData("connecterror")]
    [InlineData("error")]
    [InlineData("disconnect")]
    [InlineData("shutdown")]
    [InlineData("menu")]
    public void EventEndsJoin(string word)
    {
        Host.Do("click");
        Host.Do(word);
        Sees("shown, clickable; popup: none; password: earlier;");
    }

    [Fact]
    public void OtherPeerOrNotConnectedKeepsJoin()
    {
        Host.Do("click");
        // A peer not marked as the server, and peer info while the status is still None, both
        // leave the join running with the configured password.
        Host.Net.Disconnect(new ZNetPeer());
        Host.Net.RPC_PeerInfo();
        Sees("shown, unclickable; popup: none; password: secret;");
    }

    [Fact]
    public void NewerPasswordKept()
    {
        Host.Do("click");
        FejdStartup.ServerPassword = "typed";
        Host.Do("handshake");
        // A password set after the click survives the handshake instead of being replaced by the
        // earlier one.
        Sees("password: typed;");
    }

    [Fact]
    public void WarningInPortugueseOnlyForPortugueseBrazilian()
    {
        CE_QuickConnect_IP.Value = "";
        Host.Do("language=Portuguese");
        Host.Do("click");
        // Plain Portuguese still gets the English warning; only Portuguese_Brazilian gets the
        // translated one.
        Sees("Check the configured server address and port.");
        Host.Do("ok");
        Host.Do("language=Portuguese_Brazilian");
        Host.Do("click");
        Sees("Verifique o endereço e a porta do servidor na configuração.");
    }

    [Fact]
    public void LanguageChangeRefreshes()
    {
        CE_QuickConnect_ButtonText.Value = "Join the server";
        CE_QuickConnect_Enabled.Value = false;
        // The language change re-reads config, so the existing entry takes the new text and, now
        // disabled, is hidden rather than removed.
        Host.Do("language=English");
        Assert.Equal("Join the server", FirstEntryText.text);
        Sees("quick connect: hidden");
    }
}
