/*
 * Checks the updater against a local update server: a background check must report Available only
 * when the served version is newer than the running one. A child process of this test assembly's
 * apphost, started with "update", must refuse a download whose hash does not match and one whose
 * manifest has no hash, leaving its temp folder empty. A table of version pairs pins the
 * comparison rules. Each server takes its own port and is passed in through VOLLI_UPDATE_URL.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using GallaVio.Core;
using Xunit;

namespace Volli.Tests;

public class AutoUpdaterTests
{
    /// <summary>
    /// Interlocked.Increment returns the new value, so the first server gets 18761 and concurrent
    /// cases never share a port.
    /// </summary>
    private static int _nextPort = 18760;

    /// <summary>
    /// Polls every 20 ms for up to 20 s; on timeout it still returns the current snapshot, so the
    /// assertion shows the status the updater was stuck in.
    /// </summary>
    private static UpdateSnapshot WaitFor(AutoUpdater updater, params UpdateStatus[] states)
    {
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed < TimeSpan.FromSeconds(20))
        {
            var snapshot = updater.Snapshot;
            if (states.Contains(snapshot.Status))
                return snapshot;
            Thread.Sleep(20);
        }
        return updater.Snapshot;
    }

    [Theory]
    [InlineData("9.1.0", UpdateStatus.Available)]
    [InlineData("1.0.0", UpdateStatus.UpToDate)]
    public void CheckAgainstTheLocalServerReportsNewerVersionsOnly(string served, UpdateStatus expected)
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "new build");
        using var server = new UpdateServer.UpdateServer(file, served, Interlocked.Increment(ref _nextPort));
        Environment.SetEnvironmentVariable("VOLLI_UPDATE_URL", server.ManifestUrl);
        try
        {
            var updater = new AutoUpdater();
            updater.StartBackgroundCheck();
            var snapshot = WaitFor(updater, UpdateStatus.Available, UpdateStatus.UpToDate, UpdateStatus.Idle);
            Assert.Equal(expected, snapshot.Status);
            if (expected == UpdateStatus.Available)
                Assert.Equal(served, snapshot.AvailableVersion);
        }
        finally
        {
            // The variable is process-wide, so it is cleared in finally to keep later tests from
            // reaching this server.
            Environment.SetEnvironmentVariable("VOLLI_UPDATE_URL", null);
            File.Delete(file);
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ChecksumMismatchOrNoChecksumFailsAndLeavesNothingBehind(bool manifestHasChecksum)
    {
        // The download only runs from an apphost (under `dotnet` it stops at "Dev mode"), so this
        // test runs the updater in this test assembly's own apphost, with a temp folder of its own.
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "new build");
        using var server = new UpdateServer.UpdateServer(file, "9.2.0", Interlocked.Increment(ref _nextPort));
        // The server is built while the file reads "new build", so the bytes it now serves no
        // longer match its manifest's hash.
        File.AppendAllText(file, " tampered after the manifest was made");
        string temp = Directory.CreateTempSubdirectory().FullName;
        // The same download, named by a manifest that has no sha256 field.
        using var bare = new HttpListener();
        string bareUrl = $"http://127.0.0.1:{Interlocked.Increment(ref _nextPort)}/";
        bare.Prefixes.Add(bareUrl);
        bare.Start();
        // Answers a single request; the url swaps the manifest path for the download path, so both
        // cases fetch the same tampered file.
        _ = Task.Run(() =>
        {
            using var response = bare.GetContext().Response;
            response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(new { version = "9.2.0", url = server.ManifestUrl.Replace("api/version", "download/" + Path.GetFileName(file)) }));
        });
        try
        {
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Volli.Tests"), "update")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            start.Environment["VOLLI_UPDATE_URL"] = manifestHasChecksum ? server.ManifestUrl : bareUrl;
            // Whatever the updater writes lands in this empty folder, so the last assertion
            // catches any leftover file.
            start.Environment["TMPDIR"] = temp;
            using var child = Process.Start(start)!;
            string output = child.StandardOutput.ReadToEnd();
            child.WaitForExit();
            // A manifest without a hash must fail with the very same message.
            Assert.Equal("Failed Checksum mismatch", output.Trim());
            Assert.Empty(Directory.GetFileSystemEntries(temp));
        }
        finally
        {
            File.Delete(file);
            Directory.Delete(temp, true);
        }
    }

    /// <summary>
    /// Per these cases, a leading "v" is accepted, equal or pre-release versions are not newer, an
    /// unparseable remote never is, and an unparseable current version loses to any valid remote.
    /// </summary>
    [Theory]
    [InlineData("1.0.0", "v1.0.1", true)]
    [InlineData("1.0.0", "1.0.0", false)]
    [InlineData("1.0.0", "1.0.0-beta", false)]
    [InlineData("1.0.0", "1.1.0+build.7", true)]
    [InlineData("2.0.0", "1.9.9", false)]
    [InlineData("1.0.0", "not-a-version", false)]
    [InlineData("garbage", "0.0.1", true)]
    public void RemoteVersionRules(string current, string remote, bool newer)
        => Assert.Equal(newer, AutoUpdater.IsRemoteNewer(current, remote));
}
