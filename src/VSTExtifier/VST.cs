/*
 * Wraps one scanned plug-in for a bound list row. It exposes the file data and the wrapper state
 * the plug-in is currently wrapped with, and compares that state against the wrapper build the
 * user selected. ExtifiedInfo is the only changing state: setting it raises notifications for
 * every property derived from it and recomputes IsChecked. IsCheckboxEnabled guards IsChecked, so
 * a row can only be ticked when the selected build would wrap the plug-in fresh or change its
 * current wrap.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using VSTScan;

namespace VSTExtifier {
    public class VST : INotifyPropertyChanged {
        protected void RaisePropertyChanged( [CallerMemberName] string propertyName = null ) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private bool isChecked;
        public string VSTExName { get; set; } = "";
        private readonly VSTInfo VSTInfo;
        private readonly FileInfo VSTFile;
        private VSTExInfo extifiedInfo;
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// SelectedVSTExInfo and extifiedInfo must be assigned before IsChecked, because the
        /// IsChecked setter consults IsCheckboxEnabled, which reads both.
        /// </summary>
        public VST( VSTInfo vstInfo, VSTExInfo? selectedVSTExInfo = null ) {
            VSTInfo = vstInfo;
            SelectedVSTExInfo = selectedVSTExInfo;
            VSTFile = new( VSTInfo.Name );
            // A null build type becomes BuildTypeInvalid, and Init turns the other null values
            // into 0 or false.
            extifiedInfo = new( VSTInfo.VSTExVersion, VSTInfo.VSTExReportsOwnUID, VSTInfo.VSTExIsDebug, VSTInfo.VSTExBuildType ?? VSTExInfo.BuildTypeInvalid, VSTInfo.VSTExIsXP );
            // Even when this expression is true, the setter refuses the tick if IsCheckboxEnabled
            // is false.
            IsChecked = !IsVSTEx && !IsVSTExtifiedWithExactlySamePropertiesAsSelectedVSTEx;
        }
        public VST( VST vst ) {
            VSTInfo = vst.VSTInfo;
            VSTFile = vst.VSTFile;
            SelectedVSTExInfo = vst.SelectedVSTExInfo;
            // The wrapper state gets a fresh VSTExInfo, so changing ExtifiedInfo on one copy
            // leaves the other unchanged. The scan data and FileInfo are shared.
            extifiedInfo = new( vst.extifiedInfo );
            IsChecked = vst.IsChecked;
        }

        public string Name => Path.GetFileNameWithoutExtension(VSTFile.Name);
        public string DirectoryName => VSTFile.DirectoryName ?? VSTFile.Name[..VSTFile.Name.LastIndexOf(Path.DirectorySeparatorChar)];
        public string FullName => VSTInfo.Name;

        #region VSTInfo Extensions
        public bool IsVSTEx => VSTInfo.IsVSTEx();
        public string Bitness => VSTInfo.Bitness();
        public string Type => VSTInfo.Type();
        public string ScanTimeNice => VSTInfo.ScanTimeNice();
        #endregion VSTInfo Extensions

        #region VSTExInfo Extensions
        /// <summary>
        /// A plug-in that is itself a wrapper never counts as wrapped, whatever its version.
        /// </summary>
        public bool IsVSTExtified => !IsVSTEx && VSTInfoHelpers.IsVSTEx(ExtifiedInfo.Version);
        public string VSTExVersionAsString => VSTInfoHelpers.VSTExVersionAsString(ExtifiedInfo.Version);
        public bool IsVSTExtifiedWithExactlySamePropertiesAsSelectedVSTEx =>
            IsVSTExtified &&
            SelectedVSTExInfo is not null &&
            ExtifiedInfo == SelectedVSTExInfo;
        /// <summary>
        /// The conditions are checked in order. Not wrapped gives false, and wrapped identically to
        /// the selection gives true. Otherwise, a current version at or below the selected one
        /// gives false: current 3 against selected 5 gives false, while 5 against 3 gives true.
        /// With no selection the lifted comparison is false, so the result is true.
        /// </summary>
        public bool VSTExShouldNotGetUpdated =>
            !IsVSTExtified ?
                false :
            IsVSTExtifiedWithExactlySamePropertiesAsSelectedVSTEx ?
                true :
            ExtifiedInfo!.Version <= SelectedVSTExInfo?.Version ?
                false :
            true;
#pragma warning disable CA1822 // Mark members as static
        public bool VSTIsNoVSTExAndNotYetExtified => !IsVSTEx && !IsVSTExtified;
#pragma warning restore CA1822 // Mark members as static
        public bool IsVSTExInSubDir { get; set; }
        /// <summary>
        /// With VSTExName "W", this gives "W\W.dll" in a subdirectory or "W.dll" otherwise. It is
        /// empty for wrappers and for unwrapped plug-ins.
        /// </summary>
        public string VeeSTeeExWrapper => IsVSTEx || !IsVSTExtified ? "" : (IsVSTExInSubDir ? VSTExName + "\\" : "") + VSTExName + ".dll";
        /// <summary>
        /// These four return null when there is no wrapper version, so the bound cells stay blank
        /// instead of showing default values.
        /// </summary>
        public string? VSTExBuildType => VSTInfoHelpers.IsVSTEx(ExtifiedInfo.Version) ? ExtifiedInfo.BuildType : null;
        public bool? VSTExReportsOwnUID => VSTInfoHelpers.IsVSTEx(ExtifiedInfo.Version) ? ExtifiedInfo.ReportsOwnUID : null;
        public bool? VSTExIsDebug => VSTInfoHelpers.IsVSTEx(ExtifiedInfo.Version) ? ExtifiedInfo.IsDebug : null;
        public bool? VSTExIsXP => VSTInfoHelpers.IsVSTEx(ExtifiedInfo.Version) ? ExtifiedInfo.IsXP : null;
        #endregion VSTExInfo Extensions

        #region VSTInfo Props
        public bool Is32Bit => VSTInfo.Is32Bit;
        public bool IsSynth => VSTInfo.IsSynth ?? false;
        public bool Chunks => VSTInfo.ProgramChunks ?? false;
        public string ProductName => VSTInfo.ProductName;
        public string EffectName => VSTInfo.EffectName;
        public string VendorName => VSTInfo.VendorName;
        public string VstVersion => VSTInfo.VstVersion;
        public Category Category => VSTInfo.Category ?? Category.Unknown;
        public uint Version => VSTInfo.Version ?? 0;
        public ulong ScanTime => VSTInfo.ScanTime;
        public uint VendorVersion => VSTInfo.VendorVersion ?? 0;
        public string Exception => VSTInfo.Exception?.ToString() ?? "";
        #endregion VSTInfo Props

        #region VSTExInfo Info
        public VSTExInfo? SelectedVSTExInfo { get; }
        public VSTExInfo ExtifiedInfo {
            get => extifiedInfo;
            // Every property derived from the wrapper state is notified here, because none of them
            // raise notifications on their own.
            set {
                extifiedInfo = value;
                RaisePropertyChanged(nameof(IsVSTExtified));
                RaisePropertyChanged(nameof(VSTExVersionAsString));
                RaisePropertyChanged(nameof(VSTExBuildType));
                RaisePropertyChanged(nameof(VSTExIsDebug));
                RaisePropertyChanged(nameof(VSTExIsXP));
                RaisePropertyChanged(nameof(VSTExReportsOwnUID));
                // The row is ticked when it becomes eligible for the selected build and unticked
                // when it stops being eligible.
                IsChecked = IsCheckboxEnabled;
                RaisePropertyChanged(nameof(IsVSTExtifiedWithExactlySamePropertiesAsSelectedVSTEx));
                RaisePropertyChanged(nameof(VSTExShouldNotGetUpdated));
                RaisePropertyChanged(nameof(VSTIsNoVSTExAndNotYetExtified));
                RaisePropertyChanged(nameof(IsCheckboxEnabled));
            }
        }
        #endregion VSTExInfo Info

        public bool IsChecked {
            get => isChecked;
            set {
                // Unticking is always allowed. Ticking is silently ignored while the checkbox is
                // disabled, and an unchanged value raises no event.
                if(value != isChecked) {
                    if(value) {
                        if(!IsCheckboxEnabled) {
                            return;
                        }
                    }
                    isChecked = value;
                    RaisePropertyChanged();
                }
            }
        }
        /// <summary>
        /// A row is eligible when a selection with a nonzero version exists and the plug-in is
        /// unwrapped, wrapped with an older version, or wrapped with the same version but different
        /// flags. For example, current 5 against selected 5 with a different build type is enabled,
        /// while against selected 4 it is disabled.
        /// </summary>
        public bool IsCheckboxEnabled =>
            !IsVSTEx &&
            SelectedVSTExInfo is not null &&
            SelectedVSTExInfo.Version != 0 &&
            (
                !IsVSTExtified ||
                ExtifiedInfo.Version < SelectedVSTExInfo.Version ||
                ExtifiedInfo.Version == SelectedVSTExInfo.Version && ExtifiedInfo != SelectedVSTExInfo
            );
    }
}
