using Engine;
using Game;
using LanriZo.Engine;
using SuAPI;
using Xunit;

namespace Tests.Engine;

[Collection("Host")]
public sealed class SignSyncEngineTests : IDisposable
{
    public void Dispose() => EngineTestWorld.Close();

    [Fact]
    public void ASignWhoseInputRisesFiresOnceWithItsText()
    {
        var electricity = new SubsystemElectricity();
        var signs = new SubsystemSignBlockBehavior();
        EngineTestWorld.Open(new SubsystemGameInfo(), new SubsystemTerrain(), electricity, signs);
        var lever = new SwitchElectricElement(electricity, new CellFace(1, 64, 1, 0));
        electricity.AddElectricElement(lever);
        electricity.AddElectricElement(new SignElectricElement(electricity, new CellFace(2, 64, 1, 0)));
        signs.SetSignData(new Point3(2, 64, 1), new[] { "Hello", "from", "alice", "" }, new[] { new Color(255, 0, 0), Color.Black, Color.Black, Color.Black }, "");
        var fields = new ModParentField();
        var engine = new SignSyncEngine(new NetworkAvatarSpawner(fields, new ModParentMethod(), new EngineTestWorld.Diagnostics(), "test"), fields, new EngineTestWorld.Diagnostics());
        engine.Pump();
        var triggers = new List<SignSyncEngine.TriggerData>();

        Assert.Equal(0, engine.CaptureTriggers(triggers));
        fields.ModifyParentField(lever, "m_voltage", 1f, typeof(SwitchElectricElement));
        Assert.Equal(1, engine.CaptureTriggers(triggers));
        Assert.Equal(new[] { "Hello", "from", "alice", "" }, triggers[0].Lines);
        Assert.Equal(new Color(255, 0, 0).PackedValue, triggers[0].Colors[0]);
        Assert.Equal(0, engine.CaptureTriggers(triggers));
    }
}
