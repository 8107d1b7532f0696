/*
 * Reads a box of world cells around a listener through the injected cell source and reduces them
 * to a summed fire intensity and the nearest distances to lit campfires, water surfaces and magma.
 * A second static class moves four volume values in and out of the AmbientSoundsState protobuf
 * message. TryScan validates its inputs, floors the position, clamps the vertical range and writes
 * its counters straight into the result struct. TryEncode and TryDecode apply the same rules:
 * non-zero client id, non-zero revision and AmbientVolumes.IsValid. Encode wraps TryEncode and
 * throws instead of returning false.
 */
using System;
using Engine;
using Google.Protobuf;
using LanriZo.Protocol.Ambient;

namespace LanriZo.Net
{
    /// <summary>
    /// 服务端环境音逐格采样的确定性核心。
    ///
    /// 刻意保持无状态、无缓存、无 Survivalcraft 引用，只使用注入的 IAmbientCellSource：单测可以直接提供小型
    /// 假世界。服务端负责合法 chunk/fixture 读取；客户端只收到等效体积，不能反推完整
    /// 方块世界。扫描顺序固定（Z/X/Y 升序）；同距离保留先扫到的格，避免不同 JIT/平台对 tie 选择漂移。
    /// </summary>
    public static class AmbientSoundScanner
    {
        /// <summary>
        /// The low ten bits of a cell value hold the contents id; the scan loop and ExtractContents
        /// both mask with this.
        /// </summary>
        private const int ContentsMask = 1023;
        /// <summary>
        /// Fire and campfires are searched within ±12 cells on every axis, water and magma within
        /// ±8; Y is further clamped to 0..255.
        /// </summary>
        private const int HorizontalRadius = 12;
        private const int WaterRadius = 8;
        private const int MaxCellY = 255;
        /// <summary>
        /// Upper bound on GetCellValue calls in the main loop. Reaching it sets CellCapHit and ends
        /// the scan with partial counts. The extra read above each water cell is not counted here.
        /// </summary>
        private const int MaxCellsPerTick = 32768;
        /// <summary>
        /// Only fire cells are capped. Fire cells past the cap set FireCellCapHit and add nothing
        /// to the intensity; campfire, water and magma counts have no cap.
        /// </summary>
        private const int MaxEmittersPerKind = 512;
        private const int FireContents = 104;
        private const int CampfireContents = 209;

        /// <summary>
        /// 在 <paramref name="position"/> 周围采样。返回值=输入是否可计算（null/非有限坐标不可）；最近距离未找到时
        /// Has*=false。异常/越界坐标一律不抛出 —— 服务端不能因来源方 bug 或畸形坐标崩溃。
        /// </summary>
        public static bool TryScan(Vector3 position, IAmbientCellSource source, AmbientContentMask mask,
            out AmbientScanResult result, out string reason)
        {
            // Outputs are reset first, so every false return leaves a default result and a short
            // reason code.
            result = default;
            reason = null;
            if (source == null) { reason = "cell-source-null"; return false; }
            if (mask == null) { reason = "content-mask-null"; return false; }
            if (float.IsNaN(position.X) || float.IsNaN(position.Y) || float.IsNaN(position.Z)
                || float.IsInfinity(position.X) || float.IsInfinity(position.Y) || float.IsInfinity(position.Z))
            {
                reason = "position-not-finite";
                return false;
            }
            // 实体可在远离出生点时容纳较大有限值；此范围只防 floor/转换前的 int 溢出，不表示完整世界边界。
            if (Math.Abs(position.X) > 30_000_000f || Math.Abs(position.Z) > 30_000_000f || Math.Abs(position.Y) > 30_000_000f)
            {
                reason = "position-out-of-range";
                return false;
            }

            // Math.Floor rather than a cast, so -0.5 maps to cell -1 and not 0.
            int fx = (int)Math.Floor(position.X);
            int fy = (int)Math.Floor(position.Y);
            int fz = (int)Math.Floor(position.Z);

            int minX = fx - HorizontalRadius;
            int maxX = fx + HorizontalRadius;
            int minZ = fz - HorizontalRadius;
            int maxZ = fz + HorizontalRadius;
            // If the listener is far below the world, e.g. Y=-50, minY is 0 and maxY is -38. No
            // cells are read, and the call still returns true with every Has* false.
            int minY = Math.Max(0, fy - HorizontalRadius);
            int maxY = Math.Min(MaxCellY, fy + HorizontalRadius);
            int waterMinY = Math.Max(0, fy - WaterRadius);
            // Capping at 254 keeps the y+1 read above a water cell inside 0..255.
            int waterMaxY = Math.Min(MaxCellY - 1, fy + WaterRadius); // 需要上表面比较
            // Squared distances start at float.MaxValue and are only lowered. A value still equal
            // to the sentinel after the loop means no cell of that kind was found.
            const float sentinel = float.MaxValue;
            float nearestWater = sentinel;   // 距离²
            float nearestMagma = sentinel;
            float nearestCampfire = sentinel;
            float fireIntensity = 0f;
            int cellsRead = 0;

            // The cap flag is tested in every loop header: the break inside the Y loop only leaves
            // that loop, and these conditions stop the X and Z loops as well.
            for (int z = minZ; z <= maxZ && !result.CellCapHit; z++)
            {
                for (int x = minX; x <= maxX && !result.CellCapHit; x++)
                {
                    bool inWaterHorizontalSquare = x >= fx - WaterRadius
                        && x <= fx + WaterRadius
                        && z >= fz - WaterRadius
                        && z <= fz + WaterRadius;
                    for (int y = minY; y <= maxY; y++)
                    {
                        if (cellsRead >= MaxCellsPerTick)
                        {
                            result.CellCapHit = true;
                            break;
                        }
                        cellsRead++;
                        int value = source.GetCellValue(x, y, z);
                        if (value == 0) continue;
                        int contents = value & ContentsMask;
                        if (contents == 0) continue;
                        // The unsigned shift keeps data non-negative even when bit 31 of the cell
                        // value is set.
                        int data = value >>> 14;

                        if (contents == FireContents)
                        {
                            if (result.FireCells >= MaxEmittersPerKind) { result.FireCellCapHit = true; continue; }
                            result.FireCells++;
                            float fdx = position.X - x;
                            float fdy = position.Y - y;
                            float fdz = position.Z - z;
                            // Each fire cell adds 1/(d²+0.01), measured to the cell's minimum
                            // corner. The 0.01 keeps a listener standing exactly on the corner
                            // finite, giving 100. A fire one cell away adds about 0.99, and one
                            // five cells away about 0.04.
                            fireIntensity += 1f / ((fdx * fdx) + (fdy * fdy) + (fdz * fdz) + 0.01f);
                        }
                        else if (contents == CampfireContents)
                        {
                            // 仅点燃状态（cell data >= 1）发声。
                            if (data >= 1)
                            {
                                result.CampfireCells++;
                                float cdx = position.X - x;
                                float cdy = position.Y - y;
                                float cdz = position.Z - z;
                                // Campfire distance is measured to the cell's minimum corner, as
                                // for fire, whereas water and magma use the centre of the top
                                // face.
                                float d = (cdx * cdx) + (cdy * cdy) + (cdz * cdz);
                                if (d < nearestCampfire) nearestCampfire = d;
                            }
                        }
                        else if (mask.IsWater(contents))
                        {
                            // 水体单独限制为更小的 17×17×17 范围，远处的水格不参与最近水距离。
                            if (inWaterHorizontalSquare && y >= waterMinY && y <= waterMaxY
                                && (data & 0xF) != 0)
                            {
                                // 只有上方不是水的水格（水面）才可听。
                                int above = ExtractContents(source.GetCellValue(x, y + 1, z));
                                if (!mask.IsWater(above))
                                {
                                    result.WaterCells++;
                                    // The distance is taken to the centre of the cell's top face.
                                    // A surface cell at (0,10,0) heard from (0.5,12,0.5) gives
                                    // d²=1, so WaterDistance is 1.
                                    float wdx = position.X - (x + 0.5f);
                                    float wdy = position.Y - (y + 1f);
                                    float wdz = position.Z - (z + 0.5f);
                                    float d = (wdx * wdx) + (wdy * wdy) + (wdz * wdz);
                                    if (d < nearestWater) nearestWater = d;
                                }
                            }
                        }
                        else if (mask.IsMagma(contents))
                        {
                            // 与水体相同的范围；上方不要求为非岩浆。
                            if (inWaterHorizontalSquare && y >= waterMinY && y <= waterMaxY)
                            {
                                result.MagmaCells++;
                                float mdx = position.X - (x + 0.5f);
                                float mdy = position.Y - (y + 1f);
                                float mdz = position.Z - (z + 0.5f);
                                float d = (mdx * mdx) + (mdy * mdy) + (mdz * mdz);
                                if (d < nearestMagma) nearestMagma = d;
                            }
                        }
                    }
                }
            }
            result.CellsRead = cellsRead;
            result.FireIntensity = fireIntensity;
            // Square roots are taken only here, once per kind, with the engine's Sqrt.
            if (nearestWater != sentinel) { result.HasWater = true; result.WaterDistance = MathUtils.Sqrt(nearestWater); }
            if (nearestMagma != sentinel) { result.HasMagma = true; result.MagmaDistance = MathUtils.Sqrt(nearestMagma); }
            if (nearestCampfire != sentinel) { result.HasCampfire = true; result.CampfireDistance = MathUtils.Sqrt(nearestCampfire); }
            return true;
        }

        private static int ExtractContents(int value) => value & ContentsMask;
    }

    /// <summary>
    /// AmbientSoundsState.proto 的显式编解码。只传基础类型（无 Survivalcraft 类型泄漏）；解码器拒收越界音量，
    /// 避免畸形报文把客户端滤波器输入推到 NaN/负数/超 1。
    /// </summary>
    public static class AmbientSoundCodec
    {
        public static bool TryEncode(uint targetClientId, uint revision, uint serverTickMs, in AmbientVolumes volumes,
            out AmbientSoundsState message, out string reason)
        {
            message = null;
            reason = null;
            // Zero is refused for both ids; TryDecode applies the same checks, so a message that
            // passes both directions never carries a zero id.
            if (targetClientId == 0) { reason = "target-client-zero"; return false; }
            if (revision == 0) { reason = "revision-zero"; return false; }
            if (!volumes.IsValid()) { reason = "volumes-invalid(" + volumes.Describe() + ")"; return false; }
            message = new AmbientSoundsState
            {
                Revision = revision,
                ServerTickMs = serverTickMs,
                TargetClientId = targetClientId,
                FireVolume = volumes.Fire,
                CampfireVolume = volumes.Campfire,
                WaterVolume = volumes.Water,
                MagmaVolume = volumes.Magma,
            };
            return true;
        }

        public static bool TryDecode(AmbientSoundsState message, out AmbientVolumes volumes, out string reason)
        {
            volumes = default;
            reason = null;
            if (message == null) { reason = "ambient-null"; return false; }
            if (message.TargetClientId == 0) { reason = "ambient-target-zero"; return false; }
            if (message.Revision == 0) { reason = "ambient-revision-zero"; return false; }
            // AmbientVolumes is built positionally as Fire, Water, Magma, Campfire, so this
            // argument order must follow that constructor.
            var v = new AmbientVolumes(message.FireVolume, message.WaterVolume, message.MagmaVolume, message.CampfireVolume);
            if (!v.IsValid()) { reason = "ambient-volumes-invalid(" + v.Describe() + ")"; return false; }
            volumes = v;
            return true;
        }

        /// <summary>
        /// Throws InvalidOperationException carrying TryEncode's reason instead of returning false.
        /// On success it returns the message's protobuf serialisation.
        /// </summary>
        public static byte[] Encode(uint targetClientId, uint revision, uint serverTickMs, in AmbientVolumes volumes)
        {
            if (!TryEncode(targetClientId, revision, serverTickMs, in volumes, out AmbientSoundsState message, out string reason))
            {
                throw new InvalidOperationException("环境音状态编码失败：" + reason);
            }
            return message.ToByteArray();
        }
    }
}
