using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.MemoryMappedFiles;
using System.IO;
using Lextm.SharpSnmpLib;

namespace SiemCorrelationEngine
{
	public class WlanAttackEventInfo
	{
		// Aruba specific attributes
		public string DetectorIp { get; set; }
		public string ApMac { get; set; } // AP Mac Address
		public string AttackerMac { get; set; } // attacker Mac Address
		public int AttackType { get; set; } // 0 normal, broadcast
		public int AttackCount { get; set; } // Aruba report result as a count
		public DateTime Time { get; set; }
		public WlanAttackEventInfo(string detectorIp, string apMac, string attackerMac,
				int attackType, int attackCount, DateTime timeStamp)
		{
			this.DetectorIp = detectorIp;
			this.ApMac = apMac;
			this.AttackerMac = attackerMac;
			this.AttackType = attackType;
			this.AttackCount = attackCount;
			this.Time = timeStamp;
		}
	}
	/// <summary>
	/// This class is written for Aruba AP WLAN attack TRAP processing
	/// </summary>
	public class SiemProcWlanAttack : SiemProc
	{
		/// <summary>
		/// Matchine constants
		/// </summary>
		private const int WLAN_ATTACK_MM_ARRAY_SIZE = 32;

		/// <summary>
		/// WLAN attack memory mapped file name
		/// </summary>
		private string WLAN_ATTACK_MM_NAME = SiemProc.InitMemoryMapFileLocation("WlanAttackMM");

		/// <summary>
		/// WLAN attack shared memory table
		/// </summary>
		private WlanAttackMmStruct[] m_wlanAttackMmTable = new WlanAttackMmStruct[WLAN_ATTACK_MM_ARRAY_SIZE];

		/// <summary>
		/// WLAN attack event information
		/// </summary>
		private List<WlanAttackEventInfo> m_events = new List<WlanAttackEventInfo>();

		/// <summary>
		/// Constructure
		/// </summary>
		public SiemProcWlanAttack()
			: base()
		{
			// Clears any rows left in the mapped file so readers start from an empty table.
			ResetMmFile();
			WriteMmFile();
		}

		/// <summary>
		/// Override method
		/// </summary>
		/// <param name="log">The log message</param>
		public override void ProcessMessage(LogMessage log)
		{
			// see ArubaOS_MIB_6.2.0.x /wlsxTrap.txt  
			// processing WLAN attack on the switch level
			if (log.Message.Contains("WLAN attack detected."))
			{
				Singleton<Logger>.Instance.LogInfo("WLAN attack detected.");
				try
				{
					// Fields are read by word position: type at 7, AP MAC at 13, attacker MAC at
					// 16, count at 19; other layouts throw and are only logged.
					string[] split = log.Message.Split(' ');
					int attackType = Convert.ToInt32(split[7]);
					string apMac = split[13];
					string attackerMac = split[16];
					// The count is the last token, so its newline is stripped before parsing.
					int attackCount = Convert.ToInt32(split[19].Replace("\n", ""));

					// Expired events are dropped before the size check, so aged entries free room
					// before the oldest live one is evicted.
					m_events.RemoveAll(x =>
					{
						TimeSpan ts = DateTime.Now.Subtract(x.Time);
						// in seconds
						return (ts.TotalSeconds > Singleton<AppConfiguration>.Instance.WlanAttackEventTimeout);
					});

					// Keeps at most 32 events; the oldest is removed first since events are
					// appended in time order.
					if (m_events.Count == WLAN_ATTACK_MM_ARRAY_SIZE)
					{
						m_events.RemoveAt(0);
					}

					// Every attack message is recorded, with no deduplication by MAC.
					m_events.Add(new WlanAttackEventInfo(log.Host, apMac, attackerMac, attackType, attackCount, DateTime.Now));

					// send TRAP
					m_bindings = new List<Variable>()
				{
					// Aruba private MIB
					// this is the actual trap type
					// enterprise.wlsxSwitchWMSAPClientWlanAttack. 
					// Do not remove.
					new Variable(new ObjectIdentifier(
					new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 5, 0}), 
					new Integer32(0)),

					new Variable(new ObjectIdentifier(
					new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 1, 0}), 
					new OctetString(log.Host)),
                    // this is the Mac address of the AP
					new Variable(new ObjectIdentifier(
					new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 10, 0}), 
					new OctetString(apMac)),

					new Variable(new ObjectIdentifier(
					new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 12, 0}), 
					new OctetString(attackerMac)),

					new Variable(new ObjectIdentifier(
					new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 11, 0}), 
					new Integer32(attackType)),

					new Variable(new ObjectIdentifier(
					new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 27, 0}), 
					new Integer32(attackCount))
				};
					SendTrap(TrapCodes.WLAN_ATTACK);
					// Runs only if SendTrap returns normally; an exception skips the shared memory
					// update.
					SetMmFile();

				}
				catch (Exception e)
				{
					Singleton<Logger>.Instance.LogInfo("Failed to send wlan attack TRAP. " + e.Message);
				}
			}

		}

		/// <summary>
		/// Fill the shared memory object with the wlan attack information
		/// </summary>
		private void SetMmFile()
		{
			// clear the memory table first
			ResetMmFile();

			for (int i = 0; i < m_events.Count; i++)
			{
				// Backstop only; the list never exceeds the table size.
				if (i == WLAN_ATTACK_MM_ARRAY_SIZE)
					break;
				m_wlanAttackMmTable[i].DetectorIp = StringToByteArray(
					m_events[i].DetectorIp, WLAN_ATTACK_MM_ARRAY_SIZE);

				m_wlanAttackMmTable[i].ApMac = StringToByteArray(
					m_events[i].ApMac, WLAN_ATTACK_MM_ARRAY_SIZE);

				m_wlanAttackMmTable[i].AttackerMac = StringToByteArray(
					m_events[i].AttackerMac, WLAN_ATTACK_MM_ARRAY_SIZE);

				m_wlanAttackMmTable[i].AttackType = m_events[i].AttackType;

				m_wlanAttackMmTable[i].AttackCount = m_events[i].AttackCount;
			}
			WriteMmFile();
		}

		/// <summary>
		/// Reset SOAP Memory mapped file structure
		/// </summary>
		private void ResetMmFile()
		{
			for (int i = 0; i < WLAN_ATTACK_MM_ARRAY_SIZE; i++)
			{
				m_wlanAttackMmTable[i].DetectorIp =
					StringToByteArray("", WLAN_ATTACK_MM_ARRAY_SIZE);
				m_wlanAttackMmTable[i].ApMac =
					StringToByteArray("", WLAN_ATTACK_MM_ARRAY_SIZE);
				m_wlanAttackMmTable[i].AttackerMac =
					StringToByteArray("", WLAN_ATTACK_MM_ARRAY_SIZE);
				m_wlanAttackMmTable[i].AttackType = 0;
				m_wlanAttackMmTable[i].AttackCount = 0;
			}
		}

		/// <summary>
		/// Write to shared memory
		/// </summary>
		private void WriteMmFile()
		{
			// Same 8192 byte layout as the rogue file: 32 rows of up to 256 bytes.
			using (MemoryMappedFile sharedMemoryFile =
				MemoryMappedFile.CreateFromFile(WLAN_ATTACK_MM_NAME, FileMode.OpenOrCreate, "shared", WLAN_ATTACK_MM_ARRAY_SIZE * 8 * 32))
			{
				using (MemoryMappedViewStream writerStream = sharedMemoryFile.CreateViewStream())
				{
					using (BinaryWriter binaryWriter = new BinaryWriter(writerStream))
					{
						for (int i = 0; i < WLAN_ATTACK_MM_ARRAY_SIZE; i++)
						{
							binaryWriter.Write(getBytes<WlanAttackMmStruct>(m_wlanAttackMmTable[i]));
						}
					}
				}
			}
		}
	}
}
