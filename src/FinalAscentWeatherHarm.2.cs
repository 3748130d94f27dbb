// Per-weather harm ledger: what each weather put on the local player,
// in hundredths, keyed by weather and then by amount type. The local
// numbers travel as one packed player property (PlayerKey), pushed at
// most every few seconds; the numbers of players who left are kept by
// the host in one room property (GoneKey). Worst-ever peaks merge by
// maximum, everything else by adding.
namespace TrueFinalAscent
{
    /// <summary>
    /// All state is static and shared by every caller. The recording calls (Note, Healed, Drained,
    /// Gained, Deed, DeedMax, Frame, Peaks) write the local numbers into Mine and set _dirty. Tick
    /// later packs Mine into the local player property. Keep and Forget look after the host's list
    /// of departed players. Everyone rebuilds one by-name view from all these sources for the
    /// readers: Totals, Breakdown, BreakdownAll, Ledger and SumsOf.
    /// </summary>
    internal static class FinalAscentWeatherHarm
    {
        /// <summary>
        /// The property holds the string Pack builds from Mine. Tick writes it, Clear removes it,
        /// and Keep, LedgerForSave and Everyone read it from each player.
        /// </summary>
        internal const string PlayerKey = "APOAF";
        // Amount codes: 0.. are the game's status types, 90-91 are stamina
        // taken and given, 100 + status type is what a weather healed.
        internal const int StaminaTaken = 90;
        /// <summary>
        /// SumsOf keeps only slots from 0 up to but not including StaminaTaken. Stamina, healed
        /// amounts and deeds are therefore never part of a player's status sums.
        /// </summary>
        internal const int StaminaGiven = 91;
        /// <summary>
        /// Healed stores a cure of status type t in slot t + 100, so a healed type 3 lands in slot
        /// 103.
        /// </summary>
        internal const int HealShift = 100;
        // The run's own feats: codes no status type can collide with.
        internal const int DeedShift = 200;
        /// <summary>
        /// The first deed code equals DeedShift. Deed and DeedMax take these codes as the slot,
        /// beside the status slots of the same weather.
        /// </summary>
        internal const int DeedSlip = 200;
        internal const int DeedZombies = 201;
        internal const int DeedBombs = 202;
        internal const int DeedShrooms = 203;
        internal const int DeedBeasts = 204;
        internal const int DeedDarkSeconds = 205;
        internal const int DeedHunts = 206;
        internal const int DeedWispTaken = 208;
        internal const int DeedWispMissed = 209;
        internal const int DeedRopes = 210;
        internal const int DeedFlutter = 211;
        internal const int DeedWorms = 212;
        // Peaks: kept as the largest value ever seen, not as a sum.
        internal const int DeedColdPeak = 213;
        internal const int DeedStonePeak = 214;
        /// <summary>
        /// Frame feeds storm meters and antigravity rise meters. Both add up like other deeds,
        /// because only the three slots named in Peak merge by maximum.
        /// </summary>
        internal const int DeedStormMeters = 215;
        internal const int DeedRiseMeters = 216;
        /// <summary>
        /// Frame records the bounce height through DeedMax, so the slot keeps the highest climb
        /// rather than a sum.
        /// </summary>
        internal const int DeedBounceHigh = 217;
        internal const int DeedBeastZombie = 220;
        internal const int DeedBeastBeetle = 221;
        internal const int DeedBeastScorpion = 222;
        internal const int DeedBeastTrap = 223;
        internal const int DeedBeastFrog = 224;
        internal const int DeedFaint = 225;
        internal const int DeedDeath = 226;
        internal const int DeedLightningHit = 227;
        internal const int DeedLightningDodge = 228;
        internal const int DeedSafeSeconds = 229;
        internal const int DeedSwum = 230;
        internal const int DeedBubbles = 231;
        internal const int DeedSwept = 232;
        internal const int DeedThrown = 233;
        internal const int DeedAvaDodged = 234;
        internal const int DeedRockHit = 235;
        internal const int DeedCacti = 236;
        internal const int DeedBallHits = 237;
        internal const int DeedRolled = 238;
        internal const int DeedMunched = 239;
        internal const int DeedHotFloor = 240;
        // Status types the petrify, moon and blood weathers charge.
        private const CharacterAfflictions.STATUSTYPE PetrifyStatus = (CharacterAfflictions.STATUSTYPE)13;
        /// <summary>
        /// Both casts are referenced only in the Blamed table: PetrifyStatus for petrify and moon,
        /// BloodStatus for blood.
        /// </summary>
        private const CharacterAfflictions.STATUSTYPE BloodStatus = (CharacterAfflictions.STATUSTYPE)14;
        /// <summary>
        /// The local character's centre on the previous Frame. It only counts while _hasWas is
        /// true, and that flag drops whenever the character is missing or dead, so the first frame
        /// afterwards measures no step.
        /// </summary>
        private static UnityEngine.Vector3 _was = UnityEngine.Vector3.zero;
        private static bool _hasWas;
        /// <summary>
        /// Set by Blown and zeroed at the end of every live Frame, so one push only counts for the
        /// movement of the frame that follows it.
        /// </summary>
        private static UnityEngine.Vector3 _blown = UnityEngine.Vector3.zero;
        /// <summary>
        /// Time.time when Bounced last armed a bounce. Frame compares it against BounceWindow.
        /// </summary>
        private static float _bounceAt;
        // The bounce has to leave the ground first: the landing that
        // started it is not the end of the climb.
        private static bool _bounceAloft;
        /// <summary>
        /// Seconds a bounce may last. One armed at 20.0 s is dropped on the first Frame after 28.0
        /// s, even while still airborne.
        /// </summary>
        private const float BounceWindow = 8f;

        /// <summary>
        /// Raises a slot to value only when value is larger than what is stored, and stores it
        /// unscaled, unlike Put's hundredths. With 40 stored, a value of 35 changes nothing and 52
        /// replaces it and marks the ledger for the next push. Non-positive values, an empty
        /// weather, an inactive run and an encore replay are all ignored.
        /// </summary>
        internal static void DeedMax(string weather, int slot, float value)
        {
            if (value <= 0f || string.IsNullOrEmpty(weather)
                || !FinalAscentApocalypse.Active || FinalAscentWeatherEncore.Showing)
            {
                return;
            }
            System.Collections.Generic.Dictionary<int, float> mine;
            // The per-weather map is created on first use, so callers never need to register a
            // weather beforehand.
            if (!Mine.TryGetValue(weather, out mine))
            {
                mine = new System.Collections.Generic.Dictionary<int, float>();
                Mine[weather] = mine;
            }
            float had;
            // A missing slot leaves had at 0, so any positive first value is stored.
            mine.TryGetValue(slot, out had);
            if (value <= had)
            {
                return;
            }
            mine[slot] = value;
            _dirty = true;
        }

        /// <summary>
        /// Counts a feat. The raw count goes to FinalAscentBadgeWeather.Deed, and many / 100 goes
        /// to Put, whose ×100 brings it back. Deed(w, DeedBombs) therefore adds exactly 1 to slot
        /// 202.
        /// </summary>
        internal static void Deed(string weather, int slot, float many = 1f)
        {
            if (many <= 0f || string.IsNullOrEmpty(weather)
                || !FinalAscentApocalypse.Active)
            {
                return;
            }
            // The badge call comes before Put and does not check the encore flag here. During an
            // encore only Put's recording is skipped.
            FinalAscentBadgeWeather.Deed(weather, slot, many);
            Put(weather, slot, many / 100f);
        }

        // The player was pushed by the storm's wind: the direction carries
        // into the next Frame, where the distance travelled is known.
        internal static void Blown(UnityEngine.Vector3 where) { _blown = where; }

        // A mushroom bounce has just started: the height this climb starts from.
        internal static void Bounced(float fromHeight)
        {
            // Arms tracking only while FinalAscentWeatherTally.ShroomTime allows it. _bounceAloft
            // starts false so the grounded start of the jump is not read as its landing.
            if (FinalAscentWeatherTally.ShroomTime())
            {
                _bounceFrom = fromHeight;
                _bounceAt = UnityEngine.Time.time;
                _bounceAloft = false;
            }
        }

        /// <summary>
        /// Runs the per-frame measurements for the local character: wind travel, antigravity rise
        /// and the mushroom bounce height. Each frame compares the current centre with the one from
        /// the previous frame.
        /// </summary>
        internal static void Frame()
        {
            Character character = Character.localCharacter;
            // With no live character, all movement memory is dropped and any armed bounce is
            // disarmed. A respawn then starts fresh.
            if (character == null || character.data == null || character.data.dead)
            {
                _hasWas = false;
                _blown = UnityEngine.Vector3.zero;
                _bounceFrom = float.NaN;
                return;
            }
            UnityEngine.Vector3 now = character.Center;
            // On the first live frame there is no previous position, so only the position is
            // stored.
            if (_hasWas)
            {
                UnityEngine.Vector3 step = now - _was;
                if (_blown != UnityEngine.Vector3.zero)
                {
                    // Only the part of the step along the wind direction counts. With a step of
                    // (3,0,4) and a push towards (0,0,2), the normalized direction is (0,0,1),
                    // giving 4 units before conversion to meters.
                    float across = UnityEngine.Vector3.Dot(step, _blown.normalized);
                    // Movement against the wind gives a negative projection and is ignored rather
                    // than subtracted.
                    if (across > 0f)
                    {
                        FinalAscentWeatherApi.Deed("storm", DeedStormMeters,
                            across * CharacterStats.unitsToMeters);
                    }
                }
                // Counts only upward steps while FinalAscentAntigrav.Carries holds, so falling
                // back down never lowers the total.
                if (FinalAscentAntigrav.Carries(character) && step.y > 0f)
                {
                    FinalAscentWeatherApi.Deed("antigrav", DeedRiseMeters,
                        step.y * CharacterStats.unitsToMeters);
                }
            }
            _was = now;
            _hasWas = true;
            // The wind direction is cleared after use. A Blown call must come again before the
            // next frame's step counts.
            _blown = UnityEngine.Vector3.zero;
            if (!float.IsNaN(_bounceFrom))
            {
                CharacterData haveit = character.data;
                // The bounce ends on any climbing, on touching ground after having left it, or
                // after BounceWindow seconds. Setting _bounceFrom to NaN disarms it.
                if (haveit.isClimbingAnything
                    || (_bounceAloft && haveit.isGrounded)
                    || UnityEngine.Time.time - _bounceAt > BounceWindow)
                {
                    // Climbing, landed again, or the window ran out: the bounce is over.
                    _bounceFrom = float.NaN;
                }
                else
                {
                    // The first airborne frame marks the bounce as aloft. From then on a grounded
                    // frame counts as the landing.
                    if (!haveit.isGrounded)
                    {
                        _bounceAloft = true;
                    }
                    // Height gained over the start, converted to meters. A start at 10 and a
                    // centre at 13.5 give 3.5 units times unitsToMeters, and DeedMax keeps only
                    // the highest such value.
                    float above = (now.y - _bounceFrom) * CharacterStats.unitsToMeters;
                    if (above > 0f)
                    {
                        DeedMax("shroomrain", DeedBounceHigh, above);
                    }
                }
            }
        }

        /// <summary>
        /// Note treats an empty culprit as no current weather.
        /// </summary>
        internal static string Now() { return FinalAscentWeatherTally.Culprit(); }

        // Whether a weather can be blamed for this status type at all.
        internal static bool Fits(string weather, CharacterAfflictions.STATUSTYPE type)
        {
            // A null or unlisted weather is never blamed. Otherwise the type must appear in that
            // weather's Blamed array.
            CharacterAfflictions.STATUSTYPE[] could;
            if (weather == null || !Blamed.TryGetValue(weather, out could))
            {
                return false;
            }
            for (int i = 0; i < could.Length; i++)
            {
                if (could[i] == type)
                {
                    return true;
                }
            }
            return false;
        }

        // A weather's own application through the game's status call: while
        // it runs, Note counts even the types the weather otherwise only
        // writes through its own hook.
        internal static void Inflict(CharacterAfflictions who,
            CharacterAfflictions.STATUSTYPE type, float amount)
        {
            // A counter rather than a flag keeps nested Inflict calls counted. The finally block
            // restores the count even when AddStatus throws, so Note is never left believing an
            // Inflict is running.
            _own++;
            try
            {
                who.AddStatus(type, amount, false, true, true, false, false);
            }
            finally
            {
                _own--;
            }
        }
        /// <summary>
        /// Number of Inflict calls in progress. Note reads it to tell a weather's own application
        /// from the same status arriving any other way.
        /// </summary>
        private static int _own;

        // A status the local player just received: charged to the current
        // weather, else to one still lingering, if either can cause it.
        internal static void Note(CharacterAfflictions.STATUSTYPE type, float amount)
        {
            // Steps run in order: the run gate, then the other mod's claim, then the current
            // culprit (with the flood override), then the lingering fallback, then the OwnOnly
            // filter. The status type number itself becomes the slot.
            if (amount <= 0f || !FinalAscentApocalypse.Active)
            {
                return;
            }
            // Another mod's weathers count their own causes themselves.
            string theirs = FinalAscentWeatherApi.Source;
            // When the API names a source, the status is skipped if the API owns that source. With
            // no source, it is skipped if the API claims the status type.
            if (theirs != null ? FinalAscentWeatherApi.Owns(theirs)
                : FinalAscentWeatherApi.Claims(type))
            {
                return;
            }
            string culprit = FinalAscentWeatherTally.Culprit();
            // Drowsiness the flood wrote itself belongs to the flood.
            if (FinalAscentFlood.OwnDrowse
                && type == CharacterAfflictions.STATUSTYPE.Drowsy)
            {
                // The override applies even while another weather is current, as long as the flood
                // reports its own drowsiness.
                culprit = "flood";
            }
            // If the current weather cannot cause this type, the lingering one gets a chance. With
            // snow current and Injury arriving, snow only fits Cold, so a lingering storm would be
            // charged instead. If neither fits, nothing is recorded.
            if (culprit.Length == 0 || !Fits(culprit, type))
            {
                culprit = FinalAscentWeatherTally.Lingering();
                if (culprit.Length == 0 || !Fits(culprit, type))
                {
                    return;
                }
            }
            // A type a weather only writes through Inflict is not counted
            // when it arrives any other way.
            if (_own == 0 && OwnOnly.TryGetValue(culprit, out CharacterAfflictions.STATUSTYPE own)
                && own == type)
            {
                return;
            }
            Put(culprit, (int)type, amount);
        }

        // One amount's deed, stored in hundredths.
        private static void Put(string cause, int slot, float amount)
        {
            // An encore's replay records nothing.
            if (FinalAscentWeatherEncore.Showing)
            {
                return;
            }
            System.Collections.Generic.Dictionary<int, float> mine;
            if (!Mine.TryGetValue(cause, out mine))
            {
                mine = new System.Collections.Generic.Dictionary<int, float>();
                Mine[cause] = mine;
            }
            float had;
            mine.TryGetValue(slot, out had);
            // A missing slot reads as 0, so the first amount creates it.
            mine[slot] = had + amount * 100f;
            _dirty = true;
        }

        // A cure while a healing weather is current: counted under the
        // healed ledger of that weather.
        internal static void Healed(CharacterAfflictions.STATUSTYPE type, float amount)
        {
            // Only the current culprit is checked, with no lingering fallback and no Fits test.
            // Any cured type counts while moon or wisps is current, and nothing counts otherwise.
            if (amount <= 0f || !FinalAscentApocalypse.Active)
            {
                return;
            }
            string culprit = FinalAscentWeatherTally.Culprit();
            bool heals = false;
            // The loop stops at the first match. An empty or unlisted culprit leaves heals false.
            for (int i = 0; i < Healers.Length && !heals; i++)
            {
                heals = Healers[i] == culprit;
            }
            if (!heals)
            {
                return;
            }
            // A cure of type 2 under moon goes to slot 102 of moon, separate from the harm moon
            // did in slot 2.
            Put(culprit, (int)type + HealShift, amount);
        }

        /// <summary>
        /// The caller names the weather, so no culprit lookup happens here. Stamina amounts go to
        /// slot 90 in hundredths.
        /// </summary>
        internal static void Drained(string weather, float amount)
        {
            if (amount <= 0f || string.IsNullOrEmpty(weather)
                || !FinalAscentApocalypse.Active)
            {
                return;
            }
            Put(weather, StaminaTaken, amount);
        }

        /// <summary>
        /// Given stamina goes to slot 91, beside the taken stamina in 90, in hundredths.
        /// </summary>
        internal static void Gained(string weather, float amount)
        {
            if (amount <= 0f || string.IsNullOrEmpty(weather)
                || !FinalAscentApocalypse.Active)
            {
                return;
            }
            Put(weather, StaminaGiven, amount);
        }

        /// <summary>
        /// True only for weathers listed in Drainers, currently thunder.
        /// </summary>
        internal static bool Drains(string weather)
        {
            return System.Array.IndexOf(Drainers, weather) >= 0;
        }

        /// <summary>
        /// Clears only this client's cache of seen players. The room's list of departed players
        /// stays, unlike with Forget.
        /// </summary>
        internal static void ForgetSeen() { Seen.Clear(); SeenNames.Clear(); }

        // A new run: the seen players go, and the host also clears the
        // departed players' numbers from the room.
        internal static void Forget()
        {
            // Every client drops its seen caches. Only the host can rewrite the room property.
            Seen.Clear();
            SeenNames.Clear();
            if (Photon.Pun.PhotonNetwork.InRoom && Photon.Pun.PhotonNetwork.CurrentRoom != null
                && Photon.Pun.PhotonNetwork.IsMasterClient)
            {
                var room = Photon.Pun.PhotonNetwork.CurrentRoom;
                var head = new ExitGames.Client.Photon.Hashtable();
                // Writing null under GoneKey removes the departed players' numbers from the room.
                head.Add(GoneKey, null);
                room.SetCustomProperties(head);
            }
        }

        /// <summary>
        /// Merge and Totals use this to choose max or sum. Two cold peaks of 60 and 80 merge to 80,
        /// while bomb counts of 2 and 3 merge to 5.
        /// </summary>
        internal static bool Peak(int slot)
        {
            // Worst cold, worst petrify and highest bounce: merged by maximum
            // rather than by the plain sum every other amount uses.
            return slot == DeedColdPeak || slot == DeedStonePeak || slot == DeedBounceHigh;
        }

        /// <summary>
        /// The same test Healed uses inline. Unlisted weathers return false.
        /// </summary>
        internal static bool Heals(string weather)
        {
            for (int i = 0; i < Healers.Length; i++)
            {
                if (Healers[i] == weather)
                {
                    return true;
                }
            }
            return false;
        }

        // Remembers every player's packed numbers; the host writes the
        // numbers of players who left into the room so they stay.
        internal static void Keep()
        {
            // Every client refreshes Seen from the player list, but only the host turns
            // disappeared players into room entries. Keys come from KeyOf, so a player with a
            // UserId is recognised again even under a new name.
            if (!Photon.Pun.PhotonNetwork.InRoom || Photon.Pun.PhotonNetwork.CurrentRoom == null
                || Photon.Pun.PhotonNetwork.PlayerList == null)
            {
                return;
            }
            var current = new System.Collections.Generic.HashSet<string>();
            foreach (var who in Photon.Pun.PhotonNetwork.PlayerList)
            {
                // PlayerList can hold a null entry while a player is still arriving.
                if (who == null)
                {
                    continue;
                }
                // Every listed player goes into current, including those with no numbers yet. A
                // player without a property is therefore not mistaken for gone.
                string key = KeyOf(who);
                current.Add(key);
                // Only a non-empty packed string replaces the cache. A player whose property has
                // been removed keeps the last numbers seen.
                if (who.CustomProperties != null
                    && who.CustomProperties.TryGetValue(PlayerKey, out object raw)
                    && raw is string packed && packed.Length > 0)
                {
                    Seen[key] = packed;
                    SeenNames[key] = Named(who);
                }
            }
            // Non-host clients stop here. Their Seen cache is never written to the room.
            if (!Photon.Pun.PhotonNetwork.IsMasterClient)
            {
                return;
            }
            // Departed players are those whose key is in Seen but not in the current player list.
            var gone = new System.Collections.Generic.List<string>();
            foreach (var kept in Seen)
            {
                if (!current.Contains(kept.Key))
                {
                    gone.Add(kept.Key);
                }
            }
            // With nobody gone, the room property is not rewritten.
            if (gone.Count == 0)
            {
                return;
            }
            // Starting from the existing room list keeps earlier departures. A key leaving again
            // replaces its older entry.
            var carried = Left();
            for (int i = 0; i < gone.Count; i++)
            {
                // A missing name falls back to "?" so the entry still carries a name.
                SeenNames.TryGetValue(gone[i], out string goneName);
                carried[gone[i]] = new System.Collections.Generic.KeyValuePair<string, string>(
                    goneName ?? "?", Seen[gone[i]]);
                Seen.Remove(gone[i]);
                SeenNames.Remove(gone[i]);
                // Each departed key is removed from both caches after being carried. A later Keep
                // therefore does not add it to the room a second time.
                Plugin.Log.LogInfo("[FinalAscent] Weather report: '" + goneName
                    + "' is gone - numbers stay in the room.");
            }
            // The format is entries joined by '#', each being "key\tname|packed", for example
            // "abc\tClimber|snow:5=40". Only the key and name go through Clean, because the packed
            // part uses other separators.
            var text = new System.Text.StringBuilder();
            foreach (var line in carried)
            {
                if (text.Length > 0)
                {
                    text.Append('#');                                    // player to player
                }
                text.Append(Clean(line.Key)).Append('\t')                // key, name, numbers
                    .Append(Clean(line.Value.Key)).Append('|')
                    .Append(line.Value.Value);
            }
            // The whole list is written at once, replacing the previous room value.
            var room = Photon.Pun.PhotonNetwork.CurrentRoom;
            var head = new ExitGames.Client.Photon.Hashtable();
            head.Add(GoneKey, text.ToString());
            room.SetCustomProperties(head);
        }

        // Every player's packed numbers for a save: the departed ones from
        // the room, then each present player under their key and name.
        internal static string LedgerForSave()
        {
            // Starts from the departed players in the room. A present player with the same key
            // replaces that entry with their live property, so a rejoined player appears once.
            var total = Left();
            if (Photon.Pun.PhotonNetwork.InRoom
                && Photon.Pun.PhotonNetwork.PlayerList != null)
            {
                // The local player is read from its pushed property, not from Mine. Changes not
                // yet pushed by Tick are missing from the result.
                foreach (var who in Photon.Pun.PhotonNetwork.PlayerList)
                {
                    if (who != null && who.CustomProperties != null
                        && who.CustomProperties.TryGetValue(PlayerKey, out object raw)
                        && raw is string packed && packed.Length > 0)
                    {
                        total[KeyOf(who)] = new System.Collections.Generic
                            .KeyValuePair<string, string>(Named(who), packed);
                    }
                }
            }
            // Null rather than an empty string marks that no player has numbers.
            if (total.Count == 0)
            {
                return null;
            }
            // Same layout as the room list Keep writes, so Left-style parsing can read it.
            var text = new System.Text.StringBuilder();
            foreach (var line in total)
            {
                if (text.Length > 0)
                {
                    text.Append('#');
                }
                text.Append(Clean(line.Key)).Append('\t')
                    .Append(Clean(line.Value.Key)).Append('|').Append(line.Value.Value);
            }
            return text.ToString();
        }

        /// <summary>
        /// A null input becomes an empty string. For example, "a#b|c" becomes "abc".
        /// </summary>
        private static string Clean(string text)
        {
            // A name or key holding the format's own separators must not
            // break the whole list: the separators are dropped.
            return (text ?? "").Replace("#", "").Replace("|", "").Replace("\t", "");
        }

        /// <summary>
        /// Parses the room's departed list into key → (name, packed). With no room or no property
        /// the result is empty.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string,
            System.Collections.Generic.KeyValuePair<string, string>> Left()
        {
            var carried = new System.Collections.Generic
                .Dictionary<string, System.Collections.Generic.KeyValuePair<string, string>>();
            if (Photon.Pun.PhotonNetwork.InRoom && Photon.Pun.PhotonNetwork.CurrentRoom != null
                && Photon.Pun.PhotonNetwork.CurrentRoom.CustomProperties != null
                && Photon.Pun.PhotonNetwork.CurrentRoom.CustomProperties
                    .TryGetValue(GoneKey, out object req) && req is string text)
            {
                foreach (var part in text.Split('#'))
                {
                    int tube = part.IndexOf('|');
                    // Entries with no '|', or with '|' as the first character, are skipped.
                    if (tube > 0)
                    {
                        string head = part.Substring(0, tube);
                        int gap = head.IndexOf('\t');          // key and name;
                        string loadKey = gap >= 0 ? head.Substring(0, gap) : head;     // a plain key has no
                        string loadName = gap >= 0 ? head.Substring(gap + 1) : head;   // name on it
                        // Duplicate keys keep the last entry in the text.
                        carried[loadKey] = new System.Collections.Generic.KeyValuePair<string, string>(
                            loadName, part.Substring(tube + 1));
                    }
                }
            }
            return carried;
        }

        /// <summary>
        /// The UserId when one is set, otherwise "n:" plus the nickname. A player without a UserId
        /// named Bo gets "n:Bo", and a null player gets "n:?".
        /// </summary>
        private static string KeyOf(Photon.Realtime.Player who)
        {
            return who == null || string.IsNullOrEmpty(who.UserId) ? "n:" + Named(who) : who.UserId;
        }

        /// <summary>
        /// Both a null player and an empty nickname fall back to "?".
        /// </summary>
        private static string Named(Photon.Realtime.Player who)
        {
            return who != null && !string.IsNullOrEmpty(who.NickName) ? who.NickName : "?";
        }

        // Keyed by cause, then by amount type: the local player's own numbers.
        private static readonly System.Collections.Generic.Dictionary<string,
            System.Collections.Generic.Dictionary<int, float>> Mine
            = new System.Collections.Generic
                .Dictionary<string, System.Collections.Generic.Dictionary<int, float>>();
        // Numbers of players outside the room, by name.
        internal static readonly System.Collections.Generic
            .Dictionary<string, System.Collections.Generic.Dictionary<string,
                System.Collections.Generic.Dictionary<int, float>>> Guests
            = new System.Collections.Generic.Dictionary<string,
                System.Collections.Generic.Dictionary<string,
                    System.Collections.Generic
                        .Dictionary<int, float>>>();

        // Sets one amount of a named outside player.
        internal static void Fake(string who, string weather, int slot, float value)
        {
            // Replaces the value outright, without ×100 scaling and without marking the ledger
            // dirty. Guests are never packed or pushed, and Everyone only shows them under their
            // name.
            System.Collections.Generic.Dictionary<string,
                System.Collections.Generic.Dictionary<int, float>> bag;
            if (!Guests.TryGetValue(who, out bag))
            {
                bag = new System.Collections.Generic
                    .Dictionary<string, System.Collections.Generic
                        .Dictionary<int, float>>();
                Guests[who] = bag;
            }
            System.Collections.Generic.Dictionary<int, float> slots;
            if (!bag.TryGetValue(weather, out slots))
            {
                slots = new System.Collections.Generic.Dictionary<int, float>();
                bag[weather] = slots;
            }
            slots[slot] = value;
        }

        /// <summary>
        /// Replaces a local slot with the value exactly as given, then marks the ledger so the next
        /// Tick push carries it.
        /// </summary>
        internal static void Fake(string weather, int slot, float value)
        {
            System.Collections.Generic.Dictionary<int, float> slots;
            if (!Mine.TryGetValue(weather, out slots))
            {
                slots = new System.Collections.Generic.Dictionary<int, float>();
                Mine[weather] = slots;
            }
            slots[slot] = value;
            _dirty = true;
        }

        /// <summary>
        /// Resetting _adopted lets Adopt take numbers back from the room again for the new ledger.
        /// </summary>
        internal static void Clear()
        {
            Mine.Clear();
            _dirty = false;
            _adopted = false;
            if (Photon.Pun.PhotonNetwork.LocalPlayer == null)
            {
                return;
            }
            // Inside a room, the property is removed by sending null. Outside a room, the key is
            // removed straight from the local table.
            if (Photon.Pun.PhotonNetwork.InRoom)
            {
                var head = new ExitGames.Client.Photon.Hashtable();
                head.Add(PlayerKey, null);                                       // remove
                Photon.Pun.PhotonNetwork.LocalPlayer.SetCustomProperties(head);
            }
            else if (Photon.Pun.PhotonNetwork.LocalPlayer.CustomProperties != null)
            {
                Photon.Pun.PhotonNetwork.LocalPlayer.CustomProperties.Remove(PlayerKey);
            }
        }

        // The own numbers left in the room from before a rejoin are taken
        // back once, before the first push would overwrite them.
        private static bool _adopted;
        /// <summary>
        /// Room property the host writes in Keep and clears in Forget. Left parses it.
        /// </summary>
        internal const string GoneKey = "APOAL";
        /// <summary>
        /// Player key → last non-empty packed string seen. SeenNames holds the nickname seen at the
        /// same time, so a departed player can be listed under the name they had.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> Seen
            = new System.Collections.Generic
                .Dictionary<string, string>();
        private static readonly System.Collections.Generic.Dictionary<string, string> SeenNames
            = new System.Collections.Generic
                .Dictionary<string, string>();

        /// <summary>
        /// Runs until it succeeds once. The flag is set before the lookup, so a player with no
        /// entry in the room is not searched for again until Clear. All the conditions must hold,
        /// so a rejoin outside a run waits.
        /// </summary>
        private static void Adopt()
        {
            if (_adopted || !Photon.Pun.PhotonNetwork.InRoom || Photon.Pun.PhotonNetwork.LocalPlayer == null
                || !FinalAscentApocalypse.Active || !FinalAscentPlace.InRun()
                || Character.localCharacter == null)
            {
                return;
            }
            _adopted = true;
            // The entry in the room is left in place. Everyone skips it while this player is
            // present, so the numbers are not counted twice.
            if (Left().TryGetValue(KeyOf(Photon.Pun.PhotonNetwork.LocalPlayer),
                out System.Collections.Generic.KeyValuePair<string, string> mine))
            {
                System.Collections.Generic.Dictionary<string,
                    System.Collections.Generic.Dictionary<int, float>> parsed =
                    Parse(mine.Value);
                // An entry with nothing parseable changes nothing and triggers no push.
                if (parsed.Count > 0)
                {
                    Merge(Mine, parsed);
                    // The merged numbers go up with the next push.
                    _dirty = true;
                    Plugin.Log.LogInfo("[FinalAscent] Weather report: "
                        + "own numbers from before leaving restored.");
                }
            }
        }
        // One map folded into another: amounts are added, peaks take the maximum.
        private static void Merge(
            System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<int, float>> into,
            System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<int, float>> from)
        {
            foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.Dictionary<int, float>> cause in from)
            {
                System.Collections.Generic.Dictionary<int, float> slots;
                if (!into.TryGetValue(cause.Key, out slots))
                {
                    slots = new System.Collections.Generic.Dictionary<int, float>();
                    into[cause.Key] = slots;
                }
                foreach (System.Collections.Generic.KeyValuePair<int, float> a in cause.Value)
                {
                    float had; slots.TryGetValue(a.Key, out had);
                    slots[a.Key] = Peak(a.Key) ? UnityEngine.Mathf.Max(had, a.Value) : had + a.Value;
                }
            }
        }

        /// <summary>
        /// Set by every write to Mine. Cleared by a Tick push and by Clear.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// Uses unscaled time, so pausing or a changed time scale does not hold back pushes.
        /// </summary>
        private static float _pushed;
        // Where an armed bounce started; NaN while no bounce is armed.
        private static float _bounceFrom = float.NaN;
        /// <summary>
        /// A change made at 10.0 s after a push at 9.0 s goes out on the first Tick from 12.0 s
        /// onward.
        /// </summary>
        private const float PushEvery = 3f;

        /// <summary>
        /// Adopt runs first so restored numbers are merged before the first push could replace the
        /// room's copy. Peaks samples before the dirty check so a new peak can go out in the same
        /// push.
        /// </summary>
        internal static void Tick()
        {
            Adopt();
            Peaks();
            // When it is too early, _dirty stays set, so the change waits rather than being lost.
            if (!_dirty || UnityEngine.Time.unscaledTime - _pushed < PushEvery)
            {
                return;
            }
            _pushed = UnityEngine.Time.unscaledTime;
            // The flag is cleared even when not in a room. Outside a room nothing is sent, and the
            // next push then needs a new change.
            _dirty = false;
            if (Photon.Pun.PhotonNetwork.InRoom && Photon.Pun.PhotonNetwork.LocalPlayer != null)
            {
                var head = new ExitGames.Client.Photon.Hashtable();
                head.Add(PlayerKey, Pack(Mine));
                Photon.Pun.PhotonNetwork.LocalPlayer.SetCustomProperties(head);
            }
        }
        /// <summary>
        /// Samples the current peak values each call. The weather comes from
        /// FinalAscentWeather.Applied, not from the culprit used by Note.
        /// </summary>
        private static void Peaks()
        {
            Character me = Character.localCharacter;
            if (me == null || me.data == null || me.refs == null
                || me.refs.afflictions == null || me.data.dead)
            {
                return;
            }
            float sun = FinalAscentPetrifySun.FromSun(me);
            string weather = FinalAscentWeather.Applied ?? "";
            if (weather == "snow")
            {
                // The cold status is scaled by 100 to match the ledger's hundredths, and DeedMax
                // keeps the worst value.
                DeedMax(weather, DeedColdPeak,
                    me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold) * 100f);
            }
            else if (weather == "petrify")
            {
                // The FromSun value is stored as returned, without the ×100 scaling applied to
                // cold.
                DeedMax(weather, DeedStonePeak, sun);
            }
        }
        // Summed across every player we know of.
        internal static System.Collections.Generic.Dictionary<string,
            System.Collections.Generic.Dictionary<int, float>> Totals()
        {
            // Builds one weather → slot map across all names from Everyone. Plain amounts add and
            // peaks take the largest, so two players with bomb counts 2 and 3 show 5.
            var sum = new System.Collections.Generic.Dictionary<string,
                System.Collections.Generic.Dictionary<int, float>>();
            foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.Dictionary<string,
                        System.Collections.Generic.Dictionary<int, float>>> who in Everyone())
            {
                foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.Dictionary<int, float>> cause in who.Value)
                {
                    System.Collections.Generic.Dictionary<int, float> slots;
                    if (!sum.TryGetValue(cause.Key, out slots))
                    {
                        slots = new System.Collections.Generic.Dictionary<int, float>();
                        sum[cause.Key] = slots;
                    }
                    foreach (System.Collections.Generic.KeyValuePair<int, float> a in cause.Value)
                    {
                        float had; slots.TryGetValue(a.Key, out had);
                        slots[a.Key] = Peak(a.Key) ? UnityEngine.Mathf.Max(had, a.Value) : had + a.Value;
                    }
                }
            }
            return sum;
        }

        // Who holds an amount of this type across every weather, largest first.
        internal static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, float>>
            BreakdownAll(int type)
        {
            // Sums one slot across all weathers for each name. Names whose total stays below 0.5
            // are left out.
            var who = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, float>>();
            foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.Dictionary<string,
                        System.Collections.Generic.Dictionary<int, float>>> haveit in Everyone())
            {
                float sum = 0f;
                foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.Dictionary<int, float>> weather in haveit.Value)
                {
                    if (weather.Value.TryGetValue(type, out float mine))
                    {
                        sum += mine;
                    }
                }
                if (sum >= 0.5f)
                {
                    who.Add(new System.Collections.Generic.KeyValuePair<string, float>(haveit.Key, sum));
                }
            }
            // Sorted by value in descending order, largest first.
            who.Sort((a, b) => b.Value.CompareTo(a.Value));
            return who;
        }

        // Who holds an amount of this type for one weather, largest first.
        internal static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, float>>
            Breakdown(string weather, int type)
        {
            // Like BreakdownAll but limited to one weather. A name without that weather or slot,
            // or with a value below 0.5, is skipped.
            var who = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, float>>();
            foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.Dictionary<string,
                        System.Collections.Generic.Dictionary<int, float>>> haveit in Everyone())
            {
                System.Collections.Generic.Dictionary<int, float> slots;
                if (haveit.Value.TryGetValue(weather, out slots)
                    && slots.TryGetValue(type, out float mine) && mine >= 0.5f)
                {
                    who.Add(new System.Collections.Generic.KeyValuePair<string, float>(haveit.Key, mine));
                }
            }
            who.Sort((a, b) => b.Value.CompareTo(a.Value));
            return who;
        }

        // Every player's numbers, whole, by name.
        internal static System.Collections.Generic.Dictionary<string,
            System.Collections.Generic.Dictionary<string,
                System.Collections.Generic.Dictionary<int, float>>> Ledger()
        {
            // Everyone builds fresh maps on each call through Bucket and Merge, so changing the
            // result does not touch Mine or the properties.
            return Everyone();
        }

        // One player's status amounts summed across every weather, positive
        // status codes only.
        internal static System.Collections.Generic.Dictionary<int, float>
            SumsOf(Photon.Realtime.Player who)
        {
            // The lookup uses the nickname, because Everyone groups by name. Two players with the
            // same name share one bucket.
            var sums = new System.Collections.Generic.Dictionary<int, float>();
            if (who == null || !Everyone().TryGetValue(Named(who), out System.Collections.Generic.Dictionary<string,
                    System.Collections.Generic.Dictionary<int, float>> bag))
            {
                return sums;
            }
            foreach (System.Collections.Generic.Dictionary<int, float> slots in bag.Values)
            {
                foreach (System.Collections.Generic.KeyValuePair<int, float> slot in slots)
                {
                    // Only status slots with a positive value count. Cold 30 under snow plus Cold
                    // 20 under icefog gives Cold 50.
                    if (slot.Key >= 0 && slot.Key < StaminaTaken && slot.Value > 0f)
                    {
                        sums.TryGetValue(slot.Key, out float had);
                        sums[slot.Key] = had + slot.Value;
                    }
                }
            }
            return sums;
        }

        private static System.Collections.Generic.Dictionary<string,
            System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<int, float>>>
                Everyone()
        {
            // The sources are added in order: the local Mine under the local nickname, then
            // Guests, then departed players whose key is not present, then each other present
            // player's property. All are merged by name, so plain amounts from sources sharing a
            // name add up.
            var all = new System.Collections.Generic.Dictionary<string,
                System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<int, float>>>();
            // Keys of everyone in the room, used to skip departed entries for players who are
            // back.
            var present = new System.Collections.Generic.HashSet<string>();
            if (Photon.Pun.PhotonNetwork.InRoom && Photon.Pun.PhotonNetwork.PlayerList != null)
            {
                foreach (Photon.Realtime.Player player in Photon.Pun.PhotonNetwork.PlayerList)
                {
                    if (player != null)
                    {
                        present.Add(KeyOf(player));
                    }
                }
            }
            string me = Photon.Pun.PhotonNetwork.LocalPlayer != null
                ? Named(Photon.Pun.PhotonNetwork.LocalPlayer) : "?";
            // The local player comes from Mine rather than its property, so amounts not yet pushed
            // are included.
            if (Mine.Count > 0)
            {
                Merge(Bucket(all, me), Mine);
            }
            foreach (System.Collections.Generic.KeyValuePair<string,
                    System.Collections.Generic.Dictionary<string,
                        System.Collections.Generic.Dictionary<int, float>>> pair
                in Guests)
            {
                Merge(Bucket(all, pair.Key), pair.Value);
            }
            // Players who left, under the names they had.
            foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.KeyValuePair<string, string>> gone
                in Left())
            {
                // Someone present again is read from their own property below.
                if (present.Contains(gone.Key))
                {
                    continue;
                }
                System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<int, float>> load =
                    Parse(gone.Value.Value);
                if (load.Count > 0)
                {
                    Merge(Bucket(all, gone.Value.Key), load);
                }
            }
            // Outside a room there are no other players' properties to read.
            if (!Photon.Pun.PhotonNetwork.InRoom || Photon.Pun.PhotonNetwork.PlayerList == null)
            {
                return all;
            }
            foreach (Photon.Realtime.Player who in Photon.Pun.PhotonNetwork.PlayerList)
            {
                // The local player is skipped because Mine already covered it.
                if (who == null || who.IsLocal || who.CustomProperties == null
                    || !who.CustomProperties.TryGetValue(PlayerKey, out object raw))
                {
                    continue;
                }
                System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<int, float>>
                    load = Parse(raw as string);
                if (load.Count > 0)
                {
                    Merge(Bucket(all, Named(who)), load);
                }
            }
            return all;
        }
        private static System.Collections.Generic.Dictionary<string,
            System.Collections.Generic.Dictionary<int, float>> Bucket(
            System.Collections.Generic.Dictionary<string,
                System.Collections.Generic.Dictionary<string,
                    System.Collections.Generic.Dictionary<int, float>>> all, string name)
        {
            // Returns the name's map, creating an empty one on first use.
            System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<int, float>> have;
            if (!all.TryGetValue(name, out have))
            {
                have = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<int, float>>();
                all[name] = have;
            }
            return have;
        }

        private static string Pack(System.Collections.Generic.Dictionary<string,
            System.Collections.Generic.Dictionary<int, float>> what)
        {
            // Builds "weather:type=value,type=value;weather:..." for the player property. Parse
            // reads it back.
            var text = new System.Text.StringBuilder();
            foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.Dictionary<int, float>> cause in what)
            {
                if (text.Length > 0)
                {
                    text.Append(';');                       // weather to weather
                }
                text.Append(cause.Key).Append(':');
                bool first = true;
                foreach (System.Collections.Generic.KeyValuePair<int, float> amount in cause.Value)
                {
                    if (!first)
                    {
                        text.Append(',');                   // amount to amount
                    }
                    first = false;
                    // The "0.#" format with the invariant culture keeps one decimal and always
                    // uses '.', so ',' stays a separator. For example, 1234.56 becomes "1234.6"
                    // and 40 becomes "40".
                    text.Append(amount.Key).Append('=')
                        .Append(amount.Value.ToString("0.#",
                            System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            return text.ToString();
        }

        private static System.Collections.Generic.Dictionary<string,
            System.Collections.Generic.Dictionary<int, float>> Parse(string packed)
        {
            // Reverses Pack. A null or empty string gives an empty map.
            var what = new System.Collections.Generic
                .Dictionary<string, System.Collections.Generic.Dictionary<int, float>>();
            if (string.IsNullOrEmpty(packed))
            {
                return what;
            }
            foreach (var cause in packed.Split(';'))
            {
                int gap = cause.IndexOf(':');
                // Parts with no ':' or with an empty weather name are skipped.
                if (gap <= 0)
                {
                    continue;
                }
                var slots = new System.Collections.Generic.Dictionary<int, float>();
                foreach (var amount in cause.Substring(gap + 1).Split(','))
                {
                    int tie = amount.IndexOf('=');
                    // A pair is kept only when both the type and the value parse. A bad pair is
                    // dropped without losing its neighbours, and a repeated type keeps the last
                    // value.
                    if (tie > 0 && int.TryParse(amount.Substring(0, tie), out int type)
                        && float.TryParse(amount.Substring(tie + 1),
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float value))
                    {
                        slots[type] = value;
                    }
                }
                // A weather with no readable amounts is left out entirely.
                if (slots.Count > 0)
                {
                    what[cause.Substring(0, gap)] = slots;
                }
            }
            return what;
        }

        // The status types each weather can be blamed for.
        private static readonly System.Collections.Generic.Dictionary<string,
            CharacterAfflictions.STATUSTYPE[]> Blamed
            = new System.Collections.Generic.Dictionary<string,
                CharacterAfflictions.STATUSTYPE[]>
            {
                { "storm", new[] { CharacterAfflictions.STATUSTYPE.Injury,
                                   CharacterAfflictions.STATUSTYPE.Thorns } },
                { "rain", new[] { CharacterAfflictions.STATUSTYPE.Injury } },
                { "snow", new[] { CharacterAfflictions.STATUSTYPE.Cold } },
                { "sun", new[] { CharacterAfflictions.STATUSTYPE.Hot } },
                { "sleepfog", new[] { CharacterAfflictions.STATUSTYPE.Drowsy } },
                { "spores", new[] { CharacterAfflictions.STATUSTYPE.Spores } },
                { "poison", new[] { CharacterAfflictions.STATUSTYPE.Poison, CharacterAfflictions.STATUSTYPE.Injury } },
                { "shroomrain", new[] { CharacterAfflictions.STATUSTYPE.Spores,
                                        CharacterAfflictions.STATUSTYPE.Injury,
                                        CharacterAfflictions.STATUSTYPE.Poison } },
                { "quake", new[] { CharacterAfflictions.STATUSTYPE.Injury } },
                { "blood", new[] { CharacterAfflictions.STATUSTYPE.Injury,
                                   CharacterAfflictions.STATUSTYPE.Spores,
                                   CharacterAfflictions.STATUSTYPE.Poison,
                                   BloodStatus } },
                { "dark", new[] { CharacterAfflictions.STATUSTYPE.Drowsy, CharacterAfflictions.STATUSTYPE.Injury } },
                { "wisps", new[] { CharacterAfflictions.STATUSTYPE.Injury,
                                   CharacterAfflictions.STATUSTYPE.Drowsy,
                                   CharacterAfflictions.STATUSTYPE.Hot } },
                { "antigrav", new[] { CharacterAfflictions.STATUSTYPE.Injury } },
                { "petrify", new[] { PetrifyStatus } },
                { "moon", new[] { CharacterAfflictions.STATUSTYPE.Drowsy, PetrifyStatus } },
                { "thunder", new[] { CharacterAfflictions.STATUSTYPE.Injury } },
                { "icefog", new[] { CharacterAfflictions.STATUSTYPE.Cold,
                                    CharacterAfflictions.STATUSTYPE.Injury } },
                { "watch", new[] { CharacterAfflictions.STATUSTYPE.Injury } },
                // Drowsiness the flood writes itself is booked to the flood.
                { "flood", new[] { CharacterAfflictions.STATUSTYPE.Drowsy } },
                { "tsunami", new[] { CharacterAfflictions.STATUSTYPE.Injury,
                                     CharacterAfflictions.STATUSTYPE.Cold } },
                { "avalanche", new[] { CharacterAfflictions.STATUSTYPE.Injury,
                                       CharacterAfflictions.STATUSTYPE.Cold } },
                { "volcano", new[] { CharacterAfflictions.STATUSTYPE.Injury,
                                     CharacterAfflictions.STATUSTYPE.Hot } },
                { "cactusrain", new[] { CharacterAfflictions.STATUSTYPE.Thorns,
                                        CharacterAfflictions.STATUSTYPE.Poison } },
                { "floorlava", new[] { CharacterAfflictions.STATUSTYPE.Hot,
                                       CharacterAfflictions.STATUSTYPE.Injury } },
                { "foodfrenzy", new[] { CharacterAfflictions.STATUSTYPE.Hunger,
                                        CharacterAfflictions.STATUSTYPE.Poison,
                                        CharacterAfflictions.STATUSTYPE.Injury } },
            };
        // Types a weather writes only through Inflict: arriving any other
        // way, they are not that weather's doing.
        private static readonly System.Collections.Generic.Dictionary<string,
            CharacterAfflictions.STATUSTYPE> OwnOnly
            = new System.Collections.Generic.Dictionary<string, CharacterAfflictions.STATUSTYPE>
            {
                { "volcano", CharacterAfflictions.STATUSTYPE.Hot },
                { "avalanche", CharacterAfflictions.STATUSTYPE.Cold },
            };
        /// <summary>
        /// Returns the array Fits reads, not a copy. An unlisted weather gets a new empty array.
        /// </summary>
        internal static CharacterAfflictions.STATUSTYPE[] Can(string weather)
        {
            CharacterAfflictions.STATUSTYPE[] could;
            return Blamed.TryGetValue(weather, out could)
                ? could : new CharacterAfflictions.STATUSTYPE[0];
        }

        // Weathers that drain stamina.
        private static readonly string[] Drainers = { "thunder" };

        // Weathers that can cure as well.
        private static readonly string[] Healers = { "moon", "wisps" };
    }
}
