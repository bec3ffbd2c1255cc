/*
 * Decides from a file's version resource whether a plugin was built with the wrapper framework. If
 * so, it reads the plugin's flags and version from the dash-separated Comments field. The version
 * falls back to the file's product version when Comments give none. Every property is fixed in the
 * constructor, which throws when a numeric part of Comments isn't a valid number.
 */
using System;
using System.Diagnostics;

namespace VSTScan
{
    public class VSTExInfo
    {
        public VSTExInfo(FileVersionInfo fvi)
        {
            // Requires the internal name, company name and comments to be present, the company
            // name to start with "TelleTix" and the internal name with one of the wrapper
            // prefixes. When this is false, every other property keeps its default.
            IsVSTEx =
                null != fvi.InternalName
                && fvi.InternalName.StartsWith("V")
                && null != fvi.CompanyName
                && null != fvi.Comments
                && fvi.CompanyName.StartsWith("TelleTix")
                && (fvi.InternalName.StartsWith("VeeSTeeEx-")
                || fvi.InternalName.StartsWith("VeeSTeeExXP-")
                || fvi.InternalName.StartsWith("VSTEx-")
                || fvi.InternalName.StartsWith("VSTExXP-"));

            if (IsVSTEx)
            {
                string[] comments = fvi.Comments?.Split('-');
                if (null != comments && comments.Length >= 5)
                {
                    IsXP = "XP" == comments[0];

                    // With 7 or more parts, [0] is the XP flag, [2] the U flag, and parts 3 to 6
                    // hold the debug flag, build type, database version and dotted version. With 5
                    // or 6 parts the same fields sit at 2 to 5, and the version is read only when
                    // a sixth part exists.
                    byte i = 0;
                    // With 7 or more parts the third part tells whether the plugin reports its own UID
                    if (comments.Length >= 7)
                    {
                        ReportsOwnUID = "U" == comments[2];
                        i = 2;
                    }
                    else
                    {
                        i = 1;
                    }
                    IsDebug = "D" == comments[++i];
                    BuildType = comments[++i];
                    if (IsDebug != fvi.IsDebug)
                    {
                        BuildType += " (What now? D or R?)";
                    }
                    VersionDb = Convert.ToByte(comments[++i]);

                    if (5 < comments.Length)
                    {
                        string[] version = comments[++i].Split('.');
                        if (4 == version.Length)
                        {
                            Version = buildVersion(Convert.ToByte(version[0]),
                                Convert.ToByte(version[1]),
                                Convert.ToByte(version[2]),
                                Convert.ToUInt16(version[3]));
                        }
                    }
                }
                else
                {
                    IsDebug = fvi.IsDebug;
                    IsXP = true; // If there are no comments, it IS an XP version.
                }

                if (0 == Version)
                {
                    // Used when Comments are missing or carry no four-part version.
                    Version = buildVersion((byte)fvi.ProductMajorPart,
                        (byte)fvi.ProductMinorPart,
                        (byte)fvi.ProductBuildPart,
                        (ushort)fvi.ProductPrivatePart);
                }
            }
        }

        private uint buildVersion(byte major, byte minor, byte patch, ushort revision)
        {
            return (uint)(major * 100000000 + minor * 1000000 + patch * 10000 + revision);
        }

        public override string ToString()
        {
            return $"IsVSTEx: '{IsVSTEx}' - "
                + $"Version: {Version} - "
                + $"VersionDb: {VersionDb} - "
                + $"IsXP: '{IsXP}' - "
                + $"IsDebug: {IsDebug} - "
                + $"BuildType: '{BuildType}'";
        }

        // Properties

        /// <summary>
        /// Is it a VST.Ex plugin at all?
        /// </summary>
        public bool IsVSTEx { get; }

        /// <summary>
        /// The version of VST.Ex which is reported by the vst file.
        /// </summary>
        public uint Version { get; }

        /// <summary>
        /// The version of VST.Ex with which we compare.
        /// </summary>
        public byte VersionDb { get; }

        /// <summary>
        /// Is the 'XP' version of VST.Ex?
        /// </summary>
        public bool IsXP { get; }

        /// <summary>
        /// Is it a VST.Ex debug version?
        /// </summary>
        public bool IsDebug { get; }

        public string BuildType { get; } = "Unknown";

        public bool ReportsOwnUID { get; }
    }
}
