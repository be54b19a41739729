/*
 * Shows the finish button and two snooze buttons for one reminder kind and passes clicks to the
 * shared AppModel. Refresh must run first: the click handlers use the model and kind it stores,
 * and until then model is null, so clicks do nothing.
 */
using System.Windows;
using System.Windows.Controls;

namespace PingQi.Views;

/// <summary>The three buttons shared by the rest screen and the small lock panel.</summary>
public partial class RestActions : UserControl
{
    private Core.AppModel? model;
    public Core.ReminderKind Kind { get; private set; }

    public RestActions() => InitializeComponent();

    /// <summary>
    /// Reads the model again on every call, so labels and enabled states follow the break as it
    /// runs. isDefault makes Done the Enter-key button only when finishing is also allowed.
    /// </summary>
    public void Refresh(Core.AppModel source, Core.ReminderKind kind, bool isDefault)
    {
        model = source;
        Kind = kind;
        var finishable = source.CanFinishRest(kind);
        var snoozable = source.CanSnooze(kind);
        DoneButton.Content = finishable ? Core.Lang.S("休息好了", "Done") : Core.Lang.S("未过半", "Not halfway");
        DoneButton.IsEnabled = finishable;
        DoneButton.IsDefault = isDefault && finishable;
        Later5.Content = Core.Lang.S("稍后 5 分钟", "Later, 5 min");
        Later10.Content = Core.Lang.S("稍后 10 分钟", "Later, 10 min");
        Later5.IsEnabled = snoozable;
        Later10.IsEnabled = snoozable;
        var note = source.PenaltyNote(kind);
        NoteText.Text = note ?? "";
        // A null note collapses the text block, so it leaves no empty margin under the buttons.
        NoteText.Visibility = note is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnDone(object sender, RoutedEventArgs e) => model?.FinishRest(Kind, false);
    private void OnLater5(object sender, RoutedEventArgs e) => model?.Snooze(Kind, 5);
    private void OnLater10(object sender, RoutedEventArgs e) => model?.Snooze(Kind, 10);
}
