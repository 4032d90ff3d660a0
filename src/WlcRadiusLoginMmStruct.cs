/*
 * Maps a 96-byte unmanaged record of three 32-byte byte blocks stored inline.
 */
using System.Runtime.InteropServices;



namespace SiemCorrelationEngine
{
    [StructLayout(LayoutKind.Explicit)]
    public struct WlcRadiusLoginMmStruct
    {
        [FieldOffset(0)]
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U1, SizeConst = 32)]
        public byte[] HostIp;
        [FieldOffset(32)]
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U1, SizeConst = 32)]
        public byte[] AttackerIp;
        /// <summary>
        /// Offset 64 puts Username directly after HostIp and AttackerIp, which keep the same
        /// positions as in the login records.
        /// </summary>
        [FieldOffset(64)]
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U1, SizeConst = 32)]
        public byte[] Username;
    }
}
