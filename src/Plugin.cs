using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using OnTogetherMods.Shared;
using UnityEngine;

namespace CardTable
{
    // BepInEx entry point for the Card Table. Harmony patches the game for the
    // icon bar and for keeping clicks on the window, and a companion object
    // owns the window itself.
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "cylatec.ontogether.cardtable";
        public const string PluginName = "Card Table";
        public const string PluginVersion = "0.2.0";

        internal static ManualLogSource Log;
        internal static Settings Settings;

        private GameObject _host;

        // The icon bar and the window go up once and stay for the session.
        private void Awake()
        {
            // Log and Settings are set before patching and before the window is made, so neither
            // finds them unset.
            Log = Logger;
            Settings = new Settings(Config);
            FishLog.Info = Logger.LogInfo;
            FishLog.Warn = Logger.LogWarning;

            new Harmony(PluginGuid).PatchAll();
            IconBar.Patch();

            _host = new GameObject("CardTable");
            // HideAndDontSave keeps the host out of the hierarchy and out of saved scenes.
            // DontDestroyOnLoad keeps it across scene loads.
            _host.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(_host);
            _host.AddComponent<TableWindow>();

            Log.LogInfo(PluginName + " " + PluginVersion + " loaded. Click the cards icon to play.");
        }

        private void OnDestroy()
        {
            // Destroying the host takes the window component with it.
            if (_host != null)
            {
                Destroy(_host);
            }
        }
    }
}
