/*
 * Describes a projectile shot from start to finish: kind constants and names, the client's fire
 * intent, the sequenced request, the server's spawn outcome and the result returned to the
 * requester. The types follow the pickable-drop data but add a weapon kind and charge and a spawn
 * count. The outcome also carries the firing ray and a misfire flag. Values are fixed at
 * construction, missing inventory arrays become empty, and results convert their inventory change
 * into a PlayerInventoryDelta.
 */
using System;
using Engine;

namespace LanriZo.Net {
    public static class ProjectileFireKinds {
        public const int Unspecified = 0;
        public const int Throwable = 1;
        public const int Bow = 2;
        public const int Crossbow = 3;
        public const int Musket = 4;

        /// <summary>
        /// A range check from Throwable to Musket, so neither Unspecified (0) nor 5 is known.
        /// Adding a kind after Musket requires moving this upper bound.
        /// </summary>
        public static bool IsKnown(int kind) {
            return kind >= Throwable && kind <= Musket;
        }

        public static string Name(int kind) {
            switch (kind) {
                case Throwable: return "throwable";
                case Bow: return "bow";
                case Crossbow: return "crossbow";
                case Musket: return "musket";
                // Any other value, including Unspecified, is named "kind-N", for example "kind-0".
                default: return "kind-" + kind;
            }
        }
    }

    public readonly struct ProjectileFireIntent {
        public ProjectileFireIntent(int kind, int itemValue, int activeSlot,
                                    Vector3 origin, Vector3 direction, int charge) {
            Kind = kind;
            ItemValue = itemValue;
            ActiveSlot = activeSlot;
            Origin = origin;
            Direction = direction;
            Charge = charge;
        }

        public int Kind { get; }
        public int ItemValue { get; }
        public int ActiveSlot { get; }
        public Vector3 Origin { get; }
        public Vector3 Direction { get; }
        public int Charge { get; }

        public string Describe() {
            // The kind name leads the summary, and the origin is printed with two decimals, so 3
            // appears as 3.00.
            return ProjectileFireKinds.Name(Kind) + " value=" + ItemValue + " slot=" + ActiveSlot
                + " charge=" + Charge + " origin=(" + Origin.X.ToString("F2") + "," + Origin.Y.ToString("F2") + "," + Origin.Z.ToString("F2") + ")";
        }
    }

    public readonly struct ProjectileFireRequestData {
        public ProjectileFireRequestData(long sequence, int kind, int itemValue, int activeSlot,
                                         Vector3 origin, Vector3 direction, int charge,
                                         bool hasReach = false, float reach = 0f) {
            Sequence = sequence;
            Kind = kind;
            ItemValue = itemValue;
            ActiveSlot = activeSlot;
            Origin = origin;
            Direction = direction;
            Charge = charge;
            HasReach = hasReach;
            Reach = reach;
        }

        public long Sequence { get; }
        public int Kind { get; }
        public int ItemValue { get; }
        public int ActiveSlot { get; }
        public Vector3 Origin { get; }
        public Vector3 Direction { get; }
        public int Charge { get; }
        public bool HasReach { get; }
        public float Reach { get; }

        public string Describe() {
            // Leads with the sequence number and leaves out origin and direction.
            return "seq=" + Sequence + " " + ProjectileFireKinds.Name(Kind) + " value=" + ItemValue
                + " slot=" + ActiveSlot + " charge=" + Charge;
        }
    }

    /// <summary>World spawn plan for a fired projectile.</summary>
    public readonly struct ProjectileFireOutcome {
        public ProjectileFireOutcome(int kind, int spawned, int itemValue,
                                     Vector3 position, Vector3 velocity,
                                     int[] indices, int[] values, int[] counts, int inventoryVersion,
                                     Vector3 origin = default, Vector3 direction = default, bool misfire = false) {
            Kind = kind;
            Spawned = spawned;
            ItemValue = itemValue;
            Position = position;
            Velocity = velocity;
            // Null inventory arrays are stored as empty arrays, so HasInventory and other Length
            // reads need no null check.
            Indices = indices ?? Array.Empty<int>();
            Values = values ?? Array.Empty<int>();
            Counts = counts ?? Array.Empty<int>();
            InventoryVersion = inventoryVersion;
            Origin = origin;
            Direction = direction;
            Misfire = misfire;
        }

        public int Kind { get; }
        public int Spawned { get; }
        public int ItemValue { get; }
        public Vector3 Position { get; }
        public Vector3 Velocity { get; }
        public int[] Indices { get; }
        public int[] Values { get; }
        public int[] Counts { get; }
        public int InventoryVersion { get; }
        /// <summary>The shooter's firing ray.</summary>
        public Vector3 Origin { get; }
        /// <summary>
        /// Paired with Origin; it is a zero vector when the constructor's default was used.
        /// </summary>
        public Vector3 Direction { get; }
        public bool Misfire { get; }
        /// <summary>
        /// True only when Indices has an entry; Values and Counts are not checked.
        /// </summary>
        public bool HasInventory { get { return Indices.Length != 0; } }
    }

    /// <summary>Decoded result pushed from the server to its requester.</summary>
    public sealed class ProjectileFireResultData {
        /// <summary>
        /// Unlike the outcome, the result carries no firing ray or misfire flag, only the spawn
        /// data and the inventory change.
        /// </summary>
        public ProjectileFireResultData(long sequence, bool accepted, string reason,
                                        int kind, int itemValue, int spawned,
                                        Vector3 position, Vector3 velocity,
                                        int[] indices, int[] values, int[] counts, int inventoryVersion) {
            Sequence = sequence;
            Accepted = accepted;
            // Reason is stored as an empty string when null, so readers never see null.
            Reason = reason ?? string.Empty;
            Kind = kind;
            ItemValue = itemValue;
            Spawned = spawned;
            Position = position;
            Velocity = velocity;
            Indices = indices ?? Array.Empty<int>();
            Values = values ?? Array.Empty<int>();
            Counts = counts ?? Array.Empty<int>();
            InventoryVersion = inventoryVersion;
        }

        public long Sequence { get; }
        public bool Accepted { get; }
        public string Reason { get; }
        public int Kind { get; }
        public int ItemValue { get; }
        public int Spawned { get; }
        public Vector3 Position { get; }
        public Vector3 Velocity { get; }
        public int[] Indices { get; }
        public int[] Values { get; }
        public int[] Counts { get; }
        public int InventoryVersion { get; }
        public bool HasInventory { get { return Indices.Length != 0; } }

        public PlayerInventoryDelta ToInventoryDelta(int clientId, int revision) {
            // Same conversion as the pickable-drop result: passes the caller's client id and
            // revision, InventoryVersion, a fixed -1 and the three arrays to
            // PlayerInventoryDelta.CreateDelta.
            return PlayerInventoryDelta.CreateDelta(clientId, revision, InventoryVersion, -1, Indices, Values, Counts);
        }

        public string Describe() {
            // Kind and spawn count are printed only for accepted results. A rejection prints
            // rejected(reason), followed by the item value and the delta count, which is the
            // number of changed indices.
            return "seq=" + Sequence + (Accepted ? (" accepted " + ProjectileFireKinds.Name(Kind) + " spawned=" + Spawned) : (" rejected(" + Reason + ")"))
                + " value=" + ItemValue + " delta=" + Indices.Length;
        }
    }
}
