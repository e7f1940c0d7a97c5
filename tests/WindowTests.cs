/*
 * Runs the BranoLin program inside the test process and operates its window as a user would. Every
 * Program.Main call goes to one shared UI thread through s_ui. Meanwhile the test thread waits for
 * forms to show up in Application.OpenForms, reads private fields by reflection, and marshals
 * actions onto the window with Invoke, or with BeginInvoke when the action opens a modal box that
 * the test must then answer. m_ended is set when Main returns, and Dispose uses it to close a
 * program that a failing test left open before TestBase cleans up.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using VeldaLin;
using Xunit;

/// <summary>
/// The window's jobs (G1-G11): the program started as a user starts it, driven through its controls.
/// </summary>
public class WindowTests : TestBase
{
  /// <summary>
  /// The program's own settings key; TestBase deletes it along with the rest of the company key.
  /// </summary>
  const String AppKey = @"HKEY_CURRENT_USER\SOFTWARE\JalleTro Inc\Diagnostics Utility";
  static readonly BlockingCollection<Action> s_ui = StartUiThread();
  ManualResetEvent m_ended;
  Form m_form;

  public WindowTests()
  {
    // Marks the driver logging warning as already shown, so that starts open no message box; G1
    // sets it back to 0 to see the warning.
    Registry.SetValue(AppKey, "DriverLoggingWarned", 1, RegistryValueKind.DWord);
    // Kept logging leaves the engines' finalizers nothing to restore at a later test's time.
    Registry.SetValue(AppKey, "RestoreLogLevel", 0, RegistryValueKind.DWord);
  }

  /// <summary>One thread runs every start of the program, as Mono's windows are safest on one thread.</summary>
  static BlockingCollection<Action> StartUiThread()
  {
    BlockingCollection<Action> jobs = new BlockingCollection<Action>();
    // Jobs run in order on this one thread, and as a background thread it does not keep the test
    // process alive.
    Thread ui = new Thread(() => { foreach (Action job in jobs.GetConsumingEnumerable()) job(); });
    ui.SetApartmentState(ApartmentState.STA);
    ui.IsBackground = true;
    ui.Start();
    return jobs;
  }

  /// <summary>Runs Program.Main on the UI thread and returns the window once it has loaded.</summary>
  Form Start(params String[] args)
  {
    // The lambda captures the local event, so it sets this start's event even after m_ended has
    // been replaced.
    ManualResetEvent ended = m_ended = new ManualResetEvent(false);
    s_ui.Add(() =>
    {
      BranoLin.Program.Main(args);
      ended.Set();
    });
    m_form = WaitForm("BranoLin");
    // Load has ended once the help text is in the status bar (a silent start goes on collecting).
    WaitFor(() => Get<object>("m_iEngine") != null && (args.Contains("-s") || Get<ToolStripStatusLabel>("toolStripStatusLabel").Text.Length > 0));
    return m_form;
  }

  static Form WaitForm(String strType, int iTimeout = 30000)
  {
    for (Stopwatch watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < iTimeout; Thread.Sleep(100))
    {
      // ToArray snapshots the forms list, which the UI thread may change during the search; a form
      // counts only once its handle exists.
      Form form = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(f => f.GetType().Name == strType && f.IsHandleCreated);
      if (form != null)
      {
        return form;
      }
    }
    throw new TimeoutException("No " + strType);
  }

  /// <summary>Answers the message box that the program shows, and returns its text.</summary>
  static String Answer(DialogResult result)
  {
    Form box = WaitForm("MessageBoxForm");
    // Mono's message box keeps its text in a private field, which is read here by reflection.
    String strText = (String)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
    // Setting DialogResult ends the modal box; the loop then waits until the box leaves OpenForms,
    // so the next Answer cannot find it again.
    box.Invoke((Action)(() => box.DialogResult = result));
    while (Application.OpenForms.Cast<Form>().ToArray().Contains(box))
    {
      Thread.Sleep(50);
    }
    return strText;
  }

  static bool NoMessageBox(int iWait)
  {
    Thread.Sleep(iWait);
    return !Application.OpenForms.Cast<Form>().ToArray().Any(f => f.GetType().Name == "MessageBoxForm");
  }

  T On<T>(Func<T> func)
  {
    // Invoke blocks until the UI thread has run the function, so the value is read only after that
    // code has finished.
    return (T)m_form.Invoke(func);
  }

  void On(Action action)
  {
    m_form.Invoke(action);
  }

  T Get<T>(String strName)
  {
    // Reads a private field of the window by name; a wrong name makes GetField return null, and
    // the call then throws.
    return (T)m_form.GetType().GetField(strName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_form);
  }

  void SysCommand(int id)
  {
    // 0x0112 is WM_SYSCOMMAND; the protected WndProc is called by reflection on the UI thread, the
    // way a system menu click would reach it.
    Message msg = Message.Create(m_form.Handle, 0x0112, (IntPtr)id, IntPtr.Zero);
    On(() => m_form.GetType().GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(m_form, new object[] { msg }));
  }

  String Status { get { return On(() => Get<ToolStripStatusLabel>("toolStripStatusLabel").Text); } }

  /// <summary>Records every text that the status bar shows from now on.</summary>
  List<String> WatchStatus()
  {
    List<String> status = new List<String>();
    ToolStripStatusLabel label = Get<ToolStripStatusLabel>("toolStripStatusLabel");
    // The handler is added on the UI thread, so each later text change is appended in order.
    On(() => label.TextChanged += (s, e) => status.Add(label.Text));
    return status;
  }

  void WaitFor(Func<bool> condition, int iTimeout = 30000)
  {
    // Polls every 100 ms and fails the test once the timeout has passed.
    for (Stopwatch watch = Stopwatch.StartNew(); !condition(); Thread.Sleep(100))
    {
      Assert.True(watch.ElapsedMilliseconds < iTimeout, "timed out");
    }
  }

  /// <summary>Closes the window as its user does and waits for the program to end.</summary>
  void Close()
  {
    On(() => m_form.Close());
    Assert.True(m_ended.WaitOne(30000));
  }

  public override void Dispose()
  {
    // When the program is still running after a failed test, every other open form is cancelled,
    // then the window is closed and the program gets 30 seconds to end.
    if (m_ended != null && !m_ended.WaitOne(0))
    {
      foreach (Form dialog in Application.OpenForms.Cast<Form>().ToArray().Where(f => f != m_form))
      {
        dialog.Invoke((Action)(() => dialog.DialogResult = DialogResult.Cancel));
      }
      On(() => m_form.Close());
      m_ended.WaitOne(30000);
    }
    m_form = null;
    base.Dispose();
  }

  [Fact]
  public void G1_StartsWithStoredSettingsAndWarnsUntilAnsweredNo()
  {
    // DriverLoggingWarned 0 brings the warning back; despite the stored X of 5000, the window must
    // still end inside the working area.
    Registry.SetValue(AppKey, "DriverLoggingWarned", 0, RegistryValueKind.DWord);
    Registry.SetValue(AppKey, "X", 5000, RegistryValueKind.DWord);
    Registry.SetValue(AppKey, "MRU", "/tmp/last.zip");
    // The window shows the settings an engine stored: 0x05000000 holds the first and third
    // category bits, so indexes 0 and 2 are checked.
    CVeldaLin engine = new CVeldaLin();
    engine.SetObjectsToCollect(0x05000000u);
    engine.SetStartTime(DateTime.Today.AddDays(-2));
    engine = null;

    Start();
    // Answering No records the warning as answered by setting DriverLoggingWarned to 1.
    Assert.Contains("log at their maximum level", Answer(DialogResult.No));
    WaitFor(() => "1" == Registry.GetValue(AppKey, "DriverLoggingWarned", null).ToString());

    Assert.Equal("JalleTro Diagnostics Utility", On(() => m_form.Text));
    Assert.Equal(new[] { 0, 2 }, On(() => Get<CheckedListBox>("checkedListBox").CheckedIndices.Cast<int>().ToArray()));
    Assert.Equal(DateTime.Today.AddDays(-2), On(() => Get<DateTimePicker>("dateTimePicker").Value));
    Assert.Equal("/tmp/last.zip", On(() => Get<TextBox>("textBoxPackagePath").Text));
    Assert.True(On(() => m_form.Right <= Screen.PrimaryScreen.WorkingArea.Right));
    Assert.Equal("Collect", On(() => Get<Button>("buttonCollect").Text));
    Close();
  }

  [Fact]
  public void G2_SwitchesPresetTheWindowAndSilentCollectsAtOnce()
  {
    // With the value deleted, the silent start shows no warning before its result box.
    Registry.CurrentUser.OpenSubKey(@"SOFTWARE\JalleTro Inc\Diagnostics Utility", true).DeleteValue("DriverLoggingWarned");
    String strPackage = Path.Combine(Work, "silent.zip");
    // -f 16384 is 0x4000, which is no category bit, so no box is checked; -s starts collecting at
    // once.
    Start("-p", strPackage, "-f", "16384", "-d", "2026-12-01T00:00:00", "-s");
    IVeldaLin engine = Get<IVeldaLin>("m_iEngine");
    Assert.Contains("silent.zip was created", Answer(DialogResult.No));
    // After No, no further box appears, and the engine stays the same object.
    Assert.True(NoMessageBox(1000));
    Assert.Same(engine, Get<IVeldaLin>("m_iEngine"));

    // 0x4000 alone yields only the process list plus the engine log.
    Assert.Equal(new[] { "System/processes.txt", "VeldaLin.log" }, Entries(strPackage));
    Assert.Equal(strPackage, On(() => Get<TextBox>("textBoxPackagePath").Text));
    Assert.Equal(new DateTime(2026, 12, 1), On(() => Get<DateTimePicker>("dateTimePicker").Value));
    Assert.Empty(On(() => Get<CheckedListBox>("checkedListBox").CheckedIndices.Cast<int>().ToArray()));
    Close();
  }

  [Fact]
  public void G3_BrowsePicksThePackagePath()
  {
    String strCwd = Environment.CurrentDirectory;
    Start();
    String strPackage = Path.Combine(Work, "browsed.zip");
    // BeginInvoke is used because the click opens a modal save dialog, and Invoke would wait until
    // that dialog closed.
    m_form.BeginInvoke((Action)(() => Get<Button>("buttonBrowse").PerformClick()));
    Form dialog = WaitForm("DialogForm");
    dialog.Invoke((Action)(() =>
    {
      Control[] controls = dialog.Controls.Cast<Control>().ToArray();
      // The first editable plain ComboBox of Mono's dialog takes the file name, and clicking Save
      // hands it back to the program.
      controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = strPackage;
      controls.OfType<Button>().First(b => b.Text == "Save").PerformClick();
    }));
    WaitFor(() => On(() => Get<TextBox>("textBoxPackagePath").Text) == strPackage);
    Close();
    // The Save dialog makes the chosen folder the current one, as Windows' does; this test's folder goes.
    Environment.CurrentDirectory = strCwd;
  }

  [Fact]
  public void G4_SelectAllAndClearAllEnableCollect()
  {
    Start("-p", Path.Combine(Work, "pkg.zip"));
    On(() => Get<Button>("buttonSelectAll").PerformClick());
    // Select All checks all four categories, which enables Collect and Clear All and disables
    // Select All itself.
    Assert.Equal(4, On(() => Get<CheckedListBox>("checkedListBox").CheckedIndices.Count));
    Assert.True(On(() => Get<Button>("buttonCollect").Enabled && Get<Button>("buttonClearAll").Enabled && !Get<Button>("buttonSelectAll").Enabled));

    On(() => Get<Button>("buttonClearAll").PerformClick());
    Assert.Equal(0, On(() => Get<CheckedListBox>("checkedListBox").CheckedIndices.Count));
    Assert.False(On(() => Get<Button>("buttonCollect").Enabled || Get<Button>("buttonClearAll").Enabled));

    On(() => Get<CheckedListBox>("checkedListBox").SetItemChecked(1, true));
    // With a category checked but an empty path, Collect stays disabled.
    On(() => Get<TextBox>("textBoxPackagePath").Text = "");
    Assert.False(On(() => Get<Button>("buttonCollect").Enabled));
    Close();
  }

  [Fact]
  public void G5_AFutureStartDateGoesBackToToday()
  {
    Start();
    List<String> status = WatchStatus();
    // A date three days ahead is put back to today, and the status bar says why.
    On(() => Get<DateTimePicker>("dateTimePicker").Value = DateTime.Today.AddDays(3));
    Assert.Equal(DateTime.Today, On(() => Get<DateTimePicker>("dateTimePicker").Value));
    Assert.Contains("The start date cannot be in the future.", status);
    Close();
  }

  [Fact]
  public void G6_CollectChecksThePathAsksAndReports()
  {
    Sample(Path.Combine(AppData, "JalleTro Inc", "Watcher", "w.log"));
    // -f 16777216 is 0x01000000, the category that takes the Watcher log sampled above.
    Start("-f", "16777216");
    List<String> status = WatchStatus();

    On(() => Get<TextBox>("textBoxPackagePath").Text = Path.Combine(Work, "missing", "pkg.zip"));
    On(() => Get<Button>("buttonCollect").PerformClick());
    // A missing folder stops the collection with a status message and no message box.
    Assert.Equal("The folder does not exist.", Status);
    // The path is tidied; a network path keeps its leading double backslash.
    On(() => Get<TextBox>("textBoxPackagePath").Text = @"\\host\\share \pkg.zip");
    On(() => Get<Button>("buttonCollect").PerformClick());
    // Inner doubled separators and the space before a separator are removed.
    Assert.Equal(@"\\host\share\pkg.zip", On(() => Get<TextBox>("textBoxPackagePath").Text));

    String strPackage = Sample(Path.Combine(Work, "pkg.zip"));
    On(() => Get<TextBox>("textBoxPackagePath").Text = strPackage);
    // BeginInvoke is used because the click then waits on the overwrite question answered below.
    m_form.BeginInvoke((Action)(() => Get<Button>("buttonCollect").PerformClick()));
    Assert.Contains("pkg.zip already exists", Answer(DialogResult.Yes));
    // The Explorer stand-in that Yes starts writes to the program's standard output: that goes to a file.
    String strOut = Path.Combine(Work, "stdout.txt");
    // File descriptor 1 is saved and replaced by the file, so child processes inherit it as their
    // standard output; finally puts the saved descriptor back.
    int iStdout = dup(1);
    int iFile = open(strOut, 0x241, 0x1a4); // O_WRONLY | O_CREAT | O_TRUNC, mode 0644
    dup2(iFile, 1);
    close(iFile);
    try
    {
      Assert.Contains("pkg.zip was created", Answer(DialogResult.Yes));
      WaitFor(() => File.ReadAllText(strOut).Contains("Explorer: " + Work + "\n> pkg.zip\n"));
    }
    finally
    {
      dup2(iStdout, 1);
      close(iStdout);
    }

    Assert.Contains("Watcher/w.log", Entries(strPackage));
    // The collected path is saved as MRU, and the progress lines in the status bar end in " --> "
    // plus the entry name.
    Assert.Equal(strPackage, Registry.GetValue(AppKey, "MRU", null));
    Assert.Contains(status, s => s.EndsWith(" --> Watcher/w.log"));
    Assert.Equal("Collection finished.", Status);
    Close();
  }

  [DllImport("libc")] static extern int open(String strPath, int iFlags, int iMode);
  [DllImport("libc")] static extern int dup(int iFd);
  [DllImport("libc")] static extern int dup2(int iFd, int iFd2);
  [DllImport("libc")] static extern int close(int iFd);

  /// <summary>Puts a msinfo32 on PATH that takes 4 seconds, so that a collection of the system category runs that long.</summary>
  String SlowMsinfo32()
  {
    String strBin = Path.Combine(Work, "slowbin");
    String strScript = Sample(Path.Combine(strBin, "msinfo32"));
    // The script marks its start and its end with files next to it so tests can wait for each; the
    // method returns the PATH to restore.
    File.WriteAllText(strScript, "#!/bin/sh\ntouch " + strScript + ".started\nsleep 4\ntouch " + strScript + ".ended\n");
    Process.Start("chmod", "+x " + strScript).WaitForExit();
    String strPath = Environment.GetEnvironmentVariable("PATH");
    Environment.SetEnvironmentVariable("PATH", strBin + ":" + strPath);
    return strPath;
  }

  void WaitForSlowMsinfo32()
  {
    WaitFor(() => File.Exists(Path.Combine(Work, "slowbin", "msinfo32.started")));
  }

  /// <summary>Lets the slow msinfo32 of a cancelled collection end: under Mono, a program that outlives
  /// its aborted collection can take a file handle of the next test's with it.</summary>
  void EndSlowMsinfo32(String strPath)
  {
    WaitFor(() => File.Exists(Path.Combine(Work, "slowbin", "msinfo32.ended")));
    Environment.SetEnvironmentVariable("PATH", strPath);
  }

  [Fact]
  public void G7_CancelStopsTheCollection()
  {
    String strPath = SlowMsinfo32();
    try
    {
      String strPackage = Path.Combine(Work, "cancelled.zip");
      // -f 134217728 is 0x08000000, the category that runs msinfo32, so the collection waits on
      // the four-second script.
      Start("-p", strPackage, "-f", "134217728");
      On(() => Get<Button>("buttonCollect").PerformClick());
      WaitForSlowMsinfo32();
      // Cancel is enabled while the collection runs.
      Assert.True(On(() => Get<Button>("buttonCancel").Enabled));
      On(() => Get<Button>("buttonCancel").PerformClick());

      Assert.Equal("Collection cancelled.", Status);
      Assert.True(On(() => Get<Button>("buttonCollect").Enabled && !Get<Button>("buttonCancel").Enabled));
      // Two seconds with no box show that a cancelled collection reports nothing.
      Assert.True(NoMessageBox(2000));
      Assert.False(File.Exists(strPackage));
      Close();
    }
    finally
    {
      EndSlowMsinfo32(strPath);
    }
  }

  [Fact]
  public void G8_TheHelperCopysPackageGoesIntoTheUsersPackage()
  {
    String strHelperPackage = Path.Combine(Path.GetTempPath(), "JaldetoAdminLogs.zip");
    String strExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BranoLin.exe");
    // A separate mono process runs the program with -b, which writes its package to the temp
    // folder.
    Process helper = Process.Start("mono", "\"" + strExe + "\" -b -d 2026-12-01T00:00:00 -f 134217728 -p " + strHelperPackage);
    Assert.True(helper.WaitForExit(60000));
    Assert.Contains("System/processes.txt", Entries(strHelperPackage));

    // 0x40004000 is the 0x4000 item plus the 0x40000000 bit; the user's package must take the
    // helper's package as an entry, and the file in temp must be gone.
    Result result = Collect(new CVeldaLin(), 0x40004000u, Path.Combine(Work, "user.zip"));
    Assert.Equal(0x40004000u, result.Mask);
    Assert.Contains("JaldetoAdminLogs.zip", Entries(result.Path));
    Assert.False(File.Exists(strHelperPackage));
  }

  /// <summary>Raises Resize, as the window manager's restore does.</summary>
  void Resized()
  {
    On(() => m_form.GetType().GetMethod("OnResize", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(m_form, new object[] { EventArgs.Empty }));
  }

  [Fact]
  public void G9_MinimizingHidesToTheTrayAndDoubleClickRestores()
  {
    Start();
    NotifyIcon icon = Get<NotifyIcon>("notifyIcon");
    IVeldaLin engine = Get<IVeldaLin>("m_iEngine");
    // Mono under Xvfb never reports the minimized state, and its next Resize would restore the window
    // at once: the Resize handler's call for the minimized state is made, and read, in one step.
    Assert.True(On(() =>
    {
      m_form.WindowState = FormWindowState.Minimized;
      m_form.GetType().GetMethod("Minimize", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(m_form, new object[] { true });
      return icon.Visible && !m_form.ShowInTaskbar;
    }));

    // NotifyIcon's protected OnDoubleClick raises the double-click that the program handles, and
    // Resized then raises the Resize that a restore brings.
    On(() => typeof(NotifyIcon).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(icon, new object[] { EventArgs.Empty }));
    Resized();
    Assert.True(On(() => m_form.WindowState == FormWindowState.Normal && !icon.Visible && m_form.ShowInTaskbar));
    // The engine outlives minimizing and restoring.
    Assert.Same(engine, Get<IVeldaLin>("m_iEngine"));
    Close();
  }

  [Fact]
  public void G10_ClosingAsksWhileCollectingAndOnceAboutLogging()
  {
    // RestoreLogLevel -1 makes closing ask whether to keep the maximum logging level.
    Registry.SetValue(AppKey, "RestoreLogLevel", -1, RegistryValueKind.DWord);
    String strPath = SlowMsinfo32();
    try
    {
      Start("-p", Path.Combine(Work, "closed.zip"), "-f", "134217728");
      On(() => Get<Button>("buttonCollect").PerformClick());
      WaitForSlowMsinfo32();
      m_form.BeginInvoke((Action)(() => m_form.Close()));
      // Closing during a collection asks first, and No keeps the program running.
      Assert.Contains("A collection is running", Answer(DialogResult.No));
      Assert.False(m_ended.WaitOne(0));

      m_form.BeginInvoke((Action)(() => m_form.Close()));
      // Yes to stopping the collection, then Yes to keeping logging, stores RestoreLogLevel 0 and
      // leaves TestKeyA in place after Release.
      Answer(DialogResult.Yes);
      Assert.Contains("Keep the maximum logging level", Answer(DialogResult.Yes));
      Assert.True(m_ended.WaitOne(30000));
    }
    finally
    {
      EndSlowMsinfo32(strPath);
    }
    Assert.Equal("0", Registry.GetValue(AppKey, "RestoreLogLevel", null).ToString());
    // The window position is saved on close.
    Assert.NotNull(Registry.GetValue(AppKey, "X", null));
    Release();
    Assert.NotNull(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\ToolBoxDebug\TestKeyA"));
  }

  [Fact]
  public void G11_SystemMenuCommands()
  {
    Start();
    // Command 256 opens the About box, through BeginInvoke since the box is modal; its accept
    // button closes it.
    m_form.BeginInvoke((Action)(() => SysCommand(256)));
    Form about = WaitForm("BranoLinAbout");
    Assert.Contains("JalleTro Diagnostics Utility", about.Invoke((Func<String>)(() => String.Join("|", about.Controls.Cast<Control>().Select(c => c.Text)))).ToString());
    about.Invoke((Action)(() => about.AcceptButton.PerformClick()));

    // With restore off, 258 turns it on without asking; a second 258 asks, and Yes keeps logging
    // and turns restore off again.
    SysCommand(258);
    Assert.True(Get<bool>("m_bRestoreLoggingLevelOnExit"));
    m_form.BeginInvoke((Action)(() => SysCommand(258)));
    Assert.Contains("Keep the maximum logging level", Answer(DialogResult.Yes));
    WaitFor(() => !Get<bool>("m_bRestoreLoggingLevelOnExit"));

    String strViewer = Sample(Path.Combine(Work, "viewer"));
    File.WriteAllText(strViewer, "#!/bin/sh\necho \"$@\" > " + strViewer + ".out\n");
    Process.Start("chmod", "+x " + strViewer).WaitForExit();
    // Help opens through the program named by MONO_HELP_VIEWER, here a script that writes its
    // arguments to a file so the help file's name can be checked.
    Environment.SetEnvironmentVariable("MONO_HELP_VIEWER", strViewer);
    SysCommand(259);
    WaitFor(() => File.Exists(strViewer + ".out") && new FileInfo(strViewer + ".out").Length > 0);
    Assert.Contains("JalleTro Diagnostics Utility Online Help.chm", File.ReadAllText(strViewer + ".out"));
    File.Delete(strViewer + ".out");

    // Command 260 clears the logs and ends with a status message.
    SysCommand(260);
    WaitFor(() => Status == "Logs cleared.");
    Close();
    // The choice to keep logging, made through command 258, is stored as 0 on close.
    Assert.Equal("0", Registry.GetValue(AppKey, "RestoreLogLevel", null).ToString());
  }
}
