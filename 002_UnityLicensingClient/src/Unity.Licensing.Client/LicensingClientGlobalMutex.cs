/*
 * Holds a system-wide named mutex for one pipe name, so a process can tell whether it is the first
 * to claim that name. The constructor starts a dedicated thread that tries to create and own the
 * mutex. It blocks until that thread reports the outcome, so MutexAcquired is final once
 * construction returns. A mutex must be released by the thread that owns it, so the owning thread
 * waits on an event instead of exiting. Dispose wakes that thread, lets it release the mutex, and
 * joins it.
 */
using System;
using System.Threading;

using Microsoft.Extensions.Logging;

using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client
{
    class GlobalMutex : IDisposable
    {
        internal const string GlobalUnityLicensingClientMutexPrefix = "Unity.Licensing.Client.Pipe.";
        readonly ILogger m_Logger;
        readonly string m_PipeName;

        Thread m_AcquireMutexThread;
        bool m_MutexAcquired;

        public bool MutexAcquired
        {
            get => m_MutexAcquired;
        }

        ManualResetEvent m_ThreadStarted = new ManualResetEvent(false);
        ManualResetEvent m_ResumeThread = new ManualResetEvent(false);

        public GlobalMutex(ILogger logger, string pipeName)
        {
            m_Logger = logger;
            m_PipeName = pipeName;

            m_AcquireMutexThread = new Thread(AcquireMutex);
            m_AcquireMutexThread.Start();

            // Waiting here guarantees the thread has written m_MutexAcquired before any caller
            // reads it.
            m_ThreadStarted.WaitOne();
        }

        void AcquireMutex()
        {
            var mutexPath = UnityPaths.GetMutexPath(GlobalUnityLicensingClientMutexPrefix + m_PipeName);
            // With initiallyOwned true, the out flag is true only when this call created the
            // mutex, so a second process using the same pipe name gets false. The using disposes
            // the handle when the thread exits.
            using var mutex = new Mutex(true, mutexPath, out m_MutexAcquired);
            m_Logger.LogInformation($"GlobalMutex {m_PipeName} created (on thread: {Thread.CurrentThread.ManagedThreadId})");
            m_ThreadStarted.Set();

            // Without ownership there is nothing to release, so the thread ends at once.
            if (!m_MutexAcquired)
                return;
            
            m_ResumeThread.WaitOne();

            try
            {
                m_Logger.LogInformation($"Releasing mutex {{PipeName}} (thread: {{ManagedThreadId}})",
                    m_PipeName, Thread.CurrentThread.ManagedThreadId);
                mutex?.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                m_Logger.LogError($"Unable to release mutex {{PipeName}} (thread: {{ManagedThreadId}})",
                    m_PipeName, Thread.CurrentThread.ManagedThreadId);
                throw;
            }
        }
        
        public void Dispose()
        {
            m_ThreadStarted.Dispose();
            // The order matters: signal the thread, wait until it has released the mutex, and only
            // then dispose the event it was waiting on.
            m_ResumeThread.Set();
            m_AcquireMutexThread.Join();
            m_ResumeThread.Dispose();
        }
    }
}
