/*
 * Drives each detector with one realistic message, then checks the SNMP trap it sends and the
 * fixed-size row it writes. trap[n] picks a bound value by number. The sending host appears at 1
 * for jamming, rogue AP and WLAN attack, at 19 for Windows and WLC, at 23 for RADIUS and at 16 for
 * spoofing. Rows are read at byte offsets through TestSupport.Row, Ints and Texts. Each test first
 * calls TestSupport.Loopback.
 */
using System;
using Xunit;

namespace SiemCorrelationEngine.Tests
{
    /// <summary>
    /// Each detector as SiemEngine runs it: one ProcessMessage per received message, read back
    /// from the trap on 127.0.0.1:162 and the row in its file under C:\siem.
    /// </summary>
    public class DetectorTests
    {
        /// <summary>
        /// Used as the LogMessage host; each test expects it in both the trap and the row.
        /// </summary>
        const string HOST = "10.9.0.1";

        static void Process(SiemProc detector, string message)
        {
            detector.ProcessMessage(new LogMessage(HOST, message, DateTime.Now));
        }

        [Fact]
        public void JammingSendsTrapOneAndListsTheEvent()
        {
            TestSupport.Loopback();
            using (TrapReceiver traps = new TrapReceiver())
            {
                Process(new SiemProcJamming(), "APSPECTRAL[1]: WARNING! MWO Interference detected at channel 36 ( 5180Hz ) ( RSSI -70 NF -95 LOAD 50 )");

                Trap trap = traps.Next();
                Assert.Equal(1, trap.Id);
                Assert.Equal(HOST, trap[1]);
                // Integer bindings come back as long. The type is 1 for MWO, its index in the word
                // list of the next test. Channel 36, RSSI -70, NF -95 and load 50 are taken from
                // the message, while 5180Hz is not checked.
                Assert.Equal(new object[] { 1L, 36L, -70L, -95L, 50L }, new[] { trap[6], trap[7], trap[8], trap[9], trap[18] });

                byte[] row = TestSupport.Row("JammingMM", 36, 0);
                // A jamming row has five 4-byte integers at offsets 0 to 16, then the host in 16
                // bytes at offset 20: 36 bytes in all.
                Assert.Equal(new[] { 1, 36, -70, -95, 50 }, TestSupport.Ints(row, 0, 4, 8, 12, 16));
                Assert.Equal(HOST, TestSupport.Text(row, 20, 16));
            }
        }

        [Fact]
        public void EachJammingWordMapsToItsType()
        {
            TestSupport.Loopback();
            // Each word's index is the type number expected for it; for example, CW gives 2.
            string[] words = { "OTHER", "MWO", "CW", "WIFI", "DECT2", "DECT5", "BT", "FHSS", "CHANLOADHIGH", "CHANLOADMEDIUM" };
            SiemProcJamming detector = new SiemProcJamming();
            using (TrapReceiver traps = new TrapReceiver())
            {
                for (int type = 0; type < words.Length; type++)
                {
                    Process(detector, "A: WARNING! " + words[type] + " Interference detected at channel 1 ( 1Hz ) ( RSSI 1 NF 1 LOAD 1 )");
                    Assert.Equal((long)type, traps.Next()[6]);
                }
            }
        }

        [Fact]
        public void RogueApFoundIsListedAndLostIsUnlisted()
        {
            TestSupport.Loopback();
            SiemProcRogueAp detector = new SiemProcRogueAp();
            using (TrapReceiver traps = new TrapReceiver())
            {
                Process(detector, "APDETECTOR[1]: Found Rogue AP! mac = 82:2A:A8:92:67:01 freq = 2412 MHz (Channel 1) ssid = Rogue1");

                Trap trap = traps.Next();
                Assert.Equal(TrapCodes.ROGUE_AP_FOUND, trap.Id);
                // The SSID is bound at 3 and the frequency at 4, so the expected order differs
                // from the message order.
                Assert.Equal(new object[] { HOST, "82:2A:A8:92:67:01", 2412L, "Rogue1" }, new[] { trap[1], trap[2], trap[4], trap[3] });
                byte[] row = TestSupport.Row("RogueMM", 132, 0);
                Assert.Equal(new[] { 2412 }, TestSupport.Ints(row, 0));
                // A RogueMM row has the frequency at 0, the host in 32 bytes at 4, the MAC in 32
                // bytes at 36 and the SSID in 64 bytes at 68: 132 bytes.
                Assert.Equal(new[] { HOST, "82:2A:A8:92:67:01", "Rogue1" }, new[] { TestSupport.Text(row, 4, 32), TestSupport.Text(row, 36, 32), TestSupport.Text(row, 68, 64) });

                // The lost message carries no frequency. Its trap binds host, MAC and SSID, and
                // the row's MAC field is expected to be emptied.
                Process(detector, "APDETECTOR[1]: Lost Rogue AP! mac = 82:2A:A8:92:67:01 ssid = Rogue1");

                trap = traps.Next();
                Assert.Equal(TrapCodes.ROGUE_AP_LOST, trap.Id);
                Assert.Equal(new object[] { HOST, "82:2A:A8:92:67:01", "Rogue1" }, new[] { trap[1], trap[2], trap[3] });
                Assert.Equal("", TestSupport.Text(TestSupport.Row("RogueMM", 132, 0), 36, 32));
            }
        }

        /// <summary>
        /// One short of the threshold sends nothing; the threshold sends once and clears the count.
        /// </summary>
        static Trap BruteForce(SiemProc detector, string message, int threshold, TrapReceiver traps)
        {
            // With a threshold of 3, two messages send nothing and the third sends one trap. The
            // fourth also sends nothing, because after the trap the count starts again at 1.
            for (int i = 1; i < threshold; i++)
            {
                Process(detector, message);
            }
            traps.None();

            Process(detector, message);
            Trap trap = traps.Next();

            Process(detector, message);
            traps.None();
            return trap;
        }

        [Fact]
        public void WindowsLoginBruteForceSendsTrapSixAndListsTheSource()
        {
            AppConfiguration cfg = TestSupport.Loopback();
            using (TrapReceiver traps = new TrapReceiver())
            {
                Trap trap = BruteForce(new SiemProcWindowsLogin(), "10.2.0.5 An account failed to log on", cfg.BruteForceLoginThd, traps);

                Assert.Equal(6, trap.Id);
                // The count is bound at 21 and equals the threshold.
                Assert.Equal(new object[] { HOST, "10.2.0.5", (long)cfg.BruteForceLoginThd }, new[] { trap[19], trap[20], trap[21] });
                byte[] row = TestSupport.Row("WinLoginMM", 64, 0);
                // Texts reads 32-byte strings at the listed offsets: the host at 0, the source at
                // 32.
                Assert.Equal(new[] { HOST, "10.2.0.5" }, TestSupport.Texts(row, 32, 0, 32));
            }
        }

        [Fact]
        public void WlcLoginBruteForceSendsTrapSevenAndListsTheSource()
        {
            AppConfiguration cfg = TestSupport.Loopback();
            using (TrapReceiver traps = new TrapReceiver())
            {
                Trap trap = BruteForce(new SiemProcWlcLogin(), ": Webconfig: login failure via HTTP from 10.2.0.6 port 443", cfg.BruteForceLoginThd, traps);

                Assert.Equal(7, trap.Id);
                // WLC binds the source at 22, where Windows uses 20.
                Assert.Equal(new object[] { HOST, "10.2.0.6", (long)cfg.BruteForceLoginThd }, new[] { trap[19], trap[22], trap[21] });
                byte[] row = TestSupport.Row("WlcLoginMM", 64, 0);
                Assert.Equal(new[] { HOST, "10.2.0.6" }, TestSupport.Texts(row, 32, 0, 32));
            }
        }

        [Fact]
        public void WlcRadiusBruteForceSendsItsTrapWithTheUserId()
        {
            AppConfiguration cfg = TestSupport.Loopback();
            using (TrapReceiver traps = new TrapReceiver())
            {
                SiemProcWlcRadiusLogin detector = new SiemProcWlcRadiusLogin();
                Trap trap = BruteForce(detector, " sent RADIUS challenge for user id 'admin' to 10.2.0.7 ", cfg.RadiusLoginThd, traps);

                Assert.Equal(TrapCodes.WLC_RADIUS_LOGIN, trap.Id);
                Assert.Equal(new object[] { HOST, "10.2.0.7", "admin" }, new[] { trap[23], trap[22], trap[24] });
                byte[] row = TestSupport.Row("WlcRadiusMM", 96, 0);
                // A RADIUS row has the host at 0, the source at 32 and the user id at 64: 96
                // bytes.
                Assert.Equal(new[] { HOST, "10.2.0.7", "admin" }, TestSupport.Texts(row, 32, 0, 32, 64));

                // The controller's own wording, capitalised, counts the same.
                trap = BruteForce(detector, "authmgr[1]: Sent RADIUS challenge for user id 'root' to 10.2.0.8 ", cfg.RadiusLoginThd, traps);
                Assert.Equal(new object[] { "10.2.0.8", "root" }, new[] { trap[22], trap[24] });
            }
        }

        [Fact]
        public void EthernetMacSpoofingSendsTrapFiveAndListsTheSource()
        {
            TestSupport.Loopback();
            using (TrapReceiver traps = new TrapReceiver())
            {
                Process(new SiemProcEthSpoof(), "id=fw m=1209 srcMac=00:11:22:33:44:55 src=10.2.0.8:5000:X0 dstMac=66:77:88:99:aa:bb dst=10.2.0.9:53 proto=udp/53");

                Trap trap = traps.Next();
                Assert.Equal(5, trap.Id);
                string[] values = { HOST, "00:11:22:33:44:55", "10.2.0.8:5000:X0", "66:77:88:99:aa:bb", "10.2.0.9:53" };
                // The source keeps the port and suffix exactly as the message gives them. The
                // values are bound at 16, 12, 14, 25 and 26.
                Assert.Equal(values, new[] { trap[16], trap[12], trap[14], trap[25], trap[26] });
                byte[] row = TestSupport.Row("EthSpoofMM", 160, 0);
                // A spoofing row has the source MAC at 0, the source at 32, the destination MAC at
                // 64, the destination at 96 and the host at 128: 160 bytes.
                Assert.Equal(values, TestSupport.Texts(row, 32, 128, 0, 32, 64, 96));
            }
        }

        [Fact]
        public void WlanAttackSendsItsTrapAndListsTheEvent()
        {
            TestSupport.Loopback();
            using (TrapReceiver traps = new TrapReceiver())
            {
                Process(new SiemProcWlanAttack(), "APWID[1]: ALERT! WLAN attack detected. TYPE = 1 NAME = DEAUTH APMAC = 00:0b:86:00:00:01 ATTACKERMAC = 00:0b:86:00:00:02 count = 7");

                Trap trap = traps.Next();
                Assert.Equal(TrapCodes.WLAN_ATTACK, trap.Id);
                // Type 1 and count 7 are bound as longs at 11 and 27; NAME is not checked.
                Assert.Equal(new object[] { HOST, "00:0b:86:00:00:01", "00:0b:86:00:00:02", 1L, 7L }, new[] { trap[1], trap[10], trap[12], trap[11], trap[27] });
                byte[] row = TestSupport.Row("WlanAttackMM", 104, 0);
                Assert.Equal(new[] { HOST, "00:0b:86:00:00:01", "00:0b:86:00:00:02" }, TestSupport.Texts(row, 32, 0, 32, 64));
                // The type and count are 4-byte integers at 96 and 100, after three 32-byte
                // strings: 104 bytes.
                Assert.Equal(new[] { 1, 7 }, TestSupport.Ints(row, 96, 100));
            }
        }
    }
}
