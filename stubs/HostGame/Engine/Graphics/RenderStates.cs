// Stand-in for the host game's render states (DepthStencilState, RasterizerState, BlendState, SamplerState): named values, nothing is drawn.
namespace Engine.Graphics;

public sealed class DepthStencilState
{
    public static readonly DepthStencilState None = new();
    public static readonly DepthStencilState Default = new();
}

public sealed class RasterizerState
{
    public static readonly RasterizerState CullNone = new();
}

public sealed class BlendState
{
    public static readonly BlendState AlphaBlend = new();
}

public sealed class SamplerState
{
    public static readonly SamplerState LinearClamp = new();
}
