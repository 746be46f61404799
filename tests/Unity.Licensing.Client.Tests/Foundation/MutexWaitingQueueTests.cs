/*
 * Checks that two waiting queues on the same named mutex take turns. The first to join acquires it
 * and raises its event, and the second waits until the first quits. The name counts as in use
 * until the last holder quits.
 */
using System;
using System.Threading;
using Microsoft.Extensions.Logging.Abstractions;
using Unity.Licensing.Platform;
using Xunit;

namespace Unity.Licensing.Client.Tests.Foundation
{
    public class MutexWaitingQueueTests
    {
        private static readonly TimeSpan k_Timeout = TimeSpan.FromSeconds(10);

        [Fact]
        public void TheMutexIsHandedOverToTheNextHolderInTheQueue()
        {
            // A fresh name for each run, so no other process or earlier run holds this mutex.
            var lockName = "lease-" + Guid.NewGuid();
            using var first = new MutexWaitingQueue(lockName, NullLogger.Instance);
            using var second = new MutexWaitingQueue(lockName, NullLogger.Instance);
            using var firstAcquired = new ManualResetEventSlim();
            using var secondAcquired = new ManualResetEventSlim();
            first.OnMutexAcquired += firstAcquired.Set;
            second.OnMutexAcquired += secondAcquired.Set;
            // Nothing has joined yet, so the name is free.
            Assert.False(MutexWaitingQueue.IsUsed(lockName));

            first.GetInQueue();
            Assert.True(firstAcquired.Wait(k_Timeout));
            Assert.True(first.IsHoldingMutex);
            Assert.True(MutexWaitingQueue.IsUsed(lockName));

            second.GetInQueue();
            // This one-second wait must time out, because the first queue still holds the mutex.
            Assert.False(secondAcquired.Wait(TimeSpan.FromSeconds(1)));
            Assert.False(second.IsHoldingMutex);

            // Returns false because another queue is still waiting, and quitting hands the mutex
            // over to it.
            Assert.False(first.QuitAndCheckIfLast());
            Assert.False(first.IsHoldingMutex);
            Assert.True(secondAcquired.Wait(k_Timeout));
            Assert.True(second.IsHoldingMutex);
            Assert.True(MutexWaitingQueue.IsUsed(lockName));

            // The last holder quitting returns true, and the name is then no longer in use.
            Assert.True(second.QuitAndCheckIfLast());
            Assert.False(MutexWaitingQueue.IsUsed(lockName));
        }
    }
}
