/*
 * Checks when a Mimic enemy may spawn and how it copies a dead player. It waits until a dead
 * player's head is out of the living player's sight and not held, then takes that player as
 * vorbild, plays their recorded voice and wears a disguise built from their model. Level() builds
 * one living player at the origin and a dead one behind. Player() and Dressed() add avatars and
 * model parts, and MimicIn() adds a Mimic to the enemy list. Time passes only through Engine.Frame
 * and Engine.Run.
 */
using System;
using System.Linq;
using Mimic;
using Photon.Pun;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;
using Xunit;

[Collection("host")]
public class MimicTests(Host host)
{
    [Fact]
    public void AMimicWaitsForAnUnseenDeadHeadThenCopiesThatPlayer()
    {
        var (director, living, dead) = Level();
        // The head is triggered and lies behind the living player, who looks along +z, so it
        // starts unseen.
        var head = Host.Child(dead.gameObject, "Head", new Vector3(0, 0, -30)).AddComponent<PlayerDeathHead>();
        (dead.playerDeathHead, head.triggered) = (head, true);
        var enemies = new GameObject("Enemy Director").AddComponent<EnemyDirector>();
        EnemyParent Mimic(bool byGameTools = false) => MimicIn(enemies, byGameTools);
        var mark = host.Mark;
        // The first try is refused with a despawn timer of 3 s. After 2.5 s with the head unseen,
        // the next try is let in.
        var first = Mimic();
        first.Spawn();
        Assert.Equal((false, 3f), (first.Spawned, first.DespawnedTimer));
        Engine.Run(2.5f);
        first.Spawn();
        Assert.True(first.Spawned);
        Assert.Contains("Mimic let in", host.LogSince(mark));
        var controller = first.GetComponentInChildren<MimicController>(true);
        // ZSpawn takes the dead player whose head qualified as vorbild.
        controller.ZSpawn();
        Assert.Same(dead, controller.vorbild);
        // With one Mimic already spawned, a second is refused.
        var second = Mimic();
        second.Spawn();
        Assert.False(second.Spawned);
        // Of four back-to-back calls to the same RPC, only two are sent.
        for (var i = 0; i < 4; i++) controller.Netz("SprechenRPC", new object[] { i });
        Assert.Equal(2, controller.gesendet.Count(rpc => rpc == "SprechenRPC"));

        // The slot is freed, then the head is put in view and later moved back out but held by the
        // living player. After 2.5 s the second Mimic is still refused.
        first.Spawned = false;
        head.transform.position = new Vector3(0, 0, 5);
        Engine.Run(2.5f);
        second.Spawn();
        head.transform.position = new Vector3(0, 0, -30);
        head.physGrabObject = head.gameObject.AddComponent<PhysGrabObject>();
        head.physGrabObject.playerGrabbing.Add(living);
        Engine.Run(2.5f);
        second.Spawn();
        Assert.False(second.Spawned);

        // A Mimic marked as spawned through GameTools is let in at once, even though the held head
        // would refuse another.
        var byHand = Mimic(byGameTools: true);
        byHand.Spawn();
        Assert.True(byHand.Spawned);
        var listener = byHand.GetComponentInChildren<MimicController>(true);
        listener.ZSpawn();
        Engine.Frame(0.02f);
        Assert.InRange(listener.zeit, 1.9f, 2f);
    }

    [Fact]
    public void AHeadBehindAWallGoesUnseen()
    {
        var (_, _, dead) = Level();
        var head = Host.Child(dead.gameObject, "Head", Vector3.zero).AddComponent<PlayerDeathHead>();
        (dead.playerDeathHead, head.triggered, head.transform.position) = (head, true, new Vector3(0, 1.5f, 5));
        var wall = new GameObject("Wall").AddComponent<BoxCollider>().transform;
        (wall.position, wall.localScale) = (new Vector3(0, 1.5f, 2.5f), new Vector3(4, 4, 0.2f));
        var mimic = MimicIn(new GameObject("Enemy Director").AddComponent<EnemyDirector>(), false);
        mimic.Spawn();
        Assert.False(mimic.Spawned);
        Engine.Run(2.5f);
        mimic.Spawn();
        Assert.True(mimic.Spawned);
    }

    static EnemyParent MimicIn(EnemyDirector enemies, bool byGameTools)
    {
        var parent = new GameObject("Mimic").AddComponent<EnemyParent>();
        Host.Child(parent.gameObject, "Controller", Vector3.zero).AddComponent<MimicController>();
        // The helper component is what marks a Mimic as spawned through GameTools.
        if (byGameTools) parent.gameObject.AddComponent<GameTools.SpawnedByGameToolsHelper>();
        enemies.enemiesSpawned.Add(parent);
        return parent;
    }

    [Fact]
    public void AMimicSpeaksThePlayersRecordedLines()
    {
        var (director, living, dead) = Level();
        Speaker Voice(PlayerAvatar player)
        {
            player.voiceChat = player.gameObject.AddComponent<PlayerVoiceChat>();
            player.voiceChat.speaker = player.gameObject.AddComponent<Speaker>();
            // One channel at 48000 Hz, so each 960-sample frame below is 20 ms.
            player.voiceChat.speaker.RemoteVoice = new RemoteVoiceLink { VoiceInfo = new VoiceInfo { Channels = 1, SamplingRate = 48000 } };
            return player.voiceChat.speaker;
        }
        var (speaking, deadSpeaking) = (Voice(living), Voice(dead));
        // Quiet has a voice but never sends audio, so no line exists for it.
        var quiet = Player(director, "Quiet", Vector3.zero);
        Voice(quiet);
        Engine.Frame(0.02f);
        // Each speaker gets 110 frames: 75 of a 0.3-amplitude sine (1.5 s), then 35 silent ones
        // (0.7 s). That fits the 1.4 to 1.8 s clip expected below.
        foreach (var speaker in new[] { speaking, deadSpeaking })
            for (var frame = 0; frame < 110; frame++)
                speaker.Receive(new FrameOut<float>(Enumerable.Range(0, 960).Select(i => frame < 75 ? 0.3f * (float)Math.Sin((frame * 960 + i) * 0.06) : 0f).ToArray(), false));
        Engine.Frame(0.02f);
        MimicController Copying(PlayerAvatar player)
        {
            var mimic = new GameObject("Mimic").AddComponent<MimicController>();
            mimic.vorbild = player;
            mimic.SprechenRPC(0);
            return mimic;
        }
        var clip = Copying(living).stimme.clip;
        Assert.InRange(clip.length, 1.4f, 1.8f);
        StimmRekorder.Starten();
        Assert.False(StimmRekorder.laeuft);
        Assert.Null(Copying(quiet).stimme.clip);
        // The dead player spoke too, but a dead player's lines are not used.
        Assert.Null(Copying(dead).stimme.clip);

        var run = RunManager.instance;
        // Passing through the main menu and back into a level is expected to drop the recordings.
        run.levelCurrent = run.levelMainMenu = new Level { name = "Main Menu" };
        Engine.Frame(0.02f);
        run.levelCurrent = run.levels[0];
        Engine.Frame(0.02f);
        Assert.Null(Copying(living).stimme.clip);
    }

    [Fact]
    public void TheDisguiseRestsLikeTheModelAndCarriesAFlashlight()
    {
        var (_, living, _) = Level();
        var mark = host.Mark;
        var looks = MimicAussehen.Erstellen(Dressed(living));
        // xUnit's precision 1 rounds to one decimal, so the leg angle must be under 0.05 degrees.
        // The disguise keeps the prefab's rest pose rather than the player's 40-degree legs.
        Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, looks.transform.Find("ANIM LEG L").localRotation), 1);
        Assert.Contains("its legs had been up to 40 degrees", host.LogSince(mark));
        // The flashlight copy is looked up under the disguise's left hand, the same hand the
        // player's FlashlightController follows.
        var lamp = looks.transform.Find("ANIM BODY/ANIM ARM L/Hand L/Sytevel Flashlight");
        var (mesh, light) = (lamp.GetComponentInChildren<MeshRenderer>(true), lamp.GetComponentInChildren<Light>(true));
        Assert.NotNull(mesh.GetComponent<MeshFilter>().sharedMesh);
        Assert.Equal(living.flashlightController.spotlight.range, light.range);
        Engine.Frame(0.02f);
        // Standing, the lamp is on at intensity 1 and the arm uses flashlightPose. Crouching
        // (ducken) turns it off and sets armLBasis back to zero.
        Assert.Equal((true, true, 1f), (mesh.enabled, light.enabled, light.intensity));
        Assert.Equal(new Vector3(0, 1, 0), looks.spieler.armLBasis);
        looks.spieler.ducken = true;
        Engine.Frame(0.02f);
        Assert.Equal((false, false, Vector3.zero), (mesh.enabled, light.enabled, looks.spieler.armLBasis));
        looks.spieler.ducken = false;
        // Once every extraction point is complete, the light reaches intensity 3.5 after 3.5 s.
        new GameObject("Round").AddComponent<RoundDirector>().allExtractionPointsCompleted = true;
        Engine.Run(3.5f);
        Assert.Equal(3.5f, light.intensity);
        Assert.Contains("Mimic standing check: playing Stand; its legs are 0 degrees", host.LogSince(mark));
    }

    [Fact]
    public void EachDisguiseLogsOneArmCheck()
    {
        var (_, living, _) = Level();
        PlayerAvatar.instance = Dressed(living);
        MimicAussehen.Erstellen(living);
        var mark = host.Mark;
        Engine.Run(8f);
        var log = host.LogSince(mark);
        // Over 8 s the arm check is logged exactly once for this disguise, and the log also
        // reports the real player's arm.
        Assert.Single(log.Split('\n'), line => line.Contains("Mimic arm check (player animation): left points forward"));
        Assert.Contains("; a real player: left points forward", log);
    }

    // a host in a level: a living player looking ahead, and a dead one
    (GameDirector, PlayerAvatar, PlayerAvatar) Level()
    {
        host.Fresh();
        var run = new GameObject("Run").AddComponent<RunManager>();
        run.levels.Add(run.levelCurrent = new Level { name = "Level" });
        var director = new GameObject("Game Director").AddComponent<GameDirector>();
        var dead = Player(director, "Dead", new Vector3(0, 0, -40));
        dead.deadSet = true;
        return (director, Player(director, "Alive", Vector3.zero), dead);
    }

    static PlayerAvatar Player(GameDirector director, string name, Vector3 at)
    {
        var player = Host.Child(new GameObject(name), "Avatar", at).AddComponent<PlayerAvatar>();
        (player.playerName, player.steamID) = (name, name);
        player.photonView = player.gameObject.AddComponent<PhotonView>();
        // ViewIDs count up from 1 in join order, so every avatar's PhotonView is distinct.
        player.photonView.ViewID = director.PlayerList.Count + 1;
        director.PlayerList.Add(player);
        return player;
    }

    // the model's visuals, at rest in the network prefab, and on the player with bent legs and a flashlight
    static PlayerAvatar Dressed(PlayerAvatar player)
    {
        var prefab = new GameObject("Player Prefab");
        prefab.SetActive(false);
        Visuals(prefab, 0f);
        new GameObject("Network").AddComponent<NetworkManager>().playerAvatarPrefab = prefab;
        // The live player's legs are bent 40 degrees, the figure the disguise log reports.
        var visuals = Visuals(player.gameObject, 40f);
        player.playerAvatarVisuals = visuals;
        var flashlight = Host.Child(player.gameObject, "Flashlight", Vector3.zero).AddComponent<FlashlightController>();
        flashlight.FollowTransformClient = visuals.transform.Find("ANIM BODY/ANIM ARM L/Hand L");
        flashlight.mesh = Host.Child(flashlight.gameObject, "Mesh", Vector3.zero).AddComponent<MeshRenderer>();
        flashlight.mesh.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        flashlight.spotlight = Host.Child(flashlight.gameObject, "Spot", Vector3.forward).AddComponent<Light>();
        flashlight.spotlight.range = 25f;
        player.flashlightController = flashlight;
        return player;
    }

    /// <summary>
    /// Builds the bones the disguise looks up by path: ANIM BODY/ANIM ARM L/Hand L, ANIM ARM R with
    /// a hand mesh, and both legs tilted by legs degrees about X.
    /// </summary>
    static PlayerAvatarVisuals Visuals(GameObject under, float legs)
    {
        var visuals = Host.Child(under, "Visuals", Vector3.zero).AddComponent<PlayerAvatarVisuals>();
        var body = Host.Child(visuals.gameObject, "ANIM BODY", Vector3.up);
        var left = Host.Child(body, "ANIM ARM L", new Vector3(-0.3f, 0, 0)).AddComponent<PlayerAvatarLeftArm>();
        (left.leftArmTransform, left.basePose, left.flashlightPose) = (left.transform, Vector3.zero, new Vector3(0, 1, 0));
        Host.Child(Host.Child(left.gameObject, "Hand L", new Vector3(0, -0.5f, 0)), "Hand Mesh", new Vector3(0, 0, 0.2f)).AddComponent<MeshRenderer>();
        visuals.playerAvatarRightArm = Host.Child(body, "ANIM ARM R", new Vector3(0.3f, 0, 0)).AddComponent<PlayerAvatarRightArm>();
        visuals.playerAvatarRightArm.rightArmTransform = visuals.playerAvatarRightArm.transform;
        Host.Child(visuals.playerAvatarRightArm.gameObject, "Hand Mesh", new Vector3(0, -0.5f, 0)).AddComponent<MeshRenderer>();
        foreach (var side in new[] { "ANIM LEG L", "ANIM LEG R" }) Host.Child(visuals.gameObject, side, Vector3.zero).transform.localRotation = Quaternion.Euler(legs, 0, 0);
        return visuals;
    }
}
