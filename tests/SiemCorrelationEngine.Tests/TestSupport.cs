using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

// The tests share UDP port 162, the files under C:\siem and Singleton<AppConfiguration>.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SiemCorrelationEngine.Tests
{
    static class TestSupport
    {
        public const string LOOPBACK = "127.0.0.1";

        /// <summary>
        /// Default settings but for SnmpHost and RelayIp, which point at this machine.
        /// </summary>
        public static AppConfiguration LoopbackDefaults()
        {
            AppConfiguration cfg = new AppConfiguration();
            cfg.SnmpHost = LOOPBACK;
            cfg.RelayIp = LOOPBACK;
            return cfg;
        }

        /// <summary>
        /// Puts LoopbackDefaults into the shared instance, in one Copy, so the defaults'
        /// 192.168.1.10 is never in force.
        /// </summary>
        public static AppConfiguration Loopback()
        {
            Singleton<AppConfiguration>.Instance.Copy(LoopbackDefaults());
            Directory.CreateDirectory("C:\\siem");
            return Singleton<AppConfiguration>.Instance;
        }

        public static int FreeUdpPort()
        {
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            }
        }

        /// <summary>
        /// Row <paramref name="index"/> of a detector's file under C:\siem.
        /// </summary>
        public static byte[] Row(string file, int rowSize, int index)
        {
            byte[] all = File.ReadAllBytes(Path.Combine("C:\\siem", file));
            return all.Skip(rowSize * index).Take(rowSize).ToArray();
        }

        /// <summary>
        /// The NUL-padded text field of a row.
        /// </summary>
        public static string Text(byte[] row, int offset, int length)
        {
            return Encoding.ASCII.GetString(row, offset, length).TrimEnd('\0');
        }

        public static string[] Texts(byte[] row, int length, params int[] offsets)
        {
            return Array.ConvertAll(offsets, o => Text(row, o, length));
        }

        public static int[] Ints(byte[] row, params int[] offsets)
        {
            return Array.ConvertAll(offsets, o => BitConverter.ToInt32(row, o));
        }

        /// <summary>
        /// Runs <paramref name="action"/> with the console captured and returns what it wrote.
        /// </summary>
        public static string Console(Action action)
        {
            TextWriter original = System.Console.Out;
            StringWriter captured = new StringWriter();
            System.Console.SetOut(captured);
            try
            {
                action();
            }
            finally
            {
                System.Console.SetOut(original);
            }
            return captured.ToString();
        }
    }

    /// <summary>
    /// One received SNMP v2c trap, decoded from its BER bytes.
    /// </summary>
    class Trap
    {
        public string Community;
        /// <summary>
        /// Each binding's OID, dotted, and its value: long, string or dotted OID.
        /// </summary>
        public List<KeyValuePair<string, object>> Bindings = new List<KeyValuePair<string, object>>();

        public Trap(byte[] datagram)
        {
            int pos = 0;
            List<object> message = (List<object>)Decode(datagram, ref pos);
            Assert.Equal(1L, message[0]);
            Community = (string)message[1];
            List<object> pdu = (List<object>)message[2];
            foreach (List<object> binding in (List<object>)pdu[3])
            {
                Bindings.Add(new KeyValuePair<string, object>((string)binding[0], binding[1]));
            }
            Assert.Equal("1.3.6.1.2.1.1.3.0", Bindings[0].Key);
            Assert.Equal("1.3.6.1.6.3.1.1.4.1.0", Bindings[1].Key);
        }

        /// <summary>
        /// The last number of snmpTrapOID.0's value, 1.3.6.1.4.1.9746.10252.900.0.N.
        /// </summary>
        public int Id
        {
            get
            {
                string oid = (string)Bindings[1].Value;
                Assert.StartsWith("1.3.6.1.4.1.9746.10252.900.0.", oid);
                return int.Parse(oid.Substring(oid.LastIndexOf('.') + 1));
            }
        }

        /// <summary>
        /// The value of the detector's variable 1.3.6.1.4.1.9746.10252.900.1.N.0.
        /// </summary>
        public object this[int n]
        {
            get { return Bindings.Single(b => b.Key == "1.3.6.1.4.1.9746.10252.900.1." + n + ".0").Value; }
        }

        static object Decode(byte[] data, ref int pos)
        {
            byte tag = data[pos++];
            int length = data[pos++];
            if (length > 0x80)
            {
                int count = length & 0x7F;
                length = 0;
                while (count-- > 0)
                {
                    length = length * 256 + data[pos++];
                }
            }
            int start = pos;
            pos += length;
            switch (tag)
            {
                case 0x02:
                case 0x43:
                    long value = (sbyte)data[start];
                    for (int i = start + 1; i < pos; i++)
                    {
                        value = value * 256 + data[i];
                    }
                    return tag == 0x43 ? value & 0xFFFFFFFFL : value;
                case 0x04:
                    return Encoding.UTF8.GetString(data, start, length);
                case 0x06:
                    List<ulong> ids = new List<ulong>();
                    ulong id = 0;
                    for (int i = start; i < pos; i++)
                    {
                        id = id * 128 + (ulong)(data[i] & 0x7F);
                        if ((data[i] & 0x80) == 0)
                        {
                            ids.Add(id);
                            id = 0;
                        }
                    }
                    ids.Insert(0, ids[0] / 40);
                    ids[1] %= 40;
                    return string.Join(".", ids);
                default:
                    List<object> items = new List<object>();
                    for (int inner = start; inner < pos; )
                    {
                        items.Add(Decode(data, ref inner));
                    }
                    return items;
            }
        }
    }

    /// <summary>
    /// Listens where every detector sends its traps: UDP 127.0.0.1:162.
    /// </summary>
    class TrapReceiver : IDisposable
    {
        UdpClient m_udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 162));

        public TrapReceiver()
        {
            m_udp.Client.ReceiveBufferSize = 4 * 1024 * 1024;
        }

        /// <summary>
        /// The next trap, or null when none comes within <paramref name="milliseconds"/>.
        /// </summary>
        public Trap Next(int milliseconds = 5000)
        {
            m_udp.Client.ReceiveTimeout = milliseconds;
            IPEndPoint from = null;
            try
            {
                return new Trap(m_udp.Receive(ref from));
            }
            catch (SocketException)
            {
                return null;
            }
        }

        /// <summary>
        /// Asserts that nothing has been sent.
        /// </summary>
        public void None()
        {
            Assert.Null(Next(200));
        }

        public void Dispose()
        {
            m_udp.Close();
        }
    }
}
