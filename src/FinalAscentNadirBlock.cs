/*
 * Turns cloned void-biome blocks into Nadir stages and runs what happens when a player reaches
 * one. Prepare strips each fresh clone and records an Arrival for it (title box, veils, soul
 * position, music, ghost fields, sea, rock materials), keyed by the clone's root. The Build
 * coroutine then runs void generation through each block in turn and clears its camp spots. Frame,
 * called every frame, drives only the Nadir stage the player is in: it dresses the entry camp,
 * shapes the sea, shows ghost sheets and steps the arrival from title through quake, veil fall,
 * ghosts and music. The start copy's release is agreed through Photon room properties so that
 * every client and late joiner follows the same server clock. Reset must run before a new set of
 * clones is prepared.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Peak;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace TrueFinalAscent
{
    // Copies of the void biome used as Nadir stages: each clone is prepared, built through the
    // void generation path, and its arrival (title, veil, quake, ghost fields, music) is run per frame.
    internal static class FinalAscentNadirBlock
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>
        /// The same distance also widens, on each side, the z span that MusicDue tests on a
        /// descending stage.
        /// </summary>
        private const float VeilShift = 20f;            // the veil moves forward in every copy but the start
        private const float CampClear = 12f;            // generated debris cleared around a camp spot

        // Start copy: clearing radii around the wreck and the spawn field.
        private const float WreckClear = 24f;
        private const float SpawnClear = 21f;

        // Start copy, see StartSea.
        private const string VoidWreck = "Default/Props/Plane";
        private const string VoidWreckHull = "crashed plane void";
        /// <summary>
        /// Height the ghost fields of non-start copies are measured against: Prepare lowers their
        /// bodies and the kept sea by NadirEntry.y minus this value.
        /// </summary>
        private const float VanillaSpawnY = 729.5f;
        /// <summary>
        /// StartGhostRest puts the start copy's resting ghosts this far below the spawn height,
        /// after the start shift.
        /// </summary>
        private const float GhostBelow = 1.5f;

        // Start copy, see HideKillPlane.
        private const string StartKillPlane = "KillPlane";

        /// <summary>
        /// Not cleared by Reset, so TellAltar describes the altar only once for as long as the
        /// process runs.
        /// </summary>
        private static bool _altarTold;
        /// <summary>
        /// Set by Prepare for the clone prepared with start; every start-only path compares roots
        /// against it.
        /// </summary>
        private static GameObject _startRoot;
        /// <summary>
        /// Replaced with a fresh clock by Reset, so a new run never reuses the previous run's
        /// stamps or plan.
        /// </summary>
        private static StartClock _clock = new StartClock();
        /// <summary>
        /// Compared by reference in Frame; a change fades the fog globals and quiets the stage
        /// being left.
        /// </summary>
        private static FinalAscentStage _inside;        // the Nadir stage the player is in
        /// <summary>
        /// Unscaled time of the next slow check in Frame, which keeps probes, host upkeep and the
        /// campfire test to twice a second.
        /// </summary>
        private static float _nextLook;

        // The start copy's own moments, offered to the room, see StartTick.
        private sealed class StartClock
        {
            /// <summary>
            /// Unscaled time of the last write of the title key, or -1 before any write; Offer uses
            /// it to space rewrites by Resend.
            /// </summary>
            internal float TitleSent = -1f;
            /// <summary>
            /// Title is the server timestamp in milliseconds of the first title seen on this
            /// client, By the name of the character that triggered it or "?".
            /// </summary>
            internal bool Titled; internal int Title; internal string By;
            internal float SpawnSent = -1f;
            internal bool Spawned; internal int Spawn;
            internal bool TitleTold;
            internal bool SpawnTold;
            /// <summary>
            /// Release is the planned release in server milliseconds; once Planned, a changed value
            /// means the room keys moved and At is shifted by the difference.
            /// </summary>
            internal bool Planned; internal int Release;
        }
        /// <summary>
        /// Both delays count from Arrival.At, the release moment; StartLine uses them again as 3000
        /// and 6000 milliseconds.
        /// </summary>
        private const float ShakeDelay = 3f;            // after release
        private const float FreeDelay = 6f;             // after release
        /// <summary>
        /// Only clients that are not the master client add this, so the host's veil falls at 6 s
        /// and a guest's at 7 s.
        /// </summary>
        private const float GuestLag = 1f;              // the veil falls a little later on clients
        /// <summary>
        /// Example: title shown at 10 s, now 11 s, gives veil alpha 0.5; at 12 s the veil is fully
        /// shown and VeilShown latches.
        /// </summary>
        private const float VeilIn = 2f;                // title shown -> veil fully shown
        /// <summary>
        /// AtSoul needs a player's root-local offset from the soul to have z above -11 and y above
        /// -4; SoulFromAbove needs z below 11 and y below 6.
        /// </summary>
        private const float SoulReach = 11f;            // distance to the soul, z
        private const float SoulBelow = 4f;
        private const float SoulAbove = 6f;
        private const float MusicOut = 3f;              // music fade-out, seconds
        /// <summary>
        /// An ascending copy waits at most this long for the stage before it to deactivate;
        /// descending copies do not wait.
        /// </summary>
        private const float SeaWait = 5f;               // longest wait for the previous stage to go before shaping the sea
        private const float SoulsBlend = 1.5f;          // height fog fade-in, seconds

        /// <summary>
        /// Per-copy state: references found once in Prepare and KeepSoul, and flags that latch as
        /// Frame moves the copy through its arrival, so each step happens once.
        /// </summary>
        private sealed class Arrival
        {
            internal ForceHeroTextTrigger Title;
            internal Vector3 Soul;                      // soul position, root local
            internal Bounds TitleBox;                   // the copy's own title box
            internal readonly List<VoidInvisWall> Walls = new List<VoidInvisWall>();
            internal GameObject Release;                // soul beam, pillar sound and burst
            internal AudioSource Music;                 // biome music - silent until the cue
            internal AudioClip Stinger;                 // begin stinger
            internal readonly List<LavaRising> Ghosts = new List<LavaRising>();
            internal MeshRenderer Soil;
            internal MeshRenderer Stone;
            internal Campfire Exit;
            internal bool Opened;
            internal bool Shaken;
            internal bool VeilShown;
            internal bool VeilDown;
            internal bool Cued;
            internal bool Hushed;
            internal bool Dressed;
            internal MeshRenderer Sea;                  // the copy's sea surface, shaped once its terrain is up
            internal FinalAscentNadirSea.Job SeaJob;   // shaping not yet done, across frames
            internal bool SeaDone;                     // treatment applied or not needed - stop looking
            internal float SeaAsked = -1f;             // first look at the sea (timeout)
            internal bool Down;                         // descending copy
            /// <summary>
            /// Default fade-in length; KeepSoul replaces it with the pillar's own fade time, never
            /// less than one second.
            /// </summary>
            internal float MusicFade = 50f;             // seconds
            /// <summary>
            /// Time.time of the release; StartTick can set it in the past for a late client and
            /// move it when the room's plan changes.
            /// </summary>
            internal float At = -1f;                    // release moment
            internal float TitledAt = -1f;             // title shown
            internal float CuedAt = -1f;               // music and stinger called
            internal float FadeFrom = -1f;              // music fading out
            /// <summary>
            /// Next time a ghost probe is allowed; -1 lets the first probe happen at once.
            /// </summary>
            internal float ProbeAt = -1f;
            internal float SoulsFrom = -1f;             // ghost sheets first shown before the release, see ShowSouls
        }

        /// <summary>
        /// Probe picks the next interval: 5 s while At is unset or less than 60 s old, 30 s after
        /// that.
        /// </summary>
        private const float ProbeEvery = 5f;            // seconds between ghost probes early on
        private const float ProbeDense = 60f;           // ...for this long after the release
        private const float ProbeLater = 30f;           // ...and this often afterwards

        // Title boxes of descending copies, see Prepare.
        private static readonly Vector3 DownTitleCentre = new Vector3(8f, 1004.5f, 433f);
        private static readonly Vector3 DownTitleSize = new Vector3(22f, 8f, 48f);
        private static readonly Vector3 FirstTitleCentre = new Vector3(8f, 1004.5f, 411f);
        private static readonly Vector3 FirstTitleSize = new Vector3(22f, 8f, 6f);

        /// <summary>
        /// CoverPeak stretches the copy's mood zone to at least this z plus the chain's peak
        /// offset.
        /// </summary>
        private const float CapFarZ = 2300f;            // void mood reach behind the summit, see CoverPeak

        /// <summary>
        /// World position used as the soul when a copy has no Soul Statue.
        /// </summary>
        private static readonly Vector3 VanillaSoul = new Vector3(3.7f, 742.7f, 199.5f);
        /// <summary>
        /// Looked up once when the class is set up; if the named layer does not exist, layer 20 is
        /// used.
        /// </summary>
        private static readonly int SoilLayer = LayerOr("Terrain", 20); // island floor, see Paint

        /// <summary>
        /// Members read through reflection; each is null when the member is not found, and every
        /// use checks for that: Up then treats walls as up, StartGhostTop falls back to the body
        /// height and SpiritMarker reports "-".
        /// </summary>
        private static readonly MethodInfo WallSoul =
            AccessTools.Method(typeof(VoidInvisWall), "TestSoul");
        private static readonly MethodInfo GhostSoul =
            AccessTools.Method(typeof(LavaRising), "TestSoul");
        private static readonly FieldInfo WallUp =
            AccessTools.Field(typeof(VoidInvisWall), "_wallActive");
        private static readonly FieldInfo GhostFrom =
            AccessTools.Field(typeof(LavaRising), "startHeight");
        private static readonly FieldInfo ChosenMarkers =
            AccessTools.Field(typeof(FinalAscentFogHeightPatch), "Chosen");

        /// <summary>
        /// Every prepared root in preparation order; Frame treats an empty list or a destroyed
        /// first entry as no Nadir at all.
        /// </summary>
        private static readonly List<GameObject> Roots = new List<GameObject>(); // Nadir block roots
        /// <summary>
        /// Filled by Sleep with just the roots it turned off, so Wake turns on no others.
        /// </summary>
        private static readonly List<GameObject> Sleeping = new List<GameObject>(); // roots disabled for a while, see Sleep
        /// <summary>
        /// RoleOf leaves any renderer under these transforms unpainted when a camp is dressed.
        /// </summary>
        private static readonly HashSet<Transform> KeptFloors = new HashSet<Transform>(); // summit bridges moved onto camps, see KeepSummitFloor
        private static readonly Dictionary<GameObject, Arrival> Arrivals = new Dictionary<GameObject, Arrival>(); // keyed by the copy's root

        // Room keys: server time of the start copy's first title and first spawn. The release
        // follows whichever comes later, title + 10 s or spawn + 20 s.
        internal const string TitleKey = "FAnt";
        internal const string SpawnKey = "FAns";
        /// <summary>
        /// Milliseconds added to the first title and first spawn stamps; the later of the two sums
        /// is the release.
        /// </summary>
        private const int TitleLead = 10000;
        private const int SpawnGrace = 20000;
        private const float Resend = 2f;                // seconds between writes of the same key
        /// <summary>
        /// In StartTick, a client more than ShakeDelay plus this many seconds late skips the quake
        /// and the release effect.
        /// </summary>
        private const float ShakeLate = 1f;
        /// <summary>
        /// True once any block has been prepared, until Reset.
        /// </summary>
        internal static bool Any { get { return Roots.Count > 0; } }

        /// <summary>
        /// Forget runs before _inside is cleared by it, so the fog globals are zeroed if a stage
        /// was active; _altarTold is left as it is.
        /// </summary>
        internal static void Reset()
        {
            Roots.Clear(); Sleeping.Clear(); Arrivals.Clear(); KeptFloors.Clear();
            FinalAscentNadirFoliage.Reset();
            Forget(); _startRoot = null; _stamped = false; _clock = new StartClock();
            FinalAscentVoid.ForgetBlocks();
        }

        // The block at the start of the void sequence, or null when there is none.
        internal static GameObject StartRoot { get { return _startRoot; } }

        // The start copy has released: its moment is set, the room holds the ghost stamp, or a ghost field has started.
        internal static bool StartReleased
        {
            // True when the start copy has a release moment, when the room holds the ghost stamp,
            // or when any of its ghost fields has started; false before the start copy is
            // prepared.
            get
            {
                Arrival one;
                if (_startRoot == null || !Arrivals.TryGetValue(_startRoot, out one)) return false;
                int at;
                if (one.At >= 0f || GhostStamp(out at)) return true;
                foreach (LavaRising ghost in one.Ghosts)
                    if (ghost != null && ghost.started) return true;
                return false;
            }
        }

        // Highest ghost surface of the start copy, including where a rising field is by the room's clock.
        internal static bool StartGhostTop(out float top)
        {
            top = float.NegativeInfinity;
            Arrival one;
            if (_startRoot == null || !Arrivals.TryGetValue(_startRoot, out one)) return false;
            int stamp; bool released = GhostStamp(out stamp);
            float waited = released
                ? Mathf.Max(0f, ((float)(PhotonNetwork.ServerTimestamp - stamp)) / 1000f) : 0f;
            foreach (LavaRising ghost in one.Ghosts)
            {
                if (ghost == null || ghost.lava == null) continue;
                float body = ghost.lava.transform.position.y;
                top = Mathf.Max(top, body);
                if (released && ghost.enabled && ghost.topTransform != null && ghost.travelTime > 0f)
                {
                    // the climb is measured from the height it started at, not from the body
                    float from = GhostFrom != null && GhostFrom.GetValue(ghost) is float f ? f : body;
                    top = Mathf.Max(top, Mathf.Lerp(from, ghost.topTransform.position.y, waited / ghost.travelTime));
                }
            }
            return !float.IsNegativeInfinity(top);
        }

        // Where the start copy's ghosts rest, shifted with the start copy.
        internal static float StartGhostRest
        {
            // The spawn height less GhostBelow, moved by the start copy's shift.
            get { return VanillaSpawnY - GhostBelow + FinalAscentChain.NadirStartShift.y; }
        }

        // Room key: server time at which the start copy's ghosts began to rise, for joiners.
        internal const string GhostKey = "FAng";
        /// <summary>
        /// Latched once the room holds the ghost stamp, either written here or found there; Reset
        /// clears it.
        /// </summary>
        private static bool _stamped;

        private static bool GhostStamp(out int stamp)
        {
            return RoomStamp(GhostKey, out stamp);
        }

        /// <summary>
        /// Returns false with stamp 0 when not in a room, when the key is absent, or when its value
        /// is not an int.
        /// </summary>
        private static bool RoomStamp(string key, out int stamp)
        {
            stamp = 0;
            Hashtable props = PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                ? PhotonNetwork.CurrentRoom.CustomProperties : null;
            object value;
            if (props != null && props.TryGetValue(key, out value) && value is int held)
            {
                stamp = held;
                return true;
            }
            return false;
        }

        // Whether a point lies within the start copy's title box (xz), widened by clear.
        internal static bool InStartTitle(Vector3 at, float clear)
        {
            Arrival one;
            if (_startRoot == null || !Arrivals.TryGetValue(_startRoot, out one) || one.Title == null)
                return false;
            Vector3 c = _startRoot.transform.InverseTransformPoint(at);
            Bounds b = one.TitleBox;
            return Mathf.Abs(c.x - b.center.x) <= b.extents.x + clear
                && Mathf.Abs(c.z - b.center.z) <= b.extents.z + clear;
        }

        /// <summary>
        /// Runs only on the master client, from Frame. The first started field defines the stamp: a
        /// climb 4.2 s in is stored as server time now minus 4200 ms, so joiners can compute the
        /// same height.
        /// </summary>
        private static void StampGhosts()
        {
            Arrival one;
            if (_stamped || _startRoot == null || !PhotonNetwork.InRoom
                || PhotonNetwork.CurrentRoom == null || !Arrivals.TryGetValue(_startRoot, out one))
                return;
            int held;
            if (GhostStamp(out held)) { _stamped = true; return; }
            foreach (LavaRising ghost in one.Ghosts)
            {
                if (ghost == null || !ghost.started) continue;
                // server clock: when this climb began
                int stamp = PhotonNetwork.ServerTimestamp - (int)(ghost.timeTraveled * 1000f);
                // Written once; later frames stop at the _stamped check, or at GhostStamp when
                // another client wrote it first.
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { GhostKey, stamp } });
                _stamped = true;
                Plugin.Log.LogInfo(string.Format("{0} Builder: ghosts of the Nadir start rise ({1:F1} s in) - start stored in ",
                    Tag, ghost.timeTraveled) + "the room for joiners.");
                return;
            }
        }

        // Any part of a Nadir block
        internal static bool Holds(Transform leaf)
        {
            if (leaf == null) return false;
            foreach (GameObject root in Roots)
                if (root != null && leaf.IsChildOf(root.transform)) return true;
            return false;
        }

        /// <summary>
        /// Returns the root itself when the beach segment is not found, so callers always get an
        /// object for a non-null root.
        /// </summary>
        internal static GameObject TerrainOf(GameObject root)
        {
            Transform seg = root != null ? root.transform.Find("Beach/Beach_Segment") : null;
            return seg != null ? seg.gameObject : root;
        }

        // Strips a fresh clone of what the Nadir does not use and records its arrival parts.
        internal static void Prepare(GameObject clone, bool start, bool down = false, Vector3 grow = default(Vector3), bool first = false)
        {
            int stripped = 0;
            // the copy's own void biome goes first
            foreach (VoidBiome voidBiome in clone.GetComponentsInChildren<VoidBiome>(true))
            {
                UnityEngine.Object.DestroyImmediate(voidBiome);
                stripped++;
            }
            Transform beach = clone.transform.Find("Beach");
            Transform seg = beach != null ? beach.Find("Beach_Segment") : null;
            stripped += Drop(seg, "Boat");
            // Only the start copy loses its sea here; the other copies keep the surface through
            // KeepSea below.
            if (start) stripped += Drop(seg, "Water (1)");
            stripped += Drop(seg, "WaterZone (1)");
            if (start)
            {
                _startRoot = clone;
                // StartSea runs before the generic stripping, and ClearStartKeys removes a
                // previous run's release keys before this run can write new ones.
                StartSea(clone, seg);
                ClearStartKeys();
            }
            else stripped += Drop(beach, "Ambience Beach");
            stripped += Drop(seg, "Nadir Peak/Flare");
            stripped += Drop(seg, "Nadir Peak/Peak Gate Moon");

            Arrival one = new Arrival();
            // The Arrival is created before the statue is dropped because KeepSoul fills it from
            // the statue.
            KeepSoul(clone, seg, one);
            stripped += Drop(seg, "Soul Statue");
            TellAltar(seg);
            stripped += Drop(seg, "Platform/Soul Spawner");
            Transform barrier = seg != null ? seg.Find("VoidInvisWall") : null;
            // When the veil is not at its usual path, the first VoidInvisWall anywhere in the
            // clone stands in for the moved barrier.
            if (barrier == null)
            {
                VoidInvisWall wall = clone.GetComponentInChildren<VoidInvisWall>(true);
                barrier = wall != null ? wall.transform : null;
                Plugin.Log.LogWarning("[FinalAscent] Builder: 'VoidInvisWall' not under Beach_Segment - " + (barrier != null ? "using '" + barrier.name + "'." : "no veil in the Nadir copy - PEAK update?"));
            }
            // Every copy but the start has its barrier moved forward by VeilShift.
            if (barrier != null && !start) barrier.position += (Vector3.forward * VeilShift);
            // All walls in the clone are kept, including any that are not the barrier found above.
            List<VoidInvisWall> walls = one.Walls; walls.AddRange(clone.GetComponentsInChildren<VoidInvisWall>(true));

            // destination title: the trigger stays off, the box is tested in Arrive
            one.Down = down;
            // Every title trigger is disabled so the game never fires it; only the first one found
            // supplies the title and its box, built in root space from its centre offset and
            // extents.
            foreach (ForceHeroTextTrigger title in clone.GetComponentsInChildren<ForceHeroTextTrigger>(true))
            {
                title.enabled = false;
                if (one.Title == null)
                {
                    one.Title = title;
                    one.TitleBox = new Bounds(clone.transform.InverseTransformPoint(title.transform.position + title.centerOffset), title.extents);
                }
            }
            // A descending copy keeps the first trigger's text but replaces its box with a fixed
            // one moved by grow; if the copy has no trigger at all, InTitleBox still finds no one.
            if (down)
            {
                one.TitleBox = first
                    ? new Bounds(clone.transform.InverseTransformPoint(FirstTitleCentre + grow), FirstTitleSize)
                    : new Bounds(clone.transform.InverseTransformPoint(DownTitleCentre + grow), DownTitleSize);
            }

            // Zero for the start copy; other copies lower their ghost bodies and sea by the gap
            // between the chain entry height and the spawn height.
            float lower = start ? 0f : FinalAscentChain.NadirEntry.y - VanillaSpawnY;
            foreach (LavaRising rising in clone.GetComponentsInChildren<LavaRising>(true))
            {
                // Only bodies that belong to this clone are moved, so a body outside it is not
                // shifted.
                if (rising.lava != null && rising.lava.transform.IsChildOf(clone.transform))
                    rising.lava.transform.position += Vector3.up * lower;
                // Only rising fields of the Field type are kept as ghosts; other rising types are
                // lowered but left alone.
                if (rising.risingFieldType != LavaRising.RisingFieldType.Field) continue;
                if (down)
                {
                    // a descending copy has no ghost fields; parts holding the terrain stay active
                    rising.enabled = false;
                    // A field object that contains the beach segment stays active, since turning
                    // it off would hide the terrain; the field itself is still disabled.
                    if (seg == null || !seg.IsChildOf(rising.transform)) rising.gameObject.SetActive(false);
                    if (rising.lava != null && rising.lava.transform.IsChildOf(clone.transform)
                        && (seg == null || !seg.IsChildOf(rising.lava.transform)))
                        rising.lava.gameObject.SetActive(false);
                }
                else one.Ghosts.Add(rising);
            }
            // Non-start copies keep a shaped sea, hide the kill plane renderer and clip the void
            // mood zone so it begins past the entry.
            if (!start)
            {
                bool kp; one.Sea = KeepSea(seg, lower, out kp); stripped += kp ? 1 : 0;
                HideKillPlane(clone, down ? "descending copy" : "mid copy");
                ClipMood(clone, seg, down);
            }
            // Descending copies lose the kill plane component and its colliders entirely.
            if (down) stripped += DropKillPlanes(clone);

            one.Soil = LookOf(seg, "Ground");
            one.Stone = LookOf(seg, "Nadir Peak/Peak Bridge.001");
            // Registered before the root is added to Roots; every later lookup goes through this
            // dictionary by root.
            Arrivals[clone] = one;
            // The clone gets a Biome component if it has none, marked as the void special day
            // biome and pointed at the current map handler.
            Biome biome = clone.GetComponent<Biome>();
            if (biome == null) biome = clone.AddComponent<Biome>();
            biome.biomeType = Biome.BiomeType.VoidSpecialDay;
            biome.mapHandler = MapHandler.Instance;

            Roots.Add(clone);
            FinalAscentVoid.AddBlock(clone);
            Plugin.Log.LogInfo("[FinalAscent] Builder: Nadir block '" + clone.name + "'" + (start ? " (start)" : down ? " (descent)" : "")
                + " prepared (" + stripped + " parts removed, " + one.Walls.Count + " veils, " + one.Ghosts.Count
                + " ghost field(s), title " + (one.Title != null ? one.Title.textIndex : "-") + ", soul "
                + (one.Music != null ? "with" : "without") + " music).");
        }

        // Takes the soul pillar's stinger, music and release effect out of the Soul Statue before it is dropped.
        private static void KeepSoul(GameObject clone, Transform seg, Arrival arrival)
        {
            Transform stone = seg != null ? seg.Find("Soul Statue") : null;
            arrival.Soul = clone.transform.InverseTransformPoint(stone != null ? stone.position : VanillaSoul);
            ScoutmasterSoulPillar pillar = stone != null ? stone.GetComponentInChildren<ScoutmasterSoulPillar>(true) : null;
            if (pillar != null)
            {
                arrival.Stinger = pillar.stinger;
                arrival.MusicFade = Mathf.Max(1f, pillar.musicFadeTime);
                if (pillar.music != null && pillar.music.transform.IsChildOf(stone))
                {
                    pillar.music.transform.SetParent(seg, true);
                    pillar.music.gameObject.name = "FA_SoulMusic";
                    arrival.Music = pillar.music;
                }
            }
            Transform release = stone != null ? stone.Find("Scoutmaster Ghost/SFX") : null;
            if (release != null)
            {
                release.SetParent(seg, true);
                release.gameObject.name = "FA_SoulRelease";
                arrival.Release = release.gameObject;
            }
            if (arrival.Stinger == null || arrival.Music == null || arrival.Release == null)
                Plugin.Log.LogWarning(Tag + " Builder: soul pillar in '" + clone.name + "' incomplete (stinger " + (arrival.Stinger != null)
                    + ", music " + (arrival.Music != null) + ", release " + (arrival.Release != null) + ") - PEAK update?");
        }

        // Logs once what the removed altar carried.
        private static void TellAltar(Transform seg)
        {
            Transform altar = seg != null ? seg.Find("Platform/Soul Spawner") : null;
            if (altar == null || _altarTold) return;
            _altarTold = true;
            List<string> parts = new List<string>();
            foreach (Component c in altar.GetComponents<Component>())
                if (c != null && !(c is Transform)) parts.Add(c.GetType().Name);
            Plugin.Log.LogInfo("[FinalAscent] Builder: altar 'Soul Spawner' carries " + string.Join(", ", parts)
                + " (" + altar.childCount + " children) - removed.");
        }

        // One vanilla object removed from a copy, by path.
        private static int Drop(Transform under, string path)
        {
            Transform t = under != null ? under.Find(path) : null;
            if (t == null)
            {
                Plugin.Log.LogWarning("[FinalAscent] Builder: '" + path + "' missing in the Nadir copy - PEAK update?");
                return 0;
            }
            UnityEngine.Object.DestroyImmediate(t.gameObject);
            return 1;
        }

        // Start copy: kill plane renderer hidden and the second wreck removed.
        private static void StartSea(GameObject clone, Transform seg)
        {
            List<string> hidden = HideKillPlane(clone, "start");
            Transform plane = seg != null ? seg.Find(VoidWreck) : null;
            Transform hull = plane != null ? plane.Find(VoidWreckHull) : null;
            string wreck = "not found";
            if (hull != null)
            {
                UnityEngine.Object.DestroyImmediate(hull.gameObject);
                wreck = "removed";
                Plugin.Log.LogInfo("[FinalAscent] Nadir start: second wreck 'crashed plane void' removed.");
            }
            else if (plane != null)
            {
                plane.gameObject.SetActive(false);
                wreck = "hidden";
                Plugin.Log.LogWarning("[FinalAscent] Builder: 'Default/Props/Plane/crashed plane void' missing in the Nadir start copy - 'Default/Props/Plane' hidden instead (PEAK update?).");
            }
            else
                Plugin.Log.LogWarning("[FinalAscent] Builder: 'Default/Props/Plane' missing in the Nadir start copy - PEAK update?");
            int luggage = clone.GetComponentsInChildren<Luggage>(true).Length;
            Plugin.Log.LogInfo("[FinalAscent] Builder: Nadir start without its black sea (kill plane renderer hidden: "
                + string.Format("{0}), void wreck {1}, {2} luggage left in the copy (boat with ",
                    hidden.Count > 0 ? string.Join(", ", hidden) : "none", wreck, luggage)
                + "the epic luggage removed).");
        }

        /// <summary>
        /// Only KillPlane components on an object with the expected name and a Renderer count;
        /// their renderers are disabled and nothing else changes. Any count other than one is
        /// logged as unexpected, and the hidden names are returned for the log.
        /// </summary>
        private static List<string> HideKillPlane(GameObject clone, string what)
        {
            List<string> hidden = new List<string>();
            foreach (KillPlane plane in clone.GetComponentsInChildren<KillPlane>(true))
            {
                Renderer look = plane.GetComponent<Renderer>();
                if (look == null || plane.gameObject.name != StartKillPlane) continue;
                look.enabled = false;
                hidden.Add(plane.transform.parent != null
                    ? plane.transform.parent.name + "/" + plane.gameObject.name : plane.gameObject.name);
            }
            if (hidden.Count != 1)
                Plugin.Log.LogWarning(string.Format("{0} Builder: Nadir {1} hid {2} kill plane renderer(s), expected 1 ",
                    Tag, what, hidden.Count) + "(" + string.Join(", ", hidden) + ") - PEAK update?");
            return hidden;
        }

        // Descending copies: the kill plane and its colliders go.
        private static int DropKillPlanes(GameObject clone)
        {
            int dropped = 0;
            foreach (KillPlane plane in clone.GetComponentsInChildren<KillPlane>(true))
            {
                if (plane == null || plane.gameObject.name != StartKillPlane) continue;
                Collider[] colliders = plane.GetComponents<Collider>();
                UnityEngine.Object.DestroyImmediate(plane);
                foreach (Collider collider in colliders)
                    UnityEngine.Object.DestroyImmediate(collider);
                dropped++;
            }
            if (dropped != 1)
                Plugin.Log.LogWarning(string.Format("{0} Builder: descending Nadir copy '{1}' dropped {2} ghost kill plane(s), expected 1 - PEAK update?",
                    Tag, clone.name, dropped));
            return dropped;
        }

        // Keeps only the sea's visual surface, lowered and inactive until it is shaped (see ShapeSea).
        private static MeshRenderer KeepSea(Transform seg, float lower, out bool dropped)
        {
            dropped = false;
            Transform water = seg != null ? seg.Find("Water (1)") : null;
            if (water == null)
            {
                Plugin.Log.LogWarning("[FinalAscent] Builder: 'Water (1)' missing in the Nadir copy - PEAK update?");
                return null;
            }
            MeshRenderer surface = null;
            Transform visual = water.Find("Visual");
            if (visual != null && visual.GetComponent<MeshFilter>() != null)
                surface = visual.GetComponent<MeshRenderer>();
            if (surface == null || surface.sharedMaterial == null)
            {
                Plugin.Log.LogWarning("[FinalAscent] Builder: 'Water (1)/Visual' without renderer in the Nadir copy - sea dropped (PEAK update?).");
                UnityEngine.Object.DestroyImmediate(water.gameObject);
                dropped = true;
                return null;
            }
            foreach (Collider collider in water.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(collider);
            for (int i = water.childCount - 1; i >= 0; i--)
            {
                Transform child = water.GetChild(i);
                if (child != visual) UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
            water.position += Vector3.up * lower;
            water.gameObject.SetActive(false);
            return surface;
        }

        // The void mood starts past the entry (and, in a descending copy, ends before the walk's end).
        private static void ClipMood(GameObject clone, Transform seg, bool down)
        {
            Transform moodAt = seg != null ? seg.Find("Void special day") : null;
            SpecialDayZone mood = moodAt != null ? moodAt.GetComponent<SpecialDayZone>() : null;
            if (mood == null)
            {
                Plugin.Log.LogWarning("[FinalAscent] Builder: no void mood in '" + clone.name + "' - PEAK update?");
                return;
            }
            Vector3 at = mood.transform.position;
            Vector3 size = mood.bounds.size;
            float near = at.z - size.z * 0.5f;
            float far = at.z + size.z * 0.5f;
            float from = FinalAscentChain.NadirEntry.z + ShiftOf(clone).z + mood.blendSize * 0.5f;
            if (down)
                far = Mathf.Min(far, FinalAscentChain.NadirWalkEnd.z + ShiftOf(clone).z - mood.blendSize * 0.5f);
            if (from <= near || from >= far) return;
            // Both the inner and outer bounds are moved onto the new centre, and the outer box is
            // the inner one grown by the blend size.
            mood.transform.position = new Vector3(at.x, at.y, (from + far) * 0.5f);
            mood.bounds.size = new Vector3(size.x, size.y, far - from);
            mood.bounds.center = mood.transform.position;
            mood.outerBounds.center = mood.transform.position;
            mood.outerBounds.size = mood.bounds.size + Vector3.one * mood.blendSize;
            Plugin.Log.LogInfo(string.Format("{0} Builder: void mood in '{1}' from z {2:F0} (was {3:F0}) to {4:F0}, ",
                Tag, clone.name, from, near, far) + string.Format("blend {0:F0}.", mood.blendSize));
        }

        /// <summary>
        /// First Nadir chain instance whose root is this object, or null.
        /// </summary>
        internal static ChainInstance PlaceOf(GameObject root)
        {
            foreach (ChainInstance candidate in FinalAscentChain.Instances)
                if (candidate.Root == root && candidate.Kind == ChainKind.Nadir) return candidate;
            return null;
        }

        // The block's shift from its void frame.
        internal static Vector3 ShiftOf(GameObject root)
        {
            GameObject v = FinalAscentVoid.Find();
            return (root != null && v != null) ? root.transform.position - v.transform.position : Vector3.zero;
        }

        // The host removes the start release keys of an earlier run from the room.
        private static void ClearStartKeys()
        {
            if (FinalAscentDelivery.ClientMode || !PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom
                || PhotonNetwork.CurrentRoom == null || PhotonNetwork.CurrentRoom.CustomProperties == null)
                return;
            Hashtable props = PhotonNetwork.CurrentRoom.CustomProperties;
            if (!props.ContainsKey(TitleKey) && !props.ContainsKey(SpawnKey)) return;
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { TitleKey, null }, { SpawnKey, null } });
            Plugin.Log.LogInfo("[FinalAscent] Nadir start: release keys FAnt/FAns of an earlier run removed from the room.");
        }

        /// <summary>
        /// Takes the first MeshRenderer at or under the path, inactive ones included, and warns
        /// when there is none.
        /// </summary>
        private static MeshRenderer LookOf(Transform under, string path)
        {
            Transform t = under != null ? under.Find(path) : null;
            MeshRenderer look = t != null ? t.GetComponentInChildren<MeshRenderer>(true) : null;
            if (look == null)
                Plugin.Log.LogWarning("[FinalAscent] Builder: no renderer on '" + path + "' in the Nadir copy - PEAK update?");
            return look;
        }

        private static int LayerOr(string name, int fallback)
        {
            int layer = LayerMask.NameToLayer(name);
            return layer < 0 ? fallback : layer;
        }

        // Runs the void generation through each prepared block, one at a time, with the block isolated.
        internal static IEnumerator Build()
        {
            GameObject[] list = Roots.ToArray();
            foreach (GameObject root in list)
            {
                if (root == null) continue;
                bool wasActive = root.activeSelf;
                List<GameObject> disabled = new List<GameObject>();
                FinalAscentNadir.Gate(true);
                try
                {
                    root.SetActive(true);
                    // The root is activated and the rest of the scene isolated before generation;
                    // anything Isolate turns off is listed in disabled for Restore.
                    FinalAscentNadir.Isolate(root, disabled);
                    HashSet<Transform> anchor = FinalAscentNadir.Ancestry(FinalAscentNadir.Precious(root), root);
                    try { FinalAscentNadir.Choose(root); }
                    catch (Exception e) { Plugin.Log.LogError(string.Format(
                        "{0} Version choice in '{1}' failed: {2}", Tag, root.name, e)); }
                    // Each step of the void generation is passed through to the caller, so the
                    // whole build spreads over as many frames as the generation needs.
                    foreach (object step in FinalAscentFrames.Through(FinalAscentGeneration.RunVoid(root.transform, anchor, false)))
                        yield return step;
                    try { ClearCamp(root); }
                    catch (Exception e) { Plugin.Log.LogError(string.Format(
                        "{0} Camp spot in '{1}' not cleared: {2}", Tag, root.name, e)); }
                }
                finally { FinalAscentNadir.Restore(disabled); root.SetActive(wasActive);
                    FinalAscentNadir.Gate(false); Physics.SyncTransforms(); }
            }
            // Logged afterwards so the static instance left by the builds can be checked.
            VoidBiome after = VoidBiome.instance;
            Plugin.Log.LogInfo(string.Format("{0} Builder: {1} Nadir block(s) built, VoidBiome.instance = '{2}'.",
                Tag, Roots.Count, after != null ? after.name : "-"));
        }

        // Removes spawned props around the camp spot (start copy: around the wreck and the spawn field).
        private static void ClearCamp(GameObject root)
        {
            GameObject v = FinalAscentVoid.Find();
            if (v == null) return;
            Vector3 shift = root.transform.position - v.transform.position;
            Physics.SyncTransforms();
            if (root != _startRoot)
            {
                ChainInstance stage = PlaceOf(root);
                // A descending placement maps the entry point through its own transform; other
                // copies just add their shift to the entry point.
                Vector3 camp = stage != null && stage.Down ? stage.ToWorld(FinalAscentChain.NadirEntry) : shift + FinalAscentChain.NadirEntry;
                int cleared = Clear(root, camp, CampClear);
                Physics.SyncTransforms();
                Plugin.Log.LogInfo("[FinalAscent] Builder: camp spot in '" + root.name + "' at " + FinalAscentBuilder.Fmt(camp)
                    + " cleared " + string.Format("({0} props within radius {1:F0}).", cleared, CampClear));
                return;
            }
            // The start copy clears two areas instead of a camp: radius 24 around the wreck and
            // radius 21 around the spawn field.
            Vector3 wreckAt = shift + FinalAscentStartCamp.NadirWreckCentre;
            Vector3 spawnAt = shift + FinalAscentStartCamp.NadirSpawnCentre;
            int wreck = Clear(root, wreckAt, WreckClear);
            Physics.SyncTransforms();
            int spawn = Clear(root, spawnAt, SpawnClear);
            Physics.SyncTransforms();
            Plugin.Log.LogInfo(string.Format("{0} Builder: start in '{1}' cleared - {2} props within {3:F0} of the wreck ",
                Tag, root.name, wreck, WreckClear) + string.Format("{0}, {1} within {2:F0} of the spawn field {3}.",
                FinalAscentBuilder.Fmt(wreckAt), spawn, SpawnClear, FinalAscentBuilder.Fmt(spawnAt)));
        }

        // Destroys props of cleared prop spawners within the block whose colliders lie within the radius.
        private static int Clear(GameObject root, Vector3 at, float radius)
        {
            int cleared = 0;
            int mask = (int)HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
            foreach (Collider collider in Physics.OverlapSphere(at, radius, mask))
            {
                Transform t = collider != null ? collider.transform : null;
                for (int guard = 0; t != null && t.parent != null && guard < 5; guard++, t = t.parent)
                {
                    LevelGenStep spawner = t.parent.GetComponent<PropSpawner>();
                    if (spawner == null) spawner = t.parent.GetComponent<PropSpawner_Line>();
                    if (spawner == null) continue;
                    if (!t.IsChildOf(root.transform) || !FinalAscentGeneration.WasCleared(spawner)) break;
                    UnityEngine.Object.DestroyImmediate(t.gameObject);
                    cleared++;
                    break;
                }
            }
            return cleared;
        }

        /// <summary>
        /// Calling Sleep twice in a row leaves the list empty, because the roots are already off;
        /// Sleep and Wake go in pairs.
        /// </summary>
        internal static void Sleep()
        {
            Sleeping.Clear();
            foreach (GameObject root in Roots)
                if (root != null && root.activeSelf) { root.SetActive(false); Sleeping.Add(root); }
            Physics.SyncTransforms();
        }

        internal static void Wake()
        {
            foreach (GameObject root in Sleeping)
                if (root != null) root.SetActive(true);
            Sleeping.Clear();
        }

        internal static Transform SummitFloorOf(GameObject root)
        {
            return root != null ? root.transform.Find("Beach/Beach_Segment/Nadir Peak") : null;
        }

        // The copy's rock material (bridge first, ground otherwise).
        internal static Material StoneOf(GameObject root)
        {
            Arrival one;
            if (root == null || !Arrivals.TryGetValue(root, out one)) return null;
            Material stone = one.Stone != null ? one.Stone.sharedMaterial : null;
            if (stone != null) return stone;
            return one.Soil != null ? one.Soil.sharedMaterial : null;
        }

        // Moves the copy's summit bridge onto a camp and keeps it out of the camp's dressing.
        internal static void KeepSummitFloor(GameObject root, GameObject camp)
        {
            Transform floor = SummitFloorOf(root);
            if (floor == null || camp == null)
            {
                Plugin.Log.LogWarning("[FinalAscent] Builder: summit bridge of '" + (root != null ? root.name : "-")
                    + "' not found - the camp stands alone.");
                return;
            }
            floor.SetParent(camp.transform, true);
            KeptFloors.Add(floor);
        }

        // Per frame: the Nadir stage the player is in gets its dressing, sea, ghost sheets and arrival.
        internal static void Frame()
        {
            if (Roots.Count == 0 || Roots[0] == null || VoidBiome.VoidBiomeActive || MapHandler.Instance == null)
            {
                Forget();
                return;
            }
            // A stage counts only while the final ascent is active and the chain was built, and
            // only when it is a Nadir stage.
            FinalAscentStage current = FinalAscent.Active && FinalAscentBuilder.ChainBuild ? FinalAscentSegments.CurrentStage : null;
            FinalAscentStage stage = current != null && current.Kind == ChainKind.Nadir ? current : null;
            if (!ReferenceEquals(stage, _inside))
            {
                if (_inside != null)
                {
                    Shader.SetGlobalFloat("HeightFogSpirit", 0f);
                    Shader.SetGlobalFloat("HeightFogAmount", 0f);
                    Quiet(_inside);
                }
                _inside = stage;
            }
            // Fades run for every copy, also when the player is in no Nadir stage, so music left
            // behind still fades out.
            FadeOut();
            if (stage == null) return;
            DressEntry(stage);
            ShapeSea(stage);
            ShowSouls(stage);
            Arrive(stage);
            if (Time.unscaledTime < _nextLook) return;
            _nextLook = Time.unscaledTime + 0.5f;
            ProbeRising(stage);
            if (PhotonNetwork.IsMasterClient)
            {
                KeepRising(stage);
                StampGhosts();
            }
            // && binds tighter than ||, so the peak test applies only to the last stage.
            if (ExitLit(stage) || ReferenceEquals(stage, FinalAscentSegments.LastStage) && FinalAscentPlace.Current() == Place.Peak)
                Quiet(stage);
        }

        private static void Forget()
        {
            // Zeroes the height fog globals only when a stage was active, then clears it.
            if (_inside == null) return;
            Shader.SetGlobalFloat("HeightFogSpirit", 0f);
            Shader.SetGlobalFloat("HeightFogAmount", 0f);
            _inside = null;
        }

        /// <summary>
        /// Runs only while the stage's terrain is active. The first call opens the veil colliders.
        /// Before the release it shows the title, fades in the veil and decides the release;
        /// afterwards it steps the quake, veil fall, cue and music volume by the time since At.
        /// </summary>
        private static void Arrive(FinalAscentStage stage)
        {
            Arrival one;
            if (stage.Root == null || stage.Terrain == null || !stage.Terrain.activeInHierarchy
                || !Arrivals.TryGetValue(stage.Root, out one))
                return;
            if (!one.Opened) Open(one, stage.Root);
            if (one.Down)
            {
                ArriveDown(one, stage);
                return;
            }
            Transform root = stage.Root.transform;
            bool start = stage.Root == _startRoot;
            if (one.At < 0f)
            {
                Character atSoul = AtSoul(one, root);
                // Ordinary copies release when a player reaches the soul; the start copy releases
                // on the room's schedule from StartTick.
                bool released = start ? StartTick(one, stage.Root) : atSoul != null;
                // The start copy waits for the local character to spawn before it shows a title; a
                // player at the soul counts as seen even outside the title box.
                Character seen = one.TitledAt < 0f && !one.VeilDown && (!start || _clock.Spawned)
                    ? atSoul ?? InTitleBox(one, root) : null;
                if (seen != null)
                {
                    one.TitledAt = Time.time;
                    ShowTitle(one, stage.Root);
                    if (start) StartTitled(seen);
                }
                if (!one.VeilShown && !one.VeilDown) ShowVeil(one);
                if (!released) return;
                // The start copy's At is set by StartTick, which also handles its release effect.
                if (!start)
                {
                    one.At = Time.time;
                    Release(one, stage.Root);
                }
            }
            else if (start && !one.Shaken) StartTick(one, stage.Root);
            if (!one.VeilShown && !one.VeilDown) ShowVeil(one);
            float since = Time.time - one.At;
            if (!one.Shaken && since >= ShakeDelay)
            {
                one.Shaken = true;
                if (GamefeelHandler.instance != null) GamefeelHandler.instance.AddPerlinShake(6f, 6f, 15f);
            }
            // Example: At 100 s: the quake comes at 103 s, the host's veil falls at 106 s and a
            // guest's at 107 s.
            if (!one.VeilDown && since >= FreeDelay + (PhotonNetwork.IsMasterClient ? 0f : GuestLag))
            {
                one.VeilDown = true;
                DropVeil(one, stage.Root);
            }
            if (!one.Cued && since >= FreeDelay)
            {
                one.Cued = true;
                if (one.Stinger != null && GUIManager.instance != null) GUIManager.instance.ForcePlayStinger(one.Stinger);
                CueGhosts(one, stage.Root);
                StartMusic(one);
            }
            if (one.Music != null && one.Cued && !one.Hushed && one.Music.isActiveAndEnabled && one.Music.volume < 1f)
                one.Music.volume = Mathf.Clamp01((since - FreeDelay) / one.MusicFade);
        }

        // Descending copies: title, music on the way down, quake at the soul, no ghosts.
        private static void ArriveDown(Arrival one, FinalAscentStage stage)
        {
            GameObject root = stage.Root;
            Transform at = root.transform;
            if (one.TitledAt < 0f && InTitleBox(one, at) != null)
            {
                one.TitledAt = Time.time;
                ShowTitle(one, root);
            }
            if (one.CuedAt < 0f && (MusicDue(stage.Ordinal) || SoulFromAbove(one, at) != null))
            {
                one.CuedAt = Time.time;
                one.Cued = true;
                if (one.Stinger != null && GUIManager.instance != null) GUIManager.instance.ForcePlayStinger(one.Stinger);
                StartMusic(one);
                Plugin.Log.LogInfo("[FinalAscent] Builder: descending '" + root.name + "' - stinger and music.");
            }
            if (one.Music != null && one.CuedAt >= 0f && !one.Hushed && one.Music.isActiveAndEnabled && one.Music.volume < 1f)
                one.Music.volume = Mathf.Clamp01((Time.time - one.CuedAt) / one.MusicFade);
            if (one.At < 0f)
            {
                if (SoulFromAbove(one, at) == null) return;
                one.At = Time.time;
                if (one.Release != null) one.Release.SetActive(true);
                Plugin.Log.LogInfo("[FinalAscent] Builder: soul in descending '" + root.name + "' reached - quake, no ghosts.");
            }
            if (!one.Shaken && Time.time - one.At >= ShakeDelay)
            {
                one.Shaken = true;
                if (GamefeelHandler.instance != null) GamefeelHandler.instance.AddPerlinShake(6f, 6f, 15f);
            }
        }

        // A player has come a fifth of the way down a descending stage.
        private static bool MusicDue(int index)
        {
            List<ChainInstance> chain = FinalAscentChain.Instances;
            if (index < 0 || index >= chain.Count || !chain[index].Down) return false;
            float below = Mathf.Lerp(chain[index].Top.y, chain[index].Exit.y, 0.2f);
            float from = Mathf.Min(chain[index].Top.z, chain[index].Exit.z) - VeilShift;
            float to = Mathf.Max(chain[index].Top.z, chain[index].Exit.z) + VeilShift;
            foreach (Character who in Character.AllCharacters)
                if (Counts(who) && who.Center.y < below && who.Center.z >= from && who.Center.z <= to) return true;
            return false;
        }

        /// <summary>
        /// x is not tested: a counted character whose root-local offset from the soul is below 6 on
        /// y and below 11 on z is returned; the first such character wins.
        /// </summary>
        private static Character SoulFromAbove(Arrival one, Transform root)
        {
            foreach (Character who in Character.AllCharacters)
            {
                if (!Counts(who)) continue;
                Vector3 d = root.InverseTransformPoint(who.Center) - one.Soul;
                if (d.y < SoulAbove && d.z < SoulReach) return who;
            }
            return null;
        }

        /// <summary>
        /// Bots, zombies, the scoutmaster and dead or dataless characters never trigger anything.
        /// </summary>
        private static bool Counts(Character who)
        {
            return who != null && !who.isBot && !who.isZombie && !who.isScoutmaster && who.data != null && !who.data.dead;
        }

        /// <summary>
        /// Example: a player 3 below and 5 in front of the soul has offset y -3 and z -5, both
        /// inside the limits, so the soul is reached; anything higher or further on also counts.
        /// </summary>
        private static Character AtSoul(Arrival one, Transform root)
        {
            foreach (Character who in Character.AllCharacters)
            {
                if (!Counts(who)) continue;
                Vector3 d = root.InverseTransformPoint(who.Center) - one.Soul;
                if (d.y > -SoulBelow && d.z > -SoulReach) return who;
            }
            return null;
        }

        /// <summary>
        /// Full three-dimensional test in root space; a copy without a title trigger never matches.
        /// </summary>
        private static Character InTitleBox(Arrival one, Transform root)
        {
            if (one.Title == null) return null;
            foreach (Character who in Character.AllCharacters)
                if (Counts(who) && one.TitleBox.Contains(root.InverseTransformPoint(who.Center))) return who;
            return null;
        }

        /// <summary>
        /// Only the first title is kept; later titles do not move the local stamp.
        /// </summary>
        private static void StartTitled(Character seen)
        {
            StartClock clock = _clock;
            if (clock.Titled) return;
            clock.Titled = true;
            clock.Title = PhotonNetwork.ServerTimestamp;
            clock.By = seen != null && !string.IsNullOrEmpty(seen.characterName) ? seen.characterName : "?";
        }

        // Start copy: offers this client's first spawn and title to the room and plans the release
        // from the earliest of each; returns whether the release has come.
        private static bool StartTick(Arrival one, GameObject root)
        {
            StartClock clock = _clock;
            if (!clock.Spawned && Character.localCharacter != null)
            {
                clock.Spawned = true;
                clock.Spawn = PhotonNetwork.ServerTimestamp;
            }
            if (clock.Spawned) Offer(SpawnKey, clock.Spawn, ref clock.SpawnSent, ref clock.SpawnTold, "first spawn here", null);
            if (clock.Titled) Offer(TitleKey, clock.Title, ref clock.TitleSent, ref clock.TitleTold, "first title here", clock.By);
            int title, spawn;
            // Without a local spawn, or with no title known here or in the room, nothing is
            // planned and the current state is returned.
            if (!clock.Spawned || !Earliest(TitleKey, clock.Titled, clock.Title, out title)
                || !Earliest(SpawnKey, true, clock.Spawn, out spawn))
                return one.At >= 0f;
            int release = Later(title + TitleLead, spawn + SpawnGrace);
            if (clock.Planned && release != clock.Release)
            {
                float moved = (release - clock.Release) / 1000f;
                if (one.At >= 0f) one.At += moved;
                Plugin.Log.LogInfo("[FinalAscent] Nadir start: room keys moved - release re-planned by "
                    + moved.ToString("F1", CultureInfo.InvariantCulture) + " s to " + Seconds(release, spawn) + " s after the first spawn.");
            }
            clock.Planned = true;
            clock.Release = release;
            if (one.At >= 0f) return true;
            int late = PhotonNetwork.ServerTimestamp - release;
            if (late < 0) return false;
            float lateSeconds = late / 1000f;
            one.At = Time.time - lateSeconds;
            Plugin.Log.LogInfo(StartLine(title, spawn, release));
            // 6 s or more late: straight to the late path; more than 4 s: the quake is skipped;
            // otherwise the release effect plays, and Arrive shakes at once if 3 s have already
            // passed.
            if (lateSeconds >= FreeDelay) LateRelease(one, root);
            else if (lateSeconds > ShakeDelay + ShakeLate) one.Shaken = true;
            else if (one.Release != null) one.Release.SetActive(true);
            return true;
        }

        // Writes this client's moment to the room key unless the room already holds an earlier one.
        private static void Offer(string key, int own, ref float sent, ref bool told, string what, string by)
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
            int held;
            bool holds = RoomStamp(key, out held);
            string who = by != null ? " (" + by + " in the box)" : "";
            if (holds && own - held >= 0)
            {
                if (!told)
                {
                    told = true;
                    Plugin.Log.LogInfo(string.Format("{0} Nadir start: {1}{2} at server time {3}, ", Tag, what, who, own)
                        + string.Format("room {0} already holds {1} - kept.", key, held));
                }
                return;
            }
            if (sent >= 0f && Time.unscaledTime - sent < Resend) return;
            sent = Time.unscaledTime;
            told = true;
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { key, own } });
            Plugin.Log.LogInfo(string.Format("{0} Nadir start: {1}{2} at server time {3} ", Tag, what, who, own)
                + "written to " + key + " (room held " + (holds ? held.ToString() : "none") + ").");
        }

        /// <summary>
        /// Returns the earlier of the room value and the own value, if set. Example: own 5000, room
        /// 4000 gives 4000. False only when neither exists.
        /// </summary>
        private static bool Earliest(string key, bool ownSet, int own, out int at)
        {
            int held;
            bool holds = RoomStamp(key, out held);
            at = !holds ? own : (!ownSet || held - own <= 0 ? held : own);
            return holds || ownSet;
        }

        /// <summary>
        /// Compares by difference, so two stamps on either side of the server clock's int wrap
        /// still order correctly.
        /// </summary>
        private static int Later(int a, int b)
        {
            return a - b < 0 ? b : a;
        }

        /// <summary>
        /// Seconds from zero to stamp with one decimal, formatted the same in every culture.
        /// </summary>
        private static string Seconds(int stamp, int zero)
        {
            return ((stamp - zero) / 1000f).ToString("F1", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds the log line with all times as seconds from the first spawn; the quake and veil
        /// times repeat the 3 s and 6 s delays as milliseconds and show the host's veil time.
        /// </summary>
        private static string StartLine(int title, int spawn, int release)
        {
            StartClock clock = _clock;
            string by = clock.Titled && clock.Title == title ? "by " + clock.By
                : clock.Titled ? "elsewhere first; here " + Seconds(clock.Title, spawn) + " s by " + clock.By
                : "elsewhere";
            string here = clock.Spawned && clock.Spawn != spawn ? " (here " + Seconds(clock.Spawn, spawn) + " s)" : "";
            bool byTitle = title + TitleLead - (spawn + SpawnGrace) >= 0;
            return "[FinalAscent] Nadir start: first title " + Seconds(title, spawn) + " s (" + by + "), first spawn 0.0 s" + here
                + " -> release at " + Seconds(release, spawn) + " s (" + (byTitle ? "title + 10" : "spawn + 20") + "), quake "
                + Seconds(release + 3000, spawn) + " s, veil "
                + string.Format("{0} s (from the first spawn; release at server time {1}).", Seconds(release + 6000, spawn), release);
        }

        // A client arriving after the release: veil down at once and ghosts where the room says they are.
        private static void LateRelease(Arrival one, GameObject root)
        {
            one.Shaken = true;
            one.VeilDown = true;
            one.Cued = true;
            DropVeil(one, root);
            foreach (VoidInvisWall wall in one.Walls)
                if (wall != null && wall.wallVisual != null) wall.wallVisual.enabled = false;
            FinalAscentSegments.QuietFromRoom(root);
            int stamp;
            bool stamped = GhostStamp(out stamp);
            int fields = 0;
            foreach (LavaRising ghost in one.Ghosts)
            {
                if (ghost == null || !ghost.enabled) continue;
                if (!ghost.gameObject.activeSelf) ghost.gameObject.SetActive(true);
                fields++;
                if (ghost.started) continue;
                if (stamped)
                {
                    // Example: stamp 25 s ago with a 60 s climb gives 25 s traveled; the value is
                    // clamped to the field's travel time.
                    float traveled = Mathf.Clamp((PhotonNetwork.ServerTimestamp - stamp) / 1000f, 0f, ghost.travelTime);
                    ghost.RecieveLavaData(true, false, traveled, Mathf.Max(ghost.secondsWaitedToStart, ghost.initialWaitTime));
                }
                else
                {
                    if (ghost.fogPlane != null) ghost.fogPlane.SetActive(true);
                    Shader.SetGlobalFloat("HeightFogSpirit", 1f);
                    Shader.SetGlobalFloat("HeightFogAmount", 1f);
                    if (PhotonNetwork.IsMasterClient) ghost.StartWaiting();
                }
            }
            // Cued is already set, so Arrive's volume ramp takes over from the time since At.
            // Example: 16 s late with a 50 s fade gives volume 0.2 on the next frame.
            StartMusic(one);
            Plugin.Log.LogInfo(string.Format("{0} Nadir start: joined after the release - veil down, ghosts at once ({1} ghost field(s), ",
                Tag, fields) + (stamped ? "height from the room" : "height from the host's next sync") + ").");
        }

        /// <summary>
        /// Shows the hero title from the localized text of the copy's trigger; a copy without a
        /// usable trigger only gets a warning.
        /// </summary>
        private static void ShowTitle(Arrival one, GameObject root)
        {
            ForceHeroTextTrigger title = one.Title;
            if (title == null || string.IsNullOrEmpty(title.textIndex) || GUIManager.instance == null)
            {
                Plugin.Log.LogWarning("[FinalAscent] Builder: chamber in '" + root.name + "' without title.");
                return;
            }
            GUIManager.instance.SetHeroTitle(LocalizedText.GetText(title.textIndex, true), title.clip, title.mysteryTime);
            Plugin.Log.LogInfo("[FinalAscent] Builder: chamber in '" + root.name + "' entered - title '" + title.textIndex + "'.");
        }

        private static void Release(Arrival one, GameObject root)
        {
            if (one.Release != null) one.Release.SetActive(true);
            Plugin.Log.LogInfo(string.Format("{0} Builder: soul in '{1}' reached - veil falls and ghosts rise in {2:F0} s.",
                Tag, root.name, FreeDelay));
        }

        // The veil's colliders go off (and, in a descending copy, its visuals too).
        private static void Open(Arrival one, GameObject root)
        {
            one.Opened = true;
            int off = 0;
            foreach (VoidInvisWall wall in one.Walls)
            {
                if (wall == null || wall.wall == null) continue;
                foreach (Collider collider in wall.wall.GetComponentsInChildren<Collider>(true))
                {
                    collider.enabled = false;
                    off++;
                }
                if (one.Down && wall.wallVisual != null) wall.wallVisual.enabled = false;
            }
            Plugin.Log.LogInfo(string.Format("{0} Builder: chamber in '{1}' open ({2} veil colliders off).", Tag, root.name, off));
        }

        /// <summary>
        /// Treated as up when the field is missing or does not hold a bool.
        /// </summary>
        private static bool Up(VoidInvisWall wall)
        {
            if (WallUp == null) return true;
            object value = WallUp.GetValue(wall);
            return !(value is bool up) || up;
        }

        // Fades the veil in after the title.
        private static void ShowVeil(Arrival one)
        {
            float alpha = one.TitledAt < 0f ? 0f : Mathf.Clamp01((Time.time - one.TitledAt) / VeilIn);
            foreach (VoidInvisWall wall in one.Walls)
            {
                MeshRenderer look = wall != null ? wall.wallVisual : null;
                if (look == null) continue;
                if (!Up(wall))
                {
                    look.enabled = false;
                    continue;
                }
                if (alpha > 0f) look.material.SetFloat("_Alpha", alpha);
                look.enabled = alpha > 0f;
            }
            one.VeilShown = alpha >= 1f;
        }

        /// <summary>
        /// A veil that is up and active is dropped through its own TestSoul method; if that is
        /// missing, inactive or throws, the wall object is deactivated. Invoke wraps errors, so the
        /// base exception holds the real message.
        /// </summary>
        private static void DropVeil(Arrival one, GameObject root)
        {
            int fallen = 0;
            foreach (VoidInvisWall wall in one.Walls)
            {
                if (wall == null || wall.wall == null) continue;
                if (WallSoul != null && wall.isActiveAndEnabled && Up(wall))
                {
                    try
                    {
                        WallSoul.Invoke(wall, new object[] { 0 });
                        fallen++;
                        continue;
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("[FinalAscent] Builder: veil '" + wall.name + "' refused ("
                            + e.GetBaseException().Message + ") - wall off only.");
                    }
                }
                wall.wall.SetActive(false);
                fallen++;
            }
            Plugin.Log.LogInfo(string.Format("{0} Builder: veil in '{1}' falls ({2}).", Tag, root.name, fallen));
        }

        /// <summary>
        /// Each enabled field is activated and called through TestSoul; if that is unavailable or
        /// throws, only the master client starts it by StartWaiting. When ghost sheets were already
        /// shown, the field's coroutines are stopped and the fog is set to full at once.
        /// </summary>
        private static void CueGhosts(Arrival one, GameObject root)
        {
            int banner = 0;
            int plain = 0;
            foreach (LavaRising ghost in one.Ghosts)
            {
                if (ghost == null || !ghost.enabled) continue;
                if (!ghost.gameObject.activeSelf) ghost.gameObject.SetActive(true);
                if (GhostSoul != null && ghost.isActiveAndEnabled)
                {
                    try
                    {
                        GhostSoul.Invoke(ghost, new object[] { 1 });
                        if (one.SoulsFrom >= 0f)
                        {
                            ghost.StopAllCoroutines();
                            Shader.SetGlobalFloat("HeightFogAmount", 1f);
                        }
                        banner++;
                        continue;
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("[FinalAscent] Builder: ghost field '" + ghost.name + "' refused ("
                            + e.GetBaseException().Message + ").");
                    }
                }
                if (PhotonNetwork.IsMasterClient) ghost.StartWaiting();
                plain++;
            }
            Plugin.Log.LogInfo(string.Format("{0} Builder: ghosts in '{1}' called - {2} with banner (TestSoul), ", Tag, root.name, banner)
                + string.Format("{0} without (StartWaiting).", plain));
            // The start copy's ghost fields are not probed.
            if (root != _startRoot) Probe(one, root, "cue");
        }

        // Ghost sheets and height fog shown before the release (not in the start or descending copies).
        private static void ShowSouls(FinalAscentStage stage)
        {
            Arrival one;
            if (stage.Root == null || stage.Root == _startRoot || stage.Terrain == null || !stage.Terrain.activeInHierarchy
                || !Arrivals.TryGetValue(stage.Root, out one) || one.Hushed || one.Down)
                return;
            int sheets = 0;
            foreach (LavaRising ghost in one.Ghosts)
            {
                if (ghost == null || !ghost.enabled || ghost.fogPlane == null || !ghost.gameObject.activeInHierarchy) continue;
                if (!ghost.fogPlane.activeSelf) ghost.fogPlane.SetActive(true);
                sheets++;
            }
            if (one.SoulsFrom < 0f)
            {
                one.SoulsFrom = Time.time;
                Plugin.Log.LogInfo(string.Format("{0} Builder: soul sea of '{1}' shown before the release ({2} ghost sheet(s), ",
                    Tag, stage.Root.name, sheets) + string.Format("height fog fades in over {0:F1} s).", SoulsBlend));
            }
            Shader.SetGlobalFloat("HeightFogSpirit", 1f);
            float amount = Mathf.Clamp01((Time.time - one.SoulsFrom) / SoulsBlend);
            if (Shader.GetGlobalFloat("HeightFogAmount") < amount) Shader.SetGlobalFloat("HeightFogAmount", amount);
        }

        /// <summary>
        /// Probes only after the cue and while at least one field has not ended, paced by ProbeAt
        /// and by Frame's half-second check.
        /// </summary>
        private static void ProbeRising(FinalAscentStage stage)
        {
            Arrival one;
            if (stage.Root == null || stage.Root == _startRoot || !Arrivals.TryGetValue(stage.Root, out one)
                || !one.Cued || one.Hushed || Time.time < one.ProbeAt)
                return;
            foreach (LavaRising ghost in one.Ghosts)
            {
                if (ghost != null && ghost.enabled && !ghost.ended)
                {
                    Probe(one, stage.Root, string.Format("{0:F0} s after the cue", Time.time - one.At - FreeDelay));
                    return;
                }
            }
        }

        // Logs the state of the ghost fields, fog and sea.
        private static void Probe(Arrival one, GameObject root, string moment)
        {
            one.ProbeAt = Time.time + (one.At < 0f || Time.time - one.At < ProbeDense ? ProbeEvery : ProbeLater);
            StringBuilder fields = new StringBuilder();
            foreach (LavaRising ghost in one.Ghosts)
            {
                if (ghost == null) continue;
                GameObject plane = ghost.fogPlane;
                MeshRenderer look = plane != null ? plane.GetComponent<MeshRenderer>() : null;
                ParticleSystem bits = plane != null ? plane.GetComponentInChildren<ParticleSystem>(true) : null;
                PlayerTrackParticles tracking = ghost.lava != null ? ghost.lava.GetComponent<PlayerTrackParticles>() : null;
                string body = ghost.lava != null ? ghost.lava.transform.position.y.ToString("F1") : "-";
                fields.Append(" | '" + ghost.name + "' " + (ghost.enabled ? "" : "off, ") + (ghost.started ? "started" : "waiting")
                    + string.Format("{0} {1:F0}/{2:F0} s, body y {3}, plane ", ghost.ended ? " ended" : "", ghost.timeTraveled, ghost.travelTime, body)
                    + (plane == null ? "-" : plane.activeInHierarchy ? "on" : "off")
                    + " at y " + (plane != null ? plane.transform.position.y.ToString("F1") : "-")
                    + " (renderer " + (look == null ? "-" : (look.enabled ? "on" : "off") + (look.isVisible ? ", visible" : ", culled"))
                    + "), particles " + (bits == null ? "-" : (bits.isPlaying ? "playing " : "stopped ") + bits.particleCount)
                    + ", tracking " + (tracking == null ? "-" : tracking.inBounds ? "in bounds" : "out of bounds"));
            }
            Camera cam = Camera.main;
            Character local = Character.localCharacter;
            string sea = one.Sea == null ? "none"
                : one.Sea.gameObject.activeInHierarchy ? string.Format("on at y {0:F1}", one.Sea.transform.position.y)
                : one.SeaDone ? "off" : "not shaped yet";
            float maxFog = AmbienceManager.instance != null ? AmbienceManager.instance.maxFog : -1f;
            Plugin.Log.LogInfo("[FinalAscent] Ghost probe '" + root.name + "' (" + moment + "): HeightFogAmount "
                + string.Format("{0:F2}, HeightFogHeight {1:F1}, ", Shader.GetGlobalFloat("HeightFogAmount"), Shader.GetGlobalFloat("HeightFogHeight"))
                + string.Format("HeightFogSpirit {0:F0}, InSpace {1:F2}, maxFog ", Shader.GetGlobalFloat("HeightFogSpirit"), Shader.GetGlobalFloat("InSpace"))
                + string.Format("{0:F0}, camera y {1}, player y ", maxFog, cam != null ? cam.transform.position.y.ToString("F1") : "-")
                + string.Format("{0}, Spirit marker {1}, sea {2}{3}.", local != null ? local.Center.y.ToString("F1") : "-",
                    SpiritMarker(root), sea, fields));
        }

        /// <summary>
        /// Reports the entry stored under key 2 in the fog patch's Chosen dictionary, and whether
        /// it lies in this copy.
        /// </summary>
        private static string SpiritMarker(GameObject root)
        {
            Dictionary<int, ForceFogShaderHeight> chosen = ChosenMarkers != null
                ? ChosenMarkers.GetValue(null) as Dictionary<int, ForceFogShaderHeight> : null;
            ForceFogShaderHeight marker;
            if (chosen == null || !chosen.TryGetValue(2, out marker) || marker == null) return "-";
            string where = marker.transform.IsChildOf(root.transform) ? "this copy" : "elsewhere";
            return string.Format("'{0}' y {1:F1} ({2}{3})", marker.name, marker.transform.position.y, where,
                marker.isActiveAndEnabled ? "" : ", inactive");
        }

        /// <summary>
        /// Starts silent; the volume ramps in Arrive or ArriveDown. A quieted copy never restarts
        /// its music.
        /// </summary>
        private static void StartMusic(Arrival one)
        {
            if (one.Music == null || one.Hushed) return;
            one.Music.volume = 0f;
            one.Music.gameObject.SetActive(true);
        }

        // The stage's campfire has been lit.
        private static bool ExitLit(FinalAscentStage stage)
        {
            Arrival one;
            if (stage.Root == null || stage.Campfire == null || !Arrivals.TryGetValue(stage.Root, out one)) return false;
            if (one.Exit == null) one.Exit = stage.Campfire.GetComponentInChildren<Campfire>(true);
            return one.Exit != null && one.Exit.state != 0;
        }

        // Stops the stage's music: it moves out of the copy and fades out (see FadeOut).
        private static void Quiet(FinalAscentStage stage)
        {
            Arrival one;
            if (stage.Root == null || !Arrivals.TryGetValue(stage.Root, out one) || one.Hushed) return;
            one.Hushed = true;
            if (one.Music != null && one.Music.gameObject.activeSelf)
            {
                MapHandler map = MapHandler.Instance;
                if (map != null) one.Music.transform.SetParent(map.transform, true);
                one.FadeFrom = Time.time;
            }
        }

        /// <summary>
        /// Example: 1.5 s into a 3 s fade leaves 0.5, and the volume is capped there. When the fade
        /// ends or the source is no longer active, the music object is deactivated and the fade
        /// stops.
        /// </summary>
        private static void FadeOut()
        {
            foreach (Arrival one in Arrivals.Values)
            {
                if (one.FadeFrom < 0f || one.Music == null) continue;
                float left = 1f - (Time.time - one.FadeFrom) / MusicOut;
                if (left > 0f && one.Music.isActiveAndEnabled)
                    one.Music.volume = Mathf.Min(one.Music.volume, left);
                else
                {
                    one.Music.gameObject.SetActive(false);
                    one.FadeFrom = -1f;
                }
            }
        }

        // Host: ghost fields that have not begun waiting after the cue are started.
        private static void KeepRising(FinalAscentStage stage)
        {
            Arrival one;
            if (stage.Root == null || !Arrivals.TryGetValue(stage.Root, out one) || !one.Cued) return;
            foreach (LavaRising ghost in one.Ghosts)
                if (ghost != null && ghost.enabled && !ghost.started && ghost.secondsWaitedToStart <= 0f)
                    ghost.StartWaiting();
        }

        // The camp in front of the stage (or on it, when descending) is painted with the chamber's rock.
        private static void DressEntry(FinalAscentStage stage)
        {
            Arrival one;
            if (stage.Root == null || stage.Terrain == null || !stage.Terrain.activeInHierarchy
                || !Arrivals.TryGetValue(stage.Root, out one) || one.Dressed)
                return;
            FinalAscentStage owner = one.Down ? stage : StageBefore(stage);
            GameObject camp = owner != null ? owner.Campfire : null;
            Material soil = one.Soil != null ? one.Soil.sharedMaterial : null;
            Material stone = one.Stone != null ? one.Stone.sharedMaterial : null;
            // Each material stands in for the other when one is missing.
            soil = soil != null ? soil : stone;
            stone = stone != null ? stone : soil;
            if (camp == null
                || (!one.Down && (owner.Mod != null || owner.Kind == ChainKind.Citadel || owner.Kind == ChainKind.Kiln))
                || soil == null)
            {
                one.Dressed = true;
                return;
            }
            if (!camp.activeInHierarchy) return;
            one.Dressed = true;
            Transform campRoot = camp.transform;
            HashSet<Transform> statues = new HashSet<Transform>();
            foreach (RespawnChest chest in camp.GetComponentsInChildren<RespawnChest>(true))
            {
                Transform parent = chest.transform.parent;
                // A chest's parent marks the statue, unless the parent is the camp itself.
                statues.Add(parent != null && parent != campRoot ? parent : chest.transform);
            }
            HashSet<Material> swapped = new HashSet<Material>();
            List<MeshRenderer> plinths = new List<MeshRenderer>();
            FinalAscentNadirFoliage.Batch twins = new FinalAscentNadirFoliage.Batch(camp.name);
            int painted = 0;
            foreach (MeshRenderer look in camp.GetComponentsInChildren<MeshRenderer>(false))
            {
                int role = RoleOf(look.transform, campRoot, statues);
                if (role == 1) continue;
                if (role == 2) plinths.Add(look);
                else if (Paint(look, look.gameObject.layer == SoilLayer ? soil : stone, swapped, twins)) painted++;
            }
            int plinthsPainted = 0;
            foreach (MeshRenderer look in plinths)
                if (look.sharedMaterial != null && swapped.Contains(look.sharedMaterial) && Paint(look, soil, null, twins))
                    plinthsPainted++;
            Plugin.Log.LogInfo("[FinalAscent] Builder: camp '" + camp.name + "' " + (one.Down ? "on the island of" : "in front of")
                + " '" + stage.Root.name + "' in the chamber's rock "
                + string.Format("({0} renderers, {1} plinths).", painted, plinthsPainted));
            FinalAscentNadirFoliage.Run(twins);
        }

        /// <summary>
        /// Returns null for the first stage; a stage that is not in the list yields the last stage.
        /// </summary>
        private static FinalAscentStage StageBefore(FinalAscentStage stage)
        {
            FinalAscentStage before = null;
            foreach (FinalAscentStage candidate in FinalAscentSegments.AllStages())
            {
                if (ReferenceEquals(candidate, stage)) break;
                before = candidate;
            }
            return before;
        }

        // Shapes the copy's sea across frames, once the previous stage has gone (or after a wait).
        private static void ShapeSea(FinalAscentStage stage)
        {
            Arrival one;
            if (stage.Root == null || stage.Terrain == null || !stage.Terrain.activeInHierarchy
                || !Arrivals.TryGetValue(stage.Root, out one) || one.Sea == null || one.SeaDone)
                return;
            if (one.SeaJob == null)
            {
                if (one.SeaAsked < 0f) one.SeaAsked = Time.time;
                FinalAscentStage before = StageBefore(stage);
                GameObject old = before != null ? before.ToDeactivate : null;
                if (!one.Down && old != null && old.activeInHierarchy && Time.time - one.SeaAsked < SeaWait) return;
                ChainInstance place = one.Down ? PlaceOf(stage.Root) : null;
                if (place != null && FinalAscentChain.SummitFoot(place.Index))
                {
                    one.SeaDone = true;
                    return;
                }
                one.SeaJob = place != null
                    ? FinalAscentNadirSea.BeginTurned(stage.Root, one.Sea, place)
                    : FinalAscentNadirSea.Begin(stage.Root, one.Sea, ShiftOf(stage.Root));
                if (one.SeaJob == null)
                {
                    one.SeaDone = true;
                    return;
                }
            }
            if (FinalAscentNadirSea.Step(one.SeaJob))
            {
                one.SeaJob = null;
                one.SeaDone = true;
            }
        }

        // 1: kept as it is (kept floor, campfire, luggage, item), 2: part of a statue, 0: painted.
        private static int RoleOf(Transform part, Transform camp, HashSet<Transform> statues)
        {
            int role = 0;
            for (Transform t = part; t != null && t != camp; t = t.parent)
            {
                if (KeptFloors.Contains(t) || t.GetComponent<Campfire>() != null || t.GetComponent<Luggage>() != null
                    || t.GetComponent<Item>() != null)
                    return 1;
                if (statues.Contains(t)) role = 2;
            }
            return role;
        }

        // Replaces the opaque and alpha-tested materials of a renderer.
        private static bool Paint(MeshRenderer look, Material want, HashSet<Material> swapped, FinalAscentNadirFoliage.Batch twins)
        {
            Material[] mats = look.sharedMaterials;
            bool changed = false;
            ulong twoSided = 0UL;
            for (int i = 0; i < mats.Length; i++)
            {
                Material mat = mats[i];
                if (mat == null || mat == want || mat.renderQueue >= 2450) continue;
                if (swapped != null) swapped.Add(mat);
                if (i < 64 && FinalAscentNadirFoliage.TwoSided(mat)) twoSided |= 1UL << i;
                mats[i] = want;
                changed = true;
            }
            if (changed)
            {
                look.sharedMaterials = mats;
                FinalAscentNadirFoliage.Add(twins, look, twoSided);
            }
            return changed;
        }

        // The summit cap loses its own mood zones, light and cloud rings; the copy's void mood reaches past it.
        internal static void CoverPeak(GameObject cap, GameObject root)
        {
            if (cap == null || root == null) return;
            int zones = 0;
            foreach (SpecialDayZone zone in cap.GetComponentsInChildren<SpecialDayZone>(true))
            {
                if (zone != null && !zone.globalZone && zone.gameObject.activeSelf && !zone.name.Contains("FinalCutscene"))
                {
                    zone.gameObject.SetActive(false);
                    zones++;
                }
            }
            int lights = 0;
            foreach (Transform child in cap.transform)
            {
                if ((child.name == "Light" && child.GetComponent<BakedVolumeLight>() != null || child.name.StartsWith("Cloud Ring"))
                    && child.gameObject.activeSelf)
                {
                    child.gameObject.SetActive(false);
                    lights++;
                }
            }
            Transform moodAt = TerrainOf(root).transform.Find("Void special day");
            SpecialDayZone mood = moodAt != null ? moodAt.GetComponent<SpecialDayZone>() : null;
            if (mood == null)
            {
                Plugin.Log.LogWarning("[FinalAscent] Builder: no void mood in '" + root.name + "' - PEAK update?");
                return;
            }
            Vector3 at = mood.transform.position;
            Vector3 size = mood.bounds.size;
            float near = at.z - size.z * 0.5f;
            // Example: mood centred at z 500 with depth 400 keeps its near edge at 300 and ends at
            // whichever is greater, 700 or 2300 plus the peak offset.
            float far = Mathf.Max(at.z + size.z * 0.5f, CapFarZ + FinalAscentChain.PeakOffset.z);
            mood.transform.position = new Vector3(at.x, at.y, (near + far) * 0.5f);
            mood.bounds.size = new Vector3(size.x, size.y, far - near);
            mood.bounds.center = mood.transform.position;
            mood.outerBounds.center = mood.transform.position;
            mood.outerBounds.size = mood.bounds.size + Vector3.one * mood.blendSize;
            Plugin.Log.LogInfo(string.Format("{0} Builder: PEAK on '{1}' without summit mood ({2} zone(s), {3} light/clouds off), ",
                Tag, root.name, zones, lights) + string.Format("void mood up to z {0:F0}.", far));
        }
    }
}
