using System.Runtime.InteropServices;

namespace SiemCorrelationEngine
{
    /// <summary>
    /// This explicit layout fixes the byte positions that readers of the shared file depend on.
    /// HostIp occupies bytes 20 to 35.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct JammingMmStruct
    {
        [FieldOffset(0)]
        public int JammingType;
        [FieldOffset(4)]
        public int Frequency;
        [FieldOffset(8)]
        public int Rssi;
        [FieldOffset(12)]
        public int NoiseFloor;
        [FieldOffset(16)]
        public int Load;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        [FieldOffset(20)]
        public byte[] HostIp;
    }

    /// <summary>
    /// Each row is 5 fields of 32 bytes, which is 160 bytes. The field order on disk follows these
    /// offsets, not the order of the assignments.
    /// </summary>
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
        public byte[] FiwallIp;
    }
}
