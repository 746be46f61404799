using System;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Platform;

namespace Unity.Licensing.Client.Services
{
    /// <summary>
    /// Represents a floating session and supports managing the queue that represents a floating session's access across client processes.
    /// </summary>
    public class CrossProcessFloating : IDisposable
    {
        string m_FloatingToken;
        /// <summary>
        /// The queue is keyed by the floating token, which is how separate processes holding the
        /// same token share one queue.
        /// </summary>
        MutexWaitingQueue m_MutexWaitingQueue;

        /// <summary>
        /// Initializes a new instance of <see cref="CrossProcessFloating"/> with the specified floating token.
        /// </summary>
        /// <param name="floatingToken">A floating token.</param>
        /// <param name="logger">A logger</param>
        public CrossProcessFloating(string floatingToken, ILogger logger)
        {
            m_FloatingToken = floatingToken;
            m_MutexWaitingQueue = new MutexWaitingQueue(m_FloatingToken, logger);
            // Subscribed in the constructor so the handler is in place before Start can join the
            // queue and acquire the mutex.
            m_MutexWaitingQueue.OnMutexAcquired += OnMutexAcquired;
        }

        /// <summary>
        /// Adds the session to the end of the queue. Once the session is in the front of the queue, the floating session will be resumed.
        /// </summary>
        public void Start()
        {
            // Returns after joining; StartRenewFloating is raised later, when this session reaches
            // the front.
            m_MutexWaitingQueue.GetInQueue();
        }

        void OnMutexAcquired()
        {
            // The token is passed through so handlers know which session to renew; with no
            // subscribers nothing happens.
            StartRenewFloating?.Invoke(m_FloatingToken);
        }

        /// <summary>
        /// Is raised when the session becomes the first in the queue and should resume its operation (e.g. periodic renew calls).
        /// </summary>
        public event Action<string> StartRenewFloating;

        /// <summary>
        /// Checks whether queue with the specified lease token exists.
        /// </summary>
        /// <param name="leaseToken">The lease token whose queue should be checked.</param>
        /// <returns>
        ///   <c>true</c> if queue with the specified token exists; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsTracked(string leaseToken)
        {
            // Static, so any process can check a token without creating or joining a queue.
            return MutexWaitingQueue.IsUsed(leaseToken);
        }

        /// <summary>
        /// Checks whether session holds the queue's mutex.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if session holds the queue's mutex; otherwise, <c>false</c>.
        /// </returns>
        public bool HasFile()
        {
            // Despite the name, this reports only whether this session currently holds the queue's
            // mutex.
            return m_MutexWaitingQueue.IsHoldingMutex;
        }

        /// <summary>
        /// Removes the session from the queue and releases the mutex if it's currently possesses it.
        /// </summary>
        /// <returns>
        /// <c>true</c> if the session was the last session in the queue before being removed; otherwise, <c>false</c>.
        /// </returns>
        public bool QuitQueueAndCheckIfLast()
        {
            return m_MutexWaitingQueue.QuitAndCheckIfLast();
        }

        /// <inheritdoc />
        public void Dispose()
        {
            if (m_MutexWaitingQueue is not null)
            {
                // Unsubscribed before disposing the queue so no acquisition callback reaches this
                // object once it is torn down.
                m_MutexWaitingQueue.OnMutexAcquired -= OnMutexAcquired;
                m_MutexWaitingQueue.Dispose();
            }
        }
    }
}
