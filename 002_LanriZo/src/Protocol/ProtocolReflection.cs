#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace LanriZo.Protocol {

  /// <summary>Holder for reflection information generated from protocol.proto</summary>
  public static partial class ProtocolReflection {

    #region Descriptor
    /// <summary>File descriptor for protocol.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the cached descriptor. Reading this property first triggers the static
      // constructor, so callers see the finished descriptor rather than null. If construction
      // threw, every access raises TypeInitializationException instead, and it keeps doing so for
      // the life of the process.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only once, inside the static constructor. The runtime runs that constructor a
    /// single time and locks concurrent first callers until it finishes. That makes this write
    /// visible to all threads without extra locking.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Runs once, before the first access to any static member of this class. An exception here,
    /// such as malformed Base64, descriptor bytes that do not parse, or a type table that does not
    /// match the bytes, becomes a TypeInitializationException. After that, the class and the
    /// message reflection that depends on it stay unusable.
    /// </summary>
    static ProtocolReflection() {
      // The descriptor bytes are stored as Base64 split into fixed-length string chunks, which
      // string.Concat joins before Convert.FromBase64String decodes them. Chunk boundaries carry
      // no meaning, since only the joined text is decoded. Any hand edit must still produce valid
      // Base64 with correct padding, or FromBase64String throws FormatException inside the static
      // constructor. Even a decodable edit can yield bytes that FromGeneratedCode rejects, or that
      // no longer line up with the type table below.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Cg5wcm90b2NvbC5wcm90bxINc3VtcC5wcm90b2NvbBoZZ29vZ2xlL3Byb3Rv",
            "YnVmL2FueS5wcm90byJ8ChJCbG9ja0Rlc3Ryb3lFZmZlY3QSEAoIZXZlbnRf",
            "aWQYASABKA0SCQoBeBgCIAEoERIJCgF5GAMgASgFEgkKAXoYBCABKBESEQoJ",
            "b2xkX3ZhbHVlGAUgASgNEhEKCW5ld192YWx1ZRgGIAEoDRINCgVmbGFncxgH",
            "IAEoDSIVCgRQaW5nEg0KBW5vbmNlGAEgASgEIhUKBFBvbmcSDQoFbm9uY2UY",
            "ASABKAQiLAoGS2lja2VkEg4KBnJlYXNvbhgBIAEoCRISCgpzdXBlcnNlZGVk",
            "GAIgASgIIh4KDEhvc3RTaHV0ZG93bhIOCgZyZWFzb24YASABKAkiogEKCEVu",
            "dmVsb3BlEhgKEHByb3RvY29sX3ZlcnNpb24YASABKA0SEAoIc2VxdWVuY2UY",
            "AiABKAQSKAoEdHlwZRgDIAEoDjIaLnN1bXAucHJvdG9jb2wuTWVzc2FnZVR5",
            "cGUSDQoFZmxhZ3MYBCABKA0SCwoDZXh0GGQgASgMEiQKBmN1c3RvbRhlIAEo",
            "CzIULmdvb2dsZS5wcm90b2J1Zi5BbnkiMwoPS25vd25SZWNvcmRIYXNoEhIK",
            "CnJlY29yZF9rZXkYASABKAkSDAoEaGFzaBgCIAEoBCKOBAoFSGVsbG8SDAoE",
            "a2luZBgBIAEoDRIMCgRuYW1lGAIgASgJEhgKEHByb3RvY29sX3ZlcnNpb24Y",
            "AyABKA0SGQoRcHJvdG9jb2xfcmV2aXNpb24YBCABKA0SDgoGcmFkaXVzGAUg",
            "ASgFEhAKCGlkZW50aXR5GAYgASgJEhkKEWFscmVhZHlfaGFzX3dvcmxkGAcg",
            "ASgIEhkKEWNsaWVudF9zZXNzaW9uX2lkGAggASgJEh0KFWxhc3RfYXBwbGll",
            "ZF9zZXF1ZW5jZRgJIAEoAxItCgdwcm9maWxlGAogASgLMhwuc3VtcC5wcm90",
            "b2NvbC5QbGF5ZXJQcm9maWxlEjUKDWtub3duX3JlY29yZHMYCyADKAsyHi5z",
            "dW1wLnByb3RvY29sLktub3duUmVjb3JkSGFzaBIfChdtdWx0aXBsYXllcl9t",
            "b2RfdmVyc2lvbhgMIAEoCRIkChxtdWx0aXBsYXllcl9wcm90b2NvbF92ZXJz",
            "aW9uGA0gASgNEiEKGW11bHRpcGxheWVyX3Byb3RvY29sX2hhc2gYDiABKAkS",
            "JQodbXVsdGlwbGF5ZXJfYnVpbGRfZmluZ2VycHJpbnQYDyABKAkSEwoLam9p",
            "bl9pbnRlbnQYECABKA0SCwoDZXh0GGQgASgMEiQKBmN1c3RvbRhlIAEoCzIU",
            "Lmdvb2dsZS5wcm90b2J1Zi5BbnkiMgoPUGxheWVyUGxhY2VtZW50EgkKAXgY",
            "ASABKAISCQoBeRgCIAEoAhIJCgF6GAMgASgCItQGCghIZWxsb0FjaxIPCgd2",
            "ZXJzaW9uGAEgASgNEhEKCWNsaWVudF9pZBgCIAEoBRIMCgRyb29tGAMgASgJ",
            "Eg0KBWZsYWdzGAQgASgNEhIKCm1heF9yYWRpdXMYBSABKAUSFQoNaG9zdF9p",
            "ZGVudGl0eRgGIAEoCRIRCglob3N0X25hbWUYByABKAkSEgoKc2Vzc2lvbl9p",
            "ZBgIIAEoCRIXCg9yZWpvaW5fYWNjZXB0ZWQYCSABKAgSFQoNaGVhZF9zZXF1",
            "ZW5jZRgKIAEoAxIVCg1yZWpvaW5fcmVhc29uGAsgASgJEjIKDGhvc3RfcHJv",
            "ZmlsZRgMIAEoCzIcLnN1bXAucHJvdG9jb2wuUGxheWVyUHJvZmlsZRI2ChBh",
            "c3NpZ25lZF9wcm9maWxlGA0gASgLMhwuc3VtcC5wcm90b2NvbC5QbGF5ZXJQ",
            "cm9maWxlEhgKEHByb2ZpbGVfcmVxdWlyZWQYDiABKAgSHwoXcHJvZmlsZV9y",
            "ZXF1aXJlZF9yZWFzb24YDyABKAkSIwobYXNzaWduZWRfc2tpbl9hc3NldF9w",
            "cmVzZW50GBAgASgIEhAKCHJlamVjdGVkGBEgASgIEhUKDXJlamVjdF9yZWFz",
            "b24YEiABKAkSHgoWaGFzX2Fzc2lnbmVkX3BsYWNlbWVudBgTIAEoCBI5ChFh",
            "c3NpZ25lZF9wb3NpdGlvbhgUIAEoCzIeLnN1bXAucHJvdG9jb2wuUGxheWVy",
            "UGxhY2VtZW50Ej8KF2Fzc2lnbmVkX3NwYXduX3Bvc2l0aW9uGBUgASgLMh4u",
            "c3VtcC5wcm90b2NvbC5QbGF5ZXJQbGFjZW1lbnQSGgoSaGFzX2Fzc2lnbmVk",
            "X3N0YXRlGBYgASgIEh0KFWFzc2lnbmVkX2lzX2Nyb3VjaGluZxgXIAEoCBIa",
            "ChJhc3NpZ25lZF9pc19mbHlpbmcYGCABKAgSFgoOY2lyY3VpdF90aWNrZXQY",
            "GSABKAwSFgoOdGVycmFpbl90aWNrZXQYGiABKAwSDgoGa2lja2VkGBsgASgI",
            "EhMKC2tpY2tfcmVhc29uGBwgASgJEgsKA2V4dBhkIAEoDBIkCgZjdXN0b20Y",
            "ZSABKAsyFC5nb29nbGUucHJvdG9idWYuQW55InUKEFBsYXllckFwcGVhcmFu",
            "Y2USCwoDc2V4GAEgASgNEhEKCXNraW5fbmFtZRgCIAEoCRIsCgdjbG90aGVz",
            "GAMgAygLMhsuc3VtcC5wcm90b2NvbC5DbG90aGluZ1Nsb3QSEwoLc2tpbl9z",
            "aGEyNTYYBCABKAwiHgoMQ2xvdGhpbmdTbG90Eg4KBnZhbHVlcxgBIAMoBSLC",
            "AQoNUGxheWVyUHJvZmlsZRIRCgljbGllbnRfaWQYASABKAUSEAoIaWRlbnRp",
            "dHkYAiABKAkSDAoEbmFtZRgDIAEoCRIzCgphcHBlYXJhbmNlGAQgASgLMh8u",
            "c3VtcC5wcm90b2NvbC5QbGF5ZXJBcHBlYXJhbmNlEg8KB2lzX2hvc3QYBSAB",
            "KAgSFQoNaGFzX2NoYXJhY3RlchgGIAEoCBIMCgRzbG90GAcgASgNEhMKC3Jl",
            "Y29yZF9oYXNoGAggASgEIlEKDEF2YXRhclJlbW92ZRIRCgljbGllbnRfaWQY",
            "ASABKAUSEAoIaWRlbnRpdHkYAiABKAkSDgoGcmVhc29uGAMgASgJEgwKBHNs",
            "b3QYBCABKA0iagoPTG9jYWxQbGF5ZXJTbG90EgwKBHNsb3QYASABKA0SLQoH",
            "cHJvZmlsZRgCIAEoCzIcLnN1bXAucHJvdG9jb2wuUGxheWVyUHJvZmlsZRIa",
            "ChJsb2NhbF9wbGF5ZXJfaW5kZXgYAyABKAUigwEKEExvY2FsUGxheWVyU2xv",
            "dHMSDQoFY291bnQYASABKA0SLQoFc2xvdHMYAiADKAsyHi5zdW1wLnByb3Rv",
            "Y29sLkxvY2FsUGxheWVyU2xvdBILCgNleHQYZCABKAwSJAoGY3VzdG9tGGUg",
            "ASgLMhQuZ29vZ2xlLnByb3RvYnVmLkFueSI9CgxBdmF0YXJSb3N0ZXISLQoH",
            "YXZhdGFycxgBIAMoCzIcLnN1bXAucHJvdG9jb2wuUGxheWVyUHJvZmlsZSJ3",
            "Cg5JbnRlcmVzdFVwZGF0ZRIQCghjZW50ZXJfeBgBIAEoERIQCghjZW50ZXJf",
            "ehgCIAEoERIOCgZyYWRpdXMYAyABKAUSCwoDZXh0GGQgASgMEiQKBmN1c3Rv",
            "bRhlIAEoCzIULmdvb2dsZS5wcm90b2J1Zi5BbnkiSAoDQnllEg4KBnJlYXNv",
            "bhgBIAEoCRILCgNleHQYZCABKAwSJAoGY3VzdG9tGGUgASgLMhQuZ29vZ2xl",
            "LnByb3RvYnVmLkFueSJ2ChBQbGF5ZXJTcGF3bkVudHJ5EhEKCWNsaWVudF9p",
            "ZBgBIAEoBRIMCgRzbG90GAIgASgNEg4KBm9ubGluZRgDIAEoCBIJCgF4GAQg",
            "ASgCEgkKAXkYBSABKAISCQoBehgGIAEoAhIQCghpZGVudGl0eRgHIAEoCSKX",
            "AQoQUGxheWVyU3Bhd25TdGF0ZRIMCgRmdWxsGAEgASgIEhAKCHJldmlzaW9u",
            "GAIgASgNEjAKB2VudHJpZXMYAyADKAsyHy5zdW1wLnByb3RvY29sLlBsYXll",
            "clNwYXduRW50cnkSCwoDZXh0GGQgASgMEiQKBmN1c3RvbRhlIAEoCzIULmdv",
            "b2dsZS5wcm90b2J1Zi5BbnkqmRsKC01lc3NhZ2VUeXBlEhwKGE1FU1NBR0Vf",
            "VFlQRV9VTlNQRUNJRklFRBAAEgkKBUhFTExPEAESDQoJSEVMTE9fQUNLEAIS",
            "EwoPSU5URVJFU1RfVVBEQVRFEAMSFwoTQ0hVTktfRElHRVNUX1JFUE9SVBAE",
            "EhEKDUNIVU5LX1ZFUkRJQ1QQBRIQCgxDSFVOS19SRVNZTkMQBhIPCgtDRUxM",
            "X0NIQU5HRRAHEhMKD0RFQlVHX1NVQlNDUklCRRAIEg8KC0RFQlVHX1NUQVRF",
            "EAkSBwoDQllFEAoSDwoLV09STERfQkVHSU4QCxIPCgtXT1JMRF9DSFVOSxAM",
            "Eg0KCVdPUkxEX0VORBANEhEKDVdPUkxEX01JU1NJTkcQDhIPCgtNQVBfUkVR",
            "VUVTVBAPEg0KCU1BUF9TVEFURRAQEhMKD1BMQVlFUl9QT1NJVElPThAREhQK",
            "EFBMQVlFUl9QT1NJVElPTlMQEhIRCg1DTElFTlRfQ0hVTktTEBMSDAoIQ0FU",
            "Q0hfVVAQFBIRCg1WRVJJRllfQ0hVTktTEBUSEgoOQ1JFQVRVUkVfU1RBVEUQ",
            "FhIbChdDUkVBVFVSRV9SRVNZTkNfUkVRVUVTVBAXEhUKEUNFTExfRURJVF9S",
            "RVFVRVNUEBgSFAoQQ0VMTF9FRElUX1JFU1VMVBAZEg4KCldPUkxEX0lORk8Q",
            "GhISCg5QTEFZRVJfUFJPRklMRRAbEhEKDUFWQVRBUl9SRU1PVkUQHBIRCg1B",
            "VkFUQVJfUk9TVEVSEB0SEQoNUExBWUVSX0FDVElPThAeEhQKEFBMQVlFUl9F",
            "UVVJUE1FTlQQHxIUChBQTEFZRVJfSU5WRU5UT1JZECASFwoTUExBWUVSX01P",
            "VElPTl9TVEFURRAhEhMKD0VYUExPU0lPTl9FVkVOVBAiEhUKEUVYUExPU0lP",
            "Tl9SRVFVRVNUECMSFAoQRVhQTE9TSU9OX1JFU1VMVBAkEhIKDlBMQVlFUl9E",
            "QU1BR0VEECUSEAoMRU5USVRZX1NUQVRFECYSEwoPRU5USVRZX1NOQVBTSE9U",
            "ECcSHAoYUElDS0FCTEVfQUNRVUlSRV9SRVFVRVNUECgSGwoXUElDS0FCTEVf",
            "QUNRVUlSRV9SRVNVTFQQKRIZChVFTlRJVFlfUkVTWU5DX1JFUVVFU1QQKhIZ",
            "ChVQSUNLQUJMRV9EUk9QX1JFUVVFU1QQMhIYChRQSUNLQUJMRV9EUk9QX1JF",
            "U1VMVBAzEhsKF1BST0pFQ1RJTEVfRklSRV9SRVFVRVNUEDQSGgoWUFJPSkVD",
            "VElMRV9GSVJFX1JFU1VMVBA1EhUKEVdFQVBPTl9GSVJFX0VWRU5UEDYSFAoQ",
            "QlVSTl9BV0FZX0VGRkVDVBArEhUKEUJMT0NLX1VTRV9SRVFVRVNUEDwSFAoQ",
            "QkxPQ0tfVVNFX1JFU1VMVBA9EhMKD0NPTlRBSU5FUl9TVEFURRA+EhoKFkNP",
            "TlRBSU5FUl9FRElUX1JFUVVFU1QQPxIZChVDT05UQUlORVJfRURJVF9SRVNV",
            "TFQQQBIVChFQSVNUT05fTU9WRV9FVkVOVBBBEhMKD1BJU1RPTl9NT1ZFX0VO",
            "RBBCEh0KGUNBTVBGSVJFX0VYVElOR1VJU0hfRVZFTlQQQxIXChNSRU1PVEVf",
            "QUNUSU9OX1NPVU5EEEQSFgoSUElDS1VQX1NPVU5EX0VWRU5UEEUSEQoNRlVS",
            "TkFDRV9TVEFURRBGEhYKEldBVEVSX1NQTEFTSF9FVkVOVBBHEhkKFUVESVRB",
            "QkxFX0VESVRfUkVRVUVTVBBIEhgKFEVESVRBQkxFX0VESVRfUkVTVUxUEEkS",
            "EgoORURJVEFCTEVfU1RBVEUQShIVChFQTEFZRVJfU0tJTl9BU1NFVBBLEhcK",
            "E1BMQVlFUl9TS0lOX0NIQU5HRUQQTBIcChhGVVJOSVRVUkVfREVTSUdOX1JF",
            "UVVFU1QQTRIbChdGVVJOSVRVUkVfREVTSUdOX1JFU1VMVBBOEhoKFkZVUk5J",
            "VFVSRV9ERVNJR05fU1RBVEUQTxIhCh1GVVJOSVRVUkVfREVTSUdOX1NZTkNf",
            "UkVRVUVTVBBQEhsKF0ZVUk5JVFVSRV9DT05URU5UX1NUQVRFEFESHQoZRlVS",
            "TklUVVJFX0xJQlJBUllfUkVRVUVTVBB4EhwKGEZVUk5JVFVSRV9MSUJSQVJZ",
            "X1JFU1VMVBB5EhoKFkZVUk5JVFVSRV9QT0xJQ1lfU1RBVEUQehIOCgpTSUdO",
            "X1NUQVRFEHsSFQoRU0lHTl9TWU5DX1JFUVVFU1QQfBIVChFTSUdOX0VESVRf",
            "UkVRVUVTVBB9EhQKEFNJR05fRURJVF9SRVNVTFQQfhIXChNFRElUQUJMRV9J",
            "VEVNX1NUQVRFEH8SHwoaRURJVEFCTEVfSVRFTV9TWU5DX1JFUVVFU1QQgAES",
            "HwoaRURJVEFCTEVfSVRFTV9FRElUX1JFUVVFU1QQgQESHgoZRURJVEFCTEVf",
            "SVRFTV9FRElUX1JFU1VMVBCCARITCg5DSVJDVUlUX0FUVEFDSBCDARIVChBD",
            "SVJDVUlUX0FUVEFDSEVEEIQBEhIKDUNJUkNVSVRfQ0xPQ0sQhQESGgoVQ0lS",
            "Q1VJVF9FVkVOVF9SRVFVRVNUEIYBEhgKE0NJUkNVSVRfRVZFTlRfQkFUQ0gQ",
            "hwESHQoYQ0lSQ1VJVF9TTkFQU0hPVF9SRVFVRVNUEIgBEhoKFUNJUkNVSVRf",
            "U05BUFNIT1RfUEFSVBCJARIYChNDSVJDVUlUX0hBU0hfUkVQT1JUEIoBEhsK",
            "FkNJUkNVSVRfUkVQQUlSX0JBUlJJRVIQiwESGwoWQ0lSQ1VJVF9SRVBBSVJf",
            "QVBQTElFRBCMARIdChhDSVJDVUlUX09QRVJBVElPTl9SRVNVTFQQjQESFwoS",
            "Q0lSQ1VJVF9TWU5DX0JBVENIEI4BEhsKFkNJUkNVSVRfVElDS0VUX1JFUVVF",
            "U1QQjwESHAoXQ0lSQ1VJVF9USUNLRVRfUkVTUE9OU0UQkAESGwoWQ0lSQ1VJ",
            "VF9TQ09QRV9TTkFQU0hPVBCTARIcChdDSVJDVUlUX0hBU0hfQ0hFQ0tQT0lO",
            "VBCUARIXChJTSUdOX1RSSUdHRVJfRVZFTlQQlgESFQoRQ0hBVF9TRU5EX1JF",
            "UVVFU1QQUhIQCgxDSEFUX01FU1NBR0UQUxIRCg1DSEFUX1JFSkVDVEVEEFQS",
            "EAoMVk9JQ0VfUEFDS0VUEFUSDwoLVk9JQ0VfU1RBVEUQVhIQCgxWT0lDRV9S",
            "T1NURVIQVxIWChJWT0lDRV9NVVRFX1JFUVVFU1QQWBIVChFWT0lDRV9NVVRF",
            "X1JFU1VMVBBZEhEKDVZPSUNFX0NPTlRST0wQWhIZChVQTEFZRVJfU1RBVFNf",
            "U05BUFNIT1QQWxIWChJQTEFZRVJfU1RBVFNfREVMVEEQXBIYChRBTUJJRU5U",
            "X1NPVU5EU19TVEFURRBdEhYKEkxPQ0FMX1BMQVlFUl9TTE9UUxBeEhgKFFBM",
            "QVlFUl9WSVRBTFNfUkVQT1JUEF8SGAoUUExBWUVSX1ZJVEFMU19FVkVOVFMQ",
            "YBIYChRNRUxFRV9BVFRBQ0tfUkVRVUVTVBBhEhcKE01FTEVFX0FUVEFDS19S",
            "RVNVTFQQYhITCg9DT01CQVRfUk5HX1NZTkMQYxIaChZQTEFZRVJfUkVTUEFX",
            "Tl9SRVFVRVNUEGUSGQoVUExBWUVSX1JFU1BBV05fUkVTVUxUEGYSFwoTUExB",
            "WUVSX1dBS0VfUkVRVUVTVBBnEhgKFFBMQVlFUl9TTEVFUF9SRVFVRVNUEGgS",
            "FwoTUExBWUVSX1NMRUVQX1JFU1VMVBBpEh4KGlBMQVlFUl9TRUxGX0RBTUFH",
            "RV9SRVFVRVNUEGoSHQoZUExBWUVSX1NFTEZfREFNQUdFX1JFU1VMVBBrEhcK",
            "E1BMQVlFUl9QUk9GSUxFX1NZTkMQbBIYChRQTEFZRVJfRUZGRUNUX0VWRU5U",
            "UxBtEhgKFFBST0pFQ1RJTEVfSElUX0VWRU5UEG8SGQoVV09STERfQ09OVFJP",
            "TF9SRVFVRVNUEHASGAoUV09STERfQ09OVFJPTF9SRVNVTFQQcRIRCg1NT1VO",
            "VF9SRVFVRVNUEHISDwoLTU9VTlRfU1RBVEUQcxIQCgxQTEFZRVJfU1BBV04Q",
            "dBIICgRQSU5HEHUSCAoEUE9ORxB2EhgKFEJMT0NLX0RFU1RST1lfRUZGRUNU",
            "EHcSHAoXVE9QX0xBWUVSX0RJR0VTVF9SRVBPUlQQsgESHQoYVE9QX0xBWUVS",
            "X0RJR0VTVF9WRVJESUNUELMBEhcKEk1PRFVMRV9MT0dfQ09OVFJPTBC0ARIf",
            "ChpURVJSQUlOX0RJQUdOT1NUSUNfQ09OVFJPTBCXARIeChlURVJSQUlOX0RJ",
            "QUdOT1NUSUNfUkVQT1JUEJgBEh4KGVRPUF9MQVlFUl9NSVNNQVRDSF9SRVBP",
            "UlQQmQESEgoNVE9QX0xBWUVSX0ZJWBCaARIdChhDTElFTlRfUlVOVElNRV9U",
            "RUxFTUVUUlkQkQESFwoSTElWRV9NQVBfVEVMRU1FVFJZEJIBEgsKBktJQ0tF",
            "RBCVARISCg1IT1NUX1NIVVRET1dOEJsBIgQIZBBkIgQIbhBuQhtIAaoCFlN1",
            "TXVsdGlwbGF5ZXIuUHJvdG9jb2xiBnByb3RvMw=="));
      // FromGeneratedCode parses the bytes and resolves the imported Any descriptor from the
      // dependency array, which must hold every file the bytes import. It then binds the CLR
      // types. The first array lists the top-level enums, here only MessageType. The null that
      // follows means the file declares no extensions. The nested array then holds one entry per
      // top-level message, 21 in all, in the same order the messages appear in the descriptor
      // bytes. Each entry gives the class, its static Parser, and property names in field
      // declaration order. For example, Ping's single name "Nonce" is bound to the one field of
      // Ping's descriptor. The four trailing nulls per entry mean no oneofs, nested enums,
      // extensions or nested message types. Reordering or renaming entries without matching the
      // bytes makes binding fail or map fields to the wrong properties.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.AnyReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::LanriZo.Protocol.MessageType), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.BlockDestroyEffect), global::LanriZo.Protocol.BlockDestroyEffect.Parser, new[]{ "EventId", "X", "Y", "Z", "OldValue", "NewValue", "Flags" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Ping), global::LanriZo.Protocol.Ping.Parser, new[]{ "Nonce" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Pong), global::LanriZo.Protocol.Pong.Parser, new[]{ "Nonce" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Kicked), global::LanriZo.Protocol.Kicked.Parser, new[]{ "Reason", "Superseded" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.HostShutdown), global::LanriZo.Protocol.HostShutdown.Parser, new[]{ "Reason" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Envelope), global::LanriZo.Protocol.Envelope.Parser, new[]{ "ProtocolVersion", "Sequence", "Type", "Flags", "Ext", "Custom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.KnownRecordHash), global::LanriZo.Protocol.KnownRecordHash.Parser, new[]{ "RecordKey", "Hash" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Hello), global::LanriZo.Protocol.Hello.Parser, new[]{ "Kind", "Name", "ProtocolVersion", "ProtocolRevision", "Radius", "Identity", "AlreadyHasWorld", "ClientSessionId", "LastAppliedSequence", "Profile", "KnownRecords", "MultiplayerModVersion", "MultiplayerProtocolVersion", "MultiplayerProtocolHash", "MultiplayerBuildFingerprint", "JoinIntent", "Ext", "Custom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.PlayerPlacement), global::LanriZo.Protocol.PlayerPlacement.Parser, new[]{ "X", "Y", "Z" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.HelloAck), global::LanriZo.Protocol.HelloAck.Parser, new[]{ "Version", "ClientId", "Room", "Flags", "MaxRadius", "HostIdentity", "HostName", "SessionId", "RejoinAccepted", "HeadSequence", "RejoinReason", "HostProfile", "AssignedProfile", "ProfileRequired", "ProfileRequiredReason", "AssignedSkinAssetPresent", "Rejected", "RejectReason", "HasAssignedPlacement", "AssignedPosition", "AssignedSpawnPosition", "HasAssignedState", "AssignedIsCrouching", "AssignedIsFlying", "CircuitTicket", "TerrainTicket", "Kicked", "KickReason", "Ext", "Custom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.PlayerAppearance), global::LanriZo.Protocol.PlayerAppearance.Parser, new[]{ "Sex", "SkinName", "Clothes", "SkinSha256" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.ClothingSlot), global::LanriZo.Protocol.ClothingSlot.Parser, new[]{ "Values" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.PlayerProfile), global::LanriZo.Protocol.PlayerProfile.Parser, new[]{ "ClientId", "Identity", "Name", "Appearance", "IsHost", "HasCharacter", "Slot", "RecordHash" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.AvatarRemove), global::LanriZo.Protocol.AvatarRemove.Parser, new[]{ "ClientId", "Identity", "Reason", "Slot" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.LocalPlayerSlot), global::LanriZo.Protocol.LocalPlayerSlot.Parser, new[]{ "Slot", "Profile", "LocalPlayerIndex" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.LocalPlayerSlots), global::LanriZo.Protocol.LocalPlayerSlots.Parser, new[]{ "Count", "Slots", "Ext", "Custom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.AvatarRoster), global::LanriZo.Protocol.AvatarRoster.Parser, new[]{ "Avatars" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.InterestUpdate), global::LanriZo.Protocol.InterestUpdate.Parser, new[]{ "CenterX", "CenterZ", "Radius", "Ext", "Custom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Bye), global::LanriZo.Protocol.Bye.Parser, new[]{ "Reason", "Ext", "Custom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.PlayerSpawnEntry), global::LanriZo.Protocol.PlayerSpawnEntry.Parser, new[]{ "ClientId", "Slot", "Online", "X", "Y", "Z", "Identity" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.PlayerSpawnState), global::LanriZo.Protocol.PlayerSpawnState.Parser, new[]{ "Full", "Revision", "Entries", "Ext", "Custom" }, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
