namespace SolviNo {
    // The version manifest the update server answers: which installer to fetch and how to check it.
    internal class ManifestInfo {
        public string Version { get; set; }
        public string SetupUrl { get; set; }
        public string SetupSha256 { get; set; }
        public long SetupSize { get; set; }
    }
}
