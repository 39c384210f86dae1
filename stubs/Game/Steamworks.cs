// Stand-in for Steamworks.NET: ids, callbacks, and lobby and member data kept in memory; no Steam client.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong id) => m_SteamID = id;

        /// <summary>
        /// Any nonzero id counts as valid in this stub, unlike Steamworks.NET, whose check also
        /// looks at the account type and universe packed into the id.
        /// </summary>
        public bool IsValid() => m_SteamID != 0;
        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
        public override bool Equals(object obj) => obj is CSteamID id && id == this;
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
    }

    public struct PublishedFileId_t { }

    public struct LobbyDataUpdate_t
    {
        public ulong m_ulSteamIDLobby;
        public ulong m_ulSteamIDMember;
        public byte m_bSuccess;
    }

    public class Callback<T>
    {
        private static readonly List<Action<T>> handlers = new List<Action<T>>();

        public static Callback<T> Create(Action<T> func)
        {
            handlers.Add(func);
            return new Callback<T>();
        }

        // Steam's client delivers callbacks; here the Set calls and the tests do.
        public static void Dispatch(T param)
        {
            foreach (Action<T> handler in handlers.ToArray()) handler(param);
        }
    }

    public static class SteamUser
    {
        public static CSteamID localID;

        public static CSteamID GetSteamID() => localID;
    }

    public static class SteamMatchmaking
    {
        // Lobby id → (member id, key) → value; the lobby's own data is stored under its own id as member, as Steam reports it.
        private static readonly Dictionary<ulong, Dictionary<(ulong, string), string>> lobbies = new Dictionary<ulong, Dictionary<(ulong, string), string>>();

        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) => Get(steamIDLobby, steamIDLobby, pchKey);
        public static string GetLobbyMemberData(CSteamID steamIDLobby, CSteamID steamIDUser, string pchKey) => Get(steamIDLobby, steamIDUser, pchKey);
        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue) => Set(steamIDLobby, steamIDLobby, pchKey, pchValue);
        public static void SetLobbyMemberData(CSteamID steamIDLobby, string pchKey, string pchValue) => Set(steamIDLobby, SteamUser.GetSteamID(), pchKey, pchValue);
        /// <summary>
        /// Leaving drops every stored key of the lobby, for all members, whereas Steam only takes
        /// the local user out.
        /// </summary>
        public static void LeaveLobby(CSteamID steamIDLobby) => lobbies.Remove(steamIDLobby.m_SteamID);

        private static string Get(CSteamID lobby, CSteamID member, string key) =>
            lobbies.TryGetValue(lobby.m_SteamID, out var data) && data.TryGetValue((member.m_SteamID, key), out string value) ? value : "";

        private static bool Set(CSteamID lobby, CSteamID member, string key, string value)
        {
            if (!lobbies.TryGetValue(lobby.m_SteamID, out var data)) lobbies[lobby.m_SteamID] = data = new Dictionary<(ulong, string), string>();
            data[(member.m_SteamID, key)] = value;
            // Handlers run before Set returns, unlike Steam, which delivers the update later
            // through its callback pump and lets only the lobby owner set lobby data.
            Callback<LobbyDataUpdate_t>.Dispatch(new LobbyDataUpdate_t { m_ulSteamIDLobby = lobby.m_SteamID, m_ulSteamIDMember = member.m_SteamID, m_bSuccess = 1 });
            return true;
        }
    }
}
