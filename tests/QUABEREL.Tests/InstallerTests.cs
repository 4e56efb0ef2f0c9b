using System.Collections.Specialized;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace QUABEREL.Tests
{
    public class InstallerTests
    {
        [Fact]
        public void UninstallStopsAndDeletesTheServiceEndsTheManagerAndClearsTheFolder()
        {
            string folder = Run.NewFolder();
            // The sc log sits beside the folder, not inside it, because the folder must end empty.
            string scLog = folder + ".sc.log";
            File.WriteAllText(Path.Combine(folder, "QUABERELServer.dtb"), "x");
            File.WriteAllText(Path.Combine(folder, "QUABERELIp.dtb"), "x");
            Directory.CreateDirectory(Path.Combine(folder, "Traces"));
            File.WriteAllText(Path.Combine(folder, "Traces", "QUABERELAgent-2026-01-01.log"), "x");
            Directory.CreateDirectory(Path.Combine(folder, "Archives", "FullScan"));
            // A copy of sleep under the manager's process name gives the uninstall a running
            // process to end. 300 seconds outlasts the test.
            string manager = Path.Combine(folder + ".bin", QUABERELInstaller.nameQuaberelManagerProcess);
            Directory.CreateDirectory(Path.GetDirectoryName(manager));
            File.Copy("/bin/sleep", manager);
            Process.Start("chmod", "+x " + manager).WaitForExit();
            Process running = Process.Start(manager, "300");

            // The trailing slash on INSTALLLOCATION is part of the expected parameter.
            Run.Mono(folder, "InstallerHost.exe", "/u INSTALLLOCATION=" + folder + "/", scLog);

            Assert.True(running.WaitForExit(10000));
            // The service is stopped before it is deleted.
            Assert.Equal(new[] { "stop Quaberel Service", "delete Quaberel Service" }, File.ReadAllLines(scLog));
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }

        [Fact]
        public void PreconfValuesAreTrimmedAndEmptyWithoutTheFile()
        {
            string folder = Run.NewFolder();
            var context = new InstallContext();
            context.Parameters["INSTALLLOCATION"] = folder + "/";
            context.Parameters["ProductName"] = "Agent";
            var manager = new PreconfigurationFileManager(context);

            // Without preconf.xml every value is an empty string.
            Assert.Equal("", manager.GetPukFromPreconfFile());
            Assert.Equal("", manager.GetUrlFromPreconfFile());
            Assert.Equal("", manager.GetProtocolFromPreconfFile());

            // Spaces and line breaks around each value are trimmed.
            File.WriteAllText(Path.Combine(folder, "preconf.xml"), "<preconf><puk> AB12 </puk><url>\n srv.local:81 </url><protocol> 1 </protocol></preconf>");
            Assert.Equal("AB12", manager.GetPukFromPreconfFile());
            Assert.Equal("srv.local:81", manager.GetUrlFromPreconfFile());
            Assert.Equal("1", manager.GetProtocolFromPreconfFile());
            Assert.Equal("AB12", new CustomParameters(context).QuaberelPuk);

            // A root other than preconf gives an empty puk. ProductName gains the "QUABEREL "
            // prefix.
            File.WriteAllText(Path.Combine(folder, "preconf.xml"), "<settings><puk>AB12</puk></settings>");
            var parameters = new CustomParameters(context);
            Assert.Equal("QUABEREL Agent", parameters.ProductName);
            Assert.Equal("", parameters.QuaberelPuk);
        }
    }
}
