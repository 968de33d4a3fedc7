/*
 * Drives whole rounds through the registered listener and checks the report files the plug-in
 * writes. The tests cover when a flush falls due after a round end or after the local player
 * leaves, what the report of an older round id holds, and what a self-only build keeps. Each test
 * builds a new Game, so the listener, scoreboard and report folder start empty.
 */
using System.Linq;
using HoldfastSharedMethods;
using Xunit;

namespace HoldfastCensus.Tests
{
    // One test a job, through the plug-in as the loader and the game join it.
    public class JobTests : Game
    {
        [Fact]
        public void RoundEndSendsOneReportTwoAndAHalfSecondsLater()
        {
            // Exactly one entry after the constructor's frame; the Contains check in Update keeps
            // later frames from adding a duplicate.
            Assert.Single(Manager.holdfastSharedMethodInstances);

            Send(g => g.OnIsClient(true, 1001));
            StartRound();
            // A quote, a backslash and a newline in a name still give a report that parses.
            Send(g => g.OnPlayerJoined(1, 1001, "Anna", "RGT", false));
            // Player 2 is a bot with an empty regiment tag; both values are expected back
            // unchanged.
            Send(g => g.OnPlayerJoined(2, 1002, "Bert \"B\\\"\n", "", true));
            Send(g => g.OnPlayerJoined(3, 1003, "Carl", "XYZ", false));
            Spawn(1, FactionCountry.North);
            // Spawned as Officer rather than through Spawn, so classes_played is checked against a
            // class other than the default.
            Send(g => g.OnPlayerSpawned(2, 2, FactionCountry.North, PlayerClass.Officer, 1, null));
            Spawn(3, FactionCountry.South);
            Send(g => g.OnPlayerWeaponSwitch(1, "Musket"));
            Send(g => g.OnPlayerShoot(1, false));
            // A ShotByFirearm kill is expected to be filed as "firearm", adding a kill for player
            // 1 and a death for player 3.
            Send(g => g.OnPlayerKilledPlayer(1, 3, EntityHealthChangedReason.ShotByFirearm, "head"));
            SetScore(1, 1, 0, 10);
            SetScore(2, 0, 0, 20);
            SetScore(3, 0, 1, 0);
            // The scoreboard rows are already in place here, since ScorePatch reads them only when
            // the delayed flush runs.
            Send(g => g.OnRoundEndFactionWinner(FactionCountry.North, FactionRoundWinnerReason.TimeRanOut));

            // 2.3 s after the event is short of the 2.5 s delay, so nothing is written; five more
            // frames reach 2.8 s and pass it.
            RunFrames(2.3f);
            Assert.Empty(Reports());
            RunFrames(0.5f);

            var report = Assert.Single(Reports());
            Assert.Equal("round-end", report.GetProperty("flush_cause").GetString());
            var round = report.GetProperty("round");
            Assert.Equal(7, round.GetProperty("round_id").GetInt32());
            Assert.Equal("Valley", round.GetProperty("map_name").GetString());
            Assert.Equal("North", round.GetProperty("winner_side").GetString());
            Assert.Equal("TimeRanOut", round.GetProperty("winner_reason").GetString());

            var players = report.GetProperty("players").EnumerateArray().ToList();
            // Players come out in join order, and the name's quote, backslash and newline survive
            // JsonWriter's escaping and parse back.
            Assert.Equal(new[] { "Anna", "Bert \"B\\\"\n", "Carl" }, players.Select(p => p.GetProperty("name").GetString()));
            Assert.Equal(new[] { "1001", "1002", "1003" }, players.Select(p => p.GetProperty("steam_id").GetString()));
            Assert.Equal(new[] { "RGT", "", "XYZ" }, players.Select(p => p.GetProperty("regiment_tag").GetString()));
            Assert.Equal(new[] { false, true, false }, players.Select(p => p.GetProperty("is_bot").GetBoolean()));
            Assert.Equal(new[] { "North", "North", "South" }, players.Select(p => p.GetProperty("faction").GetString()));
            Assert.Equal("Officer", players[1].GetProperty("classes_played")[0].GetString());
            Assert.Equal(1, players[0].GetProperty("weapons_used").GetProperty("Musket").GetInt32());
            Assert.Equal(1, players[0].GetProperty("shots_fired").GetInt32());
            Assert.Equal(1, players[0].GetProperty("kills").GetInt32());
            Assert.Equal(1, players[2].GetProperty("deaths").GetInt32());

            var kill = Assert.Single(report.GetProperty("kills").EnumerateArray());
            Assert.Equal("Carl", kill.GetProperty("victim_name").GetString());
            Assert.Equal("firearm", kill.GetProperty("category").GetString());

            // The live scoreboard, captured by ScorePatch, ranks Anna second in her faction.
            var rows = report.GetProperty("scoreboard").GetProperty("rows").EnumerateArray().ToList();
            // Rows keep the scoreboard's order: Anna 10, Bert 20, Carl 0.
            Assert.Equal(new[] { 10, 20, 0 }, rows.Select(r => r.GetProperty("score").GetInt32()));
            Assert.Equal(10, players[0].GetProperty("snapshot_score").GetInt32());
            // Anna and Bert are both North and Bert's 20 beats Anna's 10, so Anna is second;
            // Carl's South row does not count.
            Assert.Equal(2, report.GetProperty("leaderboard_place").GetInt32());
        }

        [Fact]
        public void LocalPlayerLeavingSendsAReportOneAndAHalfSecondsLater()
        {
            Send(g => g.OnIsClient(true, 1001));
            StartRound();
            Send(g => g.OnPlayerJoined(1, 1001, "Anna", "", false));
            Send(g => g.OnPlayerJoined(2, 1002, "Bert", "", false));
            Spawn(1, FactionCountry.North);
            SetScore(1, 0, 0, 10);

            // Bert is not the one OnIsClient named (steam id 1001 is Anna's), and two seconds
            // after he leaves there is still no report.
            Send(g => g.OnPlayerLeft(2));
            RunFrames(2);
            Assert.Empty(Reports());

            Send(g => g.OnPlayerLeft(1));
            // Nothing is written 1.3 s after Anna leaves, and the report exists at 1.6 s, which
            // brackets a 1.5-second delay.
            RunFrames(1.3f);
            Assert.Empty(Reports());
            RunFrames(0.3f);

            var report = Assert.Single(Reports());
            Assert.Equal("local-left", report.GetProperty("flush_cause").GetString());
            // For this cause the key is missing entirely, even though Anna has a scoreboard row.
            Assert.False(report.TryGetProperty("leaderboard_place", out _));
            Assert.True(Player(report, 1).GetProperty("left").GetBoolean());
        }

        [Fact]
        public void NewRoundIdSendsTheLiveRoundAsSuperseded()
        {
            StartRound(1);
            Send(g => g.OnPlayerJoined(1, 1001, "Anna", "", false));
            // Repeating the same round id writes nothing; only a different id flushes the live
            // round.
            StartRound(1);
            Assert.Empty(Reports());

            StartRound(2);

            // Written during the OnRoundDetails call itself, with no frames run.
            var report = Assert.Single(Reports());
            Assert.Equal("superseded-round", report.GetProperty("flush_cause").GetString());
            // It carries the old round id 1 and that round's players, not round 2's.
            Assert.Equal(1, report.GetProperty("round").GetProperty("round_id").GetInt32());
            Assert.Equal("Anna", Player(report, 1).GetProperty("name").GetString());
        }

        [Fact]
        public void SelfOnlyBuildReportsOnlyTheLocalPlayer()
        {
            // Set at run time; Dispose clears it so the next test sees a full build.
            HoldfastCensusPlugin.SelfOnlyBuild = true;
            StartRound();
            Send(g => g.OnPlayerJoined(1, 1001, "Anna", "", false));
            Send(g => g.OnPlayerJoined(2, 1002, "Bert", "", false));
            Send(g => g.OnPlayerJoined(3, 1003, "Carl", "", false));
            // Only player 1's spawn object has a PlayerOwner, which makes Anna the one player a
            // self-only report keeps.
            Spawn(1, FactionCountry.North, Owned());
            Spawn(2, FactionCountry.South);
            Send(g => g.OnPlayerShoot(2, false));
            Send(g => g.OnPlayerKilledPlayer(2, 3, EntityHealthChangedReason.ShotByFirearm, ""));
            // The kill of 3 by 2 involves neither Anna as killer nor victim and is dropped; this
            // one, Anna killing Bert, is kept.
            Send(g => g.OnPlayerKilledPlayer(1, 2, EntityHealthChangedReason.ShotByFirearm, ""));
            SetScore(1, 1, 0, 10);
            SetScore(2, 1, 1, 10);

            var report = EndRound();

            Assert.True(report.GetProperty("self_only").GetBoolean());
            Assert.Equal(1, report.GetProperty("player_count").GetInt32());
            // server_player_count still counts all three who joined, while player_count counts
            // only the reported players.
            Assert.Equal(3, report.GetProperty("server_player_count").GetInt32());
            Assert.Equal(1, Assert.Single(report.GetProperty("players").EnumerateArray()).GetProperty("player_id").GetInt32());
            Assert.Equal(2, Assert.Single(report.GetProperty("kills").EnumerateArray()).GetProperty("victim_player_id").GetInt32());
            // Scoreboard rows are filtered the same way, so only player 1's row remains.
            Assert.Equal(1, Assert.Single(report.GetProperty("scoreboard").GetProperty("rows").EnumerateArray()).GetProperty("player_id").GetInt32());
        }
    }
}
