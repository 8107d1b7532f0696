/*
 * Makes random generator blocks give values every peer can reproduce. The block creates
 * SuRandomGeneratorElectricElement, which asks CircuitRandomSequence for a hash of the seed, cell
 * position, circuit step and a purpose number. Configure must enable the sequence first; otherwise
 * TryGet fails and the element runs the base simulation. SeedFromSessionId turns a session id into
 * such a seed.
 */
using Engine;
using Game;
using SuAPI;

namespace LanriZo.Engine;

public sealed class RandomGeneratorBlock : Game.RandomGeneratorBlock
{
	public override ElectricElement CreateElectricElement(SubsystemElectricity subsystemElectricity, int value, int x, int y, int z)
	{
		return new SuRandomGeneratorElectricElement(subsystemElectricity, new CellFace(x, y, z, GetFace(value)));
	}
}

public static class CircuitRandomSequence
{
	const uint FnvPrime = 16777619u;
	static uint s_seed;
	static bool s_enabled;

	public static void Configure(uint seed, bool enabled)
	{
		s_seed = seed;
		s_enabled = enabled;
	}

	/// <summary>
	/// FNV-1a over the UTF-16 code units, feeding each char's low byte then its high byte, so one
	/// id always yields the same seed.
	/// </summary>
	public static uint SeedFromSessionId(string sessionId)
	{
		if (String.IsNullOrEmpty(sessionId))
		{
			throw new InvalidOperationException("Circuit random sequence requires the active multiplayer session id.");
		}
		uint hash = 0x811c9dc5u;
		foreach (char value in sessionId)
		{
			hash = unchecked((hash ^ (byte)value) * FnvPrime);
			hash = unchecked((hash ^ (byte)(value >> 8)) * FnvPrime);
		}
		return hash;
	}

	/// <summary>
	/// Returns false with value 0 while disabled. The result depends only on the seed and the five
	/// inputs, each hashed as four little-endian bytes in this fixed order; reordering them changes
	/// every draw.
	/// </summary>
	public static bool TryGet(Point3 point, int circuitStep, int purpose, out uint value)
	{
		value = 0;
		if (!s_enabled)
		{
			return false;
		}

		uint hash = 0x811c9dc5u;
		Hash(ref hash, (int)s_seed);
		Hash(ref hash, point.X);
		Hash(ref hash, point.Y);
		Hash(ref hash, point.Z);
		Hash(ref hash, circuitStep);
		Hash(ref hash, purpose);
		value = hash;
		return true;
	}

	static void Hash(ref uint hash, int value)
	{
		hash = unchecked((hash ^ (byte)value) * FnvPrime);
		hash = unchecked((hash ^ (byte)(value >> 8)) * FnvPrime);
		hash = unchecked((hash ^ (byte)(value >> 16)) * FnvPrime);
		hash = unchecked((hash ^ (byte)(value >> 24)) * FnvPrime);
	}
}

public sealed class SuRandomGeneratorElectricElement : RandomGeneratorElectricElement
{
	readonly ModFieldRef<SuRandomGeneratorElectricElement, bool> m_clockAllowedField;
	readonly ModFieldRef<SuRandomGeneratorElectricElement, float> m_voltageField;

	public SuRandomGeneratorElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace)
	{
		var field = Program.ModManager?.ModParentField
			?? throw new InvalidOperationException("SuAPI ModParentField is unavailable for random circuit state.");
		m_clockAllowedField = field.BindFieldRef<SuRandomGeneratorElectricElement, bool>("m_clockAllowed");
		m_voltageField = field.BindFieldRef<SuRandomGeneratorElectricElement, float>("m_voltage");
	}

	public override bool Simulate()
	{
		CellFace face = CellFaces[0];
		int circuitStep = SubsystemElectricity.CircuitStep;
		if (!CircuitRandomSequence.TryGet(face.Point, circuitStep, 0, out uint draw))
		{
			return base.Simulate();
		}

		// References into the bound fields, so the writes below change the element's stored state
		// directly.
		ref bool clockAllowed = ref m_clockAllowedField.Invoke(this);
		ref float voltageValue = ref m_voltageField.Invoke(this);
		float oldVoltage = voltageValue;
		bool risingEdge = false;
		bool connectedToInput = false;
		for (int i = 0; i < Connections.Count; i++)
		{
			ElectricConnection connection = Connections[i];
			if (connection.ConnectorType == ElectricConnectorType.Output ||
				connection.NeighborConnectorType == ElectricConnectorType.Input)
			{
				continue;
			}
			// A low input re-arms clockAllowed; the first high input while armed is a rising edge
			// and disarms it, so a held-high input yields one new value.
			if (IsSignalHigh(connection.NeighborElectricElement.GetOutputVoltage(connection.NeighborConnectorFace)))
			{
				if (clockAllowed)
				{
					risingEdge = true;
					clockAllowed = false;
				}
			}
			else
			{
				clockAllowed = true;
			}
			connectedToInput = true;
		}

		if (connectedToInput)
		{
			if (risingEdge)
			{
				// The low four bits pick one of 16 levels from 0 to 1; a draw ending in 0x9 gives
				// 9/15 = 0.6.
				voltageValue = (draw & 15u) / 15f;
			}
		}
		else
		{
			// With no input connected the element re-rolls itself, using a purpose-1 draw for a
			// delay of 25 to 75 circuit steps (delay % 51 is 0..50).
			voltageValue = (draw & 15u) / 15f;
			CircuitRandomSequence.TryGet(face.Point, circuitStep, 1, out uint delay);
			int offset = 25 + (int)(delay % 51u);
			SubsystemElectricity.QueueElectricElementForSimulation(this, circuitStep + offset);
		}

		// Persists the voltage and reports a change only when the value actually moved.
		if (voltageValue == oldVoltage)
		{
			return false;
		}
		SubsystemElectricity.WritePersistentVoltage(face.Point, voltageValue);
		return true;
	}
}
