/*
 * Checks that game audio is reshaped once its components start. A listed level's ambience preset
 * is turned down once while another level's is left as it was. Voodoo and Gusher speakers get a
 * fully 3D custom rolloff and low-pass parts. A modded monster's sounds are shaped, while a
 * vanilla monster's are left alone. Each test calls host.Fresh first, so objects from earlier
 * tests do not leak in, then builds GameObjects and asserts on their AudioSource settings, with
 * Shaped as the shared check for a shaped speaker.
 */
using System.Linq;
using UnityEngine;
using WesleysEnemies.AI;
using Xunit;

[Collection("host")]
public class SoundTests(Host host)
{
    [Fact]
    public void BackgroundSoundIsTurnedDownOnceInAListedLevel()
    {
        // Each call builds a new preset, so changes made in one level cannot carry into the check
        // on the other level.
        LevelAmbience Preset() => new LevelAmbience { name = "Preset", loopVolume = 0.8f, breakers = { new LevelAmbienceBreaker { volume = 1f } } };
        AmbienceLoop Loop(string level, LevelAmbience preset)
        {
            // Fresh runs before the generator is made, so each level starts from an empty scene.
            host.Fresh();
            new GameObject("Level Generator").AddComponent<LevelGenerator>().Level = new Level { name = level, AmbiencePresets = { preset } };
            var loop = new GameObject("Ambience").AddComponent<AmbienceLoop>();
            // One 0.02 frame lets the new components start before the loop is returned.
            Engine.Frame(0.02f);
            return loop;
        }
        var quiet = Preset();
        var loop = Loop(Host.QuietLevel, quiet);
        // Setup runs a second time here, yet the volumes below must still show only one halving:
        // 0.8 to 0.4 and 1 to 0.5.
        loop.Setup();
        Assert.Equal(0.4f, loop.loops[0].volume, 3);
        Assert.Equal(0.5f, quiet.breakers[0].volume, 3);
        var other = Preset();
        // A level that is not listed keeps the preset's 0.8 loop volume and 1 breaker volume.
        Assert.Equal(0.8f, Loop("Level - Loud", other).loops[0].volume, 3);
        Assert.Equal(1f, other.breakers[0].volume, 3);
    }

    [Fact]
    public void VoodooIsHeardOverItsRooms()
    {
        host.Fresh();
        var body = new GameObject("Voodoo");
        var anim = Host.Child(body, "Anim").AddComponent<VoodooAnim>();
        anim.ambientAudio = Host.Child(body, "Ambient").AddComponent<AudioSource>();
        anim.rageAmbientAudio = Host.Child(body, "Rage").AddComponent<AudioSource>();
        // The rage speaker starts fully 3D and carries the low-pass logic whose fetched distance
        // is checked below.
        anim.rageAmbientAudio.spatialBlend = 1f;
        var muffle = anim.rageAmbientAudio.gameObject.AddComponent<AudioLowPassLogic>();
        anim.footstepLeftSound = new Sound();
        // Voodoo is added last, after its speakers and footstep sound exist, so they are in place
        // when it starts.
        body.AddComponent<Voodoo>();
        foreach (var speaker in new[] { anim.ambientAudio, anim.rageAmbientAudio }) Shaped(speaker, 60f);
        // The muffle logic must take the same 60 reach as the speakers it filters.
        Assert.Equal(60f, muffle.fetchedDistance);
        Shaped(anim.footstepLeftSound.Play(Vector3.zero), 60f);
        // A sound that belongs to no monster keeps Unity's defaults: logarithmic rolloff and a max
        // distance of 500.
        var other = new Sound().Play(Vector3.zero);
        Assert.Equal(AudioRolloffMode.Logarithmic, other.rolloffMode);
        Assert.Equal(500f, other.maxDistance);
    }

    [Fact]
    public void GusherHumFadesAndItsSpeakersAreMuffled()
    {
        host.Fresh();
        var parent = new GameObject("Gusher Parent");
        var hum = Host.Child(parent, "Hum").AddComponent<AudioSource>();
        hum.loop = true;
        hum.maxDistance = 30f;
        var shot = Host.Child(parent, "Shot").AddComponent<AudioSource>();
        // The shot is a one-shot speaker with its own range of 2 to 25, and that range must
        // survive a later Play.
        shot.playOnAwake = false;
        (shot.minDistance, shot.maxDistance) = (2f, 25f);
        var muffled = Host.Child(parent, "Muffled").AddComponent<AudioSource>();
        muffled.gameObject.AddComponent<AudioLowPassLogic>();
        parent.AddComponent<EnemyParent>();
        Host.Child(parent, "Gusher").AddComponent<Gusher>();
        // The looping hum switches to custom rolloff but keeps its own reach of 30.
        Assert.Equal(AudioRolloffMode.Custom, hum.rolloffMode);
        Assert.Equal(30f, hum.maxDistance);
        // Both speakers get a filter opened fully at 22000, but only the looping hum has its logic
        // forced to start and kept always active.
        foreach (var (speaker, held) in new[] { (hum, true), (shot, false) })
        {
            Assert.Equal(22000f, speaker.GetComponent<AudioLowPassFilter>().cutoffFrequency);
            var logic = speaker.GetComponent<AudioLowPassLogic>();
            Assert.Equal(held, logic.ForceStart && logic.AlwaysActive);
        }
        // A speaker that already has logic gets no second copy and no filter.
        Assert.Single(muffled.GetComponents<AudioLowPassLogic>());
        Assert.Null(muffled.GetComponent<AudioLowPassFilter>());
        // Raising maxDistance to 99 and then playing checks that Play puts back the stored range
        // of 2 to 25.
        shot.maxDistance = 99f;
        new Sound { Source = shot }.Play(Vector3.zero);
        Assert.Equal((2f, 25f), (shot.minDistance, shot.maxDistance));
    }

    [Fact]
    public void ModdedMonstersSoundsAreShapedAndVanillaOnesLeft()
    {
        host.Fresh();
        var parent = new GameObject("Modded Monster");
        var brain = Host.Child(parent, "Enemy");
        brain.AddComponent<Enemy>();
        var sounds = brain.AddComponent<VoodooAnim>();
        var far = Host.Child(parent, "Far").AddComponent<AudioSource>();
        far.loop = true;
        // This far sound at volume 0.9 is expected at 0.6 below. When played it should reach 45,
        // with the curve's second key at time 12/45 ≈ 0.267 and full level.
        sounds.footstepLeftSound = new Sound { Type = AudioManager.AudioType.FarSound, Volume = 0.9f, Source = far };
        // A 2D sound with blend 0 must come out fully 3D.
        sounds.footstepRightSound = new Sound { SpatialBlend = 0f };
        var hum = Host.Child(parent, "Hum").AddComponent<AudioSource>();
        (hum.loop, hum.maxDistance) = (true, 50f);
        var shot = Host.Child(parent, "Shot").AddComponent<AudioSource>();
        (shot.rolloffMode, shot.minDistance, shot.maxDistance) = (AudioRolloffMode.Linear, 2f, 25f);
        parent.AddComponent<EnemyParent>().enemyName = "Modded";
        var vanilla = new GameObject("Vanilla Monster");
        Host.Child(vanilla, "Enemy").AddComponent<Enemy>();
        var flat = Host.Child(vanilla, "Speaker").AddComponent<AudioSource>();
        vanilla.AddComponent<EnemyParent>().enemyName = "Vanilla";

        Assert.Equal(0.6f, sounds.footstepLeftSound.Volume, 3);
        var played = sounds.footstepLeftSound.Play(Vector3.zero);
        var curve = played.GetCustomCurve(AudioSourceCurveType.CustomRolloff);
        Assert.Equal((AudioRolloffMode.Custom, 45f), (played.rolloffMode, played.maxDistance));
        Assert.Equal((0f, 0f), (curve.keys[0].time, curve.keys[0].value));
        Assert.Equal((12f / 45f, 1f), (curve.keys[1].time, curve.keys[1].value));
        Assert.Equal(1f, sounds.footstepRightSound.SpatialBlend);
        // The modded hum's 50 reach becomes 20 with full 3D blend, and unlike the Gusher hum it
        // gets no low-pass logic.
        Assert.Equal((AudioRolloffMode.Custom, 20f, 1f), (hum.rolloffMode, hum.maxDistance, hum.spatialBlend));
        Assert.Null(hum.GetComponent<AudioLowPassLogic>());
        Assert.Equal(22000f, shot.GetComponent<AudioLowPassFilter>().cutoffFrequency);
        Assert.NotNull(shot.GetComponent<AudioLowPassLogic>());
        shot.maxDistance = 99f;
        new Sound { Source = shot }.Play(Vector3.zero);
        Assert.Equal((2f, 25f), (shot.minDistance, shot.maxDistance));
        // The vanilla speaker stays 2D and logarithmic, with no logic added.
        Assert.Equal((0f, AudioRolloffMode.Logarithmic), (flat.spatialBlend, flat.rolloffMode));
        Assert.Null(flat.GetComponent<AudioLowPassLogic>());
    }

    /// <summary>
    /// Asserts a fully 3D speaker with custom rolloff, a min distance of 1, the given max reach,
    /// and a curve whose last key is silent.
    /// </summary>
    static void Shaped(AudioSource speaker, float reach)
    {
        Assert.Equal((1f, AudioRolloffMode.Custom, 1f, reach), (speaker.spatialBlend, speaker.rolloffMode, speaker.minDistance, speaker.maxDistance));
        Assert.Equal(0f, speaker.GetCustomCurve(AudioSourceCurveType.CustomRolloff).keys.Last().value);
    }
}
