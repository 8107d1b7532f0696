// Stand-in for the host game's SubsystemTimeOfDay (members the mods call): the time of day (0-1) from the game clock plus an offset.
using GameEntitySystem;
using TemplatesDatabase;

namespace Game;

public class SubsystemTimeOfDay : Subsystem
{
    /// <summary>Game seconds in one day.</summary>
    public const float DayDuration = 1200f;

    private SubsystemGameInfo m_subsystemGameInfo = null!;

    public double TimeOfDayOffset { get; set; }
    public float Middawn => 0.25f;
    public float Midday => 0.5f;
    public float Middusk => 0.75f;
    public float Midnight => 0f;

    public float TimeOfDay
    {
        get
        {
            double t = (m_subsystemGameInfo?.TotalElapsedGameTime ?? 0.0) / DayDuration + TimeOfDayOffset;
            return (float)(t - Math.Floor(t));
        }
    }

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        m_subsystemGameInfo = Project.FindSubsystem<SubsystemGameInfo>(false);
        TimeOfDayOffset = valuesDictionary.GetValue("TimeOfDayOffset", 0.0);
    }

    protected override void Save(ValuesDictionary valuesDictionary)
    {
        valuesDictionary.SetValue("TimeOfDayOffset", TimeOfDayOffset);
    }
}
