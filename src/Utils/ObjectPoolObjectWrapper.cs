using System;

namespace PELDEBEX.Utils.ObjectPool
{
    /// <summary>
    /// An object taken from a pool; Dispose hands it back.
    /// </summary>
    public class ObjectPoolObjectWrapper<T> : IDisposable
    {
        private readonly Action<T> _release;
        private bool _disposed;

        public ObjectPoolObjectWrapper(T resource, Action<T> release)
        {
            Resource = resource;
            _release = release;
        }

        public T Resource { get; }

        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            _release(Resource);
        }
    }
}
