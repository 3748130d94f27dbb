using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// One piece of food: rained from the sky, or grown in the garden. Walk up, E, bite.
/// Rain pieces live their own life here: they land, float and drift in a flood, spoil after a while,
/// and shrink away when the level is cleared up.
/// </summary>
internal sealed class FinalAscentFood : MonoBehaviour, IInteractible
{
    internal const float Lasts = 10f;          // seconds on the ground before it spoils and vanishes
    private const float Shrink = 0.8f;         // each nibble, what's left is this much
    private const float Lost = 25f;            // safety net if it never lands
    /// <summary>
    /// Raised in Rain and lowered in OnDestroy, so it counts rain pieces only. It still drops when
    /// a piece is destroyed without Vanish.
    /// </summary>
    internal static int Falling;               // rain pieces alive right now, in the air or on the ground
    private const float FadeSeconds = 0.35f;   // clear-up shrink
    internal const int RainSlot = -2;          // rain pieces have no garden slot
    private bool _rain;
    private byte _look;
    private float _nextImpact;
    private float _born;

    // Flood: a splash where it enters, then it floats, drifting a little, while it slowly sinks
    private const float WaterSplash = 0.35f;
    private const float SinkSpeed = 1.5f;       // a floating piece's speed down
    private const float SinkEase = 5f;          // how fast it gets there
    private const float SinkDrag = 2f;
    private const float SinkDrift = 0.5f;

    internal void Rain(int id, byte look)       // at spawn, on every client
    {
        base.enabled = true;
        _rain = true; _look = look; Bites = FinalAscentFoodLook.BitesOf(base.name); Id = id; Slot = RainSlot; _born = Time.time;
        // A later piece with the same id replaces this one in _rainById, and OnDestroy checks for
        // that.
        Falling++; _rainAll.Add(this); _rainById[id] = this;
        body = base.GetComponent<Rigidbody>();
        // The piece starts at 5% of its scale and grows to full size over RiseIn (0.6s).
        if (FinalAscentFlood.TideWet(base.transform.position)) { Soak(true); _growFrom = Time.time; _fullScale = base.transform.localScale; base.transform.localScale = _fullScale * 0.05f; }   // spawned in the flood: soaked, and grows to full size
    }
    private UnityEngine.Rigidbody body;
    private bool _wet;
    private bool _gone;
    private UnityEngine.Vector3 _fullScale;   // the scale to grow to, or to shrink from
    private float _landed = -1f;
    private float _wetAt = -1f;
    private float _growFrom = -1f;    // >=0 while it's growing out of the flood
    private float _fadeFrom = -1f;    // >=0 while it's shrinking away

    private void Soak(bool wet)
    {
        _wet = wet;
        // _wetAt is set only once, so leaving and re-entering the water doesn't restart the float
        // timer.
        if (wet && _wetAt < 0) { _wetAt = Time.time; if (_landed >= 0) _landed = Time.time; }   // landed before the water came: restart its clock
        // Gravity is off while afloat, and FixedUpdate supplies the sinking instead.
        if (body != null) body.useGravity = !wet;
    }
    private static readonly List<FinalAscentFood> _rainAll = new();                  // every rain piece alive
    private static readonly Dictionary<int, FinalAscentFood> _rainById = new();      // rain pieces by their id

    private void FixedUpdate()
    {
        if (!_wet || _gone || body == null) return;
        // Afloat: damp the motion, drift a little, and ease toward a slow sink.
        float dt = UnityEngine.Time.fixedDeltaTime;
        // At the default 0.02s step, k ≈ 0.961, so horizontal speed loses about 4% per step.
        float k = UnityEngine.Mathf.Exp(-SinkDrag * dt);
        var v = body.linearVelocity;
        float phase = Id * 2.4f;                                     // its own offsets, so nothing drifts together
        float drift = 0f;
        if (_landed < 0f) drift = SinkDrift * UnityEngine.Mathf.Sin((UnityEngine.Time.time - _wetAt) * 1.3f + phase) * dt;
        else
        {
            body.angularVelocity *= k;     // a floating piece shouldn't tumble
            // While it still sinks faster than 0.6 within 20s of getting wet, the landing time
            // moves forward each step, so the 10s spoil clock waits.
            if (v.y < -0.6f && UnityEngine.Time.time - _wetAt < SinkFor) _landed += dt;  // still sinking: hold the spoil clock back
        }
        v.x = v.x * k + UnityEngine.Mathf.Cos(phase) * drift;
        v.z = v.z * k + UnityEngine.Mathf.Sin(phase) * drift;
        // Each 0.02s step closes about 9.5% of the gap to -1.5 (1 - e^-0.1).
        v.y += (-SinkSpeed - v.y) * (1f - UnityEngine.Mathf.Exp(-SinkEase * dt));
        body.linearVelocity = v;
    }
    private const float SinkFor = 20f;   // how long a piece lasts afloat
    private const float RiseIn = 0.6f;   // time to grow to full size out of the flood

    // Someone else bit a rain piece
    internal static void RainEaten(int id)
    {
        if (_rainById.TryGetValue(id, out var food) && food != null && !food._gone)
        {
            FinalAscentFoodLook.Puff(food.Middle());
            if (food.Nibble()) food.Vanish();
        }
    }

    // Level cleared up: every rain piece starts shrinking away
    internal static int FadeRain()
    {
        int fallen = 0;
        foreach (var food in _rainAll)
            if (food != null && !food._gone && food._fadeFrom < 0) { food._fadeFrom = Time.time; food._growFrom = -1f; food._fullScale = food.transform.localScale; fallen++; }
        return fallen;
    }

    /// <summary>
    /// A piece can't be eaten while it is fading out.
    /// </summary>
    public bool IsInteractible(Character interactor)   // E / controller
        => !_gone && _fadeFrom < 0 && interactor != null && interactor.IsLocal && interactor.data != null && !interactor.data.dead
            && !FinalAscentWeatherApi.Immune(interactor, FinalAscentFoodFrenzy.Key);
    public void Interact(Character interactor)
    {
        if (_gone) return;
        FinalAscentFoodFrenzy.Eat(this, interactor);
    }
    public void HoverEnter() { }
    public void HoverExit() { }
    public UnityEngine.Vector3 Center() => Middle();
    public UnityEngine.Transform GetTransform() => base.transform;
    public string GetInteractionText() => FinalAscentFoodLook.EatText();
    public string GetName() => "";

    // One bite off it: it shrinks a little more, and true when there's nothing left
    internal bool Nibble()
    {
        // Bites counts down first. With 2 bites, the first leaves it at 80% of its size and the
        // second removes it.
        if (--Bites <= 0) return true;
        var grow = base.GetComponent<FinalAscentShroomGrow>();    // a sprout shrinks the way it grew
        if (grow != null) grow.Shrink(Shrink);
        else base.transform.localScale *= Shrink;
        return false;
    }

    internal int Id = -1;      // rain id (rain only)
    internal int Slot = -1;    // garden pieces: their garden slot; rain pieces: RainSlot
    internal int Item = -1;    // custom item it stands for, -1 for plain food
    internal int Bites = 1;    // some pieces take more than one bite

    // Where it was eaten
    internal UnityEngine.Vector3 Middle()
    {
        var r = base.GetComponentInChildren<UnityEngine.Renderer>();
        return r != null ? r.bounds.center : base.transform.position;
    }

    private void OnCollisionEnter(UnityEngine.Collision hit)
    {
        if (!_rain || _gone) return;
        if (_landed < 0 && !(_wet && hit.collider.GetComponentInParent<FinalAscentFood>() != null)) _landed = UnityEngine.Time.time;   // afloat, bumping another piece isn't landing
        // The impact sounds receive the squared speed.
        float speed = hit.relativeVelocity.sqrMagnitude;
        if (UnityEngine.Time.time >= _nextImpact)
            if (Item >= 0 ? FinalAscentRavenousLook.Impact(Item, base.transform.position, speed) : FinalAscentFoodLook.Impact(_look, base.transform.position, speed))
                _nextImpact = UnityEngine.Time.time + 0.1f;   // 0.1s between impact sounds
    }

    private void Update()
    {
        if (!_rain || _gone) return;
        if (_fadeFrom >= 0)
        {
            // The shrink is linear: half size at 0.175s, gone at 0.35s.
            if ((UnityEngine.Time.time - _fadeFrom) / FadeSeconds >= 1f) Vanish();
            else base.transform.localScale = _fullScale * (1f - (UnityEngine.Time.time - _fadeFrom) / FadeSeconds);
            return;
        }
        if (_growFrom >= 0)
        {
            float rise = (UnityEngine.Time.time - _growFrom) / RiseIn;
            // For example, halfway through (0.3s) it is at 0.525 of full size.
            base.transform.localScale = _fullScale * UnityEngine.Mathf.Clamp01(0.05f + 0.95f * rise);   // grows to its full size out of the flood
            if (rise >= 1f) _growFrom = -1f;
        }
        // In the flood: splash in and float; out of it: back to normal
        var here = base.transform.position;
        if (FinalAscentFlood.Covers(here))
        {
            // Water that covers the piece but isn't tide-wet takes it away with a splash.
            if (!FinalAscentFlood.TideWet(here)) { FinalAscentFlood.Plunge(here, WaterSplash); Vanish(); return; }
            if (!_wet) { FinalAscentFlood.Plunge(here, WaterSplash); Soak(true); }
        }
        else if (_wet) Soak(false);
        float clock = _landed >= 0 ? _landed : _wet ? _wetAt : _born;   // spoils from landing, from entering the water, or from spawning
        // Timeouts are 10s after landing, 20s after getting wet while not landed, and 25s after
        // spawning otherwise.
        if (UnityEngine.Time.time - clock >= (_landed >= 0 ? Lasts : _wet ? SinkFor : Lost)) { FinalAscentFoodLook.Puff(Middle()); Vanish(); }
    }

    internal void Vanish()   // eaten or spoiled
    {
        if (_gone) return;
        _gone = true;    // counted out now, not a moment later in OnDestroy
        Destroy(base.gameObject);
    }

    private void OnDestroy()
    {
        // Set again here for pieces destroyed without Vanish.
        _gone = true;
        if (_rain)
        {
            Falling--;
            _rainAll.Remove(this);
            if (_rainById.TryGetValue(Id, out var mine) && mine == this) _rainById.Remove(Id);  // only if the id still points at this piece
        }
    }
}
