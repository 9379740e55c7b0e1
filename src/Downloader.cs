/*
 * Downloads a file into a directory in resumable ranged chunks, then checks its SHA-1 and renames
 * it into place. DownloadAsync holds an exclusive lock file, reuses a matching finished file or
 * resumes a `.download` file whose `.json` marker matches the expected identity, and loops over
 * ReadSegment calls. Each call fetches one byte range and writes it at its offset in the shared
 * output stream. Network failures and expired tickets trigger a fresh ticket and a retry from the
 * bytes already on disk.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace QuickInstall {
    public static class Downloader {
        /// <summary>
        /// Upper bound of one ranged request: 64 MiB, so a file of 100 MiB needs two requests.
        /// </summary>
        public const long ChunkSize = 64L * 1024L * 1024L;

        /// <summary>
        /// Fetches the inclusive range offset..end and writes it at offset in output. Any response
        /// other than a 206 whose Content-Range and length match exactly is rejected, so misplaced
        /// bytes never reach the file.
        /// </summary>
        public static async Task ReadSegment(HttpClient client, string url, Stream output, long offset, long end, long fullLength, CancellationToken cancel, TransferStatus status) {
            using (var request = new HttpRequestMessage(HttpMethod.Get, url)) {
                request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(offset, end);
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
                    // The timer is re-armed before every read, so a connection is dropped after 45
                    // seconds without progress rather than after 45 seconds in total.
                    linked.CancelAfter(TimeSpan.FromSeconds(45));
                    using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false)) {
                        // Access errors are treated as an expired download link, which the caller
                        // answers by fetching a new ticket.
                        if (response.StatusCode == HttpStatusCode.Forbidden || response.StatusCode == HttpStatusCode.Unauthorized) throw new TicketExpiredException();
                        if (response.StatusCode != HttpStatusCode.PartialContent) throw new InvalidDataException("服务器未正确响应断点请求，已停止以避免下载数据错位。");
                        var range = response.Content.Headers.ContentRange;
                        if (range == null || range.Unit != "bytes" || range.From != offset || range.To != end || range.Length != fullLength) throw new InvalidDataException("服务器返回的数据范围不正确，已停止下载。");
                        if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != end - offset + 1) throw new InvalidDataException("服务器返回的数据长度不正确。");
                        using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) {
                            byte[] buffer = new byte[1024 * 1024];
                            long remain = end - offset + 1;
                            // The stream is positioned explicitly because a retry may resume at a
                            // different offset than where the last write stopped.
                            output.Position = offset;
                            while (remain > 0) {
                                cancel.ThrowIfCancellationRequested();
                                linked.CancelAfter(TimeSpan.FromSeconds(45));
                                int read = await input.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, remain), linked.Token).ConfigureAwait(false);
                                // A stream ending before the range is complete becomes an
                                // IOException, which the caller retries from output.Length.
                                if (read <= 0) throw new IOException("连接提前结束，正在准备断点续传。");
                                await output.WriteAsync(buffer, 0, read, cancel).ConfigureAwait(false);
                                remain -= read;
                                status.Report(output.Position, fullLength);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Signals an authorization failure to the retry loop without exposing a public type.
        /// </summary>
        private sealed class TicketExpiredException : Exception {}

        /// <summary>
        /// Returns the full path of the verified file, either one that already existed or a newly
        /// downloaded one.
        /// </summary>
        public static async Task<string> DownloadAsync(InstallConfig config, string directory, ITicketSource tickets, CancellationToken cancel, TransferStatus status) {
            EngineConfig.Validate(config);
            directory = Path.GetFullPath(directory);
            if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("请选择存在的下载目录。");
            var target = Path.Combine(directory, config.FileName);
            var partial = target + ".download";
            var marker = partial + ".json";
            var lockPath = partial + ".lock";
            // Identity of the download, written to the marker and compared byte for byte to decide
            // whether a leftover `.download` file may be resumed.
            var source = config.FileId + "\n" + config.Size + "\n" + config.Sha1.ToUpperInvariant();
            FileStream lockFile;
            // FileShare.None makes a second download into the same directory fail here.
            try { lockFile = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { throw new IOException("此目录已有一个下载任务。请使用原窗口或选择其他目录。"); }
            try {
                // An existing target is never overwritten; it is either accepted after hashing or
                // rejected.
                if (File.Exists(target)) {
                    if (new FileInfo(target).Length != config.Size) throw new IOException("目录中已有同名 ISO，但文件大小不同。请更换目录，已有文件不会覆盖。");
                    status.Stage = "正在校验已有镜像";
                    var hash = await Task.Run(() => PackageIO.HashFile(target, cancel, status), cancel).ConfigureAwait(false);
                    if (!string.Equals(hash, config.Sha1, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("已有 ISO 校验未通过。请更换目录，已有文件不会覆盖。");
                    return target;
                }
                long existing = 0;
                if (File.Exists(partial)) {
                    // The 4096-byte cap bounds what is read from a marker before comparing it.
                    if (!File.Exists(marker) || new FileInfo(marker).Length > 4096 || File.ReadAllText(marker, Encoding.UTF8) != source) throw new IOException("发现无法确认来源的下载临时文件，请更换目录或移走同名 .download 文件。");
                    existing = new FileInfo(partial).Length;
                    if (existing > config.Size) throw new InvalidDataException("下载临时文件长度异常，请更换目录。");
                }
                // Requires the remaining bytes plus a 16 MiB margin: size 5 GiB with 2 GiB present
                // needs 3 GiB + 16 MiB.
                PackageIO.CheckSpace(directory, Math.Max(0L, config.Size - existing) + 16L * 1024L * 1024L, config.Size);
                cancel.ThrowIfCancellationRequested();
                if (!File.Exists(partial)) {
                    // An empty partial file is created first, then its marker, so later runs
                    // recognise it as resumable.
                    using (new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
                    File.WriteAllText(marker, source, new UTF8Encoding(false));
                }
                using (var handler = new HttpClientHandler()) { handler.AllowAutoRedirect = true; handler.AutomaticDecompression = DecompressionMethods.None; using (var client = new HttpClient(handler)) using (var output = new FileStream(partial, FileMode.Open, FileAccess.Write, FileShare.Read, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan)) {
                    // The overall timeout is disabled because ReadSegment applies its own per-read
                    // inactivity timeout.
                    client.Timeout = Timeout.InfiniteTimeSpan;
                    client.DefaultRequestHeaders.UserAgent.ParseAdd("QuickInstall/1.0");
                    DownloadTicket ticket = null;
                    int retries = 0;
                    status.Report(existing, config.Size);
                    while (existing < config.Size) {
                        cancel.ThrowIfCancellationRequested();
                        int wait = 0;
                        try {
                            // A ticket expiring within two minutes is replaced before use.
                            if (ticket == null || ticket.Expires < DateTimeOffset.UtcNow.AddMinutes(2)) {
                                status.Stage = "正在连接下载服务";
                                ticket = await tickets.GetAsync(cancel).ConfigureAwait(false);
                                if (ticket.Size != config.Size || !string.Equals(ticket.Sha1, config.Sha1, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("下载版本校验失败。");
                            }
                            status.Stage = existing == 0 ? "正在下载镜像" : "正在下载镜像 · 支持断点续传";
                            // With size 100 MiB: existing 0 gives end 64 MiB − 1, then existing 64
                            // MiB gives end 100 MiB − 1.
                            long end = Math.Min(config.Size - 1, existing + ChunkSize - 1);
                            await ReadSegment(client, ticket.Url, output, existing, end, config.Size, cancel, status).ConfigureAwait(false);
                            existing = output.Position;
                            retries = 0;
                        } catch (Exception exception) {
                            // A user cancellation propagates instead of being treated as a network
                            // failure to retry.
                            cancel.ThrowIfCancellationRequested();
                            // Only connection, I/O, timeout and ticket failures are retried; other
                            // errors, such as validation failures, propagate.
                            if (!(exception is HttpRequestException || exception is IOException || exception is OperationCanceledException || exception is TicketExpiredException) || exception is InvalidDataException) throw;
                            // Resumes from what was actually written, including part of a failed
                            // segment.
                            existing = output.Length;
                            ticket = null;
                            retries++;
                            // Six failures in a row give up; the counter resets after each
                            // successful segment, and the partial file is kept.
                            if (retries > 5) throw new IOException("下载连接失败，已保留进度。检查网络后再次点击安装即可续传。", exception);
                            status.Stage = "网络连接中断，正在重试（" + retries + "/5）";
                            // Backoff grows 1 s, 2 s, … and is capped at 5 s.
                            wait = Math.Min(5000, retries * 1000);
                        }
                        if (wait > 0) await Task.Delay(wait, cancel).ConfigureAwait(false);
                    }
                    // Flushes to disk before the file is hashed and renamed.
                    output.Flush(true);
                } }
                cancel.ThrowIfCancellationRequested();
                status.Stage = "下载完成，正在校验完整性";
                var finalHash = await Task.Run(() => PackageIO.HashFile(partial, cancel, status), cancel).ConfigureAwait(false);
                if (!string.Equals(finalHash, config.Sha1, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("镜像完整性校验未通过，已停止安装。请将 .download 文件移走后重新下载。");
                cancel.ThrowIfCancellationRequested();
                // The marker is removed only after the rename, so an interrupted move leaves a
                // resumable pair behind.
                File.Move(partial, target);
                File.Delete(marker);
                return target;
            } finally { lockFile.Dispose(); try { File.Delete(lockPath); } catch {} }
        }
    }
}
