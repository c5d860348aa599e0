// Stand-in for the .NET Framework's installutil.exe, whose Mono build runs no installer. It loads
// the assembly named on the command line, creates each public Installer marked [RunInstaller(true)],
// hands it the /NAME=value arguments as its Context parameters (names and values as given), and
// runs Install then Commit, or Uninstall with /u; Rollback follows a failed install.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;

namespace InstallUtil
{
    static class Program
    {
        static int Main(string[] args)
        {
            bool uninstall = false;
            string assemblyPath = null;
            InstallContext context = new InstallContext();

            foreach (string arg in args)
            {
                // An absolute path here starts with '/' as the options do, so a file that exists
                // is the assembly.
                if (File.Exists(arg))
                {
                    assemblyPath = Path.GetFullPath(arg);
                }
                else if (arg.Equals("/u", StringComparison.OrdinalIgnoreCase) || arg.Equals("/uninstall", StringComparison.OrdinalIgnoreCase))
                {
                    uninstall = true;
                }
                else if (arg.StartsWith("/") && arg.Contains("="))
                {
                    int equals = arg.IndexOf('=');
                    context.Parameters[arg.Substring(1, equals - 1)] = arg.Substring(equals + 1);
                }
                else
                {
                    Console.Error.WriteLine("Unknown argument or missing file: {0}", arg);
                    return 2;
                }
            }

            if (assemblyPath == null)
            {
                Console.Error.WriteLine("Usage: installutil [/u] [/NAME=value ...] assembly");
                return 2;
            }

            foreach (Type type in Assembly.LoadFrom(assemblyPath).GetExportedTypes()
                .Where(t => typeof(Installer).IsAssignableFrom(t) && !t.IsAbstract))
            {
                RunInstallerAttribute runInstaller = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (runInstaller == null || !runInstaller.RunInstaller)
                {
                    continue;
                }

                Installer installer = (Installer)Activator.CreateInstance(type);
                installer.Context = context;
                IDictionary state = new Hashtable();
                string phase = uninstall ? "Uninstall" : "Install";
                try
                {
                    if (uninstall)
                    {
                        installer.Uninstall(state);
                    }
                    else
                    {
                        installer.Install(state);
                        Console.WriteLine("The Install phase completed successfully.");
                        phase = "Commit";
                        installer.Commit(state);
                    }
                    Console.WriteLine("The {0} phase completed successfully.", phase);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("The {0} phase failed: {1}", phase, ex.Message);
                    if (!uninstall)
                    {
                        installer.Rollback(state);
                        Console.WriteLine("The Rollback phase completed.");
                    }
                    return 1;
                }
            }
            return 0;
        }
    }
}
