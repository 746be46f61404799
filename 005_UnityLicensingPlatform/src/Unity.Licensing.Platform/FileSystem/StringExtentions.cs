/*
 * Replaces every character that Path.GetInvalidFileNameChars reports with the replacement
 * character, '_' by default, so "a/b" becomes "a_b"; null, empty or whitespace-only input yields
 * an empty string.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;


namespace Unity.Licensing.Platform.FileSystem
{
    public static class StringExtentions
    {
        public static string AsNormalizedFileName(this string original, char replacementChar = '_')
        {
            var invalidChars = new HashSet<char>(Path.GetInvalidFileNameChars());
            return string.IsNullOrWhiteSpace(original)
                ? string.Empty
                : new string(original.Select(c => invalidChars.Contains(c) ? replacementChar : c).ToArray());
        }
    }
}
