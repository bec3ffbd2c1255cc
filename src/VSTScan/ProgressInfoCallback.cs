/*
 * Shared scanner vocabulary: constants for scan depth, which bitness to scan, plug-in categories,
 * and the delegate types used between the scanning thread and the main thread.
 */
namespace VSTScan {
    public static class ScanDirectories {
#pragma warning disable IDE1006 // Naming Styles
        /// <summary>
        /// All is signed so it can be -1, while TopOnly is an unsigned zero.
        /// </summary>
        public const sbyte All = -1;
        public const byte TopOnly = 0;
#pragma warning restore IDE1006 // Naming Styles
    }

    public enum ScanType : byte {
        Both32And64Bit,
        Only32Bit,
        Only64Bit
    }

    /// <summary>
    /// Unknown is the zero value, and VST.Category falls back to it when the scan reports no
    /// category.
    /// </summary>
    public enum Category {
        Unknown,
        Effect,
        Synth,
        Analysis,
        Mastering,
        Spacializer,
        RoomFx,
        SurroundFx,
        Restoration,
        OfflineProcess,
        Shell,
        Generator,
    }

    /// <summary>
    /// This callback is used to convey information about the progress of
    ///     a running Scan() to the main thread (that is, the thread that is
    ///     expected to react to this information).
    /// </summary>
    public delegate void ProgressInfoCallback( ProgressInfo progressInfo );

    /// <summary>
    /// This callback is used to convey information from the main thread
    ///     to the Scanning thread, whether the Scan() shall be cancelled.
    /// </summary>
    public delegate void TriggerCancellationCallback( ITriggerCancellationCallbackData triggerCancellationCallbackData );
}
