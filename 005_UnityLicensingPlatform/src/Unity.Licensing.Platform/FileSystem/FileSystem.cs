/*
 * Implements IFileSystem by calling System.IO directly. Most members forward a single call. The
 * others create missing parent folders before writing, or check that the common Unity folder can
 * be written.
 */
using System.IO;


namespace Unity.Licensing.Platform.FileSystem
{
    public class FileSystem : IFileSystem
    {
        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public DirectoryInfo DirectoryCreateDirectory(string path)
        {
            return Directory.CreateDirectory(path);
        }

        public void EnsureDirectoryPathToFile(string path)
        {
            // The full path is resolved first, so a bare file name still yields its folder, the
            // current directory. A null or empty result, as for a root path, skips creation.
            var directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
        }

        public void EnsureFile(string path, string content)
        {
            // An existing file is left untouched, even when its content differs.
            if (File.Exists(path))
                return;

            EnsureDirectoryPathToFile(path);
            File.WriteAllText(path, content);
        }

        public void WriteAllText(string path, string text)
        {
            File.WriteAllText(path, text);
        }

        public void DeleteFile(string path)
        {
            File.Delete(path);
        }

        public void CopyFile(string sourcePath, string destinationPath, bool overwrite)
        {
            File.Copy(sourcePath, destinationPath, overwrite);
        }

        public void EnsureUnityCommonDirectoryFolderExistAndWritable()
        {
            Directory.CreateDirectory(UnityPaths.UnityCommonDirectory);

            // throws when the folder cannot be written
            using (File.Create(Path.Combine(UnityPaths.UnityCommonDirectory, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose))
            {
            }
        }
    }
}
