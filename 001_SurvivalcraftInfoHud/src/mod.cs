/*
 * Adds a small text overlay to the top-left of the player's controls area. It shows block
 * coordinates, an approximate biome, altitude against the ground, nearby rock, a possible ore and
 * climate values. The mod registers a factory that wraps a ComponentGui in an extension. Each
 * frame the extension rebuilds its canvas and label if they are missing or have moved to another
 * parent, hides them while a modal panel is open, and rescales the font. It refreshes the text at
 * most every 0.25 seconds. Unloading disposes the registration token, and detaching removes the
 * canvas.
 */
using System;
using System.Collections.Generic;
using SuAPI;
using Game;
using Engine;
using Engine.Graphics;
using Engine.Media;

namespace SurvivalcraftInfoHud;

public sealed class InfoHudMod : IMod
{
    public bool IsEnabled { get; set; } = true;
    public string Name => "Compact World Info HUD";
    public string Version => "1.1.0";
    public IEnumerable<string> Dependencies => [];
    public bool IsMergeLib => true;
    private UpdateExtensionToken? _token;
    public void OnLoad(IModEventBus bus, IModInjector injector)
    {
        // The token is kept so OnUnload can undo this registration.
        _token = bus.RegisterUpdateExtension<ComponentGui>(Name, (gui)=>new InfoHudExtension(gui), EventPriority.Normal);
    }
    public void OnUnload()
    {
        _token?.Dispose();
        _token = null;
    }
}

internal sealed class InfoHudExtension : UpdateExtension<ComponentGui>
{
    private CanvasWidget? _canvas;
    private LabelWidget? _label;
    /// <summary>
    /// Real-time deadline for the next text refresh; zero makes the next visible frame refresh.
    /// </summary>
    private double _nextUpdate;
    /// <summary>
    /// Only the first exception is logged, so a failure that repeats every frame does not flood the
    /// log.
    /// </summary>
    private bool _loggedError;

    public InfoHudExtension(ComponentGui host) : base(host) {}

    public override void AfterUpdate(float dt, InvocationResult result)
    {
        try
        {
            var root = Host.ControlsContainerWidget;
            var player = Host.Entity.FindComponent<ComponentPlayer>();
            // Skips the frame until both exist, because BuildText reads the body position.
            if (root is null || player?.ComponentBody is null) return;

            // The old canvas is detached first, so a replaced container does not keep a stale
            // overlay.
            if (_canvas is null || _canvas.ParentWidget != root)
            {
                _canvas?.ParentWidget?.Children.Remove(_canvas);
                _canvas = new CanvasWidget
                {
                    Name = "WorldInfoOverlay",
                    HorizontalAlignment = WidgetAlignment.Stretch,
                    VerticalAlignment = WidgetAlignment.Stretch,
                    IsHitTestVisible = false
                };
                _label = new LabelWidget
                {
                    Name = "WorldInfoText",
                    Font = BitmapFont.DebugFont,
                    FontScale = 1f,
                    TextAnchor = TextAnchor.Left,
                    Color = Color.White,
                    IsHitTestVisible = false
                };
                _canvas.Children.Add(_label);
                root.Children.Add(_canvas);
                _canvas.SetWidgetPosition(_label, new Vector2(4f, 4f));
                // Resets the deadline so the new label gets text on this frame instead of waiting
                // up to 0.25 s.
                _nextUpdate = 0;
            }

            _canvas.IsVisible = root.IsVisible && Host.ModalPanelWidget is null;
            if (!_canvas.IsVisible) return;

            // Example: a root scale of 1.7 rounds to 2, and a canvas scale of 2 gives FontScale 1,
            // so text keeps a whole-number root scale. The 0.01 floor prevents division by zero.
            float uiScale = MathUtils.Round(MathUtils.Clamp(ScreensManager.RootWidget.GlobalScale, 1f, 4f));
            float overlayScale = MathUtils.Max(_canvas.GlobalScale, 0.01f);
            _label!.FontScale = uiScale / overlayScale;

            // Only the text is throttled; visibility and scale still update every frame.
            if (Time.RealTime < _nextUpdate) return;
            _nextUpdate = Time.RealTime + 0.25;
            _label.Text = BuildText(player);
        }
        catch (Exception ex)
        {
            if (!_loggedError)
                Log.Warning("[InfoHUD] update failed: " + ex);
            _loggedError = true;
        }
    }

    private static string BuildText(ComponentPlayer player)
    {
        var pos = player.ComponentBody.Position;
        int x0 = (int)Math.Floor(pos.X), y0 = (int)Math.Floor(pos.Y), z0 = (int)Math.Floor(pos.Z);
        var terrain = player.Entity.Project.FindSubsystem<SubsystemTerrain>(false);
        // Without a terrain subsystem, only the coordinates can be shown.
        if (terrain is null) return $"XYZ {x0}, {y0}, {z0}\nY {y0}";

        int temperature = terrain.Terrain.GetTemperature(x0, z0);
        int humidity = terrain.Terrain.GetHumidity(x0, z0);
        int surface = terrain.Terrain.GetTopHeight(x0, z0);
        string biome = DescribeBiome(terrain.TerrainContentsGenerator as TerrainContentsGenerator23, x0, z0, temperature, humidity, surface);
        // Example: y0 40 with surface 64 gives " | Below 24"; at or above the surface the suffix
        // is empty.
        string below = y0 < surface ? $" | Below {surface - y0}" : "";

        string rock = DetectRock(terrain.Terrain, x0, y0, z0, out int rockId);
        // Uses the matched rock id and the player's altitude. Granite allows 20 to 65 inclusive
        // and basalt 2 to 40; sandstone, or no rock (id 0), falls through.
        string ore = rockId == 3 && y0 is >= 20 and <= 65 ? "Copper possible" :
                     rockId == 67 && y0 is >= 2 and <= 40 ? "Iron possible" : "No matching ore band";
        return $"XYZ {x0}, {y0}, {z0}\n" +
               $"Biome {biome}\n" +
               $"Altitude {y0}{below} | Ground {surface}\n" +
               $"Rock {rock}\n" +
               $"Ore {ore}\n" +
               $"Climate T:{temperature} H:{humidity}";
    }

    /// <summary>
    /// First match wins; terrain-shape checks run only when a generator is given. Example:
    /// temperature 12 and humidity 3 give desert; 8 and 12 give wet forest.
    /// </summary>
    internal static string DescribeBiome(TerrainContentsGenerator23? generator, int x, int z, int temperature, int humidity, int surface)
    {
        if (generator is not null)
        {
            float shore = generator.CalculateOceanShoreDistance(x, z);
            float mountain = generator.CalculateMountainRangeFactor(x, z);
            if (shore < -20f) return "Ocean (approx)";
            if (MathUtils.Abs(shore) <= 16f) return "Coast (approx)";
            if (mountain >= 1f - generator.TGMountainsPercentage && surface >= 90) return temperature <= 4 ? "Snowy mountains (approx)" : "Mountains (approx)";
            if (mountain >= 1f - generator.TGHillsPercentage && surface >= 75) return "Hills (approx)";
        }
        if (temperature <= 3) return humidity > 5 ? "Tundra (approx)" : "Cold dryland (approx)";
        if (temperature >= 11 && humidity <= 5) return "Desert (approx)";
        if (temperature >= 10 && humidity >= 10) return "Tropical forest (approx)";
        if (humidity >= 11) return "Wet forest (approx)";
        if (humidity <= 4) return "Dry grassland (approx)";
        return "Temperate (approx)";
    }

    /// <summary>
    /// Checks the centre column, then four side neighbours, each at startY, startY-1 and startY-2,
    /// then straight down. Example y=100: rows 98 to 100, then 97 down to 80. rockId stays 0 if
    /// nothing matches.
    /// </summary>
    internal static string DetectRock(Terrain terrain, int x, int y, int z, out int rockId)
    {
        rockId = 0;
        int startY = MathUtils.Clamp(y, 1, 254);
        int[] dx = { 0, -1, 1, 0, 0 };
        int[] dz = { 0, 0, 0, -1, 1 };
        for (int i = 0; i < dx.Length; i++)
        {
            for (int yy = 0; yy >= -2; yy--)
            {
                int id = terrain.GetCellContents(x + dx[i], startY + yy, z + dz[i]);
                if (IsRock(id)) { rockId = id; return RockName(id); }
            }
        }
        for (int yy = startY - 3; yy >= MathUtils.Max(1, startY - 20); yy--)
        {
            int id = terrain.GetCellContents(x, yy, z);
            if (IsRock(id)) { rockId = id; return RockName(id) + " (below)"; }
        }
        return "Unknown";
    }

    /// <summary>
    /// Only these three ids count as rock, and RockName names exactly these.
    /// </summary>
    private static bool IsRock(int id) => id is 3 or 4 or 67;
    private static string RockName(int id) => id switch { 3 => "Granite", 4 => "Sandstone", 67 => "Basalt", _ => "Unknown" };

    public override void Detached()
    {
        // Nulling the fields means a later update would rebuild the overlay from scratch.
        _canvas?.ParentWidget?.Children.Remove(_canvas);
        _canvas = null;
        _label = null;
        base.Detached();
    }
}
