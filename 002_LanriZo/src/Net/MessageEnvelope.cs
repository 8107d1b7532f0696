/*
 * Routes received frames to handlers by message id, and encodes outgoing messages under the id
 * their type was registered with. MessageRegistry maps each id to one of two dispatchers. A typed
 * Registration<T> parses the payload with its protobuf parser and then calls every owner's
 * handler, while a RawRegistration passes the bytes through. Lookups and registration changes take
 * m_gate, and dispatch runs after the lock is released. MessageChannel pairs a registry with an
 * injected send delegate, so Register must come before Send for a type, and both directions share
 * the registry's counters and Problem event.
 */
using System;
using Engine;
using Google.Protobuf;
using LanriZo.Protocol;

namespace LanriZo.Net;

/// <summary>调用侧在 Dispatch 里拿到的只读视图。
/// 注意:<see cref="Payload"/> 可能是接收缓冲的借出区,处理器内不得保留引用。</summary>
public readonly struct MessageContext
{
    /// <summary>
    /// Payload defaults to null when not supplied, and PayloadBytes is kept separately;
    /// MessageRegistry fills both from the same frame payload.
    /// </summary>
    public MessageContext(int clientId, long sequence, MessageType type, int payloadBytes, byte[] payload = null)
    {
        ClientId = clientId;
        Sequence = sequence;
        Type = type;
        PayloadBytes = payloadBytes;
        Payload = payload;
    }

    /// <summary>发送方的客户端 id。</summary>
    public int ClientId { get; }

    public long Sequence { get; }
    public MessageType Type { get; }
    public int PayloadBytes { get; }

    /// <summary>载荷字节。仅在 Dispatch 调用期间有效,不可缓存。</summary>
    public byte[] Payload { get; }
}

/// <summary>委托形式的强类型处理器:不必为每个小消息类型额外维护一个类。
/// 行为仍经 <see cref="MessageRegistry"/> 的失败隔离和诊断计数执行。</summary>
public sealed class DelegateMessageHandler<T> : IMessageHandler<T> where T : class, IMessage<T>
{
    private readonly MessageHandlerCallback<T> m_callback;

    public DelegateMessageHandler(MessageHandlerCallback<T> callback)
    {
        m_callback = callback ?? throw new ArgumentNullException(nameof(callback));
    }

    public void Handle(in MessageContext context, T message)
    {
        m_callback(context, message);
    }

    void IMessageHandler<T>.Handle(in MessageContext context, T message)
    {
        Handle(in context, message);
    }
}

/// <summary>
/// 消息类型注册表:消息 id(<see cref="MessageType"/>)→ 载荷解析工厂 + 处理器(支持同一类型多个观察者)。
/// <para>id 空间:1-999 内置协议;1000-1999 留给第三方子模块扩展——第三方用 <see cref="Register{T}"/> 自注册,
/// <b>不得覆盖已占用的</b>类型。</para>
/// <para>注册与查表由内部锁保护;处理器在 Dispatch 内同步执行。</para>
/// </summary>
public sealed class MessageRegistry
{
    public const int BuiltInMin = 1;
    public const int BuiltInMax = 999;
    public const int ThirdPartyMin = 1000;
    public const int ThirdPartyMax = 1999;

    /// <summary>
    /// HandledMessages counts frames whose id was registered, even when parsing then failed or no
    /// handler remained.
    /// </summary>
    public long HandledMessages { get; private set; }
    public long UnhandledMessages { get; private set; }
    public long MalformedMessages { get; private set; }
    public long HandlerFaults { get; private set; }

    /// <summary>异常诊断事件。</summary>
    public event Action<string> Problem;

    public static bool IsBuiltInId(int typeId)
    {
        return typeId >= BuiltInMin && typeId <= BuiltInMax;
    }

    public static bool IsThirdPartyId(int typeId)
    {
        return typeId >= ThirdPartyMin && typeId <= ThirdPartyMax;
    }

    /// <summary>
    /// For example, 999 and 1000 are both valid ids, while 0 and 2000 are not.
    /// </summary>
    public static bool IsValidId(int typeId)
    {
        return IsBuiltInId(typeId) || IsThirdPartyId(typeId);
    }

    /// <summary>
    /// The id range, owner and parser are validated before locking, so a bad argument throws
    /// without changing the registry. The first registration of an id fixes its payload type and
    /// parser. Later calls with the same T only add handlers, and the parser they pass is not used.
    /// </summary>
    public void Register<T>(int typeId, MessageParser<T> parser, IMessageHandler<T> handler, string owner)
        where T : class, IMessage<T>
    {
        if (!IsValidId(typeId))
        {
            throw new ArgumentOutOfRangeException(nameof(typeId),
                "消息 id " + typeId + " 不在 1.." + BuiltInMax + "（内置）或 " + ThirdPartyMin + ".." + ThirdPartyMax + "（第三方）内");
        }
        if (string.IsNullOrWhiteSpace(owner))
            throw new ArgumentException("注册消息必须给 owner（模块 id）", nameof(owner));
        if (parser == null)
            throw new ArgumentNullException(nameof(parser));
        lock (m_gate)
        {
            if (!m_byId.TryGetValue(typeId, out Registration registration))
            {
                Registration<T> typed = new Registration<T>(this, parser);
                registration = new Registration { TypeId = typeId, MessageType = typeof(T), Dispatcher = typed };
                m_byId.Add(typeId, registration);
                // The type-to-id map keeps the first id a type was registered under, so if one
                // type is registered under two ids, Send uses the first.
                if (!m_idByType.ContainsKey(typeof(T))) m_idByType[typeof(T)] = typeId;
            }
            else if (registration.MessageType != typeof(T))
            {
                // Also reached when the id is held by a raw registration, whose MessageType is
                // null.
                throw new InvalidOperationException(
                    "消息 id=" + typeId + " 已被 " + registration.MessageType.FullName
                    + " 占用，不能再注册 " + typeof(T).FullName
                    + "（第三方请使用 " + ThirdPartyMin + ".." + ThirdPartyMax + " 且不要与别人冲突）");
            }

            // A null handler registers only the id and parser. That is enough for Send to find the
            // type and for Dispatch to parse the payload with no observers.
            if (handler != null)
            {
                if (!(registration.Dispatcher is Registration<T> typed))
                    throw new InvalidOperationException("消息注册表内部不一致：id=" + typeId);
                // Throws when the same owner already has a handler for this type, so each owner
                // holds at most one typed handler per id.
                typed.Add(owner, handler);
            }
        }
    }

    public void Register<T>(MessageType type, MessageParser<T> parser, IMessageHandler<T> handler, string owner)
        where T : class, IMessage<T> => Register((int)type, parser, handler, owner);

    /// <summary>不解析载荷的观察/校验处理器:载荷仍交还原始字节
    /// (适合调试记录、外部 id 白名单)。已以强类型注册的 id 不能再注册原始处理器。</summary>
    public void RegisterRaw(MessageType type, Action<MessageContext, byte[]> handler, string owner)
    {
        // Raw registrations store a null MessageType and never enter the type-to-id map, so their
        // messages go out through TrySend rather than Send. Unlike typed handlers, one owner may
        // add several raw handlers to the same id.
        int typeId = (int)type;
        if (!IsValidId(typeId))
            throw new ArgumentOutOfRangeException(nameof(type), "消息 id " + typeId + " 非法");
        if (handler == null) throw new ArgumentNullException(nameof(handler));
        if (string.IsNullOrWhiteSpace(owner)) throw new ArgumentException("注册消息必须给 owner（模块 id）", nameof(owner));
        lock (m_gate)
        {
            if (m_byId.TryGetValue(typeId, out Registration registration))
            {
                // An id first claimed by Register<T> cannot take raw handlers, and an id claimed
                // by RegisterRaw makes a later Register<T> throw.
                if (!(registration.Dispatcher is RawRegistration raw))
                {
                    throw new InvalidOperationException("消息 id=" + typeId + " 已经以强类型注册，不能再注册原始处理器");
                }
                raw.Add(owner, handler);
                return;
            }
            RawRegistration fresh = new RawRegistration();
            fresh.Add(owner, handler);
            m_byId.Add(typeId, new Registration { TypeId = typeId, MessageType = null, Dispatcher = fresh });
        }
    }

    /// <summary>把一个 owner 的处理器干净卸掉,避免残留处理器捕获已卸载类型。</summary>
    public void UnregisterOwner(string owner)
    {
        // Null or empty owners are ignored. Only handlers are removed: each id keeps its
        // registration and parser, so the id stays occupied and its frames are still parsed and
        // counted as handled.
        if (string.IsNullOrEmpty(owner)) return;
        lock (m_gate)
        {
            foreach (Registration registration in m_byId.Values)
            {
                if (registration.Dispatcher is IRemovable removable) removable.RemoveOwner(owner);
            }
            // 类型→id 反查名表里残留的载荷类型登记保留:类型本体不随 mod 卸载而失效。
        }
    }

    /// <summary>模块的唯一发现入口:
    /// 消息登记 = <see cref="IZalneRexMessageModule"/>.Register。</summary>
    public void RegisterModule(IZalneRexMessageModule module)
    {
        if (module == null) throw new ArgumentNullException(nameof(module));
        module.Register(this);
    }

    /// <summary>查载荷类型已登记的 id;未登记返回 false。</summary>
    public bool TryGetTypeId(Type messageType, out int typeId)
    {
        if (messageType == null)
        {
            typeId = 0;
            return false;
        }
        lock (m_gate)
        {
            return m_idByType.TryGetValue(messageType, out typeId);
        }
    }

    /// <summary>解析并分发一帧。返回该类型是否已登记(false = 未登记,整帧丢弃)。
    /// 强类型处理器的解析异常与处理器异常都只影响该帧/该处理器。</summary>
    public bool Dispatch(in ReceivedFrame frame)
    {
        // Only the lookup is done under m_gate. The dispatcher runs after the lock is released, so
        // handlers do not hold it while they execute.
        Registration registration;
        lock (m_gate)
        {
            if (!m_byId.TryGetValue((int)frame.Type, out registration))
            {
                // An unregistered id counts as unhandled, and the type, payload size and client id
                // are reported through Problem; nothing is parsed.
                UnhandledMessages++;
                Problem?.Invoke(
                    "收到未注册的消息类型 " + (int)frame.Type
                    + "（" + frame.Type + "，" + frame.Payload.Length + " 字节，clientId=" + frame.ClientId
                    + "）→ 整帧丢弃（对端模块未安装 / id 不一致）");
                return false;
            }
        }

        MessageContext context = new MessageContext(frame.ClientId, frame.Sequence, frame.Type,
            frame.Payload.Length, frame.Payload);
        // Exceptions from raw handlers are caught neither here nor in RawRegistration. One
        // therefore propagates to the caller, and the later raw handlers and the HandledMessages
        // increment are skipped.
        registration.Dispatcher.Dispatch(in context, frame.Payload);
        HandledMessages++;
        return true;
    }

    /// <summary>
    /// Lets MessageChannel raise the registry's Problem event for send-side errors.
    /// </summary>
    internal void ReportProblem(string message)
    {
        Problem?.Invoke(message);
    }

    /// <summary>
    /// Called by Registration&lt;T&gt; when parsing throws; the frame is then dropped before any
    /// handler runs.
    /// </summary>
    private void ReportMalformed(in MessageContext context, Exception error)
    {
        MalformedMessages++;
        Problem?.Invoke("消息载荷解析失败：type=" + (int)context.Type + "（" + context.Type + "，clientId="
            + context.ClientId + "，" + context.PayloadBytes + " 字节）→ 整帧丢弃："
            + error.GetType().Name + " " + error.Message);
    }

    /// <summary>
    /// Called once for each failing handler; the remaining handlers for the frame still run.
    /// </summary>
    private void ReportHandlerFault(in MessageContext context, string owner, Exception error)
    {
        HandlerFaults++;
        Problem?.Invoke("消息处理器异常：type=" + (int)context.Type + "（" + context.Type + "，owner=" + owner
            + "，clientId=" + context.ClientId + "）→ 该处理器本次被跳过："
            + error.GetType().Name + " " + error.Message);
    }

    /// <summary>
    /// There is one of these per id. MessageType is the payload type for typed entries and null for
    /// raw ones, and Dispatcher is the matching Registration&lt;T&gt; or RawRegistration.
    /// </summary>
    private sealed class Registration
    {
        public int TypeId;
        public Type MessageType;
        public IMessageDispatcher Dispatcher;
    }

    private interface IMessageDispatcher
    {
        void Dispatch(in MessageContext context, byte[] payload);
    }

    /// <summary>
    /// Lets UnregisterOwner strip owners without knowing the payload type of each entry.
    /// </summary>
    private interface IRemovable
    {
        void RemoveOwner(string owner);
    }

    private sealed class RawRegistration : IMessageDispatcher, IRemovable
    {
        private readonly System.Collections.Generic.List<RawEntry> m_handlers = new System.Collections.Generic.List<RawEntry>(2);

        public void Add(string owner, Action<MessageContext, byte[]> handler)
        {
            m_handlers.Add(new RawEntry(owner, handler));
        }

        public void RemoveOwner(string owner)
        {
            // Walks backwards so that RemoveAt does not shift entries still to be checked; owners
            // match by ordinal string comparison.
            for (int index = m_handlers.Count - 1; index >= 0; index--)
            {
                if (string.Equals(m_handlers[index].Owner, owner, StringComparison.Ordinal)) m_handlers.RemoveAt(index);
            }
        }

        void IRemovable.RemoveOwner(string owner)
        {
            RemoveOwner(owner);
        }

        public void Dispatch(in MessageContext context, byte[] payload)
        {
            // Handlers run in registration order, and each receives the same byte array.
            for (int index = 0; index < m_handlers.Count; index++) m_handlers[index].Handler(context, payload);
        }

        void IMessageDispatcher.Dispatch(in MessageContext context, byte[] payload)
        {
            Dispatch(in context, payload);
        }

        private readonly struct RawEntry
        {
            public RawEntry(string owner, Action<MessageContext, byte[]> handler)
            {
                Owner = owner;
                Handler = handler;
            }

            public string Owner { get; }
            public Action<MessageContext, byte[]> Handler { get; }
        }
    }

    /// <summary>
    /// Keeps a back-reference to the owning registry only to report parse and handler failures
    /// through its counters and Problem event.
    /// </summary>
    private sealed class Registration<T> : IMessageDispatcher, IRemovable where T : class, IMessage<T>
    {
        private readonly MessageRegistry m_owner;
        private readonly MessageParser<T> m_parser;
        private readonly System.Collections.Generic.List<HandlerEntry> m_handlers = new System.Collections.Generic.List<HandlerEntry>(2);

        public Registration(MessageRegistry owner, MessageParser<T> parser)
        {
            m_owner = owner;
            m_parser = parser ?? throw new ArgumentNullException(nameof(parser));
        }

        public void Add(string owner, IMessageHandler<T> handler)
        {
            for (int index = 0; index < m_handlers.Count; index++)
            {
                if (string.Equals(m_handlers[index].Owner, owner, StringComparison.Ordinal))
                    throw new InvalidOperationException("消息处理器重复注册：type=" + typeof(T).FullName + " owner=" + owner);
            }
            m_handlers.Add(new HandlerEntry(owner, handler));
        }

        public void RemoveOwner(string owner)
        {
            for (int index = m_handlers.Count - 1; index >= 0; index--)
                if (string.Equals(m_handlers[index].Owner, owner, StringComparison.Ordinal))
                    m_handlers.RemoveAt(index);
        }

        void IRemovable.RemoveOwner(string owner)
        {
            RemoveOwner(owner);
        }

        public void Dispatch(in MessageContext context, byte[] payload)
        {
            T message;
            try
            {
                // Parses once per frame, so all handlers for the frame receive the same message
                // instance.
                message = m_parser.ParseFrom(payload);
            }
            catch (InvalidProtocolBufferException error)
            {
                m_owner.ReportMalformed(context, error);
                return;
            }
            catch (Exception error)
            {
                // Any other parse exception is treated the same way as a protobuf format error: it
                // is counted as malformed and the frame is dropped.
                m_owner.ReportMalformed(context, error);
                return;
            }
            // Each handler is isolated by its own try/catch, so a throwing handler is reported and
            // the loop continues with the next owner in registration order.
            for (int i = 0; i < m_handlers.Count; i++)
            {
                try
                {
                    m_handlers[i].Handler.Handle(context, message);
                }
                catch (Exception error)
                {
                    m_owner.ReportHandlerFault(context, m_handlers[i].Owner, error);
                }
            }
        }

        void IMessageDispatcher.Dispatch(in MessageContext context, byte[] payload)
        {
            Dispatch(in context, payload);
        }

        private readonly struct HandlerEntry
        {
            public HandlerEntry(string owner, IMessageHandler<T> handler)
            {
                Owner = owner;
                Handler = handler;
            }

            public string Owner { get; }
            public IMessageHandler<T> Handler { get; }
        }
    }

    /// <summary>
    /// Maps every claimed id to its registration. Entries are added but never removed, so an id
    /// stays claimed for the registry's lifetime.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, Registration> m_byId =
        new System.Collections.Generic.Dictionary<int, Registration>();
    /// <summary>
    /// Maps a payload type to the first id it was registered under; TryGetTypeId reads it for Send.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<Type, int> m_idByType =
        new System.Collections.Generic.Dictionary<Type, int>();
    /// <summary>
    /// Guards both dictionaries; the handler lists inside the registrations are also changed under
    /// it.
    /// </summary>
    private readonly object m_gate = new object();
}

/// <summary>发送侧:把强类型消息按载荷的已登记 id 编码成帧(通过注入的原始发送委托),
/// 并在发送端也以单一实现计数(发送 / 发送失败 / 发送类型未登记)。</summary>
public sealed class MessageChannel : IMessageSender, IMessageRegistryPort
{
    /// <summary>
    /// The injected transport takes a client id, a type and the encoded bytes and returns success;
    /// SendFailures counts its false returns.
    /// </summary>
    private readonly Func<int, MessageType, byte[], bool> m_send;
    private readonly string m_name;

    public MessageChannel(MessageRegistry registry, Func<int, MessageType, byte[], bool> send, string name)
    {
        Registry = registry ?? throw new ArgumentNullException(nameof(registry));
        m_send = send ?? throw new ArgumentNullException(nameof(send));
        m_name = string.IsNullOrEmpty(name) ? "message-channel" : name;
    }

    public MessageRegistry Registry { get; }
    public IMessageSender Sender => this;
    public string Name => m_name;
    public long MessagesSent { get; private set; }
    public long SendFailures { get; private set; }
    public long SendUnknownType { get; private set; }

    /// <summary>
    /// Subscriptions go straight to the registry's Problem event, so listeners also receive
    /// receive-side errors and anything that other channels on the same registry report.
    /// </summary>
    public event Action<string> Problem
    {
        add { Registry.Problem += value; }
        remove { Registry.Problem -= value; }
    }

    public bool Dispatch(in ReceivedFrame frame)
    {
        return Registry.Dispatch(frame);
    }

    /// <summary>编码并发送。载荷类型未登记 → 发送类型未登记 + 错误文本写注册表(Problem),并返回 false
    /// (送错 id / 无 id 的对端会把这类帧当未知消息忽略,所以绝不发)。</summary>
    public bool Send<T>(int clientId, T message) where T : class, IMessage<T>
    {
        if (message == null) return false;
        // Types registered only through RegisterRaw are not in the type-to-id map, so they end up
        // here as well.
        if (!Registry.TryGetTypeId(typeof(T), out int typeId))
        {
            SendUnknownType++;
            Registry.ReportProblem("发送失败：消息类型 " + typeof(T).FullName + " 没有注册到 MessageRegistry（先 Register，再 Send）");
            return false;
        }
        // The message is encoded with ToByteArray before the delegate runs. Only a false return
        // from the delegate counts as a failure; an exception from it is not caught.
        if (!m_send(clientId, (MessageType)typeId, message.ToByteArray()))
        {
            SendFailures++;
            return false;
        }
        MessagesSent++;
        return true;
    }

    /// <summary>原始类型发送:类型代码由调用侧以 <see cref="MessageType"/>.Xxx 指定
    /// (第三方子模块用自己的 MessageType 值发送自己的消息类型)。</summary>
    public bool TrySend(int clientId, MessageType type, byte[] payload)
    {
        // There is no registry check here: the type is sent as given, and a null payload becomes
        // an empty array.
        if (!m_send(clientId, type, payload ?? Array.Empty<byte>()))
        {
            SendFailures++;
            return false;
        }
        MessagesSent++;
        return true;
    }

    public string Describe()
    {
        return "name=" + m_name + " sent=" + MessagesSent + " sendFailures=" + SendFailures
            + " sendUnknownType=" + SendUnknownType + " handled=" + Registry.HandledMessages
            + " unhandled=" + Registry.UnhandledMessages + " malformed=" + Registry.MalformedMessages
            + " handlerFaults=" + Registry.HandlerFaults;
    }
}
