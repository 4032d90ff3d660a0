/*
 * Fixed 160-byte record of five 32-byte ASCII text fields, placed end to end at offsets 0, 32, 64,
 * 96 and 128, which is marshaled into the shared Ethernet spoof table file.
 */
using System.Runtime.InteropServices;

namespace SiemCorrelationEngine
{
    [StructLayout(LayoutKind.Explicit)]
    public struct EthSpoofMmStruct
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        [FieldOffset(0)]
        public byte[] SrcMac;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        [FieldOffset(32)]
        public byte[] SrcIp;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        [FieldOffset(64)]
        public byte[] DstMac;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        [FieldOffset(96)]
        public byte[] DstIp;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        [FieldOffset(128)]
        public byte[] FirewallIp;
    }
}
