// Stand-in for the mod loader's IModParentField (members the mods call): reads and writes host fields by name.
namespace SuAPI;

public interface IModParentField
{
    object GetParentField(object obj, string name, Type? declaringType = null);
    T GetParentField<T>(object obj, string name, Type? declaringType = null);
    void ModifyParentField(object obj, string name, object value, Type? declaringType = null);
    ModFieldRef<TOwner, TField> BindFieldRef<TOwner, TField>(string name);
}
