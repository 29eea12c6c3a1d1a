using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using CallContext = PELDEBEX.Utils.Common.CallContext;

namespace PELDEBEX.ServerCluster
{
    /// <summary>
    /// A server channel sink, and its provider, that puts the client's IPAddress of each call into
    /// the call context under CallContext.ClientIPAddressKey.
    /// </summary>
    public class ClientIPServerChannelSink : IServerChannelSinkProvider, IServerChannelSink
    {
        public IServerChannelSinkProvider Next { get; set; }

        public IServerChannelSink NextChannelSink { get; private set; }

        public IDictionary Properties => null;

        public IServerChannelSink CreateSink(IChannelReceiver channel)
        {
            return new ClientIPServerChannelSink { NextChannelSink = Next.CreateSink(channel) };
        }

        public void GetChannelData(IChannelDataStore channelData)
        {
        }

        public ServerProcessing ProcessMessage(IServerChannelSinkStack sinkStack, IMessage requestMsg, ITransportHeaders requestHeaders,
            Stream requestStream, out IMessage responseMsg, out ITransportHeaders responseHeaders, out Stream responseStream)
        {
            CallContext.SetData(CallContext.ClientIPAddressKey, requestHeaders[CommonTransportKeys.IPAddress]);
            return NextChannelSink.ProcessMessage(sinkStack, requestMsg, requestHeaders, requestStream,
                out responseMsg, out responseHeaders, out responseStream);
        }

        // This sink pushes nothing on the sink stack, so no response comes back through it.
        public void AsyncProcessResponse(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers, Stream stream)
        {
            throw new NotSupportedException();
        }

        public Stream GetResponseStream(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers)
        {
            return null;
        }
    }
}
