using System;
using Xunit;

namespace VALMEBEX.Server.Tests
{
    public class PoolTests
    {
        class TestPool : Pool<object>
        {
            public TestPool(int? minSize, int? maxSize) : base(minSize, maxSize) { }

            protected override object Create() { return new object(); }
            protected override void CreateAsync(SingleAction<object> callback) { callback(new object()); }
            protected override bool Validate(object item) { return true; }
            protected override void Expire(object item) { }
        }

        [Fact]
        public void AcquireAndReleaseMoveItemsBetweenSets()
        {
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
    }
}
