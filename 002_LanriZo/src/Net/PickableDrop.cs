/*
 * Defines the data carried through a pickable drop: the source tag, the client-side intent, the
 * sequenced request, the server's spawn outcome and the result sent back to the requester. All of
 * them are immutable after construction. The outcome and the result turn missing inventory arrays
 * into empty ones, and the result can turn its inventory change into a PlayerInventoryDelta. The
 * Describe methods build short text summaries.
 */
using System;
using Engine;

namespace LanriZo.Net {
    public static class DropSources {
        public const int Input = 0;
        public const int Ui = 1;

        /// <summary>
        /// Only the two defined values count as known; for example, 2 or -1 returns false.
        /// </summary>
        public static bool IsKnown(int source) {
            return source == Input || source == Ui;
        }

        public static string Name(int source) {
            switch (source) {
                case Input: return "input";
                case Ui: return "ui";
                // Unknown values still get a readable name, such as "source-7" for 7, instead of
                // failing.
                default: return "source-" + source;
            }
        }
    }

    public readonly struct PickableDropIntent {
        public PickableDropIntent(int activeSlot, int itemValue, int count,
                                  Vector3 position, Vector3 direction, int source = DropSources.Input) {
            ActiveSlot = activeSlot;
            ItemValue = itemValue;
            Count = count;
            Position = position;
            Direction = direction;
            Source = source;
        }

        public int ActiveSlot { get; }
        public int ItemValue { get; }
        public int Count { get; }
        public Vector3 Position { get; }
        public Vector3 Direction { get; }
        public int Source { get; }

        public string Describe() {
            // Position components are printed with F2, two decimals, so 1.5 appears as 1.50. No
            // culture is passed, so the formatting follows the current culture.
            return "src=" + DropSources.Name(Source) + " slot=" + ActiveSlot + " value=" + ItemValue + " count=" + Count
                + " pos=(" + Position.X.ToString("F2") + "," + Position.Y.ToString("F2") + "," + Position.Z.ToString("F2") + ")";
        }
    }

    public readonly struct PickableDropRequestData {
        public PickableDropRequestData(long sequence, int activeSlot, int itemValue, int count,
                                       Vector3 position, Vector3 direction, int source = DropSources.Input,
                                       bool hasReach = false, float reach = 0f) {
            Sequence = sequence;
            ActiveSlot = activeSlot;
            ItemValue = itemValue;
            Count = count;
            Position = position;
            Direction = direction;
            Source = source;
            HasReach = hasReach;
            Reach = reach;
        }

        public long Sequence { get; }
        public int ActiveSlot { get; }
        public int ItemValue { get; }
        public int Count { get; }
        public Vector3 Position { get; }
        public Vector3 Direction { get; }
        public int Source { get; }
        public bool HasReach { get; }
        public float Reach { get; }

        public string Describe() {
            // Unlike the intent summary, this one leads with the sequence number and omits
            // position and direction.
            return "seq=" + Sequence + " src=" + DropSources.Name(Source) + " slot=" + ActiveSlot
                + " value=" + ItemValue + " count=" + Count;
        }
    }

    /// <summary>World spawn plan for a dropped pickable.</summary>
    public readonly struct PickableDropOutcome {
        public PickableDropOutcome(int itemValue, int count, Vector3 position, Vector3 velocity,
                                   int[] indices, int[] values, int[] counts, int inventoryVersion,
                                   int pickableId = 0) {
            ItemValue = itemValue;
            Count = count;
            Position = position;
            Velocity = velocity;
            // Null arrays become empty, so HasInventory and callers can read Length without a null
            // check.
            Indices = indices ?? Array.Empty<int>();
            Values = values ?? Array.Empty<int>();
            Counts = counts ?? Array.Empty<int>();
            InventoryVersion = inventoryVersion;
            PickableId = pickableId;
        }

        public int ItemValue { get; }
        public int Count { get; }
        public Vector3 Position { get; }
        public Vector3 Velocity { get; }
        public int[] Indices { get; }
        public int[] Values { get; }
        public int[] Counts { get; }
        public int InventoryVersion { get; }
        public int PickableId { get; }
        /// <summary>
        /// True only when at least one index is present; Values and Counts are not consulted.
        /// </summary>
        public bool HasInventory { get { return Indices.Length != 0; } }
    }

    /// <summary>Decoded result pushed from the server to its requester.</summary>
    public sealed class PickableDropResultData {
        public PickableDropResultData(long sequence, bool accepted, string reason,
                                      int itemValue, int count, Vector3 position, Vector3 velocity,
                                      int[] indices, int[] values, int[] counts, int inventoryVersion,
                                      int pickableId = 0) {
            Sequence = sequence;
            Accepted = accepted;
            // A null reason is stored as an empty string, so Reason is never null for readers.
            Reason = reason ?? string.Empty;
            ItemValue = itemValue;
            Count = count;
            Position = position;
            Velocity = velocity;
            Indices = indices ?? Array.Empty<int>();
            Values = values ?? Array.Empty<int>();
            Counts = counts ?? Array.Empty<int>();
            InventoryVersion = inventoryVersion;
            PickableId = pickableId;
        }

        public long Sequence { get; }
        public bool Accepted { get; }
        public string Reason { get; }
        public int ItemValue { get; }
        public int Count { get; }
        public Vector3 Position { get; }
        public Vector3 Velocity { get; }
        public int[] Indices { get; }
        public int[] Values { get; }
        public int[] Counts { get; }
        public int InventoryVersion { get; }
        public int PickableId { get; }
        public bool HasInventory { get { return Indices.Length != 0; } }

        public PlayerInventoryDelta ToInventoryDelta(int clientId, int revision) {
            // Hands the caller's client id and revision, InventoryVersion, a fixed -1 and the
            // three arrays to PlayerInventoryDelta.CreateDelta.
            return PlayerInventoryDelta.CreateDelta(clientId, revision, InventoryVersion, -1, Indices, Values, Counts);
        }

        public string Describe() {
            // Accepted results print "accepted" and rejected ones print "rejected(reason)". The
            // delta field is the number of changed indices, which is 0 when the server sent none.
            return "seq=" + Sequence + (Accepted ? " accepted" : (" rejected(" + Reason + ")"))
                + " value=" + ItemValue + " count=" + Count + " pickable=" + PickableId
                + " delta=" + Indices.Length;
        }
    }
}
