/*
 * Provides the volcano sounds: a distant and a near eruption, eight impact variants and a whoosh.
 * Each clip is built on first request and cached. Pick uses the FinalAscentVolcanoMix clip when
 * one exists and counts it in Mixed; otherwise a seeded synth fills a float buffer with kicks,
 * noise bursts, filtered noise beds and FinalAscentAvalanche layers, then runs Ride, Drive and
 * Taper and wraps the result with Clip. Fixed seeds for System.Random and the noise state make
 * each synthesized clip repeatable, and SynthFar's sub-bass buffer stays cached in _sub until
 * Release clears it.
 */
using BepInEx.Configuration;
using System;

using UnityEngine;

namespace TrueFinalAscent;

internal static class FinalAscentVolcanoSynth
{
    /// <summary>
    /// Matches the Impacts length; ImpactClip indexes the array directly, so which must be 0 to 7.
    /// </summary>
    internal const int ImpactCount = 8;

    private static AudioClip _far;

    private static AudioClip _near;

    private static AudioClip _whoosh;

    private static readonly AudioClip[] Impacts = new AudioClip[8];

    private static float[] _sub;

    /// <summary>
    /// Reading this builds the whoosh if needed; 1.2 s is used only when no clip comes back.
    /// </summary>
    internal static float WhooshLength
    {
        get
        {
            if (!(WhooshClip() != null))
            {
                return 1.2f;
            }

            return WhooshClip().length;
        }
    }

    /// <summary>
    /// Incremented each time Pick accepts a mixed clip, so with caching it counts slots filled from
    /// mixes.
    /// </summary>
    internal static int Mixed { get; private set; }

    internal static AudioClip FarClip()
    {
        // Unity's == also treats a destroyed clip as null, so a destroyed clip gets rebuilt here.
        if (_far == null)
        {
            _far = Pick(FinalAscentVolcanoMix.Far(), SynthFar);
        }

        return _far;
    }

    internal static AudioClip NearClip()
    {
        if (_near == null)
        {
            _near = Pick(FinalAscentVolcanoMix.Near(), SynthNear);
        }

        return _near;
    }

    internal static AudioClip ImpactClip(int which)
    {
        if (Impacts[which] == null)
        {
            Impacts[which] = Pick(FinalAscentVolcanoMix.Impact(which), () => SynthImpact(which));
        }

        return Impacts[which];
    }

    internal static AudioClip WhooshClip()
    {
        if (_whoosh == null)
        {
            _whoosh = Pick(FinalAscentVolcanoMix.Whoosh(), SynthWhoosh);
        }

        return _whoosh;
    }

    /// <summary>
    /// The mix lookup has already run before this call; the synth delegate runs only when it
    /// returned null.
    /// </summary>
    private static AudioClip Pick(AudioClip mixed, Func<AudioClip> synth)
    {
        if (mixed != null)
        {
            Mixed++;
            return mixed;
        }

        return synth();
    }

    /// <summary>
    /// Mono at 11025 Hz for 11 s, which is 121275 samples, with the first blast 220 samples (20 ms)
    /// in. A weaker second blast and three fading aftershocks follow, over a noise roll.
    /// </summary>
    private static AudioClip SynthFar()
    {
        System.Random random = new System.Random(211);
        uint noise = 2463534242u;
        int rate = 11025;
        float[] raw = new float[rate * 11];
        float[][] deep = FinalAscentAvalanche.Deep();
        float[] sub = Sub();
        int start = rate / 50;
        Kick(raw, rate, start, 75f, 34f, 0.12f, 0.34f, 1.4f);
        FinalAscentAvalanche.Play(raw, start, sub, 0.012f, 0.55f, 0.70f, rate, ref noise);
        FinalAscentAvalanche.Play(raw, start, deep[0], 0.010f, 0.40f, 1.30f, rate, ref noise);
        FinalAscentAvalanche.Play(raw, start, deep[1], 0.008f, 0.22f, 0.90f, rate, ref noise);
        FinalAscentAvalanche.Play(raw, start, deep[2], 0.006f, 0.12f, 0.60f, rate, ref noise);
        FinalAscentAvalanche.Play(raw, start, deep[4], 0.005f, 0.07f, 0.40f, rate, ref noise);
        // Lands 1.5 to 1.9 s after start; a draw of 0.5 gives 220 + (int)(11025 * 1.7) = 18962.
        int second = start + (int)((float)rate * (1.5f + 0.4f * (float)random.NextDouble()));
        Kick(raw, rate, second, 60f, 32f, 0.12f, 0.30f, 0.45f);
        FinalAscentAvalanche.Play(raw, second, sub, 0.040f, 0.60f, 0.25f, rate, ref noise);
        FinalAscentAvalanche.Play(raw, second, deep[0], 0.030f, 0.35f, 0.35f, rate, ref noise);
        FinalAscentAvalanche.Play(raw, second, deep[1], 0.030f, 0.20f, 0.20f, rate, ref noise);
        float[] offsets = new float[3] { 0.95f, 2.3f, 3.9f };
        float[] louds = new float[3] { 0.30f, 0.18f, 0.10f };
        // Aftershocks near 0.95, 2.3 and 3.9 s, each jittered up to 0.25 s later, with loudness
        // 0.30, 0.18 and 0.10 and slower envelopes as i grows.
        for (int i = 0; i < offsets.Length; i++)
        {
            int at = start + (int)((float)rate * (offsets[i] + 0.25f * (float)random.NextDouble()));
            FinalAscentAvalanche.Play(raw, at, sub, 0.12f + 0.06f * (float)i, 0.70f + 0.15f * (float)i, louds[i], rate, ref noise);
            FinalAscentAvalanche.Play(raw, at, deep[0], 0.10f + 0.05f * (float)i, 0.35f, louds[i] * 0.8f, rate, ref noise);
            FinalAscentAvalanche.Play(raw, at, deep[1], 0.10f + 0.05f * (float)i, 0.20f, louds[i] * 0.35f, rate, ref noise);
        }

        Roll(raw, rate, 0.5f, 2.2f, 0.11f, 180f, random, ref noise);
        FinalAscentAvalanche.Ride(raw, rate, 4.5f, 0, rate * 2);
        // Drive normalizes the peak to 3, which the curve maps to exactly 1.
        Drive(raw, 3f);
        FinalAscentAvalanche.Taper(raw, rate / 2);
        return FinalAscentAvalanche.Clip("FA_VolcanoFar", raw, rate);
    }

    /// <summary>
    /// 44100 Hz for 10 s. It layers the crack and a thump train, then a roar bed, then a thinning
    /// shower of chips up to 2.6 s, then blows from 2.2 s to 9 s.
    /// </summary>
    private static AudioClip SynthNear()
    {
        System.Random random = new System.Random(223);
        uint noise = 3141592653u;
        int rate = 44100;
        float[] raw = new float[rate * 10];
        int start = rate / 50;
        Smash(raw, rate, start, 1.4f, 0.025f, ref noise);
        Kick(raw, rate, start, 85f, 32f, 0.15f, 0.50f, 1.8f);
        FinalAscentAvalanche.Grain(raw, start, 2600f, 0.0006f, 0.006f, 2.2f, ref noise);
        FinalAscentAvalanche.Grain(raw, start, 1400f, 0.0008f, 0.014f, 2.0f, ref noise);
        FinalAscentAvalanche.Grain(raw, start, 700f, 0.0010f, 0.030f, 1.8f, ref noise);
        FinalAscentAvalanche.Grain(raw, start, 350f, 0.0015f, 0.060f, 1.6f, ref noise);
        FinalAscentAvalanche.Thump(raw, start, 90f, 0.004f, 0.45f, 2.6f, ref noise);
        FinalAscentAvalanche.Thump(raw, start + rate / 25, 70f, 0.020f, 0.70f, 2.0f, ref noise);
        FinalAscentAvalanche.Thump(raw, start + rate * 13 / 10, 80f, 0.050f, 0.50f, 0.7f, ref noise);
        Kick(raw, rate, start + rate * 13 / 10, 60f, 32f, 0.12f, 0.30f, 0.5f);
        FinalAscentAvalanche.Thump(raw, start + rate * 27 / 10, 70f, 0.080f, 0.60f, 0.4f, ref noise);
        Roar(raw, rate, start, random, ref noise);
        // The value passed to Next falls from about 43.9 at 0.15 s to about 10.3 at 2.5 s. Chip
        // loudness stays 1.1 until 1.0 s, then falls linearly to 0 at 2.6 s, giving 0.55 at 1.8 s.
        // Chip gets a sample index, while Cascade takes the time in seconds.
        for (float chipAt = 0.15f; chipAt < 2.6f; chipAt += FinalAscentAvalanche.Next(random, 40f * (1f - chipAt / 2.8f) + 6f))
        {
            float u = (float)random.NextDouble();
            float loud = 1.1f * Mathf.Clamp01((2.6f - chipAt) / 1.6f);
            // Squaring u biases chip sizes toward the low end of 0.2 to 0.8.
            FinalAscentAvalanche.Chip(raw, (int)(chipAt * (float)rate), 0.2f + 0.6f * u * u, loud, random, ref noise);
            if (random.NextDouble() < 0.12)
            {
                FinalAscentAvalanche.Cascade(raw, chipAt, 0.5f + 0.3f * (float)random.NextDouble(), random, ref noise);
            }
        }

        for (float blowAt = 2.2f; blowAt < 9f; blowAt += FinalAscentAvalanche.Next(random, 1.4f))
        {
            // Full 0.35 until 4.2 s, then falling, e.g. 0.07 at 8.2 s.
            float blowLoud = 0.35f * Mathf.Clamp01((9.2f - blowAt) / 5f);
            FinalAscentAvalanche.Blow(raw, (int)(blowAt * (float)rate), blowLoud, random, ref noise);
            FinalAscentAvalanche.Cascade(raw, blowAt + 0.01f, 0.35f + 0.25f * (float)random.NextDouble(), random, ref noise);
        }

        FinalAscentAvalanche.Ride(raw, rate, 4.5f, 0, rate * 3);
        Drive(raw, 2.6f);
        FinalAscentAvalanche.Taper(raw, rate / 2);
        return FinalAscentAvalanche.Clip("FA_VolcanoNear", raw, rate);
    }

    /// <summary>
    /// Builds a 2.6 s impact at 44100 Hz (114660 samples). which % 4 picks the layering: 0 is one
    /// hit with rubble, 1 a softer, crackier hit with spray, 2 a double hit, and 3 a crackle run
    /// followed by blows. Variants 4 to 7 reuse those layouts with pitch lowered to 0.82 to 0.92.
    /// </summary>
    private static AudioClip SynthImpact(int which)
    {
        System.Random random = new System.Random(307 + 41 * which);
        // Gives every impact index its own noise seed.
        uint noise = (uint)(-1640531535 ^ (which * 40503 + 17));
        int rate = 44100;
        float[] raw = new float[rate * 13 / 5];
        int start = rate / 200;
        int kind = which % 4;
        float tone = ((which < 4) ? 1f : (0.82f + 0.1f * (float)random.NextDouble()));
        // Drawn for every kind before Hit, so moving them changes all later Random values of every
        // variant.
        float spread = (float)random.NextDouble();
        float lag = (float)random.NextDouble();
        Hit(raw, rate, start, tone, (kind == 1) ? 0.75f : 1f, (kind == 1) ? 1.4f : 1f, random, ref noise);
        switch (kind)
        {
            case 0:
                FinalAscentAvalanche.Thump(raw, start, 100f, 0.004f, 0.18f, 0.5f, ref noise);
                FinalAscentAvalanche.Spray(raw, 0.006f, 1f, 22 + random.Next(8), 0.05f, random, ref noise);
                FinalAscentAvalanche.Cascade(raw, 0.012f, 1f, random, ref noise);
                FinalAscentAvalanche.Cascade(raw, 0.04f + 0.03f * spread, 0.85f, random, ref noise);
                Rubble(raw, rate, 0.2f, 1.10f, 4f, 1.1f, random, ref noise);
                Trickle(raw, rate, 0.1f, 1.8f, 50f, random, ref noise);
                Body(raw, rate, start, 0.35f, 0.08f, ref noise);
                break;
            case 1:
                FinalAscentAvalanche.Spray(raw, 0.004f, 1f, 36 + random.Next(12), 0.07f, random, ref noise);
                {
                    for (int i = 0; i < 4; i++)
                    {
                        FinalAscentAvalanche.Cascade(raw, 0.01f + 0.05f * (float)i + 0.03f * (float)random.NextDouble(), 0.95f - 0.12f * (float)i, random, ref noise);
                    }
                }

                Trickle(raw, rate, 0.05f, 2.4f, 90f, random, ref noise);
                break;
            case 2:
                {
                    // The second hit comes 0.14 to 0.28 s after the first.
                    float second = 0.14f + 0.14f * spread;
                    FinalAscentAvalanche.Cascade(raw, 0.01f, 0.8f, random, ref noise);
                    Hit(raw, rate, start + (int)(second * (float)rate), tone * 1.08f, 0.6f, 0.8f, random, ref noise);
                    FinalAscentAvalanche.Spray(raw, second + 0.005f, 1f, 20 + random.Next(8), 0.05f, random, ref noise);
                    FinalAscentAvalanche.Cascade(raw, second + 0.02f, 0.9f, random, ref noise);
                    Rubble(raw, rate, second + 0.15f, 1.2f, 3f, 0.9f, random, ref noise);
                    Trickle(raw, rate, second, 2f, 45f, random, ref noise);
                    break;
                }

            default:
                {
                    float at = 0.005f;
                    float crack = 2.6f;
                    int j;
                    // Seven crackle grains spaced 8 to 28 ms apart; crack shrinks by 0.82 each
                    // step, from 2.6 down to about 0.79.
                    for (j = 0; j < 7; j++)
                    {
                        FinalAscentAvalanche.Grain(raw, (int)(at * (float)rate), (500f + 1800f * (float)random.NextDouble()) * tone, 0.0006f, 0.005f + 0.012f * (float)random.NextDouble(), crack, ref noise);
                        at += 0.008f + 0.020f * (float)random.NextDouble();
                        crack *= 0.82f;
                    }

                    FinalAscentAvalanche.Thump(raw, start + rate / 30, 90f, 0.01f, 0.30f, 0.6f, ref noise);
                    FinalAscentAvalanche.Cascade(raw, 0.06f, 0.95f, random, ref noise);
                    float blowAt = 0.25f + 0.1f * lag;
                    while (blowAt < 1.6f)
                    {
                        // Fade starts near 0.86 at 0.25 s and is still above 0.11 when the loop
                        // stops at 1.6 s.
                        float fade = 1f - blowAt / 1.8f;
                        FinalAscentAvalanche.Blow(raw, (int)(blowAt * (float)rate), 0.4f * fade, random, ref noise);
                        FinalAscentAvalanche.Cascade(raw, blowAt + 0.005f, 0.6f * fade, random, ref noise);
                        blowAt += 0.12f + 0.25f * (float)random.NextDouble();
                    }

                    Trickle(raw, rate, 0.1f, 2.2f, 40f, random, ref noise);
                    Body(raw, rate, start, 0.5f, 0.08f, ref noise);
                    break;
                }
        }

        FinalAscentAvalanche.Ride(raw, rate, 4.5f, 0, rate / 2);
        // A peak of 1.7 drives to about 0.96, softer saturation than the eruption clips.
        Drive(raw, 1.7f);
        FinalAscentAvalanche.Taper(raw, rate / 10);
        return FinalAscentAvalanche.Clip("FA_VolcanoImpact" + which, raw, rate);
    }

    /// <summary>
    /// One strike. punch scales the kick and thump, and crack scales the noise burst and the three
    /// upper grains. tone scales every pitch, and each call draws its own random detune from dice.
    /// </summary>
    private static void Hit(float[] raw, int rate, int at, float tone, float punch, float crack, System.Random dice, ref uint noise)
    {
        // Pitch glides from 120 to 170 Hz down to 65 to 85 Hz, both times tone, with a 30 ms
        // glide.
        Kick(raw, rate, at, (120f + 50f * (float)dice.NextDouble()) * tone, (65f + 20f * (float)dice.NextDouble()) * tone, 0.03f, 0.06f + 0.04f * (float)dice.NextDouble(), 0.7f * punch);
        Smash(raw, rate, at, 1.5f * crack, 0.008f + 0.012f * (float)dice.NextDouble(), ref noise);
        FinalAscentAvalanche.Thump(raw, at, 150f * tone + 30f * (float)dice.NextDouble(), 0.003f, 0.10f, 0.9f * punch, ref noise);
        FinalAscentAvalanche.Grain(raw, at, (2000f + 600f * (float)dice.NextDouble()) * tone, 0.0005f, 0.006f, 3.4f * crack, ref noise);
        FinalAscentAvalanche.Grain(raw, at, (1000f + 200f * (float)dice.NextDouble()) * tone, 0.0008f, 0.016f, 3.2f * crack, ref noise);
        FinalAscentAvalanche.Grain(raw, at, (480f + 120f * (float)dice.NextDouble()) * tone, 0.0015f, 0.040f, 2.6f * crack, ref noise);
        FinalAscentAvalanche.Grain(raw, at, 240f * tone, 0.0020f, 0.070f, 2f, ref noise);
    }

    private static void Rubble(float[] raw, int rate, float from, float to, float perSecond, float loud, System.Random dice, ref uint noise)
    {
        for (float t = from; t < to; t += FinalAscentAvalanche.Next(dice, perSecond))
        {
            // The extra 0.3 s keeps fade above zero at the end; from 0.2 to 1.1 the last lumps
            // still get 0.25.
            float fade = 1f - (t - from) / (to - from + 0.3f);
            FinalAscentAvalanche.Lump(raw, (int)(t * (float)rate), loud * fade, dice, ref noise);
            FinalAscentAvalanche.Cascade(raw, t, (0.3f + 0.3f * (float)dice.NextDouble()) * fade, dice, ref noise);
        }
    }

    private static void Trickle(float[] raw, int rate, float from, float to, float perSecond, System.Random dice, ref uint noise)
    {
        // The density argument eases from perSecond + 4 toward 4, so chips thin but never stop.
        // The +0.1 keeps the end loudness positive, e.g. 0.9 * 0.056 at 1.8 s for 0.1 to 1.8.
        for (float t = from; t < to; t += FinalAscentAvalanche.Next(dice, perSecond * (1f - (t - from) / (to - from + 0.1f)) + 4f))
        {
            float u = (float)dice.NextDouble();
            FinalAscentAvalanche.Chip(raw, (int)(t * (float)rate), 0.35f * u * u, 0.9f * (1f - (t - from) / (to - from + 0.1f)), dice, ref noise);
        }
    }

    /// <summary>
    /// 22050 Hz for 1.8 s (39690 samples). Noise goes through a state-variable band filter whose
    /// centre sweeps from 220 Hz to 900 Hz on a u² curve. A second band is made as the difference
    /// of two one-pole smoothers. Both rise as u^2.2 and wobble ±25% at 6.5 to 8.5 Hz.
    /// </summary>
    private static AudioClip SynthWhoosh()
    {
        System.Random random = new System.Random(331);
        uint noise = 1664525u;
        int rate = 22050;
        int length = (int)((float)rate * 1.8f);
        float[] raw = new float[length];
        float wobble = 6.5f + 2f * (float)random.NextDouble();
        float low = 0f;
        float band = 0f;
        float smooth = 0f;
        float slow = 0f;
        float fastPole = FinalAscentAvalanche.Pole(160f, rate);
        float slowPole = FinalAscentAvalanche.Pole(60f, rate);
        for (int i = 0; i < length; i++)
        {
            float t = (float)i / (float)rate;
            float u = t / 1.8f;
            float freq = 220f * Mathf.Pow(4.090909f, u * u);
            // Standard Chamberlin coefficient; with damping 0.7, band is the band-pass output.
            float coef = 2f * Mathf.Sin((float)Math.PI * freq / (float)rate);
            float white = FinalAscentAvalanche.White(ref noise);
            float high = white - low - 0.7f * band;
            band += coef * high;
            low += coef * band;
            smooth += (white - smooth) * fastPole;
            slow += (smooth - slow) * slowPole;
            float swell = Mathf.Pow(u, 2.2f);
            float mod = 1f + 0.25f * Mathf.Sin((float)Math.PI * 2f * wobble * t);
            raw[i] = (band * 0.9f + (smooth - slow) * 2.2f) * swell * mod;
        }

        FinalAscentAvalanche.Taper(raw, rate / 25);
        FinalAscentAvalanche.Ride(raw, rate, 3f, 0, raw.Length);
        return FinalAscentAvalanche.Clip("FA_VolcanoWhoosh", raw, rate);
    }

    /// <summary>
    /// Drops only the cached sub-bass buffer; clips already built stay cached.
    /// </summary>
    internal static void Release()
    {
        _sub = null;
    }

    /// <summary>
    /// 16384 samples of white noise from a fixed seed, shaped by Steep at 11025 Hz and Level, then
    /// kept for reuse.
    /// </summary>
    private static float[] Sub()
    {
        if (_sub != null)
        {
            return _sub;
        }

        float[] raw = new float[16384];
        uint noise = 3735928559u;
        for (int i = 0; i < raw.Length; i++)
        {
            raw[i] = FinalAscentAvalanche.White(ref noise);
        }

        FinalAscentAvalanche.Steep(raw, 70f, 22f, 11025);
        _sub = FinalAscentAvalanche.Level(raw);
        return _sub;
    }

    /// <summary>
    /// Adds a slow filtered rumble across the whole buffer. It rises with a smoothstep over rise
    /// seconds, then decays with time constant fall, modulated by a Drift envelope.
    /// </summary>
    private static void Roll(float[] raw, int rate, float rise, float fall, float loud, float top, System.Random dice, ref uint noise)
    {
        float dur = (float)raw.Length / (float)rate;
        // Read at 100 steps per second; the extra 0.1 s covers the last index of the buffer.
        float[] env = FinalAscentAvalanche.Drift(dice, dur + 0.1f, 0.3f, 1f, 0.25f, 0.9f);
        float highPole = FinalAscentAvalanche.Pole(top, rate);
        float lowPole = FinalAscentAvalanche.Pole(25f, rate);
        float leak = Mathf.Exp(-94.24778f / (float)rate);
        float decay = Mathf.Exp(-1f / (fall * (float)rate));
        float walk = 0f;
        float low = 0f;
        float floor = 0f;
        float tail = 1f;
        for (int i = 0; i < raw.Length; i++)
        {
            float t = (float)i / (float)rate;
            walk = walk * leak + FinalAscentAvalanche.White(ref noise) * 0.2f;
            low += (walk - low) * highPole;
            floor += (low - floor) * lowPole;
            // tail only starts multiplying once t reaches rise, so decay begins from 1 at that
            // point.
            float shape = ((!(t < rise)) ? (tail *= decay) : Smooth(t / rise));
            // low - floor keeps the band between the two smoothers and removes the slow drift of
            // walk.
            raw[i] += (low - floor) * loud * 6f * shape * env[(int)(t * 100f)];
        }
    }

    /// <summary>
    /// Noise roar starting 0.1 s after at: a 0.35 s smoothstep rise, a hold until 2.85 s, then
    /// decay with a 1.7 s time constant. It mixes a low rumble band and a hiss band, each swelling
    /// with Drift envelopes.
    /// </summary>
    private static void Roar(float[] raw, int rate, int at, System.Random dice, ref uint noise)
    {
        float dur = (float)raw.Length / (float)rate;
        float[] swell = FinalAscentAvalanche.Drift(dice, dur + 0.1f, 0.45f, 1f, 0.40f, 1.4f);
        float[] env = FinalAscentAvalanche.Drift(dice, dur + 0.1f, 0.40f, 1f, 0.08f, 0.3f);
        float rumbleHigh = FinalAscentAvalanche.Pole(350f, rate);
        float rumbleLow = FinalAscentAvalanche.Pole(80f, rate);
        float hissHigh = FinalAscentAvalanche.Pole(2500f, rate);
        float hissLow = FinalAscentAvalanche.Pole(300f, rate);
        float rumble = 0f;
        float rumbleFloor = 0f;
        float hiss = 0f;
        float hissFloor = 0f;
        float onset = (float)at / (float)rate + 0.1f;
        for (int i = at; i < raw.Length; i++)
        {
            float t = (float)i / (float)rate;
            float since = t - onset;
            float shape = ((!(since < 0f)) ? ((!(since < 0.35f)) ? ((since < 2.85f) ? 1f : Mathf.Exp((0f - (since - 2.85f)) / 1.7f)) : Smooth(since / 0.35f)) : 0f);
            // Filters advance only once the shape is open, so their state starts fresh at the
            // onset.
            if (!(shape <= 0f))
            {
                float white = FinalAscentAvalanche.White(ref noise);
                rumble += (white - rumble) * rumbleHigh;
                rumbleFloor += (rumble - rumbleFloor) * rumbleLow;
                hiss += (white - hiss) * hissHigh;
                hissFloor += (hiss - hissFloor) * hissLow;
                int slot = (int)(t * 100f);
                float mix = (rumble - rumbleFloor) * 11f * swell[slot] + (hiss - hissFloor) * 1.6f * env[slot] * swell[slot];
                // Soft clip keeps the sum inside ±1 before the 0.55 gain.
                float soft = mix / (1f + Mathf.Abs(mix));
                raw[i] += soft * 0.55f * shape;
            }
        }
    }

    /// <summary>
    /// Low noise body from at to the buffer end, with a 20 ms smoothstep attack and then decay with
    /// time constant fall seconds.
    /// </summary>
    private static void Body(float[] raw, int rate, int at, float fall, float loud, ref uint noise)
    {
        float highPole = FinalAscentAvalanche.Pole(220f, rate);
        float lowPole = FinalAscentAvalanche.Pole(50f, rate);
        float decay = Mathf.Exp(-1f / (fall * (float)rate));
        float walk = 0f;
        float low = 0f;
        float floor = 0f;
        float tail = 1f;
        int attack = rate / 50;
        for (int i = at; i < raw.Length; i++)
        {
            int since = i - at;
            walk = walk * 0.995f + FinalAscentAvalanche.White(ref noise) * 0.1f;
            low += (walk - low) * highPole;
            floor += (low - floor) * lowPole;
            float shape = ((since >= attack) ? (tail *= decay) : Smooth((float)since / (float)attack));
            raw[i] += (low - floor) * loud * 4f * shape;
        }
    }

    /// <summary>
    /// Scales the buffer so its peak equals drive, then applies x(27 + x²)/(27 + 9x²), a tanh-like
    /// curve rising to exactly 1 at x = 3. For drive up to 3 every sample therefore stays within
    /// ±1. The peak starts at 1e-6 so a silent buffer does not divide by zero.
    /// </summary>
    internal static void Drive(float[] raw, float drive)
    {
        float peak = 1E-06f;
        for (int i = 0; i < raw.Length; i++)
        {
            peak = Mathf.Max(peak, Mathf.Abs(raw[i]));
        }

        float gain = drive / peak;
        for (int j = 0; j < raw.Length; j++)
        {
            float x = raw[j] * gain;
            raw[j] = x * (27f + x * x) / (27f + 9f * x * x);
        }
    }

    /// <summary>
    /// Sine whose frequency falls exponentially from from to to, with time constant glide.
    /// Accumulating phase keeps the sweep continuous. It has a 4 ms linear attack and stops after
    /// six decay constants, about 0.25% level, or at the buffer end; for decay 0.34 at 11025 Hz
    /// that is 22491 samples.
    /// </summary>
    private static void Kick(float[] raw, int rate, int at, float from, float to, float glide, float decay, float loud)
    {
        int end = Mathf.Min(raw.Length, at + (int)(decay * 6f * (float)rate));
        float phase = 0f;
        for (int i = at; i < end; i++)
        {
            float t = (float)(i - at) / (float)rate;
            float freq = to + (from - to) * Mathf.Exp((0f - t) / glide);
            phase += (float)Math.PI * 2f * freq / (float)rate;
            raw[i] += Mathf.Sin(phase) * loud * Mathf.Min(1f, t / 0.004f) * Mathf.Exp((0f - t) / decay);
        }
    }

    /// <summary>
    /// Bright noise burst: white noise minus its one-pole lowpass, with a 0.5 ms attack and
    /// exponential decay, cut after six decay constants.
    /// </summary>
    private static void Smash(float[] raw, int rate, int at, float loud, float decay, ref uint noise)
    {
        int end = Mathf.Min(raw.Length, at + (int)(decay * 6f * (float)rate));
        float alpha = FinalAscentAvalanche.Pole(1500f, rate);
        float low = 0f;
        for (int i = at; i < end; i++)
        {
            float t = (float)(i - at) / (float)rate;
            float white = FinalAscentAvalanche.White(ref noise);
            low += (white - low) * alpha;
            raw[i] += (white - low) * loud * Mathf.Min(1f, t / 0.0005f) * Mathf.Exp((0f - t) / decay);
        }
    }

    /// <summary>
    /// Smoothstep: maps 0 to 1 onto 0 to 1 with flat ends, e.g. 0.25 gives 0.15625.
    /// </summary>
    private static float Smooth(float u)
    {
        return u * u * (3f - 2f * u);
    }
}
