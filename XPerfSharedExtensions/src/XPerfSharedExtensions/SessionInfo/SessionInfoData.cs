using System;
using Microsoft.Performance.SDK;
using Microsoft.Performance.Core4.Interop.PerfCore4;

namespace XPerfSharedExtensions.SessionInfo
{
    /// <summary>
    /// Represents session information. Used by the <see cref="SessionInfoTable"/>
    /// </summary>
    public struct SessionInfoData
    {
        /// <summary>
        /// 128 bit GUID that identifies the session's logger.
        /// </summary>
        public Guid SessionGuid;

        /// <summary>
        /// Logging mode for the session.
        /// Modes: process-private (PROCESS_MODE_PRIVATE), Circular 
        /// (EVENT_TRACE_FILE_MODE_CIRCULAR), Append 
        /// (EVENT_TRACE_FILE_MODE_APPEND), New file, real-time 
        /// (EVENT_TRACE_REAL_TIME_MODE), Sequential 
        /// (EVENT_TRACE_FILE_MODE_SEQUENTIAL), delay open 
        /// (EVENT_TRACE_DELAY_OPEN_FILE_MODE), preallocate 
        /// (EVENT_TRACE_FILE_MODE_PREALLOCATE), private in-memory 
        /// (EVENT_TRACE_PRIVATE_IN_PROC), event tracing private 
        /// (EVENT_TRACE_INDEPENDENT_SESSION_MODE)
        /// </summary>
        public uint LoggerMode;

        /// <summary>
        /// A null-terminated string with the name that identifies 
        /// the <see cref="SessionInfoData"/>.
        /// </summary>
        public string SessionName;

        /// <summary>
        /// A null-terminated string that contains the path and 
        /// name of the log file.
        /// </summary>
        public string LogFileName;

        /// <summary>
        /// The minimum number of buffers. It is the first of six buffer statistics, MinimumBuffers
        /// to FlushThreshold, that every session event carries. EventsLost through LoggerId come
        /// only from stop and info events, so on a record built from a start event they stay 0.
        /// BufferSize is filled as a byte count: the kilobyte count in the payload times 1024, so
        /// 64 becomes 65,536. A record is kept only when DataFilled is set, so its SessionName and
        /// LogFileName are always read from the payload.
        /// </summary>
        public uint MinimumBuffers;

        /// <summary>
        /// The maximum number of event tracing buffers that the 
        /// session can allocate.
        /// </summary>
        public uint MaximumBuffers;

        /// <summary>
        /// The buffer size, in kilobytes.
        /// </summary>
        public Bytes BufferSize;

        /// <summary>
        /// The maximum number of buffers the session had allocated at 
        /// any one time.
        /// </summary>
        public uint PeakBufferCount;

        /// <summary>
        /// The current number of allocated buffers.
        /// </summary>
        public uint CurrentBuffersCount;

        /// <summary>
        /// The minimum number of buffers in the buffer pool. Additional buffers
        /// are allocated if the trace session requires more buffers.
        /// </summary>
        public uint FlushThreshold;

        /// <summary>
        /// Total number of events lost during the session.
        /// </summary>
        public uint EventsLost;

        /// <summary>
        /// <para> Windows Vista and later and Windows Server 2003, Windows XP.</para>
        /// For real-time logger sessions, the number of unrecovered buffers for the 
        /// session in flight mode.
        /// </summary>
        public uint BuffersLost;

        /// <summary>
        /// <para> Windows Vista and later and Windows Server 2003, Windows XP.</para>
        /// Total number of buffers not recorded in the log file.
        /// </summary>
        public uint RealTimeBufferLost;

        /// <summary>
        /// Windows Vista and later and Windows Server 2003, Windows XP: For logger
        /// sessions, the thread identifier for the logger thread, 0 otherwise.
        /// </summary>
        public uint LoggerId;

        /// <summary>
        /// ThreadID recorded from the start session event
        /// </summary>
        public uint StartThread;

        /// <summary>
        /// ThreadID recorded from the stop session event
        /// </summary>
        public uint StopThread;

        /// <summary>
        /// Pointer to the ProcessData representing the process 
        /// that the start session event belonged to.
        /// </summary>
        public ProcessDataCPtr StartProcessDataCPtr;

        /// <summary>
        /// Pointer to the ProcessData representing the process 
        /// that the stop session event belonged to.
        /// </summary>
        public ProcessDataCPtr StopProcessDataCPtr;

        /// <summary>
        /// Timestamp of the start session event.
        /// </summary>
        public Timestamp StartTime;

        /// <summary>
        /// Timestamp of the stop session event.
        /// </summary>
        public Timestamp EndTime;

        /// <summary>
        /// Boolean for if this session had an End Session event found or 
        /// etl data ran out first. If it's the latter than set the end time 
        /// to the session max.
        /// </summary>
        public bool DataFilled;
    };
}
