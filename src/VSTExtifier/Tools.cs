/*
 * Turns raw scan results into display values and decides whether a scanned plug-in is itself a
 * wrapper. It first trusts a reported wrapper version, and only for files whose names match fixed
 * suffixes or a prefix does it read the file's version resource. VSTInfoHelpers works on bare
 * numbers, so VST and VSTExForUpdate can format versions without holding a VSTInfo.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using VSTScan;

namespace VSTExtifier {
    public static class VSTInfoHelpers {
        public static bool IsVSTEx( uint Version ) => Version > 0;
        public static string VSTExVersionAsString( uint VSTExVersion, bool Modified = false ) =>
            VSTExVersion < 1 ?
                "" :
                VSTExVersion > 958544 ?
                    $"{(VSTExVersion / 100000000u)}.{(((VSTExVersion % 100000000u) / 1000000u))}.{(((VSTExVersion % 1000000u) / 10000u))}.{(VSTExVersion % 10000u)}{(Modified ? "M" : "")}" :
                    $"{(VSTExVersion / 10000000u)}.{(((VSTExVersion % 10000000u) / 100000u))}.{(((VSTExVersion % 100000u) / 1000u))}.{(VSTExVersion % 1000u)}{(Modified ? "M" : "")}";
    }

    public static class VSTInfoExtensions {
        /// <summary>
        /// A positive reported version settles it at once. Otherwise the name test keeps the
        /// version-resource read to a few candidate files.
        /// </summary>
        public static bool IsVSTEx( this VSTInfo vstInfo ) {
            if(vstInfo.VSTExVersion.HasValue) {
                if(VSTInfoHelpers.IsVSTEx(vstInfo.VSTExVersion.Value)) {
                    return true;
                }
            }

            var SuperForcedFilterName = Path.GetFileNameWithoutExtension(vstInfo.Name).ToLowerInvariant();
            if(SuperForcedFilterName.EndsWith("ex") || SuperForcedFilterName.EndsWith("ex32") || SuperForcedFilterName.EndsWith("ex64") || SuperForcedFilterName.StartsWith("vstex")) {
                // This reads the file from disk, so the path in vstInfo.Name must still exist when
                // this runs.
                var VersionInfoOfVST = FileVersionInfo.GetVersionInfo(vstInfo.Name);
                if(VersionInfoOfVST.CompanyName is null) {
                    return false;
                }
                // Both the company and the product name must match fixed values. A missing company
                // name was already rejected above.
                if(VersionInfoOfVST.CompanyName != "TelleTix Productions" && !VersionInfoOfVST.CompanyName.StartsWith("TelleTix")) {
                    return false;
                }
                if(VersionInfoOfVST.ProductName != "VSTEx" && VersionInfoOfVST.ProductName != "VeeSTeeEx") {
                    return false;
                }
                return true;
            }
            else {
                return false;
            }
        }

        public static string Bitness( this VSTInfo vstInfo ) => (vstInfo.Is32Bit ? "32" : "64") + " bit";
        public static string Type( this VSTInfo vstInfo ) => vstInfo.IsSynth switch {
            true => "Instrument",
            _ => "Effect",
        };
        public static string ScanTimeNice( this VSTInfo vstInfo ) {
            // ScanTime is multiplied by 10,000 to turn milliseconds into 100-nanosecond ticks. For
            // example, 75,250 is shown as "1 m 15.250 s", using the culture's decimal separator.
            TimeSpan ScanTimeTime = new(( long )( vstInfo.ScanTime * 10_000 ));

            return vstInfo.ScanTime >= 60_000ul ?
                ScanTimeTime.ToString("m' m 's'" + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + "'fff' s'") :
                ScanTimeTime.ToString("s'" + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + "'fff' s'");
        }
    }
}
