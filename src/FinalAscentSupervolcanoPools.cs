namespace TrueFinalAscent;

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// On a flat Supervolcano stage every rock that lands leaves a pool of lava
// behind it: a flat, circular disc mesh in the volcano's lava material, laid
// onto the ground where the rock landed. It grows in, burns whoever stands in
// or near it while it lasts, and shrinks away before it is dropped.
//
// The disc has 61 vertices (a centre and three rings of twenty spokes, each
// settled onto the ground under it) and 300 triangles.
//
// Every failure is handled: no material - nothing is planted; the pools are
// swept when the run leaves the stage; while frozen, a pool does not burn.
internal static class FinalAscentSupervolcanoPools {
    private sealed class Pool {
        internal GameObject Go;
        internal Mesh Mesh;
        internal Vector3 At;
        internal float Radius;
        internal float Born;
    }

    private const string Key = "volcano";
    private const string Tally = "x.volcano";

    // How long one pool lives, and how.
    private const float Life = 30f;
    // Grows in, then shrinks away to nothing before it goes.
    private const float GrowFor = 0.6f;
    private const float ShrinkFor = 2f;

    private const float RadiusShare = 0.6f;
    private const float RadiusExtra = 1f;

    // The disc: a centre, rings of it, spokes round.
    private const int Rings = 3;
    private const int Spokes = 20;

    // Each spoke probes the ground so the disc settles onto the floor.
    private const float Probe = 6f;
    // Lifted a hair off the ground so it never z-fights the terrain it rests on.
    private const float Lift = 0.06f;

    // UV tiling, world anchored so a pool's texture does not swim about.
    private const float UvTile = 12f;

    // Simultaneous pools; the oldest goes first past this.
    private const int Most = 120;

    // The burn: a little one while you are in it, a smaller one while you are
    // near it.
    private const float OnHeat = 0.075f;
    private const float OnEvery = 0.5f;
    private const float NearHeat = 0.05f;
    private const float NearEvery = 1f;

    // Vertical band: feet no lower than this under the pool's floor and not
    // above it.
    private const float OnAbove = 0.5f;
    private const float Near = 1.1f;
    private const float Above = 1.6f;
    private const float Below = 2f;

    // The burn's own clocks.
    private static float _onAt;
    private static float _nearAt;

    private static readonly List<Pool> Pools = [];
    // The first pool of a run is logged once.
    private static bool _told;

    // Whether the standing pools currently wear the ice look.
    private static bool _iced;

    private static float Units(float meters) => meters / CharacterStats.unitsToMeters;

    internal static void Landed(Vector3 land, float size, bool plunged) {
        if (plunged || !FinalAscentPlace.InRun() || !FinalAscentWeather.RunsExtreme(Key)
            || !FinalAscentSupervolcano.FlatHere()) {
            return;
        }
        // Under the flood: out of sight, so nothing is planted.
        float level = FinalAscentFlood.LevelAt(land);
        // NaN means no flood level here. The second test catches water just above the landing
        // point.
        if ((!float.IsNaN(level) && level >= land.y)
            || FinalAscentFlood.Covers(land + Vector3.up * Units(0.3f))) {
            return;
        }
        var material = FinalAscentSupervolcano.Look(out int layer);
        if (material == null) {
            return;
        }
        // Pools are only appended, so index 0 is always the oldest. The loop stops at Most - 1,
        // leaving room for the new pool and keeping at most 120.
        while (Pools.Count >= Most) {
            Free(Pools[0]);
            Pools.RemoveAt(0);
        }
        // For example, a rock of size 2 gives 2 * 0.6 + 1 = 2.2 m, converted to units.
        var one = new Pool { At = land, Radius = Units(size * RadiusShare + RadiusExtra), Born = Time.time };
        one.Mesh = Disc(land, one.Radius);
        one.Go = new GameObject("FA_SupervolcanoPool") { layer = layer };
        one.Go.transform.position = land;

        // Grows in rather than popping: the disc is pre-built at full radius and
        // scaled up here, so no mesh is rebuilt while it grows.
        one.Go.transform.localScale = new Vector3(NearHeat, 1f, NearHeat);
        one.Go.AddComponent<MeshFilter>().sharedMesh = one.Mesh;
        var rend = (Renderer)one.Go.AddComponent<MeshRenderer>();
        rend.sharedMaterial = material;
        rend.shadowCastingMode = ShadowCastingMode.Off;
        rend.receiveShadows = false;
        Pools!.Add(one);
        if (!_told) {
            _told = true;
            Plugin.Log.LogInfo($"[FinalAscent] Supervolcano: flat stage - rocks leave lava pools "
                + $"({Life:0} s, first at {land}).");
        }
    }

    // The disc: a fan out to the first ring and a strip of quads between each
    // ring, every vertex settled onto the ground under it.
    private static Mesh Disc(Vector3 at, float radius) {
        int rim = Rings * Spokes;
        int verts = rim + 1;
        var v = new Vector3[verts];
        var uv = new Vector2[verts];
        var n = new Vector3[verts];
        // Vertex heights are relative to the landing point because the object sits there, so each
        // vertex follows the ground independently.
        v[0] = new Vector3(0f, Ground(at, at.x, at.z), 0f);
        // The UVs come from world x and z, so one tile spans 12 units and touching pools line up.
        uv[0] = new Vector2(at.x / UvTile, at.z / UvTile);
        for (int r = 1; r <= Rings; r++) {
            float ring = radius * r / Rings;
            for (int s = 0; s < Spokes; s++) {
                float a = s * Mathf.PI * 2f / Spokes;
                float lx = Mathf.Cos(a) * ring;
                float lz = Mathf.Sin(a) * ring;
                // Ring r, spoke s sits at 1 + (r - 1) * 20 + s, so ring 1 is 1..20 and ring 3 is
                // 41..60.
                int i = 1 + ((r - 1) * Spokes) + s;
                v[i] = new Vector3(lx, Ground(at, at.x + lx, at.z + lz), lz);
                uv[i] = new Vector2((at.x + lx) / UvTile, (at.z + lz) / UvTile);
            }
        }
        for (int i = 0; i < verts; i++) {
            n[i] = Vector3.up;
        }
        var tris = new int[(Spokes * 3) + ((Rings - 1) * Spokes * 6)];
        int t = 0;
        for (int s = 0; s < Spokes; s++) {
            tris[t++] = 0;
            // Wound centre, next spoke, this spoke, like the ring quads below, so every triangle
            // faces the same way seen from above.
            tris[t++] = 1 + ((s + 1) % Spokes);
            tris[t++] = 1 + s;
        }
        for (int r = 1; r < Rings; r++) {
            int inner = 1 + ((r - 1) * Spokes);
            int outer = 1 + (r * Spokes);
            for (int s = 0; s < Spokes; s++) {
                int s2 = (s + 1) % Spokes;
                tris[t++] = inner + s;
                tris[t++] = inner + s2;
                tris[t++] = outer + s;
                tris[t++] = inner + s2;
                tris[t++] = outer + s2;
                tris[t++] = outer + s;
            }
        }
        var mesh = new Mesh { name = "FA_SupervolcanoPool", vertices = v, uv = uv, normals = n, triangles = tris };
        mesh.RecalculateBounds();
        return mesh;
    }

    // How high above the pool's own floor the ground is under (x, z), plus the
    // lift; just the lift when nothing solid is found below.
    private static float Ground(Vector3 at, float x, float z) {
        // Starts 6 m above the pool's floor and casts 12 m, so ground within 6 m up or down is
        // found.
        if (Physics.Raycast(new Vector3(x, at.y + Units(Probe), z), Vector3.down,
            out var hit, Units(12f), FinalAscentThunder.Solid, QueryTriggerInteraction.Ignore)) {
            return hit.point.y - at.y + Lift;
        }
        return Lift;
    }

    // Full radius in the middle stretch of its life, eased in and out at the ends.
    private static float Scale(Pool one, float now) {
        float age = now - one.Born;
        // For example, at age 0.3 s this gives 0.3 / 0.6 = 0.5, at age 29 s it gives (30 - 29) / 2
        // = 0.5, and at age 10 s it gives min(16.7, 10), clamped to 1.
        return Mathf.Clamp(Mathf.Min(age / GrowFor, (Life - age) / ShrinkFor), NearHeat, 1f);
    }

    // A pool that ran out of life or lost its object goes, every pool goes when
    // not in the run, the rest are scaled and take the ice or lava look as the
    // cold comes and goes, and while it is not cold the local player is burned.
    internal static void Tick(bool run) {
        // With no pools the ice state resets, so a new pool never sees a stale one.
        if (Pools.Count == 0) {
            _iced = false;
            return;
        }
        float now = Time.time;
        bool cold = FinalAscentShockFrostIce.Solid;
        var icy = cold ? FinalAscentShockFrostLava.LavaIceLook : null;
        // Thawing after the ice look: the lava material is fetched again to swap the pools back.
        if (!cold && _iced) {
            icy = FinalAscentSupervolcano.Look(out _);
        }
        // Walks backwards so RemoveAt(i) does not skip the pool that slides into the freed slot.
        for (int i = Pools!.Count - 1; i >= 0; i--) {
            var one = Pools[i];
            if (cold) {
                // While frozen, a pool does not age.
                one.Born += Time.deltaTime;
            }
            // A pool whose object was destroyed elsewhere is still freed here, so its mesh is not
            // leaked.
            if (!run || one.Go == null || (now - one.Born) >= Life) {
                Free(one);
                Pools.RemoveAt(i);
                continue;
            }
            float s = Scale(one, now);
            one.Go.transform.localScale = new Vector3(s, 1f, s);
            // Assigns only when the material differs, so nothing is reassigned every frame.
            if (icy != null && (cold || _iced) && one.Go.GetComponent<MeshRenderer>() is MeshRenderer rend
                && rend.sharedMaterial != icy) {
                rend.sharedMaterial = icy;
            }
        }
        // _iced changes only after the loop, so the loop above still sees the old state and can
        // put the lava look back on thaw.
        if (cold != _iced) {
            _iced = cold;
            Plugin.Log.LogInfo($"[FinalAscent] Supervolcano: {Pools.Count} lava pool(s) " +
                $"{(cold ? "frozen" : "molten again")}.");
        }
        if (!cold) {
            HeatOwn(now);
        }
    }

    // Standing inside a pool burns more, standing near its rim burns less.
    private static void HeatOwn(float now) {
        var me = Character.localCharacter;
        if (me == null || me.data == null || me.data.dead || me.refs?.afflictions == null || me.refs.ragdoll == null
            || FinalAscentWeatherEncore.Showing || FinalAscentThunder.Shielded(me)) {
            return;
        }
        var c = me.Center;
        float feet = c.y;
        // The lowest ragdoll part stands in for the feet, while the horizontal distance is taken
        // from the centre.
        foreach (var part in me.refs.ragdoll.partList) {
            if (part != null) {
                feet = Mathf.Min(feet, part.transform.position.y);
            }
        }
        bool underfoot = false;
        bool near = false;
        foreach (var one in Pools) {
            float r = one.Radius * Scale(one, now);
            float dx = c.x - one.At.x;
            float dz = c.z - one.At.z;
            float flat = (dx * dx) + (dz * dz);
            float vertical = feet - (one.At.y + Lift);
            if (vertical < -Units(Below)) {
                continue;
            }
            if (flat <= r * r && vertical <= Units(OnAbove)) {
                underfoot = true;
                // Being inside a pool outranks being near one, so the search can stop.
                break;
            }
            float margin = r + Units(Near);
            if (flat <= margin * margin && vertical <= Units(Above)) {
                near = true;
            }
        }
        // The two burns keep separate clocks: inside gives 0.075 every 0.5 s (0.15 a second), near
        // gives 0.05 every second.
        if (underfoot && now >= _onAt) {
            _onAt = now + OnEvery;
            FinalAscentWeatherApi.Inflict(Key, Tally, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Hot, OnHeat);
        } else if (!underfoot && near && now >= _nearAt) {
            _nearAt = now + NearEvery;
            FinalAscentWeatherApi.Inflict(Key, Tally, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Hot, NearHeat);
        }
    }

    private static void Free(Pool one) {
        if (one.Mesh != null) {
            Object.Destroy(one.Mesh);
        }
        if (one.Go != null) {
            Object.Destroy(one.Go);
        }
    }

    // Run left the Supervolcano (or the map is going down): nothing of it stays,
    // and the next stage starts clean.
    internal static void Drop() {
        foreach (var one in Pools!) {
            Free(one);
        }
        Pools!.Clear();
        // Resetting lets the next run log its first pool again.
        _told = false;
        _iced = false;
    }
}
