/*
 * Tests single members without running installutil: the static log writer's file output, value
 * equality of IP_Address, and the installer's regular-expression check. Only the log test needs a
 * folder, which it takes from Sandbox.NewFolder.
 */
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace FinTechSetupHelper.Tests
{
    public class UnitTests
    {
        [Fact]
        public void LogWritesTheSessionHeaderOnceAndAppendsEntriesToTheLogFile()
        {
            string dir = Sandbox.NewFolder();
            string logFile = Path.Combine(dir, "setup.log");
            File.WriteAllText(logFile, "earlier\r\n");

            // Log state is static; entries go to setup.log beside the path given, and setup.exe
            // itself is never created.
            Log.Log.path = Path.Combine(dir, "setup.exe");
            // With UseLog false, WriteLine writes nothing, not even the session header.
            Log.Log.UseLog = false;
            Log.Log.WriteLine("hidden");
            Assert.Equal("earlier\r\n", File.ReadAllText(logFile));

            Log.Log.UseLog = true;
            Log.Log.WriteLine("first");
            Log.Log.WriteLine("second");

            // Split on CRLF: the earlier text comes first, then one header, then each entry; the
            // final CRLF leaves an empty last element.
            string[] lines = File.ReadAllText(logFile).Split(new[] { "\r\n" }, System.StringSplitOptions.None);
            Assert.Equal("earlier", lines[0]);
            Assert.StartsWith("----- Session Start - ", lines[1]);
            Assert.Equal(new[] { "first", "second", "" }, lines.Skip(2));
            Assert.False(File.Exists(Path.Combine(dir, "setup.exe")));
        }

        [Fact]
        public void IPAddressEntriesWithTheSameDescriptionAndAddressAreEqual()
        {
            IP_Address first = new IP_Address { Description = "eth0 :: lan", Address = IPAddress.Parse("10.0.0.5") };
            IP_Address second = new IP_Address { Description = "eth0 :: lan", Address = IPAddress.Parse("10.0.0.5") };

            // Two separately built instances with the same description and address are equal
            // through Equals(IP_Address), Equals(object) and ==.
            Assert.True(first.Equals(second) && first.Equals((object)second) && first == second);
            Assert.False(first != second);
        }

        [Theory]
        [InlineData("npm ERR! code E404", "E40[0-9]", true)]
        [InlineData("added 1 package", "^pm2", false)]
        [InlineData("a(b", "(", false)]
        public void ContainsMatchesARegularExpressionAndAnswersFalseForAnInvalidOne(string input, string pattern, bool expected)
        {
            // The rows cover a match, no match, and "(", which is not a valid pattern and yields
            // false rather than throwing.
            FinTechSetupHelper installer = new FinTechSetupHelper();
            // Gives the installer an empty InstallContext before the call.
            installer.Context = new InstallContext();
            Assert.Equal(expected, installer.Contains(input, pattern));
        }
    }
}
