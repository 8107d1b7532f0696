/*
 * Sizes digest batches: message count, total bytes, chunks in a square window, and the chance of
 * any false hash match.
 */
using System;
namespace LanriZo.Terrain;
public static class DigestBatching
{
    public const int BytesPerEntry=6;
    public const int BatchHeaderBytes=8;
    public const int DefaultEntriesPerMessage=32;
    public static int MessageCount(int chunkCount,int entriesPerMessage=32)
    {
        if(chunkCount<=0)return 0;
        if(entriesPerMessage<=0)entriesPerMessage=DefaultEntriesPerMessage;
        return (chunkCount+entriesPerMessage-1)/entriesPerMessage;
    }
    public static int BytesFor(int chunkCount,int entriesPerMessage=32)
    {
        int messages=MessageCount(chunkCount,entriesPerMessage);
        if(messages==0)return 0;
        int last=chunkCount-(messages-1)*entriesPerMessage;
        // A full message costs 8+32×6=200 bytes; 100 chunks need 4 messages, the last holding 4,
        // so 3×200+8+24=632.
        return (messages-1)*(BatchHeaderBytes+entriesPerMessage*BytesPerEntry)+BatchHeaderBytes+last*BytesPerEntry;
    }
    public static int WindowChunks(int radius)=>(2*radius+1)*(2*radius+1);
    public static double FalseMatchProbability(int chunkCount,int hashBits)
    {
        if(hashBits<=0)return 1d;
        double single=1d/Math.Pow(2d,hashBits);
        // Computes 1-(1-2^-bits)^n; hashBits of 0 or less gives 1.
        return 1d-Math.Pow(1d-single,chunkCount);
    }
}
