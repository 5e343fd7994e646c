// Stand-in for the OscCore library (not served by the NuGet registry here): a small OSC 1.0 reader
// written for this project. Messages with int32 (i), float32 (f), string (s) and blob (b)
// arguments, and bundles, nested ones included.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace OscCore
{
    public abstract class OscPacket
    {
        /// <summary>Reads one datagram; throws FormatException where it is not OSC.</summary>
        public static OscPacket Read(byte[] data) => Read(data, 0, data.Length);

        static OscPacket Read(byte[] data, int start, int end)
        {
            int offset = start;
            string head = ReadString(data, ref offset, end);
            if (head == "#bundle")
            {
                var bundle = new OscBundle();
                offset += 8; // time tag: elements are read at once, in order
                while (offset < end)
                {
                    int size = ReadInt(data, ref offset, end);
                    if (size < 0 || offset + size > end) throw new FormatException("Bundle element out of range");
                    bundle.elements.Add(Read(data, offset, offset + size));
                    offset += size;
                }
                return bundle;
            }
            if (!head.StartsWith('/')) throw new FormatException("Not an OSC packet");

            var message = new OscMessage(head);
            string tags = offset < end ? ReadString(data, ref offset, end) : ",";
            if (!tags.StartsWith(',')) throw new FormatException("Missing type tags");
            foreach (char tag in tags.Substring(1))
            {
                switch (tag)
                {
                    case 'i': message.arguments.Add(ReadInt(data, ref offset, end)); break;
                    case 'f': message.arguments.Add(BitConverter.Int32BitsToSingle(ReadInt(data, ref offset, end))); break;
                    case 's': message.arguments.Add(ReadString(data, ref offset, end)); break;
                    case 'b':
                        int length = ReadInt(data, ref offset, end);
                        if (length < 0 || offset + length > end) throw new FormatException("Blob out of range");
                        message.arguments.Add(data.AsSpan(offset, length).ToArray());
                        offset += (length + 3) & ~3;
                        break;
                    default: throw new FormatException($"Unsupported type tag '{tag}'");
                }
            }
            return message;
        }

        static int ReadInt(byte[] data, ref int offset, int end)
        {
            if (offset + 4 > end) throw new FormatException("Truncated packet");
            int value = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(offset, 4));
            offset += 4;
            return value;
        }

        static string ReadString(byte[] data, ref int offset, int end)
        {
            int zero = Array.IndexOf(data, (byte)0, offset, end - offset);
            if (zero < 0) throw new FormatException("Unterminated string");
            string text = Encoding.UTF8.GetString(data, offset, zero - offset);
            offset = (zero + 4) & ~3;
            return text;
        }
    }

    public class OscMessage : OscPacket
    {
        internal readonly List<object> arguments = new List<object>();

        public OscMessage(string address) { Address = address; }

        public string Address { get; }
        public int Count => arguments.Count;

        /// <summary>int for i, float for f, string for s, byte[] for b.</summary>
        public object this[int index] => arguments[index];
    }

    public class OscBundle : OscPacket
    {
        internal readonly List<OscPacket> elements = new List<OscPacket>();

        public int Count => elements.Count;
        public OscPacket this[int index] => elements[index];
    }
}
