using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using PELDEBEX.ServerCluster.BinaryFile;

namespace PELDEBEX.ServerCluster
{
    public static class Program
    {
        public const string ObjectUri = "FileTransferServer";

        /// <summary>
        /// Publishes the file transfer service: Program DEPOT PORT.
        /// </summary>
        public static void Main(string[] args)
        {
            var port = int.Parse(args[1]);
            Start(args[0], port);
            Console.WriteLine("tcp://127.0.0.1:{0}/{1}", port, ObjectUri);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Publishes a FileTransferServer over the depot on a TcpChannel of the port, and returns the channel.
        /// </summary>
        public static TcpChannel Start(string depotPath, int port)
        {
            var server = new FileTransferServer(new FileStorageManager(depotPath), new GuidGenerator());
            var serverSinks = new BinaryServerFormatterSinkProvider { Next = new ClientIPServerChannelSink() };
            var channel = new TcpChannel(new Hashtable { ["port"] = port }, new BinaryClientFormatterSinkProvider(), serverSinks);
            ChannelServices.RegisterChannel(channel, false);
            RemotingServices.Marshal(server, ObjectUri);
            return channel;
        }
    }
}
