/*
 * Talks to a helper process over a named pipe to ask whether a file is a plugin and to collect the
 * answer. Run connects and then loops reading server messages. It answers a passport request with
 * a fixed line and sends IsVST once the passport is accepted. On the final "$IV:" reply,
 * ParseRemainder splits out the error code, main function name and the two info records, and then
 * the close command is sent. Results come back through out parameters, which keep their defaults
 * for anything the server leaves out.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using System.IO.Pipes;
using System.Diagnostics;

namespace VSTScan
{
    internal class PipeClient
    {
        /// <summary>
        /// Splits the text after "$IV:" on markers that must appear in the order -$LE:, -$MF:,
        /// -$BI:, -$EI:. A segment of "N/A" maps to null, and parsing stops at the first missing
        /// marker, leaving the later outputs null. Example: "true-$LE:5-$MF:N/A-$BI:b-$EI:N/A"
        /// gives lastError "5", mainFunction null, basicInfo "b" and extendedInfo null.
        /// </summary>
        internal static void ParseRemainder(string remainder,
            bool isVST,
            out string lastErrorString,
            out string mainFunctionString,
            out string basicInfoString,
            out string extendedInfoString)
        {
            // Cleared first so every early return yields null for whatever hasn't been parsed yet.
            lastErrorString = null;
            mainFunctionString = null;
            basicInfoString = null;
            extendedInfoString = null;

            // Get last error string
            string part = "-$LE:";
            int index = remainder.IndexOf(part, StringComparison.Ordinal);
            if (-1 == index)
            {
                return;
            }
            remainder = remainder.Substring(index + part.Length);
            part = "-$MF:";
            index = remainder.IndexOf(part, StringComparison.Ordinal);
            // Without -$MF: the whole rest is the error text. It is kept only for a non-plugin and
            // is dropped for a plugin.
            if (-1 == index)
            {
                if (!isVST && "N/A" != remainder)
                {
                    lastErrorString = remainder;
                }
                return;
            }
            // Each segment is the text between the current marker and the next one.
            string str = remainder.Substring(0, index);
            if ("N/A" != str)
            {
                lastErrorString = str;
            }

            // Get main function string
            remainder = remainder.Substring(index + part.Length);
            part = "-$BI:";
            index = remainder.IndexOf(part, StringComparison.Ordinal);
            if (-1 == index)
            {
                return;
            }
            str = remainder.Substring(0, index);
            if ("N/A" != str)
            {
                mainFunctionString = str;
            }

            // Get basic info string
            remainder = remainder.Substring(index + part.Length);
            part = "-$EI:";
            index = remainder.IndexOf(part, StringComparison.Ordinal);
            if (-1 == index)
            {
                return;
            }
            str = remainder.Substring(0, index);
            if ("N/A" != str)
            {
                basicInfoString = str;
            }
                
            // Get extended info string
            remainder = remainder.Substring(index + part.Length);
            // The last segment runs to the end of the reply, since no marker follows it.
            if ("N/A" != remainder)
            {
                extendedInfoString = remainder;
            }
        }

        /// <summary>
        /// Blocks until the exchange finishes or the server closes the stream. Errors while
        /// building the info records are printed when writeToConsole is set and then rethrown to
        /// the caller. The helper process must already be started, since Run only checks whether it
        /// has exited.
        /// </summary>
        internal static void Run(Process pipeServerProcess,
            string strPipeName,
            out bool isVST,
            out uint localLastError,
            out string localMainFunction,
            out BasicVSTInfo localBasicVSTInfo,
            out ExtendedVSTInfo localExtendedVSTInfo,
            bool writeToConsole,
            ushort pipeConnectTimeoutInMS)
        {
            // These defaults are returned when the server never answers the IsVST question.
            isVST = false;
            localLastError = 0;
            localMainFunction = "";
            localBasicVSTInfo = null;
            localExtendedVSTInfo = null;

            try
            {
                using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(
                    ".",
                    strPipeName,
                    PipeDirection.InOut))
                {
                    if (!pipeClient.IsConnected)
                    {
                        if (writeToConsole)
                        {
                            Console.WriteLine($"Named Pipe Client ({strPipeName}): Waiting to connect to named pipe '{strPipeName}'.");
                        }
                        // Each Connect attempt waits up to pipeConnectTimeoutInMS. A timeout is
                        // swallowed and retried for as long as the helper process is alive, so a
                        // live helper that never opens the pipe keeps this loop running.
                        do
                        {
                            try
                            {
                                pipeClient.Connect(pipeConnectTimeoutInMS);
                            }
                            catch (TimeoutException)
                            {
                            }
                            if (!pipeClient.IsConnected)
                            {
                                // Returns with localLastError set to 1234567 when the helper has
                                // exited before the pipe connected.
                                if (pipeServerProcess.HasExited)
                                {
                                    localLastError = 1234567;
                                    return;
                                }
                            }
                        } while (!pipeClient.IsConnected);
                    }
                    else
                    {
                        if (writeToConsole)
                        {
                            Console.WriteLine("Named Pipe Client (" + strPipeName + "): OH-OH-OH! Already connected although shound't!");
                        }
                    }

                    if (writeToConsole)
                    {
                        Console.WriteLine($"Named Pipe Client ({strPipeName}): Connected to named pipe '{strPipeName}'.");
                    }

                    // It's very important to set the encoding, otherwise normal
                    // text containing Unicode characters will be garbled!!!
                    // Do NOT use the same StreamReader as StreamWriter trying to communicate with a foreign pipe server!
                    // See https://stackoverflow.com/a/17336536
                    using (StreamReader sr = new StreamReader(pipeClient, Encoding.Unicode))
                    {
                        // Reader and writer both use UTF-16 (Encoding.Unicode). AutoFlush sends
                        // each line at once, so it is already written when WaitForPipeDrain waits
                        // for the server to read it; only Windows has WaitForPipeDrain, elsewhere
                        // it throws PlatformNotSupportedException and is skipped.
                        using (StreamWriter sw = new StreamWriter(pipeClient, Encoding.Unicode))
                        {
                            sw.AutoFlush = true;
                            bool doClosePipe = true;
                            // While this stays true the loop keeps reading; every path that ends
                            // the exchange sets it false.
                            while (doClosePipe)
                            {
                                if (writeToConsole)
                                {
                                    Console.WriteLine($"Named Pipe Client ({strPipeName}): Waiting for server answer/message.");
                                }

                                string str;
                                try
                                {
                                    // Each message of the server is one line. Peek is not used
                                    // to look for more: on a pipe it blocks until the server
                                    // writes again, while the server waits for this answer.
                                    str = sr.ReadLine();
                                }
                                catch (Exception)
                                {
                                    throw ;
                                }

                                // A null read means the server closed its end, which ends the
                                // loop.
                                if (null != str)
                                {
                                    if (writeToConsole)
                                    {
                                        Console.WriteLine($"Named Pipe Client ({strPipeName}): Message/answer received from server: '{str}'.");
                                    }

                                    // For a passport request, the fixed passport line is sent and
                                    // the loop goes back to wait for the next message.
                                    if (str.Contains("your passport") || str.Contains("pipe client!"))
                                    {
                                        if (writeToConsole)
                                        {
                                            Console.WriteLine($"Named Pipe Client (" + strPipeName + "): Now showing passport to server.");
                                        }
                                        try
                                        {
                                            sw.WriteLine($"5%#ztIHcT65ö");
                                        }
                                        catch (Exception)
                                        {
                                            throw;
                                        }
                                        try
                                        {
                                            if (OperatingSystem.IsWindows()) pipeClient.WaitForPipeDrain();
                                        }
                                        catch (Exception)
                                        {
                                            throw;
                                        }
                                    }
                                    else if ("Passport okay!" == str)
                                    {
                                        if (writeToConsole)
                                        {
                                            Console.WriteLine($"Named Pipe Client ({strPipeName}): Server accepted the passport. Now sending 'IsVST'.");
                                        }
                                        try
                                        {
                                            // Once the passport is accepted, the single question
                                            // IsVST is sent. Its answer is handled in the last
                                            // branch.
                                            sw.WriteLine($"IsVST");
                                        }
                                        catch (Exception)
                                        {
                                            throw;
                                        }
                                        try
                                        {
                                            if (OperatingSystem.IsWindows()) pipeClient.WaitForPipeDrain();
                                        }
                                        catch (Exception)
                                        {
                                            throw;
                                        }
                                    }
                                    else
                                    {
                                        string closedReason = "";
                                        string part = "$IV:";
                                        // Any other message is taken as the final answer. Without
                                        // "$IV:" it is logged as unexpected, but the close command
                                        // is still sent.
                                        int index = str.IndexOf(part, StringComparison.Ordinal);
                                        if (-1 == index)
                                        {
                                            closedReason = "Unexpected answer from pipe client!";
                                        }
                                        else
                                        {
                                            string remainder = str.Substring(index + part.Length);
                                            // The check ignores case, so "True-$..." and "1-$..."
                                            // both mark a plugin. Anything else, such as "false-$"
                                            // or "0-$", doesn't.
                                            if (remainder.ToLowerInvariant().StartsWith("true-$") || remainder.ToLowerInvariant().StartsWith("1-$"))
                                            {
                                                isVST = true;
                                                closedReason = "This IS a VST!";
                                            }
                                            else
                                            {
                                                closedReason = "This is NOT a VST!";
                                            }

                                            string localLastErrorString,
                                                localMainFunctionString,
                                                localBasicVSTInfoString,
                                                localExtendedVSTInfoString;
                                            ParseRemainder(
                                                remainder,
                                                isVST,
                                                out localLastErrorString,
                                                out localMainFunctionString,
                                                out localBasicVSTInfoString,
                                                out localExtendedVSTInfoString);

                                            if (null != localLastErrorString)
                                            {
                                                try
                                                {
                                                    // Error text that is non-numeric or out of range
                                                    // yields 47114711 instead.
                                                    localLastError = Convert.ToUInt32(localLastErrorString);
                                                }
                                                catch
                                                {
                                                    localLastError = 47114711;
                                                }
                                            }
                                            // The info records are parsed only for a plugin; for a
                                            // non-plugin only the error code is kept.
                                            if (isVST)
                                            {
                                                try
                                                {
                                                    if (null != localMainFunctionString)
                                                    {
                                                        localMainFunction = localMainFunctionString;
                                                    }
                                                    if (null != localBasicVSTInfoString)
                                                    {
                                                        localBasicVSTInfo = new BasicVSTInfo(localBasicVSTInfoString);
                                                    }
                                                    if (null != localExtendedVSTInfoString)
                                                    {
                                                        localExtendedVSTInfo = new ExtendedVSTInfo(localExtendedVSTInfoString);
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    if (writeToConsole)
                                                    {
                                                        Console.WriteLine($"Named Pipe Client ({strPipeName}): {ex.GetType().Name}: {ex.Message}");
                                                    }
                                                    throw;
                                                }
                                                finally
                                                {
                                                    // A string that is present with no object means its
                                                    // constructor threw. The close command is then sent
                                                    // before the exception leaves, so the later send is
                                                    // skipped and the server still gets the close
                                                    // command exactly once.
                                                    if ((null == localBasicVSTInfo && null != localBasicVSTInfoString)
                                                        || (null == localExtendedVSTInfo && null != localExtendedVSTInfoString))
                                                    {
                                                        doClosePipe = false;
                                                        try
                                                        {
                                                            sw.WriteLine($"clφse");
                                                        }
                                                        catch (Exception)
                                                        {
                                                            throw;
                                                        }
                                                        try
                                                        {
                                                            if (OperatingSystem.IsWindows()) pipeClient.WaitForPipeDrain();
                                                        }
                                                        catch (Exception)
                                                        {
                                                            throw;
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        // Sent once the final answer is handled, after which the
                                        // loop ends.
                                        try
                                        {
                                            sw.WriteLine($"clφse");
                                        }
                                        catch (Exception)
                                        {
                                            throw;
                                        }
                                        doClosePipe = false;
                                        if (writeToConsole)
                                        {
                                            Console.WriteLine($"Named Pipe Client ({strPipeName}): I got the info I wanted from the server. "
                                                + closedReason
                                                + " Now closing the pipe and ending it all.");
                                        }
                                    }
                                    // Short pause between reads.
                                    Thread.Sleep(10);
                                }
                                else
                                {
                                    doClosePipe = false;
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception)
            {
                throw;
            }
        }
    }
}
