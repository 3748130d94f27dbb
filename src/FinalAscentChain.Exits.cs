/*
 * Works out where each block of the final-ascent chain meets the next. It records the camp each
 * vanilla segment ends at, shares those camps as a text note, and turns entries, exits and
 * per-pair corrections into offsets. MeasureVanillaExits fills VanillaExit from campfires in the
 * loaded map and falls back to the KnownExit table. AdoptHostExits or CheckHostExits then compare
 * those camps with the host's note, since terrain planned on other camps stands offset from the
 * host's. The entry and exit helpers read from an exit table the caller passes, so planning can
 * run on measured camps or on the fixed table. FollowKiln and ShiftPeak move everything after a
 * block once its placement changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Zorro.Core;

namespace TrueFinalAscent
{
	using static FinalAscentBuilder;
	using static FinalAscentDelivery;

	/// <summary>
	/// The final ascent's chain of terrain blocks.
	/// </summary>
	internal static partial class FinalAscentChain
	{
		/// <summary>
		/// The nine kinds SelfCheck builds into its reference chain, in this order, each as a
		/// ChainBlock with 0 as its second argument.
		/// </summary>
		internal static readonly ChainKind[] Classic = new ChainKind[]
		{
			ChainKind.Shore, ChainKind.Tropics, ChainKind.Roots, ChainKind.Alpine,
			ChainKind.Mesa, ChainKind.Caldera, ChainKind.Kiln, ChainKind.Gloom, ChainKind.Citadel
		};
		private static HashSet<int> _latchedHidden = new HashSet<int>();
		private static readonly ChainKind[] Pot = new ChainKind[]
		{
			ChainKind.Shore, ChainKind.Tropics, ChainKind.Roots, ChainKind.Alpine,
			ChainKind.Mesa, ChainKind.Caldera, ChainKind.Gloom, ChainKind.Nadir
		};
		private static readonly ChainKind[] Fills = new ChainKind[]
		{
			ChainKind.Tropics, ChainKind.Roots, ChainKind.Alpine,
			ChainKind.Mesa, ChainKind.Shore, ChainKind.Nadir
		};

		private static readonly int[] TallNotches = new int[] { 50, 100, 200, 300, 400, 500 };
		private static readonly int[] LongNotches = new int[] { 70, 100, 200, 300, 400, 500 };
		private static readonly int[] CalderaNotches = new int[] { 75, 100, 200, 300, 400, 500 };
		private static readonly int[] FlatNotches = new int[] { 50, 100, 200, 300, 400, 500 };
		private static readonly int[] FixedNotch = new int[] { 100 };
		private static readonly int[] DomeNotches = new int[] { 100, 200, 300, 400, 500 };

		private static float _vanillaTop = float.NaN;
		private static float _vanillaClimb = float.NaN;
		private static long _carryAt = long.MinValue;
		private static readonly Dictionary<string, float> LeastSeen = new Dictionary<string, float>();
		private static readonly ChainKind[] VanillaIsland = new ChainKind[]
		{
			ChainKind.Shore, ChainKind.Tropics, ChainKind.Alpine, ChainKind.Caldera, ChainKind.Kiln
		};

		/// <summary>
		/// Lower corner of a box spanning x -150 to 150, y 1100 to 1240 and z 2090 to 2375; PeakMax
		/// holds the upper corner.
		/// </summary>
		internal static readonly Vector3 PeakMin = new Vector3(-150f, 1100f, 2090f);
		internal static readonly Vector3 PeakMax = new Vector3(150f, 1240f, 2375f);
		internal static readonly Vector3 CitadelCamp = new Vector3(7f, 1182.8f, 2158f);
		/// <summary>
		/// Same point as the Citadel entry of KnownExit and 17 m short in z of CitadelCamp;
		/// VanillaExit takes it for Citadel instead of a measurement.
		/// </summary>
		private static readonly Vector3 CitadelGate = new Vector3(7f, 1182.8f, 2141f);

		internal static readonly Vector3 ShoreEntry = new Vector3(-10f, 15.1f, -300f); // level4 Base_camp spawn ("15.1 -300")
		internal static readonly Vector3 NadirEntry = new Vector3(4f, 726.1f, 143f);
		internal static readonly Vector3 NadirStartShift = new Vector3(0f, -727.5f, 0f);
		internal static readonly Vector3 NadirCamp = new Vector3(7f, 1001.5f, 426f);
		internal static readonly Vector3 NadirWalkEnd = new Vector3(8f, 1001.5f, 455f);
		internal static readonly Vector3 NadirDownStartShift = new Vector3(-3f, -427.5f, 0f);

		private static readonly Vector3 NadirBehindRoof = new Vector3(0f, 2f, 81.5f);
		internal static readonly Vector3 ShoreCrashCamp = new Vector3(17.5f, 7.86f, -344f);
		internal static readonly Quaternion HalfTurn = new Quaternion(0f, 1f, 0f, 0f); // 180° about Y

		/// <summary>
		/// Exit camp per kind as planned from the level4 layout. MeasureVanillaExits accepts a
		/// measured campfire only within 1 m of these, and StartPlanY plans on them directly, so
		/// its result does not depend on what this machine measured.
		/// </summary>
		private static readonly Dictionary<ChainKind, Vector3> KnownExit = new Dictionary<ChainKind, Vector3>
		{
			{ ChainKind.Shore, new Vector3(-12.6f, 285.3f, 100.5f) }, { ChainKind.Tropics, new Vector3(-13.3f, 565f, 523.5f) }, { ChainKind.Roots, new Vector3(-14.7f, 569.9f, 526f) },
			{ ChainKind.Alpine, new Vector3(0f, 861.8f, 1208.2f) }, { ChainKind.Mesa, new Vector3(-2.8f, 867f, 1217.3f) }, { ChainKind.Caldera, new Vector3(-1.5f, 860.8f, 1959.3f) },
			{ ChainKind.Gloom, new Vector3(6.8f, 805.9f, 1978.6f) }, { ChainKind.Kiln, new Vector3(-1.8f, 1187.7f, 2105.7f) }, { ChainKind.Citadel, new Vector3(7f, 1182.8f, 2141f) },
			{ ChainKind.Nadir, new Vector3(7f, 1001.5f, 426f) }
		};

		internal static readonly Vector3 KilnSummitEntry = new Vector3(0f, 1187.7f, 2134.5f);

		/// <summary>
		/// Filled by MeasureVanillaExits with all ten kinds; AdoptHostExits may later overwrite the
		/// seven measured ones with the host's values.
		/// </summary>
		private static readonly Dictionary<ChainKind, Vector3> VanillaExit = new Dictionary<ChainKind, Vector3>();
		internal static readonly List<ChainInstance> Instances = new List<ChainInstance>();
		/// <summary>
		/// The seven kinds whose exit camps are read from campfires and carried in the exits note;
		/// ParseExits rejects a note that does not name all of them.
		/// </summary>
		private static readonly ChainKind[] MeasuredExits = new ChainKind[]
		{
			ChainKind.Shore, ChainKind.Tropics, ChainKind.Roots, ChainKind.Alpine, ChainKind.Mesa, ChainKind.Caldera, ChainKind.Gloom
		};

		private static void MeasureVanillaExits()
		{
			VanillaExit.Clear();
			MapHandler map = Singleton<MapHandler>.Instance;
			// A missing map only logs an error; the loop still runs with seg null and stores the
			// planned exit for every kind.
			if (map == null || map.segments == null || map.variantSegments == null)
			{
				Plugin.Log.LogError($"{Tag} Builder: no MapHandler - exits from the level4 table.");
			}
			foreach (ChainKind kind in MeasuredExits)
			{
				MapHandler.MapSegment seg = map != null && map.segments != null && map.variantSegments != null ? SegmentOf(map, kind) : null;
				Vector3? fire = seg == null ? (Vector3?)null : FinalAscentSegments.FireOf(FinalAscentSegments.CampfireOf(seg));
				Vector3 plan = KnownExit[kind];
				// A campfire read 0.5 m from its planned camp is kept as measured; one 1.5 m off,
				// or none at all, falls back to the planned point with a warning.
				if (fire != null && (fire.Value - plan).magnitude <= 1f)
				{
					VanillaExit[kind] = fire.Value;
					continue;
				}
				Plugin.Log.LogWarning($"{Tag} Builder: campfire of {kind} " +
					(fire != null ? $"reads {Fmt(fire.Value)}, {(fire.Value - plan).magnitude:F1} m off the level4 camp" : "not found") +
					$" - planned at {Fmt(plan)} like every other machine.");
				VanillaExit[kind] = plan;
			}
			// Kiln, Citadel and Nadir are never measured: Kiln's exit is its summit entry plus
			// KilnCampfireShift, and the other two are fixed points.
			VanillaExit[ChainKind.Kiln] = KilnSummitEntry + KilnCampfireShift;
			VanillaExit[ChainKind.Citadel] = CitadelGate;
			VanillaExit[ChainKind.Nadir] = NadirCamp;
		}

		internal static string ExitsNote()
		{
			// Outside a chain build the note is empty, which ParseExits reads as no note at all.
			if (!ChainBuild) return "";
			CultureInfo inv = CultureInfo.InvariantCulture;
			List<string> parts = new List<string>();
			foreach (ChainKind kind in MeasuredExits)
			{
				Vector3 fire;
				if (VanillaExit.TryGetValue(kind, out fire))
					parts.Add(kind + ":" + fire.x.ToString("R", inv) + "," + fire.y.ToString("R", inv) + "," + fire.z.ToString("R", inv));
			}
			return string.Join("/", parts);
		}

		private static Dictionary<ChainKind, Vector3> ParseExits(string note)
		{
			// Any malformed part makes the whole note invalid, so callers only ever see a complete
			// table or null.
			if (string.IsNullOrEmpty(note)) return null;
			CultureInfo inv = CultureInfo.InvariantCulture;
			Dictionary<ChainKind, Vector3> got = new Dictionary<ChainKind, Vector3>();
			foreach (string part in note.Split('/'))
			{
				int sep = part.IndexOf(':');
				string[] xyz = sep > 0 ? part.Substring(sep + 1).Split(',') : null;
				ChainKind kind;
				float x, y, z;
				// A part must have a name before its colon that parses to one of MeasuredExits,
				// followed by exactly three invariant-culture floats.
				if (xyz == null || xyz.Length != 3 || !Enum.TryParse(part.Substring(0, sep), out kind) || Array.IndexOf(MeasuredExits, kind) < 0 ||
					!float.TryParse(xyz[0], NumberStyles.Float, inv, out x) || !float.TryParse(xyz[1], NumberStyles.Float, inv, out y) || !float.TryParse(xyz[2], NumberStyles.Float, inv, out z))
					return null;
				got[kind] = new Vector3(x, y, z);
			}
			// A repeated kind overwrites its earlier value and leaves the count short, so for
			// example "Shore:1,2,3" alone gives a count of 1, not 7, and returns null.
			return got.Count == MeasuredExits.Length ? got : null;
		}

		// The exits this machine measured that differ from the host's values.
		private static string ExitDiffs(Dictionary<ChainKind, Vector3> host)
		{
			List<string> diffs = new List<string>();
			foreach (KeyValuePair<ChainKind, Vector3> kv in host)
			{
				Vector3 here;
				// Camps within 0.1 m of the host's count as equal and are skipped.
				if (VanillaExit.TryGetValue(kv.Key, out here) && !((here - kv.Value).magnitude > 0.1f)) continue;
				// A kind this machine has no value for shows as "-".
				diffs.Add($"{kv.Key} here {(VanillaExit.ContainsKey(kv.Key) ? Fmt(here) : "-")}, " + $"host {Fmt(kv.Value)}");
			}
			// Null means every host camp matched, which is what callers test for.
			return diffs.Count > 0 ? string.Join("; ", diffs) : null;
		}

		private static void AdoptHostExits()
		{
			// The note is fetched from the room under the current seed; no valid note leaves the
			// measured camps in place.
			Dictionary<ChainKind, Vector3> host = ParseExits(RoomExits(FinalAscent.Seed));
			if (host == null) return;
			// Differences are taken before the overwrite below, because afterwards every host kind
			// would match.
			string diffs = ExitDiffs(host);
			foreach (KeyValuePair<ChainKind, Vector3> kv in host)
				VanillaExit[kv.Key] = kv.Value;
			Plugin.Log.LogInfo($"{Tag} Builder: exit camps taken from the room's package manifest (host measurement)" + (diffs != null ? " - this machine measured differently: " + diffs + "." : ", same as measured here."));
		}

		/// <summary>
		/// Only logs whether the host's camps agree with the ones measured here; unlike
		/// AdoptHostExits it leaves VanillaExit unchanged.
		/// </summary>
		internal static void CheckHostExits(string note)
		{
			if (!ChainBuild) return;
			Dictionary<ChainKind, Vector3> host = ParseExits(note);
			if (host == null)
			{
				Plugin.Log.LogInfo($"{Tag} Builder: the manifest names no exit camps (older host) - layout not cross-checked.");
				return;
			}
			string diffs = ExitDiffs(host);
			if (diffs == null)
			{
				Plugin.Log.LogInfo($"{Tag} Builder: exit camps match the host's - same layout.");
				return;
			}
			Plugin.Log.LogError($"{Tag} Builder: this machine planned on other exit camps than the host ({diffs}) - its terrain stands offset from the host's. Rejoining takes the host's values from the room.");
		}

		/// <summary>
		/// Collects the roots of every instance after k, each once, leaving out the root at k
		/// itself, since several instances can share one root.
		/// </summary>
		internal static List<GameObject> RootsAfter(int k)
		{
			List<GameObject> ex = new List<GameObject>();
			GameObject own = RootAt(k);
			for (int j = k + 1; j < Instances.Count; j++)
			{
				GameObject r = Instances[j].Root;
				if (r != null && r != own && !ex.Contains(r)) ex.Add(r);
			}
			return ex;
		}

		internal static void ShiftPeak(Vector3 shift) { PeakOffset += shift; }

		/// <summary>
		/// Moves every instance after k, with its offset, exit and top, by shift so later blocks
		/// stay attached to block k after it moves.
		/// </summary>
		internal static void FollowKiln(int k, Vector3 shift)
		{
			for (int j = k + 1; j < Instances.Count; j++)
			{
				Instances[j].Offset += shift;
				Instances[j].Exit += shift;
				Instances[j].Top += shift;
			}
			// The peak moves only when blocks follow k; shifting the last block alone leaves
			// PeakOffset as it is.
			if (k < Instances.Count - 1) PeakOffset += shift;
		}

		internal struct Cost
		{
			/// <summary>
			/// Climb is derived as Top minus Start, so it depends on both being filled.
			/// </summary>
			internal float Top, Bottom, Reach; internal float Climb => Top - Start;
			internal float Ascent, Descent, FlatLength;
			internal float Start, Spacing;
			internal long Voxels, FineVoxels, BoxVoxels;
			internal int Regions, LongestCells;
			internal int ViewIds;
			internal float RamMb, RamMbDxr;
			internal bool SoftBake;
			internal float RamMbSoft;
			internal int Props;
			internal float PackageMb;
			internal bool Scaled;
		}

		private sealed class PlanResult
		{
			internal Vector3[] Offsets;
			internal Vector3[] Exits;
			internal readonly Dictionary<Biome.BiomeType, Vector3> ByType = new Dictionary<Biome.BiomeType, Vector3>();
			internal Vector3 Peak;
			internal readonly List<string> Lines = new List<string>();
		}

		/// <summary>
		/// Plans the classic chain on the current VanillaExit and compares each biome's offset with
		/// ClassicOffset, listing any that differ by more than 0.5 m; the results are only logged.
		/// </summary>
		private static void SelfCheck()
		{
			List<ChainBlock> golden = new List<ChainBlock>();
			foreach (ChainKind kind in Classic)
			{
				golden.Add(new ChainBlock(kind, 0));
			}
			PlanResult plan = Plan(golden, false, VanillaExit);
			List<string> mismatches = new List<string>();
			foreach (KeyValuePair<Biome.BiomeType, Vector3> kv in plan.ByType)
			{
				Vector3 gold = ClassicOffset(kv.Key);
				if ((gold - kv.Value).magnitude > 0.5f) mismatches.Add($"{kv.Key} {Fmt(kv.Value)} instead of {Fmt(gold)}");
			}
			List<string> exitFit = new List<string>();
			foreach (KeyValuePair<ChainKind, Vector3> kv in VanillaExit) exitFit.Add($"{kv.Key} {Fmt(kv.Value)}");
			Plugin.Log.LogInfo($"{Tag} Builder self-check: camps in vanilla position " + string.Join(", ", exitFit) + ". " +
				"Classic chain per " + (mismatches.Count == 0 ? "the algebra = measured constants." : "the algebra deviates: " + string.Join("; ", mismatches) + "."));
		}

		/// <summary>
		/// Shore and Nadir have fixed entries; any other kind enters at the exit of the kind Before
		/// it, so Tropics enters at Shore's exit camp.
		/// </summary>
		private static Vector3 EntryOf(ChainKind kind, Dictionary<ChainKind, Vector3> exits)
		{
			return kind == ChainKind.Shore ? ShoreEntry : kind == ChainKind.Nadir ? NadirEntry : ExitOf(Before(kind), exits);
		}
		private static Vector3 ExitOf(ChainKind kind, Dictionary<ChainKind, Vector3> exits)
		{
			if (exits.TryGetValue(kind, out Vector3 exit)) return exit;
			Plugin.Log.LogError($"{Tag} Builder: exit of {kind} unknown - offset imprecise.");
			// An unknown exit falls back to the origin, so the offset built on it is wrong but
			// planning still continues.
			return Vector3.zero;
		}

		private static Vector3 ExitAt(IList<ChainBlock> run, int i, Dictionary<ChainKind, Vector3> exits)
		{
			ChainKind kind = run[i].Kind;
			Vector3 exit = ExitOf(kind, exits);
			// Domes and blocks that are not solo use the table exit unchanged; only a solo block
			// of another kind adds its solo ExitShift.
			return IsDome(kind) || !IsSolo(run, i) ? exit : exit + FinalAscentSolo.Of(kind).ExitShift;
		}

		private static Vector3 EntryAt(IList<ChainBlock> run, int i, Dictionary<ChainKind, Vector3> exits)
		{
			ChainKind kind = run[i].Kind;
			// The reverse of ExitAt: only a solo dome takes its entry from FinalAscentSolo, and
			// everything else uses EntryOf.
			return !IsDome(kind) || !IsSolo(run, i) ? EntryOf(kind, exits) : FinalAscentSolo.Of(kind).Entry;
		}

		/// <summary>
		/// Needs i of at least 1 because it reads the block before. Later cases can replace the sum
		/// built so far rather than add to it, so their order decides the result.
		/// </summary>
		private static Vector3 CorrectionAt(IList<ChainBlock> run, int i)
	    {
	        ChainKind kind = run[i].Kind, prev = run[i - 1].Kind;
	        Vector3 out_ = Correction(kind, prev);
	        if (kind == ChainKind.Nadir && IsSolo(run, i - 1)) out_ += FinalAscentSolo.Of(prev).NadirNext;
	        if (kind == ChainKind.Shore && DownNadir(run, i - 1))
	        {
	            NadirFootEdge(out float nx, out float nz);
	            out_ += new Vector3(0f, -nz, nx);
	        }
	        if ((kind == ChainKind.Shore || kind == ChainKind.Nadir) && DownDome(run, i - 1))
	        {
	            DomeFootEdge(prev, out float px, out float pz);
	            // After a dome going down, the seam is rebuilt from the dome's foot edge and sits
	            // 2 m below its camp floor, which discards the earlier terms.
	            out_ = new Vector3(0f, CampFloor(prev) - pz - 2f, px);
	            if (kind == ChainKind.Nadir) { NadirFootEdge(out float nx, out float nz); out_ += new Vector3(0f, nz, nx); }
	        }
	        if (kind == ChainKind.Nadir && run[i].Mod == null && DownNadir(run, i - 1))
	        {
	            NadirFootEdge(out float nx, out float nz);
	            // A Nadir with no Mod after a down Nadir keeps only a forward step of twice the
	            // foot edge; with nx of 30 that gives (0, 0, 60).
	            out_ = new Vector3(0f, 0f, 2f * nx);
	        }
	        return out_;
	    }

		internal static Vector3 VanillaExitOf(ChainKind kind)
		{
			return ExitOf(kind, VanillaExit);
		}

		/// <summary>
		/// Returns zero when there is no run or when Shore opens it; otherwise picks the start from
		/// the first block, adding the first offset unless that block is Down.
		/// </summary>
		internal static Vector3 StartEntry()
		{
			List<ChainBlock> run = Run;
			if (run == null || run.Count == 0 || ShoreFirst(run)) return Vector3.zero;
			if (DownNadir(run, 0)) return NadirTopStart;
			if (run[0].Kind == ChainKind.Nadir) return NadirEntry + OffsetAt(0);
			return FirstCampFloor(run, VanillaExit) + StartShift(run, OffsetAt(0), VanillaExit);
		}

		/// <summary>
		/// The Nadir camp with the down-start shift, placed through TurnedWorld about Nadir's
		/// pivot.
		/// </summary>
		internal static Vector3 NadirTopStart => TurnedWorld(NadirCamp, NadirDownStartShift, PivotOf(ChainKind.Nadir));

		internal static Vector3 FirstCampFloor(IList<ChainBlock> run, Dictionary<ChainKind, Vector3> exits)
		{
			if (run == null || run.Count == 0) return Vector3.zero;
			ChainKind kind = run[0].Kind;
			Vector3? front = DomeFirst(run) ? FinalAscentSolo.Of(kind).StartFront : (Vector3?)null;
			// A dome-first run starts 0.3 m above and 10 m behind the dome's StartFront.
			if (front.HasValue) return front.Value + new Vector3(0f, 0.3f, -10f);
			if (FinalAscentShoreFlat.IsFlat(run[0])) return FinalAscentShoreFlat.StartCampFloor;
			// Other starts stand at the block's entry, raised by the camp floor of the kind Before
			// it; a Shore start is not raised.
			return EntryAt(run, 0, exits) + new Vector3(0f, kind == ChainKind.Shore ? 0f : CampFloor(Before(kind)), 0f);
		}

		/// <summary>
		/// Needs i of at least 1. An upright dome before the seam puts it 40 m below that dome's
		/// camp floor at Caldera's start distance; otherwise it sits 2 m below the previous block's
		/// edge.
		/// </summary>
		private static Vector3 FlatSeam(IList<ChainBlock> run, int i)
		{
			ChainKind prev = run[i - 1].Kind;
			if (IsDome(prev) && !run[i - 1].Down)
			{
				StartOf(ChainKind.Caldera, out float sx, out float sz);
				return new Vector3(0f, CampFloor(prev) - 40f, DomeGap(prev, ChainKind.Caldera) + sx);
			}
			EdgeAt(run, i - 1, out float ex, out float ez);
			return new Vector3(0f, CampFloor(prev) - ez - 2f, ex);
		}

		/// <summary>
		/// Plans on the fixed KnownExit table and grows that plan, so every machine gets the same
		/// start height for the same run.
		/// </summary>
		internal static float StartPlanY(IList<ChainBlock> run)
		{
			if (run == null || run.Count == 0) return 0f;
			PlanResult plan = Plan(run, true, KnownExit);
			GrowPlan(plan, run);
			return StartPlanY(run, plan);
		}

		private static float StartPlanY(IList<ChainBlock> run, PlanResult plan)
		{
			if (DownNadir(run, 0)) return NadirTopStart.y;
			float shift = plan.Offsets.Length != 0 ? StartShift(run, plan.Offsets[0], KnownExit).y : 0f;
			// A run that ShoreFirst accepts uses the shore bed; a Shore first block that it
			// rejects is mapped to Random and so falls to the first-camp-floor case.
			switch (ShoreFirst(run) ? ChainKind.Shore : run[0].Kind == ChainKind.Shore ? ChainKind.Random : run[0].Kind)
			{
				case ChainKind.Shore:
					return ShoreBedY + shift;
				case ChainKind.Nadir:
					return NadirEntry.y + shift;
				default:
					return FirstCampFloor(run, KnownExit).y + shift;
			}
		}

		/// <summary>
		/// A first block that is Down starts without its plan offset; any other start carries the
		/// offset in full.
		/// </summary>
		private static Vector3 StartShift(IList<ChainBlock> run, Vector3 offset, Dictionary<ChainKind, Vector3> exits)
		{
			return run != null && run.Count != 0 && run[0].Down ? Vector3.zero : offset;
		}

		/// <summary>
		/// The raw seam between previous and kind before any run-specific adjustments in
		/// CorrectionAt.
		/// </summary>
		private static Vector3 Correction(ChainKind kind, ChainKind previous)
		{
			if (kind == ChainKind.Gloom && previous == ChainKind.Kiln) return new Vector3(0f, -5f, -40f);
			if (kind == ChainKind.Nadir)
			{
				Vector3 floor = new Vector3(0f, CampFloor(previous), 0f);
				// Nadir is lifted by the previous camp floor and, after Citadel, also moved by
				// NadirBehindRoof.
				return previous == ChainKind.Citadel ? NadirBehindRoof + floor : floor;
			}
			Vector3 gap = new Vector3(0f, 0f, SummitGap(previous, kind));
			if (kind == ChainKind.Shore)
			{
				if (ShoreDescends(previous)) return new Vector3(0f, CampFloor(previous) - ShoreDrop, ShoreAhead);
				// A non-descending Shore sits 40 m below the previous camp floor, or level with it
				// after Nadir, plus the summit gap.
				return gap + new Vector3(0f, CampFloor(previous) - (previous == ChainKind.Nadir ? 0f : 40f), 0f);
			}
			// Mesa sits 20 m above the plain summit gap.
			if (kind == ChainKind.Mesa) return new Vector3(0f, 20f, 0f) + gap;
			return gap;
		}

		internal struct Guess
	    {
	        internal int Meters;
	        internal int Load;
	    }
	}
}
