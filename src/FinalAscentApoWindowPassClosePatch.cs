/*
 * Harmony postfix on BoardingPass.OnClose that also closes the FinalAscentApoWindow, through
 * CloseWithPass, whenever the boarding pass closes.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TrueFinalAscent;

[HarmonyPatch(typeof(BoardingPass), "OnClose")]
internal static class FinalAscentApoWindowPassClosePatch
{
    private static void Postfix()
    {
        FinalAscentApoWindow.CloseWithPass();
    }
}
