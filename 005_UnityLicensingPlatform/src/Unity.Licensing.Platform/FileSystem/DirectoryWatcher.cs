/*
 * Polls one directory on a one-shot timer and raises an event listing the files added, changed or
 * removed since the previous listing. The constructor takes the first snapshot, so files already
 * there are not reported as added. Each poll compares a new listing with the stored snapshot,
 * replaces it, and re-arms the timer only when it ends, so polls never overlap. Dispose sets a
 * flag under the same lock, so no re-arm follows it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;


namespace Unity.Licensing.Platform.FileSystem
{
    /// <summary>
    /// Watches the files of one directory that match a filter, by comparing the directory with its last
    /// listing every <see cref="k_PollingPeriod"/>, and reports the added, updated and deleted files.
    /// </summary>
    public class DirectoryWatcher : IDisposable
    {
        private static readonly TimeSpan k_PollingPeriod = TimeSpan.FromMilliseconds(500);

        private readonly IFileSystem m_FileSystem;
        private readonly string m_Directory;
        private readonly string m_Filter;
        private readonly object m_Lock = new object();
        private readonly Timer m_Timer;

        /// <summary>
        /// Maps each full path to its (last write time UTC, length). A change in either value
        /// counts as an update.
        /// </summary>
        private Dictionary<string, (DateTime, long)> m_Files;
        private bool m_Disposed;

        public DirectoryWatcher(IFileSystem fileSystem, string dir, string filter)
        {
            m_FileSystem = fileSystem;
            m_Directory = Path.GetFullPath(dir);
            m_Filter = filter;
            m_Files = ListFiles();
            // An infinite period makes the timer fire once. Poll re-arms it, so a slow poll delays
            // the next one instead of running beside it.
            m_Timer = new Timer(_ => Poll(), null, k_PollingPeriod, Timeout.InfiniteTimeSpan);
        }

        public event EventHandler<DirectoryUpdateEventArgs> OnDirectoryUpdate;

        public void Dispose()
        {
            lock (m_Lock)
            {
                m_Disposed = true;
                m_Timer.Dispose();
            }
        }

        private void Poll()
        {
            try
            {
                var files = ListFiles();
                var addedFiles = files.Keys.Where(path => !m_Files.ContainsKey(path)).ToList();
                // A file rewritten with the same size but a new write time differs in the tuple
                // and is reported as updated.
                var updatedFiles = files.Keys.Where(path => m_Files.TryGetValue(path, out var previous) && previous != files[path]).ToList();
                var deletedFiles = m_Files.Keys.Where(path => !files.ContainsKey(path)).ToList();
                // The snapshot is replaced before the event is raised, so a handler that throws
                // does not cause the same changes to be reported again.
                m_Files = files;

                if (addedFiles.Count + updatedFiles.Count + deletedFiles.Count > 0)
                {
                    OnDirectoryUpdate?.Invoke(this, new DirectoryUpdateEventArgs
                    {
                        AddedFiles = addedFiles.Select(path => new FileInfo(path)).ToList(),
                        UpdateFiles = updatedFiles.Select(path => new FileInfo(path)).ToList(),
                        DeletedFiles = deletedFiles
                    });
                }
            }
            catch (Exception)
            {
                // a failed listing is retried on the next poll; a failing handler does not stop the watcher
            }
            finally
            {
                lock (m_Lock)
                {
                    // This is checked under the lock that Dispose takes, so Change is never called
                    // after Dispose.
                    if (!m_Disposed)
                        m_Timer.Change(k_PollingPeriod, Timeout.InfiniteTimeSpan);
                }
            }
        }

        private Dictionary<string, (DateTime, long)> ListFiles()
        {
            // A missing directory lists as empty. Its files are then reported as deleted, and as
            // added once it is created again.
            if (!m_FileSystem.DirectoryExists(m_Directory))
                return new Dictionary<string, (DateTime, long)>();

            return new DirectoryInfo(m_Directory).EnumerateFiles(m_Filter)
                .ToDictionary(file => file.FullName, file => (file.LastWriteTimeUtc, file.Length));
        }
    }
}
