// Stand-in for the host game's ComponentClothing (members the mods call; private fields written by name): the clothes worn per slot and the skin texture.
using Engine.Graphics;
using GameEntitySystem;

namespace Game;

public class ComponentClothing : Component
{
    private Texture2D m_skinTexture = null!;
    private string m_skinTextureName = null!;
    private readonly Dictionary<ClothingSlot, List<int>> m_clothes = new();

    public IReadOnlyList<int> GetClothes(ClothingSlot slot) => m_clothes.TryGetValue(slot, out List<int>? list) ? list : Array.Empty<int>();

    public void SetClothes(ClothingSlot slot, IEnumerable<int> clothes) => m_clothes[slot] = new List<int>(clothes);
}
