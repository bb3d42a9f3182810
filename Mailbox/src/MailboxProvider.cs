/*
 * Factories that choose the storage class from the destination type and the persistence class from
 * the mailbox type; an unrecognized argument is logged as fatal and yields null, so callers must
 * check the result.
 */
using utilities;

namespace Mailbox
{
    class MailboxProvider
    {
        public static Storage CreateMailboxStorage(IStorageDestination destination)
        {
            // Matched by runtime type; a null destination matches neither branch and returns null.
            if (destination is FlashStorageDestination)
            {
                return new FlashStorage(destination as FlashStorageDestination);
            }
            else if (destination is LocalFileStorageDestination)
            {
                return new LocalFileStorage(destination as LocalFileStorageDestination);
            }
            else
            {
                LogWrapper.Logger.Fatal("StorageDestination can only be FlashStorageDestination or LocalFileStorageDestination! Instead of " + destination);
                return null;
            }
        }
        
        public static IPersistableMailbox CreatePersistableMailbox(MailboxType type)
        {
            if (type == MailboxType.Json)
            {
                return new JsonPersistableMailbox();
            }
            else if (type == MailboxType.ProtoBuffer)
            {
                return new GProtoBufferPersistableMailbox();
            }
            else
            {
                LogWrapper.Logger.Fatal("MailboxType can only be Json(" + MailboxType.Json + " or ProtoBuffer(" + MailboxType.ProtoBuffer + ")! Instead of " + type);
                return null;
            }
        }    
    }
}
