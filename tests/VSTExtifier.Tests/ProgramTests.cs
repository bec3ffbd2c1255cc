/*
 * The program's own rules below the window: which wrapper builds are offered and in what order
 * (job 2), and which rows may be ticked for the selected build (job 6).
 */
using System.Collections.Generic;
using System.Linq;
using VSTExtifier;
using VSTScan;
using Xunit;

namespace VSTExtifier.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void OfferedBuildsComeBestFirstAndShowTheirFlags()
        {
            var set = new SortedSet<VSTExForUpdate>
            {
                new VSTExForUpdate(102030456, false, false, true, "Release", false),
                new VSTExForUpdate(102030456, false, false, false, "Custom", false),
                new VSTExForUpdate(102030456, false, false, false, "Beta", false),
                new VSTExForUpdate(102030456, false, false, false, "Release", false),
                new VSTExForUpdate(202030456, false, false, false, "Release", false),
            };
            Assert.Equal(new[] { "2.2.3.456", "1.2.3.456", "1.2.3.456 (Beta)", "1.2.3.456 (Custom)", "1.2.3.456 (Debug build)" },
                set.Select(item => item.DisplayString));

            Assert.Equal("1.2.3.456M (Unique ID - Beta - XP flavor - Debug build)",
                new VSTExForUpdate(102030456, true, true, true, "Beta", true).DisplayString);

            // A 32 and a 64 bit DLL of the same build share one entry.
            var build32 = new VSTExForUpdate(102030456, false, true, false, "Release", false);
            var build64 = new VSTExForUpdate(102030456, false, true, false, "Release", false);
            Assert.Equal(0, build32.CompareTo(build64));
            Assert.False(new SortedSet<VSTExForUpdate> { build32 }.Add(build64));
        }

        private static VST Row(VSTExInfo selected, uint? wrappedVersion = null, string buildType = "Release")
        {
            var row = new VST(new VSTInfo("/plugins/Synth.dll", true, "VSTPluginMain", false, true), selected);
            if (wrappedVersion.HasValue)
            {
                row.ExtifiedInfo = new VSTExInfo(wrappedVersion, false, false, buildType, false);
            }
            return row;
        }

        [Fact]
        public void SelectingABuildDecidesWhichRowsMayBeTicked()
        {
            var selected = new VSTExInfo(0, false, false, "Invalid", false);
            var plain = Row(selected);
            var older = Row(selected, 102030456);
            var sameOtherFlags = Row(selected, 202030456, "Beta");
            var same = Row(selected, 202030456);
            var newer = Row(selected, 302030456);
            VST[] rows = { plain, older, sameOtherFlags, same, newer };
            Assert.All(rows, row => Assert.False(row.IsCheckboxEnabled));

            selected.Init(202030456, false, false, "Release", false);
            Assert.Equal(new[] { true, true, true, false, false }, rows.Select(row => row.IsCheckboxEnabled));
            Assert.Equal(new[] { false, false, false, true, true }, rows.Select(row => row.VSTExShouldNotGetUpdated));
            Assert.Equal("3.2.3.456", newer.VSTExVersionAsString);

            selected.Init(102030456, false, false, "Release", false);
            Assert.False(older.IsCheckboxEnabled);
            Assert.False(sameOtherFlags.IsCheckboxEnabled);
        }

        [Fact]
        public void SettingTheWrapperTicksOrUnticksTheRow()
        {
            var selected = new VSTExInfo(202030456, false, false, "Release", false);
            var row = Row(selected);
            Assert.True(row.IsChecked);

            row.ExtifiedInfo = new VSTExInfo(302030456, false, false, "Release", false);
            Assert.False(row.IsChecked);
            row.IsChecked = true;
            Assert.False(row.IsChecked);

            row.ExtifiedInfo = new VSTExInfo(102030456, false, false, "Release", false);
            Assert.True(row.IsChecked);
        }

        [Fact]
        public void VersionNumbersReadInBothLayouts()
        {
            Assert.Equal("1.2.3.456", VSTInfoHelpers.VSTExVersionAsString(102030456));
            Assert.Equal("0.9.5.544", VSTInfoHelpers.VSTExVersionAsString(905544));
            Assert.Equal("1.2.3.456M", VSTInfoHelpers.VSTExVersionAsString(102030456, true));
            Assert.Equal("", VSTInfoHelpers.VSTExVersionAsString(0));
        }
    }
}
