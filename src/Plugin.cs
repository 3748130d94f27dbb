using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
// Giant blocks: chain blocks at 300 % or more.
//
// Spawners inside a giant block that hand out no items give up after 200
// failed tries instead of 1500 (FinalAscentGiantCutoff). While the
// immediate props of a giant block are spawned, the colliders of every
// other root that is not one of its near roots are switched off, and
// switched on again when the pass ends.
static class FinalAscentGiants
{
const string Tag = "[FinalAscent]";

// a block from 300 % up counts as giant
internal const int From = 300;

// the drop cutoff, in failed tries
internal const int GiveUpAfter = 200;
internal const int Vanilla = 1500;

static readonly System.Collections.Generic.Dictionary<int, bool> Roots =
    new System.Collections.Generic.Dictionary<int, bool>(); // block root instance id -> giant

static readonly System.Collections.Generic.Dictionary<int, string> Labels =
    new System.Collections.Generic.Dictionary<int, string>(); // root instance id -> slot label

static readonly System.Collections.Generic.List<Transform> RootList =
    new System.Collections.Generic.List<Transform>();

static bool _cutoff;
static bool _isolate;
static bool _pass; // immediates are running: isolate per root
static PropSpawner _last;
static int _lastLimit = Vanilla;
static long _giantTries;
static int _gaveUp;
static readonly System.Collections.Generic.Dictionary<int, bool> Items =
    new System.Collections.Generic.Dictionary<int, bool>(); // spawner instance id -> hands out items
static int _exempt;

// immediate-pass isolation
static readonly System.Collections.Generic.Dictionary<Transform,
    System.Collections.Generic.List<Collider>> Off =
    new System.Collections.Generic.Dictionary<Transform,
        System.Collections.Generic.List<Collider>>();
static readonly System.Collections.Generic.Dictionary<Transform,
    System.Collections.Generic.HashSet<Transform>> Keep =
    new System.Collections.Generic.Dictionary<Transform,
        System.Collections.Generic.HashSet<Transform>>();
static Transform _alone;
static int _switches;
static long _toggled;
static double _switchMs;
const float NearReach = 100f;

internal static bool IsGiant(int percent) => percent >= From;

internal static bool Any(System.Collections.Generic.IList<ChainBlock> run)
{
    if (run == null) return false;
    foreach (var b in run) if (IsGiant(b.Percent)) return true;
    return false;
}

// true when a buildprobe.txt switch changed this map: it is a
// measurement of the same code, and it must stay out of the store
internal static bool ProbeChanged { get; private set; }

// end any leftovers of a failed attempt, recompute from the mirror
internal static void Begin()
{
    // Clears state and turns colliders back on if a failed build left isolation active.
    End(log: false);
    ProbeChanged = false;
    // With no giant block, _cutoff and _isolate stay false, so every spawner keeps 1500 and no
    // colliders are touched.
    if (!FinalAscentBuilder.ChainBuild || !Any(FinalAscentChain.Run)) return;
    foreach (var c in FinalAscentChain.Instances)
    {
        if (c?.Root == null) continue;
        var t = c.Root.transform;
        int id = t.GetInstanceID();
        bool giant = IsGiant(c.Percent);
        // Several chain slots can share one root. The root is giant if any of its slots is, and
        // its label gathers the slot numbers, e.g. indexes 1 and 4 give "slot 2+5".
        if (Roots.TryGetValue(id, out bool was)) { Roots[id] = was || giant; Labels[id] += $"+{c.Index + 1}"; continue; }
        Roots[id] = giant;
        Labels[id] = $"slot {c.Index + 1}";
        RootList.Add(t);
    }
    _cutoff = !FinalAscentBuildProbe.Says("nocutoff");
    _isolate = !FinalAscentBuildProbe.Says("noisolate");
    int giants = 0; foreach (bool g in Roots.Values) giants += g ? 1 : 0;
    Plugin.Log.LogInfo($"{Tag} Giant blocks: {giants} of {Roots.Count} roots at {From} % or more - spawner cutoff " +
        (_cutoff ? $"{GiveUpAfter} tries" : "OFF (probe)") + ", collider isolation " +
        (_isolate ? "on" : "OFF (probe)") + ".");
    if (!_cutoff || !_isolate)
    {
        ProbeChanged = true;
        Plugin.Log.LogWarning("[FinalAscent] Giant switches changed by buildprobe.txt: this map differs from a normal build of the same code (measurement only) and is not saved to the map store.");
    }
}

internal static void End(bool log = true)
{
    // Must run before RootList is cleared, since EnableAll walks it.
    Unisolate();
    if (log && Roots.Count > 0)
        Plugin.Log.LogInfo($"{Tag} Giant blocks done: {_gaveUp} props dropped after {GiveUpAfter} failed tries, " +
            $"{_giantTries} tries in giant spawners, {_exempt} item spawner(s) kept vanilla's {Vanilla}; isolation " +
            $"{_switches} switches, {_toggled} collider toggles in {_switchMs:F0} ms.");
    Roots.Clear(); Keep.Clear(); Labels.Clear(); RootList.Clear();
    _cutoff = false; _isolate = false; _last = null; _lastLimit = Vanilla;
    _giantTries = 0; _gaveUp = 0; Items.Clear(); _exempt = 0;
    _switches = 0; _toggled = 0; _switchMs = 0;
}

// the block root this transform belongs to, and whether it is a giant
static Transform RootOf(Transform member, out bool giant)
{
    giant = false;
    for (var t = member; t != null; t = t.parent)
        if (Roots.TryGetValue(t.GetInstanceID(), out giant)) return t;
    return null;
}

// called on each try: the cutoff for the current spawner (memoized),
// counting the tries made under a giant cutoff
internal static int Consecutive(PropSpawner spawner)
{
    if (!_cutoff || spawner == null) return Vanilla;
    // The memo is keyed on the spawner reference, so RootOf and the item check run once per
    // spawner run, not per try.
    if (!ReferenceEquals(spawner, _last)) { _last = spawner; _lastLimit = LimitOf(spawner); }
    if (_lastLimit != Vanilla) _giantTries++;
    return _lastLimit;
}

// called after the retry loop: did giant cutoffs end the run
internal static int Reached(int attempts, PropSpawner spawner)
{
    if (!_cutoff || spawner == null) return Vanilla;
    int limit = ReferenceEquals(spawner, _last) ? _lastLimit : LimitOf(spawner);
    // A run that stopped with attempts exactly at the short limit was ended by the cutoff.
    if (limit != Vanilla && attempts == limit) _gaveUp++;
    return limit;
}

// a spawner inside a giant block gets the short cutoff, unless it hands
// out items - those keep vanilla's cutoff, and are reported
static int LimitOf(PropSpawner spawner)
{
    RootOf(spawner.transform, out bool giant);
    if (!giant) return Vanilla;
    int id = spawner.GetInstanceID();
    // Item detection is cached per spawner, so each item spawner is counted in _exempt only once.
    if (!Items.TryGetValue(id, out bool hands)) { Items[id] = hands = HandsOutItems(spawner); _exempt += hands ? 1 : 0; }
    return hands ? Vanilla : GiveUpAfter;
}

// amulet statues, luggage and respawn chests count as items
internal static bool HandsOutItems(PropSpawner spawner)
{
    if (spawner == null) return false;
    if ((object)spawner is Peak.PropSpawner_AmuletStatues) return true;
    var gos = spawner.overrideProps && spawner.overridePropsList != null
        ? spawner.overridePropsList.gameObjects : spawner.props;
    if (gos == null) return false;
    foreach (var g in gos)
        if (g != null && (g.GetComponentInChildren<Luggage>(true) != null ||
                          g.GetComponentInChildren<RespawnChest>(true) != null)) return true;
    return false;
}

// the probe's switch, for the log line
internal static string ProbeNote => _alone != null
    ? $"isolated {Labels[_alone.GetInstanceID()]} ({Off.Count} far roots off)"
    : "all blocks on";

// called when the immediates pass starts
internal static void PassBegins()
{
    // Keep is rebuilt every pass; with isolation off, IsolateFor does nothing.
    _pass = _isolate; Keep.Clear();
    if (!_pass) return;
    // each giant's neighbours in the chain order stay on too
    var bounds = new System.Collections.Generic.Dictionary<Transform, Bounds>();
    foreach (var t in RootList)
    {
        bool has = false; Bounds outer = default;
        foreach (var c in t.GetComponentsInChildren<Collider>(includeInactive: false))
        {
            if (c == null || !c.enabled) continue;
            if (!has) { outer = c.bounds; has = true; } else outer.Encapsulate(c.bounds);
        }
        if (has) bounds[t] = outer;
    }
    var order = FinalAscentChain.Instances;
    for (int i = 0; i < order.Count; i++)
    {
        Transform g = order[i]?.Root != null ? order[i].Root.transform : null;
        if (g == null || !Roots.TryGetValue(g.GetInstanceID(), out bool isGiant) || !isGiant) continue;
        // The giant's own root is always in its keep set.
        var keep = Keep.TryGetValue(g, out var k0) ? k0 : Keep[g] = new System.Collections.Generic.HashSet<Transform> { g };
        foreach (int n in new[] { i - 1, i + 1 })
            if (n >= 0 && n < order.Count && order[n]?.Root != null) keep.Add(order[n].Root.transform);
    }
    // and any other root whose collider bounds reach within NearReach
    // metres of the giant's
    foreach (var pair in Keep)
    {
        var key = pair.Key; var keep = pair.Value;
        // A giant root with no enabled colliders gets only its chain neighbours, with no reach
        // check.
        if (!bounds.TryGetValue(key, out var kb)) continue;
        // Expand grows the total size, so adding 200 m moves each face out by NearReach, 100 m.
        var bigger = kb; bigger.Expand(NearReach * 2f);
        foreach (var t in RootList)
            if (!keep.Contains(t) && bounds.TryGetValue(t, out var tb) && bigger.Intersects(tb)) keep.Add(t);
        var near = new System.Collections.Generic.List<string>();
        foreach (var t in RootList) if (!ReferenceEquals(t, key) && keep.Contains(t)) near.Add(Labels[t.GetInstanceID()]);
        Plugin.Log.LogInfo($"{Tag} Giant isolation plan: {Labels[key.GetInstanceID()]} keeps " +
            $"{(near.Count > 0 ? string.Join(", ", near) : "no other root")} on ({Keep.Count} giant roots, reach {NearReach:F0} m).");
    }
}
/// <summary>
/// A null target means the props are not for a giant, so every root stays on.
/// </summary>
static bool Kept(Transform alone, Transform root) =>
    alone == null || (Keep.TryGetValue(alone, out var k) && k.Contains(root));

// enable the giant block the next props are for and its near roots,
// disable the rest
internal static void IsolateFor(Transform member)
{
    if (!_pass) return;
    var root = RootOf(member, out bool giant);
    var alone = giant ? root : null;
    // Same target as before: nothing to toggle.
    if (alone == _alone) return;
    var sw = Stopwatch.StartNew();
    int off = 0, on = 0;
    foreach (var t in RootList)
    {
        if (t == null) continue;
        if (Kept(alone, t)) on += Enable(t); else off += Disable(t);
    }
    string from = _alone != null ? Labels[_alone.GetInstanceID()] : "all";
    _alone = alone; _switches++; _toggled += off + on;
    double ms = sw.Elapsed.TotalMilliseconds; _switchMs += ms;
    Plugin.Log.LogInfo($"{Tag} Giant isolation: {from} -> " +
        $"{(alone != null ? Labels[alone.GetInstanceID()] + " with its near roots" : "all on")}, " +
        $"{off} colliders off, {on} on, {ms:F0} ms.");
}

// back to all colliders on
internal static void Unisolate()
{
    _pass = false;
    // Nothing is switched off, so there is nothing to restore or log.
    if (_alone == null && Off.Count == 0) return;
    var sw = Stopwatch.StartNew();
    int on = EnableAll();
    _alone = null; _toggled += on; _switchMs += sw.Elapsed.TotalMilliseconds;
    Plugin.Log.LogInfo($"{Tag} Giant isolation off: {on} colliders on again, {sw.Elapsed.TotalMilliseconds:F0} ms.");
}

static int Disable(Transform root)
{
    // A second Disable would record an empty list over the first and lose the colliders to
    // restore.
    if (Off.ContainsKey(root)) return 0;
    var list = new System.Collections.Generic.List<Collider>();
    // Only colliders that were enabled are recorded, so ones the game had switched off stay off
    // after Enable.
    foreach (var c in root.GetComponentsInChildren<Collider>(includeInactive: false))
        if (c != null && c.enabled) { c.enabled = false; list.Add(c); }
    Off[root] = list;
    return list.Count;
}

static int Enable(Transform root)
{
    if (!Off.TryGetValue(root, out var list)) return 0;
    Off.Remove(root);
    int n = 0;
    foreach (var c in list) if (c != null) { c.enabled = true; n++; }
    return n;
}

static int EnableAll()
{
    int n = 0;
    foreach (var t in RootList) if (t != null) n += Enable(t);
    Off.Clear();
    return n;
}
}

// replaces the two try limits of PropSpawner.SpawnNew with the giant-aware
// cutoff of FinalAscentGiants
[HarmonyPatch]
static class FinalAscentGiantCutoff
{
static MethodBase TargetMethod() => AccessTools.EnumeratorMoveNext(
    AccessTools.Method(typeof(PropSpawner), "SpawnNew"));

static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code, MethodBase original)
{
    var list = new List<CodeInstruction>(code);
    // The enumerator's field that holds the spawner; MoveNext's own arg 0 is the enumerator.
    var self = original?.DeclaringType != null
        ? AccessTools.Field(original.DeclaringType, "<>4__this") : null;
    // the two `this.numConsecutiveAttempts >= 1500` limits: the whole-run
    // limit and the per-prop retry loop
    var limits = new List<int>();
    // Starts at 1 because each match also checks the instruction before it.
    for (int i = 1; i < list.Count; i++)
        if (list[i].opcode == OpCodes.Ldc_I4 && list[i].operand is int v && v == FinalAscentGiants.Vanilla &&
            list[i - 1].opcode == OpCodes.Ldfld && list[i - 1].operand is FieldInfo f &&
            f.Name.IndexOf("numConsecutiveAttempts", StringComparison.Ordinal) >= 0) limits.Add(i);
    // Unless exactly two limits are found, the method is left untouched rather than patched in
    // part.
    if (self == null || limits.Count != 2)
    {
        Plugin.Log.LogWarning($"[FinalAscent] Giant cutoff: SpawnNew has {limits.Count} try limits (expected 2) - left as vanilla.");
        return list;
    }
    var help = AccessTools.Method(typeof(FinalAscentGiants), nameof(FinalAscentGiants.Consecutive));
    var giveUp = AccessTools.Method(typeof(FinalAscentGiants), nameof(FinalAscentGiants.Reached));
    // replace back-to-front, so the earlier index is still the limit
    int second = limits[1];
    // The attempt count is already on the stack. Dup keeps one copy for the >= compare and passes
    // the other, with the spawner, to Reached, whose returned limit takes the place of the 1500.
    var loadA2 = new CodeInstruction(OpCodes.Dup);
    // Branches that jumped to the removed constant must now land on the first inserted
    // instruction.
    list[second].MoveLabelsTo(loadA2);
    list.RemoveAt(second);
    list.InsertRange(second, new[]
    {
        loadA2, new CodeInstruction(OpCodes.Ldarg_0),
        new CodeInstruction(OpCodes.Ldfld, self), new CodeInstruction(OpCodes.Call, giveUp)
    });
    int first = limits[0];
    // Here the attempt count stays on the stack as the left operand, and Consecutive(spawner)
    // pushes the limit in place of the constant.
    var loadA1 = new CodeInstruction(OpCodes.Ldarg_0);
    list[first].MoveLabelsTo(loadA1);
    list.RemoveAt(first);
    list.InsertRange(first, new[]
    {
        loadA1, new CodeInstruction(OpCodes.Ldfld, self), new CodeInstruction(OpCodes.Call, help)
    });
    return list;
}
}
}
