using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DrataZa;

/// <summary>
/// Joins the still parts of each room into static batches once the level named
/// in the settings has been built.
///
/// Each of those parts is its own object, with its own draws for the graphics
/// card.  A part is only joined if nothing about it moves, from its own object
/// or from anything above it in its room, and only if its mesh can be read.
/// </summary>
internal static class RoomMerge
{
    /// <summary>Components whose object moves, or can be moved, while the game runs.</summary>
    private static readonly HashSet<string> Moving = new()
    {
        "PhotonTransformView", "PhotonRigidbodyView", "PhysGrabObject", "PhysGrabHinge",
        "StaticGrabObject", "ValuableObject", "ItemAttributes", "PropRustle",
        "CandleFlame", "RotatorComponent", "ScriptMachine", "CastingPot", "CastingTray", "PotionWobble",
    };

    internal static void Apply(Harmony harmony)
    {
        try
        {
            // With no level listed the patch is never applied, so levels added to the list later
            // only take effect after a restart.
            if (Maps().Count == 0) return;
            harmony.Patch(AccessTools.Method(typeof(LevelGenerator), "GenerateDoneApply"),
                postfix: new HarmonyMethod(typeof(RoomMerge), nameof(Built)));
            Plugin.Log.LogInfo($"Room merge ready for: {string.Join(", ", Maps())}.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Room merge failed: " + e.Message);
        }
    }

    private static HashSet<string> Maps() => new(
        Plugin.MergeRoomsIn.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0),
        StringComparer.OrdinalIgnoreCase);

    private static void Built(LevelGenerator __instance)
    {
        try
        {
            var level = __instance.Level;
            // The list is read again on each build, so levels dropped from it are no longer
            // merged.
            if (level == null || !Maps().Contains(level.name)) return;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Shared by all rooms of one build, so each transform is checked only once.
            var moving = new Dictionary<Transform, bool>();
            int joined = 0, groups = 0, left = 0;
            foreach (var room in Object.FindObjectsByType<Module>(FindObjectsSortMode.None))
            {
                var parts = new List<GameObject>();
                // Inactive parts are not included.
                foreach (var renderer in room.GetComponentsInChildren<MeshRenderer>(false))
                {
                    // Parts already in a static batch are skipped, so they are never combined
                    // twice.
                    if (!renderer.enabled || renderer.isPartOfStaticBatch) continue;
                    var filter = renderer.GetComponent<MeshFilter>();
                    // Parts whose mesh cannot be read, or that move, are counted as left.
                    if (filter == null || filter.sharedMesh == null || !filter.sharedMesh.isReadable || Moves(renderer.transform, room.transform, moving))
                    {
                        left++;
                        continue;
                    }
                    parts.Add(renderer.gameObject);
                }
                // Fewer than two parts gives nothing to join.
                if (parts.Count < 2) continue;
                // The room is the root of the batch, so its parts stay where they are.
                StaticBatchingUtility.Combine(parts.ToArray(), room.gameObject);
                groups++;
                joined += parts.Count;
            }
            Plugin.Log.LogInfo(
                $"Room merge: {level.name}: {joined} still parts merged in {groups} rooms, {left} left as they were, {watch.ElapsedMilliseconds} ms.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Room merge: " + e.Message);
        }
    }

    /// <summary>A part, or anything above it inside its room, moves or is moved by the game or another mod.</summary>
    private static bool Moves(Transform t, Transform room, Dictionary<Transform, bool> known)
    {
        // The walk stops at the room: nothing above the room is looked at.
        if (t == null || t == room) return false;
        if (known.TryGetValue(t, out var answer)) return answer;
        // Every transform walked through gets its answer cached, so parents shared by many parts
        // are checked once.
        answer = MovesItself(t) || Moves(t.parent, room, known);
        known[t] = answer;
        return answer;
    }

    private static bool MovesItself(Transform t)
    {
        if (t.GetComponent<Rigidbody>() || t.GetComponent<Joint>() || t.GetComponent<Animator>() || t.GetComponent<Animation>()) return true;
        foreach (var c in t.GetComponents<MonoBehaviour>())
            if (c != null && Moving.Contains(c.GetType().Name)) return true;
        return false;
    }
}
