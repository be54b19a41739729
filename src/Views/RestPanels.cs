/*
 * Keeps one RestWindow for each connected screen while any reminder kind is resting, and closes
 * them all otherwise. Sync is the single entry point. It rebuilds the windows only when the screen
 * list differs, refreshes every window, and presents them only after a rebuild, so a routine
 * refresh does not re-show windows or move focus.
 */
using System.Windows;
using System.Windows.Forms;
using Microsoft.Win32;
using PingQi.Core;
using PingQi.Platform;

namespace PingQi.Views;

/// <summary>Owns one rest window per display and follows the displays as they change.</summary>
public sealed class RestPanels
{
    private readonly List<RestWindow> windows = [];
    private AppModel? model;

    /// <summary>
    /// The display event may be raised off the UI thread, so the rebuild is posted to the WPF
    /// dispatcher.
    /// </summary>
    public RestPanels() => SystemEvents.DisplaySettingsChanged += (_, _) =>
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(ScreensChanged));

    public void Sync(AppModel source)
    {
        model = source;
        if (!Kinds.All.Any(source.IsResting)) { Hide(); return; }
        var rebuilt = Ensure(source);
        foreach (var window in windows) window.Refresh();
        if (!rebuilt) return;
        // Ordering false before true puts the primary window last, so its activation and focus
        // come after the other windows are shown.
        foreach (var window in windows.OrderBy(w => w.IsPrimary)) window.Present();
    }

    public void Hide()
    {
        foreach (var window in windows) window.Close();
        windows.Clear();
    }

    private bool Ensure(AppModel source)
    {
        var screens = Screen.AllScreens;
        // The same count and the same device names in the same order mean the windows still match.
        // Unplugging a second monitor changes the count and forces a rebuild.
        if (windows.Count == screens.Length && windows.Select(w => w.DeviceName).SequenceEqual(screens.Select(s => s.DeviceName))) return false;
        Hide();
        windows.AddRange(screens.Select(screen => new RestWindow(source, screen)));
        return true;
    }

    private void ScreensChanged()
    {
        // Does nothing when no break is on screen, so monitor changes between breaks create no
        // windows.
        if (windows.Count == 0 || model is null) return;
        Hide();
        Sync(model);
    }
}
