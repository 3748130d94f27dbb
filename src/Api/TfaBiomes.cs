/*
 * Describes a mod-registered Final Ascent biome and its start platform as data plus callbacks, for
 * mods to pass into the game. A mod fills a TfaBiome with settings and delegates and hands it to
 * TfaBiomes.Register, which forwards it to the assembly's biome registry. For each placement, the
 * assembly builds a TfaBiomeSlot carrying the run context, meaning neighbours, campfires, root
 * objects, sky and seed, and the biome's callbacks receive that slot. TfaStartLayer and
 * TfaStartLandmark describe scatter layers and single landmarks for the start platform.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent.Api
{
    /// <summary>
    /// A mod-authored Final Ascent biome and its start platform.
    /// </summary>
    public sealed class TfaBiome
    {
        public string Id { get; set; } = "";
        public string Version { get; set; } = "";
        public System.Func<TfaBiomeSlot, string> Measure { get; set; }
        /// <summary>
        /// Build returns an IEnumerator, which is the shape Unity coroutines use, so the build step
        /// can be spread over several steps.
        /// </summary>
        public System.Func<TfaBiomeSlot, System.Collections.IEnumerator> Build { get; set; }
        public System.Action<TfaBiomeSlot, bool> PlayersHere { get; set; }
        /// <summary>
        /// Starts as an empty array rather than null, so code that reads Replaces can loop over it
        /// without a null check.
        /// </summary>
        public string[] Replaces { get; set; } = new string[0];
        public Dictionary<string, string> Names { get; set; } = new Dictionary<string, string>();
        public Color Ink { get; set; } = Color.white;
        public int ApiLevel { get; set; } = 1;
        public int MaxPerRun { get; set; } = 1;
        public System.Func<string, string, string, bool> Fits { get; set; }
        public TfaFrameParts DropFromFrame { get; set; }
        public bool InBuilder { get; set; } = true;
        public float FogPace { get; set; } = 1f;
        public Dictionary<string, int> Weathers { get; set; }
        public System.Func<ulong, int> Rise { get; set; }
        public TfaStartStyle Start { get; set; }
        public System.Action<TfaStartSlot> DressStart { get; set; }
        public System.Func<TfaStartSlot, string> MeasureStart { get; set; }
    }

    public sealed class TfaBiomeSlot
    {
        /// <summary>
        /// The constructor is internal, so only this assembly creates slots. Mod callbacks receive
        /// them finished and mostly read-only.
        /// </summary>
        internal TfaBiomeSlot(TfaBiome biome, string replaces, int position, int occurrence, string previous, string next, GameObject root, Campfire start, Campfire end, GameObject endGroup, GameObject vanillaTerrain, DayNightProfile sky, ulong seed, string measured)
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
            this.Sky = sky;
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
        /// Sky is the only property with a public setter, so a biome's callbacks can swap in their
        /// own DayNightProfile.
        /// </summary>
        public DayNightProfile Sky { get; set; }
        public ulong Seed { get; }
        /// <summary>
        /// Measured and the properties below can be set only inside the assembly, so they can
        /// change after construction while a mod can only read them.
        /// </summary>
        public string Measured { get; internal set; }
        public Vector3 StartPoint { get; internal set; }
        public Vector3 EndPoint { get; internal set; }
        public bool InBuilder { get; internal set; }
        public int Rise { get; internal set; }
        /// <summary>
        /// False whenever FinalAscentDaily.Running is set, and true otherwise.
        /// </summary>
        public bool OwnWeatherAllowed => !FinalAscentDaily.Running;
        /// <summary>
        /// The shift is always zero here, as in TfaBiomes.WorldShift.
        /// </summary>
        public Vector3 WorldShift => Vector3.zero;
    }

    public static class TfaBiomes
    {
        public static int ApiVersion => 4;
        public static Vector3 WorldShift => Vector3.zero;
        /// <summary>
        /// The identity: a world position is returned unchanged, which matches the zero WorldShift.
        /// </summary>
        public static Vector3 ToAbsolute(Vector3 world) => world;
        /// <summary>
        /// True if any one of the three run flags says so.
        /// </summary>
        public static bool IsFinalAscentRun => FinalAscent.Active || FinalAscentRoom.SaysActive || FinalAscentLobbyMark.Says;

        /// <summary>
        /// Hands the biome to FinalAscentModBiomes.Register and returns that method's result
        /// unchanged.
        /// </summary>
        public static bool Register(TfaBiome biome)
        {
            return FinalAscentModBiomes.Register(biome);
        }
    }

    public sealed class TfaStartLayer
    {
        public GameObject Template { get; set; }
        public string Find { get; set; }
        public string Vanilla { get; set; }
        public TfaStartKind Kind { get; set; } = TfaStartKind.Plant;
        /// <summary>
        /// A flags value: the default enables both the Sides and Field zones.
        /// </summary>
        public TfaStartZone Zones { get; set; } = TfaStartZone.Sides | TfaStartZone.Field;
        public float Density { get; set; } = -1f;
        public float Cluster { get; set; } = 0.50f;
        /// <summary>
        /// With the defaults, scales fall between 0.85 and 1.20.
        /// </summary>
        public float ScaleMin { get; set; } = 0.85f;
        public float ScaleMax { get; set; } = 1.20f;
        public float Radius { get; set; } = -1f;
        public float Tilt { get; set; } = -1f;
        public float Sink { get; set; } = -1f;
        public TfaShadow Shadows { get; set; }
        public string[] Keep { get; set; }
    }

    public sealed class TfaStartLandmark
    {
        public GameObject Template { get; set; }
        public string Find { get; set; }
        public string Vanilla { get; set; }
        public float Scale { get; set; } = 1f;
        public float Radius { get; set; } = -1f;
        public float Sink { get; set; }
        /// <summary>
        /// Color.clear has zero alpha, so the default carries no visible glow colour.
        /// </summary>
        public Color Glow { get; set; } = Color.clear;
        public AudioClip Sound { get; set; }
        public bool SideGrove { get; set; } = true;
    }
}
