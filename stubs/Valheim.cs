// Stand-in for the game's assembly_valheim, which cannot be had here: its plain part of a join. No server
// is reached; ZNet's connection status is set by the host's part.
using System;
using System.Collections.Generic;
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup m_instance;
    public static string ServerPassword;
    public GameObject m_menuList;
    public ServerJoinData m_queuedJoinServer;
    public ServerJoinData m_joinServer;

    private void Awake() => m_instance = this;

    /// <summary>
    /// Builds nothing here, unlike the game, where this sets up the main menu's interface.
    /// </summary>
    public void SetupGui() { }

    public void OnLanguageChange() { }

    /// <summary>Queues the join; the game shows character selection next.</summary>
    public void ProceedJoinRequest(ServerJoinData server) => m_queuedJoinServer = server;

    public void OnCharacterStart()
    {
        m_joinServer = m_queuedJoinServer;
        m_queuedJoinServer = ServerJoinData.None;
        JoinServer();
    }

    private void JoinServer()
    {
        ZNet.m_serverHost = m_joinServer.ToString();
        Invoke("LoadMainSceneIfBackendSelected", 1f);
    }

    public void OnSelelectCharacterBack() => m_queuedJoinServer = ServerJoinData.None;

    public void ShowConnectError() { }
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connected }

    public static string m_serverHost;
    public static ConnectionStatus m_connectionStatus;

    public static bool HasServerHost() => m_serverHost != null;

    public static ConnectionStatus GetConnectionStatus() => m_connectionStatus;

    public void RPC_ClientHandshake() { }

    public void RPC_PeerInfo() { }

    public void RPC_Error() { }

    public void Disconnect(ZNetPeer peer) { }

    public void Shutdown() { }
}

public class ZNetPeer
{
    public bool m_server;
}

public class ServerJoinDataDedicated
{
    private readonly string _address;

    public ServerJoinDataDedicated(string host, ushort port) => _address = host + ":" + port;

    public override string ToString() => _address;
}

public struct ServerJoinData
{
    public static readonly ServerJoinData None;
    private readonly ServerJoinDataDedicated _dedicated;

    public ServerJoinData(ServerJoinDataDedicated dedicated) => _dedicated = dedicated;

    public static bool operator ==(ServerJoinData a, ServerJoinData b) => a.ToString() == b.ToString();

    public static bool operator !=(ServerJoinData a, ServerJoinData b) => !(a == b);

    public override bool Equals(object obj) => obj is ServerJoinData other && this == other;

    public override int GetHashCode() => ToString()?.GetHashCode() ?? 0;

    public override string ToString() => _dedicated?.ToString();
}

public static class UnifiedPopup
{
    public static readonly Stack<WarningPopup> Shown = new Stack<WarningPopup>();

    public static void Push(WarningPopup popup) => Shown.Push(popup);

    public static void Pop() => Shown.Pop();
}

public class WarningPopup
{
    public readonly string m_header, m_text;
    public readonly Action m_okCallback;

    /// <summary>
    /// localizeText is ignored and the text is stored as given, so tokens such as
    /// $error_failedconnect stay unlocalized, unlike the game.
    /// </summary>
    public WarningPopup(string header, string text, Action okCallback, bool localizeText)
    {
        m_header = header;
        m_text = text;
        m_okCallback = okCallback;
    }
}

public class Localization
{
    private string _language = "English";

    public static Localization instance { get; } = new Localization();

    public string GetSelectedLanguage() => _language;

    public void SetLanguage(string language) => _language = language;
}
