namespace VeldaLin
{
  /// <summary>
  /// Expose methods and properties offered by diag packages collection utility.
  /// </summary>
  public interface IVeldaLin
  {
    /// <summary>
    /// Specify the objects to collect.
    /// </summary>
    /// <param name="uiFilter">ORed collection object(s)</param>
    void SetObjectsToCollect(uint uiFilter);
    /// <summary>
    /// Retrieve objects to collect.
    /// </summary>
    /// <returns>Objects to collect</returns>
    uint GetObjectsToCollect();    
    /// <summary>
    /// Set collection start time.
    /// </summary>
    /// <param name="time">Preferred start time for collection</param>
    void SetStartTime(System.DateTime time);
    /// <summary>
    /// Retrieve start time for collection.
    /// </summary>
    /// <returns>Collection start time</returns>
    System.DateTime GetStartTime();
    /// <summary>
    /// Set password for package file protection.
    /// </summary>
    /// <param name="strPassword">Password</param>
    /// <returns>true if OK</returns>
    bool SetPassword(string strPassword);
    /// <summary>
    /// Package all files specified in collection objects into a zip file.
    /// </summary>
    /// <param name="sPackagePathName">Package destination file</param>
    /// <returns>true if OK</returns>
    bool Collect(string sPackagePathName);
    /// <summary>
    /// Cancel current zip package ceation.
    /// </summary>
    /// <returns>true if OK</returns>
    bool CancelCollection();
    /// <summary>
    /// Register callback to called on collection progress.
    /// </summary>
    /// <param name="delProgress">Delegate called on collection progress</param>
    void RegisterDelegateProgressCallback(CallbackProgress delProgress);
    /// <summary>
    /// Register callback to called on collection end.
    /// </summary>
    /// <param name="delCompletion">Delegate called on collection progress</param>
    void RegisterDelegateCompletionCallback(CallbackComplete delCompletion);
    /// <summary>
    /// Cleanup method to be called before engine delete.
    /// </summary>
    void Cleanup();

    /// <summary>
    /// Reset TBD log file settings
    /// </summary>
    void KeepLoggingChange();

    /// <summary>
    /// Clean log files used by BranoLinity
    /// </summary>
    void CleanLogFiles();
  }
}
