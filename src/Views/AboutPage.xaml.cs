/*
 * Shows the name, version, tagline and update status in the current language, and hands the
 * meaning paragraphs to the Meaning control. Refresh reads UpdateCenter's state on every call and
 * sets the check button's text and enablement, the download button and the note from it. Restart
 * passes the meaning lines to Meaning again, with the secondary brush of the current theme. The
 * two buttons only call into UpdateCenter; the page changes when Refresh runs again.
 */
using System.Windows;
using System.Windows.Controls;
using PingQi.Core;

namespace PingQi.Views;

/// <summary>
/// The About page: the name, the version, the update check and what the name means.
/// </summary>
public partial class AboutPage : UserControl
{
    /// <summary>
    /// Each entry is one paragraph. Restart passes the whole array chosen by Lang.Chinese, and its
    /// English twin follows.
    /// </summary>
    static readonly string[] ChineseMeaning =
    {
        "《素问》里写着五劳所伤：久视伤血，久坐伤肉。眼睛停在一处太久，人坐在椅子上太久，都是劳。",
        "屏憩只做这两下。看远处，让眼睛换一个距离。站起来走一走，让人离开椅子。不计数，也不评分。停完再继续。",
        "工作越来越在屏幕里完成，人却更难从屏幕前走开。到点这一憩，是把眼睛和人先请开一会儿。",
    };

    static readonly string[] EnglishMeaning =
    {
        "The Suwen names five strains: looking too long wears the blood, sitting too long wears the flesh. Eyes held on one place, a person left in a chair — both are strain.",
        "PingQi does only these two things. Look far, so the eyes change distance. Stand up and walk, so you leave the chair. No count, and no score. Stop, then go on.",
        "More of the work is finished on a screen, and it gets harder to walk away. When the time comes, this rest asks the eyes and the person to step away for a while.",
    };

    public AboutPage()
    {
        InitializeComponent();
    }

    public void Restart()
    {
        // Falls back to gray when the palette brush isn't there.
        var soft = TryFindResource("PqSecondary") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
        // The brush is looked up at call time, so a Restart after a theme switch passes the new
        // secondary color.
        Meaning.SetText(Lang.Chinese ? ChineseMeaning : EnglishMeaning, soft);
    }

    public void Refresh()
    {
        var version = UpdateCenter.CurrentVersion;

        NameText.Text = Lang.S("屏憩", "PingQi");
        VersionText.Text = (Lang.Chinese ? "版本 " : "Version ") + version;
        TaglineText.Text = Lang.S("到点提醒你看远处，站起来走一走。",
                                  "When it’s time, look far, then stand and walk.");

        var center = UpdateCenter.Shared;
        // While a check is running the button is disabled, so this page can't start a second Check
        // on top of it.
        var checking = center.State == UpdateState.Checking;
        CheckButton.Content = checking ? Lang.S("正在检查…", "Checking…") : Lang.S("检查更新", "Check for Updates");
        CheckButton.IsEnabled = !checking;

        var available = center.State == UpdateState.Available;
        DownloadButton.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        // The text is set even while the button is collapsed, so it already holds the latest
        // version when Available makes it visible.
        DownloadButton.Content = (Lang.Chinese ? "下载 " : "Download ") + center.LatestVersion;

        // Checking and any other state give null, which collapses the note. For example, Failed
        // shows "Couldn't connect.".
        string? note = center.State switch
        {
            UpdateState.Current => Lang.S("已是最新版本。", "This is the latest version."),
            UpdateState.Available => (Lang.Chinese ? "有新版本 " : "Version ") + center.LatestVersion +
                                     (Lang.Chinese ? "。" : " is available."),
            UpdateState.Failed => Lang.S("没能连上。", "Couldn't connect."),
            _ => null,
        };
        UpdateNote.Text = note ?? "";
        UpdateNote.Visibility = note == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// A click passes true, while the check at startup in App passes false.
    /// </summary>
    void OnCheck(object sender, RoutedEventArgs e) => UpdateCenter.Shared.Check(true);

    void OnDownload(object sender, RoutedEventArgs e) => UpdateCenter.Shared.OpenDownload();
}
