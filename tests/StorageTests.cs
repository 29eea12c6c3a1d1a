/*
 * Tests the FileTransferServer over a real FileStorageManager, with a fresh depot folder for each
 * server. It covers chunked upload and download by id, resuming an upload, the temp and sync
 * closes, duplication, depoting a delivered file, id-to-path lookups, and moving files between
 * depots by zip.
 */
using System;
using System.IO;
using PELDEBEX.ServerCluster.BinaryFile;
using Xunit;

namespace PELDEBEX.ServerCluster.Tests
{
    public class StorageTests
    {
        /// <summary>
        /// xUnit builds a new instance per test; the seed 3500 makes the bytes the same on each
        /// run.
        /// </summary>
        private readonly byte[] _bytes = Transfer.RandomBytes(3500);

        private static FileTransferServer NewServer()
        {
            // A random folder name keeps tests from sharing a depot.
            var depot = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            return new FileTransferServer(new FileStorageManager(depot), new GuidGenerator());
        }

        [Fact]
        public void UploadsInChunksThenDownloadsById()
        {
            var server = NewServer();
            var sessionId = server.OpenWriteFile(Transfer.Info(1), out var offset);
            // A new transfer id has nothing written yet, so writing starts at offset 0.
            Assert.Equal(0, offset);
            Transfer.Write(server, sessionId, _bytes, 0, _bytes.Length);
            var fileId = server.CloseWriteFile(sessionId);

            var readId = server.OpenReadFile(fileId, out var fileSize, out var filename);
            Assert.Equal(_bytes.Length, fileSize);
            // The filename out value is expected to be the depot path of the id, not the client's
            // name.
            Assert.Equal(server.GetPath(fileId), filename);
            Assert.Equal(_bytes, Transfer.ReadToEnd(server, readId));
        }

        [Fact]
        public void ResumesAnUnclosedUploadWithTheSameIdWhereItStopped()
        {
            var server = NewServer();
            var sessionId = server.OpenWriteFile(Transfer.Info(2), out _);
            Transfer.Write(server, sessionId, _bytes, 0, 2000);

            // Opening again with the same transfer id before closing should return the same
            // session and the offset already reached, 2000, so the rest continues from there.
            Assert.Equal(sessionId, server.OpenWriteFile(Transfer.Info(2), out var offset));
            Assert.Equal(2000, offset);
            Transfer.Write(server, sessionId, _bytes, offset, _bytes.Length);
            Assert.Equal(_bytes, File.ReadAllBytes(server.GetPath(server.CloseWriteFile(sessionId))));
        }

        [Fact]
        public void ClosesUploadsAsTempAndSyncFiles()
        {
            var server = NewServer();
            var tempFile = server.CloseWriteTempFile(Transfer.Upload(server, _bytes, 3));
            // CloseWriteTempFile should move the upload into the system temp folder, not the
            // depot.
            Assert.StartsWith(Path.GetTempPath(), tempFile);
            Assert.Equal(_bytes, File.ReadAllBytes(tempFile));

            var syncFile = server.CloseWriteSyncFile(Transfer.Upload(server, _bytes, 4));
            Assert.Equal(_bytes, File.ReadAllBytes(syncFile));
        }

        [Fact]
        public void DuplicatesAStoredFileUnderANewId()
        {
            var server = NewServer();
            var fileId = server.CloseWriteFile(Transfer.Upload(server, _bytes, 5));

            var duplicateId = server.Duplicate(fileId);
            Assert.NotEqual(fileId, duplicateId);
            Assert.Equal(_bytes, File.ReadAllBytes(server.GetPath(duplicateId)));
        }

        [Fact]
        public void DepotsADeliveredFileAndGivesPathsOfKnownIdsOnly()
        {
            var server = NewServer();
            var info = Transfer.Info(6);
            var deliveredFile = server.GetFilename(info);
            File.WriteAllBytes(deliveredFile, _bytes);

            var fileId = server.DepotFile(deliveredFile, info);
            Assert.Equal(_bytes, File.ReadAllBytes(server.GetPath(fileId)));
            // An id that was never stored maps to null in its place in the list, instead of
            // throwing.
            Assert.Equal(new[] { server.GetPath(fileId), null }, server.GetPath(new[] { fileId, Guid.NewGuid() }));
        }

        [Fact]
        public void CompressedFilesUnpackIntoAnotherDepotUnderTheirIds()
        {
            var server = NewServer();
            var first = server.CloseWriteFile(Transfer.Upload(server, _bytes, 7));
            var otherBytes = Transfer.RandomBytes(10);
            var second = server.CloseWriteFile(Transfer.Upload(server, otherBytes, 8));
            // The zip holds the two depot files; DecompressFiles on another server's depot should
            // place them under the same ids.
            var zip = server.CompressFiles(new[] { server.GetPath(first), server.GetPath(second) });

            var otherServer = NewServer();
            otherServer.DecompressFiles(zip);
            Assert.Equal(_bytes, File.ReadAllBytes(otherServer.GetPath(first)));
            Assert.Equal(otherBytes, File.ReadAllBytes(otherServer.GetPath(second)));
        }
    }
}
