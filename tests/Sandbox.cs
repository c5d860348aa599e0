/*
 * Builds a throwaway copy of the example setup and app folders for each test and runs the
 * installer against it, isolated through environment variables and a network namespace, while
 * answering its message boxes. Static fields locate the build output and the repository root and
 * choose one temp folder per test run; each Sandbox takes a fresh subfolder of it. Install and
 * Uninstall both go through Run, which starts installutil.exe under mono inside unshare; while the
 * process runs, AnswerBoxes copies each box's text into Boxes and presses the given key, and
 * Output is filled once the process ends.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

// Runs share the display, its message boxes and the process namespace: one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FinTechSetupHelper.Tests
{
    /// <summary>
    /// A copy of example/ in a folder of the test's own, with a folder that stands for the system
    /// drive, run through the stand-in installutil as the README runs it. Each run has a network
    /// namespace with only the given loopback addresses, a registry store of its own and npm
    /// offline; the message boxes it opens are read (Ctrl+C, xclip) and answered with xdotool.
    /// </summary>
    sealed class Sandbox
    {
        /// <summary>
        /// Both the window search and the check on the copied text use this caption, so a box with
        /// another caption is never answered.
        /// </summary>
        const string Caption = "Solvelio FinTech Setup";
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Static initializers run in textual order, so Bin must stay above Root and Installer.
        /// </summary>
        static readonly string Root = FindRoot(Bin);
        static readonly string Installer = Path.Combine(Bin, "FinTechSetupHelper.dll");
        /// <summary>
        /// Only the path is chosen here; NewFolder's CreateDirectory creates it together with each
        /// subfolder. The whole run folder is deleted when the test domain unloads.
        /// </summary>
        static readonly string RunFolder = CreateRunFolder();

        public readonly string Dir, Source, Target, Users, Registry;
        public readonly List<string> Boxes = new List<string>();
        public string Output = "";

        public Sandbox(string targetName = "fintech")
        {
            Dir = NewFolder();
            // Source and Target end in '/' so tests can append file names directly, as in Target +
            // "config.json".
            Source = Path.Combine(Dir, "setup") + "/";
            Target = Path.Combine(Dir, targetName) + "/";
            // Users sits under the drive folder that Run passes as SystemDrive, and "me" is the
            // user whose npm prefix holds PM2.
            Users = Path.Combine(Dir, "drive", "users");
            Registry = Path.Combine(Dir, "registry");
            // CopyFolder copies only top-level files.
            CopyFolder(Path.Combine(Root, "example", "setup"), Source);
            CopyFolder(Path.Combine(Root, "example", "fintech"), Target);
            Directory.CreateDirectory(Path.Combine(Users, "me"));
        }

        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(RunFolder, Guid.NewGuid().ToString("N"))).FullName;
        }

        static string CreateRunFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fintech-tests-" + Guid.NewGuid().ToString("N"));
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => Directory.Delete(dir, true);
            return dir;
        }

        /// <summary>PM2 as `npm install pm2 -g` leaves it under the users folder.</summary>
        public void AddPm2()
        {
            // The same path as npm_config_prefix in Run, plus lib/node_modules.
            Directory.CreateDirectory(Path.Combine(Users, "me", "npm", "lib", "node_modules", "pm2"));
        }

        public JObject Read(string file)
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(Dir, file)));
        }

        public void Edit(string file, Action<JObject> change)
        {
            JObject json = Read(file);
            change(json);
            // JObject.ToString writes indented JSON, so an edited file's text can differ from the
            // original even where its values do not.
            File.WriteAllText(Path.Combine(Dir, file), json.ToString());
        }

        public bool Exists(string path)
        {
            // Paths are relative to Dir, and either a file or a folder counts.
            return File.Exists(Path.Combine(Dir, path)) || Directory.Exists(Path.Combine(Dir, path));
        }

        public static Process StartNode()
        {
            // Idles until killed; it runs in the test's own namespaces, outside the unshared
            // network.
            return Process.Start(new ProcessStartInfo("node", "-e 'setInterval(() => {}, 1000)'") { UseShellExecute = false });
        }

        public int Install(string[] addresses = null, params string[] answers)
        {
            // answers is params, so Install(null, "Return") passes one key. installutil turns
            // /pTARGETDIR=... into a Context parameter named pTARGETDIR.
            return Run(addresses, answers, Installer, "/pTARGETDIR=" + Target, "/pSOURCEDIR=" + Source);
        }

        public int Uninstall()
        {
            // No answers are given, so any box the uninstall opened would stay open until the
            // timeout.
            return Run(null, new string[0], "/u", Installer, "/pTARGETDIR=" + Target);
        }

        int Run(string[] addresses, string[] answers, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("unshare",
                "--net sh -c 'ip link set lo up && for a in $ADDRESSES; do ip addr add $a/32 dev lo; done && exec mono \"$@\"' sh "
                + string.Join(" ", new[] { Path.Combine(Bin, "installutil.exe") }.Concat(args).Select(a => "\"" + a + "\"")));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.WorkingDirectory = Dir;
            // Null addresses give an empty string, so the loop adds nothing.
            start.EnvironmentVariables["ADDRESSES"] = string.Join(" ", addresses ?? new string[0]);
            // stubs comes first on PATH, so a command of the same name there is found before the
            // system one.
            start.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            start.EnvironmentVariables["SystemDrive"] = Path.Combine(Dir, "drive");
            start.EnvironmentVariables["npm_config_prefix"] = Path.Combine(Users, "me", "npm");
            start.EnvironmentVariables["npm_config_cache"] = Path.Combine(Dir, "npm-cache");
            // With npm offline and a fresh cache, anything that must be downloaded fails.
            start.EnvironmentVariables["npm_config_offline"] = "true";
            // MONO_IOMAP=all has Mono resolve Windows-style paths, with backslashes and any letter
            // case, against the Linux file system.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;

            StringBuilder output = new StringBuilder();
            using (Process p = new Process { StartInfo = start })
            {
                // The handlers run on other threads, hence the lock; e.Data is null at end of
                // stream, which appends an empty line.
                p.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
                p.ErrorDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                try
                {
                    // Boxes are answered while the process runs; an exception here, such as no box
                    // within WaitFor's minute, skips the wait and goes straight to the finally
                    // block.
                    AnswerBoxes(answers);
                    if (!p.WaitForExit(120000))
                    {
                        throw new TimeoutException("installutil did not finish");
                    }
                    // Waits for the last lines of the redirected output as well.
                    p.WaitForExit();
                }
                finally
                {
                    // Kills a run that timed out or whose boxes failed, and still stores what it
                    // printed in Output.
                    if (!p.HasExited)
                    {
                        p.Kill();
                    }
                    Output = output.ToString();
                }
                // Reached only after a normal exit; a timeout or a box failure leaves as an
                // exception instead.
                return p.ExitCode;
            }
        }

        void AnswerBoxes(string[] answers)
        {
            List<string> answered = new List<string>();
            string last = null;
            foreach (string answer in answers)
            {
                // xdotool can list several matching windows, one per line; the first one not yet
                // answered is taken as the new box.
                string window = WaitFor(() => Capture("xdotool", "search --name \"" + Caption + "\"")
                    .Split('\n').Select(w => w.Trim()).FirstOrDefault(w => w != "" && !answered.Contains(w)));
                // Copying is retried until the clipboard holds this caption and text different
                // from the previous box, so text left over from that box is not mistaken for this
                // one.
                last = WaitFor(() =>
                {
                    Capture("xdotool", "key --window " + window + " ctrl+c");
                    string text = Capture("xclip", "-o -selection clipboard");
                    return text.Contains(Caption) && text != last ? text : null;
                });
                Boxes.Add(last);
                // answer is an xdotool key name such as Return or y.
                Capture("xdotool", "key --window " + window + " " + answer);
                answered.Add(window);
            }
        }

        static string WaitFor(Func<string> probe)
        {
            // 240 tries 250 ms apart give about a minute before the TimeoutException.
            for (int i = 0; i < 240; i++)
            {
                string found = probe();
                if (found != null)
                {
                    return found;
                }
                Thread.Sleep(250);
            }
            throw new TimeoutException("no message box");
        }

        static string Capture(string command, string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo(command, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                string text = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return text;
            }
        }

        static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            }
        }

        static string FindRoot(string dir)
        {
            // BaseDirectory ends in '/', and GetDirectoryName of a path with a trailing '/'
            // returns that same path, so the slash is trimmed to climb one level on each pass.
            while (!File.Exists(Path.Combine(dir, "FinTechSetupHelper.slnx")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }
    }
}
