using BepInEx.Logging;
using NuclearOption.Networking.Lobbies;
using Steamworks;
using UnityEngine;
namespace qol.Multiplayer;

public static class LobbyHelper
{
    private static ManualLogSource logger;

    public static void Initialize(ManualLogSource log)
    {
        logger = log;
        logger.LogInfo("[LobbyHelper] Initialized");
    }

    // Steam has no call for the lobby the player is in; the game's SteamLobby keeps it. No SteamLobby
    // (or no lobby) gives CSteamID 0, which the callers read as "not in a lobby".
    public static CSteamID GetCurrentLobby()
    {
        SteamLobby steamLobby = Object.FindObjectOfType<SteamLobby>();
        return steamLobby != null ? steamLobby.currentLobbyID : new CSteamID(0);
    }
}
