// Plain stand-in for the game's own HoldfastGame assembly, there so the plug-in runs here.
// It holds only what the plug-in, the example and the tests call.
using System.Collections.Generic;
using HoldfastSharedMethods;
using UnityEngine;

namespace HoldfastGame
{
    public enum FactionCountry { None, North, South, East }
    public enum GameplayMode { Battle, Assault, Siege }
    public enum GameType { Public, Custom }

    // Sits on a player object that this client owns: its own spawn.
    public class PlayerOwner : MonoBehaviour { }

    // Exists only while the client is in a server; the game sends its events to every entry.
    public class ClientModLoaderManager : MonoBehaviour
    {
        public List<IHoldfastSharedMethods> holdfastSharedMethodInstances = new List<IHoldfastSharedMethods>();
    }

    public class ClientComponentReferenceManager
    {
        public static ClientComponentReferenceManager ClientInstance;
        public ClientRoundPlayerManager clientRoundPlayerManager;
    }

    public class ClientRoundPlayerManager
    {
        public RoundPlayer LocalPlayer;
        public uLink.NetworkPlayer LocalNetworkPlayer;
        public List<RoundPlayer> RoundPlayers = new List<RoundPlayer>();
    }

    // One row of the live scoreboard.
    public class RoundPlayer
    {
        public int NetworkPlayerID;
        public int Kills;
        public int Deaths;
        public int Score;
        public int Killstreak;
    }
}
