using BepInEx.Configuration;
using HarmonyLib;
using System.Reflection;

namespace DrataZa;

/// <summary>
/// Turns REPOLib's two developer mode settings off whenever the player is in a
/// multiplayer game, and back on once they are not.
///
/// The values are changed without being saved, so the config file keeps what
/// the player chose.
/// </summary>
internal static class DevMode
{
    private static bool looked;
    private static ConfigEntry<bool> dev;
    private static ConfigEntry<bool> vanilla;
    private static bool devWasOn;
    private static bool vanillaWasOn;

    internal static void Tick()
    {
        // Looked up only once; without REPOLib both entries stay null and nothing is changed.
        if (!looked)
        {
            looked = true;
            var mod = AccessTools.TypeByName("REPOLib.ConfigManager");
            dev = mod?.GetProperty("DeveloperMode", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(null) as ConfigEntry<bool>;
            vanilla = mod?.GetProperty("VanillaDeveloperMode", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(null) as ConfigEntry<bool>;
        }

        if (Game.InMultiplayer())
        {
            // Runs on every tick, so a switch turned on again during a multiplayer game is turned
            // off again at once.
            if (dev != null && dev.Value) { devWasOn = true; SetQuiet(dev, false); }
            if (vanilla != null && vanilla.Value) { vanillaWasOn = true; SetQuiet(vanilla, false); }
        }
        else
        {
            // Only settings this turned off are turned back on.
            if (devWasOn) { devWasOn = false; SetQuiet(dev, true); }
            if (vanillaWasOn) { vanillaWasOn = false; SetQuiet(vanilla, true); }
        }
    }

    /// <summary>Sets it without writing it through to the players' config file.</summary>
    private static void SetQuiet(ConfigEntry<bool> entry, bool value)
    {
        var file = entry.ConfigFile;
        // The previous save setting is restored in finally, even when setting the value throws.
        var save = file.SaveOnConfigSet;
        file.SaveOnConfigSet = false;
        try { entry.Value = value; }
        finally { file.SaveOnConfigSet = save; }
    }
}
