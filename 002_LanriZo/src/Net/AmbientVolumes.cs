using System;
using System.Globalization;

namespace LanriZo.Net
{
    /// <summary>
    /// 一个客户端的四轨环境音量（火 / 水 / 岩浆 / 营火），各自在 [0,1]。
    /// 主机端 SubsystemAmbientSounds 只有火、水、岩浆三条循环，营火并入火声（<see cref="EngineFire"/>）。
    /// </summary>
    public readonly struct AmbientVolumes
    {
        public static readonly AmbientVolumes Zero = default;

        public AmbientVolumes(float fire, float water, float magma, float campfire)
        {
            Fire = fire;
            Water = water;
            Magma = magma;
            Campfire = campfire;
        }

        public float Fire { get; }
        public float Water { get; }
        public float Magma { get; }
        public float Campfire { get; }

        /// <summary>The fire loop's volume: the louder of block fire and campfire.</summary>
        public float EngineFire => Math.Max(Fire, Campfire);

        public bool IsZero => Fire == 0f && Water == 0f && Magma == 0f && Campfire == 0f;

        /// <summary>Every track finite and within [0,1]; NaN fails.</summary>
        public bool IsValid() => InRange(Fire) && InRange(Water) && InRange(Magma) && InRange(Campfire);

        /// <summary>True when any track moved by more than <paramref name="threshold"/>.</summary>
        public bool IsMeaningfulChange(in AmbientVolumes previous, float threshold)
        {
            return Math.Abs(Fire - previous.Fire) > threshold
                || Math.Abs(Water - previous.Water) > threshold
                || Math.Abs(Magma - previous.Magma) > threshold
                || Math.Abs(Campfire - previous.Campfire) > threshold;
        }

        public string Describe()
        {
            return "fire=" + Fire.ToString("0.###", CultureInfo.InvariantCulture)
                + " water=" + Water.ToString("0.###", CultureInfo.InvariantCulture)
                + " magma=" + Magma.ToString("0.###", CultureInfo.InvariantCulture)
                + " campfire=" + Campfire.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static bool InRange(float value) => value >= 0f && value <= 1f;
    }

    /// <summary>
    /// One scan around a position (<see cref="AmbientSoundScanner.TryScan"/>): counts, the fire
    /// intensity sum, and nearest distances, each valid only when its Has* flag is set.
    /// </summary>
    public struct AmbientScanResult
    {
        public bool CellCapHit;
        public bool FireCellCapHit;
        public bool HasWater;
        public bool HasMagma;
        public bool HasCampfire;
        public int CellsRead;
        public int FireCells;
        public int CampfireCells;
        public int WaterCells;
        public int MagmaCells;
        public float FireIntensity;
        public float WaterDistance;
        public float MagmaDistance;
        public float CampfireDistance;
    }

    /// <summary>Block-contents index → water / magma, built from the block table.</summary>
    public sealed class AmbientContentMask
    {
        private readonly bool[] m_isWater;
        private readonly bool[] m_isMagma;

        public AmbientContentMask(bool[] isWater, bool[] isMagma)
        {
            m_isWater = isWater ?? Array.Empty<bool>();
            m_isMagma = isMagma ?? Array.Empty<bool>();
        }

        /// <summary>Contents outside the table count as neither.</summary>
        public bool IsWater(int contents) => contents >= 0 && contents < m_isWater.Length && m_isWater[contents];

        public bool IsMagma(int contents) => contents >= 0 && contents < m_isMagma.Length && m_isMagma[contents];
    }

    public static class AmbientSoundPolicy
    {
        /// <summary>
        /// Block-fire volume from the scan's inverse-square intensity sum: one fire cell about a
        /// block away is full volume, and the sum is clamped to [0,1]. A NaN, zero or negative
        /// sum is silence.
        /// </summary>
        public static float FireVolume(float intensity)
        {
            if (float.IsNaN(intensity) || intensity <= 0f) return 0f;
            return Math.Min(1f, intensity);
        }
    }
}
