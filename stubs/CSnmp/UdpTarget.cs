// Stand-in for the SNMP client library (namespace CSnmp). This file: sending a request over UDP,
// and SNMP v3 with the user-based security model (RFC 3412, 3414, 3826, 7860).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace CSnmp
{
    public enum AuthenticationDigests
    {
        None,
        MD5,
        SHA1,
        SHA256,
        SHA512
    }

    public enum PrivacyProtocols
    {
        None,
        DES,
        TripleDES,
        AES128,
        AES192,
        AES256
    }

    /// <summary>How a request is sent: the version and community, or the v3 user.</summary>
    public class AgentParameters
    {
        public SnmpVersion Version { get; set; } = SnmpVersion.Ver1;
        public string Community { get; set; } = "public";
        public string UserName { get; set; } = "";
        public string ContextName { get; set; } = "";
        public AuthenticationDigests Authentication { get; set; }
        public string AuthenticationSecret { get; set; } = "";
        public PrivacyProtocols Privacy { get; set; }
        public string PrivacySecret { get; set; } = "";
    }

    /// <summary>One SNMP agent, reached over UDP; timeout in milliseconds for each try.</summary>
    public class UdpTarget
    {
        private static int messageId = new Random().Next(1, 100000);
        private static long salt = new Random().Next();
        private readonly IPEndPoint endPoint;
        private readonly int timeout;
        private readonly int retries;
        private readonly Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        private byte[] engineId;
        private int engineBoots;
        private int engineTime;
        private DateTime engineTimeAt;
        private byte[] authKey;
        private byte[] privKey;

        public UdpTarget(IPAddress address, int port, int timeout, int retries)
        {
            endPoint = new IPEndPoint(address, port);
            this.timeout = Math.Max(timeout, 1);
            this.retries = Math.Max(retries, 0);
            socket.Bind(new IPEndPoint(IPAddress.Any, 0));
        }

        public void Close() => socket.Close();

        /// <summary>Sends the Pdu and returns the answer, or null when nothing answers in time.</summary>
        public SnmpPacket Request(Pdu pdu, AgentParameters parameters)
        {
            pdu.GiveRequestId();
            if (parameters.Version != SnmpVersion.Ver3)
            {
                return Exchange(SnmpPacket.EncodeCommunity(parameters.Version, parameters.Community, pdu), reply =>
                {
                    SnmpPacket packet = SnmpPacket.DecodeCommunity(reply);
                    return packet.Pdu.RequestId == pdu.RequestId ? packet : null;
                });
            }

            if (engineId == null && !Discover(parameters))
                return null;
            for (int attempt = 0; ; attempt++)
            {
                SnmpPacket packet = RequestV3(pdu, parameters, false);
                if (packet == null || packet.Pdu.Type != PduType.Report)
                    return packet;
                string report = packet.Pdu.VbList.Count > 0 ? packet.Pdu.VbList[0].Oid.ToString() : "";
                // usmStatsNotInTimeWindows: the report carried the engine's clock, so try once more.
                if (report != "1.3.6.1.6.3.15.1.1.2.0" || attempt > 0)
                    throw new SnmpException("SNMP v3 report " + report);
            }
        }

        private bool Discover(AgentParameters parameters)
        {
            engineId = new byte[0];
            SnmpPacket report = RequestV3(new Pdu(PduType.Get), parameters, true);
            if (report == null || engineId.Length == 0)
            {
                engineId = null;
                return false;
            }
            HashAlgorithm hash = Hash(parameters.Authentication);
            if (hash != null)
            {
                authKey = Localize(hash, parameters.AuthenticationSecret);
                if (parameters.Privacy != PrivacyProtocols.None)
                    privKey = PrivacyKey(hash, parameters);
            }
            return true;
        }

        private SnmpPacket RequestV3(Pdu pdu, AgentParameters parameters, bool discovery)
        {
            pdu.GiveRequestId();
            bool auth = !discovery && parameters.Authentication != AuthenticationDigests.None;
            bool priv = auth && parameters.Privacy != PrivacyProtocols.None;
            int id = System.Threading.Interlocked.Increment(ref messageId);
            int time = discovery ? 0 : engineTime + (int)(DateTime.UtcNow - engineTimeAt).TotalSeconds;
            int boots = discovery ? 0 : engineBoots;

            byte[] scoped = Ber.Sequence(AsnType.SEQUENCE, Ber.Octets(engineId), Ber.Octets(Encoding.UTF8.GetBytes(parameters.ContextName ?? "")), pdu.Encode());
            byte[] privParams = new byte[0];
            byte[] data = scoped;
            if (priv)
                data = Ber.Octets(Encrypt(parameters.Privacy, scoped, boots, time, out privParams));
            byte[] authParams = new byte[auth ? AuthLength(parameters.Authentication) : 0];
            byte[] secPrefix = Ber.Octets(engineId).Concat(Ber.Integer(boots)).Concat(Ber.Integer(time)).Concat(Ber.Octets(Encoding.UTF8.GetBytes(discovery ? "" : parameters.UserName ?? ""))).ToArray();
            byte[] securityContent = secPrefix.Concat(Ber.Octets(authParams)).Concat(Ber.Octets(privParams)).ToArray();
            byte[] security = Ber.Tlv(AsnType.SEQUENCE, securityContent);
            byte[] header = Ber.Sequence(AsnType.SEQUENCE, Ber.Integer(id), Ber.Integer(65507), Ber.Octets(new[] { (byte)((auth ? 1 : 0) | (priv ? 2 : 0) | 4) }), Ber.Integer(3));
            byte[] message = Ber.Sequence(AsnType.SEQUENCE, Ber.Integer(3), header, Ber.Octets(security), data);
            if (auth)
            {
                // the digest's placeholder: after the security parameters' header, the prefix and its own tag and length
                int offset = IndexOf(message, security) + (security.Length - securityContent.Length) + secPrefix.Length + 2;
                Array.Copy(Sign(parameters.Authentication, message), 0, message, offset, authParams.Length);
            }

            return Exchange(message, reply => DecodeV3(reply, parameters, id));
        }

        /// <summary>Reads the answer to message id; null when it is another, cannot be read or its digest is wrong.</summary>
        private SnmpPacket DecodeV3(byte[] message, AgentParameters parameters, int id)
        {
            try
            {
                var reader = new BerReader(new BerReader(message).Next(AsnType.SEQUENCE));
                if (reader.NextInteger() != 3)
                    return null;
                var header = new BerReader(reader.Next(AsnType.SEQUENCE));
                if (header.NextInteger() != id)
                    return null;
                header.NextInteger();
                byte flags = header.Next(AsnType.OCTETSTRING)[0];
                var security = new BerReader(new BerReader(reader.Next(AsnType.OCTETSTRING)).Next(AsnType.SEQUENCE));
                byte[] replyEngine = security.Next(AsnType.OCTETSTRING);
                int boots = (int)security.NextInteger();
                int time = (int)security.NextInteger();
                security.Next(AsnType.OCTETSTRING);
                byte[] authParams = security.Next(AsnType.OCTETSTRING);
                byte[] privParams = security.Next(AsnType.OCTETSTRING);
                if ((flags & 1) != 0 && authKey != null)
                {
                    byte[] zeroed = (byte[])message.Clone();
                    int offset = IndexOf(zeroed, authParams);
                    Array.Clear(zeroed, offset, authParams.Length);
                    if (!Sign(parameters.Authentication, zeroed).Take(authParams.Length).SequenceEqual(authParams))
                        return null;
                }
                byte[] data = reader.Next(out byte type);
                if (type == AsnType.OCTETSTRING)
                    data = new BerReader(Decrypt(parameters.Privacy, data, boots, time, privParams)).Next(AsnType.SEQUENCE);
                else if (type != AsnType.SEQUENCE)
                    return null;
                var scoped = new BerReader(data);
                scoped.Next(AsnType.OCTETSTRING);
                scoped.Next(AsnType.OCTETSTRING);
                byte[] pdu = scoped.Next(out byte pduType);
                if (engineId.Length == 0 || (PduType)pduType == PduType.Report)
                {
                    if (engineId.Length == 0)
                        engineId = replyEngine;
                    engineBoots = boots;
                    engineTime = time;
                    engineTimeAt = DateTime.UtcNow;
                }
                return new SnmpPacket(SnmpVersion.Ver3, Pdu.Decode(pduType, pdu));
            }
            catch (Exception e) when (!(e is SnmpException))
            {
                return null;
            }
        }

        /// <summary>Sends the message, retried as the target says, until a reply decodes as its answer.</summary>
        private SnmpPacket Exchange(byte[] message, Func<byte[], SnmpPacket> decode)
        {
            byte[] buffer = new byte[65535];
            for (int attempt = 0; attempt <= retries; attempt++)
            {
                socket.SendTo(message, endPoint);
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);
                while (DateTime.UtcNow < deadline)
                {
                    socket.ReceiveTimeout = Math.Max(1, (int)(deadline - DateTime.UtcNow).TotalMilliseconds);
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int size;
                    try
                    {
                        size = socket.ReceiveFrom(buffer, ref from);
                    }
                    catch (SocketException)
                    {
                        break;
                    }
                    SnmpPacket answer = null;
                    try
                    {
                        if (((IPEndPoint)from).Address.Equals(endPoint.Address))
                            answer = decode(buffer.Take(size).ToArray());
                    }
                    catch (Exception e) when (!(e is SnmpException))
                    {
                    }
                    if (answer != null)
                        return answer;
                }
            }
            return null;
        }

        private static HashAlgorithm Hash(AuthenticationDigests digest)
        {
            switch (digest)
            {
                case AuthenticationDigests.MD5: return MD5.Create();
                case AuthenticationDigests.SHA1: return SHA1.Create();
                case AuthenticationDigests.SHA256: return SHA256.Create();
                case AuthenticationDigests.SHA512: return SHA512.Create();
                default: return null;
            }
        }

        /// <summary>HMAC-MD5-96 and HMAC-SHA-96 (RFC 3414), HMAC-SHA-256/512 (RFC 7860).</summary>
        private static int AuthLength(AuthenticationDigests digest) => digest == AuthenticationDigests.SHA256 ? 24 : digest == AuthenticationDigests.SHA512 ? 48 : 12;

        private byte[] Sign(AuthenticationDigests digest, byte[] message)
        {
            HMAC hmac;
            switch (digest)
            {
                case AuthenticationDigests.MD5: hmac = new HMACMD5(authKey); break;
                case AuthenticationDigests.SHA1: hmac = new HMACSHA1(authKey); break;
                case AuthenticationDigests.SHA256: hmac = new HMACSHA256(authKey); break;
                default: hmac = new HMACSHA512(authKey); break;
            }
            return hmac.ComputeHash(message).Take(AuthLength(digest)).ToArray();
        }

        /// <summary>The password to key algorithm of RFC 3414 A.2, then localized to the engine.</summary>
        private byte[] Localize(HashAlgorithm hash, byte[] password)
        {
            byte[] expanded = new byte[1048576];
            for (int i = 0; i < expanded.Length; i++)
                expanded[i] = password[i % password.Length];
            byte[] key = hash.ComputeHash(expanded);
            return hash.ComputeHash(key.Concat(engineId).Concat(key).ToArray());
        }

        private byte[] Localize(HashAlgorithm hash, string password) => Localize(hash, Encoding.UTF8.GetBytes(password ?? ""));

        /// <summary>
        /// The privacy key, extended where the cipher needs more than the digest gives: for AES-192
        /// and AES-256 by appending the hash of the key so far (as net-snmp does), for TripleDES by
        /// localizing the last part again as a password (the 3DES-EDE draft).
        /// </summary>
        private byte[] PrivacyKey(HashAlgorithm hash, AgentParameters parameters)
        {
            int needed = parameters.Privacy == PrivacyProtocols.AES192 ? 24 : parameters.Privacy == PrivacyProtocols.AES256 ? 32 : parameters.Privacy == PrivacyProtocols.TripleDES ? 32 : 16;
            byte[] key = Localize(hash, parameters.PrivacySecret);
            byte[] part = key;
            while (key.Length < needed)
            {
                part = parameters.Privacy == PrivacyProtocols.TripleDES ? Localize(hash, part) : hash.ComputeHash(key);
                key = key.Concat(part).ToArray();
            }
            return key.Take(needed).ToArray();
        }

        private byte[] Encrypt(PrivacyProtocols protocol, byte[] plain, int boots, int time, out byte[] privParams)
        {
            privParams = BitConverter.GetBytes(System.Threading.Interlocked.Increment(ref salt)).Reverse().ToArray();
            if (protocol == PrivacyProtocols.DES || protocol == PrivacyProtocols.TripleDES)
                privParams = Big(boots).Concat(privParams.Skip(4)).ToArray();
            return Crypt(protocol, plain, boots, time, privParams, true);
        }

        private byte[] Decrypt(PrivacyProtocols protocol, byte[] data, int boots, int time, byte[] privParams) => Crypt(protocol, data, boots, time, privParams, false);

        private byte[] Crypt(PrivacyProtocols protocol, byte[] data, int boots, int time, byte[] privParams, bool encrypt)
        {
            if (protocol == PrivacyProtocols.DES || protocol == PrivacyProtocols.TripleDES)
            {
                // CBC; the IV is the pre-IV (the key's last 8 bytes) xor the salt.
                bool des = protocol == PrivacyProtocols.DES;
                SymmetricAlgorithm cipher = des ? (SymmetricAlgorithm)DES.Create() : TripleDES.Create();
                byte[] key = privKey.Take(des ? 8 : 24).ToArray();
                byte[] preIv = privKey.Skip(des ? 8 : 24).Take(8).ToArray();
                cipher.Mode = CipherMode.CBC;
                cipher.Padding = PaddingMode.None;
                byte[] iv = preIv.Select((b, i) => (byte)(b ^ privParams[i])).ToArray();
                if (encrypt && data.Length % 8 != 0)
                    data = data.Concat(new byte[8 - data.Length % 8]).ToArray();
                using (ICryptoTransform transform = encrypt ? CreateTransform(cipher, key, iv, true) : CreateTransform(cipher, key, iv, false))
                    return transform.TransformFinalBlock(data, 0, data.Length - data.Length % 8);
            }

            // AES in CFB-128 (RFC 3826): IV = boots, time, salt; no padding.
            var aes = Aes.Create();
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            aes.Key = privKey;
            byte[] register = Big(boots).Concat(Big(time)).Concat(privParams).ToArray();
            byte[] output = new byte[data.Length];
            using (ICryptoTransform block = aes.CreateEncryptor())
            {
                for (int offset = 0; offset < data.Length; offset += 16)
                {
                    byte[] stream = block.TransformFinalBlock(register, 0, 16);
                    int count = Math.Min(16, data.Length - offset);
                    for (int i = 0; i < count; i++)
                        output[offset + i] = (byte)(data[offset + i] ^ stream[i]);
                    register = (encrypt ? output : data).Skip(offset).Take(16).ToArray();
                    if (register.Length < 16)
                        break;
                }
            }
            return output;
        }

        private static ICryptoTransform CreateTransform(SymmetricAlgorithm cipher, byte[] key, byte[] iv, bool encrypt)
        {
            // Weak-key checks would refuse keys that net-snmp accepts, so the key is set directly.
            cipher.IV = iv;
            try
            {
                cipher.Key = key;
                return encrypt ? cipher.CreateEncryptor() : cipher.CreateDecryptor();
            }
            catch (CryptographicException)
            {
                return encrypt ? cipher.CreateEncryptor(key, iv) : cipher.CreateDecryptor(key, iv);
            }
        }

        private static byte[] Big(int value) => BitConverter.GetBytes(value).Reverse().ToArray();

        private static int IndexOf(byte[] data, byte[] part)
        {
            for (int i = 0; i + part.Length <= data.Length; i++)
            {
                int j = 0;
                while (j < part.Length && data[i + j] == part[j])
                    j++;
                if (j == part.Length)
                    return i;
            }
            return -1;
        }
    }
}
