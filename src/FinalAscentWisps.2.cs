/*
 * Places glowing wisps around the living players and dims the screen's exposure while the weather
 * is on. Run switches the weather on or off and creates the single DontDestroyOnLoad instance.
 * Update ramps a dimming volume and, on the master client only, starts a coroutine that tries
 * spot-finding passes in a fixed order until enough wisps are placed. A stopgap pass fills any
 * remaining shortfall. The packed spots go out over an RPC, or to Light when offline, and Light
 * builds the wisps into a static list that Douse, Forget, Find and CatchUp share. A per-pass tally
 * records why attempts failed, and a warning is logged when the main ring pass falls short.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Photon.Pun;
using Photon.Realtime;

namespace TrueFinalAscent
{
    using Player = Photon.Realtime.Player;
    /// <summary>
    /// Most state is static, including the list of lit wisps and the Wanted and Lift values, so the
    /// static members work whether or not the instance exists yet.
    /// </summary>
    internal sealed class FinalAscentWisps : UnityEngine.MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";

        // === Will-o'-Wisps: spirits among the players ===
        private const int Lights = 8;                // any other level
        private const int LightsRelaxed = 10;
        private const int LightsExtreme = 6;
        private const int LightsImpossible = 6;
        /// <summary>
        /// LightsNow adds one wisp for each player beyond this many: with five players at the
        /// default level, 8 + (5 - 2) = 11 wisps.
        /// </summary>
        private const int FreeHeads = 2;             // up to two players, no extra wisps

        /// <summary>
        /// Key names this weather's settings in FinalAscentWeatherApi; PermaKey is the name checked
        /// with FinalAscentPerma.
        /// </summary>
        internal const string Key = "wisps";
        private const string PermaKey = "wisps";

        // === Perma weather: a fresh set every minute ===
        private const float LoadEvery = 60f;
        /// <summary>
        /// Counts perma reloads since the last Run(true); it is only used in the log line.
        /// </summary>
        private int _loads;

        /// <summary>
        /// Ring and wide spots are also kept at least their Nearest distance from every player,
        /// through Keep.
        /// </summary>
        internal const float Nearest = 20f;          // metres
        internal const float Furthest = 60f;         // metres
        /// <summary>
        /// Length of the random-direction ray cast from a random point in the ring shell.
        /// </summary>
        private const float Feelers = 10f;
        /// <summary>
        /// Each pass gets want times its tries: eight wanted wisps give the ring 320 attempts.
        /// </summary>
        private const int TriesRing = 40;            // per wisp
        private const int TriesWide = 40;            // per wisp
        private const int TriesClose = 30;           // per wisp
        private const int TriesTight = 20;           // per wisp
        private const int TriesFar = 40;             // per wisp
        private const int TriesTall = 40;            // per wisp
        /// <summary>
        /// Multiplied by the number of wisps still missing when the stopgap starts, not by the full
        /// count.
        /// </summary>
        private const int TriesSure = 20;            // per wisp, stopgap

        private const float FarNearest = 10f;        // metres from the player
        private const float FarFurthest = 150f;
        private const float FarFeelers = 40f;

        // The tall pass: down-only rays from above.
        private const float TallNearest = 6f;
        private const float TallFurthest = 40f;
        private const float TallBelow = 30f;
        private const float TallAbove = 40f;
        private const float TallDrop = 120f;
        private const float TallKeep = 5f;
        /// <summary>
        /// Besides the stopgap's keep-apart, every pass lifts its spot this far off the hit surface
        /// along the normal.
        /// </summary>
        private const float SureNearest = 2f;
        private const float SureFurthest = 6f;        // near the player
        private const float SureKeep = 1.5f;
        private const float WideNearest = 10f;       // metres from the player
        private const float WideFurthest = 90f;
        private const float WideFeelers = 25f;

        private const float CloseNearest = 10f;      // metres from the player
        private const float CloseFurthest = 25f;
        /// <summary>
        /// Length of the downward ray for both the close and the tight pass.
        /// </summary>
        private const float CloseDrop = 40f;
        private const float CloseKeep = 9f;          // metres
        private const float TightNearest = 4f;
        private const float TightFurthest = 10f;
        private const float TightKeep = 3.5f;        // a tight wisp's own keep-apart
        /// <summary>
        /// Compared as a squared distance in Spaced: two wisps closer than 4 m reject the newer
        /// spot.
        /// </summary>
        private const float Apart = 4f;              // between the wisps
        /// <summary>
        /// Length of the upward rays in Inside; geometry higher than this does not count as a roof.
        /// </summary>
        private const float Lookup = 120f;           // metres

        // === Dim day, dim night ===
        private const float DimDay = 1.8f;           // stops
        private const float DimNight = 1f;           // stops
        /// <summary>
        /// Lift moves by deltaTime / FadeSeconds, so a full ramp takes five seconds; Run also waits
        /// FadeSeconds + 2 before the first set is thrown.
        /// </summary>
        private const float FadeSeconds = 5f;        // the dimming ramps, it does not step

        /// <summary>
        /// Target that Lift moves toward; only Run changes it.
        /// </summary>
        internal static bool Wanted;
        /// <summary>
        /// Weight of the dimming volume, between 0 and 1; it keeps fading out after Wanted turns
        /// false.
        /// </summary>
        internal static float Lift;
        private static FinalAscentWisps _instance;
        private Volume _blind;
        private ColorAdjustments _crush;
        /// <summary>
        /// Earliest unscaled time at which the master throws the first set.
        /// </summary>
        private float _when;
        /// <summary>
        /// Set once a set has been thrown since Run(true); Light sets it too, on every client that
        /// receives a set.
        /// </summary>
        private bool _thrown;
        /// <summary>
        /// Time of the last throw; it drives both the perma reload interval and the Grace before
        /// the weather ends.
        /// </summary>
        private float _threw;
        private const float Grace = 3f;
        /// <summary>
        /// Spent counts attempts across every pass of one search, so the frame yield falls every
        /// 150 attempts, whichever pass is running.
        /// </summary>
        private const int SearchSlice = 150;         // attempts per frame
        private const float SearchStale = 10f;
        private bool _searching;
        private float _searchSince;
        private int _spent;

        /// <summary>
        /// Used only by Wet, which also counts trigger colliders on this layer.
        /// </summary>
        private static readonly int WaterMask = LayerMask.GetMask("Water");
        private static readonly List<FinalAscentWisp> _lit = new List<FinalAscentWisp>();
        /// <summary>
        /// Drops characters that are null or destroyed, since Unity's == treats destroyed objects
        /// as null.
        /// </summary>
        private static readonly System.Predicate<Character> Departed = c => c == null;
        /// <summary>
        /// One-slot buffer for OverlapSphereNonAlloc, so Cramped only names the first overlapping
        /// collider it gets back.
        /// </summary>
        private static readonly Collider[] _blocker = new Collider[1];

        // Exposure down by day, lighter by night.
        internal static float Dim
        {
            get
            {
                // With no day-night manager the value is taken as full day.
                var dn = DayNightManager.instance;
                float k = (dn != null) ? Mathf.Clamp01(dn.isDay) : 1f;
                // isDay 1 gives 1.8 stops, 0 gives 1 stop, 0.5 gives 1.4 stops.
                return Mathf.Lerp(DimNight, DimDay, k);
            }
        }
        /// <summary>
        /// By day 2^1.8 is about 3.5, by night exactly 2.
        /// </summary>
        internal static float Gain => Mathf.Pow(2f, Dim);   // brightness a dot needs
        /// <summary>
        /// The level picks a default count, and an explicit "count" setting replaces it.
        /// </summary>
        private static int BaseLights()
        {
            int lights;
            switch (FinalAscentWeatherApi.Level(Key))
            {
                case ApoLevel.Relaxed: lights = LightsRelaxed; break;
                case ApoLevel.Extreme: lights = LightsExtreme; break;
                case ApoLevel.Impossible: lights = LightsImpossible; break;
                default: lights = Lights; break;
            }
            return FinalAscentWeatherApi.I(Key, "count", lights);
        }
        /// <summary>
        /// An explicit count of zero or less turns the wisps off outright, with no per-player
        /// extra; heads is still filled in for the log.
        /// </summary>
        private static int LightsNow(out int heads)
        {
            heads = PlayerHandler.GetAllPlayerCharacters().Count;
            if (FinalAscentWeatherApi.Has(Key, "count") && FinalAscentWeatherApi.I(Key, "count", 0) <= 0)
                return 0;
            return BaseLights() + Mathf.Max(0, heads - FreeHeads);
        }
        internal static bool Full { get { return Lift >= 1f; } }
        /// <summary>
        /// Only the first switch-on creates the instance; switching off just clears Wanted and
        /// douses, and Update fades Lift out.
        /// </summary>
        internal static void Run(bool on)
        {
            if (on && _instance == null) { GameObject go = new GameObject("FA_Wisps"); UnityEngine.Object.DontDestroyOnLoad(go); _instance = go.AddComponent<FinalAscentWisps>(); }
            Wanted = on;
            if (_instance == null) return;
            if (on)
            {
                // The first set waits until the dimming has ramped in, plus two seconds.
                _instance._when = Time.unscaledTime + FadeSeconds + 2f;
                // Clearing _thrown lets Update throw a fresh set even if one was thrown in an
                // earlier run.
                _instance._thrown = false; _instance._loads = 0;
                Plugin.Log.LogInfo($"{Tag} Will-o'-Wisps level {FinalAscentWeatherApi.Level(Key)}: {BaseLights()} wisps, +1 per player from the third" + (FinalAscentWispGift.Veiled ? ", all look white - the gift is still rolled" : "") + ".");
            }
            else
            {
                Douse();
            }
        }

        private static void Snuff()
        {
            Plugin.Log.LogInfo($"[FinalAscent] Will-o'-Wisps: no light left - the weather ends by itself.");
            FinalAscentWeatherApi.StopKey(Key, "last wisp");
        }

        /// <summary>
        /// Only the master reports the Deed, with the number of wisps going out; every client fades
        /// its own copies.
        /// </summary>
        private static void Douse()
        {
            // One event for the whole set.
            if (PhotonNetwork.IsMasterClient && _lit.Count > 0) FinalAscentWeatherApi.Deed(Key, 209, _lit.Count);
            for (int i = _lit.Count - 1; i >= 0; i--)
                if (_lit[i] != null) _lit[i].Fade();
            // The list is cleared even for entries that were null or that Fade left in place.
            _lit.Clear();
        }

        /// <summary>
        /// List.Remove does nothing when the wisp is not in the list.
        /// </summary>
        internal static void Forget(FinalAscentWisp one)
        {
            _lit.Remove(one);
        }

        // Everything still burning, sent to one client asking to be caught up.
        internal static int CatchUp(PhotonView via, Player to)
        {
            List<float> s = new List<float>();
            List<byte> k = new List<byte>();
            List<int> i = new List<int>();
            for (int n = 0; n < _lit.Count; n++)
            {
                var one = _lit[n];
                if (one == null || one.Going) continue;
                s.Add(one.Where.x); s.Add(one.Where.y); s.Add(one.Where.z);
                s.Add(one.Up.x); s.Add(one.Up.y); s.Add(one.Up.z);
                s.Add(one.Now.x); s.Add(one.Now.y); s.Add(one.Now.z);
                k.Add(one.Kind); i.Add(one.Serial);
            }
            if (k.Count > 0) via.RPC("RPC_FinalAscentWisps", to, s.ToArray(), k.ToArray(), i.ToArray());
            return k.Count;
        }

        /// <summary>
        /// Linear search by serial; Light uses it to skip wisps it already has.
        /// </summary>
        internal static FinalAscentWisp Find(int serial)
        {
            for (int i = 0; i < _lit.Count; i++)
                if (_lit[i] != null && _lit[i].Serial == serial) return _lit[i];
            return null;
        }

        /// <summary>
        /// Dimming runs on every client; the three spawning branches run only on the master.
        /// </summary>
        private void Update()
        {
            // At 60 frames per second Lift moves about 0.0033 a frame, 300 frames for a full ramp.
            Lift = Mathf.MoveTowards(Lift, Wanted ? 1f : 0f, Time.deltaTime / FadeSeconds);
            if (_blind == null && Lift > 0f) Shutter();
            // The volume object is switched off once Lift is back at zero.
            if (_blind != null) { _blind.weight = Lift; _blind.gameObject.SetActive(Lift > 0f); }
            // Exposure follows the day-night value every frame, not only when the volume is made.
            if (_crush != null) _crush.postExposure.value = -Dim;
            bool pm = FinalAscentPerma.Is(PermaKey);
            // Perma wisps freshen on their own clock, not the weather timer.
            if (_thrown && Wanted && PhotonNetwork.IsMasterClient && pm && !Busy && Time.unscaledTime - _threw >= LoadEvery)
            {
                _threw = Time.unscaledTime; Kindle(); return;
            }
            // No light left after the set was thrown: the weather ends by itself.
            if (_thrown && Wanted && PhotonNetwork.IsMasterClient && !pm && !Busy && _lit.Count == 0 && Time.unscaledTime - _threw > Grace) { Snuff(); return; }
            // The first throw waits for Wanted, the master role and the _when delay.
            if (_thrown || !Wanted || !PhotonNetwork.IsMasterClient || Time.unscaledTime < _when) return;
            _thrown = true; _threw = Time.unscaledTime;
            Kindle();
        }

        // Exposure down so that a wisp reads against a dim world: ColorAdjustments only.
        private void Shutter()
        {
            GameObject go = new GameObject("FA_WispDim");
            go.transform.SetParent(transform, false);
            var profile = ScriptableObject.CreateInstance<UnityEngine.Rendering.VolumeProfile>(); profile.name = "FA_WispDim";
            var ca = profile.Add<ColorAdjustments>(false);
            ca.postExposure.overrideState = true;
            ca.postExposure.value = -Dim;
            _crush = ca;
            PostHandler ph = UnityEngine.Object.FindObjectOfType<PostHandler>();
            // When the game's own post volume is found, the new volume takes its layer.
            if (ph != null && ph.volume != null) go.layer = ph.volume.gameObject.layer;
            var v = go.AddComponent<Volume>(); v.isGlobal = true; v.priority = 900f; v.weight = 0f;
            v.sharedProfile = profile; _blind = v;
        }

        // === Kindling ===
        // One search at a time; a search running longer than SearchStale no longer blocks the next.
        private bool Busy { get { return _searching && Time.unscaledTime - _searchSince < SearchStale; } }
        private void Kindle()
        {
            if (!Busy) StartCoroutine(Searching());
        }

        /// <summary>
        /// The nested Cast runs to its end before the finally clears the flag.
        /// </summary>
        private IEnumerator Searching()
        {
            _searching = true; _searchSince = Time.unscaledTime;
            try { yield return Cast(); }
            finally { _searching = false; }
        }

        // True once per slice of attempts: time to yield a frame.
        private bool Spent()
        {
            // The 150th call since the last reset returns true and starts the count over.
            if (++_spent < SearchSlice) return false;
            _spent = 0;
            return true;
        }

        private IEnumerator Cast()
        {
            _spent = 0;
            // Snapshot of living players; the passes prune it as players disappear between frames.
            List<Character> upright = Living();
            if (upright.Count == 0)
            {
                Plugin.Log.LogWarning("[FinalAscent] Will-o'-Wisps: no living player - no spot searched.");
                yield break;
            }
            bool perma = FinalAscentPerma.Is(PermaKey);
            // Number of wisps lit before this search, kept only for the perma log.
            int old = _lit.Count;
            int heads;
            int want = LightsNow(out heads);
            List<float> spots = new List<float>(want * 6);
            List<byte> kinds = new List<byte>(want);
            List<int> serials = new List<int>(want);
            List<Vector3> placed = new List<Vector3>(want);
            // Each pass keeps its own attempt and rejection counts, and its range goes into its
            // name for the report.
            Pass ring = new Pass($"ring {Nearest:0}-{Furthest:0} m");
            Pass wide = new Pass($"wide {WideNearest:0}-{WideFurthest:0} m");
            Pass close = new Pass($"close {CloseNearest:0}-{CloseFurthest:0} m");
            Pass tight = new Pass($"tight {TightNearest:0}-{TightFurthest:0} m");
            Pass far = new Pass($"far {FarNearest:0}-{FarFurthest:0} m");
            Pass tall = new Pass($"tall {TallNearest:0}-{TallFurthest:0} m, -{TallBelow:0}/+{TallAbove:0} m");
            Pass sure = new Pass("stopgap");
            // At the airport only the close, tight and stopgap passes run.
            bool airport = FinalAscentPlace.AtAirport();

            if (!airport)
            {
                // Each pass stops once the wanted count is reached, so later passes only make up
                // the shortfall; placed is shared, so spacing holds across passes.
                yield return Search(Sweep.Ring, ring, want * TriesRing, upright, placed, spots, kinds, serials, want);
                yield return Search(Sweep.Wide, wide, want * TriesWide, upright, placed, spots, kinds, serials, want);
            }
            yield return Search(Sweep.Close, close, want * TriesClose, upright, placed, spots, kinds, serials, want);
            yield return Search(Sweep.Tight, tight, want * TriesTight, upright, placed, spots, kinds, serials, want);
            if (!airport)
            {
                yield return Search(Sweep.Far, far, want * TriesFar, upright, placed, spots, kinds, serials, want);
                yield return Search(Sweep.Tall, tall, want * TriesTall, upright, placed, spots, kinds, serials, want);
            }
            // Runs last and places every wisp still missing, unchecked once its budget is spent.
            yield return Ensure(sure, upright, placed, spots, kinds, serials, want);

            // After the yields the weather may be off, the master role lost, or every player gone,
            // and then nothing is sent.
            if (!Wanted || !PhotonNetwork.IsMasterClient || upright.Count == 0) yield break;

            // Only passes that made at least one attempt appear in the warning.
            if (ring.Set < want && !airport)
                Plugin.Log.LogWarning($"{Tag} Will-o'-Wisps: the ring gave only {ring.Set} of {want}, the fallbacks filled the rest - "
                    + ring.Report()
                    + (wide.Tried > 0 ? "; " + wide.Report() : "")
                    + (close.Tried > 0 ? "; " + close.Report() : "")
                    + (tight.Tried > 0 ? "; " + tight.Report() : "")
                    + (far.Tried > 0 ? "; " + far.Report() : "")
                    + (tall.Tried > 0 ? "; " + tall.Report() : "")
                    + (sure.Tried > 0 ? "; " + sure.Report() : "")
                    + ".");

            // The per-pass split is added only when some wisps came from outside the ring.
            string split = ring.Set < kinds.Count
                ? $", of which {ring.Set} in the ring, {wide.Set} wide, {close.Set} close, {tight.Set} tight, " + $"{far.Set} far, {tall.Set} tall, {sure.Set} stopgap ({sure.Forced} unchecked)"
                : "";

            // A perma load goes on to log and send even when nothing was placed.
            if (kinds.Count == 0 && !perma) yield break;

            if (perma)
            {
                _loads++;
                Plugin.Log.LogInfo($"{Tag} Perma weather Will-o'-Wisps: load {_loads} - {kinds.Count} of {want} " + $"placed{split} ({heads} players, level {FinalAscentWeatherApi.Level(Key)}), " + $"{old} old ones went out, next in {LoadEvery:0}s.");
            }
            else
            {
                Plugin.Log.LogInfo($"{Tag} Will-o'-Wisps: {kinds.Count} of {want} placed{split} " + $"({heads} players, level {FinalAscentWeatherApi.Level(Key)}).");
            }

            // The set goes to all clients through the local character's view; without a character
            // or a room it is lit locally only.
            Character me = Character.localCharacter;
            if (me != null && me.refs != null && me.refs.view != null && PhotonNetwork.InRoom)
                me.refs.view.RPC("RPC_FinalAscentWisps", RpcTarget.All, spots.ToArray(), kinds.ToArray(), serials.ToArray());
            else
                Light(spots.ToArray(), kinds.ToArray(), serials.ToArray());
        }

        /// <summary>
        /// Ends when enough are placed, this pass's budget is spent, or no player is left; a failed
        /// attempt still counts against the budget.
        /// </summary>
        private IEnumerator Search(Sweep sweep, Pass pass, int budget, List<Character> upright, List<Vector3> placed, List<float> spots, List<byte> kinds, List<int> serials, int want)
        {
            while (kinds.Count < want && pass.Tried < budget && upright.Count > 0)
            {
                if (Spent())
                {
                    yield return null;
                    upright.RemoveAll(Departed);
                    if (upright.Count == 0) yield break;
                }
                pass.Tried++;
                Vector3 where, up;
                if (Hover(sweep, pass, upright, placed, out where, out up))
                    Put(pass, where, up, placed, spots, kinds, serials);
            }
        }

        // The stopgap: a few metres around a living player, checked until the budget runs out, then placed as is.
        private IEnumerator Ensure(Pass pass, List<Character> upright, List<Vector3> placed, List<float> spots, List<byte> kinds, List<int> serials, int want)
        {
            int budget = (want - kinds.Count) * TriesSure;
            while (kinds.Count < want && upright.Count > 0)
            {
                if (Spent())
                {
                    yield return null;
                    upright.RemoveAll(Departed);
                    if (upright.Count == 0) yield break;
                }
                Vector3 hub = upright[Random.Range(0, upright.Count)].Center;
                float angle = Random.Range(0f, Mathf.PI * 2f);
                // Between 2 and 6 m out and 1.5 to 3 m above a random living player's centre; the
                // up vector is always straight up.
                Vector3 air = hub + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * Random.Range(SureNearest, SureFurthest) + Vector3.up * Random.Range(SureKeep, 3f);
                pass.Tried++;
                if (pass.Tried <= budget)
                {
                    // Rejected spots skip Put and try again; the stopgap has no water or
                    // line-of-sight check.
                    if (Spaced(SureKeep, pass, upright, placed, air) || Cramped(pass, air)) continue;
                    Collider roof;
                    if (Inside(air, out roof))
                    {
                        pass.Buried++;
                        pass.Blame("under terrain", roof);
                        continue;
                    }
                }
                else
                {
                    pass.Forced++;
                }
                Put(pass, air, Vector3.up, placed, spots, kinds, serials);
            }
        }

        /// <summary>
        /// Appends six floats per wisp, position then up, to the parallel lists; this is the stride
        /// Light reads when no current position is sent.
        /// </summary>
        private void Put(Pass pass, Vector3 where, Vector3 up, List<Vector3> placed, List<float> spots, List<byte> kinds, List<int> serials)
        {
            pass.Set++;
            placed.Add(where);
            spots.Add(where.x); spots.Add(where.y); spots.Add(where.z);
            spots.Add(up.x); spots.Add(up.y); spots.Add(up.z);
            kinds.Add(FinalAscentWispGift.Roll());
            serials.Add(FinalAscentShroomReaper.Ids(1));
        }

        /// <summary>
        /// One attempt: on success where and up hold the spot and its surface normal; each
        /// rejection bumps one counter on the pass.
        /// </summary>
        private static bool Hover(Sweep sweep, Pass pass, List<Character> all, List<Vector3> placed, out Vector3 where, out Vector3 up)
        {
            where = Vector3.zero;
            up = Vector3.up;
            Vector3 hub = all[Random.Range(0, all.Count)].Center;
            int solid = FinalAscentWisp.Solid;
            RaycastHit hit;
            // Close, tight and tall drop a ray straight down from a point beside a random player;
            // the other sweeps cast from a shell around the player in a random direction.
            if (sweep == Sweep.Close || sweep == Sweep.Tight || sweep == Sweep.Tall)
            {
                bool tight = sweep == Sweep.Tight;
                bool tall = sweep == Sweep.Tall;
                float near = tight ? TightNearest : tall ? TallNearest : CloseNearest;
                float reachMax = tight ? TightFurthest : tall ? TallFurthest : CloseFurthest;
                float angle = Random.Range(0f, Mathf.PI * 2f);
                // The square root of a uniform r² spreads points evenly over the ring's area:
                // close draws r² from 100 to 625, so r runs from 10 to 25 m.
                float reach = Mathf.Sqrt(Random.Range(near * near, reachMax * reachMax));
                // Tall starts from 30 m below to 40 m above the player, tight from 0 to 4 m above,
                // close from 0 to 12 m above.
                float lift = tall ? Random.Range(-TallBelow, TallAbove) : Random.Range(0f, tight ? 4f : 12f);
                Vector3 origin = hub + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * reach + Vector3.up * lift;
                if (!Physics.Raycast(origin, Vector3.down, out hit, tall ? TallDrop : CloseDrop, solid))
                {
                    // A tight ray that finds no ground is not a miss yet: Adrift judges the point
                    // in the air itself.
                    if (tight) return Adrift(pass, all, placed, hub, origin, out where, out up);
                    pass.Miss++;
                    return false;
                }
            }
            else
            {
                // Ring starts 20 to 60 m from the player in any direction, including below, and
                // feels 10 m; wide and far use their own ranges.
                float near = sweep == Sweep.Ring ? Nearest : sweep == Sweep.Wide ? WideNearest : FarNearest;
                float reachMax = sweep == Sweep.Ring ? Furthest : sweep == Sweep.Wide ? WideFurthest : FarFurthest;
                float feel = sweep == Sweep.Ring ? Feelers : sweep == Sweep.Wide ? WideFeelers : FarFeelers;
                if (!Physics.Raycast(hub + Random.onUnitSphere * Random.Range(near, reachMax), Random.onUnitSphere, out hit, feel, solid))
                {
                    pass.Miss++;
                    return false;
                }
            }
            if (!FinalAscentWisp.Allowed(hit.collider))
            {
                pass.Banned++;
                pass.Blame("verboten", hit.collider);
                return false;
            }
            Vector3 spot = hit.point + hit.normal * SureKeep;
            if (Spaced(Keep(sweep), pass, all, placed, spot)) return false;
            if (Cramped(pass, spot)) return false;
            RaycastHit cover;
            // Starts 0.15 m off the surface so the hit surface itself does not count; anything
            // solid between there and the spot rejects it.
            if (Physics.Linecast(hit.point + hit.normal * 0.15f, spot, out cover, solid))
            {
                pass.Hidden++;
                pass.Blame("verdeckt", cover.collider);
                return false;
            }
            Collider roof;
            // Ring spots are judged against the first surface found above them; the other sweeps
            // use the back-face test in Inside.
            if (sweep == Sweep.Ring ? UnderGround(spot, out roof) : Inside(spot, out roof))
            {
                pass.Buried++;
                pass.Blame("under terrain", roof);
                return false;
            }
            if (Wet(spot))
            {
                pass.Wet++;
                return false;
            }
            // Only close and tight spots need a clear line from the player they were drawn around.
            if ((sweep == Sweep.Close || sweep == Sweep.Tight) && Unseen(pass, hub, spot)) return false;
            where = spot;
            up = hit.normal;
            return true;
        }

        // A tight ray that found no ground: the spot in the air itself, if it is free and in sight.
        private static bool Adrift(Pass pass, List<Character> all, List<Vector3> placed, Vector3 hub, Vector3 air, out Vector3 where, out Vector3 up)
        {
            where = Vector3.zero;
            up = Vector3.up;
            if (Spaced(TightKeep, pass, all, placed, air) || Cramped(pass, air)) return false;
            Collider roof;
            if (Inside(air, out roof))
            {
                pass.Buried++;
                pass.Blame("under terrain", roof);
                return false;
            }
            if (Wet(air))
            {
                pass.Wet++;
                return false;
            }
            if (Unseen(pass, hub, air)) return false;
            where = air;
            return true;
        }

        /// <summary>
        /// Minimum distance from every player for each sweep; Tight is the only sweep that falls to
        /// the default.
        /// </summary>
        private static float Keep(Sweep sweep)
        {
            switch (sweep)
            {
                case Sweep.Ring: return Nearest;
                case Sweep.Wide: return WideNearest;
                case Sweep.Far: return FarNearest;
                case Sweep.Close: return CloseKeep;
                case Sweep.Tall: return TallKeep;
                default: return TightKeep;
            }
        }

        /// <summary>
        /// True rejects the spot; players are checked first, so a spot too near both a player and a
        /// wisp counts as Close only.
        /// </summary>
        private static bool Spaced(float keep, Pass pass, List<Character> all, List<Vector3> placed, Vector3 air)
        {
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i] != null && Vector3.Distance(all[i].Center, air) < keep)
                {
                    pass.Close++;
                    return true;
                }
            }
            for (int i = 0; i < placed.Count; i++)
            {
                // A spot 3 m from a placed wisp gives 9 < 16 and is rejected.
                if ((placed[i] - air).sqrMagnitude < Apart * Apart)
                {
                    pass.Crowd++;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Any solid within 0.9 m rejects the spot.
        /// </summary>
        private static bool Cramped(Pass pass, Vector3 air)
        {
            int solid = FinalAscentWisp.Solid;
            if (!Physics.CheckSphere(air, 0.9f, solid)) return false;
            pass.Cramped++;
            if (Physics.OverlapSphereNonAlloc(air, 0.9f, _blocker, solid) > 0)
                pass.Blame("no room", _blocker[0]);
            return true;
        }

        /// <summary>
        /// Any solid between the player's centre and the spot counts as no line of sight.
        /// </summary>
        private static bool Unseen(Pass pass, Vector3 hub, Vector3 air)
        {
            RaycastHit hit;
            if (!Physics.Linecast(hub, air, out hit, FinalAscentWisp.Solid)) return false;
            pass.Blind++;
            pass.Blame("no line of sight", hit.collider);
            return true;
        }

        /// <summary>
        /// The ray starts 50 m above and runs 100 m down; if the first solid surface lies more than
        /// 0.3 m above the spot, the spot is underground. A spot at y 10 under a surface at 10.5 is
        /// buried, since 10 &lt; 10.2.
        /// </summary>
        private static bool UnderGround(Vector3 air, out Collider roof)
        {
            roof = null;
            RaycastHit hit;
            if (Physics.Raycast(air + Vector3.up * 50f, Vector3.down, out hit, 100f, FinalAscentWisp.Solid) && air.y < hit.point.y - 0.3f)
            {
                roof = hit.collider;
                return true;
            }
            return false;
        }

        // Inside a collider: an upward ray meets a back face first.
        private static bool Inside(Vector3 air, out Collider roof)
        {
            roof = null;
            int solid = FinalAscentWisp.Solid;
            // queriesHitBackfaces is a global Physics setting, so its old value is put back in the
            // finally.
            bool backfaces = Physics.queriesHitBackfaces;
            try
            {
                Physics.queriesHitBackfaces = true;
                RaycastHit any;
                // Nothing above within Lookup, counting back faces, means the spot is in the open.
                if (!Physics.Raycast(air, Vector3.up, out any, Lookup, solid, QueryTriggerInteraction.Ignore)) return false;
                Physics.queriesHitBackfaces = false;
                RaycastHit front;
                // If a front-face-only ray finds the same collider at about the same distance, the
                // first surface was a front face and the spot is outside; otherwise a back face
                // came first and the spot is inside.
                if (Physics.Raycast(air, Vector3.up, out front, Lookup, solid, QueryTriggerInteraction.Ignore) && front.collider == any.collider && Mathf.Abs(front.distance - any.distance) < 0.05f)
                    return false;
                roof = any.collider;
                return true;
            }
            finally
            {
                Physics.queriesHitBackfaces = backfaces;
            }
        }

        private static bool Wet(Vector3 air)
        {
            // The ray starts 100 m up and runs 100 m down to the spot's height, so water anywhere
            // above the spot within that height rejects it.
            return Physics.Raycast(air + Vector3.up * 100f, Vector3.down, 100f, WaterMask, QueryTriggerInteraction.Collide);
        }

        private static List<Character> Living()
        {
            List<Character> all = PlayerHandler.GetAllPlayerCharacters();
            List<Character> alive = new List<Character>();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                // Skips null characters, characters without data, and dead ones.
                if (c != null && c.data != null && !c.data.dead) alive.Add(c);
            }
            return alive;
        }

        /// <summary>
        /// Builds wisps from packed arrays; a perma set first puts out the old ones, even when the
        /// new arrays turn out empty or malformed.
        /// </summary>
        internal static void Light(float[] spots, byte[] kinds, int[] serials)
        {
            if (FinalAscentPerma.Is(PermaKey)) Douse();
            // Needs a serial for each kind and at least six floats per kind, or nothing is lit.
            if (spots == null || kinds == null || serials == null || kinds.Length == 0 || serials.Length < kinds.Length || spots.Length < kinds.Length * 6) return;
            if (_instance != null)
            {
                // Restarts this client's perma and Grace clocks as if it had thrown the set
                // itself.
                _instance._thrown = true;
                _instance._threw = Time.unscaledTime;
            }
            // Four wisps with 36 floats use stride 9 (CatchUp's layout); with 24 floats, stride 6
            // (Put's layout).
            int stride = spots.Length >= kinds.Length * 9 ? 9 : 6;
            for (int i = 0; i < kinds.Length; i++)
            {
                // A serial already lit is skipped, so repeated deliveries do not double a wisp.
                if (Find(serials[i]) != null) continue;
                int at = i * stride;
                Vector3 where = new Vector3(spots[at], spots[at + 1], spots[at + 2]);
                Vector3 up = new Vector3(spots[at + 3], spots[at + 4], spots[at + 5]);
                FinalAscentWisp one = FinalAscentWisp.Make(where, up, kinds[i], serials[i]);
                // Only the nine-float layout carries a current position to move the new wisp to.
                if (one != null && stride == 9) one.Arrive(new Vector3(spots[at + 6], spots[at + 7], spots[at + 8]));
                if (one != null) _lit.Add(one);
            }
        }

        /// <summary>
        /// Counters for one pass of one search, read only by the warning in Cast.
        /// </summary>
        private sealed class Pass
        {
            internal readonly string Name;
            internal int Tried;
            internal int Set;
            internal int Miss;
            internal int Banned;
            internal int Cramped;
            internal int Hidden;
            internal int Buried;
            internal int Wet;
            internal int Close;
            internal int Crowd;
            internal int Blind;
            internal int Forced;
            private Dictionary<string, int> _culprits;

            internal Pass(string name)
            {
                Name = name;
            }

            /// <summary>
            /// Keys combine the reason with the collider's parent and name, so the same object hit
            /// for different reasons is counted apart.
            /// </summary>
            internal void Blame(string why, Collider what)
            {
                if (what == null) return;
                if (_culprits == null) _culprits = new Dictionary<string, int>();
                Transform parent = what.transform.parent;
                string key = why + " '" + (parent != null ? parent.name + "/" : "") + what.name + "'";
                int n;
                _culprits.TryGetValue(key, out n);
                _culprits[key] = n + 1;
            }

            /// <summary>
            /// Lists only the reasons that occurred, then the most-blamed key; on a tie the first
            /// key met in dictionary order stays.
            /// </summary>
            internal string Report()
            {
                StringBuilder line = new StringBuilder();
                line.Append(Name).Append(": ").Append(Tried).Append(" attempts, ").Append(Set).Append(" placed");
                Reason(line, Miss, "no hit");
                Reason(line, Banned, "banned surface");
                Reason(line, Cramped, "no room");
                Reason(line, Hidden, "surface hidden");
                Reason(line, Buried, "under terrain/in rock");
                Reason(line, Wet, "underwater");
                Reason(line, Close, "too close to players");
                Reason(line, Crowd, "too close to the next wisp");
                Reason(line, Blind, "no line of sight from the player");
                Reason(line, Forced, "placed without check");
                if (_culprits != null && _culprits.Count > 0)
                {
                    string worst = null;
                    int most = 0;
                    foreach (KeyValuePair<string, int> pair in _culprits)
                    {
                        if (pair.Value > most)
                        {
                            most = pair.Value;
                            worst = pair.Key;
                        }
                    }
                    line.Append(" (mostly ").Append(worst).Append(' ').Append(most).Append("x)");
                }
                return line.ToString();
            }

            private static void Reason(StringBuilder line, int count, string what)
            {
                if (count > 0) line.Append(", ").Append(count).Append(' ').Append(what);
            }
        }

        /// <summary>
        /// Hover uses the sweep to pick its geometry and Keep uses it to pick the player distance.
        /// </summary>
        private enum Sweep
        {
            Ring,
            Wide,
            Close,
            Tight,
            Far,
            Tall
        }
    }
}
