using PEAKLib.Core;
using UnityEngine;

namespace TrueFinalAscent
{
    // A MenuWindow, so Esc, the controller's cancel and pause, and the cursor are all
    // handled by the menu manager.

    internal sealed class FinalAscentWeatherWindow : MenuWindow
    {
        // The menu manager owns the cursor and the closing.
        public override bool openOnStart => false;
        /// <summary>
        /// Opened only on demand. It shows the cursor and blocks player input, and cancel or pause
        /// closes it.
        /// </summary>
        public override bool showCursorWhileOpen => true;
        public override bool blocksPlayerInput => true;
        public override bool closeOnUICancel => true;
        public override bool closeOnPause => true;
        public override bool selectOnOpen => false;
    }
}
