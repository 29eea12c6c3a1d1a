/*
 * Holds the texts that the file transfer service logs or puts into exceptions, as constants so
 * each wording lives in one place. Strings with named placeholders in braces are message templates
 * for the Microsoft.Extensions.Logging calls, which fill them by position from the arguments. The
 * others are whole messages or pieces that are joined with a value or another piece.
 */
namespace PELDEBEX.ServerCluster.BinaryFile
{
    /// <summary>
    /// The messages of the file transfer service.
    /// </summary>
    public static class Translation
    {
        public const string FailedToCleanupFileCache = "Failed to clean up the file cache";
        /// <summary>
        /// The placeholders are filled in argument order, not by name, so a call must pass the
        /// binary file id before the client IP.
        /// </summary>
        public const string StartOpenReadFile = "Start OpenReadFile for binary file {BinaryFileId} from {ClientIP}";
        public const string StartOpenReadFileWith = "Start OpenReadFile with file {Filename} from {ClientIP}";
        /// <summary>
        /// Begins with a space so it can follow a call name directly.
        /// </summary>
        public const string IsNotSupported = " is not supported without a file storage manager.";
        public const string FileUrlEmpty = "The file url is empty.";
        /// <summary>
        /// Ends with a space so the url can be appended after it.
        /// </summary>
        public const string FileNotFoundForUrl = "File not found for url ";
        /// <summary>
        /// Try and TryAndContactAdmin start with a period so they close a sentence that a preceding
        /// piece leaves open.
        /// </summary>
        public const string Try = ". Please try again.";
        public const string TryAndContactAdmin = ". Please try again, or contact the administrator.";
        public const string SeekReadFileStart = "SeekReadFile started without a session id";
        public const string SessionIDEmpty = "The session id is empty.";
        public const string SeekReadStartForFile = "SeekReadFile started for session {FileId} at offset {Offset}";
        public const string SeekReadFileFailed = "SeekReadFile failed: no file opened for session {FileId}";
        public const string FileOpenedForSessionNotFound = "No file opened for session ";
        public const string ReadChunkStartForFile = "ReadChunk started for session {FileId} at offset {Offset}, size {Size}";
        public const string ReadChunkStartFail = "ReadChunk started without a session id";
        public const string ReadChunkStartFailWithSession = "No file opened for session {FileId}";
        public const string CloseFileStart = "CloseReadFile started for session {FileId}";
        public const string CloseFileStartWithoutFileID = "CloseReadFile started without a session id";
        /// <summary>
        /// Ends with a space so the session id can be appended.
        /// </summary>
        public const string CleanTempFilesFailedWithSession = "Failed to delete the file of session ";
        public const string OpenWriteFileWithTransferInfo = "OpenWriteFile for transfer {TransferFileId} from {ClientIP}";
        /// <summary>
        /// Unlike the named templates, this and OpenWriteFileFailWithTransferInfo use numbered
        /// composite-format slots, so they go through string.Format; with the values 7 and 3 this
        /// one gives 7_3.
        /// </summary>
        public const string FileKey = "{0}_{1}";
        public const string OpenNewSessionForFileWithTransferInfo = "New session for transfer {TransferFileId} from {ClientIP}: {SessionId}";
        public const string CreateNewTempFileForTransferFileAndTransferInfo = "New temp file for transfer {TransferFileId} from {ClientIP}: {Filename}";
        public const string OpenWriteFileFailWithTransferInfo = "OpenWriteFile failed for transfer {0} from {1}";
        public const string WriteChunkStartFail = "WriteChunk started without a session id";
        public const string WriteChunkStartForFile = "WriteChunk started for session {FileId} at offset {Offset}, count {Count}";
        public const string CloseWriteFileFailFor = "Failed to close the written file of session ";
        public const string CloseWriteTempFileFailFor = "Failed to close the written temp file of session ";
        public const string CloseWriteSyncFileFailFor = "Failed to close the written sync file of session ";
        public const string GetFileRecordStartForSession = "Get the file record of session {SessionId}";
        public const string RemoveSessionForFile = "Removed session {SessionId} of transfer {TransferFileId}";
        public const string DuplicateStart = "Duplicate started for binary file {BinaryFileId}";
        public const string DepotFileFail = "Failed to depot the file ";
        public const string GetFilenameFailed = "Failed to get the file name of binary file ";
    }
}
