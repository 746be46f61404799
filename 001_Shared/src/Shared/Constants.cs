/*
 * Holds the allowed clock drift between servers: five minutes.
 */
using System;

namespace Unity.Licensing.Server.Shared
{
    public struct Constants
    {
        public static TimeSpan ServerTimeOutOfSyncLimit { get; } = new TimeSpan(0, 5, 0);
    }   
}
