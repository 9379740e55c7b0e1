/*
 * Supports an installer that fetches a disk image: it checks a download configuration, tracks
 * progress shared between threads, checks the target disk's space and file system, reads streams
 * in full, checks a relative installer path and computes a file's SHA-1. Validate calls
 * ValidateEntry for the optional entry path, and HashFile reports its progress through a
 * TransferStatus while a reader polls Done and Total.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QuickInstall
{
    public sealed class InstallConfig
    {
        public string VersionId { get; set; }
        public string Expiration { get; set; }
        public string ApiBase { get; set; }
        public string ShareId { get; set; }
        public string SharePassword { get; set; }
        public string SharePage { get; set; }
        public string FileId { get; set; }
        public string RevisionId { get; set; }
        public string FileName { get; set; }
        public string Sha1 { get; set; }
        public long Size { get; set; }
        public string Entry { get; set; }
    }

    public static class EngineConfig
    {
        /// <summary>
        /// Throws on a null config, a non-positive size, an empty FileId or FileName, a name with
        /// directory parts, a name without an .iso ending, or a Sha1 that is not 40 characters; for
        /// example "sub\a.iso" fails because Path.GetFileName returns "a.iso".
        /// </summary>
        public static void Validate(InstallConfig c)
        {
            if (c == null || c.Size <= 0 || String.IsNullOrEmpty(c.FileId) || String.IsNullOrEmpty(c.FileName) ||
                c.FileName != Path.GetFileName(c.FileName) || c.FileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                !c.FileName.EndsWith(".iso", StringComparison.OrdinalIgnoreCase) || c.Sha1 == null || c.Sha1.Length != 40)
                throw new InvalidDataException("下载配置无效。");
            // Uri.IsHexDigit accepts both upper and lower case, so either case passes here.
            foreach (char ch in c.Sha1) if (!Uri.IsHexDigit(ch)) throw new InvalidDataException("镜像校验信息无效。");
            // Entry is optional; the normalized path ValidateEntry returns is not kept here, so
            // only its checks apply.
            if (!String.IsNullOrEmpty(c.Entry)) PackageIO.ValidateEntry(c.Entry);
        }
    }

    /// <summary>
    /// Done and Total use Interlocked reads so a 64-bit value is never read half-written, even in a
    /// 32-bit process. Report stores the two values one after the other, so a reader may briefly
    /// pair a new Done with an old Total.
    /// </summary>
    public sealed class TransferStatus
    {
        private long done;
        private long total;
        
        public volatile string Stage = "准备就绪";

        public long Done { get { return Interlocked.Read(ref done); } }
        public long Total { get { return Interlocked.Read(ref total); } }
        public void Report(long value, long length) {
            Interlocked.Exchange(ref done, value);
            Interlocked.Exchange(ref total, length);
        }
    }

    public sealed class DownloadTicket
    {
        public string Url;
        public long Size;
        public string Sha1;
        public DateTimeOffset Expires;
    }

    public static class PackageIO
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetDiskFreeSpaceEx(string directory, out ulong available, out ulong total, out ulong free);

        /// <summary>
        /// remaining is the number of bytes still to be written, and fileSize is the whole image
        /// size used for the FAT32 limit of 4 GiB minus one byte, so 4294967296 bytes or more is
        /// refused.
        /// </summary>
        public static void CheckSpace(string directory, long remaining, long fileSize)
        {
            try {
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(directory)));
                if (drive.IsReady && drive.DriveFormat.Equals("FAT32", StringComparison.OrdinalIgnoreCase) && fileSize >= 4294967296L)
                    throw new IOException("此磁盘为 FAT32，无法保存镜像。请选择 NTFS 或 exFAT 磁盘。");
            } catch (ArgumentException) { }

            ulong available, ignoredTotal, ignoredFree;
            if (!GetDiskFreeSpaceEx(directory, out available, out ignoredTotal, out ignoredFree))
                throw new IOException("无法检查下载目录的剩余空间。");
                
            // A negative remaining is clamped to zero, because casting it straight to ulong would
            // give a huge number and always fail.
            if (available < (ulong)Math.Max(0L, remaining))
                throw new IOException("下载空间不足，需要额外约 " + IsoShell.UI.Size(remaining) + "。请更换磁盘。");
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked for, so this loops until count bytes
        /// arrive; a return of zero or less before that means the stream ended early.
        /// </summary>
        public static void ReadExactly(Stream s, byte[] b, int offset, int count)
        {
            while (count > 0) {
                int n = s.Read(b, offset, count);
                if (n <= 0) throw new EndOfStreamException();
                offset += n; count -= n;
            }
        }

        /// <summary>
        /// Accepts only a relative path ending in .exe. A colon is refused, which blocks
        /// drive-relative forms such as "C:x.exe". Each segment is checked after '/' becomes '\',
        /// so "bin/setup.exe" returns "bin\setup.exe", while "a//b.exe" (empty segment) and
        /// "../x.exe" throw.
        /// </summary>
        public static string ValidateEntry(string entry)
        {
            if (String.IsNullOrWhiteSpace(entry) || Path.IsPathRooted(entry) || entry.IndexOf(':') >= 0 || !entry.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("安装程序路径无效。");
            foreach (string part in entry.Replace('/', '\\').Split('\\'))
                if (part == ".." || part == "." || part.Length == 0 || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    throw new InvalidDataException("安装程序路径无效。");
            return entry.Replace('/', '\\');
        }

        /// <summary>
        /// Reads the file in 1 MiB blocks and checks for cancellation once per block. The result is
        /// 40 uppercase hex characters, because BitConverter prints uppercase and the dashes are
        /// removed.
        /// </summary>
        public static string HashFile(string path, CancellationToken cancel, TransferStatus status)
        {
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan))
            using (System.Security.Cryptography.SHA1 sha = System.Security.Cryptography.SHA1.Create()) {
                byte[] buffer = new byte[1024 * 1024];
                long done = 0;
                status.Report(0, input.Length);
                int count;
                while ((count = input.Read(buffer, 0, buffer.Length)) > 0) {
                    cancel.ThrowIfCancellationRequested();
                    sha.TransformBlock(buffer, 0, count, buffer, 0);
                    done += count;
                    status.Report(done, input.Length);
                }
                cancel.ThrowIfCancellationRequested();
                // The empty final block finishes the hash; sha.Hash is not available until this
                // call.
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "");
            }
        }
    }
}
