using System;
using System.IO;
using System.Text;
using BepInEx;
using HoldfastCensus.Aggregation;
using HoldfastCensus.Events;
using HoldfastGame;
using UnityEngine;

namespace HoldfastCensus
{
    /// <summary>
    /// The plug-in's start: the loader adds it to a GameObject. It owns the round tracker, writes
    /// each report to a file, keeps its event listener registered with the game and runs
    /// scheduled flushes on the game's main thread.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class HoldfastCensusPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "census.mod";
        public const string PluginName = "HoldfastCensus";
        public const string PluginVersion = "1.0.0";

        /// <summary>Set by the build: -p:SelfOnly=true reports only the local player.</summary>
#if SELF_ONLY
        public static bool SelfOnlyBuild = true;
#else
        public static bool SelfOnlyBuild = false;
#endif

        public static HoldfastCensusPlugin Instance { get; private set; }
        internal SessionManager Tracker { get; private set; }

        private readonly EventListener _listener = new EventListener();
        private string _reportDir;
        // The pending flush, if any: its cause and the Time.time it is due at.
        private string _flushCause;
        private float _flushAt;

        private void Awake()
        {
            Instance = this;
            _reportDir = Path.Combine(Paths.PluginPath, "reports");
            Tracker = new SessionManager(PluginVersion);
            Tracker.PayloadSink = WriteReport;
            Logger.LogInfo($"{PluginName} {PluginVersion} loaded, self-only={SelfOnlyBuild}");
        }

        private void Update()
        {
            // The game makes a new manager for each server it joins, so registration is checked
            // every frame.
            var manager = UnityEngine.Object.FindObjectOfType<ClientModLoaderManager>();
            if (manager != null && !manager.holdfastSharedMethodInstances.Contains(_listener))
            {
                manager.holdfastSharedMethodInstances.Add(_listener);
                Logger.LogInfo("event listener registered");
            }
            if (_flushCause != null && Time.time >= _flushAt)
            {
                var cause = _flushCause;
                _flushCause = null;
                Tracker.Flush(cause);
            }
        }

        public void ScheduleFlush(float seconds, string cause)
        {
            _flushAt = Time.time + seconds;
            _flushCause = cause;
        }

        private void WriteReport(string json, int playerCount, string cause)
        {
            Directory.CreateDirectory(_reportDir);
            var path = Path.Combine(_reportDir, $"round-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{cause}.json");
            File.WriteAllText(path, json, new UTF8Encoding(false));
            Logger.LogInfo($"report ({cause}, {playerCount} players) written to {path}");
        }

        public void LogEvent(string message) => Logger.LogInfo(message);

        public static void Journal(string message) => Instance?.Logger.LogDebug(message);

        public static void LogHandled(string where, Exception e) => Instance?.Logger.LogError($"{where}: {e}");
    }
}
