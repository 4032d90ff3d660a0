/*
 * Base for the log processors. Each one overrides ProcessMessage, fills m_bindings with SNMP
 * variables and calls SendTrap, and can turn marshaled structs into bytes for its shared memory
 * file. The default ProcessMessage ignores every message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

namespace SiemCorrelationEngine
{
    public class SiemProc
    {
        protected MemoryMappedFile m_mm;
        protected List<Variable> m_bindings;  // SNMP Trap variables
        protected Hashtable m_hash;
        public SiemProc() {
            m_hash = new Hashtable();
            m_bindings = new List<Variable>();
        }
        public virtual void ProcessMessage(LogMessage log)
        {
        }
        /// <summary>
        /// Returns seconds since 1970-01-01, which is used as the trap uptime. Math.Abs keeps
        /// earlier dates positive, and Convert throws once the value passes uint.MaxValue.
        /// </summary>
        private uint ToUnixSeconds(DateTime dateTime)
        {
            var startTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            var timeSpan = (dateTime - startTime);
            var uptime = Convert.ToUInt32(Math.Abs(timeSpan.TotalSeconds));

            return uptime;
        }

        /// <summary>
        /// Sends an SNMPv2 trap with the current m_bindings to SnmpHost on UDP port 162. trapId
        /// becomes the last OID arc, so 5 gives 1.3.6.1.4.1.9746.10252.900.0.5. IPAddress.Parse
        /// throws if SnmpHost is not an IP address.
        /// </summary>
        protected void SendTrap(int trapId)
        {
            Messenger.SendTrapV2(
                0,
                VersionCode.V2,
                new IPEndPoint(IPAddress.Parse(Singleton<AppConfiguration>.Instance.SnmpHost), 162),
                new OctetString(Singleton<AppConfiguration>.Instance.SnmpCommunity),
                new ObjectIdentifier(new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 0, Convert.ToUInt32(trapId) }),
                ToUnixSeconds(DateTime.Now),
                m_bindings);

        }
        /// <summary>
        /// Copies a struct's marshaled layout into a new array through a temporary unmanaged
        /// buffer; for EthSpoofMmStruct this is 160 bytes.
        /// </summary>
        protected byte[] getBytes<T>(T str)
        {  
                int size  = Marshal.SizeOf(str);
                byte[] arr = new byte[size];
                IntPtr ptr = Marshal.AllocHGlobal(size);
                Marshal.StructureToPtr(str, ptr, true);
                Marshal.Copy(ptr, arr, 0, size);
                Marshal.FreeHGlobal(ptr);
                return arr;
        }

        protected byte[] StringToByteArray(string str, int length)
        {
            // Pads with NUL characters up to length. A longer string is kept whole, so the array
            // can exceed length, and non-ASCII characters become '?'.
            return System.Text.Encoding.ASCII.GetBytes(str.PadRight(length, '\0'));
        }
        protected static string InitMemoryMapFileLocation(string filename)
        {
            // Only builds the path. The C:\siem folder must already exist when a file is created
            // there.
            return System.IO.Path.Combine("C:\\siem", filename);
        }
    }
}
