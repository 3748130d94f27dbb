/*
 * Darkens the scene and scatters glowing wisps around the living players, with the master client
 * deciding where they go and every copy building them. Update fades a global exposure volume in
 * and out through Lift. On the master it also starts the searches: the first load, a perma reload
 * every minute, swarm top-ups, and the automatic end once no wisp is left. A search is a
 * coroutine: Cast runs ray-checked Search passes through Hover, then Ensure fills the rest, all
 * adding to shared lists of positions, kinds and serials. The result is broadcast by RPC, or lit
 * directly offline, and Light builds the wisps into the static _lit list that Douse, Find and
 * CatchUp read. Busy keeps two searches from overlapping.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace TrueFinalAscent
{
    // Will-o'-Wisps weather: while it runs, a global volume dims the
    // scene and the master places glowing wisps around the living
    // players. Every spot is ray-checked: no water, nothing buried in
    // terrain or rock, no banned surface, nothing too close to a player
    // or another wisp, and for the close passes a line of sight from the
    // player. What the checked passes cannot fill is made up by a
    // stopgap right above a player.
    // Network: the master sends one list per wave; a player arriving
    // later is caught up by the master.
    internal sealed class FinalAscentWisps : MonoBehaviour
    {
        const string Tag = "[FinalAscent]";
        // Exposure drop: full by day, less at night.
        const float DimDay = 1.8f;
        const float DimNight = 1.0f;
        /// <summary>
        /// Lift moves by deltaTime / FadeSeconds, so a full fade from 0 to 1 takes 5 seconds; Run
        /// also delays the first load by this plus 2 seconds.
        /// </summary>
        const float FadeSeconds = 5f;
        /// <summary>
        /// Base wisp counts per weather level, used by BaseLights as the fallback when the weather
        /// API gives no "count".
        /// </summary>
        const int Lights = 8;
        const int LightsRelaxed = 10;
        const int LightsExtreme = 6;
        const int LightsImpossible = 6;
        // One more wisp per player from the third on.
        const int FreeHeads = 2;
        /// <summary>
        /// Used both as the weather API key and as the key checked by FinalAscentPerma.Is.
        /// </summary>
        internal const string Key = "wisps";
        // Perma: a fresh load every minute, the old ones go out.
        const float LoadEvery = 60f;
        const string PermaKey = "wisps";
        /// <summary>
        /// Numbers the perma loads in the log; Run(true) resets it.
        /// </summary>
        int _loads;
        /// <summary>
        /// Ring pass: a start point 20 to 60 m from a player in any direction, then a feeler ray of
        /// Feelers metres in a random direction; TriesRing attempts per wanted wisp.
        /// </summary>
        internal const float Nearest = 20f;
        internal const float Furthest = 60f;
        const float Feelers = 10f;
        const int TriesRing = 40;

        /// <summary>
        /// Wide pass: the same feeler style as the ring, but with a wider shell and longer rays.
        /// </summary>
        const int TriesWide = 40;
        const float WideNearest = 10f;
        const float WideFurthest = 90f;
        const float WideFeelers = 25f;
        /// <summary>
        /// Close pass: a drop probe 10 to 25 m out horizontally and 0 to 12 m up, cast down up to
        /// CloseDrop.
        /// </summary>
        const int TriesClose = 30;
        const float CloseNearest = 10f;
        const float CloseFurthest = 25f;
        /// <summary>
        /// Tight pass: a drop probe 4 to 10 m out and 0 to 4 m up; a miss below becomes a floating
        /// spot (Adrift).
        /// </summary>
        const int TriesTight = 20;
        const float TightNearest = 4f;
        const float TightFurthest = 10f;
        const float CloseDrop = 40f;
        /// <summary>
        /// Minimum distance to any player for close spots (CloseKeep) and tight spots (TightKeep).
        /// </summary>
        const float CloseKeep = 9f;
        const float TightKeep = 3.5f;
        /// <summary>
        /// Far pass: the feeler style again, reaching up to 150 m.
        /// </summary>
        const int TriesFar = 40;
        const float FarNearest = 10f;
        const float FarFurthest = 150f;
        const float FarFeelers = 40f;
        /// <summary>
        /// Tall pass: a drop probe 6 to 40 m out, from 30 m below to 40 m above the player, with a
        /// ray up to 120 m long.
        /// </summary>
        const int TriesTall = 40;
        const float TallNearest = 6f;
        const float TallFurthest = 40f;
        const float TallBelow = 30f;
        const float TallAbove = 40f;
        const float TallDrop = 120f;
        const float TallKeep = 5f;
        // Stopgap: right above a player, checked until its tries run
        // out, then placed without check.
        const int TriesSure = 20;
        /// <summary>
        /// Stopgap spots lie 2 to 6 m out and 1.5 to 3 m above the player's center. SureKeep is
        /// also how far Hover lifts a resting point off the hit surface.
        /// </summary>
        const float SureNearest = 2f;
        const float SureFurthest = 6f;
        const float SureKeep = 1.5f;
        /// <summary>
        /// Minimum spacing between wisps, compared as a squared distance in Spaced.
        /// </summary>
        const float Apart = 4f;
        const float Lookup = 120f;
        /// <summary>
        /// Kind byte given to every wisp placed while a swarm runs, in place of a gift roll.
        /// </summary>
        const byte SwarmKind = 8;

        /// <summary>
        /// Target of the fade and the gate for every master action in Update; only Run sets it.
        /// </summary>
        internal static bool Wanted;
        internal static float Lift;
        /// <summary>
        /// Created lazily by Run so the static API has a component to run Update and coroutines on.
        /// </summary>
        static FinalAscentWisps _instance;
        Volume _blind;
        ColorAdjustments _crush;
        /// <summary>
        /// Unscaled time at which the master makes the first load.
        /// </summary>
        float _when;
        /// <summary>
        /// Whether a load has gone out; Light also sets it when a full load arrives.
        /// </summary>
        bool _thrown;
        /// <summary>
        /// Time of the last load, measured for LoadEvery and Grace.
        /// </summary>
        float _threw;
        /// <summary>
        /// After a load, an empty _lit only ends the weather once 3 seconds have passed, giving a
        /// sent wave time to come back through Light.
        /// </summary>
        const float Grace = 3f;
        // Bounded time budget: a search yields a frame every slice of
        // attempts, and a search older than ten seconds no longer counts
        // as busy.
        const int SearchSlice = 150;
        const float SearchStale = 10f;
        /// <summary>
        /// Set while Searching runs. Busy ignores it after SearchStale so a search that never
        /// clears it cannot block later ones.
        /// </summary>
        bool _searching;
        float _searchSince;
        /// <summary>
        /// Attempt counter for Spent; Cast resets it at the start of each search.
        /// </summary>
        int _spent;
        // Dims by daylight: DimDay near noon, DimNight at night; no
        // DayNightManager in the scene counts as day.
        internal static float Dim {
            // Example: isDay 0.5 gives Lerp(1.0, 1.8, 0.5) = 1.4, then scaled by DimScale. Update
            // writes the negative as postExposure in stops.
            get {
                var dns = DayNightManager.instance;
                float daylight = dns != null ? Mathf.Clamp01(dns.isDay) : 1f;
                return Mathf.Lerp(DimNight, DimDay, daylight) * FinalAscentWispSwarm.DimScale;
            }
        }
        /// <summary>
        /// Linear brightness factor of a Dim-stop drop; for example, Dim 1.8 gives about 3.48.
        /// </summary>
        internal static float Gain { get { return Mathf.Pow(2f, Dim); } }
        // Per-level base, overridable by the weather API's "count".
        static int BaseLights()
        {
            // The level picks the fallback, and an explicit "count" in the weather API overrides
            // it.
            int fallback;
            ApoLevel lvl = FinalAscentWeatherApi.Level(Key);
            if (lvl == ApoLevel.Relaxed) fallback = LightsRelaxed;
            else if (lvl == ApoLevel.Extreme) fallback = LightsExtreme;
            else if (lvl == ApoLevel.Impossible) fallback = LightsImpossible;
            else fallback = Lights;
            return FinalAscentWeatherApi.I(Key, "count", fallback);
        }
        /// <summary>
        /// Example: a base of 8 with 5 player characters gives 8 + (5 - 2) = 11 before
        /// FinalAscentWispSwarm.Count. Heads counts every character in the list, dead or alive.
        /// </summary>
        static int LightsNow(out int heads)
        {
            heads = PlayerHandler.GetAllPlayerCharacters().Count;
            // An explicit count of zero or less turns placement off entirely, whatever the level
            // or player count.
            if (FinalAscentWeatherApi.Has(Key, "count") && FinalAscentWeatherApi.I(Key, "count", 0) <= 0)
                return 0;
            return FinalAscentWispSwarm.Count(BaseLights() + Mathf.Max(0, heads - FreeHeads));
        }
        internal static bool Full { get { return Lift >= 1f; } }

        // Lit or doused by the console.
        internal static void Run(bool on)
        {
            // Called on both lighting and dousing, before the instance even exists.
            FinalAscentWispSwarm.Begin(on);
            // Created on first use so the flag has a component to act on.
            if (on && _instance == null)
            {
                var node = new GameObject("FA_Wisps");
                Object.DontDestroyOnLoad(node);
                _instance = node.AddComponent<FinalAscentWisps>();
            }
            Wanted = on;
            // Dousing before anything was ever lit has no instance and nothing to clear.
            if (_instance == null) return;
            if (on)
            {
                // First load 7 seconds out, which is after the 5-second fade-in has finished.
                _instance._when = Time.unscaledTime + FadeSeconds + 2f;
                _instance._thrown = false;
                _instance._loads = 0;
                Plugin.Log.LogInfo(Tag + " Will-o'-Wisps level " + FinalAscentWeatherApi.Level(Key) + ": " + BaseLights()
                    + " wisps, +1 per player from the third"
                    + (FinalAscentWispGift.Veiled ? ", all look white - the gift is still rolled" : "") + ".");
            }
            else Douse();
        }

        static void Snuff()
        {
            Plugin.Log.LogInfo("[FinalAscent] Will-o'-Wisps: no light left - the weather ends by itself.");
            FinalAscentWeatherApi.StopKey(Key, "last wisp");
        }
        /// <summary>
        /// The master reports the whole set as a single event 209 with its count before the wisps
        /// fade. Clear then drops every reference, so a later load starts from an empty list.
        /// </summary>
        static void Douse()
        {
            // One event for the whole set.
            if (PhotonNetwork.IsMasterClient && _lit.Count > 0) FinalAscentWeatherApi.Deed(Key, 209, _lit.Count);
            for (int i = _lit.Count - 1; i >= 0; i--)
                if (_lit[i] != null) _lit[i].Fade();
            _lit.Clear();
        }
        internal static void Forget(FinalAscentWisp one)
        {
            _lit.Remove(one);
        }
        // A player arriving later: all lit wisps that are not going out
        // are sent in one RPC aimed at that player.
        internal static int CatchUp(PhotonView via, Photon.Realtime.Player to)
        {
            var data = new List<float>();
            var kinds = new List<byte>();
            var serials = new List<int>();
            for (int i = 0; i < _lit.Count; i++)
            {
                FinalAscentWisp one = _lit[i];
                if (one == null || one.Going) continue;
                data.Add(one.Where.x);
                data.Add(one.Where.y);
                data.Add(one.Where.z);
                data.Add(one.Up.x);
                data.Add(one.Up.y);
                data.Add(one.Up.z);
                data.Add(one.Now.x);
                data.Add(one.Now.y);
                data.Add(one.Now.z);
                kinds.Add(one.Kind);
                serials.Add(one.Serial);
            }
            if (kinds.Count > 0)
                via.RPC("RPC_FinalAscentWisps", to,
                    data.ToArray(), kinds.ToArray(), serials.ToArray());
            return kinds.Count;
        }
        /// <summary>
        /// Linear search by serial; Light uses it to skip wisps that are already lit.
        /// </summary>
        internal static FinalAscentWisp Find(int serial)
        {
            for (int i = 0; i < _lit.Count; i++)
                if (_lit[i] != null && _lit[i].Serial == serial) return _lit[i];
            return null;
        }

        /// <summary>
        /// The fade and the volume run on every copy; the load branches run on the master only. In
        /// the else-if chain, a due perma reload comes first; swarm waves come only when it is not
        /// due; the end check needs no perma; the first load needs nothing thrown yet.
        /// </summary>
        void Update()
        {
            // At 60 fps each frame moves Lift by 1/300, reaching 1 after 5 seconds.
            Lift = Mathf.MoveTowards(Lift, Wanted ? 1f : 0f, Time.deltaTime / FadeSeconds);
            // The volume is built only once there is something to show.
            if (_blind == null && Lift > 0f) Shutter();
            if (_blind != null)
            {
                _blind.weight = Lift;
                // A volume at zero weight is deactivated so it takes no part in blending.
                _blind.gameObject.SetActive(Lift > 0f);
            }
            // Refreshed every frame because Dim follows the time of day.
            if (_crush != null) _crush.postExposure.value = -Dim;

            // Perma: a fresh load every minute, master only.
            bool setOut = FinalAscentPerma.Is(Key);
            // A perma reload is a full Kindle; Light with more false then douses the old set on
            // every copy before lighting the new one.
            if (_thrown && Wanted && PhotonNetwork.IsMasterClient && setOut && !Busy
                && Time.unscaledTime - _threw >= LoadEvery)
            {
                _threw = Time.unscaledTime;
                Kindle();
            }
            // Swarm: waves until their budget is spent - never douses,
            // never reloads.
            else if (_thrown && Wanted && PhotonNetwork.IsMasterClient && !Busy
                && FinalAscentWispSwarm.Swarming)
            {
                // The swarm decides from the live count whether a wave is due and how large it is.
                // A wave only adds wisps.
                if (FinalAscentWispSwarm.Due(_lit.Count))
                {
                    int heads;
                    int wave = FinalAscentWispSwarm.Wave(_lit.Count, LightsNow(out heads));
                    if (wave > 0) Kindle(wave);
                }
            }
            // Not perma and no wisp left: the weather ends by itself.
            else if (_thrown && Wanted && PhotonNetwork.IsMasterClient && !setOut
                && !Busy && _lit.Count == 0 && Time.unscaledTime - _threw > Grace)
                Snuff();
            else if (!_thrown && Wanted && PhotonNetwork.IsMasterClient && Time.unscaledTime >= _when)
            {
                _thrown = true;
                _threw = Time.unscaledTime;
                Kindle();
            }
        }

        /// <summary>
        /// Builds a global Volume with a ColorAdjustments override at priority 900 and weight 0;
        /// Update raises the weight. The layer is copied from PostHandler's volume so the same
        /// camera volume mask picks it up.
        /// </summary>
        void Shutter()
        {
            var object_ = new GameObject("FA_WispDim");
            object_.transform.SetParent(transform, false);
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.name = "FA_WispDim";
            var colours = profile.Add<ColorAdjustments>(false);
            colours.postExposure.overrideState = true;
            colours.postExposure.value = -Dim;
            _crush = colours;
            var sun = UnityEngine.Object.FindObjectOfType<PostHandler>();
            if (sun != null && sun.volume != null) object_.layer = sun.volume.gameObject.layer;
            var volume = object_.AddComponent<Volume>();
            volume.isGlobal = true;
            volume.priority = 900f;
            volume.weight = 0f;
            volume.sharedProfile = profile;
            _blind = volume;
        }

        static readonly int WaterMask = LayerMask.GetMask("Water");
        /// <summary>
        /// Every wisp lit on this copy; static, so Douse, CatchUp and Light work without the
        /// instance.
        /// </summary>
        static readonly List<FinalAscentWisp> _lit = new List<FinalAscentWisp>();
        /// <summary>
        /// Matches characters destroyed since the snapshot, using Unity's null comparison.
        /// </summary>
        static readonly System.Predicate<Character> Departed = (Character c) => { return c == null; };

        bool Busy { get { return _searching && Time.unscaledTime - _searchSince < SearchStale; } }

        /// <summary>
        /// more 0 asks for a full load from LightsNow; more above 0 asks for a top-up of exactly
        /// that many.
        /// </summary>
        void Kindle(int more = 0)
        {
            if (Busy) return;
            StartCoroutine(Searching(more));
        }

        /// <summary>
        /// The finally block clears the flag when Cast ends or throws.
        /// </summary>
        IEnumerator Searching(int more)
        {
            _searching = true;
            _searchSince = Time.unscaledTime;
            try { yield return Cast(more); }
            finally { _searching = false; }
        }

        // True once every SearchSlice attempts: time to yield a frame.
        bool Spent()
        {
            if (++_spent < SearchSlice) return false;
            _spent = 0;
            return true;
        }

        IEnumerator Cast(int more)
        {
            _spent = 0;
            // Snapshot of living players; the passes prune it of destroyed characters after each
            // yield.
            var upright = Living();
            if (upright.Count == 0)
            {
                Plugin.Log.LogWarning(Tag + " Will-o'-Wisps: no living player - no spot searched.");
                yield break;
            }
            int before = _lit.Count;
            bool onTerror = FinalAscentPerma.Is(Key);
            int heads;
            int picked = LightsNow(out heads);
            if (more > 0) picked = more;
            // Six floats per wisp: the position, then the up vector.
            var spots = new List<float>(picked * 6);
            var kinds = new List<byte>(picked);
            var serials = new List<int>(picked);
            var placed = new List<Vector3>(picked);
            if (more > 0) // a top-up is spaced against the live wisps
                for (int i = 0; i < _lit.Count; i++)
                    if (_lit[i] != null) placed.Add(_lit[i].Now);
            // Pass names only label the log report.
            var near = new Pass("ring " + Nearest.ToString("0") + "-" + Furthest.ToString("0") + " m");
            var wide = new Pass("wide " + WideNearest.ToString("0") + "-" + WideFurthest.ToString("0") + " m");
            var close = new Pass("close " + CloseNearest.ToString("0") + "-" + CloseFurthest.ToString("0") + " m");
            var tight = new Pass("tight " + TightNearest.ToString("0") + "-" + TightFurthest.ToString("0") + " m");
            var far = new Pass("far " + FarNearest.ToString("0") + "-" + FarFurthest.ToString("0") + " m");
            var tall = new Pass("tall " + TallNearest.ToString("0") + "-" + TallFurthest.ToString("0")
                + " m, -" + TallBelow.ToString("0") + "/+" + TallAbove.ToString("0") + " m");
            var forced = new Pass("stopgap");
            // At an airport only the close and tight passes run before
            // the stopgap.
            bool atAirport = FinalAscentPlace.AtAirport();
            if (!atAirport)
            {
                // Every pass shares the same lists and stops once kinds holds picked entries, so
                // later passes only fill what earlier ones left. Example: picked 10 gives the ring
                // up to 400 attempts.
                yield return Search(Sweep.Ring, near, picked * TriesRing, upright, placed, spots, kinds, serials, picked);
                yield return Search(Sweep.Wide, wide, picked * TriesWide, upright, placed, spots, kinds, serials, picked);
            }
            yield return Search(Sweep.Close, close, picked * TriesClose, upright, placed, spots, kinds, serials, picked);
            yield return Search(Sweep.Tight, tight, picked * TriesTight, upright, placed, spots, kinds, serials, picked);
            if (!atAirport)
            {
                yield return Search(Sweep.Far, far, picked * TriesFar, upright, placed, spots, kinds, serials, picked);
                yield return Search(Sweep.Tall, tall, picked * TriesTall, upright, placed, spots, kinds, serials, picked);
            }
            // The stopgap always runs last and fills whatever is still missing.
            yield return Ensure(forced, upright, placed, spots, kinds, serials, picked);
            // Yields have passed since the start, so the result is dropped if the weather went
            // off, this copy stopped being master, or no player is left.
            if (!Wanted || !PhotonNetwork.IsMasterClient || upright.Count == 0) yield break;
            if (near.Set < picked && !atAirport)
                Plugin.Log.LogWarning(string.Format(
                    "{0} Will-o'-Wisps: the ring gave only {1} of {2}, the fallbacks filled the rest - ",
                    Tag, near.Set, picked) + near.Report()
                    + (wide.Tried > 0 ? "; " + wide.Report() : "")
                    + (close.Tried > 0 ? "; " + close.Report() : "")
                    + (tight.Tried > 0 ? "; " + tight.Report() : "")
                    + (far.Tried > 0 ? "; " + far.Report() : "")
                    + (tall.Tried > 0 ? "; " + tall.Report() : "")
                    + (forced.Tried > 0 ? "; " + forced.Report() : "") + ".");
            // The breakdown appears only when the ring did not place every wisp.
            string mode = near.Set < kinds.Count
                ? string.Format(", of which {0} in the ring, {1} wide, {2} close, {3} tight, ", near.Set, wide.Set, close.Set, tight.Set)
                  + string.Format("{0} far, {1} tall, {2} stopgap ({3} unchecked)", far.Set, tall.Set, forced.Set, forced.Forced)
                : "";
            // An empty top-up or empty non-perma load ends quietly. An empty perma load still goes
            // out so Light douses the old set.
            if (kinds.Count == 0 && (!onTerror || more > 0)) yield break;
            if (more > 0)
                Plugin.Log.LogInfo(string.Format(
                    "{0} Wisp Swarm: a wave of {1} of {2}{3} joins {4} lit.",
                    Tag, kinds.Count, picked, mode, _lit.Count));
            else if (onTerror)
            {
                _loads++;
                Plugin.Log.LogInfo(string.Format("{0} Perma weather Will-o'-Wisps: load {1} - {2} of {3} ",
                    Tag, _loads, kinds.Count, picked)
                    + string.Format("placed{0} ({1} players, level {2}), ",
                        mode, heads, FinalAscentWeatherApi.Level(Key))
                    + string.Format("{0} old ones went out, next in {1:0}s.", before, LoadEvery));
            }
            else
                Plugin.Log.LogInfo(string.Format("{0} Will-o'-Wisps: {1} of {2} placed{3} ",
                    Tag, kinds.Count, picked, mode)
                    + string.Format("({0} players, level {1}).", heads, FinalAscentWeatherApi.Level(Key)));
            // In a room the wave goes out to everyone over the local
            // character's view; otherwise it is lit here directly.
            PhotonView v = Character.localCharacter != null && Character.localCharacter.refs != null
                ? Character.localCharacter.refs.view : null;
            // RpcTarget.All includes the master, so it lights its own wave through the RPC like
            // everyone else.
            if (v != null && PhotonNetwork.InRoom)
                v.RPC(more > 0 ? "RPC_FinalAscentWispsMore" : "RPC_FinalAscentWisps", RpcTarget.All,
                    spots.ToArray(), kinds.ToArray(), serials.ToArray());
            else
                Light(spots.ToArray(), kinds.ToArray(), serials.ToArray(), more > 0);
        }

        /// <summary>
        /// Every attempt counts against the budget, placed or rejected. The loop ends when enough
        /// are placed, the budget is spent, or no player is left.
        /// </summary>
        IEnumerator Search(Sweep sweep, Pass pass, int budget, List<Character> upright,
            List<Vector3> placed, List<float> spots, List<byte> kinds, List<int> serials,
            int want)
        {
            while (kinds.Count < want && pass.Tried < budget && upright.Count > 0)
            {
                // After a frame break, players who left are dropped; with none left the pass
                // stops.
                if (Spent()) { yield return null; upright.RemoveAll(Departed); if (upright.Count == 0) yield break; }
                pass.Tried++;
                Vector3 where, up;
                if (!Hover(sweep, pass, upright, placed, out where, out up)) continue;
                Put(pass, where, up, placed, spots, kinds, serials);
            }
        }

        // Whatever is still missing: floaters right above some player,
        // checked while the tries last, then placed without check.
        IEnumerator Ensure(Pass pass, List<Character> upright,
            List<Vector3> placed, List<float> spots, List<byte> kinds, List<int> serials,
            int want)
        {
            // Checked tries come to 20 per missing wisp; for example, 3 missing gives 60. Every
            // try after that is placed unchecked, so the loop ends as long as a player remains.
            int at = (want - kinds.Count) * TriesSure;
            while (kinds.Count < want && upright.Count > 0)
            {
                if (Spent()) { yield return null; upright.RemoveAll(Departed); if (upright.Count == 0) yield break; }
                Vector3 hub = upright[Random.Range(0, upright.Count)].Center;
                float angle = Random.Range(0f, Mathf.PI * 2f);
                Vector3 air = hub + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle))
                    * Random.Range(SureNearest, SureFurthest)
                    + Vector3.up * Random.Range(SureKeep, 3f);
                pass.Tried++;
                if (pass.Tried <= at)
                {
                    // Only player and wisp spacing, room and burial are checked here; water and
                    // line of sight are not.
                    if (Spaced(SureKeep, pass, upright, placed, air) || Cramped(pass, air)) continue;
                    Collider roof;
                    if (Inside(air, out roof))
                    {
                        pass.Buried++;
                        pass.Blame("under terrain", roof);
                        continue;
                    }
                }
                else pass.Forced++;
                // Stopgap wisps always face straight up.
                Put(pass, air, Vector3.up, placed, spots, kinds, serials);
            }
        }

        /// <summary>
        /// Records one accepted spot in every shared list, so later spacing checks see it. The
        /// serial comes from FinalAscentShroomReaper.Ids(1).
        /// </summary>
        void Put(Pass pass, Vector3 where, Vector3 up,
            List<Vector3> placed, List<float> spots, List<byte> kinds, List<int> serials)
        {
            pass.Set++;
            placed.Add(where);
            spots.Add(where.x); spots.Add(where.y); spots.Add(where.z);
            spots.Add(up.x); spots.Add(up.y); spots.Add(up.z);
            kinds.Add(FinalAscentWispSwarm.Swarming ? SwarmKind : FinalAscentWispGift.Roll());
            serials.Add(FinalAscentShroomReaper.Ids(1));
        }

        /// <summary>
        /// Close, Tight and Tall drop a ray from a point near the player. Ring, Wide and Far fire a
        /// random ray from a point on a shell around the player. Either hit is then checked for
        /// surface, spacing, room, visibility, burial and water.
        /// </summary>
        static bool Hover(Sweep sweep, Pass pass, List<Character> all,
            List<Vector3> placed, out Vector3 where, out Vector3 up)
        {
            where = Vector3.zero;
            up = Vector3.up;
            // Each attempt centers on a random living player.
            Vector3 hub = all[Random.Range(0, all.Count)].Center;
            int solid = FinalAscentWisp.Solid;
            RaycastHit ray;
            if (sweep == Sweep.Close || sweep == Sweep.Tight || sweep == Sweep.Tall)
            {
                bool narrow = sweep == Sweep.Tight;
                bool tall = sweep == Sweep.Tall;
                float nearest = narrow ? TightNearest : tall ? TallNearest : CloseNearest;
                float furthest = narrow ? TightFurthest : tall ? TallFurthest : CloseFurthest;
                float angle = Random.Range(0f, Mathf.PI * 2f);
                // Taking the square root of a uniform squared radius spreads spots evenly over the
                // ring's area. Example: close draws r² from 100 to 625, so r lies between 10 and
                // 25.
                float dist = Mathf.Sqrt(Random.Range(nearest * nearest, furthest * furthest));
                float rise = tall ? Random.Range(-TallBelow, TallAbove) : Random.Range(0f, narrow ? 4f : 12f);
                Vector3 cast = hub + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * dist
                    + Vector3.up * rise;
                if (!Physics.Raycast(cast, Vector3.down, out ray, tall ? TallDrop : CloseDrop, solid))
                {
                    // Only the tight pass turns a miss below into a floating spot.
                    if (narrow) return Adrift(pass, all, placed, hub, cast, out where, out up);
                    pass.Miss++;
                    return false;
                }
            }
            else
            {
                float nearest = sweep == Sweep.Wide ? WideNearest : sweep == Sweep.Ring ? Nearest : FarNearest;
                float furthest = sweep == Sweep.Wide ? WideFurthest : sweep == Sweep.Ring ? Furthest : FarFurthest;
                float feelers = sweep == Sweep.Wide ? WideFeelers : sweep == Sweep.Ring ? Feelers : FarFeelers;
                // Start point at a random distance in any direction, including below the player,
                // then a feeler ray in another random direction.
                if (!Physics.Raycast(hub + Random.onUnitSphere * Random.Range(nearest, furthest),
                    Random.onUnitSphere, out ray, feelers, solid))
                {
                    pass.Miss++;
                    return false;
                }
            }
            // A hit on a surface Allowed rejects is blamed on that collider.
            if (!FinalAscentWisp.Allowed(ray.collider))
            {
                pass.Banned++;
                pass.Blame("verboten", ray.collider);
                return false;
            }
            // The resting point sits 1.5 m off the surface along its normal.
            Vector3 where_ = ray.point + ray.normal * SureKeep;
            if (Spaced(Keep(sweep), pass, all, placed, where_)) return false;
            if (Cramped(pass, where_)) return false;
            // The hit surface must see the resting point.
            RaycastHit seen;
            // Starts 0.15 m off the surface so the line does not begin inside the collider it hit.
            if (Physics.Linecast(ray.point + ray.normal * 0.15f, where_, out seen, solid))
            {
                pass.Hidden++;
                pass.Blame("verdeckt", seen.collider);
                return false;
            }
            Collider roof;
            // The ring rejects any solid overhead; the other passes reject only spots inside
            // geometry or under a closed roof.
            if (sweep == Sweep.Ring
                ? UnderGround(where_, out roof) : Inside(where_, out roof))
            {
                pass.Buried++;
                pass.Blame("under terrain", roof);
                return false;
            }
            if (Wet(where_)) { pass.Wet++; return false; }
            // Close and tight spots also need a clear line from the player's center.
            if (sweep == Sweep.Close || sweep == Sweep.Tight)
                if (Unseen(pass, hub, where_)) return false;
            where = where_;
            // The wisp's up vector is the hit surface's normal.
            up = ray.normal;
            return true;
        }

        // A tight probe that hit nothing below: the point floats in the
        // air, under the same spacing and ground rules.
        static bool Adrift(Pass pass, List<Character> all, List<Vector3> placed,
            Vector3 hub, Vector3 air, out Vector3 where, out Vector3 up)
        {
            where = Vector3.zero;
            up = Vector3.up;
            // Held to the tight spacing from players; the spot keeps Vector3.up.
            if (Spaced(TightKeep, pass, all, placed, air) || Cramped(pass, air)) return false;
            Collider roof;
            if (Inside(air, out roof)) { pass.Buried++; pass.Blame("under terrain", roof); return false; }
            if (Wet(air)) { pass.Wet++; return false; }
            if (Unseen(pass, hub, air)) return false;
            where = air;
            return true;
        }

        /// <summary>
        /// Ring keeps 20 m from players, Wide and Far 10, Close 9, Tall 5, and Tight (the remaining
        /// case) 3.5.
        /// </summary>
        static float Keep(Sweep sweep)
        {
            return sweep == Sweep.Ring ? Nearest : sweep == Sweep.Wide ? 10f
                : sweep == Sweep.Far ? 10f
                : sweep == Sweep.Close ? CloseKeep : sweep == Sweep.Tall ? TallKeep : TightKeep;
        }

        /// <summary>
        /// Players are checked first and counted as Close; wisps already placed are counted as
        /// Crowd. Null characters are skipped.
        /// </summary>
        static bool Spaced(float keep, Pass pass, List<Character> all,
            List<Vector3> placed, Vector3 air)
        {
            for (int i = 0; i < all.Count; i++)
                if (all[i] != null && Vector3.Distance(all[i].Center, air) < keep)
                { pass.Close++; return true; }
            for (int i = 0; i < placed.Count; i++)
                if ((placed[i] - air).sqrMagnitude < Apart * Apart)
                { pass.Crowd++; return true; }
            return false;
        }

        /// <summary>
        /// One-slot buffer, reused so a rejection can name the first blocking collider without
        /// allocating.
        /// </summary>
        static readonly Collider[] _blocker = new Collider[1];

        // No room around the resting point: a small sphere touches solid
        // geometry.
        static bool Cramped(Pass pass, Vector3 air)
        {
            int mask = FinalAscentWisp.Solid;
            // Any solid collider within 0.9 m rejects the point.
            if (!Physics.CheckSphere(air, 0.9f, mask)) return false;
            pass.Cramped++;
            if (Physics.OverlapSphereNonAlloc(air, 0.9f, _blocker, mask) > 0)
                pass.Blame("no room", _blocker[0]);
            return true;
        }
        static bool Unseen(Pass pass, Vector3 hub, Vector3 air)
        {
            RaycastHit sight;
            // Any solid collider between the player's center and the point blocks the view.
            if (!Physics.Linecast(hub, air, out sight, FinalAscentWisp.Solid)) return false;
            pass.Blind++;
            pass.Blame("no line of sight", sight.collider);
            return true;
        }

        // Solid ground above the point within 50 m.
        static bool UnderGround(Vector3 air, out Collider roof)
        {
            roof = null;
            RaycastHit above;
            int mask = FinalAscentWisp.Solid;
            // The ray starts 50 m above the point and is 100 m long. Example: a point at y 10 with
            // the first hit at y 15 is buried; a hit at y 10.2 is within the 0.3 m tolerance and
            // passes.
            if (Physics.Raycast(air + Vector3.up * 50f, Vector3.down, out above, 100f, mask)
                && air.y < above.point.y - 0.3f)
            {
                roof = above.collider;
                return true;
            }
            return false;
        }

        // Inside rock or under a closed roof: the first hit straight up,
        // back faces included, is not the front face of an open piece
        // overhead.
        static bool Inside(Vector3 air, out Collider roof)
        {
            roof = null;
            int mask = FinalAscentWisp.Solid;
            // queriesHitBackfaces is a global physics setting, so it is restored in finally even
            // if a raycast throws.
            bool wasBackface = Physics.queriesHitBackfaces;
            try
            {
                Physics.queriesHitBackfaces = true;
                RaycastHit both;
                if (!Physics.Raycast(air, Vector3.up, out both, 120f, mask, QueryTriggerInteraction.Ignore))
                    return false;
                Physics.queriesHitBackfaces = false;
                RaycastHit front;
                // If the front-face-only ray hits the same collider at the same distance, within
                // 0.05 m, the first surface above is an outer face and the point is outside.
                // Otherwise the first hit was a back face, meaning the point is enclosed.
                if (Physics.Raycast(air, Vector3.up, out front, 120f, mask,
                    QueryTriggerInteraction.Ignore)
                    && front.collider == both.collider
                    && Mathf.Abs(front.distance - both.distance) < 0.05f)
                    return false;
                roof = both.collider;
                return true;
            }
            finally
            {
                Physics.queriesHitBackfaces = wasBackface;
            }
        }

        static bool Wet(Vector3 air)
        {
            // Any Water collider in the 100 m column above the point counts, triggers included
            // through QueryTriggerInteraction.Collide.
            return Physics.Raycast(air + Vector3.up * 100f, Vector3.down, 100f, WaterMask,
                QueryTriggerInteraction.Collide);
        }

        static List<Character> Living()
        {
            var all = PlayerHandler.GetAllPlayerCharacters();
            var upright = new List<Character>();
            for (int i = 0; i < all.Count; i++)
                if (all[i] != null && all[i].data != null && !all[i].data.dead) upright.Add(all[i]);
            return upright;
        }

        // What every copy (master and client) does with the sent data:
        // a serial already lit is skipped, the rest are made.
        internal static void Light(float[] spots, byte[] kinds, int[] serials, bool more = false)
        {
            // Dousing happens before the input checks, so an empty perma load still clears the old
            // set.
            if (!more && FinalAscentPerma.Is(Key)) Douse();
            // Requires at least one kind, one serial per kind, and six floats per kind.
            if (spots == null || kinds == null || serials == null
                || kinds.Length == 0 || serials.Length < kinds.Length || spots.Length < kinds.Length * 6)
                return;
            // Only full loads restart the timers; top-ups leave the perma and grace clocks alone.
            if (_instance != null && !more)
            {
                _instance._thrown = true;
                _instance._threw = Time.unscaledTime;
            }
            // Example: 2 kinds with 18 floats read in strides of 9 with a current position; with
            // 12 floats, in strides of 6.
            int arrive = spots.Length >= kinds.Length * 9 ? 9 : 6;
            for (int i = 0; i < kinds.Length; i++)
            {
                // Serials already lit are skipped, so an overlapping catch-up or wave makes no
                // duplicates.
                if (Find(serials[i]) != null) continue;
                int p = i * arrive;
                Vector3 where = new Vector3(spots[p], spots[p + 1], spots[p + 2]);
                Vector3 up = new Vector3(spots[p + 3], spots[p + 4], spots[p + 5]);
                FinalAscentWisp one = FinalAscentWisp.Make(where, up, kinds[i], serials[i]);
                if (one != null && arrive == 9)
                    one.Arrive(new Vector3(spots[p + 6], spots[p + 7], spots[p + 8]));
                // A wisp that Make fails to build is not tracked.
                if (one != null) _lit.Add(one);
            }
        }

        // Tally of one search pass, for the shortfall report.
        sealed class Pass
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
            Dictionary<string, int> _culprits;

            internal Pass(string name)
            {
                Name = name;
            }

            /// <summary>
            /// Keys combine the reason with the collider name and its parent name; a null collider
            /// is not counted.
            /// </summary>
            internal void Blame(string why, Collider what)
            {
                if (what == null) return;
                if (_culprits == null) _culprits = new Dictionary<string, int>();
                Transform parent = what.transform.parent;
                string key = why + " '" + (parent != null ? parent.name + "/" : "") + what.name + "'";
                int seen;
                _culprits.TryGetValue(key, out seen);
                _culprits[key] = seen + 1;
            }

            /// <summary>
            /// Example line: "close 10-25 m: 600 attempts, 3 placed, 400 no hit, 50 no room (mostly
            /// no room 'Rocks/Boulder' 30x)". Zero counts are left out, and on a tie the first pair
            /// met in enumeration wins.
            /// </summary>
            internal string Report()
            {
                var line = new StringBuilder();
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
                        if (pair.Value > most) { most = pair.Value; worst = pair.Key; }
                    line.Append(" (mostly ").Append(worst).Append(' ').Append(most).Append("x)");
                }
                return line.ToString();
            }

            static void Reason(StringBuilder line, int count, string what)
            {
                if (count > 0) line.Append(", ").Append(count).Append(' ').Append(what);
            }
        }

        /// <summary>
        /// Hover drops a ray for Close, Tight and Tall, and fires feeler rays for Ring, Wide and
        /// Far.
        /// </summary>
        enum Sweep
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
