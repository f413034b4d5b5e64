using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace DrataZa
{
    /// <summary>
    /// Holds back the companion mod's Mimic until a dead player's head has gone unseen, makes it
    /// copy that player, halves its lines, and shortens its wait before showing itself when spawned
    /// on purpose. All of this state lives only for the running game.
    /// </summary>
    internal static class MimicHold
    {
        const float SeeDistance = 15f;      // a player sees a head only from this close
        const float SeeAngle = 60f;          // and only if it is within this angle of where they look
        const float QuickListen = 2f;        // this spawn was asked for on purpose: it shows itself soon

        // Mimics whose next line is skipped.
        static readonly HashSet<int> hushed = new HashSet<int>();

        static Type controller;
        static AccessTools.FieldRef<object, float> listenLeft;
        static AccessTools.FieldRef<object, bool> stateStarting;

        // Whether an enemy is a Mimic, by its instance id.
        static readonly Dictionary<int, bool> mimics = new Dictionary<int, bool>();

        // Dead players' heads, and how long each has gone unseen; not saved, not shared between games.
        static readonly Dictionary<PlayerAvatar, float> unseen = new Dictionary<PlayerAvatar, float>();
        static readonly HashSet<PlayerAvatar> noted = new HashSet<PlayerAvatar>();
        static readonly HashSet<int> quick = new HashSet<int>();  // spawns that were asked for on purpose

        /// <summary>
        /// These start far in the past, so the first checks never fall inside the 5, 30 or 60
        /// second windows.
        /// </summary>
        static float letInAt = -100f;
        static float heldNoteAt = -100f;
        static PlayerAvatar chosen;            // the player whose body the next spawn is given, so the look and the name can fit
        static float chosenAt = -100f;
        static int letInId;                    // the Mimic that was let in, and when, so the not-yet-active one it spawned is not taken for a second
        static int headMask;
        /// <summary>
        /// Below zero means no frame has been counted yet.
        /// </summary>
        static float lastWatch = -1f;

        internal static void Apply(Harmony harmony)
        {
            try
            {
                // Without the other mod there is nothing to patch, and the game runs untouched.
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("modauthor.mimic", out var mod)) return;

                // Everything said below looks at one script in the other mod by its name; if a newer version has changed that, nothing is touched.
                Assembly pack = mod.Instance.GetType().Assembly;
                controller = pack.GetType("Mimic.MimicController");
                var spawn = AccessTools.Method(typeof(EnemyParent), "Spawn");
                var copy = controller != null ? AccessTools.Method(controller, "ZSpawn") : null;
                var say = controller != null ? AccessTools.Method(controller, "Netz") : null;
                var listen = controller != null ? AccessTools.Method(controller, "ZLauschen") : null;
                // Every method and field is checked before the first patch, so these patches go on
                // all together or not at all.
                if (spawn == null || copy == null || say == null || listen == null || AccessTools.Field(controller, "zeit") == null || AccessTools.Field(controller, "impuls") == null)
                { Plugin.Log.LogWarning("Mimic not found as expected; no Mimic fix applied."); return; }
                listenLeft = AccessTools.FieldRefAccess<float>(controller, "zeit");
                stateStarting = AccessTools.FieldRefAccess<bool>(controller, "impuls");

                // Only this layer blocks the line from a head to a player's eyes.
                headMask = LayerMask.GetMask("Default");
                harmony.Patch(spawn, prefix: new HarmonyMethod(typeof(MimicHold), nameof(Wait)));
                harmony.Patch(copy, transpiler: new HarmonyMethod(typeof(MimicHold), nameof(CopyTheDead)));
                harmony.Patch(say, prefix: new HarmonyMethod(typeof(MimicHold), nameof(Choose)));
                // Both prefixes sit on the same method; Choose only edits the arguments, and only
                // Fewer may skip the call.
                harmony.Patch(say, prefix: new HarmonyMethod(typeof(MimicHold), nameof(Fewer)));
                harmony.Patch(listen, prefix: new HarmonyMethod(typeof(MimicHold), nameof(ListenStart)), postfix: new HarmonyMethod(typeof(MimicHold), nameof(ListenEnd)));
                MimicArms.Find(pack);
                Plugin.Log.LogInfo("Mimic fix ready: one at a time, for a dead player whose head nobody has seen for " + Plugin.MimicHeadUnseenSeconds.Value + " s" + (Plugin.MimicAfterDeath.Value ? "." : " (switched off in the settings)."));
                Plugin.Log.LogInfo("Mimic talks half as often: it skips every other line.");
                MimicVoice.Apply(harmony, pack);
                MimicLooks.Apply(harmony, pack);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Mimic fix failed: " + e.Message); }
        }

        // A Mimic is let in only when a dead player's head has gone unseen long enough and no other Mimic is about; otherwise it is held back.
        static bool Wait(EnemyParent __instance)
        {
            try
            {
                // If this is not a Mimic, or the setting is off, the game spawns as usual.
                if (!Plugin.MimicAfterDeath.Value || !IsMimic(__instance)) return true;
                if (ByGameTools(__instance)) { Plugin.Log.LogInfo("Mimic let in: spawned by hand with GameTools."); return true; }
                PlayerAvatar player = ReadyToCopy();
                string holdBack = player == null ? "no dead player's head has gone unseen long enough" : (Another(__instance) ? "another Mimic is about" : null);
                if (holdBack == null)
                {
                    // Recorded so Another does not count this Mimic as a second one while it is
                    // still coming in, and so Choose knows whom to copy.
                    letInId = __instance.GetInstanceID(); letInAt = Time.time;
                    chosen = player; chosenAt = Time.time;
                    Plugin.Log.LogInfo("Mimic let in: " + Name(player) + "'s head has gone unseen for " + Plugin.MimicHeadUnseenSeconds.Value + " s.");
                    return true;
                }
                // Returning false skips Spawn; the parent gets a 3 s despawn timer instead.
                __instance.DespawnedTimer = 3f;
                // Spawn may be refused many times, so the note is logged at most once a minute.
                if (Time.time - heldNoteAt > 60f) { heldNoteAt = Time.time; Plugin.Log.LogInfo("Mimic held back: " + holdBack + "."); }
                return false;
            }
            catch { return true; }
        }

        // The mod copies a dead player only with a chance of 0.7; raise it so it copies them every time.
        static IEnumerable<CodeInstruction> CopyTheDead(IEnumerable<CodeInstruction> code)
        {
            var list = code.ToList();
            // Exactly one 0.7 must be found; none or several means the method differs, and no
            // constant is touched.
            var sureties = list.Where(op => op.opcode == OpCodes.Ldc_R4 && op.operand is float f && Mathf.Approximately(f, 0.7f)).ToList();
            if (sureties.Count == 1) { sureties[0].operand = 2f; return list; }
            Plugin.Log.LogWarning("Mimic: the chance to copy a dead player was found " + sureties.Count + " times; left as it is.");
            return list;
        }

        // When the Mimic picks whom to copy, it is given the player that was chosen when it was let in.
        // VorbildRPC arrives with the argument order this script writes, not the one it declares: the body comes first, the count second.
        static void Choose(MonoBehaviour __instance, string rpc, object[] werte)
        {   
            try
            {
                if (rpc != "VorbildRPC" || werte == null || werte.Length < 2) return;
                int id = __instance.GetInstanceID();
                var mimic = __instance.GetComponentInParent<EnemyParent>();
                if (mimic != null && ByGameTools(mimic)) quick.Add(id);      // GameTools asks for this one on purpose
                // The choice lasts 30 s; a later VorbildRPC copies whomever the mod picks itself.
                if (chosen == null || Time.time - chosenAt > 30f) return;    // nobody had come to mind in time
                if (werte[1] is int count && count >= 0) return;             // only a negative count is taken
                // Cleared at once, so a second call cannot take the same player.
                var player = chosen; chosen = null;                          // only for the spawn that was let in
                if (player == null || player.photonView == null) return;     // a body can leave between the wait and this, and take no look with it
                werte[0] = player.photonView.ViewID;                         // wearing this player's looks
                quick.Add(id);                                               // and showing itself soon, because it was asked for on purpose
                Plugin.Log.LogInfo("Mimic copies " + Name(player) + ".");
            }
            catch { }
        }

        // Every other line it says is skipped, so the Mimic talks half as often.
        static bool Fewer(MonoBehaviour __instance, string rpc)
        {
            try
            {
                if (rpc != "SprechenRPC") return true;
                int id = __instance.GetInstanceID();
                // Alternates per Mimic: a line that passes marks it, the next is skipped and
                // unmarks it, so 1 line in 2 is said.
                if (hushed.Remove(id)) return false;   // this one is skipped
                hushed.Add(id);
                return true;
            }
            catch { return true; }
        }

        /// <summary>
        /// Records whether impuls was set before ZLauschen ran, that is, whether this call starts
        /// listening.
        /// </summary>
        static void ListenStart(object __instance, out bool __state)
        {
            __state = false;
            try { __state = stateStarting(__instance); } catch { }
        }

        static void ListenEnd(MonoBehaviour __instance, bool __state)
        {
            try
            {
                // Remove makes the shortening happen once per quick Mimic, on the first listen it
                // starts.
                if (!__state || !quick.Remove(__instance.GetInstanceID())) return;
                ref float left = ref listenLeft(__instance);
                // Only shortens: 8 s left becomes 2 s, and 1 s stays 1 s.
                if (left > QuickListen) left = QuickListen;
                Plugin.Log.LogInfo("Mimic listens " + left.ToString("0") + " s before it shows itself.");
            }
            catch { }
        }

        // Once each frame, run by the mod: which dead players' heads have gone unseen, and so a copy is ready.
        internal static void Tick()
        {
            if (controller == null || !Plugin.MimicAfterDeath.Value) return;
            float now = Time.time;
            // A frame counts for at most 1 s, so a 5 s hitch or pause adds only 1 s; the very
            // first frame adds nothing.
            float step = lastWatch < 0 ? 0f : Mathf.Min(now - lastWatch, 1f);
            lastWatch = now;
            var director = GameDirector.instance;
            // Only the master client or a single player tracks heads; anywhere else, or outside a
            // running level, all counts start over.
            if (director == null || director.PlayerList == null || director.currentState != GameDirector.gameState.Main
                || !SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel())
            { unseen.Clear(); noted.Clear(); return; }

            // Dead players are taken up when their heads are triggered; leaving or being revived takes them down.
            foreach (var gone in unseen.Keys.Where(p => p == null || !p.deadSet).ToList()) { unseen.Remove(gone); noted.Remove(gone); }
            foreach (var player in director.PlayerList)
            {
                if (player == null || !player.deadSet) continue;
                var head = player.playerDeathHead;
                if (head == null || !head.triggered) continue;   // no head, or not triggered yet
                unseen.TryGetValue(player, out float wasUnseen);
                // Being seen even once sets the count back to zero.
                float nowUnseen = Seen(head, director.PlayerList) ? 0f : wasUnseen + step;
                unseen[player] = nowUnseen;
                if (nowUnseen >= Plugin.MimicHeadUnseenSeconds.Value && noted.Add(player))
                    Plugin.Log.LogInfo("Mimic: nobody has seen " + Name(player) + "'s head for " + Plugin.MimicHeadUnseenSeconds.Value + " s.");
                // This lets the note be logged again once the head has been seen and lost again.
                if (nowUnseen == 0f) noted.Remove(player);
            }
        }

        // Seen means: the head is being carried, or a living player's eyes have it in sight, close enough and in front of them.
        static bool Seen(PlayerDeathHead head, List<PlayerAvatar> players)
        {
            PhysGrabObject grabbed = head.physGrabObject;
            // A carried head counts as seen at any distance.
            if (grabbed != null && grabbed.playerGrabbing != null && grabbed.playerGrabbing.Count > 0) return true;   // being carried in someone's hands
            Vector3 at = grabbed != null ? grabbed.centerPoint : head.transform.position;
            foreach (var player in players)
            {
                if (player == null || player.isDisabled || player.deadSet) continue;
                Transform eye = player.PlayerVisionTarget != null ? player.PlayerVisionTarget.VisionTransform : null;
                // Without a vision transform, the eyes are taken as 1.5 m above the player's
                // position.
                Vector3 eyes = eye != null ? eye.position : player.transform.position + Vector3.up * 1.5f;
                Vector3 look = eye != null ? eye.forward : player.transform.forward;
                Vector3 gap = at - eyes;
                float dist = gap.magnitude;
                if (dist > SeeDistance) continue;
                // Within 1.5 m the head counts whichever way the player faces.
                if (dist > 1.5f && Vector3.Angle(look, gap) > SeeAngle) continue;
                // The ray runs from the head towards the eyes over exactly the distance, and
                // anything on the Default layer in between hides the head. Under 1 cm no ray is
                // cast, because dividing by that distance would give no usable direction.
                if (dist <= 0.01f || !Physics.Raycast(at, -gap / dist, dist, headMask, QueryTriggerInteraction.Ignore)) return true;
            }
            return false;
        }

        static PlayerAvatar ReadyToCopy()
        {
            PlayerAvatar best = null;
            // Picks the head unseen longest, among those at or past the setting; on a tie the
            // first one found is kept.
            float bestTime = Plugin.MimicHeadUnseenSeconds.Value;   // only one that has gone this long counts
            foreach (var entry in unseen)
                if (entry.Key != null && entry.Key.deadSet && entry.Value >= bestTime) { best = entry.Key; bestTime = entry.Value; }
            return best;
        }

        static bool ByGameTools(EnemyParent parent)
        {
            // The component is looked up by name, so GameTools need not be loaded.
            return parent.GetComponent("SpawnedByGameToolsHelper") != null;
        }

        static string Name(PlayerAvatar player)
        {
            return player != null && !string.IsNullOrEmpty(player.playerName) ? player.playerName : "a player";
        }

        static bool IsMimic(EnemyParent parent)
        {
            int key = parent.GetInstanceID();
            if (mimics.TryGetValue(key, out bool cached)) return cached;
            // Past 200 entries the whole cache is cleared to keep it small; entries are then
            // worked out again.
            if (mimics.Count > 200) mimics.Clear();
            return mimics[key] = parent.GetComponentInChildren(controller, true) != null;
        }

        static bool Another(EnemyParent self)
        {
            if (EnemyDirector.instance == null) return false;
            foreach (var spawned in EnemyDirector.instance.enemiesSpawned)
            {
                if (spawned == null || spawned == self || !IsMimic(spawned)) continue;
                if (spawned.Spawned) return true;
                // Counts the Mimic let in less than 5 s ago that has not set Spawned yet.
                if (spawned.GetInstanceID() == letInId && Time.time - letInAt < 5f) return true;   // just let in, not spawned yet
            }
            return false;
        }
    }
}
