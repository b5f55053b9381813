using Microsoft.Performance.Core4.Interop.PerfCore4;
using Microsoft.Performance.Core4.Interop.PerfCore4.ManagedAddIns;
using Microsoft.Performance.Core4.Interop.PerfCore4.Processes;
using Microsoft.Performance.SDK;
using Microsoft.Performance.SDK.Extensibility;
using Microsoft.Performance.SDK.Extensibility.DataCooking;
using Microsoft.Performance.SDK.Processing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using XPerfCore.Extensibility;
using XPerfCustomDataSource.Utility;

namespace XPerfSharedExtensions.SessionInfo
{
    /// <summary>
    /// Provides data cooking capabilities for ETW session information.
    /// </summary>
    public class SessionInfoDataCooker
        : PerfCoreSourceDataCooker, ISessionInfoData
    {
        /// <summary>
        /// Set in OnSessionConnect. Start and stop handling query it, so it must be set before
        /// events arrive.
        /// </summary>
        private IProcessInfoSource ProcessInfoSource;

        /// <summary>
        /// A string which uniquely identifies this cooker from all other cookers.
        /// </summary>
        public const string CookerId = "ETWSessionInfo";

        /// <summary>
        /// OnEvent handles only events of this task. Events of other tasks return 0 untouched.
        /// </summary>
        private const ushort EtwSessionTaskId = 2;
        private const ushort EtwSessionStartEventId = 10;
        private const ushort EtwSessionStopEventId = 11;
        private const ushort EtwSessionInfoEventId = 20;

        /// <summary>
        /// One open record per session GUID, kept from its start event until its stop event. Info
        /// events replace it, and whatever is still here at the end becomes a row with an open end.
        /// </summary>
        private readonly Dictionary<Guid, SessionInfoData> sessionsInProgress;

        /// <summary>
        /// Cooked session info data.
        /// </summary>
        [DataOutput]
        public ProcessedEventData<SessionInfoData> SessionInfo { get; } =
            new ProcessedEventData<SessionInfoData>();

        /// <summary>
        /// Provides the PerfCore class identifier used to construct 
        /// an instance of the implementing class.
        /// </summary>
        protected override Guid PerfCoreClassId { get; } = 
            new Guid("{24CA857A-5E4E-400A-9017-BCC1339A9FE4}");

        /// <summary>
        /// Gets the required PerfCore service identifiers used to perform data 
        /// cooking for the data source the data cooker supports.
        /// </summary>
        protected override IReadOnlyCollection<Guid> RequiredPerfCoreServices { get; } =
            new[]
            {
                    new Guid("8a92c3c5-ddf2-4adb-b4de-d44475cbe0ee"),         // IProcessInfoSource
            };

        /// <summary>
        /// Constructs a new instance of the <see cref="SessionInfoDataCooker" /> class.
        /// </summary>
        public SessionInfoDataCooker()
            : base(XPerfPath.DataCookerId)
        {
            DataKeys = new ReadOnlyHashSet<Guid>(
                new HashSet<Guid>(EnumerableExtensions.AsEnumerableSingleton(new Guid("b675ec37-bdb6-4648-bc92-f3fdc74d3ca2"))));

            // Initialize collections and data holders.
            sessionsInProgress = new Dictionary<Guid, SessionInfoData>();
        }

        /// <summary>
        /// A description of the PerfCore data cooker.
        /// </summary>
        protected override string PerfCoreClassDescription => "ETW session information.";

        /// <summary>
        /// Gets a long form description of the data cooker.
        /// </summary>
        public override string Description => "ETW session information.";

        /// <summary>
        /// Gets the data keys provided by the data cooker.
        /// </summary>
        public override ReadOnlyHashSet<Guid> DataKeys { get; }

        /// <inheritdoc />
        protected override int OnEvent(ref Guid providerId, IntPtr cursor, ref EventRecord eventRecord)
        {
            // UserData points at a payload of UserDataLength bytes, which
            // GetSessionInfoDataFromEvent bounds-checks.
            var bufferSize = eventRecord.UserDataLength;
            var buffer = eventRecord.UserData;

            if (eventRecord.EventHeader.EventDescriptor.Task == EtwSessionTaskId)
            {
                // Only a result that ErrorHandler.Failed reports is passed on. Any other result
                // from the handlers is dropped and the event returns 0.
                switch (eventRecord.EventHeader.EventDescriptor.Id)
                {
                    case EtwSessionStartEventId:
                        var hrStart = ProcessStartEventData(cursor, bufferSize, buffer, eventRecord.EventHeader.ThreadId);
                        if (ErrorHandler.Failed(hrStart))
                        {
                            return hrStart;
                        }

                        break;
                    case EtwSessionStopEventId:
                        var hrStop = ProcessStopEventData(cursor, bufferSize, buffer, eventRecord.EventHeader.ThreadId);
                        if (ErrorHandler.Failed(hrStop))
                        {
                            return hrStop;
                        }

                        break;
                    case EtwSessionInfoEventId:
                        var hrInfo = ProcessSessionInfoEventData(bufferSize, buffer, eventRecord.EventHeader.ThreadId);
                        if (ErrorHandler.Failed(hrInfo))
                        {
                            return hrInfo;
                        }

                        break;
                    default:
                        // Events of the session task with other IDs are reported as unhandled.
                        return XperfErrors.XPERF_EVSINK_S_UNHANDLED_EVENT;
                }
            }

            return 0;
        }

        #region OnEvent related methods

        /// <summary>
        /// Payload layout: session GUID, logger mode (uint), session name and log file name (both
        /// null-terminated UTF-16), then six uint buffer statistics. Stop and info events add four
        /// more uints. On any size mismatch DataFilled stays false and the caller drops the record.
        /// </summary>
        private unsafe SessionInfoData GetSessionInfoDataFromEvent(uint bufferSize, IntPtr buffer, ushort eventId, uint threadId)
        {
            var retVal = new SessionInfoData();
            var offset = 0;

            switch (eventId)
            {
                case EtwSessionStartEventId:
                    // offset starts as the fixed size without the strings. For a start event that
                    // is 16 + 4 + 6×4 = 44, that is sizeof(Guid) + 28. Stop and info events add
                    // 4×4, giving 60.
                    offset = sizeof(Guid) + 28;
                    retVal.StartThread = threadId;
                    break;
                case EtwSessionStopEventId:
                    retVal.StopThread = threadId;
                    offset = sizeof(Guid) + 44;
                    break;
                case EtwSessionInfoEventId:
                    offset = sizeof(Guid) + 44;
                    break;
                default:
                    return retVal;
            }

            // The buffer must be larger than the fixed part, leaving room for the strings.
            if (bufferSize <= offset)
            {
                return retVal;
            }

            // cursor for buffer & current position
            var cBuffer = 0;
            var pBuffer = (byte*)buffer;

            // session GUID - copy event data
            var sessionGuid = *(Guid*)pBuffer;
            cBuffer += sizeof(Guid);
            retVal.SessionGuid = sessionGuid;

            // logger mode - copy event data
            var loggerMode = *(uint*)(pBuffer + cBuffer);
            cBuffer += sizeof(uint);
            retVal.LoggerMode = loggerMode;

            // session name - copy event data
            var sessionName = ReadNullTerminatedString(pBuffer + cBuffer, (long)bufferSize - cBuffer);
            // Null means no terminator was found before the end of the buffer.
            if (sessionName == null)
            {
                return retVal;
            }
            // The byte count includes the terminator: "Log" takes (3 + 1) × 2 = 8 bytes.
            var sessionNameLength = (sessionName.Length + 1) * sizeof(char);
            cBuffer += sessionNameLength;
            offset += sessionNameLength;

            // check for event data corruption - copied past the end of the buffer
            if (bufferSize <= offset)
            {
                return retVal;
            }
            retVal.SessionName = sessionName;

            // log file name - copy event data
            var logFileName = ReadNullTerminatedString(pBuffer + cBuffer, (long)bufferSize - cBuffer);
            if (logFileName == null)
            {
                return retVal;
            }
            var logFileNameLength = (logFileName.Length + 1) * sizeof(char);
            cBuffer += logFileNameLength;
            offset += logFileNameLength;

            // The payload must be exactly the fixed part plus both strings. This also keeps the
            // reads below inside the buffer.
            if (bufferSize != offset)
            {
                return retVal;
            }
            retVal.LogFileName = logFileName;

            // buffer statistics
            var minimumBuffers = *(uint*)(pBuffer + cBuffer);
            cBuffer += sizeof(uint);
            retVal.MinimumBuffers = minimumBuffers;

            var maximumBuffers = *(uint*)(pBuffer + cBuffer);
            cBuffer += sizeof(uint);
            retVal.MaximumBuffers = maximumBuffers;

            var bufferSizeInKilobytes = *(uint*)(pBuffer + cBuffer);
            cBuffer += sizeof(uint);
            retVal.BufferSize = new Bytes(bufferSizeInKilobytes * 1024ul);

            var peakBufferCount = *(uint*)(pBuffer + cBuffer);
            cBuffer += sizeof(uint);
            retVal.PeakBufferCount = peakBufferCount;

            var currentBufferCount = *(uint*)(pBuffer + cBuffer);
            cBuffer += sizeof(uint);
            retVal.CurrentBuffersCount = currentBufferCount;

            var flushThreshold = *(uint*)(pBuffer + cBuffer);
            cBuffer += sizeof(uint);
            retVal.FlushThreshold = flushThreshold;

            // A start event ends after the six statistics. For stop and info events 16 bytes
            // remain here.
            if (cBuffer == bufferSize && eventId == EtwSessionStartEventId)
            {
                retVal.DataFilled = true;
                return retVal;
            }

            var eventsLost = *(uint*)(pBuffer + cBuffer);
            cBuffer += sizeof(uint);
            retVal.EventsLost = eventsLost;

            var buffersLost = *(uint*)(pBuffer + cBuffer);
            cBuffer += sizeof(uint);
            retVal.BuffersLost = buffersLost;

            var realTimeBufferLost = *(uint*)(pBuffer + cBuffer);
            cBuffer += sizeof(uint);
            retVal.RealTimeBufferLost = realTimeBufferLost;

            // The last field, so the cursor is not advanced.
            var loggerId = *(uint*)(pBuffer + cBuffer);
            retVal.LoggerId = loggerId;

            retVal.DataFilled = true;

            return retVal;
        }

        /// <summary>
        /// Reads UTF-16 units only within maxBytes, and an odd trailing byte is ignored (7 bytes
        /// allow 3 chars). Returns null when there is no terminator, and an empty string when the
        /// first unit is one.
        /// </summary>
        private static unsafe string ReadNullTerminatedString(byte* start, long maxBytes)
        {
            var maxChars = maxBytes / sizeof(char);
            var chars = (char*)start;
            for (long i = 0; i < maxChars; i++)
            {
                if (chars[i] == '\0')
                {
                    return new string(chars, 0, (int)i);
                }
            }

            return null;
        }

        /// <summary>
        /// A rejected payload leaves the open sessions unchanged. A second start for the same GUID
        /// replaces the open record without emitting a row.
        /// </summary>
        private int ProcessStartEventData(IntPtr cursor, uint bufferSize, IntPtr buffer, uint threadId)
        {
            // Create and populate a new session info data
            var sessionInfoData = GetSessionInfoDataFromEvent(bufferSize, buffer, EtwSessionStartEventId, threadId);

            if (!sessionInfoData.DataFilled)
            {
                return XperfErrors.XPERF_EVSINK_S_INVALID_DATA;
            }

            // Grab some context data for events
            sessionInfoData.StartTime = cursor.GetCurrentTimeStamp();

            // Lookup the process of the CPU which triggered the first event - this may differ from the logger process
            var threadData = ProcessInfoSource.QueryThreadExact(sessionInfoData.StartTime, threadId);

            // A default pointer stands for a thread not known at that time.
            sessionInfoData.StartProcessDataCPtr = !threadData.HasValue ? new ProcessDataCPtr() : threadData.Process;

            // Add to list to track open sessions
            sessionsInProgress[sessionInfoData.SessionGuid] = sessionInfoData;

            return 0;
        }

        /// <summary>
        /// The row carries the stop event's names and statistics. Only the start time, thread and
        /// process come from the open record. After removal, a later info event for the same GUID
        /// opens a new record starting at zero.
        /// </summary>
        private int ProcessStopEventData(IntPtr cursor, uint bufferSize, IntPtr buffer, uint threadId)
        {
            // Create and populate a new session info data
            var sessionInfoData = GetSessionInfoDataFromEvent(bufferSize, buffer, EtwSessionStopEventId, threadId);

            if (!sessionInfoData.DataFilled)
            {
                return XperfErrors.XPERF_EVSINK_S_INVALID_DATA;
            }

            // Grab some context data for events
            sessionInfoData.EndTime = cursor.GetCurrentTimeStamp();

            // Retrieves the event for an open session
            if (sessionsInProgress.TryGetValue(sessionInfoData.SessionGuid, out var openSession))
            {
                sessionInfoData.StartTime = openSession.StartTime;
                sessionInfoData.StartThread = openSession.StartThread;
                sessionInfoData.StartProcessDataCPtr = openSession.StartProcessDataCPtr;
                sessionsInProgress.Remove(sessionInfoData.SessionGuid);
            }
            else
            {
                // the start time was not sensed
                sessionInfoData.StartTime = Timestamp.Zero;
            }

            // Lookup the process of the CPU which triggered the stop event
            var threadData = ProcessInfoSource.QueryThreadExact(sessionInfoData.EndTime, threadId);
            sessionInfoData.StopProcessDataCPtr = !threadData.HasValue ? new ProcessDataCPtr() : threadData.Process;

            // Adds the property data to the DataElements
            ProcessDataElement(sessionInfoData);

            return 0;
        }

        /// <summary>
        /// Refreshes the open record with the info event's statistics while keeping its start
        /// details. No row is added here. A session never opened is tracked from time zero.
        /// </summary>
        private int ProcessSessionInfoEventData(uint bufferSize, IntPtr buffer, uint threadId)
        {
            // Create and populate a new session info data
            var sessionInfoData = GetSessionInfoDataFromEvent(bufferSize, buffer, EtwSessionInfoEventId, threadId);

            if (!sessionInfoData.DataFilled)
            {
                return XperfErrors.XPERF_EVSINK_S_INVALID_DATA;
            }

            // Retrieves the event for an open session
            if (sessionsInProgress.TryGetValue(sessionInfoData.SessionGuid, out var openSession))
            {
                sessionInfoData.StartTime = openSession.StartTime;
                sessionInfoData.StartThread = openSession.StartThread;
                sessionInfoData.StartProcessDataCPtr = openSession.StartProcessDataCPtr;
            }
            else
            {
                // the start time was not sensed
                sessionInfoData.StartTime = Timestamp.Zero;
            }

            // Add to list to track open sessions
            sessionsInProgress[sessionInfoData.SessionGuid] = sessionInfoData;

            return 0;
        }
        #endregion OnEvent related methods

        /// <inheritdoc/>
        protected override int OnSessionConnect(ISession session)
        {
            ProcessInfoSource = session.QueryService<IProcessInfoSource>(QueryServiceFlags.None);
            return 0;
        }

        /// <summary>
        /// Adds a row to the data element based on input from the session info parser.
        /// </summary>
        protected void ProcessDataElement(SessionInfoData sessionInfoData)
        {
            SessionInfo.AddEvent(sessionInfoData);
        }

        /// <inheritdoc/>
        /// <remarks>Sessions still open are added and the processed data is finalized.</remarks>
        protected override int OnDataComplete()
        {
            // No matching stop event, make sure the events are tracked with a max timeline value.
            foreach (var kvp in sessionsInProgress)
            {
                // kvp.Value is a copy of the struct, so setting EndTime leaves the dictionary
                // alone. Writing it back during the foreach would throw.
                var sessionInfoData = kvp.Value;

                // MaxValue marks a session that never stopped. The table shows the trace's end
                // time instead.
                sessionInfoData.EndTime = Timestamp.MaxValue;
                ProcessDataElement(sessionInfoData);
            }

            // Runs after every row has been added, including the open sessions above.
            SessionInfo.FinalizeData();

            return 0;
        }

        /// <summary>
        /// Gets the path identifying this data cooker.
        /// </summary>
        public static DataCookerPath XPerfPath { get; } =
            DataCookerPath.ForSource("Microsoft.XPerf", CookerId);
    }
}
