using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Platform.FileSystem;


namespace Unity.Licensing.Platform
{
    /// <summary>
    /// A queue of holders (across processes) waiting for one named mutex.
    /// Each holder in the queue keeps a locked member file in the queue folder; the mutex is a lock file
    /// of that folder opened without sharing. When the holder of the mutex quits, the next waiting holder
    /// takes the mutex and raises <see cref="OnMutexAcquired"/>.
    /// </summary>
    public class MutexWaitingQueue : IDisposable
    {
        private const string k_MutexFileName = "mutex.lock";
        private const string k_MemberFileExtension = ".member";
        /// <summary>
        /// A waiting holder tries the mutex file this often, so taking it after a release can lag
        /// by up to about 200 ms.
        /// </summary>
        private static readonly TimeSpan k_RetryPeriod = TimeSpan.FromMilliseconds(200);

        private readonly string m_LockName;
        private readonly string m_QueueDirectory;
        private readonly ILogger m_Logger;
        /// <summary>
        /// Guards the three fields below against the timer callbacks, which run on pool threads.
        /// </summary>
        private readonly object m_Lock = new object();

        private FileStream m_MemberFile;
        private FileStream m_MutexFile;
        private Timer m_WaitTimer;

        public MutexWaitingQueue(string lockName, ILogger logger)
        {
            m_LockName = lockName;
            m_QueueDirectory = GetQueueDirectory(lockName);
            m_Logger = logger;
        }

        /// <summary>
        /// Raised (on a background thread) when this holder takes the mutex.
        /// </summary>
        public event Action OnMutexAcquired;

        public bool IsHoldingMutex
        {
            get
            {
                lock (m_Lock)
                {
                    return m_MutexFile != null;
                }
            }
        }

        /// <summary>
        /// Joins the queue and waits, without blocking, for the mutex.
        /// </summary>
        public void GetInQueue()
        {
            lock (m_Lock)
            {
                // Joining twice is a no-op. After QuitAndCheckIfLast clears the member file, the
                // holder may join again.
                if (m_MemberFile != null)
                    return;

                Directory.CreateDirectory(m_QueueDirectory);
                // The file name is a fresh 32-hex-digit Guid per join. FileShare.None keeps the
                // file locked while this holder lives, so IsLiveMember sees an IOException.
                // DeleteOnClose removes the file when it is disposed.
                m_MemberFile = new FileStream(Path.Combine(m_QueueDirectory, Guid.NewGuid().ToString("N") + k_MemberFileExtension),
                    FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
                m_Logger?.LogDebug("Joined the waiting queue of {LockName}", m_LockName);
                // The first try runs at once, then every retry period until the mutex is taken or
                // the holder quits.
                m_WaitTimer = new Timer(_ => TryAcquireMutex(), null, TimeSpan.Zero, k_RetryPeriod);
            }
        }

        /// <summary>
        /// Checks whether any holder (of any process) is in the queue of the given name.
        /// </summary>
        public static bool IsUsed(string lockName)
        {
            return HasLiveMembers(GetQueueDirectory(lockName));
        }

        /// <summary>
        /// Releases the mutex if held and leaves the queue.
        /// </summary>
        /// <returns><c>true</c> if no other holder is left in the queue.</returns>
        public bool QuitAndCheckIfLast()
        {
            lock (m_Lock)
            {
                // A callback already queued then sees m_WaitTimer as null and returns, so it
                // cannot take the mutex after this quit.
                m_WaitTimer?.Dispose();
                m_WaitTimer = null;

                if (m_MutexFile != null)
                {
                    m_MutexFile.Dispose();
                    m_MutexFile = null;
                    m_Logger?.LogDebug("Released mutex {LockName}", m_LockName);
                }

                m_MemberFile?.Dispose();
                m_MemberFile = null;
            }

            // This runs outside m_Lock. The check also removes member files left by holders that
            // are gone.
            if (HasLiveMembers(m_QueueDirectory))
                return false;

            try
            {
                // the mutex file goes only while nobody holds it, and the folder only while it is empty, so the
                // files of a holder that joins the queue meanwhile are kept
                IsLiveMember(Path.Combine(m_QueueDirectory, k_MutexFileName));
                Directory.Delete(m_QueueDirectory, false);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // another holder is joining the queue
            }

            return true;
        }

        public void Dispose()
        {
            QuitAndCheckIfLast();
        }

        private void TryAcquireMutex()
        {
            lock (m_Lock)
            {
                // A null timer means the holder has quit or already holds the mutex. Overlapping
                // timer callbacks therefore take it only once.
                if (m_WaitTimer == null || m_MutexFile != null)
                    return;

                try
                {
                    // The first holder creates the file. While it is held, FileShare.None makes
                    // every other open fail with an IOException.
                    m_MutexFile = new FileStream(Path.Combine(m_QueueDirectory, k_MutexFileName),
                        FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException)
                {
                    // held by another holder
                    return;
                }
                catch (UnauthorizedAccessException ex)
                {
                    // Access errors are logged but not thrown, and the timer keeps retrying.
                    m_Logger?.LogWarning("Unable to take mutex {LockName}: {Message}", m_LockName, ex.Message);
                    return;
                }

                m_WaitTimer.Dispose();
                m_WaitTimer = null;
            }

            // The event is raised outside m_Lock, so a slow handler does not block other callers
            // of this queue.
            m_Logger?.LogDebug("Acquired mutex {LockName}", m_LockName);
            OnMutexAcquired?.Invoke();
        }

        private static bool HasLiveMembers(string queueDirectory)
        {
            if (!Directory.Exists(queueDirectory))
                return false;

            try
            {
                // Count, not Any, probes every file, so all stale member files are removed in one
                // pass.
                return Directory.GetFiles(queueDirectory, "*" + k_MemberFileExtension).Count(IsLiveMember) > 0;
            }
            catch (DirectoryNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// A member file is live while its holder keeps it locked; a file left by a holder that died is removed.
        /// </summary>
        private static bool IsLiveMember(string memberFile)
        {
            try
            {
                // This open succeeds only when no holder has the file open. The empty using block
                // then closes it, and DeleteOnClose deletes the stale file.
                using (new FileStream(memberFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose))
                {
                }

                return false;
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            catch (IOException)
            {
                // A sharing violation means a holder still has the file locked.
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                // A file this user cannot open counts as live, so it is never removed.
                return true;
            }
        }

        private static string GetQueueDirectory(string lockName)
        {
            // Names that normalize to the same file name share one queue.
            return Path.Combine(UnityPaths.UnityUserDirectory, "mutex", lockName.AsNormalizedFileName());
        }
    }
}
