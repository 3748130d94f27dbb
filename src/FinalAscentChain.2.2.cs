/*
 * Reads a comma-separated chain token from the run picks, parses and validates it into ChainBlock
 * rows, and plans where each row's copy of a vanilla biome stands in the world. Run serves the
 * latched list, or nothing during the daily run, or the live parse. Problem and ProblemHere reject
 * chains by rule and by an estimated cost (lattice voxels, view ids, RAM, package size).
 * PlanOffsets then chains Plan, GrowPlan and LiftPlan into per-row offsets and exits and stores
 * them in Instances. Several static caches are keyed by the token text or by the Run list
 * reference. Call Latch before reading a frozen run, and PlanOffsets before any Instances
 * accessor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Photon.Pun;
using Photon.Realtime;
using TrueFinalAscent.Api;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
	internal static class FinalAscentChain
	{
		private const string Tag = "[FinalAscent]";

		/// <summary>
		/// Key holds the chain token in the run picks and in packed "key=value|key=value" lines;
		/// WinnersKey is mixed into the seed hash that PlanVariants uses for each catalogue entry.
		/// </summary>
		internal const string Key = "ch";
		internal const string WinnersKey = "cw";

		/// <summary>
		/// The letter at position i stands for the ChainKind whose byte value is i + 1, so Format
		/// indexes with kind - 1 and TryParse recovers the kind as IndexOf + 1; any other letter
		/// fails the parse.
		/// </summary>
		private const string Letters = "STRAMCKGZN?";

		/// <summary>
		/// Problem refuses fewer than MinBlocks rows. ParseCode refuses pastes with more than
		/// PasteGuard comma items, and the self-tests also use PasteGuard as a 500 % size.
		/// FinishCounts needs the rows' percents to sum to at least FinishBlocks whole blocks.
		/// </summary>
		internal const int MinBlocks = 1;
		internal const int HintAt = 20;
		internal const int WarnAt = 35;
		internal const int PasteGuard = 500;
		internal const int FinishBlocks = 5;

		/// <summary>
		/// KnowsKey is the Photon player property that carries a remote player's chain level;
		/// LevelOf reads it and OldPlayers compares it with Needs.
		/// </summary>
		internal const string KnowsKey = "FAbk";
		/// <summary>
		/// Level is the level this build reports for the local player. The feature levels below
		/// feed Needs, which takes their maximum, so features that share a value ask for the same
		/// minimum.
		/// </summary>
		internal const int Level = 41;
		internal const int RestLevel = 41;
		internal const int ScaleLevel = 28;
		internal const int GrowLevel = 31;
		internal const int IdsLevel = 17;
		internal const int GloomLevel = 18;
		internal const int SeamLevel = 19;
		internal const int StartDecorLevel = 20;
		internal const int SinglesLevel = 21;
		internal const int DomesLevel = 22;
		internal const int NadirSeamLevel = 23;
		internal const int NadirLandingLevel = 27;
		internal const int CampBagLevel = 26;
		internal const int AlpineStartLevel = 27;
		internal const int CitadelLevel = 27;

		/// <summary>
		/// Problem caps the chain at this many rows, where a partner pair (Caldera+Kiln,
		/// Gloom+Citadel) counts as one row.
		/// </summary>
		internal const int MostRows = 50;

		/// <summary>
		/// ProblemHere refuses a chain when more than this many consecutive rows fall into the same
		/// Groups value.
		/// </summary>
		internal const int MostGroupStages = 64;

		internal const int ModLevel = 4;
		internal const int RiseLevel = 5;

		internal const int StartLevel = 12;

		internal const string Since = "3.0.0";
		internal const string ScaleSince = "3.0.0";

		/// <summary>
		/// _parsedText/_parsed cache Live's last parse, including a failed one stored as null.
		/// _latched and _latchedRun freeze Run. _tokenLine/_token cache TokenOf for a single packed
		/// line.
		/// </summary>
		private static string _parsedText;
		private static List<ChainBlock> _parsed;
		private static bool _latched;
		private static List<ChainBlock> _latchedRun;
		private static string _tokenLine;
		private static string _token;

		/// <summary>
		/// Remembers the last centred value Matches logged, so the same value does not log the
		/// error on every call.
		/// </summary>
		private static string _centreMismatch;

		/// <summary>
		/// HiddenKey holds a comma list of row indices whose kind stays hidden; HiddenLevel is its
		/// feature level.
		/// </summary>
		internal const string HiddenKey = "cq";
		internal const int HiddenLevel = 17;

		/// <summary>
		/// WithoutCentring stamps CenterKey=NoCentring into a packed line. Any CentredKey entry
		/// makes Matches refuse that line. VanillaKinds is the number of distinct kinds a chain
		/// needs before vanilla progress counts.
		/// </summary>
		internal const string CenterKey = "cz";
		internal const string NoCentring = "never";
		internal const string CentredKey = "cd";
		internal const int VanillaKinds = 3;

		/// <summary>
		/// Player property keys under which remote players publish RAM and graphics memory in MB;
		/// MemoryOf reads them.
		/// </summary>
		internal const string RamKey = "FAram";
		internal const string VramKey = "FAvram";
		/// <summary>
		/// Extra load demand that Estimate adds for each mod-biome row on top of the kind weight.
		/// </summary>
		private const float ModWeight = 2f;
		/// <summary>
		/// Package size per prop. The classic nine rows have 25600 props, about 10 MB, so
		/// MostPackageMb allows roughly 436000 props.
		/// </summary>
		internal const float PackageMbPerProp = 0.00039f;
		internal const float MostPackageMb = 170f;
		/// <summary>
		/// Cost limits. MostCells caps the longest lattice side, MostVoxels the total light voxels,
		/// MostTop the highest box top, and MostViewIds the Photon view ids.
		/// </summary>
		internal const int MostCells = 2000;
		internal const long MostVoxels = 130000000L;
		internal const float MostTop = 20000f;
		internal const int BlockSlots = 9999;
		internal const int BlockBudget = 6999;
		internal const int MostBlocks = 4;
		internal const int MostViewIds = 27996;
		/// <summary>
		/// Base view ids that ViewIdsOf adds to every chain. The classic chain comes to 238 + 1906
		/// = 2144.
		/// </summary>
		private const int BaseViewIds = 238;
		/// <summary>
		/// StripHalfWidth widens the x span from the leftmost to the rightmost offset on each side;
		/// CostOf passes that range to the light lattice. Stair self-tests also use it as the jog
		/// half width.
		/// </summary>
		private const float StripHalfWidth = 300f;
		/// <summary>
		/// RamMbOf model: (BaseRamMb + props*PropMb + props²*PropMbSquared + lamps + ray-tracing
		/// BVH + lamp pass) * RamMargin. For the classic 25600 props the geometry term is 99.8 +
		/// 68.2 ≈ 168 MB.
		/// </summary>
		internal const float BaseRamMb = 4900f;
		internal const float PropMb = 0.0039f;
		internal const float PropMbSquared = 1.04e-07f;
		internal const float SoftLightFixedMb = 700f;
		internal const float DxrMbPerProp = 0.038f;
		internal const float DxrMostMb = 8000f;
		internal const float RamMargin = 1.15f;
		/// <summary>
		/// Above RamWarnShare of system RAM, SoftBakeFor drops ray tracing. Above RamStopShare,
		/// RamProblem and RoomFits refuse the chain. LampDispatchMb is charged per lamp of the
		/// largest grown block, capped at 160 lamps.
		/// </summary>
		internal const float RamWarnShare = 0.6f;
		internal const float RamStopShare = 0.85f;
		internal const float LampDispatchMb = 8f;
		/// <summary>
		/// When Shore follows a kind that lets it descend, Correction places it ShoreDrop lower and
		/// ShoreAhead further along z than the previous camp floor.
		/// </summary>
		internal const float ShoreDrop = 28.125f;
		internal const float ShoreAhead = 91.25f;
		internal const Biome.BiomeType NadirType = Biome.BiomeType.Void;
		/// <summary>
		/// Starting height of a Shore-first chain, used by StartPlanY. VanillaTopSelfTest checks
		/// that top minus climb equals this value.
		/// </summary>
		internal const float ShoreBedY = 1.775f;
		/// <summary>
		/// Seam offsets that Seam and DomeSeam use. DomeDrop is also the padding of the fine dome
		/// lattice in CostOf.
		/// </summary>
		private const float SeamFlush = 2f;
		private const float DomeDrop = 40f;
		private const float AlpineRampAhead = 56f;
		private const float AlpineRampDepth = 25f;
		/// <summary>
		/// Recenter limits each row's sideways pull to DriftStep and keeps the exit within
		/// DriftBand of the first exit's x.
		/// </summary>
		private const float DriftStep = 3f;
		private const float DriftBand = 20f;
		/// <summary>
		/// Fixed z gaps that DomeGapAt uses for Alpine or Caldera placed after a solo Kiln.
		/// </summary>
		private const float AlpineAfterSoloKiln = -6f;
		private const float CalderaAfterSoloKiln = -18f;
		/// <summary>
		/// MeasureVanillaExits accepts a measured campfire only within this many metres of
		/// KnownExit; otherwise it plans on the table value.
		/// </summary>
		private const float ExitTolerance = 1f;

		/// <summary>
		/// The latched list wins over everything, even during the daily run. Without a latch the
		/// daily run hides any chain, and otherwise the live pick is parsed again only when its
		/// text has changed.
		/// </summary>
		internal static List<ChainBlock> Run
		{
			get
			{
				if (_latched) return _latchedRun;
				if (FinalAscentDaily.Running) return null;
				return Live();
			}
		}

		/// <summary>
		/// Live caches per distinct text. An unparsable, invalid or exactly classic chain is cached
		/// as null, so the error logs once and the game keeps the classic mountain.
		/// </summary>
		private static List<ChainBlock> Live()
		{
			string text;
			if (!FinalAscentSetup.RunPicksView.TryGetValue(Key, out text) || string.IsNullOrEmpty(text)) return null;
			if (text != _parsedText)
			{
				_parsedText = text;
				List<ChainBlock> blocks;
				_parsed = TryParse(text, out blocks) && Problem(blocks) == null && !IsClassic(blocks) ? blocks : null;
				if (_parsed == null) Plugin.Log.LogError(Tag + " Chain '" + text + "' cannot be built by this version - the classic mountain remains.");
			}
			return _parsed;
		}

		/// <summary>
		/// The flag is set only after the run and the hidden set are both filled from the current
		/// picks, so latched readers never see a half-built pair.
		/// </summary>
		internal static void Latch()
		{
			_latched = false;
			_latchedRun = FinalAscentDaily.Running ? null : Live();
			_latchedHidden = HiddenOf(RunValue(HiddenKey), _latchedRun);
			_latched = true;
		}

		internal static void Unlatch()
		{
			_latched = false;
			_latchedRun = null;
			_latchedHidden = new HashSet<int>();
		}

		/// <summary>
		/// Hidden row indices frozen by Latch; Unlatch resets them to an empty set, never to null.
		/// </summary>
		private static HashSet<int> _latchedHidden = new HashSet<int>();

		internal static bool Active { get { return FinalAscent.Active && Run != null; } }

		internal static bool Has(ChainKind kind) { return IndexOf(kind) >= 0; }

		/// <summary>
		/// Returns the first matching row, so a repeated kind reports its earliest index.
		/// </summary>
		internal static int IndexOf(ChainKind kind)
		{
			List<ChainBlock> run = Run;
			if (run == null) return -1;
			for (int i = 0; i < run.Count; i++) if (run[i].Kind == kind) return i;
			return -1;
		}

		/// <summary>
		/// Falls back to Citadel when there is no chain, matching the vanilla ending.
		/// </summary>
		internal static ChainKind Last
		{
			get { List<ChainBlock> run = Run; return run != null && run.Count > 0 ? run[run.Count - 1].Kind : ChainKind.Citadel; }
		}

		internal static ChainKind? CurrentKind { get { return FinalAscentSegments.CurrentStage == null ? (ChainKind?)null : FinalAscentSegments.CurrentStage.Kind; } }

		/// <summary>
		/// With no chain, or outside FinalAscent, a finish always counts. Otherwise the percents
		/// must sum to at least FinishBlocks hundreds, e.g. 200 + 300 gives 5.0. The 0.001 allows
		/// for float rounding.
		/// </summary>
		internal static bool FinishCounts { get { List<ChainBlock> run = FinalAscent.Active ? Run : null; return run == null || SizeSum(run) >= FinishBlocks - 0.001f; } }

		/// <summary>
		/// Token is null when the chain is inactive, while RunToken gives "" when there is no run.
		/// </summary>
		internal static string Token { get { return Active ? Format(Run) : null; } }

		internal static string RunToken { get { List<ChainBlock> run = Run; return run == null ? "" : Format(run); } }

		/// <summary>
		/// PlanVariants' choice for the first copy of this catalogue entry comes first. Without
		/// one, the first row of that entry answers: a valid 1-based pick gives its name (pick 2
		/// gives Names[1]), and any other value gives "*".
		/// </summary>
		internal static string PickFor(FinalAscentSetup.BiomeVariants biome)
		{
			List<ChainBlock> run = Run;
			if (run == null) return null;
			foreach (ChainInstance place in Instances) if (place.Copy == 0 && place.Variant != null && CatalogueKey(place.Kind) == biome.Key) return place.Variant;
			foreach (ChainBlock block in run) if (CatalogueKey(block.Kind) == biome.Key) return block.Variant > 0 && block.Variant <= biome.Names.Length ? biome.Names[block.Variant - 1] : "*";
			return null;
		}

		/// <summary>
		/// Builds the text form row by row: the letter, then either ":" and the mod id or the
		/// variant number when above zero, then "*" and the scale when Scale is nonzero. The
		/// self-test expects "S,T*300,A,M2*500,C*75,K,G*200,Z" to round-trip.
		/// </summary>
		internal static string Format(IList<ChainBlock> blocks)
		{
			StringBuilder sb = new StringBuilder();
			foreach (ChainBlock block in blocks)
			{
				if (sb.Length > 0) sb.Append(',');
				sb.Append(Letters[(byte)block.Kind - 1]);
				if (block.Mod != null) sb.Append(':').Append(block.Mod);
				else if (block.Variant > 0) sb.Append(block.Variant);
				if (block.Scale != 0) sb.Append('*').Append(block.Scale);
			}
			return sb.ToString();
		}

		internal static char LetterOf(ChainKind kind) { return Letters[(byte)kind - 1]; }

		/// <summary>
		/// Strict grammar for a comma-separated token. Each item is a kind letter with an optional
		/// ":mod-id" (frame kinds only, never sized) or a variant 0–99, plus an optional
		/// "*percent". Any bad item fails the whole parse, and an empty item such as the one after
		/// "S," also fails. Random cannot carry a size.
		/// </summary>
		internal static bool TryParse(string text, out List<ChainBlock> blocks)
		{
			blocks = new List<ChainBlock>();
			if (string.IsNullOrEmpty(text)) return false;
			foreach (string whole in text.Split(','))
			{
				string part;
				int scale;
				if (!CutScale(whole, out part, out scale)) return false;
				if (part.Length == 0) return false;
				int letter = Letters.IndexOf(part[0]);
				if (letter < 0) return false;
				ChainKind kind = (ChainKind)((byte)(letter + 1));

				if (part.Length > 1 && part[1] == ':')
				{
					string id = part.Substring(2);
					if (scale != 0 || !IsFrame(kind) || !FinalAscentModBiomes.ValidId(id)) return false;
					blocks.Add(new ChainBlock(kind, id));
					continue;
				}
				if (scale != 0 && kind == ChainKind.Random) return false;
				int pick = 0;
				if (part.Length > 1 && (!int.TryParse(part.Substring(1), out pick) || pick < 0 || pick > 99)) return false;
				// An unsized row is stored through WithScale(100) so that every parsed row passes
				// through WithScale the same way.
				blocks.Add(new ChainBlock(kind, pick).WithScale(scale == 0 ? 100 : scale));
			}
			return blocks.Count > 0;
		}

		/// <summary>
		/// Splits off "*digits". The digits must be two or three long with no leading zero, and an
		/// explicit 100 is refused. "M*50" gives scale 50, while "M*050", "M*", "M*100" and
		/// "M*3000" all fail. Without a star the item passes with scale 0.
		/// </summary>
		private static bool CutScale(string whole, out string part, out int scale)
		{
			part = whole;
			scale = 0;
			int star = whole.IndexOf('*');
			if (star < 0) return true;
			part = whole.Substring(0, star);
			string digits = whole.Substring(star + 1);
			if (digits.Length < 2 || digits.Length > 3 || digits[0] == '0') return false;
			foreach (char c in digits)
			{
				if (c < '0' || c > '9') return false;
				scale = scale * 10 + (c - '0');
			}
			return scale != 100;
		}

		internal static bool ParseCode(string text, out List<ChainBlock> blocks)
		{
			bool adjusted;
			return ParseCode(text, out blocks, out adjusted);
		}

		/// <summary>
		/// Lenient version for pasted codes. It drops all whitespace, uppercases, strips a leading
		/// "CH=", lowercases mod ids again, and pulls each "*percent" out before the strict parse.
		/// Afterwards it clears variants the catalogue cannot serve and snaps sizes to notches.
		/// adjusted reports that a size changed, e.g. "s, t*260%" becomes "S,T*300".
		/// </summary>
		internal static bool ParseCode(string text, out List<ChainBlock> blocks, out bool adjusted)
		{
			blocks = null;
			adjusted = false;
			if (string.IsNullOrEmpty(text)) return false;
			StringBuilder sb = new StringBuilder();
			foreach (char c in text.Trim()) if (!char.IsWhiteSpace(c)) sb.Append(char.ToUpperInvariant(c));
			string s = sb.ToString();
			if (s.StartsWith("CH=")) s = s.Substring(3);
			string[] items = s.Split(',');
			for (int i = 0; i < items.Length; i++)
			{
				int colon = items[i].IndexOf(':');
				// Mod ids were uppercased with the rest; only the part after the colon goes back
				// to lowercase.
				if (colon > 0) items[i] = items[i].Substring(0, colon + 1) + items[i].Substring(colon + 1).ToLowerInvariant();
			}
			s = string.Join(",", items);
			int[] specced = new int[items.Length];
			bool any = false;
			for (int i = 0; i < items.Length; i++)
			{
				int star = items[i].IndexOf('*');
				if (star < 0) continue;
				string digits = items[i].Substring(star + 1).TrimEnd('%');
				int percent;
				// specced keeps 0 for "no star" and -1 for an unreadable or zero percent.
				// SnapScale turns -1 into 100, and that difference marks the paste as adjusted,
				// e.g. "S,M*x" gives "S,M".
				specced[i] = int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out percent) && percent > 0 ? percent : -1;
				items[i] = items[i].Substring(0, star);
				any = true;
			}
			if (any) s = string.Join(",", items);
			if (s.Length == 0 || items.Length > PasteGuard || !TryParse(s, out blocks)) { blocks = null; return false; }
			for (int i = 0; i < blocks.Count; i++) if (blocks[i].Mod == null)
			{
				FinalAscentSetup.BiomeVariants set = VariantsOf(blocks[i].Kind);
				// A variant number beyond the catalogue's names, or for a kind without a
				// catalogue, becomes 0 (any variant) instead of failing.
				if (set == null || blocks[i].Variant > set.Names.Length) blocks[i] = blocks[i].WithVariant(0);
			}
			for (int i = 0; any && i < blocks.Count; i++) if (specced[i] != 0)
			{
				int snapped = SnapScale(blocks[i], specced[i]);
				adjusted = adjusted || snapped != specced[i];
				blocks[i] = blocks[i].WithScale(snapped);
			}
			return true;
		}

		/// <summary>
		/// Sizes under 100 go to the kind's lowest notch (75 for Caldera, 50 or 70 for others, 100
		/// for domes). Sizes over 100 go to the nearest notch above 100, and a tie keeps the lower
		/// one because the comparison is strict. So 250 stays at 200, 260 goes to 300 and 900 to
		/// 500. Kinds without an axis always get 100.
		/// </summary>
		internal static int SnapScale(ChainBlock block, int asked)
		{
			if (asked == 100 || asked <= 0 || AxisOf(block) == ScaleAxis.None) return 100;
			IReadOnlyList<int> notches = NotchesOf(block.Kind);
			if (asked < 100) return notches[0];
			int best = 100;
			foreach (int notch in notches)
				if (notch > 100 && (best == 100 || Math.Abs(notch - asked) < Math.Abs(best - asked))) best = notch;
			return best;
		}

		/// <summary>
		/// Only the exact nine classic kinds in order, with no mods and no sizes, count as classic;
		/// variant picks are ignored.
		/// </summary>
		internal static bool IsClassic(IList<ChainBlock> blocks)
		{
			if (blocks == null || blocks.Count != Classic.Length) return false;
			for (int i = 0; i < Classic.Length; i++) if (blocks[i].Kind != Classic[i] || blocks[i].Mod != null || blocks[i].Scale != 0) return false;
			return true;
		}

		/// <summary>
		/// Returns null unless the packed line's chain parses, passes Problem and differs from the
		/// classic mountain.
		/// </summary>
		internal static List<ChainBlock> FromLine(string packed)
		{
			string token = InLine(packed);
			List<ChainBlock> blocks;
			return token != null && TryParse(token, out blocks) && Problem(blocks) == null && !IsClassic(blocks) ? blocks : null;
		}

		internal static string InLine(string packed)
		{
			return ValueIn(packed, Key);
		}

		/// <summary>
		/// Finds the first "key=" segment of a '|'-separated line; an empty value counts as
		/// missing.
		/// </summary>
		private static string ValueIn(string packed, string key)
		{
			if (string.IsNullOrEmpty(packed)) return null;
			foreach (string part in packed.Split('|')) if (part.StartsWith(key + "=")) { string token = part.Substring(key.Length + 1); return token.Length > 0 ? token : null; }
			return null;
		}

		/// <summary>
		/// Single-entry cache keyed by the exact packed string. A line without a usable chain
		/// caches "", which equals RunToken when there is no run.
		/// </summary>
		internal static string TokenOf(string packed)
		{
			if (_token == null || packed != _tokenLine)
			{
				List<ChainBlock> blocks = FromLine(packed);
				_token = blocks != null ? Format(blocks) : "";
				_tokenLine = packed;
			}
			return _token;
		}

		/// <summary>
		/// The chain text must match the current run. In addition, any line carrying a centred
		/// marker is refused and its value is logged once.
		/// </summary>
		internal static bool Matches(string choices)
		{
			if (TokenOf(choices) != RunToken) return false;
			string value = ValueIn(choices, CentredKey);
			if (value != null && value != _centreMismatch)
			{
				_centreMismatch = value;
				Plugin.Log.LogError(Tag + " Package or stored map was centred by an older TFA version ('cd=" + value + "') - not used; all players need TFA 3.0.3 or newer.");
			}
			return value == null;
		}

		/// <summary>
		/// With random set, every row drops its variant. Otherwise only a pick that is valid in the
		/// catalogue survives. Mod rows pass unchanged.
		/// </summary>
		internal static List<ChainBlock> Canonical(IList<ChainBlock> blocks, bool random)
		{
			List<ChainBlock> canonical = new List<ChainBlock>(blocks.Count);
			foreach (ChainBlock block in blocks)
			{
				if (block.Mod != null) { canonical.Add(block); continue; }
				FinalAscentSetup.BiomeVariants set = VariantsOf(block.Kind);
				bool onePick = !random && set != null && block.Variant > 0 && block.Variant <= set.Names.Length;
				canonical.Add(block.WithVariant(onePick ? block.Variant : 0));
			}
			return canonical;
		}

		/// <summary>
		/// Lines without a usable chain come back untouched. Otherwise every existing centring
		/// entry is removed and one "never" entry is appended at the end.
		/// </summary>
		internal static string WithoutCentring(string packed)
		{
			if (FromLine(packed) == null) return packed;
			List<string> parts = new List<string>();
			foreach (string part in packed.Split('|')) if (!part.StartsWith(CenterKey + "=")) parts.Add(part);
			parts.Add(CenterKey + "=" + NoCentring);
			return string.Join("|", parts);
		}

		internal static bool CentredIn(string choices)
		{
			return ValueIn(choices, CentredKey) != null;
		}

		internal static HashSet<int> HiddenIn(string packed, IList<ChainBlock> run)
		{
			return HiddenOf(ValueIn(packed, HiddenKey), run);
		}

		internal static bool HasRandom(IList<ChainBlock> blocks)
		{
			if (blocks != null) foreach (ChainBlock block in blocks) if (block.Kind == ChainKind.Random) return true;
			return false;
		}

		/// <summary>
		/// Fills every Random row with the same kind, trying the Fills order, and returns the first
		/// fill that passes ProblemHere and is not classic. If none passes it returns the first
		/// attempt (all Tropics), so the result is never null.
		/// </summary>
		internal static List<ChainBlock> Probe(IList<ChainBlock> blocks)
		{
			if (!HasRandom(blocks)) return new List<ChainBlock>(blocks);
			List<ChainBlock> first = null;
			foreach (ChainKind fill in Fills)
			{
				List<ChainBlock> mesh = new List<ChainBlock>(blocks.Count);
				foreach (ChainBlock block in blocks) mesh.Add(block.Kind == ChainKind.Random ? new ChainBlock(fill, 0) : block);
				int at;
				if (ProblemHere(mesh, out at) == null && !IsClassic(mesh)) return mesh;
				if (first == null) first = mesh;
			}
			return first;
		}

		/// <summary>
		/// Starts from Probe's mesh. For each Random row it reshuffles Pot with the same seeded
		/// generator, so the result repeats for the same seed, and tries kinds in that order.
		/// Caldera and Gloom bring their partner inserted after them, and extra counts those
		/// inserts so later rows keep the right index. A kind is skipped when it fails ProblemHere,
		/// is classic, or adds a Citadel-then-Kiln pair. If no kind fits, the Probe fill stays.
		/// Each rolled place, and its partner, goes into hidden.
		/// </summary>
		internal static List<ChainBlock> Roll(IList<ChainBlock> blocks, int seed, List<int> hidden)
		{
			List<ChainBlock> mesh = Probe(blocks);
			System.Random rng = new System.Random(seed ^ FinalAscentGeneration.StableHash("chain.random"));
			ChainKind[] kinds = (ChainKind[])Pot.Clone();
			int extra = 0;
			for (int i = 0; i < blocks.Count; i++) if (blocks[i].Kind == ChainKind.Random)
			{
				int at = i + extra;
				// Fisher–Yates shuffle over the whole pot, run again for each Random row.
				for (int j = kinds.Length - 1; j > 0; j--) { int k = rng.Next(j + 1); ChainKind swap = kinds[j]; kinds[j] = kinds[k]; kinds[k] = swap; }
				foreach (ChainKind kind in kinds)
				{
					List<ChainBlock> trial = new List<ChainBlock>(mesh);
					trial[at] = new ChainBlock(kind, 0);
					if (kind == ChainKind.Caldera || kind == ChainKind.Gloom) trial.Insert(at + 1, new ChainBlock(kind == ChainKind.Caldera ? ChainKind.Kiln : ChainKind.Citadel, 0));
					int problemAt;
					if (ProblemHere(trial, out problemAt) != null || IsClassic(trial)) continue;
					if (HasCitadelThenKiln(trial) && !HasCitadelThenKiln(mesh)) continue;
					mesh = trial;
					break;
				}
				hidden.Add(at);
				if (mesh[at].Kind == ChainKind.Caldera || mesh[at].Kind == ChainKind.Gloom) { hidden.Add(at + 1); extra++; }
			}
			return mesh;
		}

		/// <summary>
		/// The latched set when latched. Otherwise it reads the hidden picks against the live
		/// chain, or against no chain during the daily run, which gives an empty set.
		/// </summary>
		internal static HashSet<int> HiddenPlaces { get { return _latched ? _latchedHidden : HiddenOf(RunValue(HiddenKey), FinalAscentDaily.Running ? null : Live()); } }

		/// <summary>
		/// Non-numbers and indices outside the run are ignored and duplicates collapse. An empty
		/// value or a missing run gives an empty set, never null.
		/// </summary>
		internal static HashSet<int> HiddenOf(string value, IList<ChainBlock> run)
		{
			HashSet<int> hidden = new HashSet<int>();
			if (run == null || string.IsNullOrEmpty(value)) return hidden;
			foreach (string part in value.Split(','))
			{
				int at;
				if (int.TryParse(part, out at) && at >= 0 && at < run.Count) hidden.Add(at);
			}
			return hidden;
		}

		/// <summary>
		/// Sorted so the same set always yields the same text, e.g. {3, 1} gives "1,3".
		/// </summary>
		internal static string HiddenToken(IEnumerable<int> places)
		{
			List<int> sorted = new List<int>(places);
			sorted.Sort();
			return string.Join(",", sorted);
		}

		internal static bool HasHidden(string packed) { return ValueIn(packed, HiddenKey) != null; }

		private static string RunValue(string key)
		{
			string value;
			return FinalAscentSetup.RunPicksView.TryGetValue(key, out value) ? value : null;
		}

		internal static string Problem(IList<ChainBlock> blocks) { int at; return Problem(blocks, out at); }

		/// <summary>
		/// Checks in a fixed order and returns the first failing text key. For per-row failures at
		/// is the row index; for whole-chain failures (length, cost) it is reset to -1. Rows are
		/// checked for Random, size rules, closed solo kinds, a dome first when not allowed, and
		/// adjacent domes without a listed gap.
		/// </summary>
		internal static string Problem(IList<ChainBlock> blocks, out int at)
		{
			at = -1;
			if (blocks == null || blocks.Count == 0) return "chain.empty";
			if (blocks.Count < MinBlocks) return "chain.short";
			for (int i = 0; i < blocks.Count; i++)
			{
				ChainKind kind = blocks[i].Kind;
				at = i;
				if (kind == ChainKind.Random) return "chain.random";
				string scaleError = ScaleRule(blocks[i]);
				if (scaleError != null) return scaleError;
				if (IsSolo(blocks, i) && !FinalAscentSolo.Of(kind).Open) return kind == ChainKind.Caldera || kind == ChainKind.Kiln ? "chain.kiln" : "chain.citadel";
				if (IsDome(kind) && i == 0 && !FinalAscentSolo.Of(kind).FirstOpen) return "chain.notfirst";
				// Two domes in a row pass only when Citadel follows Citadel or the later dome's
				// solo spec lists a gap for the earlier one.
				if (i > 0 && IsDome(kind) && IsDome(blocks[i - 1].Kind) && !SharesRoot(blocks, i) && !(kind == ChainKind.Citadel && blocks[i - 1].Kind == ChainKind.Citadel) && !FinalAscentSolo.Of(kind).DomeGaps.ContainsKey(blocks[i - 1].Kind)) return "chain.dome";
			}
			at = -1;
			if (Rows(blocks) > MostRows) return "chain.toolong";
			return CostProblem(CostOf(blocks));
		}

		/// <summary>
		/// Mods never take a size. Kinds without an axis refuse any size. The grow spec must be
		/// open for the requested side (above or below 100), and the percent must be an exact
		/// notch.
		/// </summary>
		private static string ScaleRule(ChainBlock block)
		{
			if (block.Scale == 0) return null;
			if (block.Mod != null) return "chain.scale.mod";
			if (AxisOf(block) == ScaleAxis.None) return "chain.scale.kind";
			FinalAscentGrow.Spec spec = FinalAscentGrow.Of(block.Kind);
			if (block.Percent > 100 ? !spec.Open : !spec.LowOpen) return "chain.scale.closed";
			if (!Contains(NotchesOf(block.Kind), block.Percent)) return "chain.scale.notch";
			return null;
		}

		private static bool Contains(IReadOnlyList<int> list, int value)
		{
			for (int i = 0; i < list.Count; i++) if (list[i] == value) return true;
			return false;
		}

		internal static ScaleAxis AxisOf(ChainBlock block)
		{
			return block.Mod != null ? ScaleAxis.None : KindAxis(block.Kind);
		}

		/// <summary>
		/// A dome whose grow spec is closed on both sides has no axis, whatever the plan table
		/// says.
		/// </summary>
		private static ScaleAxis KindAxis(ChainKind kind)
		{
			if (IsDome(kind))
			{
				FinalAscentGrow.Spec spec = FinalAscentGrow.Of(kind);
				if (!spec.Open && !spec.LowOpen) return ScaleAxis.None;
			}
			return FinalAscentGrow.PlanOf(kind).Axis;
		}

		/// <summary>
		/// Classic is the vanilla order. Plan treats a row whose Classic index is exactly one past
		/// its predecessor's as a classic seam.
		/// </summary>
		internal static readonly ChainKind[] Classic = { ChainKind.Shore, ChainKind.Tropics, ChainKind.Roots, ChainKind.Alpine, ChainKind.Mesa, ChainKind.Caldera, ChainKind.Kiln, ChainKind.Gloom, ChainKind.Citadel };
		/// <summary>
		/// Candidate kinds for a rolled Random row. Kiln and Citadel enter only as partners
		/// inserted after Caldera or Gloom.
		/// </summary>
		private static readonly ChainKind[] Pot = { ChainKind.Shore, ChainKind.Tropics, ChainKind.Roots, ChainKind.Alpine, ChainKind.Mesa, ChainKind.Caldera, ChainKind.Gloom, ChainKind.Nadir };
		private static readonly ChainKind[] Fills = { ChainKind.Tropics, ChainKind.Roots, ChainKind.Alpine, ChainKind.Mesa, ChainKind.Shore, ChainKind.Nadir };
		/// <summary>
		/// The vanilla island route (five kinds) whose climb and top are the yardstick for vanilla
		/// progress.
		/// </summary>
		private static readonly ChainKind[] VanillaIsland = { ChainKind.Shore, ChainKind.Tropics, ChainKind.Alpine, ChainKind.Caldera, ChainKind.Kiln };

		/// <summary>
		/// Each list has the kind's only size below 100 first, then 100 and the larger notches;
		/// SnapScale relies on that order.
		/// </summary>
		private static readonly int[] TallNotches = { 50, 100, 200, 300, 400, 500 };
		private static readonly int[] LongNotches = { 70, 100, 200, 300, 400, 500 };
		private static readonly int[] CalderaNotches = { 75, 100, 200, 300, 400, 500 };
		private static readonly int[] FixedNotch = { 100 };
		private static readonly int[] DomeNotches = { 100, 200, 300, 400, 500 };

		internal static IReadOnlyList<int> NotchesOf(ChainKind kind)
		{
			switch (KindAxis(kind))
			{
				case ScaleAxis.Height: return IsDome(kind) ? DomeNotches : TallNotches;
				case ScaleAxis.Length: return kind == ChainKind.Caldera ? CalderaNotches : LongNotches;
				default: return FixedNotch;
			}
		}

		internal static bool HasScale(IList<ChainBlock> run)
		{
			if (run != null) for (int i = 0; i < run.Count; i++) if (run[i].Scale != 0) return true;
			return false;
		}

		/// <summary>
		/// Sums the row percents and divides by 100, so it returns sizes in whole blocks.
		/// </summary>
		internal static float SizeSum(IList<ChainBlock> run)
		{
			int sum = 0;
			if (run != null) for (int i = 0; i < run.Count; i++) sum += run[i].Percent;
			return sum / 100f;
		}

		/// <summary>
		/// NaN marks "not yet computed"; the vanilla island cost is computed once and then reused.
		/// </summary>
		internal static float VanillaTop
		{
			get { if (float.IsNaN(_vanillaTop)) _vanillaTop = CostOf(VanillaIslandChain()).Top; return _vanillaTop; }
		}

		internal static float VanillaClimb
		{
			get { if (float.IsNaN(_vanillaClimb)) _vanillaClimb = CostOf(VanillaIslandChain()).Climb; return _vanillaClimb; }
		}

		private static List<ChainBlock> VanillaIslandChain()
		{
			List<ChainBlock> island = new List<ChainBlock>();
			foreach (ChainKind kind in VanillaIsland) island.Add(new ChainBlock(kind, 0));
			return island;
		}

		internal static bool BelowVanilla(IList<ChainBlock> run)
		{
			return run != null && run.Count > 0 && BelowVanilla(CostOf(run));
		}

		/// <summary>
		/// A climb more than 0.05 below the vanilla island's counts as lower, so float noise on an
		/// equal climb does not block progress.
		/// </summary>
		internal static bool BelowVanilla(Cost cost)
		{
			return cost.Climb < VanillaClimb - 0.05f;
		}

		/// <summary>
		/// Counts distinct kinds, with each mod id counted apart from its base kind, so
		/// "S,T:sakura,T" has 3. Random rows add one each only when randomNew is set.
		/// </summary>
		internal static int KindsIn(IList<ChainBlock> run, bool randomNew = false)
		{
			if (run == null) return 0;
			HashSet<string> found = new HashSet<string>(StringComparer.Ordinal);
			int random = 0;
			foreach (ChainBlock block in run)
				if (block.Kind == ChainKind.Random) random += randomNew ? 1 : 0;
				else found.Add(block.Mod != null ? "mod:" + block.Mod : block.Kind.ToString());
			return found.Count + random;
		}

		internal static bool FewKinds(IList<ChainBlock> run, bool randomNew = false)
		{
			return KindsIn(run, randomNew) < VanillaKinds;
		}

		private static List<ChainBlock> _belowOf; private static bool _below;

		/// <summary>
		/// Recomputed only when Run returns a different list object; the same list reuses the
		/// cached answer.
		/// </summary>
		internal static bool BlocksVanilla
		{
			get
			{
				if (!FinalAscentBuilder.ChainBuild) return false;
				List<ChainBlock> run = Run;
				if (!ReferenceEquals(run, _belowOf)) { _belowOf = run; _below = BelowVanilla(run) || FewKinds(run); }
				return _below;
			}
		}

		/// <summary>
		/// Runs the vanilla-progress checks and returns one "ok"/"FAIL" line per check instead of
		/// throwing.
		/// </summary>
		internal static List<string> VanillaTopSelfTest()
		{
			List<string> lines = new List<string>();
			Action<string, bool, string> check = (what, ok, got) => lines.Add((ok ? "ok   " : "FAIL ") + what + (got != null ? " -> " + got : ""));
			List<ChainBlock> island = VanillaIslandChain();
			PlanResult plan = Plan(island, true, KnownExit);
			GrowPlan(plan, island);
			bool same = plan.Peak == Vector3.zero;
			foreach (Vector3 place in plan.Offsets) same &= place == Vector3.zero;
			check("vanilla island " + Format(island) + " in vanilla position", same, FinalAscentBuilder.Fmt(plan.Peak));
			float top = VanillaTop;
			check("vanilla top is the summit box top " + PeakMax.y.ToString("F1", CultureInfo.InvariantCulture), Mathf.Abs(top - PeakMax.y) < 0.01f, top.ToString("F2", CultureInfo.InvariantCulture));
			check("vanilla climb starts at the beach bed", Mathf.Abs(top - VanillaClimb - ShoreBedY) < 0.01f, VanillaClimb.ToString("F2", CultureInfo.InvariantCulture));
			List<ChainBlock> classic = new List<ChainBlock>();
			foreach (ChainKind kind in Classic) classic.Add(new ChainBlock(kind, 0));
			check("classic mountain counts", !BelowVanilla(classic), null);
			check("island itself counts", !BelowVanilla(island), null);
			check("single Shore is lower", BelowVanilla(new List<ChainBlock> { new ChainBlock(ChainKind.Shore, 0) }), null);
			foreach (string[] kindsCase in new[] { new[] { "S*500,S*500", "1" }, new[] { "S,T*500,S", "2" }, new[] { "S,T,A", "3" }, new[] { "C,K,G", "3" }, new[] { "S,T:sakura,T", "3" } })
			{
				List<ChainBlock> chain; bool parse = TryParse(kindsCase[0], out chain);
				int kinds = parse ? KindsIn(chain) : -1;
				bool other = kindsCase[1] != VanillaKinds.ToString(CultureInfo.InvariantCulture);
				check("kinds " + kindsCase[0] + ": " + kindsCase[1] + " different, " + (other ? "no" : "with") + " vanilla progress", parse && kinds.ToString(CultureInfo.InvariantCulture) == kindsCase[1] && FewKinds(chain) == other, parse ? kinds.ToString(CultureInfo.InvariantCulture) : "no parse");
			}
			List<ChainBlock> fresh = new List<ChainBlock> { new ChainBlock(ChainKind.Shore, 0), new ChainBlock(ChainKind.Random, 0), new ChainBlock(ChainKind.Random, 0) };
			check("kinds S,random,random: blocked when counted known, open when each random row may be new", FewKinds(fresh) && !FewKinds(fresh, true), null);
			check("classic mountain has enough biomes", !FewKinds(classic), null);
			return lines;
		}

		/// <summary>
		/// Climb units of one row: the plan table's whole size scaled by its percent, or 0 for rows
		/// that cannot be sized.
		/// </summary>
		internal static float ClimbUnits(IList<ChainBlock> run, int i)
		{
			return run == null || i < 0 || i >= run.Count || AxisOf(run[i]) == ScaleAxis.None ? 0f : FinalAscentGrow.PlanOf(run[i].Kind).Whole * run[i].Percent / 100f;
		}

		/// <summary>
		/// Checks the cost of a trial chain with sizes: the lattice limits first, then height, then
		/// RAM, then package size. It returns the first key that fails.
		/// </summary>
		internal static string ScaleCostProblem(IList<ChainBlock> trial)
		{
			if (trial == null || trial.Count == 0) return null;
			Cost cost = CostOf(trial);
			string problem = CostProblem(cost);
			if (problem != null) return problem;
			if (cost.Top > MostTop) return "chain.cost.height";
			if (RamProblem(cost) != null) return "chain.cost.ram";
			return PackageProblem(cost);
		}

		internal static string PackageProblem(Cost cost)
		{
			return cost.PackageMb > MostPackageMb ? "chain.cost.package" : null;
		}

		/// <summary>
		/// Problem first. A passing chain is then checked for height, RAM (the classic chain is
		/// exempt) and package size, then for over-long groups. Whatever still passes is handed to
		/// the mod-biome rules.
		/// </summary>
		internal static string ProblemHere(IList<ChainBlock> blocks, out int at)
		{
			string problem = Problem(blocks, out at);
			if (problem == null && blocks != null && blocks.Count > 0)
			{
				Cost cost = CostOf(blocks);
				if (cost.Top > MostTop) { at = -1; return "chain.cost.height"; }
				if (RamProblem(cost) != null && !IsClassic(blocks)) { at = -1; return "chain.cost.ram"; }
				if (PackageProblem(cost) != null) { at = -1; return "chain.cost.package"; }
			}
			int problemed;
			if (problem == null && MostStagesInGroup(blocks, out problemed) > MostGroupStages) { at = problemed; return "chain.toomany"; }
			return problem ?? FinalAscentModBiomes.ChainProblem(blocks, out at);
		}

		/// <summary>
		/// Only these four kinds may carry a mod id in the token.
		/// </summary>
		internal static bool IsFrame(ChainKind kind) { return kind == ChainKind.Tropics || kind == ChainKind.Roots || kind == ChainKind.Alpine || kind == ChainKind.Mesa; }

		/// <summary>
		/// No camp sits before the first row, or after a Kiln, Citadel or Nadir.
		/// </summary>
		internal static bool CampBefore(IList<ChainBlock> blocks, int i)
		{
			if (i <= 0 || i > blocks.Count) return false;
			switch (blocks[i - 1].Kind)
			{
				case ChainKind.Kiln: case ChainKind.Citadel: return false;
				case ChainKind.Nadir: return false;
				default: return true;
			}
		}

		internal static string BlockTitle(ChainBlock block)
		{
			if (block.Mod == null) return TitleOf(block.Kind);
			TfaBiome biome = FinalAscentModBiomes.Find(block.Mod);
			return biome == null ? block.Mod : FinalAscentModBiomes.NameOf(biome);
		}

		internal static bool AnyMod(IList<ChainBlock> blocks)
		{
			if (blocks != null) foreach (ChainBlock block in blocks) if (block.Mod != null) return true;
			return false;
		}

		private static List<ChainBlock> _modsOf; private static bool _mods;

		internal static bool HasMods
		{
			get
			{
				List<ChainBlock> run = Run;
				if (!ReferenceEquals(run, _modsOf)) { _modsOf = run; _mods = AnyMod(run); }
				return _mods;
			}
		}

		/// <summary>
		/// Kiln right after Caldera and Citadel right after Gloom form a pair that builds on the
		/// first row's root and counts as one row.
		/// </summary>
		internal static bool SharesRoot(IList<ChainBlock> run, int i)
		{
			if (run == null || i <= 0 || i >= run.Count) return false;
			ChainKind kind = run[i].Kind;
			ChainKind before = run[i - 1].Kind;
			return kind == ChainKind.Kiln && before == ChainKind.Caldera || kind == ChainKind.Citadel && before == ChainKind.Gloom;
		}

		/// <summary>
		/// Caldera or Gloom is solo without its partner right after it; Kiln or Citadel is solo
		/// without its partner right before it. Other kinds are never solo.
		/// </summary>
		internal static bool IsSolo(IList<ChainBlock> run, int i)
		{
			if (run == null || i < 0 || i >= run.Count) return false;
			switch (run[i].Kind)
			{
				case ChainKind.Caldera: case ChainKind.Gloom: return !SharesRoot(run, i + 1);
				case ChainKind.Kiln: case ChainKind.Citadel: return !SharesRoot(run, i);
				default: return false;
			}
		}

		internal static bool HasSolo(IList<ChainBlock> run)
		{
			if (run != null) for (int i = 0; i < run.Count; i++) if (IsSolo(run, i)) return true;
			return false;
		}

		internal static bool HasMidPair(IList<ChainBlock> run)
		{
			if (run != null) for (int i = 1; i < run.Count - 1; i++) if (SharesRoot(run, i)) return true;
			return false;
		}

		internal static bool IsDome(ChainKind kind) { return kind == ChainKind.Kiln || kind == ChainKind.Citadel; }

		internal static bool DomeFirst(IList<ChainBlock> run) { return run != null && run.Count > 0 && IsDome(run[0].Kind); }

		internal static bool CitadelThenKiln(IList<ChainBlock> run, int i)
		{
			return run != null && i > 0 && i < run.Count && run[i].Kind == ChainKind.Kiln && run[i - 1].Kind == ChainKind.Citadel;
		}

		internal static bool HasCitadelThenKiln(IList<ChainBlock> run)
		{
			if (run != null) for (int i = 1; i < run.Count; i++) if (CitadelThenKiln(run, i)) return true;
			return false;
		}

		/// <summary>
		/// Gives the kind whose exit stands where this kind starts. Domes get their partner; others
		/// get Shore (slot 1), Roots (slot 2) or Alpine. EntryOf and the seams read this kind's
		/// exit and camp floor.
		/// </summary>
		internal static ChainKind Before(ChainKind kind)
		{
			switch (kind)
			{
				case ChainKind.Kiln: return ChainKind.Caldera;
				case ChainKind.Citadel: return ChainKind.Gloom;
				default: return Slot(kind) == 2 ? ChainKind.Roots : Slot(kind) == 1 ? ChainKind.Shore : ChainKind.Alpine;
			}
		}

		internal static bool SoloAt(int i)
		{
			return FinalAscentBuilder.ChainBuild && i >= 0 && i < Instances.Count && Instances[i].Solo;
		}

		/// <summary>
		/// The classic chain's nine rows count as seven, since Kiln and Citadel share their
		/// partners' roots.
		/// </summary>
		internal static int Rows(IList<ChainBlock> blocks)
		{
			int rows = 0;
			for (int i = 0; i < blocks.Count; i++) if (!SharesRoot(blocks, i)) rows++;
			return rows;
		}

		/// <summary>
		/// Repeats by root type, so Caldera and a solo Kiln both count as Volcano, e.g. "C,K,A,K"
		/// repeats at the last row.
		/// </summary>
		internal static bool Repeats(IList<ChainBlock> blocks)
		{
			if (blocks == null) return false;
			HashSet<Biome.BiomeType> seen = new HashSet<Biome.BiomeType>();
			for (int i = 0; i < blocks.Count; i++)
				if (!SharesRoot(blocks, i) && !seen.Add(RootType(blocks[i].Kind))) return true;
			return false;
		}

		private static List<ChainBlock> _repeatsOf; private static bool _repeats;

		internal static bool Repeating
		{
			get
			{
				List<ChainBlock> run = Run;
				if (!ReferenceEquals(run, _repeatsOf)) { _repeatsOf = run; _repeats = Repeats(run); }
				return _repeats;
			}
		}

		/// <summary>
		/// Counts Gloom rows plus unpaired Citadel rows, e.g. "G,Z" counts 1 and "G,Z,Z" counts 2.
		/// </summary>
		internal static int GloomCount(IList<ChainBlock> blocks)
		{
			int count = 0;
			if (blocks != null) for (int i = 0; i < blocks.Count; i++)
			{
				ChainKind kind = blocks[i].Kind;
				if (kind == ChainKind.Gloom || kind == ChainKind.Citadel && !SharesRoot(blocks, i)) count++;
			}
			return count;
		}

		internal static bool GloomRepeats(IList<ChainBlock> blocks) { return GloomCount(blocks) > 1; }

		private static List<ChainBlock> _gloomRepeatsOf; private static bool _gloomRepeats;
		internal static bool RepeatingGloom
		{
			get
			{
				List<ChainBlock> run = Run;
				if (!ReferenceEquals(run, _gloomRepeatsOf)) { _gloomRepeatsOf = run; _gloomRepeats = GloomRepeats(run); }
				return _gloomRepeats;
			}
		}

		/// <summary>
		/// True when the chain ends on a Citadel that is not the first copy of the Peak root.
		/// </summary>
		internal static bool SummitOnCopy(IList<ChainBlock> blocks)
		{
			return blocks != null && blocks.Count > 0 && blocks[blocks.Count - 1].Kind == ChainKind.Citadel && CopiesOf(blocks)[blocks.Count - 1] > 0;
		}

		/// <summary>
		/// Finds the longest stretch of equal Groups values. over marks the row where a stretch
		/// first passes MostGroupStages, i.e. its 65th row.
		/// </summary>
		internal static int MostStagesInGroup(IList<ChainBlock> blocks, out int over)
		{
			over = -1;
			if (blocks == null || blocks.Count == 0) return 0;
			int[] groups = Groups(blocks);
			int best = 0, start = 0;
			for (int i = 0; i < groups.Length; i++)
			{
				if (groups[i] != groups[start]) start = i;
				best = Mathf.Max(best, i - start + 1);
				if (over < 0 && i - start >= MostGroupStages) over = i;
			}
			return best;
		}

		/// <summary>
		/// Vertical tier of a kind in the vanilla order; Groups and Before depend on it.
		/// </summary>
		internal static int Slot(ChainKind kind)
		{
			switch (kind)
			{
				case ChainKind.Shore: return 0;
				case ChainKind.Tropics: case ChainKind.Roots: return 1;
				case ChainKind.Alpine: case ChainKind.Mesa: return 2;
				case ChainKind.Caldera: case ChainKind.Gloom: case ChainKind.Nadir: return 3;
				default: return 4;
			}
		}

		/// <summary>
		/// Root biome each kind builds on. Kiln shares Volcano with Caldera, and Citadel (like any
		/// other kind) falls back to Peak.
		/// </summary>
		internal static Biome.BiomeType RootType(ChainKind kind)
		{
			switch (kind)
			{
				case ChainKind.Shore: return Biome.BiomeType.Beach;
				case ChainKind.Tropics: return Biome.BiomeType.Jungle;
				case ChainKind.Roots: return Biome.BiomeType.AncientJungle;
				case ChainKind.Alpine: return Biome.BiomeType.Alpine;
				case ChainKind.Mesa: return Biome.BiomeType.Mesa;
				case ChainKind.Caldera: case ChainKind.Kiln: return Biome.BiomeType.Volcano;
				case ChainKind.Nadir: return NadirType;
				default: return Biome.BiomeType.Peak;
			}
		}

		internal static Biome.BiomeType StageType(ChainKind kind)
		{
			return kind == ChainKind.Citadel ? Biome.BiomeType.PeakTemple : RootType(kind);
		}

		/// <summary>
		/// Shore and Kiln are always terrain-only. Caldera and Gloom are terrain-only only when
		/// their partner follows.
		/// </summary>
		internal static bool TerrainOnly(IList<ChainBlock> run, int i)
		{
			if (run == null || i < 0 || i >= run.Count) return false;
			switch (run[i].Kind)
			{
				case ChainKind.Shore: case ChainKind.Kiln: return true;
				case ChainKind.Caldera: case ChainKind.Gloom: return SharesRoot(run, i + 1);
				default: return false;
			}
		}

		/// <summary>
		/// Add-ons hang under the terrain when one exists, else under the root object.
		/// </summary>
		internal static Transform AddOnParent(ChainInstance place)
		{
			return place.Terrain != null ? (Transform)place.Terrain.transform : place.Root.transform;
		}

		/// <summary>
		/// Fixed uppercase names, unlike TitleOf, which goes through the localized place titles.
		/// </summary>
		internal static string Title(ChainKind kind)
		{
			switch (kind)
			{
				case ChainKind.Shore: return "SHORE";
				case ChainKind.Tropics: return "TROPICS";
				case ChainKind.Roots: return "ROOTS";
				case ChainKind.Alpine: return "ALPINE";
				case ChainKind.Mesa: return "MESA";
				case ChainKind.Caldera: return "CALDERA";
				case ChainKind.Kiln: return "THE KILN";
				case ChainKind.Gloom: return "GLOOM";
				case ChainKind.Nadir: return "AREA_VOID";
				default: return "THE CITADEL";
			}
		}

		internal static string TitleOf(ChainKind kind)
		{
			switch (kind)
			{
				case ChainKind.Shore: return FinalAscentPlace.TitleOf(Place.Shore);
				case ChainKind.Tropics: return FinalAscentPlace.TitleOf(Place.Tropics);
				case ChainKind.Roots: return FinalAscentPlace.TitleOf(Place.Roots);
				case ChainKind.Alpine: return FinalAscentPlace.TitleOf(Place.Alpine);
				case ChainKind.Mesa: return FinalAscentPlace.TitleOf(Place.Mesa);
				case ChainKind.Caldera: return FinalAscentPlace.TitleOf(Place.Caldera);
				case ChainKind.Kiln: return FinalAscentPlace.TitleOf(Place.Kiln);
				case ChainKind.Gloom: return FinalAscentPlace.TitleOf(Place.Gloom);
				case ChainKind.Nadir: return FinalAscentPlace.TitleOf(Place.Nadir);
				case ChainKind.Random: return FinalAscentText.Get("chain.random");
				default: return FinalAscentPlace.TitleOf(Place.Citadel);
			}
		}

		internal static SpawnPool LuggagePool(ChainKind kind)
		{
			switch (kind)
			{
				case ChainKind.Shore: return SpawnPool.Beach;
				case ChainKind.Tropics: return SpawnPool.Jungle;
				case ChainKind.Roots: return SpawnPool.JungleGround;
				case ChainKind.Alpine: return SpawnPool.Alpine;
				case ChainKind.Mesa: return SpawnPool.Mesa;
				case ChainKind.Caldera: case ChainKind.Kiln: return SpawnPool.Volcano;
				case ChainKind.Gloom: return SpawnPool.Nyctopia;
				case ChainKind.Nadir: return SpawnPool.Void;
				default: return SpawnPool.Peak;
			}
		}

		/// <summary>
		/// Catalogue keys for the variant table. Kiln and Citadel use their own keys, distinct from
		/// their partners'.
		/// </summary>
		internal static string CatalogueKey(ChainKind kind)
		{
			switch (kind)
			{
				case ChainKind.Caldera: return "biome.Caldera";
				case ChainKind.Gloom: return "biome.Gloom";
				case ChainKind.Kiln: return "biome.Volcano";
				case ChainKind.Citadel: return "biome.Temple";
				default: return "biome." + kind.ToString();
			}
		}

		/// <summary>
		/// Returns null when the kind has no catalogue entry, or its entry is of kind None or lists
		/// no names.
		/// </summary>
		internal static FinalAscentSetup.BiomeVariants VariantsOf(ChainKind kind)
		{
			string key = CatalogueKey(kind);
			foreach (FinalAscentSetup.BiomeVariants set in FinalAscentSetup.Catalogue)
				if (set.Key == key) return set.Kind == FinalAscentSetup.Kind.None || set.Names.Length == 0 ? null : set;
			return null;
		}

		/// <summary>
		/// Nadir comes from the void biome's controller. The others read fixed slots of the main or
		/// variant segment arrays, with null when a slot is past the end.
		/// </summary>
		internal static MapHandler.MapSegment SegmentOf(MapHandler map, ChainKind kind)
		{
			if (map == null || map.segments == null || map.variantSegments == null) return null;
			if (kind == ChainKind.Nadir)
			{
				GameObject voidBiome = FinalAscentVoid.Find();
				Peak.VoidBiome controller = voidBiome != null ? voidBiome.GetComponent<Peak.VoidBiome>() : null;
				return controller != null ? controller.segment : null;
			}
			MapHandler.MapSegment[] list;
			int at;
			switch (kind)
			{
				case ChainKind.Shore: list = map.segments; at = 0; break;
				case ChainKind.Tropics: list = map.segments; at = 1; break;
				case ChainKind.Roots: list = map.variantSegments; at = 1; break;
				case ChainKind.Alpine: list = map.segments; at = 2; break;
				case ChainKind.Mesa: list = map.variantSegments; at = 0; break;
				case ChainKind.Caldera: list = map.segments; at = 3; break;
				case ChainKind.Kiln: list = map.segments; at = 4; break;
				case ChainKind.Gloom: list = map.variantSegments; at = 2; break;
				default: list = map.variantSegments; at = 3; break;
			}
			return at < list.Length ? list[at] : null;
		}

		/// <summary>
		/// A row's group rises by one only when its slot is above the current group value. So
		/// "S,T,A,C,K" gives 0,1,2,3,4, "T,T" gives 0,1,1 and "S,S,S" stays 0,0,0.
		/// </summary>
		internal static int[] Groups(IList<ChainBlock> blocks)
		{
			int[] groups = new int[blocks.Count];
			for (int i = 1; i < blocks.Count; i++) groups[i] = groups[i - 1] + (Slot(blocks[i].Kind) > groups[i - 1] ? 1 : 0);
			return groups;
		}

		/// <summary>
		/// Distinct root types in the order the run first reaches them.
		/// </summary>
		internal static List<Biome.BiomeType> RootOrder()
		{
			List<Biome.BiomeType> order = new List<Biome.BiomeType>();
			List<ChainBlock> run = Run;
			if (run != null) foreach (ChainBlock block in run)
			{
				Biome.BiomeType type = RootType(block.Kind);
				if (!order.Contains(type)) order.Add(type);
			}
			return order;
		}

		/// <summary>
		/// Reports vanilla biome parts whose root type the chain never uses; the temple counts as
		/// outside only when there is no Citadel row.
		/// </summary>
		internal static bool OutsideChain(Transform member)
		{
			if (!Active || member == null) return false;
			Biome biome = member.GetComponentInParent<Biome>(true);
			if (biome == null) return false;
			switch (biome.biomeType)
			{
				case Biome.BiomeType.Beach:
				case Biome.BiomeType.Jungle:
				case Biome.BiomeType.Alpine:
				case Biome.BiomeType.Volcano:
				case Biome.BiomeType.Mesa:
				case Biome.BiomeType.AncientJungle:
				case Biome.BiomeType.Peak:
					return !RootOrder().Contains(biome.biomeType);
				case Biome.BiomeType.PeakTemple:
					return !Has(ChainKind.Citadel);
				default: return false;
			}
		}

		/// <summary>
		/// The local player always has Level. A remote player without the property, or with a
		/// non-int value, counts as 0.
		/// </summary>
		internal static int LevelOf(Player one)
		{
			if (one == null) return 0;
			if (one.IsLocal) return Level;
			object value;
			return one.CustomProperties != null && one.CustomProperties.TryGetValue(KnowsKey, out value) && value is int ? (int)value : 0;
		}

		/// <summary>
		/// Starts at SeamLevel for a Shore start or StartDecorLevel otherwise, then raises the
		/// level to the maximum of every feature found. For "S,Z": 19, then 21 (solo Citadel), then
		/// 27 (Citadel present). A one-row chain always needs at least GrowLevel.
		/// </summary>
		internal static int Needs(IList<ChainBlock> blocks)
		{
			int need = blocks != null && blocks.Count > 0 && blocks[0].Kind != ChainKind.Shore ? StartDecorLevel : SeamLevel;
			need = HasSolo(blocks) ? Mathf.Max(need, SinglesLevel) : need;
			need = DomeFirst(blocks) || HasCitadelThenKiln(blocks) ? Mathf.Max(need, DomesLevel) : need;
			need = NadirSeamAfter(blocks) || NadirAfterLip(blocks) ? Mathf.Max(need, NadirSeamLevel) : need;
			need = NadirBeforeBlock(blocks) || MidNadir(blocks) ? Mathf.Max(need, NadirLandingLevel) : need;
			need = blocks != null && blocks.Count > 0 && blocks[0].Kind == ChainKind.Alpine && blocks[0].Mod == null ? Mathf.Max(need, AlpineStartLevel) : need;
			need = HasKind(blocks, ChainKind.Citadel) ? Mathf.Max(need, CitadelLevel) : need;
			need = NoCampSpawner(blocks) ? Mathf.Max(need, CampBagLevel) : need;
			need = HasScale(blocks) ? Mathf.Max(need, ScaleLevel) : need;
			need = HasRestRow(blocks) || HasIceFall(blocks) ? Mathf.Max(need, RestLevel) : need;
			return ((blocks != null && blocks.Count == 1) || HasStairs(blocks) || HasGrownDome(blocks)) ? Mathf.Max(need, GrowLevel) : need;
		}

		internal static bool HasRestRow(IList<ChainBlock> run)
		{
			if (run != null) foreach (ChainBlock block in run) if (block.Scale != 0 && block.Mod == null && FinalAscentGrow.HasRest(block.Percent)) return true;
			return false;
		}

		internal static bool HasIceFall(IList<ChainBlock> run)
		{
			if (run != null) foreach (ChainBlock block in run) if (block.Scale != 0 && block.Mod == null && block.Kind == ChainKind.Alpine && block.Percent > 100) return true;
			return false;
		}

		internal static bool HasGrownDome(IList<ChainBlock> run)
		{
			if (run != null) foreach (ChainBlock block in run) if (block.Scale != 0 && block.Mod == null && IsDome(block.Kind)) return true;
			return false;
		}

		internal static bool HasStairs(IList<ChainBlock> run)
		{
			if (run != null) foreach (ChainBlock block in run) if (block.Scale != 0 && block.Mod == null)
					if (FinalAscentGrow.StairPlanOf(block.Kind, block.Percent) != null || (block.Percent > 100 && FinalAscentGrow.GrowthOf(block).z > 0f)) return true;
			return false;
		}

		private static bool HasKind(IList<ChainBlock> run, ChainKind kind)
		{
			if (run != null) foreach (ChainBlock block in run) if (block.Kind == kind) return true;
			return false;
		}

		/// <summary>
		/// True when no row is an unmodded Shore, Tropics, Roots, Alpine or Mesa, i.e. no row
		/// brings a vanilla camp spawner.
		/// </summary>
		private static bool NoCampSpawner(IList<ChainBlock> run)
		{
			if (run == null) return false;
			foreach (ChainBlock block in run) if ((block.Kind == ChainKind.Shore || block.Kind == ChainKind.Tropics || block.Kind == ChainKind.Roots
				|| block.Kind == ChainKind.Alpine || block.Kind == ChainKind.Mesa) && block.Mod == null) return false;
			return true;
		}

		private static bool MidNadir(IList<ChainBlock> run)
		{
			if (run != null) for (int i = 1; i < run.Count; i++) if (run[i].Kind == ChainKind.Nadir) return true;
			return false;
		}

		private static bool NadirBeforeBlock(IList<ChainBlock> run)
		{
			if (run != null) for (int i = 1; i < run.Count; i++) if (run[i - 1].Kind == ChainKind.Nadir) return true;
			return false;
		}

		/// <summary>
		/// True when an unmodded lifted kind directly follows a Nadir; NadirSeamStamp marks such
		/// chains with "n1".
		/// </summary>
		internal static bool NadirSeamAfter(IList<ChainBlock> run)
		{
			if (run != null) for (int i = 1; i < run.Count; i++)
				if (run[i - 1].Kind == ChainKind.Nadir && Lifted(run[i].Kind) && run[i].Mod == null) return true;
			return false;
		}

		private static bool NadirAfterLip(IList<ChainBlock> run)
		{
			if (run != null) for (int i = 1; i < run.Count; i++)
				if (run[i].Kind == ChainKind.Nadir && (run[i - 1].Kind == ChainKind.Gloom || run[i - 1].Kind == ChainKind.Caldera) && IsSolo(run, i - 1)) return true;
			return false;
		}

		internal static string NadirSeamStamp(IList<ChainBlock> run)
		{
			return NadirSeamAfter(run) ? "n1" : "";
		}

		/// <summary>
		/// Outside a room everyone counts as knowing. Remote players with an empty version string
		/// are not listed, so they never block. A refusal logs, shows a toast and returns false.
		/// </summary>
		internal static bool AllKnow(IList<ChainBlock> blocks)
		{
			if (blocks == null || !PhotonNetwork.InRoom || PhotonNetwork.PlayerList == null) return true;
			int need = Needs(blocks);
			string outdated = OldPlayers(need);
			if (outdated.Length == 0) return true;
			string version = need >= ScaleLevel ? ScaleSince : Since;
			Plugin.Log.LogWarning(Tag + " TFA Builder: start refused - older version at " + outdated + " (needed from " + version + ").");
			FinalAscentRunToast.WarnAgain("chain.oldplayers", outdated, version);
			return false;
		}

		internal static int RamOf(Player player) { return MemoryOf(player, RamKey, true); }
		internal static int VramOf(Player player) { return MemoryOf(player, VramKey, false); }

		/// <summary>
		/// Local values come from SystemInfo and remote ones from player properties; negatives and
		/// missing values become 0, meaning unknown.
		/// </summary>
		private static int MemoryOf(Player player, string key, bool ram)
		{
			if (player == null) return 0;
			if (player.IsLocal) return Mathf.Max(0, ram ? SystemInfo.systemMemorySize : SystemInfo.graphicsMemorySize);
			object value;
			return player.CustomProperties != null && player.CustomProperties.TryGetValue(key, out value) && value is int ? Mathf.Max(0, (int)value) : 0;
		}

		internal static int RoomMinRamMb() { return RoomMin(true); }
		internal static int RoomMinVramMb() { return RoomMin(false); }

		/// <summary>
		/// Starts from the local value and takes any smaller known remote value. Zero means unknown
		/// and never becomes the minimum unless the local value is also 0.
		/// </summary>
		private static int RoomMin(bool ram)
		{
			int low = ram ? RamOf(PhotonNetwork.LocalPlayer) : VramOf(PhotonNetwork.LocalPlayer);
			if (PhotonNetwork.InRoom && PhotonNetwork.PlayerList != null) foreach (Player one in PhotonNetwork.PlayerList)
				if (one != null && !one.IsLocal && !FinalAscentPropGuard.Foreign(one))
				{
					int got = ram ? RamOf(one) : VramOf(one);
					if (got > 0 && (low <= 0 || got < low)) low = got;
				}
			return low;
		}

		/// <summary>
		/// Each remote player with known RAM below the soft cost's stop limit is listed, and any
		/// listed player refuses the chain. Otherwise a load band of 3 on the room's smallest
		/// graphics memory only warns and still returns true. warnOnly skips the log and toast but
		/// keeps key and names. The local player is not checked here.
		/// </summary>
		internal static bool RoomFits(IList<ChainBlock> blocks, bool warnOnly, out string key, out string names)
		{
			key = null;
			names = "";
			if (blocks == null || blocks.Count == 0 || !PhotonNetwork.InRoom || PhotonNetwork.PlayerList == null) return true;
			Cost cost = CostOf(blocks);
			int low = 0;
			string listed = "";
			foreach (Player one in PhotonNetwork.PlayerList)
			{
				if (one == null || one.IsLocal || FinalAscentPropGuard.Foreign(one)) continue;
				int mb = RamOf(one);
				if (mb <= 0 || !(cost.RamMbSoft > RamLimitMb(mb, RamStopShare, true))) continue;
				string name = FinalAscentMapTransfer.PlayerName(one.NickName);
				names += (names.Length > 0 ? ", " : "") + name;
				listed += (listed.Length > 0 ? ", " : "") + name + " (" + Gb(mb) + " GB)";
				low = low <= 0 ? mb : Mathf.Min(low, mb);
			}
			if (names.Length > 0)
			{
				key = "chain.ram.room";
				if (!warnOnly)
				{
					// The memory shown is the soft cost divided by the stop share, e.g. 8500 MB
					// needs 10000 MB, shown as "9.8" GB.
					string need = Gb(cost.RamMbSoft / RamStopShare);
					Plugin.Log.LogWarning(Tag + " TFA Builder: start refused - too little memory at " + listed + " (needs about " + need + " GB).");
					FinalAscentRunToast.WarnAgain(key, names, Gb(low), need);
				}
				return false;
			}
			int vram = RoomMinVramMb();
			if (vram > 0 && Estimate(blocks, vram).Load >= 3)
			{
				key = "chain.vram.room";
				names = Gb(vram);
				if (!warnOnly)
				{
					Plugin.Log.LogWarning(Tag + " TFA Builder: smallest graphics card in the room has " + names + " GB - loading may be slow.");
					FinalAscentRunToast.Warn(key, names);
				}
			}
			return true;
		}

		internal static bool AllKnowLevel(int need, string toastKey)
		{
			if (!PhotonNetwork.InRoom || PhotonNetwork.PlayerList == null) return true;
			string outdated = OldPlayers(need);
			if (outdated.Length == 0) return true;
			Plugin.Log.LogWarning(Tag + " Start refused - older version at " + outdated + " (chain level " + need + " needed, from " + Since + ").");
			FinalAscentRunToast.WarnAgain(toastKey, outdated, Since);
			return false;
		}

		private static string OldPlayers(int need)
		{
			string names = "";
			foreach (Player one in PhotonNetwork.PlayerList) if (one != null && !one.IsLocal && !FinalAscentPropGuard.Foreign(one))
				{
					string version = FinalAscentVersions.VersionOf(one);
					if (version.Length != 0 && LevelOf(one) < need) names += (names.Length > 0 ? ", " : "") + FinalAscentMapTransfer.PlayerName(one.NickName) + " (" + version + ")";
				}
			return names;
		}

		/// <summary>
		/// Load weights per kind relative to an average biome; the classic nine sum to 9.0, which
		/// Estimate divides by.
		/// </summary>
		private static float WeightOf(ChainKind kind)
		{
			switch (kind)
			{
				case ChainKind.Mesa: return 1.8f;
				case ChainKind.Caldera: return 0.6f;
				case ChainKind.Kiln: return 0.6f;
				case ChainKind.Gloom: case ChainKind.Citadel: return 1f;
				case ChainKind.Nadir: return 1.2f;
				default: return 1f;
			}
		}

		/// <summary>
		/// Zero means not yet computed, and the Max(1) keeps Estimate from dividing by zero.
		/// </summary>
		private static long ClassicVoxels
		{
			get
			{
				if (_classicVoxels == 0)
				{
					List<ChainBlock> classic = new List<ChainBlock>();
					foreach (ChainKind kind in Classic) classic.Add(new ChainBlock(kind, 0));
					_classicVoxels = Math.Max(1, CostOf(classic).Voxels);
				}
				return _classicVoxels;
			}
		}

		internal static Guess Estimate(IList<ChainBlock> blocks)
		{
			return Estimate(blocks, SystemInfo.graphicsMemorySize);
		}

		/// <summary>
		/// Demand adds each row's weight, scaled by its props against its 100 % props, plus
		/// ModWeight for mods. Load is max(demand/9, voxels/classic voxels) * 8 / memory in GB. The
		/// classic chain on 8 GB gives 1.0 (band 1); on 4 GB it gives 2.0 (band 3).
		/// </summary>
		internal static Guess Estimate(IList<ChainBlock> blocks, int vramMb)
		{
			float demand = 0f;
			for (int i = 0; i < blocks.Count; i++)
			{
				float share = WeightOf(blocks[i].Kind);
				if (blocks[i].Scale != 0) share = share * PropsOf(blocks[i]) / PropsOf(blocks[i].WithScale(100));
				demand += share + (blocks[i].Mod != null ? ModWeight : 0f);
			}
			Cost cost = CostOf(blocks);
			float vram = Mathf.Max(1f, vramMb / 1024f);
			float load = Mathf.Max(demand / 9f, (float)cost.Voxels / ClassicVoxels) * (8f / vram);
			return new Guess { Meters = ClimbMetres(cost), Load = load < 0.6f ? 0 : load < 1.15f ? 1 : load < 1.8f ? 2 : 3 };
		}

		/// <summary>
		/// Climb is scaled by 1.6 and rounded to the nearest 50, e.g. 1000 gives 1600.
		/// </summary>
		internal static int ClimbMetres(Cost cost)
		{
			return Mathf.RoundToInt(cost.Climb * 1.6f / 50f) * 50;
		}

		/// <summary>
		/// Rough build time: 60 s plus props and voxels, e.g. 25600 props and 20 million voxels
		/// give 60 + 64 + 70 = 194 s.
		/// </summary>
		internal static float BuildSecondsOf(Cost cost)
		{
			return 60f + 0.0025f * cost.Props + 3.5f * (cost.Voxels / 1e6f);
		}

		internal static bool IsCostProblem(string problem) { return problem != null && problem.StartsWith("chain.cost."); }

		/// <summary>
		/// Checked in order: lattice side, voxels, then view ids.
		/// </summary>
		internal static string CostProblem(Cost cost)
		{
			if (cost.LongestCells > MostCells) return "chain.cost.reach";
			if (cost.Voxels > MostVoxels) return "chain.cost.light";
			return cost.ViewIds <= MostViewIds ? null : "chain.cost.ids";
		}

		/// <summary>
		/// The largest share of any limit, so 1.0 means a limit is reached. Package size counts
		/// only for sized chains, and RAM only when system RAM is known.
		/// </summary>
		internal static float Used(Cost cost)
		{
			float used = Mathf.Max(cost.LongestCells / (float)MostCells, cost.Top / MostTop);
			used = Mathf.Max(used, cost.Voxels / (float)MostVoxels);
			used = Mathf.Max(used, cost.ViewIds / (float)MostViewIds);
			if (cost.Scaled) used = Mathf.Max(used, cost.PackageMb / MostPackageMb);
			float ram = SystemRamMb;
			return ram > 0 ? Mathf.Max(used, cost.RamMb / RamLimitMb(ram, RamStopShare, cost.SoftBake)) : used;
		}

		internal static string RamProblem(Cost cost) { return RamStops(cost.RamMb, RamStopShare, cost.SoftBake) ? "chain.cost.ram" : null; }

		internal static bool RamStops(float mb, float share, bool soft)
		{
			float ram = SystemRamMb;
			return ram > 0 && mb > RamLimitMb(ram, share, soft);
		}

		/// <summary>
		/// The limit never drops below the classic chain's own cost in that bake mode, so the
		/// classic chain is never refused for RAM. E.g. 8192 MB * 0.85 = 6963 MB unless the classic
		/// cost is higher.
		/// </summary>
		internal static float RamLimitMb(float ramMb, float share, bool soft) { return Mathf.Max(ramMb * share, soft ? ClassicRam().RamMbSoft : ClassicRam().RamMbDxr); }

		private static Cost ClassicRam()
		{
			if (!_classicRamKnown)
			{
				List<ChainBlock> classic = new List<ChainBlock>();
				foreach (ChainKind kind in Classic) classic.Add(new ChainBlock(kind, 0));
				_classicRam = CostOf(classic);
				_classicRamKnown = true;
			}
			return _classicRam;
		}

		/// <summary>
		/// Plain share test without the classic floor; SoftBakeFor uses it.
		/// </summary>
		internal static bool RamOver(float mb, float share) { float ram = SystemRamMb; return ram > 0 && mb > ram * share; }
		internal static float SystemRamMb { get { return Mathf.Max(0, SystemInfo.systemMemorySize); } }

		/// <summary>
		/// One decimal in GB, with a decimal comma when the text language is German.
		/// </summary>
		internal static string Gb(float mb) { string text = (mb / 1024f).ToString("0.0", CultureInfo.InvariantCulture); return FinalAscentText.Current == "de" ? text.Replace('.', ',') : text; }

		/// <summary>
		/// Climb is Top minus the planned start height; BelowVanilla compares it with the vanilla
		/// island's climb.
		/// </summary>
		internal struct Cost
		{
			internal float Top, Start, Spacing;
			internal long Voxels, FineVoxels, BoxVoxels;
			internal int Regions, LongestCells, ViewIds;
			internal float RamMb, RamMbDxr;
			internal bool SoftBake;
			internal float RamMbSoft;
			internal int Props;
			internal float PackageMb;
			internal bool Scaled;
			internal float Climb { get { return Top - Start; } }
		}

		internal struct Guess
		{
			internal int Meters;
			internal int Load;
		}

		/// <summary>
		/// Plans on the fixed KnownExit table, not on measured camps, so every machine gets the
		/// same cost. Domes get a fine 5 m lattice padded by DomeDrop. All cores then get a coarse
		/// lattice padded 30 m, starting at 7 m spacing and widened up to three times while
		/// FitTotal asks for more. The result also carries view ids, both RAM figures, props and
		/// package size.
		/// </summary>
		internal static Cost CostOf(IList<ChainBlock> blocks)
		{
			Cost cost = new Cost();
			if (blocks == null || blocks.Count == 0) return cost;
			PlanResult plan = Plan(blocks, true, KnownExit);
			GrowPlan(plan, blocks);

			Bounds[] cores = CoresOf(blocks, plan, out float stripLow, out float stripHigh);
			float from = stripLow - StripHalfWidth, to = stripHigh + StripHalfWidth;

			float top = float.MinValue;
			long fineVoxels = 0;
			int longest = 0;
			int regions = blocks.Count;

			for (int i = 0; i < blocks.Count; i++)
			{
				top = Mathf.Max(top, cores[i].max.y);
				if (IsDome(blocks[i].Kind))
				{
					Bounds o = cores[i];
					if (FineBoundsOf(blocks, i, out Vector3 fineMin, out Vector3 fineMax))
					{
						// Fine bounds are plan-relative, so the row offset is added; the last dome
						// also covers the summit box.
						o.SetMinMax(fineMin + plan.Offsets[i], fineMax + plan.Offsets[i]);
						if (i == blocks.Count - 1) { o.Encapsulate(PeakMin + plan.Peak); o.Encapsulate(PeakMax + plan.Peak); }
					}
					if (blocks[i].Kind == ChainKind.Citadel && blocks[i].Percent > 100)
					{
						Vector2 align = FinalAscentGrow.CitadelAxis;
						o = FinalAscentGrow.CitadelColumn(o, new Vector3(align.x, 0f, align.y) + plan.Offsets[i]);
					}
					Unity.Mathematics.int3 res = FinalAscentLightRegions.Lattice(o, DomeDrop, 5f, from, to, out _);
					fineVoxels += FinalAscentLightRegions.Volume(res);
					longest = Mathf.Max(longest, Longest(res));
					regions++;
				}
			}

			int domeLongest = longest;
			float spacing = 7f;
			long coarseVoxels = CoarseCells(cores, spacing, from, to, ref longest);
			for (int tries = 0; tries < 3; tries++)
			{
				// The voxel count is multiplied by 8 before fitting. Spacing only ever grows, and
				// longest is reset to the dome value before each recount.
				float fitted = FinalAscentLightBudget.FitTotal((coarseVoxels + fineVoxels) * 8L, spacing, false);
				if (fitted <= spacing) break;
				spacing = fitted; longest = domeLongest;
				coarseVoxels = CoarseCells(cores, spacing, from, to, ref longest);
			}

			Bounds box = cores[0];
			for (int i = 1; i < cores.Length; i++) box.Encapsulate(cores[i]);

			cost.Top = top;
			cost.Start = StartPlanY(blocks, plan);
			cost.Spacing = spacing;
			cost.Voxels = coarseVoxels + fineVoxels;
			cost.FineVoxels = fineVoxels;
			cost.BoxVoxels = FinalAscentLightRegions.Volume(FinalAscentLightRegions.Lattice(box, 0f, spacing, from, to, out _));
			cost.Regions = regions;
			cost.LongestCells = longest;
			cost.ViewIds = ViewIdsOf(blocks);
			cost.RamMbDxr = RamMbOf(blocks, cost.Voxels, true);
			cost.SoftBake = SoftBakeFor(cost.RamMbDxr);
			cost.RamMbSoft = RamMbOf(blocks, cost.Voxels, false);
			cost.RamMb = cost.SoftBake ? cost.RamMbSoft : cost.RamMbDxr;
			foreach (ChainBlock block in blocks) cost.Props += PropsOf(block);
			cost.PackageMb = cost.Props * PackageMbPerProp;
			cost.Scaled = HasScale(blocks);
			return cost;
		}

		/// <summary>
		/// Shore and Nadir starts need nothing extra. Any other first row also encloses the reach
		/// of the start camp, and the last core always encloses the summit box.
		/// </summary>
		private static Bounds[] CoresOf(IList<ChainBlock> blocks, PlanResult plan, out float stripLow, out float stripHigh)
		{
			stripLow = Mathf.Min(0f, plan.Peak.x);
			stripHigh = Mathf.Max(0f, plan.Peak.x);
			Bounds[] cores = new Bounds[blocks.Count];
			for (int i = 0; i < blocks.Count; i++)
			{
				BoundsOf(blocks, i, out Vector3 min, out Vector3 max);
				cores[i].SetMinMax(min + plan.Offsets[i], max + plan.Offsets[i]);
				stripLow = Mathf.Min(stripLow, plan.Offsets[i].x);
				stripHigh = Mathf.Max(stripHigh, plan.Offsets[i].x);
			}
			switch (blocks[0].Kind)
			{
				case ChainKind.Shore: break;
				case ChainKind.Nadir: break;
				default:
					FinalAscentStartCamp.Reach(FirstCampFloor(blocks, KnownExit) + plan.Offsets[0], stripLow, stripHigh, out Vector3 reachMin, out Vector3 reachMax);
					cores[0].Encapsulate(reachMin); cores[0].Encapsulate(reachMax);
					break;
			}
			cores[blocks.Count - 1].Encapsulate(PeakMin + plan.Peak);
			cores[blocks.Count - 1].Encapsulate(PeakMax + plan.Peak);
			return cores;
		}

		private static long CoarseCells(Bounds[] cores, float spacing, float from, float to, ref int longest)
		{
			long voxels = 0;
			foreach (Bounds core in cores)
			{
				Unity.Mathematics.int3 res = FinalAscentLightRegions.Lattice(core, 30f, spacing, from, to, out _);
				voxels += FinalAscentLightRegions.Volume(res);
				longest = Mathf.Max(longest, Longest(res));
			}
			return voxels;
		}

		private static int Longest(Unity.Mathematics.int3 res) { return Mathf.Max(res.x, Mathf.Max(res.y, res.z)); }

		/// <summary>
		/// World boxes of each kind at its vanilla position; callers add the row offset.
		/// </summary>
		internal static void BoundsOf(ChainKind kind, out Vector3 min, out Vector3 max)
		{
			switch (kind)
			{
				case ChainKind.Shore: min = new Vector3(-242f, -127.3f, -478.5f); max = new Vector3(236f, 330f, 371f); return;
				case ChainKind.Tropics: case ChainKind.Roots: min = new Vector3(-242f, 0f, -40f); max = new Vector3(236f, 620f, 680f); return;
				case ChainKind.Alpine: min = new Vector3(-271f, 400f, 400f); max = new Vector3(289f, 1000f, 1300f); return;
				case ChainKind.Mesa: min = new Vector3(-236f, 400f, 400f); max = new Vector3(268f, 1000f, 1300f); return;
				case ChainKind.Caldera: min = new Vector3(-326f, 700f, 1150f); max = new Vector3(346f, 1000f, 2050f); return;
				case ChainKind.Kiln: min = new Vector3(-326f, 800f, 1900f); max = new Vector3(346f, 1230f, 2230f); return;
				case ChainKind.Gloom: min = new Vector3(-530f, 600f, 1150f); max = new Vector3(494f, 1000f, 2100f); return;
				case ChainKind.Citadel: min = new Vector3(-160f, 700f, 1960f); max = new Vector3(170f, 1260f, 2230f); return;
				default: min = new Vector3(-270f, 700f, 110f); max = new Vector3(270f, 1020f, 470f); return;
			}
		}

		/// <summary>
		/// Solo kinds may swap in their own box. A solo Citadel on a solo Caldera widens x. Sized
		/// rows raise max by the positive part of their growth only, so min never moves.
		/// </summary>
		internal static void BoundsOf(IList<ChainBlock> run, int i, out Vector3 min, out Vector3 max)
		{
			ChainKind kind = run[i].Kind;
			BoundsOf(kind, out min, out max);
			if (IsSolo(run, i))
			{
				FinalAscentSolo.Spec spec = FinalAscentSolo.Of(kind);
				min = spec.BoundsMin ?? min;
				max = spec.BoundsMax ?? max;
			}
			if (CitadelOnCaldera(run, i)) { min.x = Mathf.Min(min.x, -288f); max.x = Mathf.Max(max.x, 299f); }
			if (run[i].Scale != 0) max += Vector3.Max(FinalAscentGrow.GrowthOf(run[i]), Vector3.zero);
		}

		/// <summary>
		/// Both rows must be unmodded and solo, with the Citadel right after the Caldera.
		/// </summary>
		internal static bool CitadelOnCaldera(IList<ChainBlock> run, int i)
		{
			return i > 0 && i < run.Count && run[i].Kind == ChainKind.Citadel && run[i - 1].Kind == ChainKind.Caldera
				&& run[i - 1].Mod == null && run[i].Mod == null && IsSolo(run, i) && IsSolo(run, i - 1);
		}

		internal static bool FineBoundsOf(IList<ChainBlock> run, int i, out Vector3 min, out Vector3 max)
		{
			if (IsSolo(run, i))
			{
				FinalAscentSolo.Spec spec = FinalAscentSolo.Of(run[i].Kind);
				if (spec.FineMin.HasValue && spec.FineMax.HasValue)
				{
					min = spec.FineMin.Value;
					max = spec.FineMax.Value;
					if (run[i].Scale != 0) max += Vector3.Max(FinalAscentGrow.GrowthOf(run[i]), Vector3.zero);
					return true;
				}
			}
			BoundsOf(run, i, out min, out max);
			return false;
		}

		/// <summary>
		/// Base ids plus per row either the solo spec's count (when zero or more) or the kind's
		/// count, plus extra ids for growth.
		/// </summary>
		internal static int ViewIdsOf(IList<ChainBlock> blocks)
		{
			int total = BaseViewIds;
			if (blocks != null) for (int i = 0; i < blocks.Count; i++)
				{
					int solo = IsSolo(blocks, i) ? FinalAscentSolo.Of(blocks[i].Kind).ViewIds : -1;
					total += solo >= 0 ? solo : ViewIdsOf(blocks[i]);
					total += GrownViewIds(blocks[i]);
				}
			return total;
		}

		private static int ViewIdsOf(ChainBlock block)
		{
			switch (block.Kind)
			{
				case ChainKind.Shore: return LavaVines(block) ? 137 : 78;
				case ChainKind.Tropics: return 163;
				case ChainKind.Roots: return 295;
				case ChainKind.Alpine: return 207;
				case ChainKind.Mesa: return 274;
				case ChainKind.Caldera: return 88;
				case ChainKind.Kiln: return 16;
				case ChainKind.Gloom: return 104;
				case ChainKind.Citadel: return 622;
				default: return 210;
			}
		}

		/// <summary>
		/// Rounds up, e.g. 33 per 100 at 250 % gives (33*150 + 99)/100 = 50.
		/// </summary>
		private static int GrownViewIds(ChainBlock block)
		{
			int over = block.Percent - 100;
			if (over <= 0 || block.Mod != null) return 0;
			return (FinalAscentGrow.ViewsPer100Of(block.Kind, block.Variant) * over + 99) / 100;
		}

		/// <summary>
		/// Lamps cost 2 bytes per 8 voxels: e.g. 10 million voxels give about 153 MB, plus
		/// SoftLightFixedMb when not ray traced. Ray tracing adds a BVH capped at DxrMostMb and,
		/// for sized chains, the lamp pass.
		/// </summary>
		internal static float RamMbOf(IList<ChainBlock> blocks, long voxels, bool dxr)
		{
			float props = 0f;
			foreach (ChainBlock block in blocks) props += PropsOf(block);
			float geometry = props * PropMb + props * props * PropMbSquared;
			float lamps = voxels * 8f / 1048576f * 2f + (dxr ? 0f : SoftLightFixedMb);
			float bvh = dxr ? Mathf.Min(props * DxrMbPerProp, DxrMostMb) : 0f;
			float peak = dxr && HasScale(blocks) ? LampPassMbOf(blocks) : 0f;
			return (BaseRamMb + geometry + lamps + bvh + peak) * RamMargin;
		}

		/// <summary>
		/// Only the single largest block's lamps count, capped at 160, so at most 1280 MB.
		/// </summary>
		internal static float LampPassMbOf(IList<ChainBlock> blocks)
		{
			int lamps = 0;
			foreach (ChainBlock block in blocks) lamps = Mathf.Max(lamps, LampsOf(block));
			return Mathf.Min(lamps, 160) * LampDispatchMb;
		}

		/// <summary>
		/// Lamps grow with the percent above 100, e.g. Kiln at 300 % has 100 + 270*200/100 = 640.
		/// </summary>
		internal static int LampsOf(ChainBlock block)
		{
			int over = Mathf.Max(0, block.Percent - 100);
			switch (block.Kind)
			{
				case ChainKind.Kiln: return 100 + 270 * over / 100;
				case ChainKind.Citadel: return 290 + 270 * over / 100;
				default: return 40 + 50 * over / 100;
			}
		}

		/// <summary>
		/// Soft baking applies when lighting is set to anything but Auto, when the GPU lacks ray
		/// tracing, or when the ray-traced cost passes the warn share of RAM.
		/// </summary>
		internal static bool SoftBakeFor(float dxrMb)
		{
			return (Plugin.Lighting != null ? Plugin.Lighting.Value : "Auto") != "Auto" || !SystemInfo.supportsRayTracing || RamOver(dxrMb, RamWarnShare);
		}

		/// <summary>
		/// Mods count a fixed 5300. Grown rows add per100 * over / 80 rounded to the nearest prop,
		/// e.g. 400 per 100 at 300 % adds (400*200*5 + 200)/400 = 1000.
		/// </summary>
		internal static int PropsOf(ChainBlock block)
		{
			if (block.Mod != null) return 5300;
			int over = block.Percent - 100;
			if (over > 0)
			{
				int per100 = FinalAscentGrow.PropsPer100Of(block.Kind, block.Variant);
				return PropsOf(block.WithScale(100)) + (per100 * over * 5 + 200) / 400;
			}
			switch (block.Kind)
			{
				case ChainKind.Shore: return 2700;
				case ChainKind.Tropics: return 4000;
				case ChainKind.Roots: return 5300;
				case ChainKind.Alpine: return 2100;
				case ChainKind.Mesa: return 4900;
				case ChainKind.Caldera: return 1500;
				case ChainKind.Kiln: return 400;
				case ChainKind.Gloom: return 2600;
				case ChainKind.Citadel: return 2100;
				default: return 3000;
			}
		}

		/// <summary>
		/// True for mods, for rows without a valid pick, or for the BlackSand pick, so an unpicked
		/// Shore counts the larger view-id figure.
		/// </summary>
		private static bool LavaVines(ChainBlock block)
		{
			FinalAscentSetup.BiomeVariants set = VariantsOf(ChainKind.Shore);
			return block.Mod != null || set == null || block.Variant <= 0 || block.Variant > set.Names.Length || set.Names[block.Variant - 1] == "BlackSand";
		}

		internal static bool ShoreDescends(ChainKind previous) { return previous != ChainKind.Kiln && previous != ChainKind.Citadel && previous != ChainKind.Nadir; }

		internal static float CampFloorOf(ChainKind kind) { return CampFloor(kind); }

		/// <summary>
		/// Extra z gap when something follows a Kiln or Citadel summit; zero after any other kind.
		/// </summary>
		private static float SummitGap(ChainKind previous, ChainKind kind)
		{
			if (previous == ChainKind.Citadel) switch (kind)
				{
					case ChainKind.Caldera: return 56f; case ChainKind.Roots: return 60f; case ChainKind.Mesa: return 69f; case ChainKind.Alpine: return 72f; default: return 62f;
				}
			if (previous == ChainKind.Kiln) switch (kind)
				{
					case ChainKind.Roots: case ChainKind.Caldera: return 10f; case ChainKind.Mesa: return 20f; case ChainKind.Alpine: return 30f; default: return 15f;
				}
			return 0f;
		}

		/// <summary>
		/// Camp floor height of each kind relative to its exit; only Roots and Alpine differ from
		/// zero.
		/// </summary>
		private static float CampFloor(ChainKind kind) { return kind == ChainKind.Roots ? -5.3f : kind == ChainKind.Alpine ? 1.7f : 0f; }

		/// <summary>
		/// Every kind except Shore and Nadir (and Random) is lifted onto a seam when it follows a
		/// non-neighbour.
		/// </summary>
		private static bool Lifted(ChainKind kind)
		{
			return kind == ChainKind.Tropics || kind == ChainKind.Roots || kind == ChainKind.Alpine || kind == ChainKind.Mesa || kind == ChainKind.Caldera
				|| kind == ChainKind.Gloom || kind == ChainKind.Kiln || kind == ChainKind.Citadel;
		}

		/// <summary>
		/// Pulls drift back by at most DriftStep, then by as much more as it takes to keep the
		/// remaining drift inside ±DriftBand. 10 gives -3 (7 left), 30 gives -10 (20 left), -25
		/// gives 5 (-20 left).
		/// </summary>
		private static float Recenter(float drift)
		{
			float back = -Mathf.Clamp(drift, -DriftStep, DriftStep);
			float left = drift + back;
			return left > DriftBand ? back - (left - DriftBand) : left < -DriftBand ? back - (left + DriftBand) : back;
		}

		/// <summary>
		/// Joins a lifted row to the previous row's edge: y = floor(previous) - drop - SeamFlush -
		/// floor(Before(kind)) + depth, z = ahead - start. Alpine after Mesa: y = 0 - 32 - 2 + 5.3
		/// + 25 = -3.7, z = 64 - 56 = 8.
		/// </summary>
		private static Vector3 Seam(IList<ChainBlock> run, int i, Dictionary<ChainKind, Vector3> exits)
		{
			ChainKind previous = run[i - 1].Kind, kind = run[i].Kind;
			if (CitadelOnCaldera(run, i)) return FinalAscentSolo.CitadelOnCalderaSeam(ExitAt(run, i - 1, exits));
			EdgeAt(run, i - 1, out float ahead, out float drop);
			StartAt(run, i, out float start, out float depth);
			if (kind == ChainKind.Alpine) { start = AlpineRampAhead; depth = AlpineRampDepth; }
			float y = CampFloor(previous) - drop - SeamFlush - CampFloor(Before(kind)) + depth;
			float z = ahead - start;
			if (FinalAscentSolo.KilnOnGloom(run, i)) { y += 13f; z -= 36f; }
			return new Vector3(0f, y, z);
		}

		/// <summary>
		/// Solo non-dome rows take their edge from the solo spec; everything else uses EdgeOf.
		/// </summary>
		private static void EdgeAt(IList<ChainBlock> run, int i, out float ahead, out float drop)
		{
			ChainKind kind = run[i].Kind;
			if (!IsDome(kind) && IsSolo(run, i)) { FinalAscentSolo.Spec spec = FinalAscentSolo.Of(kind); ahead = spec.EdgeAhead; drop = spec.EdgeDrop; return; }
			EdgeOf(kind, out ahead, out drop);
		}

		/// <summary>
		/// Solo domes take their start from the solo spec; everything else uses StartOf.
		/// </summary>
		private static void StartAt(IList<ChainBlock> run, int i, out float start, out float depth)
		{
			ChainKind kind = run[i].Kind;
			if (IsDome(kind) && IsSolo(run, i)) { FinalAscentSolo.Spec spec = FinalAscentSolo.Of(kind); start = spec.Start; depth = spec.Depth; return; }
			StartOf(kind, out start, out depth);
		}

		/// <summary>
		/// Nadir's edge is derived from its camp and walk end: ahead 29, drop 0.
		/// </summary>
		private static void EdgeOf(ChainKind previous, out float ahead, out float drop)
		{
			switch (previous)
			{
				case ChainKind.Shore: ahead = 56; drop = 21; return;
				case ChainKind.Tropics: ahead = 64; drop = 31; return;
				case ChainKind.Roots: ahead = 56; drop = 26; return;
				case ChainKind.Alpine: ahead = 56; drop = 23; return;
				case ChainKind.Mesa: ahead = 64; drop = 32; return;
				case ChainKind.Nadir: ahead = NadirWalkEnd.z - NadirCamp.z; drop = NadirCamp.y - NadirWalkEnd.y; return;
				default: ahead = 8; drop = 0; return;
			}
		}

		private static void StartOf(ChainKind kind, out float start, out float depth)
		{
			switch (kind)
			{
				case ChainKind.Tropics: start = 41; depth = 33; return;
				case ChainKind.Roots: start = 6; depth = 61; return;
				case ChainKind.Alpine: start = 64; depth = 97; return;
				case ChainKind.Mesa: start = 40; depth = 49; return;
				case ChainKind.Caldera: start = 50; depth = 31; return;
				case ChainKind.Gloom: start = 50; depth = 27; return;
				default: start = 0; depth = 0; return;
			}
		}

		/// <summary>
		/// Correction already contains SummitGap, so the z term swaps it for the dome gap. A dome
		/// with a DomeDrops entry lands exactly that drop below the computed floor. Otherwise the
		/// row is lowered only until the floor is at least DomeDrop, e.g. Tropics after Kiln has
		/// floor 33 and is lowered by 7.
		/// </summary>
		private static Vector3 DomeSeam(IList<ChainBlock> run, int i)
		{
			ChainKind previous = run[i - 1].Kind, kind = run[i].Kind;
			Vector3 correction = Correction(kind, previous) + new Vector3(0f, 0f, DomeGapAt(run, i) - SummitGap(previous, kind));
			StartAt(run, i, out float start, out float depth);
			float floor = CampFloor(previous) - correction.y - CampFloor(Before(kind)) + depth;
			if (IsDome(kind) && FinalAscentSolo.Of(kind).DomeDrops.TryGetValue(previous, out float drop)) { correction.y -= drop - floor; return correction; }
			correction.y -= Mathf.Max(0f, DomeDrop - floor);
			return correction;
		}

		/// <summary>
		/// Dome after dome uses the solo spec's gap when listed; a few kinds after Kiln or Citadel
		/// have fixed gaps; all else falls back to SummitGap.
		/// </summary>
		private static float DomeGap(ChainKind previous, ChainKind kind)
		{
			if (IsDome(previous) && IsDome(kind)) return FinalAscentSolo.Of(kind).DomeGaps.TryGetValue(previous, out float gap) ? gap : SummitGap(previous, kind);
			if (previous == ChainKind.Kiln) switch (kind)
				{
					case ChainKind.Tropics: return 1f; case ChainKind.Alpine: return 22f; case ChainKind.Mesa: return 2f; case ChainKind.Caldera: return -8f;
				}
			if (previous == ChainKind.Citadel) switch (kind)
				{
					case ChainKind.Tropics: return 45f; case ChainKind.Alpine: return 22f; case ChainKind.Mesa: return 46f; case ChainKind.Caldera: case ChainKind.Gloom: return 36f;
				}
			return SummitGap(previous, kind);
		}

		/// <summary>
		/// A solo Kiln followed by Alpine, or by an unmodded Caldera, gets its own negative gap
		/// before the general table.
		/// </summary>
		private static float DomeGapAt(IList<ChainBlock> run, int i)
		{
			ChainKind previous = run[i - 1].Kind, kind = run[i].Kind;
			if (previous == ChainKind.Kiln && kind == ChainKind.Alpine && IsSolo(run, i - 1)) return AlpineAfterSoloKiln;
			if (previous == ChainKind.Kiln && kind == ChainKind.Caldera && IsSolo(run, i - 1) && run[i].Mod == null) return CalderaAfterSoloKiln;
			return DomeGap(previous, kind);
		}

		/// <summary>
		/// PlanOffsets sets both; ShiftPeak and FollowKiln move PeakOffset afterwards.
		/// </summary>
		internal static Vector3 PeakOffset { get; private set; }
		internal static bool HasCopies { get; private set; }

		/// <summary>
		/// The accessors below return zero or null for an index outside Instances instead of
		/// throwing.
		/// </summary>
		internal static void ForgetInstances() { Instances.Clear(); HasCopies = false; }
		internal static Vector3 OffsetAt(int i) { return i >= 0 && i < Instances.Count ? Instances[i].Offset : Vector3.zero; }
		internal static Vector3 ExitAt(int i) { return i >= 0 && i < Instances.Count ? Instances[i].Exit : Vector3.zero; }
		internal static GameObject RootAt(int i) { return i >= 0 && i < Instances.Count ? Instances[i].Root : null; }
		internal static int CopyAt(int i) { return i >= 0 && i < Instances.Count ? Instances[i].Copy : 0; }

		/// <summary>
		/// Every Kiln and every Citadel that is not the last instance, since a final Citadel is the
		/// summit itself.
		/// </summary>
		internal static List<int> SummitIndices()
		{
			List<int> got = new List<int>();
			foreach (ChainInstance place in Instances)
				if (place.Kind == ChainKind.Kiln || (place.Kind == ChainKind.Citadel && place.Index < Instances.Count - 1)) got.Add(place.Index);
			return got;
		}

		internal static List<int> KilnIndices()
		{
			List<int> got = new List<int>();
			foreach (ChainInstance place in Instances) if (place.Kind == ChainKind.Kiln) got.Add(place.Index);
			return got;
		}

		/// <summary>
		/// Only owner instances match, so a partner sharing the root never answers for it.
		/// </summary>
		internal static bool TryOffsetOfRoot(GameObject root, out Vector3 offset)
		{
			foreach (ChainInstance place in Instances)
				if (place.Owner == place.Index && place.Root != null && place.Root == root) { offset = place.Offset; return true; }
			offset = Vector3.zero;
			return false;
		}

		/// <summary>
		/// Gives owners the 1-based index of their chosen variant. Partners, unknown names and
		/// kinds without a catalogue give 0, since IndexOf -1 plus 1 is 0.
		/// </summary>
		internal static string ChosenToken()
		{
			List<ChainBlock> blocks = new List<ChainBlock>();
			foreach (ChainInstance place in Instances)
			{
				FinalAscentSetup.BiomeVariants set = place.Owner == place.Index ? VariantsOf(place.Kind) : null;
				int pick = set != null && place.Chosen != null ? Array.IndexOf(set.Names, place.Chosen) + 1 : 0;
				blocks.Add(new ChainBlock(place.Kind, pick));
			}
			return Format(blocks);
		}

		/// <summary>
		/// Copy numbers are 0-based, so copy 1 is named "root~2".
		/// </summary>
		internal static string CloneName(string rootName, int copy) { return rootName + "~" + (copy + 1).ToString(); }

		/// <summary>
		/// Order matters. Instances are cleared, vanilla exits measured, then overridden by the
		/// host's manifest exits, and only then planned, grown and lifted. Instances are built from
		/// that plan, then mirrored into the type map, given variants and logged. With no run,
		/// Instances stays empty.
		/// </summary>
		internal static void PlanOffsets(Dictionary<Biome.BiomeType, Vector3> offsets)
		{
			ForgetInstances();
			List<ChainBlock> run = Run;
			if (run == null) return;
			MeasureVanillaExits();
			AdoptHostExits();
			PlanResult plan = Plan(run, true, VanillaExit);
			GrowPlan(plan, run);
			LiftPlan(plan, run);
			int[] copies = CopiesOf(run);
			for (int i = 0; i < run.Count; i++)
			{
				ChainKind kind = run[i].Kind;
				Instances.Add(new ChainInstance
				{
					Index = i, Kind = kind, RootType = RootType(kind), Copy = copies[i],
					Owner = SharesRoot(run, i) ? i - 1 : i, Solo = IsSolo(run, i),
					Pick = run[i].Variant, Offset = plan.Offsets[i], Exit = plan.Exits[i],
					Percent = run[i].Percent, Grow = FinalAscentGrow.GrowthOf(run[i]), ModId = run[i].Mod
				});
				HasCopies = HasCopies || copies[i] > 0;
			}
			PeakOffset = plan.Peak;
			MirrorInto(offsets);
			PlanVariants(FinalAscent.Seed);
			Plugin.Log.LogInfo(Tag + " Builder chain " + Format(run) + ": " + string.Join("; ", plan.Lines) + "; summit " + FinalAscentBuilder.Fmt(plan.Peak) + ".");
			Cost progressCost = CostOf(run);
			int kinds = KindsIn(run);
			Plugin.Log.LogInfo(Tag + " Vanilla progress: climb " + progressCost.Climb.ToString("F1", CultureInfo.InvariantCulture)
				+ " (top " + progressCost.Top.ToString("F1", CultureInfo.InvariantCulture) + " above the planned spawn " + progressCost.Start.ToString("F1", CultureInfo.InvariantCulture)
				+ ") against the vanilla climb " + VanillaClimb.ToString("F1", CultureInfo.InvariantCulture) + ", "
				+ kinds + " different biome(s) (need " + VanillaKinds + ") - " + (BelowVanilla(progressCost) || kinds < VanillaKinds ? "blocked (no Steam achievements, stats or Ascent progress)." : "counts."));
			SelfCheck();
			if (HasScale(run) && Plugin.Diagnosing)
			{
				Plugin.Detail(Tag + " Size check: " + WholeCheck());
				foreach (string line in ScaleSelfTest()) Plugin.Detail(Tag + " Size self-test: " + line);
			}
		}

		/// <summary>
		/// Shifts every row by the total growth of the rows before it, and its exit also by its own
		/// growth. Growth of (0,100,0) at row 1 of 3 leaves offset 1 alone, raises exit 1 by 100
		/// and moves row 2 and its exit by 100. The summit and the per-type map are then rebuilt.
		/// </summary>
		private static void GrowPlan(PlanResult plan, IList<ChainBlock> run)
		{
			if (!HasScale(run)) return;
			Vector3 shift = Vector3.zero;
			for (int i = 0; i < run.Count; i++)
			{
				Vector3 growth = FinalAscentGrow.GrowthOf(run[i]);
				if (shift != Vector3.zero) plan.Lines[i] += " shifted " + FinalAscentBuilder.Fmt(shift);
				plan.Offsets[i] += shift;
				shift += growth;
				plan.Exits[i] += shift;
				if (growth != Vector3.zero) plan.Lines[i] += " grown " + FinalAscentBuilder.Fmt(growth);
			}
			plan.Peak = PeakAfter(plan, run);
			plan.ByType.Clear();
			for (int i = 0; i < run.Count; i++) if (!plan.ByType.ContainsKey(RootType(run[i].Kind))) plan.ByType[RootType(run[i].Kind)] = plan.Offsets[i];
			if (plan.ByType.TryGetValue(Biome.BiomeType.Peak, out Vector3 peakOff)) plan.ByType[Biome.BiomeType.PeakTemple] = peakOff;
			plan.ByType[Biome.BiomeType.Caldera] = plan.Peak;
		}

		/// <summary>
		/// Checks that each plan table's whole size equals the exit height (or z for length kinds)
		/// minus the table's start.
		/// </summary>
		internal static string WholeCheck()
		{
			List<string> why = new List<string>();
			bool same = true;
			foreach (ChainKind kind in new[] { ChainKind.Shore, ChainKind.Tropics, ChainKind.Roots, ChainKind.Alpine, ChainKind.Mesa, ChainKind.Nadir, ChainKind.Caldera, ChainKind.Gloom, ChainKind.Kiln, ChainKind.Citadel })
			{
				FinalAscentGrow.PlanRow row = FinalAscentGrow.PlanOf(kind);
				Vector3 exit = KnownExit[kind];
				float long_ = (row.Axis == ScaleAxis.Length ? exit.z : exit.y + CampFloor(kind)) - row.From;
				bool fine = Mathf.Abs(long_ - row.Whole) < 0.05f;
				same = same && fine;
				why.Add(kind + " " + row.Whole.ToString("F1", CultureInfo.InvariantCulture) + (fine ? "" : " (exits give " + long_.ToString("F1", CultureInfo.InvariantCulture) + ")"));
			}
			return (same ? "whole sizes match the exits: " : "whole sizes DIFFER from the exits: ") + string.Join(", ", why) + ".";
		}

		internal static float DomeCampY(ChainKind kind) { return KnownExit[kind].y + CampFloor(kind); }

		/// <summary>
		/// Runs parse, snap, plan and growth checks for sizes and collects one "ok"/"FAIL" line
		/// each; PlanOffsets logs them only with diagnostics on.
		/// </summary>
		internal static List<string> ScaleSelfTest()
		{
			List<string> lines = new List<string>();
			Action<string, bool, string> check = (what, ok, got) => lines.Add((ok ? "ok   " : "FAIL ") + what + (got != null ? " -> " + got : ""));
			bool round = TryParse("S,T*300,A,M2*500,C*75,K,G*200,Z", out List<ChainBlock> parsed);
			string text = round ? Format(parsed) : null;
			check("round trip S,T*300,A,M2*500,C*75,K,G*200,Z", round && text == "S,T*300,A,M2*500,C*75,K,G*200,Z", text);
			foreach (string bad in new[] { "S,K*50", "S,T:abc*300", "S,?*200", "S,M*100", "S,M*050", "S,M*", "S,M*3000" })
			{
				bool got = TryParse(bad, out List<ChainBlock> made);
				string why = got ? Problem(made) : "parse";
				check("refuse " + bad, !got || why != null, got ? why : "parse");
			}
			foreach (string[] snapCase in new[] { new[] { "S,C*50", "S,C*75" }, new[] { "S,C*70", "S,C*75" }, new[] { "S,G*50", "S,G*70" },
				new[] { "S,M*250", "S,M*200" }, new[] { "S,T*260%", "S,T*300" }, new[] { "S,G*900", "S,G*500" }, new[] { "S,K*50", "S,K" },
				new[] { "S,M*x", "S,M" }, new[] { "S,N*10", "S,N*50" } })
			{
				bool parsed2 = ParseCode(snapCase[0], out List<ChainBlock> made, out bool adjusted);
				string pasted = parsed2 ? Format(made) : null;
				check("snap " + snapCase[0] + " to " + snapCase[1], parsed2 && adjusted && pasted == snapCase[1], pasted);
			}
			foreach (int caldera in new[] { 300, 400 })
			{
				List<ChainBlock> st = new List<ChainBlock> { new ChainBlock(ChainKind.Caldera, 0).WithScale(caldera), new ChainBlock(ChainKind.Kiln, 0) };
				PlanResult sp = Plan(st, true, KnownExit);
				float z = sp.Offsets[0].z;
				GrowPlan(sp, st);
				float growth = FinalAscentGrow.GrowthOf(st[0]).z;
				float after = sp.Offsets[1].z - z;
				check("C*" + caldera + ",K Kiln offset head + " + growth.ToString("F0") + " in z", Mathf.Abs(after - growth) < 0.01f, after.ToString("F2"));
			}
			NotchSelfTest(check);
			StairSelfTest(check);
			FinalAscentGrow.DomeSelfTest(check);
			FinalAscentGrow.RestSelfTest(check);
			FinalAscentGrow.NadirContentSelfTest(check);
			DomePlanSelfTest(check);
			lines.AddRange(VanillaTopSelfTest());
			return lines;
		}

		/// <summary>
		/// For each dome shape and percent, compares the grown plan with an unsized copy. Later
		/// offsets, the dome exit and the summit must move by exactly the growth. Boxes, top, view
		/// ids and props must follow, and Needs and the layout stamp must match.
		/// </summary>
		private static void DomePlanSelfTest(Action<string, bool, string> check)
		{
			string[] shapes = { "S,C,K*{0},A", "S,G,Z*{0}", "Z*{0}", "K*{0}", "C,K*{0}", "G,Z*{0},A", "S,Z*{0},K", "G,Z*{0},Z", "S,K*{0},K", "C*300,K*{0},A", "G*200,Z*{0},S", "S,K*{0},T", "N,Z*{0},N" };
			foreach (int percent in new[] { 200, 300, 400, 500 }) foreach (string shape in shapes)
			{
				string text = string.Format(CultureInfo.InvariantCulture, shape, percent);
				if (!TryParse(text, out List<ChainBlock> run)) { check(text + " parses", false, "parse"); continue; }
				int at = run.FindIndex(one => IsDome(one.Kind) && one.Percent == percent);
				List<ChainBlock> plainRun = new List<ChainBlock>(run);
				plainRun[at] = run[at].WithScale(100);
				PlanResult got = Plan(run, true, KnownExit);
				GrowPlan(got, run);
				PlanResult natural = Plan(plainRun, true, KnownExit);
				GrowPlan(natural, plainRun);
				Vector3 growth = FinalAscentGrow.GrowthOf(run[at]);
				bool same = growth.y > 0 && growth.x == 0 && growth.z == 0;
				string why = "";
				for (int i = 0; i < run.Count; i++)
				{
					Vector3 shifted = natural.Offsets[i] + (i > at ? growth : Vector3.zero);
					Vector3 movedExit = natural.Exits[i] + (i >= at ? growth : Vector3.zero);
					Vector3 off = got.Offsets[i] - shifted;
					if (off.sqrMagnitude <= 1e-4f) { off = got.Exits[i] - movedExit; if (off.sqrMagnitude <= 1e-4f) continue; }
					same = false; why += " place " + (i + 1) + " off";
				}
				Vector3 raised = got.Peak - natural.Peak - growth;
				if (raised.sqrMagnitude > 1e-4f) { same = false; why += " summit " + FinalAscentBuilder.Fmt(got.Peak - natural.Peak); }
				float campY = FinalAscentBuilder.DomeCampPoint(run[at].Kind, got.Offsets[at], growth).y;
				if (Mathf.Abs(campY - got.Exits[at].y) > 0.01f) { same = false; why += " camp " + campY.ToString("F1") + " vs exit " + got.Exits[at].y.ToString("F1"); }
				BoundsOf(run, at, out Vector3 min0, out Vector3 max0);
				BoundsOf(plainRun, at, out Vector3 min1, out Vector3 max1);
				FineBoundsOf(run, at, out Vector3 fine0, out Vector3 fine1);
				FineBoundsOf(plainRun, at, out Vector3 fine2, out Vector3 fine3);
				raised = max0 - max1 - growth;
				if (raised.sqrMagnitude > 1e-4f || (fine1 - fine3 - growth).sqrMagnitude > 1e-4f) { same = false; why += " boxes"; }
				Cost grownCost = CostOf(run);
				Cost ungrownCost = CostOf(plainRun);
				int done = percent - 100;
				int newViews = (FinalAscentGrow.ViewsPer100Of(run[at].Kind, 0) * done + 99) / 100;
				int newProps = (FinalAscentGrow.PropsPer100Of(run[at].Kind, 0) * done * 5 + 200) / 400;
				if (Mathf.Abs(grownCost.Top - ungrownCost.Top - growth.y) > 0.05f || grownCost.ViewIds - ungrownCost.ViewIds != newViews
					|| grownCost.Props - ungrownCost.Props != newProps || grownCost.Voxels - grownCost.FineVoxels < ungrownCost.Voxels - ungrownCost.FineVoxels)
				{ same = false; why += " cost top " + (grownCost.Top - ungrownCost.Top).ToString("F1") + " ids " + (grownCost.ViewIds - ungrownCost.ViewIds) + " props " + (grownCost.Props - ungrownCost.Props); }
				string layout = FinalAscentGrow.LayoutSuffix(run);
				int needs = percent >= 400 ? RestLevel : GrowLevel;
				if (Needs(run) != needs || !layout.Contains(LetterOf(run[at].Kind).ToString() + FinalAscentGrow.Of(run[at].Kind).Rev))
				{
					same = false; why += " needs " + Needs(run) + " stamp " + layout;
				}
				check("dome " + text + ": + " + growth.y.ToString("F0") + " for the dome exit, later places and summit", same, why.Length > 0 ? why.Trim() : null);
			}
			FinalAscentGrow.Spec kilnSpec = FinalAscentGrow.Of(ChainKind.Kiln), citadelSpec = FinalAscentGrow.Of(ChainKind.Citadel);
			bool openCitadel = citadelSpec.Open && !citadelSpec.LowOpen
				&& TryParse("S,G,Z*500", out List<ChainBlock> okRun) && Problem(okRun) == null
				&& ParseCode("S,Z*300", out List<ChainBlock> parsedCode, out bool adjusted) && !adjusted && Format(parsedCode) == "S,Z*300"
				&& ParseCode("S,Z*50", out List<ChainBlock> letLow, out bool lowAdjusted) && lowAdjusted
				&& Format(letLow) == "S,Z" && AxisOf(new ChainBlock(ChainKind.Citadel, 0)) == ScaleAxis.Height && NotchesOf(ChainKind.Citadel).Count == 5;
			check("open Citadel in the editor: 200-500 % accepted and pasted as is, below 100 % snaps to 100 %", openCitadel, null);
			bool openKiln = kilnSpec.Open && !kilnSpec.LowOpen
				&& TryParse("S,C,K*300,A", out List<ChainBlock> okKiln) && Problem(okKiln) == null
				&& ParseCode("S,K*500", out List<ChainBlock> fatKiln, out bool fatAdjusted) && !fatAdjusted && Format(fatKiln) == "S,K*500"
				&& ParseCode("S,K*50", out List<ChainBlock> thinKiln, out bool thinAdjusted) && thinAdjusted
				&& Format(thinKiln) == "S,K" && AxisOf(new ChainBlock(ChainKind.Kiln, 0)) == ScaleAxis.Height && NotchesOf(ChainKind.Kiln).Count == 5;
			check("open Kiln in the editor: 200-500 % accepted and pasted as is, below 100 % snaps to 100 %", openKiln, null);
		}

		/// <summary>
		/// Each sizable kind's notches must be the plan table's growth sizes plus 100.
		/// </summary>
		private static void NotchSelfTest(Action<string, bool, string> check)
		{
			foreach (ChainKind kind in new[] { ChainKind.Shore, ChainKind.Tropics, ChainKind.Roots, ChainKind.Alpine, ChainKind.Mesa, ChainKind.Nadir, ChainKind.Caldera, ChainKind.Gloom, ChainKind.Kiln, ChainKind.Citadel })
			{
				FinalAscentGrow.PlanRow plan = FinalAscentGrow.PlanOf(kind);
				if (plan.Axis == ScaleAxis.None) continue;
				IReadOnlyList<int> notches = NotchesOf(kind);
				bool ok = notches.Count == plan.Growth.Count + 1 && Contains(notches, 100);
				foreach (int extra in plan.Growth.Keys) ok = ok && Contains(notches, extra);
				check("notches " + kind + " " + string.Join("/", notches) + " match the plan table", ok, null);
			}
		}

		/// <summary>
		/// Checks staircase step counts, treads, path ends and slope for the tall kinds, the Needs
		/// levels, squash curves, Mesa benches and serac bounds.
		/// </summary>
		private static void StairSelfTest(Action<string, bool, string> check)
		{
			ChainKind[] huge = { ChainKind.Shore, ChainKind.Tropics, ChainKind.Roots, ChainKind.Alpine };
			ChainKind[] smaller = { ChainKind.Tropics, ChainKind.Roots, ChainKind.Alpine, ChainKind.Mesa };
			for (int whose = 0; whose < huge.Length; whose++) foreach (int percent in new[] { 200, 300, 400, PasteGuard })
				{
					ChainBlock sized = new ChainBlock(huge[whose], 0).WithScale(percent);
					Vector3 growth = FinalAscentGrow.GrowthOf(sized);
					FinalAscentGrow.StairShape plan = FinalAscentGrow.PlanOf(huge[whose]).Stairs;
					bool ok = plan != null;
					int steps = 0;
					foreach (uint salt in new uint[] { 0u, 19088743u, 12513025u })
					{
						FinalAscentGrow.StairPlan stairs = FinalAscentGrow.StairPlanOf(huge[whose], percent, salt);
						ok = ok && stairs != null && plan != null && stairs.Steps == Mathf.CeilToInt(growth.y / plan.Pitch) && stairs.Foot(stairs.Steps) == new Vector2(growth.y, growth.z);
						for (int i = 1; ok && i <= stairs.Steps; i++)
						{
							Vector2 below = stairs.Foot(i - 1), up = stairs.Foot(i);
							float ledge = up.y - below.y - stairs.Leans[i];
							bool treadsOnly = (up.x - below.x > stairs.Rise + 2f * stairs.Round) && ledge >= plan.LedgeMin - 0.07f;
							bool straight = stairs.JogAt(0f, 50f * i, StripHalfWidth) == 0f
								&& stairs.JogAt(growth.y, 50f * i, StripHalfWidth) == 0f;
							ok = ok && treadsOnly && straight;
						}
						FinalAscentGrow.StairPath way = stairs != null ? FinalAscentGrow.StairPathOf(stairs) : null;
						Vector2 end = way != null ? way.P[way.P.Count - 1] : Vector2.zero;
						ok = ok && way != null && end.x == growth.y && end.y == growth.z;
						steps = stairs != null ? stairs.Steps : 0;
					}
					float pitchRise = growth.z > 0f ? growth.y / growth.z : 0f;
					float pitchStep = huge[whose] == ChainKind.Alpine ? 6f : 4.8f;
					ok = ok && pitchRise > 1.5f && pitchRise < pitchStep;
					List<ChainBlock> beside = new List<ChainBlock> { sized, new ChainBlock(smaller[whose], 0) };
					PlanResult before = Plan(beside, true, KnownExit);
					Vector3 kilnBefore = before.Offsets[1];
					Vector3 peakBefore = before.Peak;
					GrowPlan(before, beside);
					ok = ok && ((before.Offsets[1] - kilnBefore - growth).sqrMagnitude < 1e-4f) && ((before.Peak - peakBefore - growth).sqrMagnitude < 1e-4f);
					check("stairs " + LetterOf(huge[whose]) + "*" + percent + "," + LetterOf(smaller[whose]) + ": " + steps + " steps, run "
						+ growth.z.ToString("F2") + ", rise:run " + pitchRise.ToString("F2") + ", next place and summit + growth", ok, null);
				}
			check("stairs only above 100 % and only for the staircase kinds", FinalAscentGrow.StairPlanOf(ChainKind.Shore, 50) == null
				&& FinalAscentGrow.StairPlanOf(ChainKind.Shore, 100) == null
				&& FinalAscentGrow.StairPlanOf(ChainKind.Tropics, 50) == null
				&& FinalAscentGrow.StairPlanOf(ChainKind.Roots, 50) == null
				&& FinalAscentGrow.StairPlanOf(ChainKind.Alpine, 50) == null
				&& FinalAscentGrow.StairPlanOf(ChainKind.Alpine, 100) == null
				&& FinalAscentGrow.StairPlanOf(ChainKind.Nadir, 300) == null
				&& FinalAscentGrow.StairPlanOf(ChainKind.Kiln, 300) == null, null);

			List<ChainBlock> tallShore = new List<ChainBlock> { new ChainBlock(ChainKind.Shore, 0).WithScale(300), new ChainBlock(ChainKind.Tropics, 0) };
			List<ChainBlock> tinyJungles = new List<ChainBlock> { new ChainBlock(ChainKind.Shore, 0).WithScale(50), new ChainBlock(ChainKind.Tropics, 0).WithScale(50) };
			List<ChainBlock> tallRoots = new List<ChainBlock> { new ChainBlock(ChainKind.Shore, 0), new ChainBlock(ChainKind.Roots, 0).WithScale(200) };
			List<ChainBlock> tallMesa = new List<ChainBlock> { new ChainBlock(ChainKind.Shore, 0), new ChainBlock(ChainKind.Mesa, 0).WithScale(200) };
			List<ChainBlock> tinyMesa = new List<ChainBlock> { new ChainBlock(ChainKind.Shore, 0), new ChainBlock(ChainKind.Mesa, 0).WithScale(50) };
			List<ChainBlock> tallAlpine = new List<ChainBlock> { new ChainBlock(ChainKind.Shore, 0), new ChainBlock(ChainKind.Alpine, 0).WithScale(200) };
			List<ChainBlock> tallGloom = new List<ChainBlock> { new ChainBlock(ChainKind.Shore, 0), new ChainBlock(ChainKind.Gloom, 0).WithScale(400) };
			List<ChainBlock> biggerGloom = new List<ChainBlock> { new ChainBlock(ChainKind.Shore, 0), new ChainBlock(ChainKind.Gloom, 0).WithScale(300) };
			List<ChainBlock> tinyAlpine = new List<ChainBlock> { new ChainBlock(ChainKind.Shore, 0), new ChainBlock(ChainKind.Alpine, 0).WithScale(50) };
			check("stairs need level " + GrowLevel + ", a grown Alpine or a rest " + RestLevel, Needs(tallShore) == GrowLevel && Needs(tallRoots) == GrowLevel
				&& Needs(tallAlpine) == RestLevel && Needs(tallGloom) == RestLevel && Needs(biggerGloom) < RestLevel && Needs(tinyAlpine) < RestLevel
				&& Needs(tallMesa) == GrowLevel && Needs(tinyJungles) == ScaleLevel && Needs(tinyMesa) == ScaleLevel, null);
			float shoreBand = FinalAscentGrow.ShoreSquash(262), forestMax = FinalAscentGrow.ForestSquash(532, -176f);
			bool banded = Mathf.Abs(shoreBand - 120f) < 0.001f && FinalAscentGrow.ShoreSquash(StripHalfWidth) == 158f && Mathf.Abs(forestMax - 356f) < 0.001f;
			float low = FinalAscentGrow.ShoreSquash(-0.5f), lowForest = FinalAscentGrow.ForestSquash(-0.5f, -176f);
			for (float real = 0f; real <= 700f; real += 0.5f)
			{
				float top = FinalAscentGrow.ShoreSquash(real), topForest = FinalAscentGrow.ForestSquash(real, -176f);
				banded = banded && top > low && topForest > lowForest && top - low < 0.51f && topForest - lowForest < 0.51f
					&& Mathf.Abs(FinalAscentGrow.ForestUnsquash(topForest, -176f) - real) < 0.01f;
				low = top; lowForest = topForest;
			}
			check("50 % slices: Shore band ends at 120, forest at 356, monotone, continuous, inverse", banded, null);
			foreach (int more in new[] { 200, 300, 400, PasteGuard })
			{
				Vector3 growth = FinalAscentGrow.GrowthOf(new ChainBlock(ChainKind.Mesa, 0).WithScale(more));
				List<Vector2> cap = FinalAscentGrow.MesaCapProfile(growth.y, growth.z);
				bool capped = cap.Count == 2 + 4 * (more / 100 - 1)
					&& cap[cap.Count - 1] == new Vector2(growth.y, growth.z)
					&& FinalAscentGrow.MesaRunAt(0, growth.y, growth.z) == 0f && FinalAscentGrow.MesaRunAt(growth.y, growth.y, growth.z) == growth.z;
				for (int i = 1; i < cap.Count; i++) capped = capped && cap[i].x > cap[i - 1].x;
				check("Mesa*" + more + " cap rock: " + ((cap.Count - 2) / 4) + " benches, run " + growth.z.ToString("F0"), capped, null);
			}
			FinalAscentGrow.RibbonStyle style = new FinalAscentGrow.RibbonStyle { Serac = 7f, SeracRise = 32f, SeracTop = 12f };
			bool kept = true;
			float tallest = 0f;
			for (float along = 0f; along <= 1588f; along += 2f) for (float across = 0f; across <= 340f; across += 17f)
			{
				float push = FinalAscentGrow.SeracAt(style, across, along, 1588f, 4660u);
				kept = kept && push >= 0f && push <= style.Serac + 0.0001f && ((along > 8f && along < 1576f) || push == 0f);
				if (push > tallest) tallest = push;
			}
			check("Alpine seracs: bounded, clear of the seams, tallest push " + tallest.ToString("F1"), kept && tallest > 3f, null);
		}

		/// <summary>
		/// Numbers repeats of each root type from 0, and partners copy their owner. Nadir instead
		/// counts from 1 on every use, e.g. "S,T,S,N,N" gives 0,0,1,1,2.
		/// </summary>
		private static int[] CopiesOf(IList<ChainBlock> run)
		{
			int[] copies = new int[run.Count];
			Dictionary<Biome.BiomeType, int> used = new Dictionary<Biome.BiomeType, int>();
			int beyond = 0;
			for (int i = 0; i < run.Count; i++)
			{
				ChainKind kind = run[i].Kind;
				if (SharesRoot(run, i)) copies[i] = copies[i - 1];
				else if (kind == ChainKind.Nadir) copies[i] = ++beyond;
				else { Biome.BiomeType type = RootType(kind); used.TryGetValue(type, out int done); copies[i] = done; used[type] = done + 1; }
			}
			return copies;
		}

		/// <summary>
		/// The first instance of each root type wins; PeakTemple mirrors Peak, and the Caldera key
		/// carries the summit offset.
		/// </summary>
		internal static void MirrorInto(Dictionary<Biome.BiomeType, Vector3> offsets)
		{
			offsets.Clear();
			foreach (ChainInstance place in Instances) if (!offsets.ContainsKey(place.RootType)) offsets[place.RootType] = place.Offset;
			if (offsets.TryGetValue(Biome.BiomeType.Peak, out Vector3 peakOff)) offsets[Biome.BiomeType.PeakTemple] = peakOff;
			offsets[Biome.BiomeType.Caldera] = PeakOffset;
		}

		/// <summary>
		/// Acts only on catalogue entries used by at least two owner rows; otherwise Variant stays
		/// null and PickFor falls back to the row's pick. Fixed picks are kept. Free rows draw from
		/// a seeded deck without the fixed names, refilled when empty, and avoid the name just used
		/// when more than one remains.
		/// </summary>
		private static void PlanVariants(int seed)
		{
			foreach (FinalAscentSetup.BiomeVariants set in FinalAscentSetup.Catalogue)
			{
				if (set.Kind == FinalAscentSetup.Kind.None || set.Names.Length == 0) continue;
				List<ChainInstance> owners = new List<ChainInstance>();
				foreach (ChainInstance place in Instances) if (place.Owner == place.Index && CatalogueKey(place.Kind) == set.Key) owners.Add(place);
				if (owners.Count < 2) continue;

				HashSet<string> forced = new HashSet<string>();
				foreach (ChainInstance place in owners) if (place.Pick > 0 && place.Pick <= set.Names.Length) forced.Add(set.Names[place.Pick - 1]);
				System.Random rng = new System.Random(seed ^ FinalAscentGeneration.StableHash(WinnersKey + "|" + set.Key));
				List<string> deck = new List<string>();
				string last = null;
				foreach (ChainInstance place in owners)
				{
					if (place.Pick > 0 && place.Pick <= set.Names.Length) { place.Variant = last = set.Names[place.Pick - 1]; continue; }
					if (deck.Count == 0)
					{
						foreach (string name in set.Names) if (!forced.Contains(name)) deck.Add(name);
						if (deck.Count == 0 || (deck.Count == 1 && deck[0] == last)) { deck.Clear(); deck.AddRange(set.Names); }
					}
					int pull = rng.Next(deck.Count);
					if (deck[pull] == last && deck.Count > 1) pull = (pull + 1) % deck.Count;
					place.Variant = last = deck[pull];
					deck.RemoveAt(pull);
				}
			}
		}

		/// <summary>
		/// Per-row offsets and exits, the summit offset, the first offset per root type, and one
		/// log line per row.
		/// </summary>
		private sealed class PlanResult
		{
			internal Vector3[] Offsets;
			internal Vector3[] Exits;
			internal Vector3 Peak;
			internal readonly Dictionary<Biome.BiomeType, Vector3> ByType = new Dictionary<Biome.BiomeType, Vector3>();
			internal readonly List<string> Lines = new List<string>();
		}

		/// <summary>
		/// Walks the rows and picks the first matching case: start, partner, Nadir seam, Nadir
		/// campfire, classic successor, next-slot neighbour, lifted or dome seam, or campfire. Each
		/// step is the row's absolute offset from its vanilla spot, built on the previous step.
		/// Seam cases are recentred on x against the first exit.
		/// </summary>
		private static PlanResult Plan(IList<ChainBlock> run, bool classicSeams, Dictionary<ChainKind, Vector3> exits)
		{
			PlanResult plan = new PlanResult { Offsets = new Vector3[run.Count], Exits = new Vector3[run.Count] };
			int[] copies = CopiesOf(run);
			Vector3 offset = Vector3.zero;
			ChainKind previous = ChainKind.Shore;
			float spawnX = 0f;
			for (int i = 0; i < run.Count; i++)
			{
				ChainKind kind = run[i].Kind;
				Vector3 step; string reason;
				bool centre;
				if (i == 0)
				{
					step = kind == ChainKind.Nadir ? NadirStartShift : Vector3.zero;
					reason = kind == ChainKind.Nadir ? "Start (Nadir)" : "Start";
					centre = false;
				}
				else if (SharesRoot(run, i)) { step = offset; reason = "partner's root"; centre = false; }
				else if (previous == ChainKind.Nadir && classicSeams && Lifted(kind) && run[i].Mod == null) { step = ExitAt(run, i - 1, exits) + offset - EntryAt(run, i, exits) + Seam(run, i, exits); reason = "Nadir seam"; centre = true; }
				else if (kind == ChainKind.Nadir || previous == ChainKind.Nadir) { step = ExitAt(run, i - 1, exits) + offset - EntryAt(run, i, exits) + CorrectionAt(run, i); reason = "campfire calc"; centre = true; }
				else if (classicSeams && Array.IndexOf(Classic, kind) == Array.IndexOf(Classic, previous) + 1) { step = offset + FinalAscentBuilder.ClassicOffset(RootType(kind)) - FinalAscentBuilder.ClassicOffset(RootType(previous)); reason = "classic seam"; centre = false; }
				else if (Slot(kind) == Slot(previous) + 1 && !IsDome(previous) && !IsDome(kind)) { step = offset; reason = "vanilla neighbor"; centre = false; }
				else if (classicSeams && Lifted(kind) && run[i].Mod == null) { bool dome = IsDome(previous); step = ExitAt(run, i - 1, exits) + offset - EntryAt(run, i, exits) + (dome ? DomeSeam(run, i) : Seam(run, i, exits)); reason = dome ? "dome seam" : "lifted seam"; centre = true; }
				else { step = ExitAt(run, i - 1, exits) + offset - EntryAt(run, i, exits) + CorrectionAt(run, i); reason = "campfire calc"; centre = true; }
				// Drift is measured from the first row's exit x, so the chain wanders at most
				// DriftBand sideways from the spawn line.
				if (centre && classicSeams)
				{
					float back = Recenter(ExitAt(run, i, exits).x + step.x - spawnX);
					step.x += back;
					if (Mathf.Abs(back) >= 0.05f) reason += ", x " + back.ToString("+0.0;-0.0", CultureInfo.InvariantCulture);
				}
				if (IsSolo(run, i)) reason += ", solo";
				plan.Offsets[i] = step;
				plan.Exits[i] = ExitAt(run, i, exits) + step;
				if (i == 0) spawnX = plan.Exits[0].x;
				if (!plan.ByType.ContainsKey(RootType(kind))) plan.ByType[RootType(kind)] = step;
				plan.Lines.Add(kind + (copies[i] > 0 ? "~" + (copies[i] + 1) : "") + " " + FinalAscentBuilder.Fmt(step) + " (" + reason + ")");
				previous = kind; offset = step;
			}
			if (plan.ByType.TryGetValue(Biome.BiomeType.Peak, out Vector3 peakStep)) plan.ByType[Biome.BiomeType.PeakTemple] = peakStep;
			ChainKind last = run[run.Count - 1].Kind;
			// A Citadel ending puts the summit on the Citadel itself; any other ending moves the
			// Kiln summit so that its camp sits on the last exit.
			plan.Peak = last == ChainKind.Citadel ? plan.Offsets[run.Count - 1] : plan.Exits[run.Count - 1] - FinalAscentBuilder.KilnCampfireShift - KilnSummitEntry;
			plan.ByType[Biome.BiomeType.Caldera] = plan.Peak;
			return plan;
		}

		/// <summary>
		/// Mod-biome rises accumulate: each row moves up by the sum of earlier rises, and its exit
		/// also by its own rise.
		/// </summary>
		private static void LiftPlan(PlanResult plan, IList<ChainBlock> run)
		{
			if (!FinalAscentModBiomes.AnyRise) return;
			float rise = 0f;
			for (int i = 0; i < run.Count; i++)
			{
				int added = FinalAscentModBiomes.RiseFor(FinalAscentModBiomes.PlaceKey(i));
				plan.Offsets[i].y += rise;
				plan.Exits[i].y += rise + added;
				if (rise != 0f) plan.Lines[i] += " " + rise.ToString("+0;-0", CultureInfo.InvariantCulture) + " higher";
				if (added != 0) plan.Lines[i] += " +rise " + added.ToString("+0;-0", CultureInfo.InvariantCulture);
				rise += added;
			}
			plan.Peak = PeakAfter(plan, run);
			plan.ByType[Biome.BiomeType.Caldera] = plan.Peak;
		}

		/// <summary>
		/// Same summit rule as Plan, plus the growth of a sized final Citadel.
		/// </summary>
		private static Vector3 PeakAfter(PlanResult plan, IList<ChainBlock> run)
		{
			int last = run.Count - 1;
			if (run[last].Kind != ChainKind.Citadel) return plan.Exits[last] - FinalAscentBuilder.KilnCampfireShift - KilnSummitEntry;
			return run[last].Scale == 0 ? plan.Offsets[last] : plan.Offsets[last] + FinalAscentGrow.GrowthOf(run[last]);
		}

		/// <summary>
		/// Plans the classic chain without classic seams on the measured exits, and logs any root
		/// more than 0.5 m away from its vanilla offset.
		/// </summary>
		private static void SelfCheck()
		{
			List<ChainBlock> classic = new List<ChainBlock>();
			foreach (ChainKind kind in Classic) classic.Add(new ChainBlock(kind, 0));
			PlanResult plan = Plan(classic, false, VanillaExit);
			List<string> wrong = new List<string>();
			foreach (KeyValuePair<Biome.BiomeType, Vector3> got in plan.ByType)
			{
				Vector3 classicAt = FinalAscentBuilder.ClassicOffset(got.Key);
				if ((classicAt - got.Value).magnitude > 0.5f) wrong.Add(got.Key + " " + FinalAscentBuilder.Fmt(got.Value) + " instead of " + FinalAscentBuilder.Fmt(classicAt));
			}
			List<string> exits = new List<string>();
			foreach (KeyValuePair<ChainKind, Vector3> got in VanillaExit) exits.Add(got.Key + " " + FinalAscentBuilder.Fmt(got.Value));
			Plugin.Log.LogInfo(Tag + " Builder self-check: camps in vanilla position " + string.Join(", ", exits) + ". Classic chain per " + (wrong.Count == 0 ? "the algebra = measured constants." : "the algebra deviates: " + string.Join("; ", wrong) + "."));
		}

		/// <summary>
		/// Shore and Nadir have fixed entries; every other kind enters at the exit of its Before
		/// kind.
		/// </summary>
		private static Vector3 EntryOf(ChainKind kind, Dictionary<ChainKind, Vector3> exits)
		{
			if (kind == ChainKind.Shore) return ShoreEntry;
			if (kind == ChainKind.Nadir) return NadirEntry;
			return ExitOf(Before(kind), exits);
		}

		/// <summary>
		/// A missing exit logs an error and plans from the origin rather than throwing.
		/// </summary>
		private static Vector3 ExitOf(ChainKind kind, Dictionary<ChainKind, Vector3> exits)
		{
			Vector3 got;
			if (exits.TryGetValue(kind, out got)) return got;
			Plugin.Log.LogError(Tag + " Builder: exit of " + kind + " unknown - offset imprecise.");
			return Vector3.zero;
		}

		/// <summary>
		/// Solo non-dome rows shift their exit by the spec; solo domes instead replace the entry in
		/// EntryAt.
		/// </summary>
		private static Vector3 ExitAt(IList<ChainBlock> run, int i, Dictionary<ChainKind, Vector3> exits)
		{
			ChainKind kind = run[i].Kind;
			Vector3 exit = ExitOf(kind, exits);
			return !IsDome(kind) && IsSolo(run, i) ? exit + FinalAscentSolo.Of(kind).ExitShift : exit;
		}

		private static Vector3 EntryAt(IList<ChainBlock> run, int i, Dictionary<ChainKind, Vector3> exits)
		{
			ChainKind kind = run[i].Kind;
			return IsDome(kind) && IsSolo(run, i) ? FinalAscentSolo.Of(kind).Entry : EntryOf(kind, exits);
		}

		/// <summary>
		/// Nadir after a solo row adds that row's NadirNext shift.
		/// </summary>
		private static Vector3 CorrectionAt(IList<ChainBlock> run, int i)
		{
			ChainKind kind = run[i].Kind, before = run[i - 1].Kind;
			Vector3 correction = Correction(kind, before);
			if (kind == ChainKind.Nadir && IsSolo(run, i - 1)) correction += FinalAscentSolo.Of(before).NadirNext;
			return correction;
		}

		internal static Vector3 VanillaExitOf(ChainKind kind) { return ExitOf(kind, VanillaExit); }

		/// <summary>
		/// Shore starts at the vanilla spawn. A Nadir start uses its entry, and other kinds use the
		/// first camp floor, each moved by the first row's offset.
		/// </summary>
		internal static Vector3 StartEntry()
		{
			List<ChainBlock> run = Run;
			if (run == null || run.Count == 0 || run[0].Kind == ChainKind.Shore) return Vector3.zero;
			if (run[0].Kind == ChainKind.Nadir) return NadirEntry + OffsetAt(0);
			return FirstCampFloor(run, VanillaExit) + OffsetAt(0);
		}

		/// <summary>
		/// A dome first uses its solo start front, lifted 0.3 and set 10 back. Otherwise it uses
		/// the entry plus the Before kind's camp floor.
		/// </summary>
		internal static Vector3 FirstCampFloor(IList<ChainBlock> run, Dictionary<ChainKind, Vector3> exits)
		{
			if (run == null || run.Count == 0) return Vector3.zero;
			ChainKind kind = run[0].Kind;
			Vector3? front = DomeFirst(run) ? FinalAscentSolo.Of(kind).StartFront : (Vector3?)null;
			if (front.HasValue) return front.Value + new Vector3(0f, 0.3f, -10f);
			return EntryAt(run, 0, exits) + new Vector3(0f, CampFloor(Before(kind)), 0f);
		}

		/// <summary>
		/// Plans and grows on KnownExit to find where the climb starts; CostOf uses the same rule
		/// for Start.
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
			float lift = plan.Offsets.Length != 0 ? plan.Offsets[0].y : 0f;
			switch (run[0].Kind)
			{
				case ChainKind.Shore: return ShoreBedY + lift;
				case ChainKind.Nadir: return NadirEntry.y + lift;
				default: return FirstCampFloor(run, KnownExit).y + lift;
			}
		}

		/// <summary>
		/// Gloom after Kiln steps down 5 and back 40. Nadir sits on the previous camp floor, behind
		/// the roof after a Citadel. Shore either descends ahead or drops DomeDrop (none after
		/// Nadir). Mesa rises 20. All but Gloom-after-Kiln and Nadir add SummitGap.
		/// </summary>
		private static Vector3 Correction(ChainKind kind, ChainKind previous)
		{
			if (kind == ChainKind.Gloom && previous == ChainKind.Kiln) return new Vector3(0f, -5f, -40f);
			if (kind == ChainKind.Nadir)
			{
				Vector3 floor = new Vector3(0f, CampFloor(previous), 0f);
				return previous == ChainKind.Citadel ? NadirBehindRoof + floor : floor;
			}
			Vector3 gap = new Vector3(0f, 0f, SummitGap(previous, kind));
			if (kind == ChainKind.Shore)
			{
				if (ShoreDescends(previous)) return new Vector3(0f, CampFloor(previous) - ShoreDrop, ShoreAhead);
				return gap + new Vector3(0f, CampFloor(previous) - (previous == ChainKind.Nadir ? 0f : DomeDrop), 0f);
			}
			if (kind == ChainKind.Mesa) return new Vector3(0f, 20f, 0f) + gap;
			return gap;
		}

		/// <summary>
		/// Camp positions of each kind in the vanilla map. Cost and self-tests always plan on
		/// these, and live measurements must agree within ExitTolerance.
		/// </summary>
		private static readonly Dictionary<ChainKind, Vector3> KnownExit = new Dictionary<ChainKind, Vector3>
		{
			{ ChainKind.Shore, new Vector3(-12.6f, 285.3f, 100.5f) },
			{ ChainKind.Tropics, new Vector3(-13.3f, 565f, 523.5f) },
			{ ChainKind.Roots, new Vector3(-14.7f, 569.9f, 526f) },
			{ ChainKind.Alpine, new Vector3(0f, 861.8f, 1208.2f) },
			{ ChainKind.Mesa, new Vector3(-2.8f, 867f, 1217.3f) },
			{ ChainKind.Caldera, new Vector3(-1.5f, 860.8f, 1959.3f) },
			{ ChainKind.Gloom, new Vector3(6.8f, 805.9f, 1978.6f) },
			{ ChainKind.Kiln, new Vector3(-1.8f, 1187.7f, 2105.7f) },
			{ ChainKind.Citadel, new Vector3(7f, 1182.8f, 2141f) },
			{ ChainKind.Nadir, new Vector3(7f, 1001.5f, 426f) },
		};

		/// <summary>
		/// Summit box that the last core and the last dome lattice always enclose.
		/// </summary>
		internal static readonly Vector3 PeakMin = new Vector3(-150f, 1100f, 2090f);
		internal static readonly Vector3 PeakMax = new Vector3(150f, 1240f, 2375f);
		internal static readonly Vector3 CitadelCamp = new Vector3(7f, 1182.8f, 2158f);
		private static readonly Vector3 CitadelGate = new Vector3(7f, 1182.8f, 2141f);
		internal static readonly Vector3 ShoreEntry = new Vector3(-10f, 15.1f, -300f);
		internal static readonly Vector3 NadirEntry = new Vector3(4f, 726.1f, 143f);
		internal static readonly Vector3 NadirStartShift = new Vector3(0f, -727.5f, 0f);
		internal static readonly Vector3 NadirCamp = new Vector3(7f, 1001.5f, 426f);
		internal static readonly Vector3 NadirWalkEnd = new Vector3(8f, 1001.5f, 455f);
		private static readonly Vector3 NadirBehindRoof = new Vector3(0f, 2f, 81.5f);
		internal static readonly Vector3 KilnSummitEntry = new Vector3(0f, 1187.7f, 2134.5f);

		/// <summary>
		/// Filled by MeasureVanillaExits, then overwritten by AdoptHostExits, so a joining machine
		/// plans on the host's camps.
		/// </summary>
		private static readonly Dictionary<ChainKind, Vector3> VanillaExit = new Dictionary<ChainKind, Vector3>();
		/// <summary>
		/// One entry per row after PlanOffsets, in row order; FollowKiln and the accessors index it
		/// by row.
		/// </summary>
		internal static readonly List<ChainInstance> Instances = new List<ChainInstance>();
		private static float _vanillaTop = float.NaN;
		private static float _vanillaClimb = float.NaN;
		private static Cost _classicRam;
		private static bool _classicRamKnown;
		private static long _classicVoxels;

		/// <summary>
		/// Only these camps are read from the map; Kiln, Citadel and Nadir are always set from
		/// constants.
		/// </summary>
		private static readonly ChainKind[] MeasuredExits = { ChainKind.Shore, ChainKind.Tropics, ChainKind.Roots, ChainKind.Alpine, ChainKind.Mesa, ChainKind.Caldera, ChainKind.Gloom };

		/// <summary>
		/// Reads each campfire from its segment and keeps it only within ExitTolerance of
		/// KnownExit, else uses the table value. Missing map data falls back to the table with an
		/// error.
		/// </summary>
		private static void MeasureVanillaExits()
		{
			MapHandler map = Singleton<MapHandler>.Instance;
			VanillaExit.Clear();
			if (map == null || map.segments == null || map.variantSegments == null)
				Plugin.Log.LogError(Tag + " Builder: no MapHandler - exits from the level4 table.");
			foreach (ChainKind kind in MeasuredExits)
			{
				MapHandler.MapSegment segment = map != null && map.segments != null && map.variantSegments != null ? SegmentOf(map, kind) : null;
				Vector3? camp = segment == null ? (Vector3?)null : FinalAscentSegments.FireOf(FinalAscentSegments.CampfireOf(segment));
				Vector3 expected = KnownExit[kind];
				if (camp.HasValue && (camp.Value - expected).magnitude <= ExitTolerance) VanillaExit[kind] = camp.Value;
				else
				{
					Plugin.Log.LogWarning(Tag + " Builder: campfire of " + kind + " " + (camp.HasValue ? "reads " + FinalAscentBuilder.Fmt(camp.Value) + ", " + (camp.Value - expected).magnitude.ToString("F1") + " m off the level4 camp" : "not found") + " - planned at " + FinalAscentBuilder.Fmt(expected) + " like every other machine.");
					VanillaExit[kind] = expected;
				}
			}
			VanillaExit[ChainKind.Kiln] = KilnSummitEntry + FinalAscentBuilder.KilnCampfireShift;
			VanillaExit[ChainKind.Citadel] = CitadelGate;
			VanillaExit[ChainKind.Nadir] = NadirCamp;
		}

		/// <summary>
		/// Writes "Kind:x,y,z" per measured exit, joined by '/', with round-trip floats so
		/// ParseExits rebuilds the same values.
		/// </summary>
		internal static string ExitsNote()
		{
			if (!FinalAscentBuilder.ChainBuild) return "";
			CultureInfo invariant = CultureInfo.InvariantCulture;
			List<string> parts = new List<string>();
			foreach (ChainKind kind in MeasuredExits)
			{
				Vector3 got;
				if (VanillaExit.TryGetValue(kind, out got)) parts.Add(kind + ":" + got.x.ToString("R", invariant) + "," + got.y.ToString("R", invariant) + "," + got.z.ToString("R", invariant));
			}
			return string.Join("/", parts);
		}

		/// <summary>
		/// All or nothing: any malformed part, unknown or unmeasured kind, or a count other than
		/// the seven measured kinds gives null. A duplicated kind overwrites and then fails the
		/// count.
		/// </summary>
		private static Dictionary<ChainKind, Vector3> ParseExits(string note)
		{
			if (string.IsNullOrEmpty(note)) return null;
			CultureInfo invariant = CultureInfo.InvariantCulture;
			NumberStyles floats = NumberStyles.Float;
			Dictionary<ChainKind, Vector3> got = new Dictionary<ChainKind, Vector3>();
			foreach (string part in note.Split('/'))
			{
				int colon = part.IndexOf(':');
				string[] numbers = colon > 0 ? part.Substring(colon + 1).Split(',') : null;
				ChainKind kind;
				float x, y, z;
				if (numbers == null || numbers.Length != 3 || !Enum.TryParse(part.Substring(0, colon), out kind) || Array.IndexOf(MeasuredExits, kind) < 0
					|| !float.TryParse(numbers[0], floats, invariant, out x) || !float.TryParse(numbers[1], floats, invariant, out y) || !float.TryParse(numbers[2], floats, invariant, out z)) return null;
				got[kind] = new Vector3(x, y, z);
			}
			return got.Count == MeasuredExits.Length ? got : null;
		}

		/// <summary>
		/// Lists exits that differ from this machine's by more than 0.1 m, or that it lacks; null
		/// when all agree.
		/// </summary>
		private static string ExitDiffs(Dictionary<ChainKind, Vector3> host)
		{
			List<string> wrong = new List<string>();
			foreach (KeyValuePair<ChainKind, Vector3> pair in host)
			{
				Vector3 mine;
				if (VanillaExit.TryGetValue(pair.Key, out mine) && (mine - pair.Value).magnitude <= 0.1f) continue;
				wrong.Add(pair.Key + " here " + (VanillaExit.ContainsKey(pair.Key) ? FinalAscentBuilder.Fmt(mine) : "-") + ", host " + FinalAscentBuilder.Fmt(pair.Value));
			}
			return wrong.Count > 0 ? string.Join("; ", wrong) : null;
		}

		/// <summary>
		/// Without a readable manifest note the measured exits stay. Otherwise every host exit
		/// replaces the local one, and the log notes any local differences.
		/// </summary>
		private static void AdoptHostExits()
		{
			Dictionary<ChainKind, Vector3> host = ParseExits(FinalAscentDelivery.RoomExits(FinalAscent.Seed));
			if (host == null) return;
			string wrong = ExitDiffs(host);
			foreach (KeyValuePair<ChainKind, Vector3> pair in host) VanillaExit[pair.Key] = pair.Value;
			Plugin.Log.LogInfo(Tag + " Builder: exit camps taken from the room's package manifest (host measurement)"
				+ (wrong != null ? " - this machine measured differently: " + wrong + "." : ", same as measured here."));
		}

		/// <summary>
		/// Compares the host's manifest with the exits already planned here, only logging; it
		/// changes nothing.
		/// </summary>
		internal static void CheckHostExits(string note)
		{
			if (!FinalAscentBuilder.ChainBuild) return;
			Dictionary<ChainKind, Vector3> host = ParseExits(note);
			if (host == null) { Plugin.Log.LogInfo(Tag + " Builder: the manifest names no exit camps (older host) - layout not cross-checked."); return; }
			string wrong = ExitDiffs(host);
			if (wrong == null) Plugin.Log.LogInfo(Tag + " Builder: exit camps match the host's - same layout.");
			else Plugin.Log.LogError(Tag + " Builder: this machine planned on other exit camps than the host (" + wrong + ") - its terrain stands offset from the host's. Rejoining takes the host's values from the room.");
		}

		/// <summary>
		/// Distinct roots of the rows after k, leaving out k's own root, so moving them leaves that
		/// row in place.
		/// </summary>
		internal static List<GameObject> RootsAfter(int k)
		{
			List<GameObject> roots = new List<GameObject>();
			GameObject own = RootAt(k);
			for (int i = k + 1; i < Instances.Count; i++)
			{
				GameObject root = Instances[i].Root;
				if (root != null && root != own && !roots.Contains(root)) roots.Add(root);
			}
			return roots;
		}

		internal static void ShiftPeak(Vector3 shift) { PeakOffset += shift; }

		/// <summary>
		/// Moves every later instance and its exit by the shift, and the summit too unless k is the
		/// last instance.
		/// </summary>
		internal static void FollowKiln(int k, Vector3 shift)
		{
			for (int i = k + 1; i < Instances.Count; i++) { Instances[i].Offset += shift; Instances[i].Exit += shift; }
			if (k < Instances.Count - 1) PeakOffset += shift;
		}
	}
}
