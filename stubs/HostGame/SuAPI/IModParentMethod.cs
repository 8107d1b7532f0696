// Stand-in for the mod loader's IModParentMethod (members the mods call): calls host methods by name.
using System.Reflection;

namespace SuAPI;

public interface IModParentMethod
{
    object InvokeParentMethod(object obj, string name, params object[] args);
    object InvokeParentMethod(object obj, string name, Type[] types, object[] args);
    T InvokeParentMethod<T>(object obj, string name, Type[] types, object[] args);
    MethodInfo GetInstanceMethodInfo(Type type, string name, Type[] types);
}
