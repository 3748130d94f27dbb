/*
 * Keeps a static registry of Clam records keyed by an integer place, where code can add clams,
 * list a place's clams, look one up by its Find value or drop a whole place. Each record holds
 * shell and lid transforms, a rest rotation, and Open, Wide and Phase values.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static class FinalAscentSnapClams
    {

        internal sealed class Clam
        {
            internal int Find;
            internal Transform Shell;
            internal Transform Lid;
            internal Quaternion Rest;
            internal float Open;
            internal float Wide;
            internal float Phase;
        }

        private static readonly Dictionary<int, List<Clam>> Places = new Dictionary<int, List<Clam>>();

        internal static void Clear(int place) => Places.Remove(place);

        internal static void Add(int place, Clam clam)
        {
            if (!Places.TryGetValue(place, out var list)) Places[place] = list = new List<Clam>();
            list.Add(clam);
        }

        internal static List<Clam> Of(int place) => Places.TryGetValue(place, out var list) ? list : null;

        /// <summary>
        /// Returns null both when the place has no list and when no clam matches; if several match,
        /// the first added wins.
        /// </summary>
        internal static Clam Find(int place, int find)
        {
            var list = Of(place);
            return list?.Find(c => c.Find == find);
        }
    }
}
