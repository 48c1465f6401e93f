// Stand-in for the hidden string table. The program's own strings are hidden on purpose and
// this file decodes none of them: each number gives the placeholder "s" and that number.
using System.Security.Cryptography;

internal static class StringResolver
{
    internal static class Lookup
    {
        internal static string GetString(int id)
        {
            return "s" + id;
        }

        internal static byte[] ComputeHash(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                return md5.ComputeHash(data);
            }
        }
    }

    internal static class StringTable
    {
        internal static string P8ggVKuwd(int id)
        {
            return "s" + id;
        }

        internal static string Get(int id)
        {
            return P8ggVKuwd(id);
        }

        internal static SymmetricAlgorithm UgoYdyJSd()
        {
            return Aes.Create();
        }
    }
}
