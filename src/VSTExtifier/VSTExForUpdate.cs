/*
 * One selectable wrapper build in the update list, holding its identity, a display string and
 * optional 32- and 64-bit VST entries. The constructor derives the display version, a one-letter
 * build code and a sort precedence once. CompareTo then uses them to order the list: release-like,
 * non-debug and newest builds come first.
 */
using System;

namespace VSTExtifier {
    internal class VSTExForUpdate : IComparable {
        public VSTExForUpdate( uint version, bool isVersionModified, bool reportsOwnUID, bool isDebug, string buildType, bool isXP ) {
            Info = new( version, reportsOwnUID, isDebug, buildType, isXP );
            IsVersionModified = isVersionModified;
            VSTExVersionAsString = VSTInfoHelpers.VSTExVersionAsString(Info.Version, IsVersionModified);
            // The code is the build type's first letter in lower case, and an empty or invalid
            // type gives 'z'. For example, "Beta" gives 'b', which is precedence 3. "Custom" gives
            // 'c', which is not listed and falls to 10.
            BuildTypeShort = Info.BuildType.Length > 0 && Info.BuildType != VSTExInfo.BuildTypeInvalid ? char.ToLowerInvariant(buildType[0]) : 'z';
            BuildTypePrecedence = getPrecedenceFromBuildType();
            // Only 'r' counts as release, so invalid or unknown build types are treated as
            // non-release and shown in the display string.
            IsBuildNotRelease = !( BuildTypeShort == 'r' );
        }

        private readonly string VSTExVersionAsString;
        private readonly bool IsBuildNotRelease;

        public string DisplayString {
            get {
                string ret = VSTExVersionAsString;
                if(Info.ReportsOwnUID | Info.IsDebug | Info.IsXP | IsBuildNotRelease) {
                    ret += " (";
                    if(Info.ReportsOwnUID) {
                        ret += "Unique ID";
                    }
                    if(IsBuildNotRelease) {
                        if(!ret.EndsWith("(")) ret += " - ";
                        ret += Info.BuildType;
                    }
                    if(Info.IsXP) {
                        if(!ret.EndsWith("(")) ret += " - ";
                        ret += "XP flavor";
                    }
                    if(Info.IsDebug) {
                        if(!ret.EndsWith("(")) ret += " - ";
                        ret += "Debug build";
                    }
                    ret += ")";
                }
                return ret;
            }
        }
        public bool IsVersionModified { get; }
        private VSTExInfo Info { get; }
        public uint Version => Info.Version;
        public bool ReportsOwnUID => Info.ReportsOwnUID;
        public bool IsDebug => Info.IsDebug;
        public string BuildType => Info.BuildType;
        public bool IsXP => Info.IsXP;
        public VST? VST32 { get; set; }
        public VST? VST64 { get; set; }
        private readonly char BuildTypeShort;
        /// <summary>
        /// The initializer is replaced by the constructor's call to getPrecedenceFromBuildType.
        /// </summary>
        private readonly byte BuildTypePrecedence = 10;
        private byte getPrecedenceFromBuildType() => BuildTypeShort switch {
            'r' => 1,
            'd' => 2,
            'b' => 3,
            'a' => 4,
            'i' => 5,
            'u' => 6,
            'z' => 7,
            _ => 10,
        };
        public override string ToString() => DisplayString;
        // For Sorting
        public int CompareTo( object? obj ) {
            if(obj is null) {
                return 1;
            }

            if(obj is not VSTExForUpdate otherVSTExForUpdate) {
                throw new ArgumentException("Object is not of type 'VSTExForUpdate'");
            }

            int Compare = Info.IsDebug.CompareTo(otherVSTExForUpdate.Info.IsDebug);
            if(Compare != 0) {
                return Compare;
            }

            Compare = BuildTypePrecedence.CompareTo(otherVSTExForUpdate.getPrecedenceFromBuildType());
            if(Compare != 0) {
                return Compare;
            }

            Compare = otherVSTExForUpdate.Info.Version.CompareTo(Info.Version);
            if(Compare != 0) {
                return Compare;
            }

            Compare = IsVersionModified.CompareTo(otherVSTExForUpdate.IsVersionModified);
            if(Compare != 0) {
                return Compare;
            }

            Compare = Info.ReportsOwnUID.CompareTo(otherVSTExForUpdate.Info.ReportsOwnUID);
            if(Compare != 0) {
                return Compare;
            }

            Compare = Info.IsXP.CompareTo(otherVSTExForUpdate.Info.IsXP);
            return Compare;
        }
    }
}
