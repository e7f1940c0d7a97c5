using System;
using System.IO;
using System.Collections;
using System.Threading;
using Ionic.Zip;
using Microsoft.OfficeCommunicationsServer.Applications.Common.UnitTests;

namespace VeldaLin
{
  /// <summary>
  /// Delegate used by collection engine to report progress.
  /// </summary>
  /// <param name="strSrc">source file</param>
  /// <param name="strDest">targeted file</param>
  public delegate void CallbackProgress(string strSrc, string strDest);

  /// <summary>
  /// Delegate used by collection engine to report the end of collection.
  /// </summary>
  /// <param name="strPackagePath">Collected file</param>
  /// <param name="uiCollected">Collected objects OR'ed, 0 when the collection failed</param>
  public delegate void CallbackComplete(string strPackagePath, uint uiCollected);


  /// <summary>
  /// Manage creation of diag package from various local collection elements.
  /// </summary>
  public class CVeldaLin : IVeldaLin
  {
    #region data
    /// <summary>
    /// Current engine key
    /// </summary>
    string EngineKey { get { return @"HKEY_CURRENT_USER\SOFTWARE\JalleTro Inc\Log Collection Engine"; } }
    /// <summary>
    /// Current engine filter for collected objects
    /// </summary>
    string CollectionFilter { get { return "Filter"; } }
    /// <summary>
    /// Current engine starting collection time
    /// </summary>
    string CollectionStartOffset { get { return "Start Offset"; } }
    /// <summary>
    /// log api readset
    /// </summary>
    string LogApiReadset { get { return "Log API Readset"; } }

    /// <summary>
    /// The default selects only the 0x01000000 group bit, which CollectionProcedure expands into
    /// the items it stands for.
    /// </summary>
    uint m_uiObjs = 0x01000000u;
    Thread m_collectionThread = null;
    Thread m_cleaningThread = null;
    CallbackProgress m_delProgress = null;
    CallbackComplete m_delCompletion = null;
    String m_strPackageName = null;
    AutoResetEvent m_packageSaveEvent = null;

    /// <summary>
    /// The start time defaults to midnight seven days ago. The constructor then takes any stored
    /// offset from today instead.
    /// </summary>
    DateTime m_timeStart = DateTime.Today - new TimeSpan(7, 0, 0, 0);
    DateTime m_time0 = DateTime.MinValue;


    CTBDLogging m_TBDLoggingCU = null;
    CTBDLogging m_TBDLoggingLM = null;

    // ETW trace state
    private EtwTraceController m_etwMuxController;
    private EtwTraceController m_etwNdisController;
    private EtwTraceController m_etwFilterController;
    private EtwTraceController m_etwWdfController;
    private EtwTraceController m_etwGobiDrvController;
    #endregion

    #region constructors
    /// <summary>
    /// Create a new instance of the utility engine.
    /// Restores last collection filter from previous session.
    /// </summary>
    public CVeldaLin()
    {
      try
      {
        // try loading previously selected filter from DWORD in HKEY_CURRENT_USER\SOFTWARE\JalleTro Inc\Log Collection Engine
        m_uiObjs = Convert.ToUInt32(GetRegValue(EngineKey, CollectionFilter, 0x01000000u));
        Console.WriteLine("Collected objects initialized to {0:X}", m_uiObjs);
      }
      catch (Exception e)
      {
        Console.WriteLine(e.Message);
        Console.WriteLine(e.StackTrace);
      }

      try
      {
        // try loading previously used "collection start time" from HKEY_CURRENT_USER\SOFTWARE\JalleTro Inc\Log Collection Engine
        m_timeStart = DateTime.Today - TimeSpan.Parse(GetRegValue(EngineKey, CollectionStartOffset, DateTime.Today - m_timeStart));
        Console.WriteLine("Collected objects from {0}", m_timeStart.ToString());
      }
      catch (Exception e)
      {
        Console.WriteLine(e.Message);
        Console.WriteLine(e.StackTrace);
      }

      bool bLogApiReadset = true;

      try
      {
        // try loading previously used "log API readset" setting from DWORD in HKEY_CURRENT_USER\SOFTWARE\JalleTro Inc\Log Collection Engine
        bLogApiReadset = (Convert.ToUInt32(GetRegValue(EngineKey, LogApiReadset, 1)) != 0);
        Console.WriteLine("Log API readset: {0}", bLogApiReadset.ToString());
      }
      catch (Exception)
      {
        try
        {
          // This runs only when reading failed, and writes the value as a DWORD.
          Microsoft.Win32.Registry.SetValue(EngineKey, LogApiReadset, true, Microsoft.Win32.RegistryValueKind.DWord);
        }
        catch (Exception e)
        {
          Console.WriteLine(e.Message);
          Console.WriteLine(e.StackTrace);
        }
      }

      // check if we are running in an elevated process
      System.Security.Principal.WindowsPrincipal principal = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent());
      // Elevation gates the AppCrashDump setup, the ETW controllers and the local-machine TBD
      // changes. Cleanup and the ETW helpers test the same flag, because the controllers are null
      // otherwise.
      m_bAdmin = principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
      
      if (m_bAdmin)
      {
        // Major version 6 and later only. CollectionProcedure applies the same check to the WER
        // and AppCrashDump items.
        if (Environment.OSVersion.Version.Major >= 6)
        {
          // enable AppCrashDump
          CColItemAppCrashDump.EnableAppCrashDump();
        }

        // create ETW trace files in the driver log
        String driverLogPath = CColItemDriverLogs.DriverLogPath(true);

        // The directory must exist before the controllers create trace files in it.
        if (!Directory.Exists(driverLogPath))
        {
          Directory.CreateDirectory(driverLogPath);
        }

        // enable ETW logging
        m_etwMuxController = new EtwTraceController("MUX Driver", "3C715627-154B-44A8-8BA3-9BDBFD1FC1B9", driverLogPath);
        m_etwNdisController = new EtwTraceController("NDIS Driver", "6B0E6D55-5488-41DC-8170-EEB14156DF8F", driverLogPath);
        m_etwFilterController = new EtwTraceController("Filter Driver", "969EA2A1-D7EC-4075-9B01-160E10F4DE7E", driverLogPath);
        m_etwWdfController = new EtwTraceController("WDF Driver", "8195A530-6C9D-46A9-A897-E52978A6D2FC", driverLogPath);
        m_etwGobiDrvController = new QmiEtwTraceController(driverLogPath);
        // Traces run from construction onward. They are stopped only while the package is saved,
        // and restarted afterwards.
        StartEtwTrace();
      }

      // backup and change logging setting for CU TBD
      m_TBDLoggingCU = new CTBDLoggingCU(bLogApiReadset);
      // HKEY_LOCAL_MACHINE is written only by an elevated process.
      if (m_bAdmin)
      {
        // backup and change logging setting for LM TBD
        m_TBDLoggingLM = new CTBDLoggingLM(bLogApiReadset);
      }
    }
    #endregion

    #region IVeldaLin methods

    /// <summary>
    /// Specify the objects to collect.
    /// </summary>
    /// <param name="uiFilter">ORed collection object(s)</param>
    public void SetObjectsToCollect(UInt32 uiFilter)
    {
      Console.WriteLine("SetObjectsToCollect( = {0:X})", uiFilter);
      m_uiObjs = uiFilter;
      // The filter is persisted, so the next instance's constructor restores it.
      Microsoft.Win32.Registry.SetValue(EngineKey, CollectionFilter, m_uiObjs, Microsoft.Win32.RegistryValueKind.DWord);
    }
    /// <summary>
    /// Retrieve objects to collect.
    /// </summary>
    /// <returns>Objects to collect</returns>
    public UInt32 GetObjectsToCollect()
    {
      return m_uiObjs;
    }
    /// <summary>
    /// Set collection start time.
    /// </summary>
    /// <param name="time">Preferred start time for collection</param>
    public void SetStartTime(DateTime time)
    {
      Console.WriteLine("SetStartTime(time = {0:G})", time);
      m_timeStart = time;
      // The time is stored as an offset from today's midnight, not as an absolute date. For
      // example, a time of 3 days before today is stored as 3.00:00:00.
      Microsoft.Win32.Registry.SetValue(EngineKey, CollectionStartOffset, DateTime.Today - m_timeStart);
    }
    /// <summary>
    /// Retrieve start time for collection.
    /// </summary>
    /// <returns>Collection start time</returns>
    public DateTime GetStartTime()
    {
      return m_timeStart;
    }
    /// <summary>
    /// Set password for package file protection.
    /// </summary>
    /// <param name="strPassword">Password</param>
    /// <returns>true if OK</returns>
    public bool SetPassword(String strPassword)
    {
      m_password = strPassword;
      return true;
    }
    /// <summary>
    /// Package all files specified in collection objects into a zip file.
    /// </summary>
    /// <param name="sPackagePathName">Package destination file</param>
    /// <returns>true if OK</returns>
    public bool Collect(String sPackagePathName)
    {
      try
      {
        ZipFile testPackage = new ZipFile();

        Console.WriteLine("Collect(sPackagePathName = {0})", sPackagePathName);
        // A path ending in a separator has no file name. The exception is caught below and Collect
        // returns false.
        if (System.IO.Path.GetFileName(sPackagePathName).Length == 0)
        {
          throw new ArgumentException("Must contain path and filename");
        }
        String strZipExt = ".zip";
        // This comparison is case-sensitive, so "pkg.ZIP" becomes "pkg.ZIP.zip".
        if (System.IO.Path.GetExtension(sPackagePathName) != strZipExt)
        {
          sPackagePathName = sPackagePathName + strZipExt;
        }
        if (System.IO.File.Exists(sPackagePathName))
        {
          Console.WriteLine("Delete existing package file {0})", sPackagePathName);
          // Any existing file is removed before the thread starts, even if collection later fails.
          System.IO.File.Delete(sPackagePathName);
        }
        m_strPackageName = sPackagePathName;
      }
      catch (Exception e)
      {
        Console.WriteLine(e.Message);
        Console.WriteLine(e.StackTrace);
        return false;
      }
      Console.WriteLine("Starting collecting thread...");
      // Collect returns as soon as the thread starts. The outcome arrives only through the
      // completion delegate.
      m_collectionThread = new Thread(CollectionProcedure);
      m_collectionThread.Priority = ThreadPriority.BelowNormal;
      m_collectionThread.Start();
      return true;
    }
    /// <summary>
    /// Cancel current zip package ceation.
    /// </summary>
    /// <returns>true if OK</returns>
    public bool CancelCollection()
    {
      try
      {
        Console.WriteLine("Cancelling collection...");
        // If Collect was never called, the thread is null. The exception is caught and
        // CancelCollection returns false.
        m_collectionThread.Abort();
        m_collectionThread.Join();
        Console.WriteLine("Collection cancelled");
        return true;
      }
      catch (Exception e)
      {
        Console.WriteLine(e.Message);
        Console.WriteLine(e.StackTrace);
        return false;
      }
    }
    /// <summary>
    /// Register callback to called on collection progress.
    /// </summary>
    /// <param name="delProgress">Delegate called on collection progress</param>
    public void RegisterDelegateProgressCallback(CallbackProgress delProgress)
    {
      m_delProgress = delProgress;
    }
    /// <summary>
    /// Register callback to called on collection end.
    /// </summary>
    /// <param name="delCompletion">Delegate called on collection progress</param>
    public void RegisterDelegateCompletionCallback(CallbackComplete delCompletion)
    {
      m_delCompletion = delCompletion;
    }
    /// <summary>
    /// Clean after collection engine, to be called before destructor.
    /// </summary>
    public void Cleanup()
    {
      try 
      { 
        // If CleanLogFiles was never called, this throws on null, and the exception is ignored.
        m_cleaningThread.Abort();
        m_cleaningThread.Join();
      }
      catch (Exception) { }
      m_delProgress = null;
      m_delCompletion = null;

      // The controllers exist only when running elevated.
      if (m_bAdmin)
      {
        m_etwMuxController.Cleanup();
        m_etwNdisController.Cleanup();
        m_etwFilterController.Cleanup();
        m_etwWdfController.Cleanup();
        m_etwGobiDrvController.Cleanup();
      }
    }

    /// <summary>
    /// Reset TBD log file settings
    /// </summary>
    public void KeepLoggingChange()
    {
      // Clearing RestoreOnExit stops the finalizers from restoring the backup, so the modified
      // settings remain.
      if (m_TBDLoggingCU!=null)
        m_TBDLoggingCU.RestoreOnExit = false;
      if (m_TBDLoggingLM != null)
        m_TBDLoggingLM.RestoreOnExit = false;
    }

    /// <summary>
    /// Clean log files used by BranoLinity
    /// </summary>
    public void CleanLogFiles()
    {
      Console.WriteLine("Starting log file cleaning thread...");
      // CleaningProcedure only raises completion, with a null path and nothing collected.
      m_cleaningThread = new Thread(CleaningProcedure);
      m_cleaningThread.Priority = ThreadPriority.BelowNormal;
      m_cleaningThread.Start();
    }
    #endregion

    #region implementation

    /// <summary>
    /// Collection engine
    /// </summary>
    void CollectionProcedure()
    {
      var veldaLinLog = new CVeldaLinLog();
      ArrayList items = new ArrayList();
      UInt32 uiCollected = 0;
      // The filter is expanded below for this collection alone; the one set is put back at the end.
      UInt32 uiObjsSet = m_uiObjs;

      try
      {
        Console.WriteLine("Creating package {0}, Filter = {1:X}, Time = {2:G}", m_strPackageName, m_uiObjs, m_timeStart);

        // creates the zip file
        ZipFile zip = new ZipFile(m_strPackageName);
        zip.CompressionLevel = Ionic.Zlib.CompressionLevel.BestCompression;
        zip.Password = m_password;

        // check if collection is local only
        bool bLocalOnly = ((m_uiObjs & 0x40000000u) != 0);

        // clean and add-on item(set dependency) objects from first (user) dword
        if ((m_uiObjs & 0x0F000000u) != 0)
        {
          m_uiObjs &= 0x0F000000u;
          if ((m_uiObjs & 0x01000000u) != 0)
          {
            m_uiObjs |= 0x0000820Fu;
          }
          if ((m_uiObjs & 0x02000000u) != 0)
          {
            m_uiObjs |= 0x00040430u;
          }
          if ((m_uiObjs & 0x04000000u) != 0)
          {
            m_uiObjs |= 0x00080000u;
          }
          if ((m_uiObjs & 0x08000000u) != 0)
          {
            m_uiObjs |= 0x000379C0u;
          }
        }

        if ((m_uiObjs & 0x00000001u) != 0)
        {
          // The items in this group receive m_time0 (DateTime.MinValue) rather than m_timeStart.
          items.Add(new CColItemWatcherLogs(ref zip, ref m_delProgress, ref m_time0));
          items.Add(new CColItemMbnLogs(ref zip, ref m_delProgress, ref m_time0));
        }
        if ((m_uiObjs & 0x00000002u) != 0)
          items.Add(new CColItemMSILogs(ref zip, ref m_delProgress, ref m_time0));
        if ((m_uiObjs & 0x00000004u) != 0)
          items.Add(new CColItemWebUpdaterCfg(ref zip, ref m_delProgress, ref m_time0));
        if ((m_uiObjs & 0x00000008u) != 0)
          items.Add(new CColItemBUTLogs(ref zip, ref m_delProgress, ref m_time0));

        if ((m_uiObjs & 0x00000010u) != 0)
        {
          items.Add(new CColItemDriverInfo(ref zip, ref m_delProgress, ref m_time0));
          items.Add(new CColItemDriverLogs(ref zip, ref m_delProgress, ref m_time0));
        }
        if ((m_uiObjs & 0x00000020u) != 0)
          items.Add(new CColItemDriverInstallLogs(ref zip, ref m_delProgress, ref m_time0));

        if ((m_uiObjs & 0x00000040u) != 0)
          items.Add(new CColItemSystemCrashDump(ref zip, ref m_delProgress, ref m_timeStart));
        if ((m_uiObjs & 0x00000080u) != 0)
          items.Add(new CColItemSystemEventLogs(ref zip, ref m_delProgress, ref m_timeStart));
        // Skipped on OS major version below 6, even when the bit is set.
        if ((m_uiObjs & 0x00000100u) != 0 && Environment.OSVersion.Version.Major >= 6)
          items.Add(new CColItemWERLogs(ref zip, ref m_delProgress, ref m_timeStart));
        if ((m_uiObjs & 0x00000200u) != 0 && Environment.OSVersion.Version.Major >= 6)
          items.Add(new CColItemAppCrashDump(ref zip, ref m_delProgress, ref m_timeStart));

        if ((m_uiObjs & 0x00000400u) != 0)
          items.Add(new CColItemSetupApiLogs(ref zip, ref m_delProgress, ref m_timeStart));
        if ((m_uiObjs & 0x00000800u) != 0)
          items.Add(new CColItemAutoplayLogs(ref zip, ref m_delProgress, ref m_timeStart));

        if ((m_uiObjs & 0x00001000u) != 0)
          items.Add(new CColItemMSInfo32(ref zip, ref m_delProgress, ref m_timeStart));
        if ((m_uiObjs & 0x00002000u) != 0)
          items.Add(new CColItemIPConfig(ref zip, ref m_delProgress, ref m_timeStart));
        if ((m_uiObjs & 0x00004000u) != 0)
          items.Add(new CColItemProcessesList(ref zip, ref m_delProgress, ref m_timeStart));

        if ((m_uiObjs & 0x00008000u) != 0)
          items.Add(new CColItemWatcherConfig(ref zip, ref m_delProgress, ref m_timeStart));
        if ((m_uiObjs & 0x00010000u) != 0)
          items.Add(new CColItemTcpipSettings(ref zip, ref m_delProgress, ref m_timeStart));
        if ((m_uiObjs & 0x00020000u) != 0)
          items.Add(new CColItemDunSettings(ref zip, ref m_delProgress, ref m_timeStart));
        if ((m_uiObjs & 0x00040000u) != 0)
          items.Add(new CColItemDriverConfig(ref zip, ref m_delProgress, ref m_timeStart));
        if ((m_uiObjs & 0x00080000u) != 0)
          items.Add(new CColItemDeviceInfo(ref zip, ref m_delProgress, ref m_timeStart));

        if (bLocalOnly)
        {
          // Added only when bit 0x40000000 was set in the filter on entry.
          items.Add(new ColItemElevatedPackage(ref zip, ref m_delProgress, ref m_timeStart));
        }

        // The engine's own log item is always added, and always last.
        items.Add(new CColItemVeldaLinLog(ref zip, ref m_delProgress, ref m_timeStart));

        // collect all items, then save the zip file
        foreach (CCollectionItem i in items)
        {
          try
          {
            // The items' bits are OR'ed together. An exception from one item is logged and does not
            // stop the others.
            uiCollected |= i.Collect();
          }
          catch (Exception e)
          {
            Console.WriteLine(e.Message);
            Console.WriteLine(e.StackTrace);
          }
        }

        Console.WriteLine("Saving package {0}", m_strPackageName);
        zip.SaveProgress += new EventHandler<SaveProgressEventArgs>(PackageSaveProgress);
        // The log is closed and the traces stopped before Save. The traces are restarted in the
        // finally block.
        if (veldaLinLog != null) veldaLinLog.Close();
        StopEtwTrace();
        // The event is created before Save, because PackageSaveProgress signals it.
        m_packageSaveEvent = new AutoResetEvent(false);
        zip.Save();
        // Blocks until PackageSaveProgress sets the event on a Saving_Started event.
        m_packageSaveEvent.WaitOne();
      }
      catch (Exception e)
      {
        Console.WriteLine(e.Message);
        Console.WriteLine(e.StackTrace);
        // On any failure, the partial package is deleted. Completion then reports the engine log
        // path with nothing collected.
        File.Delete(m_strPackageName);
        m_strPackageName = CVeldaLinLog.LogPath;
        uiCollected = 0;

        if (veldaLinLog != null) veldaLinLog.Close();
      }
      finally
      {
        // for garbage collection
        foreach (CCollectionItem i in items)
        {
          i.Cleanup();
        }
        items = null;
        veldaLinLog = null;
        m_uiObjs = uiObjsSet;
        // Traces restart whether collection succeeded or failed.
        StartEtwTrace();
      }
      Console.WriteLine("Collection has finished");
      if (m_delCompletion != null)
        m_delCompletion.BeginInvoke(m_strPackageName, uiCollected, null, null);
    }

    /// <summary>
    /// Files cleanup engine
    /// </summary>
    void CleaningProcedure()
    {
      if (m_delCompletion != null)
        m_delCompletion.BeginInvoke(null, 0, null, null);
    }

    /// <summary>
    /// Callback from zip package saving
    /// </summary>
    /// <param name="sender">Engine</param>
    /// <param name="e">EvenHandler object</param>
    private void PackageSaveProgress(Object sender, SaveProgressEventArgs e)
    {
      switch (e.EventType)
      {
        case ZipProgressEventType.Saving_BeforeWriteEntry:
          if (m_delProgress != null)
          {
            // Progress is reported once for each entry that is written, and is sent
            // asynchronously.
            m_delProgress.BeginInvoke(e.ArchiveName, e.CurrentEntry.FileName, null, null);
          }
          break;
        case
          ZipProgressEventType.Saving_Started:
          Console.WriteLine("ZipProgressEventType.Saving_Completed");
          m_packageSaveEvent.Set();
          break;
      }
    }


    /// <summary>
    /// Helper function for reading registry
    /// </summary>
    /// <param name="key">Registry Key</param>
    /// <param name="value">Requested Value</param>
    /// <param name="defValue">Default value if not found</param>
    /// <returns>Found value or default value if not found</returns>
    public static string GetRegValue(string key, string value, object defValue)
    {
      try
      {
        // Registry.GetValue returns null when the key is missing, and defValue when only the value
        // is missing.
        object objVal = Microsoft.Win32.Registry.GetValue(key, value, defValue);
        if (objVal != null)
            return objVal.ToString();
      }
      catch (Exception) { }
      // A null default yields an empty string, so the result is never null.
      return (defValue != null) ? defValue.ToString() : "";
    }

    #region ETW trace


    private bool m_bAdmin;
    private string m_password=null;

    /// <summary>
    /// Starts all of the ETW traces that the driver uses.
    /// </summary>
    private void StartEtwTrace()
    {
      if (!m_bAdmin)
        return;
      StartEtwTrace(ref m_etwMuxController);
      StartEtwTrace(ref m_etwNdisController);
      StartEtwTrace(ref m_etwFilterController);
      StartEtwTrace(ref m_etwWdfController);
      StartEtwTrace(ref m_etwGobiDrvController);
    }

    /// <summary>
    /// Start and enable a single ETW trace.
    /// </summary>
    /// <param name="etw">ETW trace to start and enable.</param>
    private void StartEtwTrace(ref EtwTraceController etw)
    {
      try
      {
        etw.StartTrace();
        etw.EnableTrace(true);
      }
      catch (Exception e)
      {
        Console.WriteLine(e.Message);
        Console.WriteLine(e.StackTrace);
      }
    }

    /// <summary>
    /// Disable and stop all of the ETW traces that the driver uses.
    /// </summary>
    private void StopEtwTrace()
    {
      if (!m_bAdmin)
        return;
      StopEtwTrace(ref m_etwMuxController);
      StopEtwTrace(ref m_etwNdisController);
      StopEtwTrace(ref m_etwFilterController);
      StopEtwTrace(ref m_etwWdfController);
      StopEtwTrace(ref m_etwGobiDrvController);
    }

    /// <summary>
    /// Disable and stop a single ETW trace.
    /// </summary>
    /// <param name="etw">ETW trace to disable and stop.</param>
    private void StopEtwTrace(ref EtwTraceController etw)
    {
      try
      {
        etw.EnableTrace(false);
        etw.StopTrace();
      }
      catch (Exception e)
      {
        Console.WriteLine(e.Message);
        Console.WriteLine(e.StackTrace);
      }
    }
    #endregion

    #endregion
  }
}
