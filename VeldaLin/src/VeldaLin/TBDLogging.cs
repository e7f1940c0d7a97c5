/*
 * Backs up the ToolBoxDebug registry tree, rewrites it for maximum logging of a set of component
 * subkeys, and puts the original back when the object is finalized. The abstract base holds the
 * backup, rewrite and restore steps, while two sealed subclasses supply the hive, the full key
 * paths and the subkey lists, taken from the config reader or from built-in arrays. A backup code
 * stored in the backup tree records whether the finalizer must restore or only delete. That code
 * survives a session that ended without restoring, so the next constructor keeps the earlier
 * backup. A 64-bit process handles the Wow6432Node copy as well, and setting RestoreOnExit to
 * false keeps the changes.
 */
using System;

namespace VeldaLin
{
  internal abstract class CTBDLogging
  {
    /// <summary>
    /// The numeric values are what gets written to the registry and parsed back as "1" or "2".
    /// NeedRestore means an existing tree was copied to the backup, NeedDelete means there was no
    /// tree, so the finalizer only removes what was written, and Normal means there is nothing to
    /// undo.
    /// </summary>
    enum BackupCode
    {
      eTBDNormal = 0,
      eTBDNeedRestore = 1,
      eTBDNeedDelete = 2
    };
    private static char Underscore { get { return '_'; } }
    private static string TBDKey { get { return @"SOFTWARE\ToolBoxDebug"; } }
    private static string TBDKeyWow6432 { get { return @"SOFTWARE\Wow6432Node\ToolBoxDebug"; } }
    /// <summary>
    /// The backup tree sits beside the original with a trailing underscore, for example
    /// SOFTWARE\ToolBoxDebug_, and the backup code is stored in that same tree.
    /// </summary>
    private static string TBDBackupKey { get { return TBDKey + Underscore; } }
    private static string TBDBackupKeyWow6432 { get { return TBDKeyWow6432 + Underscore; } }
    public static string CurrentUserTBDKey { get { return @"HKEY_CURRENT_USER\" + TBDKey; } }
    public static string CurrentUserTBDBackupKey { get { return CurrentUserTBDKey + Underscore; } }
    public static string LocalMachineTBDKey { get { return @"HKEY_LOCAL_MACHINE\" + TBDKey; } }
    public static string LocalMachineTBDBackupKey { get { return LocalMachineTBDKey + Underscore; } }
    /// <summary>
    /// The full paths carry the hive name for the static Registry.GetValue and SetValue calls.
    /// Open, create and delete go through GetRootKey with the relative paths above.
    /// </summary>
    protected abstract string FullTBDKey();
    protected abstract string FullTBDBackupKey();
    protected abstract Microsoft.Win32.RegistryKey GetRootKey();
    protected abstract string[] GetStrSubKeys(ref CBranoLinCfgReader cfg);
    protected abstract string[] GetStrSubKeysNoRead(ref CBranoLinCfgReader cfg);


    private BackupCode m_eBackupCode = BackupCode.eTBDNormal;

    public CTBDLogging(bool bLogApiReadset)
    {
      const string ksTBDBackupSavedInKey = "";

      // try to read back self-healing code
      string strSavedBackupCode = null;
      // GetRegValue gives back "0" when the key or value is missing, so a first run falls to the
      // default case and is treated as normal.
      if ((strSavedBackupCode = CVeldaLin.GetRegValue(FullTBDBackupKey(), ksTBDBackupSavedInKey,0)) != null)
      {
        switch (strSavedBackupCode)
        {
          case "1":
            m_eBackupCode = BackupCode.eTBDNeedRestore;
            break;
          case "2":
            m_eBackupCode = BackupCode.eTBDNeedDelete;
            break;
          default:
            m_eBackupCode = BackupCode.eTBDNormal;
            break;
        }
        // A leftover code means the backup still holds the settings from before an earlier
        // session. Backing up again would copy the maximum-logging tree over it, so this instance
        // keeps the old code and its finalizer restores from that backup.
        if (m_eBackupCode != BackupCode.eTBDNormal)
        {
          Console.WriteLine("Previous backup was not restored in previous session");
          return;
        }
      }

      // backup and modify registry setting
      Microsoft.Win32.RegistryKey keyTBD = GetRootKey().OpenSubKey(TBDKey);
      // The key is opened only to test whether it exists: an existing tree has to be restored,
      // while a missing one only has to be deleted afterwards.
      m_eBackupCode = (keyTBD != null) ? BackupCode.eTBDNeedRestore : BackupCode.eTBDNeedDelete;
      if (keyTBD != null)
        keyTBD.Close();
      if (m_eBackupCode != BackupCode.eTBDNeedDelete)
      {
        try
        {
          // backup current dbg key
          CopyKey(GetRootKey(), TBDKey, TBDBackupKey);
          Console.WriteLine("TBD settings backed-up");
        }
        catch (Exception e)
        {
          Console.WriteLine(e.Message);
          Console.WriteLine(e.StackTrace);
          Console.WriteLine("Cannot backup TBD settings");
          // Falling back to Normal skips the rewrite below, so the settings are not changed when
          // there is no backup to restore them from.
          m_eBackupCode = BackupCode.eTBDNormal;
        }
      }

      if (m_eBackupCode != BackupCode.eTBDNormal)
      {
        try
        {
          // toolboxdebug
          Microsoft.Win32.Registry.SetValue(FullTBDBackupKey(), ksTBDBackupSavedInKey, (int)m_eBackupCode);

          // A 64-bit process also writes the Wow6432Node copy, so an existing one is backed up
          // beside it, and the finalizer puts it back.
          Microsoft.Win32.RegistryKey keyWow6432 = (IntPtr.Size == 8) ? GetRootKey().OpenSubKey(TBDKeyWow6432) : null;
          if (keyWow6432 != null)
          {
            keyWow6432.Close();
            CopyKey(GetRootKey(), TBDKeyWow6432, TBDBackupKeyWow6432);
          }

          // add new key
          SetMaxLogging(bLogApiReadset);
        }
        catch (Exception e)
        {
          Console.WriteLine(e.Message);
          Console.WriteLine(e.StackTrace);
        }
      }
    }

    /// <summary>
    /// With RestoreOnExit left true, this undoes the constructor's changes according to the backup
    /// code.
    /// </summary>
    ~CTBDLogging()
    {
      if (m_bRestoreOnExit)
      {
        try
        {
          if (m_eBackupCode != BackupCode.eTBDNormal)
          {
            // A tree that SetMaxLogging failed to write is missing, and nothing is deleted.
            GetRootKey().DeleteSubKeyTree(TBDKey, false);
            // A 64-bit process also wrote the Wow6432Node copy in SetMaxLogging, so that copy is
            // removed too, and put back from its backup where the constructor made one.
            if (IntPtr.Size == 8)
            {
              GetRootKey().DeleteSubKeyTree(TBDKeyWow6432, false);
              Microsoft.Win32.RegistryKey keyWow6432Backup = GetRootKey().OpenSubKey(TBDBackupKeyWow6432);
              if (keyWow6432Backup != null)
              {
                keyWow6432Backup.Close();
                CopyKey(GetRootKey(), TBDBackupKeyWow6432, TBDKeyWow6432);
                GetRootKey().DeleteSubKeyTree(TBDBackupKeyWow6432);
              }
            }
          }

          // The restore copies every value of the backup, including the stored backup code, into
          // the tree. The SetValue below writes an empty string over that same value name.
          if (m_eBackupCode == BackupCode.eTBDNeedRestore)
          {
            // restore the key
            CopyKey(GetRootKey(), TBDBackupKey, TBDKey);
            // write toolboxdebug default registry value
            Microsoft.Win32.Registry.SetValue(FullTBDKey(), "", "");
          }
          // The backup tree is deleted last. If any earlier step throws, the catch skips this
          // delete, so the code stays stored and the next constructor sees that a restore is still
          // pending.
          GetRootKey().DeleteSubKeyTree(TBDBackupKey);
        }
        catch (Exception e)
        {
          Console.WriteLine(e.Message);
          Console.WriteLine(e.StackTrace);
          Console.WriteLine("Cannot restore current user TBD settings");
        }
      }
    }

    private bool SetMaxLogging(bool bLogApiReadset)
    {
      try
      {
        CBranoLinCfgReader cfg = new CBranoLinCfgReader();
        // Only values and listed subkeys are written. Anything else already in the tree stays
        // until the finalizer deletes the tree.
        SetMaxLoggingKeyTree(ref cfg, TBDKey, bLogApiReadset);
        if (IntPtr.Size == 8)
        {
          SetMaxLoggingKeyTree(ref cfg, TBDKeyWow6432, bLogApiReadset);
        }
        Console.WriteLine("Set TBD for maximum logging");
      }
      catch (Exception e)
      {
        Console.WriteLine(e.Message);
        Console.WriteLine(e.StackTrace);
        Console.WriteLine("Cannot set TBD for maximum logging");
        return false;
      }
      return true;
    }

    private void SetMaxLoggingKeyTree(ref CBranoLinCfgReader cfg, string strTreeRoot, bool bLogApiReadset)
    {
      // CreateSubKey opens the key if it exists or creates it. The root gets the information
      // level, and each listed subkey gets the trace level.
      Microsoft.Win32.RegistryKey key = GetRootKey().CreateSubKey(strTreeRoot);
      SetCommonValues(key, false);
      foreach (string strSubKey in GetStrSubKeys(ref cfg))
      {
        // Subkeys from the main list always get TBCT_READ set to 1.
        SetMaxLoggingKey(key, strSubKey, true);
      }
      foreach (string strSubKey in GetStrSubKeysNoRead(ref cfg))
      {
        // The no-read list follows the setting. For example, with bLogApiReadset false, SwiApiMux
        // gets TBCT_READ set to 0 while Watcher still gets 1.
        SetMaxLoggingKey(key, strSubKey, bLogApiReadset);
      }
      key.Close();
    }

    private void SetMaxLoggingKey(Microsoft.Win32.RegistryKey parentKey, string strSubKey, bool bReadSet)
    {
      Microsoft.Win32.RegistryKey key = parentKey.CreateSubKey(strSubKey);
      SetCommonValues(key,true);
      key.SetValue("TBDCT_ALL_FUNCTIONS", 1, Microsoft.Win32.RegistryValueKind.DWord);
      key.SetValue("TBDCT_ALL_MEMORY", 1, Microsoft.Win32.RegistryValueKind.DWord);
      key.SetValue("TBCT_INFO", 1, Microsoft.Win32.RegistryValueKind.DWord);
      key.SetValue("TBCT_READ", bReadSet ? 1:0, Microsoft.Win32.RegistryValueKind.DWord);
      key.Close();

    }

    private void SetCommonValues(Microsoft.Win32.RegistryKey key, bool bLevelTrace)
    {
      key.SetValue("OutputToFile",1,Microsoft.Win32.RegistryValueKind.DWord);
      key.SetValue("OutputToDebug", 1, Microsoft.Win32.RegistryValueKind.DWord);
      key.SetValue("MaxLogSize", 10000000, Microsoft.Win32.RegistryValueKind.DWord);
      // bLevelTrace is true only for component subkeys, so the tree root is set to
      // TBDOL_INFORMATION and each subkey to TBDOL_TRACE.
      key.SetValue("TraceLevelAll", bLevelTrace ? "TBDOL_TRACE":"TBDOL_INFORMATION");
    }

    private bool m_bRestoreOnExit = true;

    /// <summary>
    /// The getter is private, so other classes can only set the flag, which KeepLoggingChange uses
    /// to keep the changes past finalization.
    /// </summary>
    public bool RestoreOnExit { private get { return m_bRestoreOnExit; } set { m_bRestoreOnExit = value; } }

    /// <summary>
    /// Copy registry key tree with all values
    /// </summary>
    /// <param name="parentKey">Root key where the two trees reside</param>
    /// <param name="keyNameToCopy">Key tree to copy</param>
    /// <param name="newKeyName">Destination Key tree</param>
    /// <returns></returns>
    private bool CopyKey(Microsoft.Win32.RegistryKey parentKey, string keyNameToCopy, string newKeyName)
    {
      //Create new key
      Microsoft.Win32.RegistryKey destinationKey = parentKey.CreateSubKey(newKeyName);

      //Open the sourceKey we are copying from
      Microsoft.Win32.RegistryKey sourceKey = parentKey.OpenSubKey(keyNameToCopy);

      // The source is opened read-only, which is enough because it is only read. The destination
      // is created, or opened if it already exists, so existing values with the same names are
      // overwritten.
      RecurseCopyKey(sourceKey, destinationKey);
      sourceKey.Close();
      destinationKey.Close();

      return true;
    }

    private void RecurseCopyKey(Microsoft.Win32.RegistryKey sourceKey, Microsoft.Win32.RegistryKey destinationKey)
    {
      //copy all the values
      foreach (string valueName in sourceKey.GetValueNames())
      {
        object objValue = sourceKey.GetValue(valueName, null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames);
        Microsoft.Win32.RegistryValueKind valKind = sourceKey.GetValueKind(valueName);
        // The value kind is kept, so DWORD values stay DWORD and string values stay strings. An
        // expandable string is copied as written, unexpanded.
        destinationKey.SetValue(valueName, objValue, valKind);
      }

      //For Each subKey 
      //Create a new subKey on destination 
      //Call myself
      foreach (string sourceSubKeyName in sourceKey.GetSubKeyNames())
      {
        // The copy is depth-first: each subkey's values and children are copied before moving on
        // to its next sibling.
        Microsoft.Win32.RegistryKey sourceSubKey = sourceKey.OpenSubKey(sourceSubKeyName);
        Microsoft.Win32.RegistryKey destSubKey = destinationKey.CreateSubKey(sourceSubKeyName);
        RecurseCopyKey(sourceSubKey, destSubKey);
        sourceSubKey.Close();
        destSubKey.Close();
      }
    }
  }

  internal sealed class CTBDLoggingCU : CTBDLogging
  {
    /// <summary>
    /// These are fallback names, used when the config reader throws while reading the
    /// "LoggingKeyCU" list.
    /// </summary>
    private string[] strSubKeys = 
    {
      "BinUpdater",
      "CnsPlugin",
      "cxnmgr",
      "FDT",
      "FwUpdater",
      "GobiApi",
      "GobiDiagnostics",
      "GpsUI",
      "MbnPlugIn",
      "PI_FirmwareDLL",
      "PI_MSIDLL",
      "PI_WatcherDLL",
      "PI_WebUpdtDLL",
      "profmgr",
      "QmiPlugIn",
      "swi_evdowrappermx",
      "SwiApiTransport",
      "SwiCardDetect",
      "SwiCardDetectX",
      "SwiCDMA",
      "SwiCxnMgr",
      "SwiDevInfo",
      "SwiDialup",
      "SwiGSM",
      "SwiIOTA",
      "SwiOMADM",
      "SwiPhonebkUI",
      "SwiProcMonitor",
      "SwiProfileMgr",
      "SwiSDKWrapperRes",
      "SwiSMS",
      "SwiSMSUI",
      "SwiStatsDB",
      "SwiStrRes",
      "SwiTMApi",
      "SwiVoice",
      "SwiWifiMgr",
      "TRUUpdater",
      "Voice",
      "Watcher",
      "WebUpdtAPI"
     };
    /// <summary>
    /// These subkeys get TBCT_READ from the log API readset setting instead of always 1.
    /// </summary>
    private string[] strSubKeysNoRead =
    {
      "SwiApiInterface",
      "SwiApiInterfaceX",
      "SwiApiMux",
      "SwiApiMuxX"
    }; 
    public CTBDLoggingCU(bool bLogApiReadset)
      : base(bLogApiReadset)
    {
    }

    protected override string FullTBDKey()
    {
      return CTBDLogging.CurrentUserTBDKey;
    }

    protected override string FullTBDBackupKey()
    {
      return CTBDLogging.CurrentUserTBDBackupKey;
    }

    protected override Microsoft.Win32.RegistryKey GetRootKey()
    {
      return Microsoft.Win32.Registry.CurrentUser;
    }

    protected override string[] GetStrSubKeys(ref CBranoLinCfgReader cfg)
    {
      // Any exception from GetList selects the built-in array. A list the config returns is used
      // as it is, even if it is empty.
      try { return cfg.GetList("LoggingKeyCU"); } catch (Exception) { return strSubKeys; }
    }

    protected override string[] GetStrSubKeysNoRead(ref CBranoLinCfgReader cfg)
    {
      try { return cfg.GetList("LoggingKeyCUNoRead"); } catch (Exception) { return strSubKeysNoRead; }
    }

  };

  /// <summary>
  /// This subclass writes under HKEY_LOCAL_MACHINE, and CVeldaLin creates it only when the process
  /// has the Administrator role.
  /// </summary>
  internal sealed class CTBDLoggingLM : CTBDLogging
  {
    private string[] strSubKeys = 
    {
      "SwiCardDetect",
      "SwiCardDetectX",
      "SwiCardDetectSvc",
      "SwiService",
      "SwiWifiMgr"
    };
    private string[] strSubKeysNoRead =
    {
      "SwiApiInterface",
      "SwiApiInterfaceX",
      "SwiApiMux",
      "SwiApiMuxX"
    };
    public CTBDLoggingLM(bool bLogApiReadset)
      : base(bLogApiReadset)
    {
    }

    protected override string FullTBDKey()
    {
      return CTBDLogging.LocalMachineTBDKey;
    }

    protected override string FullTBDBackupKey()
    {
      return CTBDLogging.LocalMachineTBDBackupKey;
    }

    protected override Microsoft.Win32.RegistryKey GetRootKey()
    {
      return Microsoft.Win32.Registry.LocalMachine;
    }

    protected override string[] GetStrSubKeys(ref CBranoLinCfgReader cfg)
    {
      try { return cfg.GetList("LoggingKeyLM"); }
      catch (Exception) { return strSubKeys; }
    }

    protected override string[] GetStrSubKeysNoRead(ref CBranoLinCfgReader cfg)
    {
      // As with the other lists, any exception from GetList selects the built-in no-read array.
      try { return cfg.GetList("LoggingKeyLMNoRead"); }
      catch (Exception) { return strSubKeysNoRead; }
    }
  }
}
