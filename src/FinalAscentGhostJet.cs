using UnityEngine;

namespace TrueFinalAscent
{
    // The ghost vote's Jetpack: the blessing fills a tank, and while it lasts, holding jump in the
    // air lifts the climber. The flame is shown to everyone through FinalAscentGhostJetSync.
    internal static class FinalAscentGhostJet
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>Seconds of thrust a full tank holds.</summary>
        private const float TankSeconds = 8f;
        /// <summary>The upward acceleration while the jet burns.</summary>
        private const float Thrust = 28f;
        /// <summary>How long after leaving the ground the jet may start, so a plain jump stays a jump.</summary>
        private const float AirborneAfter = 0.25f;

        private static float _fuel;
        private static bool _burning;

        /// <summary>Seconds of thrust left.</summary>
        internal static float Fuel => _fuel;

        /// <summary>The blessing: a full tank.</summary>
        internal static void Fill()
        {
            _fuel = TankSeconds;
            Plugin.Log.LogInfo(Tag + " Ghost vote: jetpack filled (" + TankSeconds.ToString("0") + " s).");
        }

        /// <summary>Every frame of the vote's watch: burns while jump is held in the air.</summary>
        internal static void Tick(Character me, bool alive)
        {
            bool burn = alive && _fuel > 0f && me != null && me.data != null && me.input != null
                && !me.data.dead && !me.data.passedOut && !me.data.isGrounded
                && me.data.sinceGrounded >= AirborneAfter && me.input.jumpIsPressed;
            if (burn)
            {
                _fuel = Mathf.Max(0f, _fuel - Time.deltaTime);
                me.AddForce(Vector3.up * Thrust);
            }
            if (burn != _burning)
            {
                _burning = burn;
                if (me != null) FinalAscentGhostJetSync.Send(me, burn);
            }
        }

        /// <summary>A new run or a cleared vote: the tank is empty and the flame out.</summary>
        internal static void Reset()
        {
            _fuel = 0f;
            if (_burning && Character.localCharacter != null) FinalAscentGhostJetSync.Send(Character.localCharacter, false);
            _burning = false;
        }
    }
}
