/*
 * Receives the game's event callbacks and passes the ones the census needs to the session tracker,
 * turning game enums into strings on the way. Every callback resolves the plugin and its tracker
 * again through the static instance, so events that arrive while either is null do nothing. Each
 * forwarding handler runs inside Safe, so an exception is logged and swallowed rather than
 * reaching the game. Round end is where order matters: scores are captured, the round end is
 * recorded, and then a delayed flush with cause "round-end" is scheduled. That is the cause under
 * which BuildPayloadJson adds the leaderboard place.
 */
using System;
using HoldfastCensus.Hooks;
using HoldfastSharedMethods;
using UnityEngine;

namespace HoldfastCensus.Events
{
    /// <summary>
    /// Implements the game's IHoldfastSharedMethods contract and forwards the
    /// relevant events to the session tracker. The remaining methods are no-ops.
    /// Every handler is wrapped so a failure is logged and never propagates.
    /// </summary>
    internal sealed class EventListener : IHoldfastSharedMethods
    {
        /// <summary>
        /// Looked up on each call rather than cached, so a replaced or cleared plugin instance is
        /// picked up at once.
        /// </summary>
        private static HoldfastCensusPlugin Plugin => HoldfastCensusPlugin.Instance;
        private static HoldfastCensus.Aggregation.SessionManager Tracker => Plugin?.Tracker;
        /// <summary>
        /// Static, so the ballistics notice is logged once per process, not once per listener
        /// instance.
        /// </summary>
        private static bool _shotInfoSeen;

        /// <summary>
        /// The log tag is "event:" plus the handler name, which tells which callback failed.
        /// </summary>
        private static void Safe(string name, Action a)
        {
            try { a(); } catch (Exception e) { HoldfastCensusPlugin.LogHandled("event:" + name, e); }
        }

        // ---------------------- forwarded events ----------------------------

        public void OnRoundDetails(int roundId, string serverName, string mapName,
            FactionCountry attackingFaction, FactionCountry defendingFaction,
            GameplayMode gameplayMode, GameType gameType)
        {
            Safe("OnRoundDetails", () =>
            {
                Plugin?.LogEvent($"round {roundId} '{serverName}' map={mapName}");
                // Enums become names before they reach the tracker, so session data holds strings
                // rather than game types.
                Tracker?.RoundDetails(roundId, serverName, mapName,
                    Fac(attackingFaction), Fac(defendingFaction),
                    Mode(gameplayMode), GType(gameType));
            });
        }

        public void OnRoundEndFactionWinner(FactionCountry factionCountry,
            FactionRoundWinnerReason reason)
        {
            Safe("OnRoundEndFactionWinner", () =>
            {
                Plugin?.LogEvent($"round end winner={Fac(factionCountry)} reason={reason}");
                // Snapshot the end-round scoreboard first, before the round end is
                // recorded and the flush is scheduled.
                ScorePatch.CaptureLiveScores("round-end");
                // Recorded after the score capture and before the flush is scheduled, so the
                // payload sees both the winner and the scoreboard.
                Tracker?.RoundEnd(Fac(factionCountry), reason.ToString());
                // The cause text must stay "round-end", because BuildPayloadJson compares against
                // it to decide whether to emit leaderboard_place.
                Plugin?.ScheduleFlush(2.5f, "round-end");
            });
        }

        /// <summary>
        /// A player winner is not recorded; only faction winners reach the tracker.
        /// </summary>
        public void OnRoundEndPlayerWinner(int playerId)
        {
            Safe("OnRoundEndPlayerWinner", () =>
            {
            });
        }

        public void OnIsClient(bool isClient, ulong steamId)
        {
            Safe("OnIsClient", () =>
            {
                // A server-side call or a zero steam id carries no reporter identity and is
                // ignored.
                if (!isClient || steamId == 0) return;
                Plugin?.LogEvent($"is-client steam={steamId}");
                Tracker?.SetReporterSteamId(steamId);
            });
        }

        public void OnIsServer(bool isServer)
        {
            Safe("OnIsServer", () =>
            {
            });
        }

        public void OnPlayerJoined(int playerId, ulong steamId, string playerName,
            string regimentTag, bool isBot)
        {
            Safe("OnPlayerJoined", () =>
            {
                Plugin?.LogEvent($"joined #{playerId} {playerName} [{regimentTag}] bot={isBot} steam={steamId}");
                Tracker?.PlayerJoined(playerId, steamId, playerName, regimentTag, isBot);
            });
        }

        public void OnPlayerLeft(int playerId)
        {
            Safe("OnPlayerLeft", () =>
            {
                Plugin?.LogEvent($"left #{playerId}");
                // Compared with true because the null-conditional call yields a nullable bool; a
                // null tracker gives null, so no flush is scheduled. A flush with cause
                // "local-left" is scheduled only when the tracker returns true.
                if (Tracker?.PlayerLeft(playerId) == true)
                    Plugin?.ScheduleFlush(1.5f, "local-left");
            });
        }

        public void OnPlayerSpawned(int playerId, int actorNumber, FactionCountry factionCountry,
            PlayerClass playerClass, int spawnSectionId, GameObject playerGameObject)
        {
            Safe("OnPlayerSpawned", () =>
            {
                Plugin?.LogEvent($"spawned #{playerId} faction={Fac(factionCountry)} class={playerClass}");
                // Local-player detection: a locally-owned spawn carries a
                // PlayerOwner component.
                if (playerGameObject != null && playerGameObject.GetComponent<HoldfastGame.PlayerOwner>() != null)
                    Tracker?.SetLocalPlayerIdExplicit(playerId);
                // Runs after the local id is set, so the tracker already has it when this spawn is
                // recorded.
                Tracker?.PlayerSpawned(playerId, Fac(factionCountry), S(playerClass));
            });
        }

        public void OnPlayerHurt(int playerId, byte oldHp, byte newHp,
            EntityHealthChangedReason reason)
        {
            Safe("OnPlayerHurt", () =>
            {
                Plugin?.LogEvent($"hurt #{playerId} hp {oldHp}->{newHp} ({reason})");
                Tracker?.PlayerHurt(playerId, oldHp, newHp);
            });
        }

        public void OnPlayerKilledPlayer(int killerPlayerId, int victimPlayerId,
            EntityHealthChangedReason reason, string additionalDetails)
        {
            Safe("OnPlayerKilledPlayer", () =>
            {
                Plugin?.LogEvent($"kill #{killerPlayerId}>#{victimPlayerId} {reason} '{additionalDetails}'");
                // The reason is passed both as its name and as its numeric value, so both forms
                // are available downstream.
                Tracker?.KilledPlayer(killerPlayerId, victimPlayerId, S(reason), (int)reason, additionalDetails);
            });
        }

        public void OnScorableAction(int playerId, int score, ScorableActionType reason)
        {
            Safe("OnScorableAction", () =>
            {
                Plugin?.LogEvent($"score #{playerId} +{score} ({reason})");
                // Only the score amount is forwarded; the action type is only logged.
                Tracker?.ScorableAction(playerId, score);
            });
        }

        public void OnPlayerShoot(int playerId, bool dryShot)
        {
            Safe("OnPlayerShoot", () =>
            {
                Plugin?.LogEvent($"shoot #{playerId} dry={dryShot}");
                Tracker?.PlayerShot(playerId, dryShot);
            });
        }

        public void OnShotInfo(int playerId, int shotCount,
            Vector3[][] shotsPointsPositions, float[] trajectileDistances,
            float[] distanceFromFiringPositions, float[] horizontalDeviationAngles,
            float[] maxHorizontalDeviationAngles, float[] muzzleVelocities,
            float[] gravities, float[] damageHitBaseDamages, float[] damageRangeUnitValues,
            float[] damagePostTraitAndBuffValues, float[] totalDamages,
            Vector3[] hitPositions, Vector3[] hitDirections, int[] hitPlayerIds,
            int[] hitDamageableObjectIds, int[] hitShipIds, int[] hitVehicleIds)
        {
            Safe("OnShotInfo", () =>
            {
                if (!_shotInfoSeen)
                {
                    _shotInfoSeen = true;
                    Plugin?.LogEvent("OnShotInfo received — full ballistics event is active on this server");
                }

                // Hit counts are array lengths, and a null array counts as 0. Example: two player
                // ids, one ship id and no other ids give playerHits 2 and objectHits 1.
                int playerHits = hitPlayerIds?.Length ?? 0;
                int objectHits = (hitDamageableObjectIds?.Length ?? 0)
                               + (hitShipIds?.Length ?? 0)
                               + (hitVehicleIds?.Length ?? 0);
                double dmg = 0;
                // Summed in double across every entry of totalDamages; for example, 30.5 and 20
                // give 50.5.
                if (totalDamages != null)
                    for (int i = 0; i < totalDamages.Length; i++) dmg += totalDamages[i];

                // Logged only when something was hit, but the tracker below is called for every
                // shot info, with or without hits.
                if (playerHits > 0 || objectHits > 0)
                    Plugin?.LogEvent($"shotinfo #{playerId} shotCount={shotCount} playerHits={playerHits} objectHits={objectHits} dmg={dmg:F1}");

                Tracker?.ShotInfo(playerId, playerHits, objectHits, dmg);
            });
        }

        public void OnPlayerWeaponSwitch(int playerId, string weapon)
        {
            Safe("OnPlayerWeaponSwitch", () =>
            {
                Plugin?.LogEvent($"weapon #{playerId} -> {weapon}");
                Tracker?.WeaponSwitch(playerId, weapon);
            });
        }

        // ---------------- intentional no-ops (other events) ------------------

        public void OnSyncValueState(int value) { }
        /// <summary>
        /// These callbacks are required by the interface, but this listener records nothing from
        /// them, so they stay empty and are not wrapped in Safe.
        /// </summary>
        public void OnUpdateSyncedTime(double time) { }
        public void OnUpdateElapsedTime(float time) { }
        public void OnUpdateTimeRemaining(float time) { }
        public void PassConfigVariables(string[] value) { }
        public void OnPlayerBlock(int playerId, int blockedPlayerId) { }
        public void OnPlayerMeleeStartSecondaryAttack(int playerId) { }
        public void OnPlayerStartCarry(int playerId, CarryableObjectType carryableObjectType) { }
        public void OnPlayerEndCarry(int playerId) { }
        public void OnPlayerShout(int playerId, CharacterVoicePhrase phrase) { }
        public void OnConsoleCommand(string command, string arg, bool success) { }
        public void OnRCLogin(int playerId, string password, bool success) { }
        public void OnRCCommand(int playerId, string command, string arg, bool success) { }
        public void OnTextMessage(int playerId, TextChatChannel channel, string message) { }
        public void OnAdminPlayerAction(int adminPlayerId, int targetPlayerId,
            ServerAdminAction action, string reason) { }
        public void OnDamageableObjectDamaged(GameObject gameObject, int playerActorNumber,
            int damageableObjectId, int oldHealth, int newHealth) { }
        public void OnInteractableObjectInteraction(int playerId, int interactableObjectId,
            GameObject gameObject, InteractionActivationType interactionActivationType,
            int nextInteractionState) { }
        public void OnEmplacementPlaced(int playerId, GameObject gameObject,
            EmplacementType emplacementType) { }
        public void OnEmplacementConstructed(int playerId) { }
        public void OnCapturePointCaptured(int capturePoint) { }
        public void OnCapturePointOwnerChanged(int capturePoint, FactionCountry factionCountry) { }
        public void OnCapturePointDataUpdated(int capturePoint, int flagIndex, int players) { }
        public void OnBuffStart(int playerId, BuffType buff) { }
        public void OnBuffStop(int playerId, BuffType buff) { }
        public void OnVehicleSpawned(int vehicleId, FactionCountry factionCountry,
            PlayerClass playerClass, GameObject vehicle, int playerActorNumber) { }
        public void OnVehicleHurt(int vehicleId, byte oldHealth, byte newHealth,
            EntityHealthChangedReason reason) { }
        public void OnPlayerKilledVehicle(int playerId, int vehicleId,
            EntityHealthChangedReason reason, string details) { }
        public void OnShipSpawned(int shipId, GameObject ship, FactionCountry factionCountry,
            ShipType shipType, int captainPlayerId) { }
        public void OnShipDamaged(int shipId, int damage, int health) { }

        // -------------------------- mapping helpers --------------------------

        private static string S(object o) => o?.ToString() ?? "";
        /// <summary>
        /// Casts by numeric value to the HoldfastGame enum and takes that enum's member name, so
        /// the text follows HoldfastGame's naming. A value with no matching member there becomes
        /// its number as text.
        /// </summary>
        private static string Fac(FactionCountry f) => ((HoldfastGame.FactionCountry)f).ToString();
        private static string Mode(GameplayMode m) => ((HoldfastGame.GameplayMode)m).ToString();
        private static string GType(GameType t) => ((HoldfastGame.GameType)t).ToString();
    }
}
