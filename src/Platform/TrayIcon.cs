/*
 * The notification-area icon. Its tooltip is the model's TrayText; a left click toggles the menu
 * window, and a right click opens a small menu with Settings… and Quit. Windows' own application
 * icon stands in for the app's missing art.
 */
using System.Drawing;
using System.Windows.Forms;
using PingQi.Core;

namespace PingQi.Platform;

public sealed class TrayIcon : IDisposable
{
    /// <summary>NotifyIcon refuses a tooltip longer than this.</summary>
    private const int MaxTooltip = 127;
    private readonly AppModel model;
    private readonly NotifyIcon icon;
    private readonly ToolStripMenuItem settingsItem;
    private readonly ToolStripMenuItem quitItem;

    public TrayIcon(AppModel model, Action toggleMenu, Action openSettings, Action quit)
    {
        this.model = model;
        settingsItem = new ToolStripMenuItem("", null, (_, _) => openSettings());
        quitItem = new ToolStripMenuItem("", null, (_, _) => quit());
        var menu = new ContextMenuStrip();
        menu.Items.AddRange(new ToolStripItem[] { settingsItem, quitItem });
        icon = new NotifyIcon { Icon = SystemIcons.Application, ContextMenuStrip = menu };
        icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) toggleMenu(); };
        Update();
        icon.Visible = true;
    }

    /// <summary>Reads the tooltip and the menu labels again.</summary>
    public void Update()
    {
        var text = model.TrayText;
        icon.Text = text.Length > MaxTooltip ? text[..MaxTooltip] : text;
        settingsItem.Text = Lang.S("设置…", "Settings…");
        quitItem.Text = Lang.S("退出", "Quit");
    }

    public void ShowNotice(string title, string body) => icon.ShowBalloonTip(5000, title, body, ToolTipIcon.None);

    public void Dispose()
    {
        icon.Visible = false;
        icon.ContextMenuStrip?.Dispose();
        icon.Dispose();
    }
}
