using System;
using System.IO;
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
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var channel = Program.Start(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), port);
            try
            {
                var server = (IFileTransferServer)Activator.GetObject(typeof(IFileTransferServer), "tcp://127.0.0.1:" + port + "/FileTransferServer");
                var bytes = Transfer.RandomBytes(3500);
                var fileId = server.CloseWriteFile(Transfer.Upload(server, bytes, 1));

                Assert.Equal(bytes, Transfer.ReadToEnd(server, server.OpenReadFile(fileId, out _, out _)));
                Assert.Throws<InvalidParameterException>(() => server.ReadChunk("", 0, 10, out _, out _));
            }
            finally
            {
                ChannelServices.UnregisterChannel(channel);
            }
        }
    }
}
