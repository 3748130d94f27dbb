using System;
using UnityEngine;

namespace TrueFinalAscent;

internal enum ApoLevel : int
{
    Off = 0,
    Relaxed = 1,
    Normal = 2,
    Extreme = 3,
    Impossible = 4,
    Nightmare = 5
}

/// <summary>
/// Numbered from 1 here, while Place starts at 0, so the same name has different numbers in the two
/// enums (Shore is 1 here and 0 in Place).
/// </summary>
internal enum ChainKind : byte
{
    Shore = 1,
    Tropics = 2,
    Roots = 3,
    Alpine = 4,
    Mesa = 5,
    Caldera = 6,
    Kiln = 7,
    Gloom = 8,
    Citadel = 9,
    Nadir = 10,
    /// <summary>
    /// Random sits after the real regions and is not a place.
    /// </summary>
    Random = 11,
    /// <summary>
    /// Landmark stages past the regions (the orb fog holds still on them); they are stage kinds,
    /// never a chain block of their own.
    /// </summary>
    LeftWall = 12,
    Rainbow = 13,
    Pyramid = 14,
    SevenArches = 15,
    Spirefall = 16
}

internal enum ClockRule : int
{
    None = 0,
    Night = 1,
    Day = 2,
    NightUnlessSnow = 3
}

internal enum GhostTone : int
{
    Red = 0,
    Blue = 1,
    Green = 2,
    Purple = 3
}

internal enum NameStyle : int
{
    Auto = 0,
    Plain = 1,
    Silver = 2,
    Gold = 3,
    Diamond = 4,
    Rainbow = 5,
    Apocalypse = 6,
    Scoutmaster = 7,
    Thunderstorm = 8,
    CherryBlossom = 9,
    Snowflake = 10,
    /// <summary>What a style number this version does not know is shown as: the plain name.</summary>
    Default = Plain,
    /// <summary>The plain name under its second name, for lists that tell the two apart.</summary>
    PlainAlt = Plain,
    /// <summary>No name colour: the plain name.</summary>
    Off = Plain
}

internal enum Place : int
{
    Shore = 0,
    Tropics = 1,
    Roots = 2,
    Alpine = 3,
    Mesa = 4,
    Caldera = 5,
    Kiln = 6,
    Gloom = 7,
    Citadel = 8,
    /// <summary>
    /// Peak has no ChainKind match, and Nadir is 10 in both enums.
    /// </summary>
    Peak = 9,
    Nadir = 10,
    Unknown = 11
}

internal enum ScaleAxis : int
{
    None = 0,
    Height = 1,
    Length = 2
}

internal struct StartHold
{
    internal GameObject Made;
    internal string Name;
    internal Vector3 At;
    internal float Ground;
    internal float Height;
    internal float Radius;
    internal float Scale;
    internal float Yaw;
    internal uint Seed;
}

/// <summary>
/// A ushort flags value; the ten bits reach up to 512, and the combined mask is 1023.
/// </summary>
[Flags]
internal enum StartKeep : ushort
{
    None = 0,
    Climb = 1,
    Water = 2,
    Heat = 4,
    Audio = 8,
    Glow = 16,
    Wobble = 32,
    SafeBounce = 64,
    Spawner = 128,
    Particles = 256,
    Collide = 512,
    /// <summary>Set on a copy that must not take the tint the start area gives to what hurts.</summary>
    NoEnemyTint = 1024,
    /// <summary>A plain copy: its shape and nothing that acts.</summary>
    Plain = None,
    /// <summary>Decoration: its looks and its sound.</summary>
    Decor = Glow | Wobble | Particles | Audio,
    /// <summary>Only what is seen: glow, wobble and particles.</summary>
    Visual = Glow | Wobble | Particles,
    /// <summary>A supply: its spawner.</summary>
    Supply = Spawner,
    /// <summary>The base of a ward mark: its glow, particles and sound.</summary>
    WardBase = Glow | Particles | Audio,
    /// <summary>Everything the copy can keep.</summary>
    Any = Climb | Water | Heat | Audio | Glow | Wobble | SafeBounce | Spawner | Particles | Collide
}

internal enum StartSides : byte
{
    Grown = 0,
    Rock = 1,
    Plates = 2
}

/// <summary>
/// This internal zone list is numbered from 0 and differs from the public TfaStartZone flags, so
/// one cannot be cast to the other.
/// </summary>
internal enum StartZone : byte
{
    Back = 0,
    Berm = 1,
    Field = 2,
    Ring = 3,
    Front = 4,
    Bed = 5,
    PathEdge = 6,
    Fill = 7,
    /// <summary>The skyline band behind the back (rows 14 to 32 past the grid's back row); a foot camp has none.</summary>
    Overlook = 8
}

internal enum WeatherCluster : int
{
    Normal = 0,
    Rare = 1,
    Special = 2
}

internal enum WeatherValueKind : int
{
    Float = 0,
    Int = 1,
    Bool = 2,
    Choice = 3
}

internal enum WeatherValueWhen : int
{
    Live = 0,
    Start = 1,
    End = 2
}
