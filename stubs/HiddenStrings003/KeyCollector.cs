// Stand-in for the program's hidden key collector (keys are hidden strings): returns a placeholder built from the key name, no decoding.
namespace CommonLogic.Components
{
    public static partial class KeyCollector
    {
        public enum KeyType
        {
            ACL, AES, AESWCF_Verfication, Base, BackupSet, CommandsKey, CommonCryptoKey, Credentials, HostPasswordKey, Normal, PELVAVIO_KEY,
            Report, ServiceUpdate, TransferKey, Update, Updater, UraniumEncryptionKey, USER, adminPassword, computerPass, keyword, localkey,
            logfileencryption, networklogfileencryption
        }

        public static string RequestKey(KeyType type)
        {
            return "key_" + type;
        }
    }
}
