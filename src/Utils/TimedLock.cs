using System;
using System.Threading;

namespace PELDEBEX.Utils.Common
{
    /// <summary>
    /// A Monitor lock that is entered with a timeout and released on Dispose, for use with "using".
    /// </summary>
    public struct TimedLock : IDisposable
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        private readonly object _target;

        private TimedLock(object target)
        {
            _target = target;
        }

        public static TimedLock Lock(object target)
        {
            if (!Monitor.TryEnter(target, Timeout))
                throw new TimeoutException("Could not acquire the lock within " + Timeout);

            return new TimedLock(target);
        }

        public void Dispose()
        {
            Monitor.Exit(_target);
        }
    }
}
