/*
 * Runs the tray popup: status line, pause control, the two reminder cards, an update notice,
 * settings and quit. Toggle re-themes and fills the window, lets it lay out, then places it near
 * the cursor in physical pixels. The window hides itself when it loses activation. hiddenAt keeps
 * the tray click that caused that hide from reopening it at once. Actions reach App through the
 * openSettings and quit delegates and reach the model directly. KindIcon supplies one shared
 * geometry per reminder kind.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PingQi.Core;
using PingQi.Platform;

namespace PingQi.Views;

public static class KindIcon
{
    // An eye, for the look-far reminder.
    static readonly Geometry Eye = StreamGeometry.Parse(
        "M1,8 C4,2.5 12,2.5 15,8 C12,13.5 4,13.5 1,8 Z " +
        "M10.5,8 A2.5,2.5 0 1 1 5.5,8 A2.5,2.5 0 1 1 10.5,8 Z");

    // A walking figure, for the stand reminder.
    static readonly Geometry Walk = StreamGeometry.Parse(
        "M10.5,2.5 A1.5,1.5 0 1 1 7.5,2.5 A1.5,1.5 0 1 1 10.5,2.5 Z " +
        "M8.6,5.2 L7,10 L9.5,12.5 L10,15.5 M7,10 L5.5,15.5 " +
        "M8.3,6 L5.5,8.5 M8.3,6 L10.5,8.5 L12.5,9");

    /// <summary>
    /// Any kind other than Eyes gets the walking figure.
    /// </summary>
    public static Geometry For(ReminderKind kind) => kind == ReminderKind.Eyes ? Eye : Walk;
}

/// <summary>
/// The tray menu: the two reminders, pause, update, settings and quit, in the user's
/// language and theme (colors via <see cref="Palette"/>).
/// </summary>
public partial class MenuWindow : Window
{
    readonly AppModel model;
    readonly Action openSettings;
    readonly Action quit;
    /// <summary>
    /// MinValue means the first Toggle is never held back by the 300 ms check.
    /// </summary>
    DateTime hiddenAt = DateTime.MinValue;

    public MenuWindow(AppModel model, Action openSettings, Action quit)
    {
        InitializeComponent();
        this.model = model;
        this.openSettings = openSettings;
        this.quit = quit;
        EyesCard.Bind(model, ReminderKind.Eyes);
        StandCard.Bind(model, ReminderKind.Stand);
        Palette.Apply(this, model.Theme);
        // The native handle exists from SourceInitialized on, so hiding from Alt+Tab waits for it.
        SourceInitialized += (_, _) => Native.HideFromAltTab(this);
    }

    public void Toggle()
    {
        if (IsVisible) { Hide(); return; }
        // Clicking the tray icon while the menu is open first deactivates it, so OnDeactivated
        // hides it and stamps hiddenAt. Toggle then arrives within 300 ms, finds the window hidden
        // and returns, and the click closes the menu instead of reopening it.
        if ((DateTime.UtcNow - hiddenAt).TotalMilliseconds < 300) return;   // clicking the tray icon while it's open
        // The theme may have changed while the window was hidden, so it is applied again on every
        // open.
        Palette.Apply(this, model.Theme);
        // Refresh skips a hidden, loaded window, so it runs once the window is shown.
        Show();
        Refresh();
        UpdateLayout();    // measure before placing
        // With SizeToContent on the height, ActualWidth and ActualHeight are only right after that
        // layout pass.
        PlaceNearCursor();
        Activate();
        Native.ForceForeground(this);
    }

    public void Refresh()
    {
        // Returns early only when the window is hidden and already loaded. Before its first load,
        // every text is filled.
        if (!IsVisible && IsLoaded) return;
        TitleText.Text = Lang.S("屏憩", "PingQi");
        SubtitleText.Text = model.HeaderSubtitle;
        PauseButton.Content = model.IsPaused ? Lang.S("继续", "Resume") : Lang.S("暂停 ▾", "Pause ▾");
        Pause15.Header = Lang.S("15 分钟", "15 minutes");
        Pause30.Header = Lang.S("30 分钟", "30 minutes");
        Pause60.Header = Lang.S("1 小时", "1 hour");
        Pause120.Header = Lang.S("2 小时", "2 hours");
        EyesCard.Refresh();
        StandCard.Refresh();
        var update = UpdateCenter.Shared;
        if (update.State == UpdateState.Available)
        {
            // English gets "Version X is available". Chinese gets the prefix and the version with
            // no suffix.
            UpdateButton.Content = (Lang.Chinese ? "有新版本 " : "Version ") + update.LatestVersion +
                                   (Lang.Chinese ? "" : " is available");
            UpdateButton.Visibility = Visibility.Visible;
        }
        else
        {
            UpdateButton.Visibility = Visibility.Collapsed;
        }
        SettingsButton.Content = Lang.S("设置…", "Settings…");
        HintText.Text = Lang.Chinese ? "Ctrl+Alt+L 休息" : "Ctrl+Alt+L rest";
        HintText.ToolTip = Lang.S("立刻开始休息", "Start a rest now");
        QuitButton.Content = Lang.S("退出", "Quit");
    }

    /// Reapplies the theme when the user switches Windows between light and dark.
    public void ApplyTheme() => Palette.Apply(this, model.Theme);

    void PlaceNearCursor()
    {
        // The cursor position and the screen's working area are in physical pixels, so the
        // window's DIP size is scaled by its DPI. For example, 320 wide at 150% becomes 480.
        var cursor = System.Windows.Forms.Cursor.Position;
        var area = System.Windows.Forms.Screen.FromPoint(cursor).WorkingArea;
        var dpi = VisualTreeHelper.GetDpi(this);
        int width = (int)Math.Ceiling(ActualWidth * dpi.DpiScaleX);
        int height = (int)Math.Ceiling(ActualHeight * dpi.DpiScaleY);
        // With a working area from 0 to 1920, a width of 480 and the cursor at X 1900, the window
        // is centered at 1660 and clamped to 1920−480−8 = 1432. Math.Max keeps the upper bound at
        // or above the lower one when the window is wider than the area, since Math.Clamp throws
        // otherwise.
        int x = Math.Clamp(cursor.X - width / 2, area.Left + 8, Math.Max(area.Left + 8, area.Right - width - 8));
        // When the cursor is in the lower half, the menu sits 8 pixels above the bottom of the
        // work area; otherwise 8 pixels below the top.
        int y = cursor.Y > area.Top + area.Height / 2 ? area.Bottom - height - 8 : area.Top + 8;
        Native.Place(this, x, y, width, height);
    }

    void OnDeactivated(object sender, EventArgs e)  // opening the pause menu deactivates the window too
    {
        // Returning here keeps the window open while the pause choices are shown.
        if (PauseMenu.IsOpen) return;
        hiddenAt = DateTime.UtcNow;
        Hide();
    }

    void OnPause(object sender, RoutedEventArgs e)
    {
        if (model.IsPaused) model.Resume();
        else
        {
            PauseMenu.PlacementTarget = PauseButton;
            PauseMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            // A ContextMenu normally opens on right-click, so a left-click opens it by hand, below
            // the button.
            PauseMenu.IsOpen = true;
        }
    }

    void OnPauseChoice(object sender, RoutedEventArgs e)
    {
        // The Tag holds minutes, such as "15". A non-string or unparsable tag is ignored.
        if (sender is MenuItem { Tag: string tag } && int.TryParse(tag, out var minutes)) model.Pause(minutes);
    }

    void OnUpdate(object sender, RoutedEventArgs e) => UpdateCenter.Shared.OpenDownload();

    void OnSettings(object sender, RoutedEventArgs e)
    {
        // The menu is topmost, so it is hidden first and doesn't cover the settings window.
        Hide();
        openSettings();
    }

    void OnQuit(object sender, RoutedEventArgs e) => quit();
}
