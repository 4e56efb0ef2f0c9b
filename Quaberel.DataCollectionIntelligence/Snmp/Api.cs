using System;
using System.Linq;
using System.Text.RegularExpressions;
using CSnmp;
using Quaberel.DataCollectionIntelligence.Functions;
using Quaberel.DataCollectionIntelligence.Manufacturers;
using Quaberel.DataCollectionIntelligence.Models;

namespace Quaberel.DataCollectionIntelligence.Snmp
{
    /// <summary>Reads one printer through CSnmp with the parameters applied last.</summary>
    public class Api : IApi
    {
        /// <summary>The maker names the handlers are chosen by, as they appear in descriptions.</summary>
        private static readonly string[] Makers = { "Fiery", "Brother", "Canon", "Dell", "Develop", "GCC", "Epson", "HP", "IBM", "Konica", "Kyocera", "Triumph Adler", "Lexmark", "Monarch", "Oce", "OKI", "Olivetti", "Panasonic", "Ricoh", "Lanier", "Riso", "Samsung", "Sharp", "Toshiba", "Xerox" };

        private AgentParameters agentParameters = new AgentParameters();
        private int timeout = 2000;
        private int retries = 1;

        public string printerip { get; set; }
        public Task task { get; set; }
        public bool G_bAccountPartsAnalyse { get; set; }
        public int ipIndex { get; set; }
        public TTrace TTrace { get; set; }
        public bool withTrace { get; set; }

        public void ApplyParameters(SnmpParameters snmpParameters)
        {
            timeout = snmpParameters.timeout;
            retries = snmpParameters.retries;
            agentParameters = new AgentParameters
            {
                Version = snmpParameters.snmpVersion,
                Community = snmpParameters.community ?? string.Empty,
                UserName = snmpParameters.username ?? string.Empty,
                ContextName = snmpParameters.contextname ?? string.Empty,
                Authentication = snmpParameters.authentication,
                AuthenticationSecret = snmpParameters.password1 ?? string.Empty,
                Privacy = snmpParameters.protocol,
                PrivacySecret = snmpParameters.password2 ?? string.Empty
            };
        }

        public int GetSnmpTimeout() => timeout;

        public int GetSnmpRetries() => retries;

        /// <summary>The answer, or null when none came or the device refused the request.</summary>
        public SnmpPacket Request(UdpTarget target, Pdu pdu)
        {
            try
            {
                return target.Request(pdu, agentParameters);
            }
            catch (Exception e)
            {
                Trace("Request " + printerip + ": " + e.Message);
                return null;
            }
        }

        public AuditInfo GetOid()
        {
            var auditInfo = new AuditInfo();
            auditInfo.Ip = printerip;
            auditInfo.LastCheck = DateTime.Now;
            Trace(string.Format("[{0}] GetOid {1} {2} {3}", ipIndex, printerip, agentParameters.Version, task));
            UdpTarget target = SnmpReader.Target(this);
            try
            {
                var reader = new SnmpReader(this, target);
                string description = reader.GetText("1.3.6.1.2.1.1.1.0");
                // A device that does not answer, or has no Printer MIB, is no printer.
                if (description == "" || !reader.Walk("1.3.6.1.2.1.43").Any())
                    return auditInfo;

                Set(auditInfo.PrinterName, reader, "1.3.6.1.2.1.1.5.0");
                Set(auditInfo.PrinterLocation, reader, "1.3.6.1.2.1.1.6.0");
                Set(auditInfo.PrinterContact, reader, "1.3.6.1.2.1.1.4.0");
                Set(auditInfo.PrinterModel, reader, "1.3.6.1.2.1.25.3.2.1.3.1");
                Set(auditInfo.PrinterSerialNumber, reader, "1.3.6.1.2.1.43.5.1.1.17.1");
                Vb mac = reader.Walk("1.3.6.1.2.1.2.2.1.6").FirstOrDefault(vb => vb.Value is OctetString octets && octets.ToArray().Length > 0);
                if (mac != null)
                {
                    auditInfo.MacAddress.value = string.Join(":", ((OctetString)mac.Value).ToArray().Select(b => b.ToString("X2")));
                    auditInfo.MacAddress.origin = Origin.Oid(mac.Oid.ToString());
                }
                if (auditInfo.PrinterModel.value == "")
                    auditInfo.PrinterModel.value = description;
                auditInfo.NetworkSupport.value = "Yes";

                string text = description + " " + auditInfo.PrinterModel.value;
                string maker = Makers.FirstOrDefault(name => Regex.IsMatch(text, @"\b" + name + @"\b", RegexOptions.IgnoreCase));
                auditInfo.IdentificationFunction = maker ?? "Anyone";
                auditInfo.PrinterManufacturer.value = maker ?? description.Split(' ')[0];
                auditInfo.PrinterManufacturer.origin = Origin.Oid("1.3.6.1.2.1.1.1.0");

                bool all = task == Task.FullScan;
                if (all || task == Task.ConsumableScan)
                {
                    AsnType count = reader.Get("1.3.6.1.2.1.43.10.2.1.4.1.1");
                    if (count != null && int.TryParse(count.ToString(), out int pages))
                    {
                        auditInfo.EngineCount = new Info_Int(pages) { origin = Origin.Oid("1.3.6.1.2.1.43.10.2.1.4.1.1") };
                        auditInfo.TotalPrint = new Info_Int(pages) { origin = Origin.Oid("1.3.6.1.2.1.43.10.2.1.4.1.1") };
                    }
                }
                if (all || task == Task.ConsumableScan || task == Task.SuppliesScan || task == Task.PartsScan)
                    Manufacturer.ReadLevels(reader, auditInfo, (all || task == Task.PartsScan) && G_bAccountPartsAnalyse);
                if (all || task == Task.StatusScan)
                {
                    Join(auditInfo.FrontPanel, reader, "1.3.6.1.2.1.43.16.5.1.2");
                    Join(auditInfo.Alert, reader, "1.3.6.1.2.1.43.18.1.1.8");
                }
            }
            finally
            {
                target.Close();
            }
            Trace(string.Format("[{0}] GetOid {1}: [{2}] [{3}]", ipIndex, printerip, auditInfo.PrinterManufacturer.value, auditInfo.PrinterModel.value));
            return auditInfo;
        }

        private static void Set(Info_String info, SnmpReader reader, string oid)
        {
            info.value = reader.GetText(oid);
            info.origin = Origin.Oid(oid);
        }

        private static void Join(Info_String info, SnmpReader reader, string root)
        {
            info.value = string.Join(" / ", reader.Walk(root).Select(vb => vb.Value.ToString().Trim()).Where(line => line != ""));
            info.origin = Origin.Oid(root);
        }

        private void Trace(string text)
        {
            if (withTrace && TTrace != null)
                TTrace.Write(text);
        }
    }
}
