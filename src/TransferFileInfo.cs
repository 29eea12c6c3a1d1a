using System;
using System.IO;

namespace PELDEBEX.ServerCluster.BinaryFile.Delegate
{
    public enum BinaryFileUploadType
    {
        Unknown
    }

    /// <summary>
    /// What a client tells of a file it transfers.
    /// </summary>
    [Serializable]
    public class TransferFileInfo
    {
        public TransferFileInfo(string filename, string contentType, string description, BinaryFileUploadType uploadType)
        {
            Filename = filename;
            ContentType = contentType;
            Description = description;
            UploadType = uploadType;
            if (File.Exists(filename))
                FileSize = new FileInfo(filename).Length;
        }

        public string Filename { get; }
        public string ContentType { get; }
        public string Description { get; }
        public BinaryFileUploadType UploadType { get; }

        /// <summary>
        /// The client's id of the transfer, -1 when it gave none; an upload resumes on it.
        /// </summary>
        public int Id { get; set; } = -1;

        public long FileSize { get; }
    }
}
