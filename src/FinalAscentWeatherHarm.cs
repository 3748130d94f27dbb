/*
 * Keeps a per-cause, per-slot ledger of the harm, healing, stamina and deeds that the local player
 * owes to each weather, and shares it through Photon custom properties. Status changes come in
 * through Note and Healed, stamina through Drained and Gained, and deeds through Deed and DeedMax.
 * All of these land in the static Mine table and set a dirty flag. Tick must be called regularly:
 * it checks for save loads, restores numbers the player had before leaving the room, records
 * peaks, and publishes the packed ledger at most every few seconds. The master client copies the
 * rows of departed players into a room property, and Everyone merges the local, remote and
 * departed rows by display name for the report methods.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrueFinalAscent;
using Player = Photon.Realtime.Player;

internal static class FinalAscentWeatherHarm
{
    /// <summary>
    /// Custom property on each Photon player that holds that player's packed ledger. Tick writes it
    /// for the local player, and Keep, LedgerForSave and Everyone read it from everyone.
    /// </summary>
    internal const string PlayerKey = "APOAF";

    /// <summary>
    /// Minimum gap in unscaled seconds between two publishes of the ledger; changes made in between
    /// are sent together on the next push.
    /// </summary>
    private const float PushEvery = 3f;

    /// <summary>
    /// Extra status types cast from raw enum values. Both sit below StaminaTaken, so SumsOf counts
    /// them as status slots.
    /// </summary>
    private const CharacterAfflictions.STATUSTYPE Stone = (CharacterAfflictions.STATUSTYPE)13;
    private const CharacterAfflictions.STATUSTYPE Blood = (CharacterAfflictions.STATUSTYPE)14;

    /// <summary>
    /// Status types a weather may be blamed for by attribution. Fits looks up the exact weather
    /// name first and then the name returned by FinalAscentFierce.Base, so a variant name inherits
    /// its base entry.
    /// </summary>
    private static readonly Dictionary<string, CharacterAfflictions.STATUSTYPE[]> Blamed = new()
    {
        {
            "storm",
            new CharacterAfflictions.STATUSTYPE[]
            {
                CharacterAfflictions.STATUSTYPE.Injury, CharacterAfflictions.STATUSTYPE.Thorns
            }
        },
        { "rain", new[] { CharacterAfflictions.STATUSTYPE.Injury } },
        { "snow", new[] { CharacterAfflictions.STATUSTYPE.Cold } },
        { "sun", new[] { CharacterAfflictions.STATUSTYPE.Hot } },
        { "sleepfog", new[] { CharacterAfflictions.STATUSTYPE.Drowsy } },
        { "spores", new[] { CharacterAfflictions.STATUSTYPE.Spores } },
        { "poison", new[] { CharacterAfflictions.STATUSTYPE.Poison, CharacterAfflictions.STATUSTYPE.Injury } },
        {
            "shroomrain",
            new[]
            {
                CharacterAfflictions.STATUSTYPE.Spores, CharacterAfflictions.STATUSTYPE.Injury,
                CharacterAfflictions.STATUSTYPE.Poison
            }
        },
        { "quake", new[] { CharacterAfflictions.STATUSTYPE.Injury } },
        {
            "blood",
            new[]
            {
                CharacterAfflictions.STATUSTYPE.Injury, CharacterAfflictions.STATUSTYPE.Spores,
                CharacterAfflictions.STATUSTYPE.Poison, Blood
            }
        },
        { "dark", new[] { CharacterAfflictions.STATUSTYPE.Drowsy, CharacterAfflictions.STATUSTYPE.Injury } },
        {
            "wisps",
            new[]
            {
                CharacterAfflictions.STATUSTYPE.Injury, CharacterAfflictions.STATUSTYPE.Drowsy, CharacterAfflictions.STATUSTYPE.Hot
            }
        },
        { "antigrav", new[] { CharacterAfflictions.STATUSTYPE.Injury } },
        { "petrify", new[] { Stone } },
        { "moon", new[] { CharacterAfflictions.STATUSTYPE.Drowsy, Stone } },
        { "thunder", new[] { CharacterAfflictions.STATUSTYPE.Injury } },
        { "icefog", new[] { CharacterAfflictions.STATUSTYPE.Cold, CharacterAfflictions.STATUSTYPE.Injury } },
        { "watch", new[] { CharacterAfflictions.STATUSTYPE.Injury } },
        { "flood", new[] { CharacterAfflictions.STATUSTYPE.Drowsy, CharacterAfflictions.STATUSTYPE.Cold } },
        { "x.rain", new[] { CharacterAfflictions.STATUSTYPE.Drowsy, CharacterAfflictions.STATUSTYPE.Cold } },
        { "tsunami", new[] { CharacterAfflictions.STATUSTYPE.Injury, CharacterAfflictions.STATUSTYPE.Cold } },
        { "avalanche", new[] { CharacterAfflictions.STATUSTYPE.Injury, CharacterAfflictions.STATUSTYPE.Cold } },
        { "volcano", new[] { CharacterAfflictions.STATUSTYPE.Injury, CharacterAfflictions.STATUSTYPE.Hot } },
        { "cactusrain", new[] { CharacterAfflictions.STATUSTYPE.Thorns, CharacterAfflictions.STATUSTYPE.Poison } },
        { "floorlava", new[] { CharacterAfflictions.STATUSTYPE.Hot, CharacterAfflictions.STATUSTYPE.Injury } },
        {
            "foodfrenzy",
            new[]
            {
                CharacterAfflictions.STATUSTYPE.Hunger, CharacterAfflictions.STATUSTYPE.Poison,
                CharacterAfflictions.STATUSTYPE.Injury
            }
        },
        {
            "shockfrost",
            new[]
            {
                CharacterAfflictions.STATUSTYPE.Cold, CharacterAfflictions.STATUSTYPE.Injury,
                CharacterAfflictions.STATUSTYPE.Hot
            }
        },
        { "hayfever", new[] { CharacterAfflictions.STATUSTYPE.Injury, CharacterAfflictions.STATUSTYPE.Thorns } }
    };

    /// <summary>
    /// Extra blame that applies only while FinalAscentFierce.TalliesX reports the weather.
    /// </summary>
    private static readonly Dictionary<string, CharacterAfflictions.STATUSTYPE[]> BlamedExtreme = new()
    {
        { "floorlava", new[] { Stone } },
        { "hayfever", new[] { CharacterAfflictions.STATUSTYPE.Poison } }
    };

    /// <summary>
    /// Types taken away while TalliesX holds. Fits checks this before every other table, so extreme
    /// floorlava never takes Hot even though Blamed lists it.
    /// </summary>
    private static readonly Dictionary<string, CharacterAfflictions.STATUSTYPE[]> NotExtreme = new()
    {
        { "floorlava", new[] { CharacterAfflictions.STATUSTYPE.Hot } }
    };

    /// <summary>
    /// Blame accepted only for notes that name an explicit source (the trusted path in Note), keyed
    /// by base name.
    /// </summary>
    private static readonly Dictionary<string, CharacterAfflictions.STATUSTYPE[]> Sourced = new()
    {
        { "spores", new[] { CharacterAfflictions.STATUSTYPE.Injury } },
        { "cactusrain", new[] { CharacterAfflictions.STATUSTYPE.Injury } }
    };

    /// <summary>
    /// Sourced blame that also needs TalliesX.
    /// </summary>
    private static readonly Dictionary<string, CharacterAfflictions.STATUSTYPE[]> SourcedExtreme = new()
    {
        { "antigrav", new[] { CharacterAfflictions.STATUSTYPE.Drowsy } },
        { "foodfrenzy", new[] { CharacterAfflictions.STATUSTYPE.Curse } },
        { "sun", new[] { CharacterAfflictions.STATUSTYPE.Injury } },
        {
            "wisps",
            new[]
            {
                CharacterAfflictions.STATUSTYPE.Hunger, CharacterAfflictions.STATUSTYPE.Cold, CharacterAfflictions.STATUSTYPE.Poison,
                CharacterAfflictions.STATUSTYPE.Curse, CharacterAfflictions.STATUSTYPE.Spores
            }
        },
        { "blood", new[] { CharacterAfflictions.STATUSTYPE.Cold } },
        {
            "sand",
            new[] { CharacterAfflictions.STATUSTYPE.Thorns, CharacterAfflictions.STATUSTYPE.Injury }
        },
        { "spores", new[] { CharacterAfflictions.STATUSTYPE.Curse, CharacterAfflictions.STATUSTYPE.Hunger } }
    };

    /// <summary>
    /// Slot layout of a ledger bucket: status types use their own enum value, stamina uses 90 and
    /// 91, healing uses the status value plus HealShift, and deeds start at DeedShift. SumsOf
    /// depends on status slots staying below StaminaTaken.
    /// </summary>
    internal const int StaminaTaken = 90;
    internal const int StaminaGiven = 91;

    /// <summary>
    /// Weathers that Drains reports as stamina drainers.
    /// </summary>
    private static readonly string[] Drainers = { "thunder" };
    /// <summary>
    /// Weathers whose culprit healing Healed books. HealersExtreme entries count only while
    /// TalliesX holds, and Heals checks only the plain list.
    /// </summary>
    private static readonly string[] Healers = { "moon", "wisps" };
    private static readonly string[] HealersExtreme = { "sleepfog" };

    /// <summary>
    /// Added to a status value to get its healing slot; for example, a status with value 3 heals
    /// into slot 103.
    /// </summary>
    internal const int HealShift = 100;
    /// <summary>
    /// DeedShift and DeedSlip share the value 200, so the first deed slot is also the start of the
    /// deed range.
    /// </summary>
    internal const int DeedShift = 200;
    internal const int DeedSlip = 200;
    internal const int DeedZombies = 201;
    internal const int DeedBombs = 202;
    internal const int DeedShrooms = 203;
    internal const int DeedBeasts = 204;
    internal const int DeedDarkSeconds = 205;
    internal const int DeedHunts = 206;
    internal const int DeedWispTaken = 208;
    internal const int DeedWispMissed = 209;
    internal const int DeedRopes = 210;
    internal const int DeedFlutter = 211;
    internal const int DeedWorms = 212;
    internal const int DeedColdPeak = 213;
    internal const int DeedStonePeak = 214;
    internal const int DeedStormMeters = 215;
    internal const int DeedRiseMeters = 216;
    internal const int DeedBounceHigh = 217;
    internal const int DeedBeastZombie = 220;
    internal const int DeedBeastBeetle = 221;
    internal const int DeedBeastScorpion = 222;
    internal const int DeedBeastTrap = 223;
    internal const int DeedBeastFrog = 224;
    internal const int DeedFaint = 225;
    internal const int DeedDeath = 226;
    internal const int DeedLightningHit = 227;
    internal const int DeedLightningDodge = 228;
    internal const int DeedSafeSeconds = 229;
    internal const int DeedSwum = 230;
    internal const int DeedBubbles = 231;
    internal const int DeedSwept = 232;
    internal const int DeedThrown = 233;
    internal const int DeedAvaDodged = 234;
    internal const int DeedRockHit = 235;
    internal const int DeedCacti = 236;
    internal const int DeedBallHits = 237;
    internal const int DeedRolled = 238;
    internal const int DeedMunched = 239;
    internal const int DeedHotFloor = 240;
    internal const int DeedShatter = 241;
    internal const int DeedSlid = 243;
    internal const int DeedGlideFall = 244;
    internal const int DeedSneezes = 245;
    internal const int DeedWarps = 246;
    internal const int DeedWarpPulls = 247;
    internal const int DeedTumbleHits = 248;
    internal const int DeedJumpscares = 249;
    internal const int DeedDive = 250;
    internal const int DeedCursedFloor = 251;
    internal const int DeedScoutsEaten = 252;
    internal const int DeedSwarmsBlown = 253;
    internal const int DeedVeilSeconds = 254;
    internal const int DeedPlants = 255;
    internal const int DeedYuzu = 256;
    internal const int DeedShadeSeconds = 257;
    internal const int DeedQuakesSurvived = 258;
    internal const int DeedDugUp = 259;
    internal const int DeedIceShattered = 260;
    internal const int DeedHailTaken = 261;
    internal const int DeedParasol = 262;
    internal const int DeedZombified = 263;
    internal const int DeedSunCooked = 264;
    internal const int DeedArcs = 265;
    internal const int DeedGhostBalls = 266;
    internal const int DeedGiftsHarm = 267;
    internal const int DeedGiftsHeal = 268;

    /// <summary>
    /// Reports the three deed slots flagged here; nothing in this class reads it.
    /// </summary>
    internal static bool Retired(int slot) => slot == DeedWispMissed || slot == DeedRopes || slot == DeedGlideFall;

    internal const int DeedBeastScoutmaster = 269;
    internal const int DeedBeastGhostBall = 270;

    /// <summary>
    /// Deed slots for the individual beast kinds, grouped for callers that go over all of them.
    /// </summary>
    internal static readonly int[] BeastKinds =
    {
        DeedBeastZombie, DeedBeastBeetle, DeedBeastScorpion, DeedBeastTrap, DeedBeastFrog, DeedBeastScoutmaster, DeedBeastGhostBall
    };

    internal static Peak.Afflictions.Affliction GhostPoison;

    /// <summary>
    /// Last seen centre of the local character. _hasWas is false until one frame has been seen, so
    /// the first frame after spawning or death measures no step.
    /// </summary>
    private static Vector3 _was;
    private static bool _hasWas;
    /// <summary>
    /// Direction set by Blown for one frame. Frame zeroes it after every step, so only the next
    /// movement is checked against it.
    /// </summary>
    private static Vector3 _blown;
    /// <summary>
    /// Start height of a shroom bounce, or NaN when no bounce is being tracked. _bounceAt is its
    /// start time, and _bounceAloft records whether the character has left the ground since then.
    /// </summary>
    private static float _bounceFrom = float.NaN;
    private static float _bounceAt;
    private static bool _bounceAloft;

    /// <summary>
    /// Adds a counted deed. Put multiplies by 100, so passing many/100 stores exactly many; for
    /// example, many = 3 adds 0.03 × 100 = 3 to the slot.
    /// </summary>
    internal static void Deed(string weather, int slot, float many = 1)
    {
        if (many <= 0 || string.IsNullOrEmpty(weather) || !FinalAscentApocalypse.Active)
        {
            return;
        }

        // The badge receives the base weather name, while the ledger entry goes through Put, which
        // also maps the name with Tallied.
        FinalAscentBadgeWeather.Deed(FinalAscentFierce.Base(weather), slot, many);
        Put(weather, slot, many / 100f);
    }

    /// <summary>
    /// Keeps the highest value ever reported for a slot instead of adding values, for peak slots
    /// such as cold, stone, bounce and dive. Unlike Deed it does not forward anything to the badge.
    /// </summary>
    internal static void DeedMax(string weather, int slot, float value)
    {
        if (value <= 0 || string.IsNullOrEmpty(weather) || !FinalAscentApocalypse.Active
            || FinalAscentWeatherEncore.Showing)
        {
            return;
        }

        weather = FinalAscentFierce.Tallied(weather);
        if (!Mine.TryGetValue(weather, out var bucket))
        {
            bucket = new Dictionary<int, float>();
            Mine[weather] = bucket;
        }

        bucket.TryGetValue(slot, out var before);
        // Equal or lower readings leave the slot and the dirty flag untouched, so repeated frames
        // at the same peak cause no push.
        if (value <= before)
        {
            return;
        }

        bucket[slot] = value;
        _dirty = true;
    }

    // The next thrust that moves you, once, is counted as wind.
    internal static void Blown(Vector3 where) => _blown = where;

    /// <summary>
    /// Starts tracking a bounce from the given height; calls outside shroom time are ignored. A new
    /// bounce restarts the window and clears _bounceAloft.
    /// </summary>
    internal static void Bounced(float fromHeight)
    {
        if (!FinalAscentWeatherTally.ShroomTime())
        {
            return;
        }

        _bounceFrom = fromHeight;
        _bounceAt = Time.time;
        _bounceAloft = false;
    }

    /// <summary>
    /// How long a bounce can be tracked: 8 seconds normally and 30 when TalliesX holds for
    /// shroomrain.
    /// </summary>
    private const float BounceWindow = 8f;
    private const float BounceWindowRealm = 30f;

    /// <summary>
    /// Runs once per frame for the local character. It measures the step since the previous frame
    /// to count wind-pushed meters and antigrav rise, then follows an active bounce and records its
    /// height above the start as a peak.
    /// </summary>
    internal static void Frame()
    {
        var want = Character.localCharacter;
        // Without a live local character, all tracking is reset so a respawn does not count the
        // jump in position as movement.
        if (want == null || want.data == null || want.data.dead)
        {
            _hasWas = false;
            _blown = Vector3.zero;
            _bounceFrom = float.NaN;
            return;
        }

        var to = want.Center;

        if (_hasWas)
        {
            var step = to - _was;
            // Only the part of the step that runs along the blown direction counts, and only when
            // positive. A step of (2,0,0) against a wind of (1,0,1) gives 2 × 0.707 ≈ 1.41 units,
            // then converted to meters.
            if (_blown != Vector3.zero && !FinalAscentWindStorm.SkyOnly)
            {
                var along = Vector3.Dot(step, _blown.normalized);
                if (along > 0f)
                {
                    FinalAscentWeatherApi.Deed("storm", DeedStormMeters, along * CharacterStats.unitsToMeters);
                }
            }

            // Only upward motion counts as antigrav rise, and none while a warp zone is active,
            // since that would move the character without lift.
            if (step.y > 0f && !FinalAscentWarpZone.Active && FinalAscentAntigrav.Carries(want))
            {
                FinalAscentWeatherApi.Deed("antigrav", DeedRiseMeters, step.y * CharacterStats.unitsToMeters);
            }
        }

        // The position is stored and the wind cleared before the bounce checks, so the early
        // returns below cannot leave stale movement state.
        _was = to;
        _hasWas = true;
        _blown = Vector3.zero;

        if (float.IsNaN(_bounceFrom))
        {
            return;
        }

        var window = FinalAscentFierce.TalliesX("shroomrain") ? BounceWindowRealm : BounceWindow;
        // Tracking ends on climbing, on the window running out, or on landing after having been
        // airborne. _bounceAloft is set only afterwards, so the grounded frame of the bounce
        // itself does not end it.
        if (want.data.isClimbingAnything || (_bounceAloft && want.data.isGrounded) ||
            Time.time - _bounceAt > window)
        {
            _bounceFrom = float.NaN;
            return;
        }

        if (!want.data.isGrounded)
        {
            _bounceAloft = true;
        }

        // Height is measured against the start, not the previous frame. Starting at y = 10 and now
        // at y = 13 gives 3 units times unitsToMeters, and DeedMax keeps only the highest value.
        var meters = (to.y - _bounceFrom) * CharacterStats.unitsToMeters;
        if (meters > 0f)
        {
            DeedMax("shroomrain", DeedBounceHigh, meters);
        }
    }

    /// <summary>
    /// Current culprit weather as chosen by FinalAscentWeatherTally.
    /// </summary>
    internal static string Now() => FinalAscentWeatherTally.Culprit();

    /// <summary>
    /// Public check that leaves out the sourced-only tables.
    /// </summary>
    internal static bool Fits(string weather, CharacterAfflictions.STATUSTYPE type) =>
        Fits(weather, type, false);

    /// <summary>
    /// Decides whether a weather may be blamed for a status type, in this order: an extreme
    /// exclusion, then Blamed by exact name, then Blamed by base name, then BlamedExtreme. Only
    /// with sourced set does it go on to Sourced and SourcedExtreme. A null or empty weather never
    /// fits.
    /// </summary>
    private static bool Fits(string weather, CharacterAfflictions.STATUSTYPE type, bool sourced)
    {
        if (string.IsNullOrEmpty(weather))
        {
            return false;
        }

        var bare = FinalAscentFierce.Base(weather);
        var mightyCard = FinalAscentFierce.TalliesX(weather);

        if (mightyCard && NotExtreme.TryGetValue(bare, out var excluded) && Lists(excluded, type))
        {
            return false;
        }

        if (Blamed.TryGetValue(weather, out var list) && Lists(list, type))
        {
            return true;
        }

        // The base lookup is skipped when the name already is its base, which saves a second
        // lookup of the same key.
        if (bare != weather && Blamed.TryGetValue(bare, out list) && Lists(list, type))
        {
            return true;
        }

        if (mightyCard && BlamedExtreme.TryGetValue(bare, out var extra) && Lists(extra, type))
        {
            return true;
        }

        if (!sourced)
        {
            return false;
        }

        return (Sourced.TryGetValue(bare, out var sources) && Lists(sources, type))
               || (mightyCard && SourcedExtreme.TryGetValue(bare, out var strongSources) &&
                   Lists(strongSources, type));
    }

    /// <summary>
    /// Linear membership test over the short arrays held in the tables.
    /// </summary>
    private static bool Lists(CharacterAfflictions.STATUSTYPE[] can, CharacterAfflictions.STATUSTYPE type)
    {
        for (var i = 0; i < can.Length; i++)
        {
            if (can[i] == type)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Nesting counters. _own above zero marks harm that the code is dealing out itself, and
    /// _nobody above zero makes Note ignore every change.
    /// </summary>
    private static int _own;
    private static int _nobody;

    internal static OwnScope Own() => new(true);

    /// <summary>
    /// Counted scope for Own. Scopes stack, and a default-constructed instance has _set false, so
    /// disposing it never lowers the counter.
    /// </summary>
    internal struct OwnScope : System.IDisposable
    {
        private readonly bool _set;

        internal OwnScope(bool set)
        {
            _set = set;
            if (set)
            {
                _own++;
            }
        }

        public void Dispose()
        {
            // The counter is never taken below zero, even if Dispose is called more than once.
            if (_set && _own > 0)
            {
                _own--;
            }
        }
    }

    /// <summary>
    /// Applies a status while _own is raised, so any Note that runs during AddStatus sees the harm
    /// as self-dealt. The finally block restores the counter even if AddStatus throws.
    /// </summary>
    internal static void Inflict(CharacterAfflictions who, CharacterAfflictions.STATUSTYPE type,
        float amount)
    {
        _own++;
        try
        {
            who.AddStatus(type, amount, false, true, true, false, false);
        }
        finally
        {
            _own--;
        }
    }

    // Quiet changes (clearing your own cold, burning off poison) are not someone's bill.
    internal static NobodyScope Unbooked() => new(true);

    /// <summary>
    /// Counted scope for Unbooked, with the same stacking and default-instance rules as OwnScope.
    /// </summary>
    internal struct NobodyScope : System.IDisposable
    {
        private readonly bool _set;

        internal NobodyScope(bool set)
        {
            _set = set;
            if (set)
            {
                _nobody++;
            }
        }

        public void Dispose()
        {
            if (_set && _nobody > 0)
            {
                _nobody--;
            }
        }
    }

    /// <summary>
    /// Books an added status to a weather. It filters out what another system owns, chooses a name
    /// (an explicit source, otherwise the culprit, otherwise the lingering weather), applies the
    /// flood and shockfrost overrides, checks blame through Fits, and finally adds amount × 100
    /// under the status slot.
    /// </summary>
    internal static void Note(CharacterAfflictions.STATUSTYPE type, float amount)
    {
        if (amount <= 0 || !FinalAscentApocalypse.Active || FinalAscentFlood.TideDrowse || _nobody > 0)
        {
            return;
        }

        // When an explicit source is set, harm from a weather that the API owns is left to that
        // owner. Without a source, status types that the API claims are skipped instead.
        var own = FinalAscentWeatherApi.Source;
        if (own != null ? FinalAscentWeatherApi.Owns(FinalAscentFierce.Base(own)) : FinalAscentWeatherApi.Claims(type))
        {
            return;
        }

        // An explicit source is trusted: it may use the sourced tables but gets no fallback. The
        // culprit path may fall back to the lingering weather instead.
        var trusted = !string.IsNullOrEmpty(own);
        var naming = trusted ? own : FinalAscentWeatherTally.Culprit();

        // Drowsiness from the flood's own drowning always goes under the drown key, whatever
        // weather is culprit.
        if (FinalAscentFlood.OwnDrowse && type == CharacterAfflictions.STATUSTYPE.Drowsy)
        {
            naming = FinalAscentFlood.DrownKey;
        }

        // Our own cold is named too: out on land it would pass unnamed and leak to whatever gust drifted by. Shockfrost's snow takes that slot while its wand owns the field, or the snow would steal every shock's blame.
        var floodCold = FinalAscentFlood.OwnCold && type == CharacterAfflictions.STATUSTYPE.Cold;
        if (floodCold && FinalAscentFlood.FrostCold)
        {
            naming = "shockfrost";
        }
        else if (floodCold)
        {
            if (!FinalAscentFlood.WeatherOn)
            {
                return;
            }

            naming = FinalAscentFlood.ColdKey;
        }

        // If a trusted source does not fit this type, the change is dropped rather than passed to
        // another weather.
        if (trusted)
        {
            if (!Fits(naming, type, true))
            {
                return;
            }
        }
        else
        {
            // The culprit is tried first and the lingering weather second. If neither fits, no one
            // is billed.
            if (naming.Length == 0 || !Fits(naming, type))
            {
                naming = FinalAscentWeatherTally.Lingering();
                if (naming.Length == 0 || !Fits(naming, type))
                {
                    return;
                }
            }
        }

        // For weathers in OwnOnly, their listed status counts only inside an Own scope or from a
        // trusted source. For example, Hot noted under a volcano culprit outside Inflict is
        // dropped.
        if (!trusted && _own == 0 && !floodCold
            && OwnOnly.TryGetValue(FinalAscentFierce.Base(naming), out var theirs) && theirs == type)
        {
            return;
        }

        // Heat blamed on shockfrost counts only while FinalAscentShockFrost.HotCounts is true.
        if (type == CharacterAfflictions.STATUSTYPE.Hot && FinalAscentFierce.Base(naming) == "shockfrost" && !FinalAscentShockFrost.HotCounts)
        {
            return;
        }

        Put(naming, (int)type, amount);
    }

    /// <summary>
    /// The single write path for additive slots. It maps the cause with Tallied, adds amount × 100
    /// and marks the ledger dirty so Tick publishes it.
    /// </summary>
    private static void Put(string cause, int slot, float amount)
    {
        // Encore reruns the badge at naught, which would otherwise count on the player's numbers.
        if (FinalAscentWeatherEncore.Showing)
        {
            return;
        }

        cause = FinalAscentFierce.Tallied(cause);

        if (!Mine.TryGetValue(cause, out var bucket))
        {
            bucket = new Dictionary<int, float>();
            Mine[cause] = bucket;
        }

        bucket.TryGetValue(slot, out var had);
        // Status amounts arrive as fractions, so 0.25 of a status adds 25 to its slot.
        bucket[slot] = had + amount * 100f;
        _dirty = true;
    }

    /// <summary>
    /// Books healing only when the current culprit is a healing weather, storing it at the status
    /// slot plus HealShift. Injury healed under moon goes to (int)Injury + 100.
    /// </summary>
    internal static void Healed(CharacterAfflictions.STATUSTYPE type, float amount)
    {
        if (amount <= 0 || !FinalAscentApocalypse.Active)
        {
            return;
        }

        var cause = FinalAscentWeatherTally.Culprit();

        var goodWeather = false;
        // Each loop stops at the first match, and the extreme list is checked only if the plain
        // list found nothing.
        for (var i = 0; i < Healers.Length && !goodWeather; i++)
        {
            goodWeather = Healers[i] == cause;
        }

        for (var i = 0; i < HealersExtreme.Length && !goodWeather; i++)
        {
            goodWeather = HealersExtreme[i] == cause && FinalAscentFierce.TalliesX(cause);
        }

        if (!goodWeather)
        {
            return;
        }

        Put(cause, (int)type + HealShift, amount);
    }

    /// <summary>
    /// Adds stamina drained by a weather to slot StaminaTaken; an empty weather or a non-positive
    /// amount is ignored.
    /// </summary>
    internal static void Drained(string weather, float amount)
    {
        if (amount <= 0 || string.IsNullOrEmpty(weather) || !FinalAscentApocalypse.Active)
        {
            return;
        }

        Put(weather, StaminaTaken, amount);
    }

    /// <summary>
    /// The counterpart of Drained for stamina given, stored in StaminaGiven.
    /// </summary>
    internal static void Gained(string weather, float amount)
    {
        if (amount <= 0 || string.IsNullOrEmpty(weather) || !FinalAscentApocalypse.Active)
        {
            return;
        }

        Put(weather, StaminaGiven, amount);
    }

    /// <summary>
    /// Exact-name check against Drainers, so variant names do not match.
    /// </summary>
    internal static bool Drains(string weather) => System.Array.IndexOf(Drainers, weather) >= 0;

    /// <summary>
    /// Clears only the local memory of players seen in the room.
    /// </summary>
    internal static void ForgetSeen()
    {
        Seen.Clear();
        SeenNames.Clear();
    }

    /// <summary>
    /// Also clears the room ledger of departed players. Only the master client writes it, and
    /// setting a Photon room property to null removes it.
    /// </summary>
    internal static void Forget()
    {
        Seen.Clear();
        SeenNames.Clear();
        if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.IsMasterClient)
        {
            var room = PhotonNetwork.CurrentRoom;
            var props = new Hashtable();
            props.Add(GoneKey, null);
            room.SetCustomProperties(props);
        }
    }

    /// <summary>
    /// Slots that hold maxima. Merge and Totals combine them with Max instead of adding them, so
    /// merging two rows never inflates a peak.
    /// </summary>
    internal static bool Peak(int slot) =>
        slot == DeedColdPeak || slot == DeedStonePeak || slot == DeedBounceHigh || slot == DeedDive;

    /// <summary>
    /// Exact-name lookup in Blamed with no base-name fallback. An unknown weather yields a new
    /// empty array.
    /// </summary>
    internal static CharacterAfflictions.STATUSTYPE[] Can(string weather) =>
        Blamed.TryGetValue(weather, out var can) ? can : new CharacterAfflictions.STATUSTYPE[0];

    internal static bool Heals(string weather)
    {
        for (var i = 0; i < Healers.Length; i++)
        {
            if (Healers[i] == weather)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Room property holding the rows of players who left, packed as key, tab, name, '|' and their
    /// packed ledger, with '#' between entries.
    /// </summary>
    internal const string GoneKey = "APOAL";

    /// <summary>
    /// Last non-empty ledger and display name seen for each player key. Keep uses them to know what
    /// to keep once a player disappears from the list.
    /// </summary>
    private static readonly Dictionary<string, string> Seen = new();
    private static readonly Dictionary<string, string> SeenNames = new();

    /// <summary>
    /// Weathers whose listed status Note books only as self-dealt harm or from a trusted source.
    /// </summary>
    private static readonly Dictionary<string, CharacterAfflictions.STATUSTYPE> OwnOnly = new()
    {
        { "volcano", CharacterAfflictions.STATUSTYPE.Hot },
        { "avalanche", CharacterAfflictions.STATUSTYPE.Cold },
        { "shockfrost", CharacterAfflictions.STATUSTYPE.Cold },
        { "flood", CharacterAfflictions.STATUSTYPE.Cold }
    };

    /// <summary>
    /// Records every present player's latest ledger. On the master client it then moves any
    /// remembered player who is no longer present into the room ledger of departed players and
    /// rewrites that property.
    /// </summary>
    internal static void Keep()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || PhotonNetwork.PlayerList == null)
        {
            return;
        }

        var here = new HashSet<string>();
        foreach (var who in PhotonNetwork.PlayerList)
        {
            if (who == null)
            {
                continue;
            }

            var key = KeyOf(who);
            here.Add(key);
            // Players with no ledger or an empty one are still marked present, but do not
            // overwrite what was remembered for them.
            if (who.CustomProperties != null && who.CustomProperties.TryGetValue(PlayerKey, out var packed)
                                             && packed is string text && text.Length > 0)
            {
                Seen[key] = text;
                SeenNames[key] = Named(who);
            }
        }

        // Only the master writes the departed ledger, which keeps clients from overwriting each
        // other's copies.
        if (!PhotonNetwork.IsMasterClient)
        {
            return;
        }

        var gone = new List<string>();
        foreach (var entry in Seen)
        {
            if (!here.Contains(entry.Key))
            {
                gone.Add(entry.Key);
            }
        }

        if (gone.Count == 0)
        {
            return;
        }

        // New departures are added to the existing room ledger; a returning key replaces its old
        // entry.
        var left = Left();
        for (var i = 0; i < gone.Count; i++)
        {
            SeenNames.TryGetValue(gone[i], out var named);
            // A player never seen with a name gets "?". The entry is removed from the seen maps so
            // it is moved only once.
            left[gone[i]] = new KeyValuePair<string, string>(named ?? "?", Seen[gone[i]]);
            Seen.Remove(gone[i]);
            SeenNames.Remove(gone[i]);
            TrueFinalAscent.Plugin.Log.LogInfo($"[FinalAscent] Weather report: '{named}' is gone - numbers stay in the room.");
        }

        // The whole ledger is rewritten. Clean strips the separators from key and name so they
        // cannot split an entry.
        var text2 = new StringBuilder();
        foreach (var entry in left)
        {
            if (text2.Length > 0)
            {
                text2.Append('#');
            }

            text2.Append(Clean(entry.Key)).Append('\t').Append(Clean(entry.Value.Key)).Append('|').Append(entry.Value.Value);
        }

        var room = PhotonNetwork.CurrentRoom;
        var props = new Hashtable();
        props.Add(GoneKey, text2.ToString());
        room.SetCustomProperties(props);
    }

    /// <summary>
    /// Builds the text to save: departed rows plus every present player's published ledger keyed by
    /// player key, where present players overwrite old rows. The local player appears only as last
    /// published by Tick. Returns null when there is nothing.
    /// </summary>
    internal static string LedgerForSave()
    {
        var all = Left();
        if (PhotonNetwork.InRoom && PhotonNetwork.PlayerList != null)
        {
            foreach (var who in PhotonNetwork.PlayerList)
            {
                if (who != null && who.CustomProperties != null && who.CustomProperties.TryGetValue(PlayerKey, out var packed)
                                && packed is string text && text.Length > 0)
                {
                    all[KeyOf(who)] = new KeyValuePair<string, string>(Named(who), text);
                }
            }
        }

        if (all.Count == 0)
        {
            return null;
        }

        var sb = new StringBuilder();
        foreach (var entry in all)
        {
            if (sb.Length > 0)
            {
                sb.Append('#');
            }

            sb.Append(Clean(entry.Key)).Append('\t').Append(Clean(entry.Value.Key)).Append('|').Append(entry.Value.Value);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Removes the characters used as separators in the departed-ledger format; null becomes an
    /// empty string.
    /// </summary>
    private static string Clean(string text) => (text ?? "").Replace("#", "").Replace("|", "").Replace("\t", "");

    /// <summary>
    /// Parses the departed ledger into key → (name, packed). An entry without a tab uses the same
    /// text as both key and name.
    /// </summary>
    private static Dictionary<string, KeyValuePair<string, string>> Left()
    {
        var left = new Dictionary<string, KeyValuePair<string, string>>();
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || PhotonNetwork.CurrentRoom.CustomProperties == null
            || !PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(GoneKey, out var raw) || !(raw is string text))
        {
            return left;
        }

        foreach (var piece in text.Split('#'))
        {
            // The split is at the first '|', and entries with none or with nothing before it are
            // skipped. Packed ledgers use ':', ';', ',' and '=', so the rest is kept whole.
            var split = piece.IndexOf('|');
            if (split <= 0)
            {
                continue;
            }

            var who = piece.Substring(0, split);
            var tab = who.IndexOf('\t');
            left[tab < 0 ? who : who.Substring(0, tab)] =
                new KeyValuePair<string, string>(tab < 0 ? who : who.Substring(tab + 1), piece.Substring(split + 1));
        }

        return left;
    }

    /// <summary>
    /// Uses the Photon UserId when there is one; otherwise it falls back to "n:" plus the nickname,
    /// which collides for two players without ids and with the same name.
    /// </summary>
    private static string KeyOf(Player who) =>
        who == null || string.IsNullOrEmpty(who.UserId) ? "n:" + Named(who) : who.UserId;

    private static string Named(Player who) => who != null && !string.IsNullOrEmpty(who.NickName) ? who.NickName : "?";

    // Tests only.
    internal static void Fake(string who, string weather, int slot, float value)
    {
        if (!Guests.TryGetValue(who, out var theirs))
        {
            theirs = new Dictionary<string, Dictionary<int, float>>();
            Guests[who] = theirs;
        }

        if (!theirs.TryGetValue(weather, out var their))
        {
            their = new Dictionary<int, float>();
            theirs[weather] = their;
        }

        their[slot] = value;
    }

    /// <summary>
    /// Writes a value straight into the local ledger, bypassing the Active, Encore and Tallied
    /// handling.
    /// </summary>
    internal static void Fake(string weather, int slot, float value)
    {
        if (!Mine.TryGetValue(weather, out var bucket))
        {
            bucket = new Dictionary<int, float>();
            Mine[weather] = bucket;
        }

        bucket[slot] = value;
        _dirty = true;
    }

    /// <summary>
    /// Empties the local ledger and allows Adopt to run again. It also removes the published
    /// property: through the network while in a room, otherwise directly from the local property
    /// table.
    /// </summary>
    internal static void Clear()
    {
        Mine.Clear();
        _dirty = false;
        _adopted = false;
        if (PhotonNetwork.LocalPlayer == null)
        {
            return;
        }

        if (PhotonNetwork.InRoom)
        {
            var clear = PhotonNetwork.LocalPlayer;
            var empty = new Hashtable();
            empty.Add(PlayerKey, null);
            clear.SetCustomProperties(empty);
        }
        else if (PhotonNetwork.LocalPlayer.CustomProperties != null)
        {
            PhotonNetwork.LocalPlayer.CustomProperties.Remove(PlayerKey);
        }
    }

    /// <summary>
    /// Set once Adopt has looked for a departed row; only Clear resets it.
    /// </summary>
    private static bool _adopted;

    /// <summary>
    /// After rejoining a run, merges the local player's row from the departed ledger back into
    /// Mine. It runs only when in a room, during an active apocalypse, in a run and with a local
    /// character.
    /// </summary>
    private static void Adopt()
    {
        if (_adopted || !PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null
            || !FinalAscentApocalypse.Active || !FinalAscentPlace.InRun() || Character.localCharacter == null)
        {
            return;
        }

        // Set before the lookup, so an empty or missing row still ends the attempts until the next
        // Clear.
        _adopted = true;
        // The departed row stays in the room property. Everyone skips departed rows whose key is
        // present, so the restored numbers are not counted twice.
        if (!Left().TryGetValue(KeyOf(PhotonNetwork.LocalPlayer), out var theirs))
        {
            return;
        }

        var packed = Parse(theirs.Value);
        if (packed.Count == 0)
        {
            return;
        }

        Merge(Mine, packed);
        _dirty = true;
        TrueFinalAscent.Plugin.Log.LogInfo("[FinalAscent] Weather report: own numbers from before leaving restored.");
    }

    /// <summary>
    /// Merges one cause → slot table into another, adding ordinary slots and keeping the maximum of
    /// peak slots. For example, have 5 plus 3 gives 8, while a peak of 5 against 3 stays 5.
    /// </summary>
    private static void Merge(Dictionary<string, Dictionary<int, float>> into,
        Dictionary<string, Dictionary<int, float>> from)
    {
        foreach (var cause in from)
        {
            if (!into.TryGetValue(cause.Key, out var mine))
            {
                mine = new Dictionary<int, float>();
                into[cause.Key] = mine;
            }

            foreach (var deed in cause.Value)
            {
                mine.TryGetValue(deed.Key, out var have);
                mine[deed.Key] = Peak(deed.Key) ? Mathf.Max(have, deed.Value) : have + deed.Value;
            }
        }
    }

    /// <summary>
    /// Watches a room property as a save-load marker. The first reading in a room only records it;
    /// a later non-null change clears the local ledger.
    /// </summary>
    private static void WatchLoad()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || PhotonNetwork.CurrentRoom.CustomProperties == null)
        {
            return;
        }

        PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue("APOld", out var tally);
        var room = PhotonNetwork.CurrentRoom.Name;
        // Changing to a new room name resets the baseline without clearing.
        if (_loadRoom != room)
        {
            _loadRoom = room;
            _loadSeen = tally;
            return;
        }

        // object.Equals compares the boxed values, so a marker re-sent with the same content does
        // not count as a load.
        if (tally == null || object.Equals(tally, _loadSeen))
        {
            return;
        }

        _loadSeen = tally;
        Clear();
        TrueFinalAscent.Plugin.Log.LogInfo("[FinalAscent] Weather report: save loaded - own numbers go back to the saved ones.");
    }

    private static object _loadSeen;
    private static string _loadRoom;

    /// <summary>
    /// Per-frame driver. Load detection runs first so a load clears before Adopt and Peaks write,
    /// and the property is published only when dirty and PushEvery seconds have passed.
    /// </summary>
    internal static void Tick()
    {
        WatchLoad();
        Adopt();
        Peaks();
        // _pushed starts at 0, so the first change after startup is published as soon as the time
        // passes three seconds.
        if (!_dirty || Time.unscaledTime - _pushed < PushEvery)
        {
            return;
        }

        _pushed = Time.unscaledTime;
        _dirty = false;
        if (PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null)
        {
            var mine = PhotonNetwork.LocalPlayer;
            var props = new Hashtable();
            props.Add(PlayerKey, Pack(Mine));
            mine.SetCustomProperties(props);
        }
    }

    /// <summary>
    /// Records peak readings for the weather currently applied: cold level under snow, the sun
    /// value under petrify, and the petrify amount under extreme floorlava.
    /// </summary>
    private static void Peaks()
    {
        var mine = Character.localCharacter;
        if (mine == null || mine.data == null || mine.refs == null || mine.refs.afflictions == null || mine.data.dead)
        {
            return;
        }

        var sun = FinalAscentPetrifySun.FromSun(mine);
        var weather = FinalAscentWeather.Applied ?? "";
        // The status reading is a fraction, so it is scaled by 100 to the same units that Put
        // uses.
        if (weather == "snow")
        {
            DeedMax(weather, DeedColdPeak,
                mine.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold) * 100f);
        }
        else if (weather == "petrify")
        {
            DeedMax(weather, DeedStonePeak, sun);
        }
        else if (weather == "floorlava" && FinalAscentWeather.AppliedExtreme)
        {
            DeedMax(weather, DeedStonePeak, mine.data.petrifyAmount);
        }
    }

    private static float _pushed;

    /// <summary>
    /// The local ledger: cause (after Tallied) → slot → value.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<int, float>> Mine = new();

    /// <summary>
    /// True when Mine has changed since the last publish.
    /// </summary>
    private static bool _dirty;

    /// <summary>
    /// Rows set by the test Fake overload, keyed by display name and merged by Everyone like real
    /// players.
    /// </summary>
    internal static readonly Dictionary<string, Dictionary<string, Dictionary<int, float>>> Guests = new();

    /// <summary>
    /// Combines everyone's rows into cause → slot, adding ordinary slots and taking the maximum of
    /// peak slots.
    /// </summary>
    internal static Dictionary<string, Dictionary<int, float>> Totals()
    {
        var all = new Dictionary<string, Dictionary<int, float>>();
        foreach (var perWho in Everyone())
        {
            foreach (var cause in perWho.Value)
            {
                if (!all.TryGetValue(cause.Key, out var total))
                {
                    total = new Dictionary<int, float>();
                    all[cause.Key] = total;
                }

                foreach (var deed in cause.Value)
                {
                    total.TryGetValue(deed.Key, out var have);
                    total[deed.Key] = Peak(deed.Key) ? Mathf.Max(have, deed.Value) : have + deed.Value;
                }
            }
        }

        return all;
    }

    /// <summary>
    /// Lists each person's total for one slot across all causes, highest first. Totals below 0.5
    /// are left out, so values that round to zero do not show.
    /// </summary>
    internal static List<KeyValuePair<string, float>> BreakdownAll(int type)
    {
        var even = new List<KeyValuePair<string, float>>();
        foreach (var who in Everyone())
        {
            var sum = 0f;
            foreach (var cause in who.Value)
            {
                if (cause.Value.TryGetValue(type, out var got))
                {
                    sum += got;
                }
            }

            if (sum >= 0.5f)
            {
                even.Add(new KeyValuePair<string, float>(who.Key, sum));
            }
        }

        even.Sort((lhs, rhs) => rhs.Value.CompareTo(lhs.Value));
        return even;
    }

    /// <summary>
    /// The same list as BreakdownAll for a single cause, with each entry under the same 0.5 cut.
    /// </summary>
    internal static List<KeyValuePair<string, float>> Breakdown(string weather, int type)
    {
        var even = new List<KeyValuePair<string, float>>();
        foreach (var who in Everyone())
        {
            if (who.Value.TryGetValue(weather, out var causes) && causes.TryGetValue(type, out var got) && got >= 0.5f)
            {
                even.Add(new KeyValuePair<string, float>(who.Key, got));
            }
        }

        even.Sort((lhs, rhs) => rhs.Value.CompareTo(lhs.Value));
        return even;
    }

    internal static Dictionary<string, Dictionary<string, Dictionary<int, float>>> Ledger() => Everyone();

    /// <summary>
    /// Adds up one player's status slots (0 to 89) across all causes, ignoring non-positive values.
    /// The lookup uses the display name, so same-named players share a result.
    /// </summary>
    internal static Dictionary<int, float> SumsOf(Player who)
    {
        var sums = new Dictionary<int, float>();
        if (who == null || !Everyone().TryGetValue(Named(who), out var theirs))
        {
            return sums;
        }

        foreach (var cause in theirs.Values)
        {
            foreach (var deed in cause)
            {
                if (deed.Key >= 0 && deed.Key < StaminaTaken && deed.Value > 0)
                {
                    sums.TryGetValue(deed.Key, out var had);
                    sums[deed.Key] = had + deed.Value;
                }
            }
        }

        return sums;
    }

    /// <summary>
    /// Builds name → cause → slot from the local ledger, test guests, departed players not present
    /// now, and remote players' published properties. All rows are merged by display name through
    /// Merge.
    /// </summary>
    private static Dictionary<string, Dictionary<string, Dictionary<int, float>>> Everyone()
    {
        var all = new Dictionary<string, Dictionary<string, Dictionary<int, float>>>();
        var here = new HashSet<string>();
        if (PhotonNetwork.InRoom && PhotonNetwork.PlayerList != null)
        {
            foreach (var who in PhotonNetwork.PlayerList)
            {
                if (who != null)
                {
                    here.Add(KeyOf(who));
                }
            }
        }

        // Mine under my in-room name, not "?" -a guest's matching "?" row must not shadow it or collapse into the same shift key (leavers already merge by UID).
        var mineName = PhotonNetwork.LocalPlayer != null ? Named(PhotonNetwork.LocalPlayer) : "?";
        // The local row comes from Mine, not the published property, so it is current between
        // pushes; remote rows below skip the local player.
        if (Mine.Count > 0)
        {
            Merge(Bucket(all, mineName), Mine);
        }

        foreach (var theirs in Guests)
        {
            Merge(Bucket(all, theirs.Key), theirs.Value);
        }

        // Departed rows are skipped when their key is present, so a rejoined player is counted
        // only through their live ledger.
        foreach (var entry in Left())
        {
            if (here.Contains(entry.Key))
            {
                continue;
            }

            var counts = Parse(entry.Value.Value);
            if (counts.Count > 0)
            {
                Merge(Bucket(all, entry.Value.Key), counts);
            }
        }

        if (!PhotonNetwork.InRoom || PhotonNetwork.PlayerList == null)
        {
            return all;
        }

        foreach (var who in PhotonNetwork.PlayerList)
        {
            if (who == null || who.IsLocal || who.CustomProperties == null ||
                !who.CustomProperties.TryGetValue(PlayerKey, out var raw))
            {
                continue;
            }

            var counts = Parse(raw as string);
            if (counts.Count > 0)
            {
                Merge(Bucket(all, Named(who)), counts);
            }
        }

        return all;
    }

    /// <summary>
    /// Returns the cause table for a name, creating an empty one on first use.
    /// </summary>
    private static Dictionary<string, Dictionary<int, float>> Bucket(
        Dictionary<string, Dictionary<string, Dictionary<int, float>>> all, string name)
    {
        if (!all.TryGetValue(name, out var bucket))
        {
            bucket = new Dictionary<string, Dictionary<int, float>>();
            all[name] = bucket;
        }

        return bucket;
    }

    /// <summary>
    /// Serializes a ledger as cause:slot=value pairs, with ',' between pairs and ';' between
    /// causes.
    /// </summary>
    private static string Pack(Dictionary<string, Dictionary<int, float>> what)
    {
        var text = new StringBuilder();
        foreach (var cause in what)
        {
            if (text.Length > 0)
            {
                text.Append(';');
            }

            text.Append(cause.Key).Append(':');
            var firstDeed = true;
            foreach (var deed in cause.Value)
            {
                if (!firstDeed)
                {
                    text.Append(',');
                }

                firstDeed = false;
                // Values are written with invariant culture and at most one decimal, so 12.34
                // travels as 12.3 and whole numbers have no decimal point.
                text.Append(deed.Key).Append('=')
                    .Append(deed.Value.ToString("0.#", CultureInfo.InvariantCulture));
            }
        }

        return text.ToString();
    }

    /// <summary>
    /// Reverses Pack. Malformed pairs are skipped, causes with no valid pairs are dropped, and null
    /// or empty input yields an empty table.
    /// </summary>
    private static Dictionary<string, Dictionary<int, float>> Parse(string packed)
    {
        var counts = new Dictionary<string, Dictionary<int, float>>();
        if (string.IsNullOrEmpty(packed))
        {
            return counts;
        }

        foreach (var cause in packed.Split(';'))
        {
            var split = cause.IndexOf(':');
            // A cause needs a non-empty name before the first ':'.
            if (split <= 0)
            {
                continue;
            }

            var deeds = new Dictionary<int, float>();
            foreach (var pair in cause.Substring(split + 1).Split(','))
            {
                var equals = pair.IndexOf('=');
                // Values are parsed with invariant culture to match Pack, so a comma decimal
                // separator in the local culture cannot misread them.
                if (equals <= 0 || !int.TryParse(pair.Substring(0, equals), out var num) ||
                    !float.TryParse(pair.Substring(equals + 1), NumberStyles.Float, CultureInfo.InvariantCulture,
                        out var value))
                {
                    continue;
                }

                deeds[num] = value;
            }

            if (deeds.Count > 0)
            {
                counts[cause.Substring(0, split)] = deeds;
            }
        }

        return counts;
    }
}
