using System.Text;
using UnityEngine;

namespace TrueFinalAscent
{
    // Nightmare text glitches: a marked line (Mark) shows through Now with a few of its letters
    // swapped for noise, and the swap changes several times a second, the way the screens flicker.
    internal static class FinalAscentGlitch
    {
        /// <summary>Starts a line that glitches; invisible where the line is shown plainly.</summary>
        private const char Marker = '\u200B';
        private const float Rate = 8f;
        private const float Share = 0.12f;
        private static readonly char[] Noise = { '#', '%', '&', '@', '$', '?', '!', '/', '\\', '|', '_', '*' };

        /// <summary>Marks a line to glitch when it is shown through Now.</summary>
        internal static string Mark(string text)
        {
            if (string.IsNullOrEmpty(text) || text[0] == Marker) return text;
            return Marker + text;
        }

        /// <summary>The line as it shows this moment: a marked line glitched, any other as it is.</summary>
        internal static string Now(string text)
        {
            if (string.IsNullOrEmpty(text) || text[0] != Marker) return text;
            uint tick = (uint)Mathf.FloorToInt(Time.unscaledTime * Rate);
            var shown = new StringBuilder(text.Length);
            bool tag = false;
            for (int i = 1; i < text.Length; i++)
            {
                char c = text[i];
                // Rich-text tags stay whole.
                if (c == '<') tag = true;
                if (!tag && !char.IsWhiteSpace(c) && Roll(tick, (uint)i) < Share)
                    c = Noise[(int)(Hash(tick * 31u + (uint)i) % (uint)Noise.Length)];
                if (c == '>') tag = false;
                shown.Append(c);
            }
            return shown.ToString();
        }

        private static float Roll(uint tick, uint at) => (Hash(tick * 2654435761u ^ at) & 0xFFFF) / 65536f;

        private static uint Hash(uint x)
        {
            x ^= x >> 16; x *= 0x7feb352du; x ^= x >> 15; x *= 0x846ca68bu; x ^= x >> 16;
            return x;
        }
    }
}
