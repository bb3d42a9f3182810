/*
 * Marker destination with no data; MailboxProvider maps it to FlashStorage.
 */
namespace Mailbox
{
    class FlashStorageDestination : IStorageDestination
    {
    }
}
