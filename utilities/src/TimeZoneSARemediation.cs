using System;

namespace utilities
{
    /// <summary>
    /// The text form in which the mailbox keeps a time zone.
    /// </summary>
    public static class TimeZoneSARemediation
    {
        /// <summary>
        /// TimeZoneInfo's serialized string; "" for no time zone.
        /// </summary>
        public static string GenSerializedString(TimeZoneInfo timeZone)
        {
            return timeZone == null ? string.Empty : timeZone.ToSerializedString();
        }

        /// <summary>
        /// The time zone of GenSerializedString's text; null for empty text.
        /// </summary>
        public static TimeZoneInfo FromSerializedString(string serialized)
        {
            return string.IsNullOrEmpty(serialized) ? null : TimeZoneInfo.FromSerializedString(serialized);
        }
    }
}
