// Stand-in for the host game's SubsystemGameInfo (members the mods call): the open world's folder, settings and elapsed game time.
using GameEntitySystem;
using TemplatesDatabase;

namespace Game;

public class SubsystemGameInfo : Subsystem, IUpdateable
{
    /// <summary>The world's folder ("data:/Worlds/NAME").</summary>
    public string DirectoryName { get; internal set; } = "";
    public WorldSettings WorldSettings { get; private set; } = new();
    public double TotalElapsedGameTime { get; set; }
    /// <summary>The generator seed derived from WorldSettings.Seed (0 for an empty seed).</summary>
    public int WorldSeed { get; private set; }

    public UpdateOrder UpdateOrder => UpdateOrder.Reset;

    public void Update(float dt) => TotalElapsedGameTime += dt;

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        DirectoryName = valuesDictionary.GetValue("DirectoryName", DirectoryName);
        WorldSettings.Load(valuesDictionary.GetValue("WorldSettings", new ValuesDictionary()));
        TotalElapsedGameTime = valuesDictionary.GetValue("TotalElapsedGameTime", 0.0);
        WorldSeed = string.IsNullOrEmpty(WorldSettings.Seed) ? 0 : StableHash(WorldSettings.Seed);
    }

    protected override void Save(ValuesDictionary valuesDictionary)
    {
        var settings = new ValuesDictionary();
        WorldSettings.Save(settings);
        valuesDictionary.SetValue("WorldSettings", settings);
        valuesDictionary.SetValue("TotalElapsedGameTime", TotalElapsedGameTime);
    }

    /// <summary>A hash of the seed text that is the same in every run (string.GetHashCode is not).</summary>
    public static int StableHash(string text)
    {
        unchecked
        {
            int hash = 17;
            foreach (char c in text ?? "") hash = hash * 31 + c;
            return hash;
        }
    }
}
