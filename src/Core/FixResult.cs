/*
 * Counters and log lines accumulated over one scan or fix run; Log only appends to Details.
 */
using System.Collections.Generic;

namespace SslChain.Core
{
    /// <summary>
    /// 一轮扫描/修复的统计结果。
    /// </summary>
    public class FixResult
    {
        public int Checked = 0;
        public int Fixed = 0;
        public int Failed = 0;
        public readonly List<string> Details = new List<string>();
        public void Log(string msg) { Details.Add(msg); }
    }
}
