using System;

namespace VeldaLin
{
  /// <summary>
  /// Callbacks of a collection engine client, matching CallbackProgress and CallbackComplete.
  /// </summary>
  public interface ICallback
  {
    /// <summary>
    /// Called for each file added to the package.
    /// </summary>
    /// <param name="strSrc">source file</param>
    /// <param name="strDest">targeted file</param>
    void OnProgress(String strSrc, String strDest);
    /// <summary>
    /// Called at the end of a collection or of log cleaning.
    /// </summary>
    /// <param name="strPackagePath">Collected file</param>
    /// <param name="uiCollected">Collected objects</param>
    void OnCompletion(String strPackagePath, UInt32 uiCollected);
  }
}
