namespace CommonLogic.Const
{
    /// <summary>Mode strings of the start (values as the other version's start, App/Ui/BackupApp.cs, has them) and cloud names.</summary>
    public static partial class Constants
    {
        public const string command_copy = "-BCMP";
        public const string command_send = "-BLCK";
        public const string command_ls = "-KFNB";
        public const string command_admin = "-TASK";
        public const string command_restore = "-VSSE";
        public const string command_copyconsole = "-VSSD";
        public const string command_msg = "-VSSR";

        public const string CLOUD_AZURE = "AZURE";
        public const string CLOUD_LOCAL = "LOCAL";
    }
}
