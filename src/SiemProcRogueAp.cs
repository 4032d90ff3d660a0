using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.MemoryMappedFiles;
using System.IO;
using Lextm.SharpSnmpLib;

namespace SiemCorrelationEngine
{
    /// <summary>
    /// Contains information about a rogue ap event
    /// </summary>
    public class RogueEventInfo
    {
        public int Frequency { get; set; }
        public string ApIp { get; set; }
        public string RogueMac { get; set; }
        public string RogueSsid { get; set; }
        public RogueEventInfo(int frequency, string apIp, string rogueMac, string rogueSsid)
        {
            this.Frequency = frequency;
            this.ApIp = apIp;
            this.RogueMac = rogueMac;
            this.RogueSsid = rogueSsid;
        }
    }
    /// <summary>
    /// Aruba AP rogue adhoc detection is a pair of "new" & "lost"
    /// New detection of a rogue ad-hoc network to mitigate on AP
    /// Lost control the AP has stopped mitigating traffic
    /// It is possible to have no "lost" message.
    /// This class handles rogue AP adhoc event detection, TRAP generation and
    /// relaying the event information via Shared Memory when SOAP is 
    /// on query from SOAP XML sent from MOSS
    /// </summary>
    public class SiemProcRogueAp : SiemProc
    {
        private const int ROGUE_MM_ARRAY_SIZE = 32;
        /// <summary>
        /// Each processor gets its own mapped file location, which other services open by the same
        /// name.
        /// </summary>
        private string ROGUE_MM_NAME = SiemProc.InitMemoryMapFileLocation("RogueMM");

        /// <summary>
        /// Rogue AP shared memory table
        /// </summary>
        private RogueMmStruct[] m_rogueMmTable = new RogueMmStruct[ROGUE_MM_ARRAY_SIZE];

        /// <summary>
        /// Rogue AP event information
        /// </summary>
        private List<RogueEventInfo> m_events = new List<RogueEventInfo>();
        /// <summary>
        /// Constructure
        /// </summary>
        public SiemProcRogueAp()
            : base()
        {
            // The shared file is cleared and written at startup so readers never see rows left
            // over from an earlier run.
            ResetMmFile();
            WriteMmFile();
        }

        /// <summary>
        /// Override method
        /// </summary>
        /// <param name="log">The log message</param>
        public override void ProcessMessage(LogMessage log)
        {
            // rogue AP processing
            if (log.Message.Contains("Found Rogue AP!"))
            {
                Singleton<Logger>.Instance.LogInfo("Found rogue AP event detected.");
                try
                {
                    // Fields are taken by position after splitting on single spaces; a message
                    // with a different word layout throws and is only logged.
                    string[] split = log.Message.Split(' ');
                    string rogueMac = split[6];
                    int frequency = Convert.ToInt32(split[9]);
                    // The trailing newline is stripped from the SSID token because it is the last
                    // field of the line.
                    string rogueSsid = split[15].Replace("\n", "");

                    // A rogue MAC already listed is not added again, but a trap is still sent for
                    // every found message.
                    if ((m_events.FindAll(x => x.RogueMac == rogueMac)).Count == 0)
                    {
                        // The list is capped at the table size; the oldest entry is dropped so the
                        // newest always fits.
                        if (m_events.Count == ROGUE_MM_ARRAY_SIZE)
                        {
                            m_events.RemoveAt(0);
                        }
                        m_events.Add(new RogueEventInfo(frequency, log.Host, rogueMac, rogueSsid));
                    }

                    // send TRAP
                    m_bindings = new List<Variable>()
                    {
                        // Aruba private MIB
                        // this is the actual trap type
                        // enterprise.arubaAPClassificationRogue. 
                        // Do not remove.
                        new Variable(new ObjectIdentifier(
                        new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 5, 0}), 
                        new Integer32(0)),

                        new Variable(new ObjectIdentifier(
                        new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 1, 0}), 
                        new OctetString(log.Host)),

                        new Variable(new ObjectIdentifier(
                        new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 2, 0}), 
                        new OctetString(rogueMac)),
                        
                        new Variable(new ObjectIdentifier(
                        new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 4, 0}), 
                        new Integer32(frequency)),

                        new Variable(new ObjectIdentifier(
                        new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 3, 0}), 
                        new OctetString(rogueSsid))
                    };

                    // The shared memory is updated after the trap, so a failing SendTrap leaves
                    // the table unchanged.
                    SendTrap(TrapCodes.ROGUE_AP_FOUND);
                    SetMmFile();
                }
                catch (Exception e)
                {
                    Singleton<Logger>.Instance.LogInfo("Failed to send rogue AP found. " + e.Message);
                }
            }

            // Checked independently of the found branch; a message containing both phrases runs
            // both.
            if (log.Message.Contains("Lost Rogue AP"))
            {
                Singleton<Logger>.Instance.LogInfo("Lost rogue AP event detected.");
                try
                {
                    string[] split = log.Message.Split(' ');
                    string rogueMac = split[6];
                    string rogueSsid = split[9].Replace("\n", "");
                    bool found = false;
                    
                    // The lost trap is sent even when the MAC was never recorded, for example when
                    // the found message was missed.
                    if ((m_events.FindAll(x => x.RogueMac == rogueMac)).Count != 0)
                    {
                        m_events.RemoveAll(x => x.RogueMac == rogueMac);
                        found = true;
                    }
                    
                    // send TRAP
                    m_bindings = new List<Variable>()
                    {
                        // Aruba private MIB
                        // this is the actual trap type
                        // enterprise.arubaAPClassificationRogueLost. 
                        // Do not remove.
                        new Variable(new ObjectIdentifier(
                        new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 5, 0}), 
                        new Integer32(0)),

                        new Variable(new ObjectIdentifier(
                        new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 1, 0}), 
                        new OctetString(log.Host)),

                        new Variable(new ObjectIdentifier(
                        new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 2, 0}), 
                        new OctetString(rogueMac)),
                        
                        new Variable(new ObjectIdentifier(
                        new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 3, 0}), 
                        new OctetString(rogueSsid))
                    };

                    SendTrap(TrapCodes.ROGUE_AP_LOST);

                    // The shared file is rewritten only when the list actually changed.
                    if (found == true)
                    {
                        SetMmFile();
                    }
                }
                catch (Exception e)
                {
                    Singleton<Logger>.Instance.LogInfo("Failed to send rogue AP found. " + e.Message);
                }

            }
        }

        /// <summary>
        /// Fill the shared memory object with the rogue AP information
        /// </summary>
        private void SetMmFile()
        {
            // clear the memory table first
            ResetMmFile();

            for (int i = 0; i < m_events.Count; i++)
            {
                // Guard matches the table size; the list is kept at that size or below, so this is
                // a backstop.
                if (i == ROGUE_MM_ARRAY_SIZE)
                    break;
                m_rogueMmTable[i].Frequency = m_events[i].Frequency;
                m_rogueMmTable[i].ApIp = StringToByteArray(m_events[i].ApIp, ROGUE_MM_ARRAY_SIZE);
                m_rogueMmTable[i].RogueMac = StringToByteArray(m_events[i].RogueMac, ROGUE_MM_ARRAY_SIZE);
                // The SSID field is twice the width of the IP and MAC fields, 64 bytes against 32.
                m_rogueMmTable[i].RogueSsid = StringToByteArray(m_events[i].RogueSsid, ROGUE_MM_ARRAY_SIZE * 2);
            }
            WriteMmFile();
        }

        /// <summary>
        /// Reset SOAP Memory mapped file structure
        /// </summary>
        private void ResetMmFile()
        {
            // Every row is blanked so rows beyond the current event count read as empty.
            for (int i = 0; i < ROGUE_MM_ARRAY_SIZE; i++)
            {
                m_rogueMmTable[i].Frequency = 0;
                m_rogueMmTable[i].ApIp = StringToByteArray("", ROGUE_MM_ARRAY_SIZE);
                m_rogueMmTable[i].RogueMac = StringToByteArray("", ROGUE_MM_ARRAY_SIZE);
                m_rogueMmTable[i].RogueSsid = StringToByteArray("", ROGUE_MM_ARRAY_SIZE * 2);
            }
        }

        /// <summary>
        /// Write to shared memory
        /// </summary>
        private void WriteMmFile()
        {
            // File size is 32 rows times 256 bytes, 8192 in total; each serialized row must fit in
            // 256 bytes or writing overruns the view.
            using (MemoryMappedFile sharedMemoryFile = MemoryMappedFile.CreateFromFile(ROGUE_MM_NAME, FileMode.OpenOrCreate, "shared", ROGUE_MM_ARRAY_SIZE * 8 * 32))
            {
                using (MemoryMappedViewStream writerStream = sharedMemoryFile.CreateViewStream())
                {
                    using (BinaryWriter binaryWriter = new BinaryWriter(writerStream))
                    {
                        for (int i = 0; i < ROGUE_MM_ARRAY_SIZE; i++)
                        {
                            // Rows are written back to back in table order, so readers locate row
                            // i at offset i times the struct size.
                            binaryWriter.Write(getBytes<RogueMmStruct>(m_rogueMmTable[i]));
                        }
                    }
                }
            }
        }
    }
}
