/*
 * Binds twenty-eight settings into internal static ConfigEntry fields that the rest of the
 * assembly can reach, hands one Harmony instance to each fix's Apply, and drives per-frame work
 * from Unity's Update. All settings are bound in Awake before the first Apply call, so a fix that
 * reads its entries while patching finds them already set. Update runs seven ticks on every frame
 * in a fixed order, while ModCheck.Tick is gated by a timer kept in unscaled time. The nine soft
 * dependencies only make BepInEx load those plugins first when they are installed, and this plugin
 * still loads without them.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DrataZa;

/// <summary>
/// The start: BepInEx creates this plugin, Awake binds the settings from the plugin's .cfg file and
/// applies each fix, and every frame runs the fixes' ticks.
/// </summary>
[BepInPlugin(Guid, "DrataZa", "1.0.0")]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("zichen.latejoinnow", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("nickklmao.repoconfig", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("WesleysEnemies", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("CrowOfJudgement.RobeStalker", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("KrildCCTV", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("ExampleDev.MapVote", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Vippy.REPOFidelity", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("modauthor.mimic", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// The GUID names this plugin to BepInEx, the settings file (the GUID plus .cfg in the config
    /// folder) and the Harmony instance made in Awake. Changing it starts a fresh settings file and
    /// a new patch owner id.
    /// </summary>
    public const string Guid = "sytevel.drataza";

    /// <summary>
    /// Set first thing in Awake and null before then, so code that logs through it must not run
    /// earlier.
    /// </summary>
    internal static ManualLogSource Log;

    /// <summary>
    /// Each entry's type follows the default passed to Bind, so the field and the literal must
    /// agree. 10f gives a float entry, while 10 would give an int one that does not compile against
    /// a ConfigEntry&lt;float&gt; field.
    /// </summary>
    internal static ConfigEntry<int> ChatLetters;
    internal static ConfigEntry<bool> LateJoinRecordClear;
    internal static ConfigEntry<string> QuietSoundsIn;
    internal static ConfigEntry<int> QuietSoundsVolume;
    internal static ConfigEntry<int> VoodooRooms;
    internal static ConfigEntry<bool> PillarSounds;
    internal static ConfigEntry<bool> RobePaceByTime;
    internal static ConfigEntry<bool> LevelPanelHidden;
    internal static ConfigEntry<bool> CctvOnlyWhenSeen;
    internal static ConfigEntry<int> CctvFramesPerSecond;
    internal static ConfigEntry<bool> CheckMods;
    internal static ConfigEntry<float> JoinGraceSeconds;
    internal static ConfigEntry<int> MapChoices;
    internal static ConfigEntry<bool> MapRandomAny;
    internal static ConfigEntry<bool> FidelityGameLook;
    internal static ConfigEntry<bool> FidelityLookSet;
    internal static ConfigEntry<string> MergeRoomsIn;
    internal static ConfigEntry<bool> HalveBigPictures;
    internal static ConfigEntry<int> BigPictureSize;
    internal static ConfigEntry<string> SmallerPicturesIn;
    internal static ConfigEntry<int> SmallerPictureScale;
    internal static ConfigEntry<bool> EnemySoundFix;
    internal static ConfigEntry<int> FarSoundRooms;
    internal static ConfigEntry<bool> MimicAfterDeath;
    internal static ConfigEntry<float> MimicHeadUnseenSeconds;
    internal static ConfigEntry<bool> MimicRecordVoices;
    internal static ConfigEntry<int> MimicVoiceLines;
    internal static ConfigEntry<bool> MimicFixLooks;

    /// <summary>
    /// Unscaled time before which Update skips the mod check. It starts at 0, so the first Update
    /// runs the check at once.
    /// </summary>
    private float nextModCheck;

    private void Awake()
    {
        Log = Logger;
        // The section and key pair identifies a setting in the .cfg file. Renaming either makes it
        // a new setting with its default, and the user's old value is no longer read.
        ChatLetters = Config.Bind("Chat", "ChatLetters", 50, "Letters a chat line may hold (the game's own limit is 50).");
        LateJoinRecordClear = Config.Bind("Late Join Now", "LateJoinRecordClear", true, "Clear Late Join Now's room record at every level start.");
        QuietSoundsIn = Config.Bind("Sound", "QuietSoundsIn", "", "Levels whose background sound is turned down, separated by commas.");
        QuietSoundsVolume = Config.Bind("Sound", "QuietSoundsVolume", 50, "Background sound in those levels, in percent.");
        VoodooRooms = Config.Bind("Sound", "VoodooRooms", 4, "Rooms over which the Voodoo is heard.");
        PillarSounds = Config.Bind("Sound", "PillarSounds", true, "Fade the Gusher's and Roaster's hum and muffle their sounds behind walls.");
        EnemySoundFix = Config.Bind("Sound", "EnemySoundFix", true, "Shape modded monsters' sounds.");
        FarSoundRooms = Config.Bind("Sound", "FarSoundRooms", 3, "Rooms over which a modded monster's far sounds fade out.");
        RobePaceByTime = Config.Bind("Monsters", "RobePaceByTime", true, "RobeStalker stalks by time, not by frames.");
        LevelPanelHidden = Config.Bind("Interface", "LevelPanelHidden", true, "Keep the level panel off until the map is out.");
        CctvOnlyWhenSeen = Config.Bind("CCTV", "CctvOnlyWhenSeen", true, "Draw a CCTV monitor's picture only while it is seen.");
        CctvFramesPerSecond = Config.Bind("CCTV", "CctvFramesPerSecond", 10, "Pictures a second a seen CCTV monitor draws.");
        CheckMods = Config.Bind("Multiplayer", "CheckMods", true, "As the host, refuse players who run mods you don't.");
        JoinGraceSeconds = Config.Bind("Multiplayer", "JoinGraceSeconds", 10f, "Seconds a joining player has to report their mods.");
        MapChoices = Config.Bind("Map Vote", "MapChoices", 3, "Maps offered in a Map Vote, besides Random.");
        MapRandomAny = Config.Bind("Map Vote", "MapRandomAny", false, "A Random win draws from every map, not only the offered ones.");
        FidelityGameLook = Config.Bind("REPO Fidelity", "FidelityGameLook", true, "Keep the game's own picture while Fidelity's Pixelation is on.");
        FidelityLookSet = Config.Bind("REPO Fidelity", "FidelityLookSet", false, "Set once Fidelity's settings have been switched on; leave it.");
        MergeRoomsIn = Config.Bind("Levels", "MergeRoomsIn", "", "Levels whose still room parts are merged, separated by commas.");
        HalveBigPictures = Config.Bind("Levels", "HalveBigPictures", true, "Halve big room pictures of level mods.");
        BigPictureSize = Config.Bind("Levels", "BigPictureSize", 2048, "Pictures this many pixels across or more are halved.");
        SmallerPicturesIn = Config.Bind("Levels", "SmallerPicturesIn", "", "Levels whose pictures are redrawn smaller, separated by commas.");
        SmallerPictureScale = Config.Bind("Levels", "SmallerPictureScale", 50, "Size of those redrawn pictures, in percent.");
        MimicAfterDeath = Config.Bind("Mimic", "MimicAfterDeath", true, "A Mimic comes only for a dead player whose head has gone unseen.");
        MimicHeadUnseenSeconds = Config.Bind("Mimic", "MimicHeadUnseenSeconds", 10f, "Seconds a dead player's head must go unseen.");
        MimicRecordVoices = Config.Bind("Mimic", "MimicRecordVoices", true, "Record players' lines for the Mimic to speak.");
        MimicVoiceLines = Config.Bind("Mimic", "MimicVoiceLines", 8, "Lines kept of each player.");
        MimicFixLooks = Config.Bind("Mimic", "MimicFixLooks", true, "Rest the Mimic's legs like the model's and give it a flashlight.");

        // A single Harmony instance under the plugin GUID owns every patch the fixes make, so
        // those patches can be told apart from other plugins' patches by that id.
        var harmony = new Harmony(Guid);
        ChatLength.Apply(harmony);
        LateJoinFix.Apply(harmony);
        LateJoinRecordFix.Apply(harmony);
        QuietSounds.Apply(harmony);
        SettingsLock.Apply(harmony);
        VoodooFix.Apply(harmony);
        PillarSoundFix.Apply(harmony);
        RobeStalkerPace.Apply(harmony);
        LevelPanelFix.Apply(harmony);
        CctvThrottle.Apply(harmony);
        MapChoice.Apply(harmony);
        FidelityLook.Apply(harmony);
        RoomMerge.Apply(harmony);
        LevelTextures.Apply();
        EnemySounds.Apply(harmony);
        MimicHold.Apply(harmony);
    }

    /// <summary>
    /// Unity calls this once per frame while the component is enabled. The ticks come before the
    /// gated check, so its early return never skips them.
    /// </summary>
    private void Update()
    {
        DevMode.Tick();
        MapChoice.Tick();
        LobbyButtons.Tick();
        LevelTextures.Tick();
        MimicHold.Tick();
        MimicVoice.Tick();
        MimicArms.Tick();
        // the mod list check every quarter second
        if (Time.unscaledTime < nextModCheck) return;
        // The next check is set from the current time, not added to the old mark. At unscaledTime
        // 3.1 it becomes 3.35, and a long frame ending at 3.9 moves it to 4.15 instead of letting
        // several checks run back to back. Unscaled time keeps the quarter-second pace when
        // Time.timeScale is 0 or changed.
        nextModCheck = Time.unscaledTime + 0.25f;
        ModCheck.Tick();
    }
}
