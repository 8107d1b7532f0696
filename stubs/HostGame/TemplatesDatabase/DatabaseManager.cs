// Stand-in for the host game's DatabaseManager (members the mods call): entity templates are lists of component types with their components' values.
using GameEntitySystem;

namespace TemplatesDatabase;

public static class DatabaseManager
{
    private static readonly Dictionary<string, Type[]> s_entityTemplates = new();
    private static readonly Dictionary<string, ValuesDictionary> s_templateValues = new();

    /// <summary>Names an entity template made of the given component types (in creation order).</summary>
    public static void RegisterEntityTemplate(string name, params Type[] componentTypes) => RegisterEntityTemplate(name, new ValuesDictionary(), componentTypes);

    /// <summary>Names an entity template with its components' own values (one sub-dictionary per component name, e.g. "Inventory").</summary>
    public static void RegisterEntityTemplate(string name, ValuesDictionary values, params Type[] componentTypes)
    {
        s_entityTemplates[name] = componentTypes;
        s_templateValues[name] = values;
    }

    public static bool HasEntityTemplate(string name) => s_entityTemplates.ContainsKey(name);

    /// <summary>Creates an entity (not yet added to the project) from a template; each component loads the sub-dictionary named after its type (the template's values), overridden by <paramref name="overrides"/>.</summary>
    public static Entity CreateEntity(Project project, string templateName, ValuesDictionary overrides, bool throwIfNotFound)
    {
        if (!s_entityTemplates.TryGetValue(templateName, out Type[]? types))
        {
            if (throwIfNotFound) throw new InvalidOperationException("Entity template \"" + templateName + "\" not found.");
            return null!;
        }
        var values = new ValuesDictionary { DatabaseObject = new DatabaseObject(templateName) };
        if (s_templateValues.TryGetValue(templateName, out ValuesDictionary? template))
            foreach (KeyValuePair<string, object> pair in template) values.SetValue(pair.Key, pair.Value is ValuesDictionary nested ? Copy(nested) : pair.Value);
        if (overrides != null)
            foreach (KeyValuePair<string, object> pair in overrides) values.SetValue(pair.Key, pair.Value);
        return project.CreateEntity(values, types);
    }

    private static ValuesDictionary Copy(ValuesDictionary source)
    {
        var copy = new ValuesDictionary();
        foreach (KeyValuePair<string, object> pair in source) copy.SetValue(pair.Key, pair.Value is ValuesDictionary nested ? Copy(nested) : pair.Value);
        return copy;
    }

    public static Entity CreateEntity(Project project, string templateName, bool throwIfNotFound) => CreateEntity(project, templateName, null!, throwIfNotFound);
}
