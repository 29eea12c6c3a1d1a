/*
 * Supplies new random Guids through IGuid, which the file transfer server's constructor takes.
 */
using System;

namespace PELDEBEX.ServerCluster.BinaryFile
{
    public interface IGuid
    {
        Guid NewGuid();
    }

    public class GuidGenerator : IGuid
    {
        public Guid NewGuid()
        {
            return Guid.NewGuid();
        }
    }
}
