/*
 * Builds the protobuf file descriptor shared by the creature messages and exposes it through a
 * static property. The static constructor decodes embedded descriptor bytes and passes them to
 * FileDescriptor.FromGeneratedCode, together with the Any dependency and the CLR type map. Vec2,
 * Vec3, Quat, CreatureRecord, CreatureState and CreatureResyncRequest each read their own
 * MessageDescriptor from Descriptor.MessageTypes by a fixed index, so the first such read triggers
 * this setup.
 */
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;
using Google.Protobuf.WellKnownTypes;

namespace LanriZo.Protocol.Creature;

public static class CreatureReflection
{
	/// <summary>
	/// Assigned only in the static constructor and not written afterwards.
	/// </summary>
	private static FileDescriptor descriptor;

	/// <summary>
	/// Each message type's Descriptor property indexes into this: Vec2 uses 0 and
	/// CreatureResyncRequest uses 5.
	/// </summary>
	public static FileDescriptor Descriptor => descriptor;

	/// <summary>
	/// The runtime runs this once, before the first access to Descriptor.
	/// </summary>
	static CreatureReflection()
	{
		// The chunks are concatenated before Base64 decoding, so no chunk may be split, reordered
		// or trimmed.
		byte[] descriptorData = global::System.Convert.FromBase64String(
			string.Concat(
			"Cg5jcmVhdHVyZS5wcm90bxINc3VtcC5jcmVhdHVyZRoZZ29vZ2xlL3Byb3Rv",
			"YnVmL2FueS5wcm90byIcCgRWZWMyEgkKAXgYASABKAISCQoBeRgCIAEoAiIn",
			"CgRWZWMzEgkKAXgYASABKAISCQoBeRgCIAEoAhIJCgF6GAMgASgCIjIKBFF1",
			"YXQSCQoBeBgBIAEoAhIJCgF5GAIgASgCEgkKAXoYAyABKAISCQoBdxgEIAEo",
			"AiKIBAoOQ3JlYXR1cmVSZWNvcmQSLQoGYWN0aW9uGAEgASgOMh0uc3VtcC5j",
			"cmVhdHVyZS5DcmVhdHVyZUFjdGlvbhILCgNrZXkYAiABKAUSFQoNdGVtcGxh",
			"dGVfbmFtZRgDIAEoCRIlCghwb3NpdGlvbhgEIAEoCzITLnN1bXAuY3JlYXR1",
			"cmUuVmVjMxIlCghyb3RhdGlvbhgFIAEoCzITLnN1bXAuY3JlYXR1cmUuUXVh",
			"dBIlCgh2ZWxvY2l0eRgGIAEoCzITLnN1bXAuY3JlYXR1cmUuVmVjMxIOCgZo",
			"ZWFsdGgYByABKAISFgoOc3Bhd25fcHJvZ3Jlc3MYCCABKAISEAoIYWN0aXZp",
			"dHkYCSABKA0SFgoOc3Bhd25fZHVyYXRpb24YCiABKAISKAoLbG9va19hbmds",
			"ZXMYCyABKAsyEy5zdW1wLmNyZWF0dXJlLlZlYzISEgoKZmVlZF9vcmRlchgM",
			"IAEoCBIQCghncm91bmRlZBgNIAEoCBIRCglpc19kaWdfaW4YDiABKAgSEgoK",
			"bWF4X2RpZ19pbhgPIAEoAhIPCgdpc19iZW5kGBAgASgIEiYKCWZseV9vcmRl",
			"chgRIAEoCzITLnN1bXAuY3JlYXR1cmUuVmVjMxIVCg1oYXNfZmx5X29yZGVy",
			"GBIgASgIEhUKDXNoYXBlc2hpZnRpbmcYEyABKAgivAEKDUNyZWF0dXJlU3Rh",
			"dGUSDwoHdmVyc2lvbhgBIAEoDRITCgtzZXJ2ZXJfdGljaxgCIAEoBRINCgVm",
			"bGFncxgDIAEoDRITCgtzbmFwc2hvdF9pZBgEIAEoBRIuCgdyZWNvcmRzGAUg",
			"AygLMh0uc3VtcC5jcmVhdHVyZS5DcmVhdHVyZVJlY29yZBILCgNleHQYZCAB",
			"KAwSJAoGY3VzdG9tGGUgASgLMhQuZ29vZ2xlLnByb3RvYnVmLkFueSJaChVD",
			"cmVhdHVyZVJlc3luY1JlcXVlc3QSDgoGcmVhc29uGAEgASgJEgsKA2V4dBhk",
			"IAEoDBIkCgZjdXN0b20YZSABKAsyFC5nb29nbGUucHJvdG9idWYuQW55KmEK",
			"DkNyZWF0dXJlQWN0aW9uEhcKE0NSRUFUVVJFX0FDVElPTl9BREQQABIaChZD",
			"UkVBVFVSRV9BQ1RJT05fVVBEQVRFEAESGgoWQ1JFQVRVUkVfQUNUSU9OX1JF",
			"TU9WRRACQiRIAaoCH1N1TXVsdGlwbGF5ZXIuUHJvdG9jb2wuQ3JlYXR1cmVi",
			"BnByb3RvMw=="
		));
		// The Any descriptor is listed as a dependency because CreatureState and
		// CreatureResyncRequest have Custom fields of type Any. CreatureAction is the file's one
		// enum. The six message entries must keep the order matching the MessageTypes indexes, and
		// each name array must list properties in field order; CreatureRecord's holds 19.
		descriptor = FileDescriptor.FromGeneratedCode(descriptorData, new FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.AnyReflection.Descriptor }, new GeneratedClrTypeInfo(new global::System.Type[1] { typeof(CreatureAction) }, null, new GeneratedClrTypeInfo[6]
		{
				new GeneratedClrTypeInfo(typeof(Vec2), global::LanriZo.Protocol.Creature.Vec2.Parser, new string[2] { "X", "Y" }, null, null, null, null),
				new GeneratedClrTypeInfo(typeof(Vec3), global::LanriZo.Protocol.Creature.Vec3.Parser, new string[3] { "X", "Y", "Z" }, null, null, null, null),
				new GeneratedClrTypeInfo(typeof(Quat), global::LanriZo.Protocol.Creature.Quat.Parser, new string[4] { "X", "Y", "Z", "W" }, null, null, null, null),
				new GeneratedClrTypeInfo(typeof(CreatureRecord), global::LanriZo.Protocol.Creature.CreatureRecord.Parser, new string[19]
				{
					"Action", "Key", "TemplateName", "Position", "Rotation", "Velocity", "Health", "SpawnProgress", "Activity", "SpawnDuration",
					"LookAngles", "FeedOrder", "Grounded", "IsDigIn", "MaxDigIn", "IsBend", "FlyOrder", "HasFlyOrder", "Shapeshifting"
				}, null, null, null, null),
				new GeneratedClrTypeInfo(typeof(CreatureState), global::LanriZo.Protocol.Creature.CreatureState.Parser, new string[7] { "Version", "ServerTick", "Flags", "SnapshotId", "Records", "Ext", "Custom" }, null, null, null, null),
				new GeneratedClrTypeInfo(typeof(CreatureResyncRequest), global::LanriZo.Protocol.Creature.CreatureResyncRequest.Parser, new string[3] { "Reason", "Ext", "Custom" }, null, null, null, null)
		}));
	}
}
