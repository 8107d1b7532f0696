/*
 * Checks that circuit state captured on a host electricity subsystem reappears on a client
 * replica, and that a host update spanning several circuit steps hands each new step to the host
 * step-boundary callback. The first case builds two identical lever-and-LED setups, captures the
 * host's chunk (0,0) with the codec and applies only the non-display states to the client's world
 * engine before refreshing its displays. The second case runs a played host world and stops it in
 * a finally block. Dispose closes the engine test world after each case.
 */
using Game;
using LanriZo.Engine;
using LanriZo.Protocol.Circuit;
using LanriZo.Terrain;
using SuAPI;
using Xunit;

namespace Tests.Engine;

[Collection("Host")]
public sealed class CircuitWorldEngineTests : IDisposable
{
    /// <summary>
    /// One field accessor is shared by the codec, the world engine and the input sink, so they all
    /// read and write element fields the same way.
    /// </summary>
    private readonly ModParentField m_fields = new();

    public void Dispose() => EngineTestWorld.Close();

    /// <summary>A lever switch touching an LED on chunk (0,0), as both peers have them.</summary>
    private static (SubsystemElectricity Electricity, SwitchElectricElement Lever, LedElectricElement Lamp) SwitchAndLamp()
    {
        var electricity = new SubsystemElectricity();
        // The lever at x 1 and the lamp at x 2 are neighbours with the same y 64, z 1 and face 5,
        // and both lie in chunk (0,0), the chunk that CaptureChunk reads below.
        var lever = new SwitchElectricElement(electricity, new CellFace(1, 64, 1, 5));
        var lamp = new LedElectricElement(electricity, new CellFace(2, 64, 1, 5));
        electricity.AddElectricElement(lever);
        electricity.AddElectricElement(lamp);
        return (electricity, lever, lamp);
    }

    [Fact]
    public void HostLeverDeltaLightsTheClientLamp()
    {
        var codec = new CircuitStateCodec(m_fields);
        var host = SwitchAndLamp();
        // Writes 1 into the lever's m_voltage through its SwitchElectricElement declaration; the
        // 0.01 s update then lets the host circuit run before the capture.
        m_fields.ModifyParentField(host.Lever, "m_voltage", 1f, typeof(SwitchElectricElement));
        host.Electricity.Update(0.01f);
        var states = new List<CircuitElementState>();
        Assert.True(codec.CaptureChunk(host.Electricity, 0, 0, states, out string error), error);

        var client = SwitchAndLamp();
        EngineTestWorld.Open(client.Electricity);
        var world = new CircuitWorldEngine(new TerrainBridge { ClientReplica = true }, codec, m_fields, new ModParentMethod(), new CircuitUseInputSink(m_fields));
        // A delta carries no display states: the lever's state is applied, then the client's displays follow it.
        foreach (CircuitElementState state in states.Where(s => !CircuitStateCodec.IsDisplayElementType(s.ElementType)))
            Assert.True(world.Apply(state, host.Electricity.CircuitStep, out error), error);
        world.RefreshClientDisplayElements();

        // A lamp voltage of 1 shows that the refresh made the client display follow the applied
        // lever state.
        Assert.Equal(1f, m_fields.GetParentField<float>(client.Lamp, "m_voltage", typeof(LedElectricElement)));
    }

    /// <summary>A host frame long enough for several circuit steps: each step that runs first passes the host gate.</summary>
    [Fact]
    public void HostFrameOfSeveralStepsPassesEachStepThroughTheHostGate()
    {
        GameEntitySystem.Project project = HostPeerWorld.Play();
        try
        {
            var electricity = project.FindSubsystem<SubsystemElectricity>()!;
            var gated = new HashSet<int>();
            // The callback records each step number and returns true whatever Add reports, so a
            // step seen twice still passes the gate.
            CircuitSimulationPauseSignal.SetHostStepBoundary(step => gated.Add(step) || true);
            int before = electricity.CircuitStep;
            ((IUpdateable)electricity).Update(0.05f);

            // The 0.05 s update must advance at least two steps, or a single step would not show
            // per-step gating.
            Assert.True(electricity.CircuitStep - before >= 2);
            // The range runs from before+1 through the final step: with before 10 and CircuitStep
            // 13 it is {11, 12, 13}, and the gated set is checked against it.
            Assert.Subset(gated, Enumerable.Range(before + 1, electricity.CircuitStep - before).ToHashSet());
        }
        finally
        {
            HostPeerWorld.Stop();
        }
    }
}
