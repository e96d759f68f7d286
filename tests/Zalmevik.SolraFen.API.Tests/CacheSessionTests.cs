using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

namespace Zalmevik.SolraFen.API.Tests
{
    public class CacheSessionTests
    {
        [Fact]
        public void SessionLeftToTheFinalizerReleasesItsThreadsCache()
        {
            bool cachedWhileOpen = false;
            bool cachedAfterFinalize = true;
            // Cache is read on the thread that opened the session, because the test is about that
            // thread's cache.
            Thread thread = new Thread(() =>
            {
                cachedWhileOpen = OpenAndDrop();
                // Up to three collections run, stopping as soon as the cache is gone.
                for (int i = 0; i < 3 && CacheSession.Cache != null; i++)
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
                cachedAfterFinalize = CacheSession.Cache != null;
            });
            thread.Start();
            thread.Join();

            Assert.True(cachedWhileOpen);
            Assert.False(cachedAfterFinalize);
        }

        /// <summary>
        /// NoInlining keeps the session's only reference inside this frame, so it can be collected
        /// once the method returns.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool OpenAndDrop()
        {
            new CacheSession(null);
            return CacheSession.Cache != null;
        }
    }
}
