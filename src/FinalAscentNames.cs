using UnityEngine;

namespace TrueFinalAscent
{
    // Copies the map build makes carry a brand on their names: "~" and the copy's number
    // ("Segment_Biome_Jungle~2", "TFA_Ambience~1.3"). The brand tells copies apart in the scene,
    // but a name compared with the game's own names, or a copy made of a copy, wants it gone.
    internal static class FinalAscentNames
    {
        /// <summary>The mark that starts a brand.</summary>
        internal const char Mark = '~';

        /// <summary>
        /// A name without its brands: every trailing "~number" (dots allowed) is cut off, so
        /// "Rock~2~1" gives "Rock". A name without one comes back as it is; null stays null.
        /// </summary>
        internal static string Plain(string name)
        {
            if (name == null) return null;
            string plain = name;
            while (true)
            {
                int at = plain.LastIndexOf(Mark);
                if (at <= 0 || !Numbered(plain, at + 1)) return plain;
                plain = plain.Substring(0, at);
            }
        }

        /// <summary>
        /// Takes the brands off every name under a fresh copy - itself and all its children,
        /// inactive ones too - so the copy's parts read like the game's originals.
        /// </summary>
        internal static void Unbrand(GameObject copy)
        {
            if (copy == null) return;
            foreach (Transform part in copy.GetComponentsInChildren<Transform>(true))
            {
                string plain = Plain(part.name);
                if (plain != part.name) part.name = plain;
            }
        }

        // True when the rest of the name from `from` on is a copy number: digits, with dots
        // between them.
        private static bool Numbered(string name, int from)
        {
            if (from >= name.Length || !char.IsDigit(name[from])) return false;
            for (int i = from; i < name.Length; i++)
            {
                char c = name[i];
                if (!char.IsDigit(c) && c != '.') return false;
            }
            return char.IsDigit(name[name.Length - 1]);
        }
    }
}
