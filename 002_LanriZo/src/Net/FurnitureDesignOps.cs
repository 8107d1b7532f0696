/*
 * Names the three furniture design op tags, checks an int against them, and maps each tag to a
 * lowercase log name.
 */
namespace LanriZo.Net
{
    /// <summary>Op tags for furniture design requests.</summary>
    public static class FurnitureDesignOps
    {
        public const int Create = 0;
        public const int Paint = 1;
        public const int Rename = 2;
        public static bool IsValid(int op) { return op == Create || op == Paint || op == Rename; }
        public static string Name(int op)
        {
            switch (op)
            {
                case Rename: return "rename";
                case Paint: return "paint";
                // Unknown ops also print as create.
                default: return "create";
            }
        }
    }
}
