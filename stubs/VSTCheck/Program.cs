/*
 * Stand-in for the VSTCheck helper (VSTCheck32.exe / VSTCheck64.exe). The real helper is a separate
 * native program, not in this repository, that loads a plug-in DLL into its own process and
 * reports on it: a host program, which is not rebuilt here. This stand-in speaks the helper's side
 * of the named pipe that VSTScan's PipeClient talks to, but it judges the DLL by its export table
 * alone and runs none of its code, so it answers N/A for the basic and extended records.
 * Arguments: "<dll path>" "<pipe name>", then optionally DontGetBasicInfo and DontGetExtendedInfo.
 */
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text;

namespace VSTCheck
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            using var pipe = new NamedPipeServerStream(args[1], PipeDirection.InOut, 1);
            pipe.WaitForConnection();
            using var reader = new StreamReader(pipe, Encoding.Unicode);
            using var writer = new StreamWriter(pipe, Encoding.Unicode) { AutoFlush = true };
            writer.WriteLine("Hello pipe client! Please show me your passport.");
            if (reader.ReadLine() != "5%#ztIHcT65ö")
            {
                return;
            }
            writer.WriteLine("Passport okay!");
            if (reader.ReadLine() == "IsVST")
            {
                string? mainFunction = MainFunction(args[0]);
                writer.WriteLine(mainFunction != null
                    ? $"$IV:true-$LE:0-$MF:{mainFunction}-$BI:N/A-$EI:N/A"
                    : "$IV:false-$LE:127-$MF:N/A-$BI:N/A-$EI:N/A");
                // The close line, or null once the client has gone.
                reader.ReadLine();
            }
        }

        /// <summary>
        /// The plug-in's entry function, "VSTPluginMain" or else "main", when the DLL's export table
        /// names it; otherwise null.
        /// </summary>
        private static string? MainFunction(string dllPath)
        {
            using var pe = new PEReader(File.OpenRead(dllPath));
            DirectoryEntry exportTable = pe.PEHeaders.PEHeader!.ExportTableDirectory;
            if (exportTable.Size == 0)
            {
                return null;
            }
            // The export directory holds NumberOfNames at offset 24 and AddressOfNames at 32.
            BlobReader directory = pe.GetSectionData(exportTable.RelativeVirtualAddress).GetReader();
            directory.Offset = 24;
            int count = directory.ReadInt32();
            directory.Offset = 32;
            BlobReader names = pe.GetSectionData(directory.ReadInt32()).GetReader();
            string[] exports = Enumerable.Range(0, count).Select(_ =>
            {
                BlobReader name = pe.GetSectionData(names.ReadInt32()).GetReader();
                return name.ReadUTF8(name.IndexOf(0));
            }).ToArray();
            return new[] { "VSTPluginMain", "main" }.FirstOrDefault(exports.Contains);
        }
    }
}
