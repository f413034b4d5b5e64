using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace DrataZa
{
    /// <summary>
    /// Logs, once for each Mimic, where its arms point beside the local player's arms, so the two
    /// poses can be compared.
    /// </summary>
    internal static class MimicArms
    {
        static Type looks;
        static FieldInfo player;     // a Mimic while it wears a player's looks
        static FieldInfo ownLeft;    // the left arm of the mod's own body
        static Type animation;
        static FieldInfo left;
        static FieldInfo right;
        static float nextLook;
        static readonly HashSet<int> logged = new HashSet<int>();
        static readonly Dictionary<int, float> firstSeen = new Dictionary<int, float>(); // a Mimic's own arms load a moment after its body

        internal static void Find(Assembly mod)
        {
            looks = mod.GetType("Mimic.MimicAussehen");
            animation = mod.GetType("Mimic.SpielerAnimation");
            player = looks?.GetField("spieler", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            ownLeft = looks?.GetField("armL", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            left = animation?.GetField("armL", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            right = animation?.GetField("armR", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }

        // Once for each Mimic, a few seconds after it appears, logs where its arms point beside a real player's arms.
        internal static void Tick()
        {
            if (looks == null || Time.time < nextLook) return;
            // The scan of the scene for every Mimic runs at most once every 2 s.
            nextLook = Time.time + 2f;
            foreach (UnityEngine.Object found in UnityEngine.Object.FindObjectsByType(looks, FindObjectsSortMode.None))
            {
                var component = found as Component;
                if (component == null || !component.gameObject.activeInHierarchy) continue;
                int id = component.GetInstanceID();
                // Each Mimic is logged once, and its id is kept for the rest of the session.
                if (logged.Contains(id)) continue;
                if (!firstSeen.TryGetValue(id, out float seen)) firstSeen[id] = seen = Time.time;
                if (Time.time - seen < 3f) continue;   // too soon for the arms to have moved in, readable or as objects
                logged.Add(id);
                object body = player?.GetValue(component);   // a Mimic while it wears a player's looks
                // While it wears a player's looks, both arms come from that body's animation;
                // otherwise only the mod's own left arm is read and the right one is reported as
                // none.
                Transform leftArm = (body != null ? left?.GetValue(body) : ownLeft?.GetValue(component)) as Transform;
                Transform rightArm = body != null ? right?.GetValue(body) as Transform : null;
                Plugin.Log.LogInfo("Mimic arm check (" + (body != null ? "player animation" : "fallback animation") + "): left " + Describe(leftArm, component.transform) + "; right " + Describe(rightArm, component.transform) + "; a real player: " + RealPlayer());
            }
        }

        static string RealPlayer()
        {
            var avatar = PlayerAvatar.instance;
            var look = avatar != null ? avatar.playerAvatarVisuals : null;
            if (look == null) return "none";
            // The left arm is searched for among the children, inactive ones included; the right
            // arm is read from a field.
            var leftArm = look.GetComponentInChildren<PlayerAvatarLeftArm>(true);
            var rightArm = look.playerAvatarRightArm;
            return "left " + Describe(leftArm != null ? leftArm.leftArmTransform : null, look.transform) + ", right " + Describe(rightArm != null ? rightArm.rightArmTransform : null, look.transform);
        }

        // Where the thing points, in steps forwards and aside, and how it is turned.
        static string Describe(Transform arm, Transform body)
        {
            if (arm == null) return "none";
            var renderers = arm.GetComponentsInChildren<Renderer>();
            Vector3 centre = arm.position;
            if (renderers.Length > 0)
            {
                // Starts from the first renderer's box and widens it to hold them all, giving the
                // centre of the arm's visible mesh.
                var box = renderers[0].bounds;
                foreach (var one in renderers) box.Encapsulate(one.bounds);
                centre = box.center;
            }
            // This is the direction from the arm's pivot to that centre, in the body's own axes:
            // forward 1.00 with side 0.00 and up 0.00 means the arm reaches straight ahead. With
            // no renderers, all three are 0.
            Vector3 direction = body.InverseTransformDirection((centre - arm.position).normalized);
            Vector3 angles = arm.localEulerAngles;
            return "points forward " + direction.z.ToString("0.00") + " side " + direction.x.ToString("0.00") + " up " + direction.y.ToString("0.00") + ", angles (" + angles.x.ToString("0") + "," + angles.y.ToString("0") + "," + angles.z.ToString("0") + ")";
        }
    }
}
