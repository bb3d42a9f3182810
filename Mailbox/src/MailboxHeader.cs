/*
 * Reads and writes the mailbox header, a text record of five colon-separated fields (format tag,
 * version, signature, payload length and secure number) stored in a fixed 64-byte block.
 * InitFromHeader parses a block and fills the properties, returning false at the first bad field;
 * AsByteArray writes the properties back in the same order. The format tag maps to a MailboxType
 * through a two-entry table, so only the JSON and protocol buffer tags are accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using utilities;

namespace Mailbox
{
    class MailboxHeader
    {
        private static readonly Dictionary<string/*FormatString*/, MailboxType> FormatString2Type = new Dictionary<string, MailboxType>()
        {
            {Constants.MailboxFormatString_JSON, MailboxType.Json},
            {Constants.MailboxFormatString_GoogleProtoBuffer, MailboxType.ProtoBuffer}
        };
        private string _formatString;
        private const char FieldDelimitter = ':';

        public string FormatString { get { return _formatString; } }
        public MailboxType MailboxType
        {
            get
            {
                // Throws if no format has been set yet, either by InitFromHeader or by the setter.
                return FormatString2Type[_formatString];
            }
            set
            {
                // A MailboxType with no tag in the table leaves the current format unchanged.
                foreach(var pair in FormatString2Type)
                {
                    if (value == pair.Value)
                    {
                        _formatString = pair.Key;
                        return; // Return as soon as a matching format is found.
                    }
                }
            }// set
        }
        public string VersionInfo { get; set; }
        public string Signature { get; set; }
        public int PayloadLength { get; set; }
        public int SecureNo { get; set; }

        public bool InitFromHeader(byte[] buffer)
        {
            LogWrapper.Logger.Info("MailboxHeader. InitFromHeader(). buffer.Count():" + (buffer == null ? null : buffer.Count().ToString()));
            // The buffer may be at most 64 bytes; shorter buffers are accepted.
            if (null == buffer || buffer.Count() > Constants.MaxStringLengthMailboxHeader)
            {
                LogWrapper.Logger.Error("MailboxHeader. InitFromHeader(). Invalid buffer.Count():"
                    + ((buffer == null) ? null : buffer.Count().ToString())
                    + ", is longer than " + Constants.MaxStringLengthMailboxHeader);
                return false;
            }
            // Decoded with the system default encoding, matching AsByteArray; no field may contain
            // ':' or the later fields shift, and fields beyond the fifth are ignored.
            string[] subSections = Encoding.Default.GetString(buffer).Split(FieldDelimitter);
            if (subSections == null || subSections.Count() < Constants.MailBoxHeaderSubSectionNum)
            {
                LogWrapper.Logger.Error("Mailbox header split error");
                return false;
            }
            int length;
            if (int.TryParse(subSections[Constants.MailBoxHeaderSubSectionIndex_Length], out length) == false)
            {
                LogWrapper.Logger.Error("MailboxHeader. InitFromHeader(). int.TryParse failed, length is illegal:"
                        + subSections[Constants.MailBoxHeaderSubSectionIndex_Length]);
                return false;
            }
            // PayloadLength and SecureNo are set before the format check, so a header rejected for
            // an unknown format still leaves these two updated.
            PayloadLength = length;
            int secureNo;
            if (int.TryParse(subSections[Constants.MailBoxHeaderSubSectionIndex_SecureNo], out secureNo) == false)
            {
                LogWrapper.Logger.Error("MailboxHeader. InitFromHeader(). int.TryParse failed, secureNo is illegal:"
                        + subSections[Constants.MailBoxHeaderSubSectionIndex_SecureNo]);
                return false;
            }
            SecureNo = secureNo;
            if (!FormatString2Type.ContainsKey(subSections[Constants.MailBoxHeaderSubSectionIndex_Format]))
            {
                LogWrapper.Logger.Error("MailboxHeader. InitFromHeader(). unknown format:" + subSections[Constants.MailBoxHeaderSubSectionIndex_Format]);
                return false;
            }
            _formatString = subSections[Constants.MailBoxHeaderSubSectionIndex_Format];
            VersionInfo = subSections[Constants.MailBoxHeaderSubSectionIndex_Version];
            Signature = subSections[Constants.MailBoxHeaderSubSectionIndex_Signature];
            LogWrapper.Logger.Info("MailboxHeader. InitFromHeader(). succeeded.");
            return true;
        }

        public byte[] AsByteArray()
        {
            LogWrapper.Logger.Info("MailboxHeader. AsByteArray().");
            // Always 64 bytes: e.g. "json:1:abc:100:2" fills the first 16 bytes and the other 48
            // stay zero; text longer than 64 bytes is cut, which can drop the trailing secure
            // number and make the header unreadable.
            byte[] bytes = new byte[Constants.MaxStringLengthMailboxHeader];
            StringBuilder sb = new StringBuilder();
            sb.Append(_formatString);
            sb.Append(FieldDelimitter);
            sb.Append(VersionInfo);
            sb.Append(FieldDelimitter);
            sb.Append(Signature);
            sb.Append(FieldDelimitter);
            sb.Append(PayloadLength.ToString());
            sb.Append(FieldDelimitter);
            sb.Append(SecureNo.ToString());
            byte[] byteHeader = Encoding.Default.GetBytes(sb.ToString());
            Array.Clear(bytes, 0, Constants.MaxStringLengthMailboxHeader);
            int lenOfByteHeader = byteHeader.Count(); // length as system byte
            int copyLength = (Constants.MaxStringLengthMailboxHeader > lenOfByteHeader) ? lenOfByteHeader : Constants.MaxStringLengthMailboxHeader;
            Array.Copy(byteHeader, bytes, copyLength);
            return bytes;
        }
    }
}
