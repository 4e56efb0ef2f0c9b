/*
 * Reads printer supply levels over SNMP into an AuditInfo. ReadLevels walks the Printer MIB supply
 * columns and matches each supply to a colour through the colorant table. For the types it
 * handles, it stores level times 100 over maximum in the field that the type and colour select.
 * GetSupply opens a target, runs ReadLevels for toner and ink only, and closes the target in every
 * case. Brother adds a reader for a vendor block of 7-byte records, and Functions turns hex-shown
 * octet strings back into text when they are printable.
 */
using System;
using System.Collections.Generic;
using CSnmp;
using Quaberel.DataCollectionIntelligence.Models;
using Quaberel.DataCollectionIntelligence.Snmp;

namespace Quaberel.DataCollectionIntelligence.Manufacturers
{
    /// <summary>
    /// What every maker's handler shares: the supply and part levels of the Printer MIB's
    /// prtMarkerSuppliesTable (RFC 3805), in percent of the maximum capacity.
    /// </summary>
    public abstract class Manufacturer
    {
        private const string Supplies = "1.3.6.1.2.1.43.11.1.1.";
        private const string Colorants = "1.3.6.1.2.1.43.12.1.1.4.1";

        /// <summary>Reads the supply levels again into the AuditInfo given.</summary>
        public virtual void GetSupply(IApi api, AuditInfo auditInfo)
        {
            // The target is closed in finally, so it is released even when a read throws.
            UdpTarget target = SnmpReader.Target(api);
            try
            {
                // Passing false leaves drum, developer, waste and kit levels untouched; only toner
                // and ink levels and ColorSupport are rewritten.
                ReadLevels(new SnmpReader(api, target), auditInfo, false);
            }
            finally
            {
                target.Close();
            }
        }

        /// <summary>
        /// Toner and ink levels by colour, ColorSupport, and with parts the drum, developer, waste,
        /// fuser, transfer, cleaning and staple levels. Negative (unknown) levels stay unknown.
        /// </summary>
        internal static void ReadLevels(SnmpReader reader, AuditInfo auditInfo, bool parts)
        {
            // Each supply's type, colorant, maximum and level are looked up by the same key in
            // each of these columns.
            Dictionary<string, AsnType> colorantValues = reader.Column(Colorants);
            Dictionary<string, AsnType> types = reader.Column(Supplies + "5.1");
            Dictionary<string, AsnType> colorants = reader.Column(Supplies + "3.1");
            Dictionary<string, AsnType> maximums = reader.Column(Supplies + "8.1");
            Dictionary<string, AsnType> levels = reader.Column(Supplies + "9.1");
            // More than one colorant entry means a colour device; a single entry or an empty table
            // gives "No".
            auditInfo.ColorSupport.value = colorantValues.Count > 1 ? "Yes" : "No";
            auditInfo.ColorSupport.origin = Origin.Oid(Colorants);

            foreach (var supply in types)
            {
                int max = Number(maximums, supply.Key);
                int level = Number(levels, supply.Key);
                // A non-positive maximum or a negative level is left out, so the field keeps its
                // earlier value. This includes the -1 that Number gives for a missing or
                // non-numeric value.
                if (max <= 0 || level < 0)
                    continue;
                // The long product avoids int overflow for large levels. A level of 1500 out of
                // 6000 gives 25, with any fraction dropped.
                int percent = (int)((long)level * 100 / max);
                // The supply's colorant column holds an index into the colorant table. With no
                // index, or no entry at that index, the supply counts as black.
                colorantValues.TryGetValue(colorants.ContainsKey(supply.Key) ? colorants[supply.Key].ToString() : "", out AsnType colorant);
                string colour = colorant == null ? "black" : colorant.ToString().ToLowerInvariant();
                Info_Int target = null;
                // Types 3, 5, 6 and 21 set the toner or ink level of their colour. The other
                // listed types set part levels only when parts is true, and any other type is
                // ignored.
                switch (Number(types, supply.Key))
                {
                    case 3: case 5: case 6: case 21:
                        // A colour name other than cyan, magenta, yellow or black gives null, so
                        // such a supply is not recorded.
                        target = Colour(colour, auditInfo.Black, auditInfo.Cyan, auditInfo.Magenta, auditInfo.Yellow);
                        break;
                    case 9:
                        target = parts ? Colour(colour, auditInfo.PartDrumBlack, auditInfo.PartDrumCyan, auditInfo.PartDrumMagenta, auditInfo.PartDrumYellow) : null;
                        break;
                    case 10:
                        target = parts ? Colour(colour, auditInfo.PartDevBlack, auditInfo.PartDevCyan, auditInfo.PartDevMagenta, auditInfo.PartDevYellow) : null;
                        break;
                    case 4:
                        target = parts ? Colour(colour, auditInfo.PartWastBlack, auditInfo.PartWastCyan, auditInfo.PartWastMagenta, auditInfo.PartWastYellow) : null;
                        break;
                    case 15:
                        target = parts ? auditInfo.PartFuserKit : null;
                        break;
                    case 20:
                        target = parts ? auditInfo.PartTransferKit : null;
                        break;
                    case 18:
                        target = parts ? auditInfo.PartCleaningUnit : null;
                        break;
                    case 32:
                        target = parts ? auditInfo.PartStapleUnit : null;
                        break;
                }
                if (target != null)
                {
                    // When two supplies lead to the same field, the later one in the column
                    // overwrites the earlier.
                    target.value = percent;
                    // The origin records the formula, using the full OIDs of this supply's level
                    // and maximum.
                    target.origin = new Origin { code = OriginCode.CALC, calc = Supplies + "9.1." + supply.Key + " * 100 / " + Supplies + "8.1." + supply.Key };
                }
            }
        }

        private static Info_Int Colour(string colour, Info_Int black, Info_Int cyan, Info_Int magenta, Info_Int yellow)
        {
            switch (colour)
            {
                case "cyan": return cyan;
                case "magenta": return magenta;
                case "yellow": return yellow;
                case "black": return black;
                default: return null;
            }
        }

        internal static int Number(Dictionary<string, AsnType> column, string key)
        {
            // -1 marks a missing or non-integer value, and each caller here treats it as unknown.
            return column.TryGetValue(key, out AsnType value) && int.TryParse(value.ToString(), out int number) ? number : -1;
        }
    }

    /// <summary>
    /// These makers add nothing, so each uses the shared supply reading unchanged.
    /// </summary>
    public class Anyone : Manufacturer { }
    public class Canon : Manufacturer { }
    public class Dell : Manufacturer { }
    public class Develop : Manufacturer { }
    public class Elite : Manufacturer { }
    public class Epson : Manufacturer { }
    public class Fiery : Manufacturer { }
    public class HP : Manufacturer { }
    public class IBM : Manufacturer { }
    public class Konica : Manufacturer { }
    public class Kyocera : Manufacturer { }
    public class Lexmark : Manufacturer { }
    public class Monarch : Manufacturer { }
    public class OCE : Manufacturer { }
    public class OKI : Manufacturer { }
    public class Olivetti : Manufacturer { }
    public class Panasonic : Manufacturer { }
    public class Ricoh : Manufacturer { }
    public class Riso : Manufacturer { }
    public class Samsung : Manufacturer { }
    public class Sharp : Manufacturer { }
    public class Toshiba : Manufacturer { }
    public class Xerox : Manufacturer { }

    public class Brother : Manufacturer
    {
        private const string Maintenance = "1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.8.0";

        /// <summary>
        /// Brother's maintenance block, read from the record at offset on: records of 7 bytes, a code,
        /// 0x01, 0x04 and a 4-byte big-endian value in hundredths of a percent.
        /// </summary>
        public void GetBrother(IApi api, AuditInfo auditInfo, int offset)
        {
            UdpTarget target = SnmpReader.Target(api);
            try
            {
                // Any answer that is not an octet string leaves the AuditInfo unchanged.
                if (!(new SnmpReader(api, target).Get(Maintenance) is OctetString block))
                    return;
                byte[] data = block.ToArray();
                // Stepping by 7 from offset keeps the records aligned, and a trailing piece
                // shorter than a record is ignored. Records without 0x01 and 0x04 as their second
                // and third bytes are skipped but still counted in the step.
                for (int i = offset; i + 7 <= data.Length; i += 7)
                {
                    if (data[i + 1] != 0x01 || data[i + 2] != 0x04)
                        continue;
                    // Value bytes 00 00 1F 40 make 8000, which gives 80.
                    int value = (data[i + 3] << 24 | data[i + 4] << 16 | data[i + 5] << 8 | data[i + 6]) / 100;
                    // Codes not listed set no field, and a repeated code overwrites the earlier
                    // value.
                    Info_Int level = data[i] == 0x63 ? auditInfo.PartDrumBlack : data[i] == 0x69 ? auditInfo.PartTransfertBelt : data[i] == 0x6A ? auditInfo.PartFuserKit : data[i] == 0x6B ? auditInfo.PartGroupLaser : data[i] == 0x81 ? auditInfo.Black : null;
                    if (level != null)
                    {
                        level.value = value;
                        level.origin = Origin.Oid(Maintenance);
                    }
                }
            }
            finally
            {
                target.Close();
            }
        }
    }

    public static class Functions
    {
        /// <summary>
        /// An octet string shown as spaced hex pairs that is really printable text (a trailing NUL
        /// aside) comes back as that text; anything else comes back unchanged.
        /// </summary>
        public static string TryToConvertHexToString(string value)
        {
            // Only text made wholly of two-digit hex pairs separated by single spaces is tried,
            // such as "41 42 00".
            if (string.IsNullOrEmpty(value) || !System.Text.RegularExpressions.Regex.IsMatch(value, "^[0-9A-Fa-f]{2}( [0-9A-Fa-f]{2})*$"))
                return value;
            var bytes = new List<byte>();
            foreach (string pair in value.Split(' '))
                bytes.Add(Convert.ToByte(pair, 16));
            // One trailing NUL is dropped, so "41 42 00" yields "AB".
            if (bytes[bytes.Count - 1] == 0)
                bytes.RemoveAt(bytes.Count - 1);
            // If nothing is left, as with "00", or any byte lies outside printable ASCII, the
            // original hex text is returned.
            if (bytes.Count == 0 || bytes.Exists(b => b < 0x20 || b > 0x7E))
                return value;
            return System.Text.Encoding.ASCII.GetString(bytes.ToArray());
        }
    }
}
