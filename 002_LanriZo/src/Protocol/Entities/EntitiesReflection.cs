/*
 * Builds the protobuf file descriptor for the entity protocol once per process and exposes it
 * through a read-only static property. The static constructor turns an embedded Base64 text into
 * the serialized descriptor bytes. It then passes those bytes to FileDescriptor.FromGeneratedCode,
 * together with the descriptors this file depends on and a table that ties each described enum and
 * message to its CLR type, parser and property names. Reading Descriptor forces the static
 * constructor to finish first, so callers always see a fully linked descriptor. While it is built,
 * the Any and position reflection descriptors are read, which runs their own type initializers
 * before this one completes.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace LanriZo.Protocol.Entities {

  /// <summary>Holder for reflection information generated from entities.proto</summary>
  public static class EntitiesReflection {

    #region Descriptor
    /// <summary>File descriptor for entities.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // The runtime runs the static constructor before the first access to any static member, so
      // this getter never observes an unassigned field in normal use. If that constructor threw,
      // for example on malformed Base64 or a type table that does not match the descriptor, then
      // this access and every later access throws TypeInitializationException instead of returning
      // null.
      get { return descriptor; }
    }
    /// <summary>
    /// Written exactly once, at the end of the static constructor, and never reassigned anywhere in
    /// this class. All later reads through Descriptor therefore return the same FileDescriptor
    /// instance for the lifetime of the process, and callers can compare or cache it by reference.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Type initialization runs at most once per process, and the runtime serializes it across
    /// threads, so no lock is needed around the work below. The two steps must stay in this order:
    /// the raw bytes have to exist before the descriptor can be built from them and stored in the
    /// field.
    /// </summary>
    static EntitiesReflection() {
      // string.Concat joins the fixed chunks into one Base64 string, and Convert.FromBase64String
      // turns it back into the serialized descriptor bytes. The chunking only splits the text
      // across lines and has no effect on the decoded bytes. Any edit that breaks the Base64
      // alphabet or its padding makes this call throw FormatException, which then surfaces as a
      // TypeInitializationException.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Cg5lbnRpdGllcy5wcm90bxINc3VtcC5lbnRpdGllcxoZZ29vZ2xlL3Byb3Rv",
            "YnVmL2FueS5wcm90bxoOcG9zaXRpb24ucHJvdG8isQMKDVBpY2thYmxlU3Rh",
            "dGUSCgoCaWQYASABKAUSKwoGYWN0aW9uGAIgASgOMhsuc3VtcC5lbnRpdGll",
            "cy5FbnRpdHlBY3Rpb24SDQoFdmFsdWUYAyABKAUSDQoFY291bnQYBCABKAUS",
            "JQoIcG9zaXRpb24YBSABKAsyEy5zdW1wLnBvc2l0aW9uLlZlYzMSJQoIdmVs",
            "b2NpdHkYBiABKAsyEy5zdW1wLnBvc2l0aW9uLlZlYzMSGAoQaGFzX3N0dWNr",
            "X21hdHJpeBgHIAEoCBIrCg5zdHVja19wb3NpdGlvbhgIIAEoCzITLnN1bXAu",
            "cG9zaXRpb24uVmVjMxIrCg5zdHVja19yb3RhdGlvbhgJIAEoCzITLnN1bXAu",
            "cG9zaXRpb24uUXVhdBISCgpoYXNfZmx5X3RvGAogASgIEiMKBmZseV90bxgL",
            "IAEoCzITLnN1bXAucG9zaXRpb24uVmVjMxIbChNjb2xsZWN0b3JfY2xpZW50",
            "X2lkGAwgASgFEgsKA2V4dBhkIAEoDBIkCgZjdXN0b20YZSABKAsyFC5nb29n",
            "bGUucHJvdG9idWYuQW55IpcDCg9Qcm9qZWN0aWxlU3RhdGUSCgoCaWQYASAB",
            "KAUSKwoGYWN0aW9uGAIgASgOMhsuc3VtcC5lbnRpdGllcy5FbnRpdHlBY3Rp",
            "b24SDQoFdmFsdWUYAyABKAUSJQoIcG9zaXRpb24YBCABKAsyEy5zdW1wLnBv",
            "c2l0aW9uLlZlYzMSJQoIdmVsb2NpdHkYBSABKAsyEy5zdW1wLnBvc2l0aW9u",
            "LlZlYzMSJQoIcm90YXRpb24YBiABKAsyEy5zdW1wLnBvc2l0aW9uLlZlYzMS",
            "LQoQYW5ndWxhcl92ZWxvY2l0eRgHIAEoCzITLnN1bXAucG9zaXRpb24uVmVj",
            "MxIXCg9vd25lcl9jbGllbnRfaWQYCCABKAUSDQoFc3R1Y2sYCSABKAgSEgoK",
            "aW5jZW5kaWFyeRgKIAEoCBIpCgx0cmFpbF9vZmZzZXQYCyABKAsyEy5zdW1w",
            "LnBvc2l0aW9uLlZlYzMSCwoDZXh0GGQgASgMEiQKBmN1c3RvbRhlIAEoCzIU",
            "Lmdvb2dsZS5wcm90b2J1Zi5BbnkizAEKC0VudGl0eVN0YXRlEg8KB3ZlcnNp",
            "b24YASABKA0SEwoLc2VydmVyX3RpY2sYAiABKAMSLwoJcGlja2FibGVzGAMg",
            "AygLMhwuc3VtcC5lbnRpdGllcy5QaWNrYWJsZVN0YXRlEjMKC3Byb2plY3Rp",
            "bGVzGAQgAygLMh4uc3VtcC5lbnRpdGllcy5Qcm9qZWN0aWxlU3RhdGUSCwoD",
            "ZXh0GGQgASgMEiQKBmN1c3RvbRhlIAEoCzIULmdvb2dsZS5wcm90b2J1Zi5B",
            "bnki/AEKDkVudGl0eVNuYXBzaG90EhMKC3NuYXBzaG90X2lkGAEgASgNEhMK",
            "C3NlcnZlcl90aWNrGAIgASgDEi8KCXBpY2thYmxlcxgDIAMoCzIcLnN1bXAu",
            "ZW50aXRpZXMuUGlja2FibGVTdGF0ZRIzCgtwcm9qZWN0aWxlcxgEIAMoCzIe",
            "LnN1bXAuZW50aXRpZXMuUHJvamVjdGlsZVN0YXRlEhAKCGNvbXBsZXRlGAUg",
            "ASgIEhUKDXN0YXRlX3ZlcnNpb24YBiABKA0SCwoDZXh0GGQgASgMEiQKBmN1",
            "c3RvbRhlIAEoCzIULmdvb2dsZS5wcm90b2J1Zi5BbnkiQQoSSW52ZW50b3J5",
            "U2xvdERlbHRhEg0KBWluZGV4GAEgASgFEg0KBXZhbHVlGAIgASgFEg0KBWNv",
            "dW50GAMgASgFIrcBChZQaWNrYWJsZUFjcXVpcmVSZXF1ZXN0EhAKCHNlcXVl",
            "bmNlGAEgASgDEhMKC3BpY2thYmxlX2lkGAIgASgFEiUKCHBvc2l0aW9uGAMg",
            "ASgLMhMuc3VtcC5wb3NpdGlvbi5WZWMzEhIKBXJlYWNoGAQgASgCSACIAQES",
            "CwoDZXh0GGQgASgMEiQKBmN1c3RvbRhlIAEoCzIULmdvb2dsZS5wcm90b2J1",
            "Zi5BbnlCCAoGX3JlYWNoIo4CChVQaWNrYWJsZUFjcXVpcmVSZXN1bHQSEAoI",
            "c2VxdWVuY2UYASABKAMSEwoLcGlja2FibGVfaWQYAiABKAUSEAoIYWNjZXB0",
            "ZWQYAyABKAgSDgoGcmVhc29uGAQgASgJEhcKD3JlbWFpbmluZ19jb3VudBgF",
            "IAEoBRIPCgdyZW1vdmVkGAYgASgIEjQKCWludmVudG9yeRgHIAMoCzIhLnN1",
            "bXAuZW50aXRpZXMuSW52ZW50b3J5U2xvdERlbHRhEhkKEWludmVudG9yeV92",
            "ZXJzaW9uGAggASgFEgsKA2V4dBhkIAEoDBIkCgZjdXN0b20YZSABKAsyFC5n",
            "b29nbGUucHJvdG9idWYuQW55IlgKE0VudGl0eVJlc3luY1JlcXVlc3QSDgoG",
            "cmVhc29uGAEgASgJEgsKA2V4dBhkIAEoDBIkCgZjdXN0b20YZSABKAsyFC5n",
            "b29nbGUucHJvdG9idWYuQW55IqoCChNQaWNrYWJsZURyb3BSZXF1ZXN0EhAK",
            "CHNlcXVlbmNlGAEgASgDEhMKC2FjdGl2ZV9zbG90GAIgASgFEhIKCml0ZW1f",
            "dmFsdWUYAyABKAUSDQoFY291bnQYBCABKAUSJQoIcG9zaXRpb24YBSABKAsy",
            "Ey5zdW1wLnBvc2l0aW9uLlZlYzMSJgoJZGlyZWN0aW9uGAYgASgLMhMuc3Vt",
            "cC5wb3NpdGlvbi5WZWMzEikKBnNvdXJjZRgLIAEoDjIZLnN1bXAuZW50aXRp",
            "ZXMuRHJvcFNvdXJjZRISCgVyZWFjaBgMIAEoAkgAiAEBEgsKA2V4dBhkIAEo",
            "DBIkCgZjdXN0b20YZSABKAsyFC5nb29nbGUucHJvdG9idWYuQW55QggKBl9y",
            "ZWFjaCLSAgoSUGlja2FibGVEcm9wUmVzdWx0EhAKCHNlcXVlbmNlGAEgASgD",
            "EhAKCGFjY2VwdGVkGAIgASgIEg4KBnJlYXNvbhgDIAEoCRISCgppdGVtX3Zh",
            "bHVlGAQgASgFEg0KBWNvdW50GAUgASgFEiUKCHBvc2l0aW9uGAYgASgLMhMu",
            "c3VtcC5wb3NpdGlvbi5WZWMzEiUKCHZlbG9jaXR5GAcgASgLMhMuc3VtcC5w",
            "b3NpdGlvbi5WZWMzEjQKCWludmVudG9yeRgIIAMoCzIhLnN1bXAuZW50aXRp",
            "ZXMuSW52ZW50b3J5U2xvdERlbHRhEhkKEWludmVudG9yeV92ZXJzaW9uGAkg",
            "ASgFEhMKC3BpY2thYmxlX2lkGAogASgFEgsKA2V4dBhkIAEoDBIkCgZjdXN0",
            "b20YZSABKAsyFC5nb29nbGUucHJvdG9idWYuQW55Io4CChVQcm9qZWN0aWxl",
            "RmlyZVJlcXVlc3QSEAoIc2VxdWVuY2UYASABKAMSDAoEa2luZBgCIAEoBRIS",
            "CgppdGVtX3ZhbHVlGAMgASgFEhMKC2FjdGl2ZV9zbG90GAQgASgFEiMKBm9y",
            "aWdpbhgFIAEoCzITLnN1bXAucG9zaXRpb24uVmVjMxImCglkaXJlY3Rpb24Y",
            "BiABKAsyEy5zdW1wLnBvc2l0aW9uLlZlYzMSDgoGY2hhcmdlGAcgASgFEhIK",
            "BXJlYWNoGAggASgCSACIAQESCwoDZXh0GGQgASgMEiQKBmN1c3RvbRhlIAEo",
            "CzIULmdvb2dsZS5wcm90b2J1Zi5BbnlCCAoGX3JlYWNoIs8CChRQcm9qZWN0",
            "aWxlRmlyZVJlc3VsdBIQCghzZXF1ZW5jZRgBIAEoAxIQCghhY2NlcHRlZBgC",
            "IAEoCBIOCgZyZWFzb24YAyABKAkSDAoEa2luZBgEIAEoBRISCgppdGVtX3Zh",
            "bHVlGAUgASgFEg8KB3NwYXduZWQYBiABKAUSJQoIcG9zaXRpb24YByABKAsy",
            "Ey5zdW1wLnBvc2l0aW9uLlZlYzMSJQoIdmVsb2NpdHkYCCABKAsyEy5zdW1w",
            "LnBvc2l0aW9uLlZlYzMSNAoJaW52ZW50b3J5GAkgAygLMiEuc3VtcC5lbnRp",
            "dGllcy5JbnZlbnRvcnlTbG90RGVsdGESGQoRaW52ZW50b3J5X3ZlcnNpb24Y",
            "CiABKAUSCwoDZXh0GGQgASgMEiQKBmN1c3RvbRhlIAEoCzIULmdvb2dsZS5w",
            "cm90b2J1Zi5Bbnki7AEKD1dlYXBvbkZpcmVFdmVudBIRCgljbGllbnRfaWQY",
            "ASABKAUSEwoLc2VydmVyX3RpY2sYAiABKAMSEAoIZXZlbnRfaWQYAyABKA0S",
            "DAoEa2luZBgEIAEoBRIlCghwb3NpdGlvbhgFIAEoCzITLnN1bXAucG9zaXRp",
            "b24uVmVjMxImCglkaXJlY3Rpb24YBiABKAsyEy5zdW1wLnBvc2l0aW9uLlZl",
            "YzMSDwoHbWlzZmlyZRgHIAEoCBILCgNleHQYZCABKAwSJAoGY3VzdG9tGGUg",
            "ASgLMhQuZ29vZ2xlLnByb3RvYnVmLkFueSKwAQoQUGlja3VwU291bmRFdmVu",
            "dBIYChBzb3VyY2VfY2xpZW50X2lkGAEgASgFEhYKDnNlcnZlcl90aWNrX21z",
            "GAIgASgDEhAKCGV2ZW50X2lkGAMgASgNEiUKCHBvc2l0aW9uGAQgASgLMhMu",
            "c3VtcC5wb3NpdGlvbi5WZWMzEgsKA2V4dBhkIAEoDBIkCgZjdXN0b20YZSAB",
            "KAsyFC5nb29nbGUucHJvdG9idWYuQW55IvQBChJQcm9qZWN0aWxlSGl0RXZl",
            "bnQSEAoIZXZlbnRfaWQYASABKA0SEwoLc2VydmVyX3RpY2sYAiABKAMSJQoI",
            "cG9zaXRpb24YAyABKAsyEy5zdW1wLnBvc2l0aW9uLlZlYzMSJgoJZGlyZWN0",
            "aW9uGAQgASgLMhMuc3VtcC5wb3NpdGlvbi5WZWMzEiUKCHZlbG9jaXR5GAUg",
            "ASgLMhMuc3VtcC5wb3NpdGlvbi5WZWMzEg4KBmRhbWFnZRgGIAEoAhILCgNl",
            "eHQYZCABKAwSJAoGY3VzdG9tGGUgASgLMhQuZ29vZ2xlLnByb3RvYnVmLkFu",
            "eSpZCgxFbnRpdHlBY3Rpb24SFQoRRU5USVRZX0FDVElPTl9BREQQABIYChRF",
            "TlRJVFlfQUNUSU9OX1VQREFURRABEhgKFEVOVElUWV9BQ1RJT05fUkVNT1ZF",
            "EAIqNwoKRHJvcFNvdXJjZRIVChFEUk9QX1NPVVJDRV9JTlBVVBAAEhIKDkRS",
            "T1BfU09VUkNFX1VJEAEqwAEKElByb2plY3RpbGVGaXJlS2luZBIkCiBQUk9K",
            "RUNUSUxFX0ZJUkVfS0lORF9VTlNQRUNJRklFRBAAEiIKHlBST0pFQ1RJTEVf",
            "RklSRV9LSU5EX1RIUk9XQUJMRRABEhwKGFBST0pFQ1RJTEVfRklSRV9LSU5E",
            "X0JPVxACEiEKHVBST0pFQ1RJTEVfRklSRV9LSU5EX0NST1NTQk9XEAMSHwob",
            "UFJPSkVDVElMRV9GSVJFX0tJTkRfTVVTS0VUEARCJEgBqgIfU3VNdWx0aXBs",
            "YXllci5Qcm90b2NvbC5FbnRpdGllc2IGcHJvdG8z"));
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.AnyReflection.Descriptor, global::LanriZo.Protocol.Position.PositionReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::LanriZo.Protocol.Entities.EntityAction), typeof(global::LanriZo.Protocol.Entities.DropSource), typeof(global::LanriZo.Protocol.Entities.ProjectileFireKind), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Entities.PickableState), global::LanriZo.Protocol.Entities.PickableState.Parser, new[]{ "Id", "Action", "Value", "Count", "Position", "Velocity", "HasStuckMatrix", "StuckPosition", "StuckRotation", "HasFlyTo", "FlyTo", "CollectorClientId", "Ext", "Custom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Entities.ProjectileState), global::LanriZo.Protocol.Entities.ProjectileState.Parser, new[]{ "Id", "Action", "Value", "Position", "Velocity", "Rotation", "AngularVelocity", "OwnerClientId", "Stuck", "Incendiary", "TrailOffset", "Ext", "Custom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Entities.EntityState), global::LanriZo.Protocol.Entities.EntityState.Parser, new[]{ "Version", "ServerTick", "Pickables", "Projectiles", "Ext", "Custom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Entities.EntitySnapshot), global::LanriZo.Protocol.Entities.EntitySnapshot.Parser, new[]{ "SnapshotId", "ServerTick", "Pickables", "Projectiles", "Complete", "StateVersion", "Ext", "Custom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Entities.InventorySlotDelta), global::LanriZo.Protocol.Entities.InventorySlotDelta.Parser, new[]{ "Index", "Value", "Count" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Entities.PickableAcquireRequest), global::LanriZo.Protocol.Entities.PickableAcquireRequest.Parser, new[]{ "Sequence", "PickableId", "Position", "Reach", "Ext", "Custom" }, new[]{ "Reach" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Entities.PickableAcquireResult), global::LanriZo.Protocol.Entities.PickableAcquireResult.Parser, new[]{ "Sequence", "PickableId", "Accepted", "Reason", "RemainingCount", "Removed", "Inventory", "InventoryVersion", "Ext", "Custom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Entities.EntityResyncRequest), global::LanriZo.Protocol.Entities.EntityResyncRequest.Parser, new[]{ "Reason", "Ext", "Custom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Entities.PickableDropRequest), global::LanriZo.Protocol.Entities.PickableDropRequest.Parser, new[]{ "Sequence", "ActiveSlot", "ItemValue", "Count", "Position", "Direction", "Source", "Reach", "Ext", "Custom" }, new[]{ "Reach" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Entities.PickableDropResult), global::LanriZo.Protocol.Entities.PickableDropResult.Parser, new[]{ "Sequence", "Accepted", "Reason", "ItemValue", "Count", "Position", "Velocity", "Inventory", "InventoryVersion", "PickableId", "Ext", "Custom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Entities.ProjectileFireRequest), global::LanriZo.Protocol.Entities.ProjectileFireRequest.Parser, new[]{ "Sequence", "Kind", "ItemValue", "ActiveSlot", "Origin", "Direction", "Charge", "Reach", "Ext", "Custom" }, new[]{ "Reach" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Entities.ProjectileFireResult), global::LanriZo.Protocol.Entities.ProjectileFireResult.Parser, new[]{ "Sequence", "Accepted", "Reason", "Kind", "ItemValue", "Spawned", "Position", "Velocity", "Inventory", "InventoryVersion", "Ext", "Custom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Entities.WeaponFireEvent), global::LanriZo.Protocol.Entities.WeaponFireEvent.Parser, new[]{ "ClientId", "ServerTick", "EventId", "Kind", "Position", "Direction", "Misfire", "Ext", "Custom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Entities.PickupSoundEvent), global::LanriZo.Protocol.Entities.PickupSoundEvent.Parser, new[]{ "SourceClientId", "ServerTickMs", "EventId", "Position", "Ext", "Custom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Entities.ProjectileHitEvent), global::LanriZo.Protocol.Entities.ProjectileHitEvent.Parser, new[]{ "EventId", "ServerTick", "Position", "Direction", "Velocity", "Damage", "Ext", "Custom" }, null, null, null, null)
          }));
    }
    #endregion
  }
}
