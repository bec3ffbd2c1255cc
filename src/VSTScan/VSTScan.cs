/*
 * Classifies Windows DLL files as VST 2 plugins or not, one file at a time or by walking folder
 * trees. A single check first reads the PE header to learn the bitness and DLL flags, drops files
 * of an unwanted bitness, may answer from the version resource alone, and otherwise starts the
 * VSTCheck helper matching that bitness and reads its verdict over a named pipe through
 * PipeClient. Folder scans walk directories to a depth limit and filter DLL names by regular
 * expressions. Each file is then either checked inline or queued for parallel worker tasks, and
 * results are yielded lazily. A cancellation token is polled between steps and turns any pending
 * check into no result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace VSTScan
{
    /// <summary>
    /// <para>This class provides the following to classify file(s) as being a VST plugin or not:</para>
    /// <para>* methods to load a file and to check if it is a VST plugin</para>
    /// <para>* methods to enumerate a directory and check for several preconditions</para>
    /// <para>* a method to scan a directory for VST plugins which returns files being recognized as VST plugin</para>
    /// <para>You can as well scan for 32 bit VSTs, 64 bit VSTs or both.</para>
    /// <para>Please note that this is for the VST 2 plugins only, not for VST3!!</para>
    /// <para>The most performant way to use it is multithreaded, perhaps with an additional task running in an endless loop and checking if a cancellation has been triggered</para>
    /// <para> and, on trigger, cancelling some scan process which has been started by this tool.</para>
    /// </summary>
    public static class VSTScan
    {
        #region Methods

        #region Static

        /// <summary>
        /// <para>This method checks if the directory given in checkExesDirPath holds the 'VSTCheck[arch].exe' executables which are required for the requested scan type.</para>
        /// <para>An empty path means the location of this DLL and is not checked.</para>
        /// </summary>
        /// <param name="checkExesDirPath">The directory where the excutables 'VSTCheck[arch].exe' should be taken from.</param>
        /// <param name="scanType">Specifies if 32 bit, 64 bit or both 32 and 64 bit VSTs are to be scanned.</param>
        public static void VerifyCheckExesDirPath(string checkExesDirPath, ScanType scanType)
        {
            // An empty or whitespace path makes scan fall back to the folder of the executing
            // assembly, so nothing is checked here; a helper missing from that folder surfaces
            // only later, when Process.Start cannot find it.
            if (string.IsNullOrWhiteSpace(checkExesDirPath))
            {
                return;
            }
            if (!Directory.Exists(checkExesDirPath))
            {
                throw new DirectoryNotFoundException("The directory where the VSTCheck*' executable(s) should be used from ('" + checkExesDirPath + "'), passed in as argument to parameter 'checkExesDirPath', either does not exist at all or cannot be accessed.");
            }
            // Each bitness needs its own helper because a 32-bit DLL can only be loaded into a
            // 32-bit process and a 64-bit DLL into a 64-bit one. The file names built here must
            // match the ones scan composes from the folder, "VSTCheck" and the bitness.
            string strCheckExeName = "VSTCheck";
            // Every scan type except Only32Bit requires VSTCheck64.exe.
            if (ScanType.Only32Bit != scanType)
            {
                string strCheckExe64 = strCheckExeName + "64.exe";
                if (!File.Exists(Path.Combine(checkExesDirPath, strCheckExe64)))
                {
                    throw new FileNotFoundException($"The required VSTCheck executable '{strCheckExe64}' either does not exist in '{checkExesDirPath}' or cannot be accessed.{Environment.NewLine}Please try to fix this before the next attempt to scan.");
                }
            }
            // Likewise every scan type except Only64Bit requires VSTCheck32.exe, so Both32And64Bit
            // needs both files to be present.
            if (ScanType.Only64Bit != scanType)
            {
                string strCheckExe32 = strCheckExeName + "32.exe";
                if (!File.Exists(Path.Combine(checkExesDirPath, strCheckExe32)))
                {
                    throw new FileNotFoundException($"The required VSTCheck executable '{strCheckExe32}' either does not exist in '{checkExesDirPath}' or cannot be accessed.{Environment.NewLine}Please try to fix this before the next attempt to scan.");
                }
            }
        }

        /// <summary>
        /// <para>This method checks if a file which is specified by a given path is a VST or not.</para>
        /// </summary>
        /// <param name="DLLPath">Full path including file name and file extension. You can use both, absolute and relative path formats.</param>
        /// <param name="scanType">Optionally specify if you want to scan for 32 bit, 64 bit or both 32 and 64 bit VSTs. The default value is ScanType.Both32And64Bit.</param>
        /// <param name="returnInfoIfNoVST">Defines if you want to get information on a file which is no VST plugin instead of returning null. Default value is false.</param>
        /// <param name="getExtendedInfo">Defines if the extended information should be retrieved from the plugin. Default value is true.</param>
        /// <param name="getVSTExInfo">Defines if the information taken from the file's version resource should be returned. Default value is false.</param>
        /// <param name="getBasicInfo">Defines if the basic information should be retrieved from the plugin. Default value is true.</param>
        /// <param name="cancellationToken">A token to cancel the scan.</param>
        /// <param name="checkExesDirPath">Defines the directory where the excutables 'VSTCheck[arch].exe' should be taken from. Default is the location of this DLL.</param>
        /// <param name="what">A string which is used for error messages and is used to specify the thing which is scanned. If you don't pass in anything, "DLL" will be used.</param>
        /// <param name="pipeConnectTimeoutInMS">The time in milliseconds to wait for the pipe connection to the check process. Default is 500.</param>
        /// <returns>Information on the scanned file or null.</returns>
        public static VSTInfo? Scan(string DLLPath, ScanType scanType = ScanType.Both32And64Bit, bool returnInfoIfNoVST = false, bool getExtendedInfo = true, bool getVSTExInfo = false, bool getBasicInfo = true, CancellationToken cancellationToken = default, string checkExesDirPath = "", string what = "DLL", ushort pipeConnectTimeoutInMS = 500)
        {
            // The helper folder is verified on every call, and the directory scanners come through
            // here for each DLL, so the check repeats per file. A missing helper throws here
            // instead of producing a VSTInfo.
            VerifyCheckExesDirPath(checkExesDirPath, scanType);
            return scan
            (
                  DLLPath
                , scanType
                , returnInfoIfNoVST
                , getExtendedInfo
                , getVSTExInfo
                , getBasicInfo
                , cancellationToken
                , checkExesDirPath
                , what
                , pipeConnectTimeoutInMS
            );
        }

        /// <summary>
        /// <para>This method checks if a file which is specified by a given path is a VST or not.</para>
        /// </summary>
        private static VSTInfo? scan(string DLLPath, ScanType scanType, bool returnInfoIfNoVST, bool getExtendedInfo, bool getVSTExInfo, bool getBasicInfo, CancellationToken cancellationToken, string checkExesDirPath, string what, ushort pipeConnectTimeoutInMS)
        {
            // A cancelled scan returns null whatever returnInfoIfNoVST says, so a cancelled file
            // never produces an entry; the same test is repeated before each costly step below.
            if (cancellationToken.IsCancellationRequested)
            {
                return null;
            }

            // Started before any validation so that ScanTime covers the whole check. Every
            // convertToVSTInfo overload that builds a result stops it and stores the elapsed
            // milliseconds.
            Stopwatch stopWatch = Stopwatch.StartNew();

            // Path problems are reported as results, not exceptions. With returnInfoIfNoVST false
            // they become null; otherwise they become a VSTInfo carrying the message wrapped in an
            // Exception.
            if (string.IsNullOrWhiteSpace(DLLPath))
            {
                return convertToVSTInfo(DLLPath, returnInfoIfNoVST, stopWatch, "You must not pass in null or an empty path.");
            }

            if (!File.Exists(DLLPath))
            {
                return convertToVSTInfo(DLLPath, returnInfoIfNoVST, stopWatch, "The file '" + DLLPath + "' does not exist or is not accessible.");
            }

            string MainFunction = "";
            EBitness bitness = EBitness.eUnknown;
            // GetDllMachineType throws for files that are too small, lack the PE signature or are
            // not executable DLLs. Those messages become the result's exception here instead of
            // escaping to the caller. A file that ends inside the header fields makes BinaryReader
            // throw EndOfStreamException, which is caught here as well.
            try
            {
                bitness = GetBitnessForUnmanagedDll(DLLPath);
            }
            catch (Exception e)
            {
                return convertToVSTInfo(DLLPath, returnInfoIfNoVST, stopWatch, e, MainFunction);
            }
            if (cancellationToken.IsCancellationRequested)
            {
                return null;
            }
            // eUnknown covers every machine type other than I386, AMD64 and IA64, for example ARM
            // builds or a header whose machine field is zero. Such files never reach a helper.
            if (bitness == EBitness.eUnknown)
            {
                return convertToVSTInfo(DLLPath, returnInfoIfNoVST, stopWatch, "The " + what + " is neither 32 nor 64 bit.", MainFunction);
            }
            if (cancellationToken.IsCancellationRequested)
            {
                return null;
            }

            bool is32Bit = bitness == EBitness.e32;

            // Bitness filtering happens before any helper is started, so a 64-bit DLL in an
            // Only32Bit scan costs only the header read. With returnInfoIfNoVST true it is still
            // reported, with is32Bit false and the reason in its message.
            if (ScanType.Both32And64Bit != scanType)
            {
                if (ScanType.Only32Bit == scanType && !is32Bit)
                {
                    return convertToVSTInfo(DLLPath, returnInfoIfNoVST, stopWatch, "The " + what + " is 64 bit, but only 32 bit are requested.", MainFunction, is32Bit);
                }

                if (ScanType.Only64Bit == scanType && is32Bit)
                {
                    return convertToVSTInfo(DLLPath, returnInfoIfNoVST, stopWatch, "The " + what + " is 32 bit, but only 64 bit are requested.", MainFunction, is32Bit);
                }
            }
            if (cancellationToken.IsCancellationRequested)
            {
                return null;
            }

            // The version resource is read for every file that gets this far, not only when
            // getVSTExInfo is set, because the shortcut below and the final result both use it.
            VSTExInfo? vSTExInfo = null;
            vSTExInfo = new VSTExInfo(FileVersionInfo.GetVersionInfo(DLLPath));
            // Without extended info the helper run can be skipped when the version resource
            // already identifies the file through IsVSTEx. The result is then built as verified,
            // with "VSTPluginMain" as the main function. Its basic info, if requested, holds only
            // the version taken from that resource.
            if (!getExtendedInfo)
            {
                if (vSTExInfo.IsVSTEx)
                {
                    return convertToVSTInfo
                            (
                                  DLLPath
                                , stopWatch
                                , "VSTPluginMain"
                                , is32Bit
                                , true
                                , null
                                , getBasicInfo ? new BasicVSTInfo(vSTExInfo.Version) : null
                                , null
                                , getVSTExInfo ? vSTExInfo : null
                            );
                }
                // A caller who wants only version-resource data, no basic info and no reports on
                // non-plugins gets null here for a file the shortcut did not accept, and no helper
                // is started.
                if (getVSTExInfo && !getBasicInfo && !returnInfoIfNoVST)
                {
                    return null;
                }
            }

            // The pipe name is the file name without its extension, an underscore and a fresh
            // GUID, so parallel workers checking same-named files from different folders never
            // share a pipe. Example: C:\Plugins\Synth.x64.dll gives "Synth.x64_" followed by the
            // GUID.
            string strPipeNameUniquePart = "";
            var lastIndexOfRevSolidus = DLLPath.LastIndexOf('\\');
            // Only a backslash counts as a separator here. A path written with forward slashes
            // finds none and leaves the name part empty.
            if (lastIndexOfRevSolidus > -1)
            {
                strPipeNameUniquePart = DLLPath.Substring(lastIndexOfRevSolidus + 1);
            }
            if (strPipeNameUniquePart.Length > 0)
            {
                var lastIndexOfDot = strPipeNameUniquePart.LastIndexOf('.');
                if (lastIndexOfDot > -1)
                {
                    strPipeNameUniquePart = strPipeNameUniquePart.Substring(0, lastIndexOfDot);
                }
            }

            Guid uuidPipeNameUnique = Guid.NewGuid();
            // If no name could be taken, as for a path without a backslash or a file named just
            // ".dll", the whole path is used in its place ahead of the GUID.
            if (strPipeNameUniquePart.Length < 1)
            {
                strPipeNameUniquePart = DLLPath + "_" + $"{uuidPipeNameUnique}";
            }
            else
            {
                strPipeNameUniquePart += "_" + $"{uuidPipeNameUnique}";
            }

            // The helper receives the DLL path and the pipe name as two quoted arguments, then
            // optional flags that tell it to skip basic or extended info. Example: "C:\P\a.dll"
            // "a_<guid>" DontGetExtendedInfo.
            string startArguments = "\"" + DLLPath + "\" \"" + strPipeNameUniquePart + "\"";
            if (!getBasicInfo)
            {
                startArguments += " DontGetBasicInfo";
            }
            if (!getExtendedInfo)
            {
                startArguments += " DontGetExtendedInfo";
            }

            string strPre = "";
            string strArch = "64";
            // The helper's bitness must equal the DLL's, so a 32-bit DLL picks the 32-bit helper
            // even in a Both32And64Bit scan.
            if (is32Bit)
            {
                strArch = "32";
            }

            // An empty checkExesDirPath means the folder of this assembly, the same case that
            // VerifyCheckExesDirPath lets through unchecked.
            string strExesDir = "";
            if (checkExesDirPath.Length > 0)
            {
                strExesDir = checkExesDirPath;
            }
            else
            {
                var exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (exeDir != null)
                {
                    strExesDir = exeDir;
                }
            }
            // Joined with Path.Combine, giving the same VSTCheck file names that
            // VerifyCheckExesDirPath looks for.
            string strStartFilePath = Path.Combine(strExesDir, "VSTCheck" + strPre + strArch + ".exe");
            var useConsole = false;
            bool redirectStandardOutput = false;
            if (useConsole)
            {
                redirectStandardOutput = true;
            }
            // UseShellExecute must be false for output redirection and for CreateNoWindow to take
            // effect, so the helper runs without showing a console window during a scan.
            ProcessStartInfo processStartInfo = new ProcessStartInfo(strStartFilePath, startArguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = redirectStandardOutput,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            // Every result built after a helper run is flagged isVerified true.
            var isVerified = true;

            var localMainFunction = "";

            // These locals are filled through out parameters inside the pipe task's lambda, which
            // captures them, so they are read here only after the wait below has returned.
            BasicVSTInfo? localBasicVSTInfo = null;
            ExtendedVSTInfo? localExtendedVSTInfo = null;
            VSTExInfo? localVSTExInfo = null;

            var localIsVST = false;
            uint localLastError = 0;
            var localForcedTimeOut = false;
            if (cancellationToken.IsCancellationRequested)
            {
                return null;
            }
            try
            {
                // Disposing the Process only releases its handle and does not end the helper. The
                // exit handling in the finally block is therefore what ends a helper that is still
                // running.
                using (Process? process = Process.Start(processStartInfo))
                {
                    if (process == null)
                    {
                        throw new Exception("Failed to start the VST check process. For an unknown reason unfortunately ...");
                    }
                    var tasks = new Task[redirectStandardOutput ? 2 : 1];
                    // PipeClient.Run gets the started process, the unique pipe name and
                    // pipeConnectTimeoutInMS. It reports the verdict, the error code, the main
                    // function name and the info objects through the captured locals.
                    tasks[0] = Task.Factory.StartNew(() =>
                    {
                        PipeClient.Run(process, strPipeNameUniquePart, out localIsVST, out localLastError, out localMainFunction, out localBasicVSTInfo, out localExtendedVSTInfo, useConsole, pipeConnectTimeoutInMS);
                    });
                    if (redirectStandardOutput)
                    {
                        tasks[1] = Task.Factory.StartNew(() =>
                        {
                            InterceptServerOutput(process);
                        });
                    }
                    int pipeThreadFinished = -1;
                    try
                    {
                        // WaitAny returns the index of the first finished task, or -1 on timeout.
                        // The limit is two minutes, or 100 ms when cancellation was already
                        // requested, so a plugin that hangs or waits on a dialog cannot stall the
                        // scan without end.
                        pipeThreadFinished = Task.WaitAny(tasks, cancellationToken.IsCancellationRequested ? 100 : 120000);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                    finally
                    {
                        // The error code 1234567 is turned into localForcedTimeOut, which later
                        // produces the message that the plugin may have crashed in its main entry
                        // function.
                        if (1234567 == localLastError)
                        {
                            localForcedTimeOut = true;
                        }
                        // Index 1 means the output reader ended first, so the pipe task is awaited
                        // without a limit. In every other case, including a timeout, the reader
                        // gets up to 3 seconds, and the helper is given time to exit or is closed
                        // or killed.
                        if (1 == pipeThreadFinished)
                        {
                            tasks[0].Wait();
                        }
                        else
                        {
                            if (redirectStandardOutput)
                            {
                                tasks[1].Wait(3000);
                            }
                            tryWaitOnProcessRegularExitOrForcedExit(process, cancellationToken.IsCancellationRequested);
                        }
                    }
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return null;
                    }
                    // Both failure cases below pass true for returnInfoIfNoVST, so a helper that
                    // timed out or hit the forced-timeout code is reported even when the caller
                    // asked for plugins only.
                    if (localForcedTimeOut)
                    {
                        return convertToVSTInfo(DLLPath, true, stopWatch, "The VST might have crashed on calling the Main entry function. It therefore didn't get marked as VST.", localMainFunction, is32Bit, isVerified);
                    }
                    if (-1 == pipeThreadFinished)
                    {
                        return convertToVSTInfo(DLLPath, true, stopWatch, "The VST behaved strange when calling the Main entry function. It took too long to initialize or displayed a message that should have been aknowledged by user interaction. It therefore didn't get marked as VST.", localMainFunction, is32Bit, isVerified);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            if (cancellationToken.IsCancellationRequested)
            {
                return null;
            }

            if (vSTExInfo != null)
            {
                localVSTExInfo = vSTExInfo;
            }
            // Outcome mapping: a plugin with error 0 is a clean result. A plugin with 4500 or with
            // 4501 to 4599 is still returned as a plugin, but carries a WARNING exception. A
            // plugin with any other code is reported as an error regardless of returnInfoIfNoVST.
            // A non-plugin honours returnInfoIfNoVST.
            if (localIsVST && (localLastError == 0))
            {
                return convertToVSTInfo
                        (
                              DLLPath
                            , stopWatch
                            , localMainFunction
                            , is32Bit
                            , isVerified
                            , null
                            , localBasicVSTInfo
                            , localExtendedVSTInfo
                            , localVSTExInfo
                        );
            }
            else
            {
                if (localIsVST)
                {
                    if (4500 == localLastError)
                    {
                        return convertToVSTInfo
                        (
                              DLLPath
                            , stopWatch
                            , localMainFunction
                            , is32Bit
                            , isVerified
                            , new Exception("WARNING: HostCallback not called...")
                            , localBasicVSTInfo
                            , localExtendedVSTInfo
                            , localVSTExInfo
                        );
                    }
                    // Codes 4501 to 4599 keep the plugin result and only put the number into the
                    // warning text; for example, 4502 becomes "WARNING: 4502".
                    if (localLastError > 4500 && localLastError < 4600)
                    {
                        return convertToVSTInfo
                            (
                                  DLLPath
                                , stopWatch
                                , localMainFunction
                                , is32Bit
                                , isVerified
                                , new Exception("WARNING: " + $"{localLastError}")
                                , localBasicVSTInfo
                                , localExtendedVSTInfo
                                , localVSTExInfo
                            );
                    }
                    // A file the helper recognised but that ended with any other code is always
                    // reported, even with returnInfoIfNoVST false, and the code is put into the
                    // message.
                    return convertToVSTInfo
                                (
                                      DLLPath
                                    , true
                                    , stopWatch
                                    , $"An unexpected error occurred while scanning the VST. The error code is {localLastError}. It therefore didn't get marked as VST.",
                                    localMainFunction
                                    , is32Bit
                                    , isVerified
                                );
                }
                else
                {
                    // For non-plugins, returnInfoIfNoVST again decides whether anything is
                    // returned. The code only picks the message: 127 maps to the missing
                    // 'VSTPluginMain' and 'main' text, and any other value is shown as a number.
                    if (localLastError == 127)
                    {
                        return convertToVSTInfo
                                    (
                                          DLLPath
                                        , returnInfoIfNoVST
                                        , stopWatch
                                        , "The " + what + " does neither have the function 'VSTPluginMain' nor 'main'."
                                        , localMainFunction
                                        , is32Bit
                                        , isVerified
                                    );
                    }
                    else
                    {
                        var m = "localLastError = " + localLastError.ToString() + ".";
                        return convertToVSTInfo
                                (
                                      DLLPath
                                    , returnInfoIfNoVST
                                    , stopWatch
                                    , m
                                    , localMainFunction
                                    , is32Bit
                                    , isVerified
                                );
                    }
                }
            }
        }

        /// <summary>
        /// <para>This method scans the directory which is specified with Path for VST plugins and checks if a found file is a VST or not.</para>
        /// </summary>
        /// <param name="Path">The directory to search for VSTs. This might be vendor specific. Please refer to the documentation.</param>
        /// <param name="scanType">Optionally specify if you want to scan for 32 bit, 64 bit or both 32 and 64 bit VSTs. The default value is ScanType.Both32And64Bit.</param>
        /// <param name="Depth">Number of subdirectory levels to scan. If you want to scan all subdirectories, pass in -1.</param>
        /// <param name="returnInfoIfNoVST">True (default): return also information about plugins/ DLLS which aren't recognized as VST plugin. False: returns only VSTs.</param>
        /// <param name="Exclude">Optional string array of RegEx patterns to exclude files. If you don't pass in anything, then no exclude pattern will be used.</param>
        /// <param name="Include">Optional string array of RegEx patterns; a file needs to match at least one of them to be included. If you don't pass in anything, then no include pattern will be used.</param>
        /// <param name="getExtendedInfo">Defines if the extended information should be retrieved from the plugins. Default value is true.</param>
        /// <param name="getVSTExInfo">Defines if the information taken from the files' version resources should be returned. Default value is false.</param>
        /// <param name="getBasicInfo">Defines if the basic information should be retrieved from the plugins. Default value is true.</param>
        /// <param name="NoOfScanTasks">The number of parallel tasks for scanning. The default is 0. If you pass in 1, then the implementation 'ScanDirSingleThreaded' is used,
        /// if you pass in 0 or anything greater than 1, then the implementation 'ScanDirMultiThreaded' is used.</param>
        /// <param name="triggerCancellationCallback">Use this together with NoOfScanTasks = 1 to perform the next step in your thread and trigger cancellation when needed.</param>
        /// <param name="triggerCancellationCallbackData">This gets passed to the callback each time.</param>
        /// <param name="cancellationToken">A token to cancel the scan.</param>
        /// <param name="progressInfoCallback">Gets called with information on the progress of the scan.</param>
        /// <param name="checkExesDirPath">Defines the directory where the excutables 'VSTCheck[arch].exe' should be taken from. Default is the location of this DLL.</param>
        /// <param name="what">A string which is used for error messages and is used to specify the thing which is scanned. If you don't pass in anything, "DLL" will be used.</param>
        /// <param name="pipeConnectTimeoutInMS">The time in milliseconds to wait for the pipe connection to the check process. Default is 500.</param>
        public static IEnumerable<VSTInfo> ScanDir
        (
              string Path
            , ScanType scanType = ScanType.Both32And64Bit
            , short Depth = ScanDirectories.All
            , bool returnInfoIfNoVST = true
            , string[]? Exclude = null
            , string[]? Include = null
            , bool getExtendedInfo = true
            , bool getVSTExInfo = false
            , bool getBasicInfo = true
            , ushort NoOfScanTasks = 0
            , TriggerCancellationCallback? triggerCancellationCallback = null
            , ITriggerCancellationCallbackData? triggerCancellationCallbackData = null
            , CancellationToken cancellationToken = default
            , ProgressInfoCallback? progressInfoCallback = null
            , string checkExesDirPath = ""
            , string what = "DLL"
            , ushort pipeConnectTimeoutInMS = 500
        )
        {
            // ScanDir is an iterator, so these argument checks and the helper folder check run on
            // the first MoveNext, not when ScanDir is called. An invalid Path therefore throws
            // from the caller's foreach.
            if (string.IsNullOrWhiteSpace(Path))
            {
                throw new ArgumentException("You must not pass in an empty string as argument to parameter 'Path'. Please specify an existing directory which should be scanned.");
            }
            if (!Directory.Exists(Path))
            {
                throw new DirectoryNotFoundException("The directory to scan ('" + Path + "'), passed in as argument to parameter 'Path', either does not exist at all or cannot be accessed.");
            }
            VerifyCheckExesDirPath(checkExesDirPath, scanType);

            // Exactly 1 selects the inline scanner, which runs entirely on the caller's thread. 0
            // lets the multi-threaded scanner derive a worker count from the processor count, and
            // any other value is used as the number of parallel workers.
            if (NoOfScanTasks == 1)
            {
                foreach (VSTInfo i in ScanDirSingleThreaded
                    (
                          Path
                        , scanType
                        , Depth
                        , returnInfoIfNoVST
                        , Exclude
                        , Include
                        , getExtendedInfo
                        , getVSTExInfo
                        , getBasicInfo
                        , triggerCancellationCallback
                        , triggerCancellationCallbackData
                        , cancellationToken
                        , progressInfoCallback
                        , checkExesDirPath
                        , what
                        , pipeConnectTimeoutInMS
                    ))
                {
                    yield return i;
                }
            }
            else
            {
                foreach (VSTInfo i in ScanDirMultiThreaded
                    (
                          Path
                        , scanType
                        , Depth
                        , returnInfoIfNoVST
                        , Exclude
                        , Include
                        , getExtendedInfo
                        , getVSTExInfo
                        , getBasicInfo
                        , NoOfScanTasks
                        , triggerCancellationCallback
                        , triggerCancellationCallbackData
                        , cancellationToken
                        , progressInfoCallback
                        , checkExesDirPath
                        , what
                        , pipeConnectTimeoutInMS
                    ))
                {
                    yield return i;
                }
            }
        }

#endregion Static
#region Static methods
 
        private static EMachineType GetDllMachineType(string DLLPath)
        {
            EMachineType machineType = EMachineType.UNKNOWN;
            // Only the DOS and COFF headers are read through a plain FileStream. The file is never
            // loaded, so inspecting an unknown binary runs none of its code.
            using (FileStream fs = new FileStream(DLLPath, FileMode.Open, FileAccess.Read))
            using (BinaryReader reader = new BinaryReader(fs))
            {
                // 64 bytes is the size of the DOS header, the smallest file in which the PE offset
                // field at 0x3C can be read.
                if (fs.Length < 64) //Too small for PE header
                {
                    throw new Exception("The file is not a DLL (too small).");
                }

                // 0x3C holds e_lfanew, the file offset of the PE signature; for example, a stored
                // value of 0x80 moves the reader to byte 128.
                fs.Position = 0x3C;
                uint peOffset = reader.ReadUInt32();
                // peOffset + 6 covers the 4-byte signature and the 2-byte Machine field read next.
                // A file that ends inside the later fields makes the reader throw
                // EndOfStreamException, which scan reports like the messages here.
                if (fs.Length < (peOffset + 6))
                {//Too small for PE header
                    throw new Exception("The file is not a DLL (no valid signature).");
                }

                fs.Position = peOffset;
                uint peHead = reader.ReadUInt32();
                if (peHead != 0X00004550) // "PE\0\0",
                {
                    throw new Exception("The file is not a DLL (no PE header).");
                }

                // A machine value without a named member still converts to EMachineType and later
                // maps to eUnknown. Only the value zero skips the flag checks.
                machineType = (EMachineType)reader.ReadUInt16();
                if (EMachineType.UNKNOWN != machineType)
                {
                    // The 16 bytes are NumberOfSections (2), TimeDateStamp (4),
                    // PointerToSymbolTable (4), NumberOfSymbols (4) and SizeOfOptionalHeader (2).
                    fs.Position += 16;//skip the file header fields between Machine and Characteristics
                    ushort Characteristics = reader.ReadUInt16();
                    // Worked example: Characteristics 0x2022 gives nonzero results for both &
                    // 0x2000 and & 0x0002, so it passes both tests. An EXE with 0x0022 fails the
                    // DLL test and is reported as an executable; 0x2000 alone is reported as a
                    // non-executable DLL.
                    if (0 == (Characteristics & 0x2000))//IMAGE_FILE_DLL; so this is no DLL then, but it may be an IMAGE_FILE_EXECUTABLE_IMAGE or another file entirely
                    {
                        if (0 != (Characteristics & 0x0002))//IMAGE_FILE_EXECUTABLE_IMAGE
                        {
                            throw new Exception("The file is an executable but not a DLL.");
                        }
                        throw new Exception("The file is neither an executable nor a DLL.");
                    }
                    if (0 == (Characteristics & 0x0002))//IMAGE_FILE_EXECUTABLE_IMAGE
                    {
                        throw new Exception("The file is a non executable DLL.");
                    }
                }
            }
            return machineType;
        }

        private static EBitness GetBitnessForUnmanagedDll(string DLLPath)
        {
            // IA64 and AMD64 map to 64-bit and I386 to 32-bit. ARM, MIPS and every other machine
            // type, as well as UNKNOWN, become eUnknown, which scan rejects before starting any
            // helper.
            EMachineType m = GetDllMachineType(DLLPath);
            switch (m)
            {
                case EMachineType.IA64:
                case EMachineType.AMD64:
                    return EBitness.e64;
                case EMachineType.I386:
                    return EBitness.e32;
            }
            return EBitness.eUnknown;
        }

        /// <summary>
        /// Used for files rejected before, or without, a plugin verdict. When the caller asked for
        /// plugins only, it returns null without touching the stopwatch. Otherwise it wraps the
        /// exception together with the bitness and verification flags and records the elapsed
        /// milliseconds.
        /// </summary>
        private static VSTInfo? convertToVSTInfo(string DLLPath, bool returnInfoIfNoVST, Stopwatch stopWatch, Exception exception, string mainfunction = "", bool is32Bit = false, bool isVerified = false)
        {
            if (!returnInfoIfNoVST)
            {
                return null;
            }
            var r = new VSTInfo(DLLPath, exception, mainfunction, is32Bit, isVerified);
            stopWatch.Stop();
            r.ScanTime = (ulong)stopWatch.ElapsedMilliseconds;
            return r;
        }

        /// <summary>
        /// Wraps the message in a plain Exception. The early null return avoids creating that
        /// exception when nothing will be reported.
        /// </summary>
        private static VSTInfo? convertToVSTInfo(string DLLPath, bool returnInfoIfNoVST, Stopwatch stopWatch, string exceptionText, string mainfunction = "", bool is32Bit = false, bool isVerified = false)
        {
            if (!returnInfoIfNoVST)
            {
                return null;
            }
            return convertToVSTInfo
            (
                  DLLPath
                , returnInfoIfNoVST
                , stopWatch
                , new Exception(exceptionText)
                , mainfunction
                , is32Bit
                , isVerified
            );
        }

        private static VSTInfo convertToVSTInfo
        (
              string DLLPath
            , Stopwatch stopWatch
            , string mainfunction
            , bool is32Bit
            , bool isVerified
            , Exception? exception = null
            , BasicVSTInfo? basicVSTInfo = null
            , ExtendedVSTInfo? extendedVSTInfo = null
            , VSTExInfo? vstExInfo = null
        )
        {
            // Builds a result unconditionally, passing true as the constructor's second argument,
            // for files the helper or the version resource accepted. A warning or failure can
            // still travel along in exception.
            var r = new VSTInfo
            (
                  DLLPath
                , true
                , mainfunction
                , is32Bit
                , isVerified
                , exception
                , basicVSTInfo
                , extendedVSTInfo
                , vstExInfo
            );
            // Stopping here fixes ScanTime at the moment the result is built, so any later work by
            // the caller is not counted.
            stopWatch.Stop();
            r.ScanTime = (ulong)stopWatch.ElapsedMilliseconds;
            return r;
        }

        private static void tryWaitOnProcessRegularExitOrForcedExit(Process process, bool isCancellationRequested)
        {
            // Escalates in stages. It returns if the helper already ended, then waits 2 seconds,
            // or 100 ms when cancelling. Next it asks the helper to close its main window and
            // waits up to 30 seconds. Finally it kills the helper and waits up to 10 seconds.
            if (process.HasExited)
            {
                return;
            }
            if (process.WaitForExit(isCancellationRequested ? 100 : 2000))
            {
                return;
            }
            bool mainWindowClosed = false;
            bool hasNoProcess = false;
            try
            {
                // CloseMainWindow throws InvalidOperationException when the process has already
                // exited, which needs no further action and ends this method.
                mainWindowClosed = process.CloseMainWindow();
            }
            catch (InvalidOperationException)
            {
                hasNoProcess = true;
            }
            if (hasNoProcess)
            {
                return;
            }
            // A false result means no close message could be posted, so there is nothing to wait
            // for and the process is killed straight away.
            bool needsKill = !mainWindowClosed;
            if (mainWindowClosed && !process.WaitForExit(30000))
            {
                needsKill = true;
            }
            if (needsKill)
            {
                // Kill throws Win32Exception when the process cannot be terminated,
                // InvalidOperationException when it has already exited, and NotSupportedException
                // for a remote process. All three are ignored so that scan can still build its
                // result.
                try
                {
                    process.Kill();
                    process.WaitForExit(10000);
                }
                catch (Win32Exception)
                {
                }
                catch (InvalidOperationException)
                {
                }
                catch (NotSupportedException)
                {
                }
            }
        }

#endregion Static methods

#region Non-static methods

        /// <summary>
        /// <para>This method scans the directory which is specified with Path for VST plugins and checks if a found file is a VST or not. This method won't use multple tasks while scanning</para>
        /// <para>The recommended method is ScanDirMultiThreaded.</para>
        /// </summary>
        private static IEnumerable<VSTInfo> ScanDirSingleThreaded
        (
              string Path
            , ScanType scanType
            , short Depth
            , bool returnInfoIfNoVST
            , string[]? Exclude
            , string[]? Include
            , bool getExtendedInfo
            , bool getVSTExInfo
            , bool getBasicInfo
            , TriggerCancellationCallback? triggerCancellationCallback
            , ITriggerCancellationCallbackData? triggerCancellationCallbackData
            , CancellationToken cancellationToken
            , ProgressInfoCallback? progressInfoCallback
            , string checkExesDirPath
            , string what
            , ushort pipeConnectTimeoutInMS
        )
        {
            // Patterns are compiled once per scan. An invalid pattern throws ArgumentException
            // from the Regex constructor on the first MoveNext, before any folder is visited.
            Regex[]? IncludeRegEx = null;
            Regex[]? ExcludeRegEx = null;
            bool UseRegEx = false;
            if ((Include != null && Include.Length > 0) || (Exclude != null && Exclude.Length > 0))
            {
                UseRegEx = true;
                if (Include != null && Include.Length > 0)
                {
                    IncludeRegEx = new Regex[Include.Length];
                    int r = 0;
                    foreach (string s in Include)
                    {
                        IncludeRegEx[r] = new Regex(s);
                        r++;
                    }
                }
                if (Exclude != null && Exclude.Length > 0)
                {
                    ExcludeRegEx = new Regex[Exclude.Length];
                    int r = 0;
                    foreach (string s in Exclude)
                    {
                        ExcludeRegEx[r] = new Regex(s);
                        r++;
                    }
                }
            }
            
            // Everything runs on the enumerating thread. Before every cancellation test,
            // triggerCancellationCallback is invoked, so the caller can cancel the token from
            // inside it. The tests happen per directory and per file.
            foreach (var directory in IOHelper.EnumerateDirectories(Path, Depth))
            {
                if (triggerCancellationCallback != null)
                {
                    triggerCancellationCallback(triggerCancellationCallbackData);
                }
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                if (progressInfoCallback != null)
                {
                    progressInfoCallback(new ProgressInfo(ProgressInfo.Action.SearchingDir, directory, what));
                }
                // An exception from listing a folder, such as UnauthorizedAccessException,
                // propagates to the caller's foreach and ends the enumeration.
                foreach (string s in Directory.EnumerateFiles(directory, "*.dll"))
                {
                    if (triggerCancellationCallback != null)
                    {
                        triggerCancellationCallback(triggerCancellationCallbackData);
                    }
                    if (cancellationToken.IsCancellationRequested)
                    {
                        yield break;
                    }
                    // The "*.dll" pattern also matches longer extensions such as ".dllx", because
                    // a three-letter extension in a Windows search pattern matches any extension
                    // that starts with it. The last four characters are therefore compared again,
                    // ignoring case.
                    if (s.Length >= 4)
                    {
                        if (s.Substring(s.Length - 4).ToLowerInvariant().EndsWith(".dll"))
                        {
                            if (UseRegEx)
                            {
                                string NameWithouthExt = System.IO.Path.GetFileNameWithoutExtension(s);
                                bool isOK = true;
                                // At least one include pattern must match somewhere in the name
                                // without extension, as in the multi-threaded scanner. For example,
                                // "Synth" or "Piano" admits "GrandPiano", since Regex.Match searches
                                // anywhere in the text unless a pattern is anchored.
                                if (IncludeRegEx != null)
                                {
                                    isOK = false;
                                    foreach (var miR in IncludeRegEx)
                                    {
                                        if (miR.Match(NameWithouthExt).Success)
                                        {
                                            isOK = true;
                                            break;
                                        }
                                    }
                                    if (!isOK)
                                    {
                                        continue;
                                    }
                                }
                                // Any single matching exclude pattern drops the file, even if it
                                // passed the include patterns.
                                if (ExcludeRegEx != null)
                                {
                                    foreach (var miR in ExcludeRegEx)
                                    {
                                        if (miR.Match(NameWithouthExt).Success)
                                        {
                                            isOK = false;
                                            break;
                                        }
                                    }
                                    if (!isOK)
                                    {
                                        continue;
                                    }
                                }
                            }
                            if (progressInfoCallback != null)
                            {
                                progressInfoCallback(new ProgressInfo(ProgressInfo.Action.ScanningFile, new FileInfo(s).Name, what));
                            }
                            VSTInfo? vi = null;
                            try
                            {
                                // Exceptions from Scan, such as a missing helper or a failed
                                // Process.Start, become an entry with is32Bit and isVerified false
                                // when returnInfoIfNoVST is set, and are dropped otherwise, so one
                                // failing file does not end the scan.
                                vi = Scan(s, scanType, returnInfoIfNoVST, getExtendedInfo, getVSTExInfo, getBasicInfo, cancellationToken, checkExesDirPath, what, pipeConnectTimeoutInMS);
                            }
                            catch (Exception e)
                            {
                                if (returnInfoIfNoVST)
                                {
                                    vi = new VSTInfo(s, e, "", false, false);
                                }
                            }
                            if (vi != null)
                            {
                                yield return vi;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Worker loop for the parallel scan. It takes paths from dllsToScan, checks each with Scan
        /// and adds non-null results to dllsScanned. Several instances run at once, so
        /// progressInfoCallback is invoked from multiple threads concurrently.
        /// </summary>
        private static void ScanDll
        (
              BlockingCollection<string> dllsToScan
            , BlockingCollection<VSTInfo> dllsScanned
            , ScanType scanType
            , bool returnInfoIfNoVST
            , bool getExtendedInfo
            , bool getVSTExInfo
            , bool getBasicInfo
            , CancellationToken cancellationToken
            , ProgressInfoCallback? progressInfoCallback
            , string checkExesDirPath
            , string what
            , ushort pipeConnectTimeoutInMS
        )
        {
            // IsCompleted turns true only after CompleteAdding and once the queue is empty, so
            // workers keep draining queued paths after the producer has finished.
            while (!dllsToScan.IsCompleted)
            {
                string? dll = null;
                try
                {
                    // The 10 ms timeout keeps the loop re-testing IsCompleted. A cancelled token
                    // makes TryTake throw OperationCanceledException, which ends this worker.
                    dllsToScan.TryTake(out dll, 10, cancellationToken);
                }
                catch (InvalidOperationException)
                {
                    break;
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                if (dll != null)
                {
                    if (progressInfoCallback != null)
                    {
                        progressInfoCallback(new ProgressInfo(ProgressInfo.Action.ScanningFile, new FileInfo(dll).Name, what));
                    }
                    // As in the single-threaded scanner, an exception from Scan becomes an entry
                    // when returnInfoIfNoVST is set and is dropped otherwise, so this worker goes
                    // on with the queue.
                    VSTInfo? vstInfo = null;
                    try
                    {
                        vstInfo = Scan(dll, scanType, returnInfoIfNoVST, getExtendedInfo, getVSTExInfo, getBasicInfo, cancellationToken, checkExesDirPath, what, pipeConnectTimeoutInMS);
                    }
                    catch (Exception e)
                    {
                        if (returnInfoIfNoVST)
                        {
                            vstInfo = new VSTInfo(dll, e, "", false, false);
                        }
                    }
                    if (vstInfo != null)
                    {
                        dllsScanned.Add(vstInfo);
                    }
                }
            }
        }

        /// <summary>
        /// <para>This method scans the directory which is specified with Path for VST plugins and checks if a found file is a VST or not. This method uses multiple tasks while scanning.</para>
        /// </summary>
        private static IEnumerable<VSTInfo> ScanDirMultiThreaded
        (
              string Path
            , ScanType scanType
            , short Depth
            , bool returnInfoIfNoVST
            , string[]? Exclude
            , string[]? Include
            , bool getExtendedInfo
            , bool getVSTExInfo
            , bool getBasicInfo
            , ushort NoOfScanTasks
            , TriggerCancellationCallback? triggerCancellationCallback
            , ITriggerCancellationCallbackData? triggerCancellationCallbackData
            , CancellationToken cancellationToken
            , ProgressInfoCallback? progressInfoCallback
            , string checkExesDirPath
            , string what
            , ushort pipeConnectTimeoutInMS
        )
        {
            // Same compilation of include and exclude patterns, and the same matching rules, as in
            // the single-threaded scanner.
            Regex[]? IncludeRegEx = null;
            Regex[]? ExcludeRegEx = null;
            bool UseRegEx = false;
            if ((Include != null && Include.Length > 0) || (Exclude != null && Exclude.Length > 0))
            {
                UseRegEx = true;
                if (Include != null && Include.Length > 0)
                {
                    IncludeRegEx = new Regex[Include.Length];
                    int r = 0;
                    foreach (string s in Include)
                    {
                        IncludeRegEx[r] = new Regex(s);
                        r++;
                    }
                }
                if (Exclude != null && Exclude.Length > 0)
                {
                    ExcludeRegEx = new Regex[Exclude.Length];
                    int r = 0;
                    foreach (string s in Exclude)
                    {
                        ExcludeRegEx[r] = new Regex(s);
                        r++;
                    }
                }
            }
            // The producer and the workers watch a token that is also cancelled when the caller
            // stops enumerating early, so that they stop walking and starting helpers as well.
            CancellationTokenSource stopSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cancellationToken = stopSource.Token;
            // Unbounded queue between the producer task and the workers; paths are added as fast
            // as directories can be listed.
            BlockingCollection<string> dllsToScan = new BlockingCollection<string>();
            // With 0, two thirds of the logical processors are used, rounded down. For example, 8
            // gives 16 / 3 = 5 workers, and 1 gives 0, which is raised to 1.
            if (0 == NoOfScanTasks)
            {
                NoOfScanTasks = (ushort)((Environment.ProcessorCount * 2) / 3);
                if (NoOfScanTasks < 1)
                {
                    NoOfScanTasks = 1;
                }
            }

            // Workers add results here and the enumerating thread takes them out. It is marked
            // complete once all workers have finished.
            BlockingCollection<VSTInfo> dllsScanned = new BlockingCollection<VSTInfo>();
            Task[] Tasks = new Task[NoOfScanTasks];
            for (ushort i = 0; i < NoOfScanTasks; i++)
            {
                // Passing the token to Task.Run means a worker never starts if cancellation was
                // already requested. Such a task counts as completed in the completion test below.
                Tasks[i] = Task.Run(() => ScanDll
                (
                      dllsToScan
                    , dllsScanned
                    , scanType
                    , returnInfoIfNoVST
                    , getExtendedInfo
                    , getVSTExInfo
                    , getBasicInfo
                    , cancellationToken
                    , progressInfoCallback
                    , checkExesDirPath
                    , what
                    , pipeConnectTimeoutInMS
                ), cancellationToken);
            }

            // The producer walks the directories, filters names and queues paths. It must reach
            // CompleteAdding on every exit path or the workers keep polling, hence the calls
            // before each early return and after the catch blocks.
            Task.Run(() =>
            {
                try
                {
                    foreach (var directory in IOHelper.EnumerateDirectories(Path, Depth))
                    {
                        if (triggerCancellationCallback != null)
                        {
                            triggerCancellationCallback(triggerCancellationCallbackData);
                        }
                        if (cancellationToken.IsCancellationRequested)
                        {
                            dllsToScan.CompleteAdding();
                            return;
                        }
                        if (progressInfoCallback != null)
                        {
                            progressInfoCallback(new ProgressInfo(ProgressInfo.Action.SearchingDir, directory, what));
                        }
                        // Errors while listing one folder's files are swallowed, so that folder is
                        // skipped and the walk continues with the next directory.
                        try
                        {
                            foreach (string s in Directory.EnumerateFiles(directory, "*.dll"))
                            {
                                if (triggerCancellationCallback != null)
                                {
                                    triggerCancellationCallback(triggerCancellationCallbackData);
                                }
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    dllsToScan.CompleteAdding();
                                    return;
                                }
                                if (s.Length >= 4)
                                {
                                    if (s.Substring(s.Length - 4).ToLowerInvariant().EndsWith(".dll"))
                                    {
                                        if (UseRegEx)
                                        {
                                            string NameWithouthExt = System.IO.Path.GetFileNameWithoutExtension(s);
                                            bool isOK;
                                            // A file passes when at least one include pattern
                                            // matches; for example, "Synth" or "Piano" admits
                                            // "GrandPiano". Any matching exclude pattern then
                                            // drops it.
                                            if (IncludeRegEx != null)
                                            {
                                                isOK = false;
                                                foreach (var miR in IncludeRegEx)
                                                {
                                                    var match = miR.Match(NameWithouthExt);
                                                    if (match.Success)
                                                    {
                                                        isOK = true;
                                                        break;
                                                    }
                                                }
                                                if (!isOK)
                                                {
                                                    continue;
                                                }
                                            }
                                            if (ExcludeRegEx != null)
                                            {
                                                isOK = true;
                                                foreach (var miR in ExcludeRegEx)
                                                {
                                                    var match = miR.Match(NameWithouthExt);
                                                    if (match.Success)
                                                    {
                                                        isOK = false;
                                                        break;
                                                    }
                                                }
                                                if (!isOK)
                                                {
                                                    continue;
                                                }
                                            }
                                        }
                                        if (progressInfoCallback != null)
                                        {
                                            progressInfoCallback(new ProgressInfo(ProgressInfo.Action.QueuingFile, new FileInfo(s).Name, what));
                                        }
                                        try
                                        {
                                            // Add with the token throws OperationCanceledException
                                            // once cancellation is requested. The continue moves
                                            // on to the next file, whose cancellation test then
                                            // ends the producer.
                                            dllsToScan.Add(s, cancellationToken);
                                        }
                                        catch (OperationCanceledException)
                                        {
                                            continue;//Ok, my caller wants so
                                        }
                                    }
                                }
                            }
                        }
                        catch (DirectoryNotFoundException)
                        {
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (DirectoryNotFoundException)
                {
                }
                catch (Exception)
                {
                }
                // Reached after a full walk, or after an exception stopped the directory
                // enumeration, so the workers end once the queue is drained.
                dllsToScan.CompleteAdding();
            }, cancellationToken);

            VSTInfo? VstInfo = null;

            // Consumer loop on the caller's thread. It polls for results every 10 ms, calls
            // triggerCancellationCallback each round and yields each result as it arrives.
            try
            {
                while (!dllsScanned.IsCompleted)
                {
                    if (triggerCancellationCallback != null)
                    {
                        triggerCancellationCallback(triggerCancellationCallbackData);
                    }
                    try
                    {
                        // Cancellation makes TryTake throw OperationCanceledException and ends the
                        // enumeration at once, without waiting for the workers. Those stop on their
                        // own once they observe the token.
                        dllsScanned.TryTake(out VstInfo, 10, cancellationToken);
                    }
                    catch (InvalidOperationException)
                    {
                        break;
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }

                    if (VstInfo != null)
                    {
                        yield return VstInfo;
                    }

                    // Checked after each take, so results a worker added just before finishing are
                    // still drained before IsCompleted becomes true.
                    if (Tasks.All(task => task.IsCompleted))
                    {
                        dllsScanned.CompleteAdding();
                    }
                }
            }
            finally
            {
                stopSource.Cancel();
            }

        }

        /// <summary>
        /// Copies each line of the helper's redirected standard output to the console until
        /// ReadLine returns null at the end of the stream, then prints an end marker.
        /// </summary>
        private static void InterceptServerOutput(Process process)
        {
            while (true)
            {
                var line = process.StandardOutput.ReadLine();
                if (line == null)
                {
                    break;
                }
                Console.WriteLine(line);
            }
            Console.WriteLine("END OF STREAM!!!");
        }
#endregion Non-static methods

        /// <summary>
        /// Depth-limited directory walk used by both scanners; the start directory always comes
        /// first.
        /// </summary>
        internal static class IOHelper
        {
            /// <summary>
            /// A folder that cannot be opened is listed, but not walked into, so one inaccessible
            /// folder does not end the walk; hidden and system folders are walked as well.
            /// </summary>
            private static readonly EnumerationOptions SkipInaccessible = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = 0 };

            /// <summary>
            /// Enumerate directories with controlled depth.
            /// </summary>
            /// <param name="startDirectory">Start path.</param>
            /// <param name="depth">Number of levels still to enumerate.</param>
            /// <returns>Enumeration of directories</returns>
            private static IEnumerable<string> EnumerateDirectoriesInDepth(string startDirectory, int depth)
                {
                    //decrease depth
                    depth--;

                    // After the decrement, depth counts the levels still allowed below the
                    // children. At 0 just the immediate subdirectories are returned. A positive
                    // value concatenates, for each child, IEnumerableExt.Yield(dir) and the
                    // recursive listing of that child.
                    var directories = Directory.EnumerateDirectories(startDirectory, "*", SkipInaccessible);

                    //only traverse deeper if depth is non zero or still has value
                    if (depth > 0 && directories.Any())
                    {
                        // The recursive calls, including their Any() tests, run while this chain
                        // is built, not while it is consumed. Every folder down to the limit is
                        // therefore listed before the first subdirectory reaches the caller.
                        var subDirectories = Enumerable.Empty<string>();
                        foreach (var dir in directories)
                        {
                            subDirectories = subDirectories.Concat(IEnumerableExt.Yield(dir).Concat(EnumerateDirectoriesInDepth(dir, depth)));
                        }

                        return subDirectories;
                    }

                    return directories;
                }

            /// <summary>
            /// Enumerate directories with controlled depth.
            /// </summary>
            /// <param name="startDirectory">Start path.</param>
            /// <param name="depth">Note: -1 == AllDirectories, 0 == only the start directory.</param>
            /// <returns>Enumeration of directories</returns>
            public static IEnumerable<string> EnumerateDirectories(string startDirectory, int depth)
            {
                // Because this is an iterator, the range check throws on the first MoveNext rather
                // than at the call.
                if (depth < ScanDirectories.All)
                {
                    throw new ArgumentOutOfRangeException(nameof(depth), "Depth needs to be -1 (AllDirectories) or greater");
                }
                switch (depth)
                {
                    // -1 hands the rest of the walk to a recursive enumeration, which yields
                    // every subdirectory of the tree after the start directory.
                    case ScanDirectories.All:
                        yield return startDirectory;
                        foreach (var directory in System.IO.Directory.EnumerateDirectories(startDirectory, "*", new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = 0, RecurseSubdirectories = true }))
                        {
                            yield return directory;
                        }

                        yield break;
                    case ScanDirectories.TopOnly:
                        yield return startDirectory;
                        yield break;
                }

                // Worked example for depth 2: the start directory R comes first, followed by R's
                // children and their children, but nothing three levels below R. Depth 1 gives R
                // and its immediate children only.
                yield return startDirectory;
                foreach (var directory in EnumerateDirectoriesInDepth(startDirectory, depth))
                {
                    yield return directory;
                }
            }
        }

        /// <summary>
        /// Result of GetBitnessForUnmanagedDll. eUnknown covers every machine type other than the
        /// three that are mapped.
        /// </summary>
        private enum EBitness : sbyte
        {
#pragma warning disable CA1069
            e32 = 1,
            e64 = 2,
            eUnknown = 3
#pragma warning restore CA1069
        }

        /// <summary>
        /// These enumeration values originate from pe.h
        /// </summary>
        private enum EMachineType : ushort
        {
#pragma warning disable CA1069
            UNKNOWN = 0X0, /* this should be IMAGE_FILE_MACHINE_UNKNOWN, but for safety reasons it actually means that no machine type has been determined*/
            /// <summary>
            /// The only machine type treated as 32-bit.
            /// </summary>
            I386 = 0X014C, // Intel 386
            R3000 = 0x0162, // MIPS little-endian, 0x160 big-endian
            R4000 = 0x0166, // MIPS little-endian
            R10000 = 0x0168, // MIPS little-endian
            WCEMIPSV2 = 0x0169, // MIPS little-endian WCE v2
            ALPHA = 0x0184, // Alpha_AXP
            SH3 = 0x01A2, // SH3 little-endian
            SH3DSP = 0x01A3,
            SH3E = 0x01A4, // SH3E little-endian
            SH4 = 0x01A6, // SH4 little-endian
            SH5 = 0x01A8, // SH5
            ARM = 0x01C0, // ARM Little-Endian
            THUMB = 0x01C2, // ARM Thumb/Thumb-2 Little-Endian
            ARMNT = 0x01C4, // ARM Thumb-2 Little-Endian
            AM33 = 0x01D3,
            POWERPC = 0x01F0, // IBM PowerPC Little-Endian
            POWERPCFP = 0x01F1,
            /// <summary>
            /// Treated as 64-bit together with AMD64.
            /// </summary>
            IA64 = 0x0200, // Intel 64
            MIPS16 = 0x0266, // MIPS
            ALPHA64 = 0x0284, // ALPHA64
            MIPSFPU = 0x0366, // MIPS
            MIPSFPU16 = 0x0466, // MIPS
            /// <summary>
            /// AXP64 shares 0x0284 with ALPHA64, which is why the CA1069 duplicate-value warning is
            /// suppressed around these members.
            /// </summary>
            AXP64 = 0x0284,
            TRICORE = 0x0520, // Infineon
            CEF = 0x0CEF,
            EBC = 0x0EBC, // EFI Byte Code
            /// <summary>
            /// The usual x64 machine value, mapped to 64-bit.
            /// </summary>
            AMD64 = 0x8664, // AMD64 (K8)
            M32R = 0x9041, // M32R little-endian
            CEE = 0xC0EE,
#pragma warning restore CA1069
        }
#endregion Methods
    }
}
