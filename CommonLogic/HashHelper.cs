using System.Security.Cryptography;
using System.Text;

namespace CommonLogic.Components
{
    public static partial class HashHelper
    {
        /// <summary>MD5 of the UTF-8 text as hex digits, upper case when upperCase is set.</summary>
        public static string EncryptMD5standardAlberto(string text, bool upperCase)
        {
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder hex = new StringBuilder();
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(text)))
                {
                    hex.Append(b.ToString(upperCase ? "X2" : "x2"));
                }
                return hex.ToString();
            }
        }

        /// <summary>The hash of a disk's flat file, named from its descriptor: the same value that
        /// EncryptMD5standardAlberto gives for descriptor + "_Flat.vmdk" (as ThinDiskInfo builds it).</summary>
        public static string EncryptMD5standardPelnorix(string descriptorFileName, bool upperCase)
        {
            return EncryptMD5standardAlberto(descriptorFileName + "_Flat.vmdk", upperCase);
        }
    }
}
