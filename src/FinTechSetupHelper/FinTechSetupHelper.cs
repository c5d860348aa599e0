/*
 * Installs and removes a Node.js application that runs under PM2. Install takes the target and
 * source folders from installer parameters and loads settings from the first .json file in the
 * source folder. On a first install, found by a registry uninstall-key search, it checks the
 * target path and installs PM2 and the npm modules through cmd.exe. It then kills node processes,
 * writes start and stop scripts, creates shortcuts, and rewrites config.json with CleanupConfig.
 * _targetDir and _installSettings are set in Install before any later step reads them; Uninstall
 * kills node and deletes the shortcuts and target folder.
 */
using Log;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Text;
using System.Net;
using System.Net.NetworkInformation;
using System.Linq;

// Install command:
// installutil.exe FinTechSetupHelper.exe "/pTARGETDIR=C:\fintech\" "/pSOURCEDIR=C:\fintech\setup\"
namespace FinTechSetupHelper
{
    /// <summary>
    /// RunInstaller(true) lets installutil and setup projects find this Installer subclass and call
    /// its Install and Uninstall overrides.
    /// </summary>
    [RunInstaller(true)]
    public class FinTechSetupHelper : Installer
    {
        /// <summary>
        /// Title used for every message box the helper shows.
        /// </summary>
        readonly string _CAPTION                            = "Solvelio FinTech Setup";
        readonly string _USER_CANCELLED_SETUP               = "User cancelled setup!";
        readonly string _PM2_INSTALL_FAILED                 = "Prerequisite PM2 failed to install!";
        /// <summary>
        /// Searched for in command output; RunCommand also appends it when a process cannot be
        /// started, so callers treat a failed launch like cmd's missing-command message.
        /// </summary>
        readonly string _IS_NOT_RECOGNIZED                  = "is not recognized";
        readonly string _NODE_PROCESS_NAME                  = "node";
        readonly string _START_FINTECH                      = "StartFinTech.cmd";
        readonly string _STOP_FINTECH                       = "StopFinTech.cmd";
        readonly string _FINTECH_APP                        = "dist\\app.js";
        readonly string _START_MENU_FOLDER                  = "Solvelio FinTech";
        readonly string _START_FINTECH_SHORTCUT_NAME        = "Start FinTech";
        readonly string _STOP_FINTECH_SHORTCUT_NAME         = "Stop FinTech";
        readonly bool   _USE_SHELL_EXECUTE                  = true;
        readonly string _EMPTY_PARAMETERS                   = "";
        /// <summary>
        /// Text that `dir` prints when nothing matches; CheckPrerequisites uses it to decide
        /// whether a pm2 entry exists.
        /// </summary>
        readonly string _FILE_NOT_FOUND                     = "File Not Found";
        /// <summary>
        /// Used as a regular expression by Contains, so the bar is alternation: either "npm ERR!"
        /// or "npm error" counts as a match.
        /// </summary>
        readonly string _NPM_ERROR                          = "npm ERR!|npm error";
        readonly string _FINTECH_MODULES_INSTALL_FAILED     = "Install of Solvelio FinTech related modules failed!";
        readonly string _NO_WHITESPACE_ALLOWED              = "White space is not allowed";
        readonly string _CWS_NOT_INSTALLED                  = "Elavon CWS not installed!";
        readonly string _NODE_JS_NOT_INSTALLED              = "Node.js is not installed";

        readonly bool _CREATE_NO_WINDOW;
        /// <summary>
        /// True when the process runs with 4-byte pointers, meaning a 32-bit process; it picks
        /// which registry uninstall key IsProgramInstalled reads.
        /// </summary>
        readonly bool _x86Platform                          = IntPtr.Size == 4;

        /// <summary>
        /// Used as a raw prefix when the log path is built, so the parameter needs a trailing
        /// separator: "C:\fintech\" gives "C:\fintech\install.log". UninstallCleanup reads it again
        /// from the parameters.
        /// </summary>
        private string _targetDir                           = "";
        private string _sourceDir                           = "";
        /// <summary>
        /// Parsed settings from the source folder; stays null when the folder has no .json file.
        /// The RunAtStartup check and CleanupConfig read their keys from it.
        /// </summary>
        private JObject _installSettings                    = null;

        /// <summary>
        /// Created in InitializeComponent and disposed in Dispose(bool).
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public FinTechSetupHelper()
        {
            InitializeComponent();
        }

        protected override void OnBeforeInstall(IDictionary savedState)
        {
        }

        /// <summary>
        /// The order matters: logging is set up first, settings are loaded before anything reads
        /// them, node is stopped before the scripts are rewritten, and config.json is edited last.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            try
            {
                // The Parameters indexer gives null for a missing key, so without pTARGETDIR the
                // Trim call throws, and the catch logs it and fails the install.
                _targetDir = Context.Parameters["pTARGETDIR"].Trim();
                // Logging is switched on here, so every later step and helper in this run appends
                // to install.log inside the target folder.
                Log.Log.path = _targetDir + "install.log";
                Log.Log.UseLog = true;
                Log.Log.WriteLine("Install() invoked.");

                _sourceDir = Context.Parameters["pSOURCEDIR"].Trim();
                Log.Log.WriteLine(string.Format("Running from {0}.", _sourceDir));

                // Only the first match is read; if the folder holds several .json files,
                // Directory.GetFiles does not define which one comes first.
                string[] files = Directory.GetFiles(_sourceDir, "*.json");
                if(files.Length > 0)
                {
                    string settingsFileContents = File.ReadAllText(files[0]);
                    _installSettings = JObject.Parse(settingsFileContents);
                }

                Log.Log.WriteLine(string.Format("Installing to {0}.", _targetDir));

                // If config.json is missing or malformed, parsing here throws before any script or
                // shortcut is written. CleanupConfig reads the file again on its own.
                JObject config = JObject.Parse(File.ReadAllText(System.IO.Path.Combine(_targetDir, "config.json")));

                // Prerequisites are checked only when no uninstall entry has this display name, so
                // an upgrade over an existing install skips the PM2 and npm steps.
                if (!IsProgramInstalled("Solvelio FinTech", _x86Platform))
                {
                    Log.Log.WriteLine("Solvelio Fintech install not detected.");
                    CheckPrerequisites();
                }

                // Stop node.js if it is running.
                if(IsProcessRunning(_NODE_PROCESS_NAME))
                {
                    // Every process named node is killed below, including any that do not belong
                    // to this application.
                    Log.Log.WriteLine("Node.js detected running.");
                    StopProcess(_NODE_PROCESS_NAME);
                }

                // Write startup/shutdown scripts.
                Log.Log.WriteLine("Writing START command.");
                // The script changes drive and folder with cd /d before calling pm2, so the
                // relative app path resolves inside the target. A target of "C:\fintech\" gives
                // "cd /d C:\fintech\" and then "pm2 start dist\app.js", with the lines joined by
                // CRLF.
                File.WriteAllText(System.IO.Path.Combine(_targetDir, _START_FINTECH), "@echo off\r\ncd /d " + _targetDir + "\r\npm2 start " + _FINTECH_APP);

                Log.Log.WriteLine("Writing STOP command.");
                // Same layout as the start script but with pm2 stop on the same app path, so it
                // stops the process that the start script registered.
                File.WriteAllText(System.IO.Path.Combine(_targetDir, _STOP_FINTECH), "@echo off\r\ncd /d " + _targetDir + "\r\npm2 stop " + _FINTECH_APP);

                // Create Windows startup item.
                if ((bool)_installSettings["RunAtStartup"])
                {
                    // The cast to bool throws if RunAtStartup is missing or not a boolean, and
                    // Install then fails through its catch. When the value is true, a shortcut to
                    // the start script goes into the current user's Startup folder;
                    // UninstallCleanup deletes it by the same name.
                    CreateShortcut(
                    Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                    _START_FINTECH_SHORTCUT_NAME,
                    _targetDir, _START_FINTECH,
                    "Solvelio FinTech - retail / MOTO and eCommerce payments"
                    );
                }

                // Create Windows Start Menu 'Solvelio FinTech' folder.
                Log.Log.WriteLine("Create Start Menu folder.");
                // CreateDirectory returns the existing folder without error, so a reinstall reuses
                // it. The common Start Menu is shared by all users.
                DirectoryInfo di = Directory.CreateDirectory(
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
                _START_MENU_FOLDER
                ));

                // Create Windows Start Menu entries.
                Log.Log.WriteLine("Create Start Menu entries.");
                // Both entries go into the folder created above, and UninstallCleanup removes them
                // by these names.
                CreateShortcut(
                    di.FullName,
                    _START_FINTECH_SHORTCUT_NAME,
                    _targetDir, _START_FINTECH,
                    "Start Solvelio FinTech - retail / MOTO and eCommerce payments"
                    );

                CreateShortcut(
                    di.FullName,
                    _STOP_FINTECH_SHORTCUT_NAME,
                    _targetDir, _STOP_FINTECH,
                    "Stop Solvelio FinTech - retail / MOTO and eCommerce payments"
                    );

                // Runs last and never throws, because its failures only show a warning. Install
                // therefore succeeds even if config.json was not updated.
                CleanupConfig();
            }
            catch (System.Exception ex)
            {
                // Context.LogMessage reports to the installer's own log and console; the same text
                // also goes to install.log.
                Context.LogMessage(string.Format("ERROR: {0}", ex.Message));
                Log.Log.WriteLine(string.Format("ERROR: Install() :: {0}.", ex.Message));
                Log.Log.WriteLine(GetTrace());
                // Rethrowing makes the installer treat Install as failed, so the installation is
                // rolled back.
                throw ex;
            }
        }

        protected override void OnAfterInstall(IDictionary savedState)
        {
        }

        public override void Commit(IDictionary savedState)
        {
        }

        protected override void OnCommitting(IDictionary savedState)
        {
        }

        protected override void OnCommitted(IDictionary savedState)
        {
        }

        public override void Rollback(IDictionary savedState)
        {
        }

        protected override void OnBeforeRollback(IDictionary savedState)
        {
        }

        protected override void OnAfterRollback(IDictionary savedState)
        {
        }

        protected override void OnBeforeUninstall(IDictionary savedState)
        {
        }

        /// <summary>
        /// Errors are logged but not rethrown, so the installer always sees the uninstall as
        /// complete.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            try
            {
                if (IsProcessRunning(_NODE_PROCESS_NAME))
                {
                    StopProcess(_NODE_PROCESS_NAME);
                }
                // Cleanup runs after the node processes are killed, so those processes no longer
                // use files in the target folder when it is deleted.
                UninstallCleanup();
            }
            catch (System.Exception ex)
            {
                Context.LogMessage(string.Format("ERROR: {0}", ex.Message));
                Log.Log.WriteLine(string.Format("ERROR: Uninstall() :: {0}.", ex.Message));
                Log.Log.WriteLine(GetTrace());
            }
        }

        protected override void OnAfterUninstall(IDictionary savedState)
        {
        }

        /// <summary>
        /// Update config.json with settings from user input.
        /// </summary>
        private void CleanupConfig()
        {
            // Every failure below, such as a missing settings key or an unexpected config layout,
            // ends in the catch, which shows a warning and does not throw. config.json itself is
            // rewritten only at the end.
            try
            {
                Log.Log.WriteLine("CleanupConfig() invoked.");

                string configFile = System.IO.Path.Combine(_targetDir, "config.json");
                
                JObject config = JObject.Parse(File.ReadAllText(configFile));
                // The settings token is assigned as it stands, so the port keeps whatever JSON
                // type the settings file gives it, number or string.
                config["port"] = _installSettings["FintechPort"];

                JObject CWS = (JObject)config["CWS"];
                // A non-blank IPAddress setting wins; only a blank one starts adapter discovery
                // and the dialogs.
                if(_installSettings["IPAddress"].ToString().Trim() != "")
                {
                    CWS["host"] = _installSettings["IPAddress"].ToString().Trim();
                }
                else
                {
                    string hostName = Dns.GetHostName();
                    IPAddress hip = null;

                    // Collects the IPv4 unicast addresses of all interfaces, minus 127.0.0.1. The
                    // dictionary is keyed 0, 1, 2 … in insertion order, so the dialog loop can
                    // index it like a list.
                    NetworkInterface[] niArray = NetworkInterface.GetAllNetworkInterfaces();
                    if (niArray.Length > 0)
                    {
                        Dictionary<int, IP_Address> ipAddresses = new Dictionary<int, IP_Address>();
                        foreach (NetworkInterface ni in niArray)
                        {
                            var adaptorProperties = ni.GetIPProperties();
                            UnicastIPAddressInformationCollection uniColl = adaptorProperties.UnicastAddresses;

                            if (uniColl.Count > 0)
                            {
                                foreach (UnicastIPAddressInformation uni in uniColl)
                                {
                                    // Skip IPv6 and loopback addresses.
                                    if (!uni.Address.ToString().Contains(":") && uni.Address.ToString() != "127.0.0.1")
                                    {
                                        // The label joins the interface name and description; only
                                        // the address is shown to the user.
                                        IP_Address ipa = new IP_Address
                                        {
                                            Description = ni.Name + " :: " + ni.Description,
                                            Address = uni.Address
                                        };
                                        // The key is the count before insertion, so keys run from
                                        // 0 to n-1 with no gaps.
                                        ipAddresses.Add(ipAddresses.Count, ipa);
                                    }
                                }

                            }
                        }

                        // With exactly one candidate, it is used without asking, and the user is
                        // only told which address was picked.
                        if (ipAddresses.Count == 1)
                        {
                            CWS["host"] = ipAddresses[0].Address.ToString();
                            MessageBox.Show(
                                "Found network adapter. Using IP Address " + ipAddresses[0].Address.ToString() + ".",
                                _CAPTION,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning,
                                MessageBoxDefaultButton.Button1,
                                MessageBoxOptions.DefaultDesktopOnly
                            );
                        }
                        else if (hip == null)
                        {
                            for (int i = 0; i < ipAddresses.Count; i++)
                            {
                                if (MessageBox.Show(
                                    "Found network adapter. Use IP Address " + ipAddresses[i].Address.ToString() + "?",
                                    _CAPTION,
                                    MessageBoxButtons.YesNo,
                                    MessageBoxIcon.Question,
                                    MessageBoxDefaultButton.Button2,
                                    MessageBoxOptions.DefaultDesktopOnly
                                ) == DialogResult.Yes)
                                {
                                    hip = ipAddresses[i].Address;
                                    break;
                                }
                            }
                            if (hip != null)
                            {
                                CWS["host"] = hip.ToString();
                            }
                            else
                            {
                                // In this case host keeps whatever value the config.json template
                                // already had.
                                MessageBox.Show(
                                    "No usable IP Address found! Edit the config file and provide the IP Adress to use for CWS.",
                                    _CAPTION,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Warning,
                                    MessageBoxDefaultButton.Button1,
                                    MessageBoxOptions.DefaultDesktopOnly
                                );
                            }
                        }
                    }
                }
                Log.Log.WriteLine(string.Format("CWS HOST = {0}", CWS["host"]));

                CWS["port"] = _installSettings["CWSPort"];
                Log.Log.WriteLine(string.Format("CWS PORT = {0}", CWS["port"]));

                // Each merchant array is cut down to its first entry. That entry is then filled in
                // as slot 0, and one new object is appended as slot 1, so both arrays end with
                // exactly two entries. An empty template array makes the [0] access throw, and the
                // catch handles it.
                JArray CWSMerchantArray = (JArray)CWS["merchant"];
                while (CWSMerchantArray.Count > 1)
                {
                    CWSMerchantArray.Remove(CWSMerchantArray[1]);
                }

                JObject CNP = (JObject)config["CNP"];
                JArray CNPMerchantArray = (JArray)CNP["merchant"];
                while (CNPMerchantArray.Count > 1)
                {
                    CNPMerchantArray.Remove(CNPMerchantArray[1]);
                }

                // Slot 0 is the template's own object, so any template fields not set here are
                // kept. CWS entries take their pin from the CWSPIN keys, while the CNP entries
                // below take theirs from the other PIN keys.
                JObject merchant = (JObject)CWSMerchantArray[0];
                merchant["desc"] = _installSettings["DescriptiveName"];
                merchant["merchantId"] = _installSettings["ConvergeAccountId"];
                merchant["pin"] = _installSettings["CWSPIN"];
                merchant["userId"] = _installSettings["ConvergeUserId"];
                Log.Log.WriteLine(string.Format("CWS merchant[0].desc = {0}", merchant["desc"]));
                Log.Log.WriteLine(string.Format("CWS merchant[0].merchantId = {0}", merchant["merchantId"]));
                // PINs are logged only as a mask, so their values never reach install.log.
                Log.Log.WriteLine("CWS merchant[0].pin = ********");
                Log.Log.WriteLine(string.Format("CWS merchant[0].userid = {0}", merchant["userId"]));

                // Add an empty member to CWS.merchant array.
                CWSMerchantArray.Add(new JObject());

                // Populate second member of CWS.merchant array.
                merchant = (JObject)CWSMerchantArray[1];
                // Slot 1 is a new, empty object, so it holds only these four keys, whatever the
                // template had.
                merchant["desc"] = _installSettings["DescriptiveName2"];
                merchant["merchantId"] = _installSettings["ConvergeAccountId2"];
                merchant["pin"] = _installSettings["CWSPIN2"];
                merchant["userId"] = _installSettings["ConvergeUserId2"];
                Log.Log.WriteLine(string.Format("CWS merchant[1].desc = {0}", merchant["desc"]));
                Log.Log.WriteLine(string.Format("CWS merchant[1].merchantId = {0}", merchant["merchantId"]));
                Log.Log.WriteLine("CWS merchant[1].pin = ********");
                Log.Log.WriteLine(string.Format("CWS merchant[1].userid = {0}", merchant["userId"]));

                // The CNP entries carry the same identity fields as CWS plus a postal code.
                merchant = (JObject)CNPMerchantArray[0];
                merchant["desc"] = _installSettings["DescriptiveName"];
                merchant["merchantId"] = _installSettings["ConvergeAccountId"];
                merchant["pin"] = _installSettings["ConvergePIN"];
                merchant["userId"] = _installSettings["ConvergeUserId"];
                merchant["postalcode"] = _installSettings["PostalCode"];
                Log.Log.WriteLine(string.Format("CNP merchant[0].desc = {0}", merchant["desc"]));
                Log.Log.WriteLine(string.Format("CNP merchant[0].merchantId = {0}", merchant["merchantId"]));
                Log.Log.WriteLine("CNP merchant[0].pin = ********");
                Log.Log.WriteLine(string.Format("CNP merchant[0].userid = {0}", merchant["userId"]));
                Log.Log.WriteLine(string.Format("CNP merchant[0].postalcode = {0}", merchant["postalcode"]));

                // Add an empty member to CNP.merchant array.
                CNPMerchantArray.Add(new JObject());
                // Same as CNP slot 0, but filled from the keys ending in 2.
                merchant = (JObject)CNPMerchantArray[1];
                merchant["desc"] = _installSettings["DescriptiveName2"];
                merchant["merchantId"] = _installSettings["ConvergeAccountId2"];
                merchant["pin"] = _installSettings["ConvergePIN2"];
                merchant["userId"] = _installSettings["ConvergeUserId2"];
                merchant["postalcode"] = _installSettings["PostalCode2"];
                Log.Log.WriteLine(string.Format("CNP merchant[1].desc = {0}", merchant["desc"]));
                Log.Log.WriteLine(string.Format("CNP merchant[1].merchantId = {0}", merchant["merchantId"]));
                Log.Log.WriteLine("CNP merchant[1].pin = ********");
                Log.Log.WriteLine(string.Format("CNP merchant[1].userid = {0}", merchant["userId"]));
                Log.Log.WriteLine(string.Format("CNP merchant[1].postalcode = {0}", merchant["postalcode"]));

                // Used only in the non-PROD branch, to remove the prod host.
                JObject sessionEndpoint = (JObject)CNP["sessionEndpoint"];
                // SelectToken gives null when "environment" is absent, and ToUpper then throws
                // into the catch. The comparison ignores case, so "prod" and "Prod" both select
                // PROD.
                if (((string)config.SelectToken("environment")).ToUpper() == "PROD")
                {
                    // In both branches .env is removed first because File.Copy without overwrite
                    // fails on an existing file. The chosen variant becomes .env, and both variant
                    // files are deleted, so only .env remains.
                    if(File.Exists(System.IO.Path.Combine(_targetDir, ".env")))
                    { File.Delete(System.IO.Path.Combine(_targetDir, ".env")); }

                    if(File.Exists(System.IO.Path.Combine(_targetDir, ".env.demo")))
                    { File.Delete(System.IO.Path.Combine(_targetDir, ".env.demo")); }

                    File.Copy(System.IO.Path.Combine(_targetDir, ".env.prod"), System.IO.Path.Combine(_targetDir, ".env"));
                    File.Delete(System.IO.Path.Combine(_targetDir, ".env.prod"));
                    Log.Log.WriteLine("PROD version of .env created");
                }
                else
                {
                    // Outside PROD the prod-only keys are removed from the written config.
                    // Property returns null for an absent key, so each key must exist in the
                    // template, or this throws into the catch.
                    CNP.Property("hppUrlprod").Remove();
                    CNP.Property("xmlEndpointprod").Remove();
                    sessionEndpoint.Property("hostprod").Remove();

                    if (File.Exists(System.IO.Path.Combine(_targetDir, ".env")))
                    { File.Delete(System.IO.Path.Combine(_targetDir, ".env")); }

                    if (File.Exists(System.IO.Path.Combine(_targetDir, ".env.prod")))
                    { File.Delete(System.IO.Path.Combine(_targetDir, ".env.prod")); }

                    File.Copy(System.IO.Path.Combine(_targetDir, ".env.demo"), System.IO.Path.Combine(_targetDir, ".env"));
                    File.Delete(System.IO.Path.Combine(_targetDir, ".env.demo"));
                    Log.Log.WriteLine("DEMO version of .env created.");
                }

                // The file is replaced by the indented serialization of the edited tree.
                File.Delete(configFile);
                Log.Log.WriteLine(string.Format("Writing changes to file {0}", configFile));
                using (System.IO.StreamWriter file = System.IO.File.CreateText(configFile))
                {
                    JsonTextWriter writer = new JsonTextWriter(file);
                    writer.Formatting = Formatting.Indented;

                    // Disposing the JsonTextWriter flushes the JSON and closes the underlying
                    // StreamWriter before the outer using ends.
                    using (writer)
                    {
                        config.WriteTo(writer);
                        Log.Log.WriteLine(string.Format("Saved changes to file {0}", configFile));
                    }
                }
            }
            catch (System.Exception ex)
            {
                Context.LogMessage(string.Format("ERROR: {0}", ex.Message));
                Log.Log.WriteLine(string.Format("ERROR: CleanupConfig() :: {0}", ex.Message));
                // DefaultDesktopOnly shows the box on the active desktop, which lets a windowless
                // installer process reach the user.
                MessageBox.Show(
                    "Failed to update config file.  Please manually edit the config file before running Solvelio FinTech for the first time.",
                    _CAPTION,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.DefaultDesktopOnly
                );
            }
        }

        /// <summary>
        /// Remove FinTech start menu and startup items.
        /// </summary>
        private void UninstallCleanup()
        {
            // File.Delete ignores files that do not exist; a start-menu folder that is gone or
            // holds other files is left, and the target cleanup goes on.
            File.Delete(System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                _START_FINTECH_SHORTCUT_NAME + ".lnk"));

            // The path is built as folder + name + ".lnk", matching what CreateShortcut wrote for
            // this entry.
            File.Delete(System.IO.Path.Combine(System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
                _START_MENU_FOLDER),
                _START_FINTECH_SHORTCUT_NAME) + ".lnk");

            File.Delete(System.IO.Path.Combine(System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
                _START_MENU_FOLDER),
                _STOP_FINTECH_SHORTCUT_NAME) + ".lnk");

            try
            {
                // The non-recursive delete throws when the folder still has files, and the empty
                // catch lets the cleanup go on.
                Directory.Delete(System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
                    _START_MENU_FOLDER));
            }
            catch { }

            // Clean up FinTech files.
            try
            {
                // The uninstall may not receive pTARGETDIR; a missing key yields null, and Trim
                // then throws into the fallback below.
                _targetDir = Context.Parameters["pTARGETDIR"].Trim();
            }
            catch (System.Exception ex)
            {
                Context.LogMessage(string.Format("ERROR: UninstallCleanup() :: {0}", ex.Message));
                // The fallback is the system drive's fintech folder, for example C:\fintech.
                _targetDir = Environment.ExpandEnvironmentVariables(@"%SystemDrive%\fintech");
            }

            try
            {
                if (System.IO.Directory.Exists(_targetDir))
                {
                    // The recursive delete removes the whole target folder, including config.json,
                    // .env and install.log; any failure is ignored.
                    System.IO.Directory.Delete(_targetDir, true);
                }
            }
            catch { }
        }

        /// <summary>
        /// Run the command passed in and return its output, if any.
        /// </summary>
        private string RunCommand(string command, string args = "", string workingDir = "", bool createNoWindow = true, bool UseShellExecute = false)
        {
            // Shared by both output handlers, which may run on different threads, hence the lock.
            // Lines are appended with no separator, so callers search one joined string for
            // substrings.
            StringBuilder output = new StringBuilder();
            Process p = null;

            try
            {
                Log.Log.WriteLine(string.Format("RunCommand({0}, {1}, {2}, {3}, {4})", command, args, workingDir, createNoWindow.ToString(), UseShellExecute.ToString()));
                p = new Process();

                // An empty string leaves the working directory unset, so the child inherits the
                // installer's.
                if (workingDir != "")
                {
                    p.StartInfo.WorkingDirectory = workingDir;
                }

                p.StartInfo.FileName = command;
                p.StartInfo.Arguments = args;
                p.StartInfo.CreateNoWindow = createNoWindow;
                p.StartInfo.UseShellExecute = UseShellExecute;

                // With the defaults (no window, no shell execute), all three streams are
                // redirected and output is captured. Otherwise nothing is redirected and the
                // method returns an empty string unless the start fails.
                if (!p.StartInfo.UseShellExecute && createNoWindow)
                {
                    p.StartInfo.RedirectStandardError = true;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.RedirectStandardInput = true;
                }
                else
                {
                    p.StartInfo.RedirectStandardError = false;
                    p.StartInfo.RedirectStandardOutput = false;
                    p.StartInfo.RedirectStandardInput = false;
                }

                // Data is null when a stream ends; appending a null string adds nothing.
                p.OutputDataReceived += new DataReceivedEventHandler((sender, e) =>
                {
                    lock (output) output.Append(e.Data);
                });

                p.ErrorDataReceived += new DataReceivedEventHandler((sender, e) =>
                {
                    lock (output) output.Append(e.Data);
                });

                // Asynchronous reading starts right after Start and before WaitForExit, so the
                // child can keep writing while this thread waits.
                p.Start();

                if (p.StartInfo.RedirectStandardOutput)
                {
                    p.BeginErrorReadLine();
                }
                if (p.StartInfo.RedirectStandardOutput)
                {
                    p.BeginOutputReadLine();
                }

                // Waits with no timeout. With redirected output, the parameterless overload also
                // waits for the output events to finish, so the buffer is complete once this
                // returns.
                p.WaitForExit();
            }
            catch (System.Exception ex)
            {
                Context.LogMessage(string.Format("ERROR: {0}", ex.Message));
                Log.Log.WriteLine(string.Format("ERROR: RunCommand() :: {0}", ex.Message));
                Log.Log.WriteLine(GetTrace());
                // A launch failure is reported to callers as "is not recognized", which
                // CheckPrerequisites counts as a failed npm step.
                output.Append(_IS_NOT_RECOGNIZED);
            }
            finally
            {
                if (p != null)
                {
                    // The exit code is never read, so callers judge success only from the output
                    // text.
                    p.Dispose();
                }
            }

            return output.ToString();
        }

        /// <summary>
        /// Check installation prerequisites.
        /// PM2
        /// node.js
        /// </summary>
        private void CheckPrerequisites()
        {

            // Every failure below is logged and rethrown, so Install fails and the installation is
            // rolled back.
            try
            {
                Log.Log.WriteLine("Checking prerequisites...");

                // Make sure we don't have white space in the path.
                if (_targetDir.Any(x => char.IsWhiteSpace(x)))
                {
                    // Any whitespace character in the target path, such as a space or tab, stops
                    // the install after a warning dialog.
                    Log.Log.WriteLine("ERROR: white spaces in path!");
                    MessageBox.Show(
                        "The selected installation folder and path is not allwed to to contain any white space!",
                        _CAPTION,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button1,
                        MessageBoxOptions.DefaultDesktopOnly
                    );
                    throw new InstallException(_NO_WHITESPACE_ALLOWED);
                }

                // Check PM2.
                Log.Log.WriteLine("Install PM2");
                if (RunCommand("cmd.exe", "/c dir %systemdrive%\\users\\pm2 /S /B").Contains(_FILE_NOT_FOUND))
                {
                    // The output of the global npm install is not checked; only the repeated dir
                    // search decides whether it worked.
                    RunCommand("cmd.exe", "/c npm install pm2@latest -g");
                    if (RunCommand("cmd.exe", "/c dir %systemdrive%\\users\\pm2 /S /B").Contains(_FILE_NOT_FOUND))
                    {
                        throw new InstallException(_PM2_INSTALL_FAILED);
                    }
                }

                // Node Modules
                Log.Log.WriteLine("Update node modules for FinTech");
                // npm install runs in the target folder; a missing npm ("is not recognized") or an
                // npm error line in its output counts as failure.
                if (Contains(RunCommand("cmd.exe", "/c npm install", _targetDir), _IS_NOT_RECOGNIZED + "|" + _NPM_ERROR))
                {
                    throw new InstallException(_FINTECH_MODULES_INSTALL_FAILED);
                }
            }
            catch (System.Exception ex)
            {
                Context.LogMessage(string.Format("ERROR: {0}", ex.Message));
                Log.Log.WriteLine(string.Format("ERROR: CheckPrerequisites() :: {0}", ex.Message));
                Log.Log.WriteLine(GetTrace());
                throw ex;
            }
        }

        /// <summary>
        /// Creates a start menu shortcut.
        /// </summary>
        /// <param name="shortcutPath">e.g. Environment.GetFolderPath(Environment.SpecialFolder.StartMenu)</param>
        public void CreateShortcut(string shortcutPath, string shortcutName, string targetFilePath, string targetFile, string targetDescription)
        {
            try
            {
                Log.Log.WriteLine("Create shortcuts.");

                // ".lnk" is appended to the given name; names with spaces, such as "Start
                // FinTech", are fine here.
                string shortcutLocation = System.IO.Path.Combine(shortcutPath, shortcutName + ".lnk");

                // Uses the Windows Script Host COM object. CreateShortcut opens a shortcut object
                // for that path, and Save writes it, replacing any existing file on a reinstall.
                IWshRuntimeLibrary.WshShell shell = new IWshRuntimeLibrary.WshShell();
                IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutLocation);
                shortcut.Description = targetDescription;
                // Only the target is set, with no working directory, because the scripts change
                // folder themselves.
                shortcut.TargetPath = System.IO.Path.Combine(targetFilePath, targetFile);
                shortcut.Save();
            }
            catch (System.Exception ex)
            {
                // Errors are swallowed, so a shortcut that could not be made does not fail the
                // install.
                Context.LogMessage(string.Format("ERROR: {0}", ex.Message));
                Log.Log.WriteLine(string.Format("ERROR: CreateShortcut() :: {0}", ex.Message));
                Log.Log.WriteLine(GetTrace());
            }
        }

        /// <summary>
        /// Check to see if process already running.
        /// </summary>
        public bool IsProcessRunning(string processName)
        {
            bool running = false;

            try
            {
                Log.Log.WriteLine("IsProcessRunning invoked().");
                // The name has no ".exe", and any process with that name on the machine counts,
                // whatever its owner.
                if (Process.GetProcessesByName(processName).Length > 0)
                {
                    running = true;
                }
            }
            catch (System.Exception ex)
            {
                // On error the method reports false, so the caller skips stopping processes.
                Context.LogMessage(string.Format("ERROR: {0}", ex.Message));
                Log.Log.WriteLine(string.Format("ERROR: IsProcessRunning() :: {0}", ex.Message));
                Log.Log.WriteLine(GetTrace());
            }

            return running;
        }

        public void StopProcess(string processName)
        {
            try
            {
                Log.Log.WriteLine("StopProcess() invoked.");
                var processes = Process.GetProcessesByName(processName);
                foreach (Process p in processes)
                {
                    // Kill ends each process at once, without a pm2 stop. An exception on one
                    // process goes to the catch and skips the rest.
                    p.Kill();
                }
            }
            catch (System.Exception ex)
            {
                Context.LogMessage(string.Format("ERROR: {0}", ex.Message));
                Log.Log.WriteLine(string.Format("ERROR: StopProcess() :: {0}", ex.Message));
                Log.Log.WriteLine(GetTrace());
            }
        }

        /// <summary>
        /// Use Windows Registry to determine if program is installed.  
        /// </summary>
        public bool IsProgramInstalled(String displayName, bool x86Platform)
        {
            bool installed = false;

            try
            {
                Log.Log.WriteLine("IsProgramInstalled() invoked.");
                string sKey = string.Empty;

                // In a 32-bit process the plain Uninstall key is read. Otherwise the Wow6432Node
                // key is read, where 32-bit installers register on 64-bit Windows.
                if (x86Platform)
                    sKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
                else
                    sKey = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(sKey))
                {
                    // If the key cannot be opened, the exception is caught and the method returns
                    // false.
                    foreach (string k in rk.GetSubKeyNames())
                    {
                        using (RegistryKey key = rk.OpenSubKey(k))
                        {
                            if (key.GetValue("DisplayName") != null)
                            {
                                // DisplayName must equal the given name exactly, ignoring case; a
                                // partial name does not match.
                                if (key.GetValue("DisplayName").ToString().ToUpper().Equals(displayName.ToUpper()))
                                {
                                    installed = true;
                                    // Leaves the loop at the first match; the using block still
                                    // disposes the subkey.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Context.LogMessage(string.Format("ERROR: {0}", ex.Message));
                Log.Log.WriteLine(string.Format("ERROR: IsProgramInstalled() :: {0}", ex.Message));
                Log.Log.WriteLine(GetTrace());
            }

            return installed;
        }

        /// <summary>
        /// Provided a string, determine whether or not a substring exists with the given input string.
        /// </summary>
        public bool Contains(string inputString, string strToSearch)
        {
            bool contains = false;

            try
            {
                // strToSearch is a regular expression, not a literal. "is not recognized|npm
                // ERR!|npm error" matches any one of the three. A null input or a bad pattern
                // throws, is logged, and yields false.
                contains = Regex.IsMatch(inputString, strToSearch);
            }
            catch (System.Exception ex)
            {
                Context.LogMessage(string.Format("ERROR: {0}", ex.Message));
                Log.Log.WriteLine(string.Format("ERROR: Contains() :: {0}", ex.Message));
                Log.Log.WriteLine(GetTrace());
            }

            return contains;
        }

        /// <summary>
        /// Return a stack trace from the current function.
        /// </summary>
        public string GetTrace()
        {
            StringBuilder trace = new StringBuilder();
            // The trace holds the caller's frame, where the error is logged; GetTrace's own frame
            // is skipped.
            StackTrace stackTrace = new StackTrace(new StackFrame(1, true));
            // The trace holds only the caller's frame, as built above.
            trace.Append(string.Format(" Stack trace for current level: {0}", stackTrace.ToString()));
            StackFrame stackFrame = stackTrace.GetFrame(0);
            // File, line and column come from debug symbols; without a .pdb they are null or 0.
            trace.Append(string.Format(" File: {0}\n", stackFrame.GetFileName()));
            trace.Append(string.Format(" Method: {0}\n", stackFrame.GetMethod().Name));
            trace.Append(string.Format(" Line Number: {0}\n", stackFrame.GetFileLineNumber()));
            trace.Append(string.Format(" Column Number: {0}\n", stackFrame.GetFileColumnNumber()));
            return trace.ToString();
        }

        protected override void Dispose(bool disposing)
        {
            // Standard dispose pattern: the component container is disposed only on an explicit
            // Dispose call, not from a finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }

}
