/*
 * Tests downloads from a FileTransferServer made without storage: reading by path in chunks,
 * seeking, closing with or without deleting, and the exceptions for bad input.
 */
using System;
using System.IO;
using System.Linq;
using PELDEBEX.ServerCluster.BinaryFile;
using PELDEBEX.ServerCluster.BinaryFile.Delegate;
using PELDEBEX.ServerCluster.CustomException;
using Xunit;

namespace PELDEBEX.ServerCluster.Tests
{
    public class DownloadTests
    {
        [Fact]
        public void DownloadsFileByPathInChunksSeeksAndDeletesOnlyWhenAsked()
        {
            // With 1000-byte chunks, 4500 bytes take four full reads and one of 500.
            var bytes = Transfer.RandomBytes(4500);
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, bytes);
            var server = new FileTransferServer();

            var sessionId = server.OpenReadFile(path, out var fileSize);
            Assert.Equal(bytes.Length, fileSize);
            Assert.Equal(bytes, Transfer.ReadToEnd(server, sessionId));

            // The seek moves the session back, so the read from 4000 should return the last 500
            // bytes.
            server.SeekReadFile(sessionId, 4000);
            Assert.Equal(bytes.Skip(4000).ToArray(), Transfer.ReadToEnd(server, sessionId, 4000));

            server.CloseReadFile(sessionId, false);
            Assert.True(File.Exists(path));
            // Only a close with deleteFileAfterClose true removes the file, hence a second session
            // on the same path.
            server.CloseReadFile(server.OpenReadFile(path, out _), true);
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void RejectsEmptyAndUnknownSessionsMissingFilesAndCallsWithoutStorage()
        {
            var server = new FileTransferServer();

            Assert.Throws<InvalidParameterException>(() => server.ReadChunk("", 0, 10, out _, out _));
            Assert.Throws<InvalidParameterException>(() => server.CloseReadFile(Guid.NewGuid().ToString(), false));
            Assert.Throws<FileNotFoundException>(() => server.OpenReadFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), out _));
            var info = new TransferFileInfo("a.bin", null, null, BinaryFileUploadType.Unknown);
            // With no storage manager, uploading is expected to be refused with
            // NotSupportedException.
            Assert.Throws<NotSupportedException>(() => server.OpenWriteFile(info, out _));
        }
    }
}
