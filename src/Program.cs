/*
 * Starts the Windows Forms main window after setting TLS 1.2 for outgoing connections and an
 * explicit taskbar app ID, and declares a cancellable asynchronous source of download tickets.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QuickInstall
{
    public static class Program
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SetCurrentProcessExplicitAppUserModelID(string value);

        [STAThread]
        private static void Main(string[] args)
        {
            // Set before any request so every later connection uses TLS 1.2.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // Must run before any window is created so taskbar grouping applies.
            SetCurrentProcessExplicitAppUserModelID("AnsysDownloadInstall.2");
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The first argument, when given, is the address of the download service.
            Application.Run(args.Length > 0 ? new MainWindow(args[0]) : new MainWindow());
        }
    }

    public interface ITicketSource
    {
        Task<DownloadTicket> GetAsync(CancellationToken cancel);
    }
}
