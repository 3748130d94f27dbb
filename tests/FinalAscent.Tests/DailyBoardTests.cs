/*
 * Runs a ranked daily result end to end against a local BoardServer: sign-in, run ticket,
 * submission, then fetching the day's board. Each call answers through a callback, so every step
 * sets a local that Host.RunFramesUntil polls for. The ticket from the start call goes into the
 * submission with the same seed and run id.
 */
using Leaderboard;
using TrueFinalAscent;
using UnityEngine.StandIn;
using Xunit;
using Board = TrueFinalAscent.FinalAscentScoreboard;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class DailyBoardTests
    {
        public DailyBoardTests(PluginFixture start)
        {
        }

        [Fact]
        public void RankedDailyResultIsPostedAndReadBackInTheDaysBoard()
        {
            using RunningBoard server = BoardServer.Start(0);
            Plugin.ScoreboardUrl.Value = server.Url;
            Board.Decide(true, true);
            // Nothing is posted until the board session is ready.
            Assert.True(Host.RunFramesUntil(() => FinalAscentAuth.Ready, 600, 5), "no board session");

            int seed = FinalAscentDaily.Today;
            Board.TicketReply ticket = null;
            Board.Post<Board.TicketReply>("/v1/daily/start",
                new Board.TicketStart { seed = seed, gen = 1, modVersion = "3.0.4", runId = "run-1" },
                (reply, error) => ticket = reply, false);
            Assert.True(Host.RunFramesUntil(() => ticket != null, 600, 5), "no run ticket");
            // On failure, the reply's reason becomes the message of the assert.
            Assert.False(string.IsNullOrEmpty(ticket.ticket), ticket.reason);

            Board.Result result = null;
            Board.Send(new Board.Submission
            {
                steamId = AscentTitle.SteamId(), name = "Scout", seed = seed, runId = "run-1", ticket = ticket.ticket,
                seconds = 1234.5, gen = 1, modVersion = "3.0.4", mods = Board.LoadedMods(),
                players = { new Board.Member { name = "Scout", steamId = AscentTitle.SteamId(), host = true, alive = true } },
            }, (reply, error) => result = reply);
            Assert.True(Host.RunFramesUntil(() => result != null, 600, 5), "no answer to the report");
            Assert.True(result.accepted, result.reason);
            // Rank 1 because the fresh server holds no other result for the day.
            Assert.Equal(1, result.rank);

            Board.Board day = null;
            Board.Fetch(seed, (board, error) => day = board);
            Assert.True(Host.RunFramesUntil(() => day != null, 600, 5), "no day board");
            // The top entry read back is the 1234.5 s just sent, with its players.
            Assert.Equal(1234.5, day.top[0].seconds);
            Assert.Equal("Scout", day.top[0].players[0].name);
        }
    }
}
