/*
 * Two Harmony postfixes share the steps map and the Shape method. Found runs after each Voodoo's
 * Awake: it reshapes that Voodoo's ambient speakers at once and records its walking sounds in
 * steps. Played runs after every Sound.Play in the game, and only sounds found in steps get their
 * returned speaker reshaped. Apply must succeed for either patch to exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace DrataZa;

/// <summary>
/// Voodoo from Wesley's Enemies: when it wakes, its ambient speakers get a
/// fully 3D custom fade that reaches the configured number of rooms, and
/// its footstep and move sounds get the same fade each time they play.
/// The game's wall muffle on those speakers is set up again afterwards.
/// </summary>
internal static class VoodooFix
{
    private const float RoomSize = 15f;          // length of one level piece
    /// <summary>
    /// Read on each use, so every Shape call takes the current setting; with 4 rooms the reach is 4
    /// × 15 = 60 m.
    /// </summary>
    private static float Reach => Plugin.VoodooRooms.Value * RoomSize;
    /// <summary>
    /// Keys are fractions of maxDistance. At a 60 m reach the sound is full up to 2.4 m, at 0.15 by
    /// 30 m, and silent at 60 m.
    /// </summary>
    private static readonly Keyframe[] Fade =
    {
        new(0f, 1f), new(0.04f, 1f),
        new(0.12f, 0.6f), new(0.25f, 0.33f), new(0.5f, 0.15f),
        new(0.75f, 0.06f), new(1f, 0f),
    };
    private static readonly string[] Walking = { "footstepLeftSound", "footstepRightSound", "voodooMoveSound" };
    private static readonly string[] Speakers = { "ambientAudio", "rageAmbientAudio" };
    /// <summary>
    /// Keyed by sound, valued by the animation component that holds it, so that entries of
    /// destroyed Voodoos can be found and dropped.
    /// </summary>
    private static readonly Dictionary<Sound, Component> steps = new();
    /// <summary>
    /// Each flag limits its log line to the first time it happens.
    /// </summary>
    private static bool toldSpeakers;
    private static bool toldSteps;

    internal static void Apply(Harmony harmony)
    {
        try
        {
            if (!Chainloader.PluginInfos.ContainsKey("WesleysEnemies")) return;
            var awake = AccessTools.Method(AccessTools.TypeByName("WesleysEnemies.AI.Voodoo"), "Awake");
            var start = AccessTools.Method(typeof(Sound), nameof(Sound.Play), new[] { typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(float) });
            if (awake == null || start == null) { Plugin.Log.LogWarning("Voodoo not found; no fix applied."); return; }
            harmony.Patch(awake, postfix: new HarmonyMethod(typeof(VoodooFix), nameof(Found)));
            harmony.Patch(start, postfix: new HarmonyMethod(typeof(VoodooFix), nameof(Played)));
            Plugin.Log.LogInfo($"Voodoo sound fix ready: heard up to {Plugin.VoodooRooms.Value} rooms away ({Reach:0} m).");
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Voodoo fix failed: {e.Message}"); }
    }

    private static void Found(Component __instance)
    {
        try
        {
            var anim = Traverse.Create(__instance).Field("VoodooAnim").GetValue() as Component;
            if (anim == null) return;
            // A destroyed component compares equal to null in Unity, so this drops the sounds of
            // Voodoos that are gone.
            foreach (var lost in steps.Where(p => p.Value == null).Select(p => p.Key).ToList()) steps.Remove(lost);
            var changed = new List<string>();
            foreach (var name in Speakers)
                if (Traverse.Create(anim).Field(name).GetValue() is AudioSource src && src != null)
                {
                    // Logs the old reach before Shape replaces it; a spatial blend of 0 means the
                    // speaker was heard everywhere.
                    changed.Add($"{name} {(src.spatialBlend <= 0f ? "everywhere" : $"{src.maxDistance:0} m")}");
                    Shape(src);
                }
            foreach (var name in Walking)
                if (Traverse.Create(anim).Field(name).GetValue() is Sound snd) steps[snd] = anim;
            if (!toldSpeakers) { toldSpeakers = true; Plugin.Log.LogInfo($"Voodoo sound fix: {string.Join(", ", changed)} before; now {Reach:0} m."); }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Voodoo fix failed: {e.Message}"); }
    }

    // a Voodoo step or move sound just started: give its speaker the same fade
    private static void Played(Sound __instance, AudioSource __result)
    {
        try
        {
            // Every sound in the game passes through here, so this lookup keeps the change to the
            // recorded Voodoo sounds.
            if (__result == null || !steps.ContainsKey(__instance)) return;
            if (!toldSteps) { toldSteps = true; Plugin.Log.LogInfo($"Voodoo sound fix: footsteps reached {__result.maxDistance:0} m before; now {Reach:0} m."); }
            Shape(__result);
        }
        catch { }
    }

    private static void Shape(AudioSource source)
    {
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Custom;
        source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, new AnimationCurve(Fade));
        source.minDistance = 1f;
        source.maxDistance = Reach;
        var lowpass = source.GetComponent<AudioLowPassLogic>(); // the game's muffle
        if (lowpass == null) return;
        // Fetch is set before Setup, so the muffle is set up again against the speaker's new
        // values.
        lowpass.Fetch = true;
        lowpass.Setup();
    }
}
