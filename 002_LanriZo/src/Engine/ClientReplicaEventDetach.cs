using System;
using System.Reflection;

namespace LanriZo.Engine
{
    /// <summary>Outcome of one detach pass over an event's handlers.</summary>
    public sealed class ClientEventDetachResult
    {
        public bool Succeeded { get; private set; }
        public string Failure { get; private set; }
        public int Removed { get; private set; }

        public static ClientEventDetachResult Ok(int removed)
        {
            return new ClientEventDetachResult { Succeeded = true, Removed = removed, Failure = string.Empty };
        }

        public static ClientEventDetachResult Fail(string failure)
        {
            return new ClientEventDetachResult { Succeeded = false, Failure = failure ?? string.Empty };
        }
    }

    /// <summary>
    /// Client replica: removes the engine's own subscriptions from an engine event, by reading the
    /// event's delegate field, so that engine code stops writing cells on the client. Handlers
    /// declared by other types (the mod's shells) stay attached.
    /// </summary>
    public static class ClientReplicaEventDetach
    {
        /// <summary>
        /// Removes every handler whose method is declared by declaringType. Zero removed handlers is
        /// still a success; a missing event field is a failure.
        /// </summary>
        public static ClientEventDetachResult DetachDeclaredHandlers(object owner, string eventName, Type declaringType)
        {
            if (owner == null) return ClientEventDetachResult.Fail("事件宿主为空（" + eventName + "）");
            if (declaringType == null) return ClientEventDetachResult.Fail("未给出声明类型（" + eventName + "）");
            FieldInfo field = FindEventField(owner.GetType(), eventName);
            if (field == null)
                return ClientEventDetachResult.Fail("在 " + owner.GetType().Name + " 上找不到事件 '" + eventName + "' 的委托字段");
            Delegate current;
            try { current = field.GetValue(owner) as Delegate; }
            catch (Exception ex) { return ClientEventDetachResult.Fail("读事件 '" + eventName + "' 失败：" + ex.GetType().Name + " " + ex.Message); }
            if (current == null) return ClientEventDetachResult.Ok(0);
            Delegate updated = current;
            int removed = 0;
            foreach (Delegate handler in current.GetInvocationList())
            {
                if (handler.Method == null || handler.Method.DeclaringType != declaringType) continue;
                updated = Delegate.Remove(updated, handler);
                removed++;
            }
            if (removed == 0) return ClientEventDetachResult.Ok(0);
            try { field.SetValue(owner, updated); }
            catch (Exception ex) { return ClientEventDetachResult.Fail("写回事件 '" + eventName + "' 失败：" + ex.GetType().Name + " " + ex.Message); }
            return ClientEventDetachResult.Ok(removed);
        }

        /// <summary>True when the event holds a handler of target whose method has that name.</summary>
        public static bool HasHandler(object owner, string eventName, object target, string methodName)
        {
            if (owner == null) return false;
            FieldInfo field = FindEventField(owner.GetType(), eventName);
            if (field == null) return false;
            if (!(field.GetValue(owner) is Delegate current)) return false;
            foreach (Delegate handler in current.GetInvocationList())
            {
                if (ReferenceEquals(handler.Target, target)
                    && handler.Method != null
                    && string.Equals(handler.Method.Name, methodName, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A field-like event keeps its delegate in a private field of the same name, on the type
        /// that declares the event; the owner may be a subclass, so base types are searched too.
        /// </summary>
        private static FieldInfo FindEventField(Type type, string eventName)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(eventName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (field != null && typeof(Delegate).IsAssignableFrom(field.FieldType)) return field;
            }
            return null;
        }
    }
}
