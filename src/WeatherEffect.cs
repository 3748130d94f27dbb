/*
 * Holds a key, a label and a callback taking one boolean.
 */
using System;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    internal sealed class WeatherEffect
    {
        internal string Key;
        internal string Label;
        internal Action<bool> Set;
    }
}
