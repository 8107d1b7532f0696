/*
 * Computes the standard reflected CRC-32 with polynomial 0xEDB88320. It uses a 256-entry table
 * built once when the class is first used, then one table lookup per byte.
 */
namespace LanriZo.Journal
{
    public static class Crc32
    {
        private static readonly uint[] Table = BuildTable();

        private static uint[] BuildTable()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint value = i;
                for (int bit = 0; bit < 8; bit++)
                {
                    value = (value & 1U) != 0U ? 0xEDB88320U ^ (value >> 1) : value >> 1;
                }

                table[i] = value;
            }

            return table;
        }

        /// <summary>
        /// The register starts at all ones and is inverted at the end, so a count of 0 returns 0.
        /// offset plus count must stay inside buffer.
        /// </summary>
        public static uint Compute(byte[] buffer, int offset, int count)
        {
            uint crc = 0xFFFFFFFFU;
            for (int i = 0; i < count; i++)
            {
                crc = Table[(crc ^ buffer[offset + i]) & 0xFF] ^ (crc >> 8);
            }

            return crc ^ 0xFFFFFFFFU;
        }
    }
}
