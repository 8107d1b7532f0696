/*
 * Copies chunk cells into pooled arrays on the calling thread, then computes digests of those
 * copies on thread-pool tasks and collects the results in a concurrent queue. Two semaphores cap
 * how many top-layer jobs and how many full jobs run at once. A submit that finds no free slot
 * returns false at once instead of waiting. Each accepted job owns its rented arrays until its
 * worker returns them and releases the slot in a finally block. The caller polls DrainCompleted
 * for successes and failures, each tagged with the key, generation and kind it was submitted with.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
namespace LanriZo.Terrain;
/// <summary>客户端区块实时校验的池化容器。</summary>
public sealed class ChunkDigestPool : IDisposable
{
    /// <summary>
    /// Counts below 1 are raised to 1, so each kind of job can always run at least once at a time.
    /// </summary>
    public ChunkDigestPool(int topSlots = 20, int fullSlots = 4)
    {
        m_topSlots=new SemaphoreSlim(Math.Max(1,topSlots),Math.Max(1,topSlots));
        m_fullSlots=new SemaphoreSlim(Math.Max(1,fullSlots),Math.Max(1,fullSlots));
    }
    public bool TrySubmitTopLayer(ChunkKey key,int generation,int[] cells,int[] shafts,DigestWorkKind kind,uint purpose=0)
    {
        if(m_disposed) throw new ObjectDisposedException(nameof(ChunkDigestPool));
        if(cells==null) throw new ArgumentNullException(nameof(cells));
        if(shafts==null) throw new ArgumentNullException(nameof(shafts));
        // Wait(0) takes a slot without blocking; when every top-layer slot is busy, nothing is
        // copied and the submit is declined.
        if(!m_topSlots.Wait(0)) return false;
        // Rented arrays may be longer than 256 entries; only the first 256 are used, one per
        // column.
        int[] heights=ArrayPool<int>.Shared.Rent(256);
        int[] values=ArrayPool<int>.Shared.Rent(256);
        try
        {
            for(int x=0;x<16;x++)
                for(int z=0;z<16;z++)
                {
                    // The low byte of a shaft entry is the column height. The cell index puts y
                    // fastest, then x times 256, then z times 4096: x=1, z=2, height 10 reads
                    // cells[8458].
                    int column=x+z*16;int height=shafts[column]&0xff;
                    heights[column]=height;values[column]=cells[height+x*256+z*256*16];
                }
            // Nulling the locals hands the arrays to the worker, so the catch block returns only
            // arrays that were never captured.
            int[] capturedHeights=heights;heights=null;
            int[] capturedValues=values;values=null;
            Task.Run(()=>ComputeTopLayer(key,generation,kind,capturedHeights,capturedValues,purpose));
            return true;
        }catch
        {
            if(heights!=null)ArrayPool<int>.Shared.Return(heights);
            if(values!=null)ArrayPool<int>.Shared.Return(values);
            // Gives back the slot taken above; otherwise a failed submit would permanently shrink
            // the pool.
            m_topSlots.Release();
            throw;
        }
    }
    public bool TrySubmitFull(ChunkKey key,int generation,int[] cells,DigestWorkKind kind)
    {
        if(m_disposed) throw new ObjectDisposedException(nameof(ChunkDigestPool));
        if(cells==null) throw new ArgumentNullException(nameof(cells));
        if(!m_fullSlots.Wait(0)) return false;
        int[] held=ArrayPool<int>.Shared.Rent(65536);
        try
        {
            // Copies exactly 65536 cells (16×16×256), so a shorter cells array throws here and the
            // catch releases the slot.
            Array.Copy(cells,held,65536);
            int[] captured=held;held=null;
            Task.Run(()=>ComputeFull(key,generation,kind,captured));
            return true;
        }catch
        {
            if(held!=null)ArrayPool<int>.Shared.Return(held);
            m_fullSlots.Release();
            throw;
        }
    }
    public bool TrySubmitFull(ChunkKey key,int generation,ChunkPackedValueSource source,DigestWorkKind kind)
    {
        if(m_disposed) throw new ObjectDisposedException(nameof(ChunkDigestPool));
        if(source==null) throw new ArgumentNullException(nameof(source));
        if(!m_fullSlots.Wait(0)) return false;
        int[] held=ArrayPool<int>.Shared.Rent(65536);
        try
        {
            // Calls the delegate once per packed index on the submitting thread, so the snapshot
            // is complete before the task starts.
            for(int index=0;index<65536;index++) held[index]=source(index);
            int[] captured=held;held=null;
            Task.Run(()=>ComputeFull(key,generation,kind,captured));
            return true;
        }catch
        {
            if(held!=null)ArrayPool<int>.Shared.Return(held);
            m_fullSlots.Release();
            throw;
        }
    }
    public int DrainCompleted(ICollection<DigestWorkResult> target,int maximum)
    {
        if(target==null) throw new ArgumentNullException(nameof(target));
        int count=0;
        // A negative maximum is treated as zero and drains nothing.
        while(count<Math.Max(0,maximum)&&m_completed.TryDequeue(out DigestWorkResult result))
        {
            target.Add(result);count++;
        }
        return count;
    }
    void ComputeTopLayer(ChunkKey key,int generation,DigestWorkKind kind,int[] heights,int[] values,uint purpose)
    {
        try
        {
            var digest=new ChunkDigest();digest.ComputeTopLayerSnapshot(heights,values);
            m_completed.Enqueue(new DigestWorkResult(key,generation,kind,0,digest.TopHeightHash,digest.TopBlockHash,null,purpose));
        }catch(Exception e){
            // A failure still enqueues a result, with zero hashes and the exception type and
            // message, so every accepted submission produces an answer.
            m_completed.Enqueue(new DigestWorkResult(key,generation,kind,0,0,0,e.GetType().Name+": "+e.Message,purpose));
        }finally{
            ArrayPool<int>.Shared.Return(heights);ArrayPool<int>.Shared.Return(values);m_topSlots.Release();
        }
    }
    void ComputeFull(ChunkKey key,int generation,DigestWorkKind kind,int[] snapshot)
    {
        try
        {
            var digest=new ChunkDigest();digest.ComputePacked(snapshot);
            m_completed.Enqueue(new DigestWorkResult(key,generation,kind,digest.Value,0,0,null,0));
        }catch(Exception e){
            m_completed.Enqueue(new DigestWorkResult(key,generation,kind,0,0,0,e.GetType().Name+": "+e.Message,0));
        }finally
        {
            ArrayPool<int>.Shared.Return(snapshot);m_fullSlots.Release();
        }
    }
    /// <summary>
    /// Only sets the flag that makes later submits throw; jobs already running still finish and
    /// enqueue their results.
    /// </summary>
    public void Dispose(){m_disposed=true;}
    readonly ConcurrentQueue<DigestWorkResult> m_completed=new();
    readonly SemaphoreSlim m_topSlots;
    readonly SemaphoreSlim m_fullSlots;
    bool m_disposed;
}
