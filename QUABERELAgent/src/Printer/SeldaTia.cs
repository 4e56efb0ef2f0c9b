/*
 * Finds network printers over SNMP, collects their identity, meters, supplies, parts and alerts,
 * writes the results to encrypted agent files and sends them to the configured server.
 * StartScanBroadcast and StartScanRange are the scan entry points: both check the agent
 * registration and fill the shared auditInfo list, either from one broadcast datagram or from a
 * pool of worker threads that each run RunFullScan for one address. They then either save the
 * responding addresses for later scans or turn the list into a data file through CreateFile and
 * send it. Range scans other than DiscoveryScan read back the addresses a discovery saved, so a
 * discovery must run first. StartMibwalk and StartLogFile build their own plain-text files, for
 * one saved address or for the recent trace logs, then encrypt, send and archive them. Files left
 * by failed transfers are sent by SendAllOtherFiles after a later successful transfer.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading;
using CSnmp;
using Quaberel.DataCollectionIntelligence.Functions;
using Quaberel.DataCollectionIntelligence.Models;
using Quaberel.DataCollectionIntelligence.Snmp;
using Quaberel.Scan.Snmp;
using QUABEREL.Communication;
using QUABEREL.Config;
using QUABEREL.Send;

namespace QUABEREL.Printer
{
    public class SeldaTia
    {
        /// <summary>
        /// Results shared by every entry point. SnmpAuditDiscover and the RunFullScan workers
        /// append to it, the discovery save loops and CreateFile read it, and RunSupplyScan
        /// rewrites single entries in place. Workers add under lock(auditInfo), and ClearTotalAudit
        /// swaps in a new instance, so the list must only be replaced while no worker runs.
        /// </summary>
        private List<AuditInfo> auditInfo = new List<AuditInfo>();
        /// <summary>
        /// Number of worker slots StartScanRange allocates, so at most this many devices are
        /// queried at once. The slot array is sized from it and the dispatch loop waits for a free
        /// slot, so it must be at least 1; with 0 the array is empty and the wait loop never finds
        /// a slot.
        /// </summary>
        public int iRangeConnection { get; set; }
        public int iRangeTimeout { get; set; }
        /// <summary>
        /// Destination address for the single discovery datagram in StartScanBroadcast. It goes
        /// through IPAddress.Parse and an IPv4 socket, so it must be a dotted IPv4 address;
        /// anything else throws inside SnmpAuditDiscover, whose outer catch ends discovery with
        /// nothing found.
        /// </summary>
        public string sSNMPBroadcast { get; set; }
        /// <summary>
        /// Local address the broadcast socket binds to; an empty string means any interface.
        /// StartScanBroadcast also stores it in api.printerip, where it stays only until each
        /// responder's address replaces it.
        /// </summary>
        public string sIPAddress { get; set; }
        /// <summary>
        /// Selects the work done after collection: DiscoveryScan saves addresses, and the other
        /// scan values build and send a data file. Its enum name is also written as the Type value
        /// in file headers and names the archive subfolder used by StartMibwalk and StartLogFile.
        /// </summary>
        public Task task { get; set; }
        /// <summary>
        /// In StartScanRange outside discovery, empty means rescan every saved address, and a value
        /// names the one saved address to scan; StartMibwalk uses it as the address to walk. When
        /// it is not empty it is also written to file headers and adds the millisecond digit to the
        /// data file name.
        /// </summary>
        public string sParameter1 { get; set; }
        public string sParameter2 { get; set; }
        public string sParameter3 { get; set; }
        public string sParameter4 { get; set; }
        public string sParameter5 { get; set; }
        /// <summary>
        /// Written to file headers only when it differs from the empty string; sRequester below
        /// follows the same rule.
        /// </summary>
        public string sOperationId { get; set; }
        public string sRequester { get; set; }
        /// <summary>
        /// Number of devices attempted. SnmpAuditDiscover counts responses, and StartScanRange sets
        /// it to ListIp.Count after dispatch and passes it to CreateFile.
        /// </summary>
        private int iTotalAudit = 0;
        /// <summary>
        /// Count of devices added to auditInfo; RunFullScan increments it inside the same lock that
        /// guards the list, since several workers can finish at once.
        /// </summary>
        private int iDeviceFound = 0;
        /// <summary>
        /// Incremented once per device handed to a worker in StartScanRange and reset by
        /// ClearTotalAudit.
        /// </summary>
        private int iProgress = 0;
        /// <summary>
        /// Folder of the running assembly, used for every generated file and for the leftover-file
        /// search. The trailing backslash is trimmed because paths are built by appending one: an
        /// assembly in a drive root gives "C:\", which is trimmed to "C:", and "C:" plus "\" plus a
        /// name then has a single separator.
        /// </summary>
        private string sPathAbsolute = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location).TrimEnd('\\');
        /// <summary>
        /// Traces subfolder of the same folder; StartLogFile reads the dated log files from here.
        /// </summary>
        private string sPathLogFiles = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location).TrimEnd('\\') + @"\Traces";
        private string versionProgram = Assembly.GetExecutingAssembly().GetName().Version.Major.ToString() + "." + Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString() + "." + Assembly.GetExecutingAssembly().GetName().Version.Build.ToString() + "." + Assembly.GetExecutingAssembly().GetName().Version.MinorRevision.ToString();
        private AppTrace appTrace = null;
        /// <summary>
        /// Injected query object used by SnmpAuditDiscover, StartScanBroadcast, StartMibwalk and
        /// RunSupplyScan. Each of these sets printerip on it, and the entry points also set task
        /// and parameters, before querying, so the calls overwrite each other's settings.
        /// RunFullScan workers take their api from SnmpApiFactory instead, which keeps per-device
        /// settings off this shared field.
        /// </summary>
        private IApi api = null;

        /// <summary>
        /// Both arguments are stored as given; appTrace is written to right away, so a null trace
        /// object throws here.
        /// </summary>
        public SeldaTia(AppTrace _appTrace, IApi api)
        {
            appTrace = _appTrace;
            this.api = api;
            appTrace.Write(TypeTrace.Info, "Version QUABEREL Scan: " + versionProgram);
        }

        /// <summary>
        /// Start scan broadcast
        /// </summary>
        public void StartScanBroadcast()
        {
            // Scans with one broadcast datagram instead of address lists. After the registration
            // check it reads the global SNMP settings, configures the injected api and collects
            // responders through SnmpAuditDiscover. For DiscoveryScan only, it then saves every
            // responder as a version 1 entry and records the discovery date locally and on the
            // server. Any other task value matches no case of the switch, so its results stay only
            // in auditInfo.
            ActiveServer activeServer = new ActiveServer();
            string _sLocalId = string.Empty;
            string _sPukCode = string.Empty;
            bool bRegistered = false;

            // SnmpAuditDiscover resets the counters but only appends to auditInfo, so without this
            // call the responders from an earlier run of the same instance would be saved again.
            ClearTotalAudit();

            // Get data from file configuration
            QUABERELConfAgent kpaxconfagent = new QUABERELConfAgent(appTrace);
            kpaxconfagent.GetServer();
            activeServer.ServerName = kpaxconfagent.AgentServer;
            _sLocalId = kpaxconfagent.AgentId;
            _sPukCode = kpaxconfagent.AgentPukCode;
            bRegistered = kpaxconfagent.AgentIsRegistered;

            // Registration guard: an empty server name, an empty agent id or an unregistered agent
            // stops the method before any network traffic or file write, leaving saved addresses
            // and dates untouched.
            if (activeServer.ServerName == "" || _sLocalId == "" || !bRegistered)
            {
                appTrace.Write(TypeTrace.Error, "Agent is not registered");
                return;
            }

            QUABERELConfSettings kpaxsettings = new QUABERELConfSettings(appTrace);
            activeServer.ServerProtocol = kpaxsettings.GetProtocol();
            // Reads the value set on the previous line and replaces it with its protocol name, so
            // the two lines must stay in this order.
            activeServer.ServerProtocol = AppProtocol.GetProtocolName(activeServer.ServerProtocol);
            // Must run before the parameter block is read for timeout, retries and community
            // below.
            kpaxsettings.GetParameter();

            // Only timeout, retries and community come from the settings; version and v3 fields
            // keep the SnmpParameters defaults. The same three values are copied into each saved
            // entry below.
            SnmpParameters _SnmpParameters = new SnmpParameters();
            _SnmpParameters.timeout = kpaxsettings.QuaberelParameter.SnmpTimeout;
            _SnmpParameters.retries = kpaxsettings.QuaberelParameter.SnmpRetries;
            _SnmpParameters.community = kpaxsettings.QuaberelParameter.Community;

            // printerip starts as the local bind address and is overwritten with each responder's
            // address before every GetOid call.
            api.printerip = sIPAddress;
            api.task = task;
            api.G_bAccountPartsAnalyse = true;
            // Parameters are applied before SnmpAuditDiscover runs because it queries each
            // responder through this same api object.
            api.ApplyParameters(_SnmpParameters);

            // SNMP audit
            SnmpAuditDiscover(api, sSNMPBroadcast, sIPAddress);

            // Save discovered devices
            switch (task)
            {
                // Only discovery saves anything. Errors inside SnmpAuditDiscover are swallowed, so
                // a failed broadcast reaches this point with an empty auditInfo and saves an empty
                // list.
                case Task.DiscoveryScan:
                    appTrace.Write(TypeTrace.Info, "Number of discovery IP: " + iTotalAudit.ToString());
                    appTrace.Write(TypeTrace.Info, "Number of discovery IP: " + auditInfo.Count.ToString());

                    // A fresh IP store object whose list is cleared, so the list handed to SetIps
                    // holds only this run's responders.
                    var kpaxconfips = new QUABERELConfIPs(appTrace);
                    kpaxconfips.QuaberelIPs.Clear();

                    for (int iLoop = 0; iLoop < auditInfo.Count; iLoop++)
                    {
                        api.printerip = auditInfo[iLoop].Ip;
                        // Each responder was already re-queried once inside SnmpAuditDiscover;
                        // this second GetOid replaces that entry again, using the same api
                        // settings.
                        auditInfo[iLoop] = api.GetOid(); // SNMP API call
                        appTrace.Write(TypeTrace.Info, "Device: " + auditInfo[iLoop].PrinterManufacturer.value + " " + auditInfo[iLoop].Ip);

                        // Every saved entry gets version 1, the global community, timeout and
                        // retries, and an empty security object, whatever the device supports.
                        // Later range scans read these values back through GetIps and query with
                        // them. collectionIndex is not set here.
                        SeldaTiaIP quaberelIp = new SeldaTiaIP();
                        quaberelIp.quaberelSnmpSecurity = new QUABERELSnmpSecurity();
                        quaberelIp.ip = auditInfo[iLoop].Ip;
                        quaberelIp.timeout = _SnmpParameters.timeout;
                        quaberelIp.retries = _SnmpParameters.retries;
                        quaberelIp.version = 1;
                        quaberelIp.community = _SnmpParameters.community;
                        kpaxconfips.QuaberelIPs.Add(quaberelIp);
                    }

                    // Counts every responder, including those whose GetOid returned no
                    // manufacturer, because nothing is filtered before saving here, unlike in
                    // StartScanRange.
                    appTrace.Write(TypeTrace.Info, string.Format("Number of IP to save: {0}", auditInfo.Count));
                    kpaxconfips.SetIps();

                    // Read back after SetIps to check the write. A count different from
                    // auditInfo.Count only produces the error trace below, with no retry.
                    int saveCount = kpaxconfips.GetCollectedIpCount();
                    int uniqueSaveCount = kpaxconfips.GetUniqueCollectedIpCount();

                    appTrace.Write(TypeTrace.Info, string.Format("Number of IP saved: {0} (include unique IP: {1})", saveCount, uniqueSaveCount));

                    if (saveCount != auditInfo.Count)
                    {
                        appTrace.Write(TypeTrace.Error, string.Format("Not all IP are saved in DB! {0} IP are discovered but only {1} are saved. Please check if error occur during saving process.", auditInfo.Count, saveCount));
                    }

                    // Rebuilds the current time from its parts and drops fractions of a second, so
                    // 14:03:07.842 becomes 14:03:07.000. The same value goes into the local date
                    // file and to the server.
                    DateTime dtLastDate = new System.DateTime(System.DateTime.Now.Year, System.DateTime.Now.Month, System.DateTime.Now.Day, System.DateTime.Now.Hour, System.DateTime.Now.Minute, System.DateTime.Now.Second);

                    QUABERELConfLastDate kpaxconflastdate = new QUABERELConfLastDate(appTrace);
                    // Slot 1 holds the discovery date. Local slots run one below the type numbers
                    // sent to the server: discovery is 2 on the server and 1 here, and
                    // StartScanRange maps server types 3 to 6 onto slots 2 to 5.
                    kpaxconflastdate.SetLastDate(1, dtLastDate.ToString("yyyy-MM-dd HH:mm:ss"));

                    // Call API to transmit last date of status
                    try
                    {
                        appTrace.Write(TypeTrace.Info, "Start Update Last date to the serveur");
                        QUABERELCommunication kpaxcommunication = new QUABERELCommunication(appTrace);
                        // The local date is already written when this runs, so a failed server
                        // call leaves the two dates different. The exception is traced and not
                        // rethrown.
                        kpaxcommunication.SetLastDate(activeServer, _sLocalId, _sPukCode, dtLastDate, 2);
                        appTrace.Write(TypeTrace.Info, "End Update Last date to the serveur");
                    }
                    catch (Exception e)
                    {
                        appTrace.Write(TypeTrace.Exception, e.Message);
                    }
                    break;
            }
        }

        /// <summary>
        /// SNMP discovery method
        /// </summary>
        /// <param name="api"></param>
        /// <param name="broadcast"></param>
        /// <param name="hostip"></param>
        public void SnmpAuditDiscover(IApi api, string broadcast, string hostip)
        {
            // Counters restart for each call, but auditInfo is only appended to here and never
            // cleared; callers run ClearTotalAudit first.
            iTotalAudit = 0;
            iDeviceFound = 0;

            try
            {
                // Request datagram built from literals and sent unchanged, so none of the
                // configured SNMP settings affect what is broadcast. Afterwards only each reply's
                // sender address and raw bytes are used.
                byte[] bBuff = { 0x30, 0x2F, 0x02, 0x01, 0x00, 0x04, 0x06, 0x70, 0x75, 0x62, 0x6C, 0x69, 0x63, 0xA0, 0x22, 0x02, 0x02, 0x04, 0x12, 0x02, 0x01, 0x00, 0x02, 0x01, 0x00, 0x30, 0x16, 0x30, 0x14, 0x06, 0x10, 0x2B, 0x06, 0x01, 0x04, 0x01, 0x0B, 0x02, 0x03, 0x09, 0x04, 0x02, 0x01, 0x01, 0x03, 0x02, 0x00, 0x05, 0x00 };
                // Receive buffer for one reply. Only the first Size bytes are decoded, so
                // leftovers from a longer earlier reply never reach the stored text.
                byte[] bRecv = new byte[1024];
                int Size;
                String sTemp;
                // Set by the inner catch; the loop runs until a receive fails or times out.
                bool stop = false;

                // Socket declaration
                Socket sSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

                // Sending to a broadcast address fails with a SocketException unless the Broadcast
                // option is set on the socket first.
                sSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                // Each ReceiveFrom waits at most 5000 ms. A timeout throws and the inner catch
                // ends collection, so the loop stops five seconds after the last reply; a device
                // that answers four seconds after the previous one keeps the window open.
                sSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 5000);

                // We fix the local end point
                EndPoint pEndPoint;

                // Binds local port 161 on the given address, or on every interface when hostip is
                // empty. If that port is already bound on the address, Bind throws and the outer
                // catch ends discovery with auditInfo unchanged.
                if (hostip == "")
                    pEndPoint = new IPEndPoint(IPAddress.Any, 161);
                else
                    pEndPoint = new IPEndPoint(IPAddress.Parse(hostip), 161);

                sSocket.Bind(pEndPoint);

                // We fix the end destination
                IPEndPoint aimEndPoint = new IPEndPoint(IPAddress.Parse(broadcast), 161);

                // Send request
                sSocket.SendTo(bBuff, aimEndPoint);

                // Collect the answers
                while (!stop)
                {
                    // Per-reply try: any receive failure, including the timeout, only stops the
                    // loop, so the socket is still closed below.
                    try
                    {
                        // pEndPoint is passed by ref and overwritten with each reply's sender,
                        // which is where the device address comes from.
                        Size = sSocket.ReceiveFrom(bRecv, bRecv.Length, SocketFlags.None, ref pEndPoint);

                        if (Size == -1)
                        {
                            Console.WriteLine("Host not Responding");
                            stop = true;
                            break;
                        }

                        // Each non-empty datagram adds one entry, and nothing removes duplicate
                        // addresses, so a device that answers twice appears twice and is queried
                        // and saved twice.
                        if (Size > 0)
                        {
                            // The raw reply is decoded as ASCII, so bytes above 127 become '?'.
                            // The text sits in PrinterModel only until the loop below replaces the
                            // whole entry with a GetOid result.
                            sTemp = Encoding.ASCII.GetString(bRecv, 0, Size);
                            AuditInfo auditinfoTemp = new AuditInfo();
                            // The sender's address is the only part of the reply used to identify
                            // the device.
                            auditinfoTemp.Ip = ((IPEndPoint)pEndPoint).Address.ToString();
                            auditinfoTemp.PrinterModel.value = sTemp;
                            auditinfoTemp.LastCheck = System.DateTime.Now;
                            // Marks every responder as networked before the follow-up query; after
                            // the query the value depends on the entry GetOid returns.
                            auditinfoTemp.NetworkSupport.value = "Yes";
                            auditInfo.Add(auditinfoTemp);

                            iTotalAudit++;
                            iDeviceFound++;
                        }
                    }
                    catch
                    {
                        stop = true;
                    }
                }

                // Closed before the per-device queries, so local port 161 is released while GetOid
                // runs.
                sSocket.Close();

                // Re-queries every responder through the injected api, which the caller must
                // already have configured with ApplyParameters. An exception from one GetOid jumps
                // to the outer catch, so later entries keep their raw reply text while earlier
                // ones keep their query results.
                for (int iLoop = 0; iLoop < auditInfo.Count; iLoop++)
                {
                    AuditInfo auditinfo = auditInfo[iLoop];
                    appTrace.Write(TypeTrace.Info, "IP: " + auditinfo.Ip);

                    api.printerip = auditinfo.Ip;
                    // The returned object replaces the entry at the same index, so fields set
                    // during the receive loop survive only if GetOid sets them itself.
                    auditinfo = api.GetOid();

                    // NetworkSupport is set only when a manufacturer was read; a device that
                    // answered the broadcast but gave no manufacturer keeps whatever GetOid
                    // returned.
                    if (auditinfo.PrinterManufacturer != null)
                    {
                        if (!string.IsNullOrEmpty(auditinfo.PrinterManufacturer.value))
                        {
                            auditinfo.NetworkSupport.value = "Yes";
                        }
                    }

                    auditInfo[iLoop] = auditinfo;
                }
            }
            catch
            {
                // Discovery errors do not reach the trace.
            }
        }

        /// <summary>
        /// Kill a thread
        /// </summary>
        /// <param name="device"></param>
        /// <param name="number"></param>
        /// <param name="thread"></param>
        /// <returns></returns>
        private bool KillThread(int device, int number, Thread thread)
        {
            // Up to three rounds. Each round aborts and joins the thread, then, while it is still
            // alive, tries the five attribute variants in a fixed order and stops at the first
            // that leaves it dead. The result is the thread's final IsAlive, so true means the
            // thread outlived every attempt.
            bool threadAlive = true;
            int killAttempts = 3;

            while (killAttempts > 0)
            {
                try
                {
                    // On the .NET Framework, Abort raises ThreadAbortException in the target
                    // thread; RunFullScan catches it and calls ResetAbort, so the thread returns
                    // normally. Join has no timeout, so this call blocks until the thread has
                    // ended.
                    thread.Abort();
                    thread.Join();
                }
                catch (Exception abortException)
                {
                    // Abort and Join share one try, so when Abort throws, Join is skipped and
                    // IsAlive below stays true. On runtimes that do not support Abort every
                    // variant then throws as well, and all three rounds run before true is
                    // returned.
                    appTrace.Write(TypeTrace.Exception, string.Format("[{0}] - [{1}] - KillThread - [{2}]", device, number, abortException.Message));
                }

                // Read once after the plain attempt; each variant below runs only while the
                // previous step left the thread alive.
                threadAlive = thread.IsAlive;
                if (threadAlive)
                    threadAlive = KillTheThreadWithSecurityDemand(device, number, thread);
                if (threadAlive)
                    threadAlive = KillTheThreadWithSecurityAssert(device, number, thread);
                if (threadAlive)
                    threadAlive = KillTheThreadWithSecurityInheritanceDemand(device, number, thread);
                if (threadAlive)
                    threadAlive = KillTheThreadWithSecurityLinkDemand(device, number, thread);
                if (threadAlive)
                    threadAlive = KillTheThreadWithPermitOnly(device, number, thread);

                if (!threadAlive)
                {
                    // If the thread is no more alive, exit the loop
                    break;
                }
                killAttempts -= 1;
            }
            return thread.IsAlive;
        }

        /// <summary>
        /// The variants below differ only in their SecurityPermission attribute and the method name
        /// in the trace. Under full trust these attributes change nothing, so each works like the
        /// plain Abort/Join above.
        /// </summary>
        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Assert, ControlThread = true)]
        private bool KillTheThreadWithSecurityAssert(int device, int number, Thread thread)
        {
            try
            {
                thread.Abort();
                thread.Join();
            }
            catch (Exception abortException)
            {
                appTrace.Write(TypeTrace.Exception, string.Format("[{0}] - [{1}] - KillTheThreadWithSecurityAssert - [{2}]", device, number, abortException.Message));
            }
            // Returns IsAlive so KillThread can decide whether to try the next variant.
            return thread.IsAlive;
        }

        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, ControlThread = true)]
        private bool KillTheThreadWithSecurityDemand(int device, int number, Thread thread)
        {
            try
            {
                thread.Abort();
                thread.Join();
            }
            catch (Exception abortException)
            {
                appTrace.Write(TypeTrace.Exception, string.Format("[{0}] - [{1}] - KillTheThreadWithSecurityDemand - [{2}]", device, number, abortException.Message));
            }
            return thread.IsAlive;
        }

        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Deny, ControlThread = true)]
        private bool KillTheThreadWithSecurityDeny(int device, int number, Thread thread)
        {
            try
            {
                thread.Abort();
                thread.Join();
            }
            catch (Exception abortException)
            {
                appTrace.Write(TypeTrace.Exception, string.Format("[{0}] - [{1}] - KillTheThreadWithSecurityDeny - [{2}]", device, number, abortException.Message));
            }
            return thread.IsAlive;
        }

        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.InheritanceDemand, ControlThread = true)]
        private bool KillTheThreadWithSecurityInheritanceDemand(int device, int number, Thread thread)
        {
            try
            {
                thread.Abort();
                thread.Join();
            }
            catch (Exception abortException)
            {
                appTrace.Write(TypeTrace.Exception, string.Format("[{0}] - [{1}] - KillTheThreadWithSecurityInheritanceDemand - [{2}]", device, number, abortException.Message));
            }
            return thread.IsAlive;
        }

        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, ControlThread = true)]
        private bool KillTheThreadWithSecurityLinkDemand(int device, int number, Thread thread)
        {
            try
            {
                thread.Abort();
                thread.Join();
            }
            catch (Exception abortException)
            {
                appTrace.Write(TypeTrace.Exception, string.Format("[{0}] - [{1}] - KillTheThreadWithSecurityLinkDemand - [{2}]", device, number, abortException.Message));
            }
            return thread.IsAlive;
        }

        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.PermitOnly, ControlThread = true)]
        private bool KillTheThreadWithPermitOnly(int device, int number, Thread thread)
        {
            try
            {
                thread.Abort();
                thread.Join();
            }
            catch (Exception abortException)
            {
                appTrace.Write(TypeTrace.Exception, string.Format("[{0}] - [{1}] - KillTheThreadWithPermitOnly - [{2}]", device, number, abortException.Message));
            }
            return thread.IsAlive;
        }

        /// <summary>
        /// Start scan range
        /// </summary>
        public void StartScanRange()
        {
            // Maximum run time of one worker, set to 20 minutes below. Workers older than this are
            // aborted both while waiting for a free slot and while waiting for the end.
            TimeSpan ThreadDurationToRun;

            // Works in four stages. It builds ListIp from the configured collections for
            // DiscoveryScan, or from saved addresses otherwise, then dispatches one RunFullScan
            // worker per row over iRangeConnection slots. It waits for every worker, then saves
            // the found addresses or writes and sends the data file. Each early return before
            // dispatch leaves saved addresses, date files and the server untouched.
            ActiveServer activeServer = new ActiveServer();
            string _sLocalId = string.Empty;
            string _sPukCode = string.Empty;
            string sSendFile = string.Empty;
            bool bSendFile = false;
            bool bRegistered = false;
            // Counts the IPs saved after discovery.
            int iIpToSave = 0;
            // Addresses to scan, in dispatch order. A row's position becomes the device index in
            // traces, and its ip together with its collectionIndex is what the discovery save uses
            // to find the row a result came from.
            List<SeldaTiaIP> ListIp = new List<SeldaTiaIP>();

            // Get data from file configuration
            QUABERELConfAgent appConf = new QUABERELConfAgent(appTrace);
            appConf.GetServer();
            activeServer.ServerName = appConf.AgentServer;
            _sLocalId = appConf.AgentId;
            _sPukCode = appConf.AgentPukCode;
            bRegistered = appConf.AgentIsRegistered;

            // Same registration guard as StartScanBroadcast.
            if (activeServer.ServerName == "" || _sLocalId == "" || !bRegistered)
            {
                appTrace.Write(TypeTrace.Error, "Agent is not registered");
                return;
            }

            QUABERELConfSettings kpaxconfsettings = new QUABERELConfSettings(appTrace);
            activeServer.ServerProtocol = kpaxconfsettings.GetProtocol();
            activeServer.ServerProtocol = AppProtocol.GetProtocolName(activeServer.ServerProtocol);

            // Get ip list according to task type
            if (task == Task.DiscoveryScan)
            {
                // Loads the collection definitions. ObjectType 0 is a start and end range, 1 a
                // single address and 2 a host name. The three checks are independent ifs, so a
                // collection with any other ObjectType adds no rows and logs nothing.
                kpaxconfsettings.GetCollections();
                int iCount = kpaxconfsettings.QUABERELCollection.Count;

                // Collection
                for (int iLoop = 0; iLoop < iCount; iLoop++)
                {
                    IPCollection collection = kpaxconfsettings.QUABERELCollection[iLoop];

                    // Range IP
                    if (collection.ObjectType == 0)
                    {
                        // Each address of the range becomes a row carrying the collection's
                        // timeout, retries, version and community plus its position iLoop. An
                        // exception inside the try drops only the rest of this collection, and the
                        // loop goes on with the next one.
                        appTrace.Write(TypeTrace.Info, string.Format("Collection [Range] - [{0}] - [{1}] - [{2}] - [{3}] - [{4}] - [{5}]", collection.StartIp, collection.EndIp, collection.SnmpVersion, collection.SnmpTimeout, collection.SnmpRetries, iLoop));
                        try
                        {
                            if (!string.IsNullOrEmpty(collection.StartIp) && !string.IsNullOrEmpty(collection.EndIp))
                            {
                                // Expands the two ends into a list of addresses. Credentials are
                                // decoded once per address, so undecodable v3 credentials throw on
                                // the first address and the whole range adds no rows.
                                ArrayList arrayIps = QUABERELFunctions.GetIpAdressFromRange(collection.StartIp, collection.EndIp);

                                // Read each IP
                                for (int iCpt = 0; iCpt < arrayIps.Count; iCpt++)
                                {
                                    SeldaTiaIP scanIP = new SeldaTiaIP();
                                    scanIP.ip = arrayIps[iCpt].ToString();
                                    scanIP.timeout = collection.SnmpTimeout;
                                    scanIP.retries = collection.SnmpRetries;
                                    scanIP.version = collection.SnmpVersion;
                                    scanIP.community = collection.SnmpCommunity;
                                    // Position of the collection in the settings. One address
                                    // listed in two collections yields two rows with different
                                    // indexes, so it is queried twice and, if found, saved twice.
                                    scanIP.collectionIndex = iLoop;

                                    // v3 credentials are decoded only for version-3 collections.
                                    // For other versions quaberelSnmpSecurity stays as built by
                                    // SeldaTiaIP.
                                    if (collection.SnmpVersion == 3)
                                    {
                                        scanIP.quaberelSnmpSecurity = QUABERELFunctions.DeserializeSnmpSecurity(collection.SnmpSecurity);
                                    }

                                    ListIp.Add(scanIP);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            appTrace.Write(TypeTrace.Exception, "Impossible to read IP range: " + e.Message);
                        }
                    }

                    // IP
                    if (collection.ObjectType == 1)
                    {
                        // StartIp is taken as it is, with no address check here; a malformed value
                        // fails later inside its worker, where the error is traced for that device
                        // only.
                        appTrace.Write(TypeTrace.Info, string.Format("Collection [IP] - [{0}] - [{1}] - [{2}] - [{3}] - [{4}]", collection.StartIp, collection.SnmpVersion, collection.SnmpTimeout, collection.SnmpRetries, iLoop));
                        try
                        {
                            if (!string.IsNullOrEmpty(collection.StartIp))
                            {
                                SeldaTiaIP scanIP = new SeldaTiaIP();
                                scanIP.ip = collection.StartIp;
                                scanIP.timeout = collection.SnmpTimeout;
                                scanIP.retries = collection.SnmpRetries;
                                scanIP.version = collection.SnmpVersion;
                                scanIP.community = collection.SnmpCommunity;
                                scanIP.collectionIndex = iLoop;

                                if (collection.SnmpVersion == 3)
                                {
                                    scanIP.quaberelSnmpSecurity = QUABERELFunctions.DeserializeSnmpSecurity(collection.SnmpSecurity);
                                }

                                ListIp.Add(scanIP);
                            }
                        }
                        catch (Exception e)
                        {
                            appTrace.Write(TypeTrace.Exception, "Impossible to read IP address: " + e.Message);
                        }
                    }

                    // Host
                    if (collection.ObjectType == 2)
                    {
                        appTrace.Write(TypeTrace.Info, string.Format("Collection [Host] - [{0}] - [{1}] - [{2}] - [{3}] - [{4}]", collection.StartIp, collection.SnmpVersion, collection.SnmpTimeout, collection.SnmpRetries, iLoop));
                        try
                        {
                            if (!string.IsNullOrEmpty(collection.StartIp))
                            {
                                // An empty result means the name did not resolve, and the
                                // collection is skipped with only the line above in the trace. The
                                // row stores the resolved address, so the later save keeps the
                                // address, not the host name.
                                string ip = QUABERELFunctions.ResolveHostnameToIp(collection.StartIp);
                                if (ip != string.Empty)
                                {
                                    SeldaTiaIP scanIP = new SeldaTiaIP();
                                    scanIP.ip = ip;
                                    scanIP.timeout = collection.SnmpTimeout;
                                    scanIP.retries = collection.SnmpRetries;
                                    scanIP.version = collection.SnmpVersion;
                                    scanIP.community = collection.SnmpCommunity;
                                    scanIP.collectionIndex = iLoop;

                                    if (collection.SnmpVersion == 3)
                                    {
                                        scanIP.quaberelSnmpSecurity = QUABERELFunctions.DeserializeSnmpSecurity(collection.SnmpSecurity);
                                    }

                                    ListIp.Add(scanIP);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            appTrace.Write(TypeTrace.Exception, "Impossible to read host name: " + e.Message);
                        }
                    }
                }

                // A discovery with no rows stops here, so the saved addresses and the discovery
                // date are not touched.
                if (ListIp.Count == 0)
                {
                    appTrace.Write(TypeTrace.Error, "No IP range has been defined or hostname resolved");
                    return;
                }
            }
            else
            {
                // Get saved Ips. An empty sParameter1 means rescan every saved IP. Otherwise it
                // names one saved IP to scan alone.
                bool scan_all_IPs = string.IsNullOrEmpty(sParameter1);

                if (scan_all_IPs)
                {
                    // Rescans every address saved by the last discovery.
                    QUABERELConfIPs kpaxconfip = new QUABERELConfIPs(appTrace);
                    kpaxconfip.GetIps();
                    int iCount = kpaxconfip.QuaberelIPs.Count;

                    for (int iLoop = 0; iLoop < iCount; iLoop++)
                    {
                        SeldaTiaIP quaberelIp = kpaxconfip.QuaberelIPs[iLoop];
                        // Each saved row gets its list position, 0 to count minus 1, as
                        // collectionIndex, replacing whatever index the stored row held; two saved
                        // rows with the same address therefore stay distinct.
                        quaberelIp.collectionIndex = iLoop;
                        ListIp.Add(quaberelIp);
                    }
                }
                else
                {
                    QUABERELConfIPs kpaxconfip = new QUABERELConfIPs(appTrace);
                    // The lookup result is used without a null check. An empty ip in it means the
                    // address is not saved, and then no row is added.
                    SeldaTiaIP seldaTiaIP = kpaxconfip.GetUniqueIP(sParameter1);
                    if (!string.IsNullOrEmpty(seldaTiaIP.ip))
                    {
                        seldaTiaIP.collectionIndex = 0;
                        ListIp.Add(seldaTiaIP);
                    }
                }
            }

            // Also reached when sParameter1 names an address that was never saved, which logs the
            // same message as a missing discovery.
            if (task != Task.DiscoveryScan && ListIp.Count == 0)
            {
                appTrace.Write(TypeTrace.Error, "No Discovery scan has been made before");
                return;
            }

            // Clear trace
            ClearTotalAudit();
            // The clear on the line above must come before the first worker starts. Workers add to
            // auditInfo under lock(auditInfo), and clearing replaces that list, so clearing later
            // would drop results and split the lock object.
            appTrace.Write(TypeTrace.Info, "Number of IP: " + ListIp.Count.ToString());
            appTrace.Write(TypeTrace.Info, "Range connection: " + this.iRangeConnection.ToString());
            appTrace.Write(TypeTrace.Info, "Range timeout: " + this.iRangeTimeout.ToString());
            ThreadDurationToRun = new TimeSpan(0, 20, 0);
            // One slot per allowed concurrent worker. Every slot starts with an unstarted Thread,
            // whose IsAlive is false, so all slots count as free at first. DeviceNumber -1 marks a
            // slot that has never run a device and shows as such in kill traces.
            ManageThread[] arStatusThread = new ManageThread[this.iRangeConnection];

            for (int iLoop = 0; iLoop < this.iRangeConnection; iLoop++)
            {
                arStatusThread[iLoop] = new ManageThread();
                arStatusThread[iLoop].ThreadNumber = iLoop;
                arStatusThread[iLoop].DeviceNumber = -1;
                arStatusThread[iLoop].ThreadItem = new Thread(new ParameterizedThreadStart(RunFullScan));
            }

            iProgress = 0;
            // Failure flag and counter for stuck workers. Both are reset for each device, and the
            // counter adds up across the polls made while waiting for that device's slot.
            bool anyThreadFailedToKill = true;
            int counter_threadFailedToKill = 0;

            for (int i_deviceNumber = 0; i_deviceNumber < ListIp.Count; i_deviceNumber++)
            {
                anyThreadFailedToKill = false;
                counter_threadFailedToKill = 0;
                iProgress++;

                appTrace.Write(TypeTrace.Info, string.Format("[{0}] - Start IP [{1}] - Snmp version [{2}]", i_deviceNumber, ListIp[i_deviceNumber].ip, ListIp[i_deviceNumber].version));
                // Stays -1 until a free slot is found.
                int availableThreadIndex = -1;

                // Polls every 250 ms; the loop is left only through the break below, once a slot
                // is free.
                do
                {
                    anyThreadFailedToKill = false;
                    // Picks the lowest slot whose thread is not alive: finished, aborted, or never
                    // started.
                    availableThreadIndex = Array.FindIndex(arStatusThread, cl => cl.ThreadItem.IsAlive == false);

                    if (availableThreadIndex >= 0)
                    {
                        appTrace.Write(TypeTrace.Info, string.Format("[{0}] - Available thread [{1}]", i_deviceNumber, availableThreadIndex));
                        break;
                    }

                    // Workers running longer than ThreadDurationToRun since dispatch. A worker
                    // dispatched at 10:00:00 is still under the limit at 10:19:59 and is selected
                    // at the first poll after 10:20:00. Ages come from DateTime.Now, so a clock
                    // change shifts them.
                    ManageThread[] manageThreads = Array.FindAll(arStatusThread, cl => cl.ThreadItem.IsAlive == true && DateTime.Now - cl.ThreadStart > ThreadDurationToRun);

                    if (manageThreads.Length > 0)
                    {
                        foreach (var item in manageThreads)
                        {
                            appTrace.Write(TypeTrace.Info, string.Format("[{0}] - [{1}] - Before kill thread during process", item.DeviceNumber, item.ThreadNumber));
                            // KillThread joins without a timeout, so this poll blocks until the
                            // worker ends or KillThread gives up after its three rounds.
                            var bThreadAlive = KillThread(item.DeviceNumber, item.ThreadNumber, item.ThreadItem);
                            appTrace.Write(TypeTrace.Info, string.Format("[{0}] - [{1}] - After kill thread during process", item.DeviceNumber, item.ThreadNumber));
                            if (!bThreadAlive)
                            {
                                appTrace.Write(TypeTrace.Info, string.Format("[{0}] - [{1}] - Thread ended correctly during process", item.DeviceNumber, item.ThreadNumber));
                            }
                            else
                            {
                                appTrace.Write(TypeTrace.Error, string.Format("[{0}] - [{1}] - Thread not ended correctly during process", item.DeviceNumber, item.ThreadNumber));
                                // Failed kills are counted, and the counter is not reset inside
                                // this do loop, so one stuck worker that survives three successive
                                // polls brings it to 3 and triggers the reset below.
                                anyThreadFailedToKill = true;
                                counter_threadFailedToKill++;
                            }
                        }

                        // More than two failed kills resets every slot. Each alive thread gets one
                        // more KillThread call, then each slot gets a new ManageThread with an
                        // unstarted thread. The old Thread leaves the array even if it is still
                        // running, so it no longer holds a slot; if it finishes later, its result
                        // is still added to auditInfo.
                        if (anyThreadFailedToKill && counter_threadFailedToKill > 2)
                        {
                            // Attempt to kill all threads
                            for (int iLoop = 0; iLoop < this.iRangeConnection; iLoop++)
                            {
                                if (arStatusThread[iLoop] != null)
                                {
                                    if (arStatusThread[iLoop].ThreadItem != null)
                                    {
                                        if (arStatusThread[iLoop].ThreadItem.IsAlive)
                                        {
                                            KillThread(arStatusThread[iLoop].DeviceNumber, arStatusThread[iLoop].ThreadNumber, arStatusThread[iLoop].ThreadItem);
                                        }
                                        arStatusThread[iLoop].ThreadItem = null;
                                        arStatusThread[iLoop] = null;
                                        arStatusThread[iLoop] = new ManageThread();
                                        arStatusThread[iLoop].ThreadNumber = iLoop;
                                        arStatusThread[iLoop].DeviceNumber = -1;
                                        arStatusThread[iLoop].ThreadItem = new Thread(new ParameterizedThreadStart(RunFullScan));
                                    }
                                }
                            }
                        }
                    }

                    // Poll interval while every slot is busy.
                    Thread.Sleep(250);
                } while (true);

                if (availableThreadIndex >= 0)
                {
                    // Launch new thread
                    arStatusThread[availableThreadIndex].ThreadStart = DateTime.Now;
                    // A Thread that has run cannot be started again, so each dispatch builds a new
                    // Thread for the slot. The ThreadStart set just above is the time the
                    // 20-minute age checks measure from.
                    arStatusThread[availableThreadIndex].ThreadItem = new Thread(new ParameterizedThreadStart(RunFullScan));
                    // RunFullScan reads this array by position: [0] SeldaTiaIP, [1] Task, [2] device
                    // index.
                    object args = new object[3] { ListIp[i_deviceNumber], task, i_deviceNumber };
                    // DeviceNumber and ThreadNumber label this slot in the kill traces.
                    arStatusThread[availableThreadIndex].DeviceNumber = i_deviceNumber;
                    // The apartment state can only be set before Start; setting it afterwards
                    // throws.
                    arStatusThread[availableThreadIndex].ThreadItem.SetApartmentState(ApartmentState.STA);
                    arStatusThread[availableThreadIndex].ThreadItem.Start(args);
                }
                else
                {
                    if (anyThreadFailedToKill && counter_threadFailedToKill > 2)
                    {
                        // Attempt to kill all threads
                        for (int iLoop = 0; iLoop < this.iRangeConnection; iLoop++)
                        {
                            if (arStatusThread[iLoop] != null)
                            {
                                if (arStatusThread[iLoop].ThreadItem != null)
                                {
                                    if (arStatusThread[iLoop].ThreadItem.IsAlive)
                                    {
                                        KillThread(arStatusThread[iLoop].DeviceNumber, arStatusThread[iLoop].ThreadNumber, arStatusThread[iLoop].ThreadItem);
                                    }
                                    arStatusThread[iLoop].ThreadItem = null;
                                    arStatusThread[iLoop] = null;
                                    arStatusThread[iLoop] = new ManageThread();
                                    arStatusThread[iLoop].ThreadNumber = iLoop;
                                    arStatusThread[iLoop].DeviceNumber = -1;
                                    arStatusThread[iLoop].ThreadItem = new Thread(new ParameterizedThreadStart(RunFullScan));
                                }
                            }
                        }
                    }
                }
            }

            // Number of addresses dispatched, not devices found; it is passed to CreateFile as
            // iNumberPrinters.
            iTotalAudit = ListIp.Count;

            appTrace.Write(TypeTrace.Info, "Start waiting end of all threads");
            bool bRunningThread = true;
            anyThreadFailedToKill = true;
            counter_threadFailedToKill = 0;
            // Waits for the remaining workers, polling every 250 ms. Each pass kills workers older
            // than the limit, and any alive worker, including one just killed, keeps the loop
            // going. The failure counter is set to 0 only once before this loop, so failed kills
            // add up across passes.
            while (bRunningThread)
            {
                bRunningThread = false;
                anyThreadFailedToKill = false;

                ManageThread[] manageThreads = Array.FindAll(arStatusThread, cl => cl.ThreadItem.IsAlive == true);
                if (manageThreads.Length > 0)
                {
                    foreach (var item in manageThreads)
                    {
                        // Only workers older than the limit are killed; younger ones are simply
                        // waited for.
                        if (DateTime.Now - item.ThreadStart > ThreadDurationToRun)
                        {
                            appTrace.Write(TypeTrace.Info, string.Format("[{0}] - [{1}] - Before kill thread after process", item.DeviceNumber, item.ThreadNumber));
                            var bThreadAlive = KillThread(item.DeviceNumber, item.ThreadNumber, item.ThreadItem);
                            appTrace.Write(TypeTrace.Info, string.Format("[{0}] - [{1}] - After kill thread after process", item.DeviceNumber, item.ThreadNumber));
                            if (!bThreadAlive)
                            {
                                appTrace.Write(TypeTrace.Info, string.Format("[{0}] - [{1}] - Thread ended correctly after process", item.DeviceNumber, item.ThreadNumber));
                            }
                            else
                            {
                                appTrace.Write(TypeTrace.Error, string.Format("[{0}] - [{1}] - Thread not ended correctly after process", item.DeviceNumber, item.ThreadNumber));
                                anyThreadFailedToKill = true;
                                counter_threadFailedToKill++;
                            }
                        }
                    }
                    bRunningThread = true;

                    // After more than two failed kills, every slot is aborted and cleared and the
                    // method returns early, so no save, date file or data file is produced for
                    // this run.
                    if (bRunningThread && anyThreadFailedToKill && counter_threadFailedToKill > 2)
                    {
                        try
                        {
                            // Attempt to kill all threads
                            for (int iLoop = 0; iLoop < this.iRangeConnection; iLoop++)
                            {
                                try
                                {
                                    if (arStatusThread[iLoop] != null)
                                    {
                                        if (arStatusThread[iLoop].ThreadItem != null)
                                        {
                                            // Where Thread.Abort is not supported it throws. The
                                            // inner catch swallows that, so the slot is still
                                            // nulled and the loop goes on.
                                            arStatusThread[iLoop].ThreadItem.Abort();
                                        }
                                        arStatusThread[iLoop].ThreadItem = null;
                                        arStatusThread[iLoop] = null;
                                    }
                                }
                                catch
                                {
                                }
                            }

                            // Only the local reference is cleared; threads that did not stop are
                            // no longer tracked.
                            arStatusThread = null;
                        }
                        catch
                        {
                        }

                        appTrace.Write(TypeTrace.Warning, string.Format("Kill all threads [{0}] [{1}]", anyThreadFailedToKill, counter_threadFailedToKill));
                        return;
                    }

                    if (bRunningThread)
                    {
                        // Wait for a while
                        try
                        {
                            Thread.Sleep(250);
                        }
                        catch
                        {
                        }
                    }
                }
            }

            appTrace.Write(TypeTrace.Info, "End waiting end of all threads");
            appTrace.Write(TypeTrace.Info, "AuditRange closed");

            // Current time without fractions of a second; it is written to the local date files
            // and sent to the server.
            DateTime dtLastDate = new System.DateTime(System.DateTime.Now.Year, System.DateTime.Now.Month, System.DateTime.Now.Day, System.DateTime.Now.Hour, System.DateTime.Now.Minute, System.DateTime.Now.Second);
            // Formatted with the current culture. In a custom format ':' stands for the culture's
            // time separator, so this local copy can differ from the invariant copy below, which
            // is the one written into the data file header.
            string sLastDate = dtLastDate.ToString("yyyy-MM-dd HH:mm:ss");
            string sLastDateServer = dtLastDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

            switch (task)
            {
                case Task.DiscoveryScan:
                    // Keeps only found devices whose address and collectionIndex match a ListIp
                    // row. Each saved entry therefore carries its collection's version, community
                    // and v3 credentials, whereas broadcast discovery saves version 1 for every
                    // device.
                    iIpToSave = 0;
                    QUABERELConfIPs kpaxconfips = new QUABERELConfIPs(appTrace);
                    // Cleared so that SetIps receives only this run's found devices.
                    kpaxconfips.QuaberelIPs.Clear();

                    for (int iLoop = 0; iLoop < auditInfo.Count; iLoop++)
                    {
                        // Workers add only devices with a manufacturer, so every entry they added
                        // passes this test.
                        if (auditInfo[iLoop].PrinterManufacturer.value != "")
                        {
                            // Find runs at once, so capturing iLoop in the lambda is safe. A
                            // result that matches no row is skipped without a trace and is not
                            // counted.
                            SeldaTiaIP quaberelIp = ListIp.Find(cl => cl.ip == auditInfo[iLoop].Ip && cl.collectionIndex == auditInfo[iLoop].collectionIndex);
                            if (quaberelIp != null)
                            {
                                kpaxconfips.QuaberelIPs.Add(quaberelIp);
                                iIpToSave++;
                                appTrace.Write(TypeTrace.Info, "Device: " + auditInfo[iLoop].PrinterManufacturer.value + " " + auditInfo[iLoop].Ip);
                            }
                        }
                    }

                    appTrace.Write(TypeTrace.Info, string.Format("Number of IP to save: {0}", iIpToSave));
                    // Persists the list; the two counts read back next check the write.
                    kpaxconfips.SetIps();

                    int saveCount = kpaxconfips.GetCollectedIpCount();
                    int uniqueSaveCount = kpaxconfips.GetUniqueCollectedIpCount();

                    appTrace.Write(TypeTrace.Info, string.Format("Number of IP saved: {0} (include unique IP: {1})", saveCount, uniqueSaveCount));

                    // A mismatch is only traced; the date below is recorded regardless.
                    if (saveCount != iIpToSave)
                    {
                        appTrace.Write(TypeTrace.Error, string.Format("Not all IP are saved in DB! {0} IP are discovered but only {1} are saved. Please check if error occur during saving process.", iIpToSave, saveCount));
                    }

                    // Write last date in file DateLastStatus
                    QUABERELConfLastDate kpaxconflastdate = new QUABERELConfLastDate(appTrace);
                    // Slot 1 is the discovery date, paired with type 2 sent to the server below.
                    kpaxconflastdate.SetLastDate(1, sLastDate);

                    appTrace.Write(TypeTrace.Info, "Number of devices: " + iIpToSave.ToString());

                    // Call API to transmit last date of status
                    try
                    {
                        appTrace.Write(TypeTrace.Info, "Start Update Last date to the serveur");
                        QUABERELCommunication kpaxcommunication = new QUABERELCommunication(appTrace);
                        kpaxcommunication.SetLastDate(activeServer, _sLocalId, _sPukCode, dtLastDate, 2);
                        appTrace.Write(TypeTrace.Info, "End Update Last date to the serveur");
                    }
                    catch (Exception er)
                    {
                        appTrace.Write(TypeTrace.Exception, er.Message);
                    }
                    break;

                case Task.ConsumableScan:
                case Task.SuppliesScan:
                case Task.PartsScan:
                case Task.StatusScan:
                case Task.FullScan:
                    QUABERELConfLastDate kpaxconfLastDateFile = new QUABERELConfLastDate(appTrace);
                    // ntype is the server date type and also the type digit in the data file name:
                    // ConsumableScan 3, SuppliesScan 4, PartsScan 5, StatusScan 6, each paired
                    // with local slot ntype minus 1. FullScan keeps 0, so it writes no local date,
                    // sends no server date and produces a file name ending in -0.
                    int ntype = 0;

                    if (task == Task.ConsumableScan)
                    {
                        ntype = 3;
                        kpaxconfLastDateFile.SetLastDate(2, sLastDate);
                    }

                    if (task == Task.SuppliesScan)
                    {
                        ntype = 4;
                        kpaxconfLastDateFile.SetLastDate(3, sLastDate);
                    }

                    if (task == Task.PartsScan)
                    {
                        ntype = 5;
                        kpaxconfLastDateFile.SetLastDate(4, sLastDate);
                    }

                    if (task == Task.StatusScan)
                    {
                        ntype = 6;
                        kpaxconfLastDateFile.SetLastDate(5, sLastDate);
                    }

                    // Passed as serverVersion. Any value other than "3" selects the pipe-delimited
                    // header, column line and rows in CreateFile, while "3" selects the JSON
                    // layout.
                    string _version = "2";

                    // Test if file is available
                    try
                    {
                        // sParameter1 is the only extra parameter; when it is not empty the file
                        // name gains the millisecond digit and the header a Parameter line.
                        sSendFile = CreateFile(_version, _sLocalId, _sPukCode, task, iTotalAudit, sLastDateServer, sOperationId, sRequester, ntype, sParameter1);

                        // Send file
                        QUABERELSend kpaxsendfile = new QUABERELSend(sSendFile, task, appTrace);
                        // Start returns true only on a successful transfer; everything below,
                        // including the leftover sweep, runs only in that case.
                        bSendFile = kpaxsendfile.Start();

                        // Test if transfert is ok
                        if (bSendFile)
                        {
                            appTrace.Write(TypeTrace.Info, "Return transfert [True]");

                            // The server receives the scan date only after the file was
                            // transferred. A failure of this call is traced and does not undo the
                            // transfer.
                            if (ntype > 0)
                            {
                                try
                                {
                                    // Call API to transmit last date of status
                                    appTrace.Write(TypeTrace.Info, "Start Update Last date to the serveur");
                                    QUABERELCommunication kpaxcommunication = new QUABERELCommunication(appTrace);
                                    kpaxcommunication.SetLastDate(activeServer, _sLocalId, _sPukCode, dtLastDate, ntype);
                                    appTrace.Write(TypeTrace.Info, "End Update Last date to the serveur");
                                }
                                catch (Exception e)
                                {
                                    appTrace.Write(TypeTrace.Exception, e.Message);
                                }
                            }

                            // Delete file if it exist
                            if (File.Exists(sSendFile))
                            {
                                // If deleting fails, the file stays in the folder, and a later
                                // sweep of the same type sends it again.
                                try
                                {
                                    appTrace.Write(TypeTrace.Info, "Delete file [" + sSendFile + "]");
                                    File.Delete(sSendFile);
                                }
                                catch (Exception e)
                                {
                                    appTrace.Write(TypeTrace.Exception, e.Message);
                                }
                            }

                            // Find other files if exist for other scan type
                            appTrace.Write(TypeTrace.Info, "Find another files type: " + ntype.ToString());
                            // Sends files left by earlier failed transfers. The current type is
                            // always swept, and a run with a non-zero type also sweeps types 0, 1
                            // and 2, the FullScan, mibwalk and log files. Files of types 3 to 6
                            // are therefore swept only by a successful run of the same type.
                            SendAllOtherFiles(kpaxsendfile, ntype);

                            if (ntype != 0)
                            {
                                appTrace.Write(TypeTrace.Info, "Find another files type: 0");
                                SendAllOtherFiles(kpaxsendfile, 0);

                                appTrace.Write(TypeTrace.Info, "Find another files type: 1");
                                SendAllOtherFiles(kpaxsendfile, 1);

                                appTrace.Write(TypeTrace.Info, "Find another files type: 2");
                                SendAllOtherFiles(kpaxsendfile, 2);
                            }
                        }
                        else
                        {
                            // On a failed transfer the file stays in the folder until the sweep of
                            // a later successful run.
                            appTrace.Write(TypeTrace.Error, "Return transfert [False]");
                        }
                    }
                    catch (Exception e)
                    {
                        // Covers CreateFile and the send; an exception here can leave the data
                        // file on disk, where a later sweep can pick it up.
                        appTrace.Write(TypeTrace.Exception, "Error while generating data file: " + e.Message);
                    }
                    break;
            }
        }

        /// <summary>
        /// Run scan
        /// </summary>
        /// <param name="args"></param>
        private void RunFullScan(object args)
        {
            // Queries one address with its own api and settings and adds the result to auditInfo
            // only when a manufacturer was read. The arguments arrive by position from the array
            // built at dispatch: the row, the task and the device index.
            Array arguments = (Array)args;
            SeldaTiaIP scanIP = (SeldaTiaIP)arguments.GetValue(0);
            Task _task = (Task)arguments.GetValue(1);
            int index = (int)arguments.GetValue(2);
            try
            {
                // Only decides the wording of the final trace in the finally block.
                bool deviceToBeAnalysed = false;

                try
                {
                    // Get SNMP parameters
                    SnmpParameters _SnmpParameters = new SnmpParameters();

                    // Discovery probes with a fixed timeout of 1000 and 1 retry, whatever the
                    // collection sets. The collection's own values stay in the row, and those are
                    // what gets saved for later scans.
                    if (_task == Task.DiscoveryScan)
                    {
                        _SnmpParameters.timeout = 1000;
                        _SnmpParameters.retries = 1;
                    }
                    else
                    {
                        _SnmpParameters.timeout = scanIP.timeout;
                        _SnmpParameters.retries = scanIP.retries;
                    }

                    // Version 3 uses user-based settings and an empty community, version 2 uses
                    // the row's community, and any other value, including 0 or 1, falls back to
                    // version 1 with the community.
                    switch (scanIP.version)
                    {
                        case 3:
                            _SnmpParameters.snmpVersion = SnmpVersion.Ver3;
                            _SnmpParameters.community = string.Empty;

                            // Names match exactly and case-sensitively: "SHA1" selects SHA1, while
                            // "sha1" or an unknown name gives None, and then no authentication
                            // password is set. The row's security object must be non-null for
                            // version 3 rows.
                            switch (scanIP.quaberelSnmpSecurity.authentication)
                            {
                                case "MD5":
                                    _SnmpParameters.authentication = AuthenticationDigests.MD5;
                                    break;
                                case "SHA1":
                                    _SnmpParameters.authentication = AuthenticationDigests.SHA1;
                                    break;
                                case "SHA256":
                                    _SnmpParameters.authentication = AuthenticationDigests.SHA256;
                                    break;
                                case "SHA512":
                                    _SnmpParameters.authentication = AuthenticationDigests.SHA512;
                                    break;
                                default:
                                    _SnmpParameters.authentication = AuthenticationDigests.None;
                                    break;
                            }

                            // password1 is copied only when an authentication digest was selected.
                            if (_SnmpParameters.authentication != AuthenticationDigests.None)
                            {
                                _SnmpParameters.password1 = scanIP.quaberelSnmpSecurity.password1;
                            }

                            // Privacy names follow the same exact-match rule; with None the second
                            // password is left unset.
                            switch (scanIP.quaberelSnmpSecurity.protocol)
                            {
                                case "AES128":
                                    _SnmpParameters.protocol = PrivacyProtocols.AES128;
                                    break;
                                case "AES192":
                                    _SnmpParameters.protocol = PrivacyProtocols.AES192;
                                    break;
                                case "AES256":
                                    _SnmpParameters.protocol = PrivacyProtocols.AES256;
                                    break;
                                case "DES":
                                    _SnmpParameters.protocol = PrivacyProtocols.DES;
                                    break;
                                case "TripleDES":
                                    _SnmpParameters.protocol = PrivacyProtocols.TripleDES;
                                    break;
                                default:
                                    _SnmpParameters.protocol = PrivacyProtocols.None;
                                    break;
                            }

                            if (_SnmpParameters.protocol != PrivacyProtocols.None)
                            {
                                _SnmpParameters.password2 = scanIP.quaberelSnmpSecurity.password2;
                            }

                            // User and context names are copied whatever digest and privacy were
                            // selected.
                            _SnmpParameters.username = scanIP.quaberelSnmpSecurity.username;
                            _SnmpParameters.contextname = scanIP.quaberelSnmpSecurity.contextname;
                            break;

                        case 2:
                            _SnmpParameters.snmpVersion = SnmpVersion.Ver2;
                            _SnmpParameters.community = scanIP.community;
                            break;

                        default:
                            _SnmpParameters.snmpVersion = SnmpVersion.Ver1;
                            _SnmpParameters.community = scanIP.community;
                            break;
                    }

                    // Each worker takes its api from the factory and sets address, task,
                    // parameters and index on it, instead of using the injected field shared with
                    // the other entry points. Tracing inside the api is switched off for workers.
                    var api = SnmpApiFactory.Instance.GetApi();
                    api.printerip = scanIP.ip;
                    api.task = _task;
                    api.G_bAccountPartsAnalyse = true;
                    api.ApplyParameters(_SnmpParameters);
                    // ipIndex carries the device index into the api.
                    api.ipIndex = index;
                    api.TTrace = null;
                    api.withTrace = false;
                    appTrace.Write(TypeTrace.Info, string.Format("[{0}] - Before Scan IP [{1}] - Snmp [{2}] - Timeout [{3}] - Retries [{4}]", index, scanIP.ip, _SnmpParameters.snmpVersion.ToString(), _SnmpParameters.timeout, _SnmpParameters.retries));
                    // Blocking query of the whole device; its duration is what the 20-minute limit
                    // in StartScanRange bounds.
                    AuditInfo auditinfo = api.GetOid();
                    // Copied so that the discovery save can find the ListIp row this result
                    // belongs to.
                    auditinfo.collectionIndex = scanIP.collectionIndex;
                    appTrace.Write(TypeTrace.Info, string.Format("[{0}] - After Scan IP [{1}] - [{2}]", index, scanIP.ip, auditinfo.collectionIndex));

                    if (auditinfo.PrinterManufacturer != null)
                    {
                        if (auditinfo.PrinterManufacturer.value != "")
                        {
                            // List<T> does not support concurrent writers, and several workers can
                            // finish at the same moment, so the add and the counter share one lock
                            // on the list.
                            lock (auditInfo)
                            {
                                auditInfo.Add(auditinfo);
                                iDeviceFound++;
                            }
                            deviceToBeAnalysed = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure of the query is traced with the device index and address; the
                    // device then counts as not found and nothing is added.
                    appTrace.Write(TypeTrace.Exception, string.Format("[{0}] - End IP [{1}] - {2}", index, scanIP.ip, e.Message));
                }
                finally
                {
                    // Runs on success, failure and abort alike, so every dispatched device gets an
                    // End IP line reporting Found or Non found.
                    appTrace.Write(TypeTrace.Info, string.Format("[{0}] - End IP [{1}] - {2}", index, scanIP.ip, deviceToBeAnalysed ? "Found" : "Non found"));
                }
            }
            catch (ThreadAbortException TA)
            {
                // Reached when KillThread aborts this worker. The inner catch (Exception) also
                // sees the abort and traces it, but the runtime raises it again after that block
                // and the finally, so control ends here. ResetAbort stops the next automatic
                // re-raise, so the thread returns normally and the Join in KillThread completes.
                appTrace.Write(TypeTrace.Exception, string.Format("[{0}] - ResetAbort [{1}] - {2}", index, scanIP.ip, TA.Message));
                Thread.ResetAbort();
                return;
            }
        }

        /// <summary>
        /// Send all other files
        /// </summary>
        /// <param name="mySendFile"></param>
        /// <param name="typeFile"></param>
        private void SendAllOtherFiles(QUABERELSend mySendFile, int typeFile)
        {
            // Find files in Path with filter
            string filter_search = "*-" + typeFile.ToString() + ".agent.quaberel";

            // Sends every file in the assembly folder whose name ends in a dash, the given type
            // digit and the agent file extension; typeFile 2 matches the log files StartLogFile
            // names with -2. Each file is sent on its own and deleted only after a successful
            // transfer, and an exception affects only that file.
            DirectoryInfo di = new DirectoryInfo(sPathAbsolute);
            // Top folder only; subfolders such as Archives are not searched.
            FileInfo[] files = di.GetFiles(filter_search);

            if (files.Length > 0)
            {
                appTrace.Write(TypeTrace.Info, "Another files type " + typeFile.ToString());
                for (int i = 0; i < files.Length; i++)
                {
                    try
                    {
                        string sTempFile = files[i].FullName;

                        appTrace.Write(TypeTrace.Info, "File to be sent: " + sTempFile);
                        bool result = mySendFile.Start(sTempFile);

                        if (result)
                        {
                            appTrace.Write(TypeTrace.Info, "Return transfert [True]");

                            // Delete file if it exist
                            if (File.Exists(sTempFile))
                            {
                                try
                                {
                                    appTrace.Write(TypeTrace.Info, "Delete file [" + sTempFile + "]");
                                    File.Delete(sTempFile);
                                }
                                catch (Exception e)
                                {
                                    appTrace.Write(TypeTrace.Exception, e.Message);
                                }
                            }
                        }
                        else
                        {
                            // The file stays and is tried again by the next sweep of this type.
                            appTrace.Write(TypeTrace.Error, "Return transfert [False]");
                        }
                    }
                    catch (Exception e)
                    {
                        appTrace.Write(TypeTrace.Exception, "Transfering file: " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Method to detect what kind of scan must be done
        /// </summary>
        /// <param name="sFileToBeSent"></param>
        /// <returns></returns>
        private string DetectScanType(string sFileToBeSent)
        {
            // Decrypts the file and returns the value of its Type header line. Every line is read,
            // and each one starting with Type overwrites the result, so the last such line wins; a
            // header line such as "Type [StatusScan]" is what it matches, and ExtractValueFromLine
            // takes the value out. Any error returns an empty string.
            string typeScan = string.Empty;

            try
            {
                using (StreamReader file = QUABERELFunctions.DecryptFile(sFileToBeSent, "<file-encryption-key>"))
                {
                    string line = string.Empty;

                    while ((line = file.ReadLine()) != null)
                    {
                        // StartsWith("Type") also matches any longer word beginning with Type.
                        if (line.StartsWith("Type"))
                        {
                            typeScan = QUABERELFunctions.ExtractValueFromLine(line);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                appTrace.Write(TypeTrace.Exception, "Error while file detection: " + e.Message);
                typeScan = string.Empty;
            }

            return typeScan;
        }

        /// <summary>
        /// Create file
        /// </summary>
        /// <param name="serverVersion"></param>
        /// <param name="agentID"></param>
        /// <param name="sPukCode"></param>
        /// <param name="typeScan"></param>
        /// <param name="iNumberPrinters"></param>
        /// <param name="sLastDate"></param>
        /// <param name="sOperationId"></param>
        /// <param name="sRequester"></param>
        /// <param name="iTypeScan"></param>
        /// <param name="sParameter"></param>
        /// <returns></returns>
        private string CreateFile(string serverVersion, string agentID, string sPukCode, Task typeScan, int iNumberPrinters, string sLastDate, string sOperationId, string sRequester, int iTypeScan, params string[] sParameter)
        {
            // Builds the whole file in memory. It writes the header, then a column line for the
            // pipe layout, then one row or JSON object per complete device in auditInfo, then a
            // terminator, and encrypts the text to the returned path. iTypeScan gives the type
            // digit in the name, and sParameter decides whether the millisecond digit is added.
            string sData = string.Empty;
            string sDataHeader = string.Empty;
            string fileName_Temp = string.Empty;
            string sTemp = string.Empty;
            int iNumberPrinters_Temp = 0;

            // Send parameter if exist
            bool bParameterNotEmpty = false;
            // Any non-empty element switches on the millisecond suffix; null and empty elements
            // are both ignored.
            for (int i = 0; i < sParameter.Length; i++)
            {
                if (!string.IsNullOrEmpty(sParameter[i]))
                {
                    bParameterNotEmpty = true;
                }
            }

            if (bParameterNotEmpty)
            {
                // First digit of the milliseconds, 0–9. At 347 ms it is "3", so type 5 becomes
                // "-53.agent.quaberel". This keeps parameter files from the same second apart, but
                // nothing else reads the digit back.
                string sMillisecond = DateTime.Now.Millisecond.ToString("000", CultureInfo.InvariantCulture).Substring(0, 1);
                fileName_Temp = sPathAbsolute + @"\" + agentID + "-" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture) + "-" + iTypeScan.ToString() + sMillisecond + ".agent.quaberel";
            }
            else
            {
                // Name without parameters: the agent id, the time as yyyy-MM-dd-HH-mm-ss, a dash
                // and the type digit, so a ConsumableScan file ends in -3 before the extension.
                // Two files of the same type built in the same second get the same name.
                fileName_Temp = sPathAbsolute + @"\" + agentID + "-" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture) + "-" + iTypeScan.ToString() + ".agent.quaberel";
            }

            // Create file and create array
            appTrace.Write(TypeTrace.Info, "Generate file : " + fileName_Temp);

            //create Record [devices..]
            for (int iLoop = 0; iLoop < auditInfo.Count; iLoop++)
            {
                // Header device count: entries that have both a manufacturer and a model.
                if (auditInfo[iLoop].PrinterManufacturer.value != "" && auditInfo[iLoop].PrinterModel.value != "")
                {
                    iNumberPrinters_Temp++;
                }
            }

            // serverVersion "3" produces one JSON document; anything else produces the
            // pipe-delimited text.
            if (serverVersion == "3")
                sDataHeader = CreateHeaderJsonText(agentID, sPukCode, typeScan, iNumberPrinters_Temp, sLastDate, sOperationId, sRequester, sParameter);
            else
                sDataHeader = CreateHeaderCsvText(agentID, sPukCode, typeScan, iNumberPrinters_Temp, sLastDate, sOperationId, sRequester, sParameter);

            sData += sDataHeader;

            // Column line for the pipe layout. The common columns end with '|', and the sections
            // follow in a fixed order: consumable, supplies, parts, status. Each section text
            // lacks a leading '|', so FullScan inserts one between sections. The row builder below
            // must append values in exactly this order and with the same separators, or the
            // columns shift.
            if (serverVersion != "3")
            {
                //append header
                sData += "ID|LastCheck|PrinterIp|PrinterManufacturer|PrinterModel|PrinterSerialNumber|MacAddress|PrinterName|InstallDate|PrinterModelNumber|Firmware|PrinterLocation|PrinterContact|LaserSupport|DuplexSupport|LargeSupport|DeviceSettings|EngineCount|";

                if (typeScan == Task.ConsumableScan || typeScan == Task.FullScan)
                {
                    sData += "ColorSupport|DeviceType|TotalMono|TotalColor|TotalPrint|TotalCopy|TotalSimplex|TotalDuplex|TotalNormal|TotalLarge|TotalPrintMono|TotalPrintColor|TotalCopyMono|TotalCopyColor|TotalOtherMono|TotalOtherColor|TotalFax|TotalScan|NormalMono|NormalColor|NormalPrint|NormalCopy|LargeMono|LargeColor|LargePrint|LargeCopy|SimplexMono|SimplexColor|SimplexPrint|SimplexCopy|SimplexNormal|SimplexLarge|DuplexMono|DuplexColor|DuplexPrint|DuplexCopy|DuplexNormal|DuplexLarge|SimplexMonoNormal|SimplexMonoLarge|SimplexColorNormal|SimplexColorLarge|DuplexMonoNormal|DuplexMonoLarge|DuplexColorNormal|DuplexColorLarge|PrintMonoNormal|PrintMonoLarge|PrintColorNormal|PrintColorLarge|PrintSimplexMono|PrintSimplexColor|PrintSimplexNormal|PrintSimplexLarge|PrintDuplexMono|PrintDuplexColor|PrintDuplexNormal|PrintDuplexLarge|CopyMonoNormal|CopyMonoLarge|CopyColorNormal|CopyColorLarge|CopySimplexMono|CopySimplexColor|CopySimplexNormal|CopySimplexLarge|CopyDuplexMono|CopyDuplexColor|CopyDuplexNormal|CopyDuplexLarge|PrintNormalSimplexMono|PrintNormalDuplexMono|PrintNormalSimplexColor|PrintNormalDuplexColor|PrintLargeSimplexMono|PrintLargeDuplexMono|PrintLargeSimplexColor|PrintLargeDuplexColor|CopyNormalSimplexMono|CopyNormalDuplexMono|CopyNormalSimplexColor|CopyNormalDuplexColor|CopyLargeSimplexMono|CopyLargeDuplexMono|CopyLargeSimplexColor|CopyLargeDuplexColor|Canon101|Canon102|Canon103|Canon104|Canon106|Canon108|Canon109|Canon112|Canon113|Canon114|Canon122|Canon123|Canon124|Canon125|Canon405|Canon409|Canon501|Canon502|Canon915|Canon916|Canon964|Canon965|KyoceraLevel1|KyoceraLevel2|KyoceraLevel3|RicohDevMono|RicohDevColor|RicohColor1|RicohColor2|RicohColor3|XeroxLevel1|XeroxLevel2|XeroxLevel3|HPPrintAccent|HPCopyAccent|HPFaxAccent|HPPrintOffice|HPCopyOffice|HPFaxOffice|HPPrintProfessional|HPCopyProfessional|HPFaxProfessional|HPEngineCycle|HPColorCycle|HPMonoCycle|LexmarkBusiness|LexmarkGraphics|LexmarkHighlight|LexmarkClicsMono|LexmarkClicsColor|LexmarkClicsTotal|LexmarkClicsScan|Marianne|MariannePrint|MarianneCopy|KMEcoCounter|PlotterMeter|KonicaTotalPrintDuotone|KonicaTotalCopyDuotone|KonicaTotalDuotone|EpsonLargeCountMethod";
                }

                // For SuppliesScan alone, the supplies columns follow the common ones directly;
                // FullScan also gets a second ColorSupport column here, after the one in the
                // consumable section.
                if (typeScan == Task.SuppliesScan || typeScan == Task.FullScan)
                {
                    if (typeScan == Task.FullScan)
                        sData += "|";

                    sData += "ColorSupport|Black|Cyan|Magenta|Yellow|QuantityBlack|QuantityCyan|QuantityMagenta|QuantityYellow|XmlSupplies|PlotterInk|PlotterCartridge";
                }

                if (typeScan == Task.PartsScan || typeScan == Task.FullScan)
                {
                    if (typeScan == Task.FullScan)
                        sData += "|";

                    sData += "PartMaintenance|PartTransferKit|PartFuserKit|PartDrumBlack|PartDrumCyan|PartDrumMagenta|PartDrumYellow|PartDevBlack|PartDevCyan|PartDevMagenta|PartDevYellow|PartWastBlack|PartWastCyan|PartWastMagenta|PartWastYellow|PartStapleUnit|PartOzoneFilter|PartPaperDust|PartTransfertBelt|PartTransfertRoller|PartGroupLaser|PartCleaningUnit|XmlParts";
                }

                if (typeScan == Task.StatusScan || typeScan == Task.FullScan)
                {
                    if (typeScan == Task.FullScan)
                        sData += "|";

                    sData += "FrontPanel|Alert";
                }

                // Always the last two columns for every scan type; each row fills them from
                // JsonLabelPrinter and JsonAlerts.
                sData += "|label_printer|technical_alerts";

                sData += "\r\n";
            }

            // Set after the first JSON object so that later objects start with a comma.
            int iDeviceWritten = 0;
            // Tells AnalyseValue whether a member was already written in the current JSON object;
            // each nested object resets it.
            bool bComma = false;
            bool bPlt = false;

            for (int iLoop = 0; iLoop < auditInfo.Count; iLoop++)
            {
                bPlt = false;

                // Devices missing a manufacturer, model, address or check time are skipped with a
                // trace; a LastCheck equal to DateTime.MinValue means it was never set.
                if (auditInfo[iLoop].PrinterManufacturer.value == "" || auditInfo[iLoop].PrinterModel.value == "" || auditInfo[iLoop].Ip == "" || auditInfo[iLoop].LastCheck == DateTime.MinValue)
                {
                    appTrace.Write(TypeTrace.Error, string.Format("Incomplete device will not be included in the agent file, here is the info we have : Manufacturer : [{0}] - Model : [{1}] - IP : [{2}] - Last check : [{3}] ", auditInfo[iLoop].PrinterManufacturer.value, auditInfo[iLoop].PrinterModel.value, auditInfo[iLoop].Ip, auditInfo[iLoop].LastCheck.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
                }
                else 
                {
                    // Typology "Plt" enables the plotter members and columns in both layouts.
                    if (auditInfo[iLoop].DeviceType.value == "Plt")
                    {
                        bPlt = true;
                    }

                    sTemp = string.Empty;

                    if (serverVersion == "3")
                    {
                        // iDeviceWritten marks that a device object was already written, so later
                        // objects get a leading comma inside the devices array.
                        if (iDeviceWritten > 0)
                        {
                            sTemp += ", {";
                        }
                        else
                        {
                            sTemp += "{";
                            iDeviceWritten = 1;
                        }
                        // last_check and ip are always written first, so every following member
                        // needs a leading comma.
                        bComma = true;

                        sTemp += "\"last_check\": \"" + auditInfo[iLoop].LastCheck.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\"";
                        sTemp += ", \"ip\": \"" + auditInfo[iLoop].Ip + "\"";
                        // AnalyseValue leaves out zero or negative numbers and empty strings, so a
                        // key appears only when it has data. A TotalColor of 0 writes nothing,
                        // while a TotalColor of 1520 writes "total_color" with value "1520" and
                        // its origin.
                        sTemp += AnalyseValue(auditInfo[iLoop].PrinterManufacturer, "manufacturer", ref bComma);
                        sTemp += AnalyseValue(auditInfo[iLoop].PrinterModel, "model", ref bComma);
                        sTemp += AnalyseValue(auditInfo[iLoop].PrinterSerialNumber, "serial_number", ref bComma);
                        sTemp += AnalyseValue(auditInfo[iLoop].MacAddress, "mac_address", ref bComma);
                        sTemp += AnalyseValue(auditInfo[iLoop].PrinterName, "host_name", ref bComma);
                        sTemp += AnalyseValue(auditInfo[iLoop].InstallDate, "install_date", ref bComma);
                        sTemp += AnalyseValue(auditInfo[iLoop].PrinterModelNumber, "part_number", ref bComma);
                        sTemp += AnalyseValue(auditInfo[iLoop].FirmwareVersion, "firmware", ref bComma);
                        sTemp += AnalyseValue(auditInfo[iLoop].PrinterLocation, "location", ref bComma);
                        sTemp += AnalyseValue(auditInfo[iLoop].PrinterContact, "contact", ref bComma);
                        sTemp += AnalyseValue(auditInfo[iLoop].LaserSupport, "is_laser", ref bComma);
                        sTemp += AnalyseValue(auditInfo[iLoop].DuplexSupport, "is_duplex", ref bComma);
                        sTemp += AnalyseValue(auditInfo[iLoop].LargeSupport, "is_large", ref bComma);
                        sTemp += AnalyseValue(auditInfo[iLoop].PrinterSettings, "device_settings", ref bComma);
                        sTemp += AnalyseValue(auditInfo[iLoop].EngineCount, "engine_count", ref bComma);

                        if (typeScan == Task.ConsumableScan || typeScan == Task.FullScan)
                        {
                            // The consumable section writes colour support and typology at device
                            // level before opening the meters object.
                            sTemp += AnalyseValue(auditInfo[iLoop].ColorSupport, "is_color", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].DeviceType, "typology", ref bComma);

                            // Meters object: bComma restarts at false so that its first written
                            // member has no leading comma; engine_count is repeated inside meters.
                            sTemp += ", \"meters\": {";
                            bComma = false;
                            sTemp += AnalyseValue(auditInfo[iLoop].EngineCount, "engine_count", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].TotalMono, "total_mono", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].TotalColor, "total_color", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].TotalPrint, "total_print", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].TotalCopy, "total_copy", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].TotalSimplex, "total_simplex", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].TotalDuplex, "total_duplex", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].TotalNormal, "total_normal", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].TotalLarge, "total_large", ref bComma);

                            sTemp += AnalyseValue(auditInfo[iLoop].Marianne, "marianne", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].MariannePrint, "marianne_print", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].MarianneCopy, "marianne_copy", ref bComma);

                            sTemp += AnalyseValue(auditInfo[iLoop].TotalPrintMono, "total_print_mono", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].TotalPrintColor, "total_print_color", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].TotalCopyMono, "total_copy_mono", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].TotalCopyColor, "total_copy_color", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].TotalCopyMono, "total_other_mono", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].TotalCopyColor, "total_other_color", ref bComma);
                            // Passing .value selects the plain int or string overload, which
                            // writes origin code None instead of the field's own origin.
                            sTemp += AnalyseValue(auditInfo[iLoop].TotalFax.value, "total_fax", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].TotalScan.value, "total_scan", ref bComma);

                            sTemp += AnalyseValue(auditInfo[iLoop].NormalMono, "normal_mono", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].NormalColor, "normal_color", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].LargeMono, "large_mono", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].LargeColor, "large_color", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].NormalPrint, "normal_print", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].NormalCopy, "normal_copy", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].LargePrint, "large_print", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].LargeCopy, "large_copy", ref bComma);

                            sTemp += AnalyseValue(auditInfo[iLoop].SimplexMono, "simplex_mono", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].SimplexColor, "simplex_color", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].SimplexPrint, "simplex_print", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].SimplexCopy, "simplex_copy", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].SimplexNormal, "simplex_normal", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].SimplexLarge, "simplex_large", ref bComma);

                            sTemp += AnalyseValue(auditInfo[iLoop].DuplexMono, "duplex_mono", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].DuplexColor, "duplex_color", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].DuplexPrint, "duplex_print", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].DuplexCopy, "duplex_copy", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].DuplexNormal, "duplex_normal", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].DuplexLarge, "duplex_large", ref bComma);

                            sTemp += AnalyseValue(auditInfo[iLoop].SimplexMonoNormal, "simplex_mono_normal", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].SimplexMonoLarge, "simplex_mono_large", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].SimplexColorNormal, "simplex_color_normal", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].SimplexColorLarge, "simplex_color_large", ref bComma);

                            sTemp += AnalyseValue(auditInfo[iLoop].DuplexMonoNormal, "duplex_mono_normal", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].DuplexMonoLarge, "duplex_mono_large", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].DuplexColorNormal, "duplex_color_normal", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].DuplexColorLarge, "duplex_color_large", ref bComma);

                            sTemp += AnalyseValue(auditInfo[iLoop].PrintMonoNormal, "print_mono_normal", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PrintMonoLarge, "print_mono_large", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PrintColorNormal, "print_color_normal", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PrintColorLarge, "print_color_large", ref bComma);

                            sTemp += AnalyseValue(auditInfo[iLoop].PrintSimplexMono, "print_simplex_mono", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PrintSimplexColor, "print_simplex_color", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PrintSimplexNormal, "print_simplex_normal", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PrintSimplexLarge, "print_simplex_large", ref bComma);

                            sTemp += AnalyseValue(auditInfo[iLoop].PrintDuplexMono, "print_duplex_mono", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PrintDuplexColor, "print_duplex_color", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PrintDuplexNormal, "print_duplex_normal", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PrintDuplexLarge, "print_duplex_large", ref bComma);

                            sTemp += AnalyseValue(auditInfo[iLoop].CopyMonoNormal, "copy_mono_normal", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].CopyMonoLarge, "copy_mono_large", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].CopyColorNormal, "copy_color_normal", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].CopyColorLarge, "copy_color_large", ref bComma);

                            sTemp += AnalyseValue(auditInfo[iLoop].CopySimplexMono, "copy_simplex_mono", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].CopySimplexColor, "copy_simplex_color", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].CopySimplexNormal, "copy_simplex_normal", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].CopySimplexLarge, "copy_simplex_large", ref bComma);

                            sTemp += AnalyseValue(auditInfo[iLoop].CopyDuplexMono, "copy_duplex_mono", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].CopyDuplexColor, "copy_duplex_color", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].CopyDuplexNormal, "copy_duplex_normal", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].CopyDuplexLarge, "copy_duplex_large", ref bComma);

                            sTemp += AnalyseValue(auditInfo[iLoop].PrintNormalSimplexMono, "print_normal_simplex_mono", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PrintNormalDuplexMono, "print_normal_duplex_mono", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PrintNormalSimplexColor, "print_normal_simplex_color", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PrintNormalDuplexColor, "print_normal_duplex_color", ref bComma);

                            sTemp += AnalyseValue(auditInfo[iLoop].PrintLargeSimplexMono, "print_large_simplex_mono", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PrintLargeDuplexMono, "print_large_duplex_mono", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PrintLargeSimplexColor, "print_large_simplex_color", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PrintLargeDuplexColor, "print_large_duplex_color", ref bComma);

                            sTemp += AnalyseValue(auditInfo[iLoop].CopyNormalSimplexMono, "copy_normal_simplex_mono", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].CopyNormalDuplexMono, "copy_normal_duplex_mono", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].CopyNormalSimplexColor, "copy_normal_simplex_color", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].CopyNormalDuplexColor, "copy_normal_duplex_color", ref bComma);

                            sTemp += AnalyseValue(auditInfo[iLoop].CopyLargeSimplexMono, "copy_large_simplex_mono", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].CopyLargeDuplexMono, "copy_large_duplex_mono", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].CopyLargeSimplexColor, "copy_large_simplex_color", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].CopyLargeDuplexColor, "copy_large_duplex_color", ref bComma);

                            sTemp += AnalyseValue(auditInfo[iLoop].Canon101, "canon_101", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].Canon102, "canon_102", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].Canon103, "canon_103", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].Canon104, "canon_104", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].Canon106, "canon_106", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].Canon108, "canon_108", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].Canon109, "canon_109", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].Canon112, "canon_112", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].Canon113, "canon_113", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].Canon114, "canon_114", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].Canon122, "canon_122", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].Canon123, "canon_123", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].Canon124, "canon_124", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].Canon125, "canon_125", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].Canon405, "canon_405", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].Canon409, "canon_409", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].Canon501, "canon_501", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].Canon915, "canon_915", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].Canon916, "canon_916", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].Canon964, "canon_964", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].Canon965, "canon_965", ref bComma);

                            sTemp += AnalyseValue(auditInfo[iLoop].KyoceraLevel1, "kyocera_level1", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].KyoceraLevel2, "kyocera_level2", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].KyoceraLevel3, "kyocera_level3", ref bComma);

                            sTemp += AnalyseValue(auditInfo[iLoop].RicohDevMono, "ricoh_dev_mono", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].RicohDevColor, "ricoh_dev_color", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].RicohColor1, "ricoh_color1", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].RicohColor2, "ricoh_color2", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].RicohColor3, "ricoh_color3", ref bComma);

                            sTemp += AnalyseValue(auditInfo[iLoop].XeroxLevel1, "xerox_level1", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].XeroxLevel2, "xerox_level2", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].XeroxLevel3, "xerox_level3", ref bComma);

                            sTemp += AnalyseValue(auditInfo[iLoop].HPPrintAccent, "hp_print_accent", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].HPCopyAccent, "hp_copy_accent", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].HPFaxAccent, "hp_fax_accent", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].HPPrintOffice, "hp_print_office", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].HPCopyOffice, "hp_copy_office", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].HPFaxOffice, "hp_fax_office", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].HPPrintProfessional, "hp_print_professional", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].HPCopyProfessional, "hp_copy_professional", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].HPFaxProfessional, "hp_fax_professional", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].HPEngineCycle, "hp_engine_cycle", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].HPColorCycle, "hp_color_cycle", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].HPMonoCycle, "hp_mono_cycle", ref bComma);

                            sTemp += AnalyseValue(auditInfo[iLoop].LexmarkBusiness, "lexmark_business", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].LexmarkGraphics, "lexmark_graphics", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].LexmarkHighlight, "lexmark_highlight", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].LexmarkClicsMono, "lexmark_clics_mono", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].LexmarkClicsColor, "lexmark_clics_color", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].LexmarkClicsTotal, "lexmark_clics_total", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].LexmarkClicsScan, "lexmark_clics_scan", ref bComma);

                            // The eco counter text is written only when it is longer than one
                            // character; a single-character value is dropped.
                            if (!string.IsNullOrEmpty(auditInfo[iLoop].EcoCounter))
                            {
                                if (auditInfo[iLoop].EcoCounter.Length > 1)
                                {
                                    sTemp += AnalyseValue(auditInfo[iLoop].EcoCounter, "km_eco", ref bComma);
                                }
                            }

                            // Written directly, not through AnalyseValue. Numbers use culture
                            // 1033, so a fractional value comes out with a point, 12.5 rather than
                            // 12,5, which keeps it a valid JSON number.
                            if (bPlt)
                            {
                                if (bComma)
                                {
                                    sTemp += ", ";
                                }

                                sTemp += "\"plotter_meter\": " + string.Format("{{\"square_meter\": {0}, \"square_feet\": {1}, \"last_check\": \"{2}\"}}", auditInfo[iLoop].PlotterSquareMeter.value.ToString(new CultureInfo(1033)), auditInfo[iLoop].PlotterSquareFeet.value.ToString(new CultureInfo(1033)), auditInfo[iLoop].LastCheck.ToString("yyyy-MM-ddTHH:mm:ss"));
                            }

                            sTemp += AnalyseValue(auditInfo[iLoop].KonicaTotalPrintDuotone, "konica_total_print_duotone", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].KonicaTotalCopyDuotone, "konica_total_copy_duotone", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].KonicaTotalDuotone, "konica_total_duotone", ref bComma);

                            sTemp += AnalyseValue(auditInfo[iLoop].EpsonLargeCountMethod, "epson_large_count_method", ref bComma);

                            sTemp += "}";
                        }

                        if (typeScan == Task.SuppliesScan || typeScan == Task.FullScan)
                        {
                            // Supplies object; bComma restarts as it does for meters.
                            sTemp += ", \"supplies\": {";
                            bComma = false;

                            sTemp += AnalyseValue(auditInfo[iLoop].Black, "black", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].Cyan, "cyan", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].Magenta, "magenta", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].Yellow, "yellow", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].QuantityBlack, "quantity_black", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].QuantityCyan, "quantity_cyan", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].QuantityMagenta, "quantity_magenta", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].QuantityYellow, "quantity_yellow", ref bComma);

                            // XmlSupplies is inserted raw as the member's value, so it must
                            // already be valid JSON; strings of one character or less are left
                            // out.
                            if (!string.IsNullOrEmpty(auditInfo[iLoop].XmlSupplies))
                            {
                                if (auditInfo[iLoop].XmlSupplies.Length > 1)
                                {
                                    if (bComma)
                                    {
                                        sTemp += ", ";
                                    }

                                    sTemp += "\"HP\": " + auditInfo[iLoop].XmlSupplies;
                                }
                            }

                            if (bPlt)
                            {
                                if (bComma)
                                {
                                    sTemp += ", ";
                                }

                                // The plotter ink and cartridge members are written raw, with a
                                // comma in front only when another supplies member came first.
                                sTemp += "\"plotter_ink_usage\": " + string.Format("{{\"total_ink_usage\": {0}, \"last_check\": \"{1}\"}}", auditInfo[iLoop].PlotterInkConsumtion, auditInfo[iLoop].LastCheck.ToString("yyyy-MM-ddTHH:mm:ss"));
                                sTemp += ", \"plotter_number_cartridge\": " + auditInfo[iLoop].PlotterNumberCartridge?.ToString();
                            }

                            sTemp += "}";
                        }

                        if (typeScan == Task.PartsScan || typeScan == Task.FullScan)
                        {
                            // Parts object; bComma restarts as it does for the other nested
                            // objects.
                            sTemp += ", \"parts\": {";
                            bComma = false;

                            sTemp += AnalyseValue(auditInfo[iLoop].PartMaintenance, "maintenance_kit", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PartTransferKit, "transfer_kit", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PartFuserKit, "fuser_kit", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PartDrumBlack, "drum_black", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PartDrumCyan, "drum_cyan", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PartDrumMagenta, "drum_magenta", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PartDrumYellow, "drum_yellow", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PartDevBlack, "dev_black", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PartDevCyan, "dev_cyan", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PartDevMagenta, "dev_magenta", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PartDevYellow, "dev_yellow", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PartWastBlack, "waste_black", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PartWastCyan, "waste_cyan", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PartWastMagenta, "waste_magenta", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PartWastYellow, "waste_yellow", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PartStapleUnit, "staple_unit", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PartOzoneFilter, "ozone_filter", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PartPaperDust, "paper_dust", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PartTransfertBelt, "transfert_belt", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PartTransfertRoller, "transfert_roller", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PartGroupLaser, "group_laser", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].PartCleaningUnit, "cleaning_unit", ref bComma);

                            // XmlParts goes through the string overload, so here the text is
                            // quoted and escaped, unlike XmlSupplies above.
                            sTemp += AnalyseValue(auditInfo[iLoop].XmlParts, "parts_details", ref bComma);

                            sTemp += "}";
                        }

                        if (typeScan == Task.StatusScan || typeScan == Task.FullScan)
                        {
                            // Alerts object holding the front panel text and the alert text.
                            sTemp += ", \"alerts\": {";
                            bComma = false;

                            sTemp += AnalyseValue(auditInfo[iLoop].FrontPanel, "front_panel", ref bComma);
                            sTemp += AnalyseValue(auditInfo[iLoop].Alert, "alert", ref bComma);

                            sTemp += "}";
                        }

                        // Closes the device object opened at the start of this branch.
                        sTemp += "}";
                        sData += sTemp;
                    }
                    else
                    {
                        // The plotter texts for the pipe row stay empty unless the device is a
                        // plotter. Each is built in its own try, so a failure empties only that
                        // column.
                        string sPlotterMeter = string.Empty;
                        string sPlotterInk = string.Empty;
                        string sPlotterCartridge = string.Empty;

                        if (bPlt)
                        {
                            try
                            {
                                // Same member text as the JSON plotter_meter, kept whole as one
                                // column value.
                                sPlotterMeter = string.Format("{{\"square_meter\": {0}, \"square_feet\": {1}, \"last_check\": \"{2}\"}}", auditInfo[iLoop].PlotterSquareMeter.value.ToString(new CultureInfo(1033)), auditInfo[iLoop].PlotterSquareFeet.value.ToString(new CultureInfo(1033)), auditInfo[iLoop].LastCheck.ToString("yyyy-MM-ddTHH:mm:ss"));
                            }
                            catch { }

                            try
                            {
                                sPlotterInk = string.Format("{{\"total_ink_usage\": {0}, \"last_check\": \"{1}\"}}", auditInfo[iLoop].PlotterInkConsumtion.value, auditInfo[iLoop].LastCheck.ToString("yyyy-MM-ddTHH:mm:ss"));
                            }
                            catch { }

                            try
                            {
                                // The fixed timestamp literal inside the cartridge text is
                                // replaced by the device's LastCheck.
                                sPlotterCartridge = auditInfo[iLoop].PlotterNumberCartridge.value.Replace("1900-01-01T00:00:00", auditInfo[iLoop].LastCheck.ToString("yyyy-MM-ddTHH:mm:ss"));
                            }
                            catch { }
                        }

                        // Common columns
                        sTemp = agentID + "|" + auditInfo[iLoop].LastCheck.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "|" + auditInfo[iLoop].Ip
                            + "|" + auditInfo[iLoop].PrinterManufacturer.value + "|" + auditInfo[iLoop].PrinterModel.value + "|" + auditInfo[iLoop].PrinterSerialNumber.value
                            + "|" + auditInfo[iLoop].MacAddress.value + "|" + auditInfo[iLoop].PrinterName.value + "|" + auditInfo[iLoop].InstallDate.value
                            + "|" + auditInfo[iLoop].PrinterModelNumber.value + "|" + auditInfo[iLoop].FirmwareVersion.value
                            + "|" + auditInfo[iLoop].PrinterLocation.value.Replace("|", "-") + "|" + auditInfo[iLoop].PrinterContact.value.Replace("|", "-")
                            + "|" + auditInfo[iLoop].LaserSupport.value + "|" + auditInfo[iLoop].DuplexSupport.value + "|" + auditInfo[iLoop].LargeSupport.value
                            + "|" + auditInfo[iLoop].PrinterSettings + "|" + auditInfo[iLoop].EngineCount.ToString() + "|";

                        // Consumable values, in the same order as the consumable column names
                        // above.
                        if (typeScan == Task.ConsumableScan || typeScan == Task.FullScan)
                        {
                            sTemp += auditInfo[iLoop].ColorSupport.value + "|" + auditInfo[iLoop].DeviceType.value
                                + "|" + auditInfo[iLoop].TotalMono.ToString() + "|" + auditInfo[iLoop].TotalColor.ToString()
                                + "|" + auditInfo[iLoop].TotalPrint.ToString() + "|" + auditInfo[iLoop].TotalCopy.ToString()
                                + "|" + auditInfo[iLoop].TotalSimplex.ToString() + "|" + auditInfo[iLoop].TotalDuplex.ToString()
                                + "|" + auditInfo[iLoop].TotalNormal.ToString() + "|" + auditInfo[iLoop].TotalLarge.ToString()
                                + "|" + auditInfo[iLoop].TotalPrintMono.ToString() + "|" + auditInfo[iLoop].TotalPrintColor.ToString()
                                + "|" + auditInfo[iLoop].TotalCopyMono.ToString() + "|" + auditInfo[iLoop].TotalCopyColor.ToString()
                                + "|" + auditInfo[iLoop].TotalOtherMono.ToString() + "|" + auditInfo[iLoop].TotalOtherColor.ToString()
                                + "|" + auditInfo[iLoop].TotalFax.value.ToString() + "|" + auditInfo[iLoop].TotalScan.value.ToString()
                                + "|" + auditInfo[iLoop].NormalMono.ToString() + "|" + auditInfo[iLoop].NormalColor.ToString()
                                + "|" + auditInfo[iLoop].NormalPrint.ToString() + "|" + auditInfo[iLoop].NormalCopy.ToString()
                                + "|" + auditInfo[iLoop].LargeMono.ToString() + "|" + auditInfo[iLoop].LargeColor.ToString()
                                + "|" + auditInfo[iLoop].LargePrint.ToString() + "|" + auditInfo[iLoop].LargeCopy.ToString()
                                + "|" + auditInfo[iLoop].SimplexMono.ToString() + "|" + auditInfo[iLoop].SimplexColor.ToString()
                                + "|" + auditInfo[iLoop].SimplexPrint.ToString() + "|" + auditInfo[iLoop].SimplexCopy.ToString()
                                + "|" + auditInfo[iLoop].SimplexNormal.ToString() + "|" + auditInfo[iLoop].SimplexLarge.ToString()
                                + "|" + auditInfo[iLoop].DuplexMono.ToString() + "|" + auditInfo[iLoop].DuplexColor.ToString()
                                + "|" + auditInfo[iLoop].DuplexPrint.ToString() + "|" + auditInfo[iLoop].DuplexCopy.ToString()
                                + "|" + auditInfo[iLoop].DuplexNormal.ToString() + "|" + auditInfo[iLoop].DuplexLarge.ToString()
                                + "|" + auditInfo[iLoop].SimplexMonoNormal.ToString() + "|" + auditInfo[iLoop].SimplexMonoLarge.ToString()
                                + "|" + auditInfo[iLoop].SimplexColorNormal.ToString() + "|" + auditInfo[iLoop].SimplexColorLarge.ToString()
                                + "|" + auditInfo[iLoop].DuplexMonoNormal.ToString() + "|" + auditInfo[iLoop].DuplexMonoLarge.ToString()
                                + "|" + auditInfo[iLoop].DuplexColorNormal.ToString() + "|" + auditInfo[iLoop].DuplexColorLarge.ToString()
                                + "|" + auditInfo[iLoop].PrintMonoNormal.ToString() + "|" + auditInfo[iLoop].PrintMonoLarge.ToString()
                                + "|" + auditInfo[iLoop].PrintColorNormal.ToString() + "|" + auditInfo[iLoop].PrintColorLarge.ToString()
                                + "|" + auditInfo[iLoop].PrintSimplexMono.ToString() + "|" + auditInfo[iLoop].PrintSimplexColor.ToString()
                                + "|" + auditInfo[iLoop].PrintSimplexNormal.ToString() + "|" + auditInfo[iLoop].PrintSimplexLarge.ToString()
                                + "|" + auditInfo[iLoop].PrintDuplexMono.ToString() + "|" + auditInfo[iLoop].PrintDuplexColor.ToString()
                                + "|" + auditInfo[iLoop].PrintDuplexNormal.ToString() + "|" + auditInfo[iLoop].PrintDuplexLarge.ToString()
                                + "|" + auditInfo[iLoop].CopyMonoNormal.ToString() + "|" + auditInfo[iLoop].CopyMonoLarge.ToString()
                                + "|" + auditInfo[iLoop].CopyColorNormal.ToString() + "|" + auditInfo[iLoop].CopyColorLarge.ToString()
                                + "|" + auditInfo[iLoop].CopySimplexMono.ToString() + "|" + auditInfo[iLoop].CopySimplexColor.ToString()
                                + "|" + auditInfo[iLoop].CopySimplexNormal.ToString() + "|" + auditInfo[iLoop].CopySimplexLarge.ToString()
                                + "|" + auditInfo[iLoop].CopyDuplexMono.ToString() + "|" + auditInfo[iLoop].CopyDuplexColor.ToString()
                                + "|" + auditInfo[iLoop].CopyDuplexNormal.ToString() + "|" + auditInfo[iLoop].CopyDuplexLarge.ToString()
                                + "|" + auditInfo[iLoop].PrintNormalSimplexMono.ToString() + "|" + auditInfo[iLoop].PrintNormalDuplexMono.ToString()
                                + "|" + auditInfo[iLoop].PrintNormalSimplexColor.ToString() + "|" + auditInfo[iLoop].PrintNormalDuplexColor.ToString()
                                + "|" + auditInfo[iLoop].PrintLargeSimplexMono.ToString() + "|" + auditInfo[iLoop].PrintLargeDuplexMono.ToString()
                                + "|" + auditInfo[iLoop].PrintLargeSimplexColor.ToString() + "|" + auditInfo[iLoop].PrintLargeDuplexColor.ToString()
                                + "|" + auditInfo[iLoop].CopyNormalSimplexMono.ToString() + "|" + auditInfo[iLoop].CopyNormalDuplexMono.ToString()
                                + "|" + auditInfo[iLoop].CopyNormalSimplexColor.ToString() + "|" + auditInfo[iLoop].CopyNormalDuplexColor.ToString()
                                + "|" + auditInfo[iLoop].CopyLargeSimplexMono.ToString() + "|" + auditInfo[iLoop].CopyLargeDuplexMono.ToString()
                                + "|" + auditInfo[iLoop].CopyLargeSimplexColor.ToString() + "|" + auditInfo[iLoop].CopyLargeDuplexColor.ToString()
                                + "|" + auditInfo[iLoop].Canon101.ToString() + "|" + auditInfo[iLoop].Canon102.ToString()
                                + "|" + auditInfo[iLoop].Canon103.ToString() + "|" + auditInfo[iLoop].Canon104.ToString()
                                + "|" + auditInfo[iLoop].Canon106.ToString() + "|" + auditInfo[iLoop].Canon108.ToString()
                                + "|" + auditInfo[iLoop].Canon109.ToString() + "|" + auditInfo[iLoop].Canon112.ToString()
                                + "|" + auditInfo[iLoop].Canon113.ToString() + "|" + auditInfo[iLoop].Canon114.ToString()
                                + "|" + auditInfo[iLoop].Canon122.ToString() + "|" + auditInfo[iLoop].Canon123.ToString()
                                + "|" + auditInfo[iLoop].Canon124.ToString() + "|" + auditInfo[iLoop].Canon125.ToString()
                                + "|" + auditInfo[iLoop].Canon405.ToString() + "|" + auditInfo[iLoop].Canon409.ToString()
                                + "|" + auditInfo[iLoop].Canon501.ToString() + "|" + auditInfo[iLoop].Canon502.ToString()
                                + "|" + auditInfo[iLoop].Canon915.ToString() + "|" + auditInfo[iLoop].Canon916.ToString()
                                + "|" + auditInfo[iLoop].Canon964.ToString() + "|" + auditInfo[iLoop].Canon965.ToString()
                                + "|" + auditInfo[iLoop].KyoceraLevel1.ToString() + "|" + auditInfo[iLoop].KyoceraLevel2.ToString()
                                + "|" + auditInfo[iLoop].KyoceraLevel3.ToString()
                                + "|" + auditInfo[iLoop].RicohDevMono.ToString() + "|" + auditInfo[iLoop].RicohDevColor.ToString()
                                + "|" + auditInfo[iLoop].RicohColor1.ToString() + "|" + auditInfo[iLoop].RicohColor2.ToString()
                                + "|" + auditInfo[iLoop].RicohColor3.ToString()
                                + "|" + auditInfo[iLoop].XeroxLevel1.ToString() + "|" + auditInfo[iLoop].XeroxLevel2.ToString()
                                + "|" + auditInfo[iLoop].XeroxLevel3.ToString()
                                + "|" + auditInfo[iLoop].HPPrintAccent.ToString() + "|" + auditInfo[iLoop].HPCopyAccent.ToString()
                                + "|" + auditInfo[iLoop].HPFaxAccent.ToString() + "|" + auditInfo[iLoop].HPPrintOffice.ToString()
                                + "|" + auditInfo[iLoop].HPCopyOffice.ToString() + "|" + auditInfo[iLoop].HPFaxOffice.ToString()
                                + "|" + auditInfo[iLoop].HPPrintProfessional.ToString() + "|" + auditInfo[iLoop].HPCopyProfessional.ToString()
                                + "|" + auditInfo[iLoop].HPFaxProfessional.ToString() + "|" + auditInfo[iLoop].HPEngineCycle.ToString()
                                + "|" + auditInfo[iLoop].HPColorCycle.ToString() + "|" + auditInfo[iLoop].HPMonoCycle.ToString()
                                + "|" + auditInfo[iLoop].LexmarkBusiness.ToString() + "|" + auditInfo[iLoop].LexmarkGraphics.ToString()
                                + "|" + auditInfo[iLoop].LexmarkHighlight.ToString() + "|" + auditInfo[iLoop].LexmarkClicsMono.ToString()
                                + "|" + auditInfo[iLoop].LexmarkClicsColor.ToString() + "|" + auditInfo[iLoop].LexmarkClicsTotal.ToString()
                                + "|" + auditInfo[iLoop].LexmarkClicsScan.ToString()
                                + "|" + auditInfo[iLoop].Marianne.ToString() + "|" + auditInfo[iLoop].MariannePrint.ToString()
                                + "|" + auditInfo[iLoop].MarianneCopy.ToString()
                                + "|" + auditInfo[iLoop].EcoCounter.ToString() + "|" + sPlotterMeter
                                + "|" + auditInfo[iLoop].KonicaTotalPrintDuotone.ToString() + "|" + auditInfo[iLoop].KonicaTotalCopyDuotone.ToString()
                                + "|" + auditInfo[iLoop].KonicaTotalDuotone.ToString() + "|" + auditInfo[iLoop].EpsonLargeCountMethod.ToString();
                        }

                        if (typeScan == Task.SuppliesScan || typeScan == Task.FullScan)
                        {
                            // Levels outside 0 to 100 become -1 before writing: 120 and -5 give
                            // -1, while 0 and 100 are kept. The change is made on the auditInfo
                            // entries themselves, so it persists after this method.
                            if (auditInfo[iLoop].Black.value < 0 || auditInfo[iLoop].Black.value > 100) auditInfo[iLoop].Black.value = -1;
                            if (auditInfo[iLoop].Cyan.value < 0 || auditInfo[iLoop].Cyan.value > 100) auditInfo[iLoop].Cyan.value = -1;
                            if (auditInfo[iLoop].Magenta.value < 0 || auditInfo[iLoop].Magenta.value > 100) auditInfo[iLoop].Magenta.value = -1;
                            if (auditInfo[iLoop].Yellow.value < 0 || auditInfo[iLoop].Yellow.value > 100) auditInfo[iLoop].Yellow.value = -1;

                            // FullScan needs a separator because the previous section ended
                            // without one.
                            if (typeScan == Task.FullScan)
                                sTemp += "|";

                            // ColorSupport is repeated at the start of the supplies section,
                            // matching the column names.
                            sTemp += auditInfo[iLoop].ColorSupport.value
                                + "|" + auditInfo[iLoop].Black.ToString() + "|" + auditInfo[iLoop].Cyan.ToString()
                                + "|" + auditInfo[iLoop].Magenta.ToString() + "|" + auditInfo[iLoop].Yellow.ToString()
                                + "|" + auditInfo[iLoop].QuantityBlack.ToString() + "|" + auditInfo[iLoop].QuantityCyan.ToString()
                                + "|" + auditInfo[iLoop].QuantityMagenta.ToString() + "|" + auditInfo[iLoop].QuantityYellow.ToString()
                                + "|" + auditInfo[iLoop].XmlSupplies + "|" + sPlotterInk + "|" + sPlotterCartridge;
                        }

                        if (typeScan == Task.PartsScan || typeScan == Task.FullScan)
                        {
                            // Part levels follow the same 0 to 100 rule as the supply levels
                            // above.
                            if (auditInfo[iLoop].PartMaintenance.value < 0 || auditInfo[iLoop].PartMaintenance.value > 100) auditInfo[iLoop].PartMaintenance.value = -1;
                            if (auditInfo[iLoop].PartTransferKit.value < 0 || auditInfo[iLoop].PartTransferKit.value > 100) auditInfo[iLoop].PartTransferKit.value = -1;
                            if (auditInfo[iLoop].PartFuserKit.value < 0 || auditInfo[iLoop].PartFuserKit.value > 100) auditInfo[iLoop].PartFuserKit.value = -1;
                            if (auditInfo[iLoop].PartDrumBlack.value < 0 || auditInfo[iLoop].PartDrumBlack.value > 100) auditInfo[iLoop].PartDrumBlack.value = -1;
                            if (auditInfo[iLoop].PartDrumCyan.value < 0 || auditInfo[iLoop].PartDrumCyan.value > 100) auditInfo[iLoop].PartDrumCyan.value = -1;
                            if (auditInfo[iLoop].PartDrumMagenta.value < 0 || auditInfo[iLoop].PartDrumMagenta.value > 100) auditInfo[iLoop].PartDrumMagenta.value = -1;
                            if (auditInfo[iLoop].PartDrumYellow.value < 0 || auditInfo[iLoop].PartDrumYellow.value > 100) auditInfo[iLoop].PartDrumYellow.value = -1;
                            if (auditInfo[iLoop].PartDevBlack.value < 0 || auditInfo[iLoop].PartDevBlack.value > 100) auditInfo[iLoop].PartDevBlack.value = -1;
                            if (auditInfo[iLoop].PartDevCyan.value < 0 || auditInfo[iLoop].PartDevCyan.value > 100) auditInfo[iLoop].PartDevCyan.value = -1;
                            if (auditInfo[iLoop].PartDevMagenta.value < 0 || auditInfo[iLoop].PartDevMagenta.value > 100) auditInfo[iLoop].PartDevMagenta.value = -1;
                            if (auditInfo[iLoop].PartDevYellow.value < 0 || auditInfo[iLoop].PartDevYellow.value > 100) auditInfo[iLoop].PartDevYellow.value = -1;
                            if (auditInfo[iLoop].PartWastBlack.value < 0 || auditInfo[iLoop].PartWastBlack.value > 100) auditInfo[iLoop].PartWastBlack.value = -1;
                            if (auditInfo[iLoop].PartWastCyan.value < 0 || auditInfo[iLoop].PartWastCyan.value > 100) auditInfo[iLoop].PartWastCyan.value = -1;
                            if (auditInfo[iLoop].PartWastMagenta.value < 0 || auditInfo[iLoop].PartWastMagenta.value > 100) auditInfo[iLoop].PartWastMagenta.value = -1;
                            if (auditInfo[iLoop].PartWastYellow.value < 0 || auditInfo[iLoop].PartWastYellow.value > 100) auditInfo[iLoop].PartWastYellow.value = -1;
                            if (auditInfo[iLoop].PartStapleUnit.value < 0 || auditInfo[iLoop].PartStapleUnit.value > 100) auditInfo[iLoop].PartStapleUnit.value = -1;
                            if (auditInfo[iLoop].PartOzoneFilter.value < 0 || auditInfo[iLoop].PartOzoneFilter.value > 100) auditInfo[iLoop].PartOzoneFilter.value = -1;
                            if (auditInfo[iLoop].PartPaperDust.value < 0 || auditInfo[iLoop].PartPaperDust.value > 100) auditInfo[iLoop].PartPaperDust.value = -1;
                            if (auditInfo[iLoop].PartTransfertBelt.value < 0 || auditInfo[iLoop].PartTransfertBelt.value > 100) auditInfo[iLoop].PartTransfertBelt.value = -1;
                            if (auditInfo[iLoop].PartTransfertRoller.value < 0 || auditInfo[iLoop].PartTransfertRoller.value > 100) auditInfo[iLoop].PartTransfertRoller.value = -1;
                            if (auditInfo[iLoop].PartGroupLaser.value < 0 || auditInfo[iLoop].PartGroupLaser.value > 100) auditInfo[iLoop].PartGroupLaser.value = -1;
                            if (auditInfo[iLoop].PartCleaningUnit.value < 0 || auditInfo[iLoop].PartCleaningUnit.value > 100) auditInfo[iLoop].PartCleaningUnit.value = -1;

                            if (typeScan == Task.FullScan)
                                sTemp += "|";

                            sTemp += auditInfo[iLoop].PartMaintenance.ToString() + "|" + auditInfo[iLoop].PartTransferKit.ToString()
                                + "|" + auditInfo[iLoop].PartFuserKit.ToString() + "|" + auditInfo[iLoop].PartDrumBlack.ToString()
                                + "|" + auditInfo[iLoop].PartDrumCyan.ToString() + "|" + auditInfo[iLoop].PartDrumMagenta.ToString()
                                + "|" + auditInfo[iLoop].PartDrumYellow.ToString() + "|" + auditInfo[iLoop].PartDevBlack.ToString()
                                + "|" + auditInfo[iLoop].PartDevCyan.ToString() + "|" + auditInfo[iLoop].PartDevMagenta.ToString()
                                + "|" + auditInfo[iLoop].PartDevYellow.ToString() + "|" + auditInfo[iLoop].PartWastBlack.ToString()
                                + "|" + auditInfo[iLoop].PartWastCyan.ToString() + "|" + auditInfo[iLoop].PartWastMagenta.ToString()
                                + "|" + auditInfo[iLoop].PartWastYellow.ToString() + "|" + auditInfo[iLoop].PartStapleUnit.ToString()
                                + "|" + auditInfo[iLoop].PartOzoneFilter.ToString() + "|" + auditInfo[iLoop].PartPaperDust.ToString()
                                + "|" + auditInfo[iLoop].PartTransfertBelt.ToString() + "|" + auditInfo[iLoop].PartTransfertRoller.ToString()
                                + "|" + auditInfo[iLoop].PartGroupLaser.ToString() + "|" + auditInfo[iLoop].PartCleaningUnit.ToString()
                                + "|" + auditInfo[iLoop].XmlParts;
                        }

                        if (typeScan == Task.StatusScan || typeScan == Task.FullScan)
                        {
                            if (typeScan == Task.FullScan)
                                sTemp += "|";

                            // Pipes inside the front panel and alert texts become '-', which keeps
                            // the column count.
                            sTemp += auditInfo[iLoop].FrontPanel.value.Replace("|", "-") + "|" + auditInfo[iLoop].Alert.value.Replace("|", "-");
                        }

                        // The last two columns take the label printer and alert JSON texts, with
                        // pipes turned into spaces. Both must be non-null: Replace on null throws,
                        // which ends CreateFile and is traced by StartScanRange as a file
                        // generation error.
                        sTemp += "|" + CleanPipeCharactersWithinString(auditInfo[iLoop].JsonLabelPrinter, ' ') + "|" + CleanPipeCharactersWithinString(auditInfo[iLoop].JsonAlerts, ' ');
                        sData += sTemp + "\r\n";
                    }
                }
            }

            if (serverVersion == "3")
            {
                // Closes the devices array and the root object that CreateHeaderJsonText left
                // open.
                sData += "] }";
            }
            else
            {
                // Terminator line that pairs with StartData in the header.
                sData += "EndData\r\n";
            }

            // Generate all files if any data
            QUABERELFunctions.EncryptFile(sData, fileName_Temp, "<file-encryption-key>");

            appTrace.Write(TypeTrace.Info, "Number of devices included in the file: " + iNumberPrinters_Temp.ToString());

            // Path of the encrypted file, which StartScanRange sends and then deletes after a
            // successful transfer. sData goes straight to EncryptFile with this path, and this
            // method writes no plain-text copy.
            return fileName_Temp;
        }

        /// <summary>
        /// Function to clean the data sent to the server with a pipe "|" character in the string
        /// </summary>
        /// <param name="stringToClean"></param>
        /// <returns></returns>
        private string CleanPipeCharactersWithinString(string stringToClean, char replacementCharacter = ' ')
        {
            // Replaces every '|' with the replacement character, a space by default, so embedded
            // text cannot add columns to a pipe row.
            return stringToClean.Replace('|', replacementCharacter);
        }

        /// <summary>
        /// Create CSV Text Header
        /// </summary>
        /// <param name="agentID"></param>
        /// <param name="sPukCode"></param>
        /// <param name="sType"></param>
        /// <param name="iNumberPrinters"></param>
        /// <param name="sLastDate"></param>
        /// <param name="sOperationId"></param>
        /// <param name="sRequester"></param>
        /// <param name="sParameter"></param>
        /// <returns></returns>
        private string CreateHeaderCsvText(string agentID, string sPukCode, Task sType, int iNumberPrinters, string sLastDate, string sOperationId, string sRequester, params string[] sParameter)
        {
            string sData = string.Empty;

            // Produces "Key [value]" lines ending in CRLF, in this order: AgentVersion, AgentID,
            // PUK, Type, one Parameter line per non-empty element, Operation, Requester, Date,
            // TimeZone, Devices and StartData. Type is the enum name, for example "Type
            // [StatusScan]", the line DetectScanType looks for.
            sData = "AgentVersion [" + versionProgram + "]" + "\r\n";
            sData += "AgentID [" + agentID + "]" + "\r\n";
            sData += "PUK [" + sPukCode + "]" + "\r\n";
            sData += "Type [" + sType.ToString() + "]" + "\r\n";

            for (int i = 0; i < sParameter.Length; i++)
            {
                if (sParameter[i] != "")
                    sData += "Parameter [" + sParameter[i] + "]" + "\r\n";
            }

            if (sOperationId != "")
                sData += "Operation [" + sOperationId + "]" + "\r\n";

            if (sRequester != "")
                sData += "Requester [" + sRequester + "]" + "\r\n";

            sData += "Date [" + sLastDate + "]" + "\r\n";

            try
            {
                // Formatted with culture 1033; if GetTimeZone throws, the TimeZone line is left
                // out and the rest of the header is kept.
                sData += "TimeZone [" + QUABERELFunctions.GetTimeZone().ToString(new CultureInfo(1033)) + "]" + "\r\n";
            }
            catch { }

            // Devices holds the count passed by CreateFile.
            sData += "Devices [" + iNumberPrinters.ToString() + "]" + "\r\n";
            sData += "StartData" + "\r\n";

            return sData;
        }

        /// <summary>
        /// Create Json Text Header
        /// </summary>
        /// <param name="agentID"></param>
        /// <param name="sPukCode"></param>
        /// <param name="sType"></param>
        /// <param name="iNumberPrinters"></param>
        /// <param name="sLastDate"></param>
        /// <param name="sOperationId"></param>
        /// <param name="sRequester"></param>
        /// <param name="sParameter"></param>
        /// <returns></returns>
        private string CreateHeaderJsonText(string agentID, string sPukCode, Task sType, int iNumberPrinters, string sLastDate, string sOperationId, string sRequester, params string[] sParameter)
        {
            string sData = string.Empty;

            // Opens the root object and leaves it open: every member ends with ", ", and the last
            // one opens the devices array, which CreateFile closes with "] }".
            sData = "{";
            sData += "\"agent_version\": \"" + versionProgram + "\", ";
            sData += "\"agent_ID\": \"" + agentID + "\", ";
            sData += "\"agent_puk\": \"" + sPukCode + "\", ";
            sData += "\"type_scan\": \"" + sType.ToString() + "\", ";

            for (int i = 0; i < sParameter.Length; i++)
            {
                if (sParameter[i] != "")
                {
                    // Keys are numbered by array position, so a single non-empty parameter gives
                    // "parameter0", while an empty first element followed by a value gives only
                    // "parameter1".
                    sData += "\"parameter" + i + "\": \"" + sParameter[i] + "\", ";
                }
            }

            if (sOperationId != "")
            {
                sData += "\"operation\": \"" + sOperationId + "\", ";
            }

            if (sRequester != "")
            {
                sData += "\"requester\": \"" + sRequester + "\", ";
            }

            sData += "\"date_scan\": \"" + sLastDate + "\", ";
            // number_devices is written as a bare number.
            sData += "\"number_devices\": " + iNumberPrinters.ToString() + ", ";

            sData += "\"devices\" : [";

            return sData;
        }

        private string GenerateJsonOrigin(Origin info_Origin)
        {
            // Returns the extra member for an origin, with a leading comma so it follows the code
            // member. CALC adds calc, URL and OID add url, PJL and SYS add info, and any other
            // code adds nothing.
            string jsonDefinition = "";

            if (info_Origin.code == OriginCode.CALC)
            {
                jsonDefinition = ", \"calc\": \"" + info_Origin.calc + "\"";
            }

            if (info_Origin.code == OriginCode.URL)
            {
                jsonDefinition = ", \"url\": \"" + info_Origin.url + "\"";
            }

            if (info_Origin.code == OriginCode.PJL)
            {
                jsonDefinition = ", \"info\": \"" + info_Origin.info + "\"";
            }

            if (info_Origin.code == OriginCode.SYS)
            {
                jsonDefinition = ", \"info\": \"" + info_Origin.info + "\"";
            }

            if (info_Origin.code == OriginCode.OID)
            {
                jsonDefinition = ", \"url\": \"" + info_Origin.url + "\"";
            }

            return jsonDefinition;
        }

        private string GenerateJsonEntry(Info_String info_String)
        {
            // Builds a value-and-origin object for a string field. Double quotes in the value are
            // replaced by spaces, whereas AnalyseValue escapes them.
            string jsonDefinition = "";

            jsonDefinition += "{ \"value\": \"" + info_String.value.Replace('\"', ' ') + "\", ";
            jsonDefinition += "\"origin\": { \"code\": \"" + info_String.origin.code.ToString() + "\"";
            jsonDefinition += GenerateJsonOrigin(info_String.origin);
            jsonDefinition += "} }";

            return jsonDefinition;
        }

        private string AnalyseValue(int Value, string Entry, ref bool commaAdded)
        {
            // Returns one member for a plain number, or an empty string for 0 or a negative value.
            // The comma goes before the member only when one was already written, and the flag is
            // then set: values 0 then 7 give "" and then the seven member with no leading comma,
            // after which the flag is true.
            string sTemp = string.Empty;

            if (Value > 0)
            {
                if (commaAdded)
                {
                    sTemp += ",";
                }

                sTemp += "\"" + Entry + "\": ";
                sTemp += "{ \"value\": \"" + Value.ToString() + "\", \"origin\": { \"code\": \"None\" } }";
                commaAdded = true;
            }

            return sTemp;
        }

        private string AnalyseValue(string Value, string Entry, ref bool commaAdded)
        {
            // Same pattern for text: null and empty values write nothing.
            string sTemp = string.Empty;

            if (!string.IsNullOrEmpty(Value))
            {
                if (commaAdded)
                {
                    sTemp += ",";
                }

                sTemp += "\"" + Entry + "\": ";
                // Only double quotes are escaped, with a backslash, so a value such as 5" tray
                // stays inside its JSON string.
                sTemp += "{ \"value\": \"" + Value.Replace("\"", "\\\"") + "\", \"origin\": { \"code\": \"None\" } }";
                commaAdded = true;
            }

            return sTemp;
        }

        private string AnalyseValue(Info_Int info_Int, string Entry, ref bool commaAdded)
        {
            string sTemp = string.Empty;

            // Like the int overload, but the origin code comes from the field and is followed by
            // the extra member from GenerateJsonOrigin.
            if (info_Int.value > 0)
            {
                if (commaAdded)
                {
                    sTemp += ",";
                }

                sTemp += "\"" + Entry + "\": ";
                sTemp += "{ \"value\": \"" + info_Int.value.ToString() + "\", ";
                sTemp += "\"origin\": { \"code\": \"" + info_Int.origin.code.ToString() + "\"";
                sTemp += GenerateJsonOrigin(info_Int.origin);
                sTemp += "} }";
                commaAdded = true;
            }

            return sTemp;
        }

        private string AnalyseValue(Info_String info_String, string Entry, ref bool commaAdded)
        {
            string sTemp = string.Empty;

            // Text field with origin: null or empty values are skipped, and double quotes are
            // escaped as in the plain string overload.
            if (!string.IsNullOrEmpty(info_String.value))
            {
                if (commaAdded)
                {
                    sTemp += ",";
                }

                sTemp += "\"" + Entry + "\": ";
                sTemp += "{ \"value\": \"" + info_String.value.Replace("\"", "\\\"") + "\", ";
                sTemp += "\"origin\": { \"code\": \"" + info_String.origin.code.ToString() + "\"";
                sTemp += GenerateJsonOrigin(info_String.origin);
                sTemp += "} }";
                commaAdded = true;
            }

            return sTemp;
        }

        /// <summary>
        /// Start mibwalk
        /// </summary>
        public void StartMibwalk()
        {
            // Dumps one device's tree to a file. It looks up the saved address named by
            // sParameter1 and writes a plain-text header plus one line per binding to a .uncrypted
            // file. It then encrypts that text to a file with the agent extension, sends it,
            // archives the sent file and deletes the plain one. The names end in -1, the type
            // swept by SendAllOtherFiles with typeFile 1.
            string sIpToBeAnalysed = "";
            string sFileName = "";
            string sFileNameEncrypt = "";
            TextWriter writer = null;

            // Get data from file configuration
            QUABERELConfAgent appConf = new QUABERELConfAgent(appTrace);
            appConf.GetServer();
            string _sLocalId = appConf.AgentId;
            string _sPukCode = appConf.AgentPukCode;
            bool bRegistered = appConf.AgentIsRegistered;

            // This guard checks only the agent id and the registration; the server name is not
            // checked here.
            if (string.IsNullOrEmpty(_sLocalId) || !bRegistered)
            {
                appTrace.Write(TypeTrace.Error, "Agent is not registered");
                return;
            }

            UdpTarget target = null;

            try
            {
                // Generate file
                sFileName = sPathAbsolute + @"\" + _sLocalId + "-" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture) + "-1" + ".agent.uncrypted";
                // The two names come from separate DateTime.Now reads, so they can differ by one
                // second; each path is kept in its own variable, so the difference has no effect.
                sFileNameEncrypt = sPathAbsolute + @"\" + _sLocalId + "-" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture) + "-1" + ".agent.quaberel";
                appTrace.Write(TypeTrace.Info, "Generate mibwalk file: " + sFileNameEncrypt);

                // Get IP
                sIpToBeAnalysed = sParameter1;
                var quaberelConfIPs = new QUABERELConfIPs(appTrace);
                SeldaTiaIP currentIp = quaberelConfIPs.GetUniqueIP(sIpToBeAnalysed);

                // Only an address saved by a discovery can be walked. Returning here inside the
                // try still runs the finally, with nothing to close, and skips the encrypt and
                // send step.
                if (string.IsNullOrEmpty(currentIp.ip))
                {
                    appTrace.Write(TypeTrace.Warning, "IP address has not been found in CollectionIp");
                    return;
                }

                // Numbers the written binding lines from 1.
                int counter = 1; // for traces numbering

                // Create file
                writer = new StreamWriter(sFileName, false);

                // Add INFO
                writer.WriteLine("AgentVersion [" + versionProgram + "]");
                writer.WriteLine("AgentID [" + _sLocalId + "]");
                writer.WriteLine("PUK [" + _sPukCode + "]");
                writer.WriteLine("Type [" + task.ToString() + "]");

                // Header lines match CreateHeaderCsvText, except that only sParameter1 is written
                // and Devices is fixed at 1.
                if (sParameter1 != "")
                    writer.WriteLine("Parameter [" + sParameter1 + "]");

                if (sOperationId != "")
                    writer.WriteLine("Operation [" + sOperationId + "]");

                if (sRequester != "")
                    writer.WriteLine("Requester [" + sRequester + "]");

                writer.WriteLine("Date [" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "]");

                try
                {
                    writer.WriteLine("TimeZone [" + QUABERELFunctions.GetTimeZone().ToString(new CultureInfo(1033)) + "]");
                }
                catch { }

                writer.WriteLine("Devices [1]");
                writer.WriteLine("StartData");

                // Snmp configuration
                SnmpParameters _SnmpParameters = new SnmpParameters();
                // The saved timeout and retries are used as they are, with no discovery override.
                _SnmpParameters.timeout = currentIp.timeout;
                _SnmpParameters.retries = currentIp.retries;

                // Same version and credential mapping as in RunFullScan, taken from the saved row.
                switch (currentIp.version)
                {
                    case 3:
                        _SnmpParameters.snmpVersion = SnmpVersion.Ver3;
                        _SnmpParameters.community = string.Empty;

                        switch (currentIp.quaberelSnmpSecurity.authentication)
                        {
                            case "MD5":
                                _SnmpParameters.authentication = AuthenticationDigests.MD5;
                                break;
                            case "SHA1":
                                _SnmpParameters.authentication = AuthenticationDigests.SHA1;
                                break;
                            case "SHA256":
                                _SnmpParameters.authentication = AuthenticationDigests.SHA256;
                                break;
                            case "SHA512":
                                _SnmpParameters.authentication = AuthenticationDigests.SHA512;
                                break;
                            default:
                                _SnmpParameters.authentication = AuthenticationDigests.None;
                                break;
                        }

                        if (_SnmpParameters.authentication != AuthenticationDigests.None)
                        {
                            _SnmpParameters.password1 = currentIp.quaberelSnmpSecurity.password1;
                        }

                        switch (currentIp.quaberelSnmpSecurity.protocol)
                        {
                            case "AES128":
                                _SnmpParameters.protocol = PrivacyProtocols.AES128;
                                break;
                            case "AES192":
                                _SnmpParameters.protocol = PrivacyProtocols.AES192;
                                break;
                            case "AES256":
                                _SnmpParameters.protocol = PrivacyProtocols.AES256;
                                break;
                            case "DES":
                                _SnmpParameters.protocol = PrivacyProtocols.DES;
                                break;
                            case "TripleDES":
                                _SnmpParameters.protocol = PrivacyProtocols.TripleDES;
                                break;
                            default:
                                _SnmpParameters.protocol = PrivacyProtocols.None;
                                break;
                        }

                        if (_SnmpParameters.protocol != PrivacyProtocols.None)
                        {
                            _SnmpParameters.password2 = currentIp.quaberelSnmpSecurity.password2;
                        }

                        _SnmpParameters.username = currentIp.quaberelSnmpSecurity.username;
                        _SnmpParameters.contextname = currentIp.quaberelSnmpSecurity.contextname;
                        break;

                    case 2:
                        _SnmpParameters.snmpVersion = SnmpVersion.Ver2;
                        _SnmpParameters.community = currentIp.community;
                        break;

                    default:
                        _SnmpParameters.snmpVersion = SnmpVersion.Ver1;
                        _SnmpParameters.community = currentIp.community;
                        break;
                }

                api.printerip = sIpToBeAnalysed;
                // The task sent to the api is FullScan whatever the task field holds; the task
                // field still names the header Type and the archive folder.
                api.task = Task.FullScan;
                api.G_bAccountPartsAnalyse = true;
                api.ApplyParameters(_SnmpParameters);

                // Target
                IpAddress ipAdd = new IpAddress(sIpToBeAnalysed);
                // Port 161 is fixed, and timeout and retries are read back from the api after
                // ApplyParameters.
                target = new UdpTarget((System.Net.IPAddress)ipAdd, 161, api.GetSnmpTimeout(), api.GetSnmpRetries());

                // Root Oid
                Oid oidInitial = new Oid("1.3.6.1");
                // oidWalk is the cursor that each response moves forward; working on a clone keeps
                // oidInitial unchanged for the IsRootOf test that ends the walk.
                Oid oidWalk = (Oid)oidInitial.Clone();

                // Here is where the snmp request is formed. We make a veriable pair object, using the 
                // walk Oid.
                Pdu pdu = null;

                // Version 1 asks for one next binding per request. Versions 2 and 3 send GetBulk
                // with no non-repeaters and up to 5 repetitions, so one response can carry up to
                // five bindings.
                if (_SnmpParameters.snmpVersion == SnmpVersion.Ver1)
                {
                    pdu = new Pdu(PduType.GetNext);
                }

                if (_SnmpParameters.snmpVersion == SnmpVersion.Ver2)
                {
                    // Bulk SnmpV2
                    pdu = new Pdu(PduType.GetBulk);
                    pdu.NonRepeaters = 0;
                    pdu.MaxRepetitions = 5;
                }

                if (_SnmpParameters.snmpVersion == SnmpVersion.Ver3)
                {
                    // Hybrid Snmp V1 V3
                    pdu = new Pdu(PduType.Get);
                    pdu.VbList.Clear();
                    pdu.VbList.Add("1.3.6.1.2.1.1.1.0");

                    pdu = new Pdu(PduType.GetBulk);
                    pdu.NonRepeaters = 0;
                    pdu.MaxRepetitions = 5;
                }

                while (oidWalk != null) 
                {
                    // Request ID must be incremented
                    if (pdu.RequestId != 0)
                    {
                        // Once the PDU carries a non-zero request id, the id is raised by one
                        // before each request.
                        pdu.RequestId += 1;
                    }

                    // Each request carries one binding, the cursor, so the agent answers with what
                    // follows it.
                    pdu.VbList.Clear();
                    pdu.VbList.Add(oidWalk);
                    
                    // Send
                    SnmpPacket response = api.Request(target, pdu);
                    
                    // Jump over an interface entry which does not answer
                    if (response == null)
                    {
                        // A missing response at this one fixed identifier moves the cursor to the
                        // fixed identifier below and retries. A missing response anywhere else
                        // falls to the last else branch of the loop.
                        if (oidWalk.ToString() == "1.3.6.1.2.1.2.2.1.21.2")
                        {
                            oidWalk = new Oid("1.3.6.1.2.1.2.4.1.0");
                            continue;
                        }
                    }
                    
                    // A snmp error occured
                    if (response != null)
                    {
                        // Any non-zero error status ends the walk.
                        if (response.Pdu.ErrorStatus != 0)
                        {
                            oidWalk = null;
                        }
                        else
                        {
                            // Walk the variable bindings
                            foreach (Vb v in response.Pdu.VbList)
                            {
                                // Check that retrieved Oid is "child" of the root Oid
                                if (oidInitial.IsRootOf(v.Oid))
                                {
                                    // An end marker in the first binding of the response writes
                                    // End and ends the walk.
                                    if (((response.Pdu.VbList[0].Value).GetType() == typeof(NoSuchInstance)) || ((response.Pdu.VbList[0].Value).GetType() == typeof(NoSuchObject)) || ((response.Pdu.VbList[0].Value).GetType() == typeof(EndOfMibView)))
                                    {
                                        oidWalk = null;
                                        writer.WriteLine("End");
                                        break;
                                    }

                                    if (v.Value != null)
                                    {
                                        if (v.Value.Type == AsnType.OCTETSTRING)
                                        {
                                            // Test if it is a string or a date depending its length and structure
                                            string sString = v.Value.ToString();
                                            // An 11-character octet string with spaces at
                                            // positions 2, 5 and 8 has the shape of four
                                            // space-separated hex byte pairs. It is also written
                                            // as converted by the hex-to-float method at the end
                                            // of the class, so "41 20 00 00" is written with (10)
                                            // at the end.
                                            if (sString.Length == 11 && sString[2] == ' ' && sString[5] == ' ' && sString[8] == ' ')
                                            {
                                                writer.WriteLine(counter.ToString() + ": {0}|{1}|{2} ({3}): {4} : ({5})",
                                                    v.Oid.ToString(),
                                                    v.Value.Type,
                                                    ((OctetString)v.Value).ToHexStringNoSep(),
                                                    SnmpConstants.GetTypeName(v.Value.Type),
                                                    sString,
                                                    ConvertHexaToDecimalForHp(sString));
                                            }
                                            else
                                            {
                                                // Other octet strings are written through
                                                // TryToConvertHexToString.
                                                string convertHexToString = Quaberel.DataCollectionIntelligence.Manufacturers.Functions.TryToConvertHexToString(sString);

                                                writer.WriteLine(counter.ToString() + ": {0}|{1}|{2} ({3}): {4}",
                                                    v.Oid.ToString(),
                                                    v.Value.Type,
                                                    ((OctetString)v.Value).ToHexStringNoSep(),
                                                    SnmpConstants.GetTypeName(v.Value.Type),
                                                    convertHexToString);
                                            }
                                        }
                                        else if (v.Value.Type == AsnType.APPLICATION)
                                        {
                                            // APPLICATION values are written with their hex form,
                                            // type number, type name and text.
                                            writer.WriteLine(counter.ToString() + ": {0}|{1}|{2} ({3}): {4}",
                                                v.Oid.ToString(),
                                                v.Value.Type,
                                                ((OctetString)v.Value).ToHexStringNoSep(),
                                                SnmpConstants.GetTypeName(v.Value.Type),
                                                v.Value.ToString());
                                        }
                                        else
                                        {
                                            // Other types are written as identifier, type name and
                                            // value.
                                            writer.WriteLine(counter.ToString() + ": {0} ({1}): {2}",
                                                v.Oid.ToString(),
                                                SnmpConstants.GetTypeName(v.Value.Type),
                                                v.Value.ToString());
                                        }
                                    }
                                    else
                                        writer.WriteLine(counter.ToString() + ": {0} ({1}): null",
                                            v.Oid.ToString(),
                                            SnmpConstants.GetTypeName(v.Value.Type));

                                    // Increment
                                    counter++;

                                    // Get the next Oid
                                    oidWalk = v.Oid;

                                    // When the walk reaches one of these exact identifiers, the
                                    // cursor jumps to a fixed later identifier, so the part in
                                    // between is never requested; each of the following checks
                                    // works the same way. v.Oid is changed only to set the cursor.
                                    if (v.Oid.ToString() == "1.3.6.1.4.1.1347.40.10.2.1.0" || v.Oid.ToString() == "1.3.6.1.4.1.1347.40.34.1.1.1.1")
                                    {
                                        v.Oid = new Oid("1.3.6.1.4.1.1347.42.2.1");
                                        oidWalk = v.Oid;
                                    }

                                    if (v.Oid.ToString() == "1.3.6.1.4.1.1347.42.23.1.3.0")
                                    {
                                        v.Oid = new Oid("1.3.6.1.4.1.1347.43.5.1.1.1.1");
                                        oidWalk = v.Oid;
                                    }

                                    if (v.Oid.ToString() == "1.3.6.1.4.1.1347.43.20.1.1.4.1.2")
                                    {
                                        v.Oid = new Oid("1.3.6.1.4.1.1347.43.20.1.1.4.1.3");
                                        oidWalk = v.Oid;
                                    }

                                    if (v.Oid.ToString() == "1.3.6.1.4.1.1347.43.20.1.1.5.1.2")
                                    {
                                        v.Oid = new Oid("1.3.6.1.4.1.1347.43.20.1.1.5.1.3");
                                        oidWalk = v.Oid;
                                    }

                                    if (v.Oid.ToString() == "1.3.6.1.4.1.1347.47.1.1.1.4.1")
                                    {
                                        v.Oid = new Oid("1.3.6.1.4.1.1347.47.1.1.1.6.1");
                                        oidWalk = v.Oid;
                                    }

                                    if (v.Oid.ToString() == "1.3.6.1.4.1.236.11.5.1.1.6.14.0")
                                    {
                                        v.Oid = new Oid("1.3.6.1.4.1.236.11.5.1.2");
                                        oidWalk = v.Oid;
                                    }

                                    if (v.Oid.ToString() == "1.3.6.1.4.1.1129.2.3.50.1.3.21.3.1.2.1.1")
                                    {
                                        v.Oid = new Oid("1.3.6.1.4.1.1129.2.3.50.1.3.21.5");
                                        oidWalk = v.Oid;
                                    }
                                }
                                else
                                {
                                    // We found oid that is not a "child' of the root, so stop the walk
                                    oidWalk = null;
                                }

                                // Flushed after every binding, so lines reach the file as the walk
                                // goes on.
                                writer.Flush();
                            }
                        }
                    }
                    else
                    {
                        // Drop last Oid number and take next value
                        int lastIndexOf = oidWalk.ToString().LastIndexOf('.');
                        // Missing response: the cursor moves past the branch that did not answer.
                        // The last arc is dropped, the new last arc is raised by one, and ".0" is
                        // appended, so a cursor 1.3.6.1.9.4.7 becomes 1.3.6.1.9.4, then
                        // 1.3.6.1.9.5, then 1.3.6.1.9.5.0.
                        oidWalk = new Oid(oidWalk.ToString().Substring(0, lastIndexOf));

                        // Add plus one and 0
                        lastIndexOf = oidWalk.ToString().LastIndexOf('.');
                        int lastValue = Convert.ToInt32(oidWalk.ToString().Substring(lastIndexOf + 1)) + 1;
                        oidWalk = new Oid(oidWalk.ToString().Substring(0, lastIndexOf + 1) + lastValue.ToString()) + ".0";
                    }
                }
            }
            catch (Exception e)
            {
                // The exception text is written into the file itself, so the sent file shows where
                // the walk stopped; the finally then adds EndData.
                if (writer != null)
                    writer.WriteLine(e.Message);
            }
            finally
            {
                // Close UDP
                if (target != null)
                    target.Close();

                // Close file
                if (writer != null)
                {
                    // EndData is written on every path that opened the writer, including after an
                    // exception.
                    writer.WriteLine("EndData");
                    writer.Flush();
                    writer.Close();
                }
            }

            // Encrypt and send file
            try
            {
                // Reads back the plain file; if it was never created, the exception is traced
                // below and nothing is sent.
                string sDataFile = System.IO.File.ReadAllText(sFileName);
                QUABERELFunctions.EncryptFile(sDataFile, sFileNameEncrypt, "<file-encryption-key>");

                // Send file
                QUABERELSend kpaxsendfile = new QUABERELSend(sFileNameEncrypt, task, appTrace);
                // A failed transfer skips the archive step, but the plain file is still deleted
                // below, leaving the encrypted file in the folder for a later type 1 sweep.
                bool bSendFile = kpaxsendfile.Start();

                // Test if transfert is ok
                if (bSendFile)
                {
                    appTrace.Write(TypeTrace.Info, "Return transfert [True]");

                    // Move file to archives
                    if (File.Exists(sFileNameEncrypt))
                    {
                        System.IO.FileInfo fi = new System.IO.FileInfo(sFileNameEncrypt);
                        // Archives under Archives\<task name>\ with the same file name. MoveTo
                        // throws when that folder is missing; the catch below then traces it, the
                        // plain file is not deleted, and the encrypted file stays in the assembly
                        // folder for a later type 1 sweep.
                        fi.MoveTo(sPathAbsolute + @"\Archives\" + task.ToString() + @"\" + fi.Name);

                        // Delete file if it exist
                        File.Delete(sFileNameEncrypt);

                        appTrace.Write(TypeTrace.Info, "Move file to archives [" + sPathAbsolute + @"\Archives\" + task.ToString() + @"\" + fi.Name + "]");
                    }
                }

                // Delete temporary file
                if (File.Exists(sFileName))
                    File.Delete(sFileName);
            }
            catch (Exception er)
            {
                appTrace.Write(TypeTrace.Exception, "Impossible to send mibwalk file to the server: " + er.Message);
            }
        }

        /// <summary>
        /// Start LogFile
        /// </summary>
        public void StartLogFile()
        {
            // Packs recent trace logs into one file: a plain header, then the content of every
            // matching log file, each preceded by a File: line, then EndData. The text is
            // encrypted, sent and archived, and the plain file deleted, as in StartMibwalk. The
            // names end in -2, the type swept by SendAllOtherFiles with typeFile 2.
            string sFileName = "";
            string sFileNameEncrypt = "";
            TextWriter writer = null;

            // Get data from file configuration
            QUABERELConfAgent appConf = new QUABERELConfAgent(appTrace);
            appConf.GetServer();
            string _sLocalId = appConf.AgentId;
            string _sPukCode = appConf.AgentPukCode;
            bool bRegistered = appConf.AgentIsRegistered;

            if (string.IsNullOrEmpty(_sLocalId) || !bRegistered)
            {
                appTrace.Write(TypeTrace.Error, "Agent is not registered");
                return;
            }

            try
            {
                // Generate file
                sFileName = sPathAbsolute + @"\" + _sLocalId + "-" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture) + "-2" + ".agent.uncrypted";
                sFileNameEncrypt = sPathAbsolute + @"\" + _sLocalId + "-" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture) + "-2" + ".agent.quaberel";
                appTrace.Write(TypeTrace.Info, "Generate 'LogFile' file: " + sFileNameEncrypt);

                // Create file
                writer = new StreamWriter(sFileName, false);

                // Add INFO
                writer.WriteLine("AgentVersion [" + versionProgram + "]");
                writer.WriteLine("AgentID [" + _sLocalId + "]");
                writer.WriteLine("PUK [" + _sPukCode + "]");
                writer.WriteLine("Type [" + task.ToString() + "]");

                if (sParameter1 != "")
                    writer.WriteLine("Parameter [" + sParameter1 + "]");

                if (sOperationId != "")
                    writer.WriteLine("Operation [" + sOperationId + "]");

                if (sRequester != "")
                    writer.WriteLine("Requester [" + sRequester + "]");

                writer.WriteLine("Date [" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "]");

                try
                {
                    writer.WriteLine("TimeZone [" + QUABERELFunctions.GetTimeZone().ToString(new CultureInfo(1033)) + "]");
                }
                catch { }

                // Unlike the data and mibwalk headers, this header has no Devices line.
                writer.WriteLine("StartData");

                // Add the trace files of the last days
                DateTime datefrom = DateTime.Now.Date;
                // The loop runs while the date is after today minus 3, so it covers today and the
                // two days before: three days.
                DateTime dateto = datefrom.AddDays(-3);

                while (datefrom.CompareTo(dateto) > 0)
                {
                    string strDate = datefrom.ToString("yyyy-MM-dd");

                    // Log files named *-yyyy-MM-dd.log in the Traces folder; a missing folder
                    // throws, and the catch writes the error into the file before EndData.
                    string[] filePaths = Directory.GetFiles(sPathLogFiles, "*-" + strDate + ".log");

                    foreach (string currentFile in filePaths)
                    {
                        writer.WriteLine("File:" + currentFile);

                        // Opened with FileShare.ReadWrite so that a log still open for writing by
                        // the trace can be read.
                        StreamReader sr = new StreamReader(File.Open(currentFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                        string fileContent = sr.ReadToEnd();
                        sr.Close();
                        sr.Dispose();

                        // The content is copied as it is, between the File: marker lines.
                        writer.WriteLine(fileContent);
                    }

                    // Steps back one day per pass.
                    datefrom = datefrom.AddDays(-1);
                }
            }
            catch (Exception er)
            {
                // The exception text is written into the file, and the finally still ends it with
                // EndData.
                if (writer != null)
                    writer.WriteLine("Exception LogFile {0}", er.Message);
            }
            finally
            {
                if (writer != null)
                {
                    writer.WriteLine("EndData");
                    writer.Close();
                }
            }

            // Encrypt and send file
            try
            {
                string sDataFile = System.IO.File.ReadAllText(sFileName);
                QUABERELFunctions.EncryptFile(sDataFile, sFileNameEncrypt, "<file-encryption-key>");

                // Send file
                QUABERELSend kpaxsendfile = new QUABERELSend(sFileNameEncrypt, task, appTrace);
                // Same send, archive and clean-up steps as StartMibwalk, with the same outcome on
                // a failed transfer or a missing archive folder.
                bool bSendFile = kpaxsendfile.Start();

                // Test if transfert is ok
                if (bSendFile)
                {
                    appTrace.Write(TypeTrace.Info, "Return transfert [True]");

                    // Move file to archives
                    if (File.Exists(sFileNameEncrypt))
                    {
                        System.IO.FileInfo fi = new System.IO.FileInfo(sFileNameEncrypt);
                        fi.MoveTo(sPathAbsolute + @"\Archives\" + task.ToString() + @"\" + fi.Name);

                        // Delete file if it exist
                        File.Delete(sFileNameEncrypt);

                        appTrace.Write(TypeTrace.Info, "Move file to archives [" + sPathAbsolute + @"\Archives\" + task.ToString() + @"\" + fi.Name + "]");
                    }
                }

                // Delete temporary file
                if (File.Exists(sFileName))
                    File.Delete(sFileName);
            }
            catch (Exception er)
            {
                appTrace.Write(TypeTrace.Exception, "Impossible to send trace file to the server: " + er.Message);
            }
        }

        public void RunSupplyScan(SeldaTiaIP seldaTiaIP, Task task, int i)
        {
            // Re-reads supply data for the entry at index i in auditInfo; i must be a valid index,
            // since the first trace line already uses it. The row gives the SNMP settings, the
            // injected api is reconfigured with them, and a class chosen by the entry's
            // IdentificationFunction fills the entry in place.
            appTrace.Write(TypeTrace.Info, "Rescan device " + i.ToString() + " - " + auditInfo[i].Ip);
            AuditInfo auditinfo = auditInfo[i];

            // Snmp configuration
            SnmpParameters _SnmpParameters = new SnmpParameters();
            _SnmpParameters.timeout = seldaTiaIP.timeout;
            _SnmpParameters.retries = seldaTiaIP.retries;

            // Same version and credential mapping as RunFullScan, without the discovery timeout
            // override.
            switch (seldaTiaIP.version)
            {
                case 3:
                    _SnmpParameters.snmpVersion = SnmpVersion.Ver3;
                    _SnmpParameters.community = string.Empty;

                    switch (seldaTiaIP.quaberelSnmpSecurity.authentication)
                    {
                        case "MD5":
                            _SnmpParameters.authentication = AuthenticationDigests.MD5;
                            break;
                        case "SHA1":
                            _SnmpParameters.authentication = AuthenticationDigests.SHA1;
                            break;
                        case "SHA256":
                            _SnmpParameters.authentication = AuthenticationDigests.SHA256;
                            break;
                        case "SHA512":
                            _SnmpParameters.authentication = AuthenticationDigests.SHA512;
                            break;
                        default:
                            _SnmpParameters.authentication = AuthenticationDigests.None;
                            break;
                    }

                    if (_SnmpParameters.authentication != AuthenticationDigests.None)
                    {
                        _SnmpParameters.password1 = seldaTiaIP.quaberelSnmpSecurity.password1;
                    }

                    switch (seldaTiaIP.quaberelSnmpSecurity.protocol)
                    {
                        case "AES128":
                            _SnmpParameters.protocol = PrivacyProtocols.AES128;
                            break;
                        case "AES192":
                            _SnmpParameters.protocol = PrivacyProtocols.AES192;
                            break;
                        case "AES256":
                            _SnmpParameters.protocol = PrivacyProtocols.AES256;
                            break;
                        case "DES":
                            _SnmpParameters.protocol = PrivacyProtocols.DES;
                            break;
                        case "TripleDES":
                            _SnmpParameters.protocol = PrivacyProtocols.TripleDES;
                            break;
                        default:
                            _SnmpParameters.protocol = PrivacyProtocols.None;
                            break;
                    }

                    if (_SnmpParameters.protocol != PrivacyProtocols.None)
                    {
                        _SnmpParameters.password2 = seldaTiaIP.quaberelSnmpSecurity.password2;
                    }

                    _SnmpParameters.username = seldaTiaIP.quaberelSnmpSecurity.username;
                    _SnmpParameters.contextname = seldaTiaIP.quaberelSnmpSecurity.contextname;
                    break;

                case 2:
                    _SnmpParameters.snmpVersion = SnmpVersion.Ver2;
                    _SnmpParameters.community = seldaTiaIP.community;
                    break;

                default:
                    _SnmpParameters.snmpVersion = SnmpVersion.Ver1;
                    _SnmpParameters.community = seldaTiaIP.community;
                    break;
            }

            api.printerip = seldaTiaIP.ip;
            api.task = task;
            api.G_bAccountPartsAnalyse = true;
            api.ApplyParameters(_SnmpParameters);

            // The identification string is matched exactly and case-sensitively. A few strings
            // share one class, and any unlisted or differently cased string goes to the default
            // class.
            switch (auditinfo.IdentificationFunction)
            {
                case "Brother":
                    Quaberel.DataCollectionIntelligence.Manufacturers.Brother brother = new Quaberel.DataCollectionIntelligence.Manufacturers.Brother();
                    brother.GetSupply(api, auditinfo);
                    // This case also calls a second method of the same class, with 0, after
                    // GetSupply.
                    brother.GetBrother(api, auditinfo, 0);
                    break;

                case "Canon":
                    Quaberel.DataCollectionIntelligence.Manufacturers.Canon canon = new Quaberel.DataCollectionIntelligence.Manufacturers.Canon();
                    canon.GetSupply(api, auditinfo);
                    break;

                case "Dell":
                    Quaberel.DataCollectionIntelligence.Manufacturers.Dell dell = new Quaberel.DataCollectionIntelligence.Manufacturers.Dell();
                    dell.GetSupply(api, auditinfo);
                    break;

                case "Develop":
                    Quaberel.DataCollectionIntelligence.Manufacturers.Develop develop = new Quaberel.DataCollectionIntelligence.Manufacturers.Develop();
                    develop.GetSupply(api, auditinfo);
                    break;

                case "GCC":
                    Quaberel.DataCollectionIntelligence.Manufacturers.Elite elite = new Quaberel.DataCollectionIntelligence.Manufacturers.Elite();
                    elite.GetSupply(api, auditinfo);
                    break;

                case "Epson":
                    Quaberel.DataCollectionIntelligence.Manufacturers.Epson epson = new Quaberel.DataCollectionIntelligence.Manufacturers.Epson();
                    epson.GetSupply(api, auditinfo);
                    break;

                case "Fiery":
                    Quaberel.DataCollectionIntelligence.Manufacturers.Fiery fiery = new Quaberel.DataCollectionIntelligence.Manufacturers.Fiery();
                    fiery.GetSupply(api, auditinfo);
                    break;

                case "HP":
                    Quaberel.DataCollectionIntelligence.Manufacturers.HP hp = new Quaberel.DataCollectionIntelligence.Manufacturers.HP();
                    hp.GetSupply(api, auditinfo);
                    break;

                case "IBM":
                    Quaberel.DataCollectionIntelligence.Manufacturers.IBM ibm = new Quaberel.DataCollectionIntelligence.Manufacturers.IBM();
                    ibm.GetSupply(api, auditinfo);
                    break;

                case "Konica":
                    Quaberel.DataCollectionIntelligence.Manufacturers.Konica konica = new Quaberel.DataCollectionIntelligence.Manufacturers.Konica();
                    konica.GetSupply(api, auditinfo);
                    break;

                case "Kyocera":
                case "Triumph Adler":
                    Quaberel.DataCollectionIntelligence.Manufacturers.Kyocera kyocera = new Quaberel.DataCollectionIntelligence.Manufacturers.Kyocera();
                    kyocera.GetSupply(api, auditinfo);
                    break;

                case "Lexmark":
                    Quaberel.DataCollectionIntelligence.Manufacturers.Lexmark lexmark = new Quaberel.DataCollectionIntelligence.Manufacturers.Lexmark();
                    lexmark.GetSupply(api, auditinfo);
                    break;

                case "Monarch":
                    Quaberel.DataCollectionIntelligence.Manufacturers.Monarch monarch = new Quaberel.DataCollectionIntelligence.Manufacturers.Monarch();
                    monarch.GetSupply(api, auditinfo);
                    break;

                case "Oce":
                    Quaberel.DataCollectionIntelligence.Manufacturers.OCE oce = new Quaberel.DataCollectionIntelligence.Manufacturers.OCE();
                    oce.GetSupply(api, auditinfo);
                    break;

                case "OKI":
                    Quaberel.DataCollectionIntelligence.Manufacturers.OKI oki = new Quaberel.DataCollectionIntelligence.Manufacturers.OKI();
                    oki.GetSupply(api, auditinfo);
                    break;

                case "Olivetti":
                    Quaberel.DataCollectionIntelligence.Manufacturers.Olivetti olivetti = new Quaberel.DataCollectionIntelligence.Manufacturers.Olivetti();
                    olivetti.GetSupply(api, auditinfo);
                    break;

                case "Panasonic":
                    Quaberel.DataCollectionIntelligence.Manufacturers.Panasonic panasonic = new Quaberel.DataCollectionIntelligence.Manufacturers.Panasonic();
                    panasonic.GetSupply(api, auditinfo);
                    break;

                case "Ricoh":
                case "Lanier":
                    Quaberel.DataCollectionIntelligence.Manufacturers.Ricoh ricoh = new Quaberel.DataCollectionIntelligence.Manufacturers.Ricoh();
                    ricoh.GetSupply(api, auditinfo);
                    break;

                case "Riso":
                    Quaberel.DataCollectionIntelligence.Manufacturers.Riso riso = new Quaberel.DataCollectionIntelligence.Manufacturers.Riso();
                    riso.GetSupply(api, auditinfo);
                    break;

                case "Samsung":
                    Quaberel.DataCollectionIntelligence.Manufacturers.Samsung samsung = new Quaberel.DataCollectionIntelligence.Manufacturers.Samsung();
                    samsung.GetSupply(api, auditinfo);
                    break;

                case "Sharp":
                    Quaberel.DataCollectionIntelligence.Manufacturers.Sharp sharp = new Quaberel.DataCollectionIntelligence.Manufacturers.Sharp();
                    sharp.GetSupply(api, auditinfo);
                    break;

                case "Toshiba":
                    Quaberel.DataCollectionIntelligence.Manufacturers.Toshiba toshiba = new Quaberel.DataCollectionIntelligence.Manufacturers.Toshiba();
                    toshiba.GetSupply(api, auditinfo);
                    break;

                case "Xerox":
                    Quaberel.DataCollectionIntelligence.Manufacturers.Xerox xerox = new Quaberel.DataCollectionIntelligence.Manufacturers.Xerox();
                    xerox.GetSupply(api, auditinfo);
                    break;

                default:
                    // Default class for any identification string not listed above.
                    Quaberel.DataCollectionIntelligence.Manufacturers.Anyone anyone = new Quaberel.DataCollectionIntelligence.Manufacturers.Anyone();
                    anyone.GetSupply(api, auditinfo);
                    break;
            }

            // A colour level that still equals the entry's defaultValue after the query becomes
            // -1, the same value CreateFile writes for an out-of-range level.
            if (auditinfo.Black.value == auditinfo.defaultValue) auditinfo.Black.value = -1;
            if (auditinfo.Cyan.value == auditinfo.defaultValue) auditinfo.Cyan.value = -1;
            if (auditinfo.Magenta.value == auditinfo.defaultValue) auditinfo.Magenta.value = -1;
            if (auditinfo.Yellow.value == auditinfo.defaultValue) auditinfo.Yellow.value = -1;

            // The row's collectionIndex is copied onto the entry before it is stored back at index
            // i.
            auditinfo.collectionIndex = seldaTiaIP.collectionIndex;
            auditInfo[i] = auditinfo;
        }

        private double ConvertHexaToDecimalForHp(string sColorAccent)
        {
            // Turns four bytes given as text into the float with that bit pattern, rounded to one
            // decimal; any parse failure returns 0.
            double result = 0;

            try
            {
                // Longer than four characters: the text is taken as hex pairs with the spaces
                // removed, so "41 20 00 00" becomes "41200000".
                if (sColorAccent.Length > 4)
                {
                    sColorAccent = sColorAccent.Replace(" ", "");
                }
                else
                {
                    // Up to four characters: each character is taken as one byte. "AB" is padded
                    // with NUL to four characters, converted to "41", "42", "00" and "00", and
                    // joined to "41420000". A character above 0xFF yields more than two digits,
                    // the text no longer fits a uint, and the result is 0.
                    sColorAccent = sColorAccent.PadRight(4, '\0');
                    string val = string.Empty;
                    char[] valchar = sColorAccent.ToCharArray();
                    foreach (var item in valchar)
                    {
                        val = val + String.Format("{0:X}", Convert.ToInt32(item)).PadLeft(2, '0');
                    }

                    sColorAccent = val.PadRight(8, '0');
                }

                // Parse string
                uint num = uint.Parse(sColorAccent, System.Globalization.NumberStyles.AllowHexSpecifier);

                // Convert result to float
                byte[] floatVals = BitConverter.GetBytes(num);
                // GetBytes and ToSingle use the same byte order, so the float has exactly the
                // parsed bit pattern: 0x41200000 gives 10, and 0x41420000 gives 12.125, which
                // rounds to 12.1.
                float f = BitConverter.ToSingle(floatVals, 0);

                // Round to 1 digit
                result = Math.Round(f, 1);
            }
            catch
            {
                result = 0;
            }

            return result;
        }

        private void ClearTotalAudit()
        {
            // Resets the three counters and gives auditInfo a new empty list; the old list is
            // cleared first, so any code still holding it sees it empty. It may only be called
            // while no worker runs, as StartScanRange does before dispatch, since workers add to
            // whatever list the field holds.
            iTotalAudit = 0;
            iDeviceFound = 0;
            iProgress = 0;
            auditInfo.Clear();
            auditInfo = new List<AuditInfo>();
        }
    }
}
