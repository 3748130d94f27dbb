using System;
using System.Collections.Generic;
using System.Collections;
using HarmonyLib;
using UnityEngine;
using BepInEx;
using Photon.Pun;
using ExitGames.Client.Photon;

namespace TrueFinalAscent;

/// <summary>
/// Added to a torn object the first time it is knocked; a later knock only changes who is charged,
/// since the wind-up runs once.
/// </summary>
internal sealed class FinalAscentSizeSnap : MonoBehaviour
{
    // Seconds of creaking before the hold gives way.
    const float Creaks = 3f;

    // Beat of the wind-up.
    const float Beat = 1f;

    // The knock during the wind-up, and the lock and door slam of the break.
    const string Metal = "Au_Piton_Break1";
    const string Lock = "Au_Metal_Lock";
    const string Door = "Au_MechanicalDoor_Stop";
    const int Pieces = 24;

    // Loose bits live no longer than this (plus up to one second).
    const float Lies = 4f;

    // A mesh larger than this in any direction is chopped into smaller pieces.
    const float Chunk = 1.2f;

    // One of these stone falls is played with the break.
    static readonly string[] Stone = { "Au_Destroy_Stone2_1", "Au_Destroy_Stone2_2", "Au_Destroy_Stone2_3" };
    static readonly Dictionary<string, AudioClip> _heard = new();
    static bool _searched;
    static System.Reflection.MethodInfo _break;
    static Mesh _cube;
    bool _going;
    Character _blame;
    AudioSource _voice;

    /// <summary>True once the break has started.</summary>
    internal bool Going => _going;

    // Ropes, vines, non-pickaxe climb handles and shelf shrooms can be torn;
    // characters never.
    static bool Tearable(PhotonView view)
    {
        // Checked first, so a character carrying a rope or handle part is never torn.
        if (view.GetComponent<Character>() != null) return false;
        if (Own<Rope>(view) != null || Own<JungleVine>(view) != null) return true;
        ClimbHandle handle = Own<ClimbHandle>(view);
        if (handle != null) return !handle.isPickaxe;
        // The name check is case-insensitive and runs on the root, so any child of a shelf shroom
        // object qualifies.
        return view.transform.root.name.IndexOf("ShelfShroom", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // One that belongs to THIS view, and not to some other view deeper down the
    // same object.
    static T Own<T>(PhotonView view) where T : Component
    {
        // Inactive children are searched too, but a component under a nested PhotonView is
        // skipped.
        foreach (T candidate in view.GetComponentsInChildren<T>(true))
            if (PhotonView.Get(candidate) == view) return candidate;
        return null;
    }

    // One knock from somebody is all it takes: the strain starts, and the
    // last one to knock is charged for it.
    internal static void Hear(int viewId, Character who)
    {
        PhotonView view = PhotonView.Find(viewId);
        if (view == null || !Tearable(view)) return;
        var snap = view.GetComponent<FinalAscentSizeSnap>();
        // Only a tearable view reaches this, so the component never lands on anything else.
        if (snap == null) snap = view.gameObject.AddComponent<FinalAscentSizeSnap>();
        snap._blame = who;
        snap.Begin();
    }

    // Sounds and shakes sit at whoever broke it, else at the thing itself.
    Vector3 Where() => _blame != null ? _blame.Center : transform.position;

    /// <summary>
    /// The flag keeps repeated knocks from starting a second coroutine.
    /// </summary>
    void Begin() { if (!_going) { _going = true; StartCoroutine(Breaking()); } }

    // A knock every beat for the length of the wind-up, then the break.
    IEnumerator Breaking()
    {
        // The clip lookup runs before the first knock so the knock can already play.
        Sound();
        float waited = 0f, next = 0f;
        while (waited < Creaks)
        {
            // With next starting at zero the first knock falls on the first frame; a 3 s wind-up
            // at a 1 s beat gives knocks at 0, 1 and 2 s.
            if (waited >= next) { next = waited + Beat; Knack(); }
            if (_voice != null) _voice.transform.position = Where();
            waited += Time.deltaTime;
            yield return null;
        }
        // Sound and debris come before the object is removed, while its renderers and position
        // still exist.
        Break();
        Shatter();
        PhotonView crushing = GetComponent<PhotonView>();
        // Reported before any destroy, while the view id is still valid.
        if (crushing != null) FinalAscentBadgeMoves.Broke(crushing.ViewID, _blame);
        ClimbHandle wall = GetComponent<ClimbHandle>();
        if (wall != null)
        {
            // The climb handle's own break routine.
            if (_break == null)
                _break = AccessTools.Method(typeof(ClimbHandle), "Break");
            // A handle uses its own break and is never network-destroyed here; if the method is
            // not found, the handle stays.
            if (_break != null) _break.Invoke(wall, null);
            yield break;
        }
        PhotonView view = GetComponent<PhotonView>();
        // Only the owner, or the master for a room object, may destroy a networked view; other
        // clients leave it for the network to remove.
        if (view != null && (view.IsMine || (view.IsRoomView && PhotonNetwork.IsMasterClient)))
        { PhotonNetwork.Destroy(view); yield break; }
        if (view == null) Destroy(gameObject); // nothing networked to take back
    }

    // A camera shake near the spot and one metal knock at a fresh pitch.
    void Knack()
    {
        Vector3 at = Where();
        if (GamefeelHandler.instance != null)
            GamefeelHandler.instance.AddPerlinShakeProximity(at, Creaks, 0.25f, 10f, 12f);
        Play(Metal, 0.6f, UnityEngine.Random.Range(1.02f, 1.16f));
    }

    void Break()
    {
        if (_voice != null) _voice.transform.position = Where();
        // One pitch for all three layers keeps them sounding as a single crash.
        float pitch = UnityEngine.Random.Range(0.82f, 0.92f);
        // Lock, door and one of the three stone falls at once.
        Play(Lock, 0.7f, pitch);
        Play(Door, 0.9f, pitch);
        Play(Stone[UnityEngine.Random.Range(0, Stone.Length)], 0.85f, pitch);
    }

    // The debris is taken from the meshes, else from a line renderer, else
    // from the bounds of the first renderer.
    void Shatter()
    {
        var bits = new List<Rubble>();
        Meshes(bits);
        if (bits.Count == 0) Line(bits);
        if (bits.Count == 0) Outline(bits);
        // Integer division: 60 bits give stride 2 and 30 drops, 47 bits give stride 1 and all 47,
        // so the count can reach nearly twice `Pieces`.
        int stride = Mathf.Max(1, bits.Count / Pieces);
        // Only a sample of at most about `Pieces` bits is dropped.
        for (int i = 0; i < bits.Count; i += stride) Drop(bits[i]);
    }

    // Every enabled, visible mesh renderer becomes a piece; meshes larger than
    // `Chunk` are chopped instead.
    void Meshes(List<Rubble> bits)
    {
        foreach (MeshRenderer key in GetComponentsInChildren<MeshRenderer>())
        {
            if (key == null || !key.enabled || !key.gameObject.activeInHierarchy) continue;
            MeshFilter filter = key.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null) continue;
            var anchor = key.transform;
            Vector3 size = key.bounds.size;
            // The bounds are in world space, so scaling the object also counts.
            if (Mathf.Max(size.x, Mathf.Max(size.y, size.z)) > Chunk)
            {
                Chop(bits, key.bounds, key.sharedMaterial);
                continue;
            }
            bits.Add(new Rubble {
                Mesh = filter.sharedMesh, Stuff = key.sharedMaterial,
                At = anchor.position, Turn = anchor.rotation, Size = anchor.lossyScale
            });
        }
    }

    // Cuts a box along its longest axis into two to ten randomly turned cubes.
    static void Chop(List<Rubble> bits, Bounds box, Material stuff)
    {
        Vector3 size = box.size;
        // Ties go to the later axis; a cube picks z.
        int along = size.x > size.y ? (size.x > size.z ? 0 : 2) : (size.y > size.z ? 1 : 2);
        float length = size[along];
        // About one part per 0.6 units: 3 units make 5 parts, 0.9 units round to 2, 10 units clamp
        // to 10.
        int parts = Mathf.Clamp(Mathf.RoundToInt(length / 0.6f), 2, 10);
        // The smallest side, kept between 0.1 and 0.6, sets how thick each cube is.
        float thick = Mathf.Clamp(Mathf.Min(size.x, Mathf.Min(size.y, size.z)), 0.1f, 0.6f);
        for (int i = 0; i < parts; i++)
        {
            Vector3 at = box.center;
            // Centres sit at the middle of equal slices; with 4 parts at 1/8, 3/8, 5/8 and 7/8 of
            // the length.
            at[along] += Mathf.Lerp(-size[along] * 0.5f, size[along] * 0.5f, (i + 0.5f) / parts);
            bits.Add(new Rubble {
                Mesh = null, Stuff = stuff, At = at,
                Turn = UnityEngine.Random.rotation,
                Size = new Vector3(
                    thick * UnityEngine.Random.Range(0.6f, Chunk),
                    thick * UnityEngine.Random.Range(0.6f, Chunk),
                    Mathf.Min(length / parts, Chunk) * UnityEngine.Random.Range(0.6f, 1f))
            });
        }
    }

    // One stretched cube per segment of the line renderer.
    void Line(List<Rubble> bits)
    {
        LineRenderer line = GetComponentInChildren<LineRenderer>();
        if (line == null || line.positionCount < 2) return;
        Vector3[] knots = new Vector3[line.positionCount];
        line.GetPositions(knots);
        // A floor of 0.05 keeps segments of a zero-width line visible.
        float width = Mathf.Max(line.widthMultiplier, 0.05f);
        for (int i = 0; i + 1 < knots.Length; i++)
        {
            // Local points are turned into world positions, since the pieces are placed in world
            // space.
            Vector3 from = line.useWorldSpace ? knots[i] : line.transform.TransformPoint(knots[i]);
            Vector3 to = line.useWorldSpace ? knots[i + 1] : line.transform.TransformPoint(knots[i + 1]);
            Vector3 along = to - from;
            // Segments shorter than 0.01 units are skipped; LookRotation needs a direction that is
            // not zero.
            if (along.sqrMagnitude < 1e-4f) continue;
            bits.Add(new Rubble {
                Mesh = null, Stuff = line.sharedMaterial, At = (from + to) * 0.5f,
                Turn = Quaternion.LookRotation(along),
                Size = new Vector3(width, width, along.magnitude)
            });
        }
    }

    // Nothing left to read off it but the visible bounds.
    void Outline(List<Rubble> bits)
    {
        Renderer looks = GetComponentInChildren<Renderer>();
        if (looks == null) return;
        Chop(bits, looks.bounds, looks.sharedMaterial);
    }

    // A loose, short-lived physics piece that never pushes characters or items.
    static void Drop(Rubble bit)
    {
        var bodypart = new GameObject("FA_Bruchstueck");
        bodypart.transform.SetPositionAndRotation(bit.At, bit.Turn);
        bodypart.transform.localScale = bit.Size;
        Mesh mesh = bit.Mesh != null ? bit.Mesh : Cube();
        // Without a mesh the piece is removed again at once instead of staying as an invisible
        // object.
        if (mesh == null) { Destroy(bodypart); return; }
        bodypart.AddComponent<MeshFilter>().sharedMesh = mesh;
        Renderer bodypartKind = bodypart.AddComponent<MeshRenderer>();
        bodypartKind.sharedMaterial = bit.Stuff;
        bodypartKind.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        var floor = bodypart.AddComponent<BoxCollider>();
        // The box is fitted to the mesh's local bounds, and the object's scale then stretches it
        // to the piece's size.
        floor.center = mesh.bounds.center;
        floor.size = mesh.bounds.size;
        // Excluding these layers stops falling debris from shoving players or items.
        floor.excludeLayers = UnityEngine.LayerMask.GetMask("Character", "Item");
        var mover = bodypart.AddComponent<Rigidbody>();
        mover.mass = 0.5f;
        mover.linearVelocity = UnityEngine.Random.insideUnitSphere * 1.5f + Vector3.up * 0.5f;
        mover.angularVelocity = UnityEngine.Random.insideUnitSphere * 6f;
        // The random second staggers despawns, so pieces live between 4 and 5 seconds.
        bodypart.AddComponent<FinalAscentSizeCrumb>().Live(Lies + UnityEngine.Random.value);
    }

    // One shared unit cube mesh for every fallback piece, taken off a primitive.
    static Mesh Cube()
    {
        if (_cube == null)
        {
            GameObject probe = GameObject.CreatePrimitive(PrimitiveType.Cube);
            var dims = probe.GetComponent<MeshFilter>();
            _cube = dims != null ? dims.sharedMesh : null;
            // Only the shared mesh is kept; the primitive object itself is not needed.
            Destroy(probe);
        }
        return _cube;
    }

    // Looks the game's own clips up by name, once.
    static void Sound()
    {
        if (_searched) return;
        // Set before searching, so a failed search is not repeated on later breaks.
        _searched = true;
        var names = new List<string>(Stone) { Metal, Lock, Door };
        foreach (AudioClip clip in Resources.FindObjectsOfTypeAll<AudioClip>())
        {
            if (clip == null || clip.name == null) continue;
            for (int i = 0; i < names.Count; i++)
                if (string.Equals(clip.name, names[i], StringComparison.OrdinalIgnoreCase))
                { _heard[names[i]] = clip; break; }
        }
        // Missing clips only thin the sound; the break goes ahead without them.
        if (_heard.Count < names.Count)
            Plugin.Log.LogWarning($"[FinalAscent] Mega: only {_heard.Count} of {names.Count} break sounds " +
                                   "found in the stock - the break sounds thinner.");
    }

    // A clip that was not found stays silent.
    void Play(string name, float volume, float pitch)
    {
        AudioClip clip;
        if (name == null || !_heard.TryGetValue(name, out clip) || clip == null) return;
        if (_voice == null)
        {
            var here = new GameObject("FA_SnapVoice");
            here.transform.position = Where();
            // The voice object is removed after 12 s on its own, long enough for the wind-up and
            // the break.
            Destroy(here, 12f);
            _voice = here.AddComponent<AudioSource>();
            _voice.playOnAwake = false;
            _voice.spatialBlend = 1f;
            _voice.rolloffMode = AudioRolloffMode.Logarithmic;
            _voice.minDistance = 3f;
            _voice.maxDistance = 120f;
            _voice.dopplerLevel = 0f;
            _voice.outputAudioMixerGroup = FinalAscentLarder.Bus();
        }
        // Pitch applies to the whole source, so the last value set also changes the pitch of
        // one-shots still playing.
        _voice.pitch = pitch;
        _voice.PlayOneShot(clip, volume);
    }

    struct Rubble
    {
        internal Mesh Mesh;
        internal Material Stuff;
        internal Vector3 At;
        internal Quaternion Turn;
        internal Vector3 Size;
    }
}

// A knocked-out bit's own life: alive for the given seconds, shrinking away
// during the last `Fades` of them.
internal sealed class FinalAscentSizeCrumb : MonoBehaviour
{
    const float Fades = 0.8f;
    float _left;
    Vector3 _size;

    internal void Live(float seconds)
    {
        _left = seconds;
        _size = transform.localScale;
    }

    void Update()
    {
        _left -= Time.deltaTime;
        if (_left <= 0f) { Destroy(gameObject); return; }
        // Scales linearly to zero over the last 0.8 s: at 0.4 s left the piece is half size.
        if (_left < Fades) transform.localScale = _size * (_left / Fades);
    }
}
