using Game;
using SuAPI;

namespace LanriZo.Engine;

/// <summary>
/// Installs host/client GUI sinks for an individual player's interface component.
/// </summary>
public sealed class SuComponentGuiExtension : UpdateExtension<ComponentGui>
{
	private readonly MultiplayerComponentExtensions m_owner;

	/// <summary>True after SuAPI attaches the component to its entity.</summary>
	public bool IsAttached { get; private set; }

	/// <summary>Optional client sink for existing world-control UI.</summary>
	public IWorldControlGuiSink? WorldControlSink { get; set; }

	/// <summary>Optional client sink for existing mount UI.</summary>
	public IMountGuiSink? MountSink { get; set; }

	internal SuComponentGuiExtension(ComponentGui host, MultiplayerComponentExtensions owner)
		: base(host) => m_owner = owner ?? throw new ArgumentNullException(nameof(owner));

	/// <inheritdoc/>
	public override void Attached() => IsAttached = true;

	/// <inheritdoc/>
	public override void Update(float dt)
	{
		// When the owner refuses GUI preparation, both sinks are dropped. They stay null until
		// something assigns them again.
		if (!m_owner.PrepareGui(Host))
		{
			ClearSinks();
		}

		// The player is null when the entity has none, and the sinks receive that null.
		ComponentPlayer? player = Host.Entity?.FindComponent<ComponentPlayer>();
		WorldControlSink?.TryAcceptWorldControl(Host, player);
		MountSink?.TryAcceptMount(Host, player);
		base.Update(dt);
	}

	/// <summary>Releases sink references.</summary>
	internal void ClearSinks()
	{
		WorldControlSink = null;
		MountSink = null;
	}

	/// <inheritdoc/>
	public override void Detached()
	{
		// Detaching hands this extension back to the owner to be released.
		IsAttached = false;
		m_owner.Release(this);
	}
}
