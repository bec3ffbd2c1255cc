/*
 * Files the tests scan, written by the tests: a wrapper build is a small managed assembly whose
 * attributes are what FileVersionInfo reads on this machine, and a plug-in is a small native PE
 * file whose export table names the functions asked for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Text;

namespace VSTExtifier.Tests
{
    internal static class Fixtures
    {
        /// <summary>A fresh folder under the temp folder, kept short: a helper's pipe is a socket
        /// file named after the DLL's whole path.</summary>
        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "vx" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Wrapper(string dir, string fileName, bool is32Bit, string comments, string version = "1.2.3.456")
        {
            var builder = new PersistedAssemblyBuilder(new AssemblyName(Path.GetFileNameWithoutExtension(fileName)), typeof(object).Assembly);
            void Attribute(Type type, string value) =>
                builder.SetCustomAttribute(new CustomAttributeBuilder(type.GetConstructor(new[] { typeof(string) })!, new object[] { value }));
            Attribute(typeof(AssemblyCompanyAttribute), "TelleTix Productions");
            Attribute(typeof(AssemblyProductAttribute), "VeeSTeeEx");
            Attribute(typeof(AssemblyDescriptionAttribute), comments);
            Attribute(typeof(AssemblyFileVersionAttribute), version);
            Attribute(typeof(AssemblyInformationalVersionAttribute), version);
            builder.DefineDynamicModule(fileName);
            MetadataBuilder metadata = builder.GenerateMetadata(out BlobBuilder il, out BlobBuilder fieldData);
            var pe = new ManagedPEBuilder(Header(is32Bit), new MetadataRootBuilder(metadata), il, fieldData);
            return Write(dir, fileName, pe);
        }

        public static string Native(string dir, string fileName, bool is32Bit, params string[] exports) =>
            Write(dir, fileName, new NativePEBuilder(Header(is32Bit), exports));

        public static PEHeaderBuilder Header(bool is32Bit, Characteristics characteristics = Characteristics.Dll | Characteristics.ExecutableImage, Machine? machine = null) =>
            new PEHeaderBuilder(machine ?? (is32Bit ? Machine.I386 : Machine.Amd64), imageCharacteristics: characteristics);

        public static string Write(string dir, string fileName, PEBuilder pe)
        {
            var blob = new BlobBuilder();
            pe.Serialize(blob);
            string path = Path.Combine(dir, fileName);
            File.WriteAllBytes(path, blob.ToArray());
            return path;
        }

        /// <summary>One section holding an export directory that names the given functions.</summary>
        public class NativePEBuilder : PEBuilder
        {
            private readonly string[] exports;
            private DirectoryEntry exportTable;

            public NativePEBuilder(PEHeaderBuilder header, string[] exports) : base(header, null)
            {
                this.exports = exports;
            }

            protected override System.Collections.Immutable.ImmutableArray<Section> CreateSections() =>
                System.Collections.Immutable.ImmutableArray.Create(new Section(".edata", SectionCharacteristics.ContainsInitializedData | SectionCharacteristics.MemRead));

            protected override BlobBuilder SerializeSection(string name, SectionLocation location)
            {
                int rva = location.RelativeVirtualAddress, count = exports.Length;
                int functions = rva + 40, names = functions + 4 * count, ordinals = names + 4 * count, strings = ordinals + 2 * count;
                var text = new List<byte>();
                var nameRvas = new List<int>();
                foreach (string export in new[] { "plugin.dll" }.Concat(exports))
                {
                    nameRvas.Add(strings + text.Count);
                    text.AddRange(Encoding.ASCII.GetBytes(export + "\0"));
                }
                var blob = new BlobBuilder();
                blob.WriteInt32(0); blob.WriteInt32(0); blob.WriteInt32(0);
                blob.WriteInt32(nameRvas[0]); blob.WriteInt32(1); blob.WriteInt32(count); blob.WriteInt32(count);
                blob.WriteInt32(functions); blob.WriteInt32(names); blob.WriteInt32(ordinals);
                for (int i = 0; i < count; i++) blob.WriteInt32(rva);
                for (int i = 0; i < count; i++) blob.WriteInt32(nameRvas[i + 1]);
                for (int i = 0; i < count; i++) blob.WriteUInt16((ushort)i);
                blob.WriteBytes(text.ToArray());
                exportTable = new DirectoryEntry(rva, blob.Count);
                return blob;
            }

            protected override PEDirectoriesBuilder GetDirectories() => new PEDirectoriesBuilder { ExportTable = exportTable };
        }
    }
}
