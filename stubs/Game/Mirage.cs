// Stand-in for Mirage, the game's networking library: identities, flags and spawning as plain state; no sockets.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Mirage
{
    public interface INetworkPlayer
    {
        NetworkIdentity Identity { get; }
        void Disconnect();
    }

    public class NetworkIdentity : MonoBehaviour
    {
        public uint NetId;
        public bool IsServer, IsClient, IsLocalPlayer, IsPrefab;
        public int PrefabHash;
        public ulong SceneId;
        public INetworkPlayer Owner;
        public ServerObjectManager ServerObjectManager;
        public AddLateEvent OnStartServer = new AddLateEvent();
        internal bool _hasSpawned;

        public bool IsHost => IsServer && IsClient;
        public bool IsSceneObject => SceneId != 0;

        internal void SetClientValues(ClientObjectManager clientObjectManager, SpawnMessage msg) { }
    }

    public class AddLateEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction action) => listeners.Add(action);
        /// <summary>
        /// Each Invoke calls every listener in order, but one added after an Invoke waits for the
        /// next call, unlike Mirage's AddLateEvent, which calls a late listener at once.
        /// </summary>
        public void Invoke() => listeners.ForEach(a => a());
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        private NetworkIdentity identity;

        // Every networked object carries an identity; an object built without one gets it here.
        public NetworkIdentity Identity => identity != null ? identity : identity = GetComponentInParent<NetworkIdentity>() ?? gameObject.AddComponent<NetworkIdentity>();
        public bool IsServer => Identity.IsServer;
        public bool IsHost => Identity.IsHost;
        public bool IsLocalPlayer => Identity.IsLocalPlayer;
        public uint NetId => Identity.NetId;
        public INetworkPlayer Owner => Identity.Owner;
        public ServerObjectManager ServerObjectManager => Identity.ServerObjectManager;

        public virtual void DeserializeSyncVars(Serialization.NetworkReader reader, bool initialState) { }
    }

    public class ServerObjectManager : MonoBehaviour
    {
        private uint lastNetId;

        public void Spawn(GameObject obj, INetworkPlayer owner = null)
        {
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>() ?? obj.AddComponent<NetworkIdentity>();
            identity.Owner = owner;
            Spawn(identity);
        }

        public void Spawn(NetworkIdentity identity)
        {
            // Ids count up from 1 for each manager, and nothing reaches clients and no active
            // server is needed, unlike Mirage, whose Spawn throws without an active server and
            // sends spawn messages.
            identity.NetId = ++lastNetId;
            identity.IsServer = identity._hasSpawned = true;
            identity.ServerObjectManager = this;
            identity.OnStartServer.Invoke();
        }
    }

    public class ClientObjectManager : MonoBehaviour { }

    public struct SpawnMessage { }

    public class NetworkServer : MonoBehaviour
    {
        public bool Active;
    }

    public class NetworkClient : MonoBehaviour
    {
        public bool Active;

        public void Disconnect() => Active = false;
    }

    public class MethodInvocationException : Exception
    {
        public MethodInvocationException(string message) : base(message) { }
    }

    public class SyncVarAttribute : Attribute { }
}

namespace Mirage.Serialization
{
    public class NetworkReader { }
}
