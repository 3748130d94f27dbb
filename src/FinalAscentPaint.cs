/*
 * Keeps the material assignments of a guest's scene in step with the host's. On the host, Snapshot
 * records every MeshRenderer's shared materials before the build steps. CollectSteps then runs a
 * Pass over several frames and lists, in Changed, two kinds of renderer with their scene path and
 * slot/name pairs: renderers created since the snapshot that wear materials their spawner template
 * lacks, and snapshotted renderers whose slot materials changed by bare name. Pack, or PackAhead
 * followed by PackJoin, turns that list into plain or compact text lines. On the guest,
 * BeginApply, then ApplyLine for each line, then EndApply resolve the names through a scene-wide
 * material shelf and write them into the renderers found by path.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Gleicht die Material-Belegung zwischen Host und Gast ab.
    ///
    /// Der Host merkt sich die Materialien vor den Bauschritten und erfasst
    /// danach, welche Renderer anders belegt sind als vorher oder als ihre
    /// Spawner-Vorlage. Diese Liste reist als Zeilen in der Lieferung mit.
    /// Der Gast löst die Material-Namen über ein Namensverzeichnis der Szene
    /// auf und setzt sie auf die gefundenen Renderer.
    /// </summary>
    internal static class FinalAscentPaint
    {
        private const string Tag = "[FinalAscent]";

        // ==========================================================
        // Host
        // ==========================================================

        private static Dictionary<Renderer, Material[]> Before = new Dictionary<Renderer, Material[]>();
        /// <summary>
        /// One entry per changed renderer: the key is its scene path from
        /// FinalAscentDelivery.ScenePathOf, and the value holds the (slot index, bare material
        /// name) pairs that differ. Pass.Check and Pass.Finish fill it, and Pack reads it.
        /// </summary>
        private static List<KeyValuePair<string, List<KeyValuePair<int, string>>>> Changed = new List<KeyValuePair<string, List<KeyValuePair<int, string>>>>();

        /// <summary>
        /// Wurzelname der Klon-Kette, jede Transform-Instanz einmal aufgelöst.
        /// </summary>
        private static Dictionary<int, string> RootNames = new Dictionary<int, string>();
        /// <summary>
        /// Scratch list of the transforms visited by one CloneRootName walk, which all receive the
        /// same cached result afterwards. Because it is a shared static, CloneRootName must not run
        /// on two threads at once.
        /// </summary>
        private static readonly List<Transform> RootWalk = new List<Transform>();

        /// <summary>Material-Namen ohne den Anzeige-Zusatz, je Instanz einmal.</summary>
        private static Dictionary<int, string> BareNames = new Dictionary<int, string>();

        /// <summary>
        /// Gibt die Listen und Namenszwischenspeicher frei, indem sie neu angelegt werden.
        /// </summary>
        internal static void Release()
        {
            // Fresh instances replace the old ones instead of being cleared, so an enumeration
            // already running over the previous Changed keeps its own reference. The guest-side
            // fields are not touched here.
            Changed = new List<KeyValuePair<string, List<KeyValuePair<int, string>>>>();
            Before = new Dictionary<Renderer, Material[]>();
            RootNames = new Dictionary<int, string>();
            BareNames = new Dictionary<int, string>();
        }

        /// <summary>
        /// Start einer neuen Abfahrt: die Momentaufnahme und die Zwischenstände
        /// des Anwendens gehen weg.
        /// </summary>
        /// <param name="records">
        /// Ob auch die Liste der geänderten Renderer und die Namenszwischenspeicher
        /// verworfen werden.
        /// </param>
        internal static void ForgetRun(bool records)
        {
            // With records false only the snapshot is dropped, so Changed from the last collection
            // survives for a later Pack. With true, Release also wipes Changed and both name
            // caches.
            if (records) Release();
            else Before = new Dictionary<Renderer, Material[]>();
            // The guest-side state is reset either way: the shelf is rebuilt on the next Resolve,
            // and unknown names, parsed slot lists and expanded pairs start empty.
            _shelf = null;
            Unknown.Clear();
            SlotsByValue.Clear();
            Expanded.Clear();
        }

        /// <summary>
        /// Genau ein Renderer wird aufgeräumt und fällt aus der Momentaufnahme.
        /// </summary>
        internal static void Forget(Renderer one)
        {
            // Once removed, the renderer is no longer compared by Pass.Finish, and Pass.Check no
            // longer skips it as pre-existing, so it is judged against its template instead.
            Before.Remove(one);
        }

        /// <summary>Merkt die Materialfarben vor dem Nachbau.</summary>
        internal static void Snapshot()
        {
            // Changed is cleared too, so every snapshot starts a new collection. The stored arrays
            // are what sharedMaterials returns at this moment, and Finish compares them slot by
            // slot with arrays read later.
            Before.Clear();
            Changed.Clear();
            foreach (MeshRenderer one in Object.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (one == null) continue;
                Before[one] = one.sharedMaterials;
            }
            Plugin.Detail($"{Tag}   Paint: {Before.Count} renderers snapshotted before the steps.");
        }

        /// <summary>
        /// Material-Namen ausschließlich aus den Spawner-Vorlagen ("Prefabs.props"),
        /// je Vorlagenname einmal.
        /// </summary>
        private static Dictionary<string, HashSet<string>> PrefabPaint()
        {
            // Keyed by template GameObject name; when several spawners list templates of the same
            // name, only the first one met is read. Each set holds the bare names of all materials
            // on all renderers of the template, inactive children included.
            Dictionary<string, HashSet<string>> templates = new Dictionary<string, HashSet<string>>();
            foreach (PropSpawner spawner in Object.FindObjectsByType<PropSpawner>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (spawner == null || spawner.props == null) continue;
                foreach (GameObject template in spawner.props)
                {
                    if (template == null || templates.ContainsKey(template.name)) continue;
                    HashSet<string> names = new HashSet<string>();
                    foreach (Renderer one in template.GetComponentsInChildren<Renderer>(true))
                    {
                        if (one == null) continue;
                        foreach (Material m in one.sharedMaterials)
                        {
                            if (m != null) names.Add(Bare(m));
                        }
                    }
                    templates[template.name] = names;
                }
            }
            return templates;
        }

        /// <summary>
        /// Wurzel einer Klon-Kette: der Name des nächsten Vorfahren, der auf
        /// "(Clone)" endet, ohne diesen Zusatz. Je Transform-Instanz wird das
        /// Ergebnis nur einmal ermittelt.
        /// </summary>
        private static string CloneRootName(Transform leaf)
        {
            // Walks upward from leaf until it meets a cached transform or a name ending in
            // "(Clone)", remembering each transform passed so the whole chain gets the answer.
            // Example: leaf Branch under Jungle_Willow_Big(Clone) yields Jungle_Willow_Big, with 7
            // characters cut off, and both Branch and the clone cache it. If no ancestor matches,
            // null is cached for every transform on the path, so later lookups return null at
            // once.
            RootWalk.Clear();
            string root = null;
            for (Transform up = leaf; up != null; up = up.parent)
            {
                if (RootNames.TryGetValue(up.GetInstanceID(), out string cached))
                {
                    root = cached;
                    break;
                }
                RootWalk.Add(up);
                string at = up.name;
                if (at.EndsWith("(Clone)", System.StringComparison.Ordinal))
                {
                    root = at.Substring(0, at.Length - 7);
                    break;
                }
            }
            foreach (Transform walked in RootWalk) RootNames[walked.GetInstanceID()] = root;
            return root;
        }

        /// <summary>
        /// Nach den Bauschritten: welche Renderer anders gefärbt sind als nach
        /// der Erstellung oder als ihre Vorlage - und wie.
        /// Zeitgescheibt über mehrere Bilder.
        /// </summary>
        internal static IEnumerator<object> CollectSteps()
        {
            // Changed is cleared up front, so a run without a snapshot ends with an empty list
            // rather than old rows.
            Changed.Clear();
            if (Before.Count == 0) yield break;

            Pass pass = null;
            // Naming(true) and Naming(false) bracket the whole scan. Because the closing call and
            // the cache clears sit in finally, they also run when the coroutine is disposed before
            // it finishes.
            FinalAscentDelivery.Naming(true);
            try
            {
                pass = Guard("prepare", () => new Pass());
                // The loop ends when all renderers are scanned, when building the Pass failed
                // (null) or when a Step threw (false). Between slices FinalAscentKeepAlive is
                // ticked and one frame is yielded; no extra frame is spent after the last slice.
                while (pass != null && !pass.Done)
                {
                    if (!Guard("props", () => pass.Step(CollectSliceMs))) break;
                    if (!pass.Done)
                    {
                        FinalAscentKeepAlive.Tick();
                        yield return null;
                    }
                }
                // Finish also runs after a failed Step and then compares the snapshot alongside
                // whatever Check had collected up to that point.
                if (pass != null) Guard("versions", () => pass.Finish());
            }
            finally
            {
                FinalAscentDelivery.Naming(false);
                BareNames.Clear();
                RootNames.Clear();
            }
        }

        /// <summary>
        /// Runs one phase and turns an exception into a logged error plus null, which CollectSteps
        /// reads as a failed preparation.
        /// </summary>
        private static T Guard<T>(string part, System.Func<T> run) where T : class
        {
            try { return run(); }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"{Tag} Paint collect ({part}) failed: {e}");
                return null;
            }
        }

        /// <summary>
        /// Boolean variant: a throw becomes false, which stops the slice loop or leaves the result
        /// of Finish as false.
        /// </summary>
        private static bool Guard(string part, System.Func<bool> run)
        {
            try { return run(); }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"{Tag} Paint collect ({part}) failed: {e}");
                return false;
            }
        }

        /// <summary>
        /// Time budget per frame for Pass.Step. The clock is read only every 256 renderers, so a
        /// slice can run somewhat past it.
        /// </summary>
        private const double CollectSliceMs = 40.0;

        /// <summary>
        /// Guest counters for one apply: renderers whose materials were written, and paths that had
        /// no transform or no Renderer. BeginApply resets them and EndApply reports them.
        /// </summary>
        private static int _painted;
        private static int _missing;

        /// <summary>
        /// Ein Scheibendurchlauf: Vorlagen, Renderer-Filter, Vergleich mit der
        /// Momentaufnahme.
        /// </summary>
        private sealed class Pass
        {
            private readonly Dictionary<string, HashSet<string>> _fromPrefab;
            private readonly MeshRenderer[] _all;
            private readonly Transform _camp;
            /// <summary>
            /// Milliseconds spent in PrefabPaint, read from _watch right after it. _scanMs, by
            /// contrast, sums only time inside Step and leaves out the frames in between.
            /// </summary>
            private readonly long _templates;
            private double _scanMs;
            private int _at;
            private int _frames;
            /// <summary>
            /// _slots counts changed slot entries from both Check and Finish, while _spawned counts
            /// only the renderers that Check added.
            /// </summary>
            private int _slots;
            private int _spawned;

            private readonly Stopwatch _watch = Stopwatch.StartNew();

            /// <summary>
            /// True at once for a scene without MeshRenderers, so CollectSteps goes straight to
            /// Finish.
            /// </summary>
            internal bool Done => _at >= _all.Length;

            internal Pass()
            {
                _fromPrefab = PrefabPaint();
                _templates = _watch.ElapsedMilliseconds;
                // The renderer list is fixed here, so renderers created after construction are not
                // scanned.
                _all = Object.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                _camp = FinalAscentStartCamp.Holder;
            }

            internal bool Step(double budgetMs)
            {
                Stopwatch sw = Stopwatch.StartNew();
                _frames++;
                while (_at < _all.Length)
                {
                    Check(_all[_at++]);
                    // The mask reads the clock only when _at is a multiple of 256. Example: with
                    // 1000 renderers, a slow slice can stop at 256, 512 or 768 at the earliest,
                    // and the rest continues next frame.
                    if ((_at & 0xFF) == 0 && sw.Elapsed.TotalMilliseconds >= budgetMs) break;
                }
                _scanMs += sw.Elapsed.TotalMilliseconds;
                return true;
            }

            private void Check(MeshRenderer one)
            {
                // Only renderers missing from the snapshot are judged here, meaning those created
                // during the steps or dropped via Forget; snapshotted ones go through Finish. Also
                // skipped: no clone ancestor, a root name without a template or with an empty set,
                // parts under the start camp, and parts that FinalAscentStartCamp.OnFoot accepts.
                if (one == null || Before.ContainsKey(one)) return;
                string root = CloneRootName(one.transform);
                if (root == null || !_fromPrefab.TryGetValue(root, out HashSet<string> names) || names.Count == 0) return;
                if (OnStartCamp(one.transform, _camp)) return;
                if (FinalAscentStartCamp.OnFoot(one.transform)) return;

                Material[] now = one.sharedMaterials;
                List<KeyValuePair<int, string>> slots = null;
                // Each non-null slot whose bare name is absent from the template's set is recorded
                // with its index, and names containing Colorblind in any case are ignored.
                // Example: template set {Leaves, Bark} and current [Bark, LeavesAutumn] record
                // only (1, LeavesAutumn).
                for (int k = 0; k < now.Length; k++)
                {
                    if (now[k] == null) continue;
                    string bare = Bare(now[k]);
                    if (names.Contains(bare)) continue;
                    if (bare.IndexOf("Colorblind", System.StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (slots == null) slots = new List<KeyValuePair<int, string>>(2);
                    slots.Add(new KeyValuePair<int, string>(k, bare));
                    _slots++;
                }
                if (slots == null) return;
                _spawned++;
                Changed.Add(new KeyValuePair<string, List<KeyValuePair<int, string>>>(FinalAscentDelivery.ScenePathOf(one.transform), slots));
            }

            internal bool Finish()
            {
                Plugin.Log.LogInfo($"{Tag} Prop paint: {_spawned} renderers wear a material " +
                    $"their template does not know ({_fromPrefab.Count} templates checked; " +
                    $"templates {_templates} ms, {_all.Length} renderers scanned in {_scanMs:F0} ms " +
                    $"over {_frames} frame(s)).");

                Stopwatch mch = Stopwatch.StartNew();
                // Compares every snapshotted renderer that still exists, except those under the
                // start camp, slot by slot up to the shorter of the two arrays; slots past that
                // length are not looked at.
                foreach (KeyValuePair<Renderer, Material[]> pair in Before)
                {
                    Renderer renderer = pair.Key;
                    if (renderer == null) continue;
                    if (OnStartCamp(renderer.transform, _camp)) continue;
                    Material[] was = pair.Value;
                    Material[] now = renderer.sharedMaterials;
                    List<KeyValuePair<int, string>> slots = null;
                    int count = Mathf.Min(was != null ? was.Length : 0, now != null ? now.Length : 0);
                    for (int k = 0; k < count; k++)
                    {
                        // A slot counts only if the reference changed, the new material exists,
                        // neither side is a colorblind variant and the bare names differ. So a
                        // swap from Rock to Rock (Instance) is not sent. The recorded value is the
                        // new bare name.
                        if (was[k] == now[k]) continue;
                        if (now[k] == null) continue;
                        if (now[k].name.IndexOf("Colorblind", System.StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        if (was[k] != null && was[k].name.IndexOf("Colorblind", System.StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        if (Bare(was[k]) == Bare(now[k])) continue;
                        if (slots == null) slots = new List<KeyValuePair<int, string>>(2);
                        slots.Add(new KeyValuePair<int, string>(k, Bare(now[k])));
                        _slots++;
                    }
                    if (slots == null) continue;
                    Changed.Add(new KeyValuePair<string, List<KeyValuePair<int, string>>>(
                        FinalAscentDelivery.ScenePathOf(renderer.transform), slots));
                }
                // The snapshot is emptied after use, so a second Finish would have nothing to
                // compare. Changed stays for Pack.
                Before.Clear();

                Plugin.Log.LogInfo($"{Tag} Version paint: {Changed.Count} renderers with {_slots} " +
                    $"changed materials - these now travel in the island package. Without them the " +
                    $"guest keeps the default colors, because the material steps run only on the " +
                    $"host. Snapshot compare {mch.ElapsedMilliseconds} ms.");
                return true;
            }
        }

        /// <summary>
        /// Ergebnis der nebenläufigen Vorarbeit zum Aufbau.
        /// Siehe Pack.
        /// </summary>
        internal sealed class Ahead
        {
            /// <summary>
            /// Work yields the renderer count from Pack, Text receives the lines, Note holds the
            /// compact summary or null, and Ms the task's own packing time. All of it is read
            /// through PackJoin after Work has ended.
            /// </summary>
            internal Task<int> Work;
            internal StringBuilder Text = new StringBuilder();
            internal string Note;
            internal long Ms;
        }

        /// <summary>Packt die Liste geänderter Renderer nebenläufig in Zeilen.</summary>
        /// <remarks>
        /// Reines Programm: keine Szene, kein MonoBehaviour.
        /// </remarks>
        internal static Ahead PackAhead()
        {
            Ahead a = new Ahead();
            // Compact is read on the calling thread and passed in, so the task does not evaluate
            // FinalAscentBuilder or FinalAscentChain. Pack reads Changed while running, so Changed
            // must not be altered until PackJoin returns.
            bool compact = Compact;
            a.Work = Task.Run(() =>
            {
                Stopwatch w = Stopwatch.StartNew();
                int n = Pack(a.Text, compact, out a.Note);
                a.Ms = w.ElapsedMilliseconds;
                return n;
            });
            return a;
        }

        /// <param name="waitedMs">Wartezeit im Main-Takt.</param>
        /// <param name="workMs">Eigene Rechenzeit.</param>
        internal static int PackJoin(Ahead a, StringBuilder text, out long waitedMs, out long workMs)
        {
            Stopwatch join = Stopwatch.StartNew();
            int lines;
            string note;
            // Waits in 100 ms slices and ticks FinalAscentKeepAlive between them, blocking the
            // calling thread until the task ends.
            try
            {
                while (!a.Work.Wait(100)) FinalAscentKeepAlive.Tick();
                lines = a.Work.Result;
                note = a.Note;
                text.Append(a.Text);
                // The builder is let go once its contents have been copied into text.
                a.Text = null;
                workMs = a.Ms;
            }
            catch (System.Exception e)
            {
                // Any failure, including an exception surfacing from Wait or Result, falls back to
                // packing synchronously here with Compact read anew. waitedMs then includes this
                // work.
                Plugin.Log.LogWarning($"{Tag} Paint rows off the main thread failed " +
                    $"({e.GetBaseException().Message}) - packed here.");
                Stopwatch all = Stopwatch.StartNew();
                lines = Pack(text, Compact, out note);
                workMs = all.ElapsedMilliseconds;
            }
            waitedMs = join.ElapsedMilliseconds;
            if (note != null) Plugin.Log.LogInfo(note);
            return lines;
        }

        /// <summary>
        /// The compact form is used only when requested and something changed. Otherwise there is
        /// one line per entry: for example, path A/B with slots (0, Bark) and (2, Moss) gives
        /// %A/B|0:Bark|2:Moss followed by a newline. Both forms return the number of renderers, not
        /// of text lines.
        /// </summary>
        private static int Pack(StringBuilder text, bool compact, out string note)
        {
            note = null;
            if (compact && Changed.Count > 0)
            {
                note = PackCompact(text);
                return Changed.Count;
            }
            foreach (KeyValuePair<string, List<KeyValuePair<int, string>>> entry in Changed)
            {
                text.Append('%').Append(entry.Key);
                foreach (KeyValuePair<int, string> slot in entry.Value)
                    text.Append('|').Append(slot.Key).Append(':').Append(Safe(slot.Value));
                text.Append('\n');
            }
            return Changed.Count;
        }

        private static string PackCompact(StringBuilder text)
        {
            Stopwatch w = Stopwatch.StartNew();
            int start = text.Length;
            // Builds for each renderer the same index:name tail as the plain form, without a
            // leading bar, and hands the (path, tail) rows to FinalAscentPaintRows.Encode, which
            // writes into text. The note reports Encode's counts and the characters added since
            // start, in units of 1024 rounded down.
            List<KeyValuePair<string, string>> rows = new List<KeyValuePair<string, string>>(Changed.Count);
            StringBuilder tail = new StringBuilder(64);
            foreach (KeyValuePair<string, List<KeyValuePair<int, string>>> entry in Changed)
            {
                tail.Length = 0;
                foreach (KeyValuePair<int, string> slot in entry.Value)
                {
                    if (tail.Length > 0) tail.Append('|');
                    tail.Append(slot.Key).Append(':').Append(Safe(slot.Value));
                }
                rows.Add(new KeyValuePair<string, string>(entry.Key, tail.ToString()));
            }
            FinalAscentPaintRows.Counts counts = FinalAscentPaintRows.Encode(rows, text);
            return $"{Tag} Paint rows (compact): {counts.Rows} renderers as {counts.Values} values, " +
                $"{counts.Patterns} patterns, {counts.Groups} groups, " +
                $"{counts.Parents} instance rows, {counts.Plain} plain rows; " +
                $"{(text.Length - start) / 1024} K chars in {w.ElapsedMilliseconds} ms.";
        }

        /// <summary>
        /// Keeps names from breaking the row syntax: bars and colons become underscores, newlines
        /// become spaces, and null or empty names become "-". Example: a|b:c becomes a_b_c, and the
        /// guest looks up the altered name as given.
        /// </summary>
        private static string Safe(string name)
        {
            if (string.IsNullOrEmpty(name)) return "-";
            return name.Replace('|', '_').Replace(':', '_').Replace('\n', ' ');
        }

        // ---------------------------------------------------------- diagnostics
        // Nur mit Plugin.Diagnosing: zeigt, welches Material einige Vorlagen tragen.
        internal static void ProbeVariantPrefabs()
        {
            // Logs, for the five listed template names, the bare name of the first renderer's
            // sharedMaterial in the template (inactive children included), or "-" if there is
            // none. A template listed by several spawners is logged once per spawner.
            if (!Plugin.Diagnosing) return;
            string[] probed = { "Jungle_Willow_Big", "Jungle_PalmTree_Crook", "berrybush Variant", "Jungle_Thorns", "RockFinal" };
            Plugin.Detail($"{Tag} TEMPLATE PROBE (role: " + (PhotonNetwork.IsMasterClient ? "HOST" : "GUEST") + ")");
            foreach (PropSpawner spawner in Object.FindObjectsByType<PropSpawner>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (spawner == null || spawner.props == null) continue;
                foreach (GameObject template in spawner.props)
                {
                    if (template == null) continue;
                    string name = template.name;
                    bool wanted = false;
                    foreach (string one in probed)
                    {
                        if (name == one) { wanted = true; break; }
                    }
                    if (!wanted) continue;
                    string material = "-";
                    Renderer renderer = template.GetComponentInChildren<Renderer>(true);
                    if (renderer != null && renderer.sharedMaterial != null) material = Bare(renderer.sharedMaterial);
                    Plugin.Detail($"{Tag}   '{name}' -> material '{material}', spawner " +
                        FinalAscentDelivery.ScenePathOf(spawner.transform));
                }
            }
        }

        // ==========================================================
        // Gast
        // ==========================================================

        private static readonly HashSet<string> Unknown = new HashSet<string>();

        /// <summary>
        /// Reader for compact lines. It is replaced with a fresh instance for each apply, so state
        /// from one delivery does not reach the next.
        /// </summary>
        private static FinalAscentPaintRows.Reader _rows = new FinalAscentPaintRows.Reader();
        /// <summary>
        /// Holds the slot list parsed from one packed value's tail, keyed by that value, so
        /// renderers that share a value parse it only once.
        /// </summary>
        private static readonly Dictionary<int, List<KeyValuePair<int, string>>> SlotsByValue = new Dictionary<int, List<KeyValuePair<int, string>>>();
        /// <summary>
        /// Scratch output of _rows.Read: the (path, value) pairs of one line.
        /// </summary>
        private static readonly List<KeyValuePair<string, int>> Expanded = new List<KeyValuePair<string, int>>();

        /// <summary>
        /// Beginnt das Anwenden einer Lieferung: Zähler und Zwischenstände neu.
        /// </summary>
        internal static void BeginApply()
        {
            // Must be paired with EndApply, which calls Finding(false) to close what Finding(true)
            // opens here.
            FinalAscentDelivery.Finding(true);
            _painted = 0;
            _missing = 0;
            Unknown.Clear();
            _shelf = null;
            _rows = new FinalAscentPaintRows.Reader();
            SlotsByValue.Clear();
        }

        /// <summary>Eine Zeile der Lieferung anwenden; liefert die Zahl der Renderer-Zeilen.</summary>
        internal static int ApplyLine(string line)
        {
            Expanded.Clear();
            // When the reader accepts the line, every expanded (path, value) pair is applied and
            // the number of pairs is returned. A value whose tail is null yields an empty slot
            // list, so its renderer is looked up but left unchanged.
            if (_rows.Read(line, Expanded))
            {
                // Jeder gepackte Wert wird genau einmal in Slots aufgelöst.
                foreach (KeyValuePair<string, int> one in Expanded)
                {
                    if (!SlotsByValue.TryGetValue(one.Value, out List<KeyValuePair<int, string>> entry))
                    {
                        string tails = _rows.TailOf(one.Value);
                        entry = tails != null ? Slots(tails.Split('|'), 0)
                            : new List<KeyValuePair<int, string>>();
                        SlotsByValue[one.Value] = entry;
                    }
                    ApplyTo(one.Key, entry);
                }
                return Expanded.Count;
            }

            // Otherwise the line is taken in the plain form: the first bar-separated field is the
            // path and the rest are index:name pairs. A line without any bar changes nothing but
            // still counts as one.
            string[] f = line.Split('|');
            if (f.Length < 2) return 1;
            ApplyTo(f[0], Slots(f, 1));
            return 1;
        }

        /// <summary>
        /// Fields without a colon, starting with one, or with a non-integer index are dropped.
        /// Example: 2:Moss gives (2, Moss), since the name is everything after the first colon.
        /// </summary>
        private static List<KeyValuePair<int, string>> Slots(string[] f, int from)
        {
            List<KeyValuePair<int, string>> slots = new List<KeyValuePair<int, string>>(f.Length - from);
            for (int k = from; k < f.Length; k++)
            {
                int colon = f[k].IndexOf(':');
                if (colon <= 0) continue;
                if (int.TryParse(f[k].Substring(0, colon), out int idx))
                    slots.Add(new KeyValuePair<int, string>(idx, f[k].Substring(colon + 1)));
            }
            return slots;
        }

        private static void ApplyTo(string path, List<KeyValuePair<int, string>> slots)
        {
            // Uses the first Renderer on the transform at that path. Indexes outside its current
            // material array are ignored, and names the shelf cannot resolve go into Unknown.
            Transform t = FinalAscentDelivery.FindByPathCached(path);
            if (t == null) { _missing++; return; }
            Renderer r = t.GetComponent<Renderer>();
            if (r == null) { _missing++; return; }
            Material[] m = r.sharedMaterials;
            bool dirty = false;
            foreach (KeyValuePair<int, string> slot in slots)
            {
                int k = slot.Key;
                if (k < 0 || k >= m.Length) continue;
                Material next = Resolve(slot.Value);
                if (next == null) { Unknown.Add(slot.Value); continue; }
                if (m[k] == next) continue;
                m[k] = next;
                dirty = true;
            }
            // The array is assigned back as a whole only if some slot really differs, and the
            // renderer counts once in _painted however many slots changed.
            if (dirty)
            {
                r.sharedMaterials = m;
                _painted++;
            }
        }

        /// <summary>Namensverzeichnis der Szenen-Materialien, je Durchlauf einmal.</summary>
        private static Dictionary<string, Material> _shelf;

        /// <summary>
        /// Resets the per-apply state in every case, but writes the log only when lines were
        /// applied. Up to four unknown names are listed, in the set's enumeration order.
        /// </summary>
        internal static void EndApply(int lines)
        {
            FinalAscentDelivery.Finding(false);
            _shelf = null;
            _rows = new FinalAscentPaintRows.Reader();
            SlotsByValue.Clear();
            Expanded.Clear();
            if (lines == 0) return;
            Plugin.Log.LogInfo($"{Tag} Paint from the image: {_painted} of {lines} renderers " +
                $"recolored, {_missing} not found" +
                (Unknown.Count > 0
                    ? $", {Unknown.Count} unknown materials ({string.Join(", ", new List<string>(Unknown).ToArray(), 0, Mathf.Min(4, Unknown.Count))})."
                    : "."));
            if (Unknown.Count > 0)
                Plugin.Log.LogWarning($"{Tag} Unknown materials mean: the host assigned " +
                    "something that occurs nowhere in this scene. Then the shelf is missing a " +
                    "source - look in FinalAscentPaint.Shelf().");
        }

        private static Material Resolve(string name)
        {
            // The shelf is built lazily on first use in each apply. Example: the host sends Moss,
            // and if the shelf holds only Moss (Instance), that material is returned. Null means
            // the name is unknown.
            if (_shelf == null) _shelf = Shelf();
            if (_shelf.TryGetValue(name, out Material direct)) return direct;
            // Der Host schreibt den blanken Namen; liegt hier nur die Kopie
            // "(Instance)" vor, wird diese genommen.
            if (_shelf.TryGetValue(name + " (Instance)", out Material instance)) return instance;
            return null;
        }

        /// <summary>
        /// Alle Material-Herkünfte, in dieser Reihenfolge:
        ///   - Theme-Listen aller ChildMaterialSwapper.
        ///   - RockMaterialSwapper mit ihrem Material, auch unter dem blanken Namen.
        ///   - Renderer der Szene, mit vollem und blankem Namen.
        ///   - Alle im Speicher liegenden Materialien (Resources.FindObjectsOfTypeAll).
        /// </summary>
        private static Dictionary<string, Material> Shelf()
        {
            // Name kollidierend zwischen verschiedenen Instanzen: erste gewinnt.
            Dictionary<string, Material> shelf = new Dictionary<string, Material>();
            // Sources are added by priority and a name already present is never overwritten, so a
            // theme material beats a placed or in-memory one of the same name. Bare aliases are
            // added for rock, renderer and memory materials, but not for theme materials.
            int themes = 0;

            foreach (ChildMaterialSwapper swapper in Object.FindObjectsByType<ChildMaterialSwapper>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (swapper == null || swapper.themes == null) continue;
                foreach (ThemeWithRarity theme in swapper.themes)
                {
                    if (theme == null || theme.mats == null) continue;
                    themes++;
                    foreach (Material m in theme.mats)
                    {
                        if (m == null || shelf.ContainsKey(m.name)) continue;
                        shelf[m.name] = m;
                    }
                }
            }

            int rockSwaps = 0;
            foreach (RockMaterialSwapper swapper in Object.FindObjectsByType<RockMaterialSwapper>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (swapper == null || swapper.mat == null) continue;
                rockSwaps++;
                if (!shelf.ContainsKey(swapper.mat.name)) shelf[swapper.mat.name] = swapper.mat;
                string bare = Bare(swapper.mat);
                if (!shelf.ContainsKey(bare)) shelf[bare] = swapper.mat;
            }

            // ncs and fromMemory count only new full names, not the bare aliases added next to
            // them.
            int ncs = 0;
            foreach (MeshRenderer one in Object.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (one == null) continue;
                foreach (Material m in one.sharedMaterials)
                {
                    if (m == null) continue;
                    if (!shelf.ContainsKey(m.name)) { shelf[m.name] = m; ncs++; }
                    string bare = Bare(m);
                    if (!shelf.ContainsKey(bare)) shelf[bare] = m;
                }
            }

            int fromMemory = 0;
            // Resources.FindObjectsOfTypeAll also returns loaded materials that no scene object
            // uses.
            foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (m == null) continue;
                string bare = Bare(m);
                if (!shelf.ContainsKey(m.name)) { shelf[m.name] = m; fromMemory++; }
                if (!shelf.ContainsKey(bare)) shelf[bare] = m;
            }

            Plugin.Detail($"{Tag}   Material shelf: {shelf.Count} names ({themes} themes " +
                $"checked, {rockSwaps} rock painters, {ncs} from placed " +
                $"renderers, {fromMemory} more from memory).");
            return shelf;
        }

        private static string Bare(Material m)
        {
            // Removes every " (Instance)" occurrence, so Leaves (Instance) (Instance) becomes
            // Leaves, and null gives "-". Results are cached by instance ID in BareNames, which
            // both the host and guest paths use.
            if (m == null) return "-";
            int key = m.GetInstanceID();
            if (!BareNames.TryGetValue(key, out string name))
            {
                name = m.name.Replace(" (Instance)", string.Empty);
                BareNames[key] = name;
            }
            return name;
        }

        /// <summary>
        /// Liegt der Teil unter dem Start-Camp? Ohne Start-Camp nie.
        /// </summary>
        private static bool OnStartCamp(Transform part, Transform camp)
        {
            // IsChildOf is also true for the camp transform itself.
            return camp != null && part.IsChildOf(camp);
        }

        /// <summary>
        /// Kompakte Weitergabe: nur beim Kettenbau mit vorhandener Skalierung des Laufs.
        /// </summary>
        private static bool Compact => FinalAscentBuilder.ChainBuild
            && FinalAscentChain.HasScale(FinalAscentChain.Run);
    }
}
