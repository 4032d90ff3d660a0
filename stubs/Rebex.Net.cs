// Stand-in for the paid Rebex syslog server library (Rebex.Net), which can't be had here. It holds
// only the members SiemEngine uses and really receives syslog datagrams over UDP.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Rebex.Net
{
    /// <summary>
    /// A facility's value is the PRI less its severity (PRI - PRI % 8), so adding the severity
    /// gives the PRI back.
    /// </summary>
    public enum SyslogFacility
    {
    }

    /// <summary>
    /// A severity's value is PRI % 8.
    /// </summary>
    public enum SyslogSeverity
    {
    }

    /// <summary>
    /// One received datagram.
    /// </summary>
    public class SyslogMessage
    {
        public IPEndPoint RemoteEndPoint { get; internal set; }
        /// <summary>
        /// All that follows "&lt;PRI&gt;".
        /// </summary>
        public string Text { get; internal set; }
        public SyslogFacility Facility { get; internal set; }
        public SyslogSeverity Severity { get; internal set; }
    }

    public class MessageReceivedEventArgs : EventArgs
    {
        public MessageReceivedEventArgs(SyslogMessage message)
        {
            Message = message;
        }

        public SyslogMessage Message { get; private set; }
    }

    /// <summary>
    /// Listens for syslog over UDP on one port on all addresses.
    /// </summary>
    public class SyslogServer
    {
        /// <summary>
        /// The PRI that a datagram without one is given: user-level, notice (RFC 3164).
        /// </summary>
        const int DEFAULT_PRI = 13;

        int m_port;

        public SyslogServer(int port)
        {
            m_port = port;
        }

        /// <summary>
        /// The socket's receive buffer, in bytes.
        /// </summary>
        public int UdpBufferSize { get; set; }

        public event EventHandler<MessageReceivedEventArgs> MessageReceived;

        /// <summary>
        /// Binds the port and receives on a background thread, raising MessageReceived for each
        /// datagram.
        /// </summary>
        public void Start()
        {
            UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Any, m_port));
            udp.Client.ReceiveBufferSize = UdpBufferSize;

            Thread thread = new Thread(() => Receive(udp));
            thread.IsBackground = true;
            thread.Start();
        }

        void Receive(UdpClient udp)
        {
            while (true)
            {
                IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                string data = Encoding.UTF8.GetString(udp.Receive(ref sender));

                int pri;
                int end = data.IndexOf('>');
                if (data.StartsWith("<") && end > 0 && int.TryParse(data.Substring(1, end - 1), out pri))
                {
                    data = data.Substring(end + 1);
                }
                else
                {
                    pri = DEFAULT_PRI;
                }

                SyslogMessage message = new SyslogMessage();
                message.RemoteEndPoint = sender;
                message.Text = data;
                message.Facility = (SyslogFacility)(pri - pri % 8);
                message.Severity = (SyslogSeverity)(pri % 8);

                EventHandler<MessageReceivedEventArgs> handler = MessageReceived;
                if (handler != null)
                {
                    handler(this, new MessageReceivedEventArgs(message));
                }
            }
        }
    }
}
