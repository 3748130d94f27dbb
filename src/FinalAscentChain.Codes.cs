/*
 * Turns the run's chain setting into a checked list of blocks. It also formats blocks back to text
 * and answers questions about a chain. Live reads the "ch" pick from FinalAscentSetup.RunPicksView
 * and reparses it only when the text changes. It keeps the result only if it parses, passes
 * Problem and differs from the classic sequence. Run returns that list, a snapshot taken by Latch
 * until Unlatch, or null during a daily run. ParseCode cleans pasted text before TryParse and
 * snaps scale requests to notches. Roll replaces Random blocks with seeded picks. Problem runs the
 * rule checks first and the cost checks after them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TrueFinalAscent
{
    /// <summary>The live chain: which mountains a run is built from, and what each one draws from.</summary>
    internal static partial class FinalAscentChain
    {
        /// <summary>
        /// Prefix for both error messages this code logs.
        /// </summary>
        private const string Tag = "[FinalAscent]";

        /// <summary>The run's chain: codes joined by commas - a kind by its letter, a mod by
        /// letter:id, optionally suffixed by its scale as *NN.</summary>
        internal const string Key = "ch";
        internal const string WinnersKey = "cw";
        /// <summary>
        /// A letter's index plus one is its ChainKind value, so 'S' at index 0 is kind 1. LetterOf
        /// and TryParse both convert through this string.
        /// </summary>
        private const string Letters = "STRAMCKGZN?";
        /// <summary>
        /// RuleProblem rejects chains shorter than this, after first rejecting empty ones.
        /// </summary>
        internal const int MinBlocks = 1;
        /// <summary>
        /// RuleProblem returns "chain.toolong" when Rows(blocks) exceeds this.
        /// </summary>
        internal const int MostRows = 50;
        internal const int HintAt = 20;
        internal const int WarnAt = 35;
        /// <summary>
        /// ParseCode refuses pasted text with more comma-separated parts than this, before doing
        /// any parsing.
        /// </summary>
        internal const int PasteGuard = 500;
        internal const int FinishBlocks = 5;
        internal const string KnowsKey = "FAbk";
        internal const int Level = 86;
        internal const int FlatLevel = 86;
        internal const string FlatSince = "3.3.1";
        private const int DescentRound = 63;
        internal const int GiantLevel = 57;
        internal const int GrownBagLevel = 57;
        internal const int KilnCampLevel = 60;
        internal const int DownDomeLevel = 63;
        internal const int NadirDownLevel = 63;
        internal const int DescentJoinLevel = 63;
        internal const int DescentLinkLevel = 63;
        internal const int DomeFloorLevel = 55;
        internal const int DescentLevel = 63;
        internal const int DescentEndLevel = 63;
        internal const int RestLevel = 41;
        internal const int AlpineRestLevel = 50;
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
        internal const int MostGroupStages = 1024;
        internal const int StrideLevel = 63;
        internal const int ModLevel = 4;
        internal const int RiseLevel = 5;
        internal const int StartLevel = 12;
        internal const string Since = "3.0.0";
        internal const string ScaleSince = "3.0.0";

        /// <summary>
        /// One-entry cache for Live: the last chain text seen and the list it produced, or null if
        /// that text was rejected.
        /// </summary>
        private static string _parsedText;
        private static List<ChainBlock> _parsed;
        /// <summary>
        /// While set, Run and HiddenPlaces return the snapshot taken by Latch instead of rereading
        /// the picks map.
        /// </summary>
        private static bool _latched;
        private static List<ChainBlock> _latchedRun;
        /// <summary>
        /// One-entry cache for TokenOf, keyed by the exact packed line.
        /// </summary>
        private static string _tokenLine;
        private static string _token;
        /// <summary>
        /// The last 'cd' value logged by Matches, so each distinct value is logged once rather than
        /// on every call.
        /// </summary>
        private static string _centreMismatch;

        internal const string HiddenKey = "cq";
        internal const int HiddenLevel = 17;
        internal const string CenterKey = "cz";
        internal const string NoCentring = "never";
        internal const string CentredKey = "cd";
        internal const int VanillaKinds = 3;

        private static List<ChainBlock> _belowOf;
        private static bool _below;
        private static List<ChainBlock> _modsOf;
        private static bool _mods;
        private static List<ChainBlock> _repeatsOf;
        private static bool _repeats;
        private static List<ChainBlock> _gloomRepeatsOf;
        private static bool _gloomRepeats;

        internal const string RamKey = "FAram";
        internal const string VramKey = "FAvram";
        private const float ModWeight = 2f;
        private static long _classicVoxels;
        internal const float PackageMbPerProp = 0.00039f;
        internal const float MostPackageMb = 340f;
        internal const int MostCells = 2000;
        internal const long MostVoxels = 130000000L;
        private const float TopCap = 32000f;
        internal const int BlockSlots = 9999;
        internal const int BlockBudget = 6999;
        internal const int MostBlocks = 4;
        internal const int MostViewIds = 27996;
        private const int BaseViewIds = 238;
        private const float StripHalfWidth = 300f;
        private static float _carry;
        private static Cost _classicRam;
        private static bool _classicRamKnown;
        private const int FlatViewIds = 170;
        private const int DescentViewIds = 8;
        internal const float BaseRamMb = 7100f;
        internal const float PropMb = 0.026f;
        internal const float PropMbSquared = 0f;
        internal const float SoftLightFixedMb = 700f;
        internal const float DxrFixedMb = 580f;
        internal const float DxrMbPerProp = 0.0117f;
        internal const float DxrMostMb = 6000f;
        internal const float RamMargin = 1.1f;
        internal const float RamWarnShare = 0.6f;
        internal const float RamStopShare = 0.85f;
        internal const float LampDispatchMb = 8f;
        internal const float ShoreDrop = 28.125f;
        internal const float ShoreAhead = 91.25f;
        internal const Biome.BiomeType NadirType = (Biome.BiomeType)12;
        internal const float ShoreBedY = 1.775f;
        internal const float NadirTopOverlap = 4f;
        internal const float NadirPeakOverlap = 1.5f;
        internal const float SeamFlush = 2f;
        private const float DomeDrop = 40f;
        private const float AlpineRampAhead = 56f;
        private const float AlpineRampDepth = 25f;
        private const float DriftStep = 3f;
        private const float DriftBand = 20f;
        internal const float DescentFootDropShare = 0.5f;
        internal const float ShoreSeaAhead = 128f;
        internal const float ShoreSeaDrop = 24f;
        internal const float ShorePadAhead = 98f;
        internal const float ShorePadDrop = 21f;
        internal const float ShorePadEdge = 32f;
        internal const float SummitFootAhead = 30f;
        internal const float SummitFootDrop = 4f;
        internal const float ShoreSummitAhead = 30f;
        internal const float ShoreSummitDrop = 4.325f;
        private const float AlpineAfterSoloKiln = -6f;
        private const float CalderaAfterSoloKiln = -18f;
        internal const float DescentFirstAhead = 24f;
        internal const float DescentTopAhead = 66f;
        internal const float DescentTopDrop = 16f;
        internal const float DescentFootBack = 40f;
        internal const float DescentFootPad = 16f;
        internal const float DescentFootOverlap = 12f;
        internal const float DescentFootDeep = 25f;
        internal const float DescentFootDeepSlope = 1.2f;
        internal const float DescentFootReach = 36f;
        internal const float DescentFootSkirt = 20f;
        internal const float DomeFloorLength = 60f;
        internal const float DomeFloorHalf = 40f;
        internal const float DomeFloorDepth = 24f;
        private const float ExitTolerance = 1f;

        /// <summary>
        /// A latched snapshot takes priority. Otherwise the live chain is used, except during a
        /// daily run, when the result is null.
        /// </summary>
        internal static List<ChainBlock> Run
        {
            get
            {
                if (_latched)
                {
                    return _latchedRun;
                }
                if (!FinalAscentDaily.Running)
                {
                    return Live();
                }
                return null;
            }
        }

        /// <summary>
        /// Reparses only when the picks text differs from the cached text. _parsedText is updated
        /// even when parsing fails, so a bad chain logs its error once instead of on every read.
        /// </summary>
        private static List<ChainBlock> Live()
        {
            string text;
            if (!FinalAscentSetup.RunPicksView.TryGetValue(Key, out text) || string.IsNullOrEmpty(text))
            {
                return null;
            }
            if (text != _parsedText)
            {
                _parsedText = text;
                List<ChainBlock> blocks;
                // The checks short-circuit: Problem runs only on text that parsed. A chain equal
                // to the classic sequence is also turned into null.
                _parsed = TryParse(text, out blocks) && Problem(blocks) == null && !IsClassic(blocks) ? blocks : null;
                if (_parsed == null)
                {
                    Plugin.Log.LogError(Tag + " Chain '" + text + "' cannot be built by this version - the classic mountain remains.");
                }
            }
            return _parsed;
        }

        /// <summary>
        /// Snapshots the chain and its hidden places together, so both stay fixed until Unlatch
        /// even if the picks map changes. During a daily run the snapshot chain is null, and
        /// HiddenOf then returns an empty set.
        /// </summary>
        internal static void Latch()
        {
            _latched = false;
            _latchedRun = FinalAscentDaily.Running ? null : Live();
            _latchedHidden = HiddenOf(RunValue(HiddenKey), _latchedRun);
            _latched = true;
        }

        /// <summary>
        /// Hidden places reset to an empty set rather than null, so HiddenPlaces readers never see
        /// null.
        /// </summary>
        internal static void Unlatch()
        {
            _latched = false;
            _latchedRun = null;
            _latchedHidden = new HashSet<int>();
        }

        internal static bool Active
        {
            get { return FinalAscent.Active && Run != null; }
        }

        internal static bool Has(ChainKind kind)
        {
            return IndexOf(kind) >= 0;
        }

        /// <summary>
        /// Returns the index of the first block of that kind, or -1 when there is no run or no such
        /// block.
        /// </summary>
        internal static int IndexOf(ChainKind kind)
        {
            List<ChainBlock> run = Run;
            if (run == null)
            {
                return -1;
            }
            for (int i = 0; i < run.Count; i++)
            {
                if (run[i].Kind == kind)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Falls back to Citadel when there is no run or the run is empty.
        /// </summary>
        internal static ChainKind Last
        {
            get
            {
                List<ChainBlock> run = Run;
                if (run == null || run.Count <= 0)
                {
                    return ChainKind.Citadel;
                }
                return run[run.Count - 1].Kind;
            }
        }

        internal static ChainKind? CurrentKind
        {
            get { return FinalAscentSegments.CurrentStage?.Kind; }
        }

        /// <summary>
        /// With no active run this is always true. The 4.999 threshold lets a float sum of sizes
        /// that should be five, but lands just below it, still count.
        /// </summary>
        internal static bool FinishCounts
        {
            get
            {
                List<ChainBlock> run = FinalAscent.Active ? Run : null;
                return run == null || SizeSum(run) >= 4.999f;
            }
        }

        /// <summary>
        /// Null when the chain is not active, whereas RunToken gives an empty string whenever Run
        /// is null.
        /// </summary>
        internal static string Token
        {
            get
            {
                if (!Active)
                {
                    return null;
                }
                return Format(Run);
            }
        }

        internal static string RunToken
        {
            get
            {
                List<ChainBlock> run = Run;
                if (run == null)
                {
                    return "";
                }
                return Format(run);
            }
        }

        /// <summary>
        /// First tries the first copy of a matching instance that carries a variant name. Otherwise
        /// it uses the block's 1-based variant number. For example, Variant 2 with three names
        /// gives Names[1]. Variant 0, or a number past the list, gives "*".
        /// </summary>
        internal static string PickFor(FinalAscentSetup.BiomeVariants biome)
        {
            List<ChainBlock> run = Run;
            if (run == null)
            {
                return null;
            }
            foreach (ChainInstance instance in Instances)
            {
                if (instance.Copy == 0 && instance.Variant != null && CatalogueKey(instance.Kind) == biome.Key)
                {
                    return instance.Variant;
                }
            }
            foreach (ChainBlock block in run)
            {
                if (CatalogueKey(block.Kind) == biome.Key)
                {
                    return block.Variant > 0 && block.Variant <= biome.Names.Length ? biome.Names[block.Variant - 1] : "*";
                }
            }
            return null;
        }

        /// <summary>
        /// The inverse of TryParse. '-' (down) wins over '=' (flat), a mod is written as ":id"
        /// instead of a variant number, and a zero Scale is left out. A flat block with variant 3
        /// and scale 120 comes out as "=" + letter + "3*120".
        /// </summary>
        internal static string Format(IList<ChainBlock> blocks)
        {
            StringBuilder builder = new StringBuilder();
            foreach (ChainBlock block in blocks)
            {
                if (builder.Length > 0)
                {
                    builder.Append(',');
                }
                if (block.Down)
                {
                    builder.Append('-');
                }
                else if (block.Flat)
                {
                    builder.Append('=');
                }
                builder.Append(LetterOf(block.Kind));
                if (block.Mod != null)
                {
                    builder.Append(':').Append(block.Mod);
                }
                else if (block.Variant > 0)
                {
                    builder.Append(block.Variant);
                }
                if (block.Scale != 0)
                {
                    builder.Append('*').Append(block.Scale);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// ChainKind values are 1-based here, so a kind of 0, or one beyond the string's length,
        /// throws IndexOutOfRangeException.
        /// </summary>
        internal static char LetterOf(ChainKind kind)
        {
            return Letters[(int)kind - 1];
        }

        /// <summary>
        /// Each comma-separated token is read in this order: a "*NN" scale suffix; one leading '-'
        /// or '=', or a trailing '~' as another form of down; a letter; then either ":id" or a
        /// variant from 0 to 99. For example, "-S2*150" is read as down, letter S, variant 2, scale
        /// 150. Any bad token fails the whole text. On false, blocks holds whatever tokens were
        /// parsed before it.
        /// </summary>
        internal static bool TryParse(string text, out List<ChainBlock> blocks)
        {
            blocks = new List<ChainBlock>();
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            foreach (string whole in text.Split(','))
            {
                string code;
                int scale;
                if (!CutScale(whole, out code, out scale))
                {
                    return false;
                }
                // The Length > 1 test leaves a lone "-" or "=" as the code itself. It then fails
                // the Letters lookup.
                bool down = code.Length > 1 && code[0] == '-';
                bool flat = code.Length > 1 && code[0] == '=';
                if (down || flat)
                {
                    code = code.Substring(1);
                    // Rejects stacked marks such as "--S" or "-=S". The code cannot be empty here,
                    // because it had at least two characters before the cut.
                    if (code[0] == '-' || code[0] == '=')
                    {
                        return false;
                    }
                }
                // A trailing '~' is another way to write down. It cannot be combined with a
                // leading mark, so "-S~" fails.
                if (code.Length > 1 && code[code.Length - 1] == '~')
                {
                    if (down || flat)
                    {
                        return false;
                    }
                    down = true;
                    code = code.Substring(0, code.Length - 1);
                }
                if (code.Length == 0)
                {
                    return false;
                }
                int letter = Letters.IndexOf(code[0]);
                if (letter < 0)
                {
                    return false;
                }
                ChainKind kind = (ChainKind)(letter + 1);
                // Mod blocks take no scale, need a kind that passes IsFrame, and need an id that
                // passes ValidId. A '-', '=' or '~' mark on a mod block is dropped, since only the
                // variant branch copies the flags.
                if (code.Length > 1 && code[1] == ':')
                {
                    string mod = code.Substring(2);
                    if (scale != 0 || !IsFrame(kind) || !FinalAscentModBiomes.ValidId(mod))
                    {
                        return false;
                    }
                    blocks.Add(new ChainBlock(kind, mod));
                }
                else
                {
                    if (scale != 0 && kind == ChainKind.Random)
                    {
                        return false;
                    }
                    int variant = 0;
                    if (code.Length > 1)
                    {
                        // "S05" reads as variant 5. Values above 99, and negatives, fail the whole
                        // parse.
                        if (!int.TryParse(code.Substring(1), out variant) || variant < 0 || variant > 99)
                        {
                            return false;
                        }
                    }
                    // A token with no scale suffix is built with 100. CutScale never yields 100
                    // itself.
                    ChainBlock block = new ChainBlock(kind, variant).WithScale(scale == 0 ? 100 : scale);
                    block.Down = down;
                    block.Flat = flat;
                    blocks.Add(block);
                }
            }
            // A second pass quietly clears marks the block cannot carry instead of failing. For
            // example, '-' on a kind outside CanDescend, or '=' on anything but a plain Shore, is
            // dropped.
            for (int i = 0; i < blocks.Count; i++)
            {
                if (blocks[i].Down && !DownAllowed(blocks, i))
                {
                    ChainBlock block = blocks[i];
                    block.Down = false;
                    blocks[i] = block;
                }
                if (blocks[i].Flat && !FlatAllowed(blocks, i))
                {
                    ChainBlock block = blocks[i];
                    block.Flat = false;
                    blocks[i] = block;
                }
            }
            return blocks.Count > 0;
        }

        /// <summary>
        /// The eight kinds that may carry the down mark. DownAllowed also excludes mod blocks.
        /// </summary>
        internal static bool CanDescend(ChainKind kind)
        {
            return kind == ChainKind.Shore || kind == ChainKind.Tropics || kind == ChainKind.Roots || kind == ChainKind.Alpine
                || kind == ChainKind.Mesa || kind == ChainKind.Kiln || kind == ChainKind.Citadel || kind == ChainKind.Nadir;
        }

        internal static bool DownNadir(IList<ChainBlock> run, int i)
        {
            return run != null && i >= 0 && i < run.Count && run[i].Down && run[i].Kind == ChainKind.Nadir;
        }

        /// <summary>
        /// Same test as DownNadir, but reads the built Instances rather than a block list.
        /// </summary>
        internal static bool DownNadirAt(int i)
        {
            return i >= 0 && i < Instances.Count && Instances[i].Down && Instances[i].Kind == ChainKind.Nadir;
        }

        internal static bool HasDownNadir(IList<ChainBlock> run)
        {
            if (run != null)
            {
                for (int i = 0; i < run.Count; i++)
                {
                    if (DownNadir(run, i))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool UpNadir(IList<ChainBlock> run, int i)
        {
            return run != null && i >= 0 && i < run.Count && run[i].Kind == ChainKind.Nadir && !run[i].Down;
        }

        internal static bool DownDome(IList<ChainBlock> run, int i)
        {
            return run != null && i >= 0 && i < run.Count && run[i].Down && IsDome(run[i].Kind);
        }

        internal static bool DownDomeAt(int i)
        {
            return i >= 0 && i < Instances.Count && Instances[i].Down && IsDome(Instances[i].Kind);
        }

        internal static bool HasDownDome(IList<ChainBlock> run)
        {
            if (run != null)
            {
                for (int i = 0; i < run.Count; i++)
                {
                    if (DownDome(run, i))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        internal static bool LastDown
        {
            get
            {
                List<ChainBlock> run = Run;
                return run != null && run.Count > 0 && run[run.Count - 1].Down;
            }
        }

        internal static bool ShoreDown(int i)
        {
            return i >= 0 && i < Instances.Count && Instances[i].Down && Instances[i].Kind == ChainKind.Shore;
        }

        /// <summary>
        /// A foot plateau must pass IsFoot and must not be a dome or a Nadir. A Shore that is also
        /// the summit foot (last and descending) is excluded.
        /// </summary>
        internal static bool FootPlateau(int i)
        {
            return IsFoot(i) && !IsDome(Instances[i].Kind) && Instances[i].Kind != ChainKind.Nadir
                && (!SummitFoot(i) || Instances[i].Kind != ChainKind.Shore);
        }

        internal static bool DownAllowed(IList<ChainBlock> blocks, int i)
        {
            return i >= 0 && i < blocks.Count && blocks[i].Mod == null && CanDescend(blocks[i].Kind);
        }

        /// <summary>
        /// True only for the last block of the list, and only when it descends.
        /// </summary>
        internal static bool SummitFoot(IList<ChainBlock> run, int i)
        {
            return run != null && i == run.Count - 1 && i >= 0 && run[i].Down;
        }

        internal static bool SummitFoot(int i)
        {
            return i >= 0 && i == Instances.Count - 1 && Instances[i].Down;
        }

        internal static bool HasShoreDown(IList<ChainBlock> run)
        {
            if (run != null)
            {
                foreach (ChainBlock block in run)
                {
                    if (block.Down && block.Kind == ChainKind.Shore)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True when the chain opens with a plain Shore that is neither down nor flat.
        /// </summary>
        internal static bool ShoreFirst(IList<ChainBlock> run)
        {
            return run != null && run.Count > 0 && run[0].Kind == ChainKind.Shore && !run[0].Down && !run[0].Flat;
        }

        internal static bool HasDown(IList<ChainBlock> run)
        {
            if (run != null)
            {
                for (int i = 0; i < run.Count; i++)
                {
                    if (run[i].Down)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        internal static bool CanFlat(ChainKind kind)
        {
            return kind == ChainKind.Shore;
        }

        /// <summary>
        /// Only a Shore with no mod and no down mark can be flat. This is why TryParse clears the
        /// down mark before testing the flat one.
        /// </summary>
        internal static bool FlatAllowed(IList<ChainBlock> blocks, int i)
        {
            return blocks != null && i >= 0 && i < blocks.Count && blocks[i].Mod == null && !blocks[i].Down && CanFlat(blocks[i].Kind);
        }

        internal static bool HasFlat(IList<ChainBlock> run)
        {
            if (run != null)
            {
                for (int i = 0; i < run.Count; i++)
                {
                    if (run[i].Flat)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        internal static bool ShoreFlatAt(int i)
        {
            return i >= 0 && i < Instances.Count && Instances[i].Flat && Instances[i].Kind == ChainKind.Shore;
        }

        /// <summary>
        /// Splits off a "*NN" suffix. The digits must be two or three long, must not start with '0'
        /// and may contain only 0-9, which limits scale to 10..999. For example, "S*85" gives "S"
        /// and 85, while "S*5", "S*085" and "S*1000" fail. "*100" fails as well, because 100 is the
        /// default and is written with no suffix. Without a '*', the scale is 0 and the token is
        /// unchanged.
        /// </summary>
        private static bool CutScale(string whole, out string part, out int scale)
        {
            part = whole;
            scale = 0;
            int star = whole.IndexOf('*');
            if (star < 0)
            {
                return true;
            }
            part = whole.Substring(0, star);
            string digits = whole.Substring(star + 1);
            if (digits.Length < 2 || digits.Length > 3 || digits[0] == '0')
            {
                return false;
            }
            foreach (char digit in digits)
            {
                if (digit < '0' || digit > '9')
                {
                    return false;
                }
                scale = scale * 10 + (digit - '0');
            }
            return scale != 100;
        }

        internal static bool ParseCode(string text, out List<ChainBlock> blocks)
        {
            bool adjusted;
            return ParseCode(text, out blocks, out adjusted);
        }

        /// <summary>
        /// The lenient path for pasted text. It removes all whitespace, uppercases, drops a leading
        /// "CH=", and lowercases text after a colon so mod ids keep their case rule. It pulls out
        /// "*number" or "*number%" requests of any size, then parses the rest. Finally it resets
        /// variants the catalogue lacks to 0 and snaps each scale request to a notch. The adjusted
        /// flag reports whether any snapped scale differs from the request.
        /// </summary>
        internal static bool ParseCode(string text, out List<ChainBlock> blocks, out bool adjusted)
        {
            blocks = null;
            adjusted = false;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            StringBuilder builder = new StringBuilder();
            foreach (char ch in text.Trim())
            {
                if (!char.IsWhiteSpace(ch))
                {
                    builder.Append(char.ToUpperInvariant(ch));
                }
            }
            string code = builder.ToString();
            if (code.StartsWith("CH="))
            {
                code = code.Substring(3);
            }
            string[] parts = code.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                int colon = parts[i].IndexOf(':');
                if (colon > 0)
                {
                    // A colon at position 0 has no letter before it, so it is left for TryParse to
                    // reject.
                    parts[i] = parts[i].Substring(0, colon + 1) + parts[i].Substring(colon + 1).ToLowerInvariant();
                }
            }
            code = string.Join(",", parts);
            int[] asked = new int[parts.Length];
            bool anyScale = false;
            for (int i = 0; i < parts.Length; i++)
            {
                int star = parts[i].IndexOf('*');
                if (star >= 0)
                {
                    string number = parts[i].Substring(star + 1).TrimEnd('%');
                    int value;
                    // NumberStyles.None accepts digits only, with no sign or spaces. An unreadable
                    // or zero request becomes -1, which SnapScale turns into 100 and ParseCode
                    // reports as adjusted.
                    asked[i] = int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out value) && value > 0 ? value : -1;
                    parts[i] = parts[i].Substring(0, star);
                    anyScale = true;
                }
            }
            if (anyScale)
            {
                code = string.Join(",", parts);
            }
            // An input such as "CH=" leaves an empty code and fails here.
            if (code.Length == 0 || parts.Length > PasteGuard || !TryParse(code, out blocks))
            {
                blocks = null;
                return false;
            }
            for (int i = 0; i < blocks.Count; i++)
            {
                if (blocks[i].Mod == null)
                {
                    FinalAscentSetup.BiomeVariants variants = VariantsOf(blocks[i].Kind);
                    // A variant number past the catalogue's names, or on a kind with no catalogue
                    // entry, becomes 0 instead of failing the paste.
                    if (variants == null || blocks[i].Variant > variants.Names.Length)
                    {
                        blocks[i] = blocks[i].WithVariant(0);
                    }
                }
            }
            if (anyScale)
            {
                for (int i = 0; i < blocks.Count; i++)
                {
                    if (asked[i] != 0)
                    {
                        // A scale request on a mod block snaps to 100, because its axis is None.
                        // For example, "X:id*150" parses, but with adjusted set to true.
                        int snapped = SnapScale(blocks[i], asked[i]);
                        adjusted |= snapped != asked[i];
                        blocks[i] = blocks[i].WithScale(snapped);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Gives 100 for a request of 100, a non-positive request, or a block with no scale axis.
        /// Below 100 it gives notches[0]. Above 100 it picks the notch over 100 closest to the
        /// request, and the earlier notch wins ties. For example, with notches {80, 125, 150}, 140
        /// gives 150 (distance 10 against 15) and 60 gives 80. If no notch exceeds 100, the result
        /// is 100.
        /// </summary>
        internal static int SnapScale(ChainBlock block, int asked)
        {
            if (asked == 100 || asked <= 0 || AxisOf(block) == ScaleAxis.None)
            {
                return 100;
            }
            IReadOnlyList<int> notches = NotchesOf(block);
            if (asked < 100)
            {
                return notches[0];
            }
            int best = 100;
            foreach (int notch in notches)
            {
                if (notch > 100 && (best == 100 || Math.Abs(notch - asked) < Math.Abs(best - asked)))
                {
                    best = notch;
                }
            }
            return best;
        }

        /// <summary>
        /// Variants are ignored. Any mod, scale, down or flat mark makes an otherwise matching
        /// chain non-classic.
        /// </summary>
        internal static bool IsClassic(IList<ChainBlock> blocks)
        {
            if (blocks == null || blocks.Count != Classic.Length)
            {
                return false;
            }
            for (int i = 0; i < Classic.Length; i++)
            {
                if (blocks[i].Kind != Classic[i] || blocks[i].Mod != null || blocks[i].Scale != 0 || blocks[i].Down || blocks[i].Flat)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the chain from a '|'-separated "key=value" line. It applies the same checks as
        /// Live, so a line whose chain could not run yields null.
        /// </summary>
        internal static List<ChainBlock> FromLine(string packed)
        {
            string text = InLine(packed);
            List<ChainBlock> blocks;
            if (text == null || !TryParse(text, out blocks) || Problem(blocks) != null || IsClassic(blocks))
            {
                return null;
            }
            return blocks;
        }

        internal static string InLine(string packed)
        {
            return ValueIn(packed, Key);
        }

        /// <summary>
        /// Returns the value of the first entry starting with "key=". A missing key and an empty
        /// value both give null. For example, "ch=S,T|cq=1" with key "cq" gives "1".
        /// </summary>
        private static string ValueIn(string packed, string key)
        {
            if (string.IsNullOrEmpty(packed))
            {
                return null;
            }
            foreach (string entry in packed.Split('|'))
            {
                if (entry.StartsWith(key + "="))
                {
                    string value = entry.Substring(key.Length + 1);
                    if (value.Length <= 0)
                    {
                        return null;
                    }
                    return value;
                }
            }
            return null;
        }

        /// <summary>
        /// A line without a usable chain gives "". That equals RunToken when no chain runs, so a
        /// classic line matches a classic run.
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
        /// The chain tokens must agree, and the line must carry no 'cd' entry. A 'cd' entry always
        /// makes the line unusable.
        /// </summary>
        internal static bool Matches(string choices)
        {
            if (TokenOf(choices) != RunToken)
            {
                return false;
            }
            string centred = ValueIn(choices, CentredKey);
            if (centred == null)
            {
                return true;
            }
            if (centred != _centreMismatch)
            {
                _centreMismatch = centred;
                Plugin.Log.LogError(Tag + " Package or stored map was centred by an older TFA version ('cd=" + centred + "') - not used; all players need TFA 3.0.3 or newer.");
            }
            return false;
        }

        /// <summary>
        /// Mod blocks pass through unchanged. Other blocks keep their variant only when random is
        /// false and the number is within the catalogue's names. Otherwise the variant is set to 0.
        /// </summary>
        internal static List<ChainBlock> Canonical(IList<ChainBlock> blocks, bool random)
        {
            List<ChainBlock> result = new List<ChainBlock>(blocks.Count);
            foreach (ChainBlock block in blocks)
            {
                if (block.Mod != null)
                {
                    result.Add(block);
                }
                else
                {
                    FinalAscentSetup.BiomeVariants variants = VariantsOf(block.Kind);
                    bool keep = !random && variants != null && block.Variant > 0 && block.Variant <= variants.Names.Length;
                    result.Add(block.WithVariant(keep ? block.Variant : 0));
                }
            }
            return result;
        }

        /// <summary>
        /// Lines without a usable chain are returned untouched. For the rest, every existing 'cz'
        /// entry is removed and a single "cz=never" is appended.
        /// </summary>
        internal static string WithoutCentring(string packed)
        {
            if (FromLine(packed) == null)
            {
                return packed;
            }
            List<string> entries = new List<string>();
            foreach (string entry in packed.Split('|'))
            {
                if (!entry.StartsWith(CenterKey + "="))
                {
                    entries.Add(entry);
                }
            }
            entries.Add(CenterKey + "=" + NoCentring);
            return string.Join("|", entries);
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
            if (blocks != null)
            {
                foreach (ChainBlock block in blocks)
                {
                    if (block.Kind == ChainKind.Random)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Lets a chain containing Random blocks be checked before rolling. Every Random block is
        /// replaced by the same fill kind, trying each kind in Fills in turn. The first result that
        /// passes ProblemHere and is not classic is returned. If none passes, the first attempt is
        /// returned, or null if Fills is empty.
        /// </summary>
        internal static List<ChainBlock> Probe(IList<ChainBlock> blocks)
        {
            if (!HasRandom(blocks))
            {
                return new List<ChainBlock>(blocks);
            }
            List<ChainBlock> first = null;
            foreach (ChainKind fill in Fills)
            {
                List<ChainBlock> filled = new List<ChainBlock>(blocks.Count);
                foreach (ChainBlock block in blocks)
                {
                    filled.Add(block.Kind == ChainKind.Random ? new ChainBlock(fill, 0) : block);
                }
                int at;
                if (ProblemHere(filled, out at) == null && !IsClassic(filled))
                {
                    return filled;
                }
                first = first ?? filled;
            }
            return first;
        }

        /// <summary>
        /// Starts from Probe's fill. Then, for each Random block, it tries the pot in a freshly
        /// shuffled order. A Caldera or Gloom pick adds a Kiln or a Citadel right after it. A pick
        /// is kept only if the chain passes the checks, is not classic, and does not create a
        /// Citadel-then-Kiln order that was not already there. Every rolled position, including an
        /// added block, is recorded in hidden, and inserted shifts later indexes past added blocks.
        /// </summary>
        internal static List<ChainBlock> Roll(IList<ChainBlock> blocks, int seed, List<int> hidden)
        {
            List<ChainBlock> result = Probe(blocks);
            // The generator is seeded from seed XOR a hash of a fixed string, so the order of
            // picks depends only on seed, the chain and Pot.
            Random random = new Random(seed ^ FinalAscentGeneration.StableHash("chain.random"));
            ChainKind[] pot = (ChainKind[])Pot.Clone();
            int inserted = 0;
            for (int i = 0; i < blocks.Count; i++)
            {
                if (blocks[i].Kind != ChainKind.Random)
                {
                    continue;
                }
                int place = i + inserted;
                // Fisher–Yates shuffle of the pot. It is applied again for each Random block,
                // starting from the previous block's order.
                for (int j = pot.Length - 1; j > 0; j--)
                {
                    int k = random.Next(j + 1);
                    ChainKind swap = pot[j];
                    pot[j] = pot[k];
                    pot[k] = swap;
                }
                foreach (ChainKind kind in pot)
                {
                    List<ChainBlock> candidate = new List<ChainBlock>(result);
                    candidate[place] = new ChainBlock(kind, 0);
                    if (kind == ChainKind.Caldera || kind == ChainKind.Gloom)
                    {
                        candidate.Insert(place + 1, new ChainBlock(kind == ChainKind.Caldera ? ChainKind.Kiln : ChainKind.Citadel, 0));
                    }
                    int at;
                    if (ProblemHere(candidate, out at) == null && !IsClassic(candidate)
                        && (!HasCitadelThenKiln(candidate) || HasCitadelThenKiln(result)))
                    {
                        result = candidate;
                        break;
                    }
                }
                hidden.Add(place);
                if (result[place].Kind == ChainKind.Caldera || result[place].Kind == ChainKind.Gloom)
                {
                    hidden.Add(place + 1);
                    inserted++;
                }
            }
            return result;
        }

        /// <summary>
        /// Without a latch, the hidden places are recomputed from the picks map on every read.
        /// </summary>
        internal static HashSet<int> HiddenPlaces
        {
            get
            {
                if (!_latched)
                {
                    return HiddenOf(RunValue(HiddenKey), FinalAscentDaily.Running ? null : Live());
                }
                return _latchedHidden;
            }
        }

        /// <summary>
        /// Reads a comma list of block indexes. Non-numbers and indexes outside the run are
        /// skipped, and duplicates collapse. With no run or no value, the result is an empty set.
        /// </summary>
        internal static HashSet<int> HiddenOf(string value, IList<ChainBlock> run)
        {
            HashSet<int> places = new HashSet<int>();
            if (run == null || string.IsNullOrEmpty(value))
            {
                return places;
            }
            foreach (string entry in value.Split(','))
            {
                int place;
                if (int.TryParse(entry, out place) && place >= 0 && place < run.Count)
                {
                    places.Add(place);
                }
            }
            return places;
        }

        /// <summary>
        /// Sorting makes equal sets give equal strings. For example, {3, 1} gives "1,3".
        /// </summary>
        internal static string HiddenToken(IEnumerable<int> places)
        {
            List<int> sorted = new List<int>(places);
            sorted.Sort();
            return string.Join(",", sorted);
        }

        internal static bool HasHidden(string packed)
        {
            return ValueIn(packed, HiddenKey) != null;
        }

        /// <summary>
        /// Returns null when the picks map has no such key.
        /// </summary>
        private static string RunValue(string key)
        {
            string value;
            if (!FinalAscentSetup.RunPicksView.TryGetValue(key, out value))
            {
                return null;
            }
            return value;
        }

        internal static string Problem(IList<ChainBlock> blocks)
        {
            int at;
            return Problem(blocks, out at);
        }

        /// <summary>
        /// Rule problems come first. The cost check runs only when every rule passes. at is the
        /// index of the offending block, or -1 when the problem is not tied to one block.
        /// </summary>
        internal static string Problem(IList<ChainBlock> blocks, out int at)
        {
            string problem = RuleProblem(blocks, out at);
            if (problem != null)
            {
                return problem;
            }
            return CostProblem(CostOf(blocks));
        }

        /// <summary>
        /// Scans left to right and returns the message key of the first broken rule. A Random block
        /// always fails, so a chain with Random blocks must be filled, as Roll or Probe do, before
        /// it can pass.
        /// </summary>
        private static string RuleProblem(IList<ChainBlock> blocks, out int at)
        {
            at = -1;
            if (blocks == null || blocks.Count == 0)
            {
                return "chain.empty";
            }
            if (blocks.Count < MinBlocks)
            {
                return "chain.short";
            }
            for (int i = 0; i < blocks.Count; i++)
            {
                ChainKind kind = blocks[i].Kind;
                at = i;
                if (kind == ChainKind.Random)
                {
                    return "chain.random";
                }
                string scaleProblem = ScaleRule(blocks[i]);
                if (scaleProblem != null)
                {
                    return scaleProblem;
                }
                // A solo block whose kind is not open fails. Caldera and Kiln report "chain.kiln",
                // and every other kind reports "chain.citadel".
                if (IsSolo(blocks, i) && !FinalAscentSolo.Of(kind).Open)
                {
                    if (kind != ChainKind.Caldera && kind != ChainKind.Kiln)
                    {
                        return "chain.citadel";
                    }
                    return "chain.kiln";
                }
                // A dome in first place needs FirstOpen, or DownFirstOpen if it descends.
                if (IsDome(kind) && i == 0)
                {
                    bool open = blocks[i].Down ? FinalAscentSolo.Of(kind).DownFirstOpen : FinalAscentSolo.Of(kind).FirstOpen;
                    if (!open)
                    {
                        return "chain.notfirst";
                    }
                }
                if (DownDome(blocks, i) && !FinalAscentSolo.Of(kind).DownOpen)
                {
                    return "chain.dome";
                }
                // A descending dome or Nadir may not border a mod block on either side. When the
                // mod comes after it, at points at the mod block.
                if (DownDome(blocks, i) || DownNadir(blocks, i))
                {
                    if (i > 0 && blocks[i - 1].Mod != null)
                    {
                        return "chain.dome";
                    }
                    if (i + 1 < blocks.Count && blocks[i + 1].Mod != null)
                    {
                        at = i + 1;
                        return "chain.dome";
                    }
                }
                // Two domes in a row fail, unless they share a root, are both Citadel, or the
                // current kind lists the previous one in DomeGaps.
                if (i > 0 && IsDome(kind) && IsDome(blocks[i - 1].Kind) && !SharesRoot(blocks, i)
                    && (kind != ChainKind.Citadel || blocks[i - 1].Kind != ChainKind.Citadel)
                    && !FinalAscentSolo.Of(kind).DomeGaps.ContainsKey(blocks[i - 1].Kind))
                {
                    return "chain.dome";
                }
            }
            at = -1;
            // at is reset so that a too-long result is not pinned to the last block checked.
            return Rows(blocks) > MostRows ? "chain.toolong" : null;
        }

        /// <summary>
        /// The checks run in this order: mod, axis, whether growth is open, then notch membership.
        /// Percent above 100 requires Open, and 100 or below requires LowOpen. A zero Scale skips
        /// every check.
        /// </summary>
        private static string ScaleRule(ChainBlock block)
        {
            if (block.Scale == 0)
            {
                return null;
            }
            if (block.Mod != null)
            {
                return "chain.scale.mod";
            }
            if (AxisOf(block) == ScaleAxis.None)
            {
                return "chain.scale.kind";
            }
            FinalAscentGrow.Spec spec = FinalAscentGrow.Of(block.Kind);
            if (block.Percent > 100 ? !spec.Open : !spec.LowOpen)
            {
                return "chain.scale.closed";
            }
            if (!Contains(NotchesOf(block), block.Percent))
            {
                return "chain.scale.notch";
            }
            return null;
        }

        private static bool Contains(IReadOnlyList<int> list, int value)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] == value)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Mod blocks have no axis. A flat block takes its axis from its own plan, and every other
        /// block takes the kind's axis.
        /// </summary>
        internal static ScaleAxis AxisOf(ChainBlock block)
        {
            if (block.Mod != null)
            {
                return ScaleAxis.None;
            }
            if (!block.Flat)
            {
                return KindAxis(block.Kind);
            }
            return FinalAscentGrow.PlanOf(block).Axis;
        }

        /// <summary>
        /// A dome kind with both growth directions closed gets None, so SnapScale returns 100 and
        /// ScaleRule rejects any scale on it.
        /// </summary>
        private static ScaleAxis KindAxis(ChainKind kind)
        {
            if (IsDome(kind))
            {
                FinalAscentGrow.Spec spec = FinalAscentGrow.Of(kind);
                if (!spec.Open && !spec.LowOpen)
                {
                    return ScaleAxis.None;
                }
            }
            return FinalAscentGrow.PlanOf(kind).Axis;
        }
    }
}
