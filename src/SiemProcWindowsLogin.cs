/*
 * Counts failed Windows logons per source address and raises an SNMP trap once a source reaches
 * the configured threshold within the configured window. ProcessMessage keys the inherited m_hash
 * by the first word of the message and keeps that source's recent LogMessages; on reaching the
 * threshold it stores an event, sends the trap, rewrites a 32-record memory-mapped table and
 * clears the source's list. The constructor writes an empty table so the file exists before any
 * logon fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
namespace SiemCorrelationEngine
{
    /// <summary>
    /// Windows login event fields.
    /// </summary>
    public class WindowsLoginEventInfo
    {
        public WindowsLoginEventInfo(string hostIp, string attackerIp, DateTime timeStamp)
        {
            this.HostIp = hostIp;
            this.AttackerIp = attackerIp;
            Time = timeStamp;
        }

        public string HostIp
        {
            set;
            get;
        }

        public string AttackerIp
        {
            set;
            get;
        }

        public DateTime Time
        {
            set;
            get;
        }
    }

    public class SiemProcWindowsLogin : SiemProc
    {
        private string WINDOWSLOGIN_MM_NAME = InitMemoryMapFileLocation("WinLoginMM");
        private const int WINDOWSLOGIN_MM_ARRAY_SIZE = 32;
        /// <summary>
        /// Refilled from m_events by SetMmFile; WriteMmFile always writes all 32 records.
        /// </summary>
        private WindowsLoginMmStruct[] m_mmTable = new WindowsLoginMmStruct[WINDOWSLOGIN_MM_ARRAY_SIZE];
        private List<WindowsLoginEventInfo> m_events = new List<WindowsLoginEventInfo>();

        public SiemProcWindowsLogin()
        {
            ResetMmFile();
            WriteMmFile();
        }

        public override void ProcessMessage(LogMessage log)
        {
            if (log.Message.Contains("An account failed to log on"))
            {
                try
                {
                    var field = log.Message.Split(' ');
                    // The first word is used unchanged as the dictionary key, so differently
                    // formatted copies of one address are counted separately.
                    string attackerIp = field[0];
                    var key = attackerIp;

                    if (!m_hash.ContainsKey(key))
                    {
                        m_hash.Add(key, new List<LogMessage>());
                    }

                    // The cast relies on every value under this key being a List<LogMessage>, as
                    // added just above.
                    var list = (List<LogMessage>)m_hash[key];
                    // Aging runs after the add and uses each message's own Time, so a message
                    // stamped older than BruteForceLoginWindow seconds is removed at once and
                    // never counts.
                    list.Add(log);

                    //remove log messages that are outside configured time constraint.
                    list.RemoveAll(x => DateTime.Now.Subtract(x.Time).TotalSeconds > Singleton<AppConfiguration>.Instance.BruteForceLoginWindow);

                    Singleton<Logger>.Instance.LogInfo("Windows failed login detected. count = " + list.Count);

                    // Example: with threshold 5 and window 60, the fifth failure from one source
                    // within 60 seconds sends a trap with count 5; the list is then cleared, so a
                    // sixth failure starts again at 1.
                    if (list.Count >= Singleton<AppConfiguration>.Instance.BruteForceLoginThd)
                    {
                        //events that are old enough to be removed from the list.
                        m_events.RemoveAll(x => DateTime.Now.Subtract(x.Time).TotalSeconds > Singleton<AppConfiguration>.Instance.BruteForceLoginEventTimeout);

                        //display last WINDOWSLOGIN_MM_ARRAY_SIZE events in memory map
                        if (m_events.Count == WINDOWSLOGIN_MM_ARRAY_SIZE)
                        {
                            // Dropping the oldest keeps at most 32 events after the add below.
                            m_events.RemoveAt(0);
                        }

                        // Stamped with DateTime.Now, so BruteForceLoginEventTimeout counts from
                        // the trap, not from the log time.
                        m_events.Add(new WindowsLoginEventInfo(log.Host, attackerIp, DateTime.Now));

                        // The count binding reports how many failures were inside the window when
                        // the trap fired.
                        m_bindings = new List<Lextm.SharpSnmpLib.Variable>
					    {
						    //snmpTrapOID.0
						    new Lextm.SharpSnmpLib.Variable(new Lextm.SharpSnmpLib.ObjectIdentifier(new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 5, 0 }),
							    new Lextm.SharpSnmpLib.Integer32(0)),	
						    //GenesisEventGenDeviceIPPrimary
						    new Lextm.SharpSnmpLib.Variable(new Lextm.SharpSnmpLib.ObjectIdentifier(new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 19, 0 }),
    						    new Lextm.SharpSnmpLib.OctetString(log.Host)),	
						    //HostAttackSourceIP
						    new Lextm.SharpSnmpLib.Variable(new Lextm.SharpSnmpLib.ObjectIdentifier(new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 20, 0 }),
							    new Lextm.SharpSnmpLib.OctetString(attackerIp)),
						    //GenesisEventGenCount
						    new Lextm.SharpSnmpLib.Variable(new Lextm.SharpSnmpLib.ObjectIdentifier(new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 21, 0 }),
							    new Lextm.SharpSnmpLib.Integer32(list.Count)),
					    };

                        // If SendTrap or SetMmFile throws, the list is not cleared and the next
                        // failure from that source fires another trap.
                        SendTrap(6);

                        SetMmFile();

                        //to make sure we send only one event.
                        list.Clear();
                    }
                }
                catch (Exception ex)
                {
                    Singleton<Logger>.Instance.LogInfo("Failed to send rogue AP found. " + ex.Message);
                }
            }
        }

        private void SetMmFile()
        {
            ResetMmFile();

            for (int i = 0; i < m_events.Count && i < WINDOWSLOGIN_MM_ARRAY_SIZE; i++)
            {
                // Both addresses are built at WINDOWSLOGIN_MM_ARRAY_SIZE (32) bytes, the same
                // length ResetMmFile uses.
                m_mmTable[i].HostIp = StringToByteArray(m_events[i].HostIp, WINDOWSLOGIN_MM_ARRAY_SIZE);
                m_mmTable[i].AttackerIp = StringToByteArray(m_events[i].AttackerIp, WINDOWSLOGIN_MM_ARRAY_SIZE);
            }

            WriteMmFile();
        }

        /// <summary>
        /// Clears the in-memory table only; WriteMmFile must follow for the file to change.
        /// </summary>
        private void ResetMmFile()
        {
            for (int i = 0; i < WINDOWSLOGIN_MM_ARRAY_SIZE; i++)
            {
                m_mmTable[i].HostIp = StringToByteArray("", WINDOWSLOGIN_MM_ARRAY_SIZE);
                m_mmTable[i].AttackerIp = StringToByteArray("", WINDOWSLOGIN_MM_ARRAY_SIZE);
            }
        }

        private void WriteMmFile()
        {
            // Opens or creates the file with 4096 bytes capacity and rewrites all 32 records from
            // offset 0.
            using (var mmFile = MemoryMappedFile.CreateFromFile(WINDOWSLOGIN_MM_NAME, FileMode.OpenOrCreate, "shared", 4096))
            {
                using (MemoryMappedViewStream mmStream = mmFile.CreateViewStream())
                {
                    using (BinaryWriter writer = new BinaryWriter(mmStream))
                    {
                        for (int i = 0; i < WINDOWSLOGIN_MM_ARRAY_SIZE; i++)
                        {
                            writer.Write(getBytes(m_mmTable[i]));
                        }
                    }
                }
            }
        }
    }
}
