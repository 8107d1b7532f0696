#pragma warning disable CS1591, CS0612, CS3021, IDE1006
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace LanriZo.Protocol.Terrain {

  /// <summary>Holder for reflection information generated from terrain.proto</summary>
  public static class TerrainReflection {

    #region Descriptor
    /// <summary>File descriptor for terrain.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Needs no lock or null check, because the static constructor assigns the descriptor before
      // any static member of the class can be reached. Every caller therefore sees the same fully
      // built instance.
      get { return descriptor; }
    }
    /// <summary>
    /// Written exactly once, by the static constructor, and never reassigned. If building the
    /// descriptor throws, the class fails type initialization, and every later access throws
    /// TypeInitializationException rather than returning null.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Runs once per application domain, before the first use of Descriptor. The order inside
    /// matters: the bytes are decoded first, and the Any descriptor must already exist when
    /// FromGeneratedCode resolves cross-file references. Reading AnyReflection.Descriptor in the
    /// dependency array triggers that class's own static constructor at that point, which provides
    /// the Any descriptor in time.
    /// </summary>
    static TerrainReflection() {
      // The serialized descriptor is split into fixed-width string pieces, joined by
      // string.Concat, and then Base64-decoded into one byte array. Convert.FromBase64String
      // throws FormatException on a malformed piece, and that failure would surface as a type
      // initialization failure. Editing any single piece corrupts the whole blob, so the data is
      // kept exactly as it stands.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Cg10ZXJyYWluLnByb3RvEgxzdW1wLnRlcnJhaW4aGWdvb2dsZS9wcm90b2J1",
            "Zi9hbnkucHJvdG8iIAoIQ2h1bmtLZXkSCQoBeBgBIAEoERIJCgF6GAIgASgR",
            "IksKCENlbGxFZGl0EgkKAXgYASABKBESCQoBeRgCIAEoBRIJCgF6GAMgASgR",
            "EhAKCGNvbnRlbnRzGAQgASgFEgwKBGRhdGEYBSABKAUiyAIKEUNodW5rRGln",
            "ZXN0UmVwb3J0EjYKB2VudHJpZXMYASADKAsyJS5zdW1wLnRlcnJhaW4uQ2h1",
            "bmtEaWdlc3RSZXBvcnQuRW50cnkSCwoDZXh0GGQgASgMEiQKBmN1c3RvbRhl",
            "IAEoCzIULmdvb2dsZS5wcm90b2J1Zi5BbnkaxwEKBUVudHJ5EiMKA2tleRgB",
            "IAEoCzIWLnN1bXAudGVycmFpbi5DaHVua0tleRIMCgRoYXNoGAIgASgNEh4K",
            "FmNsaWVudF9jaGFuZ2Vfc2VxdWVuY2UYAyABKAMSGwoTY2xpZW50X2VuZ2lu",
            "ZV9zdGFnZRgEIAEoDRIeChZjbGllbnRfdG9wX2hlaWdodF9oYXNoGAUgASgN",
            "Eh0KFWNsaWVudF90b3BfYmxvY2tfaGFzaBgGIAEoDRIPCgdwdXJwb3NlGAcg",
            "ASgNIpgCCgxDaHVua1ZlcmRpY3QSMQoHZW50cmllcxgBIAMoCzIgLnN1bXAu",
            "dGVycmFpbi5DaHVua1ZlcmRpY3QuRW50cnkSCwoDZXh0GGQgASgMEiQKBmN1",
            "c3RvbRhlIAEoCzIULmdvb2dsZS5wcm90b2J1Zi5BbnkaoQEKBUVudHJ5EiMK",
            "A2tleRgBIAEoCzIWLnN1bXAudGVycmFpbi5DaHVua0tleRIxCgd2ZXJkaWN0",
            "GAIgASgOMiAuc3VtcC50ZXJyYWluLkNodW5rRGlnZXN0VmVyZGljdBIRCglo",
            "b3N0X2hhc2gYAyABKA0SHAoUaG9zdF9jaGFuZ2Vfc2VxdWVuY2UYBCABKAMS",
            "DwoHcHVycG9zZRgFIAEoDSLlAgoUVG9wTGF5ZXJEaWdlc3RSZXBvcnQSOQoH",
            "ZW50cmllcxgBIAMoCzIoLnN1bXAudGVycmFpbi5Ub3BMYXllckRpZ2VzdFJl",
            "cG9ydC5FbnRyeRILCgNleHQYZCABKAwSJAoGY3VzdG9tGGUgASgLMhQuZ29v",
            "Z2xlLnByb3RvYnVmLkFueRreAQoFRW50cnkSIwoDa2V5GAEgASgLMhYuc3Vt",
            "cC50ZXJyYWluLkNodW5rS2V5EhcKD3RvcF9oZWlnaHRfaGFzaBgCIAEoDRIW",
            "Cg50b3BfYmxvY2tfaGFzaBgDIAEoDRIeChZjbGllbnRfY2hhbmdlX3NlcXVl",
            "bmNlGAQgASgDEi4KBGtpbmQYBSABKA4yIC5zdW1wLnRlcnJhaW4uVG9wTGF5",
            "ZXJEaWdlc3RLaW5kEhEKCXRvcF9yZWFkeRgGIAEoCBIcChRjb25maXJtYXRp",
            "b25fcHVycG9zZRgHIAEoDSLgAgoVVG9wTGF5ZXJEaWdlc3RWZXJkaWN0EjoK",
            "B2VudHJpZXMYASADKAsyKS5zdW1wLnRlcnJhaW4uVG9wTGF5ZXJEaWdlc3RW",
            "ZXJkaWN0LkVudHJ5EgsKA2V4dBhkIAEoDBIkCgZjdXN0b20YZSABKAsyFC5n",
            "b29nbGUucHJvdG9idWYuQW55GtcBCgVFbnRyeRIjCgNrZXkYASABKAsyFi5z",
            "dW1wLnRlcnJhaW4uQ2h1bmtLZXkSMgoGc3RhdHVzGAIgASgOMiIuc3VtcC50",
            "ZXJyYWluLlRvcExheWVyRGlnZXN0U3RhdHVzEhwKFGhvc3RfdG9wX2hlaWdo",
            "dF9oYXNoGAMgASgNEhsKE2hvc3RfdG9wX2Jsb2NrX2hhc2gYBCABKA0SHAoU",
            "aG9zdF9jaGFuZ2Vfc2VxdWVuY2UYBSABKAMSHAoUY29uZmlybWF0aW9uX3B1",
            "cnBvc2UYBiABKA0irwEKFlRvcExheWVyTWlzbWF0Y2hSZXBvcnQSIwoDa2V5",
            "GAEgASgLMhYuc3VtcC50ZXJyYWluLkNodW5rS2V5Eh4KFmNsaWVudF90b3Bf",
            "aGVpZ2h0X2hhc2gYAiABKA0SHQoVY2xpZW50X3RvcF9ibG9ja19oYXNoGAMg",
            "ASgNEgsKA2V4dBhkIAEoDBIkCgZjdXN0b20YZSABKAsyFC5nb29nbGUucHJv",
            "dG9idWYuQW55IqUCCgtUb3BMYXllckZpeBIjCgNrZXkYASABKAsyFi5zdW1w",
            "LnRlcnJhaW4uQ2h1bmtLZXkSJQoFY2VsbHMYAiADKAsyFi5zdW1wLnRlcnJh",
            "aW4uQ2VsbEVkaXQSHAoUaG9zdF90b3BfaGVpZ2h0X2hhc2gYAyABKA0SGwoT",
            "aG9zdF90b3BfYmxvY2tfaGFzaBgEIAEoDRImCh5yZXF1aXJlX3RvcF9sYXll",
            "cl9jb25maXJtYXRpb24YBSABKAgSHAoUY29uZmlybWF0aW9uX3B1cnBvc2UY",
            "BiABKA0SFgoOZGlnZXN0X3B1cnBvc2UYByABKA0SCwoDZXh0GGQgASgMEiQK",
            "BmN1c3RvbRhlIAEoCzIULmdvb2dsZS5wcm90b2J1Zi5BbnkioAIKC0NodW5r",
            "UmVzeW5jEiMKA2tleRgBIAEoCzIWLnN1bXAudGVycmFpbi5DaHVua0tleRIN",
            "CgVpbmRleBgCIAEoBRINCgVjb3VudBgDIAEoBRIPCgdlbnRyaWVzGAQgASgF",
            "Eg8KB3JlY29yZHMYBSABKAwSFgoJd2F0ZXJtYXJrGAYgASgDSACIAQESEwoL",
            "bGVhdmVzX29ubHkYByABKAgSFgoOZGlnZXN0X3B1cnBvc2UYCCABKA0SJgoe",
            "cmVxdWlyZV90b3BfbGF5ZXJfY29uZmlybWF0aW9uGAkgASgIEgsKA2V4dBhk",
            "IAEoDBIkCgZjdXN0b20YZSABKAsyFC5nb29nbGUucHJvdG9idWYuQW55QgwK",
            "Cl93YXRlcm1hcmsimwIKCkNlbGxDaGFuZ2USLwoHZW50cmllcxgBIAMoCzIe",
            "LnN1bXAudGVycmFpbi5DZWxsQ2hhbmdlLkVudHJ5EhEKCXNlcXVlbmNlcxgC",
            "IAMoAxINCgVmbGFncxgDIAEoDRIbChNwcmV2X2RlbGl2ZXJ5X2luZGV4GAQg",
            "ASgDEhYKDmRlbGl2ZXJ5X2luZGV4GAUgASgDEgsKA2V4dBhkIAEoDBIkCgZj",
            "dXN0b20YZSABKAsyFC5nb29nbGUucHJvdG9idWYuQW55GlIKBUVudHJ5EiMK",
            "A2tleRgBIAEoCzIWLnN1bXAudGVycmFpbi5DaHVua0tleRIkCgRlZGl0GAIg",
            "ASgLMhYuc3VtcC50ZXJyYWluLkNlbGxFZGl0IskBCgdDYXRjaFVwEikKBXBo",
            "YXNlGAEgASgOMhouc3VtcC50ZXJyYWluLkNhdGNoVXBQaGFzZRIUCgxsYXN0",
            "X2FwcGxpZWQYAiABKAMSDAoEaGVhZBgDIAEoAxIWCg5maXJzdF9yZXRhaW5l",
            "ZBgEIAEoAxIUCgxjaGFuZ2VfY291bnQYBSABKAUSDgoGcmVhc29uGAYgASgJ",
            "EgsKA2V4dBhkIAEoDBIkCgZjdXN0b20YZSABKAsyFC5nb29nbGUucHJvdG9i",
            "dWYuQW55IpsCCgxDbGllbnRDaHVua3MSKAoEbW9kZRgBIAEoDjIaLnN1bXAu",
            "dGVycmFpbi5DaHVua1NldE1vZGUSEwoLZnVsbF9zZXRfaWQYAiABKAUSEgoK",
            "cGFydF9pbmRleBgDIAEoBRISCgpwYXJ0X2NvdW50GAQgASgFEjEKB2VudHJp",
            "ZXMYBSADKAsyIC5zdW1wLnRlcnJhaW4uQ2xpZW50Q2h1bmtzLkVudHJ5Eg8K",
            "B3ZlcnNpb24YBiABKA0SCwoDZXh0GGQgASgMEiQKBmN1c3RvbRhlIAEoCzIU",
            "Lmdvb2dsZS5wcm90b2J1Zi5BbnkaLQoFRW50cnkSCQoBeBgBIAEoERIJCgF6",
            "GAIgASgREg4KBmxvYWRlZBgDIAEoCCJpCgxWZXJpZnlDaHVua3MSJgoGY2h1",
            "bmtzGAEgAygLMhYuc3VtcC50ZXJyYWluLkNodW5rS2V5EgsKA2V4dBhkIAEo",
            "DBIkCgZjdXN0b20YZSABKAsyFC5nb29nbGUucHJvdG9idWYuQW55IlAKDUNp",
            "cmN1aXRBdHRhY2gSGQoRcHJpbWFyeV9jbGllbnRfaWQYASABKAUSDgoGdGlj",
            "a2V0GAIgASgMEhQKDGNoYW5uZWxfa2luZBgDIAEoDSJkCg9DaXJjdWl0QXR0",
            "YWNoZWQSGQoRcHJpbWFyeV9jbGllbnRfaWQYASABKAUSEAoIYWNjZXB0ZWQY",
            "AiABKAgSDgoGcmVhc29uGAMgASgJEhQKDGNoYW5uZWxfa2luZBgEIAEoDSJA",
            "ChRDaXJjdWl0VGlja2V0UmVxdWVzdBISCgpyZXF1ZXN0X2lkGAEgASgEEhQK",
            "DGNoYW5uZWxfa2luZBgCIAEoDSJgChVDaXJjdWl0VGlja2V0UmVzcG9uc2US",
            "EgoKcmVxdWVzdF9pZBgBIAEoBBIOCgZ0aWNrZXQYAiABKAwSDQoFZXJyb3IY",
            "AyABKAkSFAoMY2hhbm5lbF9raW5kGAQgASgNKnsKEkNodW5rRGlnZXN0VmVy",
            "ZGljdBIiCh5DSFVOS19ESUdFU1RfVkVSRElDVF9OT1RfUkVBRFkQABIeChpD",
            "SFVOS19ESUdFU1RfVkVSRElDVF9NQVRDSBABEiEKHUNIVU5LX0RJR0VTVF9W",
            "RVJESUNUX01JU01BVENIEAIqXwoSVG9wTGF5ZXJEaWdlc3RLaW5kEiEKHVRP",
            "UF9MQVlFUl9ESUdFU1RfS0lORF9JTklUSUFMEAASJgoiVE9QX0xBWUVSX0RJ",
            "R0VTVF9LSU5EX0NPTkZJUk1BVElPThABKokBChRUb3BMYXllckRpZ2VzdFN0",
            "YXR1cxIjCh9UT1BfTEFZRVJfRElHRVNUX1NUQVRVU19QRU5ESU5HEAASJQoh",
            "VE9QX0xBWUVSX0RJR0VTVF9TVEFUVVNfQ09ORklSTUVEEAESJQohVE9QX0xB",
            "WUVSX0RJR0VTVF9TVEFUVVNfTk9UX1JFQURZEAIqmQEKDENhdGNoVXBQaGFz",
            "ZRIaChZDQVRDSF9VUF9QSEFTRV9SRVFVRVNUEAASGAoUQ0FUQ0hfVVBfUEhB",
            "U0VfQkVHSU4QARIaChZDQVRDSF9VUF9QSEFTRV9CQVJSSUVSEAISGwoXQ0FU",
            "Q0hfVVBfUEhBU0VfUkVKRUNURUQQAxIaChZDQVRDSF9VUF9QSEFTRV9BUFBM",
            "SUVEEAQqRQoMQ2h1bmtTZXRNb2RlEhgKFENIVU5LX1NFVF9NT0RFX0RFTFRB",
            "EAASGwoXQ0hVTktfU0VUX01PREVfRlVMTF9TRVQQAUIjSAGqAh5TdU11bHRp",
            "cGxheWVyLlByb3RvY29sLlRlcnJhaW5iBnByb3RvMw=="));
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.AnyReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::LanriZo.Protocol.Terrain.ChunkDigestVerdict), typeof(global::LanriZo.Protocol.Terrain.TopLayerDigestKind), typeof(global::LanriZo.Protocol.Terrain.TopLayerDigestStatus), typeof(global::LanriZo.Protocol.Terrain.CatchUpPhase), typeof(global::LanriZo.Protocol.Terrain.ChunkSetMode) }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Terrain.ChunkKey), global::LanriZo.Protocol.Terrain.ChunkKey.Parser, new[]{ "X", "Z" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Terrain.CellEdit), global::LanriZo.Protocol.Terrain.CellEdit.Parser, new[]{ "X", "Y", "Z", "Contents", "Data" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Terrain.ChunkDigestReport), global::LanriZo.Protocol.Terrain.ChunkDigestReport.Parser, new[]{ "Entries", "Ext", "Custom" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Terrain.ChunkDigestReport.Types.Entry), global::LanriZo.Protocol.Terrain.ChunkDigestReport.Types.Entry.Parser, new[]{ "Key", "Hash", "ClientChangeSequence", "ClientEngineStage", "ClientTopHeightHash", "ClientTopBlockHash", "Purpose" }, null, null, null, null)}),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Terrain.ChunkVerdict), global::LanriZo.Protocol.Terrain.ChunkVerdict.Parser, new[]{ "Entries", "Ext", "Custom" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Terrain.ChunkVerdict.Types.Entry), global::LanriZo.Protocol.Terrain.ChunkVerdict.Types.Entry.Parser, new[]{ "Key", "Verdict", "HostHash", "HostChangeSequence", "Purpose" }, null, null, null, null)}),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Terrain.TopLayerDigestReport), global::LanriZo.Protocol.Terrain.TopLayerDigestReport.Parser, new[]{ "Entries", "Ext", "Custom" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Terrain.TopLayerDigestReport.Types.Entry), global::LanriZo.Protocol.Terrain.TopLayerDigestReport.Types.Entry.Parser, new[]{ "Key", "TopHeightHash", "TopBlockHash", "ClientChangeSequence", "Kind", "TopReady", "ConfirmationPurpose" }, null, null, null, null)}),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Terrain.TopLayerDigestVerdict), global::LanriZo.Protocol.Terrain.TopLayerDigestVerdict.Parser, new[]{ "Entries", "Ext", "Custom" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Terrain.TopLayerDigestVerdict.Types.Entry), global::LanriZo.Protocol.Terrain.TopLayerDigestVerdict.Types.Entry.Parser, new[]{ "Key", "Status", "HostTopHeightHash", "HostTopBlockHash", "HostChangeSequence", "ConfirmationPurpose" }, null, null, null, null)}),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Terrain.TopLayerMismatchReport), global::LanriZo.Protocol.Terrain.TopLayerMismatchReport.Parser, new[]{ "Key", "ClientTopHeightHash", "ClientTopBlockHash", "Ext", "Custom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Terrain.TopLayerFix), global::LanriZo.Protocol.Terrain.TopLayerFix.Parser, new[]{ "Key", "Cells", "HostTopHeightHash", "HostTopBlockHash", "RequireTopLayerConfirmation", "ConfirmationPurpose", "DigestPurpose", "Ext", "Custom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Terrain.ChunkResync), global::LanriZo.Protocol.Terrain.ChunkResync.Parser, new[]{ "Key", "Index", "Count", "Entries", "Records", "Watermark", "LeavesOnly", "DigestPurpose", "RequireTopLayerConfirmation", "Ext", "Custom" }, new[]{ "Watermark" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Terrain.CellChange), global::LanriZo.Protocol.Terrain.CellChange.Parser, new[]{ "Entries", "Sequences", "Flags", "PrevDeliveryIndex", "DeliveryIndex", "Ext", "Custom" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Terrain.CellChange.Types.Entry), global::LanriZo.Protocol.Terrain.CellChange.Types.Entry.Parser, new[]{ "Key", "Edit" }, null, null, null, null)}),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Terrain.CatchUp), global::LanriZo.Protocol.Terrain.CatchUp.Parser, new[]{ "Phase", "LastApplied", "Head", "FirstRetained", "ChangeCount", "Reason", "Ext", "Custom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Terrain.ClientChunks), global::LanriZo.Protocol.Terrain.ClientChunks.Parser, new[]{ "Mode", "FullSetId", "PartIndex", "PartCount", "Entries", "Version", "Ext", "Custom" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Terrain.ClientChunks.Types.Entry), global::LanriZo.Protocol.Terrain.ClientChunks.Types.Entry.Parser, new[]{ "X", "Z", "Loaded" }, null, null, null, null)}),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Terrain.VerifyChunks), global::LanriZo.Protocol.Terrain.VerifyChunks.Parser, new[]{ "Chunks", "Ext", "Custom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Terrain.CircuitAttach), global::LanriZo.Protocol.Terrain.CircuitAttach.Parser, new[]{ "PrimaryClientId", "Ticket", "ChannelKind" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Terrain.CircuitAttached), global::LanriZo.Protocol.Terrain.CircuitAttached.Parser, new[]{ "PrimaryClientId", "Accepted", "Reason", "ChannelKind" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Terrain.CircuitTicketRequest), global::LanriZo.Protocol.Terrain.CircuitTicketRequest.Parser, new[]{ "RequestId", "ChannelKind" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Terrain.CircuitTicketResponse), global::LanriZo.Protocol.Terrain.CircuitTicketResponse.Parser, new[]{ "RequestId", "Ticket", "Error", "ChannelKind" }, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
