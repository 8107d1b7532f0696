/*
 * Counters for the client's collapsing-block shell. Each Note call raises one counter;
 * NoteTablesCleared adds only positive counts, so zero or negative input changes nothing. Describe
 * prints all three counters.
 */
namespace LanriZo.Engine;

/// <summary>
/// 客户端塌落方块外壳的计数（SuSubsystemTerrain.CollapsingState）：
/// 被闸门挡下的模拟、清空的工作表、跳过的落地。
/// </summary>
public sealed class CollapsingReplicaState
{
    public long Gated { get; private set; }
    public long TablesCleared { get; private set; }
    public long LandingSkipped { get; private set; }

    public void NoteGated()
    {
        Gated++;
    }

    public void NoteTablesCleared(int count)
    {
        if (count > 0) TablesCleared += count;
    }

    public void NoteLandingSkipped()
    {
        LandingSkipped++;
    }

    public string Describe()
    {
        return "collapsingGated=" + Gated + " collapsingTablesCleared=" + TablesCleared
            + " collapsingLandingSkipped=" + LandingSkipped;
    }
}
