using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.MemoryMappedFiles;
using System.IO;
using Lextm.SharpSnmpLib;

namespace SiemCorrelationEngine
{
	public class WlcRadiusLoginEventInfo
	{
		public string HostIp { get; set; }
		public string AttackerIp { get; set; } // attacker IP address
		public string Username { get; set; } // attacker input username
		public DateTime Time { get; set; }
		public WlcRadiusLoginEventInfo(string hostIp, string attackerIp, string username, 
			DateTime timeStamp)
		{
			this.HostIp = hostIp;
			this.AttackerIp = attackerIp;
			this.Username = username;
			this.Time = timeStamp;
		}
	}
	/// <summary>
	/// This class is written for Aruba WLC using a Cisco ACS server for radius authentication
	/// Due to functioning limitation of the Cisco ACS, the Aruba WLC events have to be parsed and
	/// info extracted/forwarded by this SIEM
	/// </summary>
	public class SiemProcWlcRadiusLogin : SiemProc
	{
		private const int WLCRADIUS_MM_ARRAY_SIZE = 32;

		private string WLCRADIUS_MM_NAME = SiemProc.InitMemoryMapFileLocation("WlcRadiusMM");

		private WlcRadiusLoginMmStruct[] m_mmTable = new WlcRadiusLoginMmStruct[WLCRADIUS_MM_ARRAY_SIZE];

		private List<WlcRadiusLoginEventInfo> m_events = new List<WlcRadiusLoginEventInfo>();

		/// <summary>
		/// Constructure
		/// </summary>
		public SiemProcWlcRadiusLogin()
			: base()
		{
			ResetMmFile();
			WriteMmFile();
		}

		/// <summary>
		/// Override method
		/// </summary>
		/// <param name="log">The log message</param>
		public override void ProcessMessage(LogMessage log)
		{
			// radius failed login processing
			// e.g. Jan 01 %SID% Sent RADIUS challenge for user id 'admin' from 192.168.1.227
			if (log.Message.IndexOf("sent RADIUS challenge for user id", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				try
				{
					string[] split = log.Message.Split(' ');

					// Fields are positional: the quoted user id is token 7 and the source address
					// token 9.
					string attackerIp = split[9];
					// Surrounding single quotes are removed from the user id.
					string username = split[7].TrimStart(new char[] { '\'' }).TrimEnd(new char[] { '\'' });

					// Failures are counted per pair of reporting host and source address, so one
					// source hitting two controllers is counted separately.
					string key = log.Host + "-" + attackerIp;
					if (m_hash.ContainsKey(key) == false) // new key
					{
						m_hash.Add(key, new List<LogMessage>());
					}

					List<LogMessage> list = m_hash[key] as List<LogMessage>;
					// The new message is added before expiry pruning, so its own Time must fall
					// inside the window or it is pruned too.
					list.Add(log);

					// Only failures within RadiusLoginWindow seconds remain; with the default of 1
					// second, 3 failures must arrive within one second.
					list.RemoveAll(x =>
					{
						TimeSpan ts = DateTime.Now.Subtract(x.Time);
						// in seconds
						return (ts.TotalSeconds > Singleton<AppConfiguration>.Instance.RadiusLoginWindow);
					});

					Singleton<Logger>.Instance.LogInfo("RADIUS failed login detected. count = " + list.Count);
					// At or above the threshold, for example the 3rd failure with the default of
					// 3, one trap is raised.
					if (list.Count >= Singleton<AppConfiguration>.Instance.RadiusLoginThd)
					{
						m_events.RemoveAll(x =>
						{
							TimeSpan ts = DateTime.Now.Subtract(x.Time);
							// in seconds
							return (ts.TotalSeconds > Singleton<AppConfiguration>.Instance.RadiusLoginEventTimeout);
						});

						// Keeps at most 32 events after expired ones are removed, evicting the
						// oldest.
						if (m_events.Count == WLCRADIUS_MM_ARRAY_SIZE)
						{
							m_events.RemoveAt(0);
						}

						m_events.Add(new WlcRadiusLoginEventInfo(log.Host, attackerIp, username, DateTime.Now));

						// send TRAP
						m_bindings = new List<Variable>()
						{
							// Aruba private MIB
							// this is the actual trap type
							// enterprise.eventLoginFailure
							// Do not remove.
							new Variable(new ObjectIdentifier(
							new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 5, 0}),  
							 new Integer32(0)),

							new Variable(new ObjectIdentifier(
							new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 23, 0}), 
							new OctetString(log.Host)),

							new Variable(new ObjectIdentifier(
							new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 22, 0}), 
							new OctetString(attackerIp)),
							
							new Variable(new ObjectIdentifier(
							new uint[] { 1, 3, 6, 1, 4, 1, 9746, 10252, 900, 1, 24, 0}), 
							new OctetString(username))
						};



						SendTrap(TrapCodes.WLC_RADIUS_LOGIN);
						SetMmFile();

						// The counter is cleared after a trap, so a further trap needs another
						// full threshold of failures.
						list.Clear();
					}
				}
				catch (Exception e)
				{
					Singleton<Logger>.Instance.LogInfo("Failed to RADIUS brute force trap. " + e.Message);
				}
			}
		}

		/// <summary>
		/// Fill the shared memory object with the RADIUS login information
		/// </summary>
		private void SetMmFile()
		{
			// clear the memory table first
			ResetMmFile();

			for (int i = 0; i < m_events.Count; i++)
			{
				if (i == WLCRADIUS_MM_ARRAY_SIZE)
					break;

				m_mmTable[i].HostIp =
					StringToByteArray(m_events[i].HostIp, WLCRADIUS_MM_ARRAY_SIZE);

				m_mmTable[i].AttackerIp =
					StringToByteArray(m_events[i].AttackerIp, WLCRADIUS_MM_ARRAY_SIZE);

				m_mmTable[i].Username =
					StringToByteArray(m_events[i].Username, WLCRADIUS_MM_ARRAY_SIZE);
			}
			WriteMmFile();
		}

		/// <summary>
		/// Reset RADIUS Login Memory mapped file structure
		/// </summary>
		private void ResetMmFile()
		{
			for (int i = 0; i < WLCRADIUS_MM_ARRAY_SIZE; i++)
			{
				m_mmTable[i].HostIp = StringToByteArray("", WLCRADIUS_MM_ARRAY_SIZE);
				m_mmTable[i].AttackerIp = StringToByteArray("", WLCRADIUS_MM_ARRAY_SIZE);
				m_mmTable[i].Username = StringToByteArray("", WLCRADIUS_MM_ARRAY_SIZE);
			}
		}

		/// <summary>
		/// Write to memory mapped file
		/// </summary>
		private void WriteMmFile()
		{
			using (MemoryMappedFile sharedMemoryFile =
				MemoryMappedFile.CreateFromFile(WLCRADIUS_MM_NAME, FileMode.OpenOrCreate, "shared", WLCRADIUS_MM_ARRAY_SIZE * 4 * 32))
			{
				using (MemoryMappedViewStream writerStream = sharedMemoryFile.CreateViewStream())
				{
					using (BinaryWriter binaryWriter = new BinaryWriter(writerStream))
					{
						for (int i = 0; i < WLCRADIUS_MM_ARRAY_SIZE; i++)
						{
							binaryWriter.Write(getBytes<WlcRadiusLoginMmStruct>(m_mmTable[i]));
						}
					}
				}
			}
		}
	}


	/// <summary>
	/// This class holds a reporting host, a source address and a time, with no user name.
	/// </summary>
	public class WlcLoginEventInfo
	{
		public string HostIp { get; set; }
		public string AttackerIp { get; set; } // attacker IP address
		public DateTime Time { get; set; }
		public WlcLoginEventInfo(string hostIp, string attackerIp, DateTime timeStamp)
		{
			this.HostIp = hostIp;
			this.AttackerIp = attackerIp;
			this.Time = timeStamp;
		}
	}
}
