/*
 * Collects per-round player statistics from game event callbacks and hands each finished round to
 * PayloadSink as JSON. Lifecycle calls (MapDetails, RoundDetails, RoundEnd, Flush) create, gate
 * and close the RoundSession held in _current. Event calls (shots, hurts, kills, scores, weapon
 * switches, scoreboard snapshots) add to that session's per-player stats, and most of them do
 * nothing when there is no live session or reporting is disabled or filtered. Hurt deltas and kill
 * distances arrive apart from the events that complete them, so they are buffered and paired later
 * by victim id or killer/victim key. In the self-only build most events count only for the local
 * player, who is found through a fallback chain of game, network and Steam-id lookups, and each
 * public method that touches session state takes the _sync lock.
 */
using System;
using System.Collections.Generic;
using HoldfastCensus.Model;

namespace HoldfastCensus.Aggregation
{
    // Process-wide holder of the live RoundSession. Every call is lock-guarded.
    internal sealed class SessionManager
    {
        /// <summary>
        /// Cap on stored kill records per round; kills past the cap still update death and kill
        /// counters but get no KillRecord.
        /// </summary>
        public const int MaxKillRecords = 5000;

        /// <summary>
        /// Single lock object guarding _current, the registry, both pending buffers and the
        /// local-id fields.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Passed unchanged into every payload built by FlushLocked.
        /// </summary>
        private readonly string _modVersion;
        public PlayerRegistry Registry { get; } = new PlayerRegistry();
        /// <summary>
        /// The session being filled; null between a flush and the next MapDetails or RoundDetails,
        /// or after a filtered server drops it.
        /// </summary>
        private RoundSession _current;
        /// <summary>
        /// Set by MapDetails when the server has stats tracking off and skipping is requested;
        /// while set, event methods and RoundDetails return early.
        /// </summary>
        private bool _trackingDisabledOnServer;

        // True when the server disallows reporting for the current round.
        private bool _serverFiltered;

        // Receives (payload json, player count, flush cause) whenever a round is flushed.
        public Action<string, int, string> PayloadSink;

        /// <summary>
        /// SetReporterSteamId fills this only while it is empty, so the first nonzero Steam id
        /// wins; it is compared as a decimal string against registry entries.
        /// </summary>
        public string ReporterSteamId = "";
        /// <summary>
        /// One 32-hex-digit id per manager instance, sent with every round payload so separate
        /// rounds from the same process can be grouped.
        /// </summary>
        public readonly string SessionId = Guid.NewGuid().ToString("N");

        // The reporting user's numeric player id in this round, or -1 until known.
        public int LocalPlayerId = -1;

        // The last resolved local player id, retained as a fallback for reporting.
        private int _lastLocalPlayerId = -1;

        // Hurt HP deltas, keyed by victim player id, awaiting the attributed-damage callback
        // that names the attacker.
        private readonly Dictionary<int, HurtDelta> _pendingHurt = new Dictionary<int, HurtDelta>();

        // Kill distances that arrived before their kill record, keyed by killer/victim pair.
        private readonly Dictionary<long, PendingDistance> _pendingDistances = new Dictionary<long, PendingDistance>();

        /// <summary>
        /// Keeps both HP readings so DamageAttribution can compute the loss later as OldHp minus
        /// NewHp.
        /// </summary>
        private struct HurtDelta { public byte OldHp; public byte NewHp; }

        /// <summary>
        /// A distance reported before its kill record exists; Utc drives the 5-second pairing
        /// window and the 10-second pruning.
        /// </summary>
        private struct PendingDistance
        {
            public float Distance;
            public DateTime Utc;
        }

        /// <summary>
        /// Packs killer id into the upper 32 bits and victim id into the lower 32 bits; the uint
        /// cast stops a negative victim id from sign-extending over the killer half. Example:
        /// killer 3, victim 7 gives 0x0000000300000007.
        /// </summary>
        private static long DistanceKey(int killerId, int victimId)
        {
            return ((long)killerId << 32) | (uint)victimId;
        }

        /// <summary>
        /// Id used for reporting; tries resolution first, then falls back to the last known id so a
        /// round can still be attributed after PlayerLeft clears LocalPlayerId. Must only be read
        /// while _sync is held, since it calls the Locked resolver.
        /// </summary>
        private int ReportPlayerId
        {
            get
            {
                if (LocalPlayerId <= 0) { EnsureLocalPlayerResolvedLocked(); }
                return LocalPlayerId <= 0 ? _lastLocalPlayerId : LocalPlayerId;
            }
        }

        /// <summary>
        /// Maps a kill or damage reason name to one of four buckets used for per-category counters;
        /// null and any unlisted reason fall to "other", which no category counter increments.
        /// </summary>
        internal static string CategoryOf(string reason)
        {
            switch (reason ?? "")
            {
                case "ShotByFirearm":
                case "VehicleShotByFirearm":
                    return "firearm";
                case "HitByMeleeWeapon":
                case "HitByMeleeSecondaryAttack":
                case "TrampledPlayer":
                case "VehicleHitByMeleeWeapon":
                    return "melee";
                case "HitByCannonball":
                case "ExplosionRadius":
                case "DirectCannonballHit":
                case "RocketExplosionRadius":
                case "VehicleHitByArtillery":
                    return "artillery";
                default:
                    return "other";
            }
        }

        /// <summary>
        /// modVersion is stored as given and only ever read by FlushLocked.
        /// </summary>
        public SessionManager(string modVersion) { _modVersion = modVersion; }

        /// <summary>
        /// Lock-guarded read, so callers see a value consistent with the last MapDetails.
        /// </summary>
        public bool TrackingDisabled { get { lock (_sync) return _trackingDisabledOnServer; } }
        /// <summary>
        /// True only while a session exists and has not been flushed; a flushed session is also
        /// cleared from _current, so the Flushed check guards the window inside FlushLocked.
        /// </summary>
        public bool HasLiveSession { get { lock (_sync) return _current != null && !_current.Flushed; } }

        /// <summary>
        /// Overrides any id already resolved, unlike EnsureLocalPlayerResolvedLocked; non-positive
        /// ids are ignored without taking the lock.
        /// </summary>
        public void SetLocalPlayerIdExplicit(int id)
        {
            if (id <= 0) { return; }
            lock (_sync)
            {
                LocalPlayerId = id;
                _lastLocalPlayerId = id;
                HoldfastCensusPlugin.Journal($"local player resolved explicitly: #{id}");
            }
        }

        /// <summary>
        /// Public wrapper that takes _sync before running the resolution chain.
        /// </summary>
        public void EnsureLocalPlayerResolved()
        {
            lock (_sync) EnsureLocalPlayerResolvedLocked();
        }

        /// <summary>
        /// Caller must hold _sync. Tries sources in order and stops at the first positive id: the
        /// client's LocalPlayer, then LocalNetworkPlayer, then the network layer's own player when
        /// connected as a client, then a Steam-id match in the registry. Exceptions from the game
        /// lookups are swallowed so a missing client instance falls through to the next source.
        /// Each success also updates _lastLocalPlayerId.
        /// </summary>
        private void EnsureLocalPlayerResolvedLocked()
        {
            if (LocalPlayerId > 0) return;   // Do not re-resolve an established local ID.
            try
            {
                var lm = HoldfastGame.ClientComponentReferenceManager.ClientInstance
                    ?.clientRoundPlayerManager;
                if (lm?.LocalPlayer != null && lm.LocalPlayer.NetworkPlayerID > 0)
                {
                    LocalPlayerId = lm.LocalPlayer.NetworkPlayerID;
                    _lastLocalPlayerId = LocalPlayerId;
                    HoldfastCensusPlugin.Journal($"local player resolved via LocalPlayer: #{LocalPlayerId}");
                    return;
                }
                if (lm != null)
                {
                    var lnp = lm.LocalNetworkPlayer;
                    if (!lnp.isUnassigned && lnp.id > 0)
                    {
                        LocalPlayerId = lnp.id;
                        _lastLocalPlayerId = LocalPlayerId;
                        HoldfastCensusPlugin.Journal($"local player resolved via LocalNetworkPlayer: #{LocalPlayerId}");
                        return;
                    }
                }
            }
            catch { }
            // Independent second source: uLink.Network.player.
            try
            {
                if (uLink.Network.peerType == uLink.NetworkPeerType.Client
                    && uLink.Network.status == uLink.NetworkStatus.Connected)
                {
                    var np = uLink.Network.player;
                    if (!np.isUnassigned && np.id > 0)
                    {
                        LocalPlayerId = np.id;
                        _lastLocalPlayerId = np.id;
                        HoldfastCensusPlugin.Journal($"local player resolved via uLink.Network: #{LocalPlayerId}");
                        return;
                    }
                }
            }
            catch { }
            // Tertiary: match our Steam id against the registry (populated by player-join events).
            if (!string.IsNullOrEmpty(ReporterSteamId))
            {
                // Takes the first registry entry in enumeration order whose Steam id equals ours.
                foreach (var kv in Registry.Players)
                {
                    if (kv.Value.SteamId == ReporterSteamId)
                    {
                        LocalPlayerId = kv.Key;
                        _lastLocalPlayerId = kv.Key;
                        HoldfastCensusPlugin.Journal($"local player resolved via registry: #{kv.Key} steam={ReporterSteamId}");
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// A zero Steam id is treated as absent; a later different id does not replace the first
        /// one, but resolution is retried either way because a Steam id enables the registry
        /// fallback.
        /// </summary>
        public void SetReporterSteamId(ulong steamId)
        {
            if (steamId == 0) { return; }
            lock (_sync)
            {
                if (string.IsNullOrEmpty(ReporterSteamId)) { ReporterSteamId = steamId.ToString(); }
                EnsureLocalPlayerResolvedLocked();
            }
        }

        // ---- round / map lifecycle ----

        public void RoundDetails(int roundId, string serverName, string mapName, string attacking, string defending,
            string mode, string gameType)
        {
            // Returns without touching state when the server is filtered or tracking is disabled,
            // so a round on such a server never creates a session here.
            lock (_sync)
            {
                if (_trackingDisabledOnServer || _serverFiltered) { return; }
                // Resolved before a possible flush so the superseded round's payload carries the
                // local id.
                EnsureLocalPlayerResolvedLocked();
                // A live session with the same round id, or one still at -1, is the same round: it
                // adopts the id and refreshes metadata instead of starting over.
                if (_current != null && !_current.Flushed
                    && (_current.RoundId == roundId || _current.RoundId == -1))
                {
                    _current.RoundId = roundId;
                    _current.UpdateMeta(serverName, mapName, attacking, defending, mode, gameType);
                    return;
                }
                // A different round begins: flush whatever is still live before starting anew.
                FlushLocked("superseded-round");
                _current = new RoundSession();
                _current.RoundId = roundId;
                _current.UpdateMeta(serverName, mapName, attacking, defending, mode, gameType);
                // Registry is reset after the flush, because the payload is built from the
                // registry.
                Registry.Reset();
                // As in MapDetails, buffered hurt deltas and distances belong to the old round.
                _pendingHurt.Clear();
                _pendingDistances.Clear();
                // Retried after the reset, since the registry fallback can no longer match the old
                // round's entries.
                EnsureLocalPlayerResolvedLocked();
            }
        }

        // MapDetails is the per-round "should we report?" gate.
        // When the server disallows reporting we drop the in-flight session (if any) without
        // flushing, so no payload is ever constructed for a disallowed server.
        public void MapDetails(int roundId, string serverName, string mapName, string attacking, string defending,
            string mode, string gameType, bool friendlyFire, bool statsTrackingEnabled, bool skipWhenDisabled, bool serverAllowed)
        {
            // The three gates run in order: disallowed server, then disabled tracking, then create
            // or update the session.
            lock (_sync)
            {
                // Drops the session unflushed and sets _serverFiltered, which makes RoundDetails
                // and every event method return early until a later allowed MapDetails clears it.
                if (!serverAllowed)
                {
                    _current = null;
                    _serverFiltered = true;
                    return;
                }
                _serverFiltered = false;
                // Tracking off only stops reporting when skipWhenDisabled is set; the live session
                // is flushed first so data gathered before the switch is still sent.
                if (!statsTrackingEnabled && skipWhenDisabled)
                {
                    FlushLocked("tracking-disabled");
                    _trackingDisabledOnServer = true;
                    return;
                }
                _trackingDisabledOnServer = false;
                // With no usable session a fresh one is built and the registry and pending buffers
                // start empty; otherwise the existing session keeps its stats and only its
                // metadata and flags are refreshed.
                if (_current == null || _current.Flushed)
                {
                    _current = new RoundSession();
                    _current.UpdateMeta(serverName, mapName, attacking, defending, mode, gameType);
                    _current.FriendlyFire = friendlyFire;
                    _current.StatsTrackingEnabled = statsTrackingEnabled;
                    _current.RoundId = roundId;
                    Registry.Reset();
                    _pendingHurt.Clear();
                    _pendingDistances.Clear();
                    EnsureLocalPlayerResolvedLocked();
                    return;
                }
                _current.UpdateMeta(serverName, mapName, attacking, defending, mode, gameType);
                _current.FriendlyFire = friendlyFire;
                _current.StatsTrackingEnabled = statsTrackingEnabled;
                _current.RoundId = roundId;
                EnsureLocalPlayerResolvedLocked();
            }
        }

        /// <summary>
        /// Only stamps end time and winner; it does not flush, so later snapshots can still land
        /// before Flush. FlushLocked keeps this EndedUtc because it only fills a null one.
        /// </summary>
        public void RoundEnd(string winnerFaction, string winnerReason)
        {
            lock (_sync)
            {
                if (_current == null || _current.Flushed) { return; }
                _current.EndedUtc = DateTime.UtcNow;
                // Null winner values are stored as empty strings.
                _current.WinnerSide = winnerFaction ?? "";
                _current.WinnerReason = winnerReason ?? "";
            }
        }

        // ---- end-of-round snapshot ----

        public void SetLeaderboardPlace(int place) { SetEndOfMatchResults(place, -1, -1, -1); }

        // End-of-round results for the local player; values only ever grow, negatives mean "unknown".
        public void SetEndOfMatchResults(int rank, int score, int kills, int deaths)
        {
            // Applies only to the report player; if no id can be resolved only the session-wide
            // LeaderboardPlace is set.
            lock (_sync)
            {
                if (_current == null || _current.Flushed) { return; }
                if (rank > 0) { _current.LeaderboardPlace = rank; }
                var localId = ReportPlayerId;
                if (localId > 0)
                {
                    var st = _current.GetStats(localId);
                    if (rank > 0) { st.LeaderboardPlace = rank; }
                    // A higher score replaces a stored one. A first non-negative score fills an
                    // unset (-1) snapshot only if it is above zero or no action score has built up
                    // yet, so a stray 0 cannot hide score already earned from actions.
                    if ((st.SnapshotScore >= 0 && score > st.SnapshotScore) || (st.SnapshotScore < 0 && score >= 0 && (score > 0 || st.ScoreFromActions == 0L))) { st.SnapshotScore = score; }
                    // -1 input never overwrites, so SetLeaderboardPlace's placeholders leave kills
                    // and deaths as they are.
                    if (kills > st.SnapshotKills || (st.SnapshotKills < 0 && kills >= 0)) { st.SnapshotKills = kills; }
                    if (deaths > st.SnapshotDeaths || (st.SnapshotDeaths < 0 && deaths >= 0)) { st.SnapshotDeaths = deaths; }

                    // Creates the local player's row if the scoreboard snapshot never arrived;
                    // negative inputs become 0 in a new row, so a SetLeaderboardPlace call yields
                    // a zeroed row.
                    if (_current.Scoreboard == null) { _current.Scoreboard = new List<ScoreboardRow>(); }
                    var row = _current.Scoreboard.Find(r => r.PlayerId == localId);
                    if (row == null)
                    {
                        row = new ScoreboardRow { PlayerId = localId, Score = score >= 0 ? score : 0, Kills = kills >= 0 ? kills : 0, Deaths = deaths >= 0 ? deaths : 0 };
                        _current.Scoreboard.Add(row);
                    }
                    else
                    {
                        // Existing rows take a larger value, or any non-negative value when the
                        // stored one is zero or below.
                        if (score > row.Score || (row.Score <= 0 && score >= 0)) { row.Score = score; }
                        if (kills > row.Kills || (row.Kills <= 0 && kills >= 0)) { row.Kills = kills; }
                        if (deaths > row.Deaths || (row.Deaths <= 0 && deaths >= 0)) { row.Deaths = deaths; }
                    }
                }
            }
        }

        // ---- flush + handoff ----

        public void Flush(string cause) { lock (_sync) FlushLocked(cause); }

        /// <summary>
        /// Caller must hold _sync. Marking Flushed before building the payload makes a repeated
        /// flush a no-op, and _current is cleared before the sink runs so the next session starts
        /// clean.
        /// </summary>
        private void FlushLocked(string cause)
        {
            var s = _current; if (s == null || s.Flushed) { return; }
            // Called before the session is marked flushed, with the flush cause in its label.
            HoldfastCensus.Hooks.ScorePatch.CaptureLiveScores("flush:" + cause);
            s.Flushed = true;
            if (s.EndedUtc == null) { s.EndedUtc = DateTime.UtcNow; }
            // Resolved once and used both in the payload and in the player-count decision below.
            var reportId = ReportPlayerId;
            var json = s.BuildPayloadJson(_modVersion, ReporterSteamId, SessionId, cause, Registry, reportId);
            var count = Registry.Count;
            // In the self-only build a payload with no resolved reporter is sent with a count of
            // 0.
            if (HoldfastCensusPlugin.SelfOnlyBuild && reportId <= 0) { count = 0; }
            _current = null;
            // The sink runs while _sync is still held; any exception it throws is swallowed so the
            // flush itself completes.
            try { PayloadSink?.Invoke(json, count, cause); } catch { }
        }

        // ---- player registry ----

        public void PlayerJoined(int playerId, ulong steamId, string name, string regimentTag, bool isBot)
        {
            // Registers the player even without a live session, so names and Steam ids are
            // available to later kill records.
            lock (_sync)
            {
                Registry.Joined(playerId, steamId, name, regimentTag, isBot);
                // Local-player identification: a Steam-id match against our own id.
                if (steamId != 0 && !string.IsNullOrEmpty(ReporterSteamId)
                    && steamId.ToString() == ReporterSteamId)
                {
                    // A Steam-id match replaces any local id already set, because it identifies
                    // the reporting user directly.
                    LocalPlayerId = playerId;
                    _lastLocalPlayerId = playerId;
                    HoldfastCensusPlugin.Journal($"local player resolved: #{playerId} steam={ReporterSteamId} (join)");
                }
                else if (LocalPlayerId <= 0)
                {
                    // No match and still unassigned: retry the full chain.
                    EnsureLocalPlayerResolvedLocked();
                }
            }
        }

        // Returns true if THIS player was the local user.
        public bool PlayerLeft(int playerId)
        {
            // Returns whether the leaving player is the local user, matched by current id or by
            // the Steam id on their registry entry.
            lock (_sync)
            {
                // Left only marks the entry, so it keeps the Steam id that the check below compares.
                var entry = Registry.Get(playerId);
                Registry.Left(playerId);
                var isSelf = playerId == LocalPlayerId
                    || (entry != null && !string.IsNullOrEmpty(ReporterSteamId) && entry.SteamId == ReporterSteamId);
                // Only LocalPlayerId is cleared; _lastLocalPlayerId stays so ReportPlayerId can
                // still report the round.
                if (isSelf) { LocalPlayerId = -1; }
                return isSelf;
            }
        }

        /// <summary>
        /// Updates the registry even without a live session, because faction is what KilledPlayer
        /// compares for teamkills. An empty faction leaves the previous one in place.
        /// </summary>
        public void PlayerSpawned(int playerId, string faction, string playerClass)
        {
            lock (_sync)
            {
                if (HoldfastCensusPlugin.SelfOnlyBuild && LocalPlayerId <= 0) { EnsureLocalPlayerResolvedLocked(); }
                var e = Registry.GetOrAdd(playerId);
                if (!string.IsNullOrEmpty(faction)) { e.Faction = faction; }
                // In the self-only configuration only the reporting user's classes are counted.
                if ((!HoldfastCensusPlugin.SelfOnlyBuild || playerId == LocalPlayerId)
                    && !string.IsNullOrEmpty(playerClass) && _current != null && !_current.Flushed)
                {
                    // Records each spawn's class, even repeats, for the spawning player's stats.
                    _current.GetStats(playerId).ClassesPlayed.Add(playerClass);
                }
            }
        }

        // ---- weapon accuracy ----

        // dryShot=true → blank-fire; tracked separately so hit-rate isn't diluted by blanks.
        public void PlayerShot(int playerId, bool dryShot)
        {
            // Dry shots and live shots go to separate counters so accuracy can be computed over
            // live shots only.
            lock (_sync)
            {
                if (_current == null || _current.Flushed || _trackingDisabledOnServer || _serverFiltered) { return; }
                if (HoldfastCensusPlugin.SelfOnlyBuild)
                {
                    EnsureLocalPlayerResolvedLocked();
                    if (playerId != LocalPlayerId) { return; }
                }
                var s = _current.GetStats(playerId);
                if (dryShot) { s.DryShots++; } else { s.ShotsFired++; }
            }
        }

        /// <summary>
        /// Adds the hit counts of one shot; ShotsWithPlayerHits grows by one per shot that hit any
        /// player, so two players hit by one shot give +2 hits but +1 shot-with-hits.
        /// </summary>
        public void ShotInfo(int playerId, int playerHits, int objectHits, double damageAll)
        {
            lock (_sync)
            {
                if (_current == null || _current.Flushed || _trackingDisabledOnServer || _serverFiltered) { return; }
                if (HoldfastCensusPlugin.SelfOnlyBuild)
                {
                    EnsureLocalPlayerResolvedLocked();
                    if (playerId != LocalPlayerId) { return; }
                }
                var s = _current.GetStats(playerId);
                s.ProjectilesHitPlayers += playerHits;
                s.ProjectilesHitObjects += objectHits;
                if (playerHits > 0) { s.ShotsWithPlayerHits++; }
                // damageAll is summed as given, without clamping.
                s.DamageDealtAll += damageAll;
            }
        }

        // HP-delta capture: buffered until the damage-attribution callback names the attacker.
        public void PlayerHurt(int playerId, byte oldHp, byte newHp)
        {
            // Records damage received and buffers the delta for DamageAttribution. Only the latest
            // delta per victim is kept, so a second hurt before attribution replaces the first.
            lock (_sync)
            {
                if (_current == null || _current.Flushed || _trackingDisabledOnServer || _serverFiltered) { return; }
                if (newHp >= oldHp) { return; } // heal or no change: not damage
                if (HoldfastCensusPlugin.SelfOnlyBuild) { EnsureLocalPlayerResolvedLocked(); }
                if (!HoldfastCensusPlugin.SelfOnlyBuild || playerId == LocalPlayerId)
                {
                    // Bytes are promoted to int before subtraction; 100 to 65 adds 35.
                    _current.GetStats(playerId).DamageReceived += (oldHp - newHp);
                }
                // Buffered for every victim, even in self-only mode, so the local player's hits on
                // others can later be credited with HP lost.
                _pendingHurt[playerId] = new HurtDelta { OldHp = oldHp, NewHp = newHp };
            }
        }

        // ---- kill attribution ----

        public void KilledPlayer(int killerPlayerId, int victimPlayerId, string reasonName, int reasonValue, string details)
        {
            // Builds a kill record and updates death, kill, teamkill, suicide and category
            // counters for one kill event.
            lock (_sync)
            {
                if (_current == null || _current.Flushed || _trackingDisabledOnServer || _serverFiltered) { return; }
                // These two reasons are not counted as kills or deaths at all.
                if (reasonName == "None" || reasonName == "RespawningForNextRound") return;
                if (HoldfastCensusPlugin.SelfOnlyBuild)
                {
                    EnsureLocalPlayerResolvedLocked();
                    // In self-only mode the kill is kept only if the local player is killer or
                    // victim, matched by id or by the Steam id on the registry entry; a Steam
                    // match also adopts that id when none is set.
                    bool selfKiller  = killerPlayerId > 0 && killerPlayerId == LocalPlayerId
                        || (!string.IsNullOrEmpty(ReporterSteamId) && killerPlayerId > 0 && Registry.Get(killerPlayerId)?.SteamId == ReporterSteamId);
                    bool selfVictim  = victimPlayerId > 0 && victimPlayerId == LocalPlayerId
                        || (!string.IsNullOrEmpty(ReporterSteamId) && victimPlayerId > 0 && Registry.Get(victimPlayerId)?.SteamId == ReporterSteamId);
                    if (selfKiller && LocalPlayerId <= 0)  { LocalPlayerId = killerPlayerId; _lastLocalPlayerId = killerPlayerId; }
                    if (selfVictim && LocalPlayerId <= 0)  { LocalPlayerId = victimPlayerId; _lastLocalPlayerId = victimPlayerId; }
                    if (!selfKiller && !selfVictim) return;
                }
                // Killer ids of zero or below mean no player killer, so killer Steam id and name
                // stay empty.
                var killerSteamId = killerPlayerId <= 0 ? "" : (Registry.Get(killerPlayerId)?.SteamId ?? "");
                var victimSteamId = Registry.Get(victimPlayerId)?.SteamId ?? "";
                var killerName = killerPlayerId <= 0 ? "" : (Registry.Get(killerPlayerId)?.Name ?? "");
                var victimName = Registry.Get(victimPlayerId)?.Name ?? "";

                bool teamkill = false;
                // Teamkill needs two different players, both registered, with the same non-empty
                // faction; factions "A" and "A" count, a blank faction never does.
                if (killerPlayerId > 0 && killerPlayerId != victimPlayerId)
                {
                    var k = Registry.Get(killerPlayerId);
                    var v = Registry.Get(victimPlayerId);
                    teamkill = k != null && v != null && !string.IsNullOrEmpty(k.Faction) && k.Faction == v.Faction;
                }

                string category = CategoryOf(reasonName);

                float? distance = null;
                // Melee kills skip distance pairing, matching RecordScoredKillDistance which never
                // sets distance on melee kills.
                if (category != "melee")
                {
                    long pdKey = DistanceKey(killerPlayerId, victimPlayerId);
                    if (_pendingDistances.TryGetValue(pdKey, out PendingDistance pd))
                    {
                        // The pending distance is consumed even when older than 5 seconds, so a
                        // stale value cannot pair with a later kill.
                        _pendingDistances.Remove(pdKey);
                        if ((DateTime.UtcNow - pd.Utc).TotalSeconds < 5)
                        {
                            distance = pd.Distance;
                            HoldfastCensusPlugin.Journal($"kill-dist #{killerPlayerId}>#{victimPlayerId} paired on kill -> {pd.Distance:F1}m");
                        }
                    }
                }

                if (_current.Kills.Count < MaxKillRecords)
                {
                    _current.Kills.Add(new KillRecord
                    {
                        KillerPlayerId = killerPlayerId,
                        VictimPlayerId = victimPlayerId,
                        KillerSteamId = killerSteamId,
                        VictimSteamId = victimSteamId,
                        KillerName = killerName,
                        VictimName = victimName,
                        Reason = reasonName ?? "",
                        ReasonValue = reasonValue,
                        Details = details ?? "",
                        Category = category,
                        Teamkill = teamkill,
                        Distance = distance,
                        Utc = DateTime.UtcNow,
                    });
                }

                // Death is counted before the suicide check, so a suicide adds to both Deaths and
                // Suicides.
                var victim = _current.GetStats(victimPlayerId);
                victim.Deaths++;

                // Only positive equal ids are suicides; a killer id of zero or below with the same
                // victim falls to the environment branch.
                if (killerPlayerId == victimPlayerId && killerPlayerId > 0)
                {
                    victim.Suicides++;
                    return;
                }

                // Admin kills add a death to the victim but no kill credit and no environment
                // death.
                if (killerPlayerId > 0 && reasonName != "KilledByAdmin")
                {
                    var killer = _current.GetStats(killerPlayerId);
                    killer.Kills++;
                    if (teamkill) killer.Teamkills++;
                    switch (category)
                    {
                        case "firearm": killer.FirearmKills++; break;
                        case "melee": killer.MeleeKills++; break;
                        case "artillery": killer.ArtyKills++; break;
                    }
                }
                else if (killerPlayerId <= 0 && reasonName != "KilledByAdmin")
                {
                    victim.EnvironmentDeaths++;
                }
            }
        }

        /// <summary>
        /// Adds score to the player's action total, which the snapshot rules use to stop a stray
        /// zero score from being stored. Self-only matching is the same as in KilledPlayer,
        /// including adopting the id on a Steam match.
        /// </summary>
        public void ScorableAction(int playerId, int score)
        {
            lock (_sync)
            {
                if (_current == null || _current.Flushed || _trackingDisabledOnServer || _serverFiltered) { return; }
                if (HoldfastCensusPlugin.SelfOnlyBuild)
                {
                    EnsureLocalPlayerResolvedLocked();
                    bool isSelf = (playerId > 0 && playerId == LocalPlayerId)
                        || (!string.IsNullOrEmpty(ReporterSteamId) && playerId > 0 && Registry.Get(playerId)?.SteamId == ReporterSteamId);
                    if (isSelf && LocalPlayerId <= 0) { LocalPlayerId = playerId; _lastLocalPlayerId = playerId; }
                    if (!isSelf) { return; }
                }
                _current.GetStats(playerId).ScoreFromActions += score;
            }
        }

        /// <summary>
        /// Counts switches to each weapon name; the first switch to a weapon stores 1.
        /// </summary>
        public void WeaponSwitch(int playerId, string weapon)
        {
            lock (_sync)
            {
                if (_current == null || _current.Flushed || _trackingDisabledOnServer || _serverFiltered || string.IsNullOrEmpty(weapon)) { return; }
                if (HoldfastCensusPlugin.SelfOnlyBuild)
                {
                    EnsureLocalPlayerResolvedLocked();
                    if (playerId != LocalPlayerId) { return; }
                }
                var s = _current.GetStats(playerId);
                s.WeaponUse[weapon] = (s.WeaponUse.TryGetValue(weapon, out long n) ? n : 0L) + 1L;
            }
        }

        // ---- scoreboard snapshot ----

        public void Snapshot(List<ScoreboardRow> rows)
        {
            // Replaces the session scoreboard with the given rows, or with only the local row in
            // self-only mode, and raises snapshot stats from them.
            lock (_sync)
            {
                if (_current == null || _current.Flushed || rows == null) { return; }
                EnsureLocalPlayerResolvedLocked();
                // If no local id is known, the self-only filter keeps only rows whose id equals
                // that fallback value.
                var local = ReportPlayerId;
                if (HoldfastCensusPlugin.SelfOnlyBuild)
                {
                    // Scoreboard carries every player's row; keep only the user's row.
                    rows = rows.FindAll(r => r.PlayerId == local);
                }
                _current.Scoreboard = rows;
                foreach (var r in rows)
                {
                    var s = _current.GetStats(r.PlayerId);
                    // Kills and deaths take the row's value when larger or when still unset at -1.
                    if (r.Kills > s.SnapshotKills || s.SnapshotKills < 0) { s.SnapshotKills = r.Kills; }
                    if (r.Deaths > s.SnapshotDeaths || s.SnapshotDeaths < 0) { s.SnapshotDeaths = r.Deaths; }
                    // A 0 snapshot score doesn't overwrite an unset value once action score exists;
                    // -1 marks never-observed.
                    if ((s.SnapshotScore >= 0 && r.Score > s.SnapshotScore) || (s.SnapshotScore < 0 && (r.Score > 0 || s.ScoreFromActions == 0L))) { s.SnapshotScore = r.Score; }
                    // Keeps the highest killstreak seen in any snapshot.
                    if (r.Killstreak > s.SnapshotKillstreak) { s.SnapshotKillstreak = r.Killstreak; }
                }
            }
        }

        /// <summary>
        /// Credits the attacker with one attributed damage event and the HP loss buffered by
        /// PlayerHurt for that victim; with no buffered delta the event still counts with 0 damage.
        /// </summary>
        public void DamageAttribution(int attackerId, int victimId, string reasonName)
        {
            lock (_sync)
            {
                if (_current == null || _current.Flushed || _trackingDisabledOnServer || _serverFiltered) { return; }
                if (HoldfastCensusPlugin.SelfOnlyBuild)
                {
                    EnsureLocalPlayerResolvedLocked();
                    if (attackerId != LocalPlayerId) { return; }
                }
                int delta = 0;
                if (_pendingHurt.TryGetValue(victimId, out HurtDelta hd))
                {
                    delta = hd.OldHp - hd.NewHp;
                    // Removing the entry makes each hurt delta credit at most one attacker.
                    _pendingHurt.Remove(victimId);
                }
                var a = _current.GetStats(attackerId);
                a.AttributedDamageEvents++;
                a.AttributedDamage += delta;
                // Reasons in the "other" bucket add to no hit counter.
                switch (CategoryOf(reasonName))
                {
                    case "firearm": a.HitsFromDamage++; break;
                    case "melee": a.MeleeHits++; break;
                    case "artillery": a.ArtyHits++; break;
                }
            }
        }

        /// <summary>
        /// Attaches a kill distance to a matching recent kill record, or buffers it for
        /// KilledPlayer when the kill has not arrived yet.
        /// </summary>
        public void RecordScoredKillDistance(int killerId, int victimId, float distance)
        {
            lock (_sync)
            {
                if (_current == null || _current.Flushed || _trackingDisabledOnServer || _serverFiltered) { return; }
                if (HoldfastCensusPlugin.SelfOnlyBuild)
                {
                    EnsureLocalPlayerResolvedLocked();
                    if (killerId != LocalPlayerId && victimId != LocalPlayerId) { return; }
                }
                // Scans newest first so the most recent kill of that pair without a distance is
                // the one matched.
                for (int i = _current.Kills.Count - 1; i >= 0; i--)
                {
                    var k = _current.Kills[i];
                    if (k.KillerPlayerId == killerId && k.VictimPlayerId == victimId && k.Distance == null)
                    {
                        var age = DateTime.UtcNow - k.Utc;
                        // Kills 5 seconds old or more are not matched; the distance is then
                        // buffered instead.
                        if (age.TotalSeconds < 5)
                        {
                            if (k.Category != "melee") // distance recorded only for non-melee kills
                            {
                                k.Distance = distance;
                                HoldfastCensusPlugin.Journal($"kill-dist #{killerId}>#{victimId} matched -> {distance:F1}m");
                            }
                            // A matched melee kill ends the search without buffering, so its
                            // distance is dropped.
                            return;
                        }
                    }
                }
                // Pruning runs only when more than 20 distances are waiting and removes those
                // older than 10 seconds.
                if (_pendingDistances.Count > 20)
                {
                    var now = DateTime.UtcNow;
                    var stale = new List<long>();
                    foreach (var kv in _pendingDistances)
                    {
                        if ((now - kv.Value.Utc).TotalSeconds > 10) { stale.Add(kv.Key); }
                    }
                    foreach (var key in stale) _pendingDistances.Remove(key);
                }
                // A newer distance for the same killer/victim pair replaces the older one.
                _pendingDistances[DistanceKey(killerId, victimId)] = new PendingDistance { Distance = distance, Utc = DateTime.UtcNow };
                HoldfastCensusPlugin.Journal($"kill-dist #{killerId}>#{victimId} pending -> {distance:F1}m");
            }
        }
    }
}
