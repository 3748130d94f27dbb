using Photon.Pun;
using Photon.Realtime;
using Peak.Afflictions;
using UnityEngine;
using UnityEngine.SceneManagement;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace TrueFinalAscent;

//
// A player who joins the run after it has begun arrives invulnerable for a short while.
// Nobody who was there from the start gets this.
//
// THE SUBTLETY IS THE REJOINER. Someone who left a run and came back would look exactly
// like a late joiner, and would be granted invulnerability for arriving into a run that is
// already under way. That is the only way to tell them apart: a rejoiner has been here before.
//
// So we stamp the run we entered into the room's properties, keyed by our account. Entering
// "the same run" is then not a guess: our stamp is present already and names this run. We
// read the stamp before we write it, so a first arrival never sees its own mark.
//
internal static class FinalAscentLateGrace
{
    private const string Tag = "[FinalAscent]";

    private const string MarkPrefix = "APOJ";
    private const float LateAfter = 30f;

    internal const float Grace = 15f;

    private static bool _done;
    private static int _scene = -1;
    private static float _seenAt = -1f;

    internal static void Tick()
    {
        // The scene handle changes on every load, including reloading the same scene, so each load
        // is a new life.
        int scene = SceneManager.GetActiveScene().handle;
        if (scene != _scene)
        {
            // A new life: no run entered has been recorded. Our own stamp survives in
            // the room and still describes the truth about us.
            _scene = scene;
            _done = false;
            _seenAt = -1f;
        }

        if (_done || !FinalAscentApocalypse.Active || !FinalAscentPlace.InRun()
            || !PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom?.CustomProperties == null)
            return;

        Character character = Character.localCharacter;
        if (character == null || character.data == null || character.data.dead
            || character.refs == null || character.refs.afflictions == null
            || FinalAscentBuilder.Building)
        {
            _seenAt = -1f; // Not properly arrived yet. Time waiting must not count.
            return;
        }

        // Settle first: the relay can lag our own writes, and we must read what is there.
        if (_seenAt < 0f)
        {
            _seenAt = Time.unscaledTime;
            return;
        }

        // A full second of unscaled time must pass after arrival, so pausing or time scaling
        // cannot shorten the wait.
        if (Time.unscaledTime - _seenAt < 1f) return;

        object o;
        // No seed in the room means no run to judge; _done stays false and later ticks try again.
        if (!PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue("APOT0", out o) || !(o is double seed))
            return;

        _done = true; // Decided once per life, whatever the outcome.

        // Keyed by account, not by actor number.
        string me = PhotonNetwork.LocalPlayer.UserId;
        if (string.IsNullOrEmpty(me))
            me = PhotonNetwork.LocalPlayer.NickName ?? PhotonNetwork.LocalPlayer.ActorNumber.ToString();
        string key = MarkPrefix + me;

        object prior;
        // A stamp left by an earlier run in this room names a different seed, so it does not count
        // as a rejoin.
        bool sameRun = PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out prior)
                       && prior is double d && d == seed;

        // Written after the read above, so this check never sees its own stamp; the write still
        // happens when no grace is given.
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { key, seed } });

        // Seconds since the run began, measured on the shared network clock, so every client
        // agrees on it regardless of when it joined.
        double runAge = FinalAscentWeatherCycle.Gap(seed, PhotonNetwork.Time);

        if (sameRun)
        {
            Plugin.Log.LogInfo("[FinalAscent] Grace: rejoiner into this run - none.");
            return;
        }

        // Anyone under 30 s into the run counts as present from the start; at 30 s or more they
        // are late.
        if (runAge < LateAfter)
        {
            Plugin.Log.LogInfo(Tag + " Grace: there from the start (" + runAge.ToString("0")
                + " s after run start) - none.");
            return;
        }

        CharacterAfflictions afflictions = character.refs.afflictions;
        Affliction invulnerable = new Affliction_Invincibility();
        invulnerable.totalTime = Grace;
        afflictions.AddAffliction(invulnerable, false);

        Plugin.Log.LogInfo(Tag + " Grace: late joiner (" + runAge.ToString("0") + " s after run start) - "
            + Grace.ToString("0") + " s invulnerable.");
    }
}
