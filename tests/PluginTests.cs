using System.Linq;
using HoldfastSharedMethods;
using Xunit;

namespace HoldfastCensus.Tests
{
    public class PluginTests : Game
    {
        [Fact]
        public void RoundEndSendsOneReportAfterTwoAndAHalfSeconds()
        {
            Assert.Single(Manager.holdfastSharedMethodInstances);

            Send(g => g.OnRoundDetails(7, "Test Server", "Valley", FactionCountry.North,
                FactionCountry.South, GameplayMode.Battle, GameType.Public));
            Send(g => g.OnPlayerJoined(1, 1001, "Anna", "RGT", false));
            Send(g => g.OnPlayerJoined(2, 1002, "Bert", "", true));
            Send(g => g.OnRoundEndFactionWinner(FactionCountry.North, FactionRoundWinnerReason.TimeRanOut));

            RunFrames(2.3f);
            Assert.Empty(Reports());
            RunFrames(0.5f);

            var report = Assert.Single(Reports());
            Assert.Equal("round-end", report.GetProperty("flush_cause").GetString());
            var round = report.GetProperty("round");
            Assert.Equal(7, round.GetProperty("round_id").GetInt32());
            Assert.Equal("Valley", round.GetProperty("map_name").GetString());
            Assert.Equal("North", round.GetProperty("winner_side").GetString());
            Assert.Equal(new[] { "Anna", "Bert" },
                report.GetProperty("players").EnumerateArray().Select(p => p.GetProperty("name").GetString()));
        }
    }
}
