/*
 * Shows a small status window while an update installs, and closes it once the updated app has
 * started. Watcher callbacks queue the names of changed files under the executable's folder. A
 * half-second timer moves those names into the activity list, writes marker files next to the
 * ready file, and checks for a new process. When a new process is found, the window closes about
 * two seconds later. After three minutes without one, it stops checking and lets the user close
 * it.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal sealed class UpdateProgress : Form {
    readonly Label status = new Label();
    readonly Label detail = new Label();
    readonly ListBox activity = new ListBox();
    readonly ProgressBar progress = new ProgressBar();
    readonly Timer timer = new Timer();
    /// <summary>
    /// Watcher events arrive off the UI thread, so names pass through this queue and only the timer
    /// touches the list box.
    /// </summary>
    readonly ConcurrentQueue<string> pending = new ConcurrentQueue<string>();
    readonly string executable;
    readonly string expectedVersion;
    readonly string stateDirectory;
    readonly int previousPid;
    readonly DateTime started = DateTime.UtcNow;
    FileSystemWatcher watcher;
    bool restartSeen;
    bool activitySeen;
    DateTime restartAt;

    UpdateProgress(string executablePath, int oldPid, string version, string readyPath) {
        executable = Path.GetFullPath(executablePath);
        previousPid = oldPid;
        expectedVersion = version;
        stateDirectory = Path.GetDirectoryName(readyPath);
        Text = "BeaconMend update";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; MinimizeBox = false; ControlBox = false;
        ClientSize = new Size(440, 260);
        BackColor = Color.FromArgb(18, 29, 40);
        Font = new Font("Segoe UI", 9F);
        var eyebrow = new Label { Text = "BEACONMEND UPDATE", ForeColor = Color.FromArgb(142,185,209), AutoSize = true, Location = new Point(22,18), Font = new Font("Segoe UI",9F,FontStyle.Bold) };
        status.Text = "Installing your update"; status.ForeColor = Color.FromArgb(160,240,215);
        status.Font = new Font("Segoe UI",15F,FontStyle.Bold); status.SetBounds(22,46,400,32);
        detail.Text = "Please keep this window open."; detail.ForeColor = Color.FromArgb(178,199,214);
        detail.SetBounds(23,83,390,20);
        progress.Style = ProgressBarStyle.Marquee; progress.MarqueeAnimationSpeed = 30;
        progress.SetBounds(23,112,394,7);
        var heading = new Label { Text = "RECENT INSTALL ACTIVITY", ForeColor = Color.FromArgb(127,169,190), AutoSize = true, Location = new Point(23,132), Font = new Font("Segoe UI",8F,FontStyle.Bold) };
        activity.SetBounds(23,154,394,78); activity.BackColor = Color.FromArgb(7,22,25);
        activity.ForeColor = Color.FromArgb(157,231,207); activity.BorderStyle = BorderStyle.FixedSingle;
        activity.Font = new Font("Consolas",9F); activity.Items.Add("Waiting for installation activity...");
        Controls.AddRange(new Control[] { eyebrow,status,detail,progress,heading,activity });
        // The ready file is written only after the window is first shown, so its existence means
        // the dialog is on screen.
        Shown += delegate { File.WriteAllText(readyPath, "ready"); };
        try {
            // Watches the executable's whole folder tree; if the watcher can't be created, the
            // dialog still runs and just reports that activity is unavailable.
            watcher = new FileSystemWatcher(Path.GetDirectoryName(executable));
            watcher.IncludeSubdirectories = true;
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;
            watcher.Created += OnFile; watcher.Changed += OnFile; watcher.Renamed += OnFile;
            watcher.Error += delegate { pending.Enqueue("File activity temporarily unavailable"); };
            watcher.EnableRaisingEvents = true;
        } catch(Exception) { pending.Enqueue("File activity unavailable; update is continuing"); }
        timer.Interval = 500;
        timer.Tick += OnTick;
        timer.Start();
    }

    void OnFile(object sender, FileSystemEventArgs e) {
        string name = Path.GetFileName(e.FullPath);
        if(!string.IsNullOrWhiteSpace(name) && pending.Count < 100) pending.Enqueue(name);
    }

    void OnTick(object sender, EventArgs e) {
        string item;
        // Drains at most 8 entries per 500 ms tick, so at most 16 lines per second reach the list.
        for(int i=0;i<8 && pending.TryDequeue(out item);++i) {
            // The watcher status messages start with "File activity ", so they never count as
            // install activity; the marker is written only on the first real file name.
            if(!activitySeen && !item.StartsWith("File activity ")) { activitySeen = true; WriteMarker("activity-observed.txt"); }
            if(activity.Items.Count==1 && activity.Items[0].ToString().StartsWith("Waiting")) activity.Items.Clear();
            // Skips a name equal to the last one shown, such as repeated Changed events for one
            // file; the list is then trimmed to its 50 newest lines.
            if(activity.Items.Count==0 || activity.Items[activity.Items.Count-1].ToString()!=item) activity.Items.Add(item);
            while(activity.Items.Count>50) activity.Items.RemoveAt(0);
            activity.TopIndex=Math.Max(0,activity.Items.Count-1);
        }
        // After a restart is detected, the timer keeps ticking until two seconds have passed, so
        // the window closes on roughly the fourth tick.
        if(restartSeen) { if((DateTime.UtcNow-restartAt).TotalSeconds>=2) Close(); return; }
        if(NewVersionRunning()) {
            restartSeen=true; restartAt=DateTime.UtcNow; status.Text="BeaconMend is restarting";
            detail.Text="Your updated app is opening."; WriteMarker("restart-detected.txt"); return;
        }
        // Stopping the timer ends all further checks; enabling the control box is the only way the
        // user can then close the window.
        if((DateTime.UtcNow-started).TotalMinutes>=3) {
            timer.Stop(); progress.Style=ProgressBarStyle.Blocks; status.Text="Update could not be confirmed";
            status.ForeColor=Color.FromArgb(255,202,146); detail.Text="Wait, then open BeaconMend to check the version."; ControlBox=true;
        }
    }

    void WriteMarker(string name) {
        try { File.WriteAllText(Path.Combine(stateDirectory, name), "observed"); } catch(Exception) {}
    }

    bool NewVersionRunning() {
        string name=Path.GetFileNameWithoutExtension(executable);
        foreach(Process process in Process.GetProcessesByName(name)) {
            using(process) {
                try {
                    // Skips the old process and any same-named process run from a different path;
                    // reading MainModule can throw, and that process is skipped.
                    if(process.Id==previousPid || !string.Equals(process.MainModule.FileName,executable,StringComparison.OrdinalIgnoreCase)) continue;
                    string version=FileVersionInfo.GetVersionInfo(executable).ProductVersion ?? "";
                    // Matches exactly or by dotted prefix: expected "2.4" accepts "2.4" and
                    // "2.4.1" but not "2.40".
                    if(version==expectedVersion || version.StartsWith(expectedVersion+".")) return true;
                } catch(Exception) {}
            }
        }
        return false;
    }
    protected override void OnFormClosed(FormClosedEventArgs e) { timer.Stop(); if(watcher!=null) watcher.Dispose(); base.OnFormClosed(e); }

    [STAThread]
    static int Main(string[] args) {
        int pid;
        // Expects the executable path, old process id, expected version and ready-file path;
        // returns 2 on any bad argument, without showing a window.
        if(args.Length!=4 || !int.TryParse(args[1],out pid) || string.IsNullOrWhiteSpace(args[2]) || !File.Exists(args[0])) return 2;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new UpdateProgress(args[0], pid, args[2], args[3]));
        return 0;
    }
}
