/*
 * Checks the rules behind the census report with xUnit. Each test drives game events through the
 * inherited Game members (StartRound, Spawn, Send, SetScore, the Tracker and Scoreboard) and then
 * asserts on the JSON object that EndRound returns, or on the tracked local player id. The tests
 * cover kill categories and per-player counters, how the local player is found and kept, the local
 * leaderboard place, and the shot, damage, action-score and weapon tallies.
 */
using System.Linq;
using System.Text.Json;
using HoldfastSharedMethods;
using Xunit;

namespace HoldfastCensus.Tests
{
    // The rules that the jobs rest on.
    public class RuleTests : Game
    {
        /// <summary>
        /// Reads the eight integer counters of one player's report entry in a fixed order and joins
        /// them with spaces, so one string assertion checks a whole row. GetProperty throws if any
        /// counter is missing.
        /// </summary>
        private static string Counters(JsonElement player) => string.Join(" ",
            new[] { "kills", "deaths", "teamkills", "suicides", "firearm_kills", "melee_kills", "arty_kills", "environment_deaths" }
                .Select(k => player.GetProperty(k).GetInt32()));

        [Fact]
        public void KillsAreCountedByReason()
        {
            // Four players, two per faction, so the test can tell enemy kills from teamkills (1
            // kills 2) and suicides (3 kills 3).
            StartRound();
            Spawn(1, FactionCountry.North);
            Spawn(2, FactionCountry.North);
            Spawn(3, FactionCountry.South);
            Spawn(4, FactionCountry.South);
            Send(g => g.OnPlayerKilledPlayer(1, 3, EntityHealthChangedReason.ShotByFirearm, ""));
            Send(g => g.OnPlayerKilledPlayer(1, 4, EntityHealthChangedReason.HitByMeleeWeapon, ""));
            Send(g => g.OnPlayerKilledPlayer(3, 1, EntityHealthChangedReason.HitByCannonball, ""));
            Send(g => g.OnPlayerKilledPlayer(4, 2, EntityHealthChangedReason.FellFromHeight, ""));
            Send(g => g.OnPlayerKilledPlayer(1, 2, EntityHealthChangedReason.ShotByFirearm, ""));
            Send(g => g.OnPlayerKilledPlayer(3, 3, EntityHealthChangedReason.ExplosionRadius, ""));
            Send(g => g.OnPlayerKilledPlayer(4, 2, EntityHealthChangedReason.KilledByAdmin, ""));
            // Killer id 0 falling on 4 is the only kill here that gives an environment death; the
            // fall by player 4 on 2 gives none.
            Send(g => g.OnPlayerKilledPlayer(0, 4, EntityHealthChangedReason.FellFromHeight, ""));
            // The None and RespawningForNextRound kills leave no entry, which is why the kills
            // list below has eight entries for ten events.
            Send(g => g.OnPlayerKilledPlayer(1, 3, EntityHealthChangedReason.None, ""));
            Send(g => g.OnPlayerKilledPlayer(1, 3, EntityHealthChangedReason.RespawningForNextRound, ""));

            var report = EndRound();

            var kills = report.GetProperty("kills").EnumerateArray().ToList();
            // The cannonball kill and the explosion suicide both count as artillery, while the
            // fall and the admin kill count as other.
            Assert.Equal(new[] { "firearm", "melee", "artillery", "other", "firearm", "artillery", "other", "other" },
                kills.Select(k => k.GetProperty("category").GetString()));
            Assert.Equal(new[] { false, false, false, false, true, false, false, false },
                kills.Select(k => k.GetProperty("teamkill").GetBoolean()));
            // kills deaths teamkills suicides firearm melee arty environment
            Assert.Equal("3 1 1 0 2 1 0 0", Counters(Player(report, 1)));
            // Player 2 dies three times, from the fall, the teamkill and the admin kill.
            Assert.Equal("0 3 0 0 0 0 0 0", Counters(Player(report, 2)));
            // Player 3 gets one kill and one artillery kill for the cannonball. Its explosion
            // suicide counts as a death and a suicide but adds no kill.
            Assert.Equal("1 2 0 1 0 0 1 0", Counters(Player(report, 3)));
            // Player 4 made two kills on player 2, but only one of them counts as a kill here.
            Assert.Equal("1 2 0 0 0 0 0 1", Counters(Player(report, 4)));
        }

        [Theory]
        [InlineData("join")]
        [InlineData("owned")]
        [InlineData("client")]
        [InlineData("network-player")]
        [InlineData("uLink")]
        [InlineData("registry")]
        public void LocalPlayerIsFoundFromEachSourceAndThenKept(string source)
        {
            // Every source points at network id 4, either directly or through id 1004, which is
            // tied to player 4 when that player joins.
            if (source == "join") Send(g => g.OnIsClient(true, 1004));
            if (source == "client") Scoreboard.LocalPlayer = new HoldfastGame.RoundPlayer { NetworkPlayerID = 4 };
            if (source == "network-player") Scoreboard.LocalNetworkPlayer = new uLink.NetworkPlayer(4);
            if (source == "uLink")
            {
                uLink.Network.peerType = uLink.NetworkPeerType.Client;
                uLink.Network.status = uLink.NetworkStatus.Connected;
                uLink.Network.player = new uLink.NetworkPlayer(4);
            }
            StartRound();
            Send(g => g.OnPlayerJoined(4, 1004, "Dora", "", false));
            if (source == "owned") Spawn(4, FactionCountry.North, Owned());
            if (source == "registry") Send(g => g.OnIsClient(true, 1004));
            Assert.Equal(4, Tracker.LocalPlayerId);

            // A later scoreboard player and a new round do not replace the id found first.
            Scoreboard.LocalPlayer = new HoldfastGame.RoundPlayer { NetworkPlayerID = 5 };
            StartRound();
            Assert.Equal(4, Tracker.LocalPlayerId);
        }

        [Theory]
        [InlineData(true, true, 0, 3)]   // ranked among its own faction
        [InlineData(true, true, 7, 7)]   // a captured place wins
        [InlineData(false, true, 0, 0)]  // no faction: no place
        [InlineData(true, false, 0, 0)]  // no scoreboard row: no place
        public void LeaderboardPlace(bool localFaction, bool localRow, int captured, int expected)
        {
            // Player 1 becomes the local player through id 1004.
            Send(g => g.OnIsClient(true, 1001));
            StartRound();
            Send(g => g.OnPlayerJoined(1, 1001, "Anna", "", false));
            if (localFaction) Spawn(1, FactionCountry.North);
            Spawn(2, FactionCountry.North);
            Spawn(3, FactionCountry.North);
            Spawn(4, FactionCountry.North);
            Spawn(5, FactionCountry.South);
            if (localRow) SetScore(1, 3, 2, 50);
            // Player 1's place is 3 because of these rows: 2 has more kills, 3 has equal kills but
            // fewer deaths, and 4 ties with 1 but has the higher id, so it ranks below. Players 5
            // and 6 are not counted.
            SetScore(2, 5, 2, 50);  // more kills
            SetScore(3, 3, 1, 50);  // fewer deaths
            SetScore(4, 3, 2, 50);  // higher id
            SetScore(5, 9, 0, 99);  // other faction
            SetScore(6, 9, 0, 99);  // not in the registry
            // A place set directly on the tracker is reported in place of the computed one.
            if (captured > 0) Tracker.SetLeaderboardPlace(captured);

            var report = EndRound();

            // A missing leaderboard_place property is read as 0.
            Assert.Equal(expected, report.TryGetProperty("leaderboard_place", out var place) ? place.GetInt32() : 0);
        }

        [Fact]
        public void ShotsHurtsActionsAndWeaponsAddUp()
        {
            StartRound();
            // Two shots with false count as fired and the one with true counts as dry.
            Send(g => g.OnPlayerShoot(1, false));
            Send(g => g.OnPlayerShoot(1, false));
            Send(g => g.OnPlayerShoot(1, true));
            Send(g => g.OnShotInfo(1, 1, null, null, null, null, null, null, null, null, null, null,
                new[] { 12.5f, 30f }, null, null, new[] { 2, 3 }, new[] { 8 }, new[] { 9 }, new[] { 10 }));
            // A shot report with every array null adds nothing to hits or damage.
            Send(g => g.OnShotInfo(1, 1, null, null, null, null, null, null, null, null, null, null,
                null, null, null, null, null, null, null));
            Send(g => g.OnPlayerHurt(2, 100, 60, EntityHealthChangedReason.ShotByFirearm));
            // Health goes from 60 to 80 with reason None and does not count as damage. Received
            // damage is 40 + 10 = 50 from the two firearm hits.
            Send(g => g.OnPlayerHurt(2, 60, 80, EntityHealthChangedReason.None));
            Send(g => g.OnPlayerHurt(2, 80, 70, EntityHealthChangedReason.ShotByFirearm));
            // The action scores add up to 10 + 5 = 15.
            Send(g => g.OnScorableAction(1, 10, ScorableActionType.Kill));
            Send(g => g.OnScorableAction(1, 5, ScorableActionType.Assist));
            Send(g => g.OnPlayerWeaponSwitch(1, "Musket"));
            // Switching to the same weapon again still counts, and the empty name is skipped,
            // which gives Musket 2 and Pistol 1.
            Send(g => g.OnPlayerWeaponSwitch(1, "Musket"));
            Send(g => g.OnPlayerWeaponSwitch(1, ""));
            Send(g => g.OnPlayerWeaponSwitch(1, "Pistol"));
            // A score of 0, at the end of the match or on the scoreboard, leaves action score unhidden.
            Scoreboard.LocalPlayer = new HoldfastGame.RoundPlayer { NetworkPlayerID = 1 };
            Tracker.SetEndOfMatchResults(0, 0, -1, -1);
            SetScore(1, 0, 0, 0);

            var report = EndRound();

            var shooter = Player(report, 1);
            Assert.Equal(2, shooter.GetProperty("shots_fired").GetInt32());
            Assert.Equal(1, shooter.GetProperty("dry_shots").GetInt32());
            Assert.Equal(1, shooter.GetProperty("shots_with_player_hits").GetInt32());
            Assert.Equal(2, shooter.GetProperty("projectiles_hit_players").GetInt32());
            Assert.Equal(3, shooter.GetProperty("projectiles_hit_objects").GetInt32());
            Assert.Equal(42.5, shooter.GetProperty("damage_dealt_all").GetDouble());
            Assert.Equal(15, shooter.GetProperty("score_from_actions").GetInt64());
            // The snapshot score is expected to be -1 after the end-of-match call with -1 values
            // and a scoreboard score of 0.
            Assert.Equal(-1, shooter.GetProperty("snapshot_score").GetInt32());
            Assert.Equal("{\"Musket\":2,\"Pistol\":1}", shooter.GetProperty("weapons_used").GetRawText());
            Assert.Equal(50, Player(report, 2).GetProperty("damage_received").GetDouble());
        }
    }
}
