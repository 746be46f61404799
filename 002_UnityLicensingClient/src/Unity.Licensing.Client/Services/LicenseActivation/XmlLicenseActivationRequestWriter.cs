using System;
using System.IO;
using System.Xml;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Infrastructure.FileSystem;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.FileSystem;
using IFileSystem = Unity.Licensing.Platform.FileSystem.IFileSystem;

namespace Unity.Licensing.Client.Services.LicenseActivation
{
    /// <summary>
    /// Writes activation request xml to disk and prepares the folder it goes into. It drops
    /// ownership of folders it creates itself.
    /// </summary>
    public class XmlLicenseActivationRequestWriter : ILicenseActivationRequestWriter
    {
        readonly ILogger<XmlLicenseActivationRequestWriter> m_Logger;
        readonly IFileSystem m_FileSystem;
        readonly IPlatformPermissionService m_PlatformPermissionService;
        readonly IStreamWriterFactory m_StreamWriterFactory;

        public XmlLicenseActivationRequestWriter(ILogger<XmlLicenseActivationRequestWriter> logger, IFileSystem fileSystem,
            IPlatformPermissionService platformPermissionService, IStreamWriterFactory streamWriterFactory)
        {
            m_Logger = logger;
            m_FileSystem = fileSystem;
            m_PlatformPermissionService = platformPermissionService;
            m_StreamWriterFactory = streamWriterFactory;
        }
        
        /// <summary>
        /// Writes license activation request
        /// </summary>
        /// <param name="xmlRequest">License activation request.</param>
        /// <param name="path">Path to request file.</param>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="FileNotFoundException"></exception>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="PathTooLongException"></exception>
        /// <exception cref="DirectoryNotFoundException"></exception>
        /// <exception cref="UnauthorizedAccessException"></exception>
        /// <exception cref="IOException"></exception>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        public Result WriteRequest(XmlDocument xmlRequest, string path)
        {
            m_Logger.LogInformation("Writing to file: {Path}", path);
            // Bad arguments come back as a failed Result. Exceptions from creating the writer or
            // saving still reach the caller.
            if (xmlRequest == null)
            {
                m_Logger.LogError("xmlRequest cannot be null");
                return Result.Fail("xmlRequest cannot be null.");
            }

            if (string.IsNullOrWhiteSpace(path))
            {
                m_Logger.LogError("Path cannot be null or empty");
                return Result.Fail("Path cannot be null or empty.");
            }

            // The using block disposes the writer on every exit, including when Save throws.
            using (var write = m_StreamWriterFactory.CreateXmlWriter(path))
            {
                xmlRequest.Save(write);
                return Result.Ok();
            }
        }

        /// <summary>
        /// Creates directory at the end path(folder path and activation file name).
        /// Before initial directory/folder is created, the start of folderPath will be checked for existence.
        /// </summary>
        /// <param name="folderPath">Initial folder</param>
        /// <param name="activationFileName">Name of activation file name.</param>
        /// <returns><c>Result. <see cref="Result.Fail"/></c> will be returned for following reasons: 
        /// No path provided, Still not created '{folderPath}'. <para/>
        /// If no exception is thrown, <c>Result. <see cref="Result.Ok{T}"/>, path to file is returned./></c></returns>
        public Result<string> PrepareDestinationPath(string folderPath, string activationFileName)
        {
            // An empty folder would make Path.Combine return the bare file name, and a null one
            // would make it throw.
            if (string.IsNullOrEmpty(folderPath))
                return Result.Fail<string>("no path provided");

            // A rooted activationFileName makes Path.Combine ignore folderPath and return the file
            // name unchanged.
            var path = Path.Combine(folderPath, activationFileName);

            // An existing file returns at once. The folder is not checked or created, and its
            // ownership is not touched.
            if (m_FileSystem.FileExists(path))
                return Result.Ok(path);

            if (!m_FileSystem.DirectoryExists(folderPath))
            {
                // This stays empty when creation succeeds, so a non-empty value is the only sign
                // of failure.
                var errMsg = string.Empty;

                try
                {
                    // Creates whole path (all directories), but error is raised only if last folder is not created.
                    // Example: there's no 'licensing-client' and not 'config' folder inside '%ProgramData%/Unity'.
                    // Now, if we call m_FileSystem.DirectoryCreateDirectory('%ProgramData%/Unity/licensing-client/config'),
                    // this call will create both folders, licensing-client and config, or throw exception.
                    // If only '%ProgramData%/Unity/licensing-client' folder does not exists, then this folder
                    // will only be missing folder (initial folder will passed checks for exceptions)
                    m_FileSystem.DirectoryCreateDirectory(folderPath);
                }
                catch (NotSupportedException)
                {
                    errMsg = "path contains a colon character (:) that is not part of a drive label";
                }
                catch (PathTooLongException)
                {
                    errMsg = "The specified path, file name, or both exceed the system-defined maximum length.";
                }
                catch (UnauthorizedAccessException)
                {
                    errMsg = "The caller does not have the required permission.";
                }
                catch (DirectoryNotFoundException)
                {
                    errMsg = "The specified path is invalid (for example, it is on an unmapped drive).";
                }
                catch (IOException)
                {
                    // This handler must stay after the PathTooLongException and
                    // DirectoryNotFoundException ones. They derive from IOException, and catching
                    // the base type first does not compile.
                    errMsg = "The directory specified by path:\"" + folderPath + "\" is a file or unknown network name.";
                }

                if (!string.IsNullOrEmpty(errMsg))
                {
                    m_Logger.LogError(errMsg);
                    return Result.Fail<string>(errMsg);
                }

                // Ownership is dropped only for a folder this call created. A folder that already
                // existed keeps its owner.
                m_PlatformPermissionService
                    .DropDirectoryOwnership(folderPath);

                int? dropOwnershipExitCode = m_PlatformPermissionService
                    .DropDirectoryOwnership(folderPath);

                // Linux & MacOS: null returned if ownership drop wasn't performed
                // Windows: 0 means success
                if (dropOwnershipExitCode is not null and not 0)
                    m_Logger.LogWarning("Could not drop directory ownership of {FolderPath}, error code: {ExitCode}", folderPath, dropOwnershipExitCode);
            }

            // Checked again after the creation attempt, and also on the path where the folder
            // already existed.
            if (!m_FileSystem.DirectoryExists(folderPath))
            {
                m_Logger.LogInformation("Could not create directory");
                return Result.Fail<string>("Could not create directory");
            }

            // request directory is created from ownership(admin)
            // without dropping administrator ownership, non admin can not set request on it
            return Result.Ok(path);
        }
    }
}
