/*
 * Registers and removes the Quaberel Windows service and its agent for the .NET installer
 * framework, which picks up the installer class because of RunInstaller(true). On install it runs
 * sc.exe to create, start and set auto-start on QuaberelService.exe, then starts QUABERELAgent.exe
 * with a URL and PUK taken from preconf.xml. CustomParameters collects those values, and it uses
 * PreconfigurationFileManager to find preconf.xml through the INSTALLLOCATION context parameter;
 * if reading fails, it falls back to defaults. On uninstall it stops and deletes the service,
 * kills kpaxmanager processes, then deletes files and subfolders in the assembly's directory.
 * Every file path is built from absolutePath.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ComponentModel;
using System.Configuration.Install;
using System.Security.Permissions;
using System.Threading;
using System.Globalization;
using System.Windows.Forms;
using System.Xml;

namespace QUABEREL
{
    [RunInstaller(true)]
    public class QUABERELInstaller : Installer
    {
        /// <summary>
        /// GetProcessesByName expects the name without the ".exe" extension, which is why this
        /// constant has none.
        /// </summary>
        public const string nameQuaberelManagerProcess = "kpaxmanager";
        [STAThread]
        static void Main()
        {
            try
            {
                // Any exception from changing the apartment state is swallowed, so this step is
                // best effort only.
                Thread.CurrentThread.ApartmentState = ApartmentState.STA;
            }
            catch
            {
            }
        }

        /// <summary>
        /// This is the directory holding this assembly, with any trailing backslash trimmed so that
        /// appending "\\name" gives exactly one separator. For example, an assembly at "C:\x.dll"
        /// yields "C:\" trimmed to "C:", and "C:" + "\\QuaberelService.exe" becomes
        /// "C:\QuaberelService.exe".
        /// </summary>
        private string absolutePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location).TrimEnd(new char[] { '\\' });

        public QUABERELInstaller()
        {
            try
            {
                Thread.CurrentThread.ApartmentState = ApartmentState.STA;
            }
            catch
            {
            }
        }

        [STAThread]
        [SecurityPermission(SecurityAction.Demand)]
        public override void Install(IDictionary savedState)
        {
            try
            {
                Thread.CurrentThread.ApartmentState = ApartmentState.STA;
            }
            catch
            {
            }
            base.Install(savedState);
            Rollback(savedState);

            // RunSc waits for each sc.exe call to exit, so create, start and config run strictly
            // in this order. Their exit codes are never read, so a failed create does not stop the
            // start or config calls.
            RunSc(String.Format("create \"{0}\" binpath=\"{1}\"", "Quaberel Service", absolutePath + "\\QuaberelService.exe"));
            RunSc(String.Format("start \"{0}\"", "Quaberel Service"));
            RunSc(String.Format("config \"{0}\" start=auto", "Quaberel Service"));

            // This blocks until the helper thread has launched the agent. It does not wait for the
            // agent to exit.
            StartQUABERELAgent(savedState);
        }

        [STAThread]
        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
        }

        [STAThread]
        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
        }

        [STAThread]
        public override void Uninstall(IDictionary savedState)
        {
            // The service is stopped before it is deleted, because sc delete on a running service
            // only marks it for deletion.
            base.Uninstall(savedState);

            RunSc("stop \"Quaberel Service\"");
            RunSc("delete \"Quaberel Service\"");

            // Exceptions from the process checks, the kill and the file deletion are swallowed so
            // they cannot make Uninstall fail.
            try
            {                
                // This runs before DeleteAllFolders, whose deletes fail silently on files that are
                // still open.
                if (CheckQuaberelManagerProcess())
                {
                    KillQuaberelManagerProcess();                    
                }
                DeleteAllFolders();
            }
            catch
            {
            }
        }


        public void StartQUABERELAgent(IDictionary stateSaver)
        {
            // Defaults are set first, so if the context constructor throws, the agent still
            // receives empty URL and PUK strings.
            var customParameters = new CustomParameters();
            try
            {
                customParameters = new CustomParameters(this.Context);
            }
            catch
            {
            }

            if (customParameters == null)
            {
                customParameters = new CustomParameters();
            }

            CultureInfo ci = CultureInfo.CurrentUICulture;

            try
            {
                // This prefers the culture of the active keyboard input language. If that lookup
                // throws, it keeps the UI culture.
                ci = Application.CurrentInputLanguage.Culture;
            }
            catch
            {
                ci = CultureInfo.CurrentUICulture;
            }

            // The lambda captures customParameters and ci, so the new thread reads the values
            // computed above.
            Thread setupThread =new Thread(() => 
            { 
                RunSetupThread(customParameters, ci);
                return;
            });

            // The apartment state must be set before Start; after Start, SetApartmentState throws.
            setupThread.SetApartmentState(ApartmentState.STA);
            setupThread.CurrentCulture = ci;
            setupThread.CurrentUICulture = ci;
            setupThread.Start();
            // Polling every 500 ms with Application.DoEvents keeps this thread pumping window
            // messages while it waits. The loop ends as soon as RunSetupThread returns, which is
            // right after Process.Start.
            while (setupThread.IsAlive)
            {
                Thread.Sleep(500);
                Application.DoEvents();
            }
        }


        private void RunSetupThread(CustomParameters customParameters, CultureInfo ci)
        {
            // The agent executable is expected next to this assembly.
            string AgentExecutablePath = absolutePath + "\\QUABERELAgent.exe";
            // Builds space-separated key=value arguments with no quoting, e.g. "Startup=Parameters
            // QuaberelUrl=srv.local QuaberelPuk=AB12". The Url and Puk values are never null here
            // because CustomParameters falls back to empty strings.
            string commandLine = "Startup=Parameters" + " QuaberelUrl=" + customParameters.QuaberelUrl.Trim() + " QuaberelPuk=" + customParameters.QuaberelPuk.Trim();

            // Process.Start launches the agent and returns without waiting for it. A missing
            // executable throws on the setup thread, not on the installer thread.
            Process.Start(AgentExecutablePath, commandLine);
        }

        /// <summary>
        /// Runs sc.exe with a hidden window and blocks until it exits. Its exit code is ignored.
        /// </summary>
        private void RunSc(string args)
        {
            var startInfo = new ProcessStartInfo
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = "sc.exe",
                Arguments = args
            };
            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
            }
        }


        /// <summary>
        /// Each removal sits in its own try/catch, so a locked or missing item does not stop the
        /// ones after it. The order is: named data files, named subfolders, named config and log
        /// files, then every remaining subfolder, then every remaining top-level file.
        /// </summary>
        private void DeleteAllFolders()
        {
            try
            {
                if (File.Exists(absolutePath + "\\QUABERELDate.dtb"))
                {
                    File.Delete(absolutePath + "\\QUABERELDate.dtb");
                }
            }
            catch
            {
            }
            try
            {
                if (File.Exists(absolutePath + "\\QUABERELIp.dtb"))
                {
                    File.Delete(absolutePath + "\\QUABERELIp.dtb");
                }
            }
            catch
            {
            }
            try
            {
                if (File.Exists(absolutePath + "\\QUABERELSchedulers.dtb"))
                {
                    File.Delete(absolutePath + "\\QUABERELSchedulers.dtb");
                }
            }
            catch
            {
            }
            try
            {
                if (File.Exists(absolutePath + "\\QUABERELServer.dtb"))
                {
                    File.Delete(absolutePath + "\\QUABERELServer.dtb");
                }
            }
            catch
            {
            }
            try
            {
                if (File.Exists(absolutePath + "\\QUABERELSettings.dtb"))
                {
                    File.Delete(absolutePath + "\\QUABERELSettings.dtb");
                }
            }
            catch
            {
            }
            try
            {
                if (Directory.Exists(absolutePath + "\\Traces"))
                {
                    // The recursive flag removes the folder's whole tree, not just an empty
                    // folder.
                    Directory.Delete(absolutePath + "\\Traces", true);
                }
            }
            catch
            {
            }
            try
            {
                if (Directory.Exists(absolutePath + "\\Archives"))
                {
                    Directory.Delete(absolutePath + "\\Archives", true);
                }
            }
            catch
            {
            }
            try
            {
                if (Directory.Exists(absolutePath + "\\Update"))
                {
                    Directory.Delete(absolutePath + "\\Update", true);
                }
            }
            catch
            {
            }
            try
            {
                if (Directory.Exists(absolutePath + "\\Config"))
                {
                    Directory.Delete(absolutePath + "\\Config", true);
                }
            }
            catch
            {
            }
            try
            {
                if (File.Exists(absolutePath + "\\QUABERELAgent.config.xml"))
                {
                    File.Delete(absolutePath + "\\QUABERELAgent.config.xml");
                }
            }
            catch
            {
            }
            try
            {
                if (File.Exists(absolutePath + "\\QUABERELService.install.log"))
                {
                    File.Delete(absolutePath + "\\QUABERELService.install.log");
                }
            }
            catch
            {
            }
            try
            {
                if (File.Exists(absolutePath + "\\QUABERELService.uninstall.log"))
                {
                    File.Delete(absolutePath + "\\QUABERELService.uninstall.log");
                }
            }
            catch
            {
            }
            try
            {
                if (File.Exists(absolutePath + "\\QUABERELRegister.InstallState"))
                {
                    File.Delete(absolutePath + "\\QUABERELRegister.InstallState");
                }
            }
            catch
            {
            }
            try
            {
                if (File.Exists(absolutePath + "\\kpaxservice.proxy.test"))
                {
                    File.Delete(absolutePath + "\\kpaxservice.proxy.test");
                }
            }
            catch
            {
            }
            try
            {
                if (File.Exists(absolutePath + "\\QUABERELLogo.Content"))
                {
                    File.Delete(absolutePath + "\\QUABERELLogo.Content");
                }
            }
            catch
            {
            }
            try
            {
                if (File.Exists(absolutePath + "\\QUABERELEula.Content"))
                {
                    File.Delete(absolutePath + "\\QUABERELEula.Content");
                }
            }
            catch
            {
            }
            try
            {
                // This is the same preconf.xml that PreconfigurationFileManager reads at install
                // time.
                if (File.Exists(absolutePath + "\\" + PreconfigurationFileManager.PreconfFileName))
                {
                    File.Delete(absolutePath + "\\" + PreconfigurationFileManager.PreconfFileName);
                }
            }
            catch
            {
            }
            try
            {
                // This sweeps every subfolder still present, named or not. If deleting one
                // subfolder throws, the inner catch moves on to the next.
                foreach (string subfolder in Directory.GetDirectories(absolutePath))
                {
                    try
                    {
                        // Files are deleted one by one before the recursive delete. A failure on
                        // one file skips only that file.
                        foreach (string file in Directory.GetFiles(subfolder, "*.*"))
                        {
                            try
                            {
                                File.Delete(file);
                            }
                            catch
                            {
                            }
                        }
                        Directory.Delete(subfolder, true);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            try
            {
                // This removes every file left in the install directory, not only the ones named
                // above. GetFiles does not descend into subfolders, so it covers only the top
                // level.
                foreach (string file in Directory.GetFiles(absolutePath, "*.*"))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            
        }

        private bool CheckQuaberelManagerProcess()
        {
            // Returns true when at least one running process has the manager's name.
            return Process.GetProcessesByName(nameQuaberelManagerProcess).Length != 0;
        }

        private void KillQuaberelManagerProcess()
        {
            try
            {
                
                // The try wraps the whole loop, so if Kill throws for one process, the rest are
                // not killed. Kill does not wait for the process to end.
                Process[] procs = Process.GetProcessesByName(nameQuaberelManagerProcess);
                if (procs.Length != 0)
                {
                    foreach (Process p in procs)
                    {                        
                        p.Kill();
                    }
                }                
            }
            catch
            {
            }
        }
        

    }
    /// <summary>
    /// Locates preconf.xml in the install location and reads single trimmed values from its preconf
    /// root element. The install location comes from install-context parameters or saved installer
    /// state.
    /// </summary>
    public class PreconfigurationFileManager
    {
        public const string PreconfFileName = "preconf.xml";
        private string _InstallLocation;
        public string InstallLocation { get { return _InstallLocation; } }

        public string GetPreconfFilePath()
        {
            // This joins the location and the file name with "//". For example, "C:\Quaberel"
            // gives "C:\Quaberel//preconf.xml".
            return InstallLocation + "//" + PreconfFileName;
        }

        /// <summary>
        /// Both the context-parameter constructor and the saved-state constructor look up the
        /// location under this key.
        /// </summary>
        public class PropertiesKeys
        {
            public const string InstallLocation = "INSTALLLOCATION";
        }

        public PreconfigurationFileManager()
        {
            _InstallLocation = string.Empty;
        }

        public PreconfigurationFileManager(System.Configuration.Install.InstallContext installContext)
        {
            try
            {
                // GetDirectoryName drops the last segment. "C:\\Quaberel\\" gives "C:\\Quaberel",
                // but "C:\\Quaberel" gives "C:\\". A missing parameter or any exception leaves the
                // location empty.
                _InstallLocation = Path.GetDirectoryName(installContext.Parameters[PropertiesKeys.InstallLocation]);
            }
            catch
            {
                _InstallLocation = string.Empty;
            } 
        }

        /// <summary>
        /// If the key is absent, _InstallLocation keeps its default of null rather than empty. A
        /// null savedState, or a value that is not a string, throws inside the try and leaves the
        /// location empty.
        /// </summary>
        public PreconfigurationFileManager(IDictionary savedState)
        {
            try
            {
                if (savedState.Contains(PropertiesKeys.InstallLocation))
                {
                    _InstallLocation = (string)savedState[PropertiesKeys.InstallLocation];
                }
            }
            catch
            {
                _InstallLocation = string.Empty;
            }
        }

        public bool CheckThatConfigurationFileExistsOnInstallLocation()
        {
            // This is checked again by each getter below before the file is loaded.
            return System.IO.File.Exists(this.GetPreconfFilePath());
        }

        /// <summary>
        /// Returns "" when the file is missing or has no puk element. For example,
        /// &lt;preconf&gt;&lt;puk&gt; AB12 &lt;/puk&gt;&lt;/preconf&gt; gives "AB12". Load errors,
        /// and a null root node when the document element is not named preconf, propagate to the
        /// caller.
        /// </summary>
        public string GetPukFromPreconfFile()
        {
            if (!CheckThatConfigurationFileExistsOnInstallLocation())
            {
                return "";
            }

            var xmlDoc = new XmlDocument();
            // A null XmlResolver stops Load from fetching external DTDs or entities referenced by
            // the file.
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(GetPreconfFilePath());
            var nodepreconf = xmlDoc.DocumentElement.SelectSingleNode("/preconf");

            if (nodepreconf.SelectSingleNode("puk") != null)
            {
                return nodepreconf.SelectSingleNode("puk").InnerText.Trim();
            }

            return "";
        }

        /// <summary>
        /// This loads the file again from scratch and follows the same rules as the PUK getter,
        /// reading the url element instead.
        /// </summary>
        public string GetUrlFromPreconfFile()
        {
            if (!CheckThatConfigurationFileExistsOnInstallLocation())
            {
                return "";
            }

            var xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(GetPreconfFilePath());
            var nodepreconf = xmlDoc.DocumentElement.SelectSingleNode("/preconf");

            if (nodepreconf.SelectSingleNode("url") != null)
            {
                return nodepreconf.SelectSingleNode("url").InnerText.Trim();
            }

            return "";
        }

        /// <summary>
        /// This follows the same rules as the other getters and reads the protocol element.
        /// </summary>
        public string GetProtocolFromPreconfFile()
        {
            if (!CheckThatConfigurationFileExistsOnInstallLocation())
            {
                return "";
            }

            var xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(GetPreconfFilePath());
            var nodepreconf = xmlDoc.DocumentElement.SelectSingleNode("/preconf");

            if (nodepreconf.SelectSingleNode("protocol") != null)
            {
                return nodepreconf.SelectSingleNode("protocol").InnerText.Trim();
            }

            return "";
        }

    }

    /// <summary>
    /// Holds the product name, version, server URL and PUK that the installer passes to the agent.
    /// The properties are read-only, so values are fixed when the object is built.
    /// </summary>
    public class CustomParameters
    {
        private string _ProductName;

        public string ProductName { get { return _ProductName; } }

        private string _QuaberelVersion;

        public string QuaberelVersion { get { return _QuaberelVersion; } }

        private string _QuaberelUrl;

        public string QuaberelUrl { get { return _QuaberelUrl; } }

        private string _QuaberelPuk;

        public string QuaberelPuk { get { return _QuaberelPuk; } }
        
        /// <summary>
        /// These are the install-context parameter names read by the context constructor.
        /// </summary>
        public class Keys
        {
            public const string ProductName = "ProductName";
            public const string QuaberelVersion = "QuaberelVersion";
        }

        /// <summary>
        /// These defaults are also restored by the catch in the context constructor.
        /// </summary>
        public CustomParameters()
        {
            _ProductName = "QUABEREL Agent";
            _QuaberelVersion = "2";
            _QuaberelUrl = string.Empty;
            _QuaberelPuk = string.Empty;
        }

        public CustomParameters(System.Configuration.Install.InstallContext installContext)
        {
            try
            {
                var preconfigManager = new PreconfigurationFileManager(installContext);

                // InstallContext.Parameters is a StringDictionary, which returns null for a
                // missing key, so these two fields can end up null without any exception.
                _ProductName = installContext.Parameters[Keys.ProductName];
                _QuaberelVersion = installContext.Parameters[Keys.QuaberelVersion];
                // Each getter loads preconf.xml separately. If either one throws, the catch below
                // resets all four fields, discarding the product name and version already read
                // from the context.
                _QuaberelUrl = preconfigManager.GetUrlFromPreconfFile();
                _QuaberelPuk = preconfigManager.GetPukFromPreconfFile();
            }
            catch
            {
                _ProductName = "QUABEREL Agent";
                _QuaberelVersion = "2";
                _QuaberelUrl = string.Empty;
                _QuaberelPuk = string.Empty;
            }
        }

    }
}
