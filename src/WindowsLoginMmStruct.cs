/*
 * Maps a 64-byte unmanaged record that holds two 32-byte byte blocks stored inline.
 */
using System.Runtime.InteropServices;



namespace SiemCorrelationEngine
{
    [StructLayout(LayoutKind.Explicit)]
    public struct WindowsLoginMmStruct
    {
        [FieldOffset(0)]
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U1, SizeConst = 32)]
        public byte[] HostIp;
        /// <summary>
        /// Offset 32 starts right after HostIp's 32 bytes, so the two blocks never overlap.
        /// </summary>
        [FieldOffset(32)]
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U1, SizeConst = 32)]
        public byte[] AttackerIp;
    }
}
