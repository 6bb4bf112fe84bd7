// Stand-in for the SnmpSharpNet library, which no registry here serves: the types snmpcpuget
// uses, with only the members it calls.
using System.Collections.Generic;
using System.Net;

namespace SnmpSharpNet
{
    // The numbers are the version field of the message (RFC 1157, RFC 3416).
    public enum SnmpVersion { Ver1 = 0, Ver2 = 1 }

    // The numbers are the PDU tags.
    public enum PduType { Get = 0xA0, Response = 0xA2, GetBulk = 0xA5 }

    public class OctetString
    {
        private readonly string text;

        public OctetString(string text) { this.text = text; }

        public override string ToString() => text;
    }

    public class AgentParameters
    {
        public AgentParameters(OctetString community) { Community = community; }

        public OctetString Community { get; }
        public SnmpVersion Version { get; set; }
    }

    public class IpAddress
    {
        public IpAddress(string address) { Address = IPAddress.Parse(address); }

        internal IPAddress Address { get; }
    }

    // Oid is the dotted OID; Value is a number for INTEGER, Counter32, Gauge32 and TimeTicks, the
    // dotted OID for an OBJECT IDENTIFIER and the content as text for any other type.
    public class Vb
    {
        public Vb(string oid, object value) { Oid = oid; Value = value; }

        public string Oid { get; }
        public object Value { get; }
    }

    public class VbCollection : List<Vb>
    {
        // A requested OID goes out with a NULL value.
        public void Add(string oid) => Add(new Vb(oid, null));
    }

    public class Pdu
    {
        public Pdu(PduType type) { Type = type; }

        public PduType Type { get; }
        public int ErrorStatus { get; internal set; }
        public int ErrorIndex { get; internal set; }
        public VbCollection VbList { get; } = new VbCollection();
    }

    public abstract class SnmpPacket
    {
        public Pdu Pdu { get; internal set; }
    }

    public class SnmpV1Packet : SnmpPacket { }

    public class SnmpV2Packet : SnmpPacket { }
}
