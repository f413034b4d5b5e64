using System;
using System.Linq;
using UnityEngine;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace DrataZa;

/// <summary>
/// With Late Join Now: its level-change cleanup prefix, looked up by name
/// in the loaded plugin, runs only on a real level change - never while the
/// run is restarting, and then only in the menu level or on the host or in
/// singleplayer.
/// </summary>
internal static class LateJoinFix
{
    /// <summary>
    /// Read access to RunManager's restarting field; set in Apply before the patch goes on.
    /// </summary>
    private static AccessTools.FieldRef<RunManager, bool> restarting;

    internal static void Apply(Harmony harmony)
    {
        try
        {
            // Without Late Join Now loaded, nothing is patched.
            if (!Chainloader.PluginInfos.TryGetValue("zichen.latejoinnow", out var info)) return;
            // The first static method with this name in any of the plugin's types is the only one
            // patched.
            var cleanUp = info.Instance.GetType().Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                .FirstOrDefault(m => m.Name == "RunManagerChangeLevelPrefix");
            if (cleanUp == null) { Plugin.Log.LogWarning("Late Join Now cleanup not found; no fix applied."); return; }
            restarting = AccessTools.FieldRefAccess<RunManager, bool>("restarting");
            harmony.Patch(cleanUp, prefix: new HarmonyMethod(typeof(LateJoinFix), nameof(OnlyOnRealChange)));
            Plugin.Log.LogInfo("Late Join Now level-change fix ready.");
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Late Join Now fix failed: {e.Message}"); }
    }

    private static bool OnlyOnRealChange()
    {
        try
        {
            var run = RunManager.instance;
            if (run == null) return true;          // no run manager: let the cleanup run
            // Returning false skips the cleanup.
            if (restarting.Invoke(run)) return false;
            // Outside the menu level, a client that is not the host skips it too.
            return SemiFunc.MenuLevel() || SemiFunc.IsMasterClientOrSingleplayer();
        }
        catch { return true; }                     // on error, let the cleanup run
    }
}
