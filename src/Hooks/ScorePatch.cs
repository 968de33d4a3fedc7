/*
 * Copies each row of the game's live scoreboard into a ScoreboardRow and hands the whole list to
 * the round tracker's Snapshot in one call, logging any failure instead of throwing.
 */
using System;
using System.Collections.Generic;
using HoldfastCensus.Model;
using HoldfastGame;

namespace HoldfastCensus.Hooks
{
    /// <summary>Reads the game's live scoreboard into the round tracker.</summary>
    internal static class ScorePatch
    {
        public static void CaptureLiveScores(string cause)
        {
            // Runs inside a flush, so no exception may escape.
            try
            {
                var tracker = HoldfastCensusPlugin.Instance?.Tracker;
                var players = ClientComponentReferenceManager.ClientInstance?.clientRoundPlayerManager;
                // With no plug-in instance yet or no client scoreboard, it returns without calling
                // Snapshot, so this capture records nothing.
                if (tracker == null || players == null) return;
                var rows = new List<ScoreboardRow>();
                foreach (var p in players.RoundPlayers)
                {
                    // Only the network id and four counters are copied; nothing else about the
                    // player is read here.
                    rows.Add(new ScoreboardRow
                    {
                        PlayerId = p.NetworkPlayerID,
                        Kills = p.Kills,
                        Deaths = p.Deaths,
                        Score = p.Score,
                        Killstreak = p.Killstreak,
                    });
                }
                tracker.Snapshot(rows);
            }
            catch (Exception e)
            {
                // The cause goes into the log tag, so a cause of "round-end" logs under
                // "score-capture:round-end".
                HoldfastCensusPlugin.LogHandled("score-capture:" + cause, e);
            }
        }
    }
}
