using CSnmp;

namespace Quaberel.DataCollectionIntelligence.Snmp
{
    /// <summary>How to reach one device: timeout in milliseconds, retries, and the SNMP security.</summary>
    public class SnmpParameters
    {
        public int timeout = 2000;
        public int retries = 1;
        public SnmpVersion snmpVersion = SnmpVersion.Ver1;
        public string community = "public";
        public string username = string.Empty;
        public string contextname = string.Empty;
        public AuthenticationDigests authentication = AuthenticationDigests.None;
        public string password1 = string.Empty;
        public PrivacyProtocols protocol = PrivacyProtocols.None;
        public string password2 = string.Empty;
    }
}
