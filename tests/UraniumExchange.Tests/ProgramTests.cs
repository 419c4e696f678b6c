using System;
using System.IO;
using Uranium_Exchange;
using Xunit;

namespace UraniumExchange.Tests
{
    [Collection("console")]
    public class ProgramTests
    {
        internal static string Run(params string[] args)
        {
            var main = typeof(PowerShellString).Assembly.EntryPoint;
            var output = new StringWriter();
            var previous = Console.Out;
            Console.SetOut(output);
            try { main.Invoke(null, new object[] { args }); }
            finally { Console.SetOut(previous); }
            return output.ToString();
        }

        internal static string Encrypt(string command)
        {
            return PelvavioCryptoUtils.AES128_Encrypt(command, DateTime.Now.ToString("MM") + "<ARG_KEY_PART_1>" + DateTime.Now.ToString("dd") + "<ARG_KEY_PART_2>");
        }

        [Fact]
        public void ArgumentThatDoesNotDecryptIsRefused()
        {
            Assert.Equal("DECRYPT|ERROR", Run("not encrypted").Trim());
            Assert.Equal("DECRYPT|ERROR", Run().Trim());
            Assert.Equal("DECRYPT|ERROR", Run(PelvavioCryptoUtils.AES128_Encrypt("incrable", "other key")).Trim());
        }

        [Fact]
        public void EncryptedCommandIsDecryptedAndRun()
        {
            // on this machine the LDAP lookup of the version fails and falls back to "99": the gate passes, incremental exports not
            Assert.Equal("INCRABLE|False", Run(Encrypt("incrable")).Trim());
        }

        [Fact]
        public void EscapeQuotesEveryPowerShellSpecialCharacter()
        {
            Assert.Equal("a``b`$c`\"d`\u201Ce`\u201Df`\u201Eg'h", PowerShellString.Escape("a`b$c\"d\u201Ce\u201Df\u201Eg'h"));
            Assert.Equal("", PowerShellString.Escape(null));
        }
    }
}
