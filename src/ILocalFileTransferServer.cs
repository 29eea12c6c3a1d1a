/*
 * The read openers take the client's IP as an argument. The other calls turn stored ids into depot
 * paths, take in files written at GetFilename names, and pack stored files into a zip or unpack
 * one.
 */
using System;
using System.Collections.Generic;
using System.Net;
using PELDEBEX.ServerCluster.BinaryFile.Delegate;

namespace PELDEBEX.ServerCluster.BinaryFile
{
    /// <summary>
    /// The calls of the file transfer service made on the server itself.
    /// </summary>
    public interface ILocalFileTransferServer
    {
        string OpenReadFile(Guid binaryFileId, IPAddress clientIP, out long fileSize, out string filename);
        string OpenReadFile(string filename, IPAddress clientIP, out long fileSize);
        string GetFilename(TransferFileInfo transferFileInfo);
        Guid DepotFile(string serverFileName, TransferFileInfo transferFileInfo);
        string GetPath(Guid binaryFileId);
        IList<string> GetPath(IList<Guid> binaryFileIds);
        string CompressFiles(string[] filenames);
        void DecompressFiles(string archiveFile);
    }
}
