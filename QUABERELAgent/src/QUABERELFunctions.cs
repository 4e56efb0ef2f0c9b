/*
 * Stateless helpers shared by the agent. They expand an IPv4 range, parse the SNMP security text
 * of a collection or saved device, and resolve a host name. They also encrypt and decrypt a data
 * file, cut a bracketed value out of a line, and read the local UTC offset. Nothing is kept
 * between calls.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using QUABEREL.Config;

namespace QUABEREL
{
    public static class QUABERELFunctions
    {
        /// <summary>Every IPv4 address from the first to the last, both included.</summary>
        public static ArrayList GetIpAdressFromRange(string startIp, string endIp)
        {
            var ips = new ArrayList();
            uint start = ToNumber(startIp);
            uint end = ToNumber(endIp);
            for (ulong ip = start; ip <= end; ip++)
                ips.Add(new IPAddress(BitConverter.GetBytes((uint)ip).Reverse().ToArray()).ToString());
            return ips;
        }

        private static uint ToNumber(string ip)
        {
            return BitConverter.ToUInt32(IPAddress.Parse(ip.Trim()).GetAddressBytes().Reverse().ToArray(), 0);
        }

        /// <summary>A collection's SnmpSecurity, "username=…;authentication=…;password1=…;protocol=…;password2=…;contextname=…".</summary>
        public static QUABERELSnmpSecurity DeserializeSnmpSecurity(string text)
        {
            var security = new QUABERELSnmpSecurity();
            // Null reads as empty. Pairs without '=' and unknown keys are skipped, and keys match
            // without regard to case. A value runs from the first '=' to the next ';'. Keys that
            // are missing leave their fields empty.
            foreach (string pair in (text ?? "").Split(';'))
            {
                int equal = pair.IndexOf('=');
                if (equal < 0)
                    continue;
                string value = pair.Substring(equal + 1).Trim();
                switch (pair.Substring(0, equal).Trim().ToLowerInvariant())
                {
                    case "username": security.username = value; break;
                    case "authentication": security.authentication = value; break;
                    case "password1": security.password1 = value; break;
                    case "protocol": security.protocol = value; break;
                    case "password2": security.password2 = value; break;
                    case "contextname": security.contextname = value; break;
                }
            }
            return security;
        }

        /// <summary>The first IPv4 address of the name, "" when it does not resolve.</summary>
        public static string ResolveHostnameToIp(string hostname)
        {
            try
            {
                // Only IPv4 answers count, so a name that has only IPv6 addresses gives "".
                IPAddress ip = Dns.GetHostAddresses(hostname).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                return ip == null ? string.Empty : ip.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>The data file: a random IV, then the text encrypted with AES-256-CBC under SHA-256(key).</summary>
        public static void EncryptFile(string data, string file, string key)
        {
            using (Aes aes = Aes.Create())
            {
                // SHA-256 of the UTF-8 key text gives the 32-byte AES key, so a key of any length
                // works. DecryptFile must be given the same text.
                aes.Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(key));
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(data);
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                // The 16-byte IV leads the file, which is where DecryptFile reads it back from.
                File.WriteAllBytes(file, aes.IV.Concat(cipher).ToArray());
            }
        }

        public static StreamReader DecryptFile(string file, string key)
        {
            byte[] content = File.ReadAllBytes(file);
            using (Aes aes = Aes.Create())
            {
                aes.Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(key));
                aes.IV = content.Take(16).ToArray();
                // Decryption starts after the first 16 bytes, the IV. The whole plaintext is in
                // memory before the reader is built, so disposing aes here leaves the reader
                // usable.
                byte[] plain = aes.CreateDecryptor().TransformFinalBlock(content, 16, content.Length - 16);
                return new StreamReader(new MemoryStream(plain), Encoding.UTF8);
            }
        }

        /// <summary>"Type [FullScan]" gives "FullScan".</summary>
        public static string ExtractValueFromLine(string line)
        {
            int start = line.IndexOf('[');
            int end = line.LastIndexOf(']');
            // Takes the text from the first '[' to the last ']', so "a [b] [c]" gives "b] [c".
            // Without a '[' followed later by a ']' the result is "".
            return start >= 0 && end > start ? line.Substring(start + 1, end - start - 1) : string.Empty;
        }

        /// <summary>The local offset from UTC, in hours.</summary>
        public static double GetTimeZone()
        {
            // Uses the offset at the present moment, so it follows daylight saving; UTC+05:30
            // gives 5.5.
            return TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalHours;
        }
    }
}
