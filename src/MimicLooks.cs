using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

// Makes a Mimic's disguise look more like the player it copies: the copy's animated parts are set to
// the player model's resting pose before the copy is made, and the disguise gets a flashlight of its
// own, built from the player's flashlight mesh and spotlight, that is lit only while the disguise
// stands in a level.
namespace DrataZa
{
    internal static class MimicLooks
    {
        /// <summary>
        /// Instance fields only, private or public. A static field of the same name would not be
        /// found and would count as missing.
        /// </summary>
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        private static FieldInfo animatorField, animationField, bodyField, crouchField, crawlField;
        private static AccessTools.FieldRef<object, Vector3> leftArmRest;

        // The model's resting pose, filled in the first time it is looked up.
        private static Transform model;
        /// <summary>
        /// Each "not found" message is written once; later misses stay silent.
        /// </summary>
        private static bool poseMissingNoted, lampMissingNoted;

        internal static void Apply(Harmony harmony, Assembly mod)
        {
            try
            {
                if (!Plugin.MimicFixLooks.Value) return;

                Type aussehen = mod.GetType("Mimic.MimicAussehen");
                Type animation = mod.GetType("Mimic.SpielerAnimation");
                MethodInfo erstellen = aussehen == null ? null : AccessTools.Method(aussehen, "Erstellen");
                MethodInfo weg = aussehen == null ? null : AccessTools.Method(aussehen, "HalloweenWeg");
                animatorField = aussehen?.GetField("animator", All);
                animationField = aussehen?.GetField("spieler", All);
                bodyField = aussehen?.GetField("koerperZiel", All);
                crouchField = animation?.GetField("ducken", All);
                crawlField = animation?.GetField("kriechen", All);
                FieldInfo left = animation?.GetField("armLBasis", All);

                // All or nothing: if any member is missing, nothing is patched. Body, Animation,
                // Low and SetLeftArm therefore only ever run with every field set.
                if (erstellen == null || weg == null || animatorField == null || animationField == null
                    || bodyField == null || crouchField == null || crawlField == null || left == null)
                {
                    Plugin.Log.LogWarning("Mimic looks not found as expected; its legs and flashlight are left as they are.");
                    return;
                }

                // A by-reference accessor, so SetLeftArm can write the Vector3 field straight into
                // the animation object.
                leftArmRest = AccessTools.FieldRefAccess<object, Vector3>(left);

                // The pose is set before the copy is worked on; the check and the flashlight are
                // added once the disguise is built.
                harmony.Patch(weg, prefix: new HarmonyMethod(typeof(MimicLooks), nameof(Copied)));
                // Harmony passes arguments by parameter name, so "kopie" in Copied and "vorbild"
                // in Built must match the patched methods' parameter names. __result is the
                // disguise that Erstellen returns.
                harmony.Patch(erstellen, postfix: new HarmonyMethod(typeof(MimicLooks), nameof(Built)));
                Plugin.Log.LogInfo("Mimic looks fix ready: its legs rest like a player's, and it holds a flashlight.");
            }
            catch (Exception e)
            {
                // A failure here leaves any patch that was already applied in place.
                Plugin.Log.LogWarning("Mimic looks fix failed: " + e.Message);
            }
        }

        // Sets the copy's animated parts to the model's resting pose.
        private static void Copied(Transform kopie)
        {
            // The prefix returns void, so the patched method always runs afterwards. A failure
            // here is logged and never stops it.
            try { RestPose(kopie); }
            catch (Exception e) { Plugin.Log.LogWarning("Mimic legs failed on a disguise: " + e.Message); }
        }

        private static void Built(MonoBehaviour __result, PlayerAvatar vorbild)
        {
            try
            {
                // Without a source player, the disguise gets neither the check nor a flashlight.
                if (__result == null || vorbild == null || vorbild.playerAvatarVisuals == null) return;

                if (animatorField.GetValue(__result) is Animator animator && Model() != null)
                    __result.gameObject.AddComponent<MimicPoseCheck>().Set(animator, Model());

                AddFlashlight(__result, vorbild);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Mimic looks failed on a disguise: " + e.Message);
            }
        }

        // Copies the model's local pose onto every animated part of the copy and logs how far the
        // legs had been off.
        private static void RestPose(Transform copy)
        {
            Transform rest = Model();
            if (copy == null || rest == null)
            {
                if (!poseMissingNoted)
                    Plugin.Log.LogInfo("Mimic legs: the model's resting pose was not found; legs left as copied.");
                poseMissingNoted = true;
                return;
            }

            int moved = 0;
            float legs = 0f, clip = 0f;
            foreach (Transform part in copy.GetComponentsInChildren<Transform>(true))
            {
                // The root and parts that are not animated stay as the copy has them.
                if (part == copy || !Animated(part)) continue;

                // Parts are matched by their name path below each root, so the copy and the model
                // must share names. A part whose path is not in the model is left alone.
                Transform there = rest.Find(PathOf(copy, part));
                if (there == null) continue;

                if (IsLeg(part))
                {
                    // Measured before the pose is overwritten, so the log shows how far off the
                    // copy was.
                    legs = Mathf.Max(legs, Quaternion.Angle(part.localRotation, there.localRotation));
                    clip = Mathf.Max(clip, (part.localPosition - there.localPosition).magnitude);
                }

                part.localPosition = there.localPosition;
                part.localRotation = there.localRotation;
                part.localScale = there.localScale;
                moved++;
            }

            // clip is in scene units, shown as centimetres when units are metres. For example,
            // 0.034 is logged as "3 cm".
            Plugin.Log.LogInfo($"Mimic copy set to the model's resting pose before its animator started: {moved} parts; its legs had been up to {legs:0} degrees and {clip * 100f:0} cm off.");
        }

        // The parts the animation moves: the ANIM bones and the spring impulse parts.
        internal static bool Animated(Transform part) => part.name.StartsWith("ANIM") || part.name.StartsWith("Player Spring Impulse");

        internal static bool IsLeg(Transform part) => part.name.StartsWith("ANIM LEG");

        // Builds a flashlight under the copy's part that matches the one the player's flashlight
        // follows, with copies of the player's flashlight mesh and spotlight.
        private static void AddFlashlight(MonoBehaviour looks, PlayerAvatar player)
        {
            FlashlightController flashlight = player.flashlightController;
            PlayerAvatarVisuals visuals = player.playerAvatarVisuals;
            // The path is taken relative to the player's visuals and then looked up under the
            // disguise. The disguise must therefore mirror that layout, or no flashlight is added.
            string path = flashlight == null ? null : PathOf(visuals.transform, flashlight.FollowTransformClient);
            Transform following = path == null ? null : looks.transform.Find(path);
            if (flashlight == null || flashlight.mesh == null || following == null)
            {
                if (!lampMissingNoted)
                    Plugin.Log.LogInfo("Mimic flashlight: the player's flashlight was not found; none added.");
                lampMissingNoted = true;
                return;
            }

            GameObject holder = new GameObject("Sytevel Flashlight") { layer = looks.gameObject.layer };
            // With false, the holder sits exactly on the part the flashlight follows.
            holder.transform.SetParent(following, false);

            // Hang the holder above any inactive part on the way up to the disguise, keeping its
            // place in the world.
            Transform keep = following;
            // keep ends up as the parent of the highest inactive part on the way up. If hand is
            // inactive in looks > arm > hand, keep is arm. Under an inactive part the lamp's
            // Update would never run and the mesh would never show.
            for (Transform p = following; p != null && p != looks.transform; p = p.parent)
                if (!p.gameObject.activeSelf) keep = p.parent;
            // The world pose is kept from build time. From then on the holder moves with keep, not
            // with the followed part.
            holder.transform.SetParent(keep, true);

            Renderer mesh = null;
            MeshFilter meshFilter = flashlight.mesh.GetComponent<MeshFilter>();
            // Returns null if the mesh is not under the flashlight's transform. In that case no
            // mesh is added.
            Transform meshParent = Mirror(flashlight.transform, flashlight.mesh.transform, holder.transform);
            if (meshFilter != null && meshParent != null)
            {
                GameObject made = new GameObject("Mesh") { layer = holder.layer };
                made.transform.SetParent(meshParent, false);
                made.AddComponent<MeshFilter>().sharedMesh = meshFilter.sharedMesh;

                MeshRenderer renderer = made.AddComponent<MeshRenderer>();
                // Each slot gets its own material, so changes on the disguise do not touch the
                // player's materials. Null slots stay null to keep the slot order.
                renderer.sharedMaterials = flashlight.mesh.sharedMaterials
                    .Select(m => m == null ? null : new Material(m)).ToArray();
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                mesh = renderer;
            }

            Light beam = null;
            Transform lightParent = flashlight.spotlight == null ? null
                : Mirror(flashlight.transform, flashlight.spotlight.transform, holder.transform);
            if (lightParent != null)
            {
                GameObject made = new GameObject("Light") { layer = holder.layer };
                made.transform.SetParent(lightParent, false);
                beam = made.AddComponent<Light>();
                CopyLight(flashlight.spotlight, beam);
            }

            MimicLamp lamp = holder.AddComponent<MimicLamp>();
            lamp.Looks = looks;
            lamp.Mesh = mesh;
            lamp.Beam = beam;

            // The left arm is raised while the lamp is lit and lowered while it is not.
            PlayerAvatarLeftArm arm = visuals.GetComponentInChildren<PlayerAvatarLeftArm>(true)
                                      ?? player.GetComponentInChildren<PlayerAvatarLeftArm>(true);
            if (arm != null)
            {
                lamp.ArmDown = arm.basePose;
                lamp.ArmUp = arm.flashlightPose;
                lamp.MovesArm = true;
            }

            Plugin.Log.LogInfo($"Mimic flashlight added: {(mesh != null ? "in its hand" : "no mesh")}, {(beam != null ? "with its light." : "no light.")}");
        }

        // Rebuilds the chain of transforms from root down to piece under holder, with the same
        // local positions, rotations and scales, and returns its last link.
        private static Transform Mirror(Transform root, Transform piece, Transform holder)
        {
            List<Transform> chain = new List<Transform>();
            Transform gone = piece;
            while (gone != null && gone != root) { chain.Add(gone); gone = gone.parent; }
            // Returns null, creating nothing, if piece is not under root. If piece is root itself,
            // holder is returned.
            if (gone != root) return null;
            chain.Reverse();

            Transform parent = holder;
            foreach (Transform from in chain)
            {
                GameObject made = new GameObject(from.name) { layer = holder.gameObject.layer };
                made.transform.SetParent(parent, false);
                made.transform.localPosition = from.localPosition;
                made.transform.localRotation = from.localRotation;
                made.transform.localScale = from.localScale;
                parent = made.transform;
            }
            return parent;
        }

        private static void CopyLight(Light from, Light to)
        {
            to.type = from.type;
            to.color = from.color;
            to.range = from.range;
            to.spotAngle = from.spotAngle;
            to.innerSpotAngle = from.innerSpotAngle;
            to.shadows = from.shadows;
            to.shadowStrength = from.shadowStrength;
            to.shadowBias = from.shadowBias;
            to.shadowNormalBias = from.shadowNormalBias;
            to.shadowNearPlane = from.shadowNearPlane;
            to.cookie = from.cookie;
            to.cookieSize2D = from.cookieSize2D;
            to.renderMode = from.renderMode;
            to.cullingMask = from.cullingMask;
            to.bounceIntensity = from.bounceIntensity;
            to.useColorTemperature = from.useColorTemperature;
            to.colorTemperature = from.colorTemperature;
            // Matches the lamp's value before extraction is done, so the first lit frame does not
            // jump.
            to.intensity = 1f;  // MimicLamp raises this once every extraction point is done
            to.enabled = false; // MimicLamp turns this on, with the mesh
        }

        // The visuals of the player avatar prefab, looked up once and kept.
        private static Transform Model()
        {
            // An empty lookup is not remembered, so the search is tried again on the next call.
            if (model != null) return model;

            // NetworkManager's prefab is preferred. PlayerController's prefab is used only when
            // that one is missing.
            GameObject prefab = NetworkManager.instance != null ? NetworkManager.instance.playerAvatarPrefab : null;
            if (prefab == null && PlayerController.instance != null)
                prefab = PlayerController.instance.playerAvatarPrefab;
            PlayerAvatarVisuals from = prefab != null ? prefab.GetComponentInChildren<PlayerAvatarVisuals>(true) : null;
            model = from != null ? from.transform : null;
            return model;
        }

        // The names from below root down to part, joined with '/', or null if part is not under root.
        internal static string PathOf(Transform root, Transform part)
        {
            if (root == null || part == null) return null;

            List<string> names = new List<string>();
            Transform p = part;
            while (p != null && p != root) { names.Add(p.name); p = p.parent; }
            // The loop reached the top of the scene without meeting root.
            if (p != root) return null;

            names.Reverse();
            return string.Join("/", names);
        }

        internal static Transform Body(MonoBehaviour looks) => bodyField.GetValue(looks) as Transform;
        internal static object Animation(MonoBehaviour looks) => animationField.GetValue(looks);

        internal static bool Low(object animation) => (bool)crouchField.GetValue(animation) || (bool)crawlField.GetValue(animation);

        internal static void SetLeftArm(object animation, Vector3 pose) => leftArmRest(animation) = pose;
    }

    // Reports, once, which animation state the copy plays and how far its legs are from the model's
    // resting pose, after the copy has held still for three seconds.
    internal class MimicPoseCheck : MonoBehaviour
    {
        // The animator states the check can name.
        private static readonly string[] States =
        {
            "Stand", "Stand Turn", "Stand Move", "Sprint", "Slide", "Jump", "Fall", "Land",
            "Crouch", "Crouch Turn", "Crouch Move", "Stand to Crouch", "Crouch to Stand",
            "Crawl", "Crawl Turn", "Crawl Move", "Crouch to Crawl", "Crawl to Crouch",
            "Tumble Idle", "Tumble Move", "Tumble Intro", "Tumble Outro", "Tumble Move Grab"
        };

        private Animator animator;
        private Transform rest;

        // How fast the copy is moving, measured over a quarter second at a time, and how long it
        // has been still.
        private Vector3 from;
        /// <summary>
        /// window collects frame time until a quarter second has passed. still adds up those
        /// quarters while the copy is below 0.2 units per second.
        /// </summary>
        private float window;
        private float still;

        internal void Set(Animator a, Transform model)
        {
            animator = a;
            rest = model;
            from = transform.position;
        }

        private void LateUpdate()
        {
            try
            {
                if (animator == null || rest == null)
                {
                    Destroy(this);
                    return;
                }

                window += Time.deltaTime;
                if (window < 0.25f) return;

                // For example, 0.04 units moved in 0.25 s gives 0.16 per second and counts as
                // still. 0.1 units gives 0.4 per second and resets still to zero.
                float speed = (transform.position - from).magnitude / window;
                still = speed < 0.2f ? still + window : 0f;
                from = transform.position; window = 0f;
                // This needs at least twelve still windows in a row, or fewer if long frames
                // stretch the windows.
                if (still < 3f) return; // not yet still long enough

                AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
                // Only layer 0 is checked. A state not in States is reported as unknown.
                string name = States.FirstOrDefault(state.IsName) ?? "an unknown animation";

                float legs = 0f, clip = 0f;
                foreach (Transform part in GetComponentsInChildren<Transform>(true))
                {
                    if (!MimicLooks.IsLeg(part)) continue;
                    Transform there = rest.Find(MimicLooks.PathOf(transform, part));
                    if (there == null) continue;

                    legs = Mathf.Max(legs, Quaternion.Angle(part.localRotation, there.localRotation));
                    clip = Mathf.Max(clip, (part.localPosition - there.localPosition).magnitude);
                }

                Plugin.Log.LogInfo(
                    $"Mimic standing check: playing {name}{(animator.IsInTransition(0) ? " (changing)" : "")}; its legs are {legs:0} degrees and {clip * 100f:0} cm from the resting pose.");
                // The report runs once. The component also removes itself after a failure, or when
                // the animator or model is gone.
                Destroy(this);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Mimic standing check failed: " + e.Message);
                Destroy(this);
            }
        }
    }

    // The disguise's flashlight: its mesh and light are shown while the body is active, a level is
    // running and the disguise neither crouches nor crawls.
    internal class MimicLamp : MonoBehaviour
    {
        internal MonoBehaviour Looks;
        internal Renderer Mesh;
        internal Light Beam;
        internal Vector3 ArmDown, ArmUp;
        internal bool MovesArm;

        private void Update()
        {
            try
            {
                // The lamp stays in place but changes nothing while Looks is unset.
                if (Looks == null) return;

                Transform body = MimicLooks.Body(Looks);
                object a = MimicLooks.Animation(Looks);
                // If the animation object is null, crouching and crawling are not considered, so
                // the lamp can still be lit.
                bool lit = body != null && body.gameObject.activeInHierarchy
                    && SemiFunc.RunIsLevel() && (a == null || !MimicLooks.Low(a));

                if (Mesh != null && Mesh.enabled != lit) Mesh.enabled = lit;
                if (Beam != null)
                {
                    Beam.enabled = lit;

                    // Brighter once every extraction point is done.
                    bool done = RoundDirector.instance != null && RoundDirector.instance.allExtractionPointsCompleted;
                    // Set every frame, so any other change to the intensity is overwritten.
                    Beam.intensity = done ? 3.5f : 1f;
                }

                // Written every frame, overriding other writes to that field while the lamp runs.
                if (MovesArm && a != null) MimicLooks.SetLeftArm(a, lit ? ArmUp : ArmDown);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Mimic flashlight failed: " + e.Message);
                // Stops after the first failure, so the warning is not repeated every frame.
                enabled = false;
            }
        }
    }
}
