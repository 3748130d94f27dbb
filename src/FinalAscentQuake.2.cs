/*
 * Runs an earthquake that every client plays out in step. On the master client, a countdown in
 * Update chooses when the next quake comes. It then broadcasts the warning length, the duration
 * and a random seed, and each client's FinalAscentQuakeSync passes them to Strike. Herald resets
 * the timers and starts the looped rumble, and Coming raises its volume and the camera shake until
 * Burst plays the impact. Burst then works out who is spared or braced, knocks the rest down,
 * shoves them one physics step later and drops the local player's items. One persistent instance
 * owns the timers and audio sources, and the static spared sets are rebuilt at every burst.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    /// <summary>
    /// Earthquake - the host decides when a quake comes and RPCs it with a seed (FinalAscentQuakeSync, attached to every
    /// character's view by FinalAscentQuakeAttach). Everyone then shakes together for a few seconds, with "Au_Earth_Rumble"
    /// under it and a shove in a random direction at the moment the quake breaks.
    ///
    /// The shove is one-shot and spares:
    ///  - anyone underwater or with Harm off (FinalAscentWeatherApi.Spares),
    ///  - anyone more than 3 m above the ground or gliding,
    ///  - anyone crouching on ground with solid ground or wall around them on most sides - on Impossible they are still
    ///    knocked down, only not thrown.
    /// The rumble warns first - 7 s; 4 s on Extreme and Impossible, none on Nightmare. The shove is doubled on Extreme, tripled
    /// on Impossible and four times on Nightmare; the held item is dropped, and on Impossible the pockets are scattered too.
    /// </summary>
    internal sealed class FinalAscentQuake : MonoBehaviour
    {
        /// <summary>
        /// Key names this hazard in every FinalAscentWeatherApi lookup: its level, the "warn",
        /// "shove" and "calm" settings, muting and Mark.
        /// </summary>
        internal const string Key = "quake";
        private const string Tag = "[FinalAscent]";
        // The quake's own length.
        private const float Seconds = 5f;
        // Warning unless Nightmare - see WarnOfLevel.
        private const float Warn = 7f;
        private const float WarnExtreme = 4f;
        private const float WarnImpossible = 4f;
        private const float ShoveExtreme = 2f, ShoveImpossible = 3f, ShoveNightmare = 4f;
        // The rumble before it breaks.
        private const float WarnShake = 4.5f;
        private const float WarnPace = 8.0f;
        private const float WarnTick = 0.25f;
        private const float WarnVolume = 0.4f;
        // The quake itself - the impact, then the rumble under it.
        private const float Rumble = 15f;
        private const float RumblePace = 13f;
        // One sharp hit at the exact moment it breaks.
        private const float Jolt = 34f;
        private const float JoltSeconds = 0.4f;
        private const float JoltPace = 22f;
        // The shove on each exposed character - hip taken up and along, feet swept up, head pulled back, so a standing one
        // is pitched over, not stepped through.
        private const float HipShove = 1200f;
        private const float HipLift = 900f;
        private const float FootShove = 350f;
        private const float HeadShove = 350f;
        // The rumble's pitch during the warning and during the quake.
        private const float WarnPitch = 1.0f;
        private const float QuakePitch = 0.7f;
        // The impact's own note.
        private const float BangPitch = 1.5f;
        private const float BangVolume = 1.0f;
        // How long the impact's note is held at full volume, and how long it takes to fade out.
        private const float BangHold = 0.35f;
        private const float BangFade = 2f;
        // Quiet between quakes.
        private const float CalmLeast = 20f;
        private const float CalmMost = 40f;
        private const float Volume = 1.0f;
        // How far above ground counts as airborne, and the sweep that finds a brace around a crouching character.
        private const float Aloft = 3f;
        private const int BraceRays = 8;
        private const float BraceReach = 1f;
        private const float BraceDepth = 1.2f;
        private const int BraceHits = 6;

        /// <summary>
        /// _wait is the master's countdown to the next broadcast. Herald raises it on every client,
        /// so whichever client is master next also waits out the current quake.
        /// </summary>
        private float _wait;
        /// <summary>
        /// _warnLeft counts the warning down, _warnFull keeps its length for the volume ramp, and
        /// _warnClock spaces the shake pulses WarnTick apart.
        /// </summary>
        private float _warnLeft, _warnFull, _warnClock;
        private float _quakeFor;
        /// <summary>
        /// _left counts the quake down and _full keeps its length for the fade in Fade; while _left
        /// is zero no quake is sounding.
        /// </summary>
        private float _left, _full;
        /// <summary>
        /// The seed comes from the RPC, so it is the same on every client; Spin mixes it with each
        /// character's ID.
        /// </summary>
        private int _seed;
        // The impact's own note, on its own source so it is not cut off by the rumble.
        private float _bangLeft;
        private AudioSource _voice;
        private AudioSource _bang;
        /// <summary>
        /// Created lazily by Wake and kept across scene loads; it is the one object holding the
        /// timers and AudioSources.
        /// </summary>
        private static FinalAscentQuake _instance;
        private static AudioClip _clip;
        /// <summary>
        /// _best is true only when _clip is the first wish, and only then does Clip stop searching;
        /// _warned limits the missing-clip warning to one log line.
        /// </summary>
        private static bool _best = false, _warned;
        // Those spared the quake entirely, and those braced on Impossible - knocked down, but not thrown.
        private static readonly HashSet<Character> Spared = new HashSet<Character>(), Steady = new HashSet<Character>();
        private bool _on;
        // The player's pockets, in the order they are scattered.
        private static readonly byte[] Pockets = { 2, 1, 0, 250 };
        /// <summary>
        /// Reused buffer of filled, droppable pockets, cleared at the start of every Scatter.
        /// </summary>
        private static readonly List<byte> Filled = new List<byte>();
        // The rumble, then its fallbacks.
        private static readonly string[] Wishes = { "Au_Earth_Rumble", "Au_RumbleLoop", "Rumble" };

        /// <summary>
        /// Creates the object at most once, so Run and Strike can both call it freely.
        /// </summary>
        private static void Wake()
        {
            if (_instance != null) return;
            GameObject o = new GameObject("FA_Quake");
            Object.DontDestroyOnLoad(o);
            _instance = o.AddComponent<FinalAscentQuake>();
        }

        /// <summary>
        /// Turning on makes the master broadcast its first quake about one second later. Turning
        /// off with no instance does nothing; otherwise it silences any running quake but keeps the
        /// object.
        /// </summary>
        internal static void Run(bool on)
        {
            if (on) Wake();
            if (_instance == null) return;
            _instance._on = on;
            if (on)
            {
                _instance._wait = 1f;
                Plugin.Log.LogInfo($"{Tag} Earthquake level {FinalAscentWeatherApi.Level(Key)}: warning {WarnNow():0.#} s, " + (Throws() ? $"throw x{ShoveNow():0.##}" : "fall only, no throw") + ".");
            }
            else _instance.Hush();
        }

        /// <summary>
        /// WarnOfLevel's value is what F receives alongside the "warn" setting.
        /// </summary>
        private static float WarnNow()
        {
            return FinalAscentWeatherApi.F(Key, "warn", WarnOfLevel());
        }

        private static float WarnOfLevel()
        {
            // Nightmare is checked before the level, so it gives no warning whatever Level
            // returns; Extreme and Impossible give 4 s and anything else 7 s.
            if (FinalAscentWeatherApi.Nightmare(Key)) return 0f;
            switch (FinalAscentWeatherApi.Level(Key))
            {
                case ApoLevel.Extreme:
                case ApoLevel.Impossible: return WarnExtreme;
                default: return Warn;
            }
        }

        // Throws unless the level is relaxed - only an explicit "shove" overrides it.
        private static bool Throws()
        {
            // Without an explicit "shove", relaxed levels never throw. With one, a value of 0 or
            // less turns throwing off and any positive value turns it on, even on relaxed levels.
            if (!FinalAscentWeatherApi.Has(Key, "shove")) return !FinalAscentWeatherApi.Relaxed(Key);
            return ShoveNow() > 0f;
        }

        private static float ShoveNow()
        {
            return FinalAscentWeatherApi.F(Key, "shove", ShoveOfLevel());
        }

        /// <summary>
        /// A multiplier on all four impulses in Toss; on Impossible the hip gets 1200 × 3 = 3600
        /// along the direction and 900 × 3 = 2700 upward.
        /// </summary>
        private static float ShoveOfLevel()
        {
            if (FinalAscentWeatherApi.Nightmare(Key)) return ShoveNightmare;
            switch (FinalAscentWeatherApi.Level(Key))
            {
                case ApoLevel.Extreme: return ShoveExtreme;
                case ApoLevel.Impossible: return ShoveImpossible;
                default: return 1f;
            }
        }

        // The quiet between quakes - with "calm" set, between it and twice it.
        private static float CalmLeastNow { get { return FinalAscentWeatherApi.F(Key, "calm", CalmLeast); } }
        /// <summary>
        /// With "calm" at 30 the quiet lasts 30 to 60 s; without it, 20 to 40 s.
        /// </summary>
        private static float CalmMostNow { get { return FinalAscentWeatherApi.Has(Key, "calm") ? 2f * CalmLeastNow : CalmMost; } }

        /// <summary>
        /// Boom and Coming or Fade run on every client whether or not _on is set, because the quake
        /// itself arrives by RPC; only the scheduling below is restricted.
        /// </summary>
        private void Update()
        {
            Boom();
            if (_warnLeft > 0f) Coming();
            else Fade();
            // Only the master client schedules, and not while FinalAscentWeatherCalm.Now holds;
            // returning here freezes the countdown where it is.
            if (!_on || !PhotonNetwork.IsMasterClient || FinalAscentWeatherCalm.Now) return;

            _wait -= Time.deltaTime;
            if (_wait > 0f) return;
            Character me = Character.localCharacter;
            // Without a local character view to send from, it retries in one second.
            if (me == null || me.refs == null || me.refs.view == null) { _wait = 1f; return; }

            float warn = WarnNow();
            // The next quake is counted from this broadcast: a 7 s warning, a 5 s quake and 20 to
            // 40 s of calm put the next RPC 32 to 52 s away.
            _wait = warn + Seconds + Random.Range(CalmLeastNow, CalmMostNow);
            // RpcTarget.All includes the sender, so the master runs Strike through the same path
            // as everyone else; the seed is drawn once here and shared.
            me.refs.view.RPC("RPC_FinalAscentQuake", RpcTarget.All, warn, Seconds, Random.Range(int.MinValue, int.MaxValue));
        }

        /// <summary>
        /// Strike does not check _on, and Wake builds the instance even on a client where the
        /// hazard was never turned on.
        /// </summary>
        internal static void Strike(float warn, float seconds, int seed)
        {
            // The encore does not break it.
            if (FinalAscentWeatherEncore.Showing) return;
            Wake();
            if (_instance == null) return;
            _instance.Herald(warn, seconds, seed);
        }

        /// <summary>
        /// A new RPC restarts everything: a quake that arrives during another one ends the first
        /// one's fade and restarts the rumble from the start.
        /// </summary>
        private void Herald(float warn, float seconds, int seed)
        {
            // The clock waits at least the warning, the quake and the least calm after it.
            _wait = Mathf.Max(_wait, warn + seconds + CalmLeastNow);
            _seed = seed;
            // A duration of zero or less becomes 0.1 s, so Fade divides by a positive _full; a
            // negative warning becomes 0, which sends it straight to Burst below.
            _quakeFor = Mathf.Max(seconds, 0.1f);
            _warnFull = Mathf.Max(warn, 0f);
            _warnLeft = _warnFull;
            _warnClock = 0f;
            _left = 0f;
            // Roar is given the warning and the quake together so a short clip loops across both;
            // it starts silent and Coming raises it.
            Roar(_warnFull + _quakeFor);
            // Nightmare has no warning - the crack and the quake land at once.
            if (_warnLeft <= 0f) Burst();
        }

        // The rumble before the ground goes, louder as it nears - nothing thrown until the quake itself.
        private void Coming()
        {
            _warnLeft -= Time.deltaTime;
            // t runs from 0 to 1 across the warning; with 7 s and 3.5 s left, t = 0.5, giving
            // volume 0.2 and shake strength 2.25.
            float t = _warnFull > 0f ? 1f - Mathf.Clamp01(_warnLeft / _warnFull) : 1f;
            if (_voice != null) _voice.volume = WarnVolume * t;
            _warnClock -= Time.deltaTime;
            // Herald sets the clock to 0, so the first pulse fires on the first frame, then every
            // 0.25 s.
            if (_warnClock <= 0f)
            {
                _warnClock = WarnTick;
                GamefeelHandler gf = GamefeelHandler.instance;
                if (gf != null) gf.AddPerlinShake(WarnShake * t, WarnVolume, WarnPace);
            }
            if (_warnLeft <= 0f) Burst();
        }

        /// <summary>
        /// Order matters: Spare fills Spared and Steady before Floor, Toss and Empty read them, and
        /// Floor's fall comes before the delayed shove.
        /// </summary>
        private void Burst()
        {
            _warnLeft = 0f;
            _full = Mathf.Max(_quakeFor, 0.1f);
            _left = _full;
            GamefeelHandler gf = GamefeelHandler.instance;
            // The sharp impact first, then the rumble under it.
            if (gf != null)
            {
                gf.AddPerlinShake(Jolt, JoltSeconds, JoltPace);
                // The jolt is strong and lasts 0.4 s; the rumble under it lasts the whole quake.
                gf.AddPerlinShake(Rumble, _full, RumblePace);
            }
            // Switches from the warning's pitch and ramp to full volume; Fade then lowers it in a
            // straight line.
            if (_voice != null) { _voice.pitch = QuakePitch; _voice.volume = Volume; }
            Bang();
            Spare();
            Floor(_full);
            // The shove waits one physics step, after the fall has put the ragdoll down.
            if (Throws()) StartCoroutine(Thrown());
            // Empty acts only for the local player, so each client drops its own items and the
            // drop RPCs carry it to the others.
            Empty();
        }

        private IEnumerator Thrown()
        {
            yield return new WaitForFixedUpdate();
            Toss();
        }

        // The impact's own note, pitched up over the rumble.
        private void Bang()
        {
            // A muted quake skips the impact. The source is built on first use and reused, as 2D,
            // not looping, and routed through FinalAscentLarder's bus.
            if (FinalAscentWeatherApi.Muted(Key)) return;
            AudioClip clip = Clip();
            if (clip == null) return;
            if (_bang == null)
            {
                _bang = gameObject.AddComponent<AudioSource>();
                _bang.spatialBlend = 0f;
                _bang.loop = false;
                _bang.outputAudioMixerGroup = FinalAscentLarder.Bus();
            }
            _bang.clip = clip;
            _bang.pitch = BangPitch;
            _bang.volume = BangVolume;
            _bang.time = 0f;
            _bang.Play();
            // 2.35 s in all: Boom's ratio stays above 1 for the first 0.35 s, so the volume is
            // clamped to full, then falls linearly; with 1 s left the volume is 0.5.
            _bangLeft = BangFade + BangHold;
        }

        // Holds the impact's own note briefly, then fades it out across a couple of seconds.
        private void Boom()
        {
            // The timer keeps running even when _bang is missing, so it still expires.
            if (_bangLeft <= 0f) return;
            _bangLeft -= Time.deltaTime;
            if (_bang == null) return;
            if (_bangLeft <= 0f) { _bang.Stop(); return; }
            _bang.volume = BangVolume * Mathf.Clamp01(_bangLeft / BangFade);
        }

        // Punch everyone caught in the open. The direction comes from the shared seed and the character's view, so every
        // client throws each character the same way.
        private void Toss()
        {
            // Read at shove time, so the strength follows this client's own setting.
            float s = ShoveNow();
            List<Character> all = PlayerHandler.GetAllPlayerCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character who = all[i];
                // Dead characters and those without a ragdoll are skipped, and so is anyone in
                // Spared or Steady from the Spare call in the same Burst.
                if (who == null || who.data == null || who.data.dead || who.refs == null || who.refs.ragdoll == null || Spared.Contains(who) || Steady.Contains(who)) continue;
                // The view ID is the same on every client, which is what makes directions match;
                // the instance ID is only a local fallback.
                int id = who.refs.view != null ? who.refs.view.ViewID : who.GetInstanceID();
                float a = Spin(_seed, id);
                // The angle becomes a flat unit direction; a = π/2 gives (0, 0, 1).
                Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // Hips taken up and along, feet swept up, head pulled back - so a standing character is
                // pitched over rather than stepped through.
                Vector3 hit = dir * HipShove + Vector3.up * HipLift;
                // With s = 1, each foot gets 350 along the direction and 175 up, the head 350
                // backward, and the hip 1200 along and 900 up.
                Vector3 lift = (dir + Vector3.up * 0.5f) * HeadShove;
                Vector3 yank = -dir * FootShove;
                // The ball body, when they carry one, takes the whole shove at once.
                if (FinalAscentBallBody.Impulse(who, (hit + lift * 2f + yank) * s)) continue;
                // Reached only when FinalAscentBallBody.Impulse returns false; the ball's combined
                // force counts the foot lift twice because both feet receive it here.
                Push(who, BodypartType.Hip, hit * s);
                Push(who, BodypartType.Foot_L, lift * s);
                Push(who, BodypartType.Foot_R, lift * s);
                Push(who, BodypartType.Head, yank * s);
            }
        }

        /// <summary>
        /// A missing part, or one without a rigidbody, is skipped without error, so a partial
        /// ragdoll takes only the pushes it can. Impulse mode applies each force at once as a
        /// change of momentum.
        /// </summary>
        private static void Push(Character who, BodypartType part, Vector3 force)
        {
            if (!who.refs.ragdoll.partDict.TryGetValue(part, out Bodypart bp) || bp == null || bp.Rig == null) return;
            bp.Rig.AddForce(force, ForceMode.Impulse);
        }

        // A direction of its own against every character, but the same line for every client the shove runs on.
        private static float Spin(int seed, int id)
        {
            // unchecked lets the multiplications wrap rather than throw in a checked build; the
            // xor-shift and multiply steps spread nearby IDs into unrelated values.
            int h = unchecked(seed * 486187739 + id);
            h = unchecked((h ^ (h >> 13)) * 1274126177);
            // The low 24 bits divided by 2^24 give a fraction in [0, 1), scaled to an angle in [0,
            // 2π).
            return (((h ^ (h >> 16)) & 0xFFFFFF) / 16777216f) * Mathf.PI * 2f;
        }

        private static void Floor(float seconds)
        {
            // Calls Mark with the quake's length plus 3 s before anyone is knocked down.
            FinalAscentWeatherApi.Mark(Key, seconds + 3f);
            List<Character> all = PlayerHandler.GetAllPlayerCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character who = all[i];
                // Characters in Steady are still knocked down here; only Spared ones skip the
                // fall.
                if (who == null || who.data == null || who.data.dead || Spared.Contains(who)) continue;
                FinalAscentRpcCompat.Fall(who, seconds, 0f);
            }
        }

        // Everyone safe from the quake, recomputed each strike on every client. Harm's sparing and high ground spare them
        // (Spared); a brace on solid ground spares them too, except on Impossible, where it only saves them from the throw (Steady).
        private static void Spare()
        {
            // Both sets are cleared first, so one quake's result never carries into the next.
            Spared.Clear();
            Steady.Clear();
            List<Character> all = PlayerHandler.GetAllPlayerCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character who = all[i];
                if (who == null || who.data == null || who.data.dead) continue;
                // Spares and High are checked first, so a harm-off or airborne character lands in
                // Spared even on Impossible; Braced is tried only for the rest.
                if (FinalAscentWeatherApi.Spares(who, Key) || High(who)) Spared.Add(who);
                else if (Braced(who)) (FinalAscentWeatherApi.Impossible(Key) ? Steady : Spared).Add(who);
            }
            // Only the local player's reason is logged; Braced is run again to tell a braced
            // player from an airborne one.
            Character me = Character.localCharacter;
            if (me != null && Spared.Contains(me) && FinalAscentWeatherApi.Spares(me, Key))
                Plugin.Log.LogInfo("[FinalAscent] Earthquake: underwater or Harm off - spared.");
            else if (me != null && Steady.Contains(me))
                Plugin.Log.LogInfo($"{Tag} Earthquake: braced on solid ground - on Brutal only knocked down, not thrown.");
            else if (me != null && Spared.Contains(me))
                Plugin.Log.LogInfo(Braced(me)
                    ? "[FinalAscent] Earthquake: braced on solid ground - spared."
                    : $"{Tag} Earthquake: airborne, more than {Aloft:0} m above ground - spared.");
        }

        // Crouched on the ground, with wall or solid ground around them on most sides.
        private static bool Braced(Character one)
        {
            // Only someone crouching on the ground and not climbing can be braced.
            if (!one.data.isCrouching || !one.data.isGrounded || one.data.isClimbingAnything) return false;
            // The rays start 0.3 m above the lowest foot.
            Vector3 top = Foot(one) + Vector3.up * 0.3f;
            int mask = Ground();
            int hit = 0;
            for (int i = 0; i < BraceRays; i++)
            {
                // Eight directions 45° apart. Each counts if a wall lies within 1 m sideways, or
                // ground lies within 1.5 m below the ray's end.
                float a = i * Mathf.PI * 2f / BraceRays;
                Vector3 end = top + new Vector3(Mathf.Cos(a) * BraceReach, 0f, Mathf.Sin(a) * BraceReach);
                if (Physics.Linecast(top, end, mask, QueryTriggerInteraction.Ignore)
                    || Physics.Raycast(end, Vector3.down, 1.5f, mask, QueryTriggerInteraction.Ignore)) hit++;
            }
            // Six of eight are needed, so the character may be open on at most two sides; a spot
            // with three open sides does not brace.
            return hit >= BraceHits;
        }

        // The lower of the two feet; the body's own centre when its bones are not there.
        private static Vector3 Foot(Character one)
        {
            // The ball's own lower edge when its body is built.
            if (FinalAscentBallBody.Bottom(one, out Vector3 bottom)) return bottom;
            Bodypart a = null, b = null;
            if (one.refs != null && one.refs.ragdoll != null)
            {
                one.refs.ragdoll.partDict.TryGetValue(BodypartType.Foot_L, out a);
                one.refs.ragdoll.partDict.TryGetValue(BodypartType.Foot_R, out b);
            }
            // If either foot is missing, the body's Center is used.
            if (a == null || b == null) return one.Center;
            // The foot with the lower height wins.
            return a.transform.position.y < b.transform.position.y ? a.transform.position : b.transform.position;
        }

        // Airborne: gliding, or no ground within 3 m below the feet. A climb is not the air - climbing characters
        // are thrown like anyone else.
        private static bool High(Character one)
        {
            // Climbers and a clinging ball body never count as high; a glider counts only when it
            // is in hand off the ground.
            if (one.data.isClimbingAnything || FinalAscentBallBody.Clings(one)) return false;
            if (!one.data.isGrounded && one.data.currentItem != null && one.data.currentItem.GetComponent<Glider>() != null) return true;
            // The ray starts 0.1 m above the foot and reaches 3.1 m, so it covers the full 3 m
            // below; no hit means airborne.
            return !Physics.Raycast(Foot(one) + Vector3.up * 0.1f, Vector3.down, Aloft + 0.1f, Ground(), QueryTriggerInteraction.Ignore);
        }

        private static int Ground()
        {
            // With a map loaded only terrain layers count; otherwise any physical layer except
            // characters does.
            return MapHandler.Exists ? (int)HelperFunctions.terrainMapMask : (int)HelperFunctions.AllPhysicalExceptCharacter;
        }

        // The local player's held item is shaken loose where it is; on Impossible the pockets are scattered too.
        // An item that cannot be dropped is left alone.
        private static void Empty()
        {
            Character me = Character.localCharacter;
            // Only the local player's own view counts, while alive and not fully passed out;
            // Steady players still lose items, since only Spared is checked.
            if (me == null || me.data == null || me.refs == null || me.refs.view == null || me.refs.items == null || me.player == null) return;
            if (!me.refs.view.IsMine || me.data.dead || me.data.fullyPassedOut || Spared.Contains(me)) return;
            // In hand at the same moment - dropped first, from its own slot.
            bool droppedHeld = false;
            Optionable<byte> slot = me.refs.items.currentSelectedSlot;
            if (slot.IsSome && me.data.currentItem != null)
            {
                ItemSlot taken = me.player.GetItemSlot(slot.Value);
                // A slot with a null prefab is still dropped.
                if (taken != null && (taken.prefab == null || taken.prefab.UIData.canDrop))
                {
                    // The item drops where it is, with zero velocity; EquipSlot(None) then empties
                    // the hand.
                    me.refs.view.RPC("DropItemRpc", RpcTarget.All, 0f, slot.Value, me.data.currentItem.transform.position, Vector3.zero, me.data.currentItem.transform.rotation, taken.data, false);
                    me.refs.items.EquipSlot(Optionable<byte>.None);
                    droppedHeld = true;
                }
            }
            // Below Impossible the rest stay put.
            if (!FinalAscentWeatherApi.Impossible(Key)) return;

            // With nothing selected, 255 is passed, which matches no pocket, so none is skipped
            // for being held.
            Scatter(me, droppedHeld, slot.IsSome ? slot.Value : (byte)255);
        }

        // Drops filled pockets in front of the character - one random pocket on Impossible, all of them on Nightmare,
        // each a little higher than the one before.
        private static void Scatter(Character me, bool droppedHeld, byte heldSlot)
        {
            Transform hip = me.refs.hip != null ? me.refs.hip.transform : null;
            Vector3 forward = hip != null ? hip.forward : Vector3.up;
            // If the hip's forward points below the horizontal it is reversed, so the offset never
            // points downward; without a hip, straight up is used.
            if (Vector3.Dot(forward, Vector3.up) < 0f) forward = -forward;
            Vector3 center = (hip != null ? hip.position : me.Center) + forward * 0.6f;
            // Whatever was just dropped from the hand is already there - the rest go above it.
            if (droppedHeld) center += Vector3.up * 0.5f;

            Filled.Clear();
            for (int i = 0; i < Pockets.Length; i++)
            {
                if (Pockets[i] == heldSlot) continue;
                ItemSlot pocket = me.player.GetItemSlot(Pockets[i]);
                if (pocket == null || pocket.IsEmpty()) continue;
                // A prefab marked not droppable is skipped; a null prefab is allowed.
                if (pocket.prefab != null && !pocket.prefab.UIData.canDrop) continue;
                Filled.Add(Pockets[i]);
            }

            if (Filled.Count == 0) return;
            if (!FinalAscentWeatherApi.Nightmare(Key))
            {
                // Below Nightmare, one filled pocket is picked at random.
                me.refs.view.RPC("DropItemFromSlotRPC", RpcTarget.All, Filled[Random.Range(0, Filled.Count)], center);
                return;
            }
            for (int i = 0; i < Filled.Count; i++)
                me.refs.view.RPC("DropItemFromSlotRPC", RpcTarget.All, Filled[i], center + Vector3.up * (BangHold * i));
        }

        // One source, looped when the clip is shorter than the warning and the quake together.
        private void Roar(float total)
        {
            // A muted quake stops any rumble already playing.
            if (FinalAscentWeatherApi.Muted(Key)) { if (_voice != null) _voice.Stop(); return; }
            AudioClip clip = Clip();
            if (clip == null) return;
            if (_voice == null)
            {
                _voice = gameObject.AddComponent<AudioSource>();
                _voice.spatialBlend = 0f;
                _voice.outputAudioMixerGroup = FinalAscentLarder.Bus();
            }
            _voice.clip = clip;
            // A 10 s clip under a 7 s warning and a 5 s quake loops; a 15 s clip plays once.
            _voice.loop = clip.length < total;
            _voice.pitch = WarnPitch;
            _voice.volume = 0f;
            _voice.time = 0f;
            _voice.Play();
        }

        private void Fade()
        {
            // Runs only after Burst sets _left; with 2.5 s left of 5 the volume is half.
            if (_left <= 0f) return;
            _left -= Time.deltaTime;
            if (_voice == null) return;
            if (_left <= 0f) { _voice.Stop(); return; }
            _voice.volume = Volume * (_left / _full);
        }

        private void Hush()
        {
            // Zeroing the three timers stops Coming, Fade and Boom from touching the sources.
            _left = 0f;
            _warnLeft = 0f;
            _bangLeft = 0f;
            if (_voice != null && _voice.isPlaying) _voice.Stop();
            if (_bang != null && _bang.isPlaying) _bang.Stop();
        }

        private static AudioClip Clip()
        {
            // Once the first wish is found, no more lookups are made; a fallback keeps searching
            // on every call, so the first wish is taken whenever it appears.
            if (_clip != null && _best) return _clip;
            for (int i = 0; i < Wishes.Length; i++)
            {
                AudioClip clip = FinalAscentLarder.Sound(Wishes[i]);
                if (clip == null) continue;
                // Logs only when the adopted clip changes.
                if (clip != _clip)
                    Plugin.Log.LogInfo($"{Tag} Earthquake: rumble '{clip.name}' ({clip.length:0.0}s) adopted" + (i > 0 ? " - fallback, '" + Wishes[0] + "' still missing." : "."));
                _clip = clip;
                _best = i == 0;
                return clip;
            }
            if (!_warned)
            {
                _warned = true;
                Plugin.Log.LogWarning("[FinalAscent] Earthquake: no rumble found - the quake is silent.");
            }
            return null;
        }
    }

    /// <summary>
    /// The quake's RPC, on each character's photon view.
    /// </summary>
    public class FinalAscentQuakeSync : MonoBehaviour
    {
        /// <summary>
        /// Photon finds this method by name; its parameters must match the arguments sent from
        /// Update.
        /// </summary>
        [PunRPC]
        public void RPC_FinalAscentQuake(float warn, float seconds, int seed) => FinalAscentQuake.Strike(warn, seconds, seed);
    }

    /// <summary>
    /// Attaches the RPC holder to every Character's photon view and refreshes the view's RPC cache so it is found.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class FinalAscentQuakeAttach
    {
        private static void Postfix(Character __instance)
        {
            // The view may sit on a parent; a view that already has the receiver is left alone, so
            // a repeated Awake adds no second one.
            PhotonView view = __instance.GetComponentInParent<PhotonView>();
            if (view == null || view.GetComponent<FinalAscentQuakeSync>() != null) return;
            view.gameObject.AddComponent<FinalAscentQuakeSync>();
            // Photon caches the components that carry RPCs, so the cache is refreshed for the new
            // receiver to be found.
            view.RefreshRpcMonoBehaviourCache();
        }
    }
}
