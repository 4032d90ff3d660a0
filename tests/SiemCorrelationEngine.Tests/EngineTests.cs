/*
 * Runs SiemEngine end to end. The tests write appconfig.xml, start the engine, send syslog over
 * loopback UDP, then check the relayed copy, the traps and the logs. WriteConfig gives each run
 * free UDP ports for the syslog listener and the relay. The last test starts the built program
 * inside a pseudo-terminal and stops it with a key press.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace SiemCorrelationEngine.Tests
{
    /// <summary>
    /// The engine as Program.Main starts it: appconfig.xml in the working folder, syslog over UDP.
    /// </summary>
    public class EngineTests
    {
        /// <summary>
        /// Its trap is told apart from the samples' traps by the loopback host among its bindings.
        /// </summary>
        const string JAMMING = "APSPECTRAL[1]: WARNING! MWO Interference detected at channel 36 ( 5180Hz ) ( RSSI -70 NF -95 LOAD 50 )";

        /// <summary>
        /// Writes an appconfig.xml that sends only to this machine, with ports of its own.
        /// </summary>
        static AppConfiguration WriteConfig(string folder)
        {
            AppConfiguration cfg = TestSupport.LoopbackDefaults();
            cfg.Port = TestSupport.FreeUdpPort();
            cfg.RelayPort = TestSupport.FreeUdpPort();
            // A distinct community lets the test confirm that traps carry the configured one.
            cfg.SnmpCommunity = "engine-community";

            // Path.Combine returns the second path when it is rooted. Where it isn't, as on Unix,
            // this becomes a folder literally named "C:\siem" inside folder.
            Directory.CreateDirectory(Path.Combine(folder, "C:\\siem"));
            XmlConfig xml = new XmlConfig();
            xml.StartCfgWrite(Path.Combine(folder, "appconfig.xml"));
            xml.SaveCfgItem("config", cfg);
            xml.EndCfgWrite();
            return cfg;
        }

        static void SendSyslog(int port, string datagram)
        {
            // Bound to loopback, so the engine sees the sender as 127.0.0.1.
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                byte[] data = Encoding.ASCII.GetBytes(datagram);
                udp.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, port));
            }
        }

        [Fact]
        public void StartRunsTheSamplesThenRelaysAndDetectsReceivedSyslog()
        {
            AppConfiguration cfg = WriteConfig(".");
            using (UdpClient relay = new UdpClient(new IPEndPoint(IPAddress.Loopback, cfg.RelayPort)))
            using (TrapReceiver traps = new TrapReceiver())
            {
                string started = TestSupport.Console(() => new SiemEngine().Start());
                Assert.Contains("Starting SIEM Engine V" + Version.FullVersion, started);
                // Shows that Start loaded the written file into the shared settings.
                Assert.Equal(cfg.Port, Singleton<AppConfiguration>.Instance.Port);

                SendSyslog(cfg.Port, "<134>Dec 14 02:55:00 " + JAMMING);

                relay.Client.ReceiveTimeout = 10000;
                IPEndPoint from = null;
                Assert.Equal("<134>Dec 14 02:55:00 127.0.0.1 " + JAMMING, Encoding.ASCII.GetString(relay.Receive(ref from)));

                // The samples are queued first, so their traps come before the one for the datagram.
                HashSet<int> sampleIds = new HashSet<int>();
                Trap trap;
                // Next returns null after 30 seconds with no trap, which ends the loop. Any trap
                // that has no loopback binding is counted as a sample.
                while ((trap = traps.Next(30000)) != null && !trap.Bindings.Exists(b => TestSupport.LOOPBACK.Equals(b.Value)))
                {
                    sampleIds.Add(trap.Id);
                }
                Assert.NotNull(trap);
                Assert.Subset(sampleIds, new HashSet<int> { 1, 2, 4, 5, 6, 7, 8 });
                // The datagram holds a jamming message, so its trap id is 1.
                Assert.Equal(1, trap.Id);
                Assert.Equal("engine-community", trap.Community);
            }
        }

        [Fact]
        public void EveryMessageAndItsNumberedWordsAreLogged()
        {
            AppConfiguration cfg = WriteConfig(".");
            // The defaults this settings object starts from are expected to log every message.
            Assert.True(cfg.DebugLogallMessages);
            string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logfile.txt");
            // A fresh word keeps a line from an earlier run's log from matching.
            string word = Guid.NewGuid().ToString("N");
            string expected = "message=[log every " + word + "] ";

            string console = TestSupport.Console(() =>
            {
                new SiemEngine().Start();
                SendSyslog(cfg.Port, "<13>Dec 14 02:55:00 log every " + word);
                // Polls for up to 300 × 100 ms = 30 seconds until the line reaches the file, while
                // the console is still captured.
                for (int i = 0; i < 300 && !(File.Exists(logFile) && File.ReadAllText(logFile).Contains(expected)); i++)
                {
                    Thread.Sleep(100);
                }
            });

            string file = File.ReadAllText(logFile);
            foreach (string log in new[] { console, file })
            {
                Assert.Contains("host=[127.0.0.1] ", log);
                Assert.Contains(expected, log);
                // The numbered words start after the timestamp, so "Dec 14 02:55:00" is not among
                // them.
                Assert.Contains("[0]=[log] [1]=[every] [2]=[" + word + "] ", log);
            }
        }

        /// <summary>
        /// The program itself, in a terminal (script gives it one), ends on a key press.
        /// </summary>
        [Fact]
        public void AKeyPressStopsTheProgram()
        {
            string folder = Path.Combine(Path.GetTempPath(), "siem-stop-" + Guid.NewGuid().ToString("N"));
            WriteConfig(folder);
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SiemCorrelationEngine.exe");

            // script runs mono under a pseudo-terminal: -q quiet, -f flush output, -e return the
            // child's exit status, -c the command. Its transcript goes to /dev/null.
            ProcessStartInfo info = new ProcessStartInfo("script", "-qfec \"mono '" + exe + "'\" /dev/null");
            info.WorkingDirectory = folder;
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            using (Process program = Process.Start(info))
            {
                string line;
                // Reads until the start banner; null means the output ended first.
                while ((line = program.StandardOutput.ReadLine()) != null && !line.Contains("Starting SIEM Engine V"))
                {
                }
                Assert.NotNull(line);
                // Still running after one second, so the program is waiting for input.
                Assert.False(program.WaitForExit(1000));

                // A single character with no newline is expected to be enough to stop it.
                program.StandardInput.Write("x");
                program.StandardInput.Flush();
                // ReadToEnd returns once the program closes its output.
                Assert.Contains("Stoping SIEM Engine...", program.StandardOutput.ReadToEnd());
                Assert.True(program.WaitForExit(10000));
            }
        }
    }
}
