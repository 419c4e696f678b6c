namespace Uranium_Exchange
{
    class Mailbox
    {
        public readonly string PrimarySmtpAddress = "";
        public readonly string DatabaseName = "";
        public readonly string TotalItemSize = "";

        public Mailbox(string PrimarySmtpAddress, string DatabaseName, string TotalItemSize)
        {
            this.PrimarySmtpAddress = PrimarySmtpAddress;
            this.DatabaseName = DatabaseName;
            try
            {
                this.TotalItemSize = TotalItemSize.Substring(0, TotalItemSize.IndexOf('(') - 1);
            }
            catch (System.Exception)
            {
                this.TotalItemSize = "";
            }
        }

        public override string ToString()
        {
            return this.PrimarySmtpAddress;
        }
    }
}
