/*
 * Describes how a mod styles the start area. A TfaStartStyle groups a ground material, relief
 * settings, a list of TfaStartLayer entries, a single landmark, ambience and water options. Each
 * layer and the landmark name a template, either as an object or through the Find and Vanilla
 * strings. Many numeric settings default to -1 rather than zero. TfaStartSlot keeps only a
 * reference to an internal ModRun and forwards every query to that run or to FinalAscentStartCamp,
 * so each read reflects the run's current state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent.Api;

public enum TfaShadow : int
{
    Auto = 0,
    On = 1,
    Off = 2,
    /// <summary>Auto under the name a mod's start style reads: only the big pieces cast shadows.</summary>
    BigPropOnly = Auto
}

public enum TfaStartKind : int
{
    Rock = 0,
    Plant = 1,
    Cover = 2,
    Tall = 3
}

/// <summary>
/// Zones are single bits and combine with |.
/// </summary>
[Flags]
public enum TfaStartZone : int
{
    None = 0,
    Back = 1,
    Sides = 2,
    Field = 4,
    Bed = 8,
    Path = 16,
    Front = 32
}

public sealed class TfaStartLayer
{
    public GameObject Template { get; set; }
    public string Find { get; set; }
    public string Vanilla { get; set; }
    public TfaShadow Shadows { get; set; }
    public string[] Keep { get; set; }
    public TfaStartKind Kind { get; set; } = TfaStartKind.Plant;
    /// <summary>
    /// The default Sides | Field is 2 | 4 = 6, which covers two zones.
    /// </summary>
    public TfaStartZone Zones { get; set; } = TfaStartZone.Sides | TfaStartZone.Field;
    /// <summary>
    /// Density, Radius, Tilt and Sink default to -1 rather than zero.
    /// </summary>
    public float Density { get; set; } = -1f;
    public float Cluster { get; set; } = 0.5f;
    /// <summary>
    /// Copies are given scales between 0.85 and 1.2 by default.
    /// </summary>
    public float ScaleMin { get; set; } = 0.85f;
    public float ScaleMax { get; set; } = 1.2f;
    public float Radius { get; set; } = -1f;
    public float Tilt { get; set; } = -1f;
    public float Sink { get; set; } = -1f;
}

public sealed class TfaStartLandmark
{
    public GameObject Template { get; set; }
    public string Find { get; set; }
    public string Vanilla { get; set; }
    public float Sink { get; set; }
    public AudioClip Sound { get; set; }
    public float Scale { get; set; } = 1f;
    public float Radius { get; set; } = -1f;
    /// <summary>
    /// Defaults to Color.clear, which is all zero including alpha.
    /// </summary>
    public Color Glow { get; set; } = Color.clear;
    /// <summary>
    /// Defaults to true.
    /// </summary>
    public bool SideGrove { get; set; } = true;
}

public sealed class TfaStartRelief
{
    public float Hill { get; set; } = -1f;
    public float Rough { get; set; } = -1f;
    /// <summary>
    /// This is an int, unlike the float Hill and Rough, and it also defaults to -1.
    /// </summary>
    public int Mounds { get; set; } = -1;
}

public sealed class TfaStartStyle
{
    public Material Ground { get; set; }
    public TfaStartRelief Relief { get; set; }
    public List<TfaStartLayer> Layers { get; set; }
    public TfaStartLandmark Landmark { get; set; }
    public AudioClip Ambience { get; set; }
    /// <summary>
    /// Water is off unless the mod sets it, because the bool defaults to false.
    /// </summary>
    public bool AllowWater { get; set; }
    public Material Water { get; set; }
    public float RockMax { get; set; } = -1f;
    public float AmbienceVolume { get; set; } = 0.5f;
    /// <summary>
    /// Defaults to true.
    /// </summary>
    public bool ClimbPractice { get; set; } = true;
}

public sealed class TfaStartSlot
{
    /// <summary>
    /// The run this slot reads from. The slot copies nothing, so values follow the run as it
    /// changes.
    /// </summary>
    private readonly FinalAscentStartCamp.ModRun _run;

    internal TfaStartSlot(FinalAscentStartCamp.ModRun run)
    {
        _run = run;
    }

    public string Id => _run.Id;
    public ulong Seed => _run.Seed;
    public string Measured => _run.Measured;
    public bool Measuring => _run.Measuring;
    /// <summary>
    /// Null while the run is measuring. Callbacks that run during measuring must handle a missing
    /// holder.
    /// </summary>
    public Transform Holder => _run.Measuring ? null : _run.DressGroup;
    public Bounds Bounds => _run.Bounds;
    public Vector3 Anchor => _run.Plot.Anchor;
    /// <summary>
    /// This is the y component of the plot's anchor.
    /// </summary>
    public float Floor => _run.Plot.Anchor.y;
    public float Front => _run.Plot.Zf;
    public Vector3 Landmark => _run.Landmark;
    public Vector3 WorldShift => Vector3.zero;

    public float PathX(float z) => _run.Plot.PathX(z);
    public float FrontAt(float x) => _run.Plot.FrontAt(x);
    public float Height(float x, float z) => FinalAscentStartCamp.ModHeight(_run, x, z);
    public Vector3 Normal(float x, float z) => FinalAscentStartCamp.ModNormal(_run, x, z);
    public float Lowest(float x, float z, float r) => FinalAscentStartCamp.ModLowest(_run, x, z, r);
    /// <summary>
    /// Forwards with a fixed 0 as the fourth argument.
    /// </summary>
    public TfaStartZone ZoneAt(float x, float z) => FinalAscentStartCamp.ModZone(_run, x, z, 0f);
    public bool IsFree(float x, float z, float r) => FinalAscentStartCamp.ModFree(_run, x, z, r);
    public bool Reserve(float x, float z, float r) => FinalAscentStartCamp.ModReserve(_run, x, z, r);
    /// <summary>
    /// A null name is passed through to ModCopyForDress unchanged.
    /// </summary>
    public GameObject Copy(GameObject template, string name = null) =>
        FinalAscentStartCamp.ModCopyForDress(_run, template, name);
}
