using System;
using System.IO;


namespace Unity.Licensing.Platform.FileSystem
{
    public interface IFileSystem
    {
        /// <summary>
        /// The system clock, as a <see cref="GetCurrentUtcDateTime"/>.
        /// </summary>
        static DateTime DefaultGetCurrentUtcDateTime() => DateTime.UtcNow;

        bool FileExists(string path);

        bool DirectoryExists(string path);

        DirectoryInfo DirectoryCreateDirectory(string path);

        /// <summary>
        /// Creates the folder that holds the given file, if missing.
        /// </summary>
        void EnsureDirectoryPathToFile(string path);

        /// <summary>
        /// Creates the file with the given content if it does not exist.
        /// </summary>
        void EnsureFile(string path, string content);

        void WriteAllText(string path, string text);

        void DeleteFile(string path);

        void CopyFile(string sourcePath, string destinationPath, bool overwrite);

        /// <summary>
        /// Creates <see cref="UnityPaths.UnityCommonDirectory"/> if missing and throws if it cannot be written.
        /// </summary>
        void EnsureUnityCommonDirectoryFolderExistAndWritable();
    }
}
