/*
 * Sends one syslog line over UDP in the form <priority>time host message, where priority is
 * facility plus severity; a null or empty message sends nothing.
 */
using System;
using System.Net.Sockets;
using System.Text;

namespace SiemCorrelationEngine
{
    public static class SyslogClient
    {
        public static void Send(string host, int port, string time, string senderhost, int facility, int severity, string message)
        {
            if (string.IsNullOrEmpty(message))
                return;

            int udpPriority = facility + severity;
            
            string data = string.Format("<{0}>{1} {2} {3}", udpPriority, time, senderhost, message);
            using (UdpClient udp = new UdpClient())
            {
                byte[] buffer = Encoding.ASCII.GetBytes(data);
                // Only the first 1024 bytes are sent.
                udp.Send(buffer, Math.Min(buffer.Length, 1024), host, port);
            }
        }
    }
}
