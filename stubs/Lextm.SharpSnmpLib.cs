// Stand-in for the SNMP library Lextm.SharpSnmpLib, which the package registry doesn't serve. It
// holds only the members the detectors call, and sends real SNMP v2c traps (RFC 3416), BER encoded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Lextm.SharpSnmpLib.Messaging;

namespace Lextm.SharpSnmpLib
{
    public enum VersionCode
    {
        V2 = 1
    }

    /// <summary>
    /// A value that can stand in a variable binding.
    /// </summary>
    public abstract class SnmpData
    {
        /// <summary>
        /// The whole BER encoding: tag, length and content.
        /// </summary>
        internal abstract byte[] ToBytes();
    }

    public class Integer32 : SnmpData
    {
        int m_value;

        public Integer32(int value)
        {
            m_value = value;
        }

        internal override byte[] ToBytes()
        {
            return Ber.Integer(Ber.INTEGER, m_value);
        }
    }

    public class OctetString : SnmpData
    {
        byte[] m_value;

        public OctetString(string value)
        {
            m_value = Encoding.UTF8.GetBytes(value);
        }

        internal override byte[] ToBytes()
        {
            return Ber.Encode(Ber.OCTET_STRING, m_value);
        }
    }

    public class ObjectIdentifier : SnmpData
    {
        uint[] m_ids;

        public ObjectIdentifier(uint[] ids)
        {
            m_ids = ids;
        }

        /// <summary>
        /// The first two ids share one byte (40 * first + second); each id is written in base 128,
        /// high bit set on all but its last byte.
        /// </summary>
        internal override byte[] ToBytes()
        {
            MemoryStream content = new MemoryStream();
            for (int i = 1; i < m_ids.Length; i++)
            {
                ulong id = i == 1 ? 40UL * m_ids[0] + m_ids[1] : m_ids[i];
                int shift = 63;
                while (shift > 0 && (id >> shift) == 0)
                {
                    shift -= 7;
                }
                for (; shift > 0; shift -= 7)
                {
                    content.WriteByte((byte)(0x80 | ((id >> shift) & 0x7F)));
                }
                content.WriteByte((byte)(id & 0x7F));
            }
            return Ber.Encode(Ber.OBJECT_IDENTIFIER, content.ToArray());
        }
    }

    public class Variable
    {
        ObjectIdentifier m_id;
        SnmpData m_data;

        public Variable(ObjectIdentifier id, SnmpData data)
        {
            m_id = id;
            m_data = data;
        }

        internal byte[] ToBytes()
        {
            return Ber.Encode(Ber.SEQUENCE, m_id.ToBytes(), m_data.ToBytes());
        }
    }

    /// <summary>
    /// Basic Encoding Rules: tag, length, content.
    /// </summary>
    static class Ber
    {
        public const byte INTEGER = 0x02;
        public const byte OCTET_STRING = 0x04;
        public const byte OBJECT_IDENTIFIER = 0x06;
        public const byte SEQUENCE = 0x30;
        public const byte TIME_TICKS = 0x43;
        public const byte TRAP_V2 = 0xA7;

        public static byte[] Encode(byte tag, params byte[][] parts)
        {
            MemoryStream content = new MemoryStream();
            foreach (byte[] part in parts)
            {
                content.Write(part, 0, part.Length);
            }

            MemoryStream result = new MemoryStream();
            result.WriteByte(tag);
            long length = content.Length;
            if (length < 0x80)
            {
                result.WriteByte((byte)length);
            }
            else
            {
                // Long form: 0x80 plus the count of length bytes, then the length, high byte first.
                byte[] lengthBytes = BitConverter.GetBytes((uint)length);
                Array.Reverse(lengthBytes);
                int skip = 0;
                while (lengthBytes[skip] == 0)
                {
                    skip++;
                }
                result.WriteByte((byte)(0x80 | (4 - skip)));
                result.Write(lengthBytes, skip, 4 - skip);
            }
            content.WriteTo(result);
            return result.ToArray();
        }

        /// <summary>
        /// Two's complement in the fewest bytes, high byte first.
        /// </summary>
        public static byte[] Integer(byte tag, long value)
        {
            List<byte> content = new List<byte>();
            do
            {
                content.Insert(0, (byte)(value & 0xFF));
                value >>= 8;
            }
            while (!((value == 0 && (content[0] & 0x80) == 0) || (value == -1 && (content[0] & 0x80) != 0)));
            return Encode(tag, content.ToArray());
        }
    }
}

namespace Lextm.SharpSnmpLib.Messaging
{
    public static class Messenger
    {
        static readonly ObjectIdentifier SYS_UP_TIME = new ObjectIdentifier(new uint[] { 1, 3, 6, 1, 2, 1, 1, 3, 0 });
        static readonly ObjectIdentifier SNMP_TRAP_OID = new ObjectIdentifier(new uint[] { 1, 3, 6, 1, 6, 3, 1, 1, 4, 1, 0 });

        /// <summary>
        /// Sends one SNMPv2-Trap-PDU in one UDP datagram: sysUpTime.0 = timestamp and
        /// snmpTrapOID.0 = enterprise, then the given variables.
        /// </summary>
        public static void SendTrapV2(int requestId, VersionCode version, IPEndPoint receiver, OctetString community, ObjectIdentifier enterprise, uint timestamp, IList<Variable> variables)
        {
            List<byte[]> bindings = new List<byte[]>();
            bindings.Add(Ber.Encode(Ber.SEQUENCE, SYS_UP_TIME.ToBytes(), Ber.Integer(Ber.TIME_TICKS, timestamp)));
            bindings.Add(new Variable(SNMP_TRAP_OID, enterprise).ToBytes());
            foreach (Variable variable in variables)
            {
                bindings.Add(variable.ToBytes());
            }

            byte[] pdu = Ber.Encode(Ber.TRAP_V2,
                Ber.Integer(Ber.INTEGER, requestId),
                Ber.Integer(Ber.INTEGER, 0),
                Ber.Integer(Ber.INTEGER, 0),
                Ber.Encode(Ber.SEQUENCE, bindings.ToArray()));
            byte[] message = Ber.Encode(Ber.SEQUENCE, Ber.Integer(Ber.INTEGER, (int)version), community.ToBytes(), pdu);

            using (UdpClient udp = new UdpClient(receiver.AddressFamily))
            {
                udp.Send(message, message.Length, receiver);
            }
        }
    }
}
