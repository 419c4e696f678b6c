using System.Windows.Media.Imaging;
using System.Xml.Serialization;

namespace CommonLogic.Objects
{
    /// <summary>Members of a saved account that the account list window (App.Reporting.AccountListWindow, the
    /// explorer's account selector) shows and saves: the name the user gives the account, the cloud's icon (not saved) and whether it is a local emulator.</summary>
    public partial class LoginClass
    {
        public string accountName;
        public bool localEmulator;
        [XmlIgnore]
        public BitmapImage cloudIcon;
    }
}
