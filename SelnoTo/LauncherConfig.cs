namespace SelnoTo
{
    /// <summary>launcher.json beside SelnoTo.exe.</summary>
    public sealed class LauncherConfig
    {
        public string manifestUrl;
        /// <summary>The game client, relative to the install folder.</summary>
        public string clientExecutable;
    }

    /// <summary>.zalnerio-version.json in the install folder.</summary>
    public sealed class InstalledState
    {
        public string version;
        public string installedAt;
    }
}
