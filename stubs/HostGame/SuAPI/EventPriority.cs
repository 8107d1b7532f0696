// Stand-in for the mod loader's EventPriority (members the mods call): Highest runs first.
namespace SuAPI;

public enum EventPriority
{
    Highest = 0,
    High = 1,
    Normal = 2,
    Low = 3,
    Lowest = 4
}
