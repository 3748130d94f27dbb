// Stand-in of UnityEngine.LayerMask (UnityEngine), written from the mod's callers in src/.
// Layer names are a project setting: Unity's built-in ones are known; the host names the game's (StandIn.Host.SetLayerName).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Holds a layer bitmask and maps the 32 layer numbers to names; GetMask sets one bit for each
    /// name it finds and skips unknown names.
    /// </summary>
    [Serializable]
    public struct LayerMask
    {
        private int m_Mask;

        internal static readonly string[] Names = BuildNames();

        private static string[] BuildNames()
        {
            string[] n = new string[32];
            n[0] = "Default";
            n[1] = "TransparentFX";
            n[2] = "Ignore Raycast";
            n[4] = "Water";
            n[5] = "UI";
            return n;
        }

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? string.Empty : string.Empty;

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++)
            {
                if (Names[i] != null && Names[i] == layerName)
                {
                    return i;
                }
            }
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null)
            {
                throw new ArgumentNullException(nameof(layerNames));
            }
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer != -1)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }
}
