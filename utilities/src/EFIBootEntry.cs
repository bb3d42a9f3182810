using System;
using System.Text;

namespace utilities
{
    /// <summary>
    /// A UEFI boot option (Boot####).
    /// </summary>
    public class EFIBootEntry
    {
        public ushort Id { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Parses an EFI_LOAD_OPTION: UINT32 Attributes, UINT16 FilePathListLength, then the
        /// null-terminated UTF-16 description. Only the first length bytes of buffer are read.
        /// </summary>
        public static EFIBootEntry ParseBuffer(byte[] buffer, int length)
        {
            EFIBootEntry entry = new EFIBootEntry { Description = string.Empty };
            if (buffer == null)
            {
                return entry;
            }
            int end = Math.Min(length, buffer.Length);
            StringBuilder sb = new StringBuilder();
            for (int i = 6; i + 1 < end; i += 2)
            {
                char c = (char)BitConverter.ToUInt16(buffer, i);
                if (c == '\0')
                {
                    break;
                }
                sb.Append(c);
            }
            entry.Description = sb.ToString();
            return entry;
        }
    }
}
