/*
 * Keeps a set of reusable items, each either locked (handed out) or unlocked (idle), with both
 * sets guarded by one lock. A derived class supplies creation, validation and expiry. Initialize
 * should run once the derived class is ready, filling the pool to its minimum size. Acquire hands
 * out a valid idle item, creates a new one, or queues the caller when the maximum is reached.
 * Release either returns the item to the idle set or passes it straight to the oldest queued
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace VALMEBEX.Server
{
    public abstract class Pool<T>
    {
        #region Nested Types

        /// <summary>
        /// One blocked Acquire call. Release stores the handed-over item here before signalling the
        /// handle, so the waiter reads UnlockedItem only after waking.
        /// </summary>
        private class QueuedAcquire
        {
            public AutoResetEvent WaitHandle { get; set; }
            public T UnlockedItem { get; set; }

            public QueuedAcquire()
            {
                WaitHandle = new AutoResetEvent(false);
            }
        }

        #endregion

        /// <summary>
        /// Create builds an item synchronously and CreateAsync hands one to its callback later.
        /// Validate decides whether an idle item may be handed out, and Expire receives each item
        /// that failed validation.
        /// </summary>
        protected abstract T Create();
        protected abstract void CreateAsync(SingleAction<T> callback);
        protected abstract bool Validate(T item);
        protected abstract void Expire(T item);

        /// <summary>
        /// Both bounds are optional: null means no minimum is kept and no maximum is enforced.
        /// </summary>
        private int? MinSize;
        private int? MaxSize;

        /// <summary>
        /// Items handed to a queued caller stay in the locked set, so each item is counted once.
        /// </summary>
        public int Count
        {
            get
            {
                int count;

                lock (ItemsLock)
                {
                    count = LockedItems.Count + UnlockedItems.Count;
                }

                return count;
            }
        }

        public int LockedCount
        {
            get
            {
                int count;

                lock (ItemsLock)
                {
                    count = LockedItems.Count;
                }

                return count;
            }
        }

        public int UnlockedCount
        {
            get
            {
                int count;

                lock (ItemsLock)
                {
                    count = UnlockedItems.Count;
                }

                return count;
            }
        }

        /// <summary>
        /// An item sits in at most one of these sets. Every read or change of them, and of
        /// QueuedAcquires, happens under ItemsLock.
        /// </summary>
        private HashSet<T> LockedItems = new HashSet<T>();
        private HashSet<T> UnlockedItems = new HashSet<T>();
        private object ItemsLock = new object();
        private Queue<QueuedAcquire> QueuedAcquires = new Queue<QueuedAcquire>();

        public Pool() : this(null)
        {
        }

        public Pool(int? minSize) : this(minSize, null)
        {
        }

        public Pool(int? minSize, int? maxSize)
        {
            MinSize = minSize;
            MaxSize = maxSize;
        }

        /// <summary>
        /// Initialize the pool for use (eg after any derived class is done initializing).
        /// </summary>
        /// <param name="async">If set to <c>true</c> creates the minimum initial pool size asynchronously.</param>
        public void Initialize(bool async = false)
        {
            // With no minimum, nothing is created up front and Acquire creates items on demand.
            if (MinSize != null)
            {
                if (async)
                {
                    // One shared callback adds each item and counts it. The call that brings the
                    // count to MinSize releases the wait below, so Initialize returns only after
                    // all items exist; with MinSize 0 it returns at once.
                    SingleAction<T> addItem = null;
                    var created = 0;
                    var waitHandle = new AutoResetEvent(false);

                    // Create async
                    for (var i = 0; i < MinSize; i++)
                    {
                        CreateAsync(addItem ?? (addItem = (item) =>
                            {
                                lock (ItemsLock)
                                {
                                    UnlockedItems.Add(item);
                                }

                                var newCount = Interlocked.Increment(ref created);

                                if (newCount == MinSize)
                                    // Finished
                                    waitHandle.Set();
                            }
                        ));
                    }

                    // Wait for initial items
                    if (MinSize > 0)
                        waitHandle.WaitOne();
                }
                else
                {
                    // Create synchronously
                    for (var i = 0; i < MinSize; i++)
                    {
                        var item = Create();

                        lock (ItemsLock)
                        {
                            UnlockedItems.Add(item);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Acquires a pooled item, either an existing unlocked item or a newly created one.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="System.InvalidOperationException">This should not happen!</exception>
        public T Acquire()
        {
            QueuedAcquire queuedAcquire = null;

            lock (ItemsLock)
            {
                while (true)
                {
                    // Example with MinSize 2 and MaxSize 3: the first two calls take the idle
                    // items, and the third creates a new one because only two are locked. The
                    // fourth finds three locked and queues until a Release.
                    if (UnlockedItems.Count == 0)
                    {
                        if (MaxSize != null && LockedItems.Count == MaxSize)
                        {
                            // Wait for unlocked item.
                            queuedAcquire = new QueuedAcquire();
                            QueuedAcquires.Enqueue(queuedAcquire);
                            // Leaving the loop keeps the wait outside the lock, so Release can
                            // take the lock and signal this caller.
                            break;
                        }
                        else
                        {
                            // Add new locked item
                            var item = Create();
                            LockedItems.Add(item);
                            return item;
                        }
                    }
                    else
                    {
                        // Check entire pool, filtering out expired items.
                        var item = UnlockedItems.First();

                        // Invalid items are removed and expired one per pass. A replacement, added
                        // when the pool drops below MinSize, is validated on the next pass.
                        if (item != null && Validate(item))
                        {
                            // Valid for use.
                            UnlockedItems.Remove(item);
                            LockedItems.Add(item);
                            return item;
                        }

                        // No matches, recycle item and create an replacement (if needed)
                        UnlockedItems.Remove(item);

                        if (item != null)
                            Expire(item);

                        if (MinSize != null && Count < MinSize)
                            UnlockedItems.Add(Create());
                    }
                }
            }

            if (queuedAcquire != null)
            {
                queuedAcquire.WaitHandle.WaitOne();
                queuedAcquire.WaitHandle.Dispose();
                return queuedAcquire.UnlockedItem;
            }

            throw new InvalidOperationException();
        }

        /// <summary>
        /// Releases the specified locked item after use.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <exception cref="System.ArgumentException">Item not recognized.</exception>
        public void Release(T item)
        {
            lock (ItemsLock)
            {
                // An item that is not currently locked, such as one already released, is rejected.
                if (item == null || !LockedItems.Contains(item))
                    throw new ArgumentException("Item not recognized.");

                if (QueuedAcquires.Count == 0)
                {
                    LockedItems.Remove(item);
                    UnlockedItems.Add(item);
                }
                else
                {
                    // Queued callers are served oldest first. The item passes from caller to
                    // caller without entering the idle set, so it stays locked throughout.
                    var queuedAcquire = QueuedAcquires.Dequeue();
                    queuedAcquire.UnlockedItem = item;
                    queuedAcquire.WaitHandle.Set();
                }
            }
        }
    }
}
