#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc=global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace LanriZo.Protocol.Circuit {

  /// <summary>Holder for reflection information of the circuit protocol.</summary>
  public static class CircuitReflection {

    #region Descriptor
    /// <summary>File descriptor for the circuit protocol.</summary>
    public static pbr::FileDescriptor Descriptor {
      // The getter only returns the cached field. Touching any static member of the class first
      // runs the static constructor, so a caller never sees the field before it has been assigned.
      // If that constructor threw, every later read fails with TypeInitializationException rather
      // than returning null, because the runtime does not retry a failed type initializer.
      get { return descriptor; }
    }
    /// <summary>
    /// The static constructor assigns this field once and nothing else writes it. The descriptor
    /// tree it holds is then reused by every message class that reads CircuitReflection.Descriptor.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime runs this constructor at most once and holds other threads back until it
    /// finishes. Concurrent first reads of Descriptor therefore all get the same instance, and the
    /// bytes are never parsed twice. All the work sits here so that it is paid only on first use of
    /// the protocol's reflection data.
    /// </summary>
    static CircuitReflection() {
      // The fragments are joined before decoding. Base64 decodes in four-character groups, and
      // each fragment here is sixty characters, a multiple of four, but only the joined text is
      // treated as a unit. If the text were not valid Base64, Convert.FromBase64String would throw
      // FormatException, and that would surface as a type initialization failure on every access
      // to Descriptor.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Cg1jaXJjdWl0LnByb3RvEgxzdW1wLmNpcmN1aXQaGWdvb2dsZS9wcm90b2J1",
            "Zi9hbnkucHJvdG8iwAIKDENpcmN1aXRDbG9jaxINCgVlcG9jaBgBIAEoDRIZ",
            "ChFob3N0X2NpcmN1aXRfc3RlcBgCIAEoBRIlCh1sYXN0X2NvbW1pdHRlZF9l",
            "dmVudF9zZXF1ZW5jZRgDIAEoBRIYChB0ZXJyYWluX3NlcXVlbmNlGAQgASgD",
            "Eh8KF3RvdGFsX2VsYXBzZWRfZ2FtZV90aW1lGAUgASgBEhoKEnRpbWVfb2Zf",
            "ZGF5X29mZnNldBgGIAEoARIbChN0aW1lbGluZV9nZW5lcmF0aW9uGAcgASgF",
            "Eg4KBnBhdXNlZBgIIAEoCBITCgtyYW5kb21fc2VlZBgJIAEoDRITCgthY2Nl",
            "bGVyYXRlZBgKIAEoCBILCgNleHQYZCABKAwSJAoGY3VzdG9tGGUgASgLMhQu",
            "Z29vZ2xlLnByb3RvYnVmLkFueSKFAwoTQ2lyY3VpdEV2ZW50UmVxdWVzdBIS",
            "CgpyZXF1ZXN0X2lkGAEgASgEEhsKE2NsaWVudF9jaXJjdWl0X3N0ZXAYAiAB",
            "KAUSCQoBeBgDIAEoERIJCgF5GAQgASgFEgkKAXoYBSABKBESFQoNbW91bnRp",
            "bmdfZmFjZRgGIAEoDRIxCglvcGVyYXRpb24YByABKA4yHi5zdW1wLmNpcmN1",
            "aXQuQ2lyY3VpdE9wZXJhdGlvbhINCgV2YWx1ZRgIIAEoDRINCgVyYXlfeBgJ",
            "IAEoAhINCgVyYXlfeRgKIAEoAhINCgVyYXlfehgLIAEoAhITCgtkaXJlY3Rp",
            "b25feBgMIAEoAhITCgtkaXJlY3Rpb25feRgNIAEoAhITCgtkaXJlY3Rpb25f",
            "ehgOIAEoAhINCgVyZWFjaBgPIAEoAhIVCg1yb3VuZF90cmlwX21zGBAgASgF",
            "EgsKA2V4dBhkIAEoDBIkCgZjdXN0b20YZSABKAsyFC5nb29nbGUucHJvdG9i",
            "dWYuQW55IpsDCgxDaXJjdWl0RXZlbnQSGgoSb3BlcmF0aW9uX3NlcXVlbmNl",
            "GAEgASgNEhkKEWhvc3RfY2lyY3VpdF9zdGVwGAIgASgFEgkKAXgYAyABKBES",
            "CQoBeRgEIAEoBRIJCgF6GAUgASgREhUKDW1vdW50aW5nX2ZhY2UYBiABKA0S",
            "MQoJb3BlcmF0aW9uGAcgASgOMh4uc3VtcC5jaXJjdWl0LkNpcmN1aXRPcGVy",
            "YXRpb24SDQoFdmFsdWUYCCABKA0SIQoZcmVxdWlyZWRfdGVycmFpbl9zZXF1",
            "ZW5jZRgJIAEoAxIkChxyZXF1aXJlZF90b3BvbG9neV9nZW5lcmF0aW9uGAog",
            "ASgDEhgKEG9yaWdpbl9jbGllbnRfaWQYCyABKA0SEgoKcmVxdWVzdF9pZBgM",
            "IAEoBBIbChN0aW1lbGluZV9nZW5lcmF0aW9uGA0gASgFEhEKCWNvbW1pdHRl",
            "ZBgOIAEoCBIRCgljYW5jZWxsZWQYDyABKAgSIAoYY29tbWl0dGVkX2V2ZW50",
            "X3NlcXVlbmNlGBAgASgNIr4BChFDaXJjdWl0RXZlbnRCYXRjaBINCgVlcG9j",
            "aBgBIAEoDRIZChFob3N0X2NpcmN1aXRfc3RlcBgCIAEoBRIgChhmaXJzdF9v",
            "cGVyYXRpb25fc2VxdWVuY2UYAyABKA0SKgoGZXZlbnRzGAQgAygLMhouc3Vt",
            "cC5jaXJjdWl0LkNpcmN1aXRFdmVudBILCgNleHQYZCABKAwSJAoGY3VzdG9t",
            "GGUgASgLMhQuZ29vZ2xlLnByb3RvYnVmLkFueSJJChdDaXJjdWl0U2NoZWR1",
            "bGVkVm9sdGFnZRIXCg9yZW1haW5pbmdfc3RlcHMYASABKA0SFQoNdm9sdGFn",
            "ZV9sZXZlbBgCIAEoESKrAwoTQ2lyY3VpdEVsZW1lbnRTdGF0ZRIJCgF4GAEg",
            "ASgREgkKAXkYAiABKAUSCQoBehgDIAEoERIVCg1tb3VudGluZ19mYWNlGAQg",
            "ASgNEhQKDGVsZW1lbnRfdHlwZRgFIAEoDRIVCg12b2x0YWdlX2xldmVsGAYg",
            "ASgREg0KBWZsYWdzGAcgASgNEh8KF2F1eGlsaWFyeV92b2x0YWdlX2xldmVs",
            "GAggASgREhUKDXJ1bnRpbWVfc3RhdGUYCSABKBISFwoPYXV4aWxpYXJ5X3N0",
            "YXRlGAogASgSEh0KFW5leHRfc2ltdWxhdGlvbl9zdGVwcxgLIAEoDRJBChJz",
            "Y2hlZHVsZWRfdm9sdGFnZXMYDCADKAsyJS5zdW1wLmNpcmN1aXQuQ2lyY3Vp",
            "dFNjaGVkdWxlZFZvbHRhZ2USHQoVb3V0cHV0X3ZvbHRhZ2VfbGV2ZWxzGA0g",
            "AygREhQKDGJ1dHRvbl9waGFzZRgOIAEoDRIeChZidXR0b25fcmVtYWluaW5n",
            "X3N0ZXBzGA8gASgNEhgKEHJlbGF0ZWRfc2VxdWVuY2UYECABKA0i4AEKFkNp",
            "cmN1aXRTbmFwc2hvdFJlcXVlc3QSDQoFZXBvY2gYASABKA0SEgoKcmVxdWVz",
            "dF9pZBgCIAEoBBItCgZjaHVua3MYAyADKAsyHS5zdW1wLmNpcmN1aXQuQ2ly",
            "Y3VpdENodW5rS2V5EhUKDXJlcGxhY2Vfc2NvcGUYBCABKAgSEwoLc2NvcGVf",
            "cXVlcnkYBSABKAgSFQoNaGFzaF9taXNtYXRjaBgGIAEoCBILCgNleHQYZCAB",
            "KAwSJAoGY3VzdG9tGGUgASgLMhQuZ29vZ2xlLnByb3RvYnVmLkFueSLJAwoT",
            "Q2lyY3VpdFNuYXBzaG90UGFydBINCgVlcG9jaBgBIAEoDRITCgtzbmFwc2hv",
            "dF9pZBgCIAEoBBIZChFob3N0X2NpcmN1aXRfc3RlcBgDIAEoBRIPCgdjaHVu",
            "a194GAQgASgREg8KB2NodW5rX3oYBSABKBESEgoKcGFydF9pbmRleBgGIAEo",
            "DRISCgpwYXJ0X2NvdW50GAcgASgNEgwKBGZ1bGwYCCABKAgSMwoIZWxlbWVu",
            "dHMYCSADKAsyIS5zdW1wLmNpcmN1aXQuQ2lyY3VpdEVsZW1lbnRTdGF0ZRIh",
            "ChlyZXF1aXJlZF90ZXJyYWluX3NlcXVlbmNlGAogASgDEiUKHWxhc3RfY29t",
            "bWl0dGVkX2V2ZW50X3NlcXVlbmNlGAsgASgFEhsKE3RpbWVsaW5lX2dlbmVy",
            "YXRpb24YDCABKAUSJAoccmVxdWlyZWRfdG9wb2xvZ3lfZ2VuZXJhdGlvbhgN",
            "IAEoAxImCh5jaHVua19jb21taXR0ZWRfZXZlbnRfc2VxdWVuY2UYDiABKA0S",
            "CwoDZXh0GGQgASgMEiQKBmN1c3RvbRhlIAEoCzIULmdvb2dsZS5wcm90b2J1",
            "Zi5BbnkioQEKEENpcmN1aXRDaHVua0hhc2gSDwoHY2h1bmtfeBgBIAEoERIP",
            "CgdjaHVua196GAIgASgREgwKBGhhc2gYAyABKA0SGwoTdG9wb2xvZ3lfZ2Vu",
            "ZXJhdGlvbhgEIAEoAxIYChB0ZXJyYWluX3NlcXVlbmNlGAUgASgDEiYKHmNo",
            "dW5rX2NvbW1pdHRlZF9ldmVudF9zZXF1ZW5jZRgGIAEoDSL+AQoRQ2lyY3Vp",
            "dEhhc2hSZXBvcnQSDQoFZXBvY2gYASABKA0SGQoRaG9zdF9jaXJjdWl0X3N0",
            "ZXAYAiABKAUSGAoQdGVycmFpbl9zZXF1ZW5jZRgDIAEoAxIuCgZjaHVua3MY",
            "BCADKAsyHi5zdW1wLmNpcmN1aXQuQ2lyY3VpdENodW5rSGFzaBIlCh1sYXN0",
            "X2NvbW1pdHRlZF9ldmVudF9zZXF1ZW5jZRgFIAEoBRIbChN0aW1lbGluZV9n",
            "ZW5lcmF0aW9uGAYgASgFEgsKA2V4dBhkIAEoDBIkCgZjdXN0b20YZSABKAsy",
            "FC5nb29nbGUucHJvdG9idWYuQW55Io4BChVDaXJjdWl0SGFzaENoZWNrcG9p",
            "bnQSDQoFZXBvY2gYASABKA0SGQoRaG9zdF9jaXJjdWl0X3N0ZXAYAiABKAUS",
            "GwoTdGltZWxpbmVfZ2VuZXJhdGlvbhgDIAEoBRIuCgZjaHVua3MYBCADKAsy",
            "Hi5zdW1wLmNpcmN1aXQuQ2lyY3VpdENodW5rSGFzaCKbAQoUQ2lyY3VpdFJl",
            "cGFpckJhcnJpZXISDQoFZXBvY2gYASABKA0SEwoLc25hcHNob3RfaWQYAiAB",
            "KAQSGQoRaG9zdF9jaXJjdWl0X3N0ZXAYAyABKAUSDwoHY2h1bmtfeBgEIAEo",
            "ERIPCgdjaHVua196GAUgASgREhIKCnBhcnRfY291bnQYBiABKA0SDgoGcmVh",
            "c29uGAcgASgJIrACChRDaXJjdWl0UmVwYWlyQXBwbGllZBINCgVlcG9jaBgB",
            "IAEoDRITCgtzbmFwc2hvdF9pZBgCIAEoBBIPCgdjaHVua194GAMgASgREg8K",
            "B2NodW5rX3oYBCABKBESEgoKc3RhdGVfaGFzaBgFIAEoDRIYChB0ZXJyYWlu",
            "X3NlcXVlbmNlGAYgASgDEiUKHWxhc3RfY29tbWl0dGVkX2V2ZW50X3NlcXVl",
            "bmNlGAcgASgFEhsKE3RpbWVsaW5lX2dlbmVyYXRpb24YCCABKAUSGwoTdG9w",
            "b2xvZ3lfZ2VuZXJhdGlvbhgJIAEoAxIbChNjbGllbnRfY2lyY3VpdF9zdGVw",
            "GAogASgFEiYKHmNodW5rX2NvbW1pdHRlZF9ldmVudF9zZXF1ZW5jZRgLIAEo",
            "DSLHAgoWQ2lyY3VpdE9wZXJhdGlvblJlc3VsdBISCgpyZXF1ZXN0X2lkGAEg",
            "ASgEEhAKCGFjY2VwdGVkGAIgASgIEg4KBnJlYXNvbhgDIAEoCRIaChJvcGVy",
            "YXRpb25fc2VxdWVuY2UYBCABKA0SGQoRaG9zdF9jaXJjdWl0X3N0ZXAYBSAB",
            "KAUSCQoBeBgGIAEoERIJCgF5GAcgASgFEgkKAXoYCCABKBESEgoKY2VsbF92",
            "YWx1ZRgJIAEoDRINCgVlcG9jaBgKIAEoDRIhChlyZXF1aXJlZF90ZXJyYWlu",
            "X3NlcXVlbmNlGAsgASgDEhsKE3RpbWVsaW5lX2dlbmVyYXRpb24YDCABKAUS",
            "FgoOaGFzX2NlbGxfdmFsdWUYDSABKAgSJAoccmVxdWlyZWRfdG9wb2xvZ3lf",
            "Z2VuZXJhdGlvbhgOIAEoAyInCg9DaXJjdWl0Q2h1bmtLZXkSCQoBeBgBIAEo",
            "ERIJCgF6GAIgASgRIsMBChRDaXJjdWl0U2NvcGVTbmFwc2hvdBINCgVlcG9j",
            "aBgBIAEoDRISCgpyZXF1ZXN0X2lkGAIgASgEEi0KBmNodW5rcxgDIAMoCzId",
            "LnN1bXAuY2lyY3VpdC5DaXJjdWl0Q2h1bmtLZXkSNgoKdG9wb2xvZ2llcxgE",
            "IAMoCzIiLnN1bXAuY2lyY3VpdC5DaXJjdWl0Q2h1bmtUb3BvbG9neRIhChly",
            "ZXF1aXJlZF90ZXJyYWluX3NlcXVlbmNlGAUgASgDIoUBChRDaXJjdWl0Q2h1",
            "bmtUb3BvbG9neRIqCgNrZXkYASABKAsyHS5zdW1wLmNpcmN1aXQuQ2lyY3Vp",
            "dENodW5rS2V5EhIKCmdlbmVyYXRpb24YAiABKAMSGAoQdGVycmFpbl9zZXF1",
            "ZW5jZRgDIAEoAxITCgtoYXNfY2lyY3VpdBgEIAEoCCI3Cg5DaXJjdWl0UGF5",
            "bG9hZBIUCgxtZXNzYWdlX3R5cGUYASABKA0SDwoHcGF5bG9hZBgCIAEoDCJs",
            "ChBDaXJjdWl0U3luY0JhdGNoEg0KBWVwb2NoGAEgASgNEhkKEWhvc3RfY2ly",
            "Y3VpdF9zdGVwGAIgASgFEi4KCHBheWxvYWRzGAMgAygLMhwuc3VtcC5jaXJj",
            "dWl0LkNpcmN1aXRQYXlsb2FkKr0BChBDaXJjdWl0T3BlcmF0aW9uEiEKHUNJ",
            "UkNVSVRfT1BFUkFUSU9OX1VOU1BFQ0lGSUVEEAASIgoeQ0lSQ1VJVF9PUEVS",
            "QVRJT05fQlVUVE9OX1BSRVNTEAESHAoYQ0lSQ1VJVF9PUEVSQVRJT05fU1dJ",
            "VENIEAISHAoYQ0lSQ1VJVF9PUEVSQVRJT05fUk9UQVRFEAMSJgoiQ0lSQ1VJ",
            "VF9PUEVSQVRJT05fRlVSTklUVVJFX1NXSVRDSBAEQiNIAaoCHlN1TXVsdGlw",
            "bGF5ZXIuUHJvdG9jb2wuQ2lyY3VpdGIGcHJvdG8z"));
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.AnyReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::LanriZo.Protocol.Circuit.CircuitOperation), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Circuit.CircuitClock), global::LanriZo.Protocol.Circuit.CircuitClock.Parser, new[]{ "Epoch", "HostCircuitStep", "LastCommittedEventSequence", "TerrainSequence", "TotalElapsedGameTime", "TimeOfDayOffset", "TimelineGeneration", "Paused", "RandomSeed", "Accelerated", "Ext", "Custom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Circuit.CircuitEventRequest), global::LanriZo.Protocol.Circuit.CircuitEventRequest.Parser, new[]{ "RequestId", "ClientCircuitStep", "X", "Y", "Z", "MountingFace", "Operation", "Value", "RayX", "RayY", "RayZ", "DirectionX", "DirectionY", "DirectionZ", "Reach", "RoundTripMs", "Ext", "Custom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Circuit.CircuitEvent), global::LanriZo.Protocol.Circuit.CircuitEvent.Parser, new[]{ "OperationSequence", "HostCircuitStep", "X", "Y", "Z", "MountingFace", "Operation", "Value", "RequiredTerrainSequence", "RequiredTopologyGeneration", "OriginClientId", "RequestId", "TimelineGeneration", "Committed", "Cancelled", "CommittedEventSequence" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Circuit.CircuitEventBatch), global::LanriZo.Protocol.Circuit.CircuitEventBatch.Parser, new[]{ "Epoch", "HostCircuitStep", "FirstOperationSequence", "Events", "Ext", "Custom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Circuit.CircuitScheduledVoltage), global::LanriZo.Protocol.Circuit.CircuitScheduledVoltage.Parser, new[]{ "RemainingSteps", "VoltageLevel" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Circuit.CircuitElementState), global::LanriZo.Protocol.Circuit.CircuitElementState.Parser, new[]{ "X", "Y", "Z", "MountingFace", "ElementType", "VoltageLevel", "Flags", "AuxiliaryVoltageLevel", "RuntimeState", "AuxiliaryState", "NextSimulationSteps", "ScheduledVoltages", "OutputVoltageLevels", "ButtonPhase", "ButtonRemainingSteps", "RelatedSequence" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Circuit.CircuitSnapshotRequest), global::LanriZo.Protocol.Circuit.CircuitSnapshotRequest.Parser, new[]{ "Epoch", "RequestId", "Chunks", "ReplaceScope", "ScopeQuery", "HashMismatch", "Ext", "Custom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Circuit.CircuitSnapshotPart), global::LanriZo.Protocol.Circuit.CircuitSnapshotPart.Parser, new[]{ "Epoch", "SnapshotId", "HostCircuitStep", "ChunkX", "ChunkZ", "PartIndex", "PartCount", "Full", "Elements", "RequiredTerrainSequence", "LastCommittedEventSequence", "TimelineGeneration", "RequiredTopologyGeneration", "ChunkCommittedEventSequence", "Ext", "Custom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Circuit.CircuitChunkHash), global::LanriZo.Protocol.Circuit.CircuitChunkHash.Parser, new[]{ "ChunkX", "ChunkZ", "Hash", "TopologyGeneration", "TerrainSequence", "ChunkCommittedEventSequence" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Circuit.CircuitHashReport), global::LanriZo.Protocol.Circuit.CircuitHashReport.Parser, new[]{ "Epoch", "HostCircuitStep", "TerrainSequence", "Chunks", "LastCommittedEventSequence", "TimelineGeneration", "Ext", "Custom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Circuit.CircuitHashCheckpoint), global::LanriZo.Protocol.Circuit.CircuitHashCheckpoint.Parser, new[]{ "Epoch", "HostCircuitStep", "TimelineGeneration", "Chunks" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Circuit.CircuitRepairBarrier), global::LanriZo.Protocol.Circuit.CircuitRepairBarrier.Parser, new[]{ "Epoch", "SnapshotId", "HostCircuitStep", "ChunkX", "ChunkZ", "PartCount", "Reason" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Circuit.CircuitRepairApplied), global::LanriZo.Protocol.Circuit.CircuitRepairApplied.Parser, new[]{ "Epoch", "SnapshotId", "ChunkX", "ChunkZ", "StateHash", "TerrainSequence", "LastCommittedEventSequence", "TimelineGeneration", "TopologyGeneration", "ClientCircuitStep", "ChunkCommittedEventSequence" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Circuit.CircuitOperationResult), global::LanriZo.Protocol.Circuit.CircuitOperationResult.Parser, new[]{ "RequestId", "Accepted", "Reason", "OperationSequence", "HostCircuitStep", "X", "Y", "Z", "CellValue", "Epoch", "RequiredTerrainSequence", "TimelineGeneration", "HasCellValue", "RequiredTopologyGeneration" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Circuit.CircuitChunkKey), global::LanriZo.Protocol.Circuit.CircuitChunkKey.Parser, new[]{ "X", "Z" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Circuit.CircuitScopeSnapshot), global::LanriZo.Protocol.Circuit.CircuitScopeSnapshot.Parser, new[]{ "Epoch", "RequestId", "Chunks", "Topologies", "RequiredTerrainSequence" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Circuit.CircuitChunkTopology), global::LanriZo.Protocol.Circuit.CircuitChunkTopology.Parser, new[]{ "Key", "Generation", "TerrainSequence", "HasCircuit" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Circuit.CircuitPayload), global::LanriZo.Protocol.Circuit.CircuitPayload.Parser, new[]{ "MessageType", "Payload" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LanriZo.Protocol.Circuit.CircuitSyncBatch), global::LanriZo.Protocol.Circuit.CircuitSyncBatch.Parser, new[]{ "Epoch", "HostCircuitStep", "Payloads" }, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
