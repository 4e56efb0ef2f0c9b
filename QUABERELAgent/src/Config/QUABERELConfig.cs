/*
 * Keeps the agent's state in plain key=value files beside the executable and turns them into typed
 * objects. Store does all file access under one lock. It reads lines into an ordered list of pairs
 * and rewrites a whole file on each save; read and write failures are traced and swallowed, so
 * callers get an empty list or an unchanged call result. Each Conf class knows one file's layout:
 * its Get methods rebuild fields from a fresh read, and its Set methods write them back in that
 * layout. The settings file is only read here, and the date file is only written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace QUABEREL.Config
{
    /// <summary>
    /// The agent's files, beside the agent, one "key=value" per line: QUABERELServer.dtb,
    /// QUABERELSettings.dtb (written by a person), QUABERELIp.dtb and QUABERELDate.dtb.
    /// </summary>
    internal static class Store
    {
        /// <summary>
        /// Serialises every read and write of all these files across threads of this process.
        /// </summary>
        private static readonly object fileLock = new object();

        private static string FilePath(string name) => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location).TrimEnd('\\') + @"\" + name;

        public static List<KeyValuePair<string, string>> Read(string name, AppTrace appTrace)
        {
            var values = new List<KeyValuePair<string, string>>();
            try
            {
                lock (fileLock)
                {
                    // A missing file reads as no values, so each Get method falls back to its
                    // defaults.
                    if (!File.Exists(FilePath(name)))
                        return values;
                    foreach (string line in File.ReadAllLines(FilePath(name)))
                    {
                        int equal = line.IndexOf('=');
                        // Lines without '=', lines starting with '=', and lines whose first
                        // non-blank character is '#' are skipped. Keys and values are trimmed.
                        // Splitting at the first '=' lets a value hold more '=' signs, so
                        // "Puk=a=b" gives key Puk and value a=b.
                        if (equal > 0 && !line.TrimStart().StartsWith("#"))
                            values.Add(new KeyValuePair<string, string>(line.Substring(0, equal).Trim(), line.Substring(equal + 1).Trim()));
                    }
                }
            }
            catch (Exception e)
            {
                // Lines are only added after ReadAllLines has read the whole file, so a read error
                // returns an empty list.
                appTrace.Write(TypeTrace.Exception, "Impossible to read " + name + ": " + e.Message);
            }
            return values;
        }

        public static string Value(List<KeyValuePair<string, string>> values, string key, string byDefault = "")
        {
            // Keys match without regard to case, and when a key is repeated the last line wins.
            var found = values.LastOrDefault(v => string.Equals(v.Key, key, StringComparison.OrdinalIgnoreCase));
            // A default pair has a null key, and pairs read from a file never do, so null means
            // the key is absent. A present key with an empty value returns "" rather than the
            // default.
            return found.Key == null ? byDefault : found.Value;
        }

        public static int Number(List<KeyValuePair<string, string>> values, string key, int byDefault)
        {
            // A missing key or a value such as "abc" or "" gives the default, so "SnmpTimeout=abc"
            // reads as 2000 in GetParameter.
            return int.TryParse(Value(values, key), out int number) ? number : byDefault;
        }

        public static void Write(string name, IEnumerable<string> lines, AppTrace appTrace)
        {
            try
            {
                // The file is replaced as a whole, so the lines given must hold every value that
                // is to be kept.
                lock (fileLock)
                    File.WriteAllLines(FilePath(name), lines);
            }
            catch (Exception e)
            {
                appTrace.Write(TypeTrace.Exception, "Impossible to write " + name + ": " + e.Message);
            }
        }
    }

    /// <summary>The server, the agent id it handed back, the PUK and whether the agent is registered.</summary>
    public class QUABERELConfAgent
    {
        private const string FileName = "QUABERELServer.dtb";
        private readonly AppTrace appTrace;
        public string AgentServer = string.Empty;
        public string AgentId = string.Empty;
        public string AgentPukCode = string.Empty;
        public bool AgentIsRegistered;

        public QUABERELConfAgent(AppTrace appTrace)
        {
            this.appTrace = appTrace;
        }

        public void GetServer()
        {
            var values = Store.Read(FileName, appTrace);
            AgentServer = Store.Value(values, "Server");
            AgentId = Store.Value(values, "Id");
            AgentPukCode = Store.Value(values, "Puk");
            // Only the exact text "True" counts as registered, which is what SetServer writes from
            // the bool. A hand-written "true" or "1" reads as not registered.
            AgentIsRegistered = Store.Value(values, "Registered") == bool.TrueString;
        }

        public void SetServer()
        {
            // All four keys are written every time, empty ones included, so the file matches the
            // fields as they stand.
            Store.Write(FileName, new[] { "Server=" + AgentServer, "Id=" + AgentId, "Puk=" + AgentPukCode, "Registered=" + AgentIsRegistered }, appTrace);
        }
    }

    public class QuaberelParameter
    {
        /// <summary>
        /// These defaults are the same ones GetParameter uses for a missing or unreadable key.
        /// </summary>
        public int SnmpTimeout = 2000;
        public int SnmpRetries = 1;
        public string Community = "public";
        /// <summary>How many devices a range scan reads at once.</summary>
        public int RangeConnection = 10;
    }

    /// <summary>ObjectType 0: a range StartIp to EndIp; 1: the IP StartIp; 2: the host name StartIp.</summary>
    public class IPCollection
    {
        public int ObjectType;
        public string StartIp = string.Empty;
        public string EndIp = string.Empty;
        public int SnmpVersion = 1;
        public int SnmpTimeout = 2000;
        public int SnmpRetries = 1;
        public string SnmpCommunity = "public";
        public string SnmpSecurity = string.Empty;
    }

    /// <summary>
    /// QUABERELSettings.dtb: Protocol, SnmpTimeout, SnmpRetries, Community, RangeConnection, and one
    /// line a collection: Collection=ObjectType|StartIp|EndIp|SnmpVersion|SnmpTimeout|SnmpRetries|SnmpCommunity|SnmpSecurity.
    /// </summary>
    public class QUABERELConfSettings
    {
        private const string FileName = "QUABERELSettings.dtb";
        private readonly AppTrace appTrace;
        public QuaberelParameter QuaberelParameter = new QuaberelParameter();
        public List<IPCollection> QUABERELCollection = new List<IPCollection>();

        public QUABERELConfSettings(AppTrace appTrace)
        {
            this.appTrace = appTrace;
        }

        public string GetProtocol()
        {
            // With no Protocol line the result is "0", which AppProtocol.GetProtocolName turns
            // into http.
            return Store.Value(Store.Read(FileName, appTrace), "Protocol", "0");
        }

        public void GetParameter()
        {
            var values = Store.Read(FileName, appTrace);
            // A fresh object replaces the old one, so nothing from an earlier call survives.
            QuaberelParameter = new QuaberelParameter
            {
                SnmpTimeout = Store.Number(values, "SnmpTimeout", 2000),
                SnmpRetries = Store.Number(values, "SnmpRetries", 1),
                Community = Store.Value(values, "Community", "public"),
                RangeConnection = Store.Number(values, "RangeConnection", 10)
            };
        }

        public void GetCollections()
        {
            // The list is rebuilt on each call; lines with other keys in the same file are
            // ignored.
            QUABERELCollection = new List<IPCollection>();
            foreach (var line in Store.Read(FileName, appTrace).Where(v => string.Equals(v.Key, "Collection", StringComparison.OrdinalIgnoreCase)))
            {
                string[] parts = (line.Value + "|||||||").Split('|');
                try
                {
                    QUABERELCollection.Add(new IPCollection
                    {
                        ObjectType = int.Parse(parts[0]),
                        StartIp = parts[1].Trim(),
                        EndIp = parts[2].Trim(),
                        SnmpVersion = int.Parse(parts[3]),
                        SnmpTimeout = int.Parse(parts[4]),
                        SnmpRetries = int.Parse(parts[5]),
                        SnmpCommunity = parts[6],
                        SnmpSecurity = parts[7]
                    });
                }
                catch (FormatException)
                {
                    // Only this collection is lost; the other collections in the file are still
                    // read.
                    appTrace.Write(TypeTrace.Error, "Collection not read: " + line.Value);
                }
            }
        }
    }

    public class QUABERELSnmpSecurity
    {
        public string username = string.Empty;
        public string authentication = string.Empty;
        public string password1 = string.Empty;
        public string protocol = string.Empty;
        public string password2 = string.Empty;
        public string contextname = string.Empty;

        /// <summary>The settings file's form, which QUABERELFunctions.DeserializeSnmpSecurity reads.</summary>
        public override string ToString()
        {
            // SetIps writes this text as the last field of a device line. A value that holds ';'
            // would not read back whole.
            return "username=" + username + ";authentication=" + authentication + ";password1=" + password1 + ";protocol=" + protocol + ";password2=" + password2 + ";contextname=" + contextname;
        }
    }

    /// <summary>A device to read, with the SNMP settings of the collection it came from.</summary>
    public class SeldaTiaIP
    {
        public string ip = string.Empty;
        public int timeout;
        public int retries;
        public int version;
        public string community = string.Empty;
        public int collectionIndex;
        public QUABERELSnmpSecurity quaberelSnmpSecurity;

        public SeldaTiaIP()
        {
            // A new device starts with an empty security object rather than null.
            quaberelSnmpSecurity = new QUABERELSnmpSecurity();
        }
    }

    /// <summary>QUABERELIp.dtb: one line a saved device, Ip=ip|timeout|retries|version|community|collectionIndex|security.</summary>
    public class QUABERELConfIPs
    {
        private const string FileName = "QUABERELIp.dtb";
        private readonly AppTrace appTrace;
        public List<SeldaTiaIP> QuaberelIPs = new List<SeldaTiaIP>();

        public QUABERELConfIPs(AppTrace appTrace)
        {
            this.appTrace = appTrace;
        }

        public void GetIps()
        {
            // Reloading replaces the list, so changes to QuaberelIPs that have not been saved are
            // dropped.
            QuaberelIPs = new List<SeldaTiaIP>();
            foreach (var line in Store.Read(FileName, appTrace))
            {
                // Splitting into at most seven parts keeps the security text whole, including any
                // '|' it holds. Lines with fewer parts are skipped. Keys are not checked, so any
                // key=value line with enough parts counts as a device.
                string[] parts = line.Value.Split(new[] { '|' }, 7);
                if (parts.Length < 7)
                    continue;
                QuaberelIPs.Add(new SeldaTiaIP
                {
                    ip = parts[0],
                    timeout = int.Parse(parts[1]),
                    retries = int.Parse(parts[2]),
                    version = int.Parse(parts[3]),
                    community = parts[4],
                    collectionIndex = int.Parse(parts[5]),
                    quaberelSnmpSecurity = QUABERELFunctions.DeserializeSnmpSecurity(parts[6])
                });
            }
        }

        public void SetIps()
        {
            // string.Join writes each field through ToString, so the security object comes out in
            // the form DeserializeSnmpSecurity reads, in the same field order that GetIps expects.
            Store.Write(FileName, QuaberelIPs.Select(ip => "Ip=" + string.Join("|", ip.ip, ip.timeout, ip.retries, ip.version, ip.community, ip.collectionIndex, ip.quaberelSnmpSecurity)), appTrace);
        }

        /// <summary>The saved device with this IP, or an empty SeldaTiaIP.</summary>
        public SeldaTiaIP GetUniqueIP(string ip)
        {
            // Reads the file again and replaces QuaberelIPs, so the answer reflects the file
            // rather than earlier changes made in memory.
            GetIps();
            // The IP must match exactly as text. A miss gives a device with an empty ip and a zero
            // timeout, not null.
            return QuaberelIPs.FirstOrDefault(saved => saved.ip == ip) ?? new SeldaTiaIP();
        }

        public int GetCollectedIpCount()
        {
            // Counts every key=value line, so a device saved twice counts twice, and lines that
            // GetIps would skip still count.
            return Store.Read(FileName, appTrace).Count;
        }

        public int GetUniqueCollectedIpCount()
        {
            // Counts distinct first fields, which is the IP on lines that GetIps reads.
            return Store.Read(FileName, appTrace).Select(line => line.Value.Split('|')[0]).Distinct().Count();
        }
    }

    /// <summary>QUABERELDate.dtb: the last date of each scan type, by slot (1 discovery, 2 consumable, 3 supplies, 4 parts, 5 status).</summary>
    public class QUABERELConfLastDate
    {
        private const string FileName = "QUABERELDate.dtb";
        private readonly AppTrace appTrace;

        public QUABERELConfLastDate(AppTrace appTrace)
        {
            this.appTrace = appTrace;
        }

        public void SetLastDate(int slot, string date)
        {
            // Drops the slot's old line, keeps the others, adds the new line and sorts the lines
            // as text. Writing slot 3 into a file of "1=a" and "3=b" gives "1=a" followed by
            // "3=<date>".
            var values = Store.Read(FileName, appTrace).Where(v => v.Key != slot.ToString()).Select(v => v.Key + "=" + v.Value).ToList();
            values.Add(slot + "=" + date);
            Store.Write(FileName, values.OrderBy(v => v), appTrace);
        }
    }
}
