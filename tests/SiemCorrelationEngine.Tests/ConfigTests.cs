/*
 * Checks that XmlConfig writes named AppConfiguration sections to an XML file and reads them back,
 * and that Copy, Clone and CompareTo agree with what was saved. Writing runs StartCfgWrite, one
 * SaveCfgItem per section, then EndCfgWrite. Reading runs StartCfgRead, one RetriveCfgItem per
 * section, then StopCfgRead, or uses the static RetriveCfgItem in a single call.
 */
using System;
using System.IO;
using Xunit;

namespace SiemCorrelationEngine.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// Each test writes this file in the working folder before it reads it.
        /// </summary>
        const string FILE = "config-test.xml";

        /// <summary>
        /// Settings that differ from the defaults in every value, and send only to this machine.
        /// </summary>
        static AppConfiguration NonDefault()
        {
            return new AppConfiguration
            {
                Host = "127.0.0.1", Port = 6000, RelayIp = "127.0.0.2", RelayPort = 6001,
                SnmpHost = "127.0.0.3", SnmpCommunity = "c", JammingEventTimeout = 1,
                WlanAttackEventTimeout = 2, BruteForceLoginThd = 4, BruteForceLoginWindow = 5,
                BruteForceLoginEventTimeout = 6, RadiusLoginThd = 7, RadiusLoginWindow = 8,
                RadiusLoginEventTimeout = 9, DebugLogallMessages = false
            };
        }

        [Fact]
        public void SectionsAreWrittenAndReadBackAndCopyCloneAndCompareToAgree()
        {
            AppConfiguration saved = NonDefault();
            XmlConfig writer = new XmlConfig();
            writer.StartCfgWrite(FILE);
            writer.SaveCfgItem("first", saved);
            // The overload given the type explicitly is expected to read back the same way as the
            // one that takes it from the object.
            writer.SaveCfgItem("second", new AppConfiguration(), typeof(AppConfiguration));
            writer.EndCfgWrite();

            AppConfiguration first, second, again;
            XmlConfig reader = new XmlConfig(FILE);
            reader.StartCfgRead();
            Assert.True(reader.RetriveCfgItem("first", out first));
            Assert.True(reader.RetriveCfgItem("second", out second));
            reader.StopCfgRead();
            // The static overload opens the file, reads the section and closes it in one call.
            Assert.True(XmlConfig.RetriveCfgItem(FILE, "first", out again));

            Assert.Equal(0, first.CompareTo(saved));
            Assert.Equal(0, again.CompareTo(saved));
            Assert.Equal(0, second.CompareTo(new AppConfiguration()));
            // CompareTo gives -1 whenever a value differs. At the end, the clone's RadiusLoginThd
            // of 8 against the saved 7 still gives -1, although the clone's value is the higher
            // one.
            Assert.Equal(-1, second.CompareTo(saved));

            AppConfiguration copy = new AppConfiguration();
            copy.Copy(saved);
            Assert.Equal(0, copy.CompareTo(saved));

            AppConfiguration clone = (AppConfiguration)saved.Clone();
            // Clone must return a new object, not the same reference.
            Assert.NotSame(saved, clone);
            Assert.Equal(0, clone.CompareTo(saved));
            clone.RadiusLoginThd++;
            Assert.Equal(-1, clone.CompareTo(saved));
        }

        [Fact]
        public void ReadingFailsOnAMissingFileOrSectionOrWhenNotStarted()
        {
            XmlConfig reader = new XmlConfig("missing-config.xml");
            AppConfiguration cfg;
            // Reading before StartCfgRead throws InvalidOperationException rather than returning
            // false.
            Assert.Throws<InvalidOperationException>(() => reader.RetriveCfgItem("config", out cfg));
            // With no argument, StartCfgRead opens the file given to the constructor, and throws
            // if that file is missing.
            Assert.Throws<FileNotFoundException>(() => reader.StartCfgRead());

            XmlConfig writer = new XmlConfig();
            writer.StartCfgWrite(FILE);
            writer.SaveCfgItem("config", NonDefault());
            writer.EndCfgWrite();
            // Given a path, StartCfgRead reads that file instead, so the same reader recovers
            // after the failed start.
            reader.StartCfgRead(FILE);
            Assert.False(reader.RetriveCfgItem("other", out cfg));
            // A section that isn't in the file returns false and sets the out value to null.
            Assert.Null(cfg);
        }
    }
}
