/*
 * Builds AppModels the way AppModel.Shared is built, through its private constructor, from a
 * snapshot the test saved first. The store lives in a temporary folder for the whole run (on Linux
 * the application-data folder follows XDG_CONFIG_HOME), and the tests run one at a time, since
 * AppModel.Shared, Lang.Choice and UpdateCenter.Shared are shared.
 */
using System.Runtime.CompilerServices;
using PingQi.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PingQi.Tests;

internal static class TestModel
{
    [ModuleInitializer]
    internal static void UseTemporaryStore()
    {
        var folder = Directory.CreateTempSubdirectory("pingqi-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(folder, true);
        // Built now, so it never loads a store in the middle of a test.
        _ = AppModel.Shared;
    }

    public static string StoreFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PingQi", "state.json");

    /// <summary>Saves a snapshot (English, sound off, then the test's edits) and builds a model from it.</summary>
    public static AppModel Fresh(Action<Snapshot>? edit = null)
    {
        var snapshot = new Snapshot { SoundEnabled = false, Language = "en" };
        edit?.Invoke(snapshot);
        SnapshotStore.Save(snapshot);
        return Reopen();
    }

    /// <summary>A model built from whatever the store holds, as on the app's next start.</summary>
    public static AppModel Reopen() => (AppModel)Activator.CreateInstance(typeof(AppModel), nonPublic: true)!;

    /// <summary>A saved time: seconds since the Unix epoch, this many seconds from now.</summary>
    public static double At(double secondsFromNow) => (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds + secondsFromNow;
}
