namespace Microsoft.Performance.Analyzer
{
    /// <summary>
    ///     The program's messages.
    /// </summary>
    internal static class ProgramRes
    {
        /// <summary>
        /// User-facing text with no format placeholders, so it is written as is.
        /// </summary>
        internal static string Win7IsRequired => "wpaexporter requires Windows 7 or later.";
    }
}
