/*
 * Stores the mailbox in device flash through the DiagDriverBridge singleton, plugging reads,
 * size-checked writes and resets into the Storage base class. Reads return the whole flash mailbox
 * as bytes, writes are refused when larger than the size the driver reports, and a reset first
 * checks the current contents with the base class's CanWrite unless forced.
 */
using System;
using System.Linq;
using System.Text;

using utilities;

namespace Mailbox
{
    internal class FlashStorage : Storage
    {
        private FlashStorageDestination _dest;

        public FlashStorage(FlashStorageDestination dest)
        {
            LogWrapper.Logger.Info("FlashStorage. constructor(). dest:" + dest);
            _dest = dest;
        }

        /// <summary>
        /// May return null when the driver returns nothing; the log then shows an empty count.
        /// </summary>
        protected override byte[] GetBytes()
        {
            LogWrapper.Logger.Info("FlashStorage.GetBytes().");
            byte[] buffer = DiagDriverBridge.Instance.ReadMailboxFromFlash();
            LogWrapper.Logger.Info("FlashStorage.GetBytes() returned. bytes.Count():" + (buffer == null ? null : buffer.Count().ToString()));
            return buffer;
        }

        protected override Results SaveTo(byte[] bytes)
        {
            LogWrapper.Logger.Info(" FlashStorage.SaveTo(). enter bytes len:" + (bytes == null ? "null" : bytes.Length.ToString()));
            if (null == bytes)
            {
                LogWrapper.Logger.Error(" FlashStorage.SaveTo(). input bytes is null!");
                return Results.BadParameter;
            }
            else
            {
                DiagDriverBridge diags = DiagDriverBridge.Instance;
                bool isSuccessful;
                int sizeInFlash;
                // The capacity is queried on every save, and a failed query aborts the write with
                // Failure.
                isSuccessful = diags.GetMailboxSize(out sizeInFlash);
                if (false == isSuccessful)
                {
                    return Results.Failure;
                }
                else if (bytes.Length > sizeInFlash)
                {
                    // Payloads larger than the reported capacity are refused, e.g. 5000 bytes
                    // against 4096 gives Overflow; a payload of exactly the capacity is written.
                    LogWrapper.Logger.Warn("FlashStorage.SaveTo() size overflowed! Data:" + bytes.Length + ", Limit:" + sizeInFlash);
                    return Results.Overflow;
                }
                else
                {
                    isSuccessful = diags.TryDumpMailboxToFlash(bytes);
                    Results result = isSuccessful ? Results.Success : Results.Failure;
                    LogWrapper.Logger.Info("FlashStorage.SaveTo() dump result " + isSuccessful);
                    return result;
                }
            }
        }

        /// <summary>
        /// Reset flash mailbox. 
        /// NOTE: Don't change the behavior of forceReset parameter
        /// </summary>
        /// <param name="forceReset">True to reset FW Mailbox even the data inside is corrupted, wrong version etc.</param>
        public override Results Reset(bool forceReset = false)
        {
            LogWrapper.Logger.Info("FlashStorage.Reset(): forceReset=" + forceReset);
            // A forced reset skips the content check entirely.
            bool isAccessible = forceReset;
            if (!isAccessible)
            {
                isAccessible = true;
                byte[] bytes = GetBytes();
                try
                {
                    // Only an InvalidSecureNoException from CanWrite blocks the reset, turning it
                    // into AccessDenied.
                    CanWrite(bytes);
                }
                catch (InvalidSecureNoException exp)
                {
                    LogWrapper.Logger.Error("FlashStorage SecureNo check failed. Exception:" + exp);
                    isAccessible = false;
                }
                catch (Exception exp)
                {
                    // Any other exception is only logged, and the reset still goes ahead.
                    LogWrapper.Logger.Error("Unknown. Exception:" + exp);
                }
            }
            Results result;
            if (isAccessible)
            {
                bool isSuccessful = DiagDriverBridge.Instance.ResetFlashMailbox();
                result = isSuccessful ? Results.Success : Results.Failure;
                LogWrapper.Logger.Info("FlashStorage.Reset() ResetFlashMailbox: isSuccessful=" + isSuccessful);
            }
            else
            {
                result = Results.AccessDenied;
            }
            return result;
        }

        /// <summary>
        /// Return true if you can continue operate the file.
        /// </summary>
        private bool IsAccessible()
        {
            LogWrapper.Logger.Fatal("This function hadn't been realized really. Should compare access numbers that will be added by Jordan later!");
            // Returns true in every case.
            return true;
        }
    }
}
