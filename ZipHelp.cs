/*
 * Compresses one file into a single-entry zip archive, and extracts a zip archive into a folder.
 * Both use SharpZipLib streams and copy through a buffer of the caller's chosen size, and the two
 * methods share no state.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
namespace AU
{
    class ZipHelp
    {
        /// <summary>
        /// 将文件压缩
        /// </summary>
        /// <param name="SrcFile">源文件的路径</param>
        /// <param name="DstFile">压缩文件路径</param>
        /// <param name="BufferSize">缓冲区大小</param>
        public static void Zip(string SrcFile, string DstFile, int BufferSize)
        {
            FileStream SrcStream = new FileStream(SrcFile, FileMode.Open, FileAccess.Read);
            FileStream DstStream = new FileStream(DstFile, FileMode.Create, FileAccess.Write);
            // The entry is named with the source's file name only, so the archive stores no folder
            // path.
            ZipOutputStream ZipStream = new ZipOutputStream(DstStream);
            //块大小
            byte[] Buffer = new byte[BufferSize];
            //创建ZipEntry
            ZipEntry Entry = new ZipEntry(Path.GetFileName(SrcFile));
            //把ZipEntry放入压缩文件流
            ZipStream.PutNextEntry(Entry);
            int TempSize;
            // Copies until Read returns 0. A BufferSize of 0 ends the loop at once and writes an
            // empty entry; a negative size throws when the buffer is allocated.
            do
            {
                TempSize = SrcStream.Read(Buffer, 0, Buffer.Length);
                ZipStream.Write(Buffer, 0, TempSize);
            } while (TempSize > 0);
            // Closing the zip stream writes the archive's central directory, and this happens
            // before the destination file is closed.
            ZipStream.Close();
            DstStream.Close();
            SrcStream.Close();
        }

        /// <summary>
        /// 将zip文件解压缩
        /// </summary>
        /// <param name="SrcFile">源文件的路径</param>
        /// <param name="DstDirectory">解压缩文件存放目录</param>
        /// <param name="BufferSize">缓冲区大小</param>
        public static void UnZip(string SrcFile, string DstDirectory, int BufferSize)
        {
            using (FileStream SrcStream = new FileStream(SrcFile, FileMode.Open, FileAccess.Read))
            using (ZipInputStream ZipStream = new ZipInputStream(SrcStream))
            {
                ZipEntry Entry;
                // BasePath ends in a separator, so a sibling folder such as out2 does not match a
                // base of out.
                string BasePath = Path.GetFullPath(DstDirectory + "\\");
                while ((Entry = ZipStream.GetNextEntry()) != null)
                {
                    string TargetPath = Path.GetFullPath(DstDirectory + "\\" + Entry.Name);
                    // An entry whose resolved path falls outside the destination, e.g. ..\x.txt,
                    // is skipped without any error.
                    if (!TargetPath.StartsWith(BasePath, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // Parent folders are created for every kept entry, directory entries included,
                    // before the directory check.
                    Directory.CreateDirectory(Path.GetDirectoryName(TargetPath));
                    if (Entry.IsDirectory)
                    {
                        continue;
                    }
                    // FileMode.Create overwrites any existing file at the target path.
                    using (FileStream DstStream = new FileStream(TargetPath, FileMode.Create, FileAccess.Write))
                    {
                        byte[] Buffer = new byte[BufferSize];
                        int TempSize;
                        do
                        {
                            // ZipStream.Read returns only the current entry's bytes and returns 0
                            // at the entry's end, so each file receives exactly one entry's data.
                            TempSize = ZipStream.Read(Buffer, 0, Buffer.Length);
                            DstStream.Write(Buffer, 0, TempSize);
                        } while (TempSize > 0);
                    }
                }
            }
        }
    }
}
