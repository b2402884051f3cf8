using System;

namespace SelnoTo
{
    /// <summary>Progress of an update.</summary>
    public sealed class UpdateProgressInfo
    {
        public string Stage   { get; set; }
        public string Detail  { get; set; }
        /// <summary>
        /// Percent is neither clamped nor computed from BytesDone and BytesTotal, so the code
        /// filling this object must keep them consistent.
        /// </summary>
        public int    Percent { get; set; }
        public long   BytesDone { get; set; }
        public long   BytesTotal { get; set; }
    }

    /// <summary>After a successful update.</summary>
    public sealed class UpdateResult
    {
        public string Version                 { get; set; }
        /// <summary>
        /// Counts files, not bytes.
        /// </summary>
        public int    DownloadedFiles         { get; set; }
        /// <summary>Set when the update staged a new SelnoTo.exe; the launcher must restart to run it.</summary>
        public bool   LauncherRestartRequired { get; set; }
    }
}
