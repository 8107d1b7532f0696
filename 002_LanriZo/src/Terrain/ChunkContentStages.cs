/*
 * Maps a numeric engine chunk state onto the three-value ChunkContentStage and onto a readable
 * name. The constants mark the thresholds the mapping uses.
 */
using System.Globalization;
namespace LanriZo.Terrain;
public static class ChunkContentStages
{
    public const int EngineStateNotLoaded=0;
    public const int EngineStateInvalidContents4=4;
    public const int EngineStateInvalidLight=5;
    public const int EngineStateValid=9;
    /// <summary>
    /// Any state above EngineStateInvalidContents4 counts as content-valid. So 5 through 9 pass
    /// even though their names still say light or vertices are invalid.
    /// </summary>
    public static bool IsContentValid(int engineState)=>engineState>EngineStateInvalidContents4;
    public static ChunkContentStage OfEngineState(int engineState)
    {
        // Zero and below give NotLoaded, 1 to 4 give Contents, and 5 and up give ContentValid;
        // state 7 gives ContentValid.
        if(engineState<=EngineStateNotLoaded)return ChunkContentStage.NotLoaded;
        return IsContentValid(engineState)?ChunkContentStage.ContentValid:ChunkContentStage.Contents;
    }
    public static string DescribeEngineState(int engineState)
    {
        switch(engineState)
        {
            case 0:return "NotLoaded";
            case 1:return "InvalidContents1";
            case 2:return "InvalidContents2";
            case 3:return "InvalidContents3";
            case 4:return "InvalidContents4";
            case 5:return "InvalidLight";
            case 6:return "InvalidPropagatedLight";
            case 7:return "InvalidVertices1";
            case 8:return "InvalidVertices2";
            case 9:return "Valid";
            // Values outside 0..9 fall back to "State" plus invariant digits, so 12 becomes
            // "State12".
            default:return "State"+engineState.ToString(CultureInfo.InvariantCulture);
        }
    }
}
