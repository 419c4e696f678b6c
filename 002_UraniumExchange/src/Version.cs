using System;
using System.Text.RegularExpressions;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices;
using System.Globalization;
using System.Net;
using System.Security.Principal;

namespace Uranium_Exchange
{
    class Version
    {
        public static bool CanRunUraniumExchange()
        {
            string ExchangeVersion = "";
            try
            {
                ExchangeVersion = Regex.Replace(GetExchangeServerVersion(), @"Version | (\(.*\))", "");
                ExchangeVersion = ExchangeVersion.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
            }
            catch (Exception) { }

            return (Convert.ToDouble(ExchangeVersion) >= 14.1);
        }

        private static string GetExchangeServerVersion()
        {
            try
            {
                string domain = Domain.GetCurrentDomain().ToString();// get current domain name
                DirectoryEntry root = new DirectoryEntry(string.Format(@"LDAP://{0}/rootDSE", domain));

                DirectoryEntry config = new DirectoryEntry(string.Format(@"LDAP://{0}/{1}", domain, root.Properties["configurationNamingContext"].Value.ToString()));
                DirectorySearcher exchSearch = new DirectorySearcher(config, "(&(objectClass=msExchExchangeServer))");
                SearchResultCollection srchRes = exchSearch.FindAll();

                string version = string.Empty;

                foreach (SearchResult srchResult in srchRes)
                {
                    DirectoryEntry de = srchResult.GetDirectoryEntry();
                    if (string.Equals(de.Properties["name"].Value.ToString(), Dns.GetHostName(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        version = de.Properties["serialNumber"].Value.ToString();
                        break;
                    }
                }
                return version;
            }
            catch (Exception)
            {
                return "99";
            }
        }

        public static bool CanRunIncrementalExports()
        {
            string ExchangeVersion = "";
            try
            {
                ExchangeVersion = Regex.Replace(GetExchangeServerVersion(), @"Version | (\(.*\))", "");
                ExchangeVersion = ExchangeVersion.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
            }
            catch (Exception) { }

            return (Convert.ToDouble(ExchangeVersion) < 15.1);
        }
    }
}
