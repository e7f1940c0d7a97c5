// Stand-in for the ETW trace controller of Microsoft's sample namespace, which can't be had here.
// Written from CVeldaLin's calls alone: one ETW session a controller, logging one provider to
// LOGPATH\NAME.etl, through advapi32's StartTrace, EnableTrace and ControlTrace. Where advapi32 is
// missing (Mono on Linux) each call throws DllNotFoundException, which CVeldaLin catches and logs.
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.OfficeCommunicationsServer.Applications.Common.UnitTests
{
  /// <summary>
  /// Controls one ETW session logging one provider to a file.
  /// </summary>
  public class EtwTraceController
  {
    const int PropertiesSize = 120;
    const int NameChars = 1024;
    const int WNodeFlagTracedGuid = 0x00020000;
    const int EventTraceFileModeSequential = 0x1;
    const uint EventTraceControlStop = 1;

    String m_strName;
    Guid m_providerGuid;
    String m_strLogFile;
    ulong m_traceHandle = 0;
    bool m_bStarted = false;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "StartTraceW")]
    static extern int StartTrace(out ulong traceHandle, String instanceName, IntPtr properties);

    [DllImport("advapi32.dll")]
    static extern int EnableTrace(uint enable, uint enableFlag, uint enableLevel, ref Guid controlGuid, ulong traceHandle);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "ControlTraceW")]
    static extern int ControlTrace(ulong traceHandle, String instanceName, IntPtr properties, uint controlCode);

    /// <summary>
    /// Create a controller of the session strName for the provider strProviderGuid.
    /// </summary>
    /// <param name="strName">Session name, also the trace file's name</param>
    /// <param name="strProviderGuid">Provider GUID</param>
    /// <param name="strLogPath">Folder of the trace file</param>
    public EtwTraceController(String strName, String strProviderGuid, String strLogPath)
    {
      m_strName = strName;
      m_providerGuid = new Guid(strProviderGuid);
      m_strLogFile = Path.Combine(strLogPath, strName + ".etl");
    }

    /// <summary>
    /// Start the session.
    /// </summary>
    public void StartTrace()
    {
      IntPtr properties = NewProperties();
      try
      {
        Check(StartTrace(out m_traceHandle, m_strName, properties));
        m_bStarted = true;
      }
      finally
      {
        Marshal.FreeHGlobal(properties);
      }
    }

    /// <summary>
    /// Turn the provider on or off in the session.
    /// </summary>
    public void EnableTrace(bool bEnable)
    {
      Check(EnableTrace(bEnable ? 1u : 0u, 0, 5, ref m_providerGuid, m_traceHandle));
    }

    /// <summary>
    /// Stop the session.
    /// </summary>
    public void StopTrace()
    {
      IntPtr properties = NewProperties();
      try
      {
        Check(ControlTrace(0, m_strName, properties, EventTraceControlStop));
        m_bStarted = false;
      }
      finally
      {
        Marshal.FreeHGlobal(properties);
      }
    }

    /// <summary>
    /// Stop the session when this controller started it.
    /// </summary>
    public void Cleanup()
    {
      if (!m_bStarted)
      {
        return;
      }
      try
      {
        EnableTrace(false);
        StopTrace();
      }
      catch (Exception e)
      {
        Console.WriteLine(e.Message);
        Console.WriteLine(e.StackTrace);
      }
    }

    /// <summary>
    /// EVENT_TRACE_PROPERTIES followed by the session name and the log file name.
    /// </summary>
    IntPtr NewProperties()
    {
      int iSize = PropertiesSize + 2 * NameChars * 2;
      IntPtr properties = Marshal.AllocHGlobal(iSize);
      Marshal.Copy(new byte[iSize], 0, properties, iSize);
      Marshal.WriteInt32(properties, 0, iSize);
      Marshal.WriteInt32(properties, 40, 1);
      Marshal.WriteInt32(properties, 44, WNodeFlagTracedGuid);
      Marshal.WriteInt32(properties, 64, EventTraceFileModeSequential);
      Marshal.WriteInt32(properties, 112, PropertiesSize + NameChars * 2);
      Marshal.WriteInt32(properties, 116, PropertiesSize);
      char[] logFile = m_strLogFile.ToCharArray();
      Marshal.Copy(logFile, 0, IntPtr.Add(properties, PropertiesSize + NameChars * 2), Math.Min(logFile.Length, NameChars - 1));
      return properties;
    }

    static void Check(int iError)
    {
      if (iError != 0)
      {
        throw new Win32Exception(iError);
      }
    }
  }
}
