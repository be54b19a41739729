/*
 * Draws the break screen for one display: the wallpaper backdrop, the title, instruction and
 * buttons for each resting kind, and a countdown ring. RestPanels builds it for a screen, then
 * calls Refresh with the shared model, and calls Present after a rebuild. Refresh can run
 * repeatedly and reloads the wallpaper only when its key changes. With one resting kind it uses
 * the single layout. With two, each kind gets its own side and the ring follows whichever has more
 * time left.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Forms;
using PingQi.Core;
using PingQi.Platform;

namespace PingQi.Views;

/// <summary>The full-screen break, one window per display, shown over the wallpaper.</summary>
public partial class RestWindow : Window
{
    /// <summary>
    /// The radius leaves 1.5 units, half of the 3-unit stroke, so the arc stays inside the 240
    /// square: 240 / 2 - 1.5 = 118.5.
    /// </summary>
    private const double RingSize = 240, RingRadius = RingSize / 2 - 1.5;
    private readonly AppModel model;
    private readonly System.Drawing.Rectangle bounds;
    private string? wallpaperKey;

    public RestWindow(AppModel model, Screen screen)
    {
        InitializeComponent();
        this.model = model;
        bounds = screen.Bounds;
        DeviceName = screen.DeviceName;
        IsPrimary = screen.Primary;
        Left = bounds.Left;
        Top = bounds.Top;
        // Cover runs again at each of these points so the window still spans the screen's pixel
        // bounds after WPF applies its own sizing. The DPI case is posted so it runs after that
        // change has been handled.
        SourceInitialized += (_, _) => { Native.HideFromAltTab(this); Cover(); };
        Loaded += (_, _) => Cover();
        DpiChanged += (_, _) => Dispatcher.BeginInvoke(new Action(Cover));
    }

    public string DeviceName { get; }
    public bool IsPrimary { get; }

    public void Cover() => Native.PlaceTopmost(this, bounds.Left, bounds.Top, bounds.Width, bounds.Height);

    public void Refresh()
    {
        var kinds = Kinds.All.Where(model.IsResting).ToArray();
        // Returns early when nothing is resting and leaves the previous content as it was.
        if (kinds.Length == 0) return;
        if (wallpaperKey != model.WallpaperKey)
        {
            wallpaperKey = model.WallpaperKey;
            // The width is capped at 3840. A 5120-wide screen gets a 3840-wide image, and
            // UniformToFill scales it up.
            Backdrop.Source = Wallpapers.Load(wallpaperKey, Math.Min(3840, bounds.Width));
        }
        // Places two thin spaces between characters to spread the name out.
        BrandText.Text = string.Join("\u2009\u2009", Lang.S("屏憩", "PingQi").ToCharArray());
        var dual = kinds.Length > 1;
        // The ring and clock follow the kind with the most time remaining, so they reach zero only
        // when the last break does.
        var primary = kinds.OrderByDescending(model.RestRemaining).First();
        SingleTitle.Visibility = dual ? Visibility.Collapsed : Visibility.Visible;
        SingleBottom.Visibility = dual ? Visibility.Collapsed : Visibility.Visible;
        LeftScene.Visibility = dual ? Visibility.Visible : Visibility.Collapsed;
        RightScene.Visibility = dual ? Visibility.Visible : Visibility.Collapsed;
        if (dual)
        {
            Scene(kinds[0], LeftTitle, LeftInstruction, LeftActions);
            Scene(kinds[1], RightTitle, RightInstruction, RightActions);
        }
        else
        {
            var kind = kinds[0];
            SingleTitle.Text = model.RestLine(kind);
            SingleInstruction.Text = Kinds.Instruction(kind);
            // Only the single layout sets a default button. In the dual layout neither side's Done
            // is bound to Enter.
            SingleActions.Refresh(model, kind, true);
        }
        // Dividing the remaining seconds by the duration gives the ring's share: 150 of 300 draws
        // half a circle. A zero duration draws no arc and so avoids dividing by zero.
        var remaining = model.RestRemaining(primary);
        var duration = model.RestDuration(primary);
        ClockText.Text = ClockFormat.Short(remaining);
        Ring.Data = RingGeometry(duration > 0 ? Math.Clamp(remaining / duration, 0, 1) : 0);
        var names = string.Join(Lang.Chinese ? "、" : ", ", kinds.Select(Kinds.Title));
        // The cast truncates the remaining seconds before they become words in the screen-reader
        // name.
        var timeLeft = ClockFormat.Words((int)remaining);
        System.Windows.Automation.AutomationProperties.SetName(ClockText, Lang.Chinese ? $"{names}还剩 {timeLeft}" : $"{timeLeft} left for {names}");
    }

    public void Present()
    {
        Show();
        Cover();
        // Only the primary window takes activation and keyboard focus, which is where Escape is
        // received.
        if (!IsPrimary) return;
        Activate();
        Native.ForceForeground(this);
        Focus();
    }

    private void Scene(ReminderKind kind, System.Windows.Controls.TextBlock title, System.Windows.Controls.TextBlock instruction, RestActions actions)
    {
        title.Text = model.RestLine(kind);
        instruction.Text = Kinds.Instruction(kind);
        actions.Refresh(model, kind, false);
    }

    /// <summary>The arc empties clockwise from twelve o'clock as time passes.</summary>
    private static Geometry? RingGeometry(double fraction)
    {
        var center = new Point(RingSize / 2, RingSize / 2);
        // Near-empty fractions draw nothing and near-full ones draw a whole ellipse, because an
        // arc whose end equals its start would not render.
        if (fraction <= 0.0001) return null;
        if (fraction >= 0.9999) return new EllipseGeometry(center, RingRadius, RingRadius);
        // The angle runs clockwise from twelve o'clock. With fraction 0.25 the end lands at
        // (center.X + r, center.Y), which is three o'clock.
        var angle = fraction * 2 * Math.PI;
        var start = new Point(center.X, center.Y - RingRadius);
        var end = new Point(center.X + RingRadius * Math.Sin(angle), center.Y - RingRadius * Math.Cos(angle));
        var figure = new PathFigure { StartPoint = start, IsClosed = false, IsFilled = false };
        // isLargeArc must be true past one half, or WPF draws the shorter arc between the two
        // points.
        figure.Segments.Add(new ArcSegment(end, new Size(RingRadius, RingRadius), 0, fraction > 0.5, SweepDirection.Clockwise, true));
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        geometry.Freeze();
        return geometry;
    }

    /// <summary>Keyboard users should not need a pointer to dismiss the cover.</summary>
    private void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Escape snoozes every resting kind by five minutes. The kinds are collected into an array
        // before any snooze runs.
        foreach (var kind in Kinds.All.Where(model.IsResting).ToArray()) model.Snooze(kind, 5);
        e.Handled = true;
    }
}
