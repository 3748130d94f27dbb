/*
 * Runs the extreme "wisps" weather variant, a wisp swarm, which scales the wisp count, times extra
 * waves and decides what each wisp contact does. Each per-wisp trait comes from
 * FinalAscentWisp.Mix over the wisp's serial and a distinct salt: colour, ghostliness, relief or
 * status, status type and amount. Begin must run first, because it caches the extreme flag and
 * resets the wave timer. On the master client, a settled ghost wisp near a player can be swapped
 * for a ghost ball spawned through Photon, with the weather key passed as instantiation data.
 * FinalAscentKeptBalls records such balls by instance ID, and Harmony postfixes push them out of
 * rest islands and lit campfires and stop them from targeting sheltered characters. An Awake
 * postfix lets each client credit a nearby witness.
 */
using System;
using Photon.Pun;
using Peak;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static class FinalAscentWispSwarm
    {
        private const string Tag = "[FinalAscent]";
        private const string Key = "wisps";
        private const string XKey = "x." + Key;

        private const float CountFactor = 1.5f;

        private const float Shade = 1.0f;
        private const float WaveMin = 20f;
        private const float WaveMax = 40f;
        private const int WaveLeast = 2;
        private const int WaveMost = 3;
        private const int CapFactor = 2;
        private const float EmptyWait = 6f;

        private const int PointsLeast = 3;
        private const int PointsMost = 20;
        private const float Relief = 0.10f;
        private const float ReliefFloor = 0.0005f;
        private const uint ReliefPercent = 30u;
        private const uint GhostPercent = 5u;
        private const float GhostReach = 6f;
        private const float GhostAfter = 2f;
        private const float GhostOffset = 30f;
        private const float GhostScatter = 10f;
        private const float GhostClear = 15f;
        private const float GhostRiseMin = 1f;
        private const float GhostRiseMax = 3f;
        private const int GhostTries = 6;
        private const float WitnessReach = 45f;
        private const string BallFallback = "GhostBall";

        private const int DeedWitness = 266;
        private const int DeedStatus = 267;
        private const int DeedRelief = 268;

        private const uint SaltHue = 11u;
        private const uint SaltSat = 12u;
        private const uint SaltRelief = 13u;
        private const uint SaltType = 14u;
        private const uint SaltPoints = 15u;
        private const uint SaltGhost = 16u;

        /// <summary>
        /// Order matters: the status draw indexes this array, and relief breaks ties in favour of
        /// the earlier entry.
        /// </summary>
        internal static readonly CharacterAfflictions.STATUSTYPE[] Pool =
        {
            CharacterAfflictions.STATUSTYPE.Injury,
            CharacterAfflictions.STATUSTYPE.Hunger,
            CharacterAfflictions.STATUSTYPE.Cold,
            CharacterAfflictions.STATUSTYPE.Poison,
            CharacterAfflictions.STATUSTYPE.Curse,
            CharacterAfflictions.STATUSTYPE.Drowsy,
            CharacterAfflictions.STATUSTYPE.Hot,
            CharacterAfflictions.STATUSTYPE.Spores,
        };

        private static bool _extreme;
        private static float _next;
        private static string _ball;
        private static bool _ballLooked;

        private static bool Extreme
        {
            // While the applied weather is this key, the applied extreme flag wins. Otherwise the
            // value cached by Begin is used.
            get { return FinalAscentWeather.Applied == Key ? FinalAscentWeather.AppliedExtreme : _extreme; }
        }

        internal static bool Swarming
        {
            get { return FinalAscentWisps.Wanted && Extreme; }
        }

        internal static float DimScale
        {
            get { return Extreme ? Shade : 1f; }
        }

        internal static void Begin(bool on)
        {
            // Begin(false) leaves the cached flag and the timer as they were.
            if (!on)
            {
                return;
            }

            _extreme = FinalAscentWeather.RunsExtreme(Key);
            // Resetting to zero makes the next Due call start a fresh wave timer instead of
            // firing.
            _next = 0f;

            if (_extreme)
            {
                Plugin.Log.LogInfo(Tag + " Wisp Swarm: x" + CountFactor + " wisps, waves every " + WaveMin.ToString("0")
                    + "-" + WaveMax.ToString("0") + " s, shutter x" + Shade
                    + ", " + ReliefPercent + " % relief wisps, " + GhostPercent + " % ghost wisps.");
            }
        }

        // How many wisps should be lit right now while swarming.
        internal static int Count(int normal)
        {
            // Rounds up: with 5 normal wisps, 5 × 1.5 = 7.5 gives 8.
            return Swarming ? Mathf.CeilToInt(normal * CountFactor) : normal;
        }

        // True once the next wave is due. With no wisp lit the remaining wait is clamped to EmptyWait.
        internal static bool Due(int lit)
        {
            float now = Time.unscaledTime;
            // The first call after Begin only arms the timer, 20 to 40 seconds out, and reports
            // nothing due.
            if (_next <= 0f)
            {
                _next = now + UnityEngine.Random.Range(WaveMin, WaveMax);
                return false;
            }

            // Example: with nothing lit and 25 s still to wait, the wait drops to 6 s. A wait
            // already under 6 s is left alone.
            if (lit == 0 && (_next - now) > EmptyWait)
            {
                _next = now + EmptyWait;
            }

            if (now < _next)
            {
                return false;
            }

            _next = now + UnityEngine.Random.Range(WaveMin, WaveMax);
            return true;
        }

        // How many wisps one wave throws, capped against the current count.
        internal static int Wave(int lit, int cast)
        {
            // The integer Random.Range excludes its upper bound, so the draw is 2 or 3, capped at
            // twice cast minus lit. With cast 4 and lit 7 the cap is 1, and the result is zero or
            // negative once lit reaches 2 × cast.
            return Mathf.Min(UnityEngine.Random.Range(WaveLeast, WaveMost + 1), cast * CapFactor - lit);
        }

        private static uint Roll(int serial, uint salt)
        {
            // Each trait passes its own salt, so one serial yields separate draws for hue,
            // saturation, relief, type, points and ghostliness.
            return FinalAscentWisp.Mix((uint)serial, salt);
        }

        // The wisp's own full-brightness colour, derived from its serial.
        internal static Color Tone(int serial)
        {
            // Modulo 3600 then divided by 3600 gives a hue in [0, 1) in steps of 0.1 degree.
            float hue = (float)(Roll(serial, SaltHue) % 3600u) / 3600f;      // tenths of a degree
            // Saturation runs from 0.35 up to 0.35 + 0.999 × 0.65 ≈ 0.999; brightness is fixed at
            // 1.
            float sat = 0.35f + ((float)(Roll(serial, SaltSat) % 1000u) / 1000f) * 0.65f;
            return Color.HSVToRGB(hue, sat, 1f);
        }

        // Whether this wisp is one of the rare ghost wisps.
        internal static bool Ghostly(int serial)
        {
            // Residues 0 to 4 out of 100, so 5 % of serials are ghostly.
            return (Roll(serial, SaltGhost) % 100u) < GhostPercent;
        }

        // A ghost wisp that may actually turn into a ghost ball: not while the weather runs harmless.
        internal static bool Haunted(int serial)
        {
            return Ghostly(serial) && !FinalAscentWeatherApi.Harmless(Key);
        }

        // Credit one wisp contact: either relief from the character's worst status from the pool,
        // or a status from the pool, both drawn by serial.
        internal static void Give(int serial, Character who)
        {
            if (who == null || who.refs == null || who.refs.afflictions == null)
            {
                return;
            }

            CharacterAfflictions to = who.refs.afflictions;

            // Residues 0 to 29 out of 100 take the relief branch, and such a wisp never adds a
            // status.
            if ((Roll(serial, SaltRelief) % 100u) < ReliefPercent)
            {
                CharacterAfflictions.STATUSTYPE most = Pool[0];
                float max = 0f;
                for (int i = 0; i < Pool.Length; i++)
                {
                    float cur = to.GetCurrentStatus(Pool[i]);
                    // The comparison is strict, so on a tie the earlier pool entry is kept.
                    if (cur > max)
                    {
                        max = cur;
                        most = Pool[i];
                    }
                }

                // When every pooled status is at or below 0.0005, the contact does nothing at all
                // and does not fall back to adding a status.
                if (max <= ReliefFloor)
                {
                    return;
                }

                // Removes at most 0.10: a Cold of 0.04 is cleared entirely, while a Hunger of 0.50
                // drops to 0.40.
                float taken = Mathf.Min(max, Relief);
                to.SubtractStatus(most, taken, false, false);
                FinalAscentWeatherApi.Healed(Key, most, taken);
                FinalAscentWeatherApi.Deed(XKey, DeedRelief, 1f);
                Plugin.Detail(Tag + " Wisp Swarm " + serial + ": -" + (taken * 100f).ToString("0") + " " + most + ".");
                return;
            }

            CharacterAfflictions.STATUSTYPE type = Pool[Roll(serial, SaltType) % (uint)Pool.Length];
            // 3 plus a residue of 0 to 17 gives 3 to 20 points, so amount runs from 0.03 to 0.20.
            float amount = (PointsLeast + (int)(Roll(serial, SaltPoints) % (uint)(PointsMost - PointsLeast + 1))) / 100f;
            if (type == CharacterAfflictions.STATUSTYPE.Injury)
            {
                // Injury is marked before AddStatus runs, so it is marked even when AddStatus
                // reports failure. The deed below is credited only on success.
                FinalAscentWeatherApi.Mark(Key, 1f);
            }

            if (FinalAscentWeatherApi.AddStatus(Key, to, type, amount))
            {
                FinalAscentWeatherApi.Deed(XKey, DeedStatus, 1f);
            }
            Plugin.Detail(Tag + " Wisp Swarm " + serial + ": +" + (amount * 100f).ToString("0") + " " + type + ".");
        }

        // Master only: a settled ghost wisp near a live, non-bot character turns into a networked ghost
        // ball, unless the wisp sits in a shelter or no free spot for the ball is found.
        internal static bool Haunts(FinalAscentWisp one)
        {
            // Gated three ways: only the master client, only after the wisp is 2 s old, and only
            // for ghostly serials while the weather is not harmless.
            if (!PhotonNetwork.IsMasterClient || one.Age < GhostAfter || !Haunted(one.Serial))
            {
                return false;
            }

            Vector3 at = one.Now;
            Character near = null;
            // Takes the first qualifying character in AllCharacters order, not the closest one.
            for (int i = 0; i < Character.AllCharacters.Count; i++)
            {
                Character who = Character.AllCharacters[i];
                if (who != null && who.data != null && !who.data.dead && !who.isBot
                    && (who.Center - at).sqrMagnitude < GhostReach * GhostReach
                    && !FinalAscentWeatherApi.Spares(who, Key))
                {
                    near = who;
                    break;
                }
            }

            if (near == null || FinalAscentKeptBalls.Sheltered(at, FinalAscentKeptBalls.Margin)
                || !GhostSpot(near, at, out Vector3 spot))
            {
                return false;
            }

            // Swap the wisp for the ball.
            one.Vanish();
            // The wisp has already vanished, so Haunts returns true even when Conjure yields null
            // and no ball appears.
            bool drawn = Conjure(spot, XKey) != null;
            Plugin.Log.LogInfo(Tag + " Wisp Swarm: wisp " + one.Serial + " turns into a ghost ball near " + near.characterName + (drawn ? "." : " - the ghost ball could not be spawned."));
            return true;
        }

        // A spot for the new ghost ball at GhostOffset from the character, first on the wisp's side,
        // then in random directions, slightly scattered and raised.
        private static bool GhostSpot(Character near, Vector3 wisp, out Vector3 spot)
        {
            Vector3 dir = wisp - near.Center;
            dir.y = 0f;
            // A wisp almost straight above or below the character has a horizontal offset under
            // 0.1, too short to give a direction, so a random heading is used.
            if (dir.sqrMagnitude < 0.01f)
            {
                dir = Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f) * Vector3.forward;
            }
            dir.Normalize();

            // Every candidate is checked against shelters, terrain, line of sight and nearby characters;
            // if none fits, this haunt does not happen now.
            for (int i = 0; i < GhostTries; i++)
            {
                Vector3 ray = i == 0 ? dir : Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f) * Vector3.forward;
                Vector2 shake = UnityEngine.Random.insideUnitCircle * GhostScatter;
                // Each candidate is 30 out along the heading, scattered up to 10 horizontally and
                // raised 1 to 3. The character's own horizontal distance is therefore at least 20,
                // beyond the 15 Crowded checks.
                spot = near.Center + ray * GhostOffset
                    + new Vector3(shake.x, UnityEngine.Random.Range(GhostRiseMin, GhostRiseMax), shake.y);
                // In order, the checks are: outside any shelter margin, no terrain within a 1 m
                // sphere, a clear terrain line from the character's head, and no living character
                // within 15.
                if (!FinalAscentKeptBalls.Sheltered(spot, FinalAscentKeptBalls.Margin)
                    && !Physics.CheckSphere(spot, 1f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)
                    && !Physics.Linecast(near.Head, spot, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)
                    && !Crowded(spot))
                {
                    return true;
                }
            }

            spot = default(Vector3);
            return false;
        }

        // A living character within GhostClear of the candidate spot.
        private static bool Crowded(Vector3 spot)
        {
            for (int i = 0; i < Character.AllCharacters.Count; i++)
            {
                Character who = Character.AllCharacters[i];
                // Bots count here as well, unlike the target search in Haunts.
                if (who != null && who.data != null && !who.data.dead
                    && (who.Center - spot).sqrMagnitude < GhostClear * GhostClear)
                {
                    return true;
                }
            }
            return false;
        }

        internal static GhostBall Conjure(Vector3 at, string tally)
        {
            string prefab = BallName();
            // With no usable prefab name or no Photon room, no spawn is attempted.
            if (prefab == null || !PhotonNetwork.InRoom)
            {
                return null;
            }

            try
            {
                // The tally string rides along as instantiation data, which is how BlastKey on
                // every client recognises a ball spawned by a wisp.
                GameObject made = PhotonNetwork.Instantiate(prefab, at, Quaternion.identity, 0,
                    new object[] { tally });
                GhostBall one = made != null ? made.GetComponent<GhostBall>() : null;
                if (one == null)
                {
                    return null;
                }

                // Lifts the height ceiling and sets chaseHeight to 1 below the spawn point.
                one.maxHeight = float.MaxValue;
                one.chaseHeight = at.y - 1f;
                // Keep is called only here, so the shelter patches act only on the client that
                // spawned the ball.
                FinalAscentKeptBalls.Keep(one);
                return one;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(Tag + " Ghost ball '" + prefab + "' failed (" + ex.GetType().Name + ": " + ex.Message + ").");
                return null;
            }
        }

        // Runs on every client for every ball; credits a living local character within WitnessReach
        // of a ball spawned by a wisp.
        internal static void Born(GhostBall ball)
        {
            Character me = Character.localCharacter;
            // Balls whose BlastKey is not this weather's key, including every ordinary ghost ball,
            // are ignored.
            if (me == null || me.data == null || me.data.dead || BlastKey(ball) != XKey)
            {
                return;
            }

            float reach = WitnessReach;
            // The comparison is inclusive, so a character exactly 45 away still counts as a
            // witness.
            if ((ball.transform.position - me.Center).sqrMagnitude <= reach * reach)
            {
                FinalAscentWeatherApi.Deed(XKey, DeedWitness, 1f);
            }
        }

        internal static string BlastKey(GhostBall ball)
        {
            object[] data = ball != null && ball.photonView != null ? ball.photonView.InstantiationData : null;
            string tally = data != null && data.Length > 0 ? data[0] as string : null;
            // A tally that FinalAscentFierce.IsX rejects comes back as null.
            return FinalAscentFierce.IsX(tally) ? tally : null;
        }

        // The spawner's prefab name if there is one; otherwise "GhostBall", checked once in Resources
        // when the stock prefab pool is in use.
        private static string BallName()
        {
            GhostBallSpawner shared = GhostBallSpawner.Instance;
            // The spawner's prefab is checked on every call, so it wins whenever it exists, even
            // after the fallback has been cached.
            if (shared != null && shared.ghostBallPrefab != null)
            {
                return shared.ghostBallPrefab.name;
            }

            // The fallback is resolved only once. A null stored below therefore makes every later
            // Conjure return null unless a spawner prefab appears.
            if (_ballLooked)
            {
                return _ball;
            }

            _ballLooked = true;
            _ball = BallFallback;
            // A custom prefab pool gets the name without a Resources check.
            if (PhotonNetwork.PrefabPool is DefaultPool)
            {
                GameObject stock = Resources.Load<GameObject>(BallFallback);
                if (stock == null || stock.GetComponent<GhostBall>() == null)
                {
                    Plugin.Log.LogWarning(Tag + " Wisp Swarm: no ghost ball prefab '" + BallFallback + "' in Resources - ghost wisps stay plain bursts.");
                    _ball = null;
                }
            }
            return _ball;
        }
    }

    // Keeps wisp-spawned ghost balls out of shelters: rest islands and lit campfires. A kept ball
    // inside a shelter is pushed outwards, and sheltered characters are no valid targets for it.
    internal static class FinalAscentKeptBalls
    {
        internal const float Margin = 4f;

        private const float FireReach = 8f;              // a campfire without its own radius
        private const float FireMost = 15f;
        private const float OutSpeed = 4f;               // the least outward speed deep inside a shelter

        /// <summary>
        /// Holds instance IDs, which are local to this client, and not network IDs.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> Kept = new System.Collections.Generic.HashSet<int>();

        internal static void Keep(GhostBall ball)
        {
            if (ball != null)
            {
                Kept.Add(ball.GetInstanceID());
            }
        }

        internal static bool IsKept(GhostBall ball)
        {
            // The Count check skips hashing when no ball has been kept.
            return ball != null && Kept.Count > 0 && Kept.Contains(ball.GetInstanceID());
        }

        internal static void Forget(GhostBall ball)
        {
            if (ball != null)
            {
                Kept.Remove(ball.GetInstanceID());
            }
        }

        internal static bool Sheltered(Vector3 at, float margin)
        {
            return Zone(at, margin, out _, out _);
        }

        // A living character standing inside a rest island or a lit campfire's reach.
        internal static bool Sheltered(Character who)
        {
            // Uses margin 0, so a character counts as sheltered only inside the exact shelter
            // bounds.
            return who != null && who.data != null && !who.data.dead && Zone(who.Center, 0f, out _, out _);
        }

        private static bool Zone(Vector3 at, float margin, out Vector3 centre, out bool deep)
        {
            centre = Vector3.zero;
            deep = false;

            // Only chain-built rest islands count as shelters.
            if (FinalAscentRestPause.Any && FinalAscent.Active && FinalAscentBuilder.ChainBuild)
            {
                System.Collections.Generic.IReadOnlyList<FinalAscentRestArea> islands = FinalAscentRestPause.All;
                for (int i = 0; i < islands.Count; i++)
                {
                    FinalAscentRestArea island = islands[i];
                    if (island == null)
                    {
                        continue;
                    }

                    Vector3 c = island.transform.position;
                    if (FinalAscentRestPause.Inside(c, island.Radius + margin, island.Below + margin, island.Above + margin, at))
                    {
                        centre = c;
                        // deep comes from the island's own Holds test rather than from the margin.
                        deep = island.Holds(at);
                        return true;
                    }
                }
            }

            System.Collections.Generic.List<Campfire> fires = FinalAscentFlood.Fires();
            for (int i = 0; i < fires.Count; i++)
            {
                Campfire fire = fires[i];
                if (fire == null || !fire.Lit)
                {
                    continue;
                }

                // The morale radius is capped at 15, and 8 is used when the radius is not
                // positive. Example: radius 20 gives reach 15, so a point 17 away with margin 4 is
                // sheltered but not deep.
                float reach = fire.moraleBoostRadius > 0f ? Mathf.Min(fire.moraleBoostRadius, FireMost) : FireReach;
                float dist = Vector3.Distance(fire.transform.position, at);
                if (dist <= reach + margin)
                {
                    centre = fire.transform.position;
                    deep = dist <= reach;
                    return true;
                }
            }

            return false;
        }

        [HarmonyLib.HarmonyPatch(typeof(GhostBall), "UpdateMovement")]
        internal static class Push
        {
            private static void Postfix(GhostBall __instance)
            {
                if (!IsKept(__instance))
                {
                    return;
                }

                Vector3 pos = __instance.transform.position;
                if (!Zone(pos, Margin, out Vector3 centre, out bool deep))
                {
                    return;
                }

                // Cancel the inward velocity, enforce an outward speed floor deep inside, and add a push
                // away from the centre.
                Rigidbody rb = __instance.GetComponent<Rigidbody>();
                if (rb == null)
                {
                    return;
                }

                // The push is horizontal only: vertical velocity is left as it is.
                Vector3 away = pos - centre;
                away.y = 0f;
                away = away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.forward;
                Vector3 velocity = rb.linearVelocity;
                float inward = -Vector3.Dot(velocity, away);
                if (inward > 0f)
                {
                    // Removes only the inward component: velocity (-3, 0, 0) with away (1, 0, 0)
                    // has inward 3 and becomes zero.
                    velocity += away * inward;
                }
                if (deep && Vector3.Dot(velocity, away) < OutSpeed)
                {
                    // Deep inside, the outward speed is raised to at least 4, so the zero velocity
                    // above becomes (4, 0, 0).
                    velocity += away * (OutSpeed - Vector3.Dot(velocity, away));
                }

                rb.linearVelocity = velocity;
                // The extra force is repelForce scaled by the frame time, added on top of the
                // velocity fix.
                rb.AddForce(away * __instance.repelForce * Time.deltaTime);
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(GhostBall), "TargetValid")]
        internal static class Prey
        {
            private static void Postfix(GhostBall __instance, Character c, ref bool __result)
            {
                // Kept balls reject bots and sheltered characters as targets. Untracked balls keep
                // their own result.
                if (__result && IsKept(__instance) && (c.isBot || Sheltered(c)))
                {
                    __result = false;
                }
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(GhostBall), "CharacterInField")]
        internal static class Fuse
        {
            private static void Postfix(GhostBall __instance, Character c, ref bool __result)
            {
                // A sheltered character never counts as inside a kept ball's field.
                if (__result && IsKept(__instance) && Sheltered(c))
                {
                    __result = false;
                }
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(GhostBall), "CharacterEscapedField")]
        internal static class Escape
        {
            private static void Postfix(GhostBall __instance, Character c, ref bool __result)
            {
                // Reaching a shelter counts as escaping a kept ball's field.
                if (!__result && IsKept(__instance) && Sheltered(c))
                {
                    __result = true;
                }
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(GhostBall), "OnDestroy")]
        internal static class Gone
        {
            private static void Postfix(GhostBall __instance)
            {
                // Removing the ID on destroy keeps the set from growing and stops a reused
                // instance ID from being treated as kept.
                Forget(__instance);
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(GhostBall), "Awake")]
    internal static class FinalAscentWispSwarmBallBorn
    {
        private static void Postfix(GhostBall __instance)
        {
            // Runs for every ghost ball while FinalAscentApocalypse.Active is set. Born itself
            // filters out balls that did not come from wisps.
            if (__instance != null && FinalAscentApocalypse.Active)
            {
                FinalAscentWispSwarm.Born(__instance);
            }
        }
    }
}
