/*
 * Runs an embedded installer, either headless through a verification switch or behind a progress
 * window. Execute unpacks two manifest resources into a fresh folder under the user's temp
 * directory. It checks the payload's SHA-256 against a fixed digest, then runs the unpacked script
 * in a hidden Windows PowerShell and removes the folder afterwards. Progress flows from both the
 * unpacking and the script's own progress lines through Report into whatever callback is set in
 * Progress. SetupWindow sets that callback while it runs Execute on a pool thread and marshals
 * every update back to the UI thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal static class ReleaseSetup {
  /// <summary>
  /// Started at type initialisation so the UI-ready line can report the milliseconds from startup
  /// to the window being shown.
  /// </summary>
  internal static readonly Stopwatch Boot = Stopwatch.StartNew();
  /// <summary>
  /// Set only by SetupWindow while a run is in progress; while it is null, Report records values
  /// but neither prints nor forwards them.
  /// </summary>
  internal static Action<int, string> Progress;
  internal static bool Verify;
  internal static bool AutoVerify;
  /// <summary>
  /// Exit codes: 0 success, 1 unknown option or failure, 2 another instance holds the installation
  /// mutex.
  /// </summary>
  [STAThread]
  private static int Main(string[] args) {
    // Exactly one argument is accepted; "--verify-only" and "--verify-ui-auto" both imply Verify,
    // and any other argument or more than one shows an error and returns 1.
    bool noninteractiveVerification = args.Length == 1 && args[0] == "--verify-only";
    AutoVerify = args.Length == 1 && args[0] == "--verify-ui-auto";
    Verify = noninteractiveVerification || AutoVerify || (args.Length == 1 && args[0] == "--verify-ui");
    if (args.Length > 0 && !Verify) {
      MessageBox.Show("Unbekannte Setup-Option.", "QUAROTIX Kreativcenter");
      return 1;
    }
    // Headless verification skips the mutex and the window, and writes a failure message to
    // stderr, so it can run even while an interactive setup is open.
    if (noninteractiveVerification) {
      try { return Execute(false); }
      catch (Exception ex) {
        Console.Error.WriteLine(ex.Message);
        return 1;
      }
    }
    bool first;
    // The Local\ prefix scopes the mutex to the current logon session; "first" is false when
    // another setup in that session already owns it.
    using (Mutex mutex = new Mutex(true, @"Local\QUAROTIX.Kreativcenter.Installation", out first)) {
      if (!first) {
        if (AutoVerify) {
          Console.WriteLine("QUAROTIX_SETUP_ALREADY_RUNNING");
          return 2;
        }
        MessageBox.Show("Das QUAROTIX-Setup läuft bereits. Bitte das vorhandene Installationsfenster verwenden.",
          "QUAROTIX-Setup läuft bereits", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return 2;
      }
      try {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using (SetupWindow window = new SetupWindow()) {
          Application.Run(window);
          // Stays 0 if the window is closed without starting, because Result is only assigned by a
          // finished run.
          return window.Result;
        }
      }
      finally { mutex.ReleaseMutex(); }
    }
  }
  /// <summary>
  /// managed is true only when called from SetupWindow; when false, the script's captured stdout
  /// and stderr are echoed to this process's console after it exits.
  /// </summary>
  internal static int Execute(bool managed) {
    string systemTemp = Path.GetFullPath(Path.GetTempPath());
    // A new GUID per run gives a folder name that the cleanup below recognises by its prefix.
    string temp = Path.Combine(systemTemp, "QUAROTIX-Setup-" + Guid.NewGuid().ToString("N"));
    try {
      Report(2, "Setup vorbereiten …");
      Directory.CreateDirectory(temp);
      string zip = Path.Combine(temp, "quarotix.zip");
      // Only the payload extraction reports progress (3–24 %); the script is small and copied
      // silently. CreateNew makes extraction fail rather than overwrite an existing file.
      Extract("racpayload", zip, true);
      Extract("racinstaller", Path.Combine(temp, "install.ps1"), false);
      Report(25, "Installationspaket auf Unversehrtheit prüfen …");
      using (FileStream payload = File.OpenRead(zip))
      using (SHA256 hash = SHA256.Create()) {
        byte[] buffer = new byte[1048576];
        int read;
        long total = 0;
        while ((read = payload.Read(buffer, 0, buffer.Length)) > 0) {
          hash.TransformBlock(buffer, 0, read, buffer, 0);
          total += read;
          // Hashing maps to 25–35 %; for example, after half the file has been read, 25 + 10 * 0.5
          // gives 30.
          Report(25 + (int)(10L * total / payload.Length), "Installationspaket auf Unversehrtheit prüfen …");
        }
        // TransformFinalBlock with an empty array finishes the digest so hash.Hash becomes
        // readable.
        hash.TransformFinalBlock(new byte[0], 0, 0);
        // Formats the digest as lowercase hex without separators, the same form as the expected
        // value it is compared with.
        string observed = BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant();
        if (observed != "8926e78f9eddd483be9a1dc67fed3f3e93f8a83187836be285a2021851f45fdb")
          throw new Exception("Das Installationspaket ist beschädigt. Bitte erneut von der QUAROTIX-Webseite herunterladen.");
      }
      ProcessStartInfo start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
        "WindowsPowerShell\\v1.0\\powershell.exe"));
      // -VerifyOnly and -ManagedUI pass the two modes on to the script; the path is quoted because
      // the temp directory may contain spaces.
      start.Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" +
        Path.Combine(temp, "install.ps1") + "\"" + (Verify ? " -VerifyOnly" : "") + (managed ? " -ManagedUI" : "");
      start.UseShellExecute = false;
      start.CreateNoWindow = true;
      start.WindowStyle = ProcessWindowStyle.Hidden;
      // The child process starts without the caller's PSModulePath, so the script does not inherit
      // the parent's module search path.
      start.EnvironmentVariables.Remove("PSModulePath");
      start.RedirectStandardOutput = true;
      start.RedirectStandardError = true;
      start.StandardOutputEncoding = new UTF8Encoding(false);
      start.StandardErrorEncoding = new UTF8Encoding(false);

      using (Process process = new Process()) {
        process.StartInfo = start;
        process.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) {
          if (e.Data == null) return;
          // Script lines of the form QUAROTIX_SETUP_PROGRESS|value|message are turned into
          // progress. Split stops at 3 fields, so the message may itself contain '|'. A malformed
          // progress line is dropped instead of being added to Output.
          if (e.Data.StartsWith("QUAROTIX_SETUP_PROGRESS|", StringComparison.Ordinal)) {
            string[] fields = e.Data.Split(new[] { '|' }, 3);
            int value;
            if (fields.Length == 3 && int.TryParse(fields[1], out value)) {
              Report(value, fields[2]);
              return;
            }
          } else {
            // Output and Errors are appended from thread-pool callbacks, hence the locks.
            lock (Output) Output.AppendLine(e.Data);
          }
        };
        process.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) {
          if (e.Data != null) lock (Errors) Errors.AppendLine(e.Data);
        };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // The parameterless WaitForExit also waits for the asynchronous stdout and stderr readers
        // to reach end of stream, so Output and Errors are complete afterwards.
        process.WaitForExit();
        if (!managed) {
          Console.Write(Output.ToString());
          Console.Error.Write(Errors.ToString());
        }
        // A non-zero exit code becomes an exception whose message is the script's entire stderr,
        // or a generic hint when stderr is empty.
        if (process.ExitCode != 0) throw new Exception(Errors.Length > 0 ? Errors.ToString() :
          "Die Installation konnte nicht abgeschlossen werden. Bitte prüfe, ob das Kreativcenter geschlossen ist.");
        Report(99, "Temporäre Setup-Dateien aufräumen …");
        return 0;
      }
    } finally {
      // The folder is deleted only if it sits directly in the system temp directory, carries the
      // setup prefix, exists, and is not a reparse point; otherwise it is left in place.
      string fullTemp = Path.GetFullPath(temp);
      string parent = Path.GetDirectoryName(fullTemp).TrimEnd(Path.DirectorySeparatorChar);
      if (parent == systemTemp.TrimEnd(Path.DirectorySeparatorChar) &&
          Path.GetFileName(fullTemp).StartsWith("QUAROTIX-Setup-", StringComparison.Ordinal) &&
          Directory.Exists(fullTemp) &&
          (File.GetAttributes(fullTemp) & FileAttributes.ReparsePoint) == 0) {
        Directory.Delete(fullTemp, true);
      }
    }
  }
  /// <summary>
  /// Copies a manifest resource to target in 1 MiB chunks; a missing resource raises an "incomplete
  /// package" error.
  /// </summary>
  private static void Extract(string resource, string target, bool track) {
    using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)) {
      if (input == null) throw new Exception("Das Installationspaket ist unvollständig.");
      using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write)) {
        byte[] buffer = new byte[1048576];
        int read;
        long copied = 0;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
          output.Write(buffer, 0, read);
          copied += read;
          // Maps the copy into 3–24 %; for example, three quarters copied gives 3 + 21 * 0.75,
          // which is 18 after integer truncation.
          if (track) Report(3 + (int)(21L * copied / input.Length), "Installationspaket vorbereiten …");
        }
      }
    }
  }
  private static readonly StringBuilder Output = new StringBuilder();
  private static readonly StringBuilder Errors = new StringBuilder();
  /// <summary>
  /// Holds the last reported pair so repeated identical reports, such as one per chunk with an
  /// unchanged percentage, are suppressed.
  /// </summary>
  private static int lastValue = -1;
  private static string lastMessage = "";
  internal static void Report(int value, string message) {
    // Clamps values to 0–99; 100 % is shown only by the window once Execute has returned
    // successfully.
    value = Math.Max(0, Math.Min(99, value));
    if (value == lastValue && message == lastMessage) return;
    lastValue = value;
    lastMessage = message;
    Action<int, string> progress = Progress;
    if (progress != null) {
      // In verify modes each forwarded update is also echoed to the console in the same
      // pipe-separated format the script emits.
      if (Verify) Console.WriteLine("QUAROTIX_SETUP_PROGRESS|" + value + "|" + message);
      progress(value, message);
    }
  }
  internal static Icon ReadIcon() {
    using (Stream icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("racicon")) {
      if (icon == null) throw new Exception("Das QUAROTIX-Symbol fehlt im Setup.");
      // The clone is returned so the icon remains usable after the resource stream and the
      // temporary Icon are disposed.
      using (Icon embedded = new Icon(icon)) return (Icon)embedded.Clone();
    }
  }
}

/// <summary>
/// Two-button progress window. Primary starts the run and, once it has finished, closes the window.
/// Secondary cancels only while idle. Closing is blocked while a run is active.
/// </summary>
internal sealed class SetupWindow : Form {
  private readonly Label status;
  private readonly Label detail;
  private readonly Label percent;
  private readonly ProgressBar bar;
  private readonly Button primary;
  private readonly Button secondary;
  /// <summary>
  /// running is true between the start click and the completion callback; finished is true only
  /// after it, and switches the primary button to closing the window.
  /// </summary>
  private bool running;
  private bool finished;
  public int Result;
  public SetupWindow() {
    Text = "QUAROTIX Kreativcenter – Installation";
    Icon = ReleaseSetup.ReadIcon();
    StartPosition = FormStartPosition.CenterScreen;
    ClientSize = new Size(660, 400);
    MinimumSize = new Size(660, 440);
    MaximizeBox = false;
    FormBorderStyle = FormBorderStyle.FixedSingle;
    AutoScaleDimensions = new SizeF(96F, 96F);
    AutoScaleMode = AutoScaleMode.Dpi;
    Font = new Font("Segoe UI", 10F);
    BackColor = Color.FromArgb(247, 249, 252);

    Panel header = new Panel { Dock = DockStyle.Top, Height = 104, BackColor = Color.FromArgb(17, 28, 43) };
    PictureBox icon = new PictureBox { Location = new Point(22, 22), Size = new Size(60, 60),
      Image = Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom };
    header.Controls.Add(icon);
    header.Controls.Add(new Label { Text = "QUAROTIX Kreativcenter",
      ForeColor = Color.White, Font = new Font("Segoe UI", 20F, FontStyle.Bold), AutoSize = true, Location = new Point(100, 20) });
    header.Controls.Add(new Label { Text = "Version 0.2.26 · Windows-Installation",
      ForeColor = Color.FromArgb(220, 229, 240), AutoSize = true, Location = new Point(102, 64) });
    Controls.Add(header);

    status = new Label { Text = ReleaseSetup.Verify ? "Paketprüfung bereit" : "Bereit zur Installation",
      Font = new Font("Segoe UI", 13F, FontStyle.Bold) };
    status.SetBounds(24, 126, 610, 30);
    detail = new Label { Text = ReleaseSetup.Verify ?
      "Prüfmodus: Das enthaltene Paket wird vollständig geprüft. An der installierten Anwendung, deinen Projekten und KI-Verbindungen wird nichts geändert." :
      "Installiere das Kreativcenter für dieses Windows-Konto. Vorhandene Projekte und KI-Verbindungen bleiben erhalten. Bitte ein geöffnetes Kreativcenter vorher schließen." };
    detail.SetBounds(24, 169, 610, 67);
    bar = new ProgressBar { Minimum = 0, Maximum = 100 };
    bar.SetBounds(24, 247, 554, 24);
    percent = new Label { Text = "0 %", TextAlign = ContentAlignment.MiddleRight };
    percent.SetBounds(586, 248, 48, 25);
    primary = new Button { Text = ReleaseSetup.Verify ? "Paketprüfung starten" : "Installieren",
      BackColor = Color.FromArgb(14, 98, 206), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
    primary.SetBounds(400, 332, 232, 40);
    secondary = new Button { Text = "Abbrechen" };
    secondary.SetBounds(24, 332, 130, 40);
    Controls.AddRange(new Control[] { status, detail, bar, percent, primary, secondary });
    primary.Click += PrimaryClicked;
    secondary.Click += SecondaryClicked;
    AcceptButton = primary; CancelButton = secondary;
    FormClosing += WindowClosing;
    Shown += WindowShown;
  }
  private void SetProgress(int value, string message) {
    // Called from worker threads, so updates are posted to the UI thread; reports arriving after
    // completion are dropped by the running check.
    if (this.IsDisposed || !this.IsHandleCreated) return;
    this.BeginInvoke((Action)delegate {
      if (!running) return;
      // The bar never moves backwards: a lower script value still changes the status text but
      // keeps the higher bar position.
      bar.Value = Math.Max(bar.Value, value);
      percent.Text = bar.Value + " %";
      status.Text = message;
      detail.Text = "Bitte warten. Das Fenster bleibt während der Verarbeitung bedienbar. Das Programm startet nach der Installation nicht automatisch.";
    });
  }
  private void StartInstallation() {
    if (running) return;
    running = true;
    primary.Enabled = false;
    secondary.Enabled = false;
    primary.Text = ReleaseSetup.Verify ? "Prüfung läuft …" : "Installation läuft …";
    status.Text = "Setup vorbereiten …";
    detail.Text = "Die Verarbeitung beginnt. Bitte dieses Fenster geöffnet lassen.";
    // Routes Report into this window for the duration of the run; the completion callback clears
    // it again.
    ReleaseSetup.Progress = SetProgress;
    ThreadPool.QueueUserWorkItem(delegate {
      Exception failure = null;
      // Execute runs on a pool thread so the message loop keeps processing events; an exception
      // sets Result to 1 and its message is shown in the window.
      try { Result = ReleaseSetup.Execute(true); }
      catch (Exception ex) { failure = ex; Result = 1; }
      this.BeginInvoke((Action)delegate {
        running = false;
        finished = true;
        ReleaseSetup.Progress = null;
        primary.Enabled = true;
        primary.Text = "Schließen";
        secondary.Visible = false;
        if (failure == null) {
          bar.Value = 100;
          percent.Text = "100 %";
          status.Text = ReleaseSetup.Verify ? "Paketprüfung erfolgreich" : "Installation abgeschlossen";
          detail.Text = ReleaseSetup.Verify ? "Alle enthaltenen Programmdateien wurden geprüft. Die vorhandene Installation wurde nicht verändert." :
            "QUAROTIX Kreativcenter ist installiert. Öffne es über die Verknüpfung auf dem Desktop oder über das Startmenü.";
        } else {
          status.Text = "Installation nicht abgeschlossen";
          status.ForeColor = Color.Firebrick;
          // Long messages, such as a full stderr dump, are cut to 650 characters so they fit in
          // the detail label.
          detail.Text = failure.Message.Length > 650 ? failure.Message.Substring(0, 650) : failure.Message;
        }
        // On failure the machine-readable result line includes the percentage reached before the
        // error.
        if (ReleaseSetup.Verify) Console.WriteLine("QUAROTIX_SETUP_UI_RESULT|" + (failure == null ? "success|100" : "error|" + bar.Value));
        if (ReleaseSetup.AutoVerify) {
          // In auto mode the window closes itself 20 seconds after completion; the timer stops and
          // disposes itself on its first tick.
          System.Windows.Forms.Timer closeTimer = new System.Windows.Forms.Timer { Interval = 20000 };
          closeTimer.Tick += delegate { closeTimer.Stop(); closeTimer.Dispose(); Close(); };
          closeTimer.Start();
        }
        primary.Focus();
      });
    });
  }
  private void PrimaryClicked(object s, EventArgs e) { if (finished) Close(); else StartInstallation(); }
  private void SecondaryClicked(object s, EventArgs e) { if (!running) Close(); }
  /// <summary>
  /// Cancelling the close while running keeps the worker from posting updates to a window that no
  /// longer exists.
  /// </summary>
  private void WindowClosing(object s, FormClosingEventArgs e) { if (running) { e.Cancel = true; detail.Text = "Die Installation arbeitet noch. Bitte warte bis zur Abschlussmeldung."; } }
  private void WindowShown(object s, EventArgs e) {
    primary.Focus();
    if (ReleaseSetup.Verify) Console.WriteLine("QUAROTIX_SETUP_UI_READY|" + ReleaseSetup.Boot.ElapsedMilliseconds);
    // Posted rather than called directly, so the run starts after the Shown handler has returned.
    if (ReleaseSetup.AutoVerify) this.BeginInvoke((Action)StartInstallation);
  }
}
