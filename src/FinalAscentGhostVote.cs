/*
 * Runs a timed vote among eligible players and applies the winning modifier to each client's own
 * character. On the master, Open rolls the offered weathers and modifiers and publishes them as a
 * packed Room property; every client reads it back through Current, and Vote stores the local
 * ballot as a player property. Close tallies the ballots plus the Summit Fire's votes, appends
 * them to a persistent per-name ledger, clears the round and returns the winners. Activate
 * publishes the running modifier as a "mod|end|id" Room entry, and Frame, called every frame on
 * every client, reads that entry and fires its once-per-window, timed and delayed effects. Clear
 * resets all of this static state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ExitGames.Client.Photon;
using Peak.Afflictions;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrueFinalAscent
{
    using Player = Photon.Realtime.Player;
    // The ghost vote. When someone dies during the Final Ascent, the voters (the dead, or every
    // player in a round opened to all) get up to three weathers and two modifiers (three on a
    // chaos roll) for the next stretch. Every ballot counts one vote per row, the Summit Fire
    // adds its own, and ties break at random. The master owns the round, the active modifier
    // and the tally as Room properties; every client reads them and applies the running
    // modifier's effects to its own character.
    internal static class FinalAscentGhostVote
    {
        private const string Tag = "[FinalAscent]";

        internal const bool EveryoneVotes = false;
        // seconds until the settlement
        internal const float VoteSeconds = 20f;
        // shared Room / player property keys
        internal const string RoundKey = "APOGV";
        /// <summary>
        /// Player property holding the local ballot as "round|weather|mod", for example "42|1|0".
        /// </summary>
        internal const string BallotKey = "APOGB";
        /// <summary>
        /// Room property holding the running modifier as "mod|end|id"; the whole string doubles as
        /// the tag that marks each activation as new.
        /// </summary>
        internal const string ActiveKey = "APOGM";
        /// <summary>
        /// Room property holding the cumulative vote ledger written by WriteTally and parsed by
        /// ReadTally.
        /// </summary>
        internal const string TallyKey = "APOGT";
        // the Summit Fire's name in the tally
        internal const string FireName = "\u0001SF";
        // modifier effect tuning
        private const float Blessing = 0.25f;             // total healed by a blessing
        /// <summary>
        /// Share of stamina cost reported by StaminaShare while a tailwind modifier runs, against 1
        /// otherwise.
        /// </summary>
        internal const float TailwindShare = 0.25f;
        /// <summary>
        /// Extra stamina granted once by the stamina25 modifier.
        /// </summary>
        private const float BonusStamina = 0.25f;
        /// <summary>
        /// Amount of curse removed once by the decurse modifier.
        /// </summary>
        private const float CurseRelief = 0.1f;           // Decurse
        /// <summary>
        /// Length of drunk vision after MakeDrunk, measured in Time.time seconds rather than in the
        /// weather cycle's clock.
        /// </summary>
        private const float DrunkSeconds = 15f;           // Drunk vision
        /// <summary>
        /// Resources path of the item prefab whose chaos affliction the pandora modifier copies.
        /// </summary>
        private const string PandoraItem = "0_Items/PandorasBox";
        /// <summary>
        /// Lower bound of the random delay before a paralysis or lightning strike.
        /// </summary>
        private const float StrikeEarliest = 5f;          // earliest strike, in seconds
        /// <summary>
        /// Upper bound of that delay as a share of the remaining window; Moment raises it to at
        /// least 6 s.
        /// </summary>
        private const float StrikeLatestShare = 0.8f;     // of the window: latest strike
        // Poison sting: a little poison at once, then the rest of the dart over a few seconds.
        private const float StingLeast = 0.30f;
        /// <summary>
        /// Upper bound of the poison dart; VenomSting draws the dart uniformly between StingLeast
        /// and this.
        /// </summary>
        private const float StingMost = 0.50f;
        /// <summary>
        /// Poison added at once by a sting; Bless also uses this value as the step that heal
        /// amounts round to.
        /// </summary>
        private const float StingNow = 0.025f;
        /// <summary>
        /// Seconds over which the rest of a sting's poison is spread.
        /// </summary>
        private const float StingSeconds = 3f;
        /// <summary>
        /// Network prefab spawned by the healshroom modifier through PhotonNetwork.Instantiate, so
        /// every client sees it.
        /// </summary>
        private const string HealPuff = "0_Items/HealingPuffShroomSpawn";
        /// <summary>
        /// Status amount added or removed by one grant; Butterfinger also uses this value as the
        /// distance it pulls a drop point back from terrain.
        /// </summary>
        private const float Dose = 0.15f;                 // status amount per ghost grant
        private const float BoostShare = 0.5f;
        internal static bool NextOpenToAll;      // snapshotted into the next round's All flag

        // ---------------------------------------------------------------- round / ballots

        internal sealed class Round
        {
            /// <summary>
            /// Random id from Open, never below 1, so the -1 of an empty ballot can never match a
            /// real round.
            /// </summary>
            internal int Id;
            /// <summary>
            /// End time of the voting window on the weather cycle's clock, packed with the
            /// round-trip format so every client parses the same double.
            /// </summary>
            internal double End;
            /// <summary>
            /// Offered weather keys; an unused slot holds "" (or null before packing), and Close
            /// skips any empty slot.
            /// </summary>
            internal string[] Weathers = new string[3];
            /// <summary>
            /// Offered modifier keys; slot 2 is used only on a chaos roll, and an afflict entry
            /// carries its status as "afflict.&lt;index&gt;".
            /// </summary>
            internal string[] Mods = new string[3];
            /// <summary>
            /// Set when this round comes from a reroll; Valid then keeps reroll and chaosroll out
            /// of its modifiers.
            /// </summary>
            internal bool Rerolled;
            // true lets living players vote as well; packed with the round so every client
            // sees the same electorate
            internal bool All;
        }
        private static Round _local;             // the master copy while this client is master
        private static bool _owned;              // _local is being managed right now
        /// <summary>
        /// Last packed Room string that Current parsed, with _parsedRound as its result, so each
        /// change is parsed only once.
        /// </summary>
        private static string _parsedRaw;
        private static Round _parsedRound;

        /// <summary>
        /// A player's choice per row for one round; -1 in a row means no vote, and a Round that
        /// differs from the current id makes the whole ballot void.
        /// </summary>
        internal struct Ballot { internal int Round, Weather, Mod; }
        /// <summary>
        /// Local ballot kept in memory so the player's own choice shows at once, before the player
        /// property comes back from the server.
        /// </summary>
        private static Ballot _mine = new Ballot { Round = -1, Weather = -1, Mod = -1 };

        // the active modifier
        private static int _activeId = 1;
        /// <summary>
        /// Master's own copy of the active entry, used in preference to the Room property, which
        /// can still hold the previous value; Frame clears it on non-masters.
        /// </summary>
        private static string _activeLocal;      // master's pending write
        /// <summary>
        /// End mark of the running modifier on the weather cycle's clock; once it is reached,
        /// ActiveMod and Frame treat the modifier as over.
        /// </summary>
        private static double _activeEnd;
        /// <summary>
        /// Key of the last read modifier, kept after its end so the blessing can still land after
        /// its window.
        /// </summary>
        private static string _activeMod = "";
        /// <summary>
        /// Full "mod|end|id" string of the last read entry; comparing it with _energized, _onceTag
        /// and _blessed makes each effect fire once per activation.
        /// </summary>
        private static string _activeTag = "";
        /// <summary>
        /// Level shift set ahead of time by PreShift; Frame reports it through Shift whenever no
        /// modifier is running.
        /// </summary>
        private static int _preShift;
        /// <summary>
        /// Time.time at which drunk vision ends; 0 means off.
        /// </summary>
        private static float _drunkUntil;        // game time
        // own Super Boost and Super Shield windows
        private static double _boostUntil;
        /// <summary>
        /// Weather-clock end of the local invincibility grant; Frame removes the grant early if the
        /// shield window is cut short.
        /// </summary>
        private static double _shieldUntil;
        /// <summary>
        /// Tag of the activation whose energy boost is already applied, so Frame grants it only
        /// once.
        /// </summary>
        private static string _energized = "";   // which energy boost is already applied
        /// <summary>
        /// Tag of the activation whose once-per-window effect has already been consumed.
        /// </summary>
        private static string _onceTag = "";     // once-per-window modifiers
        /// <summary>
        /// Tag of the blessing activation that has already been handled.
        /// </summary>
        private static string _blessed = "";
        /// <summary>
        /// Time.time when black ice should topple the character; 0 means nothing is pending.
        /// </summary>
        private static float _slipAt;             // black ice: a delayed toppling
        /// <summary>
        /// Time.time after which a pending slip is dropped if the character never stood on ground.
        /// </summary>
        private static float _slipGiveUp;
        /// <summary>
        /// HUD canvas group darkened by Blind; non-null exactly while the HUD is hidden.
        /// </summary>
        private static CanvasGroup _hidden;      // Blind: the HUD canvas dimmed to zero
        /// <summary>
        /// Alpha the HUD canvas group had before Blind darkened it, restored when Blind turns off.
        /// </summary>
        private static float _hiddenWas = 1f;

        // pending ghost strikes, retried once per second until they land
        private static float _twitchAt = 0f;
        /// <summary>
        /// Time.time of the next lightning attempt; _twitchAt, above, does the same for paralysis.
        /// 0 means nothing is pending.
        /// </summary>
        private static float _smiteAt = 0f;

        /// <summary>
        /// Every modifier a round can offer; RollMod draws from these by Cluster. The single
        /// "afflict" entry stands for all of Plagues and is expanded with a random status when it
        /// is rolled.
        /// </summary>
        internal static readonly GhostMod[] Mods = new GhostMod[]
        {
            new GhostMod { Key = "durup25", Cluster = WeatherCluster.Normal, Tone = GhostTone.Red },
            new GhostMod { Key = "durdown25", Cluster = WeatherCluster.Normal, Tone = GhostTone.Blue },
            new GhostMod { Key = "restdown50", Cluster = WeatherCluster.Normal, Tone = GhostTone.Red },
            new GhostMod { Key = "restup50", Cluster = WeatherCluster.Normal, Tone = GhostTone.Blue },
            new GhostMod { Key = "levelup1", Cluster = WeatherCluster.Rare, Tone = GhostTone.Red },
            new GhostMod { Key = "leveldown1", Cluster = WeatherCluster.Rare, Tone = GhostTone.Blue },
            new GhostMod { Key = "tailwind", Cluster = WeatherCluster.Rare, Tone = GhostTone.Green },
            new GhostMod { Key = "blind", Cluster = WeatherCluster.Rare, Tone = GhostTone.Red },
            new GhostMod { Key = "durup100", Cluster = WeatherCluster.Special, Tone = GhostTone.Purple },
            new GhostMod { Key = "reroll", Cluster = WeatherCluster.Special, Tone = GhostTone.Purple },
            new GhostMod { Key = "blessing", Cluster = WeatherCluster.Special, Tone = GhostTone.Purple },
            new GhostMod { Key = "levelup2", Cluster = WeatherCluster.Special, Tone = GhostTone.Purple },
            new GhostMod { Key = "energy", Cluster = WeatherCluster.Special, Tone = GhostTone.Green },
            new GhostMod { Key = "supply", Cluster = WeatherCluster.Special, Tone = GhostTone.Green },
            new GhostMod { Key = "depetrify", Cluster = WeatherCluster.Rare, Tone = GhostTone.Blue },
            new GhostMod { Key = "afflict", Cluster = WeatherCluster.Rare, Tone = GhostTone.Red },
            new GhostMod { Key = "snack", Cluster = WeatherCluster.Rare, Tone = GhostTone.Blue },
            new GhostMod { Key = "ice", Cluster = WeatherCluster.Rare, Tone = GhostTone.Red },
            new GhostMod { Key = "butterfinger", Cluster = WeatherCluster.Rare, Tone = GhostTone.Red },
            new GhostMod { Key = "megaboost", Cluster = WeatherCluster.Special, Tone = GhostTone.Green },
            new GhostMod { Key = "shield", Cluster = WeatherCluster.Special, Tone = GhostTone.Green },
            new GhostMod { Key = "chaosroll", Cluster = WeatherCluster.Special, Tone = GhostTone.Purple },
            new GhostMod { Key = "stamina25", Cluster = WeatherCluster.Rare, Tone = GhostTone.Green },
            new GhostMod { Key = "decurse", Cluster = WeatherCluster.Rare, Tone = GhostTone.Blue },
            new GhostMod { Key = "pandora", Cluster = WeatherCluster.Special, Tone = GhostTone.Purple },
            new GhostMod { Key = "drunk", Cluster = WeatherCluster.Special, Tone = GhostTone.Red },
            new GhostMod { Key = "jetpack", Cluster = WeatherCluster.Special, Tone = GhostTone.Green },
            new GhostMod { Key = "cactusball", Cluster = WeatherCluster.Rare, Tone = GhostTone.Red },
            new GhostMod { Key = "tick", Cluster = WeatherCluster.Rare, Tone = GhostTone.Red },
            new GhostMod { Key = "paralysis", Cluster = WeatherCluster.Special, Tone = GhostTone.Red },
            new GhostMod { Key = "lightning", Cluster = WeatherCluster.Special, Tone = GhostTone.Red },
            new GhostMod { Key = "sting", Cluster = WeatherCluster.Special, Tone = GhostTone.Red },
            new GhostMod { Key = "healshroom", Cluster = WeatherCluster.Special, Tone = GhostTone.Green },
        };

        // the statuses an "afflict" modifier may roll
        private static readonly CharacterAfflictions.STATUSTYPE[] Plagues = new CharacterAfflictions.STATUSTYPE[]
        {
            CharacterAfflictions.STATUSTYPE.Curse,
            CharacterAfflictions.STATUSTYPE.Poison,
            CharacterAfflictions.STATUSTYPE.Spores,
            CharacterAfflictions.STATUSTYPE.Drowsy,
            CharacterAfflictions.STATUSTYPE.Injury,
            CharacterAfflictions.STATUSTYPE.Hunger,
            CharacterAfflictions.STATUSTYPE.Hot,
            CharacterAfflictions.STATUSTYPE.Cold,
        };

        // ---------------------------------------------------------------- names

        // modifier key -> status index, or -1
        internal static int ModStatus(string key)
        {
            // Maps status modifiers to their status index: depetrify to Crystalization, decurse to
            // Curse, and "afflict.3" to 3. Any other key, including "afflict.x", gives -1.
            if (string.IsNullOrEmpty(key))
                return -1;
            if (key == "depetrify") return (int)CharacterAfflictions.STATUSTYPE.Crystalization;
            if (key == "decurse") return (int)CharacterAfflictions.STATUSTYPE.Curse;
            // Substring(8) skips the eight characters of "afflict.".
            if (key.StartsWith("afflict.", StringComparison.Ordinal)
                && int.TryParse(key.Substring(8), NumberStyles.Integer, CultureInfo.InvariantCulture, out int plague))
                return plague;
            return -1;
        }

        internal static string ModTitle(string key)
        {
            // Status modifiers are titled from their amount text plus the status name; every other
            // key looks up "mod.<key>" in the text table.
            int status = ModStatus(key);
            if (status >= 0)
                return FinalAscentText.Get(AmountKey(key)) + " " + FinalAscentWeatherReport.StatusName(status);
            return FinalAscentText.Get("mod." + key);
        }

        /// <summary>
        /// Every "afflict.&lt;n&gt;" key shares the "mod.afflict" text, while depetrify and decurse
        /// keep their own.
        /// </summary>
        internal static string AmountKey(string key)
            => key == "depetrify" || key == "decurse" ? "mod." + key : "mod.afflict";

        internal static GhostMod ModOf(string key)
        {
            // An "afflict.<n>" key is reduced to the "afflict" entry it was rolled from, so that
            // entry's cluster and tone are found; an unknown key gives null.
            if (key != null && key.StartsWith("afflict.", StringComparison.Ordinal))
                key = "afflict";
            for (int i = 0; i < Mods.Length; i++)
                if (Mods[i].Key == key)
                    return Mods[i];
            return null;
        }

        // ---------------------------------------------------------------- round io

        internal static Round Current
        {
            // A master that wrote the round reads its in-memory copy, because the Room property
            // may not have returned yet. Offline, _local is the only copy.
            get
            {
                // a master that owns the round serves its own copy; everyone else parses the Room property
                if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || _owned && PhotonNetwork.IsMasterClient)
                    return _local;
                object raw;
                string packed = PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoundKey, out raw) ? raw as string : null;
                if (string.IsNullOrEmpty(packed))
                    return null;
                // The string is compared by reference first, as a quick path, then by value; only
                // a changed string is parsed again.
                if (!ReferenceEquals(packed, _parsedRaw) && packed != _parsedRaw)
                {
                    _parsedRound = Parse(packed);
                    _parsedRaw = packed;
                }
                return _parsedRound;
            }
        }

        /// <summary>
        /// Unpacks Pack's layout: id | end | weather0 | weather1 | mod0 | mod1 | rerolled |
        /// weather2 | mod2 | all. A key containing '|' would shift the fields that follow it.
        /// </summary>
        private static Round Parse(string packed)
        {
            if (string.IsNullOrEmpty(packed))
                return null;
            string[] parts = packed.Split('|');
            // Fewer than seven fields, or an id or end that does not parse, makes the whole round
            // unreadable (null).
            if (parts.Length < 7)
                return null;
            var round = new Round();
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out round.Id)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out round.End))
                return null;
            round.Weathers[0] = parts[2];
            round.Weathers[1] = parts[3];
            round.Mods[0] = parts[4];
            round.Mods[1] = parts[5];
            round.Rerolled = parts[6] == "1";
            // The third weather and modifier slots are read only when the string has at least nine
            // fields.
            if (parts.Length >= 9) { round.Weathers[2] = parts[7]; round.Mods[2] = parts[8]; }
            // an older round without the field parses as not open to all
            round.All = parts.Length >= 10 && parts[9] == "1";
            return round;
        }

        /// <summary>
        /// Always writes ten fields, with "" for empty slots, so Parse can find each field by its
        /// position.
        /// </summary>
        private static string Pack(Round round) => string.Join("|",
            round.Id.ToString(CultureInfo.InvariantCulture),
            round.End.ToString("R", CultureInfo.InvariantCulture),
            round.Weathers[0] ?? "", round.Weathers[1] ?? "",
            round.Mods[0] ?? "", round.Mods[1] ?? "",
            round.Rerolled ? "1" : "0",
            round.Weathers[2] ?? "",
            round.Mods[2] ?? "",
            round.All ? "1" : "0");

        // ---------------------------------------------------------------- voting

        // the dead may vote
        internal static bool MayVote(Character who)
            => who != null && who.data != null && who.data.dead;

        // the round's snapshot decides: when the round was recorded as an all-inclusive one, living players vote too
        internal static bool MayVote(Character who, Round round)
            => MayVote(who) || (round != null && round.All && who != null && who.data != null);

        /// <summary>
        /// Records the local choice for one row, keeping the other row of the same round; a ballot
        /// from an older round starts fresh, so a weather vote cannot carry over an old modifier
        /// vote.
        /// </summary>
        internal static void Vote(Round round, bool weatherRow, int option)
        {
            if (round == null)
                return;
            // the re-vote keeps whatever the ballot already holds
            Ballot ballot = Of(PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer : null);
            if (ballot.Round != round.Id)
                ballot = new Ballot { Round = round.Id, Weather = -1, Mod = -1 };
            if (weatherRow)
                ballot.Weather = option;
            else
                ballot.Mod = option;
            _mine = ballot;
            if (PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null)
            {
                var ballotProps = new Hashtable();
                ballotProps.Add(BallotKey, ballot.Round + "|" + ballot.Weather + "|" + ballot.Mod);
                PhotonNetwork.LocalPlayer.SetCustomProperties(ballotProps);
            }
            // The badge tracker hears of every choice, including a changed one.
            FinalAscentBadgeRun.Voted(round, weatherRow, option);
        }

        /// <summary>
        /// A null player, which is offline play, or the local player with a live in-memory ballot,
        /// gets _mine. Others parse their player property. A malformed string gives an empty
        /// ballot, and a field that fails to parse reads as 0.
        /// </summary>
        internal static Ballot Of(Player player)
        {
            if (player == null || (player.IsLocal && _mine.Round >= 0))
                return _mine;
            object raw;
            string packed = player.CustomProperties != null
                && player.CustomProperties.TryGetValue(BallotKey, out raw) ? raw as string : null;
            var ballot = new Ballot { Round = -1, Weather = -1, Mod = -1 };
            if (string.IsNullOrEmpty(packed))
                return ballot;
            string[] parts = packed.Split('|');
            if (parts.Length == 3)
            {
                int.TryParse(parts[0], out ballot.Round);
                int.TryParse(parts[1], out ballot.Weather);
                int.TryParse(parts[2], out ballot.Mod);
            }
            return ballot;
        }

        // the character a player controls; a null player means the local one
        internal static Character CharacterOf(Player player)
        {
            // Only human characters whose PhotonView is owned by the player count; bots are
            // skipped, and no match gives null.
            if (player == null)
                return Character.localCharacter;
            foreach (Character c in Character.AllCharacters)
                if (c != null && !c.isBot && c.photonView != null && c.photonView.Owner == player)
                    return c;
            return null;
        }

        // every eligible voter and their ballot for this round
        internal static List<KeyValuePair<Player, Ballot>> Voters(Round round)
        {
            // Ballots from other rounds are replaced by empty ones, so Close and any display see
            // only votes for this round.
            var list = new List<KeyValuePair<Player, Ballot>>();
            if (!PhotonNetwork.InRoom)
            {
                // Offline, the single voter is the local player, keyed by null; NameOf(null) then
                // gives the local character's name.
                list.Add(new KeyValuePair<Player, Ballot>(null,
                    _mine.Round == round.Id ? _mine : new Ballot { Round = -1, Weather = -1, Mod = -1 }));
                return list;
            }
            // Eligibility is checked per player against this round's All flag; players without a
            // character fail MayVote and are left out.
            foreach (Player player in PhotonNetwork.PlayerList)
                if (MayVote(CharacterOf(player), round))
                {
                    Ballot ballot = Of(player);
                    list.Add(new KeyValuePair<Player, Ballot>(player,
                        ballot.Round == round.Id ? ballot : new Ballot { Round = -1, Weather = -1, Mod = -1 }));
                }
            return list;
        }

        internal static string NameOf(Player player)
            => player != null ? player.NickName : (Character.localCharacter != null ? Character.localCharacter.characterName : "");

        // ---------------------------------------------------------------- master

        // A vote is wanted while the apocalypse runs without a manual level, no permanent weather
        // or encore is showing, and someone is dead or the Summit Fire is seated.
        internal static bool Wanted()
        {
            // No vote while the apocalypse is off, a manual level is set, a permanent weather is
            // set or an encore is showing. After that, the check looks at dead characters only,
            // and when there are none it comes down to whether the Summit Fire is seated.
            if (!FinalAscentApocalypse.Active || FinalAscentApoLevel.Manual
                || FinalAscentPerma.Key.Length > 0 || FinalAscentWeatherEncore.Showing)
                return false;
            var all = PlayerHandler.GetAllPlayerCharacters();
            if (all == null)
                return false;
            foreach (Character c in all)
                if (MayVote(c))
                    return true;
            return FinalAscentSummitFire.Seated;
        }

        /// <summary>
        /// Master only in effect, since Write publishes only on the master. The weather list gives
        /// the first three entries, with missing or null ones left as "".
        /// </summary>
        internal static void Open(double end, List<WeatherEntry> weathers, bool rerolled,
            bool chaos = false)
        { 
            // the "everyone votes" rule is snapshotted at round creation
            var round = new Round
            {
                Id = UnityEngine.Random.Range(1, int.MaxValue),
                End = end,
                Rerolled = rerolled,
                All = NextOpenToAll,
            };
            // Reset at once, so an open-to-all request applies to exactly one round.
            NextOpenToAll = false;
            // up to three offered weathers; two modifiers, three on a chaos roll
            for (int i = 0; i < 3; i++)
                round.Weathers[i] = i < weathers.Count && weathers[i] != null ? weathers[i].Key : "";
            var chosen = new List<GhostMod>();
            // Each RollMod call excludes modifiers already chosen, so a round never offers the
            // same modifier twice; a null roll leaves the rest of the slots empty.
            int required = chaos ? 3 : 2;
            for (int i = 0; i < required; i++)
            {
                GhostMod mod = RollMod(chosen, rerolled);
                if (mod == null)
                    break;
                chosen.Add(mod);
                // The afflict entry is expanded here with a random status from Plagues, for
                // example "afflict.1", which ModStatus and ModTitle later decode.
                round.Mods[i] = mod.Key == "afflict"
                    ? "afflict." + (int)Plagues[UnityEngine.Random.Range(0, Plagues.Length)]
                    : mod.Key;
            }
            // Publishes the round, replacing any round that is still open.
            Write(round);
            Plugin.Log.LogInfo(Tag + " Ghost vote " + round.Id
                + (chaos ? " (chaos roll)" : rerolled ? " (reroll)" : "") + ": weather '"
                + string.Join("' / '", round.Weathers) + "', modifier '" + string.Join("' / '", round.Mods)
                + "', " + FinalAscentWeatherCycle.Left(end).ToString("0") + " s.");
        }

        /// <summary>
        /// Result of Close: the winning weather key, the winning modifier key or "", and the
        /// round's All flag so callers know who was eligible.
        /// </summary>
        internal struct Outcome { internal string Weather, Mod; internal bool All; }

        // Settles the round: every ballot counts one vote per row, the Summit Fire adds its votes,
        // every vote is noted in the tally, and ties break at random. With no weather vote, one
        // of the offered weathers is picked at random.
        internal static Outcome Close()
        {
            // With no round, Close returns empty keys and leaves the ledger and Room untouched.
            Round round = Current;
            var none = new Outcome { Weather = "", Mod = "" };
            if (round == null)
                return none;
            none.All = round.All;
            List<KeyValuePair<Player, Ballot>> voters = Voters(round);
            var wv = new int[3];
            var mv = new int[3];
            // Starts from the cumulative ledger, so each settlement adds to earlier rounds' counts
            // instead of replacing them.
            var all = ReadTally();     // name -> key -> count
            int votes = 0;
            foreach (KeyValuePair<Player, Ballot> pair in voters)
            {
                Ballot ballot = pair.Value;
                if (ballot.Round != round.Id)
                    continue;
                // A vote counts only for an index from 0 to 2 whose slot holds a key; a vote for
                // an empty slot is dropped without a tally entry.
                if (ballot.Weather >= 0 && ballot.Weather < 3 && !string.IsNullOrEmpty(round.Weathers[ballot.Weather]))
                {
                    wv[ballot.Weather]++;
                    votes += Note(all, NameOf(pair.Key), "w." + round.Weathers[ballot.Weather], 1);
                }
                if (ballot.Mod >= 0 && ballot.Mod < 3 && !string.IsNullOrEmpty(round.Mods[ballot.Mod]))
                {
                    mv[ballot.Mod]++;
                    votes += Note(all, NameOf(pair.Key), "m." + round.Mods[ballot.Mod], 1);
                }
            }
            // the Fire's votes go in under its own name
            FinalAscentSummitFire.FireTally fire = FinalAscentSummitFire.TallyFor(round.Id);
            if (fire != null)
            {
                // Any other mode gives the Fire a single vote per row.
                bool each = FinalAscentSummitFire.Mode == "each";
                votes += AddFire(all, fire.weather, wv, round.Weathers, "w.", each);
                votes += AddFire(all, fire.mod, mv, round.Mods, "m.", each);
            }
            // The tally is written back only when something was noted, which avoids a needless
            // Room update. Note returns 1 per entry.
            if (votes > 0)
                WriteTally(all);
            // For example, wv {1,2,0} picks weather 1. When no weather got any vote, a random
            // offered weather is used instead, so a weather is still chosen. The modifier row has
            // no such fallback and stays "".
            int wi = Winner(wv);
            none.Weather = wi >= 0 ? round.Weathers[wi] : AnyOffered(round.Weathers);
            int mi = Winner(mv);
            none.Mod = mi >= 0 ? round.Mods[mi] : "";
            // Clearing the round here means Current returns null and no late ballot can change the
            // result.
            Write(null);
            Plugin.Log.LogInfo(Tag + " Ghost vote " + round.Id + " counted: weather "
                + string.Join(":", wv) + " -> '" + none.Weather + "', "
                + "modifier " + string.Join(":", mv) + " -> '"
                + (none.Mod.Length > 0 ? none.Mod : "none") + "'.");
            return none;
        }

        // the Fire's votes: in "each" mode its per-column shares (0..1000) add to every offered
        // column; otherwise one vote goes to its strongest column, ties broken at random.
        private static int AddFire(List<KeyValuePair<string, Dictionary<string, int>>> tally,
            int[] fire, int[] votes, string[] keys, string prefix, bool each)
        {
            // Shares are clamped to 0..1000 and zeroed for empty slots. Example: fire {300,700,0}
            // in each mode adds 300 and 700 to columns 0 and 1. In the other mode the same input
            // adds one vote to column 1 only.
            if (fire == null)
                return 0;
            int noted = 0;
            var share = new int[votes.Length];
            for (int i = 0; i < votes.Length && i < fire.Length; i++)
                share[i] = string.IsNullOrEmpty(keys[i]) ? 0 : Mathf.Clamp(fire[i], 0, 1000);
            if (each)
            {
                for (int i = 0; i < votes.Length; i++)
                {
                    votes[i] += share[i];
                    if (share[i] > 0)
                        noted += Note(tally, FireName, prefix + keys[i], share[i]);
                }
            }
            else
            {
                int pick = Winner(share);
                if (pick >= 0)
                {
                    votes[pick] += 1;
                    noted += Note(tally, FireName, prefix + keys[pick], 1);
                }
            }
            return noted;
        }

        // nobody voted: one of the offered weathers at random
        private static string AnyOffered(string[] keys)
        {
            // Collects the non-empty keys and picks one uniformly at random; with none offered the
            // result is "".
            var offered = new List<string>();
            foreach (string key in keys)
                if (!string.IsNullOrEmpty(key))
                    offered.Add(key);
            return offered.Count > 0 ? offered[UnityEngine.Random.Range(0, offered.Count)] : "";
        }

        /// <summary>
        /// Returns the index of the highest count, choosing at random among ties, or -1 when every
        /// count is 0. For {2,3,3}: 2 starts the list, 3 replaces it with index 1, and the second 3
        /// adds index 2, so 1 or 2 is returned.
        /// </summary>
        private static int Winner(int[] votes)
        {
            int best = 0;
            var tied = new List<int>();
            for (int i = 0; i < votes.Length; i++)
            {
                if (votes[i] > best)
                {
                    best = votes[i];
                    tied.Clear();
                }
                if (votes[i] == best && best > 0)
                    tied.Add(i);
            }
            return tied.Count > 0 ? tied[UnityEngine.Random.Range(0, tied.Count)] : -1;
        }

        /// <summary>
        /// Drops an open round without counting it; the ledger and the active modifier are left as
        /// they are.
        /// </summary>
        internal static void Cancel()
        {
            if (Current == null)
                return;
            Write(null);
            Plugin.Log.LogInfo(Tag + " Ghost vote cancelled.");
        }

        /// <summary>
        /// Marks the round as owned even offline or on a non-master, so Current serves _local. A
        /// null value removes the Room key for every client.
        /// </summary>
        private static void Write(Round round)
        {
            _local = round;
            _owned = true;
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.IsMasterClient)
            {
                var roundProps = new Hashtable();
                roundProps.Add(RoundKey, round != null ? Pack(round) : null);
                PhotonNetwork.CurrentRoom.SetCustomProperties(roundProps);
            }
        }

        // a modifier from a cluster drawn with the current cluster weights, falling back to any
        // valid one; null when none is left
        private static GhostMod RollMod(List<GhostMod> not, bool rerolled)
        {
            // Draws a cluster in proportion to its weight. With weights {60,30,10}, a roll of 75
            // is not below 60 but is below 90, so it gives Rare.
            int[] weights = FinalAscentWeatherBook.ClusterWeightsNow;
            int total = weights[0] + weights[1] + weights[2];
            int pick = UnityEngine.Random.Range(0, total);
            WeatherCluster cluster = pick < weights[0] ? WeatherCluster.Normal
                : pick < weights[0] + weights[1] ? WeatherCluster.Rare : WeatherCluster.Special;
            var pool = new List<GhostMod>();
            // The first pass takes only valid, unchosen modifiers from the drawn cluster. If that
            // pool is empty, the second pass accepts any valid, unchosen modifier, and null means
            // nothing is left.
            for (int pass = 0; pass < 2 && pool.Count == 0; pass++)
                foreach (GhostMod mod in Mods)
                {
                    if (not.Contains(mod))
                        continue;
                    if (pass == 1 || mod.Cluster == cluster)
                        if (Valid(mod, rerolled))
                            pool.Add(mod);
                }
            return pool.Count > 0 ? pool[UnityEngine.Random.Range(0, pool.Count)] : null;
        }

        private static bool Valid(GhostMod mod, bool rerolled)
        {
            // Checked against the base level, without any shift a modifier may already apply.
            ApoLevel level = FinalAscentApoLevel.Base;
            switch (mod.Key)
            {
                case "reroll":
                case "chaosroll":
                    // A rerolled round never offers another reroll or a chaos roll.
                    return !rerolled;
                case "levelup1":
                case "levelup2":
                    // Level-ups are allowed only below Extreme and never on Normal. Leveling
                    // down needs a base above Relaxed.
                    return level != ApoLevel.Normal && level < ApoLevel.Extreme;
                case "leveldown1":
                    return level > ApoLevel.Relaxed;
                case "cactusball":
                case "tick":
                case "sting":
                    // These three effects are not offered during a ball run.
                    return !FinalAscentSize.BallRun;
                default:
                    return true;
            }
        }

        // ---------------------------------------------------------------- mod state

        // duration modifiers stretch a weather's span
        internal static float Stretch(string mod, float span)
        {
            // Example: a 60 s span becomes 75 s with durup25, 45 s with durdown25 and 120 s with
            // durup100; any other key leaves it unchanged.
            switch (mod)
            {
                case "durup25": return span * 1.25f;
                case "durdown25": return span * 0.75f;
                case "durup100": return span * 2f;
                default: return span;
            }
        }

        /// <summary>
        /// Multiplier for rest time: 0.5 for restdown50, 1.5 for restup50, and 1 for any other key.
        /// </summary>
        internal static float RestFactor(string mod)
        {
            switch (mod)
            {
                case "restdown50": return 0.5f;
                case "restup50": return 1.5f;
                default: return 1f;
            }
        }

        /// <summary>
        /// Runs on the caller's client. The supply drop is summoned here, on whichever client calls
        /// this. The rising counter gives each activation a distinct tag, so the same modifier with
        /// the same end still fires its once-only effects again.
        /// </summary>
        internal static void Activate(string mod, double end)
        {
            if (string.IsNullOrEmpty(mod))
                return;
            // Supply Drop flies its crate at once, not at the end mark
            if (mod == "supply")
                FinalAscentSupplyDrop.Summon();
            // The end uses the round-trip format so ReadActive on other clients parses the same
            // double.
            string value = mod + "|" + end.ToString("R", CultureInfo.InvariantCulture)
                + "|" + _activeId++;
            _activeLocal = value;
            _preShift = 0;
            _activeMod = mod;
            _activeEnd = end;
            _activeTag = value;
            // Shift is set at once, so level logic sees it before the next Frame.
            Shift = ShiftOf(mod);
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.IsMasterClient)
            {
                var activeProps = new Hashtable();
                activeProps.Add(ActiveKey, value);
                PhotonNetwork.CurrentRoom.SetCustomProperties(activeProps);
            }
            Plugin.Log.LogInfo(Tag + " Ghost vote: modifier '" + mod + "' acts until " + end.ToString("0") + ".");
        }

        // Ends the running modifier (master only): with keep, its end mark moves to now unless
        // it has already been reached; without, the entry is cleared.
        internal static void EndActive(bool keep = false)
        {
            // A non-master in a room cannot end the modifier, while offline play always can. The
            // pending local entry is preferred over the Room copy.
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
                return;
            _preShift = 0;
            string current = _activeLocal;
            object raw;
            if (string.IsNullOrEmpty(current) && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(ActiveKey, out raw))
                current = raw as string;
            if (string.IsNullOrEmpty(current))
                return;
            string[] parts = current.Split('|');
            double end;
            double now = FinalAscentWeatherCycle.Now();
            // An unreadable entry, or an end that has already been reached when keep is set,
            // leaves everything as it is.
            if (parts.Length < 3
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out end)
                || (keep && FinalAscentWeatherCycle.Reached(now, end)))
                return;
            // With keep, the end is set to now and "e" is appended to the id, giving a string
            // different from the original tag. Without keep, null removes the Room entry.
            string next = keep ? parts[0] + "|" + now.ToString("R", CultureInfo.InvariantCulture) + "|" + parts[2] + "e" : null;
            _activeLocal = next;
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
            {
                var activeProps = new Hashtable();
                activeProps.Add(ActiveKey, next);
                PhotonNetwork.CurrentRoom.SetCustomProperties(activeProps);
            }
            Plugin.Log.LogInfo(Tag + " Ghost vote: modifier '" + parts[0]
                + "' ends with its weather" + (keep ? "" : " (lapsed)") + ".");
        }

        // the level shift of the running or pre-set modifier
        internal static int Shift { get; private set; }

        /// <summary>
        /// Level change per modifier: +1, +2 or -1; every other key gives 0.
        /// </summary>
        private static int ShiftOf(string mod)
        {
            switch (mod)
            {
                case "levelup1": return 1;
                case "levelup2": return 2;
                case "leveldown1": return -1;
                default: return 0;
            }
        }

        /// <summary>
        /// Sets a shift ahead of any activation; Frame keeps reporting it while nothing is running,
        /// and Activate and EndActive reset it to 0.
        /// </summary>
        internal static void PreShift(string mod) { _preShift = Shift = ShiftOf(mod); }

        /// <summary>
        /// 0.25 only while a tailwind modifier is running, and 1 otherwise and after its end.
        /// </summary>
        internal static float StaminaShare => _activeMod == "tailwind"
            && !FinalAscentWeatherCycle.Reached(_activeEnd) ? TailwindShare : 1f;

        // Drunk vision is on until its end time
        internal static bool Drunk => _drunkUntil > 0f && Time.time < _drunkUntil;

        /// <summary>Turns drunk vision on for DrunkSeconds from now (the ghost vote's drunk, and a jelly sting's).</summary>
        internal static void MakeDrunk()
        {
            // A new call pushes the end forward from now rather than adding time.
            _drunkUntil = Time.time + DrunkSeconds;
        }

        /// <summary>
        /// Empty once the end mark is reached, even though _activeMod still holds the key.
        /// </summary>
        internal static string ActiveMod
            => _activeMod.Length > 0 && !FinalAscentWeatherCycle.Reached(_activeEnd) ? _activeMod : "";

        // ---------------------------------------------------------------- per frame

        internal static void Frame()
        {
            // a non-master holding stale _local copy would mask the remote master's write
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
            {
                // Dropping ownership here makes Current and ReadActive read the Room properties on
                // a client that has lost the master role.
                _owned = false;
                _activeLocal = null;
            }
            // Must run first, so every check below sees this frame's active entry.
            ReadActive();
            FinalAscentGhostStick.DropFromDead();
            double now = FinalAscentWeatherCycle.Now();

            // running means a key is set and its end mark is not yet reached; Shift falls back to
            // the pre-set shift otherwise.
            bool running = !string.IsNullOrEmpty(_activeMod) && !FinalAscentWeatherCycle.Reached(now, _activeEnd);
            Shift = running ? ShiftOf(_activeMod) : _preShift;

            Character me = Character.localCharacter;
            // Effects apply only to a living local character while the apocalypse is active.
            bool alive = me != null && me.data != null && !me.data.dead && FinalAscentApocalypse.Active;

            // energy boost: once per modifier, until its end mark
            if (running && _activeMod == "energy" && alive && _energized != _activeTag)
            {
                // The tag guards against applying the boost again on later frames; the grant lasts
                // for what remains of the window.
                _energized = _activeTag;
                _energyUntil = _activeEnd;
                Energize(me, (float)FinalAscentWeatherCycle.Gap(now, _activeEnd));
            }
            // a window cut short takes its effect back
            if (_energyUntil > 0.0 && (!running || _activeMod != "energy"))
            {
                // The boost is removed only when more than half a second of it was left; closer to
                // its end it is left to expire on its own. The same rule holds for the boost and
                // shield blocks below.
                if (!FinalAscentWeatherCycle.Reached(now, _energyUntil - 0.5)
                    && me != null && me.refs != null && me.refs.afflictions != null)
                    me.refs.afflictions.RemoveAffliction(Affliction.AfflictionType.FasterBoi);
                _energyUntil = 0.0;
            }
            // The tag is consumed even when the character is dead, so a character revived within
            // the same window does not get the effect late.
            if (running && _onceTag != _activeTag)
            {
                _onceTag = _activeTag;
                if (alive)
                    Once(me, _activeMod, (float)FinalAscentWeatherCycle.Gap(now, _activeEnd));
            }

            // Removes the infinite-stamina grant if the megaboost window ended or was replaced
            // before the grant ran out.
            if (_boostUntil > 0.0 && (!running || _activeMod != "megaboost"))
            {
                if (!FinalAscentWeatherCycle.Reached(now, _boostUntil - 0.5)
                    && me != null && me.refs != null && me.refs.afflictions != null)
                    me.refs.afflictions.RemoveAffliction(Affliction.AfflictionType.InfiniteStamina);
                _boostUntil = 0.0;
            }

            // Removes the invincibility grant if the shield window ended or was replaced before
            // the grant ran out.
            if (_shieldUntil > 0.0 && (!running || _activeMod != "shield"))
            {
                if (!FinalAscentWeatherCycle.Reached(now, _shieldUntil - 0.5)
                    && me != null && me.refs != null && me.refs.afflictions != null)
                    me.refs.afflictions.RemoveAffliction(Affliction.AfflictionType.Invincibility);
                _shieldUntil = 0.0;
            }
            // Delayed effects are checked every frame, whatever modifier is running now.
            Ice(me, alive);
            Strikes(me, alive, running);
            FinalAscentGhostJet.Tick(me, alive);

            // a blessing lands once its window has ended, within 30 s
            if (_activeMod == "blessing" && !running && _blessed != _activeTag
                && FinalAscentWeatherCycle.Gap(_activeEnd, now) < 30)
            {
                _blessed = _activeTag;
                if (alive)
                    Bless(me);
            }

            // Called every frame, so the HUD comes back as soon as the blind window ends or the
            // character dies.
            Blind(running && alive && _activeMod == "blind");
        }

        // reads the "mod|end|id" Room entry
        private static void ReadActive()
        {
            // Non-masters always read the Room. A master reads it only when it has no pending
            // local copy, since the Room may still hold the previous value.
            string current = _activeLocal;
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                && (!PhotonNetwork.IsMasterClient || _activeLocal == null))
            {
                object raw;
                current = PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(ActiveKey, out raw)
                    ? raw as string : null;
            }
            // A missing entry clears the key and tag, so any pending once-per-window effect for it
            // will not fire.
            if (string.IsNullOrEmpty(current))
            {
                _activeMod = "";
                _activeTag = "";
                return;
            }
            // The same string as last time is not parsed again; a malformed entry keeps the
            // previous values.
            if (current == _activeTag)
                return;
            string[] parts = current.Split('|');
            double end;
            if (parts.Length < 3 || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out end))
                return;
            _activeMod = parts[0];
            _activeEnd = end;
            _activeTag = current;
        }

        // once-per-window modifiers on the own character
        private static void Once(Character me, string mod, float seconds)
        {
            // Without an afflictions component nothing is applied, and the once-only tag stays
            // consumed.
            CharacterAfflictions afflictions = me.refs != null ? me.refs.afflictions : null;
            if (afflictions == null)
                return;
            int status = ModStatus(mod);
            // depetrify and decurse must be checked before the status branch, since ModStatus maps
            // them to statuses too; here they remove status instead of adding it.
            if (mod == "depetrify" || mod == "snack")
                afflictions.SubtractStatus(mod == "snack" ? CharacterAfflictions.STATUSTYPE.Hunger : CharacterAfflictions.STATUSTYPE.Crystalization, Dose, false);
            else if (mod == "decurse")
                afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Curse, CurseRelief, false);
            else if (mod == "stamina25")
                me.AddExtraStamina(BonusStamina);
            else if (mod == "pandora")
                Pandora(me);
            else if (mod == "drunk")
                MakeDrunk();
            else if (mod == "jetpack")
                FinalAscentGhostJet.Fill();
            else if (mod == "cactusball")
                FinalAscentGhostStick.CactusBall(me);
            else if (mod == "tick")
                FinalAscentGhostStick.Tick(me);
            else if (mod == "paralysis")
                _twitchAt = Time.time + Moment(seconds);
            else if (mod == "lightning")
                _smiteAt = Time.time + Moment(seconds);
            else if (mod == "sting")
                VenomSting(me);
            else if (mod == "healshroom")
                HealShroom(me);
            else if (status >= 0)
            {
                // The remaining status modifiers, "afflict.<n>", add one Dose of their status.
                FinalAscentBoneHarm.Mark(1f);
                afflictions.AddStatus((CharacterAfflictions.STATUSTYPE)status, Dose);
            }
            else if (mod == "megaboost")
            {
                // The stamina grant covers half the remaining window, at least 1 s: for example,
                // 40 s left gives 20 s.
                float boost = Mathf.Max(1f, seconds * 0.5f);
                afflictions.AddAffliction(new Affliction_InfiniteStamina(boost));
                _boostUntil = FinalAscentWeatherCycle.Now() + boost;
            }
            else if (mod == "shield")
            {
                Affliction_Invincibility shield = new Affliction_Invincibility();
                // Invincibility lasts the whole remaining window, at least 1 s.
                shield.totalTime = Mathf.Max(1f, seconds);
                afflictions.AddAffliction(shield);
                _shieldUntil = FinalAscentWeatherCycle.Now() + seconds;
            }
            else if (mod == "ice")
            {
                // The slip is scheduled 0.2 to 1.6 s ahead, and Ice gives it up 6 s after that.
                _slipAt = Time.time + UnityEngine.Random.Range(0.2f, 1.6f);
                _slipGiveUp = _slipAt + 6f;
            }
            else if (mod == "butterfinger")
            {
                Butterfinger(me);
                // Butterfinger logs its own result, so the shared log line is skipped; unknown
                // keys also return without a log.
                return;
            }
            else
                return;
            Plugin.Log.LogInfo(Tag + " Ghost vote: '" + mod + "' for the own character.");
        }

        // black ice: topple once the character stands on the ground; give up after 6 s
        private static void Ice(Character me, bool alive)
        {
            // Waits until the scheduled time; dying or passing the give-up time cancels the slip.
            if (_slipAt <= 0f || Time.time < _slipAt)
                return;
            if (!alive || Time.time > _slipGiveUp)
            {
                _slipAt = 0f;
                return;
            }
            // Topples only when the character is grounded and not climbing, on ropes or vines, or
            // falling; otherwise it tries again next frame.
            if (me.data.isGrounded && !me.data.isClimbing && !me.data.isRopeClimbing
                && !me.data.isVineClimbing && me.data.fallSeconds <= 0f)
            {
                _slipAt = 0f;
                FinalAscentWindStorm.Topple(me, null);
                Plugin.Log.LogInfo(Tag + " Ghost vote: black ice - slipped.");
            }
        }

        // a strike moment between 5 s and 80 % of the window (at least 6 s)
        private static float Moment(float seconds)
            => UnityEngine.Random.Range(StrikeEarliest, Mathf.Max(6f, seconds * StrikeLatestShare));

        // paralysis and lightning: retried once per second until they land; paused while spared
        private static void Strikes(Character me, bool alive, bool running)
        {
            // While the rest pause spares the character, both pending times move forward by the
            // frame's length, which pauses their countdown.
            if (FinalAscentRestPause.Spares(me))
            {
                if (_twitchAt > 0f) _twitchAt += Time.deltaTime;
                if (_smiteAt > 0f) _smiteAt += Time.deltaTime;
                return;
            }
            // Twitch and Smite return true when they land. A false result retries 1 s later, and
            // death, the window's end or a change of modifier cancels the strike.
            if (_twitchAt > 0f && Time.time >= _twitchAt)
                _twitchAt = !alive || !running || _activeMod != "paralysis"
                    || FinalAscentThunder.Twitch(me) ? 0f : Time.time + 1f;
            if (_smiteAt > 0f && Time.time >= _smiteAt)
                _smiteAt = !alive || !running || _activeMod != "lightning"
                    || FinalAscentThunder.Smite(me) ? 0f : Time.time + 1f;
        }

        // Poison sting: a dart of 30-50 % poison, a little of it at once and the rest as
        // poison over three seconds, with a camera shake near the character
        internal static void VenomSting(Character me)
        {
            // Example: a 0.40 dart adds 0.025 now, and (0.40 - 0.025) / 3 = 0.125 is passed as the
            // over-time amount for 3 s.
            float dart = UnityEngine.Random.Range(StingLeast, Mathf.Min(StingMost, 0.5f));
            me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, StingNow);
            me.refs.afflictions.AddAffliction(
                new Affliction_PoisonOverTime(StingSeconds, 0f, (dart - StingNow) / StingSeconds));
            if (GamefeelHandler.instance != null)
                GamefeelHandler.instance.AddPerlinShakeProximity(me.Center, 8f, StingLeast, 18f, 10f);
            Plugin.Log.LogInfo(Tag + " Ghost vote: poison sting, " + (dart * 100f).ToString("0") + " poison.");
        }

        // a Heal-O-Shroom puff spawned at the own feet
        private static void HealShroom(Character me)
        {
            Vector3 at = me.Center;
            RaycastHit hit;
            // Looks down up to 2.5 m, converted into world units, for solid ground; with no hit
            // the puff spawns at the character's center.
            if (Physics.Raycast(me.Center, Vector3.down, out hit, 2.5f / CharacterStats.unitsToMeters,
                FinalAscentThunder.Solid, QueryTriggerInteraction.Ignore))
                at = hit.point;
            PhotonNetwork.Instantiate(HealPuff, at,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f), 0);
        }

        // Butterfinger: half a chance to drop a random droppable item from the first three slots
        private static void Butterfinger(Character me)
        {
            CharacterItems items = me.refs.items;
            // Half of all calls drop nothing; a character without items or a player also drops
            // nothing.
            if (items == null || me.player == null || UnityEngine.Random.value < 0.5f)
            {
                Plugin.Log.LogInfo(Tag + " Ghost vote: Butterfinger - nothing dropped.");
                return;
            }
            var slots = new List<byte>();
            for (byte i = 0; i < 3; i++)
            {
                ItemSlot slot = me.player.GetItemSlot(i);
                // Only filled slots 0 to 2 count, and an item without a prefab is treated as
                // droppable.
                if (slot != null && !slot.IsEmpty() && (slot.prefab == null || slot.prefab.UIData.canDrop))
                    slots.Add(i);
            }
            if (slots.Count == 0)
                return;
            byte pick = slots[UnityEngine.Random.Range(0, slots.Count)];
            ItemSlot dropping = me.player.GetItemSlot(pick);
            FinalAscentBallBody ball = FinalAscentBallBody.Rolled(me);
            Vector3 where;
            if (ball != null)
            {
                // just outside the ball in the look direction, short of any terrain in the way
                Vector3 away = me.data.lookDirection_Flat;
                where = ball.Middle + away * (ball.Radius + 0.4f) + Vector3.up * 0.2f;
                RaycastHit hit;
                // The drop point is moved back along the look direction from any terrain between
                // the ball and the point, so the item does not land inside it.
                if (Physics.Linecast(ball.Middle, where, out hit, (int)HelperFunctions.terrainMapMask,
                    QueryTriggerInteraction.Ignore))
                    where = hit.point - away * Dose;
            }
            else
            {
                // in front of the hip, along its flat forward bearing
                Transform hand = me.refs.ragdoll.partDict[BodypartType.Hip].Rig.transform;
                Vector3 forward = hand.forward;
                forward.y = 0f;
                where = hand.position + (forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward) * 0.6f
                    + Vector3.up * StingLeast;
            }
            // the held item drops where it is; any other slot drops at the chosen spot
            Item held = me.data.currentItem;
            // Dropping the held item needs DropItemRpc with its transform and data; a stowed slot
            // is dropped by index at the chosen spot.
            if (held != null && items.currentSelectedSlot.IsSome && items.currentSelectedSlot.Value == pick)
                items.photonView.RPC("DropItemRpc", RpcTarget.All, 0f, pick, held.transform.position,
                    Vector3.zero, held.transform.rotation, dropping.data, true);
            else
                items.photonView.RPC("DropItemFromSlotRPC", RpcTarget.All, pick, where);
            Plugin.Log.LogInfo(Tag + " Ghost vote: Butterfinger - slot " + pick + " ("
                + dropping.GetPrefabName() + ") dropped.");
        }

        // energy boost: the Energy Drink's effect, lasting until the end mark, without the drowsy tail
        private static double _energyUntil;
        private static void Energize(Character me, float seconds)
        {
            // Reads the drink's affliction from its prefab and copies it, so the shared prefab
            // asset keeps its own settings.
            GameObject prefab = Resources.Load<GameObject>("0_Items/Energy Drink");
            Action_ApplyAffliction applicator = prefab != null
                ? prefab.GetComponent<Action_ApplyAffliction>()
                : null;
            Affliction_FasterBoi stock = applicator != null
                ? applicator.affliction as Affliction_FasterBoi
                : null;
            if (stock == null)
            {
                Plugin.Log.LogWarning(Tag + " Ghost vote: Energy Drink found without FasterBoi - no energy boost.");
                return;
            }
            var grant = (Affliction_FasterBoi)stock.Copy();
            grant.totalTime = Mathf.Max(1f, seconds);
            // Zero drowsiness on end removes the drink's drowsy tail.
            grant.drowsyOnEnd = 0f;
            me.refs.afflictions.AddAffliction(grant);
            Plugin.Log.LogInfo(Tag + " Ghost vote: energy boost for " + seconds.ToString("0") + " s.");
        }

        // the Pandora's Box chaos effect on the own character
        private static void Pandora(Character me)
        {
            // Takes the first chaos affliction found among the prefab's components, inactive ones
            // included, and applies a copy of it.
            GameObject crate = Resources.Load<GameObject>(PandoraItem);
            Affliction_Chaos chaos = null;
            if (crate != null)
                foreach (Action_ApplyAffliction gift in crate.GetComponentsInChildren<Action_ApplyAffliction>(true))
                {
                    chaos = gift.affliction as Affliction_Chaos;
                    if (chaos != null)
                        break;
                }
            if (chaos == null)
            {
                Plugin.Log.LogWarning(Tag + " Ghost vote: '" + PandoraItem + "' found without chaos effect - no Pandora roll.");
                return;
            }
            me.refs.afflictions.AddAffliction(chaos.Copy());
        }

        // Blessing: heal up to 25 % in total, always from the worst remaining status, skipping
        // hunger, weight, thorns and webs
        private static void Bless(Character me)
        {
            CharacterAfflictions afflictions = me.refs.afflictions;
            float left = Blessing;
            var report = new System.Text.StringBuilder();
            // Each pass heals the worst status left. The pass limit of 16 bounds the loop, and it
            // stops when the budget is spent or nothing is left to heal.
            for (int pass = 0; pass < 16 && left > 0.0001f; pass++)
            {
                CharacterAfflictions.STATUSTYPE worst = CharacterAfflictions.STATUSTYPE.Injury;
                float worstValue = 0f;
                foreach (CharacterAfflictions.STATUSTYPE status in
                    (CharacterAfflictions.STATUSTYPE[])Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE)))
                {
                    if (status == CharacterAfflictions.STATUSTYPE.Hunger
                        || status == CharacterAfflictions.STATUSTYPE.Weight
                        || status == CharacterAfflictions.STATUSTYPE.Thorns
                        || status == CharacterAfflictions.STATUSTYPE.Web)
                        continue;
                    float now = afflictions.GetCurrentStatus(status);
                    if (now > worstValue)
                    {
                        worstValue = now;
                        worst = status;
                    }
                }
                if (worstValue <= 0.0001f)
                    break;
                // The amount is rounded to steps of 0.025 and is never below one step. With 0.25
                // left and poison at 0.40, all 0.25 goes to poison. A 0.06 status takes 0.05 (2.4
                // steps rounded to 2).
                float share = Mathf.Max(StingNow, Mathf.Round(
                    Mathf.Min(left, worstValue) / StingNow)
                    * StingNow);
                afflictions.SubtractStatus(worst, share, false);
                left -= share;
                report.Append(worst).Append(' ').Append(Mathf.RoundToInt(share * 100f)).Append(' ');
            }
            Plugin.Log.LogInfo(Tag + " Ghost blessing: "
                + (report.Length > 0 ? report.ToString().Trim() : "nothing to heal") + ".");
        }

        // Blind: the HUD canvas fades to nothing while the modifier runs and comes back afterwards
        private static void Blind(bool on)
        {
            Canvas hud = GUIManager.instance != null ? GUIManager.instance.hudCanvas : null;
            if (on && hud != null)
            {
                // The original alpha is saved only on the first hiding frame, so the restore
                // returns the HUD to its state from before the modifier.
                if (_hidden == null)
                {
                    _hidden = hud.GetComponent<CanvasGroup>();
                    if (_hidden == null)
                        _hidden = hud.gameObject.AddComponent<CanvasGroup>();
                    _hiddenWas = _hidden.alpha;
                }
                _hidden.alpha = 0f;
            }
            else if (_hidden != null)
            {
                // The group is released after restoring, so the next blind window saves the alpha
                // again.
                _hidden.alpha = _hiddenWas;
                _hidden = null;
            }
        }

        // ---------------------------------------------------------------- tally ledger

        // name -> (key -> count). The master keeps its last written tally in memory and
        // mirrors it into the Room property.
        private static readonly List<KeyValuePair<string, Dictionary<string, int>>> Ledger
            = new List<KeyValuePair<string, Dictionary<string, int>>>();

        /// <summary>
        /// Adds count to name's counter for key, creating the name's record if needed; with
        /// duplicate names the last record wins. It always returns 1, so callers count notes rather
        /// than votes.
        /// </summary>
        private static int Note(List<KeyValuePair<string, Dictionary<string, int>>> all,
            string name, string key, int count)
        {
            Dictionary<string, int> counters = null;
            foreach (KeyValuePair<string, Dictionary<string, int>> kv in all)
                if (kv.Key == name)
                    counters = kv.Value;
            if (counters == null)
            {
                counters = new Dictionary<string, int>();
                all.Add(new KeyValuePair<string, Dictionary<string, int>>(name, counters));
            }
            int held;
            counters.TryGetValue(key, out held);
            counters[key] = held + count;
            return 1;
        }

        internal static List<KeyValuePair<string, Dictionary<string, int>>> ReadTally()
        {
            string raw = null;
            object stored;
            // The master with a non-empty ledger, or any client without a Room tally, gets a deep
            // copy of the in-memory ledger, so Close can add to it freely.
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(TallyKey, out stored))
                raw = stored as string;
            if (raw == null || (PhotonNetwork.IsMasterClient && Ledger.Count > 0))
            {
                var copy = new List<KeyValuePair<string, Dictionary<string, int>>>();
                foreach (KeyValuePair<string, Dictionary<string, int>> pair in Ledger)
                    copy.Add(new KeyValuePair<string, Dictionary<string, int>>(pair.Key,
                        new Dictionary<string, int>(pair.Value)));
                if (raw == null || copy.Count > 0)
                    return copy;
            }
            var all = new List<KeyValuePair<string, Dictionary<string, int>>>();
            // The stored format separates name records with one control character, a name from its
            // counters with another, and counters with commas as key=count. Records without a name
            // are skipped.
            foreach (string record in raw.Split('\u001E'))
            {
                int mark = record.IndexOf('\u001F');
                if (mark <= 0)
                    continue;
                var counters = new Dictionary<string, int>();
                foreach (string pair in record.Substring(mark + 1).Split(','))
                {
                    int equals = pair.IndexOf('=');
                    int count;
                    // Counter entries without an '=' or with a count that does not parse are
                    // dropped.
                    if (equals > 0 && int.TryParse(pair.Substring(equals + 1), out count))
                        counters[pair.Substring(0, equals)] = count;
                }
                all.Add(new KeyValuePair<string, Dictionary<string, int>>(record.Substring(0, mark), counters));
            }
            return all;
        }

        private static void WriteTally(List<KeyValuePair<string, Dictionary<string, int>>> all)
        {
            // The list passed in becomes the new ledger; it holds the same dictionaries as the
            // list.
            Ledger.Clear();
            var sb = new System.Text.StringBuilder();
            foreach (KeyValuePair<string, Dictionary<string, int>> pair in all)
            {
                Ledger.Add(pair);
                if (sb.Length > 0)
                    sb.Append('\u001E');
                // Both separator characters are replaced with spaces in names, so a nickname
                // cannot split a record.
                sb.Append(pair.Key.Replace('\u001E', ' ').Replace('\u001F', ' ')).Append('\u001F');
                bool first = true;
                foreach (KeyValuePair<string, int> kv in pair.Value)
                {
                    if (!first)
                        sb.Append(',');
                    first = false;
                    sb.Append(kv.Key).Append('=').Append(kv.Value);
                }
            }
            // Only the master writes the Room property; offline, the ledger stays in memory only.
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.IsMasterClient)
            {
                var tallyProps = new Hashtable();
                tallyProps.Add(TallyKey, sb.ToString());
                PhotonNetwork.CurrentRoom.SetCustomProperties(tallyProps);
            }
        }

        // ---------------------------------------------------------------- lifecycle

        internal static void Clear()
        {
            // Resets the round, ownership, ballot, ledger, HUD, drunk vision and jetpack. The
            // once-only tags are kept, so an already consumed activation does not fire again.
            _local = null;
            _owned = false;
            _activeLocal = null;
            _preShift = 0;
            _mine = new Ballot { Round = -1, Weather = -1, Mod = -1 };
            Ledger.Clear();
            Blind(false);
            _drunkUntil = 0f;
            FinalAscentGhostJet.Reset();
            // A null value removes each of the three Room keys; only the master can do this, and
            // other clients clear just their local state.
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.IsMasterClient)
            {
                var clearProps = new Hashtable();
                clearProps.Add(RoundKey, null);
                clearProps.Add(ActiveKey, null);
                clearProps.Add(TallyKey, null);
                PhotonNetwork.CurrentRoom.SetCustomProperties(clearProps);
            }
        }
    }
}
