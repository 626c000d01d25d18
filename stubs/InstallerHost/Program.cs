// Stand-in for InstallUtil, the installer host that Windows has and Mono's own does not match: it
// loads the given assembly, creates each public [RunInstaller(true)] Installer in it, hands it the
// /Key=Value options by their plain keys, and calls Install then Commit, or Uninstall with /u.
//   mono InstallerHost.exe [/u] [/Key=Value ...] Assembly.dll
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;

namespace InstallerHost
{
    static class Program
    {
        static int Main(string[] args)
        {
            InstallContext context = new InstallContext();
            bool uninstall = false;
            string assemblyPath = null;
            foreach (string arg in args)
            {
                if (arg.Equals("/u", StringComparison.OrdinalIgnoreCase))
                    uninstall = true;
                else if (arg.StartsWith("/") && arg.Contains("="))
                    context.Parameters[arg.Substring(1, arg.IndexOf('=') - 1)] = arg.Substring(arg.IndexOf('=') + 1);
                else
                    assemblyPath = arg;
            }
            if (assemblyPath == null)
            {
                Console.Error.WriteLine("usage: InstallerHost.exe [/u] [/Key=Value ...] Assembly.dll");
                return 2;
            }

            foreach (Type type in Assembly.LoadFrom(assemblyPath).GetExportedTypes())
            {
                RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (!typeof(Installer).IsAssignableFrom(type) || run == null || !run.RunInstaller)
                    continue;

                Installer installer = (Installer)Activator.CreateInstance(type);
                installer.Context = context;
                Console.WriteLine("{0} {1}", uninstall ? "Uninstalling" : "Installing", type.FullName);
                if (uninstall)
                {
                    installer.Uninstall(null);
                }
                else
                {
                    IDictionary state = new Hashtable();
                    installer.Install(state);
                    installer.Commit(state);
                }
            }
            return 0;
        }
    }
}
