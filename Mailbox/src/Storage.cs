/*
 * Frames a mailbox as a fixed-size header followed by a serialized payload, and moves it to and
 * from a backing store that subclasses provide through GetBytes, SaveTo and Reset. Extract reads
 * the stored bytes, validates them through CanRead, parses the header and hands the payload to the
 * persistable implementation named by the header's type. Save serializes with the requested type,
 * signs the SecureNo text plus the payload, prepends the header and writes only when the result
 * differs from what is stored. DataCheck is the validation both directions run by default, and it
 * rebuilds the same signed buffer that Save produces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using utilities;

namespace Mailbox
{
    public abstract class Storage
    {
        public IMailBox Extract(out MailboxType format, bool excludePrivateFields = false)
        {
            LogWrapper.Logger.Info("Enter Storage.Extract().");
            // Stays Unknown when the stored bytes are missing, too short or rejected, and in those
            // cases the method returns null.
            format = MailboxType.Unknown;
            IMailBox mailBox = null;
            byte[] mbRawBytes = GetBytes();
            LogWrapper.Logger.Info("Storage.Extract() GetBytes(). bytes len:" + (mbRawBytes == null ? "null" : mbRawBytes.Length.ToString()));
            // Anything shorter than 64 bytes cannot hold a header, so it is rejected before
            // CanRead.
            if (mbRawBytes != null && mbRawBytes.Count() >= Constants.MaxStringLengthMailboxHeader )
            {
                // With the default CanRead this runs DataCheck, which can throw
                // InvalidSecureNoException instead of returning false, so that exception escapes
                // Extract.
                if (!CanRead(mbRawBytes))
                {
                    LogWrapper.Logger.Error("Storage.Extract() Can not Read");
                    return null;
                }
                MailboxHeader mailBoxHeader = new MailboxHeader();
                byte[] headerBytes = new byte[Constants.MaxStringLengthMailboxHeader];
                Array.Copy(mbRawBytes, headerBytes, Constants.MaxStringLengthMailboxHeader);
                mailBoxHeader.InitFromHeader(headerBytes);

                // Only PayloadLength bytes after the header are taken, and any trailing stored
                // bytes are ignored; the default DataCheck has already confirmed that this many
                // bytes exist.
                byte[] payload = new byte[mailBoxHeader.PayloadLength];
                Buffer.BlockCopy(mbRawBytes, Constants.MaxStringLengthMailboxHeader, payload, 0, mailBoxHeader.PayloadLength);

                format = mailBoxHeader.MailboxType;
                // The header's type, not the caller, picks the deserializer, so data is read back
                // with the format it was saved in.
                IPersistableMailbox persistableMailbox = MailboxProvider.CreatePersistableMailbox(format);
                persistableMailbox.ExcludePrivateFieldsFromSave(excludePrivateFields);
                mailBox = persistableMailbox.InitFromByteArray(payload);
            }
            else
            {
                LogWrapper.Logger.Error(mbRawBytes==null?"The Bytes return null when Extract the data":"The Extracted bytes length("+mbRawBytes.Count()+") is less than the max len of MailBox Header:" + Constants.MaxStringLengthMailboxHeader);
            }
            return mailBox;
        }

        /// <summary>
        /// Stamped into every header written by Save and used by DataCheck as the highest header
        /// value it accepts; for example, a stored header with SecureNo 2 makes DataCheck throw.
        /// </summary>
        public const Int32 SecureNo = 1;
        public Results Save(IMailBox mailbox, MailboxType type = MailboxType.ProtoBuffer, bool excludePrivateFields = false)
        {
            LogWrapper.Logger.Info("Enter Storage.Save().");

            Results result = Results.Unknown;

            byte[] mbRawBytes = GetBytes();

            LogWrapper.Logger.Info("Storage.Save() GetBytes(). bytes len:" + (mbRawBytes == null ? "null" : mbRawBytes.Length.ToString()));

            if (mbRawBytes != null)
            {
                // The check result is only logged and the save goes ahead either way, but an
                // InvalidSecureNoException from DataCheck ends Save here.
                if ( !CanWrite(mbRawBytes) )
                {
                    LogWrapper.Logger.Error("Mailbox data corrupt.");
                }
                else
                {
                    LogWrapper.Logger.Info("Storage.Save() CanWrite");
                }
            }

            IPersistableMailbox persistableMailbox = MailboxProvider.CreatePersistableMailbox(type);
            persistableMailbox.ExcludePrivateFieldsFromSave(excludePrivateFields);
            byte[] rawBytes = persistableMailbox.AsByteArray(mailbox);

            LogWrapper.Logger.Info("Storage.Save() persistableMailbox.AsByteArray. mbRawBytes len:" + (rawBytes == null ? "null" : rawBytes.Length.ToString()));

            if (rawBytes != null)
            {
                LogWrapper.Logger.Info($" Storage.Save(). mbRawBytes len:{rawBytes.Length}");
                MailboxHeader mailBoxHeader = new MailboxHeader();
                mailBoxHeader.MailboxType = type;
                mailBoxHeader.VersionInfo = persistableMailbox.GetMailboxVersion();
                mailBoxHeader.SecureNo = SecureNo;
                // The signed buffer is SecureNo's decimal text followed by the payload; with
                // SecureNo 1 and a 100-byte payload that is 1 + 100 = 101 bytes. DataCheck
                // rebuilds the same layout from the header to verify it.
                byte[] secureNoBytes = Encoding.Default.GetBytes(mailBoxHeader.SecureNo.ToString());
                byte[] bytes = new byte[secureNoBytes.Length + rawBytes.Length];
                secureNoBytes.CopyTo(bytes, 0);
                Array.Copy(rawBytes, 0, bytes, secureNoBytes.Length, rawBytes.Length);

                mailBoxHeader.Signature = MailboxSecurity.GenerateSignature(bytes);
                mailBoxHeader.PayloadLength = rawBytes.Count();

                byte[] headerBytes = mailBoxHeader.AsByteArray();
                byte[] newMbBytes = new byte[headerBytes.Count() + mailBoxHeader.PayloadLength];
                headerBytes.CopyTo(newMbBytes, 0);
                Array.Copy(rawBytes, 0, newMbBytes, headerBytes.Count(), mailBoxHeader.PayloadLength);

                if (mbRawBytes == null)
                {
                    // Treating a missing store as empty lets the comparison below run against a
                    // zero-filled buffer.
                    mbRawBytes = new byte[0];
                }

                // Compares the new image with the stored prefix of the same length, zero-padding
                // when the store is shorter. For example, a stored 500-byte image whose first 300
                // bytes equal a new 300-byte image counts as unchanged, so SaveTo is skipped and
                // the longer stored data stays.
                byte[] storedBytes = new byte[newMbBytes.Length];
                Array.Copy(mbRawBytes, 0, storedBytes, 0, storedBytes.Length <= mbRawBytes.Length ? storedBytes.Length : mbRawBytes.Length);

                if (!Utils.IsByteArrayEqual(newMbBytes, storedBytes))
                {
                    result = SaveTo(newMbBytes);
                }
                else
                {
                    LogWrapper.Logger.Info($" Storage.Save(). Since it\'s same, no need update.");
                    result = Results.Success;
                }
            }
            else
            {
                LogWrapper.Logger.Error("Save failed since mbRawBytes is null.");
            }

            LogWrapper.Logger.Info("Leave Storage.Save(). result="+result);
            return result;
        }

        /// <summary>
        /// Subclasses may override the read and write checks; both default to DataCheck.
        /// </summary>
        protected virtual bool CanRead(byte[] bytes)
        {
            return DataCheck(bytes);
        }

        protected virtual bool CanWrite(byte[] bytes)
        {
            return DataCheck(bytes);
        }

        /// <summary>
        /// Reset current mailbox in the storage
        /// </summary>
        public abstract Results Reset(bool forceReset=false);

        /// <summary>
        /// Returns the full stored image, header included; Extract and Save both handle a null
        /// result.
        /// </summary>
        protected abstract byte[] GetBytes();

        /// <summary>
        /// Receives the complete header-plus-payload image, and its result becomes Save's result.
        /// </summary>
        protected abstract Results SaveTo(byte[] bytes);

        /// <summary>
        /// Returns false for null input, input shorter than the 64-byte header, an unparsable
        /// header, a payload shorter than PayloadLength, or a bad signature. Throws when the
        /// stored SecureNo exceeds this class's SecureNo.
        /// </summary>
        private bool DataCheck(byte[] bytes)
        {
            LogWrapper.Logger.Info("Storage.DataCheck() bytes len:" + (bytes == null ? "null" : bytes.Length.ToString()));
            if (bytes == null || bytes.Length < Constants.MaxStringLengthMailboxHeader)
            {
                LogWrapper.Logger.Error("Storage.DataCheck() bytes is null or shorter than the header.");
                return false;
            }

            MailboxHeader mailBoxHeader = new MailboxHeader();
            byte[] data = new byte[Constants.MaxStringLengthMailboxHeader];
            Array.Copy(bytes, data, Constants.MaxStringLengthMailboxHeader);

            if (!mailBoxHeader.InitFromHeader(data))
            {
                LogWrapper.Logger.Fatal("Failed to initialize the mailbox header.");
                return false;
            }

            // A stored SecureNo at or below this class's value is accepted; only a higher one
            // throws.
            if (SecureNo < mailBoxHeader.SecureNo)
            {
                LogWrapper.Logger.Error("Storage.DataCheck() SecureNo:" + SecureNo + " < mailBoxHeader.SecureNo:" + mailBoxHeader.SecureNo);
                throw new InvalidSecureNoException("Secure No is not valid");
            }

            if (bytes.Length - Constants.MaxStringLengthMailboxHeader < mailBoxHeader.PayloadLength)
            {
                LogWrapper.Logger.Error($"The bytes data length is less than the expected PayloadLength");
                return false;
            }

            // Uses the header's SecureNo rather than the class constant, so the buffer matches
            // what was signed when that header was written.
            Byte[] secureNoBytes = Encoding.Default.GetBytes(mailBoxHeader.SecureNo.ToString());
            
            byte[] subbyte = new byte[secureNoBytes.Length + mailBoxHeader.PayloadLength];
            byte[] content = new byte[mailBoxHeader.PayloadLength];

            // find data after header
            Buffer.BlockCopy(bytes, Constants.MaxStringLengthMailboxHeader, content, 0, mailBoxHeader.PayloadLength);
            
            // combine SecureNo with mailbox data part.
            Buffer.BlockCopy(secureNoBytes, 0, subbyte, 0, secureNoBytes.Length);
            Buffer.BlockCopy(content, 0, subbyte, secureNoBytes.Length, content.Length);

            // check signature
            if (!MailboxSecurity.IsValidSignature(subbyte, mailBoxHeader.Signature))
            {
                LogWrapper.Logger.Fatal("The mailbox signature is invalid!");
                return false;
            }

            LogWrapper.Logger.Info("Storage.DataCheck() passed");
            return true;
        }
    }
}
