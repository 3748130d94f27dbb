using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    // Frost Veil: a 20 m field of pale mist around every player. Outside it everyone is safe;
    // step into another player's and the cold creeps up on you. Your own veil never hurts you.
    //
    // The screen frost is added AFTER the weather writes its frame, at LateUpdate.
    internal sealed class FinalAscentFrostVeil : MonoBehaviour
    {
        /// <summary>
        /// Key is the weather key passed to every weather check below; XKey is used for the deed
        /// and the warning text.
        /// </summary>
        const string Tag = "[FinalAscent] Frost Veil:";
        const string Key = "icefog";
        const string XKey = "x." + Key;

        internal const float Radius = 20f; // metres, horizontal
        const float Edge = 3f;             // fades in over the last 3 m
        const float FadeSeconds = 6f;
        const float Cold = 0.025f;
        const float EveryRelaxed = 1f;
        const float EveryNormal = 0.5f;
        const float EveryExtreme = 0.4f;
        const float EveryImpossible = 0.3f;
        const float EveryNightmare = 0.25f;
        const float RatePerVeil = 120f;
        const float RateBudget = 480f;
        const float DrawReach = 220f;
        const float Opacity = 0.55f;        // the ground stays readable through the thickest of it
        const float NightOpacity = 0.4f;    // share of the opacity left at full night
        const float Pale = 0.30f;           // how far each player's colour is bleached toward white
        const float FrostMost = 0.70f;      // the strongest the screen frost gets

        static readonly int OpacityId = Shader.PropertyToID("_Opacity");
        static FinalAscentFrostVeil _instance;

        sealed class Veil
        {
            internal Character Who;
            internal ParticleSystem Ps;
            internal Color Ink;
            internal bool Seen;
            // The smoke wears the player's colour, so the colour is chased during a veil's life,
            // not only baked at its birth.
            internal float InkAt = -10f;
        }

        // The veil widens in over FadeSeconds when turned on and shrinks away when turned off.
        static float Ease
        {
            // A smoothstep of _own: 0.25 gives 0.156, 0.5 gives 0.5, and 1 gives 1.
            get { return _instance != null ? _instance._own * _instance._own * (3f - 2f * _instance._own) : 0f; }
        }

        int _scene = -1;
        bool _wanted;
        float _own;    // the widening: 0 off, 1 at 20 m
        float _cold;
        float _frost;
        float _inside; // how close you are to another player's Veil (0..1), eased so the hurt ramps in

        static float Units(float meters) { return meters / CharacterStats.unitsToMeters; }
        bool _told;
        int _ticks;       // cold ticks dealt here since turning on

        readonly Dictionary<int, Veil> _veils = new Dictionary<int, Veil>();
        readonly List<int> _gone = new List<int>();
        Material _cloth; // the shared particle material

        static bool Mild
        {
            get { return FinalAscentPerma.Is(Key) && FinalAscentWeather.RunsExtreme(Key); }
        }

        internal static bool Active { get { return _instance != null && _instance._wanted; } }

        internal static void Run(bool on)
        {
            if (_instance == null)
            {
                // Turning off with no instance does nothing. Once made, the instance is kept and
                // only fades out.
                if (!on) return;
                GameObject g = new GameObject("FA_FrostVeil");
                DontDestroyOnLoad(g);
                _instance = g.AddComponent<FinalAscentFrostVeil>();
            }

            if (on == _instance._wanted) return;
            _instance._wanted = on;
            // These reset only on turning on, so the warning and the tick count belong to one
            // activation.
            if (on) { _instance._told = false; _instance._ticks = 0; _instance._cold = 0f; }
            Plugin.Log.LogInfo(on
                ? string.Format("{0} on - a {1:0} m veil around every player, cold inside the others'.", Tag, Radius)
                : string.Format("{0} off ({1} cold tick(s) here).", Tag, _instance._ticks));
        }

        void Update()
        {
            // The veils are spawned into DontDestroyOnLoad, so a loading screen does not destroy
            // them. So rebuild on a scene change.
            int scene = SceneManager.GetActiveScene().handle;
            // Setting _own back to 0 makes the rebuilt veils widen in from nothing again.
            if (scene != _scene) { _scene = scene; _own = 0f; DropAll(); }
            // One full fade takes FadeSeconds (6 s) either way.
            _own = Mathf.MoveTowards(_own, _wanted ? 1f : 0f, Time.deltaTime / FadeSeconds);

            Gather();
            Draw();
            Hurt();
            Announce();
        }

        void LateUpdate()
        {
            // Added after the weather wrote this frame, and weakened while under water.
            Frost(_inside * (1f - FinalAscentFlood.Under));
        }

        // --------------------------------------------------------------- veils

        static bool Wears(Character who)
        {
            return who != null && who.data != null && !who.data.dead && !who.isBot && !who.isZombie
                && !who.data.isScoutmaster && who.photonView != null;
        }

        void Gather()
        {
            foreach (Veil v in _veils.Values) v.Seen = false;

            // Once _own reaches 0 no veil is marked seen, so every veil winds down below.
            if (_own > 0f)
                foreach (Character c in Character.AllCharacters)
                {
                    if (!Wears(c)) continue;

                    int id = c.photonView.ViewID;
                    Veil v;
                    if (!_veils.TryGetValue(id, out v))
                    {
                        // Build returns null while there is no material, so the player is tried
                        // again next frame.
                        v = Build(c);
                        if (v == null) continue;
                        _veils[id] = v;
                    }

                    v.Who = c;
                    v.Seen = true;
                }

            _gone.Clear();
            foreach (KeyValuePair<int, Veil> kv in _veils)
            {
                Veil v = kv.Value;
                // A veil whose system was destroyed elsewhere is simply forgotten.
                if (v.Ps == null) { _gone.Add(kv.Key); continue; }
                if (v.Seen) continue;

                ParticleSystem.EmissionModule em = v.Ps.emission;
                em.rateOverTime = 0f;
                // An unseen veil stops emitting but is destroyed only after its last particle
                // dies, so the mist thins out instead of vanishing.
                if (v.Ps.particleCount == 0) { Destroy(v.Ps.gameObject); _gone.Add(kv.Key); }
            }
            // Removal waits until here because the dictionary cannot change while it is being
            // enumerated.
            foreach (int id in _gone) _veils.Remove(id);
        }

        void Draw()
        {
            if (_veils.Count == 0) return;

            int n = 0;
            foreach (Veil v in _veils.Values) if (v.Seen) n++;
            // The total rate stays within RateBudget: 4 veils get 120/s each, and 8 veils get 60/s
            // each.
            float rate = Mathf.Min(RatePerVeil, RateBudget / Mathf.Max(1, n)) * Ease;

            Vector3 eye = MainCamera.instance != null ? MainCamera.instance.transform.position : Vector3.zero;
            // Veils farther than 240 m from the camera emit nothing.
            float reach = Units(240f);

            // Thinner after nightfall.
            if (_cloth != null)
            {
                DayNightManager dnm = DayNightManager.instance;
                float dark = dnm != null ? 1f - Mathf.Clamp01(dnm.isDay) : 0f;
                // The material is shared, so this one call sets every veil. At full night the
                // opacity is 0.55 × 0.4 = 0.22.
                _cloth.SetFloat(OpacityId, Opacity * Mathf.Lerp(1f, NightOpacity, dark));
            }

            foreach (Veil v in _veils.Values)
            {
                if (!v.Seen || v.Who == null) continue;

                Vector3 at = v.Who.Center;
                v.Ps.transform.position = at;

                // The smoke follows the player's colour, checked once every second.
                if (Time.time - v.InkAt > 1f)
                {
                    v.InkAt = Time.time;
                    Color now = Ink(v.Who);
                    // Only particles emitted after the change take the new colour.
                    if (now != v.Ink) { v.Ink = now; ParticleSystem.MainModule main = v.Ps.main; main.startColor = now; }
                }

                ParticleSystem.EmissionModule em = v.Ps.emission;
                em.rateOverTime = (at - eye).sqrMagnitude < reach * reach ? rate : 0f;
                if (rate > 0f) { if (!v.Ps.isPlaying) v.Ps.Play(); }
            }
        }

        // The inking colour: the player's own, pale-bleached so the ground shows through;
        // white when the player has no customization.
        static Color Ink(Character who)
        {
            Color ink = who.refs != null && who.refs.customization != null ? who.refs.customization.PlayerColor : Color.white;
            // With Pale at 0.3, pure red (1,0,0) becomes (1,0.3,0.3).
            ink = Color.Lerp(ink, Color.white, Pale);
            ink.a = 1f;
            return ink;
        }

        Veil Build(Character who)
        {
            if (_cloth == null)
            {
                _cloth = FinalAscentCloudWork.Puff(Opacity, "Frost Veil");
                if (_cloth == null) return null; // no material: sit this one out
            }
            GameObject go = new GameObject("FA_FrostVeil_" + who.photonView.ViewID);
            DontDestroyOnLoad(go);
            go.transform.position = who.Center;

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // This stops and clears the new system so nothing is emitted before it is set up.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(3.5f, 5.5f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(3f, 6f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            Color ink = Ink(who);
            main.startColor = ink;
            main.gravityModifier = 0f;
            // At 120/s and up to 5.5 s of life, at most 660 particles are alive, which is below
            // 900.
            main.maxParticles = 900;
            // Local space makes the particles travel with the veil as it follows the player.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.playOnAwake = false;

            // The ring covers the whole 20 m
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = Units(Radius);
            shape.radiusThickness = 0.15f;

            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = true;
            em.rateOverTime = 0f;

            // The cloud fades by its colour's alpha alone - 0.4 peak
            Gradient fade = new Gradient();
            // The keys are white, so the ink colour set at start shows unchanged. Alpha rises to
            // 0.4 over the first quarter of life and holds until 70%.
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.4f, 0.25f),
                        new GradientAlphaKey(0.4f, 0.7f), new GradientAlphaKey(0f, 1f) });
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(fade);

            // A gentle drift so the mist churns rather than hangs still
            ParticleSystem.NoiseModule noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.2f;
            noise.frequency = 0.4f;
            noise.scrollSpeed = 0.1f;
            noise.damping = true;

            ParticleSystemRenderer psr = go.GetComponent<ParticleSystemRenderer>();
            psr.renderMode = ParticleSystemRenderMode.Billboard;
            psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            psr.receiveShadows = false;
            psr.sharedMaterial = _cloth;
            FinalAscentFlood.OverWater(psr, true);

            return new Veil { Who = who, Ps = ps, Ink = ink, InkAt = Time.time };
        }

        void DropAll() { foreach (Veil v in _veils.Values) { if (v.Ps != null) Destroy(v.Ps.gameObject); } _veils.Clear(); }

        // --------------------------------------------------------------- the toll

        // How deep into another player's veil you stand. It ramps over the outer metres, so you
        // edge into the cold rather than walking off a cliff of it.
        void Hurt()
        {
            Character me = Character.localCharacter;
            float want = 0f;

            // In mild mode the helpless are neither hurt nor a threat.
            bool mild = Mild;

            if (me != null && me.data != null && !me.data.dead && Ease > 0f
                && (!mild || (!me.data.passedOut && !me.data.fullyPassedOut && !FinalAscentKeptBalls.Sheltered(me))))
            {
                Vector3 me_ = me.Center;
                float reach = Units(Radius);

                foreach (Character c in Character.AllCharacters)
                {
                    if (c == me || !Wears(c)) continue;
                    // In mild mode the helpless are skipped.
                    if (mild && (c.data.passedOut || c.data.fullyPassedOut || FinalAscentKeptBalls.Sheltered(c))) continue; // helpless - not a threat

                    float d = Vector3.Distance(me_, c.Center);
                    if (d >= reach) continue;

                    // Strongest toll wins, not the sum - wading through frost is one cold, not one per veil.
                    want = Mathf.Max(want, Mathf.Clamp01((reach - d) / Units(Edge)));
                }
            }

            // A full ramp of _inside takes 1.5 s, and _inside falls back when you step out.
            _inside = Mathf.MoveTowards(_inside, want * Ease, Time.deltaTime / 1.5f);

            // While the veil is below 0.3 of its width it frosts the screen but deals no cold.
            if (me == null || me.data == null || me.data.dead || me.refs == null || Ease < 0.3f) return;
            if (FinalAscentWeatherApi.Spares(me, Key)) return;
            if (want <= 0f) return;

            if (!me.data.passedOut)
                FinalAscentWeatherApi.Deed(XKey, 254, Time.deltaTime);

            // Skeletons still earn the deed but take no cold.
            if (me.data.isSkeleton) return;

            _cold += Time.deltaTime;
            float every = Every();
            if (_cold < every) return;
            // Subtracting instead of zeroing keeps the remainder, so ticks do not drift. At
            // EveryNormal this is 0.025 every 0.5 s, or 0.05 per second.
            _cold -= every;
            _ticks++;

            FinalAscentWeatherApi.AddStatus(Key, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Cold, Cold);
        }

        static float Every()
        {
            // The hardest mode is checked first and wins if several report true.
            if (FinalAscentWeatherApi.Nightmare(Key)) return EveryNightmare;
            if (FinalAscentWeatherApi.Impossible(Key)) return EveryImpossible;
            if (FinalAscentWeatherApi.Extreme(Key)) return EveryExtreme;
            return FinalAscentWeatherApi.Relaxed(Key) ? EveryRelaxed : EveryNormal;
        }

        void Frost(float strength)
        {
            GUIManager gui = GUIManager.instance;
            if (gui == null || gui.coldVolume == null) return;

            // At full strength the frost is 0.7, or 0.35 with photosensitivity.
            float want = strength * FrostMost * (gui.photosensitivity ? 0.5f : 1f);
            // Nothing to show and nothing left to fade, so the weather's weight is left alone.
            if (want <= 0f && _frost <= 0f) return;

            _frost = Mathf.MoveTowards(_frost, want, Time.deltaTime * 1.5f);
            // Max keeps the weather's own frost from being lowered by ours.
            gui.coldVolume.weight = Mathf.Max(gui.coldVolume.weight, _frost);
            if (_frost <= 0f) gui.coldVolume.weight = 0f;
        }

        // --------------------------------------------------------------- warning

        void Announce()
        {
            Character me = Character.localCharacter;
            // The warning waits until the veil is a fifth widened and shows once per activation,
            // tinted with your own ink.
            if (!_wanted || _told || Ease < .2f || me == null || me.data == null || me.data.dead) return;

            _told = true;
            FinalAscentBanner.Show(FinalAscentText.Get("warn." + XKey), Ink(me));
        }
    }
}
