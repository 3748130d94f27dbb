using System;
using System.Collections.Generic;
using Photon.Pun;
using TrueFinalAscent;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// A supply crate dropped from a helicopter. It falls as an ordinary rigidbody with a
/// yellow flare trail and the sound of the wind. When it lands it is laid flat on the
/// ground. Only the host decides where it comes to rest, and that pose is reported to
/// everyone else.
/// </summary>
internal sealed class FinalAscentSupplyCrate : MonoBehaviour
{
    private const string Tag = "[FinalAscent]";

    private const float Weight = 60f;
    private const float Bounce = 0.03f;

    // The impact speed that plays the landing sounds.
    private const float BangAt = 6f;

    // How long it must lie still before it counts as landed.
    private const float StillFor = 0.35f;

    // How long it is allowed to fall at all before it is pinned where it is.
    private const float Patience = 30f;

    // How long the flare keeps burning once a living player has come near it.
    private const float TrailStays = 30f;

    // How close a living player counts as near it.
    private const float FoundWithin = 30f;

    // How long the ease onto the resting pose takes.
    private const float Righting = 0.45f;

    // How often it checks for players nearby.
    private const float LookEvery = 0.5f;

    private const float Sink = 0.03f;
    private const float MaxTilt = 35f;
    private const float Slide = 3f;

    private const float FullSpeed = 60f;
    private const float FallNear = 5f;
    private const float FallFar = 700f;
    private readonly List<AudioSource> _flare = [];

    // The prop's own colliders, switched off for the fall and switched back on when it lands.
    private readonly List<Collider> _own = [];

    private PhotonView _view;
    private Luggage _case;
    private Rigidbody _rig;
    private BoxCollider _hull;
    private ParticleSystem _trail;
    private AudioSource _wind;
    private float _still;
    private float _flying;
    private bool _banged;
    private bool _down;
    private float _quiet;
    private float _looked;

    // Where and how it is eased from and to once it has landed, and how far along that is.
    private Vector3 _fromAt;
    private Vector3 _toAt;
    private Quaternion _from;
    private Quaternion _to;
    private float _turned;

    private static readonly Color Smoke = new(1f, 0.93f, 0.08f, 1f);

    // The landing sounds, all played together on impact.
    private static readonly string[] Slam =
        ["Au_Stonehit9", "Au_Crate_Impact2", "Au_Destroy_Boulder1", "Au_Debris1"];
    private static readonly float[] SlamLoud = [1f, 1f, 1f, 0.6f];
    private static readonly float[] SlamPitch = [1f, 0.85f, 0.9f, 1f];

    // The rotor loops, tried in order; the pitched fallbacks are used only when none is found.
    private static readonly string[] Rotor = ["Au_Heliloop_Exterior", "Au_HeliLoop"];
    private static readonly string[] FakeRotor = ["jetpack LOOP", "Au_SpinLoop"];
    private static readonly float[] FakePitch = [0.5f, 0.75f];
    private static readonly float[] FakeLoud = [1f, 0.7f];

    private void Awake()
    {
        _view = GetComponent<PhotonView>();
        _case = GetComponent<Luggage>();
        Hull();
        Body();
        Trail();
        Wind();
    }

    private void Start()
    {
        // A landing already reported for this crate is applied at once.
        if (_view != null && FinalAscentSupplyDrop.Waiting(_view.ViewID, out Pose waiting))
        {
            Settle(waiting.position, waiting.rotation);
        }
    }

    // A box collider built from the mesh renderers that are actually on; the prop's own
    // colliders are switched off for the fall.
    private void Hull()
    {
        Bounds box = new(Vector3.zero, Vector3.zero);
        bool any = false;

        foreach (MeshFilter filter in GetComponentsInChildren<MeshFilter>())
        {
            Renderer look = filter != null ? filter.GetComponent<Renderer>() : null;

            if (filter == null || filter.sharedMesh == null || look == null || !look.enabled)
            {
                continue;
            }

            Bounds local = filter.sharedMesh.bounds;

            for (int i = 0; i < Corners.Length; i++)
            {
                Vector3 point = local.center + Vector3.Scale(local.extents, Corners[i]);
                Vector3 at = transform.InverseTransformPoint(filter.transform.TransformPoint(point));

                if (!any) { box = new Bounds(at, Vector3.zero); any = true; }
                else box.Encapsulate(at);
            }
        }

        // Trigger colliders and ones already off are left alone, so only colliders switched off
        // here are switched back on in Settle.
        foreach (Collider left in GetComponentsInChildren<Collider>(true))
        {
            if (left != null && left.enabled && !left.isTrigger)
            {
                left.enabled = false;
                _own.Add(left);
            }
        }

        _hull = gameObject.AddComponent<BoxCollider>();
        _hull.center = any ? box.center : Vector3.zero;
        // Shrunk to 97 percent of the mesh bounds; with no visible mesh a 1 m cube at the origin
        // is used.
        _hull.size = any ? box.size * 0.97f : Vector3.one;
        _hull.material = new PhysicsMaterial("FA_Crate") { bounciness = Bounce, dynamicFriction = Grip, staticFriction = Grip, bounceCombine = PhysicsMaterialCombine.Minimum, frictionCombine = PhysicsMaterialCombine.Average };
    }

    private const float Grip = 0.75f;

    private void Body()
    {
        _rig = GetComponent<Rigidbody>();
        if (_rig == null) _rig = gameObject.AddComponent<Rigidbody>();

        _rig.mass = Weight;
        _rig.useGravity = true;
        _rig.isKinematic = false;
        _rig.linearDamping = 0.02f;
        _rig.angularDamping = 0.6f;
        _rig.interpolation = RigidbodyInterpolation.Interpolate;
        _rig.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;

        // A tumble rather than a slide.
        _rig.angularVelocity = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(0.6f, 2.2f);
    }

    // The flare's smoke effect, tinted yellow, trailing behind the crate.
    private void Trail()
    {
        GameObject source = FlareSmoke();
        if (source == null) return;

        GameObject crib = new("FA_CrateTrailCrib");
        // The copy is made under an inactive parent so its scripts are removed before any of them
        // can run Awake or Start.
        crib.SetActive(false);

        GameObject trail = Instantiate(source, crib.transform);
        trail.name = "FA_CrateTrail";

        // Every script on the copy is removed; only its particles and sounds are kept.
        foreach (MonoBehaviour brain in trail.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (brain != null) DestroyImmediate(brain);
        }

        foreach (ParticleSystem particles in trail.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = particles.main;
            main.startColor = Smoke;
            main.loop = true;

            if (_trail == null) _trail = particles;
        }

        _flare.AddRange(trail.GetComponentsInChildren<AudioSource>(true));

        foreach (AudioSource voice in _flare)
        {
            voice.volume *= 0.3f;
            voice.spatialBlend = 1f;
            voice.rolloffMode = AudioRolloffMode.Logarithmic;
            voice.minDistance = 4f;
            voice.maxDistance = 70f;
        }

        // Reparenting to the crate takes the copy out of the crib before the crib is destroyed.
        trail.transform.SetParent(transform, false);
        trail.transform.localPosition = Vector3.zero;
        trail.transform.localRotation = Quaternion.identity;
        trail.SetActive(true);

        Destroy(crib);
    }

    private static GameObject _flareSmoke;
    private static bool _lookedForSmoke;

    // The flare's effect prefab, looked up once. Null when it is not found.
    private static GameObject FlareSmoke()
    {
        // The lookup is done once per session, even when it failed, so a missing flare is warned
        // about only once.
        if (_lookedForSmoke) return _flareSmoke;
        _lookedForSmoke = true;

        GameObject flare = FinalAscentSupplyDrop.Prop("0_Items/Flare");
        Flare script = flare != null ? flare.GetComponent<Flare>() : null;
        if (script != null && script.flareVFXPrefab != null) _flareSmoke = script.flareVFXPrefab.gameObject;

        if (_flareSmoke == null)
        {
            Plugin.Log.LogWarning($"{Tag} Supply crate: flare smoke not found - it falls without a plume.");
        }
        return _flareSmoke;
    }

    // The rush of the fall: a wind loop faded up with the speed, from silence at rest.
    private void Wind()
    {
        AudioClip clip = FinalAscentSupplyDrop.Clip("Au_Ambience_WindRough");
        if (clip == null) return;

        _wind = gameObject.AddComponent<AudioSource>();
        _wind.clip = clip;
        _wind.loop = true;
        _wind.pitch = 1.25f;
        _wind.volume = 0f;
        Reach(_wind, FallNear, FallFar);
        _wind.Play();
    }

    // The helicopter that dropped it: a world object 30 m above the drop point, playing
    // the rotor loop and faded in and out by Engine.
    internal static void Chopper(Vector3 at)
    {
        GameObject go = new("FA_CrateChopper");
        go.transform.position = at + Vector3.up * 30f;

        bool any = false;

        // Stops at the first rotor loop found; only when none is found are both fallbacks tried,
        // using | rather than || so both are added.
        for (int i = 0; i < Rotor.Length && !any; i++) any = Blade(go, Rotor[i], 1f, 1f);
        if (!any) any = Blade(go, FakeRotor[0], FakePitch[0], FakeLoud[0]) | Blade(go, FakeRotor[1], FakePitch[1], FakeLoud[1]);

        // Without any rotor clip the object is destroyed so no silent Engine is left.
        if (!any)
        {
            Destroy(go);
            return;
        }

        go.AddComponent<AudioLowPassFilter>().cutoffFrequency = 2800f;
        go.AddComponent<Engine>();
    }

    private static bool Blade(GameObject go, string name, float pitch, float volume)
    {
        AudioClip clip = FinalAscentSupplyDrop.Clip(name);
        if (clip == null) return false;

        AudioSource voice = go.AddComponent<AudioSource>();
        voice.clip = clip;
        voice.loop = true;
        voice.pitch = pitch;
        voice.volume = volume;
        Reach(voice, 25f, 900f);
        voice.Play();

        return true;
    }

    // Full volume up to near, then a custom falloff curve out to far, on FinalAscentLarder's bus.
    private static void Reach(AudioSource voice, float near, float far)
    {
        voice.spatialBlend = 1f;
        voice.spread = 0f;
        voice.dopplerLevel = 0.4f;
        voice.minDistance = near;
        voice.maxDistance = far;
        voice.rolloffMode = AudioRolloffMode.Custom;
        voice.outputAudioMixerGroup = FinalAscentLarder.Bus();

        // The second key sits at near / far so the curve is flat out to near; with 5 and 700 that
        // is about 0.007, with 25 and 900 about 0.028, both below the fixed 0.08 key, so the keys
        // stay in order only while near / far is under 0.08.
        AnimationCurve shape = new(new Keyframe(0f, 1f), new Keyframe(near / far, 1f), new Keyframe(0.08f, 0.7f), new Keyframe(0.25f, 0.45f), new Keyframe(0.6f, 0.22f), new Keyframe(1f, 0f));
        for (int i = 0; i < shape.length; i++) shape.SmoothTangents(i, 0f);
        voice.SetCustomCurve(AudioSourceCurveType.CustomRolloff, shape);
    }

    private void OnCollisionEnter(Collision hit)
    {
        // Only the first hard impact during the fall plays the landing sounds; later hits and hits
        // after Settle are silent.
        if (_banged || _down || hit.relativeVelocity.magnitude < BangAt) return;
        _banged = true;

        Vector3 at = hit.contactCount > 0 ? hit.GetContact(0).point : transform.position;
        for (int i = 0; i < Slam.Length; i++) Bang(at, Slam[i], SlamLoud[i], SlamPitch[i]);
        if (GamefeelHandler.instance != null) GamefeelHandler.instance.AddPerlinShakeProximity(at, 4f, 0.5f, 18f, 50f);
    }

    private void FixedUpdate()
    {
        if (_down || _rig == null) return;

        _flying += Time.fixedDeltaTime;

        // At FullSpeed, 60 m/s, and above, the wind plays at 0.25; at 30 m/s it plays at 0.125.
        float speed = Mathf.Clamp01(_rig.linearVelocity.magnitude / FullSpeed);
        if (_wind != null) _wind.volume = speed * 0.25f;

        bool asleep = _rig.linearVelocity.sqrMagnitude < 0.05f && _rig.angularVelocity.sqrMagnitude < 0.05f;
        _still = asleep ? _still + Time.fixedDeltaTime : 0f;

        // Only the host says where it came to rest.
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;

        // Either a still stretch of StillFor or Patience seconds of falling ends the fall, so a
        // crate stuck rolling or caught on a ledge is still placed.
        if (_still >= StillFor || _flying >= Patience)
        {
            if (_flying >= Patience)
            {
                Plugin.Log.LogWarning($"{Tag} Supply crate did not come to rest after {Patience:0} s - pinning it in place.");
            }

            Rest();
        }
    }

    /// <summary>Whether the crate has been set down at its resting pose.</summary>
    internal bool Rested => _down;

    /// <summary>
    /// Sets the crate down where it is now (on opening): the host reports the pose as at rest,
    /// a guest only lays its own copy down.
    /// </summary>
    internal void PinNow()
    {
        if (_down) return;
        if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
        {
            Rest();
            return;
        }
        Quaternion lying = Lying();
        Settle(Ground(transform.position, lying), lying);
    }

    private void Rest()
    {
        Quaternion lying = Lying();
        Vector3 at = Ground(transform.position, lying);

        // A ViewID of 0 is reported when the crate has no PhotonView.
        FinalAscentSupplyDrop.Report(_view != null ? _view.ViewID : 0, at, lying);

        Settle(at, lying);
    }

    private static readonly Vector3[] Corners =
    [
        new(+1, +1, +1), new(+1, +1, -1), new(+1, -1, +1), new(+1, -1, -1),
        new(-1, +1, +1), new(-1, +1, -1), new(-1, -1, +1), new(-1, -1, -1),
    ];

    // A ray straight down on the terrain mask, from 3 m above the point, that ignores the
    // crate's own colliders.
    private bool Shoot(Vector3 from, out RaycastHit hit) =>
        Physics.Raycast(from + Vector3.up * 3f, Vector3.down, out hit, 20f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)
            && !hit.collider.transform.IsChildOf(transform);

    private Quaternion Lying()
    {
        Quaternion yaw = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
        Vector3 ply = Ply(yaw);
        float tilt = Vector3.Angle(Vector3.up, ply);
        // The slope is bent back toward up by the ratio MaxTilt / tilt; a 50 degree normal becomes
        // 35 degrees, so the crate never lies steeper than MaxTilt.
        if (tilt > MaxTilt) ply = Vector3.Slerp(Vector3.up, ply, MaxTilt / tilt).normalized;
        return Quaternion.FromToRotation(Vector3.up, ply) * yaw;
    }

    // The ground's normal under the centre (counted twice) and under the four bottom
    // corners; straight up when nothing is hit.
    private Vector3 Ply(Quaternion yaw)
    {
        if (_hull == null) return Vector3.up;

        Vector3 scale = transform.lossyScale;
        Vector3 floor = transform.position + yaw * Vector3.Scale(_hull.center, scale);
        Vector3 half = Vector3.Scale(_hull.size * 0.5f, scale);
        Vector3 sum = Vector3.zero;

        // The hull is switched off while the rays are cast and switched back on after; every
        // return between must not be added without restoring it.
        _hull.enabled = false;

        // The centre's normal is added twice, so on uneven ground it weighs as much as two
        // corners.
        if (Shoot(floor, out RaycastHit at)) sum += at.normal * 2f;

        for (int i = 0; i < Corners.Length; i++)
        {
            if (Corners[i].y > 0f) continue;

            Vector3 from = floor + yaw * new Vector3(half.x * Corners[i].x * 0.8f, 0f, half.z * Corners[i].z * 0.8f);
            if (Shoot(from, out RaycastHit hit)) sum += hit.normal;
        }

        _hull.enabled = true;

        // Normals that cancel out, or no hit at all, leave sum near zero, and normalizing that
        // would be meaningless, so straight up is used instead.
        return sum.sqrMagnitude < 0.01f ? Vector3.up : sum.normalized;
    }

    private Vector3 Ground(Vector3 at, Quaternion lying)
    {
        if (_hull == null) return at;

        Vector3 scale = transform.lossyScale;
        Vector3 floor = at + lying * Vector3.Scale(_hull.center, scale);
        Vector3 half = Vector3.Scale(_hull.size * 0.5f, scale);

        // How far the highest ground under a bottom corner stands above that corner.
        float lift = float.NegativeInfinity;

        _hull.enabled = false;

        for (int i = 0; i < Corners.Length; i++)
        {
            if (Corners[i].y > 0f) continue;

            Vector3 from = floor + lying * Vector3.Scale(half, Corners[i]);
            // lift is the largest rise of ground over any bottom corner, so the crate is raised
            // until its highest-ground corner meets the terrain; a negative lift lowers it onto
            // ground below.
            if (Shoot(from, out RaycastHit hit)) lift = Mathf.Max(lift, hit.point.y - from.y);
        }

        _hull.enabled = true;

        // No corner hit anything, so the position is kept as it is.
        if (float.IsNegativeInfinity(lift)) return at;

        // Clamped to 0.8 m either way, and sunk slightly into the ground.
        return at + Vector3.up * (Mathf.Clamp(lift, -0.8f, 0.8f) - Sink);
    }

    // Lays the crate down at the given pose: placed at once when it is more than Slide away,
    // otherwise eased there in Update. The physics is removed and its own colliders restored.
    internal void Settle(Vector3 at, Quaternion turn)
    {
        // Settle runs once; a second report, or Start applying a pose after Rest already ran, is
        // ignored.
        if (_down) return;
        _down = true;

        _fromAt = transform.position;
        _toAt = at;
        _from = transform.rotation;
        _to = turn;

        // A jump of more than Slide metres, as when a client's copy is far from the host's pose,
        // snaps at once and sets _turned to 1 so Update skips the ease; a short distance starts
        // the ease from 0.
        _turned = Vector3.Distance(_fromAt, _toAt) > Slide ? 1f : 0f;

        if (_turned >= 1f)
        {
            transform.SetPositionAndRotation(at, turn);
        }

        if (_rig != null)
        {
            _rig.linearVelocity = Vector3.zero;
            _rig.angularVelocity = Vector3.zero;
            // The body is made kinematic and zeroed before it is destroyed so it does not move
            // again in the frame left before removal.
            _rig.isKinematic = true;
            Destroy(_rig);
        }

        if (_hull != null) Destroy(_hull);

        foreach (Collider left in _own)
        {
            if (left != null) left.enabled = true;
        }

        if (_wind != null) _wind.Stop();
    }

    // Is any living player within FoundWithin? Checked at most once per LookEvery.
    private bool Found()
    {
        // Between checks this reports false, so a player arriving is seen up to LookEvery late.
        if (Time.time - _looked < LookEvery) return false;
        _looked = Time.time;

        List<Character> players = PlayerHandler.GetAllPlayerCharacters();
        float near = FoundWithin * FoundWithin;

        for (int i = 0; i < players.Count; i++)
        {
            Character who = players[i];
            if (who == null || who.data == null || who.data.dead) continue;
            if ((who.Center - transform.position).sqrMagnitude <= near) return true;
        }
        return false;
    }

    // One landing sound on its own GameObject, destroyed once the clip has played out.
    private static void Bang(Vector3 at, string name, float volume, float pitch)
    {
        AudioClip clip = FinalAscentSupplyDrop.Clip(name);
        if (clip == null) return;

        GameObject go = new("FA_CrateBang") { transform = { position = at } };
        AudioSource voice = go.AddComponent<AudioSource>();
        voice.clip = clip;
        voice.pitch = pitch * UnityEngine.Random.Range(0.96f, 1.04f);
        voice.volume = volume;
        Reach(voice, 14f, 900f);
        voice.Play();
        // Half a second is added past the clip length before the object is destroyed.
        Destroy(go, clip.length + 0.5f);
    }

    private void Update()
    {
        if (!_down) return;

        if (_turned < 1f)
        {
            _turned = Mathf.Min(1f, _turned + Time.deltaTime / Righting);
            float eased = Mathf.SmoothStep(0f, 1f, _turned);
            transform.SetPositionAndRotation(Vector3.Lerp(_fromAt, _toAt, eased), Quaternion.Slerp(_from, _to, eased));

            // Physics.SyncTransforms runs once at the end of the ease so the restored colliders
            // are at the final pose before the next physics query.
            if (_turned >= 1f) Physics.SyncTransforms();
        }

        if (_trail == null) return;

        // The flare goes out once the crate is opened, or TrailStays after a player first came near it.
        bool opened = _case != null && _case.IsOpen;

        // The timer starts only once, on the first time a player is found; leaving again does not
        // stop it.
        if (!opened && _quiet <= 0f && Found())
        {
            _quiet = Time.time + TrailStays;
        }

        // The smoke keeps burning until it is opened or the timer set when a player came near has
        // run out.
        if (!opened && (_quiet <= 0f || Time.time < _quiet)) return;

        // Stop emitting rather than clear, so the smoke already out finishes on its own.
        _trail.Stop(true, ParticleSystemStopBehavior.StopEmitting);

        foreach (AudioSource voice in _flare)
        {
            if (voice != null && voice.isPlaying) voice.Stop();
        }

        // The smoke object and this script are removed only after the last particle is gone; the
        // crate itself stays.
        if (_trail.particleCount == 0)
        {
            Destroy(_trail.gameObject);
            Destroy(this);
        }
    }

    // The helicopter's sound: faded in over Rising, held for Holding, faded out over
    // Leaving, and then the object is destroyed.
    private sealed class Engine : MonoBehaviour
    {
        private const float Rising = 0.6f;
        private const float Holding = 3.5f;
        private const float Leaving = 6f;

        private AudioSource[] _voices;
        private float[] _loud;
        private float _age;

        private void Awake()
        {
            _voices = GetComponents<AudioSource>();
            _loud = new float[_voices.Length];

            for (int i = 0; i < _voices.Length; i++)
            {
                // Each source's volume is remembered before it is silenced, so the fade scales
                // back to the volume it was given.
                _loud[i] = _voices[i].volume;
                _voices[i].volume = 0f;
            }
        }

        private void Update()
        {
            _age += Time.deltaTime;
            // With 0.6, 3.5 and 6, gain climbs to 1 by 0.6 s, holds until 4.1 s and reaches 0 at
            // 10.1 s, when the object is destroyed.
            float gain = _age < Rising ? _age / Rising : 1f - Mathf.Clamp01((_age - Rising - Holding) / Leaving);

            for (int i = 0; i < _voices.Length; i++)
            {
                if (_voices[i] != null) _voices[i].volume = _loud[i] * gain;
            }

            if (gain <= 0f) Destroy(gameObject);
        }
    }
}
