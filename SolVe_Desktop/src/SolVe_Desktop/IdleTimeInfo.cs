/*
 * Holds one idle-time reading. The setters are internal, so only this assembly fills it.
 */
using System;

namespace SolVe_Desktop
{
    public class IdleTimeInfo
    {
        public DateTime LastInputTime { get; internal set; }
        public TimeSpan IdleTime { get; internal set; }
        public int SystemUptimeMilliseconds { get; internal set; }
    }
}
