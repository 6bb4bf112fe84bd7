// Stand-in for the SnmpSharpNet library, which no registry here serves: an SNMP v1/v2c client
// over UDP that BER-encodes the request and decodes the Response (RFC 1157, RFC 3416, X.690).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SnmpSharpNet
{
    public class UdpTarget
    {
        // A GetBulk asks for this many rows of each requested column.
        private const int MaxRepetitions = 20;

        private readonly IPEndPoint endPoint;
        private readonly int retries;
        private readonly UdpClient client = new UdpClient();

        public UdpTarget(IpAddress address, int port, int timeout, int retries)
        {
            endPoint = new IPEndPoint(address.Address, port);
            this.retries = retries;
            client.Client.ReceiveTimeout = timeout;
        }

        // Sends the request, and again after each timeout up to retries times. Returns the reply
        // with the same request id, or null when none comes.
        public SnmpPacket Request(Pdu pdu, AgentParameters param)
        {
            int requestId = Random.Shared.Next();
            bool bulk = pdu.Type == PduType.GetBulk;
            byte[] request = Tlv(0x30,
                Tlv(0x02, Integer((int)param.Version)),
                Tlv(0x04, Encoding.UTF8.GetBytes(param.Community.ToString())),
                Tlv((int)pdu.Type,
                    Tlv(0x02, Integer(requestId)),
                    Tlv(0x02, Integer(0)), // error-status, or non-repeaters of a GetBulk
                    Tlv(0x02, Integer(bulk ? MaxRepetitions : 0)), // error-index, or max-repetitions
                    Tlv(0x30, pdu.VbList.SelectMany(vb => Tlv(0x30, Oid(vb.Oid), Tlv(0x05))).ToArray())));

            for (int attempt = 0; attempt <= retries; attempt++)
            {
                client.Send(request, request.Length, endPoint);
                try
                {
                    while (true)
                    {
                        IPEndPoint from = null;
                        // message: version, community, PDU; PDU: request-id, error-status,
                        // error-index, varbinds
                        var message = Children(Children(client.Receive(ref from))[0].content);
                        var reply = Children(message[2].content);
                        if (Number(reply[0].content) != requestId)
                        {
                            continue;
                        }
                        SnmpPacket packet = param.Version == SnmpVersion.Ver2 ? new SnmpV2Packet() : new SnmpV1Packet();
                        packet.Pdu = new Pdu((PduType)message[2].tag)
                        {
                            ErrorStatus = (int)Number(reply[1].content),
                            ErrorIndex = (int)Number(reply[2].content),
                        };
                        foreach (var varbind in Children(reply[3].content))
                        {
                            var pair = Children(varbind.content); // name, value
                            packet.Pdu.VbList.Add(new Vb(Oid(pair[0].content), Value(pair[1].tag, pair[1].content)));
                        }
                        return packet;
                    }
                }
                catch (SocketException)
                {
                    // The timeout passed with no reply.
                }
            }
            return null;
        }

        public void Close() => client.Close();

        private static byte[] Tlv(int tag, params byte[][] parts)
        {
            byte[] content = parts.SelectMany(part => part).ToArray();
            var tlv = new List<byte> { (byte)tag };
            if (content.Length >= 0x80)
            {
                // Two length octets hold any length that fits in a UDP datagram.
                tlv.Add(0x82);
                tlv.Add((byte)(content.Length >> 8));
            }
            tlv.Add((byte)content.Length);
            tlv.AddRange(content);
            return tlv.ToArray();
        }

        // The fewest two's complement octets that hold value.
        private static byte[] Integer(long value)
        {
            var octets = new List<byte>();
            do
            {
                octets.Insert(0, (byte)value);
                value >>= 8;
            } while (!(value == 0 && octets[0] < 0x80 || value == -1 && octets[0] >= 0x80));
            return octets.ToArray();
        }

        private static long Number(byte[] content)
        {
            long value = content.Length > 0 && content[0] >= 0x80 ? -1 : 0;
            foreach (byte octet in content)
            {
                value = value << 8 | octet;
            }
            return value;
        }

        // The first two arcs share one subidentifier, 40 * first + second; each subidentifier is
        // written in base 128, high bit set on all but its last octet.
        private static byte[] Oid(string oid)
        {
            ulong[] arcs = oid.Trim('.').Split('.').Select(ulong.Parse).ToArray();
            var content = new List<byte>();
            for (int i = 1; i < arcs.Length; i++)
            {
                ulong arc = i == 1 ? arcs[0] * 40 + arcs[1] : arcs[i];
                int at = content.Count;
                content.Add((byte)(arc & 0x7F));
                for (arc >>= 7; arc > 0; arc >>= 7)
                {
                    content.Insert(at, (byte)(0x80 | arc & 0x7F));
                }
            }
            return Tlv(0x06, content.ToArray());
        }

        private static string Oid(byte[] content)
        {
            var arcs = new List<ulong>();
            ulong arc = 0;
            foreach (byte octet in content)
            {
                arc = arc << 7 | (octet & 0x7Fu);
                if (octet < 0x80)
                {
                    arcs.Add(arc);
                    arc = 0;
                }
            }
            ulong first = Math.Min(arcs[0] / 40, 2);
            arcs[0] -= first * 40;
            arcs.Insert(0, first);
            return string.Join(".", arcs);
        }

        private static object Value(int tag, byte[] content) => tag switch
        {
            // INTEGER, and Counter32, Gauge32 and TimeTicks, which carry a leading zero octet
            // where their high bit is set.
            0x02 or 0x41 or 0x42 or 0x43 => Number(content),
            0x06 => Oid(content),
            _ => Encoding.UTF8.GetString(content),
        };

        // Splits BER content into the tag and content of each element in it.
        private static List<(int tag, byte[] content)> Children(byte[] data)
        {
            var children = new List<(int, byte[])>();
            for (int pos = 0; pos < data.Length;)
            {
                int tag = data[pos++];
                int length = data[pos++];
                if (length >= 0x80)
                {
                    int count = length & 0x7F;
                    for (length = 0; count > 0; count--)
                    {
                        length = length << 8 | data[pos++];
                    }
                }
                children.Add((tag, data[pos..(pos + length)]));
                pos += length;
            }
            return children;
        }
    }
}
