/*
 * Keeps stored files in one depot folder, each named by its Guid, and makes unique names in a temp
 * subfolder for incoming uploads. Save and Duplicate draw a new Guid and move or copy onto the
 * name GetFilename builds from it, so the returned id is the only handle to the stored file.
 * SaveTempFile moves a file to the system temp folder instead.
 */
using System;
using System.IO;
using PELDEBEX.ServerCluster.BinaryFile.Delegate;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.BinaryFile
{
    /// <summary>
    /// Stores files in a depot folder, each under its id; uploads are written in its temp folder.
    /// </summary>
    public class FileStorageManager : IFileStorageManager
    {
        private readonly string _depotPath;
        private readonly string _tempPath;

        public FileStorageManager(string depotPath)
        {
            // The full path keeps every built name absolute; CreateDirectory also makes the depot,
            // and does nothing if the folders already exist.
            _depotPath = Path.GetFullPath(depotPath);
            _tempPath = Path.Combine(_depotPath, "temp");
            Directory.CreateDirectory(_tempPath);
        }

        public string GetDepotPath()
        {
            return _depotPath;
        }

        public string GetFilename(Guid binaryFileId)
        {
            return Path.Combine(_depotPath, binaryFileId.ToString());
        }

        public string GetFilename(TransferFileInfo transferFileInfo)
        {
            return Disk.GetTempFileNameWithFullPath(_tempPath, Path.GetExtension(transferFileInfo.Filename));
        }

        public Guid Save(string filename, TransferFileInfo transferFileInfo)
        {
            var binaryFileId = Guid.NewGuid();
            File.Move(filename, GetFilename(binaryFileId));
            return binaryFileId;
        }

        public string SaveTempFile(string filename)
        {
            var tempFilename = Disk.GetTempFileNameWithFullPath(null, Path.GetExtension(filename));
            File.Move(filename, tempFilename);
            return tempFilename;
        }

        public Guid Duplicate(Guid binaryFileId)
        {
            var duplicateId = Guid.NewGuid();
            File.Copy(GetFilename(binaryFileId), GetFilename(duplicateId));
            return duplicateId;
        }
    }
}
