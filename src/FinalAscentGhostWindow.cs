/*
 * Defines a menu window whose settings are all fixed to constants: it starts closed, shows the
 * cursor and blocks player input while open, closes on cancel or pause, and selects nothing on
 * open.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Realtime;
using PEAKLib.Core;
using PEAKLib.Items;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace TrueFinalAscent
{
    /// <summary>
    /// Sealed and stateless, so its behaviour can't change at runtime.
    /// </summary>
    internal sealed class FinalAscentGhostWindow : MenuWindow
    {
        public override bool openOnStart => false;
        public override bool showCursorWhileOpen => true;
        public override bool blocksPlayerInput => true;
        public override bool closeOnUICancel => true;
        public override bool closeOnPause => true;
        public override bool selectOnOpen => false;
    }
}
