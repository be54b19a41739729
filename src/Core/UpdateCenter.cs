/*
 * Asks the release feed for the latest version and remembers the answer for the menu and the About
 * page, raising Changed at each step. The feed is a small JSON document, such as
 * {"version": "1.2.0", "url": "https://…/PingQi-1.2.0.zip"}; PINGQI_UPDATE_URL, when set, replaces
 * the feed's address. Check is started on the UI thread, so Changed is raised there too, and it
 * catches every failure itself, since nothing awaits it.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;

namespace PingQi.Core;

public enum UpdateState { Idle, Checking, Current, Available, Failed }

public sealed class UpdateCenter
{
    private const string FeedUrl = "https://pingqi.example/update.json";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private string? downloadUrl;

    public static UpdateCenter Shared { get; } = new();

    /// <summary>The app's own version, as "1.0.0".</summary>
    public static string CurrentVersion { get; } = typeof(UpdateCenter).Assembly.GetName().Version!.ToString(3);

    public UpdateState State { get; private set; }
    public string? LatestVersion { get; private set; }
    public event Action? Changed;

    /// <summary>
    /// A failed check after a click ends Failed; the quiet check at start goes back to the state it
    /// had, so no error note shows.
    /// </summary>
    public async void Check(bool userInitiated)
    {
        var before = State;
        SetState(UpdateState.Checking);
        try
        {
            var feed = await Http.GetFromJsonAsync<Feed>(Environment.GetEnvironmentVariable("PINGQI_UPDATE_URL") ?? FeedUrl);
            var latest = Version.Parse(feed!.Version);
            LatestVersion = feed.Version;
            downloadUrl = feed.Url;
            SetState(latest > Version.Parse(CurrentVersion) ? UpdateState.Available : UpdateState.Current);
        }
        catch (Exception)
        {
            SetState(userInitiated ? UpdateState.Failed : before);
        }
    }

    /// <summary>Opens the feed's download address in the default browser.</summary>
    public void OpenDownload()
    {
        if (downloadUrl is not null) Process.Start(new ProcessStartInfo(downloadUrl) { UseShellExecute = true });
    }

    private void SetState(UpdateState state)
    {
        State = state;
        Changed?.Invoke();
    }

    private sealed record Feed(string Version, string Url);
}
