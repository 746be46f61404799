/*
 * Reads the user principal name of the logged-on Windows user through GetUserNameExW and exposes
 * it under one key. Nothing is cached: each Keys enumeration and each TryGetValue for the key
 * calls Windows again, so a Dump calls it twice.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Unity.Licensing.EntitlementContext;

/// <summary>
/// Gives the Active Directory user principal name of the Windows user: key <c>ActiveDirectoryUser</c> (Windows only; its creator checks).
/// It asks Windows on each read; wrap it with <see cref="ContextProviderExtensions.WithCaching"/>.
/// </summary>
public class ActiveDirectoryUserIdentityContextProvider : IContextProvider
{
    private const string k_ActiveDirectoryUserKey = "ActiveDirectoryUser";
    private const int k_NameUserPrincipal = 8;

    private readonly ILogger<ActiveDirectoryUserIdentityContextProvider> m_Logger;

    public ActiveDirectoryUserIdentityContextProvider(ILogger<ActiveDirectoryUserIdentityContextProvider> logger)
    {
        m_Logger = logger;
    }

    public Guid ContextId { get; } = Guid.NewGuid();

    public IEnumerable<string> Keys
    {
        get
        {
            // The key is listed only when the call succeeds, so a failing lookup gives an empty
            // key list instead of a key without a value.
            if (GetUserPrincipalName() != null)
            {
                yield return k_ActiveDirectoryUserKey;
            }
        }
    }

    public bool TryGetValue(string key, out string value)
    {
        value = key == k_ActiveDirectoryUserKey ? GetUserPrincipalName() : null;
        return value != null;
    }

    private string GetUserPrincipalName()
    {
        // Room for 1024 characters, with the size passed by reference to the call. A failure for
        // any reason, including a longer name, is not retried and gives null.
        var size = 1024u;
        var name = new StringBuilder((int)size);
        if (GetUserNameEx(k_NameUserPrincipal, name, ref size))
        {
            return name.ToString();
        }

        m_Logger.LogWarning("Unable to read the Active Directory user (error {Error})", Marshal.GetLastWin32Error());
        return null;
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error in the warning report this call's error code.
    /// </summary>
    [DllImport("secur32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "GetUserNameExW")]
    private static extern bool GetUserNameEx(int nameFormat, StringBuilder userName, ref uint userNameSize);
}
