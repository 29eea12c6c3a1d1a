/*
 * Starts the server as Program.Start does and drives it through a TCP remoting proxy: upload,
 * download, parallel chunk reads and writes on one session, and a remote
 * InvalidParameterException.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using PELDEBEX.ServerCluster.BinaryFile.Delegate;
using PELDEBEX.ServerCluster.CustomException;
using Xunit;

namespace PELDEBEX.ServerCluster.Tests
{
    public class RemotingTests
    {
        [Fact]
        public void RemoteClientUploadsThenDownloadsThroughTheStartedServer()
        {
            // Port 0 makes the system pick a free port, which is released again so the channel can
            // bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var channel = Program.Start(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), port);
            try
            {
                // GetObject builds a proxy only; the first call connects.
                var server = (IFileTransferServer)Activator.GetObject(typeof(IFileTransferServer), "tcp://127.0.0.1:" + port + "/FileTransferServer");
                var bytes = Transfer.RandomBytes(64000);
                var fileId = server.CloseWriteFile(Transfer.Upload(server, bytes, 1));

                var sessionId = server.OpenReadFile(fileId, out _, out _);
                Assert.Equal(bytes, Transfer.ReadToEnd(server, sessionId));
                for (var round = 0; round < 20; round++)
                {
                    // AsOrdered keeps the chunk order while eight reads run at once; 16 chunks of
                    // 4000 rebuild the 64000 bytes.
                    var chunks = Enumerable.Range(0, 16).AsParallel().AsOrdered().WithDegreeOfParallelism(8)
                        .Select(i => Transfer.ReadChunk(server, sessionId, i * 4000, 4000)).ToArray();
                    Assert.Equal(bytes, chunks.SelectMany(chunk => chunk).ToArray());

                    var uploadId = server.OpenWriteFile(Transfer.Info(2), out _);
                    // The 16 chunks arrive in any order, so a matching file shows that each write
                    // lands at its offset.
                    Enumerable.Range(0, 16).AsParallel().WithDegreeOfParallelism(8)
                        .ForAll(i => Transfer.Write(server, uploadId, bytes, i * 4000, i * 4000 + 4000, 4000));
                    Assert.Equal(bytes, Transfer.ReadToEnd(server, server.OpenReadFile(server.CloseWriteFile(uploadId), out _, out _)));
                }
                Assert.Throws<InvalidParameterException>(() => server.ReadChunk("", 0, 10, out _, out _));
            }
            finally
            {
                // Unregistering frees the port and the channel name for later tests.
                ChannelServices.UnregisterChannel(channel);
            }
        }
    }
}
