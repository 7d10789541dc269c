/*
 * Registers the plugin with BepInEx and, in Awake, stores its logger, binds six settings in the
 * QuickConnect section of its config file and then applies every Harmony patch found in its own
 * assembly. The patches are owned by the GUID. The logger and config entries are static so that
 * the patch code can reach them without an instance. They stay unset until Awake has run. Binding
 * comes before PatchAll, so every entry already holds a value by the time any patched method can
 * run.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace ServerQuickConnect
{
    [BepInPlugin(GUID, "ServerQuickConnect", "1.0.0")]
    public class ServerQuickConnectPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also names the config file the base class opens
        /// (BepInEx/config/RD.ServerQuickConnect.cfg), and is the Harmony owner ID that the tests
        /// count patches by.
        /// </summary>
        internal const string GUID = "RD.ServerQuickConnect";
        private const string Section = "QuickConnect";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> CE_QuickConnect_Enabled;
        internal static ConfigEntry<string> CE_QuickConnect_IP;
        internal static ConfigEntry<int> CE_QuickConnect_Port;
        internal static ConfigEntry<string> CE_QuickConnect_Password;
        internal static ConfigEntry<string> CE_QuickConnect_ButtonText;
        internal static ConfigEntry<string> CE_QuickConnect_ButtonColor;

        private void Awake()
        {
            Log = Logger;
            CE_QuickConnect_Enabled = Config.Bind(Section, "Enabled", true, "Show the quick connect button.");
            CE_QuickConnect_IP = Config.Bind(Section, "IP", "", "Address of the dedicated server.");
            CE_QuickConnect_Port = Config.Bind(Section, "Port", 2456, "Port of the server, 1 to 65535.");
            CE_QuickConnect_Password = Config.Bind(Section, "Password", "", "Password of the server; empty for none.");
            CE_QuickConnect_ButtonText = Config.Bind(Section, "ButtonText", "Quick connect", "Text of the button.");
            CE_QuickConnect_ButtonColor = Config.Bind(Section, "ButtonColor", "", "Text colour such as #FFD700; empty keeps the menu's.");
            new Harmony(GUID).PatchAll(typeof(ServerQuickConnectPlugin).Assembly);
        }
    }
}
