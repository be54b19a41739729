/*
 * Drives UpdateCenter.Check against a feed served on a local port, which PINGQI_UPDATE_URL points
 * to. The helper subscribes to Changed before starting the check and waits for the state to leave
 * Checking. UpdateCenter.Shared keeps its state between calls, and the second test relies on that.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using PingQi.Core;

namespace PingQi.Tests;

/// <summary>The update check against a release feed that the test serves on 127.0.0.1.</summary>
public class UpdateTests
{
    [Fact]
    public async Task CheckComparesTheFeedsVersionWithTheAppsOwn()
    {
        Assert.Equal(UpdateState.Available, await Check(userInitiated: false, serving: "1.10.0"));
        Assert.Equal("1.10.0", UpdateCenter.Shared.LatestVersion);
        // Serving the app's own version must give Current.
        Assert.Equal(UpdateState.Current, await Check(userInitiated: true, serving: UpdateCenter.CurrentVersion));
    }

    [Fact]
    public async Task AFailedCheckShowsOnlyAfterAClick()
    {
        // This first call sets the state to Current, so the next line can show that a background
        // failure leaves it unchanged.
        await Check(userInitiated: true, serving: UpdateCenter.CurrentVersion);
        Assert.Equal(UpdateState.Current, await Check(userInitiated: false, serving: null));
        Assert.Equal(UpdateState.Failed, await Check(userInitiated: true, serving: null));
    }

    /// <summary>Points the feed at a free local port, serves one answer there unless serving is null, and waits for the check to end.</summary>
    private static async Task<UpdateState> Check(bool userInitiated, string? serving)
    {
        // Port 0 lets the OS choose a free port. It is released at once so that HttpListener can
        // bind to it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("PINGQI_UPDATE_URL", $"http://127.0.0.1:{port}/update.json");

        using var listener = new HttpListener();
        // With serving null nothing listens on the port, so the request fails.
        if (serving is not null)
        {
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
        }
        var center = UpdateCenter.Shared;
        // Continuations run asynchronously, so awaiting code never runs inside the Changed
        // handler.
        var ended = new TaskCompletionSource<UpdateState>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnChanged() { if (center.State != UpdateState.Checking) ended.TrySetResult(center.State); }
        center.Changed += OnChanged;
        try
        {
            center.Check(userInitiated);
            if (serving is not null)
            {
                var context = await listener.GetContextAsync();
                var body = Encoding.UTF8.GetBytes($"{{\"version\":\"{serving}\",\"url\":\"http://127.0.0.1:{port}/PingQi.zip\"}}");
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
            // If the check never ends, the 30-second limit throws instead of hanging the run.
            return await ended.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally
        {
            // The center is shared, so the handler is removed to keep it from firing in later
            // checks.
            center.Changed -= OnChanged;
        }
    }
}
