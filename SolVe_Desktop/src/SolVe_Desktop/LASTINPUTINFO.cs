using System.Runtime.InteropServices;

namespace SolVe_Desktop
{
    /// <summary>
    /// The user32 structure that GetLastInputInfo fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }
}
