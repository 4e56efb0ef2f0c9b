// Stand-in for the SNMP client library (namespace CSnmp). This file: PDUs, variable bindings and
// the v1 / v2c message (RFC 1157, RFC 3416).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CSnmp
{
    public enum SnmpVersion
    {
        Ver1 = 0,
        Ver2 = 1,
        Ver3 = 3
    }

    public enum PduType : byte
    {
        Get = 0xA0,
        GetNext = 0xA1,
        Response = 0xA2,
        Set = 0xA3,
        GetBulk = 0xA5,
        Report = 0xA8
    }

    public class Vb
    {
        public Oid Oid { get; set; }
        public AsnType Value { get; set; }

        public Vb(Oid oid, AsnType value)
        {
            Oid = oid;
            Value = value;
        }
    }

    public class VbCollection : IEnumerable<Vb>
    {
        private readonly List<Vb> items = new List<Vb>();

        public int Count => items.Count;

        public Vb this[int index] => items[index];

        public void Clear() => items.Clear();

        public void Add(string oid) => Add(new Oid(oid));

        public void Add(Oid oid) => items.Add(new Vb(oid, new Null()));

        internal void Add(Vb vb) => items.Add(vb);

        public IEnumerator<Vb> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class Pdu
    {
        private static readonly Random random = new Random();

        public PduType Type { get; set; }
        public int RequestId { get; set; }
        public int ErrorStatus { get; set; }
        public int ErrorIndex { get; set; }
        /// <summary>GetBulk only: they travel in the error status and error index fields.</summary>
        public int NonRepeaters { get; set; }
        public int MaxRepetitions { get; set; }
        public VbCollection VbList { get; } = new VbCollection();

        public Pdu(PduType type)
        {
            Type = type;
        }

        /// <summary>A Pdu sent with RequestId 0 is given one here, and keeps it.</summary>
        internal void GiveRequestId()
        {
            if (RequestId == 0)
                lock (random)
                    RequestId = random.Next(1, int.MaxValue / 2);
        }

        internal byte[] Encode()
        {
            bool bulk = Type == PduType.GetBulk;
            byte[] bindings = Ber.Sequence(AsnType.SEQUENCE, VbList.Select(vb => Ber.Sequence(AsnType.SEQUENCE, vb.Oid.Encode(), vb.Value.Encode())).ToArray());
            return Ber.Sequence((byte)Type, Ber.Integer(RequestId), Ber.Integer(bulk ? NonRepeaters : ErrorStatus), Ber.Integer(bulk ? MaxRepetitions : ErrorIndex), bindings);
        }

        internal static Pdu Decode(byte type, byte[] content)
        {
            var reader = new BerReader(content);
            var pdu = new Pdu((PduType)type);
            pdu.RequestId = (int)reader.NextInteger();
            pdu.ErrorStatus = (int)reader.NextInteger();
            pdu.ErrorIndex = (int)reader.NextInteger();
            var bindings = new BerReader(reader.Next(AsnType.SEQUENCE));
            while (bindings.More)
            {
                var binding = new BerReader(bindings.Next(AsnType.SEQUENCE));
                var oid = new Oid(Ber.ReadOid(binding.Next(AsnType.OBJECTIDENTIFIER)));
                byte[] value = binding.Next(out byte valueType);
                pdu.VbList.Add(new Vb(oid, AsnType.Decode(valueType, value)));
            }
            return pdu;
        }
    }

    /// <summary>An SNMP message: its version and PDU.</summary>
    public class SnmpPacket
    {
        public SnmpVersion Version { get; }
        public Pdu Pdu { get; }

        internal SnmpPacket(SnmpVersion version, Pdu pdu)
        {
            Version = version;
            Pdu = pdu;
        }

        internal static byte[] EncodeCommunity(SnmpVersion version, string community, Pdu pdu)
        {
            return Ber.Sequence(AsnType.SEQUENCE, Ber.Integer((int)version), Ber.Octets(System.Text.Encoding.ASCII.GetBytes(community ?? "")), pdu.Encode());
        }

        internal static SnmpPacket DecodeCommunity(byte[] message)
        {
            var reader = new BerReader(new BerReader(message).Next(AsnType.SEQUENCE));
            var version = (SnmpVersion)reader.NextInteger();
            reader.Next(AsnType.OCTETSTRING);
            byte[] pdu = reader.Next(out byte type);
            return new SnmpPacket(version, Pdu.Decode(type, pdu));
        }
    }

    public class SnmpException : Exception
    {
        public SnmpException(string message) : base(message)
        {
        }
    }
}
