using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>What the start camp's supplies were laid with: the camp's print and a line of what it owns.</summary>
    internal sealed class FinalAscentStartSupplies : MonoBehaviour
    {
        /// <summary>The print of the plot the supplies were laid on.</summary>
        internal FinalAscentStartCamp.StartPrint Print;
        /// <summary>What the camp owns, for example "3 bushes and 5 items".</summary>
        internal string Own;
    }
}
