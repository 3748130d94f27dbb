/*
 * Draws rain as particles around a point that moves each frame, and changes the sky and the
 * player's heat while it rains. FinalAscentRainVisual.Make builds a persistent rig, and Show is
 * then called with a position, wind and strength. Show applies the downpour's heaviness, hides and
 * culls drops below the flood, rewrites the wind curves, and hand-emits near and far drops. Sow
 * measures how many near drops survive the cover tests and stores it in _nearShare, which SowFar
 * reads to decide how thick the far field is. Two Harmony patches grey the sky and lights after
 * each day-night cycle update and halve heat gained in rain.
 */
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Rain drawn around a point: a near column of streaks that splash where
    /// they hit the terrain, and a sparser far field that fills in as more of
    /// the near column is blocked by cover. Drops are only sown under open sky,
    /// and drops below the flood level are culled.
    /// </summary>
    internal sealed class FinalAscentRainVisual : MonoBehaviour
    {
        /// <summary>
        /// Multiplies both sow rates on every rig; at zero nothing more is owed, so no new drops
        /// appear.
        /// </summary>
        internal static float Density = 1f;

        /// <summary>
        /// Cover mask for the open-sky linecasts, the lifetime raycasts and Buried; the drops' own
        /// terrain collision uses a separate mask set in BuildSplash.
        /// </summary>
        private static readonly int Solid = LayerMask.GetMask(new string[] { "Terrain", "Map" });

        private const float Ceiling = 16f;
        private const float Spread = 34f;
        /// <summary>
        /// Drops per second at strength 1 and Density 1. At 60 fps that is about 11.67 per frame:
        /// 11 are emitted and 0.67 carries over in _owed.
        /// </summary>
        private const float FullRate = 700f;
        private const float FallSpeed = 26f;
        private const float Slant = 5f;
        private const float SplashLife = 0.28f;
        /// <summary>
        /// How far back up the slanted fall path the sow tests look for cover.
        /// </summary>
        private const float OpenSky = 60f;
        internal const float Reach = 76f;
        /// <summary>
        /// Per-frame caps on near emission. Anything owed beyond the cap is dropped rather than
        /// carried, so at low frame rates the rain thins.
        /// </summary>
        private const int MostPerFrame = 60;
        private const int MostPerFrameHeavy = 90;
        private const float DropSize = 0.1f;
        private const float DropSizeHeavy = 0.15f;
        private const float DropAlpha = 0.36f;
        private const float DropAlphaHeavy = 0.52f;
        private const float StreakLength = 2f;
        private const float StreakLengthHeavy = 2.6f;

        /// <summary>
        /// Fractional near drops carried between frames.
        /// </summary>
        private float _owed;
        /// <summary>
        /// The last heaviness Thicken applied. Starting at -1 puts it at least 1 away from any
        /// heaviness in 0..1, so the first call always applies.
        /// </summary>
        private float _lookFor = -1f;

        private const float FarSize = 0.24f;
        private const float FarSizeHeavy = 0.30f;
        private const float FarSpread = 110f;
        private const float FarCeiling = 24f;
        private const float FarRate = 3000f;
        private const float FarLife = 2.5f;
        private const int FarMostPerFrame = 60;

        private ParticleSystem _far;
        private ParticleSystemRenderer _farRend;
        private float _farOwed;
        /// <summary>
        /// Smoothed fraction of near drops that passed the cover tests. Starting at 1 keeps the far
        /// field off until Sow has measured some blockage.
        /// </summary>
        private float _nearShare = 1f;
        /// <summary>
        /// Where the next Cull window starts in each system, so culling sweeps the particles over
        /// several frames.
        /// </summary>
        private int _nearCursor;
        private int _farCursor;
        /// <summary>
        /// The renderers' current hidden state, so they are toggled only when it changes.
        /// </summary>
        private bool _hidden;

        private ParticleSystem _drops;
        private ParticleSystemRenderer _rend;
        private ParticleSystem _splash;

        private const int NormalDrops = 3000;
        /// <summary>
        /// Capacity while any heaviness is applied; it also sizes the Scratch buffer.
        /// </summary>
        private const int MostDrops = 4000;
        private const float RingShare = 0.35f;
        /// <summary>
        /// Maps the near share to a far-field share. For example 1 gives (0.85-1)/0.5 = -0.3,
        /// clamped to 0, so there is no far rain. 0.6 gives 0.5, and 0.35 or less gives the full 1.
        /// </summary>
        internal static float FarWanted(float nearShare)
        {
            return Mathf.Clamp01((0.85f - nearShare) / 0.5f);
        }

        /// <summary>
        /// Creates the rig on an object that survives scene loads. If Build throws, the object is
        /// destroyed and the exception passes on to the caller.
        /// </summary>
        internal static FinalAscentRainVisual Make()
        {
            GameObject go = new GameObject("FA_RainVisual");
            Object.DontDestroyOnLoad(go);
            FinalAscentRainVisual v = go.AddComponent<FinalAscentRainVisual>();
            // A rig that fails to build is not kept, or a new one would be left behind every frame.
            try { v.Build(); }
            catch { Object.Destroy(go); throw; }
            return v;
        }

        /// <summary>
        /// Builds the near system on the root, then the splash and far children. The order matters:
        /// BuildSplash copies the near material, BuildFar copies the near renderer's material and
        /// scales, and the OverWater calls need _splash and _farRend to exist.
        /// </summary>
        private void Build()
        {
            _drops = gameObject.AddComponent<ParticleSystem>();
            _rend = GetComponent<ParticleSystemRenderer>();
            // The new system is stopped and cleared while its modules are configured; Play comes
            // last.
            _drops.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = _drops.main;
            main.startLifetime = 1.4f;
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(DropSize);
            main.startColor = new Color(0.78f, 0.86f, 0.96f, DropAlpha);
            main.gravityModifier = 0f;            // the velocity curve is what makes it fall
            // Thicken raises this to MostDrops once any heaviness applies.
            main.maxParticles = NormalDrops;
            // World space keeps emitted drops where they were sown while the rig follows the
            // point.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.playOnAwake = false;

            ParticleSystem.ShapeModule shape = _drops.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            // Sow emits with applyShapeToPosition off and sets each position itself, so this box
            // only mirrors the Spread by Ceiling area it fills.
            shape.scale = new Vector3(Spread, 0.5f, Spread);
            shape.position = new Vector3(0f, Ceiling, 0f);

            ParticleSystem.EmissionModule emission = _drops.emission;
            emission.enabled = true;
            emission.rateOverTime = 0f;           // drops are emitted by hand in Sow

            // Wind and the fall share one direction, so a stretched drop lies
            // along its own path. The curves are rewritten each frame.
            ParticleSystem.VelocityOverLifetimeModule vel = _drops.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            // A constant fall speed. Show rewrites x and z from the wind each frame.
            vel.y = new ParticleSystem.MinMaxCurve(-FallSpeed);

            _rend.renderMode = ParticleSystemRenderMode.Stretch;
            // Streak length grows with particle speed through velocityScale and with lengthScale,
            // which Thicken moves toward StreakLengthHeavy.
            _rend.velocityScale = 0.14f;
            _rend.lengthScale = StreakLength;
            _rend.alignment = ParticleSystemRenderSpace.View;
            // The first wish is tried, then the scene search; from names the source for the log.
            // The material can be null when nothing is found.
            _rend.sharedMaterial = Borrow(out string from, new[] { "DropletParticle" });
            _rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _rend.receiveShadows = false;
            BuildSplash();
            BuildFar();

            // Each of the three renderers goes to FinalAscentFlood.OverWater, so this must come
            // after BuildSplash and BuildFar.
            FinalAscentFlood.OverWater(_rend, false);
            FinalAscentFlood.OverWater(_splash.GetComponent<ParticleSystemRenderer>(), false);
            FinalAscentFlood.OverWater(_farRend, false);

            _drops.Play();
            Plugin.Log.LogInfo("[FinalAscent] Rain rig built: material from " + from + (_rend.sharedMaterial != null ? " ('" + _rend.sharedMaterial.name + "')" : "")
                               + ", " + $"Drops {main.startSize.constant:0.###} wide, fall speed "
                               + $"{FallSpeed:0.#}, up to {FullRate:0} per second.");
        }

        // A short burst of spray where a drop hits the terrain.
        private void BuildSplash()
        {
            GameObject g = new GameObject("Splash");
            // Passing false keeps the child at the rig's origin.
            g.transform.SetParent(transform, false);
            _splash = g.AddComponent<ParticleSystem>();
            ParticleSystemRenderer rend = g.GetComponent<ParticleSystemRenderer>();
            _splash.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = _splash.main;
            main.startLifetime = SplashLife;
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.7f, 2.2f);
            // Splash bits range from 0.07 up to the heavy drop size.
            main.startSize = new ParticleSystem.MinMaxCurve(0.07f, DropSizeHeavy);
            main.startColor = new Color(0.88f, 0.94f, 1f, 0.9f);
            main.gravityModifier = 1.4f;          // spray falls back
            main.maxParticles = 600;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.playOnAwake = false;

            ParticleSystem.ShapeModule shape = _splash.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 42f;
            shape.radius = 0.02f;

            ParticleSystem.EmissionModule emission = _splash.emission;
            emission.enabled = true;
            emission.rateOverTime = 0f;
            // Every time a sub-emitter fires, this gives a single burst of 2 to 3 bits at its
            // start.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 2, 3) });

            ParticleSystem.SizeOverLifetimeModule grow = _splash.sizeOverLifetime;
            grow.enabled = true;
            // Each bit eases from full size down to zero over its short life.
            grow.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0f));
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            // The near material is reused, so this must run after Build has assigned it.
            rend.sharedMaterial = _rend.sharedMaterial;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;

            // Collision is set on the near drops, not on the splash. The drops hit the terrain-map
            // layers, and that hit triggers the splash.
            ParticleSystem.CollisionModule col = _drops.collision;
            col.enabled = true;
            col.type = ParticleSystemCollisionType.World;
            col.mode = ParticleSystemCollisionMode.Collision3D;
            col.quality = ParticleSystemCollisionQuality.High;
            col.collidesWith = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
            col.lifetimeLoss = new ParticleSystem.MinMaxCurve(1f);   // dies on impact, so one drop is one splash
            col.bounce = new ParticleSystem.MinMaxCurve(0f);
            col.dampen = new ParticleSystem.MinMaxCurve(1f);
            col.sendCollisionMessages = false;

            ParticleSystem.SubEmittersModule subs = _drops.subEmitters;
            subs.enabled = true;
            // Fires the splash system at each drop collision. InheritNothing keeps the spray's own
            // size, colour and speed.
            subs.AddSubEmitter(_splash, ParticleSystemSubEmitterType.Collision, ParticleSystemSubEmitterProperties.InheritNothing);
        }

        /// <summary>
        /// The material for the rain: the first wished-for stock material that
        /// can be found, else one borrowed from the scene, else a new one on a
        /// known shader.
        /// </summary>
        internal static Material Borrow(out string from, params string[] wishes)
        {
            if (wishes != null)
            {
                foreach (string w in wishes)
                {
                    // Looked up through FinalAscentLarder.ByName; the first non-null result wins.
                    Material bundled = Named(w);
                    if (bundled != null)
                    {
                        from = "stock '" + w + "'";
                        return bundled;
                    }
                }
            }

            return BorrowMaterial(out from);
        }

        private static Material Named(string wish)
        {
            return FinalAscentLarder.ByName(wish);
        }

        /// <summary>
        /// Falls back in three stages: storm particle materials, then any particle material in a
        /// loaded scene, then a new material on the first built-in shader that is found.
        /// </summary>
        private static Material BorrowMaterial(out string from)
        {
            // Prefer a material from the scene's own storm particles, ranked by name.
            Material bestMat = null;
            string bestFrom = "";
            int bestRank = -1;
            // FindObjectsOfTypeAll also returns assets that are not placed in any scene; the
            // scene.IsValid test skips those.
            foreach (StormVisual v in Resources.FindObjectsOfTypeAll<StormVisual>())
            {
                if (v == null || !v.gameObject.scene.IsValid() || v.part == null)
                {
                    continue;
                }

                foreach (ParticleSystem part in v.part)
                {
                    Material m = MaterialOf(part);
                    if (m == null)
                    {
                        continue;
                    }

                    string n = m.name.ToLowerInvariant();
                    // A name containing "wind" ranks 3, "rain" 2, "snow" 0, and anything else 1.
                    // The test runs in that order, so "RainWind" ranks 3. Because the comparison
                    // is strict, the first material seen at a rank keeps it, yet a snow material
                    // still beats having none.
                    int rank = n.Contains("wind") ? 3 : n.Contains("rain") ? 2 : n.Contains("snow") ? 0 : 1;
                    if (rank > bestRank)
                    {
                        bestRank = rank;
                        bestMat = m;
                        bestFrom = "storm '" + v.name + "'";
                    }
                }
            }

            if (bestMat != null)
            {
                from = bestFrom;
                return bestMat;
            }

            // With no storm material available, the first scene particle renderer that has a
            // shader lends its material.
            foreach (ParticleSystemRenderer rend in Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>())
            {
                if (rend == null || !rend.gameObject.scene.IsValid())
                {
                    continue;
                }

                if (rend.sharedMaterial == null || rend.sharedMaterial.shader == null)
                {
                    continue;
                }

                from = "particle '" + rend.name + "'";
                return rend.sharedMaterial;
            }

            // A new material is made only when nothing in the scene can be borrowed.
            string[] wanted = { "Sprites/Default", "Particles/Standard Unlit",
                                "Legacy Shaders/Particles/Alpha Blended", "Unlit/Transparent" };
            foreach (string shader in wanted)
            {
                Shader found = Shader.Find(shader);
                if (found != null)
                {
                    from = "own material (" + shader + ")";
                    return new Material(found);
                }
            }

            // The renderers then get a null material, and the log reports "none".
            from = "none";
            return null;
        }

        /// <summary>
        /// Returns null when the system or its renderer is missing.
        /// </summary>
        private static Material MaterialOf(ParticleSystem part)
        {
            if (part == null)
            {
                return null;
            }

            ParticleSystemRenderer r = part.GetComponent<ParticleSystemRenderer>();
            return r != null ? r.sharedMaterial : null;
        }

        /// <summary>
        /// Meant to be called every frame. It does nothing until Build has created the near system.
        /// While FloodGate hides the rain it returns before any sowing, but culling still happens
        /// inside FloodGate.
        /// </summary>
        internal void Show(Vector3 where, Vector3 wind, float strength)
        {
            if (_drops == null)
            {
                return;
            }

            transform.position = where;
            // Strength is clamped to 0..1, so values above 1 do not speed up the rain.
            float power = Mathf.Clamp01(strength);
            FinalAscentDownpour.Ensure();
            Thicken(FinalAscentDownpour.Heavy);
            if (FloodGate(where))
            {
                return;
            }

            ParticleSystem.EmissionModule emission = _drops.emission;
            // Kept at zero every frame so the only drops are those emitted in Sow.
            emission.rateOverTime = 0f;

            ParticleSystem.VelocityOverLifetimeModule vel = _drops.velocityOverLifetime;
            // Sideways speed is wind times 5 times power. A unit x wind at power 1 gives 5 units
            // sideways against 26 down. The far system gets the same curves so both fields slant
            // alike.
            vel.x = new ParticleSystem.MinMaxCurve(wind.x * Slant * power);
            vel.z = new ParticleSystem.MinMaxCurve(wind.z * Slant * power);
            Sow(where, wind, power);

            if (_far != null)
            {
                ParticleSystem.VelocityOverLifetimeModule fvel = _far.velocityOverLifetime;
                fvel.x = new ParticleSystem.MinMaxCurve(wind.x * Slant * power);
                fvel.z = new ParticleSystem.MinMaxCurve(wind.z * Slant * power);
                SowFar(where, wind, power);
            }
        }

        // Applies the downpour's heaviness to drop size, colour, capacity and
        // streak length, only when it has changed.
        private void Thicken(float heavy)
        {
            // Skips changes under 0.02, except that a drop to exactly 0 always applies. For
            // example, from 0.01 to 0 the second test fails, so size, alpha and capacity snap back
            // to their normal values.
            if (Mathf.Abs(heavy - _lookFor) < 0.02f && (heavy > 0f || _lookFor <= 0f))
            {
                return;
            }
            _lookFor = heavy;

            ParticleSystem.MainModule main = _drops.main;
            main.startSize = new ParticleSystem.MinMaxCurve(Mathf.Lerp(DropSize, DropSizeHeavy, heavy));
            main.startColor = new Color(0.78f, 0.86f, 0.96f, Mathf.Lerp(DropAlpha, DropAlphaHeavy, heavy));
            // Any heaviness above zero switches straight to the larger capacity.
            main.maxParticles = heavy > 0f ? MostDrops : NormalDrops;
            _rend.lengthScale = Mathf.Lerp(StreakLength, StreakLengthHeavy, heavy);
            if (_far != null)
            {
                ParticleSystem.MainModule fmain = _far.main;
                fmain.startSize = new ParticleSystem.MinMaxCurve(Mathf.Lerp(FarSize, FarSizeHeavy, heavy));
                // Keeps the far streaks the same length as the near ones.
                _farRend.lengthScale = _rend.lengthScale;
            }
        }

        // Hides the rain while mostly under the flood, and culls drops that
        // have fallen below its level, near and far on alternate frames.
        private bool FloodGate(Vector3 where)
        {
            // Hiding needs the flood active and more than half under; culling only needs it
            // active.
            bool under = FinalAscentFlood.Active;
            bool hide = under && FinalAscentFlood.Under > 0.5f;
            if (hide != _hidden)
            {
                _hidden = hide;
                _rend.enabled = !hide;
                if (_farRend != null)
                {
                    _farRend.enabled = !hide;
                }
            }

            if (!under)
            {
                return false;
            }

            float level = FinalAscentFlood.LevelAt(where);
            // A NaN level skips culling for this frame.
            if (!float.IsNaN(level))
            {
                // Even frames cull the near drops and odd frames the far ones, so each system is
                // swept every other frame.
                if ((Time.frameCount & 1) == 0)
                {
                    Cull(_drops, ref _nearCursor, level, rings: true);
                }
                else if (_far != null)
                {
                    Cull(_far, ref _farCursor, level, rings: false);
                }
            }

            return hide;
        }

        /// <summary>
        /// One buffer shared by all Cull calls. A near system of at most 4000 fits in one window. A
        /// far system of 5000 takes two: 4000 from cursor 0, then 1000 from cursor 4000, after
        /// which the cursor wraps to 0.
        /// </summary>
        private static readonly ParticleSystem.Particle[] Scratch = new ParticleSystem.Particle[MostDrops];

        /// <summary>
        /// Reads a window of particles starting at cursor and kills those below level by zeroing
        /// their remaining lifetime. The window is written back only if something changed, and the
        /// cursor then moves on and wraps.
        /// </summary>
        internal static void Cull(ParticleSystem ps, ref int cursor, float level, bool rings)
        {
            int total = ps.particleCount;
            if (total <= 0)
            {
                cursor = 0;
                return;
            }

            // The particle count can shrink between calls, so a stale cursor restarts at 0.
            if (cursor >= total)
            {
                cursor = 0;
            }

            int n = ps.GetParticles(Scratch, Mathf.Min(Scratch.Length, total - cursor), cursor);
            bool changed = false;
            for (int i = 0; i < n; i++)
            {
                Vector3 p = Scratch[i].position;
                if (p.y < level)
                {
                    // Only drops within 2.5 units (FarLife) below the surface can ripple, and each
                    // does so with a 35% chance.
                    if (rings && p.y > level - FarLife && Random.value < RingShare)
                    {
                        // A ripple where the drop met the water.
                        FinalAscentFlood.Ring(new Vector3(p.x, level, p.z),
                                              Random.Range(0.25f, 0.5f), Random.Range(RingShare, 0.5f), Random.Range(0.45f, 0.7f));
                    }

                    Scratch[i].remainingLifetime = 0f;
                    changed = true;
                }
            }

            if (changed)
            {
                // Writes back the same window at the same offset that was read.
                ps.SetParticles(Scratch, n, cursor);
            }

            cursor += n;
            if (cursor >= total)
            {
                cursor = 0;
            }
        }

        /// <summary>
        /// Far drops get no collision and no splash. SowFar gives each one a lifetime that ends at
        /// its raycast hit instead.
        /// </summary>
        private void BuildFar()
        {
            GameObject g = new GameObject("Far");
            g.transform.SetParent(transform, false);
            _far = g.AddComponent<ParticleSystem>();
            ParticleSystemRenderer rend = g.GetComponent<ParticleSystemRenderer>();
            _farRend = rend;
            _far.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = _far.main;
            main.startLifetime = FarLife;
            main.startSpeed = 0f;
            main.startSize = FarSize;
            main.startColor = new Color(0.8f, 0.88f, 0.98f, 0.45f);
            main.gravityModifier = 0f;
            main.maxParticles = 5000;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.playOnAwake = false;

            // Positions are set per drop in SowFar.
            ParticleSystem.ShapeModule shape = _far.shape;
            shape.enabled = false;

            ParticleSystem.EmissionModule emission = _far.emission;
            emission.enabled = true;
            emission.rateOverTime = 0f;

            ParticleSystem.VelocityOverLifetimeModule vel = _far.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.y = new ParticleSystem.MinMaxCurve(-FallSpeed);

            rend.renderMode = ParticleSystemRenderMode.Stretch;
            // Copied from the near renderer, so BuildFar must follow the near renderer's setup.
            // Thicken keeps lengthScale in step afterwards.
            rend.velocityScale = _rend.velocityScale;
            rend.lengthScale = _rend.lengthScale;
            rend.alignment = ParticleSystemRenderSpace.View;
            rend.sharedMaterial = _rend.sharedMaterial;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;

            _far.Play();
        }

        // Sows the far field outside the near column, only under open sky along
        // the drop's slanted path, with a lifetime that ends where it would hit.
        private void SowFar(Vector3 where, Vector3 wind, float power)
        {
            // Clearing the carry stops a backlog from bursting out when the rain resumes.
            if (power <= 0f)
            {
                _farOwed = 0f;
                return;
            }

            // The more of the near column is blocked, the more the far field fills in.
            float share = FarWanted(_nearShare);
            if (share <= 0f)
            {
                _farOwed = 0f;
                return;
            }

            // At share 1, power 1, Density 1 and 1/60 s this owes 50 drops, under the cap of 60.
            _farOwed += FarRate * Density * power * share * Time.deltaTime;
            int n = Mathf.FloorToInt(_farOwed);
            _farOwed -= n;
            n = Mathf.Min(n, FarMostPerFrame);
            if (n <= 0)
            {
                return;
            }

            // The path's vertical part is always -26, so speed is at least 26 and the division is
            // safe.
            Vector3 path = wind * Slant * power + Vector3.down * FallSpeed;
            float speed = path.magnitude;
            Vector3 dir = path / speed;
            float half = FarSpread * 0.5f;
            // Half of Spread (34), so the near square is left to Sow. About (34/110)², roughly
            // 9.5% of tries, land there and are skipped without being replaced.
            float keepOut = 17f;   // the near column already covers this square
            ParticleSystem.EmitParams p;
            p = default;
            p.applyShapeToPosition = false;   // shape is disabled; position is set per drop
            for (int i = 0; i < n; i++)
            {
                float x = Random.Range(-half, half);
                float z = Random.Range(-half, half);
                if (Mathf.Abs(x) < keepOut && Mathf.Abs(z) < keepOut)
                {
                    continue;
                }

                Vector3 origin = where + new Vector3(x, FarCeiling + Random.Range(-2f, 2f), z);
                // Any solid between a point 60 units back up the path and the origin means the
                // drop is under cover.
                if (Physics.Linecast(origin - dir * OpenSky, origin, Solid))
                {
                    continue;
                }

                if (Buried(origin, dir, 28f))
                {
                    continue;
                }

                RaycastHit hit;
                // The lifetime is the time to the first hit. A hit at 13 units with speed 26 gives
                // 0.5 s; with no hit within speed × 2.5, the full 2.5 s applies.
                float life = Physics.Raycast(origin, dir, out hit, speed * FarLife, Solid)
                    ? hit.distance / speed : FarLife;
                // Drops that would die within 0.05 s, about 1.3 units at 26, are not worth
                // emitting.
                if (life <= 0.05f)
                {
                    continue;
                }

                p.position = origin;
                p.startLifetime = life;
                _far.Emit(p, 1);
            }
        }

        // Whether a point lies inside solid geometry: either overlapping it, or
        // with the first hit along the path being a backface.
        private static bool Buried(Vector3 point, Vector3 path, float reach)
        {
            if (Physics.CheckSphere(point, DropSize, Solid, QueryTriggerInteraction.Ignore))
            {
                return true;
            }

            // queriesHitBackfaces is a global physics setting, so it is saved here and restored in
            // finally for every other query.
            bool back = Physics.queriesHitBackfaces;
            try
            {
                Physics.queriesHitBackfaces = true;
                RaycastHit hit;
                if (!Physics.Raycast(point, path, out hit, reach, Solid, QueryTriggerInteraction.Ignore))
                {
                    return false;
                }

                Physics.queriesHitBackfaces = false;
                return !Physics.Raycast(point, path, hit.distance + 0.01f, Solid, QueryTriggerInteraction.Ignore);
            }
            finally
            {
                Physics.queriesHitBackfaces = back;
            }
        }

        private void Sow(Vector3 where, Vector3 wind, float power)
        {
            if (power <= 0f)
            {
                _owed = 0f;
                return;
            }

            // Heaviness raises the rate up to 2.2 times. At heavy 1 that is 1540 per second, about
            // 25.7 per frame at 60 fps.
            _owed += FullRate * Density * Mathf.Lerp(1f, 2.2f, FinalAscentDownpour.Heavy) * power * Time.deltaTime;
            int n = Mathf.FloorToInt(_owed);
            _owed -= n;
            // The cap applies after the owed count is reduced, so drops beyond it are lost.
            n = Mathf.Min(n, FinalAscentDownpour.Heavy > 0f ? MostPerFrameHeavy : MostPerFrame);
            if (n <= 0)
            {
                return;
            }

            // A unit vector pointing back up the slanted fall path.
            Vector3 fromBefore = -(wind * Slant * power + Vector3.down * FallSpeed).normalized;
            ParticleSystem.EmitParams p;
            p = default;
            p.applyShapeToPosition = false;
            float half = Spread * 0.5f;
            int kept = 0;
            for (int i = 0; i < n; i++)
            {
                Vector3 origin = where + new Vector3(Random.Range(-half, half), Ceiling + Random.Range(-0.25f, 0.25f),
                                                     Random.Range(-half, half));
                Vector3 from = origin + fromBefore * OpenSky;
                if (Physics.Linecast(from, origin, Solid))
                {
                    continue;
                }

                // The test looks 20 units down the fall path.
                if (Buried(origin, -fromBefore, 20f))
                {
                    continue;
                }

                kept++;
                p.position = origin;
                _drops.Emit(p, 1);
            }

            // n is positive here, so the division is safe. At 60 fps each frame moves the share
            // 1/30 of the way toward this frame's kept fraction. While power is zero the share
            // stays frozen.
            _nearShare = Mathf.Lerp(_nearShare, (float)kept / n, Time.deltaTime * 2f);
        }
    }

    /// <summary>
    /// Darkens and greys the sky colours and dims the sun and moon while it
    /// rains or storms, with lightning flashes brightening the sky.
    /// </summary>
    [HarmonyPatch(typeof(DayNightManager), "UpdateCycle")]
    internal static class FinalAscentRainMood
    {
        /// <summary>
        /// Global shader colour IDs that are read after the day-night update and then overwritten.
        /// </summary>
        private static readonly int SkyTop = Shader.PropertyToID("SkyTopColor");
        private static readonly int SkyMid = Shader.PropertyToID("SkyMidColor");
        private static readonly int SkyLow = Shader.PropertyToID("SkyBottomColor");

        // How much of the light's intensity is left under a full downpour.
        internal const float Rest = 0.45f;

        private const float Shade = 0.55f;
        private const float StormShade = 0.25f;
        private const float StormRest = 0.3f;
        private const float ColourTaken = 0.85f;   // blend toward luminance
        /// <summary>
        /// Otherwise it holds the bottom sky colour's brightness before this patch greys it.
        /// </summary>
        internal static float Horizon { get; private set; } = -1f;   // -1 while there is no rain or storm mood

        /// <summary>
        /// Runs after each UpdateCycle. It reads the sky colours the cycle set and blends them
        /// toward an overcast deck by the stronger of the storm and thunder moods. It then dims the
        /// lights, softens shadows and fades the sky bodies by the same mood.
        /// </summary>
        private static void Postfix(DayNightManager __instance)
        {
            float rain = FinalAscentThunder.Mood;
            float mood = Mathf.Max(FinalAscentWindStorm.MoodStrength, rain);
            if (mood <= 0f)
            {
                Horizon = -1f;
                FinalAscentSkyBodies.Fade(__instance, 0f);
                return;
            }

            Color top = Shader.GetGlobalColor(SkyTop);
            Color mid = Shader.GetGlobalColor(SkyMid);
            Color low = Shader.GetGlobalColor(SkyLow);
            // Luminance with the standard 0.299, 0.587 and 0.114 weights.
            Horizon = low.r * 0.299f + low.g * 0.587f + low.b * 0.114f;

            // A downpour alone counts for at most 0.75 of the heaviness.
            float heavy = Mathf.Max(rain, FinalAscentDownpour.Heavy * 0.75f);
            Color deck = Deck(top, mid, low, heavy);
            if (FinalAscentThunder.Flash > 0f)
            {
                // A flash pulls the deck up to 65% of the way toward the flash colour.
                deck = Color.Lerp(deck, FinalAscentThunder.FlashSky, FinalAscentThunder.Flash * 0.65f);
            }

            Shader.SetGlobalColor(SkyTop, Color.Lerp(top, deck, mood));
            Shader.SetGlobalColor(SkyMid, Color.Lerp(mid, deck, mood));
            Shader.SetGlobalColor(SkyLow, Color.Lerp(low, deck, mood));

            Dim(__instance.sun, mood, heavy);
            Dim(__instance.moon, mood, heavy);

            // Shadows soften as the rain gets heavier.
            if (heavy > 0f && __instance.sun != null)
            {
                // At heaviness 1 the sun casts no shadow.
                __instance.sun.shadowStrength *= 1f - heavy;
            }

            FinalAscentSkyBodies.Fade(__instance, mood);
        }

        /// <summary>
        /// The overcast sky colour: the darkest of the three sky colours,
        /// shaded further in a storm and tinted slightly blue.
        /// </summary>
        private static Color Deck(Color top, Color mid, Color low, float storm)
        {
            // Takes the darkest grayscale of the three colours. For example, greys of 0.6, 0.5 and
            // 0.4 with storm 0 give 0.4 × 0.55 = 0.22 and then a deck of about (0.207, 0.213,
            // 0.242). The blue factor above 1 gives the tint.
            float wet = Mathf.Min(top.grayscale, Mathf.Min(mid.grayscale, low.grayscale))
                        * Mathf.Lerp(Shade, StormShade, storm);
            return new Color(wet * Mathf.Lerp(0.94f, 0.88f, storm), wet * Mathf.Lerp(0.97f, 0.95f, storm),
                             wet * Mathf.Lerp(1.1f, 1.08f, storm), top.a);
        }

        /// <summary>
        /// The rain parameter receives the mood and the storm parameter the heaviness.
        /// </summary>
        private static void Dim(Light light, float rain, float storm)
        {
            if (light == null)
            {
                return;
            }

            // At full mood, intensity is multiplied by 0.45 with no heaviness and by 0.3 at full
            // heaviness.
            light.intensity *= Mathf.Lerp(1f, Mathf.Lerp(Rest, StormRest, storm), rain);

            // Colour toward its own luminance.
            Color grey = new Color(light.color.grayscale, light.color.grayscale, light.color.grayscale, light.color.a);
            // At full mood the colour moves 85% of the way to grey.
            light.color = Color.Lerp(light.color, grey, ColourTaken * rain);
        }
    }

    /// <summary>
    /// Rain cools: heat gained while standing in the rain is halved.
    /// </summary>
    [HarmonyPatch(typeof(CharacterAfflictions), "AddStatus")]
    internal static class FinalAscentRainCool
    {
        /// <summary>
        /// The factor applied to heat gains while in rain.
        /// </summary>
        private const float Damped = 0.5f;

        /// <summary>
        /// Changes amount through ref before AddStatus runs. A Hot gain of 0.1 in rain becomes
        /// 0.05.
        /// </summary>
        private static void Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType,
                                   ref float amount)
        {
            // Other statuses and non-positive amounts pass unchanged.
            if (statusType != CharacterAfflictions.STATUSTYPE.Hot || amount <= 0f)
            {
                return;
            }

            if (__instance == null || __instance.character == null)
            {
                return;
            }

            // The rain test is left to FinalAscentWindStorm.InRain.
            if (!FinalAscentWindStorm.InRain(__instance.character))
            {
                return;
            }

            amount *= Damped;
        }
    }
}
