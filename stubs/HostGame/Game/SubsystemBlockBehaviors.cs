// Stand-in for the host game's SubsystemBlockBehaviors (members the mods call; private fields read by name): the block behaviours of the project, indexed by the contents they handle.
using GameEntitySystem;
using TemplatesDatabase;

namespace Game;

public class SubsystemBlockBehaviors : Subsystem
{
    private SubsystemBlockBehavior[][] m_blockBehaviorsByContents = new SubsystemBlockBehavior[1024][];

    public SubsystemBlockBehavior[] GetBlockBehaviors(int contents) =>
        m_blockBehaviorsByContents[contents] ?? Array.Empty<SubsystemBlockBehavior>();

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        var lists = new List<SubsystemBlockBehavior>[m_blockBehaviorsByContents.Length];
        foreach (SubsystemBlockBehavior behavior in Project.FindSubsystems<SubsystemBlockBehavior>())
            foreach (int contents in behavior.HandledBlocks)
                if (contents >= 0 && contents < lists.Length) (lists[contents] ??= new()).Add(behavior);
        for (int i = 0; i < lists.Length; i++) m_blockBehaviorsByContents[i] = lists[i]?.ToArray() ?? Array.Empty<SubsystemBlockBehavior>();
    }
}
