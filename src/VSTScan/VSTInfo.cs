/*
 * Collects everything known about one scanned file: its name, bitness, plugin verdict, main
 * function, any exception and up to three detail records. The detail records are private. Each
 * public property forwards one field and returns null when its record is absent, so callers can
 * tell "not reported" apart from zero or false. The second constructor describes a file that
 * failed, with IsVST false and no records. Apart from ScanTime, every value is fixed at
 * construction.
 */
using System;

namespace VSTScan
{
    /// <summary>
    /// Contains information about a VST.
    /// </summary>
    public class VSTInfo
    {
        /// <summary>
        /// Contains information about a VST.
        /// </summary>
        public VSTInfo(
            string name,
            bool isVST,
            string mainFunction,
            bool is32Bit,
            bool verified,
            Exception exception = null,
            BasicVSTInfo basicVSTInfo = null,
            ExtendedVSTInfo extendedVSTInfo = null,
            VSTExInfo vstExInfo = null
            )
        {
            // Records are stored as given. If any of them is null, its forwarded properties return
            // null.
            this.Name = name;
            IsVST = isVST;
            Is32Bit = is32Bit;
            this.MainFunction = mainFunction;
            this.Verified = verified;
            this.Exception = exception;
            this.BasicInfo = basicVSTInfo;
            this.ExtendedInfo = extendedVSTInfo;
            this.VstExInfo = vstExInfo;            
        }

        /// <summary>
        /// Contains information about a VST.
        /// </summary>
        public VSTInfo(
            string name,
            Exception exception,
            string mainFunction = "",
            bool is32Bit = false,
            bool verified = false
            )
        {
            // In this failure form IsVST is forced to false and all three records are left null,
            // so every forwarded property returns null.
            this.Name = name;
            IsVST = false;
            Is32Bit = is32Bit;
            this.MainFunction = mainFunction;
            this.Verified = verified;
            this.Exception = exception;
            BasicInfo = null;
            ExtendedInfo = null;
            VstExInfo = null;
        }

        // Methods

        public override string ToString()
        {
            // Lists only the identity and error fields; the forwarded details are left out.
            return $"Name: '{Name}' - Is32Bit: {Is32Bit} - Main function: {MainFunction} - Exception: '{Exception}'";
        }

        // Properties

        public string Name { get; }

        /// <summary>
        /// This is the verdict as passed in; the basic record can be present or absent
        /// independently of it.
        /// </summary>
        public bool IsVST { get; }

        public bool Is32Bit { get; }

        public string MainFunction { get; }

        public bool Verified { get; }

        /// <summary>
        /// Null when the scan finished without an exception.
        /// </summary>
        public Exception Exception { get; }

        /// <summary>
        /// UID/unique ID
        /// </summary>
        public string? UniqueID
        {
            get
            {
                // Printable form of the ID with unprintable bytes substituted. Use UniqueIDValue
                // for the exact number.
                return (null != BasicInfo)
                    ? BasicInfo.UniqueID
                    : null;
            }
        }

        /// <summary>
        /// UID/unique ID as 'Int32'
        /// </summary>
        public int? UniqueIDValue
        {
            get
            {
                // Raw signed ID, or null when there is no basic record.
                return (null != BasicInfo)
                    ? BasicInfo.UniqueIDValue
                    : null;
            }
        }

        /// <summary>
        /// The version.
        /// </summary>
        public UInt32? Version
        {
            get
            {
                return (null != BasicInfo)
                    ? BasicInfo.Version
                    : null;
            }
        }
        /// <summary>
        /// The only settable property; it stays 0 until a caller sets it.
        /// </summary>
        public ulong ScanTime { get; set; }

        /// <summary>
        /// The number of inputs.
        /// </summary>
        public UInt32? NumInputs
        {
            get
            {
                // A 0 from the basic record can also mean an unparseable field, while null means
                // there is no basic record at all.
                return (null != BasicInfo)
                    ? BasicInfo.NumInputs
                    : null;
            }
        }

        /// <summary>
        /// The number of outputs.
        /// </summary>
        public UInt32? NumOutputs
        {
            get
            {
                return (null != BasicInfo)
                    ? BasicInfo.NumOutputs
                    : null;
            }
        }

        /// <summary>
        /// The number of parameters.
        /// </summary>
        public UInt32? NumParams
        {
            get
            {
                return (null != BasicInfo)
                    ? BasicInfo.NumParams
                    : null;
            }
        }

        /// <summary>
        /// The number of programs.
        /// </summary>
        public UInt32? NumPrograms
        {
            get
            {
                return (null != BasicInfo)
                    ? BasicInfo.NumPrograms
                    : null;
            }
        }

        /// <summary>
        /// Is a VSTi.
        /// </summary>
        public bool? IsSynth
        {
            get
            {
                // False may also come from an unparseable flag in the basic record.
                return (null != BasicInfo)
                    ? BasicInfo.IsSynth
                    : null;
            }
        }

        /// <summary>
        /// Has an editor, i.e. has a GUI.
        /// </summary>
        public bool? HasEditor
        {
            get
            {
                return (null != BasicInfo)
                    ? BasicInfo.HasEditor
                    : null;
            }
        }

        /// <summary>
        /// Can process 32 bit audio stream replacing, obsolete? in newer VSTs.
        /// </summary>
        public bool? CanReplacing
        {
            get
            {
                return (null != BasicInfo)
                    ? BasicInfo.CanReplacing
                    : null;
            }
        }

        /// <summary>
        /// Can process 64 bit audio stream replacing.
        /// </summary>
        public bool? CanDoubleReplacing
        {
            get
            {
                return (null != BasicInfo)
                    ? BasicInfo.CanDoubleReplacing
                    : null;
            }
        }

        /// <summary>
        /// Produces no sound at all when input is silence.
        /// </summary>
        public bool? NoSoundInStop
        {
            get
            {
                return (null != BasicInfo)
                    ? BasicInfo.NoSoundInStop
                    : null;
            }
        }

        /// <summary>
        /// Programs are handled as chunks, whatever this means.
        /// </summary>
        public bool? ProgramChunks
        {
            get
            {
                return (null != BasicInfo)
                    ? BasicInfo.ProgramChunks
                    : null;
            }
        }

        public string? EffectName
        {
            get
            {
                // Each extended-record field from here on is null when the file produced no
                // extended record.
                return (null != ExtendedInfo)
                    ? ExtendedInfo.EffectName
                    : null;
            }
        }

        public string? VendorName
        {
            get
            {
                return (null != ExtendedInfo)
                    ? ExtendedInfo.VendorName
                    : null;
            }
        }

        public string? ProductName
        {
            get
            {
                return (null != ExtendedInfo)
                    ? ExtendedInfo.ProductName
                    : null;
            }
        }

        public UInt32? VendorVersion
        {
            get
            {
                return (null != ExtendedInfo)
                    ? ExtendedInfo.VendorVersion
                    : null;
            }
        }

        public string? VstVersion
        {
            get
            {
                return (null != ExtendedInfo)
                    ? ExtendedInfo.VstVersion
                    : null;
            }
        }

        public Category? Category
        {
            get
            {
                // Category holds its default member when the reported number was outside the
                // accepted range.
                return (null != ExtendedInfo)
                    ? ExtendedInfo.Category
                    : null;
            }
        }

        public bool? CanDoSendVstEvents
        {
            get
            {
                // The record is already three-state, so null here means either no extended record
                // or no answer from the plugin.
                return (null != ExtendedInfo)
                    ? ExtendedInfo.CanDoSendVstEvents
                    : null;
            }
        }

        public bool? CanDoSendVstMidiEvent
        {
            get
            {
                return (null != ExtendedInfo)
                    ? ExtendedInfo.CanDoSendVstMidiEvent
                    : null;
            }
        }

        public bool? CanDoReceiveVstEvents
        {
            get
            {
                return (null != ExtendedInfo)
                    ? ExtendedInfo.CanDoReceiveVstEvents
                    : null;
            }
        }

        public bool? CanDoReceiveVstMidiEvent
        {
            get
            {
                return (null != ExtendedInfo)
                    ? ExtendedInfo.CanDoReceiveVstMidiEvent
                    : null;
            }
        }

        public bool? CanDoReceiveVstTimeInfo
        {
            get
            {
                return (null != ExtendedInfo)
                    ? ExtendedInfo.CanDoReceiveVstTimeInfo
                    : null;
            }
        }

        public bool? CanDoOffline
        {
            get
            {
                return (null != ExtendedInfo)
                    ? ExtendedInfo.CanDoOffline
                    : null;
            }
        }

        public bool? CanDoMidiProgramNames
        {
            get
            {
                return (null != ExtendedInfo)
                    ? ExtendedInfo.CanDoMidiProgramNames
                    : null;
            }
        }

        public bool? CanDoBypass
        {
            get
            {
                return (null != ExtendedInfo)
                    ? ExtendedInfo.CanDoBypass
                    : null;
            }
        }

        /// <summary>
        /// Is it a VST.Ex plugin at all?
        /// </summary>
        public bool?    IsVSTEx
        {
            get
            {
                // Null when there is no VSTEx record; otherwise true only if the version resource
                // matched.
                return VstExInfo?.IsVSTEx;
            }
        }

        public uint?    VSTExVersion
        {
            get
            {
                return (null != VstExInfo)
                    ? VstExInfo.Version
                    : null;
            }
        }

        public byte?    VSTExVersionDb
        {
            get
            {
                return (null != VstExInfo)
                    ? VstExInfo.VersionDb
                    : null;
            }
        }

        public bool?    VSTExIsDebug
        {
            get
            {
                return (null != VstExInfo)
                    ? VstExInfo.IsDebug
                    : null;
            }
        }

        public bool?    VSTExIsXP
        {
            get
            {
                return (null != VstExInfo)
                    ? VstExInfo.IsXP
                    : null;
            }
        }

        public string?  VSTExBuildType
        {
            get
            {
                // Within the record this defaults to "Unknown" when Comments give no build type.
                return (null != VstExInfo)
                    ? VstExInfo.BuildType
                    : null;
            }
        }

        public bool?    VSTExReportsOwnUID
        {
            get
            {
                return (null != VstExInfo)
                    ? VstExInfo.ReportsOwnUID
                    : null;
            }
        }

        // Private delegate properties

        private BasicVSTInfo?     BasicInfo { get; }

        /// <summary>
        /// Private records behind the forwarding properties; each is null when not supplied.
        /// </summary>
        private ExtendedVSTInfo?  ExtendedInfo { get; }

        private VSTExInfo?        VstExInfo { get; }
    }
}
