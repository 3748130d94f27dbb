/*
 * Hook subscribes once to the frost events, and arming a scene records the current stage, builds a
 * stage-part map and starts a resumable scan that Frame advances one step per call, one Kind at a
 * time in the chosen order. Judge sorts each found object through a memoized parent-chain verdict
 * into candidate lists, each paired with a stage index. Apply later walks those lists from
 * per-list cursors and records every change it makes in Quenched, Darkened, Muted, Converted and
 * Dimmed. Restore and Rekindle undo changes only from those records, and all of this state lives
 * in static fields shared by these paths. Script-kind query results are also kept on shelves,
 * which Shelved hands to other callers while the scene, build generation and stage signature still
 * match.
 */
using System;
using System.Collections.Generic;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    // While the cold holds, fire in the scene goes out: flames stop
    // emitting, fiery lights go dark, their sounds are muted, heat hazards
    // turn into cold ones and glowing rock materials are dimmed. A source
    // stops being hot through its own API (emission, Light.enabled, mute)
    // and everything is put back on thaw or off, except values something
    // else changed meanwhile.
    //
    // The scene is searched one kind at a time, in batches bounded by a
    // per-frame time budget. The script kinds (emitters, fields, collision
    // and climb modifiers) are shelved per scene and served again while the
    // built stages are unchanged.
    internal static class FinalAscentShockFrostFire
    {
        private const string Tag = "[FinalAscent] Flash Freeze:";

        // per frame cap across whatever kinds have turns left
        private const double Budget = 0.0015;

        // a parent with more children than this is a shared container, not a source's own root
        private const int RootKids = 12;
        // the stage probe, once per second
        private const float PlaceEvery = 1f;
        // a stage change is rescanned no sooner than this
        private const float Settle = 2f;
        /// <summary>
        /// Particle shader name that ShaderKind ranks as fire outright, with the same rank as the
        /// Exact names other than ColorParticle.
        /// </summary>
        private const string FireShader = "GD/FireParticle";

        // a color brighter than this is a source lit for itself
        private const float Over = 4.5f;
        /// <summary>
        /// OverCavity and OverEmission replace Over for _CavityMapGlow and _EmissionColor in
        /// JudgeMaterial. A color is kept only when its brightest of r, g and b exceeds the
        /// threshold, so an emission of (0.5, 0.1, 0) passes 0.01, while a base color of (1, 1, 1)
        /// stays under 4.5.
        /// </summary>
        private const float OverCavity = 0.02f;
        private const float OverEmission = 0.01f;

        /// <summary>
        /// Shader names matched whole by ShaderKind: ColorParticle ranks 1 and also needs a
        /// HazeHints word in the material name, while the rest rank 2 and count as fire on their
        /// own.
        /// </summary>
        private static readonly string[] Exact =
            { "Lava", "LavaStream", "GD/Bubbles", "ColorParticle" };
        /// <summary>
        /// LavaNames and EmberNames are matched by NameHit as case-insensitive substrings of
        /// transform names, so "LavaFall_02" counts. EmberNames alone also decides which W/Peak_
        /// materials JudgeMaterial inspects.
        /// </summary>
        private static readonly string[] LavaNames =
            { "Lava", "MagmaLoop", "LavaVine", "LavaPillar", "LavaRiver", "LavaBridge",
                "LavaPlatform", "LavaLight" };
        private static readonly string[] EmberNames = { "Volcano_Hot", "Magma" };
        // only consulted for particle materials on the ColorParticle shader
        private static readonly string[] HazeHints =
            { "Lava", "Magma", "Fire", "Flame", "Ember", "Spark" };

        /// <summary>
        /// Nine color properties checked against Over. The loop in JudgeMaterial appends CavityGlow
        /// and Emission after these, so a slot added here is picked up without other changes.
        /// </summary>
        private static readonly int[] Slots =
        {
            Shader.PropertyToID("_BaseColor"),
            Shader.PropertyToID("_Color0"),
            Shader.PropertyToID("_Color1"),
            Shader.PropertyToID("_Color2"),
            Shader.PropertyToID("_Color21"),
            Shader.PropertyToID("_Color3"),
            Shader.PropertyToID("_Color4"),
            Shader.PropertyToID("_EdgeColor"),
            Shader.PropertyToID("_FresnelColor"),
        };
        private static readonly int CavityGlow = Shader.PropertyToID("_CavityMapGlow");
        private static readonly int Emission = Shader.PropertyToID("_EmissionColor");

        // the flames come first, embers stay last
        private static readonly Kind[] FireFirst =
            { Kind.Particles, Kind.Lights, Kind.Sounds, Kind.Emitters,
                Kind.Fields, Kind.Collisions, Kind.Climbs, Kind.Embers };

        // a cold that starts straight from off turns the hazards first
        private static readonly Kind[] HotFirst =
            { Kind.Emitters, Kind.Fields, Kind.Collisions, Kind.Climbs,
                Kind.Particles, Kind.Lights, Kind.Sounds, Kind.Embers };

        /// <summary>
        /// Candidate lists filled by Judge and only appended to while armed; only Drop empties
        /// them. Apply visits them from cursors that only move forward, so each record is acted on
        /// at most once per arming.
        /// </summary>
        private static readonly List<ParticleSystem> Flames = new();
        private static readonly List<Light> Lamps = new();
        private static readonly List<AudioSource> Sounds = new();
        private static readonly List<Component> Hots = new();
        // the stage of each record
        private static readonly List<int> FlameStage = new();
        /// <summary>
        /// Stage values are the stage index taken from the verdict, or -1 when the object sits
        /// under no stage part; PerStage skips the -1 entries.
        /// </summary>
        private static readonly List<int> LampStage = new();
        private static readonly List<int> SoundStage = new();
        private static readonly List<int> HotStage = new();
        /// <summary>
        /// Ember materials found by JudgeMaterial, with the keys worth dimming. Unlike the other
        /// lists, it has no stage list and is left out of PerStage.
        /// </summary>
        private static readonly List<Glow> Glows = new();

        /// <summary>
        /// Change records: only what Apply actually switched off, muted or turned is listed, so
        /// Restore and Rekindle never switch on something that was already off before the cold.
        /// Restore empties them all at once, while Rekindle removes entries one by one.
        /// </summary>
        private static readonly List<ParticleSystem> Quenched = new();
        private static readonly List<Light> Darkened = new();
        private static readonly List<AudioSource> Muted = new();
        private static readonly List<Turned> Converted = new();

        /// <summary>
        /// Change record for Glows, filled by Apply and emptied by Restore.
        /// </summary>
        private static readonly List<Glow> Dimmed = new();
        /// <summary>
        /// Instance ids of every component and material judged since arming. BeginScan keeps them,
        /// so a rescan or a served shelf only adds objects that were not judged before.
        /// </summary>
        private static readonly HashSet<int> Seen = new();
        /// <summary>
        /// Instance ids of flame transforms and up to two container ancestors, written by MarkRoots
        /// and read by Fiery, and also kept across rescans.
        /// </summary>
        private static readonly HashSet<int> FireRoots = new();
        /// <summary>
        /// Verdicts memoizes Verdict per transform id and is cleared by BeginScan, because its
        /// stage bits depend on StageParts. NameHits memoizes NameHit for the whole arming, and
        /// ShaderKinds is the rank cache read by both ShaderKind and JudgeMaterial.
        /// </summary>
        private static readonly Dictionary<int, int> Verdicts = new();
        private static readonly Dictionary<int, bool> NameHits = new();
        private static readonly Dictionary<Shader, int> ShaderKinds = new();

        // stage part transforms by instance id, to the stage's index
        private static readonly Dictionary<int, int> StageParts = new();
        /// <summary>
        /// Display name per stage index, read only by PerStage for the log; a missing title falls
        /// back to the stage type.
        /// </summary>
        private static readonly List<string> StageTitles = new();

        /// <summary>
        /// Cached predicate for RemoveAll and RemoveWhere. It uses Unity's overloaded null check,
        /// so destroyed components count as gone.
        /// </summary>
        private static readonly Predicate<Component> Gone = c => c == null;
        /// <summary>
        /// One shelf per script kind, indexed the same way by ShelfOf and Shelved: emitters 0,
        /// fields 1, collision modifiers 2, climb surfaces 3.
        /// </summary>
        private static readonly Shelf[] Shelves = { new(), new(), new(), new() };
        /// <summary>
        /// _shelfScene, _shelfSign and _shelfBuild stamp the scene, stage signature and build
        /// generation the shelves belong to. int.MinValue means no stamp, which BeginSeed and Serve
        /// both refuse.
        /// </summary>
        private static int _shelfScene = int.MinValue;
        private static int _shelfSign;
        private static int _shelfBuild;
        /// <summary>
        /// Stage signature computed by BeginScan, which CheckShelves compares against the stamp.
        /// </summary>
        private static int _sign;

        /// <summary>
        /// True while any shelf is seeded or being seeded. DropBatch recomputes it and
        /// ForgetShelves clears it; it is internal and not read inside this class.
        /// </summary>
        internal static bool Spotting;
        /// <summary>
        /// Reusable array that Serve copies a shelf into, so serving does not allocate each time;
        /// DropBatch clears its used slots.
        /// </summary>
        private static Component[] _shelfBatch = Array.Empty<Component>();
        /// <summary>
        /// Index of the shelf the current batch is filling, or -1 when none is.
        /// </summary>
        private static int _seeding = -1;

        /// <summary>
        /// Counters that only feed the logs. BeginScan resets the search counters for each scan,
        /// and _born is reset after each Finish log.
        /// </summary>
        private static int _born;
        private static int _count, _queries, _served, _purged, _stale;
        private static double _queryMs, _worstMs;
        private static Kind _worstKind;
        /// <summary>
        /// Scene handle the armed state belongs to; Frame drops everything once the active scene
        /// differs.
        /// </summary>
        private static int _scene;

        // verdict bits; the stage's index plus one sits above bit 8
        private const int Owner = 1;
        /// <summary>
        /// Low-byte flags are inherited from every ancestor by Verdict. Part marks a transform at
        /// or under a registered stage part.
        /// </summary>
        private const int LavaRoot = 2;
        private const int Part = 1 << 2;

        /// <summary>
        /// _hooked guards Hook, _armed means a scan state exists for _scene, and _applied means
        /// Apply ran since the last Restore, so later scan steps apply late finds at once.
        /// </summary>
        private static bool _hooked;
        private static bool _armed;
        private static bool _applied;
        /// <summary>
        /// Host component created once and kept across scene loads by DontDestroyOnLoad; it is
        /// enabled while armed.
        /// </summary>
        private static FinalAscentShockFrostFireRunner _runner;
        /// <summary>
        /// Kind sequence for the current arming: HotFirst when a cold starts straight from Off
        /// before arming, otherwise FireFirst. Both place Particles before Lights and Sounds, so
        /// FireRoots is filled before Fiery reads it.
        /// </summary>
        private static Kind[] _order;

        /// <summary>
        /// _batch holds the objects of the current step and _at is the next index to judge, so a
        /// batch spread over several calls resumes where the budget cut it.
        /// </summary>
        private static UnityEngine.Object[] _batch;
        private static int _at;
        /// <summary>
        /// Scene handle captured by BeginScan, used by InScope and by the shelf checks.
        /// </summary>
        private static int _activeScene;
        /// <summary>
        /// Index into _order of the kind being scanned; -1 means no scan is running.
        /// </summary>
        private static int _step = -1;
        /// <summary>
        /// Next time Frame probes the stage.
        /// </summary>
        private static float _nextPlace;
        /// <summary>
        /// Last segment and stage object seen by Where; the stage is compared by reference.
        /// </summary>
        private static int _segment = int.MinValue;
        private static object _stage;
        /// <summary>
        /// Time a rescan is due after a stage change, or -1 when none is pending.
        /// </summary>
        private static float _rescanAt = -1f;

        /// <summary>
        /// Skip counters for the Finish and Apply logs; _stills counts objects accepted through
        /// Still.
        /// </summary>
        private static int _skipOwner, _skipLava, _skipClaimed, _skipScope,
            _stills, _bookedCalls, _offGrid;
        /// <summary>
        /// _booked, _bookedCalls and _offGrid are filled by Booked and reported in the Restore log.
        /// </summary>
        private static float _booked;

        /// <summary>
        /// Book scales cold only while this is above zero. In this class it is only reset to zero,
        /// by Drop and Restore.
        /// </summary>
        internal static int Inside;
        /// <summary>
        /// Per-list cursors: entries before them were already visited by Apply. Restore moves them
        /// to the end of each list, and Drop moves them back to zero.
        /// </summary>
        private static int _flamesDone, _lampsDone, _soundsDone, _hotsDone, _glowsDone;
        /// <summary>
        /// Set only during PrewarmAtLoad: Scan then queries without waiting for
        /// FinalAscentSceneScan.Spare, and it skips a kind whose query returned null instead of
        /// waiting.
        /// </summary>
        private static bool _prewarm;

        /// <summary>
        /// Subscribes once to the frost events. Each added zone triggers Rekindle, and unloading
        /// the scene the shelves are stamped for forgets them, so they never hold components of an
        /// unloaded scene.
        /// </summary>
        internal static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            FinalAscentShockFrost.Preparing += OnPreparing;
            FinalAscentShockFrost.PhaseChanged += OnPhase;
            FinalAscentShockFrost.ZoneAdded += zone => Rekindle();
            // the shelf is per scene
            SceneManager.sceneUnloaded += scene =>
            {
                if (scene.handle == _shelfScene) ForgetShelves();
            };
        }

        /// <summary>
        /// Walks the four change records backwards, so RemoveAt never skips the next entry, and
        /// puts back each source that now lies inside a thaw zone. Destroyed entries stay in the
        /// lists. Entries put back leave the records, so a later Restore does not touch them, and
        /// converted ones also leave ColdSources.
        /// </summary>
        private static void Rekindle()
        {
            var back = 0;
            for (var i = Quenched.Count - 1; i >= 0; i--)
            {
                var system = Quenched[i];
                if (system == null || !FinalAscentShockFrost.InThaw(system.transform.position, 0f))
                    continue;
                var emission = system.emission;
                emission.enabled = true;
                Quenched.RemoveAt(i);
                back++;
            }
            for (var i = Darkened.Count - 1; i >= 0; i--)
            {
                var lamp = Darkened[i];
                if (lamp == null || !FinalAscentShockFrost.InThaw(lamp.transform.position, 0f)) continue;
                lamp.enabled = true;
                Darkened.RemoveAt(i);
                back++;
            }
            for (var i = Muted.Count - 1; i >= 0; i--)
            {
                var sound = Muted[i];
                if (sound == null || !FinalAscentShockFrost.InThaw(sound.transform.position, 0f)) continue;
                sound.mute = false;
                Muted.RemoveAt(i);
                back++;
            }
            for (var i = Converted.Count - 1; i >= 0; i--)
            {
                var turned = Converted[i];
                if (turned.Of == null || !FinalAscentShockFrost.InThaw(turned.Of.transform.position, 0f)) continue;
                Unturn(turned);
                FinalAscentShockFrost.ColdSources.Remove(turned.Of);
                Converted.RemoveAt(i);
                back++;
            }
            if (back > 0)
                Plugin.Detail($"[FinalAscent] Flash Freeze: {back} fire parts work again inside a thaw zone.");
        }

        /// <summary>
        /// Preparation switching on arms and starts scanning early. Preparation dropped without the
        /// frost being on undoes anything applied and forgets all scan results.
        /// </summary>
        private static void OnPreparing(bool on)
        {
            if (on) Arm();
            else if (!FinalAscentShockFrost.On) { Restore("preparation dropped"); Drop(); }
        }

        /// <summary>
        /// Intro only arms. Frozen and Cracking arm if needed and then apply. Thaw puts things back
        /// but keeps the scan results for a later Apply, and Off puts things back and drops the
        /// results.
        /// </summary>
        private static void OnPhase(FrostPhase from, FrostPhase to)
        {
            switch (to)
            {
                case FrostPhase.Intro:
                    Arm();
                    return;
                case FrostPhase.Frozen:
                case FrostPhase.Cracking:
                    // _order set here survives Arm, because BeginScan only fills _order when it is
                    // null.
                    if (from == FrostPhase.Off && !_armed) _order = HotFirst;
                    Arm();
                    Apply();
                    return;
                case FrostPhase.Thaw:
                    Restore("thaw");
                    return;
                case FrostPhase.Off:
                    Restore("off");
                    Drop();
                    return;
            }
        }

        /// <summary>
        /// Does nothing when already armed for the active scene; when armed for another scene, it
        /// first restores and drops that state. It then records the current place, so Frame only
        /// reacts to later changes, starts a scan, and enables the runner, creating its host only
        /// once.
        /// </summary>
        private static void Arm()
        {
            var scene = SceneManager.GetActiveScene().handle;
            if (_armed && scene == _scene) return;
            if (_armed)
            {
                Restore("scene change");
                Drop();
            }
            _armed = true;
            _scene = scene;
            // The result is ignored. A failed read leaves segment -1 and stage null, which the
            // next successful probe in Frame sees as a change and turns into a rescan.
            _ = Where(out _segment, out _stage);
            _nextPlace = Time.time + PlaceEvery;
            BeginScan();
            if (_runner == null)
            {
                var host = new GameObject("FA_ShockFrostFire");
                UnityEngine.Object.DontDestroyOnLoad(host);
                _runner = host.AddComponent<FinalAscentShockFrostFireRunner>();
            }
            _runner.enabled = true;
        }

        // runs the whole scan at load, up to 10 s, so the shelves are seeded
        // before the first cold
        internal static string PrewarmAtLoad()
        {
            // Refused while armed or during the frost, since the Drop in finally would disarm a
            // live cold.
            if (_armed || FinalAscentShockFrost.On) return "fire skipped (busy)";
            _prewarm = true;
            try
            {
                Arm();
                var until = Time.realtimeSinceStartup + 10f;
                while (_armed && _step >= 0 && Time.realtimeSinceStartup < until) Scan();
                // _step below zero means Finish ran; otherwise time ran out mid-scan.
                return _step < 0 ? "fire shelved" : "fire scan cut at 10 s";
            }
            finally
            {
                _prewarm = false;
                // Drop discards the candidate lists and any half-seeded shelf, while fully seeded
                // shelves and their stamp survive until the first cold.
                Drop();
            }
        }

        /// <summary>
        /// Forgets all scan results and disarms, but leaves the change records and shelves in
        /// place. Every caller except PrewarmAtLoad runs Restore first.
        /// </summary>
        private static void Drop()
        {
            _armed = false;
            _applied = false;
            _step = -1;
            DropBatch();
            _order = null;
            _rescanAt = -1f;
            Flames.Clear(); Lamps.Clear(); Sounds.Clear(); Hots.Clear();
            FlameStage.Clear(); LampStage.Clear(); SoundStage.Clear(); HotStage.Clear();
            Glows.Clear();
            _flamesDone = _lampsDone = _soundsDone = _hotsDone = _glowsDone = 0;
            Dimmed.Clear();
            Seen.Clear();
            FireRoots.Clear();
            Verdicts.Clear();
            NameHits.Clear();
            ShaderKinds.Clear();
            StageParts.Clear();
            StageTitles.Clear();
            _skipOwner = _skipLava = _skipClaimed = _skipScope = _stills = 0;
            _bookedCalls = _offGrid = 0;
            _booked = 0f;
            Inside = 0;
            if (_runner != null) _runner.enabled = false;
        }

        /// <summary>
        /// Restarts the scan from the first kind. It resets the per-scan counters and the verdict
        /// memo, rebuilds the stage-part map and signature from the built stages, and then checks
        /// whether the shelves still fit. Seen, FireRoots and the candidate lists are kept, so a
        /// rescan after a stage change only adds objects not judged before.
        /// </summary>
        private static void BeginScan()
        {
            if (_order == null) _order = FireFirst;
            _step = 0;
            DropBatch();
            _at = 0;
            _activeScene = SceneManager.GetActiveScene().handle;
            Verdicts.Clear();
            StageParts.Clear();
            StageTitles.Clear();
            _queries = _stale = _purged = _served = 0;
            _queryMs = _worstMs = 0d;
            // The signature starts at 17 and AddPart folds in each part in the same order SignNow
            // uses, so the two agree while the stages stand unchanged.
            _sign = 17;
            var stage = 0;
            foreach (var built in FinalAscentSegments.AllStages())
            {
                AddPart(built.Root, stage);
                AddPart(built.Terrain, stage);
                AddPart(built.Dressing, stage);
                AddPart(built.Stays, stage);
                StageTitles.Add(string.IsNullOrEmpty(built.Title) ? built.Type.ToString() : built.Title);
                stage++;
            }
            CheckShelves();
        }

        /// <summary>
        /// Folds the part into the signature even when it is null, so a missing part still changes
        /// the signature. When several stages share a transform, the first stage keeps it.
        /// </summary>
        private static void AddPart(GameObject one, int stage)
        {
            _sign = Mix(_sign, one);
            if (one != null && !StageParts.ContainsKey(one.transform.GetInstanceID()))
                StageParts[one.transform.GetInstanceID()] = stage;
        }

        /// <summary>
        /// Rolling hash over instance ids in unchecked int arithmetic, so overflow wraps. Folding
        /// id 5 into 17 gives 17*31+5 = 532, and a null part folds in 0.
        /// </summary>
        private static int Mix(int sign, GameObject one) =>
            sign * 31 + (one != null ? one.transform.GetInstanceID() : 0);

        /// <summary>
        /// Recomputes the stage signature without touching StageParts, so Shelved can check for
        /// staleness between scans.
        /// </summary>
        private static int SignNow()
        {
            var sign = 17;
            foreach (var built in FinalAscentSegments.AllStages())
                sign = Mix(Mix(Mix(Mix(sign, built.Root), built.Terrain), built.Dressing), built.Stays);
            return sign;
        }

        // serves a seeded shelf to other callers while the scene and the
        // built stages are unchanged
        internal static bool Shelved<T>(List<T> into) where T : Component
        {
            // Only these four exact types have shelves. A subtype or any other T gets false, and
            // the caller has to search the scene itself.
            var kind = typeof(T) == typeof(StatusEmitter) ? 0
                : typeof(T) == typeof(Peak.StatusFieldBase) ? 1
                : typeof(T) == typeof(CollisionModifier) ? 2
                : typeof(T) == typeof(ClimbModifierSurface) ? 3
                : -1;
            // No serving before or during a build, or once the scene, the build generation or the
            // stage signature has moved since the stamp.
            if (kind < 0 || !Shelves[kind].Seeded || !FinalAscentBuilder.Done
                || FinalAscentBuilder.Building) return false;
            var scene = SceneManager.GetActiveScene();
            if (scene.handle != _shelfScene
                || FinalAscentSegments.BuildGeneration != _shelfBuild || SignNow() != _shelfSign)
                return false;

            var shelf = Shelves[kind];
            // One destroyed pick refuses the whole shelf; other Items are only held to the half
            // rule below.
            foreach (var kept in shelf.Picks) if (kept == null) return false;
            // Matches are appended after whatever into already holds, and start marks where they
            // begin.
            var start = into.Count;
            var died = 0;
            for (var i = 0; i < shelf.Items.Count; i++)
            {
                var entry = shelf.Items[i];
                if (entry == null) { died++; continue; }
                if (entry is T match) into.Add(match);
            }
            // More than half dead refuses the shelf. With 10 items and 6 destroyed, 12 > 10, so
            // whatever was appended is taken out again; with 5 destroyed, 10 is not above 10, and
            // the 5 live ones are served.
            if (died * 2 > shelf.Items.Count)
            {
                into.RemoveRange(start, into.Count - start);   // nothing half-given
                return false;
            }
            return true;
        }

        /// <summary>
        /// Keeps the shelves only when the stages are fully built and the stamp matches this scan's
        /// scene, signature and build generation. Otherwise it empties them and, if built, stamps
        /// them anew. An unbuilt map leaves the stamp at int.MinValue, so no shelf is seeded or
        /// served during this scan.
        /// </summary>
        private static void CheckShelves()
        {
            var built = FinalAscentBuilder.Done && !FinalAscentBuilder.Building;
            if (built && _activeScene == _shelfScene && _sign == _shelfSign
                && FinalAscentSegments.BuildGeneration == _shelfBuild) return;
            ForgetShelves();
            if (built)
            {
                _shelfScene = _activeScene;
                _shelfSign = _sign;
                _shelfBuild = FinalAscentSegments.BuildGeneration;
            }
        }

        /// <summary>
        /// Empties every shelf and clears the stamp. A seed in progress is cut off and its batch
        /// dropped, so the current scan step queries again on its next call.
        /// </summary>
        private static void ForgetShelves()
        {
            for (var k = 0; k < Shelves.Length; k++)
            {
                var shelf = Shelves[k];
                shelf.Items.Clear();
                shelf.Known.Clear();
                shelf.Picks.Clear();
                shelf.Seeded = false;
            }
            if (_seeding >= 0) { _seeding = -1; DropBatch(); }
            _shelfScene = int.MinValue;
            Spotting = false;
        }

        /// <summary>
        /// Relies on Emitters through Climbs being 3 to 6 in Kind. Fields gives 1, while Embers
        /// gives 4 and Particles gives -3, both outside 0..3, so they map to -1.
        /// </summary>
        private static int ShelfOf(Kind kind)
        {
            var at = (int)kind - 3;  // Emitters .. Climbs, kept in order
            return at < 0 || at >= Shelves.Length ? -1 : at;
        }

        /// <summary>
        /// Loads a seeded shelf as the batch instead of searching the scene. A destroyed pick, or
        /// more than half the items destroyed, counts as stale and unseeds the shelf, so Scan falls
        /// back to a real query that seeds it again.
        /// </summary>
        private static bool Serve(int shelf)
        {
            var shelved = Shelves[shelf];
            if (!shelved.Seeded || _shelfScene != _activeScene) return false;
            foreach (var pick in shelved.Picks)
                if (pick == null) { _stale++; shelved.Seeded = false; return false; }
            var held = shelved.Items.Count;
            var died = shelved.Items.RemoveAll(Gone);
            if (died > 0)
            {
                shelved.Known.RemoveWhere(Gone);
                _purged += died;
                if (died * 2 > held) { _stale++; shelved.Seeded = false; return false; }
            }
            // Grows with a quarter plus 16 slots of headroom: 100 items allocate 141 slots, so
            // small growth from Spot does not reallocate on every serve.
            if (_shelfBatch.Length < shelved.Items.Count)
                _shelfBatch = new Component[shelved.Items.Count + shelved.Items.Count / 4 + 16];
            // The batch is a copy, so Spot adding to Items while the batch is being judged does
            // not disturb the loop.
            shelved.Items.CopyTo(_shelfBatch);
            _batch = _shelfBatch;
            _count = shelved.Items.Count;
            _at = 0;
            _served++;
            return true;
        }

        /// <summary>
        /// Empties the shelf and marks it as filling, so both the judging loop in Scan and Spot add
        /// to it. Skipped when the shelves carry no stamp for this scene, as CheckShelves leaves
        /// them on an unbuilt map.
        /// </summary>
        private static void BeginSeed(int shelf)
        {
            if (_shelfScene != _activeScene) return;  // a fresh map owns the lists
            var shelved = Shelves[shelf];
            shelved.Items.Clear();
            shelved.Known.Clear();
            shelved.Picks.Clear();
            shelved.Seeded = false;
            _seeding = shelf;
            Spotting = true;
        }

        /// <summary>
        /// Marks a finished seed live before DropBatch runs, because DropBatch discards any shelf
        /// still marked as seeding.
        /// </summary>
        private static void EndBatch()
        {
            if (_seeding >= 0) { Shelves[_seeding].Seeded = true; _seeding = -1; }
            DropBatch();
        }

        /// <summary>
        /// Releases the current batch. When the batch was the reusable shelf array, its used slots
        /// are cleared so it holds no component references between batches.
        /// </summary>
        private static void DropBatch()
        {
            if (_batch != null && ReferenceEquals(_batch, _shelfBatch))
                Array.Clear(_shelfBatch, 0, Math.Min(_count, _shelfBatch.Length));
            _batch = null;
            _count = 0;
            if (_seeding >= 0)
            {
                // a seed cut short never goes live on partial data
                var shelved = Shelves[_seeding];
                shelved.Items.Clear();
                shelved.Known.Clear();
                shelved.Seeded = false;
                _seeding = -1;
            }
            Spotting = false;
            // Spotting stays true while any shelf is seeded, so instances spotted later keep
            // joining them.
            for (var k = 0; k < Shelves.Length; k++) Spotting |= Shelves[k].Seeded;
        }

        // from the callbacks: an instance born after the seed joins its shelf
        internal static void Spot(Component who, int shelf)
        {
            // Accepted only by a seeded shelf or the one being seeded. Known makes a repeat add
            // nothing, and only new entries count toward _born.
            var shelved = Shelves[shelf];
            if (!shelved.Seeded && shelf != _seeding) return;
            if (shelved.Known.Add(who)) { shelved.Items.Add(who); _born++; }
        }

        // ---- the frame machinery -----------------------------------

        internal static void Frame()
        {
            if (!_armed)
            {
                if (_runner != null) _runner.enabled = false;
                return;
            }
            // A scene switch under an armed state undoes and forgets everything; arming for the
            // new scene waits for the next frost event.
            if (SceneManager.GetActiveScene().handle != _scene)
            {
                Restore("scene change");
                Drop();
                return;
            }
            // While a scan runs, each call advances it by one Scan step and does nothing else, so
            // stage probes wait until the scan ends.
            if (_step >= 0) { Scan(); return; }
            var phase = FinalAscentShockFrost.Phase;
            // During thaw or off, neither a pending rescan nor a stage probe runs.
            if (phase == FrostPhase.Thaw || phase == FrostPhase.Off) return;
            var now = Time.time;

            // rescan pending from a stage change
            if (_rescanAt > 0f && now >= _rescanAt) { _rescanAt = -1f; BeginScan(); return; }

            // Probes once every PlaceEvery seconds. A new segment or a different stage object
            // schedules a rescan Settle seconds later, and a further change moves it back again: a
            // change seen at 10 s sets 12 s, and another seen at 11 s sets 13 s.
            if (now < _nextPlace) return;
            _nextPlace = now + PlaceEvery;
            if (Where(out var segment, out var stage)
                && (segment != _segment || stage != _stage))
            {
                _segment = segment;
                _stage = stage;
                _rescanAt = now + Settle;
            }
        }

        /// <summary>
        /// Reads the current map segment and, only while FinalAscent is active, the current stage
        /// object. It returns false when there is no map handler or a read throws, and Frame then
        /// keeps its previous values.
        /// </summary>
        private static bool Where(out int segment, out object stage)
        {
            segment = -1;
            stage = null;
            var maps = MapHandler.Instance;
            if (maps == null) return false;
            try
            {
                segment = (int)maps.GetCurrentSegment();
                if (FinalAscent.Active) stage = FinalAscentSegments.CurrentStage;
                return true;
            }
            catch (Exception) { return false; }
        }

        // ---- the scan -----------------------------------------------

        private static void Scan()
        {
            // A real query takes a whole call and judging starts on the next call, while a shelf
            // that is served falls straight through to judging in the same call.
            if (_step >= _order.Length) { Finish(); return; }
            var kind = _order[_step];
            if (_batch == null)
            {
                var shelf = ShelfOf(kind);
                if (shelf < 0 || !Serve(shelf))
                {
                    // Without the shared Spare allowance, the query is put off to a later call; a
                    // prewarm ignores it.
                    if (!_prewarm && !FinalAscentSceneScan.Spare) return;
                    var began = System.Diagnostics.Stopwatch.GetTimestamp();
                    _batch = Query(kind);
                    _at = 0;
                    // Only Embers can yield null, while the material list is not ready. Normally
                    // the step waits and retries, but a prewarm moves past it.
                    if (_batch == null) { if (_prewarm) _step++; return; }
                    _count = _batch.Length;
                    FinalAscentSceneScan.Took();
                    // Elapsed Stopwatch ticks converted to milliseconds for the search stats.
                    var cost = (System.Diagnostics.Stopwatch.GetTimestamp() - began) * 1000d
                        / System.Diagnostics.Stopwatch.Frequency;
                    _queries++;
                    _queryMs += cost;
                    if (cost > _worstMs) { _worstMs = cost; _worstKind = kind; }
                    // Seeding starts after the search, so the judging loop on the next call puts
                    // every component found on the shelf, hot or not.
                    if (shelf >= 0) BeginSeed(shelf);
                    return;
                }
            }
            var building = _seeding >= 0 ? Shelves[_seeding] : null;
            // Budget seconds expressed as Stopwatch ticks: 0.0015 s is 1.5 ms of judging per call.
            var deadline = System.Diagnostics.Stopwatch.GetTimestamp()
                + (long)(System.Diagnostics.Stopwatch.Frequency * Budget);
            while (_at < _count)
            {
                // The clock is read only at every eighth index, which keeps timing cheap, so a
                // slice can run up to seven objects past the deadline.
                if ((_at & 7) == 0 && System.Diagnostics.Stopwatch.GetTimestamp() > deadline) break;
                var one = _batch[_at];
                if (one != null)
                {
                    if (building != null)
                    {
                        var comp = (Component)one;
                        // Every component found is shelved, not only the hot ones, because heat is
                        // judged again each time the shelf is served.
                        if (building.Known.Add(comp)) building.Items.Add(comp);
                    }
                    // A failure on one object is logged and that object is skipped, so the rest of
                    // the scan continues.
                    try { Judge(kind, one); }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning($"{Tag} fire scan skipped one {kind}: {e.Message}");
                    }
                }
                _at++;
            }
            if (_at >= _count)
            {
                // The kind is finished: a seed goes live, and the next call moves on to the next
                // kind.
                EndBatch();
                _step++;
                if (_applied) Apply();   // turn a late find immediately, not at cleanup
            }
        }

        /// <summary>
        /// Includes inactive objects and skips sorting. Embers comes from FinalAscentSceneScan's
        /// shared material list once it is ready, and is null before that.
        /// </summary>
        private static UnityEngine.Object[] Query(Kind kind)
        {
            return kind switch
            {
                Kind.Particles => UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsInactive.Include, FindObjectsSortMode.None),
                Kind.Lights => UnityEngine.Object.FindObjectsByType<Light>(FindObjectsInactive.Include, FindObjectsSortMode.None),
                Kind.Sounds => UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Include, FindObjectsSortMode.None),
                Kind.Emitters => UnityEngine.Object.FindObjectsByType<StatusEmitter>(FindObjectsInactive.Include, FindObjectsSortMode.None),
                Kind.Fields => UnityEngine.Object.FindObjectsByType<Peak.StatusFieldBase>(FindObjectsInactive.Include, FindObjectsSortMode.None),
                Kind.Collisions => UnityEngine.Object.FindObjectsByType<CollisionModifier>(FindObjectsInactive.Include, FindObjectsSortMode.None),
                Kind.Climbs => UnityEngine.Object.FindObjectsByType<ClimbModifierSurface>(FindObjectsInactive.Include, FindObjectsSortMode.None),
                _ => FinalAscentSceneScan.MaterialsReady ? FinalAscentSceneScan.Materials(6.5f) : null,
            };
        }

        /// <summary>
        /// Ends the scan and logs the totals; when the cold is already applied, it also applies
        /// what the last steps found.
        /// </summary>
        private static void Finish()
        {
            _step = -1;
            DropBatch();
            var shelved = 0;
            for (var k = 0; k < Shelves.Length; k++) shelved += Shelves[k].Items.Count;
            Plugin.Log.LogInfo(
                $"{Tag} fire scan done: {Flames.Count} flame(s), {Lamps.Count} light(s), {Sounds.Count} sound(s), " +
                $"{Hots.Count} hot source(s), {Glows.Count} glowing rock material(s), {_stills} of them geyser/spore parts; " +
                $"skipped {_skipOwner} owned (campfire, item, lantern, gloom light, character, FA), {_skipLava} under lava roots, " +
                $"{_skipScope} out of scope. Searches: {_queries} real in {_queryMs:0.0} ms (worst {_worstKind} {_worstMs:0.0} ms), " +
                $"{_served} script kind(s) from the shelf ({shelved} shelved, {_born} born since, {_purged} gone, {_stale} stale).");
            // Reset so the next log counts only arrivals since this one.
            _born = 0;
            if (_applied) Apply();
        }

        /// <summary>
        /// Classifies one found object into a candidate list. The filters run in order: seen
        /// before, not hot now (script kinds only), out of scope, under a lava root, under an
        /// owner. An object that passes takes the nearest stage index from its verdict.
        /// </summary>
        private static void Judge(Kind kind, UnityEngine.Object one)
        {
            if (kind == Kind.Embers) { JudgeMaterial((Material)one); return; }
            var comp = (Component)one;
            if (!Seen.Add(comp.GetInstanceID())) return;
            if (kind >= Kind.Emitters && kind <= Kind.Climbs && !HotNow(comp)) return;
            var verdict = Verdict(comp.transform);
            if (!InScope(comp.transform, verdict)) { _skipScope++; return; }
            if ((verdict & LavaRoot) != 0) { _skipLava++; return; }
            if ((verdict & Owner) != 0) { _skipOwner++; return; }
            // Undoes the plus one that Verdict stores: 0x304 gives 3 - 1 = stage 2, and no stage
            // mark gives -1.
            var stage = (verdict >> 8) - 1;
            switch (kind)
            {
                case Kind.Particles:
                    var system = (ParticleSystem)comp;
                    var still = false;
                    // A system with a flame shader or name never evaluates Still and marks its
                    // roots. A system accepted only through Still is kept but marks no roots, so
                    // lights and sounds around it are not made fiery by it.
                    if (!IsFlame(system) && (!(still = Still(system.transform)))) break;
                    Flames.Add(system);
                    FlameStage.Add(stage);
                    if (!still) MarkRoots(system.transform);
                    break;
                case Kind.Lights:
                    var lamp = (Light)comp;
                    // Directional lights are never candidates. Other lights need a fiery name or
                    // must sit under roots marked by a flame judged earlier in this arming.
                    if (lamp.type != LightType.Directional && Fiery(lamp.transform))
                    {
                        Lamps.Add(lamp);
                        LampStage.Add(stage);
                    }
                    break;
                case Kind.Sounds:
                    if (Fiery(comp.transform) || Still(comp.transform))
                    {
                        Sounds.Add((AudioSource)comp);
                        SoundStage.Add(stage);
                    }
                    break;
                // Script kinds reach this case only while hot. They become their shelf's picks,
                // and losing any pick makes the shelf stale.
                default:
                    Hots.Add(comp);
                    HotStage.Add(stage);
                    var shelf = ShelfOf(kind);
                    if (shelf >= 0) Shelves[shelf].Picks.Add(comp);
                    break;
            }
        }

        /// <summary>
        /// Defers to FinalAscentShockFrostHazards.Stills and counts each acceptance for the Finish
        /// log.
        /// </summary>
        private static bool Still(Transform t)
        {
            if (!FinalAscentShockFrostHazards.Stills(t)) return false;
            _stills++;
            return true;
        }

        /// <summary>
        /// Shared buffer for GetComponents in Verdict. It is filled, read and cleared before the
        /// recursive parent call, so the nested call can reuse it.
        /// </summary>
        private static readonly List<MonoBehaviour> Scripts = new();

        /// <summary>
        /// Computes and memoizes a transform's flags by walking up to the root. Owner and lava
        /// flags from any ancestor are ORed in, while the stage mark comes from the nearest
        /// transform that has one. A stage-2 terrain root stores 4 | 3 &lt;&lt; 8 = 0x304, and an
        /// unmarked child under it also gets 0x304.
        /// </summary>
        private static int Verdict(Transform t)
        {
            if (t == null) return 0;
            var id = t.GetInstanceID();
            if (Verdicts.TryGetValue(id, out var known)) return known;
            var bits = 0;
            t.GetComponents(Scripts);
            for (var i = 0; i < Scripts.Count; i++)
            {
                var script = Scripts[i];
                if (script is Lava || script is LavaRiver || script is MovingLava)
                    bits |= LavaRoot;
                else if (script is Campfire || script is Item || script is Character
                    || script is TrackNetworkedObject || script is Lantern
                    || script is Peak.GloomSafeZone)
                    bits |= Owner;
            }
            Scripts.Clear();
            if (t.name.StartsWith("FA_", StringComparison.Ordinal)) bits |= Owner;
            // The stage is stored plus one, so stage 0 still leaves a nonzero mark above bit 8.
            if (StageParts.TryGetValue(id, out var stage)) bits |= Part | (stage + 1) << 8;
            var mine = Verdict(t.parent);
            // the nearest stage mark wins
            var stays = (bits >> 8) != 0 ? bits & ~0xFF : mine & ~0xFF;
            var verdict = (bits | mine) & 0xFF | stays;
            Verdicts[id] = verdict;
            return verdict;
        }

        // with stages built, only their parts; otherwise the active scene
        private static bool InScope(Transform t, int verdict)
        {
            // Part is inherited from any ancestor, so every descendant of a stage part qualifies.
            // With no stages built, objects whose scene is not the active one are out of scope.
            if (StageParts.Count > 0) return (verdict & Part) != 0;
            return t.gameObject.scene.handle == _activeScene;
        }

        // a script source counts only while it actually deals heat
        private static bool HotNow(Component part)
        {
            // These are the same conditions Turn checks before flipping. Emitters and climb
            // surfaces need a positive hot amount, collision modifiers need a damaging non-petrify
            // hot status or a positive hot rider, and fields need a positive field with a hot main
            // or additional status.
            switch (part)
            {
                case StatusEmitter emitter:
                    return emitter.statusType == CharacterAfflictions.STATUSTYPE.Hot && emitter.amount > 0f;
                case Peak.StatusFieldBase field:
                    return FieldPositive(field)
                        && (field.statusType == CharacterAfflictions.STATUSTYPE.Hot
                            || (field.additionalStatuses != null
                                && field.additionalStatuses.Exists(one => one != null
                                    && one.statusType == CharacterAfflictions.STATUSTYPE.Hot)));
                case CollisionModifier modifier:
                    return (modifier.statusType == CharacterAfflictions.STATUSTYPE.Hot
                        && modifier.damage > 0f && !modifier.applyPetrify)
                        || (modifier.additionalMods != null
                            && modifier.additionalMods.Exists(one => one != null
                                && one.statusType == CharacterAfflictions.STATUSTYPE.Hot
                                && one.amount > 0f));
                case ClimbModifierSurface surface:
                    return surface.applyStatus && !surface.applyPetrify
                        && surface.statusType == CharacterAfflictions.STATUSTYPE.Hot
                        && surface.statusAmount > 0f;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A field counts when it adds per second, or when it adds nothing per second but a
        /// positive amount on entry. A field with -1 per second and 5 on entry does not count.
        /// </summary>
        private static bool FieldPositive(Peak.StatusFieldBase field) =>
            field.statusAmountPerSecond > 0f
            || (field.statusAmountPerSecond == 0f && field.statusAmountOnEntry > 0f);

        /// <summary>
        /// Shader rank is checked first, then names. A ColorParticle material needs a haze word in
        /// its material name; otherwise the system or its parent (when that parent has at most
        /// RootKids children) must carry a lava or ember name.
        /// </summary>
        private static bool IsFlame(ParticleSystem system)
        {
            var rend = system.GetComponent<ParticleSystemRenderer>();
            var material = rend != null ? rend.sharedMaterial : null;
            var kind = material != null && material.shader != null ? ShaderKind(material.shader) : 0;
            if (kind == 2) return true;                                  // a fire shader
            if (kind == 1 && Matches(material.name, HazeHints)) return true;  // ColorParticle, by material name
            return NameHit(system.transform) || NameHit(Container(system.transform.parent));
        }

        /// <summary>
        /// Ranks a particle shader 2 for fire, 1 for ColorParticle and 0 otherwise, caching the
        /// rank per shader object.
        /// </summary>
        private static int ShaderKind(Shader sh)
        {
            if (ShaderKinds.TryGetValue(sh, out var known)) return known;
            var name = sh.name;
            if (name == FireShader) known = 2;
            else
            {
                known = 0;
                for (var i = 0; i < Exact.Length; i++)
                    if (name == Exact[i]) { known = name == "ColorParticle" ? 1 : 2; break; }
            }
            ShaderKinds[sh] = known;
            return known;
        }

        // a light or sound is fiery by name, or when it sits under a flame's roots
        private static bool Fiery(Transform t)
        {
            // Names are tested on the transform and its parent, and roots on the transform, its
            // parent and its grandparent. A parent with more than RootKids children breaks the
            // chain at that point.
            if (NameHit(t) || NameHit(Container(t.parent))) return true;
            if (FireRoots.Contains(t.GetInstanceID())) return true;
            var up = Container(t.parent);
            if (up != null && FireRoots.Contains(up.GetInstanceID())) return true;
            up = up != null ? Container(up.parent) : null;
            return up != null && FireRoots.Contains(up.GetInstanceID());
        }

        /// <summary>
        /// Marks the flame and up to two container ancestors, stopping at the first one with more
        /// than RootKids children. A light or sound under the same effect root is then found by
        /// Fiery.
        /// </summary>
        private static void MarkRoots(Transform t)
        {
            FireRoots.Add(t.GetInstanceID());
            var up = Container(t.parent);
            if (up == null) return;    // a shared root stays unmarked
            FireRoots.Add(up.GetInstanceID());
            up = Container(up.parent);
            if (up != null) FireRoots.Add(up.GetInstanceID());
        }

        /// <summary>
        /// Returns t only when it has at most RootKids children: 12 children pass, while 13 give
        /// null.
        /// </summary>
        private static Transform Container(Transform t) =>
            t != null && t.childCount <= RootKids ? t : null;

        /// <summary>
        /// Case-insensitive name test, memoized per transform id; a null transform is never a hit.
        /// </summary>
        private static bool NameHit(Transform t)
        {
            if (t == null) return false;
            var id = t.GetInstanceID();
            if (NameHits.TryGetValue(id, out var known)) return known;
            var name = t.name;
            known = Matches(name, LavaNames) || Matches(name, EmberNames);
            NameHits[id] = known;
            return known;
        }

        /// <summary>
        /// Ordinal case-insensitive substring test; the first list word found ends the search.
        /// </summary>
        private static bool Matches(string name, string[] list)
        {
            for (var i = 0; i < list.Length; i++)
                if (name.IndexOf(list[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Records an ember rock material with every color property bright enough to dim. Only
        /// W/Peak_ shaders whose material name carries an ember word qualify. The current colors
        /// become the first restore values, and Apply refreshes them before writing.
        /// </summary>
        private static void JudgeMaterial(Material one)
        {
            if (one.shader == null) return;
            if (!Seen.Add(one.GetInstanceID())) return;
            if (!ShaderKinds.TryGetValue(one.shader, out var kind))
            {
                // W/Peak_ shaders get rank 3 in the shared rank cache, and only rank 3 passes the
                // check below.
                kind = one.shader.name.StartsWith("W/Peak_", StringComparison.Ordinal) ? 3 : 0;
                ShaderKinds[one.shader] = kind;
            }
            if (kind != 3 || !Matches(one.name, EmberNames)) return;
            List<int> keys = null;
            List<Color> was = null;
            // Runs Slots.Length + 2 times: indexes 0 to 8 read the slots, 9 reads CavityGlow and
            // 10 reads Emission, each against its own threshold.
            for (var i = 0; i <= Slots.Length + 1; i++)
            {
                var key = i < Slots.Length ? Slots[i] : i == Slots.Length ? CavityGlow : Emission;
                if (!one.HasProperty(key)) continue;
                var color = one.GetColor(key);
                var over = key == CavityGlow ? OverCavity : key == Emission ? OverEmission : Over;
                if (color.maxColorComponent <= over) continue;
                // The lists are created only on the first bright property, so a material with
                // nothing to dim allocates nothing and is not recorded.
                if (keys == null)
                {
                    keys = new List<int>();
                    was = new List<Color>();
                }
                keys.Add(key);
                was.Add(color);
            }
            if (keys != null)
                Glows.Add(new Glow { Skin = one, Keys = keys.ToArray(), Was = was.ToArray(), Wrote = new Color[keys.Count] });
        }

        // ---- applying while the cold holds ------------------------------

        private static void Apply()
        {
            // Does nothing unless the cold holds. _applied is set before the loops, so Scan and
            // Finish keep applying later finds.
            if (!FinalAscentShockFrost.Holds) return;
            var first = !_applied;
            _applied = true;
            var watts = Quenched.Count;
            var scalars = Darkened.Count;
            var audio = Muted.Count;
            var fired = Converted.Count;
            var skinned = Dimmed.Count;
            // sources the lava package handles itself
            var direct = FinalAscentShockFrost.Claimed;
            // Each loop resumes from its cursor, so calls after the first only handle records
            // appended by later scan steps. Only emissions that are still enabled are switched off
            // and recorded, so Restore never enables one that was off before.
            for (; _flamesDone < Flames.Count; _flamesDone++)
            {
                var system = Flames[_flamesDone];
                if (system == null) continue;
                if (direct.Contains(system)) { _skipClaimed++; continue; }
                var emission = system.emission;
                if (!emission.enabled) continue;
                emission.enabled = false;
                Quenched.Add(system);
            }
            // Lights follow the same rule: only enabled ones are switched off and recorded.
            for (; _lampsDone < Lamps.Count; _lampsDone++)
            {
                var lamp = Lamps[_lampsDone];
                if (lamp == null) continue;
                if (direct.Contains(lamp)) { _skipClaimed++; continue; }
                if (!lamp.enabled) continue;
                lamp.enabled = false;
                Darkened.Add(lamp);
            }
            // Sounds already muted are left out of the record, so Restore will not unmute them.
            for (; _soundsDone < Sounds.Count; _soundsDone++)
            {
                var sound = Sounds[_soundsDone];
                if (sound == null) continue;
                if (direct.Contains(sound)) { _skipClaimed++; continue; }
                if (sound.mute) continue;
                sound.mute = true;
                Muted.Add(sound);
            }
            // Collision modifiers in Silenced are skipped and counted the same way as the lava
            // package's own sources.
            for (; _hotsDone < Hots.Count; _hotsDone++)
            {
                var one = Hots[_hotsDone];
                if (one == null) continue;
                if (direct.Contains(one) || (one is CollisionModifier willed
                    && FinalAscentShockFrost.Silenced.Contains(willed)))
                { _skipClaimed++; continue; }
                // Turn checks heat again at this point and returns null when nothing is hot, so a
                // source that cooled since judging leaves no record.
                if (Turn(one) is Turned turned)
                {
                    turned.Stage = HotStage[_hotsDone];
                    Converted.Add(turned);
                    // ColdSources lists what is currently turned, and Rekindle and Restore each
                    // remove the entries they put back.
                    FinalAscentShockFrost.ColdSources.Add(one);
                }
            }
            // The colors are read again here, overwriting the scan-time values, so Restore returns
            // what the material showed just before dimming; black keeps the alpha.
            for (; _glowsDone < Glows.Count; _glowsDone++)
            {
                var glow = Glows[_glowsDone];
                if (glow.Skin == null) continue;
                for (var i = 0; i < glow.Keys.Length; i++)
                {
                    var was = glow.Skin.GetColor(glow.Keys[i]);
                    var wrote = new Color(0f, 0f, 0f, was.a);
                    glow.Was[i] = was;
                    glow.Skin.SetColor(glow.Keys[i], wrote);
                    glow.Wrote[i] = wrote;
                }
                Dimmed.Add(glow);
            }
            Rekindle();   // a thaw zone's own fire works again
            // Differences from the counts taken on entry, after Rekindle's removals. The first
            // call always logs, while later calls log only when something new went out.
            var fresh = (Quenched.Count - watts) + (Darkened.Count - scalars) + (Muted.Count - audio)
                + (Converted.Count - fired) + (Dimmed.Count - skinned);
            if (first || fresh > 0)
                Plugin.Log.LogInfo(
                    $"{Tag} fire out{(first ? "" : " (late finds)")}: {Quenched.Count - watts} flame(s), " +
                    $"{Darkened.Count - scalars} light(s), {Muted.Count - audio} sound(s), {Converted.Count - fired} hot source(s) " +
                    $"now cold, {Dimmed.Count - skinned} rock material(s) dimmed; {_skipClaimed} left to the lava package" +
                    $"{PerStage()}.");
        }

        // turns a source's heat into cold; null when nothing was turned
        private static Turned Turn(Component one)
        {
            // Re-checks the same heat conditions as HotNow and flips only what is hot now. Main
            // records the primary status and Extra the indexes of flipped entries, so Unturn
            // reverts exactly those.
            var turned = new Turned { Of = one };
            switch (one)
            {
                case StatusEmitter emitter:
                    if (emitter.statusType != CharacterAfflictions.STATUSTYPE.Hot || !(emitter.amount > 0f)) break;
                    emitter.statusType = CharacterAfflictions.STATUSTYPE.Cold;
                    turned.Main = true;
                    break;
                case Peak.StatusFieldBase field:
                    // A field with nothing positive is skipped even if its status is hot, as in
                    // HotNow.
                    if (!FieldPositive(field)) break;
                    if (field.statusType == CharacterAfflictions.STATUSTYPE.Hot)
                    {
                        field.statusType = CharacterAfflictions.STATUSTYPE.Cold;
                        turned.Main = true;
                    }
                    if (field.additionalStatuses == null) break;
                    for (var i = 0; i < field.additionalStatuses.Count; i++)
                    {
                        if (field.additionalStatuses[i] == null
                            || field.additionalStatuses[i].statusType != CharacterAfflictions.STATUSTYPE.Hot) continue;
                        field.additionalStatuses[i].statusType = CharacterAfflictions.STATUSTYPE.Cold;
                        (turned.Extra ??= new()).Add(i);
                    }
                    break;
                case CollisionModifier modifier:
                    // petrify is left alone
                    if (modifier.statusType == CharacterAfflictions.STATUSTYPE.Hot
                        && modifier.damage > 0f && !modifier.applyPetrify)
                    {
                        modifier.statusType = CharacterAfflictions.STATUSTYPE.Cold;
                        turned.Main = true;
                    }
                    if (modifier.additionalMods == null) break;
                    for (var i = 0; i < modifier.additionalMods.Count; i++)
                    {
                        var rider = modifier.additionalMods[i];
                        // A rider is flipped only when hot with a positive amount; the others keep
                        // their status.
                        if (rider == null || rider.statusType != CharacterAfflictions.STATUSTYPE.Hot
                            || rider.amount <= 0f) continue;
                        rider.statusType = CharacterAfflictions.STATUSTYPE.Cold;
                        (turned.Extra ??= new()).Add(i);
                    }
                    break;
                case ClimbModifierSurface surface:
                    if (!(surface.applyStatus && !surface.applyPetrify
                        && surface.statusType == CharacterAfflictions.STATUSTYPE.Hot
                        && surface.statusAmount > 0f)) break;
                    surface.statusType = CharacterAfflictions.STATUSTYPE.Cold;
                    turned.Main = true;
                    break;
            }
            // Null when nothing flipped, so Apply records nothing for this source.
            return turned.Main || turned.Extra != null ? turned : null;
        }

        /// <summary>
        /// Emitters and climb surfaces are set back to Hot unconditionally, because Turn records
        /// them only with Main set. Fields and collision modifiers revert Main and each recorded
        /// index that is still in range and non-null.
        /// </summary>
        private static void Unturn(Turned one)
        {
            switch (one.Of)
            {
                case StatusEmitter emitter:
                    emitter.statusType = CharacterAfflictions.STATUSTYPE.Hot;
                    break;
                case Peak.StatusFieldBase field:
                    if (one.Main) field.statusType = CharacterAfflictions.STATUSTYPE.Hot;
                    if (one.Extra == null || field.additionalStatuses == null) break;
                    foreach (var i in one.Extra)
                        if (i < field.additionalStatuses.Count && field.additionalStatuses[i] != null)
                            field.additionalStatuses[i].statusType = CharacterAfflictions.STATUSTYPE.Hot;
                    break;
                case CollisionModifier modifier:
                    if (one.Main) modifier.statusType = CharacterAfflictions.STATUSTYPE.Hot;
                    if (one.Extra == null || modifier.additionalMods == null) break;
                    foreach (var i in one.Extra)
                        if (i < modifier.additionalMods.Count && modifier.additionalMods[i] != null)
                            modifier.additionalMods[i].statusType = CharacterAfflictions.STATUSTYPE.Hot;
                    break;
                case ClimbModifierSurface surface:
                    surface.statusType = CharacterAfflictions.STATUSTYPE.Hot;
                    break;
            }
        }

        // ---- putting everything back -------------------------------------

        private static void Restore(string why)
        {
            // With no record at all, only the scan is stopped and the apply state reset; Inside
            // and the cursors stay as they are.
            if (Quenched.Count + Darkened.Count + Muted.Count + Converted.Count + Dimmed.Count == 0)
            {
                _applied = false;
                _step = -1;
                DropBatch();
                return;
            }
            var back = 0;
            var unchanged = 0;   // something else changed the value meanwhile and is left alone
            // Emission, light and mute are each undone only while still in the state Apply left
            // them; destroyed entries are skipped and counted nowhere.
            for (var i = 0; i < Quenched.Count; i++)
            {
                var system = Quenched[i];
                if (system == null) continue;
                var emission = system.emission;
                if (emission.enabled) { unchanged++; continue; }
                emission.enabled = true;
                back++;
            }
            for (var i = 0; i < Darkened.Count; i++)
            {
                var lamp = Darkened[i];
                if (lamp == null) continue;
                if (lamp.enabled) { unchanged++; continue; }
                lamp.enabled = true;
                back++;
            }
            for (var i = 0; i < Muted.Count; i++)
            {
                var sound = Muted[i];
                if (sound == null) continue;
                if (!sound.mute) { unchanged++; continue; }
                sound.mute = false;
                back++;
            }
            var put = 0;
            // Turned sources are reverted without a state check, and each leaves ColdSources even
            // when its component was destroyed.
            for (var i = 0; i < Converted.Count; i++)
            {
                var turned = Converted[i];
                if (turned.Of != null)
                {
                    Unturn(turned);
                    put++;
                }
                FinalAscentShockFrost.ColdSources.Remove(turned.Of);
            }
            var norms = 0;
            for (var i = 0; i < Dimmed.Count; i++)
            {
                var glow = Dimmed[i];
                if (glow.Skin == null) continue;
                for (var k = 0; k < glow.Keys.Length; k++)
                {
                    // A key is restored only while the material still shows the black Apply wrote,
                    // within 0.0001 per channel.
                    if (Same(glow.Skin.GetColor(glow.Keys[k]), glow.Wrote[k]))
                        glow.Skin.SetColor(glow.Keys[k], glow.Was[k]);
                    else unchanged++;   // the material moved on
                }
                // Counts materials visited, not keys restored.
                norms++;
            }
            Plugin.Log.LogInfo(
                $"{Tag} fire back ({why}): {back} flame(s)/light(s)/sound(s), {put} hot source(s), " +
                $"{norms} rock material(s); {unchanged} value(s) changed by others and left alone. Hot-stone cold booked " +
                $"{_booked:0.000} in {_bookedCalls} call(s), {_offGrid} off the 0.025 grid.");
            Quenched.Clear();
            Darkened.Clear();
            Muted.Clear();
            Converted.Clear();
            Dimmed.Clear();
            // The cursors jump to the end of each list, so a later Apply in this arming touches
            // only records found after this point and never re-applies these.
            _flamesDone = Flames.Count;
            _lampsDone = Lamps.Count;
            _soundsDone = Sounds.Count;
            _hotsDone = Hots.Count;
            _glowsDone = Glows.Count;
            _applied = false;
            // Any scan in progress stops here, and a half-filled seed is discarded by DropBatch.
            _step = -1;
            DropBatch();
            Inside = 0;
        }

        /// <summary>
        /// Builds the per-stage tail of the Apply log from the four stage lists, counting only
        /// entries Apply has already passed. It is empty when no stages were built or nothing was
        /// counted.
        /// </summary>
        private static string PerStage()
        {
            if (StageTitles.Count == 0) return "";
            var counts = new int[StageTitles.Count];
            Count(counts, Flames, FlameStage, _flamesDone);
            Count(counts, Lamps, LampStage, _lampsDone);
            Count(counts, Sounds, SoundStage, _soundsDone);
            Count(counts, Hots, HotStage, _hotsDone);
            var parts = new List<string>();
            for (var i = 0; i < counts.Length; i++)
                if (counts[i] > 0) parts.Add($"{StageTitles[i]} {counts[i]}");
            return parts.Count > 0 ? "; per stage (candidates): " + string.Join(", ", parts) : "";
        }

        // only the visited prefix counts
        private static void Count<T>(int[] counts, List<T> list, List<int> stages, int upTo)
        {
            // Walks the stage entries up to the cursor; stage -1, meaning no stage, is skipped
            // along with any index past the titles.
            for (var i = 0; i < upTo && i < stages.Count; i++)
            {
                var stage = stages[i];
                if (stage >= 0 && stage < counts.Length) counts[stage]++;
            }
        }

        /// <summary>
        /// Per-channel tolerance of 0.0001, alpha included, so a color that equals what Apply wrote
        /// up to float noise counts as untouched.
        /// </summary>
        private static bool Same(Color a, Color b) =>
            Mathf.Abs(a.r - b.r) < 0.0001f && Mathf.Abs(a.g - b.g) < 0.0001f
            && Mathf.Abs(a.b - b.b) < 0.0001f && Mathf.Abs(a.a - b.a) < 0.0001f;

        // scales cold added to the local player while inside a turned source
        internal static bool Book(CharacterAfflictions who, CharacterAfflictions.STATUSTYPE type, ref float amount)
        {
            // Acts only on positive cold for the local character while Inside is above zero. When
            // the frost is not effective, the amount is zeroed and false is still returned.
            // Otherwise the amount is scaled, so 0.05 with ColdScale 0.5 becomes 0.025, and true
            // is returned.
            if (Inside <= 0 || type != CharacterAfflictions.STATUSTYPE.Cold
                || amount <= 0f || who.character == null || !who.character.IsLocal) return false;
            if (!FinalAscentShockFrost.Effective) { amount = 0f; return false; }
            amount *= FinalAscentShockFrost.ColdScale;
            return true;
        }

        internal static void Booked(float amount)
        {
            // Sums booked cold for the Restore log and counts amounts that are not a multiple of
            // 0.025. For example, 0.05 is 2 steps and lies on the grid, while 0.03 is 1.2 steps,
            // off by 0.2, which is beyond the 0.001 tolerance.
            if (amount <= 0f) return;
            _bookedCalls++;
            _booked += amount;
            var steps = amount / 0.025f;
            if (Mathf.Abs(steps - Mathf.Round(steps)) > 0.001f) _offGrid++;
        }

        /// <summary>
        /// One turned source: Of is the component, Main tells whether its primary status was
        /// flipped, Extra holds the flipped indexes, and Stage is its stage index copied from
        /// HotStage.
        /// </summary>
        private sealed class Turned
        {
            internal Component Of;
            internal bool Main;
            internal List<int> Extra;
            internal int Stage;
        }

        /// <summary>
        /// One ember material: Keys are the property ids to dim, Was holds the colors to restore
        /// and Wrote the black values written, all at matching indexes.
        /// </summary>
        private sealed class Glow
        {
            internal Material Skin;
            internal int[] Keys;
            internal Color[] Was;
            internal Color[] Wrote;
        }

        /// <summary>
        /// Items holds every component of the kind found by the seeding query or spotted since, and
        /// Known keeps it free of duplicates. Picks are the items judged hot, and losing any of
        /// them makes the shelf stale; Seeded marks the shelf complete and servable.
        /// </summary>
        private sealed class Shelf
        {
            internal bool Seeded;
            internal readonly List<Component> Items = new();
            internal readonly HashSet<Component> Known = new();
            internal readonly HashSet<Component> Picks = new();
        }

        /// <summary>
        /// The values matter: Emitters to Climbs must stay contiguous and in shelf order for
        /// ShelfOf and for the range test in Judge.
        /// </summary>
        private enum Kind
        {
            Particles,
            Lights,
            Sounds,
            Emitters,
            Fields,
            Collisions,
            Climbs,
            Embers,
        }
    }
}
