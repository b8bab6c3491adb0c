/*
 * Loaded by BepInEx: binds the config, creates the log source and builds one hidden, persistent
 * GameObject that carries both the AFK behaviour and the networking component.
 */
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace AfkEyes
{
    [BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
    [BepInProcess("REPO.exe")]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance { get; private set; }
        private static ManualLogSource logSource;

        private void Awake()
        {
            Instance = this;
            ConfigSettings.Bind(Config);
            // Log depends on this source, so nothing may log before this line runs.
            logSource = BepInEx.Logging.Logger.CreateLogSource(PluginInfo.PLUGIN_NAME);

            var host = new GameObject("AfkEyes");
            // Keeps both components alive across scene loads.
            DontDestroyOnLoad(host);
            host.hideFlags = HideFlags.HideAndDontSave;
            host.AddComponent<AfkEyesBehavior>();
            host.AddComponent<AfkEyesNetworking>();

            Log(PluginInfo.PLUGIN_NAME + " v" + PluginInfo.PLUGIN_VERSION + " loaded | Enabled=" + ConfigSettings.Enabled.Value);
        }

        public static void Log(string message)
        {
            logSource.LogInfo(message);
        }
    }
}
