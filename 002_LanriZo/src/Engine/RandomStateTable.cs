using System;
using System.Collections.Generic;
using System.Reflection;

namespace LanriZo.Engine
{
    /// <summary>
    /// Engine half of IRandomStatePort: reads and writes the state of every random generator
    /// held in a field of a project subsystem. A key names the subsystem type, the field and the
    /// generator's state word ("Game.SubsystemX.m_random.m_state"), so host and client line up
    /// by name and never by order.
    /// </summary>
    public static class RandomStateTable
    {
        private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public static Dictionary<string, long> Capture(List<object> subsystems)
        {
            var states = new Dictionary<string, long>(StringComparer.Ordinal);
            if (subsystems == null) return states;
            foreach (object subsystem in subsystems)
            {
                if (subsystem == null) continue;
                foreach (FieldInfo field in RandomFields(subsystem.GetType()))
                {
                    // A field that holds no generator yet has no state to send.
                    if (!(field.GetValue(subsystem) is global::Engine.Random random)) continue;
                    foreach (FieldInfo word in StateWords())
                        states[Key(subsystem, field, word)] = ToLong(word.GetValue(random));
                }
            }
            return states;
        }

        /// <summary>
        /// Returns the number of state words written. missing counts the table entries that
        /// named no generator field here. A generator field that is still null gets a generator
        /// seeded with the host session seed before its state is written.
        /// </summary>
        public static int Apply(List<object> subsystems, int seed, Dictionary<string, long> states, out int missing)
        {
            missing = 0;
            if (states == null || states.Count == 0) return 0;
            int applied = 0;
            var used = new HashSet<string>(StringComparer.Ordinal);
            if (subsystems != null)
            {
                foreach (object subsystem in subsystems)
                {
                    if (subsystem == null) continue;
                    foreach (FieldInfo field in RandomFields(subsystem.GetType()))
                    {
                        global::Engine.Random random = field.GetValue(subsystem) as global::Engine.Random;
                        foreach (FieldInfo word in StateWords())
                        {
                            string key = Key(subsystem, field, word);
                            if (!states.TryGetValue(key, out long value)) continue;
                            if (random == null)
                            {
                                random = new global::Engine.Random(seed);
                                field.SetValue(subsystem, random);
                            }
                            word.SetValue(random, FromLong(value, word.FieldType));
                            used.Add(key);
                            applied++;
                        }
                    }
                }
            }
            foreach (string key in states.Keys)
                if (!used.Contains(key)) missing++;
            return applied;
        }

        private static string Key(object subsystem, FieldInfo field, FieldInfo word)
        {
            return subsystem.GetType().FullName + "." + field.DeclaringType.Name + "." + field.Name + "." + word.Name;
        }

        private static IEnumerable<FieldInfo> RandomFields(Type type)
        {
            // Base classes are walked too: most generators live in the engine's own subsystem
            // types, which the mod's shells derive from.
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(InstanceFields))
                {
                    if (field.FieldType == typeof(global::Engine.Random)) yield return field;
                }
            }
        }

        private static IEnumerable<FieldInfo> StateWords()
        {
            foreach (FieldInfo word in typeof(global::Engine.Random).GetFields(InstanceFields))
            {
                Type t = word.FieldType;
                if (t == typeof(long) || t == typeof(ulong) || t == typeof(int) || t == typeof(uint)) yield return word;
            }
        }

        private static long ToLong(object value)
        {
            switch (value)
            {
                case long l: return l;
                case ulong u: return unchecked((long)u);
                case int i: return i;
                case uint ui: return ui;
                default: return 0;
            }
        }

        private static object FromLong(long value, Type type)
        {
            if (type == typeof(ulong)) return unchecked((ulong)value);
            if (type == typeof(int)) return unchecked((int)value);
            if (type == typeof(uint)) return unchecked((uint)value);
            return value;
        }
    }
}
