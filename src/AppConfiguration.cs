using System;
using System.Linq;
using System.Xml.Serialization;

namespace SiemCorrelationEngine
{
    /// <summary>
    /// Application configurations
    /// </summary>
    public class AppConfiguration : IComparable, ICloneable
    { 
        /// <summary>
        /// Syslog message Receiver 
        /// </summary>
        public string Host { get; set; }
        /// <summary>
        /// Syslog message Receiver port
        /// </summary>
        public int Port { get; set; }
        /// <summary>
        /// Syslog Relay IP address
        /// </summary>
        public string RelayIp { get; set; }
        /// <summary>
        /// Syslog Relay port
        /// </summary>
        public int RelayPort { get; set; }
        /// <summary>
        /// SNMP trap Host
        /// </summary>
        public string SnmpHost { get; set; }
        /// <summary>
        /// SNMP community string
        /// </summary>
        public string SnmpCommunity { get; set; }
        /// <summary>
        /// Time in seconds before the jamming event expires. 
        /// Jamming event is the event that is used by Aruba & 
        /// Cisco against Rogue AP.
        /// </summary>
        public int JammingEventTimeout { get; set; }
        /// <summary>
        /// Time in seconds until the Wlan Attack event expires
        /// </summary>
        public int WlanAttackEventTimeout { get; set; }
        /// <summary>
        /// Web login fail count in a window will trigger a TRAP
        /// This configures the count
        /// </summary>
        public int BruteForceLoginThd { get; set; }
        /// <summary>
        /// Web login fail count in a window will trigger a TRAP
        /// This configures the window
        /// </summary>
        public int BruteForceLoginWindow { get; set; }
        /// <summary>
        /// Time in seconds until the web login event expires
        /// </summary>
        public int BruteForceLoginEventTimeout { get; set; }
        /// <summary>
        /// Radius login fail count in a window will trigger a TRAP
        /// This configures the count
        /// </summary>
        public int RadiusLoginThd { get; set; }
        /// <summary>
        /// Radius login fail count in a window will trigger a TRAP
        /// This configures the window
        /// </summary>
        public int RadiusLoginWindow { get; set; }
        /// <summary>
        /// Time in seconds until the Radius login event expires
        /// </summary>
        public int RadiusLoginEventTimeout { get; set; }

        /// <summary>
        /// Debug log all messages
        /// </summary>
        public bool DebugLogallMessages { get; set; }

        /// <summary>
        /// Initialize the configuration with default values
        /// </summary>
        public AppConfiguration()
        {
            // Defaults come from Reset, so a new instance is always fully populated and never
            // depends on a loaded file.
            Reset();
        }

        /// <summary>
        /// Copy the value of a configuration to this instance
        /// </summary>
        /// <param name="source">source object to copy from</param>
        public void Copy(AppConfiguration source)
        {
            // Every settable property must be listed here; a property added to the class but not
            // copied keeps its old value after Copy.
            this.Host = source.Host;
            this.Port = source.Port;
            this.RelayIp = source.RelayIp;
            this.RelayPort = source.RelayPort;;
            this.SnmpCommunity = source.SnmpCommunity;
            this.SnmpHost = source.SnmpHost;
            this.JammingEventTimeout = source.JammingEventTimeout;
            this.WlanAttackEventTimeout = source.WlanAttackEventTimeout;
            this.BruteForceLoginThd = source.BruteForceLoginThd;
            this.BruteForceLoginWindow = source.BruteForceLoginWindow;
            this.BruteForceLoginEventTimeout = source.BruteForceLoginEventTimeout;
            this.RadiusLoginThd = source.RadiusLoginThd;
            this.RadiusLoginWindow = source.RadiusLoginWindow;
            this.RadiusLoginEventTimeout = source.RadiusLoginEventTimeout;
            this.DebugLogallMessages = source.DebugLogallMessages;
        }

        /// <summary>
        /// Reset configuration to default value
        /// </summary>
        public void Reset()
        {
            // "any" is the receiver host default; Port 5140 differs from the relay port 514.
            this.Host = "any";
            this.Port = 5140;
            this.RelayIp = "192.168.1.10";
            this.RelayPort = 514;
            this.SnmpCommunity = "trap";
            this.SnmpHost = "192.168.1.10";
            this.JammingEventTimeout = 3600;
            this.WlanAttackEventTimeout = 3600;
            // Brute force defaults: 3 failures within a 60 second window raise a trap, and the
            // event stays listed for 3600 seconds.
            this.BruteForceLoginThd = 3;
            this.BruteForceLoginWindow = 60;
            this.BruteForceLoginEventTimeout = 3600;
            // RADIUS defaults: 3 failures within a 1 second window raise a trap, so slower retries
            // never reach the threshold.
            this.RadiusLoginThd = 3;
            this.RadiusLoginWindow = 1;
            this.RadiusLoginEventTimeout = 3600;
            this.DebugLogallMessages = true;
        }

        /// <summary>
        /// Determine of two objects are the same
        /// </summary>
        /// <param name="obj">The object to compare to</param>
        /// <returns></returns>
        public int CompareTo(object obj)
        {
            // Equality is decided by comparing the XML text of both objects, so only serialized
            // public properties take part.
            string srcStr = XmlUtility.SerializeXml(this);
            string cmpStr = XmlUtility.SerializeXml((obj as AppConfiguration));
            // Only 0 or -1 is returned; this is an equal/not equal test, not an ordering, and is
            // unsuitable for sorting.
            if (srcStr != cmpStr)
                return -1;
            return 0;
        }

        /// <summary>
        /// Clone this object
        /// </summary>
        /// <returns>The cloned object</returns>
        public object Clone()
        {
            // The clone is a deep copy made by an XML round trip, so it shares no references with
            // this instance.
            return XmlUtility.CloneXml<AppConfiguration>(this);
        }
    }
}
