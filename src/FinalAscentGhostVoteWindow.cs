/*
 * Tick is the driver and is called every frame: it checks the current round, rebuilds the card
 * when the round id changes, refreshes the countdown and highlights the local ballot's picks.
 * Build and Row create the overlay canvas and one button per non-empty key. The Weathers and Mods
 * lists hold each row's button faces in key order, with null for skipped keys, so an option index
 * from a ballot equals the list index. Close destroys the canvas and resets all static state to
 * "no round".
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TrueFinalAscent
{
    // The ghosts' ballot: while a vote round is open and the local player may vote, a small card
    // shows the round's weathers and modifiers as buttons, each painted in its tone; a click casts
    // the vote (FinalAscentGhostVote.Vote). The colours are shared with the reports.
    internal static class FinalAscentGhostVoteWindow
    {
        /// <summary>
        /// Tone inks; Purple is also the fallback for any tone other than red, blue or green.
        /// </summary>
        private static readonly Color Red = new Color(1f, 0.36f, 0.32f, 1f);
        private static readonly Color Blue = new Color(0.45f, 0.68f, 1f, 1f);
        private static readonly Color Green = new Color(0.45f, 0.95f, 0.5f, 1f);
        private static readonly Color Purple = new Color(0.78f, 0.5f, 1f, 1f);

        /// <summary>
        /// The card's canvas object; null whenever the card is closed.
        /// </summary>
        private static GameObject _root;
        private static TextMeshProUGUI _clock;
        /// <summary>
        /// Id of the round the card was built for; -1 means none, which forces a rebuild.
        /// </summary>
        private static int _round = -1;
        /// <summary>
        /// Button faces, index-aligned with round.Weathers (Mods with round.Mods), so Mark can
        /// colour them by option index.
        /// </summary>
        private static readonly List<Image> Weathers = new List<Image>();
        private static readonly List<Image> Mods = new List<Image>();

        /// <summary>The colour a modifier is written in, by its tone; chalk for none.</summary>
        internal static Color ToneInk(GhostMod mod)
        {
            if (mod == null) return FinalAscentUiKit.Chalk;
            // Any tone without its own case, including ones added later to GhostTone, falls to the
            // default and gets Purple.
            switch (mod.Tone)
            {
                case GhostTone.Red: return Red;
                case GhostTone.Blue: return Blue;
                case GhostTone.Green: return Green;
                default: return Purple;
            }
        }

        /// <summary>The colour of a player: their character's colour, chalk when unknown.</summary>
        internal static Color PlayerInk(Character who)
        {
            if (who == null || who.refs == null || who.refs.customization == null) return FinalAscentUiKit.Chalk;
            // Reading PlayerColor is wrapped so an exception there yields chalk instead of
            // breaking the frame.
            try { return who.refs.customization.PlayerColor; }
            catch { return FinalAscentUiKit.Chalk; }
        }

        /// <summary>Every frame: opens the card for an open round the local player may vote in,
        /// keeps its clock and marks the ballot, and closes it when the round is gone.</summary>
        internal static void Tick()
        {
            FinalAscentGhostVote.Round round = FinalAscentGhostVote.Current;
            Character me = Character.localCharacter;
            double now = FinalAscentWeatherCycle.Now();
            // The card shows only while a round exists, there is a local character, that character
            // may vote and the round's end time has not been reached.
            bool open = round != null && me != null && FinalAscentGhostVote.MayVote(me, round)
                && !FinalAscentWeatherCycle.Reached(now, round.End);
            if (!open)
            {
                // Runs every frame while closed, which is cheap: only null checks and clearing
                // empty lists.
                Close();
                return;
            }
            // Rebuilt on a new round id so the buttons' captured round and option indexes match
            // the round being voted on.
            if (_root == null || _round != round.Id) Build(round);
            if (_clock != null)
                _clock.text = FinalAscentText.Get("vote.title") + "  " + FinalAscentWeatherBook.Seconds((float)FinalAscentWeatherCycle.Left(round.End));
            // Outside a room the ballot is looked up for a null player.
            FinalAscentGhostVote.Ballot mine = FinalAscentGhostVote.Of(Photon.Pun.PhotonNetwork.InRoom ? Photon.Pun.PhotonNetwork.LocalPlayer : null);
            // A ballot left from an earlier round marks nothing, since -1 matches no index.
            Mark(Weathers, mine.Round == round.Id ? mine.Weather : -1);
            Mark(Mods, mine.Round == round.Id ? mine.Mod : -1);
        }

        private static void Mark(List<Image> row, int chosen)
        {
            for (int i = 0; i < row.Count; i++)
                if (row[i] != null) row[i].color = i == chosen ? FinalAscentUiKit.Press : FinalAscentUiKit.Card;
        }

        private static void Close()
        {
            if (_root != null) Object.Destroy(_root);
            _root = null;
            _clock = null;
            _round = -1;
            Weathers.Clear();
            Mods.Clear();
        }

        private static void Build(FinalAscentGhostVote.Round round)
        {
            // Close first, so a card from an earlier round is destroyed before the new one is
            // made.
            Close();
            _round = round.Id;
            _root = new GameObject("FA_GhostVote");
            // Kept across scene loads; only Close removes it.
            Object.DontDestroyOnLoad(_root);
            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            FinalAscentUiKit.PutOnTop(canvas);
            _root.AddComponent<CanvasScaler>();
            // Without a GraphicRaycaster on the canvas, clicks would not reach the buttons.
            _root.AddComponent<GraphicRaycaster>();

            GameObject card = FinalAscentUiKit.Node("Card", _root.transform);
            FinalAscentUiKit.Box(card, new Color(0f, 0f, 0f, 0.7f));
            FinalAscentUiKit.Place(card, 0f, -260f, 760f, 200f);
            _clock = FinalAscentUiKit.Label(card.transform, "", 26f, TextAlignmentOptions.Center, FinalAscentUiKit.Chalk);
            FinalAscentUiKit.Place(_clock.gameObject, 0f, 75f, 740f, 36f);

            Row(card.transform, round.Weathers, 20f, true, round, Weathers);
            Row(card.transform, round.Mods, -45f, false, round, Mods);
        }

        private static void Row(Transform card, string[] keys, float y, bool weather, FinalAscentGhostVote.Round round, List<Image> into)
        {
            if (keys == null) return;
            int count = 0;
            foreach (string key in keys) if (!string.IsNullOrEmpty(key)) count++;
            // Centres the row on its non-empty keys: with 3 keys x starts at -(2)*(230+12)*0.5 =
            // -242, giving -242, 0 and 242. x only advances for built buttons, so empty keys leave
            // no gap.
            float width = 230f, gap = 12f, x = -(count - 1) * (width + gap) * 0.5f;
            for (int i = 0; i < keys.Length; i++)
            {
                string key = keys[i];
                // The null placeholder keeps the list index equal to the key index i that Vote
                // receives.
                if (string.IsNullOrEmpty(key)) { into.Add(null); continue; }
                GameObject node = FinalAscentUiKit.Node("Option " + key, card);
                Image face = FinalAscentUiKit.Box(node, FinalAscentUiKit.Card);
                FinalAscentUiKit.Place(node, x, y, width, 52f);
                Button button = node.AddComponent<Button>();
                button.targetGraphic = face;
                // Copied into a local so each click handler captures its own index rather than the
                // loop variable.
                int option = i;
                button.onClick.AddListener(() => FinalAscentGhostVote.Vote(round, weather, option));
                string title = weather ? FinalAscentText.Get("weather." + key) : FinalAscentGhostVote.ModTitle(key);
                // Weathers use the plain ink; modifiers use their tone's ink, or chalk when ModOf
                // gives null.
                Color ink = weather ? FinalAscentUiKit.Ink : ToneInk(FinalAscentGhostVote.ModOf(key));
                TextMeshProUGUI label = FinalAscentUiKit.Label(node.transform, title, 22f, TextAlignmentOptions.Center, ink);
                FinalAscentUiKit.Stretch(label.gameObject);
                into.Add(face);
                x += width + gap;
            }
        }
    }
}
