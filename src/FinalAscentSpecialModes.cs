using Photon.Pun;

namespace TrueFinalAscent
{
    /// <summary>
    /// The menu-side face of the Apocalypse special modes: the wall panel toggles through here,
    /// and every combination the mechanics forbid is chosen against — so the panel and the
    /// runner set this "at most one menu special, decreeing the rest" rule once and every
    /// screen merely follows it.
    /// </summary>
    internal static class FinalAscentSpecialModes
    {
        // --- the reads, over each mode's own storage ---

        internal static bool Manual
        {
            get { return FinalAscentApoLevel.ManualWanted; }
        }

        internal static FinalAscentSize.Mode Size
        {
            get { return FinalAscentSize.SpecialChosen; }
        }

        internal static string Perma
        {
            get { return FinalAscentPerma.Chosen; }
        }

        internal static bool Chaos
        {
            get { return FinalAscentChaos.Chosen; }
        }

        internal static bool Rapidfire
        {
            get { return FinalAscentRapidfire.Chosen; }
        }

        // Manual rules out perma, chaos and rapidfire.
        internal static void SetManual(bool on)
        {
            // The conflicting modes are cleared before Manual is set, so the saved setup never
            // holds Manual with any of them. Each setter saves on its own.
            if (on)
            {
                FinalAscentPerma.Chosen = "";
                FinalAscentChaos.Chosen = false;
                FinalAscentRapidfire.Chosen = false;
            }
            FinalAscentApoLevel.ManualWanted = on;
            Settle();
        }

        internal static void SetSize(FinalAscentSize.Mode mode)
        {
            // A Ball Size run has its own rain, so perma cactus rain yields the slot rather
            // than double-raining.
            if (mode == FinalAscentSize.Mode.Ball && FinalAscentPerma.Chosen == "cactusrain")
            {
                FinalAscentPerma.Chosen = "";
            }
            FinalAscentSize.SpecialChosen = mode;
            Settle();
        }

        internal static void SetPerma(string key)
        {
            key = key ?? "";
            // Clearing the perma (an empty key) leaves the other modes as they are.
            if (key.Length > 0)
            {
                FinalAscentApoLevel.ManualWanted = false;
                FinalAscentChaos.Chosen = false;
                FinalAscentRapidfire.Chosen = false;
            }
            // Choosing the cactus rain as perma drops the Ball size instead, the reverse of
            // SetSize.
            if (key == "cactusrain" && FinalAscentSize.SpecialChosen == FinalAscentSize.Mode.Ball)
            {
                FinalAscentSize.SpecialChosen = FinalAscentSize.Mode.None;
            }
            FinalAscentPerma.Chosen = key;
            Settle();
        }

        internal static void SetChaos(bool on)
        {
            // Chaos clears Manual and perma but not rapidfire, so the two can be on together.
            if (on)
            {
                FinalAscentApoLevel.ManualWanted = false;
                FinalAscentPerma.Chosen = "";
            }
            FinalAscentChaos.Chosen = on;
            Settle();
        }

        internal static void SetRapidfire(bool on)
        {
            // Rapidfire leaves chaos alone, mirroring SetChaos.
            if (on)
            {
                FinalAscentApoLevel.ManualWanted = false;
                FinalAscentPerma.Chosen = "";
            }
            FinalAscentRapidfire.Chosen = on;
            Settle();
        }

        // Without a size mode the picks must keep at least one weather on.
        private static void Settle()
        {
            // With a size mode chosen, an all-out pick is left as it is.
            if (Size == FinalAscentSize.Mode.None)
            {
                FinalAscentApoPicks.EnsureOne();
            }
        }

        // --- whether the settings differ from the defaults ---

        internal static bool ChosenModified
        {
            get
            {
                // Only a level below Normal counts as changed. Chaos, rapidfire and the fierce
                // flag are not checked here.
                if (Manual || Size != FinalAscentSize.Mode.None || Perma.Length > 0 || FinalAscentApoLevel.Chosen < ApoLevel.Normal)
                {
                    return true;
                }
                foreach (WeatherEntry e in FinalAscentWeatherBook.All)
                {
                    if (!FinalAscentApoPicks.Wanted(e.Key))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        // What the run actually plays (room copy first, local choice before any room value
        // exists).
        internal static bool ActiveModified
        {
            get
            {
                // BallRun is checked apart from Special, so a Ball run counts even when it is not
                // reported as the special mode.
                if (FinalAscentApoLevel.Manual || FinalAscentSize.Special != FinalAscentSize.Mode.None || FinalAscentSize.BallRun ||
                    FinalAscentPerma.Active || FinalAscentApoLevel.Base < ApoLevel.Normal)
                {
                    return true;
                }
                foreach (WeatherEntry e in FinalAscentWeatherBook.All)
                {
                    if (!FinalAscentApoPicks.Enabled(e.Key))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Every setter saves and logs on its own, so a reset writes the setup several times. The
        /// level goes through Chosen and is clamped.
        /// </summary>
        internal static void Reset()
        {
            FinalAscentApoLevel.ManualWanted = false;
            FinalAscentPerma.Chosen = "";
            FinalAscentPerma.ChosenExtreme = false;
            FinalAscentChaos.Chosen = false;
            FinalAscentRapidfire.Chosen = false;
            FinalAscentSize.SpecialChosen = FinalAscentSize.Mode.None;
            FinalAscentApoPicks.AllOn();
            FinalAscentApoLevel.Chosen = ApoLevel.Normal;
            Plugin.Log.LogInfo("[FinalAscent] Apocalypse settings reset to default.");
        }

        /// <summary>
        /// Settles a settings set into the single shape — at most one menu special, decreeing
        /// the rest — for sets arriving from outside the panel. A no-op when the set is already
        /// in that shape.
        /// </summary>
        internal static void Normalize()
        {
            // The order matters. The Ball/cactus clash goes first, then rapidfire, then Manual,
            // which wins over everything, then perma, which wins over chaos. For example, perma
            // with chaos keeps the perma and drops chaos.
            if (Size == FinalAscentSize.Mode.Ball && Perma == "cactusrain")
            {
                FinalAscentPerma.Chosen = "";
            }
            if (Rapidfire && (Manual || Perma.Length > 0))
            {
                FinalAscentRapidfire.Chosen = false;
            }
            if (Manual)
            {
                // Manual wins outright
                if (Perma.Length > 0 || Chaos)
                {
                    // SetManual runs Settle itself, so returning here skips nothing.
                    SetManual(true);
                    return;
                }
            }
            if (Perma.Length > 0 && Chaos)
            {
                SetPerma(Perma);
                return;
            }
            Settle();
        }
    }
}
