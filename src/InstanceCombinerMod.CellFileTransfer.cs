/*
 * Moves per-cell cache data from the server to guests in multiplayer and undoes it when the server
 * removes a cell. The server's SendCellFiles coroutine announces a cell's cache files with their
 * lengths and SHA-256 hashes, then streams each file in chunks. Before each next step it waits for
 * the matching key in multiplayerPendingChunkAcks to be removed by RpcMultiplayerCellAck. The
 * guest stages incoming bytes in temporary files, checks each hash, moves finished files into the
 * cache directory and queues the cell for ProcessPendingRemoteCellLoads. Guests also keep a binary
 * record cache per cell, accepted only when its world, cache id, count and fingerprint match the
 * server manifest. A removal RPC makes a guest drop all state and files for the cell and report
 * back, while the server waits for those acknowledgements under a deadline that progress reports
 * extend.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
namespace ValheimInstanceCombiner
{
    public partial class InstanceCombinerMod : BaseUnityPlugin
    {
        private void LoadMatchingMultiplayerClientCache(Dictionary<Vector2Int,RemoteCellManifest> manifest, HashSet<Vector2Int> cellsToReload)
        {
            // A null set means a full reload: every cached cell is forgotten and the whole
            // directory is rescanned. Otherwise only the listed cells are cleared and reread, so a
            // cell whose file is missing or rejected below stays absent.
            if (cellsToReload == null) { multiplayerDiskCachedRecords.Clear(); multiplayerRemoteCreationIndex.Clear(); }
            else foreach (Vector2Int cell in cellsToReload) { multiplayerDiskCachedRecords.Remove(cell); multiplayerRemoteCreationIndex.Remove(cell); }
            string directory=GetMultiplayerClientCacheDirectory();
            if(!Directory.Exists(directory)) return;
            int parsed=0;
            // In a partial reload, only cells whose cache file exists are opened. In a full
            // reload, every top-level cell_*.records file is opened.
            IEnumerable<string> files=cellsToReload==null ? Directory.GetFiles(directory,"cell_*.records",SearchOption.TopDirectoryOnly) : cellsToReload.Select(GetMultiplayerClientCachePath).Where(File.Exists);
            foreach(string path in files)
            {
                parsed++;
                try{using(BinaryReader reader=new BinaryReader(File.Open(path,FileMode.Open,FileAccess.Read,FileShare.Read))){
                    // The header selects the record layout: the current header carries wear and
                    // fracture state, the wear header carries only wear state, and the legacy
                    // header carries neither. Any other header throws, and the empty catch below
                    // skips the file.
                    string header=reader.ReadString();
                    bool hasFractures=header==MultiplayerClientCacheHeader;
                    bool hasWearState=hasFractures||header==WearClientCacheHeader;
                    if(!hasWearState && header!=LegacyClientCacheHeader)throw new InvalidDataException("header");
                    long world=reader.ReadInt64(); Vector2Int cell=new Vector2Int(reader.ReadInt32(),reader.ReadInt32()); string cacheId=reader.ReadString(); int count=reader.ReadInt32(); ulong fingerprint=reader.ReadUInt64();
                    RemoteCellManifest expected;
                    // A file from another world, with a count outside 0 to 1,000,000, or whose
                    // cacheId, count or fingerprint differ from the server manifest is silently
                    // skipped as stale. The cell used here comes from the file header.
                    if(world!=ZNet.instance.GetWorldUID()||count<0||count>1000000||!manifest.TryGetValue(cell,out expected)||expected.cacheId!=cacheId||expected.recordCount!=count||expected.fingerprint!=fingerprint) continue;
                    List<BakedRecord> list=new List<BakedRecord>(count);
                    for(int i=0;i<count;i++) list.Add(ReadClientCachedRecordSnapshot(reader,hasWearState,hasFractures));
                    // A file with trailing bytes, or whose records hash to a different fingerprint
                    // than its header claims, is rejected. A short file ends in a read exception
                    // instead; both cases leave the cell unloaded.
                    if(reader.BaseStream.Position!=reader.BaseStream.Length || GetCellFingerprint(list)!=fingerprint)throw new InvalidDataException("fingerprint");
                    multiplayerRemoteCreationIndex.Remove(cell); multiplayerDiskCachedRecords[cell]=list;
                }}catch(Exception){}
            }
        }
        private void SaveMultiplayerClientCache(RemoteCellManifest remote, List<BakedRecord> cellRecords)
        {
            // Writing goes to a .tmp sibling that replaces the real path only after the writer is
            // closed, so the cache path only ever receives a fully written file.
            string path=GetMultiplayerClientCachePath(remote.cell), tmp=path+".tmp";
            try{
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using(BinaryWriter writer=new BinaryWriter(File.Open(tmp,FileMode.Create,FileAccess.Write,FileShare.None))){
                    // The header layout and order must match what
                    // LoadMatchingMultiplayerClientCache reads. A null cacheId is stored as an
                    // empty string.
                    writer.Write(MultiplayerClientCacheHeader); writer.Write(ZNet.instance.GetWorldUID()); writer.Write(remote.cell.x); writer.Write(remote.cell.y); writer.Write(remote.cacheId??""); writer.Write(cellRecords.Count); writer.Write(remote.fingerprint);
                    foreach(BakedRecord record in cellRecords) WriteClientCachedRecord(writer,record);
                }
                // On any failure the partial .tmp file is deleted and the exception is swallowed,
                // so a failed save leaves the previous cache file in place.
                if(File.Exists(path)) File.Replace(tmp,path,null); else File.Move(tmp,path);
            }catch(Exception){ try{ if(File.Exists(tmp)) File.Delete(tmp);}catch{} }
        }
        private static void WriteClientCachedRecord(BinaryWriter writer,BakedRecord record)
        {
            // The field order here must match ReadClientCachedRecordSnapshot exactly. Files
            // written here always include wear and fracture state, matching the current header
            // written by SaveMultiplayerClientCache.
            writer.Write(record.customId??""); writer.Write(record.userId); writer.Write(record.id); writer.Write(record.prefabHash);
            writer.Write(record.position.x); writer.Write(record.position.y); writer.Write(record.position.z);
            writer.Write(record.rotation.x); writer.Write(record.rotation.y); writer.Write(record.rotation.z); writer.Write(record.rotation.w);
            writer.Write(record.scale.x); writer.Write(record.scale.y); writer.Write(record.scale.z);
            writer.Write(record.wearState); writer.Write(record.fractureState);
        }
        /// <summary>
        /// Reads a record in the current layout, with both wear and fracture state.
        /// </summary>
        private static BakedRecord ReadClientCachedRecord(BinaryReader reader)
        { return ReadClientCachedRecordSnapshot(reader,true,true); }
        /// <summary>
        /// Reads a record from an older layout, which never has fracture state and may lack wear
        /// state.
        /// </summary>
        private static BakedRecord ReadClientCachedRecordVersion(BinaryReader reader,bool hasWearState)
        { return ReadClientCachedRecordSnapshot(reader,hasWearState,false); }
        /// <summary>
        /// Object initializer assignments and constructor arguments run left to right, so the reads
        /// consume fields in the order WriteClientCachedRecord wrote them. Fields missing from
        /// older layouts default to wear 0 and fracture 0.
        /// </summary>
        private static BakedRecord ReadClientCachedRecordSnapshot(BinaryReader reader,bool hasWearState,bool hasFractureState)
        { return new BakedRecord{customId=reader.ReadString(),userId=reader.ReadInt64(),id=reader.ReadUInt32(),prefabHash=reader.ReadInt32(),position=new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle()),rotation=new Quaternion(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle()),scale=new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle()),wearState=hasWearState ? ReadWearState(reader.ReadByte()) : (byte)0,fractureState=hasFractureState ? reader.ReadInt64() : 0L};    }
        private void RpcMultiplayerRecordAck(long sender,ZPackage package)
        {
            // Only the server tracks pending acknowledgements.
            if(ZNet.instance==null || !ZNet.instance.IsServer()) return;
            Vector2Int cell=new Vector2Int(package.ReadInt(),package.ReadInt()); int sequence=package.ReadInt();
            // Record acks reuse the chunk key format with the fixed name "records" and the
            // sequence number in the offset slot.
            multiplayerPendingChunkAcks.Remove(GetChunkAckKey(sender,cell,"records",sequence));
        }
        private List<string> GetMultiplayerCellFiles(Vector2Int cell,string cacheId)
        {
            // Candidate files are the cell's cluster, support and GPU cache files plus every
            // p_<cacheId>_*.sub file in the cluster's directory. The list order is the order in
            // which SendCellFiles streams them.
            string cluster=GetCachePath(cell), directory=Path.GetDirectoryName(cluster);
            List<string> files=new List<string>();
            if(File.Exists(cluster)) files.Add(cluster);
            string support=GetSupportCachePath(cell), gpu=GetGpuCachePath(cell);
            if(File.Exists(support)) files.Add(support);
            if(File.Exists(gpu)) files.Add(gpu);
            if(Directory.Exists(directory)) files.AddRange(Directory.GetFiles(directory,"p_"+cacheId+"_*.sub",SearchOption.TopDirectoryOnly));
            // Duplicates are removed ignoring case, so a path matched twice is sent only once.
            return files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        // Each individual routed RPC is paced and the next file does not begin until every
        // byte of the prior routed chunk has been acknowledged by the client. This prevents
        // fast local payloads from piling up in Valheim's peer queue. Large batched delta
        // and GPU payloads are sent as many bounded chunks; a slow peer ties up only one
        // bounded transfer and never requires a giant in-memory RPC.
        private System.Collections.IEnumerator SendCellFiles(long peer,Vector2Int cell,string cacheId)
        {
            try{
                ZNetPeer target=ZNet.instance!=null?ZNet.instance.GetPeer(peer):null;
                // The transfer is dropped if the peer is gone or disconnected before anything is
                // sent.
                if(target==null||target.m_rpc==null||!target.m_rpc.IsConnected()) yield break;
                List<string> files=GetMultiplayerCellFiles(cell,cacheId);
                ZPackage metadata=new ZPackage();
                metadata.Write(cell.x); metadata.Write(cell.y); metadata.Write(cacheId); metadata.Write(files.Count);
                // Each file is announced by bare name, byte length and SHA-256 hash. The guest
                // uses these to size its staging files and to check each file once its last byte
                // arrives.
                foreach(string file in files){ metadata.Write(Path.GetFileName(file)); metadata.Write(new FileInfo(file).Length); metadata.Write(GetFileSha256(file)); }
                // The metadata ack uses offset -1 so its key cannot collide with a chunk key,
                // whose offsets start at 0.
                string metadataAckKey=GetChunkAckKey(peer,cell,MetadataAckName,-1);
                multiplayerPendingChunkAcks.Add(metadataAckKey);
                multiplayerRpc.InvokeRoutedRPC(peer,RpcCellFiles,metadata);
                float metadataDeadline=Time.realtimeSinceStartup+MultiplayerChunkAckTimeout;
                while(multiplayerPendingChunkAcks.Contains(metadataAckKey)&&Time.realtimeSinceStartup<metadataDeadline) yield return null;
                // The key is still present only if the wait timed out, so a successful Remove
                // means no ack arrived and the transfer is abandoned.
                if(multiplayerPendingChunkAcks.Remove(metadataAckKey)) yield break;
                // One buffer is reused for every read. Each chunk is copied out because the last
                // chunk of a file is usually shorter than the buffer.
                byte[] buffer=new byte[MultiplayerChunkSize];
                foreach(string path in files)
                {
                    string name=Path.GetFileName(path); long offset=0L;
                    using(FileStream stream=File.Open(path,FileMode.Open,FileAccess.Read,FileShare.Read))
                    {
                        int read;
                        while((read=stream.Read(buffer,0,buffer.Length))>0)
                        {
                            // The peer is looked up again before each chunk because it can
                            // disconnect during any wait.
                            target=ZNet.instance!=null?ZNet.instance.GetPeer(peer):null;
                            if(target==null||target.m_rpc==null||!target.m_rpc.IsConnected()) yield break;
                            byte[] actual=new byte[read]; Buffer.BlockCopy(buffer,0,actual,0,read);
                            // With chunk size S, a file of 2.5·S bytes sends chunks at offsets 0,
                            // S and 2S, the last holding 0.5·S bytes. Each offset forms its own
                            // ack key.
                            string ackKey=GetChunkAckKey(peer,cell,name,offset);
                            multiplayerPendingChunkAcks.Add(ackKey);
                            ZPackage package=new ZPackage();
                            package.Write(cell.x); package.Write(cell.y); package.Write(cacheId); package.Write(name); package.Write(offset); package.Write(actual);
                            multiplayerRpc.InvokeRoutedRPC(peer,RpcCellChunk,package);
                            float deadline=Time.realtimeSinceStartup+MultiplayerChunkAckTimeout;
                            while(multiplayerPendingChunkAcks.Contains(ackKey)&&Time.realtimeSinceStartup<deadline) yield return null;
                            // As with the metadata, a key that survives the wait means a timeout,
                            // and the whole transfer stops.
                            if(multiplayerPendingChunkAcks.Remove(ackKey)) yield break;
                            offset+=read;
                        }
                    }
                }
            }finally{ multiplayerSendingPeers.Remove(peer); multiplayerPendingChunkAcks.RemoveWhere(key=>key.StartsWith(peer.ToString(CultureInfo.InvariantCulture)+"|",StringComparison.Ordinal)); }
        }
        /// <summary>
        /// Builds keys such as "42|3|-1|a.sub|0" for peer 42, cell (3,-1), file a.sub at offset 0.
        /// The trailing "|" after the peer id lets cleanup in SendCellFiles match peer 42's keys
        /// without also matching peer 420's.
        /// </summary>
        private static string GetChunkAckKey(long peer,Vector2Int cell,string name,long offset)
        { return peer.ToString(CultureInfo.InvariantCulture)+"|"+cell.x+"|"+cell.y+"|"+name+"|"+offset.ToString(CultureInfo.InvariantCulture); }
        private void RpcMultiplayerCellFiles(long sender,ZPackage package)
        {
            // Only guests accept file announcements, and only for a cell whose cacheId still
            // matches the current server manifest.
            if(!IsMultiplayerGuest()) return;
            Vector2Int cell=new Vector2Int(package.ReadInt(),package.ReadInt()); string cacheId=package.ReadString();
            RemoteCellManifest remote;
            if(!multiplayerRemoteCells.TryGetValue(cell,out remote)||remote.cacheId!=cacheId) return;
            IncomingCellTransfer transfer=new IncomingCellTransfer{cell=cell,cacheId=cacheId,lastActivity=Time.realtimeSinceStartup};
            int count=package.ReadInt();
            // Each name is cut down to its file-name part, so staging and final paths stay in the
            // cache directories. A negative length throws out of the handler. Each staging file is
            // created or truncated empty so chunks can be written at their offsets, and a repeated
            // name replaces the earlier entry.
            for(int i=0;i<count;i++){ string name=Path.GetFileName(package.ReadString()); IncomingFile file=new IncomingFile{name=name,length=package.ReadLong(),sha256=package.ReadString()}; if(file.length<0) throw new InvalidDataException("length"); transfer.files[name]=file; using(File.Open(GetIncomingFilePath(cell,name),FileMode.Create,FileAccess.Write,FileShare.None)){} }
            // Setting this replaces any transfer in progress. From now on, only chunks for this
            // cell and cacheId are accepted.
            multiplayerIncomingTransfer=transfer; multiplayerOutstandingRequest=cell;
            // This routed reply tells the server that the complete file manifest arrived.
            // The actual payload begins only after this reply.
            ZPackage ready=new ZPackage();
            // MetadataAckName with offset -1 reproduces the key SendCellFiles waits on, because
            // the server builds the key from this guest's id as sender.
            ready.Write(cell.x); ready.Write(cell.y); ready.Write(MetadataAckName); ready.Write(-1L);
            ZNetPeer server=ZNet.instance!=null?ZNet.instance.GetServerPeer():null;
            if(server!=null) multiplayerRpc.InvokeRoutedRPC(server.m_uid,RpcCellAck,ready);
            // An empty file gets no chunk, so it is moved to the cache now; a transfer of no files, as
            // from a server that keeps no cache files, or of only empty ones is complete once announced.
            foreach(IncomingFile empty in transfer.files.Values.Where(value=>value.length==0)){ string stage=GetIncomingFilePath(cell,empty.name), final=GetFinalIncomingFilePath(empty.name); if(File.Exists(final)) File.Replace(stage,final,final+".bak"); else File.Move(stage,final); }
            // All returns true on an empty file set, so a transfer of no files finishes here.
            // Completion clears the request, delays the next cell request by one second and queues
            // the cell for loading.
            if(transfer.files.Values.All(value=>value.length==0)){ multiplayerIncomingTransfer=null; multiplayerRequestedCells.Remove(cell); multiplayerOutstandingRequest=null; nextMultiplayerCellRequestAllowed=Time.realtimeSinceStartup+1.0f; multiplayerPendingLoadCells.Add(cell); }
        }
        private void RpcMultiplayerCellChunk(long sender,ZPackage package)
        {
            if(!IsMultiplayerGuest()||multiplayerIncomingTransfer==null) return;
            Vector2Int cell=new Vector2Int(package.ReadInt(),package.ReadInt()); string cacheId=package.ReadString(); string name=Path.GetFileName(package.ReadString()); long offset=package.ReadLong(); byte[] chunk=package.ReadByteArray();
            IncomingCellTransfer transfer=multiplayerIncomingTransfer;
            IncomingFile file;
            // Chunks must arrive in order and without gaps. For a 100-byte file with 64 bytes
            // received, a chunk at offset 64 of up to 36 bytes is accepted. A repeated chunk at
            // offset 0, or one reaching past 100 bytes, aborts the whole transfer.
            if(transfer.cell!=cell||transfer.cacheId!=cacheId||!transfer.files.TryGetValue(name,out file)||offset!=file.received||offset+chunk.Length>file.length){ AbortIncomingTransfer("chunk identity or offset mismatch"); return; }
            string stage=GetIncomingFilePath(cell,name);
            // The staging file is reopened for each chunk and written at the chunk's offset.
            using(FileStream stream=File.Open(stage,FileMode.Open,FileAccess.Write,FileShare.None)){ stream.Position=offset; stream.Write(chunk,0,chunk.Length); }
            file.received+=chunk.Length; transfer.lastActivity=Time.realtimeSinceStartup;
            ZPackage ack=new ZPackage();
            // The ack echoes the cell, name and offset so the server can rebuild the exact key it
            // is waiting on. It is sent before the checksum is checked.
            ack.Write(cell.x); ack.Write(cell.y); ack.Write(name); ack.Write(offset);
            ZNetPeer server=ZNet.instance!=null?ZNet.instance.GetServerPeer():null;
            if(server!=null) multiplayerRpc.InvokeRoutedRPC(server.m_uid,RpcCellAck,ack);
            if(file.received==file.length)
            {
                // A hash mismatch discards every staged file of the transfer, not just this one.
                // The comparison ignores case, so hex in either case matches.
                if(!GetFileSha256(stage).Equals(file.sha256,StringComparison.OrdinalIgnoreCase)){ AbortIncomingTransfer("file checksum mismatch"); return; }
                string final=GetFinalIncomingFilePath(name);
                // File.Replace keeps the previous cache file as a .bak copy. A file not yet in the
                // cache is simply moved in.
                if(File.Exists(final)) File.Replace(stage,final,final+".bak"); else File.Move(stage,final);
            }
            // A file announced with zero length counts as complete without any chunk; it reached
            // the cache when announced.
            if(transfer.files.Values.All(value=>value.received==value.length))
            {
                // The same completion steps as for an all-empty transfer in
                // RpcMultiplayerCellFiles.
                multiplayerIncomingTransfer=null; multiplayerRequestedCells.Remove(cell); multiplayerOutstandingRequest=null; nextMultiplayerCellRequestAllowed=Time.realtimeSinceStartup+1.0f; multiplayerPendingLoadCells.Add(cell);
            }
        }
        private void RpcMultiplayerCellAck(long sender,ZPackage package)
        {
            // Only the server tracks pending acks.
            if(ZNet.instance==null||!ZNet.instance.IsServer()) return;
            // The name is reduced to its file-name part, just as SendCellFiles did when it built
            // its key, so the keys match.
            Vector2Int cell=new Vector2Int(package.ReadInt(),package.ReadInt()); string name=Path.GetFileName(package.ReadString()); long offset=package.ReadLong();
            // Removing the key is what ends the sender's wait loop for this chunk.
            multiplayerPendingChunkAcks.Remove(GetChunkAckKey(sender,cell,name,offset));
        }
        private string GetIncomingFilePath(Vector2Int cell,string name)
        { string directory=Path.GetDirectoryName(GetCachePath(cell)); Directory.CreateDirectory(directory); return Path.Combine(directory,".mp_"+Path.GetFileName(name)+".tmp"); }
        private string GetFinalIncomingFilePath(string name)
        { string directory=Path.GetDirectoryName(GetCachePath(Vector2Int.zero)); Directory.CreateDirectory(directory); return Path.Combine(directory,Path.GetFileName(name)); }
        private void AbortIncomingTransfer(string reason)
        {
            // With no active transfer, this only makes sure the field is null.
            if(multiplayerIncomingTransfer!=null)
            {
                Vector2Int cell=multiplayerIncomingTransfer.cell;
                foreach(IncomingFile file in multiplayerIncomingTransfer.files.Values)
                { string temp=GetIncomingFilePath(cell,file.name); if(File.Exists(temp)) File.Delete(temp); }
                // Clearing the request state lets the cell be requested again, but not for one
                // second.
                multiplayerRequestedCells.Remove(cell); multiplayerOutstandingRequest=null; nextMultiplayerCellRequestAllowed=Time.realtimeSinceStartup+1.0f;
            }
            multiplayerIncomingTransfer=null;
        }
        private void ProcessPendingRemoteCellLoads()
        {
            // Loading needs the ZDO manager, so cells stay queued until it exists.
            if(multiplayerPendingLoadCells.Count==0||ZDOMan.instance==null) return;
            // The loop runs over a copy because cells are removed from the set while it runs.
            foreach(Vector2Int cell in multiplayerPendingLoadCells.ToList())
            {
                RemoteCellManifest remote;
                // A cell no longer in the manifest is dropped from the queue.
                if(!multiplayerRemoteCells.TryGetValue(cell,out remote)) { multiplayerPendingLoadCells.Remove(cell); continue; }
                List<BakedRecord> loaded;
                // Loading waits until the in-memory records match the manifest's count and
                // fingerprint. A cell that doesn't match yet, or whose cluster cache fails to
                // load, stays queued and is tried again on a later call.
                if(records.TryGetValue(cell,out loaded)&&loaded.Count==remote.recordCount&&GetCellFingerprint(loaded)==remote.fingerprint)
                {
                    // The manifest's cacheId is recorded first so the cluster load looks for the
                    // files that were just received.
                    cacheIds[cell]=remote.cacheId;
                    if(TryLoadClusterCache(cell)) multiplayerPendingLoadCells.Remove(cell);
                }
            }
        }
        private List<BakedRecord> RebuildRemoteRecords(Vector2Int cell)
        {
            List<BakedRecord> cellRecords=new List<BakedRecord>();
            // Only ZDOs marked baked whose stored cell keys equal this cell are taken. A missing
            // key reads as int.MinValue.
            foreach(ZDO zdo in EnumerateAllWorldZdos())
                if(zdo!=null&&zdo.GetBool(BakedKey,false)&&zdo.GetInt(CellXKey,int.MinValue)==cell.x&&zdo.GetInt(CellZKey,int.MinValue)==cell.y)
                    cellRecords.Add(new BakedRecord{customId=zdo.GetString(CustomIdKey,""),userId=zdo.m_uid.UserID,id=zdo.m_uid.ID,prefabHash=zdo.GetPrefab(),position=zdo.GetVec3(PositionKey,zdo.GetPosition()),rotation=zdo.GetQuaternion(RotationKey,Quaternion.identity),scale=zdo.GetVec3(ScaleKey,Vector3.one),fractureState=CaptureFractureState(ZNetScene.instance.GetPrefab(zdo.GetPrefab()),zdo),wearState=CaptureWearState(ZNetScene.instance.GetPrefab(zdo.GetPrefab()),zdo)});
            // Sorting by user id and then id gives the same order for the same set of ZDOs,
            // however the world enumerates them.
            return cellRecords.OrderBy(record=>record.userId).ThenBy(record=>record.id).ToList();
        }
        private void RpcMultiplayerCellRemoved(long sender,ZPackage package)
        {
            // Only guests act on a removal from the server.
            if(!IsMultiplayerGuest()) return;
            Vector2Int cell=new Vector2Int(package.ReadInt(),package.ReadInt());
            BeginRemoteCellVanillaRestore(cell);
        }
        private int NextRemoteBuildGeneration(Vector2Int cell)
        { int previous; int value=multiplayerBuildGenerations.TryGetValue(cell,out previous)?previous+1:1; multiplayerBuildGenerations[cell]=value; return value; }
        private bool IsRemoteBuildCurrent(Vector2Int cell,string cacheId,int generation)
        { int current; RemoteCellManifest manifest; return multiplayerBuildGenerations.TryGetValue(cell,out current)&&current==generation&&!multiplayerPendingVanillaRestore.Contains(cell)&&multiplayerRemoteCells.TryGetValue(cell,out manifest)&&manifest.cacheId==cacheId; }
        private static ZDO ResolveRemoteRecordZdo(BakedRecord record,Vector2Int cell,Dictionary<string,List<ZDO>> stableIndex)
        {
            if(record==null)return null;
            if(ZDOMan.instance!=null)
            {
                // The fast path looks up the record's exact ZDO id first.
                ZDO authoritative=ZDOMan.instance.GetZDO(new ZDOID(record.userId,record.id));
                if(authoritative!=null&&authoritative.GetPrefab()==record.prefabHash)
                {
                    Vector3 position=authoritative.GetVec3(PositionKey,authoritative.GetPosition()); string customId=authoritative.GetString(CustomIdKey,"");
                    // The ZDO found by id is accepted only if its prefab matches, its custom id is
                    // unset or equal, and it lies within 0.1 units of the record. The 0.1 comes
                    // from the sqrMagnitude limit of 0.01.
                    if((string.IsNullOrEmpty(customId)||customId==record.customId)&&(position-record.position).sqrMagnitude<=0.01f) return authoritative;
                }
            }
            // Otherwise the generic resolver searches by stable identity using the supplied index,
            // which may be null.
            return ResolveRecordZdo(record,cell,stableIndex,false);
        }
        // Server-driven restore waits for every connected peer to confirm that it destroyed
        // synthetic children and restored/mapped the original replicated ZDOs before any
        // client destroys fallback instances. This avoids locally guessing ZDO lifetime.
        private void BeginRemoteCellVanillaRestore(Vector2Int cell)
        {
            // A guest that knows nothing about the cell acknowledges at once, so the server need
            // not wait for its timeout.
            if(!multiplayerRemoteCells.ContainsKey(cell)&&!records.ContainsKey(cell)&&!multiplayerDiskCachedRecords.ContainsKey(cell)&&!clusters.ContainsKey(cell)&&!gpuBakedGroups.ContainsKey(cell)&&!multiplayerPendingVanillaRestore.Contains(cell)) {
                SendRemoteRestoreAck(cell);
                return;
            }
            // A restore already pending for the cell is not started twice.
            if(!multiplayerPendingVanillaRestore.Add(cell)) return;
            ReleaseSuppressedRemoteZdos(cell);
            // The snapshot is taken before the records are removed below and prefers the in-memory
            // records over the disk cache. The new generation makes builds already in flight no
            // longer current.
            multiplayerRestoredViews[cell]=new List<ZNetView>(); NextRemoteBuildGeneration(cell);List<BakedRecord> cached;List<BakedRecord> diskCached;List<BakedRecord>snapshot=records.TryGetValue(cell,out cached)?cached.ToList():multiplayerDiskCachedRecords.TryGetValue(cell,out diskCached)?diskCached.ToList():new List<BakedRecord>();
            if(multiplayerIncomingTransfer!=null&&multiplayerIncomingTransfer.cell==cell)AbortIncomingTransfer("cell restored by server");
            // Every trace of the cell is removed: the manifest entry, any request or pending load,
            // the cached records, the cacheId and the cache files on disk. The cell then counts as
            // unknown until the server sends it again.
            if(multiplayerOutstandingRequest.HasValue&&multiplayerOutstandingRequest.Value==cell)multiplayerOutstandingRequest=null;multiplayerRemoteCells.Remove(cell);multiplayerRequestedCells.Remove(cell);multiplayerPendingLoadCells.Remove(cell);multiplayerDiskCachedRecords.Remove(cell);records.Remove(cell);cacheIds.Remove(cell);DeleteCellCacheFiles(cell);
            // The snapshot lets the coroutine find the original ZDOs after the cell's records are
            // gone.
            StartCoroutine(FinishRemoteCellVanillaRestore(cell,snapshot));
        }
        private static ZDO ResolveRemoteRestoreRecord(BakedRecord record,Vector2Int cell,ref Dictionary<string,List<ZDO>> fallback)
        {
            // The exact id lookup runs first without an index. The stable index is built only on
            // the first miss and handed back through ref, so a restore of many records builds it
            // at most once.
            ZDO exact=ResolveRemoteRecordZdo(record,cell,null); if(exact!=null)return exact;
            if(fallback==null)fallback=BuildStableZdoIndex(); return ResolveRemoteRecordZdo(record,cell,fallback);
        }
        private void SendRemoteRestoreAck(Vector2Int cell)
        {
            if(!IsMultiplayerGuest()||multiplayerRpc==null||ZNet.instance==null) return;
            // Without a server peer, the ack is dropped.
            ZNetPeer server=ZNet.instance.GetServerPeer(); if(server==null) return;
            ZPackage package=new ZPackage(); package.Write(cell.x); package.Write(cell.y);
            multiplayerRpc.InvokeRoutedRPC(server.m_uid,RpcRestoreAck,package);
        }
        private void RpcMultiplayerRestoreAck(long sender,ZPackage package)
        {
            if(ZNet.instance==null||!ZNet.instance.IsServer()) return;
            Vector2Int cell=new Vector2Int(package.ReadInt(),package.ReadInt()); HashSet<long> pending;
            // An ack for a cell the server isn't waiting on, or from a peer not in the pending
            // set, changes nothing.
            if(multiplayerPendingRestoreAcks.TryGetValue(cell,out pending)) pending.Remove(sender);
        }
        private void SendRemoteRestoreProgress(Vector2Int cell,int ready,int total)
        {
            // Progress reports keep the server's restore deadline from expiring while this guest
            // is still working.
            if(!IsMultiplayerGuest()||multiplayerRpc==null||ZNet.instance==null) return;
            ZNetPeer server=ZNet.instance.GetServerPeer(); if(server==null) return;
            ZPackage package=new ZPackage(); package.Write(cell.x); package.Write(cell.y); package.Write(ready); package.Write(total);
            multiplayerRpc.InvokeRoutedRPC(server.m_uid,RpcRestoreProgress,package);
        }
        private void RpcMultiplayerRestoreProgress(long sender,ZPackage package)
        {
            if(ZNet.instance==null||!ZNet.instance.IsServer()) return;
            // The ready and total counts are read only to consume the package. The server keeps
            // just the time of the report.
            Vector2Int cell=new Vector2Int(package.ReadInt(),package.ReadInt()); package.ReadInt(); package.ReadInt();
            // Reports are ignored unless the sender is still expected to acknowledge this cell.
            HashSet<long> pending; if(!multiplayerPendingRestoreAcks.TryGetValue(cell,out pending)||!pending.Contains(sender)) return;
            Dictionary<long,float> progress; if(!multiplayerRestoreProgress.TryGetValue(cell,out progress)) multiplayerRestoreProgress[cell]=progress=new Dictionary<long,float>();
            progress[sender]=Time.realtimeSinceStartup;
        }
        private System.Collections.IEnumerator WaitForRemoteRestoreAcks(Vector2Int cell,Action<bool> completed=null)
        {
            // The server waits for every peer to acknowledge the restore. Progress is tracked
            // per cell; a peer that reported progress recently extends the deadline so a
            // large restore that is still advancing is not declared failed.
            float deadline=Time.realtimeSinceStartup+MultiplayerReceiveTimeout;
            HashSet<long> pending;
            // The loop also ends when the cell's pending entry is removed or becomes empty as acks
            // arrive.
            while(multiplayerPendingRestoreAcks.TryGetValue(cell,out pending)&&pending.Count>0
                  &&Time.realtimeSinceStartup<deadline)
            {
                Dictionary<long,float> progress;
                // If any pending peer reported within SupportGuardGraceSeconds, the deadline
                // becomes at least now plus MultiplayerChunkAckTimeout. Mathf.Max keeps an
                // extension from ever shortening it.
                if(multiplayerRestoreProgress.TryGetValue(cell,out progress)
                   &&pending.Any(peer=>progress.TryGetValue(peer,out float reportedAt)&&Time.realtimeSinceStartup-reportedAt<=SupportGuardGraceSeconds))
                    deadline=Mathf.Max(deadline,Time.realtimeSinceStartup+MultiplayerChunkAckTimeout);
                yield return null;
            }
            // A timeout with peers still pending gives false. A missing or empty set gives true.
            bool allAcknowledged=!multiplayerPendingRestoreAcks.TryGetValue(cell,out pending)||pending.Count==0;
            // Both per-cell maps are cleared, so a later restore of the same cell starts with no
            // pending acks or old progress.
            multiplayerPendingRestoreAcks.Remove(cell);
            multiplayerRestoreProgress.Remove(cell);
            if(completed!=null) completed(allAcknowledged);
        }
    }
}
