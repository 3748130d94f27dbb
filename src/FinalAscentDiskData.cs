/*
 * Typed accessors over the nested values FinalAscentDiskWalk.Value returns, where a record is a
 * Dictionary keyed by field name, a vector is an object array or a byte array, and a number is
 * boxed at whatever width its primitive produced. Each helper indexes one key, then casts or
 * converts. A missing key throws from the dictionary indexer, and a mismatched shape throws from
 * the cast.
 */
using System;
using System.Collections.Generic;

namespace TrueFinalAscent
{
    // The tree's values as they come back
    internal static class FinalAscentDiskData
    {
        internal static Dictionary<string, object> Map(object o, string key)
        {
            return (Dictionary<string, object>)((Dictionary<string, object>)o)[key];
        }

        internal static object[] List(object o, string key)
        {
            return (object[])((Dictionary<string, object>)o)[key];
        }

        /// <summary>
        /// Convert absorbs the boxed width, so a UInt32 field boxed as long still reads through I;
        /// a value outside int range makes Convert throw.
        /// </summary>
        internal static float F(object o, string key) { return Convert.ToSingle(((Dictionary<string, object>)o)[key]); }
        internal static int I(object o, string key) { return Convert.ToInt32(((Dictionary<string, object>)o)[key]); }
        internal static long L(object o, string key) { return Convert.ToInt64(((Dictionary<string, object>)o)[key]); }
        /// <summary>
        /// Accepts a boxed bool or any number, with nonzero counting as true.
        /// </summary>
        internal static bool B(object o, string key) { var v = ((Dictionary<string, object>)o)[key]; return v is bool ? (bool)v : Convert.ToInt32(v) != 0; }
        internal static string S(object o, string key) { return (string)((Dictionary<string, object>)o)[key]; }
        internal static byte[] Bytes(object o, string key) { return (byte[])((Dictionary<string, object>)o)[key]; }

        // A reference reads as two fields - which file it means and which object in that file
        internal static void Ptr(object o, string key, out int file, out long path)
        {
            var p = Map(o, key);
            file = Convert.ToInt32(p["m_FileID"]);
            path = Convert.ToInt64(p["m_PathID"]);
        }

        internal static void Ptr(object p, out int file, out long path)
        {
            // The same read for a reference already taken out of its parent, such as a vector
            // element; file feeds Resolve and path the object table.
            var d = (Dictionary<string, object>)p;
            file = Convert.ToInt32(d["m_FileID"]);
            path = Convert.ToInt64(d["m_PathID"]);
        }
    }
}
