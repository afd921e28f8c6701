/*
 * Pairs a serialization format number with the raw serialized bytes.
 */
namespace CloneDash.Compatibility.MuseDash;

public class SerializationData
{
    public int SerializedFormat;
    public byte[] SerializedBytes;
}
