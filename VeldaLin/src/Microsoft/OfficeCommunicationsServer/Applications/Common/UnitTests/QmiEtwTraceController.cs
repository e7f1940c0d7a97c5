namespace Microsoft.OfficeCommunicationsServer.Applications.Common.UnitTests
{
    /// <summary>
    /// Contains the ETW event flags.
    /// </summary>
    [System.Flags]
    enum EventTraceFlags : ushort
    {
        /// <summary>
        /// Kernel time containing processor usage per event is saved.
        /// </summary>
        /// <seealso cref="http://msdn.microsoft.com/en-us/library/aa364146(VS.85).aspx"/>
        ProcessorTimeValid = 0x0001,

        /// <summary>
        /// Save only base MOF event data for the event, not the extra item data.
        /// </summary>
        /// <seealso cref="http://msdn.microsoft.com/en-us/library/aa364146(VS.85).aspx"/>
        NoTimes = 0x0002,
    }

    /// <summary>
    /// Types for ETW trace events.
    /// </summary>
    enum EventTraceType : byte
    {
        /// <summary>
        /// Generic event with no semantic meaning.
        /// </summary>
        /// <seealso cref="http://msdn.microsoft.com/en-us/library/aa364146(VS.85).aspx"/>
        Info = 0x00,

        /// <summary>
        /// Beginning event of an activity.
        /// </summary>
        /// <seealso cref="http://msdn.microsoft.com/en-us/library/aa364146(VS.85).aspx"/>
        Start = 0x01,

        /// <summary>
        /// Ending event of an activity.
        /// </summary>
        /// <seealso cref="http://msdn.microsoft.com/en-us/library/aa364146(VS.85).aspx"/>
        End = 0x02,

        /// <summary>
        /// Event requesting that manifest information be logged.
        /// </summary>
        /// <seealso cref="http://msdn.microsoft.com/en-us/library/aa364146(VS.85).aspx"/>
        CollectionStart = 0x03,

        /// <summary>
        /// Event indicating manifest logging is finished.
        /// </summary>
        /// <seealso cref="http://msdn.microsoft.com/en-us/library/aa364146(VS.85).aspx"/>
        CollectionEnd = 0x04,

        /// <summary>
        /// Event containing extended manifest global, such as logger config, device names, etc.
        /// </summary>
        /// <seealso cref="http://msdn.microsoft.com/en-us/library/aa364146(VS.85).aspx"/>
        Extension = 0x05,

        /// <summary>
        /// Event denoting the receipt of a response to a request made (usually still in progress) on another thread.
        /// </summary>
        /// <seealso cref="http://msdn.microsoft.com/en-us/library/aa364146(VS.85).aspx"/>
        Reply = 0x06,

        /// <summary>
        /// Event indicating a work item was fetched from a queue for processing.
        /// </summary>
        /// <seealso cref="http://msdn.microsoft.com/en-us/library/aa364146(VS.85).aspx"/>
        Dequeue = 0x07,

        /// <summary>
        /// Event indicating the completion point of a long, possibly multi-thread, activity.
        /// </summary>
        /// <seealso cref="http://msdn.microsoft.com/en-us/library/aa364146(VS.85).aspx"/>
        Checkpoint = 0x08,
    }
}

namespace Microsoft.OfficeCommunicationsServer.Applications.Common.UnitTests
{
    /// <summary>
    /// ETW trace controller of the QMI (Gobi) driver.
    /// </summary>
    public class QmiEtwTraceController : EtwTraceController
    {
        /// <summary>
        /// Create the controller of the "Gobi Driver" session.
        /// </summary>
        /// <param name="logPath">Folder of the trace file</param>
        public QmiEtwTraceController(string logPath)
            : base("Gobi Driver", "5F02C6A4-4B1D-4C43-9E6B-2A7D3E61C0B8", logPath)
        {
        }
    }
}
