using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Zorro.Core;
using UnityEngine;

// the berry rain.
namespace TrueFinalAscent
{
    // the FALLING berries.
    internal static class FinalAscentBerryFall
    {
        private const float Around = 20f;     // how far around the players they land
        private const float HighLeast = 30f;   // dropped from this many metres up,
        private const float HighMost = 48f;    // so they come down everywhere, not just over heads
        private const float Lasts = 6f;       // how long a berry is solid
        internal const float Fades = 0.8f;

        private const int Voices = 8;         // simultaneous little patters
        private const float Gap = 0.045f;
        private const float Patter = 0.35f;

        private static Transform _attic;
        private static List<GameObject> _todo;
        private static int _nextKnock;
        private static bool _ready;
        private static AudioSource[] _ring;
        private static int _turn;
        private static float _quiet;

        // how many berries are alive right now, rain and finale both - the cap is theirs
        internal static int Alive;

        // the cartoon land - the game's own bounce sounds, picked by chance at every landing.
        private static readonly string[] Knocks = new string[]
        {
            "Au_Cartoon_Land1", "Au_Cartoon_Land2", "Au_Cartoon_Land3", "Au_Cartoon_Land4",
        };
        private static readonly List<GameObject> _stencils = new List<GameObject>();
        private static readonly List<AudioClip> _knocks = new List<AudioClip>();

        // the berries are made of RUBBER - only a PhysicsMaterial with Maximum combining bounces.
        private const float Springy = 0.1f;
        private static PhysicsMaterial _rubber;
        /// <summary>
        /// Made once and kept across scene loads, and every berry collider shares it.
        /// </summary>
        private static PhysicsMaterial Rubber()
        {
            if (_rubber == null)
            {
                _rubber = new PhysicsMaterial("FA_Berry");
                _rubber.bounciness = Springy;
                _rubber.bounceCombine = PhysicsMaterialCombine.Maximum;
                _rubber.dynamicFriction = Patter;   // and they roll a little on arrival
                _rubber.staticFriction = Patter;
                Object.DontDestroyOnLoad(_rubber);
            }
            return _rubber;
        }

        /// <summary>
        /// Loads in small steps, one per call. The first call lists the Shroomberry entries, each
        /// later call hollows one of them, then one sound loads per call, and only then is it
        /// ready. A database error leaves the list empty, so it becomes ready with no berries and
        /// stays dry.
        /// </summary>
        internal static void Prepare()
        {
            if (_ready) return;

            if (_todo == null)
            {
                _todo = new List<GameObject>();
                try
                {
                    ItemDatabase main = SingletonAsset<ItemDatabase>.Instance;
                    if (main != null && main.itemLookup != null)
                    {
                        foreach (KeyValuePair<ushort, Item> entry in main.itemLookup)
                        {
                            Item item = entry.Value;
                            // Any item whose object name contains the word, in any case, becomes a
                            // berry kind.
                            if (item != null && item.gameObject != null
                                && item.gameObject.name.IndexOf("Shroomberry", System.StringComparison.OrdinalIgnoreCase) >= 0)
                                _todo.Add(item.gameObject);
                        }
                    }
                }
                catch (System.Exception e)
                {
                    FinalAscentShroomRain.Warn("the item database could not be read (" + e.Message + ").");
                }
                return;
            }

            if (_todo.Count > 0)
            {
                // Taken from the end, so removal doesn't shift the list.
                GameObject seed = _todo[_todo.Count - 1];
                _todo.RemoveAt(_todo.Count - 1);
                GameObject stencil = Hollow(seed);
                if (stencil != null) _stencils.Add(stencil);
                return;
            }

            if (_nextKnock < Knocks.Length)
            {
                AudioClip clip = FinalAscentLarder.Sound(Knocks[_nextKnock++]);
                if (clip != null) _knocks.Add(clip);
                return;
            }

            _ready = true;
            if (_stencils.Count == 0)
                FinalAscentShroomRain.Warn("no shroom berry found at all - it stays dry.");
            else
                FinalAscentShroomRain.Note(_stencils.Count + " berry kinds and " + _knocks.Count + " impact sounds ready.");
        }

        /// <summary>
        /// The holder is inactive, so stencils stored under it never run Awake or Update.
        /// </summary>
        private static Transform Attic()
        {
            if (_attic == null)
            {
                GameObject holder = new GameObject("FA_BerryStencils");
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
                _attic = holder.transform;
            }
            return _attic;
        }

        // the game's own berry with every gameplay behaviour removed, dressed up as rubber.
        private static GameObject Hollow(GameObject seed)
        {
            // Instantiating straight into the inactive holder keeps the seed's scripts from waking
            // before they are stripped.
            GameObject stencil = Object.Instantiate(seed, Attic(), false);
            stencil.name = seed.name;

            // the hand visuals and particles go whole, with their objects.
            HandVisual[] hands = stencil.GetComponentsInChildren<HandVisual>(true);
            // DestroyImmediate, because a deferred Destroy would leave these in place for the
            // passes below.
            foreach (HandVisual hand in hands)
                if (hand != null) Object.DestroyImmediate(hand.gameObject);
            ParticleSystem[] bits = stencil.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem bit in bits)
                if (bit != null) Object.DestroyImmediate(bit.gameObject);

            // EVERY script goes, repeatedly: removing one can leave others behind on the first pass.
            for (int pass = 0; pass < 3; pass++)
            {
                MonoBehaviour[] scripts = stencil.GetComponentsInChildren<MonoBehaviour>(true);
                if (scripts.Length == 0) break;
                foreach (MonoBehaviour script in scripts)
                {
                    if (script == null) continue;
                    try { Object.DestroyImmediate(script); } catch (System.Exception) { }
                }
            }

            // the colliders STAY, solid and made of rubber, so the berry springs on the ground;
            // characters and hazards are excluded from its collisions.
            foreach (Collider col in stencil.GetComponentsInChildren<Collider>(true))
            {
                if (col != null)
                {
                    col.enabled = true;
                    col.isTrigger = false;   // a berry that passed THROUGH the ground never bounces
                    col.sharedMaterial = Rubber();
                }
            }
            // Only the root body is set up. One is added if the item had none, so every berry
            // falls.
            Rigidbody body = stencil.GetComponent<Rigidbody>();
            if (body == null) body = stencil.AddComponent<Rigidbody>();
            body.isKinematic = false;
            body.useGravity = true;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.excludeLayers = Blind();

            return stencil;
        }

        internal static FinalAscentBerry Drop(Vector3 over) { return Drop(over, HighLeast, HighMost); }

        /// <summary>
        /// Lands uniformly within a 20 m disc around `over`, from `low` to `high` metres up, or
        /// just under the airport roof. Every berry returned here counts in Alive until destroyed.
        /// </summary>
        internal static FinalAscentBerry Drop(Vector3 over, float low, float high)
        {
            if (_stencils.Count == 0) return null;

            Vector2 around = Random.insideUnitCircle * Around;
            Vector3 spot = over + new Vector3(around.x, 0f, around.y);
            Vector3 top = spot + Vector3.up * FinalAscentShroomRain.UnderRoof(spot, Random.Range(low, high));

            GameObject berry = Object.Instantiate(_stencils[Random.Range(0, _stencils.Count)],
                                                  top, Random.rotationUniform);
            // Forced active, since a stencil copy keeps whatever active state the seed had.
            berry.SetActive(true);
            Rigidbody body = berry.GetComponent<Rigidbody>();
            if (body != null) body.angularVelocity = Random.onUnitSphere * Random.Range(1f, 5f);

            // Added after activation, so its Awake records the full scale at once.
            FinalAscentBerry fade = berry.AddComponent<FinalAscentBerry>();
            fade.Life = Lasts;
            Alive++;
            return fade;
        }

        // the layers the berries never collide with
        private static LayerMask Blind()
        {
            return LayerMask.GetMask("Character", "OnlyCollideWithCharacter", "GhostCharacter", "Hazard");
        }

        // the berry's own land. `force` is the impact's own speed, so a hard landing knocks
        // harder than a settling one; landings closer together than `Gap` stay silent.
        internal static void Knock(Vector3 where, float force)
        {
            // The gap is shared by all berries: at most one knock per 0.045 s, about 22 a second.
            // Skipped knocks are never played later.
            if (_knocks.Count == 0 || Time.time < _quiet) return;
            _quiet = Time.time + Gap;

            if (_ring == null)
            {
                GameObject voice = new GameObject("FA_BerryPatter");
                Object.DontDestroyOnLoad(voice);
                _ring = new AudioSource[Voices];
                for (int i = 0; i < Voices; i++)
                {
                    GameObject one = new GameObject("Voice" + i);
                    one.transform.SetParent(voice.transform, false);
                    AudioSource source = one.AddComponent<AudioSource>();
                    source.playOnAwake = false;
                    source.spatialBlend = 1f;
                    source.minDistance = 2f;
                    source.maxDistance = 40f;
                    source.rolloffMode = AudioRolloffMode.Linear;
                    source.outputAudioMixerGroup = FinalAscentLarder.Bus();
                    _ring[i] = source;
                }
            }

            // Eight voices in turn. A reused voice is moved, taking any knock still ringing on it
            // to the new spot.
            AudioSource voice2 = _ring[_turn];
            _turn = (_turn + 1) % Voices;
            voice2.transform.position = where;

            voice2.pitch = Random.Range(0.7f, 1.55f);
            // Volume grows with impact speed up to 6 m/s. A 3 m/s landing plays at 0.35 × 0.5 =
            // 0.175, and anything 6 or faster plays at 0.35.
            voice2.PlayOneShot(_knocks[Random.Range(0, _knocks.Count)], Patter * Mathf.Clamp01(force / 6f));
        }
    }

    // a berry's life: solid for `Life` seconds after it lands, then it shrinks away.
    // A berry given a `BlowAt` time bursts instead of fading.
    internal sealed class FinalAscentBerry : MonoBehaviour
    {
            private const float WaterSplash = 0.4f;   // the splash of a berry falling into water
        private void Update()
        {
            // Splashes only on the frame it enters the water, not every frame under it.
            bool wet = FinalAscentFlood.Covers(transform.position);
            if (wet && !_wet) FinalAscentFlood.Plunge(transform.position, WaterSplash);
            _wet = wet;

            // A fused berry ignores Life and never shrinks.
            if (BlowAt >= 0f)
            {
                if (Time.time < BlowAt) return;
                // never burst in the air: one still airborne 8 s past its time just goes.
                if (_landed >= 0f)
                {
                    FinalAscentShroomFinale.Pop(transform.position);
                    Vanish();
                }
                else if (Time.time >= BlowAt + 8f) Vanish();
                return;
            }

            if (_landed < 0f)
            {
                // Airborne time eats into Life at a fifth of the rate. A berry with Life 6 that
                // never lands goes after 30 s, and one that fell for 5 s stays solid 5 s.
                Life -= Time.deltaTime * 0.2f;     // airborne, the clock slows
                if (Life <= 0f) Vanish();
                return;
            }
            float aged = Time.time - _landed;
            if (aged < Life) return;

            // Once Life is over, it shrinks linearly over Fades, so 0.4 s past Life gives half
            // size. The 0.01 floor keeps the scale above zero until it goes.
            float dissolve = (aged - Life) / FinalAscentBerryFall.Fades;
            if (dissolve >= 1f)
            {
                Vanish();
                return;
            }
            transform.localScale = _startScale * Mathf.Max(1f - dissolve, 0.01f);
        }

        internal float Life = 6f;
        // every berry alive, so a blast can fuse them all at once
        internal static readonly List<FinalAscentBerry> All = new List<FinalAscentBerry>();
        private Vector3 _startScale;

        /// <summary>
        /// Every berry lists itself here and leaves in OnDestroy, which also takes it off Alive.
        /// </summary>
        private void Awake()
        {
            _startScale = transform.localScale;
                        All.Add(this);
        }

        // marks every berry not yet fused or fading to burst somewhere within `spread` seconds of `at`.
        internal static int FuseAll(float at, float spread)
        {
            int marked = 0;
            foreach (FinalAscentBerry one in All)
            {
                if (one == null || one.BlowAt >= 0f || one.Fading) continue;
                one.BlowAt = at + Random.Range(0f, spread);
                marked++;
            }
            return marked;
        }
        
        internal float BlowAt = -1f;   // when >= 0, this berry detonates instead of fading
        private float _landed = -1f;
        private bool _wet;
        private bool Fading { get { return _landed >= 0f && Time.time - _landed >= Life; } }
        
        private void OnCollisionEnter(Collision hit)
        {
            if (_landed < 0f)
            {
                _landed = Time.time;   // first contact only: a settling berry would tick again for minutes
                FinalAscentBerryFall.Knock(transform.position, hit.relativeVelocity.magnitude);

                // a fused berry landing just before its time waits a short jitter first
                if (BlowAt >= 0f && BlowAt < Time.time + 0.3f)
                    BlowAt = Time.time + Random.Range(0.3f, 0.9f);
            }
        }
        
        private void OnDestroy()
        {
            FinalAscentBerryFall.Alive--;
                        All.Remove(this);
        }

        private void Vanish()
        {
            Destroy(gameObject);
        }
    }
}
