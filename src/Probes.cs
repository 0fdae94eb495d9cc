/*
 * Four probes produce samples for CPU, memory, storage and network from Windows performance
 * counters. Each probe is primed once, which creates its counters and takes a discarded first
 * NextValue, and then Next is called repeatedly, so Prime must precede Next. Info builds a
 * one-time description from WMI, DriveInfo or netsh and caches it; errors are swallowed, so an
 * unavailable source only shortens the text. NetProbe also has static helpers that decide which
 * network instances to show and match counter instance names to .NET adapters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media;

namespace TaskManPerf {
    public class CpuProbe : IProbe {
        System.Diagnostics.PerformanceCounter _c;
        string _info;
        public string Title { get { return "CPU"; } }
        public string Glyph { get { return "cpu"; } }
        public Color Accent { get { return Color.FromRgb(97, 214, 255); } }
        public string Info {
            get {
                if (_info == null) {
                    string name = "", mhz = "";
                    try {
                        using (var s = new ManagementObjectSearcher("SELECT Name, MaxClockSpeed FROM Win32_Processor"))
                            foreach (ManagementObject o in s.Get()) { name = Convert.ToString(o["Name"]); mhz = Convert.ToString(o["MaxClockSpeed"]); break; }
                    } catch { }
                    // The model string is cut at the first " CPU", failing that " Processor",
                    // failing that " with "; a match at index 0 is not cut.
                    name = Util.Clean(name);
                    int i = name.IndexOf(" CPU", StringComparison.OrdinalIgnoreCase);
                    if (i < 0) i = name.IndexOf(" Processor", StringComparison.OrdinalIgnoreCase);
                    if (i < 0) i = name.IndexOf(" with ", StringComparison.OrdinalIgnoreCase);
                    if (i > 0) name = name.Substring(0, i).Trim();
                    double mv = 0; double.TryParse(mhz, NumberStyles.Any, CultureInfo.InvariantCulture, out mv);
                    // The clock value is divided by 1000 and shown as GHz, e.g. 3600 becomes " -
                    // 3.60GHz". A missing or non-numeric value leaves only the name.
                    _info = name + (mv > 0 ? " - " + (mv / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + "GHz" : "");
                }
                return _info;
            }
        }
        public void Prime() { _c = new System.Diagnostics.PerformanceCounter("Processor", "% Processor Time", "_Total", true); _c.NextValue(); }
        /// <summary>
        /// CPU samples carry the busiest-process text from TopProc, which stays empty until its
        /// background loop has filled it.
        /// </summary>
        public Sample Next() { double v = _c.NextValue(); return new Sample { GraphValue = v, ValueText = (int)Math.Round(v) + "%", IsPercent = true, Unit = "%", TipTop = TopProc.CpuTop }; }
    }

    public class MemoryProbe : IProbe {
        System.Diagnostics.PerformanceCounter _avail;
        double _totalBytes;
        string _info;
        public string Title { get { return "Memory"; } }
        public string Glyph { get { return "mem"; } }
        public Color Accent { get { return Color.FromRgb(180, 140, 255); } }
        public string Info {
            get {
                if (_info == null) {
                    string mfr = "", speed = "";
                    try {
                        using (var s = new ManagementObjectSearcher("SELECT Manufacturer, Speed FROM Win32_PhysicalMemory")) {
                            foreach (ManagementObject o in s.Get()) {
                                string m = Util.Clean(Convert.ToString(o["Manufacturer"]));
                                string sp = Convert.ToString(o["Speed"]);
                                // The first module whose manufacturer is non-empty, is not a
                                // placeholder and is not only hex digits, x or spaces supplies
                                // both name and speed. The next line still takes a speed from the
                                // first module that has one.
                                if (m.Length > 0 && m.IndexOf("unknown", StringComparison.OrdinalIgnoreCase) < 0 && m.IndexOf("not specified", StringComparison.OrdinalIgnoreCase) < 0
                                    && !Regex.IsMatch(m, @"^[0-9A-Fa-fx\s]+$") && mfr.Length == 0) { mfr = m; speed = sp; }
                                if (speed.Length == 0 && sp.Length > 0) speed = sp;
                            }
                        }
                    } catch { }
                    double sv = 0; double.TryParse(speed, NumberStyles.Any, CultureInfo.InvariantCulture, out sv);
                    string spd = sv > 0 ? ((int)Math.Round(sv)).ToString(CultureInfo.InvariantCulture) + " MT/s" : "";
                    // " - " joins the two parts only when both are present; otherwise whichever
                    // exists is shown, possibly nothing.
                    _info = mfr.Length > 0 && spd.Length > 0 ? mfr + " - " + spd : mfr + spd;
                }
                return _info;
            }
        }
        public void Prime() {
            _avail = new System.Diagnostics.PerformanceCounter("Memory", "Available MBytes", true); _avail.NextValue();
            try {
                // Total physical memory in bytes, as reported by WMI.
                string tb = Util.WmiScalar("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem", "TotalPhysicalMemory");
                // _totalBytes stays 0 when WMI fails, and Next then reports 0% instead of dividing
                // by zero.
                if (tb != null) _totalBytes = double.Parse(tb, CultureInfo.InvariantCulture);
            } catch { }
        }
        public Sample Next() {
            // Used memory is the total minus the available amount, in MB. For example, 16384 MB
            // total with 4096 MB available gives 12288 used, which is 75%.
            double availMb = _avail.NextValue(), totalMb = _totalBytes / 1024.0 / 1024.0, usedMb = totalMb - availMb;
            double pct = totalMb > 0 ? usedMb / totalMb * 100.0 : 0;
            return new Sample { GraphValue = pct, ValueText = (int)Math.Round(pct) + "%", SubText = Util.GB(usedMb * 1024 * 1024) + " / " + Util.GB(_totalBytes), IsPercent = true, Unit = "%", TipTop = TopProc.MemTop };
        }
    }

    public class DiskProbe : IProbe {
        string _inst;
        System.Diagnostics.PerformanceCounter _pct, _rd, _wr;
        string _info;
        public string Glyph { get { return "disk"; } }
        public Color Accent { get { return Color.FromRgb(92, 225, 192); } }
        public DiskProbe(string inst) { _inst = inst; }
        public string Title { get { return "Storage"; } }
        public string Info {
            get {
                if (_info == null) {
                    _info = "";
                    try {
                        int diskIndex = -1; string driveLetter = "";
                        // An instance name like "0 C:" yields disk index 0 and drive letter C.
                        // Names without that pattern yield neither, so model and capacity are left
                        // out.
                        var m = Regex.Match(_inst, @"^(\d+)\s+([A-Za-z]):");
                        if (m.Success) { diskIndex = int.Parse(m.Groups[1].Value); driveLetter = m.Groups[2].Value; }
                        string capacity = "", free = "";
                        if (driveLetter.Length > 0) {
                            try { var di = new DriveInfo(driveLetter); capacity = Util.DiskSize(di.TotalSize); free = Util.DiskSize(di.AvailableFreeSpace) + " Free"; } catch { }
                        }
                        string model = "";
                        if (diskIndex >= 0) {
                            try {
                                using (var s = new ManagementObjectSearcher("SELECT Model FROM Win32_DiskDrive WHERE Index = " + diskIndex))
                                    foreach (ManagementObject o in s.Get()) { model = Util.DiskBrand(Convert.ToString(o["Model"])); break; }
                            } catch { }
                        }
                        // Composes "model - capacity free", dropping whichever parts are empty and
                        // trimming the leftover spaces.
                        _info = ((model.Length > 0 ? model + " - " : "") + capacity + (free.Length > 0 ? " " + free : "")).Trim();
                    } catch { }
                }
                return _info;
            }
        }
        public void Prime() {
            _pct = new System.Diagnostics.PerformanceCounter("PhysicalDisk", "% Disk Time", _inst, true);
            _rd = new System.Diagnostics.PerformanceCounter("PhysicalDisk", "Disk Read Bytes/sec", _inst, true);
            _wr = new System.Diagnostics.PerformanceCounter("PhysicalDisk", "Disk Write Bytes/sec", _inst, true);
            _pct.NextValue(); _rd.NextValue(); _wr.NextValue();
        }
        public Sample Next() {
            double busy = _pct.NextValue(), r = _rd.NextValue(), w = _wr.NextValue();
            // Each counter is checked on its own, so one non-finite value zeroes only that value
            // and not the whole sample.
            if (double.IsNaN(busy) || double.IsInfinity(busy)) busy = 0;
            if (double.IsNaN(r) || double.IsInfinity(r)) r = 0;
            if (double.IsNaN(w) || double.IsInfinity(w)) w = 0;
            double rw = r + w;
            double mbps = rw / 1000000.0;
            // Busy time is clamped to 0..100 because it appears only in the "% busy" sub-text.
            busy = Math.Max(0, Math.Min(100, busy));
            // The graph value is read plus write in decimal MB/s; below 1 MB/s the text switches
            // to KB/s, e.g. 450,000 B/s shows "450 KB/s" while graphing 0.45. IsPercent false
            // makes the graph auto-scale.
            string txt = mbps >= 1 ? mbps.ToString("0.0", CultureInfo.InvariantCulture) + " MB/s" : (rw / 1000.0).ToString("0", CultureInfo.InvariantCulture) + " KB/s";
            return new Sample { GraphValue = mbps, ValueText = txt, SubText = (int)Math.Round(busy) + "% busy", IsPercent = false, Unit = " MB/s" };
        }
    }

    public class NetProbe : IProbe {
        string _inst;
        string _title;
        System.Diagnostics.PerformanceCounter _b;
        string _info;
        /// <summary>
        /// The SSID is cached in static fields, so netsh runs at most once per process for all
        /// NetProbe instances, even if it fails.
        /// </summary>
        static string _ssid;
        static bool _ssidTried;

        public string Title { get { if (_title == null) _title = TitleFor(_inst); return _title; } }
        public string Glyph { get { return "net"; } }
        public Color Accent { get { return Color.FromRgb(255, 201, 100); } }
        public NetProbe(string inst) { _inst = inst; }

        static string WlanSsid() {
            if (!_ssidTried) {
                _ssidTried = true;
                try {
                    var psi = new System.Diagnostics.ProcessStartInfo("netsh", "wlan show interfaces") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
                    using (var p = System.Diagnostics.Process.Start(psi)) {
                        string o = p.StandardOutput.ReadToEnd();
                        // Standard output is read to the end before waiting, so a full output pipe
                        // cannot block the child while this thread waits for it.
                        p.WaitForExit(3000);
                        foreach (string raw in o.Split('\n')) {
                            string l = raw.Trim();
                            // The first line starting with SSID but not BSSID wins, and the text
                            // after its first colon is kept.
                            if (l.StartsWith("SSID") && !l.StartsWith("BSSID")) { int c = l.IndexOf(':'); if (c >= 0) { _ssid = l.Substring(c + 1).Trim(); break; } }
                        }
                    }
                } catch { }
            }
            return _ssid ?? "";
        }

        public string Info {
            get {
                if (_info == null) {
                    // The description is the instance name with dots removed.
                    string desc = Util.Clean(_inst).Replace(".", "").Trim();
                    string ssid = "";
                    try {
                        var ni = FindInterface(_inst, CollectIfaces());
                        if (ni != null && ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) ssid = WlanSsid();
                    } catch { }
                    // An SSID is looked up only when the instance maps to a wireless adapter; Info
                    // then has two lines, the connection first.
                    _info = ssid.Length > 0 ? "Connected: " + ssid + "\n" + desc : desc;
                }
                return _info;
            }
        }
        public void Prime() { _b = new System.Diagnostics.PerformanceCounter("Network Interface", "Bytes Total/sec", _inst, true); _b.NextValue(); }
        public Sample Next() {
            double B = _b.NextValue();
            // Bytes per second times 8 gives bits, e.g. 250,000 B/s is 2.0 Mbps. Below 1 Mbps the
            // text switches to Kbps.
            double mbps = B * 8 / 1000000.0;
            string txt = mbps >= 1 ? mbps.ToString("0.0", CultureInfo.InvariantCulture) + " Mbps" : (B * 8 / 1000.0).ToString("0", CultureInfo.InvariantCulture) + " Kbps";
            return new Sample { GraphValue = mbps, ValueText = txt, IsPercent = false, Unit = " Mbps" };
        }

        /// <summary>Keeps the adapters that are up, each card once, and when several are up only those
        /// carrying a fair share of the lifetime traffic. Instances that map to no adapter are returned
        /// only when none is up.</summary>
        public static List<string> ActiveInstances(IEnumerable<string> instances) {
            var ifaces = CollectIfaces();
            var up = new List<string>();      // instances that are up
            var upIf = new List<NetworkInterface>();
            var fallback = new List<string>();   // instances we couldn't map - keep rather than hide
            var seenId = new HashSet<string>();  // one card can back several perf instances; show it once
            foreach (var inst in instances) {
                var ni = FindInterface(inst, ifaces);
                if (ni == null) { fallback.Add(inst); continue; }
                if (ni.OperationalStatus != OperationalStatus.Up) continue;
                if (!seenId.Add(ni.Id)) continue;
                up.Add(inst); upIf.Add(ni);
            }
            // When nothing is up, the unmapped instances are returned, possibly an empty list.
            // Once any adapter is up, unmapped instances are dropped.
            if (up.Count == 0) return fallback;
            if (up.Count > 1) {
                // Rank by lifetime traffic and whether the adapter has a gateway.
                long maxT = 0; bool anyGw = false;
                var bytes = new long[up.Count]; var gw = new bool[up.Count];
                for (int i = 0; i < upIf.Count; i++) {
                    bytes[i] = LifetimeBytes(upIf[i]); gw[i] = HasGateway(upIf[i]);
                    if (bytes[i] > maxT) maxT = bytes[i];
                    if (gw[i]) anyGw = true;
                }
                // Keep only adapters with at least 1 MB of traffic and a fair share of the busiest one's.
                if (maxT >= (1 << 20)) {
                    var keep = new List<string>();
                    for (int i = 0; i < up.Count; i++) {
                        bool k = true;
                        // With the busiest adapter at 100 MB and some adapter having a gateway, a
                        // 3 MB adapter falls below 100/20 = 5 MB and is dropped. A 40 MB adapter
                        // without a gateway falls below half and is dropped, while a 60 MB one is
                        // kept.
                        if (bytes[i] < (1 << 20) || bytes[i] < maxT / 20) k = false;
                        if (!gw[i] && anyGw && bytes[i] < maxT / 2) k = false;
                        if (k) keep.Add(up[i]);
                    }
                    if (keep.Count > 0) up = keep;
                }
            }
            return up;
        }

        public static string TitleFor(string inst) {
            try {
                var ni = FindInterface(inst, CollectIfaces());
                // Any mapped adapter that is not wireless is titled Ethernet; an unmapped instance
                // or a failure gives Network.
                if (ni != null) return ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "Wi-Fi" : "Ethernet";
            } catch { }
            return "Network";
        }

        static List<NetworkInterface> CollectIfaces() {
            var list = new List<NetworkInterface>();
            try {
                // Loopback and tunnel interfaces are left out, so no instance can ever be matched
                // to them.
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                    if (ni.NetworkInterfaceType != NetworkInterfaceType.Loopback && ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                        list.Add(ni);
            } catch { }
            return list;
        }

        // Perf instance names rarely match .NET interface names ("Ethernet") exactly, so match on
        // description or name, either exactly or by substring overlap.
        static NetworkInterface FindInterface(string inst, List<NetworkInterface> ifaces) {
            string a = Norm(inst);
            foreach (var ni in ifaces) {
                string d = Norm(ni.Description), n = Norm(ni.Name);
                // Exact matches on the normalized description or name always count. Substring
                // overlap counts only when both compared strings have at least 8 characters, so
                // short names must match exactly. The first matching interface in enumeration
                // order wins.
                if (a == d || a == n || (a.Length >= 8 && ((d.Length >= 8 && (d.IndexOf(a) >= 0 || a.IndexOf(d) >= 0)) || (n.Length >= 8 && (n.IndexOf(a) >= 0 || a.IndexOf(n) >= 0)))))
                    return ni;
            }
            return null;
        }

        /// <summary>
        /// An error reads as no gateway, which can only make the adapter lose out in
        /// ActiveInstances.
        /// </summary>
        static bool HasGateway(NetworkInterface ni) { try { return ni.GetIPProperties().GatewayAddresses.Count > 0; } catch { return false; } }
        static long LifetimeBytes(NetworkInterface ni) {
            long t = 0;
            // Only IPv4 counters are summed; an error leaves 0, so the adapter ranks as idle.
            try { var s = ni.GetIPv4Statistics(); t += s.BytesReceived + s.BytesSent; } catch { }
            return t;
        }
        /// <summary>
        /// Keeps only letters and digits, lowercased, e.g. "Ethernet 2" becomes "ethernet2".
        /// </summary>
        static string Norm(string s) { var sb = new StringBuilder(s.Length); foreach (char ch in s) if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch)); return sb.ToString(); }
    }
}
