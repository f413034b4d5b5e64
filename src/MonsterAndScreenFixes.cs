/*
 * Four optional patches, each switched on by a Plugin setting and installed from its own
 * Apply(harmony), adjust other mods and a game panel. PillarSoundFix hooks the Gusher's Awake to
 * reshape and muffle the pillar's sounds, recording one-shot sources so that a prefix on
 * Sound.Play can restore their reach each time they play. RobeStalkerPace rewrites a constant step
 * in RobeStalker's update into a call that measures the step by elapsed time. LevelPanelFix hides
 * LevelUI's children at start. CctvThrottle stops each KrildCCTV monitor camera and hands it to a
 * CctvDraw, which renders it at a set rate only while its screen is in view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;



namespace DrataZa
{
    /// <summary>
    /// Found fills the reach table when a Gusher wakes, and Playing reads it each time a sound
    /// plays.
    /// </summary>
    internal static class PillarSoundFix
    {
        // The shape for a distant sound
        static readonly Keyframe[] Fade =
        {
            new Keyframe(0f, 1f), new Keyframe(0.1f, 1f), new Keyframe(0.3f, 0.45f),
            new Keyframe(0.55f, 0.18f), new Keyframe(0.8f, 0.05f), new Keyframe(1f, 0f)
        };

        // Each dampened sound with the reach the game gave it
        static readonly Dictionary<AudioSource, Vector2> reach = new Dictionary<AudioSource, Vector2>();

        /// <summary>
        /// Only the first pillar found is logged; later pillars are patched silently.
        /// </summary>
        static bool told;

        internal static void Apply(Harmony harmony)
        {

            try
            {
                if (!Plugin.PillarSounds.Value) return;
                // Without the WesleysEnemies plugin loaded, nothing is patched and nothing is
                // logged.
                if (!Chainloader.PluginInfos.ContainsKey("WesleysEnemies")) return;
                var awake = AccessTools.Method(AccessTools.TypeByName("WesleysEnemies.AI.Gusher"), "Awake");
                // Only the Play overload taking a Vector3 and four floats is hooked; other
                // overloads pass untouched.
                var played = AccessTools.Method(
                    typeof(Sound), "Play", new[] { typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(float) });
                if (awake == null || played == null)
                {
                    Plugin.Log.LogWarning("Gusher not found; no sound fix applied.");
                    return;
                }
                harmony.Patch(awake, postfix: new HarmonyMethod(typeof(PillarSoundFix), nameof(Found)));
                harmony.Patch(played, prefix: new HarmonyMethod(typeof(PillarSoundFix), nameof(Playing)));
                Plugin.Log.LogInfo("Gusher and Roaster sound fix ready.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Gusher sound fix failed: " + e.Message);
            }
        }

        // Every sound of the pillar, from the game's own start
        static void Found(Component __instance)
        {
            try
            {
                // Unity's == null is true for destroyed sources, so their keys are dropped here;
                // ToList is needed because removing while enumerating Keys would throw.
                foreach (var lost in reach.Keys.Where(s => s == null).ToList()) reach.Remove(lost);
                var root = __instance.GetComponentInParent<EnemyParent>();
                // Without an EnemyParent above it, the whole hierarchy under the scene root is
                // searched.
                var pillar = root != null ? root.transform : __instance.transform.root;
                int hums = 0, muffled = 0;
                // Passing true includes inactive children, so sounds not yet switched on are
                // reached too.
                foreach (var source in pillar.GetComponentsInChildren<AudioSource>(true))
                {
                    // A looping sound that plays on awake is taken as the pillar's hum; every
                    // other source is treated as a one-shot sound.
                    bool held = source.loop && source.playOnAwake;
                    if (held)
                    {
                        // The hum simply fades, as a far lamp fades
                        source.rolloffMode = AudioRolloffMode.Custom;
                        source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, new AnimationCurve(Fade));
                        hums++;
                    }
                    // A source that already has the logic component is skipped, so a second Awake
                    // adds no duplicate, though a hum still gets its curve set again above.
                    if (source.GetComponent<AudioLowPassLogic>() != null) continue;
                    var low = source.GetComponent<AudioLowPassFilter>();
                    if (low == null) low = source.gameObject.AddComponent<AudioLowPassFilter>();
                    // 22000 Hz is near the top of hearing, so the filter starts with little
                    // audible effect.
                    low.cutoffFrequency = 22000f;
                    var logic = source.gameObject.AddComponent<AudioLowPassLogic>();
                    logic.ForceStart = held;
                    logic.AlwaysActive = held;
                    // Only one-shot sources are remembered, with their min and max distance as
                    // they stand at this moment.
                    if (!held) reach[source] = new Vector2(source.minDistance, source.maxDistance);
                    muffled++;
                }
                if (!told)
                {
                    told = true;
                    Plugin.Log.LogInfo("Gusher sound fix: " + pillar.name + ": " + hums +
                        " hum fades smoothly, " + muffled + " sounds muffled behind walls.");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Gusher sound fix failed: " + e.Message);
            }
        }

        // Each sound as the game starts one, ahead of whatever plays it
        static void Playing(Sound __instance)
        {
            try
            {
                var source = __instance.Source;
                // Hums and sources from other enemies are not in the table and pass untouched.
                if (source == null || !reach.TryGetValue(source, out var measure)) return;
                // The distances recorded in Found are put back before every play, whatever they
                // were changed to since.
                source.minDistance = measure.x;
                source.maxDistance = measure.y;
                var low = source.GetComponent<AudioLowPassLogic>();
                if (low == null) return;
                low.Fetch = true;
                low.volumeFetched = false;
            }
            catch { }
        }
    }

    internal static class RobeStalkerPace
    {
        // The 10 a step, with the pace held on the clock
        const float PerSecond = 600f;

        /// <summary>
        /// The fraction of a step left over from earlier frames; after each Step it lies between 0
        /// and 1.
        /// </summary>
        static float carry;
        /// <summary>
        /// Set by ByTime while harmony.Patch runs, so Apply can read it straight after the patch
        /// call.
        /// </summary>
        static int changed;
        static bool noted;

        internal static void Apply(Harmony harmony)
        {

            try
            {
                if (!Plugin.RobePaceByTime.Value) return;
                if (!Chainloader.PluginInfos.TryGetValue("CrowOfJudgement.RobeStalker", out var mod)) return;
                var patch = mod.Instance.GetType().Assembly.GetType("RobeStalker.RobeStalkerPatch");
                var update = patch != null ? AccessTools.Method(patch, "UpdatePatch") : null;
                if (update == null)
                {
                    Plugin.Log.LogWarning("RobeStalker not found as expected; no pace fix applied.");
                    return;
                }
                harmony.Patch(update, transpiler: new HarmonyMethod(typeof(RobeStalkerPace), nameof(ByTime)));
                // Any count other than one means ByTime returned the method unchanged.
                if (changed == 1) Plugin.Log.LogInfo("RobeStalker pace fix ready: its stalking counts time, as at 60 frames a second.");
                else Plugin.Log.LogWarning("RobeStalker: the stalking step was found " + changed + " times; left as it is.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("RobeStalker fix failed: " + e.Message);
            }
        }

        // The written-out step, asked of the clock instead
        private static IEnumerable<CodeInstruction> ByTime(IEnumerable<CodeInstruction> code)
        {
            var taken = code.ToList();
            var spots = new List<int>();
            // The pattern is a push of 10, an add, one instruction of any kind, then the
            // StalkingProgressDictionary getter three places on; i + 3 keeps that last look inside
            // the list.
            for (int i = 0; i + 3 < taken.Count; i++)
            {
                // The short-form push carries its 10 as an sbyte, so it is converted before the
                // comparison.
                if (taken[i].opcode != OpCodes.Ldc_I4_S || Convert.ToInt32(taken[i].operand) != 10) continue;
                if (taken[i + 1].opcode != OpCodes.Add) continue;
                var fetch = taken[i + 3].operand as MethodInfo;
                if (fetch == null || fetch.Name != "get_StalkingProgressDictionary") continue;
                spots.Add(i);
            }
            changed = spots.Count;
            // With no match, or more than one, nothing is changed rather than risk altering the
            // wrong step.
            if (spots.Count != 1) return taken;

            // The +10 becomes this much, carried over between frames
            taken[spots[0]].opcode = OpCodes.Call;
            taken[spots[0]].operand = AccessTools.Method(typeof(RobeStalkerPace), nameof(Step));
            return taken;
        }

        // The 10, taken from the clock instead
        private static int Step()
        {
            // At 60 frames a second, 0.0167 × 600 gives 10; at 144, 0.00694 × 600 gives about
            // 4.17, so 4 is returned and 0.17 carried. A long frame is capped at 0.1 s, which is
            // 60 at most.
            carry += Mathf.Min(Time.deltaTime, 0.1f) * PerSecond;
            int given = (int)carry;
            carry -= given;
            if (!noted)
            {
                noted = true;
                // The 0.0001 floor keeps a zero deltaTime from dividing by zero in the reported
                // rate.
                Plugin.Log.LogInfo("RobeStalker is stalking: +" + given + " this frame at " +
                    (1f / Mathf.Max(Time.deltaTime, 0.0001f)).ToString("0") + " frames a second (600 a second).");
            }
            return given;
        }
    }

    internal static class LevelPanelFix
    {
        // Told once, if the panel never shows
        static bool told;

        internal static void Apply(Harmony harmony)
        {

            try
            {
                if (!Plugin.LevelPanelHidden.Value) return;
                harmony.Patch(AccessTools.Method(typeof(LevelUI), "Start"),
                    postfix: new HarmonyMethod(typeof(LevelPanelFix), nameof(Started)));
                Plugin.Log.LogInfo("Level panel fix ready: the level number and moon name stay off until the map is out.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Level panel fix failed: " + e.Message);
            }
        }

        // The game's own switch for the two lines, set to off
        static void Started(LevelUI __instance)
        {
            try
            {
                // The panel is left as the game set it when it animates as a whole, has no text,
                // or its text is already showing.
                if (__instance.animateTheEntireObject || __instance.uiText == null || __instance.uiText.enabled) return;
                __instance.AllChildrenSetActive(false);
                __instance.isHidden = true;
                if (!told)
                {
                    told = true;
                    Plugin.Log.LogInfo("Level panel switched off until the map is out.");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Level panel: " + e.Message);
            }
        }
    }

    internal static class CctvThrottle
    {
        // The monitor's own test of the link
        internal static AccessTools.FieldRef<object, bool> NoSignal;

        internal static void Apply(Harmony harmony)
        {

            try
            {
                if (!Plugin.CctvOnlyWhenSeen.Value) return;
                if (!Chainloader.PluginInfos.TryGetValue("KrildCCTV", out var mod)) return;
                var monitor = mod.Instance.GetType().Assembly.GetType("Krild_CCTV_Stalk_Ur_Friends.Behaviours.KrildItemMonitor");
                var start = monitor != null ? AccessTools.Method(monitor, "Start") : null;
                // All three fields are checked by name up front, because Started and CctvDraw read
                // them without further checks.
                if (start == null || AccessTools.Field(monitor, "cameraItem") == null ||
                    AccessTools.Field(monitor, "screenRenderer") == null ||
                    AccessTools.Field(monitor, "noSignal") == null)
                {
                    Plugin.Log.LogWarning("CCTV monitor not found as expected; no CCTV fix applied.");
                    return;
                }
                NoSignal = AccessTools.FieldRefAccess<bool>(monitor, "noSignal");
                harmony.Patch(start, postfix: new HarmonyMethod(typeof(CctvThrottle), nameof(Started)));
                Plugin.Log.LogInfo("CCTV monitor fix ready: its picture is drawn only while on " +
                    "screen, " + Plugin.CctvFramesPerSecond.Value + " times a second.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("CCTV fix failed: " + e.Message);
            }
        }

        // Every monitor as it starts, with its draw put on our own clock
        static void Started(MonoBehaviour __instance)
        {
            try
            {
                // The monitor type is known only at run time, so its fields are reached through
                // Traverse.
                var monitor = Traverse.Create(__instance);
                var feed = monitor.Field("cameraItem").GetValue<Camera>();
                var screen = monitor.Field("screenRenderer").GetValue<MeshRenderer>();
                if (feed == null || screen == null) return;
                // With the camera disabled, it draws only when CctvDraw calls Render.
                feed.enabled = false;
                // Each monitor that starts gets its own CctvDraw.
                __instance.gameObject.AddComponent<CctvDraw>().Setup(__instance, feed, screen);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("CCTV fix failed on a monitor: " + e.Message);
            }
        }
    }

    // The picture of one monitor, drawn on its own clock and only while it can be seen
    class CctvDraw : MonoBehaviour
    {
        // Farther off than this, the picture is not drawn
        const float Reach = 30f;

        // One test of the view per frame, shared by every monitor
        static readonly Plane[] view = new Plane[6];
        /// <summary>
        /// The planes are cached per frame and per camera, so many monitors share a single
        /// calculation.
        /// </summary>
        static int viewFrame = -1;
        static Camera viewOf;
        static bool noted;

        MonoBehaviour monitor;
        Camera feed;
        Renderer screen;
        /// <summary>
        /// Unscaled time at which the next picture may be drawn.
        /// </summary>
        float next;

        // Handed over from the monitor's own start
        internal void Setup(MonoBehaviour owner, Camera camera, Renderer renderer)
        {
            monitor = owner;
            feed = camera;
            screen = renderer;
        }

        // After the game has moved everything for the frame
        void LateUpdate()
        {
            try
            {
                if (feed == null || monitor == null || screen == null) return;
                // The camera never draws on its own
                if (feed.enabled) feed.enabled = false;
                // The cheap time check comes first and the view test last; unscaled time keeps the
                // rate steady when the game's time scale changes.
                if (Time.unscaledTime < next || CctvThrottle.NoSignal(monitor) || !Seen()) return;
                // At 10 frames a second, the next picture waits 0.1 s of real time.
                next = Time.unscaledTime + 1f / Plugin.CctvFramesPerSecond.Value;
                feed.Render();
                if (!noted)
                {
                    noted = true;
                    Plugin.Log.LogInfo("CCTV monitor in view: its picture is being drawn.");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("CCTV picture failed: " + e.Message);
                // After an error this component stops, and with the camera left disabled the
                // screen keeps its last picture.
                enabled = false;
            }
        }

        // The screen shown, close enough and inside the main camera's view
        bool Seen()
        {
            if (!screen.enabled || !screen.gameObject.activeInHierarchy) return false;
            var main = Camera.main;
            // With no main camera to test against, the screen counts as seen and drawing carries
            // on at the set rate.
            if (main == null) return true;
            var box = screen.bounds;
            // Comparing squared distances against 30 × 30 = 900 avoids a square root; the distance
            // is taken from the centre of the screen's bounds.
            if ((box.center - main.transform.position).sqrMagnitude > Reach * Reach) return false;
            if (viewFrame != Time.frameCount || viewOf != main)
            {
                GeometryUtility.CalculateFrustumPlanes(main, view);
                viewFrame = Time.frameCount;
                viewOf = main;
            }
            // The test uses the screen's bounding box, so a screen partly in view, or just outside
            // it near a corner, may still count as seen.
            return GeometryUtility.TestPlanesAABB(view, box);
        }
    }
}
