/*
 * Holds a "major.minor" protocol version, parses it from text and orders versions by major first,
 * then minor. IpcConst uses it to accept a client version that has its own major and a minor no
 * higher than its own. Only the >= and <= operators are defined, and both go through the same
 * Compare.
 */
using System.Globalization;

namespace Unity.Licensing.Ipc
{
    /// <summary>
    /// An IPC protocol version, "major.minor".
    /// </summary>
    public class ClientVersion
    {
        public ClientVersion(int major, int minor)
        {
            Major = major;
            Minor = minor;
        }

        public int Major { get; }

        public int Minor { get; }

        /// <summary>
        /// Parses "major.minor" (two non-negative whole numbers); anything else gives false.
        /// </summary>
        public static bool TryParse(string s, out ClientVersion version)
        {
            version = null;
            // A null input leaves parts null, so the length check below fails and the method
            // returns false instead of throwing.
            var parts = s?.Split('.');
            // NumberStyles.None rejects signs and spaces, so "1.-2" and " 1.6" fail; "1.6.0" fails
            // the part count, and a part too large for int also fails.
            if (parts?.Length != 2
                || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major)
                || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var minor))
            {
                return false;
            }

            version = new ClientVersion(major, minor);
            return true;
        }

        public static bool operator >=(ClientVersion left, ClientVersion right) => Compare(left, right) >= 0;

        public static bool operator <=(ClientVersion left, ClientVersion right) => Compare(left, right) <= 0;

        // null sorts before every version
        private static int Compare(ClientVersion left, ClientVersion right)
        {
            if (left is null || right is null)
            {
                // Null against a version gives 0 - 1 = -1 and a version against null gives 1 - 0 =
                // 1; two nulls give 0, so null sorts first and equals null.
                return (left is null ? 0 : 1) - (right is null ? 0 : 1);
            }

            // Minor decides only when the majors are equal: 1.9 against 2.0 gives -1 from the
            // majors, and 1.6 against 1.7 gives -1 from the minors.
            return left.Major != right.Major ? left.Major.CompareTo(right.Major) : left.Minor.CompareTo(right.Minor);
        }

        public override string ToString() => $"{Major}.{Minor}";
    }
}
