using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using Hash = ExitGames.Client.Photon.Hashtable;

namespace TrueFinalAscent;

// The plants of the burning stage char while the heat is on ([FinalAscent] Heatstroke).
//
// The burning stage travels in ONE room property: an int under the key "APXES". Only the
// master client writes it. Offline there is no room, so the stage is kept locally.
//
// Materials are shared, so painting them in place would recolor every user of the
// material. Instead, every renderer whose material looks like a plant is pointed at its
// OWN copy of that material. There is one copy per source material, kept in Copies. Every
// GrassRenderer gets its own copy of its grass material too. The copies are painted toward
// char over a few seconds. When the fire ends, the renderers are pointed back at their
// sources and the copies are reset to their original colors.
internal static class FinalAscentHeatScorch
{
    private const string Tag = "[FinalAscent] Heatstroke:";

    // the room property that holds the burning stage
    internal const string RoomKey = "APXES";

    /// <summary>
    /// The room and stage are checked once a second; the walk and the painting run every frame.
    /// </summary>
    private const float CheckEvery = 1f;

    // how long the coals take while burning, and once the fire is no longer fed
    private const float FadeSeconds = 8f, LateFade = 1.5f;

    // renderers looked at per frame
    private const int PerFrame = 2000;

    // how far a copy drifts toward char
    private const float CharShare = 0.94f;

    // burnt-plant color. Dark but not black.
    private static readonly Color Char = new Color(0.045f, 0.035f, 0.03f, 1f);

    // plant-shaped material names
    private static readonly string[] PlantNames =
        new[] { "Leaf", "Leaves", "Bush", "Fern", "Shrub", "Flower", "Ivy", "Vine", "Foliage" };

    // ... and the shader names that say NO
    private static readonly string[] NotPlants =
        new[] { "Particle", "Water", "Fog", "Sprite", "Text", "UI", "Lava", "Skybox" };

    // source material -> its copy: the copy is painted, the renderer gets it. The reverse
    // set tells the copies apart from the sources.
    private static readonly Dictionary<Material, Copy> Copies = new Dictionary<Material, Copy>();
    private static readonly HashSet<Material> OwnLooks = new HashSet<Material>();

    // "is this source a plant", decided once per material
    private static readonly Dictionary<Material, bool> Verdicts = new Dictionary<Material, bool>();

    // re-pointed plant renderers and grass, of the running fire
    private static readonly List<Renderer> Swapped = new List<Renderer>();
    private static readonly List<KeyValuePair<GrassRenderer, Material>> Grass =
        new List<KeyValuePair<GrassRenderer, Material>>();

    /// <summary>
    /// The key of the painted stage, -1 meaning none.
    /// </summary>
    private static int _applied = -1;
    /// <summary>
    /// A shown level of -1 forces the next paint, since the level is never negative.
    /// </summary>
    private static float _level, _nextCheck, _shown = -1f;
    private static int _offline = -1;

    // the painting pass: the stage's renderers, walked piecewise every frame
    private static Renderer[] _work;
    private static int _workAt, _workSwaps;

    // vanilla segment indices are offset by this to keep them apart from our own stage keys
    private const int VanillaKeys = 100000;

    internal static void Tick(bool burning)
    {
        if (Time.time >= _nextCheck)
        {
            _nextCheck = Time.time + CheckEvery;
            // Mark runs before Check so that offline the same pass already sees the new stage; in
            // a room the property may only show up on a later check.
            if (burning) Mark();
            Check();
        }

        if (_applied < 0) return;

        Work();

        // The level only rises while a stage is applied: 0 to 1 takes 8 s while burning and 1.5 s
        // once the fire is no longer fed. At 60 fps that is about 0.0021 or 0.011 per frame.
        _level = Mathf.MoveTowards(_level, 1f, Time.deltaTime / (burning ? FadeSeconds : LateFade));
        if (!Mathf.Approximately(_level, _shown))
        {
            _shown = _level;
            Paint(_level);
        }
    }

    // forget everything and destroy the copies
    internal static void Drop()
    {
        Swapped.Clear();
        Grass.Clear();
        foreach (var own in Copies.Values) if (own.Look != null) UnityEngine.Object.Destroy(own.Look);
        Copies.Clear();
        OwnLooks.Clear();
        Verdicts.Clear();
        _applied = -1;
        _offline = -1;
        _work = null;
    }

    // -- the stage --------------------------------------------------------

    // a stage is standing and the map is loaded
    private static bool Running =>
        (!FinalAscent.Active || FinalAscentBuilder.Ready)
        && MapHandler.Instance != null;

    // the stage standing in the scene: ours while active, else vanilla's segment
    private static int StageNow()
    {
        // Vanilla segment 2 becomes key 100002.
        if (!FinalAscent.Active) return VanillaKeys + (int)MapHandler.CurrentSegmentNumber;
        int segment = FinalAscentRoom.Stage;
        return segment >= 0 ? segment : FinalAscentSegments.KeyOf(FinalAscentSegments.CurrentStage);
    }

    // the burning stage's key, -1 meaning none
    private static int Scorched()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return _offline;

        var room = PhotonNetwork.CurrentRoom.CustomProperties;
        // Anything that is not an int under the key reads as none.
        return room != null
            && room.TryGetValue(RoomKey, out var value) && value is int stage
            ? stage : -1;
    }

    // marks the current stage as burning: locally when offline, in the room by the master
    private static void Mark()
    {
        if (!Running) return;

        int stage = StageNow();
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
        {
            _offline = stage;
            return;
        }

        // Only the master writes, and only when the value differs, so the room is not sent the
        // same property every second.
        if (PhotonNetwork.IsMasterClient && Scorched() != stage)
        {
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hash { { RoomKey, stage } });
            Plugin.Log.LogInfo($"{Tag} plants of stage {stage} scorched (room).");
        }
    }

    // paint exactly the marked stage if it is the one standing, else restore
    private static void Check()
    {
        // With no stage standing nothing counts as scorched, which restores any applied stage.
        int scor = Running ? Scorched() : -1;
        int now = scor >= 0 ? StageNow() : -1;

        bool burning = scor >= 0 && scor == now;
        // Switching stages restores first, so Swapped and Grass only ever hold one stage.
        if (burning && _applied != now)
        {
            if (_applied >= 0) Restore();
            Begin(now);
        }
        else if (!burning && _applied >= 0)
            Restore();
    }

    // the root of one stage: vanilla segments through MapHandler, ours our own
    private static GameObject RootOf(int key)
    {
        if (key >= VanillaKeys)
        {
            var map = MapHandler.Instance;
            int i = key - VanillaKeys;
            return map != null && map.segments != null && i >= 0 && i < map.segments.Length
                ? map.segments[i].segmentParent : null;
        }

        // A key that matches no stage falls back to the current one.
        var stage = StageOf(key) ?? FinalAscentSegments.CurrentStage;
        return stage == null ? null : stage.Root;
    }

    private static FinalAscentStage StageOf(int key)
    {
        foreach (var candidate in FinalAscentSegments.AllStages())
            if (FinalAscentSegments.KeyOf(candidate) == key) return candidate;
        return null;
    }

    // -- the swap ---------------------------------------------------------

    // the stage's renderers are captured at once; the walk over them is spread across frames
    private static void Begin(int key)
    {
        // Set before the root check, so a stage without a root still counts as applied and Check
        // does not retry it every second.
        _applied = key;
        _level = 0f;
        _shown = -1f;
        _workSwaps = 0;

        var root = RootOf(key);
        if (root == null) { _work = null; Plugin.Log.LogInfo($"{Tag} stage {key}: no stage root - no plants to scorch."); return; }

        _work = root.GetComponentsInChildren<Renderer>(true);
        _workAt = 0;

        // grass is drawn by GrassRenderer, not by a renderer: each one gets its own copy of
        // its grass material right away
        foreach (var own in root.GetComponentsInChildren<GrassRenderer>(true))
        {
            var material = own != null ? own.m_grassRenderMaterial : null;
            // A material that is already a copy is skipped, so no copy of a copy is made and Grass
            // never records a copy as a source.
            if (material == null || OwnLooks.Contains(material)) continue;
            Grass.Add(new KeyValuePair<GrassRenderer, Material>(own, material));
            // Copies are keyed by source material, so grass renderers sharing a material share one
            // copy.
            own.m_grassRenderMaterial = CopyOf(material).Look;
        }

        Plugin.Log.LogInfo($"{Tag} scorching the plants of stage {key} ('{root.name}', {_work.Length} renderers to look at, " +
                           $"{Grass.Count} grass renderers).");
    }

    // walks a slice of the captured renderers and points plant renderers at copies
    private static void Work()
    {
        if (_work == null) return;

        // 5000 renderers take three frames at 2000 per frame.
        int end = Mathf.Min(_work.Length, _workAt + PerFrame);
        while (_workAt < end)
        {
            var renderer = _work[_workAt];
            // plain mesh renderers only
            if (renderer != null && (renderer is MeshRenderer || renderer is SkinnedMeshRenderer))
            {
                var materials = renderer.sharedMaterials;

                // first the question that decides the whole renderer
                bool plants = false;
                // Copies are skipped, so a renderer whose plant materials are already copies is
                // not added to Swapped a second time.
                for (int i = 0; i < materials.Length; i++)
                    if (materials[i] != null && !OwnLooks.Contains(materials[i]) && IsPlant(materials[i])) { plants = true; break; }

                // items lying in the stage are never repointed
                if (plants && renderer.GetComponentInParent<Item>(true) == null)
                {
                    // Only plant materials are replaced; other materials of the same renderer stay
                    // shared.
                    for (int i = 0; i < materials.Length; i++)
                        if (materials[i] != null && !OwnLooks.Contains(materials[i]) && IsPlant(materials[i]))
                            materials[i] = CopyOf(materials[i]).Look;

                    // The sharedMaterials getter hands out a copy of the array, so the edits only
                    // take effect when assigned back.
                    renderer.sharedMaterials = materials;
                    Swapped.Add(renderer);
                    _workSwaps++;
                }
            }
            _workAt++;
        }

        if (_workAt >= _work.Length)
        {
            Plugin.Log.LogInfo($"{Tag} stage {_applied}: {_workSwaps} plant renderers scorched with {Copies.Count} material copies.");
            _work = null;
            // Copies made during the walk start at their original colors; forcing a repaint paints
            // them to the current level even after it has settled at 1.
            _shown = -1f;
        }
    }

    // IS IT A PLANT? Decided once per source material. A shader named Foliage or Grass says
    // plant; else, unless the shader name says NO, the material's name decides.
    private static bool IsPlant(Material look)
    {
        // Negative verdicts are cached too, so every material is judged only once.
        if (Verdicts.TryGetValue(look, out bool decided)) return decided;

        var shader = FinalAscentNightShaders.OriginalOf(look);
        string shaderName = shader != null ? shader.name : "";

        decided = false;
        // A Foliage or Grass shader wins even over the NO list; an empty shader name leaves the
        // decision to the material name.
        if (shaderName.IndexOf("Foliage", StringComparison.OrdinalIgnoreCase) >= 0
            || shaderName.IndexOf("Grass", StringComparison.OrdinalIgnoreCase) >= 0)
            decided = true;
        else
        {
            bool notPlant = false;
            foreach (var token in NotPlants) notPlant |= shaderName.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
            if (!notPlant)
                foreach (var name in PlantNames) decided |= look.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        Verdicts[look] = decided;
        return decided;
    }

    // the source's own copy, created once, with the original value of every color property
    private static Copy CopyOf(Material source)
    {
        // A copy whose material was destroyed is made again and replaces the old entry.
        if (Copies.TryGetValue(source, out var existing) && existing.Look != null) return existing;

        var look = new Material(source) { name = source.name };
        var ids = new List<int>();
        var from = new List<Color>();

        // every color property of the shader
        var shader = look.shader;
        // From holds the colors as they were when the copy was made; Paint(0) returns to exactly
        // these.
        for (int i = 0; shader != null && i < shader.GetPropertyCount(); i++)
        {
            if (shader.GetPropertyType(i) != ShaderPropertyType.Color) continue;
            int id = shader.GetPropertyNameId(i);
            ids.Add(id);
            from.Add(look.GetColor(id));
        }

        var own = new Copy { Source = source, Look = look, Ids = ids.ToArray(), From = from.ToArray() };
        Copies[source] = own;
        OwnLooks.Add(look);
        return own;
    }

    // -- the burn ---------------------------------------------------------

    private static void Paint(float share)
    {
        // The weight tops out at 0.94: a green of (0.3, 0.6, 0.2) ends near (0.060, 0.069, 0.040),
        // and at share 0.5 the weight is 0.47.
        float weight = share * CharShare;
        foreach (var own in Copies.Values)
        {
            if (own.Look == null) continue;
            for (int i = 0; i < own.Ids.Length; i++)
            {
                var to = own.From[i];
                var color = Color.Lerp(to, Char, weight);
                // Without this, the alpha of 1 in Char would pull every color toward opaque.
                color.a = to.a;   // alpha stays as it was
                own.Look.SetColor(own.Ids[i], color);
            }
        }
    }

    // point every renderer back at its source, restore the colors, the books empty
    private static void Restore()
    {
        int restored = 0;
        foreach (var renderer in Swapped)
        {
            if (renderer == null) continue;
            var materials = renderer.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < materials.Length; i++)
            {
                // Materials that are not copies are left as they are.
                var source = SourceOf(materials[i]);
                if (source != null)
                {
                    materials[i] = source;
                    changed = true;
                }
            }
            if (changed) { renderer.sharedMaterials = materials; restored++; }
        }

        // every grass renderer still on a copy is pointed back at its source
        foreach (var own in Grass)
            if (own.Key != null && OwnLooks.Contains(own.Key.m_grassRenderMaterial))
                own.Key.m_grassRenderMaterial = own.Value;

        // Resets every copy to the colors it was created with; the copies stay in Copies and are
        // reused by a later fire, and only Drop destroys them.
        Paint(0f);
        Plugin.Log.LogInfo($"{Tag} stage {_applied} over - {restored} plant renderers green again.");
        Swapped.Clear();
        Grass.Clear();
        _work = null;
        _applied = -1;
        _level = 0f;
        _shown = -1f;
    }

    // which source a copy was made from
    private static Material SourceOf(Material look)
    {
        if (look == null || !OwnLooks.Contains(look)) return null;
        foreach (var own in Copies.Values) if (own.Look == look) return own.Source;
        return null;
    }

    /// <summary>
    /// Ids and From are parallel: From[i] is the original color of property Ids[i].
    /// </summary>
    private sealed class Copy
    {
        internal Material Source;
        internal Material Look;
        internal int[] Ids;
        internal Color[] From;
    }
}
