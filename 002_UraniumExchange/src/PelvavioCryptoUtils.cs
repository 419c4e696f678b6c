using System;
using System.Text;
using System.Security.Cryptography;

namespace Uranium_Exchange
{
    public class PelvavioCryptoUtils
    {
        private static ICryptoTransform __Get_AES128_Transform(string password, bool AsDecryptor)
        {
            SHA256 sha256 = new SHA256CryptoServiceProvider();
            byte[] hash = sha256.ComputeHash(Encoding.Unicode.GetBytes(password));

            byte[] key = new byte[16];
            byte[] iv = new byte[16];

            Buffer.BlockCopy(hash, 0, key, 0, 16);

            if (AsDecryptor == true)
            {
                return (new AesCryptoServiceProvider()).CreateDecryptor(key, iv);
            }
            else
            {
                return (new AesCryptoServiceProvider()).CreateEncryptor(key, iv);
            }
        }

        public static string AES128_Encrypt(string Value, string Password)
        {
            byte[] valueBytes = Encoding.Unicode.GetBytes(Value);

            using (ICryptoTransform te = __Get_AES128_Transform(Password, false))
            {
                byte[] encValueBytes = te.TransformFinalBlock(valueBytes, 0, valueBytes.Length);
                return Convert.ToBase64String(encValueBytes);
            }
        }

        public static string AES128_Decrypt(string Value, string Password)
        {
            byte[] valueBytes = Convert.FromBase64String(Value);

            using (ICryptoTransform td = __Get_AES128_Transform(Password, true))
            {
                byte[] encValueBytes = td.TransformFinalBlock(valueBytes, 0, valueBytes.Length);
                return Encoding.Unicode.GetString(encValueBytes);
            }
        }
    }
}
