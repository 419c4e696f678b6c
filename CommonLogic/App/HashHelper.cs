using System.Security.Cryptography;
using System.Text;

namespace CommonLogic.Components
{
    /// <summary>Hashes as lower-case hex strings.</summary>
    public static partial class HashHelper
    {
        public static string Sha512(string text)
        {
            return Sha512(Encoding.UTF8.GetBytes(text ?? string.Empty));
        }

        public static string Sha512(byte[] data)
        {
            using (SHA512 sha = SHA512.Create())
                return ToHex(sha.ComputeHash(data));
        }

        public static string EncryptMD5standardAlberto(string text)
        {
            using (MD5 md5 = MD5.Create())
                return ToHex(md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty)));
        }

        private static string ToHex(byte[] hash)
        {
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}
