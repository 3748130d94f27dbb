using System;
using System.Collections.Generic;
using HarmonyLib;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>Skips the status field's update for whoever the Pollen Storm spares.</summary>
[HarmonyPatch(typeof(Peak.StatusFieldBase), "Update")]
internal static class FinalAscentPollenStormSting
{
    [HarmonyPriority(Priority.Last)]
    static bool Prefix(Peak.StatusFieldBase __instance) => !FinalAscentPollenStorm.Spared(__instance);
}

/// <summary>Flowers that rise near the Scouts and wither again when the storm passes or the party moves away. Kept and sent by the host - everyone sees the same flowers in the same places.</summary>
internal static class FinalAscentPollenFlowers
{
    private const string Tag = "[FinalAscent]";
    private const byte EventCode = 146;
    private const int Magic = 0x464C5753; // "FLWS"

    private sealed class Template
    {
        internal GameObject Source;   // Kept under the inactive attic - the original is never shown or changed
        internal Vector3 Scale = Vector3.one;
    }

    private sealed class Bloom
    {
        internal int Id;
        internal GameObject Go;
        internal Vector3 Rest;        // Local scale it grows to
        /// <summary>
        /// -1 means not yet: never built, or not dying.
        /// </summary>
        internal float Born = -1f;
        internal float Dying = -1f;
    }

    private const int MostBase = 4;
    private const int MostCap = 14;
    private const float SproutNear = 3f;
    private const float SproutFar = 13f;
    private const float KeepClearScout = 1.5f;
    private const float KeepClearFlower = 2f;
    private const float FirstDelay = 5f;
    private const float GapLeast = 3f, GapMost = 7f;
    private const float Heartbeat = 6f;
    private const float FarDrop = 70f;
    private const float GrowSeconds = 1.6f;
    private const float WitherSeconds = 0.8f;
    private const float SizeSpread = 0.3f;
    private const float BiggestMeters = 4f;

    // Anything with one of these in its name counts as a flower; the size check keeps out the larger things that share them.
    private static readonly string[] Names = { "flower", "blossom", "bloom", "orchid", "lily", "daisy", "tulip", "hibiscus", "lotus", "petunia", "poppy" };

    private static readonly Dictionary<string, Template> Templates = new Dictionary<string, Template>();
    private static readonly List<string> TemplateNames = new List<string>();
    private static readonly Dictionary<int, Bloom> Live = new Dictionary<int, Bloom>();
    private static readonly Dictionary<int, float[]> Plan = new Dictionary<int, float[]>();
    private static readonly Dictionary<int, string> PlanName = new Dictionary<int, string>();
    /// <summary>
    /// One shared snapshot, so entries can be forgotten while looping. None of its users call each
    /// other while iterating.
    /// </summary>
    private static readonly List<Bloom> Scratch = new List<Bloom>();
    private static readonly HashSet<string> Substituted = new HashSet<string>();

    private static int _nextId = 1;
    /// <summary>
    /// -1 until a non-empty template list is first logged.
    /// </summary>
    private static int _toldCount = -1;

    private static bool _listening;
    internal static void Listen()
    {
        if (_listening) return;
        _listening = true;
        PhotonNetwork.AddCallbackTarget(new Ear());
    }

    private static float _next = -1f;
    private static bool _gathered;
    private static bool _was;
    private static float _sendAt;

    private static bool _toldNone;
    private static int _prepScene;
    private static float _tickAt;
    private static float _prepAt;
    private const float PrepareAfter = 5f;

    /// <summary>A few seconds after a new scene arrives, gather its flowers afresh - unless at the airport.</summary>
    internal static void Prepare()
    {
        var scene = (int)UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
        // A new scene handle restarts the wait. The gathering happens on a later call,
        // PrepareAfter seconds on.
        if (scene != _prepScene) { _prepScene = scene; _prepAt = Time.unscaledTime + PrepareAfter; return; }
        // _prepAt at 0 means this scene is done. At the airport it stays pending and is tried
        // again on each call.
        if (_prepAt <= 0f || Time.unscaledTime < _prepAt || FinalAscentPlace.AtAirport()) return;
        _prepAt = 0f;
        // Gather returns at once while _gathered is set.
        _gathered = false;   // The seeds are taken once per scene, and the scene may have changed between the loads
        Gather();
    }

    /// <summary>Every frame: grow and wither what is live; once a second the host drops far flowers, sprouts new ones and sends the plan.</summary>
    internal static void Tick(bool on)
    {
        var now = Time.time;

        if (on != _was)
        {
            _was = on;
            _next = -1f;
            // Each change of the event state forces a fresh Gather before the next sprout.
            _gathered = false;
            // Ended: every flower withers, and the host tells the others.
            if (!on) { RetireAll(); if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) Send(); }
        }
        Animate(now);
        // Clients only animate. The host does the rest at most once a second.
        if (!on || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || now < _tickAt) return;
        _tickAt = now + 1f;

        var changed = DropFar();

        if (_next < 0f) _next = now + FirstDelay;
        if (now >= _next)
        {
            // The gap is drawn from 3 to 7 s, but it is checked only on the once-a-second tick.
            _next = now + UnityEngine.Random.Range(GapLeast, GapMost);
            if (Alive() < Most() && Sprout()) changed = true;
        }

        // The full plan is sent again at least every Heartbeat seconds, even with no change, so a
        // client that missed an event or joined late catches up.
        if (changed || now >= _sendAt) Send();
    }

    private static int Alive()
    {
        var n = 0;
        // Withering flowers don't count toward the limit.
        foreach (var one in Live.Values) if (one.Dying < 0f) n++;
        return n;
    }

    private static int Most()
    {
        var n = 0;
        foreach (var c in Character.AllCharacters) if (FinalAscentPollenStorm.Scout(c)) n++;
        // Four plus two per Scout, capped at 14. For example, 3 Scouts give 10, and 5 or more give
        // 14.
        return Mathf.Min(MostCap, MostBase + 2 * n);
    }

    /// <summary>Let any flower go once every Scout is farther than FarDrop from it.</summary>
    private static bool DropFar()
    {
        var any = false;
        Scratch.Clear();
        Scratch.AddRange(Live.Values);
        foreach (var one in Scratch)
        {
            if (one.Dying >= 0f || !Plan.TryGetValue(one.Id, out var data)) continue;
            // A flower goes only when even the nearest Scout is beyond FarDrop.
            if (FinalAscentPollenStorm.Nearest(new Vector3(data[0], data[1], data[2])) <= FarDrop) continue;
            one.Dying = Time.time;
            any = true;
        }
        return any;
    }

    /// <summary>A patch of ground within reach of a Scout, clear of anyone and of every other flower, on dry land. Up to eight rays; if none finds a place, no flower this time.</summary>
    private static bool Sprout()
    {
        Gather();
        if (TemplateNames.Count == 0) return false;

        var scouts = new List<Character>();
        foreach (var c in Character.AllCharacters)
            if (FinalAscentPollenStorm.Scout(c) && c.data.fullyConscious) scouts.Add(c);
        if (scouts.Count == 0) return false;
        var scout = scouts[UnityEngine.Random.Range(0, scouts.Count)];

        var m = CharacterStats.unitsToMeters;
        var mask = HelperFunctions.terrainMapMask;
        for (var i = 0; i < 8; ++i)
        {
            var angle = UnityEngine.Random.Range(0f, 6.2831855f);
            var dist = UnityEngine.Random.Range(SproutNear, SproutFar) / m;
            // Distances are in meters and divided into world units. The ray starts 4 m above the
            // Scout's centre and reaches 14 m down.
            var down = scout.Center + new Vector3(Mathf.Cos(angle) * dist, 4f / m, Mathf.Sin(angle) * dist);
            if (!Physics.Raycast(down, Vector3.down, out var hit, 14f / m, mask, QueryTriggerInteraction.Ignore)) continue;
            // A normal y under 0.7 means ground steeper than about 46 degrees.
            if (hit.normal.y < 0.7f) continue;   // A wall or a cliff isn't a garden
            var at = hit.point;
            if (FinalAscentPollenStorm.Nearest(at) < KeepClearScout) continue;
            if (Crowded(at)) continue;
            var flood = FinalAscentFlood.LevelAt(at);
            // NaN means no flood level here. Ground less than 0.5 m above the water is skipped.
            if (!float.IsNaN(flood) && at.y < flood + 0.5f / m) continue;   // Under the water reads as a drowned flower, not a pollen storm
            if (!FinalAscentWeatherApi.Owns("hayfever") && FinalAscentCampfirePause.Covers(at)) continue;

            var id = NextId();
            var name = TemplateNames[UnityEngine.Random.Range(0, TemplateNames.Count)];
            // Eight floats per flower: position xyz, ground normal xyz, turn in degrees, size
            // factor (0.7 to 1.3). Build, Reconcile and Send all depend on this layout and count.
            var data = new[]
            {
                at.x, at.y, at.z, hit.normal.x, hit.normal.y, hit.normal.z,
                UnityEngine.Random.Range(0f, 360f),
                1f + UnityEngine.Random.Range(-SizeSpread, SizeSpread),    // Not every daisy in the storm is the same size
            };
            Build(id, name, data);
            Plugin.Detail($"{Tag} Pollen Storm: flower '{name}' at ({at.x:0}, {at.y:0}, {at.z:0}).");
            return true;
        }
        return false;
    }

    private static int NextId()
    {
        // Live can hold ids received from an earlier host, so new ids start above every id already
        // in use to avoid clashing with them.
        foreach (var id in Live.Keys) _nextId = Mathf.Max(_nextId, id + 1);
        return _nextId++;
    }

    private static bool Crowded(Vector3 at)
    {
        // Plan still holds withering flowers until they are forgotten, so they keep their spot
        // clear too.
        var need = KeepClearFlower / CharacterStats.unitsToMeters;
        foreach (var data in Plan.Values)
            if ((new Vector3(data[0], data[1], data[2]) - at).sqrMagnitude < need * need) return true;
        return false;
    }

    // ---- sending the plan ----

    /// <summary>Only the plan is sent - name, place, slope, turn, size. Data travels, objects never do.</summary>
    private static void Send()
    {
        _sendAt = Time.time + Heartbeat;
        var ids = new List<int>();
        var names = new List<string>();
        var floats = new List<float>();
        foreach (var one in Live.Values)
        {
            // Withering flowers are left out, so clients begin withering them when the next plan
            // arrives.
            if (one.Dying >= 0f || !Plan.TryGetValue(one.Id, out var data)
                || !PlanName.TryGetValue(one.Id, out var name)) continue;
            ids.Add(one.Id); names.Add(name); floats.AddRange(data);
        }
        PhotonNetwork.RaiseEvent(EventCode,
            new object[] { Magic, ids.ToArray(), names.ToArray(), floats.ToArray() },
            new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
    }

    private static void Reconcile(int[] ids, string[] names, float[] flat)
    {
        // The host owns the plan and never takes one in. Outside the storm, clients ignore it.
        if (!FinalAscentPollenStorm.Raging || PhotonNetwork.IsMasterClient) return;
        // Each id needs one name and exactly eight floats. Anything else is dropped whole.
        if (ids == null || names == null || flat == null || names.Length != ids.Length || flat.Length != ids.Length * 8) return;

        var wanted = new HashSet<int>(ids);
        Scratch.Clear();
        Scratch.AddRange(Live.Values);
        foreach (var one in Scratch)
            if (!wanted.Contains(one.Id) && one.Dying < 0f) one.Dying = Time.time;

        for (var i = 0; i < ids.Length; ++i)
        {
            // A flower already known is left unchanged, and its plan is not updated.
            if (Live.ContainsKey(ids[i])) continue;
            var data = new float[8];
            Array.Copy(flat, i * 8, data, 0, 8);
            Gather();
            Build(ids[i], names[i], data);
        }
    }

    // ---- building and growing ----

    private static void Build(int id, string name, float[] data)
    {
        var one = new Bloom { Id = id };
        // The flower is registered before its template is looked up, so one that can't be shown
        // still counts toward the limit, keeps its spot clear and is sent on. With Go null and
        // Born at -1 it stays until it is marked dying.
        Live[id] = one;
        Plan[id] = data;
        PlanName[id] = name;

        if (!Templates.TryGetValue(name, out var template) || template.Source == null)
        {
            // The host chose a flower this map doesn't have: show one of ours from the same plan.
            template = Substitute(name);
            if (template == null) return;
        }
        try
        {
            var go = Make(template);
            if (go == null) return;
            var at = new Vector3(data[0], data[1], data[2]);
            var normal = new Vector3(data[3], data[4], data[5]);
            // Leaned halfway toward the ground's slope, and turned about it.
            var lean = Quaternion.FromToRotation(Vector3.up, Vector3.Slerp(Vector3.up, normal, .5f));
            go.transform.SetPositionAndRotation(at, lean * Quaternion.Euler(0f, data[6], 0f));

            one.Rest = Vector3.Scale(template.Scale, Vector3.one * data[7]);
            // Starts at 1% of its rest size. Animate grows it from there.
            go.transform.localScale = one.Rest * 0.01f;
            one.Go = go;
            one.Born = Time.time;
            go.SetActive(true);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"{Tag} Pollen Storm flower '{name}': {e.Message}"); }
    }

    /// <summary>Grow on an overshoot and wither to nothing.</summary>
    private static void Animate(float now)
    {
        if (Live.Count == 0) return;
        Scratch.Clear();
        Scratch.AddRange(Live.Values);
        foreach (var one in Scratch)
        {
            // Born at 0 or more means a GameObject was made, so a null Go here means it was
            // destroyed, for example by a scene load. A flower that was never built has Born -1
            // and waits for Dying instead.
            if (one.Go == null && one.Born >= 0f) { Forget(one); continue; }   // Something destroyed it

            if (one.Dying >= 0f)
            {
                var t = (now - one.Dying) / WitherSeconds;
                if (t >= 1f || one.Go == null) { Forget(one); continue; }
                // Shrinks as 1 - t², so halfway through it is at 75%. It never goes below 1%
                // before being destroyed.
                one.Go.transform.localScale = one.Rest * Mathf.Max(0.01f, 1f - t * t);
                continue;
            }
            if (one.Go != null && now - one.Born < GrowSeconds)
                one.Go.transform.localScale = one.Rest * Mathf.Max(0.01f, Overshoot((now - one.Born) / GrowSeconds));
        }
    }

    private static float Overshoot(float t)
    {
        t = Mathf.Clamp01(t) - 1f;
        // With u = t - 1 this gives 0 at t = 0 and 1 at t = 1, peaking about 5% over full size
        // (1.053) near 64% of GrowSeconds.
        return 1f + t * t * (2.2f * t + 1.2f);
    }

    private static void Forget(Bloom one)
    {
        // Destroy is deferred to the end of the frame, but the entry is removed from every map
        // now.
        if (one.Go != null) UnityEngine.Object.Destroy(one.Go);
        Live.Remove(one.Id);
        Plan.Remove(one.Id);
        PlanName.Remove(one.Id);
    }

    /// <summary>The event is over: the flowers wither away with it.</summary>
    private static void RetireAll()
    {
        foreach (var one in Live.Values)
            if (one.Dying < 0f) one.Dying = Time.time;
    }

    private sealed class Ear : IOnEventCallback
    {
        public void OnEvent(ExitGames.Client.Photon.EventData photonEvent)
        {
            if (photonEvent.Code != EventCode) return;
            // Only events from the current master client count. Any other sender, or a payload of
            // the wrong shape or magic, is ignored.
            if (photonEvent.CustomData is not object[] body || body.Length != 4 || body[0] is not int m || m != Magic
                || PhotonNetwork.MasterClient == null || photonEvent.Sender != PhotonNetwork.MasterClient.ActorNumber) return;
            if (body[1] is not int[] ids || body[2] is not string[] names || body[3] is not float[] floats) return;
            try { Reconcile(ids, names, floats); }
            catch (Exception e) { Plugin.Log.LogWarning($"{Tag} Pollen Storm flowers: {e.Message}"); }
        }
    }

    // ---------------------------------------------------------------- Flowers to copy

    /// <summary>The scene's own flower props and flower draw pools, gathered once per storm or scene and kept for the session while their copies survive.</summary>
    private static void Gather()
    {
        if (_gathered) return;
        // Set before scanning, so later calls this storm or scene reuse the list.
        _gathered = true;

        var stale = new List<string>();
        // Templates kept from earlier maps stay as choices while their copies survive.
        foreach (var kv in Templates) if (kv.Value.Source == null) stale.Add(kv.Key);   // The copy is gone
        foreach (var name in stale) Templates.Remove(name);

        TemplateNames.Clear();
        foreach (var spawner in UnityEngine.Object.FindObjectsByType<PropSpawner>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (spawner == null) continue;
            Offer(spawner.props);
            if (spawner.overridePropsList != null) Offer(spawner.overridePropsList.gameObjects);
        }
        // Spawn lists carry prefabs too.
        foreach (var list in UnityEngine.Object.FindObjectsByType<SpawnList>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (list == null || list.items == null) continue;
            foreach (var entry in list.items) if (entry != null) Offer(entry.prefab);
        }
        // Decoration spawners.
        foreach (var dressing in UnityEngine.Object.FindObjectsByType<DecorSpawner>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (dressing != null) Offer(dressing.props);
        // And the drawn ones - meshes in draw pools rather than objects.
        foreach (var pool in UnityEngine.Object.FindObjectsByType<SimpleDrawMesh>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (pool == null || pool.drawPools == null) continue;
            foreach (var one in pool.drawPools) OfferPool(one);
        }
        TemplateNames.AddRange(Templates.Keys);
        // Two machines with the same templates get the same list, so substitute picks agree.
        TemplateNames.Sort(StringComparer.Ordinal);   // Same order everywhere, so the same names mean the same picks
        // Logged only when the count changes. _toldCount starts at -1 so the first non-empty list
        // is logged.
        if (TemplateNames.Count > 0 && TemplateNames.Count != _toldCount)
        {
            _toldCount = TemplateNames.Count;
            Plugin.Log.LogInfo($"{Tag} Pollen Storm: {TemplateNames.Count} flower templates kept: " + string.Join(", ", TemplateNames.GetRange(0, Mathf.Min(24, TemplateNames.Count))));
        }
        else if (TemplateNames.Count == 0 && !_toldNone)
        {
            _toldNone = true;
            Plugin.Log.LogWarning($"{Tag} Pollen Storm: no flower props in scene '{UnityEngine.SceneManagement.SceneManager.GetActiveScene().name}' and none kept from an earlier map - no flowers until a map brings some (kept for the session from then on).");
        }
    }

    /// <summary>Never-destroyed, inactive home for the flower templates.</summary>
    private static Transform _attic;
    private static Transform Attic()
    {
        if (_attic == null)
        {
            var host = new GameObject("FA_PollenFlowerSeeds");
            // The parent is inactive, so copies made under it never run Awake or OnEnable.
            // DontDestroyOnLoad keeps the templates across scene loads.
            host.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(host);
            _attic = host.transform;
        }
        return _attic;
    }

    private static bool Flowery(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        foreach (var n in Names) if (name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    private static void Offer(GameObject[] list)
    {
        if (list == null) return;
        foreach (var one in list) Offer(one);
    }

    private static void Offer(GameObject prefab)
    {
        // Keyed by prefab name, so the first prefab offered under a name wins.
        if (prefab == null || !Flowery(prefab.name) || Templates.ContainsKey(prefab.name)) return;
        var renderers = prefab.GetComponentsInChildren<Renderer>(true);
        if (renderers.Length == 0 || renderers.Length > 12) return;   // Nothing to draw, or too many parts for a single flower
        if (prefab.GetComponentInChildren<Photon.Pun.PhotonView>(true) != null) return;   // Networked objects are never copied
        if (prefab.GetComponentInChildren<Item>(true) != null) return;   // Nor items
        var bounds = renderers[0].bounds;
        foreach (var r in renderers) bounds.Encapsulate(r.bounds);
        // The diagonal of the combined bounds, in meters.
        if (bounds.size.magnitude * CharacterStats.unitsToMeters > BiggestMeters) return;        // Too big to be a flower

        var source = UnityEngine.Object.Instantiate(prefab, Attic(), false);
        source.name = prefab.name;
        Strip(source);
        Templates[prefab.name] = new Template { Source = source, Scale = prefab.transform.localScale };
    }

    /// <summary>A draw pool that is plainly a flower, kept as its mesh and material at the size its first instance was drawn.</summary>
    private static void OfferPool(DrawPool pool)
    {
        if (pool == null || pool.mesh == null || pool.material == null) return;
        // With no parent, the empty name never matches, so only the mesh and material names count.
        var parent = pool.transformsParent != null ? pool.transformsParent.name : "";
        if (!Flowery(pool.mesh.name) && !Flowery(pool.material.name) && !Flowery(parent)) return;
        var name = $"draw:{pool.mesh.name}/{pool.material.name}";
        if (Templates.ContainsKey(name)) return;

        var scale = Vector3.one;
        // With no drawn instance, the pool's template keeps unit scale.
        if (pool.transformsParent != null && pool.transformsParent.transform.childCount > 0)
            scale = pool.transformsParent.transform.GetChild(0).lossyScale;

        var source = new GameObject(name);
        source.transform.SetParent(Attic(), false);
        source.AddComponent<MeshFilter>().sharedMesh = pool.mesh;
        var r = source.AddComponent<MeshRenderer>();
        r.sharedMaterials = new[] { pool.material };
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        Templates[name] = new Template { Source = source, Scale = scale };
    }

    /// <summary>A missing template is answered by one picked from a hash of its name, so the same name always maps to the same local flower; reported once per name a session.</summary>
    private static Template Substitute(string name)
    {
        Gather();
        if (TemplateNames.Count == 0) return null;
        var hash = 2166136261u;
        // FNV-1a over the name's UTF-16 chars. Multiplication wraps in unchecked arithmetic, so
        // the result depends only on the name.
        foreach (var ch in name) hash = (hash ^ ch) * 16777619u;
        // A name picks the same template only while TemplateNames holds the same entries in the
        // same order.
        var pick = TemplateNames[(int)(hash % (uint)TemplateNames.Count)];
        if (Substituted.Add(name)) Plugin.Log.LogInfo($"{Tag} Pollen Storm: flower '{name}' not kept here - shown as '{pick}'.");
        return Templates[pick];
    }

    private static Transform _holder;

    private static GameObject Make(Template template)
    {
        if (template.Source == null) return null;
        if (_holder == null)
        {
            var host = new GameObject("FA_PollenFlowerHolder");
            host.SetActive(false);
            _holder = host.transform;
        }
        var go = UnityEngine.Object.Instantiate(template.Source, _holder, false);
        go.name = "FA_PollenFlower";
        // Still inactive when detached from the inactive holder, so nothing wakes before Strip has
        // run.
        go.SetActive(false);   // Before anything can see it awake
        // Moved to the scene root, so a scene load destroys the flower along with the holder,
        // which is then made again on the next call.
        go.transform.SetParent(null, true);
        Strip(go);
        return go;
    }

    // Leaves only what draws: transforms, mesh filters, renderers and LOD groups.
    // Pass 1 removes behaviours and joints, pass 2 colliders, pass 3 everything else left.
    private static void Strip(GameObject go)
    {
        // Collected once: components destroyed in earlier passes then compare equal to null and
        // are skipped.
        var all = go.GetComponentsInChildren<Component>(true);
        for (var pass = 0; pass < 3; ++pass)
        {
            foreach (var one in all)
            {
                if (one == null || one is Transform || one is MeshFilter || one is Renderer || one is LODGroup)
                    continue;
                // Joints go in the first pass, before the Rigidbody they require is reached in the
                // last pass. Unity won't remove a component while another one requires it.
                var doomed = pass == 0 ? one is Behaviour or Joint
                           : pass == 1 ? one is Collider
                           : true;   // Last pass: whatever is left
                if (!doomed) continue;
                try { UnityEngine.Object.DestroyImmediate(one); }
                catch (Exception) { /* Some components can't be removed yet; a later pass tries again */ }
            }
        }
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // A template's renderers may have been disabled in the prefab.
            r.enabled = true;
        }
    }
}
