/*
 * Turns syslog interference reports into SNMP traps and keeps the most recent ones in a fixed
 * 32-record table written to a memory-mapped file. ProcessMessage picks out matching lines, parses
 * numeric fields by word position, drops stored events older than the configured timeout, caps the
 * list at 32, sets the inherited trap bindings and sends the trap, then SetMmFile rebuilds the
 * table. The constructor resets and writes the table first, so the file holds an empty table
 * before any event arrives.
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
    /// SIEM jamming event data. 
    /// </summary>
    public class SiemJammingEventInfo
    {
        public SiemJammingEventInfo(int jammingType, int frequency, int rssi, int noiseFloor, int load, string hostIp, DateTime timeStamp)
        {
            JammingType = jammingType;
            Frequency = frequency;
            Rssi = rssi;
            NoiseFloor = noiseFloor;
            Load = load;
            HostIp = hostIp;
            Time = timeStamp;
        }

        public int JammingType
        {
            set;
            get;
        }

        public int Frequency
        {
            set;
            get;
        }

        public int Rssi
        {
            set;
            get;
        }
        
        public int NoiseFloor
        {
            set;
            get;
        }

        public int Load
        {
            set;
            get;
        }

        public string HostIp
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

    //struct definition for shared memory file
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct JammingMmStruct
    {
        /// <summary>
        /// Sequential layout with Pack = 1 gives 36 bytes per marshaled record: five 4-byte ints,
        /// then the 16-byte HostIp array, with no padding.
        /// </summary>
        public int JammingType;
        public int Frequency;
        public int Rssi;
        public int NoiseFloor;
        public int Load;
        /// <summary>
        /// HostIp occupies a fixed 16 bytes when marshaled; every assignment in this file builds it
        /// with length 16 to match.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] HostIp;
    }

    public class SiemProcJamming : SiemProc
    {
        /// <summary>
        /// Resolved once per instance; every WriteMmFile opens this same file.
        /// </summary>
        private string JAMMING_MM_NAME = InitMemoryMapFileLocation("JammingMM");
        private const int JAMMING_MM_ARRAY_SIZE = 32;
        /// <summary>
        /// Reused buffer mirroring the file; its length, not m_events.Count, decides how many
        /// records each write emits.
        /// </summary>
        private JammingMmStruct[] m_jammingTable = new JammingMmStruct[JAMMING_MM_ARRAY_SIZE];
        /// <summary>
        /// Stored events in arrival order, oldest at index 0, at most 32 after each ProcessMessage.
        /// </summary>
        private List<SiemJammingEventInfo> m_events = new List<SiemJammingEventInfo>();

        public SiemProcJamming()
        {
            ResetMmFile();
            WriteMmFile();
        }

        public static byte[] Serialize<T>(T data) where T : struct
        {
            var formatter = new BinaryFormatter();
            var stream = new MemoryStream();

            formatter.Serialize(stream, data);
            return stream.ToArray();
        }

        public override void ProcessMessage(LogMessage log)
        {
            // Case-sensitive substring test; any other message is ignored without logging.
            if (log.Message.Contains("Interference detected"))
            {
                Singleton<Logger>.Instance.LogInfo("Jamming event detected.");

                try
                {
                    // Split on single spaces keeps empty entries for repeated spaces, which shifts
                    // every index below; fewer than 18 words throws IndexOutOfRangeException and a
                    // non-numeric or out-of-range word throws, both caught below before m_events
                    // changes.
                    var field = log.Message.Split(' ');

                    int jammingType = GetJammingType(field[2]);
                    int frequency = Convert.ToInt32(field[7]);
                    int rssi = Convert.ToInt32(field[13]);
                    int noiseFloor = Convert.ToInt32(field[15]);
                    int load = Convert.ToInt32(field[17]);

                    //events that are old enough to be removed from the list.
                    m_events.RemoveAll(x => DateTime.Now.Subtract(x.Time).TotalSeconds > Singleton<AppConfiguration>.Instance.JammingEventTimeout);

                    // After aging, a full list drops its oldest entry so the add below keeps the
                    // count at 32; e.g. 32 fresh events plus a new one leaves events 2 to 33.
                    if (m_events.Count == JAMMING_MM_ARRAY_SIZE)
                    {
                        m_events.RemoveAt(0);
                    }

                    // Time comes from DateTime.Now, not log.Time, so the timeout counts from
                    // processing here.
                    m_events.Add(new SiemJammingEventInfo(jammingType, frequency, rssi, noiseFloor, load, log.Host, DateTime.Now));

                    // m_bindings is replaced in full for each trap, before SendTrap is called; the
                    // first binding carries 0 and the rest carry the sending host and the parsed
                    // values.
                    m_bindings = new List<Lextm.SharpSnmpLib.Variable>
					{
						//snmpTrapOID.0
						new Lextm.SharpSnmpLib.Variable(new Lextm.SharpSnmpLib.ObjectIdentifier(new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 5, 0 }),
							new Lextm.SharpSnmpLib.Integer32(0)),	
						//JammingDeviceIPPrimary
						new Lextm.SharpSnmpLib.Variable(new Lextm.SharpSnmpLib.ObjectIdentifier(new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 1, 0 }),
    						new Lextm.SharpSnmpLib.OctetString(log.Host)),	
						//JammingType
						new Lextm.SharpSnmpLib.Variable(new Lextm.SharpSnmpLib.ObjectIdentifier(new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 6, 0 }),
							new Lextm.SharpSnmpLib.Integer32(jammingType)),
						//JammingFrequency
						new Lextm.SharpSnmpLib.Variable(new Lextm.SharpSnmpLib.ObjectIdentifier(new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 7, 0 }),
							new Lextm.SharpSnmpLib.Integer32(frequency)),
						//JammingRssi
						new Lextm.SharpSnmpLib.Variable(new Lextm.SharpSnmpLib.ObjectIdentifier(new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 8, 0 }),
							new Lextm.SharpSnmpLib.Integer32(rssi)),
						//JammingNoiseFloor
						new Lextm.SharpSnmpLib.Variable(new Lextm.SharpSnmpLib.ObjectIdentifier(new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 9, 0 }),
							new Lextm.SharpSnmpLib.Integer32(noiseFloor)),
						//JammingLoad
						new Lextm.SharpSnmpLib.Variable(new Lextm.SharpSnmpLib.ObjectIdentifier(new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 18, 0 }),
							new Lextm.SharpSnmpLib.Integer32(load)),
					};

                    // If SendTrap throws, the event stays in m_events but the file is not
                    // rewritten until a later message succeeds.
                    SendTrap(1);

                    SetMmFile();
                }
                catch (Exception ex)
                {
                    // Parse and send failures are reported at Info level and the message is
                    // dropped.
                    Singleton<Logger>.Instance.LogInfo("Failed to send jamming trap. " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Maps the third word of the message to a type code 1 to 9; matching is exact and
        /// case-sensitive, and any other word yields 0 instead of failing, so the trap is still
        /// sent.
        /// </summary>
        private int GetJammingType(string interference)
        {
            switch (interference)
            {
                case "MWO":
                    return 1;
                case "CW":
                    return 2;
                case "WIFI":
                    return 3;
                case "DECT2":
                    return 4;
                case "DECT5":
                    return 5;
                case "BT":
                    return 6;
                case "FHSS":
                    return 7;
                case "CHANLOADHIGH":
                    return 8;
                case "CHANLOADMEDIUM":
                    return 9;
                default:
                    return 0;
            }
        }

        private void SetMmFile()
        {
            // Resetting first clears slots left from a longer earlier list, so after aging shrinks
            // m_events the trailing records no longer show removed events.
            ResetMmFile();

            // Slot i holds m_events[i], so the oldest event sits in record 0.
            for (int i = 0; i < m_events.Count && i < JAMMING_MM_ARRAY_SIZE; i++)
            {
                m_jammingTable[i].JammingType = m_events[i].JammingType;
                m_jammingTable[i].Frequency = m_events[i].Frequency;
                m_jammingTable[i].Rssi = m_events[i].Rssi;
                m_jammingTable[i].NoiseFloor = m_events[i].NoiseFloor;
                m_jammingTable[i].Load = m_events[i].Load;
                m_jammingTable[i].HostIp = StringToByteArray(m_events[i].HostIp, 16);
            }

            WriteMmFile();
        }

        /// <summary>
        /// Only the in-memory table changes; the file is updated when WriteMmFile runs.
        /// </summary>
        private void ResetMmFile()
        {
            for (int i = 0; i < JAMMING_MM_ARRAY_SIZE; i++)
            {
                m_jammingTable[i].JammingType = 0;
                m_jammingTable[i].Frequency = 0;
                m_jammingTable[i].Rssi = 0;
                m_jammingTable[i].NoiseFloor = 0;
                m_jammingTable[i].Load = 0;
                m_jammingTable[i].HostIp = StringToByteArray("", 16);
            }
        }

        private void WriteMmFile()
        {
            // OpenOrCreate with capacity 4096 maps the existing file or creates it, growing a
            // smaller file to 4096 bytes; records are written from offset 0 and bytes past them
            // are left as they are.
            using (var mmFile = MemoryMappedFile.CreateFromFile(JAMMING_MM_NAME, FileMode.OpenOrCreate, "shared", 4096))
            {
                using (MemoryMappedViewStream mmStream = mmFile.CreateViewStream())
                {
                    using (BinaryWriter writer = new BinaryWriter(mmStream))
                    {
                        for (int i = 0; i < JAMMING_MM_ARRAY_SIZE; i++)
                        {
                            // Records are converted by the inherited getBytes and written back to
                            // back, so record i starts at i times the record size.
                            writer.Write(getBytes(m_jammingTable[i]));
                        }
                    }
                }
            }
        }
    }
}
