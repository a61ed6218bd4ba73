/*
 * Puts a notification-area icon with a context menu in front of a SessionManager. The menu shows
 * and copies the token, opens a StatusForm, toggles start-with-Windows through StartupManager, and
 * quits the message loop. Session events are posted to the synchronization context captured in the
 * constructor, so their handlers touch controls on the UI thread, and each handler returns early
 * once disposed. The icon shows a blue dot while connected without clients, a green dot after a
 * client authenticates, and the stock application icon when disconnected.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MobileVNC.WindowsAgent.UI;

public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _notifyIcon;
    private readonly ContextMenuStrip _menu;
    private readonly ToolStripMenuItem _statusItem;
    private readonly ToolStripMenuItem _tokenItem;
    private readonly Core.SessionManager _session;
    private bool _disposed;
    /// <summary>
    /// Set after the first authenticated client and never reset, so the balloon appears at most
    /// once per TrayIcon.
    /// </summary>
    private bool _firstClientNotified;

    public TrayIcon(Core.SessionManager session)
    {
        _session = session;

        _menu = new ContextMenuStrip();

        var titleItem = new ToolStripMenuItem("MobileVNC") { Enabled = false };
        titleItem.Font = new Font(_menu.Font, System.Drawing.FontStyle.Bold);
        _menu.Items.Add(titleItem);
        _menu.Items.Add(new ToolStripSeparator());

        _tokenItem = new ToolStripMenuItem($"Token: {session.Token}");
        _tokenItem.Click += (_, _) =>
        {
            Clipboard.SetText(session.Token);
            _notifyIcon.ShowBalloonTip(1500, "MobileVNC", "Token copied to clipboard", ToolTipIcon.Info);
        };
        _menu.Items.Add(_tokenItem);

        _statusItem = new ToolStripMenuItem("Status: Disconnected") { Enabled = false };
        _menu.Items.Add(_statusItem);

        var qrItem = new ToolStripMenuItem("Show QR Code...");
        qrItem.Click += (_, _) => ShowStatusForm();
        _menu.Items.Add(qrItem);

        _menu.Items.Add(new ToolStripSeparator());

        var startupItem = new ToolStripMenuItem("Start with Windows")
        {
            Checked = StartupManager.IsEnabled(),
            CheckOnClick = true,
        };
        // Checked is set in the initializer before this handler is attached, so building the menu
        // writes nothing to the registry; only user clicks do.
        startupItem.CheckedChanged += (_, _) =>
        {
            if (startupItem.Checked)
                StartupManager.Enable();
            else
                StartupManager.Disable();
        };
        _menu.Items.Add(startupItem);

        var quitItem = new ToolStripMenuItem("Quit");
        // Exit ends Application.Run in Main, which then disposes the session and this tray icon.
        quitItem.Click += (_, _) => Application.Exit();
        _menu.Items.Add(quitItem);

        _notifyIcon = new NotifyIcon
        {
            ContextMenuStrip = _menu,
            Text = "MobileVNC",
            Visible = true,
            Icon = SystemIcons.Application,
        };

        _notifyIcon.DoubleClick += (_, _) => ShowStatusForm();

        // Subscribe to session events; they come on the relay's threads and are run on this UI thread
        var ui = SynchronizationContext.Current;
        // The context is captured in the constructor, so the constructor must run on the thread
        // that runs the message loop.
        session.Connected += () => ui.Post(_ => OnConnected(), null);
        session.Disconnected += reason => ui.Post(_ => OnDisconnected(reason), null);
        session.ClientAuthenticated += () => ui.Post(_ => OnClientAuthenticated(), null);

        // Set initial icon
        UpdateIcon();
    }

    private void OnConnected()
    {
        if (_disposed) return;
        SetTrayIcon(CreateColorIcon(Color.CornflowerBlue));
        _statusItem.Text = "Status: Connected (no clients)";
    }

    private void OnDisconnected(string reason)
    {
        if (_disposed) return;
        SetTrayIcon(SystemIcons.Application);
        _statusItem.Text = "Status: Disconnected";
    }

    private void OnClientAuthenticated()
    {
        if (_disposed) return;
        SetTrayIcon(CreateColorIcon(Color.LimeGreen));
        _statusItem.Text = "Status: Connected";
        if (!_firstClientNotified)
        {
            _firstClientNotified = true;
            _notifyIcon.ShowBalloonTip(3000, "MobileVNC", "Client connected", ToolTipIcon.Info);
        }
    }

    private void UpdateIcon()
    {
        if (_session.IsConnected)
        {
            SetTrayIcon(CreateColorIcon(Color.CornflowerBlue));
        }
        else
        {
            SetTrayIcon(SystemIcons.Application);
        }
    }

    private void ShowStatusForm()
    {
        var form = new StatusForm(_session.Token, _session.IsConnected);
        form.Show();
    }

    /// <summary>
    /// Creates a simple colored circle icon for tray status indicator.
    /// </summary>
    private static Icon CreateColorIcon(Color color)
    {
        using var bmp = new Bitmap(16, 16);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.Transparent);
        using var brush = new SolidBrush(color);
        g.FillEllipse(brush, 1, 1, 13, 13);

        // Convert bitmap to icon
        var hIcon = bmp.GetHicon();
        // Icon.FromHandle does not take ownership of the handle, so a clone with its own handle is
        // kept and the one from GetHicon is destroyed right away.
        var icon = (Icon)Icon.FromHandle(hIcon).Clone();
        Native.User32.DestroyIcon(hIcon);
        return icon;
    }

    private void SetTrayIcon(Icon newIcon)
    {
        var old = _notifyIcon.Icon;
        _notifyIcon.Icon = newIcon;
        // Generated icons are freed when replaced, while the shared system icon is left alone
        // because it is reused for the disconnected state.
        if (old is not null && old != SystemIcons.Application)
            old.Dispose();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        // Hidden before disposal so the entry leaves the tray.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        _menu.Dispose();
    }
}
