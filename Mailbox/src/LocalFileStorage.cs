/*
 * Keeps a byte blob in one local file at the destination's FullFilePath, as a Storage subclass
 * that supplies the read, write and delete steps. GetBytes reads the whole file and returns null
 * when the file is absent or the read throws. SaveTo rejects a null or oversize payload before it
 * overwrites the file. Reset deletes the file under _fileLock, and only Reset takes that lock.
 */
namespace Mailbox {
    using utilities;
    using pb = global::Google.ProtocolBuffers;

    using System;
    using System.IO;
    using System.Linq;
    using System.Text;

    internal class LocalFileStorage: Storage {

        /// <summary>
        /// Both reads and writes use this cap of 12 * 1024 = 12288 bytes, so a 12288-byte payload
        /// is saved and a 12289-byte one returns Overflow.
        /// </summary>
        private const int MaxLocalFileLength = 12 * 1024; // 12K

        private LocalFileStorageDestination _dest;
        private object _fileLock = new object();

        public LocalFileStorage(LocalFileStorageDestination dest) {
            LogWrapper.Logger.Info($"LocalFileStorage constructor dest:{dest}, FullFilePath:{dest.FullFilePath}");
            _dest = dest;
        }

        protected override byte[] GetBytes() {
            LogWrapper.Logger.Info($"LocalFileStorage.GetBytes() FullFilePath:{_dest.FullFilePath}, existed:{File.Exists(_dest.FullFilePath)}");

            byte[] bytes;
            if (!File.Exists(_dest.FullFilePath)) {
                LogWrapper.Logger.Warn("LocalFileStorage.GetBytes() File doesn't existed!");
                bytes = null;
            } else {
                try {
                    bytes = File.ReadAllBytes(_dest.FullFilePath);

                    // An oversize file is still returned to the caller, with only an error logged.
                    if (bytes.Length > MaxLocalFileLength) {
                        LogWrapper.Logger.Error($"LocalFileStorage.GetBytes() bytes.Length({bytes.Length}), exceeds maximum({MaxLocalFileLength}) !");
                    }

                } catch (Exception e) {
                    LogWrapper.Logger.Error($"LocalFileStorage.GetBytes() File.ReadAllBytes unknown exception! File:{_dest.FullFilePath}, exception:{e}");
                    bytes = null;
                }
            }

            // When bytes is null, bytes?.Count() gives null and the log shows an empty count.
            LogWrapper.Logger.Info($"LocalFileStorage.GetBytes() returned. bytes.Count():{bytes?.Count()}");

            return bytes;
        }

        protected override Results SaveTo(byte[] bytes) {
            // The checks run in order, so a missing destination returns Failure before a null
            // payload can return BadParameter, and size is checked last.
            if (_dest == null) {
                LogWrapper.Logger.Error($"LocalFileStorage.SaveTo failed since _dest is null.(null == _dest)={(null==_dest)}");
                return Results.Failure;
            }
            if (bytes == null) {
                LogWrapper.Logger.Error("LocalFileStorage.SaveTo(). input bytes is null!");
                return Results.BadParameter;
            }

            if (bytes.Length > MaxLocalFileLength) {
                LogWrapper.Logger.Warn($"LocalFileStorage.SaveTo() size overflowed! Data:{bytes.Length}, Limit:{MaxLocalFileLength}");
                return Results.Overflow;
            }

            Results ret = Results.Failure;

            LogWrapper.Logger.Info($"LocalFileStorage.SaveTo(). BinaryWriter. bytes len:{((bytes == null) ? "null" : (bytes.Length.ToString()))}");
            // FileMode.Create truncates an existing file, so a shorter payload leaves none of the
            // old bytes behind. Exceptions from opening or writing are not caught here and reach
            // the caller, and ret becomes Success only after Write returns.
            using (BinaryWriter bw = new BinaryWriter(new FileStream(_dest.FullFilePath, FileMode.Create))) {
                bw.Write(bytes);
                LogWrapper.Logger.Info($"LocalFileStorage.SaveTo(). bw.Write succeeded.");
                ret = Results.Success;
            }

            return ret;
        }

        /// <summary>
        /// Every payload passes here, and SaveTo applies the size limit instead.
        /// </summary>
        protected override bool CanWrite(byte[] bytes) {
            return true;
        }

        /// <summary>
        /// forceReset is only logged, and a file that doesn't exist still counts as Success.
        /// </summary>
        public override Results Reset(bool forceReset = false) {
            LogWrapper.Logger.Info($"LocalFileStorage.Reset(): forceReset={forceReset}");

            Results ret = Results.Success;

            lock (_fileLock) {
                if (File.Exists(_dest.FullFilePath)) {
                    try {
                        File.Delete(_dest.FullFilePath);
                    } catch (Exception e) {
                        ret = Results.Failure;
                        LogWrapper.Logger.Error($"Failed when try to Reset mailbox data in local file:{_dest.FullFilePath}, Exception:{e}");
                    }
                }
            }

            return ret;
        }
    }
}
