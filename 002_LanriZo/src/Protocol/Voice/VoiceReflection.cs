/*
 * Builds the protobuf file descriptor for the voice messages once, the first time the class is
 * touched. The static constructor decodes an embedded base64 blob into descriptor bytes and passes
 * them to FileDescriptor.FromGeneratedCode. It also passes the Any well-known type's descriptor as
 * a dependency and a table that binds each voice message class to its parser and property names.
 * The result is cached in a private static field and exposed read-only through Descriptor, from
 * which the message types can fetch their own MessageDescriptor.
 */
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;
using Google.Protobuf.WellKnownTypes;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace LanriZo.Protocol.Voice {

  /// <summary>Holder for reflection information generated from voice.proto</summary>
  public static class VoiceReflection {

    #region Descriptor
    /// <summary>File descriptor for voice.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // C# runs the static constructor before the first access to any static member, so this
      // getter never returns the field before it has been assigned.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only inside the static constructor and never replaced afterwards.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    static VoiceReflection() {
      // Convert.FromBase64String throws FormatException on malformed input, so a corrupted blob
      // fails type initialisation and every later use of the class throws.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Cgt2b2ljZS5wcm90bxIKc3VtcC52b2ljZRoZZ29vZ2xlL3Byb3RvYnVmL2Fu",
            "eS5wcm90byKZAQoLVm9pY2VQYWNrZXQSGAoQc291cmNlX2NsaWVudF9pZBgB",
            "IAEoBRIQCghzZXF1ZW5jZRgCIAEoDRINCgVmbGFncxgDIAEoDRIOCgZmb3Jt",
            "YXQYBSABKA0SDAoEZGF0YRgEIAEoDBILCgNleHQYZCABKAwSJAoGY3VzdG9t",
            "GGUgASgLMhQuZ29vZ2xlLnByb3RvYnVmLkFueSKdAQoKVm9pY2VTdGF0ZRIR",
            "CglzdXBwb3J0ZWQYASABKAgSEwoLbWljX2VuYWJsZWQYAiABKAgSFAoMcHVz",
            "aF90b190YWxrGAMgASgIEg4KBnJlYXNvbhgEIAEoCRIOCgZmb3JtYXQYBSAB",
            "KA0SCwoDZXh0GGQgASgMEiQKBmN1c3RvbRhlIAEoCzIULmdvb2dsZS5wcm90",
            "b2J1Zi5BbnkiVAoJVm9pY2VQZWVyEhEKCWNsaWVudF9pZBgBIAEoBRIMCgRu",
            "YW1lGAIgASgJEhEKCXN1cHBvcnRlZBgDIAEoCBITCgttaWNfZW5hYmxlZBgE",
            "IAEoCCJ4CgtWb2ljZVJvc3RlchIkCgVwZWVycxgBIAMoCzIVLnN1bXAudm9p",
            "Y2UuVm9pY2VQZWVyEhAKCHJldmlzaW9uGAIgASgNEgsKA2V4dBhkIAEoDBIk",
            "CgZjdXN0b20YZSABKAsyFC5nb29nbGUucHJvdG9idWYuQW55Im4KEFZvaWNl",
            "TXV0ZVJlcXVlc3QSGAoQdGFyZ2V0X2NsaWVudF9pZBgBIAEoBRINCgVtdXRl",
            "ZBgCIAEoCBILCgNleHQYZCABKAwSJAoGY3VzdG9tGGUgASgLMhQuZ29vZ2xl",
            "LnByb3RvYnVmLkFueSKPAQoPVm9pY2VNdXRlUmVzdWx0EhgKEHRhcmdldF9j",
            "bGllbnRfaWQYASABKAUSDQoFbXV0ZWQYAiABKAgSEAoIYWNjZXB0ZWQYAyAB",
            "KAgSDgoGcmVhc29uGAQgASgJEgsKA2V4dBhkIAEoDBIkCgZjdXN0b20YZSAB",
            "KAsyFC5nb29nbGUucHJvdG9idWYuQW55ImIKDFZvaWNlQ29udHJvbBIPCgdl",
            "bmFibGVkGAEgASgIEg4KBnJlYXNvbhgCIAEoCRILCgNleHQYZCABKAwSJAoG",
            "Y3VzdG9tGGUgASgLMhQuZ29vZ2xlLnByb3RvYnVmLkFueUIhSAGqAhxTdU11",
            "bHRpcGxheWVyLlByb3RvY29sLlZvaWNlYgZwcm90bzM="));
      // Entries in the type-info array pair up with the message types in the blob by position, so
      // their order must match it. Each property-name array must likewise follow its message's
      // field order for reflection to map fields to the right properties. Any is listed as the
      // only dependency, so every type the blob refers to must come from this file or from Any.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.AnyReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Voice.VoicePacket), global::LanriZo.Protocol.Voice.VoicePacket.Parser, new[]{ "SourceClientId", "Sequence", "Flags", "Format", "Data", "Ext", "Custom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Voice.VoiceState), global::LanriZo.Protocol.Voice.VoiceState.Parser, new[]{ "Supported", "MicEnabled", "PushToTalk", "Reason", "Format", "Ext", "Custom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Voice.VoicePeer), global::LanriZo.Protocol.Voice.VoicePeer.Parser, new[]{ "ClientId", "Name", "Supported", "MicEnabled" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Voice.VoiceRoster), global::LanriZo.Protocol.Voice.VoiceRoster.Parser, new[]{ "Peers", "Revision", "Ext", "Custom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Voice.VoiceMuteRequest), global::LanriZo.Protocol.Voice.VoiceMuteRequest.Parser, new[]{ "TargetClientId", "Muted", "Ext", "Custom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Voice.VoiceMuteResult), global::LanriZo.Protocol.Voice.VoiceMuteResult.Parser, new[]{ "TargetClientId", "Muted", "Accepted", "Reason", "Ext", "Custom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Voice.VoiceControl), global::LanriZo.Protocol.Voice.VoiceControl.Parser, new[]{ "Enabled", "Reason", "Ext", "Custom" }, null, null, null, null)
          }));
    }
    #endregion

  }
}
