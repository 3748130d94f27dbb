using System;
using System.Reflection;

namespace TrueFinalAscent;

// === TrueFinalAscent: the other mods, reached by name ===
// A cooperating mod's type is looked up by its full name across every loaded assembly,
// so this mod still loads where that mod is missing.
internal static class FinalAscentModProbe
{
    /// <summary>
    /// Returns null when no loaded assembly defines the name. Otherwise the first assembly in load
    /// order wins.
    /// </summary>
    internal static Type Find(string fullName)
    {
        Assembly[] all = AppDomain.CurrentDomain.GetAssemblies();
        foreach (Assembly a in all)
        {
            // GetType with false returns null for a missing type. An exception from one assembly
            // is swallowed so the search goes on.
            try { Type t = a.GetType(fullName, false); if (t != null) return t; }
            catch (Exception) { }
        }
        return null;
    }
}
