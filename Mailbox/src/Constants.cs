/*
 * Central limits for the mailbox: the flush period, the format tags written into the header,
 * maximum counts of settings entries, and maximum string lengths that the IsValid methods check.
 * The header constants give the size and field order of the colon-separated header that
 * MailboxHeader reads and writes.
 */
using System;
using System.Linq;

namespace Mailbox
{
    public class Constants
    {
        /// <summary>
        /// 1800 * 1000 = 1,800,000 milliseconds.
        /// </summary>
        public const int MAILBOX_FLUSH_INTERVAL_MS = 1800 * 1000; // Mailbox flush period: 30 minutes. 

        // FormatString
        public const string MailboxFormatString_JSON = "json";
        public const string MailboxFormatString_GoogleProtoBuffer = "gpb";

        // Size
        public const int MaxCountUsers = 12;
        public const int MaxCountIPv4Settings = 2;
        public const int MaxCountIPv6Settings = 2;
        public const int MaxCountDns = 4;
        public const int MaxCountWifiSettings = 12;
        public const int MaxCountDDVAlertCodes = 5;
        public const int MaxCountSOSReasonCodes = 5;
        public const int MaxCountMiscFlags = 14;

        // Settings string max and min length
        public static readonly int MaxStringLengthDisplayName = System.Math.Max(MaxStringLengthUserName, MaxStringLengthMSAUserID);
        public const int MaxStringLengthDDVAlertCode = 18;
        public const int MaxStringLengthHostName = 255;
        public const int MaxStringLengthUserSID = 68;
        /// <summary>
        /// A user hash code is bounded to 32 through 128 characters.
        /// </summary>
        public const int MaxStringLengthUserHashCode = 128;
        public const int MinStringLengthUserHashCode = 32;
        public const int MaxStringLengthUserName = 64;
        public const int MaxStringLengthUserPassword = 128;
        public const int MaxStringLengthEmail = 254; // See https://en.wikipedia.org/wiki/Email_address#cite_note-49 for details.
        public const int MaxStringLengthMSAUserID = 32;
        public const int MaxStringLengthWIFISSID = 32;
        public const int MaxStringLengthWIFIPassword = 64;
        public const int MaxStringLengthWIFIUserName = 64;
        public const int MaxStringLengthMyAccountRefreshToken = 256;
        public const int MaxStringLengthUserActivityLogPath = 64;
        public const int MaxStringLengthURLWebPortal = 128;        
        public const int MaxStringLengthChatContinuityToken = 64;
        public const int MaxStringLengthURLChatSpec = 128;
        /// <summary>
        /// A serialized header is exactly this many bytes; MailboxHeader.AsByteArray truncates
        /// longer text and pads shorter text with zero bytes.
        /// </summary>
        public const int MaxStringLengthMailboxHeader = 64;
        /// <summary>
        /// Header fields in order: format, version, signature, payload length, secure number;
        /// InitFromHeader needs at least these five.
        /// </summary>
        public const int MailBoxHeaderSubSectionNum = 5;
        public const int MailBoxHeaderSubSectionIndex_Format = 0;
        public const int MailBoxHeaderSubSectionIndex_Version = 1;
        public const int MailBoxHeaderSubSectionIndex_Signature = 2;
        public const int MailBoxHeaderSubSectionIndex_Length = 3;
        public const int MailBoxHeaderSubSectionIndex_SecureNo = 4;

        // Proxy
        public const int MaxStringLengthProxyServer = 128;
        public const int MaxStringLengthProxyLoginName = 32;
        public const int MaxStringLengthProxyLoginPasswd = 64;
        /// <summary>
        /// Highest TCP port number, the upper bound in ProxyConfiguration.IsValid.
        /// </summary>
        public const int MaxProxyPortNum = 65535;

        public const int MaxDiagsLogNumLen = 10;
    }
}
