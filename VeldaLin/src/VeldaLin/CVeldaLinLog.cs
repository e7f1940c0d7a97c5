using System;
using System.IO;

namespace VeldaLin
{
  /// <summary>
  /// Log of one collection: all Console output goes to LogPath until Close.
  /// </summary>
  internal class CVeldaLinLog
  {
    TextWriter m_consoleOut = null;
    StreamWriter m_logWriter = null;

    /// <summary>
    /// The engine log file.
    /// </summary>
    public static String LogPath { get { return Path.Combine(Path.GetTempPath(), "VeldaLin.log"); } }

    /// <summary>
    /// Redirect Console output to the log file.
    /// </summary>
    public CVeldaLinLog()
    {
      try
      {
        m_logWriter = new StreamWriter(LogPath, false);
        m_logWriter.AutoFlush = true;
        m_consoleOut = Console.Out;
        Console.SetOut(m_logWriter);
      }
      catch (Exception e)
      {
        Console.WriteLine(e.Message);
        Console.WriteLine(e.StackTrace);
      }
    }

    /// <summary>
    /// Put Console output back and close the log file.
    /// </summary>
    public void Close()
    {
      if (m_consoleOut != null)
      {
        Console.SetOut(m_consoleOut);
        m_consoleOut = null;
      }
      if (m_logWriter != null)
      {
        m_logWriter.Close();
        m_logWriter = null;
      }
    }
  }
}
