using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using Photon.Pun;
using TrueFinalAscent.Api;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentStartCamp
{
    // The result string says what the store actually did, so a log reader never has to deduce it from
    // prints.
    private static string ModDressRun(ModRun run, FinalAscentStartModStyle style)
    {
        var plot = run.Plot; var mod = style.Mod;
        if (mod.DressStart == null) { plot.Print.Add('m', 0); return "no dress"; }
        // Both fingerprints must be taken the same way; comparing them only detects changes,
        // nothing is undone.
        string fp = ModTamper(plot); var timer = Stopwatch.StartNew();
        // The mod runs on its own seed; the Random state goes back afterwards even when the dress throws.
        var stream = UnityEngine.Random.state; UnityEngine.Random.InitState((int)run.Seed);
        Exception thrown = null;
        // Open gates ModCopyForDress: copies are only made while the mod's callback is running.
        run.Open = true;
        try { mod.DressStart(new TfaStartSlot(run)); }
        catch (Exception ex) { thrown = ex; }
        finally { run.Open = false; UnityEngine.Random.state = stream; }
        timer.Stop();
        double ms = timer.Elapsed.TotalMilliseconds;
        string fq = ModTamper(plot);
        if (fq != fp)
            Plugin.Log.LogError($"{Tag} Start dress '{style.Id}' changed TFA's plateau outside its holder ({fp} -> {fq}) - left as it is.");
        var inv = CultureInfo.InvariantCulture;
        if (thrown != null)
        {
            Plugin.Log.LogError($"{Tag} Start dress '{style.Id}' threw: {thrown.Message} - removed, the plateau stays.");
            Plugin.Log.LogWarning($"{Tag} Start dress '{style.Id}' stack: {thrown}");
            var dr = run.DressGroup;
            // Children are walked from the last index down because DestroyImmediate shifts later
            // indices.
            for (int k = dr.childCount - 1; k >= 0; k--) UnityEngine.Object.DestroyImmediate(dr.GetChild(k).gameObject);
            // Two passes, because a component another one requires refuses to go until that one is
            // destroyed first.
            for (int p = 0; p < 2; p++)
                foreach (var c in dr.GetComponents<UnityEngine.Component>())
                    if (c != null && c is not Transform) UnityEngine.Object.DestroyImmediate(c);
            // Spots the mod reserved before throwing are dropped, so a failed dress reserves
            // nothing.
            run.Pending.Clear();
            // -1 marks a failed dress in the print, distinct from 0 for a style with no dress.
            plot.Print.Add('m', -1);
            return "dress removed (threw)";
        }
        int parts = ModEnforce(run, style);
        // Every spot the mod reserved goes in.
        foreach (var s in run.Pending) plot.Spots.Add(s);
        // Print AFTER enforcement: hidden copies, muted devices and reserved footprints are all decided,
        // so the printed facts and the behaviour are one thing.
        ModFoldDress(plot.Print, run.DressGroup);
        if (ms > ModSlowMs)
            Plugin.Log.LogWarning($"{Tag} Start dress '{style.Id}' took {ms.ToString("F0", inv)} ms (over {ModSlowMs.ToString("F0", inv)} ms).");
        return $"dress {parts.ToString("N0", inv)} objects in {ms.ToString("F0", inv)} ms";
    }

    // A fingerprint of the holder's direct children, the wreck position and the spot count, taken before
    // and after the mod runs.
    private static string ModTamper(PlateauPlot plot)
    {
        var holder = plot.Holder;
        var s = new StringBuilder();
        // The count leads, so two holders whose names happen to concatenate alike still print
        // differently.
        s.Append(holder.childCount);
        for (int i = 0; i < holder.childCount; i++)
        {
            var child = holder.GetChild(i);
            s.Append(';').Append(child.name).Append(':').Append(child.childCount);
        }
        // Child 1 is read as the wreck; with one child or none the wreck part is left out.
        if (holder.childCount > 1)
        {
            var q = holder.GetChild(1).position;
            // Positions are rounded to sixteenths of a unit, so float noise below about 0.03 does
            // not count as tampering.
            s.Append(";wreck ").Append(Mathf.RoundToInt(q.x * 16f)).Append(',')
                .Append(Mathf.RoundToInt(q.y * 16f)).Append(',').Append(Mathf.RoundToInt(q.z * 16f));
        }
        s.Append(";spots ").Append(plot.Spots.Count);
        return s.ToString();
    }

    private static int ModEnforce(ModRun run, FinalAscentStartModStyle style)
    {
        var plot = run.Plot; ModTally t = run.Tally;
        var group = run.DressGroup;
        // No network identity or item survives under DressGroup. These roots go before the
        // footprint/budget accounting so their children do not consume the mod budget.
        foreach (Transform d in group.GetComponentsInChildren<Transform>(true))
        {
            // Parts without a PhotonView or Item are skipped; a destroyed root's children turn up
            // as null later in the same array and are skipped too.
            if (d == null || d == group || d.GetComponent<PhotonView>() == null && d.GetComponent<Item>() == null) continue;
            t.Views += d.GetComponentsInChildren<PhotonView>(true).Length;
            t.Items += d.GetComponentsInChildren<Item>(true).Length;
            UnityEngine.Object.DestroyImmediate(d.gameObject);
        }
        ModStrip(group.gameObject, null, false, t);
        // Collider footprint BEFORE the budget pass: a part in the player's way must go even if the
        // mod made more parts than the budget allows.
        var hidden = new HashSet<Transform>();
        foreach (Transform part in group.GetComponentsInChildren<Transform>(true))
        {
            // ModHidden fills the set as it goes, so a child is recognised as hidden because its
            // parent came earlier in hierarchy order.
            if (part == group || ModHidden(part, hidden)) continue;
            if (!ModFootprint(part, out float px, out float pz, out float pr)) continue;
            int reason = ModGuard(plot, px, pz, pr);
            if (reason == 0) continue;
            part.gameObject.SetActive(false); hidden.Add(part);
            // Each hidden part adds one to exactly one tally, picked by ModGuard's reason code 1
            // to 4.
            t.Fan += reason == 1 ? 1 : 0; t.Wreck += reason == 2 ? 1 : 0; t.Path += reason == 3 ? 1 : 0; t.Spots += reason == 4 ? 1 : 0;
        }
        // The DETAIL budget is the first few renderers in hierarchy order — deterministic, so a
        // partially-dressed run is the same on every client. Everything past the budget is hidden, not
        // destroyed.
        int drawn = 0;
        foreach (Transform part in group.GetComponentsInChildren<Transform>(true))
        {
            if (part == group || ModHidden(part, hidden) || part.GetComponent<Renderer>() == null) continue;
            // Renderers beyond ModDressMost are hidden; with ModDressMost of 50, the 51st renderer
            // and all later ones go.
            if (drawn < ModDressMost) { drawn++; continue; }
            part.gameObject.SetActive(false); hidden.Add(part); t.Budget++;
        }
        // Each active top-level part of the dress is counted against the shared Start budget.
        for (int k = 0; k < group.childCount; k++)
        {
            var oneGame = group.GetChild(k).gameObject;
            if (!oneGame.activeSelf) continue;
            // Only direct children are charged, one per top-level part, whatever lies below it.
            if (FinalAscentStartBudget.Allow("mod"))
            {
                FinalAscentStartBudget.Count("mod", oneGame, null);
                continue;
            }
            // A top-level part refused by the shared budget is hidden with its whole subtree.
            oneGame.SetActive(false); hidden.Add(oneGame.transform); t.Budget++;
        }
        // Renderers are counted again after the budget passes; this count is the return value, not
        // the first pass's.
        drawn = 0;
        foreach (Transform part in group.GetComponentsInChildren<Transform>(true))
        {
            if (part == group || ModHidden(part, hidden) || part.GetComponent<Renderer>() == null) continue;
            drawn++;
        }
        // At most two lights and two sounds stay on among everything that survived the hide pass.
        int live = 0;
        foreach (Light one in group.GetComponentsInChildren<Light>(true))
            if (one.enabled && !ModHidden(one.transform, hidden) && ++live > 2) { one.enabled = false; t.Lights++; }
        live = 0;
        foreach (AudioSource one in group.GetComponentsInChildren<AudioSource>(true))
            if (one.enabled && !ModHidden(one.transform, hidden) && ++live > 2) { one.enabled = false; t.Sounds++; }
        live = 0;
        // Footprints are taken last, so hidden parts and parts refused by the budget reserve no
        // space.
        foreach (Transform part in group.GetComponentsInChildren<Transform>(true))
        {
            if (part == group || ModHidden(part, hidden) || !ModFootprint(part, out float px, out float pz, out float pr)) continue;
            // Hard, non-rock spots keep later placement away from the visible decoration.
            plot.Spots.Add(new Spot { X = px, Z = pz, R = pr, Rock = false, Hard = true });
            live++;
        }
        Plugin.Log.LogInfo($"{Tag} Start dress '{style.Id}': {ModTallyText(t)}, {live} footprints reserved, "
            + $"{run.Pending.Count} reservations by the mod.");
        return drawn;
    }

    private static string ModTallyText(ModTally t)
    {
        var parts = new List<string>();
        ModPart(parts, t.Views, "PhotonView", "PhotonViews", "removed"); ModPart(parts, t.Items, "item", "items", "removed");
        ModPart(parts, t.Bodies, "rigidbody", "rigidbodies", "removed"); ModPart(parts, t.Joints, "joint", "joints", "removed");
        ModPart(parts, t.Particles, "particle system", "particle systems", "removed");
        ModPart(parts, t.Animators, "animator", "animators", "removed"); ModPart(parts, t.Scripts, "PEAK script", "PEAK scripts", "removed");
        ModPart(parts, t.Holders, "script that required a removed part", "scripts that required removed parts", "removed");
        ModPart(parts, t.Stuck, "part that would not go", "parts that would not go", "switched off");
        ModPart(parts, t.Rejected, "copy", "copies", "refused (network or item root)");
        ModPart(parts, t.Fan, "object in the spawn fan", "objects in the spawn fan", "hidden");
        ModPart(parts, t.Wreck, "object at the wreck", "objects at the wreck", "hidden");
        ModPart(parts, t.Path, "object on the path", "objects on the path", "hidden");
        ModPart(parts, t.Spots, "object on TFA's spots", "objects on TFA's spots", "hidden");
        // The budget line has no singular form, so it is added directly.
        if (t.Budget > 0) parts.Add($"{t.Budget} over the budget hidden");
        ModPart(parts, t.Lights, "light", "lights", "off"); ModPart(parts, t.Sounds, "sound", "sounds", "off");
        return parts.Count > 0 ? string.Join(", ", parts) : "nothing removed";
    }

    private static void ModPart(List<string> parts, int count, string one, string many, string what)
    {
        if (count > 0) parts.Add(count + " " + (count == 1 ? one : many) + " " + what);
    }

    // A part that is switched off, or whose parent is hidden, is hidden too.
    private static bool ModHidden(Transform part, HashSet<Transform> hidden)
    {
        // Relies on parents being visited before children, so a hidden parent's subtree is marked
        // one level at a time.
        if (!part.gameObject.activeSelf || (part.parent != null && hidden.Contains(part.parent)))
        {
            hidden.Add(part);
            return true;
        }
        return hidden.Contains(part);
    }

    // Exactly the authored appearance of the store: token + value, never an object identity.
    private static void ModFoldDress(StartPrint print, Transform g)
    {
        foreach (Transform p in g.GetComponentsInChildren<Transform>(true))
        {
            if (p == g) continue;
            // Names go through Plain and a stable hash, never through instance ids, so every
            // client prints the same.
            print.Add('m', FinalAscentGeneration.StableHash(FinalAscentNames.Plain(p.name) ?? "-")); print.Add('m', p.childCount);
            print.Add('m', p.gameObject.activeSelf ? 1 : 0);
            var q = p.localPosition; print.At('m', q.x); print.At('m', q.y); print.At('m', q.z);
            var s = p.localScale; print.Add('m', Mathf.RoundToInt(s.x * SkirtStone)); print.Add('m', Mathf.RoundToInt(s.y * SkirtStone)); print.Add('m', Mathf.RoundToInt(s.z * SkirtStone));
            // q and -q are the same rotation; flipping to w >= 0 makes the printed quaternion
            // unique.
            var r = p.localRotation; float sg = r.w < 0 ? -1f : 1f;
            // Components are quantised to 1/1024, so tiny float differences between clients do not
            // change the print.
            print.Add('m', Mathf.RoundToInt(r.x * sg * 1024)); print.Add('m', Mathf.RoundToInt(r.y * sg * 1024)); print.Add('m', Mathf.RoundToInt(r.z * sg * 1024)); print.Add('m', Mathf.RoundToInt(r.w * sg * 1024));
            var mf = p.GetComponent<MeshFilter>(); print.Add('m', FinalAscentGeneration.StableHash(mf != null && mf.sharedMesh != null ? mf.sharedMesh.name : "-"));
            var rn = p.GetComponent<Renderer>(); var mats = new StringBuilder();
            if (rn != null) foreach (Material m in rn.sharedMaterials) mats.Append(m != null ? m.name : "-").Append(',');
            print.Add('m', FinalAscentGeneration.StableHash(mats.ToString()));
            // Only enabled, solid colliders count, matching what ModFootprint measures.
            int nColl = 0; foreach (var c in p.GetComponents<Collider>()) if (c.enabled && !c.isTrigger) nColl++;
            print.Add('m', nColl);
        }
    }

    private static GameObject ModCopy(GameObject source, Transform group, string name, string[] keep, bool layer, ModTally t)
    {
        // A network, body or item root is never cloned into the camp.
        if (source.GetComponent<PhotonView>() != null || source.GetComponent<Rigidbody>() != null || source.GetComponent<Item>() != null)
        {
            t.Rejected++;
            return null;
        }
        // worldPositionStays false keeps the template's local pose relative to the dress group.
        var go = UnityEngine.Object.Instantiate(source, group, false);
        go.name = name;
        var self = go.transform;
        foreach (Transform c in go.GetComponentsInChildren<Transform>(true))
        {
            if (c == null || c == self) continue;
            // Nested network or item parts are removed before ModStrip so its counters do not
            // count them again.
            if (c.GetComponent<PhotonView>() != null || c.GetComponent<Item>() != null)
            {
                t.Views += c.GetComponentsInChildren<PhotonView>(true).Length;
                t.Items += c.GetComponentsInChildren<Item>(true).Length;
                UnityEngine.Object.DestroyImmediate(c.gameObject);
            }
        }
        ModStrip(go, keep, layer, t);
        // A prefab parked inactive is shown once copied.
        if (!go.activeSelf) go.SetActive(true);
        return go;
    }

    // A dressing-only copy under the run's dress group.
    internal static GameObject ModCopyForDress(ModRun run, GameObject template, string name)
    {
        if (!run.Open || template == null || run.DressGroup == null) return null;
        // A null name falls back to the plain template name. Dress copies pass no keep list and no
        // layer flag, so the mod's own scripts stay.
        var copy = ModCopy(template, run.DressGroup, name ?? FinalAscentStartPool.Plain(template.name), null, false, run.Tally);
        if (copy == null)
        {
            FinalAscentModBiomes.WarnOnce("startcopy|" + run.Id + "|" + template.name,
                $"Start dress '{run.Id}': template '{template.name}' has a network, body or item root - not copied.");
            return null;
        }
        run.Tally.Copies++;
        return copy;
    }

    // LAYER = furniture only: scripts survive only when named in the keep list. Otherwise the mod's
    // own scripts stay and PEAK's scripts stay only when harmless.
    private static void ModStrip(GameObject top, string[] keep, bool layer, ModTally t)
    {
        var surviving = new HashSet<GameObject>();
        // A second pass retries scripts that refused to go while another script still required
        // them.
        for (int pass = 0; pass < 2; pass++)
            foreach (var one in top.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (one == null) continue;
                if (ModKeeps(one, keep, layer)) surviving.Add(one.gameObject);
                // Only what DestroyImmediate actually removed is counted; a refused script is retried on
                // the second pass.
                else { bool isView = one is PhotonView, isItem = one is Item; UnityEngine.Object.DestroyImmediate(one);
                    // one == null here is Unity's destroyed-object check, true only when
                    // DestroyImmediate actually removed it.
                    if (one == null) { t.Views += isView ? 1 : 0; t.Items += isItem ? 1 : 0; t.Scripts += !(isView || isItem) ? 1 : 0; } }
            }
        // Joints go; a ConstantForce that will not go is muted; a Rigidbody that will not go is made
        // kinematic.
        foreach (var j in top.GetComponentsInChildren<Joint>(true))
            if (j != null && ModRemove(j, t)) t.Joints++;
        foreach (var f in top.GetComponentsInChildren<ConstantForce>(true))
            if (f != null && !ModRemove(f, t)) f.enabled = false;
        foreach (var r in top.GetComponentsInChildren<Rigidbody>(true))
        {
            if (r == null) continue;
            // A body that cannot be removed is made kinematic so it stays put.
            if (ModRemove(r, t)) t.Bodies++; else r.isKinematic = true;
        }
        foreach (var c in top.GetComponentsInChildren<Component>(true))
            if (c != null && c.GetType().Name == "Cloth") ModRemove(c, t);
        foreach (var ps in top.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (ps == null) continue;
            var r = ps.GetComponent<ParticleSystemRenderer>();
            // The emitter goes and its renderer with it. When something refuses to go, the renderer is
            // at least switched off.
            if (ModRemove(ps, t))
            {
                t.Particles++;
                if (r != null && !ModRemove(r, t)) r.enabled = false;
            }
            else
            {
                // An emitter that stays must not play on its own.
                var m = ps.main; m.playOnAwake = false;
                // Turning off emission as well as playOnAwake keeps Play calls from other scripts
                // from emitting.
                var e = ps.emission; e.enabled = false;
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                if (r != null) r.enabled = false;
            }
        }
        foreach (var one in top.GetComponentsInChildren<Behaviour>(true))
        {
            if (one == null) continue;
            // Animation goes; what refuses is switched off.
            if (one is Animator or Animation)
                { if (ModRemove(one, t)) t.Animators++; else one.enabled = false; }
            // Furniture carries no lights or sounds.
            else if (layer && (one is Light || one is AudioSource)) { if (!ModRemove(one, t)) one.enabled = false; }
        }
        // Only layer copies lose lights, sounds and triggers; dress copies keep them, subject to
        // the two-light and two-sound cap.
        if (!layer) return;
        // Furniture never takes part in trigger contact: a trigger goes unless its object keeps a
        // surviving script.
        foreach (var c in top.GetComponentsInChildren<Collider>(true))
            if (c != null && c.isTrigger && !surviving.Contains(c.gameObject)) UnityEngine.Object.DestroyImmediate(c);
    }

    // Scripts on the same object that declare RequireComponent for this part go first, so Unity lets
    // the part go. Whatever still cannot go is reported as stuck.
    private static bool ModRemove(Component part, ModTally t)
    {
        var go = part.gameObject;
        var type = part.GetType();
        // Only MonoBehaviours are checked; a built-in component that requires the part still
        // blocks it and leaves it stuck.
        foreach (var one in go.GetComponents<MonoBehaviour>())
        {
            if (one == null || ReferenceEquals(one, part)) continue;
            if (!ModRequires(one.GetType(), type)) continue;
            UnityEngine.Object.DestroyImmediate(one);
            // Only what actually went is counted.
            t.Holders += one == null ? 1 : 0;
        }
        UnityEngine.Object.DestroyImmediate(part);
        if (part == null) return true;
        t.Stuck++;
        return false;
    }

    // Whether the script declares a RequireComponent for the part's type.
    private static bool ModRequires(Type script, Type part)
    {
        object[] attributes;
        // Reading attributes can throw when a type fails to load; such a script is treated as
        // requiring nothing.
        try { attributes = script.GetCustomAttributes(typeof(RequireComponent), true); }
        catch (Exception) { return false; }
        foreach (RequireComponent c in attributes)
            foreach (Type d in new[] { c.m_Type0, c.m_Type1, c.m_Type2 })
                if (d != null && d.IsAssignableFrom(part)) return true;
        return false;
    }

    // A script from outside the game's own assemblies stays; a game script stays only when harmless.
    // A layer copy additionally keeps only the types named in the keep list.
    private static bool ModKeeps(MonoBehaviour one, string[] keep, bool layer)
    {
        // Any script from an assembly outside ModGameCode counts as harmless without further
        // checks.
        bool harmless = Array.IndexOf(ModGameCode, one.GetType().Assembly) < 0 || ModHarmless(one);
        if (!layer) return harmless;
        // A null keep list removes every script from a layer copy.
        return harmless && keep != null && Array.IndexOf(keep, one.GetType().Name) >= 0;
    }

    // A game script is harmless when it applies no status, petrification, damage or knockback.
    internal static bool ModHarmless(MonoBehaviour one)
    {
        var climb = one as ClimbModifierSurface;
        if (climb != null)
            return !climb.applyStatus && !climb.applyPetrify;
        if (one is WaterZone || one is AudioLoop || one is BakedVolumeLight || one is WobbleSpinBounce) return true;
        var emitter = one as StatusEmitter;
        // Only a negative amount counts as harmless; zero and positive amounts are stripped.
        if (emitter != null) return emitter.amount < 0f;
        if (one is Peak.StatusFieldBase field)
            return field.statusAmountPerSecond < 0f && field.statusAmountOnEntry <= 0f
                && !(field.additionalStatuses ?? new List<Peak.StatusFieldBase.StatusFieldStatus>())
                        .Exists(s => s != null && s.statusAmountPerSecond > 0f);
        var collider = one as CollisionModifier;
        if (collider != null)
            return collider.damage == 0f && collider.knockback == 0f
                && (collider.additionalMods == null || collider.additionalMods.Count == 0)
                && !collider.applyPetrify && collider.standable && collider.bounceAnimator == null;
        return false;
    }

    // Guards: TFA's own plateau payload is never dressed into
    private static int ModGuard(PlateauPlot plot, float x, float z, float r)
    {
        Field f = plot.F; Vector3 a = f.Anchor;
        // Spawn points get a 3-unit margin and the anchor a 6-unit margin, each added to the part
        // radius.
        if (ModFanHit(FanNormalSpots, a, x, z, r) || ModFanHit(FanMegaSpots, a, x, z, r)
            || ModFanHit(FanSpareSpots, a, x, z, r) || (x - a.x) * (x - a.x) + (z - a.z) * (z - a.z) < (r + 6f) * (r + 6f)) return 1;
        // An empty or inverted hull (min above max, or min equal to max) skips the wreck test.
        if (plot.HullMin.x <= plot.HullMax.x && plot.HullMin != plot.HullMax
            && x + r > plot.HullMin.x - 6f && x - r < plot.HullMax.x + 6f
            && z + r > plot.HullMin.y - 6f && z - r < plot.HullMax.y + 6f) return 2;
        // The path test runs from 20 units past the anchor up to Zf, within 4 units plus the
        // radius of the path centre.
        if (z + r >= a.z + 20f && z - r <= f.Zf && Mathf.Abs(x - PathX(f, z)) < 4f + r) return 3;
        foreach (Spot s in f.KeepOut)
        {
            float d = r + s.R;
            if ((x - s.X) * (x - s.X) + (z - s.Z) * (z - s.Z) < d * d) return 4;
        }
        return 0;
    }

    private static bool ModFanHit(Vector2[] spots, Vector3 a, float x, float z, float r)
    {
        float d = r + 3f;
        foreach (Vector2 v in spots)
        {
            float dx = x - (a.x + v.x), dz = z - (a.z + v.y);
            if (dx * dx + dz * dz < d * d) return true;
        }
        return false;
    }

    // Mesh and collider bounds are LOCAL: the enabled renderer's mesh bounds and every solid collider's
    // bounds are merged, then the eight corners go through the part's own matrix, so the footprint is
    // in WORLD coordinates.
    private static bool ModFootprint(Transform part, out float x, out float z, out float r)
    {
        x = z = r = 0;
        bool any = false; Bounds local = new Bounds();
        var cm = part.GetComponent<MeshFilter>(); var cr = part.GetComponent<Renderer>();
        // A skinned renderer supplies its own mesh; any other renderer uses the MeshFilter's.
        Mesh one = cr is SkinnedMeshRenderer sk ? sk.sharedMesh : cm != null ? cm.sharedMesh : null;
        if (cr != null && cr.enabled && one != null)
        {
            local = one.bounds; any = true;
        }
        foreach (Collider c in part.GetComponents<Collider>())
        {
            if (!c.enabled || c.isTrigger) continue;
            if (!ModLocalBounds(c, out Bounds lb)) continue;
            if (any) local.Encapsulate(lb); else { local = lb; any = true; }
        }
        if (!any) return false;
        // All eight corners are transformed because a rotated box's world extent is not its
        // transformed min and max.
        var m = part.localToWorldMatrix; float lo = float.MaxValue, hi = float.MinValue, lz = float.MaxValue, hz = float.MinValue;
        for (int i = 0; i < 8; i++)
        {
            var v = m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3(
                (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            lo = Mathf.Min(lo, v.x); hi = Mathf.Max(hi, v.x); lz = Mathf.Min(lz, v.z); hz = Mathf.Max(hz, v.z);
        }
        // r is half the wider side, so the circle covers the longer axis; a 4 by 2 footprint gives
        // r = 2.
        x = (lo + hi) * 0.5f; z = (lz + hz) * 0.5f; r = Mathf.Max(hi - lo, hz - lz) * 0.5f;
        return true;
    }

    // Center-local bounds of one Unity collider shape. A MeshCollider uses its local mesh bounds;
    // anything else is tried as a terrain.
    private static bool ModLocalBounds(Collider one, out Bounds b)
    {
        if (one is BoxCollider box) { b = new Bounds(box.center, box.size); return true; }
        if (one is SphereCollider s) { b = new Bounds(s.center, Vector3.one * (2 * s.radius)); return true; }
        // A capsule gets a cube as large as its longest dimension, whatever its axis.
        if (one is CapsuleCollider c) { b = new Bounds(c.center, Vector3.one * Mathf.Max(2 * c.radius, c.height)); return true; }
        if (one is MeshCollider mc && mc.sharedMesh != null) { b = mc.sharedMesh.bounds; return true; }
        if (one is CharacterController cc) { b = new Bounds(cc.center, new Vector3(2 * cc.radius, Mathf.Max(2 * cc.radius, cc.height), 2 * cc.radius)); return true; }
        return ModTerrainBounds(one, out b);
    }

    // A TerrainCollider is read by reflection: its terrain data's size spans the bounds from the
    // local origin.
    private static bool ModTerrainBounds(Component one, out Bounds b)
    {
        b = default;
        Type type = one.GetType();
        if (type.Name != "TerrainCollider") return false;
        object data = type.GetProperty("terrainData")?.GetValue(one, null);
        object size = data?.GetType().GetProperty("size")?.GetValue(data, null);
        if (size is not Vector3 extent) return false;
        // Terrain starts at its local origin, so the centre sits at half the size: a 100 by 20 by
        // 100 terrain centres at 50, 10, 50.
        b = new Bounds(extent * 0.5f, extent);
        return true;
    }
}
