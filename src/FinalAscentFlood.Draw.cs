// The flood's per-frame draw step (FinalAscentFlood): the water medium and the tide's sea life, run from
// Look() each frame the flood is active. Written from the callers' own comments in the FinalAscentFlood*.cs
// pieces; every step keeps its own guards (drawn place, shader, camera, tools).
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    internal sealed partial class FinalAscentFlood
    {
        // The medium, whatever water floods. The canyon look goes first: it switches itself off when no
        // canyon is drawn (also when the tide is gone under a weather flood), and Tint reads its state
        // (CanyonShare, the canyon water uniforms). Then the water's colour, the sky's mirror (checked
        // every 2 s by Sky itself), the sheet's waterline split, the under-water sheet and colour filter,
        // the swimmers' wakes (Wakes prunes its own list past 32) and the motes that ride the camera (Motes
        // stops their emission itself while the camera is mostly dry). A dolphin's blessing runs out
        // whatever water the scout is in, and its bubble trails follow the blessed scouts in any water.
        private void Medium(Camera eye)
        {
            CanyonLook();
            Tint();
            Sky(eye);
            Waterline();
            // The sheet shows while under (and for 2.2 s after surfacing); the filter's weight ramps in
            // over the first 0.8 of depth. Both are built elsewhere and may be missing.
            bool sheet = SheetWanted();
            if (_sheet != null && _sheet.activeSelf != sheet) _sheet.SetActive(sheet);
            if (_volume != null) _volume.weight = FilterWeight();
            Wakes();
            Motes(eye);
            SuperSwim();
            if (eye != null) SuperTrails(eye.transform.position);
        }

        // The tide's sea life, each frame while the tide is on. SeaHazardsIdle runs the paralysis and own
        // jelly-burn ticks only while the tide is off, so here they run through Eels and FireJelly.
        // Every step is called also when no place is drawn (_drawPlace < 0): their tool asks, grip, paralysis,
        // arc and voice ticks come before their own `_drawPlace` guards, CanyonPlay quiets leftovers,
        // CanyonOxy turns its giant bubbles off, Caves and Springs drop their near mouths and springs.
        private void SeaLife(Camera eye)
        {
            if (!_tideOn) return;
            CanyonPlay();
            CanyonOxy();
            Caves();
            Springs();
            Critters();     // also the squids (Critters calls Squids)
            Eels();
            ClamSnaps();
            BlueJelly();
            FireJelly();
            // The dolphin tool: only the host (offline, or the master client) summons a dolphin.
            DolphinTool(!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient);
            // The dolphins queued this frame (ShowDolphin) go out in one instanced draw; the queue is
            // per frame, so it is emptied after the draw.
            DrawDolphins(eye);
            _dolDrawn = 0;
        }
    }
}
