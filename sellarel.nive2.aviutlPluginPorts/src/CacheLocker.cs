/*
 * Locks the cache of the given size as soon as it is constructed, and unlocks it on Dispose, or
 * from the finalizer if Dispose was never called.
 */
using System;
using NiVE2.Utils.Cache;

namespace sellarel.nive2.aviutlPluginPorts
{
    /// <summary>
    /// キャッシュロックw用クラス.
    /// </summary>
    /// Dispose時にUnlockが呼ばれる
    /// GCにかかった時もUnlockが呼ばれる
    public class CacheLocker : LockTemporalCache, IDisposable
    {
        public CacheLocker(long dataSize) : base(dataSize)
        {
            Lock();
        }
        ~CacheLocker()
        {
            Dispose();
        }
        public void Dispose()
        {
            Unlock();
            // Dispose has already unlocked, so the finalizer is cancelled to keep it from calling
            // Unlock a second time.
            GC.SuppressFinalize(this);
        }
    }
}
