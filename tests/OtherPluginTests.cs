/*
 * Checks behaviour of other loaded mods: a late-join mod's cleanup and room record, a stalking
 * mod's progress rate, graphics settings applied once on first start, and a CCTV monitor that
 * renders only while in view. Tests touch those mods' static state directly and put it back
 * afterwards, since every test shares one host.
 */
using System.IO;
using Krild_CCTV_Stalk_Ur_Friends.Behaviours;
using Photon.Realtime;
using REPOFidelity;
using RobeStalker;
using UnityEngine;
using Xunit;
using Zichen_LateJoinNow;

[Collection("host")]
public class OtherPluginTests(Host host)
{
    [Fact]
    public void LateJoinNowCleansUpOnlyOnARealLevelChange()
    {
        host.Fresh();
        var run = new GameObject("Run").AddComponent<RunManager>();
        run.levelLobbyMenu = new Level { name = "Lobby Menu" };
        var level = new Level { name = "Level" };
        run.levels.Add(level);
        run.levelCurrent = level;
        // Seeds one entry, runs the change and reports whether it was emptied. Clearing afterwards
        // keeps cases apart.
        bool CleanedUpOn(System.Action change)
        {
            LateJoinNowHooks.levelState.Add("held");
            change();
            var cleaned = LateJoinNowHooks.levelState.Count == 0;
            LateJoinNowHooks.levelState.Clear();
            return cleaned;
        }
        // Outside multiplayer a restart doesn't clean up, and neither does a client changing to
        // the same level. Leaving the lobby menu for a level does, and so does a change made while
        // this player is host.
        Assert.False(CleanedUpOn(run.RestartRun));
        var (boss, me) = (new Player(1, "Host"), new Player(2, "Me"));
        Host.Join(me, boss, me);
        Assert.False(CleanedUpOn(() => run.ChangeLevel(level)));
        run.levelCurrent = run.levelLobbyMenu;
        Assert.True(CleanedUpOn(() => run.ChangeLevel(level)));
        Host.Join(boss, boss, me);
        Assert.True(CleanedUpOn(() => run.ChangeLevel(level)));
    }

    [Fact]
    public void LateJoinNowsRoomRecordIsEmptyWhenALevelStarts()
    {
        host.Fresh();
        foreach (var room in new[] { 1, 2, 3 }) LateJoinNowHooks.ModuleConnected(room);
        var mark = host.Mark;
        new GameObject("Level Generator").AddComponent<LevelGenerator>().Level = new Level { name = "Level" };
        Engine.Frame(0.02f);
        Assert.Equal(0, LateJoinNowHooks.RoomsRecorded);
        Assert.Contains("Late Join Now room record cleared (3 rooms).", host.LogSince(mark));
    }

    [Fact]
    public void RobeStalkerStalksBySecondsNotFrames()
    {
        host.Fresh();
        var progress = RobeStalkerPatch.StalkingProgressDictionary;
        int After(System.Action frames)
        {
            progress["Me"] = 0;
            frames();
            var done = progress["Me"];
            progress.Clear();
            return done;
        }
        // One second gives about 600 at both 144 and 60 frames per second, while one half-second
        // frame gives only about 60.
        Assert.InRange(After(() => Engine.Run(1f, 144f)), 599, 601);
        Assert.InRange(After(() => Engine.Run(1f, 60f)), 599, 601);
        Assert.InRange(After(() => Engine.Frame(0.5f)), 59, 61);
    }

    [Fact]
    public void FidelityIsSetOnceAndKeepsTheGamesPictureWhilePixelationIsOn()
    {
        Assert.True(Settings.Pixelation && Settings.MotionBlurOverride && Settings.ChromaticAberration && Settings.LensDistortion && Settings.FilmGrain);
        Assert.Contains("FidelityLookSet = true", File.ReadAllText(host.DrataZaConfig));
        Assert.True(VRCompat.Active);
        // VRCompat.Active follows Pixelation; finally restores the shared static setting.
        Settings.Pixelation = false;
        try { Assert.False(VRCompat.Active); }
        finally { Settings.Pixelation = true; }
    }

    [Fact]
    public void ALaterStartLeavesFidelitysSettingsAsThePlayerHasThem()
    {
        Settings.MotionBlurOverride = false;
        try
        {
            // Calls the private FidelityLook.Apply again with a new Harmony instance, as a later
            // start would. The player's false must survive.
            typeof(DrataZa.Plugin).Assembly.GetType("DrataZa.FidelityLook").GetMethod("Apply", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                .Invoke(null, new object[] { new HarmonyLib.Harmony("later start") });
            Assert.False(Settings.MotionBlurOverride);
        }
        finally { Settings.MotionBlurOverride = true; }
    }

    [Fact]
    public void CctvMonitorIsDrawnOnlyWhileSeen()
    {
        host.Fresh();
        // The main camera sits at the origin facing +z. Only the monitor 10 units ahead, with
        // signal and a lit screen, counts as seen.
        var eye = new GameObject("Main Camera") { tag = "MainCamera" };
        eye.AddComponent<Camera>();
        KrildItemMonitor Monitor(Vector3 at, bool noSignal = false, bool screenOn = true)
        {
            var monitor = new GameObject("Monitor").AddComponent<KrildItemMonitor>();
            monitor.cameraItem = new GameObject("CCTV Camera").AddComponent<Camera>();
            monitor.screenRenderer = monitor.gameObject.AddComponent<MeshRenderer>();
            monitor.screenRenderer.enabled = screenOn;
            monitor.transform.position = at;
            monitor.noSignal = noSignal;
            return monitor;
        }
        var seen = Monitor(new Vector3(0, 0, 10));
        var unseen = new[] { Monitor(new Vector3(0, 0, -10)), Monitor(new Vector3(0, 0, 40)), Monitor(new Vector3(0, 0, 10), noSignal: true), Monitor(new Vector3(0, 0, 10), screenOn: false) };
        Engine.Run(1f, 60f);
        // Over 60 frames the camera is drawn about 10 times, about every sixth frame, while its
        // component stays disabled.
        Assert.InRange(seen.cameraItem.drawn, 9, 11);
        Assert.False(seen.cameraItem.enabled);
        foreach (var monitor in unseen) Assert.Equal(0, monitor.cameraItem.drawn);
    }
}
