/*
 * Gives each test a clean machine state, plus helpers that create sources, run a collection and
 * read its package. The constructor and Dispose both call Release before wiping registry keys and
 * files, so finalizers of engines from a previous test restore logging before the keys they would
 * touch are deleted. Sample and SampleKey record what they create in m_paths and m_lmKeys for
 * Dispose to delete. The assembly attribute runs tests one at a time because they share the
 * registry, PATH, the current directory and Work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Ionic.Zip;
using Microsoft.Win32;
using VeldaLin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Puts sample sources where the engine looks, runs collections, and removes all it wrote.
/// </summary>
public abstract class TestBase : IDisposable
{
  protected static readonly String AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
  protected static readonly String ProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
  protected static readonly String Work = Path.Combine(Path.GetTempPath(), "VeldaLinTests");
  /// <summary>
  /// CleanRegistry deletes these under both HKCU and HKLM; the key ending in an underscore is where
  /// the logging backup lives.
  /// </summary>
  static readonly String[] s_keys = { @"SOFTWARE\ToolBoxDebug", @"SOFTWARE\ToolBoxDebug_", @"SOFTWARE\Wow6432Node\ToolBoxDebug", @"SOFTWARE\JalleTro Inc" };
  readonly List<String> m_paths = new List<String>();
  readonly List<String> m_lmKeys = new List<String>();

  static TestBase()
  {
    String strRoot = AppDomain.CurrentDomain.BaseDirectory;
    // Walks up from the output folder to the first folder that holds a stubs folder; TrimEnd
    // strips a trailing slash so that GetDirectoryName moves up a level instead of only dropping
    // the slash.
    while (!Directory.Exists(Path.Combine(strRoot, "stubs")))
    {
      strRoot = Path.GetDirectoryName(strRoot.TrimEnd('/'));
    }
    // stubs/bin goes first on PATH, joined with a Unix colon, so programs in it are found before
    // any others with the same name.
    Environment.SetEnvironmentVariable("PATH", Path.Combine(strRoot, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
    // Mono keeps the event log as local files under Work, so EventLog calls need no system log.
    Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Work, "eventlog"));
  }

  protected TestBase()
  {
    // Release comes first so that engines left by an earlier test restore logging now, not after
    // the keys below have been cleaned.
    Release();
    CleanRegistry();
    if (Directory.Exists(Work))
    {
      Directory.Delete(Work, true);
    }
    Directory.CreateDirectory(Work);
  }

  /// <summary>Writes a sample file, last written at time (now when null), and removes it at the end.</summary>
  protected String Sample(String strPath, DateTime? time = null)
  {
    String strTop = null;
    // Climbs to the topmost missing folder; recording it lets Dispose remove every folder that
    // Sample created and none that already existed.
    for (String strDir = Path.GetDirectoryName(Path.GetFullPath(strPath)); !Directory.Exists(strDir); strDir = Path.GetDirectoryName(strDir))
    {
      strTop = strDir;
    }
    if (strTop != null)
    {
      m_paths.Add(strTop);
    }
    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(strPath)));
    // Relative paths, such as DPINST.LOG, resolve against the current directory.
    File.WriteAllText(strPath, "sample " + strPath);
    // The write time decides on which side of the collection's start time the file falls.
    File.SetLastWriteTime(strPath, time ?? DateTime.Now);
    m_paths.Add(strPath);
    return strPath;
  }

  /// <summary>Writes a sample value under HKLM, and removes the key at the end.</summary>
  protected void SampleKey(String strKey)
  {
    Registry.LocalMachine.CreateSubKey(strKey).SetValue("Sample", 1, RegistryValueKind.DWord);
    m_lmKeys.Add(strKey);
  }

  /// <summary>Creates a sample source for every collected item.</summary>
  protected void SampleEverySource()
  {
    Sample(Path.Combine(AppData, "JalleTro Inc", "Watcher", "w.log"));
    Sample(Path.Combine(ProgramData, "JalleTro Inc", "MbnPlugIn", "m.log"));
    Sample(Path.Combine(Path.GetTempPath(), "MSI1234.log"));
    Sample(Path.Combine(ProgramData, "JalleTro Inc", "WebUpdater", "cfg.xml"));
    Sample(Path.Combine(ProgramData, "JalleTro Inc", "BinUpdater", "b.log"));
    Sample(Path.Combine(ProgramData, "JalleTro Inc", "DriverLogs", "d.log"));
    Sample("DPINST.LOG");
    Sample(Path.Combine("Minidump", "m.dmp"));
    Sample(Path.Combine(ProgramData, "Microsoft", "Windows", "WER", "ReportArchive", "r.wer"));
    Sample(Path.Combine(ProgramData, "JalleTro Inc", "CrashDumps", "Watcher.exe.1.dmp"));
    Sample(Path.Combine("inf", "setupapi.dev.log"));
    Sample(Path.Combine(ProgramData, "JalleTro Inc", "Autoplay", "a.log"));
    Sample(Path.Combine(AppData, "Microsoft", "Network", "Connections", "Pbk", "rasphone.pbk"));
    Registry.CurrentUser.CreateSubKey(@"SOFTWARE\JalleTro Inc\Watcher").SetValue("Port", "COM3");
    SampleKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters");
    SampleKey(@"SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}\0000");
    SampleKey(@"SYSTEM\CurrentControlSet\Enum\USB\VID_1199");
    if (!EventLog.SourceExists("VeldaLinTests"))
    {
      EventLog.CreateEventSource("VeldaLinTests", "Application");
    }
    EventLog.WriteEntry("VeldaLinTests", "sample event");
  }

  /// <summary>The result of one collection, as the completion callback gave it.</summary>
  protected class Result
  {
    public String Path;
    public UInt32 Mask;
    public List<String> Progress = new List<String>();
    public List<String> Sources = new List<String>();
    public bool Completed;
  }

  /// <summary>Starts a collection as the window does and waits for its completion.</summary>
  protected static Result Collect(CVeldaLin engine, UInt32 uiFilter, String strPath, int iTimeout = 60000)
  {
    Result result = new Result();
    ManualResetEvent done = new ManualResetEvent(false);
    // Progress may arrive on another thread, hence the lock; both lists are filled in the same
    // step, so their indexes match.
    engine.RegisterDelegateProgressCallback((s, d) => { lock (result) { result.Progress.Add(d); result.Sources.Add(s); } });
    engine.RegisterDelegateCompletionCallback((p, m) => { result.Path = p; result.Mask = m; result.Completed = true; done.Set(); });
    engine.SetObjectsToCollect(uiFilter);
    // The start time is yesterday, so files dated now fall inside the window and older files may
    // not.
    engine.SetStartTime(DateTime.Today.AddDays(-1));
    Assert.True(engine.Collect(strPath));
    // A timeout is not reported here: the result comes back with Completed false and Path null,
    // which the caller's assertions catch.
    done.WaitOne(iTimeout);
    return result;
  }

  /// <summary>The entry names of a package.</summary>
  protected static List<String> Entries(String strPackage)
  {
    using (ZipFile zip = ZipFile.Read(strPackage))
    {
      return zip.Entries.Select(e => e.FileName).ToList();
    }
  }

  /// <summary>Lets the finalizers of released engines restore the logging settings.</summary>
  protected static void Release()
  {
    // Each round collects and waits for finalizers; repeating reaches objects that become
    // unreachable only after an earlier round's finalizers ran.
    for (int i = 0; i < 3; i++)
    {
      Thread.Sleep(100);
      GC.Collect();
      GC.WaitForPendingFinalizers();
    }
  }

  public virtual void Dispose()
  {
    Release();
    // The company folder under ProgramData is always removed, since the engine creates folders
    // there too, as E7 shows for DriverLogs/ETW.
    m_paths.Add(Path.Combine(ProgramData, "JalleTro Inc"));
    foreach (String strPath in m_paths)
    {
      if (Directory.Exists(strPath))
      {
        // A recorded path is either a folder, deleted with its whole tree, or a file; File.Delete
        // does nothing when the path is already gone.
        Directory.Delete(strPath, true);
      }
      File.Delete(strPath);
    }
    foreach (String strKey in m_lmKeys)
    {
      Registry.LocalMachine.DeleteSubKeyTree(strKey, false);
    }
    CleanRegistry();
    Directory.Delete(Work, true);
  }

  static void CleanRegistry()
  {
    foreach (String strKey in s_keys)
    {
      Registry.CurrentUser.DeleteSubKeyTree(strKey, false);
      // The false argument keeps a missing key from throwing.
      Registry.LocalMachine.DeleteSubKeyTree(strKey, false);
    }
    // Also drops the crash dump settings that an elevated engine writes under HKLM.
    Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\Watcher.exe", false);
  }
}
