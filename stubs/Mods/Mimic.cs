// Stand-in for the Mimic plugin: a monster that copies a player's looks and voice. It picks whom to
// copy, tells everyone through Netz, listens before it shows itself, says lines through its mouth,
// and builds a disguise from a player's visuals. Methods the fixes patch are kept from being inlined.
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Mimic
{
    public class MimicController : MonoBehaviour
    {
        public float zeit;
        public bool impuls;
        public AudioSource stimme;
        public PlayerAvatar vorbild;
        /// <summary>What it told everyone, and the disguise it wears.</summary>
        public readonly System.Collections.Generic.List<string> gesendet = new System.Collections.Generic.List<string>();
        public MimicAussehen aussehen;

        private void Awake()
        {
            stimme = gameObject.AddComponent<AudioSource>();
            stimme.playOnAwake = false;
        }

        private void Update() => ZLauschen();

        // picks whom to copy: a dead player, with a chance of 0.7, else a living one
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ZSpawn()
        {
            var players = GameDirector.instance.PlayerList.Where(p => p != null).ToList();
            var dead = players.Where(p => p.deadSet).ToList();
            var pool = dead.Count > 0 && UnityEngine.Random.value < 0.7f ? dead : players.Where(p => !p.deadSet).ToList();
            if (pool.Count == 0) return;
            var body = pool[UnityEngine.Random.Range(0, pool.Count)];
            Netz("VorbildRPC", new object[] { body.photonView.ViewID, -1 });
            impuls = true;
        }

        // tells everyone: calls the named RPC with the values
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Netz(string rpc, object[] werte)
        {
            gesendet.Add(rpc);
            GetType().GetMethod(rpc, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(this, werte);
        }

        // the body's view id first, then the count
        public void VorbildRPC(int viewId, int anzahl)
        {
            vorbild = GameDirector.instance.PlayerList.FirstOrDefault(p => p != null && p.photonView != null && p.photonView.ViewID == viewId);
            if (vorbild != null && vorbild.playerAvatarVisuals != null) aussehen = MimicAussehen.Erstellen(vorbild);
        }

        // counts its listening time down, starting it when told to
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ZLauschen()
        {
            if (impuls) { impuls = false; zeit = 8f; return; }
            if (zeit > 0f) zeit = Mathf.Max(0f, zeit - Time.deltaTime);
        }

        // says a line, copying the one it copies, from its own recordings
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SprechenRPC(int index)
        {
            if (StimmRekorder.aufnahmen.Count == 0) return;
            stimme.clip = StimmRekorder.aufnahmen[((index % StimmRekorder.aufnahmen.Count) + StimmRekorder.aufnahmen.Count) % StimmRekorder.aufnahmen.Count];
            stimme.Play();
        }
    }

    /// <summary>The plugin's own recorder: it records the microphone once started.</summary>
    public class StimmRekorder : MonoBehaviour
    {
        public static readonly System.Collections.Generic.List<AudioClip> aufnahmen = new System.Collections.Generic.List<AudioClip>();
        public static bool laeuft;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Starten() => laeuft = true;
    }

    public class SpielerAnimation
    {
        public bool ducken, kriechen;
        public Vector3 armLBasis;
        public Transform armL, armR;
    }

    public class MimicAussehen : MonoBehaviour
    {
        public Animator animator;
        public SpielerAnimation spieler;
        public Transform koerperZiel, armL;

        // a disguise: a copy of the player's visuals, with an animator that drives it
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static MimicAussehen Erstellen(PlayerAvatar vorbild)
        {
            var looks = new GameObject("Mimic Disguise").AddComponent<MimicAussehen>();
            var kopie = looks.transform;
            foreach (Transform part in vorbild.playerAvatarVisuals.transform) Copy(part, kopie);
            looks.HalloweenWeg(kopie);
            looks.koerperZiel = kopie;
            looks.animator = kopie.gameObject.AddComponent<Animator>();
            looks.spieler = new SpielerAnimation { armL = kopie.Find("ANIM BODY/ANIM ARM L"), armR = kopie.Find("ANIM BODY/ANIM ARM R") };
            looks.armL = looks.spieler.armL;
            return looks;
        }

        // the parts of the copy, with their names and poses
        static void Copy(Transform from, Transform under)
        {
            var made = new GameObject(from.name).transform;
            made.gameObject.SetActive(from.gameObject.activeSelf);
            made.SetParent(under, false);
            made.localPosition = from.localPosition;
            made.localRotation = from.localRotation;
            made.localScale = from.localScale;
            foreach (var r in from.GetComponents<MeshRenderer>()) made.gameObject.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
            foreach (Transform child in from) Copy(child, made);
        }

        // takes the season's hats off the copy
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HalloweenWeg(Transform kopie)
        {
            foreach (Transform part in kopie.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("Halloween")).ToList())
                Destroy(part.gameObject);
        }
    }
}
