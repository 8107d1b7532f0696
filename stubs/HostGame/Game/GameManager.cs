// Stand-in for the host game's GameManager (members the mods call): the open world (Project), its loading from and saving to the world folder.
// A world folder holds Project.xml (each subsystem's saved values, and each block entity's template name and components' saved values) and Cells.txt (changed cells, see SubsystemTerrain).
using System.Globalization;
using System.Xml.Linq;
using Engine;
using GameEntitySystem;
using SuAPI;
using TemplatesDatabase;

namespace Game;

public static class GameManager
{
    public const string ProjectFileName = "Project.xml";

    /// <summary>The host types of a world's subsystems, in load order. Every subsystem of a Project is created from this list, in CreateSubsystems.</summary>
    public static readonly List<Type> SubsystemTypes = new()
    {
        typeof(SubsystemGameInfo),
        typeof(SubsystemTerrain),
        typeof(SubsystemPlayers),
        typeof(SubsystemGameWidgets),
        typeof(SubsystemTime),
        typeof(SubsystemTimeOfDay),
        typeof(SubsystemSky),
        typeof(SubsystemAudio),
        typeof(SubsystemAmbientSounds),
        typeof(SubsystemSoundMaterials),
        typeof(SubsystemNoise),
        typeof(SubsystemBlocksScanner),
        typeof(SubsystemWeather),
        typeof(SubsystemCellChangeQueue),
        typeof(SubsystemBodies),
        typeof(SubsystemPickables),
        typeof(SubsystemProjectiles),
        typeof(SubsystemMovingBlocks),
        typeof(SubsystemParticles),
        typeof(SubsystemExplosions),
        typeof(SubsystemElectricity),
        typeof(SubsystemGlow),
        typeof(SubsystemPalette),
        typeof(SubsystemPlayerStats),
        typeof(SubsystemBlockEntities),
        typeof(SubsystemSpawn),
        typeof(SubsystemCreatureSpawn),
        // The block behaviours (SubsystemBlockBehaviors indexes them by their HandledBlocks).
        typeof(SubsystemBombBlockBehavior),
        typeof(SubsystemBottomSuckerBlockBehavior),
        typeof(SubsystemBowBlockBehavior),
        typeof(SubsystemBucketBlockBehavior),
        typeof(SubsystemCactusBlockBehavior),
        typeof(SubsystemCampfireBlockBehavior),
        typeof(SubsystemCarpetBlockBehavior),
        typeof(SubsystemCollapsingBlockBehavior),
        typeof(SubsystemCrossbowBlockBehavior),
        typeof(SubsystemDeciduousLeavesBlockBehavior),
        typeof(SubsystemExplosivesBlockBehavior),
        typeof(SubsystemFallenLeavesBlockBehavior),
        typeof(SubsystemFireBlockBehavior),
        typeof(SubsystemFireworksBlockBehavior),
        typeof(SubsystemFurnaceBlockBehavior),
        typeof(SubsystemFurnitureBlockBehavior),
        typeof(SubsystemGrassBlockBehavior),
        typeof(SubsystemGrassTrapBlockBehavior),
        typeof(SubsystemHammerBlockBehavior),
        typeof(SubsystemInWaterBlockBehavior),
        typeof(SubsystemIvyBlockBehavior),
        typeof(SubsystemMagmaBlockBehavior),
        typeof(SubsystemMatchBlockBehavior),
        typeof(SubsystemMemoryBankBlockBehavior),
        typeof(SubsystemMusketBlockBehavior),
        typeof(SubsystemPistonBlockBehavior),
        typeof(SubsystemPlantBlockBehavior),
        typeof(SubsystemRotBlockBehavior),
        typeof(SubsystemSignBlockBehavior),
        typeof(SubsystemSoilBlockBehavior),
        typeof(SubsystemThrowableBlockBehavior),
        typeof(SubsystemTreasureGeneratorBlockBehavior),
        typeof(SubsystemTruthTableCircuitBlockBehavior),
        typeof(SubsystemWaterBlockBehavior),
        typeof(SubsystemWaterPlantBlockBehavior),
        typeof(SubsystemWoodBlockBehavior),
        typeof(SubsystemElectricBlockBehavior),
        typeof(SubsystemBlockBehaviors),
        typeof(SubsystemUpdate),
    };

    /// <summary>The components of a player entity, in creation order (the "MalePlayer" and "FemalePlayer" templates).</summary>
    public static readonly List<Type> PlayerComponentTypes = new()
    {
        typeof(ComponentBody),
        typeof(ComponentHealth),
        typeof(ComponentLocomotion),
        typeof(ComponentHumanModel),
        typeof(ComponentInput),
        typeof(ComponentInventory),
        typeof(ComponentMiner),
        typeof(ComponentRider),
        typeof(ComponentSleep),
        typeof(ComponentVitalStats),
        typeof(ComponentClothing),
        typeof(ComponentOnFire),
        typeof(ComponentFlu),
        typeof(ComponentSickness),
        typeof(ComponentScreenOverlays),
        typeof(ComponentFurnitureInventory),
        typeof(ComponentGui),
        typeof(ComponentPlayer),
    };

    /// <summary>The components of a creature entity, in creation order (the stand-in's one creature template, "Horse": it walks about and can be ridden).</summary>
    public static readonly List<Type> CreatureComponentTypes = new()
    {
        typeof(ComponentBody),
        typeof(ComponentHealth),
        typeof(ComponentCreature),
        typeof(ComponentLocomotion),
        typeof(ComponentCreatureModel),
        typeof(ComponentMount),
        typeof(ComponentSpawn),
    };

    /// <summary>The player templates' own values: the game's inventory of 26 slots (the mod's PlayerInventoryMath.NormalInventorySlots)
    /// and the stand-in's own attack resilience of a player (an attack of power P takes P/20 of its health).</summary>
    private static ValuesDictionary PlayerTemplateValues() => new()
    {
        { "Inventory", new ValuesDictionary { { "SlotsCount", 26 } } },
        { "Health", new ValuesDictionary { { "AttackResilience", 20f } } },
    };

    public static Project Project { get; private set; } = null!;
    public static WorldInfo WorldInfo { get; private set; } = null!;

    /// <summary>Creates one instance of each subsystem type (through the mod loader's injector) with the saved values of its section.</summary>
    private static List<(Subsystem, ValuesDictionary)> CreateSubsystems(string directoryName)
    {
        ModInjector injector = Program.ModManager.ModInjector;
        var result = new List<(Subsystem, ValuesDictionary)>();
        foreach (Type type in SubsystemTypes)
        {
            var subsystem = (Subsystem)injector.CreateInstance(type);
            ValuesDictionary values = ReadSubsystemValues(directoryName, SectionName(type));
            values.DatabaseObject = new DatabaseObject(SectionName(type));
            result.Add((subsystem, values));
        }
        return result;
    }

    /// <summary>Opens a world: its subsystems, its saved block entities, a player for the active user when it has none (the default class, Male, in its built-in skin), the terrain around the players, and the player entities.</summary>
    public static void LoadProject(WorldInfo worldInfo)
    {
        DisposeProject();
        foreach (string template in new[] { "MalePlayer", "FemalePlayer" })
            DatabaseManager.RegisterEntityTemplate(template, PlayerTemplateValues(), PlayerComponentTypes.ToArray());
        DatabaseManager.RegisterEntityTemplate("Chest", typeof(ComponentBlockEntity), typeof(ComponentChest));
        DatabaseManager.RegisterEntityTemplate("Furnace", typeof(ComponentBlockEntity), typeof(ComponentFurnace));
        DatabaseManager.RegisterEntityTemplate("Horse", CreatureComponentTypes.ToArray());
        var project = new Project();
        List<(Subsystem Subsystem, ValuesDictionary Values)> subsystems = CreateSubsystems(worldInfo.DirectoryName);
        subsystems.First(s => s.Subsystem is SubsystemGameInfo).Values.SetValue("DirectoryName", worldInfo.DirectoryName);
        project.LoadSubsystems(subsystems);
        foreach (var (template, values) in ReadEntities(worldInfo.DirectoryName))
        {
            Entity entity = DatabaseManager.CreateEntity(project, template, values, false);
            if (entity != null) project.AddEntity(entity);
        }

        var players = project.FindSubsystem<SubsystemPlayers>(true);
        var terrain = project.FindSubsystem<SubsystemTerrain>(true);
        if (players.PlayersData.Count == 0)
        {
            var playerData = new PlayerData(project) { Name = UserManager.ActiveUser?.DisplayName ?? "Player", CharacterSkinName = "Male", SpawnPosition = terrain.TerrainContentsGenerator.FindCoarseSpawnPosition() };
            players.AddPlayerData(playerData);
        }
        foreach (PlayerData playerData in players.PlayersData)
        {
            terrain.TerrainUpdater.PrepareArea(playerData.SpawnPosition.XZ, TerrainUpdater.DefaultDistance);
            playerData.CreateEntity(playerData.SpawnPosition);
        }
        Project = project;
        WorldInfo = worldInfo;
    }

    /// <summary>Saves every subsystem's values and the project's block entities (chests, furnaces…) to the world folder.</summary>
    public static void SaveProject(bool waitForCompletion, bool showErrorDialog)
    {
        // Both flags are ignored in this stub: it always saves at once and lets any error
        // propagate, whereas in the host game they choose whether to wait for the save and whether
        // to show an error dialog.
        if (Project == null) return;
        var sections = Project.SaveSubsystems().Select(s => (SectionName(s.Subsystem.GetType()), s.Values)).ToList();
        var entities = Project.Entities.Where(e => e.FindComponent<ComponentBlockEntity>() != null && e.ValuesDictionary.DatabaseObject != null)
            .Select(e => (e.ValuesDictionary.DatabaseObject!.Name, Project.SaveEntity(e))).ToList();
        WriteProjectFile(WorldInfo.DirectoryName, sections, entities);
        WorldInfo.LastSaveTime = DateTime.UtcNow;
    }

    public static void DisposeProject()
    {
        if (Project == null) return;
        Project project = Project;
        Project = null!;
        WorldInfo = null!;
        project.Dispose();
        var bus = (ModEventBus)Program.ModManager.ModEventBus;
        foreach (Subsystem subsystem in project.Subsystems) bus.ForgetHost(subsystem);
    }

    /// <summary>A subsystem's section name: its host type's name without the "Subsystem" prefix (a replacing subclass keeps its host type's section).</summary>
    private static string SectionName(Type type)
    {
        Type host = type;
        while (host.BaseType != null && !SubsystemTypes.Contains(host)) host = host.BaseType;
        if (!SubsystemTypes.Contains(host)) host = type;
        return host.Name.StartsWith("Subsystem", StringComparison.Ordinal) ? host.Name.Substring(9) : host.Name;
    }

    internal static ValuesDictionary ReadSubsystemValues(string directoryName, string section)
    {
        string path = Storage.CombinePaths(directoryName, ProjectFileName);
        if (!Storage.FileExists(path)) return new ValuesDictionary();
        XElement? element = XElement.Parse(Storage.ReadAllText(path)).Elements("Subsystem").FirstOrDefault(e => (string?)e.Attribute("Name") == section);
        return element == null ? new ValuesDictionary() : ValuesFromXml(element);
    }

    /// <summary>The saved entities: each one's template name and its components' values.</summary>
    private static List<(string Template, ValuesDictionary Values)> ReadEntities(string directoryName)
    {
        string path = Storage.CombinePaths(directoryName, ProjectFileName);
        if (!Storage.FileExists(path)) return new();
        return XElement.Parse(Storage.ReadAllText(path)).Elements("Entity").Select(e => ((string)e.Attribute("Name")!, ValuesFromXml(e))).ToList();
    }

    internal static void WriteProjectFile(string directoryName, IEnumerable<(string Name, ValuesDictionary Values)> sections, IEnumerable<(string Template, ValuesDictionary Values)>? entities = null)
    {
        var root = new XElement("Project");
        foreach (var (name, values) in sections)
        {
            XElement element = ValuesToXml(values);
            element.Name = "Subsystem";
            element.SetAttributeValue("Name", name);
            root.Add(element);
        }
        foreach (var (template, values) in entities ?? Enumerable.Empty<(string, ValuesDictionary)>())
        {
            XElement element = ValuesToXml(values);
            element.Name = "Entity";
            element.SetAttributeValue("Name", template);
            root.Add(element);
        }
        Storage.WriteAllText(Storage.CombinePaths(directoryName, ProjectFileName), root.ToString());
    }

    private static readonly Dictionary<string, Type> s_valueTypes = new()
    {
        ["string"] = typeof(string), ["int"] = typeof(int), ["long"] = typeof(long), ["float"] = typeof(float),
        ["double"] = typeof(double), ["bool"] = typeof(bool), ["Vector2"] = typeof(Vector2), ["Vector3"] = typeof(Vector3),
        ["Point3"] = typeof(Point3), ["Quaternion"] = typeof(Quaternion),
    };

    internal static XElement ValuesToXml(ValuesDictionary values)
    {
        var element = new XElement("Values");
        foreach (KeyValuePair<string, object> pair in values)
        {
            if (pair.Value is ValuesDictionary nested)
            {
                XElement child = ValuesToXml(nested);
                child.SetAttributeValue("Name", pair.Key);
                element.Add(child);
                continue;
            }
            string? typeName = s_valueTypes.FirstOrDefault(t => t.Value == pair.Value?.GetType()).Key;
            if (typeName == null) throw new InvalidOperationException("Value \"" + pair.Key + "\" of type " + pair.Value?.GetType().Name + " cannot be saved.");
            element.Add(new XElement("Value", new XAttribute("Name", pair.Key), new XAttribute("Type", typeName), new XAttribute("Value", FormatValue(pair.Value!))));
        }
        return element;
    }

    internal static ValuesDictionary ValuesFromXml(XElement element)
    {
        var values = new ValuesDictionary();
        foreach (XElement child in element.Elements())
        {
            string name = (string)child.Attribute("Name")!;
            if (child.Name == "Values") values.SetValue(name, ValuesFromXml(child));
            else values.SetValue(name, ParseValue((string)child.Attribute("Type")!, (string)child.Attribute("Value")!));
        }
        return values;
    }

    private static string FormatValue(object value) => value switch
    {
        Vector2 v => F(v.X) + "," + F(v.Y),
        Vector3 v => F(v.X) + "," + F(v.Y) + "," + F(v.Z),
        Point3 p => p.X + "," + p.Y + "," + p.Z,
        Quaternion q => F(q.X) + "," + F(q.Y) + "," + F(q.Z) + "," + F(q.W),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()!
    };

    private static string F(float f) => f.ToString("R", CultureInfo.InvariantCulture);

    private static object ParseValue(string type, string text)
    {
        float[] Floats() => text.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        switch (type)
        {
            case "Vector2": { float[] f = Floats(); return new Vector2(f[0], f[1]); }
            case "Vector3": { float[] f = Floats(); return new Vector3(f[0], f[1], f[2]); }
            case "Quaternion": { float[] f = Floats(); return new Quaternion(f[0], f[1], f[2], f[3]); }
            case "Point3": { int[] p = text.Split(',').Select(int.Parse).ToArray(); return new Point3(p[0], p[1], p[2]); }
            default: return Convert.ChangeType(text, s_valueTypes[type], CultureInfo.InvariantCulture);
        }
    }
}
