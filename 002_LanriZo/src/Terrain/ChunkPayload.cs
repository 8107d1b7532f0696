/*
 * Estimates the size of a chunk payload by counting vertical runs of identical packed cell values
 * in each of the 256 columns. It chooses run-length encoding only when that is smaller than the
 * fixed 4 bytes per cell.
 */
namespace LanriZo.Terrain;
public static class ChunkPayload
{
    public const int RawBytesPerCell=4;
    public const int RunBytes=6;
    /// <summary>
    /// 65536 cells (16×16×256) times RawBytesPerCell.
    /// </summary>
    public static int RawChunkBytes=>262144;
    public static int RunCount(ChunkCellSource source)
    {
        if(source==null)return 0;
        int runs=0;
        for(int x=0;x<16;x++)
            for(int z=0;z<16;z++)
            {
                source(x,0,z,out int firstContents,out int firstData);
                int previous=Pack(firstContents,firstData);
                runs++;
                for(int y=1;y<256;y++)
                {
                    source(x,y,z,out int contents,out int data);
                    int packed=Pack(contents,data);
                    if(packed!=previous){runs++;previous=packed;}
                }
            }
        return runs;
    }
    public static int EstimateColumnRleBytes(ChunkCellSource source)=>RunCount(source)*RunBytes;
    public static int ChoosePayloadBytes(ChunkCellSource source,out bool useRle)
    {
        int raw=RawChunkBytes;
        int rle=EstimateColumnRleBytes(source);
        // A chunk whose columns are each a single value gives 256 runs, or 1536 bytes, so RLE is
        // chosen; equal sizes keep raw. A null source yields RLE with 0 bytes.
        useRle=rle<raw;
        return useRle?rle:raw;
    }
    /// <summary>
    /// Contents fill the upper 16 bits and only the low 16 bits of data are kept, so higher data
    /// bits never split a run.
    /// </summary>
    static int Pack(int contents,int data)=>contents<<16|data&0xffff;
}
