// A value read from a device, with where it came from.
namespace Quaberel.DataCollectionIntelligence.Models
{
    public enum OriginCode
    {
        None,
        OID,
        CALC,
        URL,
        PJL,
        SYS
    }

    public class Origin
    {
        public OriginCode code = OriginCode.None;
        public string calc = string.Empty;
        public string url = string.Empty;
        public string info = string.Empty;

        /// <summary>A value read at an OID: the OID goes in url.</summary>
        public static Origin Oid(string oid) => new Origin { code = OriginCode.OID, url = oid };
    }

    public class Info_Int
    {
        public int value;
        public Origin origin = new Origin();

        public Info_Int(int value = 0)
        {
            this.value = value;
        }

        public override string ToString() => value.ToString();
    }

    public class Info_String
    {
        public string value = string.Empty;
        public Origin origin = new Origin();

        public override string ToString() => value;
    }

    public class Info_Double
    {
        public double value;
        public Origin origin = new Origin();

        public override string ToString() => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>What a run of the agent does; the scan tasks decide what GetOid reads.</summary>
    public enum Task
    {
        DiscoveryScan,
        ConsumableScan,
        SuppliesScan,
        PartsScan,
        StatusScan,
        FullScan,
        Mibwalk,
        LogFile
    }
}
