/*
 * Serves file transfers to remote callers through two session tables: reads are opened by file
 * path or by storage id and handed out in chunks, and writes are received in chunks into a file
 * named by the storage manager and then saved, kept as a temp file or returned as a path. Each
 * open call returns a GUID string as the session id, and the chunk and close calls look the
 * session up by that id. Read sessions live in _readerHash and write sessions in _writerHash, each
 * guarded by its own ReaderWriterLock. Every read chunk is filled into a pooled buffer tracked in
 * a static cache, which a background thread empties of entries idle for over a minute. Write
 * sessions are also indexed by client IP and transfer id, so a client that reopens the same
 * transfer resumes where it left off.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Threading;

using Microsoft.Extensions.Logging;

using PELDEBEX.ServerCluster.BinaryFile.Delegate;
using PELDEBEX.ServerCluster.CustomException;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.ObjectPool;
using PELDEBEX.Utils.Zip;

namespace PELDEBEX.ServerCluster.BinaryFile
{
	public class FileTransferServer : MarshalByRefObject, IFileTransferServer, ILocalFileTransferServer, IDisposable
    {
        #region Members

        /// <summary>
        /// Pairs the pooled buffer most recently handed out by ReadChunk for one read session with
        /// the time of that read, so the cleanup thread can tell how long it has been idle.
        /// </summary>
        private class CacheEntry
        {
            /// <summary>
            /// Server thời điểm lấy dữ liệu gần nhất từ bộ đệm
            /// </summary>
            private DateTime _lastUsed;

            /// <summary>
            /// Dữ liệu lấy từ bộ đệm
            /// </summary>
            private ObjectPoolObjectWrapper<DataObj> _buffer;

            public DateTime GetLastUsed()
            {
                return _lastUsed;
            }

            public void SetLastUsed(DateTime lastUsed)
            {
                _lastUsed = lastUsed;
            }

            public ObjectPoolObjectWrapper<DataObj> GetBuffer()
            {
                return _buffer;
            }

            public void SetBuffer(ObjectPoolObjectWrapper<DataObj> buffer)
            {
                _buffer = buffer;
            }
        }

        /// <summary>
        /// Shared by all instances and created once in the static constructor, before the cleanup
        /// thread starts.
        /// </summary>
        private static readonly ILogger _logger;

        /// <summary>
        /// Null when built through the parameterless constructor, in which case every method that
        /// checks it throws NotSupportedException.
        /// </summary>
        private readonly IFileStorageManager _fileStorageManager;
        private readonly IGuid _guid;

        /// <summary>
        /// Guards _syncReferencedFilenamesHash, which maps a client-IP-and-transfer-id key to the
        /// id of its open write session.
        /// </summary>
        private readonly ReaderWriterLock _syncReferencedFilenames = new ReaderWriterLock();
        /// <summary>
        /// Guards _readerHash, which maps read session ids to their FileRecord.
        /// </summary>
        private readonly ReaderWriterLock _readerHashSync = new ReaderWriterLock();
        private readonly Hashtable _readerHash = new Hashtable();
        private readonly Hashtable _syncReferencedFilenamesHash = new Hashtable();
        /// <summary>
        /// Guards _writerHash, which maps write session ids to their FileRecord.
        /// </summary>
        private readonly ReaderWriterLock _writerHashSync = new ReaderWriterLock();
        private readonly Hashtable _writerHash = new Hashtable();

        /// <summary>
        /// Tập hợp bộ đệm dữ liệu đã đọc ra từ file.
        /// Mục đích là để ứng dụng client gọi hàm ReadChunk đồng thời ở nhiều luồng.
        /// </summary>
        private static readonly IDictionary<string, CacheEntry> _fileCache = new ConcurrentDictionary<string, CacheEntry>();
        /// <summary>
        /// Idle limit for cache entries: with a sweep every 10 seconds, a buffer is released
        /// between 60 and about 70 seconds after its last read.
        /// </summary>
        private static readonly TimeSpan _fileCacheTimeout = TimeSpan.FromMinutes(1);
        private readonly ZipService _zipService = new ZipService();
        private bool _isDisposed;

        #endregion Members

        #region Constructor

        /// <summary>
        /// Runs once per application domain, so only one cleanup thread serves the static cache of
        /// every instance; it is a background thread, so it does not keep the process alive.
        /// </summary>
        static FileTransferServer()
        {
            _logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
            var thread = new Thread(CleanupFileCache) { Name = "Timed Block cleanup", IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// Loops forever: each pass removes and disposes the cached buffers that have been idle
        /// longer than _fileCacheTimeout, then sleeps 10 seconds. An exception in a pass is logged
        /// and the loop carries on.
        /// </summary>
        private static void CleanupFileCache()
        {
            while (true)
            {
                try
                {
                    // Compared against times set with DateTime.Now in ReadChunk, so both sides
                    // must stay in local time.
                    var now = DateTime.Now;
                    // Takes the same lock as ReadChunk and CloseReadFile, so an entry cannot be
                    // replaced or removed while this pass is deciding about it.
                    using (TimedLock.Lock(_fileCache))
                    {
                        // Iterates over a copied key list, because entries are removed from the
                        // dictionary inside this loop.
                        foreach (var key in _fileCache.Keys.ToList())
                        {
                            var entry = _fileCache[key];
                            // For example, an entry last used 65 seconds ago exceeds the
                            // one-minute limit and is removed, while one used 55 seconds ago is
                            // kept until a later pass.
                            if (now - entry.GetLastUsed() > _fileCacheTimeout)
                            {
                                entry.GetBuffer().Dispose();
                                _fileCache.Remove(key);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, Translation.FailedToCleanupFileCache);
                }                

                Thread.Sleep(TimeSpan.FromSeconds(10));
            }
        }

        /// <summary>
        /// Builds a server with no storage manager: path-based reads and the chunk calls still
        /// work, but the id-based and write-opening calls throw NotSupportedException.
        /// </summary>
        public FileTransferServer() : this(null)
        {
        }
        /// <summary>
        /// Falls back to a GuidGenerator when no id source is given; the parameter lets the session
        /// ids be supplied from outside.
        /// </summary>
        public FileTransferServer(IFileStorageManager fileStorageManager, IGuid guid = null)
        {
            _fileStorageManager = fileStorageManager;
            _guid = guid ?? new GuidGenerator();
        }
        #endregion

        #region Implement IFileTransferServer

        /// <summary>
        /// Remoting entry point: the caller's IP comes from the call context, then the storage id
        /// is resolved to a path.
        /// </summary>
        public string OpenReadFile(Guid binaryFileId, out long fileSize, out string filename)
        {
            var clientIP = (IPAddress)CallContext.GetData(CallContext.ClientIPAddressKey);
            return OpenReadFile(binaryFileId, clientIP, out fileSize, out filename);
        }
        /// <summary>
        /// Resolves the storage id to a path through the storage manager, returns that path in
        /// filename, and opens a read session on it.
        /// </summary>
        public string OpenReadFile(Guid binaryFileId, IPAddress clientIP, out long fileSize, out string filename)
        {
            _logger.LogDebug(Translation.StartOpenReadFile, binaryFileId, clientIP);

            if (_fileStorageManager == null)
                throw new NotSupportedException(MethodBase.GetCurrentMethod().Name + Translation.IsNotSupported);

            filename = _fileStorageManager.GetFilename(binaryFileId);
            return OpenReadFile(filename, clientIP, out fileSize);
        }

        /// <summary>
        /// Remoting entry point for a path that is already known, taking the caller's IP from the
        /// call context.
        /// </summary>
        public string OpenReadFile(string filename, out long fileSize)
        {
            var clientIP = (IPAddress)CallContext.GetData(CallContext.ClientIPAddressKey);
            return OpenReadFile(filename, clientIP, out fileSize);
        }
        /// <summary>
        /// Checks that the path is given and exists, records its size, registers a new read session
        /// under a fresh GUID and returns that id. The client then reads chunks by that id and must
        /// end with CloseReadFile to close the stream and drop the session.
        /// </summary>
        public string OpenReadFile(string filename, IPAddress clientIP, out long fileSize)
        {
            _logger.LogDebug(Translation.StartOpenReadFileWith, filename, clientIP);

            if (string.IsNullOrEmpty(filename))
            {
                _logger.LogDebug(Translation.StartOpenReadFileWith, filename, clientIP);
                throw new InvalidParameterException(Translation.FileUrlEmpty);
            }

            if (!File.Exists(filename))
            {
                _logger.LogDebug(Translation.StartOpenReadFileWith, filename, clientIP);
                throw new FileNotFoundException(Translation.FileNotFoundForUrl + filename + Translation.Try);
            }

            // Null details and an unknown upload type are passed because only the file's size is
            // needed here.
            var fileInfo = new TransferFileInfo(filename, null, null, BinaryFileUploadType.Unknown);
            fileSize = fileInfo.FileSize;
            var sSessionID = _guid.NewGuid().ToString();
            // The false flag marks the record as a read session.
            var fileRecord = new FileRecord(sSessionID, filename, fileInfo, false);
            // ReaderWriterLock waits up to 60 seconds and throws ApplicationException if the lock
            // is not obtained in that time.
            _readerHashSync.AcquireWriterLock(60000);
            try
            {
                _readerHash[sSessionID] = fileRecord;
            }
            finally
            {
                _readerHashSync.ReleaseWriterLock();
            }

            return sSessionID;
        }

        /// <summary>
        /// Moves a read session's stream to an absolute offset. The reader lock keeps the table
        /// stable during the lookup, and locking the record serializes the seek with ReadChunk on
        /// the same session.
        /// </summary>
        public void SeekReadFile(string fileId, long offset)
        {
            if (string.IsNullOrEmpty(fileId))
            {
                _logger.LogDebug(Translation.SeekReadFileStart);
                throw new InvalidParameterException(Translation.SessionIDEmpty);
            }

            _logger.LogDebug(Translation.SeekReadStartForFile, fileId, offset);
            _readerHashSync.AcquireReaderLock(60000);
            try
            {
                var fileRecord = _readerHash[fileId] as FileRecord;
                if (fileRecord == null)
                {
                    _logger.LogError(Translation.SeekReadFileFailed, fileId);
                    throw new InvalidParameterException(Translation.FileOpenedForSessionNotFound + fileId + Translation.Try);
                }

                lock (fileRecord)
                {
                    // Seeks only when the position differs, so sequential reads at the current
                    // position skip the seek.
                    if (fileRecord.FileStream.Position != offset)
                        fileRecord.FileStream.Seek(offset, SeekOrigin.Begin);
                }
            }
            finally
            {
                _readerHashSync.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Looks up the session, stamps its access time, fills a new pooled buffer of the requested
        /// size from the requested offset and returns that buffer's DataObj. readBytes reports how
        /// much was read, and isComplete is true once the stream has reached its end.
        /// </summary>
        public DataObj ReadChunk(string fileId, long offset, int size, out bool isComplete, out int readBytes)
        {
            _logger.LogDebug(Translation.ReadChunkStartForFile, fileId, offset, size);
            if (string.IsNullOrEmpty(fileId))
            {
                _logger.LogDebug(Translation.ReadChunkStartFail);
                throw new InvalidParameterException(Translation.SessionIDEmpty);
            }

            FileRecord fileRecord;
            // A writer lock rather than a reader lock, because the record's LastAccessTime is
            // changed under it.
            _readerHashSync.AcquireWriterLock(60000);
            try
            {
                fileRecord = _readerHash[fileId] as FileRecord;
                if (fileRecord == null)
                {
                    _logger.LogError(Translation.ReadChunkStartFailWithSession, fileId);
                    throw new InvalidParameterException(Translation.FileOpenedForSessionNotFound + fileId + Translation.Try);
                }

                // UTC time on the record itself, separate from the local-time stamp kept in the
                // cache entry below.
                fileRecord.LastAccessTime = DateTime.UtcNow;
            }
            finally
            {
                _readerHashSync.ReleaseWriterLock();
            }

            ObjectPoolObjectWrapper<DataObj> pooledData = null;
            using (TimedLock.Lock(_fileCache))
            {
                // Each read fills a buffer of its own: the one handed out before may still be read
                // by a caller on another thread, or be on its way to it, so it is neither filled
                // again nor handed back to the pool here. The newest is kept, and released when the
                // file is closed or left idle.
                pooledData = BufferPoolManager.Instance.GetObject(size);
                var entry = new CacheEntry();
                entry.SetLastUsed(DateTime.Now);
                entry.SetBuffer(pooledData);
                // Overwrites any earlier entry for this session, so the cache holds only the
                // buffer from the most recent read.
                _fileCache[fileId] = entry;
            }

            // Seek, read and position check happen under one lock, so two threads reading the same
            // session cannot move the stream between each other's seek and read.
            lock (fileRecord)
            {
                if (fileRecord.FileStream.Position != offset)
                    fileRecord.FileStream.Seek(offset, SeekOrigin.Begin);

                readBytes = pooledData.Resource.ReadFromStream(fileRecord.FileStream, size);
                // For example, in a 1000-byte file a read starting at offset 900 that leaves the
                // position at 1000 sets isComplete to true; a read that stops earlier leaves it
                // false.
                isComplete = fileRecord.FileStream.Position == fileRecord.FileStream.Length;
            }

            // The caller gets the pooled object itself, which stays cached until CloseReadFile or
            // the idle sweep disposes it.
            return pooledData.Resource;
        }

        /// <summary>
        /// Releases the session's cached buffer, closes its stream, removes the session and can
        /// then delete the file. The cached buffer is disposed first, so it is gone even when the
        /// session lookup then throws for an unknown id.
        /// </summary>
        public void CloseReadFile(string fileId, bool deleteFileAfterClose)
        {
            _logger.LogDebug(Translation.CloseFileStart, fileId);
            if (string.IsNullOrEmpty(fileId))
            {
                _logger.LogDebug(Translation.CloseFileStartWithoutFileID);
                throw new InvalidParameterException(Translation.SessionIDEmpty);
            }

            using (TimedLock.Lock(_fileCache))
            {
                if (_fileCache.TryGetValue(fileId, out var fileCacheInfo))
                {
                    fileCacheInfo.GetBuffer().Dispose();
                    _fileCache.Remove(fileId);
                }
            }
            
            // Only a reader lock is held for the lookup; the writer lock is taken separately below
            // for the removal.
            _readerHashSync.AcquireReaderLock(60000);

            FileRecord fileRecord;
            try
            {
                fileRecord = _readerHash[fileId] as FileRecord;
                if (fileRecord == null)
                {
                    _logger.LogError(Translation.ReadChunkStartFailWithSession, fileId);
                    throw new InvalidParameterException(Translation.FileOpenedForSessionNotFound + fileId + Translation.Try);
                }
            }
            finally
            {
                _readerHashSync.ReleaseReaderLock();
            }

            var filename = fileRecord.Filename;
            // The stream is closed before the record leaves the table and before any delete, since
            // the file cannot be deleted while its own stream holds it open.
            fileRecord.FileStream.Close();
            _readerHashSync.AcquireWriterLock(60000);
            try
            {
                _readerHash.Remove(fileId);
            }
            finally
            {
                _readerHashSync.ReleaseWriterLock();
            }

            // Deletion is best effort: a failure is logged and not rethrown, so the session is
            // still closed.
            if (deleteFileAfterClose)
            {
                try
                {
                    if (File.Exists(filename))
                    {
                        // Resets the attributes first, because File.Delete refuses read-only
                        // files.
                        File.SetAttributes(filename, FileAttributes.Normal);
                        File.Delete(filename);
                    }
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, Translation.CleanTempFilesFailedWithSession + fileId + Translation.Try);
                }
            }
        }

        /// <summary>
        /// Opens a write session, or resumes one. The key combines the caller's IP with the
        /// transfer id, so the same client reopening the same transfer gets its existing session id
        /// back, with offset set to where its last write ended. Otherwise a new session is
        /// registered under a fresh GUID and offset stays 0.
        /// </summary>
        public string OpenWriteFile(TransferFileInfo transferFileInfo, out long offset)
        {
            var clientIP = (IPAddress)CallContext.GetData(CallContext.ClientIPAddressKey);
            _logger.LogDebug(Translation.OpenWriteFileWithTransferInfo, transferFileInfo.Id, clientIP);
            if (_fileStorageManager == null)
                throw new NotSupportedException(MethodBase.GetCurrentMethod().Name + Translation.IsNotSupported);
            // Must be built the same way as the key that GetFileRecord removes, or the mapping
            // stays behind after the session closes.
            string sFileKey = string.Format(Translation.FileKey, clientIP, transferFileInfo.Id);
            string sSessionId = null;
            offset = 0;

            try
            {
                _syncReferencedFilenames.AcquireReaderLock(60000);
                try
                {
                    sSessionId = _syncReferencedFilenamesHash[sFileKey] as string;
                }
                finally
                {
                    _syncReferencedFilenames.ReleaseReaderLock();
                }

                if (sSessionId != null)
                {
                    // A key can point to a session whose record is already gone; in that case the
                    // code falls through and a new session replaces the mapping.
                    FileRecord existingSession = (FileRecord)_writerHash[sSessionId];
                    if (existingSession != null)
                    {
                        // Continue from existing file
                        offset = existingSession.WriteOffset;
                        return sSessionId;
                    }
                }

                // Start a new transfer session
                sSessionId = _guid.NewGuid().ToString();
                _syncReferencedFilenames.AcquireWriterLock(60000);
                try
                {
                    _syncReferencedFilenamesHash[sFileKey] = sSessionId;
                }
                finally
                {
                    _syncReferencedFilenames.ReleaseWriterLock();
                }
                _logger.LogDebug(Translation.OpenNewSessionForFileWithTransferInfo, transferFileInfo.Id, clientIP, sSessionId);

                // The storage manager chooses where the incoming file is written; the true flag
                // marks the record as a write session.
                var filename = _fileStorageManager.GetFilename(transferFileInfo);
                var fileRecord = new FileRecord(sSessionId, filename, transferFileInfo, true);
                _logger.LogDebug(Translation.CreateNewTempFileForTransferFileAndTransferInfo, transferFileInfo.Id, clientIP, filename);
                try
                {

                    _writerHashSync.AcquireWriterLock(60000);
                    _writerHash[sSessionId] = fileRecord;
                }
                finally
                {
                    if (_writerHashSync.IsWriterLockHeld) _writerHashSync.ReleaseWriterLock();
                }

                return sSessionId;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, string.Format(Translation.OpenWriteFileFailWithTransferInfo, transferFileInfo.Id, clientIP));

                // Clean up possible failed session record
                if (transferFileInfo.Id != -1)
                {
                    try
                    {
                        _syncReferencedFilenames.AcquireWriterLock(60000);
                        _syncReferencedFilenamesHash.Remove(sFileKey);
                    }
                    finally
                    {
                        if (_syncReferencedFilenames.IsReaderLockHeld)
                            _syncReferencedFilenames.ReleaseReaderLock();
                        else if (_syncReferencedFilenames.IsWriterLockHeld)
                            _syncReferencedFilenames.ReleaseWriterLock();
                    }
                }

                if (sSessionId != null)
                {
                    try
                    {
                        _writerHashSync.AcquireWriterLock(60000);
                        _writerHash.Remove(sSessionId);
                    }
                    finally
                    {
                        if (_writerHashSync.IsWriterLockHeld) _writerHashSync.ReleaseWriterLock();
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Writes count bytes from buffer at offset into the session's file. The record lock
        /// serializes chunks of the same session, and the byte-range lock covers the written span
        /// in the file while the write runs.
        /// </summary>
        public void WriteChunk(string fileId, DataObj buffer, long offset, int count)
        {
            if (string.IsNullOrEmpty(fileId))
            {
                _logger.LogDebug(Translation.WriteChunkStartFail);
                throw new InvalidParameterException(Translation.SessionIDEmpty);
            }
            _logger.LogDebug(Translation.WriteChunkStartForFile, fileId, offset, count);
            _writerHashSync.AcquireReaderLock(60000);
            FileRecord fileRecord;
            try
            {
                fileRecord = (FileRecord)_writerHash[fileId];
            }
            finally
            {
                _writerHashSync.ReleaseReaderLock();
            }

            lock (fileRecord)
            {
                if (fileRecord.FileStream.Position != offset)
                    fileRecord.FileStream.Seek(offset, SeekOrigin.Begin);

                fileRecord.FileStream.Lock(offset, count);
                try
                {
                    buffer.WriteToStream(fileRecord.FileStream, count);
                }
                finally
                {
                    // Unlocks in finally, so a failed write does not leave the range locked in the
                    // open file.
                    fileRecord.FileStream.Unlock(offset, count);
                }
                // Records the end of this chunk as the resume point that OpenWriteFile returns. It
                // follows the most recent chunk, not the highest offset written.
                fileRecord.WriteOffset = offset + count;
            }
        }

        /// <summary>
        /// Ends a write session through GetFileRecord, then saves the written file into storage and
        /// returns the new storage id. If saving fails, the written file is deleted before the
        /// exception is rethrown, so the failure is logged twice, once in each catch.
        /// </summary>
        public Guid CloseWriteFile(string fileId)
        {
            try
            {
                var fileRecord = GetFileRecord(fileId);
                var filename = fileRecord.Filename;
                Guid result;

                try
                {
                    result = _fileStorageManager.Save(fileRecord.Filename, fileRecord.TransferFileInfo);
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, Translation.CloseWriteFileFailFor + fileId + Translation.Try);
                    Disk.SafeDelete(filename);
                    throw;
                }

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, Translation.CloseWriteFileFailFor + fileId + Translation.TryAndContactAdmin);
                throw;
            }
        }
        /// <summary>
        /// Ends a write session and passes the written file to the storage manager's temp-file
        /// save, returning whatever path or id it reports.
        /// </summary>
        public string CloseWriteTempFile(string fileId)
        {
            try
            {
                var fileRecord = GetFileRecord(fileId);
                var filename = fileRecord.Filename;
                return _fileStorageManager.SaveTempFile(filename);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, Translation.CloseWriteTempFileFailFor + fileId + Translation.TryAndContactAdmin);
                throw;
            }
        }

        /// <summary>
        /// Ends a write session and returns the written file's path, leaving the file where it is
        /// for the caller to use.
        /// </summary>
        public string CloseWriteSyncFile(string fileId)
        {
            try
            {
                var fileRecord = GetFileRecord(fileId);
                return fileRecord.Filename;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, Translation.CloseWriteSyncFileFailFor + fileId + Translation.TryAndContactAdmin);
                throw;
            }
        } 
        #endregion

        /// <summary>
        /// Ends a write session rather than only looking one up: it closes the file stream, removes
        /// the client-and-transfer key and the session entry, then returns the closed record so the
        /// caller can use its Filename and TransferFileInfo. All three CloseWrite methods depend on
        /// this order, because the file must be closed before it is saved or handed on.
        /// </summary>
        private FileRecord GetFileRecord(string sSessionId)
        {
            if (string.IsNullOrEmpty(sSessionId))
            {
                _logger.LogDebug(Translation.SessionIDEmpty);
                throw new InvalidParameterException(Translation.SessionIDEmpty);
            }
            _logger.LogDebug(Translation.GetFileRecordStartForSession, sSessionId);
            if (_fileStorageManager == null)
                throw new NotSupportedException(MethodBase.GetCurrentMethod().Name + Translation.IsNotSupported);

            try
            {
                _writerHashSync.AcquireReaderLock(60000);

                FileRecord fileRecord;
                try
                {
                    fileRecord = (FileRecord)_writerHash[sSessionId];
                }
                finally
                {
                    _writerHashSync.ReleaseReaderLock();
                }

                fileRecord.FileStream.Close();

                _syncReferencedFilenames.AcquireWriterLock(60000);
                try
                {
                    // The key is rebuilt from the current call's client IP, so it matches the
                    // mapping only when the close comes through the same client context as the
                    // open.
                    _syncReferencedFilenamesHash.Remove(string.Format(Translation.FileKey, CallContext.GetData(CallContext.ClientIPAddressKey), fileRecord.TransferFileInfo.Id));
                }
                finally
                {
                    _syncReferencedFilenames.ReleaseWriterLock();
                }

                _logger.LogDebug(Translation.RemoveSessionForFile, sSessionId, fileRecord.TransferFileInfo.Id);

                _writerHashSync.AcquireWriterLock(60000);
                try
                {
                    _writerHash.Remove(sSessionId);
                }
                finally
                {
                    _writerHashSync.ReleaseWriterLock();
                }

                return fileRecord;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, Translation.CloseWriteFileFailFor + sSessionId + Translation.TryAndContactAdmin);
                throw;
            }
        }

        /// <summary>
        /// Copies a stored file through the storage manager and returns the id of the copy.
        /// </summary>
        public Guid Duplicate(Guid binaryFileId)
        {
            _logger.LogDebug(Translation.DuplicateStart, binaryFileId);
            if (_fileStorageManager == null)
                throw new NotSupportedException(MethodBase.GetCurrentMethod().Name + Translation.IsNotSupported);

            return _fileStorageManager.Duplicate(binaryFileId);
        }

        #region Implement IDeliveryFileTransferService

        /// <summary>
        /// Returns the path the storage manager would use for this transfer, so a caller can write
        /// the file there itself and then hand it to DepotFile.
        /// </summary>
        public string GetFilename(TransferFileInfo transferFileInfo)
        {
            var clientIP = (IPAddress)CallContext.GetData(CallContext.ClientIPAddressKey);
            _logger.LogDebug(Translation.OpenWriteFileWithTransferInfo, transferFileInfo.Id, clientIP);
            if (_fileStorageManager == null)
                throw new NotSupportedException(MethodBase.GetCurrentMethod().Name + Translation.IsNotSupported);

            return _fileStorageManager.GetFilename(transferFileInfo);
        }

        /// <summary>
        /// Saves a file that is already on the server into storage and returns its id. If saving
        /// fails, the file is deleted and the exception rethrown.
        /// </summary>
        public Guid DepotFile(string serverFileName, TransferFileInfo transferFileInfo)
        {
            try
            {
                return _fileStorageManager.Save(serverFileName, transferFileInfo);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, Translation.DepotFileFail + serverFileName);
                Disk.SafeDelete(serverFileName);
                throw;
            }
        }

        #endregion Implement IDeliveryFileTransferService

        #region IFileTransferService

        public string GetPath(Guid binaryFileId)
        {
            if (_fileStorageManager == null)
                throw new NotSupportedException(MethodBase.GetCurrentMethod().Name + Translation.IsNotSupported);

            return _fileStorageManager.GetFilename(binaryFileId);
        }

        /// <summary>
        /// Returns one entry per input id in the same order, with null wherever the path is empty,
        /// the file does not exist or the lookup threw. For example, ids [a, b, c] where only b's
        /// file is missing give [pathA, null, pathC].
        /// </summary>
        public IList<string> GetPath(IList<Guid> binaryFileIds)
        {
            var paths = new List<string>();

            foreach (var binaryFileId in binaryFileIds)
            {
                try
                {
                    var path = GetPath(binaryFileId);
                    if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    {
                        paths.Add(path);
                    }
                    else
                    {
                        paths.Add(null);
                    }
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, Translation.GetFilenameFailed + binaryFileId.ToString());
                    paths.Add(null);
                }
            }

            return paths;
        }

        /// <summary>
        /// Builds a zip in a new temp file from the given paths that exist and returns the zip's
        /// path. Paths that do not exist are skipped without error.
        /// </summary>
        public string CompressFiles(string[] filenames)
        {
            var zipFilename = Disk.GetTempFileNameWithFullPath(null, "zip");

            var depotPath = _fileStorageManager.GetDepotPath();
            var zipEntries = new List<ZipEntry>();
            foreach (var filename in filenames)
            {
                if (File.Exists(filename))
                {
                    // Each entry is named by its path relative to the depot root, so
                    // DecompressFiles restores the same layout inside the depot.
                    zipEntries.Add(new ZipEntry(filename, Disk.GetRelativePath(depotPath, filename)));
                }
            }

            this._zipService.ArchiveFiles(zipEntries, zipFilename);
            return zipFilename;
        }

        /// <summary>
        /// Extracts the archive straight into the depot root, so entries built by CompressFiles
        /// return to their relative locations.
        /// </summary>
        public void DecompressFiles(string archiveFile)
        {
            var depotPath = _fileStorageManager.GetDepotPath();
            this._zipService.ExtractToDirectory(archiveFile, depotPath);
        }

        #endregion IFileTransferService

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes every open write and read session record. The guard makes repeated calls
        /// harmless. The cached read buffers are static and shared by all instances, so they are
        /// left to the cleanup thread.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this._isDisposed) return;
            
            foreach (FileRecord fileRecord in _writerHash.Values)
            {
                fileRecord.Dispose();
            }

            foreach (FileRecord fileRecord in _readerHash.Values)
            {
                fileRecord.Dispose();
            }
            this._isDisposed = true;
        }

        ~FileTransferServer()
        {
            Dispose(false);
        }

        #endregion

        /// <summary>
        /// Returning null gives the remoted object a lease that never expires, so the server stays
        /// reachable for as long as it is referenced.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
