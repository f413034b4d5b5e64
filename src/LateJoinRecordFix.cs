using System;
using UnityEngine;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace DrataZa;

/// <summary>
/// With Late Join Now: the plugin keeps a record of the rooms whose
/// connections it has applied. Clear that record at every level start,
/// so each new level is set up fresh.
/// </summary>
internal static class LateJoinRecordFix
{
    private static System.Collections.IDictionary record;
    private static System.Reflection.MethodInfo reset;

    internal static void Apply(Harmony harmony)
    {
        try
        {
            if (!Plugin.LateJoinRecordClear.Value) return;
            if (!Chainloader.PluginInfos.TryGetValue("zichen.latejoinnow", out var info)) return;
            var hooks = info.Instance.GetType().Assembly.GetType("Zichen_LateJoinNow.LateJoinNowHooks");
            // The dictionary is read once here; Clear reads its Count only for the log.
            record = hooks == null ? null : AccessTools.Field(hooks, "_moduleConnApplied")?.GetValue(null) as System.Collections.IDictionary;
            reset = hooks == null ? null : AccessTools.Method(hooks, "ResetModuleConnApplied");
            if (record == null || reset == null) { Plugin.Log.LogWarning("Late Join Now room record not found; no fix applied."); return; }
            // As a prefix it clears the record before the level is generated.
            harmony.Patch(AccessTools.Method(typeof(LevelGenerator), "Start"),
                prefix: new HarmonyMethod(typeof(LateJoinRecordFix), nameof(Clear)));
            Plugin.Log.LogInfo("Late Join Now room record fix ready: cleared at every level start.");
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Late Join Now room record fix failed: {e.Message}"); }
    }

    private static void Clear()
    {
        // The count is taken before the reset so the log shows how many rooms were dropped; an
        // empty record logs nothing.
        try { var were = record.Count; reset.Invoke(null, null); if (were > 0) Plugin.Log.LogInfo($"Late Join Now room record cleared ({were} rooms)."); }
        catch (Exception e) { Plugin.Log.LogWarning($"Late Join Now room record: {e.Message}"); }
    }
}
