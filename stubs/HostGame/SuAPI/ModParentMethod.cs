// Stand-in for the mod loader's method helper: real reflection over the host's (private) methods.
using System.Reflection;

namespace SuAPI;

public sealed class ModParentMethod : IModParentMethod
{
    private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    public MethodInfo GetInstanceMethodInfo(Type type, string name, Type[] types)
    {
        for (Type? t = type; t != null; t = t.BaseType)
        {
            MethodInfo? method = t.GetMethod(name, Flags, null, types, null);
            if (method != null) return method;
        }
        throw new MissingMethodException(type.FullName, name);
    }

    public object InvokeParentMethod(object obj, string name, params object[] args)
    {
        for (Type? t = obj.GetType(); t != null; t = t.BaseType)
        {
            MethodInfo? method = t.GetMethods(Flags).FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length);
            if (method != null) return Invoke(method, obj, args);
        }
        throw new MissingMethodException(obj.GetType().FullName, name);
    }

    public object InvokeParentMethod(object obj, string name, Type[] types, object[] args) =>
        Invoke(GetInstanceMethodInfo(obj.GetType(), name, types), obj, args);

    public T InvokeParentMethod<T>(object obj, string name, Type[] types, object[] args) =>
        (T)InvokeParentMethod(obj, name, types, args);

    private static object Invoke(MethodInfo method, object obj, object[] args)
    {
        try { return method.Invoke(obj, args)!; }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }
    }
}
