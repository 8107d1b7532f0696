// Stand-in for the host game's WorldSettings (members the mods call): a world's settings as public fields (the mods read them by reflection).
using TemplatesDatabase;

namespace Game;

public class WorldSettings
{
    public string Name = "";
    /// <summary>The terrain seed, as text; its hash seeds the generator.</summary>
    public string Seed = "";
    public GameMode GameMode = GameMode.Creative;
    public TimeOfDayMode TimeOfDayMode = TimeOfDayMode.Changing;
    public EnvironmentBehaviorMode EnvironmentBehaviorMode = EnvironmentBehaviorMode.Living;
    public StartingPositionMode StartingPositionMode = StartingPositionMode.Easy;
    public bool AreSeasonsChanging = true;
    public int YearDays = 24;
    public float TimeOfYear;
    public bool AreWeatherEffectsEnabled = true;
    public bool IsAdventureRespawnAllowed = true;
    public bool AreAdventureSurvivalMechanicsEnabled = true;
    public bool AreSupernaturalCreaturesEnabled = true;
    public bool IsFriendlyFireEnabled = true;
    public float TemperatureOffset;
    public float HumidityOffset;
    public int SeaLevelOffset;

    /// <summary>Writes each public field as a value (enums as text).</summary>
    public void Save(ValuesDictionary values)
    {
        foreach (var field in typeof(WorldSettings).GetFields())
        {
            object? v = field.GetValue(this);
            values.SetValue(field.Name, field.FieldType.IsEnum ? v!.ToString()! : v!);
        }
    }

    public void Load(ValuesDictionary values)
    {
        foreach (var field in typeof(WorldSettings).GetFields())
        {
            if (!values.ContainsKey(field.Name)) continue;
            object v = values[field.Name];
            field.SetValue(this, field.FieldType.IsEnum ? Enum.Parse(field.FieldType, v.ToString()!) : Convert.ChangeType(v, field.FieldType, System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}

public enum GameMode
{
    Creative,
    Adventure,
    Cruel
}

public enum TimeOfDayMode
{
    Changing
}

public enum EnvironmentBehaviorMode
{
    Living,
    None
}

public enum StartingPositionMode
{
    Easy
}
