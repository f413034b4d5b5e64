using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;

namespace DrataZa
{
    // the Mimic's own voices, recorded from the real lobby microphones.
    // all in memory; a line is cut when the player stops talking, and each player's clearest ones are kept
    internal static class MimicVoice
    {
        // being heard at all, and the lull that ends a line
        private const float Loud = 0.005f;
        private const float Pause = 0.5f;
        // the quiet kept from before a line starts, and the longest a line runs, in seconds
        private const float Before = 0.3f;
        private const float Longest = 7f;

        /// <summary>
        /// written by Tick and read by the processing callbacks, so it is swapped whole.
        /// </summary>
        private static volatile Voice own;

        // what is playing the Mimic's voice: its mouth, and the one it is copying
        private static AccessTools.FieldRef<object, AudioSource> mouth;
        private static AccessTools.FieldRef<object, PlayerAvatar> copied;
        private static AccessTools.FieldRef<object, int> ownRate;
        private static AccessTools.FieldRef<object, int> ownChannels;
        private static AccessTools.FieldRef<object, bool> ownCapturing;

        private static ConfigEntry<bool> tells;
        private static bool ready;
        private static LevelGenerator lastLevel;

        internal static void Apply(Harmony harmony, Assembly mod)
        {
            try
            {
                var controller = mod.GetType("Mimic.MimicController");
                var recorder = mod.GetType("Mimic.StimmRekorder");
                var speak = controller != null ? AccessTools.Method(controller, "SprechenRPC") : null;
                var record = recorder != null ? AccessTools.Method(recorder, "Starten") : null;
                var place = AccessTools.Method(typeof(Speaker), "OnAudioFrame");
                var own = AccessTools.Inner(typeof(PlayerVoiceChat), "LocalVoicePlaybackProcessor");
                var ownFloat = own != null
                    ? AccessTools.Method(own, "ProcessedFrame", new[] { typeof(float[]), typeof(bool) })
                    : null;
                var ownShort = own != null
                    ? AccessTools.Method(own, "ProcessedFrame", new[] { typeof(short[]), typeof(bool) })
                    : null;
                // everything is checked before anything is patched, so a missing member leaves the
                // game unpatched; ready is set only after every patch.
                if (speak == null || record == null || place == null || ownFloat == null || ownShort == null
                    || AccessTools.Field(controller, "stimme") == null || AccessTools.Field(controller, "vorbild") == null
                    || AccessTools.Field(own, "samplingRate") == null || AccessTools.Field(own, "channels") == null
                    || AccessTools.Field(own, "captureEnabled") == null)
                {
                    Plugin.Log.LogWarning("Mimic voices not found as expected; the Mimic records voices as it did.");
                    return;
                }

                mouth = AccessTools.FieldRefAccess<AudioSource>(controller, "stimme");
                copied = AccessTools.FieldRefAccess<PlayerAvatar>(controller, "vorbild");
                ownRate = AccessTools.FieldRefAccess<int>(own, "samplingRate");
                ownChannels = AccessTools.FieldRefAccess<int>(own, "channels");
                ownCapturing = AccessTools.FieldRefAccess<bool>(own, "captureEnabled");
                // when this setting is not found, no tells are played.
                tells = AccessTools.Field(mod.GetType("Mimic.Plugin"), "Tells")?.GetValue(null) as ConfigEntry<bool>;

                harmony.Patch(place, postfix: new HarmonyMethod(typeof(MimicVoice), nameof(Heard)));
                harmony.Patch(ownFloat, postfix: new HarmonyMethod(typeof(MimicVoice), nameof(SpokeFloat)));
                harmony.Patch(ownShort, postfix: new HarmonyMethod(typeof(MimicVoice), nameof(SpokeShort)));
                // a prefix returning false skips the mod's own recorder.
                harmony.Patch(record, prefix: new HarmonyMethod(typeof(MimicVoice), nameof(NoOldRecorder)));
                harmony.Patch(speak, prefix: new HarmonyMethod(typeof(MimicVoice), nameof(Speak)));
                ready = true;
                Plugin.Log.LogInfo("Mimic voices ready: every voice is recorded all game, in memory only, and each player's "
                    + Plugin.MimicVoiceLines.Value + " clearest lines are kept" + (Plugin.MimicRecordVoices.Value ? "." : " (switched off in the settings)."));
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("Mimic voices failed: " + error.Message);
            }
        }

        // each other player's voice as it reaches their speaker
        private static void Heard(Speaker __instance, FrameOut<float> frame)
        {
            try
            {
                if (frame == null || !heard.TryGetValue(__instance, out var voice)) return;
                var link = __instance.RemoteVoice;
                if (link == null) return;
                // at least one channel, so the division below cannot be by zero.
                var channels = Math.Max(1, link.VoiceInfo.Channels);
                var pcm = frame.Buf;
                if (pcm != null && pcm.Length >= channels)
                {
                    var frames = pcm.Length / channels;
                    voice.Hear(Mono(pcm, null, frames, channels, true), frames, link.VoiceInfo.SamplingRate);
                }
                // the end of a stream ends the line at once.
                if (frame.EndOfStream) voice.Stop();
            }
            catch { }
        }

        // your own voice, as processed for sending; silent while not capturing
        private static void SpokeFloat(object __instance, float[] _samples, bool _active)
        {
            try
            {
                var voice = own;
                if (voice == null || _samples == null) return;
                var channels = Math.Max(1, ownChannels(__instance));
                var frames = _samples.Length / channels;
                voice.Hear(Mono(_samples, null, frames, channels, _active && ownCapturing(__instance)), frames, ownRate(__instance));
            }
            catch { }
        }

        private static void SpokeShort(object __instance, short[] _samples, bool _active)
        {
            try
            {
                var voice = own;
                if (voice == null || _samples == null) return;
                var channels = Math.Max(1, ownChannels(__instance));
                var frames = _samples.Length / channels;
                voice.Hear(Mono(null, _samples, frames, channels, _active && ownCapturing(__instance)), frames, ownRate(__instance));
            }
            catch { }
        }

        // one channel out (a mic is mono; a headset streams two copies of it)
        [ThreadStatic] private static float[] mono;

        private static float[] Mono(float[] wide, short[] whole, int frames, int channels, bool on)
        {
            // the buffer is reused per thread and may be longer than frames; callers read only the
            // first frames entries, and Hear copies them before the next call. At least 4096
            // avoids growing it for small frames.
            if (mono == null || mono.Length < frames) mono = new float[Math.Max(frames, 4096)];
            for (var frame = 0; frame < frames; frame++)
            {
                float sum = 0;
                // while off the sum stays 0, so silence still flows in, keeping the lull count
                // running and the remembered quiet current.
                if (on) for (var channel = 0; channel < channels; channel++)
                    sum += wide != null ? wide[frame * channels + channel] : whole[frame * channels + channel] / 32768f;
                sum /= channels;
                mono[frame] = float.IsNaN(sum) || float.IsInfinity(sum) ? 0 : Mathf.Clamp(sum, -1f, 1f);
            }
            return mono;
        }

        // the mod's own recorder is left out of it while this feature is on
        private static bool NoOldRecorder() => !ready || !Plugin.MimicRecordVoices.Value;

        // its mouth takes one of our lines instead of straight from its own records
        private static bool Speak(MonoBehaviour __instance, int index)
        {
            // any failure falls back to the original call.
            try
            {
                // true lets the original call run; false skips it.
                if (!ready || !Plugin.MimicRecordVoices.Value) return true;
                var mouth = MimicVoice.mouth(__instance);
                var copied = MimicVoice.copied(__instance);
                if (mouth == null || copied == null) return false;
                // a line still playing is not cut off; the call is skipped.
                if (mouth.isPlaying) return false;
                var key = Key(copied);
                var line = Pick(key, index);
                if (line == null)
                {
                    // this set serves both messages, so a Mimic logged as quiet is not logged
                    // again when it later speaks.
                    if (spokeNoted.Add(__instance.GetInstanceID()))
                        Plugin.Log.LogInfo("Mimic has no recorded lines of " + Name(copied) + " yet, so it stays quiet.");
                    return false;
                }

                mouth.clip = line.Clip();
                // tells give the Mimic away through a voice that isn't quite theirs
                var tell = tells != null && tells.Value && UnityEngine.Random.value < 0.12f;
                mouth.pitch = !tell ? UnityEngine.Random.Range(0.97f, 1.03f)
                    : UnityEngine.Random.value < 0.5f ? UnityEngine.Random.Range(0.78f, 0.86f) : UnityEngine.Random.Range(1.18f, 1.28f);
                mouth.Play();
                if (spokeNoted.Add(__instance.GetInstanceID()))
                    Plugin.Log.LogInfo("Mimic speaks with " + Name(copied) + "'s recorded lines (" + kept[key].Count + " kept).");
                return false;
            }
            catch { return true; }
        }

        // ----- sorting out whose voice is whose -----

        private static readonly ConcurrentQueue<Said> done = new ConcurrentQueue<Said>();
        private static readonly Dictionary<string, Voice> voices = new Dictionary<string, Voice>();
        private static readonly Dictionary<string, List<Line>> kept = new Dictionary<string, List<Line>>();
        private static readonly Dictionary<string, Line> lastPlayed = new Dictionary<string, Line>();
        private static readonly HashSet<int> spokeNoted = new HashSet<int>();
        private static volatile Dictionary<Speaker, Voice> heard = new Dictionary<Speaker, Voice>();

        // each player has their own, and a line is only recorded while they are talking
        private sealed class Voice
        {
            /// <summary>
            /// Hear and Check run from different callers and share this state.
            /// </summary>
            private readonly object sync = new object();
            private readonly List<float> line = new List<float>();
            private float[] ring = new float[1];
            private int rate;
            private int ringAt;
            private int ringCount;
            private int quiet;
            private bool talking;
            private long lastSound;

            internal volatile string Key;
            internal volatile string Name;
            internal volatile bool Allowed;

            internal void Hear(float[] sound, int frames, int samplingRate)
            {
                // no frames or no rate is ignored; it would divide by zero below.
                if (frames <= 0 || samplingRate <= 0) return;
                lock (sync)
                {
                    // the ring is sized from the rate, so a new rate starts over and drops any
                    // unfinished line.
                    if (samplingRate != rate) Restart(samplingRate);
                    lastSound = Stopwatch.GetTimestamp();
                    float volume = 0;
                    for (var frame = 0; frame < frames; frame++) volume += Math.Abs(sound[frame]);
                    // the mean level of the frame decides whether it counts as talking.
                    var talk = volume / frames > Loud;

                    if (!talking)
                    {
                        // talking is what starts a line, and only while the player may be recorded
                        if (!talk || !Allowed) { Remember(sound, frames); return; }
                        talking = true;
                        quiet = 0;
                        line.Clear();
                        // the quiet just before a word belongs with it
                        for (var i = 0; i < ringCount; i++) line.Add(ring[((ringAt - ringCount + i) % ring.Length + ring.Length) % ring.Length]);
                        // the remembered quiet is used once, then refilled from scratch.
                        ringCount = 0;
                    }

                    for (var frame = 0; frame < frames; frame++) line.Add(sound[frame]);
                    // only the quiet since the last loud frame counts; one loud frame resets it.
                    quiet = talk ? 0 : quiet + frames;
                    // at 48000 Hz a line ends after 24000 quiet samples (0.5 s) or at 336000
                    // samples (7 s).
                    if (quiet >= rate * Pause || line.Count >= rate * Longest) End();
                }
            }

            internal void Stop()
            {
                lock (sync) { if (talking) End(); }
            }

            // ending on a clock, so a line still ends when the voice stops coming
            internal void Check()
            {
                lock (sync)
                {
                    if (!talking) return;
                    // a player who may no longer be recorded loses the unfinished line instead of
                    // having it kept.
                    if (!Allowed) { Restart(rate); return; }
                    // no audio at all for 0.6 s ends the line even when no end-of-stream frame
                    // ever arrives.
                    if (Stopwatch.GetTimestamp() - lastSound > Stopwatch.Frequency * 6 / 10) End();
                }
            }

            private void Remember(float[] sound, int frames)
            {
                for (var frame = 0; frame < frames; frame++)
                {
                    ring[ringAt] = sound[frame];
                    ringAt = (ringAt + 1) % ring.Length;
                }
                ringCount = Math.Min(ring.Length, ringCount + frames);
            }

            private void End()
            {
                // at 48000 Hz a line needs at least 28800 samples (0.6 s) to be judged.
                if (line.Count >= rate * Shortest) done.Enqueue(new Said { Key = Key, Pcm = line.ToArray(), Rate = rate });
                talking = false;
                quiet = 0;
                line.Clear();
            }

            private void Restart(int samplingRate)
            {
                rate = samplingRate;
                ring = new float[Math.Max(1, (int)(samplingRate * Before))];
                ringAt = ringCount = quiet = 0;
                talking = false;
                line.Clear();
            }
        }

        // a line of somebody talking, as soon as they stop, for judging on the next tick
        private sealed class Said
        {
            internal string Key;
            internal float[] Pcm;
            internal int Rate;
        }

        // shorter than this, and it is a grunt or the end of a word rather than a line
        private const float Shortest = 0.6f;
        // a finished line, scored by how much it sounds like somebody talking, and brought to a common volume
        private sealed class Line
        {
            internal float Score;
            private short[] pcm;
            private int rate;
            private AudioClip clip;

            internal static Line Judge(float[] sound, int rate)
            {
                // how loud each part of it was, a hundredth of a second at a time
                var window = Math.Max(1, rate / 100);
                var windows = sound.Length / window;
                if (windows < 5) return null;
                var windowed = new float[windows];
                for (var i = 0; i < windows; i++)
                {
                    float sum = 0;
                    for (var frame = i * window; frame < (i + 1) * window; frame++) sum += Math.Abs(sound[frame]);
                    windowed[i] = sum / window;
                }
                var begins = Array.FindIndex(windowed, v => v > Loud);
                var ends = Array.FindLastIndex(windowed, v => v > Loud);
                // no window above Loud means nothing to keep; ends is then -1 as well.
                if (begins < 0) return null;

                // how much of it is actually voiced, and how strongly
                var active = 0;
                float energy = 0;
                for (var i = begins; i <= ends; i++)
                    if (windowed[i] > 0.01f) { active++; energy += windowed[i]; }

                var start = Math.Max(0, begins - 10) * window;
                // the cut keeps 10 windows (100 ms) before the first loud window and 15 after the
                // last, clamped to the buffer.
                var stop = Math.Min(sound.Length, (ends + 16) * window);
                var length = stop - start;
                var seconds = (float)length / rate;
                if (seconds < Shortest) return null;

                float peak = 0;
                var clipped = 0;
                for (var frame = start; frame < stop; frame++)
                {
                    var level = Math.Abs(sound[frame]);
                    if (level > peak) peak = level;
                    if (level >= 0.99f) clipped++;
                }
                if (peak < 0.001f) return null;

                var solid = (float)active / (ends - begins + 1);
                // the length weight climbs to 1 over the first second, stays 1 up to 4 s, then
                // falls as 4/seconds: 7 s gives 0.57.
                var lengthWeight = seconds <= 1f ? seconds : seconds <= 4f ? 1f : 4f / seconds;
                // 0.3 is the floor of the score. Each clipped sample costs
                // 50/length, so 2% clipped samples zeroes it: 1 s at 48000 Hz with 480 clipped
                // halves the score. A 2 s line, fully voiced and unclipped, scores 1.
                var score = lengthWeight * (0.3f + 0.7f * solid) * Math.Max(0f, 1f - clipped * 50f / length);
                // more of a murmur than a line
                if (active == 0 || energy / active < 0.01f) score *= 0.6f;
                if (score < 0.1f) return null;

                // both ends brought to nothing, so it does not click in and out
                var boost = Math.Min(4f, 0.8f / peak);
                // a 5 ms fade (240 samples at 48000 Hz), never more than a quarter of the line.
                var fade = Math.Min(length / 4, rate / 200);
                var keep = new short[length];
                for (var frame = 0; frame < length; frame++)
                {
                    float level = sound[start + frame] * boost;
                    if (frame < fade) level *= (float)frame / fade;
                    if (frame >= length - fade) level *= (float)(length - 1 - frame) / fade;
                    // clamped symmetrically to ±32767 so Clip's division by 32767 never goes past
                    // 1.
                    keep[frame] = (short)Mathf.Clamp(level * 32767f, -32767, 32767);
                }
                return new Line { Score = score, pcm = keep, rate = rate };
            }

            internal AudioClip Clip()
            {
                // the clip is made once, on first use, and stays until Drop.
                if (clip != null) return clip;
                var floats = new float[pcm.Length];
                for (var i = 0; i < pcm.Length; i++) floats[i] = pcm[i] / 32767f;
                clip = AudioClip.Create("Sytevel Mimic line", floats.Length, 1, rate, false);
                clip.SetData(floats, 0);
                return clip;
            }

            internal void Drop()
            {
                if (clip != null) UnityEngine.Object.Destroy(clip);
                clip = null;
            }
        }

        // ----- keeping them -----

        internal static void Tick()
        {
            if (!ready || RunManager.instance == null) return;
            // Forget runs on every tick at the main menu; it returns early once there is nothing
            // left to drop.
            if (SemiFunc.IsMainMenu()) { Forget(); return; }

            var roster = GameDirector.instance != null ? GameDirector.instance.PlayerList : null;
            var byMike = new Dictionary<Speaker, Voice>(new Same<Speaker>());
            Voice mine = null;
            // menu levels are never recorded.
            var allowed = Plugin.MimicRecordVoices.Value && !SemiFunc.MenuLevel();
            // everyone is cleared first, so a player gone from the roster stops being recorded and
            // Check throws away their unfinished line.
            foreach (var voice in voices.Values) voice.Allowed = false;
            if (roster != null) foreach (var player in roster)
            {
                if (player == null || player.voiceChat == null) continue;
                var key = Key(player);
                // voices are kept by key across levels, so lines survive from level to level until
                // Forget.
                if (!voices.TryGetValue(key, out var voice)) voices[key] = voice = new Voice();
                voice.Key = key;
                voice.Name = Name(player);
                // only a player still playing: not one who is disabled or dead
                var allow = allowed && !player.isDisabled && !player.deadSet;
                voice.Allowed = allow;
                if (player.isLocal) mine = voice;
                else if (player.voiceChat.speaker != null) byMike[player.voiceChat.speaker] = voice;
            }
            // the map is rebuilt and swapped whole rather than edited, so Heard only ever reads a
            // dictionary that nobody is changing.
            heard = byMike;
            own = mine;

            // lines that have stopped being talked may be cut now, between words
            foreach (var voice in voices.Values) voice.Check();

            while (done.TryDequeue(out var said))
            {
                var judged = Line.Judge(said.Pcm, said.Rate);
                if (judged != null) Keep(said.Key, judged);
            }

            NoteLevel();
        }

        // a player's lines, the best-scored ones kept and the rest let go
        private static void Keep(string key, Line line)
        {
            if (!kept.TryGetValue(key, out var lines)) kept[key] = lines = new List<Line>();
            lines.Add(line);
            // best first, so trimming drops the lowest, possibly the line just added. A kept count
            // of zero or less keeps nothing.
            lines.Sort((a, b) => b.Score.CompareTo(a.Score));
            while (lines.Count > Plugin.MimicVoiceLines.Value)
            {
                // the clip is destroyed before the line is let go.
                lines[lines.Count - 1].Drop();
                lines.RemoveAt(lines.Count - 1);
            }
        }

        // which of a player's recorded lines the Mimic speaks next: the queue's own pick
        // unless that would say one it said just before, since a Mimic repeating itself is noticed
        private static Line Pick(string key, int index)
        {
            if (!kept.TryGetValue(key, out var lines) || lines.Count == 0) return null;
            // a negative index still lands in range: -1 with 3 lines picks 2.
            var start = ((index % lines.Count) + lines.Count) % lines.Count;
            // with a single line it is repeated anyway.
            if (lines.Count > 1 && lastPlayed.TryGetValue(key, out var last) && lines[start] == last)
                start = (start + 1) % lines.Count;
            return lastPlayed[key] = lines[start];
        }

        // once per generated level: how many lines each player has kept so far
        private static void NoteLevel()
        {
            var level = LevelGenerator.Instance;
            // once per generated level, and only in an actual run level.
            if (level == null || level == lastLevel || !level.Generated || !SemiFunc.RunIsLevel()) return;
            lastLevel = level;

            var collected = kept.Where(k => k.Value.Count > 0)
                .Select(k => (voices.TryGetValue(k.Key, out var voice) ? voice.Name : "a player") + " " + k.Value.Count)
                .ToList();
            Plugin.Log.LogInfo("Mimic voice lines kept so far: " + (collected.Count > 0 ? string.Join(", ", collected) : "none yet") + ".");
        }

        // leaving a run: what was recorded of a cast list that is now going is not something to keep
        private static void Forget()
        {
            heard = new Dictionary<Speaker, Voice>();
            own = null;
            lastLevel = null;
            if (kept.Count == 0 && voices.Count == 0) return;
            foreach (var lines in kept.Values) foreach (var line in lines) line.Drop();
            kept.Clear();
            voices.Clear();
            lastPlayed.Clear();
            spokeNoted.Clear();
            while (done.TryDequeue(out _)) { }
            Plugin.Log.LogInfo("Mimic voice recordings dropped (back at the main menu).");
        }

        // a player's Steam ID, or their name where there is none
        private static string Key(PlayerAvatar player) => string.IsNullOrEmpty(player.steamID) ? player.playerName ?? "?" : player.steamID;

        private static string Name(PlayerAvatar player) => string.IsNullOrEmpty(player.playerName) ? "a player" : player.playerName;

        // a reference comparer, so no overridden equality is used
        private sealed class Same<T> : IEqualityComparer<T> where T : class
        {
            /// <summary>
            /// with only a class constraint, == here is plain reference identity, so an overloaded
            /// == on the compared type (such as Unity's) is not used.
            /// </summary>
            public bool Equals(T a, T b) => a == b;
            public int GetHashCode(T o) => RuntimeHelpers.GetHashCode(o);
        }
    }
}
