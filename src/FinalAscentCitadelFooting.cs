/*
 * Builds the rock footing that carries a Solo Citadel. A signed field is sampled on a 4-unit grid
 * and marched into a top surface (submesh 0) plus an underside cap, rock-face columns and front
 * panels (submesh 1). Build picks one of four plans: first dome, lifted plain, caldera deck, or
 * swamp hill behind an earlier Citadel. It then finds a ground material from the slot's ground
 * source and sets the plan's relief. Next it runs Lay and stores the result in Plan.Laid before
 * dressing, because TopAt samples those laid triangles. Remember fills Births so that Shift can
 * later measure how far a root has moved.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent
{
    /// <summary>
    /// The stone beneath a Solo Citadel: one marched mesh whose top follows a height field and whose
    /// rim drops as a layered rock face, drawn with the ground material of the biome it stands on and
    /// dressed with boulders and big pieces from that biome.
    /// </summary>
    internal static class FinalAscentCitadelFooting
    {
        private const string Tag = "[FinalAscent]";
        internal const float Floor = 777.8f;
        /// <summary>
        /// Origin of the footing object before the slot shift. Lay stores every vertex as its
        /// position minus Arrival, and Build places the object at Arrival plus the shift, so
        /// absolute positions come back unchanged. Static readonly fields initialise in textual
        /// order, so RiseDrop and SummitEdge below can read it.
        /// </summary>
        internal static readonly Vector3 Arrival = new Vector3(LaneX, Floor, 1858f);
        /// <summary>
        /// Lane point on the FrontZ row, the first grid row of a first-dome footing.
        /// </summary>
        internal static readonly Vector3 Front = new Vector3(LaneX, Floor, FrontZ);

        /// <summary>
        /// Where a last descending Citadel's summit bridge lands: 26 past the (lowered) arrival,
        /// 1..3 into the stairs as the dome descent check wants (25..27), on the arrival's lane.
        /// The 1.5 rise onto the first steps is a guess.
        /// </summary>
        internal static readonly Vector3 SummitEdge = Arrival + new Vector3(0f, -1f + 1.5f, 26f);

        /// <summary>
        /// The clear-lip facet: every footing a last descending Citadel can get (the first and the
        /// lifted plain footing) starts in front of its summit edge, so the summit bridge lands on
        /// the stairs and not on footing rock. The report names the footing's start and the edge.
        /// </summary>
        internal static bool SummitClear(out string report)
        {
            // Plain ignores seed and hill when it sets Z0, so zeros are enough here. The first
            // plan starts at FrontZ 1854 and the lifted one at 1790.
            Plan first = Plain(0u, 0f, true), lifted = Plain(0u, 0f, false);
            float edge = SummitEdge.z;
            // The later of the two starts is the one that must clear the edge. With these
            // constants that is 1854, against an edge of 1858 + 26 = 1884.
            float start = Mathf.Max(first.Z0, lifted.Z0);
            report = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "footing starts at z {0:F1} (first) / {1:F1} (lifted), summit edge at z {2:F1}", first.Z0, lifted.Z0, edge);
            // At least one unit of clearance is required. 1854 < 1883 holds, so the check passes
            // while these constants stand.
            return start < edge - 1f;
        }
        /// <summary>
        /// x of the walking lane. Height, Field, Rough and the placement predicates all measure |x
        /// - LaneX| to keep rock and pieces off it.
        /// </summary>
        private const float LaneX = 7.2f;
        private const float FrontZ = 1854f;
        internal const float Lift = 10f;
        private const float RiseTop = 26f;
        private const float RiseRun = 40f;
        private const float RiseShelf = 12f;
        private const float RisePinch = 26f;
        private const int RiseRows = 16;
        /// <summary>
        /// Sized so that RiseBank's dip term, -RiseDrop * Smooth(behind / 40), comes to exactly -9
        /// at the arrival. There behind = 1880 - 1858 = 22, which feeds Smooth with 0.55 and
        /// cancels the divisor. This holds where the band term is zero.
        /// </summary>
        private static readonly float RiseDrop = 9f / FinalAscentSummitScree.Smooth((1880f - Arrival.z) / 40f);
        private const float SideRiseFrom = 24f;
        private const float SideRiseFade = 50f;
        private const float SideRiseLow = 1.5f;
        private const float SideRiseVar = 4f;
        private const float RiseDeep = 50f;
        private const float RiseLump = 0.9f;
        private const float RiseSwell = 4f;
        private const float RiseHold = 0.7f;
        private const uint RiseSalt = 7999973u;
        private const float DeckTuck = 2.5f;
        private const float DeckTuckNear = 0.25f;
        private const float DeckHalf = 253f;
        private const float DeckNarrow = 1964f;
        private const float DeckFaceCalm = 12f;
        private const float DeckRecover = 24f;
        private const float DeckRecoverPer = 2f;
        private const float DeckHornGrow = 24f;
        private const float DeckReliefIn = 8f;
        private const float DeckHollowFrom = 6f;
        private const float DeckHollowIn = 12f;
        private const float DeckLane = 8f;
        private const float DeckLaneBlend = 4f;
        private const float DeckSideFrom = 10f;
        private const float DeckSideIn = 16f;
        private const float DeckSideWander = 6f;
        private const float DeckSideWave = 41f;
        private const float DeckGloomUnder = 4f;
        private const float DeckX = 296f;
        /// <summary>
        /// Deck plans widen the grid to 148 cells starting at X0 -288.8, so x runs to 303.2. The
        /// default Plan grid is 114 cells from -216.8 to 239.2.
        /// </summary>
        private const int DeckNx = 148;
        private const float DeckRockClear = 6f;
        private const float DeckDecorOver = 0.25f;
        private const int RiseScree = 18;
        private const uint RiseScreeSalt = 377582u;
        private const float BankGrowFrom = 4f;
        private const float BankGrow = 22f;
        private const float SinkFrom = 6f;
        private const float SinkGrow = 14f;
        private const float CrownCalm = 4f;
        private const float CrownGrow = 16f;
        private const float FirstRelief = 0.7f;
        private const float NadirRelief = 0.6f;
        private const uint ReliefSalt = 5119805u;
        private const float CentreX = 7f;
        private const float CentreZ = 2094.8f;
        private const float BaseR = 184f;
        private const float Reach = 200f;
        private const float FrontHalf = 100f;
        private const float Hollow = 160f;
        private const float FrontDepth = 12f;
        private const float Bottom = 640f;
        private const float DepthBlend = 40f;
        private const float LipHeight = 8f;
        private const float LipWidth = 16f;
        private const float LipFrom = 1944f;
        private const float LipBlend = 40f;
        private const float HillShare = 0.25f;
        private const float HillScale = 48f;
        private const float FirstHalf = 200f;
        private const float FirstShare = 0.5f;
        private const float FirstLane = 14f;
        private const float FirstFlat = 24f;
        private const float PlateauWall = 141.4f;
        private const float PlateauMargin = 14f;
        private const float PlateauGrid = 4f;
        /// <summary>
        /// Grid step of the marched field. CornerX, CornerZ and TopAt use the literal 4, so those
        /// places must change together with this value.
        /// </summary>
        private const float Cell = 4f;
        /// <summary>
        /// Row count of a first-dome grid: 1854 + 118 × 4 = 2326. The lifted (1790 + 134 × 4), hill
        /// (1774 + 138 × 4) and deck plans end on the same far edge.
        /// </summary>
        private const int Nz = 118;
        private const float Wobble = 16f;
        private const float WobbleScale = 64f;
        private const float WobbleFine = 4f;
        private const float WobbleFineScale = 15f;
        private const float WobbleFrom = 24f;
        private const float WobbleFade = 40f;
        private const uint WobbleSalt = 6949350u;
        private const float Q = 16f;
        private const float Edge = 0.5f;
        /// <summary>
        /// Lay pushes every sampled field value at least this far from zero. Corners therefore
        /// never sit on the surface, and Crossing's divisor is at least 1.2 in size, so crossings
        /// stay inside their edges.
        /// </summary>
        private const float Tol = 0.6f;
        /// <summary>
        /// Rows below the brink in each rock-face column, so a column holds Levels + 1 = 23 points.
        /// Row 0 is the top brink and row Levels meets the underside.
        /// </summary>
        private const int Levels = 22;
        /// <summary>
        /// RowDepth spreads the first 16 rows evenly over the top zone. That zone is 21 deep or 60
        /// % of the face, whichever is less, and the remaining rows take the rest of the drop.
        /// </summary>
        private const int TopRows = 16;
        private const float TopZone = 21f;
        private const float TopShare = 0.6f;
        /// <summary>
        /// Rock-face noise in MakeColumn. Rock and Grain scale smooth noise taken along the brink
        /// and down the face; Plate and Rib add plated and ribbed relief. Each layer has its own
        /// salt below so the layers do not line up.
        /// </summary>
        private const float Rock = 1.5f;
        private const float RockAlong = 14f;
        private const float RockHigh = 9f;
        private const float Grain = 0.8f;
        private const float GrainAlong = 5f;
        private const float GrainHigh = 3.5f;
        private const float PlateAlong = 11f;
        private const float PlateHigh = 8f;
        private const float Plate = 2.2f;
        private const float PlateTilt = 0.16f;
        private const float PlateSeam = 0.08f;
        private const float Rib = 1.6f;
        private const float RibAlong = 12f;
        private const float RibHigh = 20f;
        private const float Blend = 6f;
        private const float Tail = 8f;
        private const float LeanTop = 0.3f;
        private const float LeanMost = 6f;
        /// <summary>
        /// Terrace height used by Steps. The terrace count is scaled by LeanTop × Band = 2.1 and
        /// capped at LeanMost 6, so deep rows step outward by at most 6.
        /// </summary>
        private const float Band = 7f;
        private const float BandShift = 0.6f;
        private const float BandAlong = 40f;
        /// <summary>
        /// Top-edge shaping in MakeColumn. RockTop and TopJag swing the brink outward by noise
        /// along it, and CrestDrop lowers the brink where the crest plate rises.
        /// </summary>
        private const float RockTop = 1.4f;
        private const float TopJag = 0.8f;
        private const float TopJagAlong = 4.5f;
        private const float CrestDrop = 1.8f;
        private const float CrestAlong = 9f;
        private const uint TopSalt = 5369127u;
        private const uint FaceSalt = 2442740u;
        private const uint GrainSalt = 10368889u;
        private const uint PlateSalt = 8342140u;
        private const uint RibSalt = 1418467u;
        private const uint BandSalt = 3906250u;
        private const uint JagSalt = 7114388u;
        private const uint CrestSalt = 3087117u;
        /// <summary>
        /// Fades for the plain footing. Wobble comes in from 6 past FrontZ over 18, extra underside
        /// depth from 4 past FrontZ over 36. FrontCalm and FrontFade hold the rock-face swag back
        /// near the front row.
        /// </summary>
        private const float SideFrom = 6f;
        private const float SideFade = 18f;
        private const float SideDeep = 0.3f;
        private const float SideDeepFrom = 4f;
        private const float SideRun = 36f;
        private const float FrontCalm = 2f;
        private const float FrontFade = 14f;
        private const float Junction = 12f;
        /// <summary>
        /// Unfold lets two neighbouring columns come no closer at any level than a quarter of their
        /// spacing at the brink.
        /// </summary>
        private const float Keep = 0.25f;
        private const int UnfoldPasses = 6;
        /// <summary>
        /// Brink boulders: at most 36, spaced 22 to 44 along the brink, radius 1.8 to 5.5. Each is
        /// pushed inward by 25 to 70 % of its radius and sunk by 30 to 50 % of its scaled height.
        /// </summary>
        private const int BoulderMost = 36;
        private const float BoulderGapMin = 22f;
        private const float BoulderGapMax = 44f;
        private const float BoulderRMin = 1.8f;
        private const float BoulderRMax = 5.5f;
        private const float BoulderInsetMin = 0.25f;
        private const float BoulderInsetMax = 0.7f;
        private const float BoulderSinkMin = 0.3f;
        private const float BoulderSinkMax = 0.5f;
        private const float BoulderFront = 18f;
        private const uint BoulderSalt = 12679891u;
        /// <summary>
        /// Tower centre and crenel height for a Citadel at zero relative offset. HillPlan subtracts
        /// the measured delta to the Citadel before, which places that tower and its crenels in
        /// this footing's frame.
        /// </summary>
        private const float TowerX = 7f;
        private const float TowerZ = 2092.5f;
        private const float CrownIn = 123f;
        /// <summary>
        /// The hill bank starts climbing BankFoot out from the earlier tower. Bank then raises the
        /// top from that Citadel's crenel height up to Floor over plan.Run.
        /// </summary>
        private const float BankFoot = 127.5f;
        private const float CrenelTuck = 1183.1f;
        private const float BankNear = 36f;
        private const float BankJoin = 8f;
        /// <summary>
        /// Bank's run varies along x between 80 % and 100 % of plan.Run, and BankBump adds a hump
        /// that is zero at both ends of the slope.
        /// </summary>
        private const float RunLeast = 0.8f;
        private const float RunScale = 22f;
        private const float BankBump = 0.8f;
        private const float BankBumpScale = 28f;
        private const uint RunSalt = 3960563u;
        private const uint BumpSalt = 10833909u;
        /// <summary>
        /// Hill underside: it stays at UnderNear (shifted by delta.y) out to 133 from the tower.
        /// Beyond that it falls 1.5 per unit outward until it reaches Bottom.
        /// </summary>
        private const float UnderNear = 1155f;
        private const float UnderFrom = 133f;
        private const float UnderSlope = 1.5f;
        private const int HillRows = 20;
        /// <summary>
        /// SwampLooks matches these names exactly against prefab names found under the Citadel's
        /// root, with no name cleanup.
        /// </summary>
        private static readonly string[] HillRocks = { "RockFinalSmall", "RockFinal", "Rock_Lil.002", "Rock_Round.016" };
        private static readonly string[] HillReeds = { "Reed bundle" };
        private static readonly string[] HillCattails = { "Cattail Bunch" };
        private static readonly string[] HillLeaves = { "VenusLeaves" };
        /// <summary>
        /// Scale applied to a look's measured size before it is placed, so reeds come out smaller
        /// than their prefab and cattails larger.
        /// </summary>
        private const float ReedScale = 0.78f;
        private const float CattailScale = 1.2f;
        private const float LeafScale = 1f;
        private const string HillRockPaint = "M_SwampRock_Swampy_2";
        private const string HillRockName = "FA_FootingRock";
        /// <summary>
        /// Bank rocks, and brink rocks in front of z 1858, stay this far off the lane after
        /// subtracting their radius.
        /// </summary>
        private const float HillLane = 6f;
        /// <summary>
        /// Target counts passed to FinalAscentExitLip.Place for the hill's bank rocks, reeds,
        /// cattails and leaves.
        /// </summary>
        private const int HillBankRocks = 7;
        private const int HillReedWant = 3;
        private const int HillCattailWant = 4;
        private const int HillLeafWant = 8;
        private const uint HillRockSalt = 373221u;
        private const uint HillReedSalt = 192013u;
        private const uint HillCattailSalt = 13268749u;
        private const uint HillLeafSalt = 125685u;
        /// <summary>
        /// Keyed by chain index. Each entry holds the root seen by Remember and that root's
        /// position at the time, which Shift compares with the current position.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<GameObject, Vector3>> Births = new Dictionary<int, KeyValuePair<GameObject, Vector3>>();

        /// <summary>Forgets the remembered births whose root is gone; returns how many.</summary>
        internal static int PruneBirths()
        {
            // Slots are gathered first and removed afterwards, because removing entries from a
            // Dictionary while enumerating it throws.
            var dead = new List<int>();
            foreach (var birth in Births)
                if (birth.Value.Key == null) dead.Add(birth.Key);
            foreach (int slot in dead) Births.Remove(slot);
            return dead.Count;
        }
        /// <summary>
        /// Decor keeps 18 off the lane, 2 inside the footing edge, and stays 187 clear of the
        /// centre in Decor's Free test.
        /// </summary>
        private const float DecorLane = 18f;
        private const float DecorBase = 3f;
        private const float DecorEdge = 2f;
        private const float DecorOverEdge = 1f;
        private const string BigTowerName = "FA_FootingTower";
        private const string BigRockName = "FA_FootingBoulder";
        /// <summary>
        /// Biome kits for BigPieces. Towers and Rocks list plain prefab names matched in BigLooks,
        /// HMin and HMax bound a tower's drawn height, and the paint names, where given, replace
        /// the pieces' materials. Kits with no Towers, such as ice, jungle and forest, yield rock
        /// pieces only.
        /// </summary>
        private static readonly BigKit LavaKit = new BigKit
        {
            Towers = new[] { "LavaPillar", "LavaPillar2", "LavaPillar_Tall" },
            TowerPaint = "M_Rock_Volcano",
            HMin = 16f,
            HMax = 30f,
            Rocks = new[] { "Rock_Lil.002" },
            RockPaint = "M_Rock_Volcano"
        };
        private static readonly BigKit DesertKit = new BigKit
        {
            Towers = new[] { "Desert_Rock 2", "Desert_Rock 7", "Desert_Rock 8", "Desert_Rock 9", "Desert_Rock 10", "Desert_Rock 11", "Desert_Rock 13" },
            OnPivot = true,
            HMin = 15f,
            HMax = 30f,
            Rocks = new[] { "Desert_Rock 1", "Desert_Rock 5", "Desert_Rock 6" },
            RockPaint = "M_DesertSand"
        };
        private static readonly BigKit IceKit = new BigKit
        {
            Rocks = new[] { "Rock_Plat", "Bl_Rock39" },
            RockPaint = "M_Rock_ice"
        };
        private static readonly BigKit JungleKit = new BigKit
        {
            Rocks = new[] { "RockFinal" },
            RockPaint = "M_Rock"
        };
        private static readonly BigKit ForestKit = new BigKit
        {
            Rocks = new[] { "Rock_Lil.001" }
        };
        private static readonly BigKit BeachKit = new BigKit
        {
            Towers = new[] { "Basalt Column Fixed Variant" },
            HMin = 13f,
            HMax = 20f,
            Rocks = new[] { "Basalt Cluster", "Basalt Cluster 02" }
        };
        private static readonly BigKit SwampKit = new BigKit
        {
            Towers = new[] { "Basalt Column Fixed Variant" },
            TowerPaint = "M_SwampRock_Swampy_1",
            HMin = 13f,
            HMax = 20f,
            Rocks = new[] { "RockFinal", "Rock_Round.016" },
            RockPaint = HillRockPaint
        };
        /// <summary>
        /// PlanBig tries 4 groups, alternating left and right of the lane, with 64 candidate leads
        /// each and at most 8 pieces overall. Leads must be at least 50 apart. A lead stays alone
        /// when its roll is below 0.35, takes one follower below 0.8, and otherwise two.
        /// </summary>
        private const int BigGroups = 4;
        private const int BigTries = 64;
        private const int BigMost = 8;
        private const float BigGap = 50f;
        private const float BigAlone = 0.35f;
        private const float BigPair = 0.8f;
        private const int BigMemberTries = 8;
        private const float BigFollowTall = 0.5f;
        private const float BigFollowMin = 0.5f;
        private const float BigFollowMax = 0.8f;
        /// <summary>
        /// A follower sits 0.95 to 1.5 times the sum of its and its lead's radii away from the
        /// lead.
        /// </summary>
        private const float BigNear = 0.95f;
        private const float BigFar = 1.5f;
        /// <summary>
        /// BigFree's limits: 26 off the lane, 189 clear of the centre, within 256 of it, and 3
        /// inside the footing edge. Deck plans add 12 behind the join. Ground under a piece may
        /// vary by at most 1.5 + 0.35 r.
        /// </summary>
        private const float BigLane = 26f;
        private const float BigBase = 5f;
        private const float BigEdge = 3f;
        private const float BigOut = 256f;
        private const float BigFront = 4f;
        private const float BigCrown = 10f;
        private const float BigJoin = 12f;
        private const float BigRise = 1.5f;
        private const float BigSlope = 0.35f;
        /// <summary>
        /// BigScale caps a tower's world radius at 9 and a rock's world height at 18. Rock radii
        /// are drawn between 5 and 9 before the share is applied.
        /// </summary>
        private const float TowerRCap = 9f;
        private const float RockRMin = 5f;
        private const float RockRMax = 9f;
        private const float RockTallCap = 18f;
        /// <summary>
        /// Every big piece sinks at least 0.3. Towers sink a further 4 to 8 % of their shown
        /// height, rocks 25 to 40 % of their scaled height.
        /// </summary>
        private const float BigSeat = 0.3f;
        private const float TowerSinkMin = 0.04f;
        private const float TowerSinkMax = 0.08f;
        private const float RockSinkMin = 0.25f;
        private const float RockSinkMax = 0.4f;
        private const float TowerTilt = 2.5f;
        private const float RockTilt = 10f;
        private const uint BigSalt = 7398309u;
        private const uint BigMemberSalt = 4078336u;
        /// <summary>
        /// Eight unit directions. BigGround samples them at one, two and three thirds of the
        /// radius, giving 24 points plus the centre.
        /// </summary>
        private static readonly Vector2[] BigRing =
        {
            new Vector2(1f, 0f), new Vector2(-1f, 0f), new Vector2(0f, 1f), new Vector2(0f, -1f),
            new Vector2(0.70710677f, 0.70710677f), new Vector2(-0.70710677f, 0.70710677f),
            new Vector2(0.70710677f, -0.70710677f), new Vector2(-0.70710677f, -0.70710677f)
        };

        /// <summary>
        /// Per-look placement data from BigLooks: the rotation the spawner fit gave the prefab, and
        /// the material to repaint it with (null keeps its own).
        /// </summary>
        private sealed class BigTemplate
        {
            internal Quaternion Turn;
            internal Material Paint;
        }

        /// <summary>
        /// Layout choice for one footing. The factories Plain, DeckPlan and HillPlan each set
        /// exactly one of First, Lifted, Deck or Roof, and Field, Height, Underside and the
        /// dressing code branch on that flag.
        /// </summary>
        private sealed class Plan
        {
            /// <summary>
            /// Default grid of 114 cells from x -216.8. Deck plans replace both fields with a wider
            /// grid.
            /// </summary>
            internal float X0 = -216.8f;
            internal int Nx = 114;
            internal float Z0;
            internal int Rows;
            internal uint Seed;
            /// <summary>
            /// Hill amplitude from the start style. Height scales it by FirstShare or HillShare
            /// before adding it as noise.
            /// </summary>
            internal float Hill;
            internal bool First;
            /// <summary>
            /// Roof marks the swamp hill laid behind an earlier Citadel, with its bank sloping down
            /// to that Citadel's crenels.
            /// </summary>
            internal bool Roof;
            internal bool Lifted;
            internal bool Deck;
            /// <summary>
            /// Caldera lip geometry, set for deck plans only. Its Front, Back, Lip and height
            /// functions take lip coordinates, so callers add ToLip first.
            /// </summary>
            internal FinalAscentSolo.CalderaJoin Join;
            /// <summary>
            /// Offset from footing coordinates to the lip's frame: a footing point (x, z) is (x +
            /// ToLip.x, z + ToLip.z) in lip terms.
            /// </summary>
            internal Vector3 ToLip;
            /// <summary>
            /// Deck top height in footing terms: the join's deck height minus ToLip.y.
            /// </summary>
            internal float DeckFloor;
            /// <summary>
            /// Lip centre x in footing terms, where lip x is zero. DeckStrip centres the strip here
            /// at the front and slides it to the lane by CentreZ.
            /// </summary>
            internal float LipCentre;
            internal float NarrowFrom;
            internal float TowerX;
            internal float TowerZ;
            /// <summary>
            /// Height of the earlier Citadel's crenels in this frame. Rise = Floor - Base is how
            /// far the bank climbs.
            /// </summary>
            internal float Base;
            internal float Rise;
            /// <summary>
            /// Length of the bank slope beyond BankFoot, measured from the earlier tower to the
            /// lane point on the FrontZ row.
            /// </summary>
            internal float Run;
            internal float UnderNear;
            /// <summary>
            /// Set by Build before Lay, because Height reads it through Rough. With null, Rough
            /// adds nothing.
            /// </summary>
            internal FinalAscentFillRelief Relief;
            /// <summary>
            /// The shape Lay produced. Until it is set, TopAt falls back to interpolating Height on
            /// the grid; after it, TopAt reads the laid top triangles.
            /// </summary>
            internal Shape Laid;
            /// <summary>
            /// Cached delegate for TopAt's grid fallback, created on first use.
            /// </summary>
            internal Func<float, float, float> Corner;
        }

        /// <summary>
        /// Mesh data from Lay, stored relative to Arrival. Top holds submesh 0; Rest holds the cap,
        /// rock face and front panels. Brink, Out, Along and Run are parallel lists with one entry
        /// per rock-face column.
        /// </summary>
        private sealed class Shape
        {
            /// <summary>
            /// Counters reported in Build's log line and folded into Print.
            /// </summary>
            internal int TopCells;
            internal int CapCells;
            internal int Columns;
            internal int Chains;
            internal int Fronts;
            /// <summary>
            /// Fingerprint folded from every vertex position at 1/16 resolution and from the
            /// counts. Dressing keeps folding into it, so identical layouts log identical prints.
            /// </summary>
            internal uint Print;
            internal readonly List<Vector3> Verts = new List<Vector3>();
            internal readonly List<Vector3> Normals = new List<Vector3>();
            internal readonly List<Vector2> Uv = new List<Vector2>();
            internal readonly List<int> Top = new List<int>();
            internal readonly List<int> Rest = new List<int>();
            /// <summary>
            /// Brink is each column's top point in x and z, and Out is its outward direction. Along
            /// is the distance along its chain, restarting at zero per chain, and Run is its chain
            /// index.
            /// </summary>
            internal readonly List<Vector2> Brink = new List<Vector2>();
            internal readonly List<Vector2> Out = new List<Vector2>();
            internal readonly List<float> Along = new List<float>();
            internal readonly List<int> Run = new List<int>();
            /// <summary>
            /// Maps CellKey(cx, cz) to the starting indices in Top of that cell's top triangles, so
            /// TopAt only tests nearby triangles.
            /// </summary>
            internal readonly Dictionary<int, List<int>> ByCell = new Dictionary<int, List<int>>();
        }

        private sealed class BigKit
        {
            internal string[] Towers;
            internal string TowerPaint;
            internal float HMin;
            internal float HMax;
            internal bool OnPivot;
            internal string[] Rocks;
            internal string RockPaint;
        }

        /// <summary>
        /// A planned big piece: centre, world radius, the roll that picks its look and sizes it,
        /// tower or rock, and the size share of a lead (1) or follower (0.5 to 0.8).
        /// </summary>
        private struct BigPiece
        {
            internal float X;
            internal float Z;
            internal float R;
            internal uint Roll;
            internal bool Tall;
            internal float Share;
        }

        /// <summary>
        /// One rock-face column below a crossing of the field's zero line.
        /// </summary>
        private struct Column
        {
            /// <summary>
            /// Rows[0] is the brink top and Rows[Levels] the bottom. Each row is pushed out along
            /// Out by the matching Off entry.
            /// </summary>
            internal Vector3[] Rows;
            internal Vector2 Out;
            internal float Along;
            internal Vector2 At;
            /// <summary>
            /// Outward offset per row. Unfold may shrink these and then rebuilds Rows from At, Out
            /// and Off.
            /// </summary>
            internal float[] Off;
        }

        /// <summary>
        /// Called with a freshly placed root, so a later Build can tell from Shift how far that
        /// root has since moved.
        /// </summary>
        internal static void Remember(ChainInstance place)
        {
            if (place.Root != null)
                Births[place.Index] = new KeyValuePair<GameObject, Vector3>(place.Root, place.Root.transform.position);
        }

        /// <summary>
        /// Lowest top height of this slot's footing. Out-of-range slots and the first dome give
        /// Floor, and a deck slot gives its own level. After another Citadel it is the crenel
        /// height the hill bank reaches down to, limited to Floor.
        /// </summary>
        internal static float GroundLow(ChainInstance place)
        {
            var chains = FinalAscentChain.Instances;
            if (place.Index <= 0 || place.Index >= chains.Count || FinalAscentSolo.FirstDome(place)) return Floor;
            if (OnCalderaDeck(place)) return 733.8f;
            if (chains[place.Index - 1].Kind != ChainKind.Citadel) return 767.8f;
            ChainInstance before = chains[place.Index - 1];
            // Mirrors HillPlan's Base. With a rise of 410 between the two Citadels: 1183.1 - 410 =
            // 773.1, which is below Floor and returned as is.
            return Mathf.Min(Floor, CrenelTuck - Sixteenth(place.Offset.y - before.Offset.y - FinalAscentGrow.Back(before).y));
        }

        /// <summary>
        /// True for a vanilla Solo slot that directly follows a vanilla Solo Caldera, the case
        /// whose footing meets the caldera lip's deck.
        /// </summary>
        internal static bool OnCalderaDeck(ChainInstance place)
        {
            var chains = FinalAscentChain.Instances;
            if (place == null || place.Index <= 0 || place.Index >= chains.Count || !place.Solo || place.ModId != null) return false;
            ChainInstance before = chains[place.Index - 1];
            return before.Kind == ChainKind.Caldera && before.Solo && before.ModId == null;
        }

        internal static void Build(ChainInstance place)
        {
            if (place.Root == null)
            {
                Plugin.Log.LogWarning(string.Format("{0} Solo Citadel slot {1}: no root - no footing.", Tag, place.Index + 1));
                return;
            }
            // The footing hangs under the "Gloom Temple" child when there is one, otherwise under
            // the root. Either way Build sets its position in world space.
            Transform temple = place.Root.transform.Find("Gloom Temple");
            Transform parent = temple != null ? temple : place.Root.transform;
            // Shift: the measured root movement when Births has this root, else the planned
            // offset.
            Vector3 shift = Shift(place);
            bool first = FinalAscentSolo.FirstDome(place);
            // The global seed is mixed with a per-slot hash, so a slot gets the same shape and
            // dressing on every build with that seed.
            uint seed = (uint)(FinalAscent.Seed ^ FinalAscentGeneration.StableHash("footing|" + place.Index.ToString() + "|Citadel"));
            ChainKind kind;
            Material ground;
            string from;
            Source(place, out kind, out ground, out from);
            // Hill amplitude comes from the first dome's own start style, from the plain relief
            // for Kiln or Citadel ground, and otherwise from the ground kind's style.
            float hill = first ? FinalAscentStartStyles.Of(place).Relief.Hill
                : kind == ChainKind.Kiln || kind == ChainKind.Citadel ? FinalAscentStartStyles.PlainRelief.Hill
                : FinalAscentStartStyles.Of(kind).Relief.Hill;
            Plan plan = null;
            string tower = null;
            // A swamp hill needs Citadel ground, and Hill also requires the previous chain
            // instance to be a Citadel; otherwise it returns null and plan stays null.
            if (!first && kind == ChainKind.Citadel) plan = Hill(place, seed, hill, out tower);
            if (plan != null) SwampGround(place, ref ground, ref from);
            // The caldera join is looked up only when neither the first dome nor a hill applies. A
            // null join leaves the plain plan.
            FinalAscentSolo.CalderaJoin join = first || plan != null ? null : FinalAscentSolo.CalderaJoinOf(place);
            if (join != null) plan = DeckPlan(seed, hill, join, ToLip(place, shift));
            // Fallback when the ground source gave nothing: the largest terrain-layer material of
            // the slot's own terrain, then map-layer material under its root.
            if (ground == null)
            {
                ground = Largest(place.Terrain, FinalAscentGapFill.TerrainLayer) ?? Largest(place.Root, FinalAscentGapFill.MapLayer);
                from = "own temple stone";
            }
            // The first dome replaces the material with the start plateau's when found, and warns
            // if the plateau reaches past the footing strip.
            if (first)
            {
                StartGround(place, ref ground, ref from);
                CheckStrip(place, shift);
            }
            if (ground == null)
            {
                Plugin.Log.LogWarning(string.Format("{0} Solo Citadel slot {1}: no ground material anywhere - no footing.", Tag, place.Index + 1));
                return;
            }
            // Submesh 1 (cap, rock face, front panels) uses the same material as the top.
            Material rest = ground;
            plan = plan ?? Plain(seed, hill, first);
            // Relief must exist before Lay, because every Height sample Lay takes reads it through
            // Rough.
            plan.Relief = ReliefOf(place, plan, kind);
            // Laid is stored right away so the dressing below samples the actual triangles, not
            // the interpolated grid.
            Shape shape = Lay(plan);
            plan.Laid = shape;
            string name = "FA_CitadelFooting" + (place.Copy > 0 ? "~" + (place.Copy + 1).ToString() : "");
            // 32-bit indices keep vertex counts past 65535 addressable.
            var mesh = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(shape.Verts);
            mesh.SetNormals(shape.Normals);
            mesh.SetUVs(0, shape.Uv);
            // Two submeshes line up with the two-entry material array set below.
            mesh.subMeshCount = 2;
            mesh.SetTriangles(shape.Top, 0);
            mesh.SetTriangles(shape.Rest, 1);
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            // Passing false keeps the mesh readable after upload.
            mesh.UploadMeshData(false);
            var footing = new GameObject(name) { layer = FinalAscentGapFill.TerrainLayer };
            footing.transform.SetParent(parent, false);
            footing.transform.SetAsLastSibling();
            // Identity world rotation plus verts stored relative to Arrival puts every vertex at
            // its planned position plus shift. A scaled parent would still distort it, which the
            // next check reports.
            footing.transform.SetPositionAndRotation(Arrival + shift, Quaternion.identity);
            if ((footing.transform.lossyScale - Vector3.one).sqrMagnitude > 1e-06f)
                Plugin.Log.LogWarning(string.Format("{0} Solo Citadel slot {1}: footing parent is scaled {2} - shape distorted.", Tag, place.Index + 1, footing.transform.lossyScale));
            footing.AddComponent<MeshFilter>().sharedMesh = mesh;
            footing.AddComponent<MeshRenderer>().sharedMaterials = new[] { ground, rest };
            footing.AddComponent<MeshCollider>().sharedMesh = mesh;
            uint print = shape.Print;
            string dressed;
            // Dressing failures are caught so the footing mesh and collider stay. The exception
            // message goes into the log line instead of a count.
            try
            {
                // Swamp hills use DressHill, other plans Dress. print is threaded through the
                // placements so the logged print covers the pieces too.
                dressed = plan.Roof ? DressHill(place, footing.transform, shift, shape, plan, ref print) : Dress(place, plan, footing.transform, shift, shape, ref print);
            }
            catch (Exception e)
            {
                dressed = "no boulders (" + e.Message + ")";
            }
            // Pushes the new transforms to physics right away, so colliders added here are where
            // the placements put them.
            Physics.SyncTransforms();
            int triangles = (shape.Top.Count + shape.Rest.Count) / 3;
            string described = plan.Roof
                ? string.Format("a swamp hill behind slot {0} ({1}, {2}), {3}", place.Index, ground.name, from, tower)
                : string.Format("{0} ground ({1}, {2})", kind, ground.name, from);
            Plugin.Log.LogInfo(string.Format("{0} Solo Citadel slot {1}: footing{2} on {3}, top ", Tag, place.Index + 1, first ? " under the start" : "", described)
                + string.Format("{0:F1}{1}", (plan.Deck ? plan.DeckFloor : Floor) + shift.y,
                    plan.Lifted ? string.Format(" over a front bank from {0:F1}", Floor - RiseDrop + shift.y) : "")
                + (plan.Deck ? string.Format(" level with the lip's deck, rising out of it from z {0:F1}", plan.Join.FrontMin - plan.ToLip.z + shift.z) : "")
                + " with " + string.Format("{0} relief, front z {1:F1}, {2} top cells, {3} underside cells, ",
                    plan.Relief.Kind.ToString().ToLowerInvariant(), FrontZ + shift.z, shape.TopCells, shape.CapCells)
                + string.Format("rock face of {0} columns in {1} run(s), {2} front panels, {3} triangles, {4}, ",
                    shape.Columns, shape.Chains, shape.Fronts, triangles, dressed)
                + string.Format("print {0:X8}.", print));
            // Non-first footings also get lip decor, laid after the boulders so Decor can see the
            // "Dressing" holder.
            if (!plan.First) Decor(place, plan, footing.transform, shift);
        }

        /// <summary>
        /// Offset from this footing's frame to the previous instance's lip frame, passed through
        /// FinalAscentExitLip.Snap.
        /// </summary>
        private static Vector3 ToLip(ChainInstance place, Vector3 shift)
        {
            Vector3 frame = FinalAscentGrow.Frame(FinalAscentChain.Instances[place.Index - 1]);
            return FinalAscentExitLip.Snap(shift - frame);
        }

        /// <summary>
        /// Measures the real displacement when Births remembers this very root. A different or
        /// missing root falls back to the planned offset.
        /// </summary>
        private static Vector3 Shift(ChainInstance place)
        {
            KeyValuePair<GameObject, Vector3> birth;
            if (Births.TryGetValue(place.Index, out birth) && birth.Key == place.Root)
            {
                Vector3 moved = place.Root.transform.position - birth.Value;
                // Only logs when the measured move and the plan differ by more than 0.1; the
                // measured value is used either way.
                if ((moved - place.Offset).sqrMagnitude > 0.01f)
                    Plugin.Detail(string.Format("{0} Solo Citadel slot {1}: root moved {2}, plan offset ", Tag, place.Index + 1, FinalAscentBuilder.Fmt(moved))
                        + FinalAscentBuilder.Fmt(place.Offset) + ".");
                return moved;
            }
            return place.Offset;
        }

        /// <summary>
        /// Plans the swamp hill behind the previous Citadel. delta is this slot's offset from that
        /// Citadel after its Back step, measured between the two "Gloom Temple" transforms when
        /// both exist and are distinct, else taken from plan offsets.
        /// </summary>
        private static Plan Hill(ChainInstance place, uint seed, float hill, out string tower)
        {
            tower = null;
            ChainInstance before = place.Index > 0 ? FinalAscentChain.Instances[place.Index - 1] : null;
            if (before == null || before.Kind != ChainKind.Citadel) return null;
            Vector3 back = FinalAscentGrow.Back(before);
            Vector3 planned = place.Offset - before.Offset - back;
            Transform own = place.Root != null ? place.Root.transform.Find("Gloom Temple") : null;
            Transform theirs = before.Root != null ? before.Root.transform.Find("Gloom Temple") : null;
            Vector3 delta = planned;
            string source = "plan offsets";
            if (own != null && theirs != null && own != theirs)
            {
                delta = own.position - theirs.position - back;
                source = "towers";
                // Towers more than 0.5 from the plan are reported, and the hill still follows the
                // towers.
                if ((delta - planned).sqrMagnitude > 0.25f)
                    Plugin.Log.LogWarning(string.Format("{0} Solo Citadel slot {1}: tower before at {2} ", Tag, place.Index + 1, FinalAscentBuilder.Fmt(delta))
                        + "relative, plan says " + FinalAscentBuilder.Fmt(planned) + " - the bank follows the towers.");
            }
            // delta is snapped to 1/16 per axis so the bank lines up with Sixteenth-rounded
            // heights.
            delta = new Vector3(Sixteenth(delta.x), Sixteenth(delta.y), Sixteenth(delta.z));
            Plan plan = HillPlan(seed, hill, delta);
            // Out-of-range banks are only reported. With delta (0, 410, 83) Rise is 777.8 - 773.1
            // = 4.7 and Run is about 238.5 - 83 - 127.5 = 28, the planned bank.
            if (plan.Run < 20f || plan.Run > 36f || plan.Rise < 2f || plan.Rise > 8f)
                Plugin.Log.LogWarning(string.Format("{0} Solo Citadel slot {1}: bank of {2:F1} over {3:F1} - not the planned ", Tag, place.Index + 1, plan.Rise, plan.Run)
                    + "4.7 over 28, the hill is laid anyway.");
            tower = string.Format("bank from the crenels at {0:F1} up {1:F1} over {2:F1} ", CrenelTuck - delta.y + place.Offset.y, plan.Rise, plan.Run)
                + "(tower before at " + FinalAscentBuilder.Fmt(delta) + " relative, from the " + source + ")";
            return plan;
        }

        /// <summary>
        /// Reads kind and material from the chain instance FinalAscentSolo.GroundPlace names, which
        /// can differ from the previous slot.
        /// </summary>
        private static void Source(ChainInstance place, out ChainKind kind, out Material ground, out string from)
        {
            ChainInstance source = FinalAscentChain.Instances[FinalAscentSolo.GroundPlace(place.Index)];
            kind = source.Kind;
            ground = null;
            from = "ground";
            int terrain = FinalAscentGapFill.TerrainLayer;
            int map = FinalAscentGapFill.MapLayer;
            // Kind-specific sources come first: the nadir walkway stone, the volcano cone, or the
            // caldera lip (then its map-layer rock). Citadel ground only renames the source and
            // leaves the search below.
            switch (kind)
            {
                case ChainKind.Nadir:
                    ground = FinalAscentNadirBlock.StoneOf(source.Root);
                    from = "walkway";
                    break;
                case ChainKind.Kiln:
                    ground = Largest(Child(source.Root, "VolcanoModel"), terrain);
                    from = "cone";
                    break;
                case ChainKind.Caldera:
                    ground = Lip(source.Root);
                    from = "lip";
                    if (ground == null)
                    {
                        ground = Largest(source.Terrain, map);
                        from = "rock";
                    }
                    break;
                case ChainKind.Citadel:
                    from = "roof stone";
                    break;
            }
            // Generic fallbacks in order: the source's terrain layer, its map layer, its vanilla
            // object's terrain layer, then anything on the terrain layer under its root.
            if (ground == null)
                ground = Largest(source.Terrain, terrain) ?? Largest(source.Terrain, map) ?? Largest(source.Vanilla, terrain) ?? Largest(source.Root, terrain);
        }

        /// <summary>
        /// Builds the relief that Height adds through Rough, salted from the plan seed so it
        /// repeats with the shape.
        /// </summary>
        private static FinalAscentFillRelief ReliefOf(ChainInstance place, Plan plan, ChainKind kind)
        {
            uint salt = plan.Seed ^ ReliefSalt;
            // The first dome and the swamp hill take swamp relief with no hill or roughness terms.
            // The first dome is scaled to 0.7, the hill to 1.
            if (plan.First || plan.Roof)
                return new FinalAscentFillRelief(FinalAscentFillRelief.Ground.Swamp, salt, plan.First ? FirstRelief : 1f, 0f, 0f);
            ChainInstance source = FinalAscentChain.Instances[FinalAscentSolo.GroundPlace(place.Index)];
            StartRelief relief = kind == ChainKind.Kiln || kind == ChainKind.Citadel
                ? FinalAscentStartStyles.PlainRelief
                : FinalAscentStartStyles.Of(kind).Relief;
            // Modded ground takes hill relief. Otherwise the relief follows the ground kind, with
            // Nadir ground scaled to 0.6.
            return new FinalAscentFillRelief(source.ModId != null ? FinalAscentFillRelief.Ground.Hills : FinalAscentFillRelief.GroundOf(kind),
                salt, kind == ChainKind.Nadir ? NadirRelief : 1f, relief.Hill, relief.Rough);
        }

        /// <summary>
        /// Looks up the start-ground material named for this slot's kind under its root. When it is
        /// missing the current material stays and a warning names both.
        /// </summary>
        private static void StartGround(ChainInstance place, ref Material ground, ref string from)
        {
            string wanted = FinalAscentSolo.Of(place.Kind).StartGround;
            Material found = FinalAscentSolo.MaterialUnder(place.Root, wanted);
            if (found != null)
            {
                ground = found;
                from = "start plateau";
                return;
            }
            Plugin.Log.LogWarning(string.Format("{0} Solo Citadel slot {1}: start ground '{2}' not found under the root - the ", Tag, place.Index + 1, wanted ?? "-")
                + "footing keeps " + (ground != null ? ground.name : "no material") + " (" + from + ").");
        }

        /// <summary>
        /// Same lookup as StartGround for the swamp hill, differing only in the labels written to
        /// from and the warning.
        /// </summary>
        private static void SwampGround(ChainInstance place, ref Material ground, ref string from)
        {
            string wanted = FinalAscentSolo.Of(place.Kind).StartGround;
            Material found = FinalAscentSolo.MaterialUnder(place.Root, wanted);
            if (found != null)
            {
                ground = found;
                from = "swamp ground";
                return;
            }
            Plugin.Log.LogWarning(string.Format("{0} Solo Citadel slot {1}: swamp ground '{2}' not found under the root - the ", Tag, place.Index + 1, wanted ?? "-")
                + "hill keeps " + (ground != null ? ground.name : "no material") + " (" + from + ").");
        }

        /// <summary>
        /// Compares the start plateau's x extent with the footing strip. With all offsets at x 0
        /// the plateau runs -156 to 156 (78 cells of 4), well inside -192.8 to 207.2 before the
        /// shift.
        /// </summary>
        private static void CheckStrip(ChainInstance place, Vector3 shift)
        {
            // Starting at zero keeps x 0 inside the range even when every offset lies to one side.
            float least = 0f;
            float most = 0f;
            foreach (Vector3 offset in FinalAscentBuilder.AllOffsets())
            {
                least = Mathf.Min(least, offset.x);
                most = Mathf.Max(most, offset.x);
            }
            // The plateau edge is floored, widened by the margin, and then rounded up to whole
            // 4-unit cells for the end.
            float start = Mathf.Floor(-PlateauWall + least) - PlateauMargin;
            int cells = Mathf.CeilToInt((Mathf.Ceil(PlateauWall + most) + PlateauMargin - start) / PlateauGrid);
            float end = start + cells * PlateauGrid;
            float stripFrom = -192.8f + shift.x;
            float stripTo = 207.2f + shift.x;
            if (start < stripFrom || end > stripTo)
                Plugin.Log.LogWarning(string.Format("{0} Solo Citadel slot {1}: start plateau x {2:F1}..{3:F1} reaches past the ", Tag, place.Index + 1, start, end)
                    + string.Format("footing strip {0:F1}..{1:F1} - open sides at its front.", stripFrom, stripTo));
        }

        private static GameObject Child(GameObject root, string path)
        {
            Transform found = root != null ? root.transform.Find(path) : null;
            return found != null ? found.gameObject : null;
        }

        /// <summary>
        /// Prefers the material of a renderer named FA_CalderaLip… whose name contains "Deck".
        /// Otherwise it takes the first lip renderer with a material, or null.
        /// </summary>
        private static Material Lip(GameObject root)
        {
            if (root == null) return null;
            Material any = null;
            foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (renderer.sharedMaterial == null || !renderer.name.StartsWith("FA_CalderaLip", StringComparison.Ordinal)) continue;
                if (renderer.name.IndexOf("Deck", StringComparison.Ordinal) >= 0) return renderer.sharedMaterial;
                any = any ?? renderer.sharedMaterial;
            }
            return any;
        }

        /// <summary>
        /// Picks the material whose renderer covers the largest x-z bounds area on the given layer.
        /// Equal areas keep the earlier renderer, and null comes back when nothing qualifies.
        /// </summary>
        private static Material Largest(GameObject under, int layer)
        {
            if (under == null) return null;
            Material best = null;
            float area = 0f;
            foreach (MeshRenderer renderer in under.GetComponentsInChildren<MeshRenderer>(true))
            {
                Material material = renderer.sharedMaterial;
                // Walls, lava, water, respawn chests and renderers under hidden parts are not
                // ground, so they never win.
                if (renderer.gameObject.layer != layer || material == null || renderer.name.Contains("Wall")
                    || material.name.IndexOf("Lava", StringComparison.OrdinalIgnoreCase) >= 0
                    || material.name.IndexOf("Water", StringComparison.OrdinalIgnoreCase) >= 0
                    || renderer.GetComponentInParent<RespawnChest>(true) != null
                    || FinalAscentSolo.UnderHidden(renderer.transform)) continue;
                Vector3 size = renderer.bounds.size;
                float flat = size.x * size.z;
                if (flat > area)
                {
                    area = flat;
                    best = material;
                }
            }
            return best;
        }

        /// <summary>
        /// Only vanilla Shore, Tropics, Roots, Alpine, Mesa and Solo Caldera ground supply brink
        /// boulders.
        /// </summary>
        private static bool Boulders(ChainInstance source)
        {
            ChainKind kind = source.Kind;
            return source.ModId == null && (kind == ChainKind.Shore || kind == ChainKind.Tropics || kind == ChainKind.Roots
                || kind == ChainKind.Alpine || kind == ChainKind.Mesa || kind == ChainKind.Caldera && source.Solo);
        }

        /// <summary>
        /// Dresses non-hill footings: brink boulders from the ground biome's summit scree looks,
        /// bank scree on lifted plans, then big pieces. Everything goes under a "Dressing" holder
        /// that is set active only after all pieces are placed.
        /// </summary>
        private static string Dress(ChainInstance place, Plan plan, Transform footing, Vector3 shift, Shape shape, ref uint print)
        {
            ChainInstance source = FinalAscentChain.Instances[FinalAscentSolo.GroundPlace(place.Index)];
            // No pieces of any kind for the first dome or when the slot is its own ground source.
            if (plan.First || source == place) return "no boulders";
            List<FinalAscentSummitScree.Look> looks = Boulders(source) ? FinalAscentSummitScree.Rocks(source) : null;
            string boulders = looks == null ? "no boulders" : looks.Count == 0 ? "no boulders (no template)" : null;
            Transform hold = FinalAscentExitLip.Asleep(footing, "Dressing");
            var taken = new List<FinalAscentExitLip.Spot>();
            if (boulders == null)
            {
                // Boulders keep 185.5 from the centre plus their radius. Lifted plans also keep 18
                // off the lane, deck plans stay 6 behind the join, and the rest stay behind z
                // 1872.
                int brink = Brink(looks, hold, shift, shape, plan, (px, pz, r) =>
                    Radius(px, pz) - r >= 185.5f
                    && (plan.Lifted ? Mathf.Abs(px - LaneX) - r >= 18f
                        : plan.Deck ? pz - r >= JoinBack(px, plan) + 6f
                        : pz - r >= 1872f), ref print, taken);
                int scree = 0;
                // Lifted plans scatter up to 18 scree rocks on the front bank, away from the edge
                // and lane, where the top is at most 3 below Floor.
                if (plan.Lifted)
                {
                    scree = FinalAscentExitLip.Place((x, z) => TopAt(x, z, plan), (x, z) => hold, shift, looks,
                        new FinalAscentExitLip.Scatter
                        {
                            Name = HillRockName,
                            Salt = RiseScreeSalt,
                            Want = RiseScree,
                            XMin = -108.8f,
                            XMax = 123.2f,
                            ZMin = plan.Z0,
                            ZMax = 1880f,
                            Allow = (x, z, r) => Field(x, z, plan) >= r + 1f && Mathf.Abs(x - LaneX) - r >= 12f && Height(x, z, plan) <= 774.8f,
                            Rock = true,
                            RMin = 1.5f,
                            RMax = 4.5f,
                            SinkMin = 0.35f,
                            SinkMax = 0.55f
                        }, plan.Seed, taken, ref print);
                }
                boulders = string.Format("{0} boulders{1} from {2}", brink,
                    plan.Lifted ? string.Format(" and {0} bank scree", scree) : "", FinalAscentExitLip.Names(looks));
            }
            // Big pieces read taken, so they keep clear of the boulders and scree placed before
            // them.
            string big = BigPieces(place, plan, hold, shift, taken, ref print);
            hold.gameObject.SetActive(true);
            return boulders + ", " + big;
        }

        /// <summary>
        /// Dresses a swamp hill with looks found under this Citadel's own root: brink rocks, bank
        /// rocks, reeds, cattails and leaves. Then it repaints the rocks and adds big pieces from
        /// the swamp kit.
        /// </summary>
        private static string DressHill(ChainInstance place, Transform footing, Vector3 shift, Shape shape, Plan plan, ref uint print)
        {
            List<FinalAscentSummitScree.Look> rocks = SwampLooks(place.Root, HillRocks, 1f);
            List<FinalAscentSummitScree.Look> reeds = SwampLooks(place.Root, HillReeds, ReedScale);
            List<FinalAscentSummitScree.Look> cattails = SwampLooks(place.Root, HillCattails, CattailScale);
            List<FinalAscentSummitScree.Look> leaves = SwampLooks(place.Root, HillLeaves, LeafScale);
            Transform hold = FinalAscentExitLip.Asleep(footing, "Dressing");
            var taken = new List<FinalAscentExitLip.Spot>();
            // Brink rocks stay 130.5 from the earlier tower and 185.5 from the centre. In front of
            // z 1858 they also keep off the lane.
            int brink = Brink(rocks, hold, shift, shape, plan, (px, pz, r) =>
                TowerRadius(px, pz, plan) - r >= 130.5f && Radius(px, pz) - r >= 185.5f
                && (pz >= 1858f || Mathf.Abs(px - LaneX) - r >= HillLane), ref print, taken);
            Func<float, float, float> height = (x, z) => TopAt(x, z, plan);
            Func<float, float, Transform> holder = (x, z) => hold;
            Func<float, float, float, bool> bank = (x, z, r) => OnBank(x, z, r, plan);
            // Bank pieces share their own taken list so reeds, cattails and leaves avoid the bank
            // rocks. The list is merged into taken before big pieces are planned.
            var bankTaken = new List<FinalAscentExitLip.Spot>();
            float xMin = -112.8f;
            float xMax = 127.2f;
            int bankRocks = FinalAscentExitLip.Place(height, holder, shift, rocks, new FinalAscentExitLip.Scatter
            {
                Name = HillRockName,
                Salt = HillRockSalt,
                Want = HillBankRocks,
                XMin = xMin,
                XMax = xMax,
                ZMin = plan.Z0,
                ZMax = FrontZ,
                Allow = (x, z, r) => bank(x, z, r) && Mathf.Abs(x - LaneX) - r >= HillLane,
                Rock = true,
                RMin = 1.5f,
                RMax = 3.5f,
                SinkMin = 0.4f,
                SinkMax = 0.6f
            }, plan.Seed, bankTaken, ref print);
            int reedCount = FinalAscentExitLip.Place(height, holder, shift, reeds, new FinalAscentExitLip.Scatter
            {
                Name = "FA_FootingReeds",
                Salt = HillReedSalt,
                Want = HillReedWant,
                XMin = xMin,
                XMax = xMax,
                ZMin = plan.Z0,
                ZMax = FrontZ,
                Allow = (x, z, r) => bank(x, z, r) && FinalAscentStartGloom.ReedLevelAt(height, x, z, r),
                Rock = false,
                RMin = 0.85f,
                RMax = 1.15f,
                SinkMin = 0.7f,
                SinkMax = 1f
            }, plan.Seed, bankTaken, ref print);
            // Cattails add to the reed count and use the plain bank test without the reed level
            // check.
            reedCount += FinalAscentExitLip.Place(height, holder, shift, cattails, new FinalAscentExitLip.Scatter
            {
                Name = "FA_FootingReeds",
                Salt = HillCattailSalt,
                Want = HillCattailWant,
                XMin = xMin,
                XMax = xMax,
                ZMin = plan.Z0,
                ZMax = FrontZ,
                Allow = bank,
                Rock = false,
                RMin = 0.85f,
                RMax = 1.15f,
                SinkMin = 0.1f,
                SinkMax = 0.25f
            }, plan.Seed, bankTaken, ref print);
            int leafCount = FinalAscentExitLip.Place(height, holder, shift, leaves, new FinalAscentExitLip.Scatter
            {
                Name = "FA_FootingLeaves",
                Salt = HillLeafSalt,
                Want = HillLeafWant,
                XMin = xMin,
                XMax = xMax,
                ZMin = plan.Z0,
                ZMax = FrontZ,
                Allow = bank,
                Rock = false,
                RMin = 0.85f,
                RMax = 1.15f,
                SinkMin = -0.05f,
                SinkMax = -0.05f
            }, plan.Seed, bankTaken, ref print);
            // Brink and bank rocks both carry HillRockName, so both are repainted when the swamp
            // rock material is found.
            Material paint = SwampRockPaint(place.Root);
            int painted = 0;
            foreach (Transform child in hold)
            {
                if (paint == null || child.name != HillRockName) continue;
                foreach (Renderer renderer in child.GetComponentsInChildren<Renderer>(true))
                    renderer.sharedMaterial = paint;
                painted++;
            }
            taken.AddRange(bankTaken);
            string big = BigPieces(place, plan, hold, shift, taken, ref print);
            hold.gameObject.SetActive(true);
            return string.Format("{0} brink and {1} bank rocks from {2} ({3} in ", brink, bankRocks, FinalAscentExitLip.Names(rocks), painted)
                + string.Format("{0}), {1} reeds and {2} leaves, {3}", paint != null ? paint.name : "own paint", reedCount, leafCount, big);
        }

        /// <summary>
        /// Fills the footing top with lip decor from the ground biome, or from the Citadel itself
        /// for a hill.
        /// </summary>
        private static void Decor(ChainInstance place, Plan plan, Transform footing, Vector3 shift)
        {
            // Free keeps decor behind CentreZ, off the lane, clear of the centre and inside the
            // edge. It also needs 130.5 from the earlier tower on hills, a top above the lip on
            // decks, and height at least 7 below Floor elsewhere.
            ChainInstance from = plan.Roof ? place : FinalAscentChain.Instances[FinalAscentSolo.GroundPlace(place.Index)];
            float edge = 770.8f;
            FinalAscentLipDecor.Fill(new FinalAscentLipDecor.FillSurface
            {
                Name = plan.Roof ? "swamp hill" : "footing",
                Place = place,
                From = from,
                Shift = shift,
                XMin = plan.Deck ? plan.X0 : -212.8f,
                XMax = plan.Deck ? plan.X0 + plan.Nx * Cell : 227.2f,
                ZMin = plan.Z0,
                ZMax = CentreZ,
                Height = (x, z) => TopAt(x, z, plan),
                Free = (x, z, r) => z <= CentreZ && Mathf.Abs(x - LaneX) - r >= DecorLane && Radius(x, z) - r >= 187f
                    && Field(x, z, plan) >= r + DecorEdge
                    && (plan.Roof ? TowerRadius(x, z, plan) - r >= 130.5f
                        : plan.Deck ? OverLip(x, z, r, plan)
                        : Height(x, z, plan) >= edge),
                Holder = footing,
                Existing = footing.Find("Dressing")
            });
        }

        /// <summary>
        /// True when the circle lies behind the join at three x samples. Otherwise the top at the
        /// centre and four points ±r must be at least 0.25 above the lip there.
        /// </summary>
        private static bool OverLip(float x, float z, float r, Plan p)
        {
            if (z - r >= JoinBack(x - r, p) && z - r >= JoinBack(x, p) && z - r >= JoinBack(x + r, p)) return true;
            for (int k = 0; k < 5; k++)
            {
                float px = x + (k == 1 ? r : k == 2 ? -r : 0f);
                float pz = z + (k == 3 ? r : k == 4 ? -r : 0f);
                if (TopAt(px, pz, p) < LipAt(px, pz, p) + DeckDecorOver) return false;
            }
            return true;
        }

        /// <summary>
        /// Walks the brink polyline and drops a boulder every 22 to 44 units of its chain's length.
        /// Each boulder is sized, pulled inward from the edge, and seated on the lowest nearby top.
        /// </summary>
        private static int Brink(List<FinalAscentSummitScree.Look> looks, Transform hold, Vector3 shift, Shape shape, Plan plan,
                                 Func<float, float, float, bool> allow, ref uint print, List<FinalAscentExitLip.Spot> taken = null)
        {
            int placed = 0;
            uint draw = 0u;
            float next = BoulderGapMin;
            for (int k = 1; k < shape.Brink.Count && placed < BoulderMost && looks.Count > 0; k++)
            {
                // On a chain change the bridging segment is skipped and spacing restarts. Along
                // also restarts at zero per chain, so the first boulder falls 22 in.
                if (shape.Run[k] != shape.Run[k - 1])
                {
                    next = BoulderGapMin;
                    continue;
                }
                float from = shape.Along[k - 1];
                float to = shape.Along[k];
                while (next <= to && placed < BoulderMost)
                {
                    // draw advances on every attempt, rejected ones included, so a rejection
                    // shifts every later roll.
                    uint roll = FinalAscentSummitScree.Mix(plan.Seed, BoulderSalt, draw++);
                    float t = to - from > 0.0001f ? Mathf.Clamp01((next - from) / (to - from)) : 0f;
                    // next advances before any rejection, so a rejected spot still uses up its
                    // stretch of brink.
                    next += Mathf.Lerp(BoulderGapMin, BoulderGapMax, FinalAscentSummitScree.Roll(roll, 1));
                    FinalAscentSummitScree.Look look = FinalAscentSummitScree.Pick(looks, roll, true, true);
                    if (look == null || look.Radius <= 0f) continue;
                    Vector2 at = Vector2.Lerp(shape.Brink[k - 1], shape.Brink[k], t);
                    Vector2 outward = Vector2.Lerp(shape.Out[k - 1], shape.Out[k], t).normalized;
                    float size = FinalAscentSummitScree.Roll(roll, 2);
                    // Squaring the roll favours small boulders: a roll of 0.5 gives 1.8 + 3.7 ×
                    // 0.25 = 2.725.
                    float r = Mathf.Lerp(BoulderRMin, BoulderRMax, size * size);
                    // The inset moves the centre against the outward direction, onto the top, by
                    // 25 to 70 % of its radius.
                    float inset = r * Mathf.Lerp(BoulderInsetMin, BoulderInsetMax, FinalAscentSummitScree.Roll(roll, 3));
                    float x = at.x - outward.x * inset;
                    float z = at.y - outward.y * inset;
                    if (!allow(x, z, r)) continue;
                    float scale = r / look.Radius;
                    float sink = Mathf.Lerp(BoulderSinkMin, BoulderSinkMax, FinalAscentSummitScree.Roll(roll, 4)) * look.Tall * scale;
                    // The boulder is seated on the lowest of five top samples within 0.6 r, less
                    // its sink and its look's low point at this scale.
                    float y = Sixteenth(Lowest(x, z, r * 0.6f, plan) - sink - look.Low * scale);
                    Quaternion turn = Quaternion.Euler((FinalAscentSummitScree.Roll(roll, 5) - 0.5f) * 16f, FinalAscentSummitScree.Roll(roll, 6) * 360f,
                        (FinalAscentSummitScree.Roll(roll, 7) - 0.5f) * 16f);
                    GameObject copy = FinalAscentSummitScree.Copy(look.Source, hold, HillRockName);
                    copy.transform.SetPositionAndRotation(shift + new Vector3(x, y, z), turn);
                    copy.transform.localScale = Vector3.one * scale;
                    // Look, x, y and radius are folded into the print at 1/16 resolution.
                    print = FinalAscentSummitScree.Fold(print, (int)look.Hash);
                    print = FinalAscentSummitScree.Fold(print, Mathf.RoundToInt(x * 16f));
                    print = FinalAscentSummitScree.Fold(print, Mathf.RoundToInt(y * 16f));
                    print = FinalAscentSummitScree.Fold(print, Mathf.RoundToInt(r * 16f));
                    taken?.Add(new FinalAscentExitLip.Spot { X = x, Z = z, R = r, Rock = true });
                    placed++;
                }
            }
            return placed;
        }

        /// <summary>
        /// Chooses the big-piece kit: the swamp kit for any hill, none for modded or unlisted
        /// ground.
        /// </summary>
        private static BigKit BigKitOf(ChainInstance from, bool roof)
        {
            if (roof) return SwampKit;
            if (from == null || from.ModId != null) return null;
            switch (from.Kind)
            {
                case ChainKind.Caldera:
                case ChainKind.Kiln:
                    return LavaKit;
                case ChainKind.Mesa:
                    return DesertKit;
                case ChainKind.Alpine:
                    return IceKit;
                case ChainKind.Tropics:
                    return JungleKit;
                case ChainKind.Roots:
                    return ForestKit;
                case ChainKind.Shore:
                    return BeachKit;
                case ChainKind.Gloom:
                case ChainKind.Citadel:
                    return SwampKit;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Plans and places big towers and rocks. It gathers looks and templates, sizes candidates
        /// through the size delegate, places PlanBig's pieces, and reports counts and ranges, or
        /// how far it got before an exception.
        /// </summary>
        private static string BigPieces(ChainInstance place, Plan plan, Transform hold, Vector3 shift, List<FinalAscentExitLip.Spot> taken, ref uint print)
        {
            List<FinalAscentSummitScree.Look> towers;
            List<FinalAscentSummitScree.Look> rocks;
            ChainInstance from = plan.Roof ? place : FinalAscentChain.Instances[FinalAscentSolo.GroundPlace(place.Index)];
            BigKit kit = BigKitOf(from, plan.Roof);
            if (kit == null)
                return "no big pieces (" + (from.ModId != null ? "mod biome" : from.Kind.ToString()) + " ground)";
            int count = 0;
            try
            {
                var how = new Dictionary<FinalAscentSummitScree.Look, BigTemplate>();
                BigLooks(from, kit, how, out towers, out rocks);
                if (towers.Count == 0 && rocks.Count == 0) return "no big pieces (no template)";
                var others = new List<BigPiece>();
                foreach (FinalAscentExitLip.Spot spot in taken)
                    others.Add(new BigPiece { X = spot.X, Z = spot.Z, R = spot.R, Tall = !spot.Rock });
                // Gives PlanBig a candidate's world radius for a roll, type and share. NaN when no
                // look is picked, which BigFits rejects.
                Func<uint, bool, float, float> size = (s, tall, share) =>
                {
                    FinalAscentSummitScree.Look look = FinalAscentSummitScree.Pick(tall ? towers : rocks, s, true, true);
                    if (look == null) return float.NaN;
                    return look.Radius * BigScale(look, tall, kit, s, share);
                };
                // Spots already taken, boulders and scree, are passed in as pieces. Spots that
                // aren't rocks count as tall for spacing.
                List<BigPiece> pieces = PlanBig(plan, towers.Count > 0, rocks.Count > 0, size, others);
                int towerCount = 0;
                float lowTower = float.MaxValue;
                float highTower = 0f;
                float smallRock = float.MaxValue;
                float bigRock = 0f;
                var used = new List<FinalAscentSummitScree.Look>();
                foreach (BigPiece piece in pieces)
                {
                    // The same list and roll as in sizing are passed to Pick, so the planned
                    // radius belongs to this look.
                    FinalAscentSummitScree.Look look = FinalAscentSummitScree.Pick(piece.Tall ? towers : rocks, piece.Roll, true, true);
                    BigTemplate template = how[look];
                    float scale = BigScale(look, piece.Tall, kit, piece.Roll, piece.Share);
                    float shown = BigShown(look, piece.Tall, kit) * scale;
                    float low, high;
                    BigGround(piece.X, piece.Z, piece.R, plan, out low, out high);
                    float sinkRoll = FinalAscentSummitScree.Roll(piece.Roll, 7);
                    // Towers sink by a fraction of their shown height, rocks by a fraction of
                    // their scaled height, both on top of BigSeat.
                    float sink = BigSeat + (piece.Tall
                        ? Mathf.Lerp(TowerSinkMin, TowerSinkMax, sinkRoll) * shown
                        : Mathf.Lerp(RockSinkMin, RockSinkMax, sinkRoll) * look.Tall * scale);
                    // On-pivot towers seat their pivot when the mesh starts above it; other pieces
                    // seat their lowest point.
                    float pivot = piece.Tall && kit.OnPivot ? Mathf.Min(look.Low, 0f) : look.Low;
                    float y = Sixteenth(low - sink - pivot * scale);
                    // Yaw is quantised to quarter degrees: roll × 1440 rounded and divided by 4
                    // gives 0 to 360.
                    float yaw = Mathf.Round(FinalAscentSummitScree.Roll(piece.Roll, 5) * 1440f) * 0.25f;
                    // Tilt of up to 2.5° for towers and 10° for rocks, also in quarter degrees,
                    // about a random horizontal axis.
                    float tilt = Mathf.Round((piece.Tall ? TowerTilt : RockTilt) * FinalAscentSummitScree.Roll(piece.Roll, 6) * 4f) * 0.25f;
                    var axis = new Vector3(FinalAscentSummitScree.Roll(piece.Roll, 8) * 2f - 1f, 0f, FinalAscentSummitScree.Roll(piece.Roll, 9) * 2f - 1f);
                    // A near-zero axis falls back to x. The template's spawner rotation is applied
                    // first, then yaw, then tilt.
                    Quaternion turn = Quaternion.AngleAxis(tilt, axis.sqrMagnitude > 0.01f ? axis.normalized : Vector3.right)
                        * Quaternion.Euler(0f, yaw, 0f) * template.Turn;
                    GameObject copy = FinalAscentSummitScree.Copy(look.Source, hold, piece.Tall ? BigTowerName : BigRockName);
                    copy.transform.SetPositionAndRotation(shift + new Vector3(piece.X, y, piece.Z), turn);
                    copy.transform.localScale = Vector3.one * scale;
                    // The paint replaces every material slot of every renderer in the copy.
                    if (template.Paint != null)
                    {
                        foreach (Renderer renderer in copy.GetComponentsInChildren<Renderer>(true))
                        {
                            Material[] materials = renderer.sharedMaterials;
                            for (int k = 0; k < materials.Length; k++) materials[k] = template.Paint;
                            renderer.sharedMaterials = materials;
                        }
                    }
                    print = FinalAscentSummitScree.Fold(print, (int)look.Hash);
                    print = FinalAscentSummitScree.Fold(print, Mathf.RoundToInt(piece.X * 16f));
                    print = FinalAscentSummitScree.Fold(print, Mathf.RoundToInt(y * 16f));
                    print = FinalAscentSummitScree.Fold(print, Mathf.RoundToInt(piece.R * 16f));
                    taken.Add(new FinalAscentExitLip.Spot { X = piece.X, Z = piece.Z, R = piece.R, Rock = !piece.Tall });
                    if (!used.Contains(look)) used.Add(look);
                    if (piece.Tall)
                    {
                        towerCount++;
                        // Tower heights are reported above ground, shown height less sink.
                        lowTower = Mathf.Min(lowTower, shown - sink);
                        highTower = Mathf.Max(highTower, shown - sink);
                    }
                    else
                    {
                        smallRock = Mathf.Min(smallRock, piece.R);
                        bigRock = Mathf.Max(bigRock, piece.R);
                    }
                    count++;
                }
                // Looks existed but PlanBig found no spot for any of them.
                if (count == 0)
                {
                    var all = new List<FinalAscentSummitScree.Look>(towers);
                    all.AddRange(rocks);
                    return "no big pieces (no room for " + FinalAscentExitLip.Names(all) + ")";
                }
                string towerText = towerCount > 0 ? string.Format("{0} towers {1:F1}-{2:F1} m high", towerCount, lowTower, highTower) : "";
                string rockText = count > towerCount ? string.Format("{0} rocks r {1:F1}-{2:F1}", count - towerCount, smallRock, bigRock) : "";
                return string.Format("{0} big pieces ({1}{2}{3}) from ", count, towerText, towerText.Length > 0 && rockText.Length > 0 ? ", " : "", rockText)
                    + FinalAscentExitLip.Names(used);
            }
            catch (Exception e)
            {
                return string.Format("{0} big pieces, then failed ({1})", count, e.Message);
            }
        }

        /// <summary>
        /// Collects candidate tower and rock looks from the source biome's spawners and spawn
        /// lists. Each is keyed by look and sorted by key, so picks depend only on the roll.
        /// </summary>
        private static void BigLooks(ChainInstance from, BigKit kit, Dictionary<FinalAscentSummitScree.Look, BigTemplate> how,
                                     out List<FinalAscentSummitScree.Look> towers, out List<FinalAscentSummitScree.Look> rocks)
        {
            var tall = new Dictionary<string, FinalAscentSummitScree.Look>(StringComparer.Ordinal);
            var low = new Dictionary<string, FinalAscentSummitScree.Look>(StringComparer.Ordinal);
            towers = new List<FinalAscentSummitScree.Look>();
            rocks = new List<FinalAscentSummitScree.Look>();
            if (from == null || from.Root == null) return;
            // The source terrain is searched too when it isn't a child of the root.
            GameObject[] roots = from.Terrain != null && !from.Terrain.transform.IsChildOf(from.Root.transform)
                ? new[] { from.Root, from.Terrain }
                : new[] { from.Root };
            // Kit paints are looked up by name under the source root. When absent, a spawner's own
            // material modifier is used.
            Material towerPaint = PaintNamed(from.Root, kit.TowerPaint);
            Material rockPaint = PaintNamed(from.Root, kit.RockPaint);
            var seen = new HashSet<GameObject>();
            // seen makes the first spawner that lists a prefab decide its fit rotation and paint.
            Action<GameObject[], PropSpawner, DecorSpawner> take = (prefabs, spawner, decor) =>
            {
                foreach (GameObject prefab in prefabs ?? new GameObject[0])
                {
                    // Networked objects, physics bodies and items are skipped.
                    if (prefab == null || !seen.Add(prefab) || prefab.GetComponent<PhotonView>() != null
                        || prefab.GetComponent<Rigidbody>() != null || prefab.GetComponent<Item>() != null) continue;
                    // Prefab names are reduced with FinalAscentStartPool.Plain before matching the
                    // kit lists.
                    string plain = FinalAscentStartPool.Plain(prefab.name);
                    bool isTower = kit.Towers != null && Array.IndexOf(kit.Towers, plain) >= 0;
                    if (!isTower && (kit.Rocks == null || Array.IndexOf(kit.Rocks, plain) < 0)) continue;
                    Quaternion turn;
                    FinalAscentStartPool.SpawnerFit(prefab, spawner, decor, out turn);
                    FinalAscentSummitScree.Look look = FinalAscentSummitScree.LookOf(prefab, Matrix4x4.Rotate(turn));
                    Dictionary<string, FinalAscentSummitScree.Look> into = isTower ? tall : low;
                    // Duplicate looks by key keep the first one found.
                    if (look == null || into.ContainsKey(look.Key)) continue;
                    into[look.Key] = look;
                    how[look] = new BigTemplate { Turn = turn, Paint = (isTower ? towerPaint : rockPaint) ?? SpawnerPaint(spawner) };
                }
            };
            var props = new PropSpawner[roots.Length][];
            var decors = new DecorSpawner[roots.Length][];
            for (int k = 0; k < roots.Length; k++)
            {
                props[k] = roots[k].GetComponentsInChildren<PropSpawner>(true);
                decors[k] = roots[k].GetComponentsInChildren<DecorSpawner>(true);
            }
            // Active spawners are read in the first pass and inactive ones in the second, so an
            // active spawner wins a prefab both list.
            foreach (bool shown in new[] { true, false })
            {
                for (int k = 0; k < roots.Length; k++)
                {
                    Transform top = roots[k].transform;
                    foreach (PropSpawner spawner in props[k])
                    {
                        // Spawners inside FA_ objects or nested under another spawner are skipped.
                        if (spawner == null || Nested(spawner.transform, top) || Shown(spawner.transform, top) != shown) continue;
                        take(spawner.props, spawner, null);
                        if (spawner.overridePropsList != null) take(spawner.overridePropsList.gameObjects, spawner, null);
                    }
                    foreach (DecorSpawner decor in decors[k])
                    {
                        if (decor != null && !Nested(decor.transform, top) && Shown(decor.transform, top) == shown)
                            take(decor.props, null, decor);
                    }
                }
            }
            // Spawn lists come last, after all spawners, and register with no spawner fit or
            // spawner paint.
            foreach (GameObject root in roots)
            {
                foreach (SpawnList list in root.GetComponentsInChildren<SpawnList>(true))
                {
                    if (list == null || list.items == null || Nested(list.transform, root.transform)) continue;
                    var prefabs = new List<GameObject>();
                    foreach (SpawnEntry entry in list.items) prefabs.Add(entry?.prefab);
                    take(prefabs.ToArray(), null, null);
                }
            }
            // Key order makes the look lists independent of hierarchy order.
            towers.AddRange(tall.Values);
            towers.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
            rocks.AddRange(low.Values);
            rocks.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        }

        /// <summary>
        /// Returns the first unmuted fixed material, or the first non-null entry of the first
        /// unmuted random-material modifier.
        /// </summary>
        private static Material SpawnerPaint(PropSpawner spawner)
        {
            if (spawner == null || spawner.modifiers == null) return null;
            foreach (PropSpawnerMod mod in spawner.modifiers)
            {
                if (mod == null || mod.mute) continue;
                PSM_SetMaterial set = mod as PSM_SetMaterial;
                if (set != null && set.mat != null) return set.mat;
                PSM_SetRandomMaterial random = mod as PSM_SetRandomMaterial;
                if (random != null && random.mats != null)
                {
                    foreach (Material material in random.mats)
                        if (material != null) return material;
                }
            }
            return null;
        }

        /// <summary>
        /// True when the part and every parent below top are active themselves; top's own state is
        /// not read.
        /// </summary>
        private static bool Shown(Transform part, Transform top)
        {
            for (Transform t = part; t != null && t != top; t = t.parent)
                if (!t.gameObject.activeSelf) return false;
            return true;
        }

        /// <summary>
        /// True when the part lies under an FA_ object or under another spawner between it and top.
        /// The part's own spawner does not count.
        /// </summary>
        private static bool Nested(Transform part, Transform top)
        {
            for (Transform t = part; t != null && t != top; t = t.parent)
            {
                if (t.name.StartsWith("FA_", StringComparison.Ordinal)) return true;
                if (t != part && (t.GetComponent<PropSpawner>() != null || t.GetComponent<DecorSpawner>() != null)) return true;
            }
            return false;
        }

        private static List<FinalAscentSummitScree.Look> SwampLooks(GameObject root, string[] names, float scale)
        {
            var found = new Dictionary<string, FinalAscentSummitScree.Look>();
            if (root == null) return new List<FinalAscentSummitScree.Look>();
            // The scale is baked into the look's measurement, so radius and height come out
            // already scaled.
            Matrix4x4 rel = Matrix4x4.Scale(Vector3.one * scale);
            Action<GameObject> consider = one =>
            {
                // Names must match exactly.
                if (one == null || Array.IndexOf(names, one.name) < 0) return;
                FinalAscentSummitScree.Look look = FinalAscentSummitScree.LookOf(one, rel);
                if (look != null && !found.ContainsKey(look.Key)) found[look.Key] = look;
            };
            foreach (PropSpawner spawner in root.GetComponentsInChildren<PropSpawner>(true))
            {
                foreach (GameObject prop in spawner.props ?? new GameObject[0]) consider(prop);
                if (spawner.overridePropsList != null && spawner.overridePropsList.gameObjects != null)
                    foreach (GameObject prop in spawner.overridePropsList.gameObjects) consider(prop);
            }
            foreach (DecorSpawner decor in root.GetComponentsInChildren<DecorSpawner>(true))
                foreach (GameObject prop in decor.props ?? new GameObject[0]) consider(prop);
            foreach (SpawnList list in root.GetComponentsInChildren<SpawnList>(true))
            {
                if (list.items == null) continue;
                foreach (SpawnEntry entry in list.items) consider(entry?.prefab);
            }
            // Sorted by key so picks don't depend on hierarchy order.
            var looks = new List<FinalAscentSummitScree.Look>(found.Values);
            looks.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
            return looks;
        }

        private static Material SwampRockPaint(GameObject root)
        {
            return PaintNamed(root, HillRockPaint);
        }

        /// <summary>
        /// Looks first among fixed-material modifiers, then random-material lists, then
        /// FinalAscentSolo.MaterialUnder by name.
        /// </summary>
        private static Material PaintNamed(GameObject root, string name)
        {
            if (root == null || name == null) return null;
            foreach (PSM_SetMaterial set in root.GetComponentsInChildren<PSM_SetMaterial>(true))
                if (set.mat != null && set.mat.name == name) return set.mat;
            foreach (PSM_SetRandomMaterial random in root.GetComponentsInChildren<PSM_SetRandomMaterial>(true))
                foreach (Material material in random.mats ?? new Material[0])
                    if (material != null && material.name == name) return material;
            return FinalAscentSolo.MaterialUnder(root, name);
        }

        /// <summary>
        /// A lifted plain runs from z 1790 over 134 rows and the first dome from 1854 over 118.
        /// Both end at 2326.
        /// </summary>
        private static Plan Plain(uint seed, float hill, bool first)
        {
            if (!first) return new Plan { Seed = seed, Hill = hill, Lifted = true, Z0 = 1790f, Rows = 134 };
            return new Plan { Seed = seed, Hill = hill, First = true, Z0 = FrontZ, Rows = Nz };
        }

        /// <summary>
        /// Builds a deck plan over the wider grid, with extra rows so the footing starts three
        /// cells in front of the join's front.
        /// </summary>
        private static Plan DeckPlan(uint seed, float hill, FinalAscentSolo.CalderaJoin join, Vector3 toLip)
        {
            // Example: with the join front at footing z 1820, extra is ceil(34 / 4) + 3 = 12. Z0
            // is then 1854 - 48 = 1806, and Rows grows by 12 so the far edge stays at 2326.
            int extra = Mathf.CeilToInt((FrontZ - (join.FrontMin - toLip.z)) / Cell) + 3;
            return new Plan
            {
                Seed = seed,
                Hill = hill,
                Deck = true,
                Join = join,
                ToLip = toLip,
                DeckFloor = join.Deck - toLip.y,
                LipCentre = -toLip.x,
                NarrowFrom = DeckNarrow - toLip.z,
                X0 = -288.8f,
                Nx = DeckNx,
                Z0 = FrontZ - extra * Cell,
                Rows = Nz + extra
            };
        }

        /// <summary>
        /// Builds the swamp-hill plan: the earlier tower and crenels are placed in this frame, and
        /// the bank's rise and run are derived from them.
        /// </summary>
        private static Plan HillPlan(uint seed, float hill, Vector3 delta)
        {
            var plan = new Plan
            {
                Seed = seed,
                Hill = hill,
                Roof = true,
                Z0 = 1774f,
                Rows = 138,
                TowerX = TowerX - delta.x,
                TowerZ = TowerZ - delta.z,
                Base = CrenelTuck - delta.y,
                UnderNear = UnderNear - delta.y
            };
            plan.Rise = Floor - plan.Base;
            // The run is the lane point's distance from the earlier tower past BankFoot, kept at
            // least 4.
            plan.Run = Mathf.Max(TowerRadius(LaneX, FrontZ, plan) - BankFoot, 4f);
            return plan;
        }

        /// <summary>
        /// Marches the plan's field into a mesh. It samples corners, links edge crossings into
        /// chains, and builds one rock-face column per crossing. Then it fans top and cap polygons
        /// per cell, stitches walls between columns, and adds front panels along row 0.
        /// </summary>
        private static Shape Lay(Plan p)
        {
            int width = p.Nx + 1;
            int depth = p.Rows + 1;
            // One value per grid corner: Nx + 1 by Rows + 1.
            var value = new float[width, depth];
            for (int x = 0; x < width; x++)
            {
                for (int z = 0; z < depth; z++)
                {
                    float v = Field(CornerX(p, x), CornerZ(p, z), p);
                    // Values keep their sign but move at least Tol away from zero.
                    value[x, z] = v >= 0f ? Mathf.Max(v, Tol) : Mathf.Min(v, -Tol);
                }
            }
            var from = new List<int>();
            var to = new List<int>();
            var inside = new bool[4];
            for (int x = 0; x < p.Nx; x++)
            {
                for (int z = 0; z < p.Rows; z++)
                {
                    // Corners are numbered 0 (x, z), 1 (x + 1, z), 2 (x + 1, z + 1), 3 (x, z + 1).
                    // Edge i runs from corner i to i + 1. Empty and full cells cross nothing.
                    int count = Corners(value, x, z, inside);
                    if (count == 0 || count == 4) continue;
                    // In a saddle whose centre is outside, each inside corner gets its own short
                    // segment from its edge i to edge i - 1.
                    if (Split(inside, x, z, p))
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            if (!inside[i]) continue;
                            from.Add(EdgeOf(p, x, z, i));
                            to.Add(EdgeOf(p, x, z, (i + 3) & 3));
                        }
                    }
                    else
                    {
                        // Otherwise each inside corner whose next corner is outside starts a
                        // segment. The segment runs to the next edge j where the field enters
                        // again, keeping the inside on one side.
                        for (int i = 0; i < 4; i++)
                        {
                            if (!inside[i] || inside[(i + 1) & 3]) continue;
                            for (int step = 1; step < 4; step++)
                            {
                                int j = (i + step) & 3;
                                if (!inside[j] && inside[(j + 1) & 3])
                                {
                                    from.Add(EdgeOf(p, x, z, i));
                                    to.Add(EdgeOf(p, x, z, j));
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            var shape = new Shape();
            // next links crossings into chains. entered marks crossings some segment runs into.
            var next = new Dictionary<int, int>(from.Count);
            var entered = new HashSet<int>();
            for (int k = 0; k < from.Count; k++)
            {
                next[from[k]] = to[k];
                entered.Add(to[k]);
            }
            var columnOf = new Dictionary<int, int>(from.Count * 2);
            var columns = new List<Column>();
            var firstOf = new List<int>();
            var closed = new List<bool>();
            // Pass 0 starts only at crossings nothing runs into, the open chain ends at the grid
            // border. Pass 1 picks up the closed loops left over.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int k = 0; k < from.Count; k++)
                {
                    if (columnOf.ContainsKey(from[k])) continue;
                    if (pass == 0 && entered.Contains(from[k])) continue;
                    int edge = from[k];
                    float along = 0f;
                    Vector2 at = Crossing(value, edge, p);
                    // loop stays true when the walk reaches a crossing that already has a column,
                    // and turns false when it runs off the chain's end.
                    bool loop = true;
                    firstOf.Add(columns.Count);
                    while (!columnOf.ContainsKey(edge))
                    {
                        columnOf[edge] = columns.Count;
                        columns.Add(MakeColumn(at, along, p));
                        shape.Along.Add(along);
                        // Each column records its chain index so Brink and Unfold know where
                        // chains break.
                        shape.Run.Add(shape.Chains);
                        int following;
                        if (!next.TryGetValue(edge, out following))
                        {
                            loop = false;
                            break;
                        }
                        Vector2 there = Crossing(value, following, p);
                        along += (there - at).magnitude;
                        at = there;
                        edge = following;
                    }
                    closed.Add(loop);
                    shape.Chains++;
                }
            }
            // Pulls apart neighbouring columns whose offsets would cross, before Brink and Out are
            // read.
            Unfold(columns, shape.Run, firstOf, closed);
            foreach (Column column in columns)
            {
                shape.Brink.Add(new Vector2(column.Rows[0].x, column.Rows[0].z));
                shape.Out.Add(column.Out);
            }
            shape.Columns = columns.Count;
            uint print = 2166136261u;
            // Separate corner tables for top and cap keep the two surfaces from sharing vertices,
            // since their heights differ. -1 means not yet made.
            int[] topAt = Fresh(width * depth);
            int[] capAt = Fresh(width * depth);
            var topEdges = new Dictionary<int, int>();
            var capEdges = new Dictionary<int, int>();
            var poly = new int[8];
            for (int cx = 0; cx < p.Nx; cx++)
            {
                for (int cz = 0; cz < p.Rows; cz++)
                {
                    int count = Corners(value, cx, cz, inside);
                    if (count == 0) continue;
                    // Saddles have two inside corners; each becomes its own triangle on both
                    // surfaces.
                    if (count < 4 && Split(inside, cx, cz, p))
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            if (!inside[i]) continue;
                            poly[0] = CornerCode(p, cx, cz, i);
                            poly[1] = -1 - EdgeOf(p, cx, cz, i);
                            poly[2] = -1 - EdgeOf(p, cx, cz, (i + 3) & 3);
                            int start = shape.Top.Count;
                            Fan(shape, poly, 3, true, topAt, topEdges, columnOf, columns, p, ref print);
                            Note(shape, cx, cz, start);
                            Fan(shape, poly, 3, false, capAt, capEdges, columnOf, columns, p, ref print);
                            shape.TopCells++;
                            shape.CapCells++;
                        }
                    }
                    else
                    {
                        // Builds the inside polygon by walking the corners. Inside corners are
                        // added, and a crossing is added wherever the state changes between corner
                        // i and i + 1.
                        int n = 0;
                        int lead = -1;
                        for (int i = 0; i < 4; i++)
                        {
                            if (inside[i])
                            {
                                lead = lead < 0 ? n : lead;
                                poly[n++] = CornerCode(p, cx, cz, i);
                            }
                            if (inside[i] != inside[(i + 1) & 3]) poly[n++] = -1 - EdgeOf(p, cx, cz, i);
                        }
                        // Rotation puts an inside corner at poly[0], the fan's anchor.
                        Rotate(poly, n, lead);
                        // Full cells whose four corners all lie within 160 of the centre get no
                        // top, leaving an opening under the citadel. The cap is still laid there.
                        if (count < 4 || !Covered(cx, cz, p))
                        {
                            int start = shape.Top.Count;
                            Fan(shape, poly, n, true, topAt, topEdges, columnOf, columns, p, ref print);
                            Note(shape, cx, cz, start);
                            shape.TopCells++;
                        }
                        Fan(shape, poly, n, false, capAt, capEdges, columnOf, columns, p, ref print);
                        shape.CapCells++;
                    }
                }
            }
            // Wall vertices follow the surfaces, so only normals from this index on are built by
            // summing faces.
            int wallFrom = shape.Verts.Count;
            var baseOf = new int[columns.Count];
            for (int c = 0; c < columns.Count; c++)
            {
                baseOf[c] = shape.Verts.Count;
                foreach (Vector3 row in columns[c].Rows)
                {
                    shape.Verts.Add(row - Arrival);
                    shape.Normals.Add(Vector3.zero);
                    // Wall UVs run along the brink and up the height at one tenth scale.
                    shape.Uv.Add(new Vector2(columns[c].Along, row.y) * 0.1f);
                    print = Fold(print, row);
                }
            }
            // Each marching segment joins its two columns with a strip of Levels quads; the
            // segment's direction sets the winding.
            for (int k = 0; k < from.Count; k++)
            {
                int a = baseOf[columnOf[from[k]]];
                int b = baseOf[columnOf[to[k]]];
                for (int level = 0; level < Levels; level++)
                {
                    Face(shape, a + level, b + level, b + level + 1);
                    Face(shape, a + level, b + level + 1, a + level + 1);
                }
            }
            // Vertices whose face normals cancel get Vector3.up.
            for (int k = wallFrom; k < shape.Verts.Count; k++)
            {
                Vector3 n = shape.Normals[k];
                shape.Normals[k] = n.sqrMagnitude > 1e-12f ? n.normalized : Vector3.up;
            }
            // Front panels close the grid's first row where it is inside. Deck, lifted and hill
            // fields end at z - Z0 - 8, which is -8 on row 0, so only the other plans get them.
            for (int cx = 0; cx < p.Nx; cx++)
            {
                bool left = value[cx, 0] > 0f;
                bool right = value[cx + 1, 0] > 0f;
                if (!left && !right) continue;
                int edge = EdgeOf(p, cx, 0, 0);
                Vector3 upperLeft, lowerLeft, upperRight, lowerRight;
                // Inside corners use the surface heights there. An outside end takes the column at
                // the crossing on that cell's front edge.
                FrontEnd(left, cx, edge, columnOf, columns, p, out upperLeft, out lowerLeft);
                FrontEnd(right, cx + 1, edge, columnOf, columns, p, out upperRight, out lowerRight);
                int start = shape.Verts.Count;
                foreach (Vector3 q in new[] { upperLeft, upperRight, lowerRight, lowerLeft })
                {
                    shape.Verts.Add(q - Arrival);
                    shape.Normals.Add(Vector3.back);
                    shape.Uv.Add(new Vector2(q.x, q.y) * 0.1f);
                    print = Fold(print, q);
                }
                shape.Rest.Add(start);
                shape.Rest.Add(start + 1);
                shape.Rest.Add(start + 2);
                shape.Rest.Add(start);
                shape.Rest.Add(start + 2);
                shape.Rest.Add(start + 3);
                shape.Fronts++;
            }
            // The counts go into the print last, so two layouts with the same vertices but
            // different counts still differ.
            print = FinalAscentSummitScree.Fold(print, shape.TopCells);
            print = FinalAscentSummitScree.Fold(print, shape.CapCells);
            print = FinalAscentSummitScree.Fold(print, shape.Columns);
            shape.Print = FinalAscentSummitScree.Fold(print, shape.Fronts);
            return shape;
        }

        /// <summary>
        /// Records the Top index of each triangle added since from, under the cell's key.
        /// </summary>
        private static void Note(Shape s, int x, int z, int from)
        {
            int key = CellKey(x, z);
            List<int> cell;
            if (!s.ByCell.TryGetValue(key, out cell)) s.ByCell[key] = cell = new List<int>();
            for (int k = from; k < s.Top.Count; k += 3) cell.Add(k);
        }

        /// <summary>
        /// The +1 lets TopAt ask for neighbours at -1: cell (0, 0) is 4097 and (-1, -1) is 0. Keys
        /// stay unique while z + 1 stays below 4096.
        /// </summary>
        private static int CellKey(int x, int z)
        {
            return (x + 1) * 4096 + (z + 1);
        }

        private static float CornerX(Plan p, int cx)
        {
            return p.X0 + cx * 4f;
        }

        private static float CornerZ(Plan p, int cz)
        {
            return p.Z0 + cz * 4f;
        }

        /// <summary>
        /// Lookup table filled with -1, meaning no vertex yet.
        /// </summary>
        private static int[] Fresh(int n)
        {
            var table = new int[n];
            for (int k = 0; k < n; k++) table[k] = -1;
            return table;
        }

        /// <summary>
        /// Fills inside flags in the corner order Split, EdgeOf and CornerCode expect, and counts
        /// them.
        /// </summary>
        private static int Corners(float[,] value, int x, int z, bool[] inside)
        {
            inside[0] = value[x, z] > 0f;
            inside[1] = value[x + 1, z] > 0f;
            inside[2] = value[x + 1, z + 1] > 0f;
            inside[3] = value[x, z + 1] > 0f;
            return (inside[0] ? 1 : 0) + (inside[1] ? 1 : 0) + (inside[2] ? 1 : 0) + (inside[3] ? 1 : 0);
        }

        /// <summary>
        /// True only for a diagonal saddle whose cell centre samples outside or on the line.
        /// </summary>
        private static bool Split(bool[] inside, int x, int z, Plan p)
        {
            return inside[0] == inside[2] && inside[1] == inside[3] && inside[0] != inside[1]
                && Field(CornerX(p, x) + 2f, CornerZ(p, z) + 2f, p) <= 0f;
        }

        /// <summary>
        /// Shared edge codes: horizontal edges are even, vertical edges odd, each named by its
        /// lower-left corner. With W = 115, edge 0 of cell (2, 3) and edge 2 of cell (2, 2) are
        /// both (3 × 115 + 2) × 2 = 694, which lets chains link across cells.
        /// </summary>
        private static int EdgeOf(Plan p, int x, int z, int i)
        {
            int W = p.Nx + 1;
            switch (i)
            {
                case 0: return ((z * W + x) << 1);               // bottom, left to right
                case 1: return ((z * W + x + 1) << 1) | 1;       // right, bottom to top
                case 2: return (((z + 1) * W + x) << 1);         // top, right to left
                default: return ((z * W + x) << 1) | 1;          // left, top to bottom
            }
        }

        /// <summary>
        /// Index of corner i as z × (Nx + 1) + x, the same numbering as the value array.
        /// </summary>
        private static int CornerCode(Plan p, int x, int z, int i)
        {
            int a = x + (i == 1 || i == 2 ? 1 : 0);
            return ((z + (i >= 2 ? 1 : 0)) * (p.Nx + 1) + a);
        }

        /// <summary>
        /// Rotates the polygon left lead times so that entry lead comes first.
        /// </summary>
        private static void Rotate(int[] poly, int count, int lead)
        {
            for (int k = 0; k < lead; k++)
            {
                int first = poly[0];
                for (int j = 1; j < count; j++) poly[j - 1] = poly[j];
                poly[count - 1] = first;
            }
        }

        /// <summary>
        /// Decodes an edge code and places the zero crossing by linear interpolation. With 2 at the
        /// lower corner and -0.6 at the other, f = 2 / 2.6 ≈ 0.77, so the crossing lies 3.08 into
        /// the 4-unit edge.
        /// </summary>
        private static Vector2 Crossing(float[,] value, int edge, Plan p)
        {
            int e = edge >> 1;
            int W = p.Nx + 1;
            int b = (e % W);
            int q = (e / W);
            bool horizontal = (edge & 1) == 0;
            int x1 = horizontal ? b + 1 : b;
            int z1 = horizontal ? q : q + 1;
            float ta = value[b, q];
            float f = ta / (ta - value[x1, z1]);
            return new Vector2(CornerX(p, b) + (CornerX(p, x1) - CornerX(p, b)) * f,
                               CornerZ(p, q) + (CornerZ(p, z1) - CornerZ(p, q)) * f);
        }

        /// <summary>
        /// Signed field, positive inside the footing. Max acts as union and Min as intersection of
        /// region terms, and 0.5 plus wobble shifts the boundary.
        /// </summary>
        private static float Field(float x, float z, Plan p)
        {
            // Deck: the disc of radius 200 around the centre, united with the strip behind the
            // lip's front, then cut to start 8 past Z0.
            if (p.Deck) return Mathf.Min(
                Mathf.Max(200f - Radius(x, z), Mathf.Min(DeckStrip(x, z, p), DeckFront(x, z, p))) + 0.5f + Wobbled(x, z, p),
                z - p.Z0 - 8f);
            if (p.Lifted) return Mathf.Min(
                Mathf.Max(200f - Radius(x, z), Mathf.Min(RiseStrip(x, z), z - RiseFront(x, p))) + 0.5f + Wobbled(x, z, p),
                z - p.Z0 - 8f);
            // First and plain: the disc united with the lane strip up to CentreZ, widened by the
            // wobble.
            if (!p.Roof) return Mathf.Max(200f - Radius(x, z),
                Mathf.Min(Half(z, p.First) - Mathf.Abs(x - LaneX), CentreZ - z)) + 0.5f + Wobbled(x, z, p);
            // Hill: the disc, hill strip and bank united, then cut 123 around the earlier tower
            // and 8 past Z0.
            return Mathf.Min(Mathf.Min(Mathf.Max(Mathf.Max(200f - Radius(x, z), HillStrip(x, z)), HillBank(x, z, p))
                + 0.5f + Wobbled(x, z, p), TowerRadius(x, z, p) - CrownIn), z - p.Z0 - 8f);
        }

        /// <summary>
        /// Strip for the deck plan. Its half-width goes from 253 to 200 and its centre slides from
        /// the lip centre to the lane as z nears CentreZ.
        /// </summary>
        private static float DeckStrip(float x, float z, Plan p)
        {
            float blend = FinalAscentSummitScree.Smooth((z - p.NarrowFrom) / (CentreZ - p.NarrowFrom));
            float wob = DeckSideWander * (2f * FinalAscentSummitScree.Noise(z / DeckSideWave, x < p.LipCentre ? 3.7f : 8.3f, p.Seed ^ WobbleSalt) - 1f)
                      * SideShare(x, z, p);
            // At full blend the wander cancels: 253 + wob - 53 - wob = 200.
            float full = DeckHalf + wob + (-53f - wob) * blend;
            float lip = p.LipCentre + (LaneX - p.LipCentre) * blend;
            return Mathf.Min(full - Mathf.Abs(x - lip), CentreZ - z);
        }

        /// <summary>
        /// Positive behind the lip's front edge at this x, in footing z.
        /// </summary>
        private static float DeckFront(float x, float z, Plan p)
        {
            return z + p.ToLip.z - p.Join.Front(x + p.ToLip.x);
        }

        /// <summary>
        /// Weight of side wander and wobble on the deck: a Smooth ramp starting 10 behind the
        /// join's back and running over 16.
        /// </summary>
        private static float SideShare(float x, float z, Plan p)
        {
            return FinalAscentSummitScree.Smooth((z - JoinBack(x, p) - DeckSideFrom) / DeckSideIn);
        }

        /// <summary>
        /// The join's back edge converted to footing z.
        /// </summary>
        private static float JoinBack(float x, Plan p)
        {
            return p.Join.Back(x + p.ToLip.x) - p.ToLip.z;
        }

        /// <summary>
        /// The lip's height converted to footing coordinates.
        /// </summary>
        private static float LipAt(float x, float z, Plan p)
        {
            return p.Join.Lip(x + p.ToLip.x, z + p.ToLip.z) - p.ToLip.y;
        }

        /// <summary>
        /// Plain strip limited to the part between FrontZ and CentreZ, for the hill.
        /// </summary>
        private static float HillStrip(float x, float z)
        {
            return Mathf.Min(Mathf.Min(Half(z, false) - Mathf.Abs(x - LaneX), CentreZ - z), z - FrontZ);
        }

        /// <summary>
        /// Bank region: half-width BankNear plus up to 64 as the ramp runs from TowerZ + BankFoot
        /// toward FrontZ, with the divisor kept at least 1, and ending at z 1862.
        /// </summary>
        private static float HillBank(float x, float z, Plan p)
        {
            float rear = p.TowerZ + BankFoot;
            float ease = FinalAscentSummitScree.Smooth((z - rear) / Mathf.Max(FrontZ - rear, 1f));
            return Mathf.Min(BankNear + 64f * ease - Mathf.Abs(x - LaneX), 1862f - z);
        }

        /// <summary>
        /// Smooth twin of Field used for gradients in Outward. Its final branch serves the hill, as
        /// Outward only calls it for hill, lifted and deck plans.
        /// </summary>
        private static float Soft(float x, float z, Plan p)
        {
            if (p.Deck) return SoftMin(
                SoftMax(200f - Radius(x, z), SoftMin(DeckStrip(x, z, p), DeckFront(x, z, p))) + 0.5f + Wobbled(x, z, p),
                z - p.Z0 - 8f);
            if (p.Lifted) return SoftMin(
                SoftMax(200f - Radius(x, z), SoftMin(RiseStrip(x, z), z - RiseFront(x, p))) + 0.5f + Wobbled(x, z, p),
                z - p.Z0 - 8f);
            float strip = SoftMin(SoftMin(Half(z, false) - Mathf.Abs(x - LaneX), CentreZ - z), z - FrontZ);
            return SoftMin(SoftMin(SoftMax(SoftMax(200f - Radius(x, z), strip), HillBank(x, z, p))
                + 0.5f + Wobbled(x, z, p), TowerRadius(x, z, p) - CrownIn), z - p.Z0 - 8f);
        }

        /// <summary>
        /// Adds up to 3 near a tie, blending over a 12 gap. Equal inputs give max + 3, a gap of 6
        /// gives max + 0.75, and 12 or more gives the plain max.
        /// </summary>
        private static float SoftMax(float a, float b)
        {
            float t = Mathf.Clamp01((12f - Mathf.Abs(a - b)) / 12f);
            return Mathf.Max(a, b) + t * t * 12f * 0.25f;
        }

        /// <summary>
        /// Mirror of SoftMax: subtracts up to 3 near a tie.
        /// </summary>
        private static float SoftMin(float a, float b)
        {
            float t = Mathf.Clamp01((12f - Mathf.Abs(a - b)) / 12f);
            return Mathf.Min(a, b) - t * t * 12f * 0.25f;
        }

        /// <summary>
        /// Edge wobble of up to 16 plus 4 of fine noise. Its weight is full on hills and lifted
        /// plans, follows SideShare on decks, and fades in past FrontZ otherwise.
        /// </summary>
        private static float Wobbled(float x, float z, Plan p)
        {
            float seam = p.Roof || p.Lifted ? 1f
                       : p.Deck ? SideShare(x, z, p)
                       : p.First ? FinalAscentSummitScree.Smooth((z - FrontZ - WobbleFrom) / WobbleFade)
                       : FinalAscentSummitScree.Smooth((z - FrontZ - SideFrom) / SideFade);
            if (seam <= 0f) return 0f;
            // The coarse noise goes through Smooth twice before being scaled by Wobble.
            float sw = FinalAscentSummitScree.Smooth(FinalAscentSummitScree.Smooth(FinalAscentSummitScree.Noise(x / WobbleScale, z / WobbleScale, p.Seed ^ WobbleSalt)));
            return seam * (Wobble * sw + WobbleFine * FinalAscentSummitScree.Noise(x / WobbleFineScale, z / WobbleFineScale, p.Seed ^ WobbleSalt ^ GrainSalt));
        }

        /// <summary>
        /// Lane strip half-width. It goes from FrontHalf 100 at FrontZ to Reach 200 at CentreZ, and
        /// stays 200 on first plans since FirstHalf equals Reach.
        /// </summary>
        private static float Half(float z, bool first)
        {
            float fade = FinalAscentSummitScree.Smooth((z - FrontZ) / (CentreZ - FrontZ));
            return first ? FirstHalf + (Reach - FirstHalf) * fade : FrontHalf + (Reach - FrontHalf) * fade;
        }

        /// <summary>
        /// Outward direction at a crossing. Hill, lifted and deck plans use the negated Soft
        /// gradient; first and plain plans build it directly and remove the wobble's gradient.
        /// </summary>
        private static Vector2 Outward(float x, float z, Plan p)
        {
            if (p.Roof || p.Lifted || p.Deck)
            {
                float gx = (Soft(x + 1f, z, p) - Soft(x - 1f, z, p)) * 0.5f;
                float gz = (Soft(x, z + 1f, p) - Soft(x, z - 1f, p)) * 0.5f;
                float mag = Mathf.Sqrt(gx * gx + gz * gz);
                return mag > 1e-6f ? new Vector2(-gx / mag, -gz / mag) : new Vector2(x > LaneX ? 1f : -1f, 0f);
            }
            bool first = p.First;
            float r = Mathf.Max(Radius(x, z), 1f);
            float u = (z - FrontZ) / (CentreZ - FrontZ);
            // sh tilts the side direction backward by how fast the strip widens with z. It is zero
            // for first plans and outside FrontZ to CentreZ.
            float sh = first || u <= 0f || u >= 1f ? 0f : 6f * u * (1f - u) / (CentreZ - FrontZ) * (Reach - FrontHalf);
            float inner = Mathf.Min(Half(z, first) - Mathf.Abs(x - LaneX), CentreZ - z);
            // shelf near 1 means the strip side dominates and the direction turns sideways; near 0
            // means the disc dominates and the direction turns radial from the centre.
            float shelf = FinalAscentSummitScree.Smooth(0.5f + (inner - (200f - r)) / 24f);
            float dirX = x > LaneX ? 1f : -1f;
            float wx = (Wobbled(x + 1f, z, p) - Wobbled(x - 1f, z, p)) * 0.5f;
            float wz = (Wobbled(x, z + 1f, p) - Wobbled(x, z - 1f, p)) * 0.5f;
            float ox = (x - CentreX) / r * (1f - shelf) + dirX * shelf - wx;
            float oz = (z - CentreZ) / r * (1f - shelf) - sh * shelf - wz;
            float om = Mathf.Sqrt(ox * ox + oz * oz);
            return om > 1e-6f ? new Vector2(ox / om, oz / om) : new Vector2(dirX, 0f);
        }

        /// <summary>
        /// Builds one rock-face column at a crossing. The brink is swung outward by noise, lowered
        /// at the crest, and then given Levels rows down to the underside, each pushed out by chip
        /// noise and terraces.
        /// </summary>
        private static Column MakeColumn(Vector2 at, float along, Plan p)
        {
            uint seed = p.Seed;
            Vector2 o = Outward(at.x, at.y, p);
            // Face relief is held back near the front: behind the join on decks, past FrontZ on
            // first and plain plans.
            float shelf = p.Roof || p.Lifted ? 1f
                : p.Deck ? FinalAscentSummitScree.Smooth((at.y - JoinBack(at.x, p) - Junction) / FrontFade)
                : FinalAscentSummitScree.Smooth((at.y - FrontZ - FrontCalm) / FrontFade);
            float swagA = RockTop * FinalAscentSummitScree.Noise(along / RockAlong, 0.37f, seed ^ TopSalt) + TopJag * FinalAscentSummitScree.Noise(along / TopJagAlong, 0.71f, seed ^ JagSalt);
            float ox = Sixteenth(at.x + o.x * shelf * swagA);
            float oz = Sixteenth(at.y + o.y * shelf * swagA);
            float crest = Mathf.Max(FinalAscentExitLip.Plate(along, 0.5f, seed ^ CrestSalt, CrestAlong, 1f, 1f, 0f, PlateSeam), 0f);
            float bareTop = Sixteenth(Height(ox, oz, p) - shelf * CrestDrop * crest);
            float bareCap = Underside(at.x, at.y, p);
            float term = BandShift * FinalAscentSummitScree.Noise(along / BandAlong, 0.53f, seed ^ BandSalt);
            var rows = new Vector3[Levels + 1];
            var sag = new float[Levels + 1];
            rows[0] = new Vector3(ox, bareTop, oz);
            for (int k = 1; k <= Levels; k++)
            {
                // depth here holds the row's height, and y below holds its distance under the
                // brink.
                float depth = Sixteenth(bareTop - RowDepth(k, bareTop - bareCap));
                float y = bareTop - depth;
                float chip = Rock * FinalAscentSummitScree.Noise(along / RockAlong, depth / RockHigh, seed ^ FaceSalt)
                    + Grain * FinalAscentSummitScree.Noise(along / GrainAlong, depth / GrainHigh, seed ^ GrainSalt)
                    + FinalAscentExitLip.Plate(along, depth, seed ^ PlateSalt, PlateAlong, PlateHigh, Plate, PlateTilt, PlateSeam)
                    + Rib * FinalAscentExitLip.Signed(along / RibAlong, depth / RibHigh, seed ^ RibSalt);
                // Near the brink the offset stays at the top swag; by Blend depth it becomes the
                // chip noise, with terrace lean added.
                float sideways = swagA + (chip - swagA) * FinalAscentSummitScree.Smooth(y / Blend) + Steps(y, term);
                // Offsets fade to zero over the last Tail above the underside, so the bottom row
                // meets the cap edge.
                float keep = 1f - FinalAscentSummitScree.Smooth((y - (bareTop - bareCap - Tail)) / Tail);
                sag[k] = shelf * sideways * keep;
                rows[k] = new Vector3(Sixteenth(at.x + o.x * sag[k]), depth, Sixteenth(at.y + o.y * sag[k]));
            }
            return new Column { Rows = rows, Out = o, Along = along, At = at, Off = sag };
        }

        /// <summary>
        /// Keeps neighbouring columns from folding through each other. Per level, when outward
        /// offsets would close a pair below Keep of their spacing, both offsets shrink. It repeats
        /// up to six passes until nothing moves.
        /// </summary>
        private static void Unfold(List<Column> columns, List<int> runOf, List<int> firstOf, List<bool> closed)
        {
            bool any = false;
            for (int pass = 0; pass < UnfoldPasses; pass++)
            {
                bool moved = false;
                for (int i = 0; i < columns.Count; i++)
                {
                    int next = i + 1;
                    if (next >= columns.Count || runOf[next] != runOf[i])
                    {
                        // The last column of a closed chain pairs with its first; open chain ends
                        // have no next.
                        if (!closed[runOf[i]] || firstOf[runOf[i]] == i) continue;
                        next = firstOf[runOf[i]];
                    }
                    var a = columns[i];
                    var b = columns[next];
                    Vector2 lna = b.At - a.At;
                    float span = lna.magnitude;
                    if (span < 1e-3f) continue;
                    lna *= 1f / span;
                    float da = a.Out.x * lna.x + a.Out.y * lna.y;
                    float db = b.Out.x * lna.x + b.Out.y * lna.y;
                    for (int k = 1; k <= Levels; k++)
                    {
                        // met is the change in spacing at this level from the two offsets
                        // projected on the line between the columns.
                        float met = b.Off[k] * db - a.Off[k] * da;
                        if (span + met < Keep * span)
                        {
                            // The shrink leaves exactly Keep of the span. With span 4 and met -5:
                            // shrink = 0.75 × 4 / 5 = 0.6, and the spacing becomes 4 - 3 = 1.
                            float shrink = Mathf.Clamp01(-(1f - Keep) * span / met);
                            a.Off[k] *= shrink;
                            b.Off[k] *= shrink;
                            moved = true;
                        }
                    }
                }
                any |= moved;
                if (!moved) break;
            }
            if (!any) return;
            // Column is a struct but Rows and Off are arrays, so writes through these copies reach
            // the list's columns.
            foreach (var c in columns)
            {
                var col = c;
                for (int k = 1; k <= Levels; k++) col.Rows[k] = new Vector3(Sixteenth(col.At.x + col.Out.x * col.Off[k]), col.Rows[k].y, Sixteenth(col.At.y + col.Out.y * col.Off[k]));
            }
        }

        /// <summary>
        /// Depth of row k below the brink. Example with total 137.8: rows 1 to 16 reach 21, row 19
        /// lies at 21 + 116.8 × 0.5 × 0.7 ≈ 61.9, and row 22 at 137.8.
        /// </summary>
        private static float RowDepth(int k, float total)
        {
            float head = Mathf.Min(TopZone, total * TopShare);
            if (k <= TopRows) return head * k / (float)TopRows;
            float t = (k - TopRows) / (float)(Levels - TopRows);
            return head + (total - head) * t * (0.4f + 0.6f * t);
        }

        /// <summary>
        /// Terrace lean at a depth, measured relative to the band shift so the brink itself leans
        /// 0, and capped at LeanMost.
        /// </summary>
        private static float Steps(float depth, float shift)
        {
            float cb = FinalAscentExitLip.Terrace(FinalAscentExitLip.Terrace(depth / Band + shift, 1f), 1f)
                     - FinalAscentExitLip.Terrace(FinalAscentExitLip.Terrace(shift, 1f), 1f);
            return Mathf.Min(LeanTop * Band * cb, LeanMost);
        }

        /// <summary>
        /// Triangle fan from poly[0]. Top triangles wind one way and cap triangles the other, so
        /// the cap faces down.
        /// </summary>
        private static void Fan(Shape s, int[] poly, int count, bool top, int[] cornerAt, Dictionary<int, int> edgeAt,
                                Dictionary<int, int> columnOf, List<Column> columns, Plan p, ref uint print)
        {
            int anchor = Vertex(s, poly[0], top, cornerAt, edgeAt, columnOf, columns, p, ref print);
            int prev = Vertex(s, poly[1], top, cornerAt, edgeAt, columnOf, columns, p, ref print);
            for (int k = 2; k < count; k++)
            {
                int cur = Vertex(s, poly[k], top, cornerAt, edgeAt, columnOf, columns, p, ref print);
                var up = top ? s.Top : s.Rest;
                up.Add(anchor);
                up.Add(top ? cur : prev);
                up.Add(top ? prev : cur);
                prev = cur;
            }
        }

        /// <summary>
        /// Returns the vertex for a corner code (≥ 0) or crossing code (-1 - edge), creating it
        /// once per surface. Crossing vertices take the column's top or bottom row, so surfaces
        /// meet the rock face exactly.
        /// </summary>
        private static int Vertex(Shape s, int code, bool top, int[] cornerAt, Dictionary<int, int> edgeAt,
                                  Dictionary<int, int> columnOf, List<Column> columns, Plan p, ref uint print)
        {
            int got;
            if (code >= 0 ? (got = cornerAt[code]) >= 0 : edgeAt.TryGetValue(-1 - code, out got)) return got;
            Vector3 pos;
            if (code >= 0)
            {
                float lx = CornerX(p, code % (p.Nx + 1));
                float lz = CornerZ(p, code / (p.Nx + 1));
                // Corners take Height on the top and Underside on the cap.
                pos = new Vector3(lx, top ? Height(lx, lz, p) : Underside(lx, lz, p), lz);
            }
            else
            {
                var rows = columns[columnOf[-1 - code]].Rows;
                pos = top ? rows[0] : rows[Levels];
            }
            int index = s.Verts.Count;
            if (code >= 0) cornerAt[code] = index; else edgeAt[-1 - code] = index;
            s.Verts.Add(pos - Arrival);
            if (top)
            {
                float gx = (Height(pos.x + 1f, pos.z, p) - Height(pos.x - 1f, pos.z, p)) * 0.5f;
                float gz = (Height(pos.x, pos.z + 1f, p) - Height(pos.x, pos.z - 1f, p)) * 0.5f;
                s.Normals.Add(new Vector3(-gx, 1f, -gz).normalized);
            }
            else
            {
                float gx = (Underside(pos.x + 1f, pos.z, p) - Underside(pos.x - 1f, pos.z, p)) * 0.5f;
                float gz = (Underside(pos.x, pos.z + 1f, p) - Underside(pos.x, pos.z - 1f, p)) * 0.5f;
                s.Normals.Add(new Vector3(gx, -1f, gz).normalized);
            }
            // Top and cap UVs follow position at one tenth scale. Deck plans use lip coordinates
            // so the texture lines up with the lip.
            s.Uv.Add(p.Deck ? new Vector2(pos.x + p.ToLip.x, pos.z + p.ToLip.z) * 0.1f : new Vector2(pos.x, pos.z) * 0.1f);
            print = Fold(print, pos);
            return index;
        }

        /// <summary>
        /// Adds the unnormalised cross product to each corner, weighting wall normals by triangle
        /// area.
        /// </summary>
        private static void Face(Shape s, int a, int b, int c)
        {
            var n = Vector3.Cross(s.Verts[b] - s.Verts[a], s.Verts[c] - s.Verts[a]);
            s.Normals[a] = s.Normals[a] + n;
            s.Normals[b] = s.Normals[b] + n;
            s.Normals[c] = s.Normals[c] + n;
            s.Rest.Add(a); s.Rest.Add(b); s.Rest.Add(c);
        }

        /// <summary>
        /// Front panel end: an inside corner, or a crossing with no column, gives the surface
        /// heights at the corner; otherwise the crossing's column top and bottom.
        /// </summary>
        private static void FrontEnd(bool corner, int cx, int edge, Dictionary<int, int> columnOf, List<Column> columns,
                                     Plan p, out Vector3 upper, out Vector3 lower)
        {
            int column;
            if (corner || !columnOf.TryGetValue(edge, out column))
            {
                float lx = CornerX(p, cx);
                float lz = CornerZ(p, 0);
                upper = new Vector3(lx, Height(lx, lz, p), lz);
                lower = new Vector3(lx, Underside(lx, lz, p), lz);
            }
            else
            {
                upper = columns[column].Rows[0];
                lower = columns[column].Rows[Levels];
            }
        }

        /// <summary>
        /// Folds a position into the print at 1/16 resolution.
        /// </summary>
        private static uint Fold(uint print, Vector3 q)
        {
            print = FinalAscentSummitScree.Fold(print, Mathf.RoundToInt(q.y * 16f));
            print = FinalAscentSummitScree.Fold(print, Mathf.RoundToInt(q.x * 16f));
            return FinalAscentSummitScree.Fold(print, Mathf.RoundToInt(q.z * 16f));
        }

        /// <summary>
        /// True when all four corners of the cell lie within Hollow of the centre.
        /// </summary>
        private static bool Covered(int x, int z, Plan p)
        {
            for (int k = 0; k < 4; k++)
                if (Radius(CornerX(p, x + (k & 1)), CornerZ(p, z + (k >> 1))) >= Hollow) return false;
            return true;
        }

        private static float Radius(float x, float z)
        {
            float dx = x - CentreX, dz = z - CentreZ;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Distance from the earlier tower in this frame.
        /// </summary>
        private static float TowerRadius(float x, float z, Plan p)
        {
            float dx = x - p.TowerX, dz = z - p.TowerZ;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Bank spot test: 2 inside the edge, 2 past the bank foot, behind FrontZ, and either 14
        /// off the lane or wholly in front of z 1850.
        /// </summary>
        private static bool OnBank(float x, float z, float r, Plan p)
        {
            return Field(x, z, p) >= r + 2f && TowerRadius(x, z, p) - r >= BankFoot + 2f
                && z <= FrontZ && (Mathf.Abs(x - LaneX) - r >= 14f || z + r <= 1850f);
        }

        /// <summary>
        /// Top height for the plan. Deck plans use DeckHeight. The rest start at Floor and add a
        /// lip rise past z 1944, hill noise and relief away from the citadel dome, plus banks per
        /// plan.
        /// </summary>
        private static float Height(float x, float z, Plan p)
        {
            if (p.Deck) return DeckHeight(x, z, p);
            // First dome: relief and hill noise only where three ramps allow: 14 off the lane, 24
            // past FrontZ, and beyond BaseR 184 from the centre.
            if (p.First)
            {
                float feather = FinalAscentSummitScree.Smooth((Mathf.Abs(x - LaneX) - FirstLane) / FirstLane);
                float wake = FinalAscentSummitScree.Smooth((z - FrontZ - FirstFlat) / FirstFlat);
                float dome = FinalAscentSummitScree.Smooth((Radius(x, z) - BaseR) / 16f);
                float grade = FirstShare * p.Hill * FinalAscentSummitScree.Noise(x / HillScale, z / HillScale, p.Seed);
                return Sixteenth(Floor + feather * wake * dome * (grade + Rough(x, z, p)));
            }
            // leveled blends from 0 to 1 over the 16 units beyond BaseR 184, keeping the top at
            // Floor around the citadel.
            float leveled = FinalAscentSummitScree.Smooth((Radius(x, z) - BaseR) / 16f);
            float lip = FinalAscentSummitScree.Smooth((z - LipFrom) / LipBlend);
            float swell = HillShare * p.Hill * FinalAscentSummitScree.Noise(x / HillScale, z / HillScale, p.Seed);
            float roast = leveled > 0f ? Rough(x, z, p) : 0f;
            // Lifted: the larger of side rise and lip rise plus relief, then the front bank's dip
            // and bumps added outside the dome weight.
            if (p.Lifted)
                return Sixteenth(Floor + leveled * (Mathf.Max(SideRise(x, z, p), lip * (LipHeight + swell)) + roast) + RiseBank(x, z, p));
            float row = Floor + leveled * (lip * (LipHeight + swell) + roast);
            return Sixteenth(p.Roof ? row + Bank(x, z, p) : row);
        }

        /// <summary>
        /// Deck top in lip coordinates. Behind the join's back it recovers from the roof sink
        /// toward the deck with coarse and fine relief. Between front and back it runs from just
        /// under the lip down toward the rubble level.
        /// </summary>
        private static float DeckHeight(float x, float z, Plan p)
        {
            float lx = x + p.ToLip.x, lz = z + p.ToLip.z;
            float back = p.Join.Back(lx);
            float behind = lz - back;
            float tuck = FinalAscentSummitScree.Smooth((Mathf.Abs(x - LaneX) - DeckLane) / DeckLaneBlend)
                       * FinalAscentSummitScree.Smooth((Radius(x, z) - BaseR) / 16f);
            float roof = p.Join.Sink(lx);
            // Behind the back the roof sink fades over DeckRecover plus 2 per unit of sink.
            if (behind >= 0f)
            {
                float k = FinalAscentSummitScree.Smooth(behind / DeckRecover);
                float head = p.Join.Fine(lx, lz, k);
                head *= head < 0f ? FinalAscentSummitScree.Smooth((behind - DeckHollowFrom) / DeckHollowIn) : FinalAscentSummitScree.Smooth(behind / DeckReliefIn);
                float wave = tuck * (p.Join.Coarse(lx, lz, k) + head);
                float cover = FinalAscentSummitScree.Smooth(behind / (DeckRecover + DeckRecoverPer * roof));
                return Sixteenth(p.DeckFloor + wave - roof * (1f - cover));
            }
            // front goes 0 to 1 from the join's front to its back, with the span kept at least 1.
            float join = p.Join.Front(lx);
            float front = Mathf.Clamp01((lz - join) / Mathf.Max(back - join, 1f));
            float dip = p.Join.LipLow(lx, lz, DeckGloomUnder) - p.ToLip.y;
            float rubble = p.DeckFloor - roof + tuck * p.Join.Coarse(lx, lz, 0f);
            float margin = DeckTuckNear + (DeckTuck - DeckTuckNear) * (1f - front) * (1f - front);
            return Sixteenth(dip - margin - front * Mathf.Max(0f, dip - rubble));
        }

        /// <summary>
        /// Relief height. First plans take it whole; others fade it in off the lane and then by
        /// plan.
        /// </summary>
        private static float Rough(float x, float z, Plan p)
        {
            if (p.Relief == null) return 0f;
            if (p.First) return p.Relief.At(x, z);
            float ramp = FinalAscentFillRelief.OffLane(x, z, LaneX, 14f, float.NaN, p.Seed ^ ReliefSalt);
            if (ramp <= 0f) return 0f;
            float r = ramp * p.Relief.At(x, z);
            // Lifted: raised relief fades in past the bank front and sunken relief past the
            // arrival. Hill: relief fades in beyond the bank foot. Others keep it as is.
            return p.Lifted
                ? r * (r > 0f ? FinalAscentSummitScree.Smooth((z - RiseFront(x, p) - BankGrowFrom) / BankGrow)
                              : FinalAscentSummitScree.Smooth((z - Arrival.z - SinkFrom) / SinkGrow))
                : p.Roof ? r * FinalAscentSummitScree.Smooth((TowerRadius(x, z, p) - BankFoot - CrownCalm) / CrownGrow) : r;
        }

        /// <summary>
        /// Top height at a point. It uses the laid triangles when Lay has run, else the Height
        /// grid.
        /// </summary>
        private static float TopAt(float x, float z, Plan p)
        {
            var shape = p.Laid;
            if (shape != null)
            {
                int cellX = Mathf.FloorToInt((x - p.X0) / 4f);
                int cellZ = Mathf.FloorToInt((z - p.Z0) / 4f);
                var best = float.NegativeInfinity;
                for (int ix = -1; ix <= 1; ix++)
                for (int iz = -1; iz <= 1; iz++)
                {
                    List<int> gathered;
                    if (!shape.ByCell.TryGetValue(CellKey(cellX + ix, cellZ + iz), out gathered)) continue;
                    // Keeps the highest value Over gives for any triangle in the 3 × 3 cells
                    // around the point. Negative infinity means none answered and the grid
                    // fallback runs.
                    foreach (var triangle in gathered) best = Mathf.Max(best, FinalAscentFillRelief.Over(
                        shape.Verts[shape.Top[triangle]] + Arrival, shape.Verts[shape.Top[triangle + 1]] + Arrival,
                        shape.Verts[shape.Top[triangle + 2]] + Arrival, x, z));
                }
                if (!float.IsNegativeInfinity(best)) return best;
            }
            // The Height delegate is created on the first fallback and reused.
            return FinalAscentFillRelief.OnGrid(p.Corner ??= (gx, gz) => Height(gx, gz, p), p.X0, p.Z0, x, z);
        }

        /// <summary>
        /// Lifted strip: 26 narrower than the plain strip in front, widening back to it over z 1828
        /// to 1880.
        /// </summary>
        private static float RiseStrip(float x, float z)
        {
            float ease = 26f * (1f - FinalAscentSummitScree.Smooth((z - 1828f) / 52f));
            return Mathf.Min(Half(z, false) - ease - Mathf.Abs(x - LaneX), CentreZ - z);
        }

        /// <summary>
        /// Front edge of the lifted bank: 1840, pulled forward by up to 12 by two noise layers
        /// along x.
        /// </summary>
        private static float RiseFront(float x, Plan p)
        {
            float s = 0.7f * FinalAscentSummitScree.Noise(x / 31f, 0.21f, p.Seed ^ RiseSalt)
                    + 0.3f * FinalAscentSummitScree.Noise(x / 11f, 0.63f, p.Seed ^ RiseSalt ^ JagSalt);
            return 1840f - 12f * s;
        }

        /// <summary>
        /// Front bank of the lifted plan, zero from z 1880 forward. A dip up to RiseDrop eases in
        /// over 40 behind that line, reduced where the band holds, with bumps and a crest away from
        /// the lane.
        /// </summary>
        private static float RiseBank(float x, float z, Plan p)
        {
            float behind = 1880f - z;
            if (behind <= 0f) return 0f;
            float flank = FinalAscentSummitScree.Smooth((Mathf.Abs(x - LaneX) - 6f) / 10f);
            float bump = RiseLump * (2f * FinalAscentSummitScree.Noise(x / 9f, z / 7f, p.Seed ^ RiseSalt ^ GrainSalt) - 1f)
                       + 0.45f * (2f * FinalAscentSummitScree.Noise(x / 3.5f, z / 3f, p.Seed ^ RiseSalt ^ PlateSalt) - 1f);
            float crest = RiseSwell * (2f * FinalAscentSummitScree.Noise(x / 26f, z / 19f, p.Seed ^ RiseSalt ^ CrestSalt) - 1f);
            float along = FinalAscentSummitScree.Smooth((Mathf.Abs(x - LaneX) - 14f) / 20f);
            float band = RiseHold * along * FinalAscentSummitScree.Smooth(FinalAscentSummitScree.Noise(x / 34f, 0.47f, p.Seed ^ RiseSalt ^ BandSalt));
            // At the arrival the dip is -RiseDrop × Smooth(22 / 40) = -9 where band is zero.
            float dip = -RiseDrop * (1f - band) * FinalAscentSummitScree.Smooth(behind / 40f);
            return dip + (bump + crest * along) * flank * FinalAscentSummitScree.Smooth(behind / 6f);
        }

        /// <summary>
        /// Extra rise of 1.5 to 5.5 beyond 24 off the lane, easing in over 50.
        /// </summary>
        private static float SideRise(float x, float z, Plan p)
        {
            float side = FinalAscentSummitScree.Smooth((Mathf.Abs(x - LaneX) - SideRiseFrom) / SideRiseFade);
            if (side <= 0f) return 0f;
            float n = FinalAscentSummitScree.Noise(x / 30f, z / 30f, p.Seed ^ RiseSalt ^ BandSalt);
            return side * (SideRiseLow + SideRiseVar * n * n);
        }

        /// <summary>
        /// Bank term of the hill: -Rise at the bank foot, easing to 0 at a run that varies along x.
        /// At the foot the top sits at Floor - Rise, the earlier Citadel's crenels.
        /// </summary>
        private static float Bank(float x, float z, Plan p)
        {
            float out_ = TowerRadius(x, z, p) - BankFoot;
            if (out_ >= p.Run) return 0f;
            float run = p.Run * (RunLeast + (1f - RunLeast) * FinalAscentSummitScree.Noise(x / RunScale, 0.37f, p.Seed ^ RunSalt));
            float t = Mathf.Clamp01(out_ / run);
            float bump = BankBump * (2f * FinalAscentSummitScree.Noise(x / BankBumpScale, z / BankBumpScale, p.Seed ^ BumpSalt) - 1f);
            // The bump term 4t(1 - t) is zero at both ends, so the foot and top of the bank stay
            // exact.
            return -p.Rise * (1f - FinalAscentSummitScree.Smooth(t)) + bump * 4f * t * (1f - t);
        }

        /// <summary>
        /// Underside height. Decks are flat at Bottom; hills slope down from the tower. Others drop
        /// 12 under Floor at the rim and reach Bottom inside the 200 disc.
        /// </summary>
        private static float Underside(float x, float z, Plan p)
        {
            if (p.Deck) return Sixteenth(Bottom);
            if (p.Roof)
            {
                float near = p.UnderNear - UnderSlope * Mathf.Max(0f, TowerRadius(x, z, p) - UnderFrom);
                return Sixteenth(Mathf.Max(Bottom, near));
            }
            float deep = 1f - FinalAscentSummitScree.Smooth((Radius(x, z) - 200f - Wobbled(x, z, p)) / DepthBlend);
            // Lifted plans keep a minimum depth weight everywhere. Plain plans gain SideDeep
            // behind the front, and first plans keep the shallow rim.
            if (p.Lifted)
                deep = Mathf.Max(deep, Mathf.Max(SideDeep, 0.3020668f));
            else if (!p.First)
                deep = Mathf.Max(deep, SideDeep * FinalAscentSummitScree.Smooth((z - FrontZ - SideDeepFrom) / SideRun));
            // deep 0 gives 777.8 - 12 = 765.8; deep 1 gives 640.
            float drop = FrontDepth + (Floor - Bottom - FrontDepth) * deep;
            return Sixteenth(Floor - drop);
        }

        /// <summary>
        /// Lowest top at the centre and four points ±r along x and z.
        /// </summary>
        private static float Lowest(float x, float z, float r, Plan p)
        {
            return Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(TopAt(x, z, p), TopAt(x + r, z, p)), TopAt(x - r, z, p)), TopAt(x, z + r, p)), TopAt(x, z - r, p));
        }

        /// <summary>
        /// Rounds to 1/16: 777.83 becomes 777.8125.
        /// </summary>
        private static float Sixteenth(float y)
        {
            return Mathf.Round(y * 16f) / 16f;
        }

        /// <summary>
        /// Plans big piece groups. Each group takes the first lead of 64 tries that is far from
        /// other leads and fits, then up to two followers placed around it.
        /// </summary>
        private static List<BigPiece> PlanBig(Plan p, bool towers, bool rocks, Func<uint, bool, float, float> size, List<BigPiece> taken)
        {
            var placed = new List<BigPiece>();
            if (!towers && !rocks) return placed;
            // Deck plans use their grid's x range and start at Z0; the others start at FrontZ.
            float xMin = p.Deck ? p.X0 : -212.8f;
            float xMax = p.Deck ? p.X0 + p.Nx * Cell : 227.2f;
            float zMin = p.Deck ? p.Z0 : FrontZ;
            var leads = new List<BigPiece>();
            for (int group = 0; group < BigGroups && placed.Count < BigMost; group++)
            {
                bool left = (group & 1) == 0;
                for (int attempt = 0; attempt < BigTries; attempt++)
                {
                    // Rolls depend on seed, group and attempt only, so rejected tries don't change
                    // later groups.
                    uint roll = FinalAscentSummitScree.Mix(p.Seed, (uint)(BigSalt + group), (uint)attempt);
                    float x = left ? Mathf.Lerp(xMin, -18.8f, FinalAscentSummitScree.Roll(roll, 1)) : Mathf.Lerp(33.2f, xMax, FinalAscentSummitScree.Roll(roll, 1));
                    float z = Mathf.Lerp(zMin, CentreZ, FinalAscentSummitScree.Roll(roll, 2));
                    var lead = new BigPiece { X = x, Z = z, Roll = roll, Tall = towers, Share = 1f };
                    // Leads must be at least 50 apart, checked before sizing.
                    if (Near(leads, x, z, BigGap)) continue;
                    lead.R = size(roll, towers, 1f);
                    if (!BigFits(lead, p, taken, placed)) continue;
                    placed.Add(lead);
                    leads.Add(lead);
                    float pick = FinalAscentSummitScree.Roll(roll, 3);
                    // Followers are capped so each later group keeps a slot: in group 0 after its
                    // lead, 8 - 1 - 3 = 4.
                    int followers = Mathf.Min(pick < BigAlone ? 0 : pick < BigPair ? 1 : 2, BigMost - placed.Count - (BigGroups - 1 - group));
                    for (int follower = 1; follower <= followers && placed.Count < BigMost; follower++)
                    {
                        for (int k = 0; k < BigMemberTries; k++)
                        {
                            uint s = FinalAscentSummitScree.Mix(roll, (uint)(BigMemberSalt + follower), (uint)k);
                            float dx = FinalAscentSummitScree.Roll(s, 1) * 2f - 1f;
                            float dz = FinalAscentSummitScree.Roll(s, 2) * 2f - 1f;
                            float len = Mathf.Sqrt(dx * dx + dz * dz);
                            // Rejecting points outside the unit disc or near its centre gives a
                            // direction drawn evenly around the lead.
                            if (len < 0.2f || len > 1f) continue;
                            // A follower is a tower half the time when both types exist, and
                            // always matches the only type otherwise.
                            bool tall = towers && (!rocks || FinalAscentSummitScree.Roll(s, 3) < BigFollowTall);
                            float share = Mathf.Lerp(BigFollowMin, BigFollowMax, FinalAscentSummitScree.Roll(s, 11));
                            float r = size(s, tall, share);
                            // Example: radii 6 and 4 and a roll of 0.5 set the gap to 10 × 1.225 =
                            // 12.25.
                            float gap = (lead.R + r) * Mathf.Lerp(BigNear, BigFar, FinalAscentSummitScree.Roll(s, 12));
                            var piece = new BigPiece { X = x + dx / len * gap, Z = z + dz / len * gap, R = r, Roll = s, Tall = tall, Share = share };
                            if (BigFits(piece, p, taken, placed))
                            {
                                placed.Add(piece);
                                break;
                            }
                        }
                    }
                    // A group stops at its first fitting lead whether or not its followers fit.
                    break;
                }
            }
            return placed;
        }

        private static bool Near(List<BigPiece> leads, float x, float z, float gap)
        {
            foreach (BigPiece lead in leads)
            {
                float dx = lead.X - x;
                float dz = lead.Z - z;
                if (dx * dx + dz * dz < gap * gap) return true;
            }
            return false;
        }

        /// <summary>
        /// A piece fits when it has a real radius over 0.2, crowds neither taken spots nor planned
        /// pieces, and passes BigFree.
        /// </summary>
        private static bool BigFits(BigPiece b, Plan p, List<BigPiece> taken, List<BigPiece> placed)
        {
            return !float.IsNaN(b.R) && b.R > 0.2f && !Crowds(taken, b) && !Crowds(placed, b) && BigFree(b.X, b.Z, b.R, p);
        }

        private static bool Crowds(List<BigPiece> list, BigPiece b)
        {
            foreach (BigPiece other in list)
            {
                float dx = other.X - b.X;
                float dz = other.Z - b.Z;
                // Two rocks may come to 0.75 of their radius sum, pairs with a tower to 0.85:
                // rocks of 5 and 6 need 8.25.
                float room = (!other.Tall && !b.Tall ? 0.75f : 0.85f) * (other.R + b.R);
                if (dx * dx + dz * dz < room * room) return true;
            }
            return false;
        }

        /// <summary>
        /// Position rules for big pieces: lane, centre, outer reach, edge, and flat enough ground.
        /// </summary>
        private static bool BigFree(float x, float z, float r, Plan p)
        {
            float radius = Radius(x, z);
            if (z > CentreZ || Mathf.Abs(x - LaneX) - r < BigLane || radius - r < 189f || radius + r > BigOut || Field(x, z, p) < r + BigEdge)
                return false;
            // Lifted plans keep behind z 1884; hills keep behind 1866 and 137.5 from the earlier
            // tower.
            if (p.Lifted && z - r < 1884f || p.Roof && (z - r < 1866f || TowerRadius(x, z, p) - r < 137.5f))
                return false;
            if (p.Deck && (z - r < JoinBack(x - r, p) + BigJoin || z - r < JoinBack(x, p) + BigJoin || z - r < JoinBack(x + r, p) + BigJoin))
                return false;
            float low, high;
            BigGround(x, z, r, p, out low, out high);
            // The allowed rise grows with size: r 6 allows 1.5 + 2.1 = 3.6.
            return high - low <= BigRise + BigSlope * r;
        }

        /// <summary>
        /// Lowest and highest top over the centre and 24 ring samples.
        /// </summary>
        private static void BigGround(float x, float z, float r, Plan p, out float low, out float high)
        {
            low = TopAt(x, z, p);
            high = low;
            for (int ring = 1; ring <= 3; ring++)
            {
                float reach = r * ring / 3f;
                foreach (Vector2 dir in BigRing)
                {
                    float y = TopAt(x + dir.x * reach, z + dir.y * reach, p);
                    low = Mathf.Min(low, y);
                    high = Mathf.Max(high, y);
                }
            }
        }

        /// <summary>
        /// On-pivot towers count only the part above the pivot when the mesh reaches below it.
        /// </summary>
        private static float BigShown(FinalAscentSummitScree.Look look, bool tall, BigKit kit)
        {
            return look.Tall + (tall && kit.OnPivot ? Mathf.Min(look.Low, 0f) : 0f);
        }

        /// <summary>
        /// Scale for a big piece, or NaN when its shown height is under 0.2.
        /// </summary>
        private static float BigScale(FinalAscentSummitScree.Look look, bool tall, BigKit kit, uint s, float share)
        {
            float roll = FinalAscentSummitScree.Roll(s, 4);
            float radius = Mathf.Max(look.Radius, 0.2f);
            float shown = BigShown(look, tall, kit);
            if (shown < 0.2f) return float.NaN;
            // Towers: the height drawn with roll² between HMin and HMax, times share, over the
            // shown height, capped so the radius stays at most 9. Lava with roll 0.5 and share 1
            // wants 19.5, so scale 1.95 for shown 10.
            if (tall) return Mathf.Min(share * (kit.HMin + (kit.HMax - kit.HMin) * roll * roll) / shown, TowerRCap / radius);
            // Rocks: a radius of 5 to 9 times share over the look radius, capped so the height
            // stays at most 18. Radius 2 and roll 0.5 give 3.5.
            return Mathf.Min(share * (RockRMin + (RockRMax - RockRMin) * roll) / radius, RockTallCap / shown);
        }
    }
}
