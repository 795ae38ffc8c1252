/*
 * Checks that OSLock holds a name exclusively until Release. OnOtherThread runs one acquire
 * attempt on a fresh thread and joins it, returning that attempt's result.
 */
using System;
using System.Threading;
using Xunit;

namespace TalroVia.Tests
{
    public class OSLockTests
    {
        private static bool OnOtherThread(Func<bool> acquire)
        {
            var acquired = false;
            var thread = new Thread(() => acquired = acquire());
            thread.Start();
            thread.Join();
            return acquired;
        }

        /// <summary>
        /// Mono's named mutexes are per process, so the second holder is another thread here.
        /// </summary>
        [Fact]
        public void NameIsHeldUntilReleased()
        {
            // The GUID keeps the name from clashing with other runs.
            var name = "talrovia-test-" + Guid.NewGuid().ToString("N");
            using (var first = new OSLock(name))
            using (var second = new OSLock(name))
            {
                Assert.True(first.AcquireWithoutWait());
                // The 100 ms timeout must expire while the first handle still holds the name.
                Assert.False(OnOtherThread(() => second.Acquire(TimeSpan.FromMilliseconds(100))));

                first.Release();
                Assert.True(OnOtherThread(() =>
                {
                    var acquired = second.AcquireWithoutWait();
                    // The lock is released on the thread that acquired it, before that thread
                    // ends.
                    second.Release();
                    return acquired;
                }));
            }
        }
    }
}
