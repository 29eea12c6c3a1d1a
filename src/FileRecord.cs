/*
 * Holds one open file stream for a transferred file, plus its transfer metadata, a last-access
 * time and a write offset that callers set themselves. The constructor creates any missing parent
 * directory, then opens the stream either exclusively for read/write or shared for reading only.
 * Dispose or the finalizer closes the stream, and repeated calls do nothing.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using PELDEBEX.ServerCluster.BinaryFile.Delegate;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.BinaryFile
{
    /// <summary>
    /// 檔案記錄，用於跟蹤接收過程
    /// </summary>
    public class FileRecord : IDisposable
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);
        private readonly string _fileId;

        private readonly string _filename;

        /// <summary>
        /// Starts at the UTC construction time and only changes through the property setter.
        /// </summary>
        private DateTime _lastAccessTime;

        private readonly FileStream _fileStream;

        /// <summary>
        /// Starts at 0 and is separate from the stream's Position, which this class never moves.
        /// </summary>
        private long _writeOffset;

        private readonly TransferFileInfo _transferFileInfo;
        private bool _disposed;

        public FileRecord(string fileId, string filename, TransferFileInfo transferFileInfo, bool writable)
        {
            _lastAccessTime = DateTime.UtcNow;
            _fileId = fileId;
            _transferFileInfo = transferFileInfo;
            _filename = filename;

            // 確保目錄存在
            var directory = Path.GetDirectoryName(_filename);
            // A bare name such as "a.bin" yields an empty directory, so the file is opened
            // relative to the current directory.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // 創建檔案流
            if (writable)
            {
                // OpenOrCreate keeps existing bytes instead of truncating them, and FileShare.None
                // blocks every other open while this record lives.
                _fileStream = new FileStream(_filename, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            else
            {
                // Open throws if the file does not already exist.
                _fileStream = new FileStream(_filename, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
        }

        public TransferFileInfo TransferFileInfo => _transferFileInfo;
        public string Filename => _filename;
        public FileStream FileStream => _fileStream;

        public DateTime LastAccessTime
        {
            get => _lastAccessTime;
            set => _lastAccessTime = value;
        }

        public long WriteOffset
        {
            get => _writeOffset;
            set => _writeOffset = value;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (_fileStream != null)
            {
                try
                {
                    // Failures are logged rather than rethrown, so _disposed is still set and
                    // later calls skip this.
                    _fileStream.Close();
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Close FileStream Fail");
                }
            }

            _disposed = true;
        }

        ~FileRecord()
        {
            Dispose(false);
        }
    }
}
