/*
 * Shows a fixed-size window with the session token, a connection URL built from it, an image of
 * that URL and a connection status. Its buttons copy the token or the URL to the clipboard. The
 * token and status are taken once at construction, so an open window does not reflect later
 * connection changes. The image is drawn on the panel's first paint and kept in a field until the
 * form is disposed.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MobileVNC.WindowsAgent.UI;

public sealed class StatusForm : Form
{
    private readonly string _token;
    private readonly bool _connected;
    private System.Drawing.Bitmap? _qrBitmap;

    public StatusForm(string token, bool connected)
    {
        _token = token;
        _connected = connected;

        Text = "MobileVNC";
        Size = new Size(420, 480);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;

        BuildUI();
    }

    private void BuildUI()
    {
        // The token sits in the URL fragment after '#', and this same string feeds both the image
        // and the Copy URL button.
        var connectUrl = $"https://connect.example/#{_token}";

        // Link image panel
        var qrPanel = new Panel
        {
            Location = new Point(30, 20),
            Size = new Size(240, 240),
            BorderStyle = BorderStyle.FixedSingle,
        };
        qrPanel.Paint += (_, e) =>
        {
            // Generated lazily on first paint and reused on every repaint; Dispose releases it.
            if (_qrBitmap is null)
            {
                _qrBitmap = GenerateQrBitmap(connectUrl, 240);
            }
            // The bitmap is made at 240 pixels to match the panel, so it is drawn without scaling.
            e.Graphics.DrawImage(_qrBitmap, 0, 0, 240, 240);
        };
        Controls.Add(qrPanel);

        // Token label
        var tokenLabel = new Label
        {
            Text = "Session Token:",
            Location = new Point(30, 275),
            AutoSize = true,
            Font = new Font("Segoe UI", 9F),
        };
        Controls.Add(tokenLabel);

        // Token text box
        var tokenBox = new TextBox
        {
            Text = _token,
            Location = new Point(30, 295),
            Size = new Size(340, 24),
            ReadOnly = true,
            Font = new Font("Consolas", 9F),
            BorderStyle = BorderStyle.FixedSingle,
        };
        Controls.Add(tokenBox);

        // Status indicator
        var statusLabel = new Label
        {
            Text = _connected ? "Status: Connected" : "Status: Disconnected",
            Location = new Point(30, 330),
            AutoSize = true,
            ForeColor = _connected ? Color.DarkGreen : Color.DarkRed,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
        };
        Controls.Add(statusLabel);

        // Copy Token button
        var copyTokenBtn = new Button
        {
            Text = "Copy Token",
            Location = new Point(30, 365),
            Size = new Size(120, 30),
        };
        copyTokenBtn.Click += (_, _) =>
        {
            Clipboard.SetText(_token);
        };
        Controls.Add(copyTokenBtn);

        // Copy URL button
        var copyUrlBtn = new Button
        {
            Text = "Copy URL",
            Location = new Point(165, 365),
            Size = new Size(120, 30),
        };
        copyUrlBtn.Click += (_, _) =>
        {
            Clipboard.SetText(connectUrl);
        };
        Controls.Add(copyUrlBtn);

        // Close button
        var closeBtn = new Button
        {
            Text = "Close",
            Location = new Point(300, 365),
            Size = new Size(70, 30),
        };
        closeBtn.Click += (_, _) => Close();
        Controls.Add(closeBtn);
    }

    /// <summary>
    /// Draws a placeholder image showing the URL inside a border.
    /// </summary>
    private static Bitmap GenerateQrBitmap(string url, int size)
    {
        // The caller owns the returned bitmap; StatusForm keeps it in _qrBitmap and disposes it
        // with the form.
        var bitmap = new Bitmap(size, size);
        using var g = Graphics.FromImage(bitmap);
        g.Clear(Color.White);

        // Simple placeholder: draw border and text
        using var pen = new Pen(Color.Black, 2);
        // For size 240 the border is a 230-pixel square at offset 5, and the text rectangle below
        // is 210 pixels square at offset 15, inside the border.
        g.DrawRectangle(pen, 5, 5, size - 10, size - 10);

        using var font = new Font("Segoe UI", 7F);
        using var brush = new SolidBrush(Color.Black);
        var rect = new RectangleF(15, 15, size - 30, size - 30);
        // Text is centered both ways and, when too long for the rectangle, is cut at a word
        // boundary.
        using var format = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.Word,
        };
        g.DrawString(url, font, brush, rect, format);

        return bitmap;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Only the lazily made bitmap needs explicit release here; controls in Controls are
            // disposed by the base form.
            _qrBitmap?.Dispose();
        }
        base.Dispose(disposing);
    }
}
