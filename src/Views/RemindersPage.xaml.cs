/*
 * Code-behind for the reminders settings page, which copies model state into the controls and
 * writes user edits back to the model. Bind must run first: it stores the model, sets the
 * number-row ranges and routes each row's committed value to the model. Refresh then fills every
 * control while the updating flag is set, so the SelectionChanged handlers skip those changes made
 * in code. Localized text, skin swatches and preset rows are rebuilt only when a cached key
 * changes. Edits go straight to the model, except the login toggle, which calls Refresh itself.
 */
using System.Windows.Controls;
using PingQi.Core;

namespace PingQi.Views;

/// <summary>
/// The reminders tab.
/// </summary>
public partial class RemindersPage : UserControl
{
    /// <summary>
    /// Stays null until Bind runs, and every handler and builder returns early or does nothing
    /// while it is null.
    /// </summary>
    private AppModel? model;
    /// <summary>
    /// True only while Refresh runs. OnLanguage, OnTheme and OnQuietTime check it, so setting
    /// SelectedIndex in code does not write back to the model.
    /// </summary>
    private bool updating;
    /// <summary>
    /// Starts as null, so it never equals Lang.Chinese on the first Refresh and the text is always
    /// localized once.
    /// </summary>
    private bool? chinese;
    /// <summary>
    /// The order must match the items Localize puts in LanguageBox (system, 中文, English), because a
    /// selected index is used directly as an index into this array.
    /// </summary>
    private static readonly LanguageChoice[] Languages =
        { LanguageChoice.System, LanguageChoice.Zh, LanguageChoice.En };
    /// <summary>
    /// Cached keys from the last skin-row and preset-list builds, so an unchanged row is not torn
    /// down and rebuilt on every Refresh.
    /// </summary>
    private string? skinSignature;
    private string? presetSignature;

    public RemindersPage()
    {
        InitializeComponent();

        // Items are "00" to "23" and "00" to "59", so a selected index equals the hour or minute
        // value, with no text parsing in Refresh or OnQuietTime.
        foreach (var box in new[] { StartHour, EndHour })
            box.ItemsSource = Enumerable.Range(0, 24).Select(h => h.ToString("00")).ToList();
        foreach (var box in new[] { StartMinute, EndMinute })
            box.ItemsSource = Enumerable.Range(0, 60).Select(m => m.ToString("00")).ToList();
    }

    public void Bind(AppModel source)
    {
        model = source;

        // Each row's allowed range comes from Limits before any value is shown in it.
        EyesInterval.Range = Limits.EyesInterval;
        EyesRest.Range = Limits.EyesRest;
        StandInterval.Range = Limits.StandInterval;
        StandRest.Range = Limits.StandRest;

        // Interval rows send minutes and rest rows send seconds to the model for their own
        // reminder kind.
        EyesInterval.Committed += v => source.SetIntervalMinutes(ReminderKind.Eyes, v);
        EyesRest.Committed += v => source.SetRestSeconds(ReminderKind.Eyes, v);
        StandInterval.Committed += v => source.SetIntervalMinutes(ReminderKind.Stand, v);
        StandRest.Committed += v => source.SetRestSeconds(ReminderKind.Stand, v);
    }

    public void Refresh()
    {
        if (model == null) return;
        updating = true;

        // Localize replaces the ItemsSource of LanguageBox and ThemeBox, which clears their
        // selection, so it runs before the selected indexes are set below.
        if (chinese != Lang.Chinese)
        {
            chinese = Lang.Chinese;
            Localize();
        }

        // Array.IndexOf gives -1 when the value is not in the array, which clears the selection.
        // OnLanguage and OnTheme ignore -1.
        LanguageBox.SelectedIndex = Array.IndexOf(Languages, model.LanguageChoice);
        ThemeBox.SelectedIndex = Array.IndexOf(Themes.All, model.Theme);
        BuildSkins();

        bool eyes = model.IsEnabled(ReminderKind.Eyes);
        bool stand = model.IsEnabled(ReminderKind.Stand);

        EyesEnabled.IsChecked = eyes;
        EyesInterval.SetValue(model.IntervalMinutes(ReminderKind.Eyes));
        EyesRest.SetValue(model.RestSeconds(ReminderKind.Eyes));
        // When a reminder is off, its interval and rest rows are greyed out. Preview also needs
        // the model to be unpaused.
        EyesRest.IsEnabled = EyesInterval.IsEnabled = eyes;
        EyesPreview.IsEnabled = eyes && !model.IsPaused;

        StandEnabled.IsChecked = stand;
        StandInterval.SetValue(model.IntervalMinutes(ReminderKind.Stand));
        StandRest.SetValue(model.RestSeconds(ReminderKind.Stand));
        StandRest.IsEnabled = StandInterval.IsEnabled = stand;
        StandPreview.IsEnabled = stand && !model.IsPaused;

        PenaltyBox.IsChecked = model.PenaltyEnabled;
        PenaltyNote.Visibility = model.PenaltyEnabled
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        SoundBox.IsChecked = model.SoundEnabled;
        QuietBox.IsChecked = model.QuietEnabled;
        QuietRows.Visibility = model.QuietEnabled
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        // The quiet times are minutes after midnight. For example, 1350 gives hour index 22 and
        // minute index 30, which shows as 22:30.
        StartHour.SelectedIndex = model.QuietStartMinutes / 60;
        StartMinute.SelectedIndex = model.QuietStartMinutes % 60;
        EndHour.SelectedIndex = model.QuietEndMinutes / 60;
        EndMinute.SelectedIndex = model.QuietEndMinutes % 60;
        // The note appears only when start and end are equal, the case its text describes as
        // leaving Do Not Disturb off.
        QuietSameNote.Visibility = model.QuietStartMinutes == model.QuietEndMinutes
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        // The login state is read from Platform.LoginItem, not the model, and its LastError text
        // is shown only when it is not null.
        LoginBox.IsChecked = Platform.LoginItem.IsEnabled;
        LoginNote.Text = Platform.LoginItem.LastError ?? "";
        LoginNote.Visibility = Platform.LoginItem.LastError == null
            ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        BuildPresets();
        updating = false;
    }

    private void Localize()
    {
        LanguageLabel.Text = Lang.S("语言", "Language");
        // Lang.S picks the Chinese or the English string. The two language names are fixed so each
        // always appears in its own script.
        LanguageBox.ItemsSource = new[]
        {
            Lang.S("跟随系统", "System"), "中文", "English",
        };
        ThemeLabel.Text = Lang.S("主题", "Theme");
        // Items follow the order of Themes.All, which lets OnTheme map an index straight back to a
        // theme.
        ThemeBox.ItemsSource = Themes.All.Select(Themes.Name).ToList();
        SkinLabel.Text = Lang.S("皮肤", "Skin");

        IntroText.Text = Lang.S(
            "通知区域里的屏憩按你设的间隔提醒。眼睛看远处，人站起来走一走。按 Ctrl+Alt+L 立刻开始休息，到点不会自己关掉。",
            "PingQi in the notification area reminds you on the intervals you set. Look far, then stand and walk. Ctrl+Alt+L starts a rest now, and it does not close itself when time is up.");

        EyesHeader.Text = Lang.S("眼睛休息", "Eye rest");
        EyesEnabled.Content = Lang.S("开启眼睛休息", "Eye rest");
        EyesInterval.SetLabels(Lang.S("间隔", "Interval"), Lang.S("分钟", "min"));
        EyesRest.SetLabels(Lang.S("放松", "Rest"), Lang.S("秒", "sec"));
        EyesPreview.Content = Lang.S("现在预览", "Preview now");
        EyesFooter.Text = Lang.S(
            "看向约 6 米外。默认 20 分钟一次，放松 20 秒。",
            "Look about 6 meters away. Every 20 minutes, rest for 20 seconds.");

        StandHeader.Text = Lang.S("站起来活动", "Stand and move");
        StandEnabled.Content = Lang.S("开启站立活动", "Stand and move");
        StandInterval.SetLabels(Lang.S("间隔", "Interval"), Lang.S("分钟", "min"));
        StandRest.SetLabels(Lang.S("活动", "Move"), Lang.S("秒", "sec"));
        StandPreview.Content = Lang.S("现在预览", "Preview now");
        StandFooter.Text = Lang.S(
            "离开椅子走动。默认 45 分钟一次，活动 2 分钟。",
            "Leave the chair and walk. Every 45 minutes, move for 2 minutes.");

        RemindHeader.Text = Lang.S("提醒", "Reminders");
        PenaltyBox.Content = Lang.S("拖延惩罚", "Postponement");
        PenaltyNote.Text = Lang.S(
            "休息没过半不能结束。稍后最多两次。每躲一次，下次更早响起，休息更长。做满一次就清零。",
            "You can’t end before halfway. Postpone at most twice. Each dodge makes the next one sooner and longer. Finish one and it clears.");
        SoundBox.Content = Lang.S("提示音", "Sound");
        QuietBox.Content = Lang.S("免打扰", "Do Not Disturb");
        QuietStartLabel.Text = Lang.S("开始", "Start");
        QuietEndLabel.Text = Lang.S("结束", "End");
        QuietSameNote.Text = Lang.S(
            "开始和结束相同，不会进入免打扰。",
            "Start and end are the same, so Do Not Disturb stays off.");
        LoginBox.Content = Lang.S("登录时启动", "Open at login");
        RemindFooter.Text = Lang.S(
            "免打扰期间不弹出。结束后如果刚过点会补一次，隔太久就重新计时。",
            "Nothing appears during Do Not Disturb. If the time just passed, it catches up once. If it has been too long, the timer starts over.");

        PresetHeader.Text = Lang.S("预设", "Presets");
        PresetFooter.Text = Lang.S(
            "选用预设会打开两项提醒，并重新开始这一轮计时。",
            "A preset turns both reminders on and starts the timers over.");
    }

    private void BuildSkins()
    {
        if (model == null) return;
        // The key joins the selected skin and the language, for example "<skin>|True". A new skin
        // moves the highlight ring and a new language changes the tooltips, and each of these
        // rebuilds the row.
        string signature = $"{model.Skin}|{Lang.Chinese}";
        if (signature == skinSignature) return;
        skinSignature = signature;

        SkinRow.Children.Clear();
        foreach (var skin in Skins.All)
        {
            bool selected = model.Skin == skin;
            // Each swatch is a 24×24 ring around a circle painted with that skin's eye-reminder
            // brush.
            var swatch = new System.Windows.Controls.Border
            {
                Width = 24, Height = 24, CornerRadius = new System.Windows.CornerRadius(12),
                BorderThickness = new System.Windows.Thickness(1.5),
                Padding = new System.Windows.Thickness(3),
                Child = new System.Windows.Shapes.Ellipse
                {
                    Fill = Skins.Brush(skin, ReminderKind.Eyes),
                },
            };
            // The selected swatch's border follows the PqText resource, so it updates with the
            // theme. The others get a transparent border of the same width, which keeps every
            // swatch the same size.
            if (selected) swatch.SetResourceReference(
                System.Windows.Controls.Border.BorderBrushProperty, "PqText");
            else swatch.BorderBrush = System.Windows.Media.Brushes.Transparent;

            var button = new System.Windows.Controls.Button
            {
                Content = swatch,
                Padding = new System.Windows.Thickness(0),
                Margin = new System.Windows.Thickness(4, 0, 0, 0),
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new System.Windows.Thickness(0),
                MinWidth = 0, MinHeight = 0,
                ToolTip = Skins.Name(skin),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            // Only the model is changed here. The ring moves on a later Refresh, when the key no
            // longer matches.
            button.Click += (_, _) => model.Skin = skin;
            SkinRow.Children.Add(button);
        }
    }

    private void BuildPresets()
    {
        if (model == null) return;
        // The key adds one match flag per preset, for example "<skin>|False|True,False". Changing
        // any setting so that a different preset matches moves the check mark on the next Refresh.
        string signature = $"{model.Skin}|{Lang.Chinese}|" +
            string.Join(",", Presets.All.Select(model.Matches));
        if (signature == presetSignature) return;
        presetSignature = signature;

        PresetList.Children.Clear();
        foreach (var preset in Presets.All)
        {
            var line = new System.Windows.Controls.Grid();
            line.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            {
                Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star),
            });
            line.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            {
                Width = System.Windows.GridLength.Auto,
            });

            var text = new System.Windows.Controls.StackPanel();
            var title = new System.Windows.Controls.TextBlock { Text = Presets.Title(preset) };
            title.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "PqText");
            var detail = new System.Windows.Controls.TextBlock
            {
                Text = Presets.Detail(preset), FontSize = 11.5,
                Margin = new System.Windows.Thickness(0, 2, 0, 0),
            };
            detail.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "PqSecondary");
            text.Children.Add(title);
            text.Children.Add(detail);
            line.Children.Add(text);

            // The check mark uses the current skin's eye brush, which is why the skin is part of
            // the key.
            if (model.Matches(preset))
            {
                var check = new System.Windows.Controls.TextBlock
                {
                    Text = "✓", FontSize = 16,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Foreground = Skins.Brush(model.Skin, ReminderKind.Eyes),
                };
                System.Windows.Controls.Grid.SetColumn(check, 1);
                line.Children.Add(check);
            }

            var button = new System.Windows.Controls.Button
            {
                Content = line,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                Padding = new System.Windows.Thickness(10, 8, 10, 8),
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new System.Windows.Thickness(0),
            };
            // Applying a preset only changes the model. The page catches up on its next Refresh.
            button.Click += (_, _) => model.Apply(preset);
            PresetList.Children.Add(button);
        }
    }

    private void OnLanguage(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 while Localize swaps in new items, and Languages must not be indexed
        // with it.
        if (updating || model == null || LanguageBox.SelectedIndex < 0) return;
        model.LanguageChoice = Languages[LanguageBox.SelectedIndex];
    }

    private void OnTheme(object sender, SelectionChangedEventArgs e)
    {
        if (updating || model == null || ThemeBox.SelectedIndex < 0) return;
        model.Theme = Themes.All[ThemeBox.SelectedIndex];
    }

    /// <summary>
    /// Click handlers do not check the updating flag, because setting IsChecked in code does not
    /// raise Click. A null IsChecked counts as off.
    /// </summary>
    private void OnEyesEnabled(object sender, System.Windows.RoutedEventArgs e)
        => model?.SetEnabled(ReminderKind.Eyes, EyesEnabled.IsChecked == true);

    private void OnStandEnabled(object sender, System.Windows.RoutedEventArgs e)
        => model?.SetEnabled(ReminderKind.Stand, StandEnabled.IsChecked == true);

    /// <summary>
    /// A preview is a user-started rest, which begins straight away whatever the timer says.
    /// </summary>
    private void OnEyesPreview(object sender, System.Windows.RoutedEventArgs e)
        => model?.BeginRest(ReminderKind.Eyes, userInitiated: true);

    private void OnStandPreview(object sender, System.Windows.RoutedEventArgs e)
        => model?.BeginRest(ReminderKind.Stand, userInitiated: true);

    private void OnPenalty(object sender, System.Windows.RoutedEventArgs e)
    {
        if (model != null) model.PenaltyEnabled = PenaltyBox.IsChecked == true;
    }

    private void OnSound(object sender, System.Windows.RoutedEventArgs e)
    {
        if (model != null) model.SoundEnabled = SoundBox.IsChecked == true;
    }

    private void OnQuiet(object sender, System.Windows.RoutedEventArgs e)
    {
        if (model != null) model.QuietEnabled = QuietBox.IsChecked == true;
    }

    /// <summary>
    /// All four time boxes share this handler. Each side is written only when both its hour and
    /// minute are selected. For example, StartHour 7 and StartMinute 15 give 7 × 60 + 15 = 435.
    /// </summary>
    private void OnQuietTime(object sender, SelectionChangedEventArgs e)
    {
        if (updating || model == null) return;
        if (StartHour.SelectedIndex >= 0 && StartMinute.SelectedIndex >= 0)
            model.QuietStartMinutes = StartHour.SelectedIndex * 60 + StartMinute.SelectedIndex;
        if (EndHour.SelectedIndex >= 0 && EndMinute.SelectedIndex >= 0)
            model.QuietEndMinutes = EndHour.SelectedIndex * 60 + EndMinute.SelectedIndex;
    }

    private void OnLogin(object sender, System.Windows.RoutedEventArgs e)
    {
        // Refresh runs right after Set, so the box and the note show what LoginItem reports
        // afterwards, not just what was clicked.
        Platform.LoginItem.Set(LoginBox.IsChecked == true);
        Refresh();
    }
}
