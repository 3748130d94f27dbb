using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    // Ball lightning: the master alone decides and publishes the balls in a room
    // property, and every client reads them back and draws them.
    internal sealed partial class FinalAscentSupercell
    {
        /// <summary>
        /// Every client measures ball ages on this shared clock. A local timer would put the same
        /// ball in different places.
        /// </summary>
        private static double Clock => FinalAscentWeatherCycle.Raw();

        /// <summary>
        /// Ball lightning on or off the screen. On reads the room (a guest every frame,
        /// the master once on becoming master), lets balls expire, and lets the master
        /// roll new ones. Off drops every ball, forgets the pops and the next birth, and
        /// the master clears the room property it wrote.
        /// </summary>
        private void Balls(bool on)
        {
            if (!on)
            {
                // Only the drawings are destroyed; the list is then emptied.
                if (_balls.Count > 0)
                {
                    foreach (Ball ball in _balls) Drop(ball);
                    _balls.Clear();
                }
                _popped.Clear();
                _roomSeen = "";
                _nextBall = double.NaN;

                // Only the master that holds a record removes it. A guest never touches the
                // property.
                if (Master && _wroteAny)
                {
                    // This is cleared before Write, because Write(null) leaves it unchanged.
                    _wroteAny = false; // handed back: a later storm starts from nothing
                    Write(null);
                }
                return;
            }

            bool master = Master;
            if (!master || !_wasMaster)
            {
                Read(); // every frame for a guest, once on becoming master
                // An inherited non-empty record counts as this master's own, so it gets cleared
                // when the storm ends.
                _wroteAny |= master && _roomSeen.Length > 0;
            }
            _wasMaster = master;

            double now = Clock;

            // Every client lets a period elapse in its own way, so nothing waits on the
            // room to be told. A record that arrives later will name a ball it already
            // dropped, and a popped id is simply never drawn again.
            for (int i = _balls.Count - 1; i >= 0; i--)
            {
                Ball ball = _balls[i];
                // Expiry is decided locally from Start and Life, so guests drop a ball without
                // waiting for the master's next record.
                if (FinalAscentWeatherCycle.Gap(ball.Start, now) >= ball.Life)
                {
                    Drop(ball);
                    _balls.RemoveAt(i);
                    // The master republishes after each removal, so the room never lists an
                    // expired ball for long.
                    if (master) Write(Serial());
                }
            }

            // Births are rolled after expiry, so a slot freed this frame can be refilled at once.
            if (master) Roll(now);

            foreach (Ball ball in _balls) Move(ball, now); // runs on every client, its own clock
            // Touch runs after Move, so it tests the position drawn this frame.
            Touched();
        }

        /// <summary>
        /// MASTER ONLY. The cadence, then a new ball near a random living scout.
        /// </summary>
        private void Roll(double now)
        {
            if (double.IsNaN(_nextBall))
            {
                // The first is early, 4 to 8 s in.
                _nextBall = now + Random.Range(BallFirstLeast, BallFirstMost);
                return;
            }
            // During a calm the birth is held, not rescheduled. Once the calm ends, a ball can
            // form on the next frame.
            if (!FinalAscentWeatherCycle.Reached(now, _nextBall) || FinalAscentWeatherCalm.Now)
            {
                return;
            }
            if (_balls.Count >= BallCount) { _nextBall = now + 3.0; return; }

            List<Character> warm = new List<Character>();
            foreach (Character c in Character.AllCharacters)
            {
                // Only living players are picked as targets. NearScout still keeps spots clear of
                // bots and zombies too.
                if (c != null && c.data != null && !c.data.dead && !c.isBot && !c.isZombie) warm.Add(c);
            }
            Character aimed = warm.Count > 0
                ? warm[Random.Range(0, warm.Count)]
                : null;
            Vector3 hub;
            bool seen;
            // With no living player, or no spot found in 10 tries, the master tries again in 3 s.
            if (aimed == null || !Spot(aimed.Center, out hub, out seen))
            {
                _nextBall = now + 3.0;
                return;
            }

            _nextBall = now + Random.Range(BallLeast, BallMost);
            // This vector points from the ball toward the scout, so the ball drifts toward them
            // within ±0.5 rad, about ±29°.
            Vector3 away = aimed.Center - hub;
            float heading = Mathf.Atan2(away.z, away.x) + Random.Range(-HeadingJitter, HeadingJitter);
            // Int Random.Range excludes its maximum, so ids and seeds fall in 1 to int.MaxValue −
            // 1 and are never 0.
            Ball ball = Make(Random.Range(1, int.MaxValue), Random.Range(1, int.MaxValue),
                             hub, now, Random.Range(LifeLeast, LifeMost), heading);
            _balls.Add(ball);
            Write(Serial());
            Plugin.Log.LogInfo($"{Tag} Supercell: ball lightning {ball.Id} for {ball.Life:0} s, "
                + $"{Vector3.Distance(hub, aimed.Center) * CharacterStats.unitsToMeters:0} m from '{aimed.characterName}'"
                + $"{(seen ? "" : " (out of sight)")}, {_balls.Count} live.");
        }

        /// <summary>True if a living character is within SpawnNear of this spot.</summary>
        private static bool NearScout(Vector3 spot)
        {
            // The check is strict: a character exactly 25 m away does not block the spot.
            float near = Units(SpawnNear);
            foreach (Character c in Character.AllCharacters)
            {
                if (c != null && c.data != null && !c.data.dead
                    && Vector3.Distance(c.Center, spot) < near) return true;
            }
            return false;
        }

        /// <summary>
        /// Looks for a spot above the ground SpawnNear to SpawnFar out from hub and clear of
        /// everyone. Prefers one in line of sight from hub, which sets seen.
        /// </summary>
        private static bool Spot(Vector3 hub, out Vector3 where, out bool seen)
        {
            bool found = false;
            where = hub;
            seen = false;
            // A ground spot out of sight is kept as a fallback, but the search continues for one
            // the scout can see.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                Vector2 around = Random.insideUnitCircle.normalized
                    * Units(Random.Range(SpawnNear, SpawnFar));
                // Straight down from high over that spot, then the hover height above the ground.
                if (Physics.Raycast(hub + new Vector3(around.x, Units(40f), around.y), Vector3.down,
                        out RaycastHit hit, Units(120f), FinalAscentThunder.Solid, QueryTriggerInteraction.Ignore))
                {
                    Vector3 at = hit.point + Vector3.up * Units(Hover);
                    if (!NearScout(at))
                    {
                        found = true;
                        where = at;
                        // The line starts 0.5 m above the scout's centre, and any Solid hit in
                        // between means out of sight.
                        if (!Physics.Linecast(hub + Vector3.up * Units(0.5f), where,
                            FinalAscentThunder.Solid, QueryTriggerInteraction.Ignore))
                        {
                            seen = true;
                            return true;
                        }
                    }
                }
            }
            // This is true with seen false when only hidden spots turned up, and false when none
            // landed clear of everyone.
            return found;
        }

        /// <summary>
        /// Publishes the balls in the room property; null clears it.
        /// </summary>
        private void Write(string value)
        {
            // Outside a room nothing is published, and _roomSeen and _wroteAny are left as they
            // were.
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
            _wroteAny |= value != null;
            // This records our own write, so Read does not rebuild the balls from it on the next
            // frame.
            _roomSeen = value ?? "";
            // A null value removes the key from the room properties.
            PhotonNetwork.CurrentRoom.SetCustomProperties(
                new Hashtable { { BallKey, value } });
        }

        /// <summary>The live balls as one record, or null when there are none.</summary>
        private string Serial()
        {
            // Invariant culture keeps '.' as the decimal mark, so numbers never clash with the ':'
            // and ';' separators.
            CultureInfo inv = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder();
            foreach (Ball ball in _balls)
            {
                if (sb.Length > 0) sb.Append(';');
                // There are eight fields per ball, e.g. "17:42:1.5:2:3:100.25:45.5:0.7". The
                // round-trip "R" format lets every client parse bit-identical floats, so all
                // clients draw the same path.
                sb.Append(ball.Id.ToString(inv)).Append(':')
                  .Append(ball.Seed.ToString(inv)).Append(':')
                  .Append(ball.Origin.x.ToString("R", inv)).Append(':')
                  .Append(ball.Origin.y.ToString("R", inv)).Append(':')
                  .Append(ball.Origin.z.ToString("R", inv)).Append(':')
                  .Append(ball.Start.ToString("R", inv)).Append(':')
                  .Append(ball.Life.ToString("R", inv)).Append(':')
                  .Append(ball.Heading.ToString("R", inv));
            }
            // This returns null, not "", so Write removes the property when no ball is left.
            return sb.Length > 0 ? sb.ToString() : null;
        }

        // ============================================================== everyone else reads it

        /// <summary>Rebuilds the balls from the room property when it has changed.</summary>
        private void Read()
        {
            Hashtable props = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.CustomProperties : null;
            string value = props != null && props.TryGetValue(BallKey, out object raw)
                ? raw as string ?? "" : "";
            // The record is compared as a whole string, so any change rebuilds the list from
            // scratch.
            if (value == _roomSeen) return;
            _roomSeen = value;

            HashSet<int> kept = new HashSet<int>();
            CultureInfo inv = CultureInfo.InvariantCulture;
            NumberStyles num = NumberStyles.Float;
            // An empty value splits into one empty chunk, which fails the length check, so every
            // ball is dropped.
            foreach (string chunk in value.Split(';'))
            {
                string[] f = chunk.Split(':');
                // A malformed chunk is skipped alone; the rest of the record still counts.
                if (f.Length != 8
                    || !int.TryParse(f[0], NumberStyles.Integer, inv, out int id)
                    || !int.TryParse(f[1], NumberStyles.Integer, inv, out int seed)
                    || !float.TryParse(f[2], num, inv, out float ox)
                    || !float.TryParse(f[3], num, inv, out float oy)
                    || !float.TryParse(f[4], num, inv, out float oz)
                    || !double.TryParse(f[5], num, inv, out double start)
                    || !float.TryParse(f[6], num, inv, out float life)
                    || !float.TryParse(f[7], num, inv, out float heading)) continue;

                // A popped id still counts as kept, but is never drawn again.
                kept.Add(id);
                // A ball already present keeps its own Y and drawing, and is not recreated from
                // the record.
                if (!_popped.Contains(id)
                    && !_balls.Exists(one => one.Id == id))
                {
                    _balls.Add(Make(id, seed, new Vector3(ox, oy, oz), start, life, heading));
                }
            }

            // Anything the record no longer names goes, whether it expired, popped or was never
            // the master's.
            for (int i = _balls.Count - 1; i >= 0; i--)
            {
                if (!kept.Contains(_balls[i].Id))
                {
                    Drop(_balls[i]);
                    _balls.RemoveAt(i);
                }
            }
        }

        // ============================================================= the sphere itself

        /// <summary>A ball from its record; the wander comes out of the seed alike on every client.</summary>
        private static Ball Make(int id, int seed, Vector3 origin, double start, float life, float heading)
        {
            // Same seed, same sequence: the four draws below must stay in this order, or clients
            // disagree on the wander.
            System.Random rng = new System.Random(seed);
            return new Ball
            {
                Id = id,
                Seed = seed,
                Origin = origin,
                Start = start,
                Life = life,
                Heading = heading,
                W1 = Mathf.Lerp(SwayLeast, SwayMost, (float)rng.NextDouble()),
                W2 = Mathf.Lerp(SwayLeast, SwayMost, (float)rng.NextDouble()),
                P1 = (float)rng.NextDouble() * Mathf.PI * 2f,
                P2 = (float)rng.NextDouble() * Mathf.PI * 2f,
                Way = new Vector3(Mathf.Cos(heading), 0f, Mathf.Sin(heading)),
                At = origin
            };
        }

        /// <summary>Where the ball is now: sway plus glide, settling toward its hover height.</summary>
        private static void Move(Ball ball, double now)
        {
            // The age is clamped to 0, so a Start slightly ahead of this client's clock does not
            // run the sway backwards.
            float age = Mathf.Max(0f, (float)FinalAscentWeatherCycle.Gap(ball.Start, now));
            // Subtracting sin(P) makes the sway zero at age 0, so the ball appears exactly at
            // Origin. From there it strays at most 2 × 7 = 14 m on each axis.
            Vector3 flat = ball.Origin
                + new Vector3(
                    Units(Sway) * (Mathf.Sin(ball.W1 * age + ball.P1) - Mathf.Sin(ball.P1)),
                    0f,
                    Units(Sway) * (Mathf.Sin(ball.W2 * age + ball.P2) - Mathf.Sin(ball.P2)))
                + ball.Way * Units(Drift) * age;

            if (float.IsNaN(ball.Y)) ball.Y = ball.Origin.y;
            // The ray is cast from 20 m above the current height and reaches 60 m down. With no
            // hit, the ball keeps its height.
            if (Physics.Raycast(new Vector3(flat.x, ball.Y + Units(20f), flat.z), Vector3.down,
                    out RaycastHit hit, Units(60f), FinalAscentThunder.Solid, QueryTriggerInteraction.Ignore))
            {
                // The ball moves at most 6 m/s toward the hover height, so it follows slopes
                // smoothly instead of snapping.
                ball.Y = Mathf.MoveTowards(ball.Y, hit.point.y + Units(Hover), Units(Climb) * Time.deltaTime);
            }
            ball.At = new Vector3(flat.x, ball.Y, flat.z);

            float shown = Mathf.Clamp01(age / FadeIn) * Mathf.Clamp01((ball.Life - age) / FadeOut);
            Show(ball, shown);
        }

        /// <summary>The local character walking into a ball discharges it.</summary>
        private void Touched()
        {
            Character local = Character.localCharacter;
            // A dead character, a calm or an empty list pops nothing.
            if (local == null || local.data == null || local.data.dead
                || FinalAscentWeatherCalm.Now || _balls.Count == 0) return;

            float touch = Units(Touch);
            Vector3 low = local.Center - Vector3.up * Units(0.8f); // the lower body counts too
            for (int i = 0; i < _balls.Count; i++)
            {
                Ball ball = _balls[i];
                if (Vector3.Distance(ball.At, local.Center) <= touch
                    || Vector3.Distance(ball.At, low) <= touch)
                {
                    int id = ball.Id;
                    // The strike lands first, then the others hear of the pop, then it is removed
                    // here. Only one ball pops per frame.
                    if (FinalAscentThunder.Zap(BallShare, BallFreeze)) Conduct(id, false);
                    SendPop(id);
                    Popped(id, true);
                    return;
                }
            }
        }

        /// <summary>A ball discharged, here or on another client: a burst of arcs and a crack.</summary>
        private static void Popped(int id, bool own)
        {
            FinalAscentSupercell host = _instance;
            if (host == null) return;
            // The id is marked before the lookup, so a pop heard before the record arrives still
            // keeps that ball from ever being drawn.
            host._popped.Add(id);
            Ball ball = host._balls.Find(one => one.Id == id);
            if (ball == null) return;

            host._balls.Remove(ball);
            Vector3 at = ball.At;
            host.Drop(ball);
            for (int i = 0; i < 6; i++)
            {
                Arcs.Draw(at, at + Random.onUnitSphere * Units(2.5f), false);
            }
            FinalAscentThunderSound.Strike(at, false);
            // Only the master republishes. A guest's list is corrected by the master's next
            // record.
            if (Master) host.Write(host.Serial());
            Plugin.Detail($"{Tag} Supercell: ball lightning {id} discharged{(own ? " on the local character" : "")}.");
        }

        /// <summary>Draws the ball at its place and brightness, building it first if needed.</summary>
        private static void Show(Ball ball, float shown)
        {
            // Without a shader Build fails, the ball stays undrawn this frame, and the build is
            // tried again next frame.
            if (ball.Look == null && !Build(ball)) return;
            ball.Look.transform.position = ball.At;

            bool still = FinalAscentThunder.Photosensitive;
            // Flicker stays between 0.75 and 1. Photosensitive mode holds it at 1.
            float flicker = still ? 1f : 0.75f + 0.25f * Mathf.PerlinNoise(Time.time * 9f, ball.Id * 0.001f);
            float pulse = 1f + 0.08f * Mathf.Sin(Time.time * 7f + ball.Id);
            // Scale is floored at 5% so the sphere never collapses to zero while fading.
            ball.Core.localScale = Vector3.one * Units(CoreSize) * pulse * Mathf.Max(0.05f, shown);

            Color halo = HaloInk;
            halo.a *= shown * flicker;
            ball.Halo.color = halo;
            if (MainCamera.instance != null)
            {
                // The halo is a flat sprite, so it is turned to face the camera every frame.
                ball.Halo.transform.rotation = Quaternion.LookRotation(
                    ball.Halo.transform.position - MainCamera.instance.transform.position);
            }
            ball.Lamp.intensity = LampPower * shown * flicker;
            if (ball.Hum != null) ball.Hum.volume = 0.55f * shown * FinalAscentFlood.WeatherHeard;

            if (Time.time < ball.NextArc) return;
            // The small arcs are reshuffled every 0.07 s, or every 0.2 s in photosensitive mode.
            ball.NextArc = Time.time + (still ? 0.2f : 0.07f);
            foreach (LineRenderer arc in ball.Arcs)
            {
                Vector3 from = ball.At + Random.onUnitSphere * Units(0.2f);
                Vector3 to = ball.At + Random.onUnitSphere * Units(0.7f);
                for (int k = 0; k < arc.positionCount; k++)
                {
                    // Five positions give t = 0, 0.25, 0.5, 0.75 and 1.
                    float t = (float)k / (arc.positionCount - 1);
                    arc.SetPosition(k, Vector3.Lerp(from, to, t) + Random.insideUnitSphere * Units(0.06f));
                }
                Color ink = ArcInk;
                ink.a *= shown;
                arc.startColor = arc.endColor = ink;
                // Each small arc shows on about 60% of reshuffles, which makes them fizz.
                arc.enabled = Random.value < 0.6f;
            }
        }

        /// <summary>Builds the sphere, its glow, light, arcs and hum. False without a shader.</summary>
        private static bool Build(Ball ball)
        {
            Material glow = Arcs.Glow();
            if (glow == null) return false;
            if (_core == null)
            {
                // One tinted copy of the glow material is shared by every ball.
                _core = new Material(glow) { name = "FA_SupercellBall", color = CoreInk };
            }

            GameObject look = new GameObject("FA_SupercellBall");
            ball.Look = look;
            look.transform.position = ball.At;

            GameObject core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // Without a collider the sphere adds nothing for physics or raycasts to hit.
            Object.Destroy(core.GetComponent<Collider>());
            core.name = "Core";
            core.transform.SetParent(look.transform, false);
            MeshFilter filter = core.GetComponent<MeshFilter>();
            // Every ball shares one white-vertex copy of the sphere mesh.
            filter.sharedMesh = CoreMesh(filter.sharedMesh);
            MeshRenderer body = core.GetComponent<MeshRenderer>();
            body.sharedMaterial = _core;
            body.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            body.receiveShadows = false;
            ball.Core = core.transform;

            GameObject halo = new GameObject("Halo");
            halo.transform.SetParent(look.transform, false);
            halo.transform.localScale = Vector3.one * Units(HaloSize);
            ball.Halo = halo.AddComponent<SpriteRenderer>();
            ball.Halo.sprite = Halo();
            ball.Halo.sharedMaterial = glow;
            ball.Halo.color = HaloInk;

            GameObject lamp = new GameObject("Lamp");
            lamp.transform.SetParent(look.transform, false);
            ball.Lamp = lamp.AddComponent<Light>();
            ball.Lamp.type = LightType.Point;
            ball.Lamp.range = Units(LampReach);
            ball.Lamp.color = new Color(0.6f, 0.8f, 1f);
            ball.Lamp.shadows = LightShadows.None;
            // The lamp starts dark; Show sets its brightness from the fade.
            ball.Lamp.intensity = 0f;

            ball.Arcs = new LineRenderer[3];
            for (int i = 0; i < ball.Arcs.Length; i++)
            {
                GameObject go = new GameObject("Arc");
                go.transform.SetParent(look.transform, false);
                LineRenderer line = go.AddComponent<LineRenderer>();
                line.sharedMaterial = glow;
                line.useWorldSpace = true;
                line.widthMultiplier = Units(0.03f);
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                line.alignment = LineAlignment.View;
                line.positionCount = 5;
                ball.Arcs[i] = line;
            }

            AudioClip clip = FinalAscentThunderSound.StaticClip();
            if (clip != null)
            {
                AudioSource hum = look.AddComponent<AudioSource>();
                hum.clip = clip;
                hum.loop = true;
                hum.spatialBlend = 1f;
                hum.rolloffMode = AudioRolloffMode.Linear;
                hum.minDistance = Units(2f);
                hum.maxDistance = Units(SpawnNear);
                hum.volume = 0f;
                hum.outputAudioMixerGroup = FinalAscentLarder.Bus();
                // A random start keeps several balls from humming in step.
                hum.time = Random.Range(0f, clip.length * 0.9f);
                hum.Play();
                ball.Hum = hum;
            }
            return true;
        }

        /// <summary>Throws the drawing away; Build() can make it again.</summary>
        private void Drop(Ball ball)
        {
            // Only the drawing is destroyed; the Ball record survives and can be built again.
            if (ball.Look != null) Object.Destroy(ball.Look);
            ball.Look = null;
        }

        /// <summary>A copy of the sphere mesh with every vertex white, made once.</summary>
        private static Mesh CoreMesh(Mesh sphere)
        {
            if (_coreMesh != null) return _coreMesh;
            // Without a source mesh nothing is cached, and the call is repeated on the next build.
            if (sphere == null) return sphere;

            _coreMesh = Object.Instantiate(sphere);
            _coreMesh.name = "FA_SupercellCore";
            Color32[] white = new Color32[_coreMesh.vertexCount];
            for (int i = 0; i < white.Length; i++)
            {
                white[i] = new Color32(255, 255, 255, 255);
            }
            _coreMesh.colors32 = white;
            return _coreMesh;
        }

        /// <summary>A soft round glow, made once.</summary>
        private static Sprite Halo()
        {
            if (_halo != null) return _halo;

            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Pixel centres map to −1 to 1 across the texture.
                    float dx = (x + 0.5f) / 64f * 2f - 1f;
                    float dy = (y + 0.5f) / 64f * 2f - 1f;
                    // The cubed falloff keeps the edge soft: halfway out, alpha is 0.5³ = 0.125.
                    float glow = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, glow * glow * glow));
                }
            }
            tex.Apply();
            // At 64 pixels per unit the sprite is one unit across, and HaloSize scales it from
            // there.
            _halo = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 64f);
            return _halo;
        }
    }
}
