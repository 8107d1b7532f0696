/*
 * Holds an immutable furniture design snapshot and the content hash used to compare designs. The
 * constructor copies the caller's value array and clears the light bits in each entry. ContentHash
 * is computed by FurnitureDesignHash.Compute on first read and then cached, so it depends only on
 * resolution, mode, link, name, set and the stripped values. Index is left out of the hash:
 * SameDesign matches equal designs at any index, while SameContent also requires the same index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanriZo.Furniture
{
    /// <summary>
    /// 一个家具设计的不可变快照。
    /// 值在构造时去除光照位，保持内容哈希稳定。
    /// </summary>
    public sealed class FurnitureDesignRecord
    {
        private readonly int[] m_values;
        /// <summary>
        /// Null until ContentHash is first read. The cache stays valid because no member changes
        /// the fields after construction.
        /// </summary>
        private long? m_contentHash;

        public FurnitureDesignRecord(int index, int resolution, string name,
            int interactionMode, int linkedIndex, string furnitureSet, int[] values)
        {
            Index = index;
            Resolution = resolution;
            Name = name ?? string.Empty;
            InteractionMode = interactionMode;
            LinkedIndex = linkedIndex;
            FurnitureSet = furnitureSet ?? string.Empty;
            // Cloning detaches the record from the caller's array. A null array becomes empty,
            // giving ValueCount 0.
            m_values = values == null ? Array.Empty<int>() : (int[])values.Clone();
            // 值不应含光照；防御性清理，保持哈希稳定。
            for (int i = 0; i < m_values.Length; i++)
            {
                // Example: value 0x3C05 has all four light bits set and is stored as 0x0005.
                m_values[i] = FurnitureDesignHash.StripLight(m_values[i]);
            }
        }

        public int Index { get; }
        public int Resolution { get; }
        public string Name { get; }
        public int InteractionMode { get; }
        public int LinkedIndex { get; }
        public string FurnitureSet { get; }
        public IReadOnlyList<int> Values { get { return m_values; } }
        public int ValueCount { get { return m_values.Length; } }

        public long ContentHash
        {
            get
            {
                if (m_contentHash == null)
                    m_contentHash = FurnitureDesignHash.Compute(this);
                return m_contentHash.Value;
            }
        }

        public int GetValue(int index)
        {
            return m_values[index];
        }

        public FurnitureDesignRecord Clone()
        {
            // The internal array goes to the constructor, which clones and re-strips it, so the
            // copy shares no array with this record.
            return new FurnitureDesignRecord(Index, Resolution, Name, InteractionMode, LinkedIndex, FurnitureSet, m_values);
        }

        /// <summary>内容一致（哈希相等）用于判定对账 unchanged 与去重。</summary>
        public bool SameContent(FurnitureDesignRecord other)
        {
            // Requires an equal index as well as an equal hash, so the same design stored at
            // another index does not count.
            return other != null && other.Index == Index && other.ContentHash == ContentHash;
        }

        /// <summary>设计内容一致（只比较内容哈希，不比较 index）。</summary>
        public bool SameDesign(FurnitureDesignRecord other)
        {
            return other != null && other.ContentHash == ContentHash;
        }

        /// <summary>除所属家具集合外逐项相等。</summary>
        public bool SameDesignExceptSet(FurnitureDesignRecord other)
        {
            if (other == null)
            {
                return false;
            }
            // Compares fields directly rather than by hash. Index and FurnitureSet are both
            // ignored, and Name uses ordinal comparison.
            if (Resolution != other.Resolution || InteractionMode != other.InteractionMode
                || LinkedIndex != other.LinkedIndex
                || !string.Equals(Name, other.Name, StringComparison.Ordinal)
                || ValueCount != other.ValueCount)
            {
                return false;
            }
            for (int i = 0; i < m_values.Length; i++)
            {
                if (m_values[i] != other.m_values[i]) return false;
            }
            return true;
        }

        /// <summary>用于日志与诊断。</summary>
        public string Describe()
        {
            return "#" + Index.ToString(CultureInfo.InvariantCulture) + " "
                + (string.IsNullOrEmpty(Name) ? "<default>" : Name)
                + " res=" + Resolution.ToString(CultureInfo.InvariantCulture)
                + " mode=" + InteractionMode.ToString(CultureInfo.InvariantCulture)
                + " linked=" + LinkedIndex.ToString(CultureInfo.InvariantCulture)
                + (string.IsNullOrEmpty(FurnitureSet) ? string.Empty : " set=" + FurnitureSet);
        }
    }

    /// <summary>
    /// 简单、可复现的内容指纹（FNV-1a 风格）。
    /// </summary>
    public static class FurnitureDesignHash
    {
        /// <summary>
        /// Bits 10 through 13, value 0x3C00.
        /// </summary>
        public const int LightMask = 15 << 10;

        public static int StripLight(int value)
        {
            return value & ~LightMask;
        }

        public static long Compute(FurnitureDesignRecord record)
        {
            if (record == null) return 0;
            // FNV 64-bit offset basis. Index is not mixed in.
            long hash = 1469598103934665603L;
            hash = Mix(hash, record.Resolution);
            hash = Mix(hash, record.InteractionMode);
            hash = Mix(hash, record.LinkedIndex);
            hash = MixString(hash, record.Name);
            hash = MixString(hash, record.FurnitureSet);
            // The count goes in before the values, so value lists of different lengths do not run
            // together into one stream.
            hash = Mix(hash, record.ValueCount);
            IReadOnlyList<int> values = record.Values;
            for (int i = 0; i < values.Count; i++)
                hash = Mix(hash, StripLight(values[i]));
            // Zero is mapped to 1 so a computed hash never equals the 0 returned for a null
            // record.
            return hash == 0 ? 1L : hash;
        }

        public static long Mix(long hash, int value)
        {
            unchecked
            {
                // Casting through uint zero-extends, so -1 contributes 0xFFFFFFFF rather than all
                // 64 bits set.
                hash ^= (uint)value;
                // FNV 64-bit prime. unchecked lets the product wrap instead of throwing.
                hash *= 1099511628211L;
            }
            return hash;
        }

        public static long MixString(long hash, string text)
        {
            // Null is mixed as -1 so it hashes differently from an empty string, which mixes
            // length 0.
            if (text == null) return Mix(hash, -1);
            hash = Mix(hash, text.Length);
            for (int i = 0; i < text.Length; i++)
                hash = Mix(hash, text[i]);
            return hash;
        }
    }
}
