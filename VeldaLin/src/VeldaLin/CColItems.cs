/*
 * Defines the collection items that fill the diagnostics package, one class per source of log
 * files, dumps, tool output, event log entries or registry settings. Each constructor only hands
 * the shared package, progress delegate and start time to the base class. Each Collect either adds
 * files through AddFile or AddFiles, or writes text through AddText into the item's temporary
 * folder, and most return their filter bit when at least one entry went in, else 0. The base
 * helpers skip files last written before the start time. Since the package reads its entries when
 * it is saved, the temporary files and the helper package must outlive that save, and Cleanup
 * belongs after it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Ionic.Zip;
using Microsoft.Win32;

namespace VeldaLin
{
  /// <summary>
  /// Watcher logs.
  /// </summary>
  internal class CColItemWatcherLogs : CCollectionItem
  {
    public CColItemWatcherLogs(ref ZipFile zip, ref CallbackProgress delProgress, ref DateTime timeStart) : base(ref zip, ref delProgress, ref timeStart) { }
    public override UInt32 Collect()
    {
      // AppData is the current user's roaming folder; a missing folder adds nothing and gives 0.
      return (AddFiles(Path.Combine(AppData, @"JalleTro Inc", "Watcher"), "*.log", "Watcher", false) > 0) ? 0x1u : 0u;
    }
  }

  /// <summary>
  /// MBN plug-in logs.
  /// </summary>
  internal class CColItemMbnLogs : CCollectionItem
  {
    public CColItemMbnLogs(ref ZipFile zip, ref CallbackProgress delProgress, ref DateTime timeStart) : base(ref zip, ref delProgress, ref timeStart) { }
    public override UInt32 Collect()
    {
      // Unlike the watcher logs, these come from the all-users ProgramData folder.
      return (AddFiles(Path.Combine(ProgramData, "JalleTro Inc", "MbnPlugIn"), "*.log", "Mbn", false) > 0) ? 0x1u : 0u;
    }
  }

  /// <summary>
  /// Installer logs.
  /// </summary>
  internal class CColItemMSILogs : CCollectionItem
  {
    public CColItemMSILogs(ref ZipFile zip, ref CallbackProgress delProgress, ref DateTime timeStart) : base(ref zip, ref delProgress, ref timeStart) { }
    public override UInt32 Collect()
    {
      // GetTempPath ends in a separator, which AddFiles trims before cutting subfolder names; only
      // the top level of the temp folder is searched.
      return (AddFiles(Path.GetTempPath(), "MSI*.log", "MSI", false) > 0) ? 0x2u : 0u;
    }
  }

  /// <summary>
  /// Web updater configuration.
  /// </summary>
  internal class CColItemWebUpdaterCfg : CCollectionItem
  {
    public CColItemWebUpdaterCfg(ref ZipFile zip, ref CallbackProgress delProgress, ref DateTime timeStart) : base(ref zip, ref delProgress, ref timeStart) { }
    public override UInt32 Collect()
    {
      // The pattern * takes every top-level file, not only logs.
      return (AddFiles(Path.Combine(ProgramData, "JalleTro Inc", "WebUpdater"), "*", "WebUpdater", false) > 0) ? 0x4u : 0u;
    }
  }

  /// <summary>
  /// Binary updater logs.
  /// </summary>
  internal class CColItemBUTLogs : CCollectionItem
  {
    public CColItemBUTLogs(ref ZipFile zip, ref CallbackProgress delProgress, ref DateTime timeStart) : base(ref zip, ref delProgress, ref timeStart) { }
    public override UInt32 Collect()
    {
      return (AddFiles(Path.Combine(ProgramData, "JalleTro Inc", "BinUpdater"), "*.log", "BUT", false) > 0) ? 0x8u : 0u;
    }
  }

  /// <summary>
  /// Installed drivers, from driverquery.
  /// </summary>
  internal class CColItemDriverInfo : CCollectionItem
  {
    public CColItemDriverInfo(ref ZipFile zip, ref CallbackProgress delProgress, ref DateTime timeStart) : base(ref zip, ref delProgress, ref timeStart) { }
    public override UInt32 Collect()
    {
      // RunProgram returns null when driverquery cannot start; AddText then adds nothing and the
      // bit is 0.
      return (AddText(RunProgram("driverquery", "/v"), "Driver", "driverquery.txt") > 0) ? 0x10u : 0u;
    }
  }

  /// <summary>
  /// Driver logs, the ETW traces included.
  /// </summary>
  internal class CColItemDriverLogs : CCollectionItem
  {
    public CColItemDriverLogs(ref ZipFile zip, ref CallbackProgress delProgress, ref DateTime timeStart) : base(ref zip, ref delProgress, ref timeStart) { }

    /// <summary>
    /// The driver log folder.
    /// </summary>
    /// <param name="bEtw">true for its ETW subfolder, where the trace controllers write</param>
    public static String DriverLogPath(bool bEtw)
    {
      String strPath = Path.Combine(ProgramData, "JalleTro Inc", "DriverLogs");
      // ETW is a subfolder of the log folder, so the recursive Collect below gathers its files
      // too.
      return bEtw ? Path.Combine(strPath, "ETW") : strPath;
    }

    public override UInt32 Collect()
    {
      // A recursive search keeps each file's subfolder in its entry path, so a file in ETW is
      // added under DriverLogs\ETW.
      return (AddFiles(DriverLogPath(false), "*", "DriverLogs", true) > 0) ? 0x10u : 0u;
    }
  }

  /// <summary>
  /// Driver installation log.
  /// </summary>
  internal class CColItemDriverInstallLogs : CCollectionItem
  {
    public CColItemDriverInstallLogs(ref ZipFile zip, ref CallbackProgress delProgress, ref DateTime timeStart) : base(ref zip, ref delProgress, ref timeStart) { }
    public override UInt32 Collect()
    {
      // A single file, counted only when it exists and was last written at or after the start
      // time.
      return (AddFile(Path.Combine(WinDir, "DPINST.LOG"), "Driver") > 0) ? 0x20u : 0u;
    }
  }

  /// <summary>
  /// System crash dumps.
  /// </summary>
  internal class CColItemSystemCrashDump : CCollectionItem
  {
    public CColItemSystemCrashDump(ref ZipFile zip, ref CallbackProgress delProgress, ref DateTime timeStart) : base(ref zip, ref delProgress, ref timeStart) { }
    public override UInt32 Collect()
    {
      int nAdded = AddFile(Path.Combine(WinDir, "MEMORY.DMP"), "CrashDump");
      nAdded += AddFiles(Path.Combine(WinDir, "Minidump"), "*.dmp", "CrashDump", false);
      // The full dump and the minidumps are counted together, so either one alone sets the bit.
      return (nAdded > 0) ? 0x40u : 0u;
    }
  }

  /// <summary>
  /// System and Application event log entries.
  /// </summary>
  internal class CColItemSystemEventLogs : CCollectionItem
  {
    public CColItemSystemEventLogs(ref ZipFile zip, ref CallbackProgress delProgress, ref DateTime timeStart) : base(ref zip, ref delProgress, ref timeStart) { }
    public override UInt32 Collect()
    {
      int nAdded = 0;
      // Each log goes into its own text file, EventLogs/System.txt and EventLogs/Application.txt.
      foreach (String strLog in new String[] { "System", "Application" })
      {
        // A log missing on this machine is skipped rather than opened.
        if (!EventLog.Exists(strLog))
        {
          continue;
        }
        StringBuilder sb = new StringBuilder();
        using (EventLog eventLog = new EventLog(strLog))
        {
          foreach (EventLogEntry entry in eventLog.Entries)
          {
            // This is the same cut that the file helpers apply to last write times.
            if (entry.TimeWritten >= m_timeStart)
            {
              // One tab-separated line per entry; {0:s} writes the time in the sortable
              // yyyy-MM-ddTHH:mm:ss form.
              sb.AppendFormat("{0:s}\t{1}\t{2}\t{3}\t{4}\r\n", entry.TimeWritten, entry.EntryType, entry.Source, entry.InstanceId, entry.Message);
            }
          }
        }
        // When no entry passed the filter, the text is empty and AddText adds nothing for this
        // log.
        nAdded += AddText(sb.ToString(), "EventLogs", strLog + ".txt");
      }
      return (nAdded > 0) ? 0x80u : 0u;
    }
  }

  /// <summary>
  /// Windows Error Reporting files.
  /// </summary>
  internal class CColItemWERLogs : CCollectionItem
  {
    public CColItemWERLogs(ref ZipFile zip, ref CallbackProgress delProgress, ref DateTime timeStart) : base(ref zip, ref delProgress, ref timeStart) { }
    public override UInt32 Collect()
    {
      // Recursive and with every file, so whatever lies below WER comes along with its subfolder
      // path.
      return (AddFiles(Path.Combine(ProgramData, "Microsoft", "Windows", "WER"), "*", "WER", true) > 0) ? 0x100u : 0u;
    }
  }

  /// <summary>
  /// Local crash dumps of the modem software.
  /// </summary>
  internal class CColItemAppCrashDump : CCollectionItem
  {
    public CColItemAppCrashDump(ref ZipFile zip, ref CallbackProgress delProgress, ref DateTime timeStart) : base(ref zip, ref delProgress, ref timeStart) { }

    /// <summary>
    /// Shared by EnableAppCrashDump and Collect, so the dumps are read from the folder that they
    /// are written to.
    /// </summary>
    static String DumpFolder { get { return Path.Combine(ProgramData, "JalleTro Inc", "CrashDumps"); } }

    /// <summary>
    /// Turn on Windows Error Reporting local dumps of Watcher.exe into the collected folder.
    /// </summary>
    public static void EnableAppCrashDump()
    {
      try
      {
        // Writing under HKEY_LOCAL_MACHINE commonly needs elevation; any failure is written to the
        // console and not rethrown.
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\Watcher.exe"))
        {
          // ExpandString lets Windows expand variables in the stored path; the path given here is
          // already expanded.
          key.SetValue("DumpFolder", DumpFolder, RegistryValueKind.ExpandString);
          key.SetValue("DumpCount", 10, RegistryValueKind.DWord);
          key.SetValue("DumpType", 1, RegistryValueKind.DWord);
        }
      }
      catch (Exception e)
      {
        Console.WriteLine(e.Message);
        Console.WriteLine(e.StackTrace);
      }
    }

    public override UInt32 Collect()
    {
      return (AddFiles(DumpFolder, "*.dmp", "AppCrashDump", false) > 0) ? 0x200u : 0u;
    }
  }

  /// <summary>
  /// Setup API logs.
  /// </summary>
  internal class CColItemSetupApiLogs : CCollectionItem
  {
    public CColItemSetupApiLogs(ref ZipFile zip, ref CallbackProgress delProgress, ref DateTime timeStart) : base(ref zip, ref delProgress, ref timeStart) { }
    public override UInt32 Collect()
    {
      return (AddFiles(Path.Combine(WinDir, "inf"), "setupapi*.log", "SetupApi", false) > 0) ? 0x400u : 0u;
    }
  }

  /// <summary>
  /// Autoplay logs.
  /// </summary>
  internal class CColItemAutoplayLogs : CCollectionItem
  {
    public CColItemAutoplayLogs(ref ZipFile zip, ref CallbackProgress delProgress, ref DateTime timeStart) : base(ref zip, ref delProgress, ref timeStart) { }
    public override UInt32 Collect()
    {
      return (AddFiles(Path.Combine(ProgramData, "JalleTro Inc", "Autoplay"), "*.log", "Autoplay", false) > 0) ? 0x800u : 0u;
    }
  }

  /// <summary>
  /// System report of msinfo32.
  /// </summary>
  internal class CColItemMSInfo32 : CCollectionItem
  {
    public CColItemMSInfo32(ref ZipFile zip, ref CallbackProgress delProgress, ref DateTime timeStart) : base(ref zip, ref delProgress, ref timeStart) { }
    public override UInt32 Collect()
    {
      String strReport = TempFile("msinfo32.txt");
      // msinfo32 writes the report file itself, so the returned output is ignored; RunProgram
      // waits for it to exit, so the report is complete when AddFile checks it.
      RunProgram("msinfo32", "/report \"" + strReport + "\"");
      // The report is added only if msinfo32 created it, and it stays in the temporary folder
      // until Cleanup.
      return (AddFile(strReport, "System") > 0) ? 0x1000u : 0u;
    }
  }

  /// <summary>
  /// Network configuration of ipconfig.
  /// </summary>
  internal class CColItemIPConfig : CCollectionItem
  {
    public CColItemIPConfig(ref ZipFile zip, ref CallbackProgress delProgress, ref DateTime timeStart) : base(ref zip, ref delProgress, ref timeStart) { }
    public override UInt32 Collect()
    {
      return (AddText(RunProgram("ipconfig", "/all"), "System", "ipconfig.txt") > 0) ? 0x2000u : 0u;
    }
  }

  /// <summary>
  /// Running processes.
  /// </summary>
  internal class CColItemProcessesList : CCollectionItem
  {
    public CColItemProcessesList(ref ZipFile zip, ref CallbackProgress delProgress, ref DateTime timeStart) : base(ref zip, ref delProgress, ref timeStart) { }
    public override UInt32 Collect()
    {
      StringBuilder sb = new StringBuilder();
      foreach (Process process in Process.GetProcesses())
      {
        try
        {
          // Each line is the id, a tab and the name; a process that exits mid-read is left out and
          // the rest are still listed.
          sb.AppendFormat("{0}\t{1}\r\n", process.Id, process.ProcessName);
        }
        catch (InvalidOperationException e)
        {
          // the process ended while the list was read
          Console.WriteLine(e.Message);
        }
      }
      return (AddText(sb.ToString(), "System", "processes.txt") > 0) ? 0x4000u : 0u;
    }
  }

  /// <summary>
  /// Watcher settings.
  /// </summary>
  internal class CColItemWatcherConfig : CCollectionItem
  {
    public CColItemWatcherConfig(ref ZipFile zip, ref CallbackProgress delProgress, ref DateTime timeStart) : base(ref zip, ref delProgress, ref timeStart) { }
    public override UInt32 Collect()
    {
      // ExportKeys gives "" when the key is missing, so AddText adds nothing and the bit is 0;
      // this key is read from the current user's hive.
      return (AddText(ExportKeys(Registry.CurrentUser, @"SOFTWARE\JalleTro Inc\Watcher"), "Config", "WatcherConfig.reg") > 0) ? 0x8000u : 0u;
    }
  }

  /// <summary>
  /// TCP/IP settings.
  /// </summary>
  internal class CColItemTcpipSettings : CCollectionItem
  {
    public CColItemTcpipSettings(ref ZipFile zip, ref CallbackProgress delProgress, ref DateTime timeStart) : base(ref zip, ref delProgress, ref timeStart) { }
    public override UInt32 Collect()
    {
      return (AddText(ExportKeys(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters"), "Config", "Tcpip.reg") > 0) ? 0x10000u : 0u;
    }
  }

  /// <summary>
  /// Dial-up phone books of the user and of all users.
  /// </summary>
  internal class CColItemDunSettings : CCollectionItem
  {
    public CColItemDunSettings(ref ZipFile zip, ref CallbackProgress delProgress, ref DateTime timeStart) : base(ref zip, ref delProgress, ref timeStart) { }
    public override UInt32 Collect()
    {
      String strPbk = Path.Combine("Microsoft", "Network", "Connections", "Pbk", "rasphone.pbk");
      // The same relative path is looked up under the user's roaming folder and under ProgramData;
      // the separate entry folders keep the two rasphone.pbk files from colliding.
      int nAdded = AddFile(Path.Combine(AppData, strPbk), "DUN/User");
      nAdded += AddFile(Path.Combine(ProgramData, strPbk), "DUN/AllUsers");
      return (nAdded > 0) ? 0x20000u : 0u;
    }
  }

  /// <summary>
  /// Network adapter and modem class settings.
  /// </summary>
  internal class CColItemDriverConfig : CCollectionItem
  {
    public CColItemDriverConfig(ref ZipFile zip, ref CallbackProgress delProgress, ref DateTime timeStart) : base(ref zip, ref delProgress, ref timeStart) { }
    public override UInt32 Collect()
    {
      // Both class keys are exported, subkeys included, into one .reg text; a missing key is
      // skipped, and the file is written if at least one key exists.
      return (AddText(ExportKeys(Registry.LocalMachine,
                                 @"SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}",
                                 @"SYSTEM\CurrentControlSet\Control\Class\{4D36E96D-E325-11CE-BFC1-08002BE10318}"),
                      "Config", "DriverConfig.reg") > 0) ? 0x40000u : 0u;
    }
  }

  /// <summary>
  /// USB devices.
  /// </summary>
  internal class CColItemDeviceInfo : CCollectionItem
  {
    public CColItemDeviceInfo(ref ZipFile zip, ref CallbackProgress delProgress, ref DateTime timeStart) : base(ref zip, ref delProgress, ref timeStart) { }
    public override UInt32 Collect()
    {
      // The whole USB enumeration tree, subkeys included, goes into one file.
      return (AddText(ExportKeys(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Enum\USB"), "Config", "UsbDevices.reg") > 0) ? 0x80000u : 0u;
    }
  }

  /// <summary>
  /// The package of the elevated helper copy, added as it is.
  /// </summary>
  internal class ColItemElevatedPackage : CCollectionItem
  {
    public ColItemElevatedPackage(ref ZipFile zip, ref CallbackProgress delProgress, ref DateTime timeStart) : base(ref zip, ref delProgress, ref timeStart) { }

    /// <summary>
    /// Collect and Cleanup use this same fixed path in the temp folder.
    /// </summary>
    static String PackagePath { get { return Path.Combine(Path.GetTempPath(), "JaldetoAdminLogs.zip"); } }

    public override UInt32 Collect()
    {
      // An empty entry folder puts the zip at the package root; like any file, it is added only if
      // it was written at or after the start time.
      return (AddFile(PackagePath, "") > 0) ? 0x40000000u : 0u;
    }

    /// <summary>
    /// Replaces the base Cleanup, since this item writes no temporary folder; it must run only
    /// after the package is saved, because the entry is read from this file then.
    /// </summary>
    public override void Cleanup()
    {
      try
      {
        // File.Delete does not throw for a missing file, so a run without a helper package passes
        // quietly.
        File.Delete(PackagePath);
      }
      catch (Exception e)
      {
        Console.WriteLine(e.Message);
        Console.WriteLine(e.StackTrace);
      }
    }
  }

  /// <summary>
  /// The engine's log of this collection.
  /// </summary>
  internal class CColItemVeldaLinLog : CCollectionItem
  {
    public CColItemVeldaLinLog(ref ZipFile zip, ref CallbackProgress delProgress, ref DateTime timeStart) : base(ref zip, ref delProgress, ref timeStart) { }
    public override UInt32 Collect()
    {
      // The log is added at the package root, but the result is dropped and 0 returned, so this
      // item never sets a filter bit.
      AddFile(CVeldaLinLog.LogPath, "");
      return 0;
    }
  }
}
