using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent {
    /// <summary>
    /// The rain you can see. A near field of streaks around the player that only starts where the
    /// sky above is open, a far band around it, and splashes where the near drops land.
    /// </summary>
    internal sealed class FinalAscentRainVisual : MonoBehaviour {
        // How high and how wide the near rain field is.
        private const float Ceiling = 16f, Spread = 34f;

        // Multiplier on both emission rates.
        internal static float Density = 1f;

        // What the open-sky and landing checks collide with.
        private static readonly int Solid = LayerMask.GetMask("Terrain", "Map");

        // Near drops per second at full strength, how fast they fall, how far the wind pushes
        // them sideways, and how long a splash lasts.
        private const float FullRate = 700f, FallSpeed = 26f, Slant = 5f, SplashLife = 0.28f;

        // How much open sky has to be above a drop's start point for it to fall.
        private const float OpenSky = 60f;

        // How far the rain reaches.
        internal const float Reach = 76f;

        // The most near drops emitted in one frame.
        private const int MostPerFrame = 60;

        // Fractional drops carried between frames, and the share of near drops that found open sky.
        private float _owed, _nearShare = 1f;

        // The far band: wider, higher and denser than the near field.
        private const float FarSpread = 110f, FarCeiling = 24f, FarRate = 3000f, FarLife = 2.5f;

        // The most far drops emitted in one frame.
        private const int FarMostPerFrame = 60;

        // The far band is silent while the near share is 0.85 or more and at full rate by 0.35.
        internal static float FarWanted(float nearShare) => Mathf.Clamp01((0.85f - nearShare) / 0.5f);
        private ParticleSystem _far;
        private float _farOwed;

        /// <summary>
        /// The rig survives scene loads, so it is built once and reused.
        /// </summary>
        internal static FinalAscentRainVisual Make() {
            var anchor = new GameObject("FA_RainVisual");
            DontDestroyOnLoad(anchor);
            var v = anchor.AddComponent<FinalAscentRainVisual>();
            v.Build();
            return v;
        }

        private ParticleSystem _drops;
        private ParticleSystemRenderer _rend;
        private ParticleSystem _splash;

        private void Build() {
            // Drops: falling lines, moved with the wind.
            _drops = gameObject.AddComponent<ParticleSystem>();
            _rend = GetComponent<ParticleSystemRenderer>();
            // Clearing straight away stops a newly added system from playing before it is set up.
            _drops.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _drops.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.4f);
            main.startSpeed = 0f;
            main.startSize = 0.1f;
            main.startColor = new Color(0.78f, 0.86f, 0.96f, 0.36f);
            main.gravityModifier = 0f;
            main.maxParticles = 3000;
            // World space, so a moving player does not drag the rain behind them.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.playOnAwake = false;
            var sh = _drops.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Box;
            sh.scale = new Vector3(Spread, 0.5f, Spread);
            sh.position = new Vector3(0f, Ceiling, 0f);
            var em = _drops.emission;
            em.enabled = true;
            em.rateOverTime = 0f;
            // Falling straight down at real speed, pushed sideways by the wind - so a downpour
            // slopes the way that storm is actually blowing.
            var vel = _drops.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.y = new ParticleSystem.MinMaxCurve(-FallSpeed);

            // Velocity length scale makes each drop a streak rather than a dot.
            _rend.renderMode = ParticleSystemRenderMode.Stretch;
            _rend.velocityScale = 0.14f;
            _rend.lengthScale = 2f;
            _rend.alignment = ParticleSystemRenderSpace.View;

            // The drawing is borrowed from the game itself.
            _rend.sharedMaterial = Borrow(out var fromRain,
                new[] { "DropletParticle" });
            _rend.shadowCastingMode = ShadowCastingMode.Off;
            _rend.receiveShadows = false;
            BuildSplash();
            BuildFar();
            _drops.Play();
            Plugin.Log.LogInfo("[FinalAscent] Rain rig built: material from " + fromRain +
                               (_rend.sharedMaterial != null ? " ('" + _rend.sharedMaterial.name + "')" : "") + ", " +
                               string.Format("Drops {0:0.###} wide, fall speed ", main.startSize.constant) +
                               string.Format("{0:0.#}, up to {1:0} per second.", FallSpeed, FullRate));
        }

        /// <summary>
        /// Splashes, where the drop dies: drops collide with the world and burst a few splash
        /// particles on impact.
        /// </summary>
        private void BuildSplash() {
            var go = new GameObject("Splash");
            go.transform.SetParent(transform, false);
            _splash = go.AddComponent<ParticleSystem>();
            var rend = go.GetComponent<ParticleSystemRenderer>();
            _splash.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = _splash.main;
            main.startLifetime = SplashLife;
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.7f, 2.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.15f);
            main.startColor = new Color(0.88f, 0.94f, 1f, 0.9f);
            main.gravityModifier = 1.4f;
            main.maxParticles = 600;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.playOnAwake = false;

            var sh = _splash.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Cone;
            sh.angle = 42f;
            sh.radius = 0.02f;

            var em = _splash.emission;
            em.enabled = true;
            em.rateOverTime = 0f;
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)2, (short)3) });

            var size = _splash.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f,
                    AnimationCurve.EaseInOut(0f, 1f, 1f, 0f));

            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.sharedMaterial = _rend.sharedMaterial;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;

            // Collision is set on the near drops, not on the splash system, so the splash only
            // bursts where a near drop lands. The far band has no splashes.
            var col = _drops.collision;
            col.enabled = true;
            col.type = ParticleSystemCollisionType.World;
            col.mode = ParticleSystemCollisionMode.Collision3D;
            col.quality = ParticleSystemCollisionQuality.High;
            col.collidesWith = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
            // Dies where it lands.
            col.lifetimeLoss = new ParticleSystem.MinMaxCurve(1f);
            col.bounce = 0f;
            col.dampen = 1f;
            col.sendCollisionMessages = false;

            var subs = _drops.subEmitters;
            subs.enabled = true;
            // InheritNothing keeps splashes from taking on the drop's colour, size or downward
            // speed.
            subs.AddSubEmitter(_splash, ParticleSystemSubEmitterType.Collision, ParticleSystemSubEmitterProperties.InheritNothing);
        }

        /// <summary>
        /// The first wished-for material that can be found by name, otherwise the best one the
        /// scene offers.
        /// </summary>
        internal static Material Borrow(out string from, string[] wishes) {
            if (wishes != null) {
                foreach (var wish in wishes) {
                    var found = Named(wish);
                    if (found != null) { from = "stock '" + wish + "'"; return found; }
                }
            }
            return BorrowMaterial(out from);
        }

        private static Material Named(string wish) => FinalAscentLarder.ByName(wish);

        private static Material BorrowMaterial(out string from) {
            // First choice: the game's own storm particles, ranked by their material's name.
            Material best = null;
            var bestName = "";
            var bestRank = -1;
            foreach (var storm in Resources.FindObjectsOfTypeAll<StormVisual>()) {
                // FindObjectsOfTypeAll also returns assets that are not in any scene. Only objects
                // in a valid scene are taken.
                if (storm == null || !storm.gameObject.scene.IsValid() || storm.part == null) continue;
                foreach (var part in storm.part) {
                    var m = MaterialOf(part);
                    if (m == null) continue;
                    var lower = m.name.ToLowerInvariant();
                    var rank = 1;
                    if (lower.Contains("wind")) rank = 3;
                    else if (lower.Contains("rain")) rank = 2;
                    else if (lower.Contains("snow")) rank = 0;
                    // A strictly higher rank is needed to replace the best, so among equal ranks
                    // the first material found is kept.
                    if (rank > bestRank) { bestRank = rank; best = m; bestName = "storm '" + storm.name + "'"; }
                }
            }
            if (best != null) { from = bestName; return best; }

            // Fallback: any in-scene particle material at all.
            foreach (var r in Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>()) {
                if (r == null || !r.gameObject.scene.IsValid()) continue;
                if (r.sharedMaterial == null || r.sharedMaterial.shader == null) continue;
                from = "particle '" + r.name + "'"; return r.sharedMaterial;
            }
            // Last: a new material on the first of these shaders the build knows.
            foreach (var shader in new[] { "Sprites/Default", "Particles/Standard Unlit",
                                           "Legacy Shaders/Particles/Alpha Blended", "Unlit/Transparent" }) {
                var s = Shader.Find(shader);
                if (s != null) { from = "own material (" + shader + ")"; return new Material(s); }
            }
            // Every path can end here with a null material, and the renderers are then left with
            // none.
            from = "none"; return null;
        }

        private static Material MaterialOf(ParticleSystem part) {
            if (part == null) return null;
            var r = part.GetComponent<ParticleSystemRenderer>();
            return r != null ? r.sharedMaterial : null;
        }

        /// <summary>
        /// Moves the rig to the player, slants both bands with the wind and sows this frame's drops.
        /// </summary>
        internal void Show(Vector3 where, Vector3 wind, float strength) {
            if (_drops == null) return;
            transform.position = where;
            var power = Mathf.Clamp01(strength);
            var em = _drops.emission;
            // Emission stays at zero because every drop is placed by hand in Sow, where the
            // open-sky checks run.
            em.rateOverTime = 0f;
            var vel = _drops.velocityOverLifetime;
            vel.x = new ParticleSystem.MinMaxCurve(wind.x * Slant * power);
            vel.z = new ParticleSystem.MinMaxCurve(wind.z * Slant * power);
            Sow(where, wind, power);
            if (_far != null) {
                var farVel = _far.velocityOverLifetime;
                farVel.x = new ParticleSystem.MinMaxCurve(wind.x * Slant * power);
                farVel.z = new ParticleSystem.MinMaxCurve(wind.z * Slant * power);
                SowFar(where, wind, power);
            }
        }

        private void BuildFar() {
            var go = new GameObject("Far");
            go.transform.SetParent(transform, false);
            _far = go.AddComponent<ParticleSystem>();
            var rend = go.GetComponent<ParticleSystemRenderer>();
            _far.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = _far.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(FarLife);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.24f);
            main.startColor = new Color(0.8f, 0.88f, 0.98f, 0.45f);
            main.gravityModifier = 0f;
            main.maxParticles = 5000;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.playOnAwake = false;

            var sh = _far.shape;
            sh.enabled = false;
            var em = _far.emission;
            em.enabled = true;
            em.rateOverTime = 0f;
            var vel = _far.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.y = new ParticleSystem.MinMaxCurve(-FallSpeed);

            // The same streak rig as the near band, taken off it rather than borrowed again.
            rend.renderMode = ParticleSystemRenderMode.Stretch;
            rend.velocityScale = _rend.velocityScale;
            rend.lengthScale = _rend.lengthScale;
            rend.alignment = ParticleSystemRenderSpace.View;
            rend.sharedMaterial = _rend.sharedMaterial;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;

            _far.Play();
        }

        private void SowFar(Vector3 where, Vector3 wind, float power) {
            // With no rain, or with the far band not wanted, the debt is cleared, so rain starting
            // again does not burst out everything owed.
            if (power <= 0f) { _farOwed = 0f; return; }
            var share = FarWanted(_nearShare);
            if (share <= 0f) { _farOwed = 0f; return; }
            // Fractional drops are carried over, so low rates still come out right over time. At
            // 3000 a second, full power and full share, a 60 fps frame owes 50 drops.
            _farOwed += FarRate * Density * power * share * Time.deltaTime;
            var due = Mathf.FloorToInt(_farOwed);
            _farOwed -= due;
            // The remainder is dropped before the cap, so a long frame loses its excess drops
            // instead of owing them to later frames.
            due = Mathf.Min(due, FarMostPerFrame);
            if (due <= 0) return;

            var velocity = wind * (Slant * power) + Vector3.down * FallSpeed;
            var magnitude = velocity.magnitude;
            // The velocity always has a downward part of FallSpeed, so the magnitude is never zero
            // and this division is safe from zero.
            var path = velocity / magnitude;
            const float inner = FarSpread * 0.5f;
            const float hole = 17f;
            var p = new ParticleSystem.EmitParams();
            p.applyShapeToPosition = false;
            for (var i = 0; i < due; i++) {
                var ox = UnityEngine.Random.Range(-inner, inner);
                var oz = UnityEngine.Random.Range(-inner, inner);
                // Drops inside a square of 17 on each side of the player are skipped, so the far
                // band leaves the near field to the near drops and only fills the ring around it.
                if (Mathf.Abs(ox) < hole && Mathf.Abs(oz) < hole) continue;
                var point = where + new Vector3(ox, FarCeiling + UnityEngine.Random.Range(-2f, 2f), oz);
                // The open-sky test runs back along the fall path, against the wind slant, so a
                // drop that would have come under a roof on its way in is never emitted.
                if (Physics.Linecast(point - path * OpenSky, point, Solid)) continue;
                if (Buried(point, path, 28f)) continue;
                float life;
                // A drop that would hit ground before its full life gets exactly the time to reach
                // it. Hitting at 13 along a path at 26 per second gives a life of 0.5 seconds.
                if (Physics.Raycast(point, path, out var hit, magnitude * FarLife, Solid)) {
                    life = hit.distance / magnitude;
                    // A drop that would land within 0.05 seconds would flash for a frame or two,
                    // so it is not emitted at all.
                    if (life <= 0.05f) continue;
                } else {
                    life = FarLife;
                }
                p.position = point;
                p.startLifetime = life;
                _far.Emit(p, 1);
            }
        }

        /// <summary>
        /// True when the point is inside something solid: it touches a collider, or the first
        /// surface along the path within reach is a back face.
        /// </summary>
        private static bool Buried(Vector3 point, Vector3 path, float reach) {
            // A point touching a collider counts as buried before any ray is cast.
            if (Physics.CheckSphere(point, 0.1f, Solid, QueryTriggerInteraction.Ignore)) return true;
            var was = Physics.queriesHitBackfaces;
            try {
                Physics.queriesHitBackfaces = true;
                // With back faces on, the first surface along the path is found whether it faces
                // toward the point or away from it.
                if (!Physics.Raycast(point, path, out var back, reach, Solid, QueryTriggerInteraction.Ignore)) return false;
                Physics.queriesHitBackfaces = false;
                // The point is buried when that same surface is not hit again with back faces off,
                // meaning it was a back face seen from inside a solid.
                return !Physics.Raycast(point, path, back.distance + 0.01f, Solid, QueryTriggerInteraction.Ignore);
            } finally {
                // queriesHitBackfaces is a global physics setting, so it is always put back, even
                // if a raycast throws.
                Physics.queriesHitBackfaces = was;
            }
        }

        private void Sow(Vector3 where, Vector3 wind, float power) {
            if (power <= 0f) { _owed = 0f; return; }
            _owed += FullRate * Density * power * Time.deltaTime;
            var due = Mathf.FloorToInt(_owed);
            _owed -= due;
            // This cap is applied after the debt is reduced, so drops past 60 in one frame are
            // dropped for good.
            due = Mathf.Min(due, MostPerFrame);
            if (due <= 0) return;

            var velocity = wind * (Slant * power) + Vector3.down * FallSpeed;
            // path points up and against the wind, from the start point back toward the sky the
            // drop came from.
            var path = -(velocity.normalized);
            var p = new ParticleSystem.EmitParams();
            p.applyShapeToPosition = false;
            const float inner = Spread * 0.5f;
            var hits = 0;
            for (var i = 0; i < due; i++) {
                var point = where + new Vector3(UnityEngine.Random.Range(-inner, inner),
                        Ceiling + UnityEngine.Random.Range(-0.25f, 0.25f), UnityEngine.Random.Range(-inner, inner));
                // Outside, and with open sky on the path back up: a drop that would start
                // under a roof is never emitted, so rain only falls where it is open.
                if (Physics.Linecast(point + path * OpenSky, point, Solid)) continue;
                // Buried is given the fall direction, the opposite of path, because it looks
                // forward along where the drop will go.
                if (Buried(point, -path, 20f)) continue;
                hits++;
                p.position = point;
                _drops.Emit(p, 1);
            }
            // The share of successful drops is smoothed over about half a second, so one unlucky
            // frame does not switch the far band on or off.
            _nearShare = Mathf.Lerp(_nearShare, hits / (float)due, Time.deltaTime * 2f);
        }
    }
}
