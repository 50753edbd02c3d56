using GallaVio.Core;

namespace Volli.Tests;

/// <summary>
/// Entry point of this test assembly's apphost: `Volli.Tests update` runs one check, download and
/// verify through AutoUpdater and prints the final status and error (AutoUpdaterTests).
/// </summary>
public static class UpdateChild
{
    public static void Main(string[] args)
    {
        if (args is not ["update"])
            return;
        var updater = new AutoUpdater();
        updater.StartBackgroundCheck();
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (updater.Snapshot.Status is UpdateStatus.Checking && DateTime.UtcNow < deadline)
            Thread.Sleep(20);
        updater.BeginDownloadAndInstall();
        while (updater.Snapshot.Status is UpdateStatus.Downloading && DateTime.UtcNow < deadline)
            Thread.Sleep(20);
        var snapshot = updater.Snapshot;
        Console.WriteLine($"{snapshot.Status} {snapshot.ErrorMessage}");
    }
}
