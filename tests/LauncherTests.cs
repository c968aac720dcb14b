using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Each test starts the built launcher under mono as a user does, on the test's display, with
// XDG_DATA_HOME (Mono's LocalApplicationData) in a fresh folder, and reads the log and the run
// folders it left there.
public sealed class LauncherTests : IDisposable
{
    // These machines are slow and noisy; a launcher run normally takes a few seconds.
    private const int Patience = 180000;
    private readonly string dataHome = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    private string AppRoot => Path.Combine(dataHome, "FenlerexRemoteSupport");
    private string LogPath => Path.Combine(AppRoot, "logs", "Fenlerex-employee-launcher.log");
    private string Log => File.Exists(LogPath) ? File.ReadAllText(LogPath) : "";

    [Fact]
    public void CleanExitIsLoggedInOrderAndLeavesNoRunFolder()
    {
        using (Process launcher = StartLauncher("0"))
            Assert.True(launcher.WaitForExit(Patience), "the launcher did not close by itself");
        string log = Log;
        int starting = log.IndexOf(" starting"), started = log.IndexOf(" app_started");
        Assert.True(0 <= starting && starting < started && started < log.IndexOf(" app_exited 0x00000000"), log);
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(AppRoot, "runs")));
    }

    [Fact]
    public void NonZeroExitIsReportedInHex()
    {
        // The error dialog is modal, so the launcher is ended once the line is written.
        WaitForLogLine(StartLauncher("3"), "app_exited 0x00000003");
    }

    [Fact]
    public void LinkedRunsFolderFailsTheLaunchBeforeAnythingIsUnpacked()
    {
        string elsewhere = Directory.CreateDirectory(Path.Combine(dataHome, "elsewhere")).FullName;
        Directory.CreateDirectory(AppRoot);
        Process.Start("ln", "-s \"" + elsewhere + "\" \"" + Path.Combine(AppRoot, "runs") + "\"").WaitForExit();
        WaitForLogLine(StartLauncher("0"), "launch_failed IOException");
        Assert.Empty(Directory.GetFiles(elsewhere, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void LogOver128KilobytesIsRestarted()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
        File.WriteAllText(LogPath, new string('#', 128 * 1024 + 1));
        using (Process launcher = StartLauncher("0"))
            Assert.True(launcher.WaitForExit(Patience), "the launcher did not close by itself");
        Assert.DoesNotContain("#", Log);
        Assert.Contains(" starting", Log);
    }

    public void Dispose()
    {
        // A linked "runs" points inside dataHome, so one recursive delete removes everything.
        if (Directory.Exists(dataHome)) Directory.Delete(dataHome, true);
    }

    private Process StartLauncher(string clientExitCode)
    {
        string launcher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher.exe");
        var info = new ProcessStartInfo("mono", "\"" + launcher + "\"");
        info.UseShellExecute = false;
        info.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
        info.EnvironmentVariables["FENLEREX_STUB_EXIT_CODE"] = clientExitCode;
        return Process.Start(info);
    }

    private void WaitForLogLine(Process launcher, string line)
    {
        using (launcher)
        {
            var clock = Stopwatch.StartNew();
            while (!Log.Contains(line) && !launcher.HasExited && clock.ElapsedMilliseconds < Patience)
                Thread.Sleep(200);
            if (!launcher.HasExited) launcher.Kill();
            launcher.WaitForExit();
        }
        Assert.Contains(line, Log);
    }
}
