using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace DrataZa;

/// <summary>
/// Turns down the background sound loops of the levels named in the settings,
/// to the set percentage, without turning down any of the game's other sounds.
/// </summary>
internal static class QuietSounds
{
    private static HashSet<string> maps;
    /// <summary>
    /// Kept for the whole session, so a preset used again in a later round is not turned down a
    /// second time.
    /// </summary>
    private static readonly HashSet<int> done = new();

    internal static void Apply(Harmony harmony)
    {
        try
        {
            maps = new HashSet<string>(
                Plugin.QuietSoundsIn.Value.Split(',').Select(n => n.Trim()).Where(n => n.Length > 0),
                StringComparer.OrdinalIgnoreCase);
            // With no level listed, or at 100% or more, the patch is never applied.
            if (maps.Count == 0 || Plugin.QuietSoundsVolume.Value >= 100) return;
            harmony.Patch(AccessTools.Method(typeof(AmbienceLoop), "Setup"),
                prefix: new HarmonyMethod(typeof(QuietSounds), nameof(Starting)));
            Plugin.Log.LogInfo($"Quiet sounds ready: background sound at {Plugin.QuietSoundsVolume.Value}% in {string.Join(", ", maps)}.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Quiet sounds failed: " + e.Message);
        }
    }

    /// <summary>
    /// Runs whenever a sound loop is set up, and turns down each of the current
    /// level's sound presets once.
    /// </summary>
    private static void Starting()
    {
        try
        {
            // A prefix, so the presets are already turned down when Setup reads them.
            var level = LevelGenerator.Instance?.Level;
            if (level == null || level.AmbiencePresets == null || !maps.Contains(level.name)) return;
            var quiet = Plugin.QuietSoundsVolume.Value / 100f;
            foreach (var preset in level.AmbiencePresets)
            {
                if (preset == null) continue;
                // Each loop once is enough: Setup may be run again.
                if (!done.Add(preset.GetInstanceID())) continue;
                // The preset itself is changed, so the lower volume stays for every later loop
                // that uses it; for example 0.8 at 50% becomes 0.4.
                preset.loopVolume *= quiet;
                foreach (var breaker in preset.breakers ?? new List<LevelAmbienceBreaker>()) breaker.volume *= quiet;
                Plugin.Log.LogInfo($"Quiet sounds: {level.name}: {preset.name} turned down to {Plugin.QuietSoundsVolume.Value}%.");
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Quiet sounds: " + e.Message);
        }
    }
}
