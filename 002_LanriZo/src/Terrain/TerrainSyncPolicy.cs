/*
 * Bundles five sync settings into an immutable value; Default uses an ordered reliable channel, no
 * silent drops, verification on load only, none on unload, and 256 backpressure frames.
 */
namespace LanriZo.Terrain;
public readonly struct TerrainSyncPolicy
{
    public TerrainSyncPolicy(bool orderedReliableChannel,bool allowSilentDrop,bool verifyOnLoadOnly,bool verifyOnUnload,int backpressureFrames)
    {
        OrderedReliableChannel=orderedReliableChannel;AllowSilentDrop=allowSilentDrop;VerifyOnLoadOnly=verifyOnLoadOnly;VerifyOnUnload=verifyOnUnload;BackpressureFrames=backpressureFrames;
    }
    public bool OrderedReliableChannel{get;}
    public bool AllowSilentDrop{get;}
    public bool VerifyOnLoadOnly{get;}
    public bool VerifyOnUnload{get;}
    public int BackpressureFrames{get;}
    public static TerrainSyncPolicy Default=>new(orderedReliableChannel:true,allowSilentDrop:false,verifyOnLoadOnly:true,verifyOnUnload:false,backpressureFrames:256);
}
