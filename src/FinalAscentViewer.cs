using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    // The character whose view counts: the one being watched while spectating,
    // otherwise the local one.
    internal static class FinalAscentViewer
    {
        internal static Character Viewer
        {
            get
            {
                Character o = Character.observedCharacter;
                // Spectating takes priority. The result is null when neither character exists.
                return o != null ? o : Character.localCharacter;
            }
        }

        internal static Vector3 Ear
        {
            get
            {
                // The camera comes first, so the ear follows the view, including while spectating.
                // Vector3.zero is returned when there is neither a camera nor a character.
                if (MainCamera.instance != null) return MainCamera.instance.transform.position;
                Character v = Viewer;
                return v != null ? v.Center : Vector3.zero;
            }
        }
    }
}
