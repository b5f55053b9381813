/*
 * Defines the error categories and an EventSource that reports each error twice: once as event 1,
 * carrying the category as an integer along with the message, and once as a line on standard
 * error.
 */
using System;
using System.Diagnostics.Tracing;

namespace Microsoft.Performance.Events
{
    public enum ErrorType
    {
        Fatal,
        IllegalState,
        UserError,
        CommandLineError,
        BadProfile,
        FileSystemFailure,
    }

    /// <summary>
    ///     The program's error events: an event for listeners, and for the user a line on standard error.
    /// </summary>
    [EventSource( Name = "Microsoft-Performance-WpaExporter" )]
    public sealed class WpaEvents : EventSource
    {
        public static WpaEvents Log { get; } = new WpaEvents();

        public static void EnsureInitialized()
        {
            // Reading Guid forces the singleton EventSource to be built now instead of at the
            // first error.
            _ = Log.Guid;
        }

        [Event( 1, Level = EventLevel.Error )]
        public void LogError( ErrorType errorType, string message )
        {
            WriteEvent( 1, (int)errorType, message );
        }

        /// <summary>
        /// NonEvent keeps EventSource from treating this public method as a second event.
        /// </summary>
        [NonEvent]
        public void LogErrorAndWriteToConsole( ErrorType errorType, string message )
        {
            LogError( errorType, message );
            Console.Error.WriteLine( $"Error ({errorType}): {message}" );
        }
    }
}
