/*
 * Holds the numeric limits for moving-block messages and the bit-layout helpers that split a
 * packed cell value. Contents occupy the low 10 bits and data starts at bit 14, and the piston and
 * head fields are read from data. FaceToOffset turns a face index into a unit cell offset.
 */
using Engine;

namespace LanriZo.Net
{
    public static class PistonMovePolicy
    {
        public const int MaxMovedBlocks = 8;
        public const int MaxExtension = 8;
        public const int MaxBlocksPerMove = MaxMovedBlocks + MaxExtension + 1; // 8 + 8 + 1 = 17
        public const int MaxBlockOffset = MaxExtension + 1;
        public const int SandContents = 7;
        public const int GravelContents = 6;
        public const int MaxCollapseBlocks = 256;
        public const int MaxCollapseOffset = MaxCollapseBlocks - 1;
        public const int MaxMovesPerMessage = 16;
        public const int MaxPendingMoves = 64;
        public const int MaxCellCoordinate = 30000000;
        public const float MaxMoveDistance = 9.01f;
        public const float MaxSpeed = 6.0f;
        public const float MaxSmoothness = 2.0f;
        public const float MaxAcceleration = 32.0f;
        public const float DirectionEpsilon = 0.01f;
        public const int MaxConcurrentLocalMoves = 64;
        public const float PresentationMargin = 16.0f;
        public const float MinViewDistance = 32f;
        public const int MinPeerRadiusChunks = 4;
        public const int EndGraceMs = 3000;
        public const int WatchdogSlackMs = 2000;
        public const int ContentsMask = (1 << 10) - 1;  // value & 0x03FF
        public const int PistonContents = 237;
        public const int PistonHeadContents = 238;

        // 只有沙子/沙砾能塌缩。
        public static bool IsCollapsibleContents(int contents)
        {
            return contents == SandContents || contents == GravelContents;
        }

        public static int ContentsOf(int cellValue)
        {
            return cellValue & ContentsMask;
        }

        public static int DataOf(int cellValue)
        {
            // The unsigned shift keeps data non-negative even when the value's sign bit is set, so
            // value -1 gives 0x3FFFF. Bits 10 to 13 belong to neither contents nor data.
            return cellValue >>> 14;
        }

        public static int PistonModeOfData(int data)
        {
            return (data >> 1) & 3;  // 镜像 (value >> 15) & 3
        }

        public static int PistonFaceOfData(int data)
        {
            return (data >> 3) & 7;  // 镜像 (value >> 17) & 7
        }

        public static int PistonSpeedOfData(int data)
        {
            return (data >> 12) & 7; // (value >> 26) & 7
        }

        /// <summary>
        /// For a head, mode uses data bits 0 and 1 and bit 2 marks a shaft, while a piston's mode
        /// starts one bit higher. Both read face from data bits 3 to 5.
        /// </summary>
        public static int HeadModeOfData(int data)
        {
            return data & 3;         // value >> 14 & 3
        }

        public static int HeadFaceOfData(int data)
        {
            return (data >> 3) & 7;  // value >> 17 & 7
        }

        public static bool HeadIsShaftOfData(int data)
        {
            return (data & 4) != 0;  // (value >> 16 & 1) == 1
        }

        public static Point3 FaceToOffset(int face)
        {
            // Faces 0 to 5 map to +Z, +X, -Z, -X, +Y and -Y, and any other index gives
            // Point3.Zero.
            switch (face)
            {
                case 0: return new Point3(0, 0, 1);
                case 1: return new Point3(1, 0, 0);
                case 2: return new Point3(0, 0, -1);
                case 3: return new Point3(-1, 0, 0);
                case 4: return new Point3(0, 1, 0);
                case 5: return new Point3(0, -1, 0);
                default: return Point3.Zero; // 无效面
            }
        }

        public static Vector3 FaceToVector(int face)
        {
            // An invalid face carries through as the zero vector.
            Point3 p = FaceToOffset(face);
            return new Vector3(p.X, p.Y, p.Z);
        }
    }
}
