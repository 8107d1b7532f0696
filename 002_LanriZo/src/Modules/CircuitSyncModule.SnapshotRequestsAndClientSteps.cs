/*
 * Turns circuit state into wire payloads on the host and drives the client side of circuit
 * snapshot and event sync. On the host, BuildStatePayloads splits element states into size-limited
 * CircuitSnapshotPart messages led by a CircuitRepairBarrier, and AppendPayload packs payloads
 * into CircuitSyncBatch frames that open with a clock message. On the client, scope and snapshot
 * requests go to the host, while TryGetClientFullScopeSnapshotSet picks complete full snapshots
 * that share one host step. BeforeClientCircuitStep gates each local step on deferred events,
 * which are checked as a whole before any is applied. m_snapshotAssemblies, m_deferredEvents,
 * m_clientCircuitScope and m_clientHashCheckpoints are shared by these paths and also feed
 * RefreshClientStepBarrier.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Engine;
using Google.Protobuf;
using LanriZo.Net;
using LanriZo.Protocol;
using LanriZo.Protocol.Circuit;
using LanriZo.Terrain;
using LanriZo.UI;

namespace LanriZo.Modules {
public sealed partial class CircuitSyncModule : IMultiplayerModule {
/// <summary>
/// Packs states greedily. Each state is added to the current part and a trial part is encoded; on
/// overflow the state moves to a new part. For example, if A and B fit together but A, B and C do
/// not, the parts are [A,B] and [C]. The result is the barrier followed by one payload per part.
/// </summary>
private List<CircuitPayload>BuildStatePayloads(ChunkKey chunk,int hostStep,long terrainSequence,long topologyGeneration,List<CircuitElementState>states,bool full,ulong snapshotId,uint lastEventSequence,uint chunkEventSequence){
List<List<CircuitElementState>>partStates=new List<List<CircuitElementState>>();
List<CircuitElementState>current=new List<CircuitElementState>(MaximumSnapshotElements);
foreach(var state in states){
current.Add(state);
CircuitSnapshotPart candidate=CreateSnapshotPart(chunk,hostStep,terrainSequence,topologyGeneration,current,full,snapshotId,0,1,lastEventSequence,chunkEventSequence);
// The trial encoding uses part index 0 of 1, so the real part can be slightly larger; the check
// keeps 64 bytes of headroom below the frame limit.
if(current.Count>MaximumSnapshotElements||candidate.CalculateSize()+64>MaximumCircuitFrameBytes){
current.RemoveAt(current.Count-1);
// An empty list after removal means this state was alone and still overflowed, so no split can
// help.
if(current.Count==0)throw new InvalidOperationException("A single circuit element state exceeds the frame limit.");
partStates.Add(current);
current=new List<CircuitElementState>(MaximumSnapshotElements){state};
candidate=CreateSnapshotPart(chunk,hostStep,terrainSequence,topologyGeneration,current,full,snapshotId,0,1,lastEventSequence,chunkEventSequence);
// Re-checks the moved state on its own, because it may exceed the limit even in a fresh part.
if(candidate.CalculateSize()+64>MaximumCircuitFrameBytes)throw new InvalidOperationException("A single circuit element state exceeds the frame limit.");
}
}
// An empty input list still yields one empty part, so the barrier announces PartCount 1 rather
// than 0.
if(current.Count>0||partStates.Count==0)partStates.Add(current);
List<CircuitPayload>payloads=new List<CircuitPayload>(partStates.Count+1);
// The barrier goes first and carries the final part count, which is known only after splitting.
CircuitRepairBarrier barrier=new CircuitRepairBarrier{Epoch=m_epoch,SnapshotId=snapshotId,
HostCircuitStep=hostStep,ChunkX=chunk.X,ChunkZ=chunk.Z,PartCount=(uint)partStates.Count,
Reason=full?"full":"delta"};
payloads.Add(CreatePayload(MessageType.CircuitRepairBarrier,barrier));
for(int i=0;i<partStates.Count;i++){
CircuitSnapshotPart snapshot=CreateSnapshotPart(chunk,hostStep,
terrainSequence,topologyGeneration,
partStates[i],full,snapshotId,i,
partStates.Count,lastEventSequence,
chunkEventSequence);
payloads.Add(CreatePayload(MessageType.CircuitSnapshotPart,snapshot));
}
return payloads;}
CircuitSnapshotPart CreateSnapshotPart(ChunkKey chunk,int hostStep,long terrainSequence,
long topologyGeneration,IList<CircuitElementState>states,bool full,ulong snapshotId,
int partIndex,int partCount,uint lastEventSequence,uint chunkEventSequence){
// Stamps the module's current epoch and timeline generation. The last committed sequence is cast
// to int, which keeps its value only up to int.MaxValue.
return new CircuitSnapshotPart{Epoch=m_epoch,SnapshotId=snapshotId,HostCircuitStep=hostStep,
ChunkX=chunk.X,ChunkZ=chunk.Z,PartIndex=(uint)partIndex,PartCount=(uint)partCount,
Full=full,RequiredTerrainSequence=terrainSequence,
RequiredTopologyGeneration=topologyGeneration,
LastCommittedEventSequence=(int)lastEventSequence,TimelineGeneration=m_timelineGeneration,
ChunkCommittedEventSequence=chunkEventSequence,Elements={states}};}
static CircuitPayload CreatePayload<T>(MessageType type,T message)where T:IMessage<T>{
// Serialises the message and tags it with the numeric message type so the receiver can pick the
// parser.
return new CircuitPayload{MessageType=(uint)type,Payload=ByteString.CopyFrom(message.ToByteArray())};}
/// <summary>
/// Tries up to three layouts. First it appends to the current batch. If that is too big, it flushes
/// the batch and retries in a fresh batch that opens with the clock. If that still fails, it sends
/// the clock-only batch and puts the payload alone in a batch. Returns false when a send fails or
/// the payload alone is over the frame limit.
/// </summary>
bool AppendPayload(int clientId,ref CircuitSyncBatch batch,CircuitClock clockMessage,
CircuitPayload payload){
// Works on a clone so the caller's batch stays unchanged when the payload does not fit.
CircuitSyncBatch candidate=batch.Clone();
candidate.Payloads.Add(payload);
if(candidate.CalculateSize()<=MaximumCircuitFrameBytes){
batch=candidate;
return true;
}
// An empty batch is not sent, so a payload that is oversized from the start does not produce an
// empty frame.
if(batch.Payloads.Count>0&&!SendBatch(clientId,batch))return false;
CircuitSyncBatch fresh=new CircuitSyncBatch{Epoch=m_epoch,HostCircuitStep=clockMessage.HostCircuitStep};
AddPayload(fresh,MessageType.CircuitClock,clockMessage);
candidate=fresh.Clone();
candidate.Payloads.Add(payload);
if(candidate.CalculateSize()<=MaximumCircuitFrameBytes){
batch=candidate;
return true;
}
// Sends the clock-only batch first so the clock still reaches the client before the large payload.
if(!SendBatch(clientId,fresh))return false;
CircuitSyncBatch single=new CircuitSyncBatch{Epoch=m_epoch,HostCircuitStep=clockMessage.HostCircuitStep};
single.Payloads.Add(payload);
if(single.CalculateSize()>MaximumCircuitFrameBytes){
Warn("A circuit state payload exceeds the transport frame limit.");
return false;
}
batch=single;
return true;}
/// <summary>
/// Sends the client's full loaded-chunk set as a replacing scope query. Only a successful send
/// resets the acknowledgement and response flags and records the scope that was asked for. The
/// early return on an oversized scope skips the clock update.
/// </summary>
void RequestClientScope(long nowMs){
m_chunks.Clear();
int count=m_world.CopyLoadedChunks(m_chunks);
// A negative count means the loaded-chunk copy failed, and this is handled the same as an
// oversized scope.
if(count<0||m_chunks.Count>MaximumInterestChunks){
Warn("Client loaded circuit scope exceeds the protocol limit.");
return;}
CircuitSnapshotRequest request=new CircuitSnapshotRequest{Epoch=m_epoch,
RequestId=NextSnapshotId(),ReplaceScope=true,ScopeQuery=true};
foreach(var chunk in m_chunks){
request.Chunks.Add(new CircuitChunkKey{X=chunk.X,Z=chunk.Z});}
if(SendHost(MessageType.CircuitSnapshotRequest,request.ToByteArray())){
m_clientScopeRequested=true;
m_clientScopeAcknowledged=false;
m_clientScopeResponseReceived=false;
m_clientPendingScopeRequestId=request.RequestId;
m_clientScopeRequestSentMs=nowMs;
m_clientRequestedScope.Clear();
foreach(var chunk in m_chunks)m_clientRequestedScope.Add(chunk);
m_clientScopeRequests++;
m_clientScopeChunks+=request.Chunks.Count;}
else Warn("Initial circuit snapshot request could not be queued.");
UpdateClientSimulationClock();}
/// <summary>
/// Reports a change when the loaded chunks differ from the last requested scope. A failed copy or
/// an oversized copy also counts as a change, so the caller does not treat it as settled.
/// </summary>
bool ClientScopeChanged(){
m_chunks.Clear();
int count=m_world.CopyLoadedChunks(m_chunks);
if(count<0||count>MaximumInterestChunks)return true;
return m_clientRequestedScope.Count!=m_chunks.Count||
!m_clientRequestedScope.SetEquals(m_chunks);}
void RequestChunkSnapshot(ChunkKey chunk,bool hashMismatch=false){
// A pending full-scope refresh asks for every scope chunk itself, so single-chunk repairs are held
// back until it finishes.
if(!m_clientCircuitScope.Contains(chunk)||m_clientFullScopeSnapshotPending)
return;
CircuitSnapshotRequest request=new CircuitSnapshotRequest{Epoch=m_epoch,
RequestId=NextSnapshotId(),ReplaceScope=false,HashMismatch=hashMismatch};
request.Chunks.Add(new CircuitChunkKey{X=chunk.X,Z=chunk.Z});
if(!SendHost(MessageType.CircuitSnapshotRequest,request.ToByteArray()))
Warn("Circuit repair request could not be queued for "+chunk.ToString()+".");}
/// <summary>
/// Discards all partial and prevalidated snapshot state so only a newer full set can complete the
/// refresh. A resend happens only if no refresh was pending or the retry time has passed, which
/// throttles repeated calls.
/// </summary>
void BeginClientFullScopeSnapshotRefresh(long nowMs,string reason){
if(!(m_transport?.IsClient==true))return;
bool sendRequest=!m_clientFullScopeSnapshotPending||nowMs>=
m_nextClientFullScopeSnapshotRequestMs;
m_snapshotAssemblies.Clear();
m_clientPrevalidatedSnapshots.Clear();
m_clientFullScopeSnapshotApplied.Clear();
m_clientFullScopeSnapshotStep=int.MinValue;
// A rebuilt local clock reports its reset step. Require a newer authoritative
// full snapshot first, preventing a pre-reset frame with an accidentally
// matching step from being mistaken for the checkpoint completion marker.
m_clientFullScopeSnapshotMinimumStep=m_lastCircuitStep;
// With an empty scope there is nothing to snapshot, so the client waits for a scope instead.
if(m_clientCircuitScope.Count==0){
m_clientFullScopeSnapshotPending=false;
m_clientLatestFullSnapshots.Clear();
m_clientSimulationBlockReason="waiting-client-circuit-scope";
return;
}
m_clientFullScopeSnapshotPending=true;
m_nextClientFullScopeCheckMs=nowMs;
m_clientSimulationBlockReason="waiting-full-scope-snapshot:"+reason;
if(sendRequest)RequestClientFullScopeSnapshot(nowMs);}
void RequestClientFullScopeSnapshot(long nowMs){
if(!(m_transport?.IsClient==true)||!m_clientFullScopeSnapshotPending||
m_clientCircuitScope.Count==0)return;
// Full snapshots are requested only after the host has acknowledged the scope request; until then
// the refresh stays pending.
if(!m_clientScopeAcknowledged||!m_clientScopeRequested)return;
// The retry time is set before sending, so a failed send is also retried only after
// ClientFullScopeSnapshotRefreshMs.
m_nextClientFullScopeSnapshotRequestMs=nowMs+ClientFullScopeSnapshotRefreshMs;
CircuitSnapshotRequest request=new CircuitSnapshotRequest{Epoch=m_epoch,
RequestId=NextSnapshotId(),ReplaceScope=false};
// Orders chunks by X and then by Z so the request lists them in a fixed order whatever the set's
// order.
foreach(var chunk in m_clientCircuitScope.OrderBy(key=>key.X)
.ThenBy(key=>key.Z))
request.Chunks.Add(new CircuitChunkKey{X=chunk.X,Z=chunk.Z});
if(!SendHost(MessageType.CircuitSnapshotRequest,request.ToByteArray()))
Warn("Latest full circuit scope snapshot request could not be queued.");}
/// <summary>
/// Allows two pending snapshots per scope chunk, at least 16 and at most MaximumPendingSnapshots.
/// For example, a scope of 5 gives 16, and a scope of 40 gives 80 or the cap if that is lower.
/// </summary>
int PendingSnapshotLimit=>Math.Min(MaximumPendingSnapshots,Math.Max(16,m_clientCircuitScope.Count*2));
/// <summary>
/// Orders versions by timeline generation, then host step, then snapshot id. For example, (1, 50,
/// 9) is older than (2, 10, 1), and (2, 10, 1) is older than (2, 10, 3).
/// </summary>
static int CompareSnapshotVersion(SnapshotVersion left,SnapshotVersion right){
int timeline=left.TimelineGeneration.CompareTo(right.TimelineGeneration);
if(timeline!=0)return timeline;
int step=left.HostStep.CompareTo(right.HostStep);
return step!=0?step:left.SnapshotId.CompareTo(right.SnapshotId);}
bool IsOlderThanClientFullSnapshot(ChunkKey chunk,int timelineGeneration,int hostStep,
ulong snapshotId){
// A chunk with no recorded full snapshot is never older, so anything is accepted.
if(!m_clientLatestFullSnapshots.TryGetValue(chunk,out SnapshotVersion latest))
return false;
SnapshotVersion candidate=new SnapshotVersion{TimelineGeneration=timelineGeneration,
HostStep=hostStep,SnapshotId=snapshotId};
return CompareSnapshotVersion(candidate,latest)<0;}
/// <summary>
/// Only moves the recorded version forward. It then drops in-progress assemblies for the same chunk
/// that are older than the new version, excluding the snapshot being recorded.
/// </summary>
void RememberClientFullSnapshot(ChunkKey chunk,int timelineGeneration,int hostStep,
ulong snapshotId){
SnapshotVersion version=new SnapshotVersion{TimelineGeneration=timelineGeneration,
HostStep=hostStep,SnapshotId=snapshotId};
if(m_clientLatestFullSnapshots.TryGetValue(chunk,out SnapshotVersion current)&&
CompareSnapshotVersion(version,current)<=0)return;
m_clientLatestFullSnapshots[chunk]=version;
foreach(ulong stale in m_snapshotAssemblies.Values.Where(candidate=>
candidate.SnapshotId!=snapshotId&&candidate.ChunkX==chunk.X&&
candidate.ChunkZ==chunk.Z&&CompareSnapshotVersion(new SnapshotVersion{
TimelineGeneration=candidate.TimelineGeneration,
HostStep=candidate.HostStep,SnapshotId=candidate.SnapshotId},version)<0)
.Select(candidate=>candidate.SnapshotId).ToArray())
m_snapshotAssemblies.Remove(stale);}
/// <summary>
/// Collects complete full assemblies from the current timeline that are at or above the minimum
/// step, have terrain ready and lie in scope. It groups them by host step and keeps the highest
/// snapshot id per chunk. It returns the newest step that covers every scope chunk. For example,
/// with scope {A,B}, where step 12 has only A and step 10 has A and B, it returns step 10.
/// </summary>
bool TryGetClientFullScopeSnapshotSet(out SnapshotAssembly[]?assemblies,
out int hostStep,out string?waitReason){
assemblies=null;hostStep=0;
waitReason="no-common-full-snapshot-step";
if(m_clientCircuitScope.Count==0){
assemblies=Array.Empty<SnapshotAssembly>();
return true;}
Dictionary<int,Dictionary<ChunkKey,SnapshotAssembly>>candidates=new
Dictionary<int,Dictionary<ChunkKey,SnapshotAssembly>>();
foreach(SnapshotAssembly assembly in m_snapshotAssemblies.Values){
if(!assembly.Full||assembly.TimelineGeneration!=m_timelineGeneration||
assembly.HostStep<m_clientFullScopeSnapshotMinimumStep||
assembly.Parts.Count!=assembly.PartCount)continue;
if(m_transport.TerrainSequence<RequiredClientTerrainSequence(
assembly.RequiredTerrainSequence))continue;
ChunkKey key=new ChunkKey(assembly.ChunkX,assembly.ChunkZ);
if(!m_clientCircuitScope.Contains(key))continue;
if(!candidates.TryGetValue(assembly.HostStep,out
Dictionary<ChunkKey,SnapshotAssembly>byScope)){
byScope=new Dictionary<ChunkKey,SnapshotAssembly>();
candidates.Add(assembly.HostStep,byScope);}
if(!byScope.TryGetValue(key,out SnapshotAssembly existing)||
existing.SnapshotId<assembly.SnapshotId)
byScope[key]=assembly;}
foreach(var stepCandidate in candidates.OrderByDescending(item=>item.Key)){
// Keys are limited to scope chunks, so an equal count means every scope chunk is present and the
// lookup below cannot miss.
if(stepCandidate.Value.Count!=m_clientCircuitScope.Count)continue;
SnapshotAssembly[]set=new SnapshotAssembly[m_clientCircuitScope.Count];
int index=0;
foreach(ChunkKey key in m_clientCircuitScope)
set[index++]=stepCandidate.Value[key];
assemblies=set;
hostStep=stepCandidate.Key;
waitReason=null;
return true;}
return false;}
static bool IsSnapshotExpired(SnapshotAssembly assembly,long nowMs)=>
nowMs-assembly.CreatedMs>=SnapshotTimeoutMs;
/// <summary>
/// Throttled per chunk, each attempt rebuilds the whole client circuit state. Once the attempt
/// limit is reached, it only warns, and only when the wait reason differs from the last one warned.
/// </summary>
void TryClientElementRecovery(ChunkKey chunk,string waitReason,long nowMs){
if(!m_clientElementRecovery.TryGetValue(chunk,out
ElementRecoveryState recovery)){
recovery=new ElementRecoveryState();
m_clientElementRecovery.Add(chunk,recovery);}
if(nowMs<recovery.NextAttemptMs)return;
// The next attempt time is set before the exhaustion check, so exhausted chunks are also checked
// only once per interval.
recovery.NextAttemptMs=nowMs+ClientElementRecoveryIntervalMs;
if(recovery.Attempts>=ClientElementRecoveryMaxAttempts){
if(!string.Equals(m_lastWarnedElementNotReady,waitReason,
StringComparison.Ordinal)){
m_lastWarnedElementNotReady=waitReason;
m_clientElementRecoveryExhausted++;
Warn("Client circuit element is still absent after "+
recovery.Attempts+" recovery rebuilds: "+waitReason+
". Local terrain contents are valid, but the electric"+
" element table has still not created this element.");}
return;}
recovery.Attempts++;
m_clientElementRecoveryCount++;
m_world.ResetClientCircuitState();
m_lastWarnedElementNotReady=waitReason;
Warn("Client circuit element is absent (attempt "+recovery.Attempts+
"/"+5+"): "+waitReason+
"; rebuilt client circuit state and re-requested authoritative snapshots.");}
void RequestSnapshotRecovery(ChunkKey chunk,SnapshotAssembly assembly,string reason){
if(!m_clientCircuitScope.Contains(chunk))return;
RequestChunkSnapshot(chunk);
Warn("Circuit snapshot discarded after "+reason+" at "+chunk.ToString()+
" (required generation="+assembly.RequiredTopologyGeneration+
", local generation="+CurrentClientTopologyGeneration(chunk)+
"); requested an authoritative full snapshot.");}
/// <summary>
/// Ignores checkpoints from another epoch or timeline and those listing more than 512 chunks. At 32
/// stored steps, a new step evicts the first key in the collection's enumeration order. Replacing
/// an existing step evicts nothing.
/// </summary>
void QueueHashCheckpoint(CircuitHashCheckpoint checkpoint){
if(checkpoint==null||checkpoint.Epoch!=m_epoch||
checkpoint.Chunks.Count>512)return;
if(checkpoint.TimelineGeneration!=m_timelineGeneration)return;
if(m_clientHashCheckpoints.Count>=32&&
!m_clientHashCheckpoints.ContainsKey(checkpoint.HostCircuitStep)){
m_clientHashCheckpoints.Remove(m_clientHashCheckpoints.Keys.First());}
m_clientHashCheckpoints[checkpoint.HostCircuitStep]=checkpoint;
RefreshClientStepBarrier();}
/// <summary>
/// Computes how far the local client may step, and never sets the barrier below currentStep. Each
/// pending assembly and checkpoint limits it to its own step, and so does each committed or
/// cancelled event. An unresolved event limits it to two steps earlier. For example, at step 100 an
/// uncommitted event at 103 gives 101. A pending resume or an accelerated clock lifts the barrier
/// entirely.
/// </summary>
void RefreshClientStepBarrier(){
if(!(m_transport?.IsClient==true)||!m_clientClockInitialized||
!m_world.TryGetClock(out int currentStep,out _,out _,out _,out _)){
CircuitSimulationPauseSignal.ClearClientStepBarrier();
return;}
int barrier=int.MaxValue;
foreach(SnapshotAssembly assembly in m_snapshotAssemblies.Values){
if(assembly.TimelineGeneration==m_timelineGeneration)
barrier=Math.Min(barrier,Math.Max(currentStep,assembly.HostStep));}
foreach(int checkpointStep in m_clientHashCheckpoints.Keys)
barrier=Math.Min(barrier,Math.Max(currentStep,checkpointStep));
if(m_clientResumePending||m_clientClockAccelerated){
CircuitSimulationPauseSignal.SetClientStepBarrier(int.MaxValue);
return;}
foreach(CircuitEvent circuitEvent in m_deferredEvents){
if(circuitEvent.TimelineGeneration!=m_timelineGeneration)continue;
if(circuitEvent.Committed||circuitEvent.Cancelled){
barrier=Math.Min(barrier,Math.Max(currentStep,
circuitEvent.HostCircuitStep));
continue;}
int preparedBarrier=circuitEvent.HostCircuitStep-2;
barrier=Math.Min(barrier,Math.Max(currentStep,preparedBarrier));}
CircuitSimulationPauseSignal.SetClientStepBarrier(barrier);}
bool BeforeClientCircuitStep(int currentStep){
// Saturates at int.MaxValue so the target step cannot overflow.
int targetStep=currentStep==int.MaxValue?int.MaxValue:currentStep+1;
if(!HasClientCircuitBoundaryWork(currentStep,targetStep))return true;
ProcessReadyClientCircuitBoundary(currentStep);
// If boundary processing left the target at or below the current step, this step is held.
if(CircuitSimulationPauseSignal.ClientSimulationTargetStep<=currentStep)
return false;
return ProcessClientCircuitEventsForStep(targetStep);}
/// <summary>
/// Works in three passes. The first removes cancelled events and those whose chunk topology has
/// moved past them. The second checks that every remaining event for the target step is committed,
/// has no earlier snapshot still pending and is ready; any failure holds the step before anything
/// is applied. The third applies the events in list order and removes each one once it succeeds.
/// </summary>
bool ProcessClientCircuitEventsForStep(int targetStep){
// Iterates backwards so RemoveAt does not shift entries that are still to be visited.
for(int i=m_deferredEvents.Count-1;i>=0;i--){
CircuitEvent circuitEvent=m_deferredEvents[i];
if(circuitEvent.HostCircuitStep!=targetStep||
(!circuitEvent.Committed&&!circuitEvent.Cancelled))continue;
if(circuitEvent.Cancelled){
RejectCancelledOperation(circuitEvent);
m_deferredEvents.RemoveAt(i);
continue;}
// Shifting by 4 maps a cell coordinate to its 16-wide chunk. The arithmetic shift rounds negatives
// down, so -1 maps to chunk -1.
ChunkKey retained=new ChunkKey(circuitEvent.X>>4,circuitEvent.Z>>4);
if(CurrentClientTopologyGeneration(retained)>
circuitEvent.RequiredTopologyGeneration){
m_deferredEvents.RemoveAt(i);
HandleSupersededCircuitEvent(circuitEvent);}}
int matchingEvents=0;
foreach(CircuitEvent circuitEvent in m_deferredEvents){
if(circuitEvent.HostCircuitStep==targetStep)matchingEvents++;}
// No event at the target step means nothing blocks this step.
if(matchingEvents==0){
return true;}
for(int i=0;i<m_deferredEvents.Count;i++){
CircuitEvent circuitEvent=m_deferredEvents[i];
if(circuitEvent.HostCircuitStep!=targetStep||circuitEvent.Cancelled)continue;
if(!circuitEvent.Committed||circuitEvent.CommittedEventSequence==0)
return false;
ChunkKey circuitEventChunk=new ChunkKey(circuitEvent.X>>4,circuitEvent.Z>>4);
// Holds the step while a snapshot at step target-1 or earlier is still recorded for the event's
// chunk.
if(HasSnapshotForChunkAtOrBefore(circuitEventChunk,targetStep-1))
return false;
if(!IsClientEventReady(circuitEvent,circuitEventChunk))return false;}
for(int i=0;i<m_deferredEvents.Count;)
{
CircuitEvent circuitEvent=m_deferredEvents[i];
if(circuitEvent.HostCircuitStep!=targetStep||
(!circuitEvent.Committed&&!circuitEvent.Cancelled))
{
i++;
continue;
}
if(!ApplyClientEvent(circuitEvent))return false;
m_deferredEvents.RemoveAt(i);
}
return true;}
/// <summary>
/// Requires the current timeline and enough terrain sequence. If local topology lags, it forces a
/// scope refresh and marks the chunk dirty once, since HashSet.Add is true only the first time.
/// Only an exact topology match counts as ready.
/// </summary>
bool IsClientEventReady(CircuitEvent circuitEvent,ChunkKey chunk){
if(circuitEvent.TimelineGeneration!=m_timelineGeneration||
m_transport.TerrainSequence<RequiredClientTerrainSequence(
circuitEvent.RequiredTerrainSequence)) return false;
long localTopology=CurrentClientTopologyGeneration(chunk);
if(localTopology<circuitEvent.RequiredTopologyGeneration){
m_clientScopeRequested=false;
m_nextClientScopeRefreshMs=0;
if(m_clientEventTopologyResyncRequests.Add(chunk))
m_world.MarkClientCircuitTopologyDirty(chunk);
return false;}
return localTopology==circuitEvent.RequiredTopologyGeneration;}
void HandleSupersededCircuitEvent(CircuitEvent circuitEvent){
ChunkKey chunk=new ChunkKey(circuitEvent.X>>4,circuitEvent.Z>>4);
// Only operations this client started have a pending entry and a prediction to roll back.
if((int)circuitEvent.OriginClientId==m_transport.LocalClientId&&
circuitEvent.RequestId!=0)
{
ulong requestId=circuitEvent.RequestId;
// Falls back to the current local cell value, or null when the cell cannot be read.
int? fallback=m_world.TryGetCellValue(circuitEvent.X,circuitEvent.Y,
circuitEvent.Z,out int localValue)?localValue:(int?)null;
m_pendingOperations.Remove(requestId);
m_presentation.RejectPresentation((long)requestId,fallback);
}
// Forgets the applied boundary so the requested snapshot rebuilds the chunk from authoritative
// state.
m_clientChunkBoundaries.Remove(chunk);
RequestChunkSnapshot(chunk);}
void RejectCancelledOperation(CircuitEvent circuitEvent){
if((int)circuitEvent.OriginClientId!=m_transport.LocalClientId||
circuitEvent.RequestId==0)return;
int? fallback=
m_world.TryGetCellValue(circuitEvent.X,circuitEvent.Y,circuitEvent.Z,
out int localValue)
?localValue
:(int?)null;
ulong requestId=circuitEvent.RequestId;
m_pendingOperations.Remove(requestId);
m_presentation.RejectPresentation((long)requestId,fallback);}
bool ApplyClientEvent(CircuitEvent circuitEvent){
// Returns false without changes while the sync world is unavailable, so the event stays deferred.
if(!IsSyncWorldReady(out string unavailableReason))return false;
ChunkKey chunk=new ChunkKey(circuitEvent.X>>4,circuitEvent.Z>>4);
if(circuitEvent.Cancelled){
RejectCancelledOperation(circuitEvent);
return true;}
if(!circuitEvent.Committed||circuitEvent.CommittedEventSequence==0)
return false;
if(!IsClientEventReady(circuitEvent,chunk))return false;
// The authoritative cell is presented before the world operation. If the operation fails, a chunk
// snapshot is requested instead of rolling the cell back.
m_presentation.ApplyAuthoritativeCell(circuitEvent.X,circuitEvent.Y,circuitEvent.Z,
unchecked((int)circuitEvent.MountingFace),unchecked((int)circuitEvent.Value));
if(!m_world.ApplyOperationEvent(circuitEvent,out string failure)){
Warn("Circuit operation event failed at target step "+circuitEvent.HostCircuitStep+
": "+failure+"; requested an authoritative chunk snapshot.");
m_clientChunkBoundaries.Remove(chunk);
RequestChunkSnapshot(chunk);
return false;}
m_clientEventTopologyResyncRequests.Remove(chunk);
// IsNewerEventSequence does the comparison on uint values, and the unchecked casts keep the same
// bits between int and uint.
if(IsNewerEventSequence(circuitEvent.CommittedEventSequence,
unchecked((uint)m_clientLastCommittedEventSequence))){
m_clientLastCommittedEventSequence=
unchecked((int)circuitEvent.CommittedEventSequence);}
if((int)circuitEvent.OriginClientId==m_transport.LocalClientId&&
circuitEvent.RequestId!=0)
{
ulong requestId=circuitEvent.RequestId;
m_pendingOperations.Remove(requestId);
m_presentation.ResolvePresentation((long)requestId,
unchecked((int)circuitEvent.Value));
}
// Records the step, sequences and generations that the chunk was last brought to by an event.
m_clientChunkBoundaries[chunk]=new AppliedBoundary(circuitEvent.HostCircuitStep,
circuitEvent.RequiredTerrainSequence,circuitEvent.RequiredTopologyGeneration,
unchecked((int)circuitEvent.CommittedEventSequence),
circuitEvent.TimelineGeneration);
return true;}
void AdvanceClientCommittedEventSequence(ChunkKey chunk,uint sequence){
// The first sequence seen for a chunk is stored as it is; after that, only newer sequences replace
// it.
if(!m_clientChunkCommittedEventSequences.TryGetValue(chunk,out uint current)||
IsNewerEventSequence(sequence,current)){
m_clientChunkCommittedEventSequences[chunk]=sequence;}}
}
}
