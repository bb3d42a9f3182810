/*
 * Destination carrying a file path; MailboxProvider maps it to LocalFileStorage.
 */
namespace Mailbox
{
    class LocalFileStorageDestination : IStorageDestination
    {
        public string FullFilePath { get; set; }
    }
}
