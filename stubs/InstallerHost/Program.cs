// Stand-in for Windows Installer running the installer's custom action. It creates
// QUABERELInstaller, hands it the key=value arguments as Context.Parameters (as the custom action
// data does on Windows) and calls Install with a new state, or Uninstall when "/u" is given.
// Usage: mono InstallerHost.exe [/u] INSTALLLOCATION=<folder>/ ProductName=... QuaberelVersion=...
using System;
using System.Collections;
using System.Configuration.Install;
using QUABEREL;

namespace InstallerHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var installer = new QUABERELInstaller();
            installer.Context = new InstallContext();
            bool uninstall = false;
            foreach (string arg in args)
            {
                int equal = arg.IndexOf('=');
                if (arg == "/u")
                    uninstall = true;
                else if (equal > 0)
                    installer.Context.Parameters[arg.Substring(0, equal)] = arg.Substring(equal + 1);
            }

            if (uninstall)
                installer.Uninstall(new Hashtable());
            else
                installer.Install(new Hashtable());
            return 0;
        }
    }
}
