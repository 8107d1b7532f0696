/*
 * Tracks, frame by frame, which chunks are in memory, which have valid content, and which belong
 * to the reported wire set. The caller brackets each frame with BeginFrame and EndFrame and calls
 * Observe for every chunk present. A chunk not observed between them is freed in EndFrame. A chunk
 * that stays without valid content is timed from when it was first seen. Past the grace period it
 * leaves the wire set and counts as stalled under a reason until it becomes resident or is freed.
 * Changes holds only the current frame's events, while stall records pile up until
 * TakeNewlyStalled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
namespace LanriZo.Terrain;
public static class ChunkStallReasonNames
{
    /// <summary>
    /// Indexed by the numeric value of ChunkStallReason; its length also sizes the tracker's stall
    /// counters.
    /// </summary>
    static readonly string[] s_names={"none","serializer","contents","no-update-location","locations-unknown"};
    public static string Of(ChunkStallReason reason)
    {
        int index=(int)reason;
        // Out-of-range reasons read as "none" instead of throwing.
        if(index<0||index>=s_names.Length)return "none";
        return s_names[index];
    }
    public static int Count=>s_names.Length;
}
public readonly struct ChunkResidencyChange
{
    public ChunkResidencyChange(ChunkKey key,ChunkResidencyEvent what,ChunkStallReason reason,ChunkContentStage stage,long ageMs){Key=key;Event=what;Reason=reason;Stage=stage;AgeMs=ageMs;}
    public ChunkKey Key{get;}
    public ChunkResidencyEvent Event{get;}
    public ChunkStallReason Reason{get;}
    public ChunkContentStage Stage{get;}
    public long AgeMs{get;}
}
public readonly struct ChunkStallRecord
{
    public ChunkStallRecord(ChunkKey key,ChunkStallReason reason,ChunkContentStage stage,long ageMs){Key=key;Reason=reason;Stage=stage;AgeMs=ageMs;}
    public ChunkKey Key{get;}
    public ChunkStallReason Reason{get;}
    public ChunkContentStage Stage{get;}
    public long AgeMs{get;}
}
public sealed class ChunkResidencyTracker
{
    public const int DefaultGraceMs=30000;
    readonly int m_graceMs;
    /// <summary>
    /// Set by BeginFrame and used as the clock for every age computed during that frame.
    /// </summary>
    long m_nowMs;
    /// <summary>
    /// Holds chunks observed at least once and not yet freed. m_seen holds those observed this
    /// frame, and the difference is what EndFrame frees.
    /// </summary>
    readonly HashSet<ChunkKey> m_memory=new();
    readonly HashSet<ChunkKey> m_resident=new();
    readonly HashSet<ChunkKey> m_wire=new();
    readonly HashSet<ChunkKey> m_seen=new();
    /// <summary>
    /// Holds one entry per remembered chunk that lacks valid content. The entry stores when it was
    /// first seen that way, its reason, and whether it has left the wire set.
    /// </summary>
    readonly Dictionary<ChunkKey,NotReady> m_notReady=new();
    readonly List<ChunkResidencyChange> m_changes=new(512);
    readonly List<ChunkStallRecord> m_newlyStalled=new(64);
    /// <summary>
    /// Counts current exclusions per reason and is decremented on restore or free; m_stalledTotal
    /// only grows until Reset.
    /// </summary>
    readonly long[] m_stalledNow=new long[ChunkStallReasonNames.Count];
    readonly long[] m_stalledTotal=new long[ChunkStallReasonNames.Count];
    readonly List<ChunkKey> m_gone=new(64);
    /// <summary>
    /// A negative grace is clamped to 0, which excludes a not-ready chunk on its first observation.
    /// </summary>
    public ChunkResidencyTracker(int graceMs=DefaultGraceMs)=>m_graceMs=graceMs<0?0:graceMs;
    public int GraceMs=>m_graceMs;
    public int MemoryCount=>m_memory.Count;
    public int ResidentCount=>m_resident.Count;
    public int MemoryNotResident=>m_notReady.Count;
    public int WireCount=>m_wire.Count;
    public int WireExcludedCount
    {
        get
        {
            int excluded=0;
            foreach(KeyValuePair<ChunkKey,NotReady> entry in m_notReady)
                if(entry.Value.WireExcluded)excluded++;
            return excluded;
        }
    }
    public long MemoryNotResidentPeak{get;private set;}
    public long ResidentFinalized{get;private set;}
    public long ResidentLost{get;private set;}
    public long FreedTotal{get;private set;}
    public long NotResidentSeen{get;private set;}
    public long WireExcludedTotal{get;private set;}
    public long WireRestoredTotal{get;private set;}
    public long ContentGenStalled(ChunkStallReason reason)
    {
        int index=(int)reason;
        if(index<0||index>=m_stalledTotal.Length)return 0;
        return m_stalledTotal[index];
    }
    public long ContentGenStalledNow(ChunkStallReason reason)
    {
        int index=(int)reason;
        if(index<0||index>=m_stalledNow.Length)return 0;
        return m_stalledNow[index];
    }
    public long ContentGenStalledNowTotal
    {
        get
        {
            long total=0;
            for(int index=0;index<m_stalledNow.Length;index++)total+=m_stalledNow[index];
            return total;
        }
    }
    public IEnumerable<ChunkKey> ResidentChunks=>m_resident;
    public IEnumerable<ChunkKey> WireChunks=>m_wire;
    public IReadOnlyList<ChunkResidencyChange> Changes=>m_changes;
    public void BeginFrame(long nowMs){m_nowMs=nowMs;m_seen.Clear();m_changes.Clear();}
    public void Observe(ChunkKey key,ChunkContentStage stage,bool? coveredByUpdateLocation)
    {
        m_seen.Add(key);
        if(m_memory.Add(key))m_changes.Add(new ChunkResidencyChange(key,ChunkResidencyEvent.Allocated,ChunkStallReason.None,stage,0));
        // Puts the chunk back into the wire set every frame unless its pending entry has already
        // excluded it.
        if(!m_notReady.TryGetValue(key,out NotReady existing)||!existing.WireExcluded)m_wire.Add(key);
        if(stage==ChunkContentStage.ContentValid)
        {
            // An already-resident chunk needs no further work, so repeated valid observations emit
            // no events.
            if(!m_resident.Add(key))return;
            ResidentFinalized++;
            m_changes.Add(new ChunkResidencyChange(key,ChunkResidencyEvent.BecameResident,ChunkStallReason.None,stage,0));
            if(m_notReady.TryGetValue(key,out NotReady pending))
            {
                m_notReady.Remove(key);
                if(pending.WireExcluded)
                {
                    int index=(int)pending.Reason;
                    // Decrements the current count for the reason the chunk was counted under; the
                    // lifetime total is left unchanged.
                    if(index>=0&&index<m_stalledNow.Length&&m_stalledNow[index]>0)m_stalledNow[index]--;
                    m_wire.Add(key);
                    WireRestoredTotal++;
                    m_changes.Add(new ChunkResidencyChange(key,ChunkResidencyEvent.WireRestored,pending.Reason,stage,m_nowMs-pending.FirstMs));
                }
            }
            return;
        }
        if(m_resident.Remove(key))
        {
            ResidentLost++;
            m_changes.Add(new ChunkResidencyChange(key,ChunkResidencyEvent.BecameNotResident,ChunkStallReason.None,stage,0));
        }
        ChunkStallReason reason=Classify(stage,coveredByUpdateLocation);
        if(!m_notReady.TryGetValue(key,out NotReady entry))
        {
            // Starts the timer for a chunk newly seen without valid content. The peak counts this
            // entry before it is stored, hence Count+1.
            entry=new NotReady{FirstMs=m_nowMs,Reason=reason};
            NotResidentSeen++;
            if(m_notReady.Count+1>MemoryNotResidentPeak)MemoryNotResidentPeak=m_notReady.Count+1;
        }
        else if(entry.Reason!=reason&&!entry.WireExcluded)entry.Reason=reason;
        long age=m_nowMs-entry.FirstMs;
        // A clock that moves backwards gives age 0 rather than a negative age.
        if(age<0)age=0;
        // With the default 30000 ms, a chunk first seen not ready at 1000 ms is excluded on its
        // first observation at or after 31000 ms.
        if(!entry.WireExcluded&&age>=m_graceMs)
        {
            entry.WireExcluded=true;
            m_wire.Remove(key);
            WireExcludedTotal++;
            // Here reason equals entry.Reason, since a non-excluded entry was just given the
            // current reason.
            int index=(int)reason;
            if(index>=0&&index<m_stalledNow.Length){m_stalledNow[index]++;m_stalledTotal[index]++;}
            m_changes.Add(new ChunkResidencyChange(key,ChunkResidencyEvent.WireExcluded,reason,stage,age));
            m_newlyStalled.Add(new ChunkStallRecord(key,reason,stage,age));
        }
        // NotReady is a struct, so the modified copy must be written back to the dictionary.
        m_notReady[key]=entry;
    }
    public void EndFrame()
    {
        if(m_memory.Count==0)return;
        m_gone.Clear();
        // Missing keys are gathered first because m_memory cannot be modified while it is being
        // enumerated.
        foreach(ChunkKey key in m_memory)
            if(!m_seen.Contains(key))m_gone.Add(key);
        for(int index=0;index<m_gone.Count;index++)
        {
            ChunkKey key=m_gone[index];
            m_memory.Remove(key);
            m_wire.Remove(key);
            if(m_resident.Remove(key))
            {
                ResidentLost++;
                m_changes.Add(new ChunkResidencyChange(key,ChunkResidencyEvent.BecameNotResident,ChunkStallReason.None,ChunkContentStage.NotLoaded,0));
            }
            if(m_notReady.TryGetValue(key,out NotReady pending))
            {
                m_notReady.Remove(key);
                if(pending.WireExcluded)
                {
                    int reasonIndex=(int)pending.Reason;
                    if(reasonIndex>=0&&reasonIndex<m_stalledNow.Length&&m_stalledNow[reasonIndex]>0)m_stalledNow[reasonIndex]--;
                }
            }
            FreedTotal++;
            m_changes.Add(new ChunkResidencyChange(key,ChunkResidencyEvent.Freed,ChunkStallReason.None,ChunkContentStage.NotLoaded,0));
        }
    }
    public int TakeNewlyStalled(List<ChunkStallRecord> buffer)
    {
        // A null buffer returns 0 and keeps the pending records for a later call.
        if(buffer==null||m_newlyStalled.Count==0)return 0;
        int taken=0;
        for(int index=0;index<m_newlyStalled.Count;index++){buffer.Add(m_newlyStalled[index]);taken++;}
        m_newlyStalled.Clear();
        return taken;
    }
    public string Describe()
    {
        var text=new StringBuilder(192);
        text.Append("内存 ").Append(MemoryCount.ToString(CultureInfo.InvariantCulture));
        text.Append(" · 常驻 ").Append(ResidentCount.ToString(CultureInfo.InvariantCulture));
        text.Append(" · 上报集合 ").Append(WireCount.ToString(CultureInfo.InvariantCulture));
        text.Append(" · memoryNotResident ").Append(MemoryNotResident.ToString(CultureInfo.InvariantCulture));
        text.Append("（峰值 ").Append(MemoryNotResidentPeak.ToString(CultureInfo.InvariantCulture)).Append('）');
        text.Append(" · residentFinalized ").Append(ResidentFinalized.ToString(CultureInfo.InvariantCulture));
        text.Append(" · contentGenStalled ").Append(ContentGenStalledNowTotal.ToString(CultureInfo.InvariantCulture));
        text.Append('（');
        bool any=false;
        // Starts at 1 to skip "none". Lists only reasons with a nonzero current or total count,
        // formatted as name now/total, for example "contents 2/5".
        for(int index=1;index<ChunkStallReasonNames.Count;index++)
        {
            ChunkStallReason reason=(ChunkStallReason)index;
            long now=ContentGenStalledNow(reason);
            long total=ContentGenStalled(reason);
            if(now==0&&total==0)continue;
            if(any)text.Append('/');
            any=true;
            text.Append(ChunkStallReasonNames.Of(reason));
            text.Append(' ').Append(now.ToString(CultureInfo.InvariantCulture));
            text.Append('/').Append(total.ToString(CultureInfo.InvariantCulture));
        }
        if(!any)text.Append("none");
        text.Append("）· 超时不上报 ").Append(WireExcludedTotal.ToString(CultureInfo.InvariantCulture));
        text.Append(" · 恢复 ").Append(WireRestoredTotal.ToString(CultureInfo.InvariantCulture));
        return text.ToString();
    }
    public void Reset()
    {
        // Clears every set, list and counter but keeps the grace period.
        m_memory.Clear();m_resident.Clear();m_wire.Clear();m_seen.Clear();m_notReady.Clear();m_changes.Clear();m_newlyStalled.Clear();m_gone.Clear();
        Array.Clear(m_stalledNow,0,m_stalledNow.Length);
        Array.Clear(m_stalledTotal,0,m_stalledTotal.Length);
        MemoryNotResidentPeak=0;ResidentFinalized=0;ResidentLost=0;FreedTotal=0;NotResidentSeen=0;WireExcludedTotal=0;WireRestoredTotal=0;
    }
    /// <summary>
    /// An explicit false wins first, unknown coverage comes next, and only covered chunks are split
    /// by stage. A loaded chunk is Contents; a NotLoaded chunk is Serializer.
    /// </summary>
    static ChunkStallReason Classify(ChunkContentStage stage,bool? coveredByUpdateLocation)
    {
        if(coveredByUpdateLocation==false)return ChunkStallReason.NoUpdateLocation;
        if(!coveredByUpdateLocation.HasValue)return ChunkStallReason.LocationsUnknown;
        if(stage!=ChunkContentStage.NotLoaded)return ChunkStallReason.Contents;
        return ChunkStallReason.Serializer;
    }
    struct NotReady
    {
        public long FirstMs;
        public ChunkStallReason Reason;
        public bool WireExcluded;
    }
}
