/*
 * Builds the protobuf file descriptor for the sensor proto in a static constructor. It decodes
 * embedded serialized descriptor bytes and binds them to the generated SensorData and
 * RecordResponse classes and their property names. The Descriptor property then exposes the
 * result.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;

namespace Pb {

  /// <summary>Holder for reflection information generated from proto/sensor.proto</summary>
  public static class SensorReflection {
    #region Descriptor
    /// <summary>
    /// Assigned only in the static constructor, so callers of Descriptor always get a fully built
    /// value.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    public static pbr::FileDescriptor Descriptor => descriptor;

    /// <summary>
    /// The runtime runs this once, before the class is first used.
    /// </summary>
    static SensorReflection() {
      // The chunks are joined before decoding because Base64 must be decoded as one string.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChJQcm90by9zZW5zb3IucHJvdG8SAnBiIo4BCgpTZW5zb3JEYXRhEhUKDXNl",
            "cmlhbF9udW1iZXIYASABKAkSEwoLcXVhdGVybmlvbnMYAiADKAISEQoJdGlt",
            "ZXN0YW1wGAMgASgDEhQKDG9yZ2FuaXphdGlvbhgEIAEoCRIRCgloYW5kX3Np",
            "ZGUYBSABKAkSGAoQZmlybXdhcmVfdmVyc2lvbhgGIAEoCSIhCg5SZWNvcmRS",
            "ZXNwb25zZRIPCgdzdWNjZXNzGAEgASgIMkMKDVNlbnNvclNlcnZpY2USMgoK",
            "UmVjb3JkRGF0YRIOLnBiLlNlbnNvckRhdGEaEi5wYi5SZWNvcmRSZXNwb25z",
            "ZSgBQhZaFHNwaW5lLWRhdGEtc2VydmVyL3BiYgZwcm90bzM="));
      // The empty dependency array means the descriptor imports no other proto files. Each name
      // array maps a message's fields to its CLR properties.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData, global::System.Array.Empty<pbr::FileDescriptor>(),
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Pb.SensorData), global::Pb.SensorData.Parser, new[]{ "SerialNumber", "Quaternions", "Timestamp", "Organization", "HandSide", "FirmwareVersion" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Pb.RecordResponse), global::Pb.RecordResponse.Parser, new[]{ "Success" }, null, null, null, null)
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
