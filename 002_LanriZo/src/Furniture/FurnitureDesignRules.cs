/*
 * Splits a packed block value into contents (the low 10 bits) and data (bit 14 and up). It
 * classifies contents as allowed furniture sources, and certain contents/data pairs as disallowed.
 * Bits 10 to 13, the light bits cleared by FurnitureDesignHash, belong to neither field.
 */
namespace LanriZo.Furniture
{
    /// <summary>
    /// 家具来源方块值的确定性分类规则。
    /// </summary>
    public static class FurnitureDesignRules
    {
        public const int ContentsMask = 0x3ff;
        public const int DataShift = 14;

        public static int ContentsOf(int value)
        {
            return value & ContentsMask;
        }

        public static int DataOf(int value)
        {
            // >>> is an unsigned shift, so a negative value yields non-negative data instead of
            // sign-extended bits.
            return value >>> DataShift;
        }

        public static bool IsAllowedContents(int contents)
        {
            switch (contents)
            {
                case 3:
                case 4:
                case 5:
                case 7:
                case 15:
                case 17:
                case 18:
                case 21:
                case 26:
                case 31:
                case 46:
                case 47:
                case 67:
                case 68:
                case 71:
                case 72:
                case 73:
                case 92:
                case 126:
                case 150:
                case 208:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// 判定不能作为来源的方块格（特定方块在特定数据状态下）。
        /// </summary>
        public static bool IsDisallowedCell(int contents, int data)
        {
            // True only when contents is 18 or 92, the low four data bits are nonzero and data bit
            // 4 is set. All other contents return false.
            if ((contents == 18 || contents == 92) && (data & 0xf) != 0 && (data & 0x10) != 0)
                return true;
            return false;
        }
    }
}
