/*
 * Measures how long since the last keyboard or mouse input by subtracting the last-input tick from
 * Environment.TickCount. Both are milliseconds since boot. If the Windows call fails, the idle
 * time is zero and LastInputTime is now.
 */
using System;
using System.Runtime.InteropServices;

namespace SolVe_Desktop
{
    public static class IdleTimeDetector
    {
        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        public static IdleTimeInfo GetIdleTimeInfo()
        {
            var systemUptimeMilliseconds = Environment.TickCount;

            int lastInputTicks = 0;
            int idleTicks = 0;

            var plii = new LASTINPUTINFO();
            // GetLastInputInfo requires cbSize to hold the structure size before the call.
            plii.cbSize = (uint)Marshal.SizeOf(plii);
            plii.dwTime = 0;

            if (GetLastInputInfo(ref plii))
            {
                lastInputTicks = (int)plii.dwTime;
                // Example: an uptime of 500000 and last input at 470000 give 30000 ms, or 30
                // seconds idle.
                idleTicks = systemUptimeMilliseconds - lastInputTicks;
            }

            return new IdleTimeInfo
            {
                LastInputTime = DateTime.Now.AddMilliseconds(-1 * idleTicks),
                IdleTime = new TimeSpan(0, 0, 0, 0, idleTicks),
                SystemUptimeMilliseconds = systemUptimeMilliseconds
            };
        }
    }
}
