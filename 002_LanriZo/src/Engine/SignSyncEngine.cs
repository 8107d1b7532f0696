/*
 * Keeps sign text in step between host and clients through the game's sign behaviour subsystem.
 * Pump must run before the other calls: it caches the current project and sign subsystem and
 * resets edge state and trigger ids when the project changes. CaptureTriggers finds signs whose
 * electric input just went high and PresentTrigger shows a received trigger to local players.
 * TryCapture builds a sorted table and fingerprint of all signs, TryApplyClientEdits accepts
 * limited edits near a client's avatar, and TryApplyHostState makes the local table match a host
 * snapshot.
 */
using Engine;
using Game;
using GameEntitySystem;
using SuAPI;
using LanriZo.Modules;
using LanriZo.Net;
using LanriZo.Protocol;

namespace LanriZo.Engine;

/// <summary>
/// Sign-block replica. It carries the complete text and colour table of every sign and reports signs whose electric input rises.
/// </summary>
public sealed class SignSyncEngine
{
	/// <summary>
	/// One rising-edge report: a sequential id, game time in milliseconds, the sign position, and
	/// exactly four lines and packed colours.
	/// </summary>
	public sealed class TriggerData
	{
		public long EventId;
		public long ServerTick;
		public int X;
		public int Y;
		public int Z;
		public string[] Lines;
		public uint[] Colors;
	}

	/// <summary>
	/// Every line and colour array built here has exactly this many entries; shorter sign data is
	/// padded with empty strings and colour 0.
	/// </summary>
	private const int LineEditControlsCount = 4;
	private const int MaximumBlockEdits = 64;
	private const int MaximumY = 255;

	private readonly NetworkAvatarSpawner m_spawner;
	private readonly IModParentField m_parentField;
	private readonly IModuleDiagnostics m_diagnostics;
	private Project? m_project;
	private SubsystemSignBlockBehavior? m_behavior;
	private int m_sessionSerial;
	private long m_nextTriggerId;
	/// <summary>
	/// Last seen input state per sign, keyed by "x,y,z", used to detect rising edges across calls.
	/// </summary>
	private readonly Dictionary<string, bool> m_signInputHigh = new(StringComparer.Ordinal);
	private readonly List<TriggerData> m_triggerScratch = new(8);
	private readonly List<PlayerData> m_localPlayersScratch = new(4);

	public SignSyncEngine(NetworkAvatarSpawner spawner, IModParentField parentField, IModuleDiagnostics diagnostics)
	{
		m_spawner = spawner ?? throw new ArgumentNullException(nameof(spawner));
		m_parentField = parentField ?? throw new ArgumentNullException(nameof(parentField));
		m_diagnostics = diagnostics;
	}

	public int SessionSerial => m_sessionSerial;

	/// <summary>Resolves live game references once per <see cref="Project"/>.</summary>
	public void Pump()
	{
		var project = GameManager.Project;
		if (!ReferenceEquals(project, m_project))
		{
			m_project = project;
			m_behavior = null;
			// The serial lets callers tell a new project from the old one; edge state and trigger
			// ids restart so stale positions cannot suppress new edges.
			m_sessionSerial++;
			m_signInputHigh.Clear();
			m_nextTriggerId = 0;
		}

		if (m_project is null)
		{
			m_behavior = null;
			return;
		}

		// Looked up lazily, so a subsystem not present yet is retried on later calls.
		m_behavior ??= m_project.FindSubsystem<SubsystemSignBlockBehavior>(false);
	}

	/// <summary>
	/// Rising-edge detection of the signs' electric inputs. Each sign whose input became high since the last call is reported with its current text.
	/// </summary>
	public int CaptureTriggers(List<TriggerData> target)
	{
		if (target is null)
		{
			throw new ArgumentNullException(nameof(target));
		}

		target.Clear();
		if (m_behavior is null || m_project is null)
		{
			return 0;
		}

		var electricity = m_project.FindSubsystem<SubsystemElectricity>(false);
		if (electricity is null)
		{
			return 0;
		}

		// Reads the electricity subsystem's private element dictionary through SuAPI; only its
		// keys are used.
		if (m_parentField.GetParentField(electricity, "m_electricElements", typeof(SubsystemElectricity)) is not System.Collections.IDictionary elements)
		{
			return 0;
		}

		foreach (object? key in elements.Keys)
		{
			if (key is not SignElectricElement sign || sign.CellFaces.Count == 0)
			{
				continue;
			}

			// High if any neighbour output feeding this sign is high; the sign's own outputs are
			// skipped.
			bool high = false;
			foreach (var connection in sign.Connections)
			{
				if (connection.ConnectorType == ElectricConnectorType.Output ||
					connection.NeighborConnectorType == ElectricConnectorType.Input)
				{
					continue;
				}

				if (ElectricElement.IsSignalHigh(connection.NeighborElectricElement.GetOutputVoltage(connection.NeighborConnectorFace)))
				{
					high = true;
					break;
				}
			}

			CellFace face = sign.CellFaces[0];
			string signKey = face.X + "," + face.Y + "," + face.Z;
			// A sign not seen before counts as previously low, so one already high at its first
			// check fires once.
			bool previous = m_signInputHigh.TryGetValue(signKey, out bool known) && known;
			m_signInputHigh[signKey] = high;
			if (!high || previous)
			{
				continue;
			}

			var data = m_behavior.GetSignData(new Point3(face.X, face.Y, face.Z));
			if (data is null)
			{
				continue;
			}

			// ServerTick is game time in milliseconds, or 0 when there is no time subsystem.
			var trigger = new TriggerData
			{
				EventId = ++m_nextTriggerId,
				ServerTick = (long)((m_project.FindSubsystem<SubsystemTime>(false)?.GameTime ?? 0.0) * 1000.0),
				X = face.X,
				Y = face.Y,
				Z = face.Z,
				Lines = new string[LineEditControlsCount],
				Colors = new uint[LineEditControlsCount],
			};
			for (int i = 0; i < LineEditControlsCount; i++)
			{
				// Pads or truncates to four entries: a missing line becomes empty and a missing
				// colour 0.
				trigger.Lines[i] = data.Lines is not null && i < data.Lines.Length ? data.Lines[i] ?? string.Empty : string.Empty;
				trigger.Colors[i] = data.Colors is not null && i < data.Colors.Length ? data.Colors[i].PackedValue : 0;
			}
			target.Add(trigger);
		}

		return target.Count;
	}

	/// <summary>
	/// Shows the triggered sign text as a small message to the local players.
	/// </summary>
	public bool PresentTrigger(SignTriggerEvent message, out string? reason)
	{
		reason = null;
		if (m_project is null)
		{
			reason = "no-project";
			return false;
		}

		// Rejects messages not carrying exactly four lines and four colours.
		if (message.Lines.Count != LineEditControlsCount || message.Colors.Count != LineEditControlsCount)
		{
			reason = "line-count";
			return false;
		}
		if (!m_spawner.TryCollectLocalPlayers(m_project, m_localPlayersScratch, out _, out reason))
		{
			return false;
		}

		// Lines are joined with newlines and outer blank lines trimmed; removing each
		// backslash-newline pair joins a line ending in a backslash with the next.
		string displayText = string.Join("\n", message.Lines).Trim('\n').Replace("\\\n", "");
		// Only the first colour is used; black becomes white, then the colour is scaled so its
		// largest component is 255, e.g. (100, 50, 0) times 2.55 gives roughly (255, 128, 0).
		var brightestColor = new Color(message.Colors[0]);
		if (brightestColor == Color.Black)
		{
			brightestColor = Color.White;
		}
		int maximumComponent = Math.Max(brightestColor.R, Math.Max(brightestColor.G, brightestColor.B));
		if (maximumComponent > 0)
		{
			brightestColor *= 255f / maximumComponent;
		}

		for (int i = 0; i < m_localPlayersScratch.Count; i++)
		{
			m_localPlayersScratch[i].ComponentPlayer?.ComponentGui?.DisplaySmallMessage(displayText, brightestColor, true, true);
		}
		return true;
	}

	/// <summary>Returns payload-aligned block table in deterministic coordinate order.</summary>
	public bool TryCapture(List<SignRecordData>? target, out long fingerprint, out string? reason)
	{
		// A null target still yields the fingerprint.
		if (target is not null)
		{
			target.Clear();
		}
		fingerprint = 0;
		reason = null;

		if (m_behavior is null)
		{
			reason = "sign-subsystem-missing";
			return false;
		}

		try
		{
			if (m_parentField.GetParentField<System.Collections.IDictionary>(m_behavior, "m_textsByPoint", typeof(SubsystemSignBlockBehavior)) is not System.Collections.IDictionary byPoint)
			{
				reason = "sign-table-missing";
				return false;
			}
			var points = new List<Point3>(byPoint.Keys.Count);
			foreach (var key in byPoint.Keys)
			{
				if (key is Point3 point)
				{
					points.Add(point);
				}
			}
			// Ordering by X, then Y, then Z makes record order, and so the fingerprint,
			// independent of dictionary order.
			points.Sort((a, b) =>
			{
				int comparison = a.X.CompareTo(b.X);
				return comparison != 0 ? comparison : (a.Y.CompareTo(b.Y) != 0 ? a.Y.CompareTo(b.Y) : a.Z.CompareTo(b.Z));
			});

			var records = new List<SignRecordData>(points.Count);
			for (int i = 0; i < points.Count; i++)
			{
				Point3 point = points[i];
				SignData? data = m_behavior.GetSignData(point);
				if (data is null)
				{
					// Points whose sign data is null are left out of both the table and the
					// fingerprint.
					continue;
				}
				var lines = new string[LineEditControlsCount];
				var colors = new uint[LineEditControlsCount];
				for (int j = 0; j < LineEditControlsCount; j++)
				{
					lines[j] = data.Lines is not null && j < data.Lines.Length ? data.Lines[j] ?? string.Empty : string.Empty;
					colors[j] = data.Colors is not null && j < data.Colors.Length ? data.Colors[j].PackedValue : 0;
				}
				records.Add(new SignRecordData(point.X, point.Y, point.Z, lines, colors, data.Url ?? string.Empty));
			}

			if (target is not null)
			{
				target.AddRange(records);
			}
			fingerprint = SignCodec.Hash(records);
			return true;
		}
		catch (Exception e)
		{
			reason = "sign-capture:" + e.GetType().Name + ":" + e.Message;
			return false;
		}
	}

	/// <summary>Validated partial edits for the host overlay.</summary>
	public bool TryApplyClientEdits(int clientId, IReadOnlyList<SignRecordData>? edits, out string? reason)
	{
		reason = null;
		if (m_behavior is null)
		{
			reason = "sign-subsystem-missing";
			return false;
		}
		// A null or empty batch is a successful no-op.
		if (edits is null || edits.Count == 0)
		{
			return true;
		}
		if (edits.Count > MaximumBlockEdits)
		{
			reason = "edit-count:" + edits.Count;
			return false;
		}
		// Only a client with a spawned avatar body may edit; its position bounds the reach check.
		if (!m_spawner.TryGet(clientId, out var player) || player?.ComponentPlayer?.ComponentBody is null)
		{
			reason = "client-" + clientId + "-has-no-avatar";
			return false;
		}

		Vector3 playerPosition = player.ComponentPlayer.ComponentBody.Position;
		var terrain = m_project?.FindSubsystem<SubsystemTerrain>(false);
		// Each edit is checked and written in turn, so when a later one fails the earlier ones are
		// already written and the method still returns false.
		for (int i = 0; i < edits.Count; i++)
		{
			SignRecordData edit = edits[i];
			if (edit is null)
			{
				reason = "edit-null";
				return false;
			}
			if (!HasLineCount(edit.Lines) || !HasLineCount(edit.Colors))
			{
				reason = "edit-line-count:" + edit.Describe();
				return false;
			}
			var point = new Point3(edit.X, edit.Y, edit.Z);
			if (point.Y < 0 || point.Y > MaximumY)
			{
				reason = "edit-y:" + point.Y;
				return false;
			}
			// The block centre must lie within 10 units of the avatar's position.
			if (Vector3.Distance(playerPosition, new Vector3(point.X + 0.5f, point.Y + 0.5f, point.Z + 0.5f)) > 10f)
			{
				reason = "edit-distance:" + edit.Describe();
				return false;
			}
			if (terrain?.Terrain is null)
			{
				reason = "terrain-missing";
				return false;
			}
			int block = Game.Terrain.ExtractContents(terrain.Terrain.GetCellValue(point.X, point.Y, point.Z));
			// The cell must hold a block whose BlocksManager entry is a SignBlock; id 0 and
			// out-of-range ids are rejected.
			if (block <= 0 || block >= BlocksManager.Blocks.Length || BlocksManager.Blocks[block] is not SignBlock)
			{
				reason = "edit-not-sign:" + edit.Describe();
				return false;
			}
			var lines = new string[LineEditControlsCount];
			var colors = new Color[LineEditControlsCount];
			for (int j = 0; j < LineEditControlsCount; j++)
			{
				lines[j] = edit.Lines[j] ?? string.Empty;
				colors[j] = new Color(edit.Colors[j]);
			}
			m_behavior.SetSignData(point, lines, colors, edit.Url ?? string.Empty);
		}
		return true;
	}

	private static bool HasLineCount<T>(IReadOnlyCollection<T>? values)
	{
		return values is not null && values.Count == LineEditControlsCount;
	}

	/// <summary>Replaces the client block table with host state. Missing entries are removed to reflect block destruction.</summary>
	public bool TryApplyHostState(IReadOnlyList<SignRecordData>? state, out string? reason)
	{
		reason = null;
		if (m_behavior is null)
		{
			reason = "sign-subsystem-missing";
			return false;
		}
		try
		{
			if (m_parentField.GetParentField<System.Collections.IDictionary>(m_behavior, "m_textsByPoint", typeof(SubsystemSignBlockBehavior)) is not System.Collections.IDictionary byPoint)
			{
				reason = "sign-table-missing";
				return false;
			}

			// Points written from the snapshot; every other point in the private table is removed
			// afterwards, and null records add nothing.
			var present = new HashSet<Point3>();
			if (state is not null)
			{
				for (int i = 0; i < state.Count; i++)
				{
					SignRecordData record = state[i];
					if (record is null)
					{
						continue;
					}
					var point = new Point3(record.X, record.Y, record.Z);
					present.Add(point);
					var lines = new string[LineEditControlsCount];
					var colors = new Color[LineEditControlsCount];
					for (int j = 0; j < LineEditControlsCount; j++)
					{
						lines[j] = record.Lines[j] ?? string.Empty;
						colors[j] = new Color(record.Colors[j]);
					}
					m_behavior.SetSignData(point, lines, colors, record.Url ?? string.Empty);
				}
			}

			// Keys are collected first so the table is not changed while its keys are being
			// enumerated.
			var toRemove = new List<Point3>();
			foreach (var key in byPoint.Keys)
			{
				if (key is Point3 point && !present.Contains(point))
				{
					toRemove.Add(point);
				}
			}
			for (int i = 0; i < toRemove.Count; i++)
			{
				byPoint.Remove(toRemove[i]);
			}
			return true;
		}
		catch (Exception e)
		{
			reason = "sign-apply:" + e.GetType().Name + ":" + e.Message;
			return false;
		}
	}
}
