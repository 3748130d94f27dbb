/*
 * Describes biomes supplied by other mods. A mod fills a TfaBiome with callbacks and settings and
 * passes it to Register, which forwards it to FinalAscentModBiomes. The callbacks receive a
 * TfaBiomeSlot, which the assembly builds with the biome's position, its neighbours, its
 * campfires, the sky and a seed. A mod can reassign only the slot's Sky; the other slot properties
 * are read-only or set internally. World shift is always zero here, so ToAbsolute returns its
 * input unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent.Api;

/// <summary>
/// The values are powers of two so they combine, for example Weather | ColdNight is 3.
/// </summary>
[Flags]
public enum TfaFrameParts : int
{
    None = 0,
    Weather = 1,
    ColdNight = 2
}

public sealed class TfaBiome
{
    public Func<TfaBiomeSlot, string> Measure { get; set; }
    public Func<TfaBiomeSlot, IEnumerator> Build { get; set; }
    public Action<TfaBiomeSlot, bool> PlayersHere { get; set; }
    public Func<string, string, string, bool> Fits { get; set; }
    /// <summary>
    /// Defaults to None (0), so nothing is dropped unless the mod sets parts.
    /// </summary>
    public TfaFrameParts DropFromFrame { get; set; }
    public Dictionary<string, int> Weathers { get; set; }
    public Func<ulong, int> Rise { get; set; }
    public TfaStartStyle Start { get; set; }
    public Action<TfaStartSlot> DressStart { get; set; }
    public Func<TfaStartSlot, string> MeasureStart { get; set; }

    public string Id { get; set; } = "";
    public string Version { get; set; } = "";
    /// <summary>
    /// Defaults to an empty array rather than null.
    /// </summary>
    public string[] Replaces { get; set; } = new string[0];
    /// <summary>
    /// Defaults to 1.
    /// </summary>
    public int MaxPerRun { get; set; } = 1;
    public Dictionary<string, string> Names { get; set; } = new();
    public Color Ink { get; set; } = Color.white;
    public int ApiLevel { get; set; } = 1;
    public bool InBuilder { get; set; } = true;
    public float FogPace { get; set; } = 1f;
}

public sealed class TfaBiomeSlot
{
    internal TfaBiomeSlot(TfaBiome biome, string replaces, int position, int occurrence, string previous, string next,
        GameObject root, Campfire start, Campfire end, GameObject endGroup, GameObject vanillaTerrain,
        DayNightProfile sky, ulong seed, string measured)
    {
        Biome = biome;
        Replaces = replaces;
        Position = position;
        Occurrence = occurrence;
        Previous = previous;
        Next = next;
        Root = root;
        StartCampfire = start;
        EndCampfire = end;
        EndCampfireGroup = endGroup;
        VanillaTerrain = vanillaTerrain;
        Sky = sky;
        Seed = seed;
        Measured = measured;
    }

    public TfaBiome Biome { get; }
    public string Replaces { get; }
    public int Position { get; }
    public int Occurrence { get; }
    public string Previous { get; }
    public string Next { get; }
    public GameObject Root { get; }
    public Campfire StartCampfire { get; }
    public Campfire EndCampfire { get; }
    public GameObject EndCampfireGroup { get; }
    public GameObject VanillaTerrain { get; }
    /// <summary>
    /// This is the only slot property with a public setter, so a callback may assign a different
    /// sky.
    /// </summary>
    public DayNightProfile Sky { get; set; }
    public ulong Seed { get; }
    /// <summary>
    /// The assembly can update this after construction.
    /// </summary>
    public string Measured { get; internal set; }

    /// <summary>
    /// False while FinalAscentDaily.Running is true.
    /// </summary>
    public bool OwnWeatherAllowed => !FinalAscentDaily.Running;

    public Vector3 StartPoint { get; internal set; }
    public Vector3 EndPoint { get; internal set; }
    public bool InBuilder { get; internal set; }
    /// <summary>
    /// Rise and the start and end points are set by the assembly after construction.
    /// </summary>
    public int Rise { get; internal set; }
    /// <summary>
    /// This is zero, as TfaBiomes.WorldShift is.
    /// </summary>
    public Vector3 WorldShift => Vector3.zero;
}

public static class TfaBiomes
{
    public static int ApiVersion => 4;

    public static Vector3 WorldShift => Vector3.zero;

    public static Vector3 ToAbsolute(Vector3 world) => world;

    /// <summary>
    /// True if any one of the three run flags says so.
    /// </summary>
    public static bool IsFinalAscentRun =>
        FinalAscent.Active || FinalAscentRoom.SaysActive || FinalAscentLobbyMark.Says;

    public static bool Register(TfaBiome biome) => FinalAscentModBiomes.Register(biome);
}
