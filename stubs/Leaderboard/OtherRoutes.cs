// Stand-in of the daily map's leaderboard server: Steam sign-in, chronicles, live runs, run passes, badges,
// vanilla maps and Summit Fire (and the fire's page, where viewers watch and vote), written from the mod's callers in src/ (FinalAscentAuth, FinalAscentApoRun,
// FinalAscentLive, FinalAscentRunPass, BadgeFinalAscent, FinalAscentVanillaDeaths, FinalAscentSummitFire).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace Leaderboard
{
    public sealed partial class RunningBoard
    {
        /// <summary>The lowest individual Steam account id (SteamID64).</summary>
        private const ulong FirstAccount = 76561197960265728UL;

        private const string CodeLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        // POST /v1/auth {ticket (hex), steamId, modVersion} -> {session (64 hex), steamId, expiresIn} or {reason}
        // Steam is out of reach here, so a ticket is taken for the account it names when it is well-formed
        // hex of a web-API ticket's size and has not been used before.
        private string Auth(Call call)
        {
            string ticket = call.Str("ticket").ToLowerInvariant();
            string steamId = call.Str("steamId");
            string refused = !IsHex(ticket) || ticket.Length < 16 || ticket.Length % 2 != 0 || ticket.Length > 2 * 2560 ? "invalid ticket"
                : !ulong.TryParse(steamId, NumberStyles.None, CultureInfo.InvariantCulture, out ulong id) || id < FirstAccount ? "invalid account"
                : Store.steamTickets.Contains(ticket) ? "ticket used"
                : null;
            if (refused != null) return Json(new { session = "", steamId = "", expiresIn = 0, reason = refused });
            Store.steamTickets.Add(ticket);
            string session = Hex(32);
            Store.sessions[session] = new SessionRow { steamId = steamId, expires = Now.AddSeconds(Settings.sessionLife) };
            call.Changed = true;
            return Json(new { session, steamId, expiresIn = Settings.sessionLife });
        }

        private static bool IsHex(string text) => text.Length > 0 && text.All(Uri.IsHexDigit);

        // POST /v1/vanilla/map {levelIndex, scene, biomeId, bands, variants, steamId, game} -> {accepted}
        private string VanillaMap(Call call)
        {
            if (!(call.Body["bands"] is JArray bands) || bands.Count < 2) return Json(new { accepted = 0, reason = "no bands" });
            Store.vanillaMaps[call.Int("levelIndex").ToString(CultureInfo.InvariantCulture) + ":" + call.Str("scene")] = call.Body;
            call.Changed = true;
            return Json(new { accepted = 1 });
        }

        // POST /v1/apocalypse/submit, /v1/builder/submit (FinalAscentApoRun.Run) -> {accepted, reason, id}
        private string Chronicle(Call call, List<ChronicleRow> chronicles)
        {
            string runId = call.Str("runId");
            if (runId.Length == 0) return Json(new { accepted = false, reason = "no run id", id = 0 });
            ChronicleRow known = chronicles.Find(one => one.runId == runId);
            if (known != null) return Json(new { accepted = false, reason = "already reported", id = known.id });
            var row = new ChronicleRow { id = chronicles.Count + 1, runId = runId, verifiedBy = call.Who ?? "", at = Now, run = call.Body };
            chronicles.Add(row);
            call.Changed = true;
            return Json(new { accepted = true, reason = (string)null, id = row.id });
        }

        // POST /v1/live/alive, /v1/apocalypse/alive {session, ..., replaces, end} -> {accepted}
        private string Alive(Call call, string kind)
        {
            string session = call.Str("session");
            if (session.Length == 0) return Json(new { accepted = 0, reason = "no session" });
            string replaces = call.Str("replaces");
            if (replaces.Length > 0 && Store.live.TryGetValue(kind + ":" + replaces, out LiveRow old)) old.ended = true;
            string key = kind + ":" + session;
            if (!Store.live.TryGetValue(key, out LiveRow row))
            {
                Store.live[key] = row = new LiveRow { kind = kind, session = session, first = Now };
            }
            row.last = Now;
            if (call.Flag("end")) row.ended = true;
            else row.ping = call.Body;
            call.Changed = true;
            return Json(new { accepted = 1 });
        }

        // POST /v1/run/pass {runId, modVersion} -> {pass} or {reason}
        private string Pass(Call call)
        {
            string runId = call.Str("runId");
            if (runId.Length == 0) return Json(new { pass = "", reason = "no run id" });
            if (!Settings.VersionOk(call.Str("modVersion"))) return Json(new { pass = "", reason = "mod version not allowed" });
            var row = new PassRow { pass = Hex(16), steamId = call.Who ?? "", verified = call.Who != null, at = Now };
            Store.passes[runId] = row;
            call.Changed = true;
            return Json(new { pass = row.pass });
        }

        // POST /v1/badges {owned, missing, modVersion} -> {accepted} (a Steam session is needed: badges belong to an account)
        private string Badges(Call call)
        {
            if (call.Who == null) return Json(new { accepted = 0, reason = "steam unverified" });
            Store.badges[call.Who] = new BadgeRow
            {
                owned = call.Body["owned"] is JArray owned ? owned.Values<string>().ToList() : new List<string>(),
                missing = call.Body["missing"] is JArray missing ? missing.Values<string>().ToList() : new List<string>(),
                modVersion = call.Str("modVersion"),
                at = Now
            };
            call.Changed = true;
            return Json(new { accepted = 1 });
        }

        // POST /v1/summit/light {mode, modVersion} -> {accepted, code, key} or {accepted: 0, reason}
        private string SummitLight(Call call)
        {
            if (call.Who == null) return Json(new { accepted = 0, reason = "steam unverified" });
            if (!Settings.summitOpen) return Json(new { accepted = 0, reason = "closed" });
            FireRow fire = Light(call.Str("mode"), call.Who);
            call.Changed = true;
            return Json(new { accepted = 1, code = fire.code, key = fire.key });
        }

        // POST /v1/summit/reroll {code, key} -> a new code and key for the same fire
        private string SummitReroll(Call call)
        {
            FireRow old = Fire(call);
            if (old == null) return Json(new { accepted = 0, reason = "unknown" });
            Store.fires.Remove(old.code);
            FireRow fire = Light(old.mode, old.creator);
            call.Changed = true;
            return Json(new { accepted = 1, code = fire.code, key = fire.key });
        }

        // POST /v1/summit/out {code, key} -> {accepted}
        private string SummitOut(Call call)
        {
            FireRow fire = Fire(call);
            if (fire == null) return Json(new { accepted = 0, reason = "unknown" });
            Store.fires.Remove(fire.code);
            call.Changed = true;
            return Json(new { accepted = 1 });
        }

        // POST /v1/summit/beat {code, key, place, biome, ..., vote} -> {accepted, viewers, fire: the round's tally}
        // Viewers watch and vote on the fire's page (/fire/<code>).
        private string SummitBeat(Call call)
        {
            FireRow fire = Fire(call);
            if (fire == null) return Json(new { accepted = 0, reason = "unknown" });
            fire.beats++;
            fire.beat = call.Body;
            string mode = call.Str("mode");
            if (mode.Length > 0) fire.mode = mode;
            call.Changed = true;
            object tally = null;
            if (call.Body["vote"] is JObject vote)
            {
                int round = vote.Value<int?>("id") ?? 0;
                int[] votes = fire.votes.TryGetValue(round, out int[] cast) ? cast : new int[6];
                tally = new { round, weather = votes.Take(3), mod = votes.Skip(3) };
            }
            return Json(new { accepted = 1, viewers = Viewers(fire), fire = tally });
        }

        /// <summary>How long an opening of a fire's page counts as a viewer, in seconds.</summary>
        private const int Watching = 30;

        // GET /fire/<code> (the page the mod's Copy link gives) -> {code, viewers, vote: the round open at the fire}.
        // Opening it counts a viewer for a while.
        private string FirePage(Call call, string code, out int status)
        {
            status = 200;
            if (!Store.fires.TryGetValue(code, out FireRow fire))
            {
                status = 404;
                return "not found";
            }
            fire.watched.Add(Now.AddSeconds(Watching));
            call.Changed = true;
            return Json(new { code, viewers = Viewers(fire), vote = fire.beat?["vote"] });
        }

        // POST /fire/<code> {weather, mod} -> {accepted}: a viewer's vote (column 0..2 of each row, -1 or none for no
        // vote) in the round open at the fire.
        private string FireVote(Call call, string code, out int status)
        {
            status = 200;
            if (!Store.fires.TryGetValue(code, out FireRow fire))
            {
                status = 404;
                return "not found";
            }
            int round = (fire.beat?["vote"] as JObject)?.Value<int?>("id") ?? 0;
            if (round == 0) return Json(new { accepted = 0, reason = "no vote" });
            if (!fire.votes.TryGetValue(round, out int[] votes)) fire.votes[round] = votes = new int[6];
            int weather = call.Body.Value<int?>("weather") ?? -1;
            int mod = call.Body.Value<int?>("mod") ?? -1;
            if (weather >= 0 && weather < 3) votes[weather]++;
            if (mod >= 0 && mod < 3) votes[3 + mod]++;
            call.Changed = true;
            return Json(new { accepted = 1 });
        }

        private int Viewers(FireRow fire)
        {
            fire.watched.RemoveAll(until => until <= Now);
            return fire.watched.Count;
        }

        private FireRow Fire(Call call)
        {
            return Store.fires.TryGetValue(call.Str("code"), out FireRow fire) && fire.key == call.Str("key") ? fire : null;
        }

        private FireRow Light(string mode, string creator)
        {
            string code;
            do
            {
                byte[] bytes = RandomNumberGenerator.GetBytes(5);
                code = new string(bytes.Select(b => CodeLetters[b % CodeLetters.Length]).ToArray());
            }
            while (Store.fires.ContainsKey(code));
            var fire = new FireRow { code = code, key = Hex(32), mode = mode, creator = creator, lit = Now };
            Store.fires[code] = fire;
            return fire;
        }
    }
}
