/*
 * Encodes and decodes the BER records of the video and sample sockets. BERRequest and BERResponse
 * serialize by writing numbered fields into a BERRecord, which wraps them in one SEQUENCE record.
 * Deserialization goes the other way. ReadRecord splits the record into a field-number-to-bytes
 * dictionary, and ReadString and ReadInt turn the entries back into values. A missing field reads
 * as null or 0, so a partial record still deserializes. Deserialize returns false only when the
 * bytes do not form a SEQUENCE of context-specific fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Peltevel.Dormezo.OBBERIA.EC.Messages
{
    // BER messages of the video and sample sockets. Each message is one record: the SEQUENCE tag,
    // a definite length (short form under 128, long form from 128 up), then its fields, each a
    // context-specific primitive [n] holding a UTF-8 string, a big-endian integer or raw bytes.
    // A field that is null is left out.

    /// <summary>
    /// What a BER request asks for. The servers filter by one name, the device answers by the other.
    /// </summary>
    public enum BERRequestCode
    {
        /// <summary>
        /// Each alias shares its value with the name before it, so a cast from the wire matches
        /// either name.
        /// </summary>
        RequestFrame = 1,
        GetVideoFrame = RequestFrame,
        RequestSample = 2,
        GetSampleRequest = RequestSample
    }

    public enum BERMessageType
    {
        Response = 1
    }

    public class BERRequest
    {
        public string RequestId { get; set; }
        public BERRequestCode RequestCode { get; set; }

        /// <summary>
        /// Example: RequestId "ab" with code 1 writes 80 02 61 62 and then 81 04 00 00 00 01. That
        /// is 10 content bytes, so the record is 30 0A followed by them, 12 bytes in all.
        /// </summary>
        public byte[] Serialize()
        {
            BERRecord writer = new BERRecord();
            writer.Write(0, RequestId);
            writer.Write(1, (int)RequestCode);
            return writer.ToRecord();
        }

        /// <summary>
        /// Fills the request from a record; false when the bytes are no request record.
        /// </summary>
        public bool Deserialize(byte[] record)
        {
            Dictionary<int, byte[]> fields = BERRecord.ReadRecord(record);
            if (fields == null)
                return false;
            RequestId = BERRecord.ReadString(fields, 0);
            // A missing field 1 reads as 0, which is no defined request code.
            RequestCode = (BERRequestCode)BERRecord.ReadInt(fields, 1);
            return true;
        }
    }

    public class BERBiometricSample
    {
        public byte[] Data { get; set; }
        public string Format { get; set; }
    }

    public class BERReturn
    {
        public ReturnValueCode ReturnValue { get; set; }
        public FailureReasonCode FailureReason { get; set; }
    }

    public class BERResponse
    {
        public string RequestId { get; set; }
        public BERMessageType MessageType { get; set; }
        public BERBiometricSample BiometricSample { get; set; }
        public BERReturn Return { get; set; }

        public byte[] Serialize()
        {
            BERRecord writer = new BERRecord();
            writer.Write(0, RequestId);
            writer.Write(1, (int)MessageType);
            // Return value and failure reason are written together as fields 2 and 3, or left out
            // together.
            if (Return != null)
            {
                writer.Write(2, (int)Return.ReturnValue);
                writer.Write(3, (int)Return.FailureReason);
            }
            if (BiometricSample != null)
            {
                writer.Write(4, BiometricSample.Format);
                writer.Write(5, BiometricSample.Data);
            }
            return writer.ToRecord();
        }

        /// <summary>
        /// Fills the response from a record; false when the bytes are no response record.
        /// </summary>
        public bool Deserialize(byte[] record)
        {
            Dictionary<int, byte[]> fields = BERRecord.ReadRecord(record);
            if (fields == null)
                return false;
            RequestId = BERRecord.ReadString(fields, 0);
            MessageType = (BERMessageType)BERRecord.ReadInt(fields, 1);
            // Return is rebuilt only when field 2 is present. A missing field 3 then reads as 0,
            // which is None.
            if (fields.ContainsKey(2))
            {
                Return = new BERReturn
                {
                    ReturnValue = (ReturnValueCode)BERRecord.ReadInt(fields, 2),
                    FailureReason = (FailureReasonCode)BERRecord.ReadInt(fields, 3)
                };
            }
            // Either field is enough to build the sample. A missing field 5 leaves Data null, and
            // a missing field 4 leaves Format null.
            if (fields.ContainsKey(4) || fields.ContainsKey(5))
            {
                byte[] data;
                fields.TryGetValue(5, out data);
                BiometricSample = new BERBiometricSample { Format = BERRecord.ReadString(fields, 4), Data = data };
            }
            return true;
        }
    }

    /// <summary>
    /// Writes and reads the fields of one record.
    /// </summary>
    internal sealed class BERRecord
    {
        private const byte SequenceTag = 0x30;
        private const byte ContextTag = 0x80;
        /// <summary>
        /// Holds the field TLVs in the order Write is called. ToRecord wraps them without clearing
        /// them.
        /// </summary>
        private readonly MemoryStream _Content = new MemoryStream();

        public void Write(int field, string value)
        {
            if (value != null)
                Write(field, Encoding.UTF8.GetBytes(value));
        }

        public void Write(int field, int value)
        {
            // Always four octets, big-endian. For example, 300 becomes 00 00 01 2C.
            Write(field, new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
        }

        public void Write(int field, byte[] value)
        {
            // The tag is ContextTag with the field number in its low bits. ReadRecord recovers the
            // number as tag & 0x1F, so only numbers 0 to 31 read back unchanged.
            if (value != null)
                WriteTlv(_Content, (byte)(ContextTag | field), value);
        }

        public byte[] ToRecord()
        {
            MemoryStream record = new MemoryStream();
            WriteTlv(record, SequenceTag, _Content.ToArray());
            return record.ToArray();
        }

        private static void WriteTlv(MemoryStream stream, byte tag, byte[] value)
        {
            stream.WriteByte(tag);
            if (value.Length < 128)
            {
                stream.WriteByte((byte)value.Length);
            }
            else
            {
                // Long form uses the fewest length octets that hold the length. For example, 300
                // needs 2 octets, giving the length bytes 82 01 2C.
                int octets = value.Length > 0xFFFFFF ? 4 : value.Length > 0xFFFF ? 3 : value.Length > 0xFF ? 2 : 1;
                stream.WriteByte((byte)(0x80 | octets));
                for (int i = octets - 1; i >= 0; i--)
                    stream.WriteByte((byte)(value.Length >> (8 * i)));
            }
            stream.Write(value, 0, value.Length);
        }

        /// <summary>
        /// The fields of a record by number; null when it is no whole SEQUENCE record.
        /// </summary>
        public static Dictionary<int, byte[]> ReadRecord(byte[] record)
        {
            int offset = 0;
            byte tag;
            byte[] content;
            // Only the first TLV is read, and any bytes after it are ignored.
            if (record == null || !ReadTlv(record, ref offset, out tag, out content) || tag != SequenceTag)
                return null;

            Dictionary<int, byte[]> fields = new Dictionary<int, byte[]>();
            int position = 0;
            while (position < content.Length)
            {
                byte[] value;
                // Every field must carry the context-specific class bits 0x80 in its top two bits.
                // Anything else rejects the whole record.
                if (!ReadTlv(content, ref position, out tag, out value) || (tag & 0xC0) != ContextTag)
                    return null;
                // When a field number repeats, the later value replaces the earlier one.
                fields[tag & 0x1F] = value;
            }
            return fields;
        }

        public static string ReadString(Dictionary<int, byte[]> fields, int field)
        {
            byte[] value;
            return fields.TryGetValue(field, out value) ? Encoding.UTF8.GetString(value) : null;
        }

        public static int ReadInt(Dictionary<int, byte[]> fields, int field)
        {
            byte[] value;
            int result = 0;
            if (fields.TryGetValue(field, out value))
            {
                foreach (byte octet in value)
                    result = (result << 8) | octet;
            }
            return result;
        }

        private static bool ReadTlv(byte[] data, ref int offset, out byte tag, out byte[] value)
        {
            tag = 0;
            value = null;
            // A TLV needs at least its tag byte and first length byte.
            if (offset + 2 > data.Length)
                return false;
            tag = data[offset++];
            int length = data[offset++];
            if (length >= 128)
            {
                int octets = length & 0x7F;
                // The indefinite form (0x80, zero octets) and lengths of more than four octets are
                // rejected.
                if (octets == 0 || octets > 4 || offset + octets > data.Length)
                    return false;
                length = 0;
                for (int i = 0; i < octets; i++)
                    length = (length << 8) | data[offset++];
            }
            // Four length octets with the top bit set overflow to a negative int, which is
            // rejected here along with a length that runs past the data.
            if (length < 0 || offset + length > data.Length)
                return false;
            value = new byte[length];
            Buffer.BlockCopy(data, offset, value, 0, length);
            offset += length;
            return true;
        }
    }
}
