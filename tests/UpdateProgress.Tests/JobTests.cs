/*
 * These tests launch UpdateProgress.exe with an app path, a process id, a version and a ready-file
 * path. They then watch for the files it writes in the ready file's folder: the ready file,
 * activity-observed.txt and restart-detected.txt. Run records every process it starts so that
 * Dispose can kill them all. App and Folder give each test fresh temporary folders, and Until
 * polls a condition against a deadline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Each test starts the built UpdateProgress.exe under mono as the installer does, and the SampleApp
// stand-in through stubs/start-app.sh, in folders of its own, and kills what it started.
public abstract class Run : IDisposable {
    /// <summary>
    /// Climbs five levels from the test output folder to the folder holding src and stubs; every
    /// built executable and script path is resolved from it.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    readonly List<Process> started = new List<Process>();

    protected Process Start(string file, params string[] args) {
        var info = new ProcessStartInfo(file) { UseShellExecute = false };
        // ArgumentList passes each entry as one argument, so a blank " " version or a path with
        // spaces arrives intact.
        foreach(string arg in args) info.ArgumentList.Add(arg);
        var process = Process.Start(info);
        started.Add(process);
        return process;
    }

    protected Process Window(params string[] args) {
        var all = new List<string> { Path.Combine(Root, "src/bin/Debug/net48/UpdateProgress.exe") };
        all.AddRange(args);
        return Start("mono", all.ToArray());
    }

    /// <summary>
    /// The script receives the app's folder, not the executable itself.
    /// </summary>
    protected Process StartApp(string app) { return Start(Path.Combine(Root, "stubs/start-app.sh"), Path.GetDirectoryName(app)); }

    // A new app folder holding the built stand-in; returns the path of its SampleApp.exe.
    protected static string App() {
        string app = Path.Combine(Folder(), "SampleApp.exe");
        File.Copy(Path.Combine(Root, "stubs/SampleApp/bin/Debug/net48/SampleApp.exe"), app);
        return app;
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each call makes a new empty folder
    /// under the temp path.
    /// </summary>
    protected static string Folder() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "update-progress-" + Guid.NewGuid().ToString("N"))).FullName; }

    protected static bool Until(Func<bool> condition, int seconds) {
        DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
        // The condition is checked at least once, even with zero seconds, and is rechecked every
        // 100 ms. A false result means it never held before the deadline.
        while(!condition()) { if(DateTime.UtcNow > deadline) return false; Thread.Sleep(100); }
        return true;
    }

    /// <summary>
    /// Kill throws for a process that has already exited; that is swallowed so the remaining
    /// processes are still killed and disposed.
    /// </summary>
    public void Dispose() { foreach(Process process in started) { try { process.Kill(); } catch(Exception) {} process.Dispose(); } }
}

public class Jobs : Run {
    [Fact]
    public void StartWritesTheReadyFileOnceTheWindowIsShown() {
        string ready = Path.Combine(Folder(), "ready");
        Process window = Window(App(), "0", "2.0.0", ready);
        Assert.True(Until(() => File.Exists(ready), 60));
        Assert.False(window.HasExited);
    }

    [Fact]
    public void MalformedArgumentsExitWithTwoAndWriteNoReadyFile() {
        string app = App(), ready = Path.Combine(Folder(), "ready");
        // The cases are: no ready path, a non-numeric id, a blank version, and a nonexistent app.
        // All four share one ready path, since none may create it.
        foreach(string[] args in new[] {
            new[] { app, "0", "2.0.0" }, new[] { app, "old", "2.0.0", ready },
            new[] { app, "0", " ", ready }, new[] { app + ".missing", "0", "2.0.0", ready } }) {
            Process window = Window(args);
            Assert.True(window.WaitForExit(60000));
            Assert.Equal(2, window.ExitCode);
            Assert.False(File.Exists(ready));
        }
    }

    [Fact]
    public void FileWrittenUnderTheAppFolderRecordsActivity() {
        string app = App(), state = Folder(), ready = Path.Combine(state, "ready");
        Window(app, "0", "2.0.0", ready);
        Assert.True(Until(() => File.Exists(ready), 60));
        string lib = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(app), "lib")).FullName;
        File.WriteAllText(Path.Combine(lib, "new.dll"), "new");
        // The change is made inside the app folder, but the record appears beside the ready file.
        Assert.True(Until(() => File.Exists(Path.Combine(state, "activity-observed.txt")), 30));
    }

    [Fact]
    public void RestartIsDetectedAndTheWindowClosesTwoSecondsLater() {
        string app = App(), state = Folder(), ready = Path.Combine(state, "ready"), marker = Path.Combine(state, "restart-detected.txt");
        Process old = StartApp(app);
        Process window = Window(app, old.Id.ToString(), "2.0.0", ready);
        Assert.True(Until(() => File.Exists(ready), 60));
        // For four seconds, with only the first instance running, no restart may be reported.
        Assert.False(Until(() => File.Exists(marker), 4));
        StartApp(app);
        Assert.True(Until(() => File.Exists(marker), 60));
        Stopwatch seen = Stopwatch.StartNew();
        Assert.True(window.WaitForExit(30000));
        // Allows slack below two seconds because the stopwatch starts only after polling has seen
        // the marker.
        Assert.True(seen.Elapsed.TotalSeconds > 1.5);
        Assert.Equal(0, window.ExitCode);
    }

    [Fact]
    public void OnlyTheAppFromItsOwnPathWithTheExpectedVersionCounts() {
        string app = App(), prefix = Folder(), other = Folder();
        // A copy running from a different folder must not count for either window.
        StartApp(App());
        // "2.0" counts as matching 2.0.0 because a dot follows it there.
        Window(app, "0", "2.0", Path.Combine(prefix, "ready"));
        // "2." starts 2.0.0, but not followed by a dot: not the expected version.
        Window(app, "0", "2.", Path.Combine(other, "ready"));
        Assert.True(Until(() => File.Exists(Path.Combine(prefix, "ready")) && File.Exists(Path.Combine(other, "ready")), 60));
        Assert.False(Until(() => File.Exists(Path.Combine(prefix, "restart-detected.txt")), 4));
        StartApp(app);
        Assert.True(Until(() => File.Exists(Path.Combine(prefix, "restart-detected.txt")), 60));
        Assert.False(Until(() => File.Exists(Path.Combine(other, "restart-detected.txt")), 4));
    }
}

public class WaitRunsOut : Run {
    [Fact]
    public void AfterThreeMinutesALaterStartIsNoLongerDetected() {
        string app = App(), state = Folder(), ready = Path.Combine(state, "ready");
        Process window = Window(app, "0", "2.0.0", ready);
        Assert.True(Until(() => File.Exists(ready), 60));
        // 185 seconds is five seconds past three minutes; the window must still be running
        // afterwards.
        Thread.Sleep(TimeSpan.FromSeconds(185));
        StartApp(app);
        Assert.False(Until(() => File.Exists(Path.Combine(state, "restart-detected.txt")), 5));
        Assert.False(window.HasExited);
    }
}
