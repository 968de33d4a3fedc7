// Plain stand-in for the game's HoldfastSharedMethods assembly, there so the plug-in runs here.
// It holds only what the plug-in, the example and the tests call: the event contract and the
// enums it names, a few members each.
using UnityEngine;

namespace HoldfastSharedMethods
{
    public enum FactionCountry { None, North, South, East }
    public enum GameplayMode { Battle, Assault, Siege }
    public enum GameType { Public, Custom }
    public enum FactionRoundWinnerReason { EnemiesDefeated, TimeRanOut, PointsCaptured }
    public enum PlayerClass { Infantry, Officer, Cavalry, Artillery }
    public enum ScorableActionType { Kill, Assist, Capture }
    public enum CarryableObjectType { Ammunition, Flag }
    public enum CharacterVoicePhrase { Charge, Retreat }
    public enum TextChatChannel { All, Team }
    public enum ServerAdminAction { Kick, Ban }
    public enum InteractionActivationType { Press, Hold }
    public enum EmplacementType { Barricade, Sandbags }
    public enum BuffType { Inspired, Wounded }
    public enum ShipType { Rowboat, Frigate }

    // Every name that the plug-in compares, and FellFromHeight, which it counts as "other".
    public enum EntityHealthChangedReason
    {
        None,
        ShotByFirearm,
        VehicleShotByFirearm,
        HitByMeleeWeapon,
        HitByMeleeSecondaryAttack,
        TrampledPlayer,
        VehicleHitByMeleeWeapon,
        HitByCannonball,
        ExplosionRadius,
        DirectCannonballHit,
        RocketExplosionRadius,
        VehicleHitByArtillery,
        RespawningForNextRound,
        KilledByAdmin,
        FellFromHeight,
    }

    public interface IHoldfastSharedMethods
    {
        void OnRoundDetails(int roundId, string serverName, string mapName,
            FactionCountry attackingFaction, FactionCountry defendingFaction,
            GameplayMode gameplayMode, GameType gameType);
        void OnRoundEndFactionWinner(FactionCountry factionCountry, FactionRoundWinnerReason reason);
        void OnRoundEndPlayerWinner(int playerId);
        void OnIsClient(bool isClient, ulong steamId);
        void OnIsServer(bool isServer);
        void OnPlayerJoined(int playerId, ulong steamId, string playerName, string regimentTag, bool isBot);
        void OnPlayerLeft(int playerId);
        void OnPlayerSpawned(int playerId, int actorNumber, FactionCountry factionCountry,
            PlayerClass playerClass, int spawnSectionId, GameObject playerGameObject);
        void OnPlayerHurt(int playerId, byte oldHp, byte newHp, EntityHealthChangedReason reason);
        void OnPlayerKilledPlayer(int killerPlayerId, int victimPlayerId,
            EntityHealthChangedReason reason, string additionalDetails);
        void OnScorableAction(int playerId, int score, ScorableActionType reason);
        void OnPlayerShoot(int playerId, bool dryShot);
        void OnShotInfo(int playerId, int shotCount,
            Vector3[][] shotsPointsPositions, float[] trajectileDistances,
            float[] distanceFromFiringPositions, float[] horizontalDeviationAngles,
            float[] maxHorizontalDeviationAngles, float[] muzzleVelocities,
            float[] gravities, float[] damageHitBaseDamages, float[] damageRangeUnitValues,
            float[] damagePostTraitAndBuffValues, float[] totalDamages,
            Vector3[] hitPositions, Vector3[] hitDirections, int[] hitPlayerIds,
            int[] hitDamageableObjectIds, int[] hitShipIds, int[] hitVehicleIds);
        void OnPlayerWeaponSwitch(int playerId, string weapon);
        void OnSyncValueState(int value);
        void OnUpdateSyncedTime(double time);
        void OnUpdateElapsedTime(float time);
        void OnUpdateTimeRemaining(float time);
        void PassConfigVariables(string[] value);
        void OnPlayerBlock(int playerId, int blockedPlayerId);
        void OnPlayerMeleeStartSecondaryAttack(int playerId);
        void OnPlayerStartCarry(int playerId, CarryableObjectType carryableObjectType);
        void OnPlayerEndCarry(int playerId);
        void OnPlayerShout(int playerId, CharacterVoicePhrase phrase);
        void OnConsoleCommand(string command, string arg, bool success);
        void OnRCLogin(int playerId, string password, bool success);
        void OnRCCommand(int playerId, string command, string arg, bool success);
        void OnTextMessage(int playerId, TextChatChannel channel, string message);
        void OnAdminPlayerAction(int adminPlayerId, int targetPlayerId,
            ServerAdminAction action, string reason);
        void OnDamageableObjectDamaged(GameObject gameObject, int playerActorNumber,
            int damageableObjectId, int oldHealth, int newHealth);
        void OnInteractableObjectInteraction(int playerId, int interactableObjectId,
            GameObject gameObject, InteractionActivationType interactionActivationType,
            int nextInteractionState);
        void OnEmplacementPlaced(int playerId, GameObject gameObject, EmplacementType emplacementType);
        void OnEmplacementConstructed(int playerId);
        void OnCapturePointCaptured(int capturePoint);
        void OnCapturePointOwnerChanged(int capturePoint, FactionCountry factionCountry);
        void OnCapturePointDataUpdated(int capturePoint, int flagIndex, int players);
        void OnBuffStart(int playerId, BuffType buff);
        void OnBuffStop(int playerId, BuffType buff);
        void OnVehicleSpawned(int vehicleId, FactionCountry factionCountry,
            PlayerClass playerClass, GameObject vehicle, int playerActorNumber);
        void OnVehicleHurt(int vehicleId, byte oldHealth, byte newHealth,
            EntityHealthChangedReason reason);
        void OnPlayerKilledVehicle(int playerId, int vehicleId,
            EntityHealthChangedReason reason, string details);
        void OnShipSpawned(int shipId, GameObject ship, FactionCountry factionCountry,
            ShipType shipType, int captainPlayerId);
        void OnShipDamaged(int shipId, int damage, int health);
    }
}
