/*
 * Decides, per journal category bit, whether records are persisted, how often they are sampled and
 * whether their writes force an fsync. JournalCategorySettings holds one such rule.
 * JournalCategoryPolicy keeps sixteen of them, indexed by bit position. Set writes a rule into
 * every bit of a mask. ShouldPersist and ShouldFsync combine the rules of all bits a record
 * carries, so a record is kept if any one of its categories wants it. The static presets build
 * ready-made policies by starting from a uniform rule and overriding selected categories.
 */
namespace LanriZo.Journal
{
    public readonly struct JournalCategorySettings
    {
        public JournalCategorySettings(bool persist, int sampleEvery, bool forceFsync)
        {
            Persist = persist;
            // Values below 1 are clamped to 1, so SampleEvery can always be used as a modulus
            // without dividing by zero.
            SampleEvery = sampleEvery < 1 ? 1 : sampleEvery;
            ForceFsync = forceFsync;
        }

        public bool Persist { get; }

        /// <summary>每 N 条保留 1 条（1 = 全量）。</summary>
        public int SampleEvery { get; }

        /// <summary>该类别的记录落盘时强制 fsync。</summary>
        public bool ForceFsync { get; }
    }

    /// <summary>
    /// 按类别的持久化 / 采样 / fsync 策略。
    /// </summary>
    public sealed class JournalCategoryPolicy
    {
        /// <summary>
        /// One rule per category bit position, 0 to 15. Bits at 16 or above in a mask are ignored
        /// by every method.
        /// </summary>
        private readonly JournalCategorySettings[] m_bits;

        // JournalCategory 是按位使用的（1 << bit），最多 16 位。
        private const int CategoryBits = 16;

        /// <summary>
        /// Every bit starts with the same rule. Presets then override individual categories with
        /// Set.
        /// </summary>
        public JournalCategoryPolicy(bool persist = true, int sampleEvery = 1, bool forceFsync = false)
        {
            m_bits = new JournalCategorySettings[CategoryBits];
            for (int i = 0; i < CategoryBits; i++)
            {
                m_bits[i] = new JournalCategorySettings(persist, sampleEvery, forceFsync);
            }
        }

        /// <summary>
        /// Applies the rule to each set bit of the mask, so a combined mask updates several
        /// categories at once. Returns this so calls can be chained.
        /// </summary>
        public JournalCategoryPolicy Set(JournalCategory category, bool persist,
            int sampleEvery = 1, bool forceFsync = false)
        {
            ulong mask = (uint)category;
            for (int i = 0; i < CategoryBits; i++)
            {
                if ((mask & (1UL << i)) != 0)
                {
                    m_bits[i] = new JournalCategorySettings(persist, sampleEvery, forceFsync);
                }
            }

            return this;
        }

        /// <summary>
        /// Returns the rule of the lowest set bit only. A mask with no bits in 0 to 15 gets a fresh
        /// "persist everything, no fsync" rule, not the constructor defaults.
        /// </summary>
        public JournalCategorySettings Get(JournalCategory category)
        {
            uint bits = (uint)category;
            for (int i = 0; i < CategoryBits; i++)
            {
                if ((bits & (1U << i)) != 0)
                {
                    return m_bits[i];
                }
            }

            return new JournalCategorySettings(true, 1, false);
        }

        /// <summary>
        /// 判定一条记录是否落盘。多类别记录取"任一类别需要"的最宽松规则。
        /// </summary>
        public bool ShouldPersist(uint categoryMask, long sequence)
        {
            // Records with no category are always persisted.
            if (categoryMask == 0)
            {
                return true;
            }

            for (int i = 0; i < CategoryBits; i++)
            {
                if ((categoryMask & (1U << i)) == 0)
                {
                    continue;
                }

                JournalCategorySettings settings = m_bits[i];
                if (!settings.Persist)
                {
                    continue;
                }

                // Sampling keys off the global sequence, not a per-category counter. With
                // SampleEvery 4, sequences 8 and 12 are kept and 9 to 11 are dropped, unless
                // another bit on the same record keeps them.
                if (settings.SampleEvery <= 1 || sequence % settings.SampleEvery == 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Any single bit with ForceFsync makes the whole record fsync. An empty mask never does.
        /// </summary>
        public bool ShouldFsync(uint categoryMask)
        {
            if (categoryMask == 0)
            {
                return false;
            }

            for (int i = 0; i < CategoryBits; i++)
            {
                if ((categoryMask & (1U << i)) != 0 && m_bits[i].ForceFsync)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>当前会持久化的类别数（0..16）。</summary>
        public int PersistedCategoryCount
        {
            get
            {
                // Counts bits whose Persist flag is set, regardless of their sampling rate.
                int count = 0;
                for (int i = 0; i < CategoryBits; i++)
                {
                    if (m_bits[i].Persist)
                    {
                        count++;
                    }
                }

                return count;
            }
        }

        /// <summary>默认：全量持久化，不采样。</summary>
        public static JournalCategoryPolicy Default()
        {
            return new JournalCategoryPolicy();
        }

        /// <summary>低频优先：高频类别采样持久化，库存 / 数据修改 / 诊断强制 fsync。</summary>
        public static JournalCategoryPolicy LowFrequency()
        {
            var policy = new JournalCategoryPolicy(persist: true, sampleEvery: 1, forceFsync: false);
            // CategoryBits doubles as the sample rate here, so Metrics keeps one record in 16.
            policy.Set(JournalCategory.Metrics, true, CategoryBits, false);
            policy.Set(JournalCategory.PlayerState, true, 4, false);
            policy.Set(JournalCategory.Terrain, true, 4, false);
            policy.Set(JournalCategory.Entity, true, 4, false);
            policy.Set(JournalCategory.Circuit, true, 2, false);
            // These three categories keep every record and force fsync. The remaining bits keep
            // the constructor's full, non-fsync rule.
            policy.Set(JournalCategory.Inventory, true, 1, forceFsync: true);
            policy.Set(JournalCategory.DataModification, true, 1, forceFsync: true);
            policy.Set(JournalCategory.Diagnostics, true, 1, forceFsync: true);
            return policy;
        }

        /// <summary>仅诊断模式下的持久化策略：只保留诊断 + 库存 + 会话 + 审批。</summary>
        public static JournalCategoryPolicy DiagnosticsOnly()
        {
            // Starts with persistence off for every bit, so only the four categories set below are
            // ever written.
            var policy = new JournalCategoryPolicy(persist: false, sampleEvery: 1, forceFsync: false);
            policy.Set(JournalCategory.Diagnostics, true, 1, true);
            policy.Set(JournalCategory.Inventory, true, 1, true);
            policy.Set(JournalCategory.Session, true, 1, false);
            policy.Set(JournalCategory.Approval, true, 1, false);
            return policy;
        }
    }
}
