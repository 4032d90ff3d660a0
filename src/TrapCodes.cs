namespace SiemCorrelationEngine
{
    /// <summary>
    /// Trap ids that SiemProc.SendTrap puts at the end of the trap OID. The detectors that don't
    /// use these send 1 (jamming), 5 (Ethernet MAC spoofing), 6 (Windows login) and 7 (WLC web
    /// login), so these take the numbers left free.
    /// </summary>
    public static class TrapCodes
    {
        public const int ROGUE_AP_FOUND = 2;
        public const int ROGUE_AP_LOST = 3;
        public const int WLC_RADIUS_LOGIN = 4;
        public const int WLAN_ATTACK = 8;
    }
}
