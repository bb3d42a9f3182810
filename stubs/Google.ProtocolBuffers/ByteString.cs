// Stands in for Google.ProtocolBuffers (protobuf-csharp-port 2.x), which the package registry does not
// serve: only the runtime type the mailbox code names. The message classes (Mailbox/src/
// MailboxProtobuf.cs) hand their wire encoding to the Google.Protobuf package this project references.
using System;

namespace Google.ProtocolBuffers
{
    /// <summary>
    /// Immutable bytes of a protobuf bytes field.
    /// </summary>
    public sealed class ByteString
    {
        private readonly byte[] bytes;

        private ByteString(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public int Length
        {
            get { return bytes.Length; }
        }

        public static ByteString CopyFrom(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException("bytes");
            }
            return new ByteString((byte[])bytes.Clone());
        }

        public byte[] ToByteArray()
        {
            return (byte[])bytes.Clone();
        }
    }
}
