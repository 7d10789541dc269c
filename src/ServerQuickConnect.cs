/*
 * Adds a main-menu button that joins the configured dedicated server through the game's own join
 * flow, overriding the server password only for that attempt. QuickConnectMenu clones the "Start
 * game" entry when the menu is built, wires it to QuickConnectConnection.Start and disables it
 * while Busy is true. Start checks the host and port and sets Busy, then Join saves the current
 * password, applies the configured one and calls ProceedJoinRequest. Harmony hooks on the join
 * call, the handshake, errors, disconnect and shutdown call Finish or RestorePassword, which clear
 * Busy, put the password back and refresh the button. QuickConnectText supplies the popup messages
 * in English or Brazilian Portuguese.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


namespace ServerQuickConnect
{
    internal static class QuickConnectConnection
    {
        /// <summary>
        /// RestorePassword does nothing while this is false, so _savedPassword is only written back
        /// after Join has replaced the game's password.
        /// </summary>
        private static bool _passwordOverridden;
        private static string _savedPassword;
        private static string _password;
        private static ServerJoinData _server;

        /// <summary>
        /// Stays true from Start until Finish; it blocks a second Start and keeps the button
        /// non-interactable.
        /// </summary>
        internal static bool Busy { get; private set; }

        internal static void Start()
        {
            // Returns without a popup when quick connect is disabled in config or no menu instance
            // exists.
            if (Busy || !ServerQuickConnectPlugin.CE_QuickConnect_Enabled.Value || !FejdStartup.m_instance)
                return;

            string host = ServerQuickConnectPlugin.CE_QuickConnect_IP.Value?.Trim() ?? "";
            int port = ServerQuickConnectPlugin.CE_QuickConnect_Port.Value;
            // The range check keeps the ushort cast below from wrapping. A port of 0 or 70000
            // shows the "invalid" popup, and because Busy was never set there is nothing to undo.
            if (string.IsNullOrWhiteSpace(host) || port < 1 || port > ushort.MaxValue)
            {
                ShowError("invalid");
                return;
            }

            try
            {
                _password = ServerQuickConnectPlugin.CE_QuickConnect_Password.Value;
                Busy = true;
                QuickConnectMenu.Refresh();
                ServerQuickConnectPlugin.Log.LogInfo("Quick connect: joining " + host + ":" + port + ".");
                Join(new ServerJoinData(new ServerJoinDataDedicated(host, (ushort)port)));
            }
            catch (Exception ex) { Fail("error", ex); }
        }

        /// <summary>
        /// Stores the exact ServerJoinData object, since later checks compare by reference to
        /// recognise this attempt.
        /// </summary>
        private static void Join(ServerJoinData server)
        {
            _server = server;
            try
            {
                _savedPassword = FejdStartup.ServerPassword;
                // The flag is set before the password is replaced, so an exception after this
                // point still lets RestorePassword put the old value back.
                _passwordOverridden = true;
                // An empty config value becomes null, which is the same form RestorePassword
                // compares against.
                FejdStartup.ServerPassword = string.IsNullOrEmpty(_password) ? null : _password;
                ServerQuickConnectPlugin.Log.LogInfo("Quick connect: server available; opening native join.");
                FejdStartup startup = FejdStartup.m_instance;
                startup.ProceedJoinRequest(server);
                // If the game neither queued nor started this object, it dropped the request, so
                // the attempt ends at once.
                if (startup.m_queuedJoinServer != server && startup.m_joinServer != server)
                    Finish("Join request rejected by the game");
            }
            catch (Exception ex) { Fail("error", ex); }
        }

        /// <summary>
        /// Runs after the game's JoinServer and ignores joins that quick connect did not start. A
        /// pending scene-load invoke or an existing server host counts as progress; anything else
        /// ends the attempt.
        /// </summary>
        internal static void CheckNativeJoin(FejdStartup startup)
        {
            if (!Busy || startup.m_joinServer != _server)
                return;
            if (startup.IsInvoking("LoadMainSceneIfBackendSelected") || ZNet.HasServerHost())
                ServerQuickConnectPlugin.Log.LogInfo("Quick connect: native connection started.");
            else
                Finish("Native join did not start");
        }

        /// <summary>
        /// Can be called when no attempt is running: only the log line is skipped, and the state is
        /// still reset. This is why the hooks call it unconditionally.
        /// </summary>
        internal static void Finish(string reason)
        {
            if (Busy)
                ServerQuickConnectPlugin.Log.LogInfo("Quick connect: " + reason + ".");
            Busy = false;
            RestorePassword();
            _password = null;
            _server = ServerJoinData.None;
            QuickConnectMenu.Refresh();
        }

        /// <summary>
        /// Writes the saved password back only if the game still holds the value set in Join. A
        /// value changed elsewhere in the meantime is left in place.
        /// </summary>
        internal static void RestorePassword()
        {
            if (!_passwordOverridden)
                return;
            if (FejdStartup.ServerPassword == (string.IsNullOrEmpty(_password) ? null : _password))
                FejdStartup.ServerPassword = _savedPassword;
            _password = null;
            _savedPassword = null;
            _passwordOverridden = false;
        }

        /// <summary>
        /// Logs only the exception type name. Finish runs before the popup, so the button is
        /// already re-enabled when the message appears.
        /// </summary>
        private static void Fail(string reason, Exception error = null)
        {
            if (error != null)
                ServerQuickConnectPlugin.Log.LogWarning("Quick connect failed: " + error.GetType().Name);
            Finish(reason);
            ShowError(reason);
        }

        private static void ShowError(string reason) =>
            UnifiedPopup.Push(new WarningPopup("$error_failedconnect",
                QuickConnectText.Get(reason), () => UnifiedPopup.Pop(), true));

        [HarmonyPatch(typeof(FejdStartup), "JoinServer")]
        private static class FejdStartup_JoinServer_CheckNativeJoin
        {
            private static void Postfix(FejdStartup __instance) => CheckNativeJoin(__instance);

            /// <summary>
            /// Runs even when JoinServer throws. Returning the exception rethrows it after the
            /// cleanup.
            /// </summary>
            private static Exception Finalizer(Exception __exception)
            {
                if (__exception != null)
                    Finish("Native join threw an exception");
                return __exception;
            }
        }

        [HarmonyPatch(typeof(ZNet), "RPC_ClientHandshake")]
        private static class ZNet_RPC_ClientHandshake_RestorePassword
        {
            /// <summary>
            /// Ends the password override once the client handshake has run, while Busy stays set
            /// until the connection outcome is known.
            /// </summary>
            private static void Postfix() => RestorePassword();
        }

        [HarmonyPatch(typeof(FejdStartup), "OnSelelectCharacterBack")]
        private static class FejdStartup_OnSelelectCharacterBack_Finish
        {
            private static void Postfix() => Finish("Character selection cancelled");
        }

        [HarmonyPatch(typeof(FejdStartup), "ShowConnectError")]
        private static class FejdStartup_ShowConnectError_Finish
        {
            private static void Postfix() => Finish("Native connection error");
        }

        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static class ZNet_RPC_PeerInfo_FinishConnected
        {
            private static void Postfix()
            {
                // The peer-info RPC can arrive before the client is fully connected, so only the
                // Connected status ends the attempt as a success.
                if (ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected)
                    Finish("Connected");
            }
        }

        [HarmonyPatch(typeof(ZNet), "RPC_Error")]
        private static class ZNet_RPC_Error_Finish
        {
            private static void Postfix() => Finish("Network rejected the connection");
        }

        [HarmonyPatch(typeof(ZNet), "Disconnect")]
        private static class ZNet_Disconnect_Finish
        {
            /// <summary>
            /// Only losing the server peer ends the attempt; other peers are ignored.
            /// </summary>
            private static void Prefix(ZNetPeer peer)
            {
                if (peer.m_server)
                    Finish("Disconnected from server");
            }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class ZNet_Shutdown_Finish
        {
            private static void Prefix() => Finish("Network shutdown");
        }
    }

    internal static class QuickConnectText
    {
        /// <summary>
        /// The keys match the reason strings passed to ShowError.
        /// </summary>
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            ["invalid"] = "Check the configured server address and port.",
            ["error"] = "Could not start the connection. Check the log."
        };

        private static readonly Dictionary<string, string> PortugueseBrazilian = new Dictionary<string, string>
        {
            ["invalid"] = "Verifique o endereço e a porta do servidor na configuração.",
            ["error"] = "Não foi possível iniciar a conexão. Consulte o log."
        };

        internal static string Get(string key)
        {
            // Only "Portuguese_Brazilian" selects the second table; any other language, or no
            // Localization instance, gives English.
            Dictionary<string, string> dict = Localization.instance != null &&
                Localization.instance.GetSelectedLanguage() == "Portuguese_Brazilian"
                ? PortugueseBrazilian : English;
            // An unknown key is returned unchanged, for example Get("timeout") returns "timeout".
            return dict.TryGetValue(key, out string text) ? text : key;
        }
    }

    internal static class QuickConnectMenu
    {
        /// <summary>
        /// A single clone is kept across menu rebuilds. Unity's null check reports false once the
        /// object is destroyed, which leads ApplyButton to make a new clone.
        /// </summary>
        private static GameObject _quickConnectButton;
        private static string ButtonText => ServerQuickConnectPlugin.CE_QuickConnect_ButtonText.Value;

        internal static void Refresh()
        {
            if (!_quickConnectButton)
                return;
            // Refresh also hides the button when quick connect is disabled in config.
            _quickConnectButton.SetActive(ServerQuickConnectPlugin.CE_QuickConnect_Enabled.Value);
            SetButtonText(_quickConnectButton, ButtonText);
            Button button = FindButton(_quickConnectButton);
            if (button)
                button.interactable = !QuickConnectConnection.Busy;
        }

        private static Button FindButton(GameObject go)
        {
            Button button = go.GetComponent<Button>();
            // Includes inactive children, so a button nested under a disabled child is still
            // found.
            return button ? button : go.GetComponentInChildren<Button>(true);
        }

        internal static void ApplyButton(FejdStartup fs)
        {
            if (!fs || !fs.m_menuList)
                return;
            if (_quickConnectButton)
            {
                SetButtonText(_quickConnectButton, ButtonText);
                Button existingButton = FindButton(_quickConnectButton);
                if (existingButton)
                {
                    // The listeners are replaced rather than added to, so Start is never wired
                    // twice when the menu is set up again.
                    existingButton.onClick = new Button.ButtonClickedEvent();
                    existingButton.onClick.AddListener(QuickConnectConnection.Start);
                    existingButton.interactable = !QuickConnectConnection.Busy;
                }
                _quickConnectButton.transform.SetSiblingIndex(0);
                return;
            }

            // If this entry is missing from the menu hierarchy, no button is added.
            Transform startGame = fs.m_menuList.transform.Find("MenuEntries/Start game");
            if (!startGame)
                return;
            Button template = startGame.GetComponent<Button>();
            if (!template || !template.transform.parent)
                return;
            // The clone is parented to the same menu list and keeps its local layout because
            // worldPositionStays is false.
            GameObject clone = UnityEngine.Object.Instantiate(template.gameObject,
                template.transform.parent, false);
            clone.name = "RD_QuickConnectButton";
            clone.SetActive(true);
            Button button = FindButton(clone);
            if (!button)
            {
                UnityEngine.Object.Destroy(clone);
                return;
            }

            // The cloned onClick would still carry the "Start game" handlers, so it is replaced
            // with an empty event.
            button.onClick = new Button.ButtonClickedEvent();
            button.navigation = template.navigation;
            button.transition = template.transition;
            button.interactable = !QuickConnectConnection.Busy;
            button.onClick.AddListener(QuickConnectConnection.Start);
            SetButtonText(clone, ButtonText);
            clone.transform.SetSiblingIndex(0);
            _quickConnectButton = clone;
        }

        private static void SetButtonText(GameObject go, string text)
        {
            // Both the legacy Text and TMP_Text components are handled, because the child named
            // "Text" may carry either one.
            Transform textTransform = go.transform.Find("Text");
            if (!textTransform)
                return;
            bool hasButtonColor = TryGetButtonColor(out Color buttonColor);
            Text uiText = textTransform.GetComponent<Text>();
            if (uiText)
            {
                uiText.text = text;
                if (hasButtonColor)
                    uiText.color = buttonColor;
            }
            TMP_Text tmp = textTransform.GetComponent<TMP_Text>();
            if (tmp)
            {
                tmp.text = text;
                if (hasButtonColor)
                {
                    tmp.color = buttonColor;
                    tmp.faceColor = buttonColor;
                    // A vertex gradient would override the face colour, so it is turned off.
                    tmp.enableVertexGradient = false;
                }
                // Rebuilds the mesh so the new text and colour show at once.
                tmp.ForceMeshUpdate(true, true);
            }
        }

        private static bool TryGetButtonColor(out Color color)
        {
            color = default;
            string colorValue = ServerQuickConnectPlugin.CE_QuickConnect_ButtonColor.Value?.Trim() ?? "";
            // An empty value keeps the template's colour. Values such as "#FF8800" or "red" parse;
            // an unparsable value also keeps the template colour.
            return colorValue.Length > 0 && ColorUtility.TryParseHtmlString(colorValue, out color);
        }

        [HarmonyPatch(typeof(FejdStartup), "SetupGui")]
        private static class FejdStartup_SetupGui_AddButton
        {
            private static void Postfix(FejdStartup __instance)
            {
                // Rebuilding the menu ends any pending attempt, which clears a stale Busy and
                // restores the password before the button is wired.
                QuickConnectConnection.Finish("Main menu initialized");
                if (ServerQuickConnectPlugin.CE_QuickConnect_Enabled.Value)
                    ApplyButton(__instance);
            }
        }

        [HarmonyPatch(typeof(FejdStartup), "OnLanguageChange")]
        private static class FejdStartup_OnLanguageChange_RefreshButton
        {
            /// <summary>
            /// Reapplies the configured text and colour after the game's language change handler
            /// has run.
            /// </summary>
            private static void Postfix() => Refresh();
        }
    }
}
