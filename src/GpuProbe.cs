/*
 * Tracks load and dedicated memory for each physical GPU using Windows performance counters.
 * Discover groups "GPU Engine" instances by their phys_N number and builds one probe per adapter.
 * Each probe gets its engine utilization counters, a usage/total memory counter pair, and the WMI
 * video-controller name and AdapterRAM taken at the same position. Prime takes a first reading of
 * every counter. Next returns a cached Sample and calls Read at most once per 1500 ms. Read
 * re-lists the engines, sums their utilization and formats memory used against total.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Management;

namespace TaskManPerf {
    public class GpuProbe : IProbe {
        // Engine types left out of the load sum, both at discovery and when engines are re-listed.
        private const string ExcludedEngines = @"engtype_(GDI|LegacyOverlay|Security|VR)";
        /// <summary>
        /// Physical adapter number, compared with the phys_N part of engine instance names in Read.
        /// </summary>
        private int _idx;
        private string _name;
        /// <summary>
        /// Read changes this list on each refresh: it disposes the counters of vanished instances
        /// and appends counters for new ones.
        /// </summary>
        private List<PerformanceCounter> _util;
        /// <summary>
        /// Dedicated usage and dedicated total counters from "GPU Adapter Memory". Either one may
        /// be null.
        /// </summary>
        private PerformanceCounter _mu, _mt;
        /// <summary>
        /// AdapterRAM from WMI, used as the total when _mt is missing or reads zero or less; it
        /// stays 0 if it could not be parsed.
        /// </summary>
        private double _ram;
        private string _info;

        public string Title { get { return "GPU"; } }
        public string Glyph { get { return "gpu"; } }
        public Color Accent { get { return Color.FromRgb(0xFF, 0x8F, 0xA3); } }
        /// <summary>
        /// Cleaned lazily and cached; a null name yields an empty string.
        /// </summary>
        public string Info { get { if (_info == null) _info = Util.Clean(_name ?? ""); return _info; } }

        public GpuProbe(int idx, string name, List<PerformanceCounter> util, PerformanceCounter mu, PerformanceCounter mt, double ram) {
            _idx = idx; _name = name; _util = util; _mu = mu; _mt = mt; _ram = ram;
        }

        public void Prime() {
            // Each counter is tried on its own, so a counter that throws does not stop the others
            // from getting their first value.
            foreach (var c in _util) { try { c.NextValue(); } catch { } }
            if (_mu != null) { try { _mu.NextValue(); } catch { } }
            if (_mt != null) { try { _mt.NextValue(); } catch { } }
        }

        private DateTime _last = DateTime.MinValue;
        private Sample _lastSample;

        public Sample Next() {
            // _last starts at MinValue, so the first call always reads. Calls at 0, 1000 and 1600
            // ms read at 0 and 1600, and the 1000 ms call returns the 0 ms Sample.
            if ((DateTime.Now - _last).TotalMilliseconds >= 1500) { _last = DateTime.Now; _lastSample = Read(); }
            return _lastSample;
        }

        private Sample Read() {
            // Engine instances belong to processes, so they are listed again on every read: engines
            // of new processes are added and those of exited processes dropped. A new counter's
            // first NextValue below only sets its baseline.
            try {
                // If listing the category throws, the existing counters are kept and still summed
                // below.
                var live = new HashSet<string>();
                foreach (string n in new PerformanceCounterCategory("GPU Engine").GetInstanceNames()) {
                    var m = Regex.Match(n, @"phys_(\d+)");
                    // A name is kept only if its phys number equals _idx and it is not an excluded
                    // engine type.
                    if (m.Success && int.Parse(m.Groups[1].Value) == _idx && !Regex.IsMatch(n, ExcludedEngines)) live.Add(n);
                }
                // Counters whose instance is still listed stay in place. The rest are disposed and
                // removed.
                _util.RemoveAll(c => { if (live.Contains(c.InstanceName)) return false; c.Dispose(); return true; });
                // After this loop, live holds only the names that have no counter yet.
                foreach (var c in _util) live.Remove(c.InstanceName);
                foreach (string n in live) { try { _util.Add(new PerformanceCounter("GPU Engine", "Utilization Percentage", n, true)); } catch { } }
            } catch { }
            double usage = 0;
            foreach (var c in _util) {
                // A counter that throws adds nothing to the sum.
                try { usage += c.NextValue(); } catch { }
            }
            // Engine percentages add up and can exceed 100, so the sum is clamped; for example, 70
            // + 45 gives 115, which is shown as 100.
            double pct = Math.Max(0, Math.Min(100, usage));

            string subMain = "", subExtra = "";
            // This also runs with only WMI RAM known, in which case used stays 0 and the text
            // reads "0 B / 4.3 GB".
            if (_mu != null || _ram > 0) {
                try {
                    double used = 0, total = 0;
                    if (_mu != null) { try { used = _mu.NextValue(); } catch { } }
                    if (_mt != null) { try { total = _mt.NextValue(); } catch { } }
                    // With _mt null and _ram of 4294967296, total becomes the WMI value and GB
                    // shows "4.3 GB".
                    if (total <= 0) total = _ram;
                    if (total > 0) {
                        subMain  = Util.GB(used) + " / " + Util.GB(total);
                        subExtra = Util.GBc(used) + " / " + Util.GBc(total);
                    }
                } catch { }
            }

            // TipTop is left unset.
            return new Sample {
                GraphValue = pct,
                ValueText  = ((int)Math.Round(pct)) + "%",
                SubText    = subMain,
                IsPercent  = true,
                Unit       = "%",
                TipExtra   = subExtra
            };
        }

        /// <summary>
        /// Returns probes in ascending phys order, because a SortedDictionary is used. The list is
        /// empty if the "GPU Engine" category cannot be read.
        /// </summary>
        public static List<GpuProbe> Discover() {
            var list = new List<GpuProbe>();
            try {
                var cat = new PerformanceCounterCategory("GPU Engine");
                var phys = new SortedDictionary<int, List<string>>();
                foreach (string n in cat.GetInstanceNames()) {
                    // Same exclusion pattern as Read, so discovery and refreshes sum the same
                    // engine types.
                    if (Regex.IsMatch(n, ExcludedEngines))
                        continue;
                    var m = Regex.Match(n, @"phys_(\d+)");
                    if (!m.Success) continue;
                    int p = int.Parse(m.Groups[1].Value);
                    if (!phys.ContainsKey(p)) phys[p] = new List<string>();
                    phys[p].Add(n);
                }

                // Keyed by memory instance name, holding [usage, total]; an entry is added if at
                // least one of the two could be created.
                var memMap = new Dictionary<string, PerformanceCounter[]>();
                try {
                    var mcat = new PerformanceCounterCategory("GPU Adapter Memory");
                    foreach (string inst in mcat.GetInstanceNames()) {
                        PerformanceCounter du = null, dt = null;
                        try { du = new PerformanceCounter("GPU Adapter Memory", "Dedicated Usage", inst, true); } catch { }
                        try { dt = new PerformanceCounter("GPU Adapter Memory", "Dedicated Total", inst, true); } catch { }
                        if (du != null || dt != null) memMap[inst] = new[] { du, dt };
                    }
                } catch { }

                // Two separate queries whose lists are paired by index i with the phys groups;
                // values that are null are not added to the lists.
                List<string> names = Util.WmiList("SELECT Name FROM Win32_VideoController", "Name");
                List<string> vram  = Util.WmiList("SELECT AdapterRAM FROM Win32_VideoController", "AdapterRAM");

                int i = 0;
                foreach (var kv in phys) {
                    var counters = kv.Value.Select(x => { try { return new PerformanceCounter("GPU Engine", "Utilization Percentage", x, true); } catch { return null; } })
                                           .Where(c => c != null).ToList();
                    PerformanceCounter mu = null, mt = null;
                    double best = -1;
                    var seen = new HashSet<string>();
                    foreach (string n in kv.Value) {
                        // The luid..._phys_N prefix of an engine name is the key into memMap; seen
                        // makes sure each adapter key is evaluated once.
                        var lm = Regex.Match(n, @"luid_0x[0-9A-Fa-f]+_0x[0-9A-Fa-f]+_phys_\d+");
                        string luid = lm.Success ? lm.Value : null;
                        if (luid == null || !seen.Add(luid)) continue;
                        PerformanceCounter[] pair;
                        if (!memMap.TryGetValue(luid, out pair)) continue;
                        double tot = 0;
                        try { if (pair[1] != null) tot = pair[1].NextValue(); } catch { }
                        // If the total is missing or zero, the usage reading is used for ranking
                        // instead.
                        if (tot <= 0) { try { if (pair[0] != null) tot = pair[0].NextValue(); } catch { } }
                        // best starts at -1, so the first matched pair is chosen even when its
                        // reading is 0, and a later pair replaces it only with a larger value.
                        if (tot > best) { best = tot; mu = pair[0]; mt = pair[1]; }
                    }
                    // ram stays 0 when i is past the WMI list or the text does not parse.
                    double ram = 0; if (i < vram.Count) double.TryParse(vram[i], NumberStyles.Any, CultureInfo.InvariantCulture, out ram);
                    string nm = i < names.Count ? names[i] : null;
                    list.Add(new GpuProbe(kv.Key, nm, counters, mu, mt, ram));
                    i++;
                }
            } catch { }
            return list;
        }
    }
}
