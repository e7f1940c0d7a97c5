using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Ionic.Zip;
using Microsoft.Win32;

namespace VeldaLin
{
  /// <summary>
  /// One collected object: adds its entries to the package, which reads them when it is saved.
  /// </summary>
  internal abstract class CCollectionItem
  {
    protected ZipFile m_zip;
    protected CallbackProgress m_delProgress;
    protected DateTime m_timeStart;
    String m_strTempFolder = null;

    /// <summary>
    /// Create an item adding to zip the files written at or after timeStart.
    /// </summary>
    /// <param name="zip">Package</param>
    /// <param name="delProgress">Delegate called for each added file</param>
    /// <param name="timeStart">Oldest last write time taken</param>
    public CCollectionItem(ref ZipFile zip, ref CallbackProgress delProgress, ref DateTime timeStart)
    {
      m_zip = zip;
      m_delProgress = delProgress;
      m_timeStart = timeStart;
    }

    /// <summary>
    /// Add the item's entries to the package.
    /// </summary>
    /// <returns>The item's filter bit when at least one entry was added, else 0</returns>
    public abstract UInt32 Collect();

    /// <summary>
    /// Delete the temporary files the item wrote.
    /// </summary>
    public virtual void Cleanup()
    {
      try
      {
        if (m_strTempFolder != null && Directory.Exists(m_strTempFolder))
        {
          Directory.Delete(m_strTempFolder, true);
        }
      }
      catch (Exception e)
      {
        Console.WriteLine(e.Message);
        Console.WriteLine(e.StackTrace);
      }
    }

    protected static String AppData { get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); } }
    protected static String ProgramData { get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); } }
    protected static String WinDir { get { return Environment.GetFolderPath(Environment.SpecialFolder.Windows); } }

    /// <summary>
    /// Add a file under strEntryFolder when it exists and was written at or after the start time.
    /// </summary>
    /// <returns>1 when added, else 0</returns>
    protected int AddFile(String strFile, String strEntryFolder)
    {
      if (!File.Exists(strFile) || File.GetLastWriteTime(strFile) < m_timeStart)
      {
        return 0;
      }
      ZipEntry entry = m_zip.AddFile(strFile, strEntryFolder);
      Console.WriteLine("Added {0} as {1}", strFile, entry.FileName);
      if (m_delProgress != null)
      {
        m_delProgress.BeginInvoke(strFile, entry.FileName, null, null);
      }
      return 1;
    }

    /// <summary>
    /// Add the files of strFolder matching strPattern, and with bRecursive those of its subfolders.
    /// </summary>
    /// <returns>Number of added files</returns>
    protected int AddFiles(String strFolder, String strPattern, String strEntryFolder, bool bRecursive)
    {
      int nAdded = 0;
      strFolder = strFolder.TrimEnd(Path.DirectorySeparatorChar);
      if (Directory.Exists(strFolder))
      {
        foreach (String strFile in Directory.GetFiles(strFolder, strPattern, bRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
        {
          String strSubFolder = Path.GetDirectoryName(strFile).Substring(strFolder.Length).TrimStart(Path.DirectorySeparatorChar);
          nAdded += AddFile(strFile, Path.Combine(strEntryFolder, strSubFolder));
        }
      }
      return nAdded;
    }

    /// <summary>
    /// Path of a file named strName in the item's temporary folder.
    /// </summary>
    protected String TempFile(String strName)
    {
      if (m_strTempFolder == null)
      {
        m_strTempFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(m_strTempFolder);
      }
      return Path.Combine(m_strTempFolder, strName);
    }

    /// <summary>
    /// Write a non-empty text to a temporary file named strName and add it under strEntryFolder.
    /// </summary>
    /// <returns>1 when added, else 0</returns>
    protected int AddText(String strText, String strEntryFolder, String strName)
    {
      if (String.IsNullOrEmpty(strText))
      {
        return 0;
      }
      String strFile = TempFile(strName);
      File.WriteAllText(strFile, strText);
      return AddFile(strFile, strEntryFolder);
    }

    /// <summary>
    /// Run a program found on PATH and return its output.
    /// </summary>
    /// <returns>Standard output, or null when the program cannot be started</returns>
    protected static String RunProgram(String strProgram, String strArgs)
    {
      try
      {
        ProcessStartInfo info = new ProcessStartInfo(strProgram, strArgs);
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.RedirectStandardOutput = true;
        using (Process process = Process.Start(info))
        {
          String strOutput = process.StandardOutput.ReadToEnd();
          process.WaitForExit();
          return strOutput;
        }
      }
      catch (Exception e)
      {
        Console.WriteLine(e.Message);
        Console.WriteLine(e.StackTrace);
        return null;
      }
    }

    /// <summary>
    /// Export registry keys with their subkeys in regedit's text form.
    /// </summary>
    /// <returns>The text, or "" when no key exists</returns>
    protected static String ExportKeys(RegistryKey root, params String[] strKeys)
    {
      StringBuilder sb = new StringBuilder();
      foreach (String strKey in strKeys)
      {
        using (RegistryKey key = root.OpenSubKey(strKey))
        {
          if (key != null)
          {
            ExportKey(key, sb);
          }
        }
      }
      return (sb.Length == 0) ? "" : "Windows Registry Editor Version 5.00\r\n\r\n" + sb.ToString();
    }

    static void ExportKey(RegistryKey key, StringBuilder sb)
    {
      sb.AppendFormat("[{0}]\r\n", key.Name);
      foreach (String strName in key.GetValueNames())
      {
        object objValue = key.GetValue(strName);
        String strValue;
        if (key.GetValueKind(strName) == RegistryValueKind.DWord)
        {
          strValue = String.Format("dword:{0:x8}", objValue);
        }
        else if (objValue is byte[])
        {
          strValue = "hex:" + BitConverter.ToString((byte[])objValue).Replace('-', ',').ToLower();
        }
        else
        {
          String strText = (objValue is String[]) ? String.Join(",", (String[])objValue) : objValue.ToString();
          strValue = "\"" + strText.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
        sb.AppendFormat("{0}={1}\r\n", (strName.Length == 0) ? "@" : "\"" + strName + "\"", strValue);
      }
      sb.Append("\r\n");
      foreach (String strSubKey in key.GetSubKeyNames())
      {
        using (RegistryKey subKey = key.OpenSubKey(strSubKey))
        {
          ExportKey(subKey, sb);
        }
      }
    }
  }
}
