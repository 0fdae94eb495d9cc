/*
 * Pins down Util's formatting helpers and WMI query helpers with fixed input-output examples. Each
 * fact calls one static Util method and compares exact strings, so changing rounding, units,
 * suffixes or spacing in Util breaks these assertions.
 */
using Xunit;

namespace TaskManPerf.Tests {
    public class UtilTests {
        [Fact]
        public void CleanStripsMarksInAnyCaseAndCollapsesSpaces() {
            Assert.Equal("Intel Core i7 AMD", Util.Clean("  Intel(R)  Core(tm) i7 [ c ] AMD "));
            Assert.Equal("", Util.Clean(null));
        }

        [Fact]
        public void ClipBreaksAtLastSpaceOrCutsHardOnEachLine() {
            string s = Util.Clip("Realtek PCIe GbE, Family Controller\n  Supercalifragilistic word  \nok", 20);
            // With a limit of 20, the first line breaks after "GbE" and the spaceless word is cut
            // at 17 characters; each gets "...", and leading spaces are trimmed.
            Assert.Equal("Realtek PCIe GbE...\nSupercalifragilis...\nok", s);
        }

        [Fact]
        public void DiskSizeUsesTbWithOneDecimalElseWholeGb() {
            Assert.Equal("2.5TB", Util.DiskSize(2500000000000));
            Assert.Equal("1TB", Util.DiskSize(1000000000000));
            Assert.Equal("512GB", Util.DiskSize(512110190592));
        }

        [Fact]
        public void DiskBrandReadsOnlyTheFirstToken() {
            Assert.Equal("WD", Util.DiskBrand("WDC_WD10EZEX-08WN4A0"));
            Assert.Equal("Seagate", Util.DiskBrand("ST2000DM008-2FR102"));
            Assert.Equal("STORAGE", Util.DiskBrand("STORAGE DEVICE"));
            // One-character, overlong, digit-led and null inputs all give an empty brand.
            Assert.Equal("", Util.DiskBrand("X 500GB"));
            Assert.Equal("", Util.DiskBrand("VeryLongBrandName 1TB"));
            Assert.Equal("", Util.DiskBrand("1234ABC"));
            Assert.Equal("", Util.DiskBrand(null));
        }

        [Fact]
        public void GbAndCompactGbPickTheirUnitByThreshold() {
            // GB keeps a space and one decimal, while GBc drops the decimal at 12.4e9.
            Assert.Equal("8.2 GB", Util.GB(8.2e9));
            Assert.Equal("540 MB", Util.GB(5.4e8));
            Assert.Equal("999 B", Util.GB(999));
            Assert.Equal("12GB", Util.GBc(12.4e9));
            Assert.Equal("2.5GB", Util.GBc(2.5e9));
            Assert.Equal("540MB", Util.GBc(5.4e8));
            Assert.Equal("2KB", Util.GBc(2048));
        }

        [Fact]
        public void WmiQueryThatFailsGivesAnEmptyResult() {
            // A query for a class WMI lacks must give an empty list and null, not an exception.
            Assert.Empty(Util.WmiList("SELECT Name FROM TaskManPerf_NoSuchClass", "Name"));
            Assert.Null(Util.WmiScalar("SELECT Name FROM TaskManPerf_NoSuchClass", "Name"));
        }
    }
}
