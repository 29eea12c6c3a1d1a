using System;
using System.IO;

namespace PELDEBEX.ServerCluster.Object
{
    /// <summary>
    /// A buffer of bytes that crosses the remoting boundary as one chunk of a file.
    /// </summary>
    [Serializable]
    public class DataObj
    {
        private readonly byte[] _data;

        public DataObj(int size)
        {
            _data = new byte[size];
        }

        public int Size => _data.Length;

        /// <summary>
        /// Reads up to count bytes from the stream, until it ends, and returns how many were read.
        /// </summary>
        public int ReadFromStream(Stream stream, int count)
        {
            var total = 0;
            int read;
            while (total < count && (read = stream.Read(_data, total, count - total)) > 0)
            {
                total += read;
            }

            return total;
        }

        public void WriteToStream(Stream stream, int count)
        {
            stream.Write(_data, 0, count);
        }
    }
}
