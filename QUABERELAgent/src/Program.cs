/*
 * Entry point of the agent. It turns key=value arguments into a lookup, then either registers the
 * agent with the server or builds a SeldaTia scanner and starts one run of the task. Main hooks
 * assembly resolution to the agent's own folder before calling Run. Run is kept out of line so
 * that the libraries it refers to are resolved only after that hook exists. The exit code is 0
 * when registration succeeds or a task has run, 1 when registration fails, and 2 for an unknown
 * task or startup value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Quaberel.DataCollectionIntelligence.Models;
using Quaberel.DataCollectionIntelligence.Snmp;
using Quaberel.Scan.Snmp;
using QUABEREL.Communication;
using QUABEREL.Config;
using QUABEREL.Printer;

namespace QUABEREL
{
    /// <summary>
    /// QUABERELAgent.exe. Arguments are key=value, as the installer passes them:
    /// Startup=Parameters QuaberelUrl=&lt;host[:port]&gt; QuaberelPuk=&lt;puk&gt; registers the agent;
    /// Startup=Task Task=&lt;task&gt; [Parameter1=…] [OperationId=…] [Requester=…] [Broadcast=… IPAddress=…] runs a task.
    /// </summary>
    public static class Program
    {
        private static readonly string sPathAbsolute = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location).TrimEnd('\\');

        [STAThread]
        public static int Main(string[] args)
        {
            // The installer starts the agent by a path built with a backslash, which Mono does not
            // take as the application folder; the agent's libraries are loaded from its own folder.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                string library = sPathAbsolute + @"\" + new AssemblyName(e.Name).Name + ".dll";
                // Returning null lets the normal load failure happen when the library is not in
                // the agent's folder.
                return File.Exists(library) ? Assembly.LoadFrom(library) : null;
            };
            return Run(args);
        }

        /// <summary>
        /// Without NoInlining, Run's body could be compiled into Main, and its library types looked
        /// up before the resolve handler is attached.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int Run(string[] args)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string arg in args)
            {
                int equal = arg.IndexOf('=');
                // Arguments without '=', or starting with it, are ignored. Keys match without
                // regard to case, and a repeated key keeps its last value. Values are trimmed
                // later, by Value.
                if (equal > 0)
                    values[arg.Substring(0, equal)] = arg.Substring(equal + 1);
            }
            string Value(string key) => values.TryGetValue(key, out string value) ? value.Trim() : string.Empty;

            var appTrace = new AppTrace("QUABERELAgent");
            switch (Value("Startup"))
            {
                case "Parameters":
                    return Register(appTrace, Value("QuaberelUrl"), Value("QuaberelPuk")) ? 0 : 1;
                case "Task":
                    // The task name matches without regard to case; a numeric string also parses,
                    // as Enum.TryParse accepts numbers.
                    if (!Enum.TryParse(Value("Task"), true, out Task task))
                    {
                        appTrace.Write(TypeTrace.Error, "Unknown task: " + Value("Task"));
                        return 2;
                    }
                    SeldaTia seldaTia = CreateSeldaTia(appTrace, task, Value);
                    // A discovery scan with a Broadcast argument scans by broadcast. Without one,
                    // it runs the range scan, as does every task not named here.
                    if (task == Task.DiscoveryScan && seldaTia.sSNMPBroadcast != "")
                        seldaTia.StartScanBroadcast();
                    else if (task == Task.Mibwalk)
                        seldaTia.StartMibwalk();
                    else if (task == Task.LogFile)
                        seldaTia.StartLogFile();
                    else
                        seldaTia.StartScanRange();
                    return 0;
                default:
                    appTrace.Write(TypeTrace.Error, "Usage: Startup=Parameters QuaberelUrl=<server> QuaberelPuk=<puk> | Startup=Task Task=<task> [Parameter1=<ip>]");
                    return 2;
            }
        }

        /// <summary>Saves the server and PUK, and the agent id the server hands back.</summary>
        private static bool Register(AppTrace appTrace, string server, string puk)
        {
            var conf = new QUABERELConfAgent(appTrace) { AgentServer = server, AgentPukCode = puk };
            // Even with an empty server or PUK, the file is still written below, with
            // Registered=False and an empty id.
            if (server == "" || puk == "")
                appTrace.Write(TypeTrace.Error, "Agent not registered: empty server or PUK");
            else
            {
                // The protocol comes from the settings file and is http unless the file says "1"
                // or "https".
                var activeServer = new ActiveServer { ServerName = server, ServerProtocol = AppProtocol.GetProtocolName(new QUABERELConfSettings(appTrace).GetProtocol()) };
                conf.AgentId = new QUABERELCommunication(appTrace).Register(activeServer, puk);
                // Register returns "" on any failure, so an empty id is the sign of a refusal.
                conf.AgentIsRegistered = conf.AgentId != "";
                appTrace.Write(conf.AgentIsRegistered ? TypeTrace.Info : TypeTrace.Error, conf.AgentIsRegistered ? "Agent registered: " + conf.AgentId : "Agent not registered: refused by " + server);
            }
            // The file is written on success and on failure alike, so a failed attempt replaces an
            // earlier registration.
            conf.SetServer();
            return conf.AgentIsRegistered;
        }

        /// <summary>
        /// The scanner as the agent runs it, its folders made and its api served by SnmpApiFactory;
        /// value gives each argument ("" when absent).
        /// </summary>
        public static SeldaTia CreateSeldaTia(AppTrace appTrace, Task task, Func<string, string> value)
        {
            Directory.CreateDirectory(sPathAbsolute + @"\Traces");
            // Each task gets its own archive folder named after the enum value, for example
            // Archives\DiscoveryScan.
            Directory.CreateDirectory(sPathAbsolute + @"\Archives\" + task);
            var services = new ServiceCollection();
            // IApi is registered as transient, so each request to the provider builds a new Api.
            services.AddTransient<IApi, Api>();
            var factory = new SnmpApiFactory(services.BuildServiceProvider());
            var settings = new QUABERELConfSettings(appTrace);
            settings.GetParameter();
            // 0 would leave the range scan without a worker slot, and it would never end.
            return new SeldaTia(appTrace, factory.GetApi())
            {
                task = task,
                iRangeConnection = settings.QuaberelParameter.RangeConnection > 0 ? settings.QuaberelParameter.RangeConnection : 10,
                sParameter1 = value("Parameter1"),
                sParameter2 = value("Parameter2"),
                sParameter3 = value("Parameter3"),
                sParameter4 = value("Parameter4"),
                sParameter5 = value("Parameter5"),
                sOperationId = value("OperationId"),
                sRequester = value("Requester"),
                sSNMPBroadcast = value("Broadcast"),
                sIPAddress = value("IPAddress")
            };
        }
    }
}
