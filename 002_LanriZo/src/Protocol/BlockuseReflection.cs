#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace LanriZo.Protocol {

  /// <summary>Holder for reflection information generated from blockuse.proto</summary>
  public static class BlockuseReflection {

    #region Descriptor
    /// <summary>File descriptor for blockuse.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the field the static constructor fills in; the runtime runs that constructor
      // before this getter can execute, so callers see the finished descriptor.
      get { return descriptor; }
    }
    /// <summary>
    /// Written only by the static constructor and never reassigned afterwards.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Runs at most once per application domain, before the first access to any member. If decoding
    /// or descriptor building throws here, every later access to the class fails with a
    /// TypeInitializationException.
    /// </summary>
    static BlockuseReflection() {
      // The serialized descriptor is stored as Base64 split into string chunks that are
      // concatenated before decoding. Any edit that breaks the Base64 makes
      // Convert.FromBase64String throw a FormatException.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Cg5ibG9ja3VzZS5wcm90bxINc3VtcC5wcm90b2NvbCKdAgoPQmxvY2tVc2VS",
            "ZXF1ZXN0EhAKCHNlcXVlbmNlGAEgASgDEgkKAXgYAiABKBESCQoBeRgDIAEo",
            "BRIJCgF6GAQgASgREgwKBGZhY2UYBSABKAUSEAoIY29udGVudHMYBiABKAUS",
            "LQoGYWN0aW9uGAcgASgOMh0uc3VtcC5wcm90b2NvbC5CbG9ja1VzZUFjdGlv",
            "bhINCgVyYXlfeBgIIAEoAhINCgVyYXlfeRgJIAEoAhINCgVyYXlfehgKIAEo",
            "AhITCgtkaXJlY3Rpb25feBgLIAEoAhITCgtkaXJlY3Rpb25feRgMIAEoAhIT",
            "CgtkaXJlY3Rpb25fehgNIAEoAhISCgVyZWFjaBgOIAEoAkgAiAEBQggKBl9y",
            "ZWFjaCLKAQoOQmxvY2tVc2VSZXN1bHQSEAoIc2VxdWVuY2UYASABKAMSEAoI",
            "YWNjZXB0ZWQYAiABKAgSDgoGcmVhc29uGAMgASgJEi0KBmFjdGlvbhgEIAEo",
            "DjIdLnN1bXAucHJvdG9jb2wuQmxvY2tVc2VBY3Rpb24SNAoOY29udGFpbmVy",
            "X2tpbmQYBSABKA4yHC5zdW1wLnByb3RvY29sLkNvbnRhaW5lcktpbmQSCQoB",
            "eBgGIAEoERIJCgF5GAcgASgFEgkKAXoYCCABKBEiowEKDkNvbnRhaW5lclN0",
            "YXRlEgkKAXgYASABKBESCQoBeRgCIAEoBRIJCgF6GAMgASgREjQKDmNvbnRh",
            "aW5lcl9raW5kGAQgASgOMhwuc3VtcC5wcm90b2NvbC5Db250YWluZXJLaW5k",
            "EhAKCHJldmlzaW9uGAUgASgFEhMKC3Nsb3RfdmFsdWVzGAYgAygFEhMKC3Ns",
            "b3RfY291bnRzGAcgAygFIoQDChRDb250YWluZXJFZGl0UmVxdWVzdBIQCghz",
            "ZXF1ZW5jZRgBIAEoAxIJCgF4GAIgASgREgkKAXkYAyABKAUSCQoBehgEIAEo",
            "ERI0Cg5jb250YWluZXJfa2luZBgFIAEoDjIcLnN1bXAucHJvdG9jb2wuQ29u",
            "dGFpbmVyS2luZBIVCg1iYXNlX3JldmlzaW9uGAYgASgFEhMKC2Jhc2VfdmFs",
            "dWVzGAcgAygFEhMKC2Jhc2VfY291bnRzGAggAygFEhYKDmRlc2lyZWRfdmFs",
            "dWVzGAkgAygFEhYKDmRlc2lyZWRfY291bnRzGAogAygFEhoKEnBsYXllcl9i",
            "YXNlX3ZhbHVlcxgLIAMoBRIaChJwbGF5ZXJfYmFzZV9jb3VudHMYDCADKAUS",
            "HQoVcGxheWVyX2Rlc2lyZWRfdmFsdWVzGA0gAygFEh0KFXBsYXllcl9kZXNp",
            "cmVkX2NvdW50cxgOIAMoBRISCgVyZWFjaBgPIAEoAkgAiAEBQggKBl9yZWFj",
            "aCKRAQoTQ29udGFpbmVyRWRpdFJlc3VsdBIQCghzZXF1ZW5jZRgBIAEoAxIQ",
            "CghhY2NlcHRlZBgCIAEoCBIOCgZyZWFzb24YAyABKAkSEAoIcmV2aXNpb24Y",
            "BCABKAUSNAoOY29udGFpbmVyX2tpbmQYBSABKA4yHC5zdW1wLnByb3RvY29s",
            "LkNvbnRhaW5lcktpbmQioQEKDEZ1cm5hY2VTdGF0ZRIJCgF4GAEgASgREgkK",
            "AXkYAiABKAUSCQoBehgDIAEoERIQCghyZXZpc2lvbhgEIAEoBRISCgpoZWF0",
            "X2xldmVsGAUgASgCEhkKEXNtZWx0aW5nX3Byb2dyZXNzGAYgASgCEhsKE2Zp",
            "cmVfdGltZV9yZW1haW5pbmcYByABKAISEgoKY2VsbF92YWx1ZRgIIAEoBSpv",
            "Cg5CbG9ja1VzZUFjdGlvbhIdChlCTE9DS19VU0VfQUNUSU9OX0lOVEVSQUNU",
            "EAASGgoWQkxPQ0tfVVNFX0FDVElPTl9DTE9TRRABEiIKHkJMT0NLX1VTRV9B",
            "Q1RJT05fSEFORF9JVEVNX1VTRRACKp8BCg1Db250YWluZXJLaW5kEhcKE0NP",
            "TlRBSU5FUl9LSU5EX05PTkUQABIhCh1DT05UQUlORVJfS0lORF9DUkFGVElO",
            "R19UQUJMRRABEhgKFENPTlRBSU5FUl9LSU5EX0NIRVNUEAISGgoWQ09OVEFJ",
            "TkVSX0tJTkRfRlVSTkFDRRADEhwKGENPTlRBSU5FUl9LSU5EX0RJU1BFTlNF",
            "UhAEQhtIAaoCFlN1TXVsdGlwbGF5ZXIuUHJvdG9jb2xiBnByb3RvMw=="));
      // The empty FileDescriptor array means the file declares no dependencies on other proto
      // files. The enum types are listed first, then one entry per message with its type, its
      // parser and its property names. Those names are matched by position to the fields in the
      // descriptor bytes, so their order must not change. The fourth argument gives oneof names.
      // BlockUseRequest and ContainerEditRequest each declare one called Reach, while the other
      // four messages pass null.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::LanriZo.Protocol.BlockUseAction), typeof(global::LanriZo.Protocol.ContainerKind), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.BlockUseRequest), global::LanriZo.Protocol.BlockUseRequest.Parser, new[]{ "Sequence", "X", "Y", "Z", "Face", "Contents", "Action", "RayX", "RayY", "RayZ", "DirectionX", "DirectionY", "DirectionZ", "Reach" }, new[]{ "Reach" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.BlockUseResult), global::LanriZo.Protocol.BlockUseResult.Parser, new[]{ "Sequence", "Accepted", "Reason", "Action", "ContainerKind", "X", "Y", "Z" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.ContainerState), global::LanriZo.Protocol.ContainerState.Parser, new[]{ "X", "Y", "Z", "ContainerKind", "Revision", "SlotValues", "SlotCounts" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.ContainerEditRequest), global::LanriZo.Protocol.ContainerEditRequest.Parser, new[]{ "Sequence", "X", "Y", "Z", "ContainerKind", "BaseRevision", "BaseValues", "BaseCounts", "DesiredValues", "DesiredCounts", "PlayerBaseValues", "PlayerBaseCounts", "PlayerDesiredValues", "PlayerDesiredCounts", "Reach" }, new[]{ "Reach" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.ContainerEditResult), global::LanriZo.Protocol.ContainerEditResult.Parser, new[]{ "Sequence", "Accepted", "Reason", "Revision", "ContainerKind" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.FurnaceState), global::LanriZo.Protocol.FurnaceState.Parser, new[]{ "X", "Y", "Z", "Revision", "HeatLevel", "SmeltingProgress", "FireTimeRemaining", "CellValue" }, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
