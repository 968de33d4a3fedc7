/*
 * Builds a fresh plug-in and client for each test. The constructor points the plug-in's report
 * folder at a unique temp directory, adds the plug-in and a loader manager to separate
 * GameObjects, installs the scoreboard as the client's live one, and runs one frame so the
 * plug-in's Update registers its listener. Helpers then send events to every registered listener,
 * advance time in tenth-second frames and read the report files back as parsed JSON. Dispose
 * removes both objects, resets the statics the tests change and deletes the directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx;
using HoldfastSharedMethods;
using UnityEngine;
using Xunit;

// The plug-in and the stand-ins hold static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HoldfastCensus.Tests
{
    /// <summary>
    /// Plays the loader's and the game's part for one test: the plug-in added to a GameObject,
    /// a client in a server, and events sent to every registered listener.
    /// </summary>
    public abstract class Game : IDisposable
    {
        protected readonly HoldfastGame.ClientModLoaderManager Manager;
        protected readonly HoldfastGame.ClientRoundPlayerManager Scoreboard = new HoldfastGame.ClientRoundPlayerManager();
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "census-" + Guid.NewGuid().ToString("N"));
        private readonly GameObject _pluginObject = new GameObject("BepInEx_Manager");
        private readonly GameObject _clientObject = new GameObject("Client");

        protected Game()
        {
            // Must come before AddComponent, since the plug-in's Awake reads PluginPath once to
            // fix its report folder.
            Paths.PluginPath = _dir;
            _pluginObject.AddComponent<HoldfastCensusPlugin>();
            Manager = _clientObject.AddComponent<HoldfastGame.ClientModLoaderManager>();
            HoldfastGame.ClientComponentReferenceManager.ClientInstance =
                new HoldfastGame.ClientComponentReferenceManager { clientRoundPlayerManager = Scoreboard };
            // Without this frame the manager's list stays empty and Send reaches no listener.
            Time.RunFrame(0.1f);
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(_pluginObject);
            UnityEngine.Object.Destroy(_clientObject);
            HoldfastGame.ClientComponentReferenceManager.ClientInstance = null;
            HoldfastCensusPlugin.SelfOnlyBuild = false;
            uLink.Network.peerType = uLink.NetworkPeerType.Disconnected;
            uLink.Network.status = uLink.NetworkStatus.Disconnected;
            uLink.Network.player = default;
            // Report files sit under _dir/reports, so the recursive delete removes them together
            // with the folder.
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        protected void Send(Action<IHoldfastSharedMethods> call)
        {
            // The list is read at call time, so a listener added on a later frame is reached too;
            // with none registered, the call does nothing.
            foreach (var listener in Manager.holdfastSharedMethodInstances) call(listener);
        }

        // Frames of a tenth of a second.
        protected static void RunFrames(float seconds)
        {
            // Rounds to whole frames: 2.3 seconds gives 23 frames and 0.5 gives 5, each advancing
            // Time.time by 0.1.
            for (int i = 0; i < (int)Math.Round(seconds * 10); i++) Time.RunFrame(0.1f);
        }

        protected List<JsonElement> Reports()
        {
            var dir = Path.Combine(_dir, "reports");
            if (!Directory.Exists(dir)) return new List<JsonElement>();
            // File names start with round- and a UTC time to the millisecond, so ordering by path
            // sorts reports by write time; a missing folder means nothing has been written.
            return Directory.GetFiles(dir).OrderBy(f => f)
                .Select(f => JsonDocument.Parse(File.ReadAllText(f)).RootElement).ToList();
        }

        internal static Aggregation.SessionManager Tracker => HoldfastCensusPlugin.Instance.Tracker;

        protected void StartRound(int roundId = 7)
        {
            Send(g => g.OnRoundDetails(roundId, "Test Server", "Valley", FactionCountry.North,
                FactionCountry.South, GameplayMode.Battle, GameType.Public));
        }

        protected void Spawn(int playerId, FactionCountry faction, GameObject playerObject = null)
        {
            // Uses the player id as the actor number too, with Infantry and spawn section 1; a
            // null object carries no PlayerOwner.
            Send(g => g.OnPlayerSpawned(playerId, playerId, faction, PlayerClass.Infantry, 1, playerObject));
        }

        // The local player's own spawn carries a PlayerOwner.
        protected static GameObject Owned()
        {
            var go = new GameObject("owned");
            go.AddComponent<HoldfastGame.PlayerOwner>();
            return go;
        }

        protected void SetScore(int playerId, int kills, int deaths, int score)
        {
            // Rows are appended in call order, and ScorePatch reads them in that order.
            Scoreboard.RoundPlayers.Add(new HoldfastGame.RoundPlayer { NetworkPlayerID = playerId, Kills = kills, Deaths = deaths, Score = score });
        }

        // Ends the round and lets the flush run; returns the one report written.
        protected JsonElement EndRound()
        {
            Send(g => g.OnRoundEndFactionWinner(FactionCountry.North, FactionRoundWinnerReason.TimeRanOut));
            // Three seconds is more than the 2.5-second delay that the round-end test measures.
            RunFrames(3);
            // Fails the test unless exactly one report file exists.
            return Assert.Single(Reports());
        }

        /// <summary>
        /// Throws unless exactly one player has that id.
        /// </summary>
        protected static JsonElement Player(JsonElement report, int id) =>
            report.GetProperty("players").EnumerateArray().Single(p => p.GetProperty("player_id").GetInt32() == id);
    }
}
