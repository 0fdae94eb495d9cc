/*
 * Defines the probe contract that GpuProbe implements: Prime takes first counter readings, and
 * Next returns a Sample of graph value, text and tooltip fields.
 */
using System.Windows.Media;

namespace TaskManPerf {
    public interface IProbe {
        string Title { get; }
        string Glyph { get; }
        Color Accent { get; }
        string Info { get; }
        void Prime();
        Sample Next();
    }

    public struct Sample {
        public double GraphValue;
        public string ValueText;
        public string SubText;
        public bool IsPercent;
        public string Unit;
        public string TipExtra;
        public string TipTop;
    }
}
