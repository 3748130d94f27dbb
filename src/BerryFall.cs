/*
 * Rains shroom berries as physics props and plays their landing sounds. Prepare is called over and
 * over and does at most one step per call. The first call collects item prefabs whose names
 * contain Shroomberry. Each later call turns one of them into an inactive, script-free stencil,
 * then loads one impact clip per call, and at last marks the setup ready. Drop clones a random
 * stencil above a point, and each clone gets a FinalAscentBerry that counts itself in Alive and
 * All, knocks once on first contact, and then either shrinks away or pops when fused.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static class FinalAscentBerryFall
    {
        /// <summary>
        /// Clip names loaded one per Prepare call through FinalAscentLarder.Sound; a name that
        /// yields null is skipped, so _knocks can hold fewer than four clips.
        /// </summary>
        private static readonly string[] Knocks =
        {
            "Au_Cartoon_Land1", "Au_Cartoon_Land2", "Au_Cartoon_Land3", "Au_Cartoon_Land4"
        };

        /// <summary>
        /// Inactive templates made by Hollow. Drop picks among them uniformly and returns null
        /// while this list is empty.
        /// </summary>
        private static readonly List<GameObject> _stencils = new List<GameObject>();
        private static readonly List<AudioClip> _knocks = new List<AudioClip>();

        /// <summary>
        /// Radius in metres of the horizontal disc around the drop point; HighLeast and HighMost
        /// bound the start height above it before UnderRoof clamps it.
        /// </summary>
        private const float Around = 20f;
        private const float HighLeast = 30f;
        private const float HighMost = 48f;
        /// <summary>
        /// Seconds a berry lies after landing before it starts to shrink; Fades is the shrink time
        /// in seconds, read by FinalAscentBerry.Update.
        /// </summary>
        private const float Lasts = 6f;
        internal const float Fades = 0.8f;
        /// <summary>
        /// Voices is the size of the round-robin audio pool used by Knock, and Gap is the least
        /// time in seconds between two knocks across all berries. Patter sets both the berry
        /// friction and the loudest knock volume.
        /// </summary>
        private const int Voices = 8;
        private const float Gap = 0.045f;
        private const float Patter = 0.35f;

        private static Transform _attic;
        /// <summary>
        /// Stays null until the first Prepare call fills it; Prepare uses that null check to tell
        /// its first phase from the later ones.
        /// </summary>
        private static List<GameObject> _todo;
        private static int _nextKnock;
        private static bool _ready;
        /// <summary>
        /// Live berry count, raised in Drop and lowered in FinalAscentBerry.OnDestroy; the rain
        /// driver stops dropping berries once this reaches its cap.
        /// </summary>
        internal static int Alive;

        private static AudioSource[] _ring;
        private static int _turn;
        /// <summary>
        /// Time.time before which Knock stays silent.
        /// </summary>
        private static float _quiet;
        
        private const float Springy = 0.10f;
        private static PhysicsMaterial _rubber;

        /// <summary>
        /// Builds the shared material once and keeps it across scene loads. Maximum combine takes
        /// the higher bounciness of the two touching surfaces, so a berry bounces at least 0.1.
        /// </summary>
        private static PhysicsMaterial Rubber()
        {
            if (_rubber == null)
            {
                _rubber = new PhysicsMaterial("FA_Berry");
                _rubber.bounciness = Springy;
                _rubber.bounceCombine = PhysicsMaterialCombine.Maximum;
                _rubber.dynamicFriction = Patter;
                _rubber.staticFriction = Patter;
                UnityEngine.Object.DontDestroyOnLoad(_rubber);
            }
            return _rubber;
        }

        /// <summary>
        /// Spreads setup over several frames. After _ready is set, each call returns at once.
        /// </summary>
        internal static void Prepare()
        {
            if (_ready) return;
            if (_todo == null)
            {
                _todo = new List<GameObject>();
                try
                {
                    ItemDatabase items = Zorro.Core.SingletonAsset<ItemDatabase>.Instance;
                    if (items != null && items.itemLookup != null)
                        foreach (KeyValuePair<ushort, Item> pair in items.itemLookup)
                        {
                            Item item = pair.Value;
                            if (item == null || item.gameObject == null) continue;
                            if (item.gameObject.name.IndexOf("Shroomberry",
                                    StringComparison.OrdinalIgnoreCase) >= 0)
                                _todo.Add(item.gameObject);
                        }
                }
                catch (Exception e)
                {
                    // On failure _todo stays an empty list, so the later calls go straight to
                    // loading sounds and end with the no-berry warning.
                    FinalAscentShroomRain.Warn($"the item database could not be read ({e.Message}).");
                }
                return;
            }

            if (_todo.Count > 0)
            {
                // Taking items from the end keeps RemoveAt cheap. The order of the stencils does
                // not matter because Drop picks one at random.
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

            // Ready is set even when no stencil exists, so a failed setup is not tried again.
            _ready = true;
            if (_stencils.Count == 0) FinalAscentShroomRain.Warn(
                "no shroom berry found at all - it stays dry.");
            else FinalAscentShroomRain.Note(
                $"{_stencils.Count} berry kinds and {_knocks.Count} impact sounds ready.");
        }

        /// <summary>
        /// The holder is created inactive, so stencils parented to it stay inactive in the
        /// hierarchy and take no part in the scene. It also survives scene loads.
        /// </summary>
        private static Transform Attic()
        {
            if (_attic == null)
            {
                GameObject scroll = new GameObject("FA_BerryStencils");
                scroll.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(scroll);
                _attic = scroll.transform;
            }
            return _attic;
        }

        /// <summary>
        /// Copies a berry prefab and strips it down to a plain physics prop. Hand visuals and
        /// particle objects are removed, then MonoBehaviours are destroyed. Colliders are made
        /// solid and get the shared material, and the clone is given a dynamic Rigidbody that uses
        /// gravity.
        /// </summary>
        private static GameObject Hollow(GameObject seed)
        {
            GameObject pod = UnityEngine.Object.Instantiate(seed, Attic(),
                                                            worldPositionStays: false);
            pod.name = seed.name;

            foreach (HandVisual reply in pod.GetComponentsInChildren<HandVisual>(true))
                if (reply != null) UnityEngine.Object.DestroyImmediate(reply.gameObject);
            foreach (ParticleSystem mist in pod.GetComponentsInChildren<ParticleSystem>(true))
                if (mist != null) UnityEngine.Object.DestroyImmediate(mist.gameObject);

            // Up to three passes, because Unity will not remove a component that another component
            // requires; each pass removes what it can, and the loop stops early once no scripts
            // remain.
            for (int pass = 0; pass < 3; pass++)
            {
                MonoBehaviour[] scripts = pod.GetComponentsInChildren<MonoBehaviour>(true);
                if (scripts.Length == 0) break;
                foreach (MonoBehaviour script in scripts)
                {
                    if (script == null) continue;
                    // A destroy that throws is ignored, so one script that cannot be removed does
                    // not stop the rest.
                    try { UnityEngine.Object.DestroyImmediate(script); }
                    catch (Exception) { }
                }
            }

            foreach (Collider seen in pod.GetComponentsInChildren<Collider>(true))
            {
                if (seen == null) continue;
                seen.enabled = true;
                seen.isTrigger = false;
                seen.sharedMaterial = Rubber();
            }
            Rigidbody body = pod.GetComponent<Rigidbody>();
            if (body == null) body = pod.AddComponent<Rigidbody>();
            body.isKinematic = false;
            body.useGravity = true;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            // Collisions with the character, ghost and hazard layers are excluded, so berries land
            // on terrain but pass through players.
            body.excludeLayers = Blind();
            return pod;
        }

        /// <summary>
        /// Uses the default start height of 30 to 48 m.
        /// </summary>
        internal static FinalAscentBerry Drop(Vector3 over)
        {
            return Drop(over, HighLeast, HighMost);
        }

        /// <summary>
        /// Example: over (0,0,0), an insideUnitCircle of (0.5,-0.2) gives spot (10,0,-4), and the
        /// start height is a random value from low to high, lowered by UnderRoof in the airport.
        /// Each clone gets a random rotation and a spin of 1 to 5 rad/s.
        /// </summary>
        internal static FinalAscentBerry Drop(Vector3 over, float low, float high)
        {
            if (_stencils.Count == 0) return null;
            Vector2 around = UnityEngine.Random.insideUnitCircle * Around;
            Vector3 spot = over + new Vector3(around.x, 0f, around.y);
            Vector3 from = spot + Vector3.up
                * FinalAscentShroomRain.UnderRoof(spot, UnityEngine.Random.Range(low, high));
            GameObject pod = UnityEngine.Object.Instantiate(
                _stencils[UnityEngine.Random.Range(0, _stencils.Count)], from,
                UnityEngine.Random.rotationUniform);
            // Switches the clone on whatever the stencil's own active state is. The
            // FinalAscentBerry added next therefore runs Awake at once and registers in All.
            pod.SetActive(true);
            Rigidbody body = pod.GetComponent<Rigidbody>();
            if (body != null)
                body.angularVelocity = UnityEngine.Random.onUnitSphere
                    * UnityEngine.Random.Range(1f, 5f);
            FinalAscentBerry berry = pod.AddComponent<FinalAscentBerry>();
            berry.Life = Lasts;
            // Counted here and uncounted in OnDestroy, so Alive follows the number of live
            // berries.
            Alive++;
            return berry;
        }

        private static LayerMask Blind()
        {
            return LayerMask.GetMask("Character", "OnlyCollideWithCharacter",
                                     "GhostCharacter", "Hazard");
        }

        /// <summary>
        /// Plays one random impact clip at a point. On first use it builds a persistent pool of
        /// eight linear-rolloff 3D sources. Volume is Patter times the clamped impact speed divided
        /// by 6. Example: a 3 m/s hit plays at 0.35 × 0.5 = 0.175, and any hit of 6 m/s or more
        /// plays at 0.35.
        /// </summary>
        internal static void Knock(Vector3 where, float force)
        {
            if (_knocks.Count == 0 || Time.time < _quiet) return;
            _quiet = Time.time + Gap;
            if (_ring == null)
            {
                GameObject scroll = new GameObject("FA_BerryPatter");
                UnityEngine.Object.DontDestroyOnLoad(scroll);
                _ring = new AudioSource[Voices];
                for (int i = 0; i < Voices; i++)
                {
                    GameObject voice = new GameObject("Voice" + i);
                    voice.transform.SetParent(scroll.transform, worldPositionStays: false);
                    AudioSource source = voice.AddComponent<AudioSource>();
                    source.playOnAwake = false;
                    source.spatialBlend = 1f;
                    source.minDistance = 2f;
                    source.maxDistance = 40f;
                    source.rolloffMode = AudioRolloffMode.Linear;
                    source.outputAudioMixerGroup = FinalAscentLarder.Bus();
                    _ring[i] = source;
                }
            }

            // The modulo wraps the index, so after source 7 the next knock reuses source 0; the
            // random pitch from 0.7 to 1.55 varies repeated clips.
            AudioSource pick = _ring[_turn];
            _turn = (_turn + 1) % Voices;
            pick.transform.position = where;
            pick.pitch = UnityEngine.Random.Range(0.7f, 1.55f);
            pick.PlayOneShot(_knocks[UnityEngine.Random.Range(0, _knocks.Count)],
                             Patter * Mathf.Clamp01(force / 6f));
        }
    }

    /// <summary>
    /// Handles the life of one dropped berry: it falls, knocks on first contact, lies for Life
    /// seconds, then shrinks over Fades seconds and is destroyed. When BlowAt is set, the berry
    /// pops instead.
    /// </summary>
    internal sealed class FinalAscentBerry : MonoBehaviour
    {
        internal float Life = 6f;
        /// <summary>
        /// A negative value means no fuse; otherwise it holds the Time.time at which the berry
        /// pops.
        /// </summary>
        internal float BlowAt = -1f;

        /// <summary>
        /// Registry of live berries, kept by Awake and OnDestroy and walked by FuseAll.
        /// </summary>
        internal static readonly List<FinalAscentBerry> All = new List<FinalAscentBerry>();

        /// <summary>
        /// Time.time of the first contact, or -1 while the berry is still airborne.
        /// </summary>
        private float _landed = -1f;
        private Vector3 _startScale;

        private void Awake()
        {
            _startScale = transform.localScale;
            All.Add(this);
        }

        /// <summary>
        /// Gives each berry that has no fuse and is not yet shrinking a pop time from at to at +
        /// spread, and returns how many it primed. Berries that already have a fuse keep their
        /// time.
        /// </summary>
        internal static int FuseAll(float at, float spread)
        {
            int primed = 0;
            foreach (FinalAscentBerry berry in All)
            {
                if (berry == null || berry.BlowAt >= 0f || berry.Fading) continue;
                berry.BlowAt = at + UnityEngine.Random.Range(0f, spread);
                primed++;
            }
            return primed;
        }

        private bool Fading
        {
            // True once a landed berry has outlasted Life, which is its shrink phase.
            get { return _landed >= 0f && Time.time - _landed >= Life; }
        }

        private void OnCollisionEnter(Collision hit)
        {
            if (_landed < 0f)
            {
                _landed = Time.time;
                FinalAscentBerryFall.Knock(transform.position, hit.relativeVelocity.magnitude);
                // A fused berry that lands less than 0.3 s before its pop time gets a new pop time
                // 0.3 to 0.9 s from now.
                if (BlowAt >= 0f && BlowAt < Time.time + 0.3f)
                    BlowAt = Time.time + UnityEngine.Random.Range(0.3f, 0.9f);
            }
        }

        private void Update()
        {
            // Fused berries wait for BlowAt and pop only if they have landed. A berry still
            // airborne waits up to 8 more seconds and then vanishes without a pop.
            if (BlowAt >= 0f)
            {
                if (Time.time < BlowAt) return;
                if (_landed >= 0f)
                {
                    FinalAscentShroomFinale.Pop(transform.position);
                    Vanish();
                    return;
                }
                if (Time.time >= BlowAt + 8f) Vanish();
                return;
            }
            // While airborne, Life drains at one fifth of real time, so with the default of 6 a
            // berry that never lands is removed after 30 s.
            if (_landed < 0f)
            {
                Life -= Time.deltaTime * 0.2f;
                if (Life <= 0f) Vanish();
                return;
            }

            float spent = Time.time - _landed;
            if (spent < Life) return;

            // Example: with Life 6 and Fades 0.8, at 6.4 s after landing left is 0.5 and the berry
            // is at half scale; at 6.8 s it is destroyed. The 0.01 floor keeps the scale above
            // zero.
            float left = (spent - Life) / FinalAscentBerryFall.Fades;
            if (left >= 1f) { Vanish(); return; }
            transform.localScale = _startScale * Mathf.Max(1f - left, 0.01f);
        }

        private void OnDestroy()
        {
            // Runs however the berry was destroyed, so the count and the registry stay matched.
            FinalAscentBerryFall.Alive--;
            All.Remove(this);
        }

        private void Vanish()
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}
