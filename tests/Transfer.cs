/*
 * A test client of IFileTransferServer: it makes repeatable random data, reads one chunk or a
 * whole file, writes a byte range in chunks, and uploads in one call.
 */
using System;
using System.IO;
using PELDEBEX.ServerCluster.BinaryFile.Delegate;
using PELDEBEX.ServerCluster.Object;

namespace PELDEBEX.ServerCluster.Tests
{
    /// <summary>
    /// What a client of the service does: read an opened file chunk by chunk, write one in chunks.
    /// </summary>
    internal static class Transfer
    {
        public static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            // Seeding with the count gives the same bytes for the same length on every run.
            new Random(count).NextBytes(bytes);
            return bytes;
        }

        public static byte[] ReadChunk(IFileTransferServer server, string sessionId, long offset, int chunkSize)
        {
            using (var received = new MemoryStream())
            {
                // Only the first readBytes of the buffer hold data, so only those are copied.
                server.ReadChunk(sessionId, offset, chunkSize, out _, out var readBytes).WriteToStream(received, readBytes);
                return received.ToArray();
            }
        }

        public static byte[] ReadToEnd(IFileTransferServer server, string sessionId, long offset = 0, int chunkSize = 1000)
        {
            using (var received = new MemoryStream())
            {
                bool isComplete;
                // The offset advances by readBytes, not chunkSize, so a short read is followed by
                // the very next byte.
                do
                {
                    var chunk = server.ReadChunk(sessionId, offset, chunkSize, out isComplete, out var readBytes);
                    chunk.WriteToStream(received, readBytes);
                    offset += readBytes;
                } while (!isComplete);

                return received.ToArray();
            }
        }

        public static void Write(IFileTransferServer server, string sessionId, byte[] bytes, long from, long to, int chunkSize = 1000)
        {
            var source = new MemoryStream(bytes);
            for (var offset = from; offset < to; offset += chunkSize)
            {
                // Each chunk is cut to the bytes left before to: writing from 2000 to 3500 in
                // 1000s sends 1000, then 500.
                source.Position = offset;
                var chunk = new DataObj(chunkSize);
                var count = chunk.ReadFromStream(source, (int)Math.Min(chunkSize, to - offset));
                server.WriteChunk(sessionId, chunk, offset, count);
            }
        }

        public static TransferFileInfo Info(int id)
        {
            return new TransferFileInfo("upload.bin", null, null, BinaryFileUploadType.Unknown) { Id = id };
        }

        public static string Upload(IFileTransferServer server, byte[] bytes, int id)
        {
            var sessionId = server.OpenWriteFile(Info(id), out var offset);
            // Writing starts at the offset the server returns, so a resumed upload sends only what
            // is missing.
            Write(server, sessionId, bytes, offset, bytes.Length);
            return sessionId;
        }
    }
}
