/*
 * Runs a per-chunk state machine that compares client digests with host hashes. A Begin call moves
 * a chunk to Verifying and returns a DigestEntry carrying the client hash. The host's answer then
 * arrives through OnVerdict or OnNotReady. Resync or data application marks the chunk Fresh and
 * records the host hash as confirmed. Each not-ready answer adds a retry, and once the count
 * passes MaxRetries both normal and resync-confirm starts are refused. That lasts until a success,
 * an unload or Clear.
 */
using System;
using System.Collections.Generic;
namespace LanriZo.Terrain;
public readonly struct DigestEntry
{
    public DigestEntry(ChunkKey key,uint hash,uint purpose=0){Key=key;Hash=hash;Purpose=purpose;}
    public ChunkKey Key{get;}
    public uint Hash{get;}
    public uint Purpose{get;}
}
public sealed class ChunkLoadVerifier
{
    readonly Dictionary<ChunkKey,ChunkFreshness> m_states=new();
    readonly Dictionary<ChunkKey,uint> m_confirmedHashes=new();
    readonly Dictionary<ChunkKey,int> m_retries=new();
    public int MaxRetries{get;set;}=5;
    public int TrackedChunks=>m_states.Count;
    /// <summary>
    /// Counts only tracked chunks; keys never seen read as Unverified through StateOf but are not
    /// counted here.
    /// </summary>
    public int PendingChunks
    {
        get
        {
            int pending=0;
            foreach(KeyValuePair<ChunkKey,ChunkFreshness> state in m_states)
                if(state.Value==ChunkFreshness.Verifying||state.Value==ChunkFreshness.Unverified) pending++;
            return pending;
        }
    }
    public int VerifiedCount{get;private set;}
    public int ResyncedCount{get;private set;}
    public int NotReadyCount{get;private set;}
    public int AbandonedCount{get;private set;}
    public int MatchWithoutPayloadCount{get;private set;}
    /// <summary>
    /// Untracked keys read as Unverified, so a new chunk can begin verification without being
    /// registered first.
    /// </summary>
    public ChunkFreshness StateOf(ChunkKey key)=>m_states.TryGetValue(key,out ChunkFreshness state)?state:ChunkFreshness.Unverified;
    public bool IsFresh(ChunkKey key)=>StateOf(key)==ChunkFreshness.Fresh;
    public uint ConfirmedHash(ChunkKey key)=>m_confirmedHashes.TryGetValue(key,out uint hash)?hash:0u;
    public bool WouldBeginVerify(ChunkKey key)
    {
        ChunkFreshness s=StateOf(key);
        if(s==ChunkFreshness.Fresh||s==ChunkFreshness.Verifying)return false;
        // With MaxRetries 5, a chunk may still begin after five retries; the sixth retry makes the
        // count 6 and blocks it.
        if(m_retries.TryGetValue(key,out int retry)&&retry>MaxRetries)return false;
        return true;
    }
    public bool TryBeginVerify(ChunkKey key,uint clientHash,out DigestEntry entry)
    {
        entry=default;
        if(!WouldBeginVerify(key))
        {
            ChunkFreshness s=StateOf(key);
            // Only refusals caused by the retry limit count as abandoned; a chunk that is already
            // Fresh or Verifying is simply skipped.
            if(s!=ChunkFreshness.Fresh&&s!=ChunkFreshness.Verifying)AbandonedCount++;
            return false;
        }
        m_states[key]=ChunkFreshness.Verifying;
        entry=new DigestEntry(key,clientHash);
        return true;
    }
    public bool TryBeginReverify(ChunkKey key,uint clientHash,out DigestEntry entry)
    {
        entry=default;
        ChunkFreshness current=StateOf(key);
        // Unlike TryBeginVerify, this starts from Fresh and ignores the retry limit. It will not
        // restart a chunk that is Verifying or Stale.
        if(current==ChunkFreshness.Verifying||current==ChunkFreshness.Stale) return false;
        m_states[key]=ChunkFreshness.Verifying;
        entry=new DigestEntry(key,clientHash);
        return true;
    }
    public bool TryBeginResyncConfirm(ChunkKey key,uint clientHash,out DigestEntry entry)
    {
        entry=default;
        // Allows starting from Stale or Fresh, so a chunk can be confirmed again after a resync,
        // while still honouring the retry limit.
        if(StateOf(key)==ChunkFreshness.Verifying)return false;
        if(m_retries.TryGetValue(key,out int retry)&&retry>MaxRetries)return false;
        m_states[key]=ChunkFreshness.Verifying;
        entry=new DigestEntry(key,clientHash);
        return true;
    }
    public void ForceUnverified(ChunkKey key)=>m_states[key]=ChunkFreshness.Unverified;
    public static DigestVerdict Compare(uint clientHash,uint hostHash,bool hostHasContents)
    {
        // When the host reports no contents, the hashes are not compared at all.
        if(hostHasContents)return clientHash==hostHash?DigestVerdict.Match:DigestVerdict.Mismatch;
        return DigestVerdict.NotReady;
    }
    public void OnVerdict(ChunkKey key,in DigestEntry entry,uint hostHash)
    {
        DigestVerdict verdict=Compare(entry.Hash,hostHash,true);
        switch(verdict)
        {
            case DigestVerdict.Match:
                m_states[key]=ChunkFreshness.Fresh;m_confirmedHashes[key]=hostHash;m_retries.Remove(key);
                VerifiedCount++;MatchWithoutPayloadCount++;break;
            case DigestVerdict.Mismatch:
                // The chunk stays Stale, which blocks TryBeginReverify until a resync or data
                // application marks it Fresh.
                m_states[key]=ChunkFreshness.Stale;ResyncedCount++;break;
            default:Retry(key);break;
        }
    }
    public void OnNotReady(ChunkKey key){NotReadyCount++;Retry(key);}
    /// <summary>
    /// The retry count carries over between attempts. It is cleared only by a match, a resync, a
    /// data application, an unload or Clear.
    /// </summary>
    void Retry(ChunkKey key){m_retries.TryGetValue(key,out int retry);m_retries[key]=retry+1;m_states[key]=ChunkFreshness.Unverified;}
    public void OnResyncApplied(ChunkKey key,uint hostHash){m_states[key]=ChunkFreshness.Fresh;m_confirmedHashes[key]=hostHash;m_retries.Remove(key);}
    public void OnDataApplied(ChunkKey key,uint hostHash){m_states[key]=ChunkFreshness.Fresh;m_confirmedHashes[key]=hostHash;m_retries.Remove(key);}
    public void OnChunkUnloaded(ChunkKey key){m_states.Remove(key);m_confirmedHashes.Remove(key);m_retries.Remove(key);}
    public void Clear(){m_states.Clear();m_confirmedHashes.Clear();m_retries.Clear();}
    public List<DigestEntry> TakePendingBatch(int maxEntries)
    {
        // A negative maxEntries gives the List a negative capacity, which throws.
        var result=new List<DigestEntry>(Math.Min(maxEntries,m_states.Count));
        foreach(KeyValuePair<ChunkKey,ChunkFreshness> state in m_states)
        {
            if(result.Count>=maxEntries)break;
            // Collects the first maxEntries Verifying chunks in dictionary enumeration order, each
            // with hash 0.
            if(state.Value==ChunkFreshness.Verifying)result.Add(new DigestEntry(state.Key,0));
        }
        return result;
    }
}
