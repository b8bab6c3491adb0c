/*
 * Identity constants used by the plugin attribute and by log messages.
 */
namespace AfkEyes
{
    public static class PluginInfo
    {
        public const string PLUGIN_GUID = "yo.AfkEyes";
        public const string PLUGIN_NAME = "AfkEyes";
        public const string PLUGIN_VERSION = "0.1.0";
    }
}
