/*
 * Tests run the tool's Main by reflection against archives they build themselves, each inside a
 * fresh temporary folder that the constructor makes current and Dispose removes. WriteArchive
 * packs entries into a block (a 16-byte header, a 16-byte record per entry, NUL-terminated names,
 * then the data), compresses it with zlib and places it after a 0x800-byte header. The tests then
 * extract ("e") or replace ("r") and check the files left on disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Ionic.Zlib;
using Xunit;

namespace psp_wpx_tool.Tests
{
    // Each test runs Program.Main as a user does, in a fresh working folder of its own.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The current directory is process-wide, so it is saved here and restored in Dispose
        /// before the temporary folder is deleted.
        /// </summary>
        private readonly string oldFolder = Directory.GetCurrentDirectory();
        private readonly string workFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProgramTests()
        {
            Directory.CreateDirectory(workFolder);
            Directory.SetCurrentDirectory(workFolder);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(oldFolder);
            Directory.Delete(workFolder, true);
        }

        private static void Run(params string[] args)
        {
            // Main is non-public, so it is found by reflection; any exception it throws reaches
            // the test wrapped in a TargetInvocationException.
            MethodInfo main = Assembly.Load("psp_wpx_tool").GetType("psp_wpx_tool.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            main.Invoke(null, new object[] { args });
        }

        // Writes an archive: a 0x800-byte header, then the zlib data of the unpacked block.
        private static void WriteArchive(string path, params (string name, byte[] data)[] entries)
        {
            MemoryStream block = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(block);
            byte[] names = entries.SelectMany(e => Encoding.ASCII.GetBytes(e.name + "\0")).ToArray();
            // Names follow the 16-byte block header and one 16-byte record per entry. For three
            // entries that gives 16 + 48 = 64.
            int nameOffset = 16 + 16 * entries.Length;
            // Rounds the end of the names up to a multiple of 16. For the three-entry archive the
            // names take 6 + 8 + 6 = 20 bytes, so (64 + 20 + 15) / 16 * 16 = 96.
            int dataStart = (nameOffset + names.Length + 15) / 16 * 16;
            int fileOffset = dataStart;
            bw.Write(Encoding.ASCII.GetBytes("WPX\0"));
            bw.Write(0);
            // The unpacked block size: 96 plus 3 + 9 + 5 data bytes gives 113 for the three-entry
            // archive.
            bw.Write(dataStart + entries.Sum(e => e.data.Length));
            bw.Write(entries.Length);
            foreach ((string name, byte[] data) in entries)
            {
                // Each record holds name offset, data offset, size and a zero.
                bw.Write(nameOffset);
                bw.Write(fileOffset);
                bw.Write(data.Length);
                bw.Write(0);
                // ASCII gives one byte per character, so the name length plus its NUL is the byte
                // count.
                nameOffset += name.Length + 1;
                fileOffset += data.Length;
            }
            bw.Write(names);
            // Zero padding from the end of the names up to dataStart: 84 to 96, so 12 bytes.
            bw.Write(new byte[dataStart - block.Position]);
            foreach ((string name, byte[] data) in entries)
            {
                bw.Write(data);
            }
            byte[] packed = ZlibStream.CompressBuffer(block.ToArray());
            byte[] header = new byte[0x800];
            Encoding.ASCII.GetBytes("WPXk").CopyTo(header, 0);
            // The packed length goes at offset 8 and the unpacked length at 0x0C.
            BitConverter.GetBytes(packed.Length).CopyTo(header, 8);
            BitConverter.GetBytes((int)block.Length).CopyTo(header, 0x0C);
            File.WriteAllBytes(path, header.Concat(packed).ToArray());
        }

        private static readonly byte[] aData = { 1, 2, 3 };
        private static readonly byte[] subData = Encoding.ASCII.GetBytes("some text");
        private static readonly byte[] cData = { 9, 8, 7, 6, 5 };

        private static void WriteThreeEntryArchive(string path)
        {
            WriteArchive(path, ("a.bin", aData), ("sub.txt", subData), ("c.dat", cData));
        }

        [Fact]
        public void ExtractWritesEachEntryIntoFolderBesideArchive()
        {
            WriteThreeEntryArchive("data.rpx");

            Run("e", "data.rpx");

            Assert.Equal(aData, File.ReadAllBytes("data_rpx/a.bin"));
            Assert.Equal(subData, File.ReadAllBytes("data_rpx/sub.txt"));
            Assert.Equal(cData, File.ReadAllBytes("data_rpx/c.dat"));
        }

        [Fact]
        public void ExtractFolderTakesArchivesInSubfoldersAndSkipsOtherFiles()
        {
            Directory.CreateDirectory("sub");
            WriteArchive("one.rpx", ("x.bin", aData));
            WriteArchive("sub/two.rpx", ("y.bin", cData));
            // A file that is not an archive; no output folder may appear for it.
            File.WriteAllText("notes.txt", "no archive");

            Run("e", ".");

            Assert.Equal(aData, File.ReadAllBytes("one_rpx/x.bin"));
            Assert.Equal(cData, File.ReadAllBytes("sub/two_rpx/y.bin"));
            Assert.False(Directory.Exists("notes_txt"));
        }

        [Fact]
        public void ReplaceMatchesNameIgnoringCaseAndRebuildsArchive()
        {
            WriteThreeEntryArchive("data.rpx");
            byte[] newData = Enumerable.Range(0, 40).Select(i => (byte)i).ToArray();
            // An upper-case name against the lower-case entry tests case-insensitive matching; 40
            // bytes instead of 3 forces every later data offset to move.
            File.WriteAllBytes("A.BIN", newData);

            Run("r", "data.rpx", "A.BIN");

            byte[] archive = File.ReadAllBytes("data.rpx");
            // Requires replace to leave rebuilt.bin equal to the new unpacked block.
            Assert.Equal(File.ReadAllBytes("rebuilt.bin"), ZlibStream.UncompressBuffer(archive.Skip(0x800).ToArray()));
            Run("e", "data.rpx");
            Assert.Equal(newData, File.ReadAllBytes("data_rpx/a.bin"));
            Assert.Equal(subData, File.ReadAllBytes("data_rpx/sub.txt"));
            Assert.Equal(cData, File.ReadAllBytes("data_rpx/c.dat"));
        }

        [Fact]
        public void ReplaceWithMissingFileLeavesArchiveAsItWas()
        {
            WriteThreeEntryArchive("data.rpx");
            byte[] before = File.ReadAllBytes("data.rpx");

            // No a.bin exists in the working folder, so the replacement file is missing.
            Run("r", "data.rpx", "a.bin");

            Assert.Equal(before, File.ReadAllBytes("data.rpx"));
        }

        [Fact]
        public void ExtractWritesNameOutsideFolderAsUnknown()
        {
            // The name climbs out of the extract folder with "..".
            WriteArchive("data.rpx", ("../x.bin", aData));

            Run("e", "data.rpx");

            Assert.Equal(aData, File.ReadAllBytes("data_rpx/unknown_0"));
            // Lists every file under the working folder in ordinal order, proving that nothing
            // landed outside data_rpx.
            Assert.Equal(new[] { "data.rpx", "data_rpx/unknown_0" },
                Directory.GetFiles(".", "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(".", f)).OrderBy(f => f, StringComparer.Ordinal));
        }
    }
}
