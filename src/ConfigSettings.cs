/*
 * Registers three settings in the AfkEyes section of the plugin's config file. Plugin calls Bind
 * once at load, and AfkEyesBehavior reads the entries every frame.
 */
using BepInEx.Configuration;

namespace AfkEyes
{
    public static class ConfigSettings
    {
        public static ConfigEntry<bool> Enabled { get; private set; }
        public static ConfigEntry<float> AfkSeconds { get; private set; }
        public static ConfigEntry<int> ClosedEyesIndex { get; private set; }

        public static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("AfkEyes", "Enabled", true,
                "Pone el gesto vainilla de ojos cerrados tras el tiempo AFK configurado.");
            // Limited to 10–600 seconds.
            AfkSeconds = config.Bind("AfkEyes", "AfkSeconds", 60f,
                new ConfigDescription("Segundos sin input (teclas, mouse, scroll) antes de cerrar los ojos. Solo en niveles con enemigos.",
                    new AcceptableValueRange<float>(10f, 600f)));
            // Any value from 0 to 20 skips name detection; -1 lets ResolveIndex search the
            // expression names.
            ClosedEyesIndex = config.Bind("AfkEyes", "ClosedEyesIndex", -1,
                new ConfigDescription("-1 = detectar el gesto por nombre (sleep/closed/shut). Si la deteccion falla (ver log), fijar el indice manual.",
                    new AcceptableValueRange<int>(-1, 20)));
        }
    }
}
