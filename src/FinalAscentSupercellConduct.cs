using System.Collections.Generic;
using System.Text;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Metal under the storm: which carried items count as metal, how much harder their
    /// carriers are pulled, how they draw the aim and bend spots, and their sparks.
    /// </summary>
    internal sealed partial class FinalAscentSupercell
    {
        /// <summary>
        /// Words are matched alone or as two adjacent words joined, e.g. "ice" and "axe" give
        /// "iceaxe".
        /// </summary>
        private static readonly HashSet<string> MetalWords = new HashSet<string>
        {
            "pan", "fryingpan", "skillet", "pot", "kettle", "can", "tin", "axe", "pickaxe", "pick",
            "icepick", "iceaxe", "shovel", "trowel", "anchor", "bugle", "trumpet", "compass", "lantern",
            "piton", "spike", "claw", "hook", "grapple", "binoculars", "binocular", "parasol", "umbrella",
            "knife", "sword", "cannon", "shooter", "chain", "key", "magnet", "wrench", "hammer",
            "stovetop", "stove", "idol", "canteen", "pipe", "crowbar", "helmet"
        };

        /// <summary>
        /// This is keyed by instance id, so each item is classified once.
        /// </summary>
        private static readonly Dictionary<int, bool> MetalSeen = new Dictionary<int, bool>(); // item instance id -> metal

        private readonly Dictionary<int, float> _sparkAt = new Dictionary<int, float>(); // view id -> next spark
        private float _sparkCheck;

        /// <summary>True if the character is holding a metal item.</summary>
        internal static bool Metal(Character who)
        {
            Item item = who != null && who.data != null ? who.data.currentItem : null;
            if (item == null) return false;
            int id = item.GetInstanceID();
            bool cached;
            if (MetalSeen.TryGetValue(id, out cached)) return cached;
            bool metal = Metallic(item); // answered once per item, never per frame per character
            // The whole cache is emptied once it passes 512 entries; items are then classified
            // again on demand.
            if (MetalSeen.Count > 512) MetalSeen.Clear(); // a long room can name thousands of items
            MetalSeen[id] = metal;
            return metal;
        }

        /// <summary>
        /// The metal tag or a known metal component first, then the words in its names.
        /// </summary>
        private static bool Metallic(Item item)
        {
            GameObject go = item.gameObject;
            // The authoritative test first. The word list stays, as the net under a
            // modded item that ships neither.
            if ((item.itemTags & ItemTag.Metal) != 0
                || go.GetComponentInChildren<Lantern>(true) != null
                || go.GetComponentInChildren<CompassPointer>(true) != null
                || go.GetComponentInChildren<ClimbingSpikeComponent>(true) != null
                || go.GetComponentInChildren<RescueHook>(true) != null
                || go.GetComponentInChildren<RopeShooter>(true) != null
                || go.GetComponentInChildren<Parasol>(true) != null
                || go.GetComponentInChildren<MagicBugle>(true) != null
                || go.GetComponentInChildren<BugleSFX>(true) != null) return true;
            // The object name is checked first, then the displayed item name.
            return Words(go.name)
                   || (item.UIData != null && Words(item.UIData.itemName));
        }

        /// <summary>Splits a name into lower-case words and looks for a metal word, alone or joined to the next.</summary>
        private static bool Words(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            List<string> parts = new List<string>();
            StringBuilder word = new StringBuilder();
            char was = ' ';
            foreach (char c in name)
            {
                // A word ends at any non-letter or a lower-to-upper step. "IceAxe_02" gives "ice"
                // and "axe", and the digits are dropped.
                bool split = (!char.IsLetter(c) || (char.IsUpper(c) && char.IsLower(was)))
                             && word.Length > 0;
                if (split) { parts.Add(word.ToString().ToLowerInvariant()); word.Length = 0; }
                if (char.IsLetter(c)) word.Append(c);
                was = c;
            }
            if (word.Length > 0) parts.Add(word.ToString().ToLowerInvariant());

            for (int i = 0; i < parts.Count; i++)
            {
                if (MetalWords.Contains(parts[i])
                    || (i + 1 < parts.Count && MetalWords.Contains(parts[i] + parts[i + 1]))) return true;
            }
            return false;
        }

        /// <summary>How much harder the storm pulls this character: MetalWeight with metal, else 1.</summary>
        internal static float Pull(Character who)
        {
            if (!On || !Metal(who)) return 1f;
            return MetalWeight;
        }

        /// <summary>The aim under an extreme storm, raised further while a metal carrier is under the sky.</summary>
        internal static float Aim(float aim, List<Character> alive)
        {
            if (!On) return aim;
            // Example: aim 0.5 becomes 0.75, then 0.9 with a metal carrier under the sky. Both
            // steps are capped at 1.
            aim = Mathf.Min(1f, aim * AimFactor);
            foreach (Character c in alive)
            {
                if (Metal(c) && FinalAscentWeather.UnderSky(c.Center, Units(150f)))
                {
                    return Mathf.Min(1f, aim + MetalAim);
                }
            }
            return aim;
        }

        /// <summary>Half the time, moves a spot beside the nearest metal carrier under the sky, if one is near enough.</summary>
        internal static Vector3 Bend(Vector3 above, List<Character> alive)
        {
            if (!On || Random.value >= MetalPullChance) return above; // half of them never feel it
            Character nearest = null;
            // Only carriers within 40 m horizontally count, and the nearest one wins.
            float closest = Units(MetalPullMeters);
            foreach (Character c in alive)
            {
                if (Metal(c) && FinalAscentWeather.UnderSky(c.Center, Units(150f)))
                {
                    Vector3 row = c.Center - above;
                    row.y = 0;
                    if (row.magnitude < closest) { closest = row.magnitude; nearest = c; }
                }
            }
            if (nearest == null) return above;

            // Beside the carrier, not on top of them.
            Vector2 beside = Random.insideUnitCircle.normalized
                * Units(Random.Range(MetalNearLeast, MetalNearMost));
            // The spot keeps its own height and moves 2 to 7 m beside the carrier.
            return new Vector3(nearest.Center.x + beside.x, above.y, nearest.Center.z + beside.y);
        }

        /// <summary>
        /// Every half second, checks who carries metal; each such carrier sparks
        /// (FinalAscentThunderBolt.Warn) every SparkLeast to SparkMost seconds.
        /// </summary>
        private void Sparkle(bool on)
        {
            if (!on) { _sparkAt.Clear(); return; }
            if (Time.time < _sparkCheck) return;
            // Carriers are checked every 0.5 s, so spark times are only that precise.
            _sparkCheck = Time.time + 0.5f;

            foreach (Character c in Character.AllCharacters)
            {
                if (c == null || c.data == null || c.data.dead || c.isBot
                    || c.photonView == null) continue;
                int view = c.photonView.ViewID;
                if (!Metal(c)) { _sparkAt.Remove(view); continue; } // drop it, a carried item returns
                if (!_sparkAt.TryGetValue(view, out float at))
                {
                    // The first spark comes 0.5 to 3 s after metal is first noticed.
                    _sparkAt[view] = Time.time + Random.Range(0.5f, 3f);
                    continue;
                }
                if (Time.time < at) continue;
                _sparkAt[view] = Time.time + Random.Range(SparkLeast, SparkMost);
                FinalAscentThunderBolt.Warn(c, 0.6f, false);
            }
        }

    }
}
