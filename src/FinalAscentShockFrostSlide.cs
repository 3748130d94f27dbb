/*
 * Frost ice rules, run once per physics tick for each character through Step. Step opens a fresh
 * round whenever the frost sequence number changes and closes it, logging its counts, when frost
 * stops. For the local figure, Own runs the wall pull and wall slips, sprint slips, the ground
 * glide, hard landings and glide falls in that order, and books the slid metres as a deed every
 * second. For zombies owned by this board, Zombie applies the pull and the slip rolls. The static
 * state is shared with the patches: SlipLive gates Hold, and Scaled with ForceScale scales the
 * movement force.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

// Shockfrost ice on the own figure: the wall pull and wall slips, sprint
// slips, hard landings and the ground glide, plus the slips of the zombies
// this board owns.
internal static class FinalAscentShockFrostSlide {
	private const string Tag = "[FinalAscent] Flash Freeze:";
	/// <summary>
	/// Keep rates are per second: the glide only acts where the game's own drag removes more
	/// velocity per second than this.
	/// </summary>
	private const float Inertia = 2f;
	private const float SheetInertia = 1f;
	/// <summary>
	/// A ground normal whose y is below this counts as a slope.
	/// </summary>
	private const float SlopeFrom = 0.985f;
	private const float CrouchPull = 0.5f;
	private const float SheetPull = 2f;
	private const float IdlePull = 0.28f;
	private const float IdleKeep = 0.7f;
	private const float HardFall = 15f;
	private const float CoastStop = 0.1f;
	private const float CoastBlocked = 0.3f;
	/// <summary>
	/// Upper bound on the coast push, in acceleration units per second.
	/// </summary>
	private const float CoastMost = 40f;
	private const float TopSpeed = 7.5f;
	private const float FlatPushFrom = 0.8f;
	/// <summary>
	/// One second: the roll interval for wall slips, sprint slips and zombie slips.
	/// </summary>
	private const float SlideCounts = 1f;
	private const float GlideFallGrace = 1f;
	private const float FallMarkAfter = 0.25f;
	private const float FallGiveUp = 10f;
	private const float SlipHarmFor = 4f;
	private const float SheetEvery = 0.1f;
	private const float SlipSettle = 0.5f;
	private const float SlipTail = 1f;
	/// <summary>
	/// After a slip ends, descent keeps counting while the climb slide's y stays below this.
	/// </summary>
	private const float SlipTailStop = -0.05f;
	private const float SlipShake = 2f;
	private const float SlipShakeFor = 0.25f;
	private const float SlipShakeScale = 10f;
	private static bool _open, _pull, _falling, _fallMarked, _onSheet;
	private static int _seq;
	private static float _climbClock;
	private static float _slipClock;
	private static float _wallMetres;
	private static float _groundMetres;
	private static float _bookAt;
	/// <summary>
	/// NaN means no hip height was recorded on rock last tick, so the first tick on a wall measures
	/// no descent.
	/// </summary>
	private static float _wallY = float.NaN;
	private static float _glideUntil = -10f;
	private static float _tailUntil = -10f;
	/// <summary>
	/// Negative infinity means no airborne peak is being tracked.
	/// </summary>
	private static float _airTop = float.NegativeInfinity;
	private static float _sheetAt = -10f;
	internal static bool SlipLive;
	private static float _slipAt;
	private static float _slipChance;
	private static float _wallClock;
	private static float _slipDrop;
	private static Vector3 _coast;
	private static float _fallSince;
	private static float _fallInjury;
	private static float _zombieNext;
	private static float _zombieRollAt = -1f;
	private static int _rolls, _slips, _bites, _glideFalls, _zombieSlips;
	private static int _wallRolls, _wallSlips;

	/// <summary>
	/// Set by Glide to the movement whose force should be scaled; the FixedUpdate postfix clears it
	/// again.
	/// </summary>
	internal static CharacterMovement Scaled;

	/// <summary>
	/// For the local figure this is the pull Wall decided this tick; otherwise only zombies owned
	/// by this board, on rock, untouched by spare or thaw and not held by a creature are pulled.
	/// </summary>
	internal static bool Pulls( Character who )
	{
		if ( !FinalAscentShockFrost.Effective || !FinalAscentShockFrost.Tier.WallPull
			|| who == null || who.data == null )
			return false;
		if ( who.IsLocal )
			return _pull;
		if ( FinalAscentShockFrostCreatures.HoldingFigure( who ) )
			return false;
		return who.isZombie && who.photonView != null && who.photonView.IsMine
			&& OnRock( who.data ) && !Untouched( who );
	}

	internal static void Step( CharacterMovement movement, Character me )
	{
		if ( !FinalAscentShockFrost.On )
		{
			if ( _open )
				Close();
			return;
		}
		// A changed Seq restarts the round even while one is open, so counts and clocks never mix
		// two rounds.
		if ( !_open || FinalAscentShockFrost.Seq != _seq )
		{
			if ( _open )
				Close();
			Open();
		}
		if ( me == null || me.data == null || me.refs == null )
			return;
		// Remote players are skipped; zombies are handled only on the board that owns their view.
		if ( me.IsLocal )
			Own( movement, me );
		else if ( me.isZombie && me.photonView != null && me.photonView.IsMine )
			Zombie( me );
	}

	private static void Open()
	{
		_open = true;
		_seq = FinalAscentShockFrost.Seq;
		_climbClock = _slipClock = 0f;
		_groundMetres = _wallMetres = 0f;
		_wallY = float.NaN;
		_glideUntil = _tailUntil = -10f;
		_coast = Vector3.zero;
		_airTop = float.NegativeInfinity;
		_sheetAt = -10f;
		// The first book happens one grace period after the round opens.
		_bookAt = Time.time + GlideFallGrace;
		_rolls = _slips = _bites = _glideFalls = _zombieSlips = 0;
		_wallRolls = _wallSlips = 0;
		_cold = _wallTotal = _groundTotal = 0f;
		SlipLive = _slipPending = false;
		_slipDrop = 0f;
		_wallClock = 0f;
		_falling = _fallMarked = _onSheet = false;
		_pull = false;
		Scaled = null;
	}

	private static void Close()
	{
		SlipLive = false;
		// A pending slip is logged and the last metres are booked before the round summary is
		// written.
		SlipDone();
		Book();
		Plugin.Log.LogInfo( $"{Tag} round {_seq} on the own figure: {_slips} sprint slips in {_rolls} rolls, {_wallSlips} wall "
			+ $"slips in {_wallRolls} rolls, {_bites} climbing bites ({_cold * 100f:0.#} cold), slid {_wallTotal:0.#} m on "
			+ $"walls and {_groundTotal:0.#} m on the ground, {_glideFalls} glide falls, {_zombieSlips} zombie slips." );
		_open = false;
		_seq = 0;
		_pull = _falling = false;
		_tailUntil = -10f;
		Scaled = null;
	}

	private static bool Untouched( Character who )
	{
		return FinalAscentShockFrost.Spared( who )
			|| FinalAscentShockFrost.InThaw( who.Center, 0f );
	}

	private static UnityEngine.Vector3 Hip( Character me )
	{
		Bodypart part = null;
		if ( me.refs.ragdoll != null && me.refs.ragdoll.partDict != null )
			me.refs.ragdoll.partDict.TryGetValue( BodypartType.Hip, out part );
		// Without a hip body part, the character centre stands in for the hip.
		return part != null ? part.Rig.position : me.Center;
	}

	// Rock only: ropes and vines are not walls.
	private static bool OnRock( CharacterData d )
	{
		return d.isClimbing && !d.isRopeClimbing && !d.isVineClimbing;
	}

	private static void Own( CharacterMovement movement, Character me )
	{
		CharacterData d = me.data;
		float dt = Time.fixedDeltaTime;
		// Galaxy mode and spared figures turn all ice off; a thaw zone turns off frost but still
		// lets a frost sheet drive the glide.
		bool active = FinalAscentShockFrost.Effective
			&& !FinalAscentShockFrost.Spared( me )
			&& !FinalAscentShockFrostGalaxy.Active;
		bool frost = active && !FinalAscentShockFrost.InThaw( me.Center, 0f );
		// Wall runs first because it ends slips and sets _pull, which Pulls reports for the rest
		// of the tick.
		Wall( me, d, frost, dt );
		Slips( me, d, frost, dt );
		Glide( movement, me, d, frost || (active && OnSheet( me, d )), dt );
		Landing( me, d, frost );
		GlideFall( me, d );
		// The tumble's metres count toward the ground total booked below.
		_groundMetres += FinalAscentDeepFreeze.Tumble( me, d, dt );
		if ( Time.time >= _bookAt )
		{
			_bookAt = Time.time + GlideFallGrace;
			Book();
		}
	}

	private static void Wall( Character me, CharacterData d, bool active, float dt )
	{
		bool rock = OnRock( d );
		FrostTier tier = FinalAscentShockFrost.Tier;
		// Leaving rock or losing frost ends a live slip and starts its tail.
		if ( SlipLive && ( !rock || !active ) )
			EndSlip();
		_pull = active && rock && tier.WallPull;
		if ( _pull )
			d.slippy = Mathf.Max( d.slippy, 1f );
		if ( active && rock )
		{
			_wallClock += dt;
			// One roll per second spent on rock: with WallSlip 0.1 each second has a 10% chance of
			// a slip.
			if ( _wallClock >= SlideCounts )
			{
				_wallClock -= SlideCounts;
				if ( tier.WallSlip > 0f && tier.SlipPeak > 0f && CanSlip( me, d ) )
				{
					++_wallRolls;
					if ( UnityEngine.Random.value < tier.WallSlip )
					{
						// When the spike boots take the slip, no wall slip starts.
						if ( !FinalAscentSpikeBoots.Slip( me, "frost wall slip" ) )
							StartSlip( me, tier );
					}
				}
			}
		}
		// Holding on to a lava fall skips the climbing bites
		bool lava = rock && FinalAscentShockFrostLava.OnFall( d.climbHit.collider );
		// Bites also come on climb handles and when the ball body clings, not only on rock; with
		// ClimbEvery 2 the clock subtracts 2 and bites every two seconds.
		if ( active && !lava && ( rock || d.currentClimbHandle != null || FinalAscentBallBody.Clings( me ) ) )
		{
			_climbClock += dt;
			if ( _climbClock >= tier.ClimbEvery )
			{
				_climbClock -= tier.ClimbEvery;
				if ( tier.ClimbBite > 0f )
				{
					FinalAscentWeatherApi.Inflict( "shockfrost", me.refs.afflictions,
						CharacterAfflictions.STATUSTYPE.Cold, tier.ClimbBite );
					++_bites;
					_cold += tier.ClimbBite;
				}
			}
		}
		// The descent on the wall is measured at the hip
		Vector3 at = Hip( me );
		CharacterClimbing climbing = me.refs.climbing;
		// The figure counts as dropping during a live slip, or during the tail while the slide is
		// still going down faster than -0.05.
		bool dropping = SlipLive || ( rock && Time.fixedTime < _tailUntil
			&& climbing != null && climbing.playerSlide.y < SlipTailStop );
		// Descent also counts while pulled and not pressing down, so climbing down on purpose is
		// not booked as sliding.
		if ( ( dropping || ( _pull && ( me.input == null || me.input.movementInput.y >= 0f ) ) )
			&& !float.IsNaN( _wallY ) )
		{
			float descent = _wallY - at.y;
			// A hip step of a whole unit or more in one tick is ignored rather than counted.
			if ( descent > 0f && descent < 1f )
			{
				_wallMetres += descent * CharacterStats.unitsToMeters;
				if ( dropping )
					_slipDrop += descent * CharacterStats.unitsToMeters;
			}
		}
		// Once dropping stops, the slip's result is logged a single time.
		if ( !dropping )
			SlipDone();
		// Off rock the height is reset, so the next wall starts measuring afresh.
		_wallY = rock ? at.y : float.NaN;
	}

	// A slip needs a rock hold, stamina left and a settled climb.
	private static bool CanSlip( Character me, CharacterData data )
	{
		// Stamina counts as used up only when both pools are empty and stamina is not infinite.
		bool dry = !me.infiniteStam && data.currentStamina < 0.005f
			&& data.extraStamina < 0.001f;
		return !SlipLive && data.currentClimbHandle == null && !dry
			&& data.sinceClimbJump > 0.5f && data.sinceStartClimb > 0.5f;
	}

    private static bool _slipPending;
    /// <summary>
    /// Any earlier slip still pending is logged first, then the chance is kept for this slip's own
    /// log line.
    /// </summary>
    private static void StartSlip( Character me, FrostTier tier )
    {
        SlipDone();
        SlipLive = true;
        _slipPending = true;
        _slipAt = Time.fixedTime;
        _slipChance = tier.WallSlip;
        _slipDrop = 0f;
        ++_wallSlips;
        FinalAscentShockFrostAudio.WallSlip( Hip( me ) );
        var handler = GamefeelHandler.instance;
        if ( handler != null )
            handler.AddPerlinShake( SlipShake, SlipShakeFor, SlipShakeScale );
    }

	private static void EndSlip()
	{
		SlipLive = false;
		// The tail lets the slide that is still under way after the slip count as part of its
		// drop.
		_tailUntil = Time.fixedTime + SlipTail;
	}

    private static void SlipDone()
    {
        // Each slip is logged only once, by whichever of StartSlip, Wall or Close reaches it
        // first.
        if ( !_slipPending )
            return;
        _slipPending = false;
        _tailUntil = -10f;
        FrostTier tier = FinalAscentShockFrost.Tier;
        Plugin.Log.LogInfo( $"{Tag} wall slip {_wallSlips} ({_slipChance * 100f:0}% per second): dropped {_slipDrop:0.0} m "
            + $"(peak {tier.SlipPeak:0.#} for {tier.SlipFor:0.##} s)." );
    }

	// Runs each climbing frame of a live slip: the downward slide grows to
	// the tier's peak over the slip's length, and climbing up adds its own
	// pull on top.
	internal static void Hold( CharacterClimbing c, Character me )
	{
		CharacterData d = me.data;
		FrostTier tier = FinalAscentShockFrost.Tier;
		float age = Time.fixedTime - _slipAt;
		if ( d == null || age >= tier.SlipFor || !FinalAscentShockFrost.Effective
			|| !OnRock( d ) )
		{
			EndSlip();
			return;
		}
		// The factor looks one tick ahead: with SlipFor 2, age 0.98 and a tick of 0.02 it is 0.5,
		// so the rate is half the negative peak.
		float factor = Mathf.Clamp01( ( age + Time.fixedDeltaTime ) / tier.SlipFor );
		float rate = -tier.SlipPeak * factor;
		bool climbing = me.input != null && me.input.movementInput.y > 0f
			&& d.sinceClimbJump > 0.5f
			&& ( me.infiniteStam || d.currentStamina >= 0.005f
				|| d.extraStamina >= 0.001f )
			&& ( d.climbMod == null || !d.climbMod.onlySlideDown );
		// Pressing up with input 1 and staminaMod 1 lowers the rate by a further 1.
		if ( climbing )
			rate -= me.input.movementInput.y * d.staminaMod;
		Vector2 slide = c.playerSlide;
		// The slide is only made faster downward; a slide already below the rate is left as it is.
		if ( slide.y > rate )
			c.playerSlide = new Vector2( slide.x, rate );
	}

	private static void Slips( Character me, CharacterData d, bool active, float dt )
	{
		if ( !active )
			return;
		float chance = FinalAscentShockFrost.Tier.SlipChance;
		bool sprinting = d.isSprinting && d.isGrounded && d.fallSeconds <= 0f
			&& d.fullyConscious && !d.isClimbing && !d.isRopeClimbing && !d.isVineClimbing;
		// A chance of 1 or more slips on every sprinting tick instead of once a second.
		if ( sprinting && chance >= 1f )
		{
			++_rolls;
			Fall( me, chance );
			_slipClock = 0f;
			return;
		}
		// The clock runs even when not sprinting, so a roll comes on the next whole second rather
		// than at the start of the sprint.
		_slipClock += dt;
		if ( _slipClock < SlideCounts )
			return;
		_slipClock = 0f;
		if ( !sprinting || chance <= 0f )
			return;
		++_rolls;
		if ( UnityEngine.Random.value < chance )
			Fall( me, chance );
	}

	// A landing after a fall of at least HardFall metres, measured at the
	// hip, slips.
	private static void Landing( Character me, CharacterData d, bool active )
	{
		// Climbing drops the tracked peak, so a fall counts only from the last moment off the
		// wall.
		if ( d.isClimbing || d.isRopeClimbing || d.isVineClimbing )
		{
			_airTop = float.NegativeInfinity;
			return;
		}
		float hip = Hip( me ).y;
		if ( !d.isGrounded )
		{
			_airTop = Mathf.Max( _airTop, hip );
			return;
		}
		// A hip drop of 20 m, past HardFall's 15, slips on landing; the peak is reset either way.
		if ( !float.IsNegativeInfinity( _airTop ) && active
			&& ( _airTop - hip ) * CharacterStats.unitsToMeters >= HardFall )
		{
			Plugin.Log.LogInfo( $"{Tag} hard landing after {( _airTop - hip ) * CharacterStats.unitsToMeters:0} m: slips." );
			Fall( me, SlideCounts );
		}
		_airTop = float.NegativeInfinity;
	}

	private static void Fall( Character me, float chance )
	{
		// Spike boots can take the slip, and then no topple, cold or count follows.
		if ( FinalAscentSpikeBoots.Slip( me, "frost slip" ) )
			return;
		FinalAscentWindStorm.Topple( me, "shockfrost" );
		// Cold per slip
		float fall = FinalAscentShockFrost.Tier.FallCold;
		if ( fall > 0f )
		{
			FinalAscentWeatherApi.Inflict( "shockfrost", me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Cold, fall );
			_cold += fall;
		}
		if ( FinalAscentApocalypse.Active )
			FinalAscentBadgeWeather.Deed( "shockfrost", 200, 1f );
		++_slips;
		Plugin.Log.LogInfo( $"{Tag} slipped on the ice ({chance * 100f:0}% per second when sprinting, +{fall * 100f:0.#} "
			+ $"cold) - {_slips} slips in {_rolls} rolls this round." );
	}

	// Ground glide: where the toy's own drag would stop the body faster than
	// the ice keeps it, the difference is pushed back onto every body part
	// and the held item, slopes add a downhill pull, and an idle body coasts
	// on what it carried.  The movement force is scaled down to match.
	private static void Glide( CharacterMovement movement, Character me, CharacterData d, bool active, float dt )
	{
		// Any of these cases ends the glide and forgets the carried coast.
		if ( !active || !d.isGrounded || d.sinceGrounded >= 0.2f || d.currentRagdollControll < 0.9f || d.dead
			|| d.isClimbing || d.isRopeClimbing || d.isVineClimbing || d.currentClimbHandle != null
			|| d.sinceStandOnPlayer <= 0.2f || me.refs.ragdoll == null || FinalAscentBallBody.IsBall( me ) )
		{
			_coast = Vector3.zero;
			return;
		}
		Vector3 normal = d.groundNormal;
		// A wall-like or upside-down normal skips this tick but keeps the coast.
		if ( normal.y <= 0.1f || dt <= 0f )
			return;
		normal.Normalize();
		// toyKeep is the game's velocity loss per second: drag 0.9 at a 0.02 s tick gives (1 -
		// 0.9) / 0.02 = 5.
		float drag = Mathf.Lerp( 1f, movement.drag, d.currentRagdollControll );
		float toyKeep = ( 1f - drag ) / dt;
		bool sheet = OnSheet( me, d );
		bool idle = d.worldMovementInput.sqrMagnitude < 0.01f;
		// The base keep of 2 drops to 1 on a sheet, and idle figures keep 70% of it, giving 1.4 on
		// plain ice.
		float keep = ( sheet ? SheetInertia : Inertia ) * ( idle ? IdleKeep : 1f );
		if ( toyKeep <= keep )
			return;
		if ( FinalAscentSpikeBoots.Worn( me ) )
		{
			_coast = Vector3.zero;
			return;
		}
		List<Bodypart> parts = me.refs.ragdoll.partList;
		Vector3 velocity = Vector3.zero;
		int count = 0;
		// The glide works on the mean velocity of the body parts that are not kinematic.
		for ( int i = 0; i < parts.Count; i++ )
		{
			Rigidbody rig = parts[i].Rig;
			if ( rig != null && !rig.isKinematic )
			{
				velocity += rig.linearVelocity;
				++count;
			}
		}
		if ( count == 0 )
			return;
		velocity /= count;
		Vector3 along = Vector3.ProjectOnPlane( velocity, normal );
		float speed = along.magnitude;
		float top = TopSpeed / CharacterStats.unitsToMeters;
		bool slope = normal.y < SlopeFrom;
		// With toyKeep 5 and keep 2, an acceleration of 3 times the velocity gives back the drag
		// the ice should not take.
		Vector3 push = along * ( toyKeep - keep );
		// The downhill pull stops once the sliding speed reaches 7.5 m/s.
		if ( slope && speed < top )
		{
			Vector3 downhill = Vector3.ProjectOnPlane( Vector3.down, normal );
			float pull = Physics.gravity.magnitude * ( d.isCrouching ? CrouchPull : 1f )
				* ( sheet ? SheetPull : 1f ) * ( idle ? IdlePull : 1f );
			push += downhill * pull;
			Vector3 fall = downhill.normalized;
			float with = Vector3.Dot( along, fall );
			// A moving figure already heading downhill gets an extra push in proportion to its
			// downhill speed.
			if ( with > 0f && !idle )
				push += fall * ( with * keep );
		}
		if ( !idle )
			_coast = along;
		else
			push += Coast( normal, along, keep, dt );
		for ( int i = 0; i < parts.Count; i++ )
			parts[i].AddForce( push, ForceMode.Acceleration );
		Item item = d.currentItem;
		if ( item != null && item.rig != null && !item.rig.isKinematic )
			item.rig.AddForce( push, ForceMode.Acceleration );
		Scaled = movement;
		// The game's own movement force is scaled by keep / toyKeep, for example 2 / 5 = 0.4.
		ForceScale = keep / toyKeep;
		float metres = speed * CharacterStats.unitsToMeters;
		// Slopes, or speeds of at least 0.8 m/s, report the figure as pushed.
		if ( slope || metres >= FlatPushFrom )
			FinalAscentStandHold.Pushed( me );
		if ( metres > 1f )
		{
			Vector3 input = d.worldMovementInput;
			// Walking means moving within 60 degrees of the slide direction; only sliding faster
			// than 1 m/s without walking adds ground metres.
			bool walking = input.sqrMagnitude > 0.01f && Vector3.Dot( input.normalized, along / speed ) > 0.5f;
			if ( !walking )
				_groundMetres += metres * dt;
		}
		// Slopes or fast slides open the one-second window in which leaving the ground counts as a
		// glide fall.
		if ( slope || metres > 1f )
			_glideUntil = Time.time + GlideFallGrace;
	}

	// The carried slide decays at the keep rate; while the body still moves
	// along it, the missing speed is pushed back, capped at CoastMost.
	private static Vector3 Coast( Vector3 normal, Vector3 along, float keep, float dt )
	{
		// The carried slide decays exponentially: keep 1.4 at a 0.02 s tick leaves about 97.2%
		// each tick.
		_coast = Vector3.ProjectOnPlane( _coast, normal ) * Mathf.Exp( -keep * dt );
		float speed = _coast.magnitude;
		if ( speed < CoastStop )
		{
			_coast = Vector3.zero;
			return Vector3.zero;
		}
		Vector3 direction = _coast / speed;
		float kept = Vector3.Dot( along, direction );
		// When the body keeps under 30% of the coast speed along it, something blocks it and the
		// coast is dropped.
		if ( kept < speed * CoastBlocked )
		{
			_coast = Vector3.zero;
			return Vector3.zero;
		}
		if ( kept >= speed )
			return Vector3.zero;
		// Only the missing speed is pushed back within one tick, so a gap of 2 at a 0.02 s tick
		// asks for 100, capped at 40.
		return direction * Mathf.Min( ( speed - kept ) / dt, CoastMost );
	}

	// A frost sheet mark under the hip, probed every SheetEvery seconds.
	private static bool OnSheet( Character me, CharacterData d )
	{
		// Between probes the last answer is reused.
		if ( Time.fixedTime < _sheetAt )
			return _onSheet;
		_sheetAt = Time.fixedTime + SheetEvery;
		Vector3 hip = Hip( me );
		// The ray reaches half a unit below the target hip height.
		RaycastHit hit = HelperFunctions.LineCheck( hip, hip + Vector3.down * ( d.targetHipHeight + 0.5f ),
			HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore );
		_onSheet = hit.collider != null
			&& hit.collider.GetComponentInParent<FinalAscentFrostSheetMark>() != null;
		return _onSheet;
	}

	// A fall that starts during a glide is marked once it lasts FallMarkAfter
	// seconds, and counted if the landing hurt.
	private static void GlideFall( Character me, CharacterData d )
	{
		if ( !_falling )
		{
			// A fall only starts being tracked if the ground was left during the glide window.
			if ( !d.isGrounded && Time.time <= _glideUntil && !d.isClimbingAnything && !d.dead )
			{
				_falling = true;
				_fallMarked = false;
				_fallSince = Time.time;
				_fallInjury = me.refs.afflictions.GetCurrentStatus( CharacterAfflictions.STATUSTYPE.Injury );
			}
			return;
		}
		// Death, climbing or ten seconds in the air end the tracking without a count.
		if ( d.dead || d.isClimbingAnything || Time.time - _fallSince > FallGiveUp )
		{
			_falling = false;
			return;
		}
		if ( d.isGrounded )
		{
			_falling = false;
			// A glide fall counts only when the fall was marked and the landing raised Injury by
			// more than 0.001.
			if ( _fallMarked && me.refs.afflictions.GetCurrentStatus( CharacterAfflictions.STATUSTYPE.Injury ) > _fallInjury + 0.001f )
			{
				++_glideFalls;
				Plugin.Log.LogInfo( $"{Tag} glide fall with damage after {Time.time - _fallSince:0.0} s in the air." );
			}
			return;
		}
		if ( Time.time - _fallSince >= FallMarkAfter )
		{
			FinalAscentWeatherApi.Mark( "shockfrost", 1f );
			_fallMarked = true;
		}
	}

	private static void Book()
	{
		// Empty intervals book no deed; booked metres move into the round totals.
		if ( _wallMetres + _groundMetres > 0f )
		{
			FinalAscentWeatherApi.Deed( "shockfrost", 243, _wallMetres + _groundMetres );
			_wallTotal += _wallMetres;
			_groundTotal += _groundMetres;
			_wallMetres = 0f;
			_groundMetres = 0f;
		}
	}

	// Zombies this board owns: the wall pull on rock, and one sprint slip
	// roll per second on the ground.
	private static void Zombie( Character z )
	{
		CharacterData d = z.data;
		// The one-second clock is shared by all owned zombies; only those stepped in the tick the
		// clock fires roll that second.
		if ( Time.fixedTime >= _zombieNext )
		{
			_zombieNext = Time.fixedTime + SlideCounts;
			_zombieRollAt = Time.fixedTime;
		}
		// A zombie holding a figure gets neither pull nor slips.
		if ( FinalAscentShockFrostCreatures.HoldingFigure( z ) )
			return;
		if ( !FinalAscentShockFrost.Effective || d.dead || FinalAscentWeatherApi.Spares( z, "shockfrost" )
			|| FinalAscentShockFrost.InThaw( z.Center, 0f ) )
			return;
		if ( OnRock( d ) )
		{
			if ( FinalAscentShockFrost.Tier.WallPull )
				d.slippy = Mathf.Max( d.slippy, 1f );
			return;
		}
		float chance = FinalAscentShockFrost.Tier.SlipChance;
		if ( _zombieRollAt == Time.fixedTime && chance > 0f && d.isGrounded && d.fallSeconds <= 0f
			&& !d.passedOut && UnityEngine.Random.value < chance )
		{
			// The slip is sent to all boards from the zombie's own view.
			z.photonView.RPC( "RPC_FinalAscentSlip", RpcTarget.All );
			++_zombieSlips;
		}
	}

	/// <summary>
	/// A value left over from an earlier glide has no effect, because the force patch applies it
	/// only while Scaled matches the movement.
	/// </summary>
	internal static float ForceScale = 1f;
	private static float _cold, _wallTotal, _groundTotal;
}
