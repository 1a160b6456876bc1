// Stand-in for the game's classes: the ZDO manager, which keeps every ZDO of the world and sends
// changed ones to the connected peers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDOMan
{
    public class ZDOPeer
    {
        public ZNetPeer m_peer;
        // The data revision of each ZDO as last sent to or received from this peer.
        public readonly Dictionary<ZDOID, uint> m_zdos = new Dictionary<ZDOID, uint>();
        public readonly HashSet<ZDOID> m_forceSend = new HashSet<ZDOID>();
    }

    public static ZDOMan instance;

    // Transport for ZDO data, filled by a multiplayer link; the other side passes the package to
    // its own RPC_ZDOData.
    public Action<ZDOPeer, ZPackage> m_sendZDOData;

    readonly long m_sessionID;
    uint m_nextUid = 1;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    readonly List<ZDOPeer> m_peers = new List<ZDOPeer>();

    public ZDOMan(long sessionID)
    {
        instance = this;
        m_sessionID = sessionID;
    }

    public static long GetSessionID() => instance != null ? instance.m_sessionID : 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID uid = new ZDOID(m_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(uid)) uid = new ZDOID(m_sessionID, m_nextUid++);
        return CreateNewZDO(uid, position, prefabHash);
    }

    // Also for a host that loads a world with known ids.
    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(uid, position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(m_sessionID);
        m_objectsByID.Add(uid, zdo);
        if (uid.UserID == m_sessionID && uid.ID >= m_nextUid) m_nextUid = uid.ID + 1;
        return zdo;
    }

    // The world's save, as the game keeps it between runs: every persistent ZDO with its id,
    // prefab, position, rotation and values.
    public void SaveWorld(BinaryWriter writer)
    {
        var persistent = new List<ZDO>();
        foreach (ZDO zdo in m_objectsByID.Values)
            if (zdo.Persistent) persistent.Add(zdo);
        writer.Write(persistent.Count);
        foreach (ZDO zdo in persistent)
        {
            var body = new ZPackage();
            body.Write(zdo.m_uid);
            zdo.Serialize(body);
            byte[] data = body.GetArray();
            writer.Write(data.Length);
            writer.Write(data);
        }
    }

    // Reads a save made by SaveWorld; the ZDOs keep their ids and are owned by this session.
    public void LoadWorld(BinaryReader reader)
    {
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            var body = new ZPackage(reader.ReadBytes(reader.ReadInt32()));
            var zdo = new ZDO(body.ReadZDOID(), Vector3.zero);
            zdo.Deserialize(body, true);
            zdo.SetOwner(m_sessionID);
            m_objectsByID[zdo.m_uid] = zdo;
        }
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public int NrOfObjects() => m_objectsByID.Count;

    // Destroys the ZDO here; telling other peers is left to a multiplayer link.
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo != null) HandleDestroyedZDO(zdo.m_uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void HandleDestroyedZDO(ZDOID uid)
    {
        if (!m_objectsByID.TryGetValue(uid, out ZDO zdo)) return;
        if (ZNetScene.instance != null) ZNetScene.instance.OnZDODestroyed(zdo);
        m_objectsByID.Remove(uid);
        foreach (ZDOPeer peer in m_peers)
        {
            peer.m_zdos.Remove(uid);
            peer.m_forceSend.Remove(uid);
        }
    }

    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int near = distance.NearSimulationDistance;
        int far = near + distance.FarSimulationDistance;
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2s s = zdo.GetSector();
            int d = Math.Max(Math.Abs(s.x - sector.x), Math.Abs(s.y - sector.y));
            if (d <= near) sectorObjects.Add(zdo);
            else if (distantSectorObjects != null && distance.IncludeDistant && d <= far) distantSectorObjects.Add(zdo);
        }
    }

    public void ForceSendZDO(ZDOID id)
    {
        foreach (ZDOPeer peer in m_peers) peer.m_forceSend.Add(id);
    }

    public void ForceSendZDO(long peerID, ZDOID id)
    {
        ZDOPeer peer = m_peers.Find(p => p.m_peer.m_uid == peerID);
        if (peer != null) peer.m_forceSend.Add(id);
    }

    // Asks the server for the ZDO; a multiplayer link answers with ForceSendZDO(peerID, id) there.
    public void RequestZDO(ZDOID id)
    {
        foreach (ZDOPeer peer in m_peers)
            if (peer.m_peer.m_server && peer.m_peer.m_rpc != null)
                peer.m_peer.m_rpc.Invoke("RequestZDO", id);
    }

    public void AddPeer(ZNetPeer netPeer)
    {
        if (m_peers.Exists(p => p.m_peer == netPeer)) return;
        m_peers.Add(new ZDOPeer { m_peer = netPeer });
    }

    public void RemovePeer(ZNetPeer netPeer) => m_peers.RemoveAll(p => p.m_peer == netPeer);

    public ZDOPeer GetPeer(long uid) => m_peers.Find(p => p.m_peer.m_uid == uid);

    public void Update(float dt)
    {
        foreach (ZDOPeer peer in m_peers.ToArray()) SendZDOs(peer, false);
    }

    // Packs as many of the peer's pending ZDOs as fit in 10 KiB less what the socket still holds,
    // at least one, and sends them as [count][ids][package of one package per ZDO].
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool SendZDOs(ZDOPeer peer, bool flush)
    {
        int queued = peer.m_peer.m_socket != null ? peer.m_peer.m_socket.GetSendQueueSize() : 0;
        if (!flush && queued > 10240) return false;
        int available = 10240 - queued;
        List<ZDO> toSync = new List<ZDO>();
        CreateSyncList(peer, toSync);
        if (toSync.Count == 0) return false;
        ZPackage data = new ZPackage();
        List<ZDO> sent = new List<ZDO>();
        int index = 0;
        while (index < toSync.Count)
        {
            ZDO zdo = toSync[index];
            ZPackage body = new ZPackage();
            zdo.Serialize(body);
            data.Write(body);
            sent.Add(zdo);
            index = data.Size() <= available ? index + 1 : toSync.Count;
        }
        ZPackage pkg = new ZPackage();
        pkg.Write(sent.Count);
        foreach (ZDO zdo in sent)
        {
            pkg.Write(zdo.m_uid);
            peer.m_zdos[zdo.m_uid] = zdo.DataRevision;
        }
        pkg.Write(data);
        m_sendZDOData?.Invoke(peer, pkg);
        return true;
    }

    // A server sends what changed in the peer's area, nearest first; a client sends what it owns.
    void CreateSyncList(ZDOPeer peer, List<ZDO> toSync)
    {
        bool server = ZNet.instance == null || ZNet.instance.IsServer();
        Vector3 refPos = peer.m_peer.m_refPos;
        Vector2s zone = ZoneSystem.GetZone(refPos);
        SimulationDistance distance = ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance() : new SimulationDistance(2, 2, true);
        int area = distance.NearSimulationDistance + distance.FarSimulationDistance;
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (peer.m_forceSend.Contains(zdo.m_uid)) continue;
            if (peer.m_zdos.TryGetValue(zdo.m_uid, out uint revision) && revision == zdo.DataRevision) continue;
            if (server)
            {
                Vector2s s = zdo.GetSector();
                if (Math.Max(Math.Abs(s.x - zone.x), Math.Abs(s.y - zone.y)) > area) continue;
            }
            else if (!zdo.IsOwner()) continue;
            toSync.Add(zdo);
        }
        toSync.Sort((a, b) => (a.GetPosition() - refPos).sqrMagnitude.CompareTo((b.GetPosition() - refPos).sqrMagnitude));
        AddForceSendZdos(peer, toSync);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void AddForceSendZdos(ZDOPeer peer, List<ZDO> syncList)
    {
        if (peer.m_forceSend.Count == 0) return;
        foreach (ZDOID id in peer.m_forceSend)
        {
            ZDO zdo = GetZDO(id);
            if (zdo != null) syncList.Insert(0, zdo);
        }
        peer.m_forceSend.Clear();
    }

    // Receives a package made by SendZDOs on another peer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        ZDOPeer from = m_peers.Find(p => p.m_peer.m_rpc == rpc);
        int count = pkg.ReadInt();
        var ids = new ZDOID[count];
        for (int i = 0; i < count; i++) ids[i] = pkg.ReadZDOID();
        ZPackage data = pkg.ReadPackage();
        for (int i = 0; i < count; i++)
        {
            ZPackage body = data.ReadPackage();
            ZDO zdo = GetZDO(ids[i]);
            bool isNew = zdo == null;
            if (isNew) zdo = new ZDO(ids[i], Vector3.zero);
            if (!zdo.Deserialize(body, isNew)) continue;
            if (isNew) m_objectsByID[ids[i]] = zdo;
            if (from != null) from.m_zdos[zdo.m_uid] = zdo.DataRevision;
        }
    }
}
