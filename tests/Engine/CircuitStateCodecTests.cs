/*
 * Checks that CircuitStateCodec carries per-chunk circuit state from host to client. Both peers
 * build the same counter and delay gate in chunk (0,0). The host's private fields are set through
 * ModParentField, captured into CircuitElementState records and applied one by one to a fresh
 * circuit. The client is then captured again and its fields are read back. The second test moves a
 * counter's state onto the gate's cell and expects Apply to refuse it.
 */
using Game;
using LanriZo.Engine;
using LanriZo.Protocol.Circuit;
using SuAPI;
using Xunit;

namespace Tests.Engine;

public class CircuitStateCodecTests
{
    /// <summary>
    /// Reads and writes the game's private fields by name and declaring type; the codec gets its
    /// own instance.
    /// </summary>
    private readonly ModParentField m_fields = new();
    private readonly CircuitStateCodec m_codec = new(new ModParentField());

    /// <summary>A counter and a delay gate on chunk (0,0), as both peers have them.</summary>
    private (SubsystemElectricity Electricity, CounterElectricElement Counter, BaseDelayGateElectricElement Gate) Circuit()
    {
        var electricity = new SubsystemElectricity();
        var counter = new CounterElectricElement(electricity, new CellFace(1, 64, 1, 4));
        var gate = new BaseDelayGateElectricElement(electricity, new CellFace(3, 64, 1, 4));
        electricity.AddElectricElement(counter);
        electricity.AddElectricElement(gate);
        return (electricity, counter, gate);
    }

    private List<CircuitElementState> Capture(SubsystemElectricity electricity)
    {
        var states = new List<CircuitElementState>();
        // The codec's error text becomes the assertion message, so a failed capture shows why.
        Assert.True(m_codec.CaptureChunk(electricity, 0, 0, states, out string error), error);
        return states;
    }

    [Fact]
    public void HostStateCapturedAndAppliedOnTheClientReadsBackTheSame()
    {
        var host = Circuit();
        m_fields.ModifyParentField(host.Counter, "m_counter", 3, typeof(CounterElectricElement));
        m_fields.ModifyParentField(host.Counter, "m_overflow", true, typeof(CounterElectricElement));
        m_fields.ModifyParentField(host.Counter, "m_resetAllowed", true, typeof(CounterElectricElement));
        // The gate's current voltage is set to 10/15.
        m_fields.ModifyParentField(host.Gate, "m_voltage", 10 / 15f, typeof(BaseDelayGateElectricElement));
        // Queues a voltage of 1 four steps past the host's current circuit step. Apply below is
        // given that host step, and the client check looks for the entry at key 4.
        m_fields.GetParentField<Dictionary<int, float>>(host.Gate, "m_voltagesHistory", typeof(BaseDelayGateElectricElement))[host.Electricity.CircuitStep + 4] = 1f;
        List<CircuitElementState> sent = Capture(host.Electricity);

        var client = Circuit();
        foreach (CircuitElementState state in sent)
            Assert.True(m_codec.Apply(client.Electricity, state, host.Electricity.CircuitStep, out string error), error);

        // Equal hashes of what was sent and of a fresh capture from the client show that every
        // captured value arrived, not just the three fields checked after it.
        Assert.Equal(m_codec.ComputeHash(sent), m_codec.ComputeHash(Capture(client.Electricity)));
        Assert.Equal(3, m_fields.GetParentField<int>(client.Counter, "m_counter", typeof(CounterElectricElement)));
        Assert.True(m_fields.GetParentField<bool>(client.Counter, "m_overflow", typeof(CounterElectricElement)));
        Assert.Equal(1f, m_fields.GetParentField<Dictionary<int, float>>(client.Gate, "m_voltagesHistory", typeof(BaseDelayGateElectricElement))[4]);
    }

    [Fact]
    public void StateForAnotherElementTypeIsRefused()
    {
        var host = Circuit();
        // The counter is the element at x = 1; its state is moved to x = 3, where the client has a
        // delay gate instead.
        CircuitElementState counterState = Capture(host.Electricity).First(s => s.X == 1);
        counterState.X = 3;

        // Apply is refused because the state's element type does not match the element found in
        // that cell, and the error names the type code.
        Assert.False(m_codec.Apply(Circuit().Electricity, counterState, 0, out string error));
        Assert.Contains("type code", error);
    }
}
