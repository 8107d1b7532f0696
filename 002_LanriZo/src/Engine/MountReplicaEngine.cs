/*
 * Replicates mounting and dismounting between a host and its clients. Each frame, Pump does one of
 * two things: on a client it installs this object as the mount sink of the local player's GUI
 * extension, and on the host it registers mount entities and broadcasts the host player's own
 * riding changes. On a client, TryAcceptMount turns a mount button press or toggle input into a
 * sequenced request raised through RequestSubmitted. The host executes requests with
 * TryExecuteHostRequest, and TryPresentState applies the mount states it broadcasts. Two
 * dictionaries kept in step map integer mount keys to entities and back; boats get negative keys
 * from AcquireBoatKey. The three resolver delegates must be set by the owner, and while they are
 * unset, lookups through them yield null, false or 0.
 */
using System;
using System.Collections.Generic;
using GameEntitySystem;
using Game;
using LanriZo.Engine;
using LanriZo.Modules;
using SuAPI;
using LanriZo.Creatures;
using LanriZo.Net;
using ModelProj = global::GameEntitySystem.Project;
using ModelVector3 = global::Engine.Vector3;

namespace LanriZo.Engine
{
	//<summary>乘骑核心：轮询 UI 拦截、骑手自管、状态重建与主机 owner 逻辑。</summary>
	public sealed class MountReplicaEngine : IMountGuiSink, IMountReplicaPort
	{
		/// <summary>
		/// State codes carried in MountStateData.State: Mounting and Dismounting are produced here,
		/// Dismounted is only recognised as a dismount when presenting, and Rejected is the default
		/// outcome of a host request.
		/// </summary>
		private const int StateMounting = 1;
		private const int StateDismounting = 3;
		private const int StateDismounted = 4;
		private const int StateRejected = 5;

		//<summary>Client entry: an Interact-button passenger request offered to the session.</summary>
		public event Action<MountRequestData> RequestSubmitted;
		//<summary>Host entry: an authoritative mount state to broadcast.</summary>
		public event Action<MountStateData> StateBroadcast;

		private readonly IModParentField m_parentField;
		private readonly ICreatureWorld m_creatureWorld;
		private readonly IModuleDiagnostics m_diagnostics;
		private readonly HashSet<string> m_loggedOnce = new HashSet<string>(StringComparer.Ordinal);
		private readonly string m_ownerId;
		/// <summary>
		/// Last state presented for each remote client id, stored for both mounting and
		/// dismounting; it is only read for its count in Describe.
		/// </summary>
		private readonly Dictionary<int, MountStateData> m_remoteRiderStates = new Dictionary<int, MountStateData>();
		//<summary>Authoritative (host) mount keys. Boats receive negative keys there.</summary>
		private readonly Dictionary<int, Entity> m_entityByKey = new Dictionary<int, Entity>();
		/// <summary>
		/// Reverse of m_entityByKey; each registration path writes both maps so KeyOfEntity and
		/// ResolveMountEntity agree.
		/// </summary>
		private readonly Dictionary<Entity, int> m_keyByEntity = new Dictionary<Entity, int>();
		/// <summary>
		/// Starts at 0, so the first request carries sequence 1.
		/// </summary>
		private long m_nextRequestSequence;
		/// <summary>
		/// Highest StateSequence applied to the local rider; presented states with Sequence 0 at or
		/// below it are dropped as stale or duplicate.
		/// </summary>
		private long m_lastLocalStateSequence;
		/// <summary>
		/// Decremented on each new boat, giving -1, -2, -3 and so on.
		/// </summary>
		private int m_nextBoatKey = -1;
		private bool m_localRiding;
		/// <summary>
		/// On the host, this remembers the key being ridden so that a later dismount broadcast can
		/// still name the mount after the player has left it.
		/// </summary>
		private int m_localRideKey;
		//<summary>Host: the mount its own player rides (as last broadcast) and the sequence of its own states.</summary>
		private Entity m_hostRideEntity;
		private long m_hostStateSequence;
		/// <summary>
		/// Project seen on the previous pump; when it changes, the GUI sink and the host ride are
		/// reset.
		/// </summary>
		private ModelProj m_guiProject;
		private SuComponentGuiExtension m_gui;
		private readonly MultiplayerComponentExtensions m_components;

		public MountReplicaEngine(
			IModParentField parentField,
			ICreatureWorld creatureWorld,
			IModuleDiagnostics diagnostics,
			string ownerId,
			MultiplayerComponentExtensions components)
		{
			// parentField is needed to write look angles in TryExecuteRequest and components for
			// local-player and GUI lookups; creatureWorld and diagnostics may be null, and every
			// use of them checks for that.
			m_parentField = parentField ?? throw new ArgumentNullException("parentField");
			m_components = components
				?? throw new ArgumentNullException(nameof(components));
			m_creatureWorld = creatureWorld;
			m_diagnostics = diagnostics;
			// An empty or null owner id falls back to a fixed name used when logging.
			m_ownerId = string.IsNullOrEmpty(ownerId) ? "mount-sync" : ownerId;
		}

		//<summary>Called once per frame: on a client swaps the installed sink when the local player's GUI changes; on the host registers the world's mounts and broadcasts its own player's riding.</summary>
		public void Pump(bool clientReplica)
		{
			ModelProj project = GameManager.Project;
			// A new or unloaded world drops the old GUI sink and forgets the host's ride, so the
			// next host pump broadcasts the current riding state again.
			if (!ReferenceEquals(project, m_guiProject))
			{
				DetachGui();
				m_guiProject = project;
				m_hostRideEntity = null;
			}

			if (project == null) return;
			// The host intercepts nothing: its own mounting runs through the game's native input,
			// and PumpHostRiding only observes the result.
			if (!clientReplica)
			{
				DetachGui();
				PumpHostRiding(project);
				return;
			}
			SubsystemPlayers players = project.FindSubsystem<SubsystemPlayers>(false);
			if (players == null || players.ComponentPlayers.Count == 0)
			{
				DetachGui();
				return;
			}

			ComponentPlayer localPlayer = null;
			foreach (ComponentPlayer player in players.ComponentPlayers)
			{
				if (m_components.IsLocalPlayer(player))
				{
					localPlayer = player;
					break;
				}
			}

			if (m_components.TryGetGui(localPlayer?.ComponentGui, out SuComponentGuiExtension gui))
			{
				// Switching to a different GUI extension first clears the sink on the previous
				// one.
				if (!ReferenceEquals(gui, m_gui)) DetachGui();
				gui.MountSink = this;
				m_gui = gui;
				LogThrottled("gui-attached", "乘骑拦截已挂接到本机玩家的 SuComponentGuiExtension", 60000);
				return;
			}

			DetachGui();
		}

		//<summary>Host: registers the world's mounts under their creature keys, and broadcasts its own player's mounting and dismounting (the engine's native mount input did it).</summary>
		private void PumpHostRiding(ModelProj project)
		{
			foreach (Entity entity in project.Entities)
			{
				// Only entities with a ComponentMount are asked for a key; a null resolver or a
				// result of 0 or below leaves the entity unregistered.
				int key = entity.FindComponent<ComponentMount>() != null ? HostKeyResolver?.Invoke(entity) ?? 0 : 0;
				if (key > 0) RegisterHostMountEntity(entity, key);
			}

			ComponentPlayer localPlayer = null;
			SubsystemPlayers players = project.FindSubsystem<SubsystemPlayers>(false);
			if (players != null)
			{
				foreach (ComponentPlayer player in players.ComponentPlayers)
				{
					if (m_components.IsLocalPlayer(player))
					{
						localPlayer = player;
						break;
					}
				}
			}
			ComponentBody mountBody = localPlayer?.ComponentRider?.Mount?.ComponentBody;
			Entity mountEntity = mountBody?.Entity;
			// A broadcast is sent only when the ridden entity changes, not every frame.
			if (ReferenceEquals(mountEntity, m_hostRideEntity)) return;
			// On dismount the entity is null, so the key of the previous mount is reused: riding
			// key 7 and then stepping off broadcasts Dismounting with key 7.
			int mountKey = mountEntity != null ? KeyOfEntity(mountEntity) : m_localRideKey;
			// A creature without a network key yet cannot be named to the clients: wait for its key.
			if (mountEntity != null && mountKey == 0) return;
			m_hostRideEntity = mountEntity;
			m_localRiding = mountEntity != null;
			m_localRideKey = mountEntity != null ? mountKey : 0;
			// The pose sent is the mount's body when riding, otherwise the player's own body, and
			// zero and identity when neither exists.
			ComponentBody poseBody = mountBody ?? localPlayer?.ComponentBody;
			// The host's own players are client 0.
			MountStateData state = new MountStateData(0, 0, ++m_hostStateSequence,
				mountEntity != null ? StateMounting : StateDismounting, mountKey,
				poseBody?.Position ?? ModelVector3.Zero, poseBody?.Rotation ?? global::Engine.Quaternion.Identity);
			LogThrottled("host-state:" + state.StateSequence, "主机本机乘骑状态：" + state.Describe(), 2000);
			BroadcastState(state);
		}

		private void DetachGui()
		{
			// The sink is cleared only if it still points here, so a sink installed by someone
			// else is left alone.
			if (m_gui != null && ReferenceEquals(m_gui.MountSink, this)) m_gui.MountSink = null;
			m_gui = null;
		}

		//<summary>Intercepts the GUI's mount button press (or the mount toggle input) and submits a request.</summary>
		public bool TryAcceptMount(ComponentGui gui, ComponentPlayer player)
		{
			if (player == null) return false;

			bool clicked = false;
			try
			{
				// The private button widget is read by reflection; any failure is treated as no
				// click.
				clicked = (Game.Program.ModManager?.ModParentField?.GetParentField<object>(
					gui,
					"m_mountButtonWidget",
					typeof(ComponentGui)) as ButtonWidget)?.IsClicked == true;
			}
			catch (Exception)
			{
			}
			if (!clicked && player.ComponentInput?.PlayerInput.ToggleMount != true) return false;

			ComponentRider rider = player.ComponentRider;
			if (rider == null) return false;

			// Riding preference: if currently riding, dismount; otherwise nearest mount.
			bool wantsMount = rider.Mount == null;
			// When already riding, no mount is searched and the request carries key 0 with Mount
			// false.
			ComponentMount mount = wantsMount ? rider.FindNearestMount() : null;
			int mountKey = 0;
			// The key can be 0 when the nearest mount has no known key; the host then falls back
			// to its own nearest-mount search.
			if (mount != null) mountKey = KeyOfEntity(mount.ComponentBody?.Entity);

			// The press is cleared before the request is raised, so the same button edge or toggle
			// is not seen again on later polls.
			ConsumeMountEdge(gui, player);
			// 0 是空值，推进序号绝不能让 sequence 绕回 0。
			m_nextRequestSequence = m_nextRequestSequence <= 0 ? 1 : m_nextRequestSequence + 1;
			MountRequestData request = new MountRequestData(
				m_nextRequestSequence,
				wantsMount,
				mountKey,
				player.ComponentBody.Position,
				player.ComponentBody.Rotation,
				player.ComponentLocomotion?.LookAngles ?? global::Engine.Vector2.Zero);
			LogThrottled("request", "乘骑请求已提交：" + request.Describe(), 2000);
			// Returns true even when nobody is subscribed, because the input has already been
			// consumed.
			RequestSubmitted?.Invoke(request);
			return true;
		}

		private void ConsumeMountEdge(ComponentGui gui, ComponentPlayer player)
		{
			try
			{
				var btn = Game.Program.ModManager?.ModParentField?.GetParentField<object>(
					gui,
					"m_mountButtonWidget",
					typeof(ComponentGui)) as ButtonWidget;
				if (btn != null)
				{
					// Resets IsClicked and IsTapped through their property backing fields on
					// ClickableWidget, because those properties expose no public way to clear
					// them.
					Game.Program.ModManager?.ModParentField?.ModifyParentField(btn,
						"<IsClicked>k__BackingField", false, typeof(ClickableWidget));
					Game.Program.ModManager?.ModParentField?.ModifyParentField(btn,
						"<IsTapped>k__BackingField", false, typeof(ClickableWidget));
				}
			}
			catch (Exception)
			{
			}

			ComponentInput cinput = player.Entity?.FindComponent<ComponentInput>();
			if (cinput == null) return;
			// The input is written back into m_playerInput after ToggleMount is cleared, so the
			// change takes effect even if PlayerInput is held by value.
			PlayerInput input = cinput.PlayerInput;
			input.ToggleMount = false;
			Game.Program.ModManager?.ModParentField?.ModifyParentField(cinput,
				"m_playerInput", input, typeof(ComponentInput));
		}

		//<summary>客端呈现主机给的状态（乘骑或从坐骑下来）。</summary>
		public bool TryPresentState(in MountStateData state)
		{
			ModelProj project = GameManager.Project;
			if (project == null)
			{
				LogThrottled("present-no-project", "没有世界", 5000);
				return false;
			}

			SubsystemPlayers players = project.FindSubsystem<SubsystemPlayers>(false);
			// The avatar registry is tried first; the local player is searched only when the
			// registry has no match.
			ComponentPlayer rider = ResolveAvatarRider(state.RiderClientId);
			// Fallback if not found in the registry and the rider is this peer's own client id: the local player.
			bool isLocal = false;
			if (rider == null && players != null && IsLocalRider?.Invoke(state.RiderClientId) == true)
			{
				foreach (ComponentPlayer candidate in players.ComponentPlayers)
				{
					if (m_components.IsLocalPlayer(candidate))
					{
						rider = candidate;
						isLocal = true;
						break;
					}
				}
			}
			if (rider == null)
			{
				LogThrottled("present-no-rider:" + state.RiderClientId,
					"收到 MountState 但找不到骑手（clientId=" + state.RiderClientId.ToString() + "）", 5000);
				return false;
			}

			ComponentRider componentRider = rider.ComponentRider;
			if (componentRider == null) return false;

			if (isLocal)
			{
				// Example: with 5 already applied, a state with Sequence 0 and StateSequence 4 is
				// skipped but reported as handled.
				if (state.Sequence == 0 && state.StateSequence <= m_lastLocalStateSequence) return true;
				// Max keeps the watermark from moving backwards when a state carries a nonzero
				// Sequence.
				m_lastLocalStateSequence = Math.Max(m_lastLocalStateSequence, state.StateSequence);
			}

			// A rejection changes nothing locally; it is only logged and treated as handled.
			if (state.State == StateRejected)
			{
				LogThrottled("rejected:" + state.RiderClientId,
					"乘骑请求被主机拒绝：" + state.Describe(), 2000);
				return true;
			}

			bool dismount = state.State == StateDismounting || state.State == StateDismounted;
			if (dismount)
			{
				// Dismounting starts only if the rider is actually on a mount, so repeated
				// dismount states are harmless.
				if (componentRider.Mount != null) componentRider.StartDismounting();
				if (isLocal)
				{
					m_localRiding = false;
					m_localRideKey = 0;
				}
				else
				{
					m_remoteRiderStates[state.RiderClientId] = state;
				}
				return true;
			}

			// If the mount entity or replica has not arrived yet, false reports the state as not
			// applied.
			Entity mountEntity = ResolveMountEntity(state.MountKey);
			ComponentMount mount = mountEntity?.FindComponent<ComponentMount>();
			if (mount == null)
			{
				LogThrottled("no-mount:" + state.MountKey,
					"MountState 的坐骑在本端不存在（key=" + state.MountKey.ToString() + "）→ 等复制体/实体到达", 5000);
				return false;
			}

			// A rider already on some mount is left as it is, even if the state names a different
			// key.
			if (componentRider.Mount == null) componentRider.StartMounting(mount);
			if (isLocal)
			{
				m_localRiding = true;
				m_localRideKey = state.MountKey;
			}
			else
			{
				m_remoteRiderStates[state.RiderClientId] = state;
			}
			return true;
		}

		private ComponentPlayer ResolveAvatarRider(int clientId)
		{
			return AvatarRiderResolver?.Invoke(clientId);
		}

		//<summary>Resolves a client's riding avatar (own player or a remote client's avatar replica).</summary>
		public Func<int, ComponentPlayer> AvatarRiderResolver { get; set; }
		//<summary>Whether a client id is this peer's own (the host's 0, or a client's transport id).</summary>
		public Func<int, bool> IsLocalRider { get; set; }
		public Func<Entity, int> HostKeyResolver { get; set; }

		//<summary>Host executes an admitted mount/dismount request for the given avatar.</summary>
		public bool TryExecuteRequest(
			int clientId,
			in MountRequestData request,
			ComponentPlayer player,
			out int stateKind,
			out int mountKey,
			out string reason)
		{
			// Out values default to a rejection with key 0, so every early return reports
			// Rejected.
			stateKind = StateRejected;
			mountKey = 0;
			ComponentRider rider = player?.ComponentRider;
			if (rider == null) { reason = "no-rider"; return false; }
			if (player.ComponentHealth != null && player.ComponentHealth.Health <= 0f)
			{
				reason = "rider-dead";
				return false;
			}

			// Host applies the client's spatial intent before using the host's own collision, range, and occupancy checks.
			try
			{
				// The client's pose and look angles are copied onto the avatar first so the range
				// and nearest-mount checks below run from where the client stood; failures while
				// copying are ignored.
				player.ComponentBody.Position = request.BodyPosition;
				player.ComponentBody.Rotation = request.BodyRotation;
				if (player.ComponentLocomotion != null)
				{
					m_parentField.ModifyParentField(player.ComponentLocomotion, "m_lookAngles", request.LookAngles, typeof(ComponentLocomotion));
				}
			}
			catch (Exception)
			{
			}

			bool isRiding = rider.Mount != null;
			if (!request.Mount)
			{
				if (!isRiding) { reason = "not-riding"; return false; }
				rider.StartDismounting();
				// The key is looked up after StartDismounting and comes from whatever rider.Mount
				// holds at that point.
				mountKey = KeyOfEntity(rider.Mount?.ComponentBody?.Entity);
				stateKind = StateDismounting;
				reason = null;
				return true;
			}

			// A duplicate mount request is refused but still reports the key of the current mount.
			if (isRiding) { reason = "already-riding"; mountKey = KeyOfEntity(rider.Mount.ComponentBody.Entity); return false; }

			ComponentMount mount = ResolveHostMount(request.MountKey);
			// A key that resolves to nothing, or to an out-of-range or occupied mount, falls back
			// to the rider's nearest mount.
			if (mount == null || !IsMountTargetValid(rider, mount))
			{
				// The client already consumed its button edge. Preserve the old nearest-mount convenience when its key target is stale or no longer valid.
				mount = rider.FindNearestMount();
			}
			if (mount == null) { reason = "no-mount-nearby"; return false; }

			// Mount already carries another rider
			if (mount.Rider != null && mount.Rider != rider) { reason = "mount-occupied"; return false; }

			rider.StartMounting(mount);
			mountKey = KeyOfEntity(mount.ComponentBody.Entity);
			stateKind = StateMounting;
			reason = null;
			return true;
		}

		//<summary>Host-authoritative wrapper: resolves the client's avatar, then executes the request.</summary>
		public bool TryExecuteHostRequest(
			int clientId,
			in MountRequestData request,
			out int stateKind,
			out int mountKey,
			out string reason)
		{
			ComponentPlayer player = AvatarRiderResolver?.Invoke(clientId);
			// Without a resolvable avatar the request is rejected before any pose is applied.
			if (player == null) { stateKind = StateRejected; mountKey = 0; reason = "no-avatar"; return false; }
			return TryExecuteRequest(clientId, request, player, out stateKind, out mountKey, out reason);
		}

		//<summary>按 key 取主机域坐骑组件（含船/马）。</summary>
		private ComponentMount ResolveHostMount(int key)
		{
			Entity entity = ResolveMountEntity(key);
			return entity?.FindComponent<ComponentMount>();
		}

		public void ResolveRiderPose(int clientId,
			out ModelVector3 mountPosition,
			out global::Engine.Quaternion mountRotation)
		{
			// Reports the mount body's pose while riding, otherwise the player's body, and zero
			// and identity when no avatar resolves.
			ComponentPlayer player = AvatarRiderResolver?.Invoke(clientId);
			ComponentBody mountBody = player?.ComponentRider?.Mount?.ComponentBody;
			if (mountBody != null)
			{
				mountPosition = mountBody.Position;
				mountRotation = mountBody.Rotation;
				return;
			}
			mountPosition = player?.ComponentBody.Position ?? global::Engine.Vector3.Zero;
			mountRotation = player?.ComponentBody.Rotation ?? global::Engine.Quaternion.Identity;
		}

		//<summary>Matches the game's reusable mount distance/occupancy validity without adding new rules.</summary>
		private static bool IsMountTargetValid(ComponentRider rider, ComponentMount mount)
		{
			if (mount.Rider != null && mount.Rider != rider) return false;
			ComponentBody body = rider.ComponentCreature.ComponentBody;
			ComponentBody mountBody = mount.ComponentBody;
			// A squared distance of at most 9 means the rider's body is within 3 units of the
			// mount's body.
			return ModelVector3.DistanceSquared(body.Position, mountBody.Position) <= 9f;
		}

		//<summary>主机登记本域坐骑实体。</summary>
		public void RegisterHostMountEntity(Entity entity, int key)
		{
			// Key 0 means no mount, so it is never registered; an existing key or entity is
			// overwritten.
			if (entity == null || key == 0) return;
			m_entityByKey[key] = entity;
			m_keyByEntity[entity] = key;
		}

		//<summary>Explicit removal callback keeps host keys stable across entity reuse.</summary>
		public void ForgetEntity(Entity entity)
		{
			// Both directions are removed together, so a reused entity picks up a fresh key on its
			// next lookup.
			if (entity != null && m_keyByEntity.TryGetValue(entity, out int key))
			{
				m_keyByEntity.Remove(entity);
				m_entityByKey.Remove(key);
			}
		}

		//<summary>Client replica key ↔ entity.</summary>
		public void RegisterReplicaMount(int key, Entity replica)
		{
			if (key == 0 || replica == null) return;
			m_entityByKey[key] = replica;
			m_keyByEntity[replica] = key;
		}

		public void RemoveReplicaMount(int key)
		{
			// Removes by key and also drops the reverse entry of the entity that held it.
			if (m_entityByKey.TryGetValue(key, out Entity entity))
			{
				m_entityByKey.Remove(key);
				if (entity != null) m_keyByEntity.Remove(entity);
			}
		}

		//<summary>Host boat/raft instances receive stable negative keys on demand.</summary>
		public int AcquireBoatKey(Entity boat)
		{
			if (boat == null) return 0;
			// Repeated calls for the same boat return the key it already has; a new boat takes the
			// next negative key.
			if (m_keyByEntity.TryGetValue(boat, out int existingKey)) return existingKey;
			int key = m_nextBoatKey--;
			m_entityByKey[key] = boat; m_keyByEntity[boat] = key;
			return key;
		}

		/// <summary>
		/// Lookup order is the cache, then the host resolver (positive results only), then the
		/// creature world's replica key; any hit is cached in both maps.
		/// </summary>
		private int KeyOfEntity(Entity entity)
		{
			if (entity == null) return 0;
			if (m_keyByEntity.TryGetValue(entity, out int key)) return key;
			if (HostKeyResolver != null)
			{
				int routedKey = HostKeyResolver(entity);
				if (routedKey > 0)
				{
					m_entityByKey[routedKey] = entity;
					m_keyByEntity[entity] = routedKey;
					return routedKey;
				}
			}
			if (m_creatureWorld != null && m_creatureWorld.TryGetReplicaKey(entity, out int replicaKey, out string id))
			{
				m_entityByKey[replicaKey] = entity;
				m_keyByEntity[entity] = replicaKey;
				return replicaKey;
			}
			return 0;
		}

		/// <summary>
		/// Falls back to the creature world's replica for that key and caches it in both maps;
		/// otherwise returns null.
		/// </summary>
		private Entity ResolveMountEntity(int key)
		{
			if (key == 0) return null;
			if (m_entityByKey.TryGetValue(key, out Entity entity)) return entity;
			Entity fromReplica = m_creatureWorld?.GetReplicaEntity(key);
			if (fromReplica != null)
			{
				m_entityByKey[key] = fromReplica;
				m_keyByEntity[fromReplica] = key;
			}
			return fromReplica;
		}

		//<summary>Host broadcasts an authoritative mount state.</summary>
		public void BroadcastState(in MountStateData state)
		{
			StateBroadcast?.Invoke(state);
		}

		public string Describe()
		{
			return "localRiding=" + m_localRiding
				+ " remoteRiders=" + m_remoteRiderStates.Count.ToString()
				+ " keys=" + m_entityByKey.Count.ToString();
		}

		//<summary>Each key and message pair is logged only once, so frequent polling cannot spam the log.</summary>
		private void LogThrottled(string key, string message, int intervalMs)
		{
			// The set keeps growing with each distinct key and message pair for the life of the
			// engine.
			if (!m_loggedOnce.Add(key + message)) return;
			m_diagnostics?.Info(m_ownerId, message);
		}

		//<summary>IMountReplicaPort 的适配：引擎的实际实现签名用 `in`，直接作为端口。</summary>
		bool IMountReplicaPort.TryExecuteHostRequest(
			int clientId, in LanriZo.Net.MountRequestData request,
			out int stateKind, out int mountKey, out string reason)
		{
			// Forwards to the public method; the explicit implementation keeps the interface
			// signatures apart from the class's own.
			return TryExecuteHostRequest(clientId, request, out stateKind, out mountKey, out reason);
		}
		bool IMountReplicaPort.TryPresentState(in LanriZo.Net.MountStateData state)
		{
			return TryPresentState(state);
		}
	}
}
