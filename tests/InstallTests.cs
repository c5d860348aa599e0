/*
 * Runs the installer end to end in a Sandbox and checks what it leaves on disk: the start and stop
 * scripts, the shortcut files, the filled config.json and .env, and the removal of the
 * per-environment .env files. Each test first edits the copied example files to set up its case,
 * then calls Install or Uninstall and reads the results back through the Sandbox helpers, which
 * take paths relative to Dir. Failure cases check for a nonzero exit code and for scripts that
 * were never written. Two tests also start an idle node process before the run and expect the run
 * to end it.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace FinTechSetupHelper.Tests
{
    public class InstallTests
    {
        [Fact]
        public void FirstInstallWritesScriptsShortcutsConfigAndEnvAndEndsNode()
        {
            Sandbox box = new Sandbox();
            // AddPm2 puts a pm2 folder where a global npm install would, so the PM2 check passes
            // even though npm is offline.
            box.AddPm2();
            // Template entries added to both merchant lists must not survive: the asserts below
            // expect exactly the two merchants, so the installer replaces the lists rather than
            // appending to them.
            box.Edit("fintech/config.json", config =>
            {
                ((JArray)config["CWS"]["merchant"]).Add(new JObject { ["desc"] = "template" });
                ((JArray)config["CNP"]["merchant"]).Add(new JObject { ["desc"] = "template" });
            });
            // Read before the run because a successful install deletes .env.demo once its content
            // has become .env.
            string demoEnv = File.ReadAllText(box.Target + ".env.demo");

            // The node process runs in the test's own process namespace, which unshare leaves
            // shared, so the installer can see it; it must exit within five seconds of Install
            // returning.
            using (Process node = Sandbox.StartNode())
            {
                Assert.Equal(0, box.Install());
                Assert.True(node.WaitForExit(5000), "node still running");
            }

            // The scripts use CRLF line ends and cd /d into Target, which ends in '/', so the path
            // appears exactly as the sandbox built it.
            Assert.Equal("@echo off\r\ncd /d " + box.Target + "\r\npm2 start dist\\app.js", File.ReadAllText(box.Target + "StartFinTech.cmd"));
            Assert.Equal("@echo off\r\ncd /d " + box.Target + "\r\npm2 stop dist\\app.js", File.ReadAllText(box.Target + "StopFinTech.cmd"));
            // Shortcuts are saved as text, target then newline then description, so StartsWith on
            // the target plus "\n" checks the target alone. The copy directly in Dir is the one
            // RunAtStartup controls, as the prod test shows.
            Assert.StartsWith(box.Target + "StartFinTech.cmd\n", File.ReadAllText(Path.Combine(box.Dir, "Start FinTech.lnk")));
            Assert.StartsWith(box.Target + "StartFinTech.cmd\n", File.ReadAllText(Path.Combine(box.Dir, "Solvelio FinTech", "Start FinTech.lnk")));
            Assert.StartsWith(box.Target + "StopFinTech.cmd\n", File.ReadAllText(Path.Combine(box.Dir, "Solvelio FinTech", "Stop FinTech.lnk")));

            // The two merchant lists differ in their pins and in CNP's postalcode field, so each
            // list is compared whole.
            JObject written = box.Read("fintech/config.json");
            Assert.Equal(3000, (int)written["port"]);
            Assert.Equal("127.0.0.2", (string)written["CWS"]["host"]);
            Assert.Equal(8080, (int)written["CWS"]["port"]);
            Assert.Equal(JArray.Parse(@"[
                { 'desc': 'Front Desk', 'merchantId': '0012345', 'pin': '1111', 'userId': 'frontdesk' },
                { 'desc': 'Web Shop', 'merchantId': '0067890', 'pin': '2222', 'userId': 'webshop' } ]"),
                written["CWS"]["merchant"]);
            Assert.Equal(JArray.Parse(@"[
                { 'desc': 'Front Desk', 'merchantId': '0012345', 'pin': 'FRONTDESKPIN', 'userId': 'frontdesk', 'postalcode': '30301' },
                { 'desc': 'Web Shop', 'merchantId': '0067890', 'pin': 'WEBSHOPPIN', 'userId': 'webshop', 'postalcode': '30302' } ]"),
                written["CNP"]["merchant"]);
            // In the demo environment, keys ending in "prod" are dropped, nested ones included,
            // while their counterparts such as hppUrl remain.
            Assert.Null(written["CNP"]["hppUrlprod"]);
            Assert.Null(written["CNP"]["xmlEndpointprod"]);
            Assert.Null(written["CNP"]["sessionEndpoint"]["hostprod"]);
            Assert.NotNull(written["CNP"]["hppUrl"]);

            Assert.Equal(demoEnv, File.ReadAllText(box.Target + ".env"));
            Assert.False(box.Exists("fintech/.env.demo") || box.Exists("fintech/.env.prod"));
            // The example target has no package-lock.json, so its presence shows npm install ran
            // in Target.
            Assert.True(box.Exists("fintech/package-lock.json"), "npm install did not run in the target");
        }

        [Fact]
        public void ProdInstallKeepsProdKeysAndMakesNoStartupShortcutWhenNotAsked()
        {
            Sandbox box = new Sandbox();
            box.AddPm2();
            // Setting environment to prod decides which env file becomes .env and keeps the prod
            // keys in the config.
            box.Edit("fintech/config.json", config => config["environment"] = "prod");
            // RunAtStartup false must suppress only the shortcut directly in Dir; the one in the
            // shortcut folder is still made.
            box.Edit("setup/settings.json", settings => settings["RunAtStartup"] = false);
            string prodEnv = File.ReadAllText(box.Target + ".env.prod");

            Assert.Equal(0, box.Install());

            Assert.Equal(prodEnv, File.ReadAllText(box.Target + ".env"));
            Assert.False(box.Exists("fintech/.env.demo") || box.Exists("fintech/.env.prod"));
            JObject written = box.Read("fintech/config.json");
            Assert.NotNull(written["CNP"]["hppUrlprod"]);
            Assert.NotNull(written["CNP"]["sessionEndpoint"]["hostprod"]);
            Assert.False(box.Exists("Start FinTech.lnk"));
            Assert.True(box.Exists("Solvelio FinTech/Start FinTech.lnk"));
        }

        [Fact]
        public void AnExistingInstallSkipsThePrerequisiteChecks()
        {
            // No PM2 and npm offline: the checks would fail the install if they ran.
            Sandbox box = new Sandbox();
            // The test process needs MONO_REGISTRY_PATH too, so the key below lands in the same
            // store that Run points the installer at.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", box.Registry);
            // An uninstall entry with this DisplayName marks an existing install; with it the run
            // succeeds although PM2 is missing and npm can fetch nothing.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\SolvelioFinTech"))
            {
                key.SetValue("DisplayName", "Solvelio FinTech");
            }

            Assert.Equal(0, box.Install());

            Assert.True(box.Exists("fintech/StartFinTech.cmd"));
            // The missing package-lock.json shows the npm install step was skipped as well, not
            // only the PM2 check.
            Assert.False(box.Exists("fintech/package-lock.json"), "npm install ran");
        }

        [Theory]
        [InlineData(false, "Prerequisite PM2 failed to install!")]
        [InlineData(true, "Install of Solvelio FinTech related modules failed!")]
        public void AFailedPm2OrModulesInstallFailsTheInstallBeforeAnythingIsWritten(bool pm2, string message)
        {
            // npm is offline, so the app's dependency can't be fetched.
            Sandbox box = new Sandbox();
            // Without PM2 the PM2 step fails first; with it, the run gets as far as the module
            // install.
            if (pm2)
            {
                box.AddPm2();
            }
            // A dependency absent from the fresh offline cache makes npm install fail in Target.
            box.Edit("fintech/package.json", package => package["dependencies"] = new JObject { ["left-pad"] = "1.3.0" });

            Assert.NotEqual(0, box.Install());

            // Output holds installutil's standard output and standard error together.
            Assert.Contains(message, box.Output);
            Assert.False(box.Exists("fintech/StartFinTech.cmd"));
        }

        [Fact]
        public void MissingConfigFailsTheInstallBeforeAnythingIsWritten()
        {
            Sandbox box = new Sandbox();
            box.AddPm2();
            // The config is deleted from Target, the app folder, not from the setup folder.
            File.Delete(box.Target + "config.json");

            Assert.NotEqual(0, box.Install());

            // Neither scripts, a rewritten config nor any shortcut may exist, and .env.demo is
            // still present, so the env files were left untouched as well.
            Assert.False(box.Exists("fintech/StartFinTech.cmd") || box.Exists("fintech/config.json"));
            Assert.False(box.Exists("Start FinTech.lnk") || box.Exists("Solvelio FinTech"));
            Assert.True(box.Exists("fintech/.env.demo"));
        }

        [Fact]
        public void UninstallRemovesShortcutsStartMenuFolderAndTargetAndEndsNode()
        {
            Sandbox box = new Sandbox();
            box.AddPm2();
            // Installs first so that the uninstall has shortcuts, a folder and a target to remove.
            Assert.Equal(0, box.Install());
            Assert.True(box.Exists("Start FinTech.lnk") && box.Exists("Solvelio FinTech"));

            using (Process node = Sandbox.StartNode())
            {
                // Uninstall passes "/u" and TARGETDIR only, with no SOURCEDIR.
                Assert.Equal(0, box.Uninstall());
                Assert.True(node.WaitForExit(5000), "node still running");
            }

            // The whole Target folder must be gone, not just the files the install wrote.
            Assert.False(box.Exists("Start FinTech.lnk") || box.Exists("Solvelio FinTech") || box.Exists("fintech"));
        }
    }
}
