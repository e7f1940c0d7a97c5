/*
 * Runs each engine job against the sources and registry keys that TestBase creates, driving
 * CVeldaLin as the window does: set filter and start time, register callbacks, call Collect, then
 * wait for the completion callback. Results are checked through the completion's path and mask and
 * through the entry names of the zip package, read with DotNetZip. Logging tests create and drop
 * engines, then call Release so that engine finalizers restore the ToolBoxDebug keys before the
 * assertions read them.
 */
using System;
using System.IO;
using System.Threading;
using Ionic.Zip;
using Microsoft.Win32;
using VeldaLin;
using Xunit;

/// <summary>
/// The engine's jobs (E1-E7) through CVeldaLin, as the window drives it.
/// </summary>
public class EngineTests : TestBase
{
  static readonly String TBD = @"HKEY_CURRENT_USER\SOFTWARE\ToolBoxDebug";
  static readonly String Wow6432 = @"HKEY_CURRENT_USER\SOFTWARE\Wow6432Node\ToolBoxDebug";

  [Fact]
  public void E1_CollectsEveryCategoryIntoOnePackage()
  {
    SampleEverySource();
    // An existing file at the package path is overwritten: the completion reports this same path,
    // not a renamed one.
    String strPackage = Path.Combine(Work, "pkg.zip");
    File.WriteAllText(strPackage, "an old package");

    Result result = Collect(new CVeldaLin(), 0x0F000000u, strPackage);

    Assert.Equal(strPackage, result.Path);
    // The four item masks of the next test are disjoint and OR together to exactly 0xFFFFF (0x820F
    // | 0x40430 | 0x80000 | 0x379C0), so all four categories report every item.
    Assert.Equal(0xFFFFFu, result.Mask);
    var entries = Entries(strPackage);
    // Entry folders need not match the source folders: MbnPlugIn files land in Mbn, BinUpdater
    // files in BUT, and the Minidump file in CrashDump. The txt entries come from programs found
    // on PATH, and VeldaLin.log is the engine's own log added to the package.
    foreach (String strEntry in new[] { "Watcher/w.log", "Mbn/m.log", "MSI/MSI1234.log", "WebUpdater/cfg.xml", "BUT/b.log",
                                         "Driver/driverquery.txt", "DriverLogs/d.log", "Driver/DPINST.LOG", "CrashDump/m.dmp",
                                         "EventLogs/Application.txt", "WER/ReportArchive/r.wer", "AppCrashDump/Watcher.exe.1.dmp",
                                         "SetupApi/setupapi.dev.log", "Autoplay/a.log", "System/msinfo32.txt", "System/ipconfig.txt",
                                         "System/processes.txt", "Config/WatcherConfig.reg", "Config/Tcpip.reg", "DUN/User/rasphone.pbk",
                                         "Config/DriverConfig.reg", "Config/UsbDevices.reg", "VeldaLin.log" })
    {
      Assert.Contains(strEntry, entries);
    }
    Assert.Contains("Watcher/w.log", result.Progress);
    // Saving the package reports its entries too.
    Assert.Contains(strPackage, result.Sources);
    using (ZipFile zip = ZipFile.Read(strPackage))
    {
      // The registry export holds the HKCU key that SampleEverySource wrote, with its Port value
      // on the next CRLF-separated line; case is ignored.
      String strReg = new StreamReader(zip["Config/WatcherConfig.reg"].OpenReader()).ReadToEnd();
      Assert.Contains("[HKEY_CURRENT_USER\\SOFTWARE\\JalleTro Inc\\Watcher]\r\n\"Port\"=\"COM3\"", strReg, StringComparison.OrdinalIgnoreCase);
    }
  }

  [Fact]
  public void E1_EachCategoryExpandsToItsOwnItems()
  {
    SampleEverySource();
    // Each row pairs a category bit with the item mask it expands to; for example, 0x04000000
    // gives only 0x80000.
    UInt32[,] categories = { { 0x01000000u, 0x0000820Fu }, { 0x02000000u, 0x00040430u }, { 0x04000000u, 0x00080000u }, { 0x08000000u, 0x000379C0u } };
    for (int i = 0; i < categories.GetLength(0); i++)
    {
      CVeldaLin engine = new CVeldaLin();
      // The 0x40000000 bit is ORed into the filter, yet the reported mask equals the row's item
      // mask, so that bit never appears among the collected items.
      Result result = Collect(engine, categories[i, 0] | 0x40000000u, Path.Combine(Work, "cat" + i + ".zip"));
      Assert.Equal(categories[i, 1], result.Mask);
      // The filter stays as it was set, with the local-only bit, for the next collection.
      Assert.Equal(categories[i, 0] | 0x40000000u, engine.GetObjectsToCollect());
    }
  }

  [Fact]
  public void E1_OldFilesAreLeftOutExceptByTheItemsTakingAll()
  {
    DateTime old = DateTime.Today.AddDays(-30);
    Sample(Path.Combine(AppData, "JalleTro Inc", "Watcher", "old.log"), old);
    Sample(Path.Combine(ProgramData, "JalleTro Inc", "Autoplay", "old.log"), old);
    Sample(Path.Combine(ProgramData, "JalleTro Inc", "Autoplay", "new.log"));

    // 0x801 selects the items that collect the Watcher and Autoplay folders, as the entries
    // asserted below show; the files are 30 days older than the start time that Collect sets to
    // yesterday.
    Result result = Collect(new CVeldaLin(), 0x801u, Path.Combine(Work, "time.zip"));

    var entries = Entries(result.Path);
    // Watcher's old file is kept although it is older than the start time, while Autoplay's old
    // file is dropped, so only some items filter by date.
    Assert.Contains("Watcher/old.log", entries);
    Assert.Contains("Autoplay/new.log", entries);
    Assert.DoesNotContain("Autoplay/old.log", entries);
  }

  [Fact]
  public void E1_PackagePathGetsZipAndNeedsAFileName()
  {
    CVeldaLin engine = new CVeldaLin();
    // A path ending in a separator names no file, so Collect refuses at once and returns false.
    Assert.False(engine.Collect(Work + Path.DirectorySeparatorChar));

    Result result = Collect(engine, 0x4000u, Path.Combine(Work, "noext"));
    Assert.Equal(Path.Combine(Work, "noext.zip"), result.Path);
    Assert.Equal(0x4000u, result.Mask);
  }

  [Fact]
  public void E1_FailedCollectionReportsTheEngineLog()
  {
    String strPackage = Path.Combine(Work, "missing", "pkg.zip");
    Result result = Collect(new CVeldaLin(), 0x4000u, strPackage);

    // On failure, the completion reports the engine log in the temp folder with mask 0, and that
    // log records the package path it tried.
    Assert.Equal(Path.Combine(Path.GetTempPath(), "VeldaLin.log"), result.Path);
    Assert.Equal(0u, result.Mask);
    Assert.False(File.Exists(strPackage));
    Assert.Contains("Creating package " + strPackage, File.ReadAllText(result.Path));
  }

  [Fact]
  public void E2_FilterAndStartTimePersist()
  {
    CVeldaLin engine = new CVeldaLin();
    engine.SetObjectsToCollect(0x0A000000u);
    engine.SetStartTime(DateTime.Today.AddDays(-3));

    // A second instance reads the filter and start time back, so both are stored outside the
    // engine object.
    CVeldaLin next = new CVeldaLin();
    Assert.Equal(0x0A000000u, next.GetObjectsToCollect());
    Assert.Equal(DateTime.Today.AddDays(-3), next.GetStartTime());
  }

  [Fact]
  public void E3_PasswordProtectsTheEntries()
  {
    CVeldaLin engine = new CVeldaLin();
    Assert.True(engine.SetPassword("s3cret"));
    Result result = Collect(engine, 0x4000u, Path.Combine(Work, "secret.zip"));

    using (ZipFile zip = ZipFile.Read(result.Path))
    {
      ZipEntry entry = zip["System/processes.txt"];
      Assert.True(entry.UsesEncryption);
      Assert.ThrowsAny<Exception>(() => entry.Extract(new MemoryStream()));
      MemoryStream text = new MemoryStream();
      entry.ExtractWithPassword(text, "s3cret");
      Assert.True(text.Length > 0);
    }
  }

  [Fact]
  public void E4_CancelStopsARunningCollection()
  {
    CVeldaLin engine = new CVeldaLin();
    Assert.False(engine.CancelCollection());

    String strBin = Path.Combine(Work, "slowbin");
    // Sample creates the folder and registers the file for deletion; its text is then replaced by
    // a script that sleeps five seconds, and PATH puts it first.
    Sample(Path.Combine(strBin, "msinfo32"));
    File.WriteAllText(Path.Combine(strBin, "msinfo32"), "#!/bin/sh\nsleep 5\n");
    System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(strBin, "msinfo32")).WaitForExit();
    String strPath = Environment.GetEnvironmentVariable("PATH");
    Environment.SetEnvironmentVariable("PATH", strBin + ":" + strPath);
    try
    {
      bool bCompleted = false;
      engine.RegisterDelegateCompletionCallback((p, m) => bCompleted = true);
      engine.SetObjectsToCollect(0x1000u);
      Assert.True(engine.Collect(Path.Combine(Work, "cancelled.zip")));
      Thread.Sleep(1000);
      Assert.True(engine.CancelCollection());
      // Six seconds outlasts the five-second script, so any completion or saved package would have
      // appeared by now if cancel had not stopped the collection.
      Thread.Sleep(6000);
      Assert.False(bCompleted, "completed");
      Assert.False(File.Exists(Path.Combine(Work, "cancelled.zip")), "saved");
    }
    finally
    {
      Environment.SetEnvironmentVariable("PATH", strPath);
    }
  }

  [Fact]
  public void E5_MaximumLoggingIsRestoredAtExitUnlessKept()
  {
    Registry.SetValue(TBD, "Marker", 7, RegistryValueKind.DWord);
    Registry.SetValue(Wow6432, "Marker", 8, RegistryValueKind.DWord);

    CVeldaLin engine = new CVeldaLin();
    // Constructing an engine raises logging: TestKeyA and SwiApiMux get their values, while
    // Watcher's TBCT_INFO stays unset.
    Assert.Equal("1", Registry.GetValue(TBD + @"\TestKeyA", "TBCT_INFO", null).ToString());
    Assert.Equal("1", Registry.GetValue(TBD + @"\SwiApiMux", "TBDCT_ALL_FUNCTIONS", null).ToString());
    Assert.Null(Registry.GetValue(TBD + @"\Watcher", "TBCT_INFO", null));
    // Dropping the only reference lets Release's collections finalize the engine, which restores
    // both keys from the backup.
    engine = null;
    Release();

    Assert.Equal(7, Registry.GetValue(TBD, "Marker", null));
    Assert.Equal(8, Registry.GetValue(Wow6432, "Marker", null));
    Assert.Null(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\ToolBoxDebug\TestKeyA"));
    Assert.Null(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\ToolBoxDebug_"));

    // After KeepLoggingChange, the finalizer leaves the raised keys in place.
    new CVeldaLin().KeepLoggingChange();
    Release();
    Assert.NotNull(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\ToolBoxDebug\TestKeyA"));
  }

  [Fact]
  public void E5_ABackupLeftByAnEarlierSessionIsFinishedNotOverwritten()
  {
    Registry.SetValue(TBD + "_", "", 1);
    Registry.SetValue(TBD + "_", "Marker", 7, RegistryValueKind.DWord);
    Registry.SetValue(TBD, "Marker", 99, RegistryValueKind.DWord);

    new CVeldaLin();
    // The new engine keeps the earlier backup holding 7 rather than copying the live 99 over it.
    Assert.Equal(7, Registry.GetValue(TBD + "_", "Marker", null));
    Release();

    // Release restores from that old backup, so the live key gets 7 back and the backup key is
    // deleted.
    Assert.Equal(7, Registry.GetValue(TBD, "Marker", null));
    Assert.Null(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\ToolBoxDebug_"));
  }

  [Fact]
  public void E6_CleanLogFilesCompletesWithNoPackage()
  {
    CVeldaLin engine = new CVeldaLin();
    ManualResetEvent done = new ManualResetEvent(false);
    String strPath = "unset";
    UInt32 uiMask = 1;
    engine.RegisterDelegateCompletionCallback((p, m) => { strPath = p; uiMask = m; done.Set(); });
    engine.CleanLogFiles();
    // Log cleaning completes through the same callback, here with a null path and a zero mask,
    // which replace the start values "unset" and 1.
    Assert.True(done.WaitOne(10000));
    Assert.Null(strPath);
    Assert.Equal(0u, uiMask);
  }

  [Fact]
  public void E7_ElevatedEngineSetsUpDumpsAndTracesAndGoesOn()
  {
    StringWriter output = new StringWriter();
    TextWriter console = Console.Out;
    Console.SetOut(output);
    CVeldaLin engine;
    try
    {
      engine = new CVeldaLin();
    }
    finally
    {
      Console.SetOut(console);
    }
    // The ETW setup calls into advapi32, which Mono on Linux lacks; the constructor writes the
    // error naming it to Console and still returns a usable engine.
    Assert.Contains("advapi32", output.ToString());
    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\Watcher.exe"))
    {
      Assert.Equal(Path.Combine(ProgramData, "JalleTro Inc", "CrashDumps"), key.GetValue("DumpFolder"));
      Assert.Equal(10, key.GetValue("DumpCount"));
      Assert.Equal(1, key.GetValue("DumpType"));
    }
    Assert.True(Directory.Exists(Path.Combine(ProgramData, "JalleTro Inc", "DriverLogs", "ETW")));

    // Collection still works after the failed trace setup, and Cleanup must return without
    // throwing.
    Result result = Collect(engine, 0x4000u, Path.Combine(Work, "etw.zip"));
    Assert.Equal(0x4000u, result.Mask);
    engine.Cleanup();
  }
}
