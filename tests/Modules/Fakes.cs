/*
 * One object plays every port a module can fetch. TryGetPort answers from a dictionary keyed by
 * Type, every send and broadcast is recorded in public lists, and every capability is reported
 * present. Tests attach a module, play a peer with Receive, RaiseJoined or RaiseLeft, and then
 * read Sent and Broadcasts. Receive serializes the message, numbers it from a per-instance counter
 * and has the real MessageRegistry dispatch it to whatever handlers the module registered.
 */
using System;
using System.Collections.Generic;
using LanriZo.Modules;
using LanriZo.Net;
using LanriZo.Protocol;

namespace Tests.Modules;

/// <summary>Ports a module fetches in Attach: a transport that records sends, a broadcast port and a real registry.</summary>
internal sealed class FakeNet : ITransportPort, ITransportControlPort, IMessageRegistryPort, IMessageSender, IPeerBroadcastPort, IModuleContext, ICapabilityRegistry
{
    /// <summary>
    /// Each send is tagged with its target client; TrySend records client 0.
    /// </summary>
    public readonly List<(int ClientId, MessageType Type, byte[] Payload)> Sent = new();
    public readonly List<(MessageType Type, byte[] Payload)> Broadcasts = new();
    /// <summary>
    /// Looked up by the exact type asked for; tests add further ports here before Attach.
    /// </summary>
    public readonly Dictionary<Type, object> Ports = new();
    /// <summary>
    /// Read back through IsHosting; tests set it false to play a client.
    /// </summary>
    public bool Hosting = true;

    /// <summary>
    /// Registers this object under four port interfaces; IMessageSender, IModuleContext and
    /// ICapabilityRegistry are reached through properties instead.
    /// </summary>
    public FakeNet()
    {
        Ports[typeof(ITransportPort)] = this;
        Ports[typeof(ITransportControlPort)] = this;
        Ports[typeof(IMessageRegistryPort)] = this;
        Ports[typeof(IPeerBroadcastPort)] = this;
    }

    // IModuleContext
    public string ModuleId => "test";
    public ICapabilityRegistry Capabilities => this;
    public IModuleDiagnostics Diagnostics { get; } = new ModLogModuleDiagnostics();
    public bool TryGetPort<T>(out T port) where T : class
    {
        // A missing type yields null and false; a stored object that doesn't implement T makes the
        // cast throw InvalidCastException.
        port = Ports.TryGetValue(typeof(T), out object raw) ? (T)raw : null!;
        return port != null;
    }

    // ICapabilityRegistry
    public bool Has(string capability) => true;
    public IReadOnlyCollection<string> Active => Array.Empty<string>();
#pragma warning disable CS0067
    /// <summary>
    /// Present only for the interfaces; nothing in this class raises CapabilityChanged or
    /// FrameArrived.
    /// </summary>
    public event Action<string, bool>? CapabilityChanged;
    public event Action<ReceivedFrame>? FrameArrived;
    public event Action<int, string, string, bool>? ClientJoined;
#pragma warning restore CS0067
    /// <summary>
    /// Raised by RaiseLeft.
    /// </summary>
    public event Action<int, string>? ClientLeft;

    // ITransportPort
    public bool TrySend(MessageType type, byte[] payload) { Sent.Add((0, type, payload)); return true; }
    /// <summary>
    /// Settable so a test can drop the connection and restore it.
    /// </summary>
    public bool IsConnected { get; set; } = true;
    public string StateText => "fake";
    public bool TrySendTo(int clientId, MessageType type, byte[] payload) { Sent.Add((clientId, type, payload)); return true; }
    public bool IsClientSendable(int clientId) => true;
    public string HostIdentity => "host";
    public string HostName => "Host";
    /// <summary>
    /// Client tests set the id the module should treat as its own.
    /// </summary>
    public int LocalClientId { get; set; }

    // IMessageRegistryPort / IMessageSender
    public MessageRegistry Registry { get; } = new MessageRegistry();
    public IMessageSender Sender => this;
    /// <summary>
    /// The message's wire id comes from the registry; TryGetTypeId's result is ignored, so an
    /// unregistered type is recorded under whatever id the lookup left.
    /// </summary>
    public bool Send<T>(int clientId, T message) where T : class, Google.Protobuf.IMessage<T>
    {
        Registry.TryGetTypeId(typeof(T), out int typeId);
        Sent.Add((clientId, (MessageType)typeId, Google.Protobuf.MessageExtensions.ToByteArray(message)));
        return true;
    }

    // IPeerBroadcastPort
    public int BroadcastToPlayers(MessageType type, byte[] payload) { Broadcasts.Add((type, payload)); return 1; }
    public int PlayerPeerCount => 1;
    /// <summary>
    /// Any positive id counts as a player client; 0 and below do not.
    /// </summary>
    public bool IsPlayerClient(int clientId) => clientId > 0;
    public bool IsHosting => Hosting;

    // ITransportControlPort
    public bool StartHostServer(int port, out string reason) { reason = null!; return true; }
    public bool ConnectTo(string host, int port, out string reason) { reason = null!; return true; }
    public void StopChannel() { }
    public void StopChannelWithBye(string reason) { }
    public bool IsChannelRunning => true;
    public int ConnectedPlayerCount => 1;
    public string ChannelStateText => "fake";

    /// <summary>
    /// Handlers always receive false as the fourth argument.
    /// </summary>
    public void RaiseJoined(int clientId, string name, string identity) => ClientJoined?.Invoke(clientId, name, identity, false);
    public void RaiseLeft(int clientId, string reason) => ClientLeft?.Invoke(clientId, reason);

    /// <summary>Hands a frame from a peer to the registered handlers.</summary>
    public void Receive(int fromClientId, MessageType type, Google.Protobuf.IMessage message)
        => Registry.Dispatch(new ReceivedFrame(fromClientId, ++m_sequence, type, Google.Protobuf.MessageExtensions.ToByteArray(message)));
    /// <summary>
    /// Starts at 0 and is pre-incremented, so the first frame carries sequence 1 and each later
    /// frame a higher number.
    /// </summary>
    private long m_sequence;
}
