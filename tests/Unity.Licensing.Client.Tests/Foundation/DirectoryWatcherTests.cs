/*
 * Runs a directory watcher against a real temp folder. The test creates, rewrites and deletes
 * files, and checks that each change arrives as one update listing the added, updated or deleted
 * files that match the filter. The watcher's callback queues each update into a blocking
 * collection. Each step then takes one update with a timeout, so it waits for its own event.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Unity.Licensing.Platform.FileSystem;
using Xunit;

namespace Unity.Licensing.Client.Tests.Foundation
{
    public class DirectoryWatcherTests : IDisposable
    {
        /// <summary>
        /// How long each step waits for an update before the test fails.
        /// </summary>
        private static readonly TimeSpan k_Timeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// A unique folder for each test instance; Dispose deletes it with all its contents.
        /// </summary>
        private readonly string m_Directory = Path.Combine(Path.GetTempPath(), "watcher-" + Guid.NewGuid().ToString("N"));

        public DirectoryWatcherTests()
        {
            Directory.CreateDirectory(m_Directory);
        }

        public void Dispose()
        {
            Directory.Delete(m_Directory, true);
        }

        [Fact]
        public void ReportsAddedUpdatedAndDeletedFilesMatchingTheFilter()
        {
            var existing = Path.Combine(m_Directory, "existing.xml");
            // Written before the watcher starts, so rewriting it later must be reported as an
            // update, not an addition.
            File.WriteAllText(existing, "<license/>");
            var updates = new BlockingCollection<DirectoryUpdateEventArgs>();
            using var watcher = new DirectoryWatcher(new FileSystem(), m_Directory, "*.xml");
            // Subscribed before any change is made, so the first change is not missed.
            watcher.OnDirectoryUpdate += (_, update) => updates.Add(update);

            var added = Path.Combine(m_Directory, "added.xml");
            Write(added, "<license/>");
            // The .txt file is outside the *.xml filter, so the next update lists only added.xml.
            Write(Path.Combine(m_Directory, "ignored.txt"), "not a license");
            var update = Next(updates);
            Assert.Equal(new[] { added }, update.AddedFiles.Select(f => f.FullName));
            Assert.Empty(update.UpdateFiles);
            Assert.Empty(update.DeletedFiles);

            // Rewrites a file that existed from the start, so it appears among the updated files
            // and nothing is listed as added.
            Write(existing, "<license updated=\"true\"/>");
            update = Next(updates);
            Assert.Equal(new[] { existing }, update.UpdateFiles.Select(f => f.FullName));
            Assert.Empty(update.AddedFiles);

            File.Delete(added);
            update = Next(updates);
            // Deleted files come back as path strings, while added and updated ones are file
            // objects compared through FullName.
            Assert.Equal(new[] { added }, update.DeletedFiles);
            Assert.Empty(update.UpdateFiles);
        }

        // written aside and moved in, so that a poll never sees a half-written file
        private static void Write(string path, string content)
        {
            File.WriteAllText(path + ".tmp", content);
            // Overwrite is true because existing.xml is rewritten in place at the second step.
            File.Move(path + ".tmp", path, true);
        }

        private static DirectoryUpdateEventArgs Next(BlockingCollection<DirectoryUpdateEventArgs> updates)
        {
            // Fails the test after the timeout instead of blocking forever when no update arrives.
            Assert.True(updates.TryTake(out var update, k_Timeout), "no directory update reported");
            return update;
        }
    }
}
