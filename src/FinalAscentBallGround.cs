using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// What a Cactus Ball rolls on, read from the terrain under it. Each material is sorted against the game's
/// own footstep lists (FootStepPlayer) and cached, because a live material never changes.
/// </summary>
internal static class FinalAscentBallGround
{
    internal enum Kind { Rock, Grass, Sand, Snow, Wood, Metal, Water }

    /// <summary>How a surface heard through the ball comes across.</summary>
    internal struct Tint
    {
        internal float Pitch;
        internal float Low;
        internal float High;
        internal float Gain;
    }

    /// <summary>
    /// Keyed by the live material object, so each renderer's instance gets its own entry; the cap
    /// keeps it from growing without bound.
    /// </summary>
    private static readonly Dictionary<Material, Kind> Known = new();
    private static FootStepPlayer _steps;
    private static FootStepPlayer _knownFor;
    private const int KnownMost = 256;

    internal static Tint Of(Kind kind) => kind switch
    {
        Kind.Grass => new Tint { Pitch = 1.00f, Low = 0f, High = 0f, Gain = 1f },
        Kind.Sand => new Tint { Pitch = 0.85f, Low = 1400f, High = 0f, Gain = 0.9f },
        Kind.Snow => new Tint { Pitch = 0.88f, Low = 3000f, High = 350f, Gain = 0.85f },
        Kind.Wood => new Tint { Pitch = 0.95f, Low = 2200f, High = 0f, Gain = 0.9f },
        Kind.Metal => new Tint { Pitch = 1.20f, Low = 0f, High = 800f, Gain = 0.8f },
        Kind.Water => new Tint { Pitch = 0.70f, Low = 600f, High = 0f, Gain = 0.6f },
        _ => new Tint { Pitch = 1.12f, Low = 0f, High = 500f, Gain = 0.8f },
    };

    /// <summary>The terrain under the ball: what sort it is (null when nothing is in reach).</summary>
    internal static Kind? Under(Vector3 at, float reach)
    {
        if (!Physics.Raycast(at, Vector3.down, out RaycastHit hit, reach,
                HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
        { return null; }
        MeshRenderer mesh = hit.collider.GetComponent<MeshRenderer>();
        Material stuff = mesh != null ? mesh.sharedMaterial : null;
        // A wall or a scenery chunk with no mesh underneath still holds the ball up: rock is its sound.
        if (stuff == null) { return Kind.Rock; }
        if (_steps == null) { _steps = Object.FindFirstObjectByType<FootStepPlayer>(); }
        // Without a FootStepPlayer in the scene there are no lists to sort against, so everything
        // sounds as rock.
        if (_steps == null) { return Kind.Rock; }
        // A new FootStepPlayer means new lists, so old sortings are dropped; at 256 entries the
        // whole cache is dropped rather than trimmed.
        if (_knownFor != _steps || Known.Count >= KnownMost) { Known.Clear(); _knownFor = _steps; }
        if (!Known.TryGetValue(stuff, out Kind kind)) { kind = Sort(stuff); Known[stuff] = kind; }
        return kind;
    }

    private static Kind Sort(Material stuff)
    {
        string name = Plain(stuff.name);
        // Order matters: a material listed in several footstep lists takes the first match, sand
        // before grass, snow, wood, metal.
        if (Is(name, _steps.beachSand) || Is(name, _steps.desertSand)) { return Kind.Sand; }
        if (Any(name, _steps.jungleGrass)) { return Kind.Grass; }
        if (Is(name, _steps.iceSnow)) { return Kind.Snow; }
        if (Any(name, _steps.wood)) { return Kind.Wood; }
        if (Any(name, _steps.metal)) { return Kind.Metal; }
        return Kind.Rock;
    }

    /// <summary>"name (Instance)" is the live material: one copy per renderer, one cache entry per terrain.</summary>
    private static string Plain(string name)
    {
        // Strips repeated suffixes too, so "Moss (Instance) (Instance)" compares as "Moss".
        while (name.EndsWith(" (Instance)")) { name = name.Substring(0, name.Length - " (Instance)".Length); }
        return name;
    }

    private static bool Is(string name, Material one) =>
        one != null && Plain(one.name) == name;

    private static bool Any(string name, Material[] all)
    {
        if (all == null) { return false; }
        foreach (Material one in all) { if (Is(name, one)) { return true; } }
        return false;
    }
}
