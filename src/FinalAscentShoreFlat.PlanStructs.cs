/*
 * Declares the data shapes that the shore-flat planner fills and reads: sea-bed chunks and their
 * look sets, islands, coral reefs and pieces, creatures, caves, canyon features, wreck pieces,
 * serpents and bridges. Almost everything here is bare fields. Besides field initialisers and two
 * enum aliases, the only computed members are Island.Reach, JellySwarm.Reach and Overhang.R. The
 * structs are copied on assignment, while the sealed classes are shared by reference. That
 * difference decides whether a change made through a local variable reaches the stored item.
 */
using System.Collections.Generic;
using UnityEngine;
namespace TrueFinalAscent;

internal static partial class FinalAscentShoreFlat
{
	internal sealed partial class BedLookSet
	{
		/// <summary>
		/// The five lists are readonly, so each set keeps the same list objects for its whole life.
		/// Callers clear and refill them in place, and every holder of a reference to the set sees
		/// the same contents.
		/// </summary>
		internal readonly List<Vector3> V = new List<Vector3>();

		internal readonly List<Vector3> N = new List<Vector3>();

		internal readonly List<Color32> C = new List<Color32>();

		internal readonly List<int> Tris = new List<int>();

		internal readonly List<int> Looks = new List<int>();
	}

	internal sealed class BedAhead
	{
		/// <summary>
		/// Grid starts null until assigned. Chunks starts as an empty list that can be filled but
		/// never replaced.
		/// </summary>
		internal BedGrid Grid;

		internal readonly List<BedChunkAhead> Chunks = new List<BedChunkAhead>();
	}

	internal sealed class BedChunkAhead
	{
		/// <summary>
		/// A0, A1, B0 and B1 default to 0. Nothing here enforces an order between each pair.
		/// </summary>
		internal int A0;

		internal int A1;

		internal int B0;

		internal int B1;

		/// <summary>
		/// Quads, Near and Far have no initialiser and stay null until set. This differs from
		/// BedAhead and BedLookSet, whose lists exist from construction.
		/// </summary>
		internal List<Vector2Int> Quads;

		internal BedLookSet Near;

		internal BedLookSet Far;
	}

	/// <summary>
	/// Island is a struct, so reading one out of a List&lt;Island&gt; gives a copy. Field changes
	/// made on that copy must be written back, or made through an array element, to persist.
	/// </summary>
	internal struct Island
	{
		internal float X;

		internal float Z;

		internal float Radius;

		internal float Top;

		internal float Flank;

		internal uint Seed;

		internal bool Large;

		internal bool Refuge;

		internal bool Wreck;

		internal bool Reef;

		internal IslandKind Kind;

		internal int Dir;

		internal float Half;

		internal float Bend;

		internal float Ring;

		internal float Low;

		internal float Mid;

		internal float Wave;

		internal float LobeX;

		internal float LobeZ;

		internal float LobeR;

		internal float Lobe2X;

		internal float Lobe2Z;

		internal float Lobe2R;

		internal float AX;

		internal float AZ;

		internal float BX;

		internal float BZ;

		internal float Body;

		internal float Solid;

		internal float Far;

		internal float PoolX;

		internal float PoolZ;

		internal float PoolR;

		/// <summary>
		/// Reach uses Far for any Kind other than the zero value of IslandKind. Otherwise it
		/// derives the reach as 1.22 times Radius plus Flank. For example, Radius 10 and Flank 2
		/// give 12.2 + 2 = 14.2.
		/// </summary>
		internal float Reach => (Kind != 0) ? Far : (Radius * 1.22f + Flank);
	}

	/// <summary>
	/// Accumulator whose fields start at chosen defaults rather than all zero, so counts can simply
	/// be added to and extremes compared against.
	/// </summary>
	internal sealed class CoralTestAcc
	{
		internal int Heads;

		internal int Thin;

		internal int Patches;

		internal int Varied;

		internal int PatchesLow;

		internal int Layouts;

		/// <summary>
		/// Worst and InRockWorst start null, so a reader must allow for no value having been
		/// recorded.
		/// </summary>
		internal string Worst;

		internal int Solid;

		internal int Scenery;

		internal int Bases;

		internal int MostWindow;

		internal int MostSeen;

		internal long MostSeenTris;

		internal int InRock;

		internal int Tables;

		internal int TablesOnBase;

		internal string InRockWorst;

		/// <summary>
		/// Repeat and every other bool flag here starts true. It becomes false only if some code
		/// clears it.
		/// </summary>
		internal bool Repeat = true;

		/// <summary>
		/// Being a HashSet, Kinds ignores duplicates. Its Count is the number of distinct CoralKind
		/// values added, at most 11.
		/// </summary>
		internal readonly HashSet<CoralKind> Kinds = new HashSet<CoralKind>();

		internal bool Tops = true;

		internal bool Inside = true;

		internal bool Counts = true;

		internal bool Fans = true;

		internal bool Stony = true;

		internal bool Colours = true;

		internal bool Budget = true;

		/// <summary>
		/// PerKind has 11 slots, matching the 11 CoralKind members Staghorn (0) through Star (10).
		/// Adding a CoralKind leaves this array a slot short of the enum.
		/// </summary>
		internal readonly int[] PerKind = new int[11];

		/// <summary>
		/// Seeded with int.MaxValue so any real count is smaller and replaces it on a least-value
		/// comparison. If nothing is recorded, it stays at int.MaxValue.
		/// </summary>
		internal int LeastColours = int.MaxValue;

		/// <summary>
		/// Starts at float.MaxValue for the same reason as LeastColours.
		/// </summary>
		internal float SpanLeast = float.MaxValue;

		internal int Reefs;

		internal int ReefHeads;

		internal int ShoreReefs;

		internal int NearSame;

		internal int NearAll;

		internal float Hundreds;

		internal float SpanSum;

		internal int ReefSolid;

		internal int ReefFans;

		internal int BigFans;

		internal bool Families = true;

		internal bool Distinct = true;

		internal int Loose;

		internal int BedInside;

		internal int BedOn;

		internal int BedDense;

		internal int Tufts;

		internal long BedTris;

		internal int BedQuads;

		internal int BedColoured;

		internal int BedMixed;

		internal int BedSeams;

		internal int BedShared;

		internal int BedVerts;

		internal int BedTrisSeen;

		internal bool BedRange = true;

		internal bool TuftsCoarse = true;

		internal bool BedLookOk = true;

		/// <summary>
		/// Starts at 255, the top of a Color32 channel, so any channel value compared for a minimum
		/// is at most this.
		/// </summary>
		internal int BedRedLeast = 255;

		/// <summary>
		/// Starts at 1, and 1 stays the result if no smaller value is ever recorded.
		/// </summary>
		internal float BedUpLeast = 1f;

		internal int ReliefHigh;

		internal int ReliefLow;

		internal int ReliefInner;

		internal int Bommies;

		internal int Litter;

		/// <summary>
		/// Negative infinity lets the first finite height compared for a maximum replace it.
		/// ReliefMax, by contrast, starts at 0.
		/// </summary>
		internal float ReliefTop = float.NegativeInfinity;

		internal float ReliefMax;

		/// <summary>
		/// Starts at float.MaxValue so a least-value comparison takes the first real span.
		/// </summary>
		internal float ReliefSpanLeast = float.MaxValue;
	}

	/// <summary>
	/// Members take implicit values from 0 in order. Inserting one mid-list renumbers every later
	/// member, and with it any stored int or array index tied to them.
	/// </summary>
	internal enum CoralKind
	{
		Staghorn,
		Bush,
		Fan,
		Brain,
		Table,
		Finger,
		Tube,
		Soft,
		Whip,
		// Scenery pieces (CoralScenery): no collider, never on a base.
		Anemone,
		Star
	}

	internal enum CoralTheme
	{
		Branch,
		Massive,
		Fans,
		Mixed
	}

	/// <summary>
	/// Lobes, Keep and Bommies are arrays, so copying a CoralReef copies only the references. Two
	/// copies share and can mutate the same arrays.
	/// </summary>
	internal struct CoralReef
	{
		internal float X;

		internal float Z;

		internal float R;

		internal float Reach;

		internal bool Shore;

		internal int FirstHead;

		internal int Heads;

		internal int FirstPatch;

		internal int Patches;

		/// <summary>
		/// Null until assigned; a default CoralReef has no arrays.
		/// </summary>
		internal Vector3[] Lobes;

		internal uint Wobble;

		internal float Outline;

		internal Vector3[] Keep;

		internal Vector4[] Bommies;
	}

	internal struct CoralPatch
	{
		internal float X;

		internal float Z;

		internal int Colour;

		internal CoralTheme Theme;

		internal int Current;

		internal uint Seed;
	}

	internal struct CoralBase
	{
		internal float X;

		internal float Z;

		internal float Size;

		internal float Rise;

		internal float Ground;

		internal uint Seed;
	}

	/// <summary>
	/// A struct like the other plan records, so edits to a copy taken from a list are lost unless
	/// written back.
	/// </summary>
	internal struct CoralPiece
	{
		internal CoralKind Kind;

		internal int Variant;

		internal float X;

		internal float Y;

		internal float Z;

		internal float Yaw;

		internal int Tilt;

		internal int TiltDir;

		internal float Scale;

		internal int Colour;

		internal int Body;

		internal int Tips;

		/// <summary>
		/// OnBase is an int rather than a bool. Its meaning depends on the code that sets it.
		/// </summary>
		internal int OnBase;

		internal bool Perch;
	}

	internal struct JunglePlant
	{
		internal float X;

		internal float Z;

		internal int Kind;

		internal float Yaw;

		internal float Size;

		internal int Island;
	}

	internal struct Creek
	{
		internal float X0;

		internal float Amp;

		internal float Wave;

		internal float Half;

		internal float Depth;

		internal uint Seed;
	}

	internal struct KelpBladder
	{
		internal int Id;

		internal int Stalk;

		internal float Along;

		internal Vector3 At;

		internal float R;
	}

	internal struct KelpClump
	{
		internal float X;

		internal float Y;

		internal float Z;

		internal float Yaw;

		internal float Share;

		internal float Width;

		internal float Phase;

		internal int Variant;
	}

	/// <summary>
	/// The per-member arrays (PX through Phase) start null. Count is stored separately and nothing
	/// here ties it to their lengths.
	/// </summary>
	internal sealed class EelGroup
	{
		internal int Slot;

		internal uint Seed;

		internal int Home;

		internal float X;

		internal float Y;

		internal float Z;

		internal float Reach;

		internal int Count;

		internal float[] PX;

		internal float[] PY;

		internal float[] PZ;

		internal float[] FX;

		internal float[] FZ;

		internal float[] Tilt;

		internal float[] Length;

		internal float[] Phase;

		internal float Spark;
	}

	/// <summary>
	/// A class, so groups held in a list are shared. A change through any reference is seen
	/// everywhere. Its arrays start null like EelGroup's.
	/// </summary>
	internal sealed class CritterGroup
	{
		internal CritterKind Kind;

		internal CritterHome Home;

		internal int Slot;

		internal uint Seed;

		internal float AX;

		internal float AZ;

		internal float AR;

		internal int State;

		internal float X;

		internal float Z;

		internal float Reach;

		internal int Count;

		internal bool Rim;

		internal float[] PX;

		internal float[] PY;

		internal float[] PZ;

		internal float[] Yaw;

		internal float[] Size;

		internal float[] Roll;

		internal Color[] Tint;

		internal float[] SX;

		internal float[] SY;

		internal float[] SZ;

		/// <summary>
		/// Glow and HaloUp are value fields and start at their defaults, which are transparent
		/// black and the zero vector.
		/// </summary>
		internal Color Glow;

		internal Vector3[] Halo;

		internal Vector3 HaloUp;

		internal int[] Step;

		internal float[] Mark;

		internal float[] Calm;

		internal Vector3[] Off;

		internal Vector3[] Start;

		internal Vector3[] Aim;

		internal float[] Hide;
	}

	/// <summary>
	/// Every array field starts null. Smoothed and the counters start false or 0.
	/// </summary>
	internal sealed class DolphinPlan
	{
		internal int Slot;

		internal int Of;

		internal uint Seed;

		internal int State;

		internal float Z0;

		internal float Z1;

		internal int NX;

		internal int NZ;

		internal int Row;

		internal float GX;

		internal float GZ;

		/// <summary>
		/// Water is a byte array, unlike the float arrays around it.
		/// </summary>
		internal byte[] Water;

		internal float[] PX;

		internal float[] PZ;

		internal float Step;

		internal float Length;

		internal bool Smoothed;

		internal int Shallow;

		internal int Marks;

		internal int Kept;

		internal float DeepShare;

		internal float[] Len;

		internal float[] Speed;

		internal float[] StartT;

		internal float[] StartS;

		internal bool[] Jumps;

		internal float CycleT;

		internal float CycleS;

		internal float Start;

		internal float P1;

		internal float P2;

		internal float P3;

		internal float JumpShift;
	}

	/// <summary>
	/// A single creature held as a class, so its State, Step and Mark fields can be updated through
	/// any reference to it.
	/// </summary>
	internal sealed class Squid
	{
		internal int Slot;

		internal uint Seed;

		internal int State;

		internal float CX;

		internal float CZ;

		internal float RX;

		internal float RZ;

		internal float Cos;

		internal float Sin;

		internal float Dir;

		internal float Length;

		internal float Reach;

		internal float[] Ground;

		internal float Speed;

		internal float Pulse;

		internal float Depth;

		internal float Phase;

		/// <summary>
		/// Start is the one double among this class's timing fields.
		/// </summary>
		internal double Start;

		internal float Size;

		internal Color Tint;

		internal int Step;

		internal float Mark;

		internal float Calm;

		internal Vector3 From;

		internal Vector3 Aim;

		internal Vector3 Way;

		/// <summary>
		/// Show is the only field given a starting value, 1. Every other field starts at its
		/// default.
		/// </summary>
		internal float Show = 1f;
	}

	internal sealed class JellySwarm
	{
		internal int Slot;

		internal int Of;

		internal uint Seed;

		internal int State;

		internal float CX;

		internal float CZ;

		internal float Roam;

		internal float AX;

		internal float AZ;

		internal float W1;

		internal float W2;

		internal float P1;

		internal float P2;

		internal float Swirl;

		internal float Patch;

		internal int Count;

		internal float[] BX;

		internal float[] BZ;

		internal float[] Size;

		internal float[] Tail;

		internal float[] Phase;

		internal float[] Yaw;

		/// <summary>
		/// Reach scales Roam by the larger of AX and AZ, then adds Patch plus a fixed 0.35 and 0.5.
		/// For example, Roam 2, AX 3, AZ 1 and Patch 1 give 6 + 1 + 0.85 = 7.85.
		/// </summary>
		internal float Reach => Roam * Mathf.Max(AX, AZ) + Patch + 0.35f + 0.5f;
	}

	internal enum DeepKind
	{
		Isopod,
		Tripod,
		Spider,
		Dumbo,
		TubeWorm,
		Jelly,
		Eel
	}

	/// <summary>
	/// Members take implicit values 0 to 7 in the order listed.
	/// </summary>
	internal enum CritterKind
	{
		Cucumber,
		Crab,
		Snail,
		Hermit,
		Duster,
		Octopus,
		Ray,
		Seahorse
	}

	/// <summary>
	/// Members take implicit values 0 to 14 in order, with Foot through Starboard after Land at 7.
	/// </summary>
	internal enum CritterHome
	{
		Rock,
		Reef,
		Patch,
		Open,
		Island,
		Kelp,
		Cave,
		Land,
		// Homes by a wreck or an island: its foot, its walls and corners, the beach, a garden, the hull's sides.
		Foot,
		Beach,
		Corner,
		Garden,
		Wall,
		Bow,
		Starboard
	}

	/// <summary>
	/// A and B default to 0. The X, Z and Crest arrays start null and are separate arrays whose
	/// lengths nothing here links.
	/// </summary>
	internal sealed class Dam
	{
		internal int A;

		internal int B;

		internal float Gap;

		internal float Bow;

		internal float Half;

		internal uint Seed;

		internal float[] X;

		internal float[] Z;

		internal float[] Crest;

		internal float X0;

		internal float X1;

		internal float Z0;

		internal float Z1;
	}

	internal struct CaveRoom
	{
		internal Vector3 C;

		internal float RH;

		internal float RV;

		internal bool Treasure;

		internal bool Flat;

		internal float Floor;
	}

	internal struct CaveTube
	{
		internal Vector3 A;

		internal Vector3 B;

		internal float RA;

		internal float RB;

		internal bool Shaft;

		internal bool Steady;
	}

	internal struct CaveRock
	{
		internal Vector3 C;

		internal Vector3 Along;

		internal float RA;

		internal float RS;

		internal float RV;
	}

	internal struct Overhang
	{
		internal float X;

		internal float Z;

		internal int Dir;

		internal float Long;

		internal float Wide;

		internal float Clear;

		internal float Top;

		internal uint Seed;

		/// <summary>
		/// R is always half a unit more than Long. For example, Long 4 gives R 4.5.
		/// </summary>
		internal float R => Long + 0.5f;
	}

	internal enum CaveAnchor
	{
		Ruin,
		Garden,
		Coral,
		Floor,
		Reef,
		Island
	}

	/// <summary>
	/// Sunk is 0, so a default Piece has Role Sunk.
	/// </summary>
	internal enum WreckRole
	{
		Sunk,
		Refuge,
		Mark
	}

	internal struct Landmark
	{
		internal float X;

		internal float Z;

		internal int Dir;

		internal int Island;
	}

	internal struct Piece
	{
		internal int Part;

		internal WreckRole Role;

		internal float X;

		internal float Z;

		internal float Yaw;

		internal float Lean;

		internal float LeanAxis;

		internal float Sink;

		internal float Scale;

		internal int Island;
	}

	internal struct SeaFind
	{
		internal int Kind;

		internal float X;

		internal float Z;

		internal float R;

		internal int Dir;

		internal uint Seed;

		internal int Look;

		internal float Top;

		internal Vector2[] Chain;
	}

	internal struct BoneCapsule
	{
		internal Vector3 A;

		internal Vector3 B;

		internal float R;
	}

	internal struct Treasure
	{
		internal float X;

		internal float Z;

		internal bool Floor;

		internal bool Top;

		internal bool Lagoon;
	}

	/// <summary>
	/// Home is declared equal to Open, so both names are one value, 0. A switch may list only one
	/// of them, and Enum.ToString on that value may return either name.
	/// </summary>
	internal enum FishRole
	{
		Open,
		Rest,
		Single,
		Statue,
		Puffer,
		Shore,
		// The puffer self-test's name for the open schools, which it counts with the shore ones
		Home = Open
	}

	/// <summary>
	/// Look uses the sea-life Kind enum rather than a type declared in this file.
	/// </summary>
	internal struct FishKind
	{
		internal FinalAscentSeaLife.Kind Look;

		internal float Weight;

		internal int Least;

		internal int Most;

		internal float Spread;

		internal float Speed;

		internal float Body;

		internal float Half;

		internal float DepthLow;

		internal float DepthHigh;
	}

	internal struct FloorSpot
	{
		internal float X;

		internal float Z;

		internal float R;

		internal uint Seed;

		internal int Look;

		internal int Patch;
	}

	internal enum GrowthKind
	{
		Sponge,
		Fan,
		Anemone,
		Crust,
		Curtain,
		PaleCoral,
		Glow,
		Weed,
		SeaPen,
		Boulder,
		Bone,
		Debris,
		BrittleStar,
		Cucumber,
		Crown
	}

	internal enum GrowthLook
	{
		SpongeOrange,
		SpongeYellow,
		SpongePurple,
		FanRed,
		FanViolet,
		AnemonePink,
		AnemoneTeal,
		Pale,
		Crust,
		Kelp,
		Glow,
		Bone,
		Wood,
		CrownA,
		CrownB
	}

	internal struct CanyonLedge
	{
		internal int Wall;

		internal float X0;

		internal float X1;

		internal float Top;

		internal float Reach;

		internal Vector3 Mid;

		internal Vector3 Out;

		internal int Tier;

		internal bool Route;

		internal bool ForWreck;

		internal float Thick;

		internal float Porch;

		internal float PorchIn;
	}

	internal struct CanyonRope
	{
		internal int Wall;

		internal Vector3 Foot;

		internal float TopY;

		internal Vector3 Out;

		internal int FromLedge;

		internal int ToLedge;

		internal float Radius;

		internal uint Seed;

		internal int Group;
	}

	/// <summary>
	/// Crack shares Bubble's value 8. Members after Bubble keep their implicit numbering, with Ruin
	/// at 17, because an alias does not advance the count.
	/// </summary>
	internal enum CanyonSlotKind
	{
		RouteLedge,
		Rope,
		Wreck,
		Arch,
		Cave,
		Luggage,
		BladderKelp,
		HotSpring,
		Bubble,
		Angler,
		Hoop,
		Bell,
		Pillar,
		Whale,
		Hull,
		Chain,
		Ledge,
		Ruin,
		// The planner lays the bubble cracks as Bubble.
		Crack = Bubble
	}

	/// <summary>
	/// Ref is a plain int whose meaning depends on Kind and the code that reads it.
	/// </summary>
	internal struct CanyonSlot
	{
		internal CanyonSlotKind Kind;

		internal int Wall;

		internal int Tier;

		internal Vector3 At;

		internal Vector3 Out;

		internal float Size;

		internal int Ref;

		internal uint Seed;
	}

	/// <summary>
	/// Release is a long, unlike the float Age and Life.
	/// </summary>
	internal struct CanyonBubble
	{
		internal int Crack;

		internal float Age;

		internal float Life;

		internal long Release;

		internal Vector3 Centre;

		internal Vector3 Burst;
	}

	internal struct CanyonAngler
	{
		internal int Index;

		internal int Wall;

		internal Vector3 Home;

		internal Vector3 Face;

		internal uint Seed;
	}

	internal struct CanyonBulge
	{
		internal int Wall;

		internal Vector3 C;

		internal float R;

		internal float Out;
	}

	internal struct CanyonSpire
	{
		internal int Wall;

		internal Vector3 Foot;

		internal float Height;

		internal float R0;

		internal float R1;
	}

	internal struct CanyonStalk
	{
		internal int Patch;

		internal Vector3 Foot;

		internal Vector3 Axis;

		internal float Height;

		internal float Phase;
	}

	internal struct CanyonBoulder
	{
		internal int Wall;

		internal Vector3 C;

		internal Vector3 R;

		internal uint Seed;
	}

	internal struct CanyonCalm
	{
		internal int Wall;

		internal float X0;

		internal float X1;

		internal float Y0;

		internal float Y1;

		internal float Soft;

		internal bool Cave;
	}

	/// <summary>
	/// On defaults to false, so a default band is off until set.
	/// </summary>
	internal struct CanyonTintBand
	{
		internal bool On;

		internal float Z0;

		internal float Z1;

		internal float XMid;

		internal float XHalf;

		internal float Lead;
	}

	/// <summary>
	/// On and Murk default to false. The remaining values start at 0.
	/// </summary>
	internal struct CanyonWater
	{
		internal bool On;

		internal float DarkFrom;

		internal float DarkAt;

		internal float DarkBy;

		internal Vector4 DeepDark;

		internal float CamDepthMax;

		internal float HueFrom;

		internal float HueSpan;

		internal float HueWeight;

		internal float Abyss;

		internal float RayDepth;

		internal float Streaks;

		internal bool Murk;

		internal float Flat;

		internal float Span;
	}

	internal struct CanyonCol
	{
		internal float X;

		internal float Z;

		internal float D;

		internal int Wall;

		internal float Lean;

		internal float Top;

		internal float Floor;

		internal float M;

		internal float Field;
	}

	internal enum CanyonJutKind
	{
		Shelf,
		Beak,
		Brow,
		Chin
	}

	/// <summary>
	/// CanyonMark, CanyonJutKeep and CutPoint are private, so only code inside FinalAscentShoreFlat
	/// can use them.
	/// </summary>
	private struct CanyonMark
	{
		internal int Wall;

		internal float U0;

		internal float U1;

		internal float D0;

		internal float D1;

		internal CanyonSlotKind Kind;
	}

	private struct CanyonJutKeep
	{
		internal int Wall;

		internal float X0;

		internal float X1;

		internal float Y0;

		internal float Y1;
	}

	/// <summary>
	/// Id is a long, while the other identifiers in this file are ints.
	/// </summary>
	private struct CutPoint
	{
		internal long Id;

		internal Vector3 P;

		internal Vector3 N;

		internal float F;

		internal float S;
	}

	/// <summary>
	/// A and B are 2D points on the horizontal plane, held as Vector2 rather than Vector3.
	/// </summary>
	internal struct Serpent
	{
		internal Vector2 A;

		internal Vector2 B;

		internal int Humps;

		internal bool Common;

		internal int From;

		internal int To;
	}

	/// <summary>
	/// From, To and Mid are full 3D points. A and B are ints and default to 0.
	/// </summary>
	internal struct Bridge
	{
		internal Vector3 From;

		internal Vector3 To;

		internal Vector3 Mid;

		internal float Hang;

		internal int A;

		internal int B;
	}
}
