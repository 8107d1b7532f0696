/*
 * Converts between the engine's truth-table and memory-bank data objects and the fixed-length byte
 * arrays sent over the network, one value per byte. Encoding sizes the array from EditableKinds
 * and clamps each value. Decoding refuses any array that EditableCodec does not accept, then
 * copies the bytes back into a new data object.
 */
using System;
using LanriZo.Net;

namespace LanriZo.Engine
{
    /// <summary>
    /// 可编辑内容（真值表 / 记忆库）<c>Data</c> 字节内容与引擎数据对象之间的编解码。
    /// 每个值夹到 0..15；解码前先经 <see cref="EditableCodec.ValidateContent"/> 校验。
    /// </summary>
    public static class EditableEngineContent
    {
        // ----------------------------------------------------------------- 真值表

        public static byte[] EncodeTruthTable(Game.TruthTableData data)
        {
            // A null data object or array yields an all-zero array of the kind's full length.
            var bytes = new byte[EditableKinds.DataBytes(EditableKinds.TruthTable)];
            if (data?.Data != null)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    bytes[i] = (byte)global::Engine.MathUtils.Clamp(data.Data[i], 0, 15);
                }
            }
            return bytes;
        }

        public static bool TryDecodeTruthTable(byte[] bytes, out Game.TruthTableData data, out string reason)
        {
            data = null;
            if (!EditableCodec.ValidateContent(EditableKinds.TruthTable, bytes, "data", out reason))
            {
                return false;
            }
            var decoded = new Game.TruthTableData();
            // Values are copied as they are, without the clamping the encoder applies.
            for (int i = 0; i < decoded.Data.Length; i++)
            {
                decoded.Data[i] = bytes[i];
            }
            data = decoded;
            return true;
        }

        // ----------------------------------------------------------------- 记忆库

        public static byte[] EncodeMemoryBank(Game.MemoryBankData data)
        {
            var bytes = new byte[EditableKinds.DataBytes(EditableKinds.MemoryBank)];
            // The nibble values come first, followed by one extra byte at index nibbles that holds
            // LastOutput.
            int nibbles = EditableKinds.NibbleBytes(EditableKinds.MemoryBank);
            if (data?.Data != null)
            {
                // 读取数量夹到 nibble 字节数以内。
                int count = global::Engine.MathUtils.Min(data.Data.Count, nibbles);
                for (int i = 0; i < count; i++)
                {
                    bytes[i] = (byte)global::Engine.MathUtils.Clamp(data.Data.Array[i], 0, 15);
                }
                // LastOutput is written only when the array exists; otherwise that byte stays 0.
                bytes[nibbles] = (byte)global::Engine.MathUtils.Clamp(data.LastOutput, 0, 15);
            }
            return bytes;
        }

        public static bool TryDecodeMemoryBank(byte[] bytes, out Game.MemoryBankData data, out string reason)
        {
            data = null;
            if (!EditableCodec.ValidateContent(EditableKinds.MemoryBank, bytes, "data", out reason))
            {
                return false;
            }

            var decoded = new Game.MemoryBankData();
            int nibbles = EditableKinds.NibbleBytes(EditableKinds.MemoryBank);
            // 只有非零字节才建数组槽；Count 只增不减，等于最后一个非零字节序号 + 1。
            for (int i = 0; i < nibbles; i++)
            {
                // Example: [0,5,0,7, then zeros] gives Count 4 with slots 1 and 3 set. Trailing
                // zeros never raise Count, so an encode-decode round trip can shorten Count.
                if (bytes[i] == 0)
                {
                    continue;
                }
                if (decoded.Data.Count <= i)
                {
                    decoded.Data.Count = i + 1;
                }
                decoded.Data.Array[i] = bytes[i];
            }
            decoded.LastOutput = bytes[nibbles];

            data = decoded;
            return true;
        }
    }
}
