/*
 * Answers pre-run questions about a chain of blocks: predicate scans over the block list, checks
 * that every remote player has a new enough level and enough memory, and a cost model that turns
 * the list into voxel, view-ID, RAM, height and climb figures. CostOf is the hub. It plans and
 * grows the chain, builds a world-space box per block through CoresOf and BoundsOf, sizes lighting
 * lattices whose spacing is refitted up to three times, and fills a Cost. Used, CostProblem,
 * RamProblem, Estimate and RoomFits then compare that Cost against limits. Memory comes from
 * SystemInfo for the local player and from custom properties for remote players, while
 * classic-chain costs are computed once and cached in static fields.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using Unity.Mathematics;
using UnityEngine;

namespace TrueFinalAscent
{
    using Player = Photon.Realtime.Player;
    internal static partial class FinalAscentChain
    {
        /// <summary>
        /// True when any block with a nonzero Scale and no Mod has a Percent that
        /// FinalAscentGrow.HasRest accepts; a null or empty run gives false.
        /// </summary>
        internal static bool HasRestRow(IList<ChainBlock> run)
        {
            if (run != null)
            {
                foreach (ChainBlock b in run)
                {
                    // Scale != 0 together with Mod == null is the shared filter of these scans:
                    // only scaled blocks without a Mod are considered.
                    if (b.Scale != 0 && b.Mod == null && FinalAscentGrow.HasRest(b.Percent))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same scan as HasRestRow, narrowed to Alpine blocks.
        /// </summary>
        internal static bool HasAlpineRest(IList<ChainBlock> run)
        {
            if (run != null)
            {
                foreach (ChainBlock b in run)
                {
                    if (b.Scale != 0 && b.Mod == null && b.Kind == ChainKind.Alpine && FinalAscentGrow.HasRest(b.Percent))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True when any scaled, unmodded Alpine block is grown past 100 percent; null or empty
        /// gives false.
        /// </summary>
        internal static bool HasIceFall(IList<ChainBlock> run)
        {
            if (run != null)
            {
                foreach (ChainBlock b in run)
                {
                    if (b.Scale != 0 && b.Mod == null && b.Kind == ChainKind.Alpine && b.Percent > 100)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True when any scaled, unmodded block is of a dome kind, whatever its Percent.
        /// </summary>
        internal static bool HasGrownDome(IList<ChainBlock> run)
        {
            if (run != null)
            {
                foreach (ChainBlock b in run)
                {
                    if (b.Scale != 0 && b.Mod == null && IsDome(b.Kind))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        internal static bool HasStairs(IList<ChainBlock> run)
        {
            if (run != null)
            {
                foreach (ChainBlock b in run)
                {
                    // A block counts either when StairPlanOf returns a plan for its kind and
                    // Percent, or when it is grown past 100 percent and its growth vector has a
                    // positive z component.
                    if (b.Scale != 0 && b.Mod == null && (FinalAscentGrow.StairPlanOf(b.Kind, b.Percent) != null || (b.Percent > 100 && FinalAscentGrow.GrowthOf(b).z > 0f)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Only Shore and Tropics blocks grown past 100 percent count here.
        /// </summary>
        internal static bool HasGrownBags(IList<ChainBlock> run)
        {
            if (run != null)
            {
                foreach (ChainBlock b in run)
                {
                    if (b.Scale != 0 && b.Mod == null && b.Percent > 100 && (b.Kind == ChainKind.Shore || b.Kind == ChainKind.Tropics))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike the scans above, this ignores Scale and Mod and matches the kind alone.
        /// </summary>
        private static bool HasKind(IList<ChainBlock> run, ChainKind kind)
        {
            if (run != null)
            {
                foreach (ChainBlock c in run)
                {
                    if (c.Kind == kind)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A null run returns false. Otherwise the result is true only when no block is an unmodded
        /// Shore, Tropics, Roots, Alpine or Mesa, so an empty run returns true.
        /// </summary>
        private static bool NoCampSpawner(IList<ChainBlock> run)
        {
            if (run == null)
            {
                return false;
            }
            foreach (ChainBlock b in run)
            {
                if ((b.Kind == ChainKind.Shore || b.Kind == ChainKind.Tropics || b.Kind == ChainKind.Roots
                    || b.Kind == ChainKind.Alpine || b.Kind == ChainKind.Mesa) && b.Mod == null)
                {
                    return false;
                }
            }
            return true;
        }

        private static bool MidNadir(IList<ChainBlock> run)
        {
            if (run != null)
            {
                // Starting at index 1 means a Nadir in the first position does not count; only a
                // Nadir later in the chain makes this true.
                for (int i = 1; i < run.Count; i++)
                {
                    if (run[i].Kind == ChainKind.Nadir)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool NadirBeforeBlock(IList<ChainBlock> run)
        {
            if (run != null)
            {
                // Tests UpNadir on every block except the last, so it reports such a block only
                // when another block follows it.
                for (int i = 1; i < run.Count; i++)
                {
                    if (UpNadir(run, i - 1))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        internal static bool NadirSeamAfter(IList<ChainBlock> run)
        {
            if (run != null)
            {
                for (int i = 1; i < run.Count; i++)
                {
                    // The block right after an UpNadir block must be of a Lifted kind, unmodded
                    // and not Down for a seam to exist.
                    if (UpNadir(run, i - 1) && Lifted(run[i].Kind) && run[i].Mod == null && !run[i].Down)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool NadirAfterLip(IList<ChainBlock> run)
        {
            if (run != null)
            {
                for (int i = 1; i < run.Count; i++)
                {
                    ChainKind k = run[i - 1].Kind;
                    // The reverse pairing: block i passes UpNadir and the block before it is a
                    // solo Gloom or Caldera.
                    if (UpNadir(run, i) && (k == ChainKind.Gloom || k == ChainKind.Caldera) && IsSolo(run, i - 1))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Gives "n1" only when NadirSeamAfter finds a seam and an empty string otherwise, so the
        /// stamp differs only for chains containing one.
        /// </summary>
        internal static string NadirSeamStamp(IList<ChainBlock> run)
        {
            if (!NadirSeamAfter(run))
            {
                return "";
            }
            return "n1";
        }

        // Scope the old-player check to what `blocks` actually needs.
        internal static bool AllKnow(IList<ChainBlock> blocks)
        {
            // With no block list, or outside a room, there is nobody to compare against, so the
            // start is allowed.
            if (blocks == null || !PhotonNetwork.InRoom || PhotonNetwork.PlayerList == null)
            {
                return true;
            }
            // Needs turns the blocks into a level that OldPlayers compares with each remote
            // player's LevelOf; SinceOf turns the same level into the version text shown in the
            // log and toast.
            int need = Needs(blocks);
            string old = OldPlayers(need);
            // An empty list means no remote player is below the needed level.
            if (old.Length == 0)
            {
                return true;
            }
            string since = SinceOf(need);
            Plugin.Log.LogWarning("[FinalAscent] TFA Builder: start refused - older version at " + old + " (needed from " + since + ").");
            FinalAscentRunToast.WarnAgain("chain.oldplayers", old, since);
            return false;
        }

        /// <summary>
        /// RAM reads RamKey and VRAM reads VramKey; both go through MemoryOf, which never returns a
        /// negative value.
        /// </summary>
        internal static int RamOf(Player player)
        {
            return MemoryOf(player, RamKey, true);
        }

        internal static int VramOf(Player player)
        {
            return MemoryOf(player, VramKey, false);
        }

        // Own value first, then the player's property.
        private static int MemoryOf(Player player, string key, bool ram)
        {
            // A null player gives 0, which every caller treats as unknown.
            if (player == null)
            {
                return 0;
            }
            // The local player reads SystemInfo directly, which reports megabytes; a negative
            // reading is clamped to 0.
            if (player.IsLocal)
            {
                return Mathf.Max(0, ram ? SystemInfo.systemMemorySize : SystemInfo.graphicsMemorySize);
            }
            object value;
            // A remote value is used only when present and boxed as an int; a missing key, a null
            // property table or any other type gives 0.
            if (player.CustomProperties == null || !player.CustomProperties.TryGetValue(key, out value) || !(value is int))
            {
                return 0;
            }
            return Mathf.Max(0, (int)value);
        }

        internal static int RoomMinRamMb()
        {
            return RoomMin(true);
        }

        internal static int RoomMinVramMb()
        {
            return RoomMin(false);
        }

        /// <summary>
        /// Starts from the local value and lowers it to the smallest positive remote value. Remote
        /// zeros are skipped, and a local 0 is replaced by the first positive remote value.
        /// Example: local 16384, remotes 8192 and 0 gives 8192.
        /// </summary>
        private static int RoomMin(bool ram)
        {
            int smallest = ram ? RamOf(PhotonNetwork.LocalPlayer) : VramOf(PhotonNetwork.LocalPlayer);
            if (PhotonNetwork.InRoom && PhotonNetwork.PlayerList != null)
            {
                foreach (Player player in PhotonNetwork.PlayerList)
                {
                    // Players flagged by FinalAscentPropGuard.Foreign are left out here and in
                    // every other room check in this file.
                    if (player == null || player.IsLocal || FinalAscentPropGuard.Foreign(player))
                    {
                        continue;
                    }
                    int value = ram ? RamOf(player) : VramOf(player);
                    if (value > 0 && (smallest <= 0 || value < smallest))
                    {
                        smallest = value;
                    }
                }
            }
            return smallest;
        }

        // One scope for the start and the pre-menu preview, like AllKnow.
        internal static bool RoomFits(IList<ChainBlock> blocks, bool warnOnly, out string key, out string names)
        {
            // When everything fits, key stays null and names stays empty; callers read key to
            // learn which warning applies.
            key = null;
            names = "";
            // A missing or empty block list, or being outside a room, always fits.
            if (blocks == null || blocks.Count == 0 || !PhotonNetwork.InRoom || PhotonNetwork.PlayerList == null)
            {
                return true;
            }
            // The chain's cost is computed once, and its soft-bake RAM estimate is compared with
            // each remote player's limit.
            Cost own = CostOf(blocks);
            int room = 0;
            string toast = "";
            foreach (Player player in PhotonNetwork.PlayerList)
            {
                if (player == null || player.IsLocal || FinalAscentPropGuard.Foreign(player))
                {
                    continue;
                }
                int ram = RamOf(player);
                // A player is skipped when their RAM is unknown or the chain's RamMbSoft stays
                // within RamLimitMb. That limit is the larger of their RAM times RamStopShare and
                // the classic chain's soft RAM, so a player reporting 8192 MB is allowed at least
                // 8192 × RamStopShare.
                if (ram <= 0 || own.RamMbSoft <= RamLimitMb(ram, RamStopShare, true))
                {
                    continue;
                }
                string nick = FinalAscentMapTransfer.PlayerName(player.NickName);
                names = names + (names.Length > 0 ? ", " : "") + nick;
                toast = toast + (toast.Length > 0 ? ", " : "") + nick + " (" + Gb(ram) + " GB)";
                // room keeps the smallest RAM among failing players, for the toast's GB figure.
                room = room <= 0 ? ram : Mathf.Min(room, ram);
            }
            // Any failing player makes the chain not fit. In warnOnly mode only key and names are
            // filled, so a preview can show the same problem without logging or toasting.
            if (names.Length > 0)
            {
                key = "chain.ram.room";
                if (!warnOnly)
                {
                    // Dividing the soft RAM by the share gives the total RAM a player would need
                    // for the chain to fall under their limit.
                    string need = Gb(own.RamMbSoft / RamStopShare);
                    Plugin.Log.LogWarning("[FinalAscent] TFA Builder: start refused - too little memory at " + toast + " (needs about " + need + " GB).");
                    FinalAscentRunToast.WarnAgain(key, names, Gb(room), need);
                }
                return false;
            }
            // VRAM only warns: when the smallest known card gives an Estimate load of 3, key and
            // names are set, but the method still returns true.
            int vram = RoomMinVramMb();
            if (vram > 0 && Estimate(blocks, vram).Load >= 3)
            {
                key = "chain.vram.room";
                names = Gb(vram);
                if (!warnOnly)
                {
                    Plugin.Log.LogWarning("[FinalAscent] TFA Builder: smallest graphics card in the room has " + names + " GB - loading may be slow.");
                    FinalAscentRunToast.Warn(key, names);
                }
            }
            return true;
        }

        internal static string SinceOf(int need)
        {
            // Levels of 86 and above map to FlatSince; every lower level yields "3.0.0".
            if (need >= 86)
            {
                return FlatSince;
            }
            return need >= ScaleLevel ? "3.0.0" : "3.0.0";
        }

        /// <summary>
        /// Same refusal as AllKnow, but for a level passed in directly and with a caller-chosen
        /// toast key.
        /// </summary>
        internal static bool AllKnowLevel(int need, string toastKey)
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.PlayerList == null)
            {
                return true;
            }
            string old = OldPlayers(need);
            if (old.Length == 0)
            {
                return true;
            }
            Plugin.Log.LogWarning(Tag + " Start refused - older version at " + old + " (chain level " + need + " needed, from " + "3.0.0" + ").");
            FinalAscentRunToast.WarnAgain(toastKey, old, "3.0.0");
            return false;
        }

        /// <summary>
        /// Builds a comma-separated "name (version)" list of remote players below the level. A
        /// player whose version text is empty is skipped, so a player with no known version is
        /// never listed.
        /// </summary>
        private static string OldPlayers(int need)
        {
            string old = "";
            foreach (Player player in PhotonNetwork.PlayerList)
            {
                if (player == null || player.IsLocal || FinalAscentPropGuard.Foreign(player))
                {
                    continue;
                }
                string version = FinalAscentVersions.VersionOf(player);
                if (version.Length == 0 || LevelOf(player) >= need)
                {
                    continue;
                }
                old = old + (old.Length > 0 ? ", " : "") + FinalAscentMapTransfer.PlayerName(player.NickName) + " (" + version + ")";
            }
            return old;
        }

        /// <summary>
        /// Relative per-kind weights that Estimate sums; kinds not listed weigh 1.0.
        /// </summary>
        private static float WeightOf(ChainKind kind)
        {
            switch (kind)
            {
                case ChainKind.Mesa:
                    return 1.8f;
                case ChainKind.Caldera:
                    return 0.6f;
                case ChainKind.Kiln:
                    return 0.6f;
                case ChainKind.Gloom:
                case ChainKind.Citadel:
                    return 1.0f;
                case ChainKind.Nadir:
                    return 1.2f;
                default:
                    return 1.0f;
            }
        }

        /// <summary>
        /// Voxel count of the classic chain, with every Classic kind at scale 0, computed on first
        /// use. Math.Max keeps it at least 1, so it is safe as a divisor and the zero check never
        /// recomputes it.
        /// </summary>
        private static long ClassicVoxels
        {
            get
            {
                if (_classicVoxels == 0)
                {
                    List<ChainBlock> classic = new List<ChainBlock>();
                    foreach (ChainKind kind in Classic)
                    {
                        classic.Add(new ChainBlock(kind, 0));
                    }
                    _classicVoxels = Math.Max(1, CostOf(classic).Voxels);
                }
                return _classicVoxels;
            }
        }

        /// <summary>
        /// Uses this machine's graphics memory from SystemInfo.
        /// </summary>
        internal static Guess Estimate(IList<ChainBlock> blocks)
        {
            return Estimate(blocks, SystemInfo.graphicsMemorySize);
        }

        /// <summary>
        /// The load grows with the larger of two ratios, summed prop weight over 9 and voxels over
        /// classic voxels. That figure is scaled by 8 divided by VRAM in GB, so 8 GB leaves it
        /// unchanged and 4 GB doubles it.
        /// </summary>
        internal static Guess Estimate(IList<ChainBlock> blocks, int vramMb)
        {
            float props = 0f;
            for (int i = 0; i < blocks.Count; i++)
            {
                float weight = WeightOf(blocks[i].Kind);
                if (blocks[i].Scale != 0)
                {
                    // A scaled block's weight is multiplied by its prop count relative to the same
                    // block at Scale 100, so a block with twice the props of its scale-100 form
                    // counts double.
                    weight = weight * PropsOf(blocks[i]) / PropsOf(blocks[i].WithScale(100));
                }
                // A block with a Mod adds 2 on top of its weight.
                props += weight + (blocks[i].Mod == null ? 0f : 2f);
            }
            Cost cost = CostOf(blocks);
            // VRAM under 1 GB, including 0 from an unknown card, is treated as 1 GB so the
            // division stays bounded.
            float vram = Mathf.Max(1f, vramMb / 1024f);
            float worst = Mathf.Max(props / 9f, (float)cost.Voxels / ClassicVoxels) * (8f / vram);
            // Thresholds: below RamWarnShare gives 0, below 1.15 gives 1, below 1.8 gives 2,
            // otherwise 3. Example: a summed weight of 18 on an 8 GB card gives a ratio of at
            // least 2, so load 3.
            return new Guess { Meters = ClimbMetres(cost), Load = worst < RamWarnShare ? 0 : (worst < 1.15f ? 1 : (worst < 1.8f ? 2 : 3)) };
        }

        internal static int ClimbMetres(Cost cost)
        {
            // Climb times 1.6, rounded to the nearest 50. Example: a climb of 1010 gives 1616,
            // which rounds to 1600.
            return Mathf.RoundToInt(cost.Climb * 1.6f / 50f) * 50;
        }

        internal static float BuildSecondsOf(Cost cost)
        {
            // 60 seconds base, plus 0.0025 s per prop, plus 3.5 s per million voxels. Example:
            // 20000 props and 4 million voxels give 60 + 50 + 14 = 124 s.
            return 60f + 0.0025f * cost.Props + 3.5f * (cost.Voxels / 1e6f);
        }

        /// <summary>
        /// Height cap that Used divides Top, Bottom and Reach by.
        /// </summary>
        internal static float MostTop
        {
            get
            {
                return TopCap;
            }
        }

        internal static bool IsCostProblem(string problem)
        {
            // Every key from CostProblem and RamProblem starts with this prefix.
            return problem != null && problem.StartsWith("chain.cost.");
        }

        /// <summary>
        /// Checks in a fixed order: longest lattice axis, then total voxels, then view IDs. The
        /// first limit exceeded decides the key, and null means none is exceeded.
        /// </summary>
        internal static string CostProblem(Cost cost)
        {
            if (cost.LongestCells > MostCells)
            {
                return "chain.cost.reach";
            }
            if (cost.Voxels > MostVoxels)
            {
                return "chain.cost.light";
            }
            return cost.ViewIds > MostViewIds ? "chain.cost.ids" : null;
        }

        /// <summary>
        /// Returns the largest fraction of any single limit, so 1 means some limit is exactly
        /// reached. Bottom is negated so depth below zero weighs like height or reach, and package
        /// size only counts when the chain is scaled.
        /// </summary>
        internal static float Used(Cost cost)
        {
            float fill = Mathf.Max(cost.LongestCells / (float)MostCells, cost.Top / MostTop);
            fill = Mathf.Max(fill, Mathf.Max(-cost.Bottom, cost.Reach) / MostTop);
            fill = Mathf.Max(fill, cost.Voxels / (float)MostVoxels);
            fill = Mathf.Max(fill, cost.ViewIds / (float)MostViewIds);
            if (cost.Scaled)
            {
                fill = Mathf.Max(fill, cost.PackageMb / MostPackageMb);
            }
            return Mathf.Max(fill, RamFill(cost.RamMb, RamStopShare, cost.SoftBake));
        }

        internal static string RamProblem(Cost cost)
        {
            return RamStops(cost.RamMb, RamStopShare, cost.SoftBake) ? "chain.cost.ram" : null;
        }

        internal static bool RamStops(float mb, float share, bool soft)
        {
            // A fill strictly above 1 stops; exactly 1 still passes.
            return RamFill(mb, share, soft) > 1f;
        }

        internal static float RamFill(float mb, float share, bool soft)
        {
            // Unknown system RAM or a nonpositive share gives 0, so no RAM check can fail.
            float limit = SystemRamMb;
            if (limit <= 0f || share <= 0f)
            {
                return 0f;
            }
            float fill = (mb + CarryMb) / (limit * share);
            float classic = soft ? ClassicRam().RamMbSoft : ClassicRam().RamMbDxr;
            // The fill is the chain's RAM plus CarryMb over system RAM times share. It is capped
            // at mb over the classic chain's RAM, so a chain no heavier than the classic one never
            // exceeds 1. Example: classic 3000 MB and chain 2400 MB give at most 0.8.
            return classic > 0f ? Mathf.Min(fill, mb / classic) : fill;
        }

        internal static float CarryMb
        {
            get
            {
                long now = System.Diagnostics.Stopwatch.GetTimestamp();
                // The carry is recomputed on the first call, when _carryAt still holds
                // long.MinValue, and afterwards at most once per Stopwatch.Frequency ticks, which
                // is one second.
                if (_carryAt == long.MinValue || now - _carryAt >= System.Diagnostics.Stopwatch.Frequency)
                {
                    _carryAt = now;
                    float own = Held(FinalAscentRunEnd.PrivateMb());
                    float least = NoteScene(own);
                    // The carry is how far held memory has risen above the lowest reading in the
                    // current scene; it is 0 when the private figure is not positive.
                    _carry = own > 0f ? Mathf.Max(0f, own - least) : 0f;
                }
                return _carry;
            }
        }

        internal static float Held(float priv)
        {
            if (priv <= 0f)
            {
                return 0f;
            }
            // Subtracts reserved-but-unallocated native memory and unused Mono heap, both in MB
            // (1048576 bytes), from the private figure, each clamped at 0, so only memory actually
            // in use remains.
            float native = (UnityEngine.Profiling.Profiler.GetTotalReservedMemoryLong()
                - UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong()) / 1048576f;
            float managed = (UnityEngine.Profiling.Profiler.GetMonoHeapSizeLong()
                - UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong()) / 1048576f;
            return Mathf.Max(0f, priv - Mathf.Max(0f, native) - Mathf.Max(0f, managed));
        }

        // Remember the least the pile ever held in this scene.
        internal static float NoteScene(float own)
        {
            if (own <= 0f)
            {
                return 0f;
            }
            // Readings are kept per active scene name, with a null name stored under "".
            string scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name ?? "";
            float least;
            // The first reading in a scene, or any lower one, becomes the stored least; the least
            // is returned either way.
            if (!LeastSeen.TryGetValue(scene, out least) || own < least)
            {
                LeastSeen[scene] = least = own;
            }
            return least;
        }

        internal static float RamLimitMb(float ramMb, float share, bool soft)
        {
            // The limit never falls below the classic chain's RAM, so a chain of classic size fits
            // on any reported RAM.
            return Mathf.Max(ramMb * share, soft ? ClassicRam().RamMbSoft : ClassicRam().RamMbDxr);
        }

        private static Cost ClassicRam()
        {
            // _classicRamKnown marks that _classicRam already holds the classic chain's cost, so
            // CostOf runs only once for it.
            if (!_classicRamKnown)
            {
                List<ChainBlock> classic = new List<ChainBlock>();
                foreach (ChainKind kind in Classic)
                {
                    classic.Add(new ChainBlock(kind, 0));
                }
                _classicRam = CostOf(classic);
                _classicRamKnown = true;
            }
            return _classicRam;
        }

        internal static bool RamOver(float mb, float share)
        {
            float limit = SystemRamMb;
            // Unknown system RAM (0) never counts as over.
            return limit > 0f && mb > limit * share;
        }

        internal static float SystemRamMb
        {
            get
            {
                return Mathf.Max(0, SystemInfo.systemMemorySize);
            }
        }

        internal static string Gb(float mb)
        {
            // Converts MB to GB with one decimal in invariant culture; for "de" the decimal point
            // becomes a comma. Example: 6656 MB gives "6.5", or "6,5" in German.
            string text = (mb / 1024f).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
            return FinalAscentText.Current == "de" ? text.Replace('.', ',') : text;
        }

        internal static Cost CostOf(IList<ChainBlock> blocks)
        {
            Cost cost = new Cost();
            // A null or empty list returns a default Cost without planning.
            if (blocks == null || blocks.Count == 0)
            {
                return cost;
            }
            // The plan uses KnownExit and is grown before any bounds are taken, so offsets, exits
            // and peak already include growth.
            PlanResult plan = Plan(blocks, true, KnownExit);
            GrowPlan(plan, blocks);
            float stripLow;
            float stripHigh;
            Bounds[] cores = CoresOf(blocks, plan, out stripLow, out stripHigh);

            // The lighting strip spans the chain's x range widened by StripHalfWidth on each side,
            // and every lattice below is clipped to it.
            float stripFrom = stripLow - StripHalfWidth;
            float stripTo = stripHigh + StripHalfWidth;
            float top = float.MinValue;
            float bottom = float.MaxValue;
            float reach = 0f;
            long fine = 0;
            int longest = 0;
            int regions = blocks.Count;
            for (int i = 0; i < blocks.Count; i++)
            {
                top = Mathf.Max(top, cores[i].max.y);
                bottom = Mathf.Min(bottom, cores[i].min.y);
                reach = Mathf.Max(reach, Mathf.Max(Mathf.Abs(cores[i].min.z), Mathf.Abs(cores[i].max.z)));
                // Each dome block adds a fine lattice at 5-unit spacing over its fine bounds, or
                // over its core when it has none, and counts as one more region.
                if (IsDome(blocks[i].Kind))
                {
                    Bounds region = cores[i];
                    Vector3 finMin;
                    Vector3 finMax;
                    if (FineBoundsOf(blocks, i, out finMin, out finMax))
                    {
                        region.SetMinMax(finMin + plan.Offsets[i], finMax + plan.Offsets[i]);
                        // For the last block, the peak box is added to the fine region too, as
                        // CoresOf does for the core.
                        if (i == blocks.Count - 1)
                        {
                            region.Encapsulate(PeakMin + plan.Peak);
                            region.Encapsulate(PeakMax + plan.Peak);
                        }
                    }
                    // A Citadel grown past 100 percent passes its region to CitadelColumn together
                    // with the growth footprint, turned about the Citadel pivot when the block is
                    // Down.
                    if (blocks[i].Kind == ChainKind.Citadel && blocks[i].Percent > 100)
                    {
                        Vector2 grown = FinalAscentGrow.CitadelAxis;
                        Vector3 footprint = new Vector3(grown.x, 0f, grown.y);
                        region = FinalAscentGrow.CitadelColumn(region, blocks[i].Down
                            ? TurnedWorld(footprint, plan.Offsets[i], PivotOf(ChainKind.Citadel))
                            : footprint + plan.Offsets[i]);
                    }
                    int3 dense;
                    int3 domeRes = FinalAscentLightRegions.Lattice(region, 40f, 5f, stripFrom, stripTo, out dense);
                    fine += FinalAscentLightRegions.Volume(domeRes);
                    longest = Mathf.Max(longest, Longest(domeRes));
                    regions++;
                }
            }
            // The fine dome lattices are fixed, so domeLongest keeps their longest axis and each
            // coarse retry starts from it.
            int domeLongest = longest;
            float targetNow = 7f;
            long coarseNow = CoarseCells(cores, targetNow, stripFrom, stripTo, ref longest);
            // Coarse spacing starts at 7. FitTotal gets the total cell count times 8; when it
            // returns a larger spacing, the coarse cells are recounted at it. The loop stops once
            // the budget no longer exceeds the current spacing, or after three refits.
            for (int tries = 0; tries < 3; tries++)
            {
                float budget = FinalAscentLightBudget.FitTotal((coarseNow + fine) * 8L, targetNow, false);
                if (budget <= targetNow)
                {
                    break;
                }
                targetNow = budget;
                longest = domeLongest;
                coarseNow = CoarseCells(cores, budget, stripFrom, stripTo, ref longest);
            }
            Bounds box = cores[0];
            foreach (Bounds core in cores)
            {
                box.Encapsulate(core);
            }
            cost.Top = top;
            cost.Bottom = bottom;
            // The plan's start, so the warning measures what this run would do.
            float chainStart = StartPlanY(blocks, plan);
            // Walks Count + 1 points, from the plan start through each exit to the peak, adding
            // rises to Ascent and drops to Descent. Example: start 0, exits 300 and 250, peak 400
            // give ascent 450 and descent 50.
            for (int s = 0; s <= blocks.Count; s++)
            {
                float y = s < blocks.Count ? plan.Exits[s].y : plan.Peak.y;
                if (y > chainStart)
                {
                    cost.Ascent += y - chainStart;
                }
                else
                {
                    cost.Descent += chainStart - y;
                }
                chainStart = y;
            }
            for (int i = 0; i < blocks.Count; i++)
            {
                // Caldera and Gloom count the z distance from the previous exit to their own exit.
                // The first block measures from its core's min z instead. Other Flat blocks add
                // ClimbUnits.
                if (blocks[i].Kind == ChainKind.Caldera || blocks[i].Kind == ChainKind.Gloom)
                {
                    float advance = i > 0 ? plan.Exits[i - 1].z : cores[i].min.z;
                    cost.FlatLength += Mathf.Abs(plan.Exits[i].z - advance);
                }
                else if (blocks[i].Flat)
                {
                    cost.FlatLength += ClimbUnits(blocks, i);
                }
            }
            cost.Reach = reach;
            cost.Start = StartPlanY(blocks, plan);
            cost.Spacing = targetNow;
            cost.Voxels = coarseNow + fine;
            cost.FineVoxels = fine;
            int3 flat;
            // BoxVoxels counts one lattice over the box enclosing all cores at the final spacing,
            // alongside the per-block sum in Voxels.
            cost.BoxVoxels = FinalAscentLightRegions.Volume(FinalAscentLightRegions.Lattice(box, 0f, targetNow, stripFrom, stripTo, out flat));
            cost.Regions = regions;
            cost.LongestCells = longest;
            cost.ViewIds = ViewIdsOf(blocks);
            // RAM is estimated twice: the Dxr figure decides SoftBake, and RamMb then takes the
            // soft figure when soft baking applies.
            cost.RamMbDxr = RamMbOf(blocks, cost.Voxels, true);
            cost.SoftBake = SoftBakeFor(cost.RamMbDxr);
            cost.RamMbSoft = RamMbOf(blocks, cost.Voxels, false);
            cost.RamMb = cost.SoftBake ? cost.RamMbSoft : cost.RamMbDxr;
            foreach (ChainBlock block in blocks)
            {
                cost.Props += PropsOf(block);
            }
            // Package size scales linearly with the total prop count.
            cost.PackageMb = cost.Props * PackageMbPerProp;
            cost.Scaled = HasScale(blocks);
            return cost;
        }

        /// <summary>
        /// Each core is the block's local bounds shifted by its plan offset. The strip starts from
        /// 0 and the peak's x and widens to each block's x, mirrored through the pivot (offset + 2
        /// × pivot.x) for Down blocks.
        /// </summary>
        private static Bounds[] CoresOf(IList<ChainBlock> blocks, PlanResult plan, out float stripLow, out float stripHigh)
        {
            stripLow = Mathf.Min(0f, plan.Peak.x);
            stripHigh = Mathf.Max(0f, plan.Peak.x);
            Bounds[] cores = new Bounds[blocks.Count];
            for (int i = 0; i < blocks.Count; i++)
            {
                Vector3 min;
                Vector3 max;
                BoundsOf(blocks, i, out min, out max);
                cores[i] = new Bounds();
                cores[i].SetMinMax(min + plan.Offsets[i], max + plan.Offsets[i]);
                float reach = blocks[i].Down
                    ? plan.Offsets[i].x + 2f * PivotOf(blocks[i].Kind).x
                    : plan.Offsets[i].x;
                stripLow = Mathf.Min(stripLow, reach);
                stripHigh = Mathf.Max(stripHigh, reach);
            }
            ChainKind first = blocks[0].Kind;
            // Unless the chain starts with Shore or Nadir, the first core also encloses the start
            // camp's reach.
            if (!ShoreFirst(blocks) && first != ChainKind.Nadir)
            {
                Vector3 campMin;
                Vector3 campMax;
                FinalAscentStartCamp.Reach(FirstCampFloor(blocks, KnownExit) + StartShift(blocks, plan.Offsets[0], KnownExit), stripLow, stripHigh, out campMin, out campMax);
                cores[0].Encapsulate(campMin);
                cores[0].Encapsulate(campMax);
            }
            // The last core always encloses the peak box.
            cores[blocks.Count - 1].Encapsulate(PeakMin + plan.Peak);
            cores[blocks.Count - 1].Encapsulate(PeakMax + plan.Peak);
            return cores;
        }

        /// <summary>
        /// Sums the cell counts of one lattice per core at the given spacing and raises longest to
        /// the longest axis seen.
        /// </summary>
        private static long CoarseCells(Bounds[] cores, float spacing, float from, float to, ref int longest)
        {
            long cells = 0;
            foreach (Bounds core in cores)
            {
                int3 bag;
                int3 res = FinalAscentLightRegions.Lattice(core, 30f, spacing, from, to, out bag);
                cells += FinalAscentLightRegions.Volume(res);
                longest = Mathf.Max(longest, Longest(res));
            }
            return cells;
        }

        private static int Longest(int3 res)
        {
            return Mathf.Max(res.x, Mathf.Max(res.y, res.z));
        }

        /// <summary>
        /// Fixed local bounds per kind; any kind without its own case, including Nadir, gets the
        /// default box.
        /// </summary>
        internal static void BoundsOf(ChainKind kind, out Vector3 min, out Vector3 max)
        {
            switch (kind)
            {
                case ChainKind.Shore:
                    min = new Vector3(-242f, -127.3f, -478.5f);
                    max = new Vector3(236f, 330f, 371f);
                    return;
                case ChainKind.Tropics:
                case ChainKind.Roots:
                    min = new Vector3(-242f, 0f, -40f);
                    max = new Vector3(236f, 620f, 680f);
                    return;
                case ChainKind.Alpine:
                    min = new Vector3(-271f, 400f, 400f);
                    max = new Vector3(289f, 1000f, 1300f);
                    return;
                case ChainKind.Mesa:
                    min = new Vector3(-236f, 400f, 400f);
                    max = new Vector3(268f, 1000f, 1300f);
                    return;
                case ChainKind.Caldera:
                    min = new Vector3(-326f, 700f, 1150f);
                    max = new Vector3(346f, 1000f, 2050f);
                    return;
                case ChainKind.Kiln:
                    min = new Vector3(-326f, 800f, 1900f);
                    max = new Vector3(346f, 1230f, 2230f);
                    return;
                case ChainKind.Gloom:
                    min = new Vector3(-530f, 600f, 1150f);
                    max = new Vector3(494f, 1000f, 2100f);
                    return;
                case ChainKind.Citadel:
                    min = new Vector3(-160f, 700f, 1960f);
                    max = new Vector3(170f, 1260f, 2230f);
                    return;
                default:
                    min = new Vector3(-270f, 700f, 110f);
                    max = new Vector3(270f, 1020f, 470f);
                    return;
            }
        }

        /// <summary>
        /// Adjustments in order: solo spec override, Citadel-on-Caldera widening in x, growth, flat
        /// shore extension, foot box, then turning. Turning comes last, so every earlier widening
        /// is turned with the box.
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
            if (CitadelOnCaldera(run, i))
            {
                min.x = Mathf.Min(min.x, -288f);
                max.x = Mathf.Max(max.x, 299f);
            }
            if (run[i].Scale != 0)
            {
                // Negative growth components are dropped, so shrinking never narrows the box.
                max = max + Vector3.Max(FinalAscentGrow.GrowthOf(run[i]), Vector3.zero);
            }
            if (FinalAscentShoreFlat.IsFlat(run[i]))
            {
                max.z += FinalAscentShoreFlat.BaseShift;
                min.x = Mathf.Min(min.x, -200f);
                max.x = Mathf.Max(max.x, 200f);
                if (FinalAscentShoreFlat.HasCanyon(run[i].Percent))
                {
                    min.y = Mathf.Min(min.y, -158.5f);
                }
            }
            if (run[i].Down && !IsDome(kind) && kind != ChainKind.Nadir)
            {
                FootBox(run, i, ref min, ref max);
            }
            if (run[i].Down)
            {
                // Turning about the pivot can swap the ends of an axis, so min and max are rebuilt
                // componentwise afterwards.
                Vector3 pivot = PivotOf(kind);
                Vector3 a = pivot + Turn(min - pivot);
                Vector3 b = pivot + Turn(max - pivot);
                min = Vector3.Min(a, b);
                max = Vector3.Max(a, b);
            }
        }

        /// <summary>
        /// Widens a Down block's box around the exit at its foot: downward below the exit by the
        /// wall height plus margins, back along z by deep plus DescentFootOverlap, and forward by
        /// DescentFootReach.
        /// </summary>
        private static void FootBox(IList<ChainBlock> run, int i, ref Vector3 min, ref Vector3 max)
        {
            ChainKind kind = run[i].Kind;
            Vector3 exit = FootOf(run, i, KnownExit) + new Vector3(0f, CampFloor(kind), 0f);
            float deep;
            float wall;
            FootEdge(run, i, out deep, out wall);
            min.y = Mathf.Min(min.y, exit.y - wall - 30.000002f - 20f);
            min.z = Mathf.Min(min.z, exit.z - deep - DescentFootOverlap - 25f);
            max.z = Mathf.Max(max.z, exit.z + 40f + DescentFootReach);
        }

        internal static bool CitadelOnCaldera(IList<ChainBlock> run, int i)
        {
            // True only for an unturned Citadel directly after a Caldera, both unmodded and solo;
            // an i of 0 or past the end gives false.
            return i > 0 && i < run.Count && run[i].Kind == ChainKind.Citadel && run[i - 1].Kind == ChainKind.Caldera
                && run[i - 1].Mod == null && run[i].Mod == null && IsSolo(run, i) && IsSolo(run, i - 1)
                && !run[i].Down;
        }

        /// <summary>
        /// Returns true with the solo spec's fine bounds, grown and turned as in BoundsOf, when
        /// both ends exist. Otherwise it falls back to BoundsOf and returns false, and CostOf then
        /// keeps the core.
        /// </summary>
        internal static bool FineBoundsOf(IList<ChainBlock> run, int i, out Vector3 min, out Vector3 max)
        {
            if (IsSolo(run, i))
            {
                FinalAscentSolo.Spec spec = FinalAscentSolo.Of(run[i].Kind);
                if (spec.FineMin.HasValue && spec.FineMax.HasValue)
                {
                    min = spec.FineMin.Value;
                    max = spec.FineMax.Value;
                    if (run[i].Scale != 0)
                    {
                        max = max + Vector3.Max(FinalAscentGrow.GrowthOf(run[i]), Vector3.zero);
                    }
                    if (run[i].Down)
                    {
                        Vector3 pivot = PivotOf(run[i].Kind);
                        Vector3 a = pivot + Turn(min - pivot);
                        Vector3 b = pivot + Turn(max - pivot);
                        min = Vector3.Min(a, b);
                        max = Vector3.Max(a, b);
                    }
                    return true;
                }
            }
            BoundsOf(run, i, out min, out max);
            return false;
        }

        internal static int ViewIdsOf(IList<ChainBlock> blocks)
        {
            // Starts at BaseViewIds, so a null or empty list returns that base alone.
            int ids = BaseViewIds;
            if (blocks != null)
            {
                for (int i = 0; i < blocks.Count; i++)
                {
                    // A solo block's spec count is used when it is zero or more; a negative count,
                    // or a non-solo block, falls back to the per-kind table.
                    int exact = IsSolo(blocks, i) ? FinalAscentSolo.Of(blocks[i].Kind).ViewIds : -1;
                    ids += exact >= 0 ? exact : ViewIdsOf(blocks[i]);
                    ids += GrownViewIds(blocks[i]);
                    // Each Down block adds 8, except a dome in the first position.
                    ids += blocks[i].Down && (!IsDome(blocks[i].Kind) || i != 0) ? 8 : 0;
                }
            }
            return ids;
        }

        /// <summary>
        /// Fixed per-kind counts. Shore depends on LavaVines and adds FlatViewIds when flat and
        /// unmodded, and the default covers every kind not listed.
        /// </summary>
        private static int ViewIdsOf(ChainBlock block)
        {
            switch (block.Kind)
            {
                case ChainKind.Shore:
                    return (LavaVines(block) ? 137 : 78) + (block.Flat && block.Mod == null ? FlatViewIds : 0);
                case ChainKind.Tropics:
                    return 163;
                case ChainKind.Roots:
                    return 295;
                case ChainKind.Alpine:
                    return 207;
                case ChainKind.Mesa:
                    return 274;
                case ChainKind.Caldera:
                    return 88;
                case ChainKind.Kiln:
                    return 16;
                case ChainKind.Gloom:
                    return 104;
                case ChainKind.Citadel:
                    return 622;
                default:
                    return 210;
            }
        }
    }
}
