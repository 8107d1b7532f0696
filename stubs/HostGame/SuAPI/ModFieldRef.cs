// Stand-in for the mod loader's ModFieldRef (members the mods call): a reference to a named field of an owner.
namespace SuAPI;

public delegate ref TField ModFieldRef<TOwner, TField>(TOwner owner);
