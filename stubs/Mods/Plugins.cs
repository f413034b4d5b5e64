// Stand-in for the other plugins DrataZa works with: each one's plugin class, loaded by the
// Chainloader under the GUID the fixes look for. What each does lies in its own file beside this.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace REPOLib
{
    [BepInPlugin("REPOLib", "REPOLib", "1.0.0")]
    public class REPOLibPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            ConfigManager.DeveloperMode = Config.Bind("Developer", "DeveloperMode", false, "Developer mode.");
            ConfigManager.VanillaDeveloperMode = Config.Bind("Developer", "VanillaDeveloperMode", false, "The game's own developer mode.");
        }
    }

    public static class ConfigManager
    {
        public static ConfigEntry<bool> DeveloperMode { get; internal set; }
        public static ConfigEntry<bool> VanillaDeveloperMode { get; internal set; }
    }

    namespace Modules
    {
        public static class Levels
        {
            static readonly List<Level> registered = new List<Level>();
            public static IReadOnlyList<Level> RegisteredLevels => registered;
            /// <summary>A level plugin registers its level.</summary>
            public static void RegisterLevel(Level level) => registered.Add(level);
        }
    }
}

namespace REPOConfig
{
    [BepInPlugin("nickklmao.repoconfig", "REPOConfig", "1.0.0")]
    public class REPOConfigPlugin : BaseUnityPlugin { }
}

namespace REPOFidelity
{
    [BepInPlugin("Vippy.REPOFidelity", "REPO Fidelity", "1.0.0")]
    public class FidelityPlugin : BaseUnityPlugin { }
}

namespace Zichen_LateJoinNow
{
    [BepInPlugin("zichen.latejoinnow", "Late Join Now", "1.0.0")]
    public class LateJoinNowPlugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("zichen.latejoinnow").Patch(AccessTools.Method(typeof(RunManager), nameof(RunManager.ChangeLevel)),
            prefix: new HarmonyMethod(typeof(LevelChangePatch), nameof(LevelChangePatch.RunManagerChangeLevelPrefix)));
    }
}

namespace WesleysEnemies
{
    [BepInPlugin("WesleysEnemies", "Wesley's Enemies", "1.0.0")]
    public class WesleysEnemiesPlugin : BaseUnityPlugin { }
}

namespace RobeStalker
{
    [BepInPlugin("CrowOfJudgement.RobeStalker", "RobeStalker", "1.0.0")]
    public class RobeStalkerPlugin : BaseUnityPlugin
    {
        // the stalking moves on each frame
        private void Update() => RobeStalkerPatch.UpdatePatch();
    }
}

namespace Krild_CCTV_Stalk_Ur_Friends
{
    [BepInPlugin("KrildCCTV", "Krild CCTV", "1.0.0")]
    public class CctvPlugin : BaseUnityPlugin { }
}

namespace MapVote
{
    [BepInPlugin("ExampleDev.MapVote", "Map Vote", "1.0.0")]
    public class MapVotePlugin : BaseUnityPlugin { }
}

namespace Mimic
{
    [BepInPlugin("modauthor.mimic", "Mimic", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> Tells;
        private void Awake() => Tells = Config.Bind("Mimic", "Tells", true, "The Mimic's voice sometimes gives it away.");
    }
}
