// Stand-in for the game's classes: the network session (role, world, peers), RPCs and routed RPCs.
// Nothing leaves the process here: the hooks m_onInvoke, m_routeHook and ZDOMan.m_sendZDOData are
// for a multiplayer link to fill.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface ISocket
{
    bool IsConnected();
    string GetHostName();
    int GetSendQueueSize();
    void Close();
}

public class ZRpc
{
    readonly ISocket m_socket;
    // Receives every Invoke; filled by a multiplayer link.
    public Action<string, object[]> m_onInvoke;

    public ZRpc(ISocket socket) { m_socket = socket; }

    public ISocket GetSocket() => m_socket;
    public bool IsConnected() => m_socket != null && m_socket.IsConnected();
    public void Invoke(string method, params object[] parameters) => m_onInvoke?.Invoke(method, parameters);
}

public class ZNetPeer
{
    public long m_uid;
    public Vector3 m_refPos;
    public bool m_server;
    public ISocket m_socket;
    public ZRpc m_rpc;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_server = server;
        m_rpc = new ZRpc(socket);
    }
}

public class SimulationDistance
{
    public int NearSimulationDistance;
    public int FarSimulationDistance;
    public bool IncludeDistant;

    public SimulationDistance(int near, int far, bool includeDistant)
    {
        NearSimulationDistance = near;
        FarSimulationDistance = far;
        IncludeDistant = includeDistant;
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    // Gets every call meant for another peer (or for everybody); filled by a multiplayer link,
    // which hands incoming calls to HandleRoutedRPC on the receiving side.
    public Action<long, string, object[]> m_routeHook;

    readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();
    readonly long m_id;

    public ZRoutedRpc(long id)
    {
        instance = this;
        m_id = id;
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (sender, args) => f(sender);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, (T)args[0]);

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(Everybody, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID == m_id || targetPeerID == Everybody) HandleRoutedRPC(m_id, methodName, parameters);
        if (targetPeerID != m_id) m_routeHook?.Invoke(targetPeerID, methodName, parameters);
    }

    // Packages are handed over as copies read from the start, as if they had crossed the wire.
    public void HandleRoutedRPC(long sender, string methodName, object[] parameters)
    {
        if (!m_functions.TryGetValue(methodName.GetStableHashCode(), out Action<long, object[]> f)) return;
        var args = new object[parameters.Length];
        for (int i = 0; i < args.Length; i++)
            args[i] = parameters[i] is ZPackage pkg ? new ZPackage(pkg.GetArray()) : parameters[i];
        f(sender, args);
    }
}

// The host sets the role (IsSinglePlayer, m_isServer, m_isDedicated), the world (m_worldName,
// m_worldUID) and adds peers with AddPeer. Awake creates the ZDOMan and ZRoutedRpc of this session.
public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        ErrorVersion,
        ErrorDisconnected
    }

    public static ZNet instance;
    public static bool IsSinglePlayer;

    public bool m_isServer = true;
    public bool m_isDedicated;
    public string m_worldName;
    public long m_worldUID;
    // Used as the reference position while there is no local player.
    public Vector3 m_referencePosition;
    public SimulationDistance m_simulationDistance = new SimulationDistance(2, 2, true);
    public readonly List<string> m_adminList = new List<string>();
    // Called by SaveWorld after the save is prepared, with its sync argument.
    public Action<bool> m_onSaveWorld;

    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    ZDOMan m_zdoMan;
    ZRoutedRpc m_routedRpc;
    bool m_saving;

    void Awake()
    {
        instance = this;
        long sessionID = new System.Random().NextInt64(1L, long.MaxValue);
        m_zdoMan = new ZDOMan(sessionID);
        m_routedRpc = new ZRoutedRpc(sessionID);
    }

    void OnDestroy()
    {
        if (ZDOMan.instance == m_zdoMan) ZDOMan.instance = null;
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        if (instance == this) instance = null;
    }

    void Update()
    {
        // A save lasts until the frame after SaveWorld.
        m_saving = false;
        m_zdoMan.Update(Time.deltaTime);
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public string GetWorldName() => m_worldName;
    public long GetWorldUID() => m_worldUID;
    public SimulationDistance GetSyncedSimulationDistance() => m_simulationDistance;
    public Vector3 GetReferencePosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : m_referencePosition;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    // Where the world is streamed in: the local reference unless dedicated, and on a server every
    // peer's reference.
    public List<Vector3> GetStreamingPositions()
    {
        var positions = new List<Vector3>();
        if (!m_isDedicated) positions.Add(GetReferencePosition());
        if (m_isServer)
            foreach (ZNetPeer peer in m_peers) positions.Add(peer.m_refPos);
        return positions;
    }

    public void AddPeer(ZNetPeer peer)
    {
        if (!m_peers.Contains(peer)) m_peers.Add(peer);
        m_zdoMan.AddPeer(peer);
    }

    public void RemovePeer(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        m_zdoMan.RemovePeer(peer);
    }

    public List<ZNetPeer> GetConnectedPeers() => new List<ZNetPeer>(m_peers);
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(p => p.m_server);
    public ZRpc GetServerRPC() => GetServerPeer()?.m_rpc;

    public static ConnectionStatus GetConnectionStatus()
    {
        if (instance == null) return ConnectionStatus.None;
        if (instance.IsServer()) return ConnectionStatus.Connected;
        ZNetPeer server = instance.GetServerPeer();
        if (server == null) return ConnectionStatus.Connecting;
        return server.m_rpc != null && server.m_rpc.IsConnected() ? ConnectionStatus.Connected : ConnectionStatus.ErrorDisconnected;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorld(bool sync)
    {
        m_saving = true;
        m_onSaveWorld?.Invoke(sync);
    }

    public bool IsSaving() => m_saving;

    // The host fills the world (ZDOMan.CreateNewZDO) before calling this; nothing is read here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadWorld()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            peer.m_socket?.Close();
            RemovePeer(peer);
        }
    }
}
