/*
 * VSTScan's decisions that need no helper: which files are wrapper builds and wrappers (jobs 2 and
 * 5), what a wrapper's comments say, why a file is no plug-in, and how deep ScanDir looks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection.PortableExecutable;
using System.Threading;
using VSTScan;
using Xunit;

namespace VSTExtifier.Tests
{
    public class ScanTests
    {
        [Fact]
        public void WrapperBuildsBesideTheProgramAreFoundAsScanAvailableAsksForThem()
        {
            string dir = Fixtures.NewDir();
            Fixtures.Wrapper(dir, "VeeSTeeEx-32-U-R-1.2.3.456.dll", true, "AL-32-U-R-abcd-1-1.2.3.456");
            Fixtures.Wrapper(dir, "VeeSTeeEx-64-U-R-1.2.3.456.dll", false, "AL-64-U-R-abcd-1-1.2.3.456");
            Fixtures.Wrapper(dir, "VeeSTeeEx-Synth.dll", false, "AL-64-U-R-abcd-1-1.2.3.456");

            var found = VSTScan.VSTScan.ScanDir(dir, VSTScan.ScanType.Both32And64Bit, 0, false, null,
                new string[]
                {
                    "^VeeSTeeEx(XP)?-\\d{2}-\\w{1}-\\w{1}-\\d{1,2}.\\d{1,2}.\\d{1,2}.\\d{1,4}M? \\(\\w{4,12}\\)-\\d{8}-\\d{6}$",
                    "^VeeSTeeEx(XP)?-\\d{2}-\\w{1}-\\w{1}-\\d{1,2}.\\d{1,2}.\\d{1,2}.\\d{1,4}$",
                    "^VeeSTeeEx(XP)?-\\d{2}-\\w{1}-\\d{1,2}.\\d{1,2}.\\d{1,2}.\\d{1,4}M? \\(\\w{4,12}\\)-\\d{8}-\\d{6}$",
                    "^VeeSTeeEx(XP)?-\\d{2}-\\w{1}-\\d{1,2}.\\d{1,2}.\\d{1,2}.\\d{1,4}"
                },
                false, true, false, 0, null, null, default, null, "", "DLL", 500).OrderBy(info => info.Name).ToList();

            Assert.Equal(new[] { true, false }, found.Select(info => info.Is32Bit));
            Assert.All(found, info =>
            {
                Assert.Equal((true, 102030456u, true, false, false, "abcd"),
                    (info.IsVST, info.VSTExVersion, info.VSTExReportsOwnUID, info.VSTExIsDebug, info.VSTExIsXP, info.VSTExBuildType));
                Assert.Equal("1.2.3.456", new VST(info, null).VSTExVersionAsString);
            });
        }

        [Fact]
        public void UpdateScanFindsWrappersOfTheAskedBitnessDownToTheDepth()
        {
            string root = Fixtures.NewDir();
            string sub = Directory.CreateDirectory(Path.Combine(root, "Synth")).FullName;
            string deep = Directory.CreateDirectory(Path.Combine(root, "a", "b")).FullName;
            string wanted = Fixtures.Wrapper(sub, "VeeSTeeEx-SynthEx64.dll", false, "AL-64-U-R-abcd-1-1.2.3.456");
            Fixtures.Wrapper(root, "VeeSTeeEx-OtherEx32.dll", true, "AL-32-U-R-abcd-1-1.2.3.456");
            Fixtures.Wrapper(root, "VeeSTeeEx-ThirdEx.dll", true, "AL-32-U-R-abcd-1-1.2.3.456");
            Fixtures.Wrapper(deep, "VeeSTeeEx-DeepEx64.dll", false, "AL-64-U-R-abcd-1-1.2.3.456");

            // The pattern ScanVSTsButton_Click builds for 64 bit only.
            var found = VSTScan.VSTScan.ScanDir(root, ScanType.Only64Bit, 1, false, null, new[] { @"^.*[E|e][x|X](64|)$" },
                false, true, false, 0, null, null, default, null, "", "VeeSTeeEx", 1000);

            Assert.Equal(new[] { wanted }, found.Select(info => info.Name));
        }

        [Fact]
        public void WrapperCommentsAreReadInEachLayout()
        {
            string dir = Fixtures.NewDir();
            VSTScan.VSTExInfo Read(string name, string comments, string version = "1.2.3.456") =>
                new VSTScan.VSTExInfo(FileVersionInfo.GetVersionInfo(Fixtures.Wrapper(dir, name, false, comments, version)));

            var seven = Read("VeeSTeeEx-64-U-R-1.2.3.456.dll", "XP-64-U-R-abcd-3-1.2.3.456");
            Assert.Equal((true, 102030456u, (byte)3, true, true, false, "abcd"),
                (seven.IsVSTEx, seven.Version, seven.VersionDb, seven.IsXP, seven.ReportsOwnUID, seven.IsDebug, seven.BuildType));

            // A debug flag that the version resource does not share is marked in the build type.
            var six = Read("VeeSTeeEx-64-D-2.3.4.567.dll", "AL-64-D-Beta-2-2.3.4.567");
            Assert.Equal((true, 203040567u, (byte)2, false, false, true, "Beta (What now? D or R?)"),
                (six.IsVSTEx, six.Version, six.VersionDb, six.IsXP, six.ReportsOwnUID, six.IsDebug, six.BuildType));

            var five = Read("VSTEx-64-R.dll", "AL-64-R-Alpha-1", "3.4.5.678");
            Assert.Equal((true, 304050678u, (byte)1, "Alpha"), (five.IsVSTEx, five.Version, five.VersionDb, five.BuildType));

            Assert.False(Read("Synth.dll", "AL-64-R-Alpha-1").IsVSTEx);
        }

        [Fact]
        public void FilesThatAreNoPluginAreToldApartBeforeAnyHelperRuns()
        {
            string dir = Fixtures.NewDir();
            string small = Path.Combine(dir, "small.dll");
            File.WriteAllBytes(small, new byte[10]);
            string noSignature = Path.Combine(dir, "nosig.dll");
            File.WriteAllBytes(noSignature, new byte[128]);
            string exe = Fixtures.Write(dir, "prog.dll", new Fixtures.NativePEBuilder(Fixtures.Header(false, Characteristics.ExecutableImage), new string[0]));
            string arm = Fixtures.Write(dir, "arm.dll", new Fixtures.NativePEBuilder(Fixtures.Header(false, machine: Machine.Arm), new string[0]));
            string dll64 = Fixtures.Native(dir, "synth.dll", false, "VSTPluginMain");

            (string, string)[] cases =
            {
                ("", "You must not pass in null or an empty path."),
                (Path.Combine(dir, "missing.dll"), "does not exist"),
                (small, "(too small)"),
                (noSignature, "(no PE header)"),
                (exe, "an executable but not a DLL"),
                (arm, "neither 32 nor 64 bit"),
                (dll64, "is 64 bit, but only 32 bit are requested"),
            };
            foreach (var (path, reason) in cases)
            {
                Assert.Null(VSTScan.VSTScan.Scan(path, ScanType.Only32Bit, false));
                VSTInfo info = VSTScan.VSTScan.Scan(path, ScanType.Only32Bit, true)!;
                Assert.False(info.IsVST);
                Assert.Contains(reason, info.Exception.Message);
            }

            Assert.Null(VSTScan.VSTScan.Scan(small, ScanType.Only32Bit, true, cancellationToken: new CancellationToken(true)));
        }

        [Fact]
        public void HelperFolderMustHoldTheExeOfEachScanType()
        {
            string dir = Fixtures.NewDir();
            File.WriteAllText(Path.Combine(dir, "VSTCheck64.exe"), "");

            VSTScan.VSTScan.VerifyCheckExesDirPath(dir, ScanType.Only64Bit);
            Assert.Throws<FileNotFoundException>(() => VSTScan.VSTScan.VerifyCheckExesDirPath(dir, ScanType.Only32Bit));
            Assert.Throws<FileNotFoundException>(() => VSTScan.VSTScan.VerifyCheckExesDirPath(dir, ScanType.Both32And64Bit));
            Assert.Throws<DirectoryNotFoundException>(() => VSTScan.VSTScan.VerifyCheckExesDirPath(Path.Combine(dir, "none"), ScanType.Only64Bit));
        }

        [Fact]
        public void ScanDirLooksAsDeepAsAskedAndFiltersNames()
        {
            string root = Fixtures.NewDir();
            string d1 = Path.Combine(root, "d1"), d2 = Path.Combine(d1, "d2"), d3 = Path.Combine(d2, "d3");
            Directory.CreateDirectory(d3);
            foreach (string file in new[] { Path.Combine(root, "a.dll"), Path.Combine(root, "skip.dll"), Path.Combine(root, "e.txt"),
                Path.Combine(d1, "b.dll"), Path.Combine(d2, "c.dll"), Path.Combine(d3, "d.dll") })
            {
                File.WriteAllText(file, "no plug-in");
            }
            string Names(short depth, ushort tasks = 0, string[]? include = null) => string.Join(",",
                VSTScan.VSTScan.ScanDir(root, Depth: depth, Exclude: new[] { "^skip$" }, Include: include, NoOfScanTasks: tasks)
                    .Select(info => Path.GetFileNameWithoutExtension(info.Name)).OrderBy(name => name));

            Assert.Equal("a,b,c,d", Names(-1));
            Assert.Equal("a", Names(0));
            Assert.Equal("a,b", Names(1));
            Assert.Equal("a,b,c", Names(2));
            Assert.Equal("a,c", Names(-1, 1, new[] { "^[ac]$" }));
            Assert.Equal(Names(-1, 1, new[] { "^[ac]$" }), Names(-1, 0, new[] { "^[ac]$" }));
            // A file passes when any include pattern matches, whatever the number of scan tasks.
            Assert.Equal("a,c", Names(-1, 1, new[] { "^a$", "^c$" }));
        }
    }
}
