using System;
using PELDEBEX.ServerCluster.BinaryFile.Delegate;

namespace PELDEBEX.ServerCluster.BinaryFile
{
    /// <summary>
    /// The store of the files that the service transfers.
    /// </summary>
    public interface IFileStorageManager
    {
        string GetFilename(Guid binaryFileId);
        string GetFilename(TransferFileInfo transferFileInfo);
        Guid Save(string filename, TransferFileInfo transferFileInfo);
        string SaveTempFile(string filename);
        Guid Duplicate(Guid binaryFileId);
        string GetDepotPath();
    }
}
