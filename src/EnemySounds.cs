using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using BepInEx;
using HarmonyLib;

namespace DrataZa;

/// <summary>
/// Sounds of modded monsters. Far sounds are turned down to a set loudness
/// and, each time they play, fade out over the configured number of rooms.
/// Every other sound is made fully 3D, a speaker that never fades gets the
/// game's fade with a limited reach, and one-shot speakers get the game's
/// wall muffle; their own range is put back whenever they start playing.
/// </summary>
internal static class EnemySounds
{
    private const float RoomSize = 15f;             // length of one level piece
    private const float LoudestFar = 0.6f;          // loudest a far sound may be
    private const float Near = 12f;                 // distance at which a far sound is at full loudness
    private const float OwnReach = 20f;             // longest reach left to a speaker that never faded

    /// <summary>
    /// Example: 3 rooms give 45 m.
    /// </summary>
    private static float FarReach => Plugin.FarSoundRooms.Value * RoomSize;
    /// <summary>
    /// Full loudness up to 13% of maxDistance, then straight down to silence; with the 20 m cap
    /// that is full to 2.6 m.
    /// </summary>
    private static readonly Keyframe[] GameFade = { new(0.13f, 1f), new(1f, 0f) }; // fade given to speakers that never fade

    /// <summary>
    /// Maps each far sound to the part holding it, so Played can tell it apart from other monsters'
    /// sounds.
    /// </summary>
    private static readonly Dictionary<Sound, Component> far = new();
    private static readonly Dictionary<AudioSource, Vector2> reach = new(); // the speaker's own range; kept and put back when it plays
    private static readonly Dictionary<Type, FieldInfo[]> soundFields = new(); // the sounds each part type carries
    private static readonly HashSet<string> told = new();
    private static Assembly game;

    internal static void Apply(Harmony harmony)
    {
        try
        {
            if (!Plugin.EnemySoundFix.Value) return;
            game = typeof(Enemy).Assembly;
            var awake = AccessTools.Method(typeof(EnemyParent), "Awake");
            var start = AccessTools.Method(typeof(Sound), nameof(Sound.Play), new[] { typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(float) });
            if (awake == null || start == null) { Plugin.Log.LogWarning("Enemy sound fix: game parts not found; not applied."); return; }
            harmony.Patch(awake, postfix: new HarmonyMethod(typeof(EnemySounds), nameof(Spawned)));
            // The prefix puts the range back before Play runs; the postfix shapes the AudioSource
            // that Play returns.
            harmony.Patch(start, prefix: new HarmonyMethod(typeof(EnemySounds), nameof(Playing)), postfix: new HarmonyMethod(typeof(EnemySounds), nameof(Played)));
            Plugin.Log.LogInfo($"Enemy sound fix ready: modded monsters' far sounds fade out by {Plugin.FarSoundRooms.Value} rooms ({FarReach:0} m).");
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Enemy sound fix failed: {e.Message}"); }
    }

    // a monster just spawned: which of its sounds carry far away
    private static void Spawned(EnemyParent __instance)
    {
        try
        {
            var brain = __instance.GetComponentsInChildren<Enemy>(true).FirstOrDefault();
            if (brain == null || !Modded(brain.gameObject)) return;
            // Unity's == null is true for destroyed objects, so entries from despawned monsters
            // are dropped at each modded spawn instead of piling up across levels.
            foreach (var lost in far.Where(p => p.Value == null).Select(p => p.Key).ToList()) far.Remove(lost);
            foreach (var lost in reach.Keys.Where(s => s == null).ToList()) reach.Remove(lost);
            int farCount = 0, faded = 0, lowpass = 0, placed = 0;
            var turnedDown = new List<string>();
            foreach (var part in __instance.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (part == null) continue;
                foreach (var sound in SoundsOn(part))
                    if (sound.Type == AudioManager.AudioType.FarSound)
                    {
                        // turned down to the loudest a far sound may be
                        if (sound.Volume > LoudestFar)
                        {
                            // The old volume is kept only for the log line.
                            turnedDown.Add($"{sound.Volume:0.00}");
                            sound.Volume = LoudestFar;
                        }
                        far[sound] = part;
                        farCount++;
                    }
                    // every other sound is made fully 3D
                    else if (sound.SpatialBlend < 1f) { sound.SpatialBlend = 1f; placed++; }
            }
            foreach (var source in __instance.GetComponentsInChildren<AudioSource>(true))
            {
                if (source == null) continue;
                if (source.spatialBlend < 1f) { source.spatialBlend = 1f; placed++; }
                // a speaker that never fades gets the game's fade and a limited reach
                if (NeverFades(source))
                {
                    source.rolloffMode = AudioRolloffMode.Custom;
                    source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, new AnimationCurve(GameFade));
                    // Min keeps a shorter reach that is already set.
                    source.maxDistance = Mathf.Min(source.maxDistance, OwnReach);
                    faded++;
                }
                // Loops are skipped before their range is recorded, so Playing never resets them.
                if (source.loop) continue;                              // loops keep their range and get no muffle
                // Recorded after the fade above, so the capped reach of 20 m or less is what
                // Playing restores.
                reach[source] = new Vector2(source.minDistance, source.maxDistance);
                if (source.GetComponent<AudioLowPassLogic>() != null) continue; // already muffled
                var muffle = source.GetComponent<AudioLowPassFilter>();
                if (muffle == null) muffle = source.gameObject.AddComponent<AudioLowPassFilter>();
                // A cutoff at the top of hearing lets everything through until the wall muffle
                // sets its own value.
                muffle.cutoffFrequency = 22000f;                        // starts unmuffled
                source.gameObject.AddComponent<AudioLowPassLogic>();    // the game's wall muffle
                lowpass++;
            }
            // HashSet.Add is false for a name already seen, so each monster is logged once per
            // session.
            if (told.Add(__instance.enemyName))
                Plugin.Log.LogInfo($"Enemy sound fix: {__instance.enemyName}: {farCount} far sounds fade by {FarReach:0} m"
                                   + (turnedDown.Count > 0 ? $" ({turnedDown.Count} turned down from {string.Join(", ", turnedDown)} to {LoudestFar})" : "")
                                   + $", {lowpass} speakers muffled behind walls, {faded} given a fade, {placed} made to come from the monster.");
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Enemy sound fix: {e.Message}"); }
    }

    // a sound is about to begin: its speaker gets its own range back and
    // the muffle reads the speaker's values again
    private static void Playing(Sound __instance)
    {
        try
        {
            var source = __instance.Source;
            // Only non-looping speakers recorded at a modded spawn are touched.
            if (source == null || !reach.TryGetValue(source, out var own)) return;
            source.minDistance = own.x;
            source.maxDistance = own.y;
            var filter = source.GetComponent<AudioLowPassLogic>();
            if (filter == null) return;
            filter.Fetch = true;
            filter.volumeFetched = false;
        }
        catch { }
    }

    // a far sound of a modded monster just started: it rises to full by Near
    // and fades out to silence at the far reach
    private static void Played(Sound __instance, AudioSource __result)
    {
        try
        {
            // Only far sounds registered at a modded spawn are reshaped.
            if (__result == null || !far.ContainsKey(__instance)) return;
            var farReach = FarReach;
            // Example: 45 m reach gives 12/45 = 0.27, so full at 12 m, 0.4 at 23.5 m and 0.12 at
            // 35 m. Below 24 m the 0.5 cap applies: at 15 m, full comes at 7.5 m.
            var full = Mathf.Min(Near / farReach, 0.5f);
            __result.rolloffMode = AudioRolloffMode.Custom;
            // The curve starts at 0, so the sound is silent right at the source and rises to full
            // at Near.
            __result.SetCustomCurve(AudioSourceCurveType.CustomRolloff, new AnimationCurve(
                new Keyframe(0f, 0f),
                new Keyframe(full, 1f),
                new Keyframe(full + (1f - full) * 0.35f, 0.4f),
                new Keyframe(full + (1f - full) * 0.7f, 0.12f),
                new Keyframe(1f, 0f)));
            __result.maxDistance = farReach;
        }
        catch { }
    }

    // a monster with a script from a DLL other than the game's: one without a
    // location, or one loaded from the plugin folder
    private static bool Modded(GameObject body) =>
        body.GetComponents<MonoBehaviour>().Any(p => p != null && p.GetType().Assembly is var a
                                                     && a != game && (string.IsNullOrEmpty(a.Location) || a.Location.StartsWith(Paths.PluginPath, StringComparison.OrdinalIgnoreCase)));

    // whether the speaker stays loud at any distance
    private static bool NeverFades(AudioSource source)
    {
        // Logarithmic rolloff does not fall to silence at maxDistance.
        if (source.rolloffMode == AudioRolloffMode.Logarithmic) return true;
        // Linear and other modes fade to zero and are left alone.
        if (source.rolloffMode != AudioRolloffMode.Custom) return false;
        var curve = source.GetCustomCurve(AudioSourceCurveType.CustomRolloff);
        return curve != null && curve.length > 0 && curve.keys[curve.length - 1].value > 0.05f; // still audible at the curve's end
    }

    // every sound a part component holds in its fields: single sounds, arrays
    // and lists on the type itself, single sounds on its base types
    private static IEnumerable<Sound> SoundsOn(MonoBehaviour part)
    {
        var type = part.GetType();
        if (!soundFields.TryGetValue(type, out var fields))
        {
            // Fields are looked up once per type and cached; arrays and lists count only when
            // declared on the type itself.
            fields = AccessTools.GetDeclaredFields(type).Where(f => !f.IsStatic && (f.FieldType == typeof(Sound) || f.FieldType == typeof(Sound[]) || f.FieldType == typeof(List<Sound>))).ToArray();
            // Base types add only single Sound fields, and the walk stops at MonoBehaviour.
            for (var baseType = type.BaseType; baseType != null && baseType != typeof(MonoBehaviour); baseType = baseType.BaseType)
                fields = fields.Concat(AccessTools.GetDeclaredFields(baseType).Where(f => !f.IsStatic && f.FieldType == typeof(Sound))).ToArray();
            soundFields[type] = fields;
        }
        foreach (var field in fields)
            switch (field.GetValue(part))
            {
                case Sound sound: if (sound != null) yield return sound; break;
                case IEnumerable<Sound> list: foreach (var entry in list) if (entry != null) yield return entry; break;
            }
    }
}
