/*
 * Holds the Apocalypse level and the Manual-mode and autopilot settings, each kept as a local
 * choice and published to the Photon room as custom properties. Readers use the room's copy when
 * it exists with the expected type, and fall back to the local field otherwise. The level that
 * weather rules read is built in three steps: Base (the room or local value, Off while the
 * Apocalypse is inactive), then Shown (moved by the ghost vote's shift), then Level (Nightmare
 * read as Impossible). Setters save the setup and log only on a real change, while the Restore
 * methods set fields without saving.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// The Apocalypse level: how many weather effects play at once. Relaxed 1, Normal 2,
    /// Extreme 3, Impossible 4; Off means the Apocalypse itself is off.
    /// </summary>
    internal static class FinalAscentApoLevel
    {
        private const string Tag = "[FinalAscent]";

        // Network property keys.
        internal const string RoomKey = "APOL";

        // The colour each level is chalked in.
        internal static readonly Color OffColor = FinalAscentUiKit.ChalkDim;
        internal static readonly Color RelaxedColor = new Color(0f, 0.6f, 1f, 1f);
        internal static readonly Color NormalColor = FinalAscentUiKit.Orange;
        internal static readonly Color ExtremeColor = FinalAscentUiKit.Accent;
        // Violet.
        internal static readonly Color ImpossibleColor = new Color(0.72f, 0f, 1f, 1f);

        /// <summary>
        /// A property rather than a field, so each read returns whatever AscentTitle.NightInk holds
        /// at that moment.
        /// </summary>
        internal static Color NightmareColor
        {
            get { return AscentTitle.NightInk; }
        }

        /// <summary>
        /// Manual mode as the run plays it: always false while the Apocalypse is off, otherwise the
        /// room's bool, otherwise the local choice; a room value of another type is ignored, not
        /// read as false.
        /// </summary>
        internal static bool Manual
        {
            get
            {
                if (!FinalAscentApocalypse.Active)
                {
                    return false;
                }
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.CustomProperties != null &&
                    PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(ManualKey, out object v) && v is bool)
                {
                    return (bool)v;
                }
                return _manual;
            }
        }

        // The local choice of Manual mode, saved with the setup.
        internal static bool ManualWanted
        {
            get { return _manual; }
            set
            {
                // An unchanged value returns early, so reassigning the same choice neither writes
                // the setup nor logs.
                if (_manual == value)
                {
                    return;
                }
                _manual = value;
                FinalAscentSetupMemory.Save();
                Plugin.Log.LogInfo($"{Tag} Manual mode {(value ? "ON" : "OFF")} chosen.");
            }
        }

        internal static ApoLevel Chosen
        {
            get { return _chosen; }
            set
            {
                // Clamping keeps Chosen within Relaxed..Nightmare, so it can never hold Off; a
                // cast value past Nightmare is stored as Nightmare.
                ApoLevel next = Clamp((int)value);
                if (next == _chosen)
                {
                    return;
                }
                _chosen = next;
                FinalAscentSetupMemory.Save();
                Plugin.Log.LogInfo($"{Tag} Apocalypse level chosen: {next}.");
            }
        }

        internal static void Restore(int raw)
        {
            // Loads a saved value without saving it again or logging, but still clamps it, so a
            // stray saved number lands in range.
            _chosen = Clamp(raw);
        }

        private static ApoLevel Clamp(int raw)
        {
            int v = Mathf.Clamp(raw, (int)ApoLevel.Relaxed, (int)ApoLevel.Nightmare);
            return (ApoLevel)v;
        }

        internal const string ManualKey = "APOM";

        private static bool _manual;
        private static ApoLevel _chosen = ApoLevel.Normal;
        internal const string AutoKey = "APOMA";   // whether autopilot is on

        internal const string AutoRestKey = "APOMR"; // rest phase in seconds

        // User value is 5-300 sec, default 60
        private static float _autoRest = 60f;
        internal const float AutoRestLeast = 5f;
        internal const float AutoRestMost = 300f;
        private const float AutoRestDefault = 60f;

        private static bool _auto;
        internal static bool AutoManual
        {
            get
            {
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.CustomProperties != null &&
                    PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(AutoKey, out object v) && v is bool)
                {
                    return (bool)v;
                }
                return _auto;
            }
        }

        internal static float AutoRest
        {
            get
            {
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.CustomProperties != null &&
                    PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(AutoRestKey, out object v) && v is float)
                {
                    // A room value is clamped again on read because it comes from another client;
                    // a published 1000 reads as 300, and a value stored as a non-float type is
                    // ignored in favour of the local field.
                    return Mathf.Clamp((float)v, AutoRestLeast, AutoRestMost);
                }
                return _autoRest;
            }
        }

        /// <summary>
        /// Local fields change first and then both keys go out in one property set, so other
        /// clients see the on flag and the rest time as a pair; outside a room only the local copy
        /// changes. SetAuto(true, 2) stores a rest of 5.
        /// </summary>
        internal static void SetAuto(bool on, float rest)
        {
            bool prevOn = _auto;
            float prevRest = _autoRest;
            _auto = on;
            _autoRest = Mathf.Clamp(rest, AutoRestLeast, AutoRestMost);
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
            {
                Room room = PhotonNetwork.CurrentRoom;
                Hashtable props = new Hashtable();
                props.Add(AutoKey, _auto);
                props.Add(AutoRestKey, _autoRest);
                room.SetCustomProperties(props, null, null);
            }
            // Logs only when something changed; the rest times are compared with
            // Mathf.Approximately rather than exact equality.
            if (prevOn != _auto || !Mathf.Approximately(prevRest, _autoRest))
            {
                Plugin.Log.LogInfo($"{Tag} Manual mode: autopilot {(_auto ? "ON" : "OFF")}, rest phase {_autoRest:0} s.");
            }
        }

        internal static void RestoreManual(bool on)
        {
            _manual = on;
        }

        /// <summary>
        /// The level every weather rule reads: the shown level, with Nightmare playing by
        /// Impossible's rules.
        /// </summary>
        internal static ApoLevel Level
        {
            get { return Rules(Shown); }
        }

        // The base level moved by the ghost vote's shift, clamped to what the level allows.
        internal static ApoLevel Shown
        {
            get
            {
                ApoLevel b = Base;
                int shift = FinalAscentGhostVote.Shift;
                // Off and a zero shift pass through unchanged, so the ghost vote can never switch
                // the Apocalypse on.
                if (b == ApoLevel.Off || shift == 0)
                {
                    return b;
                }
                // Only a Nightmare base may stay at Nightmare; any other base tops out at
                // Impossible. For example, Extreme with a shift of +3 shows Impossible, and
                // Relaxed with a shift of -1 stays Relaxed.
                int ceiling = b == ApoLevel.Nightmare ? (int)ApoLevel.Nightmare : (int)ApoLevel.Impossible;
                return (ApoLevel)Mathf.Clamp((int)b + shift, (int)ApoLevel.Relaxed, ceiling);
            }
        }

        // Nightmare plays by Impossible's rules.
        internal static ApoLevel Rules(ApoLevel level)
        {
            return level == ApoLevel.Nightmare ? ApoLevel.Impossible : level;
        }

        // Raw level, ignoring Manual.
        internal static ApoLevel Base
        {
            get
            {
                if (!FinalAscentApocalypse.Active)
                {
                    return ApoLevel.Off;
                }
                if (!FromRoom(out int v))
                {
                    return _chosen;
                }
                // The room value is clamped as well, so a published number can never produce Off
                // or a level past Nightmare.
                return Clamp(v);
            }
        }

        internal static bool Relaxed
        {
            get { return Level == ApoLevel.Relaxed; }
        }

        internal static bool Extreme
        {
            get { return Level == ApoLevel.Extreme; }
        }

        internal static bool Impossible
        {
            get { return Level == ApoLevel.Impossible; }
        }

        /// <summary>
        /// Reads Shown rather than Level, because Level maps Nightmare to Impossible and would
        /// never equal it. For the same reason, Impossible above is also true during Nightmare.
        /// </summary>
        internal static bool Nightmare
        {
            get { return Shown == ApoLevel.Nightmare; }
        }

        // The base level, ignoring the shift.
        internal static bool NightmareRun
        {
            // Stays true even when the ghost vote has shifted the shown level down.
            get { return Base == ApoLevel.Nightmare; }
        }

        internal static bool AtLeast(ApoLevel level)
        {
            ApoLevel l = Level;
            // Off is excluded explicitly, and because Level is used, a Nightmare run answers like
            // Impossible.
            return l != ApoLevel.Off && l >= level;
        }

        // Nothing in the room means no value.
        internal static bool FromRoom(out int value)
        {
            // The value is 0 on every false return.
            value = 0;
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || PhotonNetwork.CurrentRoom.CustomProperties == null)
            {
                return false;
            }
            // Only an int is accepted; a value of another type counts as no value.
            if (!PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out object v) || !(v is int))
            {
                return false;
            }
            value = (int)v;
            return true;
        }

        internal static void Publish()
        {
            // The autopilot is reset locally even when the client is not in a room. In a room, the
            // level, Manual flag, autopilot-off and default rest are then pushed together.
            _auto = false;
            _autoRest = AutoRestDefault;
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
            {
                return;
            }
            Room room = PhotonNetwork.CurrentRoom;
            Hashtable props = new Hashtable();
            props.Add(RoomKey, (int)_chosen);
            props.Add(ManualKey, _manual);
            props.Add(AutoKey, false);
            props.Add(AutoRestKey, _autoRest);
            room.SetCustomProperties(props, null, null);
        }

        /// <summary>Moves the run to another level live and publishes it to the room.</summary>
        internal static void Switch(ApoLevel level)
        {
            // Going through Chosen applies clamping, saving and logging. Only the level key is
            // published, so the Manual and autopilot keys in the room keep their values.
            Chosen = level;
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
            {
                Room room = PhotonNetwork.CurrentRoom;
                Hashtable props = new Hashtable();
                props.Add(RoomKey, (int)_chosen);
                room.SetCustomProperties(props, null, null);
            }
            Plugin.Log.LogInfo($"{Tag} Apocalypse level switched during the run: {level}.");
        }

        internal static Color ColorOf(ApoLevel level)
        {
            switch (level)
            {
                case ApoLevel.Relaxed: return RelaxedColor;
                case ApoLevel.Normal: return NormalColor;
                case ApoLevel.Extreme: return ExtremeColor;
                case ApoLevel.Impossible: return ImpossibleColor;
                case ApoLevel.Nightmare: return NightmareColor;
                // Covers Off and any value not listed above.
                default: return OffColor;
            }
        }

        // Nightmare's ink changes over time; every other level keeps its colour.
        internal static Color InkNow(ApoLevel level)
        {
            return level == ApoLevel.Nightmare ? AscentTitle.NightNow() : ColorOf(level);
        }

        // Normal chalks in the theme ink; every other level in its own colour.
        internal static Color InkOf(ApoLevel level)
        {
            return level == ApoLevel.Normal ? FinalAscentUiKit.Ink : ColorOf(level);
        }

        internal static string TitleOf(ApoLevel level)
        {
            switch (level)
            {
                case ApoLevel.Relaxed: return FinalAscentText.Get("apo.level.relaxed");
                case ApoLevel.Normal: return FinalAscentText.Get("apo.level.normal");
                case ApoLevel.Extreme: return FinalAscentText.Get("apo.level.extreme");
                case ApoLevel.Impossible: return FinalAscentText.Get("apo.level.impossible");
                case ApoLevel.Nightmare: return FinalAscentText.Get("apo.level.nightmare");
                default: return FinalAscentText.Get("apo.level.off");
            }
        }
    }
}
