// The flood's per-frame draw step (FinalAscentFlood): the water medium and the tide's sea life, run from
// Look() each frame the flood is active. Written from the callers' own comments in the FinalAscentFlood*.cs
// pieces; every step keeps its own guards (drawn place, shader, camera, tools).
using UnityEngine;

namespace TrueFinalAscent
{
    internal sealed partial class FinalAscentFlood
    {
        // The medium, whatever water floods: the sheet's waterline split and the motes that ride the camera
        // (Motes stops their emission itself while the camera is mostly dry).
        private void Medium(Camera eye)
        {
            Waterline();
            Motes(eye);
        }

        // The tide's sea life, each frame while the tide is on. SeaHazardsIdle runs the paralysis and own
        // jelly-burn ticks only while the tide is off, so here they run through Eels and FireJelly.
        // Every step is called also when no place is drawn (_drawPlace < 0): their tool asks, grip, paralysis,
        // arc and voice ticks come before their own `_drawPlace` guards, CanyonPlay quiets leftovers, Caves
        // drops its near mouths.
        private void SeaLife(Camera eye)
        {
            if (!_tideOn) return;
            CanyonPlay();
            Caves();
            Critters();     // also the squids (Critters calls Squids)
            Eels();
            ClamSnaps();
            BlueJelly();
            FireJelly();
            // The dolphins queued this frame (ShowDolphin) go out in one instanced draw; the queue is
            // per frame, so it is emptied after the draw.
            DrawDolphins(eye);
            _dolDrawn = 0;
        }
    }
}
