// Stand-in for the mod loader's field helper: real reflection over the host's (private) fields.
using System.Reflection;
using System.Reflection.Emit;

namespace SuAPI;

public sealed class ModParentField : IModParentField
{
    private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    /// <summary>Finds a field declared on <paramref name="type"/> or on one of its bases.</summary>
    public static FieldInfo FindField(Type type, string name)
    {
        for (Type? t = type; t != null; t = t.BaseType)
        {
            FieldInfo? field = t.GetField(name, Flags);
            if (field != null) return field;
        }
        throw new MissingFieldException(type.FullName, name);
    }

    /// <summary>Where no field of that name stands, a property of that name does (the mods write both by name).</summary>
    private static PropertyInfo? FindProperty(Type type, string name)
    {
        for (Type? t = type; t != null; t = t.BaseType)
        {
            if (t.GetField(name, Flags) != null) return null;
            if (t.GetProperty(name, Flags) is PropertyInfo property) return property;
        }
        return null;
    }

    public object GetParentField(object obj, string name, Type? declaringType = null) =>
        FindProperty(declaringType ?? obj.GetType(), name) is PropertyInfo property ? property.GetValue(obj)! : FindField(declaringType ?? obj.GetType(), name).GetValue(obj)!;

    public T GetParentField<T>(object obj, string name, Type? declaringType = null) =>
        (T)GetParentField(obj, name, declaringType);

    public void ModifyParentField(object obj, string name, object value, Type? declaringType = null)
    {
        if (FindProperty(declaringType ?? obj.GetType(), name) is PropertyInfo property) property.SetValue(obj, value);
        else FindField(declaringType ?? obj.GetType(), name).SetValue(obj, value);
    }

    public ModFieldRef<TOwner, TField> BindFieldRef<TOwner, TField>(string name)
    {
        FieldInfo field = FindField(typeof(TOwner), name);
        if (field.FieldType != typeof(TField) || field.IsStatic || typeof(TOwner).IsValueType)
            throw new InvalidOperationException("Field " + name + " of " + typeof(TOwner).FullName + " is not an instance field of type " + typeof(TField).FullName + ".");
        var method = new DynamicMethod("ref_" + name, typeof(TField).MakeByRefType(), new[] { typeof(TOwner) }, typeof(TOwner).Module, true);
        ILGenerator il = method.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldflda, field);
        il.Emit(OpCodes.Ret);
        return (ModFieldRef<TOwner, TField>)method.CreateDelegate(typeof(ModFieldRef<TOwner, TField>));
    }
}
