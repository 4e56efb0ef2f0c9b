using System.Collections.Generic;
using System.Net;
using CSnmp;

namespace Quaberel.DataCollectionIntelligence.Snmp
{
    /// <summary>Gets and walks of one device through an api's Request.</summary>
    internal class SnmpReader
    {
        private readonly IApi api;
        private readonly UdpTarget target;

        public SnmpReader(IApi api, UdpTarget target)
        {
            this.api = api;
            this.target = target;
        }

        public static UdpTarget Target(IApi api) => new UdpTarget(IPAddress.Parse(api.printerip), 161, api.GetSnmpTimeout(), api.GetSnmpRetries());

        /// <summary>The value at oid, or null when the device has none or does not answer.</summary>
        public AsnType Get(string oid)
        {
            var pdu = new Pdu(PduType.Get);
            pdu.VbList.Add(oid);
            SnmpPacket answer = api.Request(target, pdu);
            if (answer == null || answer.Pdu.ErrorStatus != 0 || answer.Pdu.VbList.Count == 0)
                return null;
            AsnType value = answer.Pdu.VbList[0].Value;
            return value is Null ? null : value;
        }

        public string GetText(string oid) => Get(oid)?.ToString().Trim() ?? string.Empty;

        /// <summary>The values below root, by GetNext, read as they are asked for.</summary>
        public IEnumerable<Vb> Walk(string root)
        {
            var rootOid = new Oid(root);
            Oid oid = rootOid;
            while (true)
            {
                var pdu = new Pdu(PduType.GetNext);
                pdu.VbList.Add(oid);
                SnmpPacket answer = api.Request(target, pdu);
                if (answer == null || answer.Pdu.ErrorStatus != 0 || answer.Pdu.VbList.Count == 0)
                    yield break;
                Vb vb = answer.Pdu.VbList[0];
                if (!rootOid.IsRootOf(vb.Oid) || vb.Value is Null)
                    yield break;
                yield return vb;
                oid = vb.Oid;
            }
        }

        /// <summary>A walk of a table column, by the last part of each OID.</summary>
        public Dictionary<string, AsnType> Column(string root)
        {
            var column = new Dictionary<string, AsnType>();
            foreach (Vb vb in Walk(root))
            {
                string key = vb.Oid.ToString();
                column[key.Substring(key.LastIndexOf('.') + 1)] = vb.Value;
            }
            return column;
        }
    }
}
