/*
 * Describes a 132-byte unmanaged record made of a four-byte integer followed by three byte blocks
 * stored inline.
 */
using System.Runtime.InteropServices;



namespace SiemCorrelationEngine
{
    /// <summary>
    /// Pack = 1 removes padding, so the fields sit back to back at offsets 0, 4, 36 and 100.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RogueMmStruct
    {
        public int Frequency;
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U1, SizeConst = 32)]
        public byte[] ApIp;
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U1, SizeConst = 32)]
        public byte[] RogueMac;
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U1, SizeConst = 64)]
        public byte[] RogueSsid;
    }
}
