/*
 * Holds everything gathered during one map session and turns it into a single JSON report.
 * PlayerRegistry keeps one identity entry per player id, merged across repeated join events.
 * RoundSession keeps the round metadata, per-player activity counters, the kill list and the
 * end-round scoreboard. BuildPayloadJson reads both: it unions player ids from the registry, the
 * stats and the scoreboard, and fills gaps in kill records from the registry. At round end it
 * ranks the reporter within his faction when no place was captured. Within these classes entries
 * are only added or flagged; the only removal is Reset, which empties the registry.
 */
using System;
using System.Collections.Generic;
using HoldfastCensus.Io;
using HoldfastCensus.Model;

namespace HoldfastCensus.Aggregation
{
    /// <summary>Player registry for one map session.</summary>
    internal sealed class PlayerRegistry
    {
        /// <summary>
        /// Keyed by the game's player id. A player who leaves keeps his entry and is only flagged,
        /// so he is still exported in the payload.
        /// </summary>
        private readonly Dictionary<int, PlayerEntry> _players = new Dictionary<int, PlayerEntry>();
        public IReadOnlyDictionary<int, PlayerEntry> Players => _players;
        public int Count => _players.Count;

        /// <summary>
        /// Empties every entry, including flagged leavers, so the next sighting of an id gets a new
        /// JoinedUtc.
        /// </summary>
        public void Reset() => _players.Clear();

        /// <summary>
        /// Merges a join into the existing entry instead of replacing it. A zero steam id, a null
        /// or empty name, or a null tag keeps what was known, but an empty tag does overwrite.
        /// IsBot stays set once set, and Left is cleared so that a rejoin counts as present.
        /// </summary>
        public PlayerEntry Joined(int playerId, ulong steamId, string name,
            string regimentTag, bool isBot)
        {
            var e = GetOrAdd(playerId);
            // Stored as decimal text, matching the string steam ids written in the payload.
            if (steamId != 0) e.SteamId = steamId.ToString();
            if (!string.IsNullOrEmpty(name)) e.Name = name;
            if (regimentTag != null) e.RegimentTag = regimentTag;
            e.IsBot |= isBot;
            e.Left = false;
            return e;
        }

        /// <summary>
        /// Creates entries lazily, so any caller touching an unseen id gets a blank entry with no
        /// steam id or name.
        /// </summary>
        public PlayerEntry GetOrAdd(int playerId)
        {
            if (!_players.TryGetValue(playerId, out var e))
            {
                // JoinedUtc is stamped only when the entry is first created, so a rejoin keeps the
                // first join time.
                e = new PlayerEntry { PlayerId = playerId, JoinedUtc = DateTime.UtcNow };
                _players[playerId] = e;
            }
            return e;
        }

        /// <summary>
        /// Unlike GetOrAdd, this never creates an entry. It returns null for an unknown id, and
        /// BuildPayloadJson turns that null into empty strings.
        /// </summary>
        public PlayerEntry Get(int playerId) =>
            _players.TryGetValue(playerId, out var e) ? e : null;

        /// <summary>
        /// Unknown ids are ignored rather than added.
        /// </summary>
        public void Left(int playerId)
        {
            if (_players.TryGetValue(playerId, out var e)) e.Left = true;
        }
    }

    /// <summary>Everything collected for one map session.</summary>
    internal sealed class RoundSession
    {
        /// <summary>
        /// When no round id was set, -1 is written as round_id.
        /// </summary>
        public int RoundId = -1;
        public string ServerName = "";
        public string MapName = "";
        public string AttackingFaction = "";
        public string DefendingFaction = "";
        public string GameplayMode = "";
        public string GameType = "";
        public bool StatsTrackingEnabled = true;
        public bool FriendlyFire;
        /// <summary>
        /// Set when this object is created, and written as round_start_utc.
        /// </summary>
        public DateTime StartedUtc = DateTime.UtcNow;
        /// <summary>
        /// Null while the round is open; the payload then uses the build time as round_end_utc.
        /// </summary>
        public DateTime? EndedUtc;
        public string WinnerSide = "";
        public string WinnerReason = "";
        public bool Flushed;
        /// <summary>End-round leaderboard place for the reporter, captured at
        /// round end. 0 = unknown.</summary>
        public int LeaderboardPlace;

        /// <summary>
        /// Keyed by player id. Whether a player has an entry here decides whether he reports
        /// activity true.
        /// </summary>
        public readonly Dictionary<int, PlayerStats> Stats = new Dictionary<int, PlayerStats>();
        /// <summary>
        /// Kept in insertion order, which is also the order of the kills array.
        /// </summary>
        public readonly List<KillRecord> Kills = new List<KillRecord>();

        /// <summary>End-round scoreboard rows (kills/deaths/score/killstreak per
        /// player), captured at round end.</summary>
        public List<ScoreboardRow> Scoreboard;

        /// <summary>
        /// Creates an entry on first touch, like PlayerRegistry.GetOrAdd. BuildPayloadJson calls it
        /// too, so it can add an entry for the reporter.
        /// </summary>
        public PlayerStats GetStats(int playerId)
        {
            if (!Stats.TryGetValue(playerId, out var s))
            {
                s = new PlayerStats { PlayerId = playerId };
                Stats[playerId] = s;
            }
            return s;
        }

        /// <summary>
        /// Partial update: a null or empty argument leaves the stored value, so a later call with
        /// fewer details never blanks earlier ones.
        /// </summary>
        public void UpdateMeta(string serverName, string mapName, string attacking,
            string defending, string mode, string gameType)
        {
            if (!string.IsNullOrEmpty(serverName)) ServerName = serverName;
            if (!string.IsNullOrEmpty(mapName)) MapName = mapName;
            if (!string.IsNullOrEmpty(attacking)) AttackingFaction = attacking;
            if (!string.IsNullOrEmpty(defending)) DefendingFaction = defending;
            if (!string.IsNullOrEmpty(mode)) GameplayMode = mode;
            if (!string.IsNullOrEmpty(gameType)) GameType = gameType;
        }

        /// <summary>
        /// Builds the whole payload in one forward pass of a streaming writer, so keys must be
        /// written in order and every Begin must be matched by its End. At round end it may create
        /// or update the reporter's stats entry with the leaderboard place. This happens before the
        /// player list is built, so that entry is then exported.
        /// </summary>
        public string BuildPayloadJson(string modVersion, string reporterSteamId,
            string sessionId, string cause, PlayerRegistry registry,
            int localPlayerId)
        {
            var w = new JsonWriter();
            // Read once, so every section of this payload follows the same self-only or full
            // shape.
            bool selfOnly = HoldfastCensusPlugin.SelfOnlyBuild;
            w.BeginObject();
            w.Key("schema").Str("census.mod.round.v1");
            if (selfOnly) w.Key("self_only").Bool(true);
            w.Key("mod_version").Str(modVersion);
            w.Key("reporter_steam_id").Str(reporterSteamId ?? "");
            w.Key("session_id").Str(sessionId);
            w.Key("flush_cause").Str(cause ?? "");
            // In self-only builds, player_count covers only the local player
            // (0 when unknown); the full server count goes to server_player_count.
            w.Key("player_count").Int(selfOnly ? (localPlayerId > 0 ? 1 : 0) : registry.Count);
            if (selfOnly) w.Key("server_player_count").Int(registry.Count);

            // Round end only: the reporter's leaderboard place. Falls back to a
            // rank computed from the scoreboard when none was captured.
            if (cause == "round-end")
            {
                // A captured place wins. The fallback runs only when none was captured, the
                // reporter id is known and a scoreboard exists. Example: captured 0 and a fallback
                // of 3 give leaderboard_place 3; if both are 0 the key is omitted.
                int computed = LeaderboardPlace;
                if (computed <= 0 && localPlayerId > 0 && Scoreboard != null)
                    computed = ComputeFallbackLeaderboardPlace(localPlayerId, registry);
                if (computed > 0)
                {
                    w.Key("leaderboard_place").Int(computed);
                    // GetStats adds a stats entry when missing, so the reporter then appears in
                    // players[] with activity true and this place.
                    if (localPlayerId > 0) GetStats(localPlayerId).LeaderboardPlace = computed;
                }
            }

            w.Key("round").BeginObject();
            w.Key("round_id").Int(RoundId);
            w.Key("server_name").Str(ServerName);
            w.Key("map_name").Str(MapName);
            w.Key("attacking_faction").Str(AttackingFaction);
            w.Key("defending_faction").Str(DefendingFaction);
            w.Key("gameplay_mode").Str(GameplayMode);
            w.Key("game_type").Str(GameType);
            w.Key("friendly_fire").Bool(FriendlyFire);
            w.Key("stats_tracking_enabled").Bool(StatsTrackingEnabled);
            w.Key("round_start_utc").Str(StartedUtc.ToString("o"));
            // An open round is stamped with the build time, so an interim flush reports a
            // provisional end.
            w.Key("round_end_utc").Str((EndedUtc ?? DateTime.UtcNow).ToString("o"));
            w.Key("winner_side").Str(WinnerSide);
            w.Key("winner_reason").Str(WinnerReason);
            w.EndObject();

            // players[]: union of registry + stats + scoreboard ids (including
            // bots). In self-only builds, restrict to the local player.
            List<int> ids;
            if (selfOnly)
            {
                ids = localPlayerId > 0
                    ? new List<int> { localPlayerId }
                    : new List<int>();
            }
            else
            {
                // A HashSet drops duplicates, since the same id may appear in all three sources.
                var idSet = new HashSet<int>(registry.Players.Keys);
                idSet.UnionWith(Stats.Keys);
                if (Scoreboard != null)
                    foreach (var row in Scoreboard) idSet.Add(row.PlayerId);
                ids = new List<int>(idSet);
                // Sorted ascending, so the player order does not depend on hash order.
                ids.Sort();
            }
            w.Key("players").BeginArray();
            foreach (int id in ids)
            {
                // A failed lookup leaves null, which WritePlayer turns into empty or false fields.
                registry.Players.TryGetValue(id, out var entry);
                Stats.TryGetValue(id, out var st);
                WritePlayer(w, id, entry, st);
            }
            w.EndArray();

            w.Key("kills").BeginArray();
            foreach (var k in Kills)
            {
                // A record's own value wins, and otherwise the registry fills it in. A killer id
                // of 0 or less is not looked up and gives an empty string; the victim is always
                // looked up.
                string killerSid = string.IsNullOrEmpty(k.KillerSteamId)
                    ? (k.KillerPlayerId > 0 ? registry?.Get(k.KillerPlayerId)?.SteamId ?? "" : "")
                    : k.KillerSteamId;
                string victimSid = string.IsNullOrEmpty(k.VictimSteamId)
                    ? registry?.Get(k.VictimPlayerId)?.SteamId ?? ""
                    : k.VictimSteamId;
                string killerName = string.IsNullOrEmpty(k.KillerName)
                    ? (k.KillerPlayerId > 0 ? registry?.Get(k.KillerPlayerId)?.Name ?? "" : "")
                    : k.KillerName;
                string victimName = string.IsNullOrEmpty(k.VictimName)
                    ? registry?.Get(k.VictimPlayerId)?.Name ?? ""
                    : k.VictimName;
                w.BeginObject();
                w.Key("killer_player_id").Int(k.KillerPlayerId);
                w.Key("victim_player_id").Int(k.VictimPlayerId);
                w.Key("killer_steam_id").Str(killerSid);
                w.Key("victim_steam_id").Str(victimSid);
                w.Key("killer_name").Str(killerName);
                w.Key("victim_name").Str(victimName);
                w.Key("reason").Str(k.Reason);
                w.Key("reason_value").Int(k.ReasonValue);
                w.Key("category").Str(k.Category);
                w.Key("teamkill").Bool(k.Teamkill);
                // Omitted when unknown, and rounded to one decimal, so 12.34 is written as 12.3.
                if (k.Distance.HasValue) w.Key("distance").Dbl(Math.Round(k.Distance.Value, 1));
                w.Key("details").Str(k.Details);
                w.Key("utc").Str(k.Utc.ToString("o"));
                w.EndObject();
            }
            w.EndArray();

            // End-round scoreboard (kills/deaths/score/killstreak per player).
            w.Key("scoreboard").BeginObject();
            // Rows are written as captured, with no faction filter. With no snapshot, the rows
            // array is empty but still present.
            w.Key("source").Str("RoundScoreSnapshot");
            w.Key("rows").BeginArray();
            if (Scoreboard != null)
            {
                foreach (var row in Scoreboard)
                {
                    w.BeginObject();
                    w.Key("player_id").Int(row.PlayerId);
                    w.Key("kills").Int(row.Kills);
                    w.Key("deaths").Int(row.Deaths);
                    w.Key("score").Int(row.Score);
                    w.Key("killstreak").Int(row.Killstreak);
                    w.EndObject();
                }
            }
            w.EndArray();
            w.EndObject();

            w.EndObject();
            return w.ToString();
        }

        /// <summary>
        /// Identity fields come from the registry entry and counters from the stats, and either may
        /// be null. Without stats the player gets activity false and the counter keys are absent
        /// rather than zero.
        /// </summary>
        private static void WritePlayer(JsonWriter w, int id, PlayerEntry e, PlayerStats s)
        {
            w.BeginObject();
            w.Key("player_id").Int(id);
            w.Key("steam_id").Str(e?.SteamId ?? "");
            w.Key("name").Str(e?.Name ?? "");
            w.Key("regiment_tag").Str(e?.RegimentTag ?? "");
            w.Key("is_bot").Bool(e?.IsBot ?? false);
            w.Key("faction").Str(e?.Faction ?? "");
            w.Key("joined_utc").Str(e != null ? e.JoinedUtc.ToString("o") : "");
            w.Key("left").Bool(e?.Left ?? false);
            w.Key("classes_played").BeginArray();
            if (s != null) foreach (var c in s.ClassesPlayed) w.Str(c);
            w.EndArray();
            w.Key("weapons_used").BeginObject();
            if (s != null) foreach (var kv in s.WeaponUse) w.Key(kv.Key).Int(kv.Value);
            w.EndObject();
            if (s == null)
            {
                w.Key("activity").Bool(false);
                w.EndObject();
                return;
            }
            w.Key("activity").Bool(true);
            w.Key("shots_fired").Int(s.ShotsFired);
            w.Key("dry_shots").Int(s.DryShots);
            w.Key("shots_with_player_hits").Int(s.ShotsWithPlayerHits);
            w.Key("projectiles_hit_players").Int(s.ProjectilesHitPlayers);
            w.Key("projectiles_hit_objects").Int(s.ProjectilesHitObjects);
            w.Key("hits_from_damage").Int(s.HitsFromDamage);
            w.Key("melee_hits").Int(s.MeleeHits);
            w.Key("arty_hits").Int(s.ArtyHits);
            w.Key("damage_dealt_all").Dbl(s.DamageDealtAll);
            w.Key("damage_received").Dbl(s.DamageReceived);
            w.Key("attributed_damage").Dbl(s.AttributedDamage);
            w.Key("attributed_damage_events").Int(s.AttributedDamageEvents);
            w.Key("kills").Int(s.Kills);
            w.Key("deaths").Int(s.Deaths);
            w.Key("teamkills").Int(s.Teamkills);
            w.Key("suicides").Int(s.Suicides);
            w.Key("firearm_kills").Int(s.FirearmKills);
            w.Key("melee_kills").Int(s.MeleeKills);
            w.Key("arty_kills").Int(s.ArtyKills);
            w.Key("environment_deaths").Int(s.EnvironmentDeaths);
            w.Key("score_from_actions").Int(s.ScoreFromActions);
            w.Key("snapshot_kills").Int(s.SnapshotKills);
            w.Key("snapshot_deaths").Int(s.SnapshotDeaths);
            w.Key("snapshot_score").Int(s.SnapshotScore);
            w.Key("snapshot_killstreak").Int(s.SnapshotKillstreak);
            // Per-player end-round leaderboard place; omitted when unknown.
            if (s.LeaderboardPlace > 0)
                w.Key("leaderboard_place").Int(s.LeaderboardPlace);
            // This single EndObject closes the player object for the stats path; the null-stats
            // path closes it earlier and returns.
            w.EndObject();
        }

        /// <summary>
        /// Rank the reporter among the scoreboard rows of his own faction by score
        /// (tie-break kills, then fewer deaths, then player id). Returns 0 when he
        /// cannot be placed.
        /// </summary>
        private int ComputeFallbackLeaderboardPlace(int localPlayerId,
            PlayerRegistry registry)
        {
            // Returns 0, meaning unplaced, on an empty scoreboard, a null registry, an unknown
            // reporter or a reporter with no faction.
            if (Scoreboard == null || Scoreboard.Count == 0 || registry == null) return 0;
            var reporter = registry.Get(localPlayerId);
            if (reporter == null || string.IsNullOrEmpty(reporter.Faction)) return 0;

            var roster = new List<ScoreboardRow>();
            foreach (var row in Scoreboard)
            {
                var entry = registry.Get(row.PlayerId);
                // Rows whose player is not in the registry, or is on another faction, are dropped,
                // so the rank counts only known teammates.
                if (entry == null || entry.Faction != reporter.Faction) continue;
                roster.Add(row);
            }
            if (roster.Count == 0) return 0;

            // Sort order is higher score, then more kills, then fewer deaths, then lower id.
            // Example: (id 4, score 50, 3 kills), (id 9, score 50, 5 kills) and (id 2, score 40)
            // sort as 9, 4, 2, so player 4 is place 2.
            roster.Sort((a, b) =>
            {
                int c = b.Score.CompareTo(a.Score);
                if (c != 0) return c;
                c = b.Kills.CompareTo(a.Kills);
                if (c != 0) return c;
                c = a.Deaths.CompareTo(b.Deaths);
                if (c != 0) return c;
                return a.PlayerId.CompareTo(b.PlayerId);
            });

            // FindIndex is zero-based, hence the +1. A reporter with no scoreboard row yields -1,
            // which maps to 0.
            int idx = roster.FindIndex(r => r.PlayerId == localPlayerId);
            return idx < 0 ? 0 : idx + 1;
        }
    }
}
