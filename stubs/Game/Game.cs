// Stand-in for the game's own classes (Assembly-CSharp): only the members DrataZa and the other
// stand-ins use, with the plain behaviour the jobs' runs need. Methods that fixes patch are kept
// from being inlined.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.Unity;
using TMPro;
using UnityEngine;

public class ChatManager : MonoBehaviour
{
    public string chatMessage = "";
    /// <summary>The letters the pad's keyboard was opened with.</summary>
    public int padLetters;

    // pasted text is appended, then cut at the limit
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChatPasteLogic(string pasted)
    {
        chatMessage += pasted;
        if (chatMessage.Length > 50) chatMessage = chatMessage.Substring(0, 50);
    }

    // typed letters are taken while under the limit
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateActive(string typed)
    {
        foreach (var letter in typed)
            if (chatMessage.Length < 50) chatMessage += letter;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GamepadTextInputShow() => padLetters = 50;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GamepadTextInputSubmitted(string text) => chatMessage = text.Length > 50 ? text.Substring(0, 50) : text;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    private bool restarting;
    public List<Level> levels = new List<Level>();
    public Level levelCurrent, levelMainMenu, levelLobbyMenu;
    public int levelsCompleted;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(Level next) => levelCurrent = next;

    // the run starts over: the level is changed while restarting
    public void RestartRun()
    {
        restarting = true;
        try { ChangeLevel(levelCurrent); }
        finally { restarting = false; }
    }
}

public static class SemiFunc
{
    /// <summary>The last text put in focus.</summary>
    public static string focusText;
    static Level Current => RunManager.instance != null ? RunManager.instance.levelCurrent : null;
    public static bool IsMainMenu() => Current != null && Current == RunManager.instance.levelMainMenu;
    public static bool RunIsLobbyMenu() => Current != null && Current == RunManager.instance.levelLobbyMenu;
    public static bool MenuLevel() => IsMainMenu() || RunIsLobbyMenu();
    public static bool RunIsLevel() => Current != null && RunManager.instance.levels.Contains(Current);
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode || PhotonNetwork.IsMasterClient;
    /// <summary>
    /// This stub only records the message and ignores both colours and the time, whereas the game
    /// shows the text on screen in those colours for that long.
    /// </summary>
    public static void UIFocusText(string message, Color mainColor, Color flashColor, float time) => focusText = message;
}

public class PrefabRef
{
    public GameObject Prefab;
}

public class Level : ScriptableObject
{
    public List<LevelAmbience> AmbiencePresets = new List<LevelAmbience>();
    public List<PrefabRef> StartRooms = new List<PrefabRef>();
    public List<PrefabRef> ModulesNormal1, ModulesPassage1, ModulesDeadEnd1, ModulesExtraction1;
    public List<PrefabRef> ModulesNormal2, ModulesPassage2, ModulesDeadEnd2, ModulesExtraction2;
    public List<PrefabRef> ModulesNormal3, ModulesPassage3, ModulesDeadEnd3, ModulesExtraction3;
}

public class LevelAmbience : ScriptableObject
{
    public float loopVolume;
    public List<LevelAmbienceBreaker> breakers = new List<LevelAmbienceBreaker>();
}

public class LevelAmbienceBreaker
{
    public float volume;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public Level Level;
    public bool Generated;

    private void Awake() => Instance = this;

    // the level's rooms are in place before it starts: generating ends at once
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => GenerateDoneApply();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GenerateDoneApply() => Generated = true;
}

public class Module : MonoBehaviour { }

public class AmbienceLoop : MonoBehaviour
{
    /// <summary>One looping source a preset of the current level.</summary>
    public List<AudioSource> loops = new List<AudioSource>();

    private void Start() => Setup();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup()
    {
        loops.Clear();
        foreach (var preset in LevelGenerator.Instance.Level.AmbiencePresets)
        {
            var source = gameObject.AddComponent<AudioSource>();
            source.loop = true;
            source.volume = preset.loopVolume;
            loops.Add(source);
        }
    }
}

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    /// <summary>The last popup shown: its title and text.</summary>
    public string popupHeader, popupText;

    private void Awake() => instance = this;

    /// <summary>
    /// Only the header and body text are kept in this stub, and the header colour, button text and
    /// rich-text flag are ignored, whereas the game opens a popup page that shows them.
    /// </summary>
    public void PagePopUp(string headerText, Color headerColor, string bodyText, string buttonText, bool richText)
    {
        popupHeader = headerText;
        popupText = bodyText;
    }
}

public class AudioManager
{
    public enum AudioType { Default, FarSound, Footstep, Ambience }
}

public class Sound
{
    public AudioSource Source;
    public AudioManager.AudioType Type;
    public float Volume = 1f;
    public float SpatialBlend = 1f;

    // plays on its own source where it has one, else on a new object where it is
    [MethodImpl(MethodImplOptions.NoInlining)]
    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        var source = Source;
        if (source == null)
        {
            source = new GameObject("Sound One Shot").AddComponent<AudioSource>();
            source.transform.position = position;
        }
        source.spatialBlend = SpatialBlend;
        source.volume = Volume * volumeMultiplier;
        source.Play();
        return source;
    }
}

/// <summary>The game's wall muffle: reads its speaker's values when set up.</summary>
public class AudioLowPassLogic : MonoBehaviour
{
    public bool Fetch = true, volumeFetched, ForceStart, AlwaysActive;
    /// <summary>The speaker's reach, as last read.</summary>
    public float fetchedDistance;

    private void Start() => Setup();

    public void Setup()
    {
        var source = GetComponent<AudioSource>();
        if (!Fetch || source == null) return;
        fetchedDistance = source.maxDistance;
        volumeFetched = true;
        Fetch = false;
    }
}

public class Enemy : MonoBehaviour { }

public class EnemyParent : MonoBehaviour
{
    public string enemyName = "";
    public float DespawnedTimer;
    public bool Spawned;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn() => Spawned = true;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    private void Awake() => instance = this;
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, End }
    public static GameDirector instance;
    public gameState currentState = gameState.Main;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    private void Awake() => instance = this;
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public bool allExtractionPointsCompleted;
    private void Awake() => instance = this;
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public FlashlightController flashlightController;
    public PlayerDeathHead playerDeathHead;
    public PlayerVoiceChat voiceChat;
    public PhotonView photonView;
    public PlayerVisionTarget PlayerVisionTarget;
    public bool deadSet, isDisabled, isLocal;
    public string playerName = "", steamID = "";
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public PlayerAvatarRightArm playerAvatarRightArm;
}

public class PlayerAvatarRightArm : MonoBehaviour
{
    public Transform rightArmTransform;
}

public class PlayerAvatarLeftArm : MonoBehaviour
{
    public Transform leftArmTransform;
    public Vector3 basePose, flashlightPose;
}

public class FlashlightController : MonoBehaviour
{
    public Transform FollowTransformClient;
    public MeshRenderer mesh;
    public Light spotlight;
}

public class PlayerDeathHead : MonoBehaviour
{
    public bool triggered;
    public PhysGrabObject physGrabObject;
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PlayerAvatar> playerGrabbing = new List<PlayerAvatar>();
    public Vector3 centerPoint => transform.position;
}

public class PlayerVoiceChat : MonoBehaviour
{
    public Speaker speaker;
    public LocalVoicePlaybackProcessor processor = new LocalVoicePlaybackProcessor();

    /// <summary>The local player's own voice, as processed for sending.</summary>
    public class LocalVoicePlaybackProcessor
    {
        public int samplingRate = 48000, channels = 1;
        public bool captureEnabled = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float[] ProcessedFrame(float[] _samples, bool _active) => _samples;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public short[] ProcessedFrame(short[] _samples, bool _active) => _samples;
    }
}

public class NetworkManager : MonoBehaviour
{
    public static NetworkManager instance;
    public GameObject playerAvatarPrefab;
    /// <summary>Players kicked: one who ignores the kick stays in the room.</summary>
    public List<Player> kicked = new List<Player>();
    public List<Player> banned = new List<Player>();
    private void Awake() => instance = this;

    public void KickPlayer(Player player) => kicked.Add(player);

    public void BanPlayer(Player player)
    {
        banned.Add(player);
        PhotonNetwork.CurrentRoom?.Players.Remove(player);
    }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public GameObject playerAvatarPrefab;
    private void Awake() => instance = this;
}

public class LevelUI : MonoBehaviour
{
    public bool animateTheEntireObject, isHidden;
    public TextMeshProUGUI uiText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    public void AllChildrenSetActive(bool active)
    {
        foreach (Transform child in transform) child.gameObject.SetActive(active);
    }
}

public class MenuPageLobby : MonoBehaviour
{
    public static MenuPageLobby instance;
    private void Awake() => instance = this;
}
