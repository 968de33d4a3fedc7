using System;
using System.Collections.Generic;

namespace HoldfastCensus.Model
{
    /// <summary>Who a player is, as the join and spawn events tell it.</summary>
    internal sealed class PlayerEntry
    {
        public int PlayerId;
        public string SteamId = "";
        public string Name = "";
        public string RegimentTag = "";
        public bool IsBot;
        public string Faction = "";
        public DateTime JoinedUtc;
        public bool Left;
    }

    /// <summary>One player's counters for one round.</summary>
    internal sealed class PlayerStats
    {
        public int PlayerId;
        public int ShotsFired;
        public int DryShots;
        public int ShotsWithPlayerHits;
        public int ProjectilesHitPlayers;
        public int ProjectilesHitObjects;
        public int HitsFromDamage;
        public int MeleeHits;
        public int ArtyHits;
        public double DamageDealtAll;
        public double DamageReceived;
        public double AttributedDamage;
        public int AttributedDamageEvents;
        public int Kills;
        public int Deaths;
        public int Teamkills;
        public int Suicides;
        public int FirearmKills;
        public int MeleeKills;
        public int ArtyKills;
        public int EnvironmentDeaths;
        public long ScoreFromActions;
        // -1 until a scoreboard has been observed.
        public int SnapshotKills = -1;
        public int SnapshotDeaths = -1;
        public int SnapshotScore = -1;
        public int SnapshotKillstreak;
        public int LeaderboardPlace;
        public readonly Dictionary<string, long> WeaponUse = new Dictionary<string, long>();
        public readonly HashSet<string> ClassesPlayed = new HashSet<string>();
    }

    /// <summary>A class, not a struct: a distance is filled in after the record is stored.</summary>
    internal sealed class KillRecord
    {
        public int KillerPlayerId;
        public int VictimPlayerId;
        public string KillerSteamId = "";
        public string VictimSteamId = "";
        public string KillerName = "";
        public string VictimName = "";
        public string Reason = "";
        public int ReasonValue;
        public string Details = "";
        public string Category = "";
        public bool Teamkill;
        public float? Distance;
        public DateTime Utc;
    }

    /// <summary>One player's line of the scoreboard; a class, since rows are changed after a lookup.</summary>
    internal sealed class ScoreboardRow
    {
        public int PlayerId;
        public int Kills;
        public int Deaths;
        public int Score;
        public int Killstreak;
    }
}
