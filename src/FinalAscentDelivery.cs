using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    /// <summary>
    /// The host's island package. The gzip is cut into slices, sent at a
    /// paced rate as custom events directly to the requesting peer, and the
    /// guest unpacks only once everything is there. Seed, slice index, total
    /// and print travel in every slice; a foreign run's pieces are discarded.
    /// </summary>
    internal static class FinalAscentDelivery
    {
        /// <summary>
        /// Prefix put in front of every log message this class writes.
        /// </summary>
        private const string Tag = "[FinalAscent]";

        /// <summary>
        /// Row separator of the package text: every record is one line and Apply splits on this
        /// character, so no written field may contain it.
        /// </summary>
        private const char NewLine = '\n';

        // ---------------------- events and custom room properties ----------

        private const string KeyManifest = "FAmap";
        /// <summary>
        /// The manifest under KeyManifest is a single ';'-joined string,
        /// seed;slices;bytes;choices;summit;print;lava;exits. Announce writes it, and ReadManifest
        /// and RoomExits split it. The status key is only ever written as null here, by Announce
        /// and by ForgetRoomPackage.
        /// </summary>
        private const string KeyStatus = "FAbau";

        /// <summary>One slice of the gzip. Codes in the mod's own range.</summary>
        private const byte EventSlice = 180;

        /// <summary>Receiver → holder: send me slices from seed X.</summary>
        private const byte EventRequest = 181;

        /// <summary>Delivery flow control: receiver → map holder after a batch of slices.</summary>
        private const byte EventAck = 182;

        /// <summary>A master without a package asks the others whether one of them holds it.</summary>
        private const byte EventAsk = 185;

        /// <summary>Answer to <see cref="EventAsk"/>: this machine holds the room's package.</summary>
        private const byte EventOffer = 186;

        /// <summary>One slice, see <see cref="Listener"/>.</summary>
        private const int Slice = 60000;

        /// <summary>Refuse anything that unpacks to more than this.</summary>
        private const int MaxUnpacked = 201326592;

        /// <summary>Upper bound on the slice count a receiver accepts.</summary>
        private const int MaxSlices = 3356;

        /// <summary>Seconds between rounds of asking the others for the package.</summary>
        private const float HolderPatience = 10f;

        /// <summary>Seconds without a slice before a holder counts as stalled.</summary>
        private const float HolderStall = 40f;

        /// <summary>Rounds of asking the other versioned clients before giving up on a holder.</summary>
        private const int HolderRounds = 3;

        /// <summary>First version that understands the holder asks.</summary>
        private const string OffersSince = "3.0.0";

        /// <summary>Slices in flight per receiver (window).</summary>
        private const int Window = 2;

        /// <summary>Pause between slices inside a window.</summary>
        private const float SlicePause = 0.05f;

        /// <summary>Seconds without a single slice ACK before the delivery is abandoned half-way.</summary>
        private const float AckPatience = 30f;

        /// <summary>Seconds before a manifest this master announced may be announced again.</summary>
        private const float AnnounceLag = 10f;

        /// <summary>Minimum seconds a guest waits for the package.</summary>
        private const float BaseWait = 1500f;

        /// <summary>Seconds out of the room before the wait is given up.</summary>
        private const float LostAfter = 15f;

        /// <summary>
        /// Bounds that Pose applies to received fields: each position component must lie within
        /// ±5000 and each scale component within ±500. Rotation components are held to ±1.5 inside
        /// Pose itself. A row beyond any bound is dropped as absurd.
        /// </summary>
        private const float MaxLocal = 5000f;
        private const float MaxScale = 500f;

        // ------------------------- serving (pre-packed, paced) -------------

        /// <summary>The finished package. Immutable after.</summary>
        private static byte[] _package;
        /// <summary>
        /// Seed the bytes in _package belong to; int.MinValue marks that nothing is held.
        /// CurrentPackage, Package and Holding all compare against it, so bytes built for another
        /// seed are not handed out for the current one.
        /// </summary>
        private static int _packageSeed = int.MinValue;

        /// <summary>
        /// Cache of the package fingerprinted last, so a repeated query does
        /// not fingerprint it again.
        /// </summary>
        private static byte[] _printed;
        /// <summary>
        /// Fingerprint of _printed. PrintOfHeld compares array references, not contents, so a new
        /// array with equal bytes is fingerprinted again.
        /// </summary>
        private static string _printedAs;

        /// <summary>The room's package came from a departed host; this machine built its own.</summary>
        private static bool _substitute;

        /// <summary>
        /// Print and realtime of the last manifest this machine wrote. Package reads both to decide
        /// whether the room's differing manifest should be overwritten again, so the same package
        /// is not re-announced on every request.
        /// </summary>
        private static string _announced;
        private static float _announcedAt;

        /// <summary>Seed this machine refused to share because the package is too big.</summary>
        private static int _refusedSeed = int.MinValue;

        // ---------------------- slice cache -----------------

        /// <summary>The slices received so far, by index.</summary>
        private static readonly SortedDictionary<int, byte[]> _slices =
            new SortedDictionary<int, byte[]>();
        /// <summary>
        /// Seed and slice total of the set held in _slices; -1 total means no set. A slice whose
        /// seed, total or print differs from these clears the set before it is stored.
        /// </summary>
        private static int _sliceSeed = int.MinValue;
        private static int _sliceTotal = -1;

        /// <summary>
        /// The one Photon callback target; Listen creates and registers it on first use and nothing
        /// here unregisters it.
        /// </summary>
        private static FinalAscentDelivery.Listener _listener;

        /// <summary>Fingerprint of the set being received (manifest compare).</summary>
        private static string _slicePrint;

        /// <summary>Actor that offered to deliver the room's package to this master.</summary>
        private static int _holder;

        /// <summary>All candidate holders have been asked, the answer is open.</summary>
        private static bool _askingHolders;

        /// <summary>
        /// Package slice serve queue, FIFO, at most <see cref="Parallel"/>
        /// deliveries at a time.
        /// </summary>
        private static readonly Queue<int> _queue = new Queue<int>();
        /// <summary>
        /// Receivers whose SendPaced coroutine is running. Serve drops a request from an actor that
        /// is already here or in the queue, so a repeated request does not start a second delivery
        /// to it.
        /// </summary>
        private static readonly HashSet<int> _serving = new HashSet<int>();

        /// <summary>Seed the queued requests want.</summary>
        private static int _queueSeed;

        /// <summary>Deliveries running at the same time.</summary>
        private const int Parallel = 2;

        /// <summary>Slices acknowledged so far per receiver.</summary>
        private static readonly Dictionary<int, int> _acked = new Dictionary<int, int>();

        /// <summary>Where a receiver's pacing starts, validated against its held share.</summary>
        private static readonly Dictionary<int, int> _startAt = new Dictionary<int, int>();

        // ------------------------- early packing ---------------------------

        private static string _packText;
        /// <summary>
        /// Result of PackEarly: object count, the seed the text was built for and how long
        /// serializing took. PackAndShip and Package use the early text only when this seed equals
        /// the one they want, and then drop it.
        /// </summary>
        private static int _packObjects;
        private static int _packTextSeed = int.MinValue;
        private static long _packMillis;
        /// <summary>
        /// Background gzip of _packText. TakePreZip hands it over only when it was started on the
        /// very same string instance.
        /// </summary>
        private static FinalAscentDelivery.PreZip _preZip;
        /// <summary>
        /// Set once by ZipOffMainFailed after any worker-thread gzip error; from then on Packed
        /// compresses on the main thread for the rest of the process.
        /// </summary>
        private static bool _zipOffMainFailed;
        /// <summary>
        /// Unpacked size of the last package NoteOversize refused, shown in RefuseOversize's toast
        /// and abort reason.
        /// </summary>
        private static long _oversize;

        // ------------------------- naming and finding ----------------------

        private static Dictionary<int, Dictionary<int, string>> _relNames;
        /// <summary>
        /// Caches active only between Naming(true) and Naming(false): sibling names per parent
        /// instance ID in _relNames and full paths per instance ID here. Null turns caching off and
        /// sends lookups to the uncached walks.
        /// </summary>
        private static Dictionary<int, string> _paths;
        /// <summary>
        /// Caches for FindByPathCached between Finding(true) and Finding(false): children grouped
        /// by plain name per parent instance ID, and scene roots by plain name. They reflect the
        /// hierarchy at the time each entry was filled.
        /// </summary>
        private static Dictionary<int, Dictionary<string, List<Transform>>> _kids;
        private static Dictionary<string, Transform> _roots;

        /// <summary>
        /// Chain run that _wait was computed for. WaitLimit recomputes only when
        /// FinalAscentChain.Run returns a different list instance; _wait starts at BaseWait.
        /// </summary>
        private static List<ChainBlock> _waitRun;
        private static float _wait = 1500f;

        // ------------------------- resolving -------------------------------

        private static int _matHome;
        /// <summary>
        /// Counters of where MaterialNear and ResolveNear found a match — section, biome or global
        /// table. Apply resets them at its start and prints them in its summary.
        /// </summary>
        private static int _matAfar;
        private static int _matStep;
        private static int _prefLocal;
        private static int _prefHome;
        private static int _prefAfar;

        /// <summary>
        /// Names of non-clone children left out while serializing, with counts, reported by
        /// ReportSkipped.
        /// </summary>
        private static readonly Dictionary<string, int> _skipped = new Dictionary<string, int>();
        /// <summary>
        /// Global lookups rebuilt by BuildResolver: prefabs keyed by prefab name plus "(Clone)" and
        /// materials keyed by name. The first object found for a key stays.
        /// </summary>
        private static readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        private static readonly Dictionary<string, Material> _materials = new Dictionary<string, Material>();
        /// <summary>
        /// Section paths named by "@" rows of the last applied package. HostCleared treats these as
        /// cleared, so a guest that later serializes the island writes those sections again.
        /// </summary>
        private static readonly HashSet<string> _deliveredSections = new HashSet<string>();
        /// <summary>
        /// Per-biome and per-section caches filled lazily by MaterialNear, SectionMats and
        /// ResolveNear and keyed by transform. Apply clears them before it starts, and TrimLookups
        /// empties them.
        /// </summary>
        private static readonly Dictionary<Transform, Dictionary<string, Material>> _biomeMats =
            new Dictionary<Transform, Dictionary<string, Material>>();
        private static readonly Dictionary<Transform, Dictionary<string, Material>> _stepMats =
            new Dictionary<Transform, Dictionary<string, Material>>();
        private static readonly Dictionary<Transform, Dictionary<string, GameObject>> _biomePrefabs =
            new Dictionary<Transform, Dictionary<string, GameObject>>();
        /// <summary>
        /// Names that only the global prefab table could resolve, with counts, which Apply logs as
        /// unverified matches.
        /// </summary>
        private static readonly Dictionary<string, int> _afarNames = new Dictionary<string, int>();
        /// <summary>
        /// Prefab names MinePrefab has already scanned, so each prefab's fields are reflected over
        /// once until the next BuildResolver.
        /// </summary>
        private static readonly HashSet<string> _mined = new HashSet<string>();

        // ------------------------- deferred on the receiver ----------------

        private static readonly List<string> _laterVines = new List<string>();
        /// <summary>
        /// "~" and "^" rows held back during Apply and replayed by SpanVines and LayGround in
        /// ApplyText after the summit has been adopted.
        /// </summary>
        private static readonly List<string> _laterGround = new List<string>();
        /// <summary>
        /// Spawned clones paired with their "r=" (lava river) or "w=" (waterfall) field, built by
        /// BuildWorldPieces once positions are final.
        /// </summary>
        private static readonly List<KeyValuePair<GameObject, string>> _laterWorld =
            new List<KeyValuePair<GameObject, string>>();
        /// <summary>
        /// Every clone Apply spawned, still inactive, paired with whether its prefab was active.
        /// ApplyText activates those marked true in batches. FinalAscentTowerStackerPatch.WakeSink
        /// points at this list while Apply runs.
        /// </summary>
        private static readonly List<KeyValuePair<GameObject, bool>> _laterWake =
            new List<KeyValuePair<GameObject, bool>>();

        /// <summary>
        /// WaitAndApply sets this to false before it runs the fallback generation.
        /// </summary>
        internal static bool ClientMode { get; set; }

        // ------------------------- serializing -----------------------------

        private static string Serialize(out int objects)
        {
            // Turns the name and path caches on for the whole walk; the finally turns them off
            // even when serializing throws, so a later ScenePathOf does not read entries from this
            // walk.
            Naming(true);
            try
            {
                return SerializeNamed(out objects);
            }
            finally
            {
                Naming(false);
            }
        }

        private static string SerializeNamed(out int objects)
        {
            // Writes the package text row by row. Prefixes: "$" version choices, "!" stacker path
            // and dice, "@" section path followed by its prop rows and ">" decor rows, "=" section
            // fingerprints, "~" vine builds, "^" height maps, "&" statue offset, "*" mushroom
            // effects, then the paint rows from FinalAscentPaint.Pack. Apply on the receiver
            // dispatches on the same first characters.
            objects = 0;
            _skipped.Clear();
            // Starting capacity of 4,194,304 characters, so a large package regrows the buffer
            // fewer times.
            StringBuilder sb = new StringBuilder(4194304);
            Stopwatch clock = Stopwatch.StartNew();

            // "$" rows come first; Apply passes each one, minus the prefix, to
            // FinalAscentNadir.ApplyLine.
            foreach (string c in FinalAscentNadir.Choices)
            {
                sb.Append('$').Append(c).Append(NewLine);
            }
            // Stackers are written before any section, so on the receiver they are built before
            // the section rows. Stackers under a hidden parent, with no stack list or with zero
            // floors are skipped.
            Peak.TowerStacker[] towers =
                UnityEngine.Object.FindObjectsByType<Peak.TowerStacker>(
                    FindObjectsInactive.Include,
                    FindObjectsSortMode.None);
            for (int p = 0; p < towers.Length; p++)
            {
                Peak.TowerStacker s = towers[p];
                if (s == null || s.stack == null || s.stack.Count == 0 ||
                    FinalAscentSolo.UnderHidden(s.transform))
                {
                    continue;
                }
                // Without the recorded dice plan the stacker cannot be rebuilt on the guest, so
                // its row is left out and only a warning is logged.
                string dice = FinalAscentTowerStackerPatch.PlanOf(s);
                if (string.IsNullOrEmpty(dice))
                {
                    Plugin.Log.LogWarning(Tag + " Stacker '" + s.name + "' has " + s.stack.Count + " " +
                        "floors but no recorded dice sequence - the guest cannot rebuild it.");
                    continue;
                }
                sb.Append('!').Append(ScenePathOf(s.transform))
                    .Append('|').Append(dice).Append(NewLine);
            }

            // Steps come sorted by plain path, those outside clones first, which keeps the row
            // order independent of the unsorted FindObjectsByType result.
            List<Transform> dv = OrderedSteps();
            long orderedAt = clock.ElapsedMilliseconds;
            // FindObjectsByType returns components, so a transform with several LevelGenSteps
            // appears several times; seen keeps each section to one "@" block.
            HashSet<Transform> seen = new HashSet<Transform>();
            List<Transform> withClones = new List<Transform>();
            int emptied = 0;
            foreach (Transform root in dv)
            {
                if (root == null || !seen.Add(root))
                {
                    continue;
                }
                string where = ScenePathOf(root);
                // A section is written only if the host cleared it or if it holds generated
                // children; one with neither keeps its baked content and is left out.
                bool cleared = HostCleared(root, where);
                bool clones = false;
                // A generated child is any name ending in "(Clone)" or " (spawner)", except
                // mushroom zombie spawners, which are never written.
                for (int k = 0; k < root.childCount; k++)
                {
                    string kidName = root.GetChild(k).name;
                    if (CloneNamed(kidName) && !kidName.StartsWith("MushroomZombieSpawner"))
                    {
                        clones = true;
                        break;
                    }
                }
                // Desert rock spawners hold their entrance pieces one level deeper, under
                // "Enterences/<slot>", so those slots are searched for clones as well.
                Transform entrances = root.GetComponent<DesertRockSpawner>() != null
                    ? root.Find("Enterences")
                    : null;
                if (!clones && entrances != null)
                {
                    for (int k = 0; k < entrances.childCount && !clones; k++)
                    {
                        Transform slot = entrances.GetChild(k);
                        for (int m = 0; m < slot.childCount; m++)
                        {
                            if (CloneNamed(slot.GetChild(m).name))
                            {
                                clones = true;
                                break;
                            }
                        }
                    }
                }
                if (!cleared && !clones)
                {
                    continue;
                }
                // The "@" row opens the section; on the receiver every following row up to the
                // next "@" belongs to it.
                sb.Append('@').Append(where).Append(NewLine);
                // Cleared without clones: the bare "@" row alone makes the guest clear that step
                // too.
                if (!clones)
                {
                    emptied++;
                    continue;
                }
                // Sections collected here get a "=" fingerprint row after all sections are
                // written.
                withClones.Add(root);
                // Prefabs named by this step's own spawners; resolving against these first finds
                // the template this step used rather than a same-named one elsewhere.
                Dictionary<string, GameObject> local = LocalPrefabs(root);
                for (int k = 0; k < root.childCount; k++)
                {
                    Transform kid = root.GetChild(k);
                    // Non-clone children are counted for ReportSkipped, except mushroom zombie
                    // spawners, which are skipped without counting.
                    if (!CloneNamed(kid.name) || kid.name.StartsWith("MushroomZombieSpawner"))
                    {
                        if (!kid.name.StartsWith("MushroomZombieSpawner"))
                        {
                            int count;
                            _skipped.TryGetValue(kid.name, out count);
                            _skipped[kid.name] = count + 1;
                        }
                        continue;
                    }
                    // Each prop gets its own copy of the lookup, extended with the props of
                    // DecorSpawners inside it, since its decor children may come from those.
                    Dictionary<string, GameObject> withDecor = WithDecorLists(local, kid);
                    WriteLine(sb, kid, null, withDecor, root, null);
                    objects++;
                    // Decor rows follow directly after their prop, so the receiver attaches them
                    // beneath the prop it has just spawned.
                    objects += WriteDecor(sb, kid, kid, "", withDecor);
                }
                // Entrance pieces are written as section rows with a "|c=Enterences/<slot>" tail
                // telling the receiver which container under the step gets them.
                if (entrances != null)
                {
                    // The "Inside" offset rides only on the first entrance row: insideTail is
                    // emptied once used, and the receiver moves the step's Inside child when it
                    // meets it.
                    Transform inside = root.Find("Inside");
                    string insideTail = inside != null
                        ? "|i=" + F(inside.localPosition.x) + ":" + F(inside.localPosition.y) + ":" +
                          F(inside.localPosition.z)
                        : "";
                    for (int k = 0; k < entrances.childCount; k++)
                    {
                        Transform slot = entrances.GetChild(k);
                        for (int m = 0; m < slot.childCount; m++)
                        {
                            Transform piece = slot.GetChild(m);
                            if (CloneNamed(piece.name))
                            {
                                WriteLine(sb, piece, null, local, root, "|c=Enterences/" + slot.name + insideTail);
                                insideTail = "";
                                objects++;
                            }
                        }
                    }
                }
            }
            long sectionsAt = clock.ElapsedMilliseconds;

            // Each "=" row carries PrintOf for one section with clones; the receiver recomputes it
            // after spawning and lists every section whose print differs.
            foreach (Transform root in withClones)
            {
                sb.Append('=').Append(ScenePathOf(root)).Append('|').Append(PrintOf(root)).Append(NewLine);
            }

            int vines = 0;
            // "~" rows: vine path, then From, To, Hang and Mid as ten ":"-separated numbers.
            // SpanVines turns the points into world space through the vine's TransformPoint, so
            // they are read as local to the vine.
            foreach (JungleVine vine in UnityEngine.Object.FindObjectsByType<JungleVine>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                FinalAscentVineLog.Build build;
                if (vine == null || !FinalAscentVineLog.TryGet(vine, out build))
                {
                    continue;
                }
                sb.Append('~').Append(ScenePathOf(vine.transform)).Append('|')
                    .Append(F(build.From.x)).Append(':').Append(F(build.From.y)).Append(':').Append(F(build.From.z)).Append(':')
                    .Append(F(build.To.x)).Append(':').Append(F(build.To.y)).Append(':').Append(F(build.To.z)).Append(':')
                    .Append(F(build.Hang)).Append(':')
                    .Append(F(build.Mid.x)).Append(':').Append(F(build.Mid.y)).Append(':').Append(F(build.Mid.z))
                    .Append(NewLine);
                vines++;
            }
            Plugin.Log.LogInfo(Tag + " " + vines + " vine build records in the image " +
                "(recorded: " + FinalAscentVineLog.Count + ").");

            int grounds = 0;
            // "^" rows: mesh path, cell size, centre flag, rows, cols, then rows*cols heights row
            // by row with three decimals; a 2x3 grid, for example, gives six comma-separated
            // values.
            foreach (HeightmapMesh mesh in UnityEngine.Object.FindObjectsByType<HeightmapMesh>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                float[,] heights;
                if (mesh == null || !FinalAscentHeightmap.TryGet(mesh, out heights) || heights == null)
                {
                    continue;
                }
                int rows = heights.GetLength(0);
                int cols = heights.GetLength(1);
                sb.Append('^').Append(ScenePathOf(mesh.transform)).Append('|')
                    .Append(F(mesh.cellSize)).Append('|')
                    .Append(mesh.center ? '1' : '0').Append('|')
                    .Append(rows).Append('|').Append(cols).Append('|');
                for (int r = 0; r < rows; r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        // Comma before every value except the very first of the grid.
                        if (r > 0 || c > 0)
                        {
                            sb.Append(',');
                        }
                        sb.Append(C(heights[r, c]));
                    }
                }
                sb.Append(NewLine);
                grounds++;
            }
            if (grounds > 0)
            {
                Plugin.Log.LogInfo(Tag + " " + grounds + " height map(s) in the image - the swamp floor now travels " +
                    "along instead of being recomputed by raycast on every machine.");
            }
            if (emptied > 0)
            {
                Plugin.Log.LogInfo(Tag + " " + emptied + " empty sections in the image - steps the host " +
                    "cleared without new content; the guest clears them too.");
            }

            // "&" row: the static statue spawn offset in invariant culture, parsed back with the
            // same culture on the receiver.
            sb.Append('&').Append(
                Peak.StatueSpawnRandomizationStep.statueSpawnOffset.ToString(
                    CultureInfo.InvariantCulture)).Append(NewLine);
            Plugin.Log.LogInfo(Tag + " Statue offset " + Peak.StatueSpawnRandomizationStep.statueSpawnOffset + " " +
                "in the image - so every statue holds the same amulet for everyone.");
            // "*" row only when the mushroom manager and both of its arrays exist.
            string shroom = ShroomLine();
            if (shroom != null)
            {
                sb.Append('*').Append(shroom).Append(NewLine);
                Plugin.Log.LogInfo(Tag + " Mushroom effects in the image: " + shroom);
            }

            long vinesAt = clock.ElapsedMilliseconds;
            // Paint rows are appended by FinalAscentPaint.Pack, which returns how many renderers
            // it wrote.
            int repainted = FinalAscentPaint.Pack(sb);
            long paintAt = clock.ElapsedMilliseconds;
            if (repainted > 0)
            {
                Plugin.Log.LogInfo(Tag + " " + repainted + " repainted renderers in the image - RedBeach, Ivy and the " +
                    "other versions thus arrive on the guest in their colour too.");
            }
            // Skipped-child statistics are logged before the text is finished, for the current
            // walk only since _skipped was cleared at the start.
            ReportSkipped();
            string text = sb.ToString();
            Plugin.Log.LogInfo(Tag + " Package text: " + (text.Length / 1024) + " K chars in " + clock.ElapsedMilliseconds +
                " ms (stackers and order " + orderedAt + " ms, sections " + (sectionsAt - orderedAt) +
                " ms, vines to mushrooms " + (vinesAt - sectionsAt) + " ms, paint " + (paintAt - vinesAt) + " ms).");
            return text;
        }

        private static bool CloneNamed(string name)
        {
            // Ordinal suffix test: "Rock(Clone)" and "Log (spawner)" match, "Rock(Clone) 1" does
            // not.
            return name.EndsWith("(Clone)", StringComparison.Ordinal) ||
                   name.EndsWith(" (spawner)", StringComparison.Ordinal);
        }

        private static bool HostCleared(Transform root, string where)
        {
            // True if generation recorded clearing any LevelGenStep on this transform, or if a
            // package applied earlier named this section path.
            foreach (LevelGenStep step in root.GetComponents<LevelGenStep>())
            {
                if (step != null && FinalAscentGeneration.WasCleared(step))
                {
                    return true;
                }
            }
            return _deliveredSections.Contains(where);
        }

        private static string ShroomLine()
        {
            // Returns "effects|stamina" as comma lists, e.g. effects {3,1} and stamina {10,20}
            // give "3,1|10,20"; null when the manager or either array is missing. AdoptShrooms
            // parses the same shape.
            MushroomManager manager = MushroomManager.instance;
            if (manager == null || manager.mushroomEffects == null || manager.mushroomStamAmt == null)
            {
                return null;
            }
            return string.Join<int>(",", manager.mushroomEffects) + "|" +
                   string.Join<int>(",", manager.mushroomStamAmt);
        }

        private static string PrintOf(Transform stepRoot)
        {
            // Fingerprints a section's generated children: each position is taken in the enclosing
            // biome's frame (the step's own if none) and rounded to hundredths, hashed with the
            // FNV-1a offset and prime in xor-then-multiply steps, and the hashes are summed so
            // child order does not matter. The result is the count, a slash and the low 24 bits of
            // the sum as six hex digits.
            Biome biome = stepRoot.GetComponentInParent<Biome>(true);
            Transform frame = biome != null ? biome.transform : stepRoot;
            long sum = 0L;
            int count = 0;
            for (int k = 0; k < stepRoot.childCount; k++)
            {
                Transform kid = stepRoot.GetChild(k);
                if (!CloneNamed(kid.name) || kid.name.StartsWith("MushroomZombieSpawner"))
                {
                    continue;
                }
                Vector3 local = frame.InverseTransformPoint(kid.position);
                long hash = 1469598103934665603L;
                // RoundToInt(x * 100) puts the hash at centimetre resolution in the frame's units:
                // x = 1.234 becomes 123, so differences below about 0.005 do not change it.
                hash = (hash ^ Mathf.RoundToInt(local.x * 100f)) * 1099511628211L;
                hash = (hash ^ Mathf.RoundToInt(local.y * 100f)) * 1099511628211L;
                hash = (hash ^ Mathf.RoundToInt(local.z * 100f)) * 1099511628211L;
                sum += hash;
                count++;
            }
            // Sum overflow wraps in unchecked arithmetic; masking with 16777215 keeps 24 bits,
            // which "X6" prints as exactly six hex digits.
            return count.ToString() + "/" + (sum & 16777215L).ToString("X6");
        }

        private static void ReportSkipped()
        {
            // Logs the skipped total and up to twelve names, most frequent first.
            int total = 0;
            foreach (KeyValuePair<string, int> entry in _skipped)
            {
                total += entry.Value;
            }
            if (total == 0)
            {
                return;
            }
            List<KeyValuePair<string, int>> sorted = new List<KeyValuePair<string, int>>(_skipped);
            sorted.Sort((x, y) => y.Value.CompareTo(x.Value));
            Plugin.Log.LogInfo(Tag + " Not put into the package (no '(Clone)' in the name): " + total + " " +
                "children of " + _skipped.Count + " kinds.");
            for (int k = 0; k < sorted.Count && k < 12; k++)
            {
                Plugin.Log.LogInfo(string.Format("{0}     {1,5}x '{2}'", Tag, sorted[k].Value, sorted[k].Key));
            }
        }

        private static int WriteDecor(StringBuilder text, Transform prop, Transform at, string relParent,
            Dictionary<string, GameObject> local)
        {
            // Recursively writes ">" rows for clone descendants of a prop and returns how many.
            // Lava rivers and arrow shooters are not descended into, and a child carrying a
            // LevelGenStep is skipped together with its whole subtree.
            if (at.GetComponent<LavaRiver>() != null)
            {
                return 0;
            }
            if (at.GetComponent<ArrowShooter>() != null)
            {
                return 0;
            }
            int written = 0;
            for (int k = 0; k < at.childCount; k++)
            {
                Transform kid = at.GetChild(k);
                if (kid.GetComponent<LevelGenStep>() != null)
                {
                    continue;
                }
                // rel is the child's path below the prop in RelName form; a clone's row carries
                // its parent's path. Example: prop > Branch > Leaf(Clone) yields
                // ">Branch|Leaf(Clone)|…", and a clone directly under the prop yields ">|…", which
                // FindRelative resolves to the prop itself.
                string rel = relParent.Length == 0 ? RelName(at, kid) : relParent + "/" + RelName(at, kid);
                string name = kid.name;
                if (name.EndsWith("(Clone)", StringComparison.Ordinal) &&
                    !name.StartsWith("MushroomZombieSpawner", StringComparison.Ordinal))
                {
                    WriteLine(text, kid, relParent, local, null, null);
                    written++;
                }
                written += WriteDecor(text, prop, kid, rel, local);
            }
            return written;
        }

        private static void WriteLine(StringBuilder text, Transform kid, string relParent,
            Dictionary<string, GameObject> local, Transform sectionStep = null, string extraTail = null)
        {
            // Row layout: optional ">parent|", the name, then ten "|" fields — local position
            // x,y,z, rotation x,y,z,w, scale x,y,z — in round-trip format. Optional tails follow:
            // "|p=" template override, "|M"/"|A" state diffs, "|f=" campfire segment, "|r=" river,
            // "|w=" waterfall, then extraTail.
            Vector3 pos = kid.localPosition;
            Quaternion rot = kid.localRotation;
            Vector3 size = kid.localScale;
            if (relParent != null)
            {
                text.Append('>').Append(relParent).Append('|');
            }
            text.Append(kid.name)
                .Append('|').Append(F(pos.x)).Append('|').Append(F(pos.y)).Append('|').Append(F(pos.z))
                .Append('|').Append(F(rot.x)).Append('|').Append(F(rot.y)).Append('|').Append(F(rot.z)).Append('|').Append(F(rot.w))
                .Append('|').Append(F(size.x)).Append('|').Append(F(size.y)).Append('|').Append(F(size.z));

            // proto is the template used to diff materials and active flags. A " (spawner)" child
            // without a template takes the first PropSpawner of the section with exactly one prop,
            // and "|p=" tells the receiver to spawn that prop under the written name.
            GameObject proto = ResolveWith(local, kid.name);
            if (proto == null && kid.name.EndsWith(" (spawner)", StringComparison.Ordinal) && sectionStep != null)
            {
                foreach (PropSpawner spawner in sectionStep.GetComponents<PropSpawner>())
                {
                    if (spawner.props != null && spawner.props.Length == 1 && spawner.props[0] != null)
                    {
                        proto = spawner.props[0];
                        text.Append("|p=").Append(spawner.props[0].name).Append("(Clone)");
                        break;
                    }
                }
            }
            if (proto != null)
            {
                WriteStateDiff(text, kid, proto.transform, "");
            }

            // Campfire target segment as its integer value; the receiver casts it back to Segment.
            Campfire campfire = kid.GetComponentInChildren<Campfire>(true);
            if (campfire != null)
            {
                text.Append("|f=").Append((int)campfire.advanceToSegment);
            }

            // "|r=" holds the end rock's world rotation, "#", then each frame's position, up and
            // forward as nine comma values with three decimals, frames joined by ";". Rivers with
            // fewer than two frames are not written, the same minimum BuildRiver enforces.
            LavaRiver river = kid.GetComponentInChildren<LavaRiver>(true);
            if (river != null && river.frames != null && river.frames.Count > 1)
            {
                Quaternion end = river.endRock != null ? river.endRock.transform.rotation : Quaternion.identity;
                text.Append("|r=").Append(F(end.x)).Append(':').Append(F(end.y)).Append(':')
                    .Append(F(end.z)).Append(':').Append(F(end.w)).Append('#');
                for (int k = 0; k < river.frames.Count; k++)
                {
                    LavaRiver.LavaRiverFrame frame = river.frames[k];
                    if (k > 0)
                    {
                        text.Append(';');
                    }
                    text.Append(C(frame.position.x)).Append(',').Append(C(frame.position.y)).Append(',').Append(C(frame.position.z)).Append(',')
                        .Append(C(frame.up.x)).Append(',').Append(C(frame.up.y)).Append(',').Append(C(frame.up.z)).Append(',')
                        .Append(C(frame.forward.x)).Append(',').Append(C(frame.forward.y)).Append(',').Append(C(frame.forward.z));
                }
            }

            // "|w=" holds the end rock's world position and the mesh's _WorldPositionY shader
            // value. If reading the property block throws, 0 is written, and the receiver then
            // leaves the shader value alone.
            WaterFallConfig fall = kid.GetComponentInChildren<WaterFallConfig>(true);
            if (fall != null && fall.endRock != null)
            {
                float worldY = 0f;
                try
                {
                    if (fall.mesh != null)
                    {
                        MaterialPropertyBlock block = new MaterialPropertyBlock();
                        fall.mesh.GetPropertyBlock(block);
                        worldY = block.GetFloat("_WorldPositionY");
                    }
                }
                catch
                {
                }
                Vector3 endAt = fall.endRock.position;
                text.Append("|w=").Append(F(endAt.x)).Append(':').Append(F(endAt.y)).Append(':')
                    .Append(F(endAt.z)).Append(':').Append(F(worldY));
            }
            if (extraTail != null)
            {
                text.Append(extraTail);
            }
            text.Append(NewLine);
        }

        private static void WriteStateDiff(StringBuilder text, Transform inst, Transform proto, string idxPath)
        {
            // Diffs an instance against its template, recursing: "|M<idx>:<slot>:<material>" for
            // each named material that differs, "|A<idx>:1" or ":0" when activeSelf differs. idx
            // is a comma list of child indices from the root, e.g. "0,2" is child 2 of child 0,
            // which NavigateIdx follows on the receiver.
            Renderer mine = inst.GetComponent<Renderer>();
            Renderer theirs = proto.GetComponent<Renderer>();
            if (mine != null && theirs != null)
            {
                Material[] mineMats = mine.sharedMaterials;
                Material[] theirMats = theirs.sharedMaterials;
                int count = Math.Min(mineMats.Length, theirMats.Length);
                for (int k = 0; k < count; k++)
                {
                    // " (Instance)" is stripped so a per-renderer copy of the same material does
                    // not count as different.
                    string have = mineMats[k] != null ? mineMats[k].name.Replace(" (Instance)", "") : "";
                    string want = theirMats[k] != null ? theirMats[k].name.Replace(" (Instance)", "") : "";
                    if (have != want && have.Length > 0)
                    {
                        text.Append("|M").Append(idxPath).Append(':').Append(k).Append(':').Append(have);
                    }
                }
            }
            if (inst.gameObject.activeSelf != proto.gameObject.activeSelf)
            {
                text.Append("|A").Append(idxPath).Append(':').Append(inst.gameObject.activeSelf ? '1' : '0');
            }
            // Children ending in "(Clone)" were added at runtime and have no counterpart in the
            // template, so they are skipped without advancing protoIndex; the remaining children
            // pair with template children by position.
            int protoIndex = 0;
            for (int k = 0; k < inst.childCount && protoIndex < proto.childCount; k++)
            {
                Transform kid = inst.GetChild(k);
                if (kid.name.EndsWith("(Clone)", StringComparison.Ordinal))
                {
                    continue;
                }
                WriteStateDiff(text, kid, proto.GetChild(protoIndex),
                    idxPath.Length == 0 ? protoIndex.ToString() : idxPath + "," + protoIndex.ToString());
                protoIndex++;
            }
        }

        private static float GiveUpAfter
        {
            get { return WaitLimit(); }
        }

        private static float WaitLimit()
        {
            // With no active chain the limit is BaseWait; otherwise 1.6 times the chain's
            // estimated build seconds but never below BaseWait, e.g. an estimate of 2000 s gives
            // 3200 s. The value is cached per run list instance, and an exception from the
            // estimate falls back to BaseWait.
            List<ChainBlock> run = FinalAscentChain.Active ? FinalAscentChain.Run : null;
            if (run == null)
            {
                return BaseWait;
            }
            if (run != _waitRun)
            {
                _waitRun = run;
                try
                {
                    _wait = Mathf.Max(BaseWait, 1.6f * FinalAscentChain.BuildSecondsOf(FinalAscentChain.CostOf(run)));
                }
                catch (Exception)
                {
                    _wait = BaseWait;
                }
            }
            return _wait;
        }

        private static List<Transform> OrderedSteps()
        {
            // Collects every LevelGenStep, inactive included, split into those with a "(Clone)"
            // ancestor and the rest; each group is sorted by ordinal plain path and the plain
            // group comes first.
            List<Transform> plain = new List<Transform>();
            List<Transform> nested = new List<Transform>();
            foreach (LevelGenStep step in UnityEngine.Object.FindObjectsByType<LevelGenStep>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (step == null)
                {
                    continue;
                }
                bool underClone = false;
                for (Transform up = step.transform.parent; up != null; up = up.parent)
                {
                    if (up.name.EndsWith("(Clone)", StringComparison.Ordinal))
                    {
                        underClone = true;
                        break;
                    }
                }
                (underClone ? nested : plain).Add(step.transform);
            }
            plain.Sort((x, y) => string.CompareOrdinal(PathOf(x), PathOf(y)));
            nested.Sort((x, y) => string.CompareOrdinal(PathOf(x), PathOf(y)));
            plain.AddRange(nested);
            return plain;
        }

        private static Transform FindRelative(Transform at, string relPath, bool single = false)
        {
            // Walks "name" or "name#n" segments, matching children by plain name; "#n" picks the
            // n-th match counting from 0, so "Rock#2" is the third child named Rock. With single
            // the whole relPath is one segment. An empty path returns at, any miss returns null.
            if (string.IsNullOrEmpty(relPath))
            {
                return at;
            }
            foreach (string part in single ? new string[] { relPath } : relPath.Split('/'))
            {
                string name = part;
                int wanted = 0;
                // hash > 0 keeps a name that starts with "#" intact; a non-numeric suffix after
                // "#" also stays part of the name.
                int hash = part.LastIndexOf('#');
                int parsed;
                if (hash > 0 && int.TryParse(part.Substring(hash + 1), out parsed))
                {
                    name = part.Substring(0, hash);
                    wanted = parsed;
                }
                Transform found = null;
                int seen = 0;
                for (int k = 0; k < at.childCount; k++)
                {
                    Transform kid = at.GetChild(k);
                    if (FinalAscentNames.Plain(kid.name) == name)
                    {
                        if (seen == wanted)
                        {
                            found = kid;
                            break;
                        }
                        seen++;
                    }
                }
                if (found == null)
                {
                    return null;
                }
                at = found;
            }
            return at;
        }

        private static string PathOf(Transform leaf)
        {
            // Plain names from root to leaf joined by "/", without "#n" indices; used as the sort
            // key in OrderedSteps, so same-named siblings compare equal there.
            StringBuilder path = new StringBuilder(FinalAscentNames.Plain(leaf.name));
            for (Transform up = leaf.parent; up != null; up = up.parent)
            {
                path.Insert(0, '/').Insert(0, FinalAscentNames.Plain(up.name));
            }
            return path.ToString();
        }

        private static string F(float value)
        {
            // "R" round-trip format in invariant culture, so parsing the text back with P gives
            // the same float.
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private static string C(float value)
        {
            // Three fixed decimals in invariant culture for dense data such as heights and river
            // frames; 1.23456 becomes "1.235".
            return value.ToString("F3", CultureInfo.InvariantCulture);
        }

        // ------------------------- resolving -------------------------------

        private static void OfferMats(Dictionary<string, Material> map, object one)
        {
            // Reflects over every instance field, public and private, of one object and adds any
            // Material, or Materials inside an enumerable field, to map; the first name wins. A
            // field whose read throws is skipped, and strings are excluded because they enumerate
            // as characters.
            if (one == null)
            {
                return;
            }
            foreach (FieldInfo field in one.GetType().GetFields(
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                object value;
                try
                {
                    value = field.GetValue(one);
                }
                catch
                {
                    continue;
                }
                Material mat = value as Material;
                // The object cast tests for a real reference; the second test uses Unity's
                // overloaded comparison, which also treats destroyed materials as null.
                if ((object)mat != null)
                {
                    if (mat != null && !map.ContainsKey(mat.name))
                    {
                        map[mat.name] = mat;
                    }
                    continue;
                }
                IEnumerable many = value as IEnumerable;
                if (many == null || value is string)
                {
                    continue;
                }
                try
                {
                    foreach (object item in many)
                    {
                        Material itemMat = item as Material;
                        if ((object)itemMat != null && itemMat != null && !map.ContainsKey(itemMat.name))
                        {
                            map[itemMat.name] = itemMat;
                        }
                    }
                }
                catch
                {
                }
            }
        }

        private static Dictionary<string, Material> SectionMats(Transform stepRoot, Dictionary<string, GameObject> local)
        {
            // Materials a section could have used: fields of its steps, their modifiers and
            // post-spawn behaviours, then all renderer materials of its local prefabs. Built once
            // per step transform and cached in _stepMats.
            if (stepRoot == null)
            {
                return null;
            }
            Dictionary<string, Material> mats;
            if (_stepMats.TryGetValue(stepRoot, out mats))
            {
                return mats;
            }
            mats = new Dictionary<string, Material>();
            foreach (LevelGenStep step in stepRoot.GetComponents<LevelGenStep>())
            {
                if (step == null)
                {
                    continue;
                }
                OfferMats(mats, step);
                PropSpawner spawner = step as PropSpawner;
                if (spawner == null)
                {
                    continue;
                }
                if (spawner.modifiers != null)
                {
                    foreach (PropSpawnerMod mod in spawner.modifiers)
                    {
                        OfferMats(mats, mod);
                    }
                }
                IEnumerable behaviors = spawner.postSpawnBehaviors;
                if (behaviors != null)
                {
                    foreach (object behavior in behaviors)
                    {
                        OfferMats(mats, behavior);
                    }
                }
            }
            if (local != null)
            {
                foreach (GameObject prefab in local.Values)
                {
                    if (prefab == null)
                    {
                        continue;
                    }
                    foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                    {
                        foreach (Material mat in renderer.sharedMaterials)
                        {
                            if (mat != null && !mats.ContainsKey(mat.name))
                            {
                                mats[mat.name] = mat;
                            }
                        }
                    }
                }
            }
            _stepMats[stepRoot] = mats;
            return mats;
        }

        private static Material MaterialNear(Transform stepRoot, Dictionary<string, GameObject> local, string matName)
        {
            // Looks a material up in the section, then among all renderers under the enclosing
            // biome (cached per biome), then in the global table, counting which tier answered. A
            // nearer tier wins, so a name present in several biomes resolves to the one nearest
            // the step.
            Dictionary<string, Material> section = SectionMats(stepRoot, local);
            Material found;
            if (section != null && section.TryGetValue(matName, out found))
            {
                _matStep++;
                return found;
            }
            Biome biome = stepRoot != null ? stepRoot.GetComponentInParent<Biome>(true) : null;
            if (biome != null)
            {
                Dictionary<string, Material> home;
                if (!_biomeMats.TryGetValue(biome.transform, out home))
                {
                    home = new Dictionary<string, Material>();
                    foreach (Renderer renderer in biome.GetComponentsInChildren<Renderer>(true))
                    {
                        if (renderer == null)
                        {
                            continue;
                        }
                        foreach (Material mat in renderer.sharedMaterials)
                        {
                            if (mat != null && !home.ContainsKey(mat.name))
                            {
                                home[mat.name] = mat;
                            }
                        }
                    }
                    _biomeMats[biome.transform] = home;
                }
                if (home.TryGetValue(matName, out found))
                {
                    _matHome++;
                    return found;
                }
            }
            if (_materials.TryGetValue(matName, out found))
            {
                _matAfar++;
                return found;
            }
            return null;
        }

        private static void BuildResolver()
        {
            // Rebuilds the global prefab and material tables from every PropSpawner, SpawnList,
            // DecorSpawner and Renderer in the loaded scenes, inactive ones included. PackEarly,
            // PackAndShip and Apply call it before they serialize or apply.
            _prefabs.Clear();
            _materials.Clear();
            _mined.Clear();
            foreach (PropSpawner spawner in UnityEngine.Object.FindObjectsByType<PropSpawner>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (spawner == null)
                {
                    continue;
                }
                Offer(spawner.props);
                if (spawner.overridePropsList != null)
                {
                    Offer(spawner.overridePropsList.gameObjects);
                }
            }
            foreach (SpawnList list in UnityEngine.Object.FindObjectsByType<SpawnList>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                OfferList(list);
            }
            foreach (DecorSpawner decor in UnityEngine.Object.FindObjectsByType<DecorSpawner>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (decor != null)
                {
                    Offer(decor.props);
                }
            }
            foreach (Renderer renderer in UnityEngine.Object.FindObjectsByType<Renderer>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (renderer == null)
                {
                    continue;
                }
                foreach (Material mat in renderer.sharedMaterials)
                {
                    if (mat != null && !_materials.ContainsKey(mat.name))
                    {
                        _materials[mat.name] = mat;
                    }
                }
            }
            Plugin.Log.LogInfo(Tag + " Resolver ready: " + _prefabs.Count + " prefabs, " +
                _materials.Count + " materials.");
        }

        private static void HarvestDecorSpawners(GameObject prop)
        {
            // Adds the props of DecorSpawners inside a freshly spawned prop to the global table,
            // so later decor rows can resolve them.
            foreach (DecorSpawner decor in prop.GetComponentsInChildren<DecorSpawner>(true))
            {
                if (decor != null)
                {
                    Offer(decor.props);
                }
            }
        }

        internal static List<GameObject> Bearing<T>() where T : Component
        {
            // Prefabs in the global table with a component T anywhere in their hierarchy, inactive
            // included; the result depends on what BuildResolver and later mining have added.
            List<GameObject> found = new List<GameObject>();
            foreach (KeyValuePair<string, GameObject> entry in _prefabs)
            {
                if (entry.Value != null && entry.Value.GetComponentInChildren<T>(true) != null)
                {
                    found.Add(entry.Value);
                }
            }
            return found;
        }

        private static void Offer(GameObject[] list)
        {
            // Stores each prefab under its clone name, e.g. prefab "Rock" under "Rock(Clone)", the
            // name Unity gives its instances; an existing key is kept.
            if (list == null)
            {
                return;
            }
            foreach (GameObject prefab in list)
            {
                if (prefab != null && !_prefabs.ContainsKey(prefab.name + "(Clone)"))
                {
                    _prefabs[prefab.name + "(Clone)"] = prefab;
                }
            }
        }

        private static void OfferList(SpawnList list)
        {
            // Same as Offer for the prefabs of a SpawnList's entries; null lists, entries and
            // prefabs are skipped.
            if (list == null || list.items == null)
            {
                return;
            }
            foreach (SpawnEntry entry in list.items)
            {
                if (entry != null && entry.prefab != null && !_prefabs.ContainsKey(entry.prefab.name + "(Clone)"))
                {
                    _prefabs[entry.prefab.name + "(Clone)"] = entry.prefab;
                }
            }
        }

        private static Dictionary<string, GameObject> LocalPrefabs(Transform stepRoot)
        {
            // Every prefab the step's own components reference: PropSpawner props and override
            // list, objects held by its modifiers and post-spawn behaviours, DecorSpawner props,
            // desert rock blockers and entrances. Keyed by clone name, first entry wins.
            Dictionary<string, GameObject> local = new Dictionary<string, GameObject>();
            foreach (LevelGenStep step in stepRoot.GetComponents<LevelGenStep>())
            {
                PropSpawner spawner = step as PropSpawner;
                if (spawner != null)
                {
                    AddTo(local, spawner.props);
                    if (spawner.overridePropsList != null)
                    {
                        AddTo(local, spawner.overridePropsList.gameObjects);
                    }
                    ReflectInto(local, spawner.modifiers);
                    ReflectInto(local, spawner.postSpawnBehaviors);
                }
                DecorSpawner decor = step as DecorSpawner;
                if (decor != null)
                {
                    AddTo(local, decor.props);
                }
                DesertRockSpawner rocks = step as DesertRockSpawner;
                if (rocks != null)
                {
                    AddTo(local, rocks.blockerObjects);
                    AddTo(local, rocks.enterenceObjects);
                }
            }
            return local;
        }

        private static void ReflectInto(Dictionary<string, GameObject> map, IEnumerable bag)
        {
            // Reads every field of each modifier or behaviour by reflection; single GameObjects
            // and GameObject arrays go both into map and into the global table.
            if (bag == null)
            {
                return;
            }
            foreach (object item in bag)
            {
                if (item == null)
                {
                    continue;
                }
                foreach (FieldInfo field in item.GetType().GetFields(
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                {
                    object value;
                    try
                    {
                        value = field.GetValue(item);
                    }
                    catch
                    {
                        continue;
                    }
                    GameObject one = value as GameObject;
                    if ((object)one != null)
                    {
                        OfferOne(one);
                        if (!map.ContainsKey(one.name + "(Clone)"))
                        {
                            map[one.name + "(Clone)"] = one;
                        }
                        continue;
                    }
                    GameObject[] many = value as GameObject[];
                    if (many != null)
                    {
                        AddTo(map, many);
                        Offer(many);
                    }
                }
            }
        }

        private static Dictionary<string, GameObject> WithDecorLists(Dictionary<string, GameObject> local, Transform prop)
        {
            // Works on a copy, so a prop's own decor prefabs do not enter the lookup used for the
            // other props of its section.
            Dictionary<string, GameObject> withDecor = new Dictionary<string, GameObject>(local);
            foreach (DecorSpawner decor in prop.GetComponentsInChildren<DecorSpawner>(true))
            {
                if (decor != null)
                {
                    AddTo(withDecor, decor.props);
                }
            }
            return withDecor;
        }

        private static void AddTo(Dictionary<string, GameObject> map, GameObject[] list)
        {
            // Adds prefabs under their clone name unless the key is taken; a null list is ignored.
            if (list == null)
            {
                return;
            }
            foreach (GameObject prefab in list)
            {
                if (prefab != null && !map.ContainsKey(prefab.name + "(Clone)"))
                {
                    map[prefab.name + "(Clone)"] = prefab;
                }
            }
        }

        private static GameObject ResolveWith(Dictionary<string, GameObject> local, string name)
        {
            // Section-local lookup first, then the global table, without tier counters; used while
            // serializing.
            GameObject prefab;
            if (local != null && local.TryGetValue(name, out prefab))
            {
                MinePrefab(prefab);
                return prefab;
            }
            return Resolve(name);
        }

        private static GameObject ResolveNear(Dictionary<string, GameObject> local, string name, Transform stepRoot)
        {
            // Receiver's lookup in three tiers — section-local, then any PropSpawner or
            // DecorSpawner prefab under the enclosing biome (cached per biome), then the global
            // table — counting each tier. Global hits are also recorded by name for Apply's list
            // of unverified templates.
            GameObject prefab;
            if (local != null && local.TryGetValue(name, out prefab))
            {
                _prefLocal++;
                MinePrefab(prefab);
                return prefab;
            }
            Biome biome = stepRoot != null ? stepRoot.GetComponentInParent<Biome>(true) : null;
            if (biome != null)
            {
                Dictionary<string, GameObject> home;
                if (!_biomePrefabs.TryGetValue(biome.transform, out home))
                {
                    home = new Dictionary<string, GameObject>();
                    foreach (PropSpawner spawner in biome.GetComponentsInChildren<PropSpawner>(true))
                    {
                        if (spawner == null)
                        {
                            continue;
                        }
                        AddTo(home, spawner.props);
                        if (spawner.overridePropsList != null)
                        {
                            AddTo(home, spawner.overridePropsList.gameObjects);
                        }
                    }
                    foreach (DecorSpawner decor in biome.GetComponentsInChildren<DecorSpawner>(true))
                    {
                        if (decor != null)
                        {
                            AddTo(home, decor.props);
                        }
                    }
                    _biomePrefabs[biome.transform] = home;
                }
                if (home.TryGetValue(name, out prefab))
                {
                    _prefHome++;
                    MinePrefab(prefab);
                    return prefab;
                }
            }
            GameObject afar = Resolve(name);
            if (afar != null)
            {
                _prefAfar++;
                int count;
                _afarNames.TryGetValue(name, out count);
                _afarNames[name] = count + 1;
            }
            return afar;
        }

        private static GameObject Resolve(string cloneName)
        {
            // Global lookup by clone name; a hit is mined so prefabs it references become
            // resolvable too.
            GameObject prefab;
            if (_prefabs.TryGetValue(cloneName, out prefab))
            {
                MinePrefab(prefab);
                return prefab;
            }
            return null;
        }

        private static void MinePrefab(GameObject prefab)
        {
            // Once per prefab name, scans every MonoBehaviour under the prefab and offers any
            // GameObject, GameObject array or List<GameObject> field value to the global table.
            // Prefabs reachable only through other prefabs become resolvable this way. An error
            // ends the scan of that prefab and is logged as detail.
            if (prefab == null || !_mined.Add(prefab.name))
            {
                return;
            }
            try
            {
                foreach (MonoBehaviour behaviour in prefab.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (behaviour == null)
                    {
                        continue;
                    }
                    foreach (FieldInfo field in behaviour.GetType().GetFields(
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                    {
                        object value;
                        try
                        {
                            value = field.GetValue(behaviour);
                        }
                        catch
                        {
                            continue;
                        }
                        GameObject one = value as GameObject;
                        if ((object)one != null)
                        {
                            OfferOne(one);
                            continue;
                        }
                        GameObject[] array = value as GameObject[];
                        if (array != null)
                        {
                            Offer(array);
                            continue;
                        }
                        List<GameObject> list = value as List<GameObject>;
                        if (list != null)
                        {
                            foreach (GameObject item in list)
                            {
                                OfferOne(item);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Detail(Tag + " Mining '" + prefab.name + "' failed: " + ex.Message);
            }
        }

        private static void OfferOne(GameObject one)
        {
            // Adds one prefab under its clone name unless that key is taken.
            if (one != null && !_prefabs.ContainsKey(one.name + "(Clone)"))
            {
                _prefabs[one.name + "(Clone)"] = one;
            }
        }

        // ------------------------- naming and finding ----------------------

        internal static void Naming(bool on)
        {
            // Fresh dictionaries on each switch-on drop the entries of any earlier walk; off sets
            // both to null.
            _relNames = on ? new Dictionary<int, Dictionary<int, string>>() : null;
            _paths = on ? new Dictionary<int, string>() : null;
        }

        private static string RelName(Transform parent, Transform kid)
        {
            // Name of kid as seen from parent: its plain name, plus "#n" when n earlier siblings
            // share it, e.g. children A, B, A, A are named "A", "B", "A#1", "A#2". With caching
            // on, all siblings are named once per parent; a kid missing from that cache falls back
            // to the slow count.
            if (_relNames == null)
            {
                return RelNameSlow(parent, kid);
            }
            int parentId = parent.GetInstanceID();
            Dictionary<int, string> names;
            if (!_relNames.TryGetValue(parentId, out names))
            {
                names = new Dictionary<int, string>(parent.childCount);
                Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);
                for (int k = 0; k < parent.childCount; k++)
                {
                    Transform child = parent.GetChild(k);
                    string plain = FinalAscentNames.Plain(child.name);
                    int count;
                    counts.TryGetValue(plain, out count);
                    names[child.GetInstanceID()] = count == 0 ? plain : plain + "#" + count.ToString();
                    counts[plain] = count + 1;
                }
                _relNames[parentId] = names;
            }
            string name;
            if (!names.TryGetValue(kid.GetInstanceID(), out name))
            {
                return RelNameSlow(parent, kid);
            }
            return name;
        }

        private static string RelNameSlow(Transform parent, Transform kid)
        {
            // Counts earlier siblings with the same plain name up to kid; gives the same result as
            // the cached naming for an unchanged hierarchy.
            int before = 0;
            for (int k = 0; k < parent.childCount; k++)
            {
                Transform child = parent.GetChild(k);
                if (child == kid)
                {
                    break;
                }
                if (FinalAscentNames.Plain(child.name) == FinalAscentNames.Plain(kid.name))
                {
                    before++;
                }
            }
            string plain = FinalAscentNames.Plain(kid.name);
            if (before != 0)
            {
                return plain + "#" + before.ToString();
            }
            return plain;
        }

        internal static string ScenePathOf(Transform leaf)
        {
            // Root's plain name followed by each level's RelName, joined by "/", e.g.
            // "Root/Child/Child#1"; this is the form FindByPath and FindByPathCached resolve.
            if (_paths != null)
            {
                return CachedPath(leaf);
            }
            List<string> parts = new List<string>();
            for (Transform at = leaf; at != null; at = at.parent)
            {
                // Built from the leaf upwards, so each part is inserted at the front of the list.
                parts.Insert(0, at.parent != null ? RelName(at.parent, at) : FinalAscentNames.Plain(at.name));
            }
            return string.Join("/", parts);
        }

        private static string CachedPath(Transform at)
        {
            // Recursive: a node's path is its parent's cached path plus its own RelName, so
            // siblings reuse the parent's entry.
            int id = at.GetInstanceID();
            string path;
            if (_paths.TryGetValue(id, out path))
            {
                return path;
            }
            path = at.parent == null
                ? FinalAscentNames.Plain(at.name)
                : CachedPath(at.parent) + "/" + RelName(at.parent, at);
            _paths[id] = path;
            return path;
        }

        private static Transform NavigateIdx(Transform root, string idxPath)
        {
            // Follows a comma list of child indices as written by WriteStateDiff; an empty list
            // returns root, any non-number or out-of-range index returns null.
            if (string.IsNullOrEmpty(idxPath))
            {
                return root;
            }
            Transform at = root;
            foreach (string part in idxPath.Split(','))
            {
                int index;
                if (!int.TryParse(part, out index) || index < 0 || index >= at.childCount)
                {
                    return null;
                }
                at = at.GetChild(index);
            }
            return at;
        }

        private static string Whereabouts(string path)
        {
            // Only used for log messages after a failed lookup: walks the path again and reports
            // where it stops, naming up to eight children of the last node found. If the walk now
            // succeeds, it says so.
            string[] parts = path.Split('/');
            GameObject top = null;
            foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects())
            {
                if (FinalAscentNames.Plain(root.name) == parts[0])
                {
                    top = root;
                    break;
                }
            }
            if (top == null)
            {
                return "even the root '" + parts[0] + "' does not exist.";
            }
            Transform at = top.transform;
            for (int k = 1; k < parts.Length; k++)
            {
                Transform next = FindRelative(at, parts[k], true);
                if (next == null)
                {
                    StringBuilder names = new StringBuilder();
                    int listed = 0;
                    for (int m = 0; m < at.childCount && listed < 8; listed++, m++)
                    {
                        if (names.Length > 0)
                        {
                            names.Append(", ");
                        }
                        names.Append(at.GetChild(m).name);
                    }
                    return "broke at '" + parts[k] + "'; under '" + at.name + "' there are " +
                        at.childCount + " children: " + names + (at.childCount > listed ? ", ..." : "") + ".";
                }
                at = next;
            }
            return "the path matches again by now - a race?";
        }

        internal static Transform FindByPathPublic(string path)
        {
            return FindByPath(path);
        }

        internal static void Finding(bool on)
        {
            // _roots is rebuilt lazily on the first cached lookup after each switch.
            _kids = on ? new Dictionary<int, Dictionary<string, List<Transform>>>() : null;
            _roots = null;
        }

        internal static Transform FindByPathCached(string path)
        {
            // Same result as FindByPath but groups each parent's children by plain name once, so
            // "#n" is an index into that group. When the root or any segment is not found this
            // way, the uncached walk is tried instead.
            if (_kids == null)
            {
                return FindByPath(path);
            }
            string[] parts = path.Split('/');
            if (_roots == null)
            {
                _roots = new Dictionary<string, Transform>(StringComparer.Ordinal);
                foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects())
                {
                    string plain = FinalAscentNames.Plain(root.name);
                    // The first root with a given plain name is kept, matching FindByPath, which
                    // stops at the first match.
                    if (!_roots.ContainsKey(plain))
                    {
                        _roots[plain] = root.transform;
                    }
                }
            }
            Transform at;
            if (!_roots.TryGetValue(parts[0], out at))
            {
                return FindByPath(path);
            }
            for (int k = 1; k < parts.Length && at != null; k++)
            {
                string name = parts[k];
                int wanted = 0;
                int hash = name.LastIndexOf('#');
                int parsed;
                if (hash > 0 && int.TryParse(name.Substring(hash + 1), out parsed))
                {
                    name = name.Substring(0, hash);
                    wanted = parsed;
                }
                int id = at.GetInstanceID();
                Dictionary<string, List<Transform>> byName;
                if (!_kids.TryGetValue(id, out byName))
                {
                    byName = new Dictionary<string, List<Transform>>(StringComparer.Ordinal);
                    for (int m = 0; m < at.childCount; m++)
                    {
                        Transform kid = at.GetChild(m);
                        string plain = FinalAscentNames.Plain(kid.name);
                        List<Transform> same;
                        if (!byName.TryGetValue(plain, out same))
                        {
                            same = new List<Transform>(1);
                            byName[plain] = same;
                        }
                        same.Add(kid);
                    }
                    _kids[id] = byName;
                }
                List<Transform> candidates;
                // A missing name or an index past the group's end yields null, which ends the loop
                // and triggers the uncached retry below.
                at = byName.TryGetValue(name, out candidates) && wanted < candidates.Count ? candidates[wanted] : null;
            }
            if (at == null)
            {
                return FindByPath(path);
            }
            return at;
        }

        private static Transform FindByPath(string path)
        {
            // Finds the first root of the active scene whose plain name equals the first segment,
            // then resolves each further segment as one "name#n" step; null on any miss.
            string[] parts = path.Split('/');
            GameObject top = null;
            foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects())
            {
                if (FinalAscentNames.Plain(root.name) == parts[0])
                {
                    top = root;
                    break;
                }
            }
            if (top == null)
            {
                return null;
            }
            Transform at = top.transform;
            for (int k = 1; k < parts.Length; k++)
            {
                at = FindRelative(at, parts[k], true);
                if (at == null)
                {
                    return null;
                }
            }
            return at;
        }

        private static Transform ChildNamed(Transform parent, string name)
        {
            // First child whose plain name equals name, with no "#n" handling; used to walk a
            // "|c=" container path.
            for (int k = 0; k < parent.childCount; k++)
            {
                Transform kid = parent.GetChild(k);
                if (FinalAscentNames.Plain(kid.name) == name)
                {
                    return kid;
                }
            }
            return null;
        }

        // ------------------------- serving ---------------------------------

        internal static void Listen()
        {
            // Registers the single Listener with Photon on the first call; every later call does
            // nothing, so each entry point can call it freely.
            if (_listener == null)
            {
                _listener = new FinalAscentDelivery.Listener();
                PhotonNetwork.AddCallbackTarget(_listener);
            }
        }

        private static void Serve(EventData e)
        {
            try
            {
                // Handles EventRequest, whose payload is seed, the prefix of slices the requester
                // already holds and the print of the set it holds.
                if (Plugin.Instance == null)
                {
                    return;
                }
                // A non-master answers only the current master, which is how a holder serves a
                // master that lacks the package.
                if (!PhotonNetwork.IsMasterClient &&
                    (PhotonNetwork.MasterClient == null || e.Sender != PhotonNetwork.MasterClient.ActorNumber))
                {
                    return;
                }
                object[] data = (object[])e.CustomData;
                int seed = (int)data[0];
                // Null when this machine has nothing valid for that seed; the requester asks again
                // on its own timer.
                byte[] packed = Offerable(seed);
                if (packed == null)
                {
                    Plugin.Detail(Tag + " Actor " + e.Sender + " asks for the map - nothing there yet.");
                    return;
                }
                // A request from an actor already served or queued is dropped.
                if (_serving.Contains(e.Sender) || _queue.Contains(e.Sender))
                {
                    return;
                }
                int from = data.Length > 1 && data[1] is int ? (int)data[1] : 0;
                string heldPrint = data.Length > 2 ? data[2] as string : null;
                int total = (packed.Length + Slice - 1) / Slice;
                // The resume point is honoured only when the requester's print equals this
                // package's print and the prefix lies strictly inside the slice range; e.g. with
                // 10 slices and a prefix of 4 sending starts at index 4, while a print mismatch
                // starts at 0.
                _startAt[e.Sender] = from > 0 && from < total && heldPrint != null && heldPrint == PrintOfHeld(packed)
                    ? from
                    : 0;
                _queue.Enqueue(e.Sender);
                // The latest request sets _queueSeed, so every queued receiver gets the package of
                // that seed.
                _queueSeed = seed;
                Pump();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(Tag + " Map request could not be answered: " + ex.Message);
            }
        }

        private static byte[] Offerable(int seed)
        {
            // The master builds or reuses its own package through Package; any other machine
            // offers only a held package whose print equals the room manifest's.
            if (PhotonNetwork.IsMasterClient)
            {
                return Package(seed);
            }
            byte[] held = CurrentPackage(seed);
            string room = RoomPrint(seed);
            if (held == null || room == null || PrintOfHeld(held) != room)
            {
                return null;
            }
            return held;
        }

        private static string PrintOfHeld(byte[] package)
        {
            // Reference comparison: the print is recomputed only when a different array is passed.
            if (package != _printed)
            {
                _printedAs = FinalAscentMapCache.PrintOf(package);
                _printed = package;
            }
            return _printedAs;
        }

        private static bool FromSource(int sender)
        {
            // Slices are accepted from the current master or from the actor that offered to hold
            // the package.
            return (PhotonNetwork.MasterClient != null && sender == PhotonNetwork.MasterClient.ActorNumber) ||
                   (_holder != 0 && sender == _holder);
        }

        private static void Offer(EventData e)
        {
            try
            {
                // Handles EventAsk from the current master: answers with EventOffer to that master
                // alone, and only when this machine holds a package of that seed with exactly the
                // asked print.
                object[] data = (object[])e.CustomData;
                int seed = (int)data[0];
                string print = data.Length > 1 ? data[1] as string : null;
                if (print == null || PhotonNetwork.MasterClient == null ||
                    e.Sender != PhotonNetwork.MasterClient.ActorNumber)
                {
                    return;
                }
                byte[] held = CurrentPackage(seed);
                if (held == null || PrintOfHeld(held) != print)
                {
                    return;
                }
                RaiseEventOptions options = new RaiseEventOptions();
                options.TargetActors = new int[] { e.Sender };
                PhotonNetwork.RaiseEvent(EventOffer, new object[] { seed, print }, options, SendOptions.SendReliable);
                Plugin.Log.LogInfo(Tag + " The new master (actor " + e.Sender +
                    ") has no island package - this machine offers its own.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(Tag + " Package question unreadable: " + ex.Message);
            }
        }

        private static void TakeOffer(EventData e)
        {
            try
            {
                // Accepts the first matching offer while this master is asking; later offers are
                // ignored once _holder is set.
                if (!_askingHolders || _holder != 0 || !PhotonNetwork.IsMasterClient)
                {
                    return;
                }
                object[] data = (object[])e.CustomData;
                int seed = (int)data[0];
                string print = data.Length > 1 ? data[1] as string : null;
                if (seed != FinalAscent.Seed || print == null || print != RoomPrint(seed))
                {
                    return;
                }
                _holder = e.Sender;
                Plugin.Log.LogInfo(Tag + " Actor " + e.Sender +
                    " holds the room's island package - fetching it from there.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(Tag + " Package offer unreadable: " + ex.Message);
            }
        }

        private static void AskHolders(int seed, string print)
        {
            // Resets the holder and sends seed and wanted print to every other player; TakeOffer
            // listens only while _askingHolders is set.
            _holder = 0;
            _askingHolders = true;
            PhotonNetwork.RaiseEvent(EventAsk, new object[] { seed, print },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            Plugin.Log.LogInfo(Tag + " Master without an island package - asking the others whether one of them holds it.");
        }

        private static bool AnyHolderCandidate()
        {
            // True when another player runs at least OffersSince, i.e. can answer an ask.
            foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerList)
            {
                if (player != null && !player.IsLocal && FinalAscentVersions.AtLeast(player, OffersSince))
                {
                    return true;
                }
            }
            return false;
        }

        private static int HeldPrefix(int seed)
        {
            // Number of consecutive slices held from index 0. SortedDictionary keys come in
            // ascending order, so the walk stops at the first gap: held {0,1,2,5} gives 3. Zero
            // when the held set belongs to another seed.
            if (_sliceSeed != seed)
            {
                return 0;
            }
            int prefix = 0;
            foreach (int index in _slices.Keys)
            {
                if (index != prefix)
                {
                    break;
                }
                prefix++;
            }
            return prefix;
        }

        private static void Pump()
        {
            // Starts queued deliveries while fewer than Parallel run. Actors who left are dropped
            // along with their start point. If the package is no longer offerable the whole queue
            // is cleared; those receivers ask again on their own timer.
            while (_serving.Count < Parallel && _queue.Count > 0)
            {
                int actor = _queue.Dequeue();
                if (PhotonNetwork.CurrentRoom == null || !PhotonNetwork.CurrentRoom.Players.ContainsKey(actor))
                {
                    _startAt.Remove(actor);
                    continue;
                }
                byte[] packed = Offerable(_queueSeed);
                if (packed == null)
                {
                    _queue.Clear();
                    _startAt.Clear();
                    return;
                }
                _serving.Add(actor);
                int start;
                if (!_startAt.TryGetValue(actor, out start))
                {
                    start = 0;
                }
                // The start point is consumed here, so a later request computes a new one.
                _startAt.Remove(actor);
                Plugin.Instance.StartCoroutine(SendPaced(actor, _queueSeed, packed, start));
            }
            if (_queue.Count > 0)
            {
                Plugin.Log.LogInfo(Tag + " Map: " + _serving.Count + " deliveries running, " +
                    _queue.Count + " waiting in line.");
            }
        }

        private static IEnumerator SendPaced(int actor, int seed, byte[] packed, int start)
        {
            // Sends slices as reliable events to one actor. Inside a window the slices are 0.05 s
            // apart; after each full window it waits until that actor's ACK count reaches i+1, for
            // at most AckPatience seconds. Example with 5 slices: send 0, pause, send 1, wait for
            // ACK 2, send 2, pause, send 3, wait for ACK 4, send 4, pause, done.
            int total = (packed.Length + Slice - 1) / Slice;
            string print = PrintOfHeld(packed);
            // Seeds the ACK count with start, so the waits compare absolute slice counts even when
            // resuming.
            _acked[actor] = start;
            float begun = Time.realtimeSinceStartup;
            Plugin.Log.LogInfo(Tag + " Map going to actor " + actor + ": " + (packed.Length / 1024) + " KB in " +
                total + " slices" + (start > 0 ? " from slice " + (start + 1) + " (it holds the rest)" : "") + ", " +
                "window " + Window + " - the receiver sets the pace.");
            for (int i = start; i < total; i++)
            {
                if (!PhotonNetwork.InRoom || Gone(actor))
                {
                    break;
                }
                // The last slice may be short: 130000 bytes make slices of 60000, 60000 and 10000.
                int length = Math.Min(Slice, packed.Length - i * Slice);
                byte[] piece = new byte[length];
                Buffer.BlockCopy(packed, i * Slice, piece, 0, length);
                RaiseEventOptions options = new RaiseEventOptions();
                options.TargetActors = new int[] { actor };
                // Payload order is seed, index, total, bytes, print; Listener reads the same
                // positions.
                PhotonNetwork.RaiseEvent(EventSlice, new object[] { seed, i, total, piece, print }, options,
                    SendOptions.SendReliable);
                if ((i + 1) % Window != 0)
                {
                    yield return new WaitForSecondsRealtime(SlicePause);
                    continue;
                }
                float waitedAck = 0f;
                while (Ack(actor) < i + 1 && waitedAck < AckPatience)
                {
                    if (!PhotonNetwork.InRoom || Gone(actor))
                    {
                        break;
                    }
                    // Unscaled time, so the patience is counted in real seconds regardless of time
                    // scale.
                    waitedAck += Time.unscaledDeltaTime;
                    yield return null;
                }
                if (waitedAck >= AckPatience)
                {
                    Plugin.Log.LogWarning(Tag + " Actor " + actor + " has not acknowledged for " +
                        AckPatience.ToString("F0") + "s (at slice " + (i + 1) + "/" + total + ") - delivery aborted. " +
                        "The receiver asks again by itself.");
                    break;
                }
            }
            // Freeing the slot lets Pump start the next queued delivery.
            _serving.Remove(actor);
            _acked.Remove(actor);
            // A receiver that left skips the success log; the next in line is started either way.
            if (PhotonNetwork.InRoom && Gone(actor))
            {
                Plugin.Log.LogWarning(Tag + " Actor " + actor + " left the room - delivery aborted, next in line may go.");
                Pump();
                yield break;
            }
            Plugin.Log.LogInfo(Tag + " Map sent to actor " + actor + " in " +
                (Time.realtimeSinceStartup - begun).ToString("F1") + "s (" +
                (packed.Length / 1024f / Mathf.Max(0.1f, Time.realtimeSinceStartup - begun)).ToString("F0") + " KB/s).");
            Pump();
        }

        private static int Ack(int actor)
        {
            // Zero for an actor with no recorded ACK.
            int acked;
            if (!_acked.TryGetValue(actor, out acked))
            {
                return 0;
            }
            return acked;
        }

        private static bool Gone(int actor)
        {
            return PhotonNetwork.CurrentRoom == null || !PhotonNetwork.CurrentRoom.Players.ContainsKey(actor);
        }

        private static byte[] Package(int seed)
        {
            // Returns the held package for seed. As master, it re-announces when the room's print
            // differs from the held one and either the last announced print differs too or more
            // than AnnounceLag seconds passed with a non-null room print. Without a held package
            // it serializes (or reuses the early text), zips, stores and, as master, publishes it.
            if (_package != null && _packageSeed == seed)
            {
                if (PhotonNetwork.IsMasterClient && PhotonNetwork.InRoom)
                {
                    string held = PrintOfHeld(_package);
                    string room = RoomPrint(seed);
                    if (room != held &&
                        (_announced != held || room != null && Time.realtimeSinceStartup - _announcedAt > AnnounceLag))
                    {
                        Plugin.Log.LogWarning(Tag + " The room's manifest describes a package this master does not hold - its held package becomes the room's package again.");
                        Announce(FinalAscentSetup.SerializeChosen(), FinalAscentBuilder.SummitNote());
                    }
                }
                return _package;
            }
            // Null before the build is done, for a seed other than the current one, and for a seed
            // already refused as too big, so that seed is not packed again on every request.
            if (!FinalAscentBuilder.Done || seed != FinalAscent.Seed || seed == _refusedSeed)
            {
                return null;
            }
            try
            {
                int objects = _packObjects;
                bool early = _packText != null && _packTextSeed == seed;
                string text = early ? _packText : Serialize(out objects);
                // The background zip is used only when the early text is used.
                FinalAscentDelivery.PreZip zip = early ? TakePreZip(text) : null;
                DropEarlyPack();
                string stats;
                byte[] packed = Packed(text, zip, out stats);
                if (packed == null)
                {
                    // Remembering the refused seed makes later requests for it return null at
                    // once.
                    _refusedSeed = seed;
                    RefuseOversize(false);
                    return null;
                }
                _package = packed;
                _packageSeed = seed;
                Plugin.Log.LogInfo(Tag + " Map re-serialized from own scene (" + objects + " objects, " +
                    (_package.Length / 1024) + " KB) - this machine can now deliver itself.");
                if (PhotonNetwork.IsMasterClient && PhotonNetwork.InRoom && RoomPrint(seed) != PrintOfHeld(_package))
                {
                    Plugin.Log.LogWarning(Tag + " The room's manifest describes a package this master does not hold - its own island becomes the room's package.");
                    PublishOwn();
                }
                return _package;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(Tag + " Re-serialization failed: " + ex.Message);
                return null;
            }
        }

        private static byte[] Assembled(int seed)
        {
            // Joins the slices in index order only when the set is for this seed and complete.
            // Listener stores only indices from 0 to total-1, so a count equal to total means
            // every index is present.
            if (_sliceSeed != seed || _sliceTotal < 1 || _slices.Count != _sliceTotal)
            {
                return null;
            }
            using (MemoryStream joined = new MemoryStream())
            {
                foreach (KeyValuePair<int, byte[]> slice in _slices)
                {
                    joined.Write(slice.Value, 0, slice.Value.Length);
                }
                return joined.ToArray();
            }
        }

        internal static void ForgetRoomPackage(int newSeed)
        {
            // Master only: drops all local package state, then removes the manifest and status
            // keys by setting them to null, when a manifest string is present.
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || !PhotonNetwork.IsMasterClient)
            {
                return;
            }
            ForgetLocalPackage();
            ExitGames.Client.Photon.Hashtable props = PhotonNetwork.CurrentRoom.CustomProperties;
            object value;
            if (props == null || !props.TryGetValue(KeyManifest, out value) || !(value is string))
            {
                return;
            }
            ExitGames.Client.Photon.Hashtable clear = new ExitGames.Client.Photon.Hashtable();
            clear.Add(KeyManifest, null);
            clear.Add(KeyStatus, null);
            PhotonNetwork.CurrentRoom.SetCustomProperties(clear);
            Plugin.Log.LogInfo(Tag + " New run (seed " + newSeed + "): the previous run's island package is " +
                "removed from the room. Otherwise it would be passed on as the truth.");
        }

        internal static void ForgetLocalPackage()
        {
            // Clears the held package, refusal, substitute flag, print cache, early pack, received
            // slices and wake sink, for any seed.
            _package = null;
            _packageSeed = int.MinValue;
            _substitute = false;
            _refusedSeed = int.MinValue;
            _printed = null;
            _printedAs = null;
            DropEarlyPack();
            ForgetSlices();
            DropWakeSink();
        }

        internal static void BuildStarts()
        {
            // At build start, forgets the substitute flag, the refusal, the early pack and the
            // wake sink, but keeps a held package and received slices.
            _substitute = false;
            _refusedSeed = int.MinValue;
            DropEarlyPack();
            DropWakeSink();
        }

        internal static void DropEarlyPack()
        {
            // Abandon lets a running background gzip finish and disposes its stream afterwards
            // without blocking.
            _packText = null;
            _packObjects = 0;
            _packTextSeed = int.MinValue;
            _packMillis = 0L;
            if (_preZip != null)
            {
                _preZip.Abandon();
                _preZip = null;
            }
        }

        internal static void DropWakeSink()
        {
            // Stops tower stackers from feeding the wake list and empties it.
            FinalAscentTowerStackerPatch.WakeSink = null;
            _laterWake.Clear();
        }

        internal static void PackEarly()
        {
            // Serializes the scene right after generation and starts gzip in the background, so a
            // later PackAndShip or Package can take the text if the seed still matches. Runs only
            // when FinalAscent.Active; a failure leaves no early text, and the later path
            // serializes on its own.
            DropEarlyPack();
            Listen();
            if (!FinalAscent.Active)
            {
                return;
            }
            try
            {
                Stopwatch clock = Stopwatch.StartNew();
                BuildResolver();
                _packText = Serialize(out _packObjects);
                _packTextSeed = FinalAscent.Seed;
                _packMillis = clock.ElapsedMilliseconds;
            }
            catch (Exception ex)
            {
                _packText = null;
                Plugin.Log.LogError(Tag + " Island package could not be packed early: " + ex);
                return;
            }
            if (!_zipOffMainFailed)
            {
                try
                {
                    _preZip = new FinalAscentDelivery.PreZip(_packText);
                }
                catch (Exception ex)
                {
                    ZipOffMainFailed(ex);
                }
            }
            Plugin.Log.LogInfo(Tag + " Pre-packed " + _packObjects + " objects (" + (_packText.Length / 1024) +
                " K chars) in " + _packMillis + " ms" +
                (_preZip != null ? ", gzip running in the background." : "."));
        }

        private static bool ManifestStands()
        {
            // True when the room manifest exists for the current seed and its choices match this
            // run's chain.
            string choices, summit, print, lava;
            return ReadManifest(FinalAscent.Seed, out choices, out summit, out print, out lava) &&
                   FinalAscentChain.Matches(choices);
        }

        private static string MeasureTail(string text)
        {
            // Text appended to the package at zip time: the lines of the mod biome, summit scree
            // and start camp modules, each on its own line, preceded by a newline when the main
            // text does not end in one. Because it is built in Packed, it reflects those modules
            // at packing time, not at PackEarly.
            StringBuilder tail = new StringBuilder();
            if (text.Length > 0 && text[text.Length - 1] != NewLine)
            {
                tail.Append(NewLine);
            }
            foreach (string line in FinalAscentModBiomes.PackageLines())
            {
                tail.Append(line).Append(NewLine);
            }
            foreach (string line in FinalAscentSummitScree.PackageLines())
            {
                tail.Append(line).Append(NewLine);
            }
            foreach (string line in FinalAscentStartCamp.PackageLines())
            {
                tail.Append(line).Append(NewLine);
            }
            return tail.ToString();
        }

        /// <summary>
        /// At run end: drops the serve queue, the receivers' progress, the holder search and the
        /// slices being received. The built package stays; it is keyed by its seed.
        /// </summary>
        internal static void ForgetRun()
        {
            // _queueSeed goes back to 0 along with the queue.
            _queue.Clear();
            _serving.Clear();
            _acked.Clear();
            _startAt.Clear();
            _queueSeed = 0;
            _holder = 0;
            _askingHolders = false;
            _announced = null;
            _announcedAt = 0f;
            ForgetSlices();
        }

        internal static void ForgetSlices()
        {
            // Empties the received set and resets its seed, total and print to the "nothing held"
            // values.
            _slices.Clear();
            _sliceSeed = int.MinValue;
            _sliceTotal = -1;
            _slicePrint = null;
        }

        internal static void PackAndShip()
        {
            // Master after building. An existing manifest for this run stays unless this machine
            // generated as a substitute; otherwise the island is packed (early text if present),
            // zipped, stored, published and saved as a baked copy. A package over the size cap is
            // refused and, outside offline mode, ends the build.
            Listen();
            if (!FinalAscent.Active || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
            {
                return;
            }
            if (ManifestStands() && !_substitute)
            {
                Plugin.Log.LogInfo(Tag + " The room already holds an island package for seed " + FinalAscent.Seed +
                    " - it stays the truth.");
                return;
            }
            if (_substitute && ManifestStands())
            {
                Plugin.Log.LogWarning(Tag + " The room's island package came from the departed host and nobody holds it - this machine's own island replaces it.");
            }
            string text;
            int objects;
            long serializedMs;
            FinalAscentDelivery.PreZip zip = null;
            Stopwatch clock = Stopwatch.StartNew();
            bool early = _packText != null && _packTextSeed == FinalAscent.Seed;
            if (early)
            {
                text = _packText;
                objects = _packObjects;
                serializedMs = _packMillis;
                zip = TakePreZip(text);
                DropEarlyPack();
            }
            else
            {
                try
                {
                    BuildResolver();
                    text = Serialize(out objects);
                    serializedMs = clock.ElapsedMilliseconds;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError(Tag + " Island package could not be packed: " + ex);
                    return;
                }
            }
            string stats;
            byte[] packed = Packed(text, zip, out stats);
            if (packed == null)
            {
                RefuseOversize(true);
                return;
            }
            _package = packed;
            _packageSeed = FinalAscent.Seed;
            Plugin.Log.LogInfo(Tag + " Island package: " + (_package.Length / 1024) + " KB, " + stats +
                "; serialized in " + serializedMs + " ms" + (early ? " (pre-packed)" : "") + ", " +
                clock.ElapsedMilliseconds + " ms here on the main thread.");
            // Publishing writes the map store entry and the room manifest, after _package and
            // _packageSeed are set.
            PublishOwn();
            Plugin.Log.LogInfo(Tag + " ISLAND PACKAGE READY: " + objects + " objects, " + (_package.Length / 1024) +
                " KB. It is delivered on request, throttled - no longer in a burst.");
            FinalAscentBaked.Save(_package, objects);
        }

        private static void PublishOwn()
        {
            // Saves the package in the map cache tagged "own", with this machine's nickname, then
            // writes the manifest.
            string choices = FinalAscentSetup.SerializeChosen();
            string summit = FinalAscentBuilder.SummitNote();
            FinalAscentMapCache.Save(_package, FinalAscent.Seed, FinalAscentMapCache.RoomVariants(), LavaNote(),
                choices, summit, PhotonNetwork.NickName, "own");
            Announce(choices, summit);
        }

        internal static void ShipCached(FinalAscentMapCache.Map map)
        {
            // Master with a stored map: if the room already has a matching manifest, the stored
            // bytes are adopted only when their print equals it; otherwise the stored bytes are
            // served and their choices and summit announced.
            Listen();
            if (map == null || !FinalAscent.Active || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
            {
                return;
            }
            if (ManifestStands())
            {
                if (map.Packed != null && RoomPrint(FinalAscent.Seed) == PrintOfHeld(map.Packed))
                {
                    _package = map.Packed;
                    _packageSeed = FinalAscent.Seed;
                }
                return;
            }
            _package = map.Packed;
            _packageSeed = FinalAscent.Seed;
            Announce(map.Choices, map.Summit);
            Plugin.Log.LogInfo(Tag + " ISLAND PACKAGE READY from the map store: " + (_package.Length / 1024) + " KB.");
        }

        internal static byte[] CurrentPackage(int seed)
        {
            // Null for an empty or missing package and for any other seed.
            if (_package == null || _package.Length == 0 || _packageSeed != seed)
            {
                return null;
            }
            return _package;
        }

        internal static string RoomPrint(int seed)
        {
            // Sixth manifest field for seed; null when there is no manifest, it is for another
            // seed, or the field is missing or empty.
            string choices, summit, print, lava;
            if (!ReadManifest(seed, out choices, out summit, out print, out lava) || string.IsNullOrEmpty(print))
            {
                return null;
            }
            return print;
        }

        internal static string LavaNote()
        {
            // "lava" or "nolava", stored in the manifest and the map cache.
            if (!FinalAscentDaily.LavaFallsOn())
            {
                return "nolava";
            }
            return "lava";
        }

        private static void Announce(string choices, string summit)
        {
            // Writes the manifest string; e.g. seed 42 with 130000 bytes gives
            // "42;3;130000;<choices>;<summit>;<print>;lava;<exits>". choices and summit must not
            // contain ";", as ReadManifest splits on it.
            FinalAscentItemResync.Listen();
            int total = (_package.Length + Slice - 1) / Slice;
            _announced = PrintOfHeld(_package);
            _announcedAt = Time.realtimeSinceStartup;
            ExitGames.Client.Photon.Hashtable props = new ExitGames.Client.Photon.Hashtable();
            props.Add(KeyManifest, FinalAscent.Seed.ToString(CultureInfo.InvariantCulture) + ";" + total + ";" +
                _package.Length + ";" + choices + ";" + summit + ";" + _announced + ";" + LavaNote() + ";" +
                FinalAscentChain.ExitsNote());
            // The status key is cleared with each new manifest.
            props.Add(KeyStatus, null);
            PhotonNetwork.CurrentRoom.SetCustomProperties(props);
        }

        private static bool ReadManifest(int seed, out string choices, out string summit, out string print, out string lava)
        {
            // False when not in a room, with no manifest, a non-string value, fewer than four
            // fields, or another seed. Later fields are optional, so a shorter manifest leaves
            // summit, print or lava null.
            choices = null;
            summit = null;
            print = null;
            lava = null;
            object value;
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null ||
                PhotonNetwork.CurrentRoom.CustomProperties == null ||
                !PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(KeyManifest, out value))
            {
                return false;
            }
            string manifest = value as string;
            if (manifest == null)
            {
                return false;
            }
            string[] parts = manifest.Split(';');
            if (parts.Length < 4 || parts[0] != seed.ToString(CultureInfo.InvariantCulture))
            {
                return false;
            }
            choices = parts[3];
            summit = parts.Length >= 5 ? parts[4] : null;
            print = parts.Length >= 6 ? parts[5] : null;
            lava = parts.Length >= 7 ? parts[6] : null;
            return true;
        }

        internal static string RoomExits(int seed)
        {
            // Eighth manifest field, returned only when the manifest's chain token equals this
            // run's and the field is not empty.
            string choices, summit, print, lava;
            if (!ReadManifest(seed, out choices, out summit, out print, out lava) ||
                FinalAscentChain.TokenOf(choices) != FinalAscentChain.RunToken)
            {
                return null;
            }
            string[] parts = ((string)PhotonNetwork.CurrentRoom.CustomProperties[KeyManifest]).Split(';');
            if (parts.Length < 8 || parts[7].Length <= 0)
            {
                return null;
            }
            return parts[7];
        }

        // ------------------------- receiving -------------------------------

        internal static IEnumerator WaitAndApply(Func<IEnumerator> fallback, LevelGeneration levelGen)
        {
            // Guest coroutine: waits until the slices are complete and match the manifest print,
            // or a stored map matches it, then unzips and applies. It falls back to the given
            // generation on timeout, unzip failure, or when this machine became master and nobody
            // holds the package.
            Listen();
            int seed = FinalAscent.Seed;
            string roomPrint = RoomPrint(seed);
            // Slices kept from earlier are dropped unless they already form a package matching the
            // room print.
            byte[] assembled = Assembled(seed);
            if (assembled == null || roomPrint == null || FinalAscentMapCache.PrintOf(assembled) != roomPrint)
            {
                ForgetSlices();
            }
            byte[] current = CurrentPackage(seed);
            // A held package that does not match the room print is dropped, so it is neither
            // served nor applied.
            if (current != null && (roomPrint == null || FinalAscentMapCache.PrintOf(current) != roomPrint))
            {
                _package = null;
                _packageSeed = int.MinValue;
            }
            float waited = 0f;
            byte[] packed = null;
            Plugin.Log.LogInfo(Tag + " This machine does not generate - it waits for the island package " +
                "from the host (seed " + seed + ").");
            // 99 exceeds the 12 s request interval, so the first pass with a source sends a
            // request at once.
            float sinceAsk = 99f;
            int lastSeen = 0;
            float cutOff = 0f;
            string lookedFor = null;
            bool fromStore = false;
            float askedAt = -1f;
            int rounds = 0;
            int requestedFrom = 0;
            float sliceAt = 0f;
            int clocked = 0;
            float holderAt = 0f;
            bool substitute = false;
            try
            {
                bool chain = FinalAscentChain.Active;
                float counted = 0f;
                float limit = GiveUpAfter;
                // Two clocks: counted runs only while the host is not still building (a guest on a
                // chain whose active master has posted no manifest yet), waited always. The loop
                // ends after limit counted seconds or three times limit in total.
                while (counted < limit && waited < 3f * limit)
                {
                    packed = Assembled(seed);
                    string choices, summit, print, lava;
                    bool manifest = ReadManifest(seed, out choices, out summit, out print, out lava);
                    // Without a manifest there is nothing to compare, so any chain fits.
                    bool chainFits = !manifest || FinalAscentChain.Matches(choices);
                    if (packed != null && !chainFits)
                    {
                        Plugin.Log.LogWarning(Tag + " The room's package belongs to chain '" +
                            FinalAscentChain.TokenOf(choices) + "', this run builds '" + FinalAscentChain.RunToken +
                            "' - discarding it.");
                        ForgetSlices();
                        packed = null;
                    }
                    if (packed != null)
                    {
                        string expected = RoomPrint(seed);
                        // On a print mismatch, slices that arrived with a print are discarded and
                        // asked for again; slices sent without a print are applied as they are.
                        if (expected != null && FinalAscentMapCache.PrintOf(packed) != expected)
                        {
                            if (_slicePrint != null)
                            {
                                Plugin.Log.LogWarning(Tag + " The received package does not match the room's manifest - discarded, asking again.");
                                ForgetSlices();
                                packed = null;
                                lastSeen = 0;
                                sinceAsk = 99f;
                            }
                            else
                            {
                                Plugin.Log.LogWarning(Tag + " The package of an older master does not match the room's manifest - applied anyway, it is what the master serves.");
                            }
                        }
                    }
                    if (packed != null)
                    {
                        break;
                    }
                    // Each new print in the manifest is looked up in the map store once; a hit
                    // skips the download.
                    if (chainFits && ReadManifest(seed, out choices, out summit, out print, out lava) &&
                        !string.IsNullOrEmpty(print) && print != lookedFor)
                    {
                        lookedFor = print;
                        FinalAscentMapCache.Map stored = FinalAscentMapCache.ForPrint(print);
                        if (stored != null)
                        {
                            packed = stored.Packed;
                            fromStore = true;
                            Plugin.Log.LogInfo(Tag + " The host's map is already in the map store - no download.");
                            break;
                        }
                    }
                    // levelGen compares equal to null once Unity has destroyed it.
                    if (levelGen == null)
                    {
                        FinalAscentBuilder.Abort("the scene is gone");
                        yield break;
                    }
                    // cutOff counts consecutive unscaled seconds outside the room; being in the
                    // room resets it.
                    cutOff = PhotonNetwork.InRoom ? 0f : cutOff + Time.unscaledDeltaTime;
                    if (cutOff >= LostAfter)
                    {
                        FinalAscentBuilder.Abort("not in the room for " + LostAfter.ToString("F0") + "s (" +
                            PhotonNetwork.NetworkClientState + ")");
                        yield break;
                    }
                    // A new slice resets the request timer and marks progress for the holder stall
                    // check.
                    if (_slices.Count != lastSeen)
                    {
                        lastSeen = _slices.Count;
                        sinceAsk = 0f;
                        sliceAt = waited;
                    }
                    // Runs when this machine is master without its own package. A holder is
                    // dropped when it left or delivered nothing for HolderStall seconds since the
                    // later of its last slice and its acceptance; then the others are asked again
                    // every HolderPatience seconds.
                    if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode && PhotonNetwork.IsMasterClient &&
                        Package(seed) == null)
                    {
                        string wanted = RoomPrint(seed);
                        if (_holder != clocked)
                        {
                            clocked = _holder;
                            holderAt = waited;
                        }
                        if (_holder != 0 &&
                            (Gone(_holder) || waited - Math.Max(sliceAt, holderAt) >= HolderStall))
                        {
                            Plugin.Log.LogWarning(Tag + " Actor " + _holder + " stopped delivering the island package.");
                            _holder = 0;
                            clocked = 0;
                            requestedFrom = 0;
                            askedAt = -1f;
                        }
                        if (_holder == 0)
                        {
                            // With three rounds 10 s apart, the fourth due moment, about 30 s
                            // after the first ask, ends the search; no print or no capable peer
                            // ends it at once.
                            bool due = askedAt < 0f || waited - askedAt >= HolderPatience;
                            if (wanted == null || !AnyHolderCandidate() || due && rounds >= HolderRounds)
                            {
                                Plugin.Log.LogWarning(Tag + " This machine became master itself, without a map, and nobody holds the room's package - it generates after all.");
                                substitute = true;
                                break;
                            }
                            if (due)
                            {
                                AskHolders(seed, wanted);
                                askedAt = waited;
                                rounds++;
                            }
                        }
                    }
                    // The master for a guest, the accepted holder for a master; 0 means nobody to
                    // ask yet.
                    int source = PhotonNetwork.IsMasterClient
                        ? _holder
                        : PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : 0;
                    sinceAsk += Time.deltaTime;
                    // A request goes out every 12 seconds, or at once when the source changes; it
                    // carries the resume prefix and the print of the set held.
                    if (PhotonNetwork.InRoom && source != 0 && (sinceAsk >= 12f || source != requestedFrom))
                    {
                        sinceAsk = 0f;
                        requestedFrom = source;
                        RaiseEventOptions options;
                        if (!PhotonNetwork.IsMasterClient)
                        {
                            options = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };
                        }
                        else
                        {
                            options = new RaiseEventOptions { TargetActors = new int[] { source } };
                        }
                        PhotonNetwork.RaiseEvent(EventRequest, new object[] { seed, HeldPrefix(seed), _slicePrint },
                            options, SendOptions.SendReliable);
                        Plugin.Detail(Tag + " Map requested from actor " + source + " (seed " + seed + ").");
                    }
                    // The HUD estimate counts every held slice as full-size.
                    if (_sliceTotal > 0 && _sliceSeed == seed && _slices.Count > 0)
                    {
                        FinalAscentLoadHud.Phase("load.download", "Downloading the island", true);
                        int kb = _slices.Count * Slice / 1024;
                        FinalAscentLoadHud.Detail("slice " + _slices.Count + " of " + _sliceTotal + " (" + kb + " KB)");
                    }
                    else
                    {
                        FinalAscentLoadHud.Phase("load.wait", "Waiting for the island", true);
                        FinalAscentLoadHud.Detail(string.Empty);
                    }
                    waited += Time.deltaTime;
                    bool hostStillBuilding = chain && PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient &&
                        !manifest && PhotonNetwork.MasterClient != null && !PhotonNetwork.MasterClient.IsInactive;
                    if (!hostStillBuilding)
                    {
                        counted += Time.deltaTime;
                    }
                    FinalAscentKeepAlive.Tick();
                    yield return null;
                }
            }
            finally
            {
                // However the wait ends, the holder search is closed, so later offers are ignored.
                _askingHolders = false;
                _holder = 0;
            }

            string text = null;
            if (packed != null)
            {
                string why;
                text = TryUnzip(packed, out why);
                if (text == null)
                {
                    Plugin.Log.LogError(Tag + " The host's " + why + " (" + (packed.Length / 1024) +
                        " KB packed) - it is dropped and this machine builds the island itself. The mountain may differ.");
                    FinalAscentRunToast.Warn("delivery.toast.unpack", Array.Empty<object>());
                    ForgetSlices();
                    packed = null;
                    substitute = true;
                }
            }
            // With no package outside a room or in offline mode the build is aborted rather than
            // generated locally.
            if (packed == null && (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode))
            {
                FinalAscentBuilder.Abort("no package and no room");
                yield break;
            }
            if (packed == null)
            {
                if (!substitute)
                {
                    Plugin.Log.LogError(Tag + " NO island package after " + waited.ToString("F0") +
                        "s - falling back to own generation (host on an old version?). The mountain may differ.");
                }
                if (fallback != null)
                {
                    // Falling back marks this machine as a substitute, so its later PackAndShip
                    // replaces the room's package with its own island.
                    ClientMode = false;
                    _substitute = true;
                    foreach (object frame in FinalAscentFrames.Through(fallback()))
                    {
                        yield return frame;
                    }
                }
            }
            else
            {
                // A received package becomes this machine's own, so it can serve later requesters.
                _package = packed;
                _packageSeed = seed;
                if (waited > 5f)
                {
                    Plugin.Log.LogInfo(Tag + " Island package complete after waiting " + waited.ToString("F0") + "s (" +
                        (packed.Length / 1024) + " KB) - this machine can now pass it on itself.");
                }
                string choices, summit, print, lava;
                ReadManifest(seed, out choices, out summit, out print, out lava);
                FinalAscentChain.CheckHostExits(RoomExits(seed));
                // A package taken from the map store is not saved a second time.
                if (!fromStore)
                {
                    FinalAscentMapCache.Save(packed, seed, FinalAscentMapCache.RoomVariants(), lava, choices, summit,
                        PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.NickName : "", "guest");
                }
                foreach (object frame in FinalAscentFrames.Through(ApplyText(text, choices, summit, levelGen)))
                {
                    yield return frame;
                }
            }
        }

        internal static string UnzipCapped(byte[] packed, int limit)
        {
            // Inflates in 81920-byte chunks and returns null as soon as the output would pass
            // limit, so an oversized stream is not inflated in full.
            using (MemoryStream source = new MemoryStream(packed))
            using (GZipStream gz = new GZipStream(source, System.IO.Compression.CompressionMode.Decompress))
            using (MemoryStream target = new MemoryStream())
            {
                byte[] buffer = new byte[81920];
                int read;
                while ((read = gz.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (target.Length + read > limit)
                    {
                        return null;
                    }
                    target.Write(buffer, 0, read);
                }
                return Encoding.UTF8.GetString(target.ToArray());
            }
        }

        private static void ZipOffMainFailed(Exception ex)
        {
            // Logs once and sets the flag for good; later calls do nothing.
            if (_zipOffMainFailed)
            {
                return;
            }
            _zipOffMainFailed = true;
            Plugin.Log.LogWarning(Tag + " Packing off the main thread failed (" + ex.GetBaseException().Message +
                ") - packing on the main thread from now on.");
        }

        private static FinalAscentDelivery.PreZip TakePreZip(string text)
        {
            // Hands over the background zip only if it was started on this exact string instance;
            // the caller then owns it and must finish or abandon it.
            FinalAscentDelivery.PreZip zip =
                _preZip != null && object.ReferenceEquals(_preZip.Text, text) ? _preZip : null;
            if (zip != null)
            {
                _preZip = null;
            }
            return zip;
        }

        private static byte[] Packed(string text, FinalAscentDelivery.PreZip zip, out string stats)
        {
            // Gzips text plus the freshly measured tail. Normally it finishes a background zip
            // (starting one if none was passed) and merges row counts; any error switches to
            // main-thread zipping for good. Null, with NoteOversize logged, when the raw size
            // exceeds MaxUnpacked.
            string tail = MeasureTail(text);
            if (!_zipOffMainFailed)
            {
                try
                {
                    if (zip == null)
                    {
                        zip = new FinalAscentDelivery.PreZip(text);
                    }
                    long waited;
                    byte[] packed = zip.Finish(tail, out waited);
                    Dictionary<char, int> rows = zip.Rows;
                    foreach (KeyValuePair<char, int> row in RowCounts(tail))
                    {
                        int had;
                        rows.TryGetValue(row.Key, out had);
                        rows[row.Key] = had + row.Value;
                    }
                    // Raw includes the tail bytes and is checked after compressing; on the
                    // main-thread path Zip checks before compressing.
                    if (zip.Raw > MaxUnpacked)
                    {
                        NoteOversize(zip.Raw);
                        stats = null;
                        return null;
                    }
                    stats = string.Format(CultureInfo.InvariantCulture,
                        "{0:0.0} MB unpacked, gzip {1} ms off the main thread (waited {2} ms), rows {3}",
                        zip.Raw / 1048576.0, zip.Millis, waited, DescribeRows(rows));
                    return packed;
                }
                catch (Exception ex)
                {
                    ZipOffMainFailed(ex);
                    stats = "gzip on the main thread";
                    return Zip(text + tail);
                }
            }
            if (zip != null)
            {
                zip.Abandon();
            }
            stats = "gzip on the main thread";
            return Zip(text + tail);
        }

        private static void NoteOversize(long raw)
        {
            // Records the refused size for RefuseOversize and logs it in whole megabytes.
            _oversize = raw;
            Plugin.Log.LogError(Tag + " Island package unpacks to " + (raw / 1048576L) + " MB - above the " +
                (MaxUnpacked / 1048576) + " MB receivers accept: guests cannot rebuild it, so it is not shared.");
        }

        private static void RefuseOversize(bool stopBuild)
        {
            // Drops any held package; only PackAndShip passes true, which aborts the build when
            // online.
            _package = null;
            _packageSeed = int.MinValue;
            FinalAscentRunToast.Warn("delivery.toast.toobig", new object[]
            {
                (_oversize / 1048576L).ToString(CultureInfo.InvariantCulture),
                (MaxUnpacked / 1048576).ToString(CultureInfo.InvariantCulture)
            });
            if (stopBuild && !PhotonNetwork.OfflineMode)
            {
                FinalAscentBuilder.Abort("island package of " + (_oversize / 1048576L) + " MB is too big to share");
            }
        }

        private static Dictionary<char, int> RowCounts(string text)
        {
            // Counts lines by first character for the statistics: lines starting "%#" count as
            // "#", ">" and the listed prefixes count under themselves, anything else counts under
            // '\0', which DescribeRows prints as props. Empty lines are skipped.
            Dictionary<char, int> counts = new Dictionary<char, int>();
            int at = 0;
            while (at < text.Length)
            {
                int end = text.IndexOf(NewLine, at);
                if (end < 0)
                {
                    end = text.Length;
                }
                if (end > at)
                {
                    char first = text[at];
                    char kind = first == '%' && end - at > 1 && text[at + 1] == '#'
                        ? '#'
                        : first == '>' || "^~$!=&*%@+<}".IndexOf(first) >= 0 ? first : '\0';
                    int had;
                    counts.TryGetValue(kind, out had);
                    counts[kind] = had + 1;
                }
                at = end + 1;
            }
            return counts;
        }

        private static string DescribeRows(Dictionary<char, int> rows)
        {
            // Labels are sorted as text, e.g. "> 40, @ 9, props 120".
            List<string> parts = new List<string>();
            foreach (KeyValuePair<char, int> row in rows)
            {
                string label = row.Key == '\0' ? "props" : row.Key == '#' ? "%#" : row.Key.ToString();
                parts.Add(label + " " + row.Value.ToString());
            }
            parts.Sort(StringComparer.Ordinal);
            return string.Join(", ", parts.ToArray());
        }

        private static byte[] Zip(string text)
        {
            // Main-thread path: the size cap is checked on the raw bytes before compressing.
            byte[] raw = Encoding.UTF8.GetBytes(text);
            if (raw.Length > MaxUnpacked)
            {
                NoteOversize(raw.Length);
                return null;
            }
            using (MemoryStream target = new MemoryStream())
            {
                using (GZipStream gz = new GZipStream(target, System.IO.Compression.CompressionLevel.Optimal))
                {
                    gz.Write(raw, 0, raw.Length);
                }
                return target.ToArray();
            }
        }

        internal static int TrimLookups()
        {
            // Returns how many entries the three per-transform caches held; the list of globally
            // resolved names is cleared but not counted.
            int dropped = _stepMats.Count + _biomeMats.Count + _biomePrefabs.Count;
            _stepMats.Clear();
            _biomeMats.Clear();
            _biomePrefabs.Clear();
            _afarNames.Clear();
            return dropped;
        }

        internal static int TrimForHolder()
        {
            // -1 when this machine holds no package of the current seed; otherwise drops the early
            // pack and the delivered section set and returns that set's size.
            if (!Holding)
            {
                return -1;
            }
            DropEarlyPack();
            int dropped = _deliveredSections.Count;
            _deliveredSections.Clear();
            _deliveredSections.TrimExcess();
            return dropped;
        }

        internal static string TryUnzip(byte[] packed, out string why)
        {
            // On null, why names the cause: an output larger than MaxUnpacked, or a gzip exception
            // reported as corrupt.
            why = null;
            FinalAscentLoadHud.Phase("load.unpack", "Unpacking the map", true);
            try
            {
                string text = UnzipCapped(packed, MaxUnpacked);
                if (text == null)
                {
                    why = "island package unpacks to more than " + (MaxUnpacked / 1048576) + " MB";
                }
                return text;
            }
            catch (Exception ex)
            {
                why = "island package is corrupt: " + ex.Message;
                return null;
            }
        }

        internal static IEnumerator ApplyPackage(byte[] packed, string choices, string summit, LevelGeneration levelGen)
        {
            string why;
            // Being an iterator, the InvalidDataException surfaces on the first MoveNext, not when
            // ApplyPackage is called.
            string text = TryUnzip(packed, out why);
            if (text == null)
            {
                throw new InvalidDataException(why);
            }
            foreach (object frame in FinalAscentFrames.Through(ApplyText(text, choices, summit, levelGen)))
            {
                yield return frame;
            }
        }

        internal static IEnumerator ApplyText(string text, string choices, string summit, LevelGeneration levelGen)
        {
            // Order matters: host versions first so the branches match, then generated content is
            // cleared, rows are applied with the nadir gate on, the scene is finished and the
            // summit adopted, and only then are clones woken and ground, vines, rivers and
            // waterfalls built at their final places.
            if (!string.IsNullOrEmpty(choices))
            {
                Plugin.Log.LogInfo(Tag + " Setting the host's versions: " + choices);
                try
                {
                    FinalAscentSetup.ApplyDelivered(choices, levelGen);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError(Tag + " Could not set versions: " + ex);
                }
            }
            else
            {
                Plugin.Log.LogWarning(Tag + " No version choice in the manifest - the branches stay as the scene baked them. The picture MAY differ from the host.");
            }
            PropGrouper grouper = levelGen != null ? levelGen.GetComponent<PropGrouper>() : null;
            if (grouper != null)
            {
                FinalAscentGeneration.ClearEverything(grouper);
            }
            FinalAscentLoadHud.Phase("load.unpack", "Unpacking the map", true);
            IEnumerator apply = Apply(text);
            FinalAscentNadir.Receiving();
            FinalAscentNadir.Gate(true);
            try
            {
                while (apply.MoveNext())
                {
                    yield return apply.Current;
                }
            }
            finally
            {
                // The gate and the wake sink are reset even when applying throws or the coroutine
                // is stopped early.
                FinalAscentNadir.Gate(false);
                (apply as IDisposable)?.Dispose();
                FinalAscentTowerStackerPatch.WakeSink = null;
            }
            // Two empty frames before finishing the scene.
            yield return null;
            yield return null;
            FinalAscentBuilder.FinishScene();
            FinalAscentBuilder.AdoptSummit(summit);
            FinalAscentTowerStackerPatch.WakeSink = null;
            int woken = 0;
            foreach (KeyValuePair<GameObject, bool> wake in _laterWake)
            {
                if (wake.Key == null || !wake.Value)
                {
                    continue;
                }
                wake.Key.SetActive(true);
                woken++;
                // Yields a frame after every 512 activations, since (woken & 511) is 0 at 512,
                // 1024 and so on.
                if ((woken & 511) == 0)
                {
                    yield return null;
                }
            }
            Plugin.Log.LogInfo(Tag + " " + woken + " package clones woken (of " + _laterWake.Count + " " +
                "spawned) - after the summit correction, at their final places.");
            _laterWake.Clear();
            LayGround();
            SpanVines();
            BuildWorldPieces();
            FinalAscentGeneration.PostUnpackCleanup();
        }

        private static IEnumerator Apply(string text)
        {
            // Replays the package rows into the scene, yielding a frame every 1000 spawned
            // objects. Rows naming deferred work go to lists, "@" rows switch the current section,
            // and all other rows are props or decor spawned under the current section.
            BuildResolver();
            string[] lines = text.Split(NewLine);
            Transform step = null;
            Transform lastProp = null;
            Dictionary<string, GameObject> local = null;
            Dictionary<string, GameObject> propLocal = null;
            int props = 0;
            int decor = 0;
            int painted = 0;
            FinalAscentPaint.BeginApply();
            int dropped = 0;
            int materials = 0;
            int campfires = 0;
            int toggles = 0;
            int sinceYield = 0;
            int noStep = 0;
            int noParent = 0;
            int cleared = 0;
            int bakedChildren = 0;
            int matching = 0;
            int stackers = 0;
            int absurd = 0;
            Dictionary<string, int> missing = new Dictionary<string, int>();
            HashSet<Transform> clearedSteps = new HashSet<Transform>();
            Dictionary<string, Transform> sections = new Dictionary<string, Transform>();
            List<string> differing = new List<string>();
            _deliveredSections.Clear();
            _biomeMats.Clear();
            _matHome = 0;
            _matAfar = 0;
            _biomePrefabs.Clear();
            _afarNames.Clear();
            _prefLocal = 0;
            _prefHome = 0;
            _prefAfar = 0;
            _stepMats.Clear();
            _matStep = 0;
            _laterVines.Clear();
            _laterWorld.Clear();
            _laterWake.Clear();
            _laterGround.Clear();
            FinalAscentTowerStackerPatch.WakeSink = _laterWake;

            foreach (string line in lines)
            {
                if (line.Length == 0)
                {
                    continue;
                }
                if (line[0] == '^')
                {
                    _laterGround.Add(line);
                    continue;
                }
                if (line[0] == '~')
                {
                    _laterVines.Add(line);
                    continue;
                }
                if (line[0] == '+')
                {
                    FinalAscentModBiomes.ReadPackageLine(line.Substring(1));
                    continue;
                }
                if (line[0] == '<')
                {
                    FinalAscentSummitScree.ReadPackageLine(line.Substring(1));
                    continue;
                }
                if (line[0] == '}')
                {
                    FinalAscentStartCamp.ReadPackageLine(line.Substring(1));
                    continue;
                }
                if (line[0] == '$')
                {
                    FinalAscentNadir.ApplyLine(line.Substring(1));
                    continue;
                }
                if (line[0] == '!')
                {
                    // Path and dice are split at the last "|".
                    int bar = line.LastIndexOf('|');
                    if (bar <= 1)
                    {
                        continue;
                    }
                    string path = line.Substring(1, bar - 1);
                    Transform at = FindByPath(path);
                    Peak.TowerStacker stacker = at != null ? at.GetComponent<Peak.TowerStacker>() : null;
                    if (stacker != null)
                    {
                        try
                        {
                            stackers += FinalAscentTowerStackerPatch.StackWith(stacker, line.Substring(bar + 1)) > 0 ? 1 : 0;
                        }
                        catch (Exception ex)
                        {
                            Plugin.Log.LogWarning(Tag + " Stacker '" + path + "' fails to build: " + ex.Message);
                        }
                        continue;
                    }
                    Plugin.Log.LogWarning(Tag + " Stacker '" + path + "' missing in this scene - " + Whereabouts(path));
                    continue;
                }
                if (line[0] == '=')
                {
                    // Only sections that appeared in an earlier "@" row and were found here are
                    // compared.
                    int cut = line.LastIndexOf('|');
                    if (cut <= 1)
                    {
                        continue;
                    }
                    string where = line.Substring(1, cut - 1);
                    string hostPrint = line.Substring(cut + 1);
                    Transform section;
                    if (!sections.TryGetValue(where, out section) || section == null)
                    {
                        continue;
                    }
                    string herePrint = PrintOf(section);
                    if (herePrint == hostPrint)
                    {
                        matching++;
                        continue;
                    }
                    differing.Add(where + ": host " + hostPrint + ", here " + herePrint);
                    continue;
                }
                if (line[0] == '&')
                {
                    int offset;
                    if (!int.TryParse(line.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out offset))
                    {
                        continue;
                    }
                    int was = Peak.StatueSpawnRandomizationStep.statueSpawnOffset;
                    Peak.StatueSpawnRandomizationStep.statueSpawnOffset = offset;
                    Plugin.Log.LogInfo(Tag + " Statue offset from the image: " + offset + " (was " + was +
                        "). Without it the same statue gives a different amulet than on the host.");
                    continue;
                }
                if (line[0] == '*')
                {
                    AdoptShrooms(line.Substring(1));
                    continue;
                }
                if (line[0] == '%')
                {
                    painted += FinalAscentPaint.ApplyLine(line.Substring(1));
                    continue;
                }
                // "@" switches the current section: the path is recorded as delivered, the
                // section's generation steps other than tower stackers are cleared once, and its
                // local prefabs become the lookup for the following rows. A missing section makes
                // every following row drop until the next "@".
                if (line[0] == '@')
                {
                    string sectionPath = line.Substring(1);
                    step = FindByPath(sectionPath);
                    _deliveredSections.Add(sectionPath);
                    if (step == null)
                    {
                        Plugin.Log.LogWarning(Tag + " Step '" + sectionPath + "' missing in this scene - " +
                            Whereabouts(sectionPath));
                    }
                    else
                    {
                        sections[sectionPath] = step;
                        if (clearedSteps.Add(step))
                        {
                            bakedChildren += step.childCount;
                            foreach (LevelGenStep genStep in step.GetComponents<LevelGenStep>())
                            {
                                if (genStep is Peak.TowerStacker)
                                {
                                    continue;
                                }
                                try
                                {
                                    genStep.Clear();
                                }
                                catch (Exception ex)
                                {
                                    Plugin.Detail(Tag + "   '" + genStep.name + "' could not be cleared: " + ex.Message);
                                }
                            }
                            cleared++;
                        }
                    }
                    local = step != null ? LocalPrefabs(step) : null;
                    propLocal = local;
                    continue;
                }

                // Prop rows attach to the section; ">" decor rows attach to the path in their
                // first field beneath the last spawned prop.
                bool isDecor = line[0] == '>';
                string[] fields = (isDecor ? line.Substring(1) : line).Split('|');
                if (step == null)
                {
                    dropped++;
                    noStep++;
                    continue;
                }
                Transform parent;
                int first;
                if (isDecor)
                {
                    parent = lastProp != null ? FindRelative(lastProp, fields[0]) : null;
                    first = 1;
                }
                else
                {
                    parent = step;
                    first = 0;
                }
                // At least eleven fields from first: the name plus ten pose numbers.
                if (parent == null || fields.Length < first + 11)
                {
                    dropped++;
                    noParent++;
                    continue;
                }
                string name = fields[first];
                string spawnAs = null;
                string container = null;
                // Only the first "p=" and the first "c=" are used.
                for (int k = first + 11; k < fields.Length; k++)
                {
                    if (spawnAs == null && fields[k].StartsWith("p="))
                    {
                        spawnAs = fields[k].Substring(2);
                    }
                    else if (container == null && fields[k].StartsWith("c="))
                    {
                        container = fields[k].Substring(2);
                    }
                }
                // The container path is walked by first-child name match under the section; decor
                // rows ignore it.
                if (container != null && !isDecor)
                {
                    Transform holder = step;
                    foreach (string part in container.Split('/'))
                    {
                        holder = holder != null ? ChildNamed(holder, part) : null;
                    }
                    if (holder == null)
                    {
                        dropped++;
                        noParent++;
                        continue;
                    }
                    parent = holder;
                }
                Vector3 pos;
                Quaternion rot;
                Vector3 size;
                if (!Pose(fields, first, out pos, out rot, out size))
                {
                    dropped++;
                    absurd++;
                    continue;
                }
                // A "p=" value replaces the name for the lookup; the clone still gets the written
                // name.
                GameObject prefab = ResolveNear(isDecor ? propLocal : local, spawnAs ?? name, step);
                if (prefab == null)
                {
                    dropped++;
                    int seen;
                    missing.TryGetValue(name, out seen);
                    missing[name] = seen + 1;
                    continue;
                }
                // Instantiating from an inactive prefab keeps the clone inactive until ApplyText
                // wakes it; the prefab's own flag is restored in finally even if instantiation
                // throws.
                bool wasActive = prefab.activeSelf;
                GameObject born;
                try
                {
                    prefab.SetActive(false);
                    born = UnityEngine.Object.Instantiate(prefab, parent);
                }
                finally
                {
                    prefab.SetActive(wasActive);
                }
                _laterWake.Add(new KeyValuePair<GameObject, bool>(born, wasActive));
                Transform bornAt = born.transform;
                born.name = name;
                bornAt.localPosition = pos;
                bornAt.localRotation = rot;
                bornAt.localScale = size;
                for (int k = first + 11; k < fields.Length; k++)
                {
                    string extra = fields[k];
                    int segment;
                    // "m=" uses only the global material table and the first renderer
                    // ApplyMaterial finds.
                    if (extra.StartsWith("m=") && ApplyMaterial(born, extra.Substring(2)))
                    {
                        materials++;
                    }
                    else if (extra.StartsWith("f=") && int.TryParse(extra.Substring(2), out segment))
                    {
                        Campfire campfire = born.GetComponentInChildren<Campfire>(true);
                        if (campfire != null)
                        {
                            campfire.advanceToSegment = (Segment)segment;
                            campfires++;
                        }
                    }
                    else if (extra.StartsWith("i="))
                    {
                        string[] coords = extra.Substring(2).Split(':');
                        Transform room = step != null ? step.Find("Inside") : null;
                        if (coords.Length == 3 && room != null)
                        {
                            room.localPosition = new Vector3(P(coords[0]), P(coords[1]), P(coords[2]));
                        }
                    }
                    else if (extra.StartsWith("r=") || extra.StartsWith("w="))
                    {
                        // River and waterfall data wait for BuildWorldPieces, after the summit
                        // adoption.
                        _laterWorld.Add(new KeyValuePair<GameObject, string>(born, extra));
                    }
                    else if (extra.Length > 1 && extra[0] == 'M')
                    {
                        // Split into at most three parts, so a material name containing ":" stays
                        // whole.
                        string[] slot = extra.Substring(1).Split(new char[] { ':' }, 3);
                        int index;
                        if (slot.Length == 3 && int.TryParse(slot[1], out index))
                        {
                            Transform target = NavigateIdx(bornAt, slot[0]);
                            Renderer renderer = target != null ? target.GetComponent<Renderer>() : null;
                            Material mat = renderer != null
                                ? MaterialNear(step, isDecor ? propLocal : local, slot[2])
                                : null;
                            if (mat != null)
                            {
                                Material[] mats = renderer.sharedMaterials;
                                if (index >= 0 && index < mats.Length)
                                {
                                    mats[index] = mat;
                                    renderer.sharedMaterials = mats;
                                    materials++;
                                }
                            }
                        }
                    }
                    else if (extra.Length > 1 && extra[0] == 'A')
                    {
                        string[] toggle = extra.Substring(1).Split(':');
                        if (toggle.Length == 2)
                        {
                            Transform node = NavigateIdx(bornAt, toggle[0]);
                            if (node != null)
                            {
                                node.gameObject.SetActive(toggle[1] == "1");
                                toggles++;
                            }
                        }
                    }
                }
                // For a " (spawner)" prop, every PSM_SingleItemSpawner modifier of the section's
                // PropSpawners is run on the clone; each error is logged as detail and the rest
                // continue.
                if (!isDecor)
                {
                    if (name.EndsWith(" (spawner)", StringComparison.Ordinal) && step != null)
                    {
                        foreach (PropSpawner spawner in step.GetComponents<PropSpawner>())
                        {
                            if (spawner.modifiers == null)
                            {
                                continue;
                            }
                            foreach (PropSpawnerMod mod in spawner.modifiers)
                            {
                                PSM_SingleItemSpawner single = mod as PSM_SingleItemSpawner;
                                if (single == null)
                                {
                                    continue;
                                }
                                try
                                {
                                    single.ModifyObject(born, null);
                                }
                                catch (Exception ex)
                                {
                                    Plugin.Detail(Tag + "   Item-Spawner '" + name + "': " + ex.Message);
                                }
                            }
                        }
                    }
                    // lastProp and propLocal move to this prop, so following ">" rows resolve
                    // beneath it and against its decor lists.
                    lastProp = bornAt;
                    props++;
                    propLocal = WithDecorLists(local ?? new Dictionary<string, GameObject>(), bornAt);
                    HarvestDecorSpawners(born);
                }
                else
                {
                    decor++;
                }
                sinceYield++;
                if (sinceYield < 1000)
                {
                    continue;
                }
                sinceYield = 0;
                FinalAscentLoadHud.Detail("Unpacking map: " + (props + decor) + " objects");
                yield return null;
            }

            // Pushes all new transforms to the physics scene at once.
            Physics.SyncTransforms();
            if (absurd > 0)
            {
                Plugin.Log.LogWarning(Tag + " " + absurd + " package lines with absurd position/size skipped.");
            }
            Plugin.Log.LogInfo(Tag + " " + cleared + " section steps cleared per the host's clear list (" +
                bakedChildren + " baked children), " + stackers + " stackers built. Materials: " + _matStep +
                " section-local, " + _matHome + " biome-local, " + _matAfar + " global. Templates: " + _prefLocal +
                " section-local, " + _prefHome + " biome-local, " + _prefAfar + " global.");
            if (_afarNames.Count > 0)
            {
                List<KeyValuePair<string, int>> afar = new List<KeyValuePair<string, int>>(_afarNames);
                afar.Sort((x, y) => y.Value.CompareTo(x.Value));
                Plugin.Log.LogWarning(Tag + " GLOBALLY resolved templates (identity unverified - candidates for wrong rocks):");
                for (int k = 0; k < afar.Count && k < 8; k++)
                {
                    Plugin.Log.LogWarning(string.Format("{0}     {1,5}x '{2}'", Tag, afar[k].Value, afar[k].Key));
                }
            }
            if (differing.Count > 0)
            {
                Plugin.Log.LogWarning(Tag + " STEP COMPARISON: " + differing.Count + " of " +
                    (matching + differing.Count) + " sections differ from the host:");
                for (int k = 0; k < differing.Count && k < 12; k++)
                {
                    Plugin.Log.LogWarning(Tag + "   " + differing[k]);
                }
            }
            else if (matching > 0)
            {
                Plugin.Log.LogInfo(Tag + " STEP COMPARISON: all " + matching + " sections match " +
                    "the host - position by position.");
            }
            FinalAscentTowerStackerPatch.WakeSink = null;
            FinalAscentPaint.EndApply(painted);
            Plugin.Log.LogInfo(Tag + " MAP UNPACKED: " + props + " props, " + decor + " decor, " + materials + " " +
                "material slots, " + toggles + " toggles, " + campfires + " campfire targets, " +
                _laterWorld.Count + " world pieces queued" +
                (dropped > 0 ? ", " + dropped + " entries dropped" : "") +
                ". The island is the host's - by construction.");
            if (dropped > 0)
            {
                Plugin.Log.LogWarning(Tag + "   Dropped: " + noStep + " without a step in the scene, " +
                    noParent + " without a parent, " + (dropped - noStep - noParent) + " without a template.");
                List<KeyValuePair<string, int>> gaps = new List<KeyValuePair<string, int>>(missing);
                gaps.Sort((x, y) => y.Value.CompareTo(x.Value));
                for (int k = 0; k < gaps.Count && k < 12; k++)
                {
                    Plugin.Log.LogWarning(string.Format("{0}     {1,5}x template missing: '{2}'", Tag, gaps[k].Value, gaps[k].Key));
                }
            }
        }

        private static void AdoptShrooms(string packed)
        {
            // Replaces both mushroom arrays only when both parse fully, are non-empty and have
            // equal length.
            MushroomManager manager = MushroomManager.instance;
            string[] parts = packed.Split('|');
            if (manager == null || parts.Length != 2)
            {
                Plugin.Log.LogWarning(Tag + " Mushroom effects from the image not adopted (" + packed + ").");
                return;
            }
            int[] effects = Numbers(parts[0]);
            int[] stamina = Numbers(parts[1]);
            if (effects == null || stamina == null || effects.Length == 0 || effects.Length != stamina.Length)
            {
                Plugin.Log.LogWarning(Tag + " Mushroom effects in the image unreadable (" + packed + ").");
                return;
            }
            string was = ShroomLine();
            manager.mushroomEffects = effects;
            manager.mushroomStamAmt = stamina;
            Plugin.Log.LogInfo(Tag + " Mushroom effects from the image: " + packed + " (was " + was + ").");
        }

        private static int[] Numbers(string list)
        {
            // Null if any entry fails to parse; an empty string splits into one empty entry and so
            // also gives null.
            string[] parts = list.Split(',');
            int[] numbers = new int[parts.Length];
            for (int k = 0; k < parts.Length; k++)
            {
                if (!int.TryParse(parts[k], NumberStyles.Integer, CultureInfo.InvariantCulture, out numbers[k]))
                {
                    return null;
                }
            }
            return numbers;
        }

        private static bool ApplyMaterial(GameObject born, string matName)
        {
            // Global table only; false when the name is unknown or no renderer is found.
            Material mat;
            if (!_materials.TryGetValue(matName, out mat))
            {
                return false;
            }
            Renderer renderer = born.GetComponentInChildren<Renderer>();
            if (renderer == null)
            {
                return false;
            }
            renderer.sharedMaterial = mat;
            return true;
        }

        private static void LayGround()
        {
            // Rebuilds each height map from its "^" row: needs six fields and exactly rows*cols
            // heights, sets cell size and centre flag, regenerates the mesh and reassigns the mesh
            // collider. A bad row is logged and the others still run.
            int laid = 0;
            foreach (string line in _laterGround)
            {
                try
                {
                    string[] parts = line.Substring(1).Split('|');
                    if (parts.Length < 6)
                    {
                        continue;
                    }
                    Transform at = FindByPath(parts[0]);
                    HeightmapMesh mesh = at != null ? at.GetComponent<HeightmapMesh>() : null;
                    if (mesh == null)
                    {
                        Plugin.Log.LogWarning(Tag + " Height map for '" + parts[0] + "' cannot be laid - no HeightmapMesh at this spot.");
                        continue;
                    }
                    int rows = int.Parse(parts[3], CultureInfo.InvariantCulture);
                    int cols = int.Parse(parts[4], CultureInfo.InvariantCulture);
                    string[] values = parts[5].Split(',');
                    if (values.Length != rows * cols)
                    {
                        Plugin.Log.LogWarning(Tag + " Height map for '" + parts[0] + "' is incomplete (" +
                            values.Length + " instead of " + (rows * cols) + " values) - skipped.");
                        continue;
                    }
                    float[,] heights = new float[rows, cols];
                    int next = 0;
                    for (int r = 0; r < rows; r++)
                    {
                        for (int c = 0; c < cols; c++)
                        {
                            heights[r, c] = P(values[next++]);
                        }
                    }
                    mesh.cellSize = P(parts[1]);
                    mesh.center = parts[2] == "1";
                    mesh.Generate(heights);
                    MeshFilter filter = at.GetComponent<MeshFilter>();
                    MeshCollider collider = at.GetComponent<MeshCollider>();
                    if (collider != null && filter != null)
                    {
                        // Clearing sharedMesh first makes the collider take the regenerated mesh
                        // even when the filter returns the same mesh object.
                        collider.sharedMesh = null;
                        collider.sharedMesh = filter.sharedMesh;
                        Plugin.Detail(Tag + "   Collider of '" + parts[0] + "' re-cooked - otherwise it keeps the shape this machine had raycast itself.");
                    }
                    FinalAscentHeightmap.MarkDelivered(mesh);
                    laid++;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning(Tag + " Height map could not be laid: " + ex.Message);
                }
            }
            if (_laterGround.Count > 0)
            {
                Plugin.Log.LogInfo(Tag + " " + laid + " of " + _laterGround.Count + " height map(s) laid - " +
                    "the swamp floor now has the host's shape.");
            }
            _laterGround.Clear();
        }

        private static void BuildWorldPieces()
        {
            // Builds the deferred rivers and waterfalls of spawned clones; destroyed clones are
            // skipped and each piece's error is logged as detail without stopping the rest.
            int splines = 0;
            int waterLines = 0;
            foreach (KeyValuePair<GameObject, string> piece in _laterWorld)
            {
                GameObject born = piece.Key;
                string data = piece.Value;
                if (born == null)
                {
                    continue;
                }
                try
                {
                    if (data.StartsWith("r="))
                    {
                        LavaRiver river = born.GetComponentInChildren<LavaRiver>(true);
                        if (river != null)
                        {
                            splines += BuildRiver(river, data.Substring(2));
                        }
                        continue;
                    }
                    string[] parts = data.Substring(2).Split(':');
                    WaterFallConfig fall = parts.Length == 4 ? born.GetComponentInChildren<WaterFallConfig>(true) : null;
                    if (fall == null)
                    {
                        continue;
                    }
                    if (fall.endRock != null)
                    {
                        fall.endRock.position = new Vector3(P(parts[0]), P(parts[1]), P(parts[2]));
                    }
                    float worldY = P(parts[3]);
                    // A value of 0 means the host had none or could not read it, so the property
                    // block is left untouched.
                    if (fall.mesh != null && worldY != 0f)
                    {
                        MaterialPropertyBlock block = new MaterialPropertyBlock();
                        fall.mesh.GetPropertyBlock(block);
                        block.SetFloat("_WorldPositionY", worldY);
                        fall.mesh.SetPropertyBlock(block);
                    }
                    waterLines++;
                }
                catch (Exception ex)
                {
                    Plugin.Detail(Tag + "   '" + born.name + "' fails to build: " + ex.Message);
                }
            }
            Plugin.Log.LogInfo(Tag + " Set after the offset: " + splines + " splines, " + waterLines + " water lines.");
            _laterWorld.Clear();
            Physics.SyncTransforms();
        }

        private static void SpanVines()
        {
            // Each row needs ten numbers, turned into world space through the vine's own
            // transform; Replaying is set around the build and always cleared.
            int spanned = 0;
            int failed = 0;
            foreach (string line in _laterVines)
            {
                int bar = line.LastIndexOf('|');
                if (bar <= 1)
                {
                    continue;
                }
                string path = line.Substring(1, bar - 1);
                string[] parts = line.Substring(bar + 1).Split(':');
                Transform at = parts.Length == 10 ? FindByPath(path) : null;
                JungleVine vine = at != null ? at.GetComponent<JungleVine>() : null;
                if (vine == null)
                {
                    failed++;
                    Plugin.Detail(Tag + "   Vine '" + path + "' missing in this scene.");
                    continue;
                }
                try
                {
                    Transform frame = vine.transform;
                    FinalAscentVineLog.Replaying = true;
                    vine.ForceBuildVine(
                        frame.TransformPoint(new Vector3(P(parts[0]), P(parts[1]), P(parts[2]))),
                        frame.TransformPoint(new Vector3(P(parts[3]), P(parts[4]), P(parts[5]))),
                        P(parts[6]),
                        frame.TransformPoint(new Vector3(P(parts[7]), P(parts[8]), P(parts[9]))));
                    spanned++;
                }
                catch (Exception ex)
                {
                    failed++;
                    Plugin.Detail(Tag + "   Vine '" + path + "' does not span: " + ex.Message);
                }
                finally
                {
                    FinalAscentVineLog.Replaying = false;
                }
            }
            Plugin.Log.LogInfo(Tag + " " + spanned + " vines spanned with the host's build data" +
                (failed > 0 ? ", " + failed + " not found." : "."));
            _laterVines.Clear();
        }

        private static int BuildRiver(LavaRiver river, string data)
        {
            // End rotation before "#", frames after it; entries with fewer than nine numbers are
            // skipped, and fewer than two usable frames leave the river unchanged. After Apply,
            // AddLights, addAlongSpline and SpawnItemsAlongSpline are invoked by name through
            // Harmony's AccessTools, each skipped if not found.
            int hash = data.IndexOf('#');
            if (hash < 0)
            {
                return 0;
            }
            string[] end = data.Substring(0, hash).Split(':');
            List<LavaRiver.LavaRiverFrame> frames = new List<LavaRiver.LavaRiverFrame>();
            foreach (string entry in data.Substring(hash + 1).Split(';'))
            {
                string[] v = entry.Split(',');
                if (v.Length < 9)
                {
                    continue;
                }
                frames.Add(new LavaRiver.LavaRiverFrame
                {
                    position = new Vector3(P(v[0]), P(v[1]), P(v[2])),
                    up = new Vector3(P(v[3]), P(v[4]), P(v[5])),
                    forward = new Vector3(P(v[6]), P(v[7]), P(v[8]))
                });
            }
            if (frames.Count < 2)
            {
                return 0;
            }
            river.frames = frames;
            river.Apply();
            AccessTools.Method(typeof(LavaRiver), "AddLights")?.Invoke(river, null);
            AccessTools.Method(typeof(LavaRiver), "addAlongSpline")?.Invoke(river, null);
            if (river.spawnAlongSpline != null)
            {
                AccessTools.Method(typeof(LavaRiver), "SpawnItemsAlongSpline")?.Invoke(river, null);
            }
            if (river.endRock != null && end.Length == 4)
            {
                river.endRock.transform.rotation = new Quaternion(P(end[0]), P(end[1]), P(end[2]), P(end[3]));
            }
            return 1;
        }

        private static float P(string value)
        {
            // Strict invariant-culture parse: malformed text throws a FormatException.
            return float.Parse(value, CultureInfo.InvariantCulture);
        }

        internal static bool Pose(string[] f, int at, out Vector3 pos, out Quaternion rot, out Vector3 size)
        {
            // Parses the ten fields after the name, rejecting NaN, infinity and values past the
            // bounds: position within ±MaxLocal, rotation components within ±1.5, scale within
            // ±MaxScale. A scale of 600, for example, rejects the row.
            pos = default(Vector3);
            rot = Quaternion.identity;
            size = Vector3.one;
            if (f.Length < at + 11)
            {
                return false;
            }
            float[] values = new float[10];
            for (int k = 0; k < 10; k++)
            {
                if (!float.TryParse(f[at + 1 + k], NumberStyles.Float, CultureInfo.InvariantCulture, out values[k]) ||
                    float.IsNaN(values[k]) || float.IsInfinity(values[k]))
                {
                    return false;
                }
                float bound = k < 3 ? MaxLocal : k < 7 ? 1.5f : MaxScale;
                if (Mathf.Abs(values[k]) > bound)
                {
                    return false;
                }
            }
            pos = new Vector3(values[0], values[1], values[2]);
            rot = new Quaternion(values[3], values[4], values[5], values[6]);
            size = new Vector3(values[7], values[8], values[9]);
            return true;
        }

        // ---------------------------- gating ------------------------------

        /// <summary>
        /// Is this package worth offering? Only a package of the CURRENT seed
        /// counts - anything else would hand the guest a stale foreign island,
        /// which is exactly what the gate exists to prevent.
        /// </summary>
        internal static bool Holding
        {
            get { return _package != null && _packageSeed == FinalAscent.Seed; }
        }

        // ---------------------------- nested ------------------------------

        private sealed class Listener : IOnEventCallback
        {
            public void OnEvent(EventData photonEvent)
            {
                // One instance handles both serving and receiving, dispatching on the event code.
                if (photonEvent.Code == EventRequest)
                {
                    Serve(photonEvent);
                    return;
                }
                if (photonEvent.Code == EventAsk)
                {
                    Offer(photonEvent);
                    return;
                }
                if (photonEvent.Code == EventOffer)
                {
                    TakeOffer(photonEvent);
                    return;
                }
                if (photonEvent.Code == EventAck)
                {
                    try
                    {
                        // ACK payload is seed and count; the count is stored for whichever actor
                        // sent it, and SendPaced polls it.
                        object[] data = (object[])photonEvent.CustomData;
                        _acked[photonEvent.Sender] = (int)data[1];
                    }
                    catch (Exception ex)
                    {
                        Plugin.Detail(Tag + " Quittung unlesbar: " + ex.Message);
                    }
                    return;
                }
                if (photonEvent.Code != EventSlice)
                {
                    return;
                }
                try
                {
                    // Slices from anyone but the master or the accepted holder are ignored.
                    if (!FromSource(photonEvent.Sender))
                    {
                        Plugin.Detail(Tag + " Package slice from actor " + photonEvent.Sender + " ignored - not the source.");
                        return;
                    }
                    object[] data = (object[])photonEvent.CustomData;
                    int seed = (int)data[0];
                    int index = (int)data[1];
                    int total = (int)data[2];
                    byte[] piece = (byte[])data[3];
                    string print = data.Length > 4 ? data[4] as string : null;
                    // Rejects a total outside 1..MaxSlices, an index outside the total, and an
                    // empty piece or one larger than Slice.
                    if (total < 1 || total > MaxSlices || index < 0 || index >= total || piece == null ||
                        piece.Length == 0 || piece.Length > Slice)
                    {
                        Plugin.Log.LogWarning(Tag + " Package slice out of bounds (" + index + "/" + total + ", " +
                            (piece != null ? piece.Length : -1) + " bytes) from actor " + photonEvent.Sender + " - ignored.");
                        return;
                    }
                    // A slice with another seed, total or print starts a fresh set, so slices of
                    // two packages never mix.
                    if (seed != _sliceSeed || total != _sliceTotal || print != _slicePrint)
                    {
                        _slices.Clear();
                        _sliceSeed = seed;
                        _sliceTotal = total;
                        _slicePrint = print;
                    }
                    _slices[index] = piece;
                    // ACK after each full window and after the last slice, with index+1, the
                    // absolute count SendPaced waits for.
                    if ((index + 1) % Window == 0 || index == total - 1)
                    {
                        RaiseEventOptions options = new RaiseEventOptions();
                        options.TargetActors = new int[] { photonEvent.Sender };
                        PhotonNetwork.RaiseEvent(EventAck, new object[] { seed, index + 1 }, options,
                            SendOptions.SendReliable);
                    }
                    Plugin.Detail(Tag + " Package slice " + (index + 1) + "/" + total + " for seed " + seed + " " +
                        "(" + piece.Length + " Bytes).");
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError(Tag + " Package slice unreadable: " + ex.Message);
                }
            }
        }

        /// <summary>Gzips the package text on a worker thread while the main thread goes on.</summary>
        private sealed class PreZip
        {
            /// <summary>
            /// The exact string being zipped; TakePreZip compares it by reference.
            /// </summary>
            internal readonly string Text;
            private readonly MemoryStream _mem = new MemoryStream();
            private readonly GZipStream _gz;
            private readonly System.Threading.Tasks.Task _work;
            internal long Raw;
            internal long Millis;
            internal Dictionary<char, int> Rows;

            internal PreZip(string text)
            {
                Text = text;
                // leaveOpen true keeps _mem readable after _gz is disposed in Finish.
                _gz = new GZipStream(_mem, System.IO.Compression.CompressionLevel.Optimal, true);
                // The worker encodes and compresses the main text and counts its rows; the main
                // thread reads Raw, Rows and Millis only after Finish has waited for the task.
                _work = System.Threading.Tasks.Task.Run(() =>
                {
                    Stopwatch clock = Stopwatch.StartNew();
                    byte[] bytes = Encoding.UTF8.GetBytes(text);
                    Raw = bytes.Length;
                    _gz.Write(bytes, 0, bytes.Length);
                    Rows = RowCounts(text);
                    Millis = clock.ElapsedMilliseconds;
                });
            }

            internal byte[] Finish(string tail, out long waited)
            {
                // Waits in 100 ms steps while ticking the keep-alive. A task fault is rethrown by
                // GetResult, and the stream is disposed either way, which writes the gzip trailer
                // before _mem is read.
                Stopwatch clock = Stopwatch.StartNew();
                try
                {
                    while (!_work.Wait(100))
                    {
                        try
                        {
                            FinalAscentKeepAlive.Tick();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (AggregateException)
                {
                }
                waited = clock.ElapsedMilliseconds;
                try
                {
                    _work.GetAwaiter().GetResult();
                    byte[] bytes = Encoding.UTF8.GetBytes(tail);
                    Raw += bytes.Length;
                    _gz.Write(bytes, 0, bytes.Length);
                }
                finally
                {
                    _gz.Dispose();
                }
                return _mem.ToArray();
            }

            internal void Abandon()
            {
                // Disposes the stream once the task ends, whatever its outcome, without blocking
                // the caller.
                _work.ContinueWith(_ => _gz.Dispose());
            }
        }
    }
}
