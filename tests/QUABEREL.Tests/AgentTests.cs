/*
 * Runs the agent executable under mono, each test in a fresh folder, against the server and
 * printers reached through the Printers object. Each test checks the outcome in two places: the
 * .dtb files and the Traces and Archives folders the agent leaves in its folder, and the server's
 * lines and uploads read back through Printers. Most tests start with Registered, which writes any
 * collection settings and performs the Startup=Parameters run that yields the agent id. Discovered
 * adds a DiscoveryScan over two addresses, which the data-scan and Mibwalk tests need. Every
 * server-side assertion filters by that id, so lines left by other agents cannot disturb it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace QUABEREL.Tests
{
    /// <summary>The agent's commands, each run as QUABERELAgent.exe in a fresh folder against the printers and the server.</summary>
    [Collection("Printers")]
    public class AgentTests
    {
        /// <summary>
        /// The v3 user settings, in the form a collection line takes them; the range test appends
        /// them to collection 1 and expects them back unchanged in QUABERELIp.dtb.
        /// </summary>
        private const string V3Security = "username=quaberel;authentication=SHA1;password1=authpass123;protocol=AES128;password2=privpass123;contextname=";
        private readonly Printers printers;

        public AgentTests(Printers printers)
        {
            this.printers = printers;
        }

        private static string Agent(string folder, string arguments) => Run.Mono(folder, "QUABERELAgent.exe", arguments);

        /// <summary>
        /// Directory.GetFiles throws when Traces does not exist, so a test only calls this after a
        /// run that wrote traces.
        /// </summary>
        private static string Trace(string folder) => string.Concat(Directory.GetFiles(Path.Combine(folder, "Traces")).Select(File.ReadAllText));

        /// <summary>
        /// Gives an empty string for a missing file, so assertions fail with a message instead of
        /// throwing, and the polling loop of the install test can call it before the file exists.
        /// </summary>
        private static string Saved(string folder, string name) => File.Exists(Path.Combine(folder, name)) ? File.ReadAllText(Path.Combine(folder, name)) : "";

        /// <summary>A folder whose agent is registered; its id.</summary>
        private string Registered(out string folder, string settings = null)
        {
            folder = Run.NewFolder();
            // The settings are written before the registering run, so they are already in place
            // for every later run in this folder.
            if (settings != null)
                File.WriteAllText(Path.Combine(folder, "QUABERELSettings.dtb"), settings);
            Agent(folder, "Startup=Parameters QuaberelUrl=" + printers.Server + " QuaberelPuk=PUK1");
            // Splitting on '\n' leaves a '\r' on CRLF lines, which Trim removes; First throws if
            // the agent saved no Id line.
            return Saved(folder, "QUABERELServer.dtb").Split('\n').First(l => l.StartsWith("Id=")).Substring(3).Trim();
        }

        /// <summary>A registered folder where the two v1/v2c printers have been discovered.</summary>
        private string Discovered(out string folder)
        {
            string id = Registered(out folder, "Collection=0|127.0.0.11|127.0.0.12|2|1000|1|public|\n");
            Agent(folder, "Startup=Task Task=DiscoveryScan");
            return id;
        }

        [Fact]
        public void InstallCreatesTheServiceAndTheLaunchedAgentRegisters()
        {
            string folder = Run.NewFolder();
            // The installer is expected to pick up this server and PUK, since the assertion below
            // looks for PUK-INSTALL among the server's agents.
            File.WriteAllText(Path.Combine(folder, "preconf.xml"), "<preconf><url>" + printers.Server + "</url><puk>PUK-INSTALL</puk></preconf>");

            Run.Mono(folder, "InstallerHost.exe", "INSTALLLOCATION=" + folder + "/ ProductName=Agent QuaberelVersion=2");

            Assert.Equal(new[] { "create Quaberel Service binpath=" + folder + "\\QuaberelService.exe", "start Quaberel Service", "config Quaberel Service start=auto" }, File.ReadAllLines(Path.Combine(folder, "sc.log")));
            // The launched agent registers on its own, so the test polls up to 60 times 250 ms, 15
            // seconds, for Registered=True before reading the id.
            for (int i = 0; i < 60 && !Saved(folder, "QUABERELServer.dtb").Contains("Registered=True"); i++)
                Thread.Sleep(250);
            string id = Saved(folder, "QUABERELServer.dtb").Split('\n').First(l => l.StartsWith("Id=")).Substring(3).Trim();
            Assert.Contains(id + " PUK-INSTALL", printers.Lines("agents.txt"));
        }

        [Fact]
        public void AnEmptyPukLeavesTheAgentUnregisteredAndTasksStop()
        {
            string folder = Run.NewFolder();
            Agent(folder, "Startup=Parameters QuaberelUrl=" + printers.Server + " QuaberelPuk=");
            // The task run checks that tasks stop after a failed registration, which gives the
            // second trace message.
            Agent(folder, "Startup=Task Task=FullScan");

            Assert.Contains("Registered=False", Saved(folder, "QUABERELServer.dtb"));
            Assert.Contains("Agent not registered: empty server or PUK", Trace(folder));
            Assert.Contains("Agent is not registered", Trace(folder));
        }

        [Fact]
        public void BroadcastDiscoverySavesTheAnsweringPrinter()
        {
            string id = Registered(out string folder);
            Agent(folder, "Startup=Task Task=DiscoveryScan Broadcast=127.0.0.11 IPAddress=127.0.0.1");

            // No settings were written, so the saved line shows the values the agent uses by
            // itself: 2000, 1, 1 and public.
            Assert.StartsWith("Ip=127.0.0.11|2000|1|1|public|", Saved(folder, "QUABERELIp.dtb"));
            Assert.StartsWith("1=" + DateTime.Now.ToString("yyyy-MM-dd"), Saved(folder, "QUABERELDate.dtb"));
            Assert.Contains(printers.Lines("lastdates.txt"), l => l.StartsWith(id + " 2 "));
        }

        [Fact]
        public void RangeDiscoverySavesOnlyThePrintersWithTheirCollectionSettings()
        {
            // The range .10 to .14 is scanned under collection 0, .13 again under collection 1
            // with v3, and the host name under collection 2; the test expects brother-printer to
            // resolve to 127.0.0.12.
            Registered(out string folder, "Collection=0|127.0.0.10|127.0.0.14|2|700|2|public|\nCollection=1|127.0.0.13||3|900|1||" + V3Security + "\nCollection=2|brother-printer||1|800|1|public|\n");
            Agent(folder, "Startup=Task Task=DiscoveryScan");

            // Substring throws when a line lacks "|username", so every saved line, v1 and v2c
            // included, must carry that field; sorting removes any dependence on the order of
            // saving.
            string[] saved = Saved(folder, "QUABERELIp.dtb").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Substring(0, l.IndexOf("|username"))).OrderBy(l => l).ToArray();
            Assert.Equal(new[] { "Ip=127.0.0.11|700|2|2|public|0", "Ip=127.0.0.12|700|2|2|public|0", "Ip=127.0.0.12|800|1|1|public|2", "Ip=127.0.0.13|900|1|3||1" }, saved);
            Assert.Contains("|" + V3Security, Saved(folder, "QUABERELIp.dtb"));

            Registered(out string empty);
            Agent(empty, "Startup=Task Task=DiscoveryScan");
            Assert.Contains("No IP range has been defined or hostname resolved", Trace(empty));
        }

        [Fact]
        public void DataScansUploadOneRowPerPrinterWithItsValues()
        {
            string id = Discovered(out string folder);
            // A file left over from an earlier run: the first scan must upload it and remove it,
            // as the assertions after the loop check.
            File.WriteAllText(Path.Combine(folder, id + "-leftover-0.agent.quaberel"), "x");
            var expected = new[]
            {
                new[] { "ConsumableScan", "|48213|Yes||0|0|48213|" },
                new[] { "SuppliesScan", "|Yes|70|50|30|10|" },
                new[] { "PartsScan", "|-1|92|88|75|-1|-1|-1|60|-1|-1|-1|40|" },
                new[] { "StatusScan", "|Ready|Yellow toner low|" },
                new[] { "FullScan", "|Yes|70|50|30|10|" }
            };
            foreach (string[] scan in expected)
            {
                Agent(folder, "Startup=Task Task=" + scan[0]);
                string file = printers.Upload(id, scan[0]);
                Assert.Contains("Type [" + scan[0] + "]\r\n", file);
                // Uploads use CRLF lines; the data rows are those starting with the agent id, one
                // per discovered printer.
                string[] rows = file.Split(new[] { "\r\n" }, StringSplitOptions.None).Where(l => l.StartsWith(id + "|")).ToArray();
                Assert.Equal(2, rows.Length);
                Assert.Contains("|127.0.0.11|Kyocera|ECOSYS P6235cdn|VCF9Z00123|00:26:73:A1:B2:C3|KM-COLOR-01|", rows.Single(r => r.Contains("|127.0.0.11|")));
                Assert.Contains(scan[1], rows.Single(r => r.Contains("|127.0.0.11|")));
            }
            // The last FullScan upload must also hold the consumable and status values, not only
            // the supplies row checked in the loop.
            Assert.Contains("|48213|Yes||0|0|48213|", printers.Upload(id, "FullScan"));
            Assert.Contains("|Ready|Yellow toner low|", printers.Upload(id, "FullScan"));
            Assert.Equal(new[] { "1", "2", "3", "4", "5" }, Saved(folder, "QUABERELDate.dtb").Split('\n').Where(l => l != "").Select(l => l.Split('=')[0]));
            // Five lastdate types, in the order the server got them, against the five keys 1 to 5
            // in QUABERELDate.dtb.
            Assert.Equal(new[] { "2", "3", "4", "5", "6" }, printers.Lines("lastdates.txt").Where(l => l.StartsWith(id + " ")).Select(l => l.Split(' ')[1]));
            Assert.Contains(printers.Lines("uploads.txt"), l => l.EndsWith(id + "-leftover-0.agent.quaberel"));
            Assert.Empty(Directory.GetFiles(folder, "*.agent.quaberel"));

            Agent(folder, "Startup=Task Task=SuppliesScan Parameter1=127.0.0.12");
            string one = printers.Upload(id, "SuppliesScan");
            Assert.Contains("Parameter [127.0.0.12]\r\n", one);
            Assert.Equal(new[] { "127.0.0.12" }, one.Split(new[] { "\r\n" }, StringSplitOptions.None).Where(l => l.StartsWith(id + "|")).Select(l => l.Split('|')[2]));

            Registered(out string undiscovered);
            // A registered agent without a discovery scan must refuse data scans.
            Agent(undiscovered, "Startup=Task Task=FullScan");
            Assert.Contains("No Discovery scan has been made before", Trace(undiscovered));
        }

        [Fact]
        public void MibwalkUploadsAndArchivesTheWalkOfADiscoveredPrinter()
        {
            string id = Discovered(out string folder);
            Agent(folder, "Startup=Task Task=Mibwalk Parameter1=127.0.0.11");

            string walk = printers.Upload(id, "Mibwalk");
            Assert.Contains("1.3.6.1.2.1.1.5.0|4|4B4D2D434F4C4F522D3031 (OctetString): KM-COLOR-01", walk);
            Assert.Contains("1.3.6.1.2.1.43.11.1.1.9.1.4 (Integer32): 1100", walk);
            Assert.Single(Directory.GetFiles(Path.Combine(folder, "Archives", "Mibwalk")));

            Agent(folder, "Startup=Task Task=Mibwalk Parameter1=127.0.0.99");
            Assert.Single(printers.Lines("uploads.txt"), l => l.StartsWith(id + " Mibwalk "));
        }

        [Fact]
        public void LogFileUploadsTodaysTraces()
        {
            string id = Registered(out string folder);
            Agent(folder, "Startup=Task Task=LogFile");

            string log = printers.Upload(id, "LogFile");
            // The uploaded log names today's trace file and holds the registration message that
            // the Registered run wrote.
            Assert.Contains("QUABERELAgent-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log", log);
            Assert.Contains("Agent registered: " + id, log);
            Assert.Single(Directory.GetFiles(Path.Combine(folder, "Archives", "LogFile")));
        }
    }
}
