/*
 * Collects key/value changes in memory and writes them into a JSON config file in one step.
 * AddOrUpdate only records the value, with the last write per key winning, and returns the updater
 * for chaining. TrySave takes a named mutex derived from the file path and creates the file as
 * "{}" if it is missing. It then merges every pending value into the JSON, writes it back and
 * clears the pending set. Failures come back as false plus an error message rather than as
 * exceptions.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client.Configuration
{
    public sealed class JsonConfigFileUpdater : IConfigFileUpdater, IDisposable
    {
        private readonly ConcurrentDictionary<string, object> m_ConfigKeyValueList = new ConcurrentDictionary<string, object>();
        private string m_ConfigFilePath;
        private IFileSystem m_FileSystem;
        private Mutex m_Mutex;

        public JsonConfigFileUpdater(string configFilePath, IFileSystem fileSystem)
        {
            if (string.IsNullOrWhiteSpace(configFilePath))
                throw new ArgumentException("Configuration file path can not be null or empty.", nameof(configFilePath));

            m_FileSystem = fileSystem;
            m_ConfigFilePath = configFilePath;
            // The mutex is named from the config file path, so every updater built for the same
            // path shares it.
            m_Mutex = new Mutex(false, UnityPaths.GetMutexPath(m_ConfigFilePath));
        }

        public IConfigFileUpdater AddOrUpdate(string key, object value)
        {
            m_ConfigKeyValueList.AddOrUpdate(key, v => value, (k, v) => value);
            return this;
        }

        public bool TrySave(out string errorMessage)
        {
            errorMessage = string.Empty;

            // With nothing pending, returns true without taking the mutex or touching the file.
            if (m_ConfigKeyValueList.Count == 0) return true; // Nothing to write. we are done.

            try
            {
                m_Mutex.WaitOne();

                if (!m_FileSystem.FileExists(m_ConfigFilePath))
                {
                    m_FileSystem.EnsureDirectoryPathToFile(m_ConfigFilePath);
                    m_FileSystem.WriteAllText(m_ConfigFilePath, "{}");
                }

                JsonConfigurationData json = new JsonConfigurationData(File.ReadAllText(m_ConfigFilePath));
                foreach ((string k, object v) in m_ConfigKeyValueList)
                {
                    json.SetValue(k, v);
                }

                m_FileSystem.WriteAllText(m_ConfigFilePath, json.GetJsonString);
                // Pending values are cleared only after the write succeeds; if an exception occurs
                // they stay queued for the next TrySave.
                m_ConfigKeyValueList.Clear(); //Since we are saving new updated configs, clear the old list.

                return true;
            }
            catch (Exception e)
            {
                errorMessage = $"An unexpected error has occurred while updating config in {m_ConfigFilePath}. Message: {e.Message}";
                return false;
            }
            finally
            {
                m_Mutex.ReleaseMutex();
            }
        }

        public void Dispose()
        {
            m_Mutex?.Dispose();
        }
    }
}
