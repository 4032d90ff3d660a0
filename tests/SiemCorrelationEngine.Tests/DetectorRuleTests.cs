/*
 * Checks rules that several detectors share by feeding each one synthetic messages through
 * ProcessMessage. It then reads the traps from a TrapReceiver and the rows from the detector's
 * file through TestSupport. Each Detector entry describes one detector: how to build it, how to
 * make a message that carries a key word, the file's row size and where the key sits in each row.
 * The tests loop over these entries, so a detector added to ALL, with ExpireAtOnce and Trigger set
 * as they apply, takes part in every rule that fits it. Each test adjusts the settings before it
 * creates any detector.
 */
using System;
using System.Linq;
using System.Threading;
using Xunit;

namespace SiemCorrelationEngine.Tests
{
    /// <summary>
    /// The rules the detectors rest on: brute-force windows and keys, listing once, the table of
    /// 32, event timeouts and messages that can't be parsed.
    /// </summary>
    public class DetectorRuleTests
    {
        /// <summary>
        /// A detector, how to make the message of an event keyed by one word, and where that key
        /// stands in its file's rows.
        /// </summary>
        class Detector
        {
            public Func<SiemProc> Create;
            public Func<string, string> Message;
            public string File;
            /// <summary>
            /// Bytes per row in File; row n begins at n * RowSize.
            /// </summary>
            public int RowSize;
            public int KeyOffset;
            /// <summary>
            /// Jamming overrides this with 16, because it keeps its key in a 16-byte field at
            /// offset 20.
            /// </summary>
            public int KeyLength = 32;
            /// <summary>
            /// Null where the table keeps events with no timeout.
            /// </summary>
            public Action<AppConfiguration> ExpireAtOnce;
            /// <summary>
            /// The detector's trigger words alone; null where any trigger parses.
            /// </summary>
            public string Trigger;

            /// <summary>
            /// The time is a parameter so that tests can back-date failures to fall outside a
            /// window.
            /// </summary>
            public void Process(SiemProc detector, string host, string key, DateTime time)
            {
                detector.ProcessMessage(new LogMessage(host, Message(key), time));
            }

            public string Key(int row)
            {
                // An empty string means the row holds no event.
                return TestSupport.Text(TestSupport.Row(File, RowSize, row), KeyOffset, KeyLength);
            }
        }

        /// <summary>
        /// The jamming message ignores the key, so its table key is the sending host. In the table
        /// tests, host and key are the same text, so Key still finds it.
        /// </summary>
        static readonly Detector JAMMING = new Detector { Create = () => new SiemProcJamming(), File = "JammingMM", RowSize = 36, KeyOffset = 20, KeyLength = 16, ExpireAtOnce = c => c.JammingEventTimeout = 0, Trigger = "Interference detected", Message = k => "A: WARNING! WIFI Interference detected at channel 1 ( 1Hz ) ( RSSI 1 NF 1 LOAD 1 )" };
        static readonly Detector ROGUE_AP = new Detector { Create = () => new SiemProcRogueAp(), File = "RogueMM", RowSize = 132, KeyOffset = 36, Trigger = "Found Rogue AP!", Message = k => "A: Found Rogue AP! mac = " + k + " freq = 1 MHz (Channel 1) ssid = S" };
        /// <summary>
        /// Windows has no Trigger, so the too-few-words test skips it. Rogue AP and spoofing have
        /// no ExpireAtOnce, because their tables keep events with no timeout.
        /// </summary>
        static readonly Detector WINDOWS = new Detector { Create = () => new SiemProcWindowsLogin(), File = "WinLoginMM", RowSize = 64, KeyOffset = 32, ExpireAtOnce = c => c.BruteForceLoginEventTimeout = 0, Message = k => k + " An account failed to log on" };
        static readonly Detector WLC = new Detector { Create = () => new SiemProcWlcLogin(), File = "WlcLoginMM", RowSize = 64, KeyOffset = 32, ExpireAtOnce = c => c.BruteForceLoginEventTimeout = 0, Trigger = "Webconfig: login failure via HTTP", Message = k => ": Webconfig: login failure via HTTP from " + k + " port 443" };
        static readonly Detector RADIUS = new Detector { Create = () => new SiemProcWlcRadiusLogin(), File = "WlcRadiusMM", RowSize = 96, KeyOffset = 32, ExpireAtOnce = c => c.RadiusLoginEventTimeout = 0, Trigger = "sent RADIUS challenge for user id", Message = k => " sent RADIUS challenge for user id 'u' to " + k + " " };
        static readonly Detector ETH_SPOOF = new Detector { Create = () => new SiemProcEthSpoof(), File = "EthSpoofMM", RowSize = 160, KeyOffset = 0, Trigger = " m=1209 ", Message = k => "id=fw m=1209 srcMac=" + k + " src=1.1.1.1 dstMac=D dst=2.2.2.2" };
        static readonly Detector WLAN_ATTACK = new Detector { Create = () => new SiemProcWlanAttack(), File = "WlanAttackMM", RowSize = 104, KeyOffset = 64, ExpireAtOnce = c => c.WlanAttackEventTimeout = 0, Trigger = "WLAN attack detected.", Message = k => "A: ALERT! WLAN attack detected. TYPE = 0 NAME = N APMAC = A ATTACKERMAC = " + k + " count = 1" };
        static readonly Detector[] ALL = { JAMMING, ROGUE_AP, WINDOWS, WLC, RADIUS, ETH_SPOOF, WLAN_ATTACK };

        /// <summary>
        /// Settings that send only to this machine, with every failure a brute force.
        /// </summary>
        static AppConfiguration EveryFailureCounts()
        {
            // A threshold of 1 makes every failure a brute force, so all seven detectors list one
            // row per message, which the table tests need.
            AppConfiguration cfg = TestSupport.Loopback();
            cfg.BruteForceLoginThd = 1;
            cfg.RadiusLoginThd = 1;
            return cfg;
        }

        [Fact]
        public void BruteForceFailuresOlderThanTheWindowDontCount()
        {
            AppConfiguration cfg = TestSupport.Loopback();
            foreach (Detector brute in new[] { WINDOWS, WLC, RADIUS })
            {
                // RADIUS has its own window and threshold; Windows and WLC share the
                // BruteForceLogin settings.
                int window = brute == RADIUS ? cfg.RadiusLoginWindow : cfg.BruteForceLoginWindow;
                int threshold = brute == RADIUS ? cfg.RadiusLoginThd : cfg.BruteForceLoginThd;
                SiemProc detector = brute.Create();
                using (TrapReceiver traps = new TrapReceiver())
                {
                    // With a threshold of 3, two failures are dated window + 5 seconds ago and one
                    // is dated now. That would make 3 if the old ones counted, so no trap means
                    // only the recent one did.
                    for (int i = 1; i < threshold; i++)
                    {
                        brute.Process(detector, "h", "10.3.0.1", DateTime.Now.AddSeconds(-window - 5));
                    }
                    brute.Process(detector, "h", "10.3.0.1", DateTime.Now);
                    traps.None();
                }
            }
        }

        [Fact]
        public void WindowsAndWlcCountPerSourceAndRadiusPerHostAndSource()
        {
            AppConfiguration cfg = TestSupport.Loopback();
            cfg.BruteForceLoginThd = 3;
            cfg.RadiusLoginThd = 3;
            // The thresholds of 3 and the 60-second window let four messages sent at once decide
            // the key.
            cfg.RadiusLoginWindow = 60;
            foreach (Detector brute in new[] { WINDOWS, WLC, RADIUS })
            {
                SiemProc detector = brute.Create();
                using (TrapReceiver traps = new TrapReceiver())
                {
                    brute.Process(detector, "h1", "10.3.0.1", DateTime.Now);
                    brute.Process(detector, "h1", "10.3.0.1", DateTime.Now);
                    // The third message changes only the part that is not in the key. For RADIUS
                    // that is the host, for the others it is the source. So it must add to the
                    // existing count, leaving it at 3 with no trap.
                    if (brute == RADIUS)
                    {
                        brute.Process(detector, "h2", "10.3.0.1", DateTime.Now);
                    }
                    else
                    {
                        brute.Process(detector, "h1", "10.3.0.2", DateTime.Now);
                    }
                    traps.None();

                    brute.Process(detector, brute == RADIUS ? "h1" : "h2", "10.3.0.1", DateTime.Now);
                    Assert.NotNull(traps.Next());
                }
            }
        }

        [Fact]
        public void AListedRogueApOrSpoofingSourceMacIsNotListedTwice()
        {
            // Called for its effect on the settings; the returned object is not needed.
            TestSupport.Loopback();
            foreach (Detector listed in new[] { ROGUE_AP, ETH_SPOOF })
            {
                SiemProc detector = listed.Create();
                using (TrapReceiver traps = new TrapReceiver())
                {
                    listed.Process(detector, "h1", "00:00:00:00:00:01", DateTime.Now);
                    // The same MAC reported by a second host still sends a trap, but it must not
                    // take a second row.
                    listed.Process(detector, "h2", "00:00:00:00:00:01", DateTime.Now);

                    Assert.NotNull(traps.Next());
                    Assert.NotNull(traps.Next());
                    Assert.Equal("00:00:00:00:00:01", listed.Key(0));
                    Assert.Equal("", listed.Key(1));
                }
            }
        }

        [Fact]
        public void TheThirtyThirdEventDropsTheOldestRow()
        {
            EveryFailureCounts();
            foreach (Detector table in ALL)
            {
                SiemProc detector = table.Create();
                for (int i = 0; i <= 32; i++)
                {
                    table.Process(detector, "10.4.0." + i, "10.4.0." + i, DateTime.Now);
                }

                Assert.Equal("10.4.0.1", table.Key(0));
                Assert.Equal("10.4.0.32", table.Key(31));
            }
        }

        [Fact]
        public void EventsPastTheirTimeoutLeaveTheTable()
        {
            AppConfiguration cfg = EveryFailureCounts();
            foreach (Detector table in ALL.Where(d => d.ExpireAtOnce != null))
            {
                // A zero timeout, together with the 20 ms sleep, makes the first event stale by
                // the time the second message arrives. The second message is then expected alone
                // in row 0.
                table.ExpireAtOnce(cfg);
                SiemProc detector = table.Create();
                table.Process(detector, "10.5.0.1", "10.5.0.1", DateTime.Now);
                Thread.Sleep(20);
                table.Process(detector, "10.5.0.2", "10.5.0.2", DateTime.Now);

                Assert.Equal("10.5.0.2", table.Key(0));
                Assert.Equal("", table.Key(1));
            }
        }

        [Fact]
        public void AMessageWithTooFewWordsIsLoggedAndSendsNoTrap()
        {
            EveryFailureCounts();
            // Sends only the trigger words, too few for the detector to parse. The test expects a
            // console line containing "Failed to" and no trap.
            void Check(SiemProc detector, string trigger)
            {
                using (TrapReceiver traps = new TrapReceiver())
                {
                    string console = TestSupport.Console(() => detector.ProcessMessage(new LogMessage("h", trigger, DateTime.Now)));

                    Assert.Contains("Failed to", console);
                    traps.None();
                }
            }

            foreach (Detector parsed in ALL.Where(d => d.Trigger != null))
            {
                Check(parsed.Create(), parsed.Trigger);
            }
            // Rogue AP also parses lost-AP messages, which its Trigger doesn't cover, so it is
            // checked separately.
            Check(ROGUE_AP.Create(), "Lost Rogue AP");
        }
    }
}
