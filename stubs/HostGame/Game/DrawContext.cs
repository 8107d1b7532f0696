// Stand-in for the host game's Widget.DrawContext (members the mods call): the batches a widget's Draw queues into; nothing is drawn in the stand-in.
using Engine.Graphics;

namespace Game;

public partial class Widget
{
    public class DrawContext
    {
        public PrimitivesRenderer2D PrimitivesRenderer2D { get; } = new();
    }
}
