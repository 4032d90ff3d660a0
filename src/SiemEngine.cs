/*
 * Runs the engine. Start reads or rebuilds the settings, starts a syslog UDP listener and queues
 * sample messages, then hands a pool thread the loop that drains the queue. The blocking queue is
 * the only link between the listener callback and that loop: the callback adds each received
 * message and relays a copy onward, and the loop passes every message to each processor in turn.
 * All of these read the shared AppConfiguration instance, so Start must finish loading it before
 * the listener is created with its Port.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Threading;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Rebex.Net;

namespace SiemCorrelationEngine
{
    public class SiemEngine
    {
        const string APP_CONFIG_FILE = "appconfig.xml";
        const string APP_CONFIG_FILE_SEC = "config";
        /// <summary>
        /// Filled by Start and by the listener callback, and drained only by ProcessLogs;
        /// BlockingCollection lets both sides use it across threads without extra locks.
        /// </summary>
        BlockingCollection<LogMessage> m_logs;
        /// <summary>
        /// Filled once in Start. Its order is the order in which every message visits the
        /// processors.
        /// </summary>
        List<SiemProc> m_procs;
        
        public void Start()
        {
            // Created before the listener starts, so the callback never sees a null queue.
            m_logs = new BlockingCollection<LogMessage>();

            m_procs = new List<SiemProc>();
            m_procs.Add(new SiemProcJamming());
            m_procs.Add(new SiemProcRogueAp());
            m_procs.Add(new SiemProcWindowsLogin());
            m_procs.Add(new SiemProcWlcLogin());
            m_procs.Add(new SiemProcWlcRadiusLogin());
            m_procs.Add(new SiemProcEthSpoof());
            m_procs.Add(new SiemProcWlanAttack());

            // Try loading the config file
            if (System.IO.File.Exists(APP_CONFIG_FILE))
            {
                // Load config file
                try
                {
                    // Any failure while reading or copying, such as malformed XML, falls to the
                    // catch below, which overwrites the file.
                    AppConfiguration appConfig;
                    
                    XmlConfig cfg = new XmlConfig();
                    cfg.StartCfgRead(APP_CONFIG_FILE);
                    // Reads the config section under the root Configuration element; a missing
                    // section returns false and leaves appConfig at its default instead of
                    // throwing.
                    cfg.RetriveCfgItem(APP_CONFIG_FILE_SEC, out appConfig);
                    cfg.StopCfgRead();
                    Singleton<AppConfiguration>.Instance.Copy(appConfig);
                }
                catch (Exception e)
                {
                    // The existing file is replaced, so an unreadable file is lost and rewritten
                    // from the values left after Reset.
                    Singleton<AppConfiguration>.Instance.Reset();

                    XmlConfig cfg = new XmlConfig();
                    cfg.StartCfgWrite(APP_CONFIG_FILE);
                    cfg.SaveCfgItem(APP_CONFIG_FILE_SEC, Singleton<AppConfiguration>.Instance);
                    cfg.EndCfgWrite();
                }
            }
            else
            {
                // With no file, the reset values are written so that the next start finds one to
                // read.
                Singleton<AppConfiguration>.Instance.Reset();

                XmlConfig cfg = new XmlConfig();
                cfg.StartCfgWrite(APP_CONFIG_FILE);
                cfg.SaveCfgItem(APP_CONFIG_FILE_SEC, Singleton<AppConfiguration>.Instance);
                cfg.EndCfgWrite();
            }

            // Start the syslog server
            SyslogServer server = new SyslogServer(Singleton<AppConfiguration>.Instance.Port);
            server.MessageReceived += new EventHandler<MessageReceivedEventArgs>(SyslogMessageReceived);
            
            // Receive buffer of 52428800 bytes, that is 50 × 1024 × 1024, set before Start.
            server.UdpBufferSize = 52428800;
            // Listening begins here, so real messages can enter the queue between the sample
            // messages queued below.
            server.Start();

            Singleton<Logger>.Instance.LogInfo("Starting SIEM Engine V" + Version.FullVersion);

            // SIEM WLAN ATTACK
            for (var i = 0; i < 32; i++)
            {
                m_logs.Add(new LogMessage(String.Format("192.168.123.{0}", 100),
                    String.Format("APWID[862]: ALERT! WLAN attack detected. TYPE = 0 NAME = BCASTPROBE APMAC = ff:ff:ff:ff:ff:ff ATTACKERMAC = fc:f8:ae:ad:08:{0} count = 2", (10 + i)), DateTime.Now));
            }

            for (var i = 0; i < 32; i++)
            {
                // These sample lines carry the m=1209 token that SiemProcEthSpoof matches; the
                // source MAC endings run 10 to 41, giving 32 distinct MACs, which exactly fills
                // its 32-row table.
                m_logs.Add(new LogMessage(String.Format("192.168.123.{0}", 100),
                    String.Format("=C0EAE4F5F08E time=\"2017-11-16 11:09:14\" fw=0.0.0.0 pri=1 c=32 gcat=6 m=1209 srcMac=d0:17:c2:b6:cc:{0} src=10.7.1.241:63145:X0 srcZone=LAN dstMac=01:00:5e:00:00:fc dst=224.0.0.252:5355 proto=udp/5355 rcvd=50 n=5820 fw_action=\"NA\"", (10 + i)), DateTime.Now));
            }


            // SIEM JAMMING
            for (var i = 0; i < 32; i++)
            {
                m_logs.Add(new LogMessage( String.Format("192.168.123.{0}",(100+i)),
                    String.Format("APSPECTRAL[3417]: WARNING! WIFI Interference detected at channel {0} ( {0}Hz ) ( RSSI {0} NF {0} LOAD {0} )", (10 + i)), DateTime.Now));
            }

            // SIEM ROGUE AP
            for (var i = 0; i < 32; i++)
            {
                m_logs.Add(new LogMessage(String.Format("192.168.123.{0}", (100 + i)),
                    String.Format("APDETECTOR[123]: Found Rogue AP! mac = 82:2A:A8:92:67:{0} freq = {0} MHz (Channel {0}) ssid = ADJUDICATOR5_AC{0}", 10 + i), DateTime.Now));
            }

            // SIEM WLC Radius
            for (var i = 0; i < 32; i++)
            {
                // For each of 32 users, three subnets (j = 0 to 2) each send the same line three
                // times, which gives nine copies per user and 288 lines in all.
                for (var j = 0; j < 3; j++)
                {
                    // Triplicate
                    m_logs.Add(new LogMessage( String.Format("192.168.{1}.{0}",(100+i),j),
                        String.Format(" sent RADIUS challenge for user id 'testuser{0}' to 10.7.1.{0} ", (100 + i)), DateTime.Now));
                    m_logs.Add(new LogMessage(String.Format("192.168.{1}.{0}", (100 + i), j),
                        String.Format(" sent RADIUS challenge for user id 'testuser{0}' to 10.7.1.{0} ", (100 + i)), DateTime.Now));
                    m_logs.Add(new LogMessage(String.Format("192.168.{1}.{0}", (100 + i), j),
                        String.Format(" sent RADIUS challenge for user id 'testuser{0}' to 10.7.1.{0} ", (100 + i)), DateTime.Now));
                }
            }

            // SIEM WLC Login
            for (var i = 0; i < 32; i++)
            {
                // Same 3 × 3 pattern: 288 login failure lines, nine per source address.
                for (var j = 0; j < 3; j++)
                {
                    // Triplicate
                    m_logs.Add(new LogMessage(String.Format("192.168.{1}.{0}", (100 + i), j),
                        String.Format(": Webconfig: login failure via HTTP from 10.7.1.{0}. ", (100 + i)), DateTime.Now));
                    m_logs.Add(new LogMessage(String.Format("192.168.{1}.{0}", (100 + i), j),
                        String.Format(": Webconfig: login failure via HTTP from 10.7.1.{0}. ", (100 + i)), DateTime.Now));
                    m_logs.Add(new LogMessage(String.Format("192.168.{1}.{0}", (100 + i), j),
                        String.Format(": Webconfig: login failure via HTTP from 10.7.1.{0}. ", (100 + i)), DateTime.Now));
                }
            }

            // SIEM WINLOGIN
            for (var i = 0; i < 32; i++)
            {
                for (var j = 0; j < 3; j++)
                {
                    // Triplicate
                    m_logs.Add(new LogMessage(String.Format("192.168.{1}.{0}", (100 + i), j),
                        String.Format("192.168.1.{0} An account failed to log on", (100 + i)), DateTime.Now));
                    m_logs.Add(new LogMessage(String.Format("192.168.{1}.{0}", (100 + i), j),
                        String.Format("192.168.1.{0} An account failed to log on", (100 + i)), DateTime.Now));
                    m_logs.Add(new LogMessage(String.Format("192.168.{1}.{0}", (100 + i), j),
                        String.Format("192.168.1.{0} An account failed to log on", (100 + i)), DateTime.Now));
                }
            }

            // The consumer starts only after all samples are queued, so they are processed in
            // queue order, together with any syslog lines already received.
            ThreadPool.QueueUserWorkItem((unused) => { ProcessLogs(); });
        }

        /// <summary>
        /// Writes a log line and nothing more.
        /// </summary>
        public void Stop()
        {
            Singleton<Logger>.Instance.LogInfo("Stoping SIEM Engine...");
        }

        /// <summary>
        /// Loops forever on a pool thread. TryTake waits up to 1000 ms, so an empty queue only
        /// makes the loop wake once a second. Each message goes to every processor in m_procs order
        /// on this one thread, so processors are never called concurrently from here.
        /// </summary>
        public void ProcessLogs()
        {
            while (true)
            {
                LogMessage msg;
                if (m_logs.TryTake(out msg, 1000))
                {
                    if (Singleton<AppConfiguration>.Instance.DebugLogallMessages)
                    {
                        // Debug output is two lines: the raw fields, then each space-separated
                        // token with its index. For example, "a b" gives [0]=[a] [1]=[b], and
                        // consecutive spaces give empty tokens.
                        string[] tmp = msg.Message.Split(' ');
                        string log = "DEBUG ===== ";
                        int cnt = 0;
                        log += String.Format("host=[{0}] ",msg.Host);
                        log += String.Format("time=[{0}] ",msg.Time);
                        log += String.Format("message=[{0}] ",msg.Message);
                        Singleton<Logger>.Instance.LogInfo(log);
                        log = "DEBUG ===== ";
                        foreach (string t in tmp) {
                            log += String.Format("[{0}]=[{1}] ", cnt, t);
                            cnt++;
                        }
                        Singleton<Logger>.Instance.LogInfo(log);
                    }

                    foreach (SiemProc proc in m_procs)
                    {
                        proc.ProcessMessage(msg);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the listener's side for each datagram. It only queues and relays the message,
        /// leaving all analysis to ProcessLogs.
        /// </summary>
        void SyslogMessageReceived(object sender, MessageReceivedEventArgs args)
        {
            try
            {
                // The syslog text is assumed to begin with a 15-character timestamp and a space.
                // Text after index 16 is the message, and a shorter text throws and is logged
                // below.
                LogMessage log = new LogMessage(
                    args.Message.RemoteEndPoint.Address.ToString(),
                    args.Message.Text.Substring(16), DateTime.Now);
                // The first 15 characters are kept as the timestamp for the relayed copy.
                string date = args.Message.Text.Substring(0, 15);

                // The message is queued before the relay is scheduled, so processing never waits
                // on the relay send.
                m_logs.Add(log);

                // The relay runs on the pool and sends the original timestamp, facility and
                // severity, with the sender's address as the host.
                ThreadPool.QueueUserWorkItem((unused) => {SyslogClient.Send(Singleton<AppConfiguration>.Instance.RelayIp, Singleton<AppConfiguration>.Instance.RelayPort, date, log.Host, (int)args.Message.Facility, (int)args.Message.Severity, log.Message); });
                return;
            }
            catch (Exception e)
            {
                Singleton<Logger>.Instance.LogInfo("Failed to handle syslog message. " + e.Message);
            }
        }
    }
}
