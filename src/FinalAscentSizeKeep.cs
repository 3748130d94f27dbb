/*
 * Caches one float array per object, read once through the caller's delegate and held only as long
 * as the object lives. Each type argument gets its own table and flag, and Known skips the table
 * lookup entirely until Of has stored something.
 */
using System;
using System.Runtime.CompilerServices;

namespace TrueFinalAscent
{
    internal static class FinalAscentSizeKeep<T> where T : class
    {
        private static bool _any;
        private static readonly ConditionalWeakTable<T, float[]> _base = new ConditionalWeakTable<T, float[]>();

        internal static bool Known(T owner, out float[] values)
        {
            if (!_any)
            {
                values = null;
                return false;
            }
            return _base.TryGetValue(owner, out values);
        }

        internal static float[] Of(T owner, Func<T, float[]> read)
        {
            float[] values;
            if (_base.TryGetValue(owner, out values))
            {
                return values;
            }
            values = read(owner);
            _base.Add(owner, values);
            _any = true;
            return values;
        }
    }
}
