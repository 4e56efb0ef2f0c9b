using CSnmp;
using Quaberel.DataCollectionIntelligence.Functions;
using Quaberel.DataCollectionIntelligence.Models;

namespace Quaberel.DataCollectionIntelligence.Snmp
{
    /// <summary>Reads one device (printerip) by SNMP with the applied parameters.</summary>
    public interface IApi
    {
        string printerip { get; set; }
        Task task { get; set; }
        bool G_bAccountPartsAnalyse { get; set; }
        int ipIndex { get; set; }
        TTrace TTrace { get; set; }
        bool withTrace { get; set; }

        void ApplyParameters(SnmpParameters snmpParameters);
        AuditInfo GetOid();
        int GetSnmpTimeout();
        int GetSnmpRetries();
        SnmpPacket Request(UdpTarget target, Pdu pdu);
    }
}
