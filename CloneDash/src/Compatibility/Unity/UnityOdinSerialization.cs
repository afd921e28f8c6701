/*
 * Pulls the serialized byte list and the referenced-object list out of a deserialized Unity object
 * dictionary, then walks the bytes as a flat run of entries, each starting with a one-byte code.
 * Tokenize and its local readers share one position cursor, so every skip must match its payload
 * size exactly or later codes are misread. Nesting is not tracked: callers get the tokens in
 * stream order.
 */
namespace CloneDash.Compatibility.Unity;

using System.Collections;
using System.Collections.Specialized;
using System.Text;

/// <summary>
/// Type is the raw code byte; Name and Value stay null when the code carries none or its payload is
/// skipped.
/// </summary>
public readonly record struct OdinToken(int Type, string? Name, object? Value);

/// Extracts the serialization data of an object and tokenizes the embedded Odin binary stream.
public static class UnityOdinSerialization {

	public const int NamedStartOfReferenceNode = 0x01;

	public const int UnnamedString = 0x28; // 40

	public const int NamedExternalReferenceByIndex = 0x0B; // 11

	/// <summary>
	/// Returns false when either key is missing or the byte list is empty; references falls back to
	/// an empty array when absent.
	/// </summary>
	public static bool TryGetSerializationData(OrderedDictionary data, out byte[] bytes, out IList references) {
		bytes = Array.Empty<byte>();
		references = Array.Empty<object>();

		if (data["serializationData"] is not OrderedDictionary serializationData)
			return false;

		if (serializationData["SerializedBytes"] is not IList byteList)
			return false;

		bytes = new byte[byteList.Count];
		for (int i = 0; i < byteList.Count; i++)
			bytes[i] = Convert.ToByte(byteList[i]);

		references = serializationData["ReferencedUnityObjects"] as IList ?? Array.Empty<object>();
		return bytes.Length > 0;
	}

	public static List<OdinToken> Tokenize(byte[] bytes) {
		var tokens = new List<OdinToken>();
		int position = 0;

		string ReadString() {
			// A string is a one-byte encoding flag, a 32-bit character count, then the characters;
			// for example, flag 1 with length 3 consumes 1+4+6 bytes.
			var encoding = bytes[position++]; // 0 = Latin1, otherwise Unicode (UTF16-LE)
			int length = BitConverter.ToInt32(bytes, position);
			position += 4;
			// Length is widened to long before doubling, so a huge count cannot overflow past the
			// bounds check.
			long byteCount = encoding == 0 ? length : (long)length * 2;
			if (length < 0 || byteCount > bytes.Length - position)
				throw new System.IO.InvalidDataException("String length exceeds the serialized data.");
			string value = encoding == 0
				? Encoding.Latin1.GetString(bytes, position, length)
				: Encoding.Unicode.GetString(bytes, position, length * 2);
			position += encoding == 0 ? length : length * 2;
			return value;
		}

		// Type entries are read only to keep the cursor aligned; any other entry code consumes
		// just its own byte.
		void SkipTypeEntry() {
			int entry = bytes[position++];
			if (entry == 0x2F) {
				position += 4; // id
				ReadString();  // name
			}
			else if (entry == 0x30) {
				position += 4; // id
			}
		}

		while (position < bytes.Length) {
			int code = bytes[position++];
			// Only these codes have a name string between the code byte and the payload.
			string? name = code is 0x01 or 0x03 or 0x09 or 0x0B or 0x0D or 0x0F or 0x11 or 0x13 or 0x15 or 0x17
				or 0x19 or 0x1B or 0x1D or 0x1F or 0x21 or 0x23 or 0x25 or 0x27 or 0x29 or 0x2B or 0x2D or 0x32
				? ReadString()
				: null;

			object? value = null;
			switch (code) {
				case 0x01:
				case 0x02:
					SkipTypeEntry();
					value = BitConverter.ToInt32(bytes, position);
					position += 4;
					break;
				case 0x03:
				case 0x04:
					SkipTypeEntry();
					break;
				case 0x05:
				case 0x07:
				case 0x2D:
				case 0x2E:
					break;
				case 0x06:
					value = BitConverter.ToInt64(bytes, position);
					position += 8;
					break;
				case 0x08: {
					int count = BitConverter.ToInt32(bytes, position);
					int elementSize = BitConverter.ToInt32(bytes, position + 4);
					long arrayLength = (long)count * elementSize;
					// The product is computed in long so that, for example, 1000 by 8 = 8000
					// cannot wrap before it is compared with the bytes left after the two headers.
					if (count < 0 || elementSize < 0 || arrayLength > (long)bytes.Length - position - 8)
						throw new System.IO.InvalidDataException("Primitive array length exceeds the serialized data.");
					position += 8 + (int)arrayLength;
					break;
				}
				case 0x09:
				case 0x0A:
				case 0x0B:
				case 0x0C:
				case 0x17:
				case 0x18:
				case 0x19:
				case 0x1A:
					value = BitConverter.ToInt32(bytes, position);
					position += 4;
					break;
				case 0x0D:
				case 0x0E:
				case 0x23:
				case 0x24:
				case 0x29:
				case 0x2A:
					position += 16;
					break;
				case 0x0F:
				case 0x10:
				case 0x11:
				case 0x12:
					value = bytes[position++];
					break;
				case 0x13:
				case 0x14:
				case 0x15:
				case 0x16:
					value = BitConverter.ToInt16(bytes, position);
					position += 2;
					break;
				case 0x1B:
				case 0x1C:
				case 0x1D:
				case 0x1E:
					value = BitConverter.ToInt64(bytes, position);
					position += 8;
					break;
				case 0x1F:
				case 0x20:
					value = BitConverter.ToSingle(bytes, position);
					position += 4;
					break;
				case 0x21:
				case 0x22:
					value = BitConverter.ToDouble(bytes, position);
					position += 8;
					break;
				case 0x25:
				case 0x26:
					value = (char)BitConverter.ToUInt16(bytes, position);
					position += 2;
					break;
				case 0x27:
				case 0x28:
				case 0x32:
				case 0x33:
					value = ReadString();
					break;
				case 0x2B:
				case 0x2C:
					value = bytes[position++] != 0;
					break;
				case 0x2F:
					position += 4;
					value = ReadString();
					break;
				case 0x30:
					position += 4;
					break;
				// Code 0x31 and any unrecognized code end tokenizing early, returning what was
				// read so far without adding a token.
				case 0x31:
					return tokens;
				default:
					return tokens;
			}

			tokens.Add(new OdinToken(code, name, value));
		}

		return tokens;
	}
}
