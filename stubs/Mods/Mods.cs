// Stand-in for what the other plugins do where DrataZa's fixes reach them: REPOConfig's menu, REPO
// Fidelity's settings, Late Join Now's cleanup and room record, Wesley's Enemies' Voodoo and Gusher,
// RobeStalker's stalking, the CCTV monitor, Map Vote and GameTools' spawn marker. Members keep the
// shapes the fixes look for; methods the fixes patch are kept from being inlined.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace REPOConfig
{
    public static class ConfigMenu
    {
        /// <summary>The mod whose page is open, if any.</summary>
        public static string openPage;

        // lays the menu's buttons out, each under the given parent
        public static void Initialize(Transform parent)
        {
            var layouts = new List<Action<Transform>>
            {
                bar => new GameObject("Button - Mods").transform.SetParent(bar, false),
                bar => new GameObject("Button - Back").transform.SetParent(bar, false),
            };
            foreach (var layout in layouts) layout(parent);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreateModMenu(string mod) => openPage = mod;
    }
}

namespace REPOFidelity
{
    public static class Settings
    {
        public static int suppressed;
        public static bool Pixelation { get; set; }
        public static bool MotionBlurOverride { get; set; }
        public static bool ChromaticAberration { get; set; }
        public static bool LensDistortion { get; set; }
        public static bool FilmGrain { get; set; }
        public static void PushPresetRevertSuppression() => suppressed++;
        public static void PopPresetRevertSuppression() => suppressed--;
    }

    public static class VRCompat
    {
        /// <summary>A headset is in use.</summary>
        public static bool Headset;

        public static bool Active { [MethodImpl(MethodImplOptions.NoInlining)] get => Headset; }
    }
}

namespace Zichen_LateJoinNow
{
    public static class LateJoinNowHooks
    {
        private static Dictionary<int, bool> _moduleConnApplied = new Dictionary<int, bool>();
        /// <summary>What it holds for the level: dropped by the level-change cleanup.</summary>
        public static List<string> levelState = new List<string>();

        /// <summary>A room's connections were applied.</summary>
        public static void ModuleConnected(int room) => _moduleConnApplied[room] = true;
        public static int RoomsRecorded => _moduleConnApplied.Count;
        public static void ResetModuleConnApplied() => _moduleConnApplied.Clear();
    }

    public static class LevelChangePatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RunManagerChangeLevelPrefix() => LateJoinNowHooks.levelState.Clear();
    }
}

namespace WesleysEnemies.AI
{
    public class VoodooAnim : MonoBehaviour
    {
        public AudioSource ambientAudio, rageAmbientAudio;
        public Sound footstepLeftSound, footstepRightSound, voodooMoveSound;
    }

    public class Voodoo : MonoBehaviour
    {
        public VoodooAnim VoodooAnim;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake() => VoodooAnim = GetComponentInChildren<VoodooAnim>(true);
    }

    public class Gusher : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake() { }
    }
}

namespace RobeStalker
{
    public static class RobeStalkerPatch
    {
        /// <summary>How far the stalking of each player has come.</summary>
        public static Dictionary<string, int> StalkingProgressDictionary { get; } = new Dictionary<string, int>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdatePatch()
        {
            foreach (var player in StalkingProgressDictionary.Keys.ToList())
            {
                var next = StalkingProgressDictionary[player] + 10;
                StalkingProgressDictionary[player] = next;
            }
        }
    }
}

namespace Krild_CCTV_Stalk_Ur_Friends.Behaviours
{
    public class KrildItemMonitor : MonoBehaviour
    {
        public Camera cameraItem;
        public MeshRenderer screenRenderer;
        public bool noSignal;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start() { }
    }
}

namespace MenuLib
{
    public class REPOScrollViewElement
    {
        public bool visibility { get; set; } = true;
    }

    public class REPOButton : MonoBehaviour
    {
        public REPOScrollViewElement repoScrollViewElement { get; } = new REPOScrollViewElement();
    }
}

namespace MapVote
{
    public class VoteOptionButton
    {
        public string Level { get; set; }
        public MenuLib.REPOButton Button { get; set; }
        public bool IsRandomButton { get; set; }
    }

    public class Votes
    {
        /// <summary>Each voter's actor number with the level they voted for.</summary>
        public Dictionary<int, string> Values = new Dictionary<int, string>();
    }

    public static class MapVote
    {
        public static List<VoteOptionButton> VoteOptionButtons = new List<VoteOptionButton>();
        public static Votes CurrentVotes = new Votes();
        public static string WonMap;
        public static bool DisableInput;
        /// <summary>The level played last.</summary>
        public static string LastPlayed;

        public static bool HasBeenLastPlayed(string level) => level == LastPlayed;

        // one option a level of the run, then Random
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreateVotePopup()
        {
            var popup = new GameObject("Map Vote Popup").transform;
            VoteOptionButtons.Clear();
            foreach (var level in RunManager.instance.levels.Where(l => l != null)) Add(popup, level.name, false);
            Add(popup, "Random", true);
        }

        static void Add(Transform popup, string level, bool random)
        {
            var button = new GameObject("Button - " + level).AddComponent<MenuLib.REPOButton>();
            button.transform.SetParent(popup, false);
            VoteOptionButtons.Add(new VoteOptionButton { Level = level, Button = button, IsRandomButton = random });
        }

        // the live options with the most votes
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<VoteOptionButton> GetEligibleOptions()
        {
            var counts = VoteOptionButtons.ToDictionary(o => o, o => CurrentVotes.Values.Values.Count(v => v == o.Level));
            var most = counts.Count == 0 ? 0 : counts.Values.Max();
            return counts.Where(c => c.Value == most).Select(c => c.Key).ToList();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetWinningMap()
        {
            var eligible = GetEligibleOptions();
            return WonMap = eligible[UnityEngine.Random.Range(0, eligible.Count)].Level;
        }
    }
}

namespace GameTools
{
    /// <summary>Marks an enemy GameTools spawned by hand.</summary>
    public class SpawnedByGameToolsHelper : MonoBehaviour { }
}
