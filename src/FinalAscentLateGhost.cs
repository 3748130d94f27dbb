using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrueFinalAscent
{
    using Player = Photon.Realtime.Player;
    /// <summary>
    /// Whoever joins a run that is already underway may enter as a ghost: when the
    /// nearest living scout is more than 300 m away from his planned spawn and has
    /// reached at least 200 %. Otherwise he spawns normally.
    ///
    /// The host decides for every late joiner and posts the ruling on the room;
    /// the joiner follows it when it fits his own spawn, else decides on his own.
    /// </summary>
    internal static class FinalAscentLateGhost
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>
        /// Own property on the room: the host's ruling for a late joiner. Rulings
        /// no longer standing (leaver, player spawned for a while) are taken back
        /// out.
        /// </summary>
        internal const string RoomPrefix = "FAlg";

        /// <summary>Everything beyond this many metres and with a scout like this:
        /// enter as a ghost.</summary>
        internal const float Reach = 300f;
        internal const int MinPercent = 200;
        /// <summary>How close the ruling's spot may be to this joiner's own spawn
        /// point for the ruling to be for him.</summary>
        internal const float SpawnMatch = 30f;
        /// <summary>Time (real time) the host is given to write his ruling before
        /// this client decides on his own.</summary>
        internal const float Patience = 3f;

        private const float Every = 2f;       // host: how often the room is inspected
        private const float Linger = 20f;     // host: spawned this long, his ruling may go
        private const float EchoWait = 6f;    // host: a fresh post to one owner only every 6 s at most

        private static Coroutine _tick;

        internal static bool Applies
        {
            get { return FinalAscent.Active && FinalAscentBuilder.ChainBuild; }
        }

        /// <summary>
        /// The spawn rule itself, pure rather than looking at game state.
        /// Returns the index of the nearest living scout (-1: there is none) and the
        /// distance from the planned spawn to him; the spawn is a ghost when a scout
        /// from <see cref="MinPercent"/> is further away than <see cref="Reach"/>.
        /// </summary>
        internal static bool Rule(Vector3 spawn, IList<Vector3> mates, IList<int> percents,
            out int nearest, out float distance)
        {
            nearest = -1;
            distance = -1f;
            // A null or empty list leaves nearest at -1, and the rule then returns false.
            for (int i = 0; mates != null && i < mates.Count; i++)
            {
                float d = Vector3.Distance(spawn, mates[i]);
                if (nearest < 0 || d < distance)
                {
                    nearest = i;
                    distance = d;
                }
            }
            // Only the nearest scout counts: a far scout with a high percent never makes a ghost
            // when a nearer one is within reach. Distance must be strictly greater than Reach, so
            // exactly 300 m spawns normally.
            return nearest >= 0 && distance > Reach
                && percents != null && nearest < percents.Count && percents[nearest] >= MinPercent;
        }

        /// <summary>
        /// "{stage}|{1/0}|{x}|{y}|{z}|{distance}|{percent}" — text carries the
        /// decision, the distance part is for the log only; invariant culture.
        /// </summary>
        internal static string Encode(int stage, bool ghost, Vector3 spawn, float distance, int percent)
        {
            // Coordinates and distance are rounded to whole metres, e.g. -12.4 becomes -12 and
            // 1503.7 becomes 1504, so the decoded spot can differ from the real one by up to 0.5 m
            // per axis.
            return string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2:F0}|{3:F0}|{4:F0}|{5:F0}|{6}",
                stage, ghost ? 1 : 0, spawn.x, spawn.y, spawn.z, distance, percent);
        }

        internal static bool Decode(string line, out int stage, out bool ghost, out Vector3 spawn,
            out float distance, out int percent)
        {
            stage = -1;
            ghost = false;
            spawn = Vector3.zero;
            distance = -1f;
            percent = 0;
            string[] parts = line == null ? null : line.Split('|');
            // Fields beyond the seventh are ignored.
            if (parts == null || parts.Length < 7) return false;
            NumberStyles any = NumberStyles.Float;
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out stage)) return false;
            // Only the exact texts 0 and 1 are accepted, so a bad outcome field rejects the whole
            // line.
            if (parts[1] != "0" && parts[1] != "1") return false;
            float x, y, z;
            if (!float.TryParse(parts[2], any, CultureInfo.InvariantCulture, out x)) return false;
            if (!float.TryParse(parts[3], any, CultureInfo.InvariantCulture, out y)) return false;
            if (!float.TryParse(parts[4], any, CultureInfo.InvariantCulture, out z)) return false;
            if (!float.TryParse(parts[5], any, CultureInfo.InvariantCulture, out distance)) return false;
            if (!int.TryParse(parts[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out percent)) return false;
            ghost = parts[1] == "1";
            spawn = new Vector3(x, y, z);
            return true;
        }

        /// <summary>
        /// Same ruling apart from the distance (which depends on where the scout
        /// has just climbed to). Equal rulings are posted once only: without this
        /// the room property was rewritten every two seconds onto every client.
        /// </summary>
        internal static bool SameRuling(string a, string b)
        {
            int sa, sb, pa, pb;
            bool ga, gb;
            Vector3 va, vb;
            float da, db;
            return Decode(a, out sa, out ga, out va, out da, out pa)
                && Decode(b, out sb, out gb, out vb, out db, out pb)
                && sa == sb && ga == gb && Vector3.Distance(va, vb) <= 1f;
        }

        /// <summary>
        /// Does a ruling read from the room fit this spawn? Same stage, and the
        /// ruled spot within <see cref="SpawnMatch"/> of the own spawn.
        /// </summary>
        internal static bool Fits(int ruledStage, Vector3 ruledSpawn, int stage, Vector3 spawn)
        {
            // Both the stage and the spot must match. For example, a spot 2.5 m off fits and one
            // 40 m off does not.
            return ruledStage == stage && Vector3.Distance(ruledSpawn, spawn) <= SpawnMatch;
        }

        /// <summary>
        /// The rule, on its own: distance around 300 m, the 199/200 threshold,
        /// nearest scout before the far one, a missing percent, the 3D distance,
        /// and the encode/decode round trip.
        /// </summary>
        internal static List<string> SelfTest()
        {
            List<string> log = new List<string>();
            Action<bool, string> Check = delegate (bool ok, string what)
            {
                log.Add((ok ? "ok " : "FAIL ") + "lateghost " + what);
            };
            Vector3 spawn = new Vector3(10f, 500f, Reach);
            List<int> biomes = new List<int> { 300 };
            int nearest;
            float distance;

            int idx;
            bool nothing = Rule(spawn, new List<Vector3>(), new List<int>(), out idx, out distance);
            Check(!nothing && idx == -1, "no living scout: spawn normally");
            bool far = Rule(spawn, new List<Vector3> { spawn + Vector3.forward * (Reach - 1f) }, biomes, out idx, out distance);
            Check(!far, "299 m at 300 %: spawn normally");
            bool ghost = Rule(spawn, new List<Vector3> { spawn + Vector3.forward * (Reach + 1f) }, new List<int> { 200 }, out idx, out distance);
            Check(ghost && Mathf.Abs(distance - (Reach + 1f)) < 0.01f, "301 m at 200 %: ghost");
            bool below = Rule(spawn, new List<Vector3> { spawn + Vector3.forward * (Reach + 1f) }, new List<int> { 199 }, out idx, out distance);
            Check(!below, "301 m at 199 %: spawn normally");
            bool beside = Rule(spawn, new List<Vector3> { spawn + Vector3.forward * (Reach * 3f) }, new List<int> { 100 }, out idx, out distance);
            Check(!beside, "900 m at 100 %: spawn normally");
            bool nearestFirst = !Rule(spawn,
                new List<Vector3> { spawn + Vector3.forward * 1000f, spawn + Vector3.right * (Reach / 3f) },
                new List<int> { 500, 500 }, out nearest, out distance) && nearest == 1;
            Check(nearestFirst, "nearest scout decides (100 m beside a far one)");
            bool byDistance = !Rule(spawn,
                new List<Vector3> { spawn + Vector3.forward * (Reach * 4f / 3f), spawn + Vector3.forward * (Reach * 5f / 3f) },
                new List<int> { 100, 500 }, out nearest, out distance) && nearest == 0;
            Check(byDistance, "nearest scout's biome decides (100 % near, 500 % far)");
            Vector3 climb = spawn;
            List<Vector3> straightUp = new List<Vector3> { spawn + new Vector3(0f, Reach - 50f, 200f) };
            Check(Rule(climb, straightUp, biomes, out nearest, out distance)
                && Mathf.Abs(distance - Mathf.Sqrt((Reach - 50f) * (Reach - 50f) + 200f * 200f)) < 0.1f,
                "distance is 3D, not height alone (250 up, 200 ahead)");
            Check(!Rule(spawn, new List<Vector3> { spawn + Vector3.up * 1000f }, new List<int>(), out nearest, out distance),
                "missing percent: never a ghost");

            string barren = Encode(130, true, new Vector3(-12.4f, 812.6f, 1503.7f), 412.3f, 300);
            Check(barren == "130|1|-12|813|1504|412|300", "encode " + barren);
            int rs, rp;
            bool rg;
            Vector3 rv;
            float rd;
            bool round = Decode(barren, out rs, out rg, out rv, out rd, out rp);
            Check(round && rs == 130 && rg && rv == new Vector3(-12f, 813f, 1504f) && rd == 412f && rp == 300, "decode round trip");
            bool g2;
            float d2;
            int s2, p2;
            Vector3 v2;
            Check(!Decode("130|2|0|0|0|0|300", out s2, out g2, out v2, out d2, out p2)
                && !Decode("x", out s2, out g2, out v2, out d2, out p2)
                && !Decode(null, out s2, out g2, out v2, out d2, out p2),
                "decode refuses garbage");
            Check(SameRuling(barren, Encode(130, true, new Vector3(-12f, 813f, 1504f), 520f, 300)), "same ruling ignores the distance");
            Check(!SameRuling(barren, Encode(130, false, new Vector3(-12f, 813f, 1504f), 412f, 300)), "outcome change is a new ruling");
            Check(!SameRuling(barren, Encode(131, true, new Vector3(-12f, 813f, 1504f), 412f, 300)), "stage change is a new ruling");
            Check(!SameRuling(barren, null), "no room value is a new ruling");
            Check(Fits(130, rv, 130, rv + Vector3.right * 2.5f), "ruling fits a spawn beside the planned fire");
            Check(!Fits(130, rv, 131, rv), "ruling of another stage does not fit");
            Check(!Fits(130, rv, 130, rv + Vector3.forward * 40f), "ruling for a spawn 40 m off does not fit");
            return log;
        }

        /// <summary>The room key of a player's ruling: by user id, else by nick name.</summary>
        private static string KeyOf(Player who)
        {
            if (who == null) return null;
            // A pipe inside the id is replaced so that ids cannot clash with the separator. The
            // nick-name key uses a different prefix from RoomPrefix, so the cleanup pass, which
            // only looks at RoomPrefix keys, never removes nick-name rulings.
            if (!string.IsNullOrEmpty(who.UserId)) return RoomPrefix + who.UserId.Replace('|', '_');
            if (!string.IsNullOrEmpty(who.NickName)) return "FAlgn_" + who.NickName.Replace('|', '_');
            return null;
        }

        /// <summary>
        /// The chain piece of the given stage, its kind and its biome percent;
        /// at stage 0 and below the first stage is taken when none matches.
        /// </summary>
        private static bool PlaceOfStage(int standing, out ChainKind kind, out int percent)
        {
            kind = default;
            percent = 100;
            FinalAscentStage found = null;
            FinalAscentStage first = null;
            foreach (FinalAscentStage one in FinalAscentSegments.AllStages())
            {
                if (first == null) first = one;
                if (FinalAscentSegments.KeyOf(one) == standing)
                {
                    found = one;
                    break;
                }
            }
            // The first stage is used as the fallback only for a stage of 0 or below; any unknown
            // positive stage yields false.
            if (found == null && standing <= 0) found = first;
            List<ChainInstance> list = FinalAscentChain.Instances;
            // Ordinal indexes the chain instances, so it is range-checked before use.
            if (found == null || found.Ordinal < 0 || found.Ordinal >= list.Count || list[found.Ordinal] == null) return false;
            kind = list[found.Ordinal].Kind;
            percent = list[found.Ordinal].Percent;
            return true;
        }

        /// <summary>Every living player that counts as a scout, and their biome percent.</summary>
        private static void Mates(Character skip, int percent, List<Vector3> mates, List<int> percents)
        {
            Room room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
            ExitGames.Client.Photon.Hashtable props = room == null ? null : room.CustomProperties;
            foreach (Character c in Character.AllCharacters)
            {
                if (c == null || c == skip || !c.IsPlayerControlled || c.data == null) continue;
                if (c.data.dead || c.data.isScoutmaster) continue;
                string key = c.photonView != null ? KeyOf(c.photonView.Owner) : null;
                // Players who hold a ruling are treated as late joiners still waiting and are
                // excluded. Otherwise one late joiner could keep another one alive-looking, or
                // make him a ghost.
                if (props != null && key != null && props.ContainsKey(key)) continue;   // a late joiner with a ruling is no scout
                Vector3 at = c.Center;
                if (!FinalAscentWorldGuard.Plausible(at)) continue;
                mates.Add(at);
                // Every scout gets the same percent, the one of the current stage, so a percent
                // differs only between calls.
                percents.Add(percent);
            }
        }

        /// <summary>
        /// Starts the host's ruling pass, every two seconds.
        /// </summary>
        internal static void Begin()
        {
            // Calling this again never starts a second pass. Without the plugin instance there is
            // nothing to run the coroutine on.
            if (_tick != null || Plugin.Instance == null) return;
            _tick = Plugin.Instance.StartCoroutine(Tick());
        }

        private static IEnumerator Tick()
        {
            WaitForSecondsRealtime beat = new WaitForSecondsRealtime(Every);
            bool failed = false;
            while (true)
            {
                yield return beat;
                // Any exception is swallowed so the loop keeps running; only the first failure is
                // logged.
                try { HostPass(); }
                catch (Exception ex)
                {
                    if (!failed)
                    {
                        failed = true;
                        Plugin.Log.LogWarning(Tag + " Late-join ghost ruling failed (logged once): " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// The spot this player will be spawned on when he joins at the given
        /// stage: beyond stage 0 the stage's entry camp (else its camp), at
        /// stage 0 his own spawn point, moved to the start spot when overrun.
        /// </summary>
        private static Vector3? PlannedSpawn(Player who, int standing)
        {
            Vector3 vanilla;
            if (standing > 0)
            {
                Vector3? onward = FinalAscentSegments.EntryCampOfStage(standing);
                return onward.HasValue ? onward : FinalAscentSegments.CampOfStage(standing);
            }
            // With no spawn points there is no planned spawn, and the player is skipped for this
            // pass.
            if (SpawnPoint.allSpawnPoints.Count == 0) return null;
            vanilla = SpawnPoint.GetSpawnPoint(who.ActorNumber).transform.position;
            return FinalAscentStartCamp.Overrun(vanilla)
                ? (FinalAscentStartCamp.StartSpot() ?? vanilla)
                : vanilla;
        }

        private static void HostPass()
        {
            Room room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
            // A client that is not the host keeps no bookkeeping, so a host that took over starts
            // fresh.
            if (room == null || !PhotonNetwork.IsMasterClient)
            {
                Sent.Clear();
                SentAt.Clear();
                SeenSince.Clear();
                return;
            }
            ExitGames.Client.Photon.Hashtable props = room.CustomProperties;
            if (props == null) return;

            // Rulings are made only while a built chain run is underway.
            bool run = Applies && !FinalAscentBuilder.Building && FinalAscentBuilder.Done
                && FinalAscentPlace.InRun();
            float now = Time.unscaledTime;
            ExitGames.Client.Photon.Hashtable unpost = new ExitGames.Client.Photon.Hashtable();
            HashSet<string> present = new HashSet<string>();
            List<Vector3> mates = null;
            List<int> biomes = null;
            ChainKind flavour = default;
            int flavourPercent = 100;
            bool flavourKnown = false;

            foreach (Player who in PhotonNetwork.PlayerList)
            {
                string key = KeyOf(who);
                if (key == null) continue;
                present.Add(key);
                // The host never writes a ruling for himself; Ruled is always true for him.
                if (who.IsLocal) continue;         // the host rules for the others only

                Character got = null;
                if (PlayerHandler.TryGetCharacter(who.ActorNumber, out got) && got != null)
                {
                    // He is spawned: after a short linger his ruling may go.
                    float since;
                    if (!SeenSince.TryGetValue(key, out since)) SeenSince[key] = now;
                    else if (now - since >= Linger && props.ContainsKey(key))
                    {
                        // A null value removes the property from the room in Photon.
                        unpost[key] = null;
                        Sent.Remove(key);
                    }
                    continue;
                }
                SeenSince.Remove(key);
                if (!run) continue;                // outside a run he spawns on his own

                // Scouts and the stage percent are gathered lazily, only once per pass, and only
                // when someone still needs a ruling.
                if (mates == null)
                {
                    mates = new List<Vector3>();
                    biomes = new List<int>();
                    flavourKnown = PlaceOfStage(FinalAscentRoom.Stage, out flavour, out flavourPercent);
                    Mates(null, flavourKnown ? flavourPercent : 100, mates, biomes);
                }
                Vector3? planned = PlannedSpawn(who, FinalAscentRoom.Stage);
                if (planned == null) continue;
                Vector3 spawn = planned.Value;
                int nearest;
                float distance;
                bool ghost = Rule(spawn, mates, biomes, out nearest, out distance);
                string value = Encode(FinalAscentRoom.Stage, ghost, spawn, distance,
                    nearest >= 0 ? biomes[nearest] : 0);

                object old;
                string oldValue = props.TryGetValue(key, out old) ? old as string : null;
                // The room already holds an equal ruling, so nothing is written.
                if (SameRuling(oldValue, value)) continue;   // posted before — not every two seconds
                // The same ruling is posted again only after EchoWait.
                string posted;
                // Guards against repeat writes while an earlier post is not yet visible in the
                // room's properties.
                if (Sent.TryGetValue(key, out posted) && SameRuling(posted, value)
                    && now - SentAt[key] < EchoWait) continue;
                unpost[key] = value;
                Sent[key] = value;
                SentAt[key] = now;
                Plugin.Log.LogInfo(Tag + " Late-join ruling for " + who.NickName + ": " + (ghost ? "GHOST" : "normal spawn")
                    + " - planned spawn " + string.Format("({0:F0} / {1:F0} / {2:F0}) ", spawn.x, spawn.y, spawn.z)
                    + (nearest >= 0 ? string.Format("{0:F0} m from the nearest living scout", distance) : "no living scout")
                    + string.Format(", stage {0}, biome {1} ", FinalAscentRoom.Stage,
                        flavourKnown ? flavour.ToString() + " " + flavourPercent.ToString() + " %" : "unknown")
                    + string.Format("(rule: > {0:F0} m and >= {1} %).", Reach, MinPercent));
            }

            // Rulings of owners who are no longer here.
            foreach (object p in props.Keys)
            {
                string key = p as string;
                if (key == null || !key.StartsWith(RoomPrefix)) continue;
                // Keys still present, or already handled in this pass, are skipped; this also
                // covers keys being set to a new value.
                if (present.Contains(key) || unpost.ContainsKey(key)) continue;
                unpost[key] = null;
                Sent.Remove(key);
            }

            // Every change is collected into one SetCustomProperties call per pass.
            if (unpost.Count > 0) room.SetCustomProperties(unpost);
        }

        /// <summary>
        /// Is there a ruling for this client yet? The host rules himself.
        /// </summary>
        internal static bool Ruled
        {
            get { return PhotonNetwork.IsMasterClient || OwnRuling() != null; }
        }

        /// <summary>
        /// The host's ruling concerning us, if one exists yet.
        /// </summary>
        private static string OwnRuling()
        {
            Room room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
            if (room == null || room.CustomProperties == null) return null;
            Player me = PhotonNetwork.LocalPlayer;
            string[] keys = new[] {
                me != null && !string.IsNullOrEmpty(me.UserId) ? RoomPrefix + me.UserId.Replace('|', '_') : null,
                me != null && !string.IsNullOrEmpty(me.NickName) ? "FAlgn_" + me.NickName.Replace('|', '_') : null
            };
            foreach (string k in keys)
            {
                if (k == null) continue;
                object v;
                // The user-id key is tried before the nick-name key, in the same order as KeyOf.
                if (room.CustomProperties.TryGetValue(k, out v) && v is string s) return s;
            }
            return null;
        }

        /// <summary>
        /// Whether this late joiner enters as a ghost: the host's ruling when one
        /// fits, else the own view; the host decides by his own view.
        /// </summary>
        internal static bool Decide(Character me, Vector3 spawn, int standing)
        {
            if (!Applies || me == null) return false;
            bool flavourKnown = PlaceOfStage(standing, out ChainKind flavour, out int flavourPercent);
            List<Vector3> mates = new List<Vector3>();
            List<int> biomes = new List<int>();
            Mates(me, flavourKnown ? flavourPercent : 100, mates, biomes);
            int nearest;
            float distance;
            bool ghost = Rule(spawn, mates, biomes, out nearest, out distance);
            string why;
            string ruling = OwnRuling();
            // The host never follows a room ruling, not even one written about himself.
            if (PhotonNetwork.IsMasterClient) why = "own view (host)";
            else if (Decode(ruling, out int ruledStage, out bool ruledGhost, out Vector3 ruledSpawn,
                out float ruledDistance, out int ruledPercent) && Fits(ruledStage, ruledSpawn, standing, spawn))
            {
                ghost = ruledGhost;
                why = string.Format("host ruling ({0:F0} m when ruled)", ruledDistance);
            }
            else why = ruling == null ? "own view (no host ruling)" : "own view (host ruling '" + ruling + "' does not fit)";
            Plugin.Log.LogInfo(Tag + " Late joiner " + (ghost ? "enters as a GHOST" : "spawns normally")
                + ": spawn " + string.Format("({0:F0} / {1:F0} / {2:F0}) ", spawn.x, spawn.y, spawn.z)
                + (nearest >= 0 ? string.Format("{0:F0} m from the nearest living scout", distance) : "no living scout")
                + string.Format(", stage {0}, biome {1}, vanilla state ", standing,
                    flavourKnown ? flavour.ToString() + " " + flavourPercent.ToString() + " %" : "unknown")
                + string.Format("{0} - decided by {1} (rule: > {2:F0} m and >= ",
                    me.data != null && me.data.dead ? "dead" : "alive", why, Reach)
                + string.Format("{0} %).", MinPercent));
            return ghost;
        }

        /// <summary>
        /// Makes the late joiner a ghost on every peer and shows him the notice.
        /// </summary>
        internal static void Enter(Character me)
        {
            if (me == null || me.data == null || me.photonView == null) return;
            // A player who is already dead is not killed again, but still gets the notice.
            if (!me.data.dead)
            {
                try { me.photonView.RPC("RPCA_SetDead", RpcTarget.All); }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning(Tag + " Late joiner could not become a ghost: " + ex.Message);
                    // The notice is skipped when becoming a ghost failed.
                    return;
                }
            }
            if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(Notice(me));
        }

        private static IEnumerator Notice(Character me)
        {
            yield return new WaitForSecondsRealtime(2f);
            // Shown only if, after 2 s, he is still the local character and still dead.
            if (me != null && me == Character.localCharacter && me.data != null && me.data.dead)
                FinalAscentBanner.Show(FinalAscentText.Get("chain.lateghost"),
                    Color.white, null, null, 6f, true);
        }

        /// <summary>What the host last posted per owner, and when — see above.</summary>
        private static readonly Dictionary<string, string> Sent = new Dictionary<string, string>();
        private static readonly Dictionary<string, float> SentAt = new Dictionary<string, float>();
        /// <summary>Since when each owner is seen as spawned — after a short linger his
        /// ruling is cleared from the room again.</summary>
        private static readonly Dictionary<string, float> SeenSince = new Dictionary<string, float>();
    }
}
