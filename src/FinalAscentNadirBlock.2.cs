/*
 * Strips cloned Nadir blocks of the parts the chain must not carry and records, per copy, the
 * state its arrival needs: title box, veils, ghost fields, soul music and a lowered sea. Prepare
 * runs once per clone and fills Roots and Arrivals. Build then runs level generation inside each
 * root while the rest of the scene is isolated. Frame then drives the Nadir stage the local player
 * is in, from the title and veil through the release, quake, veil drop, ghost cue and music, and
 * fades it all out on leaving. The start copy's release time is agreed through Photon room
 * properties holding server timestamps, and Reset clears all static state for a new run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using ExitGames.Client.Photon;
using HarmonyLib;
using Peak;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    /// <summary>
    /// Builds the Nadir copies (Beach + Nadir Peak) under the chain, cleared of what the chain must not
    /// carry, and plays their arrival: title, veil, quake, ghosts and soul music. The start copy runs on a
    /// release clock shared through room properties, so every player and late joiner plays the same moment.
    /// </summary>
    internal static class FinalAscentNadirBlock
    {
        /// <summary>
        /// Prefix of every log line written here, so these lines can be filtered from the rest of
        /// the log.
        /// </summary>
        private const string Tag = "[FinalAscent]";

        /// <summary>
        /// Further copies move their veil parent this many units along world +z (Vector3.forward);
        /// the start copy keeps its veil where it is.
        /// </summary>
        private const float VeilShift = 20f;
        /// <summary>
        /// Radius around the start copy's wreck centre in which ClearCamp removes generated props.
        /// </summary>
        private const float WreckClear = 24f;
        /// <summary>
        /// Radius around the start copy's spawn field in which ClearCamp removes generated props.
        /// </summary>
        private const float SpawnClear = 21f;
        /// <summary>
        /// Subtracted from the chain's Nadir entry height to get the vertical shift of ghost bodies
        /// and the kept sea in further copies; an entry at y 1729.5 gives a shift of 1000.
        /// </summary>
        private const float VanillaSpawnY = 729.5f;
        private const float GhostBelow = 1.5f;
        /// <summary>
        /// Seconds after the release time (Arrival.At) at which the camera quake plays.
        /// </summary>
        private const float ShakeDelay = 3f;
        /// <summary>
        /// Seconds after the release at which the veil falls and the stinger, ghost cue and soul
        /// music start.
        /// </summary>
        private const float FreeDelay = 6f;
        /// <summary>
        /// Extra second before the veil falls on non-master clients. The stinger, ghosts and music
        /// still start at FreeDelay.
        /// </summary>
        private const float GuestLag = 1f;
        /// <summary>
        /// Seconds over which the veil's alpha climbs from 0 to 1 after the title is first seen.
        /// </summary>
        private const float VeilIn = 2f;
        /// <summary>
        /// AtSoul counts a character once it is less than this far behind the soul along the root's
        /// local z axis.
        /// </summary>
        private const float SoulReach = 11f;
        /// <summary>
        /// AtSoul also needs the character to be less than this far below the soul on the root's
        /// local y axis.
        /// </summary>
        private const float SoulBelow = 4f;
        /// <summary>
        /// Seconds over which hushed soul music drops to silence in FadeOut before its object is
        /// deactivated.
        /// </summary>
        private const float MusicOut = 3f;
        /// <summary>
        /// ShapeSea waits at most this long for the previous stage's object to turn inactive before
        /// shaping the sea anyway.
        /// </summary>
        private const float SeaWait = 5f;
        /// <summary>
        /// Seconds over which ShowSouls raises the global HeightFogAmount from 0 to 1.
        /// </summary>
        private const float SoulsBlend = 1.5f;
        /// <summary>
        /// Probe interval before the release and during the first ProbeDense seconds after it.
        /// </summary>
        private const float ProbeEvery = 5f;
        private const float ProbeDense = 60f;
        /// <summary>
        /// Probe interval once more than ProbeDense seconds have passed since the release.
        /// </summary>
        private const float ProbeLater = 30f;
        /// <summary>
        /// CoverPeak stretches the copy's void mood to at least this z, plus the chain's peak
        /// offset.
        /// </summary>
        private const float CapFarZ = 2300f;

        /// <summary>
        /// Every prepared copy, in Prepare order. Frame checks Roots[0] to decide whether any Nadir
        /// block exists.
        /// </summary>
        private static readonly List<GameObject> Roots = new List<GameObject>();
        /// <summary>
        /// Roots that Sleep turned off, so Wake turns back on only those and leaves roots that were
        /// already inactive alone.
        /// </summary>
        private static readonly List<GameObject> Sleeping = new List<GameObject>();

        /// <summary>
        /// Path under Beach_Segment of the second wreck that StartSea removes from the start copy.
        /// </summary>
        private const string VoidWreck = "Default/Props/Plane";

        /// <summary>
        /// Child of VoidWreck destroyed by StartSea. If it is missing, the whole VoidWreck object
        /// is hidden instead.
        /// </summary>
        private const string VoidWreckHull = "crashed plane void";

        /// <summary>
        /// World position used as the soul when a copy has no Soul Statue. KeepSoul turns it into
        /// the copy's local space.
        /// </summary>
        private static readonly Vector3 VanillaSoul = new Vector3(3.7f, 742.7f, 199.5f);

        /// <summary>
        /// Reflection handle on a static map in FinalAscentFogHeightPatch. SpiritMarker only reads
        /// it for probe logs and prints "-" when it is missing.
        /// </summary>
        private static readonly FieldInfo ChosenMarkers = AccessTools.Field(typeof(FinalAscentFogHeightPatch), "Chosen");
        /// <summary>
        /// HideKillPlane hides the renderers of kill planes with exactly this object name and skips
        /// the rest.
        /// </summary>
        private const string StartKillPlane = "KillPlane";

        /// <summary>
        /// Layer index of "Terrain", or 20 when no layer has that name. DressEntry paints renderers
        /// on this layer with soil and all others with stone.
        /// </summary>
        private static readonly int SoilLayer = LayerOr("Terrain", 20);

        /// <summary>
        /// Handle on the veil's private TestSoul. DropVeil invokes it with 0 and falls back to
        /// deactivating the wall when it is null or throws.
        /// </summary>
        private static readonly MethodInfo WallSoul = AccessTools.Method(typeof(VoidInvisWall), "TestSoul");
        /// <summary>
        /// Handle on the ghost field's private TestSoul. CueGhosts invokes it with 1 and falls back
        /// to StartWaiting on the host.
        /// </summary>
        private static readonly MethodInfo GhostSoul = AccessTools.Method(typeof(LavaRising), "TestSoul");
        /// <summary>
        /// Private wall state read by Up. When the field is missing, every wall counts as up.
        /// </summary>
        private static readonly FieldInfo WallUp = AccessTools.Field(typeof(VoidInvisWall), "_wallActive");
        /// <summary>
        /// Private start height of a ghost field, used by StartGhostTop as the lower end of its
        /// height estimate.
        /// </summary>
        private static readonly FieldInfo GhostFrom = AccessTools.Field(typeof(LavaRising), "startHeight");

        // the release clock of the start copy, kept in room properties: the first spawn and the first
        // title seen; the release falls at the later of title + 10 s and spawn + 20 s
        private const int TitleLead = 10000;
        /// <summary>
        /// Both leads are in milliseconds because they are added to Photon server timestamps. A
        /// first title at 5000 and a first spawn at 0 give the later of 15000 and 20000, so the
        /// release falls at 20000.
        /// </summary>
        private const int SpawnGrace = 20000;
        /// <summary>
        /// Offer writes its own stamp to the room at most once per this many unscaled seconds while
        /// the room still lacks it or holds a later one.
        /// </summary>
        private const float Resend = 2f;
        /// <summary>
        /// TellAltar logs only the first altar it sees. Reset does not clear this flag, so the line
        /// appears once per process.
        /// </summary>
        private static bool _altarTold;

        /// <summary>
        /// Set by Prepare for the clone prepared with start true and cleared by Reset. Most
        /// start-copy logic compares roots against it.
        /// </summary>
        private static GameObject _startRoot;
        /// <summary>
        /// The Nadir stage seen on the last Frame. When it changes, the fog globals are zeroed and
        /// the old stage is hushed.
        /// </summary>
        private static FinalAscentStage _inside;
        /// <summary>
        /// Unscaled time of the next half-second check in Frame (probe, host ghost nudges, exit
        /// test).
        /// </summary>
        private static float _nextLook;

        /// <summary>
        /// Per-copy arrival state, stored in Arrivals under the copy's root. Soul and TitleBox are
        /// in the root's local space. Every time field holds Time.time, with -1 meaning "not yet".
        /// The flags only ever go from false to true, and Reset drops the whole object.
        /// </summary>
        private sealed class Arrival
        {
            internal ForceHeroTextTrigger Title;
            internal Vector3 Soul;
            internal Bounds TitleBox;
            internal GameObject Release;
            internal AudioSource Music;
            internal AudioClip Stinger;
            internal MeshRenderer Soil;
            internal MeshRenderer Stone;
            /// <summary>
            /// Campfire of the stage's exit, looked up once by ExitLit and cached.
            /// </summary>
            internal Campfire Exit;
            internal bool Opened, Shaken, VeilShown, VeilDown, Cued, Hushed, Dressed;
            internal readonly List<VoidInvisWall> Walls = new List<VoidInvisWall>();
            internal readonly List<LavaRising> Ghosts = new List<LavaRising>();
            /// <summary>
            /// Seconds for the music to ramp to full volume. KeepSoul replaces this default with
            /// the pillar's fade time, never below 1.
            /// </summary>
            internal float MusicFade = 50f;
            /// <summary>
            /// At is the release time. For the start copy, StartTick may set it in the past so a
            /// late joiner lands mid-sequence.
            /// </summary>
            internal float At = -1f, TitledAt = -1f, FadeFrom = -1f, SeaAsked = -1f, ProbeAt = -1f, SoulsFrom = -1f;

            /// <summary>
            /// Renderer of the lowered sea that KeepSea keeps in further copies. It stays null for
            /// the start copy and when the visual is missing.
            /// </summary>
            internal MeshRenderer Sea;
            /// <summary>
            /// Running shaping job. ShapeSea steps it every frame until it reports done, then sets
            /// SeaDone.
            /// </summary>
            internal FinalAscentNadirSea.Job SeaJob;
            internal bool SeaDone;
        }

        internal static bool Any => Roots.Count > 0;

        /// <summary>
        /// Called before a new run. Forget runs while _inside still holds the old stage, so the fog
        /// globals are zeroed. A fresh StartClock stops stamps and plans of the earlier run from
        /// carrying over.
        /// </summary>
        internal static void Reset()
        {
            Roots.Clear();
            Sleeping.Clear();
            Arrivals.Clear();
            KeptFloors.Clear();
            FinalAscentNadirFoliage.Reset();
            Forget();
            _startRoot = null;
            _stamped = false;
            _clock = new StartClock();
            FinalAscentVoid.ForgetBlocks();
        }

        // room key holding the server time the start copy's ghosts began rising
        internal const string GhostKey = "FAng";

        // room keys of the start copy's release clock: the first title and the first spawn, server time
        internal const string TitleKey = "FAnt";
        internal const string SpawnKey = "FAns";
        /// <summary>
        /// The host stamps the ghost start only once. The flag is also set when the room already
        /// holds a stamp from someone else.
        /// </summary>
        private static bool _stamped;

        /// <summary>
        /// A joiner more than ShakeDelay + ShakeLate (4 s) past the release skips the quake.
        /// Between that and FreeDelay, only the veil drop and the cue remain.
        /// </summary>
        private const float ShakeLate = 1f;
        /// <summary>
        /// Replaced by Reset, so each run starts with nothing stamped, planned or logged.
        /// </summary>
        private static StartClock _clock = new StartClock();

        /// <summary>
        /// This device's view of the start copy's release clock. Title and Spawn are the local
        /// server-time stamps. TitleSent and SpawnSent hold the unscaled time of the last write to
        /// the room. Planned and Release hold the last computed release, so a change in the room
        /// keys can shift the local timeline.
        /// </summary>
        private sealed class StartClock
        {
            internal bool Titled, Spawned;          // local: seen on this device
            internal int Title, Spawn;              // server timestamps, 0 = not stamped locally
            internal float TitleSent = -1f, SpawnSent = -1f;
            internal bool TitleTold, SpawnTold;     // log line written once
            internal string By;
            internal bool Planned;
            internal int Release;                   // the planned release, server time
        }

        /// <summary>
        /// Arrival state of each prepared root, filled by Prepare and read by every per-frame step.
        /// </summary>
        private static readonly Dictionary<GameObject, Arrival> Arrivals = new Dictionary<GameObject, Arrival>();

        internal static GameObject StartRoot => _startRoot;
        /// <summary>
        /// True once the start copy has a local release time, the room holds a ghost stamp, or any
        /// of its ghost fields has started. Without a start copy it is always false.
        /// </summary>
        internal static bool StartReleased
        {
            get
            {
                if (_startRoot == null || !Arrivals.TryGetValue(_startRoot, out var start)) return false;
                if (start.At >= 0f || GhostStamp(out _)) return true;
                foreach (var ghost in start.Ghosts)
                    if (ghost != null && ghost.started) return true;
                return false;
            }
        }
        /// <summary>
        /// Finds the highest ghost body of the start copy. When the room holds a ghost stamp, it
        /// also estimates each running field's height by lerping from its start height to its top
        /// by elapsed / travelTime. With travelTime 100 s, 25 s played, a start at 700 and a top at
        /// 900, the estimate is 750. Returns false when no field has a body.
        /// </summary>
        internal static bool StartGhostTop(out float top)
        {
            top = float.NegativeInfinity;
            if (_startRoot == null || !Arrivals.TryGetValue(_startRoot, out var start)) return false;
            var world = GhostStamp(out var stamp);
            // Server timestamps are int milliseconds. The difference is floored at 0, so a stamp
            // that is ahead yields no progress.
            var played = world ? Mathf.Max(0f, (PhotonNetwork.ServerTimestamp - stamp) / 1000f) : 0f;
            foreach (var ghost in start.Ghosts)
            {
                if (ghost == null || ghost.lava == null) continue;
                var y = ghost.lava.transform.position.y;
                top = Mathf.Max(top, y);
                if (world && ghost.enabled && ghost.topTransform != null && ghost.travelTime > 0f)
                {
                    // Falls back to the body's current height when the reflected start height is
                    // unavailable or not a float.
                    var from = GhostFrom != null && GhostFrom.GetValue(ghost) is float f ? f : y;
                    top = Mathf.Max(top, Mathf.Lerp(from, ghost.topTransform.position.y, played / ghost.travelTime));
                }
            }
            return !float.IsNegativeInfinity(top);
        }
        /// <summary>
        /// Resting height of the start copy's ghosts, shifted with the start copy.
        /// </summary>
        internal static float StartGhostRest => 728f + FinalAscentChain.NadirStartShift.y;

        /// <summary>
        /// Summit floors reparented into camps by KeepSummitFloor. RoleOf treats them as kept, so
        /// DressEntry never repaints them.
        /// </summary>
        private static readonly HashSet<Transform> KeptFloors = new HashSet<Transform>();

        // a Room Custom Property (Hashtable key) holding the host's ghost stamp
        private static bool GhostStamp(out int stamp)
        {
            return RoomStamp(GhostKey, out stamp);
        }

        /// <summary>
        /// Only an int stored under the key counts. With no room, no key or another value type, the
        /// result is false and the stamp is 0.
        /// </summary>
        private static bool RoomStamp(string key, out int stamp)
        {
            stamp = 0;
            Hashtable props = PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                ? PhotonNetwork.CurrentRoom.CustomProperties : null;
            if (props != null && props.TryGetValue(key, out var value) && value is int i)
            {
                stamp = i;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tests only x and z against the start title box in the start root's local space, widened
        /// by clear on each side; height is ignored. With a box centre x of 0, an x extent of 5 and
        /// clear 2, any local x from -7 to 7 passes.
        /// </summary>
        internal static bool InStartTitle(Vector3 at, float clear)
        {
            if (_startRoot == null || !Arrivals.TryGetValue(_startRoot, out var start) || start.Title == null) return false;
            var local = _startRoot.transform.InverseTransformPoint(at);
            var b = start.TitleBox;
            return Mathf.Abs(local.x - b.center.x) <= b.extents.x + clear &&
                   Mathf.Abs(local.z - b.center.z) <= b.extents.z + clear;
        }

        // host only: the first started ghost of the start copy stores its start time in the room for joiners
        private static void StampGhosts()
        {
            // Photon's server clock is shared, so storing "now minus time travelled" gives joiners
            // the same start. A field 3.5 s in at server time 100000 is stored as 96500.
            if (_stamped || _startRoot == null || !PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
            if (!Arrivals.TryGetValue(_startRoot, out var start)) return;
            if (GhostStamp(out _)) { _stamped = true; return; }
            foreach (var ghost in start.Ghosts)
            {
                if (ghost == null || !ghost.started) continue;
                var stamp = PhotonNetwork.ServerTimestamp - (int)(ghost.timeTraveled * 1000f);
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { GhostKey, stamp } }, null, null);
                _stamped = true;
                Plugin.Log.LogInfo($"{Tag} Builder: ghosts of the Nadir start rise ({ghost.timeTraveled:F1} s in) - start stored in " +
                    "the room for joiners.");
                return;
            }
        }

        /// <summary>
        /// True for any transform inside a prepared copy. Destroyed roots are skipped.
        /// </summary>
        internal static bool Holds(Transform leaf)
        {
            if (leaf == null) return false;
            foreach (var root in Roots)
                if (root != null && leaf.IsChildOf(root.transform)) return true;
            return false;
        }

        /// <summary>
        /// The copy's Beach/Beach_Segment, or the root itself when that path is absent.
        /// </summary>
        internal static GameObject TerrainOf(GameObject root)
        {
            var segment = root != null ? root.transform.Find("Beach/Beach_Segment") : null;
            return segment != null ? segment.gameObject : root;
        }

        /// <summary>
        /// Strips a fresh clone and records its Arrival. KeepSoul must run before Soul Statue is
        /// dropped, because it moves the music and release effect out of the statue. The start copy
        /// loses Water (1) at once and keeps its beach ambience. Further copies keep Water (1) for
        /// KeepSea, lose the ambience, and have their veil, ghost bodies and mood zone adjusted.
        /// </summary>
        internal static void Prepare(GameObject clone, bool start)
        {
            var removed = 0;
            // Removes VoidBiome components only; their objects stay. Each removal adds to the
            // logged count.
            foreach (var biome in clone.GetComponentsInChildren<VoidBiome>(true))
            { UnityEngine.Object.DestroyImmediate(biome); removed++; }

            var beach = clone.transform.Find("Beach");
            var segment = beach != null ? beach.Find("Beach_Segment") : null;
            removed += Drop(segment, "Boat");
            if (start) removed += Drop(segment, "Water (1)");
            removed += Drop(segment, "WaterZone (1)");
            // The start copy is registered as _startRoot before StartSea and ClearStartKeys, which
            // both act on the new start.
            if (start)
            {
                _startRoot = clone;
                StartSea(clone, segment);
                ClearStartKeys();
            }
            else removed += Drop(beach, "Ambience Beach");
            removed += Drop(segment, "Nadir Peak/Flare");
            removed += Drop(segment, "Nadir Peak/Peak Gate Moon");
            var arrival = new Arrival();
            KeepSoul(clone, segment, arrival);
            removed += Drop(segment, "Soul Statue");
            // Logs the altar's components before the next line destroys it.
            TellAltar(segment);
            removed += Drop(segment, "Platform/Soul Spawner");

            // When the veil is not at its usual path, the first VoidInvisWall anywhere in the
            // clone stands in, and a warning records which one.
            var veilParent = segment != null ? segment.Find("VoidInvisWall") : null;
            if (veilParent == null)
            {
                var anyVeil = clone.GetComponentInChildren<VoidInvisWall>(true);
                veilParent = anyVeil != null ? anyVeil.transform : null;
                Plugin.Log.LogWarning($"{Tag} Builder: 'VoidInvisWall' not under Beach_Segment - " +
                    (veilParent != null ? "using '" + veilParent.name + "'." : "no veil in the Nadir copy - PEAK update?"));
            }
            if (veilParent != null && !start)
            {
                veilParent.position += Vector3.forward * VeilShift;
            }
            // Collects every veil in the clone, wherever it sits, not only those under veilParent.
            arrival.Walls.AddRange(clone.GetComponentsInChildren<VoidInvisWall>(true));
            // Every title trigger is disabled so Arrive alone decides when the title shows. The
            // first one found defines TitleBox. Its centre is taken in root-local space, and its
            // extents are used as given.
            foreach (var title in clone.GetComponentsInChildren<ForceHeroTextTrigger>(true))
            {
                title.enabled = false;
                if (arrival.Title == null)
                {
                    arrival.Title = title;
                    arrival.TitleBox = new Bounds(clone.transform.InverseTransformPoint(title.transform.position + title.centerOffset), title.extents);
                }
            }

            // Height by which further copies lower or raise their ghost bodies and sea; 0 for the
            // start copy.
            var shift = start ? 0f : FinalAscentChain.NadirEntry.y - VanillaSpawnY;
            foreach (var ghost in clone.GetComponentsInChildren<LavaRising>(true))
            {
                // Only bodies inside this clone are moved. Every field's body is shifted, but only
                // SecondaryIndependentRise fields are kept as the copy's ghosts.
                if (ghost.lava != null && ghost.lava.transform.IsChildOf(clone.transform))
                    ghost.lava.transform.position += Vector3.up * shift;
                if (ghost.risingFieldType == LavaRising.RisingFieldType.SecondaryIndependentRise) arrival.Ghosts.Add(ghost);
            }
            if (!start)
            {
                // The sea is moved by the same shift as the ghosts. A dropped sea adds one to the
                // removed count.
                arrival.Sea = KeepSea(segment, shift, out var dropped);
                removed += dropped ? 1 : 0;

                HideKillPlane(clone, "mid copy");
                ClipMood(clone, segment);
            }
            // Ground and bridge renderers supply the soil and stone materials for DressEntry and
            // StoneOf.
            arrival.Soil = LookOf(segment, "Ground");
            arrival.Stone = LookOf(segment, "Nadir Peak/Peak Bridge.001");
            Arrivals[clone] = arrival;

            // Tags the clone as a Void biome tied to the current map handler, adding the Biome
            // component if the clone has none.
            var biomeTag = clone.GetComponent<Biome>();
            if (biomeTag == null) biomeTag = clone.AddComponent<Biome>();
            biomeTag.biomeType = Biome.BiomeType.Void;
            biomeTag.mapHandler = Singleton<MapHandler>.Instance;

            Roots.Add(clone);
            FinalAscentVoid.AddBlock(clone);
            Plugin.Log.LogInfo($"{Tag} Builder: Nadir block '{clone.name}'{(start ? " (start)" : "")} prepared ({removed} parts removed, " +
                $"{arrival.Walls.Count} veils, {arrival.Ghosts.Count} ghost field(s), " +
                $"title {(arrival.Title != null ? arrival.Title.textIndex : "-")}, soul {(arrival.Music != null ? "with" : "without")} music).");
        }

        // the soul statue's stinger, music and release effect are moved out of the statue before it is dropped
        private static void KeepSoul(GameObject clone, Transform segment, Arrival arrival)
        {
            var statue = segment != null ? segment.Find("Soul Statue") : null;
            arrival.Soul = clone.transform.InverseTransformPoint(statue != null ? statue.position : VanillaSoul);
            var pillar = statue != null ? statue.GetComponentInChildren<ScoutmasterSoulPillar>(true) : null;
            if (pillar != null)
            {
                arrival.Stinger = pillar.stinger;
                arrival.MusicFade = Mathf.Max(1f, pillar.musicFadeTime);
                if (pillar.music != null && pillar.music.transform.IsChildOf(statue))
                {
                    pillar.music.transform.SetParent(segment, true);
                    pillar.music.gameObject.name = "FA_SoulMusic";
                    arrival.Music = pillar.music;
                }
            }
            var release = statue != null ? statue.Find("Scoutmaster Ghost/SFX") : null;
            if (release != null)
            {
                release.SetParent(segment, true);
                release.gameObject.name = "FA_SoulRelease";
                arrival.Release = release.gameObject;
            }
            if (arrival.Stinger == null || arrival.Music == null || arrival.Release == null)
                Plugin.Log.LogWarning($"{Tag} Builder: soul pillar in '{clone.name}' incomplete (stinger {arrival.Stinger != null}, " +
                    $"music {arrival.Music != null}, release {arrival.Release != null}) - PEAK update?");
        }

        // logs once which components the soul spawner altar carries
        private static void TellAltar(Transform segment)
        {
            // Logs each component type on the altar except its Transform, along with its child
            // count.
            var altar = segment != null ? segment.Find("Platform/Soul Spawner") : null;
            if (altar == null || _altarTold) return;
            _altarTold = true;
            var parts = new List<string>();
            foreach (var component in altar.GetComponents<Component>())
                if (component != null && !(component is Transform)) parts.Add(component.GetType().Name);
            Plugin.Log.LogInfo($"{Tag} Builder: altar 'Soul Spawner' carries {string.Join(", ", parts)} ({altar.childCount} children) - removed.");
        }

        /// <summary>
        /// Returns 1 when the path was found and destroyed, otherwise 0 with a warning.
        /// DestroyImmediate makes the part disappear at once, so later Find calls in the same
        /// Prepare no longer see it.
        /// </summary>
        private static int Drop(Transform under, string path)
        {
            var found = under != null ? under.Find(path) : null;
            if (found == null)
            {
                Plugin.Log.LogWarning($"{Tag} Builder: '{path}' missing in the Nadir copy - PEAK update?");
                return 0;
            }
            UnityEngine.Object.DestroyImmediate(found.gameObject);
            return 1;
        }

        // the start copy: kill plane hidden, the second wreck removed
        private static void StartSea(GameObject clone, Transform segment)
        {
            var wiped = HideKillPlane(clone, "start");
            var wreck = segment != null ? segment.Find(VoidWreck) : null;
            var hull = wreck != null ? wreck.Find(VoidWreckHull) : null;
            var note = "not found";
            if (hull != null)
            {
                UnityEngine.Object.DestroyImmediate(hull.gameObject);
                note = "removed";
                Plugin.Log.LogInfo($"{Tag} Nadir start: second wreck 'crashed plane void' removed.");
            }
            else if (wreck != null)
            {
                wreck.gameObject.SetActive(false);
                note = "hidden";
                Plugin.Log.LogWarning($"{Tag} Builder: '{VoidWreck}/{VoidWreckHull}' missing in the Nadir start copy - " +
                    $"'{VoidWreck}' hidden instead (PEAK update?).");
            }
            else
                Plugin.Log.LogWarning($"{Tag} Builder: '{VoidWreck}' missing in the Nadir start copy - PEAK update?");
            var luggage = clone.GetComponentsInChildren<Luggage>(true).Length;
            Plugin.Log.LogInfo($"{Tag} Builder: Nadir start without its black sea (kill plane renderer hidden: " +
                $"{(wiped.Count > 0 ? string.Join(", ", wiped) : "none")}), void wreck {note}, " +
                $"{luggage} luggage left in the copy (boat with the epic luggage removed).");
        }

        // hides the renderer of the copy's 'KillPlane' kill planes
        private static List<string> HideKillPlane(GameObject clone, string what)
        {
            var wiped = new List<string>();
            foreach (var plane in clone.GetComponentsInChildren<KillPlane>(true))
            {
                var view = plane.GetComponent<Renderer>();
                if (view == null || plane.gameObject.name != StartKillPlane) continue;
                view.enabled = false;
                wiped.Add(plane.transform.parent != null ? plane.transform.parent.name + "/" + plane.gameObject.name : plane.gameObject.name);
            }
            if (wiped.Count != 1)
                Plugin.Log.LogWarning($"{Tag} Builder: Nadir {what} hid {wiped.Count} kill plane renderer(s), expected 1 " +
                    $"({string.Join(", ", wiped)}) - PEAK update?");
            return wiped;
        }

        // keep the lowered water with its visual only, inactive;
        // returns null and drops the part if the expected visual is missing
        private static MeshRenderer KeepSea(Transform segment, float lower, out bool dropped)
        {
            dropped = false;
            var water = segment != null ? segment.Find("Water (1)") : null;
            if (water == null)
            {
                Plugin.Log.LogWarning($"{Tag} Builder: 'Water (1)' missing in the Nadir copy - PEAK update?");
                return null;
            }
            MeshRenderer look = null;
            var visual = water.Find("Visual");
            if (visual != null && visual.GetComponent<MeshFilter>() != null)
                look = visual.GetComponent<MeshRenderer>();
            if (look == null || look.sharedMaterial == null)
            {
                Plugin.Log.LogWarning($"{Tag} Builder: 'Water (1)/Visual' without renderer in the Nadir copy - sea dropped (PEAK update?).");
                UnityEngine.Object.DestroyImmediate(water.gameObject);
                dropped = true;
                return null;
            }
            foreach (var collider in water.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(collider);
            // Walks the children from last to first, so destroying one does not shift the indices
            // still to visit.
            for (var i = water.childCount - 1; i >= 0; i--)
            {
                var child = water.GetChild(i);
                if (child != visual) UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
            water.position += Vector3.up * lower;
            water.gameObject.SetActive(false);
            return look;
        }

        // moves the near edge of the void mood zone past the Nadir entry
        private static void ClipMood(GameObject clone, Transform segment)
        {
            var zoneGo = segment != null ? segment.Find("Void special day") : null;
            var zone = zoneGo != null ? zoneGo.GetComponent<SpecialDayZone>() : null;
            if (zone == null)
            {
                Plugin.Log.LogWarning($"{Tag} Builder: no void mood in '{clone.name}' - PEAK update?");
                return;
            }
            var center = zone.transform.position;
            var size = zone.bounds.size;
            var lower = center.z - size.z * 0.5f;
            var upper = center.z + size.z * 0.5f;
            var clipTo = FinalAscentChain.NadirEntry.z + ShiftOf(clone).z + zone.blendSize * 0.5f;
            if (clipTo <= lower || clipTo >= upper) return;       // already clear of the entry, or never covered it
            zone.transform.position = new Vector3(center.x, center.y, (clipTo + upper) * 0.5f);
            zone.bounds.size = new Vector3(size.x, size.y, upper - clipTo);
            // Inner and outer bounds are recentred on the moved transform. The outer bounds are
            // the inner size plus blendSize on every axis.
            zone.bounds.center = zone.transform.position;
            zone.outerBounds.center = zone.transform.position;
            zone.outerBounds.size = zone.bounds.size + Vector3.one * zone.blendSize;
            Plugin.Log.LogInfo($"{Tag} Builder: void mood in '{clone.name}' from z {clipTo:F0} (was {lower:F0}) to {upper:F0}, " +
                $"blend {zone.blendSize:F0}.");
        }

        // offset of the copy from the source void; zero if either is missing
        internal static Vector3 ShiftOf(GameObject root)
        {
            var source = FinalAscentVoid.Find();
            return root != null && source != null ? root.transform.position - source.transform.position : Vector3.zero;
        }

        // host only: removes the release keys of an earlier run from the room
        private static void ClearStartKeys()
        {
            // Only the master client acts, and not in ClientMode. Setting a Photon room property
            // to null deletes it, so a new start copy does not inherit the title and spawn stamps
            // of an earlier run.
            if (FinalAscentDelivery.ClientMode || !PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom ||
                PhotonNetwork.CurrentRoom == null || PhotonNetwork.CurrentRoom.CustomProperties == null) return;
            var props = PhotonNetwork.CurrentRoom.CustomProperties;
            if (!props.ContainsKey(TitleKey) && !props.ContainsKey(SpawnKey)) return;
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { TitleKey, null }, { SpawnKey, null } }, null, null);
            Plugin.Log.LogInfo($"{Tag} Nadir start: release keys {TitleKey}/{SpawnKey} of an earlier run removed from the room.");
        }

        /// <summary>
        /// First MeshRenderer at or under the path, inactive ones included; null with a warning if
        /// there is none.
        /// </summary>
        private static MeshRenderer LookOf(Transform under, string path)
        {
            var found = under != null ? under.Find(path) : null;
            var look = found != null ? found.GetComponentInChildren<MeshRenderer>(true) : null;
            if (look == null) Plugin.Log.LogWarning($"{Tag} Builder: no renderer on '{path}' in the Nadir copy - PEAK update?");
            return look;
        }

        private static int LayerOr(string name, int fallback)
        {
            var layer = LayerMask.NameToLayer(name);
            return layer >= 0 ? layer : fallback;
        }

        /// <summary>
        /// Coroutine that generates each copy in turn. The root is made active, the other scene
        /// parts are put to sleep in sleptWith, versions are chosen, and the void generation runs
        /// frame by frame. Afterwards the camp spot is cleared. The finally block restores the
        /// sleepers, the root's own active state and the gate even when a step throws.
        /// </summary>
        internal static System.Collections.IEnumerator Build()
        {
            // Iterates a snapshot, so changes to Roots during the yields cannot break the loop.
            foreach (var root in Roots.ToArray())
            {
                if (root == null) continue;
                var wasActive = root.activeSelf;
                var sleptWith = new List<GameObject>();
                FinalAscentNadir.Gate(true);
                try
                {
                    root.SetActive(true);
                    FinalAscentNadir.Isolate(root, sleptWith);
                    var keeps = FinalAscentNadir.Precious(root);
                    var sides = FinalAscentNadir.Ancestry(keeps, root);
                    // A failed version choice is logged, and generation still runs on the copy.
                    try { FinalAscentNadir.Choose(root); }
                    catch (Exception e) { Plugin.Log.LogError($"{Tag} Version choice in '{root.name}' failed: {e}"); }
                    // The inner sequence is stepped by hand so its enumerator is disposed when the
                    // loop ends, which runs the inner iterator's finally blocks.
                    var enumerator = FinalAscentFrames.Through(FinalAscentGeneration.RunVoid(root.transform, sides, false)).GetEnumerator();
                    try
                    {
                        while (enumerator.MoveNext()) yield return enumerator.Current;
                    }
                    finally
                    {
                        (enumerator as IDisposable)?.Dispose();
                    }
                    // Runs after generation because it removes props the generation just spawned.
                    try { FinalAscentNadirBlock.ClearCamp(root); }
                    catch (Exception e) { Plugin.Log.LogError($"{Tag} Camp spot in '{root.name}' not cleared: {e}"); }
                }
                finally
                {
                    FinalAscentNadir.Restore(sleptWith);
                    root.SetActive(wasActive);
                    FinalAscentNadir.Gate(false);
                    // Makes physics see the restored active states before the next root or the
                    // next query.
                    Physics.SyncTransforms();
                }
            }

            var v = VoidBiome.instance;
            Plugin.Log.LogInfo($"{Tag} Builder: {Roots.Count} Nadir block(s) built, VoidBiome.instance = " +
                $"'{(v != null ? v.name : "-")}'.");
        }

        private const float CampClear = 12f;

        // clears generated props from the camp spot of a copy, or from the wreck and spawn field of the start copy
        private static void ClearCamp(GameObject root)
        {
            var source = FinalAscentVoid.Find();
            if (source == null) return;
            var shift = root.transform.position - source.transform.position;
            Physics.SyncTransforms();
            if (root != _startRoot)
            {
                var at = shift + FinalAscentChain.NadirEntry;
                var cleared = Clear(root, at, CampClear);
                Physics.SyncTransforms();
                Plugin.Log.LogInfo($"{Tag} Builder: camp spot in '{root.name}' at {FinalAscentBuilder.Fmt(at)} cleared " +
                    $"({cleared} props within radius {CampClear:F0}).");
                return;
            }
            var wreckCentre = shift + FinalAscentStartCamp.NadirWreckCentre;
            var spawnCentre = shift + FinalAscentStartCamp.NadirSpawnCentre;
            var wreckCleared = Clear(root, wreckCentre, WreckClear);
            Physics.SyncTransforms();
            var spawnCleared = Clear(root, spawnCentre, SpawnClear);
            Physics.SyncTransforms();
            Plugin.Log.LogInfo($"{Tag} Builder: start in '{root.name}' cleared - {wreckCleared} props within {WreckClear:F0} " +
                $"of the wreck {FinalAscentBuilder.Fmt(wreckCentre)}, {spawnCleared} within {SpawnClear:F0} of the spawn field " +
                $"{FinalAscentBuilder.Fmt(spawnCentre)}.");
        }

        /// <summary>
        /// Each collider hit on the interactable environment layers is traced up to five levels to
        /// the first object whose parent is a PropSpawner or PropSpawner_Line. That object is
        /// destroyed only if it lies inside this root and its spawner WasCleared; otherwise the hit
        /// is skipped. For a collider on Rock/Mesh whose Rock sits under a spawner, Rock is
        /// destroyed. Further colliders of an object already destroyed read as null and are
        /// skipped.
        /// </summary>
        private static int Clear(GameObject root, Vector3 at, float radius)
        {
            var removed = 0;
            var mask = (int)HelperFunctions.GetMask(HelperFunctions.LayerType.InteractableEnvironment);
            foreach (var hit in Physics.OverlapSphere(at, radius, mask))
            {
                var part = hit != null ? hit.transform : null;
                for (var i = 0; part != null && part.parent != null && i < 5; i++, part = part.parent)
                {
                    LevelGenStep script = part.parent.GetComponent<PropSpawner>();
                    if (script == null) script = part.parent.GetComponent<PropSpawner_Line>();
                    if (script == null) continue;
                    if (!part.IsChildOf(root.transform) || !FinalAscentGeneration.WasCleared(script)) break;
                    UnityEngine.Object.DestroyImmediate(part.gameObject);
                    removed++;
                    break;
                }
            }
            return removed;
        }

        /// <summary>
        /// Records only roots that were active, so Wake restores exactly the state before Sleep.
        /// </summary>
        internal static void Sleep()
        {
            Sleeping.Clear();
            foreach (var root in Roots)
            {
                if (root != null && root.activeSelf)
                {
                    root.SetActive(false);
                    Sleeping.Add(root);
                }
            }
            Physics.SyncTransforms();
        }

        internal static void Wake()
        {
            foreach (var root in Sleeping)
                if (root != null) root.SetActive(true);
            Sleeping.Clear();
        }

        /// <summary>
        /// Reparents the copy's Nadir Peak into the camp, keeping its world pose, and records it as
        /// a kept floor so DressEntry will not repaint it.
        /// </summary>
        internal static void KeepSummitFloor(GameObject root, GameObject camp)
        {
            var floor = SummitFloorOf(root);
            if (floor == null || camp == null)
            {
                Plugin.Log.LogWarning($"{Tag} Builder: summit bridge of '{(root != null ? root.name : "-")}' not found - " +
                    "the camp stands alone.");
                return;
            }
            floor.SetParent(camp.transform, true);
            KeptFloors.Add(floor);
        }
        internal static Transform SummitFloorOf(GameObject root)
        {
            return root != null ? root.transform.Find("Beach/Beach_Segment/Nadir Peak") : null;
        }
        /// <summary>
        /// The bridge's material if it has one, else the ground's; null for an unknown root.
        /// </summary>
        internal static Material StoneOf(GameObject root)
        {
            Material material = null;
            if (root == null || !Arrivals.TryGetValue(root, out var one)) return null;
            var look = one.Stone != null ? one.Stone.sharedMaterial : null;
            if (look != null) material = look;
            else if (one.Soil != null) material = one.Soil.sharedMaterial;
            return material;
        }

        // ----------------------------------------------------------------------
        // per frame: the Nadir stage the players are in
        // ----------------------------------------------------------------------

        internal static void Frame()
        {
            if (Roots.Count == 0 || Roots[0] == null || VoidBiome.VoidBiomeActive || Singleton<MapHandler>.Instance == null)
            {
                Forget();
                return;
            }
            var current = FinalAscent.Active && FinalAscentBuilder.ChainBuild ? FinalAscentSegments.CurrentStage : null;
            var stage = current != null && current.Kind == ChainKind.Nadir ? current : null;
            // On a stage change, the fog globals are zeroed and the old stage is hushed, so its
            // music fades out.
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
            FadeOut();
            if (stage == null) return;
            DressEntry(stage);
            ShapeSea(stage);
            ShowSouls(stage);
            Arrive(stage);
            if (Time.unscaledTime < _nextLook) return;
            _nextLook = Time.unscaledTime + 0.5f;
            ProbeRising(stage);
            // Only the master client nudges ghost fields and stamps the start ghost time in the
            // room.
            if (PhotonNetwork.IsMasterClient)
            {
                KeepRising(stage);
                StampGhosts();
            }
            // && binds tighter than ||, so the stage is hushed when its exit fire is lit, or when
            // it is the last stage and the player stands on the Peak.
            if (ExitLit(stage) || ReferenceEquals(stage, FinalAscentSegments.LastStage) && FinalAscentPlace.Current() == Place.Peak)
                Quiet(stage);
        }

        private static void Forget()
        {
            if (_inside == null) return;
            Shader.SetGlobalFloat("HeightFogSpirit", 0f);
            Shader.SetGlobalFloat("HeightFogAmount", 0f);
            _inside = null;
        }

        /// <summary>
        /// Drives the arrival once the stage's terrain is active. On the first such frame the veil
        /// colliders go off. Before the release, the title is shown to the first character at the
        /// soul or in the title box, and the veil fades in. Further copies release the moment
        /// someone reaches the soul; the start copy releases when StartTick says so. After the
        /// release the quake, veil drop, stinger, ghost cue and music follow at their delays from
        /// At.
        /// </summary>
        private static void Arrive(FinalAscentStage stage)
        {
            if (stage.Root == null || stage.Terrain == null || !stage.Terrain.activeInHierarchy ||
                !Arrivals.TryGetValue(stage.Root, out var one)) return;
            if (!one.Opened) Open(one, stage.Root);
            var root = stage.Root.transform;
            var isStart = stage.Root == _startRoot;
            if (one.At < 0f)
            {
                var atSoul = AtSoul(one, root);
                var released = isStart ? StartTick(one, stage.Root) : atSoul != null;
                // The start copy shows its title only after this device has recorded its own
                // spawn. Reaching the soul also counts as seeing the title.
                var seer = one.TitledAt < 0f && !one.VeilDown && (!isStart || _clock.Spawned)
                    ? atSoul ?? InTitleBox(one, root)
                    : null;
                if (seer != null)
                {
                    one.TitledAt = Time.time;
                    ShowTitle(one, stage.Root);
                    if (isStart) StartTitled(seer);
                }
                if (!one.VeilShown && !one.VeilDown) ShowVeil(one);
                if (!released) return;
                if (!isStart)
                {
                    one.At = Time.time;
                    Release(one, stage.Root);
                }
            }
            else if (isStart && !one.Shaken)
                StartTick(one, stage.Root);
            if (!one.VeilShown && !one.VeilDown) ShowVeil(one);
            var since = Time.time - one.At;
            if (!one.Shaken && since >= ShakeDelay)
            {
                one.Shaken = true;
                if (GamefeelHandler.instance != null) GamefeelHandler.instance.AddPerlinShake(6f, 6f, 15f);
            }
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
            // Volume climbs linearly after the cue. With MusicFade 50 and 31 s since the release,
            // it is (31 - 6) / 50 = 0.5.
            if (one.Music != null && one.Cued && !one.Hushed && one.Music.isActiveAndEnabled && one.Music.volume < 1f)
                one.Music.volume = Mathf.Clamp01((since - FreeDelay) / one.MusicFade);
        }

        /// <summary>
        /// Only living players count, not bots, zombies or the scoutmaster, and only those with
        /// character data.
        /// </summary>
        private static bool Counts(Character who)
        {
            return who != null && !who.isBot && !who.isZombie && !who.isScoutmaster && who.data != null && !who.data.dead;
        }

        /// <summary>
        /// Tests in the root's local space, with lower limits only on y and z. With the soul at
        /// local z 200, a player at z 190 has an offset of -10 and counts, provided they are less
        /// than 4 below the soul. Returns the first such player.
        /// </summary>
        private static Character AtSoul(Arrival one, Transform root)
        {
            foreach (var who in Character.AllCharacters)
            {
                if (!Counts(who)) continue;
                var offset = root.InverseTransformPoint(who.Center) - one.Soul;
                if (offset.y > -SoulBelow && offset.z > -SoulReach) return who;
            }
            return null;
        }

        /// <summary>
        /// Full 3D containment of the player's centre in the local title box; null when the copy
        /// has no title.
        /// </summary>
        private static Character InTitleBox(Arrival one, Transform root)
        {
            if (one.Title == null) return null;
            foreach (var who in Character.AllCharacters)
                if (Counts(who) && one.TitleBox.Contains(root.InverseTransformPoint(who.Center))) return who;
            return null;
        }

        /// <summary>
        /// Only the first title seen on this device is stamped, along with the seer's name or "?".
        /// </summary>
        private static void StartTitled(Character seen)
        {
            var clock = _clock;
            if (clock.Titled) return;
            clock.Titled = true;
            clock.Title = PhotonNetwork.ServerTimestamp;
            clock.By = seen != null && !string.IsNullOrEmpty(seen.characterName) ? seen.characterName : "?";
        }

        // the start copy's release clock: offers the own stamps to the room, plans the release from the earliest
        // stamps and returns true once the release moment has passed
        private static bool StartTick(Arrival one, GameObject root)
        {
            var clock = _clock;
            if (!clock.Spawned && Character.localCharacter != null)
            {
                clock.Spawned = true;
                clock.Spawn = PhotonNetwork.ServerTimestamp;
            }
            if (clock.Spawned) Offer(SpawnKey, clock.Spawn, ref clock.SpawnSent, ref clock.SpawnTold, "first spawn here", null);
            if (clock.Titled) Offer(TitleKey, clock.Title, ref clock.TitleSent, ref clock.TitleTold, "first title here", clock.By);
            // Spawn is passed as set because the line above already checked clock.Spawned.
            if (!clock.Spawned || !Earliest(TitleKey, clock.Titled, clock.Title, out var title) ||
                !Earliest(SpawnKey, true, clock.Spawn, out var spawn))
                return one.At >= 0f;
            var release = Later(title + TitleLead, spawn + SpawnGrace);
            if (clock.Planned && release != clock.Release)
            {
                var moved = (release - clock.Release) / 1000f;
                if (one.At >= 0f) one.At += moved;
                Plugin.Log.LogInfo($"{Tag} Nadir start: room keys moved - release re-planned by " +
                    $"{moved.ToString("F1", CultureInfo.InvariantCulture)} s to {Seconds(release, spawn)} s after the first spawn.");
            }
            clock.Planned = true;
            clock.Release = release;
            if (one.At >= 0f) return true;
            // Int subtraction keeps the comparison right across timestamp wraparound.
            var late = PhotonNetwork.ServerTimestamp - release;
            if (late < 0) return false;
            var lateSeconds = late / 1000f;
            // At is backdated by the lateness. With the release at server time 120000 and now at
            // 121500, At is 1.5 s ago: the release effect plays and the quake follows 1.5 s later.
            // Six seconds or more late jumps straight to LateRelease.
            one.At = Time.time - lateSeconds;
            Plugin.Log.LogInfo(StartLine(title, spawn, release));
            if (lateSeconds >= FreeDelay) LateRelease(one, root);
            else if (lateSeconds > ShakeDelay + ShakeLate) one.Shaken = true;
            else if (one.Release != null) one.Release.SetActive(true);
            return true;
        }

        // writes the own stamp to the room unless the room already holds an earlier one
        private static void Offer(string key, int own, ref float sent, ref bool told, string what, string by)
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
            var held = RoomStamp(key, out var stamp);
            var who = by != null ? " (" + by + " in the box)" : "";
            if (held && own - stamp >= 0)
            {
                if (!told)
                {
                    told = true;
                    Plugin.Log.LogInfo($"{Tag} Nadir start: {what}{who} at server time {own}, " +
                        $"room {key} already holds {stamp} - kept.");
                }
                return;
            }
            if (sent >= 0f && Time.unscaledTime - sent < Resend) return;
            sent = Time.unscaledTime;
            told = true;
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { key, own } }, null, null);
            Plugin.Log.LogInfo($"{Tag} Nadir start: {what}{who} at server time {own} " +
                $"written to {key} (room held {(held ? stamp.ToString() : "none")}).");
        }

        /// <summary>
        /// Picks the earlier of the room stamp and the local one, preferring the room on a tie or
        /// when there is no local stamp. Room 5000 against local 4000 gives 4000. Returns false
        /// only when neither exists.
        /// </summary>
        private static bool Earliest(string key, bool ownSet, int own, out int at)
        {
            var held = RoomStamp(key, out var stamp);
            at = !held ? own : !ownSet || stamp - own <= 0 ? stamp : own;
            return held | ownSet;
        }

        /// <summary>
        /// Wraparound-safe maximum of two server timestamps.
        /// </summary>
        private static int Later(int a, int b)
        {
            return a - b < 0 ? b : a;
        }

        /// <summary>
        /// Milliseconds from zero to stamp, as seconds with one decimal in invariant culture.
        /// </summary>
        private static string Seconds(int stamp, int zero)
        {
            return ((stamp - zero) / 1000f).ToString("F1", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds the release log line relative to the first spawn. It names who titled first,
        /// notes this device's own spawn when it differs, and says which lead set the release.
        /// </summary>
        private static string StartLine(int title, int spawn, int release)
        {
            var clock = _clock;
            var by = clock.Titled && clock.Title == title ? "by " + clock.By
                : clock.Titled ? "elsewhere first; here " + Seconds(clock.Title, spawn) + " s by " + clock.By
                : "elsewhere";
            var here = clock.Spawned && clock.Spawn != spawn ? " (here " + Seconds(clock.Spawn, spawn) + " s)" : "";
            var byTitle = title + TitleLead - (spawn + SpawnGrace) >= 0;
            return $"{Tag} Nadir start: first title {Seconds(title, spawn)} s ({by}), first spawn 0.0 s{here} -> release at " +
                $"{Seconds(release, spawn)} s ({(byTitle ? "title + 10" : "spawn + 20")}), " +
                $"quake {Seconds(release + (int)(ShakeDelay * 1000f), spawn)} s, " +
                $"veil {Seconds(release + (int)(FreeDelay * 1000f), spawn)} s (from the first spawn; release at server time {release}).";
        }

        // a joiner after the release: veil down and ghosts at once
        private static void LateRelease(Arrival one, GameObject root)
        {
            one.Shaken = true;
            one.VeilDown = true;
            one.Cued = true;
            DropVeil(one, root);
            foreach (var wall in one.Walls)
                if (wall != null && wall.wallVisual != null) wall.wallVisual.enabled = false;
            FinalAscentSegments.QuietFromRoom(root);
            var world = GhostStamp(out var stamp);
            var fields = 0;
            foreach (var ghost in one.Ghosts)
            {
                if (ghost == null || !ghost.enabled) continue;
                if (!ghost.gameObject.activeSelf) ghost.gameObject.SetActive(true);
                fields++;
                if (ghost.started) continue;
                if (world)
                {
                    var played = Mathf.Clamp((PhotonNetwork.ServerTimestamp - stamp) / 1000f, 0f, ghost.travelTime);
                    ghost.RecieveLavaData(true, false, played, Mathf.Max(ghost.secondsWaitedToStart, ghost.initialWaitTime));
                }
                else
                {
                    if (ghost.fogPlane != null) ghost.fogPlane.SetActive(true);
                    Shader.SetGlobalFloat("HeightFogSpirit", 1f);
                    Shader.SetGlobalFloat("HeightFogAmount", 1f);
                    if (PhotonNetwork.IsMasterClient) ghost.StartWaiting();
                }
            }
            // Music starts silent. Arrive ramps it from the backdated At, so a late joiner may
            // hear it part-way up at once.
            StartMusic(one);
            Plugin.Log.LogInfo($"{Tag} Nadir start: joined after the release - veil down, ghosts at once ({fields} ghost field(s), " +
                (world ? "height from the room" : "height from the host's next sync") + ").");
        }

        /// <summary>
        /// Shows the localized hero title with the trigger's clip and mystery time. Without a title
        /// key or GUI, it only warns.
        /// </summary>
        private static void ShowTitle(Arrival one, GameObject root)
        {
            var title = one.Title;
            if (title == null || string.IsNullOrEmpty(title.textIndex) || GUIManager.instance == null)
            {
                Plugin.Log.LogWarning($"{Tag} Builder: chamber in '{root.name}' without title.");
                return;
            }
            GUIManager.instance.SetHeroTitle(LocalizedText.GetText(title.textIndex, true), title.clip, title.mysteryTime);
            Plugin.Log.LogInfo($"{Tag} Builder: chamber in '{root.name}' entered - title '{title.textIndex}'.");
        }

        private static void Release(Arrival one, GameObject root)
        {
            if (one.Release != null) one.Release.SetActive(true);
            Plugin.Log.LogInfo($"{Tag} Builder: soul in '{root.name}' reached - veil falls and ghosts rise in {FreeDelay:F0} s.");
        }

        /// <summary>
        /// The veil's colliders are all disabled on arrival, so from then on the veil blocks
        /// nothing and is only seen until DropVeil.
        /// </summary>
        private static void Open(Arrival one, GameObject root)
        {
            one.Opened = true;
            var off = 0;
            foreach (var wall in one.Walls)
            {
                if (wall == null || wall.wall == null) continue;
                foreach (var collider in wall.wall.GetComponentsInChildren<Collider>(true))
                {
                    collider.enabled = false;
                    off++;
                }
            }
            Plugin.Log.LogInfo($"{Tag} Builder: chamber in '{root.name}' open ({off} veil colliders off).");
        }

        /// <summary>
        /// Walls whose state cannot be read count as up.
        /// </summary>
        private static bool Up(VoidInvisWall wall)
        {
            return WallUp == null || !(WallUp.GetValue(wall) is bool up) || up;
        }

        /// <summary>
        /// Alpha is 0 before the title and reaches 1 VeilIn seconds after it. Walls already down
        /// get their visual disabled. Reading .material gives each renderer its own material
        /// instance. Once alpha reaches 1, VeilShown stops further calls.
        /// </summary>
        private static void ShowVeil(Arrival one)
        {
            var alpha = one.TitledAt < 0f ? 0f : Mathf.Clamp01((Time.time - one.TitledAt) / VeilIn);
            foreach (var wall in one.Walls)
            {
                var look = wall != null ? wall.wallVisual : null;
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
        /// Walls that are active and up go through the game's TestSoul. If that throws (reflection
        /// wraps the error, hence GetBaseException) or is unavailable, the wall object is simply
        /// deactivated. Each wall handled either way is counted.
        /// </summary>
        private static void DropVeil(Arrival one, GameObject root)
        {
            var dropped = 0;
            foreach (var wall in one.Walls)
            {
                if (wall == null || wall.wall == null) continue;
                if (WallSoul != null && wall.isActiveAndEnabled && Up(wall))
                {
                    try
                    {
                        WallSoul.Invoke(wall, new object[] { 0 });
                        dropped++;
                        continue;
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning($"{Tag} Builder: veil '{wall.name}' refused ({e.GetBaseException().Message}) - wall off only.");
                    }
                }
                wall.wall.SetActive(false);
                dropped++;
            }
            Plugin.Log.LogInfo($"{Tag} Builder: veil in '{root.name}' falls ({dropped}).");
        }

        /// <summary>
        /// Activates each enabled field and calls its TestSoul. If ShowSouls already began the fog
        /// blend for this copy, the field's coroutines are stopped and the fog amount is forced to
        /// 1. Fields whose call is unavailable or fails are started by StartWaiting on the host
        /// only. Further copies log a probe at the cue.
        /// </summary>
        private static void CueGhosts(Arrival one, GameObject root)
        {
            var withBanner = 0;
            var without = 0;
            foreach (var ghost in one.Ghosts)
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
                        withBanner++;
                        continue;
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning($"{Tag} Builder: ghost field '{ghost.name}' refused ({e.GetBaseException().Message}).");
                    }
                }
                if (PhotonNetwork.IsMasterClient) ghost.StartWaiting();
                without++;
            }
            Plugin.Log.LogInfo($"{Tag} Builder: ghosts in '{root.name}' called - {withBanner} with banner (TestSoul), " +
                $"{without} without (StartWaiting).");
            if (root != _startRoot) Probe(one, root, "cue");
        }

        // the ghost sheets of a further copy show before the release, with the height fog fading in
        private static void ShowSouls(FinalAscentStage stage)
        {
            // Further copies only, until hushed: each frame before the release, every enabled
            // field's fog plane is kept on. The fog blend starts on the first call, and this step
            // never lowers HeightFogAmount. 0.75 s in, the amount is 0.5.
            if (stage.Root == null || stage.Root == _startRoot || stage.Terrain == null || !stage.Terrain.activeInHierarchy ||
                !Arrivals.TryGetValue(stage.Root, out var one) || one.Hushed) return;
            var sheets = 0;
            foreach (var ghost in one.Ghosts)
            {
                if (ghost == null || !ghost.enabled || ghost.fogPlane == null || !ghost.gameObject.activeInHierarchy) continue;
                if (!ghost.fogPlane.activeSelf) ghost.fogPlane.SetActive(true);
                sheets++;
            }
            if (one.SoulsFrom < 0f)
            {
                one.SoulsFrom = Time.time;
                Plugin.Log.LogInfo($"{Tag} Builder: soul sea of '{stage.Root.name}' shown before the release ({sheets} ghost sheet(s), " +
                    $"height fog fades in over {SoulsBlend:F1} s).");
            }
            Shader.SetGlobalFloat("HeightFogSpirit", 1f);
            var amount = Mathf.Clamp01((Time.time - one.SoulsFrom) / SoulsBlend);
            if (Shader.GetGlobalFloat("HeightFogAmount") < amount) Shader.SetGlobalFloat("HeightFogAmount", amount);
        }

        private static void ProbeRising(FinalAscentStage stage)
        {
            // Runs only after the cue and before the hush, when the probe is due, and only while
            // some enabled field has not ended.
            if (stage.Root == null || stage.Root == _startRoot || !Arrivals.TryGetValue(stage.Root, out var one) ||
                !one.Cued || one.Hushed || Time.time < one.ProbeAt) return;
            foreach (var ghost in one.Ghosts)
            {
                if (ghost != null && ghost.enabled && !ghost.ended)
                {
                    // Seconds since the cue, which is the time since the release minus FreeDelay.
                    Probe(one, stage.Root, string.Format("{0:F0} s after the cue", Time.time - one.At - FreeDelay));
                    return;
                }
            }
        }

        // logs the state of the ghost fields, the height fog and the sea
        private static void Probe(Arrival one, GameObject root, string when)
        {
            // The next probe comes in 5 s before the release or within 60 s after it, else in 30
            // s. With At at 10 and the time now 80, the next probe is 30 s away.
            one.ProbeAt = Time.time + (one.At < 0f || Time.time - one.At < ProbeDense ? ProbeEvery : ProbeLater);
            var fields = new StringBuilder();
            foreach (var ghost in one.Ghosts)
            {
                if (ghost == null) continue;
                var plane = ghost.fogPlane;
                var view = plane != null ? plane.GetComponent<MeshRenderer>() : null;
                var particles = plane != null ? plane.GetComponentInChildren<ParticleSystem>(true) : null;
                var tracking = ghost.lava != null ? ghost.lava.GetComponent<PlayerTrackParticles>() : null;
                var bodyY = ghost.lava != null ? ghost.lava.transform.position.y.ToString("F1") : "-";
                var planeY = plane != null ? plane.transform.position.y.ToString("F1") : "-";
                fields.Append(" | '" + ghost.name + "' " + (ghost.enabled ? "" : "off, ") + (ghost.started ? "started" : "waiting") +
                    string.Format("{0} {1:F0}/{2:F0} s, body y {3}, plane ", ghost.ended ? " ended" : "", ghost.timeTraveled, ghost.travelTime, bodyY) +
                    (plane == null ? "-" : plane.activeInHierarchy ? "on" : "off") + " at y " + planeY +
                    " (renderer " + (view == null ? "-" : (view.enabled ? "on" : "off") + (view.isVisible ? ", visible" : ", culled")) +
                    "), particles " + (particles == null ? "-" : (particles.isPlaying ? "playing " : "stopped ") + particles.particleCount) +
                    ", tracking " + (tracking == null ? "-" : tracking.inBounds ? "in bounds" : "out of bounds"));
            }
            var cam = Camera.main;
            var local = Character.localCharacter;
            var sea = one.Sea == null ? "none"
                : one.Sea.gameObject.activeInHierarchy ? string.Format("on at y {0:F1}", one.Sea.transform.position.y)
                : one.SeaDone ? "off" : "not shaped yet";
            var maxFog = AmbienceManager.instance != null ? AmbienceManager.instance.maxFog : -1f;
            Plugin.Log.LogInfo($"{Tag} Ghost probe '{root.name}' ({when}): HeightFogAmount " +
                string.Format("{0:F2}, HeightFogHeight {1:F1}, ", Shader.GetGlobalFloat("HeightFogAmount"), Shader.GetGlobalFloat("HeightFogHeight")) +
                string.Format("HeightFogSpirit {0:F0}, InSpace {1:F2}, maxFog ", Shader.GetGlobalFloat("HeightFogSpirit"), Shader.GetGlobalFloat("InSpace")) +
                string.Format("{0:F0}, camera y {1}, player y ", maxFog, cam != null ? cam.transform.position.y.ToString("F1") : "-") +
                string.Format("{0}, Spirit marker {1}, sea {2}{3}.", local != null ? local.Center.y.ToString("F1") : "-", SpiritMarker(root), sea, fields));
        }

        private static string SpiritMarker(GameObject root)
        {
            // Looks up marker 2 in the reflected map and reports whether it lies in this copy and
            // whether it is active.
            var chosen = ChosenMarkers?.GetValue(null) as Dictionary<int, ForceFogShaderHeight>;
            if (chosen == null || !chosen.TryGetValue(2, out var marker) || marker == null) return "-";
            var where = marker.transform.IsChildOf(root.transform) ? "this copy" : "elsewhere";
            return string.Format("'{0}' y {1:F1} ({2}{3})", marker.name, marker.transform.position.y, where,
                marker.isActiveAndEnabled ? "" : ", inactive");
        }

        private static void StartMusic(Arrival one)
        {
            // Turns the music on at volume 0. Arrive ramps it up, and a hushed copy never restarts
            // it.
            if (one.Music == null || one.Hushed) return;
            one.Music.volume = 0f;
            one.Music.gameObject.SetActive(true);
        }

        private static bool ExitLit(FinalAscentStage stage)
        {
            if (stage.Root == null || stage.Campfire == null || !Arrivals.TryGetValue(stage.Root, out var one)) return false;
            // The first Campfire under the stage's campfire object is cached. The exit counts as
            // lit in any state other than Off.
            if (one.Exit == null) one.Exit = stage.Campfire.GetComponentInChildren<Campfire>(true);
            return one.Exit != null && one.Exit.state != Campfire.FireState.Off;
        }

        private static void Quiet(FinalAscentStage stage)
        {
            // Runs once per copy. Active music is moved under the map handler, so it keeps playing
            // while it fades even if the copy root is deactivated. FadeOut takes over from
            // FadeFrom.
            if (stage.Root == null || !Arrivals.TryGetValue(stage.Root, out var one) || one.Hushed) return;
            one.Hushed = true;
            if (one.Music != null && one.Music.gameObject.activeSelf)
            {
                var map = Singleton<MapHandler>.Instance;
                if (map != null) one.Music.transform.SetParent(map.transform, true);
                one.FadeFrom = Time.time;
            }
        }

        private static void FadeOut()
        {
            // Caps volume at a linearly falling limit; 1.5 s into a 3 s fade, the cap is 0.5. Once
            // the time is up or the source is no longer active and enabled, the music object is
            // turned off and the fade ends.
            foreach (var one in Arrivals.Values)
            {
                if (one.FadeFrom < 0f || one.Music == null) continue;
                var left = 1f - (Time.time - one.FadeFrom) / MusicOut;
                if (left > 0f && one.Music.isActiveAndEnabled)
                    one.Music.volume = Mathf.Min(one.Music.volume, left);
                else
                {
                    one.Music.gameObject.SetActive(false);
                    one.FadeFrom = -1f;
                }
            }
        }

        private static void KeepRising(FinalAscentStage stage)
        {
            // Host only, after the cue: starts any enabled field that has neither started nor
            // begun counting its wait.
            if (stage.Root == null || !Arrivals.TryGetValue(stage.Root, out var one) || !one.Cued) return;
            foreach (var ghost in one.Ghosts)
                if (ghost != null && ghost.enabled && !ghost.started && ghost.secondsWaitedToStart <= 0f)
                    ghost.StartWaiting();
        }

        // the camp of the stage before is painted in this copy's ground and rock
        private static void DressEntry(FinalAscentStage stage)
        {
            // Repaints the previous stage's camp once with this copy's soil and stone, each
            // standing in for the other when missing. The step is marked done without painting
            // when there is no previous camp, the previous stage is a mod stage, a Citadel or
            // Kiln, or no material exists. It waits while the camp is inactive.
            if (stage.Root == null || stage.Terrain == null || !stage.Terrain.activeInHierarchy ||
                !Arrivals.TryGetValue(stage.Root, out var one) || one.Dressed) return;
            var departed = StageBefore(stage);
            var camp = departed != null ? departed.Campfire : null;
            var soil = one.Soil != null ? one.Soil.sharedMaterial : null;
            var stone = one.Stone != null ? one.Stone.sharedMaterial : null;
            soil = soil != null ? soil : stone;
            stone = stone != null ? stone : soil;
            if (camp == null || departed.Mod != null || departed.Kind == ChainKind.Citadel || departed.Kind == ChainKind.Kiln || soil == null) { one.Dressed = true; return; }
            if (!camp.activeInHierarchy) return;
            one.Dressed = true;
            var ts = camp.transform;

            var chestKeeps = new HashSet<Transform>();
            // The parent of each respawn chest is marked, or the chest itself when its parent is
            // the camp root. Renderers under these are held back as plinths.
            foreach (var chest in camp.GetComponentsInChildren<RespawnChest>(true))
            {
                var part = chest.transform.parent;
                chestKeeps.Add(part != null && part != ts ? part : chest.transform);
            }
            var two = new HashSet<Material>();
            var openWalls = new List<MeshRenderer>();
            var twins = new FinalAscentNadirFoliage.Batch(camp.name);
            var ground = 0;
            // Only active renderers are considered, and campfires, luggage, items and kept floors
            // are skipped.
            foreach (var look in camp.GetComponentsInChildren<MeshRenderer>(false))
            {
                var role = RoleOf(look.transform, ts, chestKeeps);
                if (role == 1) continue;
                if (role == 2) { openWalls.Add(look); continue; }
                if (Paint(look, look.gameObject.layer == SoilLayer ? soil : stone, two, twins)) ground++;
            }
            var twoSided = 0;
            // A plinth is painted with soil only if its material was one of those replaced on the
            // rest of the camp.
            foreach (var look in openWalls)
                if (look.sharedMaterial != null && two.Contains(look.sharedMaterial) &&
                    Paint(look, soil, null, twins)) twoSided++;
            Plugin.Log.LogInfo($"{Tag} Builder: camp '{camp.name}' in front of '{stage.Root.name}' in the chamber's rock " +
                $"({ground} renderers, {twoSided} plinths).");

            // Hands every repainted renderer, with its two-sided slot mask, to the foliage pass.
            FinalAscentNadirFoliage.Run(twins);
        }

        // the stage before this one in the chain
        private static FinalAscentStage StageBefore(FinalAscentStage stage)
        {
            // Returns the stage listed just before this one in the chain, or null for the first
            // stage.
            FinalAscentStage before = null;
            foreach (var other in FinalAscentSegments.AllStages())
            {
                if (ReferenceEquals(other, stage)) break;
                before = other;
            }
            return before;
        }

        private static void ShapeSea(FinalAscentStage stage)
        {
            if (stage.Root == null || stage.Terrain == null || !stage.Terrain.activeInHierarchy ||
                !Arrivals.TryGetValue(stage.Root, out var one) || one.Sea == null || one.SeaDone) return;
            if (one.SeaJob == null)
            {
                if (one.SeaAsked < 0f) one.SeaAsked = Time.time;
                var before = StageBefore(stage);
                var previous = before != null ? before.ToDeactivate : null;
                if (previous != null && previous.activeInHierarchy && Time.time - one.SeaAsked < SeaWait) return;
                one.SeaJob = FinalAscentNadirSea.Begin(stage.Root, one.Sea, ShiftOf(stage.Root));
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

        // 1: kept floor, campfire, luggage or item - left alone; 2: under a chest part; 0: anything else
        private static int RoleOf(Transform part, Transform camp, HashSet<Transform> statues)
        {
            var role = 0;
            for (var at = part; at != null && at != camp; at = at.parent)
            {
                if (KeptFloors.Contains(at) || at.GetComponent<Campfire>() != null || at.GetComponent<Luggage>() != null ||
                    at.GetComponent<Item>() != null) return 1;
                if (statues.Contains(at)) role = 2;
            }
            return role;
        }

        private static bool Paint(MeshRenderer look, Material want, HashSet<Material> swapped, FinalAscentNadirFoliage.Batch twins)
        {
            var materials = look.sharedMaterials;
            var changed = false;
            ulong twoSided = 0ul;
            for (var i = 0; i < materials.Length; i++)
            {
                var material = materials[i];
                if (material == null || material == want || material.renderQueue >= 2450) continue;
                swapped?.Add(material);
                if (i < 64 && FinalAscentNadirFoliage.TwoSided(material)) twoSided |= 1ul << i;
                materials[i] = want;
                changed = true;
            }
            if (changed)
            {
                look.sharedMaterials = materials;
                FinalAscentNadirFoliage.Add(twins, look, twoSided);
            }
            return changed;
        }

        // the peak cap: its own mood zones, lights and cloud rings off, the copy's void mood stretched over it
        internal static void CoverPeak(GameObject cap, GameObject root)
        {
            if (cap == null || root == null) return;
            var floors = 0;
            foreach (var finale in cap.GetComponentsInChildren<SpecialDayZone>(true))
                if (finale != null && !finale.globalZone && finale.gameObject.activeSelf && !finale.name.Contains("FinalCutscene"))
                { finale.gameObject.SetActive(false); floors++; }
            var lifted = 0;
            foreach (Transform part in cap.transform)
                if (((part.name == "Light" && part.GetComponent<BakedVolumeLight>() != null) ||
                    part.name.StartsWith("Cloud Ring")) && part.gameObject.activeSelf) { part.gameObject.SetActive(false); lifted++; }
            var source = TerrainOf(root).transform.Find("Void special day");
            var mood = source != null ? source.GetComponent<SpecialDayZone>() : null;
            if (mood == null) { Plugin.Log.LogWarning($"{Tag} Builder: no void mood in '{root.name}' - PEAK update?"); return; }
            var center = mood.transform.position;
            var size = mood.bounds.size;
            var lower = center.z - size.z * 0.5f;
            var upper = Mathf.Max(center.z + size.z * 0.5f, CapFarZ + FinalAscentChain.PeakOffset.z);
            mood.transform.position = new Vector3(center.x, center.y, (lower + upper) * 0.5f);
            mood.bounds.size = new Vector3(size.x, size.y, upper - lower);
            mood.bounds.center = mood.transform.position;
            mood.outerBounds.center = mood.transform.position;
            mood.outerBounds.size = mood.bounds.size + Vector3.one * mood.blendSize;
            Plugin.Log.LogInfo($"{Tag} Builder: PEAK on '{root.name}' without summit mood ({floors} zone(s), {lifted} light/clouds off), " +
                $"void mood up to z {upper:F0}.");
        }
    }
}
