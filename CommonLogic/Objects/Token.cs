using System;
using System.Security.Cryptography;
using System.Text;

namespace CommonLogic.Objects
{
    /// <summary>
    /// The token exchange with the backup service: the program proves it holds the shared key by signing the
    /// service's challenge (GenerateString) with it; the service answers an encoded token that the calls then carry.
    /// </summary>
    public partial class Token
    {
        private static string Sign(string key, string challenge)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(challenge))).Replace("-", string.Empty);
        }

        /// <summary>The request for a token: the challenge and its signature with the key.</summary>
        public static string CallServiceForToken(string key, string challenge)
        {
            return challenge + "|" + Sign(key, challenge);
        }

        /// <summary>Service side: the challenge of a request signed with the key, null when the signature is wrong.</summary>
        public static string VerifyServiceCall(string key, string request)
        {
            int separator = request == null ? -1 : request.LastIndexOf('|');
            if (separator < 0)
                return null;
            string challenge = request.Substring(0, separator);
            return Sign(key, challenge) == request.Substring(separator + 1) ? challenge : null;
        }

        public static string EncodeToken(string token)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(token));
        }

        public static string DecodeToken(string encoded)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
        }
    }
}
