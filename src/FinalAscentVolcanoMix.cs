/*
 * Builds the volcano cues by mixing named source clips into a new buffer at one output rate. Each
 * cue is a list of layers: Build hands every layer to Put, which looks up its source through Find,
 * resamples it at the layer's pitch, filters, fades and adds it at its offset. Build then counts
 * how many layers resolved, shapes the mix with the shared helpers and wraps it as a clip. Mono
 * turns decoded audio into the Source form Find returns.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static class FinalAscentVolcanoMix
    {
        /// <summary>
        /// Output sample rate; every output time in a layer (At, FadeIn, FadeOut) becomes samples
        /// by multiplying with it, so 0.25 s is 11025 samples.
        /// </summary>
        private const int Rate = 44100;

        /// <summary>
        /// Pitch scales playback speed, Gain is relative to the source's own RMS, Low is a filter
        /// corner in Hz (zero for none), At is the start in the output, From and Length pick
        /// seconds of the source, and the fades are ramp lengths in output seconds.
        /// </summary>
        private struct Layer
        {
            internal string Name;
            internal float Pitch;
            internal float Gain;
            internal float Low;
            internal float At;
            internal float From;
            internal float Length;
            internal float FadeIn;
            internal float FadeOut;
        }

        private static Layer L(string name, float pitch, float gain, float low = 0f,
                               float at = 0f, float from = 0f, float length = 0f,
                               float fadeIn = 0f, float fadeOut = 0f)
        {
            return new Layer { Name = name, Pitch = pitch, Gain = gain, Low = low,
                               At = at, From = from, Length = length,
                               FadeIn = fadeIn, FadeOut = fadeOut };
        }

        // Every source the four cues draw on.
        internal static readonly string[] Needed = {
            "Au_Explosion_Deep", "rocket BOOM", "Au_ExplosionLayer6", "Au_ExplosionLayer7",
            "Au_ExplosionLayer1", "Au_Explosion_Debris", "Au_explosionRock1", "Au_Earth_Rumble",
            "Au_StoneHit3", "Au_WallHitLayer2", "Au_DMG_Impact_Heavy", "Au_Step_Thud",
            "Au_Step_Heavy5", "Au_KickImpact", "Au_Destroy_Stone2_1", "Au_Destroy_Stone2_2",
            "Au_Debris1", "Au_Debris2", "Au_Debris3", "Au_Passby_Debris1", "Au_Passby_Debris3"
        };

        private static readonly string[] Bodies = {
            "Au_StoneHit3", "Au_WallHitLayer2", "Au_DMG_Impact_Heavy", "Au_Step_Thud", "Au_Step_Heavy5"
        };

        private static readonly string[] Breaks = { "Au_Destroy_Stone2_1", "Au_Destroy_Stone2_2" };

        private static readonly string[] Rubble = { "Au_Debris1", "Au_Debris2", "Au_Debris3" };

        // Which sources resolve is only known once the clips have been read back and inspected,
        // so it arrives as a delegate rather than a reference to the loader. An absent source
        // contributes nothing, which is how the clip survives losing only some of them.
        internal static Func<string, Source> Find = (name) => null;

        /// <summary>
        /// One channel of samples at its own rate, with its RMS, which Put divides by to level the
        /// layer.
        /// </summary>
        internal sealed class Source
        {
            internal float[] Data;
            internal int Rate;
            internal float Rms;
        }

        /// <summary>
        /// One of its eight layers may be absent; seven must resolve.
        /// </summary>
        internal static AudioClip Far()
        {
            // The eruption as heard from afar: only the lows, with quieter echoes trailing behind.
            return Build("FA_VolcanoFar", 11f, 1, 3.5f, 2.2f,
                L("Au_Explosion_Deep", 0.58f, 1f, 650f),
                L("rocket BOOM", 0.62f, 0.8f, 700f, 0.02f),
                L("Au_ExplosionLayer6", 0.53f, 0.7f, 600f),
                L("Au_ExplosionLayer7", 0.60f, 0.45f, 800f, 0.03f),
                L("Au_Earth_Rumble", 0.70f, 0.45f, 280f, 0.25f, 2f, 6f, 0.6f, 2.5f),
                L("Au_Explosion_Deep", 0.48f, 0.35f, 240f, 1.15f),
                L("rocket BOOM", 0.52f, 0.25f, 200f, 2.5f),
                L("Au_ExplosionLayer6", 0.44f, 0.15f, 180f, 4f));
        }

        /// <summary>
        /// The main layers keep their full range and two of nine may be missing; only the trailing
        /// rubble is low-passed, at 2500 Hz.
        /// </summary>
        internal static AudioClip Near()
        {
            return Build("FA_VolcanoNear", 11f, 2, 3.5f, 1.8f,
                L("Au_explosionRock1", 0.66f, 1.0f), L("Au_Explosion_Debris", 0.60f, 0.9f),
                L("Au_Explosion_Deep", 0.52f, 0.9f), L("Au_ExplosionLayer1", 0.64f, 0.6f),
                L("Au_ExplosionLayer7", 0.53f, 0.7f, 0f, 0.1f),
                L("Au_Earth_Rumble", 0.78f, 0.6f, 0f, 0.4f, 1f, 8f, 0.5f, 3f),
                L("Au_Debris2", 0.60f, 0.3f, 2500f, 1.4f),
                L("Au_Debris3", 0.55f, 0.25f, 2500f, 2.6f),
                L("Au_Debris1", 0.60f, 0.2f, 2500f, 4f));
        }

        // One struck column-top: a body strike, a kick, two cracks and a little rubble,
        // varied only by the seed drawn from its number.
        internal static AudioClip Impact(int which)
        {
            // The seed depends only on the number, so one number always rebuilds the same clip;
            // draws happen in list order, so reordering layers changes every value.
            var dice = new System.Random(911 + which * 37);
            float R(float a, float d) { return a + (d - a) * (float)dice.NextDouble(); }
            // The body picks which%5 and (which+2)%5 never coincide, and the two cracks take both
            // Breaks entries; for which 3 that is Au_Step_Thud over Au_StoneHit3.
            var layers = new List<Layer>
            {
                L(Bodies[which % Bodies.Length], R(0.55f, 0.70f), 1f),
                L(Bodies[(which + 2) % Bodies.Length], R(0.50f, 0.65f), 0.6f, 0f, 0.005f),
                L("Au_KickImpact", R(0.75f, 0.90f), 0.45f),
                L(Breaks[which % Breaks.Length], R(0.45f, 0.60f), 0.8f, 3500f, R(0f, 0.02f)),
                L(Breaks[(which + 1) % Breaks.Length], R(0.45f, 0.55f), 0.45f, 3000f, R(0.03f, 0.08f)),
                L(Rubble[which % Rubble.Length], R(0.5f, 0.6f), 0.18f, 2500f, R(0.12f, 0.2f))
            };
            // Six layers with two allowed missing, so at least four must resolve.
            return Build("FA_VolcanoImpact" + which.ToString(), 3.5f, 2, 4f, 1.4f, layers.ToArray());
        }

        internal static AudioClip Whoosh()
        {
            // No crest or drive stage; the passes use 0.6 and 0.5 s of source, starting 0.25 and
            // 0.53 s into the 1.2 s clip.
            return Build("FA_VolcanoWhoosh", 1.2f, 2, 0f, 0f,
                L("Au_Passby_Debris1", 0.6f, 1.0f, 0f, 0.25f, 0f, 0.6f, 0.2f, 0.03f),
                L("Au_Passby_Debris3", 0.75f, 0.7f, 0f, 0.53f, 0f, 0.5f, 0.15f, 0.03f));
        }

        private static AudioClip Build(string name, float seconds, int missing, float crest,
                                       float drive, params Layer[] layers)
        {
            var buf = new float[(int)(seconds * Rate)];
            int found = 0;
            foreach (var l in layers)
            {
                if (Put(buf, l)) found++;
            }
            // A clip without enough of its sources is not built at all; the caller gets null.
            if (missing < 0 || found < layers.Length - missing || found == 0) return null;
            // Ride gets at most the first two seconds (88200 samples); Taper is passed 2205
            // samples.
            if (crest > 0f) FinalAscentAvalanche.Ride(buf, Rate, crest, 0, Math.Min(buf.Length, Rate * 2));
            if (drive > 0f) FinalAscentVolcanoSynth.Drive(buf, drive);
            FinalAscentAvalanche.Taper(buf, Rate / 20);
            return FinalAscentAvalanche.Clip(name, buf, Rate);
        }

        private static bool Put(float[] into, Layer l)
        {
            Source src = Find(l.Name);
            if (src == null || src.Data == null || src.Data.Length < 2 || src.Rms <= 0f)
                return false;

            // Source samples advanced per output sample: a 48000 Hz source at pitch 0.5 gives
            // about 0.544, so it plays slower and lower.
            double ratio = src.Rate * l.Pitch / (double)Rate;
            double start = l.From * src.Rate;
            // Length is in seconds of the source, read at the layer's pitch; zero takes
            // everything from the start to the end of the source.
            double end = l.Length > 0f
                ? Math.Min(src.Data.Length - 2, start + l.Length * src.Rate)
                : src.Data.Length - 2;
            // A From past the source end makes this zero or less, and the layer counts as not
            // found.
            int n = (int)((end - start) / ratio);
            if (n <= 0) return false;

            int at = (int)(l.At * Rate);
            // A Gain of 1 gives the layer an RMS near 0.2 before filtering and fades, whatever the
            // source's loudness.
            float gain = l.Gain * 0.20f / src.Rms;
            // Two one-pole low-passes in a row; a layer without a corner is left unfiltered.
            float low = l.Low > 0f ? FinalAscentAvalanche.Pole(l.Low, Rate) : 1f;
            float prev = 0f, band = 0f;
            int fin = (int)(l.FadeIn * Rate), fout = (int)(l.FadeOut * Rate);
            for (int i = 0; i < n; i++)
            {
                int o = at + i;
                // Layers running past the clip end are cut off, not rejected.
                if (o >= into.Length) break;
                double s = start + i * ratio;
                // end stops at Data.Length - 2, so k + 1 is always a valid index for the linear
                // interpolation.
                int k = (int)s;
                float f = (float)(s - k);
                float v = src.Data[k] + (src.Data[k + 1] - src.Data[k]) * f;
                prev += (v - prev) * low;
                band += (prev - band) * low;

                float e = 1f;
                // Linear ramps: FadeIn 0.6 s raises the first 26460 samples from zero; the
                // fade-out scales the tail, multiplying where both overlap.
                if (i < fin) e = (float)i / fin;
                if (n - i < fout) e *= (float)(n - i) / fout;
                into[o] += band * gain * e;
            }
            return true;
        }

        internal static Source Mono(float[] interleaved, int channels, int rate)
        {
            // Each mono value is the mean of its frame's channels, so stereo 0.5 and 0.3 gives
            // 0.4.
            int frames = interleaved.Length / Math.Max(1, channels);
            var mono = new float[frames];
            double sum = 0;
            for (int i = 0; i < frames; i++)
            {
                float v = 0f;
                for (int c = 0; c < channels; c++) v += interleaved[i * channels + c];
                v /= channels;
                mono[i] = v;
                sum += v * v;
            }
            return new Source { Data = mono, Rate = rate, Rms = (float)Math.Sqrt(sum / Math.Max(1, frames)) };
        }
    }
}
