/*
 * Runs one instance per session and wires the shared AppModel to the rest panels, tray icon, menu
 * and settings windows. Model and update-center changes all go to OnModelChanged, which refreshes
 * each surface that is open; a Windows General preference change re-themes the windows. The
 * callbacks are hooked before model.Start, so any change or notice that Start raises already has a
 * receiver. App.xaml sets explicit shutdown, so closing windows never ends the process; only Quit
 * or a second instance calls Shutdown.
 */
using System.Windows;
using PingQi.Core;
using PingQi.Platform;
using PingQi.Views;

namespace PingQi;

public partial class App
{
    Mutex? single;
    readonly RestPanels panels = new();
    TrayIcon? tray;
    HotKey? hotKey;
    MenuWindow? menu;
    SettingsWindow? settings;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The mutex starts out owned. owned is false when another process in this session already
        // holds it, and this instance then exits at once. It is kept in a field and held until
        // OnExit disposes it.
        single = new Mutex(true, @"Local\PingQi.Windows", out var owned);
        if (!owned) { Shutdown(); return; }

        var model = AppModel.Shared;
        model.SyncPanels = panels.Sync;
        menu = new MenuWindow(model, OpenSettings, Quit);
        tray = new TrayIcon(model, () => menu.Toggle(), OpenSettings, Quit);
        model.Notify = (title, body) => tray.ShowNotice(title, body);
        model.Changed += OnModelChanged;
        UpdateCenter.Shared.Changed += OnModelChanged;
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnPreferenceChanged;

        model.Start();
        hotKey = new HotKey(model.BeginQuickRest);
        hotKey.Install();
        UpdateCenter.Shared.Check(false);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // SystemEvents is static and would keep this handler alive, so it is unhooked first.
        Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnPreferenceChanged;
        hotKey?.Dispose();
        tray?.Dispose();
        AppModel.Shared.Stop();
        single?.Dispose();
        base.OnExit(e);
    }

    void OnModelChanged()
    {
        tray?.Update();
        if (menu is { IsVisible: true }) menu.Refresh();
        settings?.Refresh();
    }

    void OnPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
    {
        if (e.Category != Microsoft.Win32.UserPreferenceCategory.General) return;
        // The work is queued onto the UI dispatcher, so the windows are only touched on their own
        // thread.
        Dispatcher.BeginInvoke(() =>
        {
            menu?.ApplyTheme();
            settings?.ApplyTheme();
        });
    }

    void OpenSettings()
    {
        if (settings == null)
        {
            settings = new SettingsWindow(AppModel.Shared);
            // A closed WPF window can't be shown again, so clearing the field makes the next
            // OpenSettings build a fresh one.
            settings.Closed += (_, _) => settings = null;
        }
        settings.Show();
        if (settings.WindowState == WindowState.Minimized) settings.WindowState = WindowState.Normal;
        settings.Activate();
    }

    void Quit()
    {
        // The rest panels are hidden first, so no full-screen card is left up while the app shuts
        // down.
        panels.Hide();
        Shutdown();
    }
}
