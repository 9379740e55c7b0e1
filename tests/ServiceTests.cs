/*
 * Drives ServerApi, Downloader and MountService through real HTTP on loopback: login and version
 * listing, a full download that is mounted and launched, pausing and resuming from a partial file,
 * replacement of refused tickets, and reuse of a finished image. Each test builds images and
 * downloads folders under its own temporary root, which Dispose removes. Prepare logs in and
 * prepares the first listed version. The Tickets wrapper counts ticket requests and lets a test
 * spoil a ticket before the downloader uses it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using QuickInstall;
using QuickInstall.Stubs;
using Xunit;

// Each test runs the program's own classes against the stand-in service, started on a free
// loopback port and serving a folder of images made here.
public class ServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own root, service and
    /// client.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly string images, downloads;
    readonly DownloadService service;
    readonly ServerApi api;

    public ServiceTests()
    {
        images = Directory.CreateDirectory(Path.Combine(root, "images")).FullName;
        downloads = Directory.CreateDirectory(Path.Combine(root, "downloads")).FullName;
        // Binding to port 0 lets the system pick a free loopback port; the probe is stopped so the
        // service can bind that port.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        service = new DownloadService(port, "secret", images);
        api = new ServerApi("http://127.0.0.1:" + port);
    }

    public void Dispose() { api.Dispose(); service.Dispose(); Directory.Delete(root, true); }

    byte[] Image(string name, int size)
    {
        byte[] data = new byte[size];
        // Seeding with the size gives fixed contents for a given size; the returned bytes are what
        // the download is compared with.
        new Random(size).NextBytes(data);
        File.WriteAllBytes(Path.Combine(images, name), data);
        return data;
    }

    async Task<InstallConfig> Prepare()
    {
        await api.Login("secret", CancellationToken.None);
        // Validate confirms the prepared config passes the program's own checks before any
        // download starts.
        InstallConfig config = await api.Prepare((await api.Versions(CancellationToken.None))[0].Id, CancellationToken.None);
        EngineConfig.Validate(config);
        return config;
    }

    Task<string> Download(InstallConfig config, ITicketSource tickets, CancellationToken cancel = default(CancellationToken))
    {
        return Downloader.DownloadAsync(config, downloads, tickets, cancel, new TransferStatus());
    }

    // Hands out the service's tickets, letting a test change one before the downloader sees it.
    sealed class Tickets : ITicketSource
    {
        readonly ITicketSource inner;
        readonly Func<int, DownloadTicket, DownloadTicket> change;
        public int Calls;
        public Tickets(ITicketSource inner, Func<int, DownloadTicket, DownloadTicket> change) { this.inner = inner; this.change = change; }
        /// <summary>
        /// Calls is raised before change runs, so change sees 1 for the first ticket.
        /// </summary>
        public async Task<DownloadTicket> GetAsync(CancellationToken cancel) { return change(++Calls, await inner.GetAsync(cancel)); }
    }

    static DownloadTicket Unknown(DownloadTicket ticket) { ticket.Url = ticket.Url.Substring(0, ticket.Url.LastIndexOf('/') + 1) + "unknown"; return ticket; }

    [Fact]
    public async Task LoginListsVersionsAndLostSessionsAreRefused()
    {
        // b.iso is written first, yet the list comes back a then b, so the order follows the
        // names, not the order of creation.
        Image("b.iso", 3000);
        Image("a.iso", 2000);
        // The service's 401 message reaches the caller unchanged, and a failed login leaves no
        // token behind.
        LoginRequiredException wrong = await Assert.ThrowsAsync<LoginRequiredException>(() => api.Login("nope", CancellationToken.None));
        Assert.Equal("访问密码不正确。", wrong.Message);
        Assert.Null(api.Token);
        await api.Login("secret", CancellationToken.None);
        Release[] versions = await api.Versions(CancellationToken.None);
        Assert.Equal(new[] { "a:2000", "b:3000" }, versions.Select(v => v.Name + ":" + v.Size));
        // The service still holds the token, so the refusal that follows shows the client has
        // stopped sending it.
        api.Logout();
        LoginRequiredException lost = await Assert.ThrowsAsync<LoginRequiredException>(() => api.Versions(CancellationToken.None));
        Assert.Equal("登录已失效，请重新输入访问密码。", lost.Message);
    }

    [Fact]
    public async Task DownloadsVerifiesMountsAndOpensTheInstaller()
    {
        // A real ISO holding a setup.exe script that leaves a mark where the test can see it.
        string volume = Directory.CreateDirectory(Path.Combine(root, "volume")).FullName, mark = Path.Combine(root, "installed");
        File.WriteAllText(Path.Combine(volume, "setup.exe"), "#!/bin/sh\npwd > '" + mark + "'\n");
        // The script needs the execute bit to be started as a process.
        Process.Start("chmod", "+x " + Path.Combine(volume, "setup.exe")).WaitForExit();
        // The -R option adds Rock Ridge data, which keeps the execute bit of setup.exe inside the
        // image.
        Process.Start("xorriso", "-as mkisofs -quiet -R -o " + Path.Combine(images, "release.iso") + " " + volume).WaitForExit();
        // The PowerShell stand-in is found on PATH, as the README's start command puts it there.
        string top = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(top, "stubs", "powershell.exe"))) top = Path.GetDirectoryName(top.TrimEnd('/'));
        Environment.SetEnvironmentVariable("PATH", Path.Combine(top, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

        InstallConfig config = await Prepare();
        string iso = await Download(config, new ServerTickets(api, config));
        Assert.Equal(File.ReadAllBytes(Path.Combine(images, "release.iso")), File.ReadAllBytes(iso));
        // Only the finished image is left in downloads, with no partial, metadata or lock file.
        Assert.Equal(new[] { iso }, Directory.GetFiles(downloads));
        string drive = MountService.Mount(iso);
        // A second Mount of the same image must return the same root.
        Assert.Equal(drive, MountService.Mount(iso));
        Process.Start(MountService.Plan(drive, config.Entry)).WaitForExit();
        // The script writes its working directory, so the mark proves the installer ran from the
        // volume root.
        Assert.Equal(drive, File.ReadAllText(mark).Trim());
    }

    [Fact]
    public async Task PauseKeepsThePartialFileAndResumeContinuesFromItsLength()
    {
        byte[] data = Image("release.iso", 300000);
        InstallConfig config = await Prepare();
        string partial = Path.Combine(downloads, "release.iso.download");
        using (CancellationTokenSource pause = new CancellationTokenSource()) {
            // Cancelling while the first ticket is handed over pauses the download before it
            // finishes.
            ITicketSource pausing = new Tickets(new ServerTickets(api, config), (n, ticket) => { pause.Cancel(); return ticket; });
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Download(config, pausing, pause.Token));
        }
        Assert.True(File.Exists(partial) && File.Exists(partial + ".json"));
        Assert.False(File.Exists(partial + ".lock"));

        // A wrong first part stays as it is, so the hash check stops the download.
        byte[] wrong = data.Take(1000).Select(b => (byte)~b).ToArray();
        File.WriteAllBytes(partial, wrong);
        await Assert.ThrowsAsync<InvalidDataException>(() => Download(config, new ServerTickets(api, config)));
        Assert.Equal(wrong, File.ReadAllBytes(partial).Take(1000));
        // The file still has its full length, showing the rest was appended and nothing was
        // rewritten.
        Assert.Equal(data.Length, new FileInfo(partial).Length);

        // With a correct first part, the resume completes and the partial and metadata files are
        // removed.
        File.WriteAllBytes(partial, data.Take(1000).ToArray());
        string iso = await Download(config, new ServerTickets(api, config));
        Assert.Equal(data, File.ReadAllBytes(iso));
        Assert.False(File.Exists(partial) || File.Exists(partial + ".json"));
    }

    [Fact]
    public async Task RefusedTicketsAreReplacedUpToFiveTimes()
    {
        byte[] data = Image("release.iso", 5000);
        InstallConfig config = await Prepare();
        string iso = await Download(config, new Tickets(new ServerTickets(api, config), (n, ticket) => n == 1 ? Unknown(ticket) : ticket));
        Assert.Equal(data, File.ReadAllBytes(iso));
        // Deleting the finished image makes the next run download again instead of reusing it.
        File.Delete(iso);
        Tickets refused = new Tickets(new ServerTickets(api, config), (n, ticket) => Unknown(ticket));
        IOException failed = await Assert.ThrowsAsync<IOException>(() => Download(config, refused));
        Assert.Contains("已保留进度", failed.Message);
        // One first ticket plus five replacements, each of them refused.
        Assert.Equal(1 + 5, refused.Calls);
        Assert.True(File.Exists(iso + ".download"));
    }

    [Fact]
    public async Task AFinishedImageIsReusedOnlyWhenItMatchesAndNeverOverwritten()
    {
        byte[] data = Image("release.iso", 5000);
        InstallConfig config = await Prepare();
        string target = Path.Combine(downloads, "release.iso");
        // Any ticket request throws, so all three cases below must be settled from the file on
        // disk.
        ITicketSource none = new Tickets(new ServerTickets(api, config), (n, ticket) => { throw new InvalidOperationException("no download expected"); });
        File.WriteAllBytes(target, new byte[10]);
        // A file of the wrong size is refused with IOException.
        await Assert.ThrowsAsync<IOException>(() => Download(config, none));
        File.WriteAllBytes(target, new byte[data.Length]);
        // Right size but wrong content fails the hash, and the file is left untouched.
        await Assert.ThrowsAsync<InvalidDataException>(() => Download(config, none));
        Assert.Equal(new byte[data.Length], File.ReadAllBytes(target));
        File.WriteAllBytes(target, data);
        Assert.Equal(target, await Download(config, none));
    }
}
