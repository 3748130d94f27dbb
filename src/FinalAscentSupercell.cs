using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrueFinalAscent
{
    // Thunderstorm, the ball lightning form. It is available ONLY under an EXTREME
    // thunderstorm (FinalAscentWeather.RunsExtreme("thunder")). In every other
    // state the feature is compiled in but inert.
    //
    //   * the ball: a sphere with an additive glow shell, a point light and small
    //     arcs fizzing over it, hovering about 1.1 m above the ground.
    //   * BORN: the master spawns up to 4 at a time, one every 12 to 24 s, 25 to 40 m
    //     from a random living scout and never within 25 m of anyone. Each stands
    //     40 to 60 s, fading in over 2 s and out over 3 s.
    //   * SHARED: the balls travel in a room property, and every client rebuilds and
    //     moves them from the same record on its own clock.
    //   * it DRIFTS on a slow sway plus a steady glide along its heading.
    //   * DISCHARGE: walking into one strikes you (FinalAscentThunder.Zap) and tells
    //     the others that it popped.
    //   * CHAIN: a shock arcs to characters within 4 m, for up to 3 hops.
    //   * METAL: carried metal is pulled harder, raises the aim while under the sky,
    //     bends spots toward its carrier, and sparks now and then.
    internal sealed partial class FinalAscentSupercell : MonoBehaviour
    {
        // =============================================== tag and tuning
        // All distances in METRES; Units() converts them to world units.

        private const string Tag = "[FinalAscent]";

        // BALL LIGHTNING. A luminous sphere that forms 25 to 40 m from a scout,
        // hovers just above the ground, drifts on the wind and discharges on contact.
        private const string BallKey = "APXETB"; // the room property that carries the balls
        /// <summary>
        /// The first birth is scheduled 4 to 8 s after the feature turns on; later births use
        /// BallLeast to BallMost instead.
        /// </summary>
        private const float BallFirstLeast = 4f;             // first one, no sooner than this
        private const float BallFirstMost = 8f;              // ... nor later than this at once
        /// <summary>
        /// When the cap is full or no spot is found, Roll tries again after 3 s instead of waiting
        /// this long.
        /// </summary>
        private const float BallLeast = 12f, BallMost = 24f; // between one and the next
        private const int BallCount = 4;                     // at most this many at once
        private const float LifeLeast = 40f, LifeMost = 60f; // held before it fades, seconds
        /// <summary>
        /// SpawnNear is also the hum's reach, so a ball that has just formed is at the edge of
        /// hearing.
        /// </summary>
        private const float SpawnNear = 25f, SpawnFar = 40f; // formation ring, metres out
        private const float HeadingJitter = 0.5f;            // jitter on its heading, radians
        private const float Sway = 7f;                       // lateral wander, metres
        /// <summary>
        /// A period of 2π/0.1 is about 63 s, and 2π/0.2 is about 31 s. A ball that lives 40 to 60 s
        /// therefore sways through roughly one to two swings.
        /// </summary>
        private const float SwayLeast = 0.1f, SwayMost = 0.2f; // its frequency, radians/second
        /// <summary>
        /// Over a 60 s life this glide alone carries the ball 36 m from where it formed.
        /// </summary>
        private const float Drift = 0.6f;                    // steady glide along its heading, m/s
        private const float Hover = 1.1f;                    // above the ground, metres
        private const float Climb = 6f;                      // its settle toward that height, m/s
        /// <summary>
        /// The distance is measured from both the character's centre and a point 0.8 m lower.
        /// </summary>
        private const float Touch = 1.5f;                    // closest approach before it pops, metres
        private const float BallShare = 0.75f;               // the strike it delivers (75%)
        private const float BallFreeze = 4f;                 // passed to the strike with the share
        /// <summary>
        /// Brightness is min(age/2, 1) × min((Life − age)/3, 1). With Life 50, it is 0.5 at age 1 s
        /// and 0.5 again at age 48.5 s.
        /// </summary>
        private const float FadeIn = 2f, FadeOut = 3f;       // fade in / out, so you can see it go

        /// <summary>
        /// This is applied once, however many carriers there are, and the aim is capped at 1.
        /// </summary>
        private const float MetalAim = 0.15f;        // added to the aim while a metal carrier is under the sky

        private sealed class Ball
        {
            // What the master decides about one sphere. The fields up to Heading travel
            // in the room property, so two clients with the same record draw the same ball.
            public int Id;           // random, chosen by the master
            /// <summary>
            /// Every client feeds this to System.Random, so the wander is identical only while it
            /// arrives unchanged.
            /// </summary>
            public int Seed;         // drives its wander
            public Vector3 Origin;   // where it formed
            /// <summary>
            /// Start uses the shared weather clock, so the age is the same on every client without
            /// sending positions.
            /// </summary>
            public double Start;     // when, on FinalAscentWeatherCycle.Raw()
            public float Life;       // seconds it will hold before it dissipates

            // Heading is broadcast too; the rest here every client derives alike
            // from Seed and Heading.
            public float Heading;    // radians, its drift direction
            public float W1, W2;     // the two lateral wander frequencies
            public float P1, P2;     // their starting phases
            /// <summary>
            /// This must agree with Atan2(z, x) in Roll: cos goes on x and sin on z.
            /// </summary>
            public Vector3 Way;      // the drift direction it is given at birth

            public Vector3 At;       // where it is NOW
            /// <summary>
            /// NaN means not yet placed. The first Move starts it at Origin.y. This height is local
            /// and is never sent.
            /// </summary>
            public float Y = float.NaN; // its current height, settling toward the hover height

            // The drawing. All of it can be thrown away and rebuilt by Build().
            public GameObject Look;
            public Light Lamp;
            public Transform Core;
            public SpriteRenderer Halo;
            public LineRenderer[] Arcs;
            public float NextArc;
            public AudioSource Hum;
        }

        private readonly List<Ball> _balls = new List<Ball>();
        /// <summary>
        /// This set is cleared only when the feature turns off, so an id popped during a storm is
        /// never redrawn in that storm.
        /// </summary>
        private readonly HashSet<int> _popped = new HashSet<int>(); // popped ids, never drawn again
        /// <summary>
        /// An empty string means no balls. Read skips the rebuild while the room value matches this
        /// one.
        /// </summary>
        private string _roomSeen = "";                              // what the table last read as
        /// <summary>
        /// NaN means no birth is scheduled yet. Roll replaces it with the early first birth.
        /// </summary>
        private double _nextBall = double.NaN;                      // the master's next birth

        /// <summary>
        /// This is kept from the previous frame, so a client that has just become master reads the
        /// room exactly once.
        /// </summary>
        private bool _wasMaster;
        /// <summary>
        /// This is true once the property holds a record this client owns, either written or
        /// inherited. It is what makes turning off clear the property.
        /// </summary>
        private bool _wroteAny;

        private static FinalAscentSupercell _instance;

        private static readonly Color CoreInk = new Color(0.85f, 0.93f, 1f, 1f);
        private static readonly Color HaloInk = new Color(0.45f, 0.7f, 1f, 0.8f);
        private static readonly Color ArcInk = new Color(0.7f, 0.86f, 1f, 0.9f);

        private const float CoreSize = 0.6f;  // the luminous sphere, metres across
        private const float HaloSize = 3.2f;  // the soft glow behind it, metres across
        private const float LampPower = 4f;   // its point light, at full brightness
        private const float LampReach = 12f;  // how far that light carries, metres

        private static Material _core;        // the sphere's own material, made once
        private static Mesh _coreMesh;        // the sphere with every vertex at full brightness
        private static Sprite _halo;          // the glow, made once
        /// <summary>
        /// Outside a room this client counts as master, so offline play spawns balls locally and
        /// publishes nothing.
        /// </summary>
        private static bool Master => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

        internal static bool On => FinalAscentWeather.RunsExtreme("thunder");

        /// <summary>
        /// This converts metres to world units by dividing by the game's unitsToMeters.
        /// </summary>
        private static float Units(float meters) => meters / CharacterStats.unitsToMeters;

        /// <summary>
        /// Creates the host, once.
        /// </summary>
        internal static void Install()
        {
            // Repeated calls are harmless: the host and the event listener are created only the
            // first time.
            if (_instance != null) return;
            GameObject go = new GameObject("FA_Supercell");
            Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<FinalAscentSupercell>();
            // The listener is registered only here, behind the guard above, so pop and arc events
            // are never handled twice.
            PhotonNetwork.AddCallbackTarget(new Ear());
        }

        // ========================================================== the ball, its life

        // Each frame: the metal sparks, the balls, and the short-lived arcs.
        private void Update()
        {
            // Leaving play counts the same as the storm ending: balls are dropped and sparks
            // reset.
            bool on = On && FinalAscentPlace.InPlay();
            Sparkle(on);
            Balls(on);
            // This ticks even while the feature is off, so arcs already drawn still fade and
            // destroy themselves.
            Arcs.Tick();
        }
    }
}
