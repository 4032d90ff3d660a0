/*
 * Detects repeated failed HTTP web-configuration logins per source address and raises an SNMP trap
 * when one source reaches the configured threshold inside the configured window. The source is the
 * eighth space-separated word; its recent messages are kept in the inherited m_hash, and on
 * reaching the threshold an event is stored, the trap sent, a 32-record memory-mapped table
 * rewritten and the source's count reset. The constructor writes an empty table first so the file
 * exists from the start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
namespace SiemCorrelationEngine
{
    public class SiemProcWlcLogin : SiemProc
    {
        private string WLCLOGIN_MM_NAME = InitMemoryMapFileLocation("WlcLoginMM");
        private const int WLCLOGIN_MM_ARRAY_SIZE = 32;
        private WlcLoginMmStruct[] m_mmTable = new WlcLoginMmStruct[WLCLOGIN_MM_ARRAY_SIZE];
        private List<WlcLoginEventInfo> m_events = new List<WlcLoginEventInfo>();

        public SiemProcWlcLogin()
        {
            ResetMmFile();
            WriteMmFile();
        }

        public override void ProcessMessage(LogMessage log)
        {
            if (log.Message.Contains("Webconfig: login failure via HTTP"))
            {
                try
                {
                    var field = log.Message.Split(' ');
                    // field[7] is the eighth word; a shorter message throws
                    // IndexOutOfRangeException, caught below, and nothing is counted.
                    string attackerIp = field[7];
                    var key = attackerIp;

                    if (!m_hash.ContainsKey(key))
                    {
                        m_hash.Add(key, new List<LogMessage>());
                    }

                    var list = (List<LogMessage>)m_hash[key];
                    // Aging runs after the add and compares each message's own Time with
                    // DateTime.Now, so the count covers only failures within BruteForceLoginWindow
                    // seconds.
                    list.Add(log);

                    //remove log messages that are outside configured time constraint.
                    list.RemoveAll(x => DateTime.Now.Subtract(x.Time).TotalSeconds > Singleton<AppConfiguration>.Instance.BruteForceLoginWindow);

                    Singleton<Logger>.Instance.LogInfo(string.Format("WLC failed login detected from {0}. count = {1}", attackerIp, list.Count));

                    // Reaching, not exceeding, BruteForceLoginThd fires; e.g. a threshold of 3
                    // fires on the third failure inside the window.
                    if (list.Count >= Singleton<AppConfiguration>.Instance.BruteForceLoginThd)
                    {
                        //events that are old enough to be removed from the list.
                        m_events.RemoveAll(x => DateTime.Now.Subtract(x.Time).TotalSeconds > Singleton<AppConfiguration>.Instance.BruteForceLoginEventTimeout);

                        //display last WLCLOGIN_MM_ARRAY_SIZE events in memory map
                        if (m_events.Count == WLCLOGIN_MM_ARRAY_SIZE)
                        {
                            // Dropping the oldest keeps at most 32 events after the add.
                            m_events.RemoveAt(0);
                        }

                        m_events.Add(new WlcLoginEventInfo(log.Host, attackerIp, DateTime.Now));

                        // Differs from the Windows logon trap only in the address binding and the
                        // SendTrap argument.
                        m_bindings = new List<Lextm.SharpSnmpLib.Variable>
					    {
						    //snmpTrapOID.0
						    new Lextm.SharpSnmpLib.Variable(new Lextm.SharpSnmpLib.ObjectIdentifier(new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 5, 0 }),
							    new Lextm.SharpSnmpLib.Integer32(0)),	
						    //GenesisEventGenDeviceIPPrimary
						    new Lextm.SharpSnmpLib.Variable(new Lextm.SharpSnmpLib.ObjectIdentifier(new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 19, 0 }),
    						    new Lextm.SharpSnmpLib.OctetString(log.Host)),	
						    //GenesisEventGenAttackerIp
						    new Lextm.SharpSnmpLib.Variable(new Lextm.SharpSnmpLib.ObjectIdentifier(new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 22, 0 }),
							    new Lextm.SharpSnmpLib.OctetString(attackerIp)),
						    //GenesisEventGenCount
						    new Lextm.SharpSnmpLib.Variable(new Lextm.SharpSnmpLib.ObjectIdentifier(new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 21, 0 }),
							    new Lextm.SharpSnmpLib.Integer32(list.Count)),
					    };

                        // A throw here or in SetMmFile skips list.Clear, so the same source fires
                        // again on its next failure.
                        SendTrap(7);

                        SetMmFile();

                        //to make sure we send only one event.
                        list.Clear();
                    }
                }
                catch (Exception ex)
                {
                    Singleton<Logger>.Instance.LogInfo("Failed to WLC brute force trap. " + ex.Message);
                }
            }
        }

        private void SetMmFile()
        {
            ResetMmFile();

            for (int i = 0; i < m_events.Count && i < WLCLOGIN_MM_ARRAY_SIZE; i++)
            {
                // Each address is built at 32 bytes; slots past m_events.Count keep what
                // ResetMmFile gave them.
                m_mmTable[i].HostIp = StringToByteArray(m_events[i].HostIp, WLCLOGIN_MM_ARRAY_SIZE);
                m_mmTable[i].AttackerIp = StringToByteArray(m_events[i].AttackerIp, WLCLOGIN_MM_ARRAY_SIZE);
            }

            WriteMmFile();
        }

        private void ResetMmFile()
        {
            for (int i = 0; i < WLCLOGIN_MM_ARRAY_SIZE; i++)
            {
                m_mmTable[i].HostIp = StringToByteArray("", WLCLOGIN_MM_ARRAY_SIZE);
                m_mmTable[i].AttackerIp = StringToByteArray("", WLCLOGIN_MM_ARRAY_SIZE);
            }
        }

        private void WriteMmFile()
        {
            // Rewrites all 32 records from offset 0 of a file opened or created with 4096 bytes
            // capacity.
            using (var mmFile = MemoryMappedFile.CreateFromFile(WLCLOGIN_MM_NAME, FileMode.OpenOrCreate, "shared", 4096))
            {
                using (MemoryMappedViewStream mmStream = mmFile.CreateViewStream())
                {
                    using (BinaryWriter writer = new BinaryWriter(mmStream))
                    {
                        for (int i = 0; i < WLCLOGIN_MM_ARRAY_SIZE; i++)
                        {
                            writer.Write(getBytes(m_mmTable[i]));
                        }
                    }
                }
            }
        }
    }
}
