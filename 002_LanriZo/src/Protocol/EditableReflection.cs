/*
 * Builds, once, the protobuf file descriptor that links the EditableKind enum and eight message
 * classes to their schema, so reflection, JSON formatting and descriptor lookups can work on those
 * classes. A static constructor decodes an embedded base64 schema into bytes and passes them to
 * FileDescriptor.FromGeneratedCode together with the CLR type, parser and property names for each
 * message. The public Descriptor property only returns the field this constructor sets.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;

using pbi = global::Google.Protobuf.Reflection;

namespace LanriZo.Protocol {

  /// <summary>Holder for reflection information generated from editable.proto</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
  public static class EditableReflection {

    #region Descriptor
    /// <summary>File descriptor for editable.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only in the static constructor, which the runtime runs before the first access to
    /// Descriptor.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    static EditableReflection() {
      // The base64 text decodes to the serialized schema bytes; any change to it must keep it in
      // step with the classes listed below.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Cg5lZGl0YWJsZS5wcm90bxINc3VtcC5wcm90b2NvbCLbAQoTRWRpdGFibGVF",
            "ZGl0UmVxdWVzdBIQCghzZXF1ZW5jZRgBIAEoAxIJCgF4GAIgASgREgkKAXkY",
            "AyABKAUSCQoBehgEIAEoERIQCghjb250ZW50cxgFIAEoBRIpCgRraW5kGAYg",
            "ASgOMhsuc3VtcC5wcm90b2NvbC5FZGl0YWJsZUtpbmQSFQoNYmFzZV9yZXZp",
            "c2lvbhgHIAEoBRIRCgliYXNlX2RhdGEYCCABKAwSDAoEZGF0YRgJIAEoDBIS",
            "CgVyZWFjaBgKIAEoAkgAiAEBQggKBl9yZWFjaCKmAQoSRWRpdGFibGVFZGl0",
            "UmVzdWx0EhAKCHNlcXVlbmNlGAEgASgDEhAKCGFjY2VwdGVkGAIgASgIEg4K",
            "BnJlYXNvbhgDIAEoCRIpCgRraW5kGAQgASgOMhsuc3VtcC5wcm90b2NvbC5F",
            "ZGl0YWJsZUtpbmQSCQoBeBgFIAEoERIJCgF5GAYgASgFEgkKAXoYByABKBES",
            "EAoIcmV2aXNpb24YCCABKAUijQEKDUVkaXRhYmxlU3RhdGUSCQoBeBgBIAEo",
            "ERIJCgF5GAIgASgFEgkKAXoYAyABKBESEAoIY29udGVudHMYBCABKAUSKQoE",
            "a2luZBgFIAEoDjIbLnN1bXAucHJvdG9jb2wuRWRpdGFibGVLaW5kEhAKCHJl",
            "dmlzaW9uGAYgASgFEgwKBGRhdGEYByABKAwiXQoRRWRpdGFibGVJdGVtRW50",
            "cnkSKQoEa2luZBgBIAEoDjIbLnN1bXAucHJvdG9jb2wuRWRpdGFibGVLaW5k",
            "Eg8KB2RhdGFfaWQYAiABKAUSDAoEZGF0YRgDIAEoDCJmChFFZGl0YWJsZUl0",
            "ZW1TdGF0ZRIQCghyZXZpc2lvbhgBIAEoBRIMCgRmdWxsGAIgASgIEjEKB2Vu",
            "dHJpZXMYAyADKAsyIC5zdW1wLnByb3RvY29sLkVkaXRhYmxlSXRlbUVudHJ5",
            "IkEKF0VkaXRhYmxlSXRlbVN5bmNSZXF1ZXN0EhYKDmtub3duX3JldmlzaW9u",
            "GAEgASgFEg4KBnJlYXNvbhgCIAEoCSKjAQoXRWRpdGFibGVJdGVtRWRpdFJl",
            "cXVlc3QSEAoIc2VxdWVuY2UYASABKAMSKQoEa2luZBgCIAEoDjIbLnN1bXAu",
            "cHJvdG9jb2wuRWRpdGFibGVLaW5kEhIKCnNsb3RfaW5kZXgYAyABKAUSFgoO",
            "ZXhwZWN0ZWRfdmFsdWUYBCABKAUSEQoJYmFzZV9kYXRhGAUgASgMEgwKBGRh",
            "dGEYBiABKAwiegoWRWRpdGFibGVJdGVtRWRpdFJlc3VsdBIQCghzZXF1ZW5j",
            "ZRgBIAEoAxIQCghhY2NlcHRlZBgCIAEoCBIOCgZyZWFzb24YAyABKAkSDwoH",
            "ZGF0YV9pZBgEIAEoBRIbChNhdXRob3JpdGF0aXZlX3ZhbHVlGAUgASgFKmQK",
            "DEVkaXRhYmxlS2luZBIWChJFRElUQUJMRV9LSU5EX05PTkUQABIdChlFRElU",
            "QUJMRV9LSU5EX1RSVVRIX1RBQkxFEAESHQoZRURJVEFCTEVfS0lORF9NRU1P",
            "UllfQkFOSxACQhtIAaoCFlN1TXVsdGlwbGF5ZXIuUHJvdG9jb2xiBnByb3Rv",
            "Mw=="));
      // The empty array declares that the schema imports no other descriptor. FromGeneratedCode
      // pairs the nested type infos with the schema's messages by position, so the list order and
      // each property name array must follow the schema's declaration and field order. The second
      // array for EditableEditRequest gives the oneof name "Reach", and every other message passes
      // null there because it declares no oneof.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::LanriZo.Protocol.EditableKind), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.EditableEditRequest), global::LanriZo.Protocol.EditableEditRequest.Parser, new[]{ "Sequence", "X", "Y", "Z", "Contents", "Kind", "BaseRevision", "BaseData", "Data", "Reach" }, new[]{ "Reach" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.EditableEditResult), global::LanriZo.Protocol.EditableEditResult.Parser, new[]{ "Sequence", "Accepted", "Reason", "Kind", "X", "Y", "Z", "Revision" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.EditableState), global::LanriZo.Protocol.EditableState.Parser, new[]{ "X", "Y", "Z", "Contents", "Kind", "Revision", "Data" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.EditableItemEntry), global::LanriZo.Protocol.EditableItemEntry.Parser, new[]{ "Kind", "DataId", "Data" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.EditableItemState), global::LanriZo.Protocol.EditableItemState.Parser, new[]{ "Revision", "Full", "Entries" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.EditableItemSyncRequest), global::LanriZo.Protocol.EditableItemSyncRequest.Parser, new[]{ "KnownRevision", "Reason" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.EditableItemEditRequest), global::LanriZo.Protocol.EditableItemEditRequest.Parser, new[]{ "Sequence", "Kind", "SlotIndex", "ExpectedValue", "BaseData", "Data" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.EditableItemEditResult), global::LanriZo.Protocol.EditableItemEditResult.Parser, new[]{ "Sequence", "Accepted", "Reason", "DataId", "AuthoritativeValue" }, null, null, null, null)
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
