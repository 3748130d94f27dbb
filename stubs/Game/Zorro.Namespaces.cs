// Stand-in of the game's Zorro.Settings and Zorro.Core.CLI namespaces (Assembly-CSharp), written from the mod's callers in src/.
// The mod imports both namespaces but names none of their types; one type each keeps the imports valid.
using System;

namespace Zorro.Settings
{
    public abstract class Setting
    {
    }
}

namespace Zorro.Core.CLI
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ConsoleCommandAttribute : Attribute
    {
    }
}
