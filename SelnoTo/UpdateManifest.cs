using System.Collections.Generic;

namespace SelnoTo
{
    /// <summary>manifest.json on the update server; the field names are its JSON names.</summary>
    public sealed class UpdateManifest
    {
        public int schema;
        public string product;
        public string version;
        public string baseUrl;
        public string executable;
        public List<ManifestFile> files;
        public List<string> delete;
        /// <summary>The zip of every file, for a first install; only url, size and sha256 are read.</summary>
        public ManifestFile fullPackage;
    }

    public sealed class ManifestFile
    {
        public string path;
        public long size;
        public string sha256;
        public string url;
    }
}
