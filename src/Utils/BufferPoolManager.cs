using System.Collections.Concurrent;
using PELDEBEX.ServerCluster.Object;

namespace PELDEBEX.Utils.ObjectPool
{
    /// <summary>
    /// Pools of DataObj buffers, one pool a size, so that buffers handed back are reused.
    /// </summary>
    public sealed class BufferPoolManager
    {
        public static BufferPoolManager Instance { get; } = new BufferPoolManager();

        private readonly ConcurrentDictionary<int, ConcurrentBag<DataObj>> _pools = new ConcurrentDictionary<int, ConcurrentBag<DataObj>>();

        public ObjectPoolObjectWrapper<DataObj> GetObject(int size)
        {
            var pool = _pools.GetOrAdd(size, _ => new ConcurrentBag<DataObj>());
            if (!pool.TryTake(out var buffer))
                buffer = new DataObj(size);

            return new ObjectPoolObjectWrapper<DataObj>(buffer, pool.Add);
        }
    }
}
