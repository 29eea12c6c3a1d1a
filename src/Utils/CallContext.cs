namespace PELDEBEX.Utils.Common
{
    /// <summary>
    /// The data of the current remoting call, over the framework's CallContext.
    /// </summary>
    public static class CallContext
    {
        /// <summary>
        /// The IPAddress of the client that makes the call; the server start puts it there.
        /// </summary>
        public const string ClientIPAddressKey = "ClientIPAddress";

        public static object GetData(string key)
        {
            return System.Runtime.Remoting.Messaging.CallContext.GetData(key);
        }

        public static void SetData(string key, object data)
        {
            System.Runtime.Remoting.Messaging.CallContext.SetData(key, data);
        }
    }
}
