/*
 * Job 5, the plug-in half: VSTScan.Scan, called as MainWindow.ScanDll calls it, starts the helper
 * of the DLL's bitness and reads its verdict over the named pipe.
 */
using System.Linq;
using System.Reflection;
using VSTScan;
using Xunit;

namespace VSTExtifier.Tests
{
    public class HelperTests
    {
        private static readonly string HelperDir = typeof(HelperTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(attribute => attribute.Key == "VSTCheckDir").Value!;

        private static VSTInfo? ScanAsScanDll(string path, bool is32Bit, bool returnInfoIfNoVST = false) =>
            VSTScan.VSTScan.Scan(path, is32Bit ? ScanType.Only32Bit : ScanType.Only64Bit, returnInfoIfNoVST, true, false, true, default, HelperDir, "VST plugin", 1000);

        [Fact]
        public void HelperFindsThePluginsEntryFunction()
        {
            string dir = Fixtures.NewDir();
            VSTInfo info64 = ScanAsScanDll(Fixtures.Native(dir, "Synth.dll", false, "GetVersion", "VSTPluginMain"), false)!;
            Assert.Equal((true, false, "VSTPluginMain", true, null), (info64.IsVST, info64.Is32Bit, info64.MainFunction, info64.Verified, info64.Exception));

            VSTInfo info32 = ScanAsScanDll(Fixtures.Native(dir, "Old.dll", true, "main"), true)!;
            Assert.Equal((true, true, "main", null), (info32.IsVST, info32.Is32Bit, info32.MainFunction, info32.Exception));
        }

        [Fact]
        public void DllWithoutEntryFunctionIsNoPlugin()
        {
            string path = Fixtures.Native(Fixtures.NewDir(), "Tool.dll", false, "DllMain");
            Assert.Null(ScanAsScanDll(path, false));

            VSTInfo info = ScanAsScanDll(path, false, true)!;
            Assert.False(info.IsVST);
            Assert.Equal("The VST plugin does neither have the function 'VSTPluginMain' nor 'main'.", info.Exception.Message);
        }

        [Fact]
        public void ParallelScanGoesOnWhenTheHelperCannotStart()
        {
            string helperDir = Fixtures.NewDir(), dir = Fixtures.NewDir();
            System.IO.File.WriteAllText(System.IO.Path.Combine(helperDir, "VSTCheck64.exe"), "");
            foreach (string name in new[] { "a.dll", "b.dll", "c.dll" })
            {
                Fixtures.Native(dir, name, false, "VSTPluginMain");
            }

            var found = VSTScan.VSTScan.ScanDir(dir, ScanType.Only64Bit, 0, true, NoOfScanTasks: 2, checkExesDirPath: helperDir).ToList();

            Assert.Equal(3, found.Count);
            Assert.All(found, info => Assert.False(info.IsVST));
        }
    }
}
