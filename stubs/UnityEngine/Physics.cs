// Stand-in for the engine's physics and animation parts: bodies and joints are markers, a ray meets
// box colliders only, and an animator plays the state it is told to.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Rigidbody : Component { }
    public class Joint : Component { }
    public class Animation : Behaviour { }

    /// <summary>A box as big as the object's scale, on its object's layer.</summary>
    public class BoxCollider : Component
    {
        public bool isTrigger { get; set; }
    }

    public static class LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(n => Array.IndexOf(names, n)).Where(i => i >= 0).Aggregate(0, (m, i) => m | 1 << i);
    }

    public static class Physics
    {
        // true when the ray meets a box on a layer in the mask, within the distance
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (var box in Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None))
            {
                if ((layerMask & 1 << box.gameObject.layer) == 0 || box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                var t = box.transform;
                var from = Vector3.Divide(Quaternion.Inverse(t.rotation) * (origin - t.position), t.lossyScale);
                var way = Vector3.Divide(Quaternion.Inverse(t.rotation) * direction, t.lossyScale);
                float near = 0f, far = float.MaxValue;
                var hit = true;
                for (var axis = 0; axis < 3 && hit; axis++)
                {
                    var o = axis == 0 ? from.x : axis == 1 ? from.y : from.z;
                    var d = axis == 0 ? way.x : axis == 1 ? way.y : way.z;
                    if (Math.Abs(d) < 1e-8f) { hit = Math.Abs(o) <= 0.5f; continue; }
                    float a = (-0.5f - o) / d, b = (0.5f - o) / d;
                    near = Math.Max(near, Math.Min(a, b));
                    far = Math.Min(far, Math.Max(a, b));
                    hit = near <= far;
                }
                // the same step along the ray in the box's space and in the world
                if (hit && near * direction.magnitude <= maxDistance) return true;
            }
            return false;
        }
    }

    public struct AnimatorStateInfo
    {
        internal string state;
        public bool IsName(string name) => name == state;
    }

    public class Animator : Behaviour
    {
        /// <summary>The state now playing on the first layer.</summary>
        public string state { get; set; } = "Stand";
        public bool changing { get; set; }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { state = state };
        public bool IsInTransition(int layerIndex) => changing;
    }
}
