/*
 * Drives Pool<object> through TestPool, whose hooks create plain objects, reject the item marked
 * Stale, record the last expired item and create items on a worker thread. The tests follow items
 * between the locked and unlocked sets, and check replacement of invalid items, blocking at the
 * maximum size, and release of items that are not locked.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace VALMEBEX.Server.Tests
{
    public class PoolTests
    {
        class TestPool : Pool<object>
        {
            public object Stale, Expired;

            public TestPool(int? minSize, int? maxSize) : base(minSize, maxSize) { }

            protected override object Create() { return new object(); }
            /// <summary>
            /// Every item is valid except the one a test has marked Stale.
            /// </summary>
            protected override bool Validate(object item) { return item != Stale; }
            protected override void Expire(object item) { Expired = item; }

            protected override void CreateAsync(SingleAction<object> callback)
            {
                Task.Run(() =>
                {
                    // The delay makes each callback land after CreateAsync has returned, so the
                    // async Initialize test passes only if Initialize waits for the callbacks.
                    Thread.Sleep(50);
                    callback(new object());
                });
            }
        }

        [Fact]
        public void AcquireAndReleaseMoveItemsBetweenSets()
        {
            // Minimum size 2 with no maximum; Initialize is expected to fill the pool with 2
            // unlocked items.
            var pool = new TestPool(2, null);
            pool.Initialize();
            Assert.Equal(2, pool.UnlockedCount);

            var item = pool.Acquire();
            Assert.Equal(1, pool.LockedCount);
            Assert.Equal(1, pool.UnlockedCount);

            pool.Release(item);
            Assert.Equal(0, pool.LockedCount);
            Assert.Equal(2, pool.Count);
        }

        [Fact]
        public void InvalidItemIsExpiredAndReplaced()
        {
            var pool = new TestPool(1, null);
            pool.Initialize();
            var first = pool.Acquire();
            pool.Release(first);
            pool.Stale = first;

            var second = pool.Acquire();

            Assert.NotSame(first, second);
            Assert.Same(first, pool.Expired);
            // Count stays 1: the stale item is dropped and its replacement counted.
            Assert.Equal(1, pool.Count);
        }

        [Fact]
        public void AcquireAtMaxSizeWaitsForRelease()
        {
            var pool = new TestPool(null, 1);
            var item = pool.Acquire();

            var waiting = Task.Run(() => pool.Acquire());
            // With maxSize 1 and the only item locked, the second Acquire must still be blocked
            // after 200 ms.
            Assert.False(waiting.Wait(200));
            pool.Release(item);

            Assert.True(waiting.Wait(10000));
            // The waiter receives the released item rather than a newly created one.
            Assert.Same(item, waiting.Result);
            Assert.Equal(1, pool.LockedCount);
        }

        [Fact]
        public void ReleaseOfAnUnknownItemThrows()
        {
            var pool = new TestPool(null, null);
            var item = pool.Acquire();
            pool.Release(item);

            // A second release of the same item throws, and so does an object the pool never
            // handed out.
            Assert.Throws<ArgumentException>(() => pool.Release(item));
            Assert.Throws<ArgumentException>(() => pool.Release(new object()));
        }

        [Fact]
        public void AsyncInitializeWaitsForEveryCallback()
        {
            var pool = new TestPool(3, null);

            pool.Initialize(async: true);

            Assert.Equal(3, pool.UnlockedCount);
        }
    }
}
