/*
 * Shapes and dresses a desert start area: a dune height field broken by two or three flat-topped
 * table mountains, rocks set around their feet, and desert scenery, landmarks and supplies handed
 * to the base style through overrides. Plan rolls the dune wind and height. Once the plateau field
 * has mounds, Plan also picks mesa sites through ChooseSites and SiteFits, and caches the result
 * for the current plot in the static _layout. Terrain reads that cache to sum dunes and mesas at
 * each point, and Features puts foot rocks and adds their counts to it. Dress logs the totals,
 * strips berry bushes from under palms and clears the cache. Null plots, plots with no place, and
 * places that carry a mod id are left untouched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// Holds no instance state; the cache keeps a single plot's layout, and planning another plot
/// replaces it.
/// </summary>
internal sealed class FinalAscentStartMesa : FinalAscentStartStyle
{
    private const string Tag = "[FinalAscent]";
    private const string Sand = "M_DesertSand";
    /// <summary>
    /// Salts keyed into Roll calls and feature definitions, so the wind, mesa, foot and landmark
    /// draws stay apart from one another.
    /// </summary>
    private const uint SaltWind = 29953u;
    private const uint SaltMesa = 29954u;
    private const uint SaltFoot = 29955u;
    private const uint SaltLayer = 29968u;
    private const uint SaltOasis = 29984u;
    private const uint SaltGarden = 29985u;
    private const uint SaltPalms = 29986u;
    /// <summary>
    /// Dune height is drawn between DuneLow and DuneHigh metres, so a roll of 0.5 gives 1.6.
    /// DuneWave goes to Dune and to the log, and DuneLane and DuneFade go to Open, whose result
    /// scales the dunes.
    /// </summary>
    private const float DuneLow = 1.2f;
    private const float DuneHigh = 2f;
    private const float DuneWave = 28f;
    private const float DuneRatio = 2.5f;
    private const float DuneLane = 6f;
    private const float DuneFade = 8f;
    /// <summary>
    /// Mesa half-length and half-width ranges in metres; a half-width of at least TwoStepWide makes
    /// a two-step mesa possible.
    /// </summary>
    private const float HalfLongMin = 7f;
    private const float HalfLongMax = 11f;
    private const float HalfWideMin = 5f;
    private const float HalfWideMax = 8f;
    private const float TwoStepWide = 6.5f;
    /// <summary>
    /// Rise, riser, inset and rounding go to the Relief Mesa and Box calls. MesaFade is both the
    /// extra reach past Bound inside which a site affects terrain and the divisor that spreads the
    /// dune suppression.
    /// </summary>
    private const float MesaRise = 4f;
    private const float MesaRiser = 1.5f;
    private const float MesaInset = 3f;
    private const float MesaRound = 3f;
    private const float MesaFade = 6f;
    /// <summary>
    /// Clearances for SiteFits. MesaRim widens the sight-cone test, and MesaClear or MesaPadClear
    /// pads keep-out spots, the larger one when the spot radius reaches MesaPadDisc. MesaFromAnchor
    /// is the least centre distance from the anchor, MesaPathGap the gap to the path, MesaApart the
    /// gap between mesas, and MesaRamp trims the far z edge.
    /// </summary>
    private const float MesaRim = 8f;
    private const float MesaClear = 3f;
    private const float MesaPadClear = 7f;
    private const float MesaPadDisc = 10f;
    private const float MesaRamp = 26f;
    private const float MesaFromAnchor = 34f;
    private const float MesaPathGap = 12f;
    private const float MesaApart = 4f;
    /// <summary>
    /// Attempts per wanted mesa; kept below 64 so the slot ranges of different mesas in ChooseSites
    /// do not overlap.
    /// </summary>
    private const int MesaTries = 48;
    /// <summary>
    /// Foot rocks scale by 0.3 to 0.6 and sink by 35 to 50% of their scaled height. They sit 0.8 of
    /// their radius beyond the mesa edge and are refused where the normal's y falls under 0.6,
    /// steeper than about 53 degrees for a unit normal.
    /// </summary>
    private const float FootLow = 0.3f;
    private const float FootHigh = 0.6f;
    private const float FootSinkLow = 0.35f;
    private const float FootSinkHigh = 0.5f;
    private const float FootLean = 0.8f;
    private const float FootSteepest = 0.6f;

    private static readonly StartRelief Dunes = new StartRelief
    {
        Hill = 5f, Rough = 1.4f, Mounds = 30, MoundMax = 44f,
        RiseMin = 0.1f, RiseMax = 0.24f, RockMul = 1.2f
    };

    /// <summary>
    /// Prefab-name lists handed to the base style through Ridges and Plants.
    /// </summary>
    private static readonly string[] Ridge = new string[1] { "Desert_Segment/Platteau/Start" };

    private static readonly string[] Green = new string[4]
    {
        "Jungle_Weed_Big",
        "Jungle_Weed_Small",
        "Short Cactus Variant_Dry",
        "Tall Cactus Variant_Dry"
    };

    /// <summary>
    /// Name pools for the scenery layers. Hoodoos and Spires stand upright on their pivot,
    /// FieldHoodoos form field groups, and LowRocks make sunk outcrops.
    /// </summary>
    private static readonly string[] Hoodoos = new string[6]
    {
        "Desert_Rock 2",
        "Desert_Rock 8",
        "Desert_Rock 9",
        "Desert_Rock 10",
        "Desert_Rock 11",
        "Desert_Rock 13"
    };

    private static readonly string[] Spires = new string[1] { "Desert_Rock 7" };

    private static readonly string[] FieldHoodoos = new string[2] { "Desert_Rock 2", "Desert_Rock 9" };

    private static readonly string[] LowRocks = new string[3] { "Desert_Rock 6", "Desert_Rock 1", "Desert_Rock 5" };

    private static readonly string[] Cacti = new string[2] { "Short Cactus Variant_Dry", "Tall Cactus Variant_Dry" };

    private static readonly string[] Weeds = new string[2] { "Jungle_Weed_Big", "Jungle_Weed_Small" };

    private static readonly string[] Palms = new string[2] { "Jungle_PalmTree_Crook", "Jungle_PalmTree_Thin" };

    private static readonly string[] Bushes = new string[1] { "berrybush Beach" };

    /// <summary>
    /// Pool resolved through FinalAscentStartPool.Named in Features; if nothing resolves, no foot
    /// rocks are placed.
    /// </summary>
    private static readonly string[] Feet = new string[6]
    {
        "Desert_Rock 1",
        "Desert_Rock 3",
        "Desert_Rock 4",
        "Desert_Rock 5",
        "Desert_Rock 6",
        "Desert_Rock 12"
    };

    /// <summary>
    /// Boulders serve as lip, gate, back and scree rocks alike.
    /// </summary>
    private static readonly string[] Boulders = new string[2] { "RockFinal_Desert", "RockFinal_Desert 1" };

    private static readonly string[] Slabs = new string[3] { "Desert_Rock 3", "Desert_Rock 4", "Desert_Rock 6" };

    private const float RockLow = 1f;
    private const float RockHigh = 2f;
    private const int RockPow = 3;

    private const float CactusLow = 1f;
    private const float CactusHigh = 2f;
    private const int CactusPow = 3;

    private const float GrassLow = 1.5f;
    private const float GrassHigh = 2f;
    private const int GrassPow = 5;

    /// <summary>
    /// Each entry builds a layer through the factories below. The last four target StartZone.Fill
    /// with a non-zero fade, and the rest keep the default fade of 0. Every layer has its own salt,
    /// so every layer draws its own values.
    /// </summary>
    private static readonly StartLayer[] Scenery = new StartLayer[]
    {
        Hoodoo(Hoodoos, StartZone.Berm, 2, 2, 4, 24f, 29968u),
        Hoodoo(Hoodoos, StartZone.Back, 1, 2, 4, 24f, 29969u),
        Hoodoo(Spires, StartZone.Berm, 1, 2, 3, MesaRamp, 29970u),
        Hoodoo(FieldHoodoos, StartZone.Field, 3, 1, 2, 20f, 29982u),
        Hoodoo(Hoodoos, StartZone.Ring, 2, 1, 1, MesaPathGap, 29983u),
        Grove(StartZone.Field, 4, 29971u),
        Grove(StartZone.Field, 3, 29972u),
        Grove(StartZone.Ring, 2, 29973u),
        Single(StartZone.Ring, 6, "plant", 30001u),
        Single(StartZone.Front, 4, "plant", 30002u),
        Single(StartZone.Berm, 3, "tall", 30003u),
        Outcrops(StartZone.Field, 6f, 29987u),
        Outcrops(StartZone.Ring, 4f, 29988u),
        Single(StartZone.Bed, 2, "plant", 29974u),
        Grass(StartZone.Bed, 80f, 29975u),
        Grass(StartZone.Ring, 80f, 29976u),
        Grass(StartZone.Front, 80f, 29977u),
        Grass(StartZone.Field, 40f, 29978u),
        Grass(StartZone.PathEdge, 70f, 29979u),
        Grass(StartZone.Berm, 40f, 29980u),
        Grass(StartZone.Back, 40f, 29981u),
        Grove(StartZone.Fill, 3, 30016u, 0.8f),
        Single(StartZone.Fill, 6, "plant", 30017u, 0.8f),
        Outcrops(StartZone.Fill, 3f, 30018u, 0.7f),
        Grass(StartZone.Fill, 80f, 30019u, 0.5f)
    };

    /// <summary>
    /// Palms and spawner-kept bushes, named below as the Fallback of Oasis.
    /// </summary>
    private static readonly StartLandmark PalmGrove = new StartLandmark
    {
        DxMin = 32f,
        DxMax = 45f,
        Parts = new StartLayer[]
        {
            new StartLayer
            {
                Names = Palms,
                GroupMin = 3,
                GroupMax = 5,
                GroupReach = 8f,
                ScaleMin = 0.5f,
                ScaleMax = 1f,
                Shadow = true,
                Solid = true
            },
            new StartLayer
            {
                Names = Bushes,
                GroupMin = 2,
                GroupMax = 2,
                GroupReach = 5f,
                Keep = StartKeep.Spawner,
                Solid = true
            }
        },
        Salt = SaltPalms
    };

    /// <summary>
    /// The single Oasis prefab at a fixed 0.3 scale, 32 to 45 m off in x, with a cut of radius 15
    /// and depth 3.2; it is kept for heat and as a spawner.
    /// </summary>
    private static readonly StartLandmark Oasis = new StartLandmark
    {
        Names = new string[1] { "Oasis" },
        ScaleMin = 0.3f,
        ScaleMax = 0.3f,
        DxMin = 32f,
        DxMax = 45f,
        Footprint = 19f,
        Pedestal = 8f,
        CutRadius = 15f,
        CutDepth = 3.2f,
        Keep = StartKeep.Heat | StartKeep.Spawner,
        Twin = "oasis",
        Fallback = PalmGrove,
        Salt = SaltOasis
    };

    /// <summary>
    /// Side grove of five cacti with five to seven weeds around them.
    /// </summary>
    private static readonly StartLandmark Garden = new StartLandmark
    {
        Parts = new StartLayer[]
        {
            new StartLayer
            {
                Names = Cacti,
                GroupMin = 5,
                GroupMax = 5,
                GroupReach = 8f,
                ScaleMin = 1f,
                ScaleMax = 2f,
                Pow = 3,
                Shadow = true,
                Solid = true
            },
            new StartLayer
            {
                Names = Weeds,
                GroupMin = 5,
                GroupMax = 7,
                GroupReach = 5f,
                ScaleMin = 1.5f,
                ScaleMax = 2f,
                Pow = 5
            }
        },
        Salt = 29985u
    };

    /// <summary>
    /// Two aloe plants at chance 1, offset 14 to 17 in x and 22 to 30 in z.
    /// </summary>
    private static readonly StartSupply[] Aloes = new StartSupply[1]
    {
        new StartSupply
        {
            Item = "AloeVera",
            Count = 2,
            Chance = 1f,
            DxMin = 14f,
            DxMax = 17f,
            DzMin = 22f,
            DzMax = 30f
        }
    };

    private static readonly StartClimb Practice = new StartClimb
    {
        Rocks = new string[1] { "RockFinal_Desert" },
        Material = "M_DesertSand",
        TopMin = 6f,
        TopMax = 9f
    };

    /// <summary>
    /// Cache shared across calls: Plan reuses it for the same plot, and Dress resets it to null so
    /// the next start plans again.
    /// </summary>
    private static FinalAscentStartMesa.Layout _layout;

    /// <summary>
    /// Overrides that hand the tables above to the base style; the four boulder roles share one
    /// pool.
    /// </summary>
    internal override ChainKind Kind => ChainKind.Mesa;
    internal override StartRelief Relief => Dunes;
    internal override string[] Ridges => Ridge;
    internal override string[] Plants => Green;
    internal override StartLayer[] Layers => Scenery;
    internal override StartLandmark Landmark => Oasis;
    internal override StartLandmark SideGrove => Garden;
    internal override StartSupply[] Supplies => Aloes;
    internal override StartClimb Climb => Practice;
    internal override string[] LipRocks => Boulders;
    internal override string[] GateRocks => Boulders;
    internal override string[] BackRocks => Boulders;
    internal override string[] ScreeRocks => Boulders;
    internal override string[] StepStones => Slabs;
    internal override string RockMaterial => Sand;
    internal override float RockTiltMax => 3f;
    internal override float FillRocks => 0.4f;

    /// <summary>
    /// Builds an upright, pivot-placed rock layer. groups caps Most, and each group holds least to
    /// most members spread within reach, scaled 1 to 2 with Pow 3.
    /// </summary>
    private static StartLayer Hoodoo(string[] names, StartZone zone, int groups, int least, int most,
        float reach, uint salt)
    {
        return new StartLayer
        {
            Names = names,
            Zone = zone,
            Most = groups,
            GroupMin = least,
            GroupMax = most,
            GroupReach = reach,
            ScaleMin = 1f,
            ScaleMax = 2f,
            Pow = 3,
            OnPivot = true,
            Upright = true,
            Shadow = true,
            Solid = true,
            Kind = "rock",
            Salt = salt
        };
    }

    /// <summary>
    /// Cactus clusters of 3 to 5 plants within 12 m; fade defaults to 0.
    /// </summary>
    private static StartLayer Grove(StartZone zone, int groups, uint salt, float fade = 0f)
    {
        return new StartLayer
        {
            Names = Cacti,
            Zone = zone,
            Most = groups,
            GroupMin = 3,
            GroupMax = 5,
            GroupReach = 12f,
            ScaleMin = 1f,
            ScaleMax = 2f,
            Pow = 3,
            OnPivot = true,
            Shadow = true,
            Solid = true,
            Kind = "plant",
            Salt = salt,
            Fade = fade
        };
    }

    /// <summary>
    /// Lone cacti with no group settings; kind tags the layer, as "plant" or "tall" in Scenery.
    /// </summary>
    private static StartLayer Single(StartZone zone, int most, string kind, uint salt, float fade = 0f)
    {
        return new StartLayer
        {
            Names = Cacti,
            Zone = zone,
            Most = most,
            ScaleMin = 1f,
            ScaleMax = 2f,
            Pow = 3,
            OnPivot = true,
            Shadow = true,
            Solid = true,
            Kind = kind,
            Salt = salt,
            Fade = fade
        };
    }

    /// <summary>
    /// Density-based outcrops at perHa per hectare, with sink set between 0.45 and 0.52, tilt up to
    /// 6 degrees, and the sand material.
    /// </summary>
    private static StartLayer Outcrops(StartZone zone, float perHa, uint salt, float fade = 0f)
    {
        return new StartLayer
        {
            Names = LowRocks,
            Zone = zone,
            PerHa = perHa,
            ScaleMin = 1f,
            ScaleMax = 2f,
            Pow = 3,
            SinkMin = 0.45f,
            SinkMax = 0.52f,
            TiltMax = 6f,
            Shadow = true,
            Solid = true,
            Material = Sand,
            Kind = "rock",
            Salt = salt,
            Fade = fade
        };
    }

    /// <summary>
    /// Weed ground cover by density, with no shadow or solid flag set.
    /// </summary>
    private static StartLayer Grass(StartZone zone, float perHa, uint salt, float fade = 0f)
    {
        return new StartLayer
        {
            Names = Weeds,
            Zone = zone,
            PerHa = perHa,
            ScaleMin = 1.5f,
            ScaleMax = 2f,
            Pow = 5,
            Kind = "cover",
            Salt = salt,
            Fade = fade
        };
    }

    /// <summary>
    /// Returns the cached layout when it belongs to this plot and is either finished or cannot be
    /// finished yet because the field has no mounds; otherwise it rolls a new one.
    /// </summary>
    private static Layout Plan(FinalAscentStartPlot p)
    {
        FinalAscentStartCamp.PlateauPlot plateau = p as FinalAscentStartCamp.PlateauPlot;
        bool hasField = plateau != null && plateau.F.Mounds != null;
        Layout cached = _layout;
        // Plots are compared as references. A layout cached before the field existed has Ready
        // false and is rebuilt once Mounds is set, so early Terrain calls see dunes only and later
        // ones see the mesas too.
        if (cached != null && (object)cached.Plot == (object)p && (cached.Ready || !hasField))
        {
            return cached;
        }
        Layout layout = new Layout
        {
            Plot = p,
            Wind = FinalAscentStartRelief.Pick(p.Roll(SaltWind, 0, 0)),
            Height = DuneLow + (DuneHigh - DuneLow) * p.Roll(SaltWind, 0, 1)
        };
        // Sites are chosen only for a PlateauPlot with mounds; any other plot gets dunes without
        // mesas.
        if (hasField)
        {
            ChooseSites(layout, plateau);
            layout.Ready = true;
        }
        _layout = layout;
        return layout;
    }

    /// <summary>
    /// Wants 2 mesas when the roll is below 0.5, otherwise 3, and gives each up to MesaTries
    /// attempts. A mesa whose attempts all fail is dropped, so Sites can hold fewer than Wanted.
    /// </summary>
    private static void ChooseSites(Layout layout, FinalAscentStartCamp.PlateauPlot plot)
    {
        layout.Wanted = plot.Roll(SaltMesa, 0, 0) < 0.5f ? 2 : 3;
        // Usable window: 42 m in from both sides, 36 m past Z0, and MesaRamp short of Zf.
        float left = plot.Left + 42f;
        float right = plot.Right - 42f;
        float near = plot.Z0 + 36f;
        float far = plot.Zf - MesaRamp;
        for (int n = 0; n < layout.Wanted; n++)
        {
            for (int attempt = 0; attempt < MesaTries; attempt++)
            {
                // The slot 1 + n*64 + attempt keeps draws apart: mesa 0 uses slots 1 to 48 and
                // mesa 1 uses 65 to 112.
                int slot = 1 + n * 64 + attempt;
                float halfLong = HalfLongMin + (HalfLongMax - HalfLongMin) * plot.Roll(SaltMesa, slot, 0);
                float halfWide = HalfWideMin + (HalfWideMax - HalfWideMin) * plot.Roll(SaltMesa, slot, 1);
                // Half-width stays at least 1.5 m under half-length, so the long axis stays
                // longest; halfLong 7 with halfWide 8 becomes 5.5.
                halfWide = Mathf.Min(halfWide, halfLong - 1.5f);
                // Bound is the half-diagonal plus 1.5 m, a circle around the rectangle. For
                // halfLong 9 and halfWide 6.5 it is sqrt(123.25) + 1.5, about 12.6.
                float bound = Mathf.Sqrt(halfLong * halfLong + halfWide * halfWide) + 1.5f;
                // Skips the attempt when the window cannot hold that circle; otherwise the centre
                // draw below would land outside it.
                if (right - left < 2f * bound || far - near < 2f * bound)
                {
                    continue;
                }
                Site site = new Site
                {
                    X = left + bound + (right - left - 2f * bound) * plot.Roll(SaltMesa, slot, 4),
                    Z = near + bound + (far - near - 2f * bound) * plot.Roll(SaltMesa, slot, 5),
                    HalfLong = halfLong,
                    HalfWide = halfWide,
                    Bound = bound,
                    Dir = FinalAscentStartRelief.Pick(plot.Roll(SaltMesa, slot, 2)),
                    Steps = halfWide >= TwoStepWide && plot.Roll(SaltMesa, slot, 3) < 0.6f ? 2 : 1
                };
                if (SiteFits(layout, plot, site))
                {
                    layout.Sites.Add(site);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Rejects a site within 34 m of the anchor, inside the sight cone widened by MesaRim, near the
    /// path, crowding a keep-out spot, or crowding an earlier mesa. Distances are compared squared.
    /// </summary>
    private static bool SiteFits(Layout layout, FinalAscentStartCamp.PlateauPlot plot, Site site)
    {
        Vector3 anchor = plot.Anchor;
        float ax = site.X - anchor.x;
        float az = site.Z - anchor.z;
        if (ax * ax + az * az < MesaFromAnchor * MesaFromAnchor)
        {
            return false;
        }
        FinalAscentStartCamp.Field field = plot.F;
        if (FinalAscentStartCamp.InSightCone(field, site.X, site.Z, site.Bound + MesaRim))
        {
            return false;
        }
        // Samples the path at five z values from Z - Bound to Z + Bound in half-Bound steps; the
        // centre must stay Bound + 12 m from each sampled path x.
        for (int step = -2; step <= 2; step++)
        {
            float z = site.Z + 0.5f * site.Bound * step;
            if (Mathf.Abs(site.X - plot.PathX(z)) < site.Bound + MesaPathGap)
            {
                return false;
            }
        }
        foreach (FinalAscentStartCamp.Spot spot in field.KeepOut)
        {
            float dx = spot.X - site.X;
            float dz = spot.Z - site.Z;
            // Spots with R of at least 10 get 7 m of clearance and others get 3; R 10 with Bound
            // 12.6 needs 29.6 m between centres.
            float clear = spot.R + site.Bound + (spot.R >= MesaPadDisc ? MesaPadClear : MesaClear);
            if (dx * dx + dz * dz < clear * clear)
            {
                return false;
            }
        }
        foreach (Site other in layout.Sites)
        {
            float dx = other.X - site.X;
            float dz = other.Z - site.Z;
            // The circles of two mesas must keep at least 4 m apart.
            float apart = other.Bound + site.Bound + MesaApart;
            if (dx * dx + dz * dz < apart * apart)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Height at (x, z) is the dunes, scaled by an openness factor, plus the relief of every nearby
    /// mesa; plots treated as mod ground stay flat at 0.
    /// </summary>
    internal override float Terrain(FinalAscentStartPlot p, float x, float z)
    {
        if (ModGround(p))
        {
            return 0f;
        }
        Layout layout = Plan(p);
        // open starts from the plot's Open value and is multiplied by each nearby mesa's smoothed
        // Box value, which lowers the dunes around the mesas as that factor falls.
        float open = FinalAscentStartRelief.Open(p, x, z, DuneLane, DuneFade);
        float mesas = 0f;
        foreach (Site site in layout.Sites)
        {
            float dx = x - site.X;
            float dz = z - site.Z;
            float reach = site.Bound + MesaFade;
            // Points beyond Bound + MesaFade are left to the dunes alone; the squared comparison
            // avoids a square root.
            if (dx * dx + dz * dz > reach * reach)
            {
                continue;
            }
            mesas += FinalAscentStartRelief.Mesa(x, z, site.X, site.Z, site.Dir, site.HalfLong, site.HalfWide,
                MesaRound, site.Steps, MesaRise, MesaRiser, MesaInset);
            open *= FinalAscentSummitScree.Smooth(
                FinalAscentStartRelief.Box(x, z, site.X, site.Z, site.Dir, site.HalfLong, site.HalfWide, MesaRound) / MesaFade);
        }
        // Dune is evaluated only where open is positive, and its seed mixes the plot seed with
        // SaltWind.
        float dunes = open > 0f
            ? open * FinalAscentStartRelief.Dune(x, z, layout.Wind, layout.Height, DuneWave, DuneRatio, p.Seed ^ SaltWind)
            : 0f;
        return dunes + mesas;
    }

    /// <summary>
    /// Checked first by Terrain, Features and Dress, each of which skips a plot this returns true
    /// for.
    /// </summary>
    private static bool ModGround(FinalAscentStartPlot p)
    {
        return p == null || p.Place == null || p.Place.ModId != null;
    }

    /// <summary>
    /// Puts foot rocks around each planned mesa and adds the placed and skipped counts to the
    /// cached layout for Dress to log.
    /// </summary>
    internal override void Features(FinalAscentStartPlot p)
    {
        if (ModGround(p))
        {
            return;
        }
        try
        {
            Layout layout = Plan(p);
            List<FinalAscentSummitScree.Look> feet = FinalAscentStartPool.Named(p.Place, Feet);
            // The loop stops at once when the Feet pool resolved to nothing.
            for (int i = 0; i < layout.Sites.Count && feet.Count > 0; i++)
            {
                layout.Rocks += PutFeet(p, layout.Sites[i], i, feet, ref layout.Skipped);
            }
        }
        catch (Exception e)
        {
            // A failure is logged, and rocks already placed remain.
            Plugin.Log.LogWarning(Tag + " Start style Mesa: foot rocks failed (" + e.Message + ") - the rest stays.");
        }
    }

    /// <summary>
    /// Reports the plan and foot-rock counts and removes berry bushes under palms. Its finally
    /// block clears the cached layout even after an error, so the next start begins from a new
    /// plan.
    /// </summary>
    internal override void Dress(FinalAscentStartPlot p)
    {
        if (ModGround(p))
        {
            return;
        }
        CultureInfo inv = CultureInfo.InvariantCulture;
        int rocks = 0;
        int skipped = 0;
        int coconuts = 0;
        string sites = "";
        Layout layout = null;
        try
        {
            layout = Plan(p);
            rocks = layout.Rocks;
            skipped = layout.Skipped;
            List<string> parts = new List<string>();
            foreach (Site site in layout.Sites)
            {
                // Each site reads like "x 120 z 80 18x13 m 2 steps": position, full length by full
                // width, and step count with a plural s.
                parts.Add(string.Format(inv, "x {0:F0} z {1:F0} {2:F0}x{3:F0} m {4} step{5}",
                    site.X, site.Z, 2f * site.HalfLong, 2f * site.HalfWide, site.Steps, site.Steps == 1 ? "" : "s"));
            }
            sites = parts.Count > 0 ? " (" + string.Join("; ", parts) + ")" : "";
            coconuts = DropCoconuts(p);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning(Tag + " Start style Mesa: dress failed (" + e.Message + ") - the rest stays.");
        }
        finally
        {
            _layout = null;
        }
        // Logged outside the try, so a report appears even when planning failed, with zeros
        // wherever layout is null.
        Plugin.Log.LogInfo(Tag + " Start style Mesa: dunes "
            + (layout != null ? layout.Height : 0f).ToString("F1", inv)
            + " m every "
            + string.Format("{0} m (wind {1} of 16), ", DuneWave.ToString("F0", inv), layout != null ? layout.Wind : 0)
            + string.Format("{0} of {1} table mountains{2}, ",
                layout != null ? layout.Sites.Count : 0, layout != null ? layout.Wanted : 0, sites)
            + string.Format("{0} foot rocks{1}, {2} oasis coconut bushes removed.",
                rocks, skipped > 0 ? " (" + skipped.ToString() + " skipped)" : "", coconuts));
    }

    /// <summary>
    /// Tries to ring one mesa with 3 or 4 rocks, giving each up to three attempts. Each rock that
    /// runs out of attempts adds one to skipped, and the count placed is returned.
    /// </summary>
    private static int PutFeet(FinalAscentStartPlot p, Site site, int index,
        List<FinalAscentSummitScree.Look> feet, ref int skipped)
    {
        FinalAscentStartCamp.PlateauPlot plateau = p as FinalAscentStartCamp.PlateauPlot;
        int wanted = p.Roll(SaltFoot, index, 0) < 0.5f ? 3 : 4;
        int placed = 0;
        for (int n = 0; n < wanted; n++)
        {
            bool done = false;
            for (int attempt = 0; attempt < 3 && !done; attempt++)
            {
                // With n up to 3 and attempt up to 2, one mesa's slots run from index*64 + 1 to
                // index*64 + 15.
                int slot = 1 + index * 64 + n * 4 + attempt;
                FinalAscentSummitScree.Look look =
                    FinalAscentStartPool.Pick(feet, FinalAscentSummitScree.Mix(p.Seed, SaltFoot, 0u), slot);
                if (look == null)
                {
                    continue;
                }
                // dir is the direction from the mesa centre toward this rock.
                int dir = FinalAscentStartRelief.Pick(p.Roll(SaltFoot, slot, 0));
                float scale = FootLow + (FootHigh - FootLow) * p.Roll(SaltFoot, slot, 1);
                float radius = look.Radius * scale;
                float tall = look.Tall * scale;
                // The rock centre sits past the mesa edge in direction dir by 0.8 of its radius
                // plus 1 m. Edge 9 with radius 1 (look radius 2 at scale 0.5) gives a reach of
                // 10.8.
                float reach = Edge(site, dir) + FootLean * radius + 1f;
                float x = site.X + FinalAscentStartRelief.DirX(dir) * reach;
                float z = site.Z + FinalAscentStartRelief.DirZ(dir) * reach;
                // Skips points where Laid fails or where IsFree reports the circle taken.
                if (!p.Laid(x, z) || !p.IsFree(x, z, radius, true))
                {
                    continue;
                }
                // Only rocks taller than 6 m are kept out of the sight cone.
                if (tall > 6f && plateau != null && FinalAscentStartCamp.InSightCone(plateau.F, x, z, radius))
                {
                    continue;
                }
                Vector3 normal;
                p.MeshHeight(x, z, out normal);
                if (normal.y < FootSteepest)
                {
                    continue;
                }
                float sink = FootSinkLow + (FootSinkHigh - FootSinkLow) * p.Roll(SaltFoot, slot, 3);
                // Seats the rock on the lowest ground within 0.6 of its radius, then lowers it by
                // 35 to 50% of its height and by the look's scaled Low. tall 4 with sink 0.4 drops
                // it 1.6 m plus that offset.
                float y = p.Lowest(x, z, 0.6f * radius) - sink * tall - look.Low * scale;
                if (p.Put(look.Source, "FA_StartMesaFoot", new Vector3(x, y, z), p.Roll(SaltFoot, slot, 2) * 360f,
                        0f, Vector3.zero, scale, StartKeep.None, true, true, Sand, "rock", 'x') == null)
                {
                    continue;
                }
                // Reserving the circle makes later IsFree checks avoid this rock.
                p.Reserve(x, z, radius, true, "mesa foot rock");
                placed++;
                done = true;
            }
            if (!done)
            {
                skipped++;
            }
        }
        return placed;
    }

    /// <summary>
    /// Distance from the centre to the mesa's rectangle edge along dir. along and across are the
    /// absolute dot and cross products with the long axis, and the nearer of the end and side
    /// limits wins. When dir equals site.Dir, across is exactly 0, so only HalfLong / along
    /// applies; near-zero parts count as unlimited, which avoids dividing by zero.
    /// </summary>
    private static float Edge(Site site, int dir)
    {
        float dx = FinalAscentStartRelief.DirX(dir);
        float dz = FinalAscentStartRelief.DirZ(dir);
        float ax = FinalAscentStartRelief.DirX(site.Dir);
        float az = FinalAscentStartRelief.DirZ(site.Dir);
        float along = Mathf.Abs(dx * ax + dz * az);
        float across = Mathf.Abs(dz * ax - dx * az);
        float toEnd = along > 0.01f ? site.HalfLong / along : float.MaxValue;
        float toSide = across > 0.01f ? site.HalfWide / across : float.MaxValue;
        return Mathf.Min(toEnd, toSide);
    }

    /// <summary>
    /// Destroys BerryBush components, inactive ones included, found under a palm inside the
    /// FA_StartLandmarks child of Holder, and returns 0 when that child is absent. Only the
    /// component is destroyed; its GameObject stays.
    /// </summary>
    private static int DropCoconuts(FinalAscentStartPlot p)
    {
        Transform landmarks = p.Holder != null ? p.Holder.Find("FA_StartLandmarks") : null;
        if (landmarks == null)
        {
            return 0;
        }
        int removed = 0;
        foreach (BerryBush bush in landmarks.GetComponentsInChildren<BerryBush>(true))
        {
            if (bush != null && UnderPalm(bush.transform, landmarks))
            {
                UnityEngine.Object.DestroyImmediate(bush);
                removed++;
            }
        }
        return removed;
    }

    /// <summary>
    /// Walks up from part toward top, top excluded, and reports whether any transform on the way,
    /// part included, has a name starting with Jungle_PalmTree.
    /// </summary>
    private static bool UnderPalm(Transform part, Transform top)
    {
        for (; part != null && part != top; part = part.parent)
        {
            if (part.name.StartsWith("Jungle_PalmTree", StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// One mesa: its centre, half extents, enclosing radius Bound, direction index from Pick, and 1
    /// or 2 steps.
    /// </summary>
    private sealed class Site
    {
        internal float X;
        internal float Z;
        internal float HalfLong;
        internal float HalfWide;
        internal float Bound;
        internal int Dir;
        internal int Steps;
    }

    /// <summary>
    /// Per-plot plan: Wind and Height for the dunes, Wanted against the actual Sites, Ready once
    /// sites were chosen, and the Rocks and Skipped counts that Features fills in.
    /// </summary>
    private sealed class Layout
    {
        internal FinalAscentStartPlot Plot;
        internal int Wind;
        internal float Height;
        internal int Wanted;
        internal bool Ready;
        internal int Rocks;
        internal int Skipped;
        internal readonly List<Site> Sites = new List<Site>();
    }
}
