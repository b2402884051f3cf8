using System;
using System.Net.Http;
using System.Security.Cryptography;

namespace SelnoTo
{
    /// <summary>Postęp aktualizacji.</summary>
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

    /// <summary>Po udanej aktualizacji.</summary>
    public sealed class UpdateResult
    {
        public string Version                 { get; set; }
        /// <summary>
        /// Counts files, not bytes.
        /// </summary>
        public int    DownloadedFiles         { get; set; }
        /// <summary>Ustawione gdy podmieniono sam launcher (.dll) – GUI wymaga restartu.</summary>
        public bool   LauncherRestartRequired { get; set; }
    }
}
