// Stand-in for the host game's PlayerStats (members the mods call).
using System.Reflection;

namespace Game;

public class PlayerStats
{
    public double DistanceWalked;
    public double DistanceTravelled;
    public double DeepestDive;
    public double HighestAltitude;
    public float HighestLevel;
    public long BlocksDug;
    public long BlocksPlaced;
    public long BlocksInteracted;
    public long ItemsCrafted;
    public long FurnitureItemsMade;
    public long LandCreatureKills;
    public long TimesWentToSleep;
    public long FoodItemsEaten;
    public long Jumps;
    public long MeleeAttacks;
    public long MeleeHits;

    private List<DeathRecord> m_deathRecords = new List<DeathRecord>();

    public class DeathRecord
    {
        private string m_text = string.Empty;

        public void Load(string text)
        {
            m_text = text ?? throw new ArgumentNullException(nameof(text));
        }

        public string Save() => m_text;
    }

    /// <summary>The statistic fields, by reflection.</summary>
    public IEnumerable<FieldInfo> Stats => typeof(PlayerStats).GetFields(BindingFlags.Instance | BindingFlags.Public);

    public IReadOnlyList<DeathRecord> DeathRecords => m_deathRecords;

    public void AddDeathRecord(DeathRecord deathRecord) => m_deathRecords.Add(deathRecord);
}
