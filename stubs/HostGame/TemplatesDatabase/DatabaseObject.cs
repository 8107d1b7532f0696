// Stand-in for the host game's DatabaseObject (members the mods call): the named template an entity was made from.
namespace TemplatesDatabase;

public class DatabaseObject
{
    public DatabaseObject(string name) { Name = name; }

    public string Name { get; }

    public override string ToString() => Name;
}
