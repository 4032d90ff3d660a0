/*
 * Maps a 104-byte unmanaged record made of three 32-byte byte blocks followed by two four-byte
 * integers.
 */
using System.Runtime.InteropServices;



namespace SiemCorrelationEngine
{
    [StructLayout(LayoutKind.Explicit)]
    public struct WlanAttackMmStruct
    {
        [FieldOffset(0)]
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U1, SizeConst = 32)]
        public byte[] DetectorIp;
        [FieldOffset(32)]
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U1, SizeConst = 32)]
        public byte[] ApMac;
        [FieldOffset(64)]
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U1, SizeConst = 32)]
        public byte[] AttackerMac;
        /// <summary>
        /// Offset 96 is the end of the third block (3 × 32). AttackCount follows four bytes later,
        /// at 100.
        /// </summary>
        [FieldOffset(96)]
        public int AttackType;
        [FieldOffset(100)]
        public int AttackCount;
    }
}
