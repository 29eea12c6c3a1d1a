/*
 * Read sessions are opened by stored id or by path and return a session id string that
 * SeekReadFile, ReadChunk and CloseReadFile take. Writes follow the same pattern: OpenWriteFile
 * gives the offset to resume from, and one of the three Close calls decides where the written file
 * ends up.
 */
using System;
using PELDEBEX.ServerCluster.Object;

namespace PELDEBEX.ServerCluster.BinaryFile.Delegate
{
    /// <summary>
    /// The calls that a remote client makes on the file transfer service.
    /// </summary>
    public interface IFileTransferServer
    {
        string OpenReadFile(Guid binaryFileId, out long fileSize, out string filename);
        string OpenReadFile(string filename, out long fileSize);
        void SeekReadFile(string fileId, long offset);
        DataObj ReadChunk(string fileId, long offset, int size, out bool isComplete, out int readBytes);
        void CloseReadFile(string fileId, bool deleteFileAfterClose);
        string OpenWriteFile(TransferFileInfo transferFileInfo, out long offset);
        void WriteChunk(string fileId, DataObj buffer, long offset, int count);
        Guid CloseWriteFile(string fileId);
        string CloseWriteTempFile(string fileId);
        string CloseWriteSyncFile(string fileId);
        Guid Duplicate(Guid binaryFileId);
    }
}
