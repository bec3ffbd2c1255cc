/*
 * The data a caller hands to ScanDir for its TriggerCancellationCallback. The scanner only passes
 * it on to the callback, so it has no members of its own.
 */
namespace VSTScan
{
    public interface ITriggerCancellationCallbackData
    {
    }
}
