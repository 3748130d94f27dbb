using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent
{
    // The water half of the flash freeze. Every water zone with a surface plane gets
    // switched off and an ice sheet laid over its plane, which is hidden under a
    // stilled copy of its own material. Seas wider than one sheet are tiled around the
    // figures as they come near. Loose water-shaded planes that no zone owns are frozen
    // the same way, and planeless zones under frozen water are switched off too. On a
    // chain build the rising tide under each built flat freezes as well: a figure
    // caught beneath it knocks or climbs its way out. The melt retires all sheets,
    // shows the planes again and switches the zones back on.
    internal static class FinalAscentShockFrostWater
    {
        // One tide box: the rising flood's own fresh ice. The slab rides the flood, and a
        // figure under the surface in that box's footprint is held under the sheet,
        // gets lifted when it makes the surface, and breaks out on either of two routes:
        // knocking against the slab until the knock count is full (three by
        // default: two on Relaxed,
        // four on Extreme, five on Impossible, six on Nightmare) or climbing at the rim.
        private const float TideIce = 0.5f;         // meters of ice when the tide goes
        private const float TideSurfaceHead = 0.1f; // own head over the new slab: gives way
        private const float TideGhost = 1.2f;       // the fresh slab's alpha ghost
        private const float KnockReach = 1f;        // own head within this of the slab underside
        private const float KnockGap = 0.3f;        // seconds between two knocks' charges
        private const float KnockSpot = 6f;         // horizontal walk that starts over
        private const float KnockStamina = 0.5f;    // raw stamina per knock (capped at the bar's full)
        private const float FloatRegen = 0.2f;      // stamina rest rate while held under the ice
        private const float RimFor = 0.6f;          // seconds of a clinging figure at the rim
        private const float BreakCalm = 1.5f;       // seconds the rule sits out after a freed figure
        private static bool _tideHold;          // held while a tide box stood
        private static int _knocks;             // knocks charged since the last chill
        private static Vector3 _knockSpot;      // where this round's first knock landed
        private static float _knockAt;          // earliest next knock (charge-cost debounce)
        private static float _rimFor;           // seconds climbing at the tide rim
        private static float _breakCalm;        // break-out grace, measured in game seconds

        private static readonly List<Tide> Tides = new List<Tide>();
        private static readonly Dictionary<Character, float> TrappedOthers =
            new Dictionary<Character, float>();

        private static readonly List<Pond> Ponds = new List<Pond>();
        // Ponds whose zone this round switched off: a loose plane inside one of them
        // is not frozen a second time.
        private static readonly List<Pond> ZonePonds = new List<Pond>();
        private static readonly List<Pond> SeedPonds = new List<Pond>();
        private static readonly List<Bare> SeedBares = new List<Bare>();
        // Per round: what a material's verdict is, one lookup per material.
        private static readonly Dictionary<int, byte> Verdicts =
            new Dictionary<int, byte>();
        // Planeless zones: a zone without a surface plane of its own, switched off when
        // frozen water covers it, and switched on again by the melt.
        private static readonly List<Bare> Bares = new List<Bare>();
        // Shader -> does that shader answer as water: a substring test with a
        // waterfall carve-out, verdicted once per shader.
        private static readonly Dictionary<Shader, bool> WaterShaders =
            new Dictionary<Shader, bool>();
        // Characters whose water state is reset when their zone is switched off.
        private static readonly List<Character> Reset = new List<Character>();

        private const string Tag = "[FinalAscent] Flash Freeze:";
        private static float _graceUntil = -1f;
        private const float SheetDepth = 0.3f;    // ghost depth under the surface
        private const float BigExtent = 150f;     // longer plane side than this: sea, tile it
        private const float TileSize = 150f;      // square tile width
        private const float TileReach = 150f;     // tile a figure's square, this far out
        private const float TileHeight = 60f;     // and only when this near the surface
        private const int MaxTiles = 400;
        private const float FlatMax = 1f;         // a plane no taller than this is flat
        private const float LooseDepth = 3f;      // least water depth under a sheet
        private const float FootSlack = 0.05f;
        private const float CenterSlack = 1.5f;
        private const float StandBelow = 0.1f;    // feet this far under a sheet still stand on it
        private const float StandAbove = 0.6f;    // and this far over it
        private const float GraceFor = 2f;        // seconds of grace after ice gave way
        private static int _tiles;
        private static bool _tilesFull;
        private static bool _floodWait;   // logged once while the water still stands
        private static float _nextSwim;   // throttle for the pond search

        /// <summary>
        /// Each flag is a distinct bit, so all verdicts of one material fit in one byte.
        /// </summary>
        private const byte HasShader = 1, FallShader = 2, SplashShader = 4,
            WaterShader = 8, LavaName = 16, SkipLook = 32;

        // One frozen tide box over a chain-build flat.
        private sealed class Tide
        {
            internal int Place;            // FinalAscentShoreFlat.Places index
            internal float Floor;          // the flat's own
            internal float Level;          // current slab surface, the lift checks' truth
            internal float MinX, MaxX, MinZ, MaxZ;
            internal bool Fresh;           // built this frame: alpha ghost
            internal float FrozeAt;        // game time it stood up, spares the just-arrived
            internal GameObject Veil;      // the look over the whole box
            internal string SheetName;
            internal float Bottom => Level - TideIce;
            internal Vector3 Middle
            {
                get { return new Vector3((MinX + MaxX) * 0.5f, Level, (MinZ + MaxZ) * 0.5f); }
            }
            internal readonly List<FinalAscentFrostSheet> Sheets =
                new List<FinalAscentFrostSheet>();
            internal readonly HashSet<long> Keys = new HashSet<long>();

            internal bool Holds(Vector3 at)
            {
                // Edges count as inside.
                return at.x >= MinX && at.x <= MaxX && at.z >= MinZ && at.z <= MaxZ;
            }

            // Is there a slab of this box over the point.
            internal bool Iced(Vector3 at)
            {
                Vector3 over = new Vector3(at.x, Level, at.z);
                for (int i = 0; i < Sheets.Count; i++)
                {
                    if (Sheets[i] != null
                        && Sheets[i].Covers(over, FootSlack, FootSlack))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// A zone without a usable plane. Was and Stilled let the melt switch on only what this
        /// round switched off.
        /// </summary>
        private sealed class Bare
        {
            internal WaterZone Zone;
            internal bool Was;        // were we the ones who turned it off
            internal bool Stilled;    // was it worked over this round
        }

        /// <summary>
        /// One water surface in the round's ledger, zoned or loose, with what this round did to it
        /// so the melt can undo exactly that.
        /// </summary>
        private sealed class Pond
        {
            internal WaterZone Zone;        // null when nothing owns the plane
            internal Renderer Plane;        // the surface renderer, sharedMaterial = look
            internal bool Loose;            // a water-shaded plane no zone owns
            internal bool ZoneWas;          // were we the ones who turned the zone off
            internal bool Hidden;           // did we hide the plane renderer
            internal GameObject Veil;       // look over a tiled sea (one plane)
            internal bool Done;
            internal bool Tiled;            // a sea: swept in square tiles
            internal float MinX, MaxX, MinZ, MaxZ, Surface, Depth;
            internal int Layer;             // Plane's own layer: what ice of it wears
            internal readonly List<FinalAscentFrostSheet> Sheets =
                new List<FinalAscentFrostSheet>();
            internal HashSet<long> TileKeys;
            internal string SheetName;      // this pond's ice-sheet names: stable per pond
            internal string VeilName;

            // Wipe the measures and ledger: what Restore seeds again from its own saves,
            // and what a fresh round measures from nothing.
            internal void Fresh()
            {
                ZoneWas = false;
                Hidden = false;
                Veil = null;
                Done = false;
                Tiled = false;
                MinX = MaxX = MinZ = MaxZ = Surface = Depth = 0f;
                Layer = Plane.gameObject.layer;
                Sheets.Clear();
                if (TileKeys != null) TileKeys.Clear();
            }
        }

        private static string TideCount
        {
            get
            {
                if (Tides.Count == 0)
                {
                    // Empty without boxes, so Count's line then carries no tide part.
                    return "";
                }
                int sheets = 0;
                foreach (Tide tide in Tides)
                {
                    sheets += tide.Sheets.Count;
                }
                return ", tide " + Tides.Count + " box(es) frozen with "
                    + sheets + " tiles";
            }
        }

        // A pond under a tide box's flood is left to the tide ice.
        private static bool UnderTide(Pond one)
        {
            if (FinalAscentShoreFlat.Places.Count == 0
                || !FinalAscentFlood.Active)
            {
                return false;
            }
            Vector3 center = new Vector3((one.MinX + one.MaxX) * 0.5f, one.Surface,
                (one.MinZ + one.MaxZ) * 0.5f);
            float level;
            // A tide level of 12 takes every pond here whose surface lies below 12.5.
            return FinalAscentFlood.TideBoxAt(center, out level)
                && one.Surface < level + TideIce;
        }

        // Each builder place's flat that is not frozen yet gets its tide box, then every
        // box tops up its tiles around the figures.
        private static void FreezeTides(Material ice)
        {
            IReadOnlyList<int> places = FinalAscentShoreFlat.Places;
            // Tides freeze only on a chain build while the flood runs.
            if (places.Count == 0 || !FinalAscentBuilder.ChainBuild
                || !FinalAscentFlood.Active)
            {
                return;
            }
            for (int i = 0; i < places.Count; i++)
            {
                if (TideOf(places[i]) == null)
                {
                    TideFreeze(places[i], ice);
                }
            }
            foreach (Tide tide in Tides)
            {
                TideTiles(tide);
            }
        }

        private static Tide TideOf(int place)
        {
            foreach (Tide one in Tides)
            {
                if (one.Place == place)
                {
                    return one;
                }
            }
            return null;
        }

        private static void TideFreeze(int place, Material ice)
        {
            float floor;
            Vector2 x, z;
            if (!FinalAscentShoreFlat.Floor(place, out floor, out x, out z))
            {
                return;
            }
            // Floor's spans may come in either order. Min and Max make MinX ≤ MaxX and MinZ ≤
            // MaxZ.
            Tide one = new Tide {
                Place = place, Floor = floor,
                MinX = Mathf.Min(x.x, x.y), MaxX = Mathf.Max(x.x, x.y),
                MinZ = Mathf.Min(z.x, z.y), MaxZ = Mathf.Max(z.x, z.y),
                Fresh = true, FrozeAt = Time.time
            };
            float level;
            // When the flood has no box level here, the tide is not added, so the next Apply tries
            // this place again.
            if (!FinalAscentFlood.TideBoxAt(one.Middle, out level))
            {
                return;
            }
            // The first frozen box holds the tide for this round.
            if (!_tideHold)
            {
                _tideHold = true;
                FinalAscentFlood.TideFrozen = true;
            }
            one.Level = level;
            one.SheetName = "FA_FrostTide " + place;
            Tides.Add(one);
            if (ice != null)
            {
                one.Veil = FinalAscentFrostSheet.Skin("FA_FrostTideVeil " + place,
                    null, one.Middle, new Vector2(one.MaxX - one.MinX,
                    one.MaxZ - one.MinZ), ice, TideLayer());
            }
            // The next tick runs the swimmer search at once, so a figure already under the new
            // slab is checked right away.
            _nextSwim = 0f;
            // For the log only: where the level sits between floor plus 6.25 and floor plus 12.5,
            // clamped to 0..1. Floor 10 with level 15.625 logs as 50%.
            float took = Mathf.InverseLerp(floor + 6.25f, floor + 12.5f, level);
            Plugin.Log.LogInfo(Tag + " tide at chain place " + place
                + " frozen at " + level.ToString("0.00")
                + " (floor " + floor.ToString("0.0") + ", "
                + (took * 100f).ToString("0") + "% of the range, "
                + "tide now " + FinalAscentFlood.TideLevelNow.ToString("0.00")
                + "), box x " + one.MinX.ToString("0") + ".."
                + one.MaxX.ToString("0") + ", z " + one.MinZ.ToString("0")
                + ".." + one.MaxZ.ToString("0") + ".");
        }

        // The layer of the first zoned pond's plane, so the tide veil renders like it.
        private static int TideLayer()
        {
            foreach (Pond one in Ponds)
            {
                if (one.Plane != null && !one.Loose)
                {
                    return one.Layer;
                }
            }
            // Layer 0 when no zoned pond has a plane.
            return 0;
        }

        // Square tiles around every living figure near the box.
        private static void TideTiles(Tide one)
        {
            List<Character> all = Character.AllCharacters;
            for (int i = 0; i < all.Count; i++)
            {
                Character who = all[i];
                if (who == null || who.data == null || who.data.dead)
                {
                    continue;
                }
                Vector3 at = who.Center;
                // Only figures within 150 m of the box, below Level + 60 and above Floor − 60, get
                // tiles.
                if (at.x < one.MinX - TileSize || at.x > one.MaxX + TileSize
                    || at.z < one.MinZ - TileSize || at.z > one.MaxZ + TileSize
                    || at.y > one.Level + TileHeight || at.y < one.Floor - TileHeight)
                {
                    continue;
                }
                // The figure's square plus one tile each way. At x 200 that gives columns 0..2, so
                // up to nine tiles per figure, each clipped to the box.
                int lox = Mathf.FloorToInt((at.x - TileSize) / TileSize);
                int hix = Mathf.FloorToInt((at.x + TileSize) / TileSize);
                int loz = Mathf.FloorToInt((at.z - TileSize) / TileSize);
                int hiz = Mathf.FloorToInt((at.z + TileSize) / TileSize);
                for (int ix = lox; ix <= hix; ix++)
                {
                    for (int iz = loz; iz <= hiz; iz++)
                    {
                        TideTile(one, ix, iz);
                    }
                }
            }
        }

        private static void TideTile(Tide one, int ix, int iz)
        {
            // The key packs ix into the high 32 bits and iz, cast through uint, into the low 32,
            // so a negative iz fills only the low half and every (ix, iz) pair gets its own key:
            // ix -1 with iz 2 gives 0xFFFFFFFF00000002.
            long key = ((long)ix << 32) ^ (uint)iz;
            // The key is taken before the size and limit checks, so a sliver, or a tile refused at
            // the limit, is not tried again for this box.
            if (!one.Keys.Add(key))
            {
                return;
            }
            float minX = Mathf.Max(one.MinX, ix * TileSize);
            float maxX = Mathf.Min(one.MaxX, (ix + 1) * TileSize);
            float minZ = Mathf.Max(one.MinZ, iz * TileSize);
            float maxZ = Mathf.Min(one.MaxZ, (iz + 1) * TileSize);
            // Clipped slivers under 0.5 m are skipped.
            if (maxX - minX < 0.5f || maxZ - minZ < 0.5f)
            {
                return;
            }
            if (_tiles >= MaxTiles)
            {
                if (!_tilesFull)
                {
                    _tilesFull = true;
                    Plugin.Log.LogInfo(Tag + " water tile limit " + MaxTiles
                        + " reached - no further sea or tide tiles this round.");
                }
                return;
            }
            _tiles++;
            Vector3 at = new Vector3((minX + maxX) * 0.5f, one.Level, (minZ + maxZ) * 0.5f);
            Vector2 size = new Vector2(maxX - minX, maxZ - minZ);
            // Tide tiles are TideIce thick and carry no material of their own; the box's veil
            // carries the look.
            FinalAscentFrostSheet sheet = FinalAscentFrostSheet.Make(one.SheetName, false,
                at, size, 0.5f, null, null, 0);
            if (one.Fresh)
            {
                // Only a box built this frame ghosts its tiles, with a cut at Level less 0.6 (the
                // 0.5 m slab plus TideSurfaceHead).
                sheet.Ghost(TideGhost, one.Level - TideIce - TideSurfaceHead);
            }
            one.Sheets.Add(sheet);
        }

        private static bool TideSwimmers(Character me)
        {
            bool freed = false;
            Vector3 head = me.Center;
            float summit = me.Head.y;
            float standing = FinalAscentFrostSheet.Feet(me);
            foreach (Tide one in Tides)
            {
                bool fresh = one.Fresh;
                // Fresh is read and then cleared on every box, the skipped ones too. That is why a
                // freed figure makes the later boxes continue instead of breaking out of the loop.
                one.Fresh = false;
                // Nothing is lifted during the break-out calm, for feet already on top (Level plus
                // 0.05), or for a head more than 2 m below the flat's floor.
                if (freed || Time.time < _breakCalm || !one.Holds(head)
                    || standing >= one.Level + FootSlack
                    || head.y < one.Floor - 2f)
                {
                    continue;
                }
                // On the freezing frame the lift reaches deeper. With Level 20 a fresh box lifts a
                // head from 19.4 up, an older box only from 19.55 up.
                float bottom = fresh ? one.Bottom - TideSurfaceHead
                    : one.Bottom + FootSlack;
                if (summit < bottom || !one.Iced(head))
                {
                    continue;
                }
                FinalAscentFrostSheet.Lift(me, one.Level, "tide");
                freed = true;
            }
            return freed;
        }

        // Every tick: the slabs follow the flood, then the own figure's trap and the
        // others under the ice are worked.
        private static void TideTick()
        {
            if (Tides.Count == 0)
            {
                return;
            }
            foreach (Tide tide in Tides)
            {
                // Fresh lasts only the frame a box was built in. From the next tick on, its tiles
                // are made without the ghost and the lift window narrows.
                tide.Fresh = false;
            }
            // Follow runs first, so the trap and the others are checked against this tick's slab
            // level.
            TideFollow();
            TideTrap();
            TideOthers();
        }

        // The box's slab follows its box's own flood exactly, down and up, its tiles
        // and veil with it.
        private static void TideFollow()
        {
            foreach (Tide tide in Tides)
            {
                float level;
                if (!FinalAscentFlood.TideBoxAt(tide.Middle, out level))
                {
                    continue;
                }
                // Changes under 0.005 m are ignored, so the tiles are not raised on every small
                // wobble of the flood.
                if (Mathf.Abs(level - tide.Level) < 0.005f)
                {
                    continue;
                }
                tide.Level = level;
                foreach (FinalAscentFrostSheet one in tide.Sheets)
                {
                    if (one != null)
                    {
                        one.Raise(level);
                    }
                }
                if (tide.Veil != null)
                {
                    Vector3 at = tide.Veil.transform.position;
                    // Only the height moves, and the veil keeps its 0.02 m lead over the slab.
                    tide.Veil.transform.position = new Vector3(at.x, level + 0.02f, at.z);
                }
            }
        }

        private static Tide TideOver(Vector3 head)
        {
            foreach (Tide one in Tides)
            {
                // The head must be under the slab's underside (0.05 m slack) and no more than 5 m
                // below the flat's floor.
                if (one.Holds(head) && head.y < one.Bottom + FootSlack
                    && head.y > one.Floor - 5f)
                {
                    return one;
                }
            }
            return null;
        }

        // Knocks asked per difficulty: the default three, two on Relaxed, four on Extreme,
        // five on Impossible, six on Nightmare.
        private static int KnocksNeeded
        {
            get
            {
                switch (FinalAscentShockFrost.Level)
                {
                    case ApoLevel.Relaxed: return 2;
                    case ApoLevel.Extreme: return 4;
                    case ApoLevel.Impossible: return 5;
                    case ApoLevel.Nightmare: return 6;
                }
                // Any level not listed asks for three.
                return 3;
            }
        }

        // The trap's two ways out: head knocks against the slab from below, or
        // climbing at the rim long enough.
        private static void TideTrap()
        {
            Character me = Character.localCharacter;
            if (me == null || me.data == null || me.data.dead
                || me.data.fullyPassedOut || me.input == null
                || Time.time < _breakCalm)
            {
                // While the figure cannot act or the calm runs, the rim timer starts over; the
                // knock count is kept.
                _rimFor = 0f;
                return;
            }
            Vector3 head = me.Head;
            Tide one = TideOver(head);
            if (one == null || !FinalAscentFlood.Covers(head))
            {
                // Leaving the box or the flood clears the progress on both routes.
                _knocks = 0;
                _rimFor = 0f;
                return;
            }
            if (one.Iced(head))
            {
                // Rest is granted before the reach check, so a figure floating deeper than
                // KnockReach under the slab still regains stamina.
                FloatRest(me);
            }
            // Knocks and climbing count only with the head within 1 m of the underside and a tile
            // over it.
            if (one.Bottom - head.y > KnockReach || !one.Iced(head))
            {
                _rimFor = 0f;
                return;
            }
            Vector3 spot = new Vector3(head.x, one.Bottom, head.z);
            if (me.data.isClimbing)
            {
                // The climb must be unbroken. Any frame spent not climbing resets the timer, so
                // 0.6 s of steady climbing frees the figure.
                _rimFor += Time.deltaTime;
                if (_rimFor >= RimFor)
                {
                    BreakOut(me, one, spot, "the thin ice at the flank");
                }
                return;
            }
            _rimFor = 0f;
            // A knock needs a jump press, 0.3 s since the last knock, and at least KnockCost in
            // the bar.
            if (!me.input.jumpWasPressed || Time.time < _knockAt
                || me.data.currentStamina < KnockCost(me))
            {
                return;
            }
            _knockAt = Time.time + KnockGap;
            // The whole bar is emptied per knock, not just KnockCost, so the figure has to rest
            // under the slab (FloatRest) before the next knock.
            Exhaust(me);
            // A knock more than 6 m from this round's first knock starts the count over at one,
            // from the new spot.
            if (_knocks > 0 && (spot - _knockSpot).sqrMagnitude > KnockSpot * KnockSpot)
            {
                _knocks = 0;
            }
            if (_knocks == 0)
            {
                _knockSpot = spot;
            }
            _knocks++;
            int needed = KnocksNeeded;
            if (_knocks >= needed)
            {
                BreakOut(me, one, spot, needed + " knocks");
                return;
            }
            // The knock sound gets the progress so far: the second of three knocks passes 0.67.
            FinalAscentShockFrostAudio.Knock(spot, _knocks / (float)needed);
        }

        // A knock's stamina, never more than the bar holds and never nothing.
        private static float KnockCost(Character me)
        {
            // The cost is at most 0.5, at most 0.01 below the bar's full, and at least 0.02. A
            // full bar of 0.3 asks 0.29; a bar of 0 asks 0.02.
            return Mathf.Max(Mathf.Min(KnockStamina, me.GetMaxStamina() - 0.01f), 0.02f);
        }

        private static void Exhaust(Character me)
        {
            // Setting sinceUseStamina to 0 restarts FloatRest's wait.
            me.data.currentStamina = 0f;
            me.data.sinceUseStamina = 0f;
            if (GUIManager.instance != null && GUIManager.instance.bar != null)
            {
                GUIManager.instance.bar.ChangeBar();
            }
        }

        // Resting under the tide ice refills the bar slowly, after a short wait since
        // the last use (a longer one when the bar is empty).
        private static void FloatRest(Character me)
        {
            CharacterData data = me.data;
            // The wait since stamina was last used is 1 s, or 2 s with an empty bar.
            float idle = data.currentStamina > 0f ? 1f : 2f;
            // FloatRegen also serves here as the 0.2 s grounded window. A figure holding a climb
            // handle gets nothing.
            if (data.sinceGrounded <= FloatRegen
                || data.currentClimbHandle != null || data.sinceUseStamina < idle)
            {
                return;
            }
            // 0.2 × 0.7 gives 0.14 stamina per second.
            me.AddStamina(Time.deltaTime * FloatRegen * 0.7f);
        }

        private static void BreakOut(Character me, Tide one, Vector3 spot, string how)
        {
            _knocks = 0;
            _rimFor = 0f;
            // The calm keeps TideSwimmers and TideTrap off the figure for 1.5 s, so it is not
            // caught again right after the lift.
            _breakCalm = Time.time + BreakCalm;
            // The swimmer loop's own backoff.
            _nextSwim = Time.time + 2f;
            // The shatter plays at the slab surface, before the lift moves the figure.
            FinalAscentShockFrostAudio.Shatter(new Vector3(spot.x, one.Level, spot.z));
            Plugin.Log.LogInfo("[FinalAscent] Flash Freeze: own figure broke out" +
                " through the tide ice (" + how + ").");
            FinalAscentFrostSheet.Lift(me, one.Level, "tide");
        }

        // Other figures under the slab are remembered; one that turns up standing on
        // the ice afterwards shatters it where it stands.
        private static void TideOthers()
        {
            // Figures that left the scene are collected first and removed afterwards, because the
            // dictionary cannot change while its keys are enumerated.
            if (TrappedOthers.Count > 0)
            {
                List<Character> gone = null;
                foreach (Character who in TrappedOthers.Keys)
                {
                    if (who == null || !Character.AllCharacters.Contains(who))
                    {
                        (gone ?? (gone = new List<Character>())).Add(who);
                    }
                }
                if (gone != null)
                {
                    foreach (Character who in gone)
                    {
                        TrappedOthers.Remove(who);
                    }
                }
            }
            List<Character> all = Character.AllCharacters;
            for (int i = 0; i < all.Count; i++)
            {
                Character who = all[i];
                // Remote figures only. The own figure's way out is TideTrap.
                if (who == null || who.IsLocal || who.data == null)
                {
                    continue;
                }
                // A dead figure is dropped without a shatter.
                if (who.data.dead)
                {
                    TrappedOthers.Remove(who);
                    continue;
                }
                Vector3 head = who.Head;
                Tide one = TideOver(head);
                // Figures caught within 2 s of the box freezing are not recorded, which spares a
                // swimmer that was already there when it froze.
                if (one != null && Time.time - one.FrozeAt > 2f
                    && FinalAscentFlood.Covers(head) && one.Iced(head))
                {
                    // The level is remembered as of the moment of being trapped. The later stand
                    // test uses that value, not the slab's current level.
                    TrappedOthers[who] = one.Level;
                    continue;
                }
                float level;
                if (!TrappedOthers.TryGetValue(who, out level))
                {
                    continue;
                }
                // Any figure that stops counting as trapped is dropped. Only one found with its
                // feet at or above that level less 0.1 gets the shatter at its spot.
                TrappedOthers.Remove(who);
                if (FinalAscentFrostSheet.Feet(who) >= level - StandBelow)
                {
                    Vector3 spot = who.Center;
                    FinalAscentShockFrostAudio.Shatter(new Vector3(spot.x, level, spot.z));
                }
            }
        }

        // Feet standing on a tide tile's slab.
        private static bool TideUnder(Vector3 feet)
        {
            foreach (Tide tide in Tides)
            {
                // Standing counts from 0.1 m under a tile to 0.6 m over it.
                if (!tide.Holds(feet))
                {
                    continue;
                }
                foreach (FinalAscentFrostSheet one in tide.Sheets)
                {
                    if (one != null
                        && one.Covers(feet, StandBelow, StandAbove))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // The melt's count of retired tide tiles, for the round's end line.
        private static int MeltTides()
        {
            int tiles = 0;
            foreach (Tide one in Tides)
            {
                foreach (FinalAscentFrostSheet tile in one.Sheets)
                {
                    if (tile != null)
                    {
                        tile.Retire();
                        tiles++;
                    }
                }
                one.Sheets.Clear();
                if (one.Veil != null)
                {
                    FinalAscentFrostSheet.Retire(one.Veil);
                    one.Veil = null;
                }
            }
            if (Tides.Count > 0)
            {
                Plugin.Log.LogInfo(Tag + " tide ice gone (" + Tides.Count + " box(es), "
                    + tiles + " tiles) - the tide runs on.");
            }
            // ForgetTides comes after the log, because it clears the list the box count is read
            // from.
            ForgetTides();
            return tiles;
        }

        internal static void ForgetTides()
        {
            Tides.Clear();
            TrappedOthers.Clear();
            _knocks = 0;
            _rimFor = 0f;
            // _breakCalm goes back to 0, so a new round starts without a carried-over calm.
            _breakCalm = 0f;
            if (_tideHold)
            {
                _tideHold = false;
                FinalAscentFlood.TideFrozen = false;
            }
        }

        // Is @who the own figure within the grace after its ice gave way.
        internal static bool ThawGrace(Character who)
        {
            // _graceUntil starts at -1, and Forget never resets it, so a grace set by the melt's
            // Sink runs its full 2 s past the melt.
            return _graceUntil >= 0f && who != null && who.IsLocal
                && Time.time < _graceUntil;
        }

        internal static string Count
        {
            get
            {
                int live = 0;
                int sheets = 0;
                int loose = 0;
                foreach (Pond pond in Ponds)
                {
                    // "frozen" counts the ponds marked Done.
                    if (pond.Done)
                    {
                        live++;
                    }
                    if (pond.Loose)
                    {
                        loose++;
                    }
                    sheets += pond.Sheets.Count;
                }
                int stilled = 0;
                foreach (Bare bare in Bares)
                {
                    if (bare.Stilled)
                    {
                        stilled++;
                    }
                }
                return "water " + Ponds.Count + " surfaces (" + loose
                    + " without zone, " + live + " frozen, " + sheets + " sheets), "
                    + stilled + " of " + Bares.Count + " planeless zones off" + TideCount;
            }
        }

        // Called from the build accumulator: this round's zones with their planes, the
        // planeless zones, and every loose water-shaded plane in the scene.
        internal static IEnumerator Gather()
        {
            WaterZone[] zones = UnityEngine.Object.FindObjectsByType<WaterZone>(
                FindObjectsInactive.Include, FindObjectsSortMode.InstanceID);
            // The searches and the sorting are spread over frames by these yields.
            yield return FinalAscentShockFrostIce.EndFrame;
            MeshRenderer[] all = UnityEngine.Object.FindObjectsByType<MeshRenderer>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            yield return FinalAscentShockFrostIce.EndFrame;
            HashSet<Renderer> planes = new HashSet<Renderer>();
            foreach (WaterZone zone in zones)
            {
                // Zones under the own flood host are left out entirely, neither pond nor planeless
                // zone.
                if (zone == null || Flooded(zone.transform))
                {
                    continue;
                }
                // A zone whose plane is missing, or is not a water surface, is kept as a planeless
                // zone instead.
                if (zone.waterPlane == null || Skipped(zone.waterPlane))
                {
                    Bares.Add(new Bare { Zone = zone });
                    continue;
                }
                // The plane is recorded so the same renderer is not taken again as a loose plane
                // in the pass below.
                planes.Add(zone.waterPlane);
                Ponds.Add(new Pond { Zone = zone, Plane = zone.waterPlane,
                    Layer = zone.waterPlane.gameObject.layer });
            }
            yield return null;
            // The cache starts empty for each gather.
            Verdicts.Clear();
            for (int hop = 0; hop < all.Length; hop++)
            {
                MeshRenderer mesh = all[hop];
                Material look = mesh != null ? mesh.sharedMaterial : null;
                // One lookup per material for the fall, splash, water and lava-name
                // verdicts.
                byte kind = look != null ? Verdict(look, Verdicts) : (byte)0;
                // Fall, splash and lava routing runs in the same pass for every renderer whose
                // material has a shader, whatever the water test says.
                if ((kind & HasShader) != 0)
                {
                    // A material is fall or splash, never both, because Verdict tests Waterfall
                    // first.
                    if ((kind & FallShader) != 0)
                    {
                        FinalAscentShockFrostLava.TakeFall(mesh);
                    }
                    else if ((kind & SplashShader) != 0)
                    {
                        FinalAscentShockFrostLava.TakeSplash(mesh);
                    }
                    if ((kind & LavaName) != 0)
                    {
                        FinalAscentShockFrostLava.Stray(mesh, look);
                    }
                }
                // A loose plane must answer as water, must not be a skipped look, must not be a
                // zone's plane, and must not be one of our own objects.
                if ((kind & WaterShader) != 0 && (kind & SkipLook) == 0
                    && !planes.Contains(mesh) && !FinalAscentShockFrostIce.Ours(mesh.transform))
                {
                    Ponds.Add(new Pond { Plane = mesh, Loose = true,
                        Layer = mesh.gameObject.layer });
                }
                // Yields after every 64 renderers: at hop 63, 127, and so on.
                if ((hop & 63) == 63)
                {
                    yield return null;
                }
            }
        }

        // A material's verdict bits, cached per material instance.
        private static byte Verdict(Material look, Dictionary<int, byte> cache)
        {
            // The cache is keyed per material, not per shader, because the name tests also read
            // the material's own name.
            int key = look.GetInstanceID();
            byte known;
            if (cache.TryGetValue(key, out known))
            {
                return known;
            }
            Shader shader = look.shader;
            // A material without a shader caches 0 and counts as nothing.
            if (shader != null)
            {
                string name = shader.name;
                known = HasShader;
                if (name.IndexOf("Waterfall", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    known |= FallShader;
                }
                else if (name.IndexOf("Peak_Splash", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    known |= SplashShader;
                }
                if (IsWater(shader))
                {
                    known |= WaterShader;
                }
                string looked = look.name;
                if (looked.IndexOf("Lava", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    known |= LavaName;
                }
                // Waterfalls, the rock-ice looks and void looks are never a water surface.
                if ((known & FallShader) != 0 || looked.StartsWith("M_Rock_ice",
                    StringComparison.OrdinalIgnoreCase)
                    || looked.IndexOf("Void", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    known |= SkipLook;
                }
            }
            cache[key] = known;
            return known;
        }

        // Our own flood's objects sit under an "FA_Flood" host and are never frozen.
        private static bool Flooded(Transform t)
        {
            for (Transform at = t; at != null; at = at.parent)
            {
                if (at.name.StartsWith("FA_Flood", StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        // A zone's plane is no pond plane when it has no look, a waterfall shader, a
        // rock-ice look or a void look.
        private static bool Skipped(Renderer plane)
        {
            Material look = plane.sharedMaterial;
            // A plane without a material counts as skipped, so its zone becomes a planeless zone.
            if (look == null)
            {
                return true;
            }
            string shader = look.shader != null ? look.shader.name : "";
            return shader.IndexOf("Waterfall", StringComparison.OrdinalIgnoreCase) >= 0
                || look.name.StartsWith("M_Rock_ice", StringComparison.OrdinalIgnoreCase)
                || look.name.IndexOf("Void", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // The water-shader verdict, cached per shader: "Water" in the shader name,
        // waterfalls excluded.
        private static bool IsWater(Shader shader)
        {
            if (shader == null)
            {
                return false;
            }
            bool verdict;
            // WaterShaders is never cleared in this class, so a shader's verdict lasts as long as
            // the shader object.
            if (!WaterShaders.TryGetValue(shader, out verdict))
            {
                verdict = shader.name.IndexOf("Water", StringComparison.OrdinalIgnoreCase) >= 0
                    && shader.name.IndexOf("Waterfall", StringComparison.OrdinalIgnoreCase) < 0;
                WaterShaders[shader] = verdict;
            }
            return verdict;
        }

        internal static void Freeze()
        {
            // The tile budget and the once-per-round flags start over here, before the first
            // Apply.
            _tiles = 0;
            _tilesFull = false;
            _floodWait = false;
            _nextSwim = 0f;
            Apply();
            Swimmers();
            Plugin.Log.LogInfo(Tag + " " + Nearest());
        }

        // Round diagnostics: the nearest water surface to the own figure and its state.
        private static string Nearest()
        {
            Character me = Character.localCharacter;
            if (me == null)
            {
                return "nearest water: no own figure.";
            }
            Vector3 at = me.Center;
            Pond nearest = null;
            float gap = float.MaxValue;
            foreach (Pond one in Ponds)
            {
                if (one.Plane == null)
                {
                    continue;
                }
                // The distance to the closest point of the plane's bounds, 0 when the figure is
                // inside them.
                float distance = Vector3.Distance(one.Plane.bounds.ClosestPoint(at), at);
                if (distance >= gap)
                {
                    continue;
                }
                gap = distance;
                nearest = one;
            }
            if (nearest == null)
            {
                return "nearest water: none.";
            }
            Bounds bounds = nearest.Plane.bounds;
            return "nearest water '" + nearest.Plane.name + "' ("
                + (nearest.Plane.sharedMaterial?.shader?.name) + ") " + gap.ToString("F0")
                + " m away, size " + bounds.size.x.ToString("F0") + "x" + bounds.size.y.ToString("F1")
                + "x" + bounds.size.z.ToString("F0") + ", zone " + (nearest.Zone != null ? "yes" : "no")
                + ", active " + Awake(nearest) + ", frozen " + nearest.Done + ", tiled "
                + nearest.Tiled + ", " + nearest.Sheets.Count + " sheets, tiles " + _tiles
                + (_tilesFull ? " (full)" : "") + ".";
        }

        private static void Apply()
        {
            // While the flood's weather runs, nothing freezes, tides included. The note is logged
            // once per round.
            if (FinalAscentFlood.WeatherOn)
            {
                if (!_floodWait)
                {
                    _floodWait = true;
                    Plugin.Log.LogInfo(Tag + " flood water still stands - water "
                        + "freezes once it is gone.");
                }
                return;
            }
            Material ice = FinalAscentShockFrostIce.Look();
            foreach (Pond one in Ponds)
            {
                // Measure runs before UnderTide so the footprint is known for the tide test. A
                // pond that fails any check is tried again on the next Apply.
                if (one.Done || !Awake(one) || !Measure(one) || UnderTide(one))
                {
                    continue;
                }
                one.Done = true;
                if (one.Zone != null)
                {
                    // Gather adds zoned ponds before loose planes. The zoned ones therefore freeze
                    // and land in ZonePonds before any loose plane of the same pass is measured
                    // against them.
                    ZonePonds.Add(one);
                    // ZoneWas is false when the zone was already off, and the melt then leaves it
                    // off.
                    one.ZoneWas = Still(one.Zone);
                }
                Material skin = Skin(one, ice);
                if (one.Tiled)
                {
                    // A sea gets one veil for the look; its tiles are laid around the
                    // figures below.
                    Veil(one, skin);
                }
                else
                {
                    Sheet(one, one.MinX, one.MaxX, one.MinZ, one.MaxZ, skin);
                }
                // The plane is hidden only when there is a look to take its place and only when it
                // was shown. Hidden marks what the melt has to undo.
                if (skin != null && !one.Plane.forceRenderingOff)
                {
                    one.Plane.forceRenderingOff = true;
                    one.Hidden = true;
                }
            }
            // Sea tiles come after the whole pass. Later Apply calls add tiles as the figures
            // move.
            foreach (Pond one in Ponds)
            {
                if (one.Done && one.Tiled)
                {
                    Tiles(one, ice);
                }
            }
            FreezeTides(ice);
            // Planeless zones under frozen water are switched off once.
            foreach (Bare one in Bares)
            {
                // Each planeless zone is worked at most once per round, and only while its object
                // is active.
                if (one.Stilled || one.Zone == null || !one.Zone.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (!Iced(one.Zone.zoneBounds))
                {
                    continue;
                }
                one.Stilled = true;
                // Was is false when the zone was already off, and the melt then leaves it off.
                one.Was = Still(one.Zone);
            }
        }

        // Is the top of the box covered by a frozen pond.
        private static bool Iced(Bounds box)
        {
            foreach (Pond pond in Ponds)
            {
                // Overlap is strict, so a pond that only touches the box's edge does not count.
                // The pond's surface must also lie within 2 m of the box top.
                if (!pond.Done || pond.MaxX <= box.min.x || pond.MinX >= box.max.x
                    || pond.MaxZ <= box.min.z || pond.MinZ >= box.max.z
                    || Mathf.Abs(pond.Surface - box.max.y) >= 2f)
                {
                    continue;
                }
                return true;
            }
            return false;
        }

        private static bool Awake(Pond one)
        {
            if (one.Zone != null)
            {
                // A zoned pond needs its zone and plane objects active. A loose plane also needs
                // its renderer enabled.
                return one.Zone.gameObject.activeInHierarchy && one.Plane != null && one.Plane.gameObject.activeInHierarchy;
            }
            return one.Plane != null && one.Plane.gameObject.activeInHierarchy && one.Plane.enabled;
        }

        // Footprint, surface and depth from the zone and its plane; a loose plane only
        // counts when it is flat and not inside a frozen zone.
        private static bool Measure(Pond one)
        {
            Bounds mesh = one.Plane.bounds;
            // A plane no taller than 1 m counts as flat.
            bool flat = mesh.size.y <= 1.0f;
            if (one.Zone != null)
            {
                Bounds box = one.Zone.zoneBounds;
                one.MinX = Mathf.Max(box.min.x, mesh.min.x);
                one.MaxX = Mathf.Min(box.max.x, mesh.max.x);
                one.MinZ = Mathf.Max(box.min.z, mesh.min.z);
                one.MaxZ = Mathf.Min(box.max.z, mesh.max.z);
                // When the zone box and the plane overlap by under 0.5 m either way, the plane's
                // own bounds are used.
                if (one.MaxX - one.MinX < 0.5f || one.MaxZ - one.MinZ < 0.5f)
                {
                    one.MinX = mesh.min.x;
                    one.MaxX = mesh.max.x;
                    one.MinZ = mesh.min.z;
                    one.MaxZ = mesh.max.z;
                }
                // The plane's placement wins when it is flat.
                one.Surface = flat ? mesh.max.y : box.max.y;
                one.Depth = Mathf.Max(LooseDepth, one.Surface - box.min.y);
            }
            else
            {
                // A loose plane inside a frozen zoned pond, within 2 m of its surface, is not
                // frozen a second time.
                if (!flat || ZoneHas(mesh.center))
                {
                    return false;
                }
                one.MinX = mesh.min.x;
                one.MaxX = mesh.max.x;
                one.MinZ = mesh.min.z;
                one.MaxZ = mesh.max.z;
                one.Surface = mesh.max.y;
                one.Depth = LooseDepth;
            }
            if (one.MaxX - one.MinX < 0.5f || one.MaxZ - one.MinZ < 0.5f)
            {
                return false;
            }
            // A sea: one big sheet would not do, so it is swept in square tiles instead.
            one.Tiled = Mathf.Max(one.MaxX - one.MinX, one.MaxZ - one.MinZ) > BigExtent;
            return true;
        }

        private static bool ZoneHas(Vector3 at)
        {
            foreach (Pond one in ZonePonds)
            {
                if (one.Zone != null && one.Done && at.x >= one.MinX
                    && at.x <= one.MaxX && at.z >= one.MinZ && at.z <= one.MaxZ
                    && Mathf.Abs(at.y - one.Surface) < 2f)
                {
                    return true;
                }
            }
            return false;
        }

        // Switch a zone off: the figures still inside get their water state and water
        // movement reset first. True when this call turned it off.
        private static bool Still(WaterZone zone)
        {
            // An already disabled zone is left as it is and reported false, so the melt never
            // switches on a zone this code did not switch off.
            if (!zone.enabled)
            {
                return false;
            }
            Reset.Clear();
            if (zone.trackedCharacters != null)
            {
                // Figures are collected first and written afterwards, because the dictionary
                // cannot change while it is enumerated.
                foreach (KeyValuePair<Character, WaterZone.InWaterState> pair in zone.trackedCharacters)
                {
                    if (pair.Key != null && pair.Value != WaterZone.InWaterState.NOT_IN_WATER)
                    {
                        Reset.Add(pair.Key);
                    }
                }
                foreach (Character who in Reset)
                {
                    zone.trackedCharacters[who] = WaterZone.InWaterState.NOT_IN_WATER;
                    if (who.refs != null && who.refs.movement != null)
                    {
                        // Each reset figure gets its water movement set back to 1, 1 before the
                        // zone goes off.
                        who.refs.movement.SetWaterMovementModifier(1f, 1f, false);
                    }
                }
            }
            Reset.Clear();
            zone.enabled = false;
            return true;
        }

        // The sheet material when one is configured, else a stilled copy of the
        // plane's own look, else the ice look.
        private static Material Skin(Pond one, Material ice)
        {
            // A configured sheet material always leads to the ice look. The stilled copy is looked
            // up twice but built only once, through the cache.
            return FinalAscentShockFrost.SheetMaterial != null
                || StillWater(one.Plane.sharedMaterial) == null ? ice
                : StillWater(one.Plane.sharedMaterial);
        }

        // One look over a whole tiled sea.
        private static void Veil(Pond one, Material look)
        {
            if (look == null || one.Veil != null)
            {
                return;
            }
            Vector3 at = new Vector3((one.MinX + one.MaxX) * 0.5f, one.Surface,
                (one.MinZ + one.MaxZ) * 0.5f);
            Pond named = one;
            // Names are set once per pond and survive Fresh, so a restored pond keeps the same
            // names every round.
            if (named.VeilName == null)
            {
                named.VeilName = "FA_FrostWaterVeil " + one.Plane.name;
            }
            one.Veil = FinalAscentFrostSheet.Skin(one.VeilName, null, at,
                new Vector2(one.MaxX - one.MinX, one.MaxZ - one.MinZ), look, one.Layer);
        }

        private static void Sheet(Pond one, float minX, float maxX, float minZ, float maxZ, Material ice)
        {
            Vector3 at = new Vector3((minX + maxX) * 0.5f, one.Surface,
                (minZ + maxZ) * 0.5f);
            Pond named = one;
            if (named.SheetName == null)
            {
                named.SheetName = "FA_FrostWater " + one.Plane.name;
            }
            FinalAscentFrostSheet sheet = FinalAscentFrostSheet.Make(one.SheetName, false,
                at, new Vector2(maxX - minX, maxZ - minZ), SheetDepth, null, ice, one.Layer);
            // Pond sheets are ghosted at once to the pond's depth, with no lower cut.
            sheet.Ghost(one.Depth, float.NegativeInfinity);
            one.Sheets.Add(sheet);
        }

        // One copy per distinct water material, cached: every speed, scroll and flow
        // property stopped, every colour paled towards ice with its alpha kept.
        private static readonly Dictionary<Material, Material> Stilled =
            new Dictionary<Material, Material>();
        private static readonly Color IceTint = new Color(0.78f, 0.92f, 1f, 1f);

        private static Material StillWater(Material water)
        {
            if (water == null || water.shader == null)
            {
                return null;
            }
            Material ice;
            // A cached copy that was destroyed is built again.
            if (Stilled.TryGetValue(water, out ice) && ice != null)
            {
                return ice;
            }
            // DontUnloadUnusedAsset keeps the copy from being unloaded as an unused asset.
            ice = new Material(water)
            {
                name = "FA_FrozenWater " + water.name,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            Shader shader = water.shader;
            StringBuilder listed = new StringBuilder();
            int zeroed = 0;
            int tinted = 0;
            for (int p = 0; p < shader.GetPropertyCount(); p++)
            {
                string property = shader.GetPropertyName(p);
                ShaderPropertyType kind = shader.GetPropertyType(p);
                listed.Append(property).Append(' ');
                // A property counts as flow by its name alone: Speed, Scroll or Flow anywhere in
                // it, in any case.
                bool flow = property.IndexOf("Speed", StringComparison.OrdinalIgnoreCase) >= 0
                    || property.IndexOf("Scroll", StringComparison.OrdinalIgnoreCase) >= 0
                    || property.IndexOf("Flow", StringComparison.OrdinalIgnoreCase) >= 0;
                if (flow && (kind == ShaderPropertyType.Float || kind == ShaderPropertyType.Range))
                {
                    ice.SetFloat(property, 0f);
                    zeroed++;
                }
                else if (flow && kind == ShaderPropertyType.Vector)
                {
                    ice.SetVector(property, Vector4.zero);
                    zeroed++;
                }
                else if (kind == ShaderPropertyType.Color)
                {
                    Color color = ice.GetColor(property);
                    Color pale = Color.Lerp(color, IceTint, 0.45f);
                    pale.a = color.a;
                    ice.SetColor(property, pale);
                    tinted++;
                }
            }
            Stilled[water] = ice;
            Plugin.Log.LogInfo(Tag + " still water copy of '" + water.name + "' ("
                + shader.name + "): " + zeroed + " speeds stopped, " + tinted
                + " colors iced; properties: " + listed);
            return ice;
        }

        private static void Tiles(Pond one, Material ice)
        {
            List<Character> all = Character.AllCharacters;
            for (int i = 0; i < all.Count; i++)
            {
                Character who = all[i];
                if (who == null || who.data == null || who.data.dead)
                {
                    continue;
                }
                Vector3 at = who.Center;
                if (at.x < one.MinX - TileReach || at.x > one.MaxX + TileReach
                    || at.z < one.MinZ - TileReach || at.z > one.MaxZ + TileReach
                    || at.y > one.Surface + TileHeight
                    || at.y < one.Surface - one.Depth)
                {
                    continue;
                }
                // The same square as the tide tiles. At x 320 the columns run from floor(170/150)
                // = 1 to floor(470/150) = 3.
                int lox = Mathf.FloorToInt((at.x - TileReach) / TileSize);
                int hix = Mathf.FloorToInt((at.x + TileReach) / TileSize);
                int loz = Mathf.FloorToInt((at.z - TileReach) / TileSize);
                int hiz = Mathf.FloorToInt((at.z + TileReach) / TileSize);
                for (int ix = lox; ix <= hix; ix++)
                {
                    for (int iz = loz; iz <= hiz; iz++)
                    {
                        Tile(one, ix, iz, ice);
                    }
                }
            }
        }

        private static void Tile(Pond one, int ix, int iz, Material ice)
        {
            long key = ((long)ix << 32) ^ (uint)iz;
            float minX, maxX, minZ, maxZ;
            if (one.TileKeys == null)
            {
                one.TileKeys = new HashSet<long>();
            }
            if (one.TileKeys.Contains(key))
            {
                return;
            }
            minX = Mathf.Max(one.MinX, ix * TileSize);
            maxX = Mathf.Min(one.MaxX, (ix + 1) * TileSize);
            minZ = Mathf.Max(one.MinZ, iz * TileSize);
            maxZ = Mathf.Min(one.MaxZ, (iz + 1) * TileSize);
            // The key is recorded before the size and limit checks, so a tile dropped for either
            // is not tried again for this pond.
            one.TileKeys.Add(key);
            if (maxX - minX < 0.5f || maxZ - minZ < 0.5f)
            {
                return;
            }
            // The sea tiles share the round's 400-tile budget with the tide tiles.
            if (_tiles >= MaxTiles)
            {
                if (!_tilesFull)
                {
                    _tilesFull = true;
                    Plugin.Log.LogInfo(Tag + " water tile limit " + MaxTiles
                        + " reached - no further sea tiles this round.");
                }
                return;
            }
            _tiles++;
            // Under a veil the tiles carry no look of their own; without a veil they wear the ice
            // look.
            Sheet(one, minX, maxX, minZ, maxZ, one.Veil != null ? null : ice);
        }

        // Catch-up from the figure ticks: a sync applies again, the swimmer search runs
        // on its throttle, and the tide boxes tick.
        internal static void Tick(bool sync)
        {
            // A sync runs Apply again, so ponds that woke up since then get frozen and newly
            // reached sea tiles get laid.
            if (sync)
            {
                Apply();
            }
            if (Time.time >= _nextSwim)
            {
                Swimmers();
            }
            // Tides tick on every call, not on the swimmer throttle.
            TideTick();
        }

        // The own figure in frozen water (inside a pond box, below its surface) is
        // lifted onto the ice; a tiled sea gets the square under it first.
        private static void Swimmers()
        {
            // The search runs once a second normally, and every 2 s after a lift.
            _nextSwim = Time.time + 1f;
            Character me = Character.localCharacter;
            if (me == null || me.data == null || me.data.dead)
            {
                return;
            }
            // Tide first: over the tide flat the surface is the rising flood.
            if (TideSwimmers(me))
            {
                _nextSwim = Time.time + 2f;
                return;
            }
            Vector3 at = me.Center;
            float feet = FinalAscentFrostSheet.Feet(me);
            foreach (Pond one in Ponds)
            {
                // The figure must be inside the footprint, with feet under the surface plus 0.05,
                // centre less than 1.5 m over it, and no deeper than Depth below it.
                if (!one.Done || at.x < one.MinX || at.x > one.MaxX || at.z < one.MinZ
                    || at.z > one.MaxZ || feet >= one.Surface + FootSlack
                    || at.y >= one.Surface + 1.5f || at.y < one.Surface - one.Depth)
                {
                    continue;
                }
                if (one.Tiled)
                {
                    // The tile under the figure is laid first, so there is ice to lift onto: x 320
                    // lies in tile 2, covering 300..450.
                    Tile(one, Mathf.FloorToInt(at.x / TileSize), Mathf.FloorToInt(at.z / TileSize),
                        FinalAscentShockFrostIce.Look());
                }
                foreach (FinalAscentFrostSheet sheet in one.Sheets)
                {
                    if (sheet != null && sheet.Covers(at, one.Depth, 1.5f))
                    {
                        sheet.Ghost(one.Depth, float.NegativeInfinity);
                    }
                }
                // Only the first matching pond lifts.
                FinalAscentFrostSheet.Lift(me, one.Surface, "water");
                _nextSwim = Time.time + 2f;
                return;
            }
        }

        // The round's end: sheets retired, planes shown and zones switched on again.
        internal static void Melt()
        {
            // Sink runs while the sheets still exist, since it finds the figure's footing on them.
            Sink();
            int zones = 0;
            int sheets = 0;
            foreach (Pond one in Ponds)
            {
                foreach (FinalAscentFrostSheet sheet in one.Sheets)
                {
                    if (sheet != null)
                    {
                        sheet.Retire();
                        sheets++;
                    }
                }
                one.Sheets.Clear();
                if (one.Veil != null)
                {
                    FinalAscentFrostSheet.Retire(one.Veil);
                    one.Veil = null;
                }
                if (one.Hidden && one.Plane != null)
                {
                    one.Plane.forceRenderingOff = false;
                }
                one.Hidden = false;
                // Only zones this round switched off, and that are still off, are switched back
                // on.
                if (one.Done && one.Zone != null && one.ZoneWas && !one.Zone.enabled)
                {
                    one.Zone.enabled = true;
                    zones++;
                }
            }
            foreach (Bare bare in Bares)
            {
                if (bare.Stilled && bare.Was && bare.Zone != null && !bare.Zone.enabled)
                {
                    bare.Zone.enabled = true;
                    zones++;
                }
            }
            // Tide tiles go last and count into the same total.
            sheets += MeltTides();
            Plugin.Log.LogInfo(Tag + " water back: " + sheets + " sheets gone, " + zones + " zones on again.");
            Forget();
        }

        // Before the melt: the own figure standing on a tide tile or a pond sheet has
        // its ice give way.
        private static void Sink()
        {
            Character me = Character.localCharacter;
            if (me == null || me.data == null || me.data.dead)
            {
                return;
            }
            Vector3 center = me.Center;
            Vector3 point = new Vector3(center.x, FinalAscentFrostSheet.Feet(me), center.z);
            // Tide ice is tested first, and there is at most one GiveWay per melt.
            if (TideUnder(point))
            {
                GiveWay(me, "tide");
                return;
            }
            foreach (Pond pond in Ponds)
            {
                foreach (FinalAscentFrostSheet sheet in pond.Sheets)
                {
                    if (sheet == null || !sheet.Covers(point, StandBelow, StandAbove))
                    {
                        continue;
                    }
                    // The pond's own splash where the figure goes in.
                    if (pond.Zone != null && pond.Zone.waterVFX != null)
                    {
                        pond.Zone.PlaySplash(center);
                    }
                    GiveWay(me, "water");
                    return;
                }
            }
        }

        // The own figure's ice gave way: a short grace and, unless spared, some cold.
        private static void GiveWay(Character me, string what)
        {
            // The grace is set even when the figure is spared the cold.
            _graceUntil = Time.time + GraceFor;
            float cold = FinalAscentShockFrost.Tier.SinkCold;
            bool spare = FinalAscentShockFrost.Spared(me) || FinalAscentWeatherCalm.Now;
            // Cold is given only when the tier asks for some, the figure is not spared, the
            // weather is not calm, and the figure has afflictions.
            if (cold > 0f && !spare && me.refs != null && me.refs.afflictions != null)
            {
                FinalAscentWeatherApi.Inflict("shockfrost", me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Cold, cold);
            }
            Plugin.Log.LogInfo(Tag + " " + what + " ice gave way under the own figure (cold "
                + (spare ? 0f : cold).ToString("0.###") + ").");
        }

        // Drop this round's ledger.
        internal static void Forget()
        {
            // The seeds and _graceUntil are kept.
            Ponds.Clear();
            Bares.Clear();
            ZonePonds.Clear();
            ForgetTides();
            _tiles = 0;
            _tilesFull = false;
            _floodWait = false;
        }

        // The build accumulator's close: this round's ponds and planeless zones saved as
        // seeds; Restore's own checks decide later which ones may reseed.
        internal static void Snapshot()
        {
            SeedPonds.Clear();
            SeedBares.Clear();
            // The seeds are the same Pond and Bare objects as this round's, so Restore's Fresh
            // resets them in place.
            SeedPonds.AddRange(Ponds);
            SeedBares.AddRange(Bares);
        }

        internal static void ForgetSeeds()
        {
            SeedPonds.Clear();
            SeedBares.Clear();
            Verdicts.Clear();
        }

        // Restores the saved seeds into the round's own ledger; false while a seed's
        // zone or plane is gone or no longer paired.
        internal static bool Restore()
        {
            // Every zoned seed and planeless seed is checked before any is added, so a failed
            // restore leaves the ledger untouched.
            foreach (Pond one in SeedPonds)
            {
                if (!one.Loose && (one.Zone == null || one.Plane == null
                    || one.Zone.waterPlane != one.Plane))
                {
                    return false;
                }
            }
            foreach (Bare bare in SeedBares)
            {
                if (bare.Zone == null)
                {
                    return false;
                }
            }
            foreach (Pond one in SeedPonds)
            {
                // A loose plane that is gone is dropped quietly, unlike a zoned one.
                if (one.Plane == null)
                {
                    continue;
                }
                if (one.Loose)
                {
                    Material look = one.Plane.sharedMaterial;
                    // A loose plane is judged again. The verdict cache lasts across rounds until
                    // ForgetSeeds or the next Gather.
                    byte kind = look != null ? Verdict(look, Verdicts) : (byte)0;
                    if ((kind & WaterShader) == 0 || (kind & SkipLook) != 0)
                    {
                        continue;  // no longer answering as a water surface
                    }
                }
                // Fresh reads the plane's layer, so it must come after the null check.
                one.Fresh();
                Ponds.Add(one);
            }
            foreach (Bare one in SeedBares)
            {
                // Planeless zones start each round as not yet switched off.
                one.Was = false;
                one.Stilled = false;
                Bares.Add(one);
            }
            return true;
        }

        // The sheet estimate: one sheet per plane, and an active plane wider than a
        // sheet counted as a veil instead.
        internal static int SheetEstimate(out int veils)
        {
            int sheets = 0;
            veils = 0;
            foreach (Pond pond in Ponds)
            {
                if (pond.Plane == null)
                {
                    continue;
                }
                // Inactive planes count as sheets whatever their size. Only active planes over 150
                // m count as veils, judged on the plane's bounds, not on Measure's clipped
                // footprint.
                if (pond.Plane.gameObject.activeInHierarchy)
                {
                    Bounds box = pond.Plane.bounds;
                    if (Mathf.Max(box.size.x, box.size.z) > BigExtent)
                    {
                        veils++;
                        continue;
                    }
                }
                sheets++;
            }
            return sheets;
        }
    }
}
