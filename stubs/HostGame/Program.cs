// Stand-in for the host game's Program: the entry point, the mod loader and the frame loop, driven by typed commands on standard input.
// Start: Engine --mod <dll> [--mod <dll>] --data <folder> --user <name>
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Engine;
using Engine.Audio;
using Engine.Input;
using GameEntitySystem;
using SuAPI;

namespace Game;

public static class Program
{
    /// <summary>Frames per second of the frame loop (real time).</summary>
    public const double FrameRate = 60.0;

    private static readonly ConcurrentQueue<string?> s_commands = new();
    private static readonly HashSet<string> s_frameErrors = new();
    /// <summary>The pointer of the coming frames' drag (the "drag" command); released when empty.</summary>
    private static readonly Queue<Vector2> s_dragPoints = new();
    private static int s_framesToRun;
    private static bool s_quit;

    /// <summary>The mod loader (the mods reach its reflection helpers and event bus through it).</summary>
    public static ModManager ModManager { get; private set; } = new();

    /// <summary>Ends the frame loop after the current frame.</summary>
    public static void RequestQuit() => s_quit = true;

    public static int Main(string[] args)
    {
        var mods = new List<string>();
        string data = "data";
        string user = "Player";
        for (int i = 0; i < args.Length; i++)
        {
            string value = i + 1 < args.Length ? args[i + 1] : throw new ArgumentException("Missing value after " + args[i]);
            switch (args[i])
            {
                case "--mod": mods.Add(value); i++; break;
                case "--data": data = value; i++; break;
                case "--user": user = value; i++; break;
                default: throw new ArgumentException("Unknown option " + args[i] + " (use --mod <dll>, --data <folder>, --user <name>)");
            }
        }
        Start(mods, data, user);
        var reader = new Thread(ReadCommands) { IsBackground = true, Name = "stdin" };
        reader.Start();
        Console.WriteLine("ready");
        RunFrameLoop();

        Stop();
        return 0;
    }

    /// <summary>Sets the player's folder (and reads its worlds) and user, opens the audio device, makes the screens (main menu current, no dialogs) and loads the mods (each OnLoad).</summary>
    public static void Start(IEnumerable<string> mods, string data, string user)
    {
        Storage.DataDirectory = Path.GetFullPath(data);
        Directory.CreateDirectory(Storage.DataDirectory);
        WorldsManager.UpdateWorldsList();
        UserManager.ActiveUser = new UserInfo(UniqueIdOf(user), user);
        Console.WriteLine($"data: {Storage.DataDirectory}");
        Console.WriteLine($"user: {user} ({UserManager.ActiveUser.UniqueId})");
        Console.WriteLine(AudioDevice.Open(out string audio) ? "audio: " + audio : "audio: none, " + audio);

        ScreensManager.AddScreen("MainMenu", new MainMenuScreen());
        ScreensManager.AddScreen("Play", new PlayScreen());
        ScreensManager.AddScreen("GameLoading", new GameLoadingScreen());
        ScreensManager.AddScreen("Game", new GameScreen());
        ScreensManager.AddScreen("Player", new PlayerScreen());
        ScreensManager.SwitchScreen("MainMenu");
        foreach (Dialog dialog in DialogsManager.Dialogs.ToList()) DialogsManager.HideDialog(dialog);

        foreach (string mod in mods)
        {
            string path = Path.GetFullPath(mod);
            ContentManager.AddFolder(Path.Combine(Path.GetDirectoryName(path)!, "Content"));
            ModManager.LoadMod(path);
        }
    }

    /// <summary>Exit: the open world is saved, then every extension is detached, then each mod unloads, then the world and the audio device close.</summary>
    public static void Stop()
    {
        if (GameManager.Project != null) GameManager.SaveProject(true, false);
        ModManager.UnloadAll();
        GameManager.DisposeProject();
        AudioDevice.Close();
        Console.WriteLine("bye");
    }

    /// <summary>The user's unique id: the first 16 hex digits of the SHA-256 of the name.</summary>
    private static string UniqueIdOf(string name) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name)))[..16].ToLowerInvariant();

    /// <summary>Reads typed commands into the queue; the end of input is a quit.</summary>
    private static void ReadCommands()
    {
        while (true)
        {
            string? line = Console.In.ReadLine();
            s_commands.Enqueue(line);
            if (line == null) return;
        }
    }

    /// <summary>Runs frames at ~60 per second of real time; between frames, runs the queued commands (a "frames N" holds the rest back until N frames ran).</summary>
    private static void RunFrameLoop()
    {
        var stopwatch = Stopwatch.StartNew();
        double next = 0;
        while (!s_quit)
        {
            while (s_framesToRun == 0 && !s_quit && s_commands.TryDequeue(out string? command))
            {
                if (command == null) { s_quit = true; break; }
                Execute(command.Trim());
            }
            if (s_quit) break;
            try { RunFrame(); }
            catch (Exception ex)
            {
                // Each distinct failure is printed once; the loop goes on with the next frame.
                if (s_frameErrors.Add(ex.GetType().Name + ex.Message)) Console.WriteLine($"frame error (frame {Time.FrameIndex}): {ex}");
            }
            if (s_framesToRun > 0 && --s_framesToRun == 0) Console.WriteLine($"frames done (frame {Time.FrameIndex})");
            next += 1.0 / FrameRate;
            double wait = next - stopwatch.Elapsed.TotalSeconds;
            if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            else next = stopwatch.Elapsed.TotalSeconds;
        }
    }

    /// <summary>One frame: the clock and this frame's input, then the UI and (on the game screen) the world.</summary>
    public static void RunFrame()
    {
        Time.BeginFrame();
        ClickableWidget.BeginFrame();
        if (s_dragPoints.TryDequeue(out Vector2 dragPoint)) ScreensManager.RootWidget.Input.Drag = dragPoint;
        ScreensManager.Update();
    }

    /// <summary>Runs one typed command (on the game thread, between frames).</summary>
    public static void Execute(string line)
    {
        if (line.Length == 0 || line.StartsWith('#')) return;
        Console.WriteLine("> " + line);
        string[] parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string rest = parts.Length > 1 ? parts[1].Trim() : "";
        string[] args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (parts[0])
            {
                case "frames": s_framesToRun = Math.Max(0, int.Parse(rest, CultureInfo.InvariantCulture)); if (s_framesToRun == 0) Console.WriteLine("frames done"); break;
                case "screen": PrintScreen(); break;
                case "click": Click(rest); break;
                case "type": Keyboard.EnterText(rest); Console.WriteLine("typed " + rest.Length + " characters"); break;
                case "key": PressKey(rest); break;
                case "play": Open(WorldsManager.WorldInfos.FirstOrDefault(w => w.WorldSettings.Name == "World") ?? WorldsManager.CreateWorld(WorldsManager.NewWorldSettings())); break;
                case "open": Open(FindWorld(rest)); break;
                case "menu": Menu(); break;
                case "save": Save(); break;
                case "walk": Walk(Floats(args, 3)); break;
                case "look": Look(Floats(args, 2)); break;
                case "dig": Dig(Ints(args, 3)); break;
                case "place": Place(Ints(args, 4)); break;
                case "use": Use(Ints(args, 3)); break;
                case "cell": Cell(Ints(args, 3)); break;
                case "interact": Interact(Ints(args, 3)); break;
                case "edit": RequirePlayer().ComponentInput.NextInput.EditItem = true; Console.WriteLine("edit active item next frame"); break;
                case "drag": Drag(args); break;
                case "slots": Slots(args.Length == 0 ? null : Ints(args, 3)); break;
                case "aim": Aim(Floats(args, 4)); break;
                case "hit": Hit(Floats(args, 3)); break;
                case "drop": RequirePlayer().ComponentInput.NextInput.Drop = true; Console.WriteLine("drop next frame"); break;
                case "circuit": Circuit(Ints(args, 3)); break;
                case "pickable": AddPickable(Floats(args, args.Length == 8 ? 8 : 5)); break;
                case "pickables": Pickables(); break;
                case "designs": Designs(); break;
                case "spawn": Spawn(args); break;
                case "particles": Particles(); break;
                case "entities": Entities(); break;
                case "subsystems": Subsystems(); break;
                case "panel": Panel(rest); break;
                case "new": Open(WorldsManager.CreateWorld(new WorldSettings { Name = args[0], GameMode = args.Length > 1 ? Enum.Parse<GameMode>(args[1], true) : GameMode.Creative })); break;
                case "weather": Weather(); break;
                case "tap": Tap(); break;
                case "vitals": Vitals(); break;
                case "quit": s_quit = true; break;
                default: Console.WriteLine("unknown command: " + parts[0]); break;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("error: " + ex.Message);
        }
    }

    private static float[] Floats(string[] args, int count)
    {
        if (args.Length != count) throw new ArgumentException($"expected {count} numbers");
        return args.Select(a => float.Parse(a, CultureInfo.InvariantCulture)).ToArray();
    }

    private static int[] Ints(string[] args, int count)
    {
        if (args.Length != count) throw new ArgumentException($"expected {count} whole numbers");
        return args.Select(a => int.Parse(a, CultureInfo.InvariantCulture)).ToArray();
    }

    /// <summary>The current screen, the open dialogs, and each visible widget that has a name or a text, in tree order.</summary>
    private static void PrintScreen()
    {
        Widget.LayoutWidget(ScreensManager.RootWidget, ScreensManager.ScreenSize);
        Console.WriteLine("screen: " + (ScreensManager.FindScreenName(ScreensManager.CurrentScreen) ?? ScreensManager.CurrentScreen?.GetType().Name));
        Console.WriteLine("dialogs: " + (DialogsManager.Dialogs.Count == 0 ? "none" : string.Join(", ", DialogsManager.Dialogs.Select(d => d.GetType().Name + (d.Name.Length > 0 ? " " + d.Name : "")))));
        PrintWidgets(ScreensManager.RootWidget, 0);
    }

    private static void PrintWidgets(Widget widget, int depth)
    {
        if (!widget.IsVisible) return;
        string? text = widget is ButtonWidget button ? button.Text : widget.GetType().GetProperty("Text")?.GetValue(widget) as string;
        bool inButton = widget.ParentWidget is ButtonWidget;
        if (!inButton && (widget.Name.Length > 0 || !string.IsNullOrEmpty(text)))
        {
            string indent = new(' ', depth * 2);
            Console.WriteLine($"{indent}{widget.GetType().Name} {(widget.Name.Length > 0 ? widget.Name : "-")}{(string.IsNullOrEmpty(text) ? "" : ": " + text.Replace("\n", "\n" + indent + "    "))}");
        }
        if (widget is ContainerWidget container && widget is not ButtonWidget)
        {
            foreach (Widget child in container.Children) PrintWidgets(child, depth + 1);
        }
    }

    /// <summary>Finds a visible widget by name; a button (or clickable) reports a click during the next frame, and the click point is its centre.</summary>
    private static void Click(string name)
    {
        Widget.LayoutWidget(ScreensManager.RootWidget, ScreensManager.ScreenSize);
        Widget? widget = FindVisible(ScreensManager.RootWidget, name);
        if (widget == null) { Console.WriteLine("click: no visible widget named " + name); return; }
        if (widget is ButtonWidget button) button.QueueClick();
        else if (widget is ClickableWidget clickable) clickable.QueueClick();
        Vector2 centre = widget.WidgetToScreen(widget.ActualSize * 0.5f);
        ScreensManager.RootWidget.Input.Click = new Segment2(centre, centre);
        Console.WriteLine("clicked " + name);
    }

    private static Widget? FindVisible(Widget widget, string name)
    {
        if (!widget.IsVisible) return null;
        if (widget.Name == name) return widget;
        if (widget is ContainerWidget container)
        {
            foreach (Widget child in container.Children)
            {
                Widget? found = FindVisible(child, name);
                if (found != null) return found;
            }
        }
        return null;
    }

    private static void PressKey(string name)
    {
        Key key = Enum.Parse<Key>(name, true);
        Keyboard.PressKey(key);
        WidgetInput input = ScreensManager.RootWidget.Input;
        input.LastKey = key;
        // BackSpace and Enter also arrive as their control character in the last-typed-character slot.
        if (key == Key.BackSpace) input.LastChar = '\b';
        else if (key == Key.Enter) input.LastChar = '\r';
        if (key == Key.Escape) { input.Back = true; input.Cancel = true; }
        Console.WriteLine("key " + key);
    }

    private static WorldInfo FindWorld(string name)
    {
        WorldsManager.UpdateWorldsList();
        return WorldsManager.WorldInfos.FirstOrDefault(w => Storage.GetFileName(w.DirectoryName) == name)
            ?? WorldsManager.WorldInfos.FirstOrDefault(w => w.WorldSettings.Name == name)
            ?? throw new ArgumentException("no world named " + name + " in " + WorldsManager.WorldsDirectoryName);
    }

    /// <summary>Opens a world through the loading screen, at once.</summary>
    private static void Open(WorldInfo worldInfo)
    {
        if (GameManager.Project != null) Menu();
        ScreensManager.SwitchScreen("GameLoading", worldInfo, null!);
        ScreensManager.CurrentScreen.Update();
        Console.WriteLine(GameManager.Project != null
            ? $"opened {worldInfo.WorldSettings.Name} ({worldInfo.DirectoryName}); player at {LocalPlayer()?.ComponentBody.Position}"
            : "open failed");
    }

    private static void Menu()
    {
        if (GameManager.Project != null)
        {
            GameManager.SaveProject(true, false);
            GameManager.DisposeProject();
        }
        ScreensManager.SwitchScreen("MainMenu");
        Console.WriteLine("screen: MainMenu");
    }

    private static void Save()
    {
        if (GameManager.Project == null) { Console.WriteLine("save: no world open"); return; }
        GameManager.SaveProject(true, false);
        Console.WriteLine("saved " + GameManager.WorldInfo.DirectoryName);
    }

    /// <summary>The first player of the open world.</summary>
    private static ComponentPlayer? LocalPlayer() =>
        GameManager.Project?.FindSubsystem<SubsystemPlayers>()?.PlayersData.FirstOrDefault()?.ComponentPlayer;

    private static ComponentPlayer RequirePlayer() => LocalPlayer() ?? throw new InvalidOperationException("no world open (type play)");

    private static SubsystemTerrain RequireTerrain() =>
        GameManager.Project?.FindSubsystem<SubsystemTerrain>() ?? throw new InvalidOperationException("no world open (type play)");

    private static void Walk(float[] p)
    {
        ComponentBody body = RequirePlayer().ComponentBody;
        body.Position = new Vector3(p[0], p[1], p[2]);
        body.Velocity = Vector3.Zero;
        Console.WriteLine("player at " + body.Position);
    }

    /// <summary>Yaw turns about the vertical axis, pitch about the body's right axis (degrees).</summary>
    private static void Look(float[] a)
    {
        ComponentBody body = RequirePlayer().ComponentBody;
        body.Rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitY, a[0] * MathF.PI / 180f) * Quaternion.CreateFromAxisAngle(Vector3.UnitX, a[1] * MathF.PI / 180f);
        Console.WriteLine($"looking yaw {a[0]} pitch {a[1]}; forward {body.Matrix.Forward}");
    }

    private static void Dig(int[] p)
    {
        SubsystemTerrain terrain = RequireTerrain();
        int before = terrain.Terrain.GetCellValue(p[0], p[1], p[2]);
        RequirePlayer().ComponentMiner.Dig(p[0], p[1], p[2]);
        Console.WriteLine($"dig {p[0]} {p[1]} {p[2]}: {before} -> {terrain.Terrain.GetCellValue(p[0], p[1], p[2])}");
    }

    private static void Place(int[] p)
    {
        SubsystemTerrain terrain = RequireTerrain();
        int before = terrain.Terrain.GetCellValue(p[0], p[1], p[2]);
        RequirePlayer().ComponentMiner.Place(p[0], p[1], p[2], p[3]);
        Console.WriteLine($"place {p[0]} {p[1]} {p[2]}: {before} -> {terrain.Terrain.GetCellValue(p[0], p[1], p[2])}");
    }

    /// <summary>The ray from the player's eyes (1.6 above the feet) to a point.</summary>
    private static Ray3 EyeRay(ComponentPlayer player, Vector3 target)
    {
        Vector3 eye = player.ComponentBody.Position + new Vector3(0f, 1.6f, 0f);
        return new Ray3(eye, Vector3.Normalize(target - eye));
    }

    /// <summary>The player's miner uses its active item along the ray from the eyes (1.6 above the feet) to the cell's centre.</summary>
    private static void Use(int[] p)
    {
        ComponentPlayer player = RequirePlayer();
        if (player.ComponentMiner == null) throw new InvalidOperationException("the player has no ComponentMiner");
        bool handled = player.ComponentMiner.Use(EyeRay(player, new Vector3(p[0] + 0.5f, p[1] + 0.5f, p[2] + 0.5f)));
        Console.WriteLine($"use {p[0]} {p[1]} {p[2]}: " + (handled ? "handled" : "nothing handled it (active item " + player.ComponentMiner.ActiveBlockValue + ")"));
    }

    /// <summary>The player's Interact input of the next frame: the ray from its eyes (1.6 above the feet) to the cell's centre.</summary>
    private static void Interact(int[] p)
    {
        ComponentPlayer player = RequirePlayer();
        player.ComponentInput.NextInput.Interact = EyeRay(player, new Vector3(p[0] + 0.5f, p[1] + 0.5f, p[2] + 0.5f));
        Console.WriteLine($"interact {p[0]} {p[1]} {p[2]} next frame");
    }

    /// <summary>A drag from one visible widget to another: pressed on FROM's centre this frame, moved to TO's centre the next, released the one after.</summary>
    private static void Drag(string[] args)
    {
        if (args.Length != 2) throw new ArgumentException("expected two widget names");
        Widget.LayoutWidget(ScreensManager.RootWidget, ScreensManager.ScreenSize);
        Widget from = FindVisible(ScreensManager.RootWidget, args[0]) ?? throw new ArgumentException("no visible widget named " + args[0]);
        Widget to = FindVisible(ScreensManager.RootWidget, args[1]) ?? throw new ArgumentException("no visible widget named " + args[1]);
        s_dragPoints.Enqueue(from.WidgetToScreen(from.ActualSize * 0.5f));
        s_dragPoints.Enqueue(to.WidgetToScreen(to.ActualSize * 0.5f));
        Console.WriteLine($"dragging {args[0]} to {args[1]}");
    }

    /// <summary>The slots of the local player's inventory, or of the block entity at a cell (with a furnace's heat and smelting progress).</summary>
    private static void Slots(int[]? p)
    {
        ComponentInventoryBase? inventory = p == null
            ? RequirePlayer().ComponentMiner?.Inventory as ComponentInventoryBase
            : GameManager.Project?.FindSubsystem<SubsystemBlockEntities>(true).GetBlockEntity(p[0], p[1], p[2])?.Entity.FindComponent<ComponentInventoryBase>();
        if (inventory == null) { Console.WriteLine("slots: no inventory" + (p == null ? "" : $" at {p[0]} {p[1]} {p[2]}")); return; }
        string furnace = inventory is ComponentFurnace f ? $" heat {f.HeatLevel.ToString(CultureInfo.InvariantCulture)} progress {f.SmeltingProgress.ToString("0.##", CultureInfo.InvariantCulture)}" : "";
        Console.WriteLine($"slots {inventory.GetType().Name} ({inventory.SlotsCount}, active {inventory.ActiveSlotIndex}){furnace}: " + string.Join(" ", Enumerable.Range(0, inventory.SlotsCount).Select(i => inventory.GetSlotCount(i) > 0 ? $"{i}:{inventory.GetSlotValue(i)}x{inventory.GetSlotCount(i)}" : $"{i}:-")));
    }

    /// <summary>"aim X Y Z N": the player aims from its eyes (1.6 above the feet) at that point for N frames (in progress), then lets go (completed).</summary>
    private static void Aim(float[] a)
    {
        ComponentPlayer player = RequirePlayer();
        player.ComponentInput.HeldAim = EyeRay(player, new Vector3(a[0], a[1], a[2]));
        player.ComponentInput.HeldAimFrames = Math.Max(1, (int)a[3]);
        Console.WriteLine($"aim at {a[0]} {a[1]} {a[2]} for {player.ComponentInput.HeldAimFrames} frames, then release");
    }

    /// <summary>"hit X Y Z": the player's Hit input for the next frame, the ray from its eyes (1.6 above the feet) to that point.</summary>
    private static void Hit(float[] a)
    {
        ComponentPlayer player = RequirePlayer();
        player.ComponentInput.NextInput.Hit = EyeRay(player, new Vector3(a[0], a[1], a[2]));
        Console.WriteLine($"hit {a[0]} {a[1]} {a[2]} next frame");
    }

    /// <summary>The circuit elements at a cell: per mounting face, the element's type, its own voltage (m_voltage, where it has one) and its output.</summary>
    private static void Circuit(int[] p)
    {
        SubsystemElectricity electricity = GameManager.Project?.FindSubsystem<SubsystemElectricity>() ?? throw new InvalidOperationException("no world open (type play)");
        int count = 0;
        for (int face = 0; face < 6; face++)
        {
            ElectricElement element = electricity.GetElectricElement(p[0], p[1], p[2], face);
            if (element == null) continue;
            count++;
            object? voltage = null;
            for (Type? t = element.GetType(); t != null && voltage == null; t = t.BaseType) voltage = t.GetField("m_voltage", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly)?.GetValue(element);
            Console.WriteLine($"circuit {p[0]} {p[1]} {p[2]} face {face}: {element.GetType().Name} voltage {voltage ?? "-"} output {element.GetOutputVoltage(face)} (step {electricity.CircuitStep})");
        }
        if (count == 0) Console.WriteLine($"circuit {p[0]} {p[1]} {p[2]}: no element");
    }

    /// <summary>"pickable VALUE COUNT X Y Z [VX VY VZ]": an item (COUNT of VALUE) is added to the world at that point, lying still or thrown with that velocity.</summary>
    private static void AddPickable(float[] a)
    {
        SubsystemPickables pickables = GameManager.Project?.FindSubsystem<SubsystemPickables>() ?? throw new InvalidOperationException("no world open (type play)");
        Pickable pickable = pickables.AddPickable((int)a[0], (int)a[1], new Vector3(a[2], a[3], a[4]), a.Length == 8 ? new Vector3(a[5], a[6], a[7]) : null, null);
        Console.WriteLine($"pickable added: value {pickable.Value} count {pickable.Count} at {pickable.Position}");
    }

    /// <summary>The items lying in the world: value, count, position.</summary>
    private static void Pickables()
    {
        SubsystemPickables pickables = GameManager.Project?.FindSubsystem<SubsystemPickables>() ?? throw new InvalidOperationException("no world open (type play)");
        int index = 0;
        foreach (Pickable pickable in pickables.Pickables) Console.WriteLine($"pickable {index++}: value {pickable.Value} count {pickable.Count} at {pickable.Position}");
        if (index == 0) Console.WriteLine("no pickables");
    }

    /// <summary>The world's furniture designs: index, name, resolution, the cells that hold it and its furniture item value.</summary>
    private static void Designs()
    {
        SubsystemFurnitureBlockBehavior furniture = GameManager.Project?.FindSubsystem<SubsystemFurnitureBlockBehavior>() ?? throw new InvalidOperationException("no world open (type play)");
        int count = 0;
        for (int i = 0; i < SubsystemFurnitureBlockBehavior.MaxFurnitureDesigns; i++)
        {
            FurnitureDesign design = furniture.GetDesign(i);
            if (design == null) continue;
            count++;
            int value = Terrain.MakeBlockValue(FurnitureBlock.Index, 0, FurnitureBlock.SetDesignIndex(0, design.Index, design.ShadowStrengthFactor, design.IsLightEmitter));
            Console.WriteLine($"design {i}: \"{design.Name}\" resolution {design.Resolution} uses {design.TerrainUseCount} value {value}");
        }
        if (count == 0) Console.WriteLine("no designs");
    }

    /// <summary>The running particle systems (what the screen would draw over the world): type and position, and a floating hit number's text.</summary>
    private static void Particles()
    {
        SubsystemParticles particles = GameManager.Project?.FindSubsystem<SubsystemParticles>() ?? throw new InvalidOperationException("no world open (type play)");
        int index = 0;
        foreach (ParticleSystemBase system in particles.ParticleSystems)
            Console.WriteLine($"particles {index++}: {system.GetType().Name}{(system is HitValueParticleSystem hit ? $" \"{hit.Text}\" at {hit.Position}" : "")}");
        if (index == 0) Console.WriteLine("no particles");
    }

    private static void Cell(int[] p)
    {
        Terrain terrain = RequireTerrain().Terrain;
        if (!terrain.IsCellValid(p[0], p[1], p[2])) { Console.WriteLine($"cell {p[0]} {p[1]} {p[2]}: not loaded"); return; }
        int value = terrain.GetCellValue(p[0], p[1], p[2]);
        Console.WriteLine($"cell {p[0]} {p[1]} {p[2]}: {value} (contents {Terrain.ExtractContents(value)}, data {Terrain.ExtractData(value)})");
    }

    private static void Entities()
    {
        Project project = GameManager.Project ?? throw new InvalidOperationException("no world open (type play)");
        int index = 0;
        // Players a mod holds out of the project's entity table (network avatars, kept out of saves) are in the world too.
        List<Entity> avatars = project.FindSubsystem<SubsystemPlayers>()?.ComponentPlayers.Select(p => p.Entity).Where(e => !project.Entities.Contains(e)).ToList() ?? new();
        foreach (Entity entity in project.Entities.Concat(avatars))
        {
            ComponentFrame? frame = entity.FindComponent<ComponentFrame>();
            if (frame == null) continue;
            string name = entity.FindComponent<ComponentPlayer>()?.PlayerData?.Name is { Length: > 0 } player ? " " + player : "";
            // A creature's health, what a rider rides and, with an inventory, its active slot and the item in it.
            string health = entity.FindComponent<ComponentHealth>() is ComponentHealth h ? $" health {h.Health:0.###}" : "";
            string rides = entity.FindComponent<ComponentRider>()?.Mount?.ComponentBody is ComponentBody mount ? $" rides {mount.Entity.ValuesDictionary.DatabaseObject?.Name} at {mount.Position}" : "";
            string held = entity.FindComponent<ComponentMiner>()?.Inventory is IInventory inv ? $" slot {inv.ActiveSlotIndex}/{inv.SlotsCount} holds {inv.GetSlotValue(inv.ActiveSlotIndex)}x{inv.GetSlotCount(inv.ActiveSlotIndex)}" : "";
            Console.WriteLine($"entity {index++}: {entity.ValuesDictionary.DatabaseObject?.Name}{name} at {frame.Position}{health}{held}{rides}{(avatars.Contains(entity) ? " (avatar)" : "")}");
        }
        if (index == 0) Console.WriteLine("no entities with a position");
    }

    /// <summary>"spawn TEMPLATE X Y Z": the creature spawner makes a creature of that template at that point at its next update.</summary>
    private static void Spawn(string[] args)
    {
        if (args.Length != 4) throw new ArgumentException("spawn TEMPLATE X Y Z");
        SubsystemCreatureSpawn spawn = GameManager.Project?.FindSubsystem<SubsystemCreatureSpawn>() ?? throw new InvalidOperationException("no world open (type play)");
        float[] p = Floats(args[1..], 3);
        spawn.RequestSpawn(args[0], new Vector3(p[0], p[1], p[2]));
        Console.WriteLine($"spawn {args[0]} at {p[0]} {p[1]} {p[2]} next frame");
    }

    /// <summary>The open world's subsystems in load order (a mod's replacing subclass under its own name), with the contents each block behaviour handles.</summary>
    private static void Subsystems()
    {
        Project project = GameManager.Project ?? throw new InvalidOperationException("no world open (type play)");
        foreach (Subsystem subsystem in project.Subsystems)
            Console.WriteLine("subsystem " + subsystem.GetType().FullName + (subsystem is SubsystemBlockBehavior { HandledBlocks.Length: > 0 } behavior ? " handles " + string.Join(",", behavior.HandledBlocks) : ""));
        Console.WriteLine(project.Subsystems.Count + " subsystems");
    }

    /// <summary>The open world's time of day, rain, fog and last lightning strike (the sky's).</summary>
    private static void Weather()
    {
        Project project = GameManager.Project ?? throw new InvalidOperationException("no world open (type play)");
        SubsystemTimeOfDay timeOfDay = project.FindSubsystem<SubsystemTimeOfDay>(true);
        SubsystemWeather weather = project.FindSubsystem<SubsystemWeather>(true);
        SubsystemSky sky = project.FindSubsystem<SubsystemSky>(true);
        var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
        object? strike = typeof(SubsystemSky).GetField("m_lightningStrikePosition", flags)!.GetValue(sky);
        object? strikeTime = typeof(SubsystemSky).GetField("m_lastLightningStrikeTime", flags)!.GetValue(sky);
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "weather: time of day {0:F3} (offset {1:F3}), precipitation {2} ({3:F2}), fog {4} ({5:F2}), lightning {6}",
            timeOfDay.TimeOfDay, timeOfDay.TimeOfDayOffset, weather.IsPrecipitationStarted ? "on" : "off", weather.PrecipitationIntensity, weather.IsFogStarted ? "on" : "off", weather.FogIntensity,
            strike == null ? "none" : strike + string.Format(CultureInfo.InvariantCulture, " at game time {0:F2}", strikeTime)));
    }

    /// <summary>A tap at the screen's centre during the next frame (the death screen's and a sleeper's "tap to continue").</summary>
    private static void Tap()
    {
        ScreensManager.RootWidget.Input.Tap = ScreensManager.ScreenSize * 0.5f;
        Console.WriteLine("tap next frame");
    }

    /// <summary>The vitals of every player in the world (the local ones and a mod's avatars): health, the vital stats,
    /// sleep, death, and the status effects (on fire, flu, sickness: their remaining durations).</summary>
    private static void Vitals()
    {
        SubsystemPlayers players = GameManager.Project?.FindSubsystem<SubsystemPlayers>() ?? throw new InvalidOperationException("no world open (type play)");
        float Private(object? component, string field) => component?.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic) is { } f ? (float)f.GetValue(component)! : 0f;
        string F(float value) => value.ToString("0.00", CultureInfo.InvariantCulture);
        foreach (ComponentPlayer player in players.ComponentPlayers)
        {
            ComponentHealth health = player.ComponentHealth;
            ComponentVitalStats vitals = player.ComponentVitalStats;
            string local = players.PlayersData.Contains(player.PlayerData) ? "local" : "avatar";
            Console.WriteLine($"vitals {player.PlayerData?.Name} ({local}): health {F(health.Health)}{(health.Health <= 0f ? " dead (" + health.CauseOfDeath + ")" : "")} food {F(vitals.Food)} sleep {F(vitals.Sleep)} stamina {F(vitals.Stamina)} temperature {F(vitals.Temperature)} wetness {F(vitals.Wetness)}"
                + $" sleeping {player.ComponentSleep?.IsSleeping == true} fire {F(Private(player.Entity.FindComponent<ComponentOnFire>(), "m_fireDuration"))} flu {F(Private(player.Entity.FindComponent<ComponentFlu>(), "m_fluDuration"))} sickness {F(Private(player.Entity.FindComponent<ComponentSickness>(), "m_sicknessDuration"))} at {player.ComponentBody.Position}");
        }
    }

    /// <summary>"panel open" shows a modal panel in the player's GUI; "panel close" removes it.</summary>
    private static void Panel(string what)
    {
        ComponentGui gui = RequirePlayer().ComponentGui;
        if (what == "open") gui.ModalPanelWidget = new CanvasWidget { Name = "ModalPanel", HorizontalAlignment = WidgetAlignment.Stretch, VerticalAlignment = WidgetAlignment.Stretch };
        else if (what == "close") gui.ModalPanelWidget = null;
        else throw new ArgumentException("panel open | panel close");
        Console.WriteLine("modal panel " + (gui.ModalPanelWidget == null ? "closed" : "open"));
    }
}
