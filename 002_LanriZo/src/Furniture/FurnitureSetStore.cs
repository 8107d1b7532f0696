/*
 * Holds a furniture set's name and import source, turning nulls into empty strings. Also holds a
 * rule that only non-multiplayer-client sessions write the design table.
 */
namespace LanriZo.Furniture
{
    /// <summary>家具集合记录：名称与导入来源。</summary>
    public sealed class FurnitureSetRecord
    {
        public FurnitureSetRecord(string name, string importedFrom)
        {
            Name = name ?? string.Empty;
            ImportedFrom = importedFrom ?? string.Empty;
        }

        public string Name { get; }
        public string ImportedFrom { get; }

        public string Describe()
        {
            // An empty source prints the name alone; otherwise the result is the name followed by
            // the source in angle brackets.
            return string.IsNullOrEmpty(ImportedFrom) ? Name : Name + " <" + ImportedFrom + ">";
        }
    }

    public static class FurnitureSavePolicy
    {
        /// <summary>多人客户端不持久化本地设计表。</summary>
        public static bool WritesDesigns(bool isMultiplayerClient)
        {
            return !isMultiplayerClient;
        }
    }
}
