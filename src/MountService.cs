using System;
using System.Diagnostics;
using System.IO;

namespace QuickInstall
{
    public static class MountService
    {
        /// <summary>
        /// Attaches the image through Windows PowerShell and returns the volume root it prints,
        /// such as E:\. An image that is already attached is reused.
        /// </summary>
        public static string Mount(string iso)
        {
            // Single quotes make a literal PowerShell string; a quote inside is doubled.
            string path = "'" + Path.GetFullPath(iso).Replace("'", "''") + "'";
            string script = "$ErrorActionPreference='Stop';$image=Get-DiskImage -ImagePath " + path + ";if(-not $image.Attached){$image=Mount-DiskImage -ImagePath " + path + " -PassThru};$volume=$image|Get-Volume;'{0}:\\' -f $volume.DriveLetter";
            ProcessStartInfo start = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + script + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            string output, error;
            try {
                using (Process process = Process.Start(start)) {
                    // Standard error is read on another thread, so neither pipe can fill up and
                    // stall the other.
                    var errors = process.StandardError.ReadToEndAsync();
                    output = process.StandardOutput.ReadToEnd();
                    error = errors.Result;
                    process.WaitForExit();
                    if (process.ExitCode != 0) output = "";
                }
            } catch (System.ComponentModel.Win32Exception ex) { throw new IOException("无法启动 PowerShell 挂载镜像：" + ex.Message, ex); }
            string[] lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            string root = lines.Length == 0 ? "" : lines[lines.Length - 1].Trim();
            if (root.Length == 0 || !Directory.Exists(root)) throw new IOException("挂载镜像失败。" + error.Trim());
            return root;
        }

        /// <summary>
        /// How to open the installer on the mounted volume: an empty entry means setup.exe at its
        /// root.
        /// </summary>
        public static ProcessStartInfo Plan(string root, string entry)
        {
            string relative = PackageIO.ValidateEntry(String.IsNullOrEmpty(entry) ? "setup.exe" : entry);
            string installer = Path.Combine(root, relative.Replace('\\', Path.DirectorySeparatorChar));
            if (!File.Exists(installer)) throw new FileNotFoundException("镜像中未找到安装程序 " + relative + "。", installer);
            return new ProcessStartInfo(installer) { WorkingDirectory = Path.GetDirectoryName(installer), UseShellExecute = true };
        }
    }
}
