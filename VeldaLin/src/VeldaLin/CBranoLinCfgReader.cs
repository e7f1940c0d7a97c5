using System;
using System.Configuration;

namespace VeldaLin
{
  /// <summary>
  /// Reads lists from the application's configuration file (appSettings).
  /// </summary>
  internal class CBranoLinCfgReader
  {
    /// <summary>
    /// Returns the ';'-separated list stored under the given key.
    /// </summary>
    /// <param name="name">appSettings key</param>
    /// <returns>List items</returns>
    public String[] GetList(String name)
    {
      String strList = ConfigurationManager.AppSettings[name];
      if (strList == null)
      {
        throw new ConfigurationErrorsException("No list " + name + " in the configuration file");
      }
      return strList.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
    }
  }
}
