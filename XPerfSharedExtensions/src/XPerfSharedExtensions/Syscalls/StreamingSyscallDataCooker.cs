/*
 * Publishes syscall records as a stream, adding each SyscallData that the base cooker produces to
 * SyscallStream at once instead of collecting and finalizing it. It is registered as cooker
 * "StreamingSyscalls" on the "Microsoft.XPerf" source.
 */
using System;
using XPerfCore.Extensibility;
using Microsoft.Performance.Core4.Interop.PerfCore4.ManagedAddIns;
using Microsoft.Performance.SDK.Extensibility;
using Microsoft.Performance.SDK.Extensibility.DataCooking;
using Microsoft.Performance.SDK.Extensibility.DataCooking.SourceDataCooking;
using Microsoft.Performance.SDK.Processing;

namespace XPerfSharedExtensions.Syscalls
{
    public class StreamingSyscallDataCooker : BaseSyscallDataCooker
    {
        public const string CookerId = "StreamingSyscalls";
        public static DataCookerPath XPerfPath { get; } = DataCookerPath.ForSource("Microsoft.XPerf", CookerId);

        [DataOutput]
        public StreamingData<SyscallData> SyscallStream { get; } = new StreamingData<SyscallData>();

        protected override Guid PerfCoreClassId { get; } = new Guid("{85AA9DCC-D2E5-4EEB-9A50-E867A25AE512}");
        protected override EventSinkType SinkType => EventSinkType.kXperfDataSinkAnalysis;
        protected override string PerfCoreClassDescription => "Streaming syscall information.";

        public override DataProductionStrategy DataProductionStrategy => DataProductionStrategy.UseRawProducer;

        public StreamingSyscallDataCooker()
            : base(XPerfPath)
        {
        }

        protected override void ProcessDataElement(SyscallData syscallData)
        {
            // Elements arrive in emit order: completed syscalls at their exit events, then all
            // unfinished ones at data completion, so consumers should not assume they are ordered
            // by start time.
            this.SyscallStream.AddElement(syscallData);
        }
    }
}
