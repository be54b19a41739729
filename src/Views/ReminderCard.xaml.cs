/*
 * Renders one reminder kind from a shared AppModel and forwards the card's three controls to that
 * model. Bind must run first; until then Refresh and the handlers do nothing. The handlers only
 * change the model and never redraw, so the card shows new state only when Refresh runs again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PingQi.Core;

namespace PingQi.Views;

/// <summary>
/// One reminder on the dashboard: an info row on top, the live phase in the
/// middle, and the two real actions at the bottom. Nothing on this card is a
/// disguised button — what it says is what it does.
/// </summary>
public partial class ReminderCard : UserControl
{
    /// <summary>
    /// Null until Bind; every method checks it before use.
    /// </summary>
    private AppModel? model;
    private ReminderKind kind;

    public ReminderCard()
    {
        InitializeComponent();
    }

    public void Bind(AppModel source, ReminderKind reminder)
    {
        model = source;
        kind = reminder;
        IconPath.Data = KindIcon.For(reminder);
        Refresh();
    }

    public void Refresh()
    {
        if (model is null) return;
        var enabled = model.IsEnabled(kind);
        var resting = model.IsResting(kind);
        var accent = Skins.Brush(model.Skin, kind, 1.0);

        // Disabled cards get a fainter tint, 0.04 instead of 0.09.
        Root.Background = Skins.Brush(model.Skin, kind, enabled ? 0.09 : 0.04);
        IconBack.Fill = Skins.Brush(model.Skin, kind, 0.16);
        IconPath.Stroke = accent;

        TitleText.Text = Kinds.Title(kind);
        ScheduleText.Text = model.ScheduleLine(kind);
        EnabledBox.IsChecked = enabled;
        EnabledBox.ToolTip = Kinds.Title(kind);

        PhaseText.Text = model.PhaseLabel(kind);
        PrimaryText.Text = model.PrimaryLabel(kind);
        PrimaryText.FontSize = enabled ? 26 : 17;
        // Outside rest the text is re-linked to the PqText resource so it follows theme changes
        // instead of keeping the last accent brush.
        if (resting)
            PrimaryText.Foreground = accent;
        else
            PrimaryText.SetResourceReference(TextBlock.ForegroundProperty, "PqText");

        // The one main action, labelled for what it really does right now.
        MainButton.Content = resting
            ? (model.CanFinishRest(kind) ? Lang.S("结束", "End") : Lang.S("未过半", "Not halfway"))
            : Lang.S("现在开始", "Start now");
        // Example: enabled, not paused, resting but CanFinishRest false gives a greyed button
        // reading "Not halfway".
        MainButton.IsEnabled = enabled && !model.IsPaused && (!resting || model.CanFinishRest(kind));
        MainButton.Foreground = accent;

        ResetButton.Content = Lang.S("重置", "Reset");
        ResetButton.IsEnabled = enabled;
        ResetButton.Foreground = accent;
    }

    private void OnToggle(object sender, RoutedEventArgs e)
    {
        // IsChecked == true turns an unset (null) state into off.
        model?.SetEnabled(kind, EnabledBox.IsChecked == true);
    }

    private void OnMain(object sender, RoutedEventArgs e)
    {
        if (model is null) return;
        // Re-reads the model rather than the button label, since state may have changed since the
        // last Refresh.
        if (model.IsResting(kind))
            model.FinishRest(kind, completed: false);
        else
            model.BeginRest(kind, userInitiated: true);
    }

    private void OnReset(object sender, RoutedEventArgs e)
    {
        model?.Reset(kind);
    }
}
