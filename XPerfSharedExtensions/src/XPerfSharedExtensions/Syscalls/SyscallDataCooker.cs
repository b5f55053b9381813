/*
 * Collects syscall records from the base cooker into Syscalls and finalizes that collection once
 * the trace ends, registered as cooker "Syscalls" on the "Microsoft.XPerf" source.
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
    public class SyscallDataCooker : BaseSyscallDataCooker, ISyscallData
    {
        public const string CookerId = "Syscalls";
        public static DataCookerPath XPerfPath { get; } = DataCookerPath.ForSource("Microsoft.XPerf", CookerId);

        [DataOutput]
        public ProcessedEventData<SyscallData> Syscalls { get; } = new ProcessedEventData<SyscallData>();

        protected override Guid PerfCoreClassId { get; } = new Guid("{53870A5C-74F9-4501-96C1-CB8F99F8B38D}");
        protected override string PerfCoreClassDescription => "Syscall information.";

        public SyscallDataCooker()
            : base(XPerfPath)
        {
        }

        protected override int OnDataCompleteCore()
        {
            // The base cooker calls this only after it has emitted the unfinished syscalls, so
            // those records are already in the collection when it is finalized.
            this.Syscalls.FinalizeData();
            return 0;
        }

        protected override void ProcessDataElement(SyscallData syscallData)
        {
            // Each record is added as it is produced; the collection holds every record only after
            // FinalizeData runs at the end of the trace.
            this.Syscalls.AddEvent(syscallData);
        }
    }
}
