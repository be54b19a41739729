/*
 * The settings window: three tabs holding the reminders, background and About pages. App builds
 * it, calls Refresh on every change and ApplyTheme when Windows' colours change. Refresh re-reads
 * the language and theme, applies the palette only when the theme changed, and restarts the About
 * text when either changed, so the scrolling lines are not reset on every tick.
 */
using System.Windows;
using PingQi.Core;

namespace PingQi.Views;

public partial class SettingsWindow : Window
{
    private readonly AppModel model;
    /// <summary>
    /// Null until the first Refresh, so the window is themed and the About text started once when
    /// it is built.
    /// </summary>
    private ThemeChoice? theme;
    private bool? chinese;

    public SettingsWindow(AppModel model)
    {
        InitializeComponent();
        this.model = model;
        Reminders.Bind(model);
        Backgrounds.Bind(model);
        Refresh();
    }

    public void Refresh()
    {
        Title = Lang.S("屏憩设置", "PingQi Settings");
        RemindersTab.Header = Lang.S("提醒", "Reminders");
        BackgroundTab.Header = Lang.S("背景", "Background");
        AboutTab.Header = Lang.S("关于", "About");
        var restart = theme != model.Theme || chinese != Lang.Chinese;
        if (theme != model.Theme) Palette.Apply(this, model.Theme);
        theme = model.Theme;
        chinese = Lang.Chinese;
        Reminders.Refresh();
        Backgrounds.Refresh();
        About.Refresh();
        if (restart) About.Restart();
    }

    /// <summary>Windows switched between light and dark: recolour, and restart the About text in the new colour.</summary>
    public void ApplyTheme()
    {
        Palette.Apply(this, model.Theme);
        About.Restart();
    }
}
