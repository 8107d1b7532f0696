/*
 * Splits a custom skin resource into PlayerSkinAsset chunk messages, and reads one chunk back into
 * plain values. TryEncode validates the name, data and ids, hashes the raw bytes, and deflates
 * them only when that makes them smaller. It then slices the chosen body into pieces that all
 * carry the same header fields. TryRead checks only the player class and copies the other fields
 * out, leaving reassembly to the assembler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Google.Protobuf;
using LanriZo.Players;
using LanriZo.Protocol;

namespace LanriZo.Net
{
    /// <summary>
    /// 自定义皮肤资源 ↔ PlayerSkinAsset 分片（MT 75）：SHA-256 取自原始字节；DEFLATE 更小时才压缩；
    /// 每片 ≤ 49152 字节、≤ 8 片（与 <see cref="SkinAssetAssembler"/> 的接收上限一致）。槽位由调用方逐片填写。
    /// </summary>
    public static class SkinAssetCodec
    {
        private const int ChunkBytes = 49152;
        private const int MaxChunks = 8;

        public static SkinAssetCheck TryEncode(string skinName, PlayerSex sex, byte[] data, int ownerClientId, string identity,
            int transferId, out List<PlayerSkinAsset> chunks, out byte[] hash)
        {
            // Both outs stay null on every failure path.
            chunks = null;
            hash = null;
            if (!SkinAssetPolicy.TryValidateSkinName(skinName, false, out string nameReason))
                return SkinAssetCheck.Fail(SkinAssetRejectReason.InvalidName, nameReason);
            if (!SkinAssetPolicy.TryValidateAssetData(data, out string dataReason))
                return SkinAssetCheck.Fail(data != null && data.Length > 0 ? SkinAssetRejectReason.Oversize : SkinAssetRejectReason.Malformed, dataReason);
            if (ownerClientId < 0) return SkinAssetCheck.Fail(SkinAssetRejectReason.Malformed, "owner clientId 非法");
            if (transferId < 0) return SkinAssetCheck.Fail(SkinAssetRejectReason.Malformed, "transfer_id 非法");

            // The hash and RawLength always describe the raw bytes, whichever body is sent.
            byte[] sha256 = SkinAssetPolicy.Sha256(data);
            byte[] compressed = Deflate(data);
            bool useDeflate = compressed.Length < data.Length;
            byte[] body = useDeflate ? compressed : data;
            // Ceiling division: a 100000-byte body needs (100000 + 49151) / 49152 = 3 chunks, of
            // 49152, 49152 and 1696 bytes.
            int count = (body.Length + ChunkBytes - 1) / ChunkBytes;
            // The limit is checked against the body actually sent, after the optional compression.
            if (count > MaxChunks)
                return SkinAssetCheck.Fail(SkinAssetRejectReason.Oversize, "皮肤资源需要 " + count + " 片（上限 " + MaxChunks + "）");

            var list = new List<PlayerSkinAsset>(count);
            for (int i = 0; i < count; i++)
            {
                int offset = i * ChunkBytes;
                // Every chunk repeats the full header; only ChunkIndex and Data differ between
                // them.
                list.Add(new PlayerSkinAsset
                {
                    OwnerClientId = ownerClientId,
                    TransferId = transferId,
                    SkinName = skinName,
                    Identity = identity ?? string.Empty,
                    PlayerClass = (uint)sex,
                    Sha256 = ByteString.CopyFrom(sha256),
                    RawLength = data.Length,
                    Compression = useDeflate ? 1 : 0,
                    ChunkIndex = i,
                    ChunkCount = count,
                    Data = ByteString.CopyFrom(body, offset, Math.Min(ChunkBytes, body.Length - offset)),
                });
            }
            chunks = list;
            hash = sha256;
            return SkinAssetCheck.Pass();
        }

        /// <summary>Unpacks one chunk's fields; the shape checks are the assembler's.</summary>
        public static SkinAssetCheck TryRead(PlayerSkinAsset message, out int owner, out int transferId, out string skinName,
            out string identity, out PlayerSex sex, out byte[] sha256, out int rawLength, out int compression,
            out int chunkIndex, out int chunkCount, out byte[] data)
        {
            // Defaults are set first so that every out has a value on the early failure returns.
            owner = 0; transferId = 0; skinName = string.Empty; identity = string.Empty; sex = PlayerSex.Male;
            sha256 = Array.Empty<byte>(); rawLength = 0; compression = 0; chunkIndex = 0; chunkCount = 0; data = Array.Empty<byte>();
            if (message == null) return SkinAssetCheck.Fail(SkinAssetRejectReason.Malformed, "皮肤资源报文为空");
            // The player class is the only field this method rejects on, and the check also yields
            // sex.
            if (!ProfileSyncValidation.TryValidatePlayerClass(message.PlayerClass, out sex, out string classReason))
                return SkinAssetCheck.Fail(SkinAssetRejectReason.Malformed, classReason);
            owner = message.OwnerClientId;
            transferId = message.TransferId;
            skinName = message.SkinName;
            identity = message.Identity;
            sha256 = message.Sha256.ToByteArray();
            rawLength = message.RawLength;
            compression = message.Compression;
            chunkIndex = message.ChunkIndex;
            chunkCount = message.ChunkCount;
            data = message.Data.ToByteArray();
            return SkinAssetCheck.Pass();
        }

        private static byte[] Deflate(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                // leaveOpen is true so the MemoryStream survives disposal of the DeflateStream;
                // that disposal must come before ToArray so the final compressed block is flushed.
                using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, true))
                    deflate.Write(data, 0, data.Length);
                return output.ToArray();
            }
        }
    }
}
