#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace LanriZo.Protocol.Telemetry {

  /// <summary>Holder for reflection information generated from telemetry.proto</summary>
  public static class TelemetryReflection {
    #region Descriptor
    /// <summary>File descriptor for telemetry.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the cached descriptor without rebuilding it. Any access to this property first
      // triggers the static constructor, so the value seen here is already built. If that
      // constructor failed, the read throws TypeInitializationException instead of returning null.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only once, in the static constructor. It is never written again in this class, so
    /// every caller shares the same FileDescriptor instance.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime runs this constructor exactly once per application domain, before the first use
    /// of any member, and serializes concurrent first accesses. An exception here, such as a
    /// FormatException from bad Base64 or a descriptor that fails to build, is wrapped in
    /// TypeInitializationException. That exception is rethrown on every later access, leaving all
    /// telemetry messages unusable.
    /// </summary>
    static TelemetryReflection() {
      // string.Concat joins the literal pieces in their written order into one Base64 text, and
      // Convert.FromBase64String turns it into the serialized descriptor bytes. The split into
      // pieces is only for line length. Reordering, dropping or editing a single piece either
      // makes the Base64 invalid or yields bytes that no longer describe the types listed below.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Cg90ZWxlbWV0cnkucHJvdG8SDnN1bXAudGVsZW1ldHJ5Iq0CCg1SdW50aW1l",
            "U2FtcGxlEhUKDXNhbXBsZWRfYXRfbXMYASABKAQSFQoNY3B1X2F2YWlsYWJs",
            "ZRgCIAEoCBIcChRjcHVfb25lX2NvcmVfcGVyY2VudBgDIAEoAhIZChFjcHVf",
            "dG90YWxfcGVyY2VudBgEIAEoAhIXCg9wcm9jZXNzb3JfY291bnQYBSABKA0S",
            "FgoOZ2FtZV91cGRhdGVfaHoYBiABKAISGQoRZnJhbWVfdGltZV9hdmdfbXMY",
            "ByABKAISGQoRZnJhbWVfdGltZV9tYXhfbXMYCCABKAISMQoHbW9kdWxlcxgJ",
            "IAMoCzIgLnN1bXAudGVsZW1ldHJ5Lk1vZHVsZVRpY2tTYW1wbGUSGwoTbW9k",
            "dWxlX3NhbXBsZV9ldmVyeRgKIAEoDSJPChBNb2R1bGVUaWNrU2FtcGxlEgoK",
            "AmlkGAEgASgJEg0KBWNhbGxzGAIgASgEEhAKCHRvdGFsX21zGAMgASgCEg4K",
            "Bm1heF9tcxgEIAEoAiKLAQoSQ2lyY3VpdFN0YWdlU2FtcGxlEgoKAmlkGAEg",
            "ASgJEg0KBWNhbGxzGAIgASgEEhAKCHRvdGFsX21zGAMgASgCEg4KBm1heF9t",
            "cxgEIAEoAhIPCgdsYXN0X21zGAUgASgCEhIKCnNsb3dfY2FsbHMYBiABKAQS",
            "EwoLbWF4X2NvbnRleHQYByABKAkijQEKEk1lc3NhZ2VUeXBlVHJhZmZpYxIP",
            "Cgd0eXBlX2lkGAEgASgNEgwKBG5hbWUYAiABKAkSEwoLZnJhbWVzX3NlbnQY",
            "AyABKAQSEgoKYnl0ZXNfc2VudBgEIAEoBBIXCg9mcmFtZXNfcmVjZWl2ZWQY",
            "BSABKAQSFgoOYnl0ZXNfcmVjZWl2ZWQYBiABKAQihgIKDUNoYW5uZWxTYW1w",
            "bGUSDQoFc3RhdGUYASABKAkSEwoLZnJhbWVzX3NlbnQYAiABKAQSEgoKYnl0",
            "ZXNfc2VudBgDIAEoBBIXCg9mcmFtZXNfcmVjZWl2ZWQYBCABKAQSFgoOYnl0",
            "ZXNfcmVjZWl2ZWQYBSABKAQSGwoTYmFja3ByZXNzdXJlX2V2ZW50cxgGIAEo",
            "BBIbChNwcm90b2NvbF92aW9sYXRpb25zGAcgASgEEhcKD3NlbmRfcXVldWVf",
            "aGlnaBgIIAEoBBI5Cg1tZXNzYWdlX3R5cGVzGAkgAygLMiIuc3VtcC50ZWxl",
            "bWV0cnkuTWVzc2FnZVR5cGVUcmFmZmljIu4DCgpQZWVyU2FtcGxlEhEKCWNs",
            "aWVudF9pZBgBIAEoBRILCgNrZXkYAiABKAkSDAoEbmFtZRgDIAEoCRI1Cg5j",
            "bGllbnRfcnVudGltZRgEIAEoCzIdLnN1bXAudGVsZW1ldHJ5LlJ1bnRpbWVT",
            "YW1wbGUSFgoOcnVudGltZV9hZ2VfbXMYBSABKAQSLgoHcHJpbWFyeRgGIAEo",
            "CzIdLnN1bXAudGVsZW1ldHJ5LkNoYW5uZWxTYW1wbGUSLgoHY2lyY3VpdBgH",
            "IAEoCzIdLnN1bXAudGVsZW1ldHJ5LkNoYW5uZWxTYW1wbGUSOwoOY2xpZW50",
            "X2NpcmN1aXQYCCABKAsyIy5zdW1wLnRlbGVtZXRyeS5DbGllbnRDaXJjdWl0",
            "U2FtcGxlEjsKDnRlcnJhaW5fcmVzeW5jGAkgASgLMiMuc3VtcC50ZWxlbWV0",
            "cnkuVGVycmFpblJlc3luY1NhbXBsZRIdChV0ZXJyYWluX3Jlc3luY19hZ2Vf",
            "bXMYCiABKAQSMgoHdGVycmFpbhgLIAEoCzIhLnN1bXAudGVsZW1ldHJ5LlRl",
            "cnJhaW5TeW5jU2FtcGxlEjYKD3RlcnJhaW5fY2hhbm5lbBgMIAEoCzIdLnN1",
            "bXAudGVsZW1ldHJ5LkNoYW5uZWxTYW1wbGUiwQoKEUNpcmN1aXRTeW5jU2Ft",
            "cGxlEg4KBnJvdW5kcxgBIAEoBBIWCg5hdHRhY2hlZF9wZWVycxgCIAEoBBIU",
            "CgxzY29wZV9jaHVua3MYAyABKAQSHAoUc2V2ZW5fc2VnbWVudF9zdGF0ZXMY",
            "BCABKAQSFwoPc25hcHNob3RfY2h1bmtzGAUgASgEEhkKEXNuYXBzaG90X2Vs",
            "ZW1lbnRzGAYgASgEEhYKDnNuYXBzaG90X3BhcnRzGAcgASgEEhQKDGRlbHRh",
            "X3N0YXRlcxgIIAEoBBIVCg1zZW5kX2ZhaWx1cmVzGAkgASgEEh0KFWNsaWVu",
            "dF9zY29wZV9yZXF1ZXN0cxgKIAEoBBIbChNjbGllbnRfc2NvcGVfY2h1bmtz",
            "GAsgASgEEh0KFWNsaWVudF9zbmFwc2hvdF9wYXJ0cxgMIAEoBBIgChhjbGll",
            "bnRfc25hcHNob3RzX2FwcGxpZWQYDSABKAQSHQoVY2xpZW50X3N0YXRlc19h",
            "cHBsaWVkGA4gASgEEh0KFWNsaWVudF9hcHBseV9mYWlsdXJlcxgPIAEoBBIb",
            "ChNjbGllbnRfaGFzaF9yZXBvcnRzGBAgASgEEhoKEmNsaWVudF9oYXNoX2No",
            "dW5rcxgRIAEoBBIgChhjbGllbnRfd2F0ZXJtYXJrX2V4cGlyZWQYEiABKAQS",
            "IQoZY2xpZW50X3NpbXVsYXRpb25fZW5hYmxlZBgTIAEoCBIeChZob3N0X3N5",
            "bmNfd2luZG93X2NhbGxzGBQgASgEEhsKE2hvc3Rfc3luY193aW5kb3dfbXMY",
            "FSABKAISHwoXaG9zdF9zeW5jX3dpbmRvd19tYXhfbXMYFiABKAISIAoYaGFz",
            "aF9taXNtYXRjaGVzX29ic2VydmVkGBcgASgEEiEKGWhhc2hfcmVwYWlyX2No",
            "dW5rc19xdWV1ZWQYGCABKAQSIgoacmVwYWlyX2Fja19oYXNoX21pc21hdGNo",
            "ZXMYGSABKAQSIAoYcmVwYWlyX2Fja19jaHVua3NfcXVldWVkGBogASgEEh8K",
            "F3NuYXBzaG90X3JlcXVlc3RfY2h1bmtzGBsgASgEEikKIW5lZWRzX2Z1bGxf",
            "c25hcHNob3RfY2h1bmtzX3F1ZXVlZBgcIAEoBBIfChdzbmFwc2hvdHNfaW5p",
            "dGlhbF9zY29wZRgdIAEoBBIdChVzbmFwc2hvdHNfaGFzaF9yZXBhaXIYHiAB",
            "KAQSIwobc25hcHNob3RzX3JlcGFpcl9hY2tfcmVwYWlyGB8gASgEEiAKGHNu",
            "YXBzaG90c19jbGllbnRfcmVxdWVzdBggIAEoBBIlCh1zbmFwc2hvdHNfbmVl",
            "ZHNfZnVsbF9yZWNvdmVyeRghIAEoBBIfChdzbmFwc2hvdHNfcGF1c2VfYmFy",
            "cmllchgiIAEoBBIhChlzbmFwc2hvdHNfdG9wb2xvZ3lfY2hhbmdlGCMgASgE",
            "EicKH3NuYXBzaG90c19zZW5kX2ZhaWx1cmVfcmVjb3ZlcnkYJCABKAQSHgoW",
            "c25hcHNob3Rfc2VuZF9mYWlsdXJlcxglIAEoBBIjChtob3N0X2JhdGNoX2Nh",
            "cHR1cmVfZmFpbHVyZXMYJiABKAQSKwojcmVxdWVzdGVkX3NuYXBzaG90X2Nh",
            "cHR1cmVfZmFpbHVyZXMYJyABKAQSKAogaG9zdF9iYXRjaF9jYXB0dXJlX2No",
            "dW5rc19mYWlsZWQYKCABKAQSMgoGc3RhZ2VzGCkgAygLMiIuc3VtcC50ZWxl",
            "bWV0cnkuQ2lyY3VpdFN0YWdlU2FtcGxlIoAEChNDbGllbnRDaXJjdWl0U2Ft",
            "cGxlEh0KFWhhc2hfY2FwdHVyZV9mYWlsdXJlcxgBIAEoBBIjChtoYXNoX2Nh",
            "cHR1cmVfY2h1bmtzX3NraXBwZWQYAiABKAQSGQoRaGFzaF9yZXBvcnRzX3Nl",
            "bnQYAyABKAQSGAoQaGFzaF9jaHVua3Nfc2VudBgEIAEoBBIbChNzY29wZV9y",
            "ZXF1ZXN0c19zZW50GAUgASgEEiEKGXNjb3BlX3JlcXVlc3RfY2h1bmtzX3Nl",
            "bnQYBiABKAQSHwoXc25hcHNob3RfcGFydHNfcmVjZWl2ZWQYByABKAQSGQoR",
            "c25hcHNob3RzX2FwcGxpZWQYCCABKAQSFgoOc3RhdGVzX2FwcGxpZWQYCSAB",
            "KAQSFgoOYXBwbHlfZmFpbHVyZXMYCiABKAQSGQoRd2F0ZXJtYXJrX2V4cGly",
            "ZWQYCyABKAQSGQoRc25hcHNob3RfdGltZW91dHMYDCABKAQSMgoGc3RhZ2Vz",
            "GA0gAygLMiIuc3VtcC50ZWxlbWV0cnkuQ2lyY3VpdFN0YWdlU2FtcGxlEhkK",
            "EXN0YWxlX3Njb3BlX3JldXNlGA4gASgEEhoKEnNpbXVsYXRpb25fZW5hYmxl",
            "ZBgPIAEoCBIjChtmdWxsX3Njb3BlX3NuYXBzaG90X3BlbmRpbmcYECABKAgi",
            "vAQKE1RlcnJhaW5SZXN5bmNTYW1wbGUSEgoKcmVxdWVzdF9pZBgBIAEoBBIR",
            "Cgl3aW5kb3dfbXMYAiABKA0SEwoLc2hhcmRfYnl0ZXMYAyABKAQSEAoIcmxl",
            "X3J1bnMYBCABKAQSFgoOZXhwYW5kZWRfY2VsbHMYBSABKAQSEQoJZGVjb2Rl",
            "X21zGAYgASgCEhAKCGFwcGx5X21zGAcgASgCEhsKE2NpcmN1aXRfY2FsbGJh",
            "Y2tfbXMYCCABKAISFwoPZmluYWxfZGlnZXN0X21zGAkgASgCEhUKDWFwcGxp",
            "ZWRfcGFydHMYCiABKAQSJQodbm9fcGVuZGluZ19zaXhfZmFjZV9yb2xsYmFj",
            "a3MYCyABKAQSJwofbm9fcGVuZGluZ19zaXhfZmFjZV9yb2xsYmFja19tcxgM",
            "IAEoAhIZChFjaHVua19sb2FkX2V2ZW50cxgNIAEoBBIbChNjaHVua191bmxv",
            "YWRfZXZlbnRzGA4gASgEEhMKC2hhc2hfY2hlY2tzGA8gASgEEhQKDGhhc2hf",
            "bWF0Y2hlcxgQIAEoBBIXCg9oYXNoX21pc21hdGNoZXMYESABKAQSDwoHaGFz",
            "aF9tcxgSIAEoAhITCgtoYXNoX21heF9tcxgTIAEoAhIcChRyZXN5bmNfY2hh",
            "bmdlZF9jZWxscxgUIAEoBBIeChZyZXN5bmNfdW5jaGFuZ2VkX2NlbGxzGBUg",
            "ASgEEh0KFXRlcnJhaW5faW52YWxpZGF0aW9ucxgWIAEoBCKbDQoRVGVycmFp",
            "blN5bmNTYW1wbGUSFgoOZGlnZXN0X3JlcG9ydHMYASABKAQSHgoWY2VsbF9j",
            "aGFuZ2VzX2Jyb2FkY2FzdBgCIAEoBBIbChNjZWxsX2NoYW5nZV9yZXBhaXJz",
            "GAMgASgEEhQKDHJlc3luY19ieXRlcxgEIAEoBBIaChJyZXBvcnRzX3Blcl9z",
            "ZWNvbmQYBSABKAQSGwoTbWlzbWF0Y2hfcGVyX3NlY29uZBgGIAEoBBIiChpy",
            "ZXN5bmNfcmVjZWl2ZWRfcGVyX3NlY29uZBgHIAEoBBIhChlyZXN5bmNfYXBw",
            "bGllZF9wZXJfc2Vjb25kGAggASgEEhwKFHZlcmlmeV9yZXF1ZXN0c19zZW50",
            "GAkgASgEEiQKHHZlcmlmeV9yZXF1ZXN0X3NlbmRfZmFpbHVyZXMYCiABKAQS",
            "FwoPcGVuZGluZ19yZXBvcnRzGAsgASgNEhUKDXBlbmRpbmdfbWFya3MYDCAB",
            "KA0SFwoPcGVuZGluZ19jbGllbnRzGA0gASgNEhMKC3Jlc3luY19ydW5zGA4g",
            "ASgEEh0KFXJlc3luY19leHBhbmRlZF9jZWxscxgPIAEoBBIYChByZXN5bmNf",
            "ZW5jb2RlX21zGBAgASgCEhoKEnJlc3luY19zaGFyZF9ieXRlcxgRIAEoBBId",
            "ChVvd2VkX3NuYXBzaG90c19xdWV1ZWQYEiABKAQSKQohb3dlZF9zbmFwc2hv",
            "dHNfc2tpcHBlZF9ub19jb250ZW50GBMgASgEEhgKEHRvcF9sYXllcl9jaGVj",
            "a3MYFCABKAQSGQoRdG9wX2xheWVyX21hdGNoZXMYFSABKAQSHgoWdG9wX2xh",
            "eWVyX3JlcG9ydHNfc2VudBgWIAEoBBIgChh0b3BfbGF5ZXJfZml4ZXNfcmVj",
            "ZWl2ZWQYFyABKAQSIwobdG9wX2xheWVyX2ZpeF9jZWxsc19hcHBsaWVkGBgg",
            "ASgEEiEKGXRvcF9sYXllcl9maXhfZXNjYWxhdGlvbnMYGSABKAQSHQoVdG9w",
            "X2xheWVyX3VuYXZhaWxhYmxlGBogASgEEiMKG2RpZ2VzdHNfZGVmZXJyZWRf",
            "bm90X3N0YWJsZRgbIAEoBBIeChZ2ZXJkaWN0c19zdGFsZV9za2lwcGVkGBwg",
            "ASgEEiMKG3RvcF9sYXllcl9maXhfZnJvbV9taXNtYXRjaBgdIAEoBBIcChR0",
            "b3BfbGF5ZXJfZml4ZXNfc2VudBgeIAEoBBIjCht0b3BfbGF5ZXJfZml4X3Nl",
            "bmRfZmFpbHVyZXMYHyABKAQSJQoddG9wX2xheWVyX2NvbnZlcmdlX3VucmVw",
            "b3J0ZWQYICABKAQSFAoMc3RhbGVfaGVhbGVkGCEgASgEEisKI3RvcF9sYXll",
            "cl9maXhfc2tpcHBlZF9ub3RfdG9wX2xheWVyGCIgASgEEiEKGWNsaWVudF9o",
            "YXNoX3plcm9fdmVyZGljdHMYIyABKAQSIAoYY2xpZW50X2hhc2hfemVyb19z",
            "a2lwcGVkGCQgASgEEiMKG3JlcG9ydHNfZGVmZXJyZWRfbm90X3N0YWJsZRgl",
            "IAEoBBIsCiR0b3BfbGF5ZXJfZml4X3NraXBwZWRfbm9fY2xpZW50X2hhc2gY",
            "JiABKAQSFQoNbGVhdmVzX21hcmtlZBgnIAEoBBIgChhsZWF2ZXNfbWFya2Vk",
            "X3Vucm91dGFibGUYKCABKAQSGAoQbGVhdmVzX29ubHlfam9icxgpIAEoBBIY",
            "ChBsZWF2ZXNfb25seV9ydW5zGCogASgEEhkKEWxlYXZlc19vbmx5X2J5dGVz",
            "GCsgASgEEiAKGGxlYXZlc196ZXJvX3J1bl9mYWxsYmFjaxgsIAEoBBIeChZs",
            "ZWF2ZXNfcmVjYWxjX2RlZmVycmVkGC0gASgEEiAKGGxlYXZlc190b3BfbGF5",
            "ZXJfc2tpcHBlZBguIAEoBBIgChhsZWF2ZXNfZml4X3NlbmRfZmFpbHVyZXMY",
            "LyABKAQSHAoUbGVhdmVzX3BlbmRpbmdfbWFya3MYMCABKAQSGgoSbGVhdmVz",
            "X2ZpeF9hcHBsaWVkGDEgASgEEhgKEGxlYXZlc19maXhfY2VsbHMYMiABKAQS",
            "HwoXdG9wX2xheWVyX3RyaW1tZWRfY2VsbHMYMyABKAQSIgoadG9wX2xheWVy",
            "X3RyaW1fdW5hdmFpbGFibGUYNCABKAQSJgoedG9wX2xheWVyX2ZpeF9hdHRl",
            "bXB0X2V4Y2VlZGVkGDUgASgEIt8DCg1MaXZlVGVsZW1ldHJ5EhEKCXNhbXBs",
            "ZV9pZBgBIAEoBBIVCg1zYW1wbGVkX2F0X21zGAIgASgEEjMKDGhvc3RfcnVu",
            "dGltZRgDIAEoCzIdLnN1bXAudGVsZW1ldHJ5LlJ1bnRpbWVTYW1wbGUSMgoH",
            "Y2lyY3VpdBgEIAEoCzIhLnN1bXAudGVsZW1ldHJ5LkNpcmN1aXRTeW5jU2Ft",
            "cGxlEjIKB3RlcnJhaW4YBSABKAsyIS5zdW1wLnRlbGVtZXRyeS5UZXJyYWlu",
            "U3luY1NhbXBsZRIpCgVwZWVycxgGIAMoCzIaLnN1bXAudGVsZW1ldHJ5LlBl",
            "ZXJTYW1wbGUSGQoRbGl2ZV9tYXBfYnVpbGRfbXMYByABKAISFwoPbGl2ZV9t",
            "YXBfY2h1bmtzGAggASgNEhgKEGxpdmVfbWFwX2JhdGNoZXMYCSABKA0SGwoT",
            "bGl2ZV9tYXBfYnl0ZXNfc2VudBgKIAEoBBIcChRsaXZlX21hcF9mcmFtZXNf",
            "c2VudBgLIAEoBBIZChFsaXZlX21hcF9yZXF1ZXN0cxgMIAEoBBI4ChFtb25p",
            "dG9yX3RyYW5zcG9ydBgNIAEoCzIdLnN1bXAudGVsZW1ldHJ5LkNoYW5uZWxT",
            "YW1wbGUisgEKFkNsaWVudFJ1bnRpbWVUZWxlbWV0cnkSLgoHcnVudGltZRgB",
            "IAEoCzIdLnN1bXAudGVsZW1ldHJ5LlJ1bnRpbWVTYW1wbGUSNAoHY2lyY3Vp",
            "dBgCIAEoCzIjLnN1bXAudGVsZW1ldHJ5LkNsaWVudENpcmN1aXRTYW1wbGUS",
            "MgoHdGVycmFpbhgDIAEoCzIhLnN1bXAudGVsZW1ldHJ5LlRlcnJhaW5TeW5j",
            "U2FtcGxlIkEKGFRlcnJhaW5EaWFnbm9zdGljQ29udHJvbBISCgpyZXF1ZXN0",
            "X2lkGAEgASgEEhEKCXdpbmRvd19tcxgCIAEoDSIrChBNb2R1bGVMb2dDb250",
            "cm9sEhcKD3BlcnNpc3RfdG9fZmlsZRgBIAEoCCJOChdUZXJyYWluRGlhZ25v",
            "c3RpY1JlcG9ydBIzCgZzYW1wbGUYASABKAsyIy5zdW1wLnRlbGVtZXRyeS5U",
            "ZXJyYWluUmVzeW5jU2FtcGxlQiVIAaoCIFN1TXVsdGlwbGF5ZXIuUHJvdG9j",
            "b2wuVGVsZW1ldHJ5YgZwcm90bzM="));
      // FromGeneratedCode parses the bytes, resolves them against an empty dependency array, and
      // pairs each descriptor message with a class entry by position. Because there are no
      // dependencies, every message type the descriptor refers to must be declared in this same
      // descriptor. The outer nulls mean no top-level enums or extensions are registered. Within
      // each entry the property names pair with the message's fields in declaration order. For
      // example, LiveTelemetry lists 13 names, so "SampleId" binds to its first field and
      // "MonitorTransport" to its thirteenth. Adding a field therefore needs a matching name at
      // the same position.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Telemetry.RuntimeSample), global::LanriZo.Protocol.Telemetry.RuntimeSample.Parser, new[]{ "SampledAtMs", "CpuAvailable", "CpuOneCorePercent", "CpuTotalPercent", "ProcessorCount", "GameUpdateHz", "FrameTimeAvgMs", "FrameTimeMaxMs", "Modules", "ModuleSampleEvery" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Telemetry.ModuleTickSample), global::LanriZo.Protocol.Telemetry.ModuleTickSample.Parser, new[]{ "Id", "Calls", "TotalMs", "MaxMs" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Telemetry.CircuitStageSample), global::LanriZo.Protocol.Telemetry.CircuitStageSample.Parser, new[]{ "Id", "Calls", "TotalMs", "MaxMs", "LastMs", "SlowCalls", "MaxContext" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Telemetry.MessageTypeTraffic), global::LanriZo.Protocol.Telemetry.MessageTypeTraffic.Parser, new[]{ "TypeId", "Name", "FramesSent", "BytesSent", "FramesReceived", "BytesReceived" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Telemetry.ChannelSample), global::LanriZo.Protocol.Telemetry.ChannelSample.Parser, new[]{ "State", "FramesSent", "BytesSent", "FramesReceived", "BytesReceived", "BackpressureEvents", "ProtocolViolations", "SendQueueHigh", "MessageTypes" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Telemetry.PeerSample), global::LanriZo.Protocol.Telemetry.PeerSample.Parser, new[]{ "ClientId", "Key", "Name", "ClientRuntime", "RuntimeAgeMs", "Primary", "Circuit", "ClientCircuit", "TerrainResync", "TerrainResyncAgeMs", "Terrain", "TerrainChannel" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Telemetry.CircuitSyncSample), global::LanriZo.Protocol.Telemetry.CircuitSyncSample.Parser, new[]{ "Rounds", "AttachedPeers", "ScopeChunks", "SevenSegmentStates", "SnapshotChunks", "SnapshotElements", "SnapshotParts", "DeltaStates", "SendFailures", "ClientScopeRequests", "ClientScopeChunks", "ClientSnapshotParts", "ClientSnapshotsApplied", "ClientStatesApplied", "ClientApplyFailures", "ClientHashReports", "ClientHashChunks", "ClientWatermarkExpired", "ClientSimulationEnabled", "HostSyncWindowCalls", "HostSyncWindowMs", "HostSyncWindowMaxMs", "HashMismatchesObserved", "HashRepairChunksQueued", "RepairAckHashMismatches", "RepairAckChunksQueued", "SnapshotRequestChunks", "NeedsFullSnapshotChunksQueued", "SnapshotsInitialScope", "SnapshotsHashRepair", "SnapshotsRepairAckRepair", "SnapshotsClientRequest", "SnapshotsNeedsFullRecovery", "SnapshotsPauseBarrier", "SnapshotsTopologyChange", "SnapshotsSendFailureRecovery", "SnapshotSendFailures", "HostBatchCaptureFailures", "RequestedSnapshotCaptureFailures", "HostBatchCaptureChunksFailed", "Stages" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Telemetry.ClientCircuitSample), global::LanriZo.Protocol.Telemetry.ClientCircuitSample.Parser, new[]{ "HashCaptureFailures", "HashCaptureChunksSkipped", "HashReportsSent", "HashChunksSent", "ScopeRequestsSent", "ScopeRequestChunksSent", "SnapshotPartsReceived", "SnapshotsApplied", "StatesApplied", "ApplyFailures", "WatermarkExpired", "SnapshotTimeouts", "Stages", "StaleScopeReuse", "SimulationEnabled", "FullScopeSnapshotPending" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Telemetry.TerrainResyncSample), global::LanriZo.Protocol.Telemetry.TerrainResyncSample.Parser, new[]{ "RequestId", "WindowMs", "ShardBytes", "RleRuns", "ExpandedCells", "DecodeMs", "ApplyMs", "CircuitCallbackMs", "FinalDigestMs", "AppliedParts", "NoPendingSixFaceRollbacks", "NoPendingSixFaceRollbackMs", "ChunkLoadEvents", "ChunkUnloadEvents", "HashChecks", "HashMatches", "HashMismatches", "HashMs", "HashMaxMs", "ResyncChangedCells", "ResyncUnchangedCells", "TerrainInvalidations" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Telemetry.TerrainSyncSample), global::LanriZo.Protocol.Telemetry.TerrainSyncSample.Parser, new[]{ "DigestReports", "CellChangesBroadcast", "CellChangeRepairs", "ResyncBytes", "ReportsPerSecond", "MismatchPerSecond", "ResyncReceivedPerSecond", "ResyncAppliedPerSecond", "VerifyRequestsSent", "VerifyRequestSendFailures", "PendingReports", "PendingMarks", "PendingClients", "ResyncRuns", "ResyncExpandedCells", "ResyncEncodeMs", "ResyncShardBytes", "OwedSnapshotsQueued", "OwedSnapshotsSkippedNoContent", "TopLayerChecks", "TopLayerMatches", "TopLayerReportsSent", "TopLayerFixesReceived", "TopLayerFixCellsApplied", "TopLayerFixEscalations", "TopLayerUnavailable", "DigestsDeferredNotStable", "VerdictsStaleSkipped", "TopLayerFixFromMismatch", "TopLayerFixesSent", "TopLayerFixSendFailures", "TopLayerConvergeUnreported", "StaleHealed", "TopLayerFixSkippedNotTopLayer", "ClientHashZeroVerdicts", "ClientHashZeroSkipped", "ReportsDeferredNotStable", "TopLayerFixSkippedNoClientHash", "LeavesMarked", "LeavesMarkedUnroutable", "LeavesOnlyJobs", "LeavesOnlyRuns", "LeavesOnlyBytes", "LeavesZeroRunFallback", "LeavesRecalcDeferred", "LeavesTopLayerSkipped", "LeavesFixSendFailures", "LeavesPendingMarks", "LeavesFixApplied", "LeavesFixCells", "TopLayerTrimmedCells", "TopLayerTrimUnavailable", "TopLayerFixAttemptExceeded" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Telemetry.LiveTelemetry), global::LanriZo.Protocol.Telemetry.LiveTelemetry.Parser, new[]{ "SampleId", "SampledAtMs", "HostRuntime", "Circuit", "Terrain", "Peers", "LiveMapBuildMs", "LiveMapChunks", "LiveMapBatches", "LiveMapBytesSent", "LiveMapFramesSent", "LiveMapRequests", "MonitorTransport" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Telemetry.ClientRuntimeTelemetry), global::LanriZo.Protocol.Telemetry.ClientRuntimeTelemetry.Parser, new[]{ "Runtime", "Circuit", "Terrain" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Telemetry.TerrainDiagnosticControl), global::LanriZo.Protocol.Telemetry.TerrainDiagnosticControl.Parser, new[]{ "RequestId", "WindowMs" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Telemetry.ModuleLogControl), global::LanriZo.Protocol.Telemetry.ModuleLogControl.Parser, new[]{ "PersistToFile" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Telemetry.TerrainDiagnosticReport), global::LanriZo.Protocol.Telemetry.TerrainDiagnosticReport.Parser, new[]{ "Sample" }, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
