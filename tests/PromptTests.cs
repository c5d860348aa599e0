/*
 * Checks the message boxes the installer shows and how their answers change the run, by giving
 * each run its loopback addresses and the keys to press, then reading Sandbox.Boxes and the
 * written config. Each InlineData row holds the addresses, one answer per expected box, the CWS
 * host expected in config.json, and text that each box must contain, in order.
 */
using Newtonsoft.Json.Linq;
using System.IO;
using Xunit;

namespace FinTechSetupHelper.Tests
{
    public class PromptTests
    {
        /// <summary>
        /// Case by case: a single address is used after a notice box; with two, Return passes over
        /// the first and "y" takes the second; Return on both prompts brings a third box, and the
        /// host falls back to localhost.
        /// </summary>
        [Theory]
        [InlineData(new[] { "127.0.0.2" }, new[] { "Return" }, "127.0.0.2",
            new[] { "Found network adapter. Using IP Address 127.0.0.2." })]
        [InlineData(new[] { "127.0.0.2", "127.0.0.3" }, new[] { "Return", "y" }, "127.0.0.3",
            new[] { "Use IP Address 127.0.0.2?", "Use IP Address 127.0.0.3?" })]
        [InlineData(new[] { "127.0.0.2", "127.0.0.3" }, new[] { "Return", "Return", "Return" }, "localhost",
            new[] { "Use IP Address 127.0.0.2?", "Use IP Address 127.0.0.3?", "No usable IP Address found!" })]
        public void ABlankIPAddressTakesTheCwsHostFromTheAdapters(string[] addresses, string[] answers, string host, string[] shown)
        {
            Sandbox box = new Sandbox();
            box.AddPm2();
            // An IPAddress of only spaces makes the installer take the host from the network
            // adapters instead of from settings.
            box.Edit("setup/settings.json", settings => settings["IPAddress"] = "  ");

            Assert.Equal(0, box.Install(addresses, answers));

            for (int i = 0; i < shown.Length; i++)
            {
                Assert.Contains(shown[i], box.Boxes[i]);
            }
            JObject written = box.Read("fintech/config.json");
            Assert.Equal(host, (string)written["CWS"]["host"]);
            // The merchants are still filled whichever host is chosen.
            Assert.Equal("Web Shop", (string)written["CWS"]["merchant"][1]["desc"]);
        }

        [Fact]
        public void WhiteSpaceInTheTargetPathIsRefusedBeforeAnythingIsWritten()
        {
            // The target folder name contains a space; Run quotes each argument, so the path
            // reaches the installer whole.
            Sandbox box = new Sandbox("fin tech");
            box.AddPm2();
            string config = File.ReadAllText(box.Target + "config.json");

            // The single Return closes the refusal box.
            Assert.NotEqual(0, box.Install(null, "Return"));

            // Exactly one box appears, and its text must contain the refusal.
            Assert.Contains("not allwed to to contain any white space", Assert.Single(box.Boxes));
            Assert.Contains("White space is not allowed", box.Output);
            Assert.False(box.Exists("fin tech/StartFinTech.cmd") || box.Exists("Start FinTech.lnk") || box.Exists("Solvelio FinTech"));
            // Comparing text shows config.json was not rewritten at all.
            Assert.Equal(config, File.ReadAllText(box.Target + "config.json"));
        }

        [Fact]
        public void AConfigThatCannotBeFilledWarnsAndLeavesItAsItWas()
        {
            Sandbox box = new Sandbox();
            box.AddPm2();
            // Without hppUrlprod in the template the fill fails, and the installer reports this in
            // a box instead of failing the run.
            box.Edit("fintech/config.json", template => ((JObject)template["CNP"]).Remove("hppUrlprod"));
            string config = File.ReadAllText(box.Target + "config.json");

            Assert.Equal(0, box.Install(null, "Return"));

            Assert.Contains("Failed to update config file.  Please manually edit the config file", Assert.Single(box.Boxes));
            // The text after Edit is the baseline, since Edit rewrites the file in JObject's own
            // formatting.
            Assert.Equal(config, File.ReadAllText(box.Target + "config.json"));
        }
    }
}
