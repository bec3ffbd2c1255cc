/*
 * Value type for a wrapper build's identity: version, unique-ID reporting, debug, XP flavour and
 * build type. Equality compares all five fields, so VST can tell an identical wrap from a
 * different one with ==.
 */
using System.Diagnostics.CodeAnalysis;

namespace VSTExtifier {
    public class VSTExInfo {
        public const string BuildTypeInvalid = "Invalid";

        public string BuildType { get; set; } = BuildTypeInvalid;
        /// <summary>
        /// Both constructors route through here, so null version and flags become 0 and false in
        /// every instance, including copies.
        /// </summary>
        public void Init( uint? version = 0, bool? reportsOwnUID = false, bool? isDebug = false, string buildType = BuildTypeInvalid, bool? isXP = false ) {
            Version = version ?? 0u;
            ReportsOwnUID = reportsOwnUID ?? false;
            IsDebug = isDebug ?? false;
            IsXP = isXP ?? false;
            BuildType = buildType;
        }
        public VSTExInfo( uint? version = 0, bool? reportsOwnUID = false, bool? isDebug = false, string buildType = BuildTypeInvalid, bool? isXP = false ) {
            Init(version, reportsOwnUID, isDebug, buildType, isXP);
        }
        public VSTExInfo( VSTExInfo vstexinfo ) {
            Init(vstexinfo.Version, vstexinfo.ReportsOwnUID, vstexinfo.IsDebug, vstexinfo.BuildType, vstexinfo.IsXP);
        }

        #region Equals, GetHashCode, ==, !=
        public override bool Equals( object? obj ) => Equals(obj as VSTExInfo);
        /// <summary>
        /// Two instances are equal only when all five fields match and both have the same runtime
        /// type.
        /// </summary>
        public bool Equals( [NotNullWhen(true)] VSTExInfo? other ) {
            if(other is null) {
                if(this is null) {
                    return true;
                }

                return false;
            }

            if(this is null) {
                return false;
            }

            if(ReferenceEquals(this, other)) {
                return true;
            }

            if(GetType() != other.GetType()) {
                return false;
            }

            return Version == other.Version && ReportsOwnUID == other.ReportsOwnUID && IsDebug == other.IsDebug && IsXP == other.IsXP && BuildType == other.BuildType;
        }
        /// <summary>
        /// The hash uses the same five fields as Equals, so equal instances hash alike.
        /// </summary>
        public override int GetHashCode() => (Version, ReportsOwnUID, IsDebug, IsXP, BuildType).GetHashCode();
        /// <summary>
        /// Nulls are handled before Equals is called, so comparing against a missing selection
        /// gives false instead of throwing.
        /// </summary>
        public static bool operator ==( VSTExInfo? lhs, VSTExInfo? rhs ) {
            if(lhs is null) {
                if(rhs is null) {
                    return true;
                }

                return false;
            }

            // Only the left side is not null.
            if(rhs is null) {
                return false;
            }

            return lhs.Equals(rhs);
        }
        public static bool operator !=( VSTExInfo? lhs, VSTExInfo? rhs ) => !( lhs == rhs );
        #endregion Equals, GetHashCode, ==, !=

        public uint Version { get; set; }
        public bool ReportsOwnUID { get; set; }
        public bool IsDebug { get; set; }
        public bool IsXP { get; set; }
    }
}
