using Game;
using SurvivalcraftInfoHud;
using Xunit;

namespace Tests.InfoHud;

/// <summary>The stand-in started as the README's start command does, with the HUD mod loaded and the default world open.</summary>
public sealed class HudHost : IDisposable
{
    public HudHost()
    {
        string data = Path.Combine(Path.GetTempPath(), "infohud-tests-" + Guid.NewGuid().ToString("N"));
        Program.Start(new[] { typeof(InfoHudMod).Assembly.Location }, data, "tester");
        Program.Execute("play");
    }

    /// <summary>Walks the player and runs frames in real time (the HUD refreshes four times a second) until the HUD shows the new cell; returns its text.</summary>
    public string WalkAndRead(float x, float y, float z)
    {
        Program.Execute(FormattableString.Invariant($"walk {x} {y} {z}"));
        string expected = FormattableString.Invariant($"XYZ {(int)Math.Floor(x)}, {(int)Math.Floor(y)}, {(int)Math.Floor(z)}\n");
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < 3 && (clock.Elapsed.TotalSeconds < 0.3 || !(Label()?.Text.StartsWith(expected) ?? false)))
        {
            Program.RunFrame();
            Thread.Sleep(15);
        }
        return Label()?.Text ?? "";
    }

    public static LabelWidget? Label() => ScreensManager.RootWidget.Children.Find<LabelWidget>("WorldInfoText", false);

    public static string Line(string text, string key) => text.Split('\n').First(l => l.StartsWith(key + " "))[(key.Length + 1)..];

    public void Dispose() => Program.Stop();
}

[Collection("Host")]
public sealed class InfoHudTests : IClassFixture<HudHost>
{
    private readonly HudHost m_host;

    public InfoHudTests(HudHost host) => m_host = host;

    [Fact]
    public void Hud_ShowsTheTerrainAtThePlayer_AndHidesWhileAModalPanelIsOpen()
    {
        string text = m_host.WalkAndRead(100.5f, 50f, 0.5f);
        Assert.Equal("XYZ 100, 50, 0\nBiome Temperate (approx)\nAltitude 50 | Below 18 | Ground 68\nRock Granite\nOre Copper possible\nClimate T:8 H:9", text);

        Program.Execute("panel open");
        Program.RunFrame();
        Assert.False(ScreensManager.RootWidget.Children.Find<CanvasWidget>("WorldInfoOverlay").IsVisible);
        Program.Execute("panel close");
        Program.RunFrame();
        Assert.True(ScreensManager.RootWidget.Children.Find<CanvasWidget>("WorldInfoOverlay").IsVisible);
    }

    [Theory]
    [InlineData(-200.5f, 70f, 0.5f, "Ocean (approx)")]
    [InlineData(5.5f, 70f, 0.5f, "Coast (approx)")]
    [InlineData(152.5f, 140f, 140.5f, "Snowy mountains (approx)")]
    [InlineData(152.5f, 100f, 46.5f, "Hills (approx)")]
    [InlineData(500.5f, 70f, -471.5f, "Cold dryland (approx)")]
    public void Biome_FollowsShoreMountainAndClimateBranches(float x, float y, float z, string biome)
    {
        Assert.Equal(biome, HudHost.Line(m_host.WalkAndRead(x, y, z), "Biome"));
    }

    [Fact]
    public void RockScan_ChecksNeighboursBeforeScanningDown_AndReportsUnknownOverWater()
    {
        // Above the cold dry land: soil under the player, granite four cells down.
        Assert.Equal("Granite (below)", HudHost.Line(m_host.WalkAndRead(500.5f, 70f, -471.5f), "Rock"));
        // Sandstone beside the player one cell down is found before the column below is scanned.
        Program.Execute("place 501 69 -472 4");
        Assert.Equal("Sandstone", HudHost.Line(m_host.WalkAndRead(500.5f, 70.5f, -471.5f), "Rock"));
        Program.Execute("dig 501 69 -472");
        // Over the open ocean only water lies within 20 cells.
        Assert.Equal("Unknown", HudHost.Line(m_host.WalkAndRead(-200.5f, 70f, 0.5f), "Rock"));
    }

    [Theory]
    [InlineData(65f, "Copper possible")]
    [InlineData(66f, "No matching ore band")]
    [InlineData(2f, "Iron possible")]
    [InlineData(1f, "No matching ore band")]
    public void OreBands_DependOnRockAndHeight(float y, string ore)
    {
        Assert.Equal(ore, HudHost.Line(m_host.WalkAndRead(100.5f, y, 0.5f), "Ore"));
    }
}
