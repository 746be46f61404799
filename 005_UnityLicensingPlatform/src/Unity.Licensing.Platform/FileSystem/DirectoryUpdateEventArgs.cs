using System;
using System.Collections.Generic;
using System.IO;


namespace Unity.Licensing.Platform.FileSystem
{
    /// <summary>
    /// The files of a watched directory that changed since the last report.
    /// </summary>
    public class DirectoryUpdateEventArgs : EventArgs
    {
        public IEnumerable<FileInfo> AddedFiles { get; set; }
        public IEnumerable<FileInfo> UpdateFiles { get; set; }

        /// <summary>
        /// Full paths of the deleted files.
        /// </summary>
        public IEnumerable<string> DeletedFiles { get; set; }
    }
}
