/*
 * Immutable progress message that names the current stage (directory search, file queuing or file
 * scan), the directory or file involved, and text describing it.
 */
namespace VSTScan
{
    public class ProgressInfo
    {
        public enum Action : byte { SearchingDir, QueuingFile, ScanningFile };
        public readonly Action action;
        public readonly string dirOrFileName;
        public readonly string what;

        public ProgressInfo(Action action, string dirOrFileName, string what)
        {
            this.action = action;
            this.dirOrFileName = dirOrFileName;
            this.what = what;
        }
    }
}
