/*
 * Runs a background thread that takes a process snapshot from NtQuerySystemInformation every two
 * seconds. From it the thread publishes two strings: the process with the highest CPU share since
 * the previous snapshot and the process with the largest working set. The getters only read
 * volatile fields, so callers never wait on the loop. CPU share needs two snapshots, so CpuTop
 * stays empty after the first cycle. Process id 0 and this process are never reported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

namespace TaskManPerf {
    /// <summary>Background thread that keeps the name of the busiest process per resource, so the metric panels can offer a "cause the spike" tooltip without running an expensive full process enumeration on the render path.</summary>
    public static class TopProc {
        static Thread _t;
        static volatile string _cpuTop = "", _memTop = "";
        public static string CpuTop { get { return _cpuTop; } }
        public static string MemTop { get { return _memTop; } }

        public static void Start() {
            // Calls after the first do nothing. _me is recorded before the thread starts, so the
            // loop can skip this process from its first cycle.
            if (_t != null) return;
            try { _me = System.Diagnostics.Process.GetCurrentProcess().Id; } catch { }
            _t = new Thread(Loop);
            // As a background thread it does not keep the application alive, and the loop never
            // exits on its own.
            _t.IsBackground = true; _t.Priority = ThreadPriority.BelowNormal; _t.Start();
        }

        [DllImport("ntdll.dll")] static extern int NtQuerySystemInformation(int infoClass, IntPtr info, int length, out int retLen);

        static void Loop() {
            // One SystemProcessInformation snapshot per cycle: CPU deltas, memory and name all come from
            // the same kernel buffer.
            Dictionary<int, long> prev = new Dictionary<int, long>();
            DateTime prevT = DateTime.UtcNow;
            // The buffer starts at 2 MB and grows only when the query reports a larger size.
            int size = 2 << 20;
            IntPtr buf = Marshal.AllocHGlobal(size);
            try {
                while (true) {
                    Thread.Sleep(2000);
                    try {
                        int need;
                        int st = NtQuerySystemInformation(5, buf, size, out need);   // SystemProcessInformation
                        // A nonzero status skips the cycle. When the needed size exceeds the
                        // buffer, it grows to that size plus 256 KB, and the query is retried 2 s
                        // later.
                        if (st != 0) { if (need > size) { try { size = need + (256 << 10); buf = Marshal.ReAllocHGlobal(buf, (IntPtr)size); } catch { } } continue; }
                        DateTime nowT = DateTime.UtcNow;
                        // Elapsed time is floored at 100 ms, so a very short interval cannot
                        // inflate the percentages.
                        double elapsed = Math.Max(100, (nowT - prevT).TotalMilliseconds); prevT = nowT;
                        int cores = Environment.ProcessorCount;
                        Dictionary<int, long> cur = new Dictionary<int, long>(prev.Count + 32);
                        string topCpuName = null; double topCpu = 0;
                        string topMemName = null; long topMem = 0;
                        IntPtr p = buf;
                        // Entries form a chain: each holds the offset to the next, and an offset
                        // of 0 marks the last one.
                        while (true) {
                            int next = Marshal.ReadInt32(p, 0);
                            long ut = Marshal.ReadInt64(p, 40), kt = Marshal.ReadInt64(p, 48);
                            int nameLen = Marshal.ReadInt16(p, 56);
                            IntPtr namePtr = Marshal.ReadIntPtr(p, 64);
                            int pid = Marshal.ReadInt32(p, 80);
                            long workingSet = Marshal.ReadInt64(p, 144);
                            long total = kt + ut;
                            string nm = "";
                            if (namePtr != IntPtr.Zero && nameLen > 0) { try { nm = Marshal.PtrToStringUni(namePtr, nameLen / 2); } catch { nm = ""; } }
                            // Every pid is recorded, including skipped ones, so the next cycle has
                            // a baseline for each.
                            cur[pid] = total;
                            if (pid != 0 && pid != _me && nm.Length > 0) {
                                long was;
                                if (prev.TryGetValue(pid, out was)) {
                                    // For example, a time delta of 20,000,000 over 2000 ms on 4
                                    // cores gives 20,000,000 / 10000 / 2000 / 4 * 100 = 25%. A pid
                                    // absent from prev gets no CPU figure this cycle.
                                    double cpu = (total - was) / 10000.0 / elapsed / cores * 100;
                                    if (cpu > topCpu) { topCpu = cpu; topCpuName = nm; }
                                }
                                if (workingSet > topMem) { topMem = workingSet; topMemName = nm; }
                            }
                            if (next == 0) break;
                            p = IntPtr.Add(p, next);
                        }
                        prev = cur;
                        // The CPU leader is shown only at 1% or more. Names are clipped to 22
                        // characters, and memory is shown in GB, e.g. 1,610,612,736 bytes gives
                        // 1.5.
                        _cpuTop = (topCpuName != null && topCpu >= 1) ? "Top: " + Util.Clip(topCpuName, 22) + "  " + topCpu.ToString("0", CultureInfo.InvariantCulture) + "%" : "";
                        _memTop = topMemName != null ? "Top: " + Util.Clip(topMemName, 22) + "  " + (topMem / (1024.0 * 1024 * 1024)).ToString("0.0", CultureInfo.InvariantCulture) + " GB" : "";
                    } catch { }
                }
            } finally { try { Marshal.FreeHGlobal(buf); } catch { } }
        }

        /// <summary>
        /// Stays -1 until Start reads the current process id, and stays -1 if that read fails.
        /// </summary>
        static int _me = -1;
    }
}
