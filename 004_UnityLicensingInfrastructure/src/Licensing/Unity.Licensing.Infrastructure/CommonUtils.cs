/*
 * Hashes a string's UTF-8 bytes with SHA-1 and returns the raw 20-byte digest, not a hex text.
 */
using System.Security.Cryptography;
using System.Text;

namespace Unity.Licensing.Infrastructure
{
    public class CommonUtils
    {
        public static byte[] ComputeSHA1Hash(string stringToHash)
        {
            using (var sha1 = new SHA1Managed())
            {
                return sha1.ComputeHash(Encoding.UTF8.GetBytes(stringToHash));
            }
        }
    }
}
