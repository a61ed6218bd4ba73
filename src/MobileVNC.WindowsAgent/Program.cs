using System.Threading;
using System.Threading.Tasks;

namespace MobileVNC.WindowsAgent;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

        // Per-monitor v2 DPI awareness comes from app.manifest (dpiAwareness)

        var settings = Core.AppSettings.Load();
        var sessionManager = new Core.SessionManager(settings);
        var trayIcon = new UI.TrayIcon(sessionManager);

        // Start the agent
        sessionManager.StartAsync(CancellationToken.None).GetAwaiter().GetResult();

        // Run the message pump (blocks until exit)
        System.Windows.Forms.Application.Run();

        // Cleanup, off the ended message loop's synchronization context
        Task.Run(() => sessionManager.DisposeAsync().AsTask()).GetAwaiter().GetResult();
        trayIcon.Dispose();
    }
}
