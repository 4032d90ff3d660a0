/*
 * Detects Ethernet MAC spoofing in firewall log lines, sends an SNMP trap for each match and
 * mirrors recent events into a memory-mapped file. m_events holds the events oldest first, with
 * one entry per source MAC and at most 32 entries. After each match, the 32-row struct table is
 * cleared, refilled from that list and written whole to the file. The constructor writes an empty
 * table, so the file exists with zeroed rows before any message arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using Lextm.SharpSnmpLib;

namespace SiemCorrelationEngine
{
    /// <summary>
    /// One parsed spoof event. FirewallIp holds the address of the host that sent the log line.
    /// </summary>
    public class EthSpoofEventInfo
    {
        public string FirewallIp { get; set; }
        public string SourceMac { get; set; }
        public string SourceIp { get; set; }
        public string DestinationMac { get; set; }
        public string DestinationIp { get; set; }
        public EthSpoofEventInfo(string firewallIp, string sourceMac, string sourceIp, string destinationMac, string destinationIp)
        {
            this.FirewallIp = firewallIp;
            this.SourceMac = sourceMac;
            this.SourceIp = sourceIp;
            this.DestinationMac = destinationMac;
            this.DestinationIp = destinationIp;
        }
    }

    public class SiemProcEthSpoof : SiemProc {
        /// <summary>
        /// Serves both as the number of table rows and as the byte length of each text field; the
        /// record layout uses 32 for both.
        /// </summary>
        const int ETHSPOOF_MM_ARRAY_SIZE = 32;
        string ETHSPOOF_MM_NAME = InitMemoryMapFileLocation("EthSpoofMM");

        /// <summary>
        /// Row i mirrors m_events[i], and rows past the event count stay zeroed.
        /// </summary>
        EthSpoofMmStruct[] m_ethSpoofMmTable = new EthSpoofMmStruct[ETHSPOOF_MM_ARRAY_SIZE];
        List<EthSpoofEventInfo> m_events = new List<EthSpoofEventInfo>();

        public SiemProcEthSpoof()
        {
            this.ResetMmFile();
            this.WriteMmFile();
        }

        public override void ProcessMessage(LogMessage log)
        {
            // Check for Ethernet MAC spoofing
            if (log.Message.Contains(" m=1209 "))
            {
                // The spaces on both sides of m=1209 keep a value such as m=12090 from matching.
                // The detection is logged before parsing, so a line that then fails to parse is
                // still logged as detected.
                Singleton<Logger>.Instance.LogInfo("Ethernet MAC Spoofing Detected.");
                try
                {
                    List<string> splitList = log.Message.Split(' ').ToList();
                    string srcIp = splitList.Find(x => x.StartsWith("src=")).Substring(4);
                    string srcMac = splitList.Find(x => x.StartsWith("srcMac=")).Substring(7);
                    string destIp = splitList.Find(x => x.StartsWith("dst=")).Substring(4);
                    string destMac = splitList.Find(x => x.StartsWith("dstMac=")).Substring(7);

                    // Duplicates are judged by source MAC alone. A repeat leaves the stored event
                    // unchanged but still sends a trap with its own values.
                    bool isDuplicate = m_events.FindAll(x => x.SourceMac == srcMac).Count > 0;
                    if (!isDuplicate)
                    {
                        // Once 32 entries are held, the earliest added is dropped before the new
                        // one is appended.
                        if (m_events.Count == ETHSPOOF_MM_ARRAY_SIZE)
                        {
                            m_events.RemoveAt(0);
                        }

                        this.m_events.Add(new EthSpoofEventInfo(log.Host, srcMac, srcIp, destMac, destIp));
                    }

                    // The bindings are replaced on each match, so the trap carries only this
                    // line's values; the first variable is always the constant 0.
                    this.m_bindings = new List<Variable>()
                    {
                        new Variable(new ObjectIdentifier(new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 5, 0 }), new Integer32(0)),
                        new Variable(new ObjectIdentifier(new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 16, 0  }), new OctetString(log.Host)),
                        new Variable(new ObjectIdentifier(new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 12, 0  }), new OctetString(srcMac)),
                        new Variable(new ObjectIdentifier(new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 14, 0  }), new OctetString(srcIp)),
                        new Variable(new ObjectIdentifier(new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 25, 0  }), new OctetString(destMac)),
                        new Variable(new ObjectIdentifier(new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 26, 0  }), new OctetString(destIp))
                    };
                    this.SendTrap(5); // "trapid" for "Ethernet Spoof" = 5        

                    // Runs only if the trap send succeeded. If the send throws, m_events has
                    // already changed but the file keeps its previous contents until the next
                    // match.
                    this.SetMmFile();
                }
                catch (Exception ex)
                {
                    Singleton<Logger>.Instance.LogInfo("Failed to send Ethernet MAC Spoofing trap. " + ex.Message);
                }

            }
        }
        /// <summary>
        /// Rebuilds the table from scratch so that rows of dropped events do not linger, then
        /// rewrites the file.
        /// </summary>
        private void SetMmFile()
        {
            this.ResetMmFile();

            for (int i = 0; i < m_events.Count && i < ETHSPOOF_MM_ARRAY_SIZE; i++)
            {


                this.m_ethSpoofMmTable[i].FirewallIp = StringToByteArray(m_events[i].FirewallIp, ETHSPOOF_MM_ARRAY_SIZE);
                this.m_ethSpoofMmTable[i].SrcMac = StringToByteArray(m_events[i].SourceMac, ETHSPOOF_MM_ARRAY_SIZE);
                this.m_ethSpoofMmTable[i].SrcIp = StringToByteArray(m_events[i].SourceIp, ETHSPOOF_MM_ARRAY_SIZE);
                this.m_ethSpoofMmTable[i].DstMac = StringToByteArray(m_events[i].DestinationMac, ETHSPOOF_MM_ARRAY_SIZE);
                this.m_ethSpoofMmTable[i].DstIp = StringToByteArray(m_events[i].DestinationIp, ETHSPOOF_MM_ARRAY_SIZE);
            }
            WriteMmFile();
        }
        /// <summary>
        /// Sets every field of every row to a zero-filled array. It changes only the in-memory
        /// table.
        /// </summary>
        private void ResetMmFile()
        {
            for (int i = 0; i < ETHSPOOF_MM_ARRAY_SIZE; i++)
            {
                this.m_ethSpoofMmTable[i].FirewallIp = StringToByteArray("", ETHSPOOF_MM_ARRAY_SIZE);
                this.m_ethSpoofMmTable[i].SrcMac = StringToByteArray("", ETHSPOOF_MM_ARRAY_SIZE);
                this.m_ethSpoofMmTable[i].SrcIp = StringToByteArray("", ETHSPOOF_MM_ARRAY_SIZE);
                this.m_ethSpoofMmTable[i].DstMac = StringToByteArray("", ETHSPOOF_MM_ARRAY_SIZE);
                this.m_ethSpoofMmTable[i].DstIp = StringToByteArray("", 64);
            }
        }

        /// <summary>
        /// Maps the file with capacity 8192 under the map name "shared" and writes the 32 records
        /// back to back from offset 0. That is 32 × 160 = 5120 bytes, and the rest of the file is
        /// left untouched. The mapping is disposed on each call, so no handle stays open between
        /// writes.
        /// </summary>
        private void WriteMmFile()
        {
            using (var mm = MemoryMappedFile.CreateFromFile(ETHSPOOF_MM_NAME, FileMode.OpenOrCreate, "shared", 8192))
            {
                using (MemoryMappedViewStream mmViewStream = mm.CreateViewStream())
                {
                    using (BinaryWriter bWriter = new BinaryWriter(mmViewStream))
                    {
                        for (int i = 0; i < ETHSPOOF_MM_ARRAY_SIZE; i++)
                        {
                            bWriter.Write(this.getBytes<EthSpoofMmStruct>(this.m_ethSpoofMmTable[i]));
                        }
                    }
                }
            }
        }
    }
}
