/*
 * Classifies a file as ELF, Mach-O, WebAssembly or PE by reading its first four bytes, and returns
 * Unknown when nothing matches.
 */
using System.IO;
using System.Linq;
using NiceIO;

namespace Pram {
    public static class ExecutableFileTypeDetection {
        public static ExecutableFileType ReadExecutableFileType(this NPath file) {
            // Open the file and read it's magic bytes
            using var reader = new BinaryReader(new FileStream(file.ToString(), FileMode.Open, FileAccess.Read));
            // A file shorter than four bytes returns a shorter array, so the four-byte checks
            // cannot match.
            var magic = reader.ReadBytes(4);

            // source(ELF): https://refspecs.linuxbase.org/elf/gabi4+/ch4.eheader.html
            if (magic.SequenceEqual(new byte[] { 0x7F, 0x45, 0x4C, 0x46 }))
                return ExecutableFileType.ELF;

            // source(MACH-O): https://en.wikipedia.org/wiki/Mach-O
            if (magic.SequenceEqual(new byte[] { 0xce, 0xfa, 0xed, 0xfe }) || magic.SequenceEqual(new byte[] { 0xcf, 0xfa, 0xed, 0xfe }) || magic.SequenceEqual(new byte[] { 0xca, 0xfe, 0xba, 0xbe }))
                return ExecutableFileType.MachO;

            // source(WASM): https://webassembly.github.io/spec/js-api/index.html#dom-webassembly-compile-bytes
            if (magic.SequenceEqual(new byte[] { 0x00, 0x61, 0x73, 0x6D }))
                return ExecutableFileType.WASM;

            // source(PE): https://en.wikipedia.org/wiki/Portable_Executable#File_headers
            if (magic.Take(2).SequenceEqual(new byte[] { 0x4D, 0x5A }))
                return ExecutableFileType.PE;
            
            return ExecutableFileType.Unknown;
        }
    }
}
