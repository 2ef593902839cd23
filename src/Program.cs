/*
 * Unpacks or patches zlib-compressed archives that have a 0x800-byte outer header and, once
 * inflated, hold a table of 16-byte entries plus null-terminated names. Main inflates each archive
 * into memory and GetFileEntries parses the table from that buffer. Then ExtractFiles writes every
 * entry to a folder beside the archive, or InsertFiles lays the entries out again with one
 * replaced by a file of the same name. The rebuilt buffer is recompressed behind the original
 * outer header and swapped in for the archive. All these steps share one inflated stream, so each
 * seeks to absolute offsets rather than relying on its current position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Ionic.Zlib;

namespace psp_wpx_tool
{
    internal class Program
    {
        /// <summary>
        /// One 16-byte record of the inflated entry table; its offsets are absolute positions in
        /// the inflated buffer.
        /// </summary>
        private class FileEntry
        {
            public uint nameOffset;
            public uint fileOffset;
            public uint fileSize;
            /// <summary>
            /// Read and written back unchanged by InsertFiles.
            /// </summary>
            public uint unk;
            /// <summary>
            /// Not part of the record; filled by the second pass of GetFileEntries from nameOffset.
            /// </summary>
            public string filename;
        }

        /// <summary>
        /// Parses the inflated header: a 4-byte signature, two size words, the entry count at
        /// offset 12, then count records from offset 16. All records are read before any name,
        /// because fetching a name seeks away from the sequential record reads. entryListSize ends
        /// as 16 + 16 × count, for example 64 for three entries. A name runs to the first zero
        /// byte; without one, ReadByte throws at end of stream.
        /// </summary>
        private static List<FileEntry> GetFileEntries(BinaryReader br, out uint entryListSize)
        {
            List<FileEntry> fileEntries = new List<FileEntry>();
            // Needed because Main leaves the stream at its end after inflating into it.
            br.BaseStream.Seek(0, SeekOrigin.Begin);
            string sig = Encoding.ASCII.GetString(br.ReadBytes(4));

            int packedSize = br.ReadInt32();
            int unpackedSize = br.ReadInt32();
            int totalDirEntries = br.ReadInt32();
            for (int i = 0; i < totalDirEntries; i++)
            {
                FileEntry fe = new FileEntry();
                fe.nameOffset = br.ReadUInt32();
                fe.fileOffset = br.ReadUInt32();
                fe.fileSize = br.ReadUInt32();
                fe.unk = br.ReadUInt32();
                fileEntries.Add(fe);
            }

            entryListSize = (uint)br.BaseStream.Position;
            //read filenames
            for (int i = 0; i < totalDirEntries; i++)
            {
                br.BaseStream.Seek(fileEntries[i].nameOffset, SeekOrigin.Begin);
                List<byte> fileNameBytes = new List<byte>();
                byte currentByte = br.ReadByte();
                while (currentByte != 0)
                {
                    fileNameBytes.Add(currentByte);
                    currentByte = br.ReadByte();
                }
                fileEntries[i].filename = Encoding.ASCII.GetString(fileNameBytes.ToArray());
            }
            return fileEntries;
        }

        /// <summary>
        /// Writes each entry's bytes under its name. An entry that fails, for example a name
        /// escaping the folder or naming a subfolder that does not exist, is retried as unknown_N,
        /// numbered in order of failure.
        /// </summary>
        private static void ExtractFiles(BinaryReader br, List<FileEntry> fileEntries, string filename)
        {
            // Every dot of the archive's file name is replaced, so "data.rpx" unpacks into
            // "data_rpx" beside the archive.
            string fileOutFolder = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileName(filename).Replace(".", "_"));
            if (!Directory.Exists(fileOutFolder)) { Directory.CreateDirectory(fileOutFolder); }
            int unknownCount = 0;
            //go through each entry
            for (int i = 0; i < fileEntries.Count; i++)
            {
                try
                {
                    string outPath = GetOutputPath(fileOutFolder, fileEntries[i].filename);
                    br.BaseStream.Seek(fileEntries[i].fileOffset, SeekOrigin.Begin);
                    File.WriteAllBytes(outPath, br.ReadBytes((int)fileEntries[i].fileSize));
                } catch(Exception e)
                {
                    Console.WriteLine(e.Message);
                    Console.WriteLine("Trying to write file as unknown_" + unknownCount);
                    try
                    {
                        br.BaseStream.Seek(fileEntries[i].fileOffset, SeekOrigin.Begin);
                        // unknownCount++ runs while the path is built, so the number advances even
                        // if this retry fails.
                        File.WriteAllBytes(Path.Combine(fileOutFolder, "unknown_" + unknownCount++), br.ReadBytes((int)fileEntries[i].fileSize));
                    } catch (Exception)
                    {
                        Console.WriteLine("I give up.  Error trying to write out unknown file");
                    }
                }
            }
        }

        /// <summary>
        /// Resolves name against folder and throws unless the result lies inside it, ignoring case.
        /// basePath ends in a separator, so a sibling such as data_rpx2 does not pass as starting
        /// with data_rpx.
        /// </summary>
        private static string GetOutputPath(string folder, string name)
        {
            string basePath = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(folder, name));
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Entry name points outside the output folder: " + name);
            }
            return fullPath;
        }

        /// <summary>
        /// Rebuilds the inflated archive in memory. The bytes before the first entry's data are
        /// copied as they are, then entries are laid out again in table order with new offsets and
        /// sizes. Afterwards the size word and the table are patched. Every entry whose name equals
        /// the insert file's name, ignoring case, takes that file's contents.
        /// </summary>
        private static MemoryStream InsertFiles(BinaryReader br, List<FileEntry> fileEntries, string insertMe)
        {
            FileInfo insertFileInfo = new FileInfo(insertMe);
            if (!insertFileInfo.Exists)
            {
                Console.WriteLine("File does not exist!");
                // Main reads Length from this result, so that call throws, the archive is reported
                // by its catch and left unchanged.
                return null;
            }
            br.BaseStream.Seek(0, SeekOrigin.Begin);
            BinaryWriter bw = new BinaryWriter(new MemoryStream());
            bw.Write(br.ReadBytes((int)fileEntries[0].fileOffset));
            for (int i = 0; i < fileEntries.Count; i++)
            {
                br.BaseStream.Seek(fileEntries[i].fileOffset, SeekOrigin.Begin);
                // The old offset has just been used for the seek; it is now replaced by the
                // entry's place in the new layout.
                fileEntries[i].fileOffset = (uint)bw.BaseStream.Position;

                byte[] data = br.ReadBytes((int)fileEntries[i].fileSize);
                if (fileEntries[i].filename.ToUpper() == insertFileInfo.Name.ToUpper())
                {
                    data = File.ReadAllBytes(insertMe);
                }

                bw.Write(data);
                fileEntries[i].fileSize = (uint)data.Length;

                // No padding follows the last entry, so the buffer ends exactly where its data
                // ends.
                if ((i + 1) < fileEntries.Count)
                {
                    // Pads up to the next 16-byte boundary; for example, position 0x1234 gives 16
                    // - 4 = 12 zero bytes, so the next entry starts at 0x1240, and an aligned
                    // position gets none.
                    int pad = (16 - (int)(bw.BaseStream.Position % 16)) % 16;    //aligned to 16
                    for (int p = 0; p < pad; p++)
                    {
                        bw.Write((byte)0);
                    }
                }
            }
            UInt32 newFilesize = (uint)bw.BaseStream.Length;
            //write new sizes and offsets to header
            bw.BaseStream.Seek(8, SeekOrigin.Begin);
            // Offset 8 is the field GetFileEntries reads as unpackedSize; it receives the rebuilt
            // buffer's length.
            bw.Write(newFilesize);

            //move to directory entry point
            bw.BaseStream.Seek(16, SeekOrigin.Begin);
            // Rewrites every record in place from offset 16; nameOffset and unk stay valid because
            // the name area was copied verbatim.
            for (int i = 0; i < fileEntries.Count; i++)
            {
                bw.Write(fileEntries[i].nameOffset);
                bw.Write(fileEntries[i].fileOffset);
                bw.Write(fileEntries[i].fileSize);
                bw.Write(fileEntries[i].unk);
            }
            //back to start
            bw.BaseStream.Seek(0, SeekOrigin.Begin);
            MemoryStream rebuiltMs = new MemoryStream();
            bw.BaseStream.CopyTo(rebuiltMs);
            rebuiltMs.Seek(0, SeekOrigin.Begin);
            // Also writes the rebuilt, uncompressed buffer to rebuilt.bin in the working
            // directory, overwritten for each archive.
            File.WriteAllBytes("rebuilt.bin", rebuiltMs.ToArray());
            return rebuiltMs;
        }

        static void Main(string[] args)
        {
            //for each RPX, extract list of files
            //Stick files in folder with same name as rpx.
            //paths go in order, sizes and offsets adjust as you go
            //as its read in, if the file name is same as parameter, use the file instead and replace it
            string mode = args[0];
            // Any mode other than e expects the file to insert as the third argument.
            string rpxFile = args[1];
            string insertFile = "";
            if (mode != "e")
            {
                insertFile = args[2];
            }
            List<string> fileList = new List<string>();
            bool isFolder = Directory.Exists(rpxFile);

            if (mode == "e" && isFolder)
            {
                // ToList fixes the list before extraction adds output folders and files into the
                // same tree.
                fileList = Directory.GetFiles(rpxFile, "*", SearchOption.AllDirectories).ToList(); 
            } else
            {
                fileList.Add(rpxFile);
            }
            foreach (string filePath in fileList)
            {
                try
                {
                    using BinaryReader br = new BinaryReader(File.OpenRead(filePath));
                    string sig = Encoding.ASCII.GetString(br.ReadBytes(3));
                    byte sigNumber = br.ReadByte();     //should be k
                    int headerValue = br.ReadInt32();
                    // Outer header: packed size at offset 8 and unpacked size at 12, the same
                    // offsets patched when writing back.
                    int packedSize = br.ReadInt32();
                    int unpackedSize = br.ReadInt32();

                    br.BaseStream.Seek(0x800, SeekOrigin.Begin);    //file data starts at 0x800.  Read compressed data into stream
                    MemoryStream ms = new MemoryStream(br.ReadBytes(packedSize));
                    // A MemoryStream over a fixed array cannot grow, so inflated data longer than
                    // unpackedSize throws and the catch skips this archive.
                    MemoryStream unpackedMs = new MemoryStream(new byte[unpackedSize]);
                    using (ZlibStream zs = new ZlibStream(ms, CompressionMode.Decompress))   //decompress into seekable memory stream
                    {
                        zs.CopyTo(unpackedMs);
                    }
                    //pass it along to a binary reader
                    BinaryReader unpackedBr = new BinaryReader(unpackedMs);
                    uint entryListSize = 0;
                    //returns the list of file entries.  
                    //entryListSize is the offset where the entry list ends.
                    List<FileEntry> fileEntries = GetFileEntries(unpackedBr, out entryListSize);
                    if (mode == "e")
                    {
                        ExtractFiles(unpackedBr, fileEntries, filePath);
                        br.Close();
                    } else
                    {
                        MemoryStream updatedFile = InsertFiles(unpackedBr, fileEntries, insertFile);
                        //update header size, re-compress again
                        uint updatedUnpackSize = (uint)updatedFile.Length;
                        byte[] compressed = ZlibStream.CompressBuffer(updatedFile.ToArray());
                        // Written to a .new file first; the original is deleted and replaced only
                        // after the new file is complete and closed.
                        BinaryWriter bw = new BinaryWriter(File.Create(filePath + ".new"));

                        br.BaseStream.Seek(0, SeekOrigin.Begin);
                        // The outer header is copied as is, so only its two size words change.
                        bw.Write(br.ReadBytes(0x800));  //dump header info back in

                        bw.Write(compressed);

                        bw.BaseStream.Seek(8, SeekOrigin.Begin);
                        bw.Write((UInt32)compressed.Length);
                        bw.BaseStream.Seek(0x0C, SeekOrigin.Begin);
                        bw.Write(updatedUnpackSize);
                        bw.Close();
                        // br must be closed before File.Delete, since it still holds the archive
                        // open.
                        br.Close();
                        File.Delete(filePath);
                        File.Move(filePath + ".new", filePath);
                    }
                    unpackedBr.Close();
                } catch(Exception e)
                {
                    // A failure stops only the current archive; the loop goes on with the next.
                    Console.WriteLine(filePath + ": " + e.Message);
                }
            }
        }
    }
}
